/*
 * Reports whether a looked-up domain is blocked and lists its categories.
 */
using System.Collections.Generic;

namespace LordaNia.Common.Ipc.Models;

public sealed record DomainLookupResult(
    string Domain,
    bool IsBlocked,
    IReadOnlyList<string> Categories);
