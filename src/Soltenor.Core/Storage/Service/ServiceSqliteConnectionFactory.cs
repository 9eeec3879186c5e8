using Soltenor.Core.Storage.Sqlite;
using Soltenor.Core.Storage.Sqlite.Migrations;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Storage.Service;

/// <summary>
/// Service-side <see cref="IServiceSqliteConnectionFactory"/> implementation.
/// Owns the two single long-lived connections to the service's SQLite
/// databases and exposes them as shared access points.
/// Both connections are lazily opened on first access.
/// </summary>
public sealed class ServiceSqliteConnectionFactory : IServiceSqliteConnectionFactory
{
    private readonly ILogger<ServiceSqliteConnectionFactory> _logger;

    private readonly SqliteDatabaseConfig _serviceDbConfig;
    private readonly SqliteDatabaseConfig _statisticsDbConfig;

    private SqliteConnection? _serviceDb;
    private SqliteConnection? _statisticsDb;
    /// <summary>
    /// One lock guards both connections, so opening one blocks readers of the other.
    /// </summary>
    private readonly object _lock = new();

    /// <inheritdoc />
    public SqliteConnection? ServiceDb
    {
        get
        {
            lock (_lock)
            {
                // A failed open stores null, so every later access tries again and logs again
                // until one succeeds.
                return _serviceDb ??= TryOpen(_serviceDbConfig, nameof(ServiceDb));
            }
        }
    }

    /// <inheritdoc />
    public SqliteConnection? StatisticsDb
    {
        get
        {
            lock (_lock)
            {
                return _statisticsDb ??= TryOpen(_statisticsDbConfig, nameof(StatisticsDb));
            }
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ServiceSqliteConnectionFactory"/> class.
    /// Every filename/directory value comes from <paramref name="paths"/>
    /// rather than being re-resolved independently per database, so both
    /// connections target the same install tree.
    /// </summary>
    public ServiceSqliteConnectionFactory(
        ILogger<ServiceSqliteConnectionFactory> logger,
        SqliteDbPaths paths)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(paths);

        _serviceDbConfig = new SqliteDatabaseConfig(
            paths.AppFolderName,
            Environment.SpecialFolder.CommonApplicationData,
            paths.ServiceOptionsDbFileName,
            SqliteOpenMode.ReadWriteCreate,
            ServiceDbMigrations.CurrentVersion,
            ServiceDbMigrations.ScriptFor);

        // ReadWrite without Create means a missing statistics file fails to open, and StatisticsDb
        // returns null instead of creating the file.
        _statisticsDbConfig = new SqliteDatabaseConfig(
            paths.AppFolderName,
            Environment.SpecialFolder.CommonApplicationData,
            paths.ServiceStatisticsDbFileName,
            SqliteOpenMode.ReadWrite);
    }

    /// <inheritdoc />
    public void Close()
    {
        // Fields are reset to null, so the next property access lazily reopens the connection.
        lock (_lock)
        {
            SqliteConnectionHelpers.DisposeQuietly(ref _serviceDb);
            SqliteConnectionHelpers.DisposeQuietly(ref _statisticsDb);
        }
    }

    private SqliteConnection? TryOpen(SqliteDatabaseConfig config, string label)
    {
        try
        {
            return SqliteConnectionHelpers.Open(config);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open {Label} ({FileName}).", label, config.FileName);
            return null;
        }
    }
}
