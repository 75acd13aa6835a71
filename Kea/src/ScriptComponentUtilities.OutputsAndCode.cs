/*
 * Builds output parameters for Grasshopper script components by cloning cached template
 * parameters, and reads or writes the source code held inside C# and Python script components.
 * CreateOutputs_r8 fills the template cache if needed, merges new and existing specs, then clones
 * one template parameter per spec whose type the cache holds. The _r7 methods reach script
 * properties through dynamic binding, so a member missing at run time becomes a caught exception,
 * and each returns a (success, error message) tuple. ExtractCode_r8 instead serialises the
 * component to XML on the UI thread under a shared lock and decodes the script text from it.
 */
using Grasshopper.Kernel;
using Kea.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kea
{

    // This static class provides utility methods for working with Grasshopper script components
    public static partial class ScriptComponentUtilities
    {

        // This function creates the output parameters for the specs from the component type's template and returns them
        public static List<IGH_Param> CreateOutputs_r8(List<ParamSpec> newOutputSpecs, List<ParamSpec> existingOutputSpecs, string componentType, ILogger logger)
        {
            List<IGH_Param> outputs = new List<IGH_Param>();
            try
            {
                // Called before any templateOutputs lookup so the cache is filled on first use.
                PopulateFromTemplateIfNecessary(logger);
                
                // Return null if the component type doesn't exist in the cache
                if (!templateOutputs.ContainsKey(componentType))
                {
                    // An unknown component type yields null, while a known type whose specs all
                    // miss the cache yields an empty list.
                    return null;
                }

                // Determine whether this is a Python script component
                bool isPython = componentType.EndsWith("IronPython2Component") || componentType.EndsWith("Python3Component");

                // Merge the new specs with the existing specs:
                List<ParamSpec> outputSpecs = MergeSpecs(newOutputSpecs, existingOutputSpecs);


                // Iterate over the specs and create the outputs
                List<string> outputsUsed = new List<string>();
                for (int i = 0; i < outputSpecs.Count; i++)
                {
                    ParamSpec spec = outputSpecs[i];
                    // A null, empty or "object" type maps to "System.Object" before ToPascalCase,
                    // so untyped outputs share one template entry.
                    string key = (string.IsNullOrEmpty(spec.ParamType) || spec.ParamType.Eq("object")) ? "System.Object" : spec.ParamType;
                    key = key.ToPascalCase();
                    // Specs whose type has no template are skipped without error, so the result
                    // can hold fewer parameters than outputSpecs.
                    if (templateOutputs[componentType].ContainsKey(key)){

                        outputsUsed.Add(key);  // Track which cached outputs have been reused

                        // Clone the parameter and set its name, nickname, and data settings
                        var clone = templateOutputs[componentType][key].CloneGhObject(logger);
                        if (clone is IGH_Param param)
                        {
                            // Gives the clone its own identity so it does not share an instance id
                            // with the cached template or with other clones of it.
                            param.NewInstanceGuid();
                            // Name and NickName both take the spec name.
                            param.Name = spec.Name;
                            param.NickName = spec.Name;
                            param.Simplify = spec.Simplify;
                            param.Reverse = spec.Reverse;

                            // Toggle on flattening if the spec requests it
                            if (spec.Flatten)
                            {
                                // Flags are OR-ed in, so a spec asking for both Flatten and Graft
                                // ends up with both bits set.
                                param.DataMapping |= GH_DataMapping.Flatten;
                            }
                            if (spec.Graft)
                            {
                                param.DataMapping |= GH_DataMapping.Graft;
                            }
                            param.Name = spec.Name;

                            outputs.Add(param);
                        }
                    }
                }

                return outputs;
            } catch (System.Exception e) { 
                if (logger != null)
                {
                    // The exception is logged only when a logger is supplied; either way the
                    // method then returns null.
                    logger.Log("Error in CreateOutputs_r8", e, "ComponentType", componentType);
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the body, additional code and usings in that order, so a failure partway leaves
        /// the earlier parts already set on the component.
        /// </summary>
        public static Tuple<bool, string> SetCSharpSourceCode_r7(this GH_Component scriptComponentObject, string scriptCode, string additionalCode, string usingsCode)
        {
            try
            {
                ((dynamic)scriptComponentObject).ScriptSource.ScriptCode = scriptCode;
                ((dynamic)scriptComponentObject).ScriptSource.AdditionalCode = additionalCode;
                ((dynamic)scriptComponentObject).ScriptSource.UsingCode = usingsCode;
                return new Tuple<bool, string>(true, null);
            }
            catch (System.Exception e)
            {
                return new Tuple<bool, string>(false, e.Message);
            }
    }

        /// <summary>
        /// Python components hold their whole script in a single Code property.
        /// </summary>
        public static Tuple<bool, string> SetPythonSourceCode_r7(this IGH_Component scriptComponentObject, string scriptCode)
        {
            try
            {
                ((dynamic)scriptComponentObject).Code = scriptCode;
                return new Tuple<bool, string>(true, null);
            }
            catch (System.Exception e)
            {
                return new Tuple<bool, string>(false, e.Message);
            }
        }

        public static Tuple<bool, string> ExtractCSharpCode_r7(this IGH_Component scriptComponentObject, out string scriptCode, out string additionalCode, out string usingsCode)
        {
            // Outputs start as null so they are defined even when the dynamic read throws.
            scriptCode = null;
            additionalCode = null;
            usingsCode = null;
            try
            {
                // With the null-conditional reads, a missing ScriptSource gives null strings while
                // still reporting success.
                scriptCode = ((dynamic)scriptComponentObject)?.ScriptSource?.ScriptCode;
                additionalCode = ((dynamic)scriptComponentObject)?.ScriptSource?.AdditionalCode;
                usingsCode = ((dynamic)scriptComponentObject)?.ScriptSource?.UsingCode;
                return new Tuple<bool, string>(true, null);
            }
            catch (System.Exception e)
            {
                return new Tuple<bool, string>(false, e.Message);
            }
        }

        public static Tuple<bool, string> ExtractPythonCode_r7(this IGH_Component scriptComponentObject, out string scriptCode)
        {
            scriptCode = null;
            try
            {
                // Any binding failure here is returned as the message with scriptCode left null.
                scriptCode = ((dynamic)scriptComponentObject).Code;
                return new Tuple<bool, string>(true, null);
            }
            catch (System.Exception e)
            {
                return new Tuple<bool, string>(false, e.Message);
            }
        }

        /// <summary>
        /// Reads the script from the component's serialised form rather than from its properties,
        /// so it needs no knowledge of the component's script type.
        /// </summary>
        public static Tuple<bool, string> ExtractCode_r8(this IGH_Component scriptComponentObject, out string scriptCode)
        {
            scriptCode = null;
            if (scriptComponentObject == null)
            {
                // A null component is rejected up front, before any UI-thread work is scheduled.
                return new Tuple<bool, string>(false, "Component object to extract code from is null");
            }

            // The lambda's three-part tuple carries success, error message and decoded code back
            // from the UI thread.
            var result = Helper.RunOnUiThread(() =>
            {
                // Holding Helper.archiveLock keeps this archive work from running at the same time
                // as other code that takes the same lock.
                lock (Helper.archiveLock)
                {
                    try
                    {
                        GH_IO.Serialization.GH_Archive archive = new GH_IO.Serialization.GH_Archive();
                        archive.AppendObject(scriptComponentObject, "Obj");
                        var xmlDoc = System.Xml.Linq.XDocument.Parse(archive.Serialize_Xml());
                        // Takes the first chunk named "Script" and, inside it, the first item
                        // named "Text", whose value is Base64 text.
                        var chunk = xmlDoc.Descendants("chunk").FirstOrDefault(e => e.Attribute("name")?.Value == "Script");
                        if (chunk != null)
                        {
                            var item = chunk.Descendants("item").FirstOrDefault(e => e.Attribute("name")?.Value == "Text");
                            if (item != null)
                            {
                                string base64code = item.Value.Trim();
                                // Invalid Base64 throws here and is returned as a failure carrying
                                // the exception message.
                                var readableCode = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64code));
                                return new Tuple<bool, string, string>(true, null, readableCode);
                            }
                        }
                        return new Tuple<bool, string, string>(false, "Unable to find script item in the serialised XML form", null);
                    }
                    catch (System.Exception e)
                    {
                        return new Tuple<bool, string, string>(false, e.Message, null);
                    }
                }
            });
            // scriptCode stays null when the decoded text is empty, even though success is
            // reported.
            if (result != null && !string.IsNullOrEmpty(result.Item3))
            {
                scriptCode = result.Item3;
            }
            return new Tuple<bool, string>(result.Item1, result.Item2);
        }
    }
}
