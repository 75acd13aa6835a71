// Stand-in for Rhino 8's script-component plug-in (RhinoCodePluginGH): C#, IronPython 2 and
// Python 3 components that keep their script, tooltip and parameters and write them through the
// archive (the script is item "Text" of chunk "Script", base64 of UTF-8). They run no scripts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using RhinoCodePluginGH.Parameters;

namespace RhinoCodePluginGH.Components
{
    public abstract class ScriptComponent : GH_Component
    {
        string text = "";

        public string Tooltip { get; set; }
        public bool UsingStandardOutputParam { get; set; }
        public bool GraftStandardOutputLines { get; set; }
        public bool MarshGuids { get; set; }
        public bool MarshInputs { get; set; }
        public bool MarshOutputs { get; set; }

        /// <summary>A new component as the editor makes it: inputs x and y, outputs out and a.</summary>
        protected ScriptComponent(string nickName, string tooltip)
        {
            Name = NickName = nickName;
            Tooltip = tooltip;
            foreach (var name in new[] { "x", "y" }) Params.RegisterInputParam(new ScriptVariableParam(name));
            foreach (var name in new[] { "out", "a" }) Params.RegisterOutputParam(new ScriptVariableParam(name));
        }

        /// <summary>A component made from a script, with no parameters yet.</summary>
        protected static T Create<T>(string name, string source) where T : ScriptComponent, new()
        {
            var component = new T();
            component.Params.Input.Clear();
            component.Params.Output.Clear();
            component.Name = component.NickName = name;
            component.SetSource(source);
            return component;
        }

        public void SetSource(string source) => text = source ?? "";
        public void VariableParameterMaintenance() { }

        public override bool Write(GH_Chunk writer)
        {
            base.Write(writer);
            writer.SetString("Tooltip", Tooltip);
            writer.CreateChunk("Script").SetString("Text", Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
            return true;
        }

        public override bool Read(GH_Chunk reader)
        {
            base.Read(reader);
            Tooltip = reader.GetString("Tooltip");
            text = Encoding.UTF8.GetString(Convert.FromBase64String(reader.FindChunk("Script").GetString("Text")));
            return true;
        }
    }

    public class CSharpComponent : ScriptComponent
    {
        public CSharpComponent() : base("C#", "C# scripting component") { }
        public static CSharpComponent Create(string name, string source, string path, bool initialise) => Create<CSharpComponent>(name, source);
    }

    public class IronPython2Component : ScriptComponent
    {
        public IronPython2Component() : base("IPy2", "IronPython 2 scripting component") { }
        public static IronPython2Component Create(string name, string source, string path, bool initialise) => Create<IronPython2Component>(name, source);
    }

    public class Python3Component : ScriptComponent
    {
        public Python3Component() : base("Py3", "Python 3 scripting component") { }
        public static Python3Component Create(string name, string source, string path, bool initialise) => Create<Python3Component>(name, source);
    }
}

namespace RhinoCodePluginGH.Parameters
{
    public class ScriptTypeHint
    {
        public string TypeName { get; }
        public Type TargetType { get; }
        public ScriptTypeHint(string typeName, Type targetType) { TypeName = typeName; TargetType = targetType; }
    }

    /// <summary>The type hints a script parameter offers, one of them selected.</summary>
    public class ScriptTypeHints
    {
        /// <summary>
        /// Point3d, Vector3d, Line, Plane, Curve and Brep target object in this stub, whereas Rhino
        /// maps them to its own geometry types, so Select finds them only by their names.
        /// </summary>
        static readonly List<ScriptTypeHint> known = new List<ScriptTypeHint>
        {
            new ScriptTypeHint("object", typeof(object)), new ScriptTypeHint("int", typeof(int)),
            new ScriptTypeHint("double", typeof(double)), new ScriptTypeHint("string", typeof(string)),
            new ScriptTypeHint("bool", typeof(bool)), new ScriptTypeHint("DateTime", typeof(DateTime)),
            new ScriptTypeHint("Color", typeof(System.Drawing.Color)), new ScriptTypeHint("Guid", typeof(Guid)),
            new ScriptTypeHint("Point3d", typeof(object)), new ScriptTypeHint("Vector3d", typeof(object)),
            new ScriptTypeHint("Line", typeof(object)), new ScriptTypeHint("Plane", typeof(object)),
            new ScriptTypeHint("Curve", typeof(object)), new ScriptTypeHint("Brep", typeof(object)),
        };

        ScriptTypeHint selected = known[0];

        /// <summary>Selects a hint by its name or its .NET type name; an unknown name throws.</summary>
        public void Select(string name)
        {
            selected = known.FirstOrDefault(h => string.Equals(h.TypeName, name, StringComparison.OrdinalIgnoreCase)
                                              || (h.TargetType != typeof(object) && h.TargetType.FullName == name))
                ?? throw new ArgumentException($"Unknown type hint '{name}'");
        }

        public ScriptTypeHint GetSelected() => selected;
    }

    public class ScriptVariableParam : GH_Param
    {
        public ScriptVariableParam() { }
        public ScriptVariableParam(string name) { Name = NickName = name; }

        public string PrettyName { get; set; }
        public string ToolTip { get; set; }
        public bool AllowTreeAccess { get; set; } = true;
        public bool Hidden { get; set; }
        public ScriptTypeHints TypeHints { get; } = new ScriptTypeHints();
        public ScriptTypeHint Converter => TypeHints.GetSelected();

        public override bool Write(GH_Chunk writer)
        {
            base.Write(writer);
            writer.SetString("TypeHint", Converter.TypeName);
            return true;
        }

        public override bool Read(GH_Chunk reader)
        {
            base.Read(reader);
            TypeHints.Select(reader.GetString("TypeHint"));
            return true;
        }
    }
}
