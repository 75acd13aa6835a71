/*
 * Turns script source text into the pieces Grasshopper script components expect, and builds
 * component parameters from `@GHInput`/`@GHOutput` comment annotations. For C# the `_r7` path cuts
 * the text at the `Script_Instance` declaration and uses `SplitScriptCode_r7` and
 * `FindMatchingBrace` to split it into the RunScript body, the rest of the class plus trailing
 * code, and a header of comments and usings. The `_r8` path instead rewrites everything into one
 * file with a usings region. Annotation lines are parsed by `ExtractParamSpecs` into `ParamSpec`
 * objects, which `MergeSpecs` combines with existing specs before the
 * `CreateInputs`/`CreateOutputs` methods turn them into `IGH_Param` instances. Most entry points
 * report failure as a tuple of a success flag and a message rather than throwing.
 */
using Grasshopper.Kernel;
using Rhino.PlugIns;
using System;
using System.IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Kea.Shared;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Rhino.Geometry.Collections;
using static System.Net.Mime.MediaTypeNames;
using Eto.Forms;
using System.Net.Http.Headers;
using System.Security.Policy;

namespace Kea
{
    public static partial class ScriptComponentUtilities
    {
        /// <summary>
        /// Splits C# source into three out strings: `scriptCode` (the RunScript body),
        /// `additionalCode` (other class members and code outside the class) and `usingsCode`
        /// (header comments, then non-standard usings). Item1 of the result is the success flag and
        /// Item2 is the error message.
        /// </summary>
        public static Tuple<bool, string> PrepareCSharpSourceCodeForScriptComponent_r7(this string csCode, out string scriptCode, out string additionalCode, out string usingsCode)
        {
            // All outputs start as null, so the "class not found" return leaves all three null.
            scriptCode = null;
            additionalCode = null;
            usingsCode = null;
            try
            {
                // remove leading empty or whitespace lines
                var lines = csCode.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).SkipWhile(line => string.IsNullOrWhiteSpace(line)).ToArray();
                // remove lines with // @GHInput: or // @GHOutput:
                lines = lines.Where(line => !line.TrimStart().StartsWith("// @GHInput:") && !line.TrimStart().StartsWith("//@GHInput:") && !line.TrimStart().StartsWith("// @GHOutput:") && !line.TrimStart().StartsWith("//@GHOutput:")).ToArray();

                // Only lines before the class declaration are scanned, because the loop breaks
                // there. Lines that are blank, or that match none of the branches, are dropped.
                List<string> comments = new List<string>();
                List<string> usings = new List<string>();
                // Stays -1 when no line starts with the class declaration, which triggers the
                // failure return below.
                int classDeclarationIndex = -1;
                for (var i = 0; i < lines.Length; i++)
                {
                    var trimmed = lines[i].Trim();
                    // Any `//` comment in the header is kept verbatim, and it is tested before the
                    // reference forms below. So a commented reference line such as `// #r "x.dll"`
                    // is kept as a plain comment.
                    if (trimmed.StartsWith("//"))
                    {
                        comments.Add(trimmed);
                    }
                    else if (trimmed.StartsWith("# r ") || trimmed.StartsWith("#r ") || trimmed.StartsWith("# wheel") || trimmed.StartsWith("#wheel") || trimmed.StartsWith("# requirements") || trimmed.StartsWith("#requirements"))
                    {
                        // Bare reference directives such as `#r "x.dll"` or `# requirements` are
                        // turned into comments by prefixing `// `. They then sit in `usingsCode`
                        // with the other comments.
                        comments.Add("// " + trimmed);
                    }
                    else if (trimmed.StartsWith("using ") && !standardUsings.Any(su => su.Eq(trimmed)))
                    {
                        // A using line is collected only when no entry of `standardUsings` matches
                        // it under `Eq`. Lines matching a standard using are dropped.
                        usings.Add(trimmed);
                    }
                    else if (trimmed.StartsWith("public class Script_Instance")) // Standard
                    {
                        // The match is on the trimmed line's prefix, so extra text after the
                        // declaration, such as a base class, still matches.
                        classDeclarationIndex = i;
                        break;
                    }
                }

                if (classDeclarationIndex == -1)
                {
                    return new Tuple<bool, string>(false, "Could not find Script_Instance class declaration");
                }

                // The text from the declaration line onward is rejoined. So whatever
                // `SplitScriptCode_r7` finds outside the class is normally only code after the
                // class's closing brace.
                var mainCode = string.Join(Environment.NewLine, lines.Skip(classDeclarationIndex)); // SplitScriptCode
                string otherCode;
                string outsideClassCode;
                // The status tuple returned here is not read. On an early stop, the out values
                // hold whatever the split had assigned before stopping, beginning from empty
                // strings.
                Kea.ScriptComponentUtilities.SplitScriptCode_r7(mainCode, out scriptCode, out otherCode, out outsideClassCode);

                // When both parts are empty, `additionalCode` stays null. When both are present,
                // they are joined with a blank line between them.
                if (string.IsNullOrEmpty(otherCode) && !string.IsNullOrEmpty(outsideClassCode))
                {
                    additionalCode = outsideClassCode;
                }               
                else if (!string.IsNullOrEmpty(otherCode) && string.IsNullOrEmpty(outsideClassCode))
                {
                    additionalCode = otherCode;
                }
                else if (!string.IsNullOrEmpty(otherCode) && !string.IsNullOrEmpty(outsideClassCode))
                {
                    additionalCode = string.Join(Environment.NewLine + Environment.NewLine, otherCode, outsideClassCode);
                }

                // Comments come first, then usings, one per line. With neither present,
                // `usingsCode` stays null.
                if (comments != null && comments.Any() && usings != null && usings.Any())
                {
                    usingsCode = string.Join(Environment.NewLine, comments) + Environment.NewLine + string.Join(Environment.NewLine, usings);
                }
                else if (comments != null && comments.Any())
                {
                    usingsCode = string.Join(Environment.NewLine, comments);
                }
                else if (usings != null && usings.Any())
                {
                    usingsCode = string.Join(Environment.NewLine, usings);
                }

                return Tuple.Create(true, (string)null);
            }
            catch (Exception ex)
            {
                // Any exception, such as a null `csCode` failing on `Split`, becomes a failure
                // tuple carrying the exception message.
                return Tuple.Create(false, ex.Message);
            }
        }

