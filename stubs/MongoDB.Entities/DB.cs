// Stand-in for the MongoDB.Entities API that this project calls, built on MongoDB.Driver; not the published library.
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace MongoDB.Entities;

/// <summary>
/// One database; each entity type lives in the collection named after its class.
/// </summary>
public class DB
{
    private readonly IMongoDatabase _database;

    /// <summary>
    /// Wraps an existing database.
    /// </summary>
    public DB(IMongoDatabase database) => _database = database;

    /// <summary>
    /// The wrapped driver database.
    /// </summary>
    public IMongoDatabase Database() => _database;

    /// <summary>
    /// The collection of <typeparamref name="T"/>, named after the class.
    /// </summary>
    internal IMongoCollection<T> Collection<T>() where T : IEntity
        => _database.GetCollection<T>(typeof(T).Name);

    /// <summary>
    /// Starts a query over <typeparamref name="T"/>.
    /// </summary>
    public Find<T> Find<T>() where T : IEntity => new(Collection<T>());

    /// <summary>
    /// Starts a partial update over <typeparamref name="T"/>.
    /// </summary>
    public Update<T> Update<T>() where T : IEntity => new(Collection<T>());

    /// <summary>
    /// Inserts or replaces the entity by id, giving it an id first when it has none.
    /// </summary>
    public Task SaveAsync<T>(T entity, CancellationToken cancellation = default) where T : IEntity
    {
        Prepare(entity);
        return Collection<T>().ReplaceOneAsync(
            IdFilter<T>(entity.ID),
            entity,
            new ReplaceOptions { IsUpsert = true },
            cancellation);
    }

    /// <summary>
    /// Inserts or replaces every entity by id in one bulk write.
    /// </summary>
    public async Task SaveAsync<T>(IEnumerable<T> entities, CancellationToken cancellation = default) where T : IEntity
    {
        var models = new List<WriteModel<T>>();
        foreach (var entity in entities)
        {
            Prepare(entity);
            models.Add(new ReplaceOneModel<T>(IdFilter<T>(entity.ID), entity) { IsUpsert = true });
        }

        await Collection<T>().BulkWriteAsync(models, cancellationToken: cancellation);
    }

    /// <summary>
    /// Deletes every document matching the filter.
    /// </summary>
    public Task<DeleteResult> DeleteAsync<T>(FilterDefinition<T> filter, CancellationToken cancellation = default) where T : IEntity
        => Collection<T>().DeleteManyAsync(filter, cancellation);

    /// <summary>
    /// Deletes every document matching the expression.
    /// </summary>
    public Task<DeleteResult> DeleteAsync<T>(Expression<Func<T, bool>> expression, CancellationToken cancellation = default) where T : IEntity
        => Collection<T>().DeleteManyAsync(expression, cancellation);

    /// <summary>
    /// Deletes the documents with the given ids.
    /// </summary>
    public Task<DeleteResult> DeleteAsync<T>(IEnumerable<string> ids, CancellationToken cancellation = default) where T : IEntity
        => Collection<T>().DeleteManyAsync(Builders<T>.Filter.In("_id", ids), cancellation);

    /// <summary>
    /// Counts every document of <typeparamref name="T"/>.
    /// </summary>
    public Task<long> CountAsync<T>(CancellationToken cancellation = default) where T : IEntity
        => Collection<T>().CountDocumentsAsync(Builders<T>.Filter.Empty, cancellationToken: cancellation);

    /// <summary>
    /// Counts the documents matching the expression.
    /// </summary>
    public Task<long> CountAsync<T>(Expression<Func<T, bool>> expression, CancellationToken cancellation = default) where T : IEntity
        => Collection<T>().CountDocumentsAsync(expression, cancellationToken: cancellation);

    /// <summary>
    /// Counts the documents matching the filter.
    /// </summary>
    public Task<long> CountAsync<T>(FilterDefinition<T> filter, CancellationToken cancellation = default) where T : IEntity
        => Collection<T>().CountDocumentsAsync(filter, cancellationToken: cancellation);

    /// <summary>
    /// Gives a missing id (a new ObjectId as a string) and stamps the creation and modification
    /// times.
    /// </summary>
    private static void Prepare(IEntity entity)
    {
        bool isNew = string.IsNullOrEmpty(entity.ID);
        if (isNew) entity.ID = ObjectId.GenerateNewId().ToString();

        var now = DateTime.UtcNow;
        if (entity is ICreatedOn created && (isNew || created.CreatedOn == default))
            created.CreatedOn = now;
        if (entity is IModifiedOn modified)
            modified.ModifiedOn = now;
    }

    /// <summary>
    /// Filter on the <c>_id</c> of <typeparamref name="T"/>.
    /// </summary>
    internal static FilterDefinition<T> IdFilter<T>(string? id) where T : IEntity
        => Builders<T>.Filter.Eq("_id", id);
}
