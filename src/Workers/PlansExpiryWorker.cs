using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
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
        BackgroundService
    {
        private readonly ILogger<PlansExpiryWorker> _logger = logger;

        //-----------------------------------------------------------
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                bool isFirstRun = true;
                while (!stoppingToken.IsCancellationRequested)
                {
                    if (!isFirstRun)
                        await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
                    isFirstRun = false;

                    try
                    {
                        await RunPassAsync(stoppingToken);
                    }
                    catch (Exception exc) when (exc is not OperationCanceledException)
                    {
                        // A failed pass is logged and the next one runs on schedule.
                        _logger.LogError(exc, "PlansExpiryWorker.RunPassAsync()");
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }

        private async Task RunPassAsync(CancellationToken stoppingToken)
        {
            using var scope = scopeFactory.CreateScope();
            DbColl dbColl = scope.ServiceProvider.GetRequiredService<DbColl>();
            var appDefaults = scope.ServiceProvider.GetServices<IAppPolicyDefaults>().ToList();

            DateTime now = DateTime.UtcNow;
            List<UserPolicy> expired = await dbColl.UsersPolicies.Match(p => p.PlanPeriodEnd != null && p.PlanPeriodEnd <= now)
                .ExecuteAsync(stoppingToken);

            foreach (UserPolicy userPolicy in expired)
            {
                userPolicy.SetPolicy(PolicyDefaults.User(appDefaults), $"Plan '{userPolicy.PlanKey}' expired");
                userPolicy.PlanKey = null;
                userPolicy.PlanPeriodEnd = null;
                userPolicy.PlanSource = null;
                userPolicy.LastTimeUpdated = now;
                await dbColl.SaveAsync(userPolicy, stoppingToken);
                _logger.LogInformation($"Plan expired for UserId={userPolicy.ID}");
            }
        }
    }
}
