using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Threading.Tasks;
using Kea.Tracking;
using Kea.Shared;

namespace Kea
{
    /// <summary>
    /// More wordy prefix than the one registered centrally
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Setting this also fixes the file name from the launch date, for example "24-05-03.txt".
        /// A session that runs past midnight keeps writing to the launch day's file.
        /// </summary>
        public string LogFolder
        {
            get => logFolder;
            set
            {
                logFolder = value;
                filePath = Path.Combine(logFolder, LaunchDateTime.ToString("yy-MM-dd") + ".txt");
            }
        }

        ITracker tracker;
        public ITracker Tracker
        {
            get
            {
                return tracker;

            }
            set
            {
                tracker = value;
            }
        }

        /// <summary>
        /// Initial value only. The constructor replaces it straight away.
        /// </summary>
        string logFolder = @"C:\Temp";
        string filePath;
        DateTime LaunchDateTime;

        /// <summary>
        /// Thread safety
        /// </summary>
        private object lockObj = new object();


        public Logger(string logFolder, ITracker tracker)
        {
            LaunchDateTime = DateTime.Now;
            LogFolder = logFolder;
            this.tracker = tracker;
        }

        /// <summary>
        /// Only time of day is shown. The date comes from the file name.
        /// </summary>
        private string Prefix => "[" + DateTime.Now.ToString("HH:mm:ss") + "]";

        #region Small-signature log methods

