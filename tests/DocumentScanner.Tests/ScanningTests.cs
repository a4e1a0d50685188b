/*
 * Jobs 4 to 7: sessions on the stand-in scanner, the WIA dialog entry, the feeder loop, blank
 * pages and auto-scan. Every test also closes the window, and the station fails it when closing
 * raises anything.
 */
using System.Reflection;
using DocumentScanner.Services;

namespace DocumentScanner.Tests;

public class ScanningTests
{
    /// <summary>
    /// With default settings the scan goes through the feeder, so one click takes all three pages.
    /// </summary>
    [Fact]
    public void ScanWithAdfSavesEveryPageOfTheFeeder()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.AddPage("p2.png", "Second page");
        station.AddPage("p3.png", "Third page");
        station.Run(async () =>
        {
            await station.StartOnDevice();
            await station.Click("_btnScan");
            Assert.Equal("Pages Saved: 3", station.Label("_lblPages"));
            // WIA's Document Handling Select (3088) is 1 for the feeder, 2 for the flatbed.
            var device = (WIA.Device)typeof(ScannerService).GetField("_connectedDevice", BindingFlags.NonPublic | BindingFlags.Instance)!
                .GetValue(station.Get<ScannerService>("_scannerService"));
            Assert.Equal(1, device.Properties[3088].get_Value());
        });
        // The first page's number names all three files: the first page gets the bare number and
        // the later ones get -1 and -2. One session is one charge.
        Assert.Equal(new[] { "234567890123-1.pdf", "234567890123-2.pdf", "234567890123.pdf" }, station.Saved("234567890123"));
        Assert.Equal(1, TestApi.Charges);
    }

    [Fact]
    public void DialogEntryScansOnePage()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.AddPage("p2.png", "Second page");
        station.Run(async () =>
        {
            await station.LoggedIn();
            // The session is started by the button, not StartOnDevice. One click then saves one
            // PDF, although a second page is still waiting.
            await station.Click("_btnStart");
            await station.Click("_btnScan");
        });
        Assert.Equal(new[] { "234567890123.pdf" }, station.Saved("234567890123"));
    }

    [Fact]
    public void SkipBlankDropsABlankPage()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.AddPage("p2.png");
        station.AddPage("p3.png", "Third page");
        station.Run(async () =>
        {
            station.Get<CheckBox>("_chkSkipBlank").Checked = true;
            await station.StartOnDevice();
            await station.Click("_btnScan");
        });
        // Page 2 is blank and dropped, so page 3 takes -1: the suffix counts saved pages, not fed
        // ones.
        Assert.Equal(new[] { "234567890123-1.pdf", "234567890123.pdf" }, station.Saved("234567890123"));
    }

    [Fact]
    public void AutoScanStopsWhenThePaperRunsOut()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.AddPage("p2.png", "Second page");
        station.Run(async () =>
        {
            await station.StartOnDevice();
            // Ctrl+Shift+A starts auto-scan, which keeps acquiring until an acquisition fails.
            // Once both pages are taken the feeder is empty, so the run ends on the error status
            // with two files saved.
            await station.Key(Keys.Control | Keys.Shift | Keys.A);
            Assert.StartsWith("✗ Auto-scan Error: Acquisition failed", station.Status);
        });
        Assert.Equal(new[] { "234567890123-1.pdf", "234567890123.pdf" }, station.Saved("234567890123"));
    }
}
