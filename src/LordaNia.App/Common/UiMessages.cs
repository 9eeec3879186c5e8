using LordaNia.Common.Ipc.Models;

namespace LordaNia.App.Common
{
    /// <summary>Toast texts for the service's and the views' message keys.</summary>
    public static class UiMessages
    {
        /// <summary>Never null: unknown keys fall back to a general message.</summary>
        public static string ForErrorKey(string key) => key switch
        {
            MessageKeys.ErrorProxyStart => Loc.Get("ERROR_PROXY_START"),
            MessageKeys.ErrorProxyStop => Loc.Get("ERROR_PROXY_STOP"),
            MessageKeys.ErrorDomainLookup => Loc.Get("ERROR_DOMAIN_LOOKUP"),
            MessageKeys.ErrorStatistics => Loc.Get("ERROR_STATISTICS"),
            MessageKeys.ErrorCommandProcessing => Loc.Get("ERROR_COMMAND_PROCESSING"),
            _ => Loc.Get("ERROR_GENERAL"),
        };

        /// <summary>Null where no toast is wanted.</summary>
        public static string? ForSuccessKey(string key) => key switch
        {
            MessageKeys.SuccessProxyStarted => Loc.Get("SUCCESS_PROXY_STARTED"),
            MessageKeys.SuccessProxyStopped => Loc.Get("SUCCESS_PROXY_STOPPED"),
            MessageKeys.SuccessProxyKilled => Loc.Get("SUCCESS_PROXY_KILLED"),
            MessageKeys.SuccessProtectionLevelChanged => Loc.Get("SUCCESS_PROTECTION_LEVEL_CHANGED"),
            MessageKeys.SuccessDomainCopied => Loc.Get("SUCCESS_DOMAIN_COPIED"),
            _ => null,
        };
    }
}
