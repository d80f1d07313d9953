using BoardStandIn;
using JalmeZa.Core;
using JalmeZa.Core.Calibration;

namespace JalmeZaExample.Tests;

public sealed class ExampleTests
{
    [Theory]
    [InlineData(0, 0xFFF6, 0b010, false, -10, true, false)]
    [InlineData(2, 10, 0b101, true, 10, false, true)]
    public void ParseReadsModeSignedCorrectionAndStatusBits(ushort mode, ushort ppm, ushort status, bool active, short expectedPpm, bool saved, bool modified)
    {
        // r[0..3] are mode, seconds, signed ppm and status; 0xFFF6 as a signed 16-bit value is
        // −10.
        var r = new ushort[CalibrationPage.REG_CANT];
        (r[0], r[1], r[2], r[3]) = (mode, 42, ppm, status);
        // Pickup 1 from offset 5, pickup 2 from 14: N, Dt, pulses (low word first), windows, mHz.
        ushort[] p1 = [0x1170, 1, 0x4B40, 0x4C, 0x0000, 0x10, 3, 0x4240, 0xF], p2 = [250, 0, 0xF080, 0xF, 0, 0, 0, 0, 0];
        p1.CopyTo(r, 5);
        p2.CopyTo(r, 14);

        var e = CalibrationPage.Parse(r);

        Assert.Equal((active, (ushort)42, expectedPpm, saved, modified), (e.Activa, e.Segundos, e.Ppm, e.Guardada, e.Modificada));
        // Low word first: 0x1170 + 1·65536 = 70000, 0x4B40 + 0x4C·65536 = 5,000,000, 0x10·65536 =
        // 1,048,576, 0x4240 + 0xF·65536 = 1,000,000.
        Assert.Equal((70000u, 5_000_000u, 1_048_576u, (ushort)3, 1_000_000u), (e.Pickup[0].N, e.Pickup[0].Dt, e.Pickup[0].PulsosV, e.Pickup[0].Ventanas, e.Pickup[0].MHz));
        Assert.Equal((250u, 1_044_608u), (e.Pickup[1].N, e.Pickup[1].Dt));
        // One register short must be rejected.
        Assert.Throws<ArgumentException>(() => CalibrationPage.Parse(new ushort[CalibrationPage.REG_CANT - 1]));
    }

