/*
 * Grasshopper helper extensions that load a plugin assembly from the Grasshopper Components
 * folder, clone canvas objects through a binary GH_Archive round trip, classify scripting
 * components by type name and read their script text, convert screen points to canvas coordinates,
 * parse access strings, and race a task against a cancellation token. Both cloning methods do
 * their work through Helper.RunOnUiThread while holding Helper.archiveLock, so two clones never
 * use archives at the same time. GetContentFormat and IsRhino8 feed ScriptStorageString, which
 * uses their results to choose where a component's script text is read from. CanvasContext holds
 * default nicknames, descriptions and a spacing step as shared statics.
 */
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_IO.Serialization;
using Kea.Shared;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;

namespace Kea
{
    /// <summary>
    /// Every member is public static and not readonly, so any code can reassign these defaults for
    /// the whole process.
    /// </summary>
    public class CanvasContext
    {
        public static string DefaultClusterName = "Cluster";
        public static string DefaultHopsNickName = "Hops";
        public static string DefaultGroupNickName = "Group";
        public static string DefaultCSharpNickName = "C#";
        public static string DefaultRhino7PythonNickName = "Python";
        public static string DefaultRhino8IronPythonNickName = "IPy2";
        public static string DefaultRhino8Python3NickName = "Py3";

        public static string DefaultGroupDescription = "A group of Grasshopper objects";
        public static string DefaultClusterDescription = "Contains a cluster of Grasshopper components";
        public static string DefaultDocumentDescription = "";
        public static string DefaultRhino7CSharpDescription = "A C#.NET scriptable component";
        /// <summary>
        /// The text spans several lines with CRLF breaks and four-space indents, so any exact
        /// comparison against it must match that whitespace.
        /// </summary>
        public static string DefaultRhino7PythonDescription = "Provides a scripting component.\r\n    Inputs:\r\n        x: The x script variable\r\n        y: The y script variable\r\n    Output:\r\n        a: The a output variable";
        public static string DefaultRhino8CSharpDescription = "C# scripting component";
        public static string DefaultRhino8IronPythonDescription = "IronPython 2 scripting component";
        public static string DefaultRhino8Python3Tooltip = "Python 3 scripting component";

        public static float SpaceFindingIncrement = 20;
    }

    public static class Extensions {
        /// <summary>
        /// Returns a pair of (assembly, null) on success or (null, message) on failure. Loaded
        /// assemblies are searched first. Otherwise the file is looked up next to Grasshopper's own
        /// assembly: for "Foo" it tries Components\Foo.gha and then Components\Foo.dll. Exceptions
        /// are logged with the plugin name and reported to the caller only as a generic message.
        /// </summary>
        public static Tuple<Assembly, string> EnsureGrasshopperPluginLoaded(this string pluginName, ILogger? logger)
        {
            try
            {
                // Reusing an assembly that is already in the AppDomain avoids a second LoadFrom of
                // the same plugin. The name match goes through Eq.
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name.Eq(pluginName));
                if (asm != null)
                {
                    return new Tuple<Assembly, string>(asm, null);
                }

                // The GH_Canvas type anchors the lookup, because its assembly's file location
                // gives the Grasshopper install folder.
                var ghAsm = Assembly.GetAssembly(typeof(GH_Canvas));
                if (ghAsm == null)
                {
                    return new Tuple<Assembly, string>(null, "Could not locate Grasshopper assembly");
                }

                var ghInstallFolder = Path.GetDirectoryName(ghAsm.Location);
                if (string.IsNullOrEmpty(ghInstallFolder))
                {
                    return new Tuple<Assembly, string>(null, "Could not determine the folder containing Grasshopper.dll");
                }
                var componentsFolder = Path.Combine(ghInstallFolder, "Components");
                var ghaPath = Path.Combine(componentsFolder, pluginName + ".gha");
                var dllPath = Path.Combine(componentsFolder, pluginName + ".dll");

                string assemblyLocation = null;
                // When both files exist, the .gha file takes precedence over the .dll.
                if (File.Exists(ghaPath))
                {
                    assemblyLocation = ghaPath;
                }
                else
                {
                    if (File.Exists(dllPath))
                    {
                        assemblyLocation = dllPath;
                    }
                    else
                    {
                        var erMsg = $"Can't find {pluginName} after checking {ghaPath ?? "null"} and {dllPath ?? "null"}";
                        return new Tuple<Assembly, string>(null, erMsg);
                    }
                }

                // LoadFrom reports a missing or bad file by throwing, so such failures usually
                // reach the catch block rather than the null check below.
                var asmLoaded = Assembly.LoadFrom(assemblyLocation);
                return new Tuple<Assembly, string>(asmLoaded, asmLoaded == null ? $"Assembly is null after loading from {assemblyLocation}" : null);
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the logger. The caller sees only this fixed
                // text.
                var erMsg = "EnsureGrasshopperPluginLoaded unexpected error";

                logger?.Log(erMsg, ex, "pluginName", pluginName);

                return new Tuple<Assembly, string>(null, erMsg);
            }
        }

