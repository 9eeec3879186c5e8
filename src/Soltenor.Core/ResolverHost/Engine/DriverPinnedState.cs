using Microsoft.Win32;
using Soltenor.Core.Platform.Configuration;

namespace Soltenor.Core.ResolverHost.Engine;

/// <summary>
/// Reads the HKLM record (CalloutPinnedRebootRequired + CalloutPinnedStatus under
/// the driver's Parameters key) that marks the driver's callouts as pinned for a
/// pending reboot.
///
/// The constants are duplicated rather than referenced so this type does not pull
/// the native interop assembly in.
/// </summary>
public static class DriverPinnedState
{
    const string ParametersKeyFormat = @"SYSTEM\CurrentControlSet\Services\{0}\Parameters";
    const string PinnedValueName = "CalloutPinnedRebootRequired";
    const string StatusValueName = "CalloutPinnedStatus";

    /// <summary>Checks the pinned-for-reboot record of the default driver service.</summary>
    /// <param name="failureStatus">full NTSTATUS of the driver's start failure;
    /// only meaningful when the method returns true.</param>
    /// <returns>true if the driver recorded a pinned-for-reboot start failure.</returns>
    public static bool IsPinned(out int failureStatus) => IsPinned(EnvConstants.DriverServiceName, out failureStatus);

    public static bool IsPinned(string driverServiceName, out int failureStatus)
    {
        // The out value must be set before any return, so every false result reports 0.
        failureStatus = 0;
        if (string.IsNullOrWhiteSpace(driverServiceName))
            return false;

        try
        {
            string subKey = string.Format(ParametersKeyFormat, driverServiceName);
            // Names the 64-bit view explicitly so the key read does not depend on the bitness of
            // the process.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(subKey);
            if (key == null)
                return false;

            var pinned = key.GetValue(PinnedValueName);
            // Only a nonzero DWORD, which arrives as a boxed int, counts as pinned. A string or
            // QWORD value reads as not pinned.
            if (!(pinned is int flag) || flag == 0)
                return false;

            // A missing or non-DWORD status still returns true, with failureStatus left at 0.
            failureStatus = key.GetValue(StatusValueName) as int? ?? 0;
            return true;
        }
        catch
        {
            // Registry read failures fall back to "not pinned".
            return false;
        }
    }
}
