/*
 * Uploads serialized event rows to Application Insights. On the first SendEvent it fetches the
 * telemetry service settings and builds one TelemetryClient, which it keeps for the object's
 * lifetime. Each call then splits a row back into an event name and a property dictionary and
 * tracks it. Building the client also installs its channel and key on the process-wide
 * TelemetryConfiguration.Active, and Flush pushes out buffered events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using ServiceDefinitions;
using ServiceDefinitionsClient;

namespace TelemetryManagement
{
    public class EventSender
    {
        TelemetryClient _telemetryStream;

        private void CreateTelemetryStream(string key, string role)
        {
            if (_telemetryStream != null) return;

            ServerTelemetryChannel channel = new ServerTelemetryChannel();
            channel.Initialize(TelemetryConfiguration.Active);
            TelemetryConfiguration.Active.TelemetryChannel = channel;
            _telemetryStream = new TelemetryClient();
            _telemetryStream.InstrumentationKey = key;            

            // The user id is the lowercase hex MD5 of user name plus machine name, so it stays the
            // same for one account on one machine.
            _telemetryStream.Context.User.Id = MD5Hash(System.Environment.UserName + System.Environment.MachineName);
            // Each EventSender, and so each DBManager, gets a new session id.
            _telemetryStream.Context.Session.Id = Guid.NewGuid().ToString();
            _telemetryStream.Context.Device.OperatingSystem = System.Environment.OSVersion.ToString();
            TelemetryConfiguration.Active.InstrumentationKey = key;
            _telemetryStream.Context.Cloud.RoleInstance = role;

        }
        ~EventSender()
        {
        }

        /// <summary>
        /// Returns false only when no client can be set up or a key is rejected, and
        /// DBManager.ReadEvent stops at the first false and keeps the remaining rows. Only the
        /// first service entry's key and role are used.
        /// </summary>
        public bool SendEvent(string eventData)
        {
            if(_telemetryStream == null)
            {
                var client = ServiceDefinitionClient.CreateClient(ServiceDefinitionClient.Environment.Legacy);
                List<TelemetryService> telemetryServices = null;
                try
                {
                    telemetryServices = client.TelemetryServices();
                }
                catch (Exception) { return false; }
                if (telemetryServices == null || telemetryServices.Count <= 0) return false;

                CreateTelemetryStream(telemetryServices[0].InstrumentationKey, telemetryServices[0].RoleInstance);
            }

            string[] eventFields = eventData.Split(new string[] { "/@^@/" }, StringSplitOptions.None);
            string eventName = eventFields[0];
            Dictionary<string, string> dataPointProperties = new Dictionary<string, string>();
            // Fields after the name are read as key/value pairs starting at index 1, and an
            // unpaired last field is skipped: with four fields, index 3 has no value and is
            // dropped.
            for (int i = 1; i < eventFields.Length - 1;)
            {
                // The first value for a key wins, as in Request.AddPropertyToEvent.
                if (!dataPointProperties.ContainsKey(eventFields[i]))
                {
                    try
                    {
                        dataPointProperties.Add(eventFields[i], eventFields[i + 1]);
                    }
                    catch (ArgumentException)
                    {
                        // A key that the dictionary refuses fails this one event, which also
                        // stops the whole ReadEvent batch at this row.
                        return false;
                    }
                }
                i += 2;
            }
            _telemetryStream?.TrackEvent(eventName, dataPointProperties);
            return true;
        }

        public void Flush()
        {
            _telemetryStream?.Flush();
        }

        private static string MD5Hash(string input)
        {
            StringBuilder hash = new StringBuilder();
            byte[] bytes = MD5.Create().ComputeHash(new UTF8Encoding().GetBytes(input));

            for (int i = 0; i < bytes.Length; i++)
            {
                hash.Append(bytes[i].ToString("x2"));
            }
            return hash.ToString();
        }
    }
}
