/*
 * Connects the Grasshopper canvas to the chat window. It tracks which scripting component is
 * selected in the active document, keeps one conversation context per component, and turns model
 * replies into new or rewritten script components. Canvas and document events drive
 * UpdateSelected, which sets CurrentComponentId and may restore stored messages. GetCurrentContext
 * then resolves that id to a cached context, or to a shared blank context when nothing is
 * selected. Generate, Apply and Undo/Redo each read that context, act on the document and raise
 * ActionCompleted with a tracking record, while recomputes go through a token-guarded scheduled
 * solve that RecomputeAndGetDiagnosticsAsync can wait on.
 */
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Kea.Anthropic;
using Kea.Google;
using Kea.Microsoft;
using Kea.Shared;
using Kea.Tracking;
using Kea.UI;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Control = System.Windows.Forms.Control;
using Color = System.Drawing.Color;
using Keys = System.Windows.Forms.Keys;
using Point = System.Drawing.Point;

namespace Kea
{
    /// <summary>
    /// Construct it, then call Initialise so canvases created later are hooked too. The constructor
    /// itself subscribes to Instances.ActiveCanvas directly.
    /// </summary>
    internal sealed class GhComponentBridge : IComponentBridge
    {
        /// <summary>
        /// Document whose selection is tracked. It is assigned only in SetActiveDoc and stays null
        /// until a canvas shows a document.
        /// </summary>
        private GH_Document _activeDoc = null;
        private readonly ILogger logger;
        private readonly ILLMProviderFactory providerFactory;
        /// <summary>
        /// Context handed out when no scripting component is current. Apply adopts this object as a
        /// new component's context and then replaces it through ResetBlankContext.
        /// </summary>
        private ScriptContext blankContext;
        private readonly Func<object, ILogger, bool> OnPublishFn;
        private readonly string pluginVersion;
        private readonly Dictionary<string, string> links;
        private readonly Dictionary<string, List<string>> permittedEnterprisePlatformInfo;
        /// <summary>
        /// Incremented once per recompute request. A scheduled solve callback acts only if the
        /// value it captured is still the latest.
        /// </summary>
        private int _scheduledSolveToken;
        /// <summary>
        /// The single outstanding diagnostics request: the task to complete, the document whose
        /// SolutionEnd is watched, and the component to inspect. These three fields are read and
        /// written only under _agentSolveLock.
        /// </summary>
        private TaskCompletionSource<ComponentDiagnosticsResult> _pendingDiagnosticsTcs;
        private GH_Document _pendingDiagnosticsDoc;
        private Guid _pendingDiagnosticsComponentId;
        internal event EventHandler ActionCompleted;

        /// <summary>
        /// Instance id of the selected scripting component. UpdateSelected sets it, and so does
        /// Apply when it creates a component; null means the blank context is in use.
        /// </summary>
        public Guid? CurrentComponentId { get; private set; } = null;
        /// <summary>
        /// Null whenever no document is tracked.
        /// </summary>
        public Guid? DocumentId { get { return _activeDoc?.DocumentID; } }
        /// <summary>
        /// Conversation contexts keyed by component instance id, so reselecting a component resumes
        /// its history.
        /// </summary>
        readonly Dictionary<Guid, ScriptContext> contextCache = new Dictionary<Guid, ScriptContext>();
        /// <summary>
        /// Evaluated once when the bridge is built. It chooses the Rhino 8 script-component paths
        /// and the blank context's language tag.
        /// </summary>
        private readonly bool appIsRhino8 = RhinoApp.Version.Major >= 8;
        /// <summary>
        /// Guards the pending-diagnostics fields, which are touched both by the awaiting caller and
        /// by the document's SolutionEnd handler.
        /// </summary>
        private readonly object _agentSolveLock = new object();
        public GhComponentBridge(ILogger logger, ILLMProviderFactory providerFactory, Func<object, ILogger, bool> onPublishFn,
            Dictionary<string, string> links, Dictionary<string, List<string>> permittedEnterprisePlatformInfo)
        {
            this.logger = logger;
            this.providerFactory = providerFactory;
            OnPublishFn = onPublishFn;
            pluginVersion = KeaInfo.PluginVersion;
            this.links = links;
            this.permittedEnterprisePlatformInfo = permittedEnterprisePlatformInfo;
            // Creates the blank context before any event can reach GetCurrentContext.
            ResetBlankContext();

            // Mouse-down on the active canvas re-evaluates the selection through the same handler
            // that is used for mouse-up.
            Instances.ActiveCanvas.MouseDown += ActiveCanvas_MouseUp;
            // HookCanvas later removes and re-adds this handler, which leaves a single
            // subscription on the active canvas.
            Instances.ActiveCanvas.DocumentChanged += OnCanvasDocumentChanged;
        }
        public void Initialise()
        {
            // Canvases created after this call are hooked through OnCanvasCreated.
            Instances.CanvasCreated += OnCanvasCreated;
            if (Instances.ActiveCanvas != null)
                HookCanvas(Instances.ActiveCanvas); // covers case where canvas already exists
        }

