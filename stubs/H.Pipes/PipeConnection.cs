// STAND-IN for the H.Pipes package (not served here): one end of a named-pipe link, with
// the length-prefixed string framing that PipeServer and PipeClient share.
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;

namespace H.Pipes;

public sealed class PipeConnection<T> : IAsyncDisposable
{
    private readonly PipeStream _stream;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    internal PipeConnection(string pipeName, PipeStream stream)
    {
        PipeName = pipeName;
        _stream = stream;
    }

    public string PipeName { get; }

    public bool IsConnected => _stream.IsConnected;

    internal async Task WriteAsync(T value, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(value?.ToString() ?? string.Empty);
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);

        await _writeGate.WaitAsync(ct);
        try
        {
            await _stream.WriteAsync(frame, ct);
            await _stream.FlushAsync(ct);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Hands every message to <paramref name="onMessage"/> until the other end closes the link
    /// (or breaks it mid-frame) or <paramref name="ct"/> is cancelled; other failures go to
    /// <paramref name="onError"/>.
    /// </summary>
    internal async Task ReadUntilClosedAsync(Action<T> onMessage, Action<Exception> onError, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var message = await ReadAsync(ct);
                if (message is null) return;
                onMessage(message);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        catch (Exception ex)
        {
            onError(ex);
        }
    }

    /// <summary>Reads one frame; null when the other end closed the link.</summary>
    private async Task<T?> ReadAsync(CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactlyOrEndAsync(header, ct)) return default;
        var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        if (!await ReadExactlyOrEndAsync(payload, ct)) return default;
        return (T)(object)Encoding.UTF8.GetString(payload);
    }

    private async Task<bool> ReadExactlyOrEndAsync(byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await _stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        try { await _stream.DisposeAsync(); } catch (IOException) { }
    }
}