        // Assuming the only source is from Grasshopper.
        public static Tuple<bool, string> SplitScriptCode_r7(string source, out string runScriptCode, out string classOtherContent, out string outsideClassContent)
        {
            // Outputs start as empty strings, not null, so callers see "" for parts that were
            // never reached. The marker search takes the first occurrence of the class
            // declaration.
            runScriptCode = "";
            classOtherContent = "";
            outsideClassContent = "";
            string marker = "public class Script_Instance";
            int markerIndex = source.IndexOf(marker);

            if (markerIndex < 0)
            {
                return new Tuple<bool, string>(false, "Script_Instance class not found.");
            }               

            // The first `{` after the marker is taken as the class body. Text in between, such as
            // `: GH_ScriptInstance`, is skipped.
            int classOpenBrace = source.IndexOf('{', markerIndex);

            if (classOpenBrace < 0)
            {
                return new Tuple<bool, string>(false, "Opening brace for Script_Instance class not found.");
            }                

            // The returned index points at the `}` that balances `classOpenBrace`. The substring
            // between the two excludes both braces.
            int classCloseBrace = FindMatchingBrace(source, classOpenBrace);

            if (classCloseBrace < 0)
            {
                return new Tuple<bool, string>(false, "Matching closing brace for Script_Instance class not found.");
            }               

            // Extract the inner class content (without the outer braces)
            string classContent = source.Substring(classOpenBrace + 1, classCloseBrace - classOpenBrace - 1);

            // Content outside the class:
            // "Outside before" is everything before the marker...
            string outsidebefore = source.Substring(0, markerIndex).Trim();

            // ...and "Outside after" is everything after the class closing brace.
            string outsideafter = source.Substring(classCloseBrace + 1).Trim();

            // Combine the outside content into one string (with a newline between)
            outsideClassContent = (outsidebefore + Environment.NewLine + outsideafter).Trim();

            // Now, work within the classContent to find the RunScript method.
            string runScriptMarker = "public void RunScript(";
            // The marker includes `public void` and the opening parenthesis, so a RunScript
            // declared with another access level or spacing is not found.
            int runScriptMarkerIndex = classContent.IndexOf(runScriptMarker);

            if (runScriptMarkerIndex < 0)
            {
                return new Tuple<bool, string>(false, "RunScript method not found in Script_Instance class.");
            }              

            // Find the opening brace for the RunScript method:
            int methodOpenBrace = classContent.IndexOf('{', runScriptMarkerIndex);

            if (methodOpenBrace < 0)
            {
                return new Tuple<bool, string>(false, "Opening brace for RunScript not found.");
            }                

            // The search runs on `classContent`, so these indices are relative to the class body,
            // not to `source`.
            int methodCloseBrace = FindMatchingBrace(classContent, methodOpenBrace);

            if (methodCloseBrace < 0)
            {
                return new Tuple<bool, string>(false, "Matching closing brace for RunScript not found.");
            }               

            // Extract the code within the RunScript method (only its inner content)
            runScriptCode = classContent.Substring(methodOpenBrace + 1, methodCloseBrace - methodOpenBrace - 1).Trim();

            // The rest of the class (other code) is everything in classContent except the RunScript method.
            string before = classContent.Substring(0, runScriptMarkerIndex).Trim();
            // Everything before the RunScript marker and everything after its closing brace are
            // kept. The signature line itself and the method braces are dropped along with the
            // body.
            string after = classContent.Substring(methodCloseBrace + 1).Trim();

            // Now assign otherCode with only the inner contents (without the class braces).
            classOtherContent = before;
            // A blank line separates the two halves only when both are non-empty. This avoids
            // leading or trailing blank lines.
            if (!string.IsNullOrEmpty(classOtherContent) && !string.IsNullOrEmpty(after))
            {
                classOtherContent += Environment.NewLine + Environment.NewLine;
            }
            classOtherContent += after;

            // Success is reported only after every marker and brace has been found.
            return new Tuple<bool, string>(true, null);
        }

