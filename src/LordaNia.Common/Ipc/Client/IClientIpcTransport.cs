using LordaNia.Common.Ipc.Dtos;

namespace LordaNia.Common.Ipc.Client;

/// <summary>
/// Transport layer abstraction for IPC communication between the service and client.
/// This interface defines the low-level pipe communication primitives used by the
/// client. It deals with raw JSON serialization/deserialization but not with message
/// semantics or validation.
/// </summary>
public interface IClientIpcTransport : IAsyncDisposable
{
    /// <summary>
    /// True if the pipe client currently has an active connection to the service.
    /// </summary>
    bool IsConnectedNow { get; }

    /// <summary>
    /// Observable stream of incoming messages from the service.
    /// </summary>
    IObservable<FromCoreMessageDto> IncomingMessages { get; }

    /// <summary>
    /// Observable stream indicating connection state changes.
    /// True means connected, false means disconnected.
    /// </summary>
    IObservable<bool> IsConnected { get; }

    /// <summary>
    /// Attempts to connect to the service pipe if not already connected.
    /// </summary>
    Task ConnectAsync();

    /// <summary>
    /// Sends a command message to the service.
    /// </summary>
    /// <param name="command">The command to send.</param>
    Task SendAsync(ToCoreMessageDto command);
}
