/*
 * Points the resolver's upstream DoH servers at the set that matches a protection level. It does
 * this by rewriting server_names in the stored resolver configuration. Each Apply call loads the
 * configuration, replaces only server_names and saves it again.
 */
using Soltenor.Core.ResolverHost.Toml;
using LordaNia.Common.Ipc.Models;
using Microsoft.Extensions.Logging;

namespace LordaNia.Service.Workflow;

public sealed class DohResolverSelector : IDohResolverSelector
{
    private static readonly string[] ProtectedServers = { "soltenor-protected" };
    private static readonly string[] FamilyServers = { "soltenor-family" };

    private readonly IResolverConfigurationStore _resolverConfig;
    private readonly ILogger<DohResolverSelector> _logger;

    public DohResolverSelector(
        IResolverConfigurationStore resolverConfig,
        ILogger<DohResolverSelector> logger)
    {
        _resolverConfig = resolverConfig ?? throw new ArgumentNullException(nameof(resolverConfig));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Apply(ProtectionLevel level)
    {
        var config = _resolverConfig.Load();
        // ToList gives the configuration its own list instead of the shared static array.
        config.server_names = ServerNamesFor(level).ToList();
        _resolverConfig.Save(config);
        _logger.LogInformation(
            "Resolver DoH upstream set for {Level}: {Servers}",
            level,
            string.Join(", ", config.server_names));
    }

    private static IReadOnlyList<string> ServerNamesFor(ProtectionLevel level)
    {
        return level switch
        {
            ProtectionLevel.Protected => ProtectedServers,
            ProtectionLevel.Family => FamilyServers,
            _ => ProtectedServers
        };
    }
}
