using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Workflow.Registration;

/// <summary>Synchronizes the device registration once when the service starts.</summary>
public sealed class DeviceRegistrationWorker : BackgroundService
{
    private readonly IRegisterDeviceUseCase _useCase;
    private readonly ILogger<DeviceRegistrationWorker> _logger;

    public DeviceRegistrationWorker(IRegisterDeviceUseCase useCase, ILogger<DeviceRegistrationWorker> logger)
    {
        _useCase = useCase;
        _logger = logger;
    }

    /// <summary>
    /// Runs once and then returns; the worker ending does not stop the host, and registration is
    /// not retried until the next start.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation at shutdown is swallowed, so stopping the host in the middle of
        // registration is not logged as an error.
        try
        {
            await _useCase.SynchronizeAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Registration is retried on the next start; it never stops the host.
            _logger.LogError(ex, "Device registration failed.");
        }
    }
}
