/*
 * Serves the public API's data endpoints: anonymous health, build, client-configuration and
 * language lookups, plus admin-only log reading, log pruning and a full data export. Each action
 * declares its own absolute route under a culture prefix. Data comes from the injected data
 * service and the live application configuration, and is mapped into view models before it is
 * returned. When a service-backed action fails, it logs the error and returns a 400 whose web
 * result carries a coded error and the exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Extensions;
using Landeza.Server.Common.Filters;
using Landeza.Server.Common.Models;
using Landeza.Server.Common.Services;
using Landeza.Shared;
using Landeza.Shared.Data;
using Landeza.Shared.Json;
using Landeza.Shared.LogsModels;

namespace Landeza.Server.Common.Controllers;

/// <summary>
/// Every action below declares a route starting with a slash, which ASP.NET Core treats as
/// absolute, so this template and its culture constraint are not combined with them.
/// </summary>
[Route("/{culture:culture}/PubApi/[controller]/[action]")]
[ApiController]
public class DataController : ControllerBase
{
    private readonly IDataService dataService;
    private readonly ILogger<DataController> logger;
    /// <summary>
    /// An options monitor is used so that CurrentValue, read inside each action, reflects
    /// configuration reloads without a restart.
    /// </summary>
    private readonly IOptionsMonitor<AppConfiguration> appConfiguration;

    public DataController(
        IDataService dataService,
        ILogger<DataController> logger,
        IOptionsMonitor<AppConfiguration> appConfiguration)
    {
        this.dataService = dataService;
        this.logger = logger;
        this.appConfiguration = appConfiguration;
    }

    [HttpGet]
    [Route("/{culture}/PubApi/Data/Ping")]
    [AllowAnonymous]
    public async ValueTask<IActionResult> Ping(CancellationToken ct = default)
    {
        // Replies 204 No Content with no body, which is enough for a caller that only checks
        // whether the server answers.
        return await Task.Run(NoContent);
    }

    [HttpGet]
    [Route("/{culture}/PubApi/Data/BuildInfo")]
    [AllowAnonymous]
    public IActionResult BuildInfo()
    {
        // GetEntryAssembly can return null, in which case the dictionary falls back to empty and
        // Commit, Ref and BuiltAt come back null.
        var assembly = Assembly.GetEntryAssembly();

        // The dictionary uses the default ordinal comparer, so the keys looked up below must match
        // the metadata keys exactly, including case, and a missing key yields null rather than an
        // error.
        Dictionary<string, string?> attributes =
            assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
                .ToDictionary(
                    attribute => attribute.Key,
                    attribute => attribute.Value)
            ?? new Dictionary<string, string?>();

        ViewBuildInfo info = new()
        {
            Commit = attributes.GetValueOrDefault("BuildCommit"),
            Ref = attributes.GetValueOrDefault("BuildRef"),
            BuiltAt = attributes.GetValueOrDefault("BuildTimeUtc"),
            Version = new ClientConfiguration().Version,
        };

        return Ok(info);
    }

    [HttpGet]
    [Route("/{culture}/PubApi/Data/Configuration/{appType}")]
    [AllowAnonymous]
    public IActionResult ClientConfiguration(
        [FromRoute][Required] string appType,
        [FromServices] ITranscriptionService transcription,
        [FromServices] ILlmExtractionService extraction)
    {
        WebResult result = new();

        try
        {
            // Reading CurrentValue once means every field below comes from the same configuration
            // instance, even if a reload happens during the request.
            AppConfiguration currentConfiguration = appConfiguration.CurrentValue;
            ClientConfiguration configuration = new()
            {
                SupportedLanguages = currentConfiguration.SupportedLanguages,
                BackendBaseAddress = currentConfiguration.BackendBaseAddress,
                FrontendBaseAddress = currentConfiguration.FrontendBaseAddress,
                AboutLink = currentConfiguration.AboutLink,
                IsOnlineSynced = true,
                IsTranscriptionEnabled = transcription.IsAvailable,
                IsExtractionEnabled = extraction.IsAvailable,
            };

            return Ok(configuration);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"{nameof(DataController)}.{nameof(ClientConfiguration)}()");
            // The result instance is still fresh here; Invalidate fills it with the coded error,
            // status 400 and the exception before it becomes the response body.
            return BadRequest(result.Invalidate(ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Data_ClientConfiguration, "Something went wrong on the server. Try again later."), 400, ex));
        }
    }

    /// <summary>
    /// Output caching stores the rendered response, so changes to the languages in the data store
    /// may not show until the cached entry expires or is evicted.
    /// </summary>
    [HttpGet]
    [Route("/{culture}/PubApi/Data/Languages")]
    [AllowAnonymous]
    [OutputCache]
    public async Task<IActionResult> Languages(CancellationToken cancellationToken)
    {
        WebResult result = new();
        try
        {
            List<Models.Data.Language> languages = await dataService.GetLanguages(cancellationToken);
            List<ViewLanguage> views = [];
            // Only the native name and the two-letter code reach the client.
            views.AddRange(languages.Select(l => new ViewLanguage { Name = l.NativeName, International2Code = l.International2Code }));

            return Ok(views);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"{nameof(DataController)}.{nameof(Languages)}()");
            return BadRequest(result.Invalidate(ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Data_Languages, "Something went wrong on the server. Try again later."), 400, ex));
        }
    }

    [HttpGet]
    [Route("/{culture}/PubApi/Data/Logs")]
    [Authorize(Policy = "isAdmin")]
    [ExcludeFromSwagger]
    public async Task<IActionResult> Logs(int? maxNumber, CancellationToken cancellationToken)
    {
        try
        {
            // maxNumber is passed through unchanged; how a null or non-positive limit is treated
            // is decided by the data service.
            List<Models.Data.DbLog> dbLogs = await dataService.GetLogs(maxNumber, cancellationToken);
            // Id is asserted non-null with the null-forgiving operator, and SourceContext becomes
            // null when a log has no properties.
            List<ViewLog> viewLogs = dbLogs.Select(dbLog => new ViewLog
            {
                Id = dbLog.ID!,
                Exception = dbLog.Exception,
                Level = dbLog.Level,
                RenderedMessage = dbLog.RenderedMessage,
                SourceContext = dbLog.Properties?.SourceContext,
                Timestamp = dbLog.Timestamp
            }).ToList();

            return Ok(viewLogs);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"GET {nameof(DataController)}.{nameof(Logs)}()");
            return BadRequest(new WebResult().Invalidate(ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Data_Logs, "Something went wrong on the server. Try again later."), 400, ex));
        }
    }

    [HttpGet]
    [Route("/{culture}/PubApi/Data/AllData")]
    [Authorize(Policy = "isAdmin")]
    [ExcludeFromSwagger]
    public async Task<IActionResult> AllData(CancellationToken cancellationToken)
    {
        try
        {
            // The whole data set is loaded into memory, serialized as indented JSON and returned
            // as UTF-8 bytes in a file download.
            Models.Data.AllData data = await dataService.GetData(cancellationToken);
            return File(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data, LandezaJson.Indented)),
                "application/json",
                $"{appConfiguration.CurrentValue.BrandName}-backup-{DateTime.Now:dd-MM-yyyy}"
            );
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"GET {nameof(DataController)}.{nameof(AllData)}()");
            return BadRequest(new WebResult().Invalidate(ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Data_AllData, "Something went wrong on the server. Try again later."), 400, ex));
        }
    }

    /// <summary>
    /// Shares the GET action's name and route, so the HTTP method alone selects between them, and
    /// both report failures with the same error code.
    /// </summary>
    [HttpDelete]
    [Route("/{culture}/PubApi/Data/Logs")]
    [Authorize(Policy = "isAdmin")]
    [ExcludeFromSwagger]
    public async Task<IActionResult> Logs(LogsFilter logsFilter, CancellationToken ct = default)
    {
        try
        {
            // Under [ApiController] the complex filter is bound from the request body; the service
            // decides which logs to remove, and success returns 200 with no body.
            await dataService.DeleteOlderLogsThan(logsFilter, ct);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"DELETE {nameof(DataController)}.{nameof(Logs)}()");
            return BadRequest(new WebResult().Invalidate(ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Data_Logs, "Something went wrong on the server. Try again later."), 400, ex));
        }
    }
}
