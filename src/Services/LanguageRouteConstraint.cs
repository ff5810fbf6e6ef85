using Landeza.Server.Common.Models;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using System.Text.RegularExpressions;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Accepts a route only if its "culture" value appears in the current supported language list;
/// configuration changes take effect without restart.
/// </summary>
public class LanguageRouteConstraint(IOptionsMonitor<AppConfiguration> appConfiguration) : IRouteConstraint
{
    private readonly IOptionsMonitor<AppConfiguration> appConfiguration = appConfiguration;        

    /// <summary>
    /// Validates if the requested culture is part of supported language list.
    /// The language is located in route values "culture".
    /// </summary>
    public bool Match(HttpContext? httpContext, IRouter? route, string routeKey, RouteValueDictionary values, RouteDirection routeDirection)
    {
        // Comparison follows the collection's Contains semantics, so case handling depends on it;
        // a missing or null culture never matches.
        return values.ContainsKey("culture") ? appConfiguration.CurrentValue.SupportedLanguages.Contains(values["culture"]?.ToString()) : false;
    }
}
