using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace FrameRoll.Tests {
public class RecorderTests {
    [Fact]
    public void RecorderAddsAStepAtEachClickElsewhereAndSavesAPageAStep() {
        Ui.Run(() => {
            using (Sandbox sandbox = new Sandbox())
            using (CaptureStudio studio = sandbox.Open()) {
                Button open = Controls(studio).OfType<Button>().Single(button => button.Text == "Steps recorder");
                open.PerformClick();
                StepsRecorderForm recorder = Ui.Get<StepsRecorderForm>(studio, "steps");
                Ui.Until(() => recorder.Visible);
                Ui.Get<ComboBox>(studio, "mode").SelectedIndex = 2;
                Assert.DoesNotContain(Ui.Get<ComboBox>(studio, "source").Items.Cast<WindowTarget>(), window => window.Handle == recorder.Handle);
                Label status = Ui.Get<Label>(recorder, "status");

                Save(recorder);
                Assert.StartsWith("No steps recorded yet.", status.Text);
                Assert.Empty(sandbox.Saved("*"));

                Ui.Get<Button>(recorder, "record").PerformClick();
                Ui.Pump(200);
                for (int step = 1; step <= 2; step++) {
                    // A press held long enough for the recorder's poll, away from its own window.
                    CaptureEngine.SetCursorPos(800, 980 + step);
                    CaptureEngine.Send(new[] { CaptureEngine.MouseInput(0x0002, 0) });
                    Ui.Pump(300);
                    CaptureEngine.Send(new[] { CaptureEngine.MouseInput(0x0004, 0) });
                    Ui.Pump(300);
                }
                Assert.Contains("2 so far", status.Text);
                Save(recorder);
                string saved = sandbox.Saved("FrameRoll-Steps-*.pdf").Single();
                string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(saved));
                Assert.Contains("/Type /Pages /Count 2 ", pdf);
                Assert.Equal(2, Regex.Matches(pdf, "/Height " + SystemInformation.VirtualScreen.Height + " ").Count);
                Assert.Equal("Saved " + Path.GetFileName(saved), status.Text);

                // The steps went into that file, so the next save has none.
                Save(recorder);
                Assert.StartsWith("No steps recorded yet.", status.Text);
            }
        });
    }

    private static void Save(StepsRecorderForm recorder) {
        Task saving = recorder.SaveSteps();
        Ui.Until(() => saving.IsCompleted);
    }

    private static Control[] Controls(Control parent) {
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child))).ToArray();
    }
}
}
