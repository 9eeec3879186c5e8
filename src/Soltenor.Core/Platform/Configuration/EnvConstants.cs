/*
 * Gives process-wide static access to one EnvSettings instance stored by Initialize. Every getter
 * reads through Settings, so any read before Initialize throws. Driver identifiers are not stored;
 * each read computes them from the stored Product and Env via SkuIdentity. RulesFilePath is the
 * only value built during initialization, under the common application data folder.
 */
namespace Soltenor.Core.Platform.Configuration;

public static class EnvConstants
{
    /// <summary>
    /// Set once by Initialize and never cleared; null means not yet initialized.
    /// </summary>
    private static EnvSettings? _settings;

    // Product knobs: read-only, taken from the initialized EnvSettings.
    public static SoltenorProduct Product => Settings.Product;
    public static SoltenorEnv Env => Settings.Env;
    public static string AppName => Settings.AppName;
    public static string PipeName => Settings.PipeName;
    public static string ApiLink => Settings.ApiLink;
    public static string CoreServiceName => Settings.CoreServiceName;
    public static string RegistryKeyPath => Settings.RegistryKeyPath;
    /// <summary>
    /// Appends a logs subfolder, e.g. a BaseLogDirectory of C:\Data gives C:\Data\logs.
    /// </summary>
    public static string BaseLogDirectory => Path.Combine(Settings.BaseLogDirectory, "logs");
    public static string ServiceOptionsDbFileName => Settings.ServiceOptionsDbFileName;
    public static string ServiceStatisticsDbFileName => Settings.ServiceStatisticsDbFileName;
    public static bool WatchdogEnabled => Settings.WatchdogEnabled;
    public static string DohHealthUrl => Settings.DohHealthUrl;
    public static bool DebugOnNetOverrideEnabled => Settings.DebugOnNetOverrideEnabled;
    public static bool DebugResolverUnreachableEnabled => Settings.DebugResolverUnreachableEnabled;
    public static IReadOnlyList<string> DebugBypassDomains => Settings.DebugBypassDomains;
    public static IReadOnlyList<string> LocalDomainBypass => Settings.LocalDomainBypass;

    // Driver registration knobs: derived 1:1 from (product, env) by SkuIdentity.
    public static string DriverServiceName => SkuIdentity.DriverServiceName(Product, Env);
    public static string DriverDevicePath => SkuIdentity.DriverDevicePath(Product, Env);
    public static ushort SublayerWeight => SkuIdentity.SublayerWeight(Product, Env);

    /// <summary>
    /// Null until Initialize runs, whereas the other getters throw before then.
    /// </summary>
    public static string RulesFilePath { get; private set; }

    private static EnvSettings Settings => _settings
                                           ?? throw new InvalidOperationException(
                                               "EnvConstants not initialized. Call Initialize() at startup.");

    public static void Initialize(EnvSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A second call throws rather than replacing the settings, so values read earlier stay
        // consistent.
        if (_settings is not null)
            throw new InvalidOperationException("EnvConstants has already been initialized.");

        _settings = settings;

        RulesFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            settings.AppName,
            "rules.json");
    }
}
