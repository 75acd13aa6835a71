// Stand-in for the host's start: a UI thread with a WinForms message loop, Rhino's Eto platform,
// the editor and its canvas, the component libraries and the plug-in loaded, each GH_AssemblyPriority's PriorityLoad
// called, CanvasCreated raised and the editor shown. This is what Grasshopper does, and no more.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace GrasshopperHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var editor = Start(args.FirstOrDefault() ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Kea.dll"));
            Application.Run(editor);
        }

        /// <summary>Starts Grasshopper on the current (UI) thread with the plug-in at the given path.</summary>
        public static GH_DocumentEditor Start(string pluginPath)
        {
            Rhino.UI.HeadlessPlatform.Start();
            var editor = new GH_DocumentEditor();
            var components = Path.Combine(Path.GetDirectoryName(typeof(GH_Document).Assembly.Location), "Components");
            foreach (var library in Directory.GetFiles(components, "*.dll"))
                Assembly.LoadFrom(library);

            var plugin = Assembly.LoadFrom(pluginPath);
            foreach (var type in plugin.GetTypes().Where(t => !t.IsAbstract && typeof(GH_AssemblyInfo).IsAssignableFrom(t)))
            {
                var info = (GH_AssemblyInfo)Activator.CreateInstance(type, true);
                Console.WriteLine($"Loaded {info.Name} ({info.Id}) by {info.AuthorName} <{info.AuthorContact}>: {info.Description}");
            }
            foreach (var type in plugin.GetTypes().Where(t => !t.IsAbstract && typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad();

            Instances.RaiseCanvasCreated(Instances.ActiveCanvas);
            editor.Show();
            return editor;
        }
    }
}
