/*
 * Drives the administrator and plan endpoints of the real host over HTTP. xUnit makes a new class
 * instance for each test, so each test gets its own LandezaFactory on fresh databases, configured
 * with a plans secret. InitializeAsync signs up an account named admin, and its token backs the
 * shared admin client; the stats test relies on that account being reported as an admin. Tests
 * sign up more users, call an endpoint, then check the response and often the stored documents
 * through factory.Db. Refusals go through AccountTests.AssertRefused with an expected status and
 * numeric error code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Landeza.Server.Common.Models.User;
using Landeza.Shared;
using Landeza.Shared.LogsModels;
using Landeza.Shared.User;

namespace Landeza.Server.Tests;

/// <summary>
/// The admin and plan jobs over HTTP, with a token of the "admin" user.
/// </summary>
public class AdminTests(Mongod mongod) : IAsyncLifetime
{
    /// <summary>
    /// Sent in the X-Plans-Secret header by the plan tests; it must equal the Plans:Secret setting
    /// given to the factory below, or ApplyPlan answers 401.
    /// </summary>
    private const string PlansSecret = "test-plans-secret";
    /// <summary>
    /// A field initializer runs once per instance, so each test starts its own host with a newly
    /// generated database name and sees only the users it signs up.
    /// </summary>
    private readonly LandezaFactory factory = new(mongod, new() { ["Plans:Secret"] = PlansSecret });
    private HttpClient admin;
    private JwtUser adminUser;

    public async ValueTask InitializeAsync()
    {
        adminUser = await factory.SignUp("admin");
        admin = factory.ClientWith(adminUser.Token);
    }

    public ValueTask DisposeAsync() => factory.DisposeAsync();

    [Fact]
    public async Task Users_and_stats_list_every_user_with_ips_policies_and_limits()
    {
        JwtUser user = await factory.SignUp("pia");
        // The logout adds a second IP record after the sign-up one, which the IP assertion below
        // expects in exactly that order.
        await factory.ClientWith(user.Token).GetAsync("/en/PubApi/User/Logout");

        List<User> users = (await admin.GetFromJsonAsync<List<User>>("/en/PubApi/Users"))!;
        // Order() sorts the names so the check does not depend on the order in which the endpoint
        // returns users.
        Assert.Equal(["admin", "pia"], users.Select(u => u.UserName).Order());

        List<ViewUserStats> stats = (await admin.GetFromJsonAsync<List<ViewUserStats>>("/en/PubApi/User/UsersStats"))!;
        ViewUserStats pia = Assert.Single(stats, s => s.UserId == user.UserId);
        Assert.Equal("pia", pia.UserName);
        Assert.Equal([nameof(IPUsage.OrdinarySignUp), nameof(IPUsage.OrdinaryLogout)], pia.IPs.Select(ip => ip.OccurrenceType));
        Assert.Equal(["isUser"], pia.CurrentPolicies);
        // A user with no plan shows a group limit of 10, the same value the plan test expects
        // after a downgrade.
        Assert.Equal(10, pia.Limits!.General_MaxAllowedGroups);
        Assert.True(Assert.Single(stats, s => s.UserId == adminUser.UserId).IsAdmin);
    }

    [Fact]
    public async Task Ban_takes_effect_at_once_and_unban_restores()
    {
        JwtUser user = await factory.SignUp("quin");
        HttpClient client = factory.ClientWith(user.Token);
        // Baseline: the token works before the ban, so the later 401 can only come from the ban.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/en/PubApi/User/Get")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/en/PubApi/User/{user.UserId}/Ban", null)).StatusCode);
        // The very same token is now refused, so the ban is checked on each request, not only when
        // a token is issued.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/en/PubApi/User/Get")).StatusCode);
        // An anonymous login with the password that SignUp always uses is refused with its own
        // error code.
        await AccountTests.AssertRefused(await factory.CreateClient().PostAsJsonAsync("/en/PubApi/User/Login", new LoginForm { Username = "quin", Password = "Secret1pass" }), HttpStatusCode.BadRequest, 109005);

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/en/PubApi/User/{user.UserId}/Unban", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/en/PubApi/User/Get")).StatusCode);
    }

    [Fact]
    public async Task Ban_refuses_oneself_admins_and_unknown_users()
    {
        // Banning oneself is a 400, an unknown id is a 404, and another admin is a 403, each with
        // a distinct code.
        await AccountTests.AssertRefused(await admin.PostAsync($"/en/PubApi/User/{adminUser.UserId}/Ban", null), HttpStatusCode.BadRequest, 109021);
        await AccountTests.AssertRefused(await admin.PostAsync($"/en/PubApi/User/{Guid.NewGuid()}/Ban", null), HttpStatusCode.NotFound, 109020);
        JwtUser second = await factory.SignUp("rita");
        // A second admin is made by writing its policies list straight into the database.
        await factory.Db.Update<User>().Match(u => u.ID == second.UserId).Modify(u => u.Policies, ["isAdmin", "isUser"]).ExecuteAsync();
        await AccountTests.AssertRefused(await admin.PostAsync($"/en/PubApi/User/{second.UserId}/Ban", null), HttpStatusCode.Forbidden, 109022);
    }

    [Fact]
    public async Task RemoveUser_removes_another_user()
    {
        JwtUser user = await factory.SignUp("sam");
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/en/PubApi/User/RemoveUser/{user.UserId}")).StatusCode);
        // Removal keeps the user document and sets DeletionDate on it; the user's token is refused
        // afterwards.
        Assert.NotNull((await factory.Db.Users.MatchID(user.UserId).ExecuteFirstAsync(default)).DeletionDate);
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.ClientWith(user.Token).GetAsync("/en/PubApi/User/Get")).StatusCode);
    }

    [Fact]
    public async Task UpdateUserLimits_sets_limits_with_the_reason_in_the_changelog()
    {
        JwtUser user = await factory.SignUp("tom");
        // 5_000_000_000 is larger than int.MaxValue, so the backup size limit must travel as a
        // 64-bit value through the form and into storage.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/en/PubApi/User/UpdateUserLimits",
            new UpdateUserLimitsForm { UserId = user.UserId, ChangeReason = "support ticket", General_MaxAllowedGroups = 42, Workout_MaxBackupSize = 5_000_000_000 })).StatusCode);

        UserPolicy policy = await factory.Db.UsersPolicies.MatchID(user.UserId).ExecuteFirstAsync(default);
        Assert.Equal(42, policy.GeneralPolicies.MaxAllowedGroups);
        Assert.Equal(5_000_000_000, policy.WorkoutPolicies.MaxBackupSize);
        // Exactly one changelog entry is written, and it carries the reason from the form.
        Assert.Equal("support ticket", Assert.Single(policy.Changelogs).Reason);
    }

    [Fact]
    public async Task Logs_show_the_newest_entries_and_delete_removes_older_files()
    {
        // The entries come from the host's own log files, so the count varies; the test checks
        // only the cap of 50 and the order.
        List<ViewLog> logs = (await admin.GetFromJsonAsync<List<ViewLog>>("/en/PubApi/Data/Logs?maxNumber=50"))!;
        Assert.NotEmpty(logs);
        Assert.True(logs.Count <= 50);
        // The list equals a copy of itself sorted by descending timestamp only if the endpoint
        // already returned the newest entries first.
        Assert.Equal(logs.OrderByDescending(l => l.Timestamp).Select(l => l.Timestamp), logs.Select(l => l.Timestamp));

        string logsDir = Path.Combine(Mongod.RepoRoot, "Landeza.Server", "Logs");
        // A GUID in the name keeps the file from clashing with real log files or with other runs.
        string old = Path.Combine(logsDir, $"old-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(old, "{}\n");
        // The file's last write time is set well before the cutoff sent in the filter, so the
        // delete is expected to remove it.
        File.SetLastWriteTimeUtc(old, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        // HttpClient.DeleteAsync takes no body, so the request is built by hand to carry the JSON
        // filter.
        HttpRequestMessage delete = new(HttpMethod.Delete, "/en/PubApi/Data/Logs") { Content = JsonContent.Create(new LogsFilter { DeleteBeforeDate = new DateTime(2002, 1, 1) }) };
        Assert.Equal(HttpStatusCode.OK, (await admin.SendAsync(delete)).StatusCode);
        Assert.False(File.Exists(old));
        // Newer log files, including the one the running host writes, are left in place.
        Assert.NotEmpty(Directory.GetFiles(logsDir, "*.json"));
    }

    [Fact]
    public async Task AllData_downloads_every_collection()
    {
        await factory.SignUp("uma");
        HttpResponseMessage response = await admin.GetAsync("/en/PubApi/Data/AllData");
        Assert.StartsWith($"Landeza-backup-", response.Content.Headers.ContentDisposition!.FileName);

        using JsonDocument backup = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Two users, the admin and the one signed up here, and one policy document for each.
        Assert.Equal(2, backup.RootElement.GetProperty("users").GetArrayLength());
        Assert.Equal(2, backup.RootElement.GetProperty("userPolicies").GetArrayLength());
        // A lower bound only, since the language list is seeded data.
        Assert.True(backup.RootElement.GetProperty("languages").GetArrayLength() >= 24);

        // A database that fails is answered as an error, not as an empty backup.
        var (own, port) = await Mongod.Start(Path.Combine(Mongod.RepoRoot, "stubs", "mongod", "mongod.js"));
        // The settings are applied after the factory's defaults and replace its connection string,
        // so this host talks only to the second process; the 500 ms server selection timeout makes
        // the failure show quickly.
        await using LandezaFactory failing = new(mongod, new() { ["MongoSettings:ConnectionString"] = $"mongodb://127.0.0.1:{port}/?serverSelectionTimeoutMS=500" });
        HttpClient failingAdmin = failing.ClientWith((await failing.SignUp("admin")).Token);
        // While the process is alive the backup succeeds, so the later error comes from losing the
        // database.
        Assert.Equal(HttpStatusCode.OK, (await failingAdmin.GetAsync("/en/PubApi/Data/AllData")).StatusCode);
        // Kill(true) ends the whole process tree started for this test.
        own.Kill(true);
        await AccountTests.AssertRefused(await failingAdmin.GetAsync("/en/PubApi/Data/AllData"), HttpStatusCode.BadRequest, 101004);
    }

    [Fact]
    public async Task ApplyPlan_applies_limits_and_a_past_period_end_downgrades()
    {
        await factory.SignUp("vera");
        HttpClient plans = factory.CreateClient();
        // The plan endpoint takes no user token; the secret header is its only credential.
        plans.DefaultRequestHeaders.Add("X-Plans-Secret", PlansSecret);
        ApplyPlanForm form = new() { UserName = "vera", PlanKey = "pro", PeriodEnd = DateTime.UtcNow.AddDays(30), Source = "shop", Reason = "bought", Limits = new DefaultPolicy { General_MaxAllowedGroups = 99 } };

        HttpResponseMessage applied = await plans.PostAsJsonAsync("/en/PubApi/User/ApplyPlan", form);
        // The form names a user by UserName, and the response returns the resolved user id used
        // for the lookups below.
        string userId = (await applied.Content.ReadFromJsonAsync<ViewAppliedPlan>())!.UserId;
        UserPolicy policy = await factory.Db.UsersPolicies.MatchID(userId).ExecuteFirstAsync(default);
        Assert.Equal(("pro", 99), (policy.PlanKey, policy.GeneralPolicies.MaxAllowedGroups));

        // Sending the same form again with a period end in the past removes the plan: the key and
        // period end become null and the group limit goes back to 10, even though Limits in the
        // form still says 99.
        form.PeriodEnd = DateTime.UtcNow.AddDays(-1);
        form.Reason = "refunded";
        await plans.PostAsJsonAsync("/en/PubApi/User/ApplyPlan", form);
        policy = await factory.Db.UsersPolicies.MatchID(userId).ExecuteFirstAsync(default);
        Assert.Equal((null, null, 10), (policy.PlanKey, policy.PlanPeriodEnd, policy.GeneralPolicies.MaxAllowedGroups));
        // Both applications stay in the changelog, oldest first.
        Assert.Equal(["bought", "refunded"], policy.Changelogs.Select(c => c.Reason));

        // An unknown user name is a 404.
        await AccountTests.AssertRefused(await plans.PostAsJsonAsync("/en/PubApi/User/ApplyPlan", new ApplyPlanForm { UserName = "nobody" }), HttpStatusCode.NotFound, 109049);
    }

    [Fact]
    public async Task ApplyPlan_refuses_a_missing_or_wrong_secret_and_an_empty_configured_one()
    {
        ApplyPlanForm form = new() { UserName = "admin", PeriodEnd = DateTime.UtcNow.AddDays(1) };
        // No header at all is a 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().PostAsJsonAsync("/en/PubApi/User/ApplyPlan", form)).StatusCode);
        HttpClient wrong = factory.CreateClient();
        wrong.DefaultRequestHeaders.Add("X-Plans-Secret", "guess");
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.PostAsJsonAsync("/en/PubApi/User/ApplyPlan", form)).StatusCode);

        // With the configured secret set to empty, a request that sends a header is still refused,
        // so an empty setting does not accept everything.
        await using LandezaFactory unset = new(mongod, new() { ["Plans:Secret"] = "" });
        HttpClient empty = unset.CreateClient();
        empty.DefaultRequestHeaders.Add("X-Plans-Secret", "anything");
        Assert.Equal(HttpStatusCode.Unauthorized, (await empty.PostAsJsonAsync("/en/PubApi/User/ApplyPlan", form)).StatusCode);
    }

    [Fact]
    public async Task Admin_routes_refuse_users_with_403()
    {
        JwtUser user = await factory.SignUp("walt");
        HttpResponseMessage forbidden = await factory.ClientWith(user.Token).GetAsync("/en/PubApi/Users");
        // An ordinary user reaching an admin route gets a 403 with an error code in the body.
        await AccountTests.AssertRefused(forbidden, HttpStatusCode.Forbidden, 106002);
    }
}
