/*
 * Takes both the request culture and the UI culture from the URL path segment selected by
 * IndexOfCulture.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;

namespace Landeza.Server.Common.Services;

public class PathSegmentRequestCultureProvider : RequestCultureProvider
{
    public int IndexOfCulture;

    public override Task<ProviderCultureResult?> DetermineProviderCultureResult(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        // Split keeps the leading empty segment, so with IndexOfCulture 1 the path /fr/home yields
        // fr.
        string? culture = httpContext.Request.Path.Value?.Split('/')[IndexOfCulture];

        return Task.FromResult<ProviderCultureResult?>(new ProviderCultureResult(culture, culture));
    }
}
