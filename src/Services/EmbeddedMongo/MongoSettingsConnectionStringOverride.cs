/*
 * Post-configures MongoSettings so that, when embedded MongoDB is enabled, ConnectionString points
 * at the embedded server's bind address and port instead of the configured value.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Models;

namespace Landeza.Server.Common.Services.EmbeddedMongo;

public class MongoSettingsConnectionStringOverride : IPostConfigureOptions<MongoSettings>
{
    private readonly IOptionsMonitor<EmbeddedMongoOptions> _mongoEmbeddedOptions;

    public MongoSettingsConnectionStringOverride(IOptionsMonitor<EmbeddedMongoOptions> options)
    {
        _mongoEmbeddedOptions = options;
    }

    public void PostConfigure(string? name, MongoSettings settings)
    {
        var opts = _mongoEmbeddedOptions.CurrentValue;

        if (!opts.Enabled)
        {
            return;
        }

        settings.ConnectionString = $"mongodb://{opts.BindIp}:{opts.Port}";
    }
}
