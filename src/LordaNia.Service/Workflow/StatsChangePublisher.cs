/*
 * Polls the request log every three seconds and pushes change notices to the UI over the service
 * transport. The highest row id seen is the only state. It starts at the largest id present at
 * startup, and each poll keeps just the rows above it. For each batch it advances the marker,
 * sends one StatsChanged, then sends one DomainBlocked per blocked-domain entry grouped from that
 * batch. A failed poll is logged and the loop continues, while cancellation ends it without an
 * error.
 */
using Soltenor.Core.Storage.Models;
using Soltenor.Core.Storage.Shared;
using LordaNia.Common.Ipc.Dtos;
using LordaNia.Common.Ipc.Service;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Workflow;

/// <summary>
/// Watches the resolver's request log and, when rows arrived since the last look, tells the
/// UI: one <see cref="FromCoreMessageDto.StatsChanged"/>, then one
/// <see cref="FromCoreMessageDto.DomainBlocked"/> per newly blocked domain.
/// </summary>
public sealed class StatsChangePublisher : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private readonly IStatisticsRepository _repository;
    private readonly IServiceIpcTransport _transport;
    private readonly ILogger<StatsChangePublisher> _logger;
    /// <summary>
    /// Only rows with a greater id count as new, so a row that arrives with an id at or below this
    /// value is never announced.
    /// </summary>
    private int _lastSeenId;

    public StatsChangePublisher(
        IStatisticsRepository repository,
        IServiceIpcTransport transport,
        ILogger<StatsChangePublisher> logger)
    {
        _repository = repository;
        _transport = transport;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Rows already in the log at start are not news.
            _lastSeenId = MaxId(await _repository.GetDataAsync(stoppingToken));
            using var timer = new PeriodicTimer(PollInterval);
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await PublishNewRowsAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PublishNewRowsAsync(CancellationToken ct)
    {
        try
        {
            var fresh = (await _repository.GetDataAsync(ct)).Where(record => record.Id > _lastSeenId).ToList();
            if (fresh.Count == 0) return;
            // The marker advances before anything is sent, so a send that fails does not cause the
            // same rows to be announced again on the next poll.
            _lastSeenId = MaxId(fresh);

            await _transport.SendAsync(new FromCoreMessageDto.StatsChanged());
            // The blocked rows are grouped first, so repeats of one domain inside the grouping
            // window produce a single message.
            foreach (var entry in BlockedDomainGrouping.FromRecords(fresh.Where(record => record.Status == Status.Blocked)))
            {
                await _transport.SendAsync(new FromCoreMessageDto.DomainBlocked(entry.Domain));
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches ExecuteAsync's handler and stops the loop
            // instead of being logged as a failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Publishing statistics changes failed.");
        }
    }

    /// <summary>
    /// An empty collection gives 0, so if the log is empty at startup every later row counts as
    /// new.
    /// </summary>
    private static int MaxId(IReadOnlyCollection<StatisticRecord> records) =>
        records.Count == 0 ? 0 : records.Max(record => record.Id);
}
