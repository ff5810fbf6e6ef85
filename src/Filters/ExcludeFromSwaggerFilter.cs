/*
 * Removes the paths of endpoints marked with ExcludeFromSwaggerAttribute from the generated
 * OpenAPI document, except in Development, where every endpoint stays listed.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Linq;

namespace Landeza.Server.Common.Filters;

public class ExcludeFromSwaggerFilter : IDocumentFilter
{
    private readonly IWebHostEnvironment _environment;

    public ExcludeFromSwaggerFilter(IServiceProvider serviceProvider)
    {
        // The environment is resolved once, at construction.
        _environment = serviceProvider.GetRequiredService<IWebHostEnvironment>();
    }

    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        if (_environment.IsDevelopment())
            return;

        // EndpointMetadata holds attributes from both the action and its controller, so marking a
        // controller hides all of its actions.
        foreach (var description in context.ApiDescriptions
            .Where(d => d.ActionDescriptor.EndpointMetadata.OfType<ExcludeFromSwaggerAttribute>().Any())
            .ToArray())
        {
            // Document path keys begin with a slash while RelativePath does not, e.g. "api/items"
            // becomes "/api/items".
            swaggerDoc.Paths.Remove("/" + description.RelativePath);
        }
    }
}
