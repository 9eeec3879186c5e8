using Soltenor.Core.ResolverHost.Dtos;

namespace Soltenor.Core.ResolverHost.Repositories;

/// <summary>
/// Repository for DNS resolver configuration operations.
/// All calls are synchronous.
/// </summary>
public interface IResolverConfigurationRepository
{
    /// <summary>
    /// Loads the resolver configuration snapshot.
    /// </summary>
    ResolverConfigurationDto LoadSnapshot();

    /// <summary>
    /// Sets the EDNS device and subscriber identity at runtime.
    /// </summary>
    void SetEdnsIdentity(string deviceId, string subscriberId);

    /// <summary>
    /// Overrides the SQLite log path at runtime.
    /// </summary>
    void SetSqliteLogPath(string filePath);
}
