/*
 * Runs the tray app. It builds the notify-icon menu, sends hotkeys and menu clicks to screenshot
 * or video actions, and tears everything down on exit. One busy flag lets only one capture or
 * modal dialog run at a time, and quitting blocks new work once shutdown starts. A screenshot
 * hides the open forms, captures, then opens an Editor. A video goes through a dialog, an optional
 * region pick and a VideoService recording with a RecordingBar. A timer and the service's status
 * event both refresh the tooltip, bar and menu label, and suspend or lock stops a recording.
 */
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace JetSS;

/// Tray composition root: actions, recording state, hotkeys.
internal sealed class JetContext : ApplicationContext
{
    private readonly NotifyIcon tray;
    private readonly Settings settings = Settings.Load();
    private readonly HotKeys hotkeys = new();
    private readonly Form dispatcher = new() { ShowInTaskbar = false }; // STA UI thread
    private readonly VideoService video = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };
    private readonly List<Editor> editors = [];
    /// <summary>
    /// busy stays true for the whole of a capture, dialog or recording, so a second action is
    /// dropped. quitting is set once Quit commits and blocks every new action.
    /// </summary>
    private bool busy, quitting;
    /// <summary>
    /// Held so Quit can wait for a running recording to finish before disposing anything.
    /// </summary>
    private Task? videoTask;
    /// <summary>
    /// Last text pushed by the video service's StatusChanged, read by UpdateStatus on every timer
    /// tick.
    /// </summary>
    private string videoStatus = "";
    private RecordingBar? recordingBar;

    public JetContext()
    {
        // Create the hidden window first so its SynchronizationContext marshals
        // every worker completion back onto the UI thread.
        _ = dispatcher.Handle;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

        tray = new NotifyIcon { Icon = UI.LoadIcon(), Text = "JetSS — Ekran görüntüsü ve video", Visible = true };
        RebuildMenu();
        tray.DoubleClick += (_, _) =>
        {
            if (video.Busy) StopVideo();
            else OpenSettings();
        };

        hotkeys.Pressed += kind => RunAction(kind);
        // Resume returns the shortcuts that could not be registered. They are reported only after
        // the message loop starts.
        var failures = hotkeys.Resume(settings);
        video.StatusChanged += text =>
        {
            videoStatus = text;
            UpdateStatus();
        };
        timer.Tick += (_, _) => UpdateStatus();
        timer.Start();
        SystemEvents.PowerModeChanged += PowerChanged;
        SystemEvents.SessionSwitch += SessionChanged;

        // Posting to the hidden window's queue delays the welcome dialog and the failure message
        // until the message loop pumps, after the constructor has returned.
        dispatcher.BeginInvoke(() =>
        {
            if (!settings.HasWelcomed)
            {
                settings.HasWelcomed = true;
                UI.Save(settings);
                ShowAbout(first: true);
            }
            if (failures.Count > 0)
                MessageBox.Show("Şu kısayollar kaydedilemedi; Ayarlar’dan değiştir:\n" + string.Join("\n", failures), "JetSS");
        });
    }

    private void RebuildMenu()
    {
        // The old menu is disposed only after the new one is attached, so the tray always has a
        // menu.
        var old = tray.ContextMenuStrip;
        var menu = new ContextMenuStrip();
        foreach (var kind in Enum.GetValues<ActionKind>())
        {
            var item = new ToolStripMenuItem(UI.Title(kind) + "   " + settings.ShortcutFor(kind));
            item.Click += (_, _) => RunAction(kind);
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Ayarlar…", null, (_, _) => OpenSettings());
        menu.Items.Add("JetSS hakkında", null, (_, _) => ShowAbout());
        menu.Items.Add("Çıkış", null, async (_, _) => await Quit());
        tray.ContextMenuStrip = menu;
        old?.Dispose();
    }

    private void UpdateStatus()
    {
        // While recording, the plain recording status becomes a dot plus elapsed duration; other
        // statuses pass through. When idle, the default tooltip returns.
        var text = video.Busy
            ? (videoStatus == "Kaydediliyor" ? "● " + video.Duration : videoStatus)
            : "JetSS — Ekran görüntüsü ve video";
        tray.Text = text.Length > 63 ? text[..63] : text;
        recordingBar?.SetStatus(text);
        // The Count guard avoids indexing past the end. Index 3 is relabelled as stop/cancel
        // during a recording and back to the video title afterwards.
        if (tray.ContextMenuStrip is { Items.Count: > 3 } menu)
            menu.Items[3].Text = video.Busy ? "Kaydı durdur / iptal et" : UI.Title(ActionKind.Video) + "   " + settings.ShortcutFor(ActionKind.Video);
    }

    /// Hide every visible window so it stays out of the capture.
    private List<Form> HideWindows()
    {
        var visible = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
        foreach (var f in visible) f.Hide();
        return visible;
    }

    private static void RestoreWindows(List<Form> windows)
    {
        foreach (var f in windows)
            if (!f.IsDisposed) f.Show();
    }

    /// <summary>
    /// The task is discarded by the hotkey and menu handlers, so every failure must be caught in
    /// here or in RunVideo.
    /// </summary>
    private async Task RunAction(ActionKind kind)
    {
        if (quitting) return;
        // The video action toggles: a second press while recording stops it, even though busy is
        // still true.
        if (kind == ActionKind.Video && video.Busy)
        {
            StopVideo();
            return;
        }
        if (busy) return;
        busy = true;
        if (kind == ActionKind.Video)
        {
            // busy is cleared only after the whole recording, including the file-open step, has
            // finished.
            videoTask = RunVideo();
            await videoTask;
            videoTask = null;
            busy = false;
            return;
        }
        // Read before hiding windows, so a region or screen capture targets the monitor the user
        // was pointing at.
        var monitor = Screen.FromPoint(Control.MousePosition); // the screen under the cursor
        var hidden = HideWindows();
        try
        {
            await Task.Delay(180); // let the compositor drop our layered windows
            Bitmap? image = null;
            if (kind == ActionKind.Region)
            {
                using var selector = new RegionSelector(monitor);
                if (selector.ShowDialog() == DialogResult.OK) image = selector.SelectedImage();
            }
            else if (kind == ActionKind.Screen)
            {
                image = Capture.ScreenImage(monitor.Bounds);
            }
            else
            {
                using var picker = new WindowPicker();
                if (picker.ShowDialog() == DialogResult.OK && picker.Selected is { } target)
                    image = await Capture.WindowImage(target);
            }
            // Returning here on a cancelled selection still runs the finally block, which brings
            // the hidden forms back.
            if (image is null) return;
            var editor = new Editor(image);
            editors.Add(editor);
            // Removing on close keeps the list to open editors only, which is what Quit closes.
            editor.FormClosed += (_, _) => editors.Remove(editor);
            // Restoring before the editor is shown lets the editor open on top of the earlier
            // forms.
            RestoreWindows(hidden);
            editor.Show();
            editor.Activate();
            if (settings.AutoCopy) await editor.Copy();
        }
        catch (Exception ex) { UI.Error(ex); }
        finally
        {
            RestoreWindows(hidden);
            busy = false;
        }
    }

    private async Task RunVideo()
    {
        // Starts empty so the finally block can restore safely when the dialog is cancelled before
        // anything was hidden.
        List<Form> hidden = [];
        try
        {
            using var dialog = new VideoDialog(settings);
            if (dialog.ShowDialog() != DialogResult.OK || dialog.Request is not { } request) return;
            hidden = HideWindows();
            await Task.Delay(180);
            if (dialog.SelectRegion)
            {
                using var selector = new RegionSelector(request.Screen);
                if (selector.ShowDialog() != DialogResult.OK) return;
                // The record copy keeps every other request field and swaps in the selected pixel
                // rectangle.
                request = request with { Region = selector.SelectedPixels };
            }
            var bar = new RecordingBar(StopVideo);
            recordingBar = bar;
            bar.FormClosed += (_, _) =>
            {
                // The identity check stops a closing older bar from clearing the field once a
                // newer bar holds it.
                if (ReferenceEquals(recordingBar, bar)) recordingBar = null;
            };
            bar.Show();
            var path = await video.RecordAsync(request);
            // Explorer is opened with the new file selected, unless the app is shutting down.
            if (path is not null && !quitting)
                Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select,", path } });
        }
        catch (Exception ex) { UI.Error(ex); }
        finally
        {
            // Closes the bar on every exit path, including errors and a cancelled region
            // selection.
            recordingBar?.Close();
            recordingBar?.Dispose();
            recordingBar = null;
            RestoreWindows(hidden);
            // Rebuilt so the video entry's label and shortcut text match the idle state again.
            RebuildMenu();
        }
    }

    private void StopVideo()
    {
        try { video.Stop(); }
        catch (Exception ex) { UI.Error(ex); }
    }

    private void OpenSettings()
    {
        // Shares the busy flag with captures, so settings cannot open mid-capture and a capture
        // cannot start while settings are open.
        if (busy || quitting) return;
        busy = true;
        try
        {
            using var dialog = new SettingsDialog(settings, hotkeys);
            dialog.ShowDialog();
        }
        finally
        {
            busy = false;
            // Rebuilt because the dialog may have changed shortcuts shown in the menu labels.
            RebuildMenu();
        }
    }

    private void ShowAbout(bool first = false)
    {
        if (busy || quitting) return;
        busy = true;
        try
        {
            using var dialog = new AboutDialog(first);
            dialog.ShowDialog();
        }
        finally { busy = false; }
    }

    private void PowerChanged(object? _, PowerModeChangedEventArgs e)
    {
        // BeginInvoke moves StopVideo onto the hidden window's UI thread whatever thread raised
        // the system event.
        if (e.Mode == PowerModes.Suspend) dispatcher.BeginInvoke(StopVideo);
    }

    private void SessionChanged(object? _, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock) dispatcher.BeginInvoke(StopVideo);
    }

    private async Task Quit()
    {
        if (quitting) return;
        // A running recording can be stopped for exit, but an open selector or dialog blocks
        // quitting.
        if (busy && !video.Busy)
        {
            MessageBox.Show("Açık seçim veya ayar penceresini kapatıp tekrar dene.", "JetSS");
            return;
        }
        quitting = true;
        try
        {
            video.Stop();
            // Waiting here lets RunVideo's finally block close the bar and restore windows before
            // disposal.
            if (videoTask is not null) await videoTask;
        }
        catch (Exception ex)
        {
            // On failure the app stays alive and usable, so quitting is reset.
            quitting = false;
            UI.Error(ex);
            return;
        }
        timer.Stop();
        hotkeys.Dispose();
        tray.Visible = false;
        tray.Dispose();
        // SystemEvents are static, so the handlers must be removed or they keep this context
        // referenced.
        SystemEvents.PowerModeChanged -= PowerChanged;
        SystemEvents.SessionSwitch -= SessionChanged;
        // Iterates a copy because each editor's FormClosed handler removes it from the list during
        // the loop.
        foreach (var editor in editors.ToArray()) editor.Close();
        dispatcher.Dispose();
        timer.Dispose();
        ExitThread();
    }
}
