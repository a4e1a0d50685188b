/*
 * Jobs 1 and 16: the program starts with its window built, OCR checked and the scanner list
 * filled, and writes its diagnostics log beside itself.
 */
using System.Text.RegularExpressions;

namespace DocumentScanner.Tests;

public class StartupTests
{
    [Fact]
    public void MainWindowListsTheDialogEntryAndTheStandInDeviceAndLogsTheOcrState()
    {
        // The diagnostics log sits under logs beside the test binary, with one file per local
        // date.
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", $"ocr_diag_{DateTime.Now:yyyyMMdd}.log");
        // Counts the timestamped INFO lines that report local OCR ready, or zero when there is no
        // log yet. Comparing the count before and after keeps the check valid when earlier runs
        // already wrote to the same day's file.
        int OcrStateLines() => File.Exists(log) ? Regex.Matches(File.ReadAllText(log), @"\[\d\d:\d\d:\d\d\.\d{3}\] \[INFO\] Local OCR ready: True").Count : 0;
        int before = OcrStateLines();
        var station = new Station();
        station.Run(async () =>
        {
            await station.LoggedIn();
            var scanners = station.Get<ComboBox>("_cmbScanner").Items.Cast<string>().ToArray();
            Assert.Equal(new[] { "— Use WIA Dialog —", "Stand-in Scanner (WIA_PAGES_DIR)" }, scanners);
            Assert.True(station.Get<bool>("_ocrReady"));
        });
        // This is checked after Run returns and the window has closed, so one new line means
        // startup logged the OCR state once.
        Assert.Equal(before + 1, OcrStateLines());
    }

    [Fact]
    public void ThumbnailsShowBelowTheBarsAutoPagesFitsTheSettingsBarAndProgressLiesOverThumbnails()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.Run(async () =>
        {
            // Maps a control's client area through screen coordinates into the form's client
            // space, so controls in different panels can be compared.
            Rectangle OnForm(Control c) => station.Form.RectangleToClient(c.RectangleToScreen(c.ClientRectangle));
            await station.StartOnDevice();
            station.Get<Button>("_btnScan").PerformClick();
            // This is checked straight after the click and before awaiting the scan, while the
            // overlay is up.
            Assert.True(OnForm(station.Get<FlowLayoutPanel>("_thumbnailGrid")).Contains(OnForm(station.Get<Panel>("_progressOverlay"))));
            await station.Scanned();
            Assert.True(OnForm(station.Thumbnails[0]).Top >= OnForm(station.Get<Panel>("_infoBar")).Bottom);
            Assert.True(OnForm(station.Get<Panel>("_settingsBar")).Contains(OnForm(station.Get<NumericUpDown>("_numAutoScanCount"))));
        });
    }
}
