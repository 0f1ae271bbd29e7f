/*
 * Builds the parent's family screen and the device dialogs it opens. The family card is a header
 * followed by four parts: plan, time requests, device cards and history. On each Update every part
 * derives a text key from what it displays, and FamilySection rebuilds that part only when the key
 * differs from the one stored in its Tag. Device countdowns register actions in a shared ticks
 * list that the card's Tick runs, so they move without a rebuild. The schedule, rename and app
 * dialogs load and save through ParentService; the schedule dialog validates every row before
 * writing any row back.
 */
using System.Text.Json.Nodes;
using TalneTec.Core;

namespace TalneTec.App;

public sealed partial class MainForm
{
    // ---- 4.5 Family ----

    /// <summary>
    /// Header, plan, time requests, a card per device and the history. Each part is rebuilt only
    /// when what it shows changed; the countdowns move each second.
    /// </summary>
    private Card FamilyCard()
    {
        var p = _ctx.Parent!;
        var (head, hb) = NewCard();
        var name = Brand.Label("", Brand.Title);
        var live = Brand.Label("");
        live.Margin = new Padding(4, 14, 12, 4);
        // The button's own action does nothing; its Click handler opens the settings menu anchored
        // to it.
        var settings = FamilyButton(T("settings.title"), () => Task.CompletedTask, icon: "settings");
        settings.Click += (_, _) => ShowSettingsMenu(settings);
        hb.Controls.Add(Brand.Label(T("home.family"), color: Brand.Muted));
        hb.Controls.Add(name);
        hb.Controls.Add(Row(live, settings, FamilyButton(T("guide.button"), () => { Open(GuideLink.Url()); return Task.CompletedTask; })));
        FlowLayoutPanel plan = Stack(), requests = Stack(), devices = Stack(), history = Stack();
        foreach (var part in new[] { plan, requests, devices, history }) part.Margin = Padding.Empty;
        var ticks = new List<Action>();
        void Update()
        {
            name.Text = p.FamilyName;
            live.Text = T(p.Connected ? "home.live" : "home.reconnecting");
            live.ForeColor = p.Connected ? Brand.Green : Brand.Muted;
            // Controls are locked when there is no usable plan or the plan could not be verified
            // offline; PlanCard and every device card use this one flag.
            bool locked = p.EntitlementAccessState is EntitlementAccessState.ExpiredOrNone or EntitlementAccessState.UnverifiedOffline;
            // CheckingSubscription is in the key so the check button's busy text and enabled state
            // are rebuilt when the flag flips.
            FamilySection(plan, $"{p.Entitlement}|{p.EntitlementAccessState}|{p.CheckingSubscription}", () => [PlanCard(p, locked)]);
            FamilySection(requests, string.Join("|", p.Requests), () => p.Requests.Count == 0 ? [] : [RequestsCard(p)]);
            // The key starts with the lock flag and lists only the shown fields of each device. A
            // change to any of them rebuilds every device card, while time left is moved by the
            // ticks instead.
            FamilySection(devices, locked + string.Join("|", p.Devices.Select(d =>
                $"{d.Id},{d.Name},{d.Platform},{d.LiveOnline},{d.LockState},{d.LockUntilEpoch},{d.UsageSecondsToday},{d.UsageReported},{d.ScheduleCount},{d.ManagedAppCount},{d.LimitEnabled},{d.IsThisDevice}")), () =>
            {
                // Cleared only when the device cards are rebuilt, because the new cards register
                // fresh actions and the old ones would update disposed labels.
                ticks.Clear();
                if (p.Devices.Count > 0) return p.Devices.Select(d => DeviceCard(p, d, locked, ticks));
                var (none, body) = NewCard();
                body.Controls.Add(Brand.Label(T("home.no_devices"), color: Brand.Muted));
                return [none];
            });
            // The device name is part of the key so that renaming a device redraws the history
            // lines that name it.
            FamilySection(history, string.Join("|", p.History.Select(h => h + p.DeviceName(h.Target))), () => [HistoryCard(p)]);
        }
        // Each Tick runs every registered device countdown.
        return new Card(Stack(head, plan, requests, devices, history), Update, () => ticks.ForEach(t => t()));
    }

