using LordaNia.Common.Ipc.Dtos;

namespace LordaNia.Common.Ipc.Service;

/// <summary>
/// Transport layer interface for IPC communication, specifically designed for service-side usage.
/// Includes capabilities specific to service scenarios, such as client connection events
/// and targeted messaging.
/// </summary>
public interface IServiceIpcTransport : IAsyncDisposable
{
    /// <summary>
    /// Observable stream of commands received from any connected client.
    /// </summary>
    IObservable<ToCoreMessageDto> IncomingCommands { get; }

    /// <summary>
    /// Observable stream emitting pipe names when new clients connect to the service.
    /// </summary>
    IObservable<string> ClientConnected { get; }

    /// <summary>
    /// Observable stream emitting pipe names when clients disconnect from the service.
    /// </summary>
    IObservable<string> ClientDisconnected { get; }

    /// <summary>
    /// Starts the service pipe server and begins listening for client connections.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    Task StartAsync(CancellationToken ct);

    /// <summary>
    /// Stops the service pipe server and disconnects all clients.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Sends a message to all connected clients.
    /// </summary>
    /// <param name="message">The message to send.</param>
    Task SendAsync(FromCoreMessageDto message);

    /// <summary>
    /// Sends a message to a specific client identified by its pipe name.
    /// </summary>
    /// <param name="pipeName">The pipe name of the target client.</param>
    /// <param name="message">The message to send.</param>
    Task SendToAsync(string pipeName, FromCoreMessageDto message);
}