        /// <summary>
        /// Clones a single object by writing it to an archive under the key "Obj", reading the
        /// bytes back into a second archive, and extracting them into a fresh instance of the same
        /// runtime type. A null input returns null, and any exception is logged and also yields
        /// null. The work runs on the UI thread under the shared archive lock.
        /// </summary>
        public static IGH_DocumentObject CloneGhObject(this IGH_DocumentObject obj, ILogger? logger)
        {
            if (obj == null)
            {
                return null;
            }
            return Helper.RunOnUiThread(() =>
            {
                lock (Helper.archiveLock)
                {
                    try
                    {
                        GH_Archive arch = new GH_Archive();
                        // The pivot is captured only for parameters, because only parameters get
                        // it restored after extraction.
                        PointF? origPivot = null;
                        arch.AppendObject(obj, "Obj");

                        // This needs a parameterless constructor. A type without one throws here
                        // and the method returns null.
                        var newObj = (IGH_DocumentObject)Activator.CreateInstance(obj.GetType());

                        // Pivot is a PointF value, so this null test only checks that Attributes
                        // exists.
                        if (obj is IGH_Param param && param.Attributes?.Pivot != null)
                        {
                            origPivot = param.Attributes.Pivot;
                        }

                        // The copy is filled only from what the object writes to the archive.
                        // State that the type does not archive keeps the fresh instance's
                        // defaults.
                        var bytes = arch.Serialize_Binary().ToArray();

                        GH_Archive newArch = new GH_Archive();
                        newArch.Deserialize_Binary(bytes);

                        newArch.ExtractObject(newObj, "Obj");
                        // An extracted parameter may have no attributes yet. They are created
                        // before the saved pivot is applied, so the copy sits at the original's
                        // canvas position.
                        if (newObj is IGH_Param newParam)
                        {
                            if (newParam.Attributes == null)
                            {
                                newParam.CreateAttributes();
                            }

                            if (origPivot != null && origPivot.HasValue)
                            {
                                newParam.Attributes.Pivot = origPivot.Value;
                            }
                        }

                        return newObj;
                    }
                    catch (Exception ex)
                    {
                        logger?.Log("CloneGhObject error", ex, "TypeName", obj?.GetType()?.Name);

                        return null;
                    }
                }
            }, true);
        }

