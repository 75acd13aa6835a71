// Stand-in for Grasshopper's kernel: document objects, parameters, components and documents,
// with the behaviour the plug-in relies on (wires, groups, selection, archives, solutions).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    [Flags] public enum GH_DataMapping { None = 0, Flatten = 1, Graft = 2 }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_LoadingInstruction { Proceed, Abort }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        void ExpireLayout();
    }

    public class GH_Attributes : IGH_Attributes
    {
        public RectangleF Bounds { get; set; } = new RectangleF(0, 0, 100, 60);
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
        /// <summary>
        /// Does nothing here, so Bounds keeps its fixed 100 by 60 default; Grasshopper's attributes
        /// recompute their bounds when the layout is expired.
        /// </summary>
        public void ExpireLayout() { }
    }

    public interface IGH_DocumentObject : GH_ISerializable
    {
        Guid InstanceGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        void NewInstanceGuid();
        void NewInstanceGuid(Guid id);
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; set; }
        bool Reverse { get; set; }
        bool Simplify { get; set; }
        GH_DataMapping DataMapping { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
        void ClearData();
        void CollectData();
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        internal GH_Document document;
        internal IGH_DocumentObject owner;

        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public IGH_Attributes Attributes { get; set; }
        public bool Expired { get; private set; }

        public virtual void CreateAttributes() => Attributes = new GH_Attributes();
        public void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();
        public void NewInstanceGuid(Guid id) => InstanceGuid = id;
        public GH_Document OnPingDocument() => document ?? owner?.OnPingDocument();

        public virtual void ExpireSolution(bool recompute)
        {
            // Only this object is marked expired, whereas Grasshopper also expires the objects
            // downstream of it.
            Expired = true;
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal void Solved() => Expired = false;

        public virtual bool Write(GH_Chunk writer)
        {
            writer.SetString("InstanceGuid", InstanceGuid.ToString());
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("Description", Description);
            return true;
        }

        public virtual bool Read(GH_Chunk reader)
        {
            InstanceGuid = reader.Get("InstanceGuid", InstanceGuid);
            Name = reader.GetString("Name");
            NickName = reader.GetString("NickName");
            Description = reader.GetString("Description");
            return true;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        public string Message { get; set; }
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        public void ClearRuntimeMessages() => messages.Clear();
        /// <summary>
        /// Both are empty here, whereas in Grasshopper ClearData drops an object's computed data
        /// and CollectData gathers data from its sources.
        /// </summary>
        public virtual void ClearData() { }
        public virtual void CollectData() { }
    }

    public class GH_Param : GH_ActiveObject, IGH_Param
    {
        public GH_ParamAccess Access { get; set; }
        public bool Reverse { get; set; }
        public bool Simplify { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public IList<IGH_Param> Recipients { get; } = new List<IGH_Param>();
        public GH_Structure<IGH_Goo> PersistentData { get; private set; } = new GH_Structure<IGH_Goo>();

        public void SetPersistentData(GH_Structure<IGH_Goo> data) => PersistentData = data?.Duplicate() ?? new GH_Structure<IGH_Goo>();

        public void AddSource(IGH_Param source)
        {
            Sources.Add(source);
            source.Recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            Sources.Remove(source);
            source.Recipients.Remove(this);
        }

        internal void Isolate()
        {
            foreach (var s in Sources.ToList()) RemoveSource(s);
            foreach (var r in Recipients.ToList()) r.RemoveSource(this);
        }

        public override bool Write(GH_Chunk writer)
        {
            base.Write(writer);
            writer.SetString("Access", Access.ToString());
            writer.SetString("Reverse", Reverse.ToString());
            writer.SetString("Simplify", Simplify.ToString());
            writer.SetString("Optional", Optional.ToString());
            writer.SetString("Mapping", DataMapping.ToString());
            PersistentData.Write(writer.CreateChunk("PersistentData"));
            return true;
        }

        public override bool Read(GH_Chunk reader)
        {
            base.Read(reader);
            Access = reader.Get("Access", Access);
            Reverse = reader.Get("Reverse", Reverse);
            Simplify = reader.Get("Simplify", Simplify);
            Optional = reader.Get("Optional", Optional);
            DataMapping = reader.Get("Mapping", DataMapping);
            PersistentData = GH_Structure<IGH_Goo>.Read(reader.FindChunk("PersistentData"));
            return true;
        }
    }

    public class GH_ComponentParamServer
    {
        readonly IGH_Component owner;
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public GH_ComponentParamServer(IGH_Component owner) { this.owner = owner; }

        public bool RegisterInputParam(IGH_Param p) { Own(p); Input.Add(p); return true; }
        public bool RegisterOutputParam(IGH_Param p) { Own(p); Output.Add(p); return true; }
        public bool UnregisterInputParameter(IGH_Param p) => Input.Remove(p);
        public bool UnregisterOutputParameter(IGH_Param p) => Output.Remove(p);

        void Own(IGH_Param p)
        {
            if (p is GH_DocumentObject o) o.owner = owner;
            if (p.Attributes == null) p.CreateAttributes();
        }
    }

    public class GH_Component : GH_ActiveObject, IGH_Component
    {
        public GH_ComponentParamServer Params { get; }

        public GH_Component() { Params = new GH_ComponentParamServer(this); }

        public override bool Write(GH_Chunk writer)
        {
            base.Write(writer);
            WriteParams(writer.CreateChunk("ParameterData"), "Input", Params.Input);
            WriteParams(writer.FindChunk("ParameterData"), "Output", Params.Output);
            return true;
        }

        static void WriteParams(GH_Chunk chunk, string side, List<IGH_Param> ps)
        {
            foreach (var p in ps)
            {
                var c = chunk.CreateChunk(side);
                c.SetString("Type", p.GetType().AssemblyQualifiedName);
                p.Write(c);
            }
        }

        public override bool Read(GH_Chunk reader)
        {
            base.Read(reader);
            Params.Input.Clear();
            Params.Output.Clear();
            foreach (var c in reader.FindChunk("ParameterData").Chunks)
            {
                var p = (IGH_Param)Activator.CreateInstance(Type.GetType(c.GetString("Type"), true));
                p.Read(c);
                if (c.Name == "Input") Params.RegisterInputParam(p); else Params.RegisterOutputParam(p);
            }
            return true;
        }
    }

    public class GH_SolutionEventArgs : EventArgs { }

    public class GH_Document
    {
        public static bool EnableSolutions { get; set; } = true;

        readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();

        public Guid DocumentID { get; } = Guid.NewGuid();
        public string FilePath { get; set; }
        public IList<IGH_DocumentObject> Objects => objects.AsReadOnly();

        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = int.MaxValue)
        {
            if (obj.Attributes == null) obj.CreateAttributes();
            objects.Insert(Math.Min(Math.Max(0, index), objects.Count), obj);
            if (obj is GH_DocumentObject o) o.document = this;
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!objects.Remove(obj)) return false;
            if (obj is GH_DocumentObject o) o.document = null;
            var ps = obj is IGH_Component c ? c.Params.Input.Concat(c.Params.Output) : new[] { obj as IGH_Param };
            foreach (var p in ps.OfType<GH_Param>()) p.Isolate();
            return true;
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            var all = topLevelOnly ? objects : objects.Concat(objects.OfType<IGH_Component>().SelectMany(c => c.Params.Input.Concat(c.Params.Output)));
            return all.FirstOrDefault(o => o.InstanceGuid == id);
        }

        public IGH_Component FindComponent(Guid id) => objects.OfType<IGH_Component>().FirstOrDefault(c => c.InstanceGuid == id);

        public List<IGH_DocumentObject> SelectedObjects() => objects.Where(o => o.Attributes?.Selected == true).ToList();

        /// <summary>Solves the expired objects (this stand-in runs no scripts) and raises SolutionEnd.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            // The expireAllObjects argument is ignored, whereas Grasshopper expires every object
            // first when it is true.
            if (!EnableSolutions) return;
            foreach (var o in objects.OfType<GH_DocumentObject>()) o.Solved();
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs());
        }

        /// <summary>After the delay, on the UI thread: calls the callback, then runs a solution.</summary>
        public void ScheduleSolution(int delay, Action<GH_Document> callback)
        {
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, delay) };
            timer.Tick += (s, e) =>
            {
                timer.Dispose();
                callback?.Invoke(this);
                NewSolution(false);
            };
            timer.Start();
        }
    }

    public class GH_DocumentServer
    {
        public List<GH_Document> Documents { get; } = new List<GH_Document>();
        public void AddDocument(GH_Document doc) => Documents.Add(doc);
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public interface IGH_TypeHint
    {
        string TypeName { get; }
    }

    /// <summary>Rhino 7's script variable parameter: a parameter with a type hint.</summary>
    public class Param_ScriptVariable : GH_Param
    {
        public IGH_TypeHint TypeHint { get; set; }

        public override bool Write(GH_IO.Serialization.GH_Chunk writer)
        {
            base.Write(writer);
            writer.SetString("TypeHint", TypeHint?.GetType().AssemblyQualifiedName);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_Chunk reader)
        {
            base.Read(reader);
            var hint = reader.GetString("TypeHint");
            TypeHint = hint == null ? null : (IGH_TypeHint)Activator.CreateInstance(Type.GetType(hint, true));
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_Group : GH_DocumentObject
    {
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
        public void RemoveObject(Guid id) => ObjectIDs.Remove(id);

        public override bool Write(GH_IO.Serialization.GH_Chunk writer)
        {
            base.Write(writer);
            writer.SetString("ObjectIDs", string.Join(";", ObjectIDs));
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_Chunk reader)
        {
            base.Read(reader);
            ObjectIDs.Clear();
            ObjectIDs.AddRange(reader.GetString("ObjectIDs").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse));
            return true;
        }
    }

    /// <summary>
    /// Holds no inner document, unlike Grasshopper's cluster, which wraps one.
    /// </summary>
    public class GH_Cluster : GH_Component { }
}

// Namespaces the plug-in only names in `using` directives.
namespace Grasshopper.Kernel.Attributes { internal static class Namespace { } }
namespace Grasshopper.Kernel.Undo { internal static class Namespace { } }
namespace Grasshopper.Kernel.Undo.Actions { internal static class Namespace { } }
