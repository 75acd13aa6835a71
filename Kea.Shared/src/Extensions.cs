using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.IO;
using System.Text;

namespace Kea.Shared
{
    /// <summary>
    /// JSON, dictionary and string helpers shared by both host plugins.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Reads and deserializes <see cref="Settings"/> from a JSON file at the specified path.
        /// </summary>
        /// <param name="filePath">The full path to the JSON settings file.</param>
        /// <returns>The deserialized <see cref="Settings"/> instance, or null if the file is missing or invalid.</returns>
        public static Settings? DeserialiseSettingsFromFile(this string filePath)
        {
            // A missing file, unreadable file or malformed JSON all return null, so callers cannot
            // tell these apart.
            try
            {
                if (!File.Exists(filePath))
                    return null;
                
                return DeserialiseSettingsFromJson<Settings>(File.ReadAllText(filePath));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deserializes a JSON string into an instance of the specified <see cref="Settings"/> type.
        /// </summary>
        /// <typeparam name="T">The target type derived from <see cref="Settings"/>.</typeparam>
        /// <param name="content">The raw JSON configuration file string.</param>
        /// <returns>The deserialized settings object, or the default value of T if parsing fails.</returns>
        public static T? DeserialiseSettingsFromJson<T>(this string content) where T : Settings
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(content));
                return (T)serializer.ReadObject(ms);
            }
            catch
            {
                return default;
            }
        }

        /// <summary>
        /// Adds or updates an entry in the dictionary safely without exceptions.
        /// </summary>
        /// <typeparam name="U">The type of the dictionary keys.</typeparam>
        /// <typeparam name="V">The type of the dictionary values.</typeparam>
        /// <param name="d">The target dictionary instance.</param>
        /// <param name="k">The key to upsert.</param>
        /// <param name="v">The value to insert or replace.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public static bool Upsert<U, V>(this Dictionary<U, V> d, U k, V v)
        {
            try
            {
                // ContainsKey plus indexer replaces an existing value; a null key throws and is
                // reported as false.
                if (d.ContainsKey(k)) d[k] = v;
                else d.Add(k, v);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Performs a case-insensitive comparison of two strings.
        /// </summary>
        /// <param name="s1">First string.</param>
        /// <param name="s2">Second string.</param>
        /// <returns>True if the strings match ignoring case, false otherwise.</returns>
        public static bool Eq(this string s1, string s2)
        {
            // Two nulls compare equal; a null and a non-null never do.
            if (s1 == null && s2 == null) return true;
            if (s1 == null || s2 == null) return false;
            return s1.Equals(s2, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Converts a <see cref="ContentFormat"/> enumeration value to its string representation.
        /// </summary>
        /// <param name="language">The scripting language or content format.</param>
        /// <returns>A string identifying the code type.</returns>
        public static string ToStr(this ContentFormat language)
        {
            if (language == ContentFormat.CSharp) return "C#";
            if (language == ContentFormat.IronPython) return "IronPython";
            if (language == ContentFormat.Python3) return "Python 3";
            // Reached only when none of the named languages matched; every other non-default value
            // maps to "Definition".
            if (language == default(ContentFormat)) return "Unknown";
            else return "Definition";
        }
        
        /// <summary>
        /// Iteratively removes leading and trailing empty lines from a sequence of strings.
        /// </summary>
        /// <param name="source">The source sequence of strings.</param>
        /// <returns>An enumerable sequence with empty edge lines trimmed.</returns>
        public static IEnumerable<string> TrimEmptyEdgeLines(this IEnumerable<string> source)
        {
            // Runs lazily: the source is materialized only when enumeration begins. Null yields an
            // empty sequence.
            if (source == null) yield break;

            var list = source.ToList();
            int start = 0;
            // Only null or empty lines are trimmed; whitespace-only lines stay. Example: ["", "a",
            // " ", ""] gives ["a", " "].
            while (start < list.Count && string.IsNullOrEmpty(list[start]))
                start++;

            int end = list.Count - 1;
            while (end >= start && string.IsNullOrEmpty(list[end]))
                end--;

            for (int i = start; i <= end; i++)
                yield return list[i];
        }

        /// <summary>
        /// Deserializes a JSON string into an object of type T.
        /// </summary>
        /// <typeparam name="T">The target type.</typeparam>
        /// <param name="json">The JSON string.</param>
        /// <returns>The deserialized object.</returns>
        public static T? Deserialise<T>(this string json)
        {
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
            var serializer = new DataContractJsonSerializer(typeof(T), 
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            // Unlike the settings helpers this throws on invalid JSON; ExtractChatPortion relies
            // on that to validate.
            return (T)serializer.ReadObject(ms);
        }

        /// <summary>
        /// Deserializes the content of an <see cref="HttpContent"/> stream into an object of type T.
        /// </summary>
        /// <typeparam name="T">The target type.</typeparam>
        /// <param name="content">The HTTP content.</param>
        /// <returns>A task returning the deserialized object.</returns>
        public static async Task<T?> Deserialise<T>(this HttpContent content)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));

            using var stream = await content.ReadAsStreamAsync();
            
            // Use DataContractJsonSerializer directly on the stream without buffering to memory.
            var serializer = new DataContractJsonSerializer(typeof(T), 
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                
            // Reads straight from the response stream, so the HttpContent must not have been
            // consumed already.
            return (T)serializer.ReadObject(stream);
        }

        /// <summary>
        /// Serializes an object of type T into a JSON string.
        /// </summary>
        /// <typeparam name="T">The object type.</typeparam>
        /// <param name="obj">The object to serialize.</param>
        /// <returns>The resulting JSON string.</returns>
        public static string Serialise<T>(this T obj)
        {
            using var ms = new MemoryStream();
            var serializer = new DataContractJsonSerializer(typeof(T), 
                new DataContractJsonSerializerSettings { 
                    UseSimpleDictionaryFormat = true,
                    EmitTypeInformation = System.Runtime.Serialization.EmitTypeInformation.Never
                });
            // EmitTypeInformation.Never keeps "__type" hints out of the JSON sent to providers.
            serializer.WriteObject(ms, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Extracts a trailing JSON payload block from chat completions.
        /// Checks for standard Markdown blocks (```json) or raw JSON objects at the end.
        /// </summary>
        public static string ExtractChatPortion(this string full, out string? json)
        {
            // Returns the chat text before a trailing JSON block and outputs the block; with no
            // valid JSON, json stays null and the full text is returned.
            json = null;
            
            // Look for markdown code block at the end
            var jsonStart = full.LastIndexOf("```json", StringComparison.OrdinalIgnoreCase);
            if (jsonStart >= 0)
            {
                var codeStart = jsonStart + "```json".Length;
                
                // Skip newline after language marker
                if (codeStart < full.Length && (full[codeStart] == '\r' || full[codeStart] == '\n')) codeStart++;
                if (codeStart < full.Length && full[codeStart] == '\n') codeStart++;
                
                var codeEnd = full.IndexOf("```", codeStart, StringComparison.Ordinal);
                // With no closing fence the candidate runs to the end of the text.
                if (codeEnd < 0)
                    codeEnd = full.Length;
                    
                // Requires at least three characters between the markers before attempting a
                // parse.
                if (codeEnd > codeStart + 2) // Minimum "{}"
                {
                    var jsonCandidate = full.Substring(codeStart, codeEnd - codeStart).Trim();
                    try
                    {
                        // Verify it is valid JSON
                        Deserialise<object>(jsonCandidate);
                        json = jsonCandidate;
                        // Return text prior to the markdown start
                        return full.Substring(0, jsonStart).TrimEnd();
                    }
                    catch
                    {
                        // Ignore if parsing fails
                    }
                }
            }
            
            // Fallback: Look for raw JSON object at the end
            var lastBrace = full.LastIndexOf('{');
            // Without any brace there can be no trailing JSON object.
            if (lastBrace < 0) return full;
            
            // Tries each '{' from the last one back, so a trailing object that holds nested
            // objects, as in "x {\"a\":{\"b\":1}}", is found whole.
            for (; lastBrace >= 0; lastBrace = lastBrace > 0 ? full.LastIndexOf('{', lastBrace - 1) : -1)
            {
                var jsonSuffix = full.Substring(lastBrace);
                try
                {
                    Deserialise<object>(jsonSuffix);
                    json = jsonSuffix;
                    return full.Substring(0, lastBrace).TrimEnd();
                }
                catch
                {
                    // Not a whole object from here; try the brace before
                }
            }
            // Malformed JSON, treat entire string as chat text
            return full;
        }
    }
}
