using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Ingestion;
using Xunit;
using static TelemetryManagement.Tests.TestSupport;

namespace TelemetryManagement.Tests
{
    public sealed class IngestionFixture : IDisposable
    {
        public IngestionServer Server { get; }

        public IngestionFixture()
        {
            // Binding to port 0 lets the system pick a free port. The probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Server = new IngestionServer(prefix);
            Server.Start();
            // TelemetryConfiguration.Active reads this once per process, before the first upload.
            Environment.SetEnvironmentVariable("APPLICATIONINSIGHTS_CONNECTION_STRING",
                "InstrumentationKey=11111111-2222-3333-4444-555555555555;IngestionEndpoint=" + prefix);
        }

        public void Dispose() => Server.Dispose();
    }

    public class UploadTests : IClassFixture<IngestionFixture>
    {
        private readonly IngestionServer server;

        public UploadTests(IngestionFixture fixture) => server = fixture.Server;

        [Fact]
        public void SystemShutDown_UploadsEveryStoredEventAndEmptiesTable()
        {
            WriteDefinitions(@"{""TelemetryServices"": [{""InstrumentationKey"": ""11111111-2222-3333-4444-555555555555"", ""RoleInstance"": ""role""}]}");
            var statuses = new ConcurrentQueue<bool>();
            var manager = new TelemetryManager(statuses.Enqueue, true);

            var ev = NewRequest("Prod", "1.0", "Ev");
            ev.AddPropertyToEvent("a", "1");
            // A property named like the event itself still arrives as an ordinary property.
            ev.AddPropertyToEvent("Ev", "2");
            ev.AddPropertyToEvent("b", "3");
            manager.DatabaseManager.ProcessRequest(ev);
            var clash = NewRequest("Prod", "1.0", "Clash");
            // A property named like a built-in loses to the built-in: the upload shows "Prod", not
            // "other".
            clash.AddPropertyToEvent("Built-in-Product-Name", "other");
            manager.DatabaseManager.ProcessRequest(clash);
            manager.DatabaseManager.ProcessRequest(NewRequest("Prod", "1.0", "After"));
            manager.SystemShutDown();

            var received = new System.Collections.Generic.Dictionary<string, JsonElement>();
            // Polls up to 100 times at 100 ms, about 10 s, until three distinct event names have
            // arrived. Items are keyed by name, so rereading all of Items each round only
            // overwrites entries.
            for (int wait = 0; wait < 100 && received.Count < 3; wait++)
            {
                Thread.Sleep(100);
                foreach (string item in server.Items)
                {
                    var data = JsonDocument.Parse(item).RootElement.GetProperty("data").GetProperty("baseData");
                    received[data.GetProperty("name").GetString()] = data.GetProperty("properties");
                }
            }
            Assert.Equal(new[] { "After", "Clash", "Ev" }, received.Keys.Order());
            Assert.Equal(new[] { "1", "2", "3" }, new[] { "a", "Ev", "b" }.Select(k => received["Ev"].GetProperty(k).GetString()));
            Assert.Equal("Prod", received["Clash"].GetProperty("Built-in-Product-Name").GetString());
            Assert.Empty(StoredEvents());
            // The status callback gets true when a pass starts and false when it ends, and the
            // last status received is an end.
            Assert.Equal(new[] { true, false }, statuses.Take(2));
            Assert.False(statuses.Last());
        }

        [Fact]
        public void UploadPass_WithoutTelemetryService_SendsNothingAndKeepsRows()
        {
            WriteDefinitions("{}");
            // The server is shared by the tests, so only the growth of Items from this point
            // counts.
            int itemsBefore = server.Items.Count;
            var manager = new TelemetryManager(status => { }, true);
            manager.DatabaseManager.ProcessRequest(NewRequest("Prod", "1.0", "Kept"));
            manager.DatabaseManager.ProcessRequest(NewRequest("Prod", "1.0", "AlsoKept"));
            manager.SystemShutDown();

            Assert.Equal(2, StoredEvents().Count);
            Assert.Equal(itemsBefore, server.Items.Count);
        }
    }
}
