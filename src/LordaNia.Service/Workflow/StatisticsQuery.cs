using Soltenor.Core.Storage.Models;
using Soltenor.Core.Storage.Shared;
using LordaNia.Common.Ipc.Models;

namespace LordaNia.Service.Workflow;

/// <summary>
/// Counters and blocked-domain rows over the resolver's request log, in logical events:
/// repeats of one domain inside the grouping window count once.
/// </summary>
public sealed class StatisticsQuery : IStatisticsQuery
{
    private readonly IStatisticsRepository _repository;

    public StatisticsQuery(IStatisticsRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// Counts logical events over every row, not raw row count.
    /// </summary>
    public async Task<int> GetTotalRequestsCountAsync(CancellationToken ct = default) =>
        BlockedDomainGrouping.CountLogicalEvents(await _repository.GetDataAsync(ct));

    /// <summary>
    /// Filtering comes before grouping, so only blocked rows are merged with each other.
    /// </summary>
    public async Task<int> GetTotalBlockedCountAsync(CancellationToken ct = default) =>
        BlockedDomainGrouping.CountLogicalEvents(Blocked(await _repository.GetDataAsync(ct)));

    /// <summary>Newest first; <paramref name="limit"/> &lt;= 0 returns every domain.</summary>
    public async Task<IReadOnlyList<BlockedDomainEntry>> GetRecentBlockedDomainsAsync(int limit, CancellationToken ct = default)
    {
        var entries = BlockedDomainGrouping.FromRecords(Blocked(await _repository.GetDataAsync(ct)));
        // Take returns fewer than limit when there are fewer domains, e.g. limit 5 over 3 domains
        // gives 3.
        return limit <= 0 ? entries : entries.Take(limit).ToList();
    }

    private static IEnumerable<StatisticRecord> Blocked(IEnumerable<StatisticRecord> records) =>
        records.Where(record => record.Status == Status.Blocked);
}
