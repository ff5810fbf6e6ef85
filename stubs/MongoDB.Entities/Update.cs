// Stand-in for the MongoDB.Entities API that this project calls, built on MongoDB.Driver; not the published library.
using System.Linq.Expressions;
using MongoDB.Driver;

namespace MongoDB.Entities;

/// <summary>
/// A partial update of every matching document: the chosen fields are set in one <c>$set</c>.
/// </summary>
public class Update<T> where T : IEntity
{
    private readonly IMongoCollection<T> _collection;
    private readonly List<FilterDefinition<T>> _filters = [];
    private readonly List<UpdateDefinition<T>> _sets = [];

    internal Update(IMongoCollection<T> collection) => _collection = collection;

    /// <summary>
    /// Adds a condition; every condition must hold. Without any, all documents match.
    /// </summary>
    public Update<T> Match(Expression<Func<T, bool>> expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        _filters.Add(Builders<T>.Filter.Where(expression));
        return this;
    }

    /// <summary>
    /// Sets a field to a value.
    /// </summary>
    public Update<T> Modify<TProp>(Expression<Func<T, TProp>> property, TProp value)
    {
        ArgumentNullException.ThrowIfNull(property);
        _sets.Add(Builders<T>.Update.Set(property, value));
        return this;
    }

    /// <summary>
    /// Applies the update to every match. With nothing to set, the database is not touched and the
    /// result counts nothing.
    /// </summary>
    public Task<UpdateResult> ExecuteAsync(CancellationToken cancellation = default)
    {
        if (_sets.Count == 0)
            return Task.FromResult<UpdateResult>(new UpdateResult.Acknowledged(0, 0, null));

        FilterDefinition<T> filter = _filters.Count switch
        {
            0 => Builders<T>.Filter.Empty,
            1 => _filters[0],
            _ => Builders<T>.Filter.And(_filters)
        };
        return _collection.UpdateManyAsync(filter, Builders<T>.Update.Combine(_sets), cancellationToken: cancellation);
    }
}
