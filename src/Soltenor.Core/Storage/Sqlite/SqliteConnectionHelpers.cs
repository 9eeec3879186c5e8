/*
 * Opens a SQLite connection at a path built from the config. It then brings the schema up to date
 * when the config supplies a version and a script provider. DisposeQuietly is the matching
 * release, tolerating null and close errors.
 */
using Microsoft.Data.Sqlite;

namespace Soltenor.Core.Storage.Sqlite;

public static class SqliteConnectionHelpers
{
	public static SqliteConnection Open(SqliteDatabaseConfig config)
	{
		string path = ResolvePath(config);
		SqliteConnection conn = new SqliteConnection(new SqliteConnectionStringBuilder
		{
			Mode = config.Mode,
			DataSource = path
		}.ToString());
		conn.Open();
		// Both a provider and a positive version are needed. Otherwise the file is opened as is.
		if (config.MigrationScriptProvider != null && config.CurrentVersion > 0)
		{
			try
			{
				SqliteMigrationRunner.Migrate(conn, config.CurrentVersion, config.MigrationScriptProvider);
			}
			catch
			{
				// Disposes the open connection before rethrowing, because the caller never
				// receives it.
				conn.Dispose();
				throw;
			}
		}
		return conn;
	}

	public static void DisposeQuietly(ref SqliteConnection? connection)
	{
		if (connection == null)
		{
			return;
		}
		try
		{
			connection.Close();
			connection.Dispose();
		}
		catch
		{
		}
		// Clearing the caller's variable makes repeated calls no-ops.
		connection = null;
	}

	private static string ResolvePath(SqliteDatabaseConfig config)
	{
		string folder = Path.Combine(Environment.GetFolderPath(config.Folder), config.AppFolderName);
		// Runs even for read-only opens, so the folder exists afterwards.
		Directory.CreateDirectory(folder);
		return Path.Combine(folder, config.FileName);
	}
}
