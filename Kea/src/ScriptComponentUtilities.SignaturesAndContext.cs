/*
 * Reads Grasshopper script components (C# and Python, in their Rhino 7 and Rhino 8 forms) into
 * parameter specs and a ScriptContext. ExtractSignatureParamSpecs parses a RunScript signature
 * into ParamSpec entries, which MergeSignatureAndCommentSpecs and MergeSpecs then overlay with
 * settings taken from comment headers or saved specs, matching by name. BuildContext builds a
 * ScriptContext from a live component's parameters, code and description, then hands it to
 * UpdateContext, which refreshes the last-read code, inputs and outputs and can be called again to
 * resync. Code and description extraction branch on Rhino version and content format and delegate
 * to version-specific helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Kea.Shared;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace Kea
{
    public static partial class ScriptComponentUtilities
    {
        /// <summary>
        /// Marker in the Rhino 8 tooltip that separates the user's description from the connection
        /// information after it; ExtractDescription keeps only the text before its first
        /// occurrence.
        /// </summary>
        public static string ConnectionStringSubstring = "DefinitionLibrary connection string:";
        
        /// <summary>
        /// Static and mutable, so a change made by any caller is seen process-wide.
        /// </summary>
        public static bool UpdatingScriptComponents = false;

        public static int cSharpDefaultIndent = 4;

        /// <summary>
        /// Full type names of the script component kinds, one per language and Rhino version: C#
        /// for Rhino 7 and 8, GhPython for Rhino 7, and IronPython 2 and Python 3 for Rhino 8.
        /// </summary>
        public static string csR7CompName = "ScriptComponents.Component_CSNET_Script";

        public static string csR8CompName = "RhinoCodePluginGH.Components.CSharpComponent";

        public static string pyCompName = "GhPython.Component.ZuiPythonComponent";

        public static string py2CompName = "RhinoCodePluginGH.Components.IronPython2Component";

        public static string py3CompName = "RhinoCodePluginGH.Components.Python3Component";

        /// <summary>
        /// Each entry is a complete using directive, semicolon included, so entries can be matched
        /// or written out line by line.
        /// </summary>
        public static List<string> standardUsings = new List<string>()
            {
                "using System;",
                "using System.Collections;",
                "using System.Collections.Generic;",
                "using Rhino;",
                "using Rhino.Geometry;",
                "using Grasshopper;",
                "using Grasshopper.Kernel;",
                "using Grasshopper.Kernel.Data;",
                "using Grasshopper.Kernel.Types;"
            };



        /// <summary>
        /// Extracts parameter specs directly from the method signature.
        /// For C# (non-python): finds the RunScript method and splits the parameters.
        /// For Python: uses a regex to extract the signature from a Python RunScript method.
        /// </summary>
        private static List<ParamSpec> ExtractSignatureParamSpecs(string code, bool isPython = false)
        {
            
            // Both branches return this list, empty rather than null when no signature is found.
            var specs = new List<ParamSpec>();
            if (!isPython)
            {
                // Find the substring containing the method signature.
                int startIdx = code.IndexOf("RunScript(");
                // Only the first occurrence of "RunScript(" is used; code without it yields no
                // specs.
                if (startIdx < 0)
                    return specs;
                // Because the search starts at the match of "RunScript(", this lands on that same
                // opening parenthesis.
                int parenIdx = code.IndexOf('(', startIdx);
                if (parenIdx < 0)
                    return specs;
                
                // Find the matching parenthesis.
                int endIdx = FindMatchingParenthesis(code, parenIdx);
                // A negative index means no closing parenthesis was matched, as in a signature
                // that is still being typed.
                if (endIdx < 0)
                    return specs;
                
                // Takes the text strictly between the parentheses, e.g. "int x, ref object A" from
                // "RunScript(int x, ref object A)".
                string paramString = code.Substring(parenIdx + 1, endIdx - parenIdx - 1);
                
                // Split the parameters (taking generics into account).
                var parameters = SplitParameters(paramString);
                foreach (string param in parameters)
                {
                    // Expected format: "[optional ref/out] Type Name"
                    string[] tokens = param.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Tokens are split on spaces only, so the type must be a single token for the
                    // name to land in the next slot.
                    bool isOutput = false;
                    int index = 0;
                    if (tokens.Length >= 2)
                    {
                        // Both ref and out mark an output; a lone token is never treated as a
                        // modifier because of the length check.
                        if (tokens[0] == "ref" || tokens[0] == "out")
                        {
                            isOutput = true;
                            index = 1;
                        }
                    }
                    // Entries with fewer than two tokens after any modifier, such as a bare "x",
                    // are dropped; tokens after the name are ignored.
                    if (tokens.Length >= index + 2)
                    {
                        string typeToken = tokens[index];
                        string paramName = tokens[index + 1];
                        // Default ParamAccess based on wrapper.
                        GH_ParamAccess? access = GH_ParamAccess.item;
                        string actualType = typeToken;
                        // Only the outer wrapper is stripped: "DataTree<Curve>" gives type "Curve"
                        // with tree access, and "List<List<int>>" gives "List<int>" with list
                        // access.
                        if (typeToken.StartsWith("DataTree<") && typeToken.EndsWith(">"))
                        {
                            actualType = typeToken.Substring("DataTree<".Length, typeToken.Length - "DataTree<".Length - 1);
                            access = GH_ParamAccess.tree;
                        }
                        else if (typeToken.StartsWith("List<") && typeToken.EndsWith(">"))
                        {
                            actualType = typeToken.Substring("List<".Length, typeToken.Length - "List<".Length - 1);
                            access = GH_ParamAccess.list;
                        }
                        // The flags and PersistentData start empty here; the merge methods later
                        // copy in saved or commented values.
                        var spec = new ParamSpec
                        {
                            Name = paramName,
                            ParamType = actualType,
                            ParamAccess = access,
                            Reverse = false,
                            Simplify = false,
                            Flatten = false,
                            Graft = false,
                            PersistentData = null,
                            IsOutput = isOutput
                        };
                        specs.Add(spec);
                    }
                }
            }
            else // python
            {
                // For Python, use a similar regex as before.
                string dataTree = "Grasshopper.DataTree";
                string list = "System.Collections.Generic.List";
                // Singleline lets the lazy group span line breaks; the leading "self" is required
                // and excluded, so "def RunScript(self, x: int, y):" captures "x: int, y".
                var regex = new Regex(@"def\s+RunScript\s*\(\s*self\s*,\s*(.*?)\)\s*:", RegexOptions.Singleline);
                var match = regex.Match(code);
                if (match.Success)
                {
                    string paramList = match.Groups[1].Value;
                    var parameters = SplitParameters(paramList);
                    foreach (string param in parameters)
                    {
                        // An unannotated parameter keeps its whole text as the name, System.Object
                        // as its type and item access.
                        string paramName = param;
                        string actualType = "System.Object"; 
                        GH_ParamAccess? access = GH_ParamAccess.item;
                        if (param.Contains(":"))
                        {
                            // Splits at the first colon only; "t: Grasshopper.DataTree[int]" gives
                            // name "t", and stripping the prefix plus the brackets leaves type
                            // "int" with tree access.
                            var parts = param.Split(new char[] { ':' }, 2);
                            paramName = parts[0].Trim();
                            string typeExpr = parts[1].Trim();
                            actualType = typeExpr;
                            if (typeExpr.StartsWith(dataTree + "[") && typeExpr.EndsWith("]"))
                            {
                                actualType = typeExpr.Substring(dataTree.Length + 1, typeExpr.Length - dataTree.Length - 2);
                                access = GH_ParamAccess.tree;
                            }
                            else if (typeExpr.StartsWith(list + "[") && typeExpr.EndsWith("]"))
                            {
                                actualType = typeExpr.Substring(list.Length + 1, typeExpr.Length - list.Length - 2);
                                access = GH_ParamAccess.list;
                            }
                        }
                        // Python signatures carry no ref/out, so every spec from this branch is an
                        // input.
                        var spec = new ParamSpec
                        {
                            Name = paramName,
                            ParamType = actualType,
                            ParamAccess = access,
                            Reverse = false,
                            Simplify = false,
                            Flatten = false,
                            Graft = false,
                            PersistentData = null,
                            IsOutput = false
                        };
                        specs.Add(spec);
                    }
                }
            }
            return specs;
        }


        /// <summary>
        /// Keeps signature order, lets the comment override the matched signature spec (mutated in
        /// place), and appends unmatched comment specs at the end. For signature [a, b] and comment
        /// [b, c] the result is [a, b with comment metadata, c]. Names match case-sensitively.
        /// </summary>
        private static List<ParamSpec> MergeSignatureAndCommentSpecs(
            List<ParamSpec> signatureSpecs, List<ParamSpec> commentSpecs)
        {
            // Removal happens on this shallow copy, so lookups over commentSpecs stay intact while
            // the leftovers are tracked; with duplicate signature names, both match the same first
            // comment spec.
            var commentSpecsCopy = commentSpecs.ToList();
            var mergedSpecs = new List<ParamSpec>();

            foreach (var sig in signatureSpecs)
            {
                var commentSpec = commentSpecs.FirstOrDefault(c => c.Name == sig.Name);
                if (commentSpec != null)
                {
                    // Merge in all metadata from the comment, including runtime info.
                    if (commentSpec.ParamAccess.HasValue)
                        sig.ParamAccess = commentSpec.ParamAccess;
                    if (!string.IsNullOrEmpty(commentSpec.ParamType))
                        sig.ParamType = commentSpec.ParamType;

                    sig.Reverse = commentSpec.Reverse;
                    sig.Simplify = commentSpec.Simplify;
                    sig.Flatten = commentSpec.Flatten;
                    sig.Graft = commentSpec.Graft;
                    sig.PersistentData = commentSpec.PersistentData;
                    commentSpecsCopy.Remove(commentSpec);
                }

                mergedSpecs.Add(sig);
            }

            // Append any extra comment specs not in the signature.
            if (commentSpecsCopy != null && commentSpecsCopy.Any())
            {
                mergedSpecs.AddRange(commentSpecsCopy);
            }
            return mergedSpecs;
        }



        /// <summary>
        /// Merges new parameter specifications (from the method signature)
        /// with existing (bespoke) ones by updating item-specific properties (reverse, simplify, flatten, graft)
        /// and also updating persistent data if applicable.
        /// If the new spec is an Output, then its PersistentData is left unchanged.
        /// </summary>
        /// <param name="newSpecs">Specs derived from the method signature.</param>
        /// <param name="existingSpecs">Saved specs in JSON header (manual settings).</param>
        /// <returns>Merged collection of ParamSpec objects.</returns>
        private static List<ParamSpec> MergeSpecs(List<ParamSpec> newSpecs, List<ParamSpec> existingSpecs)
        {
            // Unlike MergeSignatureAndCommentSpecs, saved specs whose names are absent from
            // newSpecs are dropped, so removing a parameter from the signature discards its
            // settings. The newSpecs objects are mutated and returned in their original order; a
            // null existingSpecs leaves them unchanged.
            var mergedSpecs = new List<ParamSpec>();

            foreach (var ns in newSpecs)
            {
                var existing = existingSpecs != null
                    ? existingSpecs.FirstOrDefault(e => e.Name == ns.Name)
                    : null;

                if (existing != null)
                {
                    ns.Reverse = existing.Reverse;
                    ns.Simplify = existing.Simplify;
                    ns.Flatten = existing.Flatten;
                    ns.Graft = existing.Graft;
                    // Only merge persistent data if this is not an output parameter.
                    if (!ns.IsOutput)
                    {
                        // Outputs keep whatever PersistentData the new spec already had.
                        ns.PersistentData = existing.PersistentData;
                    }
                }
                mergedSpecs.Add(ns);
            }

            return mergedSpecs;
        }


        /// <summary>
        /// Routes by component version and language; every Rhino 8 component takes the same path
        /// regardless of language. The helpers' return values are ignored, so the result is
        /// whatever they wrote to the out parameter, or null.
        /// </summary>
        public static string ExtractCode(IGH_Component component, bool isPython, bool isRhino8)
        {
            string code = null;
            if (!isRhino8 & isPython)
                ExtractPythonCode_r7(component, out code);
            else if (!isRhino8 && !isPython)
                ExtractCSharpCode_r7(component, out code, out _, out _);
            else if (isRhino8)
                ExtractCode_r8(component, out code);
            return code;
        }

        private static string RawGhPythonSourceCode(IGH_Component component, ContentFormat cf)
        {
            // A null component counts as Rhino 8, so only a Rhino 7 component with IronPython content
            // yields code here.
            var r8 = component?.IsRhino8() ?? true;
            if (cf == ContentFormat.IronPython && !r8 && component != null)
            {
                var success = ExtractPythonCode_r7(component, out string ironPythonCode);
                // The code is returned only when the helper's result exists and its first item
                // reports success.
                if (success != null && success.Item1) return ironPythonCode;
            }
            return null;
        }


        /// <summary>
        /// Rhino 7 IronPython descriptions come from the leading markdown of the script, Rhino 7 C#
        /// ones from the component's TooltipDesc through dynamic binding, and Rhino 8 ones from the
        /// tooltip storage string. A description equal to the stock default for that version and
        /// format is reported as null, as is any combination not checked at the end.
        /// </summary>
        public static string ExtractDescription(IGH_Component component, ContentFormat cf, bool isRhino8)
        {
            string description = null;

            if (!isRhino8)
            {
                if (cf == ContentFormat.IronPython)
                {
                    var code = RawGhPythonSourceCode(component, cf);
                    description = code == null ? null : PythonHeaderUtils.ReadInitialMarkdown(code);
                }
                else if (cf == ContentFormat.CSharp)
                {
                    // Resolved at run time; a component without a TooltipDesc member makes the
                    // runtime binder throw.
                    description = ((dynamic)component).TooltipDesc;
                }
            }
            else
            {
                var storageString = component.ScriptStorageString();
                if (string.IsNullOrEmpty(storageString)) return null;
                {
                    // Important: we need to separate out the hidden stuff at the beginning of this tooltip string
                    var connectionInfoBegins = storageString.IndexOf(ConnectionStringSubstring);
                    if (connectionInfoBegins < 0)
                        description = storageString;
                    else
                    {
                        // Trimming uses the characters of Environment.NewLine, so only leading and
                        // trailing line breaks go: "My tool\r\n\r\nDefinitionLibrary connection
                        // string:..." becomes "My tool".
                        description = storageString.Substring(0, connectionInfoBegins).Trim(Environment.NewLine.ToCharArray());
                    }
                }
            }
            // Each check pairs a version and format with its stock text, so an untouched default
            // tooltip is reported as having no description.
            if (!isRhino8 && cf == ContentFormat.CSharp && !description.Eq(CanvasContext.DefaultRhino7CSharpDescription))
                return description;
            if (!isRhino8 && cf == ContentFormat.IronPython && !description.Eq(CanvasContext.DefaultRhino7PythonDescription))
                return description;
            if (isRhino8 && cf == ContentFormat.CSharp && !description.Eq(CanvasContext.DefaultRhino8CSharpDescription))
                return description;
            if (isRhino8 && cf == ContentFormat.IronPython && !description.Eq(CanvasContext.DefaultRhino8IronPythonDescription))
                return description;
            if (isRhino8 && cf == ContentFormat.Python3 && !description.Eq(CanvasContext.DefaultRhino8Python3Tooltip))
                return description;
            return null;
        }



        /// <summary>
        /// Get the serializable string choice representation of the tooltip stored in the Rhino8Py or Rhino8CS components
        /// use this to obtain the definition library connection string as well as any user-set description for the tooltip.
        /// </summary>
        /// <param name="component"></param>
        /// <returns></returns>
        public static string ScriptStorageString(this GH_Component component)
        {
            // An unrecognised content format yields null before any version check.
            var cf = component.GetContentFormat();
            if (cf == ContentFormat.Unknown) return null;

            var isRhino8 = component.IsRhino8();

            if (!isRhino8)
            {
                // See PythonHeaderUtils.cs; we will do this elsewhere. We must ALWAYS marshal state in the python code itself
                if (cf == ContentFormat.IronPython) return "";
                if (cf == ContentFormat.CSharp) return component?.Description;
            }
            else if (isRhino8) return ((dynamic)component)?.Tooltip;
            return null;
        }



        /// <summary>
        /// Returns null, after logging, for a null component; otherwise a context is returned even
        /// when the following UpdateContext reports failure.
        /// </summary>
        public static ScriptContext BuildContext(IGH_Component component, ILogger logger)
        {
            if (component == null) { logger?.Log("component is null inside BuildContext"); return null; }

            var t = component.GetType();
            var updatedLib = Helper.NewRhinoCodePluginFunctionality;
            // The language is read from the type name suffix.
            var isPython = t.Name.EndsWith("IronPython2Component") || t.Name.EndsWith("Python3Component") || t.Name.EndsWith("ZuiPythonComponent");
            var isRhino8 = component.IsRhino8();
            var language = ScriptContext.ToLanguage(isPython, isRhino8);
            // Type hints come from the version-specific helper chosen by the component's version,
            // not the host's.
            Func<IGH_Param, string> TypeStr = (p) => isRhino8 ? TypeStr_r8(p, isPython, updatedLib) : TypeStr_r7(p, isPython);
            // Get inputs:
            List<ScriptInput> ci = null;
            List<ScriptOutput> co = null;
            // Input and output lists stay null, not empty, when the component has no such
            // parameters.
            if (component.Params.Input != null && component.Params.Input.Any())
            {
                ci = new List<ScriptInput>();
                foreach (var param in component.Params.Input)
                {
                    ci.Add(new ScriptInput()
                    {
                        Name = param.Name,
                        TypeHint = TypeStr(param),
                        ParamAccessStr = param.Access.ToString()
                    });
                }
            }
            if (component.Params.Output != null && component.Params.Output.Any())
            {
                // Outputs named "out" are excluded from the context.
                var validOutputs = component.Params.Output.Where(o => !o.Name.Eq("out"));
                if (validOutputs != null && validOutputs.Any())
                {
                    co = new List<ScriptOutput>();
                    foreach (var param in validOutputs)
                    {
                        co.Add(new ScriptOutput()
                        {
                            Name = param.Name,
                            TypeHint = TypeStr(param),
                            Hint = param.Description
                        });
                    }
                }
            }
            // Reflects the running Rhino application, which can differ from isRhino8, the
            // component's own version.
            var appIsRhino8 = Rhino.RhinoApp.Version.Major >= 8;

            var cf = component.GetContentFormat();

            var code = ExtractCode(component, isPython, isRhino8);

            var desc = ExtractDescription(component, cf, isRhino8);

            var ret = new ScriptContext(cf, language, appIsRhino8, code, desc, ci, co);
            // Re-reads code and parameters into the last-read properties, this time also carrying
            // input descriptions as hints.
            UpdateContext(ret, component, logger);
            return ret;
        }



        /// <summary>
        /// Updates the tags in the context to be synchronized with any changes in the component in Grasshopper
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static bool UpdateContext(ScriptContext c, IGH_Component component, ILogger logger)
        {
            try
            {
                // Format, language and version come from InfoFromScriptComponent here, not from
                // the type-name test BuildContext uses.
                if (component == null || !InfoFromScriptComponent(component, out var cf,
                 out var isPython, out var isRhino8, out _, out _))
                { logger?.Log("component is null or InfoFromScriptComponent return false inside UpdateContext"); return false; }

                // Get the code:
                c.Cf = cf;
                c.Language = ScriptContext.ToLanguage(isPython, isRhino8);
                var updatedLib = Helper.NewRhinoCodePluginFunctionality;
                Func<IGH_Param, string> TypeStr = (p) => isRhino8 ? TypeStr_r8(p, isPython, updatedLib) : TypeStr_r7(p, isPython);

                var code = ExtractCode(component, isPython, isRhino8);
                // Empty extracted code keeps the previously read code instead of clearing it.
                if (!string.IsNullOrEmpty(code))
                {
                    c.LastReadCode = code;
                }
                // Get inputs:
                if (component.Params != null)
                {
                    // A component that now has no inputs leaves LastReadInputs holding its old
                    // value.
                    if (component.Params.Input != null && component.Params.Input.Any())
                    {
                        var ci = new List<ScriptInput>();
                        foreach (var param in component.Params.Input)
                        {
                            var input = new ScriptInput()
                            {
                                Name = param.Name,
                                TypeHint = TypeStr(param),
                                Hint = param.Description,
                                ParamAccessStr = param.Access.ToString()
                            };
                            ci.Add(input);
                        }
                        c.LastReadInputs = ci;
                    }
                    // Any output-side read replaces LastReadOutputs, so a component whose only
                    // output is "out" ends up with an empty list; outputs here carry no hint text.
                    if (component.Params.Output != null && component.Params.Output.Any())
                    {
                        var co = new List<ScriptOutput>();
                        var validOutputs = component.Params.Output?.Where(o => !o.Name.Eq("out"));
                        if (validOutputs != null && validOutputs.Any())
                        {
                            foreach (var param in validOutputs)
                            {
                                var output = new ScriptOutput()
                                {
                                    Name = param.Name,
                                    TypeHint = TypeStr(param)
                                };
                                co.Add(output);
                            }
                        }
                        c.LastReadOutputs = co;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception during the refresh is logged and reported as false, which can
                // leave the context partly updated.
                logger?.Log("UpdateContext error", e);
                return false;
            }
        }

    }



}
