using System.Drawing;

namespace JetSS;

public enum ActionKind { Region = 1, Window = 2, Screen = 3, Video = 4 }

/// <summary>
/// Input size -> even output size. Orientation is preserved to avoid stretching:
/// a phone window is not squeezed into a landscape rectangle.
/// </summary>
public static class VideoGeometry
{
    /// <summary>
    /// Scales down to fit a quality box and never scales up. For example, 2560×1440 at quality 0
    /// gives scale 0.75 and an output of 1920×1080.
    /// </summary>
    public static Size Fit(Size source, int quality)
    {
        if (source.Width <= 0 || source.Height <= 0) throw new ArgumentOutOfRangeException(nameof(source));
        Size box = quality switch
        {
            0 => new(1920, 1080),
            1 => new(3840, 2160),
            // Keep odd dimensions from multi-monitor/layout scaling inside the
            // AVC hardware limit without changing whole-screen aspect ratios.
            _ => new(4096, 2304),
        };
        // A portrait source gets the box turned sideways. For example, 1080×2400 at quality 0 fits
        // in 1080×1920, which gives 864×1920.
        Size oriented = source.Height > source.Width ? new(box.Height, box.Width) : box;
        var scale = Math.Min(1, Math.Min((double)oriented.Width / source.Width, (double)oriented.Height / source.Height));
        // Each side is rounded down to an even number and is never below 2, because H.264 needs
        // even dimensions. For example, 1366×767 becomes 1366×766.
        return new(Math.Max(2, (int)(source.Width * scale) / 2 * 2), Math.Max(2, (int)(source.Height * scale) / 2 * 2));
    }
}
