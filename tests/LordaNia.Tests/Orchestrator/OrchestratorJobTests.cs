/*
 * Runs the built service in its own data directory against a test orchestrator and talks to it
 * through a pipe client. Domain lookups, protection level changes and app version checks are sent
 * as messages and matched to their replies. Device registration is observed through the service's
 * log and the stored registration file, then confirmed with direct check-ins against the
 * orchestrator. Each service start is disposed before its effects on disk are read.
 */
using LordaNia.Common.Crypto;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;
using LordaNia.Common.Network;
using LordaNia.Common.Network.Client;
using LordaNia.Common.Network.Registration;
using LordaNia.Service.Storage.Registration;
using LordaNia.Service.Workflow.Registration;
using LordaNia.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Msg = LordaNia.Common.Ipc.Dtos.FromCoreMessageDto;

namespace LordaNia.Tests.Orchestrator;

/// <summary>The jobs that go through the maker's API: the built service against the Orchestrator stand-in.</summary>
public sealed class OrchestratorJobTests
{
    /// <summary>
    /// The reply is matched by the request's Id, so a reply to another request cannot satisfy the
    /// wait. A null Result means the lookup had no answer.
    /// </summary>
    private static async Task<DomainLookupResult?> LookupAsync(CoreClient client, string url)
    {
        var request = new ToCoreMessageDto.PerformDomainLookup(url);
        return (await client.RequestAsync<Msg.DomainLookupResponse>(request, m => m.RequestId == request.Id)).Result;
    }

    /// <summary>
    /// Completes only when the service confirms the change with the Success_ProtectionLevelChanged
    /// key.
    /// </summary>
    private static async Task SetLevelAsync(CoreClient client, ProtectionLevel level) =>
        await client.RequestAsync<Msg.SuccessMessage>(new ToCoreMessageDto.ChangeProtectionLevel(level), m => m.Key == "Success_ProtectionLevelChanged");

    [Fact]
    public async Task Domain_lookup_answers_from_the_block_list_at_the_current_level()
    {
        using var orchestrator = new Support.Orchestrator();
        using var home = new ServiceHome();
        using var service = home.Start(orchestrator.ApiLink);
        await using var client = await CoreClient.ConnectAsync(home.PipeName);
        await SetLevelAsync(client, ProtectionLevel.Protected);

        var listed = await LookupAsync(client, "malware.test");
        // A full URL with extra subdomains, a path and a query must still match the phishing.test
        // listing and carry its category.
        var subdomainUrl = await LookupAsync(client, "https://login.www.phishing.test/account?x=1");
        var unlisted = await LookupAsync(client, "example.org");
        // adult.test is blocked at Family but not at Protected, so the same lookup changes result
        // after the level switch.
        var adultProtected = await LookupAsync(client, "adult.test");
        await SetLevelAsync(client, ProtectionLevel.Family);
        var adultFamily = await LookupAsync(client, "adult.test");

        Assert.Equal(("malware.test", true), (listed!.Domain, listed.IsBlocked));
        Assert.Equal(["soltenor-protect-malware"], listed.Categories);
        Assert.True(subdomainUrl!.IsBlocked);
        Assert.Equal(["soltenor-protect-phishing"], subdomainUrl.Categories);
        Assert.Equal((false, 0), (unlisted!.IsBlocked, unlisted.Categories.Count));
        Assert.False(adultProtected!.IsBlocked);
        Assert.True(adultFamily!.IsBlocked);
    }

    [Fact]
    public async Task Domain_lookup_with_the_API_down_answers_null_then_an_error()
    {
        using var home = new ServiceHome();
        // The service is started without an API link, so the lookup cannot reach any orchestrator.
        using var service = home.Start();
        await using var client = await CoreClient.ConnectAsync(home.PipeName);
        // Messages already received are skipped, so only the error caused by this lookup satisfies
        // the wait.
        var skip = client.Received.Count;

        Assert.Null(await LookupAsync(client, "malware.test"));
        await client.WaitForAsync<Msg.ErrorMessage>(m => m.Key == "Error_DomainLookup", skip);
    }

