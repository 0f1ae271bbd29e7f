using System.Diagnostics;
using System.Text.Json.Nodes;
using TalneTec.App;
using TalneTec.Core;

/// <summary>
/// xUnit runs tests of one collection one at a time, which these need: they share the server, the
/// settings store, process-wide environment variables and static flags.
/// </summary>
[Collection("server")]
public class ChildTests
{
    // Welcome → "Child's own device" shows a code; the parent adds the PC by it; the PC turns to the child card.
    // Removed by the parent, the PC gets 410 DEVICE_REMOVED on its next call, drops its pairing and shows a new code.
    // A code asked for while the server can't be reached is not asked again once the user went back to Welcome.
    [Fact]
    public void PairingByCodeLeadsToTheChildCardUntilRemoved()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            using var show = new EventWaitHandle(false, EventResetMode.AutoReset);
            var tray = new TrayContext(false, show);
            var url = Environment.GetEnvironmentVariable("TALNETEC_API_URL");
            // Points the client at a local port where no server is expected, so asking for a
            // pairing code fails and the offline note appears.
            Environment.SetEnvironmentVariable("TALNETEC_API_URL", "http://127.0.0.1:9");
            tray.WelcomeChildCard();
            await Ui.Until(() => tray.Child!.Note != null, what: "offline note");
            // Going back to Welcome must stop any later retry of the failed code request.
            tray.ChooseMode("");
            // The real address is restored before the wait, so a retry during the wait would reach
            // the server and leave a pending secret.
            Environment.SetEnvironmentVariable("TALNETEC_API_URL", url);
            // Sixteen seconds lets any retry scheduled within that span run before the check
            // below.
            await Task.Delay(16_000);
            Assert.Equal("", Store.LoadSettings().PendingSecretProtected);

            tray.WelcomeChildCard();
            Assert.Equal(ScreenRouter.Screen.Pairing, tray.Route());
            var parent = await Family.NewParent(Family.NewEmail());
            var child = tray.Child!;
            await Family.Pair(parent, child);
            Assert.Equal(ScreenRouter.Screen.Child, tray.Route());
            Assert.True(tray.ThisDeviceManaged);
            Assert.Equal("Minh", child.ChildName);
            Assert.Equal(child.DeviceId, parent.Devices.Single().Id);
            Assert.NotEmpty(Store.LoadSettings().FamilyId);

