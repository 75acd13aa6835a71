/*
 * Gemini provider that authenticates with an API key sent in a request header and talks to a
 * configurable REST base address. Generate serialises the current script state into the system
 * instruction, maps the chat history to user and model turns, posts one generateContent request
 * through the base SendRequest, and turns the first candidate's text into a reply whose trailing
 * json block becomes its payload. Network, HTTP and response-parse failures are returned as
 * entries in the reply's Errors list rather than thrown. GetAvailableModels queries the models
 * list and returns short sorted names, or an empty list on failure.
 */
using Kea.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Kea.Google
{
    // Developer / API-key based Gemini provider (Google AI Studio style)
    internal class DeveloperGeminiProvider : AbstractGeminiProvider
    {
        /// <summary>
        /// Must end with a slash because request paths are appended to it directly;
        /// UpsertExtraSetting keeps that form.
        /// </summary>
        private string BaseUrl = "https://generativelanguage.googleapis.com/v1beta/";
        /// <summary>
        /// A mutable static: changing it affects only instances created afterwards, since each
        /// instance copies it when constructed.
        /// </summary>
        public static int DefaultMaxTokens = 5000;
        private int maxTokens = DefaultMaxTokens;

        public DeveloperGeminiProvider(ILogger logger) : base(logger) { }

        public override string Id => "google_studio";
        public override string DisplayName => "Google AI Studio";
        /// <summary>
        /// Usable as soon as a non-empty key is stored; the key is not checked against the service
        /// here.
        /// </summary>
        public override bool IsUsable => !string.IsNullOrEmpty(apiKey);

        public override void UpsertApiKey(string key) // override instead of replacing base method
        {
            apiKey = key ?? string.Empty; // accept empty to allow users to clear a key.
            if (httpClient == null)
                httpClient = new HttpClient();
            // remove both possible headers and add the canonical one
            httpClient.DefaultRequestHeaders.Remove("Authorization");
            // Both headers are removed first, so repeated calls never stack values and a Bearer
            // header set by the base method cannot remain beside the key.
            httpClient.DefaultRequestHeaders.Remove("x-goog-api-key");
            if (!string.IsNullOrEmpty(apiKey))
                httpClient.DefaultRequestHeaders.Add("x-goog-api-key", apiKey);
        }

        public override bool UpsertExtraSetting(string key, string value)
        {
            // Names match case-insensitively. A value that is not a positive integer, such as "0"
            // or "abc", is still reported as handled but leaves maxTokens unchanged.
            if (string.Equals(key, "MaxTokens", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(value, out var mt) && mt > 0) 
                    maxTokens = mt;
                return true; // handled
            }
            if (string.Equals(key, "BaseUrl", StringComparison.OrdinalIgnoreCase))
            {
                // Normalises to exactly one trailing slash, so " api/v1// " and "api/v1" both
                // become "api/v1/".
                BaseUrl = value.Trim().TrimEnd('/') + "/";
                return true;
            }
            // False tells the caller that this provider does not know the setting.
            return false;
        }

        public override async Task<ChatMessage> Generate(ScriptContext context, string selectedModel, CancellationToken ct)
        {
            // The payload starts with only the provider and model, so a reply carries them even
            // without a json block; it is replaced below when a returned block deserialises.
            var reply = new ChatMessage(ChatRole.Assistant)
            {
                Payload = new ActionablePayload { ProviderId = Id, Model = selectedModel },
                Errors = new List<string>()
            };

            // First we need to pass the context as JSON
            var currentContextJson = context?.CreateCurrentScriptPayload()?.Serialise();

            // The serialised script state is embedded at the end of the system prompt inside a
            // json fence.
            var systemPrompt = Kea.Shared.Prompts.SystemPromptGenerator.GetSystemPrompt(context.Language,
              "shown below at the end of this system prompt.",
              @"The current context is expressed in this JSON object:
```json
" + currentContextJson + @"
```");

            // Build conversation consisting of user/assistant turns (system handled separately)
            var msgs = ArrangeMessagesToSend(context, null /*systemPrompt*/);
            // Gemini calls the assistant role "model"; no system message reaches this loop because
            // the system prompt goes into systemInstruction instead.
            var contents = new List<Content>();
            foreach (var m in msgs)
            {
                string role;
                if (m.Role == ChatRole.User)
                    role = "user";
                else if (m.Role == ChatRole.Assistant)
                    role = "model";
                else continue;
                contents.Add(new Content
                {
                    Role = role,
                    Parts = new List<Part> { new Part { Text = m.Content } }
                });
            }

            // Temperature 0.4 and a plain text response type are fixed; only the output token
            // limit can be configured.
            var reqBody = new GenerateContentRequest
            {
                Contents = contents,
                GenerationConfig = new GenerationConfig
                {
                    MaxOutputTokens = maxTokens,
                    Temperature = 0.4,
                    ResponseMimeType = "text/plain"
                }
            };

            // Only add systemInstruction if non-empty (some models reject empty string)
            if (!string.IsNullOrWhiteSpace(systemPrompt))
                reqBody.SystemInstruction = new Content { Parts = new List<Part> { new Part { Text = systemPrompt } } };

            // For model "x" the URL is the base address followed by models/x:generateContent.
            var url = $"{BaseUrl}models/{selectedModel}:generateContent";
            var call = await SendRequest(HttpMethod.Post, url, reqBody, reply.Errors, ct).ConfigureAwait(false);
            // SendRequest has already written the reason into reply.Errors.
            if (!call.Item1)
                return reply;

            GenerateContentResponse parsed;
            try
            {
                parsed = call.Item2.Deserialise<GenerateContentResponse>();
            }
            catch (Exception ex)
            {
                reply.Errors.Add("Parse error: " + ex.Message);
                return reply;
            }

            // Only the first candidate is used; its non-blank text parts are joined with newlines,
            // and with no candidate the reply content stays empty.
            var visible = string.Empty;
            if (parsed.Candidates != null && parsed.Candidates.Count > 0 && parsed.Candidates[0].Content != null)
            {
                var parts = parsed.Candidates[0].Content.Parts ?? new List<Part>();
                visible = string.Join("\n", parts.Select(p => p.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
                // capture finish reason if present and not STOP
                var fr = (parsed.Candidates != null && parsed.Candidates.Count > 0) ? parsed.Candidates[0].FinishReason : null;
                // Any finish reason other than STOP is reported as an error, while the text
                // received is still returned.
                if (!string.IsNullOrEmpty(fr) && !string.Equals(fr, "STOP", StringComparison.OrdinalIgnoreCase))
                {
                    if (reply.Errors == null) reply.Errors = new List<string>();
                    reply.Errors.Add("finishReason: " + fr);
                }
            }
            string jsonPart;
            // The last valid json fence is split off, and its raw text is kept in PayloadStr so
            // ArrangeMessagesToSend can resend it unchanged.
            reply.Content = ExtractChatPortion(visible, out jsonPart);
            if (jsonPart != null)
            {
                reply.PayloadStr = jsonPart;
                // A deserialisation failure is ignored and the initial payload stays in place.
                try { reply.Payload = jsonPart.Deserialise<ActionablePayload>(); } catch { }
            }
            return reply;
        }

        public override async Task<List<string>> GetAvailableModels()
        {
            var listUrl = $"{BaseUrl}models";
            // Errors go to a throwaway list and the call cannot be cancelled, so a failure reaches
            // callers only as an empty list.
            var result = await SendRequest<object>(HttpMethod.Get, listUrl, null, new List<string>(), System.Threading.CancellationToken.None).ConfigureAwait(false);
            if (!result.Item1)
                return new List<string>();

            try
            {
                var parsed = result.Item2.Deserialise<ListDevModelsResponse>();
                // A name such as "models/abc" is cut to "abc" after its last slash; empty results
                // are dropped and the rest are sorted.
                return (parsed.Models ?? new DevModelInfo[0]).Select(m => (m.Name ?? "").Split('/').Last()).Where(s => !string.IsNullOrEmpty(s)).OrderBy(s => s).ToList();
            }
            catch { return new List<string>(); }
        }
    }
}
