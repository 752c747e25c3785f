/*
 * Runs at most one screen or window recording at a time with ScreenRecorderLib and publishes the
 * result as an MP4. RecordAsync counts down three seconds, then builds the capture source, output
 * size, audio mix and H.264 options from a VideoRequest. It records into a temporary file beside
 * the destination, waits for the recorder's complete or failed event and moves the file into
 * place. Stop cancels the countdown, or asks the recorder to stop, which ends RecordAsync's wait.
 * Busy, Finalizing, the stopwatch and the recorder and countdown fields are shared by both methods
 * and reset in RecordAsync's finally block.
 */
using System.Diagnostics;
using System.Drawing;
using ScreenRecorderLib;

namespace JetSS;

internal sealed class VideoService
{
    /// <summary>
    /// Measures only active capture time: it starts when the recorder reports Recording and stops
    /// once completion is signalled.
    /// </summary>
    private readonly Stopwatch watch = new();
    private Recorder? recorder;
    /// <summary>
    /// Lets Stop cancel the countdown before any recorder exists. The source itself is owned and
    /// disposed by RecordAsync's using.
    /// </summary>
    private CancellationTokenSource? countdown;
    public bool Busy { get; private set; }
    public bool Finalizing { get; private set; }
    /// <summary>
    /// For example, 65 seconds shows as 00:01:05.
    /// </summary>
    public string Duration => watch.Elapsed.ToString(@"hh\:mm\:ss");
    public event Action<string>? StatusChanged;
    public async Task<string?> RecordAsync(VideoRequest request)
    {
        // A call made while another recording is running returns null instead of starting a second
        // recorder.
        if (Busy) return null;
        Busy = true; Finalizing = false; watch.Reset();
        // The GUID name in the destination's own folder keeps partial output from ever appearing
        // under the destination name, and the final move stays within one directory.
        string part = Path.Combine(Path.GetDirectoryName(request.Destination)!, ".JetSS-recording-" + Guid.NewGuid() + ".mp4");
        using var cancel = new CancellationTokenSource();
        countdown = cancel;
        try
        {
            // Stop during a delay makes Task.Delay throw OperationCanceledException, which the
            // catch below turns into a null result.
            for (var seconds = 3; seconds > 0; seconds--) { StatusChanged?.Invoke($"Kayıt {seconds} saniye sonra…"); await Task.Delay(1000, cancel.Token); }
            // Catches a cancel that arrives just after the last delay has finished.
            cancel.Token.ThrowIfCancellationRequested();
            RecordingSourceBase source;
            Size raw;
            if (request.Window is not null)
            {
                // The window must still exist and must not be minimized before capture starts.
                if (!Native.IsWindow(request.Window.Handle) || Native.IsIconic(request.Window.Handle)) throw new InvalidOperationException("Seçilen pencere kapalı veya küçültülmüş.");
                source = new WindowRecordingSource(request.Window.Handle) { IsCursorCaptureEnabled = request.Cursor };
                // The output size is based on the window bounds at start, and later resizes do not
                // change it.
                raw = Native.WindowBounds(request.Window.Handle).Size;
            }
            else
            {
                // The screen is looked up again by device name because monitors may have changed
                // since the request was built.
                var screen = Screen.AllScreens.FirstOrDefault(x => x.DeviceName == request.Screen.DeviceName) ?? throw new InvalidOperationException("Seçilen ekran artık bağlı değil.");
                var display = new DisplayRecordingSource(screen.DeviceName) { RecorderApi = RecorderApi.WindowsGraphicsCapture, IsCursorCaptureEnabled = request.Cursor };
                // The region is relative to the screen's top-left corner and must lie fully inside
                // it. For example, on a 1920×1080 screen a region at X 1800 with width 200 is
                // rejected.
                if (request.Region is { } region) { if (!new Rectangle(Point.Empty, screen.Bounds.Size).Contains(region)) throw new InvalidOperationException("Ekran düzeni değişti. Alanı yeniden seç."); display.SourceRect = new ScreenRect(region.X, region.Y, region.Width, region.Height); raw = region.Size; }
                else raw = screen.Bounds.Size;
                source = display;
            }
            // Example: raw 2560×1440 at quality 0 gives scale min(1, 0.75, 0.75), which yields
            // 1920×1080.
            var size = VideoGeometry.Fit(raw, request.Quality);
            var audio = new AudioOptions
            {
                IsAudioEnabled = request.SystemAudio || request.Microphone,
                Channels = AudioChannels.Stereo,
                Bitrate = AudioBitrate.bitrate_192kbps,
            };
            if (request.SystemAudio)
            {
                // Checking for devices first gives a clear error instead of a recorder failure
                // later.
                if (Recorder.GetSystemAudioLoopbackDevices().Count == 0) throw new InvalidOperationException("Ses çıkış aygıtı bulunamadı. Sistem sesini kapat veya Windows ses aygıtını kontrol et.");
                audio.AudioSources.Add(LoopbackAudioSource.Default);
            }
            if (request.Microphone)
            {
                if (Recorder.GetSystemAudioCaptureDevices().Count == 0) throw new InvalidOperationException("Mikrofon bulunamadı. Mikrofon seçeneğini kapat veya Windows ses aygıtını kontrol et.");
                audio.AudioSources.Add(CaptureAudioSource.Default);
            }
            // Two live Native AAC writers can stall before completion. Mix captured
            // system/mic PCM into one AAC stream instead of using SeparateFile.
            audio.MasterVolume = request.SystemAudio && request.Microphone ? .7f : 1f;
            var options = new RecorderOptions
            {
                SourceOptions = new SourceOptions { RecordingSources = [source] },
                OutputOptions = new OutputOptions
                {
                    RecorderMode = RecorderMode.Video,
                    OutputFrameSize = new(size.Width, size.Height),
                    Stretch = StretchMode.Uniform,
                },
                AudioOptions = audio,
                MouseOptions = new MouseOptions
                {
                    IsMousePointerEnabled = request.Cursor,
                    IsMouseClicksDetected = false,
                },
                VideoEncoderOptions = new VideoEncoderOptions
                {
                    Encoder = new H264VideoEncoder { BitrateMode = H264BitrateControlMode.Quality },
                    Quality = 85,
                    Framerate = request.Fps,
                    IsFixedFramerate = true,
                    IsHardwareEncodingEnabled = request.Hardware,
                    IsMp4FastStartEnabled = true,
                },
            };
            // RunContinuationsAsynchronously keeps the code after await started.Task from running
            // inline on the recorder's event thread.
            var started = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Recorder status events arrive off the UI thread, so the captured context posts timer
            // and status updates back. Starting without a context throws.
            var context = SynchronizationContext.Current ?? throw new InvalidOperationException("Kayıt arayüz iş parçacığında başlatılmalıdır.");
            recorder = Recorder.CreateRecorder(options);
            // Completion and failure both settle started, and TrySet lets only the first event
            // win.
            recorder.OnRecordingComplete += (_, e) => started.TrySetResult(e.FilePath);
            recorder.OnRecordingFailed += (_, e) => started.TrySetException(new InvalidOperationException(e.Error));
            // The Busy && !Finalizing check stops a late Recording status from restarting the
            // timer after Stop or completion.
            recorder.OnStatusChanged += (_, e) => { if (e.Status == RecorderStatus.Recording) context.Post(_ => { if (Busy && !Finalizing) { watch.Start(); StatusChanged?.Invoke("Kaydediliyor"); } }, null); };
            StatusChanged?.Invoke("Kayıt başlatılıyor…");
            // Record does not block, so the await below lasts until Stop or a failure raises a
            // recorder event.
            recorder.Record(part);
            await started.Task;
            Finalizing = true;
            StatusChanged?.Invoke("Video kaydediliyor…");
            // Stop the visible timer/progress as soon as the recorder has
            // actually stopped. The remaining wait below is finalization and
            // atomic file publication, not active capture.
            watch.Stop();
            // A signalled recording can still have a zero-byte/incomplete MP4.
            // Never publish it as success and never hide the recorder exception.
            if (!File.Exists(part) || new FileInfo(part).Length < 128) throw new InvalidOperationException("Geçerli video dosyası oluşmadı.");
            // Overwrites any existing destination file.
            File.Move(part, request.Destination, true);
            return request.Destination;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception e)
        {
            var message = e.Message;
            // Partial output is renamed to a timestamped recovery file instead of being left
            // hidden or deleted.
            if (File.Exists(part))
            {
                // Preserve the nearly-finished segment; never hide it and never
                // publish it as a completed/product-owned destination file.
                var recovery = Path.Combine(Path.GetDirectoryName(part)!, $"JetSS-kurtarma-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.mp4");
                try
                {
                    File.Move(part, recovery);
                    message += $"\nKurtarma dosyası (oynatılabilirliği garanti edilmez):\n{recovery}";
                }
                catch { message += $"\nGeçici dosya burada korundu:\n{part}"; }
            }
            // Adds troubleshooting hints and keeps the original exception as the inner exception.
            throw new InvalidOperationException(message + "\n\nMikrofon için Windows gizlilik ayarlarını kontrol et. Ekran/GPU hatasında donanım hızlandırmasını kapatıp tekrar dene.", e);
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so a new RecordAsync call can
            // start afterwards.
            recorder?.Dispose(); recorder = null; countdown = null; watch.Stop();
            Busy = false; Finalizing = false; StatusChanged?.Invoke("");
        }
    }
    public void Stop()
    {
        // Ignored when idle or when completion is already under way.
        if (!Busy || Finalizing) return;
        // A null recorder means RecordAsync is still counting down or building options, so only
        // the countdown is cancelled.
        if (recorder is null) { countdown?.Cancel(); return; }
        Finalizing = true; StatusChanged?.Invoke("Kayıt tamamlanıyor…");
        try { recorder.Stop(); }
        catch { Finalizing = false; throw; }
    }
}
