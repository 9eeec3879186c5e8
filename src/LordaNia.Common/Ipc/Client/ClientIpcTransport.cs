using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using LordaNia.Common.Ipc.Dtos;
using H.Pipes;
using H.Pipes.Args;
using Microsoft.Extensions.Logging;

namespace LordaNia.Common.Ipc.Client;

/// <summary>
/// Transport implementation for IPC communication on the client side.
/// This class handles the low-level pipe communication, message serialization/deserialization,
/// and connection management. It abstracts the details of H.Pipes library for the client side.
/// </summary>
public sealed class ClientIpcTransport : IClientIpcTransport
{
    // Short connect timeout avoids enormous stalls while the service is offline.
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    // Write timeout guards against a wedged server or pipe not draining (e.g. server
    // busy with a stuck command handler). Prevents a single Send from blocking forever
    // while holding _sendGate and starving the heartbeat loop.
    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(5);

    // Bounded heartbeat interval. Every tick does a short connected round-trip when
    // healthy or re-establishes the channel when not. 5 seconds is generous for a
    // local named pipe while keeping UI freshness well inside any usability budget.
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Hot subject: messages that arrive before anyone subscribes are dropped.
    /// </summary>
    private readonly Subject<FromCoreMessageDto> _incoming = new();
    private readonly PipeClient<string> _client;
    private readonly ILogger<ClientIpcTransport> _logger;
    /// <summary>
    /// Starts false; late subscribers receive the current state immediately.
    /// </summary>
    private readonly BehaviorSubject<bool> _connected = new(false);
    private readonly CompositeDisposable _disposables = new();

    // Serializes reconnection attempts so concurrent Sends do not race _client.ConnectAsync.
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    // Cancellation token source whose lifetime tracks the transport. Triggered on
    // DisposeAsync so the background heartbeat loop terminates cleanly.
    private readonly CancellationTokenSource _lifetimeCts = new();

    // Cached serialized form of the periodic liveness command. The Heartbeat DTO is
    // stateless, so a single instance can be serialized once up front.
    private readonly string _heartbeatJson =
        JsonSerializer.Serialize<ToCoreMessageDto>(new ToCoreMessageDto.Heartbeat());

        public bool IsConnectedNow => _connected.Value;
        public IObservable<FromCoreMessageDto> IncomingMessages => _incoming.AsObservable();
    public IObservable<bool> IsConnected => _connected.AsObservable();

    public ClientIpcTransport(
        PipeClient<string> client,
        ILogger<ClientIpcTransport> logger)
    {
        _client = client;
        _logger = logger;

        // Handlers attach here and detach in DisposeAsync; both lists must stay in step.
        _client.MessageReceived += OnMessageReceived;
        _client.Connected += OnConnected;
        _client.Disconnected += OnDisconnected;
        _client.ExceptionOccurred += OnExceptionOccurred;

        // Poll connection state every 1 second.
        // This serves as a fallback in case pipe connection/disconnection events do not fire (e.g. due to reconnection issues).
        var stateDetector = Observable.Interval(TimeSpan.FromSeconds(1))
            .Select(_ => _client.IsConnected)
            .DistinctUntilChanged()
            .Subscribe(isConnected =>
            {
                // The Connected/Disconnected handlers also push values, so this check stops the
                // poller from repeating a state they already published.
                if (_connected.Value != isConnected)
                {
                    _connected.OnNext(isConnected);
                }
            });

        _disposables.Add(stateDetector);

        // Background loop: keeps the UI's view of IsConnected fresh even when no
        // Send is in flight (e.g. the user opens the window after the service
        // came back). Without this tick, _connected.Value could stay stale until
        // the next outbound command - which looked like "UI silently disconnected".
        _ = HeartbeatLoopAsync(_lifetimeCts.Token);
    }

    /// <inheritdoc />
    public async Task ConnectAsync()
    {
        // Never throws for a failed connect: errors are logged and swallowed, so callers must
        // check IsConnectedNow or IsConnected afterwards.
        if (_client.IsConnected)
        {
            return;
        }

        try
        {
            // When the 5-second timeout fires, the cancellation surfaces as an exception and lands
            // in the catch below.
            using var connectCts = new CancellationTokenSource(ConnectTimeout);
            await _client.ConnectAsync(connectCts.Token);
        }
        catch (Exception ex)
        {
            // Expected whenever the service pipe isn't up yet.
            _logger.LogError(ex, "Failed to connect to pipe");
        }
    }

