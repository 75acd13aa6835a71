// Stand-in for the Eto platform that Rhino supplies: every handler interface of Eto is a property
// bag made with DispatchProxy. A setter that changes a value raises the widget's On<Name>Changed;
// Application.Invoke and AsyncInvoke, and UITimer ticks, run on the UI synchronization context;
// Show makes a window visible and raises Shown. It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;

namespace Rhino.UI
{
    public class HeadlessPlatform : Platform
    {
        internal static SynchronizationContext UiContext;

        public override string ID => "Headless";

        public HeadlessPlatform()
        {
            var create = typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create));
            foreach (var type in typeof(Platform).Assembly.GetTypes().Where(t => t.IsInterface && t.IsNested && t.Name.EndsWith("Handler")))
            {
                var make = create.MakeGenericMethod(type, typeof(HandlerBag));
                Add(type, () => make.Invoke(null, null));
            }
        }

        /// <summary>As Rhino does at start, on its UI thread: the platform and the application.</summary>
        public static void Start()
        {
            UiContext = SynchronizationContext.Current;
            Platform.Initialize(new HeadlessPlatform());
            new Eto.Forms.Application();
        }
    }

    public class HandlerBag : DispatchProxy
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly Dictionary<string, int> calls = new Dictionary<string, int>();
        int timer;

        /// <summary>How often the widget called this handler method, e.g. BringToFront.</summary>
        public int Calls(string method) => calls.TryGetValue(method, out var n) ? n : 0;

        Widget Widget => values.TryGetValue("Widget", out var w) ? (Widget)w : null;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            calls[name] = Calls(name) + 1;
            if (name.StartsWith("set_") && args.Length == 1)
            {
                Set(name.Substring(4), args[0]);
                return null;
            }
            if (name.StartsWith("get_") && args.Length == 0)
                return Get(name.Substring(4), method.ReturnType);

            switch (name)
            {
                case "Invoke":
                    if (SynchronizationContext.Current == HeadlessPlatform.UiContext) ((Action)args[0])();
                    else HeadlessPlatform.UiContext.Send(_ => ((Action)args[0])(), null);
                    return null;
                case "AsyncInvoke":
                    HeadlessPlatform.UiContext.Post(_ => ((Action)args[0])(), null);
                    return null;
                case "Show":
                    Set("Visible", true);
                    Raise("OnShown");
                    return null;
                case "Close":
                    Set("Visible", false);
                    return null;
                case "Start":
                    Tick(++timer);
                    return null;
                case "Stop":
                    timer++;
                    return null;
                case "MeasureString":
                    var text = args.OfType<string>().FirstOrDefault() ?? "";
                    return new SizeF(7f * text.Split('\n').Max(l => l.Length), 15f * text.Split('\n').Length);
            }
            return Default(name, method.ReturnType);
        }

        /// <summary>Each tick of a started UITimer raises Elapsed on the UI thread until it is stopped.</summary>
        void Tick(int run)
        {
            var ms = (int)(1000 * (double)Get("Interval", typeof(double)));
            Task.Delay(Math.Max(1, ms)).ContinueWith(_ => HeadlessPlatform.UiContext.Post(__ =>
            {
                if (run != timer) return;
                Raise("OnElapsed");
                Tick(run);
            }, null));
        }

        void Set(string name, object value)
        {
            // Width and Height are the two halves of Size.
            if (name == "Width" || name == "Height")
            {
                var size = (Size)Get("Size", typeof(Size));
                Set("Size", name == "Width" ? new Size((int)value, size.Height) : new Size(size.Width, (int)value));
                return;
            }
            var old = values.TryGetValue(name, out var o) ? o : null;
            if (name == "DataStore")
                KeepSelection(old as IEnumerable, value as IEnumerable);
            values[name] = value;
            if (!Equals(old, value)) Raise("On" + name + "Changed");
        }

        /// <summary>A new list keeps the selected item if it is still there, else nothing is selected.</summary>
        void KeepSelection(IEnumerable oldStore, IEnumerable newStore)
        {
            if (!values.TryGetValue("SelectedIndex", out var index)) return;
            var selected = oldStore?.Cast<object>().ElementAtOrDefault((int)index);
            var items = newStore?.Cast<object>().ToList() ?? new List<object>();
            values["SelectedIndex"] = selected == null ? -1 : items.IndexOf(selected);
        }

        object Get(string name, Type type)
        {
            if (name == "Width" || name == "Height")
                return name == "Width" ? ((Size)Get("Size", typeof(Size))).Width : ((Size)Get("Size", typeof(Size))).Height;
            if (values.TryGetValue(name, out var value)) return value;
            return values[name] = Default(name, type);
        }

        /// <summary>Controls are enabled, windows hidden until shown, scales 1; a widget comes with its own handler.</summary>
        object Default(string name, Type type)
        {
            if (type == typeof(void)) return null;
            if (name == "Enabled" || name == "Visible") return !(Widget is Eto.Forms.Window) || name == "Enabled";
            if (name == "SelectedIndex") return -1;
            if (type == typeof(float) && name.Contains("Scale") || name == "LogicalPixelSize") return 1f;
            if (name == "Bounds" || name == "WorkingArea") return new RectangleF(0, 0, 1920, 1080);
            var handler = typeof(Widget).IsAssignableFrom(type) ? type.GetNestedType("IHandler") : null;
            if (handler != null && type.GetConstructor(new[] { handler }) != null)
                return Activator.CreateInstance(type, Platform.Instance.Create(handler));
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        void Raise(string method)
        {
            var widget = Widget;
            widget?.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(EventArgs) }, null)
                ?.Invoke(widget, new object[] { EventArgs.Empty });
        }
    }
}
