/*
 * Removes from every stored group the members whose user is gone. Each pass opens its own scope
 * for DbColl and loads every UserGroups document. It then asks Users once which of the referenced
 * ids still exist with no DeletionDate. Finally it strips the other ids and saves only the
 * documents that lost a member.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Landeza.Server.Common.Models.User;
using Landeza.Server.Common.Services;

namespace Landeza.Server.Common.Workers
{
    /// <summary>
    /// Once at start and then every 24 hours, removes from every group the members whose user was
    /// removed or no longer exists.
    /// </summary>
    public class GroupsCleanerWorker(ILogger<GroupsCleanerWorker> logger,
        IServiceScopeFactory scopeFactory) :
        PeriodicWorker(logger, TimeSpan.FromHours(24))
    {
        protected override async Task RunPassAsync(CancellationToken stoppingToken)
        {
            using var scope = scopeFactory.CreateScope();
            DbColl dbColl = scope.ServiceProvider.GetRequiredService<DbColl>();

            List<UserGroups> usersGroups = await dbColl.UsersGroups.ExecuteAsync(stoppingToken);
            // Distinct, so an id shared by several groups appears once in the Users query.
            List<string> memberIds = usersGroups.SelectMany(ug => ug.Groups).SelectMany(g => g.Users).Select(gu => gu.UserId).Distinct().ToList();
            // Members whose user still exists and was not removed stay.
            HashSet<string> liveIds = (await dbColl.Users.Match(u => memberIds.Contains(u.ID) && u.DeletionDate == null)
                    .Project(u => u.Include(uu => uu.ID))
                    .ExecuteAsync(stoppingToken))
                .Select(u => u.ID!).ToHashSet();

            foreach (UserGroups userGroups in usersGroups)
            {
                // RemoveAll edits the member lists in place and returns how many it dropped. With
                // groups [a, b] and [b, c] and only a alive, this is 1 + 2 = 3.
                int removed = userGroups.Groups.Sum(g => g.Users.RemoveAll(gu => !liveIds.Contains(gu.UserId)));
                if (removed == 0) continue;

                await dbColl.SaveAsync(userGroups, stoppingToken);
                logger.LogInformation($"Removed {removed} gone members from the groups of UserId={userGroups.UserId}");
            }
        }
    }
}
