namespace Soltenor.Core.Ipc.Models;

/// <summary>
/// Status of the DNS filtering engine lifecycle.
/// </summary>
public enum EngineStatus
{
    /// <summary>Engine has not been started yet.</summary>
    Uninitialized,

    /// <summary>Engine is starting up.</summary>
    Starting,

    /// <summary>Engine is running and processing DNS queries.</summary>
    Running,

    /// <summary>Engine has been stopped.</summary>
    Stopped,

    /// <summary>Engine encountered an error and is not operational.</summary>
    Faulted
}
