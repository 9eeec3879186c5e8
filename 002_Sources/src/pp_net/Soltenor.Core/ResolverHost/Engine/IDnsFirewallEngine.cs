using System;
using Soltenor.Core.Ipc.Models;
using Soltenor.Core.Rules.Models;

namespace Soltenor.Core.ResolverHost.Engine;

public interface IDnsFirewallEngine : IDisposable
{
    bool IsRunning { get; }
    bool IsResolverReady();
    bool IsDriverInstalled { get; }
    string ResolverVersion { get; }

    /// <summary>Observable stream of engine status changes for reactive UI binding.</summary>
    IObservable<EngineStatus> StatusTracker { get; }

    bool ApplyRules(RulesFile rules);
    void ClearRules();
    void SetBypassAllMode(bool enabled);
    bool IsEngineActive();   // Is the core engine actively filtering? (not just "loaded")

    ResolverHealth GetResolverHealth();
}
