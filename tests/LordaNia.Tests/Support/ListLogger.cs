/*
 * Records every log call as one line made of its level and the formatted message, in a concurrent
 * queue that several threads can add to. IsEnabled is always true, so no level is filtered out.
 * Scopes are ignored.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace LordaNia.Tests.Support;

/// <summary>Keeps every formatted log line, for tests that read what a component reported.</summary>
internal sealed class ListLogger<T> : ILogger<T>
{
    private readonly ConcurrentQueue<string> _lines = new();

    public IReadOnlyList<string> Lines => _lines.ToArray();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// The formatter builds the text now, so each line holds the message as it was at the time of
    /// the call.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        _lines.Enqueue($"{logLevel}: {formatter(state, exception)}");
}
