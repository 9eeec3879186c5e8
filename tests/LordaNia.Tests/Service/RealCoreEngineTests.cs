/*
 * Runs RealCoreEngine in process against FakeFirewallEngine and FakeHost, which record starts,
 * stops, applied rules, resolver levels, cache flushes and the enabled flag. Each test reads those
 * recordings after calling the engine's start, stop, hard-update and level-change operations. The
 * tests pin down when the engine starts, which protection level is stored, and how the app state
 * changes.
 */
using LordaNia.Common.Ipc.Models;
using LordaNia.Common.Network.Client;
using LordaNia.Service.Workflow;
using LordaNia.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;
using Soltenor.Core.Rules;
using Xunit;

namespace LordaNia.Tests.Service;

public sealed class RealCoreEngineTests
{
    private readonly FakeFirewallEngine _engine = new();
    private readonly FakeHost _host = new();
    private readonly RealCoreEngine _core;

    public RealCoreEngineTests()
    {
        // EnvConstants must be set for the whole process before the engine is built.
        TestEnv.EnsureInitialized();
        // FakeHost fills every store, selector, flusher and health slot. The network client points
        // at port 1 on loopback, where nothing listens.
        _core = new RealCoreEngine(
            _engine,
            new ControlPlaneBypassRules(["http://127.0.0.1:5080"], ["local"], [], NullLogger<ControlPlaneBypassRules>.Instance),
            _host, _host, _host, _host, _host,
            new ShieldNetworkClient(new HttpClient(), "http://127.0.0.1:1", NullLogger<ShieldNetworkClient>.Instance),
            _host, _host,
            NullLogger<RealCoreEngine>.Instance);
    }

    [Fact]
    public async Task Without_the_driver_protection_does_not_start_and_reports_missing_files()
    {
        // With no driver, start must fail before the firewall engine is ever started and before
        // protection is marked enabled.
        _engine.DriverInstalled = false;

        Assert.False(await _core.StartProtectionAsync(CancellationToken.None));

        Assert.IsType<AppState.NotProtectedDueToError.MissingServiceFiles>(_core.CurrentAppState);
        Assert.Equal(0, _engine.Starts);
        Assert.False(_host.Enabled);
    }

    [Fact]
    public async Task Start_applies_the_level_and_default_rules_and_flushes_the_cache()
    {
        // FakeHost's level defaults to Protected, so that is the one level expected to be applied.
        Assert.True(await _core.StartProtectionAsync(CancellationToken.None));

        Assert.IsType<AppState.ProtectedByApp>(_core.CurrentAppState);
        Assert.Equal([ProtectionLevel.Protected], _host.AppliedLevels);
        Assert.Equal(["127.0.0.1", "local"], Assert.Single(_engine.AppliedRules).Rules.Select(r => r.Pattern));
        Assert.True(_host.Enabled);
        Assert.Equal(1, _host.Flushes);
    }

    [Fact]
    public async Task A_hard_update_refuses_start_and_resumes_only_when_protection_is_enabled()
    {
        await _core.StartProtectionAsync(CancellationToken.None);
        // Suspending stops the running engine, and while suspended the engine refuses a user
        // start.
        await _core.SuspendForHardUpdateAsync(CancellationToken.None);

        Assert.False(_engine.IsRunning);
        Assert.False(await _core.StartProtectionAsync(CancellationToken.None));
        // The refused start must not reach the engine, so only the first start is counted.
        Assert.Equal(1, _engine.Starts);

        // Protection was enabled before the suspend, so resuming starts the engine again, making 2
        // starts.
        await _core.ResumeAfterHardUpdateAsync(CancellationToken.None);
        Assert.Equal(2, _engine.Starts);
        Assert.IsType<AppState.ProtectedByApp>(_core.CurrentAppState);

        // After an explicit stop the enabled flag is off, so suspend plus resume must not start
        // the engine (still 2). A later start is then accepted again.
        await _core.StopProtectionAsync(CancellationToken.None);
        await _core.SuspendForHardUpdateAsync(CancellationToken.None);
        await _core.ResumeAfterHardUpdateAsync(CancellationToken.None);
        Assert.Equal(2, _engine.Starts);
        Assert.True(await _core.StartProtectionAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Changing_the_level_while_running_restarts_the_engine_on_the_new_resolver()
    {
        await _core.StartProtectionAsync(CancellationToken.None);

        // The level change while running costs one stop and one extra start.
        await _core.ChangeProtectionLevelAsync(ProtectionLevel.Family, CancellationToken.None);

        Assert.Equal((1, 2), (_engine.Stops, _engine.Starts));
        Assert.Equal([ProtectionLevel.Protected, ProtectionLevel.Family], _host.AppliedLevels);
        Assert.Equal(ProtectionLevel.Family, _host.Level);
        Assert.Equal(ProtectionLevel.Family, _core.CurrentProtectionLevel);
        Assert.IsType<AppState.ProtectedByApp>(_core.CurrentAppState);

        // The next restart throws. The requested level is still stored and reported, as the
        // following assertion expects.
        _engine.FailStart = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => _core.ChangeProtectionLevelAsync(ProtectionLevel.Protected, CancellationToken.None));
        Assert.Equal((ProtectionLevel.Protected, ProtectionLevel.Protected), (_host.Level, _core.CurrentProtectionLevel));
    }

    [Fact]
    public async Task Changing_the_level_while_stopped_does_not_start_the_engine()
    {
        // While stopped, the level is only stored and reported, and the state stays NotProtected.
        await _core.ChangeProtectionLevelAsync(ProtectionLevel.Family, CancellationToken.None);

        Assert.Equal(0, _engine.Starts);
        Assert.Equal(ProtectionLevel.Family, _core.CurrentProtectionLevel);
        Assert.IsType<AppState.NotProtected>(_core.CurrentAppState);
    }
}
