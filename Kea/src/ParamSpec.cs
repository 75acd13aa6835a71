using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using System.Linq.Expressions;

namespace Kea
{
    /// <summary>
    /// Passed to serialiser to create parameters from stored lists of key-values. Slightly looser structure than actual params so string treated as bool doesn't stop creation.
    /// </summary>
    public class ParamSpec
    {
        /// <summary>
        /// Every member is loosely typed, so partial or mistyped stored data can still be
        /// deserialised.
        /// </summary>
        public string Name { get; set; }
        public string ParamType { get; set; }
        /// <summary>
        /// Nullable, so a missing access setting can be told apart from the default.
        /// </summary>
        public GH_ParamAccess? ParamAccess { get; set; }
        public bool Reverse { get; set; }
        public bool Simplify { get; set; }
        public bool Flatten { get; set; }
        public bool Graft { get; set; }

        /// <summary>
        /// Stored values as a Grasshopper data tree of goo.
        /// </summary>
        public GH_Structure<IGH_Goo> PersistentData { get; set; }

        public bool IsOutput { get; set; }

    }
}
