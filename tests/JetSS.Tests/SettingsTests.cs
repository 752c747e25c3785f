/*
 * Tests settings through the settings dialog and Settings.Load, plus the video size rule. A
 * rebinding is checked three ways: in the saved file, in the tray menu text, and by real X key
 * presses through xdotool. Load is fed hand-written JSON to check that invalid shortcuts are
 * dropped, numbers are clamped and unreadable files fall back to defaults.
 */
using System.Text.Json;

namespace JetSS.Tests;

public class SettingsTests : UiTest
{
    [Fact]
    public void SettingsRebindsAShortcutAndRefusesTakenOnes()
    {
        var context = Start();
        // Another X client holds Ctrl+Alt+8 before the dialog opens, so that combination must be
        // reported as taken by the system or another application.
        using var other = new OtherClient('8', OtherClient.Control | OtherClient.Alt);
        List<string> messages = [];
        var cancelled = "";
        Gui.When<SettingsDialog>(dialog =>
        {
            // Clicking the shortcut button starts recording a new combination. Escape cancels it,
            // and the button keeps its old text.
            Gui.Click(dialog, "Ctrl+Alt+Shift+D5");
            Gui.Key(dialog, Keys.Escape);
            cancelled = Gui.All(dialog).OfType<Button>().Single(x => x.Text.EndsWith("D5")).Text;
            Gui.Click(dialog, "Ctrl+Alt+Shift+D5");
            // Shift+A is not accepted, since the button is found by its unchanged D5 text right
            // after. No message handler waits here, and only two messages are expected.
            Gui.Key(dialog, Keys.Shift | Keys.A);
            // Each Gui.Message closes one box, so one is registered before each key expected to
            // warn: D4 clashes with the Window shortcut, and D8 with the other client's grab.
            Gui.Message(messages.Add);
            Gui.Key(dialog, Keys.Control | Keys.Alt | Keys.Shift | Keys.D4);
            Gui.Click(dialog, "Ctrl+Alt+Shift+D5");
            Gui.Message(messages.Add);
            Gui.Key(dialog, Keys.Control | Keys.Alt | Keys.D8);
            Gui.Click(dialog, "Ctrl+Alt+Shift+D5");
            Gui.Key(dialog, Keys.Control | Keys.Alt | Keys.D7);
            dialog.Close();
        });
        Gui.MenuItem(context, "Ayarlar…").PerformClick();
        Assert.Equal("Ctrl+Alt+Shift+D5", cancelled);
        Assert.Equal(["Bu kısayol başka bir JetSS işleminde kullanılıyor.", "Bu kısayol sistem veya başka bir uygulama tarafından kullanılıyor. Başka bir birleşim seç."], messages);
        // Only the final Ctrl+Alt+D7 is saved, and the tray menu text follows it.
        Assert.Equal(new Shortcut(Native.MOD_CONTROL | Native.MOD_ALT, Keys.D7), Settings.Load().ShortcutFor(ActionKind.Screen));
        Assert.Equal("Ekranı yakala   Ctrl+Alt+D7", Gui.MenuItem(context, "Ekranı").Text);

        // The old combination must no longer open an editor within 500 ms, while the new one must.
        Gui.Run("xdotool", "key ctrl+alt+shift+5");
        Gui.Idle(500);
        Assert.Empty(Application.OpenForms.OfType<Editor>());
        Gui.Run("xdotool", "key ctrl+alt+7");
        Gui.Open<Editor>().Dispose();

        Gui.When<SettingsDialog>(dialog =>
        {
            // Unchecking the dialog's only checkbox turns AutoCopy off; the reset button restores
            // the default Screen shortcut.
            Gui.All(dialog).OfType<CheckBox>().Single().Checked = false;
            Gui.Click(dialog, "Varsayılan kısayollar");
            dialog.Close();
        });
        Gui.MenuItem(context, "Ayarlar…").PerformClick();
        Assert.Equal(Shortcut.Default(ActionKind.Screen), Settings.Load().ShortcutFor(ActionKind.Screen));
        Assert.False(Settings.Load().AutoCopy);
    }

    [Fact]
    public void LoadDropsInvalidShortcutsAndClampsValues()
    {
        Gui.FreshSettings();
        Directory.CreateDirectory(Settings.Folder);
        var file = Path.Combine(Settings.Folder, "settings.json");
        // Of these four shortcuts, only Region survives Load. Window falls back to its default,
        // and Quality 5 and Fps 45 come back as 2 and 30.
        File.WriteAllText(file, """
            { "Quality": 5, "Fps": 45, "AutoCopy": false, "Shortcuts": {
              "Region": { "Modifiers": 3, "Key": 55 }, "Window": { "Modifiers": 0, "Key": 56 },
              "Screen": { "Modifiers": 10, "Key": 57 }, "Video": { "Modifiers": 2, "Key": 0 } } }
            """);
        var settings = Settings.Load();
        Assert.Equal([ActionKind.Region], settings.Shortcuts.Keys);
        Assert.Equal(Shortcut.Default(ActionKind.Window), settings.ShortcutFor(ActionKind.Window));
        Assert.Equal((2, 30, false), (settings.Quality, settings.Fps, settings.AutoCopy));

        // Quality −1 clamps up to 0, while Fps 60 is kept as given.
        File.WriteAllText(file, """{ "Quality": -1, "Fps": 60 }""");
        Assert.Equal((0, 60), (Settings.Load().Quality, Settings.Load().Fps));

        File.WriteAllText(file, "{ bozuk");
        // Unreadable JSON yields default settings; the two instances are compared through their
        // JSON.
        Assert.Equal(JsonSerializer.Serialize(new Settings()), JsonSerializer.Serialize(Settings.Load()));
    }

    [Fact]
    public void VideoSizeFitsTheQualityBoxWithEvenSides()
    {
        // 2560×1440 at quality 0 fits 1920×1080, and portrait 1080×2400 scales to 864×1920. Odd
        // 767 drops to even 766, 1×1 rises to 2×2, and a zero side throws.
        Assert.Equal(new Size(1920, 1080), VideoGeometry.Fit(new(2560, 1440), 0));
        Assert.Equal(new Size(864, 1920), VideoGeometry.Fit(new(1080, 2400), 0));
        Assert.Equal(new Size(1366, 766), VideoGeometry.Fit(new(1366, 767), 2));
        Assert.Equal(new Size(2, 2), VideoGeometry.Fit(new(1, 1), 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoGeometry.Fit(new(0, 10), 0));
    }
}
