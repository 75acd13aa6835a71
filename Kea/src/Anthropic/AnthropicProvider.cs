/*
 * Wraps Anthropic's HTTP API behind the provider interface. Settings are stored first through
 * UpsertApiKey and UpsertExtraSetting; GetAvailableModels and Generate then both go through
 * SendRequest. SendRequest builds the shared HttpClient on first use, sends the JSON and turns
 * every failure into strings in an error list. Generate always returns an assistant message: it
 * builds a request from the script context, joins the text blocks of the reply, splits off any
 * JSON instruction block and parses it into the message's payload. Dispose drops the client, so
 * the next request builds a new one with the current key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Kea.OpenAI;
using Kea.Shared;
using Kea.Shared.Prompts;

namespace Kea.Anthropic
{
    /// <summary>
    /// Provider for Anthropic's Messages API. The system prompt goes in the top-level "system"
    /// field and only user and assistant turns are sent as messages.
    /// </summary>
    internal class AnthropicProvider : ILLMProvider, IDisposable
    {
        /// <summary>
        /// A public mutable static, copied into maxTokens by the field initializer when each
        /// provider is constructed, so changing it affects only providers created afterwards.
        /// </summary>
        public static int DefaultMaxTokens = 4096;
        /// <summary>
        /// Sent as the anthropic-version header, which is set once when SendRequest builds the
        /// client.
        /// </summary>
        private const string ApiVersion = "2023-06-01";

        private readonly ILogger logger;
        private string apiKey;
        private HttpClient httpClient;
        /// <summary>
        /// UpsertExtraSetting strips any trailing slash, so request paths are appended as "/models"
        /// and "/messages".
        /// </summary>
        private string BaseUrl = "https://api.anthropic.com/v1";
        private int maxTokens = DefaultMaxTokens;

        public string Id => "anthropic";
        public string DisplayName => "Anthropic";
        public bool IsUsable => !string.IsNullOrEmpty(apiKey);
        public bool NeedsApiKey => true;

        public AnthropicProvider(ILogger logger) { this.logger = logger; }

        public void UpsertApiKey(string apiKey)
        {
            this.apiKey = apiKey;
            // Remove comes before Add because Add would put a second value on an existing header.
            // If no client exists yet, only the field changes, and SendRequest adds the header
            // when it builds the client.
            httpClient?.DefaultRequestHeaders.Remove("x-api-key");
            httpClient?.DefaultRequestHeaders.Add("x-api-key", apiKey);
        }

        public bool UpsertExtraSetting(string key, string value)
        {
            // On a value that isn't an integer, TryParse writes 0 into maxTokens and the method
            // returns false, so a bad value leaves maxTokens at 0 rather than at its old value.
            if (key.Eq("MaxTokens"))
                return int.TryParse(value, out maxTokens);
            // Any key other than MaxTokens and BaseUrl is rejected with false and changes nothing.
            if (!key.Eq("BaseUrl"))
                return false;
            BaseUrl = value.Trim().TrimEnd('/');
            return true;
        }

        public async Task<List<string>> GetAvailableModels()
        {
            // Without a key the result is an empty list, while null means the request or the
            // parsing failed.
            if (apiKey == null) return new List<string>();
            // The errors go into a throwaway list, so a caller sees only null on failure; the
            // details still reach the log through SendRequest.
            var result = await SendRequest(HttpMethod.Get, $"{BaseUrl}/models", null, new List<string>(), CancellationToken.None);
            if (!result.Item1) return null;
            try
            {
                // Models with no id are dropped and the rest are sorted by id. A body without a
                // data array gives null through the ?. chain rather than an empty list.
                return result.Item2.Deserialise<ModelsResponse>()?.Data?
                    .Where(m => !string.IsNullOrEmpty(m.Id))
                    .Select(m => m.Id)
                    .OrderBy(id => id)
                    .ToList();
            }
            catch (Exception ex)
            {
                logger?.Log("AnthropicProvider.GetAvailableModels error", ex);
                return null;
            }
        }

        /// <summary>
        /// User and assistant turns in order; an assistant turn that carried a payload is sent with
        /// its JSON appended in a fence, as the other providers do.
        /// </summary>
        private List<ChatMessage> ArrangeMessagesToSend(ScriptContext context)
        {
            var messages = new List<ChatMessage>();
            // A null message list gives an empty list. Turns with any role other than user or
            // assistant are not sent.
            foreach (var message in context.Messages ?? new List<ChatMessage>())
            {
                if (message.Role == ChatRole.User)
                    messages.Add(message);
                else if (message.Role == ChatRole.Assistant)
                {
                    // PayloadStr is cached on the stored message itself, so the context's message
                    // changes as a side effect and later calls reuse the string.
                    if (message.Payload != null && string.IsNullOrEmpty(message.PayloadStr))
                        message.PayloadStr = message.Payload.Serialise();
                    // A new message is built instead of editing Content, so the stored message
                    // keeps its plain text. Example: content "Done." with a payload is sent as
                    // "Done.", a blank line, then the payload JSON inside a json fence.
                    messages.Add(message.Payload == null ? message : ChatMessage.Assistant(message.Content + "\r\n\r\n```json\r\n" + message.PayloadStr + "\r\n```"));
                }
            }
            return messages;
        }

        public async Task<ChatMessage> Generate(ScriptContext context, string model, CancellationToken ct)
        {
            // The reply starts with an empty payload tagged with this provider and model, so
            // callers get a payload even when the request fails or the reply holds no JSON.
            var c = new ChatMessage(ChatRole.Assistant, null)
            {
                Payload = new ActionablePayload
                {
                    Language = context?.Language,
                    Inputs = new List<ScriptInput>(),
                    Outputs = new List<ScriptOutput>(),
                    ProviderId = Id,
                    Model = model
                },
                Errors = new List<string>()
            };

            try
            {
                // The current script state is serialised into the system prompt. A null context
                // gets past this line, but context.Language below throws; the catch at the end
                // turns that into an error string.
                var json = context?.CreateCurrentScriptPayload()?.Serialise();
                var request = new MessagesRequest
                {
                    Model = model,
                    MaxTokens = maxTokens,
                    System = SystemPromptGenerator.GetSystemPrompt(context.Language,
                        "shown below at the end of this system prompt.",
                        $"The current context is expressed in this JSON object:\r\n```json\r\n{json}\r\n```"),
                    Messages = ArrangeMessagesToSend(context)
                };

                // On failure SendRequest has already written to c.Errors, so the message goes back
                // with its default payload and null content.
                var result = await SendRequest(HttpMethod.Post, $"{BaseUrl}/messages", request.Serialise(), c.Errors, ct);
                if (!result.Item1) return c;

                var reply = result.Item2.Deserialise<MessagesResponse>();
                // Only text blocks are kept, concatenated with no separator. A reply without a
                // content array gives an empty string.
                var content = string.Concat(reply?.Content?.Where(p => p.Type == "text").Select(p => p.Text) ?? Enumerable.Empty<string>());
                // ExtractChatPortion returns the chat text and passes back the JSON block, if any,
                // through instructionJson.
                c.Content = content.ExtractChatPortion(out var instructionJson);
                if (!string.IsNullOrEmpty(instructionJson))
                {
                    try
                    {
                        // On success the default payload is replaced. ProviderId and Model are set
                        // after parsing, so whatever the model wrote for them is overwritten. If
                        // parsing throws, the default payload stays and only an error is added.
                        c.Payload = instructionJson.Deserialise<ActionablePayload>();
                        c.PayloadStr = instructionJson;
                        c.Payload.ProviderId = Id;
                        c.Payload.Model = model;
                    }
                    catch (Exception ex)
                    {
                        c.Errors.Add($"Failed to parse instruction JSON: {ex.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                // Any other exception is logged and returned as an error string instead of being
                // thrown to the caller.
                logger?.Log("Error in AnthropicProvider.Generate", e);
                c.Errors.Add(e.Message);
            }
            return c;
        }

        /// <summary>
        /// Returns (success, raw body). Problems are appended to errors instead of thrown.
        /// </summary>
        private async Task<Tuple<bool, string>> SendRequest(HttpMethod method, string url, string reqJson, List<string> errors, CancellationToken ct)
        {
            // Checked before the client is built, so a null key never reaches the header.
            if (apiKey == null)
            {
                errors?.Add("No API Key");
                return new Tuple<bool, string>(false, null);
            }

            // The client is built once and reused across calls. After Dispose clears it, the next
            // call rebuilds it with the current key.
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("x-api-key", apiKey);
                httpClient.DefaultRequestHeaders.Add("anthropic-version", ApiVersion);
            }

            try
            {
                var req = new HttpRequestMessage(method, url);
                if (reqJson != null)
                    req.Content = new StringContent(reqJson, Encoding.UTF8, "application/json");
                // The body is read in full before the status check so that error details can be
                // parsed from it.
                var res = await httpClient.SendAsync(req, ct).ConfigureAwait(false);
                var raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!res.IsSuccessStatusCode)
                {
                    switch (res.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            errors?.Add("Authentication failed. Verify your API key.");
                            break;
                        case HttpStatusCode.Forbidden:
                            errors?.Add("Forbidden. Your key may lack permissions.");
                            break;
                        case (HttpStatusCode)429:
                            errors?.Add("Rate limit exceeded. Slow down your requests.");
                            break;
                        default:
                            errors?.Add($"Anthropic API error {(int)res.StatusCode} {res.ReasonPhrase}");
                            break;
                    }
                    // Logs only the status message just added; the details line below is not
                    // logged.
                    logger?.Log(errors?.Last());

                    try
                    {
                        // The error body is parsed with the OpenAI error type, which needs only an
                        // error object with a message. A body that doesn't fit is ignored, and the
                        // status message alone remains.
                        var err = raw.Deserialise<OpenAiErrorResponse>();
                        if (err?.Error?.Message != null) errors?.Add("Details: " + err.Error.Message);
                    }
                    catch { }

                    return new Tuple<bool, string>(false, null);
                }

                return new Tuple<bool, string>(true, raw);
            }
            catch (HttpRequestException ex)
            {
                errors?.Add("Network error: " + ex.Message);
            }
            catch (TaskCanceledException)
            {
                // Cancellation through ct also surfaces as TaskCanceledException, so it is
                // reported with this same time-out text.
                errors?.Add("Request timed out.");
            }
            catch (Exception ex)
            {
                errors?.Add("Unexpected error: " + ex.Message);
            }
            // Only the last error, the one just added, goes to the log.
            logger?.Log(errors?.Last());
            return new Tuple<bool, string>(false, null);
        }

        public void Dispose()
        {
            httpClient?.Dispose();
            httpClient = null;
        }
    }

    [DataContract]
    internal class MessagesRequest
    {
        [DataMember(Name = "model")] public string Model { get; set; }
        [DataMember(Name = "max_tokens")] public int MaxTokens { get; set; }
        /// <summary>
        /// EmitDefaultValue false leaves "system" out of the JSON when the prompt is null.
        /// </summary>
        [DataMember(Name = "system", EmitDefaultValue = false)] public string System { get; set; }
        [DataMember(Name = "messages")] public List<ChatMessage> Messages { get; set; }
    }

    [DataContract]
    internal class MessagesResponse
    {
        /// <summary>
        /// Only the content blocks of a response are read; other fields in the body are ignored.
        /// </summary>
        [DataMember(Name = "content")] public List<ContentPart> Content { get; set; }
    }

    [DataContract]
    internal class ContentPart
    {
        [DataMember(Name = "type")] public string Type { get; set; }
        [DataMember(Name = "text")] public string Text { get; set; }
    }
}