    [Fact]
    public async Task App_version_check_reports_each_state_and_a_hard_update_holds_protection_until_cleared()
    {
        using var orchestrator = new Support.Orchestrator(supported: "\"1.4.1\", \"1.4.2\"", recommended: "\"1.4.2\"");
        using var home = new ServiceHome();
        using var service = home.Start(orchestrator.ApiLink);
        await using var client = await CoreClient.ConnectAsync(home.PipeName);
        Task<Msg.AppVersionChecked> Check() => client.RequestAsync<Msg.AppVersionChecked>(new ToCoreMessageDto.CheckAppVersion());

        // The service's version is supported and is the only recommended one, so the state is
        // UpToDate with no recommended version.
        var upToDate = await Check();
        Assert.Equal(("UpToDate", null), (upToDate.State, upToDate.RecommendedVersion));
        await client.RequestAsync<Msg.SuccessMessage>(new ToCoreMessageDto.StartProxy(), m => m.Key == "Success_ProxyStarted");

        // The service's version is still supported, but 1.4.9 and 1.5.0 are recommended, so the
        // check reports SoftUpdate and names 1.5.0.
        orchestrator.SetVersions(supported: "\"1.4.2\", \"1.5.0\"", recommended: "\"1.4.9\", \"1.5.0\"");
        var soft = await Check();
        Assert.Equal(("SoftUpdate", "1.5.0"), (soft.State, soft.RecommendedVersion));

        // With only 1.5.0 supported, the service's version drops out. The check reports
        // HardUpdate, and protection falls to NotProtected.
        orchestrator.SetVersions(supported: "\"1.5.0\"", recommended: "\"1.5.0\"");
        var skip = client.Received.Count;
        Assert.Equal("HardUpdate", (await Check()).State);
        await client.WaitForAsync<Msg.ProxyStateChanged>(m => m.ProxyState == "NotProtected", skip);
        skip = client.Received.Count;
        // StartProxy is sent without waiting, and ResyncUi then forces a state message. Seeing
        // only NotProtected and no success message shows the start was refused during the hold.
        await client.SendAsync(new ToCoreMessageDto.StartProxy());
        await client.RequestAsync<Msg.ProxyStateChanged>(new ToCoreMessageDto.ResyncUi());
        Assert.Equal(["NotProtected"], client.States(skip));
        Assert.Empty(client.Received.Skip(skip).OfType<Msg.SuccessMessage>());

        // Once the service's version is supported again the hold clears, and protection returns as
        // ProtectedByApp without another StartProxy.
        orchestrator.SetVersions(supported: "\"1.4.2\"", recommended: "\"1.4.2\"");
        skip = client.Received.Count;
        Assert.Equal("UpToDate", (await Check()).State);
        await client.WaitForAsync<Msg.ProxyStateChanged>(m => m.ProxyState == "ProtectedByApp", skip);
    }

    /// <summary>
    /// Opens the saved registration through a FileRegistrationStore on the service's data
    /// directory.
    /// </summary>
    private static RegistrationRecord? Record(ServiceHome home) =>
        new FileRegistrationStore(home.DataDir, new DpapiSecretProtector(), NullLogger<FileRegistrationStore>.Instance).Load();

    /// <summary>
    /// Starts the service and polls its log up to 300 times at 100 ms (30 seconds) for one more
    /// occurrence of the line. It then stops the service by disposing it, and only after that reads
    /// the saved registration.
    /// </summary>
    private static async Task<RegistrationRecord> StartAndSyncAsync(ServiceHome home, Support.Orchestrator orchestrator, string logLine)
    {
        var before = CountOf(home.ReadLogs(), logLine);
        using (home.Start(orchestrator.ApiLink))
        {
            for (var i = 0; i < 300 && CountOf(home.ReadLogs(), logLine) == before; i++) await Task.Delay(100);
        }
        Assert.True(CountOf(home.ReadLogs(), logLine) > before, $"'{logLine}' was not logged:\n{home.ReadLogs()}");
        return Record(home)!;
    }

