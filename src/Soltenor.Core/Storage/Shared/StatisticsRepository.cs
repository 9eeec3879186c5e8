using System.Globalization;
using System.Text;
using System.Text.Json;
using Soltenor.Core.Storage.Dtos;
using Soltenor.Core.Storage.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Storage.Shared;

/// <summary>
/// SQLite-backed implementation of <see cref="IStatisticsRepository"/>.
/// Owns the reads and batched deletes against the <c>dns_request_log</c> table,
/// including the EDE-based status classification, so neither the service nor
/// the UI ever has to reimplement that logic.
/// </summary>
public class StatisticsRepository : IStatisticsRepository
{
    private static readonly JsonSerializerOptions EdeJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly Func<SqliteConnection?> _connectionProvider;
    private readonly ILogger<StatisticsRepository> _logger;
    /// <summary>
    /// Rows deleted per statement; one statement deletes at most this many rows.
    /// </summary>
    private const int DeleteBatchSize = 20000;

    public StatisticsRepository(
        Func<SqliteConnection?> connectionProvider,
        ILogger<StatisticsRepository> logger)
    {
        _connectionProvider = connectionProvider ?? throw new ArgumentNullException(nameof(connectionProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public List<StatisticRecord> GetData()
    {
        return ExecuteStatisticsQuery("SELECT * FROM dns_request_log");
    }

    /// <inheritdoc />
    public List<StatisticRecord> GetDataFrom(DateTime from)
    {
        return ExecuteStatisticsQuery("SELECT * FROM dns_request_log WHERE startDate >= @from", from);
    }

    /// <inheritdoc />
    public int DeleteOlderThan(DateTime olderThan)
    {
        var connection = _connectionProvider();
        if (connection is null)
        {
            return 0;
        }

        var totalDeleted = 0;
        try
        {
            int deleted;
            do
            {
                // Locking per batch rather than around the loop lets other users of the shared
                // connection get in between batches.
                lock (connection)
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = "DELETE FROM dns_request_log WHERE id IN (SELECT id FROM dns_request_log WHERE startDate < @olderThan LIMIT @batch)";
                    command.Parameters.Add(new SqliteParameter("@olderThan", olderThan));
                    command.Parameters.Add(new SqliteParameter("@batch", DeleteBatchSize));
                    deleted = command.ExecuteNonQuery();
                }
                totalDeleted += deleted;
            }
            while (deleted >= DeleteBatchSize);
            return totalDeleted;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DeleteOlderThan query failed.");
            // Returns the rows removed by batches that finished before the failure, not zero.
            return totalDeleted;
        }
    }

    /// <inheritdoc />
    public int GetBootstrapFallbackCountFrom(DateTime from)
    {
        var connection = _connectionProvider();
        if (connection is null)
        {
            return 0;
        }

        try
        {
            lock (connection)
            {
                using var command = connection.CreateCommand();
                // Counts PASS rows whose upstream contains "bootstrap:"; SQLite LIKE ignores ASCII
                // case.
                command.CommandText = "SELECT COUNT(*) FROM dns_request_log WHERE startDate >= @from AND upstream LIKE '%bootstrap:%' AND dnsStatus = 'PASS'";
                command.Parameters.Add(new SqliteParameter("@from", from));
                return Convert.ToInt32(command.ExecuteScalar() ?? 0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetBootstrapFallbackCountFrom query failed.");
            return 0;
        }
    }

    /// <inheritdoc />
    public List<string> GetDataForLogs(DateTime from)
    {
        var lines = new List<string>();
        var connection = _connectionProvider();
        if (connection is null)
        {
            return lines;
        }

        try
        {
            lock (connection)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT * FROM dns_request_log WHERE startDate >= @from";
                command.Parameters.Add(new SqliteParameter("@from", from));

                using var reader = command.ExecuteReader();
                // The header row is added even when no rows match, so a successful query gives at
                // least one line.
                lines.Add(BuildHeaderRow(reader));
                while (reader.Read())
                {
                    lines.Add(BuildDataRow(reader));
                }

                return lines;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetDataForLogs: query failed.");
            // On failure any lines already built are dropped and an empty list is returned.
            return new List<string>();
        }
    }

    /// <inheritdoc />
    public Task<List<StatisticRecord>> GetDataAsync(CancellationToken ct = default)
    {
        // These wrappers run the query synchronously on the caller's thread; the token is checked
        // only before it starts.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(GetData());
    }

    /// <inheritdoc />
    public Task<List<StatisticRecord>> GetDataFromAsync(DateTime from, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(GetDataFrom(from));
    }

    /// <inheritdoc />
    public Task<List<string>> GetDataForLogsAsync(DateTime from, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(GetDataForLogs(from));
    }

    private List<StatisticRecord> ExecuteStatisticsQuery(string sql, DateTime? from = null)
    {
        var list = new List<StatisticRecord>();
        var connection = _connectionProvider();
        if (connection is null)
        {
            return list;
        }

        try
        {
            lock (connection)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                if (from.HasValue)
                {
                    command.Parameters.Add(new SqliteParameter("@from", from.Value));
                }

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(MapRow(reader));
                }

                return list;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Query failed.");
            // A failed query gives the same empty list as an empty table; the error appears only
            // in the log.
            return new List<StatisticRecord>();
        }
    }

    private StatisticRecord MapRow(System.Data.Common.DbDataReader reader)
    {
        var status = Status.Scanned;
        var notACustomer = false;
        string? effectiveBlockReason = null;

        var edeOrdinal = reader.GetOrdinal("edeOptions");
        if (!reader.IsDBNull(edeOrdinal))
        {
            var edeOptionsJson = reader.GetString(edeOrdinal);
            try
            {
                var edeOptions = JsonSerializer.Deserialize<List<EdeOptionDto>>(edeOptionsJson, EdeJsonOptions);
                // Only the first option's code decides the status. A null list, an empty list or a
                // missing code gives 0, which is Scanned.
                var ede = edeOptions?.FirstOrDefault()?.Code ?? 0;

                // For options with codes 15 then 4, the row is Blocked because of 15; the 4 is
                // never looked at.
                status = ede is 4 or 15 or 17 ? Status.Blocked : Status.Scanned;
                notACustomer = ede == 18;
                if (edeOptions is not null)
                {
                    // The reason is the first option with non-empty text, which may not be the
                    // option whose code set the status.
                    effectiveBlockReason = edeOptions.FirstOrDefault(option => !string.IsNullOrEmpty(option.Text))?.Text;
                }
            }
            catch (JsonException jsonEx)
            {
                // Unparseable JSON leaves the row Scanned with no reason; the row is still
                // returned.
                _logger.LogError(jsonEx, "Failed to parse edeOptions JSON.");
            }
        }

        return new StatisticRecord
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            Date = ReadStartDate(reader),
            Status = status,
            Url = reader.GetString(reader.GetOrdinal("domain")),
            NotACustomer = notACustomer,
            BlockReason = effectiveBlockReason,
        };
    }

    private static DateTime ReadStartDate(System.Data.Common.DbDataReader reader)
    {
        var ordinal = reader.GetOrdinal("startDate");
        // Text dates are parsed with the invariant culture. Text without an offset is taken as
        // local time, and the result is converted to local time.
        if (!reader.IsDBNull(ordinal) && reader.GetFieldType(ordinal) == typeof(string)
            && DateTimeOffset.TryParse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.None, out var offset))
        {
            return offset.LocalDateTime;
        }

        // Non-text values and unparseable text fall back to the provider's GetDateTime. If that
        // throws, the calling query returns an empty list.
        return reader.GetDateTime(ordinal);
    }

    private static string BuildHeaderRow(System.Data.Common.DbDataReader reader)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (i > 0) sb.Append(" | ");
            sb.Append(reader.GetName(i));
        }
        return sb.ToString();
    }

    private static string BuildDataRow(System.Data.Common.DbDataReader reader)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (i > 0) sb.Append(" | ");
            // A database NULL is written as the literal text NULL.
            sb.Append(reader.IsDBNull(i) ? "NULL" : reader[i].ToString());
        }
        return sb.ToString();
    }
}
