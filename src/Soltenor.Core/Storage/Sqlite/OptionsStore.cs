/*
 * Reads and writes string values in the Options key-value table over a connection the caller owns
 * and keeps open. Each call locks on the connection object, so threads sharing one connection run
 * these commands one at a time. A null connection makes reads return null but makes writes throw.
 */
using Microsoft.Data.Sqlite;

namespace Soltenor.Core.Storage.Sqlite;

public static class OptionsStore
{
	public static string? ReadValue(SqliteConnection? connection, string key)
	{
		if (connection == null)
		{
			return null;
		}
		lock (connection)
		{
			using SqliteCommand cmd = connection.CreateCommand();
			cmd.CommandText = "SELECT Value FROM Options WHERE Key = @key";
			cmd.Parameters.Add(new SqliteParameter("@key", key));
			// A missing key gives a null scalar. A non-string value also gives null through the
			// "as" cast.
			return cmd.ExecuteScalar() as string;
		}
	}

	public static void WriteValue(SqliteConnection? connection, string key, string value)
	{
		if (connection == null)
		{
			throw new InvalidOperationException("Database connection is not available");
		}
		lock (connection)
		{
			using SqliteCommand cmd = connection.CreateCommand();
			// Key is the primary key, so an existing row for the key is replaced, not duplicated.
			cmd.CommandText = "INSERT OR REPLACE INTO Options (Key, Value) VALUES (@key, @value)";
			cmd.Parameters.Add(new SqliteParameter("@key", key));
			cmd.Parameters.Add(new SqliteParameter("@value", value));
			cmd.ExecuteNonQuery();
		}
	}

	public static bool TryReadBool(SqliteConnection? connection, string key, bool defaultValue)
	{
		string? text = ReadValue(connection, key);
		// Accepts "true" or "false" in any letter case. A missing key, a null connection, or a
		// value such as "1" returns defaultValue.
		if (!bool.TryParse(text, out var result))
		{
			return defaultValue;
		}
		return result;
	}
}
