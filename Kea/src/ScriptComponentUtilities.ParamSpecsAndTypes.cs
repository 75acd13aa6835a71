/*
 * Moves parameter descriptions between live Grasshopper components and text type names, in both
 * directions. GetParamSpecFromExistingComponent reads a component's inputs and outputs into
 * ParamSpec records, naming each type through a caller-supplied function; MapTypeForInput has the
 * matching signature and yields names such as "List<double>". GetTypeHint, NormalizeType and
 * ConvertValue go the other way, turning type names and default-value text into type hints,
 * canonical names and Grasshopper data. PopulateFromTemplateIfNecessary fills the class's shared
 * templateInputs and templateOutputs fields. The remaining helpers describe persistent data as
 * text, look up a parameter by instance Guid, and scan comma-separated lists that contain generics
 * or parentheses.
 */
using System;
using Grasshopper.Kernel;
using Kea.Shared;
using System.Linq;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Parameters;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using System.Drawing;
using System.Runtime.CompilerServices;
using GH_IO.Serialization;
using System.Dynamic;
using Kea.UI;

namespace Kea
{
    static public partial class ScriptComponentUtilities
    {
        /// <summary>
        /// Copies a component's parameters into ParamSpec records and returns (success, error
        /// message, specs), with a null message on success. Inputs come first, in order, and carry
        /// access and persistent data. Outputs follow and omit both, so those ParamSpec members
        /// keep their defaults. Any exception is caught and turned into (false, message, list).
        /// That list holds the specs built before the failure, so callers must check the flag
        /// before trusting it.
        /// </summary>
        private static Tuple<bool, string, List<ParamSpec>>
        GetParamSpecFromExistingComponent(
            IGH_Component scriptComponentObject,
            Func<IGH_Param, string> TypeHintStrFn,
            bool isPython
        )
        {
            var paramSpecs = new List<ParamSpec>();
            try
            {
                var inputParams = scriptComponentObject.Params.Input.ToList();
                var outputParams = scriptComponentObject.Params.Output.ToList();

                if (inputParams != null && inputParams.Any())
                {
                    foreach (var param in inputParams)
                    {
                        // IGH_Param exposes no PersistentData, so it is read through dynamic. If
                        // the runtime type lacks that member, or its value is not a
                        // GH_Structure<IGH_Goo>, this throws. The catch below then reports the
                        // whole call as failed.
                        var paramSpec = new ParamSpec
                        {
                            Name = param.Name,
                            ParamType = TypeHintStrFn(param),
                            ParamAccess = param.Access,
                            Reverse = param.Reverse,
                            Simplify = param.Simplify,
                            Flatten = param.DataMapping.HasFlag(GH_DataMapping.Flatten),
                            Graft = param.DataMapping.HasFlag(GH_DataMapping.Graft),
                            PersistentData = (GH_Structure<IGH_Goo>)((dynamic)param).PersistentData,
                            IsOutput = false
                        };
                        paramSpecs.Add(paramSpec);
                    }
                }

                if (outputParams != null)
                {
                    // An output named "out" is left out, matched through Eq. Every other output
                    // becomes a spec.
                    foreach (var param in outputParams.Where(o => !o.Name.Eq("out")))
                    {
                        var paramSpec = new ParamSpec
                        {
                            Name = param.Name,
                            ParamType = TypeHintStrFn(param),
                            Reverse = param.Reverse,
                            Simplify = param.Simplify,
                            Flatten = param.DataMapping.HasFlag(GH_DataMapping.Flatten),
                            Graft = param.DataMapping.HasFlag(GH_DataMapping.Graft),
                            IsOutput = true
                        };
                        paramSpecs.Add(paramSpec);
                    }
                }

                return Tuple.Create(true, (string)null, paramSpecs);
            }
            catch (Exception e)
            {
                // Returns the partly filled list, not an empty one.
                return Tuple.Create(false, e.Message, paramSpecs);
            }
        }
        /// <summary>
        /// Maps a type name to a Grasshopper type hint. The name is trimmed, lowercased and
        /// stripped of one leading "system.", so "System.Int32" and " int " both give
        /// GH_IntegerHint_CS. Unknown and null names give null.
        /// </summary>
        public static IGH_TypeHint GetTypeHint(string typeString, bool isPython = false)
        {
            var typeStringNormalized = (typeString ?? "").Trim().ToLowerInvariant();
            // Remove "System." prefix if it exists.
            if (typeStringNormalized.StartsWith("system."))
            {
                typeStringNormalized = typeStringNormalized.Substring("system.".Length);
            }

            switch (typeStringNormalized)
            {
                // "float" and "str" give a hint only for Python callers. Otherwise the break skips
                // to the final return null. Plain C# names go through "double" and "string".
                case "float":
                    if (isPython)
                    {
                        // Create an instance of NewFloatHint via reflection.
                        var newFloatHintType = Type.GetType("GhPython.Component.NewFloatHint, GhPython");
                        return (IGH_TypeHint)Activator.CreateInstance(newFloatHintType);
                    }
                    break;
                case "int32":
                case "int":
                    return new GH_IntegerHint_CS();
                case "double":
                    return new GH_DoubleHint_CS();
                case "str":
                    if (isPython)
                    {
                        var newStrHintType = Type.GetType("GhPython.Component.NewStrHint, GhPython");
                        return (IGH_TypeHint)Activator.CreateInstance(newStrHintType);
                    }
                    break;
                case "string":
                    return new GH_StringHint_CS();
                case "boolean":
                case "bool":
                    return new GH_BooleanHint_CS();
                case "datetime":
                    return new GH_DateTimeHint();
                case "color":
                // Because "system." was stripped above, "System.Drawing.Color" arrives here as
                // "drawing.color".
                case "drawing.color":
                    return new GH_ColorHint();
                case "guid":
                    // Python callers get a document-Guid hint built by reflection. All others get
                    // the standard GH_GuidHint.
                    if (isPython)
                    {
                        var ghDocGuidHintType = Type.GetType("GhPython.Component.GhDocGuidHint, GhPython");
                        return (IGH_TypeHint)Activator.CreateInstance(ghDocGuidHintType);
                    }
                    return new GH_GuidHint();
                case "point":
                case "point3d":
                case "rhino.geometry.point3d":
                    return new GH_Point3dHint();
                case "vector":
                case "vector3d":
                case "rhino.geometry.vector3d":
                    return new GH_Vector3dHint();
                case "line":
                case "rhino.geometry.line":
                    return new GH_LineHint();
                case "plane":
                case "rhino.geometry.plane":
                    return new GH_PlaneHint();
                case "circle":
                case "rhino.geometry.circle":
                    return new GH_CircleHint();
                case "curve":
                case "rhino.geometry.curve":
                    return new GH_CurveHint();
                case "surface":
                case "rhino.geometry.surface":
                    return new GH_SurfaceHint();
                case "mesh":
                case "rhino.geometry.mesh":
                    return new GH_MeshHint();
                case "brep":
                case "rhino.geometry.brep":
                    return new GH_BrepHint();
                default:
                    return null;
            }

            // Reached only through the break in the "float" and "str" cases when isPython is
            // false.
            return null;
        }


