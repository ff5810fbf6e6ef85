/*
 * Base for background jobs that call RunPassAsync right away and then again after each period. A
 * pass that throws anything other than OperationCanceledException is logged, and the loop goes on.
 * Cancellation ends the loop quietly only when the stopping token was cancelled.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Landeza.Server.Common.Workers
{
    /// <summary>
    /// Runs a pass once at start and then once per period; a failed pass is logged and the next
    /// one runs on schedule.
    /// </summary>
    public abstract class PeriodicWorker(ILogger logger, TimeSpan period) : BackgroundService
    {
        //-----------------------------------------------------------
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                bool isFirstRun = true;
                while (!stoppingToken.IsCancellationRequested)
                {
                    // The delay starts when the previous pass ends. With a 24-hour period and a
                    // 10-minute pass, passes start 24 h 10 min apart.
                    if (!isFirstRun)
                        await Task.Delay(period, stoppingToken);
                    isFirstRun = false;

                    try
                    {
                        await RunPassAsync(stoppingToken);
                    }
                    catch (Exception exc) when (exc is not OperationCanceledException)
                    {
                        logger.LogError(exc, $"{GetType().Name}.{nameof(RunPassAsync)}()");
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }

        protected abstract Task RunPassAsync(CancellationToken stoppingToken);
    }
}
