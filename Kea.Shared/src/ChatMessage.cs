using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Kea.Shared
{
    /// <summary>
    /// Identifies the role of a participant in the chat session.
    /// </summary>
    public enum ChatRole
    {
        /// <summary>Message from the end-user.</summary>
        User,
        /// <summary>System-level instructions or context.</summary>
        System,
        /// <summary>Message from the AI assistant.</summary>
        Assistant,
        /// <summary>Internal status messages from the local plugin.</summary>
        LocalSystem
    }

    /// <summary>
    /// Represents a single message within a conversation, potentially containing an actionable payload.
    /// </summary>
    [DataContract]
    public class ChatMessage
    {
        /// <summary>
        /// Gets the role of the message sender as a lowercase string identifier.
        /// </summary>
        [DataMember(Name = "role")]
        public string RoleStr
        {
            // Lowercases the enum name, so LocalSystem goes out as "localsystem"; the setter and
            // FromWire both accept that form back.
            get => Role.ToString().ToLower();
            // Role strings that do not parse are ignored and Role keeps its current value rather
            // than throwing during deserialization.
            set { if (Enum.TryParse(value, true, out ChatRole v)) Role = v; }
        }

        /// <summary>
        /// Gets or sets the role of the message sender.
        /// </summary>
        [IgnoreDataMember]
        public ChatRole Role { get; set; }
        
        /// <summary>
        /// Gets or sets the text content of the message.
        /// </summary>
        [DataMember(Name = "content")]
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets the structured payload associated with this message, if any.
        /// </summary>
        [IgnoreDataMember]
        public ActionablePayload Payload { get; set; }

        /// <summary>
        /// Gets or sets the raw string representation of the payload for serialization.
        /// </summary>
        [IgnoreDataMember]
        public string PayloadStr { get; set; }

        /// <summary>
        /// Gets or sets the agent run identifier this message belongs to, if any.
        /// </summary>
        [IgnoreDataMember]
        public string AgentRunId { get; set; }

        /// <summary>
        /// Gets or sets the iteration index within the agent run, if any.
        /// </summary>
        [IgnoreDataMember]
        public int? AgentIteration { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChatMessage"/> class.
        /// </summary>
        /// <param name="role">The role of the message sender.</param>
        /// <param name="content">The text content of the message.</param>
        /// <param name="payload">The optional actionable payload.</param>
        /// <param name="utc">The optional timestamp in UTC.</param>
        public ChatMessage(ChatRole role, string content = null, ActionablePayload payload = null, DateTime? utc = null)
        {
            Role = role;
            // Null content becomes an empty string, so Content is non-null for every message built
            // through this constructor.
            Content = content ?? string.Empty;
            // Without an explicit time the message is stamped with the current UTC time, which
            // later becomes the stored CompletionDate used for truncation.
            UtcTime = utc ?? DateTime.UtcNow;

            // PayloadStr is captured once, here; assigning Payload later does not refresh it.
            if (payload != null)
            {
                Payload = payload;
                PayloadStr = payload.Serialise();
            }
        }

        /// <summary>
        /// Gets or sets the timestamp of the message.
        /// </summary>
        [IgnoreDataMember]
        public DateTime UtcTime { get; set; }

        /// <summary>
        /// Gets or sets a collection of validation errors associated with the message.
        /// </summary>
        [IgnoreDataMember]
        public List<string> Errors { get; set; }

        /// <summary>
        /// Factory method for creating a user chat message.
        /// </summary>
        /// <param name="content">Message text.</param>
        /// <param name="payload">Optional payload.</param>
        /// <returns>A new <see cref="ChatMessage"/> instance.</returns>
        public static ChatMessage User(string content, ActionablePayload payload = null)
            => new ChatMessage(ChatRole.User, content, payload);

        /// <summary>
        /// Factory method for creating an assistant chat message.
        /// </summary>
        /// <param name="content">Message text.</param>
        /// <returns>A new <see cref="ChatMessage"/> instance.</returns>
        public static ChatMessage Assistant(string content)
            => new ChatMessage(ChatRole.Assistant, content);

        /// <summary>
        /// Factory method for creating an assistant message that accompanies an agentic run.
        /// The runId and iteration are stored so that the conversation pruner can group and
        /// collapse those messages once the user confirms the result.
        /// </summary>
        /// <param name="content">Narration text shown to the user.</param>
        /// <param name="runId">The identifier of the current agent run.</param>
        /// <param name="iteration">The 0-based iteration index within that run.</param>
        public static ChatMessage AssistantNarration(string content, string runId = null, int? iteration = null)
            => new ChatMessage(ChatRole.Assistant, content) { AgentRunId = runId, AgentIteration = iteration };

        /// <summary>
        /// Factory method for creating a system message.
        /// </summary>
        /// <param name="content">Message text.</param>
        /// <returns>A new <see cref="ChatMessage"/> instance.</returns>
        public static ChatMessage System(string content)
            => new ChatMessage(ChatRole.System, content);

        /// <summary>
        /// Factory method for creating a local system message.
        /// </summary>
        /// <param name="content">Message text.</param>
        /// <returns>A new <see cref="ChatMessage"/> instance.</returns>
        public static ChatMessage LocalSystem(string content)
            => new ChatMessage(ChatRole.LocalSystem, content);

        /// <summary>
        /// Overrides ToString() to return the message content.
        /// </summary>
        /// <returns>The message content string.</returns>
        public override string ToString() => Content;
    }

    /// <summary>
    /// Helpers to persist/restore chat state as JSONL on the client.
    /// </summary>
    public static class ChatSessionStore
    {
        /// <summary>
        /// Root of all chat logs: roaming ApplicationData\Kea\Chats, with one subfolder per
        /// document id.
        /// </summary>
        private static string GetBaseFolder()
        {
            var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            return System.IO.Path.Combine(appData, "Kea", "Chats");
        }

        /// <summary>
        /// The per-document folder is created on every call, so callers that only read still leave
        /// an empty folder behind. The file name joins docId and instance Guid with a double
        /// underscore.
        /// </summary>
        private static string GetBaseName(string docId, Guid instanceGuid)
        {
            var folder = System.IO.Path.Combine(GetBaseFolder(), docId);
            System.IO.Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, $"{docId}__{instanceGuid}");
        }

        /// <summary>
        /// Gets the file path for the chat log (JSONL format).
        /// </summary>
        /// <param name="docId">The document identifier.</param>
        /// <param name="instanceGuid">The component instance identifier.</param>
        private static string LogPath(string docId, Guid instanceGuid) => $"{GetBaseName(docId, instanceGuid)}.jsonl";

        /// <summary>
        /// Appends a single message to the local chat session log.
        /// </summary>
        public static void AppendMessage(string docId, Guid instanceGuid, StoredMessage message, ILogger logger)
        {
            try
            {
                var path = LogPath(docId, instanceGuid);
                // Opened in append mode per call, so each message becomes one more line in the
                // JSONL file.
                using var sw = new System.IO.StreamWriter(path, append: true, System.Text.Encoding.UTF8);
                using var ms = new System.IO.MemoryStream();
                // The JSON serializer emits a single line and escapes newlines inside strings,
                // which keeps one object per line.
                var serializer = new DataContractJsonSerializer(typeof(StoredMessage));
                serializer.WriteObject(ms, message);
                sw.WriteLine(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; the message is simply not persisted and the
                // caller is not told.
                logger?.Log("Failed to append chat message to log", ex, new object[] { "docId", docId, "instanceGuid", instanceGuid });
            }
        }

        /// <summary>
        /// Appends multiple messages to the local chat session log.
        /// </summary>
        public static void AppendMessages(string docId, Guid instanceGuid, IEnumerable<StoredMessage> messages, ILogger logger)
        {
            try
            {
                var path = LogPath(docId, instanceGuid);
                using var sw = new System.IO.StreamWriter(path, append: true, System.Text.Encoding.UTF8);
                var serializer = new DataContractJsonSerializer(typeof(StoredMessage));
                foreach (var message in messages)
                {
                    // Null entries are skipped rather than written as empty lines.
                    if (message == null) continue;
                    using var ms = new System.IO.MemoryStream();
                    serializer.WriteObject(ms, message);
                    sw.WriteLine(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                }
                sw.Flush();
            }
            catch (Exception ex)
            {
                // Messages already written before a failure stay in the file; the rest of the
                // batch is lost.
                logger?.Log("Failed to append chat messages to log", ex, new object[] { "docId", docId, "instanceGuid", instanceGuid });
            }
        }

        /// <summary>
        /// Loads full chat messages from the JSONL log and truncates the log so that any
        /// message at or after the target request date is removed before returning the prefix.
        /// </summary>
        public static List<StoredMessage> LoadAllMessagesAndTruncate(string docId, Guid instanceGuid, DateTime maxUtc, ILogger logger)
        {
            // Keeps messages whose completion time is at or before maxUtc and rewrites the file
            // only if something later was found.
            try
            {
                var path = LogPath(docId, instanceGuid);
                var kept = new List<StoredMessage>();
                // A missing log yields an empty list and no file is created.
                if (!System.IO.File.Exists(path)) return kept;

                var writeNeeded = false;
                var rawKeptLines = new List<string>();
                foreach (var line in System.IO.File.ReadLines(path, System.Text.Encoding.UTF8))
                {
                    // Blank and unparseable lines are skipped here; they also disappear from disk
                    // whenever the file gets rewritten below.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var obj = TryDeserializeLine(line);
                    if (obj == null) continue;
                    // Messages with no completion date count as DateTime.MinValue, so they are
                    // always kept. Parsed dates may be Local, hence the UTC conversion before
                    // comparing.
                    var t = obj.CompletionDate == default ? DateTime.MinValue : obj.CompletionDate.ToUniversalTime();
                    // A message exactly equal to maxUtc is kept.
                    if (t <= maxUtc)
                    {
                        kept.Add(obj);
                        rawKeptLines.Add(line);
                    }
                    else
                    {
                        writeNeeded = true;
                    }
                }

                // No rewrite when nothing was dropped, so an untouched log keeps even its
                // unreadable lines.
                if (writeNeeded)
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    // Writes to a temporary file first so a failure mid-write cannot leave a
                    // half-written log in place of the old one.
                    var tmp = path + ".tmp";
                    using (var sw = new System.IO.StreamWriter(tmp, false, System.Text.Encoding.UTF8))
                    {
                        foreach (var line in rawKeptLines)
                            sw.WriteLine(line);
                    }
                    // File.Replace requires the target to exist; Move covers the case where it was
                    // deleted meanwhile.
                    if (System.IO.File.Exists(path))
                        System.IO.File.Replace(tmp, path, null);
                    else
                        System.IO.File.Move(tmp, path);
                }

                return kept;
            }
            catch (Exception ex)
            {
                logger?.Log("Failed to load/truncate chat messages from log", ex, new object[] { "docId", docId, "instanceGuid", instanceGuid });
                // Any failure returns an empty history rather than a partial one.
                return new List<StoredMessage>();
            }
        }

        private static StoredMessage TryDeserializeLine(string line)
        {
            try
            {
                using var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(line));
                var serializer = new DataContractJsonSerializer(typeof(StoredMessage));
                return (StoredMessage)serializer.ReadObject(ms);
            }
            catch
            {
                // Any parse failure, including an invalid completionDate, drops just this line.
                return null;
            }
        }
    }

    /// <summary>
    /// Central adapter between the provider-facing <see cref="ChatMessage"/>
    /// and the persistence-facing <see cref="StoredMessage"/>.
    ///
    /// Keep this adapter total with respect to round-tripping so agentic conversations
    /// do not silently lose tool history when persisted to disk and rehydrated 
    /// from the user's saved log.
    /// </summary>
    public static class ChatStorageMapper
    {
        /// <summary>
        /// Converts a provider-mapped API chat message to a form directly suitable
        /// for the local log / chathistory in the Kea UI.
        ///
        /// </summary>
        /// <param name="m">
        /// The in-memory chat message. May be a user, assistant, tool, or system
        /// message, including assistant messages that contain tool calls with no
        /// text content.
        /// </param>
        /// <returns>
        /// A <see cref="StoredMessage"/> preserving the role, content,
        /// <see cref="ActionablePayload"/>, and any nullable agentic metadata.
        /// </returns>
        public static StoredMessage ToStoredMessage(ChatMessage m)
        {
            // Null maps to null; ToStoredMessages filters those out.
            if (m == null) return null;

            return new StoredMessage
            {
                Role = ToWire(m.Role),
                Content = m.Content,
                ActionablePayload = m.Role == ChatRole.Assistant ? m.Payload : null,
                AgentRunId = m.AgentRunId,
                AgentIteration = m.AgentIteration,
                CompletionDate = m.UtcTime
            };
        }

        /// <summary>
        /// Converts a persisted <see cref="StoredMessage"/> back into typed client
        /// <see cref="ChatMessage"/> object, so they may be used by agents.
        /// </summary>
        /// <param name="sm">The persisted message loaded from disk.</param>
        /// <returns>
        /// A new <see cref="ChatMessage"/>, or <c>null</c> when <paramref name="sm"/>
        /// is null.
        /// </returns>
        public static ChatMessage ToRuntimeMessage(StoredMessage sm)
        {
            if (sm == null) return null;

            var role = FromWire(sm.Role);
            // The constructor stamps UtcTime with the current time; the stored CompletionDate is
            // not carried back onto the runtime message.
            var m = new ChatMessage(role, sm.Content)
            {
                AgentRunId = sm.AgentRunId,
                AgentIteration = sm.AgentIteration
            };

            // Payload is set after construction, so PayloadStr stays null on rehydrated messages.
            if (role == ChatRole.Assistant && sm.ActionablePayload != null)
                m.Payload = sm.ActionablePayload;

            return m;
        }

        /// <summary>
        /// Converts a sequence of stored UI messages into stored messages suitable 
        /// for writing to disk.
        /// </summary>
        public static List<StoredMessage> ToStoredMessages(IEnumerable<ChatMessage> runtime)
        {
            return (runtime ?? Enumerable.Empty<ChatMessage>())
                .Select(ToStoredMessage)
                .Where(x => x != null)
                .ToList();
        }

        /// <summary>
        /// Converts a sequence of stored messages into the internal provider-facing
        /// runtime conversation format.
        /// 
        /// Used when the user loads a prior conversation and wants
        /// to continue on from it.
        /// </summary>
        public static List<ChatMessage> ToRuntimeMessages(IEnumerable<StoredMessage> stored)
        {
            return (stored ?? Enumerable.Empty<StoredMessage>())
                .Select(ToRuntimeMessage)
                .Where(x => x != null)
                .ToList();
        }

        private static string ToWire(ChatRole role)
        {
            // Any role not listed, including User, is written as "user".
            return role switch
            {
                ChatRole.System => "system",
                ChatRole.Assistant => "assistant",
                ChatRole.LocalSystem => "localsystem",
                  _           => "user"
            };
        }

        private static ChatRole FromWire(string role)
        {
            // Null, empty or whitespace roles default to User.
            if (string.IsNullOrWhiteSpace(role))
                return ChatRole.User;

            switch (role.Trim().ToLowerInvariant())
            {
                case "system":
                    return ChatRole.System;
                case "assistant":
                    return ChatRole.Assistant;
                case "localsystem":
                    return ChatRole.LocalSystem;
                case "user":
                    return ChatRole.User;
                default:
                    // Enum.TryParse also accepts numeric strings, e.g. "2" becomes Assistant;
                    // anything else falls back to User.
                    if (Enum.TryParse<ChatRole>(role, ignoreCase: true, out var parsed))
                        return parsed;
                    return ChatRole.User;
            }
        }
    }
}
