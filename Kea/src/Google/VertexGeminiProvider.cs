/*
 * Sends chat generation requests to Google Vertex AI, authenticating with a service-account key
 * file instead of an API key, and lists the publisher's available models. Settings arrive through
 * UpsertApiKey and UpsertExtraSetting, and IsUsable holds back Generate and GetAvailableModels
 * until the key file, project and location are all set. Each call first puts a fresh bearer token
 * on the shared HttpClient. Generate then picks one of two wire formats: the native
 * generateContent call on a publisher model when no endpoint ID is set, or the chat-completions
 * route of a deployed endpoint otherwise. Both routes split the reply into chat content and an
 * optional actionable payload, and record request and parsing problems as error strings.
 */
using Google.Apis.Auth.OAuth2;
using Kea.Shared;
using Kea.Shared.Prompts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Kea.Google;

internal class VertexGeminiProvider : AbstractGeminiProvider
{
    /// <summary>
    /// Read once per instance by the field initialiser of maxTokens, so changing it later only
    /// affects providers created afterwards.
    /// </summary>
    public static int DefaultMaxTokens = 5000;

    private const string BaseUrlTemplate = "https://{0}-aiplatform.googleapis.com/v1/projects/{1}/locations/{0}/";

    private const string ChatPathTemplate = "endpoints/{0}/openapi/chat/completions";

    private string projectId;
    private string location;
    private string endpointId;
    private string serviceAccountFile;
    private string baseUrl;
    /// <summary>
    /// Sent as the output-token cap in both request formats; stays at the default unless a
    /// token-limit setting parses as an integer.
    /// </summary>
    private int maxTokens = DefaultMaxTokens;

    public VertexGeminiProvider(ILogger logger) : base(logger) { }

    public override string Id => "google_vertex";
    public override string DisplayName => "Google Vertex AI";
    /// <summary>
    /// Endpoint ID and base URL are optional here: without an endpoint the publisher route is used,
    /// and without a base URL the public Google hosts are.
    /// </summary>
    public override bool IsUsable =>
        !string.IsNullOrEmpty(serviceAccountFile)
        && !string.IsNullOrEmpty(projectId)
        && !string.IsNullOrEmpty(location);

