/*
 * Pins down the rules the app's behaviour depends on, using fixed clocks so every expected time
 * and epoch can be worked out by hand. Most tests build an IncomingCommand through Cmd and pass it
 * to CommandProcessor.Apply with a ChildState, the local Now and ServerNow. The tests then read
 * the resulting state, detail or side effect, or the ChildState it changed. Routing, borrowing and
 * PIN-gate rules are checked as pure functions over flags and status codes. The Store tests and
 * the ChildService test start from TestData.Fresh, so nothing saved by an earlier test is loaded
 * back. The last test awaits ChildService inside Ui.Run.
 */
using System.Text.Json.Nodes;
using TalneTec.App;
using TalneTec.Core;

/// The rules the app rests on: commands, lock reasons, routing, borrowing, the PIN gate, the store.
public class CoreRulesTests
{
    /// <summary>
    /// Now is a DateTime with unspecified kind and is the clock that TempAllowedUntil and schedule
    /// times are compared against.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 10, 15, 0, 0);
    /// <summary>
    /// ServerNow is the same wall time at offset zero; tests derive creation epochs from it to make
    /// a command fresh, expired or older than another.
    /// </summary>
    private static readonly DateTimeOffset ServerNow = new(2026, 12, 10, 15, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The defaults are id "c1", created epoch 0, a 900-second TTL and an empty payload rather than
    /// null. The first test applies a command created at epoch 0, and it is APPLIED, so a zero
    /// creation time is not treated as expired.
    /// </summary>
    private static IncomingCommand Cmd(string type, string id = "c1", long created = 0, int ttl = 900, JsonObject? payload = null) =>
        new() { CommandId = id, Type = type, CreatedAtEpoch = created, TtlSeconds = ttl, Payload = payload ?? new JsonObject() };

    /// <summary>
    /// The same command object goes through Apply twice with the same ChildState, which records
    /// processed ids.
    /// </summary>
    [Fact]
    public void CommandIsAppliedOnceHoweverOftenItArrives()
    {
        var s = new ChildState();
        var grant = Cmd(CommandTypes.GrantExtraTime, payload: new JsonObject { ["grantedMinutes"] = 30 });
        var first = CommandProcessor.Apply(grant, s, Now, ServerNow);
        var again = CommandProcessor.Apply(grant, s, Now, ServerNow);
        Assert.Equal(("APPLIED", false), (first.State, first.Duplicate));
        // The repeat still reports APPLIED, but it is flagged Duplicate and has no side effect.
        Assert.Equal(("APPLIED", true, SideEffect.None), (again.State, again.Duplicate, again.Effect));
        // The 30 minutes are granted once: Now+30, not Now+60.
        Assert.Equal(Now.AddMinutes(30), s.TempAllowedUntil);
    }

    /// <summary>
    /// A command created 1000 s before ServerNow with a 900 s TTL is 100 s past its life, so it
    /// fails without touching ManualLock.
    /// </summary>
    [Fact]
    public void ExpiredAndStaleCommandsFail()
    {
        var s = new ChildState();
        var epoch = ServerNow.ToUnixTimeSeconds();
        Assert.Equal("FAILED", CommandProcessor.Apply(Cmd(CommandTypes.LockApp, "old", epoch - 1000, 900), s, Now, ServerNow).State);
        Assert.False(s.ManualLock);
        // The unlock, created 10 s before ServerNow, is fresh and is applied first.
        Assert.Equal("APPLIED", CommandProcessor.Apply(Cmd(CommandTypes.UnlockAll, "new", epoch - 10), s, Now, ServerNow).State);
        // A lock sent before the unlock that already landed must not undo it.
        var stale = CommandProcessor.Apply(Cmd(CommandTypes.LockApp, "late", epoch - 20), s, Now, ServerNow);
        // The lock was created at epoch-20, before the unlock's epoch-10. It is refused with the
        // cmd.stale text even though it has not expired.
        Assert.Equal(("FAILED", DesktopText.T("cmd.stale")), (stale.State, stale.Detail));
        // Paused set by UNLOCK_ALL survives the stale lock.
        Assert.True(s.Paused);
    }

    /// <summary>
    /// Grants add to the remaining time but cap at three hours. Reductions take minutes off and
    /// clear the window rather than leave it in the past.
    /// </summary>
    [Fact]
    public void ExtraTimeExtendsUpToThreeHoursAndReducesInSteps()
    {
        var s = new ChildState();
        CommandProcessor.Apply(Cmd(CommandTypes.GrantExtraTime, "g1", payload: new JsonObject { ["grantedMinutes"] = 120 }), s, Now, ServerNow);
        // The second grant uses the "minutes" key instead of "grantedMinutes"; both are read.
        CommandProcessor.Apply(Cmd(CommandTypes.GrantExtraTime, "g2", payload: new JsonObject { ["minutes"] = 120 }), s, Now, ServerNow);
        // 120 + 120 = 240 minutes is cut to the 180-minute cap.
        Assert.Equal(Now.AddMinutes(180), s.TempAllowedUntil);
        Assert.True(s.ManualLock); // the limit comes back when the time ends

        // A 20-minute reduction is refused and leaves the 180 minutes as they were; 60 and 15 are
        // accepted below.
        Assert.Equal("FAILED", CommandProcessor.Apply(Cmd(CommandTypes.ReduceExtraTime, "r0", payload: new JsonObject { ["minutes"] = 20 }), s, Now, ServerNow).State);
        CommandProcessor.Apply(Cmd(CommandTypes.ReduceExtraTime, "r1", payload: new JsonObject { ["minutes"] = 60 }), s, Now, ServerNow);
        // 180 − 60 = 120 minutes.
        Assert.Equal(Now.AddMinutes(120), s.TempAllowedUntil);
        s.TempAllowedUntil = Now.AddMinutes(10);
        // Only 10 minutes are left, and a 15-minute cut would go below zero.
        CommandProcessor.Apply(Cmd(CommandTypes.ReduceExtraTime, "r2", payload: new JsonObject { ["minutes"] = 15 }), s, Now, ServerNow);
        // The window is cleared to null instead.
        Assert.Null(s.TempAllowedUntil);
        var none = CommandProcessor.Apply(Cmd(CommandTypes.ReduceExtraTime, "r3", payload: new JsonObject { ["minutes"] = 15 }), s, Now, ServerNow);
        // With no window left, a reduction fails with cmd.reduce_none.
        Assert.Equal(("FAILED", DesktopText.T("cmd.reduce_none")), (none.State, none.Detail));
    }

    /// <summary>
    /// The managed list is cleaned of file extensions and case-insensitive repeats, and protected
    /// names are dropped.
    /// </summary>
    [Fact]
    public void AppPolicyKeepsCleanNamesAndNeverProtectedOnes()
    {
        var s = new ChildState();
        // Roblox.exe becomes Roblox, explorer is dropped, and roblox repeats Roblox. So only
        // Roblox and vlc remain, in their first-seen order.
        var payload = new JsonObject { ["managedPackages"] = new JsonArray("Roblox.exe", "explorer", "roblox", "vlc"), ["restrictionMode"] = "ALLOWLIST" };
        var o = CommandProcessor.Apply(Cmd(CommandTypes.UpdateAppPolicy, payload: payload), s, Now, ServerNow);
        // A policy update asks the caller to upload the app inventory.
        Assert.Equal(SideEffect.UploadInventory, o.Effect);
        Assert.Equal(new[] { "Roblox", "vlc" }, s.ManagedApps);
        Assert.Equal("ALLOWLIST", s.RestrictionMode);
        // A policy command with an empty payload fails.
        Assert.Equal("FAILED", CommandProcessor.Apply(Cmd(CommandTypes.UpdateAppPolicy, "c2"), s, Now, ServerNow).State);
        // An unknown type gives UNSUPPORTED, a state distinct from FAILED.
        Assert.Equal("UNSUPPORTED", CommandProcessor.Apply(Cmd("FORMAT_DISK", "c3"), s, Now, ServerNow).State);
    }

    /// <summary>
    /// Pause outranks an extra-time window, which outranks the manual limit. HeartbeatLock turns
    /// the reason into a state string plus an epoch.
    /// </summary>
    [Fact]
    public void ReasonFollowsPauseThenTempThenManualAndHeartbeatSaysSo()
    {
        var s = new ChildState { ManualLock = true, TempAllowedUntil = Now.AddMinutes(5) };
        // Inside the window the state is TEMP_ALLOWED. The epoch is the window's end, and the test
        // computes it with new DateTimeOffset, which reads an unspecified-kind DateTime as local
        // time.
        Assert.Equal(("TEMP_ALLOWED", new DateTimeOffset(Now.AddMinutes(5)).ToUnixTimeSeconds()), s.HeartbeatLock(Now));
        Assert.False(s.IsLocked(Now));
        // The next lock comes when the window ends, 5 minutes after Now.
        Assert.Equal(Now.AddMinutes(5), s.NextLockAt(Now));
        // One minute after the window ends, the manual limit applies again, and the epoch is −1.
        Assert.Equal(("LOCKED", -1L), s.HeartbeatLock(Now.AddMinutes(6)));
        s.Paused = true;
        // Pause gives no active schedule window, even with a manual lock and an extra-time window
        // set.
        Assert.Equal((LockReason.Paused, (ActiveWindow?)null), s.Reason(Now));
        Assert.Equal(("PAUSED", 0L), s.HeartbeatLock(Now));
        // A default ChildState reports UNLOCKED with epoch 0.
        Assert.Equal(("UNLOCKED", 0L), new ChildState().HeartbeatLock(Now));
    }

    /// <summary>
    /// 10 December 2026 is a Thursday. The rule starts on Thursday evening and ends on Friday
    /// morning.
    /// </summary>
    [Fact]
    public void OvernightBreakSpansMidnight()
    {
        var rules = new[] { new ScheduleRule { Id = "night", StartTime = "21:00", EndTime = "06:30", DaysOfWeek = [4] } }; // Thursday
        var engine = new ScheduleEngine(rules);
        var thursdayNight = new DateTime(2026, 12, 10, 22, 0, 0);
        // A window found at 22:00 Thursday ends at 06:30 on the next day, not the same day.
        Assert.Equal(new DateTime(2026, 12, 11, 6, 30, 0), engine.Active(thursdayNight)!.End);
        // Friday 05:00 is still inside Thursday's window.
        Assert.NotNull(engine.Active(new DateTime(2026, 12, 11, 5, 0, 0)));
        // Friday 22:00 is outside, because the rule starts only on day 4.
        Assert.Null(engine.Active(new DateTime(2026, 12, 11, 22, 0, 0)));
        // 24:10 is not a time of day, so Minutes gives null.
        Assert.Null(ScheduleRule.Minutes("24:10"));
    }

    /// <summary>
    /// The argument order is kind, borrowing, session, wantsParent, pairing, welcome. With no kind,
    /// the welcome card shows until a login, pairing or session asks for another. A Child PC shows
    /// its child card with a session, but shows Login when the parent asks without one. A Lending
    /// PC shows the child card while borrowing unless the welcome flag is set, and shows the parent
    /// home otherwise.
    /// </summary>
    [Theory]
    [InlineData(ScreenRouter.Kind.None, false, false, false, false, false, ScreenRouter.Screen.Welcome)]
    [InlineData(ScreenRouter.Kind.None, false, false, true, false, false, ScreenRouter.Screen.Login)]
    [InlineData(ScreenRouter.Kind.None, false, false, false, true, false, ScreenRouter.Screen.Pairing)]
    [InlineData(ScreenRouter.Kind.None, false, true, false, false, false, ScreenRouter.Screen.ParentHome)]
    [InlineData(ScreenRouter.Kind.Child, false, true, false, false, false, ScreenRouter.Screen.Child)]
    [InlineData(ScreenRouter.Kind.Child, false, false, true, false, false, ScreenRouter.Screen.Login)]
    [InlineData(ScreenRouter.Kind.Lending, true, true, false, false, false, ScreenRouter.Screen.Child)]
    [InlineData(ScreenRouter.Kind.Lending, true, true, false, false, true, ScreenRouter.Screen.Welcome)]
    [InlineData(ScreenRouter.Kind.Lending, false, true, false, false, false, ScreenRouter.Screen.ParentHome)]
    public void RouteChoosesTheCard(ScreenRouter.Kind kind, bool borrowing, bool session, bool wantsParent, bool pairing, bool welcome, ScreenRouter.Screen expected) =>
        Assert.Equal(expected, ScreenRouter.Route(kind, borrowing, session, wantsParent, pairing, welcome));

    [Fact]
    public void KindAndLendingTransitions()
    {
        // A "child" role with both flags false still maps to Kind.None.
        Assert.Equal(ScreenRouter.Kind.None, ScreenRouter.KindOf("child", false, false));
        // A "parent" role with the third argument true maps to Lending.
        Assert.Equal(ScreenRouter.Kind.Lending, ScreenRouter.KindOf("parent", false, true));
        // The "solo" value, with false, migrates to a parent role with the flag set.
        Assert.Equal(("parent", true), LendingRules.Migrate("solo", false));
        // Only a Lending PC ends borrowing after a parent logs in; the Child kind does not.
        Assert.True(ScreenRouter.EndBorrowingAfterLogin(ScreenRouter.Kind.Lending, true, true));
        Assert.False(ScreenRouter.EndBorrowingAfterLogin(ScreenRouter.Kind.Child, true, true));
        // A Lending PC resumes borrowing when its session is lost.
        Assert.True(ScreenRouter.ResumeBorrowingOnSessionLost(ScreenRouter.Kind.Lending, false));
    }

    /// <summary>
    /// While the PC is borrowed, the extra time is held as a count of seconds instead of an end
    /// time, so it does not run down.
    /// </summary>
    [Fact]
    public void BorrowingFreezesExtraTimeAndAppliesCommandsToTheFrozenClock()
    {
        var s = new ChildState { ManualLock = true, TempAllowedUntil = Now.AddMinutes(10) };
        // Freeze turns the 10 minutes left into 600 stored seconds and clears the end time.
        BorrowingClock.Freeze(s, Now);
        Assert.Equal((600, (DateTime?)null), (s.FrozenTempSeconds, s.TempAllowedUntil));
        var later = Now.AddHours(1);
        // ThawedView adds the frozen seconds to the time given, an hour later. It leaves the 600
        // seconds in place, as the next step shows.
        Assert.Equal(later.AddMinutes(10), BorrowingClock.ThawedView(s, later).TempAllowedUntil);
        BorrowingClock.ApplyWhilePaused(Cmd(CommandTypes.GrantExtraTime, payload: new JsonObject { ["grantedMinutes"] = 15 }), s, later, ServerNow);
        // The 15-minute grant is added to the frozen seconds: 600 + 900 = 1500 = 25 × 60.
        Assert.Equal(25 * 60, s.FrozenTempSeconds);
        BorrowingClock.Thaw(s, later);
        // Thaw turns the 1500 seconds back into an end time 25 minutes after the given time.
        Assert.Equal(later.AddMinutes(25), s.TempAllowedUntil);
        // RESTORE_RESTRICTIONS counts as restrictive; a grant does not.
        Assert.True(BorrowingClock.IsRestrictive(CommandTypes.RestoreRestrictions));
        Assert.False(BorrowingClock.IsRestrictive(CommandTypes.GrantExtraTime));
    }

    /// <summary>
    /// The one verifier is "s4lt:" plus the hash of 1234 under that salt. A definite server answer
    /// wins: 200 allows even 9999, and 429, PIN_LOCKED, PIN_NOT_SET and PIN_INCORRECT map directly.
    /// Status 0 with OFFLINE, and a 503 with no code, fall back to checking the PIN against the
    /// verifiers.
    /// </summary>
    [Theory]
    [InlineData(200, null, "9999", ParentGateRules.Result.Allowed)]
    [InlineData(429, null, "1234", ParentGateRules.Result.Locked)]
    [InlineData(403, "PIN_LOCKED", "1234", ParentGateRules.Result.Locked)]
    [InlineData(404, "PIN_NOT_SET", "1234", ParentGateRules.Result.NotSet)]
    [InlineData(403, "PIN_INCORRECT", "1234", ParentGateRules.Result.Incorrect)] // the server wins over a local match
    [InlineData(0, "OFFLINE", "1234", ParentGateRules.Result.Allowed)]
    [InlineData(0, "OFFLINE", "4321", ParentGateRules.Result.OfflineIncorrect)]
    [InlineData(503, null, "4321", ParentGateRules.Result.OfflineIncorrect)]
    public void GateDecidesByServerFirstThenVerifiers(int status, string? code, string pin, ParentGateRules.Result expected) =>
        Assert.Equal(expected, ParentGateRules.Decide(status, code, pin, ["s4lt:" + ParentPin.Hash("1234", "s4lt")]));

    [Fact]
    public void OfflineWithoutVerifiersIsRefusedAndPinFormatIsChecked()
    {
        // Offline with an empty verifier list is refused, not allowed.
        Assert.Equal(ParentGateRules.Result.OfflineNoVerifiers, ParentGateRules.Decide(0, "OFFLINE", "1234", []));
        Assert.Equal("gate.offline_no_verifiers", ParentGateRules.MessageKey(ParentGateRules.Result.OfflineNoVerifiers));
        // A PIN must be 4 to 6 digits. Three digits, seven digits and a letter all fail.
        Assert.Equal(new[] { true, true, false, false, false }, new[] { "1234", "123456", "123", "1234567", "12a4" }.Select(ParentPin.IsValidFormat));
        // A verifier without a colon never matches.
        Assert.False(ParentPin.MatchesVerifier("1234", "nocolon"));
        // A verifier with an empty salt does not match, even when the hash is of the right PIN.
        Assert.False(ParentPin.MatchesVerifier("1234", ":" + ParentPin.Hash("1234", "")));
        // Verifiers are usable only when both the family and the device ids match. Here the family
        // differs.
        Assert.Empty(ParentPin.UsableVerifiers("fam_a", "dev_1", "fam_b", "dev_1", ["s:x"]));
        // Here the device differs.
        Assert.Empty(ParentPin.UsableVerifiers("fam_a", "dev_1", "fam_a", "dev_2", ["s:x"]));
    }

    /// <summary>
    /// Settings, child state, protected strings and verifiers each make a round trip through Store.
    /// </summary>
    [Fact]
    public void StoreKeepsSettingsStateSecretsAndOnlyThisFamilysVerifiers()
    {
        TestData.Fresh();
        var cfg = new Settings { DeviceId = "dev_1", FamilyId = "fam_a", RememberLogin = true, ServerOffsetSeconds = 2.5, PinHash = "salt:" + ParentPin.Hash("2468", "salt") };
        Store.Save(cfg);
        var back = Store.LoadSettings();
        // The fractional server offset, 2.5, survives the round trip.
        Assert.Equal(("dev_1", true, 2.5), (back.DeviceId, back.RememberLogin, back.ServerOffsetSeconds));
        // PinHash uses the same salt:hash form as the verifiers.
        Assert.True(Store.LegacyPinMatches(back, "2468"));
        Assert.False(Store.LegacyPinMatches(back, "1357"));

        var state = new ChildState { TempAllowedUntil = Now, ManagedApps = ["vlc"] };
        // Applying the command records it in Processed under the default id c1, and that record is
        // saved with the state.
        CommandProcessor.Apply(Cmd(CommandTypes.QueryStatus), state, Now, ServerNow);
        Store.Save(state);
        var loaded = Store.LoadState();
        Assert.Equal((Now, "APPLIED"), (loaded.TempAllowedUntil, loaded.Processed["c1"].State));
        // ResetState clears the processed commands as well.
        Store.ResetState();
        Assert.Empty(Store.LoadState().Processed);

        var secret = Store.Protect("s3cret");
        // Protect never returns the plain text.
        Assert.NotEqual("s3cret", secret);
        Assert.Equal("s3cret", Store.Unprotect(secret));
        // Input that is not base64, and empty input, unprotect to an empty string rather than
        // throwing.
        Assert.Equal("", Store.Unprotect("not-base64!"));
        Assert.Equal("", Store.Unprotect(""));

        // Verifiers are saved together with the family and device they belong to.
        Store.SaveVerifiers(cfg, ["v:1"], "fam_a", "dev_1");
        Assert.Equal(new[] { "v:1" }, Store.LoadVerifiers(Store.LoadSettings()));
        Store.SaveVerifiers(cfg, ["v:2"], "fam_b", "dev_1");
        // After saving for fam_b, loading with settings for fam_a gives nothing.
        Assert.Empty(Store.LoadVerifiers(cfg));
    }

    /// <summary>
    /// A command the PC applies itself goes through the same processing, is saved at once, and sets
    /// the notice the child sees.
    /// </summary>
    [Fact]
    public void LocalCommandIsAppliedSavedAndAnnounced()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            // The using declaration disposes the service before Ui.Run returns.
            using var child = new ChildService(new Settings { DeviceId = "dev_local" });
            var (state, detail) = await child.ApplyLocal(Cmd(CommandTypes.LockApp, "lock1"));
            Assert.Equal(("APPLIED", DesktopText.T("cmd.locked")), (state, detail));
            // The lock is already on disk right after ApplyLocal returns.
            Assert.True(Store.LoadState().ManualLock);
            Assert.Equal(DesktopText.T("notice.limit_on"), child.LastParentAction);
            // Sending lock1 again returns the same state and detail as the first time.
            Assert.Equal(("APPLIED", DesktopText.T("cmd.locked")), await child.ApplyLocal(Cmd(CommandTypes.LockApp, "lock1")));
            (state, _) = await child.ApplyLocal(Cmd(CommandTypes.UnlockAll, "off1"));
            Assert.Equal("APPLIED", state);
            // UNLOCK_ALL pauses the limits rather than clearing ManualLock, the same as in
            // CommandProcessor.
            Assert.True(Store.LoadState().Paused);
            Assert.Equal(DesktopText.T("notice.limit_off"), child.LastParentAction);
        });
    }
}
