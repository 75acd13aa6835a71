using System.Collections.Generic;
using System.Linq;

namespace Kea.Shared
{
    /// <summary>
    /// Represents a single diagnostic message from the authoritative component compiler.
    /// This is the neutral shape both Rhino and Grasshopper components return from
    /// their DiagnoseComponentSourceOnly methods. It mirrors the subset of
    /// RhinoCodePluginGH.Parse.ParseDiagnostic that the chat agent needs: category,
    /// message text, and source position.
    /// </summary>
    public sealed class ComponentDiagnostic
    {
        /// <summary>
        /// The diagnostic category. "Compiler" for compilation errors and warnings,
        /// "Runtime" for exceptions raised during SolveInstance. Allows the LLM to
        /// distinguish static errors from runtime ones.
        /// </summary>
        public string Category { get; set; }

        /// <summary>Human-readable diagnostic message.</summary>
        public string Message { get; set; }

        /// <summary>1-based line number in the component source, if known.</summary>
        public int? Line { get; set; }

        /// <summary>1-based column number in the component source, if known.</summary>
        public int? Column { get; set; }

        /// <summary>
        /// The exception type name for Runtime diagnostics, e.g. "ArgumentException".
        /// Null for Compiler diagnostics.
        /// </summary>
        public string Context { get; set; }
    }

    /// <summary>
    /// The result returned from DiagnoseComponentSourceOnly on both Rhino and
    /// Grasshopper components. Carries both static and runtime diagnostics
    /// obtained by the same two-stage strategy:
    ///   1. Static compilation against an empty inputs document (panic-safe).
    ///   2. If a matching component instance exists on the canvas/active doc,
    ///      SolveInstance is called on it to surface runtime exceptions.
    /// </summary>
    public sealed class ComponentDiagnosticsResult
    {
        /// <summary>All diagnostics from both stages, combined.</summary>
        public List<ComponentDiagnostic> Diagnostics { get; set; } = new List<ComponentDiagnostic>();

        /// <summary>
        /// True when at least one diagnostic is present.
        /// </summary>
        public bool HasErrors => Diagnostics != null && Diagnostics.Any();

        /// <summary>
        /// True when the runtime (SolveInstance) stage was actually executed,
        /// meaning a matching instance was found and solved. False when only the
        /// static stage ran — useful for the UI to show an appropriate indicator.
        /// </summary>
        public bool SolveObserved { get; set; }

        /// <summary>
        /// True when SolveInstance did not complete within the watchdog timeout.
        /// The observer was disabled and the thread was left to die naturally.
        /// The static diagnostics from Stage 1 are still reported normally.
        /// </summary>
        public bool TimedOut { get; set; }
    }
}