    /// <summary>Replaces what a part of the card holds when its key changed.</summary>
    private static void FamilySection(FlowLayoutPanel holder, string key, Func<IEnumerable<Control>> build)
    {
        // The Tag starts null, so the first call with any key always builds.
        if (Equals(holder.Tag, key)) return;
        holder.Tag = key;
        holder.SuspendLayout();
        // Copied to a list first because disposing a child control removes it from the collection
        // being walked.
        foreach (Control c in holder.Controls.Cast<Control>().ToList()) c.Dispose();
        holder.Controls.AddRange(build().ToArray());
        holder.ResumeLayout();
    }

    /// <summary>A compact brand button that runs <paramref name="click"/>.</summary>
    private static Button FamilyButton(string text, Func<Task> click, bool filled = false, string? icon = null)
    {
        var b = Brand.Button(text, filled);
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The buttons can shrink to their text but never below 64×40.
        b.MinimumSize = new Size(64, 40);
        b.Height = 40;
        if (icon != null) b.WithIcon(icon);
        b.Click += async (_, _) => await click();
        return b;
    }

    /// <summary>The plan from the entitlement; with no usable plan, the upgrade texts and the locked-controls note.</summary>
    private Control PlanCard(ParentService p, bool locked)
    {
        var (card, body) = NewCard();
        if (p.Entitlement is { } e)
        {
            body.Controls.Add(Brand.Label(e.HeadlineText, Brand.Heading));
            body.Controls.Add(Brand.Label(e.DetailText, color: Brand.Muted));
            // The trial button appears only for an eligible account with no active trial and no
            // usable plan.
            if (e is { TrialEligible: true, TrialActive: false, IsExpiredOrNone: true })
                body.Controls.Add(FamilyButton(T("home.start_trial"), p.StartTrial, filled: true));
        }
        // With usable controls, only the plan lines are shown; the upgrade texts below appear only
        // when locked.
        if (!locked) return card;
        var u = UpgradeCopy.ForLang(UpgradeCopy.CurrentLang());
        bool offline = p.EntitlementAccessState == EntitlementAccessState.UnverifiedOffline;
        // Offline wins over status: an unverified plan shows the offline title, an EXPIRED status
        // shows the expired title, and anything else, a missing entitlement included, shows the
        // no-plan title.
        body.Controls.Add(Brand.Label(offline ? u.OfflineTitle : p.Entitlement?.Status == "EXPIRED" ? u.ExpiredTitle : u.NoneTitle, Brand.Heading, Brand.CoralDark));
        body.Controls.Add(Brand.Label(offline ? u.OfflineBody : u.ExpiredBody));
        foreach (var (title, text) in new[] { (u.ProTitle, u.ProDesc), (u.PromaxTitle, u.PromaxDesc), (u.MobileGuideTitle, u.MobileGuideBody) })
        {
            body.Controls.Add(Brand.Label(title, UiTokens.Font(10.5f, FontStyle.Bold)));
            body.Controls.Add(Brand.Label(text, color: Brand.Muted));
        }
        // While a check is running, the button shows the checking text and is disabled; the plan
        // key makes it rebuild when the check ends.
        var check = FamilyButton(p.CheckingSubscription ? u.CheckingBtn : u.CheckSubscriptionBtn, p.CheckSubscriptionAsync, filled: true);
        check.Enabled = !p.CheckingSubscription;
        body.Controls.Add(Row(check, FamilyButton(u.SignInAnotherBtn, () => { p.Logout(); return Task.CompletedTask; })));
        body.Controls.Add(Tone(new Label(), u.ControlsLockedNote, UiBannerKind.Error));
        // Mnemonics are off so an '&' in plan or upgrade texts is shown literally instead of
        // underlining the next letter.
        foreach (var label in body.Controls.OfType<Label>()) label.UseMnemonic = false;
        return card;
    }

    private Control RequestsCard(ParentService p)
    {
        var (card, body) = NewCard();
        body.Controls.Add(Brand.Label(T("request.title"), Brand.Heading));
        foreach (var r in p.Requests)
        {
            body.Controls.Add(Brand.Label(T("request.body", ("device", r.DeviceName), ("n", r.Minutes))));
            // Each request gets its own approve and decline pair, bound to that request.
            body.Controls.Add(Row(FamilyButton(T("request.approve", ("n", r.Minutes)), () => p.Respond(r, true), filled: true),
                FamilyButton(T("request.decline"), () => p.Respond(r, false))));
        }
        return card;
    }

