/*
 * Request and response shapes for chat-completion, responses, model-list and error bodies, mapped
 * to snake_case JSON keys through DataContract and DataMember attributes. Requests carry a model
 * name, a ChatMessage list and optional limits. Responses expose the generated text in one of
 * three places: in choices, in output_text, or nested inside output items and their content parts.
 * Members marked EmitDefaultValue = false are left out of the serialized JSON when null, so an
 * unset optional value never appears as an explicit null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Kea.Shared;

namespace Kea.OpenAI
{
    [DataContract]
    internal class ChatCompletionRequest
    {
        /// <summary>
        /// Model and Messages have no EmitDefaultValue setting, so a null value here is written as
        /// a JSON null rather than omitted.
        /// </summary>
        [DataMember(Name = "model")]
        public string Model { get; set; }

        [DataMember(Name = "messages")]
        public List<ChatMessage> Messages { get; set; }

        /// <summary>
        /// Both token limits are nullable and omitted when null, so a caller sets whichever one the
        /// target model accepts and the other key is not sent at all.
        /// </summary>
        [DataMember(Name = "max_tokens", EmitDefaultValue = false)]
        public int? MaxTokens { get; set; }

        [DataMember(Name = "max_completion_tokens", EmitDefaultValue = false)]
        public int? MaxCompletionTokens { get; set; }
    }

    [DataContract]
    internal class ChatCompletionResponse
    {
        /// <summary>
        /// The reply text sits in each entry's Message; an empty or missing array leaves no text to
        /// read.
        /// </summary>
        [DataMember(Name = "choices")]
        public ChatChoice[] Choices { get; set; }
    }

    [DataContract]
    internal class ChatChoice
    {
        [DataMember(Name = "message")]
        public ChatMessage Message { get; set; }
    }

    [DataContract]
    internal class ModelsResponse
    {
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
    internal class OpenAiErrorResponse
    {
        /// <summary>
        /// Error holds the object under the top-level "error" key of a failure body; Param and Code
        /// may be absent.
        /// </summary>
        [DataMember(Name = "error")]
        public OpenAiErrorDetail Error { get; set; }
    }

    [DataContract]
    internal class OpenAiErrorDetail
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "param", EmitDefaultValue = false)]
        public string Param { get; set; }

        [DataMember(Name = "code", EmitDefaultValue = false)]
        public string Code { get; set; }
    }

    [DataContract]
    internal class ResponsesRequest
    {
        [DataMember(Name = "model")]
        public string Model { get; set; }

        [DataMember(Name = "input")]
        public List<ChatMessage> Input { get; set; }

        /// <summary>
        /// Temperature and MaxOutputTokens stay out of the request body unless set.
        /// </summary>
        [DataMember(Name = "temperature", EmitDefaultValue = false)]
        public double? Temperature { get; set; }

        [DataMember(Name = "max_output_tokens", EmitDefaultValue = false)]
        public int? MaxOutputTokens { get; set; }
    }

    [DataContract]
    internal class ResponsesResponse
    {
        /// <summary>
        /// OutputText carries the flattened text when present; otherwise the text has to be
        /// gathered from the Content parts of the Output items.
        /// </summary>
        [DataMember(Name = "output_text", EmitDefaultValue = false)]
        public string OutputText { get; set; }

        [DataMember(Name = "output", EmitDefaultValue = false)]
        public List<ResponseOutput> Output { get; set; }
    }

    [DataContract]
    internal class ResponseOutput
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "role", EmitDefaultValue = false)]
        public string Role { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "content", EmitDefaultValue = false)]
        public List<ResponseContent> Content { get; set; }

        [DataMember(Name = "summary", EmitDefaultValue = false)]
        public List<string> Summary { get; set; }
    }

    [DataContract]
    internal class ResponseContent
    {
        [DataMember(Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Name = "text", EmitDefaultValue = false)]
        public string Text { get; set; }

        /// <summary>
        /// Annotations and Logprobs are plain object lists, so their elements deserialize as
        /// untyped JSON values rather than model classes.
        /// </summary>
        [DataMember(Name = "annotations", EmitDefaultValue = false)]
        public List<object> Annotations { get; set; }

        [DataMember(Name = "logprobs", EmitDefaultValue = false)]
        public List<object> Logprobs { get; set; }
    }
}