        /// <summary>
        /// Returns the index of the `}` that closes the `{` at `startIndex`, or -1 when the text
        /// ends first. Every brace character counts, including braces inside string literals or
        /// comments. For example, in `{ a { b } }` starting at 0, the count goes 1, 2, 1, 0 and the
        /// result is 10.
        /// </summary>
        private static int FindMatchingBrace(string s, int startIndex)
        {
            // The caller must pass the index of a `{`. Otherwise an `ArgumentException` is thrown,
            // which `SplitScriptCode_r7` does not catch.
            if (startIndex < 0 || startIndex >= s.Length || s[startIndex] != '{')
                throw new ArgumentException("startIndex must point to an opening brace '{'.");

            // The count starts at 0 and the first step increments it on the start brace itself, so
            // reaching 0 means the matching close.
            int count = 0;
            for (int i = startIndex; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{')
                    count++;
                else if (c == '}')
                {
                    count--;
                    if (count == 0)
                        return i;
                }
            }
            // Running out of text with unbalanced braces gives -1, which callers turn into a
            // "closing brace not found" failure.
            return -1;
        }

        /// <summary>
        /// Strips Kea annotation lines and leading empty lines from Python source. It always
        /// reports success.
        /// </summary>
        public static Tuple<bool, string> PreparePythonSourceCodeForScriptComponent(this string pyCode, out string scriptCode)
        {
            // Annotation lines are removed before leading empty lines are skipped. Only the `#
            // @GHInput:` and `# @GHOutput:` forms, with exactly one space after `#`, are removed.
            // Whitespace-only lines are not treated as empty.
            scriptCode = string.Empty;
            // remove lines with Kea comments
            var lines = pyCode.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).Where(line => !line.TrimStart().StartsWith("# @GHInput:") && !line.TrimStart().StartsWith("# @GHOutput:")).ToArray();

            // remove leading empty lines
            lines = lines.SkipWhile(l => string.IsNullOrEmpty(l)).ToArray();
            scriptCode = string.Join(Environment.NewLine, lines);
            return Tuple.Create(true, (string)null);
        }

