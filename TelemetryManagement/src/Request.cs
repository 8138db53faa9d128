/*
 * Carries one telemetry event from a caller to DBManager: identity fields fixed at construction
 * plus a property dictionary filled through AddPropertyToEvent.
 */
using System.Collections.Generic;

namespace TelemetryManagement
{
    public class Request
    {
        public string ClientIdentifier { get; }
        public string EventName { get; }
        public string Product { get; }
        public string Process { get; }
        public string Version { get; }
        public string EventOccuranceTime { get; }
        public Dictionary<string, string> DataPointProperties { get; } = new Dictionary<string, string>();

        public Request(string clientIdentifier,
            string eventName,
            string product,
            string process,
            string version,
            string eventOccuranceTime)
        {
            ClientIdentifier = clientIdentifier;
            EventName = eventName;
            Product = product;
            Process = process;
            Version = version;
            EventOccuranceTime = eventOccuranceTime;
        }

        /// <summary>
        /// Keeps the first value for a name and ignores later ones. DBManager clears the dictionary
        /// after handling the event, so a reused Request starts with no properties.
        /// </summary>
        public void AddPropertyToEvent(string name, string value)
        {
            if (!DataPointProperties.ContainsKey(name))
            {
                DataPointProperties.Add(name, value);
            }
        }
    }
}
