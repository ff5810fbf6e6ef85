using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using MongoDB.Entities;
using Landeza.Server.Common.Models.User;
using Landeza.Shared;
using Landeza.Shared.User;

namespace Landeza.Server.Common.Services
{
    /// <summary>
    /// Most operations return WebResult, carrying status and payload to the web layer instead of
    /// throwing.
    /// </summary>
    public interface IUsersService
    {
        Task<WebResult> LoginAsync(LoginForm loginForm, CancellationToken ct = default);
        Task<WebResult> SignUpAsync(LoginForm signUpForm, CancellationToken ct = default);
        /// <summary>
        /// Removal runs built-in cleanup first, then every IUserRemovedHandler.
        /// </summary>
        Task<WebResult> RemoveUserAsync(string userId, CancellationToken cancellationToken = default);
        Task<WebResult> UsernameExistsAsync(string username, CancellationToken ct = default);
        /// <summary>
        /// Returns a bare bool rather than a WebResult, for internal checks.
        /// </summary>
        ValueTask<bool> UserIdExists(string userId, CancellationToken ct = default);
        Task<List<ViewUserGroup>> GetUserGroupsAsync(string userId, CancellationToken ct = default);
        /// <summary>Per-user feature limits. The mirror of
        /// <see cref="GetUserGroupsAsync"/> — same userId-only access pattern. Caller decides
        /// what to do when the user has no policy doc (typically: 401).</summary>
        Task<ViewUserPolicy?> GetUserPoliciesAsync(string userId, CancellationToken ct = default);
        Task<WebResult> UpsertUserGroupAsync(UpsertUserGroupForm userGroup, string userId, CancellationToken ct = default);
        /// <summary>
        /// Both the group id and the owning userId are passed, and after the delete each
        /// IUserGroupDeletedHandler is invoked once.
        /// </summary>
        Task<WebResult> DeleteUserGroupAsync(Guid groupId, string userId, CancellationToken ct = default);
        /// <summary>
        /// callerId is passed separately from the target so the caller's rights can be checked
        /// against the user being banned.
        /// </summary>
        Task<WebResult> BanUserAsync(string userId, string callerId, CancellationToken ct = default);
        Task<WebResult> UnbanUserAsync(string userId, string callerId, CancellationToken ct = default);
        Task<WebResult> GetUsersAsync(CancellationToken ct = default);
        Task<WebResult> GetUsersStatsAsync(CancellationToken ct = default);
        /// <summary>
        /// occurrenceType names the kind of event the IP is recorded for, such as a login or
        /// sign-up.
        /// </summary>
        Task RegisterIP(string IP, string occurrenceType, string userId, string userName, CancellationToken ct = default);
        Task<WebResult> UserIsAdminAsync(string userId, CancellationToken ct = default);
        Task<WebResult> UpdateUserAsync(UserForm userForm, string userId, CancellationToken ct = default);
        Task<WebResult> UpdateUserPasswordAsync(UserPasswordForm userPasswordForm, string userId, CancellationToken ct = default);
        Task<WebResult> GetUserAsync(string userId, CancellationToken ct = default);
        /// <summary>
        /// Returns the stored User entity directly, or null when none matches, unlike GetUserAsync
        /// which wraps it.
        /// </summary>
        ValueTask<User?> GetUserRawAsync(string userId, CancellationToken ct = default);
        /// <summary>
        /// loginForm is optional and may be null.
        /// </summary>
        Task<WebResult> GetUserSettingsAsync(string userId, LoginForm? loginForm = null, CancellationToken ct = default);
        Task<WebResult> UpdateUserSettingsAsync(ViewUserSettings userSettings, string userId, CancellationToken ct = default);
        /// <summary>
        /// Sets up a recovery code for the account and sends it by email.
        /// </summary>
        Task<WebResult> SetupAndSendRecoveryEmail(PasswordRecoveryForm passwordRecoveryForm, CancellationToken ct = default);
        /// <summary>
        /// A recovery code is checked here before ChangePassword uses it with the new password.
        /// </summary>
        Task<WebResult> IsValidRecoveryCode(string recoveryCode, CancellationToken ct = default);
        Task<WebResult> ChangePassword(NewPasswordForm newPasswordForm, CancellationToken ct = default);
        /// <summary>Admin-only setter for the per-user (m, t) cap pair. Validated against the role's
        /// polymorphic envelope (<c>MaxRoleMicrophones</c>, <c>MaxSessionTransmitters</c>) — see
        /// <c>UpdateUserLimitsForm</c> for the exact rules. Refused for admin-role users (their caps
        /// are bypassed at the gates anyway).</summary>
        Task<WebResult> UpdateUserLimits(UpdateUserLimitsForm payload, CancellationToken ct = default);

        /// <summary>Apply a plan to an existing user — set both (m, t) axes plus the toggle flags.
        /// The plan must exist (<see cref="PlanNames.Exists"/>); 400 otherwise. Same gates as
        /// <see cref="UpdateUserLimits"/> for caller auth and admin-target rejection. Other policy
        /// fields (Speech, hibernation, etc.) are preserved — plans only own the cap axes.</summary>
        Task<WebResult> ApplyPlan(ApplyPlanForm payload, CancellationToken ct = default);
    }
}
