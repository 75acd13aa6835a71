/*
 * Runs a floating chat window for working with language-model providers on a script. It has three
 * tabs: chat, provider settings, and version information. Settings are read through Helper into
 * one Settings object, which the page builders and their event handlers share and change;
 * Helper.SaveSettings writes it back. RefreshProviderLists gets providers from the factory, fills
 * the provider and model drop-downs, and passes the choice to ChatViewModel. SetViewModel creates
 * and wires the view model. From then on, its collection and property events drive debounced
 * rebuilds of the message list and updates to the button states.
 */
using Eto.Drawing;
using Eto.Forms;
using Kea.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Kea.UI
{
    /// <summary>
    /// A non-modal FloatingForm with a private constructor, so GetInstance is the only way to
    /// create one.
    /// </summary>
    public sealed class ChatWindow : Eto.Forms.FloatingForm
    {
        /// <summary>
        /// Holds the one window. It is never reset, because the Closing handler in Initialise
        /// cancels the close and only hides the form.
        /// </summary>
        private static ChatWindow instance;

        /// <summary>
        /// Created once by SetViewModel. Until then, each handler that reads it is guarded by a
        /// null check or a surrounding try/catch, so the window can be shown before a bridge
        /// exists.
        /// </summary>
        private ChatViewModel _viewModel;

        private Eto.Forms.Button _sendBtn;
        private Eto.Forms.Button _undoBtn;
        private Eto.Forms.Button _redoBtn;
        private Eto.Forms.Button _publishBtn;
        private Eto.Forms.TabControl _tabs;
        private Eto.Forms.TabPage _chatPage;
        private Eto.Forms.TabPage _settingsPage;
        private Eto.Forms.TabPage _aboutPage;
        private Eto.Forms.TextArea _inputBox;
        private Eto.Forms.Scrollable _chatScroll;
        private Eto.Forms.DynamicLayout _chatContainer;

        private readonly Kea.Shared.ILogger logger;
        private readonly string pluginVersion;
        private readonly Dictionary<string, string> links;
        private readonly string domainId;
        private readonly Dictionary<string, List<string>> permittedEnterprisePlatformInfo;
        private readonly Action<object> onPublishFn;
        private readonly Dictionary<string, Dictionary<string, object>> providerDefaults;
        /// <summary>
        /// Used both to build ILLMProvider instances from settings (GetAllProviders) and to check
        /// Azure OpenAI endpoints and deployments (ValidateProviderSettings).
        /// </summary>
        private ILLMProviderFactory providerFactory;

        private Eto.Forms.DropDown _providerDrop;
        private Eto.Forms.DropDown _modelDrop;
        private Eto.Forms.DropDown _modeDrop;
        /// <summary>
        /// The model name to reselect whenever the model list is rebuilt. It starts from the saved
        /// ActiveModel and is updated by PopulateModelDrop and by the model drop. The Save handler
        /// writes it back as ActiveModel when the active provider is still valid.
        /// </summary>
        private string lastActiveModel;
        /// <summary>
        /// Set only in the Shown handler, to the first provider after the first refresh.
        /// SetViewModel passes whatever value it holds at that moment to the new ChatViewModel, so
        /// it is null if the view model is created before that refresh completes.
        /// </summary>
        private ILLMProvider defaultProvider;

        /// <summary>
        /// Merges bursts of message-collection changes into one RefreshChatMessages call. Each tick
        /// stops the timer, so every Start behaves as a single delayed tick.
        /// </summary>
        private Eto.Forms.UITimer _refreshDebounceTimer;
        /// <summary>
        /// Set by ObservableMessages_CollectionChanged and cleared by the timer tick. A tick that
        /// finds it false does nothing.
        /// </summary>
        private bool _refreshPending;    

        /// <summary>
        /// 4096 is the max-token fallback used when neither providerDefaults nor a saved
        /// ExtraSettings entry supplies a value. 28 and 24 are the pixel heights for buttons and
        /// drop-downs.
        /// </summary>
        private static readonly int defaultMaxTokens = 4096; private static readonly int buttonHeight = 28; private static readonly int dropDownHeight = 24;
        /// <summary>
        /// Static gate for the provider drop's SelectedIndexChanged handler. It stays true from
        /// load until the first RefreshProviderLists finishes, when its finally block clears it.
        /// Until then, selection changes made while the list is being filled are not written back
        /// as the active provider.
        /// </summary>
        private static bool alteredProviders = true;
        private static readonly string TitleBase = "Kea, the AI script assistant";
        private static readonly string BlankTitle = $"{TitleBase} - create new script";
        private static readonly string SelectedTitle = $"{TitleBase} - update selected script";
        /// <summary>
        /// Height of the input box and send button: 2 × 28 = 56 pixels.
        /// </summary>
        private int EntryHeight => buttonHeight * 2;
        private List<ILLMProvider> _providers = new List<ILLMProvider>();
        private readonly Font defaultFont = new Font("Segoe UI", 9, FontStyle.None, FontDecoration.None);
        private readonly Font defaultFontItalics = new Font("Segoe UI Italic", 9, FontStyle.None, FontDecoration.None);
        /// <summary>
        /// Line height of defaultFont; -1 until Initialise measures it. MeasureTextDimensions
        /// multiplies it by the number of wrapped lines to size every message.
        /// </summary>
        float defaultFontHeight = -1f;

        private static Eto.Drawing.Color defaultBackgroundColour = Eto.Drawing.Color.FromArgb(240, 240, 240, 255);
        /// <summary>
        /// Holds BuildNarrationExpandKey keys for the agent narrations the user has expanded. The
        /// set survives RefreshChatMessages rebuilds, so expansion persists through new messages
        /// and resizes. Ordinal comparison keeps run ids that differ only in case separate.
        /// </summary>
        private readonly HashSet<string> _expandedNarrationKeys =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Only the first call's arguments are used. Later calls return the existing window and
        /// ignore all their arguments, including new settings or callbacks. The window is owned by
        /// the Rhino main Eto window.
        /// </summary>
        public static ChatWindow GetInstance(Kea.Shared.ILogger logger, ILLMProviderFactory providerFactory, Action<object> onPublishFn, string pluginVersion, string domainId, Dictionary<string, string> links, Dictionary<string, Dictionary<string, object>> providerDefaults, Dictionary<string, List<string>> permittedEnterprisePlatformInfo, List<ProviderSettings> sharedProviderSettings)
        {
            if (instance == null)
                instance = new ChatWindow(logger, providerFactory, onPublishFn, pluginVersion, domainId, links, providerDefaults, permittedEnterprisePlatformInfo, sharedProviderSettings)
                {
                    Owner = Rhino.UI.RhinoEtoApp.MainWindow
                };
            return instance;
        }

        /// <summary>
        /// Stores the collaborators before calling Initialise. The page builders read
        /// providerDefaults, permittedEnterprisePlatformInfo, sharedProviderSettings, links and
        /// domainId, so these must be set first.
        /// </summary>
        private ChatWindow(Kea.Shared.ILogger logger, ILLMProviderFactory providerFactory, Action<object> onPublishFn, string pluginVersion, string domainId, Dictionary<string, string> links, Dictionary<string, Dictionary<string, object>> providerDefaults, Dictionary<string, List<string>> permittedEnterprisePlatformInfo, List<ProviderSettings> sharedProviderSettings)
        {

            Title = BlankTitle;
            Size = new Eto.Drawing.Size(500, 520);
            Resizable = true;
            BackgroundColor = defaultBackgroundColour;

            this.logger = logger;
            this.pluginVersion = pluginVersion;
            this.links = links;
            this.domainId = domainId;
            this.permittedEnterprisePlatformInfo = permittedEnterprisePlatformInfo;
            this.onPublishFn = onPublishFn;
            this.providerDefaults = providerDefaults;
            this.sharedProviderSettings = sharedProviderSettings;
            this.providerFactory = providerFactory;
            if (this.Visible)
                this.Visible = false;
            Initialise();
        }
        /// <summary>
        /// Shared provider entries passed in by the host and fixed after construction.
        /// CompileLocalAndSharedProviderSettings merges them with the local entries, and their
        /// presence decides whether the Settings page offers a Use shared settings box.
        /// </summary>
        List<ProviderSettings> sharedProviderSettings { get; }
        /// <summary>
        /// Order matters here. The line height is measured before any message is sized. Settings
        /// are loaded before the page builders that capture them. The pages are built before the
        /// button handlers are attached, because BuildChatPage creates those buttons. Every handler
        /// closes over the same localSettings object, so a change made on one page is visible to
        /// the others and is saved together with them.
        /// </summary>
        private void Initialise()
        {
            try
            {
                // The close is cancelled and the form hidden instead, so the single instance and
                // its state stay alive for the next showing.
                this.Closing += (_, e) => { e.Cancel = true; this.Visible = false; };

                if (defaultFontHeight < 0f)
                    defaultFontHeight = MeasureLineHeight(defaultFont);

                var localSettings = Helper.DeserialiseSettings(logger, null);
                // Fallback so lookups do not crash and the UI can still work if settings could not be deserialised
                if (localSettings == null)
                    localSettings = new Shared.Settings();
                // Seeded from the saved model so the first model list can reselect it.
                lastActiveModel = localSettings.ActiveModel;

                _tabs = new TabControl();
                _chatPage = BuildChatPage(localSettings);
                _settingsPage = BuildSettingsPage(localSettings);
                _aboutPage = BuildAboutPage(localSettings);
                _tabs.Pages.Add(_chatPage);
                _tabs.Pages.Add(_settingsPage);
                _tabs.Pages.Add(_aboutPage);
                Content = _tabs;

                // Send is awaited inside an async event handler. Until a view model exists, this
                // button does nothing, and neither do the undo and redo buttons below.
                _sendBtn.Click += async (_, __) => { if (_viewModel != null) await _viewModel.Send(); };
                _undoBtn.Click += (_, __) => _viewModel?.Undo();
                _redoBtn.Click += (_, __) => _viewModel?.Redo();
                _publishBtn.Click += (_, __) =>
                {
                    // A failure in the host's publish callback is logged instead of escaping the
                    // click handler.
                    try { onPublishFn(this); } catch (Exception ex) { logger?.Log("OnPublish function error", ex); }
                };
                // Opens on Chat when a usable key exists: either shared settings are in effect (a
                // null UseSharedSettings counts as on) and at least one shared entry has a
                // non-empty ApiKey, or a local provider has one. Otherwise Settings opens first so
                // a key can be entered. Example: no shared entries and one local provider with a
                // key → Chat.
                if(((localSettings?.UseSharedSettings ?? true) && ((sharedProviderSettings?.Any()?? false) && sharedProviderSettings.Any(sps=>!string.IsNullOrEmpty(sps.ApiKey))))
                    || (localSettings.Providers?.Any(p=>!string.IsNullOrEmpty(p.ApiKey))?? false))
                    _tabs.SelectedPage = _chatPage;
                else
                    _tabs.SelectedPage = _settingsPage;
                // Providers are loaded when the window is shown rather than during construction,
                // because GetAllProviders is asynchronous. After RefreshProviderLists, the model
                // list for the selected provider is filled again and defaultProvider is taken as
                // the first provider. Exceptions are caught here because nothing awaits this async
                // handler.
                Shown += async (_,__) => 
                {
                    try 
                    { 
                        await RefreshProviderLists(localSettings, providerFactory);
                        if (_providers != null && _providers.Any() && _providerDrop.SelectedIndex >= 0)
                        {
                            await PopulateModelDrop(_providers[_providerDrop.SelectedIndex]);
                            defaultProvider = _providers?.FirstOrDefault();
                        }
                    } 
                    catch (Exception ex) { logger?.Log("Error in Shown method", ex); }
                };
                // Message widths depend on the client width, so each resize rebuilds the whole
                // message list directly, bypassing the debounce timer.
                SizeChanged += (sender, e) => RefreshChatMessages();
            }
            catch (Exception ex) { logger?.Log("Error in ChatWindow.Initialise", ex); }

            // Created after the try block, so the debounce still exists even if building the pages
            // threw.
            _refreshDebounceTimer = new UITimer { Interval = 0.03 }; // 30 ms — smooths bursts
            _refreshDebounceTimer.Elapsed += (_, __) =>
            {
                // Stopping first makes the timer one-shot. Collection changes that arrive during
                // the wait only set the pending flag again, so they share one rebuild.
                _refreshDebounceTimer.Stop();
                if (_refreshPending)
                {
                    _refreshPending = false;
                    RefreshChatMessages();
                }
            };
        }

        /// <summary>
        /// Posts its work to the UI thread with AsyncInvoke, so it can also be raised off that
        /// thread. Instead of rebuilding on every change, it marks a refresh as pending and starts
        /// the timer. Several messages added within the interval therefore cost a single rebuild.
        /// </summary>
        private void ObservableMessages_CollectionChanged(object sender,
                                                  NotifyCollectionChangedEventArgs e)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(
                () =>
                {                    
                    // skip the refresh while a bulk update is in progress
                    if (_viewModel?.IsBulkUpdating ?? false)
                        return;

                    _refreshPending = true;          
                    _refreshDebounceTimer?.Start();  
                });                                  
        }
        /// <summary>
        /// Runs once: later calls return immediately, so the first bridge stays bound for the
        /// window's lifetime. It creates the view model with the current defaultProvider and copies
        /// the iteration limit and saved mode from freshly read settings. It then subscribes to
        /// message and property changes, binds the input box to PendingPrompt, and syncs the mode
        /// drop and buttons.
        /// </summary>
        public void SetViewModel(IComponentBridge bridge)
        {
            if (_viewModel != null)
                return;

            try
            {
                _viewModel = new ChatViewModel(bridge, defaultProvider, logger);
                _viewModel.CompletionArrived += OnCompletionArrived;
                // Suppress per-message refreshes during bulk preload; rebuild once at the end
                _viewModel.MessagesBulkUpdated += (_, __) => Eto.Forms.Application.Instance.AsyncInvoke(RefreshChatMessages);

                var localSettings = Helper.DeserialiseSettings(logger, null) ?? new Shared.Settings();
                // Math.Max keeps at least one iteration even when the settings hold 0 or a
                // negative number.
                _viewModel.AgentMaxIterations = Math.Max(1, localSettings.AgentMaxIterations);
                _viewModel.SelectedMode = localSettings?.UseAgentMode == true
                    ? ChatViewModel.ChatMode.Agent
                    : ChatViewModel.ChatMode.Assistant;

                if (_viewModel.ObservableMessages != null)
                    _viewModel.ObservableMessages.CollectionChanged += ObservableMessages_CollectionChanged;

                // First render of any messages the view model already holds, posted so it runs
                // after the current UI work finishes.
                Eto.Forms.Application.Instance.AsyncInvoke(RefreshChatMessages);

                // Two-way binding: typing updates PendingPrompt, and the view model setting or
                // clearing PendingPrompt updates the box.
                _inputBox.TextBinding.Bind(_viewModel, vm => vm.PendingPrompt, DualBindingMode.TwoWay);
                if (_modeDrop != null)
                    _modeDrop.SelectedIndex = _viewModel.SelectedMode == ChatViewModel.ChatMode.Agent ? 1 : 0;

                // Undo/redo count changes only affect the history buttons. Changes to the run,
                // mode or processing state affect both the send controls and the history buttons,
                // because both are locked while processing.
                _viewModel.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ChatViewModel.UndoCount) || e.PropertyName == nameof(ChatViewModel.RedoCount))
                        RefreshHistoryUI();
                    if (e.PropertyName == nameof(ChatViewModel.IsAgentRunActive) ||
                        e.PropertyName == nameof(ChatViewModel.SelectedMode) ||
                        e.PropertyName == nameof(ChatViewModel.IsProcessing))
                    {
                        RefreshSendButtonUI();
                        RefreshHistoryUI();
                    }
                };

                RefreshHistoryUI();
                RefreshSendButtonUI();
            }
            catch (Exception ex) { logger?.Log("SetViewModel error", ex); }
        }

        /// <summary>
        /// Returns false for a missing store and for the Loading ... and No models available
        /// entries that BuildChatPage and PopulateModelDrop put into the drop. The drop therefore
        /// stays disabled until real model names arrive. Only the first entry is inspected.
        /// Example: a store holding Loading ... → false; one holding m1 and m2 → true.
        /// </summary>
        private bool CanEnableModelDrop()
        {
            if (_modelDrop == null || _modelDrop.DataStore == null)
                return false;

            // If the store is a simple string collection, check for placeholder entries
            if (_modelDrop.DataStore is System.Collections.Generic.IEnumerable<System.String> stringStore)
            {
                var first = stringStore.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(first))
                    return false;
                if (string.Equals(first, "No models available", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(first, "Loading ...", StringComparison.OrdinalIgnoreCase))
                    return false;
                return true;
            }

            // Generic enumerable fallback
            return _modelDrop.DataStore.Cast<object>().Any();
        }
        /// <summary>
        /// While an agent run is active, the send button shows ■ and stays enabled even during
        /// processing. Otherwise it shows ↑ and is disabled while processing. The mode drop is
        /// locked during processing or a run. The provider drop is locked during processing and
        /// needs at least two providers. The model drop is locked during processing and needs real
        /// names according to CanEnableModelDrop.
        /// </summary>
        private void RefreshSendButtonUI()
        {
            if (_sendBtn == null) return;

            var isAgentRun = _viewModel?.IsAgentRunActive ?? false;
            var isProcessing = _viewModel?.IsProcessing ?? false;
            _sendBtn.Text = isAgentRun ? "■" : "↑";
            _sendBtn.Enabled = isAgentRun || !isProcessing;
            if (_modeDrop != null)
                _modeDrop.Enabled = !isProcessing && !isAgentRun;
            if (_providerDrop != null)
                _providerDrop.Enabled = !isProcessing && (_providers?.Count ?? 0) > 1;
            if (_modelDrop != null)
                _modelDrop.Enabled = !isProcessing && CanEnableModelDrop();
        }
        /// <summary>
        /// Called by the view model when a completion arrives. The title shows whether the reply
        /// targets a new script (blank context) or the selected one.
        /// </summary>
        private void OnCompletionArrived(bool isBlankContext) => Title = isBlankContext? BlankTitle: SelectedTitle;

        /// <summary>
        /// For the host to call when the selection changes. With no view model the blank title is
        /// used; the view model then refreshes its context, and the history and send controls are
        /// recomputed.
        /// </summary>
        public void NotifySelectionChanged()
        {
            Title = (_viewModel?.IsBlankContext ?? true) ? BlankTitle : SelectedTitle;
            _viewModel?.UpdateContext();
            RefreshHistoryUI();
            RefreshSendButtonUI();
        }

        /// <summary>
        /// Builds four stacked parts: the scrolling message area, which takes all spare height; the
        /// input row; the provider/model/mode row; and the undo/redo/publish row. Each control's
        /// handler writes its change straight into localSettings and saves it. If building fails,
        /// an empty Chat tab is returned so the window can still open.
        /// </summary>
        private TabPage BuildChatPage(Settings localSettings)
        {
            try
            {
                // container that will be rebuilt when messages change
                _chatContainer = new DynamicLayout { DefaultSpacing = new Size(0, 4), Padding = Padding.Empty };
                _chatContainer.BeginVertical(null, null, true);
                _chatContainer.EndVertical();

                // Content expands to the viewport width, while the height follows the content, so
                // the area scrolls vertically. RefreshChatMessages replaces this initial panel.
                _chatScroll = new Scrollable
                {
                    Border = BorderType.None,
                    ExpandContentWidth = true,
                    ExpandContentHeight = false,
                    Content = new Eto.Forms.Panel() // initial content
                };

                _inputBox = new TextArea { Height = EntryHeight }; _inputBox.Font = defaultFont;
                // Reads localSettings.SendOnEnter on every key press, so toggling the Enter sends
                // box applies immediately. Plain Enter sends and marks the key handled so no
                // newline is typed. Enter with Shift, Ctrl or Alt is left to the text area.
                _inputBox.KeyDown += async (_, e) =>
                {
                    try
                    {
                        if (!(localSettings?.SendOnEnter ?? false)) return;
                        bool isEnter = e.Key == Keys.Enter;
                        bool withModifier = (e.Modifiers & (Keys.Shift | Keys.Control | Keys.Alt)) != 0;
                        if (!isEnter || withModifier) return;
                        e.Handled = true;
                        await _viewModel?.Send();
                    }
                    catch (Exception ex) { logger?.Log("Input key handler error", ex); }
                };
                _sendBtn = new Button { Text = "↑", Width= 60, Height = EntryHeight };

                var inputRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Items = { new StackLayoutItem(_inputBox, expand: true), _sendBtn }
                };

                // At this point _providers is still the empty list from the field initialiser, so
                // the drop starts empty and disabled. RefreshProviderLists fills it once the
                // window is shown.
                _providerDrop = new DropDown { Width = 143 };
                _providerDrop.DataStore = _providers.Select(p => p.DisplayName).ToList();
                _providerDrop.Enabled = _providers.Count > 1;
                _providerDrop.Height = dropDownHeight;
                _providerDrop.SelectedIndex = _providers.FindIndex(p=>p.Id == localSettings.ActiveProviderId);
                // Ignored while alteredProviders is set. Otherwise the chosen provider becomes the
                // view model's CurrentProvider and the saved ActiveProviderId, and its model list
                // is reloaded without awaiting. The index maps straight into _providers because
                // the DataStore is built from _providers in the same order.
                _providerDrop.SelectedIndexChanged += (_, __) =>
                {
                    try
                    {
                        if (alteredProviders)
                            return;
                        var prov = _providers[_providerDrop.SelectedIndex];
                        _ = PopulateModelDrop(prov);
                        _viewModel.CurrentProvider = prov;
                        localSettings.ActiveProviderId = prov.Id;
                        Helper.SaveSettings(localSettings);
                    }
                    catch (Exception ex) { logger?.Log("Provider drop selection changed error", ex); }
                };

                // Starts disabled with Loading ..., which CanEnableModelDrop treats as no models.
                _modelDrop = new DropDown { Width = 186 };
                _modelDrop.DataStore = new[] { "Loading ..." };
                _modelDrop.Enabled = false;
                _modelDrop.Height = dropDownHeight;

                if (_providers != null && _providers.Any())
                    _ = PopulateModelDrop(_providers[_providerDrop.SelectedIndex]);

                // Each selection sets the view model's model, remembers it in lastActiveModel, and
                // saves it as ActiveModel.
                _modelDrop.SelectedIndexChanged += (_, __) =>
                {
                    try
                    {
                        var m = _modelDrop.SelectedValue as string;
                        _viewModel.SelectedModel = m;
                        lastActiveModel = m;
                        localSettings.ActiveModel = m;
                        Helper.SaveSettings(localSettings);
                    }
                    catch (Exception ex) { logger?.Log("Model drop selection changed error", ex); }
                };

                // Index 0 is Assistant and 1 is Agent. SetViewModel and this drop's handler both
                // rely on that order.
                _modeDrop = new DropDown();
                _modeDrop.DataStore = new[] { "Assistant", "Agent" };
                _modeDrop.SelectedIndex = (localSettings?.UseAgentMode ?? false) ? 1 : 0;
                _modeDrop.Height = dropDownHeight;
                _modeDrop.SelectedIndexChanged += (_, __) =>
                {
                    try
                    {
                        var agentMode = _modeDrop.SelectedIndex == 1;
                        localSettings.UseAgentMode = agentMode;
                        if (_viewModel != null)
                            _viewModel.SelectedMode = agentMode ? ChatViewModel.ChatMode.Agent : ChatViewModel.ChatMode.Assistant;
                        Helper.SaveSettings(localSettings);
                    }
                    catch (Exception ex) { logger?.Log("Mode drop selection changed error", ex); }
                };

                var controlsRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Items = { new StackLayoutItem(_providerDrop, expand: false), new StackLayoutItem(_modelDrop, expand: false), new StackLayoutItem(_modeDrop, expand: true)}
                };


                // RefreshHistoryUI replaces their text with the undo and redo counts.
                _undoBtn = new Button { Text = "↶", Height = buttonHeight };
                _redoBtn = new Button { Text = "↷", Height = buttonHeight };
                _publishBtn = new Button { Text = "Publish to library", Width = 163, Height = buttonHeight };
                var sendOnEnterChk = new CheckBox { Text = "Enter sends", Checked = (localSettings?.SendOnEnter ?? false) };
                sendOnEnterChk.CheckedChanged += (_, __) =>
                {
                    try
                    {
                        localSettings.SendOnEnter = sendOnEnterChk.Checked.GetValueOrDefault();
                        Helper.SaveSettings(localSettings);
                    }
                    catch (Exception ex) { logger?.Log("Enter-sends checkbox changed error", ex); }
                };
                // The empty expanding panel pushes the Enter sends box to the right edge.
                var actionsRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { _undoBtn, _redoBtn, _publishBtn, new StackLayoutItem(new Eto.Forms.Panel(), true), new StackLayoutItem(sendOnEnterChk,false) }
                };

                var layout = new DynamicLayout { Padding = new Padding(4), DefaultSpacing = new Size(4, 4) };
                layout.Add(_chatScroll, yscale: true);
                layout.Add(inputRow);
                layout.Add(controlsRow);
                layout.Add(actionsRow);

                return new TabPage { Text = "Chat", Content = layout };
            }
            catch (Exception ex) { logger?.Log("BuildChatPage error", ex); return new TabPage { Text = "Chat" }; }
        }

        /// <summary>
        /// Awaits the provider's model list, then uses Invoke to update the drop on the UI thread.
        /// Only a provider reporting IsUsable is queried. An unusable or null provider, a failed
        /// call, or an empty list all end in a disabled No models available entry and clear
        /// lastActiveModel. Otherwise the last active model is kept if present, else the first
        /// model is chosen. Example: models m1 and m2 with last m2 → index 1; with last m9 → m1.
        /// </summary>
        private async Task PopulateModelDrop(ILLMProvider prov)
        {
            List<string> availableModels = null;
            try
            {
                if (prov?.IsUsable ?? false)
                {
                    availableModels = await prov.GetAvailableModels();
                    if (availableModels != null && availableModels.Any() )
                    {
                        // try to keep last active model (case-insensitive), else use first
                        if (string.IsNullOrEmpty(lastActiveModel) || 
                            !availableModels.Any(m => m.Eq(lastActiveModel)) )
                        lastActiveModel = availableModels.First();
                    }
                    
                }
            }
            catch (Exception ex) 
            {
                availableModels = null;
                logger?.Log("Error fetching models", ex);
            }
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                if (_modelDrop == null) return;
                try
                {
                    if (availableModels != null && availableModels.Count > 0)
                    {
                        _modelDrop.DataStore = availableModels;
                        _modelDrop.Enabled = true;
                        // Index 0 is used when no last model is known. A miss from IndexOf also
                        // falls back to 0 and records that first model as the last active one.
                        int idx = 0;
                        if (!string.IsNullOrEmpty(lastActiveModel))
                        {
                            idx = availableModels.IndexOf(lastActiveModel);
                            if (idx < 0) 
                            { 
                                idx = 0; 
                                lastActiveModel = availableModels[idx]; 
                            }
                        }
                        _modelDrop.SelectedIndex = idx;
                    }                    
                    else
                    {
                        _modelDrop.DataStore = new[] { "No models available" };
                        _modelDrop.Enabled = false;
                        lastActiveModel = null;
                    }
                    // Model availability may have changed, so the enabled state of the drops is
                    // recomputed.
                    RefreshSendButtonUI();
                }
                catch (Exception ex) { logger?.Log("Populate model drop update on UI thread error", ex); }
            });
        }

        /// <summary>
        /// Builds one scrolling form: API key boxes for the cloud providers, max-token steppers
        /// where a provider has them, an optional Use shared settings box, Google Vertex and Azure
        /// OpenAI groups shaped by permittedEnterprisePlatformInfo, and other preferences. Within
        /// this page only the Save button persists anything. It rebuilds the provider entries from
        /// the controls, saves, and reloads the providers. If building fails, an empty Settings tab
        /// is returned.
        /// </summary>
        private TabPage BuildSettingsPage(Settings localSettings)
        {
            try
            {
                var layout = new DynamicLayout { Padding = 10, Spacing = new Size(4, 4) };

                int textBoxWidth = 240;  // width of your API-key entry boxes
                int numBoxWidth = 80;   // width of each “Max Tokens” stepper

                // ── OpenAI ──
                var openAIProviderSettings = localSettings?.Providers?.FirstOrDefault(ps=>ps.ProviderId.Eq("openai"));
                var openAIKey = openAIProviderSettings?.ApiKey;
                var openAIApiKeyBox = new PasswordBox { Text = openAIKey, Width= textBoxWidth };

                // ── Anthropic ──
                var anthropicProviderSettings = localSettings?.Providers?.FirstOrDefault(ps=>ps.ProviderId.Eq("anthropic"));
                var anthropicKey = anthropicProviderSettings?.ApiKey;
                var anthropicApiKeyBox = new PasswordBox { Text = anthropicKey, Width= textBoxWidth };
                // Resolution order: the 4096 fallback, then providerDefaults anthropic MaxTokens,
                // then a saved ExtraSettings value. defaultAnthropicMaxTokens holds the value
                // before the saved override, so Save can tell whether the stepper differs from the
                // default. int.TryParse writes 0 to its out variable when parsing fails, so an
                // unparsable value becomes 0 rather than the earlier value.
                int anthropicMaxTokens = defaultMaxTokens;
                if (providerDefaults.ContainsKey("anthropic")
                  && providerDefaults["anthropic"].ContainsKey("MaxTokens"))
                    int.TryParse(providerDefaults["anthropic"]["MaxTokens"].ToString(), out anthropicMaxTokens);
                int defaultAnthropicMaxTokens = anthropicMaxTokens;

                var anthSp = localSettings.Providers
                             .FirstOrDefault(sp => sp.ProviderId.Eq("anthropic"));
                if (anthSp != null
                  && anthSp.ExtraSettings != null
                  && anthSp.ExtraSettings.Any()
                  && anthSp.ExtraSettings.ContainsKey("MaxTokens")
                  && !string.IsNullOrEmpty(anthSp.ExtraSettings["MaxTokens"]))
                {
                    int.TryParse(anthSp.ExtraSettings["MaxTokens"], out anthropicMaxTokens);
                }
                var anthropicMaxTokensBox = new NumericStepper
                {
                    MinValue = 256,
                    MaxValue = 200000,
                    Increment = 256,
                    Value = anthropicMaxTokens,
                    Width = numBoxWidth
                };

                // ── DeepSeek ──
                var deepseekProviderSettings = localSettings?.Providers?.FirstOrDefault(ps => ps.ProviderId.Eq("deepseek"));
                var deepseekKey = deepseekProviderSettings?.ApiKey;
                var deepseekApiKeyBox = new PasswordBox { Text = deepseekKey, Width = textBoxWidth };

                // ── Google AI Studio ──
                var googleStudioProviderSettings = localSettings?.Providers?.FirstOrDefault(ps=>ps.ProviderId.Eq("google_studio"));
                var googleStudioKey = googleStudioProviderSettings?.ApiKey;
                var googleStudioApiKeyBox = new PasswordBox { Text = googleStudioKey, Width= textBoxWidth };
                int defaultGoogleStudioMaxTokens = defaultMaxTokens;
                if (providerDefaults.ContainsKey("google_studio")
                  && providerDefaults["google_studio"].ContainsKey("MaxTokens"))
                    int.TryParse(providerDefaults["google_studio"]["MaxTokens"].ToString(), out defaultGoogleStudioMaxTokens);

                // Same resolution as for Anthropic: a saved ExtraSettings MaxTokens overrides the
                // providerDefaults value, which overrides 4096.
                int googleStudioMaxTokens = defaultGoogleStudioMaxTokens;
                if (googleStudioProviderSettings != null
                  && googleStudioProviderSettings.ExtraSettings != null
                  && googleStudioProviderSettings.ExtraSettings.Any()
                  && googleStudioProviderSettings.ExtraSettings.ContainsKey("MaxTokens")
                  && !string.IsNullOrEmpty(googleStudioProviderSettings.ExtraSettings["MaxTokens"]))
                    int.TryParse(googleStudioProviderSettings.ExtraSettings["MaxTokens"], out googleStudioMaxTokens);

                var googleStudioMaxTokensBox = new NumericStepper
                {
                    MinValue = 64,
                    MaxValue = 8192,
                    Increment = 128,
                    Value = googleStudioMaxTokens,
                    Width = numBoxWidth
                };

                var xAIProviderSettings = localSettings?.Providers?.FirstOrDefault(ps => ps.ProviderId.Eq("xai"));
                var xaiKey = xAIProviderSettings?.ApiKey;
                var xAIApiKeyBox = new PasswordBox { Text = xaiKey, Width = textBoxWidth };

                // Cloud Providers
                var providerRowsLayout = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(4, 4) };

                providerRowsLayout.AddRow(new Label { Text = "OpenAI API Key:" }, openAIApiKeyBox);
                providerRowsLayout.AddRow(new Label { Text = "Anthropic API Key:" }, anthropicApiKeyBox);
                providerRowsLayout.AddRow(new Label { Text = "Anthropic Max Tokens:" },
                                          new StackLayout { 
                                              Orientation = Orientation.Horizontal, 
                                              Items =
                                              {
                                                  new StackLayoutItem(anthropicMaxTokensBox, expand: false) 
                                              }
                                          });
                providerRowsLayout.AddRow(new Label { Text = "Deepseek API Key:" }, deepseekApiKeyBox);
                providerRowsLayout.AddRow(new Label { Text = "Google AI Studio API Key:" }, googleStudioApiKeyBox);
                providerRowsLayout.AddRow(new Label { Text = "Google AI Studio Max Tokens:" },
                                          new StackLayout
                                          {
                                              Orientation = Orientation.Horizontal,
                                              Items =
                                              {
                                                  new StackLayoutItem(googleStudioMaxTokensBox, expand: false)
                                              }
                                          });
                providerRowsLayout.AddRow(new Label { Text = "xAI API Key:" }, xAIApiKeyBox);

                layout.Add(providerRowsLayout);
                // The Use shared settings box exists only when the host passed at least one shared
                // entry. Later code checks useSharedSettingsChk for null before using it.
                bool hasSharedSettings = sharedProviderSettings != null && sharedProviderSettings.Any();
                CheckBox useSharedSettingsChk = null;
                if (hasSharedSettings)
                {
                    var sharedSettingsRow = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(4, 4) };
                    useSharedSettingsChk = new CheckBox
                    {
                        Checked = localSettings?.UseSharedSettings ?? true
                    };
                    // Only changes the in-memory setting, which is persisted by Save. The Azure
                    // editor adds a second handler that reloads its fields from the newly chosen
                    // source.
                    useSharedSettingsChk.CheckedChanged += (_, __) =>
                    {
                        localSettings.UseSharedSettings = useSharedSettingsChk.Checked.GetValueOrDefault();
                    };
                    sharedSettingsRow.AddRow(new Label { Text = "Use shared settings" }, useSharedSettingsChk);
                    layout.Add(sharedSettingsRow);
                }
                TextBox vertexCredentialsPathTextBox = null;
                TextBox vertexProjectIdTextBox = null;
                TextBox vertexLocationTextBox = null;
                TextBox vertexEndpointIdTextBox = null;
                CheckBox useOpenAICompatChk = null;
                NumericStepper googleVertexMaxTokensBox = null;
                int defaultGoogleVertexMaxTokens = defaultMaxTokens;
                ProviderSettings googleVertexProviderSettings = null;

                // The Vertex group appears only when permittedEnterprisePlatformInfo has a
                // google_vertex key. Its boxes are prefilled from the saved entry's ExtraSettings
                // (ProjectId, Location, EndpointId, CredentialsPath), and any missing key leaves
                // its box empty.
                if (permittedEnterprisePlatformInfo != null && permittedEnterprisePlatformInfo.ContainsKey("google_vertex"))
                {
                    string projectId = null;
                    string location = null;
                    string endpointId = null;
                    string credentialsPath = null;
                    googleVertexProviderSettings = localSettings?.Providers?
                        .FirstOrDefault(ps => ps.ProviderId.Eq("google_vertex"));
                    if (googleVertexProviderSettings != null
                      && googleVertexProviderSettings.ExtraSettings != null
                      && googleVertexProviderSettings.ExtraSettings.Any())
                    {
                        if (googleVertexProviderSettings.ExtraSettings.ContainsKey("ProjectId"))
                            projectId = googleVertexProviderSettings.ExtraSettings["ProjectId"];
                        if (googleVertexProviderSettings.ExtraSettings.ContainsKey("Location"))
                            location = googleVertexProviderSettings.ExtraSettings["Location"];
                        if (googleVertexProviderSettings.ExtraSettings.ContainsKey("EndpointId"))
                            endpointId = googleVertexProviderSettings.ExtraSettings["EndpointId"];
                        if (googleVertexProviderSettings.ExtraSettings.ContainsKey("CredentialsPath"))
                            credentialsPath = googleVertexProviderSettings.ExtraSettings["CredentialsPath"];
                    }

                    if (providerDefaults.ContainsKey("google_vertex")
                      && providerDefaults["google_vertex"].ContainsKey("MaxTokens"))
                        int.TryParse(providerDefaults["google_vertex"]["MaxTokens"].ToString(), out defaultGoogleVertexMaxTokens);

                    int googleVertexMaxTokens = defaultGoogleVertexMaxTokens;
                    var googleVertexSp = localSettings.Providers
                                         .FirstOrDefault(sp => sp.ProviderId.Eq("google_vertex"));
                    if (googleVertexSp != null
                      && googleVertexSp.ExtraSettings != null
                      && googleVertexSp.ExtraSettings.Any()
                      && googleVertexSp.ExtraSettings.ContainsKey("MaxTokens")
                      && !string.IsNullOrEmpty(googleVertexSp.ExtraSettings["MaxTokens"]))
                    {
                        int.TryParse(googleVertexSp.ExtraSettings["MaxTokens"], out googleVertexMaxTokens);
                    }

                    vertexProjectIdTextBox = new TextBox { Text = projectId };
                    vertexLocationTextBox = new TextBox { Text = location };
                    vertexEndpointIdTextBox = new TextBox { Text = endpointId };
                    // Starts ticked only when an endpoint id was saved. The endpoint box is
                    // enabled and normally coloured only while this box is ticked.
                    useOpenAICompatChk = new CheckBox
                    {
                        Text = "Use OpenAI-compatible endpoint",
                        Checked = !string.IsNullOrEmpty(endpointId)
                    };
                    // Calls the local function declared further down, which C# allows. It needs
                    // vertexEndpointIdTextBox and useOpenAICompatChk, and both are assigned above
                    // this call.
                    UpdateCompatToggleUI();
                    vertexEndpointIdTextBox.Enabled = useOpenAICompatChk.Checked.GetValueOrDefault();
                    useOpenAICompatChk.CheckedChanged += (_, __) => UpdateCompatToggleUI();
                    // Read-only, so the path can only come from the Browse dialog, which offers
                    // .json files.
                    vertexCredentialsPathTextBox = new TextBox { Text = credentialsPath, ReadOnly = true };
                    var vertexBrowseBtn = new Button { Text = "Browse..." };
                    vertexBrowseBtn.Click += (s, e) =>
                    {
                        var dlg = new OpenFileDialog();
                        dlg.Filters.Add(new FileFilter("JSON Files", "*.json"));
                        if (dlg.ShowDialog(this) == DialogResult.Ok)
                            vertexCredentialsPathTextBox.Text = dlg.FileName;
                    };
                    googleVertexMaxTokensBox = new NumericStepper
                    {
                        MinValue = 64,
                        MaxValue = 8192,
                        Increment = 128,
                        Value = googleVertexMaxTokens,
                        Width = numBoxWidth
                    };
                    var vertexRows = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(4, 4) };
                    vertexRows.AddRow(new Label { Text = "Project ID:" }, vertexProjectIdTextBox);
                    vertexRows.AddRow(new Label { Text = "Location:" }, vertexLocationTextBox);
                    vertexRows.AddRow(new Label { Text = "Credentials (JSON):" }, new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items = { new StackLayoutItem(vertexCredentialsPathTextBox, expand: true), vertexBrowseBtn }
                    });
                    vertexRows.AddRow(useOpenAICompatChk);
                    vertexRows.AddRow(new Label { Text = "Endpoint ID (optional):" }, vertexEndpointIdTextBox);
                    vertexRows.AddRow(new Label { Text = "Max Tokens:" },
                              new StackLayout
                              {
                                  Orientation = Orientation.Horizontal,
                                  Items =
                                  {
                                      new StackLayoutItem(googleVertexMaxTokensBox, expand: false)
                                  }
                              });
                    var vertexGroup = new GroupBox
                    {
                        Text = "Google Vertex AI",
                        Content = vertexRows
                    };
                    layout.Add(vertexGroup);

                    // When the box is unticked, disables the endpoint box and greys its text and
                    // background; the saved value stays visible.
                    void UpdateCompatToggleUI()
                    {
                        vertexEndpointIdTextBox.Enabled = useOpenAICompatChk.Checked.GetValueOrDefault();
                        vertexEndpointIdTextBox.TextColor = vertexEndpointIdTextBox.Enabled ? SystemColors.ControlText : Colors.Gray;
                        vertexEndpointIdTextBox.BackgroundColor = vertexEndpointIdTextBox.Enabled ? SystemColors.ControlBackground : new Color(0.95f, 0.95f, 0.95f, 1f);
                    }
                }


                // Add Azure OpenAI Settings
                TextBox azureOpenAIEndpointTextBox = null;
                TextBox azureOpenAIApiVersionTextBox = null;
                ListBox azureDeploymentsList = null;
                TextBox azureDeploymentNewText = null;
                Button azureDeploymentAddBtn = null;
                Button azureDeploymentRemoveBtn = null;
                NumericStepper azureOpenAIMaxTokensBox = null;
                PasswordBox azureOpenAIApiKeyBox = null;
                int defaultAzureOpenAIMaxTokens = defaultMaxTokens;
                ProviderSettings azureOpenAISettings = null;
                int azureOpenAIMaxTokens = defaultAzureOpenAIMaxTokens;
                bool isPermittedAzureOpenAI = permittedEnterprisePlatformInfo != null && permittedEnterprisePlatformInfo.ContainsKey("azure_openai");
                var endpoints = isPermittedAzureOpenAI ? permittedEnterprisePlatformInfo["azure_openai"]
                                            ?.Where(u => !string.IsNullOrWhiteSpace(u) &&
                                                   (u.StartsWith("http://") || u.StartsWith("https://")))
                                            ?.ToList() : null;
                bool permitted = isPermittedAzureOpenAI && endpoints != null && endpoints.Any();

                // Shared Azure settings apply only when all of these hold: shared entries exist,
                // the setting is on (null counts as on), Azure is permitted, and a shared
                // azure_openai entry exists. LoadAzureOpenAiSettings later reassigns this captured
                // local, and UpdateAzureOpenAIDeploymentsTabUI reads the updated value.
                bool usingSharedAzureOpenAISettings = hasSharedSettings && (localSettings?.UseSharedSettings ?? true) && isPermittedAzureOpenAI 
                                                        && sharedProviderSettings.Any(ps => ps.ProviderId.Eq("azure_openai"));
                if (isPermittedAzureOpenAI)
                {
                    // With a permitted http(s) URL and no shared Azure entry in use, the group
                    // only shows the first such URL as a read-only Relay URL. The key, version,
                    // deployment and max-token controls stay null in that case.
                    if (!usingSharedAzureOpenAISettings && permitted)
                    {
                        var endpoint = endpoints.First();

                        azureOpenAIEndpointTextBox = new TextBox { Text = endpoint, ReadOnly = true };

                        var relayRows = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(4, 4) };
                        relayRows.AddRow(new Label { Text = "Relay URL:" }, azureOpenAIEndpointTextBox);
                        var azureOpenAIGroup = new GroupBox
                        {
                            Text = "Azure OpenAI",
                            Content = relayRows
                        };
                        layout.Add(azureOpenAIGroup);
                    }
                    else
                    {
                        // A full editor. When shared Azure settings apply, its fields are filled
                        // from the shared entry and disabled; otherwise they are editable and
                        // filled from the local entry.
                        const string addInfoLabelDefaultText = "(Disabled until endpoint, API key and API version are provided)";
                        string azureOpenAIApiKey = null;
                        string endpoint = null;
                        string apiVersion = null;

                        azureOpenAIApiKeyBox = new PasswordBox { Width = textBoxWidth };
                        azureOpenAIEndpointTextBox = new TextBox();
                        azureOpenAIApiVersionTextBox = new TextBox();
                        azureDeploymentsList = new ListBox { Height = 60 };
                        azureDeploymentAddBtn = new Button { Text = "Add →" };
                        azureDeploymentRemoveBtn = new Button { Text = "Remove", Enabled = false };
                        azureDeploymentNewText = new TextBox();
                        var addInfoLabel = new Label
                        {
                            TextColor = Colors.Gray,
                            Wrap = WrapMode.Word,
                            TextAlignment = TextAlignment.Left, // stay left aligned
                            Width = 80,
                            Visible = true,
                            Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size - 1, FontStyle.Italic)
                        };

                        // Toggling the shared box makes the editor reload from the shared or the
                        // local entry.
                        if (useSharedSettingsChk != null)
                            useSharedSettingsChk.CheckedChanged += (_, __) => LoadAzureOpenAiSettings();
                        azureDeploymentsList.SelectedIndexChanged += (_, __) =>
                        {
                            azureDeploymentRemoveBtn.Enabled = azureDeploymentsList.SelectedIndex >= 0;
                        };
                        // Checks a deployment name before listing it. Surrounding spaces and
                        // double quotes are stripped, and empty input is ignored. A temporary
                        // azure_openai entry with the current endpoint, plus version and key when
                        // given, goes to ValidateProviderSettings together with the candidate. On
                        // success, the returned settings may correct the endpoint and version and
                        // supply the deployment to add. On failure, the returned message or a
                        // default text is shown. The button is disabled until the call ends.
                        azureDeploymentAddBtn.Click += async (_, __) =>
                        {
                            string candidate = (azureDeploymentNewText.Text ?? "").Trim().Trim('"');
                            if (string.IsNullOrEmpty(candidate)) return;
                            azureDeploymentAddBtn.Enabled = false;
                            try
                            {
                                var ps = new ProviderSettings
                                {
                                    ProviderId = "azure_openai",
                                    ExtraSettings = new Dictionary<string, string>
                                    {
                                        ["Endpoint"] = azureOpenAIEndpointTextBox.Text
                                    }
                                };
                                if (!string.IsNullOrEmpty(azureOpenAIApiVersionTextBox.Text?.Trim()))
                                    ps.ExtraSettings.Add("ApiVersion", azureOpenAIApiVersionTextBox.Text.Trim());
                                if (!string.IsNullOrEmpty(azureOpenAIApiKeyBox.Text?.Trim()))
                                    ps.ApiKey = azureOpenAIApiKeyBox.Text.Trim();

                                var result = await providerFactory.ValidateProviderSettings(ps, new[] { candidate });
                                if (result.Item1)
                                {
                                    var validatedPs = result.Item3;
                                    if (validatedPs != null)
                                    {
                                        if (!string.IsNullOrEmpty(validatedPs.ExtraSettings?["Endpoint"]))
                                            azureOpenAIEndpointTextBox.Text = validatedPs.ExtraSettings["Endpoint"];
                                        if (!string.IsNullOrEmpty(validatedPs.ExtraSettings?["ApiVersion"]))
                                            azureOpenAIApiVersionTextBox.Text = validatedPs.ExtraSettings["ApiVersion"];
                                        if (!string.IsNullOrEmpty(validatedPs.ExtraSettings?["Deployment"]))
                                        {
                                            // The list is rebuilt as a set of trimmed, lower-cased
                                            // names, so adding a name already present in another
                                            // case leaves one entry. The set is sorted
                                            // alphabetically, and the last entry of the sorted
                                            // list is selected. Example: beta plus Alpha → alpha,
                                            // beta, with beta selected.
                                            HashSet<string> newDeployments = azureDeploymentsList.DataStore?.Cast<string>()?.Where(s=> !string.IsNullOrWhiteSpace(s))?.Select(s=>s?.Trim()?.ToLowerInvariant())?.ToHashSet();
                                            if (newDeployments == null)
                                                newDeployments = new HashSet<string>();
                                            newDeployments.Add(validatedPs.ExtraSettings["Deployment"].Trim()?.ToLowerInvariant());
                                            azureDeploymentsList.DataStore = newDeployments.OrderBy(d=>d);
                                            azureDeploymentsList.SelectedIndex = newDeployments.Count - 1;
                                            azureDeploymentNewText.Text = "";
                                        }
                                    }
                                }
                                else
                                    MessageBox.Show(this, result.Item2 ?? "That deployment doesn’t look valid for this endpoint/API key/API version.");
                            }
                            catch (Exception ex)
                            {
                                logger?.Log("Error adding Azure OpenAI deployment", ex);
                                MessageBox.Show(this, $"Error adding Azure OpenAI deployment: {ex.Message}");
                            }
                            finally { azureDeploymentAddBtn.Enabled = true; }
                        };

                        // Removes the selected row and keeps the selection at the same position,
                        // or on the new last row. Example: removing index 2 of three rows selects
                        // index 1; removing the only row gives -1, so nothing is selected.
                        azureDeploymentRemoveBtn.Click += (_, __) =>
                        {
                            var idx = azureDeploymentsList.SelectedIndex;
                            if (idx < 0) return;
                            var list = azureDeploymentsList.DataStore.Cast<string>().ToList();
                            list.RemoveAt(idx);
                            azureDeploymentsList.DataStore = list;
                            azureDeploymentsList.SelectedIndex = Math.Min(idx, list.Count - 1);
                        };

                        // Guard for OnEndpointChanged: while it is true, text changes made by that
                        // method itself do not start another validation.
                        bool isUpdatingEndpoint = false;
                        azureOpenAIEndpointTextBox.TextChanged += (_, __) => OnEndpointChanged();
                        azureOpenAIApiVersionTextBox.TextChanged += (_, __) => UpdateAzureOpenAIDeploymentsTabUI();
                        azureOpenAIApiKeyBox.TextChanged += (_, __) => UpdateAzureOpenAIDeploymentsTabUI();
                        // Sets the starting enabled state. Edits to the version and key boxes
                        // re-evaluate it through the handlers above.
                        UpdateAzureOpenAIDeploymentsTabUI();

                        azureOpenAIMaxTokensBox = new NumericStepper
                        {
                            MinValue = 64,
                            MaxValue = 8192,
                            Increment = 128,
                            Width = numBoxWidth
                        };

                        var azureRows = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(4, 4) };
                        azureRows.AddRow(new Label { Text = "Endpoint:" }, azureOpenAIEndpointTextBox);
                        azureRows.AddRow(new Label { Text = "API Key:" }, azureOpenAIApiKeyBox);
                        azureRows.AddRow(new Label { Text = "API Version:" }, azureOpenAIApiVersionTextBox);

                        var deploymentActions = new StackLayout
                        {
                            Orientation = Orientation.Vertical,
                            HorizontalContentAlignment = HorizontalAlignment.Right,
                            Spacing = 4
                        };
                        var addBtnRow = new DynamicLayout { Padding = new Padding(0), DefaultSpacing = new Size(0, 0) };
                        addBtnRow.AddRow(null, azureDeploymentAddBtn);
                        var newDeploymentRow = new DynamicLayout { Padding = new Padding(0), DefaultSpacing = new Size(0, 0) };
                        newDeploymentRow.AddRow(azureDeploymentNewText);
                        deploymentActions.Items.Add(newDeploymentRow);
                        deploymentActions.Items.Add(addBtnRow);
                        deploymentActions.Items.Add(addInfoLabel);

                        var deploymentsScroll = new Scrollable
                        {
                            Content = azureDeploymentsList,
                            ExpandContentWidth = true,   // make inner content fill width
                            ExpandContentHeight = true,
                            Border = BorderType.None,
                            Padding = new Eto.Drawing.Padding(0)
                        };

                        var removeColumn = new StackLayout { Orientation = Orientation.Vertical, Spacing = 0 };
                        removeColumn.Items.Add(new StackLayoutItem(new Eto.Forms.Panel(), true));
                        removeColumn.Items.Add(new StackLayoutItem(azureDeploymentRemoveBtn, false));
                        removeColumn.Items.Add(new StackLayoutItem(new Eto.Forms.Panel(), true));

                        var deploymentsTable = new TableLayout { Spacing = new Size(2, 0) };
                        deploymentsTable.Rows.Add(new TableRow(
                            new TableCell(deploymentActions, true),
                            new TableCell(deploymentsScroll, true),
                            new TableCell(removeColumn, false))
                        { ScaleHeight = true });

                        azureRows.AddRow(new Label { Text = "Deployments:", VerticalAlignment = VerticalAlignment.Top }, deploymentsTable);
                        azureRows.AddRow(new Label { Text = "Max Tokens:" },
                                        new StackLayout 
                                        { 
                                            Orientation = Orientation.Horizontal, 
                                            Items = 
                                            { 
                                                new StackLayoutItem(azureOpenAIMaxTokensBox, expand: false)
                                            }
                                        });
                        var azureOpenAIGroup = new GroupBox
                        {
                            Text = "Azure OpenAI",
                            Content = azureRows
                        };
                        layout.Add(azureOpenAIGroup);
                        // Fills the editor from the chosen shared or local entry, now that every
                        // control it touches exists.
                        LoadAzureOpenAiSettings();

                        // Runs on each endpoint edit and sends only the trimmed endpoint, with no
                        // deployments, for checking. A successful reply may supply an endpoint, an
                        // API version and a deployment name, and these are copied into their
                        // boxes. While the guard is set, the method's own writes to the endpoint
                        // box return at the guard. The finally block clears the guard, and the
                        // deployment controls are re-evaluated afterwards. Exceptions are caught
                        // here because nothing awaits this async void method.
                        async void OnEndpointChanged()
                        {
                            if (isUpdatingEndpoint)
                                return;
                            try
                            {
                                var ps = new ProviderSettings
                                {
                                    ProviderId = "azure_openai",
                                    ExtraSettings = new Dictionary<string, string>
                                    {
                                        ["Endpoint"] = azureOpenAIEndpointTextBox.Text.Trim()
                                    }
                                };
                                var endpointResult = await providerFactory.ValidateProviderSettings(ps, null);
                                // A result for text the user has since changed is dropped.
                                isUpdatingEndpoint = azureOpenAIEndpointTextBox.Text.Trim() == ps.ExtraSettings["Endpoint"];
                                if (isUpdatingEndpoint && endpointResult.Item1 && endpointResult.Item3 != null && endpointResult.Item3.ExtraSettings != null && endpointResult.Item3.ExtraSettings.Any())
                                {
                                    var validatedPs = endpointResult.Item3;
                                    if ( validatedPs.ExtraSettings.ContainsKey("Endpoint") && 
                                        !string.IsNullOrEmpty(validatedPs.ExtraSettings["Endpoint"]))
                                        azureOpenAIEndpointTextBox.Text = validatedPs.ExtraSettings["Endpoint"];
                                    if (validatedPs.ExtraSettings.ContainsKey("ApiVersion") &&
                                        !string.IsNullOrEmpty(validatedPs.ExtraSettings["ApiVersion"]))
                                            azureOpenAIApiVersionTextBox.Text = validatedPs.ExtraSettings["ApiVersion"];
                                    if (validatedPs.ExtraSettings.ContainsKey("Deployment") &&
                                        !string.IsNullOrEmpty(validatedPs.ExtraSettings["Deployment"]))
                                        azureDeploymentNewText.Text = validatedPs.ExtraSettings["Deployment"];
                                }
                            }
                            catch (Exception ex) { logger?.Log("Error validating Azure OpenAI endpoint", ex); }
                            finally { isUpdatingEndpoint = false; }
                            UpdateAzureOpenAIDeploymentsTabUI();
                        }
                        // Deployment editing needs endpoint, key and version all non-blank, and is
                        // off whenever shared Azure settings apply. The grey hint label shows
                        // exactly when editing is off. Remove additionally needs a selected row.
                        void UpdateAzureOpenAIDeploymentsTabUI()
                        {
                            try
                            {
                                var enabled = !usingSharedAzureOpenAISettings &&
                                                 !string.IsNullOrWhiteSpace(azureOpenAIEndpointTextBox.Text) &&
                                                 !string.IsNullOrWhiteSpace(azureOpenAIApiKeyBox.Text) &&
                                                 !string.IsNullOrWhiteSpace(azureOpenAIApiVersionTextBox.Text);
                                azureDeploymentsList.Enabled = enabled;
                                azureDeploymentNewText.Enabled = enabled;
                                azureDeploymentAddBtn.Enabled = enabled;
                                azureDeploymentRemoveBtn.Enabled = enabled && azureDeploymentsList.SelectedIndex >= 0;
                                addInfoLabel.Visible = !enabled;
                            }
                            catch (Exception ex) { logger?.Log("Error updating Azure OpenAI deployment controls", ex); }
                        }
                        // Syncs UseSharedSettings with the checkbox, treating a missing checkbox
                        // as off, and recomputes whether shared Azure settings apply. It then
                        // loads the key, endpoint, version, deployments and max tokens from the
                        // chosen entry into the controls. endpoint and apiVersion are outer locals
                        // that keep their values between calls. An entry without ExtraSettings
                        // therefore clears them explicitly, so values from a previous load do not
                        // carry over.
                        void LoadAzureOpenAiSettings()
                        {
                            var deployments = new List<string>();

                            localSettings.UseSharedSettings = useSharedSettingsChk?.Checked ?? false;
                            usingSharedAzureOpenAISettings = isPermittedAzureOpenAI && hasSharedSettings
                                && (localSettings?.UseSharedSettings ?? true) && sharedProviderSettings.Any(ps => ps.ProviderId.Eq("azure_openai"));
                            azureOpenAISettings = usingSharedAzureOpenAISettings? 
                                                        sharedProviderSettings.FirstOrDefault(ps => ps.ProviderId.Eq("azure_openai"))
                                                        : localSettings?.Providers?.FirstOrDefault(ps => ps.ProviderId.Eq("azure_openai"));
                            azureOpenAIApiKey = azureOpenAISettings?.ApiKey;
                            if (azureOpenAISettings != null
                                  && azureOpenAISettings.ExtraSettings != null
                                  && azureOpenAISettings.ExtraSettings.Any())
                            {
                                if (azureOpenAISettings.ExtraSettings.ContainsKey("Endpoint"))
                                    endpoint = azureOpenAISettings.ExtraSettings["Endpoint"];
                                if (azureOpenAISettings.ExtraSettings.ContainsKey("ApiVersion"))
                                    apiVersion = azureOpenAISettings.ExtraSettings["ApiVersion"];
                                // Reads deployments in the numeric order of their Deployment_NN
                                // keys. Suffixes that are not integers are dropped, and each
                                // number is formatted back to two digits for the lookup, matching
                                // how Save writes the keys. Example: keys Deployment_02,
                                // Deployment_01 and Deployment_x give the value of 01, then the
                                // value of 02.
                                foreach (var deploymentNumber in azureOpenAISettings.ExtraSettings
                            .Where(kv => kv.Key.StartsWith("Deployment_", StringComparison.OrdinalIgnoreCase))
                            .Select(kv =>
                            {
                                var suffix = kv.Key.Substring("Deployment_".Length);
                                return int.TryParse(suffix, out var v) ? v : int.MaxValue; // fallback → huge so it sinks to the end
                            })
                            .Where(n => n != int.MaxValue)
                            .OrderBy(n => n)
                            .ToList())
                                {
                                    var key = $"Deployment_{deploymentNumber:00}";
                                    if (azureOpenAISettings.ExtraSettings.TryGetValue(key, out var value) &&
                                        !string.IsNullOrWhiteSpace(value))
                                    {
                                        deployments.Add(value.Trim());
                                    }
                                }
                            }
                            else
                            {
                                endpoint = apiVersion = null;
                                deployments.Clear();
                            }
                            // Same max-token resolution as the other providers. It reruns on every
                            // load, so switching between shared and local resets the stepper to
                            // that source's value.
                            if (providerDefaults.ContainsKey("azure_openai")
                              && providerDefaults["azure_openai"].ContainsKey("MaxTokens"))
                                int.TryParse(providerDefaults["azure_openai"]["MaxTokens"].ToString(), out defaultAzureOpenAIMaxTokens);
                            azureOpenAIMaxTokens = defaultAzureOpenAIMaxTokens;
                            if (azureOpenAISettings != null
                              && azureOpenAISettings.ExtraSettings != null
                              && azureOpenAISettings.ExtraSettings.Any()
                              && azureOpenAISettings.ExtraSettings.ContainsKey("MaxTokens")
                              && !string.IsNullOrEmpty(azureOpenAISettings.ExtraSettings["MaxTokens"]))
                                int.TryParse(azureOpenAISettings.ExtraSettings["MaxTokens"], out azureOpenAIMaxTokens);
                            azureOpenAIApiKeyBox.Text = azureOpenAIApiKey;
                            azureOpenAIApiKeyBox.Enabled = !usingSharedAzureOpenAISettings;
                            azureOpenAIEndpointTextBox.Text = endpoint;
                            azureOpenAIEndpointTextBox.Enabled = !usingSharedAzureOpenAISettings;
                            azureOpenAIApiVersionTextBox.Text = apiVersion;
                            azureOpenAIApiVersionTextBox.Enabled = !usingSharedAzureOpenAISettings;

                            azureDeploymentsList.Enabled = !usingSharedAzureOpenAISettings;
                            azureDeploymentsList.DataStore = deployments;

                            // Shared entries cannot be edited here, so the new-name box and the
                            // add and remove buttons are hidden, not just disabled.
                            azureDeploymentNewText.Visible = !usingSharedAzureOpenAISettings;
                            azureDeploymentAddBtn.Visible = !usingSharedAzureOpenAISettings;
                            azureDeploymentRemoveBtn.Visible = !usingSharedAzureOpenAISettings;

                            azureOpenAIMaxTokensBox.Value = azureOpenAIMaxTokens;
                            azureOpenAIMaxTokensBox.Enabled = !usingSharedAzureOpenAISettings;
                            addInfoLabel.Text = usingSharedAzureOpenAISettings ? "" : addInfoLabelDefaultText;
                        }
                    }
                }
                else
                {
                    // Without Azure permission, offers a button that opens the default mail client
                    // with a prefilled request containing this domain ID. The subject and body are
                    // URI-escaped for the mailto URL. A failure to start the mail client is logged
                    // and shown to the user.
                    var requestRow = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(4, 4) };
                    var requestLabel = new Label
                    {
                        Text = "Request remote enablement for your company:",
                        Wrap = WrapMode.Word,
                        TextAlignment = TextAlignment.Left,
                        Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size - 1, FontStyle.Italic)
                    };
                    var requestBtn = new Button { Text = "Request Azure OpenAI", Height = buttonHeight, Width = 160 };
                    requestBtn.Click += (sender, e) =>
                    {
                        try
                        {
                            string recipient = "enablement@plugin-support.example";
                            string subject = Uri.EscapeDataString("Request to enable Azure OpenAI");
                            string body = Uri.EscapeDataString("Hi,\r\n\r\nCould you please enable Azure OpenAI for domain ID:\r\n" + domainId + "\r\n\r\nRegards\r\n\r\n");
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:" + recipient + "?subject=" + subject + "&body=" + body) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            logger?.Log("Error opening mailto link", ex);
                            MessageBox.Show(this, "Error opening mailto link: " + ex.Message);
                        }
                    };
                    requestRow.AddRow(requestLabel, null, requestBtn);
                    layout.Add(new GroupBox { Text = "Azure OpenAI", Content = requestRow });
                }

                // These preferences are read back only by the Save handler.
                var logDirBox = new TextBox { Text = localSettings.LogDirectory, Width = textBoxWidth };
                var trackChk = new CheckBox { Text = "Allow anonymous tracking", Checked = localSettings.TrackingConsent };
                // Allows 1 to 32 iterations; a stored value below 1 is shown as 1.
                var agentMaxIterationsStepper = new NumericStepper
                {
                    MinValue = 1,
                    MaxValue = 32,
                    Increment = 1,
                    Width = numBoxWidth,
                    Value = Math.Max(1, localSettings.AgentMaxIterations)
                };

                var prefsLayout = new DynamicLayout
                {
                    Padding = new Padding(10),
                    DefaultSpacing = new Size(4, 4)
                };
                prefsLayout.AddRow(new Label{Text="Log Directory:"}, logDirBox);
                prefsLayout.AddRow(new Label{Text="Agent Max Iterations:"},
                                   new StackLayout{
                                       Orientation = Orientation.Horizontal,
                                       Items = { new StackLayoutItem(agentMaxIterationsStepper, expand: false) }
                                   });
                prefsLayout.AddRow(trackChk);
                layout.Add(new GroupBox { Text = "Other settings", Content = prefsLayout });

                var saveBtn = new Button { Text = "Save Settings", Width = 100, Height = buttonHeight }; 
                var buttonsRow = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(4, 4) };
                buttonsRow.AddRow(null,saveBtn );
                // Copies the preference controls into localSettings and rebuilds each cloud
                // provider entry from its key box. The enterprise entries are considered only when
                // shared settings are not in use. It then restores BaseUrl, checks the active
                // provider, saves, switches to the Chat tab and reloads the providers so the drops
                // reflect the new keys.
                saveBtn.Click += async (_, __) =>
                {
                    try
                    {    
                        localSettings.TrackingConsent = trackChk.Checked.GetValueOrDefault();
                        // persist log directory
                        localSettings.LogDirectory = logDirBox.Text;
                        localSettings.AgentMaxIterations = Math.Max(1, (int)agentMaxIterationsStepper.Value);

                        // BaseUrl has no control on the form, so each rebuilt entry takes it from
                        // the entry it replaces (see below the rebuild).
                        var entriesBefore = localSettings.Providers?.ToList();

                        // ── OpenAI ──
                        var existingOpenAi = localSettings.Providers?.FirstOrDefault(sp => sp.ProviderId.Eq("openai"));
                        // Each provider entry is removed, then re-added only when its key box is
                        // not empty, so clearing a key deletes the whole entry. Re-added entries
                        // are appended in this fixed order rather than kept in their old
                        // positions.
                        if (existingOpenAi != null) localSettings.Providers?.Remove(existingOpenAi);
                        if (!string.IsNullOrEmpty(openAIApiKeyBox.Text))
                        {
                            openAIProviderSettings = new ProviderSettings { ProviderId = "openai" };
                            localSettings.Providers.Add(openAIProviderSettings);
                            openAIProviderSettings.ApiKey = openAIApiKeyBox.Text;
                        }

                        // ── Anthropic ──
                        var existingAnth = localSettings.Providers?.FirstOrDefault(sp => sp.ProviderId.Eq("anthropic"));
                        if (existingAnth != null)
                            localSettings.Providers.Remove(existingAnth);

                        if (!string.IsNullOrEmpty(anthropicApiKeyBox.Text))
                        { 
                            anthropicProviderSettings = new ProviderSettings { ProviderId = "anthropic" };
                            int anthMaxToks = (int)anthropicMaxTokensBox.Value;
                            // MaxTokens is stored only when it differs from the default worked out
                            // when the page was built. Example: default 4096 and stepper 4096 → no
                            // ExtraSettings; stepper 8192 → MaxTokens 8192.
                            if (anthMaxToks != defaultAnthropicMaxTokens)
                                anthropicProviderSettings.ExtraSettings = new Dictionary<string, string> { ["MaxTokens"] = anthMaxToks.ToString() };
                            localSettings.Providers.Add(anthropicProviderSettings);
                            anthropicProviderSettings.ApiKey = anthropicApiKeyBox.Text;
                        }

                        // ── DeepSeek ──
                        var existingDeepSeek = localSettings.Providers?.FirstOrDefault(sp => sp.ProviderId.Eq("deepseek"));
                        if (existingDeepSeek != null) localSettings.Providers.Remove(existingDeepSeek);
                        if (!string.IsNullOrEmpty(deepseekApiKeyBox.Text))
                        {
                            deepseekProviderSettings = new ProviderSettings { ProviderId = "deepseek" };
                            localSettings.Providers.Add(deepseekProviderSettings);
                            deepseekProviderSettings.ApiKey = deepseekApiKeyBox.Text;
                        }

                        // ── Google AI Studio ──
                        var existingGoogleStudio = localSettings.Providers?.FirstOrDefault(sp => sp.ProviderId.Eq("google_studio"));
                        if (existingGoogleStudio != null) localSettings.Providers.Remove(existingGoogleStudio);
                        if (!string.IsNullOrEmpty(googleStudioApiKeyBox.Text))
                        {
                            googleStudioProviderSettings = new ProviderSettings { ProviderId = "google_studio" };
                            localSettings.Providers.Add(googleStudioProviderSettings);
                            googleStudioProviderSettings.ApiKey = googleStudioApiKeyBox.Text;
                            int gToks = (int)googleStudioMaxTokensBox.Value;
                            if (gToks != defaultGoogleStudioMaxTokens)
                                googleStudioProviderSettings.ExtraSettings = new Dictionary<string, string> { ["MaxTokens"] = gToks.ToString() };
                        }

                        // XAI
                        var existingXAi = localSettings.Providers?.FirstOrDefault(sp => sp.ProviderId.Eq("xai"));
                        if (existingXAi != null) localSettings.Providers.Remove(existingXAi);
                        if (!string.IsNullOrEmpty(xAIApiKeyBox.Text))
                        {
                            xAIProviderSettings = new ProviderSettings { ProviderId = "xai" };
                            localSettings.Providers.Add(xAIProviderSettings);
                            xAIProviderSettings.ApiKey = xAIApiKeyBox.Text;
                        }

                        // Vertex and Azure are rewritten only when shared settings are not in use:
                        // there are none, or they are off (a null value counts as on).
                        if (!(hasSharedSettings && (localSettings.UseSharedSettings ?? true)) && permittedEnterprisePlatformInfo != null
                            && permittedEnterprisePlatformInfo.ContainsKey("google_vertex"))
                        {
                            if (permittedEnterprisePlatformInfo["google_vertex"] == null ||
                                permittedEnterprisePlatformInfo["google_vertex"].Any() != true)
                            {
                                // remove any existing vertex settings
                                var existingVertex = localSettings.Providers
                                    .FirstOrDefault(sp => sp.ProviderId.Eq("google_vertex"));
                                if (existingVertex != null) localSettings.Providers.Remove(existingVertex);
                                if (permittedEnterprisePlatformInfo != null
                                    && permittedEnterprisePlatformInfo.ContainsKey("google_vertex")
                                    && !string.IsNullOrEmpty(vertexCredentialsPathTextBox.Text)
                                    )
                                {
                                    var projId = vertexProjectIdTextBox.Text;
                                    var locId = vertexLocationTextBox.Text;
                                    var modId = vertexEndpointIdTextBox.Text;
                                    var credsPath = vertexCredentialsPathTextBox.Text;

                                    // A Vertex entry is written only when project, location and
                                    // credentials path are all set. The path is also stored as
                                    // ApiKey, and EndpointId is stored only while the
                                    // compatible-endpoint box is ticked.
                                    if (!string.IsNullOrEmpty(projId)
                                      && !string.IsNullOrEmpty(locId)
                                      && !string.IsNullOrEmpty(credsPath))
                                    {
                                        googleVertexProviderSettings = new ProviderSettings
                                        {
                                            ProviderId = "google_vertex",
                                        };
                                        localSettings.Providers.Add(googleVertexProviderSettings);
                                        googleVertexProviderSettings.ExtraSettings = new Dictionary<string, string>
                                        {
                                            ["ProjectId"] = projId,
                                            ["Location"] = locId,
                                            ["CredentialsPath"] = credsPath,
                                        };
                                        if(useOpenAICompatChk.Checked.GetValueOrDefault() && !string.IsNullOrEmpty(modId))
                                            googleVertexProviderSettings.ExtraSettings["EndpointId"] = modId;

                                        googleVertexProviderSettings.ApiKey = credsPath;
                                        int gToks = (int)googleVertexMaxTokensBox.Value;
                                        if (gToks != defaultGoogleVertexMaxTokens)
                                            googleVertexProviderSettings.ExtraSettings.Add("MaxTokens", gToks.ToString());
                                    }
                                }
                            }
                        }
                        if (!(hasSharedSettings && (localSettings.UseSharedSettings ?? true)) && permittedEnterprisePlatformInfo != null
                            && permittedEnterprisePlatformInfo.ContainsKey("azure_openai"))
                        {
                            if (permittedEnterprisePlatformInfo["azure_openai"] == null ||
                                permittedEnterprisePlatformInfo["azure_openai"].Any() != true)
                            {
                                // remove any existing azure_openai settings
                                var existing = localSettings.Providers
                                    .FirstOrDefault(sp => sp.ProviderId.Eq("azure_openai"));
                                if (existing != null) localSettings.Providers.Remove(existing);
                                // Blank list rows are dropped before the deployments are saved.
                                var deployments = azureDeploymentsList.DataStore?.Cast<string>()?.Where(s => !string.IsNullOrWhiteSpace(s))?.ToList() ?? new List<string>();

                                // Needs endpoint, key, version and at least one deployment.
                                // Otherwise no Azure entry remains after the removal above.
                                if (!string.IsNullOrEmpty(azureOpenAIEndpointTextBox.Text) &&
                                    !string.IsNullOrEmpty(azureOpenAIApiKeyBox.Text) &&
                                    !string.IsNullOrEmpty(azureOpenAIApiVersionTextBox.Text) && 
                                    deployments != null && deployments.Any()
                                    )
                                {
                                    var azureOpenAIEndpointPath = azureOpenAIEndpointTextBox.Text?.Trim().Trim('"', '/') + "/";
                                    if (!azureOpenAIEndpointPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                        azureOpenAIEndpointPath = "https://" + azureOpenAIEndpointPath;
                                    azureOpenAIEndpointPath = azureOpenAIEndpointPath.TrimEnd('/') + "/";
                                    var azureOpenAIApiVersionToUse = azureOpenAIApiVersionTextBox.Text;
                                    if (!string.IsNullOrEmpty(azureOpenAIEndpointPath) 
                                          && !string.IsNullOrEmpty(azureOpenAIApiVersionToUse))
                                    {
                                        azureOpenAISettings = new ProviderSettings
                                        {
                                            ProviderId = "azure_openai",
                                        };
                                        localSettings.Providers.Add(azureOpenAISettings);
                                        azureOpenAISettings.ExtraSettings = new Dictionary<string, string>
                                        {
                                            ["Endpoint"] = azureOpenAIEndpointPath,
                                            ["ApiVersion"] = azureOpenAIApiVersionToUse,
                                        };
                                        // Keys are written as Deployment_01 up to Deployment_99,
                                        // the two-digit form LoadAzureOpenAiSettings looks up. A
                                        // list longer than 99 keeps only its first 99 names.
                                        const int maxCount = 99; // optional cap

                                        for (int i = 0; i < Math.Min(deployments.Count, maxCount); i++)
                                        {
                                            var key = $"Deployment_{(i + 1):00}";
                                            azureOpenAISettings.ExtraSettings[key] = deployments[i];
                                        }
                                        azureOpenAISettings.ApiKey = azureOpenAIApiKeyBox.Text;
                                        int aToks = (int)azureOpenAIMaxTokensBox.Value;
                                        if (aToks != defaultAzureOpenAIMaxTokens)
                                            azureOpenAISettings.ExtraSettings.Add("MaxTokens", aToks.ToString());                                        
                                    }
                                }
                            }
                        }
                        // Example: a saved openai entry holding BaseUrl is replaced by a new entry
                        // with no ExtraSettings. This loop creates the dictionary and copies
                        // BaseUrl into it. Providers that had no earlier entry with that id get
                        // nothing.
                        foreach (var sp in localSettings.Providers)
                            if (entriesBefore?.FirstOrDefault(e => e.ProviderId.Eq(sp.ProviderId))?.ExtraSettings?.TryGetValue("BaseUrl", out var baseUrl) == true)
                                (sp.ExtraSettings ??= new Dictionary<string, string>())["BaseUrl"] = baseUrl;
                        // Validate active provider / model pair to avoid arguement exceptions when models/providers are removed
                        if (localSettings.ActiveProviderId == null || 
                            !CompileLocalAndSharedProviderSettings(localSettings).Any(sp => sp.ProviderId.Eq(localSettings.ActiveProviderId)))
                        {
                            // Falls back to the first local provider, or null when there is none,
                            // and clears the saved model. Otherwise the model last shown in the
                            // drop is saved.
                            localSettings.ActiveProviderId = localSettings.Providers?.FirstOrDefault()?.ProviderId;
                            localSettings.ActiveModel = null;
                        }
                        else
                            localSettings.ActiveModel = lastActiveModel;
                        // persist & refresh
                        Helper.SaveSettings(localSettings);
                        // The view model gets the new iteration limit at once. Provider and model
                        // changes reach it through RefreshProviderLists.
                        _viewModel.AgentMaxIterations = Math.Max(1, localSettings.AgentMaxIterations);
                        _tabs.SelectedPage = _chatPage;
                        await RefreshProviderLists(localSettings, providerFactory);
                    }
                    catch (Exception ex) { logger?.Log("Save button error", ex); }
                };

                // The form scrolls vertically, while the Save row stays fixed below it.
                var container = new DynamicLayout();
                container.Add(new Scrollable { Content = layout, ExpandContentWidth = true, ExpandContentHeight = false }, yscale: true);
                container.Add(buttonsRow);
                return new TabPage { Text = "Settings", Content = container };
            }
            catch (Exception ex) { logger?.Log("BuildSettingsPage error", ex); return new TabPage { Text = "Settings" }; }
        }

        /// <summary>
        /// Shows read-only version and domain ID boxes, plus one clickable label per links entry
        /// that opens that entry's URL through the shell on mouse up.
        /// </summary>
        private TabPage BuildAboutPage(Settings settings)
        {
            try
            {
                var layout = new DynamicLayout { Padding = new Padding(10), DefaultSpacing = new Size(4, 4) };
                layout.AddRow(new Label { Text = "About", Font = new Font("Segoe UI", 10, FontStyle.Bold) });
                layout.AddRow(new Label { Text = "Version:" }, new TextBox { Text = this.pluginVersion, ReadOnly = true, Width = 160 });
                foreach (var kv in this.links)
                {
                    var lab = new Label { Text = "link ↗", TextColor = Colors.Blue, Font = defaultFont, Cursor = new Cursor(CursorType.Pointer) };
                    // kv is the foreach variable, which is scoped per iteration, so each label
                    // opens its own URL.
                    lab.MouseUp += (sender, e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(kv.Value) { UseShellExecute = true });
                    layout.AddRow(new Label { Text = kv.Key + ":" }, lab);
                }
                layout.Add(null);
                layout.AddRow(new Label { Text = "Domain ID:" }, new TextBox { Text = this.domainId, ReadOnly = true, Width = 160 });

                return new TabPage { Text = "About", Content = layout };
            }
            catch (Exception ex) { logger?.Log("BuildAboutPage error", ex); return new TabPage { Text = "About" }; }
        }

        /// <summary>
        /// Shows the stack sizes on the buttons, for example ↶ (3) and ↷ (0), and enables each
        /// button only when its count is above zero and nothing is processing. Publish needs a
        /// context that is not blank. Before SetViewModel this method returns early, leaving the
        /// buttons as built.
        /// </summary>
        private void RefreshHistoryUI()
        {
            if (_viewModel == null)
                return;
            try
            {
                int undo = _viewModel?.UndoCount ?? 0;
                int redo = _viewModel?.RedoCount ?? 0;

                _undoBtn.Text = $"↶ ({undo})";
                _redoBtn.Text = $"↷ ({redo})";
                bool isProcessing = _viewModel?.IsProcessing ?? false;
                _undoBtn.Enabled = !isProcessing && undo > 0;
                _redoBtn.Enabled = !isProcessing && redo > 0;
                _publishBtn.Enabled = !isProcessing && _viewModel != null && !_viewModel.IsBlankContext;
            }
            catch (Exception ex) { logger?.Log("RefreshHistoryUI error", ex); }
        }

              /// <summary>
              /// Shared entries join only when shared settings are on (null counts as on),
              /// permittedEnterprisePlatformInfo is not null, and the entry's ProviderId is a key
              /// of that dictionary. Permitted shared entries are appended after the remaining
              /// local ones. Example: local openai and azure_openai, shared azure_openai and other,
              /// permitted keys azure_openai → openai, then shared azure_openai.
              /// </summary>
              private List<ProviderSettings> CompileLocalAndSharedProviderSettings(Settings localSettings)
        {
            // Start with local providers (defensive copy)
            var compilation = localSettings?.Providers?.ToList() ?? new List<ProviderSettings>();

            // If shared settings are to be used, append shared providers (overriding locals with the same id)
            if ((localSettings?.UseSharedSettings ?? true) && sharedProviderSettings != null && permittedEnterprisePlatformInfo != null)
            {
                var permitted = sharedProviderSettings.Where(ps => permittedEnterprisePlatformInfo.ContainsKey(ps.ProviderId)).ToList();
                if (permitted != null && permitted.Any())
                {
                    // Remove local providers that would be overridden by shared ones
                    var toRemove = new List<ProviderSettings>();
                    foreach (var mps in permitted)
                    {
                        var existing = compilation.FirstOrDefault(p => p.ProviderId.Eq(mps.ProviderId));
                        if (existing != null)
                            toRemove.Add(existing);
                    }
                    if (toRemove.Any())
                        foreach (var r in toRemove) 
                            compilation.Remove(r);
                    compilation.AddRange(permitted);
                }
            }
            return compilation;
        }        
        /// <summary>
        /// Rebuilds the providers from the merged settings and rebinds both drops. The saved
        /// ActiveProviderId picks the drop entry by == on Id; when it is missing, index 0 is used.
        /// The model list is awaited before the model is read from the drop, so SelectedModel
        /// matches what PopulateModelDrop chose. With no providers, both drops are emptied and the
        /// view model's choices cleared. The finally block always unlocks the provider handler and
        /// refreshes the send controls.
        /// </summary>
        private async Task RefreshProviderLists(Settings localSettings, ILLMProviderFactory factory)
        {
            try
            {
                // Compile and fetch providers
                List<ProviderSettings> compilation = CompileLocalAndSharedProviderSettings(localSettings);
                _providers = await factory.GetAllProviders(compilation);

                bool hasProviders = _providers != null && _providers.Any();

                if (hasProviders)
                {
                    // Bind provider combo
                    _providerDrop.DataStore = _providers.Select(p => p.DisplayName).ToList();
                    // With a single provider the drop stays disabled, since there is nothing to
                    // choose.
                    _providerDrop.Enabled = _providers.Count > 1;

                    // Determine proposed provider index
                    _providerDrop.SelectedIndex = Math.Max(0, _providers.FindIndex(p => p.Id == localSettings.ActiveProviderId));

                    // Populate model combo for that provider
                    var prov = _providers[_providerDrop.SelectedIndex];
                    await PopulateModelDrop(prov);

                    // Starting selection for VM
                    _viewModel.CurrentProvider = _providers[_providerDrop.SelectedIndex];
                    _viewModel.SelectedModel = _modelDrop.SelectedValue as string;
                }
                else
                {
                    // Empty state
                    _providerDrop.DataStore = null;
                    _providerDrop.Enabled = false;

                    _modelDrop.DataStore = null;
                    _modelDrop.Enabled = false;

                    _viewModel.CurrentProvider = null;
                    _viewModel.SelectedModel = null;
                }
            }
            catch (Exception ex) { logger?.Log("RefreshProviderLists error", ex); }
            finally
            {
                alteredProviders = false;
                RefreshSendButtonUI();
            }
        }

        /// <summary>
        /// Key for one narration's expanded state: the run id and iteration joined by a bar.
        /// Example: r1 and 2 → r1|2; r1 and null → r1|; a null run id becomes the empty string.
        /// </summary>
        private static string BuildNarrationExpandKey(string runId, int? iteration)
            => (runId ?? string.Empty) + "|" + (iteration.HasValue ? iteration.Value.ToString() : string.Empty);
        /// <summary>
        /// Rebuilds the whole message view from a snapshot of ObservableMessages on every call,
        /// swaps it into the scroller, and scrolls to the bottom. Agent-run messages are grouped:
        /// each narration, meaning an assistant message with a run id and no payload, shows as a
        /// header with an arrow. The run's user, payload and system messages appear only under an
        /// expanded narration. Messages without a run id are rendered directly by role.
        /// </summary>
        private void RefreshChatMessages()
        {
            try
            {
                if (_chatScroll == null) return;

                var spacing = 6;
                var stackLayout = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = spacing,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch // ensure children fill full width
                };

                // Available width is the client width minus spacing on both sides and 20 pixels;
                // e.g. 480 → 480 − 12 − 20 = 448. User and system bubbles get 80% of that, 358.4.
                float totalWidth = _chatScroll.ClientSize.Width - 2 * spacing - 20;

                float userMsgWidth = totalWidth * 0.8f;

                // Helper: render a single message (chat or payload)
                Action<ChatMessage> AppendMessageView = message =>
                {
                    if (message == null) return;
                    switch (message.Role)
                    {
                        case ChatRole.User:
                            {
                                // The label gets the measured widest-line width and a free height
                                // of -1, so short messages produce narrow bubbles instead of
                                // full-width ones.
                                var measured = MeasureTextDimensions(message.ToString(), userMsgWidth, defaultFont);
                                var label = new Label
                                {
                                    Text = message.ToString(),
                                    Wrap = WrapMode.Word,
                                    Font = defaultFont,
                                    BackgroundColor = Colors.LightBlue,
                                    Size = new Eto.Drawing.Size((int)measured.MaxActualWidth, -1)
                                };

                                var contextMenu = new ContextMenu();
                                var copyItem = new ButtonMenuItem { Text = "Copy" };
                                copyItem.Click += (_, __) =>
                                {
                                    Clipboard.Instance.Text = label.Text;
                                };
                                contextMenu.Items.Add(copyItem);

                                label.MouseDown += (s, e) =>
                                {
                                    if (e.Buttons == MouseButtons.Alternate)
                                        contextMenu.Show(label);
                                };

                                var box = new Eto.Forms.Panel
                                {
                                    Content = label,
                                    Padding = new Padding(8),
                                    BackgroundColor = Colors.LightBlue
                                };
                                var container = new StackLayout
                                {
                                    Orientation = Orientation.Vertical,
                                    Spacing = spacing,
                                    Items = { new StackLayoutItem(box) },
                                    HorizontalContentAlignment = HorizontalAlignment.Right
                                };
                                stackLayout.Items.Add(new StackLayoutItem(container));
                                break;
                            }
                        case ChatRole.Assistant:
                            {
                                var bgColorRGB = Eto.Drawing.Color.FromArgb(172, 174, 175, 255);
                                // Both height and width of the text area come from measuring the
                                // text at the full available width.
                                var measured = MeasureTextDimensions(message.ToString(), totalWidth, defaultFont);
                                var tb = new TextArea()
                                {
                                    Text = message.ToString(),
                                    ReadOnly = true,
                                    Wrap = true,
                                    Font = defaultFont,
                                    BackgroundColor = bgColorRGB,
                                    Height = (int)measured.Height,
                                    Width = (int)measured.MaxActualWidth
                                };
                                var box = new Eto.Forms.Panel
                                {
                                    Content = tb,
                                    Padding = new Padding(8),
                                    BackgroundColor = bgColorRGB
                                };
                                var container = new StackLayout
                                {
                                    Orientation = Orientation.Vertical,
                                    Spacing = spacing,
                                    Items = { new StackLayoutItem(box) },
                                    HorizontalContentAlignment = HorizontalAlignment.Left
                                };
                                stackLayout.Items.Add(new StackLayoutItem(container));

                                break;
                            }
                        case ChatRole.System:
                        case ChatRole.LocalSystem:
                            {
                                var measured = MeasureTextDimensions(message.ToString(), userMsgWidth, defaultFont);
                                var label = new Label()
                                {
                                    Text = message.ToString(),
                                    Wrap = WrapMode.Word,
                                    Font = defaultFontItalics,
                                    BackgroundColor = Colors.White,
                                    Size = new Eto.Drawing.Size((int)measured.MaxActualWidth, -1), // Let it wrap
                                };
                                var box = new Eto.Forms.Panel
                                {
                                    Content = label,
                                    Padding = new Padding(32, 2),
                                    BackgroundColor = Colors.White
                                };
                                var container = new StackLayout
                                {
                                    Orientation = Orientation.Vertical,
                                    Spacing = spacing,
                                    Items = { new StackLayoutItem(box) },
                                    HorizontalContentAlignment = HorizontalAlignment.Center
                                };
                                stackLayout.Items.Add(new StackLayoutItem(container));
                                break;
                            }
                    }
                };

                // Fetch snapshot list (list or any IEnumerable<ChatMessage>)
                var list = _viewModel?.ObservableMessages?.ToList();
                if (list == null)
                {
                    _chatScroll.Content = stackLayout;
                    return;
                }

                // Iterate over the underlying list to detect narration + payload groups
                foreach (var m in list)
                {
                    if (m == null) continue;

                    // Classification by role, run id and payload. Example: an assistant message
                    // with a run id and a payload is hidden here and shown under its narration;
                    // one with a run id and no payload is a narration; any message without a run
                    // id is rendered normally.
                    bool hasRun = !string.IsNullOrWhiteSpace(m.AgentRunId);
                    bool isUserRunning = m.Role == ChatRole.User && hasRun;
                    bool isPayloadAssistant = m.Role == ChatRole.Assistant && hasRun && m.Payload != null;
                    bool isPayloadSystem = (m.Role == ChatRole.System || m.Role == ChatRole.LocalSystem) && hasRun;
                    bool isNarration = m.Role == ChatRole.Assistant && hasRun && m.Payload == null;

                    if (isUserRunning || isPayloadSystem || isPayloadAssistant)
                    {
                        // run messages are shown under their expanded narration; skip here to avoid duplicates
                        continue;
                    }

                    // Drawn in dim grey at 95% of the width, with an arrow button showing ▸ when
                    // collapsed and ▾ when expanded. A click flips the key in
                    // _expandedNarrationKeys and rebuilds the whole view.
                    if (isNarration)
                    {
                        // ---- Expandable narration presentation ----
                        var narrationBoxWidth = totalWidth * 0.95f;
                        var measured = MeasureTextDimensions(m.ToString(), narrationBoxWidth, defaultFont);
                        var lbl = new Label
                        {
                            Text = m.ToString(),
                            Wrap = WrapMode.Word,
                            Font = defaultFont,
                            TextColor = Colors.DimGray,
                            BackgroundColor = Colors.White,
                            Size = new Eto.Drawing.Size((int)measured.MaxActualWidth, -1)
                        };

                        var box = new Eto.Forms.Panel
                        {
                            Content = lbl,
                            Padding = new Padding(12, 2, 16, 2),
                            BackgroundColor = Colors.White
                        };

                        string narrationRunId = m.AgentRunId;
                        int? narrationIteration = m.AgentIteration;
                        string narrationKey = BuildNarrationExpandKey(narrationRunId, narrationIteration);
                        bool isExpanded = _expandedNarrationKeys.Contains(narrationKey);

                        var arrow = new Button
                        {
                            Text = isExpanded ? "▾" : "▸",
                            Width = 22,
                            Height = 20
                        };
                        arrow.Click += (_, __) =>
                        {
                            if (_expandedNarrationKeys.Contains(narrationKey))
                                _expandedNarrationKeys.Remove(narrationKey);
                            else
                                _expandedNarrationKeys.Add(narrationKey);

                            RefreshChatMessages();
                        };

                        var headerRow = new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 4,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Items =
                            {
                                new StackLayoutItem(box),
                                new StackLayoutItem(arrow)
                            }
                        };

                        var narrationContainer = new StackLayout
                        {
                            Orientation = Orientation.Vertical,
                            Spacing = spacing,
                            Items = { new StackLayoutItem(headerRow) },
                            HorizontalContentAlignment = HorizontalAlignment.Center
                        };
                        stackLayout.Items.Add(new StackLayoutItem(narrationContainer));

                        // A narration with an iteration lists the run's messages from that same
                        // iteration. Without an iteration it lists every message of the run except
                        // two found first: the last payload message and the last system notice
                        // starting with Generated. Only user, payload and system messages are
                        // listed, so neither this narration nor other narrations repeat under it.
                        if (isExpanded)
                        {
                            ChatMessage payloadForIteration = null;
                            ChatMessage generatedNoticeForIteration = null;
                            if (!narrationIteration.HasValue)
                            {
                                payloadForIteration = list.LastOrDefault(mm =>
                                    mm != null &&
                                    mm.Role == ChatRole.Assistant &&
                                    !string.IsNullOrWhiteSpace(mm.AgentRunId) &&
                                    string.Equals(mm.AgentRunId, narrationRunId, StringComparison.Ordinal) &&
                                    mm.Payload != null);
                                generatedNoticeForIteration = list.LastOrDefault(mm =>
                                    mm != null &&
                                    (mm.Role == ChatRole.System || mm.Role == ChatRole.LocalSystem) &&
                                    !string.IsNullOrWhiteSpace(mm.AgentRunId) &&
                                    string.Equals(mm.AgentRunId, narrationRunId, StringComparison.Ordinal) &&
                                    !string.IsNullOrWhiteSpace(mm.Content) &&
                                    mm.Content.StartsWith("Generated ", StringComparison.OrdinalIgnoreCase));
                            }
                            foreach (var childMsg in list)
                            {
                                if (childMsg == null) continue;
                                if (!string.Equals(childMsg.AgentRunId, narrationRunId, StringComparison.Ordinal)) continue;

                                if (narrationIteration.HasValue)
                                {
                                    // Nullable comparison: a child with a null iteration never
                                    // equals an iteration value, so it is skipped.
                                    if (childMsg.AgentIteration != narrationIteration) continue;
                                }

                                if (payloadForIteration != null && childMsg == payloadForIteration) continue;
                                if (generatedNoticeForIteration != null && childMsg == generatedNoticeForIteration) continue;

                                bool isMsgOnly = childMsg.Role == ChatRole.User;
                                bool isArtifact = childMsg.Role == ChatRole.Assistant && childMsg.Payload != null;
                                bool isSystem = childMsg.Role == ChatRole.System || childMsg.Role == ChatRole.LocalSystem;
                                if (!(isMsgOnly || isArtifact || isSystem)) continue;

                                AppendMessageView(childMsg);
                            }
                        }

                        continue; // move on to the next ChatMessage
                    }


                    // Normal message
                    AppendMessageView(m);
                }

                // The new content is in place before scrolling. The scroll is posted with
                // AsyncInvoke so it runs after layout, and int.MaxValue serves as a target beyond
                // any content height.
                _chatScroll.Content = stackLayout;
                // Scroll to bottom after repaint
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    _chatScroll.ScrollPosition = new Point(0, int.MaxValue); // sets content offset to the end
                });


            }
            catch (Exception ex) { logger?.Log("Refresh chat messages error", ex); }
        }
        /// <summary>
        /// Result of MeasureTextDimensions: whether the text wrapped to exactly one line, the pixel
        /// height to give a control, and the width to give it.
        /// </summary>
        public struct TextDimensions
        {
            public bool SingleLine;
            public float Height;
            public float MaxActualWidth;  // the widest line WrapText actually achieved
        }

        /// <summary>
        /// Height of a one-line sample string in the given font, used as the height of every
        /// wrapped line.
        /// </summary>
        private static float MeasureLineHeight(Font font)
        {
            return GetDummyGraphics().MeasureString(font, "Test").Height;
        }
        /// <summary>
        /// Wraps the text at maxWidth minus a 6-pixel pad, then returns height = lines ×
        /// defaultFontHeight + 12 and width = widest line + 6. Example: three lines at 15 pixels
        /// each with the widest at 200 → height 57, width 206. Height always uses
        /// defaultFontHeight, whatever font is passed. When no line had text, the -1 sentinel gives
        /// a width of 5.
        /// </summary>
        private TextDimensions MeasureTextDimensions(string text, float maxWidth, Font font)
        {
            float vPad = 6f;
            // A throwaway 1×1 bitmap supplies a Graphics for measuring. The using declarations
            // dispose both when the method returns.
            using var bitmap = new Bitmap(1, 1, PixelFormat.Format32bppRgb);
            using var graphics = new Graphics(bitmap);
            var wrappedLines = WrapText(text, maxWidth - vPad, graphics, font, out float maxActualWidth);
            return new TextDimensions()
            {
                SingleLine = (wrappedLines?.Count ?? 0) == 1,
                Height = (wrappedLines?.Count ?? 0) * defaultFontHeight + 2f * vPad,
                MaxActualWidth = maxActualWidth + vPad
            };
        }
        /// <summary>
        /// Returns a Graphics drawing on a new 1×1 bitmap, for measuring text.
        /// </summary>
        public static Graphics GetDummyGraphics()
        {
            return new Graphics(new Bitmap(1, 1, PixelFormat.Format32bppRgb));
        }
        /// <summary>
        /// Greedy word wrap: CRLF becomes LF, each paragraph wraps on its own, and an empty
        /// paragraph yields an empty line. Words join the current line while its measured width
        /// fits maxWidth; a word that does not fit starts a new line. maxActualWidth reports the
        /// widest finished line, or -1 if none had text. Example: maxWidth 100, with aa bb
        /// measuring 80 and aa bb cc measuring 120 → lines aa bb and cc.
        /// </summary>
        public List<string> WrapText(string text, float maxWidth, Graphics graphics, Font font, out float maxActualWidth)
        {
            maxActualWidth = -1f; // sentinel
            var lines = new List<string>();
            SizeF result = default;
            try
            {
                var paragraphs = text.Replace("\r\n", "\n").Split(new[] { '\n' });
                foreach (var para in paragraphs)
                {
                    if (string.IsNullOrEmpty(para))
                    {
                        lines.Add("");
                        continue;
                    }

                    // Splitting on single spaces keeps empty words for repeated spaces, so runs of
                    // spaces are rebuilt and measured as written.
                    var words = para.Split(' ');
                    var current = "";
                    var currentWidth = 0f;   // width of the current line
                    foreach (var word in words)
                    {
                        var testLine = string.IsNullOrEmpty(current) ? word : current + " " + word;
#pragma warning disable CS0618 // Graphics. MeasureString(Font, String) is obsolete: "This method has been deprecated due to potentially inaccurate results."
                        result = graphics.MeasureString(font, testLine);
#pragma warning restore CS0618 // Graphics.MeasureString(Font, String) is obsolete: "This method has been deprecated due to potentially inaccurate results."
                        // A break happens only when the current line already has text. A single
                        // word wider than maxWidth therefore stays whole on its own line.
                        if (result.Width > maxWidth && !string.IsNullOrEmpty(current))
                        {
                            if (currentWidth > maxActualWidth)
                                maxActualWidth = currentWidth;
                            lines.Add(current);
                            current = word;
                            // The new line starts with the word's own width.
#pragma warning disable CS0618 // Graphics. MeasureString(Font, String) is obsolete: "This method has been deprecated due to potentially inaccurate results."
                            currentWidth = graphics.MeasureString(font, word).Width;
#pragma warning restore CS0618 // Graphics.MeasureString(Font, String) is obsolete: "This method has been deprecated due to potentially inaccurate results."
                        }
                        else
                        {
                            current = testLine;
                            currentWidth = result.Width;
                        }
                    }

                    // Adds the last partial line of each paragraph and counts its width toward
                    // maxActualWidth.
                    if (!string.IsNullOrEmpty(current))
                    {
                        if (currentWidth > maxActualWidth)
                            maxActualWidth = currentWidth;
                        lines.Add(current);
                    }
                }
                return lines;
            }
            catch (Exception ex) { logger?.Log("WrapText error", ex); }
            // Fallback after an error in the wrap above, for example null text: the text is added
            // as one more line, and it is measured unless it is null or empty.
            try
            {
#pragma warning disable CS0618 // Graphics. MeasureString(Font, String) is obsolete: "This method has been deprecated due to potentially inaccurate results."
                result = string.IsNullOrEmpty(text)? new Eto.Drawing.SizeF(0f, 0f): graphics.MeasureString(font, text);
#pragma warning restore CS0618 // Graphics.MeasureString(Font, String) is obsolete: "This method has been deprecated due to potentially inaccurate results."
                lines.Add(text);
            }
            catch(Exception ex)
            {
                logger?.Log("Error wth measuring original text length", ex, "text", text?? "null");
            }
            return lines;
        }
    }
}
