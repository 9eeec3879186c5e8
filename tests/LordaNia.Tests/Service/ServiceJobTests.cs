/*
 * Starts the built Core service as a separate process through ServiceHome and talks to it over its
 * named pipe with CoreClient, the same way the app does. Each test sends commands, waits for the
 * replies or state events, and then checks what the service persisted. It reads the options SQLite
 * database, the resolver TOML and the service logs. The statistics tests write request-log rows
 * into the statistics database before or after the service starts.
 */
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;
using LordaNia.Tests.Support;
using Microsoft.Data.Sqlite;
using Soltenor.Core.Storage.Sqlite;
using Xunit;
using Msg = LordaNia.Common.Ipc.Dtos.FromCoreMessageDto;

namespace LordaNia.Tests.Service;

/// <summary>The Core service's jobs, run as users run them: the built service as a process, the app's pipe client.</summary>
public sealed class ServiceJobTests
{
    /// <summary>
    /// Reads an option straight from the service's options database while the service still runs.
    /// </summary>
    private static string? Option(ServiceHome home, string key)
    {
        // With pooling off, the SQLite file handle is closed when the connection is disposed and
        // is not kept in a pool.
        using var connection = new SqliteConnection($"Data Source={home.OptionsDbPath};Pooling=False");
        connection.Open();
        return OptionsStore.ReadValue(connection, key);
    }

    private static async Task StartProtectionAsync(CoreClient client)
    {
        // The success reply can arrive before the state reaches ProtectedByApp, so the helper
        // waits for each one separately.
        await client.RequestAsync<Msg.SuccessMessage>(new ToCoreMessageDto.StartProxy(), m => m.Key == "Success_ProxyStarted");
        await client.WaitForAsync<Msg.ProxyStateChanged>(m => m.ProxyState == "ProtectedByApp");
    }

    [Fact]
    public async Task StartProxy_protects_applies_default_bypass_rules_and_persists_the_flag()
    {
        using var home = new ServiceHome();
        using var service = home.Start();
        await using var client = await CoreClient.ConnectAsync(home.PipeName);
        // The service sends the current state when a client connects. Waiting for it before taking
        // the skip keeps that initial state out of the checked sequence.
        await client.WaitForAsync<Msg.ProxyStateChanged>();
        var skip = client.Received.Count;

        await StartProtectionAsync(client);

        var states = client.States(skip);
        // Protection moves through Connecting before it ends in ProtectedByApp.
        Assert.Equal("Connecting", states[0]);
        Assert.Equal("ProtectedByApp", states[^1]);
        // The running service commits four default rules, two more than the in-process engine test
        // applies.
        Assert.Contains("Rule set committed: 4 rule(s) [127.0.0.1, local, lan, home.arpa]", home.ReadLogs());
        Assert.Equal("True", Option(home, "ProtectionEnabled"));
    }

    public static TheoryData<ToCoreMessageDto, string> StopCommands => new()
    {
        { new ToCoreMessageDto.StopProxy(), "Success_ProxyStopped" },
        { new ToCoreMessageDto.KillProxy(), "Success_ProxyKilled" },
    };

    [Theory]
    [MemberData(nameof(StopCommands))]
    public async Task StopProxy_and_KillProxy_leave_the_machine_unprotected_and_clear_the_flag(ToCoreMessageDto command, string successKey)
    {
        using var home = new ServiceHome();
        using var service = home.Start();
        await using var client = await CoreClient.ConnectAsync(home.PipeName);
        await StartProtectionAsync(client);
        // Skipping what was received so far stops the NotProtected state sent at connect from
        // satisfying the wait below.
        var skip = client.Received.Count;

        await client.RequestAsync<Msg.SuccessMessage>(command, m => m.Key == successKey);

        await client.WaitForAsync<Msg.ProxyStateChanged>(m => m.ProxyState == "NotProtected", skip);
        Assert.Equal("False", Option(home, "ProtectionEnabled"));
    }

    [Fact]
    public async Task ChangeProtectionLevel_switches_the_resolver_and_persists_the_level()
    {
        using var home = new ServiceHome();
        using var service = home.Start();
        await using var client = await CoreClient.ConnectAsync(home.PipeName);

        await client.RequestAsync<Msg.ProtectionLevelChanged>(
            new ToCoreMessageDto.ChangeProtectionLevel(ProtectionLevel.Family), m => m.Level == ProtectionLevel.Family);
        await client.WaitForAsync<Msg.SuccessMessage>(m => m.Key == "Success_ProtectionLevelChanged");

        // A level change rewrites the resolver TOML in the install directory to name the Family
        // resolver.
        Assert.Contains("server_names = [\"soltenor-family\"]", File.ReadAllText(home.TomlPath));
        Assert.Equal("Family", Option(home, "ProtectionLevel"));
    }

    [Fact]
    public async Task SetEulaAgreed_records_the_agreement()
    {
        using var home = new ServiceHome();
        using var service = home.Start();
        await using var client = await CoreClient.ConnectAsync(home.PipeName);

        await client.RequestAsync<Msg.SuccessMessage>(new ToCoreMessageDto.SetEulaAgreed(true), m => m.Key == "Success_EulaAgreed");

        Assert.Equal("True", Option(home, "HasAgreedToEULA"));
    }

