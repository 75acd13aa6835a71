/*
 * Keeps a key-value configuration for forwarding events to Application Insights and builds the
 * telemetry client from it. SetFieldValue and SetFieldValues store values and then call
 * ReviewSetup, which creates the client from the ConnectionString entry and marks the tracker
 * valid. Subclasses check valid before building events and pass them to SendCompletedEventHandler,
 * which sends them off the calling thread. ToJsonString is a separate helper that turns an object
 * into JSON text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Kea.Shared;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Forwarder.AzureAppInsights
{
    internal class Tracker : ITracker
    {
        /// <summary>
        /// The connection string key starts out present but null, so FieldNames lists it before
        /// anything is set.
        /// </summary>
        protected Dictionary<string, string> fieldsAndValues = new Dictionary<string, string>() { { connStrKey, null } };

        public Tracker() { }

        public string Name => "Azure Application Insights";

        public List<string> FieldNames => fieldsAndValues.Keys.ToList();

        public virtual void SetFieldValue(string key, string value)
        {
            UpsertFieldValue(key, value);
            ReviewSetup();
        }

        /// <summary>
        /// Every value is stored before a single ReviewSetup, so the connection string can arrive
        /// in the same batch as other fields.
        /// </summary>
        public virtual void SetFieldValues(Dictionary<string, string> fvs)
        {
            foreach (var k in fvs.Keys)
            {
                UpsertFieldValue(k, fvs[k]);
            }
            ReviewSetup();
        }

        protected static string connStrKey = "ConnectionString";

        protected bool valid = false;

        protected TelemetryClient telemetryClient;

        protected virtual void SendCompletedEventHandler(EventTelemetry et)
        {
            // Fire-and-forget: the event is tracked and flushed on the thread pool, and any
            // exception is swallowed, so the caller never waits or sees a failure.
            Task.Run(() =>
            {
                try
                {
                    telemetryClient.TrackEvent(et);

                    telemetryClient.Flush();
                }
                catch { }
            });
        }

        protected virtual void ReviewSetup()
        {
            try
            {
                // The key is always present, so the first set call attempts setup. Once the client
                // exists, this block is skipped, and later connection string changes are not
                // applied.
                if (!valid && fieldsAndValues.ContainsKey(connStrKey) && telemetryClient == null)
                {
                    string connStr = fieldsAndValues[connStrKey];

                    var config = new TelemetryConfiguration()
                    {
                        ConnectionString = connStr
                    };


                    telemetryClient = new TelemetryClient(config);

                    valid = true;
                }
            }
            catch { }
        }

        protected virtual void UpsertFieldValue(string k, string v)
        {
            if (fieldsAndValues.ContainsKey(k))
            {
                fieldsAndValues[k] = v;
            }
            else
            {
                fieldsAndValues.Add(k, v);
            }
        }

        protected virtual string ToJsonString<T>(T obj, DataContractJsonSerializer serialiser = null)
        {
            if (serialiser == null) serialiser = new DataContractJsonSerializer(typeof(T));

            using (MemoryStream ms = new MemoryStream())
            {
                serialiser.WriteObject(ms, obj);
                ms.Position = 0;
                string result = "";
                //convert Stream to String
                using (StreamReader sr = new StreamReader(ms))
                {
                    result = sr.ReadToEnd().Replace(@"\/", "/");
                }

                if (!string.IsNullOrEmpty(result)) return result;
            }
            return null;
        }
    }
}
