/*
 * Provides the WinForms dialogs around capturing. RegionSelector covers one monitor with a frozen
 * screenshot and lets the user drag out a region. WindowPicker lists windows from Native.Windows.
 * SettingsDialog records new hotkey combinations, pausing the global hotkeys while it listens and
 * re-registering them afterwards. RecordingBar is a top-most stop button. CropCanvas fits an image
 * into the control and maps a dragged selection back to image pixels.
 */
namespace JetSS;

/// <summary>
/// The screenshot is taken in the constructor, before the form is shown, so the overlay never
/// appears in it. The form covers the monitor bounds with AutoScaleMode None, so client coordinates
/// match screenshot pixels and the selection rectangle can be used directly as a pixel rectangle.
/// </summary>
internal sealed class RegionSelector : Form
{
    private readonly Bitmap screenshot;
    private readonly Rectangle monitor;
    private Point? start;
    private Rectangle selection;
    public Rectangle SelectedPixels { get; private set; }

    public RegionSelector(Screen screen)
    {
        monitor = screen.Bounds;
        screenshot = JetSS.Capture.ScreenImage(monitor);
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = monitor;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        KeyPreview = true;
        Cursor = Cursors.Cross;
        // Bounds are applied again once the form is shown, and the form is activated so that it
        // receives the Esc key.
        Shown += (_, _) => { Bounds = monitor; Activate(); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        // Losing focus while visible counts as a cancel, so switching away never leaves a stale
        // overlay open.
        Deactivate += (_, _) => { if (Visible) { DialogResult = DialogResult.Cancel; Close(); } };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImageUnscaled(screenshot, Point.Empty);
        using var dim = new SolidBrush(Color.FromArgb(115, Color.Black));
        using var outside = new Region(ClientRectangle);
        // Only the area outside the selection is dimmed, so the chosen region shows at full
        // brightness.
        if (!selection.IsEmpty) outside.Exclude(selection);
        e.Graphics.FillRegion(dim, outside);
        if (!selection.IsEmpty) using (var pen = new Pen(Color.Cyan, 2)) e.Graphics.DrawRectangle(pen, selection);
        using var hint = new Font("Segoe UI", 16, FontStyle.Bold);
        e.Graphics.DrawString("Alanı sürükleyerek seç • Esc: iptal", hint, Brushes.White, 24, 24);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left) { start = e.Location; Capture = true; }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (start is not { } begin) return;
        // The end point is clamped to the client area, which keeps the selection inside the
        // screenshot. For example, a drag from (100,50) to (40,300) gives left 40, top 50, right
        // 100, bottom 300, which is 60×250.
        var end = new Point(Math.Clamp(e.X, 0, ClientSize.Width), Math.Clamp(e.Y, 0, ClientSize.Height));
        selection = Rectangle.FromLTRB(Math.Min(begin.X, end.X), Math.Min(begin.Y, end.Y), Math.Max(begin.X, end.X), Math.Max(begin.Y, end.Y));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        Capture = false;
        start = null;
        // A plain click or a selection under 16 pixels in either direction is ignored and the
        // overlay stays open. SelectedPixels keeps its old value and the next drag replaces the
        // selection.
        if (selection.Width < 16 || selection.Height < 16) return;
        SelectedPixels = selection;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// SelectedPixels is set only on an OK result, so this is meant to be called after OK. The
    /// returned clone belongs to the caller.
    /// </summary>
    public Bitmap SelectedImage() => screenshot.Clone(SelectedPixels, screenshot.PixelFormat);
    /// <summary>
    /// The screenshot is disposed with the form, so SelectedImage has to be called before the form
    /// is disposed.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) screenshot.Dispose(); base.Dispose(disposing); }
}

internal sealed class WindowPicker : Form
{
    private readonly ListBox list = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    public WindowTarget? Selected => list.SelectedItem as WindowTarget;

