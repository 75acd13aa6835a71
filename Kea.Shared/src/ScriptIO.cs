/*
 * Describes script input and output parameters as data contracts with short JSON names: name,
 * type, access and hint. Null members are left out when serialized and may be absent when read.
 * Only ScriptInput carries an access string.
 */
using System.Runtime.Serialization;

namespace Kea.Shared
{
    [DataContract]
    public class ScriptInput
    {
        [DataMember(Name = "name", EmitDefaultValue = false, IsRequired = false)]
        public string Name { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false, IsRequired = false)]
        public string TypeHint { get; set; }

        [DataMember(Name = "access", EmitDefaultValue = false, IsRequired = false)]
        public string ParamAccessStr { get; set; }

        [DataMember(Name = "hint", EmitDefaultValue = false, IsRequired = false)]
        public string Hint { get; set; }
    }

    [DataContract]
    public class ScriptOutput
    {
        [DataMember(Name = "name", EmitDefaultValue = false, IsRequired = false)]
        public string Name { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false, IsRequired = false)]
        public string TypeHint { get; set; }

        [DataMember(Name = "hint", EmitDefaultValue = false, IsRequired = false)]
        public string Hint { get; set; }
    }
}
