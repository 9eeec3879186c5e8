/*
 * Resolves a category's minimum level, target table and short service tag once at construction,
 * then turns each enabled log call into a DiagnosticEntry and passes it to the enqueue callback it
 * was given. Scopes are accepted but ignored.
 */
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

// Per-category logger. Resolves min-level + target-table from options at
// construction time and hands DiagnosticEntry rows to the provider's
// enqueue callback.
internal sealed class SqliteLogger : ILogger
{
    private const string DefaultTable = "Diagnostics";

    private readonly string _category;
    private readonly LogLevel _minLevel;
    private readonly string _table;
    private readonly string _serviceTag;
    private readonly Action<DiagnosticEntry> _enqueue;

    /// <summary>
    /// Levels and table are computed here, so later edits to the options dictionaries do not affect
    /// a logger that already exists.
    /// </summary>
    public SqliteLogger(string category, SqliteLoggerOptions options,
                        Action<DiagnosticEntry> enqueue)
    {
        _category = category;
        _enqueue = enqueue;
        _minLevel = ResolveMinLevel(category, options);
        _table = ResolveTable(category, options);
        _serviceTag = LastSegment(category);
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        => NullScope.Instance;

    /// <summary>
    /// LogLevel.None is never written; if the resolved minimum is None, every call is disabled.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) =>
        logLevel >= _minLevel && logLevel != LogLevel.None;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        ArgumentNullException.ThrowIfNull(formatter);
        string message = formatter(state, exception);
        // Drops calls with an empty message and no exception; an exception with an empty message
        // is still recorded.
        if (string.IsNullOrEmpty(message) && exception is null) return;

        // Timestamps are UTC, and the exception is stored as its ToString text, which includes its
        // stack trace.
        _enqueue(new DiagnosticEntry(
            Date: DateTime.UtcNow,
            Level: logLevel,
            Category: _category,
            Table: _table,
            ServiceTag: _serviceTag,
            Message: message,
            Exception: exception?.ToString()));
    }

    /// <summary>
    /// With overrides {"Soltenor.Core": Warning, "Soltenor.Core.Storage": Debug}, category
    /// "Soltenor.Core.Storage.Db" matches both and gets Debug from the longer key.
    /// </summary>
    private static LogLevel ResolveMinLevel(string category, SqliteLoggerOptions options)
    {
        if (LongestPrefix(category, options.CategoryMinLevel.Keys) is string key)
        {
            return options.CategoryMinLevel[key];
        }
        return options.MinLevel;
    }

    /// <summary>
    /// Categories matching no key in CategoryToTable go to the "Diagnostics" table.
    /// </summary>
    private static string ResolveTable(string category, SqliteLoggerOptions options)
    {
        if (LongestPrefix(category, options.CategoryToTable.Keys) is string key)
        {
            return options.CategoryToTable[key];
        }
        return DefaultTable;
    }

    /// <summary>
    /// Returns null when no key is a prefix of the category; an empty key matches every category.
    /// </summary>
    private static string? LongestPrefix(string category, IEnumerable<string> keys)
    {
        string? best = null;
        foreach (string key in keys)
        {
            if (category.StartsWith(key, StringComparison.Ordinal) &&
                (best is null || key.Length > best.Length))
            {
                best = key;
            }
        }
        return best;
    }

    // Strip the namespace prefix, keep just the final segment.
    // "Soltenor.Core.Storage" -> "Storage"
    // "DnsFirewall.Storage.Db.Sqlite" -> "Sqlite"
    private static string LastSegment(string category)
    {
        // A category without a dot is used whole; one ending in a dot yields an empty tag.
        int dot = category.LastIndexOf('.');
        return dot >= 0 ? category[(dot + 1)..] : category;
    }

    /// <summary>
    /// One shared instance serves every BeginScope call; disposing it does nothing.
    /// </summary>
    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();
        public void Dispose() { }
    }
}
