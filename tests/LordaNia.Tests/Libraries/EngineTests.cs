/*
 * Drives the DNS firewall engine and its filter bridge inside a temporary directory. The engine is
 * started, fed rule sets and stopped while its status stream and the bridge's log lines are
 * recorded. Failed starts must end Faulted with nothing running. The resolver configuration store
 * must keep listen_addresses when it rewrites server_names.
 */
using LordaNia.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;
using Soltenor.Core.Ipc.Models;
using Soltenor.Core.ResolverHost.Engine;
using Soltenor.Core.ResolverHost.Toml;
using Soltenor.Core.Rules.Models;
using Xunit;

namespace LordaNia.Tests.Libraries;

public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lordania-engine-").FullName;
    private string TomlPath => Path.Combine(_dir, "dnscrypt-proxy.toml");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// These are two valid rules, and the committed-set log line asserted below lists their
    /// patterns in this order.
    /// </summary>
    private static RulesFile TwoRules => new(1, [
        new Rule("api.example", RuleMatch.Subdomain, RuleAction.Bypass, Source: "control-plane"),
        new Rule("ads.example", RuleMatch.Exact, RuleAction.Block)]);

    [Fact]
    public async Task Engine_starts_through_the_bridge_applies_rules_and_stops()
    {
        File.WriteAllText(TomlPath, "server_names = [\"soltenor-protected\"]\n");
        var bridgeLog = new ListLogger<DnsFilterBridge>();
        using var engine = new DnsFirewallEngine(new DnsFilterBridge(bridgeLog, _dir, "LordaNiaFilterOTE", @"\\.\LordaNiaFilterOTE"), TomlPath, _dir);
        var statuses = new List<EngineStatus>();
        // The expected sequence starts with Uninitialized, so the tracker hands a new subscriber
        // its current status right away.
        using var _ = engine.StatusTracker.Subscribe(statuses.Add);

        await engine.StartAsync(CancellationToken.None);
        Assert.True(engine.IsRunning && engine.IsEngineActive() && engine.IsResolverReady());
        Assert.True(engine.ApplyRules(TwoRules));
        // A rule with an empty pattern makes ApplyRules return false, and the bridge logs the
        // AddRule rejection checked below.
        Assert.False(engine.ApplyRules(new RulesFile(2, [new Rule("", RuleMatch.Exact, RuleAction.Block)])));
        await engine.StopAsync();

        Assert.Equal([EngineStatus.Uninitialized, EngineStatus.Starting, EngineStatus.Running, EngineStatus.Stopped], statuses);
        Assert.Contains("Information: Rule set committed: 2 rule(s) [api.example, ads.example].", bridgeLog.Lines);
        Assert.Contains(bridgeLog.Lines, l => l.StartsWith("Error: AddRule rejected"));
        Assert.False(engine.IsRunning || engine.IsEngineActive() || engine.IsResolverReady());
    }

    [Theory]
    [InlineData(false, "LordaNiaFilterOTE")] // resolver configuration missing: InitResolver fails
    [InlineData(true, "")]                   // no driver: Start fails
    public async Task A_failed_start_ends_Faulted_and_leaves_nothing_running(bool writeToml, string driverServiceName)
    {
        if (writeToml) File.WriteAllText(TomlPath, "server_names = []\n");
        using var engine = new DnsFirewallEngine(
            new DnsFilterBridge(NullLogger<DnsFilterBridge>.Instance, _dir, driverServiceName, @"\\.\LordaNiaFilterOTE"), TomlPath, _dir);
        // This keeps only the last status published; after the failed start it must be Faulted,
        // not Starting.
        EngineStatus last = EngineStatus.Uninitialized;
        using var _ = engine.StatusTracker.Subscribe(s => last = s);

        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.StartAsync(CancellationToken.None));

        Assert.Equal(EngineStatus.Faulted, last);
        Assert.False(engine.IsRunning || engine.IsResolverReady());
    }

    [Fact]
    public void ResolverConfigurationStore_round_trips_server_names_and_keeps_other_keys()
    {
        // The assertions below check listen_addresses as the key that must survive the save next
        // to the rewritten server_names.
        File.WriteAllText(TomlPath, "server_names = [\"soltenor-protected\"]\nlisten_addresses = [\"127.0.0.1:53\"]\nunknown_key = 1\n");
        var store = new ResolverConfigurationStore(NullLogger<ResolverConfigurationStore>.Instance, TomlPath);

        var config = store.Load();
        config.server_names = ["soltenor-family"];
        store.Save(config);
        var reloaded = store.Load();

        Assert.Equal(["soltenor-family"], reloaded.server_names);
        Assert.Equal(["127.0.0.1:53"], reloaded.listen_addresses);
    }
}
