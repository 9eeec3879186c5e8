/*
 * Maps one TOML file to and from ResolverConfigurationDto with Tomlyn. Load and Save take the same
 * lock, so within one instance a load never overlaps a save, and each logs any failure with the
 * path and then rethrows it unchanged.
 */
using Microsoft.Extensions.Logging;
using Soltenor.Core.ResolverHost.Dtos;
using Tomlyn;

namespace Soltenor.Core.ResolverHost.Toml;

/// <summary>
/// Reads and writes the DNSCrypt resolver's TOML configuration file. The snake_case
/// property names of <see cref="ResolverConfigurationDto"/> are the TOML keys.
/// </summary>
public sealed class ResolverConfigurationStore : IResolverConfigurationStore
{
    /// <summary>
    /// The identity ConvertPropertyName turns off Tomlyn's default renaming to snake_case.
    /// IgnoreMissingProperties lets a file with keys the DTO lacks still load, but Save then writes
    /// the file without those keys.
    /// </summary>
    private static readonly TomlModelOptions Options = new()
    {
        ConvertPropertyName = name => name,
        IgnoreMissingProperties = true,
    };

    private readonly ILogger<ResolverConfigurationStore> _logger;
    private readonly string _path;
    private readonly object _gate = new();

    public ResolverConfigurationStore(ILogger<ResolverConfigurationStore> logger, string path)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public ResolverConfigurationDto Load()
    {
        lock (_gate)
        {
            try
            {
                // Passing the path as the source name lets Tomlyn's parse errors name the file.
                return Tomlyn.Toml.ToModel<ResolverConfigurationDto>(File.ReadAllText(_path), _path, Options);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load resolver configuration from {Path}.", _path);
                throw;
            }
        }
    }

    public void Save(ResolverConfigurationDto configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        lock (_gate)
        {
            try
            {
                File.WriteAllText(_path, Tomlyn.Toml.FromModel(configuration, Options));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save resolver configuration to {Path}.", _path);
                throw;
            }
        }
    }
}
