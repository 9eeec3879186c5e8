namespace LordaNia.Service.Workflow.Health;

/// <summary>Probes the currently-configured DoH resolver to see whether it is reachable.</summary>
public interface IDohHealthProbe
{
    /// <summary>
    /// False means the configured resolver is unreachable; ct lets callers bound how long probing
    /// takes.
    /// </summary>
    Task<bool> IsDohHealthyAsync(CancellationToken ct = default);
}
