// Stand-in for Grasshopper's editor window, canvas and application-wide instances.
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_DocumentEditor DocumentEditor { get; set; }
        public static GH_Canvas ActiveCanvas { get; set; }
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static bool RunningHeadless { get; set; }

        public static event Action<GH_Canvas> CanvasCreated;

        /// <summary>Raised by the host once its canvas exists and the plug-ins are loaded.</summary>
        public static void RaiseCanvasCreated(GH_Canvas canvas) => CanvasCreated?.Invoke(canvas);
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The editor window: a menu strip with File, Edit and View menus over the canvas.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            Size = new Size(1200, 800);
            var canvas = new GH_Canvas { Dock = DockStyle.Fill };
            MainMenuStrip = new MenuStrip();
            // Only three empty menus are added, whereas Grasshopper's editor fills its menus with
            // commands.
            foreach (var menu in new[] { "File", "Edit", "View" })
                MainMenuStrip.Items.Add(new ToolStripMenuItem(menu));
            Controls.Add(canvas);
            Controls.Add(MainMenuStrip);
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = canvas;
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
        public GH_Document OldDocument { get; }
        public GH_Document NewDocument { get; }
        public GH_CanvasDocumentChangedEventArgs(GH_Document oldDocument, GH_Document newDocument) { OldDocument = oldDocument; NewDocument = newDocument; }
    }

    public class GH_Viewport
    {
        readonly Control owner;
        public GH_Viewport(Control owner) { this.owner = owner; }
        public float Zoom { get; set; } = 1f;
        /// <summary>
        /// Zoom and panning are ignored: the region is the control's client area at the origin,
        /// whereas Grasshopper reports it in canvas coordinates.
        /// </summary>
        public RectangleF VisibleRegion => new RectangleF(PointF.Empty, owner.ClientSize);
    }

    public class GH_Canvas : Control
    {
        GH_Document document;

        public GH_Canvas() { Viewport = new GH_Viewport(this); }

        public GH_Viewport Viewport { get; }

        public event Action<GH_Canvas, GH_CanvasDocumentChangedEventArgs> DocumentChanged;

        public GH_Document Document
        {
            get => document;
            set
            {
                var old = document;
                document = value;
                if (old != value) DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs(old, value));
            }
        }
    }
}