    /// <summary>
    /// FRec = N / Dt · 10^6, e.g. 5000 / 5,000,000 → 1000. Ppm(ref) = (ref − FRec) / FRec · 10^6,
    /// e.g. 999.9 → +100.01. FVent = pulses / windows / 1.048576, e.g. 1049 → 1000.404. DifVent is
    /// (FVent − FRec) / FRec in ppm → 404.4. A zero N, Dt or window count leaves the values that
    /// depend on it null.
    /// </summary>
    [Theory]
    [InlineData(5000u, 5_000_000u, 1049u, 1, 1000.0, 1000.404, 0.0, 404.4)]
    [InlineData(9999u, 10_000_000u, 0u, 0, 999.9, null, 100.01, null)]
    [InlineData(0u, 5_000_000u, 2_097_152u, 2, null, 1_000_000.0, null, null)]
    [InlineData(5000u, 0u, 0u, 0, null, null, null, null)]
    public void LecturaGivesFrequenciesAndPpmOnlyFromWhatWasMeasured(uint n, uint dt, uint pulses, int windows, double? fRec, double? fVent, double? ppmAt1000, double? difVent)
    {
        var l = new CalibrationPage.Lectura { N = n, Dt = dt, PulsosV = pulses, Ventanas = (ushort)windows };

        Assert.Equal(fRec, l.FRec.HasValue ? Math.Round(l.FRec.Value, 3) : null);
        Assert.Equal(fVent, l.FVent.HasValue ? Math.Round(l.FVent.Value, 3) : null);
        Assert.Equal(ppmAt1000, l.Ppm(1000) is { } p ? Math.Round(p, 2) : null);
        Assert.Equal(difVent, l.DifVentPpm is { } d ? Math.Round(d, 1) : null);
    }

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    [Fact]
    public void CalibrationTabProposesTheMeasuredErrorAndWritingItTwiceKeepsItUntilSaved()
    {
        using var ui = new UiPump();
        // The proposed correction is expected to equal this crystalPpm, 137.
        using var server = new BoardServer(new Board(12, crystalPpm: 137), 0);
        var settings = new ExampleSettings { Port = server.Port };
        var com = new TcpCommunicator(settings);
        using var form = new ExampleForm(settings, com);
        try
        {
            form.Show();
            ((Button)form.Controls.Find("buttonConnect", true).Single()).PerformClick();
            Assert.True(ui.Until(com.GetConnectionStatus), "not connected");
            var tabs = (TabControl)form.Controls.Find("tabControl1", true).Single();
            var page = tabs.TabPages["tabPageCalibration"]!;
            tabs.SelectedTab = page;
            // The reference is the first NumericUpDown on the page and the proposal the last.
            var (reference, proposal) = (All(page).OfType<NumericUpDown>().First(), All(page).OfType<NumericUpDown>().Last());
            Button Command(string key) => All(page).OfType<Button>().Single(b => b.Text == ChromeText.Get(key));
            var boardPpm = All(page).OfType<Label>().Single(l => l.Text == ChromeText.Get("Cal_BoardPpm"));
            // The board's value is the control that follows its caption in the same parent.
            var board = boardPpm.Parent!.Controls[boardPpm.Parent.Controls.IndexOf(boardPpm) + 1];
            void Press(string key, string expected)
            {
                // Commands stay disabled while an operation runs, so wait for each one.
                Assert.True(ui.Until(() => Command(key).Enabled), key + " stays disabled");
                Command(key).PerformClick();
                Assert.True(ui.Until(() => board.Text == expected), $"{key}: {board.Text}");
            }

            reference.Value = 1000;
            Press("Cal_Start", "0 ppm · " + ChromeText.Get("Cal_NotCalibrated"));
            Assert.True(ui.Until(() => proposal.Value == 137), "proposed " + proposal.Value);
            Press("Cal_WritePpm", "+137 ppm · " + ChromeText.Get("Cal_Unsaved"));
            // Over the next 1.5 s of reads the proposal must not leave the written 137.
            ui.Until(() => proposal.Value != 137, 1.5);
            Assert.Equal(137, proposal.Value);
            Press("Cal_WritePpm", "+137 ppm · " + ChromeText.Get("Cal_Unsaved"));
            proposal.Value = 120; // the operator's own correction outlives the next reads
            ui.Until(() => proposal.Value != 120, 1.5);
            Press("Cal_WritePpm", "+120 ppm · " + ChromeText.Get("Cal_Unsaved"));
            Press("Cal_Save", "+120 ppm · " + ChromeText.Get("Cal_Saved"));
        }
        finally
        {
            // Waits for the disconnect to finish before the form and server are disposed.
            var disconnect = com.DisconnectAsync();
            ui.Until(() => disconnect.IsCompleted);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BusyDisablesCommandsAndItsEndRestoresTheModulesLastChoice(bool enabledWhileBusy)
    {
        using var form = new ExampleForm(new ExampleSettings(), new TcpCommunicator(new ExampleSettings()));
        var read = (Button)form.Controls.Find("btnReadFromDevice", true).Single();
        Assert.False(read.Enabled); // offline
        form.Shell.SetCommandsEnabled(true);
        Assert.True(read.Enabled);

        form.Shell.SetBusy(true);
        Assert.Equal((false, true), (read.Enabled, form.UseWaitCursor));
        // A choice made while busy must not enable the button; it is applied when busy ends.
        form.Shell.SetCommandsEnabled(enabledWhileBusy);
        Assert.False(read.Enabled);
        form.Shell.SetBusy(false);

        Assert.Equal((enabledWhileBusy, false, false), (read.Enabled, form.UseWaitCursor, form.Shell.IsBusy));
    }

    [Theory]
    [InlineData(CloseReason.WindowsShutDown, true, false)]
    [InlineData(CloseReason.UserClosing, true, true)]
    [InlineData(CloseReason.FormOwnerClosing, false, false)]
    public void ClosingThatNeedsNoQuestionPassesWithoutSaving(CloseReason reason, bool dirty, bool reloadingForLanguage)
    {
        using var form = new ExampleForm(new ExampleSettings(), new TcpCommunicator(new ExampleSettings()));
        var saves = 0;
        var e = new FormClosingEventArgs(reason, false);

        // true means the close goes through unasked; the save callback must never run in these
        // cases.
        Assert.True(form.Shell.HandleClosing(e, dirty, reloadingForLanguage, () => ++saves > 0));
        Assert.Equal((false, 0), (e.Cancel, saves));
    }
}
