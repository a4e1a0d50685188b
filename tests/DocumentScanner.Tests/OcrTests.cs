/*
 * Jobs 8 to 10: the ID number from local OCR, the cloud fallback, the number rule, the manual
 * dialog, and the searchable text layer of the saved PDF.
 */
using DocumentScanner.Services;

namespace DocumentScanner.Tests;

public class OcrTests
{
    /// <summary>
    /// Local OCR finds the number, so the cloud is never asked. The bare digits name both the
    /// folder and the PDF, while the text layer keeps the number spaced as printed.
    /// </summary>
    [Fact]
    public void ScanSavesASearchablePdfUnderTheNumberThatLocalOcrFinds()
    {
        var station = new Station();
        station.AddPage("p1.png", "Name: Test Person", "2345 6789 0123");
        station.Run(async () =>
        {
            await station.StartOnDevice();
            await station.Click("_btnScan");
            Assert.Equal("Aadhaar: 234567890123", station.Label("_lblAadhaar"));
        });
        Assert.Equal(0, TestApi.OcrCalls);
        string pdf = Path.Combine(station.Output, "234567890123", "234567890123.pdf");
        Assert.Contains("2345 6789 0123", Station.PdfText(pdf));
    }

    [Fact]
    public void WithoutLocalOcrTheCloudFallbackReadsTheNumber()
    {
        var station = new Station();
        station.AddPage("p1.png", "Name: Test Person", "3456-7890-1234");
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // A PATH of one empty folder leaves no tesseract to start, so Initialize fails and only
        // the cloud fallback can read the number. The change reaches only this process.
        Environment.SetEnvironmentVariable("PATH", Station.NewFolder("empty"));
        try
        {
            station.Run(async () =>
            {
                Assert.False(station.Get<bool>("_ocrReady"));
                await station.StartOnDevice();
                await station.Click("_btnScan");
            });
        }
        finally
        {
            // Restored in finally, so later tests find tesseract even when Run fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
        Assert.True(File.Exists(Path.Combine(station.Output, "345678901234", "345678901234.pdf")));
    }

    /// <summary>
    /// The rule is checked through the cloud method, on the text the API's OCR returns. The first
    /// case has no run of twelve digits, and the second starts with 1. In the third, the
    /// lookarounds stop a match inside 0234 5678 9012, so the first match is 5678-9012-3456 on the
    /// next line.
    /// </summary>
    [Theory]
    [InlineData("Government of India|DOB: 01/01/1990", null)]
    [InlineData("1234 5678 9012", null)]
    [InlineData("VID 0234 5678 9012 and|5678-9012-3456", "567890123456")]
    public async Task NumberRuleTakesTheFirstTwelveDigitsThatCannotStartWithZeroOrOne(string text, string? expected)
    {
        // The station is built only for what its constructor prepares and is never run.
        new Station(licensed: false);
        using var page = Station.Page(text.Split('|'));
        // The empty data path would mean tesseract's own data, but the cloud method runs no local
        // tesseract.
        Assert.Equal(expected, await new OcrService("").ExtractAadhaarWebAsync(page));
    }

    [Fact]
    public void ManualDialogConfirmsOnlyAValidNumberAndReturnsItStripped()
    {
        var station = new Station();
        station.AddPage("p1.png", "No number on this page");
        station.Run(async () =>
        {
            await station.StartOnDevice();
            station.Get<Button>("_btnScan").PerformClick();
            var dialog = await Station.Dialog("AadhaarInputDialog");
            var box = Station.Controls(dialog).OfType<TextBox>().Single();
            var confirm = Station.Controls(dialog).OfType<Button>().Single(b => b.Text == "Confirm");
            // Each invalid text doubles as the assert message, naming the failing case: eleven
            // digits, a leading 1, a leading 0, or a letter.
            foreach (var invalid in new[] { "2345 6789 012", "1234 5678 9012", "0234-5678-9012", "2345 67a9 0123" })
            {
                box.Text = invalid;
                Assert.False(confirm.Enabled, invalid);
            }
            // Dashes and spaces may mix between the groups, and Confirm hands on the digits alone.
            box.Text = "2345-6789 0123";
            Assert.True(confirm.Enabled);
            confirm.PerformClick();
            await station.Scanned();
            Assert.Equal("Aadhaar: 234567890123", station.Label("_lblAadhaar"));
        });
        Assert.True(File.Exists(Path.Combine(station.Output, "234567890123", "234567890123.pdf")));
    }

    [Fact]
    public void CancellingTheManualDialogEndsThePipelineWithoutACharge()
    {
        var station = new Station();
        station.AddPage("p1.png", "No number on this page");
        station.Run(async () =>
        {
            await station.StartOnDevice();
            station.Get<Button>("_btnScan").PerformClick();
            var dialog = await Station.Dialog("AadhaarInputDialog");
            // The dialog shows the pipeline's own page, so this reference can see it freed after
            // the cancel.
            var page = Station.Controls(dialog).OfType<PictureBox>().Single().Image;
            Station.Press(dialog, "Cancel");
            await station.Scanned();
            Assert.Equal("✗ Session Cancelled", station.Status);
            // The page the pipeline took over is freed when it ends early.
            Assert.Throws<ArgumentException>(() => page.Width);
        });
        // Cancelling at the number stage charges nothing and leaves no folder behind.
        Assert.Equal(0, TestApi.Charges);
        Assert.Empty(Directory.GetFileSystemEntries(station.Output));
    }
}
