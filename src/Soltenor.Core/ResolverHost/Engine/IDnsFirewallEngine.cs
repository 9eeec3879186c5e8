using System;
using System.Threading;
using System.Threading.Tasks;
using Soltenor.Core.Ipc.Models;
using Soltenor.Core.Rules.Models;

namespace Soltenor.Core.ResolverHost.Engine;

/// <summary>
/// DNS filtering engine interface. Core interface for Android and Windows implementations.
/// </summary>
public interface IDnsFirewallEngine : IDisposable
{
    /// <summary>Engine has been successfully started.</summary>
    bool IsRunning { get; }

    /// <summary>
    /// The system is equipped with a network filtering driver and it is ready to accept connections to it.
    /// </summary>
    bool IsDriverInstalled { get; }

    /// <summary>Gets the resolver version.</summary>
    string ResolverVersion { get; }

    /// <summary>
    /// Engine status tracker: [Uninitialized] -> [Starting] -> [Running] or [Stopped] or [Faulted]
    /// </summary>
    IObservable<EngineStatus> StatusTracker { get; }

    /// <summary>Start Firewall Resolver.</summary>
    Task StartAsync(CancellationToken ct);

    /// <summary>Stop Firewall Resolver.</summary>
    Task StopAsync();

    /// <summary>
    /// Reloads DNS resolution parameters. Only works while started.
    /// </summary>
    Task ReloadConfigAsync();

    /// <summary>Gets resolver health status.</summary>
    ResolverHealth GetResolverHealth();

    /// <summary>Applies filtering rules to the engine.</summary>
    bool ApplyRules(RulesFile rules);

    /// <summary>Clears all filtering rules (e.g., for manual mode).</summary>
    void ClearRules();

    /// <summary>
    /// Enables global bypass mode (rule set contains a single /** bypass).
    /// </summary>
    void SetBypassAllMode(bool enabled);

    /// <summary>
    /// The filter driver has successfully opened.
    /// </summary>
    bool IsEngineActive();

    /// <summary>
    /// The filter driver has opened and the cryptographic resolver has finished booting.
    /// </summary>
    bool IsResolverReady();
}