        /// <summary>
        /// Normalizes a type string from XML or annotations into a more-standardized name.
        /// </summary>
        public static string NormalizeType(string typeString)
        {

            // Null, blank and the literal "No Type Hint" all collapse to "system.object", compared
            // through Eq.
            if (string.IsNullOrWhiteSpace(typeString) || typeString.Eq("No Type Hint"))
                return "system.object";

            // Only the listed spellings are matched, so "System.Int32" gives "int" but
            // "System.Single" is returned as is. "float", "str" and "drawing.color" are not mapped
            // either. Value types come back PascalCase ("Point3d", "Guid") and primitives
            // lowercase. The default case returns the original text, untrimmed and with its
            // original casing.
            switch (typeString.Trim().ToLowerInvariant())
            {
                case "system.int32":
                case "int32":
                    return "int";

                case "system.double":
                case "double":
                    return "double";

                case "system.string":
                case "string":
                    return "string";

                case "system.boolean":
                case "boolean":
                case "bool":
                    return "bool";

                case "system.datetime":
                case "datetime":
                    return "DateTime";

                case "color":
                case "system.drawing.color":
                    return "Color";

                case "guid":
                case "system.guid":
                    return "Guid";

                case "point":
                case "point3d":
                case "rhino.geometry.point3d":
                    return "Point3d";

                case "vector":
                case "vector3d":
                case "rhino.geometry.vector3d":
                    return "Vector3d";

                case "line":
                case "rhino.geometry.line":
                    return "Line";

                case "plane":
                case "rhino.geometry.plane":
                    return "Plane";

                case "circle":
                case "rhino.geometry.circle":
                    return "Circle";

                case "curve":
                case "rhino.geometry.curve":
                    return "Curve";

                case "surface":
                case "rhino.geometry.surface":
                    return "Surface";

                case "mesh":
                case "rhino.geometry.mesh":
                    return "Mesh";

                case "brep":
                case "rhino.geometry.brep":
                    return "Brep";

                default:
                    return typeString;
            }
        }

