// STAND-IN for the H.Pipes package (not served here): the client end of a PipeServer,
// on System.IO.Pipes, with only the members LordaNia calls.
using System.IO.Pipes;
using H.Pipes.Args;

namespace H.Pipes;

public sealed class PipeClient<T> : IAsyncDisposable
{
    private readonly string _pipeName;
    private readonly string _serverName;
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private PipeConnection<T>? _connection;
    private CancellationTokenSource? _readCts;

    public PipeClient(string pipeName, string serverName = ".")
    {
        _pipeName = pipeName;
        _serverName = serverName;
    }

    public bool IsConnected => _connection?.IsConnected == true;

    public event EventHandler<ConnectionMessageEventArgs<T>>? MessageReceived;
    public event EventHandler<ConnectionEventArgs<T>>? Connected;
    public event EventHandler<ConnectionEventArgs<T>>? Disconnected;
    public event EventHandler<ExceptionEventArgs>? ExceptionOccurred;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _connectGate.WaitAsync(cancellationToken);
        try
        {
            if (IsConnected) return;
            var stream = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await stream.ConnectAsync(cancellationToken);
            }
            catch
            {
                await stream.DisposeAsync();
                throw;
            }

            var connection = new PipeConnection<T>(_pipeName, stream);
            _connection = connection;
            _readCts = new CancellationTokenSource();
            Connected?.Invoke(this, new ConnectionEventArgs<T>(connection));
            _ = Task.Run(() => ReadLoopAsync(connection, _readCts.Token));
        }
        finally
        {
            _connectGate.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        var connection = Interlocked.Exchange(ref _connection, null);
        _readCts?.Cancel();
        if (connection is not null) await connection.DisposeAsync();
    }

    public Task WriteAsync(T value, CancellationToken cancellationToken = default)
    {
        var connection = _connection;
        // In this stub, writing while not connected always throws, whereas the H.Pipes client,
        // with AutoReconnect on by default, first tries to connect.
        if (connection is null || !connection.IsConnected)
            throw new InvalidOperationException($"Pipe client '{_pipeName}' is not connected.");
        return connection.WriteAsync(value, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _readCts?.Dispose();
    }

    private async Task ReadLoopAsync(PipeConnection<T> connection, CancellationToken ct)
    {
        await connection.ReadUntilClosedAsync(
            message => MessageReceived?.Invoke(this, new ConnectionMessageEventArgs<T>(connection, message)),
            ex => ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(ex)),
            ct);

        // Once the link closes, the client here only clears and disposes it and raises
        // Disconnected, and it never reconnects, unlike H.Pipes with its default AutoReconnect.
        Interlocked.CompareExchange(ref _connection, null, connection);
        await connection.DisposeAsync();
        Disconnected?.Invoke(this, new ConnectionEventArgs<T>(connection));
    }
}
