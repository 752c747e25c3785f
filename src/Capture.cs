/*
 * Produces bitmaps of the screen or of one window. ScreenImage copies a screen rectangle through
 * GDI into a 32bpp ARGB bitmap. WindowImage asks ScreenRecorderLib for a single PNG snapshot of
 * the window, waits up to 20 seconds for the completion or failure event, loads the file into
 * memory and deletes the temporary file. Either way the caller receives a new bitmap and must
 * dispose it.
 */
namespace JetSS;

internal static class Capture
{
    public static Bitmap ScreenImage(Rectangle bounds)
    {
        if (bounds.Width < 1 || bounds.Height < 1) throw new InvalidOperationException("Geçerli ekran bulunamadı.");
        var image = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // If the copy fails, the half-built bitmap is disposed before rethrowing, so the caller
        // owns an image only on success.
        try { using var g = Graphics.FromImage(image); g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size); return image; }
        catch { image.Dispose(); throw; }
    }

    public static async Task<Bitmap> WindowImage(WindowTarget window)
    {
        if (!Native.IsWindow(window.Handle) || Native.IsIconic(window.Handle)) throw new InvalidOperationException("Pencere kapalı veya küçültülmüş. Pencereyi açıp tekrar dene.");
        var options = new ScreenRecorderLib.RecorderOptions
        {
            SourceOptions = new ScreenRecorderLib.SourceOptions { RecordingSources = [new ScreenRecorderLib.WindowRecordingSource(window.Handle) { IsCursorCaptureEnabled = false }] },
            OutputOptions = new ScreenRecorderLib.OutputOptions { RecorderMode = ScreenRecorderLib.RecorderMode.Snapshot },
            SnapshotOptions = new ScreenRecorderLib.SnapshotOptions { SnapshotFormat = ScreenRecorderLib.ImageFormat.PNG }
        };
        var temp = Path.Combine(Path.GetTempPath(), "JetSS-" + Guid.NewGuid() + ".png");
        using var recorder = ScreenRecorderLib.Recorder.CreateRecorder(options);
        // Continuations run asynchronously, so the code after the await does not run inside the
        // recorder's event handler.
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        recorder.OnRecordingComplete += (_, e) => result.TrySetResult(e.FilePath);
        recorder.OnRecordingFailed += (_, e) => result.TrySetException(new InvalidOperationException(e.Error));
        try
        {
            recorder.Record(temp);
            // On timeout the recorder is stopped before the error is raised, and the finally block
            // still removes the temporary file.
            try { await result.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
            catch (TimeoutException) { recorder.Stop(); throw new InvalidOperationException("Pencere görüntüsü zamanında alınamadı. Pencereyi görünür hâle getirip tekrar dene."); }
            using var loaded = new Bitmap(temp);
            // Copying into a fresh bitmap releases the file lock that a file-loaded Bitmap keeps,
            // so File.Delete can succeed once loaded is disposed.
            return new Bitmap(loaded);
        }
        finally { try { File.Delete(temp); } catch { } }
    }
}
