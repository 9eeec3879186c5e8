using Soltenor.Core.ResolverHost.Dtos;

namespace Soltenor.Core.ResolverHost.Toml;

/// <summary>
/// Interface for repositories that persist and load resolver configuration.
/// </summary>
public interface IResolverConfigurationStore
{
    /// <summary>
    /// Loads the complete resolver configuration snapshot.
    /// </summary>
    ResolverConfigurationDto Load();

    /// <summary>
    /// Saves the complete resolver configuration snapshot.
    /// </summary>
    void Save(ResolverConfigurationDto configuration);
}
