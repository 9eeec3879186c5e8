/*
 * Loggers, one per category name, push entries through a bounded channel to a single background
 * task that writes them into a SQLite file. The writer opens the database and creates Diagnostics
 * plus one table per distinct other name in CategoryToTable. It then inserts each entry into
 * Diagnostics or into the table named by the entry. Loggers never wait on the database: a full
 * queue discards its oldest entry, and write failures are swallowed. Dispose completes the queue,
 * waits briefly for the writer to drain it, then cancels.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

public sealed class SqliteLoggerProvider : ILoggerProvider
{
    private readonly SqliteLoggerOptions _options;
    /// <summary>
    /// Cancelled only in Dispose, after the drain wait, to abort an open, schema, read or insert
    /// still in progress.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Ordinal keys, so categories that differ only in case get separate loggers.
    /// </summary>
    private readonly ConcurrentDictionary<string, SqliteLogger> _loggers = new(StringComparer.Ordinal);
    private readonly Channel<DiagnosticEntry> _queue;
    private readonly Task _writer;
    private bool _disposed;

    public SqliteLoggerProvider(SqliteLoggerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrEmpty(options.DbPath))
        {
            throw new ArgumentException("DbPath must be set.", nameof(options));
        }

        _options = options;

        // DropOldest keeps logging callers from ever blocking. SingleReader matches the one writer
        // task, while any number of loggers may write.
        _queue = Channel.CreateBounded<DiagnosticEntry>(new BoundedChannelOptions(options.QueueCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        // Started in the constructor, so the database is opened before any logger exists.
        _writer = Task.Run(WriteLoopAsync);
    }

    public ILogger CreateLogger(string categoryName)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SqliteLoggerProvider));
        }
        // Each logger gets Enqueue as its sink, so all categories share this provider's queue.
        return _loggers.GetOrAdd(categoryName,
            name => new SqliteLogger(name, _options, Enqueue));
    }

    private void Enqueue(DiagnosticEntry entry)
    {
        // Never block the calling thread. If the queue is full, DropOldest
        // discards the oldest entry; if writing has been cancelled, the entry
        // is silently dropped.
        _queue.Writer.TryWrite(entry);
    }

    /// <summary>
    /// Doubles embedded quotes for use inside a double-quoted SQLite identifier, e.g. a"b becomes
    /// a""b; null becomes empty.
    /// </summary>
    private static string EscapeIdentifier(string? name)
    {
        return (name ?? string.Empty).Replace("\"", "\"\"");
    }

    private async Task WriteLoopAsync()
    {
        const string EnsureDiagnosticsTableSql = """
            CREATE TABLE IF NOT EXISTS "Diagnostics" (
                "Id"        INTEGER PRIMARY KEY AUTOINCREMENT,
                "Date"      TEXT NOT NULL,
                "Level"     TEXT NOT NULL,
                "Category"  TEXT NOT NULL,
                "Message"   TEXT NOT NULL,
                "Exception" TEXT
            );
            CREATE INDEX IF NOT EXISTS "IX_Diagnostics_Date" ON "Diagnostics"("Date");
            """;

        // AppendFormat puts an escaped table name at {0}; audit tables hold only message, service
        // tag and date.
        const string EnsureAuditTableSqlTemplate = """
            CREATE TABLE IF NOT EXISTS "{0}" (
                "Id"      INTEGER PRIMARY KEY,
                "Message" TEXT NOT NULL,
                "Service" TEXT,
                "Date"    TEXT
            );
            """;

        const string DefaultTable = "Diagnostics";

        const string DiagnosticsInsertSql =
            "INSERT INTO Diagnostics(Date, Level, Category, Message, Exception) VALUES(@date, @level, @category, @message, @exception)";

        SqliteConnection? connection = null;
        try
        {
            var connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = _options.DbPath,
                Mode = SqliteOpenMode.ReadWriteCreate
            };
            connection = new SqliteConnection(connectionStringBuilder.ToString());
            // If opening fails or is cancelled, the outer catches end the writer and nothing is
            // written; entries keep queuing and dropping until Dispose.
            await connection.OpenAsync(_cts.Token).ConfigureAwait(false);

            // Schema failures are ignored and the loop still starts; inserts into a missing table
            // then fail and drop their entries one by one.
            try
            {
                await using var command = connection.CreateCommand();
                var sql = new StringBuilder(EnsureDiagnosticsTableSql);
                // Ensure each audit table routed to via CategoryToTable exists.
                foreach (var extraTable in _options.CategoryToTable.Values
                             .Where(t => !string.Equals(t, DefaultTable, StringComparison.Ordinal))
                             .Distinct(StringComparer.Ordinal))
                {
                    // Filtering out Diagnostics and duplicates puts each table in the script once;
                    // the whole script runs as one command.
                    sql.AppendLine();
                    sql.AppendFormat(EnsureAuditTableSqlTemplate, EscapeIdentifier(extraTable));
                }
                command.CommandText = sql.ToString();
                await command.ExecuteNonQueryAsync(_cts.Token).ConfigureAwait(false);
            }
            catch
            {
            }

            // Ends once Dispose completes the writer and the queue is drained, or when the token
            // is cancelled.
            await foreach (var entry in _queue.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                try
                {
                    await using var command = connection.CreateCommand();

                    // Route audit entries to a dedicated table when the
                    // category is mapped; everything else to the
                    // shared Diagnostics table.
                    if (string.Equals(entry.Table, DefaultTable, StringComparison.Ordinal))
                    {
                        command.CommandText = DiagnosticsInsertSql;
                        // The round-trip o format keeps the full date and time precision as text.
                        command.Parameters.Add(new SqliteParameter("@date", entry.Date.ToString("o")));
                        command.Parameters.Add(new SqliteParameter("@level", entry.Level.ToString()));
                        command.Parameters.Add(new SqliteParameter("@category", entry.Category));
                        command.Parameters.Add(new SqliteParameter("@message", entry.Message));
                        command.Parameters.Add(new SqliteParameter("@exception", (object?)entry.Exception ?? DBNull.Value));
                    }
                    else
                    {
                        // A table name cannot be a parameter, so it is spliced in as an escaped,
                        // quoted identifier.
                        command.CommandText = "INSERT INTO \"" + EscapeIdentifier(entry.Table) +
                            "\"(Message, Service, Date) VALUES(@message, @service, @date)";
                        command.Parameters.Add(new SqliteParameter("@message", entry.Message));
                        command.Parameters.Add(new SqliteParameter("@service", entry.ServiceTag));
                        command.Parameters.Add(new SqliteParameter("@date", entry.Date));
                    }
                    await command.ExecuteNonQueryAsync(_cts.Token).ConfigureAwait(false);
                }
                catch
                {
                    // Never let a logging failure propagate into the service
                    // or emit an unobserved task exception. Entry is dropped.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down — stop writing.
        }
        catch
        {
            // Best-effort writer: on any unexpected failure stop writing to
            // SQLite rather than crashing the process.
        }
        finally
        {
            try
            {
                // Runs on every exit path, including cancellation; a failure while closing is
                // ignored.
                connection?.Dispose();
            }
            catch
            {
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Completing lets ReadAllAsync drain the remaining entries and end; later Enqueue calls
        // fail to write.
        _queue.Writer.TryComplete();

        try
        {
            // Waits at most two seconds; entries still queued after that are lost when the token
            // is cancelled below.
            _writer.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Writer may have thrown or still be flushing; either way dispose
            // is best-effort and must not block indefinitely.
        }

        _cts.Cancel();
        _cts.Dispose();
        // Loggers handed out earlier keep their Enqueue delegate, but the completed queue rejects
        // their entries.
        _loggers.Clear();
    }
}
