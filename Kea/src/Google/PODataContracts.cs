/*
 * Data contracts that map Gemini's JSON field names onto the request, response and error shapes
 * used by the provider's generate and error-reporting paths. Members marked EmitDefaultValue false
 * are left out of serialised JSON when null, so an unset system instruction, generation config or
 * option is not sent at all.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Kea.Google
{
    #region Core Deserialisation Contracts
    /// <summary>
    /// Read by SendRequest on non-success responses to add the service's own message after the
    /// status text.
    /// </summary>
    [DataContract]
    internal class ErrorResponse
    {
        [DataMember(Name = "error")]
        public ErrorDetail Error { get; set; }
    }

    [DataContract]
    internal class ErrorDetail
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Token counts are nullable, so fields absent from the response stay null rather than becoming
    /// zero.
    /// </summary>
    [DataContract]
    internal class UsageMetadata
    {
        [DataMember(Name = "promptTokenCount", EmitDefaultValue = false)]
        public int? PromptTokenCount { get; set; }

        [DataMember(Name = "candidatesTokenCount", EmitDefaultValue = false)]
        public int? CandidatesTokenCount { get; set; }

        [DataMember(Name = "totalTokenCount", EmitDefaultValue = false)]
        public int? TotalTokenCount { get; set; }

        [DataMember(Name = "thoughtsTokenCount", EmitDefaultValue = false)]
        public int? ThoughtsTokenCount { get; set; }

        [DataMember(Name = "promptTokensDetails", EmitDefaultValue = false)]
        public List<TokenDetail> PromptTokensDetails { get; set; }
    }

    [DataContract]
    internal class TokenDetail
    {
        [DataMember(Name = "modality", EmitDefaultValue = false)]
        public string Modality { get; set; }

        [DataMember(Name = "tokenCount", EmitDefaultValue = false)]
        public int? TokenCount { get; set; }
    }
    #endregion

    #region GenerateContent schemas
    [DataContract]
    internal class Content
    {
        /// <summary>
        /// Role is "user" or "model" for history turns and is left unset for the system
        /// instruction.
        /// </summary>
        [DataMember(Name = "role")] public string Role { get; set; }
        [DataMember(Name = "parts")] public List<Part> Parts { get; set; }
    }
    [DataContract]
    internal class Part
    {
        /// <summary>
        /// Text is omitted when null, so a part without text serialises as an empty object.
        /// </summary>
        [DataMember(Name = "text", EmitDefaultValue = false)] public string Text { get; set; }
    }
    [DataContract]
    internal class Candidate
    {
        [DataMember(Name = "content")] public Content Content { get; set; }
        /// <summary>
        /// Null when the service sends no reason; Generate reports any value other than STOP as an
        /// error.
        /// </summary>
        [DataMember(Name = "finishReason", EmitDefaultValue = false)] public string FinishReason { get; set; }
    }
    [DataContract]
    internal class GenerateContentRequest
    {
        [DataMember(Name = "contents")] public List<Content> Contents { get; set; }
        [DataMember(Name = "systemInstruction", EmitDefaultValue = false)] public Content SystemInstruction { get; set; }
        [DataMember(Name = "generationConfig", EmitDefaultValue = false)] public GenerationConfig GenerationConfig { get; set; }
    }
    [DataContract]
    internal class GenerateContentResponse
    {
        [DataMember(Name = "candidates")] public List<Candidate> Candidates { get; set; }
        [DataMember(Name = "usageMetadata", EmitDefaultValue = false)] public UsageMetadata UsageMetadata { get; set; }
    }

    [DataContract]
    internal class GenerationConfig
    {
        /// <summary>
        /// Nullable so that an option left unset is omitted from the request.
        /// </summary>
        [DataMember(Name = "maxOutputTokens", EmitDefaultValue = false)] public int? MaxOutputTokens { get; set; }
        [DataMember(Name = "temperature", EmitDefaultValue = false)] public double? Temperature { get; set; }
        [DataMember(Name = "responseMimeType", EmitDefaultValue = false)] public string ResponseMimeType { get; set; }
    }
    #endregion
}
