/*
 * Connects the shared LLM provider interface to a Deepseek-style chat completion HTTP API. It
 * lists the available models and turns a script context into a chat request, then splits the reply
 * into chat text and a JSON payload. The API key set through UpsertApiKey gates every request. The
 * HttpClient is created on the first request and reused until Dispose. Network and parsing
 * failures are caught, logged, and recorded as strings in an errors list or as a null result
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Kea.Shared;
using Kea.Shared.Prompts;
namespace Kea.Deepseek
{
    using Extensions = Kea.Shared.Extensions;
    internal class DeepseekProvider : ILLMProvider, IDisposable
    {
        /// <summary>
        /// Created by SendRequest once a key exists. Dispose sets it to null, so a later request
        /// builds a fresh client.
        /// </summary>
        HttpClient httpClient;
        /// <summary>
        /// Request paths such as "/models" are appended to this, so it is kept without a trailing
        /// slash.
        /// </summary>
        string BaseUrl = "https://api.deepseek.com/v1";
        private string apiKey;
        private readonly ILogger? logger;

        public string Id => "deepseek";
        public string DisplayName => "Deepseek";
        public bool IsUsable => !string.IsNullOrEmpty(this.apiKey);
        public bool NeedsApiKey => true;

        public DeepseekProvider(ILogger logger)
        {
            this.logger = logger;
        }

        public void UpsertApiKey(string apiKey)
        {
            this.apiKey = apiKey;
            // If no client exists yet, SendRequest applies the current key when it creates one.
            // Either order of setting the key and making the first request therefore sends the
            // latest key.
            if (httpClient != null)
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.apiKey);
            }
        }

        /// <summary>
        /// Only BaseUrl is used; every other key is accepted and ignored.
        /// </summary>
        public bool UpsertExtraSetting(string key, string value)
        {
            if (key.Eq("BaseUrl")) BaseUrl = value.Trim().TrimEnd('/');
            return true;
        }

        public async Task<List<string>?> GetAvailableModels()
        {
            // A missing key gives an empty list, while null means the request or parsing failed.
            // The local errors list is discarded; SendRequest logs some of those failures itself.
            if (this.apiKey == null) return new List<string>();
            var errors = new List<string>();
            try
            {
                var res = await SendRequest(HttpMethod.Get, $"{BaseUrl}/models", errors, CancellationToken.None);
                // A false success flag or an empty body both yield null.
                if (!(res?.Item1 ?? false) || string.IsNullOrEmpty(res.Item2))
                    return null;
                try
                {
                    var list = Extensions.Deserialise<DeepseekModelListResponse>(res.Item2);
                    // Entries without an id are dropped and the rest are sorted. A response with
                    // no data array yields null.
                    return list?.Data?.Where(m => !string.IsNullOrEmpty(m.Id)).Select(m => m.Id).OrderBy(id => id).ToList();
                }
                catch (Exception ex)
                {
                    logger?.Log("Failed to parse Deepseek model list response", ex);
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger?.Log("Error fetching Deepseek models", ex);
                return null;
            }
        }

        /// <summary>
        /// The system prompt, when present, comes first, followed by the conversation in its stored
        /// order.
        /// </summary>
        private List<ChatMessage> ArrangeMessagesToSend(ScriptContext context, string systemPrompt)
        {
            var toSend = new List<ChatMessage>();
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                toSend.Add(ChatMessage.System(systemPrompt));
            }
            if (context?.Messages != null)
            {
                // Only user and assistant turns are sent: the freshly built prompt, with the current
                // script, is the only system message, and local status lines stay local.
                toSend.AddRange(context.Messages.Where(m => m.Role == ChatRole.User || m.Role == ChatRole.Assistant));
            }
            return toSend;
        }

        public async Task<ChatMessage> Generate(ScriptContext context, string model, CancellationToken ct)
        {
            // Prefilled so that every early return still yields an assistant message carrying an
            // empty payload tagged with this provider and model, together with any errors.
            ChatMessage responseMessage = new ChatMessage(ChatRole.Assistant)
            {
                Payload = new ActionablePayload()
                {
                    Code = null,
                    Language = context?.Language,
                    Documentation = null,
                    Inputs = new List<ScriptInput>(),
                    Outputs = new List<ScriptOutput>(),
                    ProviderId = this.Id,
                    Model = model
                },
                Errors = new List<string>()
            };
            try
            {
                var context_json = context?.CreateCurrentScriptPayload()?.Serialise() ?? null;
                // The serialised current script is embedded in the system prompt, so each call
                // sends the latest script instead of relying on earlier turns.
                var systemPrompt = SystemPromptGenerator.GetSystemPrompt(context.Language, "shown below at the end of this system prompt.", $"The current context is expressed in this JSON object:\r\n```json\r\n{context_json}\r\n```");

                ChatCompletionRequest request = new ChatCompletionRequest()
                {
                    Model = model,
                    Messages = this.ArrangeMessagesToSend(context, systemPrompt)
                };

                var response = await SendRequest(HttpMethod.Post, $"{BaseUrl}/chat/completions", request, responseMessage.Errors, ct);
                // SendRequest has already added the reason to responseMessage.Errors.
                if (!(response?.Item1 ?? false))
                    return responseMessage;

                ChatCompletionResponse parsedResponse = null;
                try
                {
                    parsedResponse = Extensions.Deserialise<ChatCompletionResponse>(response.Item2);
                }
                catch (Exception ex)
                {
                    responseMessage.Errors.Add($"Failed to parse completion: {ex.Message}");
                    return responseMessage;
                }

                // Only the first choice is read. An empty or missing choices array throws here,
                // and the outer catch records the exception message.
                var full = parsedResponse.Choices.First().Message.Content ?? "";
                string? extracted = null;
                // The returned text becomes the visible reply; the out value, if any, is treated
                // as ActionablePayload JSON below.
                responseMessage.Content = full.ExtractChatPortion(out extracted);
                if (string.IsNullOrEmpty(responseMessage.Content))
                {
                    logger?.Log("ExtractChatPortion produced empty content", "full", full);
                }
                if (!string.IsNullOrEmpty(extracted))
                {
                    try
                    {
                        // On success the default payload is replaced and restamped with this
                        // provider and model. On failure the default payload stays and the chat
                        // text is still returned.
                        responseMessage.Payload = Extensions.Deserialise<ActionablePayload>(extracted);
                        responseMessage.PayloadStr = extracted;
                        responseMessage.Payload.ProviderId = this.Id;
                        responseMessage.Payload.Model = model;
                    }
                    catch (Exception ex)
                    {
                        responseMessage.Errors.Add($"Failed to parse instruction JSON: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log("Error in DeepseekProvider.Generate", ex);
                responseMessage?.Errors?.Add(ex.Message);
            }
            return responseMessage;
        }

        /// <summary>
        /// The cast to string selects the raw-body overload over the generic one; GET requests send
        /// no body.
        /// </summary>
        private async Task<Tuple<bool, string?>> SendRequest(HttpMethod method, string url, List<string> errors, CancellationToken ct)
        {
            return await SendRequest(method, url, (string)null, errors, ct);
        }

        private async Task<Tuple<bool, string?>> SendRequest<T>(HttpMethod method, string url, T payload, List<string> errors, CancellationToken ct)
        {
            // Serialises the DTO to JSON, then delegates to the string overload.
            var reqJson = Extensions.Serialise(payload);
            return await SendRequest(method, url, reqJson, errors, ct);
        }

        private async Task<Tuple<bool, string?>> SendRequest(HttpMethod method, string url, string reqJson, List<string> errors, CancellationToken ct)
        {
            try
            {
                // Only a null key is rejected here, and the failure is reported through the errors
                // list.
                if (this.apiKey == null)
                {
                    errors?.Add("No API Key");
                    return Tuple.Create(false, (string?)null);
                }

                // The bearer header is set once at creation; later key changes reach it through
                // UpsertApiKey.
                if (httpClient == null && !string.IsNullOrEmpty(this.apiKey))
                {
                    httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.apiKey);
                }

                HttpResponseMessage response;
                // GET ignores reqJson. Every other method sends it as a UTF-8 JSON body.
                if (method == HttpMethod.Get)
                {
                    response = await httpClient.GetAsync(url, ct).ConfigureAwait(false);
                }
                else
                {
                    var httpReq = new HttpRequestMessage(method, url)
                    {
                        Content = new StringContent(reqJson, System.Text.Encoding.UTF8, "application/json")
                    };
                    response = await httpClient.SendAsync(httpReq, ct).ConfigureAwait(false);
                }

                // The body is read before the status check but is discarded on failure; only the
                // status code and reason phrase are recorded.
                var resJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    errors?.Add($"Deepseek API error {(int)response.StatusCode} {response.ReasonPhrase}");
                    return Tuple.Create(false, (string?)null);
                }
                return Tuple.Create(true, resJson);
            }
            catch (HttpRequestException hre)
            {
                errors?.Add("Network error: " + hre.Message);
                logger?.Log(errors?.Last());
            }
            catch (TaskCanceledException)
            {
                // HttpClient also raises this when ct is cancelled, so caller cancellation is
                // reported as a timeout too.
                errors?.Add("Request timed out.");
                logger?.Log(errors?.Last());
            }
            catch (Exception ex)
            {
                errors?.Add("Unexpected error: " + ex.Message);
                logger?.Log(errors?.Last());
            }
            // Reached only through one of the catch blocks above, after the error has been added
            // and logged.
            return Tuple.Create(false, (string?)null);
        }

        public void Dispose()
        {
            // After this the provider can still be used, because SendRequest recreates the client.
            httpClient?.Dispose();
            httpClient = null;
        }
    }

    // DTOs
    [DataContract]
    class ChatCompletionRequest
    {
        /// <summary>
        /// The DataMember names are the JSON keys of the API; the ChatMessage list is serialised as
        /// the conversation.
        /// </summary>
        [DataMember(Name = "model")] public string Model { get; set; }
        [DataMember(Name = "messages")] public List<ChatMessage> Messages { get; set; }
    }

    [DataContract]
    class ChatCompletionResponse
    {
        /// <summary>
        /// Only the choices array of the response is mapped; other fields are ignored.
        /// </summary>
        [DataMember(Name = "choices")] public ChatChoice[] Choices { get; set; }
    }

    [DataContract]
    class ChatChoice
    {
        /// <summary>
        /// Reuses the app's ChatMessage type, so the assistant reply deserialises directly into it.
        /// </summary>
        [DataMember(Name = "message")] public ChatMessage Message { get; set; }
    }

    [DataContract]
    class DeepseekModelListResponse
    {
        /// <summary>
        /// Holds the model entries returned by the models endpoint.
        /// </summary>
        [DataMember(Name = "data")] public List<DeepseekModel> Data { get; set; }
    }

    [DataContract]
    class DeepseekModel
    {
        /// <summary>
        /// May be absent; GetAvailableModels filters out entries with an empty id.
        /// </summary>
        [DataMember(Name = "id", IsRequired = false)] public string Id { get; set; }
    }
}
