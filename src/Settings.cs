/*
 * Holds the persisted configuration and shared UI helpers. Shortcut formats a modifier-plus-key
 * hotkey and supplies per-action defaults. Settings is read from a JSON file in local application
 * data and cleaned on load, and only overridden shortcuts are stored. UI gives the titles, icon,
 * error display and form styling the dialogs use.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JetSS;

/// A global hotkey.
public sealed record Shortcut(uint Modifiers, Keys Key)
{
    /// <summary>
    /// Modifiers always print in Ctrl, Alt, Shift order, followed by the Keys name, e.g.
    /// Ctrl+Alt+Shift+D3.
    /// </summary>
    public override string ToString() =>
        ((Modifiers & Native.MOD_CONTROL) != 0 ? "Ctrl+" : "") +
        ((Modifiers & Native.MOD_ALT) != 0 ? "Alt+" : "") +
        ((Modifiers & Native.MOD_SHIFT) != 0 ? "Shift+" : "") +
        Key;

    /// <summary>
    /// Every default uses all three modifiers. Region, Window and Screen get digit keys, and any
    /// other kind, such as Video, falls to G.
    /// </summary>
    public static Shortcut Default(ActionKind kind) => new(Native.MOD_CONTROL | Native.MOD_ALT | Native.MOD_SHIFT,
        kind switch { ActionKind.Region => Keys.D3, ActionKind.Window => Keys.D4, ActionKind.Screen => Keys.D5, _ => Keys.G });
}

/// Persisted settings.
public sealed class Settings
{
    public bool AutoCopy { get; set; } = true;
    public bool SystemAudio { get; set; } = true;
    public bool Cursor { get; set; } = true;
    public int Fps { get; set; } = 30;
    public Dictionary<ActionKind, Shortcut> Shortcuts { get; set; } = [];
    public bool HasWelcomed { get; set; }
    public bool Microphone { get; set; }
    public int Quality { get; set; }

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetSS");
    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// A missing entry falls back to the default, so Shortcuts only needs to hold user overrides.
    /// </summary>
    public Shortcut ShortcutFor(ActionKind kind) => Shortcuts.GetValueOrDefault(kind) ?? Shortcut.Default(kind);

    public static Settings Load()
    {
        try
        {
            // Any failure, such as a missing file or malformed JSON, drops to the catch and
            // returns plain defaults.
            var value = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
            value.Shortcuts ??= [];
            // Loops over a copied key list because entries are removed while iterating.
            foreach (var key in value.Shortcuts.Keys.ToList())
            {
                var shortcut = value.Shortcuts[key];
                // Drops entries with no key, no modifier, or modifier bits outside Ctrl, Alt and
                // Shift. Those actions then use their defaults.
                if (shortcut is null || shortcut.Key == Keys.None || shortcut.Modifiers == 0 || (shortcut.Modifiers & ~(Native.MOD_CONTROL | Native.MOD_ALT | Native.MOD_SHIFT)) != 0)
                    value.Shortcuts.Remove(key);
            }
            // Out-of-range quality is pinned, e.g. 5 becomes 2 and -1 becomes 0.
            value.Quality = Math.Clamp(value.Quality, 0, 2);
            // Only 60 survives; any other value, e.g. 45, becomes 30.
            value.Fps = value.Fps == 60 ? 60 : 30;
            return value;
        }
        catch { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Writing a temp file and then moving it over the real one means an interrupted write
        // leaves the previous settings file whole.
        File.Move(temp, FilePath, overwrite: true);
    }
}

internal static class UI
{
    public static readonly Color Accent = Color.FromArgb(16,132,164);
    public static string Title(ActionKind kind) => kind switch { ActionKind.Region => "Alan seçerek yakala", ActionKind.Window => "Pencere yakala", ActionKind.Screen => "Ekranı yakala", _ => "Video kaydı başlat / durdur" };

    public static Icon LoadIcon()
    {
        using var stream = typeof(UI).Assembly.GetManifestResourceStream("JetSS.Assets.JetSS.ico")!;
        using var icon = new Icon(stream);
        // The clone is returned because both the stream and the loaded icon are disposed when the
        // method exits.
        return (Icon)icon.Clone();
    }

    public static Button Button(string text, EventHandler action)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, Height = 34, Padding = new Padding(10,4,10,4), Margin = new Padding(4)
        };
        button.Click += action;
        return button;
    }

    /// <summary>
    /// A zero maximum height leaves height unbounded, so text wraps at 560 pixels wide and grows
    /// downward.
    /// </summary>
    public static Label Label(string text, float size = 10) => new() { Text = text, AutoSize = true, MaximumSize = new Size(560,0), Font = new Font("Segoe UI", size), Margin = new Padding(4,8,4,8) };
    public static void Error(Exception ex) => MessageBox.Show(ex.Message, "JetSS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    public static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    /// <summary>
    /// Save errors are shown to the user instead of thrown, so callers carry on with the in-memory
    /// settings.
    /// </summary>
    public static void Save(Settings settings) { try { settings.Save(); } catch (Exception ex) { Error(ex); } }

    public static void Style(Form form, string title, Size size)
    {
        form.Text = title;
        form.Icon = LoadIcon();
        form.Font = new Font("Segoe UI", 10);
        form.BackColor = Color.White;
        form.ClientSize = size;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.AutoScaleDimensions = new SizeF(96f, 96f);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        // Created dialogs must never photograph themselves (or the overlay).
        form.HandleCreated += (_, _) => Native.SetWindowDisplayAffinity(form.Handle, Native.WDA_EXCLUDEFROMCAPTURE);
    }
}