    /// <summary>One device: its state, usage and time left, the hints that apply, and its controls.</summary>
    private Control DeviceCard(ParentService p, FamilyDevice d, bool locked, List<Action> ticks)
    {
        var (card, body) = NewCard();
        // An offline device is named through the offline template.
        body.Controls.Add(Brand.Label(d.LiveOnline ? d.DisplayName : T("home.tab_offline", ("name", d.DisplayName)), Brand.Heading));
        body.Controls.Add(Brand.Label($"{Viet.Platform(d.Platform)} · {d.StateText}", color: Brand.Muted));
        body.Controls.Add(Brand.Label(d.UsageReported ? T("card.used_today", ("time", Viet.Duration(d.UsageSecondsToday))) : T("card.no_usage")));
        // Only TEMP_ALLOWED and LOCKED states have a time-left line; any other state, null
        // included, has none.
        var leftKey = d.LockState switch { "TEMP_ALLOWED" => "card.temp_left", "LOCKED" => "card.break_left", _ => null };
        if (leftKey != null && d.SecondsLeft != null)
        {
            var left = Brand.Label("", UiTokens.Font(10.5f, FontStyle.Bold), Brand.Green);
            // SecondsLeft is read anew on each call and counts as 0 once it turns null.
            void Move() => left.Text = T(leftKey, ("time", Viet.Clock(d.SecondsLeft ?? 0)));
            Move();
            ticks.Add(Move);
            body.Controls.Add(left);
        }
        // Each hint is shown independently: for a device with no limit, one that is offline, or
        // one with no managed apps.
        foreach (var (applies, key) in new[] { (!d.LimitOn, "card.not_limited_hint"), (!d.LiveOnline, "card.offline_hint"), (d.ManagedAppCount == 0, "card.default_list") })
            if (applies) body.Controls.Add(Brand.Label(T(key), UiTokens.Font(9.5f, FontStyle.Regular), Brand.Muted));

        Task Send(string type, JsonObject? payload = null) => p.Send(type, d.Id, payload);
        // LimitButtons.Decide chooses the main limit button's label, command and icon from the
        // limit flag and lock state, with a null state passed as empty.
        var plan = LimitButtons.Decide(d.LimitOn, d.LockState ?? "");
        var limits = Row(FamilyButton(T(plan.MainLabelKey), () => Send(plan.MainType), filled: true, icon: plan.MainIcon));
        if (plan.ShowLockNow) limits.Controls.Add(FamilyButton(T("limit.lock_now"), () => Send(CommandTypes.LockApp), icon: "lock"));
        var minutes = new[] { 15, 30, 60 };
        // Six buttons, +15, +30 and +60 followed by −15, −30 and −60. A grant sends
        // grantedMinutes, while a reduction sends minutes.
        var time = Row([.. minutes.Select(n => FamilyButton(T("menu.plus", ("n", n)), () => Send(CommandTypes.GrantExtraTime, new JsonObject { ["grantedMinutes"] = n }))),
            .. minutes.Select(n => FamilyButton(T("menu.minus", ("n", n)), () => Send(CommandTypes.ReduceExtraTime, new JsonObject { ["minutes"] = n })))]);
        var schedule = FamilyButton(T("schedule.button", ("n", d.ScheduleCount)), () => ShowScheduleDialog(d));
        var apps = FamilyButton(T("settings.pick_apps"), () => d.IsThisDevice ? PickThisDeviceApps() : ShowOtherDeviceApps(d), icon: "apps");
        // The locked flag disables the limit, time, schedule and app buttons; rename and remove
        // stay usable.
        foreach (Control c in limits.Controls.Cast<Control>().Concat(time.Controls.Cast<Control>()).Append(schedule).Append(apps)) c.Enabled = !locked;
        // Releasing this device runs without a confirmation. Removing another device asks first
        // and deletes only on yes.
        var remove = d.IsThisDevice
            ? FamilyButton(T("device.remove_this"), _ctx.ReleaseThisDevice, icon: "delete_outline")
            : FamilyButton(T("device.remove"), async () => { if (AskConfirm(T("device.remove_confirm", ("name", d.DisplayName)), T("device.remove"))) await p.DeleteDevice(d.Id); }, icon: "delete_outline");
        foreach (var row in new[] { limits, time, Row(schedule, apps, FamilyButton(T("device.rename"), () => RenameDevice(d), icon: "edit"), remove) })
        {
            // A zero height in MaximumSize means no height limit; only the width is capped at 620.
            row.MaximumSize = new Size(620, 0);
            body.Controls.Add(row);
        }
        return card;
    }

