/*
 * Jobs 2 and 3: activation against the vendor API (saved licence first, the dialog, refusals,
 * cancel) and the dashboard's figures from login and from the credit charge.
 */
using DocumentScanner.Services;

namespace DocumentScanner.Tests;

public class ActivationTests
{
    [Fact]
    public void RefusedSavedLicenceIsDeletedAndActivationRetriesUntilAKeyIsGranted()
    {
        // GrantLicence is off before Run, so the station's saved licence is refused.
        // HasSavedLicense being false by the time the dialog first shows is what proves the
        // refused licence was deleted.
        var station = new Station();
        TestApi.GrantLicence = false;
        station.Run(async () =>
        {
            var dialog = await Station.Dialog("LoginDialog");
            Assert.False(AuthService.HasSavedLicense());
            // An empty key only brings up the error label, and the dialog stays open for another
            // try.
            Station.Press(dialog, "Activate Now");
            Assert.Contains("✗  Please enter your license key.", Station.Controls(dialog).OfType<Label>().Select(l => l.Text));
            Assert.True(dialog.Visible);

            Station.Controls(dialog).OfType<TextBox>().Single().Text = "WRONG-KEY";
            Station.Press(dialog, "Activate Now");
            // A refused key ends in the Activation Failed box. Answering that box leaves the
            // service unauthenticated.
            Station.Press(await Station.Dialog("Activation Failed"), "OK");
            Assert.False(station.Get<AuthService>("_authService").IsAuthenticated);

            // Granting is switched on before the retry. The retry must come in a new LoginDialog
            // rather than the refused one, which NotSame checks.
            TestApi.GrantLicence = true;
            var fresh = await Station.Dialog("LoginDialog");
            Assert.NotSame(dialog, fresh);
            Station.Controls(fresh).OfType<TextBox>().Single().Text = "GOOD-KEY";
            Station.Press(fresh, "Activate Now");
            await station.LoggedIn();
            Assert.True(AuthService.HasSavedLicense());
        });
    }

    [Fact]
    public void CancellingActivationExits()
    {
        // licensed: false leaves no saved licence, so LoginDialog opens first. Closing it as a
        // window, with no button pressed, must dispose the main form.
        var station = new Station(licensed: false);
        station.Run(async () =>
        {
            (await Station.Dialog("LoginDialog")).Close();
            await Station.Until(() => station.Form.IsDisposed);
        });
    }

    [Fact]
    public void DashboardShowsTheServersFiguresAndEachSessionIsChargedOnce()
    {
        // Credits are charged per session, not per page or per click. The first scan of session
        // one takes 5 to 4, its second scan leaves 4, and the first scan of session two takes 4 to
        // 3.
        var station = new Station();
        station.AddPage("p1.png", "2345 6789 0123");
        station.AddPage("p2.png", "Second page");
        station.AddPage("p3.png", "3456 7890 1234");
        station.Run(async () =>
        {
            await station.LoggedIn();
            // The dashboard shows the login's figures before any scan: 5 credits, none used, last
            // scan 0.
            Assert.Equal(new[] { "User: Test Operator", "Credits: 5", "Used: 0", "Last: scan 0" },
                new[] { "_lblClientName", "_lblCredits", "_lblCreditsUsed", "_lblLastScan" }.Select(station.Label));

            // With the feeder off, the three pages are taken over three clicks spread across two
            // sessions.
            station.Get<CheckBox>("_chkUseAdf").Checked = false;
            await station.StartOnDevice();
            await station.Click("_btnScan");
            await station.Click("_btnScan");
            Assert.Equal(1, TestApi.Charges);
            Assert.Equal(new[] { "Credits: 4", "Used: 1", "Last: scan 1" },
                new[] { "_lblCredits", "_lblCreditsUsed", "_lblLastScan" }.Select(station.Label));

            // Finish then Start opens a new session, and that session's first scan is the second
            // charge.
            await station.Click("_btnFinish");
            await station.Click("_btnStart");
            await station.Click("_btnScan");
            Assert.Equal(2, TestApi.Charges);
            Assert.Equal("Credits: 3", station.Label("_lblCredits"));
        });
    }

    [Fact]
    public void UnpaidScanStopsWithInsufficientCreditsAndSavesNothing()
    {
        var station = new Station();
        TestApi.Credits = 0;
        station.AddPage("p1.png", "2345 6789 0123");
        station.Run(async () =>
        {
            await station.StartOnDevice();
            // The click is not awaited, because the scan blocks on the Insufficient Credits box
            // until it is answered. Scanned then waits for the pipeline to end.
            station.Get<Button>("_btnScan").PerformClick();
            Station.Press(await Station.Dialog("Insufficient Credits"), "OK");
            await station.Scanned();
            Assert.Equal("✗ Insufficient Credits", station.Status);
        });
        // GetFileSystemEntries counts folders too, so not even the number's folder may have been
        // made.
        Assert.Empty(Directory.GetFileSystemEntries(station.Output));
    }
}
