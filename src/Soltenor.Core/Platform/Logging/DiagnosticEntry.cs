using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

// One row in a SQLite log table.
internal readonly record struct DiagnosticEntry(
    DateTime Date,
    LogLevel Level,
    string Category,
    string Table,
    string ServiceTag,
    string Message,
    string? Exception);
