// Stand-in for ScreenRecorderLib, the Windows-only recorder that JetSS's Capture.cs and VideoService.cs
// use, for running JetSS on X11. It holds only the types and members those files call. A snapshot copies
// the window's pixels from the X screen into a PNG; a video is recorded by Debian's ffmpeg (x11grab,
// H.264, AAC from PulseAudio).
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenRecorderLib;

/// <summary>
/// Snapshots are written synchronously inside Record, so OnRecordingComplete fires before Record
/// returns. Videos run as an ffmpeg child process that Record starts. Its standard-error lines
/// raise OnStatusChanged, and the last six error lines are kept for OnRecordingFailed. Stop asks
/// ffmpeg to finish by sending q, and Dispose kills it. Any exception thrown while starting reaches
/// the caller only as OnRecordingFailed.
/// </summary>
public enum RecorderMode { Video, Snapshot }
public enum RecorderStatus { Recording }
public enum RecorderApi { WindowsGraphicsCapture }
public enum ImageFormat { PNG }
public enum StretchMode { Uniform }
public enum AudioChannels { Stereo = 2 }
public enum AudioBitrate { bitrate_192kbps = 192 }
public enum H264BitrateControlMode { Quality }

public abstract class RecordingSourceBase
{
    /// <summary>
    /// Ignored by this stub: the pointer in a video follows MouseOptions.IsMousePointerEnabled, and
    /// snapshots never show it. ScreenRecorderLib instead uses this per-source flag to decide
    /// whether to capture the cursor.
    /// </summary>
    public bool IsCursorCaptureEnabled { get; set; }
    /// The area of the X screen that the source covers, in root coordinates.
    internal abstract Rectangle Bounds { get; }
}

public sealed class WindowRecordingSource(IntPtr handle) : RecordingSourceBase
{
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rectangle);

    internal override Rectangle Bounds => GetWindowRect(handle, out RECT r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : throw new InvalidOperationException("Window not found.");
}

public sealed class DisplayRecordingSource(string deviceName) : RecordingSourceBase
{
    /// <summary>
    /// Ignored here, whereas in ScreenRecorderLib it selects the capture API used for the display.
    /// </summary>
    public RecorderApi RecorderApi { get; set; }
    /// Relative to the display's origin.
    public ScreenRect? SourceRect { get; set; }

    internal override Rectangle Bounds
    {
        get
        {
            var display = (Screen.AllScreens.FirstOrDefault(x => x.DeviceName == deviceName) ?? throw new InvalidOperationException("Display not found: " + deviceName)).Bounds;
            return SourceRect is { } r ? new Rectangle(display.X + r.Left, display.Y + r.Top, r.Width, r.Height) : display;
        }
    }
}

public sealed record ScreenRect(int Left, int Top, int Width, int Height);
public sealed record ScreenSize(int Width, int Height);

public sealed class SourceOptions { public List<RecordingSourceBase> RecordingSources { get; set; } = []; }
public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
    public ScreenSize? OutputFrameSize { get; set; }
    public StretchMode Stretch { get; set; }
}
public sealed class SnapshotOptions { public ImageFormat SnapshotFormat { get; set; } }

public abstract class AudioSource
{
    /// The PulseAudio source that ffmpeg reads.
    internal abstract string Device { get; }
}
public sealed class LoopbackAudioSource : AudioSource
{
    public static LoopbackAudioSource Default { get; } = new();
    internal override string Device => "@DEFAULT_MONITOR@";
}
public sealed class CaptureAudioSource : AudioSource
{
    public static CaptureAudioSource Default { get; } = new();
    internal override string Device => "@DEFAULT_SOURCE@";
}
public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public AudioChannels Channels { get; set; } = AudioChannels.Stereo;
    public AudioBitrate Bitrate { get; set; } = AudioBitrate.bitrate_192kbps;
    public List<AudioSource> AudioSources { get; set; } = [];
    public float MasterVolume { get; set; } = 1;
}
public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; } = true;
    /// <summary>
    /// Ignored by this stub, so no click highlight is drawn, unlike ScreenRecorderLib, which marks
    /// mouse clicks when this is set.
    /// </summary>
    public bool IsMouseClicksDetected { get; set; }
}
public sealed class H264VideoEncoder { public H264BitrateControlMode BitrateMode { get; set; } }
public sealed class VideoEncoderOptions
{
    public H264VideoEncoder Encoder { get; set; } = new();
    /// 0 to 100, highest best.
    public int Quality { get; set; } = 70;
    public int Framerate { get; set; } = 30;
    public bool IsFixedFramerate { get; set; }
    /// No hardware encoder is reached here; libx264 encodes either way.
    public bool IsHardwareEncodingEnabled { get; set; }
    public bool IsMp4FastStartEnabled { get; set; }
}
public sealed class RecorderOptions
{
    public SourceOptions SourceOptions { get; set; } = new();
    public OutputOptions OutputOptions { get; set; } = new();
    public SnapshotOptions SnapshotOptions { get; set; } = new();
    public AudioOptions AudioOptions { get; set; } = new();
    public MouseOptions MouseOptions { get; set; } = new();
    public VideoEncoderOptions VideoEncoderOptions { get; set; } = new();
}

public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs { public string FilePath { get; } = filePath; }
public sealed class RecordingFailedEventArgs(string error) : EventArgs { public string Error { get; } = error; }
public sealed class RecordingStatusEventArgs(RecorderStatus status) : EventArgs { public RecorderStatus Status { get; } = status; }

