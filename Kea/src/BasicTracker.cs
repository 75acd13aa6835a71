/*
 * Sends one Application Insights event per logged action. TrackAction names an EventTelemetry
 * after the action, copies a few configured fields into it, adds the action's own details as
 * string properties, and hands it to the base class to send in the background. Nothing is sent
 * until the base tracker has built its telemetry client.
 */
using System.Collections.Generic;
using System.Linq;
using Forwarder.AzureAppInsights;
using Kea.Shared;
using Microsoft.ApplicationInsights.DataContracts;

namespace Kea
{
    internal class BasicTracker : Tracker
    {
        private List<string> basicFields = new List<string>
        {
            "PluginVersion","UserDomain","UserHash"
        };

        public void TrackAction(LogDataBasic data)
        {
            // The valid flag turns true only after ReviewSetup creates the client, so calls made
            // before configuration are dropped without notice.
            if (!valid) return;

            var et = new EventTelemetry(data.Action);

            AddBasicInfo(et);

            AddInfo(et, data);

            SendCompletedEventHandler(et);
        }

        protected virtual void AddBasicInfo(EventTelemetry et)
        {
            // Only these three keys are copied, and only when their value is non-null; other
            // configured fields, including the connection string, never reach the event.
            if (fieldsAndValues == null || !fieldsAndValues.Any() || basicFields == null || !basicFields.Any()) return;
            try
            {
                foreach (var fld in basicFields)
                {
                    if (fieldsAndValues.ContainsKey(fld) && fieldsAndValues[fld] != null)
                        et.Properties.Add(fld, fieldsAndValues[fld]);
                }
            }
            catch { }
        }

        protected void AddInfo(EventTelemetry et, LogDataBasic data)
        {
            // One try covers every Add, so an exception partway keeps the properties already added
            // and skips the rest.
            try
            {
                if (data != null)
                {
                    et.Properties.Add("Action", data.Action);
                    et.Properties.Add("Provider", data.Provider);
                    et.Properties.Add("Model", data.Model);

                    et.Properties.Add("ChatId", data.ChatId);

                    et.Properties.Add("Language", data.Language);

                    // Numbers and the bool become plain strings, e.g. Successful true gives
                    // "True".
                    et.Properties.Add("DurationMs", data.DurationMs.ToString());

                    et.Properties.Add("MessageNumber", data.MessageNumber.ToString());
                    et.Properties.Add("Success", data.Successful.ToString());
                }
            }
            catch { }
        }
    }
}
