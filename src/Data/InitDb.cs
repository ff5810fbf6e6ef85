/*
 * Runs the startup database steps in a fixed order. Languages are seeded from an embedded JSON
 * file only when that collection is empty. Native names for a set of codes are then patched, and a
 * policy document is built per user when no policy documents exist. An old collection is dropped
 * if present, and finally every document in several collections is loaded and saved again. Later
 * steps rely on earlier ones: the name patch looks up the "bg" language, which on a fresh database
 * comes from the seed step. The defaults step in UpdateSchemas works on the policy documents that
 * SetUserPolicies creates.
 */
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Models.User;
using Landeza.Server.Common.Services;
using Landeza.Shared.User;
using Landeza.Shared.Json;
using MongoDB.Entities;
using System.Text.Json;
using MongoDB.Driver;
using PasswordGenerator;
using Serilog;

namespace Landeza.Server.Common.Data;

public static partial class InitDb
{
  /// <summary>
  /// The steps are awaited one after another; reordering them can break the dependencies between
  /// seeding, patching and schema rewriting.
  /// </summary>
  public static async Task Init(
    this DbColl dbClient, IPasswordHasher passwordHasher,
    IReadOnlyList<IAppPolicyDefaults> appDefaults, ILogger logger, CancellationToken ct = default)
  {
    await SyncLanguages(dbClient, ct);
    await UpdateNewLanguages(dbClient, ct);
    await SetUserPolicies(dbClient, appDefaults, ct);
    await RepairUserStats(dbClient, ct);
    await DropClientConfigurations(dbClient, logger, ct);
    await UpdateSchemas(dbClient, appDefaults, logger, ct);
  }

  private static async Task DropClientConfigurations(DbColl dbClient, ILogger logger, CancellationToken ct = default)
  {
    var database = dbClient.IdentityDb.Database();
    // Names are listed first so the drop is only attempted when the old collection is still there,
    // which keeps repeated startups quiet.
    var collections = await (await database.ListCollectionNamesAsync(cancellationToken: ct)).ToListAsync(ct);
    const string oldCollectionName = "ServerClientConfiguration";
    if (!collections.Contains(oldCollectionName)) return;

    await database.DropCollectionAsync(oldCollectionName, ct);
    logger.Information($"Dropped collection: {oldCollectionName}");
  }

  // ReSharper disable once UnusedMember.Local
  private static async Task ClearUsers(DbColl dbClient, CancellationToken ct = default)
  {
    // Deletes users whose name starts with "bot" and backdates every remaining user's creation
    // date by 30 days.
    await dbClient.DeleteAsync<User>(u => u.UserName.StartsWith("bot"), ct);
    var users = await dbClient.Users.ExecuteAsync(ct);
    users.ForEach(u => u.CreationDate = DateTime.UtcNow.AddDays(-30));
    await dbClient.SaveAsync(users, ct);

    var ownedUserStats = await dbClient.UsersStats.ExecuteAsync(ct);
    // Stats whose user survived get the new creation date copied in. Stats with no matching user
    // are deleted, and the deletion result is printed.
    foreach (var userStat in ownedUserStats)
    {
      if (users.Any(u => u.ID == userStat.UserId))
      {
        userStat.UserCreationDate = users.First(u => u.ID == userStat.UserId).CreationDate;
        await dbClient.SaveAsync(userStat, ct);
      }
      else
      {
        var result = await dbClient.DeleteAsync<UserStats>(userStat.ID!, ct);
        Console.WriteLine($"DELETE RESULT: ID={userStat.ID};UserId={userStat.UserId};IsAcknowledged={result.IsAcknowledged};DeletedCount={result.DeletedCount}");
      }
    }
  }

  private static async Task SyncLanguages(DbColl dbClient, CancellationToken ct = default)
  {
    // Seeding happens only when the collection holds no languages at all, so it never adds
    // duplicates to existing data.
    if (await dbClient.Languages.ExecuteAnyAsync(ct)) return;

    // The resource name must match the embedded file's namespace path; if it is not found the
    // stream is null and the StreamReader constructor throws.
    using var dataStream = typeof(InitDb).Assembly
      .GetManifestResourceStream("Landeza.Server.Common.Data.languagesNative.json");
    using var reader = new StreamReader(dataStream!, System.Text.Encoding.UTF8);

    var languages = JsonSerializer.Deserialize<IEnumerable<LanguagesRow>>(await reader.ReadToEndAsync(ct), LandezaJson.Plain);

    var mgLanguages = new List<Language>();
    // A JSON null deserializes to no rows, so no languages are built.
    foreach (var l in languages ?? [])
    {
      mgLanguages.Add(new Language
      {
        EnglishName = l.EnglishName,
        NativeName = l.NativeName,
        International2Code = l.International2Code
      });
    }

    await dbClient.SaveAsync(mgLanguages, ct);
  }

