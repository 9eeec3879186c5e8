namespace Soltenor.Core.Storage.Sqlite;

/// <summary>
/// Holds an app folder name and two database file names.
/// </summary>
public sealed record SqliteDbPaths(string AppFolderName, string ServiceOptionsDbFileName, string ServiceStatisticsDbFileName);
