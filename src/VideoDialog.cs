/*
 * Collects the settings for one video recording in a fixed-size dialog. The user picks a recording
 * kind, a screen or window target, quality, frame rate, audio, cursor and hardware options.
 * Confirm checks the target and asks for an MP4 path. It then writes the choices back into the
 * shared Settings, saves them, builds Request and closes with OK. The dialog never picks a region
 * itself; it only reports through SelectRegion that the region kind was chosen.
 */
namespace JetSS;

internal sealed class VideoDialog : Form
{
    /// <summary>
    /// Stays null until Confirm succeeds, so read it only after the dialog returns OK.
    /// </summary>
    public VideoRequest? Request { get; private set; }
    /// <summary>
    /// Index 1 is the region kind. The caller checks this because the dialog passes null as the
    /// third Request argument.
    /// </summary>
    public bool SelectRegion => kind.SelectedIndex == 1;
    private readonly Settings settings;
    private readonly ComboBox kind = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox screen = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox window = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox quality = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox fps = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Hardware acceleration starts checked every time and is never loaded into or saved to
    /// Settings, unlike the other three boxes.
    /// </summary>
    private readonly CheckBox system = new() { Text = "Sistem sesi (varsayılan çıkış)", AutoSize = true }, mic = new() { Text = "Mikrofon (varsayılan giriş)", AutoSize = true }, cursor = new() { Text = "Fare imlecini göster", AutoSize = true }, hardware = new() { Text = "Donanım hızlandırması", Checked = true, AutoSize = true };
    public VideoDialog(Settings settings)
    {
        this.settings = settings; UI.Style(this, "JetSS — Video kaydı", new(620, 570)); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(20) };
        panel.Controls.Add(UI.Label("Ekranını sesli kaydet", 20));
        // The index order is relied on everywhere: 0 is full screen, 1 is region and 2 is window,
        // as tested by SelectRegion, the enable handler and Confirm.
        kind.Items.AddRange(["Tam ekran", "Seçili alan", "Pencere"]); kind.SelectedIndex = 0;
        // Selecting index 0 assumes at least one screen exists.
        foreach (var x in Screen.AllScreens) screen.Items.Add(new ScreenItem(x)); screen.SelectedIndex = 0;
        RefreshWindows();
        // The saved Quality index is used directly as the combo index, and VideoGeometry.Fit reads
        // 0, 1 and 2 as 1080p, 4K and a capped original size.
        quality.Items.AddRange(["1080p", "4K", "Orijinal (H.264 sınırına kadar)"]); quality.SelectedIndex = settings.Quality;
        // Fps is stored as 30 or 60, and any value other than 60 selects 30.
        fps.Items.AddRange(["30 FPS", "60 FPS"]); fps.SelectedIndex = settings.Fps == 60 ? 1 : 0;
        Row("Kayıt türü", kind); Row("Ekran", screen); Row("Pencere", window); Row("Kalite", quality); Row("Akıcılık", fps);
        // Only window mode uses the window list, and the screen list is disabled then. The initial
        // state is set by the next line because this handler has not fired yet.
        kind.SelectedIndexChanged += (_, _) => { window.Enabled = kind.SelectedIndex == 2; screen.Enabled = kind.SelectedIndex != 2; };
        window.Enabled = false;
        system.Checked = settings.SystemAudio; mic.Checked = settings.Microphone; cursor.Checked = settings.Cursor;
        panel.Controls.AddRange([system, mic, cursor, hardware]);
        panel.Controls.Add(UI.Label("MP4 • H.264 / AAC • 3 saniye geri sayım\nHer iki ses seçeneğini açabilir veya sessiz kayıt yapabilirsin. Yankıyı azaltmak için kulaklık kullan.", 9));
        var buttons = new FlowLayoutPanel { Width = 560, Height = 50 };
        buttons.Controls.Add(UI.Button("Kaydı başlat…", (_, _) => Confirm())); buttons.Controls.Add(UI.Button("Pencereleri yenile", (_, _) => RefreshWindows()));
        panel.Controls.Add(buttons); Controls.Add(panel);

        // Local helper that adds a labelled row to the captured panel, so rows appear in call
        // order.
        void Row(string title, Control control)
        {
            var row = new FlowLayoutPanel { Width = 565, Height = 36 };
            row.Controls.Add(new Label { Text = title, Width = 100, Padding = new(0, 5, 0, 0) }); control.Width = 430; row.Controls.Add(control);
            panel.Controls.Add(row);
        }
    }
    /// <summary>
    /// Rebinds the list to a fresh Native.Windows() result, so windows opened after the dialog
    /// appeared show up after a refresh.
    /// </summary>
    private void RefreshWindows() => window.DataSource = Native.Windows();
    private void Confirm()
    {
        // A screen is required even in window mode because Request always carries one.
        var selected = screen.SelectedItem as ScreenItem; if (selected is null) return;
        var chosen = kind.SelectedIndex == 2 ? window.SelectedItem as WindowTarget : null;
        if (kind.SelectedIndex == 2 && chosen is null) { MessageBox.Show(this, "Bir pencere seç."); return; }
        using var save = new SaveFileDialog { Filter = "MP4 video|*.mp4", AddExtension = true, OverwritePrompt = true, FileName = $"JetSS_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.mp4" };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        // Settings change only after the save dialog returns OK, so cancelling keeps the earlier
        // preferences. For example, fps index 1 stores 60.
        settings.Quality = quality.SelectedIndex; settings.Fps = fps.SelectedIndex == 1 ? 60 : 30; settings.SystemAudio = system.Checked; settings.Microphone = mic.Checked; settings.Cursor = cursor.Checked;
        UI.Save(settings);
        // Audio and cursor values come from the controls just written to settings, and hardware
        // comes straight from its checkbox.
        Request = new(selected.Screen, chosen, null, settings.Quality, settings.Fps, system.Checked, mic.Checked, cursor.Checked, hardware.Checked, save.FileName);
        DialogResult = DialogResult.OK; Close();
    }
    /// <summary>
    /// ToString supplies the combo text, for example a device name followed by "1920 × 1080".
    /// </summary>
    private sealed record ScreenItem(Screen Screen) { public override string ToString() => $"{Screen.DeviceName} — {Screen.Bounds.Width} × {Screen.Bounds.Height}"; }
}
