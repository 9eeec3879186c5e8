namespace Soltenor.Core.Rules.Models;

/// <summary>
/// A versioned rule set, as handed to the engine in one update.
/// </summary>
public sealed record RulesFile(int Version, IReadOnlyList<Rule> Rules);
