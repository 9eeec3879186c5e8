using Microsoft.Data.Sqlite;

namespace Soltenor.Core.Storage.Sqlite;

/// <summary>
/// Describes how to open one SQLite file. CurrentVersion 0 or a null provider disables migration.
/// </summary>
public sealed record SqliteDatabaseConfig(string AppFolderName, Environment.SpecialFolder Folder, string FileName, SqliteOpenMode Mode, int CurrentVersion = 0, Func<int, string>? MigrationScriptProvider = null);
