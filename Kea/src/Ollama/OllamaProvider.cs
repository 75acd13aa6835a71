/*
 * Sends the chat history to an Ollama server's /api/chat endpoint, reads the streamed reply line
 * by line, and splits the accumulated text into chat content and an optional JSON payload.
 * Usability is probed through OllamaDiagnostics at construction and whenever the BaseUrl setting
 * changes, and a server with no models still counts as usable. Before sending, a generated system
 * prompt goes first. Each user message's code payload is inserted as a system message just ahead
 * of that user message, and each assistant payload is folded back into the assistant's text as a
 * fenced JSON block.
 */
using Kea.Shared;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Kea.Ollama
{
  /// <summary>
  /// OLLAMA, the ultimate catch all.
  /// 
  /// Expects to be able to peep an ollama server running at http://localhost:11434.
  /// </summary>
  internal class OllamaProvider : ILLMProvider, IDisposable
  {
    /// <summary>
    /// Kept without a trailing slash so that appending "/api/..." yields a single slash.
    /// </summary>
    private string BaseUrl = "http://localhost:11434";
    /// <summary>
    /// Static, so it is shared by every instance; each Generate call overwrites it.
    /// </summary>
    private static string systemPrompt;

    private bool isRunning = false;

    public string Id => "ollama";

    public string DisplayName => "Ollama (local)";

    /// <summary>
    /// Reflects only the last probe; Generate does not re-check the server.
    /// </summary>
    public bool IsUsable => this.isRunning;

    public bool NeedsApiKey => false;

    private ILogger logger;

    public bool UpsertExtraSetting(string key, string value)
    {
      if (key.Eq("BaseUrl"))
      {
        BaseUrl = value.Trim().TrimEnd('/');
        isRunning = OllamaDiagnostics.CheckOllamaStatus(BaseUrl) != OllamaStatus.NotRunning;
      }
      // Keys other than BaseUrl are ignored but still report success.
      return true;
    }

    public OllamaProvider(ILogger logger)
    {
      this.logger = logger;
      // Blocks the constructor for up to 3 s while the server is probed.
      isRunning = OllamaDiagnostics.CheckOllamaStatus(BaseUrl) != OllamaStatus.NotRunning;
    }

    public async Task<List<string>> GetAvailableModels()
    {
      List<string> models = new List<string>();
      try
      {
        using var client = new HttpClient();
        var res = await client.GetAsync($"{BaseUrl}/api/tags");
        res.EnsureSuccessStatusCode();
        var tags = (await res.Content.ReadAsStringAsync()).Deserialise<OllamaTagsResponse>();
        if (tags != null && tags.models != null)
        {
          models = tags.models.Select(m => m.name).ToList();
        }
      }
      catch
      {
      }

      // The list is empty when the request fails, the status is not a success, or the reply lists
      // no models, because every exception is swallowed above.
      return models;
    }

    /// <summary>
    /// Given the context's chat messages always add:
    /// 
    /// - The system prompt specializing the assistant.
    /// - The code of a user message as a system message ahead of it.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="systemPrompt"></param>
    /// <returns></returns>
    private List<ChatMessage> ArrangeMessagesToSend(ScriptContext context, string systemPrompt)
    {
      List<ChatMessage> messages = new List<ChatMessage>();
      if(false == string.IsNullOrEmpty(systemPrompt))
      {
        messages.Add(ChatMessage.System(systemPrompt));
      }

      if (null != context.Messages)
      {
        // Only User and Assistant messages are forwarded. LocalSystem and any other roles are
        // dropped.
        foreach (var message in context.Messages.Where(m => m.Role != ChatRole.LocalSystem))
        {
          // only add a json payload(system) if it has code and is being sent from the user
          if (message.Role == ChatRole.User)
          {
            // Placing the code state immediately before its user message makes it the most recent
            // system message, which is what the generated system prompt tells the model to look
            // for.
            if (false == string.IsNullOrEmpty(message.Payload?.Code))
            {
              var payloadJson = message.Payload.Serialise();
              messages.Add(ChatMessage.System(payloadJson));
            }

            messages.Add(message);
          }
          else if (message.Role == ChatRole.Assistant)
          {
            // Assistant messages without payloads are added as they are
            if (message.Payload == null)
            {
              messages.Add(message);
            }
            else
            {
              // Combine content with payload string if it exists
              var contentToUse = message.Content;
              if (message.Payload != null)
              {
                if (string.IsNullOrEmpty(message.PayloadStr))
                {
                  // Caches the serialised payload on the original history message, so the context
                  // is mutated.
                  message.PayloadStr = message.Payload.Serialise();
                }
                // For example, content "Done" with a payload becomes
                // "Done\r\n\r\n```json\r\n{...}\r\n```", the fenced form that ExtractChatPortion
                // reads back.
                contentToUse += "\r\n\r\n```json\r\n" + message.PayloadStr + "\r\n```";
              }
              
              messages.Add(ChatMessage.Assistant(contentToUse));
            }
          }
        }
      }

      return messages;
    }

    public async Task<ChatMessage> Generate(ScriptContext context, string model, CancellationToken ct)
    {
      // The message is pre-built with an empty payload carrying the provider id and model, so the
      // error paths still return a usable message.
      var msg = new ChatMessage(ChatRole.Assistant)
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
        Errors = new List<string>(),
      };
      try
      {
        string systemPromptSummaryInstruction = @"always given as the most recent `system` message in the chat history you are shown.";
        string systemPromptClarificationInstructions = @"### Instructions for Context

- The most recent component/code state is always in the latest `system` message in the chat history, as a valid JSON object matching the above schema.
- If there is no component, you’ll see `""code""` being equal to null.";

        systemPrompt = Kea.Shared.Prompts.SystemPromptGenerator.GetSystemPrompt(context.Language, systemPromptSummaryInstruction, systemPromptClarificationInstructions);

        var request = new OllamaChatRequest
        {
          model = model,
          messages = ArrangeMessagesToSend(context, systemPrompt),
        };

        var json = request.Serialise();
        using var http = new HttpClient();
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/chat");
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

        // ResponseHeadersRead lets the body be consumed as a stream, one JSON line per chunk,
        // instead of being buffered first.
        using var response = await http.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);
        using var stream = await response.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(stream);

        if (!response.IsSuccessStatusCode)
        {
          var err = await reader.ReadToEndAsync();
          msg.Errors.Add($"Ollama API error: {response.StatusCode} {err}");
          return msg;
        }

        var sb = new StringBuilder();
        string line;
        // Content fragments are appended in arrival order until a chunk reports done or the stream
        // ends.
        while ((line = await reader.ReadLineAsync()) != null)
        {
          if (string.IsNullOrWhiteSpace(line))
          {
            continue;
          }

          // A malformed line is skipped, so the text assembled so far is kept.
          try
          {
            var chunk = line.Deserialise<OllamaChatResponse>();
            if (chunk != null)
            {
              if (chunk.message?.Content != null)
              {
                sb.Append(chunk.message.Content);
              }

              if (chunk.done)
              {
                break;
              }
            }
          }
          catch (Exception)
          {
            //ignore deserialisation error on individual chunk
          }
        }

        var fullText = sb.ToString();
        // Separates the prose from a fenced or trailing JSON object, which is then parsed as the
        // actionable payload.
        msg.Content = ExtractChatPortion(fullText, out var json2);
        if (false == string.IsNullOrEmpty(json2))
        {
          try
          {
            // Replaces the pre-built payload. The provider id and model are stamped afterwards
            // because the model's JSON does not supply them reliably.
            msg.Payload = json2.Deserialise<ActionablePayload>();
            msg.PayloadStr = json2;
            msg.Payload.ProviderId = this.Id;
            msg.Payload.Model = model;
          }
          catch (Exception ex)
          {
            msg.Errors.Add("Failed to parse instruction JSON: " + ex.Message);
          }
        }
      }
      catch (Exception ex)
      {
        // Failures, including cancellation through ct, are recorded on the message and returned
        // rather than thrown.
        logger?.Log("Error in OllamaProvider.Generate", ex);
        msg?.Errors?.Add(ex.Message);
      }

      return msg;
    }

    public static string ExtractChatPortion(string full, out string json)
    {
      // The shared extraction takes the fenced JSON block, or else a trailing JSON object.
      return full.ExtractChatPortion(out json);
    }


    /// <summary>
    /// Ollama needs no key, so the value is ignored.
    /// </summary>
    public void UpsertApiKey(string apiKey)
    {
    }

    public void Dispose()
    {
      // nothing more to do
    }
  }
  public class OllamaChatRequest
  {
    public string model { get; set; }
    public List<ChatMessage> messages { get; set; }

    /// <summary>
    /// Without data-contract attributes, DataContractJsonSerializer writes the public properties
    /// under their own names, so the lowercase names become the "model" and "messages" keys.
    /// </summary>
    public string Serialise()
    {
      using (var ms = new MemoryStream())
      {
        var serializer = new DataContractJsonSerializer(typeof(OllamaChatRequest));
        serializer.WriteObject(ms, this);
        return Encoding.UTF8.GetString(ms.ToArray());
      }
    }
  }

  public class OllamaChatResponse
  {
    public ChatMessage message { get; set; } // in non-streaming, may contain content
    /// <summary>
    /// True on the final streamed chunk; Generate stops reading when it sees it.
    /// </summary>
    public bool done { get; set; }
  }

  public class OllamaTagsResponse
  {
    /// <summary>
    /// The lowercase name matches the "models" key in the /api/tags reply.
    /// </summary>
    public List<OllamaModelInfo> models { get; set; }
  }

  public class OllamaModelInfo
  {
    public string name { get; set; }
  }
}