    public WindowPicker()
    {
        UI.Style(this, "JetSS — Pencere seç", new Size(620, 380));
        list.DataSource = Native.Windows();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52 };
        bottom.Controls.Add(UI.Button("Seç", (_, _) => Choose()));
        // Rebinding the data source replaces the list with a fresh enumeration of windows.
        bottom.Controls.Add(UI.Button("Yenile", (_, _) => list.DataSource = Native.Windows()));
        Controls.Add(list); Controls.Add(bottom);
        list.DoubleClick += (_, _) => Choose();
    }
    /// <summary>
    /// Without a selection, Choose does nothing and the picker stays open.
    /// </summary>
    private void Choose() { if (Selected is not null) { DialogResult = DialogResult.OK; Close(); } }
}

internal sealed class AboutDialog : Form
{
    public AboutDialog(bool first)
    {
        UI.Style(this, first ? "JetSS’e hoş geldin" : "JetSS hakkında", new Size(590, 640));
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24) };
        panel.Controls.Add(new PictureBox { Image = Icon!.ToBitmap(), Width = 80, Height = 80, SizeMode = PictureBoxSizeMode.Zoom });
        panel.Controls.Add(UI.Label("JetSS", 28));
        panel.Controls.Add(UI.Label("Hızlı yakala. Kolayca kırp ve kaydet.", 14));
        foreach (var line in new[] { "Program Yaratıcısı: Cysavik Obneza", "Sürüm: Ömür Boyu Ücretsiz", "İletişim: harunobneza@hotmail.com.tr", "Versiyon: v1.2 — Windows" }) panel.Controls.Add(UI.Label(line, 10));
        panel.Controls.Add(UI.Label("Reklam, abonelik veya hesap yok. Ekran görüntüleri ve videolar cihazında işlenir; JetSS sunucuya veri göndermez.\n\nSaat yanındaki JetSS simgesine sağ tıkla: alan, pencere ve ekran görüntüsü alabilir; mikrofon ve sistem sesiyle video kaydedebilirsin. Kısayollarını Ayarlar’dan değiştir.\n\nBu tanıtım her Windows kullanıcısı için ilk açılışta bir kez otomatik gösterilir.", 10));
        panel.Controls.Add(UI.Button(first ? "Başlayalım" : "Kapat", (_, _) => Close()));
        Controls.Add(panel);
    }
}

/// <summary>
/// recording holds the action whose button is waiting for a key combination, and is null when idle.
/// buttons maps each action to its button so that later steps can relabel it.
/// </summary>
internal sealed class SettingsDialog : Form
{
    private readonly Dictionary<ActionKind, Button> buttons = [];
    private readonly Settings settings;
    private readonly HotKeys hotkeys;
    private ActionKind? recording;

