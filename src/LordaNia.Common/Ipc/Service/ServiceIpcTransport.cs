using System.Reactive.Linq;
using System.Reactive.Subjects;
using LordaNia.Common.Ipc.Dtos;
using H.Pipes;
using H.Pipes.Args;
using Microsoft.Extensions.Logging;

namespace LordaNia.Common.Ipc.Service;

/// <summary>
/// Server-side IPC transport using H.Pipes with JSON serialization.
/// Receives <see cref="ToCoreMessageDto"/> from clients and exposes them as an <see cref="IObservable{T}"/> for routing.
/// </summary>
public sealed class ServiceIpcTransport : IServiceIpcTransport, IAsyncDisposable
{
    private readonly Subject<ToCoreMessageDto> _commands = new();
    private readonly Subject<string> _clientConnected = new();
    private readonly Subject<string> _clientDisconnected = new();
    private readonly PipeServer<string> _server;
    private readonly ILogger<ServiceIpcTransport> _logger;

    /// <summary>
    /// The subjects stay private. Consumers get AsObservable wrappers, so they cannot push values
    /// into the streams or complete them.
    /// </summary>
    public IObservable<ToCoreMessageDto> IncomingCommands => _commands.AsObservable();

    public IObservable<string> ClientConnected => _clientConnected.AsObservable();

    public IObservable<string> ClientDisconnected => _clientDisconnected.AsObservable();

    public ServiceIpcTransport(PipeServer<string> server, ILogger<ServiceIpcTransport> logger)
    {
        _server = server;
        _logger = logger;
        // These handlers stay attached for the transport's lifetime. DisposeAsync detaches them
        // only after the streams are completed.
        _server.MessageReceived += OnMessageReceived;
        _server.ClientConnected += OnClientConnected;
        _server.ClientDisconnected += OnClientDisconnected;
        _server.ExceptionOccurred += OnExceptionOccurred;
    }

    /// <inheritdoc/>
    public async Task StartAsync(CancellationToken ct)
    {
        // Set this before the watchdog starts. Both the watchdog and RebuildListenerAsync check
        // this token, and the rebuild restarts the server with it.
        _hostToken = ct;
        await _server.StartAsync(ct);
        // The ??= stops a repeated StartAsync from launching a second watchdog. The watchdog uses
        // its own token, so StopAsync can end it separately from the host token.
        _watchdogLoop ??= Task.Run(() => WatchListenerAsync(_watchdogCts.Token));
    }

    /// <inheritdoc/>
    public async Task StopAsync()
    {
        // Cancel first so the watchdog will not begin another rebuild. Then take the gate, so a
        // rebuild already in progress finishes before the server is stopped.
        _watchdogCts.Cancel();
        await _rebuildGate.WaitAsync();
        try
        {
            await _server.StopAsync(default);
        }
        finally
        {
            _rebuildGate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task SendAsync(FromCoreMessageDto message)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(message);
        await _server.WriteAsync(json);
    }

    /// <inheritdoc/>
    public async Task SendToAsync(string pipeName, FromCoreMessageDto message)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(message);
        // Only connections whose PipeName equals pipeName receive this. SendAsync writes to every
        // connection.
        await _server.WriteAsync(json, connection => connection.PipeName == pipeName);
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        // Same order as StopAsync. A stop failure is only logged, so the streams still complete
        // and the handlers are still detached.
        _watchdogCts.Cancel();
        await _rebuildGate.WaitAsync();
        try
        {
            await _server.StopAsync(default);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping pipe server during dispose");
        }
        finally
        {
            _rebuildGate.Release();
        }

        // Completing the subjects ends downstream subscriptions, such as the Concat pipeline in
        // UiCommandHandler.
        _commands.OnCompleted();
        _clientConnected.OnCompleted();
        _clientDisconnected.OnCompleted();

        _server.MessageReceived -= OnMessageReceived;
        _server.ClientConnected -= OnClientConnected;
        _server.ClientDisconnected -= OnClientDisconnected;
        _server.ExceptionOccurred -= OnExceptionOccurred;

        await _server.DisposeAsync();
    }