    // The use case's own log lines: "Device <id> registered." / "Device <id> checked in and updated."
    private static int CountOf(string text, string ending) =>
        System.Text.RegularExpressions.Regex.Matches(text, @"RegisterDeviceUseCase: Device \S+ " + System.Text.RegularExpressions.Regex.Escape(ending)).Count;

    /// <summary>
    /// Checks in directly with the record's device id and secret as Basic credentials, without
    /// going through the service.
    /// </summary>
    private static Task<DeviceCheckInResult> CheckInAsync(Support.Orchestrator orchestrator, RegistrationRecord record) =>
        new ShieldNetworkClient(new HttpClient(), orchestrator.ApiLink, NullLogger<ShieldNetworkClient>.Instance)
            .CheckInAsync(new BasicAuthCredentials(record.DeviceId, record.Secret));

    [Fact]
    public async Task The_device_registers_at_first_start_updates_later_and_registers_again_when_forgotten()
    {
        using var home = new ServiceHome();
        RegistrationRecord first, second;
        using (var orchestrator = new Support.Orchestrator())
        {
            first = await StartAndSyncAsync(home, orchestrator, "registered.");
            Assert.Equal(DeviceCheckInResult.Ok, await CheckInAsync(orchestrator, first));
            // The file must not start with '{' and must not contain the secret as UTF-8 text, so
            // the record is not kept as plain JSON.
            var file = File.ReadAllBytes(Path.Combine(home.DataDir, "registration.dat"));
            Assert.NotEqual((byte)'{', file[0]);
            Assert.DoesNotContain(first.Secret, System.Text.Encoding.UTF8.GetString(file));

            // The second start finds the saved record and checks in with it. The id and secret
            // stay the same, and the check-in time moves forward.
            second = await StartAndSyncAsync(home, orchestrator, "checked in and updated.");
            Assert.Equal((first.DeviceId, first.Secret), (second.DeviceId, second.Secret));
            Assert.True(second.LastCheckInAt > first.LastCheckInAt);
        }

        // A new orchestrator knows no devices, so the old credentials give NotProvisioned, and the
        // next start must register again with a new secret.
        using var restarted = new Support.Orchestrator();
        Assert.Equal(DeviceCheckInResult.NotProvisioned, await CheckInAsync(restarted, second));
        var third = await StartAndSyncAsync(home, restarted, "registered.");
        Assert.NotEqual(second.Secret, third.Secret);
        Assert.Equal(DeviceCheckInResult.Ok, await CheckInAsync(restarted, third));
    }

    [Fact]
    public async Task Deregistration_removes_the_device_on_both_sides()
    {
        using var home = new ServiceHome();
        using var orchestrator = new Support.Orchestrator();
        var record = await StartAndSyncAsync(home, orchestrator, "registered.");
        var network = new ShieldNetworkClient(new HttpClient(), orchestrator.ApiLink, NullLogger<ShieldNetworkClient>.Instance);
        var store = new FileRegistrationStore(home.DataDir, new DpapiSecretProtector(), NullLogger<FileRegistrationStore>.Instance);
        // The use case is assembled by hand on the same data directory and orchestrator, so it
        // acts on the device the service registered.
        var useCase = new RegisterDeviceUseCase(
            new DeviceRegistrationRepository(network, new ServerPublicKeyParser(), new RsaOaepEncryptor(), new JwtBuilder(new RsaSigner()),
                NullLogger<DeviceRegistrationRepository>.Instance),
            store, new DeviceInfoProvider("1.4.2", NullLogger<DeviceInfoProvider>.Instance), new RsaKeyPairFactory(), network,
            TimeProvider.System, NullLogger<RegisterDeviceUseCase>.Instance);

        await useCase.DeregisterAsync();

        Assert.Null(store.Load());
        Assert.False(File.Exists(Path.Combine(home.DataDir, "registration.dat")));
        // The orchestrator has dropped the device too, so the old credentials now give
        // NotProvisioned.
        Assert.Equal(DeviceCheckInResult.NotProvisioned, await CheckInAsync(orchestrator, record));
    }
}