        /// <summary>
        /// Gets the chat window from ChatWindow.GetInstance and binds it to this bridge with
        /// SetViewModel, so the window can call back into Generate, Apply and the other members.
        /// The publish callback and the token limits are rebuilt on every call.
        /// </summary>
        public ChatWindow GetWindowInstance()
        {
            var onPublish = new Action<object>((obj) =>
            {
                var context = GetCurrentContext();
                // The result of OnPublishFn picks the event name: true logs a publish, false an
                // install. The record carries the current context's id, language and message
                // count.
                var name = (OnPublishFn(obj, logger)) ? "DefinitionLibraryPublish" : "DefinitionLibraryInstall";
                var ldb = new LogDataBasic(name, null, null, context?.Id, context?.Language, 0, context?.Messages?.Count ?? 0, true);
                this.ActionCompleted(this, new TrackingArgs(ldb));
            });

            // Default output token limit for each provider key, handed to the window as that
            // provider's MaxTokens setting.
            var allMaxTokens = new Dictionary<string, Dictionary<string, object>>
            {
                { "anthropic", new Dictionary<string, object> { { "MaxTokens", AnthropicProvider.DefaultMaxTokens } } },
                { "google_studio", new Dictionary<string, object> { { "MaxTokens", DeveloperGeminiProvider.DefaultMaxTokens } } },
                { "google_vertex", new Dictionary<string, object> { { "MaxTokens", VertexGeminiProvider.DefaultMaxTokens } } },
                { "azure_openai", new Dictionary<string, object> { { "MaxTokens", AzureOpenAIProvider.DefaultMaxTokens } } }
            };

            var windowInstance = ChatWindow.GetInstance(logger, providerFactory, onPublish, pluginVersion, KeaInfo.DomainHash,
                links, allMaxTokens, permittedEnterprisePlatformInfo, KeaInfo.sharedProviderSettings
            );

            windowInstance?.SetViewModel(this);

            return windowInstance;
        }
        /// <summary>
        /// Resolves CurrentComponentId to a context. It returns the blank context when nothing is
        /// selected or the component is gone from the document, a refreshed cached context when one
        /// exists, and otherwise a newly built context that it caches. Any exception, including a
        /// lookup with no active document, is logged and gives null, so callers must handle null.
        /// </summary>
        public ScriptContext GetCurrentContext()
        {
            ScriptContext context = null;
            try
            {
                if (!CurrentComponentId.HasValue)
                    return blankContext;

                var component = this._activeDoc.FindComponent(CurrentComponentId.Value);
                if (component == null)
                    return blankContext;

                if (contextCache.ContainsKey(CurrentComponentId.Value))
                {
                    context = contextCache[CurrentComponentId.Value];
                    // The cached context is refreshed from the component, so edits made on the
                    // canvas are reflected in it.
                    ScriptComponentUtilities.UpdateContext(context, component, logger);
                }
                else
                {
                    context = ScriptComponentUtilities.BuildContext(component, logger);
                    contextCache.Add(CurrentComponentId.Value, context);
                }
            }
            catch (Exception ex)
            {
                logger?.Log("Error in GetCurrentContext", ex);
            }
            return context;
        }
        public bool AreGlobalSolutionsEnabled()
        {
            return GH_Document.EnableSolutions;
        }

