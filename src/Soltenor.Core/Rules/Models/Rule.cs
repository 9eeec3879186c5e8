namespace Soltenor.Core.Rules.Models;

/// <summary>
/// A single allow/deny/bypass rule.
/// </summary>
/// <param name="Source">Where the rule came from, for example
/// ``"control-plane"``.</param>
/// <param name="Note">Optional free-text note.</param>
public record Rule(
    string Pattern,
    RuleMatch Match,
    RuleAction Action,
    string? Via = null,
    string? Source = null,
    string? Note = null);
