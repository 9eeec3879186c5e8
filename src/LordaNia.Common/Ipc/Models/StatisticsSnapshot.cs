/*
 * Bundles scanned and blocked totals with blocked-domain entries, page number and total page
 * count.
 */
using System.Collections.Generic;

namespace LordaNia.Common.Ipc.Models;

public sealed record StatisticsSnapshot(
    int ScannedTotal,
    int BlockedTotal,
    IReadOnlyList<BlockedDomainEntry> Blocks,
    int Page,
    int TotalPages);
