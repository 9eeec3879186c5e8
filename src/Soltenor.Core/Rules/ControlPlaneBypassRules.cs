using Soltenor.Core.Rules.Models;
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Rules;

/// <summary>
/// Produces the environment-derived <see cref="RuleAction.Bypass"/> default
/// rules. Deterministic: the same inputs always produce an identical rule
/// set, which is built once and then cached.
/// </summary>
public sealed class ControlPlaneBypassRules
{
    private readonly IReadOnlyList<string> _apiBaseUrls;
    private readonly IReadOnlyList<string> _localDomainBypass;
    private readonly IReadOnlyList<string> _extraBypassDomains;
    private readonly ILogger<ControlPlaneBypassRules> _logger;
    private IReadOnlyList<Rule>? _cached;

    /// <summary>
    /// Initializes a new instance of the <see cref="ControlPlaneBypassRules"/> class.
    /// </summary>
    /// <param name="apiBaseUrls">Control-plane API base URLs; each URL's
    /// host becomes one minted rule.</param>
    /// <param name="localDomainBypass">Bare domains bypassed as local
    /// domains.</param>
    /// <param name="extraBypassDomains">Extra domains bypassed for
    /// debug/test builds.</param>
    /// <param name="logger">The logger; may not be null.</param>
    public ControlPlaneBypassRules(
        IEnumerable<string> apiBaseUrls,
        IEnumerable<string> localDomainBypass,
        IEnumerable<string> extraBypassDomains,
        ILogger<ControlPlaneBypassRules> logger)
    {
        // ToList snapshots each sequence here, so later changes to the caller's collections never
        // reach the rules, and lazy sequences are enumerated once.
        _apiBaseUrls = apiBaseUrls?.ToList() ?? throw new ArgumentNullException(nameof(apiBaseUrls));
        _localDomainBypass = localDomainBypass?.ToList() ?? throw new ArgumentNullException(nameof(localDomainBypass));
        _extraBypassDomains = extraBypassDomains?.ToList() ?? throw new ArgumentNullException(nameof(extraBypassDomains));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Builds the default-rule set as a <see cref="RulesFile"/> — equivalent
    /// to wrapping ``Rules``.
    /// </summary>
    public RulesFile Build() => new(1, BuildRules());

    /// <summary>Gets the default-rule set — the same list ``Build`` exposes.</summary>
    public IReadOnlyList<Rule> Rules => BuildRules();

    private IReadOnlyList<Rule> BuildRules()
    {
        // Cached after the first build — the inputs are fixed at construction.
        if (_cached is not null)
        {
            return _cached;
        }

        // Case-insensitive, so a host repeated across the lists gets only one rule; the loop order
        // below decides which source label it keeps, control-plane first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rules = new List<Rule>();

        // Control-plane API host(s): always bypassed, so the device keeps
        // reaching the API even when other rules would deny its host.
        foreach (var apiBaseUrl in _apiBaseUrls)
        {
            AddRule(rules, seen, HostOf(apiBaseUrl), "control-plane");
        }

        // Local-domain bypass, source "local-domain".
        foreach (var raw in _localDomainBypass)
        {
            AddRule(rules, seen, NormalizeDomain(raw), "local-domain");
        }

        // Debug-only bypass, source "debug-bypass".
        foreach (var raw in _extraBypassDomains)
        {
            AddRule(rules, seen, NormalizeDomain(raw), "debug-bypass");
        }

        _logger.LogInformation(
            "ControlPlaneBypassRules: {Count} default bypass rule(s) built for hosts [{Hosts}].",
            rules.Count,
            string.Join(", ", rules.Select(r => r.Pattern)));

        if (_extraBypassDomains.Count > 0)
        {
            // Lists the raw entries, including any that normalized to nothing or were dropped as
            // duplicates.
            _logger.LogWarning(
                "ControlPlaneBypassRules: DebugBypassDomains is set [{Domains}] — debug/test builds only.",
                string.Join(", ", _extraBypassDomains));
        }

        // Every later call to Build or Rules returns this same list instance.
        _cached = rules;
        return rules;
    }

    // Adds a ``Subdomain`` / ``Bypass`` rule for the domain unless it is
    // null or already present.
    private static void AddRule(
        List<Rule> rules,
        HashSet<string> seen,
        string? domain,
        string sourceLabel)
    {
        if (domain is null || !seen.Add(domain))
        {
            return;
        }

        rules.Add(new Rule(
            Pattern: domain,
            Match: RuleMatch.Subdomain,
            Action: RuleAction.Bypass,
            // The default ``Via`` for a ``Bypass`` rule.
            Via: null,
            Source: sourceLabel,
            Note: null));
    }

    /// <summary>
    /// Normalizes a user-configured/environment domain: trims, strips any
    /// leading dots, and lowercases. Distinct from ``HostOf`` — the
    /// local-domain and debug-bypass lists hold bare hostnames/domains,
    /// not full URLs.
    /// </summary>
    private static string? NormalizeDomain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Example: " ..Example.COM " becomes "example.com". Trailing dots are kept, so
        // "example.com." stays a separate entry.
        var normalized = raw.Trim().TrimStart('.').ToLowerInvariant();
        // An entry made only of dots ends up empty here and yields no rule.
        return normalized.Length > 0 ? normalized : null;
    }

    private string? HostOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // Relative URLs and absolute URIs without a host yield no rule; the warning is logged
        // once, since the result is cached.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            _logger.LogWarning(
                "ControlPlaneBypassRules: '{Url}' is not a valid absolute URL; no default rule created for it.",
                url);
            return null;
        }

        return uri.Host.ToLowerInvariant();
    }
}
