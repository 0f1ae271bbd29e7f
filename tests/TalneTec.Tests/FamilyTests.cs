/*
 * Runs ParentService end to end against the HTTP server from ServerFixture, while raw HTTP calls
 * play the child PC's side. Being in the "server" xUnit collection keeps these tests from running
 * in parallel with the other tests of that collection. A test typically gets a freshly registered
 * parent from Parent, pairs a new device through Child, and then acts as that device with Call,
 * using the "Device id:secret" Authorization value Child returns. Most tests run inside Ui.Run and
 * await ParentService methods, then check its lists, Banner and the commands queued for the
 * device. The closing theories check MainForm's static form checks and need no server.
 */
using System.Text;
using System.Text.Json.Nodes;
using TalneTec.App;
using TalneTec.Core;

/// <summary>The parent's family screen and its dialogs, through ParentService against the stand-in server.</summary>
[Collection("server")]
public class FamilyTests(ServerFixture server)
{
    /// <summary>
    /// One client is shared by all tests. It has no default headers, and each request sets its own
    /// Authorization.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>A parent signed in to a new family (no PIN), with the trial started unless told otherwise.</summary>
    private static Task<ParentService> Parent(bool trial = true, string? email = null)
    {
        // The local data is cleared before registering, so each parent starts from empty settings.
        TestData.Fresh();
        // A new address from Family.NewEmail is used unless the caller passes one, as the sessions
        // test does so it can sign in again.
        return Family.NewParent(email ?? Family.NewEmail(), withPin: false, trial: trial);
    }

    /// <summary>A child's PC that asked for a code over HTTP and that the parent added by the code's digits.</summary>
    private async Task<(string Id, string Auth)> Child(ParentService p)
    {
        // A random id keeps each paired device distinct on the shared server.
        var id = "dev_" + Guid.NewGuid().ToString("N");
        // The pairing request carries no Authorization; the server answers with a pairingCode and
        // a sharedSecret.
        var pair = await Call("POST", "devices/pair/request", null, new JsonObject { ["deviceId"] = id, ["deviceName"] = "Kid PC", ["platform"] = "Windows" });
        // The parent is given the code from its fourth character on. Banner is the assert message,
        // so a failed pairing shows the parent's error text.
        Assert.True(await p.PairDevice(pair["pairingCode"]!.ToString()[3..], ""), p.Banner);
        // This string is the device's credential for every later Call.
        return (id, $"Device {id}:{pair["sharedSecret"]}");
    }

