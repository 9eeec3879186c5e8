/*
 * Supplies the registration workflow with device properties read from the environment and the
 * runtime. The device id is read on first use and then cached, so the registry or file read
 * happens at most once per instance. Every other property is computed afresh on each access. A
 * failure while reading the id is logged, and the machine name is returned in its place.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LordaNia.Service.Workflow.Registration;

/// <summary>
/// Device properties read from the running system. The device id is the machine's own
/// stable id: on Windows the registry MachineGuid (the id the app shows), elsewhere the OS
/// machine id.
/// </summary>
public sealed class DeviceInfoProvider : IDeviceInfoProvider
{
    private readonly ILogger<DeviceInfoProvider> _logger;
    /// <summary>
    /// Lazy built from a delegate defaults to thread-safe execution, so concurrent first reads run
    /// ReadDeviceId once.
    /// </summary>
    private readonly Lazy<string> _deviceId;

    public DeviceInfoProvider(string appVersion, ILogger<DeviceInfoProvider> logger)
    {
        AppVersion = appVersion;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _deviceId = new Lazy<string>(ReadDeviceId);
    }

    public string DeviceId => _deviceId.Value;

    public string DeviceName => Environment.MachineName;

    /// <summary>
    /// Any system that is neither Windows nor macOS reports linux.
    /// </summary>
    public string Os => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    public string OsSubclass => Environment.OSVersion.VersionString;

    public string DeviceArchitecture => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public string DeviceInfo => $"{RuntimeInformation.OSDescription}; {Environment.ProcessorCount} CPU(s); {RuntimeInformation.FrameworkDescription}";

    public string Organization => string.Empty;

    public string AppVersion { get; }

    private string ReadDeviceId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Opening the 64-bit view explicitly means a 32-bit process reads the same
                // MachineGuid as a 64-bit one.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var cryptoKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (cryptoKey?.GetValue("MachineGuid")?.ToString() is { Length: > 0 } guid) return guid;
            }
            else
            {
                // The paths are tried in order, and a file that is empty after trimming is
                // skipped. If no path yields an id, the method falls through to the machine name.
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading the machine id failed; falling back to the machine name.");
        }
        return Environment.MachineName;
    }
}
