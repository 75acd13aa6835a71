/*
 * Sends chat-completion requests to an Azure OpenAI deployment on behalf of the ILLMProvider
 * interface. UpsertApiKey and UpsertExtraSetting collect the key, endpoint, API version, token cap
 * and deployment names; Generate then builds a system prompt and filtered history, posts it
 * through SendRequest, and turns the reply into a ChatMessage with an optional ActionablePayload.
 * Failures go into the returned error lists rather than being thrown. A per-deployment dictionary,
 * shared by Generate and ValidateDeploymentAsync, records which token-limit parameter the
 * deployment accepted and is flipped after an unsupported_parameter error. The HttpClient is
 * created on the first request and released by Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Net.Http;
using Kea.Shared;

namespace Kea.Microsoft
{
    /// <summary>
    /// Holds mutable configuration plus a lazily created HttpClient, so one instance carries state
    /// across calls; nothing here synchronises concurrent callers.
    /// </summary>
    internal sealed class AzureOpenAIProvider : ILLMProvider, IDisposable
    {
        /// <summary>
        /// Starting value of the per-instance cap, and the fixed cap used by the first validation
        /// probe.
        /// </summary>
        public static int DefaultMaxTokens = 5000;
        private readonly ILogger logger;

        /// <summary>
        /// Null until SendRequest first needs it, and null again after Dispose, which makes the
        /// next request build a fresh client.
        /// </summary>
        private HttpClient httpClient;
        private string apiKey;
        /// <summary>
        /// Deployment names kept in insertion order with case-insensitive duplicates skipped by
        /// AddDeployment.
        /// </summary>
        private readonly List<string> deployments = new List<string>();
        private string endpoint;
        private string apiVersion;
        private double? _temperature;
        /// <summary>
        /// A value of zero or below means no cap is sent: Generate turns it into null, and null
        /// token fields are marked to be left out of the JSON.
        /// </summary>
        private int _maxTokens = DefaultMaxTokens;
        // Controls which token-limit parameter Azure accepts for a given deployment.
        private readonly Dictionary<string, bool> _needsLegacyTokenParam = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public AzureOpenAIProvider(ILogger logger)
        {
            this.logger = logger;
        }

        public string Id => "azure_openai";
        public string DisplayName => "Azure OpenAI";
        public bool NeedsApiKey => true;

        /// <summary>
        /// True only once key, endpoint and API version are non-blank and at least one deployment
        /// has been added; Generate does not consult this and checks its own preconditions.
        /// </summary>
        public bool IsUsable =>
            !string.IsNullOrWhiteSpace(apiKey) &&
            !string.IsNullOrWhiteSpace(endpoint) &&
            !string.IsNullOrWhiteSpace(apiVersion) &&
            deployments?.Any() == true;

        #region Model IO

        /// <summary>
        /// Body for the chat-completions call; every optional member is marked EmitDefaultValue =
        /// false so a null leaves the field out of the request.
        /// </summary>
        [DataContract]
        private sealed class AoaiChatCompletionRequest
        {
            [DataMember(Name = "messages")] public List<ChatMessage> Messages { get; set; }
            [DataMember(Name = "temperature", EmitDefaultValue = false)] public double? Temperature { get; set; }
            // Deployments accept one of these two mutually-exclusive token-limit params.
            [DataMember(Name = "max_tokens", EmitDefaultValue = false)] public int? MaxTokens { get; set; }
            [DataMember(Name = "max_completion_tokens", EmitDefaultValue = false)] public int? MaxCompletionTokens { get; set; }
        }

        /// <summary>
        /// Only the first choice's message content is read by Generate; Usage is parsed but not
        /// used here.
        /// </summary>
        [DataContract]
        private sealed class AoaiChatCompletionResponse
        {
            [DataMember(Name = "choices")] public AoaiChatChoice[] Choices { get; set; }
            [DataMember(Name = "usage", EmitDefaultValue = false)] public AoaiUsage Usage { get; set; }
        }

        [DataContract]
        private sealed class AoaiChatChoice
        {
            [DataMember(Name = "message")] public ChatMessage Message { get; set; }
        }

        [DataContract]
        private sealed class AoaiUsage
        {
            [DataMember(Name = "prompt_tokens")] public int PromptTokens { get; set; }
            [DataMember(Name = "completion_tokens")] public int CompletionTokens { get; set; }
            [DataMember(Name = "total_tokens")] public int TotalTokens { get; set; }
        }

        [DataContract]
        private sealed class AoaiDeploymentsResponse
        {
            [DataMember(Name = "data")] public List<AoaiDeployment> Data { get; set; }
        }

        [DataContract]
        private sealed class AoaiDeployment
        {
            [DataMember(Name = "id")] public string Id { get; set; }
            [DataMember(Name = "model", EmitDefaultValue = false)] public string Model { get; set; }
        }

        // Azure error body: { "error": { "code", "message" } }.
        [DataContract]
        private sealed class AoaiErrorResponse
        {
            [DataMember(Name = "error")] public AoaiError Error { get; set; }
        }

        [DataContract]
        private sealed class AoaiError
        {
            [DataMember(Name = "code", EmitDefaultValue = false)] public string Code { get; set; }
            [DataMember(Name = "message", EmitDefaultValue = false)] public string Message { get; set; }
        }
        #endregion

        /// <summary>
        /// Stores the key and, if a client already exists, replaces its api-key default header;
        /// without the Remove, Add would leave two values for the header.
        /// </summary>
        public void UpsertApiKey(string apiKey)
        {
            this.apiKey = apiKey;
            if (httpClient != null)
            {
                httpClient.DefaultRequestHeaders.Remove("api-key");
                httpClient.DefaultRequestHeaders.Add("api-key", apiKey);
            }
        }

        /// <summary>
        /// Keys are trimmed and lower-cased before matching, so " Max_Tokens " and "maxtokens" both
        /// hit the same branch. Returns true when the key is recognised, even if its value could
        /// not be parsed, and false for blank or unknown keys.
        /// </summary>
        public bool UpsertExtraSetting(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            var k = key.Trim().ToLowerInvariant();

            // All these names set the same cap; the request parameter is chosen per deployment,
            // falling back to the other one when the first attempt fails with unsupported_parameter.
            if (k == "max_tokens" || k == "maxtokens" || k == "max_completion_tokens" || k == "maxcompletiontokens")
            {
                // An unparsable value such as "abc" leaves the previous cap in place.
                if (int.TryParse(value, out var n)) _maxTokens = n;
                return true;
            }

            // Accepted and stored, but not sent with requests.
            if (k == "temperature" || k == "temp")
            {
                // Unlike the token cap, an unparsable temperature clears the stored value to null.
                if (double.TryParse(value, out var t)) _temperature = t; else _temperature = null;
                return true;
            }

            switch (k)
            {
                case "azure_endpoint":
                case "endpoint":
                case "azure-endpoint":
                    endpoint = NormalizeEndpoint(value);
                    return true;

                case "api_version":
                case "apiversion":
                case "api-version":
                    apiVersion = (value ?? string.Empty).Trim();
                    return true;

                default:
                    // Any key with these prefixes adds its value as a deployment, e.g.
                    // "deployment_1" = "chat" and "model_x" = "Chat" yield one entry "chat"
                    // because the second is a case-insensitive duplicate.
                    if (k.StartsWith("deployment_") || k.StartsWith("model_")) { AddDeployment(value); return true; }
                    return false;
            }
        }

        /// <summary>
        /// Blank values are ignored; the first spelling of a name is the one kept.
        /// </summary>
        private void AddDeployment(string value)
        {
            var dep = (value ?? "").Trim();
            if (!string.IsNullOrEmpty(dep) && !deployments.Any(d => d.Equals(dep, StringComparison.OrdinalIgnoreCase)))
                deployments.Add(dep);
        }

        private static string NormalizeEndpoint(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(value)) return value;
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                value = "https://" + value;
            return value.TrimEnd('/');
        }

        /// <summary>
        /// Returns a new list sorted case-insensitively, so callers can change it without touching
        /// the stored deployments.
        /// </summary>
        public Task<List<string>> GetAvailableModels()
        {
            return Task.FromResult(deployments.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList());
        }

        /// <summary>
        /// Never throws for request problems: every failure path returns the assistant message with
        /// Errors filled and the placeholder payload built here.
        /// </summary>
        public async Task<ChatMessage> Generate(ScriptContext context, string selectedModel, CancellationToken ct)
        {
            // The placeholder payload carries the provider id, model and language so the caller
            // has them even when no instruction JSON comes back.
            var msg = new ChatMessage(ChatRole.Assistant)
            {
                Payload = new ActionablePayload
                {
                    Code = null,
                    Language = context?.Language,
                    Documentation = null,
                    Inputs = new List<ScriptInput>(),
                    Outputs = new List<ScriptOutput>(),
                    ProviderId = Id,
                    Model = selectedModel,
                },
                Errors = new List<string>(),
            };

            if (string.IsNullOrWhiteSpace(selectedModel))
            {
                msg.Errors.Add("No deployment selected.");
                return msg;
            }
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                msg.Errors.Add("No Azure OpenAI endpoint configured.");
                return msg;
            }

            try
            {
                // The current script is serialised and embedded in the system prompt as a fenced
                // JSON block.
                var currentScriptSerialised = context?.CreateCurrentScriptPayload()?.Serialise();
                var systemPrompt = Kea.Shared.Prompts.SystemPromptGenerator.GetSystemPrompt(context?.Language, "shown below at the end of this system prompt.", $"The current context is expressed in this JSON object:\r\n```json\r\n{currentScriptSerialised}\r\n```");

                var messages = ArrangeMessagesToSend(context, systemPrompt);

                // E.g. a cap of 5000 is sent; a cap of 0 becomes null and is omitted.
                int? mt = _maxTokens > 0 ? (int?)_maxTokens : null;
                // A deployment not yet in the dictionary gets false, so max_completion_tokens is
                // tried first.
                _needsLegacyTokenParam.TryGetValue(selectedModel, out bool useLegacy);

                var request = new AoaiChatCompletionRequest
                {
                    Messages = messages,
                    MaxTokens = useLegacy ? mt : null,
                    MaxCompletionTokens = useLegacy ? null : mt,
                };

                // Deployment name and API version are placed into the path and query as given.
                var url = $"{endpoint.TrimEnd('/')}/openai/deployments/{selectedModel}/chat/completions?api-version={apiVersion}";

                // On an HTTP error the response body still comes back, which is what the
                // token-parameter check below inspects; on network errors the body is null and no
                // retry happens.
                var (ok, body) = await SendRequest(HttpMethod.Post, url, request, msg.Errors, ct).ConfigureAwait(false);

                // If the request fails on the selected token cap parameter, flip over to the other parameter and use that
                if (!ok)
                {
                    // Names the parameter that was actually sent, since the error message is
                    // matched against it.
                    var capName = useLegacy ? "max_tokens" : "max_completion_tokens";
                    if (IsUnsupportedTokenParamError(body, capName))
                    {
                        useLegacy = !useLegacy;
                        // Recording the flip means later calls for this deployment start with the
                        // working parameter and skip the failed round trip.
                        _needsLegacyTokenParam[selectedModel] = useLegacy;

                        // Errors from the rejected first attempt are dropped so only the retry's
                        // outcome is reported.
                        msg.Errors.Clear();
                        request = new AoaiChatCompletionRequest
                        {
                            Messages = messages,
                            MaxTokens = useLegacy ? mt : null,
                            MaxCompletionTokens = useLegacy ? null : mt,
                        };
                        (ok, body) = await SendRequest(HttpMethod.Post, url, request, msg.Errors, ct).ConfigureAwait(false);
                    }
                }

                // SendRequest has already put the reason into msg.Errors.
                if (!ok) return msg;

                AoaiChatCompletionResponse completion;
                try
                {
                    // A success status with a body that does not parse is reported as an error
                    // rather than returning empty content.
                    completion = body.Deserialise<AoaiChatCompletionResponse>();
                }
                catch (Exception ex)
                {
                    msg.Errors.Add("Failed to parse completion: " + ex.Message);
                    return msg;
                }

                // An empty choices array or missing message yields empty content rather than a
                // null.
                var raw = completion?.Choices?.FirstOrDefault()?.Message?.Content ?? string.Empty;

                // The reply text is split: the chat part becomes Content and any instruction
                // string comes back through the out parameter.
                msg.Content = raw.ExtractChatPortion(out var instruction);
                if (!string.IsNullOrEmpty(instruction))
                {
                    try
                    {
                        // On success the placeholder payload is replaced, and PayloadStr keeps the
                        // raw JSON so ArrangeMessagesToSend can resend it verbatim later.
                        msg.Payload = instruction.Deserialise<ActionablePayload>();
                        msg.PayloadStr = instruction;
                        // The provider id and model are stamped over whatever the parsed JSON
                        // contained.
                        msg.Payload.ProviderId = Id;
                        msg.Payload.Model = selectedModel;
                    }
                    catch (Exception ex)
                    {
                        // A bad instruction keeps the chat content and the placeholder payload,
                        // adding only an error.
                        msg.Errors.Add("Failed to parse instruction JSON: " + ex.Message);
                    }
                }

            }
            catch (Exception ex)
            {
                // Anything unexpected, such as a failure while building the prompt, is logged and
                // surfaced as an error message.
                this.logger?.Log("Error in AzureOpenAIProvider.Generate", ex);
                msg.Errors.Add(ex.Message);
            }

            return msg;
        }

        /// <summary>
        /// Sends a one-message "ping" completion to check that the deployment answers. Returns
        /// success plus the last error recorded, which is null when nothing was recorded.
        /// </summary>
        public async Task<Tuple<bool,string>> ValidateDeploymentAsync(string deployment, CancellationToken ct = default)
        {
            var errors = new List<string>();
            // Preconditions are checked in this order and only the first missing one is reported.
            if (string.IsNullOrWhiteSpace(endpoint)) { errors.Add("No endpoint configured."); return new Tuple<bool, string>(false, errors[0]); }
            if (string.IsNullOrWhiteSpace(apiVersion)) { errors.Add("No API version configured."); return new Tuple<bool, string>(false, errors[0]); }
            if (string.IsNullOrWhiteSpace(apiKey)) { errors.Add("No API key configured."); return new Tuple<bool, string>(false, errors[0]); }
            if (string.IsNullOrWhiteSpace(deployment)) { errors.Add("No deployment specified."); return new Tuple<bool, string>(false, errors[0]); }

            var url = $"{endpoint.TrimEnd('/')}/openai/deployments/{deployment}/chat/completions?api-version={apiVersion}";
            // Reads and updates the same cache as Generate, so a probe's fallback also decides the
            // parameter Generate will use first.
            _needsLegacyTokenParam.TryGetValue(deployment, out bool useLegacy);

            var probe = new AoaiChatCompletionRequest
            {
                Messages = new List<ChatMessage> { ChatMessage.User("ping") },
                MaxTokens = useLegacy ? (int?)DefaultMaxTokens : null,
                MaxCompletionTokens = useLegacy ? null : (int?)DefaultMaxTokens,
            };

            // The first probe caps the reply at DefaultMaxTokens.
            var (ok, body) = await SendRequest(HttpMethod.Post, url, probe, errors, ct).ConfigureAwait(false);

            // Same fallback as Generate(): retry with the other token-limit parameter
            if (!ok && IsUnsupportedTokenParamError(body, useLegacy ? "max_tokens" : "max_completion_tokens"))
            {
                useLegacy = !useLegacy;
                _needsLegacyTokenParam[deployment] = useLegacy;
                errors.Clear();
                // The retry probe caps the reply at 1 token with the other parameter.
                probe = new AoaiChatCompletionRequest
                {
                    Messages = new List<ChatMessage> { ChatMessage.User("ping") },
                    MaxTokens = useLegacy ? (int?)1 : null,
                    MaxCompletionTokens = useLegacy ? null : (int?)1,
                };
                (ok, body) = await SendRequest(HttpMethod.Post, url, probe, errors, ct).ConfigureAwait(false);
            }

            // After a failure the last entry may be the "Details:" line carrying Azure's own
            // message rather than the status summary.
            return new Tuple<bool, string>(ok, errors.LastOrDefault());
        }

        /// <summary>
        /// Builds a short-lived provider from the given settings, runs one validation and disposes
        /// it, so the HttpClient lives only for this call; no deployments need to be registered.
        /// </summary>
        public static async Task<Tuple<bool, string>> ValidateDeploymentName(string endpoint, string apiVersion, string apiKey, string deployment, ILogger logger = null, CancellationToken ct = default)
        {
            using (var prov = new AzureOpenAIProvider(logger))
            {
                prov.UpsertApiKey(apiKey);
                prov.UpsertExtraSetting("endpoint", endpoint);
                prov.UpsertExtraSetting("api_version", apiVersion);

                return  await prov.ValidateDeploymentAsync(deployment, ct).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Output order is the new system prompt, then the context's user and assistant messages in
        /// their original order; stored system messages and any other roles are dropped.
        /// </summary>
        private List<ChatMessage> ArrangeMessagesToSend(ScriptContext context, string systemPrompt)
        {
            var messages = new List<ChatMessage>();
            if (!string.IsNullOrEmpty(systemPrompt))
                messages.Add(ChatMessage.System(systemPrompt));

            if (context?.Messages != null)
            {
                foreach (var m in context.Messages.Where(m => m.Role != ChatRole.System))
                {
                    if (m.Role == ChatRole.User)
                    {
                        messages.Add(m);
                    }
                    else if (m.Role == ChatRole.Assistant)
                    {
                        // Assistant messages with a payload are rebuilt with the payload appended
                        // as a fenced JSON block, so the model sees its earlier instruction.
                        if (m.Payload == null)
                        {
                            messages.Add(m);
                        }
                        else
                        {
                            var content = m.Content;

                            if (m.Payload != null)
                            {
                                // Serialises the payload once and caches the text on the context's
                                // own message, which changes that message.
                                if (string.IsNullOrEmpty(m.PayloadStr))
                                    m.PayloadStr = m.Payload.Serialise();

                                // E.g. content "Done" with payload text {"a":1} becomes "Done", a
                                // blank line, then the JSON inside json fences.
                                content = $"{content}\r\n\r\n```json\r\n{m.PayloadStr}\r\n```";
                            }

                            messages.Add(ChatMessage.Assistant(content));
                        }
                    }
                }
            }
            return messages;
        }

        /// <summary>
        /// True only when the error body parses with code unsupported_parameter and its message
        /// mentions the named field, case-insensitively; an empty or unparsable body gives false.
        /// </summary>
        private static bool IsUnsupportedTokenParamError(string responseBody, string fieldInRequest)
        {
            if (string.IsNullOrEmpty(responseBody)) return false;
            try
            {
                var err = responseBody.Deserialise<AoaiErrorResponse>();
                return string.Equals(err?.Error?.Code, "unsupported_parameter", StringComparison.OrdinalIgnoreCase) &&
                       (err?.Error?.Message ?? string.Empty).IndexOf(fieldInRequest, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Overload for requests without a body, sending a null JSON string.
        /// </summary>
        private Task<Tuple<bool, string>> SendRequest(HttpMethod method, string url, List<string> errors, CancellationToken ct)
            => SendRequest(method, url, null as string, errors, ct);

        /// <summary>
        /// Serialises the payload when present; a null payload sends no JSON.
        /// </summary>
        private async Task<Tuple<bool, string>> SendRequest<TPayload>(HttpMethod method, string url, TPayload payload, List<string> errors, CancellationToken ct)
        {
            var reqJson = payload == null ? null : payload.Serialise();
            return await SendRequest(method, url, reqJson, errors, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a success flag and the response body; the body is null when no response was
        /// read.
        /// </summary>
        private async Task<Tuple<bool, string>> SendRequest(HttpMethod method, string url, string reqJson, List<string> errors, CancellationToken ct)
        {
            // Only a null key stops the request here; an empty key is still sent.
            if (this.apiKey == null)
            {
                errors?.Add("No API Key");
                return Tuple.Create<bool, string>(false, null);
            }

            // The client is built with the key current at first use; later key changes reach it
            // through UpsertApiKey.
            if (this.httpClient == null)
            {
                this.httpClient = new HttpClient();
                this.httpClient.DefaultRequestHeaders.Remove("api-key");
                this.httpClient.DefaultRequestHeaders.Add("api-key", this.apiKey);
                this.httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }

            try
            {
                HttpResponseMessage response;

                // GET requests ignore reqJson; other methods send it as UTF-8 JSON, with an empty
                // body when it is null.
                if (method == HttpMethod.Get)
                {
                    response = await httpClient.GetAsync(url, ct).ConfigureAwait(false);
                }
                else
                {
                    var req = new HttpRequestMessage(method, url)
                    {
                        Content = new StringContent(reqJson ?? string.Empty, System.Text.Encoding.UTF8, "application/json")
                    };
                    response = await httpClient.SendAsync(req, ct).ConfigureAwait(false);
                }

                // The body is read whether or not the status is a success, so error details can be
                // parsed.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(body))
                {
                    this.logger?.Log("Empty body from Azure OpenAI", "StatusCode", (int)(response?.StatusCode ?? 0));
                }

                // Adds a readable summary for the status and then, when the body parses, a second
                // "Details:" entry with Azure's message or code.
                if (!response.IsSuccessStatusCode)
                {
                    switch (response.StatusCode)
                    {
                        case System.Net.HttpStatusCode.PaymentRequired:
                            errors?.Add("Insufficient quota. Check your Azure OpenAI billing."); break;
                        case System.Net.HttpStatusCode.Unauthorized:
                            errors?.Add("Authentication failed. Verify your API key."); break;
                        case System.Net.HttpStatusCode.Forbidden:
                            errors?.Add("Forbidden. Your key may lack permissions or allowed networks."); break;
                        case (System.Net.HttpStatusCode)429:
                            errors?.Add("Rate limit exceeded. Slow down your requests."); break;
                        default:
                            errors?.Add($"Azure OpenAI API error {(int)response.StatusCode} {response.ReasonPhrase}");
                            break;
                    }

                    try
                    {
                        var err = body.Deserialise<AoaiErrorResponse>();
                        var apiMsg = err?.Error?.Message ?? err?.Error?.Code;
                        if (!string.IsNullOrEmpty(apiMsg))
                            errors?.Add("Details: " + apiMsg);
                    }
                    catch
                    {
                        // ignore JSON error parsing errors
                    }

                    // The body is returned with the failure so callers can examine the error code.
                    return Tuple.Create(false, body);
                }

                return Tuple.Create(true, body);
            }
            catch (System.Net.Http.HttpRequestException hre)
            {
                // Each exception branch records one message, logs that same message, and returns a
                // null body.
                errors?.Add("Network error: " + hre.Message);
                this.logger?.Log(errors?.Last());
                return Tuple.Create<bool, string>(false, null);
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException is raised both for an HttpClient timeout and for
                // cancellation through ct, and both are reported as a timeout.
                errors?.Add("Request timed out.");
                this.logger?.Log(errors?.Last());
                return Tuple.Create<bool, string>(false, null);
            }
            catch (Exception ex)
            {
                errors?.Add("Unexpected error: " + ex.Message);
                this.logger?.Log(errors?.Last());
                return Tuple.Create<bool, string>(false, null);
            }
        }

        /// <summary>
        /// Sets the field to null so a later request would create a new client rather than use a
        /// disposed one.
        /// </summary>
        public void Dispose()
        {
            httpClient?.Dispose();
            httpClient = null;
        }
    }
}