    /// <inheritdoc />
    public async Task SendAsync(ToCoreMessageDto command)
    {
        // Serialize the actual send so a reconnect cannot be triggered by two concurrent
        // commands simultaneously (common when UI fires Pause AND a poll tick at the same
        // instant). The whole body is wrapped in try/finally (below) so _sendGate
        // is always released.
        var json = JsonSerializer.Serialize(command);
        // Serialization happens before the wait, so a serializer exception leaves without holding
        // the gate; the try/finally only starts once it is held.
        await _sendGate.WaitAsync();
        try
        {
            // Fast path: already connected -> send directly. No pre-flight ping.
            // Any real failure falls through to the recover-and-retry-once branch below.
            try
            {
                // A successful first write returns here and the recovery path never runs.
                await EnsureConnectedAsync();
                await WriteOnceAsync(json);
                return;
            }
            catch (Exception firstFailure)
            {
                _logger.LogWarning(firstFailure, "Pipe write failed; forcing reconnect and retrying once.");
            }

            // Recovery path: drop the stale handle and reconnect unconditionally
            // regardless of the cached _connected.Value. Covers the hibernate/resume
            // scenario where the server pipe was re-created while our cached flag still
            // reports connected - EnsureConnectedAsync would see Connected=true and skip
            // reconnect, so the retry would try to write through a dead handle.
            try
            {
                await ForceReconnectAsync();
                // Exactly one retry; there is no loop.
                await WriteOnceAsync(json);
            }
            catch (Exception retryFailure)
            {
                _logger.LogError(retryFailure, "Pipe send failed after reconnect.");
                // Callers get an IOException with a user-facing message, the real cause kept as
                // the inner exception.
                throw new IOException(
                    "Could not reach the protection service. It may be restarting - please try again in a moment.",
                    retryFailure);
            }
        }
        finally
        {
            // Always release _sendGate, even if an exception propagates, so a single
            // wedged write cannot block all future commands.
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Make sure we have a live handle, connecting lazily if needed.
    /// </summary>
    private async Task EnsureConnectedAsync()
    {
        if (_client.IsConnected)
        {
            return;
        }
        // Connect errors, including the timeout, propagate to the caller.
        using var connectCts = new CancellationTokenSource(ConnectTimeout);
        await _client.ConnectAsync(connectCts.Token);
    }

    /// <summary>
    /// Write one message with a timeout. The caller is responsible for
    /// reconnect/retry on failure.
    /// </summary>
    private async Task WriteOnceAsync(string json)
    {
        // A write still pending after 5 seconds is cancelled and throws to the caller.
        using var writeCts = new CancellationTokenSource(WriteTimeout);
        await _client.WriteAsync(json, writeCts.Token);
    }

    /// <summary>
    /// Drop whatever the local H.Pipes client thinks it has and open a fresh connection.
    /// Used when a write just failed - we can't trust the cached _connected.Value because
    /// the stale handle still reports Connected=true even though the write it tried to do
    /// raised an IOException (observed after sleep/resume).
    /// </summary>
    private async Task ForceReconnectAsync()
    {
        try
        {
            using var disconnectCts = new CancellationTokenSource(ConnectTimeout);
            // A failed disconnect is ignored so the connect below still runs; a failed connect
            // does propagate.
            await _client.DisconnectAsync(disconnectCts.Token);
        }
        catch (Exception disconnectEx)
        {
            _logger.LogDebug(disconnectEx, "Disconnect during forced reconnect failed (ignoring).");
        }

        using var connectCts = new CancellationTokenSource(ConnectTimeout);
        await _client.ConnectAsync(connectCts.Token);
    }

    /// <summary>
    /// Long-running background loop that forces a periodic pipe operation so the UI's
    /// idea of IsConnected stays current, and so a service that just came back up is
    /// noticed within HeartbeatInterval even with no user action.
    ///
    /// Why not poll _client.IsConnected? H.Pipes keeps that flag "true" after a link
    /// has been established once, even when the other end has vanished - the flag
    /// doesn't flip back to false just because an IO.Write later throws. A zero-byte
    /// WriteAsync isn't a reliable liveness probe either: on an open-but-not-accepting
    /// client pipe the OS pends the zero-length overlapped write, and WriteAsync hangs
    /// until the connect window closes - which looked like "polling hangs while the
    /// server is offline".
    ///
    /// Instead each tick writes a small heartbeat frame and forces a reconnect when that
    /// write fails or the client is not connected.
    /// <c>_sendGate</c> serializes against user-initiated commands so we can't race a
    /// Send mid-flight.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(HeartbeatInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // HeartbeatTickAsync catches everything itself, so one failed tick never ends the
            // loop.
            await HeartbeatTickAsync();
        }
    }

