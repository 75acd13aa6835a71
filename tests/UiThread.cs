using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Kea.Tests
{
    /// <summary>
    /// What the host sets up before the plug-in runs: a UI thread with a WinForms message loop,
    /// on which Kea.Shared.Helper is first touched, and a fresh home for ~/.config/Kea.
    /// </summary>
    public static class UiThread
    {
        static readonly SynchronizationContext context;

        static UiThread()
        {
            UseFreshHome();
            var ready = new ManualResetEventSlim();
            SynchronizationContext ui = null;
            // The thread touches no member of this class: its static constructor is still running.
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ui = SynchronizationContext.Current;
                RuntimeHelpers.RunClassConstructor(typeof(Kea.Shared.Helper).TypeHandle);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            context = ui;
        }

        /// <summary>Points the settings folder (~/.config) at a new empty folder.</summary>
        public static string UseFreshHome()
        {
            var home = Path.Combine(Path.GetTempPath(), "kea-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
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
    }
}
