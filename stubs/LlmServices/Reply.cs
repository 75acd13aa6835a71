// Stand-in for what the LLM services answer: a short text and a fenced JSON payload
// (S/ActionablePayload.cs) computed from the request - the last user prompt, and the language
// and current component that the system prompt carries. Nothing is canned.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace LlmServices
{
    public static class Reply
    {
        /// <summary>
        /// The prompt names ports as "inputs a:double, b:int:list" and "output total"; otherwise
        /// the current component's ports are kept, or a new component gets input x and output a.
        /// </summary>
        public static string For(IEnumerable<string> systemTexts, string prompt)
        {
            // The current component comes as the JSON after "expressed in this JSON object:", or
            // (Ollama) as a system message that is JSON itself.
            var system = string.Join("\n", systemTexts);
            var context = systemTexts.Select(t => Json(t) ?? Json(Regex.Match(t, @"expressed in this JSON object:\s*```json(.*?)```", RegexOptions.Singleline).Groups[1].Value))
                .LastOrDefault(o => o != null) ?? new JObject();
            var language = Regex.Match(system, @"Current language value: (\S+)").Groups[1].Value;
            if (language == "" || language.StartsWith("blank"))
            {
                var csharp = Regex.IsMatch(prompt, @"c#|csharp|c sharp", RegexOptions.IgnoreCase);
                var iron = language == "blank7" || Regex.IsMatch(prompt, @"ironpython|ghpython", RegexOptions.IgnoreCase);
                language = csharp ? (language == "blank7" ? "csharp7" : "csharp8") : iron ? "ironpython" : "python3";
            }

            var inputs = Ports(prompt, "inputs?", context["inputs"], true) ?? new JArray(Port("x", "object", "item"));
            var outputs = Ports(prompt, "outputs?", context["outputs"], false) ?? new JArray(Port("a", "object", null));
            var python = language.Contains("python");
            var comment = string.Join("\n", prompt.Split('\n').Select(l => (python ? "# " : "// ") + l.TrimEnd('\r')));
            var sum = inputs.Count == 0 ? (python ? "None" : "null") : string.Join(" + ", inputs.Select(i => (string)i["name"]));
            var code = comment + "\n" + string.Join("\n", outputs.Select(o => $"{o["name"]} = {sum}" + (python ? "" : ";")));

            var payload = new JObject
            {
                ["language"] = language,
                ["code"] = code,
                ["inputs"] = inputs,
                ["outputs"] = outputs,
                ["documentation"] = $"Gives {string.Join(", ", outputs.Select(o => o["name"]))} from {string.Join(", ", inputs.Select(i => i["name"]))}.",
            };
            var name = Regex.Match(prompt, @"\bnamed (\w+)");
            if (name.Success) payload["nickname"] = name.Groups[1].Value;
            return $"Here is a {language} script for: {prompt.Split('\n')[0]}\n\n```json\n{payload}\n```";
        }

        static JArray Ports(string prompt, string word, JToken current, bool input)
        {
            var m = Regex.Match(prompt, $@"\b{word}\s+([\w:]+(?:(?:\s*,\s*|\s+and\s+(?!(?:in|out)puts?\b))[\w:]+)*)", RegexOptions.IgnoreCase);
            if (!m.Success) return current is JArray a && a.Count > 0 ? new JArray(a.Select(p => Port((string)p["name"], (string)p["type"], input ? (string)p["access"] ?? "item" : null))) : null;
            return new JArray(Regex.Split(m.Groups[1].Value, @"\s*,\s*|\s+and\s+").Select(t =>
            {
                var parts = t.Split(':');
                var known = (current as JArray)?.FirstOrDefault(p => (string)p["name"] == parts[0]);
                return Port(parts[0], parts.Length > 1 ? parts[1] : (string)known?["type"] ?? "object",
                    input ? (parts.Length > 2 ? parts[2] : (string)known?["access"] ?? "item") : null);
            }));
        }

        static JObject Port(string name, string type, string access)
        {
            var port = new JObject { ["name"] = name, ["type"] = type };
            if (access != null) port["access"] = access;
            return port;
        }

        public static JObject Json(string text)
        {
            try { return JObject.Parse(text); } catch { return null; }
        }
    }
}
