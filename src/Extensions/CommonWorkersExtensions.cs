/*
 * Registers the three worker classes as hosted services, which the host starts in this
 * registration order when the application starts and stops when it shuts down.
 */
using Microsoft.Extensions.DependencyInjection;
using Landeza.Server.Common.Workers;

namespace Landeza.Server.Common.Extensions;

public static class CommonWorkersExtensions
{
    public static IServiceCollection AddCommonWorkers(this IServiceCollection services)
    {
        services.AddHostedService<GroupsCleanerWorker>();
        services.AddHostedService<UserStatsWorker>();
        services.AddHostedService<PlansExpiryWorker>();

        return services;
    }
}
