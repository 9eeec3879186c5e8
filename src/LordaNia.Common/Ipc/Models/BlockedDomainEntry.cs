/*
 * Holds one blocked domain's block count, latest and all block times, and category.
 */
using System.Collections.Generic;

namespace LordaNia.Common.Ipc.Models;

public sealed record BlockedDomainEntry(
    string Domain,
    int Count,
    System.DateTime LastBlocked,
    IReadOnlyList<System.DateTime> AllTimes,
    string Category);
