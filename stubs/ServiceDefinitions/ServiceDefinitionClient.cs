// Stand-in for the maker's service-definitions client, which can't be had here. It holds only the
// members that TelemetryManagement calls. Each list call reads, at that moment, the JSON file that
// the environment variable SERVICE_DEFINITIONS_FILE names, and returns the lists found under the
// client's environment name (see definitions.sample.json). No variable or no file throws.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ServiceDefinitions;

namespace ServiceDefinitions
{
    public class TelemetryService
    {
        public string InstrumentationKey { get; set; }
        public string RoleInstance { get; set; }
    }

    public class DatapointDenylistService
    {
        public List<Datapoint> Denylist { get; set; }
    }

    public class Datapoint
    {
        public string Product { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
    }
}

namespace ServiceDefinitionsClient
{
    public class ServiceDefinitionClient
    {
        public enum Environment { Legacy }

        private readonly Environment environment;

        private ServiceDefinitionClient(Environment environment)
        {
            this.environment = environment;
        }

        public static ServiceDefinitionClient CreateClient(Environment environment)
        {
            return new ServiceDefinitionClient(environment);
        }

        public List<TelemetryService> TelemetryServices()
        {
            return ReadDefinitions()?.TelemetryServices;
        }

        public List<DatapointDenylistService> DatapointDenylistServices()
        {
            return ReadDefinitions()?.DatapointDenylistServices;
        }

        private Definitions ReadDefinitions()
        {
            string path = System.Environment.GetEnvironmentVariable("SERVICE_DEFINITIONS_FILE")
                ?? throw new System.InvalidOperationException("SERVICE_DEFINITIONS_FILE is not set");
            var environments = JsonSerializer.Deserialize<Dictionary<string, Definitions>>(File.ReadAllText(path));
            return environments != null && environments.TryGetValue(environment.ToString(), out var definitions) ? definitions : null;
        }

        private class Definitions
        {
            public List<TelemetryService> TelemetryServices { get; set; }
            public List<DatapointDenylistService> DatapointDenylistServices { get; set; }
        }
    }
}
