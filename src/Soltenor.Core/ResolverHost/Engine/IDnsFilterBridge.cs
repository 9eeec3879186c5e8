using System;

namespace Soltenor.Core.ResolverHost.Engine;

/// <summary>
/// Interface representing the abstract filtering mechanism for <see cref="DnsFirewallEngine"/>.
/// It may be built on top of 3 different 'backends':
/// 1) A Windows kernel driver (Treadstone) responsible for intercepting DNS queries and responses at the kernel level.
/// 2) A Host Network Filter driver (WFP) that provides DNS filtering capabilities at the user-mode level on Windows.
/// 3) Capabilities of the OS itself (Android is our main target here).
/// </summary>
public interface IDnsFilterBridge : IDisposable
{
    /// <summary>
    /// Loads the filtering engine (reads filtering data from storage, enables interception).
    /// </summary>
    /// <returns><c>true</c> if the process was successful, <c>false</c> otherwise.</returns>
    bool Start();

    /// <summary>
    /// Stops the filtering engine and halts the flow of requests.
    /// </summary>
    void Stop();

    /// <summary>
    /// <c>true</c> if the engine has been started, <c>false</c> otherwise.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// <c>true</c> if the filtering driver is installed on the system.
    /// </summary>
    bool IsDriverInstalled { get; }

    /// <summary>
    /// <c>true</c> if the engine has any data loaded and actively filtering.
    /// </summary>
    bool IsEngineActive();

    /// <summary>
    /// Sends a 'heartbeat' signal to inform the filtering driver that the Service is alive
    /// and it shouldn't restart itself.
    /// </summary>
    void Heartbeat();
}
