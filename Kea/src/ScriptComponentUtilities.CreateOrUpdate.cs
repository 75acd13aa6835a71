/*
 * Builds a Grasshopper script component from source code and parameter specs, either placing it as
 * a new canvas object or swapping it in for an existing component. The language and Rhino version
 * come from the explicit flag and content format, or else are read back from the existing
 * component. From that component it also records input sources, output recipients, groups,
 * position, custom nickname and instance guid. A blank component is emptied of its default
 * parameters, given the new ones plus source code and tooltip, then cloned and refilled from a
 * binary archive of itself before being added to the document. The saved wires and group
 * memberships are then restored onto it, and the shared UpdatingScriptComponents flag is held true
 * through most of the work and cleared on every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms.VisualStyles;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Kea.Shared;
using System.Drawing;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;

namespace Kea
{
    public static partial class ScriptComponentUtilities
    {
        /// <summary>
        /// Either creates a new script component and places it in the document, or updates an existing one.
        /// 
        /// IMPORTANT: It is the responsibility of the caller to recompute the document.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="scriptCode"></param>
        /// <param name="newParamSpecs"></param>
        /// <param name="scriptDescription"></param>
        /// <param name="logger"></param>
        /// <param name="connString"></param>
        /// <param name="isRhino8Arg"></param>
        /// <param name="cf"></param>
        /// <param name="existingComponent"></param>
        /// <param name="nickName">If null, no change to the nickname will occur. An empty string will set the default nickname for the new component(s).</param>
        /// <param name="usingsCode"></param>
        /// <param name="additionalCode"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns>Either a list of warnings if there were non-fatal issues or was succesful, otherwise null</returns>
        public static Tuple<bool, List<string>> CreateOrUpdateScriptComponent(this GH_Document doc, string scriptCode,
            List<ParamSpec> newParamSpecs, string scriptDescription, ILogger logger, 
            out Guid? newInstanceGuid, 
            string connString = null, 
            bool? isRhino8Arg = null, 
            ContentFormat cf = default, 
            IGH_Component existingComponent = null, 
            string nickName = null,
            string usingsCode = null,
            string additionalCode = null,
            float x = 0,
            float y = 0)
        {
            // The out value stays null on every failure path and is set only just before the
            // successful return.
            newInstanceGuid = null;
            bool isRhino8 = true;
            bool isPython = false;
            try
            {
                var warnings = new List<string>();

                // Input checks return (false, message) before the document is touched or the
                // shared flag is set.
                if (scriptCode.IsEmpty())
                {
                    return new Tuple<bool, List<string>>(false, new List<string>() { "Empty source code" });
                }

                if (cf == default(ContentFormat))
                {
                    return new Tuple<bool, List<string>>(false, new List<string>() { "Unknown content format" });
                }

                string libName = null;
                string compName = null;
                // Captured before the old component is removed, so the replacement can take over
                // the same instance guid.
                Guid? existingInstanceGuid = existingComponent?.InstanceGuid;
                // An explicit isRhino8Arg wins over the existing component; with neither, the
                // platform cannot be worked out and the call fails.
                if (isRhino8Arg != null)
                {
                    isRhino8 = (bool)isRhino8Arg;
                    isPython = cf == ContentFormat.IronPython || cf == ContentFormat.Python3;
                    // A failed lookup is not reported here; it surfaces through the compName check
                    // below.
                    if (!ContentFormatToLibNameCompType(cf, (bool)isRhino8Arg, out libName, out compName))
                    {
                        // do nothing
                    }
                }
                else if (existingComponent != null)
                {
                    // With no explicit platform flag, cf, isPython, isRhino8, libName and compName
                    // all come from the existing component, and the caller's cf is overwritten.
                    if (!InfoFromScriptComponent(existingComponent, out cf, out isPython, out isRhino8, out libName, out compName))
                    {
                        // do nothing
                    }
                }
                else
                {
                    return new Tuple<bool, List<string>>(false, new List<string>() { "Invalid combination of inputs to determine platform and language" });
                }

                // Both branches can end here without a usable component type, for example when the
                // format has no mapping on the chosen platform.
                if (compName.IsEmpty())
                {
                    return new Tuple<bool, List<string>>(false, new List<string>() { "Unexpected invalid component type string" });
                }

                // With no nickname given, a replaced component keeps its own nickname only when it
                // differs from the default for its language. Otherwise nothing is set and the new
                // object keeps whatever nickname it is created with.
                if (nickName.IsEmpty() && existingComponent != null && !existingComponent.NickName.IsEmpty())
                {
                    if (((cf == ContentFormat.CSharp && !existingComponent.NickName.Eq(CanvasContext.DefaultCSharpNickName)) ||
                        (cf == ContentFormat.IronPython && !existingComponent.NickName.Eq(CanvasContext.DefaultRhino7PythonNickName) && !existingComponent.NickName.Eq(CanvasContext.DefaultRhino8IronPythonNickName)) ||
                        (cf == ContentFormat.Python3 && !existingComponent.NickName.Eq(CanvasContext.DefaultRhino8Python3NickName))))
                    {
                        nickName = existingComponent.NickName;
                    }
                }

                List<GH_Group> groups = new List<GH_Group>();

                // Groups are collected before the old component is removed, while its instance
                // guid is still listed in their ObjectIDs.
                if (existingComponent != null)
                    groups = doc.Objects.OfType<GH_Group>()?.Where(g => g.ObjectIDs.Contains(existingComponent.InstanceGuid))?.ToList();

                // Create all the inputs and outputs that we can pick from the current one
                Dictionary<Tuple<string, string>, List<Guid>> existingInputSources = new Dictionary<Tuple<string, string>, List<Guid>>();
                // Inputs are keyed by (name, type string) and outputs by name only. An input named
                // "x" whose type string changes from one value to another therefore loses its
                // wires, while an output keeps its recipients across a type change.
                Dictionary<string, List<Guid>> existingOutputRecipients = new Dictionary<string, List<Guid>>();

                List<ParamSpec> paramSpecs = null;
                if (existingComponent != null)
                {
                    // The same function builds keys here and when the new inputs are matched
                    // later, so both sides use the same platform's type strings.
                    Func<IGH_Param, string> getTypeString = p => isRhino8 ? TypeStr_r8(p, isPython, false) : TypeStr_r7(p, isPython);

                    // Any failure here is only logged: paramSpecs stays null and no wiring is
                    // recorded, but the component is still rebuilt from newParamSpecs.
                    var paramInfoFetch = GetParamSpecFromExistingComponent(existingComponent, getTypeString, isPython);
                    if (paramInfoFetch == null)
                    {
                        logger?.Log("GetParamSpecFromExistingComponent was null");
                    }
                    else if (!paramInfoFetch.Item1)
                    {
                        logger?.Log("GetParamSpecFromExistingComponent error", "Error", paramInfoFetch.Item2 ?? "null");
                    }
                    else if (paramInfoFetch.Item3 == null || !paramInfoFetch.Item3.Any())
                    {
                        logger?.Log("Empty list returned from GetParamSpecFromExistingComponent");
                    }
                    else
                    {
                        paramSpecs = paramInfoFetch.Item3.ToList();
                        var existingInputs = existingComponent.Params.Input.ToList();
                        var existingOutputs = existingComponent.Params.Output.ToList();

                        //inputs
                        foreach (var existingInput in existingInputs)
                        {
                            var typeStr = getTypeString(existingInput);
                            var key = new Tuple<string, string>(existingInput.Name, typeStr);
                            existingInputSources[key] = existingInput.Sources.Select(s => s.InstanceGuid).ToList();
                        }

                        // outputs
                        foreach (var existingOutput in existingOutputs)
                        {
                            existingOutputRecipients[existingOutput.Name] = existingOutput.Recipients.Select(r => r.InstanceGuid).ToList();
                        }
                    }
                }

                List<IGH_Param> inpsNew = null;
                List<IGH_Param> outpsNew = null;

                // Specs are split by direction; a null newParamSpecs or paramSpecs passes null
                // lists on to the create helpers.
                var newInputParams = newParamSpecs?.Where(s => !s.IsOutput).ToList();
                var newOutputParams = newParamSpecs?.Where(s => s.IsOutput).ToList();
                var existingInputParams = paramSpecs?.Where(s => !s.IsOutput).ToList();
                var existingOutputParams = paramSpecs?.Where(s => s.IsOutput).ToList();

                if (!isRhino8)
                {
                    inpsNew = CreateInputs_r7(newInputParams, existingInputParams, isPython);
                    outpsNew = CreateOutputs_r7(newOutputParams, existingOutputParams, isPython);
                }
                else
                {
                    inpsNew = CreateInputs_r8(newInputParams, existingInputParams, compName, logger);
                    outpsNew = CreateOutputs_r8(newOutputParams, existingOutputParams, compName, logger);
                }

                // Set before the new object is built; the finally block clears it even if an
                // exception is thrown.
                ScriptComponentUtilities.UpdatingScriptComponents = true;

                CreateBlankScriptComponentObject(libName, compName, logger, out GH_Component newObj);

                // Default parameters of the blank component are removed last-first from copies of
                // the lists, so the collections being modified are not the ones iterated.
                var inps = newObj.Params.Input.ToList();
                inps.Reverse();
                var outps = newObj.Params.Output.ToList();
                outps.Reverse();

                foreach (var inp in inps)
                {
                    newObj.Params.UnregisterInputParameter(inp);
                }

                foreach (var outp in outps)
                {
                    // A default output named "out" is kept; every other default output is removed.
                    if (!outp.Name.Eq("out"))
                        newObj.Params.UnregisterOutputParameter(outp);
                }

                if (!nickName.IsEmpty())
                {
                    // this won't work for GH_ScriptInstance as it overrides nicknamely, but should be fine as both should be null and nothing will happen
                    newObj.NickName = nickName;
                }

                // same thing... gets overriden by Source Code
                if (!isRhino8 && cf == ContentFormat.CSharp)
                    ((dynamic)newObj).TooltipDesc = scriptDescription;
                else if (isRhino8)
                {
                    // The tooltip is read and the value is discarded.
                    _ = (string)((dynamic)newObj)?.Tooltip;
                    // Worked example: description "Adds" and connString "abc" give "Adds" + NL,
                    // then joined as "Adds" + NL + NL + ConnectionStringSubstring + NL + "abc".
                    // With a null description the join starts with an empty string, so the text
                    // opens with a newline.
                    var description = scriptDescription?.Trim(new[] { '\n', '\r' });
                    if (!connString.IsEmpty() && !description.IsEmpty())
                        description += Environment.NewLine;
                    if (!connString.IsEmpty())
                        description = string.Join(Environment.NewLine, description, ConnectionStringSubstring, connString);
                    ((dynamic)newObj).Tooltip = description;
                }

                // add the inputs and outputs
                foreach (var inp in inpsNew)
                {
                    newObj.Params.RegisterInputParam(inp);
                }

                foreach (var outp in outpsNew)
                {
                    newObj.Params.RegisterOutputParam(outp);
                }

                // Attributes must exist before a pivot can be set or the object added.
                if (newObj.Attributes == null)
                    newObj.CreateAttributes();

                if (existingComponent == null)
                {
                    // An exact (0, 0) is read as "no position given", so a new component is never
                    // placed at the origin. It goes to a free spot in its document instead.
                    if (x == 0 && y == 0)
                    {
                        Kea.Helper.ApplyFreeSpotRepositioning(doc, newObj, 200f, CanvasContext.SpaceFindingIncrement);
                    }
                    else
                    {
                        newObj.Attributes.Pivot = new PointF(x, y);
                    }
                }
                else if (existingComponent.Attributes?.Pivot != null)
                {
                    newObj.Attributes.Pivot = existingComponent.Attributes.Pivot;
                }

                if (existingComponent != null)
                {
                    // The old component leaves the document before the new one is added, which
                    // frees its instance guid for reuse below.
                    doc.RemoveObject(existingComponent, true);
                }
                doc.AddObject(newObj, true, int.MaxValue);

                if (existingInstanceGuid == null)
                {
                    existingInstanceGuid = newObj.InstanceGuid;
                }
                else
                {
                    // The new object takes the old guid, so later guid lookups and group
                    // membership point at the replacement.
                    newObj.NewInstanceGuid((Guid)existingInstanceGuid);
                }

                // Only Rhino 7 Python embeds the description and connection string in the script
                // text. Rhino 7 C# receives additionalCode and usingsCode, and Rhino 8 passes only
                // scriptCode, its description having gone into the tooltip above.
                if (!isRhino8)
                {
                    if (isPython)
                    {
                        scriptCode = PythonHeaderUtils.InsertMarkdown(scriptCode, scriptDescription);

                        if (!connString.IsEmpty())
                            scriptCode = PythonHeaderUtils.InsertConnectionString(scriptCode, connString);

                        SetPythonSourceCode_r7(newObj, scriptCode);
                    }
                    else // C#
                    {
                        SetCSharpSourceCode_r7(newObj, scriptCode, additionalCode, usingsCode);

                    }
                }
                else
                {
                    SetSourceCode_r8(newObj, scriptCode, compName);
                }

                // CLONE AND PASTE BACK
                var tempClone = newObj.CloneGhObject(logger);

                Kea.Shared.Helper.RunOnUiThread(() => {
                    lock (Helper.archiveLock) //pointless probably, because it's run on ui thread, but just in case
                    {
                        // The configured object is written to an archive and removed from the
                        // document. newObj is then pointed at the clone, which is given the same
                        // guid and filled from a binary round trip of that archive.
                        var archive = new GH_Archive();
                        archive.AppendObject(newObj, "obj");
                        doc.RemoveObject(newObj, true);
                        newObj = (GH_Component)tempClone;
                        if (existingInstanceGuid != null)
                            newObj.NewInstanceGuid((Guid)existingInstanceGuid);
                        var archive2 = new GH_Archive();
                        // The clone reads from a freshly deserialized archive rather than from the
                        // archive that was written in memory.
                        archive2.Deserialize_Binary(archive.Serialize_Binary());
                        archive2.ExtractObject(newObj, "obj");
                    }
                }, true, null);

                // END OF CLONE AND PASTE BACK

                newObj.ClearData();
                // The flag is false only while the final object is added, then set back to true
                // for the rewiring.
                UpdatingScriptComponents = false;

                // Added with the largest index argument, like the first add.
                doc.AddObject(newObj, true, int.MaxValue);

                UpdatingScriptComponents = true;
                // add to existing groups
                if (groups != null && groups.Any())
                {
                    foreach (var group in groups)
                    {
                        // Uses the object's current guid, which equals the replaced component's
                        // guid when there was one.
                        group.AddObject(newObj.InstanceGuid);
                    }
                }

                // assign the sources of any inputs
                if (newObj.Params.Input != null && newObj.Params.Input.Any())
                {
                    var newInps = newObj.Params.Input.ToList();
                    foreach (var inp in newInps)
                    {
                        // Rebuilds the key exactly as it was built for the old inputs, so only
                        // name-and-type matches regain sources.
                        var typeStr = isRhino8 ? TypeStr_r8(inp, isPython, false) : TypeStr_r7(inp, isPython);
                        var key = new Tuple<string, string>(inp.Name, typeStr);
                        if (existingInputSources.ContainsKey(key))
                        {
                            foreach (var sourceGuid in existingInputSources[key])
                            {
                                // Sources are looked up by guid in the current document; one that
                                // can no longer be found is skipped.
                                var found = FindParameterByGuid(sourceGuid, doc);
                                if (found != null)
                                {
                                    // Skips a source that is already connected, so no wire is
                                    // duplicated.
                                    if (!inp.Sources.Contains(found))
                                        inp.AddSource(found);
                                }
                            }
                        }
                    }
                }

                // assign the recipients of any outputs
                if (newObj.Params.Output != null && newObj.Params.Output.Any())
                {
                    var newOutps = newObj.Params.Output.ToList();
                    foreach (var outp in newOutps)
                    {
                        // When no component was replaced this dictionary is empty, so the lambda
                        // below, which dereferences existingComponent, never runs.
                        if (existingOutputRecipients.ContainsKey(outp.Name))
                        {
                            foreach (var recipientGuid in existingOutputRecipients[outp.Name])
                            {
                                var found = FindParameterByGuid(recipientGuid, doc);
                                if (found != null)
                                {
                                    // A recipient may still hold the old component's output of this
                                    // name. That source is dropped before the new output is added,
                                    // so the recipient is not fed twice; other sources stay.
                                    var matchingAlreadyFound = found.Sources.FirstOrDefault(s => s.Name == outp.Name && existingComponent.Params.Output.Contains(s));
                                    if (matchingAlreadyFound != null)
                                    {
                                        found.RemoveSource(matchingAlreadyFound);
                                    }

                                    // Added after any old same-named source from the replaced
                                    // component has been dropped.
                                    found.AddSource(outp);
                                }
                            }
                        }
                    }
                }

                // Data is cleared and recollected after rewiring so the inputs read from their new
                // sources before the solution is expired.
                newObj.ClearData();
                newObj.CollectData();
                newObj.ExpireSolution(true);
                newInstanceGuid = newObj.InstanceGuid;
                // No warning is added on this path, so success normally returns (true, null)
                // rather than an empty list.
                return new Tuple<bool, List<string>>(true, warnings == null || warnings.Count == 0 ? null : warnings);
            }
            catch (Exception e)
            {
                // Any exception is logged and returned as (false, message); the out guid stays
                // null.
                logger?.Log("Error in CreateOrUpdateScriptComponent", e);
                var warnings = new List<string>();
                warnings.Add($"Error found in creating / updating script component: {e.Message}");
                return new Tuple<bool, List<string>>(false, warnings);
            }
            finally
            {
                // Runs on every exit, including the early returns that happen before the flag was
                // set.
                UpdatingScriptComponents = false;
            }
        }
    }
}
