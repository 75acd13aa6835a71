/*
 * Drives a chat pane that turns user prompts into script code for the selected component through
 * IComponentBridge, and mirrors the context's message list into ObservableMessages for the view.
 * Send is the entry point. It refreshes the context and may infer a script language from keywords
 * in the prompt. It then runs either one generation turn or an agent loop, appends the turn's new
 * messages to ChatSessionStore, and raises CompletionArrived. RunAgentMode repeats RunSingleTurn
 * and feeds recompute diagnostics back as the next prompt, then replaces its progress narration
 * with a short recap. The context list and ObservableMessages are edited together, so removal by
 * index depends on both lists holding the same messages in the same order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Kea.Shared;

namespace Kea.UI
{
  public class ChatViewModel : ViewModelBase
  {
    /// <summary>
    /// Starting cap on agent-loop turns; AgentMaxIterations begins here and RunAgentMode clamps the
    /// cap to at least 1 again.
    /// </summary>
    public const int DefaultAgentMaxIterations = 8;

    public enum ChatMode { Assistant, Agent }

    private readonly IComponentBridge _bridge;
    private readonly ILogger logger;

    public ILLMProvider CurrentProvider { get; set; }

    private string _selectedModel;
    public string SelectedModel
    {
      get => _selectedModel;
      set => Set(ref _selectedModel, value);
    }

    private ChatMode _selectedMode = ChatMode.Assistant;
    public ChatMode SelectedMode
    {
      get => _selectedMode;
      set => Set(ref _selectedMode, value);
    }


    /// <summary>
    /// Stays true for the whole of RunAgentMode; while it is set, Send calls CancelAgentRun instead
    /// of starting a new turn.
    /// </summary>
    private bool _isAgentRunActive = false;
    public bool IsAgentRunActive
    {
      get => _isAgentRunActive;
      private set => Set(ref _isAgentRunActive, value);
    }

    /// <summary>True while a full turn is executing.</summary>
    private bool _isProcessing = false;
    public bool IsProcessing
    {
      get => _isProcessing;
      private set => Set(ref _isProcessing, value);
    }

    private int _agentMaxIterations = DefaultAgentMaxIterations;
    public int AgentMaxIterations
    {
      get => _agentMaxIterations;
      // Values below 1 are clamped, so 0 or -3 become 1 and an agent run still gets one iteration.
      set => Set(ref _agentMaxIterations, Math.Max(1, value));
    }

    /// <summary>Fired once a turn's mutations have all settled, carrying whether
    /// the current context is blank (no component selected).</summary>
    public event Action<bool> CompletionArrived;

    public ObservableCollection<ChatMessage> ObservableMessages { get; private set; } = 
                              new ObservableCollection<ChatMessage>();

    /// <summary>
    /// Replaced by UpdateContext and at the start of each Send; it may be null, and the message
    /// helpers then do nothing.
    /// </summary>
    private ScriptContext _context;
    /// <summary>
    /// Undo depth is the sequence's Index floored at 0; for example, Index 2 gives 2 and Index -1
    /// gives 0.
    /// </summary>
    public int UndoCount
    {
      get
      {
        if(_context?.ActionSequence != null)
        {
          if(_context.ActionSequence.Index >= 0) return _context.ActionSequence.Index;
          return 0;
        }
        return 0;
      }
    }
    /// <summary>
    /// Counts the steps after the current index; for example, Count 5 with Index 2 gives 2, and
    /// Count 3 with Index -1 gives 3.
    /// </summary>
    public int RedoCount
    {
      get
      {
        if(_context?.ActionSequence != null)
        {
          return _context.ActionSequence.Count - _context.ActionSequence.Index - 1;
        }
        return 0;
      }
    }
    

    /// <summary>
    /// Gates persistence in Send and is the value passed to CompletionArrived.
    /// </summary>
    public bool IsBlankContext => _bridge.CurrentComponentId is null;
    private string _pendingPrompt;

    public string PendingPrompt
    {
      get => _pendingPrompt;
      set => Set(ref _pendingPrompt, value);
    }

    public ChatViewModel(IComponentBridge bridge, ILLMProvider provider, ILogger logger)
    {
      _bridge = bridge;
      CurrentProvider = provider;
      this.logger = logger;
    }

    /// <summary>True while messages are being applied in bulk (Clear + repopulate).
    /// The view suppresses the CollectionChanged message-list scroll during this
    /// window and performs a single deferred jump to the bottom on completion.</summary>
    public bool IsBulkUpdating { get; private set; }

    /// <summary>Fires once when a bulk ObservableMessages update completes.</summary>
    public event EventHandler MessagesBulkUpdated;

    /// <summary>
    /// Rebuilds ObservableMessages from the freshly fetched context while IsBulkUpdating is set.
    /// MessagesBulkUpdated fires after the flag clears, and only if the rebuild did not throw.
    /// </summary>
    public void UpdateContext()
    {
      _context = _bridge.GetCurrentContext();

      if(ObservableMessages is null) return;
      IsBulkUpdating = true;
      try
      {
        ObservableMessages.Clear();
        if(_context?.Messages != null)
        {
          foreach(var msg in _context.Messages)
            ObservableMessages.Add(msg);
        }
      }
      finally { IsBulkUpdating = false; }

      MessagesBulkUpdated?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Appends to both lists; with a null context neither list changes, which keeps the two
    /// aligned.
    /// </summary>
    private void AddMessageToContext(ChatMessage cm)
    {
      if(_context == null) return;
      if(_context.Messages == null)
        _context.Messages = new List<ChatMessage> { cm };
      else
        _context.Messages.Add(cm);

      // The first message carrying a payload language fixes the context language while that
      // language is empty or starts with "blank". Cf follows by substring, checked in order
      // csharp, iron, python3; a language matching none of them leaves Cf unchanged.
      if(string.IsNullOrEmpty(_context.Language) || _context.Language.StartsWith("blank"))
      {
        if(!string.IsNullOrEmpty(cm.Payload?.Language))
        {
          _context.Language = cm.Payload?.Language;
          if(_context.Language.Contains("csharp")) _context.Cf = ContentFormat.CSharp;
          else if(_context.Language.Contains("iron")) _context.Cf = ContentFormat.IronPython;
          else if(_context.Language.Contains("python3")) _context.Cf = ContentFormat.Python3;
        }
      }

      ObservableMessages.Add(cm);
    }
    private void RemoveLastMessage()
    {
      if(_context == null || _context.Messages == null) return;
      if(!_context.Messages.Any()) return;

      // Uses the context list's last index for both collections, which relies on them matching
      // position for position.
      var removeIndex = _context.Messages.Count - 1;
      _context.Messages.RemoveAt(removeIndex);
      ObservableMessages.RemoveAt(removeIndex);
    }

    /// <summary>
    /// The result reflects only the context list; ObservableMessages is pruned either way.
    /// </summary>
    private bool RemoveMessage(ChatMessage msg)
    {
      bool removedFromContext = false;

      if (_context?.Messages != null)
        removedFromContext = _context.Messages.Remove(msg);

      if (ObservableMessages != null)
        ObservableMessages.Remove(msg);

      return removedFromContext;
    }

    /// <summary>
    /// Removes every LocalSystem message whose run id matches, ignoring case; a blank run id or a
    /// missing list does nothing.
    /// </summary>
    private void RemoveAgentRunLocalSystemMessages(string runId)
    {
      if(string.IsNullOrWhiteSpace(runId) || _context?.Messages == null) return;

      var toRemove = _context.Messages
        .Where(m => m != null
          && m.Role == ChatRole.LocalSystem
          && string.Equals(m.AgentRunId, runId, StringComparison.OrdinalIgnoreCase))
        .ToList();

      foreach (var m in toRemove)
        RemoveMessage(m);
    }

    /// <summary>
    /// Swaps a trailing "thinking ..." placeholder for "cancelling ...". RunSingleTurn's later
    /// RemoveLastMessage then removes that note rather than a real message. Any exception here is
    /// swallowed.
    /// </summary>
    public void CancelAgentRun()
    {
      try
      {
        var last = _context?.Messages?.LastOrDefault();
        if (last != null
          && last.Role == ChatRole.LocalSystem
          && !string.IsNullOrWhiteSpace(last.Content)
          && last.Content.Trim().Equals("thinking ...", StringComparison.OrdinalIgnoreCase))
        {
          RemoveLastMessage();
          AddMessageToContext(ChatMessage.LocalSystem("cancelling ..."));
        }

        _agentRunCts?.Cancel();
      }
      catch { }
    }

    /// <summary>
    /// Created per agent run with a three-minute timeout, and disposed and nulled in RunAgentMode's
    /// finally, so it is null outside a run.
    /// </summary>
    private CancellationTokenSource _agentRunCts;

    public async Task Send()
    {
      try
      {
        // While an agent run is active, Send acts as a stop button and returns without reading the
        // prompt.
        if (IsAgentRunActive)
        {
          CancelAgentRun();
          return;
        }

        var blank = IsBlankContext;
        var prompt = PendingPrompt?.Trim();
       
        // A null or whitespace prompt returns early, before the context is refreshed or the box is
        // cleared.
        if(string.IsNullOrEmpty(prompt)) return;

        _context = _bridge.GetCurrentContext();
        if(_context == null)
        {
          ObservableMessages.Add(ChatMessage.LocalSystem("TEMP: no selected script object"));
          return;
        }

        // Only an empty language is inferred. C# keywords win when both kinds appear, and a Rhino
        // major version of 8 or more picks the newer variant.
        if (string.IsNullOrEmpty(_context.Language))
        {
          var isCS = ContainsCSharpKeyword(prompt);
          var isPy = !isCS && ContainsPythonKeyword(prompt);
          if (isCS || isPy)
          {
            var gh8 = Rhino.RhinoApp.Version.Major >= 8;
            _context.Language = ScriptContext.ToLanguage(isPy, gh8);
          }
        }

        if (SelectedMode == ChatMode.Agent && _bridge?.AreGlobalSolutionsEnabled() == false)
          { AddMessageToContext(ChatMessage.LocalSystem("Agent mode can’t be run while Grasshopper solutions are disabled.")); return; }

        // Track how many messages existed before this turn so we can batch-save
        // only the new ones after the turn.
        var numMessagesBefore = _context.Messages?.Count ?? 0;

        // The prompt is cleared before the turn runs, and the catch below does not restore it.
        PendingPrompt = string.Empty;
        IsProcessing = true;
        try
        {
          if (SelectedMode == ChatMode.Agent)
            await RunAgentMode(prompt);
          else
            await RunSingleTurn(prompt, null, null);
        }
        finally { IsProcessing = false; }

        // Persist new messages for non-blank component turns.
        if (!IsBlankContext)
        {
          // Skip keeps only the messages appended during this turn; for example, 10 before and 14
          // after saves the last 4.
          var msgs = _context.Messages
            .Skip(numMessagesBefore)
            .Select(m => ChatStorageMapper.ToStoredMessage(m));
          ChatSessionStore.AppendMessages(
            _bridge?.DocumentId?.ToString(),
            _bridge.CurrentComponentId.Value,
            msgs,
            logger);
        }

        CompletionArrived?.Invoke(IsBlankContext);
      }
      catch (Exception ex)
      {
        // A failure is logged and the processing flag is reset; saving and CompletionArrived are
        // skipped.
        logger?.Log("Send error in ChatViewModel", ex);
        IsProcessing = false;
      }
    }

    /// <summary>Runs one code-generation turn. When isAutomatedUserPrompt is true,
    /// the user message is tagged with the agent run id and iteration.</summary>
    private async Task<bool> RunSingleTurn(
      string prompt, string runId, int? iteration, bool isAutomatedUserPrompt = false,
      CancellationToken ct = default)
    {
      // The user message carries a snapshot of the current script payload, and the "thinking ..."
      // placeholder stays last until Generate returns.
      var userMessage = ChatMessage.User(prompt, _context.CreateCurrentScriptPayload());
      if (isAutomatedUserPrompt)
      {
        userMessage.AgentRunId = runId;
        userMessage.AgentIteration = iteration;
      }
      AddMessageToContext(userMessage);
      AddMessageToContext(ChatMessage.LocalSystem("thinking ..."));

      var result = await _bridge.Generate(CurrentProvider, _selectedModel);
      // Removes whatever is last: normally the placeholder, or the "cancelling ..." note that
      // CancelAgentRun swapped in.
      RemoveLastMessage();

      // Cancellation is checked only after the await, so a response that arrives after cancelling
      // is dropped unshown.
      if (ct.IsCancellationRequested) return false;
      if (result is null)
      {
        AddMessageToContext(ChatMessage.LocalSystem("(no response found for that request)"));
        return false;
      }

      if (result.Errors != null && result.Errors.Any())
      {
        foreach (var e in result.Errors)
          AddMessageToContext(ChatMessage.LocalSystem(e));
        return false;
      }

      var hasRun = !string.IsNullOrWhiteSpace(runId);
      // A reply without a payload is shown untagged and counts as not applied, which ends an agent
      // run.
      if (result.Payload is null)
      {
        AddMessageToContext(result);
        return false;
      }

      result.AgentRunId = runId;
      result.AgentIteration = iteration;
      AddMessageToContext(result);

      // Code is applied only when it exists together with at least one input or output. For
      // example, code with 2 inputs and 1 output gives ioCount 3 and proceeds; code with ioCount
      // 0, or inputs and outputs with no code, is reported and returns false.
      var ioCount = (result.Payload.Inputs?.Count ?? 0) + (result.Payload.Outputs?.Count ?? 0);
      if (string.IsNullOrEmpty(result.Payload.Code) && ioCount > 0)
      {
        AddMessageToContext(ChatMessage.LocalSystem(
          "No actual code was generated despite there " + string.Format("being {0} defined inputs/outputs", ioCount)));
        return false;
      }

      if (!string.IsNullOrEmpty(result.Payload.Code) && ioCount == 0)
      {
        AddMessageToContext(ChatMessage.LocalSystem(
          "Code was generated but no action taken because it wasn't accompanied by defined inputs and/or outputs"));
        return false;
      }

      if (!string.IsNullOrEmpty(result.Payload.Code) && ioCount > 0)
      {
        AddMessageToContext(ChatMessage.LocalSystem("generating ..."));
        // Apply errors are listed, but the turn still returns true; the undo and redo counts are
        // refreshed after Apply.
        var applyResult = _bridge.Apply(result.Payload);
        RemoveLastMessage();

        if (applyResult?.Item2 != null && applyResult.Item2.Any())
        {
          foreach (var err in applyResult.Item2)
            AddMessageToContext(ChatMessage.LocalSystem(err));
        }
        RaiseHistoryChanged();

        // The label is "a" for an empty language, "C#" when the language contains "csharp", and
        // "Python" otherwise. For example, 1 input and 2 outputs yields "Generated C# script with
        // 1 input  and 2 outputs."
        var lang = string.IsNullOrEmpty(_context.Language) ? "a" :
          _context.Language.Contains("csharp") ? "C#" : "Python";
        var s1 = result.Payload?.Inputs?.Count == 1 ? "input" : "inputs";
        var s2 = result.Payload?.Outputs?.Count == 1 ? "output" : "outputs";
        var summaryMsg = ChatMessage.LocalSystem(
          string.Format("Generated {0} script with {1} {2} ", lang, (result.Payload?.Inputs?.Count ?? 0), s1) +
          string.Format(" and {0} {1}.", (result.Payload?.Outputs?.Count ?? 0), s2));
        // Tagging the summary with the run id lets RunAgentMode find it again when building the
        // recap.
        if (hasRun)
        {
          summaryMsg.AgentRunId = runId;
          summaryMsg.AgentIteration = iteration;
        }
        AddMessageToContext(summaryMsg);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Every narration line is also kept in a local list so it can be stripped at the end. What
    /// remains is the recap, the last generated assistant text and the last "Generated ..." line.
    /// </summary>
    private async Task RunAgentMode(string firstPrompt)
    {
      var maxIterations = Math.Max(1, AgentMaxIterations);
      // Run id in "N" format (32 hex digits, no dashes); it tags this run's messages, and later
      // lookups compare it ignoring case.
      var runId = Guid.NewGuid().ToString("N");
      var narration = new List<ChatMessage>();
      ChatMessage AddNarration(string text, int? it) {
        var m = ChatMessage.AssistantNarration(text, runId, it);
        AddMessageToContext(m);
        narration.Add(m);
        return m;
      }
      var completedIterations = 0;
      // -1 means not yet measured; the first diagnostics pass sets startedErrorCount, and every
      // pass updates lastObservedErrorCount.
      var startedErrorCount = -1;
      var lastObservedErrorCount = -1;
      IsAgentRunActive = true;
      _agentRunCts = new CancellationTokenSource(TimeSpan.FromMinutes(3));

      try
      {
        var nextPrompt = firstPrompt;
        for (var iteration = 1; iteration <= maxIterations; iteration++)
        {
          _agentRunCts.Token.ThrowIfCancellationRequested();
          completedIterations = iteration;
          // The user message is tagged as automated only after the first iteration, since the
          // first prompt is the user's own.
          var applied = await RunSingleTurn(nextPrompt, runId, iteration, isAutomatedUserPrompt: iteration > 1, ct: _agentRunCts.Token);
          _agentRunCts.Token.ThrowIfCancellationRequested();
          if (!applied)
          {
            AddNarration($"Iteration {iteration}: no applicable code update was produced. Stopping.", iteration);
            break;
          }

          // Each successful apply is followed by a recompute bounded at 7 seconds and by the run
          // token.
          var diag = await _bridge.RecomputeAndGetDiagnosticsAsync(timeoutMs: 7000, ct: _agentRunCts.Token);
          if (diag?.TimedOut == true)
          {
            AddNarration($"Iteration {iteration}: solve timed out. Stopping.", iteration);
            break;
          }

          // The count includes every diagnostic entry, while the decision to continue rests on
          // HasErrors.
          var errorCount = diag?.Diagnostics?.Count ?? 0;
          lastObservedErrorCount = errorCount;
          if (startedErrorCount < 0)
            startedErrorCount = errorCount;

          if (diag?.HasErrors != true)
          {
            AddNarration($"Iteration {iteration}: no compile/runtime errors were found.", iteration);
            break;
          }

          // At most 8 diagnostics are quoted, numbered from 1 as "1. [category] message", and
          // joined with CRLF into the next prompt.
          var diagLines = diag.Diagnostics
            .Take(8)
            .Select((d, i) => $"{i + 1}. [{d.Category}] {d.Message}")
            .ToList();

          AddNarration($"Iteration {iteration}: found {diag.Diagnostics?.Count ?? 0} issue(s). Preparing the next fix.", iteration);
          nextPrompt =
            "Please fix the script component compile/runtime issues shown below. " +
            "Keep changes minimal and preserve current IO contract unless strictly necessary.\r\n" +
            string.Join("\r\n", diagLines);
        }

        string summaryText = null;
        // A recap is built only after two or more iterations; for example, 3 iterations going from
        // 4 errors to 0 give "Finished 3 iterations. Errors: 4 → 0."
        if (completedIterations >= 2)
        {
          var iterNoun = completedIterations == 1 ? "iteration" : "iterations";
          summaryText = $"Finished {completedIterations} {iterNoun}. " +
            (startedErrorCount >= 0 && lastObservedErrorCount >= 0
              ? $"Errors: {startedErrorCount} → {lastObservedErrorCount}."
              : string.Empty);
        }

        // The final model message is the real code the agent produced (the
        // progress line "Generated ..." is only a summary) — keep it in the pane.
        var latestGeneratedText = _context?.Messages?
          .LastOrDefault(m => m != null
            && m.Role == ChatRole.Assistant
            && !string.IsNullOrWhiteSpace(m.AgentRunId)
            && string.Equals(m.AgentRunId, runId, StringComparison.OrdinalIgnoreCase)
            && m.Payload != null
            && !string.IsNullOrWhiteSpace(m.Content)
          )?.Content;
        // Captured before the narration is removed: the last run-tagged LocalSystem line starting
        // with "Generated ".
        var generatedSummary = _context?.Messages?
          .LastOrDefault(m => m != null
            && m.Role == ChatRole.LocalSystem
            && !string.IsNullOrWhiteSpace(m.AgentRunId)
            && string.Equals(m.AgentRunId, runId, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(m.Content)
            && m.Content.StartsWith("Generated ", StringComparison.OrdinalIgnoreCase)
          )?.Content;

        // The narration list is copied before removal; only messages created through AddNarration
        // are removed.
        foreach (var nm in narration.ToList())
          RemoveMessage(nm);

        // Leave a short "Finished N iterations. Errors: A → B." note in its
        // own narration message — only when iterations actually ran, so a
        // single-shot run has nothing to recap.
        string finishText = null;
        if (completedIterations >= 2)
        {
          finishText = summaryText;
          if (string.IsNullOrWhiteSpace(finishText))
            finishText = "Finished agent run.";
        }
        if(!string.IsNullOrWhiteSpace(finishText))
          AddMessageToContext(ChatMessage.AssistantNarration(finishText, runId));
  
        // These are re-added as new, untagged messages below the recap, while the originals stay
        // where they were.
        if (!string.IsNullOrWhiteSpace(latestGeneratedText))
          AddMessageToContext(ChatMessage.Assistant(latestGeneratedText));

        if (!string.IsNullOrWhiteSpace(generatedSummary))
          AddMessageToContext(ChatMessage.LocalSystem(generatedSummary));
      }
      catch (OperationCanceledException)
      {
        
      }
      catch (Exception ex)
      {
        // On an unexpected error the narration is stripped and one assistant notice is added;
        // cancellation leaves all messages as they were.
        logger?.Log("RunAgentMode error", ex);
       
        foreach (var nm in narration.ToList())
          RemoveMessage(nm);
        AddMessageToContext(ChatMessage.Assistant("Agent mode stopped due to an unexpected error."));
      }
      finally
      {
        // Always runs, so IsAgentRunActive drops back to false and CancelAgentRun finds no token
        // source after the run.
        _agentRunCts?.Dispose();
        _agentRunCts = null;
        IsAgentRunActive = false;
      }
    }

    /// <summary>
    /// Both commands go straight to the bridge, then refresh the counts and add a note; the note
    /// appears only when a context exists.
    /// </summary>
    public void Undo() { _bridge.Undo(); RaiseHistoryChanged(); AddMessageToContext(ChatMessage.LocalSystem("↶ Undid last change.")); }
    public void Redo() { _bridge.Redo(); RaiseHistoryChanged(); AddMessageToContext(ChatMessage.LocalSystem("↷ Redid change.")); }
    private void RaiseHistoryChanged() { Raise(nameof(UndoCount)); Raise(nameof(RedoCount)); }

    /// <summary>
    /// Lowercases the input and splits on whitespace and common punctuation. '#' is not a
    /// separator, so "C# code" gives "c#" and "code", while "c-sharp" gives "c" and "sharp".
    /// </summary>
    private static string[] ToWords(string input) =>
      input.ToLowerInvariant()
        .Split(new[] { ' ', '\t', '\r', '\n', '.', ',', ';', ':', '-', '_', '(', ')', '[', ']', '{', '}', '/', '\\', '"' },
               StringSplitOptions.RemoveEmptyEntries);

    private static List<string> singleWordAliasesCSharp   = new List<string> { "c#", "csharp", "cs" };
    private static List<string> singleWordAliasesPython = new List<string> { "python", "py", "py2", "py3", "ironpy", "ironpython", "ghpython", "ghpy", "ghpy2", "ghpy3", "ipython", "python3", "py3x" };

    public static bool ContainsCSharpKeyword(string input)
    {
      if (string.IsNullOrEmpty(input)) return false;
      var words = ToWords(input);

      foreach (var word in words)
        if (singleWordAliasesCSharp.Any(kw => word.Eq(kw))) return true;

      // Catches the two-word spelling, such as "C sharp" or "c-sharp", which the single-word list
      // cannot match.
      for (int i = 0; i < words.Length - 1; i++)
        if (words[i] == "c" && words[i + 1] == "sharp") return true;

      return false;
    }

    public static bool ContainsPythonKeyword(string input)
    {
      if (string.IsNullOrEmpty(input)) return false;
      var words = ToWords(input);
      // Matches whole words only, so "py3" counts but a word such as "happy" does not.
      foreach (var word in words)
        if (singleWordAliasesPython.Any(kw => word.Eq(kw))) return true;
      return false;
    }
  }
}
