/*
 * Registers the resource fetcher as a singleton behind its interface, built with an HttpClient
 * created from the named client that AddHttpClient set up.
 */
using Microsoft.Extensions.DependencyInjection;
using Landeza.Server.Common.Services.ResourceFetching;
using System.Net.Http;

namespace Landeza.Server.Common.Extensions;

public static class ResourcesExtensions
{
    public static IServiceCollection AddResources(this IServiceCollection services)
    {
        services.AddHttpClient<ResourceFetcher>();
        // ActivatorUtilities fills the other constructor parameters from the container and passes
        // this HttpClient explicitly; the client lives as long as the singleton.
        services.AddSingleton<IResourceFetcher>(sp =>
            ActivatorUtilities.CreateInstance<ResourceFetcher>(
                sp, sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(ResourceFetcher))));

        return services;
    }

}
