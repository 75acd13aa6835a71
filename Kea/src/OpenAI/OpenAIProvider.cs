/*
 * Connects to an OpenAI-style HTTP API to list usable GPT models and to produce assistant replies
 * for a script context. Generate builds a system prompt that embeds the serialized context,
 * arranges the chat history, then picks the Responses or Chat Completions endpoint from the model
 * id. Both paths send through SendRequest, which creates a shared HttpClient carrying the bearer
 * key on first use and turns failures into messages added to the caller's error list. Each reply
 * is passed through Extensions.ExtractChatPortion, and any code block it yields is deserialized
 * into an ActionablePayload. The key, base URL, token limit and per-model token-field flags
 * persist across calls.
 */
using Kea.Shared;
using Kea.Shared.Prompts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static Kea.OpenAI.OpenAIProvider;

namespace Kea.OpenAI
{
    using Extensions = Kea.Shared.Extensions;
    internal class OpenAIProvider : ILLMProvider, IDisposable
    {
        #region OpenAiParsing
        /// <summary>
        /// Null-tolerant reply readers that return an empty string rather than null whenever any
        /// part of the response shape is absent.
        /// </summary>
        internal static class OpenAiParsing
        {
            public static string ExtractAssistantText(ChatCompletionResponse? chat)
            {
                // The lifted comparison is false when chat or Choices is null, so a null response,
                // missing choices or an empty array all return "".
                if (!(chat?.Choices?.Length > 0)) return "";
                return chat.Choices[0]?.Message?.Content ?? "";
            }

            public static string ExtractAssistantText(ResponsesResponse? resp)
            {
                // A non-empty aggregated OutputText wins; otherwise only the first content part of
                // the first output item is tried.
                if (!string.IsNullOrEmpty(resp?.OutputText)) return resp.OutputText;

                // fallback: first message content
                var text = resp?.Output?.FirstOrDefault()?.Content?.FirstOrDefault()?.Text;
                return text ?? "";
            }
        }
        #endregion

        /// <summary>
        /// Stays null until SendRequest first needs it, and is set back to null by Dispose so the
        /// next request builds a fresh client.
        /// </summary>
        HttpClient? httpClient = null;
        /// <summary>
        /// UpsertExtraSetting with key "baseurl" replaces this; endpoint paths are appended as
        /// "/models", "/responses" and so on.
        /// </summary>
        string BaseUrl = "https://api.openai.com/v1";
        private readonly ILogger logger;
        private string apiKey;
        /// <summary>
        /// Null or zero/negative means no token limit field is sent in either request shape.
        /// </summary>
        private int? _maxTokens;

        // Tracks whether a given model expects the legacy `max_tokens` field.
        // Reasoning models (gpt-5*, o-series) reject `max_tokens` with a 400:
        //   "Unsupported parameter: 'max_tokens' is not supported with this model.
        //    Use 'max_completion_tokens' instead."
        // We learn per-model on the first failure and flip for subsequent calls.
        private readonly Dictionary<string, bool> _needsLegacyTokenParam = new(StringComparer.OrdinalIgnoreCase);

        public string Id => "openai";
        public string DisplayName => "OpenAI";
        /// <summary>
        /// Only the presence of a key is checked here; whether the key is valid shows up as a 401
        /// from SendRequest.
        /// </summary>
        public bool IsUsable => !string.IsNullOrEmpty(apiKey);
        public bool NeedsApiKey => true;

        public OpenAIProvider(ILogger logger) { this.logger = logger; }

        /// <summary>
        /// If the client already exists its Authorization header is updated in place; otherwise
        /// SendRequest applies the stored key when it creates the client.
        /// </summary>
        public void UpsertApiKey(string apiKey)
        {
            this.apiKey = apiKey;
            if (httpClient != null)
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }
        }