  private static async Task UpdateNewLanguages(DbColl dbClient, CancellationToken ct = default)
  {
    var language = await dbClient.Languages.Match(l => l.International2Code == "bg").ExecuteFirstAsync(ct);
    // A Bulgarian native name already in place marks the patch as done, so it is skipped on later
    // startups.
    if (language.NativeName == "Български") return;

    var languagesToUpdate = new Dictionary<string, string>
    {
      { "bg", "Български" },
      { "cs", "Česky" },
      { "da", "Dansk" },
      { "nl", "Nederlands" },
      { "et", "Eesti" },
      { "fi", "Suomalainen" },
      { "el", "Ελληνική" },
      { "hu", "Magyar" },
      { "lv", "Latviešu" },
      { "lt", "Lietuvių kalba" },
      { "pl", "Polski" },
      { "pt", "Português" },
      { "ro", "Românesc" },
      { "sk", "Slovenská" },
      { "sl", "Slovenski" },
      { "sv", "Svenska" }
    };
    foreach (var languageToUpdate in languagesToUpdate)
    {
      // Each code is fetched, changed and saved on its own, one round trip per language.
      language = await dbClient.Languages.Match(l => l.International2Code == languageToUpdate.Key).ExecuteFirstAsync(ct);
      language.NativeName = languageToUpdate.Value;
      await dbClient.SaveAsync(language, ct);
    }
  }

  private static async Task SetUserPolicies(DbColl dbClient, IReadOnlyList<IAppPolicyDefaults> appDefaults, CancellationToken ct = default)
  {
    var uPolExists =
      await dbClient.UsersPolicies.ExecuteAnyAsync(ct);
    // Runs only when the policies collection is completely empty, not per missing user.
    if (uPolExists) return;

    // The projection loads just ID and Policies, which is all this step reads.
    var users = await dbClient.Users.Project(u => u.Include(uu => uu.ID).Include(uu => uu.Policies)).ExecuteAsync(ct);
    var newPolicies = new List<UserPolicy>();
    UserPolicy? userPolicy = null;
    foreach (var user in users)
    {
      // A policy document shares its user's ID, so MatchID finds an existing one for the same
      // user.
      userPolicy = await dbClient.UsersPolicies.MatchID(user.ID!).ExecuteFirstAsync(ct);
      if (userPolicy != null) continue;

      userPolicy = new UserPolicy
      {
        ID = user.ID,
        LatestPolicies = user.Policies
      };
      // Admin defaults take precedence over user defaults. A user with neither role still gets a
      // document holding only LatestPolicies.
      if (user.Policies.Contains("isAdmin")) userPolicy.SetPolicy(PolicyDefaults.Admin(appDefaults));
      else if (user.Policies.Contains("isUser")) userPolicy.SetPolicy(PolicyDefaults.User(appDefaults));
      newPolicies.Add(userPolicy);
    }

    if (newPolicies.Count > 0) await dbClient.SaveAsync(newPolicies, ct);
  }

  private static async Task UpdateSchemas(DbColl dbClient, IReadOnlyList<IAppPolicyDefaults> appDefaults, ILogger logger,
    CancellationToken ct = default)
  {
    // Every document of each collection is loaded and saved back through the entity classes, so
    // stored documents are rewritten in the current model shape.
    var languages = await dbClient.Languages.ExecuteAsync(ct);
    if (languages.Count > 0) await dbClient.SaveAsync(languages, ct);
    logger.Information($"Updated schema: languages");

    var users = await dbClient.Users.ExecuteAsync(ct);
    if (users.Count > 0) await dbClient.SaveAsync(users, ct);
    logger.Information($"Updated schema: users");

    var userPolicies = await dbClient.UsersPolicies.ExecuteAsync(ct);
    if (userPolicies.Count > 0)
    {
      userPolicies.ForEach(up =>
      {
        // Policies with any changelog entry are kept as they are; only those without history get
        // defaults derived from LatestPolicies.
        if (up.Changelogs.Count > 0) return;
        if (up.LatestPolicies.Contains("isAdmin")) up.SetPolicy(PolicyDefaults.Admin(appDefaults));
        else if (up.LatestPolicies.Contains("isUser")) up.SetPolicy(PolicyDefaults.User(appDefaults));
      });
      await dbClient.SaveAsync(userPolicies, ct);
    }
    logger.Information($"Updated schema: usersPolicies");

    var userSettings = await dbClient.UsersSettings.ExecuteAsync(ct);
    if (userSettings.Count > 0) await dbClient.SaveAsync(userSettings, ct);
    logger.Information($"Updated schema: userSettings");

    var emailRecoveries = await dbClient.EmailRecoveries.ExecuteAsync(ct);
    if (emailRecoveries.Count > 0) await dbClient.SaveAsync(emailRecoveries, ct);
    logger.Information($"Updated schema: emailRecoveries");

    var usersStatses = await dbClient.UsersStats.ExecuteAsync(ct);
    if (usersStatses.Count > 0) await dbClient.SaveAsync(usersStatses, ct);
    logger.Information($"Updated schema: usersStats");

    var usersGroupses = await dbClient.UsersGroups.ExecuteAsync(ct);
    if (usersGroupses.Count > 0) await dbClient.SaveAsync(usersGroupses, ct);
    logger.Information($"Updated schema: usersGroups");
  }
}

/// <summary>
/// One entry of the embedded languages JSON. Every field is nullable and is copied unchanged into a
/// Language.
/// </summary>
public class LanguagesRow
{
  public string? EnglishName { get; set; }

  public string? NativeName { get; set; }

  public string? International2Code { get; set; }
}
