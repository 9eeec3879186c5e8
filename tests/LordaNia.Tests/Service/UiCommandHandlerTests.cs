/*
 * Checks which success or error keys UiCommandHandler sends for each UI command, with an in-memory
 * transport and a fake core that either succeeds at every call or fails every one. Dispatch pushes
 * the command and then a ResyncUi, whose ProxyStateChanged reply marks where the command's own
 * replies end. The theory compares the described replies before that marker with the expected
 * keys.
 */
using System.Reactive.Linq;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;
using LordaNia.Service.Ipc;
using LordaNia.Service.Workflow;
using LordaNia.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LordaNia.Tests.Service;

public sealed class UiCommandHandlerTests
{
    /// <summary>A core whose every operation succeeds or, with Fail set, throws.</summary>
    private sealed class FakeCore : ICoreEngine, IStatisticsQuery, IAppVersionChecker
    {
        /// <summary>
        /// When Fail is set, every async call returns a faulted task, and SetHasAgreedToEula throws
        /// directly.
        /// </summary>
        public bool Fail { get; init; }
        /// <summary>
        /// These streams never emit, so the publisher sends nothing by itself. The only
        /// ProxyStateChanged comes from ResyncUi.
        /// </summary>
        public IObservable<AppState> AppState => Observable.Never<AppState>();
        public IObservable<ProtectionLevel> ProtectionLevel => Observable.Never<ProtectionLevel>();
        /// <summary>
        /// ResyncUi reads these current values to send its state and level.
        /// </summary>
        public AppState CurrentAppState => new AppState.NotProtected();
        public ProtectionLevel CurrentProtectionLevel => LordaNia.Common.Ipc.Models.ProtectionLevel.Protected;
        public bool HasAgreedToEula => true;

        private Task Run() => Fail ? Task.FromException(new InvalidOperationException("failed")) : Task.CompletedTask;
        public async Task<bool> StartProtectionAsync(CancellationToken ct) { await Run(); return true; }
        public Task StopProtectionAsync(CancellationToken ct) => Run();
        public Task KillProtectionAsync(CancellationToken ct) => Run();
        public Task SuspendForHardUpdateAsync(CancellationToken ct) => Run();
        public Task ResumeAfterHardUpdateAsync(CancellationToken ct) => Run();
        public Task ChangeProtectionLevelAsync(ProtectionLevel level, CancellationToken ct) => Run();
        /// <summary>
        /// A successful lookup echoes the URL as the result's domain, which Describe turns into
        /// "Lookup:x.test".
        /// </summary>
        public async Task<DomainLookupResult?> PerformDomainLookupAsync(string url, CancellationToken ct) { await Run(); return new(url, false, []); }
        public void SetHasAgreedToEula(bool agreed) { if (Fail) throw new InvalidOperationException("failed"); }
        public async Task<int> GetTotalRequestsCountAsync(CancellationToken ct = default) { await Run(); return 0; }
        public async Task<int> GetTotalBlockedCountAsync(CancellationToken ct = default) { await Run(); return 0; }
        public async Task<IReadOnlyList<BlockedDomainEntry>> GetRecentBlockedDomainsAsync(int limit, CancellationToken ct = default) { await Run(); return []; }
        public Task CheckAsync(CancellationToken ct) => Run();
    }

    /// <summary>Sends the command, then ResyncUi as a marker, and returns what the command alone caused.</summary>
    private static async Task<List<string>> Dispatch(ToCoreMessageDto command, bool fail)
    {
        // One fake serves as the core engine, the statistics query and the version checker that
        // the handler takes.
        var core = new FakeCore { Fail = fail };
        var transport = new FakeServiceTransport();
        using var publisher = new CoreEventPublisher(transport, core, NullLogger<CoreEventPublisher>.Instance);
        using var handler = new UiCommandHandler(transport, core, publisher, core, core, NullLogger<UiCommandHandler>.Instance);

        // The test relies on the handler taking commands in order, so all replies to the command
        // come before the marker.
        transport.Commands.OnNext(command);
        transport.Commands.OnNext(new ToCoreMessageDto.ResyncUi());
        // Polls every 20 ms for up to 200 tries, about 4 seconds, for the marker's
        // ProxyStateChanged.
        for (var i = 0; i < 200 && !transport.Sent.Any(m => m is FromCoreMessageDto.ProxyStateChanged); i++) await Task.Delay(20);

        // Replies after the marker and the marker itself are dropped. Only what the command caused
        // remains.
        return transport.Sent.TakeWhile(m => m is not FromCoreMessageDto.ProxyStateChanged).Select(Describe).ToList();
    }

    /// <summary>
    /// Success and error messages are reduced to their key, lookup responses to their domain or
    /// "null", and anything else to its type name.
    /// </summary>
    private static string Describe(FromCoreMessageDto message) => message switch
    {
        FromCoreMessageDto.SuccessMessage m => m.Key,
        FromCoreMessageDto.ErrorMessage m => m.Key,
        FromCoreMessageDto.DomainLookupResponse m => $"Lookup:{m.Result?.Domain ?? "null"}",
        _ => message.GetType().Name,
    };

    /// <summary>
    /// Automatic starts send no reply, whether they succeed or fail. Stop and Kill share
    /// Error_ProxyStop. A failed lookup sends a response with a null result and then its error key.
    /// </summary>
    public static TheoryData<ToCoreMessageDto, bool, string[]> Cases => new()
    {
        { new ToCoreMessageDto.StartProxy(), false, ["Success_ProxyStarted"] },
        { new ToCoreMessageDto.StartProxy(), true, ["Error_ProxyStart"] },
        { new ToCoreMessageDto.StartProxy(IsAutomatic: true), false, [] },
        { new ToCoreMessageDto.StartProxy(IsAutomatic: true), true, [] },
        { new ToCoreMessageDto.StopProxy(), true, ["Error_ProxyStop"] },
        { new ToCoreMessageDto.KillProxy(), true, ["Error_ProxyStop"] },
        { new ToCoreMessageDto.ChangeProtectionLevel(ProtectionLevel.Family), true, ["Error_CommandProcessing"] },
        { new ToCoreMessageDto.SetEulaAgreed(true), true, ["Error_CommandProcessing"] },
        { new ToCoreMessageDto.PerformDomainLookup("x.test"), false, ["Lookup:x.test"] },
        { new ToCoreMessageDto.PerformDomainLookup("x.test"), true, ["Lookup:null", "Error_DomainLookup"] },
        { new ToCoreMessageDto.GetStatistics(1, 20), true, ["Error_Statistics"] },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public async Task Commands_answer_with_their_success_or_error_key_and_automatic_starts_stay_silent(
        ToCoreMessageDto command, bool fail, string[] expected)
    {
        Assert.Equal(expected, await Dispatch(command, fail));
    }
}
