/*
 * Holds the saved application settings as a data contract, plus static paths for the settings file
 * and logs under the user's ApplicationData folder. Data-contract deserialization does not run
 * property initializers, so members missing from a file come back as null, false or 0 rather than
 * the defaults shown. OnDeserialized repairs the two settings where that matters.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Kea.Shared
{
    [DataContract]
    public class Settings
    {
        [IgnoreDataMember] public static string SettingsFileName = "settings.json";
        [IgnoreDataMember] public static string AppDataFolder => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Kea");
        [IgnoreDataMember] public static string AppDataLogsFolder => Path.Combine(AppDataFolder, "Logs");

        [DataMember(IsRequired = false, EmitDefaultValue = false)] public Dictionary<string, string> UISettings { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)] public string LogDirectory { get; set; } = AppDataLogsFolder;
        /// <summary>
        /// Since false is not written, a consent of false comes back as false on reload, and a file
        /// without the entry also reads as false, not the default true.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)] public bool TrackingConsent { get; set; } = true;
        [DataMember(IsRequired = false, EmitDefaultValue = false)] public List<ProviderSettings> Providers { get; set; } = new List<ProviderSettings>();
        [DataMember(IsRequired = false, EmitDefaultValue = false)] public string ActiveProviderId { get; set; }
        [DataMember(IsRequired = false, EmitDefaultValue = false)] public string ActiveModel { get; set; }
        /// <summary>
        /// Nullable so that a file without this entry reads as null and can be told apart from an
        /// explicit false.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = true)] public bool? UseSharedSettings { get; set; } = true;
        [DataMember(IsRequired = false, EmitDefaultValue = false)] public bool UseAgentMode { get; set; } = false;
        [DataMember(IsRequired = false, EmitDefaultValue = false)] public bool SendOnEnter { get; set; } = false;
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int AgentMaxIterations { get; set; } = 8;

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (!UseSharedSettings.HasValue)
                UseSharedSettings = true; // default on for legacy files missing the property

            // E.g. a file without AgentMaxIterations reads 0 and is reset to 8, and so is any
            // negative value.
            if (AgentMaxIterations < 1) AgentMaxIterations = 8;
        }
    }
}
