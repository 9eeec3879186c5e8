/*
 * Builds a plain-text report of the newest rows in the NetworkLogs table. The service database
 * under common application data is opened read-only, and no migrations run. Any failure, such as a
 * missing file or table, is returned as a one-line message instead of thrown. The finally block
 * releases the connection on both paths.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace Soltenor.Core.Storage.Sqlite;

public static class NetworkLogExporter
{
	private const int DefaultMaxRows = 500;

	public static string BuildNetworkLogReport(string appFolderName, string serviceDbFileName, int maxRows = DefaultMaxRows)
	{
		// Version 0 and a null provider make Open skip migration, which a read-only connection
		// could not write anyway.
		SqliteDatabaseConfig cfg = new SqliteDatabaseConfig(appFolderName, Environment.SpecialFolder.CommonApplicationData, serviceDbFileName, SqliteOpenMode.ReadOnly, 0, null);
		SqliteConnection? conn = null;
		try
		{
			conn = SqliteConnectionHelpers.Open(cfg);
			using SqliteCommand cmd = conn.CreateCommand();
			// Id DESC puts the newest first. With the default of 500, at most 500 lines follow the
			// header.
			cmd.CommandText = "SELECT Date, Service, Message FROM NetworkLogs ORDER BY Id DESC LIMIT @limit";
			cmd.Parameters.Add(new SqliteParameter("@limit", maxRows));
			StringBuilder sb = new StringBuilder();
			sb.AppendLine($"Network requests (most recent {maxRows}, newest first)");
			sb.AppendLine(new string('=', 60));
			int count = 0;
			using SqliteDataReader rdr = cmd.ExecuteReader();
			while (rdr.Read())
			{
				// A NULL column becomes an empty string, so a row with no Service prints as
				// "[date] : message".
				string date = (rdr.IsDBNull(0) ? string.Empty : (rdr.GetValue(0)?.ToString() ?? string.Empty));
				string service = (rdr.IsDBNull(1) ? string.Empty : (rdr.GetValue(1)?.ToString() ?? string.Empty));
				string message = (rdr.IsDBNull(2) ? string.Empty : (rdr.GetValue(2)?.ToString() ?? string.Empty));
				sb.AppendLine($"[{date}] {service}: {message}");
				count++;
			}
			// The header lines are still present, so an empty table gives a header plus this note.
			if (count == 0)
			{
				sb.AppendLine("(no network requests recorded)");
			}
			return sb.ToString();
		}
		catch (Exception ex)
		{
			return "Network request log unavailable: " + ex.Message;
		}
		finally
		{
			SqliteConnectionHelpers.DisposeQuietly(ref conn);
		}
	}
}