        /// <summary>
        /// Returns true when the key is recognised, even if its value is ignored or fails to parse,
        /// and false for blank or unknown keys.
        /// </summary>
        public bool UpsertExtraSetting(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // Trimming and lowercasing lets " MaxTokens " and "max_tokens" hit the same branch.
            string normalizedKey = key.Trim().ToLowerInvariant();

            if (normalizedKey == "max_tokens" || normalizedKey == "maxtokens" ||
                normalizedKey == "max_completion_tokens" || normalizedKey == "maxcompletiontokens")
            {
                // An unparsable value leaves any earlier limit in place.
                if (int.TryParse(value, out var parsed))
                {
                    _maxTokens = parsed;
                }

                return true;
            }

            // Temperature is accepted but not sent
            if (normalizedKey == "temperature" || normalizedKey == "temp")
            {
                return true;
            }

            if (normalizedKey == "baseurl")
            {
                BaseUrl = value.Trim().TrimEnd('/');
                return true;
            }

            return false;
        }

        #region ILLMProvider Members
        /// <summary>
        /// Returns an empty list when no key is set, null when the request or parsing fails, and
        /// otherwise the filtered, sorted model ids.
        /// </summary>
        public async Task<List<string>?> GetAvailableModels()
        {
            if (string.IsNullOrEmpty(apiKey)) return new();

            var err = new List<string>();
            var result = await SendRequest(HttpMethod.Get, $"{BaseUrl}/models", err, CancellationToken.None);
            // Returning null instead of an empty list lets callers tell a failed lookup apart from
            // having no key.
            if (!result.Item1) return null; // errors already appended

            try
            {
                var models = result.Item2 != null ? Extensions.Deserialise<ModelsResponse>(result.Item2) : null;

                // Keeps ids starting with "gpt-", drops any containing a blacklisted word, and
                // drops dated snapshots: "gpt-4o-mini" is kept, "gpt-4o-audio-preview" fails the
                // blacklist, and "gpt-4o-2024-08-06" fails the date pattern.
                var filtered = models?.Data?
                    .Where(m => !string.IsNullOrEmpty(m.Id) && m.Id.StartsWith("gpt-"))
                    .Where(m => !_blacklist.Any(b => m.Id.Contains(b)))
                    .Where(m => !Regex.IsMatch(m.Id, @"-\d{4}-\d{2}-\d{2}")) // drop dated aliases
                    .Select(m => m.Id)
                    .OrderBy(id => id)
                    .ToList();

                return filtered;
            }
            catch (Exception ex)
            {
                logger?.Log("OpenAIProvider.GetAvailableModels error", ex);
                return null;
            }
        }

        // codex / gpt-5 / o1 use the Responses endpoint
        public static bool UseResponses(string modelId)
        {
            // Matching is case-insensitive and a null id becomes "", which routes to Chat
            // Completions; for example "GPT-5-mini" and "o1-mini" return true but "o3-mini"
            // returns false.
            var m = modelId?.ToLower() ?? "";
            return m.StartsWith("gpt-5") || m.StartsWith("o1") || m.Contains("codex");
        }

        /// <summary>
        /// Puts the generated system prompt first and drops any system messages from the history,
        /// so only one system message is sent. User messages pass through unchanged. Assistant
        /// messages that carry a payload are re-sent as text plus a fenced JSON block, so the model
        /// sees its earlier structured answer in the same form it is asked to produce. Messages
        /// with any other role are not forwarded.
        /// </summary>
        private List<ChatMessage> ArrangeMessagesToSend(ScriptContext context, string? systemPrompt)
        {
            var messages = new List<ChatMessage>();
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                messages.Add(ChatMessage.System(systemPrompt));
            }