        /// <summary>
        /// Populates templateInputs and templateOutputs from the template
        /// if they are not already populated.
        /// Returns true if nothing was needed OR if populating succeeded.
        /// Returns false if populating failed.
        /// </summary>
        private static bool PopulateFromTemplateIfNecessary(ILogger logger)
        {
            // Quick check if both are already populated.
            if (!(templateInputs != null && templateInputs.Any()
                  && templateOutputs != null && templateOutputs.Any()))
            {
                // Attempt to populate from the template.
                var (success, message) = PopulateFromTemplate(logger);
                // This branch runs when either list is null or empty, so a template with no
                // outputs is populated again on every call. PopulateFromTemplate's message is
                // dropped here; the caller only sees false.
                if (!success)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Turns a default-value text into Grasshopper data for the given type name. Numbers are
        /// parsed with the invariant culture, so "1.5" reads the same on every machine. Any value
        /// that fails to parse, and any unknown type, falls through to a
        /// GH_ObjectWrapper holding the trimmed text. A null value or type name throws.
        /// </summary>
        private static IGH_Goo ConvertValue(string valueStr, string typeString)
        {
            // Trimming happens before the null check on typeString, so a null value throws here
            // and a null type name throws on the next line.
            valueStr = valueStr.Trim();
            var lower = typeString.ToLowerInvariant();

            // Numeric
            if (lower.Equals("system.double", StringComparison.InvariantCultureIgnoreCase)
                || lower.Equals("double", StringComparison.InvariantCultureIgnoreCase)
                || lower.Equals("float", StringComparison.InvariantCultureIgnoreCase)
                || lower.Equals("system.single", StringComparison.InvariantCultureIgnoreCase))
            {
                // The invariant culture means "1.5" parses as 1.5 everywhere. "1,5" fails and
                // falls through to an object wrapper holding "1,5". NumberStyles.Float also
                // accepts exponents such as "2e3".
                if (double.TryParse(valueStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dVal))
                    return new GH_Number(dVal);
            }
            else if (lower.Equals("system.int32", StringComparison.InvariantCultureIgnoreCase)
                     || lower.Equals("int", StringComparison.InvariantCultureIgnoreCase))
            {
                // int.TryParse uses the current culture and integer style, so "3" gives 3. "3.0"
                // and anything beyond the int range fail and end as an object wrapper.
                if (int.TryParse(valueStr, out var iVal))
                    return new GH_Integer(iVal);
            }
            // String
            else if (lower.Eq("system.string") || lower.Eq("string") || lower.Eq("str"))
            {
                // String types always succeed and keep the trimmed text.
                return new GH_String(valueStr);
            }
            // Bool
            else if (lower.Eq("system.boolean") || lower.Eq("bool"))
            {
                // bool.TryParse accepts "true" or "False" in any case but not "1" or "yes". Those
                // become object wrappers.
                if (bool.TryParse(valueStr, out var bVal))
                    return new GH_Boolean(bVal);
            }
            // system.Color
            else if (lower.Eq("system.drawing.color") || lower.Eq("color"))
            {
                // Attempt color from hex, fallback to name
                try
                {
                    // ColorTranslator.FromHtml reads "#RRGGBB" hex and known color names. When it
                    // throws, Color.FromName is tried instead; it does not throw, so every color
                    // type returns a GH_Colour.
                    var c = System.Drawing.ColorTranslator.FromHtml(valueStr);
                    return new GH_Colour(c);
                }
                catch
                {
                    var c = System.Drawing.Color.FromName(valueStr);
                    return new GH_Colour(c);
                }
            }
            // system.Guid
            else if (lower.Eq("system.guid") || lower.Eq("guid"))
            {
                // Text that is not a Guid falls through to the object wrapper.
                if (System.Guid.TryParse(valueStr, out var gVal))
                    return new GH_Guid(gVal);
            }
            //python special cases for default
            else if (lower.Eq("python.float"))
            {
                // "python."-prefixed names are parsed exactly like their plain counterparts above.
                if (double.TryParse(valueStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dVal))
                    return new GH_Number(dVal);
            }
            else if (lower.Eq("python.int"))
            {
                if (int.TryParse(valueStr, out var iVal))
                    return new GH_Integer(iVal);
            }
            else if (lower.Eq("python.str"))
            {
                return new GH_String(valueStr);
            }
            else if (lower.Eq("python.bool"))
            {
                if (bool.TryParse(valueStr, out var bVal))
                    return new GH_Boolean(bVal);
            }
            // Otherwise, treat as object
            return new GH_ObjectWrapper(valueStr);
        }

        /// <summary>
        /// Maps param.TypeHint / param.Access into a type string,
        /// e.g. "DataTree<double>", "List<string>", "bool", etc.
        /// </summary>
        private static string MapTypeForInput(IGH_Param param)
        {
            // Prepare the base type name
            var typeName = ((string)(((dynamic)param)?.TypeHint?.TypeName ?? "object")).Trim().ToLowerInvariant();
            // Stripping "system." lets "System.Int32" and "int32" share the same case below.
            if (typeName.StartsWith("system."))
            {
                typeName = typeName.Substring("system.".Length);
            }

            // We'll convert to PascalCase or standard name
            string baseTypeName = "object";

            // The text is folded to a base name. "float" widens to "double", and names not listed,
            // including the bare "point" and "vector" that GetTypeHint accepts, become "object". A
            // missing TypeHint also yields "object" through the null-conditional. A param type
            // with no TypeHint member at all makes the dynamic lookup throw.
            switch (typeName)
            {
                case "int32":
                case "int":
                    baseTypeName = "int";
                    break;
                case "float":
                case "double":
                    baseTypeName = "double";
                    break;
                case "str":
                case "string":
                    baseTypeName = "string";
                    break;
                case "boolean":
                case "bool":
                    baseTypeName = "bool";
                    break;
                case "datetime":
                    baseTypeName = "DateTime";
                    break;
                case "color":
                case "drawing.color":
                    baseTypeName = "Color";
                    break;
                case "guid":
                    baseTypeName = "Guid";
                    break;
                case "point3d":
                case "rhino.geometry.point3d":
                    baseTypeName = "Point3d";
                    break;
                case "vector3d":
                case "rhino.geometry.vector3d":
                    baseTypeName = "Vector3d";
                    break;
                case "line":
                case "rhino.geometry.line":
                    baseTypeName = "Line";
                    break;
                case "plane":
                case "rhino.geometry.plane":
                    baseTypeName = "Plane";
                    break;
                case "circle":
                case "rhino.geometry.circle":
                    baseTypeName = "Circle";
                    break;
                case "curve":
                case "rhino.geometry.curve":
                    baseTypeName = "Curve";
                    break;
                case "surface":
                case "rhino.geometry.surface":
                    baseTypeName = "Surface";
                    break;
                case "mesh":
                case "rhino.geometry.mesh":
                    baseTypeName = "Mesh";
                    break;
                case "brep":case "rhino.geometry.brep":
                    baseTypeName = "Brep";
                    break;
                default:
                    baseTypeName = "object";
                    break;
            }

            // Then wrap based on param.Access
            if (param.Access == GH_ParamAccess.tree)
            {
                // Access wraps the base name, so a tree-access double param gives
                // "DataTree<double>". List access gives "List<double>" and item access just
                // "double".
                return $"DataTree<{baseTypeName}>";
            }
            else if (param.Access == GH_ParamAccess.list)
            {
                return $"List<{baseTypeName}>";
            }
            else
            {
                return baseTypeName;
            }
        }

        /// <summary>
        /// Fetches param.PersistentData and converts it into a relevant string for default input.
        /// E.g., "<none>", or the actual value from the persistent data.
        /// </summary>
        private static string GetDefaultString(IGH_Param param, GH_ParamAccess access)
        {
            if (((dynamic)param).PersistentData == null)
                return "<none>";

            var structure = (GH_Structure<IGH_Goo>)((dynamic)param).PersistentData;
            if (structure.IsEmpty)
                return "<none>";

            // Each branch becomes "Branch" + path + ":[a,b]", and branches are joined with "|",
            // e.g. "Branch{0}:[1,2]|Branch{1}:[3]". Invalid items and items with empty text are
            // skipped, and a branch left with none is omitted.
            if (access == GH_ParamAccess.tree)
            {
                // Multiple branches
                var branchValues = new List<string>();
                foreach (var path in structure.Paths)
                {
                    var branch = structure.get_Branch(path);
                    var branchItems = new List<string>();

                    foreach (var item in branch)
                    {
                        if (item is IGH_Goo goo && goo.IsValid)
                        {
                            string val = goo.ToString();
                            if (!string.IsNullOrEmpty(val))
                                branchItems.Add(val);
                        }
                    }

                    if (branchItems.Any())
                    {
                        branchValues.Add(
                            $"Branch{path}:[" + string.Join(",", branchItems) + "]"
                        );
                    }
                }

                if (!branchValues.Any())
                    return string.Empty;

                return string.Join("|", branchValues);
            }
            else if (access == GH_ParamAccess.list)
            {
                // All values in one list
                var listItems = new List<string>();
                // Items are gathered across all branches into one bracketed list, e.g. "[1,2,3]".
                // Branch structure is lost.
                foreach (var item in structure)
                {
                    if (item is IGH_Goo goo && goo.IsValid)
                    {
                        string val = goo.ToString();
                        if (!string.IsNullOrEmpty(val))
                            listItems.Add(val);
                    }
                }

                // Same rule as for trees: an all-skipped list gives an empty string.
                if (!listItems.Any())
                    return string.Empty;

                return "[" + string.Join(",", listItems) + "]";
            }
            else
            {
                // Single item
                var first = structure.FirstOrDefault();
                if (first is IGH_Goo goo && goo.IsValid)
                {
                    return goo.ToString();
                }
                return "<none>";
            }
        }

        /// <summary>
        /// Attempts to find an IGH_Param by its Guid in the given Grasshopper document.
        /// First searches top-level loose parameters, then scans each GH_Component's
        /// Input and Output parameter lists.
        /// </summary>
        private static IGH_Param FindParameterByGuid(Guid guid, GH_Document doc)
        {
            // 1. Check loose parameters
            var param = doc.Objects
                           .OfType<IGH_Param>()
                           .FirstOrDefault(p =>
                               p.InstanceGuid == guid);
            // Loose parameters sitting directly on the canvas are checked first. The first Guid
            // match wins.
            if (param != null)
                return param;

            // 2. Check each component’s Inputs and Outputs
            foreach (var component in doc.Objects.OfType<GH_Component>())
            {
                // Concatenate Input + Output, then find
                param = component.Params.Input
                         .Concat(component.Params.Output)
                         .FirstOrDefault(p =>
                             p.InstanceGuid == guid);
                // Inputs are searched before outputs, component by component. Only objects
                // deriving from GH_Component are scanned here.
                if (param != null)
                    return param;
            }

            // Nothing found
            return null;
        }


        /// <summary>
        /// Returns the index of the matching closing parenthesis for the parenthesis at startIndex.
        /// </summary>
        /// <param name="s">Input string containing the nested parentheses.</param>
        /// <param name="startIndex">
        /// Index of the opening parenthesis (i.e. s[startIndex] should be '(').
        /// </param>
        /// <returns>The index of the matching closing parenthesis, or -1 if no match is found.</returns>
        private static int FindMatchingParenthesis(string s, int startIndex)
        {
            // The precondition is checked up front, so a bad index throws ArgumentException rather
            // than returning -1.
            if (startIndex < 0 || startIndex >= s.Length || s[startIndex] != '(')
            {
                throw new ArgumentException("startIndex must point to an opening parenthesis '('.");
            }

            // The opening parenthesis itself raises count to 1, and the match is the ')' that
            // brings it back to 0. For "f(a(b))" with startIndex 1, count goes 1, 2, 1, 0, and
            // index 6 is returned. Every '(' and ')' counts, including any inside quoted text.
            int count = 0;
            for (int i = startIndex; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '(')
                {
                    count++;
                }
                else if (c == ')')
                {
                    count--;
                    // When count returns to zero, we've found the matching close.
                    if (count == 0)
                    {
                        return i;
                    }
                }
            }
            // An unbalanced string, such as "f(a(b)" from index 1, ends the scan with count above
            // zero.
            return -1; // No matching closing parenthesis found.
        }

        /// <summary>
        /// Splits the parameter list by commas, but only at the top level (not inside nested generics or parentheses).
        /// </summary>
        private static List<string> SplitParameters(string paramList)
        {
            // Angle and parenthesis depths are tracked separately. A comma splits only when both
            // are zero.
            var result = new List<string>();
            int parenCount = 0;
            int angleCount = 0;
            int startIndex = 0;

            // Example: "List<int> a, Func<int,int> f, int c" gives "List<int> a", "Func<int,int>
            // f" and "int c". The commas inside the angle brackets are kept.
            for (int i = 0; i < paramList.Length; i++)
            {
                char c = paramList[i];
                if (c == '<') angleCount++;
                else if (c == '>') angleCount--;
                else if (c == '(') parenCount++;
                else if (c == ')') parenCount--;

                // Only split on a comma if not inside nested generics or parentheses.
                if (c == ',' && angleCount == 0 && parenCount == 0)
                {
                    // Each piece is trimmed. Two adjacent commas still produce an empty entry.
                    result.Add(paramList.Substring(startIndex, i - startIndex).Trim());
                    startIndex = i + 1;
                }
            }
            // Add the final parameter.
            if (startIndex < paramList.Length)
            {
                // A trailing comma adds no empty last entry, and an empty input returns an empty
                // list.
                result.Add(paramList.Substring(startIndex).Trim());
            }
            return result;
        }
    }
}
