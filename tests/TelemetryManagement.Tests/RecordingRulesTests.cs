/*
 * Checks the storage rules around DBManager: the row cap of the table, whether TelemetryManager
 * purges stored rows at start, and how long a product session identifier is shared.
 */
using Microsoft.Data.Sqlite;
using Xunit;
using static TelemetryManagement.Tests.TestSupport;

namespace TelemetryManagement.Tests
{
    public class RecordingRulesTests
    {
        private const int maxTableRecordsNumber = 50000;

        [Fact]
        public void AddEvent_StopsAtTheTableCap()
        {
            WriteDefinitions("{}");
            var db = EmptyDB();
            // Fills the table straight through SQLite to one row below the cap. It does so inside
            // one transaction, so the 49,999 inserts commit once instead of each on its own.
            using (var connection = new SqliteConnection("Data Source=" + DbPath))
            {
                connection.Open();
                using var transaction = connection.BeginTransaction();
                using var command = new SqliteCommand("INSERT INTO ESProductTableData (eventData) values (@eventData)", connection, transaction);
                var eventData = command.Parameters.Add("@eventData", SqliteType.Text);
                for (int i = 0; i < maxTableRecordsNumber - 1; i++)
                {
                    eventData.Value = "Filler" + i;
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }

            // The 50,000th row still fits; the next request is dropped without an error, and the
            // count stays 50,000.
            db.ProcessRequest(NewRequest("Prod", "1.0", "LastTaken"));
            Assert.Equal(maxTableRecordsNumber, db.NumberRecordsDB());
            db.ProcessRequest(NewRequest("Prod", "1.0", "Refused"));
            Assert.Equal(maxTableRecordsNumber, db.NumberRecordsDB());
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 2)]
        public void TelemetryManager_PurgesStoredEventsOnlyWhenAsked(bool purgeDb, int rowsLeft)
        {
            WriteDefinitions("{}");
            var db = EmptyDB();
            db.ProcessRequest(NewRequest("Prod", "1.0", "First"));
            db.ProcessRequest(NewRequest("Prod", "1.0", "Second"));
            // This test's manager is closed before TelemetryManager opens the same database file.
            db.CloseDB();

            // With "{}" definitions there is no telemetry service, so shutdown uploads nothing.
            // The two rows stay unless purgeDb empties the table first.
            var manager = new TelemetryManager(status => { }, purgeDb);
            manager.SystemShutDown();

            Assert.Equal(rowsLeft, StoredEvents().Count);
        }

        [Fact]
        public void ProductSessionIdentifier_IsSharedPerProductUntilCleared()
        {
            WriteDefinitions("{}");
            var db = EmptyDB();
            foreach (string product in new[] { "Prod", "Prod", "Other" })
            {
                db.ProcessRequest(NewRequest(product, "1.0", "Ev"));
            }
            db.ClearProductIdentifier("Prod");
            db.ProcessRequest(NewRequest("Prod", "1.0", "Ev"));

            // Field 4 of each row is the product session identifier. Both Prod rows share one,
            // Other gets its own, and after ClearProductIdentifier the next Prod row gets a new
            // one.
            var ids = StoredEvents().ConvertAll(row => row.Split("/@^@/")[4]);
            Assert.Equal(ids[0], ids[1]);
            Assert.NotEqual(ids[0], ids[2]);
            Assert.NotEqual(ids[0], ids[3]);
        }
    }
}
