using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Kea.Shared
{
    /// <summary>
    /// Represents the structured output of a scripting action, including the code, target language,
    /// and the inputs/outputs required by the component.
    /// </summary>
    [DataContract]
    public class ActionablePayload
    {
        /// <summary>
        /// Gets or sets the target scripting language (e.g., "Python", "C#").
        /// </summary>
        [DataMember(Name = "language", EmitDefaultValue = true, IsRequired = false)] // no default
        public string Language { get; set; }
        /// <summary>
        /// Gets or sets the additional using directives for the code.
        /// </summary>
        [DataMember(Name = "usingscode", EmitDefaultValue = false, IsRequired = false)]
        public string Usings { get; set; }
        /// <summary>
        /// Gets or sets the generated source code to be injected into the component.
        /// </summary>
        [DataMember(Name = "code", EmitDefaultValue = true, IsRequired = false)] // no default
        public string Code { get; set; }
        /// <summary>
        /// Gets or sets any supplementary logic required by the main script.
        /// </summary>
        [DataMember(Name = "additionalcode", EmitDefaultValue = false, IsRequired = false)]
        public string Additional { get; set; }
        /// <summary>
        /// Gets or sets the list of input parameters to be configured.
        /// </summary>
        [DataMember(Name = "inputs", EmitDefaultValue = false, IsRequired = false)]
        public List<ScriptInput> Inputs { get; set; } = new List<ScriptInput>();
        /// <summary>
        /// Gets or sets the list of output parameters to be configured.
        /// </summary>
        [DataMember(Name = "outputs", EmitDefaultValue = false, IsRequired = false)]
        public List<ScriptOutput> Outputs { get; set; } = new List<ScriptOutput>();
        /// <summary>
        /// Gets or sets the suggested display name for the component.
        /// </summary>
        [DataMember(Name = "nickname", EmitDefaultValue = false, IsRequired = false)]
        public string NickName { get; set; }
        /// <summary>
        /// Gets or sets the markdown documentation describing the script's behavior.
        /// </summary>
        [DataMember(Name = "documentation", EmitDefaultValue = false, IsRequired = false)]
        public string Documentation { get; set; }

        /// <summary>
        /// Gets or sets the ID of the AI provider that generated this payload (internal use only).
        /// </summary>
        [IgnoreDataMember] // internal
        public string ProviderId { get; set; }
        /// <summary>
        /// Gets or sets the model name used for generation (internal use only).
        /// </summary>
        [IgnoreDataMember] // internal
        public string Model { get; set; }
    }
}
