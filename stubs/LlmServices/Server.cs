// Stand-in for the LLM services the providers call, on 127.0.0.1, one path prefix per API:
// /openai, /xai, /deepseek (OpenAI chat completions and models; OpenAI also Responses),
// /anthropic (messages, models), /gemini (models, generateContent), /ollama (tags, streamed chat),
// /azure (deployments), /relay (the enterprise relay's manifest and chat), /vertex (OAuth token,
// publisher models, generateContent, the OpenAI-compatible endpoint) and /appinsights (events).
// Each API's key header is checked (401 when wrong) and an unlisted model gives 404.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace LlmServices
{
    public class Server : IDisposable
    {
        static readonly Dictionary<string, string[]> Models = new Dictionary<string, string[]>
        {
            ["openai"] = new[] { "gpt-4o", "gpt-4o-mini", "gpt-5", "gpt-4o-2024-08-06", "gpt-4o-audio-preview", "text-embedding-3-small" },
            ["xai"] = new[] { "grok-4", "grok-3-mini" },
            ["deepseek"] = new[] { "deepseek-chat", "deepseek-reasoner" },
            ["anthropic"] = new[] { "claude-sonnet-4-5", "claude-haiku-4-5" },
            ["gemini"] = new[] { "gemini-2.5-flash", "gemini-2.5-pro" },
            ["vertex"] = new[] { "gemini-2.5-flash", "gemini-2.5-pro" },
            ["ollama"] = new[] { "llama3.2:latest", "qwen2.5-coder:7b" },
            ["azure"] = new[] { "kea-gpt4o", "kea-mini" },
            ["relay"] = new[] { "kea-gpt4o", "kea-mini" },
        };

        readonly HttpListener listener = new HttpListener();
        readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();

        /// <summary>The key every API expects.</summary>
        public string ApiKey { get; }
        public string Url { get; }
        /// <summary>Requests are answered while this is set; a test may reset it to hold them.</summary>
        public ManualResetEventSlim Gate { get; } = new ManualResetEventSlim(true);
        /// <summary>The path and model of each request received, e.g. "openai/v1/responses gpt-5".</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();
        /// <summary>The Application Insights events received, as JSON.</summary>
        public ConcurrentQueue<JObject> Events { get; } = new ConcurrentQueue<JObject>();

        public Server(int port, string apiKey)
        {
            ApiKey = apiKey;
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Main(string[] args)
        {
            using (var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 8765, args.Length > 1 ? args[1] : "kea-test-key"))
            {
                Console.WriteLine($"Listening on {server.Url}/ with key {server.ApiKey}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() => listener.Close();

        void Handle(HttpListenerContext c)
        {
            var req = c.Request;
            try
            {
                var stream = req.Headers["Content-Encoding"] == "gzip" ? new GZipStream(req.InputStream, CompressionMode.Decompress) : req.InputStream;
                var body = new StreamReader(stream).ReadToEnd();
                var segments = req.Url.AbsolutePath.Trim('/').Split('/');
                var api = segments[0];
                var path = string.Join("/", segments.Skip(1));
                var json = Reply.Json(body);
                Requests.Enqueue($"{api}/{path} {json?["model"]}".Trim());
                Gate.Wait(TimeSpan.FromSeconds(30));
                switch (api)
                {
                    case "openai": case "xai": case "deepseek":
                        if (Authorised(c, req.Headers["Authorization"] == "Bearer " + ApiKey)) OpenAi(c, api, path, json);
                        break;
                    case "anthropic":
                        if (Authorised(c, req.Headers["x-api-key"] == ApiKey && req.Headers["anthropic-version"] != null)) Anthropic(c, path, json);
                        break;
                    case "gemini":
                        if (Authorised(c, req.Headers["x-goog-api-key"] == ApiKey)) Gemini(c, api, path, json);
                        break;
                    case "ollama":
                        Ollama(c, path, json);
                        break;
                    case "azure":
                        if (Authorised(c, req.Headers["api-key"] == ApiKey)) Azure(c, path, json);
                        break;
                    case "relay":
                        Relay(c, path, json);
                        break;
                    case "vertex":
                        Vertex(c, path, body, json);
                        break;
                    case "appinsights":
                        foreach (var line in body.Split('\n').Where(l => l.Trim().Length > 0)) Events.Enqueue(JObject.Parse(line));
                        // Both counts are the total of events received since the server started,
                        // not the count for this batch as Application Insights reports it.
                        Send(c, 200, new JObject { ["itemsReceived"] = Events.Count, ["itemsAccepted"] = Events.Count });
                        break;
                    default:
                        Send(c, 404, Error("Unknown API"));
                        break;
                }
            }
            catch (ArgumentException ex)
            {
                Send(c, 400, Error(ex.Message));
            }
            catch (Exception ex)
            {
                Send(c, 500, Error(ex.Message));
            }
        }

        bool Authorised(HttpListenerContext c, bool ok)
        {
            if (!ok) Send(c, 401, Error("Incorrect API key provided."));
            return ok;
        }

        bool Known(HttpListenerContext c, string api, string model)
        {
            var ok = Models[api].Contains(model);
            if (!ok) Send(c, 404, Error($"The model '{model}' does not exist or you do not have access to it."));
            return ok;
        }

        static JObject Error(string message) => new JObject { ["error"] = new JObject { ["message"] = message } };

        static void Send(HttpListenerContext c, int status, JToken json)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToString());
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        /// <summary>
        /// Only these four roles get through. OpenAI's chat API also accepts tool messages, which
        /// this stub refuses with 400 because ReplyTo throws an ArgumentException.
        /// </summary>
        static readonly string[] Roles = { "system", "developer", "user", "assistant" };

        /// <summary>The reply to OpenAI-style messages: [{role, content}] with the API's roles.</summary>
        static string ReplyTo(JToken messages)
        {
            var wrong = messages.FirstOrDefault(m => !Roles.Contains((string)m["role"]));
            if (wrong != null) throw new ArgumentException("Invalid value for 'role': " + wrong["role"]);
            return Reply.For(messages.Where(m => (string)m["role"] == "system").Select(m => (string)m["content"]),
                (string)messages.Last(m => (string)m["role"] == "user")["content"]);
        }

        /// <summary>
        /// Token usage is fixed at one prompt token and one completion token whatever the text,
        /// whereas the real APIs count them.
        /// </summary>
        static JObject Completion(string text) => new JObject
        {
            ["choices"] = new JArray(new JObject { ["index"] = 0, ["finish_reason"] = "stop", ["message"] = new JObject { ["role"] = "assistant", ["content"] = text } }),
            ["usage"] = new JObject { ["prompt_tokens"] = 1, ["completion_tokens"] = 1, ["total_tokens"] = 2 },
        };

        void OpenAi(HttpListenerContext c, string api, string path, JObject json)
        {
            if (path == "v1/models")
                Send(c, 200, new JObject { ["data"] = new JArray(Models[api].Select(m => new JObject { ["id"] = m, ["object"] = "model" })) });
            else if (path == "v1/chat/completions" && Known(c, api, (string)json["model"]))
                Send(c, 200, Completion(ReplyTo(json["messages"])));
            else if (api == "openai" && path == "v1/responses" && Known(c, api, (string)json["model"]))
                Send(c, 200, new JObject
                {
                    ["output"] = new JArray(new JObject
                    {
                        ["id"] = "msg_1", ["type"] = "message", ["role"] = "assistant", ["status"] = "completed",
                        ["content"] = new JArray(new JObject { ["type"] = "output_text", ["text"] = ReplyTo(json["input"]) }),
                    }),
                });
        }

        void Anthropic(HttpListenerContext c, string path, JObject json)
        {
            if (path == "v1/models")
                Send(c, 200, new JObject { ["data"] = new JArray(Models["anthropic"].Select(m => new JObject { ["id"] = m, ["type"] = "model" })) });
            else if (path == "v1/messages" && Known(c, "anthropic", (string)json["model"]))
            {
                if (json["messages"].Any(m => (string)m["role"] != "user" && (string)m["role"] != "assistant"))
                {
                    Send(c, 400, Error("messages: roles must be user or assistant"));
                    return;
                }
                var text = Reply.For(new[] { (string)json["system"] ?? "" }, (string)json["messages"].Last(m => (string)m["role"] == "user")["content"]);
                Send(c, 200, new JObject { ["type"] = "message", ["role"] = "assistant", ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = text }), ["stop_reason"] = "end_turn" });
            }
        }

        /// <summary>Gemini's generateContent, for Google AI Studio and Vertex's publisher models.</summary>
        void Gemini(HttpListenerContext c, string api, string path, JObject json)
        {
            if (path.EndsWith("publishers/google/models") || path == "v1beta/models")
            {
                var key = api == "vertex" ? "publisherModels" : "models";
                var prefix = api == "vertex" ? "publishers/google/models/" : "models/";
                Send(c, 200, new JObject { [key] = new JArray(Models[api].Select(m => new JObject { ["name"] = prefix + m })) });
            }
            else if (path.EndsWith(":generateContent") && Known(c, api, path.Split('/').Last().Replace(":generateContent", "")))
            {
                var system = json["systemInstruction"]?["parts"]?.Select(p => (string)p["text"]) ?? Enumerable.Empty<string>();
                var prompt = (string)json["contents"].Last(m => (string)m["role"] == "user")["parts"][0]["text"];
                Send(c, 200, new JObject
                {
                    ["candidates"] = new JArray(new JObject
                    {
                        ["content"] = new JObject { ["role"] = "model", ["parts"] = new JArray(new JObject { ["text"] = Reply.For(system, prompt) }) },
                        ["finishReason"] = "STOP",
                    }),
                });
            }
            else Send(c, 404, Error("Not found"));
        }

        void Ollama(HttpListenerContext c, string path, JObject json)
        {
            if (path == "api/tags")
                Send(c, 200, new JObject { ["models"] = new JArray(Models["ollama"].Select(m => new JObject { ["name"] = m, ["model"] = m })) });
            else if (path == "api/chat" && Known(c, "ollama", (string)json["model"]))
            {
                // The reply is always streamed as NDJSON chunks of up to 40 characters, whatever
                // the request's stream field says, whereas Ollama sends one JSON object when
                // stream is false. For example, a 90-character reply gives chunks of 40, 40 and
                // 10, then an empty one with done true.
                var text = ReplyTo(json["messages"]);
                c.Response.SendChunked = true;
                c.Response.ContentType = "application/x-ndjson";
                var writer = new StreamWriter(c.Response.OutputStream);
                for (var i = 0; i < text.Length; i += 40)
                    writer.WriteLine(new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = text.Substring(i, Math.Min(40, text.Length - i)) }, ["done"] = false }.ToString(Newtonsoft.Json.Formatting.None));
                writer.WriteLine(new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = "" }, ["done"] = true }.ToString(Newtonsoft.Json.Formatting.None));
                writer.Flush();
                c.Response.Close();
            }
        }

        void Azure(HttpListenerContext c, string path, JObject json)
        {
            var parts = path.Split('/');
            if (c.Request.QueryString["api-version"] == null)
                Send(c, 404, new JObject { ["error"] = new JObject { ["code"] = "404", ["message"] = "Resource not found" } });
            else if (parts.Length == 5 && parts[1] == "deployments" && parts[3] + "/" + parts[4] == "chat/completions")
            {
                if (!Models["azure"].Contains(parts[2]))
                    Send(c, 404, new JObject { ["error"] = new JObject { ["code"] = "DeploymentNotFound", ["message"] = $"The API deployment {parts[2]} does not exist." } });
                else
                    Send(c, 200, Completion(ReplyTo(json["messages"])));
            }
        }

        void Relay(HttpListenerContext c, string path, JObject json)
        {
            if (path == "kea/v1/manifest")
                Send(c, 200, new JObject { ["providerId"] = "azure_openai", ["name"] = "Kea relay", ["version"] = "1", ["deployments"] = new JArray(Models["relay"].Select(d => new JObject { ["displayName"] = d, ["deploymentName"] = d })) });
            else if (path == "kea/v1/chat" && Known(c, "relay", (string)json["model"]))
                Send(c, 200, Completion(ReplyTo(json["messages"])));
        }

        /// <summary>The token endpoint a service-account file names, then Bearer-token calls.</summary>
        void Vertex(HttpListenerContext c, string path, string body, JObject json)
        {
            if (path == "token")
            {
                var form = System.Web.HttpUtility.ParseQueryString(body);
                // Only the shape of the assertion is checked, as three dot-separated parts.
                // Google's token endpoint also verifies the JWT's signature and claims.
                if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || (form["assertion"] ?? "").Split('.').Length != 3)
                {
                    Send(c, 400, new JObject { ["error"] = "invalid_grant" });
                    return;
                }
                var token = Guid.NewGuid().ToString("N");
                // Issued tokens stay valid for as long as the server runs, and the expires_in of
                // 3600 seconds is never enforced, unlike real Google access tokens.
                tokens[token] = true;
                Send(c, 200, new JObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer" });
            }
            else if (Authorised(c, tokens.ContainsKey((c.Request.Headers["Authorization"] ?? "").Replace("Bearer ", ""))))
            {
                if (path.EndsWith("openapi/chat/completions"))
                {
                    if (Known(c, "vertex", (string)json["model"])) Send(c, 200, Completion(ReplyTo(json["messages"])));
                }
                else Gemini(c, "vertex", path, json);
            }
        }
    }
}
