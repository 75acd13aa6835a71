using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Kea.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kea.Tests
{
    public class MenuAndTelemetryTests
    {
        /// <summary>The plug-in's loader, as the host started it.</summary>
        static Loader Loader
        {
            get
            {
                _ = UiThread.Editor;
                return ((Delegate)typeof(Instances).GetField("CanvasCreated", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                    .GetInvocationList().Select(d => d.Target).OfType<Loader>().Single();
            }
        }

        /// <summary>The View menu's item, as the loader adds it once validation has passed.</summary>
        static ToolStripMenuItem MenuItem()
        {
            if (!Loader.MenuHasBeenAdded)
                typeof(Loader).GetMethod("AddKeaMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Loader, null);
            return UiThread.ViewMenu().DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "AI script assistant (Kea)");
        }

        static Settings OpenAi(bool tracking = true) => new Settings { Providers = { ChatWindows.Provider("openai", "/openai/v1") }, ActiveProviderId = "openai", TrackingConsent = tracking };

        static JObject[] Events(int from, string action) => Llm.Server.Events.Skip(from).Where(e => (string)e["data"]["baseData"]["name"] == action).ToArray();

        [Fact]
        public async Task MenuItemOpensTheWindowOverTheEditorOrBesideTheSelectedComponent()
        {
            var (over, shown) = await UiThread.Run(() =>
            {
                ChatWindows.NewSession(OpenAi());
                MenuItem().PerformClick();
                var e = Instances.DocumentEditor;
                return (new Eto.Drawing.Point(e.Left + (e.Width - 500) / 2, e.Top + (e.Height - 520) / 2), ChatWindows.Current.Visible);
            });
            Assert.True(shown);
            Assert.Equal(over, ChatWindows.Current.Location);

            var (beside, fronted) = await UiThread.Run(() =>
            {
                var doc = Instances.ActiveCanvas.Document = new GH_Document();
                var component = (IGH_Component)Activator.CreateInstance(Type.GetType("RhinoCodePluginGH.Components.Python3Component, RhinoCodePluginGH"));
                doc.AddObject(component, false);
                component.Attributes.Selected = true;
                component.Attributes.Bounds = new RectangleF(300, 200, 100, 60);
                MenuItem().PerformClick();
                var corner = Instances.ActiveCanvas.PointToScreen(new Point(300, 200));
                var left = corner.X - ChatWindows.Current.Width - 10;
                var x = left < Screen.FromPoint(corner).WorkingArea.Left ? corner.X + 100 + 10 : left;
                return (new Eto.Drawing.Point(x, corner.Y - ChatWindows.Current.Height / 2), ((Rhino.UI.HandlerBag)ChatWindows.Current.Handler).Calls("BringToFront"));
            });
            Assert.Equal(beside, ChatWindows.Current.Location);
            Assert.Equal(1, fronted);
        }

        [Fact]
        public async Task ChatRequestAndApplyAreTrackedWithTheIdentityOnlyWhileTrackingIsAllowed()
        {
            var from = Llm.Server.Events.Count;
            await UiThread.Run(() =>
            {
                ChatWindows.NewSession(new Settings { Providers = { ChatWindows.Provider("ollama", "/ollama", key: false) }, ActiveProviderId = "ollama" });
                MenuItem().PerformClick();
                return 0;
            });
            var window = ChatWindows.Current;
            await window.Until(() => window.Drop(1).SelectedValue != null);
            await window.Send("Make a python adder with inputs a, b and output total");

            Assert.True(await UiThread.WaitFor(() => Events(from, "ChatRequest").Any() && Events(from, "ScriptChangeApplied").Any(), 30));
            var properties = (JObject)Events(from, "ChatRequest").Single()["data"]["baseData"]["properties"];
            Assert.Equal((KeaInfo.PluginVersion, KeaInfo.UserHash, "ollama", "llama3.2:latest", "True"),
                ((string)properties["PluginVersion"], (string)properties["UserHash"], (string)properties["Provider"], (string)properties["Model"], (string)properties["Success"]));
            Assert.False(string.IsNullOrEmpty((string)properties["UserDomainId"]) || string.IsNullOrEmpty((string)properties["UserDomain"]));

            await UiThread.Run(() =>
            {
                window.Page("Settings").Find<Eto.Forms.CheckBox>(c => c.Text == "Allow anonymous tracking").Checked = false;
                window.Page("Settings").Button("Save Settings").PerformClick();
                return 0;
            });
            from = Llm.Server.Events.Count;
            await window.Send("Then with inputs a only");
            await Task.Delay(3000);
            Assert.Empty(Llm.Server.Events.Skip(from));
        }

        [Fact]
        public async Task PublishWithAScriptSelectedIsTrackedAsAnInstallHere()
        {
            var from = Llm.Server.Events.Count;
            await UiThread.Run(() => { ChatWindows.NewSession(OpenAi()); MenuItem().PerformClick(); return 0; });
            var window = ChatWindows.Current;
            await window.Until(() => window.Drop(1).SelectedValue != null);
            await window.Send("Make a python adder with inputs a, b and output total");

            await UiThread.Run(() => { window.Button("Publish to library").PerformClick(); return 0; });
            Assert.True(await UiThread.WaitFor(() => Events(from, "DefinitionLibraryInstall").Any(), 30));
        }

        [Fact]
        public async Task ALoggedExceptionLandsInTheConfiguredLogFolderAndAsAnEvent()
        {
            // Settings that an earlier test left (tracking off, say) do not apply.
            UiThread.UseFreshHome();
            var from = Llm.Server.Events.Count;
            var logger = (ILogger)typeof(Loader).GetField("logger", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Loader);
            Assert.True(await logger.Log("Settings file could not be read", new InvalidOperationException("disk gone"), "file", "settings.json", "backup", "settings.json"));

            Assert.Contains("EXCEPTION - Settings file could not be read | file=settings.json backup=settings.json ExceptionMessage=disk gone ExceptionType=InvalidOperationException", System.IO.File.ReadAllText(UiThread.StartLog));
            Assert.True(await UiThread.WaitFor(() => Events(from, "Exception").Any(e => (string)e["data"]["baseData"]["properties"]["ExceptionMessage"] == "Settings file could not be read (disk gone)"), 30));
        }
    }
}
