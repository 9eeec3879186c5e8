namespace LordaNia.Service.Storage;

/// <summary>Keys for the key/value options store.</summary>
public static class ShieldOptionKey
{
    /// <summary>
    /// These strings are persisted store keys; renaming one orphans values saved under the old
    /// name.
    /// </summary>
    public const string ProtectionLevel = "ProtectionLevel";
    public const string HasAgreedToEULA = "HasAgreedToEULA";
    public const string ProtectionEnabled = "ProtectionEnabled";
}
