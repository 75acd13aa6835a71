/*
 * Connects the shared provider interface to xAI's OpenAI-style REST API. Callers set a key with
 * UpsertApiKey and optionally a base URL with UpsertExtraSetting; until a key is set, IsUsable is
 * false and every request fails early with "No API Key". GetAvailableModels and Generate both go
 * through the SendRequest overloads. Those overloads create one shared HttpClient on first use,
 * turn HTTP failures into readable strings in a caller-supplied error list, and return a success
 * flag with the raw body. Generate builds the system prompt and message history, posts it, and
 * splits the reply into chat text and an optional JSON payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Kea.Shared;
using System.Text;
using System.Text.RegularExpressions;
using Kea.Shared.Prompts;

namespace Kea.xAI
{
    /// <summary>
    /// Holds one HttpClient for its lifetime; Dispose releases it, and a later request creates a
    /// new one.
    /// </summary>
    internal class xAIProvider : ILLMProvider, IDisposable
    {
        private readonly ILogger logger;
        private string apiKey;
        private HttpClient httpClient;
        /// <summary>
        /// Default endpoint root; UpsertExtraSetting can replace it, and request URLs are built by
        /// appending "/models" or "/chat/completions".
        /// </summary>
        private string BaseUrl = "https://api.x.ai/v1";
        private string systemPrompt;

        public string Id => "xai";
        public string DisplayName => "xAI";
        /// <summary>
        /// True whenever a non-empty key is stored; the key is not checked against the service.
        /// </summary>
        public bool IsUsable => !string.IsNullOrEmpty(apiKey);
        public bool NeedsApiKey => true;

        public xAIProvider(ILogger logger)
        {
            this.logger = logger;
        }

        public void UpsertApiKey(string apiKey)
        {
            this.apiKey = apiKey;
            // If the client already exists, its Authorization header is replaced so later requests
            // use the new key. Otherwise SendRequest reads the current key when it creates the
            // client.
            if (httpClient != null)
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            }
        }

        /// <summary>
        /// Only BaseUrl is used; every other key and value is accepted and ignored, and the call
        /// always reports success.
        /// </summary>
        public bool UpsertExtraSetting(string key, string value)
        {
            if (key.Eq("BaseUrl")) BaseUrl = value.Trim().TrimEnd('/');
            return true;
        }

        // Models are filtered by name: 1) only those starting with "grok-" or "xai-",
        // 2) no "search", "preview", "audio", "embedding" or "moderation"
        // variants, and 3) no dated snapshots.
        private static readonly string[] _blacklist =
            { "preview", "search", "audio", "embedding", "moderation" };
        /// <summary>
        /// Returns an empty list when no key is set, but null when the request or parsing fails, so
        /// callers can tell "not configured" from "failed". With a body such as ids "xai-a",
        /// "grok-x", "grok-search" and "grok-y-1234-56-78", the result is ["grok-x", "xai-a"]. The
        /// search id is removed by the blacklist, the last by the date regex, and the survivors are
        /// sorted ordinally by OrderBy.
        /// </summary>
        public async Task<List<string>> GetAvailableModels()
        {
            if (string.IsNullOrEmpty(apiKey)) return new List<string>();

            var errors = new List<string>();
            var request = await SendRequest(HttpMethod.Get, $"{BaseUrl}/models", errors, CancellationToken.None);
            var succeeded = request?.Item1 ?? false;
            var response = request?.Item2;
            // Error strings collected by SendRequest are discarded here; only the log keeps them.
            if (!succeeded) return null;

            try
            {
                var models = response != null ? response.Deserialise<ModelsResponse>() : null;
                return models?.Data?.Where(m => !string.IsNullOrEmpty(m.Id) 
                                                       && (m.Id.StartsWith("grok-") || m.Id.StartsWith("xai-")))
                                    .Where(m => !_blacklist.Any(b => m.Id.Contains(b)))
                                    .Where(m => !Regex.IsMatch(m.Id, @"-\d{4}-\d{2}-\d{2}"))
                                    .Select(m => m.Id)
                                    .OrderBy(id => id)
                                    .ToList();
            }
            catch (Exception e)
            {
                logger?.Log("XaiProvider.GetAvailableModels error", e);
                return null;
            }
        }

        /// <summary>
        /// Output order is the system prompt, if any, followed by user and assistant messages in
        /// their original order. Every other role, LocalSystem included, is dropped.
        /// </summary>
        private List<ChatMessage> ArrangeMessagesToSend(ScriptContext context, string systemPrompt)
        {
            var messages = new List<ChatMessage>();

            // Add system prompt if provided
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                messages.Add(ChatMessage.System(systemPrompt));
            }

            if (context.Messages != null)
            {
                foreach (var message in context.Messages.Where(m => m.Role != ChatRole.LocalSystem))
                {
                    if (message.Role == ChatRole.User)
                    {
                        messages.Add(message);
                    }
                    else if (message.Role == ChatRole.Assistant)
                    {
                        // An assistant reply with a payload is re-sent as plain text with the
                        // payload appended. This lets the model see its own earlier structured
                        // output.
                        if (message.Payload == null)
                        {
                            messages.Add(message);
                        }
                        else
                        {
                            // append the payload to the end of the body:
                            var body = message.Content;
                            if (message.Payload != null)
                            {
                                // Caches the serialised payload on the original message, so this
                                // method mutates context.Messages, and later calls reuse the
                                // cached string.
                                if (string.IsNullOrEmpty(message.PayloadStr))
                                {
                                    message.PayloadStr = message.Payload.Serialise();
                                }
                                // Produces the content, a blank line, then a json fenced block
                                // holding the payload. A new assistant message is built so the
                                // original Content stays unchanged.
                                body += "\r\n\r\n```json\r\n" + message.PayloadStr + "\r\n```";
                            }
                            messages.Add(ChatMessage.Assistant(body));
                        }
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Never throws and always returns the same message object. On any failure it still carries
        /// the placeholder payload (language, provider, model, empty inputs and outputs), with the
        /// reasons in Errors.
        /// </summary>
        public async Task<ChatMessage> Generate(ScriptContext context, string model, CancellationToken ct)
        {
            var c = new ChatMessage(ChatRole.Assistant)
            {
                Payload = new ActionablePayload()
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
                var json = context?.CreateCurrentScriptPayload()?.Serialise();
                // The current script state is serialised and embedded at the end of the system
                // prompt. A null context yields a null json here but then throws on
                // context.Language, which the outer catch records.
                var systemPrompt = SystemPromptGenerator.GetSystemPrompt(context.Language,
                    "shown below at the end of this system prompt.",
                    $"The current context is expressed in this JSON object:\r\n```json\r\n{json}\r\n```");

                var request = new ChatCompletionRequest
                {
                    Model = model,
                    Messages = ArrangeMessagesToSend(context, systemPrompt)
                };

                var result = await SendRequest(HttpMethod.Post,
                    $"{BaseUrl}/chat/completions",
                    request,
                    c.Errors,
                    ct);
                var succeeded = result?.Item1 ?? false;
                var response = result?.Item2;
                // SendRequest has already written its failure reasons into c.Errors, so the
                // placeholder message is returned as is.
                if (!succeeded) return c;

                ChatCompletionResponse completion = null;
                try
                {
                    completion = response.Deserialise<ChatCompletionResponse>();
                }
                catch (Exception ex)
                {
                    c.Errors.Add($"Failed to parse completion: {ex.Message}");
                    return c;
                }

                // Only the first choice is used. An empty Choices array or a missing message
                // throws here and ends up in the outer catch as an error string.
                var content = completion.Choices.First().Message.Content ?? "";
                // ExtractChatPortion returns the text meant for the chat and passes any
                // instruction JSON out through instructionJson.
                c.Content = content.ExtractChatPortion(out var instructionJson);

                // Sanity check – if the chat part ended up empty even though there *is* a reply,
                // log the original string  so we can see what the model returned
                if (string.IsNullOrEmpty(c.Content))
                {
                    logger?.Log("ExtractChatPortion produced empty content", "full", content);
                }

                if (!string.IsNullOrEmpty(instructionJson))
                {
                    try
                    {
                        // The parsed payload replaces the placeholder entirely. ProviderId and
                        // Model are set afterwards because the model's JSON is not relied on to
                        // carry them.
                        c.Payload = instructionJson.Deserialise<ActionablePayload>();
                        c.PayloadStr = instructionJson;
                        c.Payload.ProviderId = Id;
                        c.Payload.Model = model;
                    }
                    catch (Exception ex)
                    {
                        c.Errors.Add($"Failed to parse instruction JSON: {ex.Message}");
                        return c;
                    }
                }
            }
            catch (Exception e)
            {
                logger?.Log("Error in XaiProvider.Generate", e);
                c?.Errors?.Add(e.Message);
            }

            return c;
        }

        private async Task<Tuple<bool /*success*/, string>> SendRequest(
            HttpMethod method, string url, List<string> errors, CancellationToken ct)
        {
            // The string cast makes the call bind to the string overload, so a GET sends no
            // serialised body.
            return await SendRequest(method, url, (string)null, errors, ct);
        }

        private async Task<Tuple<bool /*success*/, string>> SendRequest<T>(
            HttpMethod method, string url, T payload, List<string> errors, CancellationToken ct)
        {
            // Serialises the payload to JSON before delegating, so the string overload receives
            // the finished body.
            var body = payload.Serialise();
            return await SendRequest(method, url, body, errors, ct);
        }

        /// <summary>
        /// Item1 is true only for a success status code; Item2 is then the raw body, possibly
        /// empty. Every failure path returns (false, null) and adds at least one message to errors
        /// when errors is given.
        /// </summary>
        private async Task<Tuple<bool /*success*/, string>> SendRequest(
            HttpMethod method, string url, string reqJson, List<string> errors, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                errors?.Add("No API Key");
                return new Tuple<bool, string>(false, null);
            }

            // Lazy initialise client on first call
            if (httpClient == null && !string.IsNullOrEmpty(this.apiKey))
            {
                httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            }

            try
            {
                HttpResponseMessage res;
                if (method == HttpMethod.Get)
                {
                    // GET request
                    res = await httpClient
                        .GetAsync(url, ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    // POST / PUT / PATCH — send JSON body
                    var req = new HttpRequestMessage(method, url)
                    {
                        Content = new StringContent(reqJson ?? "{}", Encoding.UTF8, "application/json")
                    };
                    res = await httpClient.SendAsync(req, ct).ConfigureAwait(false);
                }
                // The body is read before the status check so that an error response's JSON can
                // still be inspected below.
                var raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (string.IsNullOrEmpty(raw))
                {
                    logger?.Log("Empty body from xAI", "StatusCode", (int)(res?.StatusCode ?? 0));
                }

                if (!res.IsSuccessStatusCode)
                {
                    // --- diagnostics ---
                    switch (res.StatusCode)
                    {
                        case System.Net.HttpStatusCode.PaymentRequired: // 402
                            errors?.Add("Insufficient quota. Check your xAI billing.");
                            logger?.Log(errors?.Last());
                            break;

                        case System.Net.HttpStatusCode.Unauthorized: // 401
                            errors?.Add("Authentication failed. Verify your API key.");
                            logger?.Log(errors?.Last());
                            break;

                        case System.Net.HttpStatusCode.Forbidden: // 403
                            errors?.Add("Forbidden. Your key may lack permissions.");
                            logger?.Log(errors?.Last());
                            break;

                        // 429 has no named member in HttpStatusCode on every framework, so the
                        // number is cast.
                        case (System.Net.HttpStatusCode)429: // Too Many Requests
                            errors.Add("Rate limit exceeded. Slow down your requests.");
                            logger?.Log(errors?.Last());
                            break;

                        default:
                            errors?.Add($"xAI API error {(int)res.StatusCode} {res.ReasonPhrase}");
                            logger?.Log("xAI API error",
                                "StatusCode", (int)(res?.StatusCode ?? 0),
                                "Reason", res?.ReasonPhrase ?? "null");
                            break;
                    }

                    // Optional structured details
                    try
                    {
                        var errorResponse = raw.Deserialise<ProviderErrorResponse>();
                        if (errorResponse != null)
                        {
                            if (errorResponse.Error?.Message != null)
                            {
                                errors?.Add($"Details: {errorResponse.Error.Message}");
                            }
                        }
                    }
                    catch
                    { }

                    return new Tuple<bool, string>(false, null);
                }

                return new Tuple<bool, string>(true, raw);
            }
            // --- Exception handling ---
            catch (HttpRequestException ex)
            {
                errors?.Add($"Network error: {ex.Message}");
                logger?.Log(errors?.Last());
                return new Tuple<bool, string>(false, null);
            }
            catch (TaskCanceledException)
            {
                errors?.Add("Request timed out.");
                logger?.Log(errors?.Last());
                return new Tuple<bool, string>(false, null);
            }
            catch (Exception ex)
            {
                errors?.Add($"Unexpected error: {ex.Message}");
                logger?.Log(errors?.Last());
                return new Tuple<bool, string>(false, null);
            }
        }

        public void Dispose()
        {
            httpClient?.Dispose();
            // Clearing the field means a later request builds a fresh client instead of using a
            // disposed one.
            httpClient = null;
        }
    }
}
