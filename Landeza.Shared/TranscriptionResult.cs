namespace Landeza.Shared;

/// <summary>
/// Text transcribed from audio and the language it was decoded as.
/// </summary>
public class TranscriptionResult
{
    public string Text { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
}
