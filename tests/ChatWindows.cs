using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Kea.Shared;
using Kea.UI;

namespace Kea.Tests
{
    /// <summary>Behind the closed gate: what the menu click creates, and the window's controls.</summary>
    internal static class ChatWindows
    {
        internal static GhComponentBridge Bridge;
        public static string LogFolder;

        /// <summary>What the session logged so far.</summary>
        public static string Log() => Directory.Exists(LogFolder) ? string.Concat(Directory.GetFiles(LogFolder).Select(File.ReadAllText)) : "";

        /// <summary>
        /// A new session of the given Rhino version (a fresh home with these settings and permitted
        /// platforms and an empty canvas, unless the user goes on with the same document), then the
        /// menu click's code:
        /// factory, bridge, window positioned over the editor and shown.
        /// </summary>
        public static Task<ChatWindow> Open(Settings settings = null, Dictionary<string, List<string>> permitted = null, string rhino = "8.18", bool keepDocument = false) => UiThread.Run(() =>
        {
            NewSession(settings, permitted, rhino, keepDocument);
            var logger = new Logger(LogFolder, null);
            var factory = new LLMProviderFactory(KeaInfo.PermittedEnterprisePlatformInfo, logger);
            Bridge = new GhComponentBridge(logger, factory, (w, l) => DefinitionLibraryBridge.LaunchDefinitionLibraryPublish(w, l), KeaInfo.Links, KeaInfo.PermittedEnterprisePlatformInfo);
            Bridge.Initialise();
            var window = Bridge.GetWindowInstance();
            var editor = Instances.DocumentEditor;
            window.PositionOverGrasshopper(editor.Left, editor.Top, editor.Width, editor.Height);
            window.Show();
            return window;
        }).ContinueWith(async opened =>
        {
            // Shown ends by choosing the default provider, once the lists are filled.
            var window = opened.Result;
            if (settings?.Providers.Any() == true)
                await UiThread.WaitFor(() => typeof(ChatWindow).GetField("defaultProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window) != null);
            return window;
        }).Unwrap();

        /// <summary>The state a new Rhino session of this version starts with; no window yet.</summary>
        public static void NewSession(Settings settings, Dictionary<string, List<string>> permitted = null, string rhino = "8.18", bool keepDocument = false)
        {
            if (!keepDocument) LogFolder = Path.Combine(UiThread.UseFreshHome(), "logs");
            Rhino.RhinoApp.Version = Version.Parse(rhino);
            if (!keepDocument) Instances.ActiveCanvas.Document = null;
            if (settings != null) Kea.Shared.Helper.SaveSettings(settings);
            KeaInfo.PermittedEnterprisePlatformInfo = permitted ?? new Dictionary<string, List<string>>();
            typeof(ChatWindow).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(ChatWindow).GetField("alteredProviders", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        }

        public static ChatWindow Current => (ChatWindow)typeof(ChatWindow).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static ProviderSettings Provider(string id, string path, bool key = true) => new ProviderSettings
        {
            ProviderId = id,
            ApiKey = key ? Llm.Key : null,
            ExtraSettings = new Dictionary<string, string> { ["BaseUrl"] = Llm.Url + path }
        };

        public static T Find<T>(this Container root, Func<T, bool> match = null) where T : Control
            => root.Children.OfType<T>().First(match ?? (_ => true));

        public static TabControl Tabs(this ChatWindow w) => w.Find<TabControl>();
        public static TabPage Page(this ChatWindow w, string text) => w.Tabs().Pages.First(p => p.Text == text);
        public static DropDown Drop(this ChatWindow w, int index) => w.Page("Chat").Children.OfType<DropDown>().ElementAt(index);
        public static TextArea Input(this ChatWindow w) => w.Page("Chat").Find<TextArea>(t => !t.ReadOnly);
        public static Button Button(this Container c, string text) => c.Find<Button>(b => b.Text == text);
        public static List<string> Items(this ListControl list) => list.DataStore?.Cast<object>().Select(o => o.ToString()).ToList() ?? new List<string>();

        /// <summary>The lines the chat shows, top to bottom.</summary>
        public static List<string> Lines(this ChatWindow w)
            => w.Page("Chat").Find<Scrollable>().Children.OfType<TextControl>().Select(t => t.Text).ToList();

        /// <summary>Waits until the condition holds; on timeout fails with what the window shows.</summary>
        public static async Task Until(this ChatWindow w, Func<bool> condition)
        {
            if (!await UiThread.WaitFor(condition))
                throw new Xunit.Sdk.XunitException(await UiThread.Run(() =>
                    $"Timed out: tab {w.Tabs().SelectedPage?.Text}, providers [{string.Join(",", w.Drop(0).Items())}] #{w.Drop(0).SelectedIndex}, " +
                    $"models [{string.Join(",", w.Drop(1).Items())}] #{w.Drop(1).SelectedIndex}, chat [{string.Join(" | ", w.Lines())}]"));
        }

        /// <summary>Types the prompt, clicks send and waits for the reply and what follows it.</summary>
        public static async Task Send(this ChatWindow w, string prompt, string reply = null)
        {
            await UiThread.Run(() => { w.Input().Text = prompt; w.Button("↑").PerformClick(); return 0; });
            await w.Until(() => w.Page("Chat").Children.OfType<Button>().Any(b => b.Text == "↑" && b.Enabled) && w.Lines().Any(l => reply != null ? l == reply : l.StartsWith("Here is") && l.EndsWith(prompt)));
        }

        /// <summary>Selects the object (nothing for null) as a click on the canvas does.</summary>
        public static Task Select(IGH_DocumentObject target) => UiThread.Run(() =>
        {
            foreach (var o in Instances.ActiveCanvas.Document.Objects) o.Attributes.Selected = o == target;
            Instances.ActiveCanvas.Raise("OnMouseDown", new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, 0, 0, 0));
            return 0;
        });

        public static IGH_Component Component() => Instances.ActiveCanvas.Document.Objects.OfType<IGH_Component>().Single(c => c.IsScriptingComponent());

        public static void Raise(this System.Windows.Forms.Control control, string method, EventArgs e)
            => typeof(System.Windows.Forms.Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });

        public static void Raise(this Control control, string method, EventArgs e)
            => typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
    }
}
