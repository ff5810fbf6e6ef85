/*
 * Binds the EmbeddedMongo configuration section to its options and registers the manager as a
 * singleton with an HTTP client set up for it. It also adds a post-configure step for
 * MongoSettings.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Models;
using Landeza.Server.Common.Services;
using Landeza.Server.Common.Services.EmbeddedMongo;

namespace Landeza.Server.Common.Extensions;

public static class EmbeddedMongoExtensions
{
    private const string SectionName = "EmbeddedMongo";

    public static IServiceCollection AddEmbeddedMongo(this IServiceCollection services, WebApplicationBuilder builder)
    {
        services.Configure<EmbeddedMongoOptions>(builder.Configuration.GetSection(SectionName));

        services.AddHttpClient<EmbeddedMongoManager>();
        services.AddSingleton<EmbeddedMongoManager>();
        // Post-configure steps run after every Configure call, so whatever this override sets on
        // MongoSettings takes precedence over values bound from configuration.
        services.AddSingleton<IPostConfigureOptions<MongoSettings>, MongoSettingsConnectionStringOverride>();

        return services;
    }
}
