// Stand-in for Grasshopper's GH_IO archive: objects write themselves into a tree of named chunks
// holding named items; the tree is serialised as XML (chunk and item elements with a name
// attribute), and the binary form is the same XML as UTF-8 bytes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(GH_IO.Serialization.GH_Chunk writer);
        bool Read(GH_IO.Serialization.GH_Chunk reader);
    }
}

namespace GH_IO.Reader { internal static class Namespace { } }

namespace GH_IO.Serialization
{
    public class GH_Chunk
    {
        public string Name { get; }
        public List<GH_Chunk> Chunks { get; } = new List<GH_Chunk>();
        readonly Dictionary<string, string> items = new Dictionary<string, string>();

        public GH_Chunk(string name) { Name = name; }

        public GH_Chunk CreateChunk(string name)
        {
            var chunk = new GH_Chunk(name);
            Chunks.Add(chunk);
            return chunk;
        }

        public GH_Chunk FindChunk(string name) => Chunks.FirstOrDefault(c => c.Name == name);
        public void SetString(string name, string value) => items[name] = value;
        public string GetString(string name) => items.TryGetValue(name, out var v) ? v : null;
        public bool ItemExists(string name) => items.ContainsKey(name);

        /// <summary>The item's value, or the fallback when the item is missing.</summary>
        public T Get<T>(string name, T fallback)
        {
            var text = GetString(name);
            if (text == null) return fallback;
            if (typeof(T) == typeof(Guid)) return (T)(object)Guid.Parse(text);
            return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        internal XElement ToXml(string element) => new XElement(element, new XAttribute("name", Name),
            items.Where(i => i.Value != null).Select(i => new XElement("item", new XAttribute("name", i.Key), i.Value)),
            Chunks.Select(c => c.ToXml("chunk")));

        internal static GH_Chunk FromXml(XElement e)
        {
            var chunk = new GH_Chunk((string)e.Attribute("name"));
            foreach (var i in e.Elements("item")) chunk.items[(string)i.Attribute("name")] = i.Value;
            foreach (var c in e.Elements("chunk")) chunk.Chunks.Add(FromXml(c));
            return chunk;
        }
    }

    public class GH_Archive
    {
        public GH_Chunk GetRootNode { get; private set; } = new GH_Chunk("Root");

        public bool AppendObject(GH_ISerializable obj, string name) => obj.Write(GetRootNode.CreateChunk(name));

        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            var chunk = GetRootNode.FindChunk(name);
            return chunk != null && obj.Read(chunk);
        }

        public string Serialize_Xml() => GetRootNode.ToXml("archive").ToString();
        public bool Deserialize_Xml(string xml) { GetRootNode = GH_Chunk.FromXml(XElement.Parse(xml)); return true; }
        /// <summary>
        /// Grasshopper's own binary archive is not XML text, so bytes from here and from
        /// Grasshopper cannot be read by each other.
        /// </summary>
        public byte[] Serialize_Binary() => Encoding.UTF8.GetBytes(Serialize_Xml());
        public bool Deserialize_Binary(byte[] bytes) => Deserialize_Xml(Encoding.UTF8.GetString(bytes));
    }
}
