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
    private readonly List<FilterDefinition<T>> _filters = [];
    private ProjectionDefinition<T>? _projection;

    internal Find(IMongoCollection<T> collection) => _collection = collection;

    /// <summary>
    /// Adds a condition; every condition must hold.
    /// </summary>
    public Find<T> Match(Expression<Func<T, bool>> expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        _filters.Add(Builders<T>.Filter.Where(expression));
        return this;
    }

    /// <summary>
    /// Adds a condition on the id; a null id matches nothing stored by this library.
    /// </summary>
    public Find<T> MatchID(string? id)
    {
        _filters.Add(DB.IdFilter<T>(id));
        return this;
    }

    /// <summary>
    /// Loads only the fields of the given projection.
    /// </summary>
    public Find<T> Project(Func<ProjectionDefinitionBuilder<T>, ProjectionDefinition<T>> projection)
    {
        ArgumentNullException.ThrowIfNull(projection);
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
        => await Fluent().Limit(1).FirstOrDefaultAsync(cancellation);

    /// <summary>
    /// Tells whether anything matches.
    /// </summary>
    public Task<bool> ExecuteAnyAsync(CancellationToken cancellation = default)
        => _collection.Find(Filter())
            .Project(Builders<T>.Projection.Include("_id"))
            .Limit(1)
            .AnyAsync(cancellation);

    /// <summary>
    /// The combined filter; empty when nothing was matched.
    /// </summary>
    internal FilterDefinition<T> Filter() => _filters.Count switch
    {
        0 => Builders<T>.Filter.Empty,
        1 => _filters[0],
        _ => Builders<T>.Filter.And(_filters)
    };

    private IFindFluent<T, T> Fluent()
    {
        var find = _collection.Find(Filter());
        return _projection is null ? find : find.Project<T>(_projection);
    }
}
