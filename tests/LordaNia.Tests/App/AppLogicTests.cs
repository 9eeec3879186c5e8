/*
 * Tests the app's client objects over a named pipe against a service started through ServiceHome:
 * ClientIpcTransport carries the messages, CoreEventStream turns them into observables, and
 * UiCommandSender sends commands. Each test builds its own ServiceHome and AppSide, drives a view
 * model or sender, and checks what comes back or what the service wrote to disk. Tests that need
 * the remote API also start a Support.Orchestrator and pass its ApiLink to Start. All observable
 * waits go through Next, so a missing event fails the test after Wait instead of hanging it.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using H.Pipes;
using LordaNia.App.Common;
using LordaNia.App.Common.Ipc;
using LordaNia.App.Features.DomainLookup;
using LordaNia.App.Features.Home;
using LordaNia.Common.Ipc.Client;
using LordaNia.Common.Ipc.Models;
using LordaNia.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LordaNia.Tests.App;

/// <summary>The app's plain logic joined as App.BuildServices joins it, against the running service.</summary>
public sealed class AppLogicTests
{
    /// <summary>
    /// This is the upper bound for each awaited value. Rx's Timeout fails the awaiting task with a
    /// TimeoutException once it passes.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    private sealed class AppSide : IAsyncDisposable
    {
        public AppSide(string pipeName)
        {
            Transport = new ClientIpcTransport(new PipeClient<string>(pipeName, "."), NullLogger<ClientIpcTransport>.Instance);
            Events = new CoreEventStream(Transport);
            Commands = new UiCommandSender(Transport);
            // ConnectAsync is started without being awaited, so the constructor returns at once
            // whether or not a service is listening. Tests learn that the link is up only through
            // the event stream.
            _ = Transport.ConnectAsync();
        }

        public ClientIpcTransport Transport { get; }
        public CoreEventStream Events { get; }
        public UiCommandSender Commands { get; }

        /// <summary>
        /// The two objects built on the transport are disposed before the transport they use.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Commands.Dispose();
            Events.Dispose();
            await Transport.DisposeAsync();
        }
    }

    /// <summary>
    /// ToTask subscribes as soon as Next is called. The tests therefore create this task before the
    /// action that should cause the value, so a value raised during that action is not missed.
    /// </summary>
    private static Task<T> Next<T>(IObservable<T> source, Func<T, bool> predicate) =>
        source.Where(predicate).FirstAsync().Timeout(Wait).ToTask();

    [Fact]
    public async Task Home_toggle_turns_protection_on_then_off()
    {
        using var home = new ServiceHome();
        using var service = home.Start();
        await using var app = new AppSide(home.PipeName);
        var viewModel = new HomeViewModel(app.Commands, app.Events);
        // The first NotProtected state from the service shows that the link is up before the
        // toggle is sent.
        await Next(app.Events.AppState, s => s is AppState.NotProtected);

        var connected = Next(viewModel.ConnectionStatus, s => s == HomeConnectionStatus.Connected);
        await viewModel.ToggleProtectionAsync();
        await connected;

        var off = Next(viewModel.ConnectionStatus, s => s == HomeConnectionStatus.NotConnected);
        await viewModel.ToggleProtectionAsync();
        await off;
    }

    [Fact]
    public async Task Home_level_picker_changes_the_service_level()
    {
        using var home = new ServiceHome();
        // The service is not declared with using here. The block below can then stop it partway
        // through the test while app and viewModel stay alive for the failure check.
        var service = home.Start();
        await using var app = new AppSide(home.PipeName);
        var viewModel = new HomeViewModel(app.Commands, app.Events);
        using (service)
        {
            await Next(viewModel.ProtectionLevel, l => l == ProtectionLevel.Off);

            await viewModel.ChangeProtectionLevelAsync(ProtectionLevel.Family);

            await Next(viewModel.ProtectionLevel, l => l == ProtectionLevel.Family);
            // The level change is checked in the resolver TOML that the service wrote, not only in
            // the view model.
            Assert.Contains("soltenor-family", File.ReadAllText(home.TomlPath));
        }

        // With the service gone the change cannot be sent, and the user is told.
        var error = Next(app.Events.ErrorMessageKey, _ => true);
        // No service is listening now, so this command cannot be delivered. The error key is
        // expected on the event stream, not as an exception from the call.
        await viewModel.ChangeProtectionLevelAsync(ProtectionLevel.Protected);
        Assert.Equal(MessageKeys.ErrorCommandProcessing, await error);
    }

    [Fact]
    public async Task Domain_lookup_validates_the_field_then_answers_from_the_service()
    {
        using var orchestrator = new Support.Orchestrator();
        using var home = new ServiceHome();
        using var service = home.Start(orchestrator.ApiLink);
        await using var app = new AppSide(home.PipeName);
        var viewModel = new DomainLookupViewModel(app.Commands);

        Assert.Equal("VALIDATION_FIELD_SHOULD_NOT_BE_EMPTY", viewModel.ValidateUrl("   ").ErrorKey);
        Assert.Equal("VALIDATION_INVALID_URL", viewModel.ValidateUrl("bad domain.test").ErrorKey);
        Assert.Equal("VALIDATION_INVALID_URL", viewModel.ValidateUrl("localhost").ErrorKey);
        Assert.True(viewModel.ValidateUrl("https://www.botnet.test/x").IsValid);

        // The surrounding spaces are dropped: the result below names the bare domain.
        var result = await viewModel.LookupAsync("  botnet.test ");

        Assert.Equal(("botnet.test", true), (result.Domain, result.IsBlocked));
        Assert.Equal(["soltenor-protect-botnet"], result.Categories);
    }

    [Fact]
    public async Task Statistics_request_answers_with_the_page()
    {
        using var home = new ServiceHome();
        var log = new RequestLog(home.StatisticsDbPath);
        var t0 = DateTime.Today.AddHours(-2);
        // DateTime.Today.AddHours(-2) is 22:00 the day before. The three blocked entries fall at
        // 22:00, 22:05 and 22:10, and they are written before the service starts, so they are
        // already in the database it opens.
        for (var i = 0; i < 3; i++) log.Add($"blocked{i}.test.", t0.AddMinutes(i * 5), RequestLog.Ede(15));
        using var service = home.Start();
        await using var app = new AppSide(home.PipeName);

        // Three blocked entries at two per page give two pages. Page 2 holds only the third entry,
        // and that entry is blocked0.test, the oldest one, which shows that pages list the newest
        // entries first.
        var page = await app.Commands.GetStatisticsAsync(2, 2);

        Assert.Equal((3, 3, 2, 2), (page.ScannedTotal, page.BlockedTotal, page.Page, page.TotalPages));
        Assert.Equal("blocked0.test", Assert.Single(page.Blocks).Domain);
    }

    [Fact]
    public async Task Event_stream_maps_the_version_verdict_and_replays_the_current_state()
    {
        // The version lists are passed as JSON array fragments. The verdict expected below is a
        // SoftUpdate toward the recommended 1.5.0.
        using var orchestrator = new Support.Orchestrator(supported: "\"1.4.2\", \"1.5.0\"", recommended: "\"1.5.0\"");
        using var home = new ServiceHome();
        using var service = home.Start(orchestrator.ApiLink);
        await using var app = new AppSide(home.PipeName);
        await Next(app.Events.AppState, s => s is AppState.NotProtected);

        new AppVersionCheckTrigger(app.Commands).Trigger();
        var version = await Next(app.Events.AppVersion, _ => true);

        Assert.Equal(new AppVersionInfo(AppUpdateKind.SoftUpdate, "1.5.0"), version);
        // AppState is read again with a fresh subscription after the version event, and it must
        // still give NotProtected. The stream therefore replays its latest state to new
        // subscribers.
        Assert.IsType<AppState.NotProtected>(await app.Events.AppState.FirstAsync().Timeout(Wait));
    }

    [Fact]
    public async Task With_the_service_down_home_shows_it_unreachable()
    {
        // A random pipe name that no service listens on, so the client can never connect.
        await using var app = new AppSide("lordania-nobody-" + Guid.NewGuid().ToString("N")[..8]);
        var viewModel = new HomeViewModel(app.Commands, app.Events);

        await Next(viewModel.ConnectionStatus, s => s == HomeConnectionStatus.ServiceUnreachable);
        // IsConnectedNow is read directly as the current link state, not waited for as an event.
        Assert.False(app.Events.IsConnectedNow);
    }
}