        /// <summary>
        /// Replaces blankContext with a new IronPython context whose Language tag records the Rhino
        /// generation: "blank8" on Rhino 8 or later, "blank7" otherwise. Returns true when the new
        /// context has an id.
        /// </summary>
        public bool ResetBlankContext()
        {
            blankContext = new ScriptContext(
                ContentFormat.IronPython,
                null,
                true,
                null, null, null, null)
            {
                Language = appIsRhino8 ? "blank8" : "blank7"
            };
            return blankContext != null && blankContext.Id != null;
        }
        private static void OnNewMessageHandler(object sender, EventArgs e)
        {
            var context = (ScriptContext)sender;
        }
        /// <summary>
        /// Sends the current context to the provider and returns its reply. A reply counts as
        /// successful when it exists and has no errors. Exceptions are logged and recorded as a
        /// failure, and a ChatRequest tracking record is raised afterwards in every case.
        /// </summary>
        public async Task<ChatMessage> Generate(ILLMProvider prov, string model)
        {
            var context = GetCurrentContext();

            int durationMilliseconds = 0;
            DateTime start = DateTime.Now;
            bool success = false;
            ChatMessage retChatMsg = null;
            try
            {
                retChatMsg = await prov.Generate(context, model, System.Threading.CancellationToken.None);
                success = (retChatMsg != null && (retChatMsg.Errors == null || !retChatMsg.Errors.Any()));
                // An empty text reply gets placeholder text so the chat shows something: a note
                // about generated code when the payload carries code, otherwise a no-response
                // marker.
                if (string.IsNullOrEmpty(retChatMsg.Content))
                {
                    if (retChatMsg.Payload != null && !string.IsNullOrEmpty(retChatMsg.Payload.Code))
                        retChatMsg.Content = "Here's some generated code.";
                    else
                        retChatMsg.Content = "(no text response)";
                }

                // Duration is measured only on the path without an exception, so a failure logs 0
                // ms.
                durationMilliseconds = (int)(DateTime.Now - start).TotalMilliseconds;
            }
            catch (Exception e)
            {
                logger?.Log("Generate error", e, "Provider", prov?.DisplayName ?? "null", "model", model ?? "null");
                success = false;
            }

            // Raising the event is wrapped so that a tracking failure, such as having no handler
            // attached, does not lose the reply.
            try
            {
                var ldb = new LogDataBasic(
                  "ChatRequest",
                    prov?.Id,
                    model,
                    context?.Id,
                    context?.Language,
                    durationMilliseconds,
                  context?.Messages?.Count ?? 0, // the # of messages is simply the length of the context's Messages list               
                    success
                );

                this.ActionCompleted(this, new TrackingArgs(ldb));
            }
            catch
            {
            }


            return retChatMsg;
        }
        /// <summary>
        /// Applies a model payload to the canvas. With no current component it creates a new script
        /// component beside the chat window and makes it current; otherwise it rewrites the current
        /// component in place. Returns true only when the resulting component is found, selected
        /// and queued for recompute, together with the error list, or null when there are no
        /// errors.
        /// </summary>
        public Tuple<bool, List<string>> Apply(ActionablePayload resp)
        {
            LogDataBasic ld = null;
            var errorMessages = new List<string>();
            bool success = false;
            try
            {
                var context = GetCurrentContext();
                // GetCurrentContext yields null only after an internal exception; the blank
                // context is non-null.
                if (context == null)
                    return new Tuple<bool, List<string>>(false, new List<string>() { "Context is null" });

                int durationMilliseconds = 0;
                DateTime start = DateTime.Now;
                // The specs are built once from the payload and used by whichever creation path
                // runs.
                var paramSpecs = GetParamSpecs(resp);
                Guid? compId = null;
                var reqLang = resp.Language?.ToLower();
                var python = true;
                ContentFormat cf = ContentFormat.IronPython;
                IGH_Component ghComp = null;

                // No current component, so a new one is created; at this point context is the
                // blank context.
                if (!CurrentComponentId.HasValue)
                {
                    python = reqLang == null || reqLang.Contains("py");
                    // A document is created and shown when the canvas has none.
                    if (Instances.ActiveCanvas.Document == null)
                    {
                        var newDoc = new GH_Document();
                        Instances.DocumentServer.AddDocument(newDoc);
                        Instances.ActiveCanvas.Document = newDoc;
                    }

                    // The new component is placed at a screen point beside the chat window,
                    // converted to canvas coordinates.
                    var screenPoint = GetWindowInstance().GetCanvasLocationBeside(20);
                    var canvasPoint = Instances.ActiveCanvas.ScreenToCanvas(screenPoint);
                    var newRhinoCodePlugins = Helper.NewRhinoCodePluginFunctionality;


                    if (python)
                    {
                        // Languages containing "iron" or "ghp" map to IronPython. Any other Python
                        // request maps to Python3, and a non-Python request maps to CSharp.
                        if (reqLang?.Contains("iron") == true || reqLang?.Contains("ghp") == true)
                            cf = ContentFormat.IronPython;
                        else
                            cf = ContentFormat.Python3;
                    }
                    else
                    {
                        cf = ContentFormat.CSharp;
                    }

                    // A component is created only when the payload has code. Otherwise compId
                    // stays null and CurrentComponentId becomes null below.
                    if (!string.IsNullOrEmpty(resp.Code))
                    {
                        python = reqLang == null || reqLang.Contains("python");
                        // Line endings are made uniform. For example, "a\r\nb\nc" first becomes
                        // "a\nb\nc", and then each \n becomes Environment.NewLine, so Windows gets
                        // "a\r\nb\r\nc" with no doubled carriage returns.
                        var fixedDocumentation = resp.Documentation?.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                        Tuple<bool, List<string>> result;
                        // Both flags are evaluated, and both must be true for the Rhino 8
                        // script-component path. Otherwise the older path runs, which also takes
                        // usings and additional code.
                        if (appIsRhino8 & newRhinoCodePlugins)
                            result = _activeDoc.CreateOrUpdateScriptComponent_Updated(resp.Code, paramSpecs, fixedDocumentation, logger,
                                out compId, null, cf, null, resp.NickName, canvasPoint.X, canvasPoint.Y);
                        else
                            result = _activeDoc.CreateOrUpdateScriptComponent(resp.Code, paramSpecs, fixedDocumentation, logger,
                                out compId, null, appIsRhino8, cf, null, resp.NickName, resp.Usings, resp.Additional, canvasPoint.X, canvasPoint.Y);

                        if (result != null && result.Item2 != null && result.Item2.Any())
                            errorMessages.AddRange(result.Item2); //add any new errors to list.
                    }

                    // This assignment happens even when compId is null, so a creation that
                    // produced nothing leaves no component current.
                    CurrentComponentId = compId;
                    if (compId.HasValue)
                    {
                        // The blank context becomes the new component's context. ResetBlankContext
                        // first gives blankContext a fresh object; then the old object gets the
                        // chosen format, takes the payload and is cached under the new id.
                        ResetBlankContext();
                        context.Cf = cf;

                        context.Push(resp);

                        contextCache.Add(compId.Value, context);
                    }

                }
                else
                {
                    // For an existing component, its format, Python flag and Rhino generation are
                    // read back from the component itself rather than from the payload's language.
                    ghComp = _activeDoc.FindComponent(CurrentComponentId.Value) as IGH_Component;
                    if (ghComp != null)
                        if (ScriptComponentUtilities.InfoFromScriptComponent(ghComp, out cf, out python, out var isRhino8, out _, out _))
                        {
                            // The payload is pushed before the rewrite, so it is in the context's
                            // history even if the rewrite reports errors.
                            context.Push(resp);
                            string connectionString = null;
                            var scriptStorageString = ghComp.ScriptStorageString();
                            // A stored connection string is the text after
                            // ConnectionStringSubstring in the script storage, with CR and LF
                            // trimmed from its ends. For Rhino 7 Python components without that
                            // marker, it is read from the script's header instead. Either way it
                            // is passed to the rewrite so the rewrite keeps it.
                            var connectionStringIndex = scriptStorageString?.IndexOf(ScriptComponentUtilities.ConnectionStringSubstring) ?? -1;
                            if (connectionStringIndex >= 0)
                            {
                                connectionString = scriptStorageString?.Substring(connectionStringIndex + ScriptComponentUtilities.ConnectionStringSubstring.Length)?.Trim(new char[] { '\r', '\n' });
                            }
                            else if (!isRhino8 && python)
                            {
                                var tup = ScriptComponentUtilities.ExtractPythonCode_r7(ghComp, out var code);
                                if (tup != null && tup.Item1 && !string.IsNullOrEmpty(code))
                                {
                                    connectionString = PythonHeaderUtils.ReadConnectionString(code);
                                }
                            }
                            var newRhinoCodePlugins = Helper.NewRhinoCodePluginFunctionality;

                            Tuple<bool, List<string>> result;
                            // The rewrite reuses ghComp in place. The placement coordinates are
                            // passed as zero, and the returned compId does not change
                            // CurrentComponentId.
                            if (isRhino8 & newRhinoCodePlugins)
                                result = _activeDoc.CreateOrUpdateScriptComponent_Updated(resp.Code, paramSpecs, resp.Documentation, logger,
                                    out compId, connectionString, cf, ghComp, resp.NickName, 0f, 0f);
                            else
                                result = _activeDoc.CreateOrUpdateScriptComponent(resp.Code, paramSpecs, resp.Documentation, logger,
                                    out compId, connectionString, null, cf, ghComp, resp.NickName, resp.Usings, resp.Additional, 0f, 0f);

                            if (result != null && result.Item2 != null && result.Item2.Any())
                                errorMessages.AddRange(result.Item2); //add any new errors to list.
                        }

                }
                // Common finish: the component is selected, the canvas is repainted and a
                // recompute is queued. Reaching this step is the only way success becomes true.
                if (CurrentComponentId.HasValue)
                {
                    ghComp = _activeDoc.FindComponent(CurrentComponentId.Value) as IGH_Component;
                    if (ghComp != null)
                    {
                        ghComp.Attributes.Selected = true;
                        Instances.ActiveCanvas?.Refresh();
                        RequestComponentRecompute(ghComp);
                        success = true;
                    }
                }

                // The payload's message is matched by reference. Because the index is logged
                // one-based, a missing match logs 0 and the first message logs 1.
                int contextMessageIndex = -1;
                if (context != null && context.Messages != null && context.Messages.Any())
                {
                    // Find the index of the message containing this payload
                    for (int i = 0; i < context.Messages.Count; i++)
                    {
                        if ((context.Messages[i] != null) &&
                            (context.Messages[i].Payload == resp))
                        {
                            contextMessageIndex = i;
                            break;
                        }
                    }
                }


                durationMilliseconds = (int)(DateTime.Now - start).TotalMilliseconds;
                ld = new LogDataBasic(
                  "ScriptChangeApplied",
                    resp.ProviderId,
                    resp.Model,
                    context?.Id,
                    context?.Language,
                    durationMilliseconds,
                    contextMessageIndex + 1, // Conversion with 0-index of list when logging in DB.
                    success
                );
            }
            catch (Exception e)
            {
                // After an exception no tracking record exists, so nothing is raised below; the
                // error message goes back to the caller.
                errorMessages.Add($"Error in applying changes: {e.Message}");
                logger?.Log("Error in Apply in the GhComponentBridge", e);
            }
            try
            {
                if (ld != null)
                    this.ActionCompleted(this, new TrackingArgs(ld));
            }
            catch
            {
            }

            return new Tuple<bool, List<string>>(success, errorMessages == null || errorMessages.Count == 0 ? null : errorMessages);
        }
        public void Undo() => UndoOrRedo(true);
        public void Redo() => UndoOrRedo(false);
        /// <summary>
        /// Moves the current context's action sequence one step back or forward and rewrites the
        /// component from the payload that is current afterwards, passing no nickname. Nothing
        /// happens and nothing is logged when no component is current or the context is null.
        /// Success is recorded whenever no exception is thrown, whether or not a rewrite ran.
        /// </summary>
        private void UndoOrRedo(bool undo)
        {
            LogDataBasic ld = null;
            if (!CurrentComponentId.HasValue)
                return;
            int durationMilliseconds = 0;
            DateTime start = DateTime.Now;
            bool success = false;
            Guid? compId = null;

            try
            {

                var context = GetCurrentContext();
                if (context == null)
                    return;

                var component = this._activeDoc.FindComponent(CurrentComponentId.Value) as IGH_Component;

                // resp, the payload returned by the step, supplies the provider and model for the
                // log. currentPayload, read after the step, is what the component is rebuilt from.
                var resp = undo ? context.ActionSequence.Undo() : context.ActionSequence.Redo();
                var currentPayload = context.ActionSequence.Current;
                var paramSpecs = GetParamSpecs(currentPayload);

                if (component != null && currentPayload != null && ScriptComponentUtilities.InfoFromScriptComponent(component, out var cf, out var python, out var isRhino8, out _, out _))
                {
                    // Line endings are made uniform in the same way as in Apply.
                    string fixedDocumentation = currentPayload?.Documentation?.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                    {
                        // The existing connection string is carried over exactly as in Apply.
                        string connectionString = null;
                        var scriptStorageString = component.ScriptStorageString();
                        var connectionStringIndex = scriptStorageString?.IndexOf(ScriptComponentUtilities.ConnectionStringSubstring) ?? -1;
                        if (connectionStringIndex >= 0)
                        {
                            connectionString = scriptStorageString?.Substring(connectionStringIndex + ScriptComponentUtilities.ConnectionStringSubstring.Length)?.Trim(new char[] { '\r', '\n' });
                        }
                        else if (!isRhino8 && python)
                        {
                            var tup = ScriptComponentUtilities.ExtractPythonCode_r7(component, out var code);
                            if (tup != null && tup.Item1 && !string.IsNullOrEmpty(code))
                            {
                                connectionString = PythonHeaderUtils.ReadConnectionString(code);
                            }
                        }
                        var newRhinoCodePlugins = Helper.NewRhinoCodePluginFunctionality;
                        if (isRhino8 & newRhinoCodePlugins)
                            _activeDoc.CreateOrUpdateScriptComponent_Updated(currentPayload.Code, paramSpecs, fixedDocumentation, logger, out compId, connectionString, cf, component, null, 0f, 0f);
                        else
                            _activeDoc.CreateOrUpdateScriptComponent(currentPayload.Code, paramSpecs, fixedDocumentation, logger, out compId, connectionString, null, cf, component, null, currentPayload.Usings, currentPayload.Additional, 0f, 0f);
                    }
                    // The component is looked up again by id after the rewrite, before its
                    // recompute is queued.
                    var targetComponent = _activeDoc?.FindComponent(CurrentComponentId.Value) as IGH_Component;
                    if (targetComponent != null)
                        RequestComponentRecompute(targetComponent);
                }
                success = true;

                durationMilliseconds = (int)(DateTime.Now - start).TotalMilliseconds;
                ld = new LogDataBasic(
                    undo ? "Undo" : "Redo",
                    resp?.ProviderId,
                    resp?.Model,
                    context?.Id,
                    context?.Language,
                    durationMilliseconds,
              context?.Messages?.Count ?? 0, // the # of messages is simply the length of the context's Messages list              
                    success
                );
            }
            catch (Exception e)
            {
                success = false;
                logger?.Log("Error in UndoOrRedo in GhComponentBridge", e, "Undo", undo);
            }
            try
            {
                if (ld != null)
                    this.ActionCompleted(this, new TrackingArgs(ld));
            }
            catch
            { }
        }

