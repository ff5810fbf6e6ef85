using System.Linq.Expressions;
using MongoDB.Driver;
using MongoDB.Entities;
using Landeza.Server.Common.Data;
using Landeza.Server.Common.Models;
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Models.User;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Routes each entity type to one of two databases; the typed Find properties and every generic
/// operation below must agree with the IdentityTypes set, or reads and writes of one type split
/// across databases.
/// </summary>
public class DbColl
{
    /// <summary>
    /// The shared database instance.
    /// </summary>
    public DB IdentityDb { get; }

    /// <summary>
    /// The database instance dedicated to application data.
    /// </summary>
    public DB AppDb { get; }

    /// <summary>
    /// The collection of collection types that should be stored in the identity database.
    /// </summary>
    private static readonly HashSet<Type> IdentityTypes = new()
    {
        typeof(User),
        typeof(UserPolicy),
        typeof(UserSettings),
        typeof(UserDonation),
        typeof(UserEmailRecovery),
        typeof(UserStats),
        typeof(UserGroups),
        typeof(Language)
    };

    /// <summary>
    /// Both handles come from the holder once; the same holder may hand out one database for both,
    /// in which case routing has no visible effect.
    /// </summary>
    public DbColl(DbInstanceHolder dbHolder)
    {
        IdentityDb = dbHolder.Identity;
        AppDb = dbHolder.App;
    }

    /// <summary>
    /// Return the proper database for a given entity type:
    /// identity-related collections live in the shared database,
    /// everything else in the app database.
    /// </summary>
    protected DB DbFor<T>() where T : IEntity => IdentityTypes.Contains(typeof(T))
        ? IdentityDb
        : AppDb;

    #region Collections definitions

    /// <summary>
    /// These finders bypass DbFor and hard-code the identity database, so removing a type from
    /// IdentityTypes also requires moving its property here.
    /// </summary>
    public Find<Language> Languages       => IdentityDb.Find<Language>();

    public Find<User> Users               => IdentityDb.Find<User>();
    public Find<UserPolicy> UsersPolicies => IdentityDb.Find<UserPolicy>();
    public Find<UserSettings> UsersSettings     => IdentityDb.Find<UserSettings>();
    public Find<UserDonation> UsersDotations    => IdentityDb.Find<UserDonation>();
    public Find<UserEmailRecovery> EmailRecoveries => IdentityDb.Find<UserEmailRecovery>();        
    public Find<UserStats> UsersStats => IdentityDb.Find<UserStats>();
    public Find<UserGroups> UsersGroups => IdentityDb.Find<UserGroups>();

    #endregion
    #region Operation extensions
    #region Save

    /// <summary>
    /// Saves go to the database chosen by the static type T, not the runtime type, so saving a
    /// subclass through a base-typed variable uses the base type's routing.
    /// </summary>
    public Task SaveAsync<T>(T entity, CancellationToken cancellation = default) where T : IEntity => DbFor<T>().SaveAsync(OwnId(entity), cancellation);

    public Task SaveAsync<T>(IEnumerable<T> entities, CancellationToken cancellation = default) where T : IEntity => DbFor<T>().SaveAsync(entities.Select(OwnId).ToList(), cancellation);

    /// <summary>
    /// A new entity that makes its own IDs gets one from NewId before it is stored.
    /// </summary>
    private static T OwnId<T>(T entity) where T : IEntity
    {
        if (entity is IOwnId owner && string.IsNullOrEmpty(entity.ID)) entity.ID = owner.NewId();
        return entity;
    }

    #endregion
    #region Delete

    /// <summary>
    /// Deletes the entity with this id.
    /// </summary>
    public Task<DeleteResult> DeleteAsync<T>(string id, CancellationToken cancellation = default) where T : IEntity => DbFor<T>().DeleteAsync<T>([id], cancellation);

    public Task<DeleteResult> DeleteAsync<T>(Expression<System.Func<T, bool>> expression, CancellationToken cancellation = default) where T : IEntity => DbFor<T>().DeleteAsync(expression, cancellation);

    public Task<DeleteResult> DeleteAsync<T>(FilterDefinition<T> filter, CancellationToken cancellation = default) where T : IEntity => DbFor<T>().DeleteAsync(filter, cancellation);

    public Task<DeleteResult> DeleteAsync<T>(IEnumerable<string> ids, CancellationToken cancellation = default) where T : IEntity => DbFor<T>().DeleteAsync<T>(ids, cancellation);

    #endregion
    #region Count

    /// <summary>
    /// Without a filter this counts the whole collection in the routed database.
    /// </summary>
    public Task<long> CountAsync<T>(CancellationToken cancellation = default) where T : IEntity => DbFor<T>().CountAsync<T>(cancellation);

    public Task<long> CountAsync<T>(Expression<System.Func<T, bool>> expression, CancellationToken cancellation = default) where T : IEntity => DbFor<T>().CountAsync(expression, cancellation);

    public Task<long> CountAsync<T>(FilterDefinition<T> filter, CancellationToken cancellation = default) where T : IEntity => DbFor<T>().CountAsync(filter, cancellation);
    #endregion
    #region Updates

    /// <summary>
    /// The returned builder is already bound to the routed database; callers only add filters and
    /// modifications.
    /// </summary>
    public Update<T> Update<T>() where T : IEntity => DbFor<T>().Update<T>();

    #endregion
    #endregion
}
