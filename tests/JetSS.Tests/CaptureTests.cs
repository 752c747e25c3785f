/*
 * Tests the tray program end to end under X11. Each test starts a JetContext through UiTest.Start
 * with fresh settings, then triggers actions through tray menu items, xdotool key presses or
 * direct handler calls. Results are read from the editor's status label, the clipboard and the
 * saved settings. Handlers for dialogs are registered with Gui.When before the action that opens
 * them, because a modal dialog keeps PerformClick from returning until it closes.
 */
using System.Diagnostics;
using System.Threading;

namespace JetSS.Tests;

public class CaptureTests : UiTest
{
    [Fact]
    public void StartWelcomesOnceAndBuildsTheTrayMenu()
    {
        string? welcome = null;
        // first: true skips writing settings, so HasWelcomed starts false and the welcome dialog
        // shows during construction; that is why the handler must already be waiting.
        Gui.When<AboutDialog>(about => { welcome = about.Text; Gui.Click(about, "Başlayalım"); });
        var context = Start(first: true);
        Gui.Pump(() => welcome is not null);
        Assert.Equal("JetSS’e hoş geldin", welcome);
        Assert.True(Settings.Load().HasWelcomed);
        // The empty text is the separator. The shortcut suffixes are the defaults, since the test
        // saved no shortcuts.
        Assert.Equal(["Alan seçerek yakala   Ctrl+Alt+Shift+D3", "Pencere yakala   Ctrl+Alt+Shift+D4", "Ekranı yakala   Ctrl+Alt+Shift+D5", "Video kaydı başlat / durdur   Ctrl+Alt+Shift+G", "", "Ayarlar…", "JetSS hakkında", "Çıkış"],
            Gui.Field<NotifyIcon>(context, "tray").ContextMenuStrip!.Items.Cast<ToolStripItem>().Select(x => x.Text));
        Gui.Quit(context);

        // Built directly rather than through Start, so it reuses the settings folder that the
        // first run saved with HasWelcomed set. Adding it to started lets Dispose quit it. The 500
        // ms idle gives any unwanted welcome dialog time to appear.
        started.Add(context = new JetContext());
        Gui.Idle(500);
        Assert.Empty(Application.OpenForms.OfType<AboutDialog>());
        string? about = null;
        Gui.When<AboutDialog>(dialog => { about = dialog.Text; Gui.Click(dialog, "Kapat"); });
        Gui.MenuItem(context, "JetSS hakkında").PerformClick();
        Assert.Equal("JetSS hakkında", about);
    }

    [Fact]
    public void StartListsTheShortcutsThatAnotherProgramHolds()
    {
        // Holding Ctrl+Alt+Shift+5 in another X client makes only the Screen shortcut fail to
        // register, so the message lists that action alone.
        using var other = new OtherClient('5', OtherClient.Control | OtherClient.Alt | OtherClient.Shift);
        string? message = null;
        Gui.Message(text => message = text);
        var context = Start();
        Gui.Pump(() => message is not null);
        Assert.Equal("Şu kısayollar kaydedilemedi; Ayarlar’dan değiştir:\nEkranı yakala", message);
    }

    [Fact]
    public void SecondCopyShowsAMessageAndEnds()
    {
        // While this named mutex is held, the entry point sees a copy already running: it shows
        // the message box and returns instead of starting.
        using var first = new Mutex(true, @"Local\JetSS.AlexMorgan");
        string? message = null;
        Gui.Message(text => message = text);
        typeof(JetContext).Assembly.EntryPoint!.Invoke(null, null);
        Assert.Equal("JetSS zaten açık. Saat yanındaki simgeden kullanabilirsin.", message);
    }

    [Fact]
    public void ScreenCaptureOpensTheEditorAndAutoCopyPutsItOnTheClipboard()
    {
        var context = Start(autoCopy: true);
        Gui.MenuItem(context, "Ekranı yakala").PerformClick();
        var editor = Gui.Open<Editor>();
        // Auto-copy reports itself in the status label after the editor opens, so the test pumps
        // until that text appears.
        Gui.Pump(() => Gui.Status(editor).Contains("Panoya kopyalandı."));
        Assert.True(Clipboard.ContainsImage());
        Gui.Quit(context);

        // Text placed on the clipboard first makes ContainsImage false prove that nothing was
        // copied without auto-copy.
        Clipboard.SetText("önceki");
        context = Start(autoCopy: false);
        Gui.MenuItem(context, "Ekranı yakala").PerformClick();
        // The status label begins with two spaces and the primary screen's width × height.
        Assert.StartsWith($"  {Screen.PrimaryScreen!.Bounds.Width} × {Screen.PrimaryScreen.Bounds.Height} piksel", Gui.Status(Gui.Open<Editor>()));
        Assert.False(Clipboard.ContainsImage());
    }

