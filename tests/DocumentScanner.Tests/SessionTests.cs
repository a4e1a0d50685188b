/*
 * Jobs 11 to 16: finishing a session, thumbnails (delete and drag reorder), session recovery,
 * deskew, opening files and the portal, and the diagnostics log.
 */
using System.Drawing.Drawing2D;
using DocumentScanner.Services;

namespace DocumentScanner.Tests;

public class SessionTests
{
    /// <summary>
    /// Single throws unless exactly one menu item ends with Delete Scan. Callers queue this with
    /// BeginInvoke, since the click waits on a modal Confirm box that the test must answer.
    /// </summary>
    private static void DeleteScan(PictureBox thumbnail) =>
        thumbnail.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text.EndsWith("Delete Scan")).PerformClick();

    [Fact]
    public void SinglePdfAtFinishHoldsThePagesInDraggedOrderWithoutTheDeletedOne()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123", "Alpha");
        station.AddPage("p2.png", "Bravo");
        station.AddPage("p3.png", "Charlie");
        station.AddPage("p4.png", "Delta");
        station.Run(async () =>
        {
            await station.LoggedIn();
            // Save mode 1 is the single-PDF mode the test is named for, so the PDF is only written
            // at finish.
            station.Get<ComboBox>("_cmbSaveMode").SelectedIndex = 1;
            station.Get<ComboBox>("_cmbScanner").SelectedIndex = 1;
            await station.Key(Keys.Control | Keys.N);
            await station.Key(Keys.Control | Keys.S);

            station.Form.BeginInvoke(() => DeleteScan(station.Thumbnails[1]));
            Station.Press(await Station.Dialog("Confirm"), "Yes");
            await Station.Until(() => station.Thumbnails.Length == 3);
            // A plain click on the first thumbnail previews its page, the only one with a second line.
            Station.LeftClick(station.Thumbnails[0]);
            var preview = (Bitmap)station.Get<PictureBox>("_previewBox").Image;
            // Range(120, 200) covers columns 120 to 319. One dark pixel in row 345 there shows the
            // second line is on the preview.
            Assert.Contains(Enumerable.Range(120, 200), x => preview.GetPixel(x, 345).R < 128);
            // Alpha, Charlie, Delta: dragging Delta onto Alpha gives Delta, Alpha, Charlie.
            Station.Drag(station.Thumbnails[2], station.Thumbnails[0]);
            await station.Key(Keys.Control | Keys.F);
            Assert.True(station.Get<Button>("_btnStart").Enabled);
        });
        string text = Station.PdfText(Path.Combine(station.Output, "234567890123", "234567890123.pdf"));
        Assert.DoesNotContain("Bravo", text);
        // The whole text is the assert message, so a failure shows the order the PDF actually got.
        Assert.True(text.IndexOf("Delta") < text.IndexOf("Alpha") && text.IndexOf("Alpha") < text.IndexOf("Charlie"), text);
        // Finishing also empties the temp folder, which a fresh PdfService reports as its TempDir.
        Assert.Empty(Directory.GetFiles(new PdfService().TempDir));
    }

    [Fact]
    public void FinishWithNoPageAfterASinglePdfSessionReturnsToIdleAndWritesNothing()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.Run(async () =>
        {
            await station.LoggedIn();
            station.Get<ComboBox>("_cmbSaveMode").SelectedIndex = 1;
            station.Get<ComboBox>("_cmbScanner").SelectedIndex = 1;
            await station.Click("_btnStart");
            await station.Click("_btnScan");
            var thumbnail = station.Thumbnails[0];
            // Both are held now, to be checked once the next session starts.
            var page = station.Get<List<Bitmap>>("_sessionBitmaps")[0];
            await station.Click("_btnFinish");
            // Removing session one's PDF lets the final Saved check see only what the empty
            // session writes, which must be nothing.
            File.Delete(Path.Combine(station.Output, "234567890123", "234567890123.pdf"));
            await station.Click("_btnStart");
            // The last session's thumbnails and page bitmaps are freed, not only let go.
            Assert.True(thumbnail.IsDisposed);
            Assert.Throws<ArgumentException>(() => page.Width);
            await station.Click("_btnFinish");
            Assert.Equal("✓ Session finished", station.Status);
            Assert.True(station.Get<Button>("_btnStart").Enabled);
        });
        Assert.Empty(station.Saved("234567890123"));
    }

    [Fact]
    public void DeleteScanInSeparateModeRemovesThePagesFile()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.AddPage("p2.png", "Bravo");
        station.Run(async () =>
        {
            await station.StartOnDevice();
            await station.Click("_btnScan");
            // In the default separate mode, deleting page 2 also deletes its -1 file, leaving only
            // the bare one.
            station.Form.BeginInvoke(() => DeleteScan(station.Thumbnails[1]));
            Station.Press(await Station.Dialog("Confirm"), "Yes");
            await Station.Until(() => station.Thumbnails.Length == 1);
        });
        Assert.Equal(new[] { "234567890123.pdf" }, station.Saved("234567890123"));
    }

    [Fact]
    public void UnfinishedSessionIsRecoveredIntoPdfsAtTheNextStart()
    {
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.AddPage("p2.png", "Second page");
        station.Run(async () =>
        {
            await station.StartOnDevice();
            await station.Click("_btnScan");
        });
        // The unfinished session leaves one temp file per page after its window closes.
        Assert.Equal(2, Directory.GetFiles(new PdfService().TempDir).Length);

        // A fresh output folder, so the files counted below can only come from recovery.
        station.Output = Station.NewFolder("recovered");
        station.Run(async () =>
        {
            // The new run asks about the leftover files first. Yes turns them into PDFs with the
            // names a normal session gives.
            Station.Press(await Station.Dialog("Session Recovery"), "Yes");
            await Station.Until(() => station.Status == "✓ Session recovered");
        });
        Assert.Equal(new[] { "234567890123-1.pdf", "234567890123.pdf" }, station.Saved("234567890123"));
    }

    [Theory]
    [InlineData(3, 60)]
    // Few lines: the corners that each trial rotation leaves empty must not count as dark.
    [InlineData(2, 600)]
    public void DeskewTurnsAPageDrawnAskewBackStraight(int degrees, int lineGap)
    {
        using var page = new Bitmap(1200, 1600);
        using (var g = Graphics.FromImage(page))
        {
            g.Clear(Color.White);
            // Turning about the page centre keeps the middle line, drawn at y 0 from x -450 to
            // 450, near row 800 and across columns 150 to 1050.
            g.TranslateTransform(600, 800);
            g.RotateTransform(degrees);
            // The lines run from y -600 to 600: 21 lines at gap 60 and three at gap 600. At gap 60
            // the neighbours sit 60 rows off, outside the 760 to 839 window that Row searches.
            for (int y = -600; y <= 600; y += lineGap) g.FillRectangle(Brushes.Black, -450, y, 900, 8);
        }
        using var straight = new ProcessingService().Deskew(page);
        // The line nearest the middle sits at the same height at both ends once straight.
        int Row(int x) => Enumerable.Range(760, 80).First(y => straight.GetPixel(x, y).R < 128);
        // Columns 250 and 950 are 700 apart. Left unstraightened, the 3-degree page would differ
        // there by about 37 rows and the 2-degree page by about 24. The 4-row band allows about a
        // third of a degree.
        Assert.InRange(Row(250) - Row(950), -4, 4);
    }

    [Fact]
    public void OpenFileAndPortalGoToTheDesktopsDefaultProgram()
    {
        // xdg-open stands in for the desktop: it writes down what it was asked to open.
        string bin = Station.NewFolder("bin"), opened = Path.Combine(bin, "opened.txt");
        // The fake opener appends its first argument as a line, so the file records each open in
        // order.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> \"{opened}\"\n");
        // Waited on, so the script is executable before the form can start it.
        System.Diagnostics.Process.Start("chmod", $"+x \"{bin}/xdg-open\"")!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Put first on PATH, so it is found before any real xdg-open.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        string pdf = Path.Combine(bin, "a.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        var station = new Station();
        try
        {
            station.Run(async () =>
            {
                // The private handler is called by reflection with the path, in place of a user's
                // choice.
                typeof(MainForm).GetMethod("OnOpenFile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(station.Form, new object[] { pdf });
                Station.Controls(station.Form).OfType<Button>().Single(b => b.AccessibleName == "scanportal.example").PerformClick();
                // The opener runs as separate processes, so the test polls until both lines are
                // written.
                await Station.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
        // The button's accessible name is the bare host, while what gets opened carries the https
        // scheme.
        Assert.Equal(new[] { pdf, "https://scanportal.example" }, File.ReadAllLines(opened));
    }
}
