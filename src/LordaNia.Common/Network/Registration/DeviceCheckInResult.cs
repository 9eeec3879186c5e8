namespace LordaNia.Common.Network.Registration;

/// <summary>
/// Only these two outcomes are expressible; the enum has no value for other failures.
/// </summary>
public enum DeviceCheckInResult
{
    /// <summary>The device is still registered on the server; no local action needed.</summary>
    Ok,

    /// <summary>
    /// The device is no longer registered on the server (404) - the local registration
    /// state should be cleared so the onboarding flow re-triggers on next System Ready.
    /// User settings (protection level, category flags) are preserved.
    /// </summary>
    NotProvisioned
}