    [Fact]
    public void RegionCaptureTakesTheDraggedPartAndEscCancels()
    {
        var context = Start();
        var stayed = false;
        Gui.When<RegionSelector>(selector =>
        {
            // A 15×30 drag; stayed records that the selector is still open afterwards. The second
            // drag runs backwards from (300,200) to (100,50) and must still give 300−100 by
            // 200−50, that is 200 × 150.
            Gui.Drag(selector, new(10, 10), new(25, 40));
            stayed = selector.Visible;
            Gui.Drag(selector, new(300, 200), new(100, 50));
        });
        Gui.MenuItem(context, "Alan seçerek yakala").PerformClick();
        Assert.StartsWith("  200 × 150 piksel", Gui.Status(Gui.Open<Editor>()));
        Assert.True(stayed);

        // Escape is sent straight to the selector's key handler. After that, busy clearing while
        // only the earlier editor is open shows that the capture was cancelled.
        Gui.When<RegionSelector>(selector => Gui.Call(selector, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
        Gui.MenuItem(context, "Alan seçerek yakala").PerformClick();
        Gui.Pump(() => !Gui.Field<bool>(context, "busy"));
        Assert.Single(Application.OpenForms.OfType<Editor>());
    }

    [Fact]
    public void WindowCaptureListsOtherProgramsAndTakesThePickedWindow()
    {
        using var xlogo = Process.Start("xlogo", "-geometry 120x90+40+40");
        // xlogo's window appears asynchronously; the test waits until the native window list shows
        // it before opening the picker.
        Gui.Pump(() => Native.Windows().Any(x => x.Title == "xlogo"));
        var context = Start();
        List<string> listed = [];
        WindowTarget? picked = null;
        Gui.When<WindowPicker>(picker =>
        {
            var list = Gui.All(picker).OfType<ListBox>().Single();
            listed = list.Items.Cast<WindowTarget>().Select(x => x.Title).ToList();
            list.SelectedItem = picked = list.Items.Cast<WindowTarget>().First(x => x.Title == "xlogo");
            Gui.Click(picker, "Seç");
        });
        Gui.MenuItem(context, "Pencere yakala").PerformClick();
        Assert.StartsWith("  120 × 90 piksel", Gui.Status(Gui.Open<Editor>()));
        Assert.Contains("xlogo", listed);
        // The picker must not offer the program's own windows.
        Assert.DoesNotContain(listed, x => x.StartsWith("JetSS"));

        xlogo.Kill();
        xlogo.WaitForExit();
        // Once the window handle is gone, capturing through the stale WindowTarget must throw with
        // the user-facing message rather than return an image.
        Gui.Pump(() => !Native.IsWindow(picked!.Handle));
        var error = Assert.Throws<InvalidOperationException>(() => Capture.WindowImage(picked!).GetAwaiter().GetResult());
        Assert.Equal("Pencere kapalı veya küçültülmüş. Pencereyi açıp tekrar dene.", error.Message);
    }

    [Fact]
    public void HotkeyRunsItsAction()
    {
        var context = Start();
        // Sends the default Screen shortcut as a real X key event, so the global hotkey path is
        // tested rather than the menu.
        Gui.Run("xdotool", "key ctrl+alt+shift+5");
        Gui.Open<Editor>();
    }

    [Fact]
    public void QuitClosesEditorsRemovesTheTrayIconAndFreesTheShortcuts()
    {
        var context = Start();
        Gui.MenuItem(context, "Ekranı yakala").PerformClick();
        var editor = Gui.Open<Editor>();
        var tray = Gui.Field<NotifyIcon>(context, "tray");
        var ended = false;
        context.ThreadExit += (_, _) => ended = true;
        Gui.MenuItem(context, "Çıkış").PerformClick();
        // ThreadExit is raised during the click itself, so no pumping is needed before checking
        // it.
        Assert.True(ended);
        Assert.True(editor.IsDisposed);
        Assert.False(tray.Visible);
        using var other = new Form();
        // The default Screen combination can be registered by another window only if the program
        // released it on quit; it is unregistered again so later tests can take it.
        Assert.True(Native.RegisterHotKey(other.Handle, 1, Shortcut.Default(ActionKind.Screen).Modifiers, (uint)Keys.D5));
        Native.UnregisterHotKey(other.Handle, 1);
    }
}
