/*
 * Creates a Rhino 8 Grasshopper script component, or rebuilds an existing one, by reflecting over
 * the RhinoCodePluginGH assembly. First it checks the input, resolves the component type and, for
 * an existing component, reads its parameter specs, its group membership and the wires on its
 * inputs and outputs. It then builds the new component through the type's static Create method and
 * registers variable parameters from the merged specs. Next it takes over the old component's
 * position and instance guid, rebuilds the tooltip, and restores group membership and wiring.
 * SetSourceCode_r8 swaps the source on a component by round-tripping it through a GH_Archive XML
 * document.
 */
using GH_IO.Reader;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Parameters.Hints;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Kea.Shared;
using Kea.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows.Markup;
using System.Xml.Linq;
using static Grasshopper.Kernel.IGH_Param;
using static Kea.ScriptComponentUtilities;

namespace Kea
{
    public static partial class ScriptComponentUtilities
    {

        #region C# and Python functions for adding components


        /// <summary>
        /// Returns (success, messages), where messages is null when the call succeeds with no
        /// warnings. When existingComponent is given, its language, layout, groups, guid and wiring
        /// are carried over, and cf is overwritten from the component. Otherwise cf decides the
        /// language and the component is placed at (x, y) or in a free spot.
        /// </summary>
        public static Tuple<bool, List<string>> CreateOrUpdateScriptComponent_Updated(this GH_Document doc, string scriptCode, List<ParamSpec> newParamSpecs, string scriptDescription, ILogger logger, out Guid? newInstanceGuid, string connString = null, ContentFormat cf = ContentFormat.Unknown, IGH_Component existingComponent = null, string nickName = null, float x = 0f, float y = 0f)
        {
            // The out parameter is assigned first because every early return below leaves the
            // method without creating anything.
            newInstanceGuid = default(Guid?);
            // This stays true for new components; only InfoFromScriptComponent can set it to
            // false, and that case is rejected a few lines below.
            bool isRhino8 = true;
            bool isPython = false;

            List<string> warnings = new List<string>();

            // This one name serves two purposes: it names the plugin that must be loaded, and it
            // is the assembly qualifier for every Type.GetType lookup below.
            string ghTypeName = "RhinoCodePluginGH"/*nameof(RhinoCodePluginGH)*/;

            try
            {
            // A null Item1 means the plugin could not be loaded, and Item2 then carries the
            // message passed back to the caller.
            var libInfo = Extensions.EnsureGrasshopperPluginLoaded(ghTypeName, logger);
            if (libInfo.Item1 == null)
            {
                return new Tuple<bool, List<string>>(false, new List<string>() { libInfo.Item2 });
            }


            string newComponentTypeString = null;


            // The guid is captured up front because the old component is removed from the document
            // later, and the new component then takes this guid over.
            var existingCompGuid = existingComponent?.InstanceGuid;

            if (string.IsNullOrEmpty(scriptCode))
            {
                return new Tuple<bool, List<string>>(false, new List<string>() { "Empty source code" });
            }

            if (cf == ContentFormat.Unknown)
            {
                return new Tuple<bool, List<string>>(false, new List<string>() { "Unknown content format" });
            }

            string libName;

            // A new component takes its language from cf. An existing component is inspected
            // instead, so its own format, language, library and type string replace the caller's
            // cf.
            if (existingComponent is null)
            {
                isPython = cf == ContentFormat.IronPython || cf == ContentFormat.Python3;
                // A false result is ignored here on purpose, because a missing type string is
                // caught by the check that follows.
                if (!ContentFormatToLibNameCompType(cf, true, out libName, out newComponentTypeString))
                {
                    // Don't treat this as a failure.  Rather, it's extremely likely that the code worked to reason out the language to use correct for the version of Rhino being run.
                }
            }
            else
            {
                // Every value this method relies on below (cf, isPython, isRhino8, libName and the
                // type string) is refreshed from the component being replaced.
                InfoFromScriptComponent(existingComponent, out cf, out isPython, out isRhino8, out libName, out newComponentTypeString);

                if (!isRhino8)
                {
                    return new Tuple<bool, List<string>>(false, new List<string>() { "Method that assumes Rhino 8 is called despite it not being a Rhino 8component" });

                }
            }

            // This catches both a failed ContentFormatToLibNameCompType lookup and an existing
            // component whose type string could not be read.
            if (string.IsNullOrEmpty(newComponentTypeString))
            {
                return new Tuple<bool, List<string>>(false, new List<string>() { "Unexpected invalid component type string" });
            }

            // The name is assembly-qualified, so the type resolves only when the plugin assembly
            // is loaded. A null result makes the reflection calls below throw, and the catch block
            // turns that into a failed result.
            Type gh_component_type = Type.GetType($"{newComponentTypeString}, {ghTypeName}");

            // if a nickname wasn't specified, but new source code will be passed in, then try to set it
            // based on the exising component's nickname

            if (string.IsNullOrEmpty(nickName) && existingComponent != null && !string.IsNullOrEmpty(existingComponent.NickName))
            {
                // The old nickname is kept only when it is not the default name for its language.
                // A component still carrying the default name therefore gets the name generated
                // further down, which matches the current format.
                if (cf == ContentFormat.CSharp && !existingComponent.NickName.Eq(CanvasContext.DefaultCSharpNickName) ||
                    cf == ContentFormat.IronPython && !existingComponent.NickName.Eq(CanvasContext.DefaultRhino7PythonNickName) && !existingComponent.NickName.Eq(CanvasContext.DefaultRhino8IronPythonNickName) ||
                    cf == ContentFormat.Python3 && !existingComponent.NickName.Eq(CanvasContext.DefaultRhino8Python3NickName))
                {

                    nickName = existingComponent.NickName;

                }
            }

            // if we found an existing component, we should also look up all groups and find which ones
            // this component belongs to and save that for the new component added

            List<GH_Group> groupsOfComp = new List<GH_Group>();

            if (existingComponent != null)
            {
                // Group membership is read now because the old component leaves the document
                // before the new one is added to those groups.
                groupsOfComp =
                    doc.Objects.OfType<GH_Group>()?.Where(g => g.ObjectIDs.Contains(existingComponent.InstanceGuid)).ToList();
            }

            bool isParamsDefined = scriptCode.Contains("def RunScript(");
            // This is the variable parameter type from the same plugin assembly. Every input and
            // output created below is an instance of it, set up through the PropertyInfo handles
            // that follow.
            Type variableParamType = Type.GetType($"{ghTypeName}.Parameters.ScriptVariableParam, {ghTypeName}");
            // GetMethod and GetProperty return null when a member is absent. Of the
            // component-level members, only VariableParameterMaintenance is invoked null-safely,
            // so the rest must exist on the resolved type.
            MethodInfo variableParamMaintenance = gh_component_type.GetMethod("VariableParameterMaintenance");
            MethodInfo setParamsToScriptMethod = gh_component_type.GetMethod("SetParametersToScript");
            MethodInfo setParamsFromScriptMethod = gh_component_type.GetMethod("SetParametersFromScript");
            MethodInfo setSourceMethod = gh_component_type.GetMethod("SetSource");
            PropertyInfo paramsMethod = gh_component_type.GetProperty("Params");
            PropertyInfo usingStandardOutputParamMethod = gh_component_type.GetProperty("UsingStandardOutputParam");
            PropertyInfo graftStandardOutputLinesMethod = gh_component_type.GetProperty("GraftStandardOutputLines");
            PropertyInfo marshGuids = gh_component_type.GetProperty("MarshGuids");
            PropertyInfo marshInputs = gh_component_type.GetProperty("MarshInputs");
            PropertyInfo marshOutputs = gh_component_type.GetProperty("MarshOutputs");
            PropertyInfo usingStdOutParam = gh_component_type.GetProperty("UsingStandardOutputParam");
            MethodInfo createAttributesMethod = variableParamType.GetMethod("CreateAttributes");
            PropertyInfo prettyNameProperty = variableParamType.GetProperty("PrettyName");
            PropertyInfo toolTipProperty = variableParamType.GetProperty("ToolTip");
            PropertyInfo optionalProperty = variableParamType.GetProperty("Optional");
            PropertyInfo allowTreeAccess = variableParamType.GetProperty("AllowTreeAccess");
            PropertyInfo paramAccessProperty = variableParamType.GetProperty("Access");
            PropertyInfo reverseProperty = variableParamType.GetProperty("Reverse");
            PropertyInfo simplifyProperty = variableParamType.GetProperty("Simplify");
            PropertyInfo typeHintsProperty = variableParamType.GetProperty("TypeHints");
            PropertyInfo dataMappingProperty = variableParamType.GetProperty("DataMapping");
            PropertyInfo hiddenProperty = variableParamType.GetProperty("Hidden");

            // (param name, type string) -> instance guids of the source params
            Dictionary<Tuple<string, string>, List<Guid>> existingParamConnectionsKeysTypeStrVals = new Dictionary<Tuple<string, string>, List<Guid>>();
            // param name -> instance guids of the recipient params
            Dictionary<string, List<Guid>> existingParamConnectionsKeysNamesVals = new Dictionary<string, List<Guid>>();

            // This stays null for a new component, or when the specs could not be read; MergeSpecs
            // then has only newParamSpecs to work from.
            List<ParamSpec> existingSpecsFromExistingComponent = null;

            if (existingComponent != null)
            {
                Func<IGH_Param, string> getParamTypeString;
                if (isRhino8)
                {
                    // The same type-string function must be used here and during reconnection.
                    // Otherwise the (name, type) keys will not match and inputs will lose their
                    // wires.
                    getParamTypeString = p => TypeStr_r8(p, isPython, checkSpecific: true);
                }
                else
                {
                    getParamTypeString = p => TypeStr_r7(p, isPython);
                }


                // The result is (success, error, specs). Each of the three failure shapes is
                // logged and treated as "no existing specs", not as a fatal error.
                var specsInfo = GetParamSpecFromExistingComponent(existingComponent, getParamTypeString, isPython);

                if (specsInfo == null)
                {
                    logger?.Log("GetParamSpecFromExistingComponent was null");
                }
                else if (!specsInfo.Item1)
                {
                    logger?.Log("GetParamSpecFromExistingComponent error", "Error", specsInfo.Item2 ?? "null");
                }
                else if (specsInfo.Item3 == null || !specsInfo.Item3.Any())
                {
                    logger?.Log("Empty list returned from GetParamSpecFromExistingComponent");
                }
                else
                {
                    existingSpecsFromExistingComponent = specsInfo.Item3.ToList();

                    var existingParamsInput = existingComponent.Params.Input.ToList();
                    var existingParamsOutput = existingComponent.Params.Output.ToList();

                    // Inputs are keyed by name plus type string, so a rebuilt input gets its old
                    // sources back only when both are unchanged. For example, ("x", "double") will
                    // not reconnect to a new "x" typed as int.
                    foreach (var p in existingParamsInput)
                    {
                        // typehint
                        string typeStr =
                                isRhino8 ?
                                    TypeStr_r8(p, isPython, checkSpecific: true):
                                    TypeStr_r7(p, isPython);

                        // update Dictionary<(string, string), List<Guid>>
                        var key = Tuple.Create(p.Name, typeStr);
                        // If two inputs share a name and a type string, the later one overwrites
                        // the earlier one's source list.
                        existingParamConnectionsKeysTypeStrVals[key] = p.Sources.Select(s => s.InstanceGuid).ToList();



                    }
                    // Outputs are keyed by name alone, so a renamed output loses its recipients
                    // but a retyped one keeps them.
                    foreach (var p in existingParamsOutput)
                    {
                        // update Dictionary<string, List<Guid>>
                        existingParamConnectionsKeysNamesVals[p.Name] = p.Recipients.Select(s => s.InstanceGuid).ToList();
                    }


                }
            }

            // The static flag stays raised for the whole rebuild. The finally block clears it on
            // every exit, including the early validation returns.
            UpdatingScriptComponents = true;

            // Setup the custom script component on the current page.
            GH_Component scriptComponentObject = null;

            // This picks the first public method named Create that has a parameter called
            // "source". It is invoked as a static method with four arguments: the name, the code,
            // null and true.
            MethodInfo createMethod =
                gh_component_type?.
                GetMethods()?.
                FirstOrDefault(m =>
                    m.Name.Eq("Create") &&
                    m.GetParameters().Any(p => p.Name.Eq("source")));

            // Without a nickname, the name is built from the content format's string form followed
            // by " script".
            string nameToGiveNewComponent = string.IsNullOrEmpty(nickName) ? $"{cf.ToStr()} script" : nickName;
            scriptComponentObject = (GH_Component)createMethod.Invoke(null, new object[] { nameToGiveNewComponent, scriptCode, null, true });


            // Enable the standard output param and marshalling on the script component.
            usingStdOutParam.SetValue(scriptComponentObject, true);
            // Standard output and all three marshalling switches are turned on for every component
            // this method creates.
            marshGuids.SetValue(scriptComponentObject, true);
            marshInputs.SetValue(scriptComponentObject, true);
            marshOutputs.SetValue(scriptComponentObject, true);



            // Add all of the inputs.

            // make sure we get a full set of param specs by combining the newParamSpecs along with the existing specs
            // which contains other details
            List<ParamSpec> specsToUse = MergeSpecs(newParamSpecs, existingSpecsFromExistingComponent);


            List<string> inputParamHintAdjustedOrIgnoredWarnings = new List<string>();
            // Inputs are registered in the order they appear in the merged specs, and that order
            // becomes the component's input order.
            foreach (ParamSpec inputSpec in specsToUse.Where(s => !s.IsOutput))
            {
                // The variable parameter is built through its constructor that takes a single
                // string name.
                IGH_Param inputParam = (IGH_Param)Activator.CreateInstance(variableParamType, inputSpec.Name);

                // The type-hint collection is reached only through reflection. Its Select(string)
                // overload is looked up on the runtime type of the collection.
                var typeHintProp = typeHintsProperty.GetValue(inputParam);


                var selectMethod = typeHintProp.GetType().GetMethod("Select", new Type[] { typeof(string) });

                // The Python names "str" and "float" are mapped to "string" and "double". Every
                // other type string is passed through unchanged.
                string typeName = inputSpec.ParamType.Eq("str") ? "string" : inputSpec.ParamType.Eq("float") ? "double" : inputSpec.ParamType;

                // we will not enforce these types since it's unlikely this matches what the user sees in the dropdown
                if (typeName.Eq("System.Object") || typeName.Eq("object"))
                {
                }
                else
                {
                    try
                    {
                        // If Select throws, the exception arrives wrapped by Invoke. The parameter
                        // then keeps its default hint and a warning names the rejected type.
                        selectMethod.Invoke(typeHintProp, new object[] { typeName });

                    }
                    catch
                    {
                        // if it fails, just leave it as the default type
                        // adjust warning to user about default typehint adjustment
                        warnings.Add($"Adjusted the type hint for input: {inputSpec.Name} from \"{typeName}\" to the default.");
                    }
                }


                simplifyProperty.SetValue(inputParam, inputSpec.Simplify);

                reverseProperty.SetValue(inputParam, inputSpec.Reverse);

                // When the spec has no access set, the input falls back to item access.
                paramAccessProperty.SetValue(inputParam, inputSpec.ParamAccess ?? GH_ParamAccess.item);
                // The flags combine: a spec with both Graft and Flatten set yields Graft | Flatten
                // rather than one or the other.
                GH_DataMapping mapping = GH_DataMapping.None;
                if (inputSpec.Graft)
                    mapping = mapping | GH_DataMapping.Graft;
                if (inputSpec.Flatten)
                    mapping = mapping | GH_DataMapping.Flatten;

                dataMappingProperty.SetValue(inputParam, mapping);

                if (inputSpec.PersistentData != null)
                {
                    // SetPersistentData is bound at run time through dynamic, so the parameter's
                    // own overload is chosen from the runtime type of PersistentData.
                    dynamic inputParamObj = inputParam;
                    inputParamObj.SetPersistentData(inputSpec.PersistentData);


                }
                // Every input is made optional, whatever the spec says.
                optionalProperty.SetValue(inputParam, true);

                // Attributes are created before registration so the parameter can be laid out with
                // the component.
                inputParam.CreateAttributes();

                scriptComponentObject.Params.RegisterInputParam(inputParam);
            }

            // Add all of the outputs.
            List<string> outputParamHintAdjustedOrIgnoredWarnings = new List<string>();
            // Outputs get the same type-hint, Simplify, Reverse and mapping handling as inputs.
            // They get no access level, persistent data or Optional setting.
            foreach (ParamSpec outputSpec in specsToUse.Where(s => s.IsOutput))
            {
                IGH_Param outputParam = (IGH_Param)Activator.CreateInstance(variableParamType, outputSpec.Name);

                var typeHintProp = typeHintsProperty.GetValue(outputParam);
                var selectMethod = typeHintProp.GetType().GetMethod("Select", new Type[] { typeof(string) });
                string typeName = outputSpec.ParamType.Eq("str") ? "string" : outputSpec.ParamType.Eq("float") ? "double" : outputSpec.ParamType;

                // we will not enforce these types since it's unlikely this matches what the user sees in the dropdown
                if (typeName.Eq("System.Object") || typeName.Eq("object"))
                {
                }
                else
                {
                    try
                    {
                        selectMethod.Invoke(typeHintProp, new object[] {
                        typeName});

                    }
                    catch
                    {
                        // if it fails, just leave it as the default type
                        warnings.Add($"Adjusted the type hint for output: {outputSpec.Name} from \"{typeName}\" to the default.");

                    }
                }

                simplifyProperty.SetValue(outputParam, outputSpec.Simplify);
                reverseProperty.SetValue(outputParam, outputSpec.Reverse);
                GH_DataMapping mapping = GH_DataMapping.None;
                if (outputSpec.Graft)
                    mapping = mapping | GH_DataMapping.Graft;
                if (outputSpec.Flatten)
                    mapping = mapping | GH_DataMapping.Flatten;
                dataMappingProperty.SetValue(outputParam, mapping);
                outputParam.CreateAttributes();
                scriptComponentObject.Params.RegisterOutputParam(outputParam);
            }

            // This lets the component settle its variable parameters after registration, and it is
            // skipped when the method does not exist.
            variableParamMaintenance?.Invoke(scriptComponentObject, null);

            scriptComponentObject.ClearData();

            // Attributes must exist before the Pivot is set or the free-spot search runs below.
            if (scriptComponentObject.Attributes == null)
            {
                scriptComponentObject.CreateAttributes();
            }

            if (existingComponent == null)
            {
                // if we are not re-using an existing component (and, in c#/python case, recompiling)
                // then  we want to check to see where it would be nice to put the component so as
                // not to overlay an existing component or obstruct the view from the ui, etc.

                if (x == 0f && y == 0f)  // if the x and y weren't really passed in, then try and find an empty spot
                {
                    // This searches for an unoccupied spot on the document canvas, using the
                    // canvas context's space-finding increment as the step.
                    Helper.ApplyFreeSpotRepositioning(doc, scriptComponentObject, 200, CanvasContext.SpaceFindingIncrement);
                }
                else
                {
                    // otherwise actually move the newly added component to this spot
                    scriptComponentObject.Attributes.Pivot = new PointF(x, y);
                }
            }
            else
            {
                // Pivot is a PointF value, so this test passes whenever the old component has
                // attributes.
                if (existingComponent.Attributes?.Pivot != null)
                {
                    scriptComponentObject.Attributes.Pivot = existingComponent.Attributes.Pivot;
                }

                // The guid is reused only when the old component was actually removed, so the
                // document never holds two objects with the same instance guid.
                if (doc.RemoveObject(existingComponent, false))
                {
                    if (existingCompGuid != null)
                    {
                        // Once it has the old guid, anything that looks up the component by guid
                        // finds the new one.
                        scriptComponentObject.NewInstanceGuid(existingCompGuid.Value);
                    }
                }
            }

            if (!string.IsNullOrEmpty(nickName))
            {
                scriptComponentObject.NickName = nickName;
            }

            // the Tooltip property is not present on older script components, so it is
            // accessed dynamically and this will throw where it does not exist.
            string originalTooltip = ((dynamic)scriptComponentObject).Tooltip;

            // A connection string already in the new component's tooltip overrides the connString
            // argument. Everything after the marker substring is taken as the value.
            if (!String.IsNullOrEmpty(originalTooltip))
            {
                int connStrSubstringIndex = originalTooltip.IndexOf(ConnectionStringSubstring);

                if (connStrSubstringIndex >= 0)
                {
                    connString = originalTooltip.Substring(connStrSubstringIndex + ConnectionStringSubstring.Length);
                }
            }

            // Only leading and trailing CR and LF are trimmed, so inner line breaks in the
            // description stay.
            var tooltip = scriptDescription?.Trim(new char[] { '\r', '\n' });

            // Together with the Join below, description "Adds" and connString "abc" produce
            // "Adds", a blank line, the marker, then "abc", each on its own line.
            if (!String.IsNullOrEmpty(connString) && !String.IsNullOrEmpty(tooltip))
            {
                tooltip += Environment.NewLine;
            }

            if (!String.IsNullOrEmpty(connString))
            {
                // String.Join treats a null tooltip as empty. So with no description, the text
                // starts with a newline, followed by the marker and the connection string.
                tooltip = String.Join(Environment.NewLine, tooltip, ConnectionStringSubstring, connString);
            }

            ((dynamic)scriptComponentObject).Tooltip = tooltip;

            // ensure the new component is on the page.
            if (doc.FindObject(scriptComponentObject.InstanceGuid, true) == null)
            {
                try
                {
                    // An exception while adding is swallowed. The method still continues to
                    // grouping, wiring and expiry.
                    doc.AddObject(scriptComponentObject, true, int.MaxValue);
                }
                catch
                {
                }
            }

            // at some point we found the groups and saved them in groupsOfcomp variable

            if (groupsOfComp != null && groupsOfComp.Any())
            {


                // If the script was a member of groups, add the new script into these.
                foreach (var g in groupsOfComp)
                {
                    // The new component joins every group the old one belonged to, by its guid,
                    // which may be the old component's guid.
                    g.AddObject(scriptComponentObject.InstanceGuid);
                }
            }


            // connect up the params - dealing with name/compatible type pairing
            // and with simple replacement of source/recipient

            if (scriptComponentObject.Params.Input != null && scriptComponentObject.Params.Input.Any())
            {
                var scriptComponentInputs =
                    scriptComponentObject
                    .Params
                    .Input
                    .ToList();

                // Each new input looks up its old sources using a key built the same way as during
                // capture.
                foreach (var sci in scriptComponentInputs)
                {
                    // typehint
                    string typeStr =
                            isRhino8 ?
                                TypeStr_r8(sci, isPython, checkSpecific: true) :
                                TypeStr_r7(sci, isPython);

                    var key = Tuple.Create(sci.Name, typeStr);

                    if (existingParamConnectionsKeysTypeStrVals.ContainsKey(key))
                    {
                        // list of guids of source params
                        var sourceGuids = existingParamConnectionsKeysTypeStrVals[key];

                        foreach (var sourceGuid in sourceGuids)
                        {
                            // A source that is no longer in the document is skipped. A source
                            // already wired is not added twice.
                            var sourceParam = FindParameterByGuid(sourceGuid, doc);

                            if (sourceParam != null && !sci.Sources.Contains(sourceParam))
                            {
                                sci.AddSource(sourceParam);
                            }
                        }
                    }
                } 
            }

            // and the same for outputs

            if (scriptComponentObject.Params.Output != null && scriptComponentObject.Params.Output.Any())
            {
                var scriptComponentOutputs =
                    scriptComponentObject
                    .Params
                    .Output
                    .ToList();

                foreach (var sco in scriptComponentOutputs)
                {
                    var key = sco.Name;

                    // Every parameter that used to receive data from an output of this name is
                    // rewired to the new output.
                    if (existingParamConnectionsKeysNamesVals.ContainsKey(sco.Name))
                    {
                        // list of instance guids of recipient params (to this sco..)
                        var recipientGuids = existingParamConnectionsKeysNamesVals[key];

                        foreach (var recipientGuid in recipientGuids)
                        {
                            var recipientParam = FindParameterByGuid(recipientGuid, doc);

                            // In each recipient, the first source whose name exactly matches the
                            // output name (case-sensitive ==) is dropped before the new output is
                            // attached.
                            if (recipientParam != null)
                            {
                                // connect recipientParam Sources to only sco - lose the old param

                                // remove the old source matching by name
                                var storedOldSource =
                                    recipientParam
                                    .Sources
                                    .FirstOrDefault(
                                        s =>
                                        s.Name == sco.Name
                                        );

                                if (storedOldSource != null)
                                {
                                    recipientParam.RemoveSource(storedOldSource);
                                }

                                recipientParam.AddSource(sco);
                            }
                        }
                    }
                }
            }

            // Expire the component and update the document
            scriptComponentObject.ClearData();
            // The data is cleared and then collected again so the new wiring feeds the first
            // solution.
            scriptComponentObject.CollectData();


            // The guid is read after the possible NewInstanceGuid call, so an update reports the
            // old component's guid.
            newInstanceGuid = scriptComponentObject.InstanceGuid;

            // Passing true makes expiry also recompute the document.
            scriptComponentObject.ExpireSolution(true);



            // A successful call returns null when there are no warnings, not an empty list.
            return new Tuple<bool, List<string>>(true, warnings != null && warnings.Count == 0 ? null : warnings);

        }
        catch (Exception e)
            {
                // Any failure, including a missing reflected member or a failed Create, ends here
                // with the exception message added to the warnings so far.
                warnings.Add($"Error found in creating/updating script component: {e.Message}");
                logger?.Log("Error in CreateOrUpdateScriptComponent", e);

            return new Tuple<bool, List<string>>(false, warnings);

        }
        finally
        {
            // This runs after both success and failure paths, so the flag never stays raised.
            UpdatingScriptComponents = false;
        }



    }




