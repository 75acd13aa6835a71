/*
 * Turns a Grasshopper script component's C# or Python code into standalone source text for
 * publishing. Each of the four builders extracts the script code and calls
 * AddInputOutputCommentsForPublishing, which writes @GHInput and @GHOutput comment lines. If any
 * of those lines were written, a blank line follows, and then the reformatted code. The C#
 * builders name the class Script_Instance plus an optional slug. The r7 builder rebuilds the
 * RunScript signature from the parameters, while the r8 builder keeps the script's own signature
 * and only makes it public. Output parameters named "out" are excluded throughout.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Parameters;
using Kea.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Kea
{
    public static partial class ScriptComponentUtilities
    {
        #region "r7"
        /// <summary>
        /// Assembles a C# class from the extracted r7 parts in this order: parameter comments, the
        /// using lines, the class header, and a RunScript built from the component's inputs (mapped
        /// types) and outputs (ref object). The re-indented body follows, then the trimmed header
        /// block, placed inside the class after RunScript's closing brace.
        /// </summary>
        public static string CreateCSharpSourceCodeToPublish_r7(this GH_Component scriptComponentObject, string slug)
        {
            ExtractCSharpCode_r7(scriptComponentObject, out string code, out string headerBlock, out string usingBlock);

            List<IGH_Param> inputs = scriptComponentObject?.Params?.Input?.Cast<IGH_Param>()?.ToList();
            List<IGH_Param> outputs = scriptComponentObject?.Params?.Output?.Cast<IGH_Param>()?.Where(p => !p.Name.Eq("out"))?.ToList();

            StringBuilder sb = new StringBuilder();

            Func<IGH_Param, string> f2 = p => TypeStr_r7(p);
            // No type flags are passed, so a parameter gets a comment line only when it has
            // non-default flags or a default value.
            AddInputOutputCommentsForPublishing(scriptComponentObject, sb, inputs, outputs, f2, false, out int numCommentsAdded, false);

            if (numCommentsAdded > 0)
            {
                sb.AppendLine();
            }
            if (!string.IsNullOrEmpty(usingBlock))
            {
                foreach (string line in usingBlock.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    sb.AppendLine(line);
                }
                sb.AppendLine(); // Add an empty line after using block
            }
            // Dashes become underscores so the slug fits an identifier; a slug of "my-tool" gives
            // Script_Instance_my_tool, and a blank slug gives plain Script_Instance.
            string scriptSlug = $"Script_Instance{(string.IsNullOrWhiteSpace(slug) ? "" : "_" + slug.Replace("-", "_"))} : GH_ScriptInstance";

            sb.AppendLine($"public class {scriptSlug}");
            sb.AppendLine("{");

            string indent = "    ";

            List<string> paramParts = new List<string>();
            if (inputs != null)
            {
                paramParts.AddRange(inputs.Select(inp => $"{indent}{indent}{MapTypeForInput_r7(inp)} {inp.Name}"));
            }
            if (outputs != null)
            {
                // Every output becomes an untyped ref object parameter, whatever the output's
                // type.
                paramParts.AddRange(outputs.Select(outp => $"{indent}{indent}ref object {outp.Name}"));
            }

            // Each parameter sits on its own doubly indented line. For inputs x and y and output
            // a, the last line becomes "ref object a)" once the closing parenthesis is appended
            // below.
            string paramList = string.Join("," + Environment.NewLine, paramParts);

            sb.AppendLine($"{indent}public void RunScript(");
            sb.AppendLine($"{paramList})");
            sb.AppendLine($"{indent}{{");

            // Expects ExtractCSharpCode_r7 to have produced a non-null code string.
            string[] codeLines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            int baseIndent = cSharpDefaultIndent;
            if (codeLines.Length > 1)
            {
                // The indent to strip is taken from the second line only, because the first line
                // arrives without its indent. It counts characters, as the stripping below does:
                // "  \t\tx" gives 4.
                int currentBaseIndent = codeLines[1].TakeWhile(c => c == ' ').Count();
                int currentRemainingIndent = codeLines[1].TakeWhile(c => c == ' ' || c == '\t').Count() - currentBaseIndent;
                baseIndent = currentBaseIndent + currentRemainingIndent;
            }

            // first line - manually add an indent, since, well, it's the first line...
            sb.AppendLine($"{indent}{indent}{codeLines[0].TrimStart(' ', '\t')}");

            foreach (string line in codeLines.Skip(1))
            {
                // j ends as the index of the first non-whitespace character, or stays 0 for lines
                // that are empty or whitespace only.
                int j = 0;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (c != ' ' && c != '\t')
                    {
                        j = i;
                        break;
                    }
                }
                // Lines indented less than the base lose all leading whitespace, and deeper lines
                // keep only the excess. With a base of 4, "  x" becomes "x", "        x" becomes "
                // x", and a whitespace-only line (j = 0) is kept as is.
                string newline = j < baseIndent ? line.Substring(j) : line.Substring(baseIndent);

                sb.AppendLine($"{indent}{indent}{newline}");
            }
            sb.AppendLine($"{indent}}}");

            if (!string.IsNullOrWhiteSpace(headerBlock))
            {
                sb.AppendLine();
                sb.AppendLine(headerBlock.Trim());
            }
            sb.AppendLine("}");
            return sb.ToString();
        }
        #endregion

        #region "r8"
        /// <summary>
        /// Rewrites an r8 C# script that already holds its own Script_Instance class. Header
        /// directives (# r, # wheel, # requirements) become // comments at the top, followed by the
        /// non-standard usings. The class line is replaced by one named from the slug, and
        /// everything after it is copied with the first private RunScript made public. Returns null
        /// when no line contains "public class Script_Instance".
        /// </summary>
        public static string CreateCSharpSourceCodeToPublish_r8(this GH_Component scriptComponentObject, string slug, string testOverride = null)
        {
            var updatedLib = Helper.NewRhinoCodePluginFunctionality;
            
            ExtractCode_r8(scriptComponentObject, out string code);
            // testOverride supplies the code only when extraction yields null.
            code = code ?? testOverride;

            List<IGH_Param> 
                inputs = scriptComponentObject?.Params?.Input?.Cast<IGH_Param>()?.ToList(), 
                outputs = scriptComponentObject?.Params?.Output?.Cast<IGH_Param>()?.Where(p => !p.Name.Eq("out"))?.ToList();

            StringBuilder sb = new StringBuilder();

            List<ParamSpec>
                specs = ExtractSignatureParamSpecs(code), // order matters!
                inSpecs = specs.Where(s => !s.IsOutput).ToList(),
                outSpecs = specs.Where(s => s.IsOutput).ToList(),
                mergedIn = ExtractInputParamSpecs(code, inSpecs),
                mergedOut = ExtractOutputParamSpecs(code, outSpecs);
            MergeSignatureAndCommentSpecs(inSpecs, mergedIn);
            MergeSignatureAndCommentSpecs(outSpecs, mergedOut);

            Func<IGH_Param, string> f = p => TypeStr_r8(p, 
                useCSharpTypesWhereAvailable: true,
                usesExplicitRhinoCommonTypes: updatedLib);
            // As in r7, neither type flag is set, so only parameters with non-default flags or
            // defaults produce comment lines.
            AddInputOutputCommentsForPublishing(scriptComponentObject, sb, inputs, outputs, f, false, out int numCommentsAdded);

            if (numCommentsAdded > 0)
            {
                sb.AppendLine();
            }

            // parse code lines manually
            // extract inc. import lines
            // re-format the class definition
            //
            string[] codeLines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            List<string> headerBlock = new List<string>(), usingBlock = new List<string>();
            int rfcLine = -1;
            for (int i = 0; i < codeLines.Length; i++)
            {
                string trimmedLine = codeLines[i].Trim();
                
                // Both the spaced and unspaced forms of each directive are matched, and they are
                // kept as // comment lines.
                if (trimmedLine.StartsWith("# r ") ||
                    trimmedLine.StartsWith("#r ") ||
                    trimmedLine.StartsWith("# wheel") ||
                    trimmedLine.StartsWith("#wheel") ||
                    trimmedLine.StartsWith("# requirements") ||
                    trimmedLine.StartsWith("#requirements"))
                {
                    headerBlock.Add($"// {trimmedLine}");
                    continue;
                }
                
                // Using lines that equal an entry of standardUsings are dropped. Any other line
                // before the class that is not a directive, a using or blank is dropped as well.
                if (trimmedLine.StartsWith("using ") 
                    & !standardUsings.Any(su => su.Eq(trimmedLine)))
                {
                    usingBlock.Add(trimmedLine);
                    continue;
                }

                // Blank lines join the using block so spacing between groups survives; the block
                // is later passed through TrimEmptyEdgeLines before output.
                if (string.IsNullOrEmpty(trimmedLine))
                {
                    usingBlock.Add(trimmedLine);
                    continue;
                }

                // The scan stops at the first line containing the class declaration, and its index
                // marks where copying of the body begins.
                if (trimmedLine.Contains("public class Script_Instance"))
                {
                    rfcLine = i;
                    break;
                }
            }
            if (rfcLine == -1)
            {
                return null;
            }
            // Only the first private RunScript after the class line is changed, and it is edited
            // in place in codeLines so the copy loop picks it up.
            for (int i = rfcLine + 1; i < codeLines.Length; i++) //+1 = skip the code line already added
            {
                if (codeLines[i].Contains("private void RunScript"))
                {
                    codeLines[i] = codeLines[i].Replace("private void RunScript", "public void RunScript");
                    break;
                }
            }

            if (headerBlock is not null & headerBlock?.Any() == true)
            {
                foreach (string line in headerBlock)
                {
                    sb.AppendLine(line);
                }
                sb.AppendLine();
            }

            usingBlock = usingBlock.TrimEmptyEdgeLines().ToList();
            if (usingBlock is not null & usingBlock?.Any() == true)
            {
                foreach (string line in usingBlock)
                {
                    sb.AppendLine(line);
                }
                sb.AppendLine();
            }

            // The original class line is skipped by the copy below, so any base class or text on
            // it is replaced by this declaration.
            string scriptSlug = $"Script_Instance{(string.IsNullOrWhiteSpace(slug) ? "" : "_" + slug.Replace("-", "_"))} : GH_ScriptInstance";
            sb.AppendLine($"public class {scriptSlug}");

            // add the rest of the code
            foreach (string line in codeLines.Skip(rfcLine + 1)) //+1 = skip the code line already added
            {
                // Every tab in a line, not only tabs in the indent, becomes cSharpDefaultIndent
                // spaces.
                sb.AppendLine(line.Replace("\t", new string(' ', cSharpDefaultIndent)));
            }

            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// Publishes r7 Python code. It returns null if extraction reports failure, otherwise it
        /// strips the header with PythonHeaderUtils and writes # comments carrying input types,
        /// access levels and output types. The code follows with its trailing empty lines removed.
        /// </summary>
        public static string CreatePythonSourceCodeToPublish_r7(this GH_Component scriptComponentObject)
        {
            Tuple<bool, string> extractCodeTuple = ExtractPythonCode_r7(scriptComponentObject, out string code);
            if (extractCodeTuple == null || !extractCodeTuple.Item1)
            {
                return null;
            }

            code = PythonHeaderUtils.RemoveHeader(code);

            List<IGH_Param> inputs = scriptComponentObject?.Params?.Input?.Cast<IGH_Param>()?.ToList(), outputs = scriptComponentObject?.Params?.Output?.Cast<IGH_Param>()?.Where(p => !p.Name.Eq("out"))?.ToList();

            StringBuilder sb = new StringBuilder();

            List<ParamSpec> specs = ExtractSignatureParamSpecs(code), inSpecs = specs.Where(s => !s.IsOutput).ToList(), outSpecs = specs.Where(s => s.IsOutput).ToList();

            Func<IGH_Param, string> f2 = p => TypeStr_r7(p, useCSharpTypesWhereAvailable: true);
            // The positional flags after the out argument turn on both input types with access
            // levels and output types.
            AddInputOutputCommentsForPublishing(scriptComponentObject, sb, inputs, outputs, f2, true, out int numCommentsAdded, true, true);

            if (numCommentsAdded > 0)
            {
                sb.AppendLine();
            }

            string[] codeLines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            // Reversing, skipping empty entries and reversing back removes only trailing empty
            // lines; lines holding just whitespace are kept because IsNullOrEmpty is used.
            IEnumerable<string> lines =
                codeLines.Reverse().SkipWhile(s => string.IsNullOrEmpty(s)).Reverse().ToArray();
            foreach (var line in lines)
            {
                sb.AppendLine(line);
            }
            return sb.ToString();
        }

        #region "r8"
        /// <summary>
        /// Publishes r8 Python code. Output types are always written. Input types and access levels
        /// are added for Codon, and for CodonPreflightV2 only when there is no def RunScript( to
        /// rewrite, since otherwise the rewritten signature carries the types.
        /// </summary>
        public static string CreatePythonSourceCodeToPublish_r8(this GH_Component scriptComponentObject, ContentFormat cf)
        {
            ExtractCode_r8(scriptComponentObject, out string code);

            List<IGH_Param> inputs = scriptComponentObject?.Params?.Input?.Cast<IGH_Param>()?.ToList(), outputs = scriptComponentObject?.Params?.Output?.Cast<IGH_Param>()?.Where(p => !p.Name.Eq("out"))?.ToList();

            StringBuilder sb1 = new StringBuilder();

            // A plain substring test, so the text also counts when it appears inside a comment or
            // string.
            bool containsIncRunScriptDef = code.Contains("def RunScript(");

            var updatedLib = Helper.NewRhinoCodePluginFunctionality;

            Func<IGH_Param, string> f2 = p => TypeStr_r8(p,
                useCSharpTypesWhereAvailable: true,
                usesExplicitRhinoCommonTypes: updatedLib);
            AddInputOutputCommentsForPublishing(
                scriptComponentObject, 
                sb1, 
                inputs, 
                outputs, 
                f2, 
                true, 
                out int numCommentsAdded, 
                addInputTypesAndAccessLevel: (cf == ContentFormat.Codon || (cf == ContentFormat.CodonPreflightV2 && !containsIncRunScriptDef)),
                addOutputTypes: true);

            if (numCommentsAdded > 0)
            {
                sb1.AppendLine();
            }

            if (containsIncRunScriptDef)
            {
                if (cf == ContentFormat.CodonPreflightV2)
                {
                    StringBuilder sb2 = new StringBuilder();
                    // If there are no inputs, the result is "def RunScript(self,):". Otherwise
                    // each input gets its own line, and the last one ends with "):".
                    sb2.Append("def RunScript(self,");
                    if (inputs != null &&
                        inputs.Count > 0)
                    {
                        sb2.AppendLine();
                        for (int i = 0; i < inputs.Count; i++)
                        {
                            IGH_Param inp = inputs[i];

                            string mappedType = TypeStr_r8(
                                    inp,
                                    useCSharpTypesWhereAvailable: true,
                                    usesExplicitRhinoCommonTypes: updatedLib);

                            // If TypeStr_r8 returns T, tree access gives Grasshopper.DataTree[T],
                            // list access gives System.Collections.Generic.List[T], and item
                            // access keeps T.
                            if (inp.Access == GH_ParamAccess.tree)
                            {
                                mappedType = $"Grasshopper.DataTree[{mappedType}]";
                            }
                            else
                            {
                                if (inp.Access == GH_ParamAccess.list)
                                {
                                    mappedType = $"System.Collections.Generic.List[{mappedType}]";
                                }
                            }

                            string line = $"    {inp.Name}";
                            // A blank type or a bare object leaves the name unannotated. The check
                            // runs after wrapping, so a list of object is still annotated.
                            if (!string.IsNullOrWhiteSpace(mappedType) && !mappedType.Eq("object"))
                            {
                                line += $": {mappedType}";
                            }
                            if (i < inputs.Count - 1)
                            {
                                line += ",";
                            }
                            else
                            {
                                line += "):";
                            }
                            sb2.AppendLine(line);
                        }
                    }
                    else
                    {
                        sb2.Append("):");
                    }

                    string r = sb2.ToString();
                    // (?s) lets .*? span newlines so a multi-line signature matches, and the lazy
                    // quantifier stops at the first "):" after RunScript. Regex.Replace rewrites
                    // every matching definition with the same text.
                    string pattern = @"(?s)def\s+RunScript\s*\(.*?\):";

                    code = Regex.Replace(code, pattern, r);
                }
            }

            sb1.AppendLine(code);

            return sb1.ToString();
        }
        #endregion

        private static Tuple<bool, string> AddInputOutputCommentsForPublishing(
            GH_Component scriptComponentObject,
            StringBuilder sb,
            List<IGH_Param> inputs,
            List<IGH_Param> outputs,
            Func<IGH_Param, string> TypeHintStrFn,
            bool isPython,
            out int numCommentsCreated,
            bool addInputTypesAndAccessLevel = false,
            bool addOutputTypes = false)
        {
            numCommentsCreated = 0;
            try
            {
                string commentChar = isPython ? "#" : "//";

                if (inputs != null && inputs.Any())
                {
                    foreach (IGH_Param inp in inputs)
                    {
                        string defaultString = GetDefaultString(inp, inp.Access);
                        List<string> commentParts = new List<string>();
                        string typeHint = "";
                        if (addInputTypesAndAccessLevel)
                        {
                            typeHint = TypeHintStrFn(inp);
                            // Access is recorded only for list and tree, because item is the
                            // unlisted default.
                            string access =
                        inp.Access == GH_ParamAccess.tree ? "Tree" :
                        inp.Access == GH_ParamAccess.list ? "List" :
                        "Item";
                            if (inp.Access != GH_ParamAccess.item)
                            {
                                commentParts.Add($"Access={access}");
                            }
                        }
                        if (inp.Reverse)
                        {
                            commentParts.Add("Reverse=true");
                        }
                        // When Flatten and Graft are both set, neither is written; otherwise each
                        // set bit is written, so Flatten alone gives Flatten=true.
                        if (inp.DataMapping != (GH_DataMapping.Flatten | GH_DataMapping.Graft))
                        {
                            if ((inp.DataMapping & GH_DataMapping.Flatten) != 0)
                                commentParts.Add("Flatten=true");
                            if ((inp.DataMapping & GH_DataMapping.Graft) != 0)
                                commentParts.Add("Graft=true");
                        }
                        if (inp.Simplify)
                        {
                            commentParts.Add("Simplify=true");
                        }
                        if (!string.IsNullOrWhiteSpace(defaultString) && !defaultString.Equals("<none>", StringComparison.OrdinalIgnoreCase))
                        {
                            commentParts.Add($"Default={defaultString}");
                        }
                        // An input with neither a type hint nor any setting produces no line and
                        // is not counted.
                        if (commentParts.Any() || !string.IsNullOrEmpty(typeHint))
                        {
                            string inputLine = $"{commentChar} @GHInput: {inp.Name} ";
                            if (!string.IsNullOrEmpty(typeHint))
                            {
                                inputLine += $"({typeHint}) ";
                            }
                            if (commentParts.Any())
                            {
                                inputLine += $"[{string.Join("; ", commentParts)}]";
                            }
                            if (!string.IsNullOrEmpty(inputLine))
                            {
                                sb.AppendLine(inputLine);
                                numCommentsCreated++;
                            }
                        }
                    }
                }

                if (outputs != null)
                {
                    // Outputs named "out" are filtered here as well, so the result does not depend
                    // on the caller having removed them.
                    foreach (IGH_Param outp in outputs.Where(o => !o.Name.Eq("out")))
                    {
                        List<string> commentParts = new List<string>();

                        string typeHint = "";
                        // Outputs never record access or defaults, only the type hint, Reverse,
                        // mapping and Simplify.
                        if (addOutputTypes)
                        {
                            typeHint = TypeHintStrFn(outp);
                        }
                        if (outp.Reverse)
                        {
                            commentParts.Add("Reverse=true");
                        }
                        if (outp.DataMapping != (GH_DataMapping.Flatten | GH_DataMapping.Graft))
                        {
                            if ((outp.DataMapping & GH_DataMapping.Flatten) != 0)
                                commentParts.Add("Flatten=true");
                            if ((outp.DataMapping & GH_DataMapping.Graft) != 0)
                                commentParts.Add("Graft=true");
                        }
                        if (outp.Simplify)
                        {
                            commentParts.Add("Simplify=true");
                        }
                        if (commentParts.Any() || !string.IsNullOrEmpty(typeHint))
                        {
                            string inputLine = $"{commentChar} @GHOutput: {outp.Name} ";
                            if (!string.IsNullOrEmpty(typeHint))
                            {
                                inputLine += $"({typeHint}) ";
                            }
                            if (commentParts.Any())
                            {
                                inputLine += $"[{string.Join("; ", commentParts)}]";
                            }
                            if (!string.IsNullOrEmpty(inputLine))
                            {
                                sb.AppendLine(inputLine);
                                numCommentsCreated++;
                            }
                        }
                    }
                }

                return new Tuple<bool, string>(true, null);
            }
            catch (Exception exc)
            {
                return new Tuple<bool, string>(false, exc.Message);
            }
        }
    }
}
