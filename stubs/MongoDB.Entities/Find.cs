// Stand-in for the MongoDB.Entities API that this project calls, built on MongoDB.Driver; not the published library.
using System.Linq.Expressions;
using MongoDB.Driver;

namespace MongoDB.Entities;

/// <summary>
/// A query over one collection: matches are ANDed together, and an optional projection limits the
/// fields loaded (the rest keep their defaults).
/// </summary>
public class Find<T> where T : IEntity
{
    private readonly IMongoCollection<T> _collection;
    private FilterDefinition<T> _filter = Builders<T>.Filter.Empty;
    private ProjectionDefinition<T>? _projection;

    internal Find(IMongoCollection<T> collection) => _collection = collection;

    /// <summary>
    /// Adds a condition; every condition must hold.
    /// </summary>
    public Find<T> Match(Expression<Func<T, bool>> expression)
    {
        _filter &= Builders<T>.Filter.Where(expression);
        return this;
    }

    /// <summary>
    /// Adds a condition on the id; a null id matches nothing stored by this library.
    /// </summary>
    public Find<T> MatchID(string? id)
    {
        _filter &= DB.IdFilter<T>(id);
        return this;
    }

    /// <summary>
    /// Loads only the fields of the given projection.
    /// </summary>
    public Find<T> Project(Func<ProjectionDefinitionBuilder<T>, ProjectionDefinition<T>> projection)
    {
        _projection = projection(Builders<T>.Projection);
        return this;
    }

    /// <summary>
    /// Returns every match.
    /// </summary>
    public Task<List<T>> ExecuteAsync(CancellationToken cancellation = default)
        => Fluent().ToListAsync(cancellation);

    /// <summary>
    /// Returns the first match, or null when there is none.
    /// </summary>
    public async Task<T?> ExecuteFirstAsync(CancellationToken cancellation = default)
        => await Fluent().FirstOrDefaultAsync(cancellation);

    /// <summary>
    /// Tells whether anything matches.
    /// </summary>
    public Task<bool> ExecuteAnyAsync(CancellationToken cancellation = default)
        => _collection.Find(_filter).AnyAsync(cancellation);

    private IFindFluent<T, T> Fluent()
    {
        var find = _collection.Find(_filter);
        return _projection is null ? find : find.Project<T>(_projection);
    }
}
