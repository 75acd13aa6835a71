/*
 * Defines what the UI needs from a host component: identity, script context, generation, timed
 * recompute with diagnostics, applying payloads, and undo or redo.
 */
using Kea.Shared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rhino.Geometry;
using System.Threading;

namespace Kea.UI
{
  public interface IComponentBridge
  {
    Guid? CurrentComponentId { get; }
    Guid? DocumentId { get; }
    bool ResetBlankContext();
    ScriptContext GetCurrentContext();
    Task<ChatMessage> Generate(ILLMProvider prov, string model);

    Task<ComponentDiagnosticsResult> RecomputeAndGetDiagnosticsAsync(int timeoutMs, CancellationToken ct);
    bool AreGlobalSolutionsEnabled();
    Tuple<bool, List<string>> Apply(ActionablePayload resp);

    void Undo();
    void Redo();
  }
}