        /// <summary>
        /// Rewrites C# source into one complete script file. The file holds compiler-reference
        /// lines, header comments, a `#region Usings` block, then the class with RunScript made
        /// private. Item3 carries the rebuilt code on success, and Item2 the error message on
        /// failure.
        /// </summary>
        public static Tuple<bool, string, string> PrepareCSharpSourceCodeForScriptComponent_r8(this string csCode)
        {
            try
            {
                // remove leading empty or whitespace lines
                var lines = csCode.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).SkipWhile(line => string.IsNullOrWhiteSpace(line)).ToArray();
                // remove lines with // @GHInput: or // @GHOutput:
                lines = lines.Where(line => !line.TrimStart().StartsWith("// @GHInput:") && !line.TrimStart().StartsWith("//@GHInput:") && !line.TrimStart().StartsWith("// @GHOutput:") && !line.TrimStart().StartsWith("//@GHOutput:")).ToArray();

                List<string> comments = new List<string>();
                List<string> compilerRefs = new List<string>();
                // Seeded with every standard using, so the usings region always includes them.
                // Each source using is appended after them.
                List<string> usings = standardUsings.ToList();
                int classDeclarationIndex = -1;
                
                for (var i = 0; i < lines.Length; i++)
                {
                    var trimmed = lines[i].Trim();
                    
                    // Handle compiler references
                    if (trimmed.StartsWith("// # r ") || trimmed.StartsWith("// #r ") || trimmed.StartsWith("// # wheel") || trimmed.StartsWith("// #wheel") || trimmed.StartsWith("// # requirements") || trimmed.StartsWith("// #requirements"))
                    {
                        // Strips the leading `// ` so the directive is active again. For example,
                        // `// #r "Foo.dll"` becomes `#r "Foo.dll"`.
                        compilerRefs.Add(trimmed.Substring(3));
                    }
                    else if (trimmed.StartsWith("//# r ") || trimmed.StartsWith("//#r ") || trimmed.StartsWith("//# wheel") || trimmed.StartsWith("//#wheel") || trimmed.StartsWith("//# requirements") || trimmed.StartsWith("//#requirements"))
                    {
                        // Same as above for the form without a space, removing only `//`. For
                        // example, `//#r "Foo.dll"` becomes `#r "Foo.dll"`.
                        compilerRefs.Add(trimmed.Substring(2));
                    }
                    // Handle comments
                    else if (trimmed.StartsWith("//"))
                    {
                        comments.Add(trimmed);
                    }
                    // Handle usings (including empty ones)
                    else if (string.IsNullOrEmpty(trimmed))
                    {
                        // Blank header lines go into the usings list, so blank lines between using
                        // groups survive inside the region.
                        usings.Add(trimmed);
                    }
                    else if (trimmed.StartsWith("using ") && !usings.Contains(trimmed))
                    {
                        // The `Contains` check skips usings already present, including the seeded
                        // standard ones, so each appears once.
                        usings.Add(trimmed);
                    }
                    // Find class declaration
                    else if (trimmed.StartsWith("public class Script_Instance"))
                    {
                        // The whole line is replaced, giving the class the fixed base
                        // `GH_ScriptInstance`. Nothing else written on that line is kept.
                        lines[i] = "public class Script_Instance : GH_ScriptInstance";
                        classDeclarationIndex = i;
                        break;
                    }
                }

                // Without a class declaration, the failure tuple has no code in Item3.
                if (classDeclarationIndex == -1)
                {
                    return new Tuple<bool, string, string>(false, "Could not find Script_Instance class declaration", null);
                }

                // Find and fix the RunScript access level
                for (int i = classDeclarationIndex + 1; i < lines.Length; i++)
                {
                    // Only the first line after the declaration that contains the signature text
                    // is changed.
                    if (lines[i].Contains("public void RunScript"))
                    {
                        // RunScript becomes private in the rebuilt code.
                        lines[i] = lines[i].Replace("public void RunScript", "private void RunScript");
                        break;
                    }
                }

                // Create the class content by skipping usings and joining remaining lines
                string classContent = string.Join(Environment.NewLine, lines.Skip(classDeclarationIndex));

                // Build final code string with sections separated by a single empty line
                var finalCode = new StringBuilder();

                // Add non-empty sections with proper spacing
                if (compilerRefs != null && compilerRefs.Any())
                {
                    // Each non-empty section is followed by one blank line, so sections are
                    // separated by exactly one empty line.
                    foreach (var comment in compilerRefs)
                        finalCode.AppendLine(comment);
                    finalCode.AppendLine();
                }

                if (comments != null && comments.Any())
                {
                    foreach (var comment in comments)
                        finalCode.AppendLine(comment);
                    finalCode.AppendLine();
                }

                if (usings != null && usings.Any())
                {
                    // The usings section is written even when the source had no usings, because
                    // `usings` starts with the standard set.
                    finalCode.AppendLine("#region Usings");
                    foreach (var usingStmt in usings)
                        finalCode.AppendLine(usingStmt);
                    finalCode.AppendLine("#endregion");
                    finalCode.AppendLine();
                }

                // Add class content last without trailing empty lines
                finalCode.AppendLine(classContent.Trim());

                // The class text is trimmed before it is appended, so the result ends with a
                // single newline after the class.
                return Tuple.Create(true, (string)null, finalCode.ToString());
            }
            catch (Exception ex)
            {
                // Any exception becomes a failure tuple with the message and no code.
                return Tuple.Create(false, ex.Message, (string)null);
            }
        }

        private static List<ParamSpec> ExtractInputParamSpecs(string code, List<ParamSpec> sigParamSpecs, bool isPython)
        {
            string regexPattern;
            if (isPython)
            {
                regexPattern = @"^#\s*@GHInput:\s*(\w+)(?:\s*\(\s*([^)]+)\s*\))?(?:\s*\[(.+)\])?\s*$";
            }
            else
            {
                regexPattern = @"^//\s*@GHInput:\s*(\w+)(?:\s*\(\s*([^)]+)\s*\))?(?:\s*\[(.+)\])?\s*$";
            }
            return ExtractParamSpecs(code, sigParamSpecs, regexPattern, isInput: true, isPython);
        }

        private static List<ParamSpec> ExtractOutputParamSpecs(string code, List<ParamSpec> sigParamSpecs, bool isPython)
        {
            string regexPattern;
            if (isPython)
            {
                regexPattern = @"^#\s*@GHOutput:\s*(\w+)(?:\s*\(\s*([^)]+)\s*\))?\s*(?:\[(.+)\])?\s*$";
            }
            else
            {
                regexPattern = @"^//\s*@GHOutput:\s*(\w+)(?:\s*\(\s*([^)]+)\s*\))?\s*(?:\[(.+)\])?\s*$";
            }
            return ExtractParamSpecs(code, sigParamSpecs, regexPattern, isInput: false, isPython);
        }

        /// <summary>
        /// Builds one `ParamSpec` per annotation line, in source order. Each line is seeded from
        /// the signature spec of the same name, if any, then overridden by the line's own type and
        /// metadata.
        /// </summary>
        private static List<ParamSpec> ExtractParamSpecs(string code, List<ParamSpec> sigParamSpecs, string regexPattern, bool isInput, bool isPython)
        {
            var paramSpecs = new List<ParamSpec>();

            // Multiline mode lets `^` and `$` anchor each line of the whole source. A trailing
            // `\r` is absorbed by the final `\s*`.
            var regex = new Regex(regexPattern, RegexOptions.Multiline);
            var matches = regex.Matches(code);
            foreach (Match match in matches)
            {
                GH_ParamAccess paramAccess = GH_ParamAccess.item;
                bool reverse = false;
                bool simplify = false;
                bool flatten = false;
                bool graft = false;

                var paramName = match.Groups[1].Value;
                // The type and access come from the signature spec only when it has them.
                // Otherwise the type is null and access defaults to item.
                var existingParamSpec = sigParamSpecs != null ? sigParamSpecs.FirstOrDefault(sp => sp.Name.Eq(paramName)) : null;
                
                string paramType = null;
                if (existingParamSpec != null)
                {
                    if (!string.IsNullOrEmpty(existingParamSpec.ParamType))
                        paramType = existingParamSpec.ParamType;
                    if (existingParamSpec.ParamAccess != null)
                        paramAccess = existingParamSpec.ParamAccess.Value;
                }

                string paramDefault = null;

                // Second to last and last groups
                if (match.Groups[match.Groups.Count - 2].Success)  // Type param is optional if group is present
                {
                    // The patterns have three capture groups, so Groups.Count is 4. Count-2 is
                    // then the type group and Count-1 is the metadata group.
                    paramType = match.Groups[match.Groups.Count - 2].Value.Trim();
                }

                if (match.Groups[match.Groups.Count - 1].Success)  // Metadata
                {
                    // Metadata is split on `;` into key/value pairs at the first `=`. A key
                    // without `=` gets "". Keys are compared case-insensitively, and a key given
                    // twice makes `ToDictionary` throw, which is not caught here.
                    var metadata = match.Groups[match.Groups.Count - 1].Value.Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Select(p => { var piece = p.Split(new[] { '=' }, 2); return new { Key = piece[0].Trim(), Value = piece.Length > 1 ? piece[1].Trim() : "" }; }).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);

                    if (metadata.ContainsKey("Access"))
                    {
                        var accessMetadata = metadata["Access"].ToLower();
                        // Only `tree` and `list` are recognised, case-insensitively. Any other
                        // Access value, including an empty one, falls back to item.
                        paramAccess = (accessMetadata == "tree" ? GH_ParamAccess.tree : accessMetadata == "list" ? GH_ParamAccess.list : GH_ParamAccess.item);
                    }
                    
                    reverse = metadata.ContainsKey("Reverse") && metadata["Reverse"].Eq("true");
                    simplify = metadata.ContainsKey("Simplify") && metadata["Simplify"].Eq("true");
                    flatten = metadata.ContainsKey("Flatten") && metadata["Flatten"].Eq("true");
                    graft = metadata.ContainsKey("Graft") && metadata["Graft"].Eq("true");
                    paramDefault = metadata.ContainsKey("Default") ? metadata["Default"] : "<none>";
                }

                // Parse the Default value into a GH_Structure if it exists
                GH_Structure<IGH_Goo> persistentWireData = new GH_Structure<IGH_Goo>();
                // Defaults are parsed only for inputs, so output specs always carry an empty,
                // non-null structure.
                if (isInput && !string.IsNullOrEmpty(paramDefault) && !paramDefault.Equals("<none>", StringComparison.OrdinalIgnoreCase))
                {
                    // A default containing `Branch` is parsed as a tree even when access is item
                    // or list.
                    if (paramAccess == GH_ParamAccess.tree || paramDefault.Contains("Branch"))
                    {
                        // This pattern matches entries like `Branch{0}:[1,2]` or `Branch0:[1,2]`.
                        // For example, `Branch{0}:[1,2]|Branch{1}:[3]` puts 1 and 2 on path {0}
                        // and 3 on path {1}. Entries that don't match are skipped.
                        var branchRegex = new Regex(@"Branch\{?(\d+)\}?:\[(?<values>[^\]]+)\]", RegexOptions.IgnoreCase);
                        // Use separate structure for tree values before adding to main structure
                        var treeValues = new GH_Structure<IGH_Goo>();

                        foreach (var branch in paramDefault.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var branchMatch = branchRegex.Match(branch.Trim());
                            if (branchMatch.Success)
                            {
                                // `int.Parse` throws on an index too large for an int, and that
                                // exception is not caught in this method.
                                int branchIndex = int.Parse(branchMatch.Groups[1].Value);
                                string[] valueStrings = branchMatch.Groups["values"].Value
                                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(v => v.Trim())
                                    .ToArray();

                                // Only single-level paths are built, so every branch index becomes
                                // a path such as {0}.
                                var branchPath = new GH_Path(branchIndex);
                                foreach (var valueStr in valueStrings)
                                {
                                    var value = ConvertValue(valueStr, paramType);
                                    treeValues.Append(value, branchPath);
                                }
                            }
                        }

                        // Copy tree values to main structure
                        foreach (var path in treeValues.Paths)
                        {
                            // Copies item by item in path order into the result, keeping each item
                            // on its path.
                            foreach (var item in treeValues.get_Branch(path))
                            {
                                persistentWireData.Append(item, path);
                            }
                        }
                    }
                    else if (paramAccess == GH_ParamAccess.list || paramDefault.Contains("["))
                    {
                        // Outer brackets are removed only when both are present. For example, `[1,
                        // 2, 3]` becomes three values. Empty pieces from doubled commas are
                        // dropped.
                        string listPart = paramDefault.Trim();
                        if (listPart.StartsWith("[") && listPart.EndsWith("]"))
                        {
                            listPart = listPart.Substring(1, listPart.Length - 2);
                        }
                        var valueStrings = listPart.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(v => v.Trim())
                            .ToArray();

                        foreach (var valueStr in valueStrings)
                        {
                            var value = ConvertValue(valueStr, paramType);
                            persistentWireData.Append(value);
                        }
                    }
                    else
                    {
                        // An item default is converted whole, without splitting on commas.
                        var value = ConvertValue(paramDefault, paramType);
                        persistentWireData.Append(value);
                    }
                }

                // `ParamAccess` is always set here, even when neither the signature nor the
                // metadata gave one.
                var resultParamSpec = new ParamSpec
                {
                    ParamAccess = paramAccess,
                    Name = paramName,
                    ParamType = paramType,
                    Reverse = reverse,
                    Simplify = simplify,
                    Flatten = flatten,
                    Graft = graft,
                    PersistentData = persistentWireData
                };

                paramSpecs.Add(resultParamSpec);
            }
            
            return paramSpecs;
        }
        
        /// <summary>
        /// Builds one `Param_ScriptVariable` per merged spec, in the order `MergeSpecs` returns.
        /// The name, nickname, access, reverse, simplify, data mapping, type hint and persistent
        /// data all come from the spec.
        /// </summary>
        public static List<IGH_Param> CreateInputs_r7(List<ParamSpec> newInputSpecs, List<ParamSpec> existingInputSpecs, bool isPython = false)
        {
            var inputSpecs = MergeSpecs(newInputSpecs, existingInputSpecs);
            var inputs = new List<IGH_Param>();

            foreach (var inputSpec  in inputSpecs)
            {
                var param = new Param_ScriptVariable
                {
                    Name = inputSpec.Name,
                    NickName = inputSpec.Name,
                    Access = inputSpec.ParamAccess.GetValueOrDefault(),
                    Reverse = inputSpec.Reverse,
                    Simplify = inputSpec.Simplify,
                };
                // Flatten and Graft are OR-ed into `DataMapping`, so a spec with both sets both
                // flags.
                if (inputSpec.Flatten)
                    param.DataMapping |= GH_DataMapping.Flatten;
                if (inputSpec.Graft)
                    param.DataMapping |= GH_DataMapping.Graft;
                // The hint is assigned only when `GetTypeHint` returns one. Otherwise the
                // parameter keeps its own default hint.
                var typeHint = GetTypeHint(inputSpec.ParamType, isPython);
                if (typeHint != null)
                    param.TypeHint = typeHint;

                if (inputSpec.PersistentData != null)
                    param.SetPersistentData(inputSpec.PersistentData);

                inputs.Add(param);
            }
        
            return inputs;
        }

        /// <summary>
        /// Builds input parameters by cloning per-type template parameters for the given component
        /// type. It returns null when templates are missing or any step throws.
        /// </summary>
        public static List<IGH_Param> CreateInputs_r8(List<ParamSpec> newInputSpecs, List<ParamSpec> existingInputSpecs, string componentType, ILogger logger)
        {
            try
            {
                var inputs = new List<IGH_Param>();
                // The template dictionaries must be populated before the lookup. The component
                // type must have both input and output templates, or the result is null rather
                // than an empty list.
                PopulateFromTemplateIfNecessary(logger);
                if (templateInputs.ContainsKey(componentType) == false || templateOutputs.ContainsKey(componentType) == false)
                {
                    logger?.Log("Unable to find XML template file for script component parameters");
                    return null;
                }


                bool isPython = componentType.EndsWith("IronPython2Component") || componentType.EndsWith("Python3Component");

                var inputSpecs = MergeSpecs(newInputSpecs, existingInputSpecs);
                List<string> usedParams = new List<string>();
                for (var i = 0; i < inputSpecs.Count; i++)
                {
                    var inputSpec = inputSpecs[i];
                    // A missing type or `object` maps to `System.Object`. The PascalCase form of
                    // the type is the key into that component's templates.
                    var paramType = string.IsNullOrEmpty(inputSpec.ParamType) || inputSpec.ParamType.Eq("object") ? "System.Object" : inputSpec.ParamType;
                    var paramKey = paramType.ToPascalCase();

                    // Specs whose type has no template are skipped without logging, so the result
                    // can hold fewer parameters than specs.
                    if (templateInputs[componentType].ContainsKey(paramKey))
                    {
                        usedParams.Add(paramKey);
                        var templateParam = templateInputs[componentType][paramKey];
                        // A clone that is not an `IGH_Param` is skipped the same way.
                        var param = templateParam.CloneGhObject(logger) as IGH_Param;
                        if (param == null)
                            continue;
                        // A fresh instance id keeps the clone distinct from the template it was
                        // copied from.
                        param.NewInstanceGuid();
                        param.Name = inputSpec.Name;
                        param.NickName = inputSpec.Name;
                        param.Simplify = inputSpec.Simplify;
                        param.Reverse = inputSpec.Reverse;
                        param.Access = inputSpec.ParamAccess.GetValueOrDefault();
                        if (inputSpec.Flatten)
                            param.DataMapping |= GH_DataMapping.Flatten;
                        if (inputSpec.Graft)
                            param.DataMapping |= GH_DataMapping.Graft;

                        param.Name = inputSpec.Name;

                        if (inputSpec.PersistentData != null)
                            ((dynamic)param).SetPersistentData(inputSpec.PersistentData);

                        inputs.Add(param);
                    }
                }
                return inputs;
            }
            catch (Exception ex)
            {
                // Any failure is logged with the component type and yields null.
                logger?.Log("Error in CreateInputs_r8", ex, "ComponentType", componentType);
                return null;
            }
        }

        /// <summary>
        /// Builds one `Param_ScriptVariable` per merged output spec, copying its name, reverse,
        /// simplify and data mapping flags.
        /// </summary>
        public static List<IGH_Param> CreateOutputs_r7(List<ParamSpec> newOutputSpecs, List<ParamSpec> existingOutputSpecs, bool isPython)
        {
            var outputSpecs = MergeSpecs(newOutputSpecs, existingOutputSpecs);
            var outputs = new List<IGH_Param>();

            foreach (var outputSpec in outputSpecs)
            {
                // Outputs are always created with item access, whatever the spec's `ParamAccess`
                // says. No type hint or persistent data is applied.
                var param = new Param_ScriptVariable
                {
                    Name = outputSpec.Name,
                    NickName = outputSpec.Name,
                    Access = GH_ParamAccess.item
                };
                param.Reverse = outputSpec.Reverse;
                if (outputSpec.Flatten)
                    param.DataMapping |= GH_DataMapping.Flatten;
                if (outputSpec.Graft)
                    param.DataMapping |= GH_DataMapping.Graft;
                param.Simplify = outputSpec.Simplify;

                outputs.Add(param);
            }
        
            return outputs;
        }
    }
}