            // Kept so the check below can tell that a different code was issued after removal.
            var code = child.PairingCode;
            await parent.DeleteDevice(child.DeviceId);
            // The heartbeat is the device call that meets the removal.
            await child.SendHeartbeat();
            await Ui.Until(() => !child.Active && child.PairingCode.StartsWith("ST-") && child.PairingCode != code, what: "new code");
            Assert.False(tray.ThisDeviceManaged);
            Assert.Equal(ScreenRouter.Screen.Pairing, tray.Route());
            tray.RequestExit();
            parent.Dispose();
        });
    }

    // A lock from the parent closes a process named like a listed app and is reported; a repeated id counts once; unlock lifts it.
    [Fact]
    public void LockClosesListedAppsUntilUnlocked()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            var (parent, child, _) = await Family.Paired();
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talnetec-apps-" + Guid.NewGuid().ToString("N"))).FullName;
            // A copy of /bin/sleep named "vlc" gives a harmless process whose name matches a
            // listed app.
            File.Copy("/bin/sleep", Path.Combine(dir, "vlc"));
            Process.Start("chmod", $"+x {dir}/vlc")!.WaitForExit();
            // It sleeps for 120 seconds, so its exit within the 30-second wait below means the
            // lock closed it.
            using var app = Process.Start(new ProcessStartInfo(Path.Combine(dir, "vlc"), "120") { UseShellExecute = false })!;

            await parent.Send(CommandTypes.LockApp, child.DeviceId);
            await Ui.Until(() => child.State.IsLocked(DateTime.Now), what: "lock");
            Assert.True(AppRestrictionPolicy.ShouldClose("vlc", false, child.State, true));
            Assert.Equal(DesktopText.T("notice.limit_on"), child.LastParentAction);
            await Ui.Until(() => app.HasExited, 30, "vlc ended");
            Assert.Equal("vlc", child.LastClosedApp);
            // The heartbeat carries the lock state that the parent's device list shows after
            // reloading.
            await child.SendHeartbeat();
            await parent.ReloadAll();
            Assert.Equal("LOCKED", parent.Devices.Single().LockState);

            // The same CommandId is processed twice, and the second run must not extend
            // TempAllowedUntil.
            var grant = new IncomingCommand { CommandId = "cmd_twice", Type = CommandTypes.GrantExtraTime, Payload = new JsonObject { ["grantedMinutes"] = 15 } };
            await child.Process(grant, "queue");
            var until = child.State.TempAllowedUntil;
            await child.Process(grant, "queue");
            Assert.Equal(until, child.State.TempAllowedUntil);

            await parent.Send(CommandTypes.UnlockAll, child.DeviceId);
            await Ui.Until(() => child.State.Paused, what: "unlock");
            Assert.False(child.State.IsLocked(DateTime.Now));
            Assert.Equal(DesktopText.T("child.head_paused"), child.Headline);
            child.Dispose();
            parent.Dispose();
        });
    }

    // The child asks, the parent approves (the grant arrives) or declines (the child is told).
    [Fact]
    public void AskingForTimeGetsTheParentsAnswer()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            var (parent, child, _) = await Family.Paired();
            await parent.Send(CommandTypes.RestoreRestrictions, child.DeviceId);
            await Ui.Until(() => child.AskShow == ExtraAskRule.Show.Button, what: "ask button");

            await child.AskExtraTime(child.ExtraRequestMinutes);
            Assert.Equal(ExtraAskRule.Show.Pending, child.AskShow);
            await parent.ReloadAll();
            await parent.Respond(parent.Requests.Single(), approve: true);
            // Fourteen minutes leaves a margin under the 15 granted, for the time spent getting
            // here.
            await Ui.Until(() => child.State.TempAllowedUntil > DateTime.Now.AddMinutes(14) && !child.ExtraPending, what: "grant");
            Assert.Equal(DesktopText.T("notice.added", ("n", 15)), child.LastParentAction);

            // Taking back the same 15 minutes leaves no extra time, so TempAllowedUntil becomes
            // null.
            await parent.Send(CommandTypes.ReduceExtraTime, child.DeviceId, new JsonObject { ["minutes"] = 15 });
            await Ui.Until(() => child.State.TempAllowedUntil is null, what: "time taken back");
            await child.RefreshExtraTimeInfo(force: true);
            await child.AskExtraTime(child.ExtraRequestMinutes);
            await parent.ReloadAll();
            await parent.Respond(parent.Requests.Single(), approve: false);
            await Ui.Until(() => child.Note == DesktopText.T("child.extra_denied"), what: "denial");
            Assert.Null(child.State.TempAllowedUntil);
            child.Dispose();
            parent.Dispose();
        });
    }

    // The break schedule on this PC: with schedules on, as Program.Main turns them on, a saved rule covering now starts the break.
    [Fact]
    public void ScheduleCoveringNowStartsTheBreak()
    {
        TestData.Fresh();
        // This is a static flag, so the finally block turns it off again for later tests, even
        // after a failure.
        Features.ScheduleEnabled = true;
        try
        {
            Ui.Run(async () =>
            {
                var (parent, child, _) = await Family.Paired();
                var (version, rules, raw) = await parent.LoadPolicy(child.DeviceId);
                // The rule starts 5 minutes ago and ends in 30 minutes, so it covers the current
                // time.
                rules.Add(new ScheduleRule { Name = "Bedtime", StartTime = DateTime.Now.AddMinutes(-5).ToString("HH:mm"), EndTime = DateTime.Now.AddMinutes(30).ToString("HH:mm") });
                Assert.True(await parent.SavePolicy(child.DeviceId, version, raw, rules), parent.Banner);
                await Ui.Until(() => child.State.IsLocked(DateTime.Now), what: "break");
                Assert.Equal(DesktopText.T("child.head_schedule", ("name", "Bedtime")), child.Headline);
                await child.SendHeartbeat();
                await parent.ReloadAll();
                Assert.Equal("LOCKED", parent.Devices.Single().LockState);
                child.Dispose();
                parent.Dispose();
            });
        }
        finally { Features.ScheduleEnabled = false; }
    }

    // Removing this PC from its family: on the paired PC only its own family's parent may sign in; then the right PIN takes
    // the PC out of the family and a wrong one keeps it paired.
    [Fact]
    public void LeavingTheFamilyNeedsTheRightPin()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            using var show = new EventWaitHandle(false, EventResetMode.AutoReset);
            var tray = new TrayContext(false, show);
            tray.ChooseMode("child");
            string email = Family.NewEmail(), other = Family.NewEmail();
            using var parent = await Family.NewParent(email);
            (await Family.NewParent(other, withPin: false, trial: false)).Dispose();
            await Family.Pair(parent, tray.Child!);
            // This account belongs to another family than the paired PC, so sign-in must be
            // refused.
            Assert.False(await tray.Parent!.LoginWithEmail(other, Family.Password));
            Assert.Equal(DesktopText.T("auth.device_locked"), tray.Parent.Banner);
            Assert.True(await tray.Parent.LoginWithEmail(email, Family.Password), tray.Parent.Banner);
            Assert.NotNull(tray.Parent.AccessTokenForDeviceAction);

            // The wrong PIN shows a message box, and the timer closes it so the awaited call can
            // finish.
            using (DismissMessages()) Assert.False(await tray.LeaveFamily("1357"));
            Assert.True(tray.ThisDeviceManaged);
            Assert.True(await tray.LeaveFamily(Family.Pin));
            Assert.False(tray.ThisDeviceManaged);
            tray.RequestExit();
        });
    }

    /// <summary>Presses OK on the message boxes the program shows meanwhile.</summary>
    private static System.Windows.Forms.Timer DismissMessages()
    {
        // A WinForms timer ticks on the UI thread, where it may close the open modal forms;
        // disposing it stops the ticks.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.Close(); };
        timer.Start();
        return timer;
    }
}
