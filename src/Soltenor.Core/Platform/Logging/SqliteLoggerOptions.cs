using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

// Options for the SQLite logger. Category-to-table routing picks the target
// table, so callers keep their standard ILogger<T> call sites unchanged.

public sealed class SqliteLoggerOptions
{
    // Absolute path to the SQLite file that holds the log tables.
    public string DbPath { get; set; } = string.Empty;

    // Default global min-level. Per-category overrides take precedence.
    public LogLevel MinLevel { get; set; } = LogLevel.Warning;

    // Capacity of the shared queue the provider writes from.
    public int QueueCapacity { get; set; } = 4096;

    // Per-category min-level override. Keys are compared with StringComparison.Ordinal
    // and match on prefix; the longest matching key wins.
    public Dictionary<string, LogLevel> CategoryMinLevel { get; set; } =
        new(StringComparer.Ordinal);

    // Category -> target table. The longest-prefix match wins; categories
    // without a match go to the Diagnostics table.
    public Dictionary<string, string> CategoryToTable { get; set; } =
        new(StringComparer.Ordinal);
}
