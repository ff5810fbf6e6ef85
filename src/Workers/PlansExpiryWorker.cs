/*
 * Every hour, finds each UserPolicy whose PlanPeriodEnd is set and not later than the current UTC
 * time. It resets that policy to the user defaults with the registered application adjustments,
 * clears its plan fields and saves it. Clearing PlanPeriodEnd keeps the next pass from matching
 * the same policy again.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Landeza.Server.Common.Models.User;
using Landeza.Server.Common.Services;

namespace Landeza.Server.Common.Workers
{
    /// <summary>
    /// Once at start and then every hour, downgrades to the user defaults every plan whose period
    /// has ended, the way ApplyPlan does with a past period end.
    /// </summary>
    public class PlansExpiryWorker(ILogger<PlansExpiryWorker> logger,
        IServiceScopeFactory scopeFactory) :
        PeriodicWorker(logger, TimeSpan.FromHours(1))
    {
        protected override async Task RunPassAsync(CancellationToken stoppingToken)
        {
            using var scope = scopeFactory.CreateScope();
            DbColl dbColl = scope.ServiceProvider.GetRequiredService<DbColl>();
            // Listed once, so PolicyDefaults.User can enumerate the adjustments afresh for each
            // user without asking the provider again.
            var appDefaults = scope.ServiceProvider.GetServices<IAppPolicyDefaults>().ToList();

            // Taken once, so the expiry cutoff and LastTimeUpdated share the same instant; a
            // period ending exactly now counts as expired.
            DateTime now = DateTime.UtcNow;
            List<UserPolicy> expired = await dbColl.UsersPolicies.Match(p => p.PlanPeriodEnd != null && p.PlanPeriodEnd <= now)
                .ExecuteAsync(stoppingToken);

            foreach (UserPolicy userPolicy in expired)
            {
                // PlanKey is read here for the reason text before the next line clears it.
                userPolicy.SetPolicy(PolicyDefaults.User(appDefaults), $"Plan '{userPolicy.PlanKey}' expired");
                userPolicy.PlanKey = null;
                userPolicy.PlanPeriodEnd = null;
                userPolicy.PlanSource = null;
                userPolicy.LastTimeUpdated = now;
                await dbColl.SaveAsync(userPolicy, stoppingToken);
                logger.LogInformation($"Plan expired for UserId={userPolicy.ID}");
            }
        }
    }
}
