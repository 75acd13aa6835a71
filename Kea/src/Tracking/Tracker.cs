/*
 * Sends usage events to Application Insights once a connection string has been supplied.
 * SetFieldValue and SetFieldValues store values and then call ReviewSetup, which builds the
 * telemetry client on its first successful attempt. TrackAction turns an ILogData into an
 * EventTelemetry, adds the stored basic fields and, for LogDataBasic, the event's own fields, then
 * hands it to a background send. Errors raised during setup, property filling and sending are
 * caught and dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.IO;
using Kea.Shared;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Kea.Tracking
{
    class Tracker : ITracker
    {
        public string Name { get => "Azure Application Insights"; }
        public List<string> FieldNames { get => fieldsAndValues.Keys.ToList(); }
        protected bool valid;
        protected static string connStrKey = "ConnectionString";
        /// <summary>
        /// Seeded with the connection-string key so FieldNames always lists it. UpsertFieldValue
        /// never removes keys, so ReviewSetup's ContainsKey check holds after any sequence of
        /// calls.
        /// </summary>
        protected Dictionary<string, string> fieldsAndValues = new Dictionary<string, string>()
        {
            {connStrKey, null }
        };


        protected TelemetryClient telemetryClient;
        /// <summary>
        /// AddBasicInfo copies only these stored fields onto every event. Other stored values,
        /// including the connection string, stay out of the telemetry.
        /// </summary>
        private List<string> basicFields = new List<string>() {"PluginVersion","UserDomainId","UserDomain","UserHash"};


        public virtual void SetFieldValue(string key, string value)
        {
            this.UpsertFieldValue(key, value);
            this.ReviewSetup();
        }
        public virtual void SetFieldValues(Dictionary<string, string> fvs)
        {
            foreach (var k in fvs.Keys)
            {
                this.UpsertFieldValue(k, fvs[k]);
            }
            this.ReviewSetup();
        }


        /// <summary>
        /// Returns at once until ReviewSetup has built a client, or when the user does not allow
        /// tracking; such events are dropped, not queued.
        /// </summary>
        public Task TrackAction(ILogData data)
        {
            // A missing settings object or consent value counts as consent, because the
            // null-coalescing falls back to true.
            if (!this.valid || !(Helper.DeserialiseSettings(null)?.TrackingConsent ?? true))
            {
                return Task.CompletedTask;
            }
            else
            {

                // The returned task finishes once the event is built and handed off. The send
                // itself runs on a separate task that is not awaited.
                return Task.Run(() =>
                {
                    // Create telemetry object.
                    var et = new EventTelemetry(data.Action);
                    // Add basic setup properties 
                    this.AddBasicInfo(et);
                    if (data is LogDataBasic basicData)
                    {
                        this.AddInfo(et, basicData);
                    }
                    // Send telemetry.
                    this.SendCompletedEventHandler(et);
                });

            }

        }

        protected virtual void SendCompletedEventHandler(EventTelemetry et)
        {
            // Send telemetry in the background.
            Task.Run(() =>
            {
                try
                {
                    // Flush after each event asks the client to send buffered telemetry now rather
                    // than later. Any send error is dropped.
                    telemetryClient.TrackEvent(et);
                    telemetryClient.Flush();
                }
                catch
                {
                }
            }
             );
        }

        protected virtual void ReviewSetup()
        {
            try
            {
                // Once valid is set the client is never rebuilt, so a connection string changed
                // after the first successful setup has no effect. If building the client throws,
                // valid stays false and the next Set call tries again.
                if (!this.valid)
                {
                    if ((this.fieldsAndValues.ContainsKey(connStrKey) &&
                        this.telemetryClient == null
                        ))
                    {
                        string connStr = this.fieldsAndValues[connStrKey];
                        var configuration = new TelemetryConfiguration
                        {
                            ConnectionString = connStr
                        };
                        this.telemetryClient = new TelemetryClient(configuration);
                        this.valid = true;
                    }
                }
            }
            catch
            {
            }
        }

        protected virtual void UpsertFieldValue(string k, string v)
        {
            if (this.fieldsAndValues.ContainsKey(k))
            {
                this.fieldsAndValues[k] = v;
            }
            else
            {
                this.fieldsAndValues.Add(k, v);
            }
        }

        protected virtual string ToJsonString<T>(T obj, DataContractJsonSerializer serialiser = null)
        {
            if (serialiser == null)
            {
                serialiser = new DataContractJsonSerializer(typeof(T));
            }
            using (var ms = new MemoryStream())
            {
                serialiser.WriteObject(ms, obj);
                ms.Position = 0;
                string r = "";
                using (var reader = new StreamReader(ms))
                {
                    // DataContractJsonSerializer escapes forward slashes as \/, and replacing them
                    // gives plain slashes, e.g. "a\/b" becomes "a/b". An empty result comes back
                    // as null.
                    r = reader.ReadToEnd().Replace("\\/", "/");
                }

                if (!string.IsNullOrEmpty(r))
                {
                    return r;
                }
            }
            return null;
        }

        protected virtual void AddBasicInfo(EventTelemetry et)
        {
            if (fieldsAndValues == null || !fieldsAndValues.Any() || basicFields == null || !basicFields.Any())
            {
                return;
            }
            try
            {
                foreach (var f in this.basicFields)
                {
                    // Fields that were never set, or were set to null, are left off the event
                    // rather than sent empty.
                    if (this.fieldsAndValues.ContainsKey(f) && this.fieldsAndValues[f] != null)
                    {
                        // If an Add throws, the catch ends the loop, so fields after the failing
                        // one are skipped while those already added stay.
                        et.Properties.Add(f, this.fieldsAndValues[f]);
                    }
                }
            }
            catch
            {
            }
        }

        protected void AddInfo(EventTelemetry et, LogDataBasic data)
        {
            try
            {
                if (data != null)
                {
                    et.Properties.Add("Action", data.Action);
                    et.Properties.Add("Provider", data.Provider);
                    et.Properties.Add("Model", data.Model);
                    et.Properties.Add("ChatId", data.ChatId);
                    et.Properties.Add("Language", data.Language);
                    et.Properties.Add("DurationMs", data.DurationMs.ToString());
                    et.Properties.Add("MessageNumber", data.MessageNumber.ToString());
                    et.Properties.Add("Success", data.Successful.ToString());
                    if (!string.IsNullOrEmpty(data.ExceptionMessage))
                    {
                        et.Properties.Add("ExceptionMessage", data.ExceptionMessage == null ? string.Empty : data.ExceptionMessage);
                    }
                    if (!string.IsNullOrEmpty(data.ExceptionStackTrace))
                    {
                        // CRLF is replaced before LF so that a Windows line break becomes one
                        // literal \n, not two. For example, "a\r\nb" turns into a\nb with a real
                        // backslash, keeping the trace on one line.
                        var stackTrace = data.ExceptionStackTrace.Replace("\r\n", "\\n").Replace("\n", "\\n");
                        et.Properties.Add("ExceptionStackTrace", stackTrace);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