    /// <summary>
    /// True when the listener's pipe is present in the named-pipe namespace,
    /// false when it is absent, and null when enumeration itself failed
    /// (in which case no action is taken).
    /// </summary>
    private bool? ListenerPipePresent()
    {
        try
        {
            // Pipe names appear as file names under the namespace, and the match ignores case.
            foreach (var path in Directory.GetFiles(PipeNamespace))
            {
                if (string.Equals(Path.GetFileName(path), _server.PipeName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not enumerate the pipe namespace; skipping this listener check.");
            return null;
        }
    }

    /// <summary>
    /// Watches the namespace for the listener evaporating and rebuilds it when it is gone.
    /// One miss is tolerated, so that a single unlucky sample does not tear down a healthy listener;
    /// the rebuild happens after <see cref="ListenerStrikesToRebuild"/> consecutive misses.
    /// </summary>
    private async Task WatchListenerAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(ListenerCheckInterval);
        try
        {
            var strikes = 0;
            while (await timer.WaitForNextTickAsync(ct))
            {
                // The timer only observes the watchdog token, so host shutdown has to be checked
                // here.
                if (ct.IsCancellationRequested || _hostToken.IsCancellationRequested)
                    return;

                var present = ListenerPipePresent();
                // A failed enumeration neither counts as a miss nor resets the strikes.
                if (present is null)
                    continue;

                if (present.Value)
                {
                    strikes = 0;
                    continue;
                }

                // With a 5 s interval and 2 strikes, a rebuild starts no sooner than about 10 s
                // after the listener disappears.
                strikes++;
                if (strikes < ListenerStrikesToRebuild)
                {
                    _logger.LogWarning(
                        "Pipe listener '{PipeName}' is absent from the pipe namespace ({Strikes}/{Needed}); confirming before rebuilding.",
                        _server.PipeName, strikes, ListenerStrikesToRebuild);
                    continue;
                }

                _logger.LogError(
                    "Pipe listener '{PipeName}' is gone - the accept loop died and no UI can connect. Rebuilding it.",
                    _server.PipeName);
                // Reset before rebuilding, so the next rebuild again needs two fresh consecutive
                // misses.
                strikes = 0;
                await RebuildListenerAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Transport stopped or disposed.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pipe listener watchdog stopped unexpectedly.");
        }
    }

    /// <summary>
    /// Stops and restarts the pipe server, so a dead accept loop comes back without a host restart.
    /// Serialized against itself and against host shutdown.
    /// </summary>
    private async Task RebuildListenerAsync()
    {
        await _rebuildGate.WaitAsync();
        try
        {
            // Re-check under the gate. StopAsync or DisposeAsync may have cancelled while this
            // call waited, and restarting then would reopen a server that is being shut down.
            if (_watchdogCts.IsCancellationRequested || _hostToken.IsCancellationRequested)
                return;

            await _server.StopAsync(default);
            await _server.StartAsync(_hostToken);

            _logger.LogInformation("Pipe listener '{PipeName}' rebuilt; present={Present}.",
                _server.PipeName, ListenerPipePresent());
        }
        catch (Exception ex)
        {
            // The exception is swallowed so the watchdog loop keeps running. Strikes were already
            // reset, so another attempt needs two more misses.
            _logger.LogError(ex, "Failed to rebuild the pipe listener; will retry on the next check.");
        }
        finally
        {
            _rebuildGate.Release();
        }
    }

    private void OnMessageReceived(object? sender, ConnectionMessageEventArgs<string> e)
    {
        // Null or empty messages are dropped without logging.
        if (string.IsNullOrEmpty(e.Message)) return;

        try
        {
            var command = System.Text.Json.JsonSerializer.Deserialize<ToCoreMessageDto>(e.Message);
            // A JSON literal null deserializes to null rather than throwing.
            if (command is null)
            {
                _logger.LogWarning("Received null command from message: {Message}", e.Message);
                return;
            }
            _commands.OnNext(command);
        }
        catch (Exception ex)
        {
            // A malformed message is logged and dropped, and nothing is pushed to
            // IncomingCommands.
            _logger.LogError(ex, "Failed to deserialize ToCoreMessageDto: {Message}", e.Message);
        }
    }

    private void OnClientConnected(object? sender, ConnectionEventArgs<string> e)
    {
        _clientConnected.OnNext(e.Connection.PipeName);
    }

    private void OnClientDisconnected(object? sender, ConnectionEventArgs<string> e)
    {
        _clientDisconnected.OnNext(e.Connection.PipeName);
    }

    private void OnExceptionOccurred(object? sender, ExceptionEventArgs e)
    {
        _logger.LogError(e.Exception, "Pipe transport error");
    }

    /// <summary>
    /// How often the namespace is checked for the listener evaporating.
    /// </summary>
    private static readonly TimeSpan ListenerCheckInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Consecutive misses before the listener is treated as gone.
    /// See <see cref="WatchListenerAsync"/> for why one miss is tolerated.
    /// </summary>
    private const int ListenerStrikesToRebuild = 2;

    /// <summary>
    /// The named-pipe namespace to watch.
    /// </summary>
    private const string PipeNamespace = @"\\.\pipe\";

    /// <summary>Set at <see cref="StartAsync"/>; the watchdog refuses to run once it's cancelled.</summary>
    private CancellationToken _hostToken = CancellationToken.None;

    /// <summary>
    /// Kept only so StartAsync launches the watchdog once.
    /// </summary>
    private Task? _watchdogLoop;
    private readonly CancellationTokenSource _watchdogCts = new();
    private readonly SemaphoreSlim _rebuildGate = new(1, 1);

}
