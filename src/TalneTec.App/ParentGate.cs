using System.Text.Json.Nodes;
using TalneTec.Core;
using static TalneTec.Core.DesktopText;

namespace TalneTec.App;

/// <summary>
/// The parent's PIN gate on a child's PC (Quit, updates, the parents' menu): a modal dialog that
/// checks the PIN while it stays open, with the reset by the family's e-mail and password, and the
/// parents' menu whose actions run on this PC and are reported to the family's history.
/// </summary>
public static class ParentGate
{
    /// <summary>
    /// True when the PIN was accepted or reset; false on cancel or when there is no child service.
    /// </summary>
    public static bool Verify(IWin32Window owner, TrayContext ctx) => VerifyPin(owner, ctx, ctx.Child) != null;

    /// <summary>The parent's PIN once allowed (or newly reset), null when cancelled.</summary>
    public static string? VerifyPin(IWin32Window owner, TrayContext ctx, ChildService? child)
    {
        if (child is null) return null;
        string? verified = null;
        using var dlg = new BrandDialog(T("gate.title"));

        // One step of the dialog: its fields, then its main action run while the dialog stays modal.
        void Step(UiField[] fields, string hint, string action, Func<string[], Task<(string? pin, string? message)>> run, string other, Action otherView)
        {
            // Both panels are cleared, so one modal dialog switches between the PIN view and the
            // reset view without reopening.
            dlg.Body.Controls.Clear();
            dlg.Buttons.Controls.Clear();
            dlg.Say(null);
            dlg.Body.Controls.Add(Brand.Label(T("gate.heading"), Brand.Heading));
            if (hint.Length > 0) dlg.Body.Controls.Add(Brand.Label(hint, color: Brand.Muted));
            dlg.Body.Controls.AddRange(fields);
            dlg.Body.Controls.Add(MainForm.Link(T(other), otherView));
            // Declared first because the click handler captures main to change its text.
            Button main = null!;
            main = dlg.AddButton(T(action), true, async (_, _) =>
            {
                // The buttons stay disabled during the check, so a second click can't start a
                // parallel check or reset.
                dlg.Buttons.Enabled = false;
                main.Text = T("gate.checking");
                var (pin, message) = await run(fields.Select(f => f.Input.Text).ToArray());
                // The dialog can be closed while the check is awaited; touching its controls after
                // that would fail.
                if (dlg.IsDisposed) return;
                dlg.Buttons.Enabled = true;
                main.Text = T(action);
                if (pin is null) { dlg.Say(message); return; }
                verified = pin;
                // Setting DialogResult closes the modal dialog and returns from ShowDialog.
                dlg.DialogResult = DialogResult.OK;
            });
            dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.DialogResult = DialogResult.Cancel);
            dlg.AcceptButton = main;
            fields[0].Input.Select();
        }
        void PinView() => Step([new UiField(T("gate.pin"), "", width: 200, password: true, hint: T("gate.pin_hint"))],
            child.HasLegacyPin ? T("gate.legacy_hint") : "", "gate.confirm",
            async v => { var (pin, key) = await Check(child, v[0]); return (pin, key is null ? null : T(key)); }, "gate.forgot", ResetView);
        void ResetView() => Step([new UiField(T("gate.email"), ""), new UiField(T("gate.password"), "", password: true),
                new UiField(T("gate.new_pin"), "", width: 200, password: true, hint: T("gate.pin_hint")), new UiField(T("gate.new_pin_confirm"), "", width: 200, password: true)],
            "", "gate.reset", v => Reset(child, v[0], v[1], v[2], v[3]), "gate.back_to_pin", PinView);
        PinView();
        dlg.ShowDialog(owner);
        return verified;
    }

    /// <summary>Checks a PIN: the legacy local PIN on a PC without a device secret, else the server with the offline verifiers as fallback.
    /// Gives the PIN when allowed, otherwise the text key of the refusal.</summary>
    internal static async Task<(string? pin, string? messageKey)> Check(ChildService child, string pin)
    {
        // A badly formed PIN is refused before any local or server check.
        if (!ParentPin.IsValidFormat(pin)) return (null, "gate.pin_format");
        // A legacy PIN is checked only locally; the server is never asked.
        if (child.HasLegacyPin) return child.LegacyPinOk(pin) ? (pin, null) : (null, "gate.pin_incorrect");
        var result = await child.CheckParentPin(pin);
        return result == ParentGateRules.Result.Allowed ? (pin, null) : (null, ParentGateRules.MessageKey(result));
    }

    /// <summary>The reset form's own checks, before any call: the text key of the first problem, or null.</summary>
    internal static string? ResetProblem(string email, string password, string pin, string confirm) =>
        email.Length == 0 || password.Length == 0 || pin.Length == 0 || confirm.Length == 0 ? "gate.required"
        : !ParentPin.IsValidFormat(pin) ? "gate.pin_format"
        : pin != confirm ? "gate.pin_mismatch"
        : null;

    /// <summary>Resets the family's PIN with the parent's e-mail and password; the new PIN, or the message to show.</summary>
    internal static async Task<(string? pin, string? message)> Reset(ChildService child, string email, string password, string pin, string confirm)
    {
        if (ResetProblem(email, password, pin, confirm) is { } key) return (null, T(key));
        try
        {
            await child.ResetParentPin(email, password, pin);
            return (pin, null);
        }
        catch (ApiException ex) { return (null, ex.Code == "WRONG_FAMILY" ? T("gate.wrong_family") : T("gate.reset_failed", ("error", ex.Message))); }
    }

    /// <summary>One parent action on this PC: applied here, then reported with the PIN (queued when the report can't go through).
    /// Gives the result line to show.</summary>
    internal static async Task<string> RunLocal(ChildService child, string pin, string type, JsonObject payload)
    {
        // The fresh command id is used both for applying and for the report, so the history entry
        // matches the local action.
        var cmd = new IncomingCommand { CommandId = LocalReport.NewCommandId(), Type = type, Payload = payload };
        var (state, detail) = await child.ApplyLocal(cmd);
        // The action is reported even when it failed to apply. A report that isn't saved only adds
        // a note; the local change stands.
        var saved = await child.ReportGateAction(new LocalReport(cmd.CommandId, type, payload, state, detail), pin);
        var text = state == "APPLIED" ? T("gate.done_applied", ("command", Viet.Command(type)!))
            : T("gate.done_failed", ("command", Viet.Command(type)!), ("detail", detail));
        return saved ? text : text + " " + T("gate.history_not_saved");
    }

    /// <summary>The parents' menu on the child's card, opened after the PIN: minutes, the limit, home, and removing this PC.</summary>
    internal static void Menu(IWin32Window owner, TrayContext ctx, ChildService child, string pin)
    {
        using var dlg = new BrandDialog(T("child.for_parents"));
        Func<Task>? after = null;
        // Read from the card state on every call, so labels and the toggle's type follow the
        // current state.
        bool LimitOn() => child.LocalCardState().AskExtraAllowed;
        Button toggle = null!;
        void Relabel() => toggle.Text = T(LimitOn() ? "menu.stop_limit" : "menu.limit");
        Button Action(string text, Func<string> type, JsonObject payload)
        {
            var b = Brand.Button(text, filled: false);
            b.Width = 130;
            b.Click += async (_, _) =>
            {
                dlg.Body.Enabled = false;
                var line = await RunLocal(child, pin, type(), payload);
                if (dlg.IsDisposed) return;
                dlg.Body.Enabled = true;
                dlg.Say(line, UiBannerKind.Info);
                // Any action may flip the limit, so the toggle's label is rebuilt after each one.
                Relabel();
            };
            return b;
        }
        Button Leave(string text, Func<Task> then)
        {
            var b = Brand.Button(text, outlined: true);
            b.Width = 200;
            // The chosen action is stored and runs only after the dialog has closed.
            b.Click += (_, _) => { after = then; dlg.DialogResult = DialogResult.OK; };
            return b;
        }
        void Line(params Control[] parts) => dlg.Body.Controls.Add(MainForm.Row(parts));
        int[] minutes = [15, 30, 60];
        Line(minutes.Select(n => (Control)Action(T("menu.plus", ("n", n)), () => CommandTypes.GrantExtraTime, new JsonObject { ["grantedMinutes"] = n })).ToArray());
        Line(minutes.Select(n => (Control)Action(T("menu.minus", ("n", n)), () => CommandTypes.ReduceExtraTime, new JsonObject { ["minutes"] = n })).ToArray());
        // The type is a Func read at click time, so the same button unlocks or restores depending
        // on the state then.
        toggle = Action("", () => LimitOn() ? CommandTypes.UnlockAll : CommandTypes.RestoreRestrictions, new JsonObject());
        toggle.Width = 270;
        Relabel();
        Line(toggle);
        Line(Leave(T("menu.go_home"), ctx.GoHome), Leave(T("device.remove_this"), ctx.ReleaseThisDevice));
        dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.DialogResult = DialogResult.Cancel);
        dlg.ShowDialog(owner);
        // Runs once the dialog is gone, and is not awaited; nothing runs on Cancel.
        _ = after?.Invoke();
    }
}
