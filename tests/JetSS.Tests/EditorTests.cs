/*
 * Tests the image editor on a bitmap passed in directly, without any capture: cropping with its
 * undo history, the return to the original, copying and saving. Sizes are read back from the
 * status label, whose text starts with the width × height before the word ending in "piksel".
 */
namespace JetSS.Tests;

public class EditorTests : UiTest
{
    private static Editor Open(int width, int height)
    {
        var editor = new Editor(new Bitmap(width, height));
        editor.Show();
        return editor;
    }

    /// Drags over the lower right quarter of the drawn image and returns the pixels selected.
    private static Size Select(Editor editor)
    {
        var canvas = Gui.All(editor).OfType<CropCanvas>().Single();
        // Dragging from the canvas centre to its last pixel selects the lower right quarter of the
        // canvas in screen pixels; PixelSelection converts this to image pixels, whatever zoom is
        // in use.
        Gui.Drag(canvas, new(canvas.Width / 2, canvas.Height / 2), new(canvas.Width - 1, canvas.Height - 1));
        return canvas.PixelSelection.Size;
    }

    /// <summary>
    /// Splits at the first 'p', so "  4096 × 3072 piksel" gives "4096 × 3072".
    /// </summary>
    private static string Size(Editor editor) => Gui.Status(editor).Split('p')[0].Trim();

    [Fact]
    public void CropUndoesTenStepsAndReturnsToTheOriginal()
    {
        var editor = Open(4096, 3072);
        var crop = Gui.All(editor).OfType<Button>().First(x => x.Text == "Seçimi kırp");
        var sizes = new List<string>();
        // Eleven crops, so sizes[0] through sizes[10] hold the size after each one, and each
        // reported size must equal the selection that was cropped.
        for (var step = 0; step < 11; step++)
        {
            var selected = Select(editor);
            Gui.Click(editor, "Seçimi kırp");
            Assert.Equal($"{selected.Width} × {selected.Height}", Size(editor));
            sizes.Add(Size(editor));
        }
        Select(editor);
        // Escape clears the selection, which disables the crop button. The undo button and Ctrl+Z
        // then undo one crop each: sizes[10] back to sizes[9], then to sizes[8].
        Assert.True(Gui.Key(editor, Keys.Escape));
        Assert.False(crop.Enabled);
        Gui.Click(editor, "Geri al");
        Assert.True(Gui.Key(editor, Keys.Control | Keys.Z));
        Assert.Equal(sizes[8], Size(editor));
        // Eight more undos reach sizes[0], and the undo button is then disabled. The history
        // therefore holds ten steps and cannot go back to the uncropped 4096 × 3072.
        for (var step = 0; step < 8; step++) Gui.Click(editor, "Geri al");
        Assert.Equal(sizes[0], Size(editor));
        Assert.False(Gui.All(editor).OfType<Button>().First(x => x.Text == "Geri al").Enabled);
        // Returning to the original restores the full image even after the undo history has run
        // out.
        Gui.Click(editor, "Orijinale dön");
        Assert.Equal("4096 × 3072", Size(editor));
        Assert.True(Gui.Key(editor, Keys.Control | Keys.C));
        Assert.True(Clipboard.ContainsImage());
    }

    [Theory]
    [InlineData(0, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' })]
    [InlineData(1, new byte[] { 0xFF, 0xD8, 0xFF })]
    public void SaveWritesTheChosenFormat(int filter, byte[] header)
    {
        // A fresh folder, so that GetFiles proves exactly one file was written, under the name
        // chosen in the dialog.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "JetSS-save-" + Guid.NewGuid())).FullName;
        // Filter index 0 is paired with a .png name and index 1 with a .jpg name; each case checks
        // the first bytes of the file for that format.
        var path = Path.Combine(folder, filter == 0 ? "shot.png" : "shot.jpg");
        var editor = Open(64, 48);
        Gui.SaveAs(path, filter);
        Assert.True(Gui.Key(editor, Keys.Control | Keys.S));
        Assert.Equal(header, File.ReadAllBytes(path).Take(header.Length));
        Assert.Equal([path], Directory.GetFiles(folder));
        Assert.Equal("  Kaydedildi: " + path, Gui.Status(editor));
    }
}
