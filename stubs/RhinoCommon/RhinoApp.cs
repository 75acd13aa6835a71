// Stand-in for Rhino's RhinoCommon: only the members the plug-in calls. Rhino is the host CAD
// system and is not rebuilt here.
using System;
using System.Collections.Generic;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>The host's version; the host part or a test sets it to stand in for Rhino 7 or 8.</summary>
        public static Version Version { get; set; } = new Version(8, 18);

        /// <summary>Scripts the host was asked to run, in order; this stand-in runs no commands.</summary>
        public static List<string> ScriptsRun { get; } = new List<string>();

        public static bool RunScript(string script, bool echo)
        {
            ScriptsRun.Add(script);
            return false;
        }
    }
}

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>Rhino's main Eto window; null here, as there is no Rhino main window.</summary>
        public static Eto.Forms.Window MainWindow { get; set; }
    }
}

// Namespaces the plug-in only names in `using` directives.
namespace Rhino.Geometry { internal static class Namespace { } }
namespace Rhino.Geometry.Collections { internal static class Namespace { } }
namespace Rhino.PlugIns { internal static class Namespace { } }
namespace Rhino.DocObjects { internal static class Namespace { } }
