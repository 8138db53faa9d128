/*
 * Checks, through DBManager and a direct read of the table, how a processed request becomes one
 * row and which requests a denylist drops.
 */
using System;
using System.Linq;
using Xunit;
using static TelemetryManagement.Tests.TestSupport;

namespace TelemetryManagement.Tests
{
    public class DBManagerTests
    {
        [Fact]
        public void ProcessRequest_StoresEachEventWithBuiltInFieldsAndProperties()
        {
            WriteDefinitions("{}");
            var db = EmptyDB();

            var first = NewRequest("Prod", "1.0", "Started");
            first.AddPropertyToEvent("mode", "fast");
            // A repeated property name keeps its first value: the row holds "mode", "fast" and no
            // "slow".
            first.AddPropertyToEvent("mode", "slow");
            db.ProcessRequest(first);
            var second = NewRequest("Prod", "1.0", "Stopped");
            second.AddPropertyToEvent("code", "7");
            db.ProcessRequest(second);

            Assert.Equal(2, db.NumberRecordsDB());
            var rows = StoredEvents();
            // A row is fields joined by "/@^@/": the event name, then name and value pairs, with
            // the built-ins first and the event's own properties last.
            string[] fields = rows[0].Split("/@^@/");
            Assert.Equal(new[] { "Started", "Built-in-Client-Session-Identifier", "client-1", "Built-in-Product-Session-Identifier" }, fields.Take(4));
            // Field 4, the product session identifier, is skipped because its value isn't fixed by
            // the request.
            Assert.Equal(new[] { "Built-in-Product-Name", "Prod", "Built-in-Process-Name", "proc.exe",
                "Built-in-Product-Version", "1.0", "Built-in-Occurrence-Time", "2026-12-13T10:00:00Z", "mode", "fast" }, fields.Skip(5));
            Assert.StartsWith("Stopped/@^@/", rows[1]);
            Assert.EndsWith("/@^@/code/@^@/7", rows[1]);
        }

        [Fact]
        public void ProcessRequest_DropsDenylistedEvents()
        {
            // In these rules "*" matches any product or version, and a version starting "|"
            // matches that version or later, as "Later" shows. "-" matches earlier versions, and
            // any other version matches only itself.
            WriteDefinitions(@"{""DatapointDenylistServices"": [{""Denylist"": [
                {""Product"": ""*"", ""Version"": ""1.0"", ""Name"": ""AnyProduct""},
                {""Product"": ""Prod"", ""Version"": ""*"", ""Name"": ""AnyVersion""},
                {""Product"": ""Prod"", ""Version"": ""|2.0"", ""Name"": ""Later""},
                {""Product"": ""Prod"", ""Version"": ""-2.0"", ""Name"": ""Earlier""},
                {""Product"": ""Prod"", ""Version"": ""1.0"", ""Name"": ""Exact""}]}]}");
            var db = EmptyDB();

            // Each case says whether the request should survive. 10.0 is dropped under "|2.0" and
            // kept under "-2.0", so versions compare as numbers, not text. "prod" with "EXACT" is
            // dropped, so product and name match ignoring case.
            var cases = new (string Product, string Version, string Name, bool Stored)[]
            {
                ("Other", "1.0", "AnyProduct", false), ("Other", "2.0", "AnyProduct", true),
                ("Prod", "9.9", "AnyVersion", false), ("Other", "9.9", "AnyVersion", true),
                ("Prod", "2.0", "Later", false), ("Prod", "3.0", "Later", false), ("Prod", "1.0", "Later", true), ("Prod", "10.0", "Later", false),
                ("Prod", "1.0", "Earlier", false), ("Prod", "3.0", "Earlier", true), ("Prod", "10.0", "Earlier", true),
                ("Prod", "1.0", "Exact", false), ("prod", "1.0", "EXACT", false),
                ("Prod", "1.1", "Exact", true), ("Prod", "1.0", "Other", true),
            };
            foreach (var c in cases)
            {
                int before = db.NumberRecordsDB();
                db.ProcessRequest(NewRequest(c.Product, c.Version, c.Name));
                // A request counts as stored only when the row count grows by exactly one.
                Assert.True(c.Stored == (db.NumberRecordsDB() == before + 1), $"{c.Product} {c.Version} {c.Name} stored should be {c.Stored}");
            }
        }
    }
}
