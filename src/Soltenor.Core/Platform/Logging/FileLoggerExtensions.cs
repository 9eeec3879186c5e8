/*
 * Adds a file-based logger provider to a logging builder and supplies a default map from logger
 * category names to log file names that can be used to fill FileLoggerOptions.CategoryToFile.
 */
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

public static class FileLoggerExtensions
{
    /// <summary>
    /// The configure callback runs on fresh options before the provider is built, so the provider
    /// sees the final values; the provider constructor throws if BaseDirectory is still empty at
    /// that point.
    /// </summary>
    public static ILoggingBuilder AddDnsFirewallFileLogger(
        this ILoggingBuilder builder,
        Action<FileLoggerOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(configure);

        var options = new FileLoggerOptions();
        configure(options);
        builder.AddProvider(new FileLoggerProvider(options));
        return builder;
    }

    /// <summary>
    /// Builds a new dictionary on every call, so a caller can edit its copy freely; keys are
    /// case-sensitive, and several categories share one file, e.g. "DnsFirewall.Service" and
    /// "LordaNia.Service" both go to service-host.log.
    /// </summary>
    public static Dictionary<string, string> DefaultCategoryMap() =>
        new(StringComparer.Ordinal)
        {
            ["DnsFirewall.Service"] = "service-host.log",
            ["DnsFirewall.App"] = "app-ui.log",
            ["DnsFirewall.Workflow"] = "workflow.log",
            ["DnsFirewall.ResolverHost.Mdm"] = "mdm-registry.log",
            ["DnsFirewall.Network"] = "network-stack.log",
            ["DnsFirewall.Storage"] = "storage.log",
            ["DnsFirewall.Ipc"] = "ipc.log",

            // Legacy category names map to the same files.
            ["LordaNia.Service"] = "service-host.log",
            ["LordaNia.App"] = "app-ui.log",
            ["LordaNia.Common.Network"] = "network-stack.log",
            ["LordaNia.Common.Ipc"] = "ipc.log",
            ["Soltenor.Core.ResolverHost.Engine.DnsFirewallEngine"] = "protection-engine.log",
            ["Soltenor.Core.ResolverHost.Engine.DnsFilterBridge"] = "resolver-bridge.log",
            ["Soltenor.Core.Storage"] = "storage.log",
            ["Soltenor.Core.Platform"] = "platform.log",
        };
}
