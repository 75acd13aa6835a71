/*
 * Holds the fields of one tracked event. It is either a regular action, with its provider, model,
 * chat, language, timing and outcome, or a failure record that carries only an exception message
 * and stack trace. The tracker copies these fields into telemetry properties.
 */
using System;
using Kea.Shared;

namespace Kea.Tracking
{
    class LogDataBasic : ILogData
    {
        public virtual string Action { get; set; }
        public virtual string Provider { get; set; }
        public virtual string Model { get; set; }
        public virtual string ChatId { get; set; }
        public virtual string Language { get; set; }
        public virtual double DurationMs { get; set; }
        public virtual int MessageNumber { get; set; }
        public virtual bool Successful { get; set; }
        public virtual string ExceptionMessage { get; set; }
        public virtual string ExceptionStackTrace { get; set; }

        /// <summary>
        /// Failure form: Action becomes the fixed name "Exception" and Successful is false, so such
        /// events group together and read as failed. Every context field is null and both numbers
        /// are zero.
        /// </summary>
        public LogDataBasic(string exceptionMsg, string exceptionStackTrace)
        {
            this.Action = "Exception";
            this.Provider = null;
            this.Model = null;
            this.ChatId = null;
            this.Language = null;
            this.DurationMs = 0;
            this.MessageNumber = 0;
            this.Successful = false;
            this.ExceptionMessage = exceptionMsg;
            this.ExceptionStackTrace = exceptionStackTrace;
        }
        public LogDataBasic(string action, string provider, string model, string chatId, string language, int durationMs, int messageNumber, bool successful)
        {
            this.Action = action;
            this.Provider = provider;
            this.Model = model;
            this.ChatId = chatId;
            this.Language = language;
            // The int argument widens to the double property, so durations passed here carry no
            // fractional milliseconds.
            this.DurationMs = durationMs;
            this.MessageNumber = messageNumber;
            this.Successful = successful;
            this.ExceptionMessage = null;
            this.ExceptionStackTrace = null;
        }


    }
}
