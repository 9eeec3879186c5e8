/*
 * Creates a test request-log table in a SQLite file and fills it with rows. The constructor
 * creates the table if it is missing, Add inserts one row, and AddMany inserts many rows in a
 * single transaction. Each write opens and disposes its own connection. Times are stored as text
 * with seven fractional digits.
 */
using Microsoft.Data.Sqlite;

namespace LordaNia.Tests.Support;

/// <summary>A resolver request log (dns_request_log); times are local, in SQLite's text form.</summary>
internal sealed class RequestLog
{
    private readonly string _connectionString;

    public RequestLog(string path)
    {
        // With pooling off, disposing a connection releases the file rather than leaving it held
        // in a pool.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        Execute("""
            CREATE TABLE IF NOT EXISTS dns_request_log (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                startDate TEXT NOT NULL,
                domain TEXT NOT NULL,
                edeOptions TEXT,
                upstream TEXT,
                dnsStatus TEXT)
            """);
    }

    /// <summary>
    /// Builds a one-element JSON array, for example Ede(15) gives [{"code":15}] and Ede(15, "x")
    /// gives [{"code":15,"text":"x"}].
    /// </summary>
    public static string Ede(int code, string? text = null) =>
        text is null ? $$"""[{"code":{{code}}}]""" : $$"""[{"code":{{code}},"text":"{{text}}"}]""";

    public void Add(string domain, DateTime at, string? edeOptions = null, string upstream = "soltenor-protected", string status = "PASS") =>
        Execute("INSERT INTO dns_request_log (startDate, domain, edeOptions, upstream, dnsStatus) VALUES (@d, @n, @e, @u, @s)",
            ("@d", at.ToString("yyyy-MM-dd HH:mm:ss.fffffff")), ("@n", domain), ("@e", (object?)edeOptions ?? DBNull.Value), ("@u", upstream), ("@s", status));

    public void AddMany(int count, DateTime at)
    {
        using var connection = Open();
        // All inserts commit together at the end. If one throws, disposing the uncommitted
        // transaction rolls back every row, and a count of zero or less inserts nothing.
        using var transaction = connection.BeginTransaction();
        for (var i = 0; i < count; i++)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO dns_request_log (startDate, domain, dnsStatus) VALUES (@d, @n, 'PASS')";
            command.Parameters.AddWithValue("@d", at.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            command.Parameters.AddWithValue("@n", $"bulk{i}.test.");
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }
}
