/*
 * Decides whether a loaded DefinitionLibrary.Api assembly offers a public static ShowPublishDialog
 * method, and launches publishing through it. IsPublishButtonVisible searches loaded assemblies
 * once, then caches both the answer and the method it found. LaunchDefinitionLibraryPublish uses
 * that method only after the property has been read. Otherwise, on Windows, it opens the host's
 * WinForms Library menu and clicks its Publish item. If no form has a Library menu, it shows a
 * modeless dialog pointing to PackageManager.
 */
using Kea.Shared;
using Rhino;
using Rhino.UI;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Kea.UI
{
  public static class DefinitionLibraryBridge
  {
    /// <summary>
    /// Both flags are evaluated once, at type initialization; only IsWindows gates launching.
    /// </summary>
    public static bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public static bool IsMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Set only by the IsPublishButtonVisible getter, so it stays null until that property is read.
    /// </summary>
    static MethodInfo showDefinitionLibraryPublishWindowFn = null;

    /// <summary>
    /// Null means the assemblies have not been searched yet; once set, the search never runs again,
    /// so an assembly loaded later is not seen.
    /// </summary>
    static bool? _isPublishButtonVisible = null;
    public static bool IsPublishButtonVisible
    {
      get
      {
        try
        {
          if (!_isPublishButtonVisible.HasValue)
          {
            // Matches the simple assembly name among assemblies already loaded in this domain;
            // nothing is loaded here.
            var defLibraryAssembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "DefinitionLibrary.Api");

            if (defLibraryAssembly is null)
              _isPublishButtonVisible = false;
            else
            {
              // A missing type yields null through ?., so visibility becomes false without
              // throwing.
              var visibilityCheckFn = defLibraryAssembly.GetType("DefinitionLibrary.Api.DefinitionLibraryApi")
                  ?.GetMethod("ShowPublishDialog", BindingFlags.Static | BindingFlags.Public);

              showDefinitionLibraryPublishWindowFn = visibilityCheckFn;
              _isPublishButtonVisible = visibilityCheckFn != null;
            }
          }

          return _isPublishButtonVisible.Value;
        }
        catch
        {
          // A failure leaves the cache unset if it happens before assignment, so the next read
          // searches again.
          return false;
        }
      }
    }

    public static bool LaunchDefinitionLibraryPublish(object parentWindowObj, ILogger logger)
    {
      // Returns false before the cast, so on macOS neither path runs.
      if (!IsWindows) return false;
      var parentWindow = (Eto.Forms.Window)parentWindowObj;

      // HasValue is false unless IsPublishButtonVisible was read earlier; in that case the menu
      // fallback runs even when the API exists.
      if (_isPublishButtonVisible.HasValue && _isPublishButtonVisible.Value && showDefinitionLibraryPublishWindowFn != null)
      {
        // If the call throws, the exception is logged and execution falls through to return false.
        try { showDefinitionLibraryPublishWindowFn?.Invoke(null, new object[] { parentWindow }); return true; }
        catch (Exception ex)
        {
          logger?.Log("Unable to aunch DefinitionLibrary publish dialog", ex);
        }
      }
      else
      {
        // The first open form with a MenuStrip holding an item whose text is exactly Library is
        // used.
        foreach (Form form in Application.OpenForms)
        {
          var menuStrip = form.Controls.OfType<MenuStrip>().FirstOrDefault();
          if (menuStrip != null)
          {
            var libraryMenu = menuStrip.Items.OfType<ToolStripMenuItem>().FirstOrDefault(item => item.Text == "Library");
            if (libraryMenu != null)
            {
              EventHandler onDropDownOpened = null;
              // The handler is declared before it is assigned so it can unsubscribe itself and run
              // only once.
              onDropDownOpened = (obj, e) =>
              {
                libraryMenu.DropDownOpened -= onDropDownOpened;
                // Takes the first enabled item whose text starts with Publish; the dropdown is
                // hidden whether or not one is found.
                var publishItem = libraryMenu.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(sub => sub.Text.StartsWith("Publish") && sub.Enabled);

                libraryMenu.DropDown.Hide();

                if (publishItem != null)
                {
                  // The parent window closes first, and a one-shot 50 ms timer defers the click to
                  // a later message-loop tick.
                  parentWindow.Close();
                  var timer = new System.Windows.Forms.Timer { Interval = 50 };
                  timer.Tick += (s, args) =>
                  {
                    timer.Stop();
                    timer.Dispose();
                    publishItem.PerformClick();
                  };
                  timer.Start();
                }
              };
              libraryMenu.DropDownOpened += onDropDownOpened;

              libraryMenu.ShowDropDown();
              // True only means the dropdown was opened; a missing Publish item produces no
              // feedback.
              return true;
            }
          }
        }

        // Reached only when no open form has a Library menu.
        ShowInstallDialog(parentWindow);
      }

      return false;
    }

    /// <summary>
    /// Builds a topmost, modeless WinForms dialog; Show returns immediately, and the handlers below
    /// do the work.
    /// </summary>
    static void ShowInstallDialog(Eto.Forms.Window parentWindow)
    {
      var dialog = new Form
      {
        Text = "Enable the selected script to be saved in a shared library",
        Width = 440,
        Height = 210,
        FormBorderStyle = FormBorderStyle.FixedDialog,
        StartPosition = FormStartPosition.CenterScreen,
        MaximizeBox = false,
        MinimizeBox = false,
        TopMost = true
      };

      var text = new Label
      {
        Text = "Install the DefinitionLibrary plug-in to enable you to publish to a versioned, searchable library in the cloud.",
        AutoSize = false,
        Width = 400,
        Height = 40,
        Top = 15,
        Left = 10
      };

      var linkInstall = new LinkLabel
      {
        Text = "Open PackageManager",
        AutoSize = true,
        Top = 60,
        Left = 10
      };
      var prereleaseLabel = new Label
      {
        Text = "To access pre-release versions of packages, please ensure the \"Include pre-releases\" checkbox is selected in the Package Manager.",
        AutoSize = false,
        Width = 400,
        Height = 30,
        Top = 90,
        Left = 10
      };

      // The button is centered using the client width derived from the dialog's 440-pixel Width.
      var closeButton = new Button
      {
        Text = "Close",
        Width = 80,
        Height = 28,
        Top = 130,
        Left = (dialog.ClientSize.Width - 80) / 2
      };
      closeButton.Click += (sender, args) => dialog.Close();

      // Closes both windows, then a 50 ms timer runs the PackageManager search on a later tick.
      linkInstall.Click += (sender, args) =>
      {
        dialog.Close();
        parentWindow.Close();

        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
          timer.Stop();
          timer.Dispose();
          RhinoApp.RunScript("-_PackageManager _Search DefinitionLibrary", false);
        };
        timer.Start();
      };

      dialog.Controls.Add(text);
      dialog.Controls.Add(linkInstall);
      dialog.Controls.Add(prereleaseLabel);
      dialog.Controls.Add(closeButton);

      dialog.Show();
    }
  }
}
