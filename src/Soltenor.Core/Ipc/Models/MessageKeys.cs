/*
 * Holds the string constants sent as IPC response keys between App and Service/Helper; a receiver
 * sees only the literal value, never the member name. Because these are const, each value is
 * copied into the calling assemblies at compile time, so changing a string means rebuilding every
 * consumer too.
 */
namespace Soltenor.Core.Ipc.Models;

/// <summary>
/// Protocol keys used for IPC responses between App and Service/Helper.
/// 
/// Message protocol:
/// - Success responses: START with "Success", e.g. "Success_FirewallActivated", "Success_ProxyStarted"
/// - Error responses:   START with "Error", e.g. "Error_InvalidArguments", "Error_Config_LoadFailed"
/// </summary>
public static class MessageKeys
{
    // ========================================================================
    // SUCCESS RESPONSES - Engine operations
    // ========================================================================

    public const string SuccessFirewallActivated = "Success_FirewallActivated";
    /// <summary>
    /// Success values are the "Success_" prefix plus one PascalCase token, with no category
    /// segment.
    /// </summary>
    public const string SuccessFirewallDeactivated = "Success_FirewallDeactivated";
    public const string SuccessProxyStarted = "Success_ProxyStarted";
    public const string SuccessProxyStopped = "Success_ProxyStopped";
    /// <summary>
    /// Shares its suffix with ErrorManualControlDisabled, so only the Success_/Error_ prefix tells
    /// the two responses apart.
    /// </summary>
    public const string SuccessManualControlDisabled = "Success_ManualControlDisabled";
    public const string SuccessConfigResynced = "Success_ConfigResynced";

    // ========================================================================
    // ERROR RESPONSES - General
    // ========================================================================

    public const string ErrorInvalidArguments = "Error_InvalidArguments";
    /// <summary>
    /// General errors carry no category segment, unlike the Error_Config_, Error_Firewall_ and
    /// Error_Activation_ values below.
    /// </summary>
    public const string ErrorInvalidCommandFormat = "Error_InvalidCommandFormat";
    public const string ErrorManualControlDisabled = "Error_ManualControlDisabled";
    public const string ErrorCommandProcessing = "Error_CommandProcessing";

    // ========================================================================
    // ERROR RESPONSES - Configuration
    // ========================================================================

    public const string ErrorConfigUnknown = "Error_Config_Unknown";
    /// <summary>
    /// Each of these seven values starts with "Error_Config_", so a check on that prefix groups
    /// every configuration error.
    /// </summary>
    public const string ErrorConfigFileNotFound = "Error_Config_FileNotFound";
    public const string ErrorConfigParseError = "Error_Config_ParseError";
    public const string ErrorConfigAccessDenied = "Error_Config_AccessDenied";
    public const string ErrorConfigIoError = "Error_Config_IoError";
    public const string ErrorConfigLoadFailed = "Error_Config_LoadFailed";
    public const string ErrorConfigSaveFailed = "Error_Config_SaveFailed";

    // ========================================================================
    // ERROR RESPONSES - Engine
    // ========================================================================

    public const string ErrorFirewallUnknown = "Error_Firewall_Unknown";
    /// <summary>
    /// These values join words with underscores (Not_Registered, No_Connection), unlike the
    /// PascalCase tokens elsewhere, and the exact spelling must match. The last two also lack a
    /// Firewall_ segment.
    /// </summary>
    public const string ErrorFirewallNotRegistered = "Error_Firewall_Not_Registered";
    public const string ErrorNoConnection = "Error_No_Connection";
    public const string ErrorNoDataToStartProtection = "Error_No_Data_To_Start_Protection";

    // ========================================================================
    // ERROR RESPONSES - Activation
    // ========================================================================

    public const string ErrorActivationLinkInvalid = "Error_Activation_LinkInvalid";
    public const string ErrorActivationAlreadyRegistered = "Error_Activation_AlreadyRegistered";
    public const string ErrorActivationNotAuthorized = "Error_Activation_NotAuthorized";
    public const string ErrorActivationFailed = "Error_Activation_Failed";
    /// <summary>
    /// This value lacks the Activation_ segment, so a match on "Error_Activation_" does not catch
    /// it.
    /// </summary>
    public const string ErrorServerUnavailable = "Error_Server_Unavailable";
}
