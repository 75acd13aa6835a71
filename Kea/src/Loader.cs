/*
 * Grasshopper runs PriorityLoad at startup. It prepares the UI context, creates a file logger in
 * the temp folder and registers a named HTTP client, then hooks canvas creation. When a canvas
 * appears, OnCanvasCreated fills in the telemetry fields, shows a disabled placeholder in the View
 * menu, moves the log to the configured folder and validates the plug-in, giving up after 20
 * seconds. Only when validation succeeds does it read local and shared settings, filter the shared
 * providers and swap the placeholder for the real menu item. The real item's click handler builds
 * the assistant window on first use, places it and shows it.
 */
using Grasshopper.Kernel;
using System.Net.Http;
using Kea.Shared;
using Kea.UI;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Kea.Tracking;
using Grasshopper;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Helper = Kea.Shared.Helper;


namespace Kea
{
    public class Loader : GH_AssemblyPriority
    {
        /// <summary>
        /// Set at the end of AddKeaMenu even when no View menu was found, so later calls return
        /// without adding a second item.
        /// </summary>
        public bool MenuHasBeenAdded = false;
        /// <summary>
        /// Holds the local settings, assigned only after validation succeeds.
        /// </summary>
        Settings Settings;
        /// <summary>
        /// Null until PriorityLoad creates it, which is why most calls use the null-conditional
        /// operator.
        /// </summary>
        ILogger logger;
        /// <summary>
        /// Result of ValidatePlugIn; false stops the settings load and the real menu item.
        /// </summary>
        bool validPlugIn = false;
        /// <summary>
        /// Created on the first menu click and reused by every later click, along with its
        /// ActionCompleted subscription.
        /// </summary>
        GhComponentBridge _bridge;
        ILLMProviderFactory providerFactory;
        /// <summary>
        /// Still null when PriorityLoad builds the Logger, so early exception logs go only to the
        /// file; OnCanvasCreated creates it and hands it to the logger.
        /// </summary>
        Kea.Tracking.Tracker tracker;
        /// <summary>
        /// Disabled placeholder and its preceding separator, tracked so AddKeaMenu can put the real
        /// item in the same place; both are reset to null afterwards.
        /// </summary>
        private ToolStripMenuItem _validatingMenuItem;
        private ToolStripSeparator _validatingSeparator;

        /// <summary>
        /// Tasks to execute when the Grasshopper application is fully loaded and initialised.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                // Ensure any Eto dialogs are attached to main UI thread, not
                // the thread that constructs the class
                Helper.InitialiseUiContext();
            }
            catch (Exception ex)
            {
                // The logger is created only further down, so on this path it is still null and
                // nothing is written before the load is aborted.
                logger?.Log("InitialiseUiContext error", ex); // no params so fine!
                return GH_LoadingInstruction.Abort;
            }

            try
            {
                // The log starts in the system temp folder; OnCanvasCreated later points LogFolder
                // at the settings or app-data folder.
                logger = new Logger(Path.GetTempPath(), tracker);
            }
            catch (Exception e)
            {
                logger?.Log("GetTempPath error", e); // no params so fine!
            }

            // Option of running in HEADLESS mode (e.g. GH Server etc)
            if (Instances.RunningHeadless)
            {
                // Headless runs stop after the logger exists but before any services are built or
                // the canvas hook is attached.
                return GH_LoadingInstruction.Abort;
            }

