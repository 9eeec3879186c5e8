namespace LordaNia.App.Common
{
    /// <summary>Toast texts for the service's and the views' message keys.</summary>
    public static class UiMessages
    {
        /// <summary>Never null: unknown keys fall back to a general message.</summary>
        public static string ForErrorKey(string key) => key switch
        {
            "Error_ProxyStart" => Loc.Get("ERROR_PROXY_START"),
            "Error_ProxyStop" => Loc.Get("ERROR_PROXY_STOP"),
            "Error_DomainLookup" => Loc.Get("ERROR_DOMAIN_LOOKUP"),
            "Error_Statistics" => Loc.Get("ERROR_STATISTICS"),
            "Error_CommandProcessing" => Loc.Get("ERROR_COMMAND_PROCESSING"),
            _ => Loc.Get("ERROR_GENERAL"),
        };

        /// <summary>Null where no toast is wanted.</summary>
        public static string? ForSuccessKey(string key) => key switch
        {
            "Success_ProxyStarted" => Loc.Get("SUCCESS_PROXY_STARTED"),
            "Success_ProxyStopped" => Loc.Get("SUCCESS_PROXY_STOPPED"),
            "Success_ProxyKilled" => Loc.Get("SUCCESS_PROXY_KILLED"),
            "Success_ProtectionLevelChanged" => Loc.Get("SUCCESS_PROTECTION_LEVEL_CHANGED"),
            "Success_DomainCopied" => Loc.Get("SUCCESS_DOMAIN_COPIED"),
            _ => null,
        };
    }
}
