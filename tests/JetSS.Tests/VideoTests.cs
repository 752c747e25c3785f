/*
 * Tests video recording from the tray through the video dialog, the recording bar and the
 * ffmpeg-run recorder. Each result is checked with ffprobe's codec, width and height. A shell
 * script named explorer.exe is put first on PATH to record the reveal-in-folder call that follows
 * a finished recording.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace JetSS.Tests;

public class VideoTests : UiTest
{
    /// <summary>
    /// A fresh folder per test instance, with a non-ASCII file name.
    /// </summary>
    private readonly string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "JetSS-video-" + Guid.NewGuid())).FullName, "kayıt.mp4");
    private readonly string shown = Path.Combine(Path.GetTempPath(), "JetSS-explorer-" + Guid.NewGuid());

    /// The explorer.exe on PATH notes what it was asked to show.
    public VideoTests()
    {
        var folder = Directory.CreateDirectory(shown + "-bin").FullName;
        // The script writes its arguments into the file at shown, which a test then reads.
        File.WriteAllText(Path.Combine(folder, "explorer.exe"), $"#!/bin/sh\necho \"$@\" > \"{shown}\"\n");
        Gui.Run("chmod", $"+x \"{folder}/explorer.exe\"");
        // Prepending changes PATH for the whole test process, so this script is found before any
        // other explorer.exe.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// Fills in the video dialog (0 full screen, 1 region, 2 window) and saves to path.
    private void Record(JetContext context, int kind, bool systemAudio = false, WindowTarget? window = null)
    {
        Gui.When<VideoDialog>(dialog =>
        {
            var boxes = Gui.All(dialog).OfType<ComboBox>().ToList();
            boxes[0].SelectedIndex = kind;
            // Matches by Title only, so callers can pass a WindowTarget with a zero handle.
            if (window is not null) boxes[2].SelectedItem = boxes[2].Items.Cast<WindowTarget>().First(x => x.Title == window.Title);
            Gui.All(dialog).OfType<CheckBox>().First(x => x.Text.StartsWith("Sistem sesi")).Checked = systemAudio;
            // Registered inside the dialog handler so that it catches the save dialog opened by
            // the start button.
            Gui.SaveAs(path);
            Gui.Click(dialog, "Kaydı başlat…");
        });
        Gui.MenuItem(context, "Video kaydı").PerformClick();
    }

    /// The recording bar's texts, until the clock has run a second.
    private static HashSet<string> Recording()
    {
        var status = Gui.All(Gui.Open<RecordingBar>()).OfType<Label>().Single();
        HashSet<string> seen = [];
        // Collects every text shown, so the countdown text can be checked later; it stops once the
        // clock reads past 00:00:00.
        Gui.Pump(() => { seen.Add(status.Text); return status.Text.StartsWith("● ") && status.Text != "● 00:00:00"; });
        return seen;
    }

    private string Probe(JetContext context)
    {
        // The recorder clears busy only after ffmpeg has finished the file; a 30-second limit
        // allows for encoding time.
        Gui.Pump(() => !Gui.Field<bool>(context, "busy"), 30);
        // For the video stream this prints a line such as "h264,200,150".
        using var ffprobe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -select_streams v -show_entries stream=codec_name,width,height -of csv=p=0 \"{path}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        return ffprobe.StandardOutput.ReadToEnd().Trim();
    }

    [Fact]
    public void FullScreenRecordsToMp4UntilStopped()
    {
        var context = Start();
        Record(context, 0);
        Assert.Contains("Kayıt 3 saniye sonra…", Recording());
        // Menu item 3 becomes the stop/cancel item while a recording runs.
        Assert.Equal("Kaydı durdur / iptal et", Gui.Field<NotifyIcon>(context, "tray").ContextMenuStrip!.Items[3].Text);
        Gui.Click(Gui.Open<RecordingBar>(), "Durdur");
        // At quality 0 the output size is the primary screen fitted as in VideoGeometry.Fit, with
        // even sides.
        var size = VideoGeometry.Fit(Screen.PrimaryScreen!.Bounds.Size, 0);
        Assert.Equal($"h264,{size.Width},{size.Height}", Probe(context));
        // After a successful recording, explorer is asked to show the file selected.
        Assert.Equal("/select, " + path, File.ReadAllText(shown).Trim());
        Assert.False(Settings.Load().SystemAudio);
        Assert.Empty(Application.OpenForms.OfType<RecordingBar>());
    }

    [Fact]
    public void RegionRecordsOnlyTheDraggedPart()
    {
        var context = Start();
        Gui.When<RegionSelector>(selector => Gui.Drag(selector, new(300, 200), new(100, 50)));
        Record(context, 1);
        Recording();
        Gui.MenuItem(context, "Kaydı durdur").PerformClick();
        // The 200×150 region from the backward drag is recorded at exactly that size.
        Assert.Equal("h264,200,150", Probe(context));
    }

    [Fact]
    public void WindowRecordsThatWindowUntilTheHotkey()
    {
        using var xlogo = Process.Start("xlogo", "-geometry 120x90+40+40");
        Gui.Pump(() => Native.Windows().Any(x => x.Title == "xlogo"));
        var context = Start();
        Record(context, 2, window: new(IntPtr.Zero, "xlogo"));
        Recording();
        // The default video hotkey, sent as a real key press, stops the recording.
        Gui.Run("xdotool", "key ctrl+alt+shift+g");
        Assert.Equal("h264,120,90", Probe(context));
        xlogo.Kill();
    }

    [Fact]
    public void SuspendCancelsTheCountdownAndSessionLockStopsTheRecording()
    {
        var context = Start();
        Record(context, 0);
        Gui.Open<RecordingBar>();
        // Suspending during the countdown cancels it before ffmpeg writes anything, so no file
        // exists.
        Gui.Call(context, "PowerChanged", null!, new PowerModeChangedEventArgs(PowerModes.Suspend));
        Gui.Pump(() => !Gui.Field<bool>(context, "busy"));
        Assert.False(File.Exists(path));

        Record(context, 0);
        Recording();
        // A session lock stops a running recording and keeps the finished file.
        Gui.Call(context, "SessionChanged", null!, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
        Assert.StartsWith("h264,", Probe(context));
    }

    [Fact]
    public void QuitFinishesTheRecordingFirst()
    {
        var context = Start();
        Record(context, 0);
        Recording();
        var ended = false;
        context.ThreadExit += (_, _) => ended = true;
        // Quitting waits for the recording to be finished, and ThreadExit follows only after that.
        Gui.Quit(context);
        Gui.Pump(() => ended, 30);
        Assert.StartsWith("h264,", Probe(context));
    }

    [Fact]
    public void SystemSoundWithoutAnOutputDeviceIsRefused()
    {
        var context = Start();
        string? message = null;
        Gui.Message(text => message = text);
        Record(context, 0, systemAudio: true);
        Gui.Pump(() => message is not null);
        // The test expects no output device to be found here, so the dialog refuses before
        // anything is recorded.
        Assert.StartsWith("Ses çıkış aygıtı bulunamadı.", message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void FailedRecordingKeepsANamedRecoveryFile()
    {
        var context = Start();
        string? message = null;
        Gui.Message(text => message = text);
        Record(context, 0);
        Recording();
        // Killing ffmpeg mid-recording makes it fail. The message must name a recovery file in the
        // target folder, and the target path itself must stay absent.
        foreach (var ffmpeg in Process.GetProcessesByName("ffmpeg")) ffmpeg.Kill();
        Gui.Pump(() => message is not null);
        var recovery = message!.Split('\n').First(x => x.Contains("JetSS-kurtarma-"));
        Assert.Contains("Kurtarma dosyası", message);
        Assert.Equal(Path.GetDirectoryName(path), Path.GetDirectoryName(recovery));
        Assert.True(File.Exists(recovery));
        Assert.False(File.Exists(path));
    }
}
