/*
 * Explicit values fix each firewall error category to a stable integer.
 */
namespace Soltenor.Core.ResolverHost.Exceptions;

public enum FirewallErrorType
{
    NotRegistered = 0,
    NoInternetConnection = 1,
    NoDataToStartProtection = 2,
    ManualControlDisabled = 3,
    Unknown = 4
}
