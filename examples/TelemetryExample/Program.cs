using System;
using System.Linq;
using TelemetryManagement;

namespace TelemetryExample
{
    /// <summary>
    /// The host's part of the library: reads events from standard input, one a line,
    /// "product version process event [name=value ...]", records them, and shuts the manager down
    /// at the end of input, which makes the final upload pass. "--purge" empties the table at start.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            var manager = new TelemetryManager(
                status => Console.WriteLine(status ? "upload pass started" : "upload pass ended"),
                args.Contains("--purge"));
            string clientIdentifier = Guid.NewGuid().ToString();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 4)
                {
                    Console.WriteLine("skipped, fewer than four words: " + line);
                    continue;
                }
                var request = new Request(clientIdentifier, words[3], words[0], words[2], words[1], DateTime.UtcNow.ToString("o"));
                foreach (string property in words.Skip(4))
                {
                    string[] nameValue = property.Split('=', 2);
                    request.AddPropertyToEvent(nameValue[0], nameValue.Length > 1 ? nameValue[1] : string.Empty);
                }
                manager.DatabaseManager.ProcessRequest(request);
                Console.WriteLine("records in database: " + manager.DatabaseManager.NumberRecordsDB());
            }

            manager.SystemShutDown();
        }
    }
}
