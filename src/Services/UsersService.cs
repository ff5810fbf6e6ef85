/*
 * Manages user accounts through the MongoDB.Entities collections exposed by DbColl. It covers
 * sign-up and login, profile, settings and password changes, soft deletion, bans, IP and usage
 * statistics, password recovery by SMTP email, user groups, and per-user policy limits and plans.
 * A user's data is spread over several documents: User, UserSettings (matched on UserId),
 * UserPolicy (whose ID is the user ID), UserStats, UserGroups and UserEmailRecovery. Sign-up
 * writes the first three in that order, and later reads such as GetUserSettingsAsync expect them
 * to exist. Most operations return a WebResult, and any exception is logged and becomes a coded
 * generic error. Bans and removals evict the user from BanGate after the write, and removals and
 * group deletions are passed on to the injected handlers.
 */
using MailKit.Net.Smtp;
using Mapster;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using MongoDB.Driver;
using MongoDB.Entities;
using PasswordGenerator;
using Landeza.Server.Common.Models;
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Models.Email;
using Landeza.Server.Common.Models.User;
using Landeza.Server.Common.Resources;
using Landeza.Shared;
using Landeza.Shared.User;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Registered behind IUsersService. The three handler sequences may be empty, in which case
/// removals and group deletions only change this service's own documents.
/// </summary>
public class UsersService(
    IOptionsMonitor<EmailConfiguration> emailConfiguration,
    ILogger<UsersService> logger,
    IPasswordHasher passwordHasher,
    IStringLocalizer<Resources.UsersService> localizer,
    DbColl dbClient,
    BanGate banGate,
    IOptionsMonitor<AppConfiguration> appConfiguration,
    IWebHostEnvironment environment,
    IEnumerable<IUserGroupDeletedHandler> groupDeletedHandlers,
    IEnumerable<IUserRemovedHandler> userRemovedHandlers,
    IEnumerable<IAppPolicyDefaults> appPolicyDefaults
) : IUsersService
{
    /// <summary>
    /// Read through CurrentValue at each use, so reloaded SMTP settings apply to the next recovery
    /// email without recreating the service.
    /// </summary>
    private readonly IOptionsMonitor<EmailConfiguration> _emailConfiguration = emailConfiguration;
    private readonly ILogger<UsersService> _logger = logger;
    private readonly IPasswordHasher _passwordHasher = passwordHasher;
    private readonly IStringLocalizer<Resources.UsersService> _localizer = localizer;
    /// <summary>
    /// The only persistence path in this class, for typed queries (Users, Languages, UsersStats,
    /// ...) and for Save, Update and Delete.
    /// </summary>
    private readonly DbColl _db = dbClient;
    /// <summary>
    /// Only Evict is called here, and always after the user document has been written. This drops
    /// the entry for that ID once the new ban or deletion state is saved.
    /// </summary>
    private readonly BanGate _banGate = banGate;
    private readonly IOptionsMonitor<AppConfiguration> _appConfiguration = appConfiguration;
    private readonly IWebHostEnvironment _environment = environment;
    /// <summary>
    /// Group and removal handlers run in enumeration order and are awaited one at a time. If one
    /// throws, the rest are skipped and the caller gets the generic error, even though this
    /// service's own save has already happened.
    /// </summary>
    private readonly IEnumerable<IUserGroupDeletedHandler> _groupDeletedHandlers = groupDeletedHandlers;
    private readonly IEnumerable<IUserRemovedHandler> _userRemovedHandlers = userRemovedHandlers;
    /// <summary>
    /// Passed to PolicyDefaults.Admin or PolicyDefaults.User to build default limits for new
    /// policies, lazily created policies and plan downgrades.
    /// </summary>
    private readonly IEnumerable<IAppPolicyDefaults> _appPolicyDefaults = appPolicyDefaults;

    /// <summary>
    /// Creates a User, then its UserSettings, then its UserPolicy, in three separate saves. If a
    /// later save fails, the earlier documents stay written and the caller only gets code 109003.
    /// On success, Data holds a (User, ViewUserSettings) tuple, the same shape LoginAsync returns.
    /// </summary>
    public async Task<WebResult> SignUpAsync(LoginForm signUpForm, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // The validator returns null for an acceptable password, or a message that becomes the
            // error text. The password is checked before the username is touched, so a weak
            // password is reported even when the name is taken.
            string? passwordFailure = PasswordPolicyValidator.Validate(signUpForm.Password);
            if (passwordFailure != null)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109001, passwordFailure));
            }

            // Normalize username
            signUpForm.Username = signUpForm.Username.ToLower();

            // Check if username not already used
            if (await _db.Users.Match(u => u.UserName == signUpForm.Username).ExecuteAnyAsync(ct))
            {
                // The lookup has no DeletionDate filter, but RemoveUserAsync renames removed
                // accounts to the localized "Deleted user" text, so the old name of a removed
                // account is free again. Names are compared after lowercasing, so "Alice" and
                // "alice" collide.
                return result.Invalidate(ErrUtility.ToCodedError(109002, _localizer["Username '{0}' already taken.", signUpForm.Username]));
            }

            // Create new user
            string hashedPassword = _passwordHasher.Hash(signUpForm.Password);
            // Every new account starts with the single "isUser" policy and a UTC creation date.
            // The email stays unset until UpdateUserAsync.
            User newUser = new()
            {
                UserName = signUpForm.Username,
                HashedPassword = hashedPassword,
                Policies = ["isUser"],
                CreationDate = DateTime.UtcNow,
            };

            // Special admin expection ...
            if (signUpForm.Username == "admin")
            {
                // The name was lowercased above, so any casing of "admin" reaches this branch. The
                // list is cleared first so it ends up holding exactly isAdmin and isUser.
                newUser.Policies.Clear();
                newUser.Policies.Add("isAdmin");
                newUser.Policies.Add("isUser");
            }

            // Saving gives newUser its ID, which the settings and policy documents below use as
            // their key, so this save must come first.
            await _db.SaveAsync(newUser, ct);

            // Create user settings
            string cultureLanguage = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // Uses the two-letter code of the current culture. For example "fr-FR" gives "fr". If
            // no Language document has that code, the query yields null and "en" is stored. This
            // path does not consult SupportedLanguages, unlike UpdateUserSettingsAsync.
            Language? language = await _db.Languages.Match(l => l.International2Code == cultureLanguage).ExecuteFirstAsync(ct);

            // Theme choices are taken from the sign-up form as sent. DeleteClientDataOnLogout is
            // not set here, so it keeps the type's default.
            UserSettings newUserSettings = new()
            {
                UserId = newUser.ID,
                LanguageId = language?.International2Code ?? "en",
                LightThemeIndexColour = signUpForm.LightThemeIndexColour,
                DarkThemeIndexColour = signUpForm.DarkThemeIndexColour,
                PreferSystemTheming = signUpForm.PreferSystemTheming,
                ThemeIsDarkMode = signUpForm.ThemeIsDarkMode,
            };

            await _db.SaveAsync(newUserSettings, ct);

            // Create user policy
            UserPolicy newUserPolicy = new() { ID = newUser.ID, LatestPolicies = newUser.Policies };
            // The policy ID equals the user ID, which is how GetUserSettingsAsync,
            // GetUserPoliciesAsync and ApplyPlan find it later. Default limits follow the role
            // chosen above.
            if (newUser.Policies.Contains("isAdmin"))
            {
                newUserPolicy.SetPolicy(PolicyDefaults.Admin(_appPolicyDefaults));
            }
            else
            {
                newUserPolicy.SetPolicy(PolicyDefaults.User(_appPolicyDefaults));
            }
            await _db.SaveAsync(newUserPolicy, ct);

            // Limits come from the policy just built, so the client gets its quotas without a
            // second request. DeleteClientDataOnLogout and the plan fields are not filled here,
            // unlike in GetUserSettingsAsync.
            result.Data = (newUser, new ViewUserSettings
            {
                LanguageId = newUserSettings.LanguageId,
                LightThemeIndexColour = newUserSettings.LightThemeIndexColour,
                ThemeIsDarkMode = newUserSettings.ThemeIsDarkMode,
                DarkThemeIndexColour = newUserSettings.DarkThemeIndexColour,
                PreferSystemTheming = newUserSettings.PreferSystemTheming,
                Limits = newUserPolicy.GetPolicyLimits()
            });
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(SignUpAsync)}()");
            // Every catch in this class uses the same pattern: status 400, a unique code, and the
            // exception attached to the result.
            return result.Invalidate(ErrUtility.ToCodedError(109003, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Runs its checks in order: is there a non-deleted user, is it banned, does the password
    /// match. Only then does it load the settings. On success, Data is (User, ViewUserSettings).
    /// </summary>
    public async Task<WebResult> LoginAsync(LoginForm loginForm, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // Normalize username
            loginForm.Username = loginForm.Username.ToLower();

            // Check username
            if (!await _db.Users.Match(u => u.UserName == loginForm.Username && u.DeletionDate == null).ExecuteAnyAsync(ct))
            {
                // Lookups use the lowercased name, matching how SignUpAsync and UpdateUserAsync
                // store names.
                return result.Invalidate(ErrUtility.ToCodedError(109004, _localizer["Username '{0}' not found.", loginForm.Username]));
            }

            // Get stored user
            User user = await _db.Users.Match(u => u.UserName == loginForm.Username).ExecuteFirstAsync(ct);

            // Check if user banned
            if (user.IsBanned)
            {
                // A banned user is refused before the password is checked, so a ban shows even
                // when the password is wrong.
                return result.Invalidate(ErrUtility.ToCodedError(109005, _localizer["User '{0}' banned.", user.UserName]));
            }

            // Check user password
            (bool, bool) passwordResult = _passwordHasher.Check(user.HashedPassword, loginForm.Password);
            // The hasher returns a pair. Item1 says whether the password matches;
            // UpdateUserPasswordAsync reads the same element as IsValid.
            if (!passwordResult.Item1)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109006, _localizer["Wrong password."]));
            }
            // When Item2 is true, the login still succeeds but carries a localized "Needs
            // upgrade!" note in ErrorMessage. The stored hash is not rewritten here.
            if (passwordResult.Item2)
            {
                result.ErrorMessage = _localizer["Needs upgrade!"];
            }

            // Get user settings
            var userSettings = (ViewUserSettings)(await GetUserSettingsAsync(user.ID, loginForm, ct)).Data!;

            // Return user and settings
            result.Data = (user, userSettings);
            // The settings come from GetUserSettingsAsync with loginForm passed in, so the
            // dark-mode choice made on the login screen is saved when it differs from the stored
            // one.
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(LoginAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109007, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Writes both email and username on every call, even when they are unchanged. An empty email
    /// from the form is written as is, which clears the stored address. A userId with no document
    /// leaves currentUser null and ends in the catch with code 109010.
    /// </summary>
    public async Task<WebResult> UpdateUserAsync(UserForm userForm, string userId, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // This lookup does not filter deleted users, so an anonymized account can still be
            // edited by ID.
            User currentUser = await _db.Users.Match(u => u.ID == userId).ExecuteFirstAsync(ct);

            // Check if email already taken if set
            if (!string.IsNullOrEmpty(userForm.Email) && currentUser.Email != userForm.Email)
            {
                // The email is only checked when it is non-empty and differs from the current one,
                // so saving the same address again does not report it as taken by this user.
                if (await _db.Users.Match(u => u.Email == userForm.Email).ExecuteAnyAsync(ct))
                {
                    return result.Invalidate(ErrUtility.ToCodedError(109008, _localizer["Email '{0}' already taken.", userForm.Email]));
                }
            }
            // Normalize username
            userForm.Username = userForm.Username.ToLower();
            // Check if username already taken
            if (userForm.Username != currentUser.UserName)
            {
                // The new name is lowercased before the compare. For example "Bob" against a
                // stored "bob" counts as unchanged and skips the lookup.
                if (await _db.Users.Match(u => u.UserName == userForm.Username).ExecuteAnyAsync(ct))
                {
                    return result.Invalidate(ErrUtility.ToCodedError(109009, _localizer["Username '{0}' already taken.", userForm.Username]));
                }
            }

            // Update user
            await _db.Update<User>().Match(u => u.ID == userId)
                                   .Modify(u => u.Email, userForm.Email)
                                   .Modify(u => u.UserName, userForm.Username)
                                   .ExecuteAsync(ct);
            // Success carries no Data. The caller already has the values it sent.
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(UpdateUserAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109010, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Two checks guard the language. It must appear in the configured SupportedLanguages, and a
    /// Language document with that code must exist. For example "es" when only "en" is configured
    /// gives 109011, and a configured code with no document gives 109012.
    /// </summary>
    public async Task<WebResult> UpdateUserSettingsAsync(ViewUserSettings userSettings, string userId, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // Check if language is supported
            if (!_appConfiguration.CurrentValue.SupportedLanguages.Contains(userSettings.LanguageId))
            {
                return result.Invalidate(ErrUtility.ToCodedError(109011, _localizer["Language code '{0}' unsupported.", userSettings.LanguageId]));
            }

            // Check if language exists
            if (!await _db.Languages.Match(l => l.International2Code == userSettings.LanguageId).ExecuteAnyAsync(ct))
            {
                return result.Invalidate(ErrUtility.ToCodedError(109012, _localizer["Language code '{0}' doesn't exist.", userSettings.LanguageId]));
            }

            // The stored value is taken from the Language document rather than the request, so it
            // matches the stored code exactly.
            Language language = await _db.Languages.Match(l => l.International2Code == userSettings.LanguageId).ExecuteFirstAsync(ct);

            // Update language
            await _db.Update<UserSettings>().Match(u => u.UserId == userId)
                                           .Modify(us => us.LanguageId, language.International2Code)
                                           .Modify(us => us.LightThemeIndexColour, userSettings.LightThemeIndexColour)
                                           .Modify(us => us.DarkThemeIndexColour, userSettings.DarkThemeIndexColour)
                                           .Modify(us => us.PreferSystemTheming, userSettings.PreferSystemTheming)
                                           .Modify(us => us.ThemeIsDarkMode, userSettings.ThemeIsDarkMode)
                                           .Modify(us => us.DeleteClientDataOnLogout, userSettings.DeleteClientDataOnLogout)
                                           .ExecuteAsync(ct);
            // If no UserSettings document has this UserId, the update matches nothing and success
            // is still returned.
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(UpdateUserSettingsAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109013, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Requires a non-deleted user and the correct old password before the new one is checked
    /// against the policy. Then the whole User document is saved with the new hash.
    /// </summary>
    public async Task<WebResult> UpdateUserPasswordAsync(UserPasswordForm userPasswordForm, string userId, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            User? user = await _db.Users.Match(u => u.ID == userId && u.DeletionDate == null).ExecuteFirstAsync(ct);
            if (user == null)
            {
                // The message is formatted with the user ID, since no name is known at this point.
                return result.Invalidate(ErrUtility.ToCodedError(109014, _localizer["Username '{0}' not found.", userId]));
            }

            // Only the match flag is read. The upgrade flag that LoginAsync reports is ignored
            // here, since the hash is replaced anyway.
            if (!_passwordHasher.Check(user.HashedPassword, userPasswordForm.OldPassword).IsValid)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109015, _localizer["Wrong password."]));
            }

            // Validate new password against the configured policy
            string? passwordFailure = PasswordPolicyValidator.Validate(userPasswordForm.NewPassword);
            if (passwordFailure != null)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109016, passwordFailure));
            }

            // A fresh hash from the same hasher replaces the old one, so the next login checks
            // against the new password.
            string newHashedPassword = _passwordHasher.Hash(userPasswordForm.NewPassword);

            user.HashedPassword = newHashedPassword;
            await _db.SaveAsync(user, ct);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(UpdateUserPasswordAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109017, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Soft-deletes the account. The document is kept but anonymized and stamped with DeletionDate.
    /// Every lookup in this class that filters on DeletionDate then treats it as gone.
    /// </summary>
    public async Task<WebResult> RemoveUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        WebResult result = new();
        try
        {
            // Get user
            User? user = await _db.Users.Match(u => u.ID == userId && u.DeletionDate == null).ExecuteFirstAsync(cancellationToken);
            if (user == null)
            {
                // An unknown ID and an already deleted user both end here with 109018.
                return result.Invalidate(ErrUtility.ToCodedError(109018, _localizer["User already deleted."]));
            }

            // Save name before clearing it so downstream handlers can identify entities owned by this user.
            string userName = user.UserName;

            // Anonymize, disable but don't remove
            user.Email = _localizer["Deleted user"];
            // With no stored hash and no policies, the account cannot log in or pass admin checks.
            // The localized "Deleted user" text replaces both email and username, which frees the
            // old name for sign-up.
            user.HashedPassword = null;
            user.Policies.Clear();
            user.IsBanned = false;
            user.IsEmailValidated = false;
            user.TempSecret = null;
            user.UserName = _localizer["Deleted user"];
            user.DeletionDate = DateTime.UtcNow;
            // The save comes before the BanGate eviction and the handlers, so both see the deleted
            // state.
            await _db.SaveAsync(user, cancellationToken);
            _banGate.Evict(user.ID);

            // Notify each Feature's cleanup handler while IDs and names are still intact.
            foreach (IUserRemovedHandler handler in _userRemovedHandlers)
            {
                // Handlers get the original name saved above, because the stored UserName is
                // already anonymized at this point.
                await handler.OnUserRemoved(user.ID, userName, cancellationToken);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(RemoveUserAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109019, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Ban and unban share one path and differ only in the flag written.
    /// </summary>
    public Task<WebResult> BanUserAsync(string userId, string callerId, CancellationToken ct = default)
        => SetBanAsync(userId, callerId, isBanned: true, ct);

    public Task<WebResult> UnbanUserAsync(string userId, string callerId, CancellationToken ct = default)
        => SetBanAsync(userId, callerId, isBanned: false, ct);

    /// <summary>
    /// Guards run in this order: target missing or deleted gives 404, target is the caller gives
    /// 400, target holds isAdmin gives 403. The caller's own admin status is not checked here.
    /// Re-applying the current state passes every guard and simply writes the same value again.
    /// </summary>
    private async Task<WebResult> SetBanAsync(string userId, string callerId, bool isBanned, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // Load only the fields needed for the guards
            User? target = await _db.Users
                .Match(u => u.ID == userId && u.DeletionDate == null)
                .Project(u => u.Include(uu => uu.ID).Include(uu => uu.Policies))
                .ExecuteFirstAsync(ct);

            // Only ID and Policies were projected, which is all the guards below read.
            if (target == null)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109020, _localizer["User not found."]), 404);
            }

            // Self-targeting is blocked regardless of caller admin status
            if (target.ID == callerId)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109021, _localizer["You cannot ban yourself."]), 400);
            }

            // Admin targets are never bannable
            if (target.Policies.Contains("isAdmin"))
            {
                return result.Invalidate(ErrUtility.ToCodedError(109022, _localizer["Administrators cannot be banned."]), 403);
            }

            // The target was confirmed non-deleted above, so matching on ID alone is enough here.
            await _db.Update<User>()
                .Match(u => u.ID == userId)
                .Modify(u => u.IsBanned, isBanned)
                .ExecuteAsync(ct);

            // Evict so the next request reflects the new ban state immediately
            _banGate.Evict(userId);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(SetBanAsync)}(userId:{userId})");
            return result.Invalidate(ErrUtility.ToCodedError(109023, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Returns every User document unprojected, including soft-deleted ones.
    /// </summary>
    public async Task<WebResult> GetUsersAsync(CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            result.Data = await _db.Users.ExecuteAsync(ct);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(GetUsersAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109024, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }
    /// <summary>
    /// Only users that have a UserStats document appear in the result. Users and policies are
    /// joined to the stats in memory by user ID, and the list is ordered newest account first.
    /// </summary>
    public async Task<WebResult> GetUsersStatsAsync(CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // Fetch session/ip stats
            List<UserStats> userStats = await _db.UsersStats.ExecuteAsync(ct);

            // Fetch current user info for all users
            List<User> users = await _db.Users.Project(u => u.Include(uu => uu.ID).Include(uu => uu.UserName)
                                  .Include(uu => uu.CreationDate).Include(uu => uu.DeletionDate)
                                  .Include(uu => uu.IsBanned).Include(uu => uu.Policies))
                                  .ExecuteAsync(ct);
            // ToDictionary throws on a duplicate key, and that would end the whole call with
            // 109025.
            Dictionary<string, User> usersById = users.ToDictionary(u => u.ID);

            // Fetch current policies for all users
            List<UserPolicy> policies = await _db.UsersPolicies.ExecuteAsync(ct);
            Dictionary<string, UserPolicy> policiesById = policies.ToDictionary(p => p.ID);

            // GetValueOrDefault passes null when a stats entry has no matching user or policy.
            // ToViewUserStats handles both cases.
            result.Data = userStats.Select(stats =>
                    ToViewUserStats(stats,
                        usersById.GetValueOrDefault(stats.UserId),
                        policiesById.GetValueOrDefault(stats.UserId)))
                    .OrderByDescending(view => view.UserCreationDate)
                    .ToList();
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(GetUsersStatsAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109025, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Merges one stats snapshot with the live user and policy documents, either of which may be
    /// null. Live values win where they exist.
    /// </summary>
    private static ViewUserStats ToViewUserStats(UserStats stats, User? user, UserPolicy? policy)
    {
        // Username examples: a live user named "bob" gives "bob". With no user document, the stats
        // snapshot name is used, or "N/A" if that is null too. For a deleted user, the snapshot
        // name is used, falling back to the anonymized live name. IsAdmin is true if either the
        // user's or the policy's latest policies contain isAdmin.
        ViewUserStats view = new()
        {
            UserId = stats.UserId,
            // Prefer live username from the users collection (handles renames); if user is absent
            // or was anonymized, fall back to the username snapshot stored in UserStats.
            UserName = user?.DeletionDate is null ? (user?.UserName ?? stats.UserName ?? "N/A")
                         : (stats.UserName ?? user.UserName),
            UserCreationDate = user?.CreationDate ?? stats.UserCreationDate,
            IsBanned = user?.IsBanned ?? false,
            IsDeleted = user?.DeletionDate != null,
            DeletionDate = user?.DeletionDate,
            IsAdmin = user?.Policies.Contains("isAdmin") == true || (policy?.LatestPolicies.Contains("isAdmin") ?? false),
            IPs = stats.IPs.Select(ip => new ViewUserStatsIPPoint
            {
                IP = ip.IP,
                OccurrenceDate = ip.OccurrenceDate,
                OccurrenceType = ip.OccurrenceType
            }).ToList(),
            DataPoints = stats.DataPoints.Select(dp => new ViewUserStatsDataPoint
            {
                DataPointCreationDate = dp.DataPointCreationDate,
                IsBanned = dp.IsBanned,
                IsDeleted = dp.IsDeleted,
                Policies = dp.Policies,
                UserDeletionDate = dp.UserDeletionDate,
                Counts = dp.Counts ?? new Dictionary<string, long>()
            }).ToList(),
            CurrentPolicies = policy?.LatestPolicies ?? [],
            Limits = policy?.GetPolicyLimits(),
            LimitChanges = policy?.Changelogs.OrderByDescending(change => change.ChangedOn).Select(change => new ViewLimitChange
            {
                Reason = change.Reason,
                ChangedOn = change.ChangedOn
            }).ToList() ?? [],
            PlanKey = policy?.PlanKey,
            PlanPeriodEnd = policy?.PlanPeriodEnd
        };

        // LimitChanges is sorted newest first by ChangedOn. With no policy, the policy-based
        // fields are empty or null.
        return view;
    }

    /// <summary>
    /// Appends one IP entry to the user's UserStats document, creating the document on first use.
    /// Errors are only logged, so a failure here never reaches the caller. The userName is only
    /// stored when the document is new.
    /// </summary>
    public async Task RegisterIP(string IP, string occurrenceType, string userId, string userName, CancellationToken ct = default)
    {
        try
        {
            // Try to find the UserStats document directly
            UserStats userStats = await _db.UsersStats.Match(us => us.UserId == userId).ExecuteFirstAsync(ct);

            // If not found, create a new one
            userStats ??= new UserStats { UserId = userId, UserName = userName };

            // Create with creation date
            if (userStats.UserCreationDate < DateTime.UnixEpoch)
            {
                // A new document's creation date still has its default value, which is before the
                // Unix epoch. That is the signal to copy the date from the User document.
                userStats.UserCreationDate = await UserCreationDate(userId, ct);
            }

            // One entry is appended per call, so the IPs list grows with every recorded
            // occurrence.
            userStats.IPs.Add(new UserStatsIPPoint { IP = IP, OccurrenceType = occurrenceType });

            // Save it back to the database
            await _db.SaveAsync(userStats, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(RegisterIP)}()");
        }
    }

    /// <summary>
    /// Projects only CreationDate. If no user has that ID, the current UTC time is returned
    /// instead.
    /// </summary>
    private async Task<DateTime> UserCreationDate(string userId, CancellationToken ct = default)
    {
        User? user = await _db.Users.MatchID(userId).Project(u => u.Include(uu => uu.CreationDate))
                                                   .ExecuteFirstAsync(ct);
        return user?.CreationDate ?? DateTime.UtcNow;
    }

    /// <summary>
    /// Deleted and unknown users both report false as a successful result, not as an error.
    /// </summary>
    public async Task<WebResult> UserIsAdminAsync(string userId, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            User? user = await _db.Users.Match(u => u.ID == userId && u.DeletionDate == null).ExecuteFirstAsync(ct);
            result.Data = user is not null && user.Policies.Contains("isAdmin");
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(UserIsAdminAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109026, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Exact match: the name is not lowercased here and deleted users are not filtered. Callers
    /// must lowercase first to match stored names.
    /// </summary>
    public async Task<WebResult> UsernameExistsAsync(string username, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            bool exists = await _db.Users.Match(u => u.UserName == username).ExecuteAnyAsync(ct);
            result.Data = exists;
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(UsernameExistsAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109027, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// An empty ID returns false without a query. Deleted users still count as existing. Any
    /// exception returns false.
    /// </summary>
    public async ValueTask<bool> UserIdExists(string userId, CancellationToken ct = default)
    {
        try
        {
            return userId?.Length != 0 && await _db.Users.MatchID(userId).ExecuteAnyAsync(ct);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns only email and username. An unknown ID still succeeds, with both fields null.
    /// </summary>
    public async Task<WebResult> GetUserAsync(string userId, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            User? user = await _db.Users.MatchID(userId).ExecuteFirstAsync(ct);
            result.Data = new UserForm { Email = user?.Email, Username = user?.UserName };
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(GetUserAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109028, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Returns the full User document, or null when it is not found or the query throws.
    /// </summary>
    public async ValueTask<User?> GetUserRawAsync(string userId, CancellationToken ct = default)
    {
        try
        {
            return await _db.Users.MatchID(userId).ExecuteFirstAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(GetUserAsync)}()");
            return null;
        }
    }

    /// <summary>
    /// Builds the client-facing settings from the UserSettings and UserPolicy documents. If either
    /// is missing, the resulting null dereference ends in 109029.
    /// </summary>
    public async Task<WebResult> GetUserSettingsAsync(string userId, LoginForm? loginForm = null, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            var userSettings = await _db.UsersSettings.Match(u => u.UserId == userId)
                                                            .ExecuteFirstAsync(ct);
            UserPolicy userPolicy = await _db.UsersPolicies.Match(u => u.ID == userId).ExecuteFirstAsync(ct);

            // Update the stored dark mode preference only if present in the login form.
            // Other callers (patch endpoint, deep-link access) pass a null loginForm to preserve the stored setting.
            if (loginForm is not null && loginForm.ThemeIsDarkMode != userSettings.ThemeIsDarkMode)
            {
                // Only the dark-mode flag is compared and saved, and only when it differs, so an
                // unchanged login causes no write.
                userSettings.ThemeIsDarkMode = loginForm.ThemeIsDarkMode;
                await _db.SaveAsync(userSettings, ct);
            }

            // The limits and plan fields come from the policy, so this view is the one place the
            // client gets preferences and quotas together.
            result.Data = new ViewUserSettings
            {
                LanguageId = userSettings.LanguageId,
                LightThemeIndexColour = userSettings.LightThemeIndexColour,
                DarkThemeIndexColour = userSettings.DarkThemeIndexColour,
                PreferSystemTheming = userSettings.PreferSystemTheming,
                ThemeIsDarkMode = userSettings.ThemeIsDarkMode,
                DeleteClientDataOnLogout = userSettings.DeleteClientDataOnLogout,
                Limits = userPolicy.GetPolicyLimits(),
                PlanKey = userPolicy.PlanKey,
                PlanPeriodEnd = userPolicy.PlanPeriodEnd
            };
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(GetUserSettingsAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109029, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Finds the account by username or by email, depending on IsEmailDisabled. It stores a fresh
    /// recovery code in the user's single UserEmailRecovery document and, outside Development,
    /// mails a link containing it. The SMTP steps run in order: connect (421), authenticate (454),
    /// optional address verification, send (400), then disconnect.
    /// </summary>
    public async Task<WebResult> SetupAndSendRecoveryEmail(PasswordRecoveryForm passwordRecoveryForm, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // Check username or email depending on disabled mode
            bool usernameExists = false;
            // With IsEmailDisabled set, the lowercased username identifies the account, yet the
            // recovery mail still needs an email stored on that account.
            if (passwordRecoveryForm.IsEmailDisabled)
            {
                passwordRecoveryForm.Username = passwordRecoveryForm.Username?.ToLower();
                if (!await _db.Users.Match(u => u.UserName == passwordRecoveryForm.Username && u.DeletionDate == null).ExecuteAnyAsync(ct))
                {
                    return result.Invalidate(ErrUtility.ToCodedError(109030, _localizer["Username '{0}' not found.", passwordRecoveryForm.Username]), 404);
                }
                usernameExists = true;
            }
            else if (!await _db.Users.Match(u => u.Email == passwordRecoveryForm.Email && u.DeletionDate == null).ExecuteAnyAsync(ct))
            {
                return result.Invalidate(ErrUtility.ToCodedError(109031, _localizer["Username '{0}' not found.", passwordRecoveryForm.Username]), 404);
            }

            // Both branches look up the same key the existence check used. The username lookup has
            // no DeletionDate filter.
            User? user = null;
            if (usernameExists)
            {
                user = await _db.Users.Match(u => u.UserName == passwordRecoveryForm.Username).ExecuteFirstAsync(ct);
            }
            else
            {
                user = await _db.Users.Match(u => u.Email == passwordRecoveryForm.Email).ExecuteFirstAsync(ct);
            }

            // Check if set
            if (string.IsNullOrEmpty(user.Email))
            {
                // Status 423 marks an account that exists but has no address to send to.
                return result.Invalidate(ErrUtility.ToCodedError(109032, _localizer["This User doesn't have an email, no way to recover."]), 423);
            }

            // Add user to password recover if found
            UserEmailRecovery? emailRecovery = await _db.EmailRecoveries.Match(er => er.UserId == user.ID)
                                                                       .ExecuteFirstAsync(ct);
            // There is one recovery document per user. A new request overwrites the previous code,
            // so older links stop matching.
            if (emailRecovery == null)
            {
                emailRecovery = new UserEmailRecovery() { UserId = user.ID };
                // The first save creates the document. The save after the code is generated stores
                // the code.
                await _db.SaveAsync(emailRecovery, ct);
            }

            // Generate random string
            PasswordGenerator.Password pwdGenerator = new(true, true, true, false, 127);

            // Update password recovery
            emailRecovery.RecoveryCode = pwdGenerator.Next();
            await _db.SaveAsync(emailRecovery, ct);

            // Do not actually send any emails if we're under development
            if (_environment.IsDevelopment())
            {
                // In Development the code is stored but no mail is sent. IsValidRecoveryCode also
                // accepts any code there.
                return result;
            }

            //  Setup email server
            using var client = new SmtpClient();

            // connect to the SMTP server
            try
            {
                // The SmtpClient is disposed by the using on every return path below, including
                // the early error returns that skip DisconnectAsync.
                await client.ConnectAsync(_emailConfiguration.CurrentValue.SmtpServer, _emailConfiguration.CurrentValue.SmtpPort, _emailConfiguration.CurrentValue.UseSSL, ct);

                // Checked after ConnectAsync as a second guard, so a client left unconnected
                // returns 421 instead of failing later.
                if (!client.IsConnected)
                {
                    _logger.LogError($"Failed to connect to the SMTP server({_emailConfiguration.CurrentValue.SmtpServer}).");
                    return result.Invalidate(ErrUtility.ToCodedError(109033, _localizer["Failed to send email."]), 421);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error at connection to the SMTP server({_emailConfiguration.CurrentValue.SmtpServer}).");
                return result.Invalidate(ErrUtility.ToCodedError(109034, _localizer["Failed to send email."]), 421, ex);
            }

            // authenticate to the SMTP server
            try
            {
                // The configured SMTP username is used for login and also as the sender address
                // below.
                await client.AuthenticateAsync(_emailConfiguration.CurrentValue.SmtpUsername, _emailConfiguration.CurrentValue.SmtpPassword, ct);

                if (!client.IsAuthenticated)
                {
                    _logger.LogError($"Failed SMTP authentication of {_emailConfiguration.CurrentValue.SmtpUsername}.");
                    return result.Invalidate(ErrUtility.ToCodedError(109035, _localizer["Failed to send email."]), 454);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed SMTP authentication of {_emailConfiguration.CurrentValue.SmtpUsername}.");
                return result.Invalidate(ErrUtility.ToCodedError(109036, _localizer["Failed to send email."]), 454, ex);
            }

            // Check email address greylisting/verification (optional)
            try
            {
                // Asks the server to verify the recipient. Only a null response stops the flow,
                // with 400. Every exception, including cancellation, is logged as a warning and
                // sending continues.
                MailboxAddress response = await client.VerifyAsync(user.Email, ct);
                if (response is null)
                {
                    return result.Invalidate(ErrUtility.ToCodedError(109037, $"Invalid email of {user.Email}."), 400);
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogWarning($"SMTP operation canceled exception at email verification of {user.Email}. Exception=[{ex.Message}]");
            }
            catch (SmtpCommandException ex)
            {
                _logger.LogWarning($"SMTP command exception at email verification of {user.Email}. Exception=[{ex.Message}]");
            }
            catch (SmtpProtocolException ex)
            {
                _logger.LogWarning($"SMTP protocol exception at email verification of {user.Email}. Exception=[{ex.Message}]");
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"General exception at email verification of {user.Email}. Exception=[{ex.Message}]");
            }

            // Prepare message
            MimeMessage message = new();
            // The display name is the localized "{0} support" text with the brand name filled in.
            message.From.Add(new MailboxAddress(_localizer["{0} support", _appConfiguration.CurrentValue.BrandName], _emailConfiguration.CurrentValue.SmtpUsername));
            message.To.Add(MailboxAddress.Parse(user.Email));
            message.Subject = _localizer["{0} - Password recovery link", _appConfiguration.CurrentValue.BrandName];
            // The template gets the username as {0}, the link as {1} and the brand as {2}. The
            // link is FrontendBaseAddress + "/password-recovery?rc=" + code, and the code is what
            // ChangePassword looks up.
            message.Body = new TextPart("html")
            {
                Text = string.Format(_localizer["PasswordRecoveryEmailTemplate"], user.UserName,
                       _appConfiguration.CurrentValue.FrontendBaseAddress + "/password-recovery?rc=" + emailRecovery.RecoveryCode,
                       _appConfiguration.CurrentValue.BrandName)
            };

            // Send message
            try
            {
                // No cancellation token is passed here, so a cancelled request does not interrupt
                // a send already in progress.
                await client.SendAsync(message: message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error at email sending to {user.Email} from {_emailConfiguration.CurrentValue.SmtpUsername}.");
                return result.Invalidate(ErrUtility.ToCodedError(109038, _localizer["Failed to send email."]), 400, ex);
            }

            // Passing true ends the session cleanly. This only runs after a successful send.
            await client.DisconnectAsync(true, ct);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(SetupAndSendRecoveryEmail)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109039, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Data is true when a recovery document holds this exact code, and always true in Development.
    /// The catch returns an error without logging.
    /// </summary>
    public async Task<WebResult> IsValidRecoveryCode(string recoveryCode, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            bool exists = await _db.EmailRecoveries.Match(er => er.RecoveryCode == recoveryCode).ExecuteAnyAsync(ct);
            result.Data = _environment.IsDevelopment() || exists;
            return result;
        }
        catch (Exception ex)
        {
            return result.Invalidate(ErrUtility.ToCodedError(109040, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Redeems a recovery code. It sets a new hash on the linked non-deleted user, then deletes the
    /// recovery document, so each code works once.
    /// </summary>
    public async Task<WebResult> ChangePassword(NewPasswordForm newPasswordForm, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // Check if recovery code exists
            if (!await _db.EmailRecoveries.Match(er => er.RecoveryCode == newPasswordForm.RecoveryCode).ExecuteAnyAsync(ct))
            {
                return result.Invalidate(ErrUtility.ToCodedError(109041, _localizer["Invalid recovery code."]), 404);
            }

            // Get user
            UserEmailRecovery? emailRecovery = await _db.EmailRecoveries.Match(er => er.RecoveryCode == newPasswordForm.RecoveryCode).Project(er => er.Include("UserId")).ExecuteFirstAsync(ct);
            // Only UserId is projected. A document without it returns 400 rather than 404.
            if (emailRecovery == null || emailRecovery.UserId == null)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109042, _localizer["User not found."]), 400);
            }

            // Validate new password against the configured policy
            string? passwordFailure = PasswordPolicyValidator.Validate(newPasswordForm.NewPassword);
            // The policy check comes after the code lookups, so a rejected password leaves the
            // code valid for another try.
            if (passwordFailure != null)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109043, passwordFailure));
            }

            // Hash new password
            string hashedNewPassword = _passwordHasher.Hash(newPasswordForm.NewPassword);

            // Set new password
            await _db.Update<User>().Match(u => u.ID == emailRecovery.UserId && u.DeletionDate == null)
                                   .Modify(u => u.HashedPassword, hashedNewPassword).ExecuteAsync(ct);
            // If the linked user was deleted meanwhile, the update above matches nothing, yet the
            // code is still deleted and success is returned.
            await _db.DeleteAsync<UserEmailRecovery>(er => er.RecoveryCode == newPasswordForm.RecoveryCode, ct);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(ChangePassword)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109044, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Returns the caller's groups with member names resolved. A missing UserGroups document is
    /// created empty on first read. Any error gives an empty list instead of an error result.
    /// </summary>
    public async Task<List<ViewUserGroup>> GetUserGroupsAsync(string userId, CancellationToken ct = default)
    {
        try
        {
            // Get user group
            UserGroups userGroups = await _db.UsersGroups.Match(u => u.UserId == userId).ExecuteFirstAsync(ct);
            if (userGroups == null)
            {
                // If not found create the user groups document
                userGroups = new UserGroups() { UserId = userId };
                // Created on read so UpsertUserGroupAsync and DeleteUserGroupAsync later find an
                // existing document.
                await _db.SaveAsync(userGroups, ct);
            }

            // Fetch usernames
            List<string> userIds = userGroups.Groups.SelectMany(g => g.Users.Select(u => u.UserId)).Distinct().ToList();
            // Member IDs are collected across all groups and fetched in one query. Deleted or
            // unknown members are not returned, so their UserName ends up null in the view.
            List<User> users = await _db.Users.Match(u => userIds.Contains(u.ID) && u.DeletionDate == null).Project(u => u.Include("ID")
                    .Include("UserName")).ExecuteAsync(ct);

            // Return groups
            return userGroups.Groups.Select(g => new ViewUserGroup
            {
                Id = g.Id,
                LastUpdateDate = g.LastUpdateDate,
                Name = g.Name,
                Users = [.. g.Users.Select(gu => new ViewGroupUser
                {
                    UserName = users.FirstOrDefault(us => us.ID == gu.UserId)?.UserName,
                    CreationDate = gu.CreationDate
                }).Distinct()]
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(GetUserGroupsAsync)}()");
            return [];
        }
    }

    /// <summary>
    /// Returns the user's policy mapped with Mapster. If no policy exists, one is created from the
    /// user's role and saved. An unknown user, or any other error, gives an empty ViewUserPolicy.
    /// </summary>
    public async Task<ViewUserPolicy> GetUserPoliciesAsync(string userId, CancellationToken ct = default)
    {
        try
        {
            // Get current user policy
            UserPolicy? userPolicy = await _db.UsersPolicies.MatchID(userId).ExecuteFirstAsync(ct);
            if (userPolicy == null)
            {
                // Missing the server creates one using the user role.
                User user = await _db.Users.MatchID(userId).ExecuteFirstAsync(ct);

                // Admins get admin defaults and everyone else gets user defaults, as in
                // SignUpAsync.
                userPolicy = new UserPolicy() { ID = userId, LatestPolicies = user.Policies };
                userPolicy.SetPolicy(user.Policies.Contains("isAdmin") ? PolicyDefaults.Admin(_appPolicyDefaults) : PolicyDefaults.User(_appPolicyDefaults));
                await _db.SaveAsync(userPolicy, ct);
            }

            return userPolicy.Adapt<ViewUserPolicy>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(GetUserPoliciesAsync)}()");
            return new ViewUserPolicy();
        }
    }

    /// <summary>
    /// Usernames in the form are resolved to IDs by exact match. Unknown names are dropped without
    /// an error, and deleted accounts are not filtered out. With no UserGroups document, one is
    /// created. With no groups or no Id in the form, a new group is added. Otherwise the group with
    /// that Id is replaced, or 404 is returned.
    /// </summary>
    public async Task<WebResult> UpsertUserGroupAsync(UpsertUserGroupForm userGroup, string userId, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // Get user groups
            UserGroups userGroups = await _db.UsersGroups.Match(u => u.UserId == userId).ExecuteFirstAsync(ct);

            // Check if users exist
            List<User> users = await _db.Users.Match(u => userGroup.Users.Contains(u.UserName)).Project(u => u.Include("ID")).ExecuteAsync(ct);

            // Create group record
            UserGroup newGroup = new()
            {
                Id = Guid.NewGuid(),
                Name = userGroup.Name,
                Users = [.. users.Select(u => new GroupUser { UserId = u.ID })]
            };

            // Update/Create group
            if (userGroups == null)
            {
                // The first group a user creates also creates their UserGroups document.
                userGroups = new UserGroups()
                {
                    UserId = userId,
                    Groups = [newGroup]
                };
            }
            else if (userGroups.Groups.Count == 0 || userGroup.Id == null)
            {
                // An Id sent while the list is empty also lands here. For example, an Id for a
                // user with zero groups adds a new group with a fresh Guid instead of returning
                // 404.
                userGroups.Groups.Add(newGroup);
            }
            else
            {
                // Groups are found by Id, not by name. The name only appears in the error text.
                int groupIndex = userGroups.Groups.FindIndex(g => g.Id == userGroup.Id);
                if (groupIndex == -1)
                {
                    return result.Invalidate(ErrUtility.ToCodedError(109045, _localizer["The group by the name '{0}' was not found.", userGroup.Name]), 404);
                }

                // Update group
                userGroups.Groups[groupIndex].LastUpdateDate = DateTime.UtcNow;
                // On update, name and members are replaced wholesale with the resolved users.
                // LastUpdateDate is stamped only on this path.
                userGroups.Groups[groupIndex].Name = userGroup.Name;
                userGroups.Groups[groupIndex].Users = [.. users.Select(u => new GroupUser { UserId = u.ID })];
            }

            // Save changes
            await _db.SaveAsync(userGroups, ct);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(UpsertUserGroupAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109046, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Removes the group from the caller's document and saves, then lets each feature clean up
    /// resources tied to it. An unknown groupId removes nothing but still saves and still notifies
    /// the handlers. A missing UserGroups document ends in 109047.
    /// </summary>
    public async Task<WebResult> DeleteUserGroupAsync(Guid groupId, string userId, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            UserGroups userGroups = await _db.UsersGroups.Match(ugs => ugs.UserId == userId).ExecuteFirstAsync(ct);
            userGroups.Groups.RemoveAll(g => g.Id == groupId);
            await _db.SaveAsync(userGroups, ct);

            // Cascade cleanup: each Feature removes any child resources that reference this group.
            foreach (IUserGroupDeletedHandler handler in _groupDeletedHandlers)
            {
                await handler.OnGroupDeleted(userId, groupId, ct);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(DeleteUserGroupAsync)}()");
            return result.Invalidate(ErrUtility.ToCodedError(109047, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// Replaces the user's limits with the values from the form, passing ChangeReason to SetPolicy.
    /// Plan fields are left untouched. A missing policy ends in 109048 through the catch.
    /// </summary>
    public async Task<WebResult> UpdateUserLimits(UpdateUserLimitsForm payload, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            UserPolicy userPolicy = await _db.UsersPolicies.MatchID(payload.UserId).ExecuteFirstAsync(ct);

            // Each field copies its payload counterpart. Workouts_MaxBackupSize reads
            // payload.Workout_MaxBackupSize.
            DefaultPolicy policy = new()
            {
                Discussion_MaxAllowedFileSize = payload.Discussion_MaxAllowedFileSize,
                General_MaxAllowedGroups = payload.General_MaxAllowedGroups,
                Discussion_MaxAllowedUploadFiles = payload.Discussion_MaxAllowedUploadFiles,
                Discussion_MaxMonthlyCreate = payload.Discussion_MaxMonthlyCreate,
                Discussion_ValidUploadFilesTypes = payload.Discussion_ValidUploadFilesTypes,
                PerspectiveExchange_MaxAllowedParticipants = payload.PerspectiveExchange_MaxAllowedParticipants,
                PerspectiveExchange_MaxMonthlyCreate = payload.PerspectiveExchange_MaxMonthlyCreate,
                PerspectiveExchange_PrivateSessionsEnabled = payload.PerspectiveExchange_PrivateSessionsEnabled,
                Timelines_MaxYearlyEvents = payload.Timelines_MaxYearlyEvents,
                Timelines_MaxCategories = payload.Timelines_MaxCategories,
                Workouts_MaxBackupSize = payload.Workout_MaxBackupSize
            };

            userPolicy.SetPolicy(policy, payload.ChangeReason);

            await _db.SaveAsync(userPolicy, ct);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(UpdateUserLimits)}()(userId:{payload.UserId})");
            return result.Invalidate(ErrUtility.ToCodedError(109048, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }

    /// <summary>
    /// On success, Data is the resolved user ID. A missing user and a missing policy both return
    /// 404 with the same message (109049, 109050).
    /// </summary>
    public async Task<WebResult> ApplyPlan(ApplyPlanForm payload, CancellationToken ct = default)
    {
        WebResult result = new();
        try
        {
            // Resolve the target user by username. We need the ID to look up the policy because
            // UserPolicy keys by user ID rather than username. Match normalisation is the caller's
            // responsibility (the payload username is exact-match only by design).
            User? user = await _db.Users.Match(u => u.UserName == payload.UserName && u.DeletionDate == null)
                                       .Project(u => u.Include(uu => uu.ID))
                                       .ExecuteFirstAsync(ct);
            if (user == null)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109049, _localizer["User not found."]), 404);
            }

            UserPolicy? userPolicy = await _db.UsersPolicies.MatchID(user.ID).ExecuteFirstAsync(ct);
            if (userPolicy == null)
            {
                return result.Invalidate(ErrUtility.ToCodedError(109050, _localizer["User not found."]), 404);
            }

            // A period end that has already passed is treated as a downgrade: the user defaults are
            // stored and the plan fields are cleared. Otherwise the given limits and plan are stored.
            DateTime now = DateTime.UtcNow;
            // Uses <=, so a PeriodEnd equal to now also counts as a downgrade. For example, a
            // PeriodEnd one second ago stores user defaults and clears PlanKey, PlanPeriodEnd and
            // PlanSource.
            bool isDowngrade = payload.PeriodEnd <= now;

            userPolicy.SetPolicy(isDowngrade ? PolicyDefaults.User(_appPolicyDefaults) : payload.Limits, payload.Reason);
            userPolicy.PlanKey = isDowngrade ? null : payload.PlanKey;
            userPolicy.PlanPeriodEnd = isDowngrade ? null : payload.PeriodEnd;
            userPolicy.PlanSource = isDowngrade ? null : payload.Source;
            // The same now used for the downgrade test is stored, so both agree on the moment.
            userPolicy.LastTimeUpdated = now;

            await _db.SaveAsync(userPolicy, ct);

            result.Data = user.ID;
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{nameof(UsersService)}.{nameof(ApplyPlan)}()(userName:{payload.UserName})");
            return result.Invalidate(ErrUtility.ToCodedError(109051, "Something went wrong on the server. Try again later."), 400, ex);
        }
    }
}
