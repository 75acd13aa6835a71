// Stand-in for Grasshopper's data types: goo values, data trees and type hints.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T Value { get; set; }
        protected GH_Goo(T value) { Value = value; }
        public virtual bool IsValid => Value != null;
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class GH_Number : GH_Goo<double> { public GH_Number(double v) : base(v) { } }
    public class GH_Integer : GH_Goo<int> { public GH_Integer(int v) : base(v) { } }
    public class GH_String : GH_Goo<string> { public GH_String(string v) : base(v) { } }
    public class GH_Boolean : GH_Goo<bool> { public GH_Boolean(bool v) : base(v) { } }
    public class GH_Guid : GH_Goo<Guid> { public GH_Guid(Guid v) : base(v) { } }
    public class GH_ObjectWrapper : GH_Goo<object> { public GH_ObjectWrapper(object v) : base(v) { } }
    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour(Color v) : base(v) { }
        public override string ToString() => Value.ToArgb().ToString(CultureInfo.InvariantCulture);
    }

    internal static class GooText
    {
        public static IGH_Goo Parse(string type, string text)
        {
            var c = CultureInfo.InvariantCulture;
            switch (type)
            {
                case nameof(GH_Number): return new GH_Number(double.Parse(text, c));
                case nameof(GH_Integer): return new GH_Integer(int.Parse(text, c));
                case nameof(GH_String): return new GH_String(text);
                case nameof(GH_Boolean): return new GH_Boolean(bool.Parse(text));
                case nameof(GH_Guid): return new GH_Guid(Guid.Parse(text));
                case nameof(GH_Colour): return new GH_Colour(Color.FromArgb(int.Parse(text, c)));
                default: return new GH_ObjectWrapper(text);
            }
        }
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IEquatable<GH_Path>
    {
        public int[] Indices { get; }
        public GH_Path(params int[] indices) { Indices = indices; }
        public bool Equals(GH_Path other) => other != null && Indices.SequenceEqual(other.Indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => string.Join(";", Indices).GetHashCode();
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
        public static GH_Path Parse(string text) => new GH_Path(text.Trim('{', '}').Split(';').Select(int.Parse).ToArray());
    }

    /// <summary>A data tree: branches of items, each under a path, in the order they were added.</summary>
    public class GH_Structure<T> : IEnumerable<T> where T : IGH_Goo
    {
        readonly List<KeyValuePair<GH_Path, List<T>>> branches = new List<KeyValuePair<GH_Path, List<T>>>();

        /// <summary>
        /// Paths come in the order their branches were first appended, whereas Grasshopper's own
        /// GH_Structure keeps its branches sorted by path.
        /// </summary>
        public IList<GH_Path> Paths => branches.Select(b => b.Key).ToList();
        public bool IsEmpty => !this.Any();

        public List<T> get_Branch(GH_Path path) => branches.FirstOrDefault(b => b.Key.Equals(path)).Value;

        public void Append(T item) => Append(item, new GH_Path(0));

        public void Append(T item, GH_Path path)
        {
            var branch = get_Branch(path);
            if (branch == null)
                branches.Add(new KeyValuePair<GH_Path, List<T>>(path, branch = new List<T>()));
            branch.Add(item);
        }

        /// <summary>
        /// The copy puts the same item objects under the same paths. Grasshopper's Duplicate also
        /// duplicates each item, and only its ShallowDuplicate shares them.
        /// </summary>
        public GH_Structure<T> Duplicate()
        {
            var copy = new GH_Structure<T>();
            foreach (var b in branches)
                foreach (var item in b.Value) copy.Append(item, b.Key);
            return copy;
        }

        public IEnumerator<T> GetEnumerator() => branches.SelectMany(b => b.Value).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Write(GH_Chunk chunk)
        {
            foreach (var b in branches)
                foreach (var item in b.Value)
                {
                    var c = chunk.CreateChunk("Item");
                    c.SetString("Path", b.Key.ToString());
                    c.SetString("Type", item.GetType().Name);
                    c.SetString("Value", item.ToString());
                }
        }

        internal static GH_Structure<T> Read(GH_Chunk chunk)
        {
            var s = new GH_Structure<T>();
            foreach (var c in chunk?.Chunks ?? new List<GH_Chunk>())
                s.Append((T)GooText.Parse(c.GetString("Type"), c.GetString("Value")), GH_Path.Parse(c.GetString("Path")));
            return s;
        }
    }
}

namespace Grasshopper.Kernel.Parameters.Hints
{
    /// <summary>
    /// A hint here carries only its type name and converts nothing, while Grasshopper's type hints
    /// also cast incoming data to their type.
    /// </summary>
    public abstract class GH_TypeHint : IGH_TypeHint
    {
        public string TypeName { get; }
        protected GH_TypeHint(string typeName) { TypeName = typeName; }
    }

    public class GH_IntegerHint_CS : GH_TypeHint { public GH_IntegerHint_CS() : base("int") { } }
    public class GH_DoubleHint_CS : GH_TypeHint { public GH_DoubleHint_CS() : base("double") { } }
    public class GH_StringHint_CS : GH_TypeHint { public GH_StringHint_CS() : base("string") { } }
    public class GH_BooleanHint_CS : GH_TypeHint { public GH_BooleanHint_CS() : base("bool") { } }
    public class GH_DateTimeHint : GH_TypeHint { public GH_DateTimeHint() : base("DateTime") { } }
    public class GH_ColorHint : GH_TypeHint { public GH_ColorHint() : base("Color") { } }
    public class GH_GuidHint : GH_TypeHint { public GH_GuidHint() : base("Guid") { } }
    public class GH_Point3dHint : GH_TypeHint { public GH_Point3dHint() : base("Point3d") { } }
    public class GH_Vector3dHint : GH_TypeHint { public GH_Vector3dHint() : base("Vector3d") { } }
    public class GH_LineHint : GH_TypeHint { public GH_LineHint() : base("Line") { } }
    public class GH_PlaneHint : GH_TypeHint { public GH_PlaneHint() : base("Plane") { } }
    public class GH_CircleHint : GH_TypeHint { public GH_CircleHint() : base("Circle") { } }
    public class GH_CurveHint : GH_TypeHint { public GH_CurveHint() : base("Curve") { } }
    public class GH_SurfaceHint : GH_TypeHint { public GH_SurfaceHint() : base("Surface") { } }
    public class GH_MeshHint : GH_TypeHint { public GH_MeshHint() : base("Mesh") { } }
    public class GH_BrepHint : GH_TypeHint { public GH_BrepHint() : base("Brep") { } }
}
