/*
 * Jobs 1 and 16: the program starts with its window built, OCR checked and the scanner list
 * filled, and writes its diagnostics log beside itself.
 */
namespace DocumentScanner.Tests;

public class StartupTests
{
    [Fact]
    public void MainWindowListsTheDialogEntryAndTheStandInDeviceAndLogsTheOcrState()
    {
        var station = new Station();
        station.Run(async () =>
        {
            await station.LoggedIn();
            var scanners = station.Get<ComboBox>("_cmbScanner").Items.Cast<string>().ToArray();
            Assert.Equal(new[] { "— Use WIA Dialog —", "Stand-in Scanner (WIA_PAGES_DIR)" }, scanners);
            Assert.True(station.Get<bool>("_ocrReady"));
        });
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", $"ocr_diag_{DateTime.Now:yyyyMMdd}.log");
        Assert.Matches(@"\[\d\d:\d\d:\d\d\.\d{3}\] \[INFO\] Local OCR ready: True", File.ReadAllText(log));
    }
}
