using Microsoft.Data.Sqlite;

namespace Soltenor.Core.Storage.Sqlite;

public static class SqliteMigrationRunner
{
	public static void Migrate(SqliteConnection connection, int targetVersion, Func<int, string> scriptProvider)
	{
		int current = GetDatabaseVersion(connection);
		// A database already at or above the target is left alone, with no downgrade.
		if (current >= targetVersion)
		{
			return;
		}
		using SqliteTransaction tx = connection.BeginTransaction();
		try
		{
			for (int v = current + 1; v <= targetVersion; v++)
			{
				ApplyMigration(connection, scriptProvider(v));
			}
			SetDatabaseVersion(connection, targetVersion);
			tx.Commit();
		}
		catch
		{
			tx.Rollback();
			throw;
		}
	}

	private static void ApplyMigration(SqliteConnection connection, string sql)
	{
		using SqliteCommand cmd = connection.CreateCommand();
		// The text may hold several statements, as the version 3 script does, and all of them run.
		cmd.CommandText = sql;
		cmd.ExecuteNonQuery();
	}

	private static int GetDatabaseVersion(SqliteConnection connection)
	{
		using SqliteCommand cmd = connection.CreateCommand();
		cmd.CommandText = "PRAGMA user_version;";
		object? result = cmd.ExecuteScalar();
		// A new database reports 0, so its first migration starts from script 1.
		return (result == null) ? 0 : Convert.ToInt32(result);
	}

	private static void SetDatabaseVersion(SqliteConnection connection, int version)
	{
		using SqliteCommand cmd = connection.CreateCommand();
		cmd.CommandText = $"PRAGMA user_version = {version};";
		cmd.ExecuteNonQuery();
	}
}
