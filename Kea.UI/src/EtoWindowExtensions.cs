using Eto.Forms;
using Rhino.UI;
using System;
using System.Drawing;

namespace Kea.UI
{
  /// <summary>
  /// Eto sizes and positions are logical pixels; Grasshopper and WinForms screen rectangles are
  /// physical pixels, and scale is the factor between them.
  /// </summary>
  public static class EtoWindowExtensions
  {
    /// <summary>
    /// Centres the window over a rectangle given in physical pixels. At scale 1.5 a 1500-wide
    /// editor at left 300 becomes 1000 logical at left 200.
    /// </summary>
    public static void PositionOverGrasshopper(
      this Form window,
      double ghWindowLeft,
      double ghWindowTop,
      double ghWindowWidth,
      double ghWindowHeight)
    {
      var scale = Screen.PrimaryScreen.LogicalPixelSize;

      var logicalGhLeft = ghWindowLeft / scale;
      var logicalGhTop = ghWindowTop / scale;
      var logicalGhWidth = ghWindowWidth / scale;
      var logicalGhHeight = ghWindowHeight / scale;

      // Already logical, so these are not divided by scale.
      var logicalChatWidth = window.Width;
      var logicalChatHeight = window.Height;

      var logicalX = logicalGhLeft + (logicalGhWidth - logicalChatWidth) / 2;
      var logicalY = logicalGhTop + (logicalGhHeight - logicalChatHeight) / 2;

      window.Location = new Eto.Drawing.Point((int)logicalX, (int)logicalY);

      /////////////////////////////////////////////////////////////////////////
      // Adding some extra height to ensure the text box sizes itself correctly
      window.Height += (int)(18 / scale);

      /////////////////////////////////////////////////////////////////////////
      // Make sure Rhino brings it to the top of Grasshopper too
      window.Owner = RhinoEtoApp.MainWindow;
    }

    /// <summary>
    /// Places the window to the left of the reference rectangle, or to its right when the left side
    /// would leave the working area.
    /// </summary>
    public static void PositionBeside(
  this Form window,
  RectangleF referenceScreenRect,
  int offset = 10)
    {
      var scale = Eto.Forms.Screen.PrimaryScreen.LogicalPixelSize;

      int refLeft = (int)(referenceScreenRect.Left);
      int refTop = (int)(referenceScreenRect.Top);
      int refRight = refLeft + (int)(referenceScreenRect.Width);

      var activeScreen = System.Windows.Forms.Screen.FromPoint(new Point(refLeft, refTop)).WorkingArea;

      // Try the left side of the reference window in physical pixels
      int leftOfReference = refLeft - (int)(window.Width * scale) - offset;

      // If there is no room on the left, go to the right
      int rightOfReference = refRight + offset;
      // Only the left edge of the screen is checked; the right-hand placement is not clamped.
      int newLeft = (leftOfReference < activeScreen.Left) ? rightOfReference : leftOfReference;

      // Set final position in logical pixels
      window.Location = new Eto.Drawing.Point(
          (int)(newLeft / scale),
          (int)(refTop / scale) - window.Height / 2
      );
    }

    /// <summary>
    /// Returns a point in physical pixels beside this window, at its vertical centre.
    /// </summary>
    public static PointF GetCanvasLocationBeside(this Form window, int gap = 20)
    {
      var scale = Eto.Forms.Screen.PrimaryScreen.LogicalPixelSize;

      // Convert Eto logical coords/sizes to physical device pixels.
      int physLeft = (int)(window.Location.X * scale);
      int physTop = (int)(window.Location.Y * scale);
      int physWidth = (int)(window.Width * scale);
      int physHeight = (int)(window.Height * scale);

      int physRight = physLeft + physWidth;
      int physBottom = physTop + physHeight;
      int physCenterY = physBottom + (physTop - physBottom) / 2;

      var activeScreen = System.Windows.Forms.Screen.FromPoint(new Point(physLeft, physTop)).WorkingArea;

      int rightOfWindow = physRight + gap;
      int leftOfWindow = physLeft - gap;
      // 160 physical pixels are kept free left of the gap; if that space goes past the screen
      // edge, the point goes to the right of the window.
      int canvasX = (leftOfWindow - 160) >= activeScreen.Left
          ? (leftOfWindow - 160)
          : rightOfWindow;

      return new PointF(canvasX, physCenterY);
    }
  }
}