    public SettingsDialog(Settings settings, HotKeys hotkeys)
    {
        this.settings = settings; this.hotkeys = hotkeys;
        UI.Style(this, "JetSS — Ayarlar", new Size(620, 430));
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20) };
        panel.Controls.Add(UI.Label("Kendi kısayollarını belirle", 20));
        panel.Controls.Add(UI.Label("Kısayola tıkla, sonra tuş birleşimine bas. En az Ctrl veya Alt kullan. Esc: iptal.", 10));
        foreach (var kind in Enum.GetValues<ActionKind>())
        {
            var row = new FlowLayoutPanel { Width = 560, Height = 44 };
            row.Controls.Add(new Label { Text = UI.Title(kind), Width = 265, Height = 40, TextAlign = ContentAlignment.MiddleLeft });
            var button = UI.Button(settings.ShortcutFor(kind).ToString(), (_, _) => BeginRecord(kind));
            button.Width = 250; buttons[kind] = button; row.Controls.Add(button); panel.Controls.Add(row);
        }
        var copy = new CheckBox { Text = "Ekran görüntüsünü otomatik panoya kopyala", Checked = settings.AutoCopy, AutoSize = true };
        // Each toggle writes AutoCopy to settings and saves at once.
        copy.CheckedChanged += (_, _) => { settings.AutoCopy = copy.Checked; UI.Save(settings); };
        panel.Controls.Add(copy);
        panel.Controls.Add(UI.Button("Varsayılan kısayollar", (_, _) => Reset()));
        Controls.Add(panel);
        // Deactivating or closing the dialog ends any recording, so the hotkeys that were
        // suspended are resumed.
        Deactivate += (_, _) => CancelRecord();
        FormClosed += (_, _) => CancelRecord();
    }

    private void BeginRecord(ActionKind kind)
    {
        // Any earlier recording is cancelled first, so only one button shows the prompt and each
        // Suspend is paired with one Resume.
        CancelRecord();
        hotkeys.Suspend(); recording = kind; buttons[kind].Text = "Tuşlara bas… (Esc: iptal)";
    }

    private void CancelRecord()
    {
        if (recording is not { } kind) return;
        // The button label is restored from settings, and hotkeys are re-registered from the
        // current settings.
        recording = null; buttons[kind].Text = settings.ShortcutFor(kind).ToString(); hotkeys.Resume(settings);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey sees keys before the focused button, so while recording every keystroke is
        // consumed here by returning true.
        if (recording is not { } kind) return base.ProcessCmdKey(ref msg, keyData);
        var key = keyData & Keys.KeyCode;
        if (key == Keys.Escape) { CancelRecord(); return true; }
        // A bare modifier press is swallowed and recording continues until a non-modifier key
        // arrives.
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin) return true;
        uint modifiers = 0;
        // Each held modifier adds its hotkey flag. For example, Ctrl+Shift gives MOD_CONTROL |
        // MOD_SHIFT.
        if (keyData.HasFlag(Keys.Control)) modifiers |= Native.MOD_CONTROL;
        if (keyData.HasFlag(Keys.Alt)) modifiers |= Native.MOD_ALT;
        if (keyData.HasFlag(Keys.Shift)) modifiers |= Native.MOD_SHIFT;
        // Combinations without Ctrl or Alt, such as Shift+A or plain A, are ignored and recording
        // continues.
        if ((modifiers & (Native.MOD_CONTROL | Native.MOD_ALT)) == 0) return true;
        var shortcut = new Shortcut(modifiers, key);
        // Recording ends and hotkeys are resumed from the unchanged settings before the new
        // combination is tried.
        CancelRecord();
        // A combination already used by another action is rejected with a message, and nothing
        // changes.
        if (Enum.GetValues<ActionKind>().Any(x => x != kind && settings.ShortcutFor(x) == shortcut)) { MessageBox.Show(this, "Bu kısayol başka bir JetSS işleminde kullanılıyor."); return true; }
        var previous = settings.ShortcutFor(kind);
        // If registration fails, the previous shortcut is registered again and the settings stay
        // untouched.
        if (!hotkeys.Register(kind, shortcut)) { hotkeys.Register(kind, previous); MessageBox.Show(this, "Bu kısayol sistem veya başka bir uygulama tarafından kullanılıyor. Başka bir birleşim seç."); return true; }
        // Settings change and are saved only after registration succeeds.
        settings.Shortcuts[kind] = shortcut; UI.Save(settings); buttons[kind].Text = shortcut.ToString();
        return true;
    }

    private void Reset()
    {
        CancelRecord();
        // Defaults are tried by clearing the stored shortcuts and resuming. If Resume reports any
        // failures, the copied dictionary is restored and registered again, and nothing is saved.
        var previous = new Dictionary<ActionKind, Shortcut>(settings.Shortcuts);
        settings.Shortcuts.Clear();
        var failures = hotkeys.Resume(settings);
        if (failures.Count > 0) { settings.Shortcuts = previous; hotkeys.Resume(settings); MessageBox.Show(this, "Varsayılanlardan bazıları kullanılıyor; eski ayarlar korundu.\n" + string.Join("\n", failures)); return; }
        UI.Save(settings);
        // Button labels are refreshed only after the reset succeeds.
        foreach (var item in buttons.Keys) buttons[item].Text = settings.ShortcutFor(item).ToString();
    }
}

internal sealed class RecordingBar : Form
{
    private readonly Label status = new() { AutoSize = true, Padding = new Padding(6), ForeColor = Color.DarkRed };
    public RecordingBar(Action stop)
    {
        UI.Style(this, "JetSS — Kayıt", new Size(330, 55)); FormBorderStyle = FormBorderStyle.FixedToolWindow; TopMost = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        // The bar sits 20 pixels in from the top-right of the primary working area. For example,
        // with Right 1920 and Width 330, X is 1570.
        var area = Screen.PrimaryScreen!.WorkingArea; Location = new Point(area.Right - Width - 20, area.Top + 20);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill }; panel.Controls.Add(status); panel.Controls.Add(UI.Button("Durdur", (_, _) => stop()));
        Controls.Add(panel);
    }
    public void SetStatus(string text) => status.Text = text;
}

