/*
 * Defines the data-contract shapes for the chat and models endpoints and for error bodies.
 * DataMember names map each property to the lowercase JSON key the service uses. The provider
 * serialises ChatCompletionRequest, and reads only the first choice's message content from
 * ChatCompletionResponse. From ModelsResponse it reads only each model id, and from an error body
 * only error.message.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Kea.Shared;

namespace Kea.xAI
{
    // Request
    [DataContract]
    internal class ChatCompletionRequest
    {
        /// <summary>
        /// Model id string, taken as given from the caller of Generate.
        /// </summary>
        [DataMember(Name = "model")]
        public string Model { get; set; }

        /// <summary>
        /// Shared ChatMessage objects are serialised directly, so their own contract decides each
        /// message's JSON shape.
        /// </summary>
        [DataMember(Name = "messages")]
        public List<ChatMessage> Messages { get; set; }
    }

    // Response
    [DataContract]
    internal class ChatCompletionResponse
    {
        [DataMember(Name = "choices")]
        public ChatChoice[] Choices { get; set; }
    }

    [DataContract]
    internal class ChatChoice
    {
        [DataMember(Name = "message")]
        public ChatMessage Message { get; set; }
    }

    // Models endpoint
    [DataContract]
    internal class ModelsResponse
    {
        /// <summary>
        /// Entries with an empty id are skipped by the provider's filter.
        /// </summary>
        [DataMember(Name = "data")]
        public ModelData[] Data { get; set; }
    }

    [DataContract]
    internal class ModelData
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
    }

    [DataContract]
    internal class ProviderErrorResponse
    {
        [DataMember(Name = "error")]
        public ProviderErrorDetail Error { get; set; }
    }

    [DataContract]
    internal class ProviderErrorDetail
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
