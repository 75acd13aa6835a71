/*
 * Serialisable data contract holding a JSON "flags" object that maps string keys to booleans.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Kea
{
    [DataContract]
    public sealed class PhaseFlagsDoc
    {
        [DataMember(Name = "flags")]
        public Dictionary<string, bool> Flags { get; set; }
    }
}
