/*
 * Runs password recovery with the host in the Production environment, where it sends real mail,
 * against an SmtpServer instance started on a free loopback port for each test. The server
 * requires authentication: Login accepts one username and password pair, and Inbox parses each
 * accepted message with MimeKit and keeps it. Production builds a factory pointed at that server
 * with a chosen SMTP password, and Recover signs up a user, gives it an email address and requests
 * recovery. One test follows the mailed link through to a password change; the other shows that a
 * refused SMTP login is passed back to the caller and nothing is stored.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Json;
using Landeza.Server.Common.Models.User;
using Landeza.Shared.User;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace Landeza.Server.Tests;

/// <summary>
/// Password recovery outside Development, against a real SMTP server on loopback that requires a
/// login.
/// </summary>
public class MailTests(Mongod mongod) : IAsyncLifetime
{
    /// <summary>
    /// Chosen per instance, so each test's SMTP server listens on its own port.
    /// </summary>
    private readonly int port = Mongod.FreePort();
    private readonly Inbox inbox = new();
    private readonly CancellationTokenSource stop = new();

    public ValueTask InitializeAsync()
    {
        var options = new SmtpServerOptionsBuilder().ServerName("localhost")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).AllowUnsecureAuthentication().AuthenticationRequired())
            .Build();
        // The library's own service container: the Inbox instance acts as the message store and
        // Login as the authenticator.
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(inbox);
        services.Add(new Login());
        // Not awaited; the server runs in the background until stop is cancelled in DisposeAsync.
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        stop.Cancel();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The username matches the one Login checks, so only the password decides whether SMTP
    /// authentication succeeds.
    /// </summary>
    private LandezaFactory Production(string password) => new(mongod, new()
    {
        ["EmailConfiguration:SmtpServer"] = "127.0.0.1",
        ["EmailConfiguration:SmtpPort"] = port.ToString(),
        ["EmailConfiguration:SmtpUsername"] = "support@landeza.test",
        ["EmailConfiguration:SmtpPassword"] = password
    }, environment: "Production");

    private static async Task<HttpResponseMessage> Recover(LandezaFactory factory)
    {
        JwtUser user = await factory.SignUp("mia");
        // Recovery is requested by email, so the account first needs an address set through
        // Update.
        await factory.ClientWith(user.Token).PostAsJsonAsync("/en/PubApi/User/Update", new UserForm { Username = "mia", Email = "mia@example.org" });
        return await factory.CreateClient().PostAsJsonAsync("/en/PubApi/User/RecoverPassword", new PasswordRecoveryForm { Email = "mia@example.org" });
    }

    [Fact]
    public async Task Recovery_mail_arrives_with_a_working_link()
    {
        await using LandezaFactory factory = Production(Login.Password);
        Assert.Equal(HttpStatusCode.OK, (await Recover(factory)).StatusCode);

        MimeMessage mail = Assert.Single(inbox.Messages);
        Assert.Equal("mia@example.org", mail.To.Mailboxes.Single().Address);
        Assert.Equal("Landeza - Password recovery link", mail.Subject);
        // The factory has fresh databases, so exactly one recovery record exists, and its code
        // should appear in the mailed link.
        string code = (await factory.Db.EmailRecoveries.ExecuteAsync(default)).Single().RecoveryCode;
        Assert.Contains($"http://127.0.0.1:5173/password-recovery?rc={code}", mail.HtmlBody);

        HttpClient client = factory.CreateClient();
        // The code is posted as a bare JSON string; an unknown one yields false rather than an
        // error status.
        Assert.False(await (await client.PostAsJsonAsync("/en/PubApi/User/IsValidRecoveryCode", "wrong")).Content.ReadFromJsonAsync<bool>());
        Assert.True(await (await client.PostAsJsonAsync("/en/PubApi/User/IsValidRecoveryCode", code)).Content.ReadFromJsonAsync<bool>());
        Assert.True((await client.PostAsJsonAsync("/en/PubApi/User/ChangePassword", new NewPasswordForm { RecoveryCode = code, NewPassword = "Recovered1" })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Refused_smtp_login_answers_the_authentication_error()
    {
        await using LandezaFactory factory = Production("wrong");
        // 454 has no named HttpStatusCode member, so it is cast from the integer.
        await AccountTests.AssertRefused(await Recover(factory), (HttpStatusCode)454, 109036);
        Assert.Empty(inbox.Messages);
    }

    private sealed class Inbox : MessageStore
    {
        public List<MimeMessage> Messages { get; } = [];

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // The buffer is copied into an array and parsed, so each stored message is a full
            // MimeMessage with headers and body.
            Messages.Add(await MimeMessage.LoadAsync(new MemoryStream(buffer.ToArray()), cancellationToken));
            return SmtpResponse.Ok;
        }
    }

    private sealed class Login : IUserAuthenticator
    {
        public const string Password = "smtp-secret";

        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken) =>
            Task.FromResult(user == "support@landeza.test" && password == Password);
    }
}
