namespace Soltenor.Core.Rules.Models;

/// <summary>
/// Numbering starts at 1, so default(RuleAction), 0, is not a named action.
/// </summary>
public enum RuleAction
{
    /// <summary>Forward via DoH + local cache.</summary>
    Resolve = 1,

    /// <summary>Forward via DoH/Bootstrap DNS (regardless of bypass mode).</summary>
    Bypass = 2,

    /// <summary>Immediate SERVFAIL (no upstream roundtrip).</summary>
    Block = 3
}
