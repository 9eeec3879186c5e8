/*
 * Replaces the pipe transport, the firewall engine and the host-side stores and services with
 * in-memory classes that record calls for tests to assert on. TestEnv sets the process-wide
 * environment constants once. FakeServiceTransport takes commands from a subject and keeps every
 * message sent. FakeFirewallEngine counts starts and stops and reports status through a subject.
 * FakeHost implements the stores, resolver selector, cache flusher and health parts as plain
 * properties and counters.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;
using LordaNia.Common.Ipc.Service;
using LordaNia.Service.Storage;
using LordaNia.Service.Workflow;
using LordaNia.Service.Workflow.Health;
using Soltenor.Core.Ipc.Models;
using Soltenor.Core.Platform.Configuration;
using Soltenor.Core.Platform.Native;
using Soltenor.Core.ResolverHost.Engine;
using Soltenor.Core.Rules.Models;

namespace LordaNia.Tests.Support;

internal static class TestEnv
{
    /// <summary>
    /// Lazy runs the initialisation once, even when tests on several threads ask for it at the same
    /// time.
    /// </summary>
    private static readonly Lazy<bool> Initialized = new(() =>
    {
        // The watchdog is turned off for tests.
        EnvConstants.Initialize(new EnvSettings
        {
            Product = SoltenorProduct.LordaNia, Env = SoltenorEnv.OTE, AppName = "LordaNiaUnitTests", WatchdogEnabled = false,
        });
        return true;
    });

    /// <summary>EnvConstants is process-wide and set once, as at service start.</summary>
    public static void EnsureInitialized() => _ = Initialized.Value;
}

/// <summary>The service's IPC transport without a pipe: commands in, sent messages recorded.</summary>
internal sealed class FakeServiceTransport : IServiceIpcTransport
{
    /// <summary>
    /// Tests push commands into this subject, and the handler under test subscribes to it through
    /// IncomingCommands.
    /// </summary>
    public readonly Subject<ToCoreMessageDto> Commands = new();
    public readonly Subject<string> Connected = new();
    private readonly List<FromCoreMessageDto> _sent = new();

    /// <summary>
    /// Readers get a copy taken under the same lock that SendAsync uses, so they never see the list
    /// while it is being changed.
    /// </summary>
    public IReadOnlyList<FromCoreMessageDto> Sent { get { lock (_sent) return _sent.ToList(); } }
    public IObservable<ToCoreMessageDto> IncomingCommands => Commands;
    public IObservable<string> ClientConnected => Connected;
    public IObservable<string> ClientDisconnected => Observable.Never<string>();
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public Task SendAsync(FromCoreMessageDto message)
    {
        lock (_sent) _sent.Add(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Messages for one pipe are recorded together with broadcasts, and the target name is not
    /// kept.
    /// </summary>
    public Task SendToAsync(string pipeName, FromCoreMessageDto message) => SendAsync(message);
}

/// <summary>The firewall engine without a driver: status and calls recorded.</summary>
internal sealed class FakeFirewallEngine : IDnsFirewallEngine
{
    /// <summary>
    /// A behaviour subject gives each new subscriber the latest status, Uninitialized until the
    /// first start.
    /// </summary>
    private readonly BehaviorSubject<EngineStatus> _status = new(EngineStatus.Uninitialized);
    public bool DriverInstalled { get; set; } = true;
    public bool FailStart { get; set; }
    public int Starts { get; private set; }
    public int Stops { get; private set; }
    public List<RulesFile> AppliedRules { get; } = new();

    public bool IsRunning { get; private set; }
    public bool IsDriverInstalled => DriverInstalled;
    public string ResolverVersion => "fake";
    public IObservable<EngineStatus> StatusTracker => _status;

    public Task StartAsync(CancellationToken ct)
    {
        // A failed start is still counted, because the count goes up before FailStart throws.
        Starts++;
        // It throws before any status change, so IsRunning and the status keep their old values.
        if (FailStart) throw new InvalidOperationException("Driver bridge Start failed.");
        _status.OnNext(EngineStatus.Starting);
        IsRunning = true;
        _status.OnNext(EngineStatus.Running);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        Stops++;
        IsRunning = false;
        _status.OnNext(EngineStatus.Stopped);
        return Task.CompletedTask;
    }

    public Task ReloadConfigAsync() => Task.CompletedTask;
    public ResolverHealth GetResolverHealth() => new(0, 0, 0);
    /// <summary>
    /// Every rule set is recorded and always reported as applied.
    /// </summary>
    public bool ApplyRules(RulesFile rules) { AppliedRules.Add(rules); return true; }
    public void ClearRules() { }
    public void SetBypassAllMode(bool enabled) { }
    /// <summary>
    /// Engine and resolver readiness both follow IsRunning.
    /// </summary>
    public bool IsEngineActive() => IsRunning;
    public bool IsResolverReady() => IsRunning;
    public void Dispose() { }
}

/// <summary>In-memory stores, resolver selector, cache flusher and health parts for RealCoreEngine.</summary>
internal sealed class FakeHost : IProtectionLevelStore, IProtectionStateStore, IEulaStore, IDohResolverSelector,
    IDnsCacheFlusher, IResolverUnreachableWatcher, IDohHealthProbe
{
    /// <summary>
    /// Protected is the starting level, which the start test expects to see applied.
    /// </summary>
    public ProtectionLevel Level { get; set; } = ProtectionLevel.Protected;
    public bool Enabled { get; set; }
    public bool Eula { get; set; }
    public List<ProtectionLevel> AppliedLevels { get; } = new();
    public int Flushes { get; private set; }

    /// <summary>
    /// The interfaces are implemented explicitly and map onto the public properties, so tests can
    /// read and set the state the engine uses.
    /// </summary>
    ProtectionLevel IProtectionLevelStore.Get() => Level;
    void IProtectionLevelStore.Set(ProtectionLevel level) => Level = level;
    bool IProtectionStateStore.IsEnabled() => Enabled;
    void IProtectionStateStore.SetEnabled(bool enabled) => Enabled = enabled;
    bool IEulaStore.GetHasAgreed() => Eula;
    void IEulaStore.SetHasAgreed(bool agreed) => Eula = agreed;
    /// <summary>
    /// Each resolver selection is kept in order, so tests can check the sequence of levels.
    /// </summary>
    void IDohResolverSelector.Apply(ProtectionLevel level) => AppliedLevels.Add(level);
    void IDnsCacheFlusher.Flush() => Flushes++;
    /// <summary>
    /// This watcher never fires, and the probe always reports healthy, so these parts never act
    /// during tests.
    /// </summary>
    IObservable<System.Reactive.Unit> IResolverUnreachableWatcher.Detected => Observable.Never<System.Reactive.Unit>();
    Task<bool> IDohHealthProbe.IsDohHealthyAsync(CancellationToken ct) => Task.FromResult(true);
    void IDisposable.Dispose() { }
}