    /// <summary>
    /// Call returns the response body as a JsonObject and does not check the status code. Error
    /// answers are read from body fields such as "code", and a body that is not an object becomes
    /// an empty object.
    /// </summary>
    private async Task<JsonObject> Call(string method, string path, string? auth, JsonObject? body = null)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), $"{server.Url}/api/v1/{path}");
        // TryAddWithoutValidation lets the custom "Device …" scheme value through without header
        // parsing.
        if (auth != null) req.Headers.TryAddWithoutValidation("Authorization", auth);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req);
        return JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject ?? new();
    }

    /// <summary>
    /// The device's queued commands are returned in queue order, as the command test relies on.
    /// </summary>
    private async Task<JsonArray> Pending(string auth) => (JsonArray)(await Call("GET", "commands/pending", auth))["pendingCommands"]!;

    // A paired device shows its state, usage and time left; a sent command is in the history.
    [Fact]
    public void DevicesShowUsageTimeLeftAndHistory() => Ui.Run(async () =>
    {
        using var p = await Parent();
        var (id, auth) = await Child(p);
        var until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;
        // The device reports 10 minutes of extra time left and one hour of use today.
        await Call("POST", "devices/heartbeat", auth, new JsonObject { ["lockState"] = "TEMP_ALLOWED", ["lockUntilEpoch"] = until, ["usageSecondsToday"] = 3600 });
        await p.ReloadAll();
        var d = Assert.Single(p.Devices);
        Assert.Equal(("Kid PC", 3600L, true, false), (d.DisplayName, d.UsageSecondsToday, d.UsageReported, d.LimitOn));
        // The range allows for the seconds that pass between the heartbeat and the reload.
        Assert.InRange(d.SecondsLeft ?? 0, 590, 600);
        Assert.Equal(DesktopText.T("device.offline"), d.StateText);   // no live socket
        await p.Send("GRANT_EXTRA_TIME", id, new JsonObject { ["grantedMinutes"] = 15 });
        var h = p.History[0];
        // The sent command appears in History, queued for the device.
        Assert.Equal(("GRANT_EXTRA_TIME", "QUEUED", "Kid PC"), (h.Type, h.State, p.DeviceName(h.Target)));
        Assert.NotNull(h.CreatedAt);
    });

    // Limits on and off, lock now, plus and minus reach the device in order.
    [Fact]
    public void CommandsReachTheDevice() => Ui.Run(async () =>
    {
        using var p = await Parent();
        var (id, auth) = await Child(p);
        // LimitOn changes on the parent's device entry as soon as the command is sent, before the
        // device fetches it.
        await p.Send("RESTORE_RESTRICTIONS", id);
        Assert.True(p.Devices[0].LimitOn);
        await p.Send("UNLOCK_ALL", id);
        Assert.False(p.Devices[0].LimitOn);
        await p.Send("LOCK_APP", id);
        await p.Send("GRANT_EXTRA_TIME", id, new JsonObject { ["grantedMinutes"] = 30 });
        await p.Send("REDUCE_EXTRA_TIME", id, new JsonObject { ["minutes"] = 15 });
        Assert.Equal(DesktopText.T("send.queued", ("command", Viet.Command("REDUCE_EXTRA_TIME")!), ("device", "Kid PC")), p.Banner);
        var pending = await Pending(auth);
        // All five commands are queued, in the order they were sent.
        Assert.Equal(new[] { "RESTORE_RESTRICTIONS", "UNLOCK_ALL", "LOCK_APP", "GRANT_EXTRA_TIME", "REDUCE_EXTRA_TIME" }, pending.Select(c => c!["type"]!.ToString()));
        // Index 3 is the grant, and its payload keeps the grantedMinutes key.
        Assert.Equal(30, (int)pending[3]!["payload"]!["grantedMinutes"]!);
        Assert.Equal(15, (int)pending[4]!["payload"]!["minutes"]!);
    });

    // No plan gives the upgrade state and refused commands; the trial unlocks them.
    [Fact]
    public void NoPlanRefusesCommandsUntilTheTrial() => Ui.Run(async () =>
    {
        // Without a trial, the family has no plan but can still start one.
        using var p = await Parent(trial: false);
        var (id, auth) = await Child(p);
        var e = p.Entitlement!;
        Assert.True(e.IsExpiredOrNone && e.TrialEligible);
        // The offer is a 14-day trial.
        Assert.Equal(DesktopText.T("plan.none_head", ("total", 14)), e.HeadlineText);
        Assert.Equal(EntitlementAccessState.ExpiredOrNone, p.EntitlementAccessState);
        Assert.Equal(DesktopText.T("plan.trial_offer", ("total", 14)), e.DetailText);
        await p.Send("LOCK_APP", id);
        // The server refuses the command, so only the start of the failure text is compared; the
        // error part varies.
        Assert.StartsWith(DesktopText.T("send.failed", ("error", "")), p.Banner);
        // A refused command is not queued.
        Assert.Empty(await Pending(auth));

        await p.StartTrial();
        Assert.Equal(EntitlementAccessState.TrialActive, p.EntitlementAccessState);
        // A new trial has all 14 of its 14 days left.
        Assert.Equal(DesktopText.T("plan.trial_head", ("total", 14), ("left", 14)), p.Entitlement!.HeadlineText);
        await p.Send("LOCK_APP", id);
        // The same command is now queued.
        Assert.Single(await Pending(auth));
    });

    // The child asks; approve sends the minutes to the device, decline sends nothing.
    [Fact]
    public void TimeRequestsApproveAndDecline() => Ui.Run(async () =>
    {
        using var p = await Parent();
        var (id, auth) = await Child(p);
        // The loop runs the same flow twice. After the first answer, the request list is empty
        // again, so the second pass sees only its own new request.
        foreach (var approve in new[] { true, false })
        {
            // The device itself asks for 20 minutes.
            await Call("POST", "devices/extra-time", auth, new JsonObject { ["minutes"] = 20 });
            await p.ReloadAll();
            var r = Assert.Single(p.Requests);
            Assert.Equal((id, "Kid PC", 20), (r.DeviceId, r.DeviceName, r.Minutes));
            await p.Respond(r, approve);
            Assert.Empty(p.Requests);
            Assert.Equal(approve ? DesktopText.T("request.approved", ("device", "Kid PC"), ("n", 20)) : DesktopText.T("request.denied"), p.Banner);
            var pending = await Pending(auth);
            // Approval queues one GRANT_EXTRA_TIME with the requested minutes; declining queues
            // nothing.
            Assert.Equal(approve ? 1 : 0, pending.Count);
            if (approve) Assert.Equal(20, (int)pending[0]!["payload"]!["grantedMinutes"]!);
        }
    });

    // The schedule is loaded, saved over its version, and a save over a stale version is refused.
    [Fact]
    public void ScheduleSavesAndRefusesAStaleVersion() => Ui.Run(async () =>
    {
        using var p = await Parent();
        var (id, _) = await Child(p);
        // LoadPolicy returns the version, a list of rules the caller may edit, and the raw
        // document that is passed back on save.
        var (version, rules, raw) = await p.LoadPolicy(id);
        Assert.Empty(rules);
        rules.Add(new ScheduleRule { Name = "Bedtime", StartTime = "21:30", EndTime = "06:00", DaysOfWeek = [1, 2, 3] });
        Assert.True(await p.SavePolicy(id, version, raw, rules));
        var saved = await p.LoadPolicy(id);
        // Each successful save raises the version by one.
        Assert.Equal(version + 1, saved.version);
        Assert.Equal(("Bedtime", "21:30", "06:00", 3), (saved.rules[0].Name, saved.rules[0].StartTime, saved.rules[0].EndTime, saved.rules[0].DaysOfWeek.Count));
        // The device list shows the new rule count without a separate reload.
        Assert.Equal(1, p.Devices[0].ScheduleCount);

        // Saving again with the old version number is refused, and the banner shows the conflict.
        Assert.False(await p.SavePolicy(id, version, raw, rules));
        Assert.Equal(DesktopText.T("schedule.conflict"), p.Banner);
    });

    // Another device's limited apps, as it reported them, for the read-only view.
    [Fact]
    public void AppsOfAnotherDeviceAsReported() => Ui.Run(async () =>
    {
        using var p = await Parent();
        var (id, auth) = await Child(p);
        // Before the device reports anything, LoadApps says nothing was reported.
        Assert.False((await p.LoadApps(id))!.Value.reported);
        await Call("POST", "devices/apps", auth, new JsonObject
        {
            ["apps"] = new JsonArray(new JsonObject { ["packageName"] = "minecraft", ["label"] = "Minecraft" }),
            ["managedPackages"] = new JsonArray("minecraft", "roblox"), ["restrictionMode"] = "BLOCKLIST",
        });
        var apps = (await p.LoadApps(id))!.Value;
        Assert.True(apps.reported);
        Assert.Equal(("minecraft", "Minecraft"), Assert.Single(apps.apps));
        // The order of the managed names is not relied on, so they are sorted before comparing.
        Assert.Equal(new[] { "minecraft", "roblox" }, apps.managed.OrderBy(x => x));
        // In BLOCKLIST mode, both managed names count as blocked.
        Assert.Equal(("BLOCKLIST", 2), (apps.mode, apps.blocked.Count));
    });

    // Rename a device, then remove it: it leaves the list and the device is told it was removed.
    [Fact]
    public void RenameAndRemoveADevice() => Ui.Run(async () =>
    {
        using var p = await Parent();
        var (id, auth) = await Child(p);
        // Surrounding spaces are trimmed from the new name.
        await p.RenameDevice(id, "  Bi's laptop ");
        Assert.Equal("Bi's laptop", p.Devices[0].Name);
        await p.DeleteDevice(id);
        Assert.Empty(p.Devices);
        Assert.Equal(DesktopText.T("device.removed", ("name", "Bi's laptop")), p.Banner);
        // After removal, the device's next poll is answered with code DEVICE_REMOVED.
        Assert.Equal("DEVICE_REMOVED", (await Call("GET", "commands/pending", auth))["code"]?.ToString());
    });

    // Create, verify, change and reset the parent PIN.
    [Fact]
    public void ParentPinCreateVerifyChangeReset() => Ui.Run(async () =>
    {
        using var p = await Parent();
        Assert.False(await p.GetPinStatusAsync());
        // An empty current PIN is accepted only because no PIN exists yet.
        await p.SaveUserPinAsync("", "1234");
        Assert.True(await p.GetPinStatusAsync());
        await p.VerifyUserPinAsync("1234");
        // A wrong PIN throws ApiException rather than returning false.
        await Assert.ThrowsAsync<ApiException>(() => p.VerifyUserPinAsync("9999"));
        // A change with the wrong current PIN is refused.
        await Assert.ThrowsAsync<ApiException>(() => p.SaveUserPinAsync("0000", "5678"));
        await p.SaveUserPinAsync("1234", "5678");
        await p.VerifyUserPinAsync("5678");
        await Assert.ThrowsAsync<ApiException>(() => p.ResetUserPinAsync("wrong-password", "2468"));
        // A reset needs the account password instead of the old PIN.
        await p.ResetUserPinAsync(Family.Password, "2468");
        await p.VerifyUserPinAsync("2468");
    });

    // The signed-in devices; signing out the others asks the password, a cancelled prompt refuses.
    [Fact]
    public void SessionsSignOutOthersWithThePassword() => Ui.Run(async () =>
    {
        var email = Family.NewEmail();
        using var p = await Parent(email: email);
        await Child(p);
        // A second login of the same account from another device id gives two sessions, with only
        // one marked current.
        await Call("POST", "auth/login", null, new JsonObject { ["email"] = email, ["password"] = Family.Password, ["deviceId"] = "dev_phone" });
        var listed = (await p.LoadSessions())!.Value;
        Assert.Equal(1, listed.pairedDevices);
        Assert.Equal(2, listed.sessions.Count);
        Assert.Single(listed.sessions, s => s.IsCurrent);

        int asked = 0;
        p.PasswordPrompt = () => { asked++; return Task.FromResult<string?>(null); };
        // A prompt that returns null cancels the sign-out before anything is revoked.
        Assert.False(await p.Revoke(null));
        Assert.Equal(DesktopText.T("reauth.cancelled"), p.Banner);
        p.PasswordPrompt = () => { asked++; return Task.FromResult<string?>(Family.Password); };
        Assert.True(await p.Revoke(null));
        // The prompt is asked once per attempt.
        Assert.Equal(2, asked);
        // After the sign-out, only this session is left.
        Assert.Single((await p.LoadSessions())!.Value.sessions);
    });

    // The family's new name is kept here and on the server, cut to 60 characters in both.
    [Fact]
    public void RenameTheFamily() => Ui.Run(async () =>
    {
        using var p = await Parent();
        // The name is trimmed, then kept both in ParentService and in the stored settings.
        await p.RenameFamily(" Nguyen Tran ");
        Assert.Equal("Nguyen Tran", p.FamilyName);
        Assert.Equal("Nguyen Tran", Store.LoadSettings().ParentFamilyName);
        Assert.Equal(DesktopText.T("family.renamed", ("name", "Nguyen Tran")), p.Banner);
        await p.RenameFamily(new string('x', 70));
        // 70 characters are cut to 60.
        Assert.Equal(new string('x', 60), Store.LoadSettings().ParentFamilyName);
    });

    // Deleting the account asks the password again, then signs out for good.
    [Fact]
    public void DeleteTheAccountWithThePassword() => Ui.Run(async () =>
    {
        using var p = await Parent();
        p.PasswordPrompt = () => Task.FromResult<string?>(Family.Password);
        // The text must match exactly, as the AccountDeletionNeedsTheExactText theory shows; the
        // password then comes from PasswordPrompt.
        Assert.True(await p.DeleteAccount("XOA TAI KHOAN"));
        Assert.False(p.SignedIn);
        Assert.Equal(DesktopText.T("account.deleted"), p.Banner);
    });

    // The chosen language speaks at once and is kept in the settings.
    [Fact]
    public void LanguageIsAppliedAndKept()
    {
        TestData.Fresh();
        try
        {
            var cfg = Store.LoadSettings();
            // Apply returns the code it accepted, and that is what gets stored.
            cfg.Language = LanguagePreference.Apply("en");
            Store.Save(cfg);
            Assert.Equal("Settings", DesktopText.T("settings.title"));
            Assert.Equal("vi", LanguagePreference.Apply("vi"));
            // Apply switches the text at once.
            Assert.Equal("Cài đặt", DesktopText.T("settings.title"));
            // The stored setting stays "en", because this second choice was never saved.
            Assert.Equal("en", Store.LoadSettings().Language);
            // An unknown code gives an empty string.
            Assert.Equal("", LanguagePreference.Apply("xx"));
        }
        finally { LanguagePreference.Apply(""); }
    }

    // Lending this PC (the enrolment half; the PIN dialog is the window's): this PC joins its family and runs commands itself.
    [Fact]
    public void ThisPcEnrolsAndRunsItsCommandsLocally()
    {
        TestData.Fresh();
        Ui.Run(async () =>
        {
            using var show = new EventWaitHandle(false, EventResetMode.AutoReset);
            // The MainForm windows open beforehand are recorded so the one the tray creates can be
            // told apart and disposed.
            var others = Application.OpenForms.OfType<MainForm>().ToList();
            var tray = new TrayContext(true, show);
            var p = tray.Parent!;
            Assert.True((await p.RegisterWithEmail("Nguyen", "Mom", Family.NewEmail(), Family.Password)).ok);
            await p.StartTrial();
            // SelfEnroll returns null here, and this PC then counts as managed and appears as the
            // family's only device.
            Assert.Null(await p.SelfEnroll());
            Assert.True(tray.ThisDeviceManaged);
            Assert.True(Assert.Single(p.Devices).IsThisDevice);
            await p.Send("UNLOCK_ALL", p.ThisDeviceId);
            // A command aimed at this PC is applied locally instead of queued, so the banner and
            // History say APPLIED.
            Assert.Equal(DesktopText.T("self.applied", ("command", Viet.Command("UNLOCK_ALL")!)), p.Banner);
            Assert.Equal(("UNLOCK_ALL", "APPLIED"), (p.History[0].Type, p.History[0].State));
            tray.RequestExit();
            // Exactly one new window must exist, and it is disposed so it does not outlive the
            // test.
            Application.OpenForms.OfType<MainForm>().Except(others).Single().Dispose();   // the window goes with the program
        });
    }

    /// <summary>
    /// Each space-separated entry is split at '-' into a start and an end time. The result is the
    /// 1-based number of the first bad row, or null. 7:05 with a one-digit hour passes, while
    /// 24:00, 6.30 and an empty start fail.
    /// </summary>
    [Theory]
    [InlineData(null, "21:00-06:30 7:05-23:59")]
    [InlineData(1, "24:00-06:30")]
    [InlineData(2, "21:00-06:30 21:00-6.30")]
    [InlineData(1, "-06:30")]
    public void ScheduleRowsNeedTimesOfDay(int? bad, string rows) =>
        Assert.Equal(bad, MainForm.FirstBadScheduleRow(rows.Split(' ').Select(r => (r.Split('-')[0], r.Split('-')[1]))));

    /// <summary>
    /// The match is exact: a different case or a leading space fails.
    /// </summary>
    [Theory]
    [InlineData("XOA TAI KHOAN", true)]
    [InlineData("xoa tai khoan", false)]
    [InlineData(" XOA TAI KHOAN", false)]
    [InlineData("", false)]
    public void AccountDeletionNeedsTheExactText(string text, bool ok) => Assert.Equal(ok, MainForm.DeleteConfirmed(text));

    /// <summary>
    /// A null current PIN means no current PIN is asked for, while an empty one gives
    /// pin.need_current. The format is checked before the repeat: 123 fails on format even though
    /// both entries agree, and only a valid PIN that differs from its repeat gives pin_mismatch.
    /// </summary>
    [Theory]
    [InlineData(null, "1234", "1234", null)]
    [InlineData(null, "123456", "123456", null)]
    [InlineData("", "1234", "1234", "pin.need_current")]
    [InlineData("1111", "123", "123", "gate.pin_format")]
    [InlineData(null, "12a4", "12a4", "gate.pin_format")]
    [InlineData(null, "1234567", "1234567", "gate.pin_format")]
    [InlineData("1111", "1234", "1243", "gate.pin_mismatch")]
    public void PinFormsAreChecked(string? current, string pin, string repeat, string? problem) =>
        Assert.Equal(problem, MainForm.PinProblem(current, pin, repeat));
}
