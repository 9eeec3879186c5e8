namespace Soltenor.Core.Rules.Models;

/// <summary>
/// Exact is 0, so an unset RuleMatch matches only the domain itself.
/// </summary>
public enum RuleMatch
{
    /// <summary>
    /// Matches only the domain itself, not its subdomains.
    /// </summary>
    Exact = 0,

    /// <summary>
    /// Affects the domain itself and all of its subdomains.
    /// </summary>
    Subdomain = 1
}
