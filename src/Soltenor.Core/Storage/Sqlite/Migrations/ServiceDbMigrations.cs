/*
 * Holds the SQL that builds each schema version of the service database. The script for version N
 * assumes versions 1 to N-1 were already applied. The int-to-string shape matches the script
 * provider that SqliteMigrationRunner.Migrate calls once for each version above the stored one.
 * CREATE ... IF NOT EXISTS lets a script run over tables that already exist without failing.
 */
using System;

namespace Soltenor.Core.Storage.Sqlite.Migrations;

public static class ServiceDbMigrations
{
	/// <summary>
	/// Must match the highest case in ScriptFor. Raising it without adding a case makes the next
	/// migration throw and roll back.
	/// </summary>
	public const int CurrentVersion = 3;

	/// <summary>
	/// Any version outside 1 to 3, including 0, reaches the throwing arm.
	/// </summary>
	public static string ScriptFor(int version) => version switch
	{
		1 => """
			CREATE TABLE IF NOT EXISTS "NetworkLogs" (
			    "Id"      INTEGER PRIMARY KEY,
			    "Message" TEXT NOT NULL,
			    "Service" TEXT,
			    "Date"    TEXT
			);

			CREATE TABLE IF NOT EXISTS "Options" (
			    "Key"   TEXT NOT NULL,
			    "Value" TEXT NOT NULL,
			    PRIMARY KEY("Key")
			);

			CREATE TABLE IF NOT EXISTS "ResyncLogs" (
			    "Id"      INTEGER PRIMARY KEY,
			    "Message" TEXT NOT NULL,
			    "Service" TEXT,
			    "Date"    TEXT
			);
			""",
		2 => """
			CREATE TABLE IF NOT EXISTS "PreviousDnsConfig" (
			    "Id"           TEXT PRIMARY KEY,
			    "Servers"      TEXT NOT NULL,
			    "SupportsDhcp" INTEGER NOT NULL DEFAULT 1
			);
			""",
		3 => """
			CREATE TABLE IF NOT EXISTS "Diagnostics" (
			    "Id"        INTEGER PRIMARY KEY AUTOINCREMENT,
			    "Date"      TEXT NOT NULL,
			    "Level"     TEXT NOT NULL,
			    "Category"  TEXT NOT NULL,
			    "Message"   TEXT NOT NULL,
			    "Exception" TEXT
			);
			CREATE INDEX IF NOT EXISTS "IX_Diagnostics_Date" ON "Diagnostics"("Date");
			""",
		_ => throw new NotImplementedException($"ServiceDb migration script for version {version} not found"),
	};
}
