/*
 * Takes an uploaded audio file from a caller who passes the "isUser" policy and returns the
 * transcription service's data. Three checks run before any audio is read: the service must report
 * itself available, the file must be present and non-empty, and it must fit the configured byte
 * limit. Each failure returns 400 with a WebResult carrying its own numeric error code. The file's
 * stream goes to the transcription service, which returns a WebResult; that result is passed back
 * either as an error with its own status or, on success, as its Data alone. Exceptions are logged
 * and turned into a generic coded 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Extensions;
using Landeza.Server.Common.Services;
using Landeza.Shared;

namespace Landeza.Server.Common.Controllers;

[ApiController]
[Authorize(Policy = "isUser")]
[Route("/{culture:culture}/PubApi/[controller]/[action]")]
public class AudioController : ControllerBase
{
  private readonly ILogger<AudioController> _logger;
  private readonly ITranscriptionService _transcription;
  private readonly IOptionsMonitor<WhisperOptions> _whisperOptions;

  public AudioController(
    ILogger<AudioController> logger,
    ITranscriptionService transcription,
    IOptionsMonitor<WhisperOptions> whisperOptions)
  {
    _logger = logger;
    _transcription = transcription;
    _whisperOptions = whisperOptions;
  }

  [HttpPost]
  [Route("/{culture}/PubApi/Audio/Transcribe")]
  public async Task<IActionResult> Transcribe(
    IFormFile? audio,
    [FromForm] string? language,
    CancellationToken ct = default)
  {
    var result = new WebResult();
    if (!_transcription.IsAvailable)
    {
      return BadRequest(result.Invalidate(ErrUtility.ToCodedError(100001, "Transcription is not enabled on this server."), 400));
    }

    if (audio == null || audio.Length == 0)
    {
      return BadRequest(result.Invalidate(ErrUtility.ToCodedError(100002, "No audio provided."), 400));
    }

    // CurrentValue is read on each request, so a change to MaxUploadBytes applies to later uploads
    // without rebuilding the controller.
    var maxBytes = _whisperOptions.CurrentValue.MaxUploadBytes;
    if (audio.Length > maxBytes)
    {
      return BadRequest(result.Invalidate(
        ErrUtility.ToCodedError(100003, $"Audio too large (max {maxBytes.ToDefaultCount()} bytes)."), 400));
    }

    try
    {
      await using var stream = audio.OpenReadStream();
      // Cancellation here follows the request's abort token, so a client that disconnects can stop
      // the transcription.
      result = await _transcription.Transcribe(stream, language, HttpContext.RequestAborted);
      // A failed service result is returned whole with the status code the service chose, not
      // forced to 400.
      if (result.IsInvalid) return StatusCode(result.StatusCode, result);

      // On success only the payload is sent, not the WebResult wrapper.
      return Ok(result.Data);
    }
    catch (Exception e)
    {
      _logger.LogError(e, $"{nameof(AudioController)}.{nameof(Transcribe)}()");
      return BadRequest(result.Invalidate(
        ErrUtility.ToCodedError(100004, "Something went wrong on the server. Try again later."), 400, e));
    }
  }
}
