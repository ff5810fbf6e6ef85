/*
 * Exposes an authenticated endpoint that asks the LLM extraction service to fill a named form type
 * from free text. A lazily built registry maps form class names from the shared assemblies to
 * their types, ignoring case. The request's target form name is looked up there, and the resolved
 * Type is handed to the service. Checks run in a fixed order: service availability, text, target
 * name, then registry lookup. Each failure returns its own coded 400 before any extraction runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Landeza.Server.Common.Services;
using Landeza.Shared;

namespace Landeza.Server.Common.Controllers;

/// <summary>
/// The class-level policy requires isUser on every action, while the absolute Extract route below
/// is not combined with this template.
/// </summary>
[Route("/{culture:culture}/PubApi/[controller]/[action]")]
[ApiController]
[Authorize(Policy = "isUser")]
public class LlmController : ControllerBase
{
    private readonly ILogger<LlmController> logger;
    private readonly ILlmExtractionService extraction;

    public LlmController(
        ILogger<LlmController> logger,
        ILlmExtractionService extraction)
    {
        this.logger = logger;
        this.extraction = extraction;
    }

    /// <summary>
    ///     All non-abstract <see cref="BaseForm" /> subclasses found in the shared assemblies,
    ///     available to the LLM as extraction targets and keyed case-insensitively by the
    ///     type's name. Built once, on first use.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Type>> Forms = new(BuildFormRegistry);

    /// <summary>
    /// Only assemblies whose names start with "Landeza.Shared" (any case) are scanned, so forms
    /// defined elsewhere are never extraction targets.
    /// </summary>
    private static Dictionary<string, Type> BuildFormRegistry()
    {
        Type baseFormType = typeof(BaseForm);
        // Load the entry assembly's shared references eagerly so that their
        // form types are visible to the scan below.
        System.Reflection.Assembly? entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
        if (entryAssembly is not null)
        {
            foreach (System.Reflection.AssemblyName referencedAssemblyName in entryAssembly.GetReferencedAssemblies())
            {
                if (referencedAssemblyName.Name?.StartsWith("Landeza.Shared", StringComparison.OrdinalIgnoreCase) != true)
                {
                    continue;
                }

                try
                {
                    // Loading by name adds the assembly to the current AppDomain, which is what
                    // the GetAssemblies scan below enumerates.
                    System.Reflection.Assembly.Load(referencedAssemblyName);
                }
                catch
                {
                    // An assembly that can't be loaded contributes no forms.
                }
            }
        }

        List<Type> allTypes = new();
        // GetAssemblies lists only assemblies that are already loaded, so a shared assembly is
        // included only if it was loaded above or by other code before the registry is first
        // built.
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Dynamic, in-memory assemblies are excluded before the name check.
            if (assembly.IsDynamic)
            {
                continue;
            }

            if (assembly.GetName().Name?.StartsWith("Landeza.Shared", StringComparison.OrdinalIgnoreCase) != true)
            {
                continue;
            }

            try
            {
                allTypes.AddRange(assembly.GetTypes());
            }
            catch (ReflectionTypeLoadException ex)
            {
                // A subclass in another assembly that can't be loaded isn't useful anyway.
                allTypes.AddRange(ex.Types.Where(t => t is not null)!);
            }
        }

        // Keeps concrete classes that derive from BaseForm and groups them by name, ignoring case;
        // the first type in each group wins, so with two forms named Invoice in different
        // namespaces, only the one met first in assembly and type order can be reached.
        return allTypes
            .Where(t => t.IsClass && !t.IsAbstract && baseFormType.IsAssignableFrom(t))
            .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    [HttpPost]
    [Route("/{culture}/PubApi/Llm/Extract")]
    public async Task<IActionResult> Extract([FromBody] ExtractionRequest? request, CancellationToken ct = default)
    {
        // This fresh result is used only to build error responses until the extraction call
        // replaces it.
        WebResult result = new();

        if (!extraction.IsAvailable)
        {
            return BadRequest(
                result.Invalidate(
                    ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Llm_Extract_NotEnabled, "Extraction is not enabled on this server."),
                    400));
        }

        // A null body, or text made only of whitespace, is rejected before the target form is
        // checked, so a request missing both reports the empty-text error.
        if (request is null || string.IsNullOrWhiteSpace(request.Text))
        {
            return BadRequest(
                result.Invalidate(
                    ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Llm_Extract_EmptyText, "Empty text."),
                    400));
        }

        if (string.IsNullOrWhiteSpace(request.TargetForm))
        {
            return BadRequest(
                result.Invalidate(
                    ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Llm_Extract_MissingTargetForm, "Missing target form."),
                    400));
        }

        // The first access builds the registry, and Lazy's default mode lets one thread run the
        // build while concurrent callers wait for the same dictionary. The lookup ignores case, so
        // "invoiceform" finds a class named InvoiceForm.
        if (!Forms.Value.TryGetValue(request.TargetForm, out Type? formType))
        {
            return BadRequest(
                result.Invalidate(
                    ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Llm_Extract_UnknownTargetForm, $"Unknown target form: {request.TargetForm}"),
                    400));
        }

        try
        {
            // Cancellation follows the client connection through HttpContext.RequestAborted.
            result = await extraction.Extract(request.Text, formType, HttpContext.RequestAborted);
            // An invalid result is returned whole with the status code the service chose; a valid
            // one returns only its Data payload with 200.
            return result.IsInvalid
                ? StatusCode(result.StatusCode, result)
                : Ok(result.Data);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"{nameof(LlmController)}.{nameof(Extract)}()");
            // If the service threw, result is still the fresh instance from the top, so the
            // response carries only this generic coded error and the exception.
            return BadRequest(result.Invalidate(ErrUtility.ToCodedError(ErrorCode.Backend_Controller_Llm_Extract, "Something went wrong on the server. Try again later."), 400, ex));
        }
    }
}