public sealed class Recorder : IDisposable
{
    private readonly RecorderOptions options;
    private Process? ffmpeg;
    private readonly Queue<string> errors = new();

    private Recorder(RecorderOptions options) => this.options = options;

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;
    /// <summary>
    /// Raised here only with Recording, once ffmpeg reports that it is encoding; ScreenRecorderLib
    /// also reports other states, such as Idle and Finishing.
    /// </summary>
    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;

    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    /// PulseAudio's monitor sources, which play back what the machine outputs.
    public static List<string> GetSystemAudioLoopbackDevices() => AudioDevices().Where(x => x.EndsWith(".monitor")).ToList();
    public static List<string> GetSystemAudioCaptureDevices() => AudioDevices().Where(x => !x.EndsWith(".monitor")).ToList();

    private static List<string> AudioDevices()
    {
        try
        {
            using var pactl = Process.Start(new ProcessStartInfo("pactl", "list short sources") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            var lines = pactl.StandardOutput.ReadToEnd().Split('\n');
            pactl.WaitForExit();
            return pactl.ExitCode == 0 ? lines.Select(x => x.Split('\t')).Where(x => x.Length > 1).Select(x => x[1]).ToList() : [];
        }
        catch (Exception) { return []; } // no PulseAudio client: no devices
    }

    public void Record(string path)
    {
        try
        {
            var source = options.SourceOptions.RecordingSources.Single();
            if (options.OutputOptions.RecorderMode == RecorderMode.Snapshot) Snapshot(source.Bounds, path);
            else Start(source, path);
        }
        catch (Exception e) { OnRecordingFailed?.Invoke(this, new(e.Message)); }
    }

    private void Snapshot(Rectangle bounds, string path)
    {
        using (var image = new Bitmap(bounds.Width, bounds.Height))
        {
            using (var g = Graphics.FromImage(image)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        OnRecordingComplete?.Invoke(this, new(path));
    }

    private void Start(RecordingSourceBase source, string path)
    {
        var bounds = source.Bounds;
        var video = options.VideoEncoderOptions;
        var audio = options.AudioOptions;
        var size = options.OutputOptions.OutputFrameSize ?? new(bounds.Width / 2 * 2, bounds.Height / 2 * 2);
        List<string> arguments = ["-hide_banner", "-y",
            "-f", "x11grab", "-framerate", video.Framerate.ToString(), "-draw_mouse", options.MouseOptions.IsMousePointerEnabled ? "1" : "0",
            "-video_size", $"{bounds.Width}x{bounds.Height}", "-i", $"{Environment.GetEnvironmentVariable("DISPLAY")}+{bounds.X},{bounds.Y}"];
        var sources = audio.IsAudioEnabled ? audio.AudioSources : [];
        foreach (var input in sources) arguments.AddRange(["-f", "pulse", "-i", input.Device]);
        if (sources.Count > 0)
        {
            var mix = string.Concat(sources.Select((_, i) => $"[{i + 1}:a]")) + $"amix=inputs={sources.Count},volume={audio.MasterVolume.ToString(CultureInfo.InvariantCulture)}[a]";
            arguments.AddRange(["-filter_complex", mix, "-map", "0:v", "-map", "[a]", "-c:a", "aac", "-b:a", $"{(int)audio.Bitrate}k", "-ac", ((int)audio.Channels).ToString()]);
        }
        // Uniform stretch: scaled to fit the frame, the rest filled.
        arguments.AddRange(["-vf", $"scale={size.Width}:{size.Height}:force_original_aspect_ratio=decrease,pad={size.Width}:{size.Height}:-1:-1",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", ((100 - video.Quality) * 51 / 100).ToString(), "-pix_fmt", "yuv420p"]);
        if (video.IsFixedFramerate) arguments.AddRange(["-r", video.Framerate.ToString()]);
        if (video.IsMp4FastStartEnabled) arguments.AddRange(["-movflags", "+faststart"]);
        arguments.Add(path);

        var process = new Process
        {
            StartInfo = new ProcessStartInfo("ffmpeg", string.Join(" ", arguments.Select(Quote))) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true },
            EnableRaisingEvents = true,
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            // ffmpeg prints this once its inputs are open and frames are being encoded.
            if (e.Data.StartsWith("Press [q]")) OnStatusChanged?.Invoke(this, new(RecorderStatus.Recording));
            else if (!e.Data.StartsWith("frame=")) lock (errors) { errors.Enqueue(e.Data); if (errors.Count > 6) errors.Dequeue(); }
        };
        process.Exited += (_, _) =>
        {
            process.WaitForExit(); // the rest of standard error
            if (process.ExitCode == 0 && File.Exists(path)) OnRecordingComplete?.Invoke(this, new(path));
            else lock (errors) OnRecordingFailed?.Invoke(this, new("ffmpeg: " + string.Join("\n", errors)));
        };
        process.Start();
        process.BeginErrorReadLine();
        ffmpeg = process;
    }

    private static string Quote(string argument) => argument.IndexOfAny([' ', '"', '[', ']']) < 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";

    /// ffmpeg's q finishes the MP4 before it exits, and OnRecordingComplete follows.
    public void Stop()
    {
        if (ffmpeg is { HasExited: false } process) { process.StandardInput.Write('q'); process.StandardInput.Flush(); }
    }

    public void Dispose()
    {
        if (ffmpeg is { HasExited: false } process) process.Kill();
        ffmpeg?.Dispose();
        ffmpeg = null;
    }
}
