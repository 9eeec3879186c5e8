/*
 * Tests the SQLite storage layer in a temporary directory: the migration runner, the options
 * store, and the statistics repository that reads a DNS request log. Each migration version must
 * run only once, and a failed migration must roll back as a whole. The repository is checked for
 * how it classifies requests, counts fallbacks and deletes old rows, and for what it answers when
 * there is no database.
 */
using LordaNia.Tests.Support;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Soltenor.Core.Storage.Models;
using Soltenor.Core.Storage.Shared;
using Soltenor.Core.Storage.Sqlite;
using Soltenor.Core.Storage.Sqlite.Migrations;
using Xunit;

namespace LordaNia.Tests.Libraries;

public sealed class StorageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lordania-storage-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Migrations_run_once_up_to_the_target_and_options_fall_back_when_missing_or_unparsable()
    {
        // Pooling is off so that disposing the connection releases the file, letting the directory
        // be deleted.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_dir, "data.db")};Pooling=False");
        connection.Open();
        var applied = new List<int>();
        // Wraps the real scripts and records every version the runner asks for.
        string Script(int v) { applied.Add(v); return ServiceDbMigrations.ScriptFor(v); }

        SqliteMigrationRunner.Migrate(connection, 2, Script);
        SqliteMigrationRunner.Migrate(connection, ServiceDbMigrations.CurrentVersion, Script);
        SqliteMigrationRunner.Migrate(connection, ServiceDbMigrations.CurrentVersion, Script);

        // The first call applies 1 and 2, the second applies only 3, and the third applies
        // nothing. So the runner keeps the applied version in the database and resumes after it.
        Assert.Equal([1, 2, 3], applied);
        OptionsStore.WriteValue(connection, "Flag", "True");
        OptionsStore.WriteValue(connection, "Garbled", "yes please");
        Assert.True(OptionsStore.TryReadBool(connection, "Flag", defaultValue: false));
        // The stored text cannot be read as a bool, so the default true comes back.
        Assert.True(OptionsStore.TryReadBool(connection, "Garbled", defaultValue: true));
        Assert.False(OptionsStore.TryReadBool(connection, "Missing", defaultValue: false));
        // A null connection also yields the default instead of throwing.
        Assert.False(OptionsStore.TryReadBool(null, "Flag", defaultValue: false));
    }

    [Fact]
    public void Migration_failure_rolls_back_every_step()
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_dir, "broken.db")};Pooling=False");
        connection.Open();

        // Step 1 runs and step 2 fails, yet no Options table may remain, so both steps must be
        // undone together.
        Assert.ThrowsAny<SqliteException>(() =>
            SqliteMigrationRunner.Migrate(connection, 2, v => v == 1 ? ServiceDbMigrations.ScriptFor(1) : "NOT SQL"));

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name = 'Options'";
        Assert.Equal(0L, command.ExecuteScalar());
    }

    [Fact]
    public void StatisticsRepository_classifies_by_ede_counts_bootstrap_fallbacks_and_deletes_in_batches()
    {
        var log = new RequestLog(Path.Combine(_dir, "dns_log.db"));
        var now = DateTime.Now;
        // Here the EDE codes 15, 4 and 17 count as blocked, 3 does not, and 18 sets NotACustomer
        // instead. The text passed with an EDE becomes the record's BlockReason.
        log.Add("malware.test.", now.AddMinutes(-1), RequestLog.Ede(15, "SOLTENOR Canadian Shield - Malware Blocked"));
        log.Add("censored.test.", now.AddMinutes(-1), RequestLog.Ede(4));
        log.Add("filtered.test.", now.AddMinutes(-1), RequestLog.Ede(17));
        log.Add("stale.test.", now.AddMinutes(-1), RequestLog.Ede(3, "Stale answer"));
        log.Add("stranger.test.", now.AddMinutes(-1), RequestLog.Ede(18));
        log.Add("plain.test.", now.AddMinutes(-1));
        // Of the three rows with a bootstrap upstream, only this one counts. The SERVFAIL row
        // failed, and the third row is three days old, outside the one-hour window.
        log.Add("fallback.test.", now.AddMinutes(-1), upstream: "bootstrap:9.9.9.9:53");
        log.Add("failed-fallback.test.", now.AddMinutes(-1), upstream: "bootstrap:9.9.9.9:53", status: "SERVFAIL");
        log.Add("old-fallback.test.", now.AddDays(-3), upstream: "bootstrap:9.9.9.9:53");
        using var connection = log.Open();
        var repository = new StatisticsRepository(() => connection, NullLogger<StatisticsRepository>.Instance);

        var records = repository.GetData().ToDictionary(r => r.Url!);

        Assert.Equal(["malware.test.", "censored.test.", "filtered.test."],
            records.Values.Where(r => r.Status == Status.Blocked).Select(r => r.Url));
        Assert.Equal("SOLTENOR Canadian Shield - Malware Blocked", records["malware.test."].BlockReason);
        Assert.Equal(["stranger.test."], records.Values.Where(r => r.NotACustomer).Select(r => r.Url));
        Assert.Equal(1, repository.GetBootstrapFallbackCountFrom(now.AddHours(-1)));
        // The export line for a request with no EDE shows NULL followed by the server name
        // soltenor-protected.
        Assert.Contains(repository.GetDataForLogs(now.AddHours(-1)), line => line.Contains("| plain.test. | NULL | soltenor-protected |"));

        log.AddMany(4500, now.AddDays(-2));
        // The 4500 rows at two days old, plus old-fallback.test at three days, are older than one
        // day, so 4501 rows are deleted. That leaves 9 - 1 = 8 records.
        Assert.Equal(4501, repository.DeleteOlderThan(now.AddDays(-1)));
        Assert.Equal(8, repository.GetData().Count);
    }

    [Fact]
    public void StatisticsRepository_answers_empty_without_a_database()
    {
        // A connection factory that returns null means there is no database. Reads then yield an
        // empty list, and deletes report 0.
        var repository = new StatisticsRepository(() => null, NullLogger<StatisticsRepository>.Instance);
        Assert.Empty(repository.GetData());
        Assert.Equal(0, repository.DeleteOlderThan(DateTime.Now));
    }
}