        /// <summary>
        /// Clones many objects through one archive. Each copied object is stored under its index
        /// ("0", "1", ...), which matches its position in copies and origActuallyCopied, so
        /// extraction at index i reads key i. Placeholder types are skipped and reported through
        /// the placeholder flag. Types that cannot be instantiated are skipped and logged. Clusters
        /// are archived but not extracted: their copies keep only the nickname, description and
        /// layout. Returns true when the two lists have the same length. On false, both list
        /// outputs are null, while the placeholder flag is set either way.
        /// </summary>
        public static bool CloneGhObjects(this IEnumerable<IGH_DocumentObject> objs, ILogger? logger, out List<IGH_DocumentObject> origActuallyCopiedArg, out List<IGH_DocumentObject> copiesArg, out bool foundAtLeastOnePlaceholderArg)
        {
            List<IGH_DocumentObject> copies = new List<IGH_DocumentObject>();
            Dictionary<Guid, IGH_DocumentObject> copiesById = new Dictionary<Guid, IGH_DocumentObject>();
            List<IGH_DocumentObject> origActuallyCopied = new List<IGH_DocumentObject>();
            Dictionary<Guid, IGH_DocumentObject> origById = new Dictionary<Guid, IGH_DocumentObject>();
            bool foundAtLeastOnePlaceholder = false;
            int counter = 0;

            var result = Helper.RunOnUiThread(() =>
            {
                lock (Helper.archiveLock)
                {
                    GH_Archive archive = new GH_Archive();
                    List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();
                    List<GH_Group> groups = new List<GH_Group>();
                    Dictionary<Guid, Guid> mappings = new Dictionary<Guid, Guid>();
                    bool appendedAtLeastOne = false;
                    // Objects are archived in input order. Extraction and the group fix-up further
                    // down both depend on every append being finished first.
                    foreach (IGH_DocumentObject obj in objs)
                    {
                        IGH_DocumentObject? objCopy = null;
                        string? typeName = null;

                        if (obj is GH_Cluster)
                        {
                            objCopy = new GH_Cluster();
                            typeName = "GH_Cluster";
                            objCopy.NickName = obj.NickName;
                            objCopy.Description = obj.Description;
                        }
                        else
                        {
                            Type type = null;
                            try
                            {
                                type = obj.GetType();
                                typeName = type.Name;

                                // Placeholder objects get no copy, so they never enter the
                                // archive, the lists or the ID mappings.
                                if (type.Name.EndsWith("GH_PlaceholderComponent") || type.Name.EndsWith("GH_PlaceholderParameter"))
                                {
                                    foundAtLeastOnePlaceholder = true;
                                }
                                else
                                {
                                    objCopy = (IGH_DocumentObject)Activator.CreateInstance(type);
                                }
                            }
                            catch (Exception ex)
                            {
                                logger?.Log("Unable to create instance", ex, "TypeName", typeName ?? "null");
                            }
                        }

                        if (objCopy != null)
                        {
                            try
                            {
                                archive.AppendObject(obj, counter.ToString());
                                appendedAtLeastOne = true;
                                counter++;

                                if (objCopy is GH_Group group)
                                {
                                    groups.Add(group);
                                }
                                else
                                {
                                    objects.Add(objCopy);
                                }
                                // A duplicate InstanceGuid makes origById.Add throw after
                                // origActuallyCopied has received the object but before copies
                                // has, so the counts differ and the method returns false.
                                origActuallyCopied.Add(obj);
                                origById.Add(obj.InstanceGuid, obj);
                                copies.Add(objCopy);
                                copiesById.Add(objCopy.InstanceGuid, objCopy);
                                mappings.Add(obj.InstanceGuid, objCopy.InstanceGuid);
                            }
                            catch (Exception ex)
                            {
                                logger?.Log("Error in append object or adding to lists or dictionaries", ex, typeName ?? "null");
                            }
                            // The counter only moves when an object was appended, so keys stay
                            // dense even when some objects are skipped or fail to append.
                        }
                    }

                    try
                    {
                        GH_Archive? newArchive = null;

                        // If nothing was appended, copies is empty, so the loop below never
                        // touches the null newArchive.
                        if (appendedAtLeastOne)
                        {
                            byte[] bytes = archive.Serialize_Binary().ToArray();
                            newArchive = new GH_Archive();
                            newArchive.Deserialize_Binary(bytes);
                        }

                        for (int i = 0; i < copies.Count; i++)
                        {
                            // Cluster copies are skipped here. They were built by hand, and their
                            // archived data is never read back.
                            if (!(origActuallyCopied[i] is GH_Cluster) && appendedAtLeastOne)
                            {
                                newArchive.ExtractObject(copies[i], i.ToString());
                            }

                            if (copies[i].Attributes == null)
                            {
                                copies[i].CreateAttributes();
                            }

                            // Pivot and bounds are copied for every clone. For a cluster copy,
                            // this is all the layout it receives.
                            copies[i].Attributes.Pivot = new PointF(origActuallyCopied[i].Attributes.Pivot.X, origActuallyCopied[i].Attributes.Pivot.Y);
                            copies[i].Attributes.Bounds = new RectangleF(origActuallyCopied[i].Attributes.Bounds.X, origActuallyCopied[i].Attributes.Bounds.Y, origActuallyCopied[i].Attributes.Bounds.Width, origActuallyCopied[i].Attributes.Bounds.Height);

                            // Parameter layout is copied by index: input j of the copy gets the
                            // pivot and bounds of input j of the original, and outputs are handled
                            // the same way. If the original has fewer parameters than the copy,
                            // the index lookup throws. The catch below then logs the error and
                            // leaves the remaining items without layout, while the result stays
                            // true.
                            if (copies[i] is GH_Component && !(copies[i] is GH_Cluster))
                            {
                                var copyOfOrigCmp = copies[i] as GH_Component;
                                var origCmp = origActuallyCopied[i] as GH_Component;
                                if (copyOfOrigCmp.Params.Input != null && copyOfOrigCmp.Params.Input.Any())
                                {
                                    for (int j = 0; j < copyOfOrigCmp.Params.Input.Count; j++)
                                    {

                                        if (copyOfOrigCmp.Params.Input[j].Attributes == null)
                                        {
                                            copyOfOrigCmp.Params.Input[j].CreateAttributes();
                                        }
                                        copyOfOrigCmp.Params.Input[j].Attributes.Pivot = new PointF(origCmp.Params.Input[j].Attributes.Pivot.X, origCmp.Params.Input[j].Attributes.Pivot.Y);
                                        copyOfOrigCmp.Params.Input[j].Attributes.Bounds = new RectangleF(origCmp.Params.Input[j].Attributes.Bounds.X, origCmp.Params.Input[j].Attributes.Bounds.Y, origCmp.Params.Input[j].Attributes.Bounds.Width, origCmp.Params.Input[j].Attributes.Bounds.Height);
                                    }
                                }

                                if (copyOfOrigCmp.Params.Output != null && copyOfOrigCmp.Params.Output.Any())
                                {
                                    for (int j = 0; j < copyOfOrigCmp.Params.Output.Count; j++)
                                    {
                                        if (copyOfOrigCmp.Params.Output[j].Attributes == null)
                                        {
                                            copyOfOrigCmp.Params.Output[j].CreateAttributes();
                                        }

                                        copyOfOrigCmp.Params.Output[j].Attributes.Pivot = new PointF(origCmp.Params.Output[j].Attributes.Pivot.X, origCmp.Params.Output[j].Attributes.Pivot.Y);
                                        copyOfOrigCmp.Params.Output[j].Attributes.Bounds = new RectangleF(origCmp.Params.Output[j].Attributes.Bounds.X, origCmp.Params.Output[j].Attributes.Bounds.Y, origCmp.Params.Output[j].Attributes.Bounds.Width, origCmp.Params.Output[j].Attributes.Bounds.Height);
                                    }
                                }
                            }
                        }

                        foreach (GH_Group grp in groups)
                        {
                            // ToList takes a snapshot because the loop adds IDs to and removes IDs
                            // from the group. For example, a group holding component A, cluster B
                            // and an uncopied object C ends up with A unchanged, B replaced by its
                            // copy's ID, and C removed.
                            foreach (Guid id in grp.ObjectIDs.ToList())
                            {
                                // Cluster copies are built fresh rather than extracted, so their
                                // new IDs take the place of the original cluster's in the group.
                                if (origById.ContainsKey(id) && origById[id] is GH_Cluster && mappings.ContainsKey(id))
                                {
                                    grp.AddObject(mappings[id]);
                                    grp.RemoveObject(id);
                                }

                                // Members outside the cloned set are dropped, so a group copy
                                // refers only to objects in this batch.
                                if (!origById.ContainsKey(id))
                                {
                                    grp.RemoveObject(id);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.Log("CloneGhObjects unexpected error", ex);
                    }

                    return (copies?.Count ?? 0) == (origActuallyCopied?.Count ?? 0);
                }
            }, true);

            foundAtLeastOnePlaceholderArg = foundAtLeastOnePlaceholder;
            copiesArg = result == true ? copies : null;
            origActuallyCopiedArg = result == true ? origActuallyCopied : null;

            return result;
        }

        /// <summary>
        /// Only null and "" count as empty, so a whitespace string such as "  " returns false.
        /// </summary>
        public static bool IsEmpty(this string s) => string.IsNullOrEmpty(s);

        /// <summary>
        /// Characters other than ASCII letters, digits, '-' and '.' are removed first, and the
        /// remainder is split on runs of '-' or '.'. Each part is then capitalized and the rest of
        /// it lowercased. For example, "my-cool.tool" becomes "MyCoolTool" and "ABC-def" becomes
        /// "AbcDef". Spaces are stripped before the split, so "hello world" becomes "Helloworld". A
        /// null input throws from Regex.Replace.
        /// </summary>
        public static string ToPascalCase(this string input)
        {
            var nameParts = Regex.Split(Regex.Replace(input, @"[^a-zA-Z0-9\-\.]", ""), @"[\-\.\s]+");
            return string.Join("", nameParts.Select(s => s.Length > 0 ? s.Substring(0, 1).ToUpper() + s.Substring(1).ToLower() : ""));
        }

        /// <summary>
        /// Only GH_Component instances qualify. The type's full name must start with one of the
        /// same three namespace prefixes that GetContentFormat checks.
        /// </summary>
        public static bool IsScriptingComponent(this IGH_DocumentObject o)
        {
            if (o == null || !(o is GH_Component))
            {
                return false;
            }

            var fullTypeName = o.GetType().FullName;
            return fullTypeName.StartsWith("RhinoCodePluginGH")
                || fullTypeName.StartsWith("ScriptComponents")
                || fullTypeName.StartsWith("GhPython");
        }

        /// <summary>
        /// Strips one layer of triple double quotes or triple single quotes from the trimmed text,
        /// then trims the inside. For example, "  '''abc'''  " gives "abc". The length check
        /// requires at least six characters, so five quote marks in a row are returned unchanged.
        /// Input without a matching wrapper is returned as given, untrimmed, and null or whitespace
        /// input is returned as is.
        /// </summary>
        public static string RemoveTripleQuotes(this string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return input;
            }
            var trimmedInput = input.Trim();
            string tripleQuotes = "\"\"\"";
            string tripleSingleQuotes = "'''";

            if (trimmedInput.Length >= 2 * tripleQuotes.Length && trimmedInput.StartsWith(tripleQuotes) && trimmedInput.EndsWith(tripleQuotes))
            {
                return trimmedInput.Substring(tripleQuotes.Length, trimmedInput.Length - 2 * tripleQuotes.Length).Trim();
            }
            else if (trimmedInput.Length >= 2 * tripleSingleQuotes.Length && trimmedInput.StartsWith(tripleSingleQuotes) && trimmedInput.EndsWith(tripleSingleQuotes))
            {
                return trimmedInput.Substring(tripleSingleQuotes.Length, trimmedInput.Length - 2 * tripleSingleQuotes.Length).Trim();
            }
            return input;
        }

        /// <summary>
        /// True only when the major version is 8 and the minor version is 18 or higher: 8.17 gives
        /// false, 8.18 gives true, and 9.0 gives false.
        /// </summary>
        public static bool NewRhinoCodePluginFunctionality
        {
            get
            {
                return RhinoApp.Version.Major == 8 && RhinoApp.Version.Minor >= 18;
            }
        }

        /// <summary>
        /// Classifies a component by its type's full name. Every type under the ScriptComponents
        /// prefix maps to CSharp, and every type under GhPython maps to IronPython. Under
        /// RhinoCodePluginGH, the suffix decides: CSharpComponent, IronPython2Component or
        /// Python3Component. Any other type, including an unmatched RhinoCodePluginGH type, gives
        /// Unknown, and a null component does too.
        /// </summary>
        public static Kea.Shared.ContentFormat GetContentFormat(this IGH_Component component)
        {
            if (component == null)
            {
                return Kea.Shared.ContentFormat.Unknown;
            }
            var full = component.GetType()?.FullName;
            if (full.StartsWith("ScriptComponents"))
            {
                return Kea.Shared.ContentFormat.CSharp;
            }
            else if (full.StartsWith("GhPython"))
            {
                return Kea.Shared.ContentFormat.IronPython;
            }
            else if (full.StartsWith("RhinoCodePluginGH"))
            {
                if (full.EndsWith("CSharpComponent"))
                {
                    return Kea.Shared.ContentFormat.CSharp;
                }
                else if (full.EndsWith("IronPython2Component"))
                {
                    return ContentFormat.IronPython;
                }
                else if (full.EndsWith("Python3Component"))
                {
                    return ContentFormat.Python3;
                }
            }

            return ContentFormat.Unknown;
        }

        public static bool IsRhino8(this IGH_Component component)
        {
            return component?.GetType()?.FullName?.StartsWith("RhinoCodePluginGH") ?? false;
        }

        /// <summary>
        /// Returns null for an Unknown format, which also covers a null component because
        /// GetContentFormat maps null to Unknown. Non-RhinoCodePluginGH IronPython components give
        /// an empty string, and their C# components give the Description text. RhinoCodePluginGH
        /// components give their Tooltip.
        /// </summary>
        public static string? ScriptStorageString(this IGH_Component component)
        {
            var contentFormat = component.GetContentFormat();
            if (contentFormat == Kea.Shared.ContentFormat.Unknown)
            {
                return null;
            }

            var isRhino8 = component.IsRhino8();
            if (!isRhino8)
            {
                if (contentFormat == ContentFormat.IronPython)
                {
                    return ""; /* <= NOT AVAILABLE IN RHINO7 */
                }
                else if (contentFormat == ContentFormat.CSharp)
                {
                    if (component == null)
                    {
                        return null;
                    }

                    return component.Description; /* <= CSHARP IS STORED IN DESCRIPTION */
                }
            }
            else if (isRhino8)
            {
                // The dynamic call is bound at runtime. A type without an accessible Tooltip
                // member throws a binder exception, which is not caught here.
                return ((dynamic)component)?.Tooltip;
            }

            return null;
        }

        /// <summary>
        /// Reads a public or non-public instance field by name through reflection. A missing field
        /// gives 0, and a value that cannot convert to float throws.
        /// </summary>
        private static float GetViewportField(GH_Viewport vp, string name)
        {
            FieldInfo f = vp.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            return f == null ? 0f : Convert.ToSingle(f.GetValue(vp));
        }

        /// <summary>
        /// Converts screen coordinates to canvas coordinates: the point is rounded to client
        /// pixels, the viewport offset is subtracted, and the result is divided by the zoom. For
        /// example, client (300, 200) with an offset of (100, 50) and a zoom of 2 gives (100, 75).
        /// A null canvas gives PointF.Empty, which cannot be told apart from a real origin.
        /// </summary>
        public static PointF ScreenToCanvas(this GH_Canvas canvas, PointF screenPt)
        {
            if (canvas == null)
            {
                return PointF.Empty;
            }
            Point client = canvas.PointToClient(Point.Round(screenPt));
            GH_Viewport vp = canvas.Viewport;
            float zoom = vp.Zoom;
            // If either offset field cannot be found, it reads as 0, so the conversion then
            // ignores panning on that axis.
            float px = GetViewportField(vp, "X");
            float py = GetViewportField(vp, "Y");
            return new PointF((client.X - px) / zoom, (client.Y - py) / zoom);
        }

        /// <summary>
        /// Matches substrings case-insensitively, checking "item" before "list". For example,
        /// "ItemList" gives item, "Lists" gives list, and any other non-empty text such as "foo"
        /// gives tree. Null or empty input gives item.
        /// </summary>
        public static GH_ParamAccess ToEnum(this string paramAccessStr)
        {
            if (string.IsNullOrEmpty(paramAccessStr))
            {
                return GH_ParamAccess.item;
            }

            var lower = paramAccessStr.Trim().ToLower();
            if (lower.Contains("item"))
            {
                return GH_ParamAccess.item;
            }

            if (lower.Contains("list"))
            {
                return GH_ParamAccess.list;
            }

            return GH_ParamAccess.tree;
        }

        /// <summary>
        /// Races the task against a second task that the token's callback completes. If the
        /// original task finishes first, its result or exception is passed through. If cancellation
        /// finishes first, OperationCanceledException is thrown, but the original task keeps
        /// running and is neither stopped nor awaited.
        /// </summary>
        internal static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken ct)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that cancels the token.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Disposing the registration on exit unhooks the callback, so a token that outlives
            // this call does not keep calling into it.
            using (ct.Register(s => ((TaskCompletionSource<bool>)s!).TrySetResult(true), tcs))
            {
                var completed = await Task.WhenAny(task, tcs.Task).ConfigureAwait(false);
                if (completed == task)
                {
                    return await task.ConfigureAwait(false);
                }
                // The helper task completes only from the token callback. Reaching this line
                // therefore means the token is cancelled, so this call throws and the default
                // return is not reached.
                ct.ThrowIfCancellationRequested();
                return default!;
            }
        }
    }
}
