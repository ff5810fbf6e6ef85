/*
 * Drives the account endpoints over HTTP with a LandezaFactory built on the injected Mongod, and
 * xUnit gives each test a new instance and so a new factory. Where an effect is not visible
 * through the API, the tests check the stored documents through factory.Db. Refusals are checked
 * by status and by the bracketed error code that starts the message. Users are created with
 * factory.SignUp, and the tests then log in with Secret1pass, the password they rely on it
 * setting.
 */
using System.Net;
using System.Net.Http.Json;
using Landeza.Server.Common.Models.User;
using Landeza.Shared;
using Landeza.Shared.User;

namespace Landeza.Server.Tests;

/// <summary>
/// The account jobs over HTTP: sign-up, login, profile, settings, password, recovery, removal,
/// policies and groups.
/// </summary>
public class AccountTests(Mongod mongod) : IAsyncLifetime
{
    /// <summary>
    /// Replaces entry 8 of the supported languages with ja, which the settings test uses as a
    /// supported language that is still refused with 109012.
    /// </summary>
    private readonly LandezaFactory factory = new(mongod, new() { ["AppConfiguration:SupportedLanguages:8"] = "ja" });

    public ValueTask InitializeAsync() => ValueTask.CompletedTask;
    public ValueTask DisposeAsync() => factory.DisposeAsync();

    /// <summary>
    /// Passes only when the status matches, the body is an invalid WebResult, and its ErrorMessage
    /// begins with the code in brackets, e.g. [109002] for code 109002.
    /// </summary>
    public static async Task AssertRefused(HttpResponseMessage response, HttpStatusCode status, int code)
    {
        Assert.Equal(status, response.StatusCode);
        WebResult result = (await response.Content.ReadFromJsonAsync<WebResult>())!;
        Assert.True(result.IsInvalid);
        Assert.StartsWith($"[{code}]", result.ErrorMessage);
    }

    /// <summary>
    /// Each call uses a new client with no token, so a login never carries an earlier user's
    /// authorization.
    /// </summary>
    private Task<HttpResponseMessage> Login(string userName, string password) =>
        factory.CreateClient().PostAsJsonAsync("/en/PubApi/User/Login", new LoginForm { Username = userName, Password = password });

    [Fact]
    public async Task SignUp_and_Login_give_a_token_the_user_routes_accept()
    {
        // The username is stored lower-case and the id is a GUID string. A new user starts with
        // only isUser and the language en.
        JwtUser signedUp = await factory.SignUp("Alice");
        Assert.Equal("alice", signedUp.Username);
        Assert.True(Guid.TryParse(signedUp.UserId, out _));
        Assert.Equal(["isUser"], signedUp.Policies);
        Assert.Equal("en", signedUp.Settings.LanguageId);

        // Login ignores case: ALICE finds alice.
        HttpResponseMessage login = await Login("ALICE", "Secret1pass");
        JwtUser loggedIn = (await login.Content.ReadFromJsonAsync<JwtUser>())!;
        UserForm user = (await factory.ClientWith(loggedIn.Token).GetFromJsonAsync<UserForm>("/en/PubApi/User/Get"))!;
        Assert.Equal("alice", user.Username);

        // The name admin is expected to receive isAdmin in addition to isUser.
        JwtUser admin = await factory.SignUp("admin");
        Assert.Equal(["isAdmin", "isUser"], admin.Policies);
    }

    [Fact]
    public async Task SignUp_and_Login_refusals()
    {
        await factory.SignUp("bob");
        HttpClient client = factory.CreateClient();
        // Bob is refused as a duplicate of bob, so the taken-name check ignores case. A weak
        // password and an empty one get different codes, 109001 and 103001.
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/SignUp", new LoginForm { Username = "Bob", Password = "Secret1pass" }), HttpStatusCode.BadRequest, 109002);
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/SignUp", new LoginForm { Username = "carl", Password = "weak" }), HttpStatusCode.BadRequest, 109001);
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/SignUp", new LoginForm { Username = "carl", Password = "" }), HttpStatusCode.BadRequest, 103001);
        // An unknown name (109004) and a wrong password (109006) are told apart by code.
        await AssertRefused(await Login("nobody", "Secret1pass"), HttpStatusCode.BadRequest, 109004);
        await AssertRefused(await Login("bob", "Wrong1pass"), HttpStatusCode.BadRequest, 109006);
        // Without a token, the user routes answer 401 rather than a coded refusal.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/en/PubApi/User/Get")).StatusCode);
    }

