/*
 * Drives TrayContext as the program's start: constructing it opens a new MainForm on the Welcome
 * route and creates a device id. Closing the form only hides it, and ChooseMode saves the chosen
 * mode and changes the route. The API URL is pointed at an unreachable address for the test and
 * restored afterwards.
 */
using TalneTec.App;
using TalneTec.Core;

public class StartTests
{
    // The tray program starts on the Welcome card; choosing a side changes the route.
    [Fact]
    public void StartsOnWelcomeAndChoosingChildLeadsToPairing()
    {
        TestData.Fresh();
        // The current value, which may be null, is saved so the finally block puts back exactly
        // what was there.
        var api = Environment.GetEnvironmentVariable("TALNETEC_API_URL");
        Environment.SetEnvironmentVariable("TALNETEC_API_URL", "http://127.0.0.1:9"); // nothing listens: pairing stays offline
        try
        {
            Ui.Run(async () =>
            {
                // The handle is given to TrayContext; the test never signals it.
                using var show = new EventWaitHandle(false, EventResetMode.AutoReset);
                var before = Application.OpenForms.OfType<MainForm>().ToList();
                var tray = new TrayContext(false, show);
                // Forms that were open before are excluded, and Single fails unless exactly one
                // new MainForm appeared.
                var form = Application.OpenForms.OfType<MainForm>().Except(before).Single();
                Assert.True(form.Visible);
                Assert.Equal(ScreenRouter.Screen.Welcome, tray.Route());
                // The device id is generated on first start with this prefix.
                Assert.StartsWith("dev_win_", Store.LoadSettings().DeviceId);

                form.Close(); // closing hides to the tray
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);

                tray.ChooseMode("child");
                Assert.Equal(ScreenRouter.Screen.Pairing, tray.Route());
                Assert.Equal("child", Store.LoadSettings().Mode);
                // An empty mode sends the route back to Welcome.
                tray.ChooseMode("");
                Assert.Equal(ScreenRouter.Screen.Welcome, tray.Route());
                // Ends the tray program so it does not stay on the shared UI thread after the
                // test.
                tray.RequestExit();
            });
        }
        finally { Environment.SetEnvironmentVariable("TALNETEC_API_URL", api); }
    }
}
