using LordaNia.Common.Ipc.Models;

namespace LordaNia.Service.Workflow;

/// <summary>
/// Read-side access to the persistent request statistics.
/// </summary>
public interface IStatisticsQuery
{
    Task<int> GetTotalRequestsCountAsync(CancellationToken ct = default);
    Task<int> GetTotalBlockedCountAsync(CancellationToken ct = default);
    /// <summary>
    /// limit caps the entries returned; int totals cannot exceed int.MaxValue.
    /// </summary>
    Task<IReadOnlyList<BlockedDomainEntry>> GetRecentBlockedDomainsAsync(int limit, CancellationToken ct = default);
}
