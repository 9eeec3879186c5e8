/*
 * Plain mutable holder for one environment's settings, passed to EnvConstants.Initialize. Strings
 * default to empty, except the two database file names.
 */
namespace Soltenor.Core.Platform.Configuration;

public class EnvSettings
{
    public SoltenorProduct Product { get; set; }
    public SoltenorEnv Env { get; set; }
    public string AppName { get; set; } = "";
    public string PipeName { get; set; } = "";
    public string ApiLink { get; set; } = "";
    public string CoreServiceName { get; set; } = "";
    public string RegistryKeyPath { get; set; } = "";
    public string BaseLogDirectory { get; set; } = "";
    public string ServiceOptionsDbFileName { get; set; } = "data.db";
    public string ServiceStatisticsDbFileName { get; set; } = "dns_log.db";
    /// <summary>
    /// The watchdog stays on unless a setting turns it off.
    /// </summary>
    public bool WatchdogEnabled { get; set; } = true;
    public string DohHealthUrl { get; set; } = "";
    // False by default.
    public bool DebugOnNetOverrideEnabled { get; set; }
    public bool DebugResolverUnreachableEnabled { get; set; }
    /// <summary>
    /// Empty arrays rather than null, so an unset list reads as empty.
    /// </summary>
    public string[] DebugBypassDomains { get; set; } = Array.Empty<string>();
    public string[] LocalDomainBypass { get; set; } = Array.Empty<string>();
}
