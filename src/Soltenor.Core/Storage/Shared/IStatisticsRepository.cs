/*
 * Reads statistic records in full or from a given DateTime onward, counts bootstrap fallbacks from
 * a DateTime, returns log-ready strings, and deletes records older than a cutoff. GetData,
 * GetDataFrom and GetDataForLogs each have an Async twin that takes an optional cancellation
 * token.
 */
using Soltenor.Core.Storage.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Soltenor.Core.Storage.Shared;

public interface IStatisticsRepository
{
    List<StatisticRecord> GetData();
    List<StatisticRecord> GetDataFrom(DateTime from);
    int GetBootstrapFallbackCountFrom(DateTime from);
    List<string> GetDataForLogs(DateTime from);
    int DeleteOlderThan(DateTime olderThan);
    Task<List<StatisticRecord>> GetDataAsync(CancellationToken ct = default);
    Task<List<StatisticRecord>> GetDataFromAsync(DateTime from, CancellationToken ct = default);
    Task<List<string>> GetDataForLogsAsync(DateTime from, CancellationToken ct = default);
}
