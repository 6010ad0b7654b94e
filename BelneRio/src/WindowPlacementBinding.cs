using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace BelneRio;

/// <summary>
/// Restores a form's window placement from a JSON file next to the log when the form loads, and saves it
/// again when the form is first shown, after each move or resize, and when it closes. The maximized state is
/// tracked through a <see cref="Form.Resize"/> handler, while minimized bounds are never recorded.
/// </summary>
internal static class WindowPlacementBinding
{
    /// <summary>Loads the named window placement, or <c>null</c> when it doesn't exist or can't be read.</summary>
    public static WindowPlacement? Load(string fileName)
    {
        // The placement file sits in the same directory as the log file.
        string path = Path.Combine(Path.GetDirectoryName(Log.FilePath)!, fileName);

        try { return WindowPlacement.Load(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Write("Could not restore window placement: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Restores the form's saved placement (if any), then keeps it saved from then on. When
    /// <paramref name="startMinimized"/> is set, the window opens minimized.
    /// </summary>
    /// <param name="fitContent">Runs when the form loads, and again after the saved bounds are applied, so the
    /// window is sized over its content before it renders. When set, the form's current height is passed on
    /// when fitting the saved placement.</param>
    /// <param name="appIsClosing">When set, the form records whether it was open: a close while the app is
    /// shutting down records the window as open, a close by the user records it as closed.</param>
    /// <param name="restoreMinimized">When set, a window that was minimized when it was last saved comes up
    /// minimized too.</param>
    public static void Attach(Form form, string fileName, bool startMinimized = false, Action? fitContent = null, Func<bool>? appIsClosing = null,
                              bool restoreMinimized = false)
    {
        string path = Path.Combine(Path.GetDirectoryName(Log.FilePath)!, fileName);
        WindowPlacement? lastSaved = Load(fileName);
        // A saved maximized state is dropped for forms that cannot be maximized.
        bool maximized = (lastSaved?.Maximized ?? false) && form.MaximizeBox;
        bool trackOpen = appIsClosing != null;
        bool ready = false;

        // Manual positioning keeps the bounds set in Load from being overridden by the default
        // start position.
        if (lastSaved != null)
            form.StartPosition = FormStartPosition.Manual;

        form.Load += (_, _) =>
        {
            fitContent?.Invoke();

            if (lastSaved != null)
            {
                // Falls back to the form's own screen when no primary screen is reported.
                Rectangle working = (Screen.PrimaryScreen ?? Screen.FromControl(form)).WorkingArea;

                // When fitContent is set, the height it just produced is passed to Fit instead of
                // only the saved height.
                form.Bounds = lastSaved.Fit(form.MinimumSize,
                                            Screen.AllScreens.Select(s => s.WorkingArea).ToArray(),
                                            working,
                                            fitContent != null ? form.Height : null);

                // The content is fitted again because the applied bounds may have changed what it
                // needs.
                fitContent?.Invoke();
            }

            if (maximized)
                form.WindowState = FormWindowState.Maximized;

            // Applied after maximizing so minimized wins, while the maximized flag is still kept
            // for saving.
            if (startMinimized || restoreMinimized && (lastSaved?.Minimized ?? false))
                form.WindowState = FormWindowState.Minimized;

            // Set last so Resize events raised by the state changes above neither update maximized
            // nor trigger a save.
            ready = true;
        };

        // Track the maximized state as it changes, but ignore the minimized state so the last
        // non-minimized state is kept.
        form.Resize += (_, _) =>
        {
            if (ready && form.WindowState != FormWindowState.Minimized)
                maximized = form.WindowState == FormWindowState.Maximized;
        };

        // Save the placement. The saved bounds are kept in restored form, so while maximized or minimized the
        // normal placement is what gets stored. Save only when the placement actually changed.
        void save(bool isOpen)
        {
            if (!ready)
                return;

            // RestoreBounds gives the normal-state rectangle while maximized or minimized.
            Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;

            WindowPlacement placement = new(bounds.X, bounds.Y, bounds.Width, bounds.Height, maximized)
            {
                IsOpen = trackOpen && isOpen,
                Minimized = form.WindowState == FormWindowState.Minimized,
            };

            // When only some fields differ, the whole placement is written again.
            if (!placement.IsValid || placement == lastSaved)
                return;

            try
            {
                placement.Save(path);
                // Updated only after a successful write, so a failed save is retried on the next
                // change.
                lastSaved = placement;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Write("Could not save window placement: " + ex.Message);
            }
        }

        // Without open tracking there is nothing new to record until the user moves or resizes the
        // window.
        form.Shown += (_, _) => { if (trackOpen) save(true); };
        form.ResizeEnd += (_, _) => save(true);

        form.FormClosing += (_, e) =>
        {
            // Only handlers attached earlier can have cancelled the close; in that case the window
            // stays open and nothing is recorded.
            if (e.Cancel)
                return;

            bool appClosing = appIsClosing?.Invoke() ?? false;

            // A close driven by the app, by Windows shutting down or by the owner form closing leaves the window
            // recorded as open; a close by the user records it as closed.
            if (!appClosing)
            {
                CloseReason reason = e.CloseReason;

                appClosing = reason is CloseReason.ApplicationExitCall or CloseReason.FormOwnerClosing
                                    or CloseReason.WindowsShutDown;
            }

            save(appClosing);
        };
    }
}
