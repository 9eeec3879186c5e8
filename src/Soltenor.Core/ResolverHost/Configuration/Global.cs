/*
 * Holds file names and absolute paths built from the directory of the running assembly. The const
 * names are compile-time values, but the static paths are set in textual order, so InstallPath
 * must stay above the paths that combine it.
 */
using System.IO;
using System.Reflection;

namespace Soltenor.Core.ResolverHost.Configuration;

public static class Global
{
    // Directory that holds this assembly.
    public static string InstallPath { get; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

    /// <summary>
    /// If InstallPath were declared below these, it would still be null here and Path.Combine would
    /// throw when the type initializes.
    /// </summary>
    public static string SoltenorCertificatePath { get; } = Path.Combine(InstallPath, SoltenorRootCertificateName);
    public static string DnsCryptConfigurationFilePath { get; } = Path.Combine(InstallPath, DnsCryptConfigurationFileName);
    /// <summary>
    /// Resolves to &lt;install&gt;\logs\resolver-dnscrypt.log, one folder below the configuration
    /// file and certificate.
    /// </summary>
    public static string DnsCryptLogFilePath { get; } = Path.Combine(InstallPath, LogDirectoryName, DnsCryptLogFileName);

    public const string LogDirectoryName = "logs";
    public const string DnsCryptConfigurationFileName = "dnscrypt-proxy.toml";
    public const string SoltenorRootCertificateName = "SOLTENOR_ROOT_CA.crt";
    public const string DnsCryptLogFileName = "resolver-dnscrypt.log";

    // Files that accompany the DNSCrypt proxy.
    public static readonly string[] DnsCryptProxyFiles =
    {
        DnsCryptConfigurationFileName,
        "LICENSE"
    };

}
