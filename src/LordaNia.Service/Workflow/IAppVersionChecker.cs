namespace LordaNia.Service.Workflow;

/// <summary>Checks whether a newer app version is available.</summary>
public interface IAppVersionChecker
{
    /// <summary>
    /// Nothing is returned, so the implementation itself must act on any newer version found.
    /// </summary>
    Task CheckAsync(CancellationToken ct);
}
