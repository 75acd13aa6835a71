/*
 * Connects the chat feature to a relay service over HTTP. The deployment list comes from a GET to
 * the manifest path and replies come from a POST to the chat path, both joined onto a normalized
 * base URL. Generate builds a system prompt from the script context, flattens the conversation
 * into plain messages and sends it through the SendRequest overloads, which share one lazily
 * created HttpClient. The reply is split into chat text and an optional JSON instruction. Failures
 * become strings on the returned message's Errors rather than propagating. Dispose drops the
 * client, and the next request creates a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Kea.Shared;
using Kea.Shared.Prompts;

namespace Kea.Microsoft
{
    // Proxy-based Azure OpenAI Provider that calls a Kea Azure relay (POST /kea/v1/chat).
    internal sealed class AzureOpenAIRelayProvider : ILLMProvider, IDisposable
    {
        readonly ILogger logger;
        /// <summary>
        /// Created on the first request and reset to null by Dispose, so a disposed provider can
        /// still send; it just builds a fresh client.
        /// </summary>
        HttpClient httpClient;
        string relayBaseUrl; // base URL or full prefix with port
        /// <summary>
        /// Cache of deployment names. GetAvailableModels refetches only while it is empty, so once
        /// filled it is not refreshed, not even after relay_url changes.
        /// </summary>
        readonly List<string> deployments = new List<string>();
        /// <summary>
        /// Values of zero or below make Generate send no max_tokens at all, leaving the limit to
        /// the relay.
        /// </summary>
        int _maxTokens = AzureOpenAIProvider.DefaultMaxTokens;

        public AzureOpenAIRelayProvider(ILogger logger, string relayUrl)
        {
            this.logger = logger;
            relayBaseUrl = NormalizeBase(relayUrl);
        }

        public string Id => "azure_openai";
        public string DisplayName => "Azure OpenAI (Relay)";
        public bool NeedsApiKey => false;
        /// <summary>
        /// Checks only that a base URL is set; nothing here tests whether the relay answers.
        /// </summary>
        public bool IsUsable => !string.IsNullOrWhiteSpace(relayBaseUrl);
        /// <summary>
        /// Does nothing because the relay takes no key from this side (NeedsApiKey is false).
        /// </summary>
        public void UpsertApiKey(string apiKey) { }

        public bool UpsertExtraSetting(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            // Keys are trimmed and lower-cased, so " MaxTokens " matches the same branch as
            // "max_tokens".
            var k = key.Trim().ToLowerInvariant();
            // Returns true even when the value does not parse. For example, "abc" is accepted as a
            // known key, and the previous limit stays in force.
            if (k == "max_tokens" || k == "maxtokens") { if (int.TryParse(value, out var n)) _maxTokens = n; return true; }
            // A blank value normalizes to an empty string, which turns IsUsable false and makes
            // Generate fail early.
            if (k == "relay_url" || k == "relay" || k == "url") { relayBaseUrl = NormalizeBase(value); return true; }
            return false;
        }

        public async Task<List<string>> GetAvailableModels()
        {
            try
            {
                if (deployments.Count == 0)
                {
                    var url = Join(relayBaseUrl, "/kea/v1/manifest");
                    var errors = new List<string>();
                    var resp = await SendRequest(HttpMethod.Get, url, errors, CancellationToken.None).ConfigureAwait(false);
                    // Item1 is the success flag and Item2 the response body; on failure the body
                    // is null and errors holds the reasons.
                    if (resp?.Item1 == true)
                    {
                        var manifest = resp.Item2.Deserialise<RelayManifest>();
                        // Drops null or blank names, collapses names that differ only in case, and
                        // sorts ignoring case. For example, ["b","A","a",""] becomes ["A","b"],
                        // since Distinct keeps the first of "A" and "a".
                        var ids = manifest?.Deployments?.Select(d => d?.DeploymentName)
                            .Where(s => !string.IsNullOrWhiteSpace(s))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        // Cleared before adding so a repeated fetch cannot stack duplicates.
                        deployments.Clear();
                        if (ids != null) deployments.AddRange(ids);
                    }
                    else if (errors.Any())
                    {
                        // Only the last message is logged. When the relay returned a body, that is
                        // the "Details:" entry rather than the status line.
                        logger?.Log("Failed to fetch relay manifest", "error", errors.Last());
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log("Error parsing relay manifest", ex);
            }
            // Returns a new list, so callers cannot alter the cache.
            return deployments.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public async Task<ChatMessage> Generate(ScriptContext context, string selectedModel, CancellationToken ct)
        {
            // Built up front with an empty placeholder payload, so every early return still
            // carries ProviderId, Model and a non-null Errors list.
            var response = new ChatMessage(ChatRole.Assistant)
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
                Errors = new List<string>()
            };

            if (string.IsNullOrWhiteSpace(relayBaseUrl))
            {
                response.Errors.Add("No relay URL configured.");
                return response;
            }

            if (string.IsNullOrWhiteSpace(selectedModel))
            {
                response.Errors.Add("No deployment selected.");
                return response;
            }

            try
            {
                // With no context this is null and the JSON block in the prompt is left empty.
                var currentScriptPayload = context?.CreateCurrentScriptPayload()?.Serialise();
                var systemPrompt = SystemPromptGenerator.GetSystemPrompt(
                    context?.Language,
                    "shown below at the end of this system prompt.",
                    $"The current context is expressed in this JSON object:\r\n```json\r\n{currentScriptPayload}\r\n```"
                );

                var req = new RelayChatRequest
                {
                    Model = selectedModel,
                    Messages = ArrangeMessagesToSend(context, systemPrompt),
                    MaxTokens = _maxTokens > 0 ? _maxTokens : (int?)null
                };

                var url = Join(relayBaseUrl, "/kea/v1/chat");
                var errors = new List<string>();
                var resp = await SendRequest(HttpMethod.Post, url, req, errors, ct).ConfigureAwait(false);
                // On failure the response keeps its placeholder payload and gains every message
                // SendRequest collected.
                if (resp?.Item1 != true)
                {
                    if (errors.Any()) response.Errors.AddRange(errors);
                    return response;
                }

                RelayChatResponse obj = null;
                try { obj = resp.Item2.Deserialise<RelayChatResponse>(); }
                catch (Exception ex) { response.Errors.Add("Failed to parse relay response: " + ex.Message); return response; }

                // Only the first choice is used; a missing choice, message or content yields an
                // empty string.
                var content = obj?.Choices?.FirstOrDefault()?.Message?.Content ?? string.Empty;
                // The out value carries the instruction portion of the reply; when it is non-empty
                // it replaces the placeholder payload below.
                response.Content = content.ExtractChatPortion(out string instruction);
                if (!string.IsNullOrEmpty(instruction))
                {
                    try
                    {
                        response.Payload = instruction.Deserialise<ActionablePayload>();
                        response.PayloadStr = instruction;
                        // Set after deserializing so they name this provider and the chosen
                        // deployment whatever the JSON held.
                        response.Payload.ProviderId = Id;
                        response.Payload.Model = selectedModel;
                    }
                    catch (Exception ex)
                    {
                        response.Errors.Add("Failed to parse instruction JSON: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything else, including prompt building and a null payload from
                // Deserialise, so the caller always gets a message back.
                logger?.Log("Error in AzureOpenAIRelayProvider.Generate", ex);
                response.Errors.Add(ex.Message);
            }

            return response;
        }

        // Helpers ---------------------------------------------------------

        static string NormalizeBase(string value)
        {
            value = (value ?? string.Empty).Trim();
            // An empty result is kept as is so IsUsable reports false.
            if (string.IsNullOrEmpty(value)) return value;
            // If scheme missing, default to https://
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                value = "https://" + value;
            }
            value = value.TrimEnd('/');
            // strip accidental suffix if user pasted /kea
            if (value.EndsWith("/kea")) value = value.Substring(0, value.Length - 4);
            return value;
        }

        static string Join(string baseUrl, string path)
        {
            // With no base the bare path is returned; Generate checks for a blank base before
            // this.
            if (string.IsNullOrEmpty(baseUrl)) return path ?? "";
            if (string.IsNullOrEmpty(path)) return baseUrl;
            if (path.StartsWith("/")) return baseUrl + path;
            return baseUrl + "/" + path;
        }

        /// <summary>
        /// Starts with the system prompt, then adds only User and Assistant history; LocalSystem
        /// and any other roles are left out. An assistant turn that has a payload is resent as its
        /// text followed by the payload in a fenced json block, so the model sees its earlier
        /// instructions.
        /// </summary>
        List<ChatMessage> ArrangeMessagesToSend(ScriptContext context, string systemPrompt)
        {
            var list = new List<ChatMessage>();
            if (!string.IsNullOrEmpty(systemPrompt)) list.Add(ChatMessage.System(systemPrompt));
            if (context?.Messages != null)
            {
                foreach (var m in context.Messages.Where(m => m.Role != ChatRole.LocalSystem))
                {
                    if (m.Role == ChatRole.User) list.Add(m);
                    else if (m.Role == ChatRole.Assistant)
                    {
                        if (m.Payload == null) list.Add(m);
                        else
                        {
                            var content = m.Content;
                            if (m.Payload != null)
                            {
                                // Caches the serialized payload on the original history message,
                                // which changes the caller's object.
                                if (string.IsNullOrEmpty(m.PayloadStr)) m.PayloadStr = m.Payload.Serialise();
                                content += $"\r\n\r\n```json\r\n{m.PayloadStr}\r\n```";
                            }
                            list.Add(ChatMessage.Assistant(content));
                        }
                    }
                }
            }
            return list;
        }

        async Task<Tuple<bool, string>> SendRequest(HttpMethod method, string url, List<string> errors, CancellationToken ct)
        {
            // The cast picks the string overload, so a GET sends no serialized body.
            return await SendRequest(method, url, (string)null, errors, ct).ConfigureAwait(false);
        }

        async Task<Tuple<bool, string>> SendRequest<TPayload>(HttpMethod method, string url, TPayload payload, List<string> errors, CancellationToken ct)
        {
            // Resolves to the non-generic string overload below, because C# prefers it over the
            // generic one for a string argument; that keeps this call from recursing.
            string json = payload == null ? null : payload.Serialise();
            return await SendRequest(method, url, json, errors, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns (true, body) for a success status and (false, null) otherwise, adding readable
        /// reasons to errors instead of throwing.
        /// </summary>
        async Task<Tuple<bool, string>> SendRequest(HttpMethod method, string url, string reqJson, List<string> errors, CancellationToken ct)
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }

            try
            {
                HttpResponseMessage response;
                // GET ignores reqJson; every other method sends it as a UTF-8 JSON body.
                if (method == HttpMethod.Get)
                {
                    response = await httpClient.GetAsync(url, ct).ConfigureAwait(false);
                }
                else
                {
                    var msg = new HttpRequestMessage(method, url)
                    {
                        Content = new StringContent(reqJson ?? string.Empty, System.Text.Encoding.UTF8, "application/json")
                    };
                    response = await httpClient.SendAsync(msg, ct).ConfigureAwait(false);
                }

                // The body is read before the status check so the relay's error text can be
                // reported.
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    switch (response.StatusCode)
                    {
                        case System.Net.HttpStatusCode.Unauthorized:
                        case System.Net.HttpStatusCode.Forbidden:
                            errors?.Add("Relay denied the request. Check network restrictions.");
                            break;
                        // Status 429 (Too Many Requests).
                        case (System.Net.HttpStatusCode)429:
                            errors?.Add("Relay rate limit exceeded. Try again shortly.");
                            break;
                        default:
                            errors?.Add($"Relay error {(int)response.StatusCode} {response.ReasonPhrase}");
                            break;
                    }
                    // Added as a separate entry after the status message, so callers that take
                    // Last() see these details when present.
                    if (!string.IsNullOrWhiteSpace(content)) errors?.Add("Details: " + content);
                    return Tuple.Create(false, (string)null);
                }

                return Tuple.Create(true, content);
            }
            catch (HttpRequestException ex)
            {
                errors?.Add("Network error contacting relay: " + ex.Message);
                logger?.Log(errors?.Last());
            }
            catch (TaskCanceledException)
            {
                errors?.Add("Relay request timed out.");
                logger?.Log(errors?.Last());
            }
            catch (Exception ex)
            {
                errors?.Add("Unexpected error contacting relay: " + ex.Message);
                logger?.Log(errors?.Last());
            }

            return Tuple.Create(false, (string)null);
        }

        /// <summary>
        /// Safe to call more than once because the field is nulled after disposing.
        /// </summary>
        public void Dispose()
        {
            httpClient?.Dispose();
            httpClient = null;
        }
    }

    // ---- Relay contracts -------------------------------------------------

    [System.Runtime.Serialization.DataContract]
    internal sealed class RelayManifest
    {
        /// <summary>
        /// Of these members, the shown code reads only Deployments.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "providerId")] public string ProviderId { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "name")] public string Name { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "version")] public string Version { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "deployments")] public List<RelayDeployment> Deployments { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    internal sealed class RelayDeployment
    {
        [System.Runtime.Serialization.DataMember(Name = "displayName")] public string DisplayName { get; set; }
        /// <summary>
        /// The name listed by GetAvailableModels and sent back as the request's model.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "deploymentName")] public string DeploymentName { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    internal sealed class RelayChatResponse
    {
        /// <summary>
        /// Generate reads only the first element.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "choices")] public RelayChoice[] Choices { get; set; }
        /// <summary>
        /// Deserialized when present but not read by the shown code.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "usage", EmitDefaultValue = false)] public RelayUsage Usage { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    internal sealed class RelayChoice
    {
        [System.Runtime.Serialization.DataMember(Name = "index", EmitDefaultValue = false)] public int Index { get; set; }
        /// <summary>
        /// Read as a ChatMessage so its Content can be split into chat text and instruction.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "message")] public ChatMessage Message { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "finish_reason", EmitDefaultValue = false)] public string FinishReason { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    internal sealed class RelayUsage
    {
        [System.Runtime.Serialization.DataMember(Name = "prompt_tokens")] public int PromptTokens { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "completion_tokens")] public int CompletionTokens { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "total_tokens")] public int TotalTokens { get; set; }
    }

    [System.Runtime.Serialization.DataContract]
    internal sealed class RelayChatRequest
    {
        [System.Runtime.Serialization.DataMember(Name = "model")] public string Model { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "messages")] public List<ChatMessage> Messages { get; set; }
        /// <summary>
        /// Nullable so that a missing limit is left out of the JSON rather than sent as zero.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "max_tokens", EmitDefaultValue = false)] public int? MaxTokens { get; set; }
    }
}
