using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace FrameRoll.Tests {
/// <summary>
/// The jobs on a result: the preview, crop, saving as PNG or PDF, auto-save and the remembered
/// save settings.
/// </summary>
public class ResultTests {
    [Fact]
    public void CropNarrowsTwiceAndResetRestoresTheOriginal() {
        Ui.Run(() => {
            using (Sandbox sandbox = new Sandbox(false))
            using (CaptureStudio studio = sandbox.Open()) {
                Ui.Call(studio, "SetResult", Coded(300, 400));
                PreviewPane preview = Ui.Get<PreviewPane>(studio, "preview");
                Button crop = Ui.Get<Button>(studio, "crop");
                crop.PerformClick();
                Assert.True(preview.Selecting);
                Drag(preview, new Point(preview.Width / 2 - 100, 40), new Point(preview.Width / 2 + 60, 150));
                Assert.Equal("Apply crop", crop.Text);
                Rectangle first = preview.Selection;
                crop.PerformClick();
                Ui.Until(() => Current(studio).Width == first.Width);
                Assert.Equal(first.Size, new Size(Current(studio).Width, Current(studio).Height));
                Assert.Equal(Code(first.X, first.Y), Corner(Current(studio)));

                crop.PerformClick();
                Drag(preview, new Point(preview.Width / 2 - 20, 60), new Point(preview.Width / 2 + 40, 100));
                Rectangle second = preview.Selection;
                crop.PerformClick();
                Ui.Until(() => Current(studio).Width == second.Width);
                Assert.Equal(Code(first.X + second.X, first.Y + second.Y), Corner(Current(studio)));

                Ui.Get<Button>(studio, "reset").PerformClick();
                Assert.Equal(300, Current(studio).Width);
                Assert.Equal(400, Current(studio).Height);
            }
        });
    }

    [Fact]
    public void SaveNowWritesANamedPngIntoTheSaveFolder() {
        Ui.Run(() => {
            using (Sandbox sandbox = new Sandbox(false))
            using (CaptureStudio studio = sandbox.Open()) {
                Ui.Call(studio, "SetResult", Coded(300, 400));
                Ui.Get<Button>(studio, "save").PerformClick();
                Ui.Until(() => sandbox.Saved("*.png").Length == 1);
                string saved = sandbox.Saved("*.png")[0];
                Assert.Matches(new Regex(@"^FrameRoll-\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d-[0-9a-f]{10}\.png$"), Path.GetFileName(saved));
                Assert.Equal(Code(120, 330), Ui.Pixel(saved, 120, 330).ToArgb() & 0xFFFFFF);
                Ui.Until(() => Ui.Get<Label>(studio, "status").Text.StartsWith("Saved " + Path.GetFileName(saved)));
            }
        });
    }

    [Fact]
    public void PdfTakesThePaperAndLandscapeAndFourKWidthRescalesBothFormats() {
        Ui.Run(() => {
            using (Sandbox sandbox = new Sandbox(false))
            using (CaptureStudio studio = sandbox.Open()) {
                Ui.Call(studio, "SetResult", Coded(300, 400));
                Ui.Get<ComboBox>(studio, "format").SelectedIndex = 1;
                Ui.Get<ComboBox>(studio, "paper").SelectedIndex = 1;
                Ui.Get<Button>(studio, "save").PerformClick();
                Ui.Until(() => Ui.Get<Label>(studio, "status").Text.StartsWith("Saved "));
                // A narrow image keeps 0.75 points per pixel on A4: 300 × 400 px are drawn 225 × 300 pt.
                Assert.Contains("\n225 0 0 300 ", File.ReadAllText(sandbox.Saved("*.pdf")[0], Encoding.ASCII));
                File.Delete(sandbox.Saved("*.pdf")[0]);
                CheckBox landscape = Ui.Get<CheckBox>(studio, "landscape");
                Assert.True(landscape.Enabled);
                landscape.Checked = true;
                Ui.Get<ComboBox>(studio, "size").SelectedIndex = 1;
                Ui.Get<Button>(studio, "save").PerformClick();
                Ui.Until(() => sandbox.Saved("*.pdf").Length == 1);
                string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(sandbox.Saved("*.pdf")[0]));
                Assert.Contains("/MediaBox [0 0 841.889764 595.275591]", pdf);
                Assert.Contains("/Width 3840 ", pdf);

                Ui.Get<ComboBox>(studio, "format").SelectedIndex = 0;
                Ui.Until(() => Ui.Get<Button>(studio, "save").Enabled);
                Ui.Get<Button>(studio, "save").PerformClick();
                Ui.Until(() => sandbox.Saved("*.png").Length == 1);
                using (Bitmap png = new Bitmap(sandbox.Saved("*.png")[0])) Assert.Equal(new Size(3840, 5120), png.Size);
            }
        });
    }

    [Fact]
    public void AutoSaveFollowsTheCheckBoxAndIsRemembered() {
        Ui.Run(() => {
            using (Sandbox sandbox = new Sandbox())
            using (CaptureStudio studio = sandbox.Open()) {
                Ui.Get<CheckBox>(studio, "autoSave").Checked = false;
                Assert.False(new DesktopSettings().AutoSave);
                Ui.Get<Button>(studio, "start").PerformClick();
                Ui.Until(() => Ui.Get<Label>(studio, "status").Text.StartsWith("Screenshot captured"));
                Ui.Pump(300);
                Assert.Empty(sandbox.Saved("*"));

                Ui.Get<CheckBox>(studio, "autoSave").Checked = true;
                Assert.True(new DesktopSettings().AutoSave);
                Ui.Get<Button>(studio, "start").PerformClick();
                Ui.Until(() => sandbox.Saved("*.png").Length == 1);
            }
        });
    }

    [Fact]
    public void FormatAndFolderAreRememberedForTheNextLaunch() {
        Ui.Run(() => {
            using (Sandbox sandbox = new Sandbox()) {
                using (CaptureStudio studio = sandbox.Open()) Ui.Get<ComboBox>(studio, "format").SelectedIndex = 1;
                using (CaptureStudio studio = sandbox.Open()) {
                    Assert.Equal(1, Ui.Get<ComboBox>(studio, "format").SelectedIndex);
                    Assert.Equal(sandbox.Folder, Ui.Get<Label>(studio, "folderName").Text);
                }
            }
        });
    }

    [Fact]
    public void TallResultShowsOnlyTheRowsInViewAndScrolls() {
        Ui.Run(() => {
            using (Sandbox sandbox = new Sandbox(false))
            using (CaptureStudio studio = sandbox.Open())
            using (Bitmap strip = new Bitmap(1920, 2000)) {
                CaptureImage tall = new CaptureImage(1920);
                for (int i = 0; i < 20; i++) tall.Append(strip);
                Ui.Call(studio, "SetResult", tall);
                PreviewPane preview = Ui.Get<PreviewPane>(studio, "preview");
                preview.Refresh();
                Rectangle shown = Ui.Get<Rectangle>(preview, "shownArea");
                Assert.Equal(new Rectangle(0, 0, 1920, shown.Height), shown);
                Assert.InRange(shown.Height, 1, 2000);
                Assert.Equal("1,920 × 40,000 px", Ui.Get<Label>(studio, "info").Text);
                for (int i = 0; i < 5; i++) Ui.Call(preview, "OnMouseWheel", Ui.Mouse(50, 50, -120));
                preview.Refresh();
                Assert.True(Ui.Get<Rectangle>(preview, "shownArea").Top > 0);
            }
        });
    }

    /// <summary>
    /// An image whose every pixel tells its own place: red and green are x and y modulo 256, blue
    /// counts the blocks of 256 rows.
    /// </summary>
    internal static CaptureImage Coded(int width, int height) {
        using (Bitmap bitmap = new Bitmap(width, height)) {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, Color.FromArgb(255, Color.FromArgb(Code(x, y))));
            return CaptureImage.FromBitmap(bitmap);
        }
    }

    internal static int Code(int x, int y) {
        return Color.FromArgb(x % 256, y % 256, (x / 256 + y / 256 * 4) % 256).ToArgb() & 0xFFFFFF;
    }

    private static CaptureImage Current(CaptureStudio studio) {
        return (CaptureImage)Ui.Call(studio, "get_Current");
    }

    private static int Corner(CaptureImage image) {
        using (Bitmap pixel = image.Preview(new Rectangle(0, 0, 1, 1), 1, 1)) return pixel.GetPixel(0, 0).ToArgb() & 0xFFFFFF;
    }

    private static void Drag(PreviewPane preview, Point from, Point to) {
        Ui.Call(preview, "OnMouseDown", Ui.Mouse(from.X, from.Y));
        Ui.Call(preview, "OnMouseMove", Ui.Mouse(to.X, to.Y));
        Ui.Call(preview, "OnMouseUp", Ui.Mouse(to.X, to.Y));
    }
}
}
