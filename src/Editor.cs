/*
 * Shows a captured bitmap in a form where the user drags a selection on the canvas to crop it, and
 * can undo, reset, copy it to the clipboard or save it as PNG or JPEG. The form owns original,
 * current and the bitmaps in undo. Every change swaps current and then calls UpdateImage, which
 * hands the image to the canvas, clears the selection and refreshes the button and status text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JetSS;

internal sealed class Editor : Form
{
    /// <summary>
    /// Never edited; it is only copied on Reset and is disposed with the form, so the caller gives
    /// up the bitmap.
    /// </summary>
    private readonly Bitmap original;
    private Bitmap current;
    /// <summary>
    /// Earlier versions of current, oldest first; Crop pushes to it and Undo pops from it.
    /// </summary>
    private readonly List<Bitmap> undo = [];
    private readonly CropCanvas canvas = new();
    private readonly Button crop;
    private readonly Button back;
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleLeft };

    public Editor(Bitmap image)
    {
        original = image;
        current = new Bitmap(image);
        UI.Style(this, "JetSS — Önizleme ve kırpma", new Size(1000, 700));
        MinimumSize = new(740, 450);
        FlowLayoutPanel bar = new() { Dock = DockStyle.Top, Height = 58, Padding = new(6) };
        crop = UI.Button("Seçimi kırp", (_, _) => Crop());
        back = UI.Button("Geri al", (_, _) => Undo());
        bar.Controls.AddRange([crop, back, UI.Button("Orijinale dön", (_, _) => Reset()), UI.Button("Kopyala", async (_, _) => await Copy()), UI.Button("Kaydet…", (_, _) => Save())]);
        Controls.Add(canvas);
        Controls.Add(status);
        Controls.Add(bar);
        // Crop stays disabled while the selection is empty.
        canvas.SelectionChanged += () => crop.Enabled = !canvas.PixelSelection.IsEmpty;
        UpdateImage();
    }

    private void UpdateImage()
    {
        canvas.Image = current;
        canvas.ClearSelection();
        back.Enabled = undo.Count > 0;
        status.Text = $"  {current.Width} × {current.Height} piksel • Kırpmak için resmin üzerinde sürükle";
    }

    private void Crop()
    {
        Rectangle selection = canvas.PixelSelection;
        if (selection.IsEmpty) return;
        // Copies the selected pixels into a new 32-bit ARGB bitmap; the old current is kept for
        // undo, not disposed.
        Bitmap result = current.Clone(selection, PixelFormat.Format32bppArgb);
        undo.Add(current);
        // Caps history at ten steps: the eleventh crop disposes and drops the oldest saved bitmap.
        if (undo.Count > 10) { undo[0].Dispose(); undo.RemoveAt(0); }
        current = result;
        UpdateImage();
    }

    private void Undo()
    {
        if (undo.Count == 0) return;
        // The discarded result is disposed before the last saved bitmap takes its place.
        current.Dispose();
        current = undo[^1];
        undo.RemoveAt(undo.Count - 1);
        UpdateImage();
    }

    private void Reset()
    {
        current.Dispose();
        undo.ForEach(x => x.Dispose());
        undo.Clear();
        // A fresh copy, so original survives later crops and resets.
        current = new(original);
        UpdateImage();
    }

    public async Task Copy()
    {
        // SetImage throws ExternalException while another program holds the clipboard, so it makes
        // up to three tries 120 ms apart before the user is told.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // The form may have closed during the delay.
            if (IsDisposed) return;
            try { Clipboard.SetImage(current); status.Text = "  Panoya kopyalandı."; return; }
            catch (ExternalException) { await Task.Delay(120); }
        }
        if (!IsDisposed) MessageBox.Show(this, "Pano başka bir uygulama tarafından kullanılıyor. Tekrar dene.", "JetSS");
    }

    private void Save()
    {
        using SaveFileDialog dialog = new()
        {
            Filter = "PNG görüntüsü|*.png|JPEG görüntüsü|*.jpg",
            FileName = $"JetSS_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Encodes to a hidden temp file in the target folder and then moves it over the chosen
        // name, so a failed encode leaves an existing file untouched. The finally block removes
        // the temp file if the move did not happen.
        string temporary = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, ".JetSS-" + Guid.NewGuid() + ".tmp");
        try
        {
            if (dialog.FilterIndex == 2)
            {
                // The second filter entry is JPEG, saved at quality 95; any other entry saves PNG.
                ImageCodecInfo encoder = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
                using EncoderParameters parameters = new(1);
                parameters.Param[0] = new(Encoder.Quality, 95L);
                current.Save(temporary, encoder, parameters);
            }
            else current.Save(temporary, ImageFormat.Png);
            File.Move(temporary, dialog.FileName, true);
            status.Text = "  Kaydedildi: " + dialog.FileName;
        }
        catch (Exception exception) { UI.Error(exception); }
        finally { try { File.Delete(temporary); } catch { } }
    }

    /// <summary>
    /// Runs before the focused control sees the key; returning true consumes it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.S | Keys.Control)) { Save(); return true; }
        if (keyData == (Keys.C | Keys.Control)) { _ = Copy(); return true; }
        if (keyData == (Keys.Z | Keys.Control)) { Undo(); return true; }
        if (keyData == Keys.Escape) { canvas.ClearSelection(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches the image so the canvas keeps no disposed bitmap.
            canvas.Image = null;
            original.Dispose();
            current.Dispose();
            undo.ForEach(x => x.Dispose());
        }
        base.Dispose(disposing);
    }
}
