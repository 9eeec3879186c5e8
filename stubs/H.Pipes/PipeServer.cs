// STAND-IN for the H.Pipes package (not served here): a small named-pipe server on
// System.IO.Pipes with only the members LordaNia calls. Messages are UTF-8 strings framed
// by a 4-byte little-endian length; every accepted client gets a connection of its own,
// named "<pipe>_<n>", so a message can be sent to one client by that name.
using System.IO.Pipes;
using H.Pipes.Args;

namespace H.Pipes;

public sealed class PipeServer<T> : IAsyncDisposable
{
    private readonly List<PipeConnection<T>> _connections = new();
    private CancellationTokenSource? _acceptCts;
    private Task? _acceptLoop;
    private int _connectionCounter;

    public PipeServer(string pipeName)
    {
        PipeName = pipeName;
    }

    public string PipeName { get; }

    internal PipeSecurity? PipeSecurity { get; set; }

    public event EventHandler<ConnectionMessageEventArgs<T>>? MessageReceived;
    public event EventHandler<ConnectionEventArgs<T>>? ClientConnected;
    public event EventHandler<ConnectionEventArgs<T>>? ClientDisconnected;
    public event EventHandler<ExceptionEventArgs>? ExceptionOccurred;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call here returns at once and keeps the running loop. H.Pipes instead throws
        // InvalidOperationException from StartAsync when the server is already started.
        if (_acceptLoop is not null) return Task.CompletedTask;
        _acceptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var first = CreateServerStream();
        _acceptLoop = Task.Run(() => AcceptLoopAsync(first, _acceptCts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        _acceptCts?.Cancel();
        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.WaitAsync(cancellationToken); } catch (OperationCanceledException) { }
        }
        _acceptLoop = null;
        _acceptCts?.Dispose();
        _acceptCts = null;

        PipeConnection<T>[] open;
        lock (_connections) { open = _connections.ToArray(); _connections.Clear(); }
        foreach (var connection in open) await connection.DisposeAsync();
    }

    public Task WriteAsync(T value, CancellationToken cancellationToken = default) =>
        WriteAsync(value, _ => true, cancellationToken);

    public async Task WriteAsync(T value, Predicate<PipeConnection<T>> predicate, CancellationToken cancellationToken = default)
    {
        PipeConnection<T>[] targets;
        lock (_connections) { targets = _connections.Where(c => predicate(c)).ToArray(); }
        foreach (var connection in targets)
        {
            try
            {
                await connection.WriteAsync(value, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(ex));
                Drop(connection);
            }
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private NamedPipeServerStream CreateServerStream()
    {
        if (OperatingSystem.IsWindows() && PipeSecurity is not null)
        {
            return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, PipeSecurity);
        }
        return new NamedPipeServerStream(PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private async Task AcceptLoopAsync(NamedPipeServerStream stream, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await stream.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                await stream.DisposeAsync();
                return;
            }
            catch (Exception ex)
            {
                ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(ex));
                await stream.DisposeAsync();
                stream = CreateServerStream();
                continue;
            }

            var name = $"{PipeName}_{Interlocked.Increment(ref _connectionCounter)}";
            var connection = new PipeConnection<T>(name, stream);
            lock (_connections) { _connections.Add(connection); }
            stream = CreateServerStream();

            ClientConnected?.Invoke(this, new ConnectionEventArgs<T>(connection));
            _ = Task.Run(() => ReadLoopAsync(connection, ct));
        }
        await stream.DisposeAsync();
    }

    private async Task ReadLoopAsync(PipeConnection<T> connection, CancellationToken ct)
    {
        await connection.ReadUntilClosedAsync(
            message => MessageReceived?.Invoke(this, new ConnectionMessageEventArgs<T>(connection, message)),
            ex => ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(ex)),
            ct);
        Drop(connection);
    }

    private void Drop(PipeConnection<T> connection)
    {
        bool removed;
        lock (_connections) { removed = _connections.Remove(connection); }
        _ = connection.DisposeAsync();
        if (removed) ClientDisconnected?.Invoke(this, new ConnectionEventArgs<T>(connection));
    }
}
