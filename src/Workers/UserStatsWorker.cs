/*
 * Runs in the background and records a snapshot of each non-admin user's state and activity counts
 * into a per-user stats document, which keeps points for about 31 days. Each pass opens a DI
 * scope, loads users, and loads or creates that user's UserStats. If today has no usable data
 * point, it prunes old points, builds a new one from the user's flags and group ids, and fills it
 * from every registered IUserActivityCounter. It then appends the point and saves. Passes repeat
 * until the host stops the service.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using Landeza.Server.Common.Models.User;
using Landeza.Server.Common.Services;

namespace Landeza.Server.Common.Workers
{
    public class UserStatsWorker(ILogger<UserStatsWorker> logger,
        IServiceScopeFactory scopeFactory) :
        BackgroundService
    {
        private readonly ILogger<UserStatsWorker> _logger= logger;

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Worker started at: {DateTime.UtcNow:G}");
            await base.StartAsync(cancellationToken);
        }

        //-----------------------------------------------------------
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The first pass starts at once; lastWorkDate records when the previous pass started.
            DateTime lastWorkDate = DateTime.UtcNow;
            bool isFirstRun = true;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Reports the minutes since the previous pass started, rounded to two
                    // decimals.
                    _logger.LogDebug("[{0}] Last work done {1}m ago", "UserStatsWorker", Math.Round((DateTime.UtcNow - lastWorkDate).TotalMinutes, 2));
                    // The first pass runs at once. Later passes wait 48 hours after the previous
                    // one, so runs drift by each pass's duration. Cancelling the delay throws into
                    // the catch below.
                    if (!isFirstRun)
                        await Task.Delay(TimeSpan.FromHours(48), stoppingToken);
                    isFirstRun = false;
                    lastWorkDate = DateTime.UtcNow;
                    // A new scope for each pass is disposed when the try block ends, so the scoped
                    // DbColl and counters are not held through the 48-hour wait.
                    using var scope = scopeFactory.CreateScope();
                    DbColl dbColl = scope.ServiceProvider.GetRequiredService<DbColl>();
                    var counters= scope.ServiceProvider.GetServices<IUserActivityCounter>().ToList();

                    // Only these fields are loaded, so each User here is partial; anyone holding
                    // the isAdmin policy is skipped.
                    List<Models.User.User> users = await dbColl.Users.Match(u => !u.Policies.Contains("isAdmin"))
                        .Project(u => u
                            .Include(uu => uu.ID)
                            .Include(uu => uu.IsBanned)
                            .Include(uu => uu.Policies)
                            .Include(uu => uu.CreationDate)
                            .Include(uu => uu.DeletionDate))
                        .ExecuteAsync(stoppingToken);

                    UserStats? userStats = null;
                    UserStatsDataPoint? userStatsDataPoint = null;
                    List<UserGroups>? userGroups = null;
                    List<Guid> groupsGuids= null;

                    foreach (User user in users)
                    {
                        // A missing stats document is created and saved at once with the user's
                        // creation date, so it exists even if later steps fail.
                        userStats = await dbColl.UsersStats.Match(us => us.UserId == user.ID).ExecuteFirstAsync(stoppingToken);
                        if (userStats == null)
                        {
                            userStats = new UserStats()
                            {
                                UserId= user.ID,
                                UserCreationDate= user.CreationDate
                            };
                            await dbColl.SaveAsync(userStats, stoppingToken);
                        }

                        // si la dernière DataPoint est de maintenant
                        DateTime today = DateTime.UtcNow.Date; 
                        // Today's point counts as done only if it has at least one count, unless
                        // no counters are registered; with two counters, a point from today whose
                        // counters all failed has empty Counts and is rebuilt on the next pass.
                        if (!userStats.DataPoints.Any(dp => dp.DataPointCreationDate.Date==today && (counters.Count==0 ||  dp.Counts?.Count > 0)))
                        {
                            // enlève les entrés de today ou sans rien dedans
                            userStats.DataPoints.RemoveAll(dp=> dp.DataPointCreationDate.Date == today);
                            // où les entrées ont plus de 31 jours
                            userStats.DataPoints.RemoveAll(dp => dp.DataPointCreationDate < DateTime.UtcNow.AddDays(-31));

                            // The new point records the user's ban flag, policies and deletion
                            // state as they are at this pass.
                            userStatsDataPoint = new()
                            {
                                IsBanned=user.IsBanned,
                                Policies= user.Policies,
                                UserDeletionDate= user.DeletionDate,
                                IsDeleted= user.DeletionDate != null
                            };
                            // Matches group documents in which any group lists this user, and
                            // keeps only their Groups.
                            userGroups = await dbColl.UsersGroups.Match(ug => ug.Groups.Any(g => g.Users.Any(u => u.UserId == user.ID))).Project(ug => ug.Include(ugg => ugg.Groups)).ExecuteAsync(stoppingToken);
                            // mes bugs sur certain prototypage .NET sur la sérialisation...
                            // j'ai rencontré du null malgré le not nullable dans le modèle C#
                            try
                            {
                                groupsGuids = userGroups.SelectMany(g => g.Groups).Select(g => g.Id).ToList();
                            }
                            catch (Exception exc)
                            {
                                // corruption probablement, on ne peut pas compter les stats du groups, peut être qu'on reparera plus tard ce userstat
                                _logger.LogError(exc, "UserId=" + user.ID + " has issues parsing groups Guid");
                                // Saving here stores the pruning done above without a new point,
                                // so today's check fails again and the next pass retries this
                                // user.
                                await dbColl.SaveAsync(userStats, stoppingToken);
                                continue;
                            }
                            // Counters run one after another into the same point.
                            foreach (var ic in counters)
                                await AddCounts(ic, user.ID, groupsGuids, userStatsDataPoint, stoppingToken);

                            userStats.DataPoints.Add(userStatsDataPoint);
                            await dbColl.SaveAsync(userStats, stoppingToken);
                            userStatsDataPoint= null;
                        }

                        userStats = null;
                        userStatsDataPoint = null;
                        userGroups = null;
                        groupsGuids = null;
                    }
                }
                catch (Exception exc)
                {
                    // A failed pass is logged and the next one still runs; only cancellation ends
                    // the loop.
                    _logger.LogError(exc, "UserStatsWorker.ExecuteAsync()");
                    if (stoppingToken.IsCancellationRequested)
                        await StopAsync(stoppingToken);
                }
            }
        }

        /// <summary>
        /// Copies one counter's results into the point's Counts, so a later counter that returns
        /// the same key overwrites an earlier one. A failing counter is logged and skipped so that
        /// the other counters still run. Cancellation is not caught here and ends the whole pass.
        /// </summary>
        private async Task AddCounts(IUserActivityCounter counter, string userId, List<Guid> groupIds, UserStatsDataPoint dataPoint, CancellationToken stoppingToken)
        {
            try
            {
                var counts = await counter.Count(userId, groupIds, stoppingToken);
                foreach (var (key, value) in counts)
                {
                    dataPoint.Counts[key] = value;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, $"{nameof(UserStatsWorker)}.{nameof(AddCounts)}({counter.GetType().Name}, {nameof(userId)}:{userId})");
            }
        }

        //-----------------------------------------------------------
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Worker stopper at: {DateTime.UtcNow:G}");
            await base.StopAsync(cancellationToken);
        }
    }
}
