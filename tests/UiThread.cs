using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace Kea.Tests
{
    /// <summary>
    /// The host started once for all tests, as the start command starts it: a UI thread with a
    /// WinForms message loop running the stand-in Grasshopper with the plug-in loaded, and a fresh
    /// home for ~/.config/Kea.
    /// </summary>
    public static class UiThread
    {
        static readonly SynchronizationContext context;
        public static readonly GH_DocumentEditor Editor;
        public static readonly string StartHome;

        static UiThread()
        {
            StartHome = UseFreshHome();
            // Telemetry goes to the LLM services stand-in on this machine.
            KeaInfo.KeaAppInsightsConnStr = $"InstrumentationKey=00000000-0000-0000-0000-000000000001;IngestionEndpoint={Llm.Url}/appinsights/";
            var ready = new ManualResetEventSlim();
            SynchronizationContext ui = null;
            GH_DocumentEditor editor = null;
            Exception failed = null;
            // The thread touches no member of this class: its static constructor is still running.
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ui = SynchronizationContext.Current;
                try { editor = GrasshopperHost.Program.Start(typeof(Kea.Loader).Assembly.Location); }
                catch (Exception ex) { failed = ex; }
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            if (failed != null) throw failed;
            context = ui;
            Editor = editor;

            // The loader's start ends when the closed validation gate is logged in the log folder
            // that the settings name (~/.config/Kea/Logs by default).
            var logs = Path.Combine(StartHome, ".config", "Kea", "Logs");
            for (var end = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < end && StartLog == null; Thread.Sleep(100))
                if (Directory.Exists(logs))
                    foreach (var file in Directory.GetFiles(logs))
                        if (File.ReadAllText(file).Contains("Error retrieving user's domain or finding the plugin directory"))
                            StartLog = file;
            List<(string, bool)> menu = null;
            ui.Send(_ => menu = editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "View")
                .DropDownItems.OfType<ToolStripMenuItem>().Select(i => (i.Text, i.Enabled)).ToList(), null);
            StartViewMenu = menu;
        }

        public static ToolStripMenuItem ViewMenu() => Editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "View");

        /// <summary>The View menu's items, and whether each is enabled, once the start had ended.</summary>
        public static readonly List<(string, bool)> StartViewMenu;

        /// <summary>The log file in which the loader recorded the closed gate, null if it did not.</summary>
        public static readonly string StartLog;

        /// <summary>Points the settings folder (~/.config) at a new empty folder.</summary>
        public static string UseFreshHome()
        {
            var home = Path.Combine(Path.GetTempPath(), "kea-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            Llm.UseAzureProxy(Path.Combine(home, ".config"));
            return home;
        }

        /// <summary>Runs the function on the UI thread and completes with its result.</summary>
        public static Task<T> Run<T>(Func<Task<T>> f)
        {
            var done = new TaskCompletionSource<T>();
            context.Post(async _ =>
            {
                try { done.SetResult(await f()); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            return done.Task;
        }

        public static Task<T> Run<T>(Func<T> f) => Run(() => Task.FromResult(f()));

        /// <summary>Waits, up to a bound, until the condition (checked on the UI thread) holds.</summary>
        public static async Task<bool> WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(50))
                if (await Run(condition)) return true;
            return false;
        }
    }
}
