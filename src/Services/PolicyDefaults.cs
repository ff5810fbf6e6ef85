/*
 * Builds the starting limits for a user or an admin. Each method fills a new DefaultPolicy with
 * fixed values, then hands that same object to every IAppPolicyDefaults it is given, and each of
 * them changes it in place. Applications run in the order the sequence yields them, so a later one
 * sees, and can overwrite, what an earlier one set. Every call returns a fresh object, so a caller
 * may change it without touching another user's policy.
 */
using Landeza.Shared.User;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Lets an application built on this library adjust the default limits of its users and admins.
/// </summary>
public interface IAppPolicyDefaults
{
    /// <summary>
    /// Receives the policy being built and must change it in place, since nothing is returned.
    /// </summary>
    void ApplyUser(DefaultPolicy policy);

    void ApplyAdmin(DefaultPolicy policy);
}

/// <summary>
/// The limits a user or admin starts with, after every registered application has adjusted them.
/// </summary>
public static class PolicyDefaults
{
    public static DefaultPolicy User(IEnumerable<IAppPolicyDefaults> appDefaults)
    {
        // Byte sizes: 10 * 1024 * 1024 is 10 MiB per uploaded file, and 50L * 1024 * 1024 is 50
        // MiB per workout backup.
        DefaultPolicy policy = new()
        {
            General_MaxAllowedGroups = 10,
            Discussion_MaxAllowedUploadFiles = 5,
            Discussion_MaxAllowedFileSize = 10 * 1024 * 1024,
            Discussion_MaxMonthlyCreate = 30,
            Discussion_ValidUploadFilesTypes = ["image/png", "image/jpeg", "application/pdf"],
            PerspectiveExchange_MaxAllowedParticipants = 10,
            PerspectiveExchange_MaxMonthlyCreate = 10,
            PerspectiveExchange_PrivateSessionsEnabled = false,
            Timelines_MaxYearlyEvents = 100,
            Timelines_MaxCategories = 10,
            Workouts_MaxBackupSize = 50L * 1024 * 1024
        };
        // With no registered applications, the fixed values above are returned unchanged.
        foreach (IAppPolicyDefaults defaults in appDefaults) defaults.ApplyUser(policy);
        return policy;
    }

    public static DefaultPolicy Admin(IEnumerable<IAppPolicyDefaults> appDefaults)
    {
        // Admin sizes: 100 MiB per file and 1024L * 1024 * 1024, that is 1 GiB, per backup.
        DefaultPolicy policy = new()
        {
            General_MaxAllowedGroups = 1000,
            Discussion_MaxAllowedUploadFiles = 100,
            Discussion_MaxAllowedFileSize = 100 * 1024 * 1024,
            Discussion_MaxMonthlyCreate = 10000,
            Discussion_ValidUploadFilesTypes = ["image/png", "image/jpeg", "application/pdf"],
            PerspectiveExchange_MaxAllowedParticipants = 1000,
            PerspectiveExchange_MaxMonthlyCreate = 10000,
            PerspectiveExchange_PrivateSessionsEnabled = true,
            Timelines_MaxYearlyEvents = 100000,
            Timelines_MaxCategories = 1000,
            Workouts_MaxBackupSize = 1024L * 1024 * 1024
        };
        foreach (IAppPolicyDefaults defaults in appDefaults) defaults.ApplyAdmin(policy);
        return policy;
    }
}
