/*
 * Shared plumbing for Gemini chat providers: it holds one HttpClient and a credential, turns a
 * script context's history into messages to send, performs HTTP calls and splits a reply into chat
 * text and a trailing JSON block. A derived class sets how the credential is attached, builds the
 * request and calls SendRequest, which refuses to run until a credential has been stored through
 * UpsertApiKey. ArrangeMessagesToSend re-appends an assistant's payload as a fenced json block,
 * and ExtractChatPortion reverses that on the way back, so the model sees earlier actions in the
 * form it answers in. Dispose releases the client, and a later UpsertApiKey or SendRequest creates
 * a new one.
 */
using Kea.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Kea.Google
{
    /// <summary>
    /// Base for Google Gemini providers.
    /// Derived classes supply the credential and endpoint strategy.
    /// </summary>
    internal abstract class AbstractGeminiProvider : ILLMProvider, IDisposable
    {
        /// <summary>
        /// Created lazily by UpsertApiKey or SendRequest and set back to null by Dispose; its
        /// default headers carry the credential on every request it sends.
        /// </summary>
        protected HttpClient httpClient;
        protected readonly ILogger logger;
        protected string apiKey; // generic credential placeholder (API key or OAuth token)

        protected AbstractGeminiProvider(ILogger logger)
        {
            this.logger = logger;
        }

        public bool NeedsApiKey => true; // decides if ApiKey field is shown in menu

        /// <summary>
        /// Stores the credential and sets it as a Bearer authorization header on the shared client;
        /// a derived class may override this to attach the credential another way.
        /// </summary>
        public virtual void UpsertApiKey(string apiKey)
        {
            this.apiKey = apiKey;
            if (httpClient == null)
                httpClient = new HttpClient();
            // Derived classes decide how the key is used (header vs query vs OAuth)
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
        }

        public abstract string Id { get; }
        public abstract string DisplayName { get; }
        public abstract bool IsUsable { get; }
        public abstract bool UpsertExtraSetting(string key, string value);

        public abstract Task<ChatMessage> Generate(ScriptContext context, string selectedModel, CancellationToken token);

        public abstract Task<List<string>> GetAvailableModels();

        /// <summary>
        /// Builds the outgoing history: an optional system message first, then the context's user
        /// and assistant turns in their original order. For example, an assistant turn with content
        /// "Done" and a payload becomes "Done", a blank line, and a json fence holding the payload
        /// text.
        /// </summary>
        protected List<ChatMessage> ArrangeMessagesToSend(ScriptContext context, string systemPrompt)
        {
            var messagesToSend = new List<ChatMessage>();

            if (!string.IsNullOrEmpty(systemPrompt))
                messagesToSend.Add(ChatMessage.System(systemPrompt));

            if (context?.Messages != null)
            {
                // LocalSystem messages are dropped here, and any role other than User or Assistant
                // falls through both branches below and is skipped as well.
                foreach (var m in context.Messages.Where(m => m.Role != ChatRole.LocalSystem))
                {
                    if (m.Role == ChatRole.User)
                    {
                        messagesToSend.Add(m);
                    }
                    else if (m.Role == ChatRole.Assistant)
                    {
                        if (m.Payload == null)
                        {
                            messagesToSend.Add(m);
                            continue; // Add short message without extra data
                        }

                        var fullMessage = m.Content;

                        // The serialised text is cached on the original message, so the context's
                        // message is changed and later calls reuse the same string.
                        if (string.IsNullOrEmpty(m.PayloadStr))
                            m.PayloadStr = m.Payload.Serialise(); // Fallback: serialize payload here if PayloadStr is missing

                        // Add detected functions as JSON
                        fullMessage += "\r\n\r\n```json\r\n" + m.PayloadStr + "\r\n```";

                        // A new assistant message is added in place of the original, so the
                        // context's own Content never gains the json block.
                        messagesToSend.Add(ChatMessage.Assistant(fullMessage));
                    }
                }
            }

            return messagesToSend;
        }

        // Centralised HTTP sender used by concrete providers
        protected async Task<Tuple<bool, string>> SendRequest<T>(HttpMethod method, string url, T payload, List<string> errors, CancellationToken ct)
        {
            // With no stored credential it returns (false, null) without sending anything; errors
            // may be null, in which case messages are simply not collected.
            if (string.IsNullOrEmpty(apiKey))
            {
                errors?.Add("No credentials provided.");
                return Tuple.Create(false, (string)null);
            }
            if (httpClient == null)
                httpClient = new HttpClient();

            var req = new HttpRequestMessage(method, url);
            if (payload != null)
            {
                var json = payload.Serialise();
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            HttpResponseMessage resp;
            try
            {
                // ResponseContentRead buffers the whole body before returning; cancellation and
                // network failures land in the catch and become a (false, null) result instead of
                // an exception.
                resp = await httpClient.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                errors?.Add("Network error: " + ex.Message);
                logger?.Log("SendRequest network error", ex);
                return Tuple.Create(false, (string)null);
            }

            // The body is read even on failure so that a JSON error message can be added after the
            // status text.
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                // Map common HTTP codes
                switch (resp.StatusCode)
                {
                    case System.Net.HttpStatusCode.Unauthorized:
                        errors?.Add("Authentication failed. Verify your credentials.");
                        break;
                    case System.Net.HttpStatusCode.Forbidden:
                        errors?.Add("Forbidden. Check permissions.");
                        break;
                    case System.Net.HttpStatusCode.NotFound:
                        errors?.Add("Endpoint not found.");
                        break;
                    default:
                        errors?.Add($"API error {(int)resp.StatusCode} {resp.ReasonPhrase}");
                        break;
                }
                // Attempt to extract error message (Gemini style)
                try
                {
                    // Any failure here, including a null or differently shaped body, is swallowed,
                    // leaving only the status message in errors.
                    var err = body.Deserialise<ErrorResponse>();
                    if (!string.IsNullOrEmpty(err.Error?.Message))
                        errors?.Add("Details: " + err.Error.Message);
                }
                catch { /* ignore */ }
                return Tuple.Create(false, (string)null);
            }

            // On success the raw body text is returned and parsing is left to the caller.
            return Tuple.Create(true, body);
        }

        /// <summary>
        /// Extract the chat portion and optional raw JSON payload from the assistant output.
        /// </summary>
        protected string ExtractChatPortion(string full, out string json)
        {
            json = null;
            // Uses the last json fence, so earlier fenced blocks stay in the chat text. For
            // "Hi\n```json\n{"a":1}\n```" the block is {"a":1}, json receives it and "Hi" is
            // returned.
            var jsonIndex = full.LastIndexOf("```json", StringComparison.OrdinalIgnoreCase);
            if (jsonIndex >= 0)
            {
                var start = full.IndexOf('\n', jsonIndex);
                if (start >= 0)
                {
                    start++; // move past newline
                    var closing = full.IndexOf("```", start, StringComparison.Ordinal);
                    // Without a closing fence the rest of the text is taken as the block, which
                    // still has to parse.
                    if (closing < 0) 
                        closing = full.Length;
                    var block = full.Substring(start, closing - start).Trim();
                    // validate JSON
                    try
                    {
                        // Parsing only validates the block; if it fails, the whole input is
                        // returned unchanged and json stays null.
                        block.Deserialise<object>();
                        json = block;
                        var chatPortion = full.Substring(0, jsonIndex).TrimEnd();
                        return chatPortion;
                    }
                    catch { /* not valid JSON, ignore */ }
                }
            }
            return full;
        }

        /// <summary>
        /// The provider stays usable afterwards, because the client is recreated on demand.
        /// </summary>
        public void Dispose()
        {
            httpClient?.Dispose();
            httpClient = null;
        }
    }
}
