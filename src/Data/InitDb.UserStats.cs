/*
 * A repair pass over user stats that copies a missing name or creation date from the matching user
 * document.
 */
using Landeza.Server.Common.Services;
using MongoDB.Driver;

namespace Landeza.Server.Common.Data;

public static partial class InitDb
{
  private static async Task RepairUserStats(DbColl dbClient, CancellationToken ct = default)
  {
    // Stats created before their user's name or creation date was known get them from the user.
    var usersStats = await dbClient.UsersStats
      .Match(us => us.UserName == null || us.UserCreationDate < DateTime.UnixEpoch).ExecuteAsync(ct);
    foreach (var userStats in usersStats)
    {
      // The projection loads only the two fields needed.
      var user = await dbClient.Users.MatchID(userStats.UserId)
        .Project(u => u.Include(uu => uu.UserName).Include(uu => uu.CreationDate)).ExecuteFirstAsync(ct);
      // If the user is missing, the stats are left as they are and will match again on the next
      // run.
      if (user == null) continue;

      // An existing name is kept. The date is replaced only when it falls before the Unix epoch,
      // for example the DateTime default of year 1.
      userStats.UserName ??= user.UserName;
      if (userStats.UserCreationDate < DateTime.UnixEpoch) userStats.UserCreationDate = user.CreationDate;
      // Each record is saved on its own.
      await dbClient.SaveAsync(userStats, ct);
    }
  }
}
