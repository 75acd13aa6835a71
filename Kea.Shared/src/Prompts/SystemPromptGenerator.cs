/*
 * Builds a chat system prompt by filling placeholders in a Markdown template that is embedded in
 * the assembly. The template is read once and cached. The per-language intro, JSON additions,
 * general rules and JSON example texts are each loaded on first request and kept in their own
 * static dictionary, keyed by the language value; the example is keyed by a derived code language.
 * GetSystemPrompt does all the substitution and calls GetResource, which builds its index of
 * resource names on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Kea.Shared.Prompts
{
    public static class SystemPromptGenerator
    {
        private static readonly Assembly asm = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Index of the assembly's manifest resource names, filled on the first GetResource call so
        /// a name can be checked before a stream is opened.
        /// </summary>
        private static HashSet<string> allResourceNames = new HashSet<string>();
        /// <summary>
        /// Joined with a dot to a file name to form the full manifest resource name.
        /// </summary>
        private static string resourceNamespace = "Kea.Shared.Prompts";

        // cache the current value
        private static string cachedSystemPromptTemplate = null;
        private static readonly Dictionary<string, string> introByLang = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> jsonAdditionsByLang = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> generalRulesByLang = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> jsonExamplesByLang = new Dictionary<string, string>();
        /// <summary>
        /// Readable language descriptions; a key here also marks a language as known when the
        /// example language is chosen.
        /// </summary>
        private static readonly Dictionary<string, string> descriptionByLang = new Dictionary<string, string>
        {
            {"blank7", "C# for Rhino 7 or IronPython/GhPython"},
            {"blank8","C# for Rhino 8 or Python 3"},
            {"csharp7", "C# for Rhino 7"},
            {"csharp8", "C# for Rhino 8"},
            {"ironpython", "IronPython/GhPython"},
            {"python3", "Python 3"}
        };

        public static string GetSystemPrompt(string langValue, string contextLocation, string contextInstructions)
        {
            // A missing or empty template is not treated as loaded, so every later call tries to
            // read it again.
            if (string.IsNullOrEmpty(cachedSystemPromptTemplate))
            {
                cachedSystemPromptTemplate = GetResource("system-prompt-template.md");
            }

            if (string.IsNullOrEmpty(cachedSystemPromptTemplate))
            {
                // Without a template no prompt can be built, so callers receive null.
                return null;
            }

            string result = cachedSystemPromptTemplate;
            // A context without a language gets the fallback description and the default example.
            langValue ??= string.Empty;

            // Base replacements that apply to all languages
            result = result.Replace("{{LANGUAGE_VALUE}}", langValue);

            string langDescription = null;
            if (descriptionByLang.ContainsKey(langValue))
            {
                langDescription = descriptionByLang[langValue];
            }
            else
            {
                // Empty or unlisted values, e.g. "" or "csharp9", get this generic description.
                langDescription = "C# or Python for Rhino 7 or 8";
            }
            result = result.Replace("{{LANGUAGE_DESCRIPTION}}", langDescription);

            // Replace context information
            if (!string.IsNullOrEmpty(contextLocation))
            {
                // When the location is null or empty this replacement is skipped, so the literal
                // placeholder stays in the prompt.
                result = result.Replace("{{CONTEXT_LOCATION}}", contextLocation);
            }

            if (!string.IsNullOrEmpty(contextInstructions))
            {
                // As with the location, empty instructions leave the placeholder in place.
                result = result.Replace("{{CONTEXT_INSTRUCTIONS}}", contextInstructions);
            }

            // Language-specific content
            if (!introByLang.ContainsKey(langValue))
            {
                // These defaults can be placeholders, get cached the first time used (lazy load)
                introByLang.Add(langValue, GetResource($"language-intro-{langValue}.md"));
            }
            // A missing resource is cached as null and not looked up again, and Replace with a
            // null value deletes the placeholder from the prompt.
            if (introByLang.ContainsKey(langValue))
            {
                result = result.Replace("{{LANGUAGE_INTRO}}", introByLang[langValue]);
            }

            if (!jsonAdditionsByLang.ContainsKey(langValue))
            {
                // These defaults can be placeholders, get cached the first time used (lazy load)
                jsonAdditionsByLang.Add(langValue, GetResource($"json-additions-{langValue}.md"));
            }
            if (jsonAdditionsByLang.ContainsKey(langValue))
            {
                result = result.Replace("{{LANGUAGE_JSON_ADDITIONS}}", jsonAdditionsByLang[langValue]);
            }

            // general rules are per language but also per context, for example
            // blank7/8 varies from csharp version - but it only applies without inputs/outputs
            if (!generalRulesByLang.ContainsKey(langValue))
            {
                // These defaults can be placeholders, get cached the first time used (lazy load)
                generalRulesByLang.Add(langValue, GetResource($"general-rules-{langValue}.md"));
            }
            if (generalRulesByLang.ContainsKey(langValue))
            {
                result = result.Replace("{{LANGUAGE_GENERAL_RULES}}", generalRulesByLang[langValue]);
            }

            // Empty, blank8 and any value not in descriptionByLang use python3, blank7 uses
            // ironpython, and the four concrete languages map to themselves; e.g. "csharp9" gives
            // python3 and "blank7" gives ironpython.
            var codeLang = string.IsNullOrEmpty(langValue) || langValue.Eq("blank8") || !descriptionByLang.ContainsKey(langValue)
                ? "python3"
                : langValue.Eq("blank7")
                  ? "ironpython"
                  : langValue;

            // codeLang is either python3, ironpython or a value already found in
            // descriptionByLang, so this indexer lookup cannot miss.
            result = result.Replace(
              "{{JSON_EXAMPLE_LANGUAGE_DESCRIPTION}}", descriptionByLang[codeLang]
            );

            // Cached by codeLang rather than langValue, so blank8, empty and unknown languages
            // share the python3 example entry.
            if (!jsonExamplesByLang.ContainsKey(codeLang))
            {
                // These defaults can be placeholders, get cached the first time used (lazy load)
                jsonExamplesByLang.Add(codeLang, GetResource($"example-{codeLang}.json"));
            }
            if (jsonExamplesByLang.ContainsKey(codeLang))
            {
                result = result.Replace("{{JSON_EXAMPLE}}", jsonExamplesByLang[codeLang]);
            }

            return result;
        }

        // Gets a resource file's content
        private static string GetResource(string resourceName)
        {
            // The index is built once; if the assembly had no resources, it stays empty and the
            // names are scanned again on each call.
            if (allResourceNames == null || !allResourceNames.Any())
            {
                allResourceNames = asm.GetManifestResourceNames().ToHashSet();
            }

            // E.g. "example-python3.json" becomes "Kea.Shared.Prompts.example-python3.json".
            var resourceFullName = string.Join(".", resourceNamespace, resourceName);
            if (allResourceNames.Contains(resourceFullName))
            {
                using (var stream = asm.GetManifestResourceStream(resourceFullName))
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }

            // Unknown names give null, which callers cache and apply as an empty replacement.
            return null;
        }
    }
}
