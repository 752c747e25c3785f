using System.Reflection;
using System.Runtime.InteropServices;

namespace JetSS.Tests;

/// <summary>
/// Drives the program's forms as a user would: pumps messages, and acts on a form once it shows,
/// also when it shows inside a modal loop.
/// </summary>
internal static class Gui
{
    /// Each test starts with no settings.json: Mono takes LocalApplicationData from XDG_DATA_HOME.
    public static void FreshSettings() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "JetSS-test-" + Guid.NewGuid())).FullName);

    public static void Idle(int milliseconds) { var end = DateTime.Now.AddMilliseconds(milliseconds); Pump(() => DateTime.Now > end); }

    public static void Pump(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// Drivers whose form has not shown yet.
    public static readonly List<System.Windows.Forms.Timer> Waiting = [];

    public static void When<T>(Action<T> act, Func<T, bool>? match = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match?.Invoke(f) ?? true)) is not { } form) return;
            Waiting.Remove(timer);
            timer.Dispose();
            act(form);
        };
        Waiting.Add(timer);
        timer.Start();
    }

    /// Closes the next message box once it shows, handing on its text.
    public static void Message(Action<string> read) => When<Form>(box =>
    {
        read((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box));
        box.Close();
    }, box => box.GetType().Name == "MessageBoxForm");

    /// Fills in the next save dialog with a file name and the filter at that index, and saves.
    public static void SaveAs(string path, int filter = 0) => When<Form>(dialog =>
    {
        var boxes = All(dialog).Where(x => x.GetType() == typeof(ComboBox)).Cast<ComboBox>().ToList();
        boxes[0].SelectedIndex = filter;
        boxes[1].Text = path;
        Click(dialog, "Save");
    }, dialog => dialog.Text == "Save As");

    public static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    public static void Click(Control form, string text) => All(form).OfType<Button>().First(x => x.Text == text).PerformClick();
    public static T Open<T>() where T : Form { T? form = null; Pump(() => (form = Application.OpenForms.OfType<T>().LastOrDefault(x => x.Visible)) is not null); return form!; }

    public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    /// Calls a protected or private instance method, such as an input handler.
    public static object? Call(object owner, string name, params object[] arguments)
    {
        for (var type = owner.GetType(); type is not null; type = type.BaseType)
            if (type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly) is { } method) return method.Invoke(owner, arguments);
        throw new MissingMethodException(owner.GetType().Name, name);
    }

    public static bool Key(Form form, Keys keys) => (bool)Call(form, "ProcessCmdKey", new Message(), keys)!;

    public static void Drag(Control control, Point from, Point to)
    {
        Call(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
        Call(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
        Call(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
    }

    public static ToolStripItem MenuItem(JetContext context, string text) => Field<NotifyIcon>(context, "tray").ContextMenuStrip!.Items.Cast<ToolStripItem>().First(x => x.Text.StartsWith(text));

    public static void Quit(JetContext context) => MenuItem(context, "Çıkış").PerformClick();

    public static string Status(Editor editor) => All(editor).OfType<Label>().Single(x => x.Dock == DockStyle.Bottom).Text;

    public static void Run(string file, string arguments) { using var process = System.Diagnostics.Process.Start(file, arguments); process.WaitForExit(); }
}

/// <summary>
/// Quits what a test started and closes what it left open, also when it fails, so that the next
/// test starts clean.
/// </summary>
public abstract class UiTest : IDisposable
{
    private protected readonly List<JetContext> started = [];

    /// Starts the program; unless first is set, as after its first start, with auto-copy as given.
    internal JetContext Start(bool autoCopy = false, bool first = false)
    {
        Gui.FreshSettings();
        if (!first) new Settings { HasWelcomed = true, AutoCopy = autoCopy }.Save();
        var context = new JetContext();
        started.Add(context);
        return context;
    }

    public void Dispose()
    {
        Gui.Waiting.ForEach(x => x.Dispose());
        Gui.Waiting.Clear();
        foreach (var context in started.Where(x => !Gui.Field<bool>(x, "quitting"))) Gui.Quit(context);
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
    }
}

/// <summary>
/// Another X client that holds a key combination, as other programs' shortcuts do.
/// </summary>
internal sealed class OtherClient : IDisposable
{
    public const uint Shift = 1, Control = 4, Alt = 8;
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr symbol);
    [DllImport("libX11.so.6")] private static extern int XGrabKey(IntPtr display, int code, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport("libX11.so.6")] private static extern int XSync(IntPtr display, bool discard);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    private readonly IntPtr display = XOpenDisplay(IntPtr.Zero);

    public OtherClient(char key, uint modifiers)
    {
        XGrabKey(display, XKeysymToKeycode(display, (IntPtr)char.ToLowerInvariant(key)), modifiers, XDefaultRootWindow(display), false, 1, 1);
        XSync(display, false);
    }

    public void Dispose() => XCloseDisplay(display);
}
