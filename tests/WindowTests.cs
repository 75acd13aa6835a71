/*
 * Tests the chat window end to end on the shared UI thread that UiThread starts. Each test builds
 * Settings with WithProviders, opens a window through ChatWindows.Open, sets controls and clicks
 * buttons inside UiThread.Run, and polls with window.Until because loading and replies arrive
 * asynchronously. Results are checked in three places: the window's controls, the request log kept
 * by Llm.Server, and the settings read back with DeserialiseSettings. Resetting Llm.Server.Gate
 * holds replies back, so in-between states such as "thinking ..." or the stop button can be seen
 * before the test sets the gate again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto;
using Eto.Forms;
using Kea.Shared;
using Kea.UI;
using Xunit;

namespace Kea.Tests
{
    public class WindowTests
    {

        /// <summary>
        /// The providers keep the order they are passed in, and that order is the order the
        /// provider drop-down lists them. active may be null.
        /// </summary>
        static Settings WithProviders(string active, params ProviderSettings[] providers)
            => new Settings { Providers = providers.ToList(), ActiveProviderId = active };

        [Fact]
        public async Task OpensOnSettingsWithoutAKeyAndOnChatWithOneWithItsProvidersAndModels()
        {
            // A provider set up with key: false has no API key, so the window opens on the
            // Settings tab instead of Chat.
            var noKey = await ChatWindows.Open(WithProviders(null, ChatWindows.Provider("openai", "/openai/v1", key: false)));
            Assert.Equal("Settings", await UiThread.Run(() => noKey.Tabs().SelectedPage.Text));

            var window = await ChatWindows.Open(WithProviders("anthropic", ChatWindows.Provider("openai", "/openai/v1"), ChatWindows.Provider("anthropic", "/anthropic/v1")));
            // Models load after the window opens, so the test waits for more than one model before
            // reading. An earlier read could see a partial list.
            await window.Until(() => window.Drop(1).Items().Count > 1);
            var shown = await UiThread.Run(() => (window.Tabs().SelectedPage.Text, string.Join(",", window.Drop(0).Items()), window.Drop(0).SelectedValue, string.Join(",", window.Drop(1).Items()), window.Drop(1).SelectedValue));
            // SelectedValue is typed object, so the expected values are cast to object to make the
            // tuple types match. The active id "anthropic" selects the second provider and the
            // first of its models.
            Assert.Equal(("Chat", "OpenAI,Anthropic", (object)"Anthropic", "claude-haiku-4-5,claude-sonnet-4-5", (object)"claude-haiku-4-5"), shown);
        }

        [Fact]
        public async Task SendShowsThePromptThinkingThenTheReplyAndEnterSendsWhenOn()
        {
            var window = await ChatWindows.Open(WithProviders("openai", ChatWindows.Provider("openai", "/openai/v1")));
            await window.Until(() => window.Drop(1).SelectedValue != null);

            // With the gate reset, the reply is held back, so the prompt plus "thinking ..." can
            // be seen before the gate is set again.
            Llm.Server.Gate.Reset();
            // The block returns 0 only because Run needs a function with a result.
            await UiThread.Run(() => { window.Input().Text = "Make a python adder with inputs a, b and output total"; window.Button("↑").PerformClick(); return 0; });
            await window.Until(() => window.Lines().SequenceEqual(new[] { "Make a python adder with inputs a, b and output total", "thinking ..." }));
            Llm.Server.Gate.Set();
            await window.Until(() => window.Lines().Contains("Here is a python3 script for: Make a python adder with inputs a, b and output total"));

            var requests = Llm.Server.Requests.Count;
            // A prompt of spaces only must not send anything. The request count is compared after
            // a 300 ms pause, which gives a stray request time to arrive.
            await UiThread.Run(() => { window.Input().Text = "   "; window.Button("↑").PerformClick(); return 0; });
            await Task.Delay(300);
            Assert.Equal(requests, Llm.Server.Requests.Count);

            await UiThread.Run(() =>
            {
                // With "Enter sends" checked, pressing Enter in the input sends the prompt. The
                // check at the end shows the choice is also written to the saved settings.
                window.Page("Chat").Find<CheckBox>(c => c.Text == "Enter sends").Checked = true;
                window.Input().Text = "Now in C# with inputs x";
                window.Input().Raise("OnKeyDown", new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown));
                return 0;
            });
            await window.Until(() => window.Lines().Contains("Here is a python3 script for: Now in C# with inputs x"));
            Assert.True(Kea.Shared.Helper.DeserialiseSettings(null).SendOnEnter);
        }

        /// <summary>Runs what is posted to it at once and keeps what it throws, as a host would see it.</summary>
        class ThrowRecorder : SynchronizationContext
        {
            /// <summary>
            /// Holds the exceptions caught while running posted callbacks, in the order they were
            /// thrown.
            /// </summary>
            public readonly List<Exception> Thrown = new List<Exception>();
            /// <summary>
            /// The callback runs at once on the calling thread. An exception from work posted
            /// during the click is therefore recorded here, so the test can assert that nothing was
            /// thrown.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { try { d(state); } catch (Exception e) { Thrown.Add(e); } }
        }

        [Fact]
        public async Task SendBeforeTheViewModelIsBoundDoesNothing()
        {
            var recorder = new ThrowRecorder();
            await UiThread.Run(() =>
            {
                ChatWindows.NewSession(null);
                // The window is created directly, with no ChatWindows.Open and nothing bound to
                // it, so the click happens before any view model exists.
                var window = ChatWindow.GetInstance(null, new LLMProviderFactory(null, null), _ => { }, "1.0", "domain", new Dictionary<string, string>(),
                    new Dictionary<string, Dictionary<string, object>>(), null, null);
                window.Input().Text = "Add inputs a and b";
                var ui = SynchronizationContext.Current;
                // The recorder is installed only for the click. The finally restores the UI
                // context, because otherwise later work on this thread would run through the
                // recorder.
                SynchronizationContext.SetSynchronizationContext(recorder);
                try { window.Button("↑").PerformClick(); }
                finally { SynchronizationContext.SetSynchronizationContext(ui); }
                return 0;
            });
            Assert.Empty(recorder.Thrown);
        }

        [Fact]
        public async Task ProviderModelAndModeAreSavedAndTheNextSendUsesThem()
        {
            var window = await ChatWindows.Open(WithProviders("openai", ChatWindows.Provider("openai", "/openai/v1"), ChatWindows.Provider("anthropic", "/anthropic/v1")));
            // Waits until the first provider's default model has loaded before anything is
            // changed.
            await window.Until(() => (string)window.Drop(1).SelectedValue == "gpt-4o");

            // Choosing the second provider reloads the model list. The test waits for its first
            // model before it picks the second model and the second mode.
            await UiThread.Run(() => window.Drop(0).SelectedIndex = 1);
            await window.Until(() => (string)window.Drop(1).SelectedValue == "claude-haiku-4-5");
            await UiThread.Run(() => window.Drop(1).SelectedIndex = 1);
            await UiThread.Run(() => window.Drop(2).SelectedIndex = 1);

            // No Save button is clicked, so the provider, model and mode are saved as soon as they
            // are selected.
            var saved = Kea.Shared.Helper.DeserialiseSettings(null);
            Assert.Equal(("anthropic", "claude-sonnet-4-5", true), (saved.ActiveProviderId, saved.ActiveModel, saved.UseAgentMode));

            // In agent mode the send button is a stop button while the run lasts, and stops it.
            Llm.Server.Gate.Reset();
            await UiThread.Run(() => { window.Input().Text = "Add inputs a and b"; window.Button("↑").PerformClick(); return 0; });
            // In agent mode the send button turns into the stop button while the held reply is
            // pending.
            await window.Until(() => window.Page("Chat").Children.OfType<Button>().Any(b => b.Text == "■"));
            await UiThread.Run(() => { window.Button("■").PerformClick(); return 0; });
            await window.Until(() => window.Lines().Contains("cancelling ..."));
            Llm.Server.Gate.Set();
            // Once the gate is set, the button shows the send arrow again and is enabled.
            await window.Until(() => window.Page("Chat").Children.OfType<Button>().Any(b => b.Text == "↑" && b.Enabled));
            // The last request went to the selected provider's messages path with the chosen
            // model, which shows the send used the saved choices.
            Assert.Equal("anthropic/v1/messages claude-sonnet-4-5", Llm.Server.Requests.Last());
            // After cancelling, only the prompt remains in the chat, with neither the thinking nor
            // the cancelling line.
            await window.Until(() => window.Lines().SequenceEqual(new[] { "Add inputs a and b" }));
        }

        [Fact]
        public async Task SavedSettingsLandInTheFilesAndRebuildTheProviders()
        {
            var credentials = Llm.VertexCredentials();
            // OpenAI's entry points at the stand-in and has no key yet: Save keeps its BaseUrl.
            var window = await ChatWindows.Open(WithProviders("ollama", ChatWindows.Provider("ollama", "/ollama", key: false), ChatWindows.Provider("openai", "/openai/v1", key: false)),
                new Dictionary<string, List<string>> { ["google_vertex"] = null });
            await UiThread.Run(() =>
            {
                var page = window.Page("Settings");
                // The password boxes are taken in page order. Index 2 is left empty, so that
                // provider stays without a key.
                var keys = page.Children.OfType<PasswordBox>().ToList();
                keys[0].Text = Llm.Key;
                keys[1].Text = "sk-anthropic";
                keys[3].Text = "sk-google";
                var steppers = page.Children.OfType<NumericStepper>().ToList();
                steppers[0].Value = 8192;
                steppers[1].Value = 1024;
                var boxes = page.Children.OfType<TextBox>().ToList();
                boxes[0].Text = "kea-test";
                boxes[1].Text = "us-central1";
                boxes[2].Text = credentials;
                // The log folder box is found by its current text, which ends in "Logs" while it
                // still shows the default folder.
                page.Find<TextBox>(t => t.Text?.EndsWith("Logs") == true).Text = "/tmp/kea-logs";
                // The last stepper sets the agent's iteration limit, read back as 3 below.
                steppers.Last().Value = 3;
                page.Find<CheckBox>(c => c.Text == "Allow anonymous tracking").Checked = false;
                page.Button("Save Settings").PerformClick();
                return 0;
            });

            // Saving rebuilds the provider drop-down. The test waits for the five entries that the
            // next assertion lists.
            await window.Until(() => window.Drop(0).Items().Count == 5);
            var shown = await UiThread.Run(() => (window.Tabs().SelectedPage.Text, string.Join(",", window.Drop(0).Items()), window.Drop(1).SelectedValue));
            Assert.Equal(("Chat", "Ollama (local),OpenAI,Anthropic,Google AI Studio,Google Vertex AI", (object)"llama3.2:latest"), shown);

            var read = Kea.Shared.Helper.DeserialiseSettings(null);
            Assert.Equal(("/tmp/kea-logs", 3, false), (read.LogDirectory, read.AgentMaxIterations, read.TrackingConsent));
            var p = read.Providers.ToDictionary(s => s.ProviderId);
            // Stepper values are stored as strings in ExtraSettings, so 8192 comes back as "8192".
            Assert.Equal((Llm.Key, "sk-anthropic", "8192", "sk-google", "1024"),
                (p["openai"].ApiKey, p["anthropic"].ApiKey, p["anthropic"].ExtraSettings["MaxTokens"], p["google_studio"].ApiKey, p["google_studio"].ExtraSettings["MaxTokens"]));
            Assert.Equal(("kea-test", "us-central1", credentials), (p["google_vertex"].ExtraSettings["ProjectId"], p["google_vertex"].ExtraSettings["Location"], p["google_vertex"].ExtraSettings["CredentialsPath"]));
            // Besides the settings, a saved key also lands in its own file in the app data folder.
            Assert.True(File.Exists(Path.Combine(Settings.AppDataFolder, "apikey-anthropic.txt")));

            await UiThread.Run(() => window.Drop(0).SelectedIndex = 1);
            await window.Until(() => (string)window.Drop(1).SelectedValue == "gpt-4o");
            // Sending through the provider whose key was just entered shows that the rebuilt
            // providers work.
            await window.Send("Make a python adder with inputs a, b and output total");
        }

        [Fact]
        public async Task AzureEndpointIsNormalisedAndDeploymentsAddedAndRemoved()
        {
            // Deployments are kept in ExtraSettings under numbered keys, Deployment_01 and
            // Deployment_02.
            var azure = new ProviderSettings
            {
                ProviderId = "azure_openai", ApiKey = Llm.Key,
                ExtraSettings = new Dictionary<string, string> { ["Endpoint"] = Llm.Url + "/azure", ["ApiVersion"] = "2024-06-01", ["Deployment_01"] = "kea-gpt4o", ["Deployment_02"] = "kea-mini" }
            };
            var window = await ChatWindows.Open(WithProviders("ollama", ChatWindows.Provider("ollama", "/ollama", key: false), azure),
                new Dictionary<string, List<string>> { ["azure_openai"] = null });
            // Both helpers look the controls up again on every call instead of holding on to them.
            TextBox Box(int i) => window.Page("Settings").Find<GroupBox>(g => g.Text == "Azure OpenAI").Children.OfType<TextBox>().ElementAt(i);
            ListBox Deployments() => window.Page("Settings").Find<ListBox>();
            Assert.Equal("kea-gpt4o,kea-mini", await UiThread.Run(() => string.Join(",", Deployments().Items())));

            await UiThread.Run(() => Box(0).Text = "https://kea.openai.azure.com/openai/deployments/Kea-GPT4o/chat/completions?api-version=2024-10-21");
            await window.Until(() => Box(0).Text == "https://kea.openai.azure.com/" && Box(1).Text == "2024-10-21" && Box(2).Text == "kea-gpt4o");

            // "Add" validates the deployment at the normalised endpoint's resource, whose stand-in
            // answers through the proxy.
            await UiThread.Run(() =>
            {
                // The second deployment is removed and then added again as "Kea-Mini". Adding
                // validates the name with a request, and on success the name joins the list in
                // lower case and the box is cleared.
                Box(2).Text = "Kea-Mini";
                Deployments().SelectedIndex = 1;
                window.Page("Settings").Button("Remove").PerformClick();
                window.Page("Settings").Button("Add →").PerformClick();
                return 0;
            });
            await window.Until(() => Box(2).Text == "");
            // The request path shows the lower-cased name that was validated.
            Assert.Contains("azure/openai/deployments/kea-mini/chat/completions", Llm.Server.Requests);
            Assert.Equal("kea-gpt4o,kea-mini", await UiThread.Run(() => string.Join(",", Deployments().Items())));

            await UiThread.Run(() =>
            {
                // After the first deployment is removed and the settings saved, the remaining one
                // moves up to Deployment_01 and Deployment_02 is no longer stored.
                Deployments().SelectedIndex = 0;
                window.Page("Settings").Button("Remove").PerformClick();
                window.Page("Settings").Button("Save Settings").PerformClick();
                return 0;
            });
            await window.Until(() => window.Tabs().SelectedPage.Text == "Chat");
            var saved = Kea.Shared.Helper.DeserialiseSettings(null).Providers.Single(s => s.ProviderId == "azure_openai");
            // Max Tokens showed Azure's own default, so it is not stored as a choice.
            Assert.Equal(("https://kea.openai.azure.com/", "2024-10-21", "kea-mini", false, false),
                (saved.ExtraSettings["Endpoint"], saved.ExtraSettings["ApiVersion"], saved.ExtraSettings["Deployment_01"], saved.ExtraSettings.ContainsKey("Deployment_02"), saved.ExtraSettings.ContainsKey("MaxTokens")));
        }

        [Fact]
        public async Task AboutShowsVersionDomainAndLinksAndCopyPutsAUserLineOnTheClipboard()
        {
            var window = await ChatWindows.Open(WithProviders("openai", ChatWindows.Provider("openai", "/openai/v1")));
            // Collects the text of every text control on the About page, so the version, domain
            // and link labels can be checked.
            var about = await UiThread.Run(() => window.Page("About").Children.OfType<TextControl>().Select(t => t.Text).ToList());
            Assert.Contains(KeaInfo.PluginVersion, about);
            Assert.Contains(KeaInfo.DomainHash, about);
            Assert.All(KeaInfo.Links.Keys, k => Assert.Contains(k + ":", about));

            var menus = new List<ContextMenu>();
            await UiThread.Run(() =>
            {
                // The context menu is created only when the line is right-clicked and cannot be
                // reached through the window's controls, so it is caught as it is created.
                Platform.Instance.WidgetCreated += (_, e) => { if (e.Instance is ContextMenu m) menus.Add(m); };
                window.Input().Text = "Copy me with inputs q";
                window.Button("↑").PerformClick();
                return 0;
            });
            await window.Until(() => window.Lines().Any(l => l.StartsWith("Here is")));
            var copied = await UiThread.Run(() =>
            {
                var line = window.Page("Chat").Find<Scrollable>().Find<Label>(l => l.Text == "Copy me with inputs q");
                // A right-click (the alternate button) on the prompt's label opens its menu. Its
                // Copy item puts the label's text on the clipboard.
                line.Raise("OnMouseDown", new MouseEventArgs(MouseButtons.Alternate, Keys.None, default));
                menus.Last().Items.OfType<ButtonMenuItem>().Single(i => i.Text == "Copy").PerformClick();
                return Clipboard.Instance.Text;
            });
            Assert.Equal("Copy me with inputs q", copied);
        }
    }
}
