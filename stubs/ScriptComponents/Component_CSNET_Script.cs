// Stand-in for Rhino 7's C# script component (ScriptComponents): keeps its script parts, its
// description and its parameters, and writes them through the archive. It runs no scripts.
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace ScriptComponents
{
    public class ScriptSource
    {
        public string ScriptCode { get; set; }
        public string UsingCode { get; set; }
        public string AdditionalCode { get; set; }
    }

    public class Component_CSNET_Script : GH_Component
    {
        public ScriptSource ScriptSource { get; } = new ScriptSource();

        /// <summary>The component's description, shown as its tooltip.</summary>
        public string TooltipDesc { get => Description; set => Description = value; }

        public Component_CSNET_Script()
        {
            Name = NickName = "C#";
            Description = "A C#.NET scriptable component";
            foreach (var name in new[] { "x", "y" }) Params.RegisterInputParam(new Param_ScriptVariable { Name = name, NickName = name });
            foreach (var name in new[] { "out", "A" }) Params.RegisterOutputParam(new Param_ScriptVariable { Name = name, NickName = name });
        }

        public override bool Write(GH_Chunk writer)
        {
            base.Write(writer);
            var script = writer.CreateChunk("Script");
            script.SetString("ScriptCode", ScriptSource.ScriptCode);
            script.SetString("UsingCode", ScriptSource.UsingCode);
            script.SetString("AdditionalCode", ScriptSource.AdditionalCode);
            return true;
        }

        public override bool Read(GH_Chunk reader)
        {
            base.Read(reader);
            var script = reader.FindChunk("Script");
            ScriptSource.ScriptCode = script.GetString("ScriptCode");
            ScriptSource.UsingCode = script.GetString("UsingCode");
            ScriptSource.AdditionalCode = script.GetString("AdditionalCode");
            return true;
        }
    }
}
