/*
 * Asks the API which app versions are supported and recommended, turns the answer into a
 * HardUpdate, SoftUpdate or UpToDate verdict, and suspends or resumes the engine to match. The
 * last verdict is broadcast to all pipe clients and kept in _current. Clients that connect later
 * get that stored verdict replayed, so they learn it without waiting for the next check.
 */
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Service;
using LordaNia.Common.Network.Client;

namespace LordaNia.Service.Workflow;

public sealed class AppVersionChecker : IAppVersionChecker, IDisposable
{
	private readonly IServiceIpcTransport _transport;
	private readonly IShieldNetworkClient _network;
	private readonly ICoreEngine _engine;
	private readonly string _currentVersion;
	private readonly ILogger<AppVersionChecker> _logger;
	private readonly IDisposable _clientConnectedSubscription;

	private FromCoreMessageDto.AppVersionChecked? _current;

	public AppVersionChecker(
		IServiceIpcTransport transport,
		IShieldNetworkClient network,
		ICoreEngine engine,
		string currentVersion,
		ILogger<AppVersionChecker> logger)
	{
		_transport = transport;
		_network = network;
		_engine = engine;
		_currentVersion = currentVersion;
		_logger = logger;

		// Before the first successful check _current is null and nothing is replayed. Send
		// failures to one client are logged, not rethrown.
		_clientConnectedSubscription = _transport.ClientConnected.Subscribe(async pipeName =>
		{
			if (_current is null) return;
			try
			{
				await _transport.SendToAsync(pipeName, _current);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to replay app-version verdict to {Client}", pipeName);
			}
		});
	}

	public async Task CheckAsync(CancellationToken ct)
	{
		try
		{
			var response = await _network.GetAppVersionAsync("windows", ct);

			string state;
			string? recommended = null;
			// A null or empty list skips its test. For example, with current "1.2.0", Supported
			// ["1.2.0","1.3.0"] and Recommended ["1.3.0"], the result is SoftUpdate, recommending
			// "1.3.0", the list's last entry.
			if (response.Supported is { Count: > 0 } && !response.Supported.Contains(_currentVersion))
			{
				state = "HardUpdate";
				await _engine.SuspendForHardUpdateAsync(ct);
			}
			else if (response.Recommended is { Count: > 0 } && !response.Recommended.Contains(_currentVersion))
			{
				state = "SoftUpdate";
				recommended = response.Recommended[^1];
			}
			else
			{
				state = "UpToDate";
			}

			// Resume is called for every non-hard verdict, which lifts an earlier hard-update
			// suspension once the version is accepted again.
			if (state != "HardUpdate")
			{
				await _engine.ResumeAfterHardUpdateAsync(ct);
			}

			_current = new FromCoreMessageDto.AppVersionChecked(state, recommended);
			await _transport.SendAsync(_current);
			_logger.LogInformation("App-version check: {State} (current {Version})", state, _currentVersion);
		}
		catch (OperationCanceledException) { }
		catch (Exception ex) { _logger.LogError(ex, "App-version check failed"); }
	}

	public void Dispose() => _clientConnectedSubscription.Dispose();
}
