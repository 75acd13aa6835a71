using System;
using System.Runtime.Serialization;

namespace Kea.Shared
{
    /// <summary>
    /// Represents a single message as stored in the local chat log (JSONL format).
    /// </summary>
    [DataContract]
    public class StoredMessage
    {
        /// <summary>
        /// Gets or sets the role of the message sender (user, assistant, or localsystem).
        /// </summary>
        [DataMember(Name = "role", Order = 0)]
        public string Role { get; set; }

        /// <summary>
        /// Gets or sets the text content of the message.
        /// </summary>
        [DataMember(Name = "content", Order = 1)]
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets the actionable payload associated with the message, if present.
        /// </summary>
        [DataMember(Name = "actionablePayload", EmitDefaultValue = false, Order = 2)]
        public ActionablePayload ActionablePayload { get; set; }

        /// <summary>
        /// Gets or sets the agent run identifier. 
        /// Allows the pruner to group sibling messages. Null for messages that did not occurr 
        /// in an agent run (They are standard conversation messages)
        /// </summary>
        [DataMember(Name = "agentRunId", EmitDefaultValue = false, Order = 3)]
        public string? AgentRunId { get; set; }

        /// <summary>
        /// Gets or sets the iteration index within the agent run. 
        /// Used to guarantee that message groups are in order.
        /// </summary>
        [DataMember(Name = "agentIteration", EmitDefaultValue = false, Order = 4)]
        public int? AgentIteration { get; set; }

        /// <summary>
        /// Not a data member itself; it reaches JSON only through RawCompletionDate below.
        /// </summary>
        public DateTime CompletionDate;

        /// <summary>
        /// Gets or sets the raw string representation of the completion date and time.
        /// </summary>
        [DataMember(Name = "completionDate")]
        public string RawCompletionDate
        {
            // Written to whole seconds with a literal Z, so fractional seconds are lost. The value
            // is formatted as-is without converting to UTC.
            get => CompletionDate.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            // DateTime.Parse of a Z-suffixed string returns Local time, which is why the loader
            // calls ToUniversalTime. An unparseable value throws and the whole line is skipped.
            set => CompletionDate = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
