using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Soltenor.Core.Ipc.Models;
using Soltenor.Core.ResolverHost.Dtos;
using Soltenor.Core.Rules.Models;

namespace Soltenor.Core.ResolverHost.Engine;

public class DnsFirewallEngine : IDnsFirewallEngine
{
    /// <summary>
    /// The timer fires first after one interval and then every interval, so the first heartbeat
    /// comes 5 s after startup.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(5);

    // Cap on how long loading and initializing the resolver may block before
    // engine startup fails with a timeout instead of hanging in StartAsync.
    private static readonly TimeSpan DefaultResolverInitTimeout = TimeSpan.FromSeconds(120);

    private readonly DnsFilterBridge _bridge;
    private readonly string _resolverConfigPath;
    private readonly string _logDirectory;
    private readonly TimeSpan _resolverInitTimeout;
    private volatile bool _disposed;
    /// <summary>
    /// Replaced and cleared without a lock; StartHeartbeat and StopHeartbeat assume no concurrent
    /// callers.
    /// </summary>
    private Timer? _heartbeatTimer;

    private readonly BehaviorSubject<EngineStatus> _status = new(EngineStatus.Uninitialized);

    public bool IsRunning => _bridge.IsRunning;

    /// <summary>True once load+init completed in the native bridge.</summary>
    public bool IsResolverReady() => _bridge.IsResolverReady();
    public bool IsDriverInstalled => _bridge.IsDriverInstalled;
    public string ResolverVersion => _bridge.GetResolverVersion();

    /// <summary>IObservable of engine status changes for reactive UI binding. The backing
    /// BehaviorSubject is closed in <see cref="Dispose"/>, so this pipeline (and anything
    /// subscribed to it) completes rather than dangling.</summary>
    public IObservable<EngineStatus> StatusTracker => _status.AsObservable();

    public DnsFirewallEngine(
        DnsFilterBridge bridge,
        string resolverConfigPath,
        string logDirectory,
        TimeSpan? resolverInitTimeout = null)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        
        if (string.IsNullOrWhiteSpace(resolverConfigPath))
            throw new ArgumentException("Resolver config path is required.", nameof(resolverConfigPath));
        if (string.IsNullOrWhiteSpace(logDirectory))
            throw new ArgumentException("Log directory is required.", nameof(logDirectory));

        _resolverConfigPath = resolverConfigPath;
        _logDirectory = logDirectory;
        _resolverInitTimeout = resolverInitTimeout ?? DefaultResolverInitTimeout;
    }

public async Task StartAsync(CancellationToken ct)
{
        // An already running bridge is only reported as Running; the resolver is not loaded again.
        if (_bridge.IsRunning)
        {
            _status.OnNext(EngineStatus.Running);
            return;
        }

        _status.OnNext(EngineStatus.Starting);

        try
        {
            // Load and init run off the calling thread and are waited on with a
            // bounded timeout, so a stuck init fails startup instead of hanging.
            await LoadAndInitResolverAsync(ct);

            // The driver is started only after the resolver has loaded and initialized.
            if (!_bridge.Start())
            {
                _status.OnNext(EngineStatus.Faulted);
                throw new InvalidOperationException("Driver bridge Start failed; see bridge-managed.log for details.");
            }

            StartHeartbeat();
            _status.OnNext(EngineStatus.Running);
        }
        catch
        {
            // Runs for any failure, including timeout and cancellation, so a failed start leaves
            // the bridge stopped and the resolver unloaded.
            try
            {
                _bridge.Stop();
                _bridge.UnloadResolver();
            }
            catch
            {
                // Best-effort cleanup; the original failure is rethrown below.
            }
            _status.OnNext(EngineStatus.Faulted);
            throw;
        }
    }
    
    /// <summary>
    /// Runs synchronously. Stopped is published even when Stop or UnloadResolver throws, and the
    /// exception still propagates.
    /// </summary>
    public Task StopAsync()
    {
        StopHeartbeat();
        try
        {
            _bridge.Stop();
            _bridge.UnloadResolver();
        }
        finally
        {
            _status.OnNext(EngineStatus.Stopped);
        }
        return Task.CompletedTask;
    }
    
    public Task ReloadConfigAsync()
    {
        // Runs synchronously; a false from the bridge becomes an exception here.
        if (!_bridge.ReloadResolver(_resolverConfigPath))
            throw new InvalidOperationException("DnscryptReload failed; see resolver log for details.");
        return Task.CompletedTask;
    }
    
    public ResolverHealth GetResolverHealth()
    {
        // Returns the resolver's resolve counters as read natively.
        return _bridge.GetResolverHealth();
    }
    
    public bool ApplyRules(RulesFile rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        return _bridge.ApplyRules(rules.Rules);
    }
    
    public void ClearRules() => _bridge.ClearRules();
    
    public void SetBypassAllMode(bool enabled) => _bridge.SetBypassAllMode(enabled);

    public bool IsEngineActive() => _bridge.IsEngineActive();

    /// <summary>
    /// Only the heartbeat and the status subject are torn down; the bridge is neither stopped nor
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        StopHeartbeat();
        // Completion is sent before disposing so subscribers see OnCompleted. Once the subject is
        // disposed, OnNext throws ObjectDisposedException, so StartAsync or StopAsync after
        // Dispose fails.
        _status.OnCompleted();
        _status.Dispose();
        GC.SuppressFinalize(this);   // a disposed engine has nothing left to finalize
    }

    private async Task LoadAndInitResolverAsync(CancellationToken ct)
    {
        // LoadResolver + InitResolver run together on a dedicated long-running
        // worker. The native calls cannot be cancelled, so on timeout the worker
        // is abandoned and startup fails.
        var workerTask = Task.Factory.StartNew(
            () =>
            {
                if (!_bridge.LoadResolver(""))
                    throw new InvalidOperationException("LoadResolver failed; see resolver log for details.");
                // Init is skipped when the bridge already reports the resolver ready.
                if (!_bridge.IsResolverReady() && !_bridge.InitResolver(_resolverConfigPath, _logDirectory))
                    throw new InvalidOperationException("InitResolver failed; see resolver log for details.");
            },
            ct,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var completed = await Task.WhenAny(workerTask, Task.Delay(_resolverInitTimeout, timeoutCts.Token));
        if (completed == workerTask)
        {
            // Cancels the pending delay so its timer is released once the worker has won.
            timeoutCts.Cancel();
            await workerTask; // surface any init failure / cancellation
            return;
        }

        // The caller's token wins over the internal timeout: if the caller cancelled
        // StartAsync, surface that cancellation instead of reporting a resolver timeout.
        ct.ThrowIfCancellationRequested();

        throw new TimeoutException(
            $"Resolver init did not complete within {_resolverInitTimeout.TotalSeconds:0}s. " +
            "The resolver thread is stuck inside dnscrypt.dll and has been abandoned; " +
            "protection is not running. On Windows-on-ARM this is the emulated-Go stall - " +
            "see resolver-dnscrypt.log (expected to be empty) and the ARM64 notes in the installer.");
    }

    private void StartHeartbeat()
    {
        // Disposing any earlier timer first keeps repeated starts from leaving a second timer
        // running.
        StopHeartbeat();
        _heartbeatTimer = new Timer(SendHeartbeat, null, HeartbeatInterval, HeartbeatInterval);
    }
    
    private void StopHeartbeat()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
    }
    
    private void SendHeartbeat(object? state)
    {
        // Exceptions are swallowed because one escaping a timer callback on a thread-pool thread
        // would end the process.
        try { _bridge.Heartbeat(); }
        catch { }
    }
}
