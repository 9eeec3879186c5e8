namespace LordaNia.Service.Ipc;

/// <summary>Publishes snapshot-of-state events over the service -> UI IPC channel.</summary>
public interface ICoreEventPublisher : IDisposable
{
    /// <summary>
    /// This overload replays to every client; the one below replays to a single named pipe.
    /// </summary>
    Task ReplayCurrentStateAsync();

    /// <summary>Replays the current state to a single freshly-connected client only.</summary>
    Task ReplayCurrentStateAsync(string pipeName);
}
