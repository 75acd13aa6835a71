// Stand-in for Rhino 7's GhPython plug-in: a Python component that keeps its code and parameters
// and writes them through the archive, and GhPython's own type hints. It runs no scripts.
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Parameters.Hints;

namespace GhPython.Component
{
    public class ZuiPythonComponent : GH_Component
    {
        public string Code { get; set; }

        public ZuiPythonComponent()
        {
            Name = NickName = "Python";
            foreach (var name in new[] { "x", "y" }) Params.RegisterInputParam(new Param_ScriptVariable { Name = name, NickName = name });
            foreach (var name in new[] { "out", "a" }) Params.RegisterOutputParam(new Param_ScriptVariable { Name = name, NickName = name });
        }

        public override bool Write(GH_Chunk writer)
        {
            base.Write(writer);
            writer.CreateChunk("Script").SetString("Code", Code);
            return true;
        }

        public override bool Read(GH_Chunk reader)
        {
            base.Read(reader);
            Code = reader.FindChunk("Script").GetString("Code");
            return true;
        }
    }

    public class NewFloatHint : GH_TypeHint { public NewFloatHint() : base("float") { } }
    public class NewStrHint : GH_TypeHint { public NewStrHint() : base("str") { } }
    public class GhDocGuidHint : GH_TypeHint { public GhDocGuidHint() : base("guid") { } }
}