    [Fact]
    public async Task A_connecting_client_and_ResyncUi_get_the_current_state_and_level()
    {
        using var home = new ServiceHome();
        using var service = home.Start();
        await using var client = await CoreClient.ConnectAsync(home.PipeName);

        // A new connection first gets the current state and then the level, which is Off on a
        // fresh install.
        Assert.Equal("NotProtected", (await client.WaitForAsync<Msg.ProxyStateChanged>()).ProxyState);
        Assert.Equal(ProtectionLevel.Off, (await client.WaitForAsync<Msg.ProtectionLevelChanged>()).Level);

        // Messages are counted before ResyncUi, so only the state and level it re-sends are
        // matched.
        var skip = client.Received.Count;
        await client.SendAsync(new ToCoreMessageDto.ResyncUi());
        Assert.Equal("NotProtected", (await client.WaitForAsync<Msg.ProxyStateChanged>(skip: skip)).ProxyState);
        Assert.Equal(ProtectionLevel.Off, (await client.WaitForAsync<Msg.ProtectionLevelChanged>(skip: skip)).Level);
    }

    [Fact]
    public async Task GetStatistics_answers_totals_and_one_page_of_blocked_domains_clamped_to_the_last_page()
    {
        using var home = new ServiceHome();
        // These rows are written before the service starts, so they count only toward totals and
        // pages.
        var log = new RequestLog(home.StatisticsDbPath);
        var t0 = DateTime.Today.AddHours(-1);
        log.Add("ok.example.", t0);
        log.Add("malware.test.", t0.AddMinutes(10), RequestLog.Ede(15, "SOLTENOR Canadian Shield - Malware Blocked"));
        // This row is 10 seconds after the one before it for the same domain, so both collapse
        // into one logical event.
        log.Add("malware.test.", t0.AddMinutes(10).AddSeconds(10), RequestLog.Ede(15, "SOLTENOR Canadian Shield - Malware Blocked"));
        log.Add("phishing.test.", t0.AddMinutes(20), RequestLog.Ede(17, "SOLTENOR Canadian Shield - Phishing Blocked"));
        log.Add("adult.test.", t0.AddMinutes(30), RequestLog.Ede(4, "SOLTENOR Canadian Shield - Adult Content Blocked"));
        using var service = home.Start();
        await using var client = await CoreClient.ConnectAsync(home.PipeName);

        var first = await client.RequestAsync<Msg.StatisticsResponse>(new ToCoreMessageDto.GetStatistics(1, 2));
        // Page 99 lies past the end and is expected to come back as the last page.
        var beyond = await client.RequestAsync<Msg.StatisticsResponse>(new ToCoreMessageDto.GetStatistics(99, 2));

        // Five rows less the collapsed malware pair give 4 scanned and 3 blocked. With 2 per page,
        // the three blocked domains need 2 pages.
        Assert.Equal((4, 3, 1, 2), (first.Snapshot.ScannedTotal, first.Snapshot.BlockedTotal, first.Snapshot.Page, first.Snapshot.TotalPages));
        // Blocks come newest first, so the adult (30 min) and phishing (20 min) blocks fill page
        // 1. Trailing dots are removed.
        Assert.Equal(["adult.test", "phishing.test"], first.Snapshot.Blocks.Select(b => b.Domain));
        Assert.Equal("soltenor-protect-adult", first.Snapshot.Blocks[0].Category);
        Assert.Equal(2, beyond.Snapshot.Page);
        // The clamped last page holds only malware.test, counted as one event.
        var malware = Assert.Single(beyond.Snapshot.Blocks);
        Assert.Equal(("malware.test", 1), (malware.Domain, malware.Count));
    }

    [Fact]
    public async Task New_request_log_rows_raise_StatsChanged_and_DomainBlocked()
    {
        using var home = new ServiceHome();
        var log = new RequestLog(home.StatisticsDbPath);
        // A block written an hour before the service starts must not raise DomainBlocked later.
        log.Add("old-block.test.", DateTime.Now.AddHours(-1), RequestLog.Ede(15));
        using var service = home.Start();
        await using var client = await CoreClient.ConnectAsync(home.PipeName);

        // These two rows are added while the client is connected. The service must notice them on
        // its own, without any command.
        log.Add("fresh.example.", DateTime.Now);
        log.Add("botnet.test.", DateTime.Now, RequestLog.Ede(17, "SOLTENOR Canadian Shield - Botnet Blocked"));

        await client.WaitForAsync<Msg.StatsChanged>();
        var blocked = await client.WaitForAsync<Msg.DomainBlocked>();
        Assert.Equal("botnet.test", blocked.Domain);
        // Neither the older block nor the unblocked fresh.example row may produce a DomainBlocked
        // message.
        Assert.DoesNotContain(client.Received.OfType<Msg.DomainBlocked>(), m => m.Domain != "botnet.test");
    }

    [Fact]
    public async Task Protection_that_was_on_starts_again_after_a_restart()
    {
        using var home = new ServiceHome();
        // Disposing the first process kills it after protection has been started and persisted as
        // enabled.
        using (var first = home.Start())
        {
            await using var client = await CoreClient.ConnectAsync(home.PipeName);
            await StartProtectionAsync(client);
        }

        using var second = home.Start();
        await using var again = await CoreClient.ConnectAsync(home.PipeName);
        await again.WaitForAsync<Msg.ProxyStateChanged>(m => m.ProxyState == "ProtectedByApp");
        // The restarted service turns protection back on by itself, without any command, and sends
        // no success message for it.
        Assert.DoesNotContain(again.Received, m => m is Msg.SuccessMessage);
    }
}