            try
            {
                // The named client "KeaHttpClient" gets a 10-second timeout and a Connection:
                // close header. Its handler has the proxy turned off.
                var services = new ServiceCollection();
                services.AddHttpClient("KeaHttpClient", client =>
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    client.DefaultRequestHeaders.ConnectionClose = true;
                })
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
                {
                    UseProxy = false
                });

                // The provider is stored statically on Helper, so other code can resolve the named
                // client once this line has run.
                Helper.ServiceProvider = services.BuildServiceProvider();

                // The async lambda is not awaited by the event, so OnCanvasCreated catches its own
                // errors step by step instead of letting them escape.
                Instances.CanvasCreated += async c => await OnCanvasCreated(c);

                // Proceed is returned only when the service set-up and the canvas hook both
                // completed without throwing.
                return GH_LoadingInstruction.Proceed;
            }
            catch (Exception e)
            {
                logger?.Log("Loading error", e); // no params so fine!
                return GH_LoadingInstruction.Abort;
            }
        }
        /// <summary>
        /// The steps run in a fixed order: telemetry, placeholder menu, log folder, validation,
        /// settings, real menu. Most steps have their own try block, so a telemetry failure still
        /// lets the menu and validation run.
        /// </summary>
        private async Task OnCanvasCreated(Grasshopper.GUI.Canvas.GH_Canvas canvas)
        {
            try
            {
                // This return exits the whole handler, not just the telemetry block, so a null
                // canvas means no placeholder, no validation and no menu.
                if (canvas == null) return;
                // A failed SetUpInfo is only logged with its current values; set-up continues, and
                // empty values become "(unknown)" below.
                if (!await KeaInfo.SetUpInfo(logger))
                {
                    logger?.Log("KeaInfo.SetUpInfo failed",
                        "UserHash", KeaInfo.UserHash ?? "(null)",
                        "DomainHash", KeaInfo.DomainHash ?? "(null)",
                        "DomainName", KeaInfo.DomainName ?? "(null)");
                }
                tracker = new Kea.Tracking.Tracker();
                // From here on, exceptions passed to the logger are also sent to telemetry,
                // because the logger now holds this tracker.
                if (logger is Logger fileLogger) fileLogger.Tracker = tracker;
                tracker.SetFieldValue("ConnectionString", KeaInfo.KeaAppInsightsConnStr);
                tracker.SetFieldValue("PluginVersion", KeaInfo.PluginVersion);
                // For example, a null or empty UserHash is stored as "(unknown)", so the field is
                // never blank.
                tracker.SetFieldValue("UserHash", string.IsNullOrEmpty(KeaInfo.UserHash) ? "(unknown)" : KeaInfo.UserHash);
                tracker.SetFieldValue("UserDomainId", string.IsNullOrEmpty(KeaInfo.DomainHash) ? "(unknown)" : KeaInfo.DomainHash);
                tracker.SetFieldValue("UserDomain", string.IsNullOrEmpty(KeaInfo.DomainName) ? "(unknown)" : KeaInfo.DomainName);
            }
            catch (Exception ex)
            {
                logger?.Log("Telemetry set-up error", ex); // no params so fine!
            }

            try
            {
                // waitForCompletion makes this call block until the UI thread has finished. If the
                // editor is already shown, the placeholder goes in now. Otherwise it waits for the
                // editor's Load or Shown event.
                Helper.RunOnUiThread(() =>
                {
                    var editor = Grasshopper.Instances.DocumentEditor;
                    if (editor != null)
                    {
                        if (editor.IsHandleCreated && editor.Visible)
                        {
                            AddValidatingMenuOnUiThread();
                        }
                        else
                        {
                            // The handler starts as null so the lambda can refer to itself.
                            // Whichever of Load or Shown fires first removes both subscriptions,
                            // so the placeholder is added once.
                            EventHandler onEditorReady = null;
                            onEditorReady = (_, _) =>
                            {
                                editor.Load -= onEditorReady;
                                editor.Shown -= onEditorReady;
                                AddValidatingMenuOnUiThread();
                            };
                            editor.Load += onEditorReady;
                            editor.Shown += onEditorReady;
                        }
                    }
                }, waitForCompletion: true, logger: null); // UI thread - no log (avoids nested log which can crash)
            }
            catch (Exception ex)
            {
                logger?.Log("Validating placeholder setup error", ex); // no params so fine!
            }

            try
            {
                // Settings are read here only to choose the log folder, with
                // Settings.AppDataLogsFolder as the fallback. Setting LogFolder rebuilds the file
                // path from the launch date. Any failure is swallowed, and the log then stays in
                // the temp folder.
                var providedSettings = Helper.DeserialiseSettings(logger);
                ((Logger)logger).LogFolder = providedSettings?.LogDirectory ?? Settings.AppDataLogsFolder;
            }
            catch (Exception)
            {
            }

            var ok = false;
            try
            {
                // The token cancels after 20000 ms (20 s). Task.Run keeps validation off the UI
                // thread. Because of ConfigureAwait(false), the rest of this method may continue
                // on a pool thread, so the menu work below goes through RunOnUiThread.
                using (var cts = new CancellationTokenSource(20000))
                {
                    ok = await Task.Run(() => KeaInfo.ValidatePlugIn(cts.Token, logger)).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the 20-second token arrives here as OperationCanceledException
                // and counts as a failed validation.
                logger?.Log("ValidatePlugIn timed out"); // no params so fine!
                ok = false;
            }
            catch (Exception vex)
            {
                logger?.Log("ValidatePlugIn error", vex); // no params so fine!
                ok = false;
            }

            validPlugIn = ok;
            // On failure the disabled placeholder stays in the View menu and no real item is
            // added.
            if (!validPlugIn)
                return;
            try
            {
                // local settings file
                var localSettings = Helper.DeserialiseSettings(logger);

                // shared settings (from the shared settings path)
                Settings sharedSettings = null;
                // Shared settings are read only when KeaInfo supplies a path; otherwise
                // sharedSettings stays null and the filter below is skipped.
                if (!string.IsNullOrEmpty(KeaInfo.sharedSettingsPath))
                {
                    sharedSettings = Helper.DeserialiseSettings(logger, KeaInfo.sharedSettingsPath);
                }

                Settings = localSettings;

                // if shared file provided + policy restrictions => filter providers
                if (sharedSettings?.Providers != null
                    && sharedSettings.Providers.Any()
                    && KeaInfo.PermittedEnterprisePlatformInfo != null
                    && KeaInfo.PermittedEnterprisePlatformInfo.Any())
                {
                    // A shared provider is kept when its ProviderId matches any key of
                    // PermittedEnterprisePlatformInfo using Eq. For example, with permitted keys A
                    // and B and shared providers A and C, only A is kept.
                    var filteredProviders = sharedSettings.Providers
                        .Where(sps => KeaInfo.PermittedEnterprisePlatformInfo.Keys
                            .Any(pid => pid.Eq(sps.ProviderId)))
                        .ToList();

                    // An empty result leaves KeaInfo.sharedProviderSettings as it was, so a filter
                    // that removes everything does not overwrite it.
                    if (filteredProviders != null && filteredProviders.Any())
                    {
                        KeaInfo.sharedProviderSettings = filteredProviders;
                    }
                }

                // The DocumentEditor is created after canvas creation; wire menu on editor Load/Shown when possible.
                Helper.RunOnUiThread(() =>
                {
                    // This mirrors the placeholder set-up. It uses a named method instead of a
                    // lambda, so OnDocumentEditorLoadOrShown can unsubscribe itself.
                    var editor = Instances.DocumentEditor;
                    if (editor != null)
                    {
                        if (editor.IsHandleCreated && editor.Visible)
                        {
                            AddKeaMenuOnUiThread();
                        }
                        else
                        {
                            editor.Load += OnDocumentEditorLoadOrShown;
                            editor.Shown += OnDocumentEditorLoadOrShown;
                        }
                    }
                }, waitForCompletion: true, logger: null); // UI thread - no log (avoids nested log which can crash)

                // Raises the process-wide limit on concurrent connections per host to 100. This
                // line runs only when validation succeeded and nothing above threw.
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
            }
            catch (Exception ex)
            {
                logger?.Log("OnCanvasCreated error", ex); // no params so fine!
            }
        }

        /// <summary>
        /// Whichever event fires first unsubscribes both, so the menu is added once even though the
        /// handler is attached to two events.
        /// </summary>
        private void OnDocumentEditorLoadOrShown(object sender, EventArgs e)
        {
            // Unsubscribe from both (whichever fired first)
            if (sender is GH_DocumentEditor editor)
            {
                editor.Load -= OnDocumentEditorLoadOrShown;
                editor.Shown -= OnDocumentEditorLoadOrShown;
            }
            AddKeaMenuOnUiThread();
        }

        private void AddKeaMenuOnUiThread()
        {
            // Goes through the UI-thread helper and blocks until AddKeaMenu finishes, whatever
            // thread the caller is on.
            Helper.RunOnUiThread(() =>
            {
                AddKeaMenu();
            }, waitForCompletion: true, logger: null);
            // UI thread - no log (avoids nested log which can crash)
        }

        private void AddKeaMenu()
        {
            try
            {
                // Guard against a second insertion when several paths reach this method.
                if (MenuHasBeenAdded)
                {
                    return;
                }

                var editor = Instances.DocumentEditor;
                if (editor == null)
                {
                    return;
                }

                // Looks for a top-level menu whose text is exactly "View"; if none exists, nothing
                // is inserted but the method still counts as done.
                var viewMenu = editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                    .FirstOrDefault(m => m.Text == "View");
                if (viewMenu != null)
                {
                    var menuItem = new ToolStripMenuItem("AI script assistant (Kea)");
                    menuItem.Click += (s, e) =>
                    {
                        try
                        {
                            // The provider factory and the bridge are both built on the first
                            // click, so the window costs nothing until the user asks for it.
                            if (providerFactory == null)
                            {
                                providerFactory = new LLMProviderFactory(KeaInfo.PermittedEnterprisePlatformInfo, logger);
                            }

                            if (_bridge == null)
                            {
                                _bridge = new Kea.GhComponentBridge(
                                    logger: logger,
                                    providerFactory: providerFactory,
                                    onPublishFn: (window, log) => Kea.UI.DefinitionLibraryBridge.LaunchDefinitionLibraryPublish(window, log),
                                    links: KeaInfo.Links,
                                    permittedEnterprisePlatformInfo: KeaInfo.PermittedEnterprisePlatformInfo
                                );
                                // Initialise runs before the ActionCompleted subscription, and the
                                // subscription is made only once because it sits inside the null
                                // check.
                                _bridge.Initialise();
                                _bridge.ActionCompleted += (_, te) =>
                                {
                                    TrackFireAndForget(te);
                                };
                            }
                            // Ensure window instance is created
                            var thisWindow = _bridge.GetWindowInstance();

                            // Determine selected Grasshopper object (if any)
                            IGH_Component selected = null;
                            var selectedCandidates = Instances.ActiveCanvas?.Document?.SelectedObjects();
                            if (selectedCandidates != null && selectedCandidates.Any())
                            {
                                // Prefer scripting component if present
                                selected = selectedCandidates.OfType<GH_Component>()?
                                                        .FirstOrDefault(o => o.IsScriptingComponent());
                            }

                            // Get Grasshopper window position/size
                            var editor = Instances.DocumentEditor;
                            if (selected == null)
                            {
                              thisWindow.PositionOverGrasshopper(
                                  editor.Left, editor.Top,
                                  editor.Width, editor.Height
                              );
                           }
                            else
                            {
                                var canvas = Instances.ActiveCanvas;
                                // Worked example: if the canvas point at control pixel (0,0) is
                                // (100, 40), Bounds.Left is 150 and zoom is 2, then X =
                                // (150-100)*2 = 100 control pixels. PointToScreen then turns this
                                // into screen pixels. The int cast truncates fractions.
                                var bounds = selected.Attributes.Bounds; // RectangleF in canvas coords
                                // Canvas units go to control pixels first, from the canvas point at
                                // the control's origin and the zoom.
                                var origin = canvas.ScreenToCanvas(canvas.PointToScreen(System.Drawing.Point.Empty));
                                var zoom = canvas.Viewport.Zoom;
                                var topLeftScreen = canvas.PointToScreen(new System.Drawing.Point((int)((bounds.Left - origin.X) * zoom), (int)((bounds.Top - origin.Y) * zoom)));
                            
                                // Only consider targeting left or right of the source material
                                // if it's outside the editor then put it over the top of Grasshopper

                                // Check for a valid window dimension
                                bool screenPositionValid = topLeftScreen.X >= editor.Left && topLeftScreen.X <= editor.Left + editor.Width;

                                // Only X is checked. For example, with editor Left 0 and Width
                                // 1200, a component at screen X 1300 fails the check and the
                                // window goes over Grasshopper instead.
                                if (!screenPositionValid)
                                {
                                    thisWindow.PositionOverGrasshopper(
                                        editor.Left, editor.Top,
                                        editor.Width, editor.Height
                                        );
                                }
                                else
                                {
                                    // PositionBeside gets the component's screen rectangle and a
                                    // 10-pixel gap, and decides the placement itself.
                                    var screenBounds = new System.Drawing.RectangleF(topLeftScreen.X, topLeftScreen.Y, bounds.Width, bounds.Height);
                                    const int gap = 10;

                                    // POSITION: Singular call does all the logic!
                                    thisWindow.PositionBeside(screenBounds, gap);
                                }
                            }

                            // A hidden window is shown; one already visible is brought to the
                            // front instead of being opened again.
                            if (!thisWindow.Visible)
                            {
                                thisWindow.Show();
                            }
                            else
                            {
                                thisWindow.BringToFront();
                            }
                        }
                        catch (Exception ex)
                        {
                            this.logger?.Log("Kea menu click failed", ex); // no params so fine!
                        }
                    };
                    // Replace or add the menu item
                    if (_validatingMenuItem != null)
                    {
                        // A placeholder index of -1 means it was already removed from the View
                        // menu, and the else branch appends to the end.
                        int idx = viewMenu.DropDownItems.IndexOf(_validatingMenuItem);
                        if (idx >= 0)
                        {
                            // Check if the item before is our separator - if so, reuse it
                            bool reuseSeparator = _validatingSeparator != null && 
                                viewMenu.DropDownItems.IndexOf(_validatingSeparator) == idx - 1;
                            
                            // For example, separator at index 5 and placeholder at 6: the
                            // placeholder is removed and the real item goes in at 6, right after
                            // the reused separator.
                            if (reuseSeparator)
                            {
                                // Remove the placeholder menu item and insert our real one right after the separator
                                viewMenu.DropDownItems.RemoveAt(idx);
                                viewMenu.DropDownItems.Insert(idx, menuItem);
                            }
                            else
                            {
                                // Remove the placeholder and insert separator + menu item
                                viewMenu.DropDownItems.Remove(_validatingMenuItem);
                                // Otherwise the separator goes where the placeholder was and the
                                // real item right after it, keeping one separator before the item.
                                if (_validatingSeparator != null)
                                {
                                    viewMenu.DropDownItems.Insert(Math.Max(0, idx), _validatingSeparator);
                                }
                                else
                                {
                                    viewMenu.DropDownItems.Insert(Math.Max(0, idx), new ToolStripSeparator());
                                }
                                viewMenu.DropDownItems.Insert(Math.Max(0, idx + 1), menuItem);
                            }
                        }
                        else
                        {
                            // Placeholder was removed, just add separator + menu item at end
                            if (_validatingSeparator != null)
                            {
                                viewMenu.DropDownItems.Add(_validatingSeparator);
                            }
                            else
                            {
                                viewMenu.DropDownItems.Add(new ToolStripSeparator());
                            }
                            viewMenu.DropDownItems.Add(menuItem);
                        }
                        // Both fields are released once the real item is in place.
                        _validatingMenuItem = null;
                        _validatingSeparator = null;
                    }
                    else
                    {
                        // Add the menu item to the end of the View menu
                        viewMenu.DropDownItems.Add(new ToolStripSeparator());
                        viewMenu.DropDownItems.Add(menuItem);
                    }
                }
                MenuHasBeenAdded = true;
            }
            catch (Exception ex)
            {
                this.logger?.Log("AddKeaMenu error", ex); // no params so fine!
            }
        }

        private void AddValidatingMenuOnUiThread()
        {
            Helper.RunOnUiThread(() =>
            {
                AddValidatingMenu();
            }, waitForCompletion: true, logger: null);
            // UI thread - no log (avoids nested log which can crash)
        }

        // Add a disabled menu item whilst the users Kea settings are being validated.
        // If this placeholder is skipped due to event order, AddKeaMenu adds the full menu — do not call it from OnCanvasCreated again.
        private void AddValidatingMenu()
        {
            try
            {
                // A second call returns here, so at most one placeholder exists while
                // _validatingMenuItem is set.
                if (_validatingMenuItem != null) return;

                var editor = Instances.DocumentEditor;
                if (editor == null) return;

                var viewMenu = editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                    .FirstOrDefault(m => m.Text == "View");
                if (viewMenu != null)
                {
                    // Separator before the placeholder - we'll reuse it when adding the actual menu
                    _validatingSeparator = new ToolStripSeparator();
                    viewMenu.DropDownItems.Add(_validatingSeparator);

                    // Disabled so the user cannot click it while validation is running.
                    _validatingMenuItem = new ToolStripMenuItem("Checking Kea …") { Enabled = false };
                    viewMenu.DropDownItems.Add(_validatingMenuItem);
                }
            }
            catch (Exception ex)
            {
                logger?.Log("AddValidatingMenu error", ex); // no params so fine!
            }
        }

        /// <summary>
        /// Ignores null events, events that are not TrackingArgs and args with null Data. Sends
        /// nothing when the tracker was never created.
        /// </summary>
        private void TrackFireAndForget(EventArgs e)
        {
            if (e == null || !(e is TrackingArgs trackingArgs))
            {
                return;
            }

            if (trackingArgs.Data == null)
            {
                return;
            }

            tracker?.TrackAction(trackingArgs.Data);
        }
    }
}
