/*
 * Holds one provider's settings and can fingerprint them. ComputeHash writes the object to JSON
 * with DataContractJsonSerializer and returns the Base64 SHA-256 of those bytes. ApiKey is
 * excluded from serialization, so the hash depends only on the provider id and the extra settings.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Kea.Shared
{
    [DataContract]
    public class ProviderSettings
    {
        [DataMember]
        public string ProviderId { get; set; }

        [IgnoreDataMember] // Not serialized
        public string ApiKey { get; set; }

        /// <summary>
        /// A null map is left out of the JSON, so it adds nothing to the hash.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        // key-value pairs of additional settings
        public Dictionary<string, string> ExtraSettings { get; set; }

        public string ComputeHash()
        {
            // Hash of the serialized provider settings
            var serializer = new DataContractJsonSerializer(typeof(ProviderSettings));
            using (var m = new MemoryStream())
            {
                serializer.WriteObject(m, this);
                var inBytes = m.ToArray();

                using (var sha256 = SHA256.Create())
                {
                    var hashBytes = sha256.ComputeHash(inBytes);
                    return System.Convert.ToBase64String(hashBytes);
                }
            }
        }
    }
}