            if (context.Messages != null)
            {
                foreach (var message in context.Messages.Where(m => m.Role != ChatRole.System))
                {
                    if (message.Role == ChatRole.User)
                    {
                        messages.Add(message);
                    }
                    else if (message.Role == ChatRole.Assistant)
                    {
                        if (message.Payload == null)
                        {
                            messages.Add(message);
                        }
                        else
                        {
                            string content = message.Content;
                            if (message.Payload != null)
                            {
                                // The serialized payload is cached back onto the context's own
                                // message, so later calls reuse that string instead of serializing
                                // again.
                                if (string.IsNullOrEmpty(message.PayloadStr))
                                {
                                    message.PayloadStr = Extensions.Serialise<ActionablePayload>(message.Payload);
                                }

                                content += $"\r\n\r\n```json\r\n{message.PayloadStr}\r\n```";
                            }

                            messages.Add(ChatMessage.Assistant(content));
                        }
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Prefers the aggregated OutputText. Otherwise it takes the last assistant "message" item
        /// after sorting by Id and concatenates its non-empty "output_text" parts, so refusal or
        /// other part types are left out.
        /// </summary>
        private string ExtractAssistantText(ResponsesResponse resp)
        {
            if (resp == null) return string.Empty;
            if (!string.IsNullOrEmpty(resp.OutputText))
                return resp.OutputText;

            var msg = resp.Output?
                .Where(o => string.Equals(o.Type, "message", StringComparison.OrdinalIgnoreCase))
                .Where(o => string.Equals(o.Role, "assistant", StringComparison.OrdinalIgnoreCase))
                .OrderBy(o => o.Id)              // if you ever get multiple messages
                .LastOrDefault();

            if (msg?.Content == null) return string.Empty;

            return string.Concat(
                msg.Content
                   .Where(c => string.Equals(c.Type, "output_text", StringComparison.OrdinalIgnoreCase))
                   .Select(c => c.Text)
                   .Where(t => !string.IsNullOrEmpty(t))
            );
        }

        /// <summary>
        /// Sends the arranged messages as the Responses "input" and turns the reply into an
        /// assistant ChatMessage, recording failures in its Errors instead of throwing.
        /// </summary>
        private async Task<ChatMessage> GenerateViaResponsesEndpoint(
            ScriptContext context,
            List<ChatMessage> messages,
            string model,
            CancellationToken ct)
        {
            // This placeholder is returned unchanged, apart from errors added to it, whenever the
            // request or parsing fails, so callers always receive a message with a payload and an
            // Errors list.
            var msg = new ChatMessage(ChatRole.Assistant, null, null, null)
            {
                Payload = new ActionablePayload
                {
                    Code = null,
                    Language = context?.Language,
                    Documentation = null,
                    Inputs = new List<ScriptInput>(),
                    Outputs = new List<ScriptOutput>(),
                    ProviderId = Id,
                    Model = model
                },
                Errors = new List<string>()
            };

            // Unlike the Chat Completions path, only the max_output_tokens field exists here, so
            // there is no token-field retry.
            var req = new ResponsesRequest
            {
                Model = model,
                Input = messages,
                MaxOutputTokens = (_maxTokens is null || _maxTokens <= 0) ? null : _maxTokens
            };

            var (ok, json) = await SendRequest(HttpMethod.Post, $"{BaseUrl}/responses", req, msg.Errors, ct).ConfigureAwait(false);
            // SendRequest has already written the reason into msg.Errors.
            if (!ok) return msg;

            ResponsesResponse respObj;
            try
            {
                respObj = Extensions.Deserialise<ResponsesResponse>(json);
            }
            catch (Exception ex)
            {
                msg.Errors.Add($"Failed to parse responses payload: {ex.Message}");
                return msg;
            }

            var text = ExtractAssistantText(respObj);
            // Content receives the chat part of the reply and codeblock receives the extracted
            // block, if any.
            msg.Content = Extensions.ExtractChatPortion(text, out string codeblock);

            if (!string.IsNullOrEmpty(codeblock))
            {
                try
                {
                    // A successfully parsed payload replaces the placeholder and is stamped with
                    // this provider and model; if parsing fails, the placeholder payload stays and
                    // only an error is added.
                    msg.Payload = Extensions.Deserialise<ActionablePayload>(codeblock);
                    msg.PayloadStr = codeblock;
                    msg.Payload.ProviderId = Id;
                    msg.Payload.Model = model;
                }
                catch (Exception ex)
                {
                    msg.Errors.Add($"Failed to parse instruction JSON: {ex.Message}");
                }
            }

            return msg;
        }

        /// <summary>
        /// Sends the messages to the Chat Completions endpoint and allows one retry that switches
        /// between max_completion_tokens and max_tokens when the server reports the field it
        /// received as unsupported.
        /// </summary>
        private async Task<ChatMessage> GenerateViaChatCompletionsEndpoint(
            ScriptContext context,
            List<ChatMessage> messages,
            string model,
            CancellationToken ct)
        {
            // Define effective token settings up-front so they're available in the retry path.
            int? effectiveMaxTokens = _maxTokens is > 0 ? _maxTokens : null;

            // If we've previously learned which token field this model needs, start that way.
            _needsLegacyTokenParam.TryGetValue(model, out var legacyParam);

            // Build a request builder that picks the correct token field per the learned preference.
            ChatCompletionRequest BuildRequest() => new ChatCompletionRequest
            {
                Model = model,
                Messages = messages,
                MaxTokens = legacyParam ? effectiveMaxTokens : null,
                MaxCompletionTokens = legacyParam ? null : effectiveMaxTokens,
            };

            // Same placeholder shape as the Responses path, returned when either attempt fails.
            var msg = new ChatMessage(ChatRole.Assistant, null, null, null)
            {
                Payload = new ActionablePayload
                {
                    Code = null,
                    Language = context?.Language,
                    Documentation = null,
                    Inputs = new List<ScriptInput>(),
                    Outputs = new List<ScriptOutput>(),
                    ProviderId = Id,
                    Model = model
                },
                Errors = new List<string>()
            };

            // First attempt: with the learned token parameter. If the model rejects it, flip and retry once.
            var req = BuildRequest();
            // For a model not yet seen, TryGetValue leaves legacyParam false, so the first request
            // sends max_completion_tokens.
            var (ok, json) = await SendRequest(HttpMethod.Post, $"{BaseUrl}/chat/completions", req, msg.Errors, ct).ConfigureAwait(false);

            if (!ok)
            {
                // This is the field that was actually sent. For example, if the server names
                // max_completion_tokens as unsupported, legacyParam flips to true and the retry
                // sends max_tokens instead. When no limit is configured, neither field is sent.
                string expectedParam = legacyParam ? "max_tokens" : "max_completion_tokens";
                if (IsUnsupportedTokenParamError(json, expectedParam))
                {
                    legacyParam = !legacyParam;
                    // Storing the flipped choice means later calls for this model start with the
                    // working field and skip the failed first attempt.
                    _needsLegacyTokenParam[model] = legacyParam;
                    // Discard any errors logged by the failed attempt before retrying.
                    msg.Errors.Clear();
                    var reqRetry = BuildRequest();
                    (ok, json) = await SendRequest(HttpMethod.Post, $"{BaseUrl}/chat/completions", reqRetry, msg.Errors, ct).ConfigureAwait(false);
                }
            }

            // Covers both a failure with an unrelated error and a failed retry; msg.Errors then
            // holds only the errors from the last attempt.
            if (!ok) return msg;

            ChatCompletionResponse comp;
            try
            {
                comp = Extensions.Deserialise<ChatCompletionResponse>(json);
            }
            catch (Exception ex)
            {
                msg.Errors.Add($"Failed to parse completion: {ex.Message}");
                return msg;
            }

            // A missing or empty Choices array throws here; Generate's catch then returns its own
            // placeholder carrying that exception message.
            var content = comp.Choices.First().Message.Content ?? string.Empty;
            msg.Content = Extensions.ExtractChatPortion(content, out string codeblock);
            if (string.IsNullOrEmpty(msg.Content))
            {
                // Log the *full* content, not just what ExtractChatPortion returned —
                // distinguishes "model returned empty" from "portion extractor returned ''"
                logger?.Log("ExtractChatPortion produced empty content",
                            "full", content);
            }

            // Same payload handling as the Responses path: replace and stamp on success, otherwise
            // keep the placeholder and record an error.
            if (!string.IsNullOrEmpty(codeblock))
            {
                try
                {
                    msg.Payload = Extensions.Deserialise<ActionablePayload>(codeblock);
                    msg.PayloadStr = codeblock;
                    msg.Payload.ProviderId = Id;
                    msg.Payload.Model = model;
                }
                catch (Exception ex)
                {
                    msg.Errors.Add($"Failed to parse instruction JSON: {ex.Message}");
                }
            }

            return msg;
        }
        /// <summary>
        /// Entry point: builds the system prompt from the context's language and current-script
        /// JSON, then delegates to one endpoint path by model id. Any exception thrown while
        /// preparing or sending is logged and added to the returned message's Errors rather than
        /// rethrown.
        /// </summary>
        public async Task<ChatMessage> Generate(ScriptContext context, string model, CancellationToken ct)
        {
            var msg = new ChatMessage(ChatRole.Assistant, null, null, null)
            {
                Payload = new ActionablePayload
                {
                    Code = null,
                    Language = context?.Language,
                    Documentation = null,
                    Inputs = new List<ScriptInput>(),
                    Outputs = new List<ScriptOutput>(),
                    ProviderId = Id,
                    Model = model
                },
                Errors = new List<string>()
            };

            try
            {
                // The current script payload is embedded in the system prompt as a fenced JSON
                // block, so the model receives state that is not part of the chat history.
                string? contextJSON = context?.CreateCurrentScriptPayload()?.Serialise();
                string systemPrompt = SystemPromptGenerator.GetSystemPrompt(
                    context.Language,
                    "shown below at the end of this system prompt.",
                    $"The current context is expressed in this JSON object:\r\n```json\r\n{contextJSON}\r\n```"
                );
                var messages = ArrangeMessagesToSend(context, systemPrompt);

                // Endpoint choice depends only on the model name; see UseResponses.
                if (UseResponses(model))
                {
                    msg = await GenerateViaResponsesEndpoint(context, messages, model, ct).ConfigureAwait(false);
                }
                else
                {
                    msg = await GenerateViaChatCompletionsEndpoint(context, messages, model, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // The message returned here is this method's own placeholder, because the endpoint
                // call did not complete and its result was never assigned.
                logger?.Log("Error in OpenAIProvider.Generate", ex);
                msg?.Errors?.Add(ex.Message);
            }

            return msg;
        }

        #endregion

        #region Http

        /// <summary>
        /// GET form with no body; routes to the string overload through an explicit null cast.
        /// </summary>
        private async Task<Tuple<bool, string?>> SendRequest(HttpMethod method, string url, List<string>? errors, CancellationToken ct)
        {
            return await SendRequest(method, url, (string?)null, errors, ct);
        }

        /// <summary>
        /// Serializes the request object to JSON before delegating to the string overload.
        /// </summary>
        private async Task<Tuple<bool, string?>> SendRequest<T>(HttpMethod method, string url, T? payload, List<string>? errors, CancellationToken ct)
        {
            string? reqJson = payload.Serialise();
            return await SendRequest(method, url, reqJson, errors, ct);
        }

        /// <summary>
        /// Returns (success, body). The body is also returned on HTTP errors so callers such as
        /// IsUnsupportedTokenParamError can inspect the server's error JSON; it is null when no
        /// response was received.
        /// </summary>
        private async Task<Tuple<bool, string?>> SendRequest(
            HttpMethod method,
            string url,
            string? reqJson,
            List<string>? errors,
            CancellationToken ct)
        {
            // Checked before creating the client, so no request is sent without a key.
            if (string.IsNullOrEmpty(apiKey))
            {
                errors?.Add("No API Key");
                return new(false, null);
            }

            // The client is created once and reused; the key at this moment becomes its default
            // Authorization header.
            if (httpClient == null && !string.IsNullOrEmpty(apiKey))
            {
                httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }

            try
            {
                HttpResponseMessage? resp;
                if (method == HttpMethod.Get)
                {
                    // GET requests ignore reqJson; every other method sends it as a UTF-8 JSON
                    // body.
                    resp = await httpClient.GetAsync(url, ct).ConfigureAwait(false);
                }
                else
                {
                    var request = new HttpRequestMessage(method, url)
                    {
                        Content = new StringContent(reqJson, Encoding.UTF8, "application/json")
                    };
                    resp = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
                }

                // The body is read before the status check so error details can be parsed from it.
                string? body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(body))
                {
                    logger?.Log("Empty body from OpenAI", "StatusCode", (int)(resp?.StatusCode ?? 0));
                }

                // Common statuses get a friendly message, then a second "Details:" entry may
                // follow with the server's error.message text.
                if (!resp.IsSuccessStatusCode)
                {
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.PaymentRequired:
                            errors?.Add("Insufficient quota. Check your OpenAI billing.");
                            logger?.Log(errors?.Last());
                            break;

                        case HttpStatusCode.Unauthorized:
                            errors?.Add("Authentication failed. Verify your API key.");
                            logger?.Log(errors?.Last());
                            break;

                        case HttpStatusCode.Forbidden:
                            errors?.Add("Forbidden. Your key may lack permissions.");
                            logger?.Log(errors?.Last());
                            break;

                        // 429 Too Many Requests, written as a numeric cast.
                        case (HttpStatusCode)429:
                            errors?.Add("Rate limit exceeded. Slow down your requests.");
                            logger?.Log(errors?.Last());
                            break;

                        default:
                            errors?.Add($"OpenAI API error {(int)resp.StatusCode} {resp.ReasonPhrase}");
                            logger?.Log("OpenAI API error", "StatusCode", (int)(resp?.StatusCode ?? 0), "Reason", resp?.ReasonPhrase ?? "null");
                            break;
                    }

                    // try to extract more detailed error from body
                    try
                    {
                        // A body that is not the error shape is ignored, and only the status
                        // message remains.
                        var err = Extensions.Deserialise<OpenAiErrorResponse>(body);
                        if (err != null)
                        {
                            if (err.Error?.Message != null) errors?.Add("Details: " + err.Error.Message);
                        }
                    }
                    catch
                    {
                        // ignore deserialization errors
                    }

                    return new(false, body);
                }

                return new(true, body);
            }
            catch (HttpRequestException ex)
            {
                // Connection-level failures yield no body, so callers see (false, null).
                errors?.Add("Network error: " + ex.Message);
                logger?.Log(errors?.Last());
                return new(false, null);
            }
            catch (TaskCanceledException)
            {
                // Cancellation through ct and an HttpClient timeout both arrive as
                // TaskCanceledException and are both reported as a timeout.
                errors?.Add("Request timed out.");
                logger?.Log(errors?.Last());
                return new(false, null);
            }
            catch (Exception ex)
            {
                errors?.Add("Unexpected error: " + ex.Message);
                logger?.Log(errors?.Last());
                return new(false, null);
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Releases the shared client; because the field is reset to null, a later SendRequest will
        /// create a new one.
        /// </summary>
        public void Dispose()
        {
            httpClient?.Dispose();
            httpClient = null;
        }
        #endregion

        #region helpers

        /// <summary>
        /// Substrings that mark non-chat or preview models removed from GetAvailableModels.
        /// </summary>
        private static readonly string[] _blacklist = [
            "preview", "search", "audio", "embedding", "moderation"
        ];

        /// <summary>
        /// Detects OpenAI's 400 error indicating the request used a token parameter the
        /// model doesn't support. Reasoning models (gpt-5*, o-series) reject `max_tokens`:
        /// "Unsupported parameter: 'max_tokens' is not supported with this model. Use 'max_completion_tokens' instead."
        /// We need to flip which parameter we send.
        /// </summary>
        private static bool IsUnsupportedTokenParamError(string? responseBody, string fieldInRequest)
        {
            // With no body, for example after a network error, no retry is attempted.
            if (string.IsNullOrEmpty(responseBody)) return false;
            try
            {
                var err = Extensions.Deserialise<OpenAiErrorResponse>(responseBody);
                if (err?.Error == null) return false;

                // Modern OpenAI error format: error.param is the field name and error.message
                // explains what's wrong with it.
                if (!string.IsNullOrEmpty(err.Error.Param))
                {
                    // When the server names a parameter, only an exact case-insensitive match with
                    // the field just sent counts, so an error about some other parameter does not
                    // trigger a flip.
                    return string.Equals(err.Error.Param, fieldInRequest, StringComparison.OrdinalIgnoreCase);
                }

                // Fallback: substring match in the message (older error shape).
                var msg = err.Error.Message ?? string.Empty;
                // Without a named parameter, any mention of the field in the message counts as a
                // match.
                return msg.IndexOf(fieldInRequest, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                // A body that cannot be parsed is treated as an unrelated error, so no retry
                // happens.
                return false;
            }
        }

        #endregion
    }
}