        public Task<bool> Log(string line, params object[] keyValues)
        {
            string firstLine = FirstLine(line, keyValues);

            // Only persist if there's something to log (i.e. no error composing this string)
            if (!string.IsNullOrEmpty(firstLine))
            {
                return AppendLines(firstLine);
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// A null exception is ignored and reported as false.
        /// </summary>
        public Task<bool> Log(Exception ex, params object[] keyValues)
        {
            if (ex == null)
            {
                return Task.FromResult(false);
            }

            string firstLine = OuterExceptionFirstLine(null, ex, keyValues);

            // Only persist if there's something to log (i.e. no error composing this string)
            if (!string.IsNullOrEmpty(firstLine))
            {
                List<string> lines = new List<string>() { firstLine };

                if (!string.IsNullOrEmpty(ex.StackTrace))
                {
                    var stackLines = ex.StackTrace.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                    lines.AddRange(stackLines);
                }

                if (ex.InnerException != null)
                {
                    string secondLine = InnerExceptionFirstLine(ex.InnerException);

                    if (!string.IsNullOrEmpty(secondLine))
                    {
                        lines.Add(secondLine);
                    }
                }

                // The exception is sent to telemetry only when a tracker is set; the Loader hands
                // its tracker over once telemetry is set up.
                if (tracker != null)
                {
                    var data = new LogDataBasic(ex.Message, ex.StackTrace);
                    tracker?.TrackAction(data);
                }

                return AppendLines(lines.ToArray());
            }

            return Task.FromResult(false);
        }

        public Task<bool> Log(string line, Exception ex, params object[] keyValues)
        {
            if (ex == null)
            {
                return Task.FromResult(false);
            }

            string firstLine = OuterExceptionFirstLine(line, ex, keyValues);

            // Only persist if there's something to log (i.e. no error composing this string)
            if (!string.IsNullOrEmpty(firstLine))
            {
                List<string> lines = new List<string>() { firstLine };

                if (ex != null && !string.IsNullOrEmpty(ex.StackTrace))
                {
                    var stackLines = ex.StackTrace.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                    lines.AddRange(stackLines);
                }

                if (ex.InnerException != null)
                {
                    string secondLine = InnerExceptionFirstLine(ex.InnerException);

                    if (!string.IsNullOrEmpty(secondLine))
                    {
                        lines.Add(secondLine);
                    }
                }

                if (tracker != null)
                {
                    var data = new LogDataBasic(line + " (" + ex.Message + ")", ex.StackTrace);
                    tracker?.TrackAction(data);
                }

                return AppendLines(lines.ToArray());
            }

            return Task.FromResult(false);
        }

        #endregion

        #region Log lines

        #region Ex. Log a single line of text & parameters


        private string FirstLine(string line, params object[] keyValues)
        {
            try
            {

                // With key/values the line reads "[hh:mm:ss] DEBUG - text | k=v". Without them it
                // reads "[hh:mm:ss] - text", with no DEBUG tag.
                var components = new List<string> { Prefix + " DEBUG - " + line };

                if (keyValues != null && keyValues.Any())
                {
                    components.Add("|");
                    AppendKeyValues(components, keyValues.Select(o => o == null ? "(null)" : o.ToString()).ToArray());
                    return string.Join(" ", components);
                }

                return Prefix + " - " + line;
            }
            catch
            {
                return null;
            }
        }
        // Ex."[12:00:00] EXCEPTION - <line> | apexClassName=foo ExceptionMessage=..."
        private string OuterExceptionFirstLine(string line, Exception ex, params object[] keyValues)
        {
            try
            {
                // A null line appears as an empty label before the "|" separator.
                var components = new List<string> { Prefix + " EXCEPTION - " + line, "|" };
                // Keys and values must alternate; UpsertExceptionDetails has already turned every
                // item into a string.
                // Add class specified parameters - Implementation depends on params being pairs linked in order by key/value
                AppendKeyValues(components, UpsertExceptionDetails(ex, keyValues));

                return string.Join(" ", components);
            }
            catch
            {
                return null;
            }
        }
        // Same format as for InnerEx containing message and exception type
        private string InnerExceptionFirstLine(Exception inner)
        {
            try
            {
                var components = new List<string> { Prefix + " INNEREXCEPTION", "|" };

                AppendKeyValues(components, UpsertExceptionDetails(inner));
                return string.Join(" ", components);
            }
            catch
            {
                return null;
            }
        }

        // Add message and type from 'directly thrown' exception to the end of the collection
        private string[] UpsertExceptionDetails(Exception ex, object[] keyValues = null)
        {
            // Message and type go at the end, after the caller's key/value pairs.
            var additionalDetails = new string[] { "ExceptionMessage", ex.Message, "ExceptionType", ex.GetType().Name };
            if (keyValues == null || !keyValues.Any())
                return additionalDetails;

            return keyValues.Select(v =>
            {
                var s = v != null ? v.ToString() : null;
                // A null entry becomes "null", so every key and value is a string.
                if (s == null) s = "null";
                return s;
            }
   )
   .Concat(additionalDetails)
   .ToArray();
        }

        // Not for writing directly to log - this takes the key/value pairs provided and stuffs them onto a single "line"
        // Ex. AppendKeyValues(["apexClassName", "Foo", "methodName", "RunSync"])
        private void AppendKeyValues(List<string> parts, string[] keyValues)
        {
            // Steps in pairs. For example, ["a","1","b"] gives "a=1", and the unpaired "b" is
            // dropped.
            for (int i = 0; i < keyValues.Length; i = i + 2)
            {
                // A trailing key without a value is skipped
                if (i + 1 < keyValues.Length)
                {
                    var key = keyValues[i] == null ? "null" : keyValues[i].ToString();
                    var value = keyValues[i + 1] == null ? "null" : keyValues[i + 1].ToString();
                    parts.Add(key + "=" + value);
                }
            }
        }
        #endregion

        private Task<bool> AppendLines(params string[] lines)
        {
            if (lines == null || !lines.Any())
            {
                return Task.FromResult(false);
            }

            var linesToWrite = lines.ToList();
            // A blank line is added after each entry to separate it from the next.
            linesToWrite.Add("");

            return Task.Run(() =>
            {
                // The lock serialises writes from concurrent background tasks to the same file.
                // Any I/O failure is reported as false, not thrown.
                lock (lockObj)
                {
                    try
                    {
                        // The folder is created on the first write, so a folder that was
                        // configured but does not exist yet still works.
                        if (!Directory.Exists(LogFolder))
                        {
                            Directory.CreateDirectory(LogFolder);
                        }

                        File.AppendAllLines(filePath, linesToWrite);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            });
        }
        #endregion
    }
}
