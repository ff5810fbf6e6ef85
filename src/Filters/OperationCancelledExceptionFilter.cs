/*
 * Exception filter that turns an OperationCanceledException from an MVC action into a logged,
 * handled 400 response carrying a coded error; all other exceptions pass through untouched.
 */
using System;
using Serilog;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Landeza.Server.Common.Filters;

public class OperationCancelledExceptionFilter : ExceptionFilterAttribute
{
    private readonly ILogger Logger;

    public OperationCancelledExceptionFilter(ILogger logger)
    {
        // ForContext tags every entry with this filter's type as its source context.
        Logger = logger.ForContext<OperationCancelledExceptionFilter>();
    }

    public override void OnException(ExceptionContext context)
    {
        // The type test also matches subclasses such as TaskCanceledException.
        if (context.Exception is not OperationCanceledException)
        {
            return;
        }

        Logger.Information($"Request for {context.HttpContext.Request.Path} was cancelled.");

        // Marking it handled stops the exception from propagating further.
        context.ExceptionHandled = true;

        try
        {
            // The error is built with code 104001 and status 400; any exception while building it
            // is caught and ignored.
            context.Result = new BadRequestObjectResult(new Landeza.Shared.WebResult().Invalidate(ErrUtility.ToCodedError(104001, $"Request for {context.HttpContext.Request.Path} was cancelled."), 400));
        }
        catch
        {
        }
    }
}
