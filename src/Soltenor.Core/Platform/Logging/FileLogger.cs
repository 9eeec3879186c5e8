/*
 * Turns each log call into one text entry made of the local timestamp, level, category and
 * message, plus the exception text if there is one, and hands it to a sink looked up by category.
 * The level is checked before the formatter runs, so disabled calls cost only a comparison. Scopes
 * are accepted but discarded through a shared no-op disposable. The sink is looked up again on
 * every entry rather than held by the logger.
 */
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

internal sealed class FileLogger : ILogger
{
    private readonly string _category;
    private readonly FileLoggerOptions _options;
    /// <summary>
    /// Called with this logger's category on every written entry, so the logger keeps no sink
    /// reference of its own.
    /// </summary>
    private readonly Func<string, FileLoggerProvider.FileSink> _sinkResolver;

    public FileLogger(
        string category,
        FileLoggerOptions options,
        Func<string, FileLoggerProvider.FileSink> sinkResolver)
    {
        _category = category;
        _options = options;
        _sinkResolver = sinkResolver;
    }

    public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

    /// <summary>
    /// LogLevel.None is the highest enum value, so a MinLevel of None lets nothing through; with
    /// MinLevel Warning, Warning, Error and Critical pass and Information is dropped.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel)
        => logLevel >= _options.MinLevel && logLevel != LogLevel.None;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        // The null check comes after the level test, so a call at a disabled level with a null
        // formatter returns quietly instead of throwing.
        ArgumentNullException.ThrowIfNull(formatter);

        var message = formatter(state, exception);

        // An empty message with an exception is still written; only entries with neither a message
        // nor an exception are dropped.
        if (string.IsNullOrEmpty(message) && exception is null)
            return;

        // DateTime.Now gives local time with no offset, so entries written on either side of a
        // clock or time-zone change do not sort by text.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {_category}: {message}";

        // The exception's full text follows on new lines, so one entry can span several lines in
        // the output.
        if (exception != null)
            line += Environment.NewLine + exception;
        
        // Hand the line to the sink resolved for this category.
        _sinkResolver(_category)
            .Append(line);
    }

    /// <summary>
    /// One shared instance serves every BeginScope call, so scope state is never stored or written.
    /// </summary>
    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new NullScope();
        public void Dispose() { }
    }
}
