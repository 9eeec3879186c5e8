/*
 * Hosted worker that starts the service's IPC pipe transport when the host runs and stops it on
 * shutdown. It logs failures in either direction instead of letting them stop the host.
 */
using LordaNia.Common.Ipc.Service;
using Soltenor.Core.Platform.Configuration;

namespace LordaNia.Service;

public sealed class PipeWorker : BackgroundService
{
	private readonly IServiceIpcTransport _transport;
	private readonly ILogger<PipeWorker> _logger;

	public PipeWorker(
		IServiceIpcTransport transport,
		ILogger<PipeWorker> logger)
	{
		_transport = transport;
		_logger = logger;
	}

	/// <summary>
	/// Logs the resolved environment constants first, so the log shows which pipe and driver names
	/// this instance uses even if the transport then fails to start.
	/// </summary>
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		_logger.LogInformation(
			"EnvConstants initialized Product={Product} Env={Env} pipe={Pipe} driver={Driver}",
			EnvConstants.Product,
			EnvConstants.Env,
			EnvConstants.PipeName,
			EnvConstants.DriverServiceName);

		try
		{
			await _transport.StartAsync(stoppingToken);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to start pipe server");
		}
	}

	public override async Task StopAsync(CancellationToken cancellationToken)
	{
		try
		{
			// The transport is stopped before base.StopAsync cancels the stopping token, so
			// clients are disconnected while the rest of the service is still up.
			await _transport.StopAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Failed to stop pipe server cleanly");
		}

		await base.StopAsync(cancellationToken);
	}
}