/// <summary>
/// Image is drawn letterboxed, and the drag selection is kept in control coordinates.
/// PixelSelection converts it to image pixels. The canvas never disposes Image.
/// </summary>
internal sealed class CropCanvas : Control
{
    public Bitmap? Image { get; set; }
    public event Action? SelectionChanged;
    private Point? start; private Rectangle selection;
    public CropCanvas() { DoubleBuffered = true; BackColor = Color.FromArgb(35, 42, 52); Dock = DockStyle.Fill; Cursor = Cursors.Cross; }
    private RectangleF ImageRect
    {
        get
        {
            if (Image is null) return RectangleF.Empty;
            // The smaller ratio makes the whole image fit, and the result is centred. For example,
            // in an 800×600 control a 1600×900 image gets scale min(0.5, 0.667) = 0.5 and is drawn
            // 800×450 at (0,75).
            var scale = Math.Min((float)Width / Image.Width, (float)Height / Image.Height);
            var width = Image.Width * scale; var height = Image.Height * scale;
            return new RectangleF((Width - width) / 2, (Height - height) / 2, width, height);
        }
    }
    public Rectangle PixelSelection
    {
        get
        {
            // With no image, or a selection under 2 pixels in either direction, the result is
            // Rectangle.Empty.
            if (Image is null || selection.Width < 2 || selection.Height < 2 || ImageRect.Width <= 0) return Rectangle.Empty;
            var area = ImageRect; var scale = Image.Width / area.Width;
            // Left and top are floored and right and bottom are ceiled, so partly covered pixels
            // are included, and Intersect clips the result to the image. In the example above, a
            // selection from (100,125) to (300,225) gives scale 2 and pixels (200,100) to
            // (600,300).
            var rect = Rectangle.FromLTRB((int)Math.Floor((selection.Left - area.Left) * scale), (int)Math.Floor((selection.Top - area.Top) * scale), (int)Math.Ceiling((selection.Right - area.Left) * scale), (int)Math.Ceiling((selection.Bottom - area.Top) * scale));
            return Rectangle.Intersect(rect, new Rectangle(Point.Empty, Image.Size));
        }
    }
    public void ClearSelection() { selection = Rectangle.Empty; start = null; SelectionChanged?.Invoke(); Invalidate(); }
    /// <summary>
    /// Resizing moves ImageRect, so a selection in control coordinates would no longer match the
    /// image. It is cleared, and listeners are notified.
    /// </summary>
    protected override void OnResize(EventArgs e) { ClearSelection(); base.OnResize(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        if (Image is null) return;
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(Image, ImageRect);
        if (!selection.IsEmpty)
        {
            using var outside = new Region(ImageRect); outside.Exclude(selection);
            using var dim = new SolidBrush(Color.FromArgb(100, Color.Black));
            e.Graphics.FillRegion(dim, outside);
            using var pen = new Pen(Color.Cyan, 2);
            e.Graphics.DrawRectangle(pen, selection);
        }
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Drags start only on the drawn image, not on the letterbox bars.
        if (e.Button != MouseButtons.Left || !ImageRect.Contains(e.Location)) return;
        Focus(); ClearSelection();
        start = e.Location; Capture = true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (start is not { } begin) return;
        var area = ImageRect;
        // The end point is clamped inward (ceiling of the left and top edges, floor of the right
        // and bottom edges), so the selection never reaches past the drawn image.
        var x = Math.Clamp(e.X, (int)Math.Ceiling(area.Left), (int)Math.Floor(area.Right));
        var y = Math.Clamp(e.Y, (int)Math.Ceiling(area.Top), (int)Math.Floor(area.Bottom));
        selection = Rectangle.FromLTRB(Math.Min(begin.X, x), Math.Min(begin.Y, y), Math.Max(begin.X, x), Math.Max(begin.Y, y));
        SelectionChanged?.Invoke(); Invalidate();
    }
    /// <summary>
    /// Releasing the button ends the drag but keeps the selection for PixelSelection.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { start = null; Capture = false; }
}
