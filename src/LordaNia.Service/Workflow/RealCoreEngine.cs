/*
 * Coordinates a DNS-filtering firewall engine with persisted user choices and three self-healing
 * paths. Public calls (start, stop, level change, hard-update suspend and resume) serialize on one
 * semaphore: they apply the resolver for the current level, start or stop the engine, and reapply
 * default bypass rules on every start. Engine status events are mapped to app states for observers
 * and also trigger OS DNS cache flushes. Resolver-unreachable notifications feed a strike counter
 * that can suspend the engine and launch a recovery loop, and an optional timer detects resume
 * from sleep and re-arms an engine that should be up but is not. Suspension flags, strike counts
 * and tick stamps are shared across these threads.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Soltenor.Core.Ipc.Models;
using Soltenor.Core.Platform.Configuration;
using Soltenor.Core.Platform.Native;
using Soltenor.Core.ResolverHost.Engine;
using Soltenor.Core.Rules;
using LordaNia.Service.Storage;
using LordaNia.Service.Workflow.Health;
using Microsoft.Extensions.Logging;
using LordaNia.Common.Ipc.Models;
using LordaNia.Common.Network.Client;

namespace LordaNia.Service.Workflow;

// Drives DNS protection through the firewall engine: applies the resolver for the selected
// protection level, persists enablement and level, and publishes app state to the UI.
// EULA acceptance and domain lookups go through the store and the network client.
public sealed class RealCoreEngine : ICoreEngine, IDisposable
{
    // Sustained-outage gating: protection is torn down only after a sustained upstream outage
    // (not the first blip); a recovery loop probes DoH health before restoring filtering.
    private static readonly TimeSpan UnreachableGracePeriod = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Delay between DoH health probes while the recovery loop waits out an outage; the first probe
    /// runs one full interval after suspension.
    /// </summary>
    private static readonly TimeSpan RecoveryProbeInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A strike arriving more than 120 s after the previous one restarts the count. Strikes at 0 s,
    /// 50 s and 100 s count 1, 2, 3 and suspend; a second strike at 130 s resets to 1 instead.
    /// </summary>
    private static readonly TimeSpan StrikeResetWindow = TimeSpan.FromSeconds(120);
    // Consecutive "not DoH-healthy" probes required before tearing filtering down.
    private const int RequiredUnreachableStrikes = 3;

    // Protection-down watchdog: polls the engine while protection should be up; a sustained
    // inactive reading (FailOpenStreakToRecover consecutive ticks) triggers a re-arm
    // (Stop -> Start), bounded by a cooldown.
    private static readonly TimeSpan EngineActiveCheckInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Minimum spacing between watchdog re-arms. At 15 s per tick, roughly eight bad ticks pass
    /// after a re-arm before another is tried.
    /// </summary>
    private static readonly TimeSpan EngineRecoveryCooldown = TimeSpan.FromMinutes(2);
    /// <summary>
    /// With 15 s ticks, the engine must read as not armed on two consecutive checks before a
    /// re-arm, so a single transient reading is ignored.
    /// </summary>
    private const int FailOpenStreakToRecover = 2;

    // Resume-from-sleep detection: a wall-clock gap between watchdog ticks much larger than the
    // check interval means the machine was suspended; a reload refreshes the upstream.
    private static readonly TimeSpan ResumeDetectionThreshold = TimeSpan.FromSeconds(60);

    private readonly IDnsFirewallEngine _engine;
    private readonly ControlPlaneBypassRules _defaultRules;
    private readonly IProtectionLevelStore _levelStore;
    private readonly IProtectionStateStore _stateStore;
    private readonly IEulaStore _eulaStore;
    private readonly IDohResolverSelector _resolver;
    private readonly IDnsCacheFlusher _dnsCacheFlusher;
    private readonly IShieldNetworkClient _network;
    private readonly IResolverUnreachableWatcher _unreachableWatcher;
    private readonly IDohHealthProbe _dohHealthProbe;
    private readonly ILogger<RealCoreEngine> _logger;
    /// <summary>
    /// BehaviorSubject replays the latest state to each new subscriber, and CurrentAppState reads
    /// its Value directly.
    /// </summary>
    private readonly BehaviorSubject<AppState> _appState;
    /// <summary>
    /// Seeded from the level store, so observers start with the persisted level rather than a
    /// default.
    /// </summary>
    private readonly BehaviorSubject<ProtectionLevel> _protectionLevel;
    /// <summary>
    /// Single-entry gate around every engine stop and start, taken by public calls, outage
    /// suspension, recovery and re-arm alike, so two of them never drive the engine at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IDisposable _statusSubscription;
    private readonly IDisposable _cacheFlushSubscription;
    // Suspension flags (hard update, upstream outage). State changes run on concurrent
    // threads: Interlocked/Volatile only.
    private int _suspendedUnreachable;
    /// <summary>
    /// 1 while a mandatory update blocks protection; start refuses and level changes are only
    /// recorded while it is set.
    /// </summary>
    private int _suspendedHardUpdate;
    /// <summary>
    /// Environment.TickCount64 milliseconds at the last successful start; the grace period in
    /// HandleResolverUnreachable is measured from here.
    /// </summary>
    private long _protectionActiveSinceTicks;
    private int _unreachableStrikes;
    /// <summary>
    /// Millisecond stamp of the previous strike, compared against StrikeResetWindow to decide
    /// whether the count restarts.
    /// </summary>
    private long _lastStrikeTicks;
    private readonly IDisposable _unreachableSubscription;
    private readonly Timer _engineWatchdogTimer;
    /// <summary>
    /// 1 while a watchdog check runs; ticks that find it set return at once.
    /// </summary>
    private int _engineCheckInFlight;
    /// <summary>
    /// Consecutive watchdog ticks that found protection wanted but not armed; any healthy or
    /// not-applicable tick resets it to 0.
    /// </summary>
    private int _failOpenStreak;
    /// <summary>
    /// Zero means no re-arm has happened yet, which SafeEngineActiveCheck treats as "no cooldown to
    /// wait out".
    /// </summary>
    private long _lastEngineRecoveryTicks;
    /// <summary>
    /// Wall-clock DateTime ticks (100 ns units) of the last watchdog tick, compared with the next
    /// tick to spot a suspend gap.
    /// </summary>
    private long _lastWatchdogTickUtcTicks;

    /// <summary>
    /// Read by the recovery loop so it exits after Dispose instead of restarting the engine.
    /// </summary>
    private bool _disposed;

    public RealCoreEngine(
        IDnsFirewallEngine engine,
        ControlPlaneBypassRules defaultRules,
        IProtectionLevelStore levelStore,
        IProtectionStateStore stateStore,
        IEulaStore eulaStore,
        IDohResolverSelector resolver,
        IDnsCacheFlusher dnsCacheFlusher,
        IShieldNetworkClient network,
        IResolverUnreachableWatcher unreachableWatcher,
        IDohHealthProbe dohHealthProbe,
        ILogger<RealCoreEngine> logger)
    {
        _engine = engine;
        _defaultRules = defaultRules;
        _levelStore = levelStore;
        _stateStore = stateStore;
        _eulaStore = eulaStore;
        _resolver = resolver;
        _dnsCacheFlusher = dnsCacheFlusher;
        _network = network;
        _unreachableWatcher = unreachableWatcher;
        _dohHealthProbe = dohHealthProbe;
        _logger = logger;

        _protectionLevel = new BehaviorSubject<ProtectionLevel>(_levelStore.Get());
        // Starts as NotProtected whatever the persisted enabled flag says; the constructor does
        // not start the engine, and later status events replace this value.
        _appState = new BehaviorSubject<AppState>(new AppState.NotProtected());

        // Every status event produces a new AppState, so a state pushed explicitly elsewhere (such
        // as Connecting) can be replaced by the next event.
        _statusSubscription = _engine.StatusTracker
            .Select(MapStatus)
            .Subscribe(_appState.OnNext);

        // The OS resolver cache holds answers from before the switch: flush it whenever
        // the engine comes up or goes down.
        _cacheFlushSubscription = _engine.StatusTracker
            .Where(status => status is EngineStatus.Running or EngineStatus.Stopped)
            .DistinctUntilChanged()
            .Subscribe(_ => _dnsCacheFlusher.Flush());

        // Each detection launches HandleResolverUnreachable without awaiting it, so several may
        // overlap; the suspension flag and strike counter decide which of them acts.
        _unreachableSubscription = _unreachableWatcher.Detected
            .Subscribe(detected => _ = HandleResolverUnreachable());

        // The first tick must not be taken for a resume from sleep.
        _lastWatchdogTickUtcTicks = DateTime.UtcNow.Ticks;
        // Created disarmed (infinite due time and period) and armed only when the watchdog is
        // enabled, so with it off the periodic checks and resume detection never run.
        _engineWatchdogTimer = new Timer(OnWatchdogTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        if (EnvConstants.WatchdogEnabled)
            _engineWatchdogTimer.Change(EngineActiveCheckInterval, EngineActiveCheckInterval);
    }

    /// <summary>
    /// AsObservable hides the subject, so consumers can subscribe but cannot push states.
    /// </summary>
    public IObservable<AppState> AppState => _appState.AsObservable();
    public IObservable<ProtectionLevel> ProtectionLevel => _protectionLevel.AsObservable();
    public AppState CurrentAppState => _appState.Value;
    public ProtectionLevel CurrentProtectionLevel => _protectionLevel.Value;
    /// <summary>
    /// Read from the store on each access rather than cached.
    /// </summary>
    public bool HasAgreedToEula => _eulaStore.GetHasAgreed();

    public async Task<bool> StartProtectionAsync(CancellationToken ct)
    {
        // If ct is cancelled while waiting, the exception escapes before the try, so the gate is
        // never released for a wait that never succeeded.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // CompareExchange with equal values is an atomic read of the flag.
            if (Interlocked.CompareExchange(ref _suspendedHardUpdate, 0, 0) == 1)
            {
                // A mandatory update is required; protection resumes once the requirement clears.
                _logger.LogInformation("StartProtection refused: a mandatory app update is required.");
                return false;
            }

            if (!_engine.IsDriverInstalled)
            {
                // The kernel driver is missing: stay disabled and tell the UI so it can offer remediation.
                _logger.LogError("LordaNia kernel driver is not installed; cannot start protection.");
                _appState.OnNext(new AppState.NotProtectedDueToError.MissingServiceFiles());
                return false;
            }

            // Returning early skips the resolver apply and the outage-state reset, so the level
            // and strike count stay as they were.
            if (_engine.IsRunning)
            {
                // Idempotent path: the engine is already enforcing. Re-publish the protected state and return.
                _logger.LogInformation("StartProtectionAsync: engine already running; re-publishing protected state.");
                _stateStore.SetEnabled(true);
                _appState.OnNext(new AppState.ProtectedByApp());
                return true;
            }

            // Push Connecting FIRST so any connected UI leaves NotProtected before the engine starts.
            _appState.OnNext(new AppState.Connecting());
            // The resolver is applied before the start so the engine comes up with the upstream
            // for the current level.
            _resolver.Apply(_protectionLevel.Value);
            await StartEngineAsync(ct).ConfigureAwait(false);
            // Clearing the outage flag, zeroing strikes and stamping the start time give a fresh
            // 90 s grace period; any recovery loop still waiting sees the flag cleared and exits.
            Interlocked.Exchange(ref _suspendedUnreachable, 0);
            Volatile.Write(ref _unreachableStrikes, 0);
            Volatile.Write(ref _protectionActiveSinceTicks, Environment.TickCount64);
            // The enabled flag is persisted only after a successful start; on failure the catch
            // publishes NotProtected and rethrows with the flag untouched.
            _stateStore.SetEnabled(true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "StartProtectionAsync failed");
            _appState.OnNext(new AppState.NotProtected());
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopProtectionAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Clearing the outage flag lets a waiting recovery loop exit, and persisting
            // enabled=false makes ProtectionShouldBeUp false, so neither the watchdog nor recovery
            // restarts the engine.
            Interlocked.Exchange(ref _suspendedUnreachable, 0);
            _stateStore.SetEnabled(false);
            _appState.OnNext(new AppState.Disconnecting());
            await _engine.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Stop failures are logged and swallowed, unlike start failures, and the enabled flag
            // is already false by then.
            _logger.LogError(ex, "StopProtectionAsync failed");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Identical to a normal stop, so the enabled flag is cleared as well.
    /// </summary>
    public Task KillProtectionAsync(CancellationToken ct) => StopProtectionAsync(ct);

    public async Task SuspendForHardUpdateAsync(CancellationToken ct)
    {
        // The flag is set before the gate is taken, so any start or level change that gets the
        // gate afterwards sees it; repeat calls return at once.
        if (Interlocked.Exchange(ref _suspendedHardUpdate, 1) == 1) return; // already suspended
        _logger.LogWarning("Suspending protection - a mandatory app update is required. DNS falls back to the system resolver until the app is updated.");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Technical stop ONLY - the enabled flag is left intact so ResumeAfterHardUpdateAsync
            // restores protection once the update requirement clears.
            await _engine.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { _logger.LogError(ex, "SuspendForHardUpdateAsync: StopAsync failed."); }
        finally { _gate.Release(); }
    }

    public async Task ResumeAfterHardUpdateAsync(CancellationToken ct)
    {
        // Only the call that flips the flag from 1 to 0 continues, and the engine restarts only if
        // the persisted enabled flag is still true.
        if (Interlocked.Exchange(ref _suspendedHardUpdate, 0) == 0) return;
        _logger.LogInformation("Hard-update requirement cleared - resuming protection if enabled.");
        if (_stateStore.IsEnabled()) await StartProtectionAsync(ct).ConfigureAwait(false);
    }

    public async Task ChangeProtectionLevelAsync(ProtectionLevel level, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // While suspended, the new level is stored, applied to the resolver and published
            // without touching the engine; this branch runs even when the level is unchanged.
            if (Interlocked.CompareExchange(ref _suspendedHardUpdate, 0, 0) == 1)
            {
                // Engine is suspended pending a mandatory update; change the pinned choice now and
                // let ResumeAfterHardUpdateAsync restart the engine with this level.
                _logger.LogInformation("Protection-level change deferred: a mandatory app update is required.");
                _levelStore.Set(level);
                _resolver.Apply(level);
                _protectionLevel.OnNext(level);
                return;
            }

            // Choosing the current level again is a no-op, with no restart and no cache flush.
            if (level == _protectionLevel.Value) return;
            _levelStore.Set(level);
            _resolver.Apply(level);
            // A stopped engine is not started here; the applied resolver takes effect at the next
            // start.
            if (_engine.IsRunning)
            {
                _appState.OnNext(new AppState.Connecting());
                await _engine.StopAsync().ConfigureAwait(false);
                await StartEngineAsync(ct).ConfigureAwait(false);
                Interlocked.Exchange(ref _suspendedUnreachable, 0);
                Volatile.Write(ref _unreachableStrikes, 0);
                Volatile.Write(ref _protectionActiveSinceTicks, Environment.TickCount64);
            }

            // Flushes even when the engine was not restarted, so answers cached under the previous
            // level are dropped.
            _dnsCacheFlusher.Flush();
            _protectionLevel.OnNext(level);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ChangeProtectionLevelAsync to {Level} failed", level);
            // Republishes whatever the level store holds at failure time, so observers match the
            // persisted value.
            _protectionLevel.OnNext(_levelStore.Get());
            throw;
        }
        finally { _gate.Release(); }
    }

    public async Task<DomainLookupResult> PerformDomainLookupAsync(string url, CancellationToken ct)
    {
        // Only surrounding whitespace is removed; the trimmed value is both sent and returned.
        var domain = url.Trim();
        var protection = ProtectionParam(_protectionLevel.Value);
        try
        {
            var r = await _network.PerformDomainLookupAsync(domain, protection, ct).ConfigureAwait(false);
            // A null category list from the client becomes an empty list, so callers never see
            // null.
            return new DomainLookupResult(domain, r.Block, r.Categories ?? new List<string>());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Domain lookup for {Url} ({Protection}) failed", domain, protection);
            throw;
        }
    }

    /// <summary>
    /// Any level other than Protected, including values added later, is sent as "family".
    /// </summary>
    private static string ProtectionParam(ProtectionLevel level) => level switch
    {
        LordaNia.Common.Ipc.Models.ProtectionLevel.Protected => "protected",
        LordaNia.Common.Ipc.Models.ProtectionLevel.Family => "family",
        _ => "family",
    };

    public void SetHasAgreedToEula(bool agreed)
    {
        _eulaStore.SetHasAgreed(agreed);
        _logger.LogInformation("EULA agreement set: {Agreed}", agreed);
    }

    public void Dispose()
    {
        // The flag is set first so a running recovery loop exits at its next check; Dispose stops
        // neither the engine nor any in-flight handler.
        _disposed = true;
        _engineWatchdogTimer.Dispose();
        _unreachableSubscription.Dispose();
        _statusSubscription.Dispose();
        _cacheFlushSubscription.Dispose();
        _gate.Dispose();
    }

    // Debounced, recoverable outage handling:
    //  1. grace period after protection comes up, so an early blip never tears it down;
    //  2. a healthy DoH probe resets the strike count; only RequiredUnreachableStrikes
    //     consecutive failures within the strike window suspend protection;
    //  3. once down, a recovery loop probes until DoH is healthy again, then restarts.
    private async Task HandleResolverUnreachable()
    {
        // Nothing to suspend if the engine is already down.
        if (!_engine.IsRunning) return;
        if (Volatile.Read(ref _suspendedUnreachable) == 1) return; // recovery already handling it

        // Example: protection started 60 s ago gives 60000 ms, below 90000, so the notification is
        // ignored.
        var upMs = Environment.TickCount64 - Volatile.Read(ref _protectionActiveSinceTicks);
        if (upMs < UnreachableGracePeriod.TotalMilliseconds) return;

        // One healthy probe clears all accumulated strikes, so only consecutive failures count
        // toward suspension.
        bool dohOk = await _dohHealthProbe.IsDohHealthyAsync().ConfigureAwait(false);
        if (dohOk)
        {
            if (Volatile.Read(ref _unreachableStrikes) != 0)
            {
                _logger.LogInformation("Bootstrap-fallback detected but SOLTENOR DoH is healthy again - transient blip, not suspending.");
                Volatile.Write(ref _unreachableStrikes, 0);
            }
            return;
        }

        // A strike older than the window starts a fresh count, so blips separated by long
        // healthy runs never accumulate into a suspension.
        var now = Environment.TickCount64;
        if (now - Volatile.Read(ref _lastStrikeTicks) > StrikeResetWindow.TotalMilliseconds)
            Volatile.Write(ref _unreachableStrikes, 0);
        Volatile.Write(ref _lastStrikeTicks, now);

        // Atomic increment, so concurrent handlers each get a distinct strike number.
        var strike = Interlocked.Increment(ref _unreachableStrikes);
        if (strike < RequiredUnreachableStrikes)
        {
            _logger.LogWarning("SOLTENOR DoH unreachable (strike {Strike}/{Required}); holding protection up until the outage is sustained.",
                strike, RequiredUnreachableStrikes);
            return;
        }

        // Only one handler flips the flag to 1; the rest return, so the engine is stopped and a
        // recovery loop started once per outage.
        if (Interlocked.Exchange(ref _suspendedUnreachable, 1) == 1) return; // already suspended
        Volatile.Write(ref _unreachableStrikes, 0);
        _logger.LogWarning("Suspending protection - SOLTENOR upstream unreachable for {Required} consecutive checks. DNS falls back to the system resolver until SOLTENOR is reachable again.",
            RequiredUnreachableStrikes);
        // No cancellation token: suspension waits for the gate however long a user operation holds
        // it.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-check inside the gate: another path may have cleared the flag while we waited.
            if (Volatile.Read(ref _suspendedUnreachable) == 0) return;
            await _engine.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HandleResolverUnreachable: StopAsync failed.");
        }
        finally { _gate.Release(); }

        // Reached after a stop attempt, even a failed one, so recovery always follows a
        // suspension; the early return inside the gate skips it.
        _ = RecoveryLoopAsync();
    }

    private async Task RecoveryLoopAsync()
    {
        // The loop ends when the flag is cleared by start, stop, re-arm or this loop, or after
        // Dispose.
        while (Volatile.Read(ref _suspendedUnreachable) == 1 && !_disposed)
        {
            await Task.Delay(RecoveryProbeInterval).ConfigureAwait(false);
            if (Volatile.Read(ref _suspendedUnreachable) == 0 || _disposed) return;
            // With protection disabled, the loop stops probing and clears the flag rather than
            // waiting for the upstream.
            if (!_stateStore.IsEnabled())
            {
                // User disabled protection mid-outage: stay down and clear the flag.
                Interlocked.Exchange(ref _suspendedUnreachable, 0);
                return;
            }

            var ok = await _dohHealthProbe.IsDohHealthyAsync().ConfigureAwait(false);
            if (ok)
            {
                _logger.LogInformation("SOLTENOR DoH reachable again - restoring protection.");
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Conditions are re-checked after the gate wait, since a stop, re-arm or
                    // dispose may have happened meanwhile.
                    if (Volatile.Read(ref _suspendedUnreachable) == 0 || _disposed || !_stateStore.IsEnabled()) return;
                    _appState.OnNext(new AppState.Connecting());
                    _resolver.Apply(_protectionLevel.Value);
                    // CancellationToken.None: a restart started by recovery is not tied to any
                    // caller's cancellation.
                    await StartEngineAsync(CancellationToken.None).ConfigureAwait(false);
                    Volatile.Write(ref _protectionActiveSinceTicks, Environment.TickCount64);
                    Volatile.Write(ref _unreachableStrikes, 0);
                    // The flag is cleared only after a successful start, so a restart failure
                    // keeps the loop probing.
                    Interlocked.Exchange(ref _suspendedUnreachable, 0);
                    return;
                }
                catch (Exception ex)
                {
                    // Keep the flag set so the next probe tick retries.
                    _logger.LogError(ex, "RecoveryLoopAsync: restart failed; will retry.");
                }
                finally { _gate.Release(); }
            }
        }
    }

    private void OnWatchdogTimer(object? state)
    {
        // Runs on a thread-pool timer thread; sleep detection is synchronous and the engine check
        // is launched without awaiting.
        CheckForResumeFromSleep();
        _ = SafeEngineActiveCheck();
    }

    private void CheckForResumeFromSleep()
    {
        var nowTicks = DateTime.UtcNow.Ticks;
        var prevTicks = Volatile.Read(ref _lastWatchdogTickUtcTicks);
        // The stamp is written before comparing, so each gap spans only two consecutive ticks.
        // Example: normal ticks give about 15 s; a 10-minute suspend gives 600 s, which is at
        // least 60 s and triggers a reload.
        Volatile.Write(ref _lastWatchdogTickUtcTicks, nowTicks);

        var gap = TimeSpan.FromTicks(nowTicks - prevTicks);
        if (gap < ResumeDetectionThreshold) return;

        _logger.LogInformation(
            "Resume from sleep detected (watchdog gap {Gap}s > {Threshold}s) - reloading resolver to refresh the stale upstream socket.",
            (int)gap.TotalSeconds, (int)ResumeDetectionThreshold.TotalSeconds);
        _ = ReloadAfterResume();
    }

    // Conditions under which protection SHOULD be up - the watchdog must never fight the other
    // recovery paths, which legitimately leave the engine down.
    private bool ProtectionShouldBeUp() =>
        _stateStore.IsEnabled()
        && Volatile.Read(ref _suspendedUnreachable) == 0
        && Volatile.Read(ref _suspendedHardUpdate) == 0;

    // Fire-and-forget async trampoline for the timer callback. CAS guards against overlapping
    // checks spawning a pile of re-arm attempts.
    private async Task SafeEngineActiveCheck()
    {
        // Atomically claims the in-flight slot; a tick that finds a check still running (for
        // example during a re-arm) is skipped.
        if (Interlocked.CompareExchange(ref _engineCheckInFlight, 1, 0) == 1) return;
        try
        {
            // IsRunning is read once so the branches below classify the same reading.
            bool running = _engine.IsRunning;
            bool active = false;
            bool resolverReady = false;
            if (running)
            {
                try
                {
                    active = _engine.IsEngineActive();
                    // Resolver readiness is only queried when the engine reports active; otherwise
                    // resolverReady stays false.
                    if (active) resolverReady = _engine.IsResolverReady();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "EngineActive/ResolverReady check failed.");
                    // A failing query leaves the streak unchanged, so it neither counts toward nor
                    // resets a re-arm.
                    return;
                }
            }

            if (running && active && resolverReady)
            {
                _failOpenStreak = 0;
                return;
            }

            // Disabled, outage-suspended or update-suspended protection is left down on purpose;
            // the other paths own it.
            if (!ProtectionShouldBeUp())
            {
                _failOpenStreak = 0;
                return;
            }

            if (!_engine.IsDriverInstalled)
            {
                _failOpenStreak = 0;
                // The error state is published once; later ticks see it already set and stay
                // quiet.
                if (_appState.Value is not LordaNia.Common.Ipc.Models.AppState.NotProtectedDueToError.MissingServiceFiles)
                {
                    _logger.LogError("Protection is enabled but the LordaNia kernel driver is not installed; cannot re-arm. Waiting for it to reappear (MSI repair or reinstall).");
                    _appState.OnNext(new AppState.NotProtectedDueToError.MissingServiceFiles());
                }
                return;
            }

            // Handled like a missing driver: the streak is reset, so the watchdog never re-arms
            // while the image is pinned.
            if (DriverPinnedState.IsPinned(out var pinnedStatus))
            {
                // A pinned driver image cannot recover without a reboot; re-arming would only keep failing.
                _failOpenStreak = 0;
                if (_appState.Value is not LordaNia.Common.Ipc.Models.AppState.NotProtectedDueToError.MissingServiceFiles)
                {
                    _logger.LogCritical("The {Driver} driver image is PINNED (status 0x{Status:X8}): a WFP callout could not be unregistered, so the image cannot unload and every start will keep failing. This does not recover on its own - the machine must be REBOOTED.",
                        EnvConstants.DriverServiceName, pinnedStatus);
                    _appState.OnNext(new AppState.NotProtectedDueToError.MissingServiceFiles());
                }
                return;
            }

            _failOpenStreak++;
            // Three cases remain: active but resolver not ready, running but not active, or not
            // running at all; each counts as a bad tick.
            if (running && active && !resolverReady)
            {
                _logger.LogCritical("Resolver BLACK-HOLE detected: driver ENGINE_ACTIVE but the resolver is not ready (Init did not complete). All DNS is being absorbed and DROPPED - machine-wide outage. streak={Streak}.",
                    _failOpenStreak);
            }
            else if (running)
            {
                _logger.LogCritical("Driver FAIL-OPEN detected: DNS_STATE_ENGINE_ACTIVE=0 while the worker pool is running. All DNS is being PERMITTED in cleartext to the system resolver (leak). streak={Streak}.",
                    _failOpenStreak);
            }
            else
            {
                _logger.LogError("Protection is DOWN while enabled: the engine is not running and nothing else is restoring it (a prior re-arm most likely failed). streak={Streak}.",
                    _failOpenStreak);
            }

            // Example: first bad tick gives streak 1 and returns; the second gives 2 and proceeds
            // to a re-arm.
            if (_failOpenStreak < FailOpenStreakToRecover) return;

            var sinceLastRecoveryMs = Environment.TickCount64 - Volatile.Read(ref _lastEngineRecoveryTicks);
            // A zero stamp means no re-arm yet, so the first one is never delayed by the cooldown.
            if (Volatile.Read(ref _lastEngineRecoveryTicks) != 0 && sinceLastRecoveryMs < EngineRecoveryCooldown.TotalMilliseconds)
            {
                _logger.LogWarning("Protection is still not armed, but a re-arm was attempted {Ms}ms ago; waiting out the cooldown.",
                    sinceLastRecoveryMs);
                return;
            }

            // Awaited while the in-flight flag is held, so no other watchdog check starts during
            // the re-arm.
            await ReArmEngineAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Engine fail-open watchdog tick failed.");
        }
        finally
        {
            Interlocked.Exchange(ref _engineCheckInFlight, 0);
        }
    }

    private async Task ReArmEngineAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-check inside the gate: protection may no longer need re-arming.
            if (!(ProtectionShouldBeUp()
                && (!_engine.IsRunning || !_engine.IsEngineActive() || !_engine.IsResolverReady())))
            {
                _failOpenStreak = 0;
                return;
            }
            _logger.LogWarning("Re-arming the driver engine (Stop -> Start). poolRunning={PoolRunning}.", _engine.IsRunning);
            // Stamped before Stop/Start, so the cooldown also applies when this attempt fails.
            Volatile.Write(ref _lastEngineRecoveryTicks, Environment.TickCount64);
            _appState.OnNext(new AppState.Connecting());
            await _engine.StopAsync().ConfigureAwait(false);
            await StartEngineAsync(CancellationToken.None).ConfigureAwait(false);
            Volatile.Write(ref _protectionActiveSinceTicks, Environment.TickCount64);
            Volatile.Write(ref _unreachableStrikes, 0);
            // A successful re-arm also ends any outage suspension and resets the grace period and
            // strikes.
            Interlocked.Exchange(ref _suspendedUnreachable, 0);
            _failOpenStreak = 0;
            _logger.LogInformation("Driver engine re-armed. EngineActive={Active}.", _engine.IsEngineActive());
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; the watchdog retries once the streak and cooldown
            // allow.
            _logger.LogError(ex, "Re-arm (Stop/Start) failed; will retry after cooldown.");
        }
        finally { _gate.Release(); }
    }

    private async Task ReloadAfterResume()
    {
        // A stopped engine has no upstream socket to refresh, so a resume while disabled does
        // nothing.
        if (!_engine.IsRunning) return;
        try
        {
            // A reload is tried first; only its failure leads to the heavier Stop and Start.
            await _engine.ReloadConfigAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // If the reload fails, fall back to a full re-arm (Stop + Start).
            _logger.LogError(ex, "Post-resume resolver reload failed; re-arming the engine.");
            try
            {
                await ReArmEngineAsync().ConfigureAwait(false);
            }
            catch (Exception restartEx)
            {
                _logger.LogError(restartEx, "Post-resume re-arm failed; watchdog will retry.");
            }
        }
    }

    /// <summary>
    /// Every start path goes through here, so the default bypass rules are reapplied after each
    /// engine start.
    /// </summary>
    private async Task StartEngineAsync(CancellationToken ct)
    {
        await _engine.StartAsync(ct).ConfigureAwait(false);
        ApplyDefaultRules();
    }

    private void ApplyDefaultRules()
    {
        try
        {
            // A false result or an exception is only logged; the start still counts as successful.
            var ok = _engine.ApplyRules(_defaultRules.Build());
            _logger.LogInformation("Applied Shield default rules (ok={Ok}).", ok);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Applying Shield default rules failed.");
        }
    }

    /// <summary>
    /// Statuses not listed map to Unknown; Uninitialized, Stopped and Faulted all look the same to
    /// the UI.
    /// </summary>
    private AppState MapStatus(EngineStatus status) => status switch
    {
        EngineStatus.Starting => new AppState.Connecting(),
        EngineStatus.Running => new AppState.ProtectedByApp(),
        EngineStatus.Stopped => new AppState.NotProtected(),
        EngineStatus.Uninitialized => new AppState.NotProtected(),
        EngineStatus.Faulted => new AppState.NotProtected(),
        _ => new AppState.Unknown()
    };
}