    /// <summary>
    /// Sets the source code of a Rhino 8 Grasshopper scripting component.
    /// </summary>
    /// <param name="scriptComponentObject">The Grasshopper component object where the source code will be set.</param>
    /// <param name="code">The source code to be set.</param>
    /// <param name="compName">The name of the component.</param>
    /// <returns>A tuple where the first item is a boolean indicating success, and the second is an error message if applicable.</returns>
    public static Tuple<bool, string> SetSourceCode_r8(this GH_Component scriptComponentObject, string code, string compName)
    {
        // The work runs on the UI thread. Holding the archive lock also serialises it with any
        // other code that takes the same lock.
        return Helper.RunOnUiThread(
            () =>
            {
                lock (Helper.archiveLock)
                {
                    try
                    {
                        // The component is written under the name "Obj". That same name is used to
                        // extract it again below.
                        GH_Archive archive = new GH_Archive();
                        archive.AppendObject(scriptComponentObject, "Obj");
                        string archiveXmlString = archive.Serialize_Xml();
                        XDocument doc = XDocument.Parse(archiveXmlString);
                        // The script text is stored as UTF-8 bytes in base64. For example, "a"
                        // becomes "YQ==".
                        string base64CodeString = Convert.ToBase64String(Encoding.UTF8.GetBytes(code));

                        // This takes the first chunk named "Script" anywhere in the archive. If
                        // there is none, the call fails without changing the component.
                        XElement scriptChunk =
                            doc
                            .Descendants("chunk")
                            .FirstOrDefault(e => e.Attribute("name")?.Value == "Script");

                        if (scriptChunk == null)
                        {
                            return new Tuple<bool, string>(false, "Unable to find Script chunk");
                        }

                        // Within that chunk, the first item named "Text" holds the encoded source.
                        XElement textContentElement =
                            scriptChunk
                            .Descendants("item")
                            .FirstOrDefault(e => e.Attribute("name")?.Value == "Text");

                        if (textContentElement == null)
                        {
                            return new Tuple<bool, string>(false, "Unable to find 'Text' item inside the 'Script' chunk");
                        }

                        // Only the source text changes. Every other serialized field is written
                        // back as it was read.
                        textContentElement.Value = base64CodeString;

                        bool isParamsDefined = code.Contains("def RunScript(");

                        // The edited XML is read back into the same component object, so the
                        // instance and its place in the document stay the same.
                        archiveXmlString = doc.ToString();

                        GH_Archive newArchive = new GH_Archive();
                        newArchive.Deserialize_Xml(archiveXmlString);
                        newArchive.ExtractObject(scriptComponentObject, "Obj");

                        return new Tuple<bool, string>(true, null);

                    }
                    catch (Exception ex)
                    {
                        // Any serialization or parsing failure is returned as its message instead
                        // of being thrown.
                        return new Tuple<bool, string>(false, ex.Message);
                    }
                }
            }, logger: null);
    }
        #endregion
    }
}
