/*
 * Stores telemetry events in a one-table SQLite file under the application-data folder, drops
 * those that match a denylist fetched from a service, and hands stored rows to EventSender for
 * upload. ProcessRequest opens the database and appends one serialized row per Request. ReadEvent
 * sends rows oldest first and returns how many went out, and DeleteEvent then removes that many of
 * the oldest rows. The connection, denylist and identifier state are guarded by thisLock, which is
 * re-entrant, so AddEvent can call the other locking methods while it holds it. A timer refreshes
 * the denylist every five hours, using DisabledDatapoint's comparers to dedupe and match entries.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using ServiceDefinitions;
using ServiceDefinitionsClient;

namespace TelemetryManagement
{
    public class DBManager
    {
        /// <summary>
        /// Created by the first OpenDB and kept after CloseDB, so a later OpenDB reopens the same
        /// object; every query method assumes OpenDB has already run.
        /// </summary>
        private SqliteConnection m_dbConnection;
        private readonly EventSender eventSender = new();
        private const int maxTableRecordsNumber = 50000;
        private const string TelemetrySubpath = @"Examplesoft\Telemetry\ESProductsData.db";
        private const string TelemetryTableName = "ESProductTableData";
        private readonly object thisLock = new();
        /// <summary>
        /// Maps a product name to a GUID made on first use, so all events of one product share an
        /// identifier until ClearProductIdentifier drops it.
        /// </summary>
        private Dictionary<string, string> ProductIdentifier { get; } = new();
        private static readonly int DatapointsTimerElapse = 18000000; // 5 hours in ms
        private System.Threading.Timer DatapointsTimer;
        /// <summary>
        /// Null until a fetch returns at least one service; it is replaced whole and never edited
        /// in place, so Blacklisted sees either the old set or the new one.
        /// </summary>
        private HashSet<DisabledDatapoint> DisabledDatapoints;

        public DBManager()
        {
            // The denylist is fetched before the constructor returns, so early requests are
            // already filtered if the fetch succeeds; the timer repeats the fetch every five
            // hours.
            QueryDatapoints();
            DatapointsTimer = new System.Threading.Timer(DatapointsTimerCallback, this, DatapointsTimerElapse, DatapointsTimerElapse);
        }

        public void ProcessRequest(Request request)
        {
            // OpenDB runs first so the connection is open and the table exists before the insert;
            // the two calls take the lock separately.
            OpenDB();
            AddEvent(request);
        }

        public void OpenDB()
        {
            lock (thisLock)
            {
                string telemetrypath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), TelemetrySubpath);
                if (m_dbConnection == null)
                {
                    var connectionStringBuilder =
                        new SqliteConnectionStringBuilder()
                        {
                            DataSource = telemetrypath,
                            Mode = SqliteOpenMode.ReadWriteCreate
                        };
                    m_dbConnection =
                        new SqliteConnection(connectionStringBuilder.ConnectionString);
                }

                if (m_dbConnection.State != ConnectionState.Open)
                {
                    m_dbConnection.Open();
                }

                // IF NOT EXISTS makes this a no-op on most calls, and it recreates the table after
                // PurgeDB has dropped it.
                CreateDB();
            }
        }

        /// <summary>
        /// Drops the whole table, not just its rows; the connection must already be open from
        /// OpenDB, and the next OpenDB creates an empty table.
        /// </summary>
        public void PurgeDB()
        {
            lock (thisLock)
            {
                DestroyDB();
            }
        }

        private void CreateDB()
        {
            // event_id is the rowid, so it grows with each insert and sets the order used by
            // ReadEvent and DeleteEvent.
            using (var command = new SqliteCommand(
                      "CREATE TABLE IF NOT EXISTS " + TelemetryTableName + " (event_id INTEGER PRIMARY KEY ASC, eventData TEXT)", m_dbConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        private void DestroyDB()
        {
            using (var command = new SqliteCommand(
                       "DROP TABLE IF EXISTS " + TelemetryTableName, m_dbConnection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Serializes the request into one text row: the event name, then key/value pairs joined by
        /// the separator, with the built-in fields first and the request's own properties after
        /// them. For example, a request named Start from client c1 begins
        /// "Start/@^@/Built-in-Client-Session-Identifier/@^@/c1/@^@/...", which EventSender splits
        /// back into a name and a dictionary.
        /// </summary>
        private void AddEvent(Request request)
        {
            lock (thisLock)
            {
                // The cap is checked before the insert, so the table holds at most
                // maxTableRecordsNumber rows; past that, new events are dropped rather than
                // evicting old ones.
                if (!Blacklisted(request) && NumberRecordsDB() < maxTableRecordsNumber)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(request.EventName);
                    sb.Append("/@^@/Built-in-Client-Session-Identifier/@^@/");
                    sb.Append(request.ClientIdentifier);

                    sb.Append("/@^@/Built-in-Product-Session-Identifier/@^@/");
                    sb.Append(GetProductIdentifier(request.Product));

                    sb.Append("/@^@/Built-in-Product-Name/@^@/");
                    sb.Append(request.Product);
                    sb.Append("/@^@/Built-in-Process-Name/@^@/");
                    sb.Append(request.Process);
                    sb.Append("/@^@/Built-in-Product-Version/@^@/");
                    sb.Append(request.Version);
                    sb.Append("/@^@/Built-in-Occurrence-Time/@^@/");
                    sb.Append(request.EventOccuranceTime);

                    // A property key that repeats a built-in name is written again, and
                    // EventSender keeps the first occurrence.
                    foreach (KeyValuePair<string, string> property in request.DataPointProperties)
                    {
                        sb.Append("/@^@/");
                        sb.Append(property.Key);
                        sb.Append("/@^@/");
                        sb.Append(property.Value.ToString());
                    }

                    using (var command = new SqliteCommand(
			  "INSERT INTO " + TelemetryTableName + " (eventData) values (@eventData)", m_dbConnection))
                    {
                        command.Parameters.AddWithValue("@eventData", sb.ToString());
                        command.ExecuteNonQuery();
                    }
                }
                // Runs whether the row was stored, denied or dropped by the cap, so the caller
                // always gets the request back with no properties.
                request.DataPointProperties.Clear();
            }
        }

        /// <summary>
        /// Deletes the limit oldest rows by event_id. Given ReadEvent's count, these are exactly
        /// the rows just sent, because sending also goes in ascending event_id order and stops at
        /// the first failure. A limit of 0 deletes nothing.
        /// </summary>
        public void DeleteEvent(int limit)
        {
            lock (thisLock)
            {
                using (var command = new SqliteCommand(
                           "DELETE FROM " + TelemetryTableName + @" where event_id IN( SELECT event_id FROM " + TelemetryTableName +
                           @" ORDER BY event_id ASC LIMIT " + limit + ")", m_dbConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sends stored rows oldest first and returns how many were sent before the first refusal;
        /// the rest stay for the next pass. If no telemetry client can be set up, the first send
        /// returns false and the count is 0.
        /// </summary>
        public int ReadEvent()
        {
            int record_count = 0;
            lock (thisLock)
            {
                using (var command = new SqliteCommand(
                        "SELECT * FROM " + TelemetryTableName + " ORDER BY event_id ASC", m_dbConnection))
                {
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column 1 is eventData, since the table is created with event_id
                            // followed by eventData.
                            if (!eventSender.SendEvent(reader.GetValue(1).ToString()))
                            {
                                break;
                            }
                            record_count++;
                        }
                        reader.Close();
                    }
                    eventSender.Flush();
                }
            }
            return record_count;
        }

        public void CloseDB()
        {
            lock (thisLock)
            {
                if (m_dbConnection == null)
                {
                    return;
                }
                m_dbConnection.Close();
            }
        }

        /// <summary>
        /// Needs the table to exist, and AddEvent calls it for every request it checks.
        /// </summary>
        public int NumberRecordsDB()
        {
            int numberOfRecords = 0;
            lock (thisLock)
            {
                using (var command = new SqliteCommand(
                        "SELECT COUNT(*) FROM " + TelemetryTableName, m_dbConnection))
                {
                    numberOfRecords = System.Convert.ToInt32(command.ExecuteScalar());
                }
            }
            return numberOfRecords;
        }

        public void ClearProductIdentifier(string product)
        {
            lock (thisLock)
            {
                ProductIdentifier.Remove(product);
            }
        }

        private string GetProductIdentifier(string product)
        {
            lock (thisLock)
            {
                string identifier = null;
                if (ProductIdentifier.TryGetValue(product, out identifier))
                {
                    return identifier;
                }

                identifier = System.Guid.NewGuid().ToString();
                ProductIdentifier.Add(product, identifier);
                return identifier;
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread; any exception from the refresh is swallowed, so a failed
        /// refresh leaves the previous denylist in place.
        /// </summary>
        private static void DatapointsTimerCallback(object context)
        {
            try
            {
                if (context is not DBManager dbManager) return;
                dbManager.QueryDatapoints();
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Builds the new set outside the lock and swaps it in at the end, so filtering does not
        /// wait on the service call. A failed call or an empty service list returns early and keeps
        /// the current set, and services with a null Denylist are skipped.
        /// </summary>
        private void QueryDatapoints()
        {
            var client = ServiceDefinitionClient.CreateClient(ServiceDefinitionClient.Environment.Legacy);
            List<DatapointDenylistService> denylistServices = null;
            try
            {
                denylistServices = client.DatapointDenylistServices();
            }
            catch (System.Exception) {  }
            if (denylistServices == null || denylistServices.Count < 1) return;

            // The Add comparer treats entries as equal when product, version and name match
            // ignoring case, so duplicates across services collapse; '*' and version prefixes are
            // compared as plain text here.
            HashSet<DisabledDatapoint> datapoints = new HashSet<DisabledDatapoint>(new DisabledDatapoint.Add());
            foreach(var denylist in denylistServices)
            {
                if(denylist.Denylist != null)
                {
                    foreach(var datapoint in denylist.Denylist)
                    {
                        var disabledDatapoint = new DisabledDatapoint { Product = datapoint.Product, Version = datapoint.Version, Name = datapoint.Name };
                        datapoints.Add(disabledDatapoint);
                    }
                }            
            }
            lock(thisLock) { DisabledDatapoints = datapoints; }
        }

        /// <summary>
        /// Builds a datapoint from the request's product, version and event name and tests it
        /// against the denylist. Enumerable.Contains with a comparer walks the entries and calls
        /// the Contains comparer's Equals on each instead of hashing, which is what lets wildcard
        /// and range entries match.
        /// </summary>
        private bool Blacklisted(Request request)
        {
            lock (thisLock)
            {
                // Until a fetch has succeeded, nothing is denied.
                if (DisabledDatapoints == null) return false;
                var disabledDatapoint = new DisabledDatapoint { Product = request.Product, Version = request.Version, Name = request.EventName };
                return DisabledDatapoints.Contains(disabledDatapoint, new DisabledDatapoint.Contains());
            }
        }
    }

    /// <summary>
    /// One denylist entry or one request's identity; every comparer treats a null field as an empty
    /// string.
    /// </summary>
    class DisabledDatapoint
    {
        public DisabledDatapoint() { }
        public string Product { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Equality needs all three fields to match under the subclass's rules; the hash is the sum
        /// of case-insensitive hashes of the three fields.
        /// </summary>
        public abstract class Comparer : IEqualityComparer<DisabledDatapoint>
        {
            protected abstract bool CompareProduct(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint);
            protected abstract bool CompareVersion(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint);
            protected abstract bool CompareName(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint);

            public bool Equals(DisabledDatapoint left, DisabledDatapoint right)
            {
                return CompareProduct(left, right) && CompareVersion(left, right) && CompareName(left, right);
            }

            public int GetHashCode(DisabledDatapoint instance)
            {
                return System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(instance?.Product ?? string.Empty)
                    + System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(instance?.Version ?? string.Empty)
                    + System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(instance?.Name ?? string.Empty);
            }
        }

        public class Add : Comparer
        {
            protected override bool CompareProduct(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint)
            {
                string leftProduct = leftDatapoint?.Product ?? string.Empty;
                string rightProduct = rightDatapoint?.Product ?? string.Empty;
                return string.Compare(leftProduct, rightProduct, true) == 0;
            }

            protected override bool CompareVersion(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint)
            {
                string leftVersion = leftDatapoint?.Version ?? string.Empty;
                string rightVersion = rightDatapoint?.Version ?? string.Empty;
                return string.Compare(leftVersion, rightVersion, true) == 0;
            }

            protected override bool CompareName(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint)
            {
                string leftName = leftDatapoint?.Name ?? string.Empty;
                string rightName = rightDatapoint?.Name ?? string.Empty;
                return string.Compare(leftName, rightName, true) == 0;
            }
        }

        /// <summary>
        /// Match used for lookups: '*' in product or version on either side matches anything, a
        /// version prefixed with '|' is a lower bound, one prefixed with '-' is an upper bound, and
        /// names must match exactly, ignoring case.
        /// </summary>
        public class Contains : Comparer
        {
            private readonly string WildcardString = @"*";
            private readonly char AndAfterPrefix = '|';
            private readonly char AndBeforePrefix = '-';

            protected override bool CompareProduct(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint)
            {
                string leftProduct = leftDatapoint?.Product ?? string.Empty;
                string rightProduct = rightDatapoint?.Product ?? string.Empty;

                if(string.Compare(leftProduct, WildcardString, true) == 0 || string.Compare(rightProduct, WildcardString, true) == 0)
                {
                    return true;
                }
                
                return string.Compare(leftProduct, rightProduct, true) == 0;
            }

            protected override bool CompareVersion(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint)
            {
                string leftVersion = leftDatapoint?.Version ?? string.Empty;
                string rightVersion = rightDatapoint?.Version ?? string.Empty;
                
                if(string.Compare(leftVersion, WildcardString, true) == 0 || string.Compare(rightVersion, WildcardString, true) == 0)
                {
                    return true;
                }

                // FirstOrDefault yields '\0' for an empty version, so an empty version carries no
                // prefix.
                bool leftVersionGreaterEqual = leftVersion.FirstOrDefault() == AndAfterPrefix;
                bool leftVersionLessEqual = leftVersion.FirstOrDefault() == AndBeforePrefix;

                if(leftVersionGreaterEqual || leftVersionLessEqual)
                {
                    leftVersion = leftVersion.Substring(1);
                }

                bool rightVersionGreaterEqual = rightVersion.FirstOrDefault() == AndAfterPrefix;
                bool rightVersionLessEqual = rightVersion.FirstOrDefault() == AndBeforePrefix;

                if(rightVersionGreaterEqual || rightVersionLessEqual)
                {
                    rightVersion = rightVersion.Substring(1);
                }

                // Two bounds of the same kind always overlap, so they match without comparing the
                // numbers.
                if((leftVersionGreaterEqual && rightVersionGreaterEqual) || (leftVersionLessEqual && rightVersionLessEqual))
                {
                    return true;
                }

                // Versions that System.Version parses are compared numerically, so "|9.0" matches
                // "10.0"; any other pair is compared as text.
                int compareVersions = System.Version.TryParse(leftVersion, out System.Version leftParsed) && System.Version.TryParse(rightVersion, out System.Version rightParsed)
                    ? leftParsed.CompareTo(rightParsed) : string.Compare(leftVersion, rightVersion, true);

                // '|' on the left or '-' on the right both require left not to exceed right. Entry
                // "|2.0" matches request "3.1" (2.0 vs 3.1 gives -1) but not "1.5"; entry "-2.0"
                // matches "1.5" but not "3.1".
                if(leftVersionGreaterEqual || rightVersionLessEqual)
                {
                    return compareVersions <= 0;
                }
                else if(leftVersionLessEqual || rightVersionGreaterEqual)
                {
                    return compareVersions >= 0;
                }
                else
                {
                    // Without prefixes the two versions must be equal, compared numerically when
                    // both parse.
                    return compareVersions == 0;
                }
            }

            protected override bool CompareName(DisabledDatapoint leftDatapoint, DisabledDatapoint rightDatapoint)
            {
                string leftName = leftDatapoint?.Name ?? string.Empty;
                string rightName = rightDatapoint?.Name ?? string.Empty;
                return string.Compare(leftName, rightName, true) == 0;
            }
        }
    }
}
