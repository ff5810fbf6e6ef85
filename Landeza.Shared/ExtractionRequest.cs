namespace Landeza.Shared;

/// <summary>
/// Asks the server to fill the form named <see cref="TargetForm"/> from free <see cref="Text"/>.
/// </summary>
public class ExtractionRequest
{
    public string? Text { get; set; }

    /// <summary>
    /// Name of a <see cref="BaseForm"/> subclass, matched ignoring case.
    /// </summary>
    public string? TargetForm { get; set; }
}
