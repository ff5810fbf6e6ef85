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
    private FilterDefinition<T> _filter = Builders<T>.Filter.Empty;
    private readonly List<UpdateDefinition<T>> _sets = [];

    internal Update(IMongoCollection<T> collection) => _collection = collection;

    /// <summary>
    /// Adds a condition; every condition must hold. Without any, all documents match.
    /// </summary>
    public Update<T> Match(Expression<Func<T, bool>> expression)
    {
        _filter &= Builders<T>.Filter.Where(expression);
        return this;
    }

    /// <summary>
    /// Sets a field to a value.
    /// </summary>
    public Update<T> Modify<TProp>(Expression<Func<T, TProp>> property, TProp value)
    {
        _sets.Add(Builders<T>.Update.Set(property, value));
        return this;
    }

    /// <summary>
    /// Applies the update to every match.
    /// </summary>
    public Task<UpdateResult> ExecuteAsync(CancellationToken cancellation = default)
        => _collection.UpdateManyAsync(_filter, Builders<T>.Update.Combine(_sets), cancellationToken: cancellation);
}
