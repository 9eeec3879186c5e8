/*
 * Receives UI commands from the IPC transport one at a time. Each command goes to the core engine,
 * the state publisher, the version checker or the statistics query. Replies go back over the same
 * transport as a success message, an error message, or a response that carries the request Id. The
 * constructor subscribes to the incoming stream, and Dispose ends that subscription. Errors are
 * handled at three levels: lookup and statistics catch their own, a per-command catch maps the
 * command to an error key, and an outer catch only logs.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Models;
using LordaNia.Common.Ipc.Service;
using LordaNia.Service.Workflow;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Ipc;

/// <summary>
/// Terminates the UI -> Service command stream, dispatching each command to
/// the Core engine / statistics / update services and sending the appropriate
/// response back via the transport.
/// </summary>
public sealed class UiCommandHandler : IUiCommandHandler, IDisposable
{
    private readonly IServiceIpcTransport _transport;
    private readonly ICoreEngine _engine;
    private readonly ICoreEventPublisher _publisher;
    private readonly IStatisticsQuery _statistics;
    private readonly IAppVersionChecker _appVersionChecker;
    private readonly ILogger<UiCommandHandler> _logger;
    /// <summary>
    /// Holds the incoming-command subscription so Dispose can end it; after disposal no further
    /// commands are handled.
    /// </summary>
    private readonly CompositeDisposable _disposables = [];

    public UiCommandHandler(
        IServiceIpcTransport transport,
        ICoreEngine engine,
        ICoreEventPublisher publisher,
        IStatisticsQuery statistics,
        IAppVersionChecker appVersionChecker,
        ILogger<UiCommandHandler> logger)
    {
        _transport = transport;
        _engine = engine;
        _publisher = publisher;
        _statistics = statistics;
        _appVersionChecker = appVersionChecker;
        _logger = logger;

        // Per-command async can overlap, so concatenate the async units rather than
        // subscribing to an async callback.
        _disposables.Add(_transport.IncomingCommands
            .Select(cmd => Observable.FromAsync(() => SafeHandleAsync(cmd)))
            .Concat()
            .Subscribe());
    }

    public void Dispose() => _disposables.Dispose();

    /// <summary>
    /// Concat runs each command's task to completion before starting the next. An exception
    /// escaping here would end the subscription and stop every later command, so anything
    /// HandleAsync throws, including a failed error send, is only logged.
    /// </summary>
    private async Task SafeHandleAsync(ToCoreMessageDto command)
    {
        try
        {
            await HandleAsync(command);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error dispatching command: {Command}", command.GetType().Name);
        }
    }

    private async Task HandleAsync(ToCoreMessageDto command)
    {
        // Heartbeats are dropped before logging and get no reply.
        if (command is ToCoreMessageDto.Heartbeat) return;
        _logger.LogInformation("Command received: {Command} (Id={Id})", command.GetType().Name, command.Id);

        try
        {
            switch (command)
            {
                case ToCoreMessageDto.StartProxy start:
                    // Only a manual Start is acknowledged with a success message;
                    // an automatic Start stays silent.
                    var started = await _engine.StartProtectionAsync(CancellationToken.None);
                    // A false result sends nothing, even for a manual start, and raises no error.
                    if (started && !start.IsAutomatic)
                        await SendSuccessAsync(MessageKeys.SuccessProxyStarted);
                    break;

                case ToCoreMessageDto.StopProxy:
                    await _engine.StopProtectionAsync(CancellationToken.None);
                    await SendSuccessAsync(MessageKeys.SuccessProxyStopped);
                    break;

                case ToCoreMessageDto.KillProxy:
                    await _engine.KillProtectionAsync(CancellationToken.None);
                    await SendSuccessAsync(MessageKeys.SuccessProxyKilled);
                    break;

                case ToCoreMessageDto.SetEulaAgreed eula:
                    _engine.SetHasAgreedToEula(eula.Agreed);
                    await SendSuccessAsync(MessageKeys.SuccessEulaAgreed);
                    break;

                case ToCoreMessageDto.ChangeProtectionLevel changeLevel:
                    await _engine.ChangeProtectionLevelAsync(changeLevel.Level, CancellationToken.None);
                    await SendSuccessAsync(MessageKeys.SuccessProtectionLevelChanged);
                    break;

                case ToCoreMessageDto.PerformDomainLookup lookup:
                    await HandleDomainLookupAsync(lookup);
                    break;

                // ResyncUi and CheckAppVersion send no success message from this handler.
                case ToCoreMessageDto.ResyncUi:
                    await _publisher.ReplayCurrentStateAsync();
                    break;

                case ToCoreMessageDto.CheckAppVersion:
                    await _appVersionChecker.CheckAsync(CancellationToken.None);
                    break;

                case ToCoreMessageDto.GetStatistics stats:
                    await HandleGetStatisticsAsync(stats);
                    break;

                default:
                    _logger.LogWarning("Unknown command: {Command}", command.GetType().Name);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the engine or from a success send land here. For example, a failed
            // KillProxy reports ErrorProxyStop.
            _logger.LogError(ex, "Error handling command: {Command}", command.GetType().Name);
            // Automatic starts stay silent even on failure.
            if (command is not ToCoreMessageDto.StartProxy { IsAutomatic: true })
                await SendErrorAsync(ErrorKeyFor(command));
        }
    }

    /// <summary>
    /// StopProxy and KillProxy share one error key, and every other command except StartProxy falls
    /// back to the generic processing key.
    /// </summary>
    private static string ErrorKeyFor(ToCoreMessageDto command) => command switch
    {
        ToCoreMessageDto.StartProxy => MessageKeys.ErrorProxyStart,
        ToCoreMessageDto.StopProxy or ToCoreMessageDto.KillProxy => MessageKeys.ErrorProxyStop,
        _ => MessageKeys.ErrorCommandProcessing,
    };

    /// <summary>
    /// Lookup failures are caught here rather than in HandleAsync, so the caller still gets a
    /// DomainLookupResponse for its Id.
    /// </summary>
    private async Task HandleDomainLookupAsync(ToCoreMessageDto.PerformDomainLookup command)
    {
        try
        {
            var result = await _engine.PerformDomainLookupAsync(command.Url, CancellationToken.None);
            await _transport.SendAsync(new FromCoreMessageDto.DomainLookupResponse(command.Id, result));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Domain lookup failed for {Url}", command.Url);
            // Send a null-result response with the request Id first so the
            // matching request is answered, then the error message.
            await _transport.SendAsync(new FromCoreMessageDto.DomainLookupResponse(command.Id, null));
            await SendErrorAsync(MessageKeys.ErrorDomainLookup);
        }
    }

    /// <summary>
    /// On failure only the error message is sent; unlike a lookup, no StatisticsResponse goes out
    /// for the request Id.
    /// </summary>
    private async Task HandleGetStatisticsAsync(ToCoreMessageDto.GetStatistics command)
    {
        try
        {
            var snapshot = await BuildStatisticsSnapshotAsync(command.Page, command.PageSize);
            await _transport.SendAsync(new FromCoreMessageDto.StatisticsResponse(command.Id, snapshot));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetStatistics failed (page {Page})", command.Page);
            await SendErrorAsync(MessageKeys.ErrorStatistics);
        }
    }

    /// <summary>
    /// Returns the overall counters and one page of blocked-domain rows.
    /// </summary>
    private async Task<StatisticsSnapshot> BuildStatisticsSnapshotAsync(int page, int pageSize)
    {
        // A page size of zero or less falls back to 20 rows.
        var safePageSize = pageSize <= 0 ? 20 : pageSize;
        var scannedTotal = await _statistics.GetTotalRequestsCountAsync(CancellationToken.None);
        var blockedTotal = await _statistics.GetTotalBlockedCountAsync(CancellationToken.None);

        // Passes a limit of 0 and pages the returned list in memory below.
        var entries = await _statistics.GetRecentBlockedDomainsAsync(0, CancellationToken.None);
        // Example: with 45 entries, page 5 and page size 0, the page size becomes 20 and
        // totalPages is ceil(45/20) = 3. Page 5 is clamped to 3, so the query skips 40 entries and
        // returns the last 5. An empty list gives one page holding no rows.
        var totalPages = entries.Count == 0 ? 1 : (int)Math.Ceiling(entries.Count / (double)safePageSize);
        var currentPage = Math.Clamp(page <= 0 ? 1 : page, 1, totalPages);
        var pageEntries = entries
            .Skip((currentPage - 1) * safePageSize)
            .Take(safePageSize)
            .ToList();

        return new StatisticsSnapshot(
            scannedTotal, blockedTotal, pageEntries, currentPage, totalPages);
    }

    /// <summary>
    /// Success and error replies carry only a message key, not the command Id.
    /// </summary>
    private Task SendSuccessAsync(string messageKey) =>
        _transport.SendAsync(new FromCoreMessageDto.SuccessMessage(messageKey));

    private Task SendErrorAsync(string messageKey) =>
        _transport.SendAsync(new FromCoreMessageDto.ErrorMessage(messageKey));
}
