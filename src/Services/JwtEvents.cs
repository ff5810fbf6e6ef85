using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Landeza.Server.Common.Resources;
using Landeza.Shared;
using Landeza.Shared.Json;

namespace Landeza.Server.Common.Services;

/// <summary>
/// JWT bearer event hooks that replace the default challenge and forbid output with localized JSON
/// errors and reject banned users.
/// </summary>
public class JwtEvents : JwtBearerEvents
{
    /// <summary>
    /// Reassigned from request services on every use because one instance may serve many requests.
    /// </summary>
    ILogger<JwtEvents> _logger { get; set; } = null!;

    /// <summary>
    /// Called when the request authentication failed
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public override Task AuthenticationFailed(AuthenticationFailedContext context)
    {
        try
        {
            // Retrieve the localizer from the request services
            var localizer = context.HttpContext.RequestServices.GetRequiredService<IStringLocalizer<Resources.UsersService>>();
            var details = string.Empty;

            // Determine the appropriate error message based on the type of exception
            switch (context.Exception.GetType().Name)
            {
                case nameof(SecurityTokenExpiredException):
                    details = localizer["The authentication token is expired."];
                    break;
                case nameof(SecurityTokenSignatureKeyNotFoundException):
                    details = localizer["Invalid authentication token."];
                    break;
                default:
                    // Log unexpected exceptions
                    _logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<JwtEvents>>();
                    _logger.LogWarning($"Unrecognized authentication failure {context.Exception.GetType().Name}");
                    // The exception type name is appended so the client can distinguish
                    // unrecognized failures.
                    details = localizer["Invalid authentication token."] + $"({context.Exception.GetType().Name})";
                    break;
            }

            // Create a JSON response with the error message
            var response = new WebResult().Invalidate(ErrUtility.ToCodedError(106001, localizer["Unauthorized: {0}", details]), 401);
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = 401;
            // The body is written synchronously inside a synchronous override; completing the
            // response stops later middleware from writing further.
            context.Response.WriteAsync(JsonSerializer.Serialize(response, LandezaJson.Plain)).Wait();
            context.Response.CompleteAsync().Wait();

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Log any exceptions that occur while handling the failure
            _logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<JwtEvents>>();
            _logger.LogError(ex, $"Error at {nameof(AuthenticationFailed)}()");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called when a protected resource is accessed and a forbidden response is send to the client
    /// </summary>
    /// <param name="context"></param>
    public override Task Forbidden(ForbiddenContext context)
    {
        try
        {
            // Retrieve the necessary services from the request
            var localizer = context.HttpContext.RequestServices.GetRequiredService<IStringLocalizer<UsersService>>();
            _logger       = context.HttpContext.RequestServices.GetRequiredService<ILogger<JwtEvents>>();

            // Retrieve the user email from the principal
            var uemail  = context.HttpContext.User.FindFirst(c => c.Type == ClaimTypes.Email)?.Value ?? "N/A";

            // Create a localized error message
            var message = localizer["User {0} can't access the endpoint {1}", uemail, context.Request.Path];
            
            // Log a warning message
            _logger.LogWarning(message);

            // Create a JSON response with the error message
            var response = new WebResult().Invalidate(ErrUtility.ToCodedError(106002, localizer["Forbidden: {0}", message]), 403);
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = 403;
            context.Response.WriteAsync(JsonSerializer.Serialize(response, LandezaJson.Plain)).Wait();
            context.Response.CompleteAsync().Wait();

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Log any exceptions that occur while handling the forbidden
            _logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<JwtEvents>>();
            _logger.LogError(ex, $"Error at {nameof(Forbidden)}()");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Validates that the authenticated user is not on the ban list. Runs after signature
    /// verification, so the claim below carries a verified user id.
    /// </summary>
    public override async Task TokenValidated(TokenValidatedContext context)
    {
        // Only this userdata claim is treated as the user id; tokens without it skip the ban check
        // entirely.
        var userId = context.Principal?.FindFirst(ClaimTypes.UserData)?.Value;
        if (string.IsNullOrEmpty(userId)) return;

        var services = context.HttpContext.RequestServices;
        var banGate = services.GetRequiredService<BanGate>();
        var db = services.GetRequiredService<DbColl>();
        // Uses the request abort token so a dropped connection cancels the lookup.
        if (await banGate.IsRefused(userId, db, context.HttpContext.RequestAborted))
            context.Fail("Account unavailable");
    }
}
