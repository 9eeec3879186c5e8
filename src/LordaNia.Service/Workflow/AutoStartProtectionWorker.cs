/*
 * When the stored protection flag is on, this worker restarts protection once at service start-up
 * after a short delay, and then finishes. The flag is read only once, at start-up, and the engine
 * does the actual start.
 */
using LordaNia.Service.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Workflow;

public sealed class AutoStartProtectionWorker : BackgroundService
{
    private readonly ICoreEngine _engine;
    private readonly IProtectionStateStore _store;
    private readonly ILogger<AutoStartProtectionWorker> _logger;

    public AutoStartProtectionWorker(
        ICoreEngine engine,
        IProtectionStateStore store,
        ILogger<AutoStartProtectionWorker> logger)
    {
        _engine = engine;
        _store = store;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If protection is disabled, returning here completes the background task without ever
        // calling the engine.
        if (!_store.IsEnabled())
        {
            return;
        }

        try
        {
            // The delay can be cancelled, so a shutdown during the wait skips the engine call.
            // Other start failures are logged rather than propagated out of the worker.
            await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            _logger.LogInformation("Auto-starting protection (was enabled before restart)");
            await _engine.StartProtectionAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Auto-start protection failed");
        }
    }
}