    /// <summary>
    /// Stores the key path and clears any Authorization header already on the client, so a token
    /// from a previous key file is not reused; a new bearer token is set only by the next call that
    /// runs EnsureServiceAccountTokenAsync.
    /// </summary>
    public override void UpsertApiKey(string keyOrPath)
    {
        // For Vertex, treat the "API key" as the service account file path
        serviceAccountFile = keyOrPath;
        apiKey = "__vertex_oauth__"; // placeholder for base class

        if (httpClient == null)
        {
            httpClient = new HttpClient();
        }
        httpClient.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>
    /// Each setting accepts a capitalised and a camel-case key. Returning false means the key is
    /// unknown or, for token limits, that the value is not an integer; for example "abc" leaves
    /// maxTokens unchanged.
    /// </summary>
    public override bool UpsertExtraSetting(string key, string value)
    {
        switch (key)
        {
            case "ProjectId":
            case "projectId":
                projectId = value;
                return true;
            case "maxTokens":
            case "MaxTokens":
            case "MaxOutputTokens":
            case "maxOutputTokens":
                if (int.TryParse(value, out int maxTokensVal))
                {
                    maxTokens = maxTokensVal;
                    return true;
                }
                return false;
            case "Location":
            case "location":
                location = value;
                return true;
            case "BaseUrl":
            case "baseUrl":
                baseUrl = value.Trim().TrimEnd('/');
                return true;
            case "EndpointId":
            case "endpointId":
                endpointId = value;
                return true;
            case "CredentialsPath":
            case "credentialsPath":
                serviceAccountFile = value;
                // Sets the same non-empty apiKey marker as UpsertApiKey, but only when no key
                // value is set yet, so an existing one is kept.
                if (string.IsNullOrEmpty(apiKey))
                {
                    apiKey = "__vertex_oauth__";
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Reads the service-account JSON from disk on every call and requests a token with the
    /// cloud-platform scope. It installs the token as the default Authorization header, so every
    /// later SendRequest on this client carries it. Exceptions from opening the file or fetching
    /// the token are not caught and reach the caller.
    /// </summary>
    private async Task EnsureServiceAccountTokenAsync(CancellationToken ct)
    {
        if (httpClient == null)
        {
            httpClient = new HttpClient();
        }

        GoogleCredential credential;
        using (var stream = File.OpenRead(serviceAccountFile))
        {
            credential = GoogleCredential
                .FromStream(stream)
                .CreateScoped("https://www.googleapis.com/auth/cloud-platform");
        }

        string accessToken = await credential
            .UnderlyingCredential.GetAccessTokenForRequestAsync()
            .ConfigureAwait(false);

        httpClient.DefaultRequestHeaders.Authorization = new
            System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// Builds an assistant ChatMessage whose Payload starts as a placeholder naming this provider
    /// and model; a payload parsed from the reply replaces it. When the settings are incomplete it
    /// returns early with one error, before any network call.
    /// </summary>
    public override async Task<ChatMessage> Generate
        (
        ScriptContext context,
        string selectedModel,
        CancellationToken ct
        )
    {
        ChatMessage chatMessage = new(ChatRole.Assistant)
        {
            Payload = new ActionablePayload() { ProviderId = Id, Model = selectedModel },
            Errors = new()
        };
        if (!IsUsable)
        {
            chatMessage.Errors.Add($"Vertex settings incomplete (need service account, project, location).");
            return chatMessage;
        }

        string currentScript = context?.CreateCurrentScriptPayload()?.Serialise(); //<- use null for new script.
        // The current script JSON is placed inside a fenced json block at the end of the system
        // prompt; with no context the block is empty.
        string systemPrompt = SystemPromptGenerator.GetSystemPrompt(
            context?.Language,
            "shown below at the end of this system prompt.",
            "The current context is expressed in this JSON object:\r\n" +
            "```json\r\n" +
            currentScript +
            "\r\n" +
            "```");

        // Must run before the header changes and requests below, since it may create httpClient
        // and it supplies the bearer token.
        await EnsureServiceAccountTokenAsync(ct).ConfigureAwait(false);

        _ = string.Format(BaseUrlTemplate, location, projectId);

        var messagesToSend = ArrangeMessagesToSend(context, null);

        httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        // Removing first matters because Add appends a value and the client is reused across
        // calls, so repeated calls would otherwise send the header several times.
        httpClient.DefaultRequestHeaders.Remove("x-goog-user-project");
        httpClient.DefaultRequestHeaders.Add("x-goog-user-project", projectId);
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");

        List<string> Errors = new();

        // An empty endpoint ID selects the native Gemini generateContent call on a publisher
        // model; a set one selects the chat-completions route of that deployed endpoint.
        if (string.IsNullOrEmpty(endpointId))
        {
            string url = $"{BuildPublisherBaseUrl()}publishers/google/models/{selectedModel}:generateContent";

            List<Content> contents = new();
            foreach (var m in messagesToSend)
            {
                string role;
                // Gemini names the assistant side "model", so assistant turns are mapped to that
                // role.
                if (m.Role == ChatRole.User)
                    role = "user";
                else if (m.Role == ChatRole.Assistant)
                    role = "model";
                else
                    continue; // System messages are skipped

                contents.Add(new Content
                {
                    Role = role,
                    Parts = new List<Part> { new() { Text = m.Content } }
                });
            }

            var genReq = new GenerateContentRequest
            {
                Contents = contents,
                GenerationConfig = new GenerationConfig
                {
                    MaxOutputTokens = maxTokens,
                    Temperature = 0.4,
                    ResponseMimeType = "text/plain"
                }
            };
            // The system prompt travels in SystemInstruction rather than as a content turn, which
            // is why system messages are left out of Contents.
            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                genReq.SystemInstruction = new Content
                {
                    Role = null,
                    Parts = new List<Part> { new() { Text = systemPrompt } }
                };
            }

            var result = await SendRequest(
                HttpMethod.Post,
                url,
                genReq,
                chatMessage.Errors,
                ct
            ).ConfigureAwait(false);

            if (result.Item1)  // success
            {
                GenerateContentResponse resp;
                try
                {
                    resp = result.Item2.Deserialise<GenerateContentResponse>();
                }
                catch (Exception pe)
                {
                    Errors.Add($"Parse error: {pe.Message}");
                    chatMessage.Errors = Errors;
                    return chatMessage;
                }

                // Vertex returns candidates[0].content.parts[*].text
                string full = string.Empty;
                // Only the first candidate is read. Its non-blank parts are joined by newlines, so
                // parts "a", " " and "b" yield "a\nb".
                if (resp.Candidates is { Count: > 0 } && resp.Candidates[0].Content is { } cContent)

                {
                    var parts = cContent.Parts ?? new List<Part>();
                    full = string.Join("\n", parts.Select(p => p.Text).Where(t => !string.IsNullOrWhiteSpace(t)));

                    var top = (resp.Candidates is { Count: > 0 }) ? resp.Candidates[0] : null;
                    var finish = top?.FinishReason;
                    // A missing reason or "stop" counts as normal completion; any other reason
                    // adds an error, but the partial text is still returned.
                    if (!string.IsNullOrEmpty(finish) && !finish.Eq("stop"))
                    {
                        // Removing underscores lets a reason written with them, such as
                        // max_tokens, compare as maxtokens.
                        if (finish.Replace("_", "").Eq("maxtokens"))
                        {

                            // Counts that are missing from the usage data are reported as 0
                            // through GetValueOrDefault.
                            int genTokens = resp.UsageMetadata.CandidatesTokenCount.GetValueOrDefault();
                            int thinkingTokens = resp.UsageMetadata.ThoughtsTokenCount.GetValueOrDefault();
                            int promptTokens = resp.UsageMetadata.PromptTokenCount.GetValueOrDefault();
                            int totalTokens = resp.UsageMetadata.TotalTokenCount.GetValueOrDefault();

                            Errors.Add($"Could not finish generation due to max tokens limit. " +
                                $"Candidates: {genTokens}, Thoughts: {thinkingTokens}, " +
                                $"Prompt: {promptTokens}, Total: {totalTokens}");
                        }
                        else
                        {
                            Errors.Add($"Could not finish generation due to: {finish}");
                        }
                    }
                }

                // ExtractChatPortion returns the chat text and, through envelopeStr, any payload
                // text found in the reply. The raw text is kept in PayloadStr even when parsing it
                // fails, and in that case the placeholder Payload stays.
                chatMessage.Content = ExtractChatPortion(full, out var envelopeStr);
                if (envelopeStr is not null)
                {
                    chatMessage.PayloadStr = envelopeStr;
                    try
                    {
                        chatMessage.Payload = envelopeStr.Deserialise<ActionablePayload>();
                    }
                    catch
                    {
                        Errors.Add("Payload deserialisation failed.");
                    }
                }
            }
            else
            {
                Errors.Add("Generation request failed.");
            }
        }
        else
        {
            string url = $"{BuildRegionalBaseUrl()}{string.Format(ChatPathTemplate, endpointId)}";

            List<OaiMessage> messages = new();

            // The generated system prompt goes first. Unlike the native route, this format also
            // keeps system messages from the history, after it.
            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                messages.Add(new OaiMessage() { Role = "system", Content = systemPrompt });
            }
            foreach (var msg in messagesToSend)
            {
                string role = null;
                if (msg.Role == ChatRole.User)
                    role = "user";
                else if (msg.Role == ChatRole.Assistant)
                    role = "assistant";
                else if (msg.Role == ChatRole.System)
                    role = "system";
                if (role is not null)
                {
                    messages.Add(new OaiMessage() { Role = role, Content = msg.Content });
                }
            }

            // The model is sent in the body here because the endpoint URL does not name it.
            ChatCompletionRequest chatRequest = new()
            {
                Model = selectedModel,
                Messages = messages,
                MaxTokens = maxTokens,
                Temperature = 0.4
            };

            var result = await SendRequest(
                HttpMethod.Post,
                url,
                chatRequest,
                chatMessage.Errors,
                ct
            ).ConfigureAwait(false);

            if (result.Item1)  // success
            {
                ChatCompletionResponse chatResponse;
                try
                {
                    chatResponse = result.Item2.Deserialise<ChatCompletionResponse>();
                }
                catch (Exception pe)
                {
                    Errors.Add($"Parse error: {pe.Message}");
                    chatMessage.Errors = Errors;
                    return chatMessage;
                }

                // Only the first choice is used; a missing choice or null content gives an empty
                // string rather than an error.
                string full = (chatResponse.Choices is { Length: > 0 } && chatResponse.Choices[0].Message is { } msg0)
                    ? (msg0.Content ?? string.Empty) : string.Empty;

                var choice0 = (chatResponse.Choices is { Length: > 0 }) ? chatResponse.Choices[0] : null;
                var finish = choice0?.FinishReason;
                if (!string.IsNullOrEmpty(finish) && !finish.Eq("stop"))
                {
                    if (finish.Replace("_", "").Eq("maxtokens"))
                    {
                        int completionTokens = chatResponse.Usage.CompletionTokens.GetValueOrDefault();
                        int promptTokens = chatResponse.Usage.PromptTokens.GetValueOrDefault();
                        int totalTokens = chatResponse.Usage.TotalTokens.GetValueOrDefault();
                        Errors.Add($"Could not finish generation due to max tokens limit. " +
                            $"Completion: {completionTokens}, Prompt: {promptTokens}, " +
                            $"Total: {totalTokens}");
                    }
                    else
                    {
                        Errors.Add($"Could not finish generation due to: {finish}");
                    }
                }

                // Same extraction and payload handling as the native route: raw envelope text in
                // PayloadStr, parsed form in Payload.
                chatMessage.Content = ExtractChatPortion(full, out var envelopeStr);
                if (envelopeStr is not null)
                {
                    chatMessage.PayloadStr = envelopeStr;
                    try
                    {
                        chatMessage.Payload = envelopeStr.Deserialise<ActionablePayload>();
                    }
                    catch
                    {
                        Errors.Add($"Payload deserialisation failed.");
                    }
                }
            }
            else
            {
                Errors.Add("Generation request failed.");
            }
        }

        // The local list follows the errors that SendRequest already wrote, so the HTTP
        // details stay.
        if (Errors is not null && Errors.Any())
        {
            chatMessage.Errors.AddRange(Errors);
        }

        return chatMessage;
    }

    /// <summary>
    /// Returns an empty list when the settings are incomplete or the request fails. Errors from
    /// SendRequest go to a list that is then dropped, while token or file exceptions still reach
    /// the caller.
    /// </summary>
    public override async Task<List<string>> GetAvailableModels()
    {
        if (!IsUsable)
            return new List<string>();

        // Ensure Authorization header is set
        await EnsureServiceAccountTokenAsync(CancellationToken.None)
            .ConfigureAwait(false);

        // Headers for Vertex/GCP
        if (httpClient.DefaultRequestHeaders.Contains("x-goog-user-project"))
            httpClient.DefaultRequestHeaders.Remove("x-goog-user-project");

        httpClient.DefaultRequestHeaders.Add("x-goog-user-project", projectId);
        if (httpClient.DefaultRequestHeaders.Accept.Count == 0)
            httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");

        // Publisher catalog endpoint (v1beta1)
        var url = $"{baseUrl ?? "https://aiplatform.googleapis.com"}/v1beta1/publishers/google/models";

        var result = await SendRequest<object>(
            HttpMethod.Get,
            url,
            payload: null,
            // only here for the err handling:
            errors: new List<string>(),
            ct: CancellationToken.None
        ).ConfigureAwait(false);

        if (!result.Item1) // failed
            return new List<string>();

        // Deserialize: models have fields like name, versionId, launchStage
        var publisherModels = result.Item2
            .Deserialise<ListPublisherModelsResponse>();


        // Model names are resource paths, so "publishers/google/models/gemini-x" becomes
        // "gemini-x". Null or empty names are dropped before sorting with the default string
        // comparer.
        var ids = (publisherModels.PublisherModels ?? Array.Empty<PublisherModel>())
            .Select(m => (m.Name ?? "").Split('/').Last())
            .Where(s => !string.IsNullOrEmpty(s));

        return ids.OrderBy(s => s).ToList();
    }

    private string BuildPublisherBaseUrlV1beta1()
        => $"{baseUrl ?? "https://aiplatform.googleapis.com"}/v1beta1/projects/{projectId}/locations/{location}/";

    /// <summary>
    /// Uses the global host unless baseUrl is set; the location appears only in the path.
    /// </summary>
    private string BuildPublisherBaseUrl()
        => $"{baseUrl ?? "https://aiplatform.googleapis.com"}/v1/projects/{projectId}/locations/{location}/";

    /// <summary>
    /// A configured baseUrl replaces the computed scheme and host entirely, because ?? binds more
    /// loosely than + in the return expression.
    /// </summary>
    private string BuildRegionalBaseUrl()
    {
        // Put location back into the host: us-central1-aiplatform..., europe-west4-aiplatform...
        string host = (location == "global")
            ? "aiplatform.googleapis.com"
            : $"{location}-aiplatform.googleapis.com";

        return $"{baseUrl ?? "https://" + host}/v1/projects/{projectId}/locations/{location}/";
    }
}

// Small POCOs
[DataContract]
internal class OaiMessage { [DataMember(Name = "role")] public string Role { get; set; } [DataMember(Name = "content")] public string Content { get; set; } }

/// <summary>
/// Body of the chat-completions request. Newtonsoft.Json honours DataContract, so only DataMember
/// properties are written, under the snake_case names shown.
/// </summary>
[DataContract]
internal class ChatCompletionRequest
{
    [DataMember(Name = "model")] public string Model { get; set; }
    [DataMember(Name = "messages")] public List<OaiMessage> Messages { get; set; }
    /// <summary>
    /// With EmitDefaultValue false, a null cap is left out of the JSON.
    /// </summary>
    [DataMember(Name = "max_tokens", EmitDefaultValue = false)] public int? MaxTokens { get; set; }
    [DataMember(Name = "temperature", EmitDefaultValue = false)] public double? Temperature { get; set; }
}

/// <summary>
/// Reply of the chat-completions route; Generate reads only the first choice and the usage counts.
/// </summary>
[DataContract]
internal class ChatCompletionResponse
{
    [DataMember(Name = "choices")] public ChatChoice[] Choices { get; set; }
    [DataMember(Name = "usage", EmitDefaultValue = false)] public VertexUsage Usage { get; set; }
}

/// <summary>
/// The counts are nullable so that a reply without them still deserialises.
/// </summary>
[DataContract]
internal class VertexUsage
{
    [DataMember(Name = "prompt_tokens", EmitDefaultValue = false)]
    public int? PromptTokens { get; set; }

    [DataMember(Name = "completion_tokens", EmitDefaultValue = false)]
    public int? CompletionTokens { get; set; }

    [DataMember(Name = "total_tokens", EmitDefaultValue = false)]
    public int? TotalTokens { get; set; }
}

[DataContract]
internal class ChatChoice
{
    [DataMember(Name = "message")] public OaiMessage Message { get; set; }
    /// <summary>
    /// Generate compares this against "stop" and "maxtokens" to decide whether to add an error.
    /// </summary>
    [DataMember(Name = "finish_reason", EmitDefaultValue = false)] public string FinishReason { get; set; }
}

[DataContract]
internal class ListPublisherModelsResponse
{
    /// <summary>
    /// Left null when the reply has no publisherModels field; GetAvailableModels treats that as an
    /// empty array.
    /// </summary>
    [DataMember(Name = "publisherModels")] public PublisherModel[] PublisherModels { get; set; }
}

[DataContract]
internal class PublisherModel
{
    /// <summary>
    /// Full resource path; GetAvailableModels keeps only the part after the last slash.
    /// </summary>
    [DataMember(Name = "name")] public string Name { get; set; }
    [DataMember(Name = "versionId", EmitDefaultValue = false)] public string VersionId { get; set; }
    [DataMember(Name = "launchStage", EmitDefaultValue = false)] public string LaunchStage { get; set; }
}