    /// <summary>
    /// One liveness probe. Waits for _sendGate so it never overlaps a user command.
    /// </summary>
    private async Task HeartbeatTickAsync()
    {
        // Release only runs after a successful WaitAsync, so the count is never pushed above 1.
        bool acquired = false;
        try
        {
            // Wait for any in-flight user command to finish before probing.
            await _sendGate.WaitAsync();
            acquired = true;

            // When disconnected the tick only reconnects; a heartbeat frame is written on a later
            // tick.
            if (!_client.IsConnected)
            {
                await ForceReconnectAsync();
                return;
            }

            // Fire the keepalive. Both write timeout and IO errors are expected when
            // the server has gone away; the catch below forces a reconnect.
            try
            {
                await WriteOnceAsync(_heartbeatJson);
            }
            catch (Exception writeEx)
            {
                _logger.LogDebug(writeEx, "Heartbeat write failed; forcing reconnect.");
                await ForceReconnectAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Heartbeat tick failed.");
        }
        finally
        {
            if (acquired)
            {
                // Release can throw if DisposeAsync has already disposed the semaphore; that is
                // swallowed.
                try { _sendGate.Release(); } catch { /* best-effort */ }
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Signal the background heartbeat loop that it should stop, then tear down
        // subscriptions and handles in dependency order: the pipe client must outlive
        // the reconnect flow so its Connected subject still receives events it fires.
        _lifetimeCts.Cancel();
        // Stops the 1-second poller before _connected is completed below.
        _disposables.Dispose();

        // Handlers are detached before the subjects complete, so pipe events fired during teardown
        // do not reach completed subjects.
        _client.MessageReceived -= OnMessageReceived;
        _client.Connected -= OnConnected;
        _client.Disconnected -= OnDisconnected;
        _client.ExceptionOccurred -= OnExceptionOccurred;

        _incoming.OnCompleted();
        _connected.OnCompleted();
        _sendGate.Dispose();
        _lifetimeCts.Dispose();

        // The pipe client goes last, after every handler on it has been unhooked.
        await _client.DisposeAsync();
    }

    #region Event Handlers

    private void OnMessageReceived(object? sender, ConnectionMessageEventArgs<string> e)
    {
        // Empty frames are dropped without logging.
        if (string.IsNullOrEmpty(e.Message))
        {
            return;
        }

        try
        {
            // Any exception here, including one thrown by an _incoming subscriber during OnNext,
            // is logged and swallowed, so the pipe handler keeps running.
            var message = JsonSerializer.Deserialize<FromCoreMessageDto>(e.Message);
            if (message == null)
            {
                _logger.LogWarning("Received null message from pipe: {Message}", e.Message);
                return;
            }
            _incoming.OnNext(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize FromCoreMessageDto: {Message}", e.Message);
        }
    }

    private void OnConnected(object? sender, ConnectionEventArgs<string> e)
    {
        // Pushed unconditionally, so subscribers may see the same value twice when these events
        // and the poller both report a change.
        _connected.OnNext(true);
    }

    private void OnDisconnected(object? sender, ConnectionEventArgs<string> e)
    {
        _connected.OnNext(false);
    }

    private void OnExceptionOccurred(object? sender, ExceptionEventArgs e)
    {
        _logger.LogError(e.Exception, "Pipe transport error");
    }

    #endregion
}
