/*
 * Holds string constants for success and error outcomes. Each value is its category, "Success" or
 * "Error", then an underscore and the same name the constant carries, so the constant name and the
 * string stay in step.
 */
namespace LordaNia.Common.Ipc.Models;

/// <summary>
/// Because these are const fields, their values are copied into every assembly that references them
/// at compile time, so changing a value needs those assemblies rebuilt.
/// </summary>
public static class MessageKeys
{
    // success
    public const string SuccessProxyStarted = "Success_ProxyStarted";
    public const string SuccessProxyStopped = "Success_ProxyStopped";
    public const string SuccessProxyKilled = "Success_ProxyKilled";
    public const string SuccessProtectionLevelChanged = "Success_ProtectionLevelChanged";
    public const string SuccessEulaAgreed = "Success_EulaAgreed";
    public const string SuccessDomainCopied = "Success_DomainCopied";

    // errors
    public const string ErrorInvalidArguments = "Error_InvalidArguments";
    public const string ErrorCommandProcessing = "Error_CommandProcessing";
    public const string ErrorProxyStart = "Error_ProxyStart";
    public const string ErrorProxyStop = "Error_ProxyStop";
    public const string ErrorDomainLookup = "Error_DomainLookup";
    public const string ErrorDomainLookupTimeout = "Error_DomainLookupTimeout";
    public const string ErrorNoConnection = "Error_NoConnection";
    public const string ErrorStatistics = "Error_Statistics";
    public const string ErrorDiagnosticsExport = "Error_DiagnosticsExport";
}
