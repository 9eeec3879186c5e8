namespace Soltenor.Core.ResolverHost.Engine;

/// <summary>
/// A snapshot of DNSCrypt's own resolve counters.
/// </summary>
public sealed record ResolverHealth(
    long ResolveAttempts,
    long ResolveFailures,
    long ConsecutiveResolveFailures);
