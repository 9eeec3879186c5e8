/*
 * Checks both logging providers on disk. The file logger picks a file for each category from the
 * default map. The SQLite logger writes entries to a table for each mapped category, applies
 * minimum levels per category, and flushes whatever is still queued when it is disposed. Results
 * are read back from the files and from the database over a connection opened without pooling.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Soltenor.Core.Platform.Logging;
using Xunit;

namespace LordaNia.Tests.Libraries;

public sealed class LoggingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lordania-logs-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void File_logger_routes_by_exact_category_then_longest_prefix_then_default()
    {
        // The factory is disposed at the end of this using block, before any file is read, so
        // every line has been written by then.
        using (var factory = LoggerFactory.Create(b => b.AddDnsFirewallFileLogger(o =>
               {
                   o.BaseDirectory = _dir;
                   o.CategoryToFile = FileLoggerExtensions.DefaultCategoryMap();
               })))
        {
            // Each category goes to the file for its exact name or for its longest mapped prefix.
            // A category with no match falls through to app.log.
            factory.CreateLogger("Soltenor.Core.ResolverHost.Engine.DnsFilterBridge").LogInformation("bridge line");
            factory.CreateLogger("LordaNia.Common.Network.Client.ShieldNetworkClient").LogWarning("network line");
            factory.CreateLogger("LordaNia.Service.Workflow.RealCoreEngine").LogError("service line");
            factory.CreateLogger("Something.Else").LogInformation("other line");
            // Debug is below the file logger's minimum, so this line must be absent from app.log.
            factory.CreateLogger("Something.Else").LogDebug("below the minimum");
        }

        Assert.Contains("bridge line", File.ReadAllText(Path.Combine(_dir, "resolver-bridge.log")));
        Assert.Contains("network line", File.ReadAllText(Path.Combine(_dir, "network-stack.log")));
        Assert.Contains("service line", File.ReadAllText(Path.Combine(_dir, "service-host.log")));
        var other = File.ReadAllText(Path.Combine(_dir, "app.log"));
        Assert.Contains("other line", other);
        Assert.DoesNotContain("below the minimum", other);
    }

    [Fact]
    public void Sqlite_logger_routes_mapped_categories_to_their_table_with_their_own_minimum()
    {
        var dbPath = Path.Combine(_dir, "data.db");
        using var factory = LoggerFactory.Create(b => b.AddDnsFirewallSqliteLogger(o =>
        {
            o.DbPath = dbPath;
            // The global minimum is Warning, but the network prefix has its own Information
            // minimum. So the network Information entry is written, while the engine Information
            // entry is dropped.
            o.MinLevel = LogLevel.Warning;
            o.CategoryToTable["LordaNia.Common.Network.Client"] = "NetworkLogs";
            o.CategoryMinLevel["LordaNia.Common.Network.Client"] = LogLevel.Information;
        }));
        factory.CreateLogger("LordaNia.Common.Network.Client.ShieldNetworkClient").LogInformation("GET /urllookup -> 200");
        factory.CreateLogger("LordaNia.Service.Workflow.RealCoreEngine").LogInformation("too low for Diagnostics");
        factory.CreateLogger("LordaNia.Service.Workflow.RealCoreEngine").LogError("engine failed");

        using var connection = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        List<string> network = [], diagnostics = [];
        // Entries are written asynchronously, so the loop polls up to 100 times at 100 ms until
        // both tables have rows. A SqliteException raised while the tables do not exist yet is
        // ignored, and the loop retries.
        for (var i = 0; i < 100 && (network.Count == 0 || diagnostics.Count == 0); i++)
        {
            Thread.Sleep(100);
            if (!File.Exists(dbPath)) continue;
            connection.Open();
            try
            {
                // The Service column holds the last segment of the category, ShieldNetworkClient,
                // as the expected row shows.
                network = Rows(connection, "SELECT Service || ': ' || Message FROM NetworkLogs");
                diagnostics = Rows(connection, "SELECT Level || ' ' || Category || ' ' || Message FROM Diagnostics");
            }
            catch (SqliteException) { }
            // With pooling off, Close really releases the database file between attempts.
            connection.Close();
        }

        Assert.Equal(["ShieldNetworkClient: GET /urllookup -> 200"], network);
        Assert.Equal(["Error LordaNia.Service.Workflow.RealCoreEngine engine failed"], diagnostics);
    }

    [Fact]
    public void Sqlite_logger_writes_the_entries_still_queued_when_it_is_disposed()
    {
        var dbPath = Path.Combine(_dir, "data.db");
        // Disposing the provider at the end of this block must write the queued error, which is
        // why no polling follows.
        using (var provider = new SqliteLoggerProvider(new SqliteLoggerOptions { DbPath = dbPath }))
        {
            provider.CreateLogger("LordaNia.Service.Workflow.RealCoreEngine").LogError("written at shutdown");
        }

        using var connection = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        connection.Open();
        Assert.Equal(["written at shutdown"], Rows(connection, "SELECT Message FROM Diagnostics"));
    }

    /// <summary>
    /// Runs the query and returns column 0 of every row as a string. Each query above joins its
    /// fields into that one text column with ||.
    /// </summary>
    private static List<string> Rows(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(reader.GetString(0));
        return rows;
    }
}
