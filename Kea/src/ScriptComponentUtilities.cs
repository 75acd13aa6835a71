/*
 * Loads script-component templates and converts between Grasshopper script-component types and
 * their language and Rhino generation. PopulateFromTemplate reads an embedded XML archive on the
 * UI thread while holding a shared lock. It builds one component for each root chunk and caches
 * that component's input and output parameters by nickname, keyed by type name. The other helpers
 * create a blank component once its plugin library is loaded, derive type-hint strings from Rhino
 * 8 or Rhino 7 parameters, and map a component's full type name to a ContentFormat and back.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Kea.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Grasshopper;
using System.ComponentModel.Design;
using System.Xml.Linq;
using GH_IO;
using Rhino;


namespace Kea
{
  /// <summary>
  /// These utilities were originally e.g. if x is CSharpComponent => ...
  /// However, trying them out in the component's constructor gives an error saying that the type does not
  /// exist.
  /// </summary>
  public static partial class ScriptComponentUtilities
  {

    // Cached template parameters
    public static Dictionary<string, Dictionary<string, IGH_Param>> templateInputs;
    /// <summary>
    /// Output keys are nicknames with trailing underscores trimmed, so they can differ from the
    /// parameter's own NickName.
    /// </summary>
    public static Dictionary<string, Dictionary<string, IGH_Param>> templateOutputs;

    // Populate the template code and settings
    public static Tuple<bool, string> PopulateFromTemplate(ILogger logger)
    {
      // Both caches are replaced before the UI-thread work runs, so after a failed load they stay
      // empty or only partly filled.
      templateInputs = new Dictionary<string, Dictionary<string, IGH_Param>>();
      templateOutputs = new Dictionary<string, Dictionary<string, IGH_Param>>();
      // only do this on the UI thread
      return Helper.RunOnUiThread(() =>
      {
        // Helper.archiveLock serializes this archive work with other code that takes the same
        // lock.
        lock (Helper.archiveLock)
        {

          try
          {

            GH_Archive archive = new GH_Archive();
            string content = null;

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();


            // If the resource is missing, the null stream makes the StreamReader constructor
            // throw, and the catch below turns that into a failure tuple.
            using (Stream? stream = assembly.GetManifestResourceStream("Kea.RhinoCodePluginGH.Components.Template.xml"))
            {
              using (StreamReader sr = new StreamReader(stream))
              {
                content = sr.ReadToEnd();
              }
            }

            if (string.IsNullOrEmpty(content))
            {
              var msg = "Unable to find template file";
              logger?.Log(msg);
              return new Tuple<bool, string>(false, msg);
            }
        

            archive.Deserialize_Xml(content);

            // Each root chunk name is read as a full type name inside the RhinoCodePluginGH
            // assembly.
            var typeNamesStr = new List<string>(archive.GetRootNode.Chunks.Select(c => c.Name));
            for (int i = 0; i < typeNamesStr.Count; ++i)
            {
              // An unresolvable name gives a null type, so Activator throws and the whole load
              // fails through the catch.
              var obj = (GH_Component)Activator.CreateInstance(Type.GetType($"{typeNamesStr[i]}, RhinoCodePluginGH"));
              archive.ExtractObject(obj, typeNamesStr[i]);
              templateInputs.Add(typeNamesStr[i], new Dictionary<string, IGH_Param>());
              foreach (var param in obj.Params.Input)
              {
                // Dictionary.Add throws on a duplicate nickname, which aborts the whole load
                // rather than skipping the parameter.
                templateInputs[typeNamesStr[i]].Add(param.NickName, param);
              }
              templateOutputs.Add(typeNamesStr[i], new Dictionary<string, IGH_Param>());
              foreach (var param in obj.Params.Output)
              {
                // Trimming makes outputs "a_" and "a" share the key "a", so the second Add throws.
                templateOutputs[typeNamesStr[i]].Add(param.NickName.TrimEnd('_'), param);
              }
            }

    
            return new Tuple<bool, string>(true, null);
          }
          catch (Exception ex)
          {
            logger?.Log("Error in PopulateFromTemplate", ex);
            return new Tuple<bool, string>(false, ex.Message);
          }
        }
      }, true, null);

    }

    /// <summary>
    /// Returns (true, null) with newObj set, or (false, message) with newObj null; the type is
    /// resolved as "typeName, library" only after the library is loaded.
    /// </summary>
    public static Tuple<bool, string> CreateBlankScriptComponentObject(string library, string typeName, ILogger logger, out GH_Component newObj)
    {
      newObj = null;
      try
      {
        var libManager = Extensions.EnsureGrasshopperPluginLoaded(library, logger);

        // A null Item1 means the plugin could not be loaded, and Item2 carries the reason.
        if (libManager.Item1 !=  null)
        {
          var type = Type.GetType(typeName + ", " +library);

          newObj = (GH_Component)Activator.CreateInstance(type);
          return new Tuple<bool, string>(true, null);
        }
        else
        {
          return new Tuple<bool, string>(false, libManager.Item2);
        }
      }
      catch (Exception ex)
      {
        return new Tuple<bool, string>(false, ex.Message);
      }   

    }


    /// <summary>
    /// Uses dynamic binding so Rhino 8 parameter members are resolved at runtime; the selected type
    /// hint wins when checkSpecific is set, otherwise the converter's type name is used.
    /// </summary>
    static string TypeStr_r8(IGH_Param p, bool isPython, bool checkSpecific)
    {
      string? s = null;
      dynamic dp = p;
      if (checkSpecific)
      {
        // updated to a get selected strings approach
        try
        {
          // Binding errors from parameters that lack TypeHints are swallowed, so s stays null and
          // the fallback applies.
          s = dp?.TypeHints.GetSelected().TypeName;
        }
        catch (Exception)
        {
        }
      }

      if (s == null)
      {
        // Python reads the converter's TypeName and C# its target type's full name; with no
        // converter the result is "object" or "System.Object".
        s = isPython ? (dp?.Converter?.TypeName ?? "object") : (dp?.Converter?.TargetType.FullName ?? "System.Object");
      }

      // No hint reads as the language's own object type, as the fallback above does.
      if (s.Eq("no type hint"))
        s = isPython ? "object" : "System.Object";

      // For example, a Python hint of "string" becomes "str", while C# keeps "string".
      if (isPython && s.Eq("string"))
        s = "str";

      return s;
    }

    /// <summary>
    /// Only Param_ScriptVariable carries a type hint; any other parameter gets the language's
    /// generic object name.
    /// </summary>
    static string TypeStr_r7(IGH_Param p, bool isPython)
    {
      if (p is Param_ScriptVariable variable)
      {
        if (isPython)
        {
          string ret = variable.TypeHint?.TypeName;
          // In Python, "System.Object" is reported as "object", and other hint names fall through
          // unchanged.
          if (ret.Eq("System.Object"))
            return "object";
        }

        var typeName = variable.TypeHint?.TypeName;

        if (typeName == null)
        {
          return isPython ? "object" : "System.Object";
        }
        return typeName;
      }
      else
      {
        return isPython ? "object" : "System.Object";
      }

    }

    /// <summary>
    /// For a type named "RhinoCodePluginGH.Components.CSharpComponent", libName is
    /// "RhinoCodePluginGH" and compType is the full name.
    /// </summary>
    public static bool InfoFromScriptComponent(this IGH_Component existingComponent,
      out ContentFormat cf, 
      out bool isPython,
      out bool isRhino8,
      out string libName,
       out string compType
      )
    {
      cf = default;
      isPython = false;
      isRhino8 = false;
      compType = null;
      libName = null;
      var t = existingComponent?.GetType();
      var tStr = t?.FullName;
      if (string.IsNullOrEmpty(tStr))
        return false;

      var firstDot = tStr.IndexOf('.');
      libName = tStr.Substring(0, firstDot);

      compType = tStr;

      return ComponentTypeToContentFormatIsPython(compType, out cf, out isPython, out isRhino8);
    }

    /// <summary>
    /// Always returns true; a type matching no rule keeps cf at its default value and isPython
    /// false.
    /// </summary>
    static bool ComponentTypeToContentFormatIsPython(string compType, out ContentFormat cf, out bool isPython, out bool isRhino8)
    {

     
      cf = default;
      isPython = false;

      isRhino8 = compType.StartsWith("RhinoCodePluginGH");

      // The C# test runs first, so a name matching both a C# rule and a Python rule is treated as
      // C#.
      if (compType.StartsWith("ScriptComponents") || compType.EndsWith("CSharpComponent"))
      {
        isPython = false;
        cf = ContentFormat.CSharp;
      }
      else if (compType.StartsWith("GhPython") || compType.EndsWith("IronPython2Component"))
      {
        isPython = true;
        cf = ContentFormat.IronPython;
      }
      else if (compType.EndsWith("Python3Component"))
      {
        isPython = true;
        cf = ContentFormat.Python3;
      }
      return true;
    }

    public static bool ContentFormatToLibNameCompType(ContentFormat cf, bool isRhino8,
      out string libName,
      out string compType)
    {
      libName = null;
      compType = null;
      // No Rhino 7 type is mapped for Python3, so compType and libName stay null while the method
      // still returns true.
      if (!isRhino8)
      {
        if (cf == ContentFormat.CSharp)
        {
          compType = csR7CompName;

        }
        else if (cf == ContentFormat.IronPython)
        {
          compType = pyCompName;
        }
      }
      else
      {
        if (cf == ContentFormat.CSharp)
        {
          compType = csR8CompName;
        }
        else if (cf == ContentFormat.IronPython)
        {
          compType = py2CompName;
        }
        else if (cf == ContentFormat.Python3)
        {
          compType = py3CompName;
        }
      }



      if (!string.IsNullOrEmpty(compType))
      {
        // The library name is the text before the first dot, for example "A.B.C" gives "A".
        libName = compType.Split('.').First();
      }

      return true;
    }


  }
}
