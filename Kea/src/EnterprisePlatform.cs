/*
 * Data contract shapes for a serialized list of enterprise platforms: a schema version, an
 * optional shared settings path and exp value, and a name-keyed map of platform entries, each
 * holding a list of relay strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Kea
{
    [DataContract]
    public sealed class SupportedEnterprisePlatforms
    {
        [DataMember(Name = "schema_version")]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "shared_settings", IsRequired = false, EmitDefaultValue = false)]
        public string SharedSettingsPath { get; set; }

        [DataMember(Name = "exp", EmitDefaultValue = false)]
        public long Exp { get; set; }

        /// <summary>
        /// An instance built with new starts with a case-insensitive key comparer, so "Foo" and
        /// "foo" name the same platform.
        /// </summary>
        [DataMember(Name = "platforms")]
        public Dictionary<string, EnterprisePlatformsTuple> Platforms { get; set; }
            = new Dictionary<string, EnterprisePlatformsTuple>(StringComparer.OrdinalIgnoreCase);
    }

    [DataContract]
    public sealed class EnterprisePlatformsTuple
    {
        [DataMember(Name = "relays", IsRequired = false, EmitDefaultValue = false)]
        public List<string> Relays { get; set; } = new List<string>();
    }
}
