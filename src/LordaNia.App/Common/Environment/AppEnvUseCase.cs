/*
 * Supplies the app's external links, contact address and a device identifier. Each link property
 * is evaluated on every read and picks the French or English page from the current UI culture, so
 * a culture change takes effect on the next read. The device identifier is read from the Windows
 * registry once per instance and cached.
 */
using System.Globalization;
using Microsoft.Win32;

namespace LordaNia.App.Common.Environment;

public sealed class AppEnvUseCase : IAppEnvUseCase
{
    public Uri PrivacyPolicyUrl => IsFrench
        ? new Uri("https://www.dns-shield.example/fr/canadian-shield/privacy/")
        : new Uri("https://www.dns-shield.example/en/canadian-shield/privacy/");

    public Uri TermsOfServiceUrl => IsFrench
        ? new Uri("https://www.dns-shield.example/fr/canadian-shield/tandc/")
        : new Uri("https://www.dns-shield.example/en/canadian-shield/tandc/");

    public Uri FaqUrl => IsFrench
        ? new Uri("https://www.dns-shield.example/fr/canadian-shield/faq-public/")
        : new Uri("https://www.dns-shield.example/en/canadian-shield/faq-public/");

    public Uri WebsiteUrl => IsFrench
        ? new Uri("https://www.dns-shield.example/fr/canadian-shield/")
        : new Uri("https://www.dns-shield.example/en/canadian-shield/");

    public string ContactEmail => "info@dns-shield.example";

    private readonly string _deviceId = ReadMachineGuid();

    public string DeviceId => _deviceId;

    /// <summary>
    /// Any French culture, such as fr-CA or fr-FR, gives "fr" here; every other language gets the
    /// English links.
    /// </summary>
    private static bool IsFrench
        => string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "fr", StringComparison.OrdinalIgnoreCase);

    private static string ReadMachineGuid()
    {
        try
        {
            // The 64-bit registry view is opened explicitly so the value is read from the same
            // location whatever the process bitness.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value, or any registry error below, yields an empty string rather
            // than an exception.
            return cryptoKey?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
