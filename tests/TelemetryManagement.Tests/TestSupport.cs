/*
 * Gives the tests one temporary config folder and the database path inside it. It also writes a
 * definitions file for the service-definitions stub and has helpers to build requests and read
 * back stored rows in event_id order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using TelemetryManagement;
using Xunit;

// The tests share one database file and TelemetryManager's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelemetryManagement.Tests
{
    static class TestSupport
    {
        // ApplicationData is $XDG_CONFIG_HOME on Linux; it must exist, else the database lands in
        // the working folder.
        static readonly string Folder = Directory.CreateTempSubdirectory("telemetry-tests").FullName;

        /// <summary>
        /// Runs before any TestSupport member is used, and each test here calls one before it
        /// builds a DBManager or TelemetryManager.
        /// </summary>
        static TestSupport()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        }

        public static string DbPath => Path.Combine(Folder, @"Examplesoft\Telemetry\ESProductsData.db");

        public static void WriteDefinitions(string legacyJson)
        {
            string path = Path.Combine(Folder, "definitions.json");
            // Wraps the JSON under "Legacy", the key the stub client looks up for
            // Environment.Legacy. The stub rereads the file on each list call, so rewriting it
            // takes effect at once.
            File.WriteAllText(path, "{\"Legacy\": " + legacyJson + "}");
            Environment.SetEnvironmentVariable("SERVICE_DEFINITIONS_FILE", path);
        }

        /// <summary>A DBManager over an empty table.</summary>
        public static DBManager EmptyDB()
        {
            var db = new DBManager();
            db.OpenDB();
            // The database is opened again after the purge, so the returned manager is open over
            // the emptied table.
            db.PurgeDB();
            db.OpenDB();
            return db;
        }

        public static Request NewRequest(string product, string version, string eventName) =>
            new Request("client-1", eventName, product, "proc.exe", version, "2026-12-13T10:00:00Z");

        public static List<string> StoredEvents()
        {
            var rows = new List<string>();
            using var connection = new SqliteConnection("Data Source=" + DbPath);
            connection.Open();
            using var command = new SqliteCommand("SELECT eventData FROM ESProductTableData ORDER BY event_id", connection);
            using var reader = command.ExecuteReader();
            while (reader.Read()) rows.Add(reader.GetString(0));
            return rows;
        }
    }
}
