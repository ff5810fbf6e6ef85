using System.Text.Json.Serialization;

namespace Landeza.Shared;

/// <summary>
/// Outcome of a server operation: the data on success, or an error message and status code.
/// </summary>
public class WebResult
{
    public object? Data { get; set; }

    /// <summary>
    /// True once <see cref="Invalidate"/> has been called.
    /// </summary>
    public bool IsInvalid { get; set; }

    public int StatusCode { get; set; } = 200;

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The exception behind the failure, if any; kept on the server side and never serialized.
    /// </summary>
    [JsonIgnore]
    public Exception? Exception { get; set; }

    /// <summary>
    /// Marks the result as failed and returns this same instance.
    /// </summary>
    public WebResult Invalidate(string error, int statusCode = 400, Exception? exception = null)
    {
        ErrorMessage = error;
        StatusCode = statusCode;
        Exception = exception;
        IsInvalid = true;
        return this;
    }
}