    [Fact]
    public async Task Logout_records_the_ip_event()
    {
        JwtUser user = await factory.SignUp("dora");
        Assert.Equal(HttpStatusCode.OK, (await factory.ClientWith(user.Token).GetAsync("/en/PubApi/User/Logout")).StatusCode);

        // IP events are kept in order of occurrence: sign-up first, then logout.
        UserStats stats = await factory.Db.UsersStats.Match(s => s.UserId == user.UserId).ExecuteFirstAsync(default);
        Assert.Equal([nameof(IPUsage.OrdinarySignUp), nameof(IPUsage.OrdinaryLogout)], stats.IPs.Select(ip => ip.OccurrenceType));
    }

    [Fact]
    public async Task Profile_update_refuses_taken_names_and_name_check_frees_ones_own()
    {
        await factory.SignUp("erin");
        JwtUser user = await factory.SignUp("fred");
        HttpClient client = factory.ClientWith(user.Token);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/en/PubApi/User/Update", new UserForm { Username = "fred", Email = "fred@example.org" })).StatusCode);
        Assert.Equal("fred@example.org", (await client.GetFromJsonAsync<UserForm>("/en/PubApi/User/Get"))!.Email);
        // Taking another user's name is refused with 109009.
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/Update", new UserForm { Username = "erin" }), HttpStatusCode.BadRequest, 109009);

        Assert.True(await client.GetFromJsonAsync<bool>("/en/PubApi/User/UserNameExists/erin"));
        // UserNameExists reports false for the caller's own name, so a client may keep that name
        // in an update.
        Assert.False(await client.GetFromJsonAsync<bool>("/en/PubApi/User/UserNameExists/fred"));
        Assert.False(await client.GetFromJsonAsync<bool>("/en/PubApi/User/UserNameExists/nobody"));

        // Renaming also changes the login name, and Freddy then logs in with the unchanged
        // password.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/en/PubApi/User/Update", new UserForm { Username = "Freddy" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login("Freddy", "Secret1pass")).StatusCode);
    }

    [Fact]
    public async Task Settings_update_needs_a_supported_and_existing_language()
    {
        JwtUser user = await factory.SignUp("gina");
        HttpClient client = factory.ClientWith(user.Token);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/en/PubApi/User/UpdateUserSettings", new ViewUserSettings { LanguageId = "fr", ThemeIsDarkMode = true })).StatusCode);
        ViewUserSettings settings = (await client.GetFromJsonAsync<ViewUserSettings>("/en/PubApi/User/Settings"))!;
        Assert.Equal("fr", settings.LanguageId);
        Assert.True(settings.ThemeIsDarkMode);
        // 10 is the General_MaxAllowedGroups of PolicyDefaults.User. This holds only while no
        // IAppPolicyDefaults in the test host changes it.
        Assert.Equal(10, settings.Limits!.General_MaxAllowedGroups);

        // bg is refused as unsupported (109011). ja, added to the supported list by the factory
        // configuration, is refused with 109012.
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/UpdateUserSettings", new ViewUserSettings { LanguageId = "bg" }), HttpStatusCode.BadRequest, 109011);
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/UpdateUserSettings", new ViewUserSettings { LanguageId = "ja" }), HttpStatusCode.BadRequest, 109012);
    }