        /// <summary>
        /// Queues a recompute of the current component and waits for the next SolutionEnd of its
        /// document, then reports that component's error-level runtime messages and its message
        /// text. When there is nothing to target it returns a selection or document diagnostic
        /// without solving. When no solution ends in time it returns TimedOut.
        /// </summary>
        public async Task<ComponentDiagnosticsResult> RecomputeAndGetDiagnosticsAsync(int timeoutMs, System.Threading.CancellationToken ct)
        {
            if (!CurrentComponentId.HasValue)
            {
                return new ComponentDiagnosticsResult
                {
                    SolveObserved = false,
                    TimedOut = false,
                    Diagnostics = new List<ComponentDiagnostic>
                    {
                        new ComponentDiagnostic { Category = "selection", Message = "No selected script component." }
                    }
                };
            }

            var component = _activeDoc?.FindComponent(CurrentComponentId.Value) as IGH_Component;
            if (component == null)
            {
                return new ComponentDiagnosticsResult
                {
                    SolveObserved = false,
                    TimedOut = false,
                    Diagnostics = new List<ComponentDiagnostic>
                    {
                        new ComponentDiagnostic { Category = "selection", Message = "Selected script component was not found." }
                    }
                };
            }

            // The component's own document is preferred, with the tracked document as the
            // fallback.
            var targetDocument = component.OnPingDocument() ?? _activeDoc;
            if (targetDocument == null)
            {
                return new ComponentDiagnosticsResult
                {
                    SolveObserved = false,
                    TimedOut = false,
                    Diagnostics = new List<ComponentDiagnostic>
                    {
                        new ComponentDiagnostic { Category = "document", Message = "No active Grasshopper document." }
                    }
                };
            }

            TaskCompletionSource<ComponentDiagnosticsResult> tcs;
            // Only one request is pending at a time. A new request detaches the previous handler
            // and replaces its task, so an older caller is not completed by a solve and ends
            // through its own timeout or cancellation.
            lock (_agentSolveLock)
            {
                if (_pendingDiagnosticsDoc != null)
                {
                    _pendingDiagnosticsDoc.SolutionEnd -= OnPendingDiagnosticsSolutionEnd;
                }

                _pendingDiagnosticsComponentId = component.InstanceGuid;
                _pendingDiagnosticsDoc = targetDocument;
                // Continuations run asynchronously, so the awaiting caller does not resume inline
                // inside the SolutionEnd handler.
                _pendingDiagnosticsTcs = new TaskCompletionSource<ComponentDiagnosticsResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                tcs = _pendingDiagnosticsTcs;
                // The handler is subscribed before the recompute is requested, so the end of the
                // resulting solution is not missed.
                _pendingDiagnosticsDoc.SolutionEnd += OnPendingDiagnosticsSolutionEnd;
            }

            RequestComponentRecompute(component);

            using (var timeoutCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The wait lasts at least 500 ms: a request of 100 gives 500, and one of 3000
                // gives 3000. Cancelling the caller's token also ends the wait, through the same
                // path.
                timeoutCts.CancelAfter(Math.Max(500, timeoutMs));

                // Cancelling the task makes the await throw TaskCanceledException, which becomes a
                // TimedOut result. The registration is disposed after the wait.
                using (timeoutCts.Token.Register(() => tcs.TrySetCanceled()))
                {
                    try
                    {
                        return await tcs.Task.ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        // Detach the handler on timeout so a later solve does not complete a
                        // request nobody awaits; a newer request's handler stays.
                        CleanupPendingDiagnosticsSubscription(tcs);
                        return new ComponentDiagnosticsResult
                        {
                            SolveObserved = false,
                            TimedOut = true
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Completes the pending request when the watched document finishes any solution. The
        /// pending state is copied under the lock and diagnostics are collected outside it. Events
        /// from other documents, or events with no pending request, are ignored.
        /// </summary>
        private void OnPendingDiagnosticsSolutionEnd(object sender, GH_SolutionEventArgs e)
        {
            TaskCompletionSource<ComponentDiagnosticsResult> tcs = null;
            GH_Document document = null;
            Guid componentId = Guid.Empty;

            lock (_agentSolveLock)
            {
                document = _pendingDiagnosticsDoc;
                if ((sender != document) || (_pendingDiagnosticsTcs == null))
                    return;

                tcs = _pendingDiagnosticsTcs;
                componentId = _pendingDiagnosticsComponentId;
            }

            var component = document?.FindComponent(componentId) as IGH_Component;
            var result = CollectComponentDiagnostics(component);
            result.SolveObserved = true;
            result.TimedOut = false;

            // The handler is detached before the result is set, so the subscription is gone by the
            // time the caller resumes. TrySetResult does nothing if a timeout already cancelled
            // the task.
            CleanupPendingDiagnosticsSubscription(tcs);
            tcs.TrySetResult(result);
        }

        /// <summary>
        /// Clears the pending state only if it still belongs to this request, so a timed-out or
        /// finished request cannot detach a newer request's handler.
        /// </summary>
        private void CleanupPendingDiagnosticsSubscription(TaskCompletionSource<ComponentDiagnosticsResult> request)
        {
            lock (_agentSolveLock)
            {
                if (_pendingDiagnosticsTcs != request)
                    return;
                if (_pendingDiagnosticsDoc != null)
                {
                    _pendingDiagnosticsDoc.SolutionEnd -= OnPendingDiagnosticsSolutionEnd;
                }

                _pendingDiagnosticsDoc = null;
                _pendingDiagnosticsTcs = null;
                _pendingDiagnosticsComponentId = Guid.Empty;
            }
        }

        /// <summary>
        /// Gathers error-level runtime messages as "compile" diagnostics, then the component's
        /// message text as a "message" diagnostic. A null component yields a single "component"
        /// diagnostic.
        /// </summary>
        private ComponentDiagnosticsResult CollectComponentDiagnostics(IGH_Component component)
        {
            var result = new ComponentDiagnosticsResult();

            if (component == null)
            {
                result.Diagnostics.Add(new ComponentDiagnostic
                {
                    Category = "component",
                    Message = "Target script component is missing."
                });
                return result;
            }

            try
            {
                // RuntimeMessages is looked up by reflection on the runtime type, taking a
                // GH_RuntimeMessageLevel parameter; if it is absent, this step adds nothing. For
                // each item, its Message property is used when it is a non-blank string, otherwise
                // its ToString text.
                var mi = component.GetType().GetMethod("RuntimeMessages", new[] { typeof(GH_RuntimeMessageLevel) });
                if (mi != null)
                {
                    var messagesObj = mi.Invoke(component, new object[] { GH_RuntimeMessageLevel.Error });
                    if (messagesObj is System.Collections.IEnumerable enumerable)
                    {
                        foreach (var item in enumerable)
                        {
                            if (item == null)
                                continue;

                            string message = null;
                            var messageProp = item.GetType().GetProperty("Message");
                            if (messageProp != null)
                            {
                                message = messageProp.GetValue(item, null) as string;
                            }

                            if (string.IsNullOrWhiteSpace(message))
                                message = item.ToString();

                            if (!string.IsNullOrWhiteSpace(message))
                            {
                                result.Diagnostics.Add(new ComponentDiagnostic
                                {
                                    Category = "compile",
                                    Message = message.Trim(),
                                    Context = component.NickName
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A reflection failure is logged, and the component message is still checked
                // afterwards.
                logger?.Log("Error reading RuntimeMessages in CollectComponentDiagnostics", ex, "ComponentId", component.InstanceGuid);
            }

            if (!string.IsNullOrWhiteSpace(component.Message))
            {
                var message = component.Message.Trim();
                // The component message is skipped when it matches, per Eq, a message already
                // collected.
                bool exists = result.Diagnostics.Any(d => d.Message.Eq(message));
                if (!exists)
                {
                    result.Diagnostics.Add(new ComponentDiagnostic
                    {
                        Category = "message",
                        Message = message,
                        Context = component.NickName
                    });
                }
            }

            return result;
        }

        private void OnCanvasCreated(GH_Canvas canvas)
        {
            HookCanvas(canvas);
        }
        /// <summary>
        /// Routes the canvas's document switches to SetActiveDoc; calling it more than once for the
        /// same canvas still leaves one handler.
        /// </summary>
        private void HookCanvas(GH_Canvas canvas)
        {
            canvas.DocumentChanged -= OnCanvasDocumentChanged; // avoid double subscription
            canvas.DocumentChanged += OnCanvasDocumentChanged;
            SetActiveDoc(canvas.Document); // in case document already open
        }

        private void OnCanvasDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            SetActiveDoc(e.NewDocument);
        }
        /// <summary>
        /// Switching to the same document does nothing. For any switch after the first, the
        /// mouse-up handler on the active canvas is removed and re-added, which leaves one
        /// subscription. The selection is then re-evaluated against the new document.
        /// </summary>
        private void SetActiveDoc(GH_Document doc)
        {
            if (_activeDoc == doc)
                return;
            if (_activeDoc != null)
            {
                Instances.ActiveCanvas.MouseUp -= ActiveCanvas_MouseUp;
                Instances.ActiveCanvas.MouseUp += ActiveCanvas_MouseUp;
            }
            _activeDoc = doc;
            UpdateSelected();
        }
        private void ActiveCanvas_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            UpdateSelected();
        }
        /// <summary>
        /// Sets CurrentComponentId to the first selected GH_Component that is a scripting
        /// component, or clears it when there is none. Only an actual change loads that context and
        /// notifies the window.
        /// </summary>
        private void UpdateSelected()
        {
            var selected = _activeDoc?.SelectedObjects();
            // Nothing selected and nothing current means there is nothing to change; with no
            // document, a current component is let go.
            if (!CurrentComponentId.HasValue && (selected == null || !selected.Any()))
                return;

            // Non-scripting selections are ignored, so selecting only other objects clears the
            // current component.
            var first = selected?.OfType<GH_Component>().FirstOrDefault(c => c.IsScriptingComponent());
            bool changed = false;
            if (first == null && CurrentComponentId.HasValue)
            {
                CurrentComponentId = null;
                changed = true;
            }
            if (first != null)
            {
                if (!CurrentComponentId.HasValue)
                {
                    CurrentComponentId = first.InstanceGuid;
                    changed = true;
                }
                else if (CurrentComponentId != first.InstanceGuid)
                {
                    CurrentComponentId = first.InstanceGuid;
                    changed = true;
                }
            }
            if (changed)
            {
                var context = GetCurrentContext();
                if (context != null && CurrentComponentId.HasValue)
                {
                    // if the context is empty, add any messages that were already stored for this component
                    if (context.Messages == null || !context.Messages.Any())
                    {
                        var docId = _activeDoc?.DocumentID;
                        // Stored history is restored only for documents saved to a file. The
                        // file's last write time in UTC is passed along with the document and
                        // component ids.
                        if (docId != null && !string.IsNullOrEmpty(_activeDoc.FilePath))
                        {
                            var docLastModified = File.GetLastWriteTimeUtc(_activeDoc.FilePath);
                            var docIdString = _activeDoc.DocumentID.ToString();
                            var storedMessages = ChatSessionStore.LoadAllMessagesAndTruncate(docIdString, CurrentComponentId.Value, docLastModified, logger);
                            if (storedMessages != null && storedMessages.Any())
                            {
                                foreach (var sm in storedMessages)
                                {
                                    var rm = ChatStorageMapper.ToRuntimeMessage(sm);
                                    if (rm == null)
                                    {
                                        logger?.Log("Null message retrieved from storage", "DocId", _activeDoc.DocumentID.ToString(),
                                            "ComponentId", CurrentComponentId.Value);
                                    }
                                    else
                                    {
                                        // Messages are added only when the context has an action
                                        // sequence, and only those whose payload has code are
                                        // pushed onto it, so undo and redo step through code
                                        // changes.
                                        if (context.ActionSequence != null)
                                        {
                                            context.Messages.Add(rm);
                                            if (rm.Payload?.Code != null)
                                            {
                                                context.ActionSequence.Push(rm.Payload);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The window is notified even when the current component was cleared.
                GetWindowInstance().NotifySelectionChanged();
            }

        }
        /// <summary>
        /// Converts the payload's inputs and outputs into specs, inputs first. A null payload gives
        /// null, and a payload with neither gives an empty list. Input access text is parsed
        /// ignoring case, so "List" becomes list and unparsable text becomes the enum's default;
        /// outputs carry no access.
        /// </summary>
        private List<ParamSpec> GetParamSpecs(ActionablePayload resp)
        {
            if (resp == null)
                return null;
            var paramSpecs = new List<ParamSpec>();
            var inputParamSpecs = resp.Inputs?.Select(i =>
                    new ParamSpec
                    {
                        Name = i.Name,
                        ParamType = i.TypeHint,
                        ParamAccess = System.Enum.TryParse<GH_ParamAccess>(i.ParamAccessStr, true, out var pa) ? pa : default,
                        IsOutput = false
                    }
                );
            if (inputParamSpecs != null && inputParamSpecs.Any())
                paramSpecs.AddRange(inputParamSpecs);
            var outputParamSpecs = resp.Outputs?.Select(i =>
                     new ParamSpec
                     {
                         Name = i.Name,
                         ParamType = i.TypeHint,
                         IsOutput = true
                     }
                );
            if (outputParamSpecs != null && outputParamSpecs.Any())
                paramSpecs.AddRange(outputParamSpecs);
            return paramSpecs;
        }

        /// <summary>
        /// Marks the component expired on the UI thread and schedules a document solution 1 ms out,
        /// whose callback expires it again just before solving. Each call takes a new token, and a
        /// callback acts only if its token is still the latest: with calls numbered 5 and 6, the
        /// callback from 5 finds 6 and does nothing.
        /// </summary>
        private void RequestComponentRecompute(IGH_Component component)
        {
            if (component == null)
                return;

            var targetId = component.InstanceGuid;
            var scheduleToken = System.Threading.Interlocked.Increment(ref _scheduledSolveToken);

            Helper.RunOnUiThread(() =>
            {
                try
                {
                    // The document is resolved when the queued action runs, not when the request
                    // is made.
                    var targetDocument = component.OnPingDocument() ?? _activeDoc;
                    if (targetDocument == null)
                        return;

                    component.ExpireSolution(false);
                    targetDocument.ScheduleSolution(1, (GH_Document scheduledDoc) =>
                    {
                        try
                        {
                            if (scheduleToken != _scheduledSolveToken)
                                return;

                            // The component is found again by id, so a component deleted in the
                            // meantime is skipped.
                            var scheduledComponent = scheduledDoc?.FindComponent(targetId) as IGH_Component;
                            if (scheduledComponent == null)
                                return;
                            scheduledComponent.ExpireSolution(false);
                        }
                        catch (Exception ex)
                        {
                            logger?.Log("Error in scheduled component recompute", ex, "ComponentId", targetId);
                        }
                    });
                }
                catch (Exception ex)
                {
                    logger?.Log("Error requesting component recompute", ex, "ComponentId", targetId);
                }
            }, true, this.logger);
        }
    }
}
