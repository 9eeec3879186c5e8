/*
 * Exposes the service and statistics SQLite connections plus a Close method.
 */
using Microsoft.Data.Sqlite;

namespace Soltenor.Core.Storage.Service;

public interface IServiceSqliteConnectionFactory
{
    SqliteConnection ServiceDb { get; }
    SqliteConnection StatisticsDb { get; }

    void Close();
}