    [Fact]
    public async Task UpdatePassword_checks_the_old_one_and_the_policy()
    {
        JwtUser user = await factory.SignUp("hugo");
        HttpClient client = factory.ClientWith(user.Token);

        // A wrong old password gives 109015, and a new password that fails the policy gives
        // 109016. After a change, only the new password logs in.
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/UpdatePassword", new UserPasswordForm { OldPassword = "Wrong1pass", NewPassword = "Newer1pass" }), HttpStatusCode.BadRequest, 109015);
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/UpdatePassword", new UserPasswordForm { OldPassword = "Secret1pass", NewPassword = "short" }), HttpStatusCode.BadRequest, 109016);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/en/PubApi/User/UpdatePassword", new UserPasswordForm { OldPassword = "Secret1pass", NewPassword = "Newer1pass" })).StatusCode);
        await AssertRefused(await Login("hugo", "Secret1pass"), HttpStatusCode.BadRequest, 109006);
        Assert.Equal(HttpStatusCode.OK, (await Login("hugo", "Newer1pass")).StatusCode);
    }

    [Fact]
    public async Task Recovery_code_changes_the_password_once()
    {
        JwtUser user = await factory.SignUp("ines");
        HttpClient client = factory.CreateClient();
        await factory.ClientWith(user.Token).PostAsJsonAsync("/en/PubApi/User/Update", new UserForm { Username = "ines", Email = "ines@example.org" });

        // With IsEmailDisabled set, the test takes the recovery code straight from
        // EmailRecoveries.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/en/PubApi/User/RecoverPassword", new PasswordRecoveryForm { Username = "ines", IsEmailDisabled = true })).StatusCode);
        UserEmailRecovery recovery = await factory.Db.EmailRecoveries.Match(r => r.UserId == user.UserId).ExecuteFirstAsync(default);

        // An unknown code gets 404 with 109041, and so does a code already used, which makes each
        // code single-use.
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/ChangePassword", new NewPasswordForm { RecoveryCode = "wrong", NewPassword = "Recovered1" }), HttpStatusCode.NotFound, 109041);
        Assert.True((await client.PostAsJsonAsync("/en/PubApi/User/ChangePassword", new NewPasswordForm { RecoveryCode = recovery.RecoveryCode, NewPassword = "Recovered1" })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login("ines", "Recovered1")).StatusCode);
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/ChangePassword", new NewPasswordForm { RecoveryCode = recovery.RecoveryCode, NewPassword = "Again1pass" }), HttpStatusCode.NotFound, 109041);
    }

    [Fact]
    public async Task Removal_anonymizes_the_account_and_stops_its_token_at_once()
    {
        JwtUser user = await factory.SignUp("jack");
        HttpClient client = factory.ClientWith(user.Token);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/en/PubApi/User/Get")).StatusCode);

        // The same token is refused right after removal, not only when it expires.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/en/PubApi/User/Remove")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/en/PubApi/User/Get")).StatusCode);
        // The user document stays, anonymized and with DeletionDate set, and GroupsCleanerWorker
        // treats such users as gone.
        User removed = await factory.Db.Users.MatchID(user.UserId).ExecuteFirstAsync(default);
        Assert.Equal("Deleted user", removed.UserName);
        Assert.NotNull(removed.DeletionDate);
    }

    [Fact]
    public async Task Policies_are_created_from_the_defaults_when_missing()
    {
        JwtUser user = await factory.SignUp("kate");
        // A policy's ID is the user's id. Deleting it makes the Policies route rebuild it from the
        // user defaults and store it again.
        await factory.Db.DeleteAsync<UserPolicy>(p => p.ID == user.UserId);

        ViewUserPolicy policy = (await factory.ClientWith(user.Token).GetFromJsonAsync<ViewUserPolicy>("/en/PubApi/User/Policies"))!;
        Assert.Equal(["isUser"], policy.LatestPolicies);
        Assert.Equal(10, policy.GeneralPolicies.MaxAllowedGroups);
        Assert.NotNull(await factory.Db.UsersPolicies.MatchID(user.UserId).ExecuteFirstAsync(default));
    }

    [Fact]
    public async Task Groups_are_created_updated_by_id_and_deleted()
    {
        await factory.SignUp("liam");
        await factory.SignUp("mona");
        JwtUser owner = await factory.SignUp("nick");
        HttpClient client = factory.ClientWith(owner.Token);

        // Group members are sent by username, and the listing returns them as UserName.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/en/PubApi/User/Group", new UpsertUserGroupForm { Name = "team", Users = ["liam"] })).StatusCode);
        ViewUserGroup group = Assert.Single((await client.GetFromJsonAsync<List<ViewUserGroup>>("/en/PubApi/User/Groups"))!);
        Assert.Equal(["liam"], group.Users.Select(u => u.UserName));

        // Sending the Id of an existing group renames and refills that group in place rather than
        // adding a second one. An unknown Id gets 404 with 109045.
        await client.PostAsJsonAsync("/en/PubApi/User/Group", new UpsertUserGroupForm { Id = group.Id, Name = "crew", Users = ["liam", "mona"] });
        group = Assert.Single((await client.GetFromJsonAsync<List<ViewUserGroup>>("/en/PubApi/User/Groups"))!);
        Assert.Equal("crew", group.Name);
        Assert.Equal(["liam", "mona"], group.Users.Select(u => u.UserName).Order());
        await AssertRefused(await client.PostAsJsonAsync("/en/PubApi/User/Group", new UpsertUserGroupForm { Id = Guid.NewGuid(), Name = "ghost" }), HttpStatusCode.NotFound, 109045);

        // Deleting by id leaves the owner with no groups.
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/en/PubApi/User/Group/{group.Id}")).StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<List<ViewUserGroup>>("/en/PubApi/User/Groups"))!);
    }
}