    private Control HistoryCard(ParentService p)
    {
        var (card, body) = NewCard();
        body.Controls.Add(Brand.Label(T("home.history"), Brand.Heading));
        // The heading stays even when the list is empty, followed by the empty-history line.
        if (p.History.Count == 0) body.Controls.Add(Brand.Label(T("home.no_history"), color: Brand.Muted));
        foreach (var h in p.History)
        {
            // The "g" format gives a short date and time in the current culture.
            var row = Brand.Label($"{h.CreatedAt:g} · {Viet.Command(h.Type)} · {Viet.CommandState(h.State)} · {p.DeviceName(h.Target)}", UiTokens.Font(9.5f, FontStyle.Regular));
            row.Margin = new Padding(4, 2, 4, 2);
            body.Controls.Add(row);
        }
        return card;
    }

    // ---- 4.6 the device dialogs ----

    /// <summary>The 1-based number of the first row whose start or end is not a time of day (HH:mm), or null.</summary>
    internal static int? FirstBadScheduleRow(IEnumerable<(string From, string To)> rows) =>
        rows.Select((r, i) => ScheduleRule.Minutes(r.From) is null || ScheduleRule.Minutes(r.To) is null ? i + 1 : (int?)null)
            .FirstOrDefault(n => n != null);

    /// <summary>The break schedule of a device: one row per rule, saved over the loaded policy version.</summary>
    private async Task ShowScheduleDialog(FamilyDevice d)
    {
        var p = _ctx.Parent!;
        (int version, List<ScheduleRule> rules, JsonObject raw) policy;
        // If the policy cannot be loaded, the error goes to the banner and no dialog opens.
        try { policy = await p.LoadPolicy(d.Id); }
        catch (ApiException e) { p.Banner = e.Message; RefreshView(); return; }
        using var dlg = new BrandDialog(T("schedule.title", ("name", d.DisplayName)), 800);
        var days = Viet.WeekdayShort;
        Label Head(string key, int width) => new() { Text = T(key), Width = width, AutoSize = false, Height = 36, Font = UiTokens.Font(9, FontStyle.Bold), ForeColor = Brand.Muted };
        dlg.Body.Controls.Add(Row(Head("schedule.col_on", 42), Head("schedule.col_name", 134), Head("schedule.col_from", 64), Head("schedule.col_to", 64), Head("schedule.col_days", 320)));
        // Each row keeps the rule object it edits next to its controls, so a save writes the
        // controls back into the same rules.
        var rows = new List<(ScheduleRule Rule, CheckBox On, TextBox Name, TextBox From, TextBox To, CheckBox[] Days)>();
        var table = Stack();
        void AddRow(ScheduleRule r)
        {
            TextBox Box(string text, int width) => new() { Text = text, Width = width, Margin = new Padding(3, 3, 7, 3) };
            // Day checkbox i stands for day number i + 1, so the first weekday name matches day 1
            // in DaysOfWeek.
            var entry = (Rule: r, On: new CheckBox { Checked = r.IsEnabled, Width = 40, Margin = new Padding(8, 6, 0, 0) },
                Name: Box(r.Name, 130), From: Box(r.StartTime, 60), To: Box(r.EndTime, 60),
                Days: days.Select((day, i) => new CheckBox { Text = day, Checked = r.DaysOfWeek.Contains(i + 1), AutoSize = true, Margin = new Padding(0, 4, 2, 0) }).ToArray());
            var x = ScheduleGlyph("×");
            var row = Row([entry.On, entry.Name, entry.From, entry.To, .. entry.Days, x]);
            row.WrapContents = false;
            rows.Add(entry);
            // Removing a row drops its rule from the list as well, so the rule is left out of the
            // save.
            x.Click += (_, _) => { rows.Remove(entry); row.Dispose(); };
            table.Controls.Add(row);
        }
        policy.rules.ForEach(AddRow);
        var add = ScheduleGlyph("+");
        // The plus button adds a row for a fresh default rule.
        add.Click += (_, _) => AddRow(new ScheduleRule());
        dlg.Body.Controls.Add(table);
        dlg.Body.Controls.Add(add);
        var save = dlg.AddButton(T("schedule.save"), true, null);
        save.Click += async (_, _) =>
        {
            // All rows are checked before any rule is changed. The reported number follows the
            // on-screen order; for ("08:00","09:00") and ("8h","10:00") it is 2.
            if (FirstBadScheduleRow(rows.Select(x => (x.From.Text, x.To.Text))) is { } bad) { dlg.Say(T("schedule.bad_time", ("row", bad))); return; }
            foreach (var x in rows)
            {
                (x.Rule.IsEnabled, x.Rule.Name, x.Rule.StartTime, x.Rule.EndTime) = (x.On.Checked, x.Name.Text.Trim(), x.From.Text.Trim(), x.To.Text.Trim());
                // The checked boxes become day numbers; with only boxes 0 and 2 checked, the list
                // is [1, 3].
                x.Rule.DaysOfWeek = x.Days.Select((c, i) => c.Checked ? i + 1 : 0).Where(n => n > 0).ToList();
            }
            (save.Text, save.Enabled) = (T("common.saving"), false);
            // The save sends the version and raw policy loaded when the dialog opened. On success
            // the dialog closes; otherwise the banner text is shown in it and the button is
            // restored.
            if (await p.SavePolicy(d.Id, policy.version, policy.raw, rows.Select(x => x.Rule).ToList())) { dlg.Close(); return; }
            dlg.Say(p.Banner);
            (save.Text, save.Enabled) = (T("schedule.save"), true);
        };
        dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.Close());
        dlg.ShowDialog(this);
    }

    /// <summary>A small button showing one sign (add or remove a schedule row).</summary>
    private static Button ScheduleGlyph(string sign)
    {
        var b = Brand.Button(sign, filled: false, accent: Brand.Muted);
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.Margin = new Padding(2);
        return b;
    }

    private Task RenameDevice(FamilyDevice d)
    {
        var p = _ctx.Parent!;
        return FieldDialog(T("device.rename_title"), T("device.rename_hint", ("name", d.Name)), T("field.device_name"), d.Name, T("device.rename_save"),
            async name =>
            {
                // The callback returns the message to show, or null once the rename call has
                // completed.
                if (name.Trim().Length == 0) return T("device.need_name");
                await p.RenameDevice(d.Id, name);
                return null;
            });
    }

    /// <summary>This PC's limited apps in the picker; the choice goes out as UPDATE_APP_POLICY.</summary>
    private async Task PickThisDeviceApps()
    {
        var p = _ctx.Parent!;
        // The picker starts from this PC's current restriction mode and managed list, read through
        // the local device.
        var (mode, blocked, allowed) = await _ctx.WithLocalDevice(c => Task.FromResult(AppPickerRules.Start(c.State.RestrictionMode, c.State.ManagedApps)));
        // The installed-app scan runs on the thread pool.
        var apps = await Task.Run(ChildService.InstalledApps);
        // A cancelled picker yields null and sends nothing. Otherwise the picked mode and list go
        // out as a command to this device's id rather than being applied locally.
        if (AppPickerDialog.Show(this, T("settings.pick_apps"), apps, blocked, allowed, mode, null) is { } picked)
            await p.Send(CommandTypes.UpdateAppPolicy, p.ThisDeviceId, AppPickerRules.Payload(picked.Item1, picked.Item4));
    }

    /// <summary>Another device's limited apps, read-only: they are changed on that device itself.</summary>
    private async Task ShowOtherDeviceApps(FamilyDevice d)
    {
        // The loaded lists may be null; that case is shown like an empty blocked list.
        var lists = await _ctx.Parent!.LoadApps(d.Id);
        using var dlg = new BrandDialog(T("settings.pick_apps") + " • " + d.DisplayName);
        dlg.Body.Controls.Add(DialogLabel(T("device.apps_other_only_view"), color: Brand.Muted));
        dlg.Body.Controls.Add(DialogLabel(T(lists?.mode == "ALLOWLIST" ? "picker.allowed" : "picker.blocked"), Brand.Heading));
        // Packages are grouped so that a repeated package does not break the dictionary; the first
        // label wins.
        var labels = (lists?.apps ?? []).GroupBy(a => a.Package).ToDictionary(g => g.Key, g => g.First().Label);
        // A managed package with no known label is shown by its package name alone; all entries
        // are sorted by their shown text.
        var names = (lists?.managed ?? []).Select(m => labels.TryGetValue(m, out var label) ? $"{label} ({m})" : m).OrderBy(n => n).ToArray();
        if (names.Length == 0) dlg.Body.Controls.Add(DialogLabel(T("card.default_list"), color: Brand.Muted));
        else
        {
            var list = new ListBox { Width = 450, Height = 240, BorderStyle = BorderStyle.FixedSingle };
            list.Items.AddRange(names);
            dlg.Body.Controls.Add(list);
        }
        dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.Close());
        dlg.ShowDialog(this);
    }
}
