/*
 * Integration tests for background workers. Each test prepares data on one host, through the API
 * or by direct database writes, then starts a second host on the same database and polls until
 * that host's first worker pass has changed the data. AfterRestart performs the restart and the
 * polling. Later checks read through the original factory, which shares the database.
 */
using System.Net.Http.Json;
using Landeza.Server.Common.Models.User;
using Landeza.Shared.User;

namespace Landeza.Server.Tests;

/// <summary>
/// Each worker's first pass, which runs when the host starts again on the same data.
/// </summary>
public class WorkerTests(Mongod mongod) : IAsyncLifetime
{
    private readonly LandezaFactory factory = new(mongod);

    public ValueTask InitializeAsync() => ValueTask.CompletedTask;
    public ValueTask DisposeAsync() => factory.DisposeAsync();

    /// <summary>
    /// Reads up to 101 times with 100 ms between reads, about ten seconds in all. It returns the
    /// last value even if done never holds, so the caller's assertions report the failure. The
    /// restarted host is disposed when the method returns.
    /// </summary>
    private async Task<T> AfterRestart<T>(Func<LandezaFactory, Task<T>> read, Func<T, bool> done)
    {
        await using LandezaFactory restarted = new(mongod, database: factory.Database);
        for (int i = 0; ; i++)
        {
            T value = await read(restarted);
            if (done(value) || i == 100) return value;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task User_stats_get_todays_data_point_for_non_admins_only()
    {
        JwtUser user = await factory.SignUp("ada");
        // The test expects the account named admin to get no data point.
        JwtUser admin = await factory.SignUp("admin");

        UserStats stats = await AfterRestart(f => f.Db.UsersStats.Match(s => s.UserId == user.UserId).ExecuteFirstAsync(default),
            s => s.DataPoints.Count > 0);
        UserStatsDataPoint point = Assert.Single(stats.DataPoints);
        Assert.Equal(DateTime.UtcNow.Date, point.DataPointCreationDate.Date);
        // The data point records the user's policies at that moment, here only isUser.
        Assert.Equal(["isUser"], point.Policies);
        Assert.Empty((await factory.Db.UsersStats.Match(s => s.UserId == admin.UserId).ExecuteFirstAsync(default)).DataPoints);
    }

    [Fact]
    public async Task Groups_cleaner_removes_only_members_whose_user_is_gone()
    {
        JwtUser gone = await factory.SignUp("ben");
        await factory.SignUp("cleo");
        JwtUser owner = await factory.SignUp("dan");
        await factory.ClientWith(owner.Token).PostAsJsonAsync("/en/PubApi/User/Group", new UpsertUserGroupForm { Name = "team", Users = ["ben", "cleo"] });
        // ben deletes his own account, which leaves him as a dangling member of dan's group.
        await factory.ClientWith(gone.Token).DeleteAsync("/en/PubApi/User/Remove");
        // This group belongs to "other", and its only member never existed, so the cleaner must
        // empty it too.
        await factory.Db.SaveAsync(new UserGroups { UserId = "other", Groups = [new UserGroup { Name = "old", Users = [new GroupUser { UserId = "never-existed" }] }] });

        UserGroups groups = await AfterRestart(f => f.Db.UsersGroups.Match(g => g.UserId == owner.UserId).ExecuteFirstAsync(default),
            g => g.Groups[0].Users.Count == 1);
        Assert.NotEqual(gone.UserId, Assert.Single(groups.Groups[0].Users).UserId);
        Assert.Empty((await factory.Db.UsersGroups.Match(g => g.UserId == "other").ExecuteFirstAsync(default)).Groups[0].Users);
    }

    [Fact]
    public async Task Plans_expiry_downgrades_ended_plans_and_leaves_running_ones()
    {
        JwtUser ended = await factory.SignUp("eve");
        JwtUser running = await factory.SignUp("finn");
        // The ended plan finished a minute ago, while the running plan ends a day from now.
        foreach (var (user, end) in new[] { (ended, DateTime.UtcNow.AddMinutes(-1)), (running, DateTime.UtcNow.AddDays(1)) })
        {
            await factory.Db.Update<UserPolicy>().Match(p => p.ID == user.UserId)
                .Modify(p => p.PlanKey, "pro").Modify(p => p.PlanPeriodEnd, end).Modify(p => p.PlanSource, "shop").ExecuteAsync();
        }

        UserPolicy downgraded = await AfterRestart(f => f.Db.UsersPolicies.MatchID(ended.UserId).ExecuteFirstAsync(default),
            p => p.PlanKey == null);
        // All three plan fields are cleared together.
        Assert.Equal((null, null, null), (downgraded.PlanKey, downgraded.PlanPeriodEnd, downgraded.PlanSource));
        // The downgrade leaves exactly one changelog entry, and its reason mentions expiry.
        Assert.Contains("expired", Assert.Single(downgraded.Changelogs).Reason);
        Assert.Equal("pro", (await factory.Db.UsersPolicies.MatchID(running.UserId).ExecuteFirstAsync(default)).PlanKey);
    }
}
