/*
 * Decides whether a user must be refused because they are banned or carry a deletion date. Each
 * answer is cached in memory for one minute per user id. IsRefused checks the cache first, and on
 * a miss it reads only those two fields from the database and caches the result. Evict drops a
 * user's entry so the next call reads the database again.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using Landeza.Server.Common.Models.User;

namespace Landeza.Server.Common.Services
{
    /// <summary>
    /// Ban gate with a 60s in-memory cache of each user's banned or deleted state.
    /// </summary>
    public class BanGate
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);

        private readonly IMemoryCache _cache;
        private readonly ILogger<BanGate> _logger;

        public BanGate(IMemoryCache cache, ILogger<BanGate> logger)
        {
            _cache = cache;
            _logger = logger;
        }

        public async Task<bool> IsRefused(string? userId, DbColl dbClient, CancellationToken cancellation)
        {
            // Null or empty ids are let through and never cached.
            if (string.IsNullOrEmpty(userId))
                return false;

            if (_cache.TryGetValue<bool>(Key(userId), out bool refused))
                return refused;

            try
            {
                User? user = await dbClient.Users.MatchID(userId)
                    .Project(u => u
                        .Include(uu => uu.IsBanned)
                        .Include(uu => uu.DeletionDate))
                    .ExecuteFirstAsync(cancellation);
                // An id with no matching user is not refused.
                refused = user != null && (user.IsBanned || user.DeletionDate != null);

                _cache.Set(Key(userId), refused, Lifetime);
                return refused;
            }
            catch (Exception exc) when (exc is not OperationCanceledException)
            {
                // A database failure refuses the user without caching, so the next call retries
                // the query; cancellation is not caught and propagates to the caller.
                _logger.LogError(exc, $"{nameof(BanGate)}.{nameof(IsRefused)}(userId:{userId})");
                return true;
            }
        }

        public void Evict(string? userId)
        {
            _cache.Remove(Key(userId));
        }

        /// <summary>
        /// Null and empty ids both map to the same key.
        /// </summary>
        private static string Key(string? userId) => "ban-gate:" + userId;
    }
}
