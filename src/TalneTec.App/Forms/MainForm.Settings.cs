/*
 * Builds the parent's Settings menu and the modal dialogs it opens: renaming the family, deleting
 * the account, pairing or lending a device, listing and revoking sessions, and the parent-PIN
 * flow. Each menu key maps to an action on the context's parent session. Dialog callbacks answer
 * null for success, which closes the dialog, or a message shown on the dialog's line while it
 * stays open. Language changes and the PIN dialog end in RefreshView so the main card shows the
 * result.
 */
using TalneTec.Core;

namespace TalneTec.App;

public sealed partial class MainForm
{
    // ---- 4.6 Settings and the parent-PIN dialog ----

    private ContextMenuStrip? _settingsMenu;

    /// <summary>The Settings menu under its button, one item per SettingsMenu entry.</summary>
    private void ShowSettingsMenu(Control anchor)
    {
        var p = _ctx.Parent!;
        // The strip is built once and reused, but its items are cleared and rebuilt on every
        // opening, so labels, icons and check marks reflect the current state and language.
        _settingsMenu ??= new ContextMenuStrip { Font = Brand.Body, ShowCheckMargin = true };
        _settingsMenu.Items.Clear();
        foreach (var key in SettingsMenu.Items)
        {
            var item = new ToolStripMenuItem(T(key), Brand.Icon(SettingsMenu.Icon(key), Brand.Ink));
            // Keys with no entry here, such as the language entry, get null and so no click
            // handler.
            Action? click = key switch
            {
                "settings.add_device" => ShowAddDeviceDialog,
                "settings.pick_apps" => () => PickThisDeviceApps(),
                "settings.pin" => () => ShowUserPinDialog(false),
                "settings.sessions" => () => ShowSessionsDialog(),
                "settings.rename_family" => () => FieldDialog(T("settings.rename_family"), null, T("family.label"), p.FamilyName, T("family.save"),
                    async name => { await p.RenameFamily(name); return null; }),
                "settings.remember" => () => p.SetRememberLogin(!p.RememberLogin),
                "settings.logout" => () => { if (AskConfirm(T("logout.confirm"), T("settings.logout"))) p.Logout(); },
                "settings.delete_account" => () => FieldDialog(T("account.delete_title"), T("account.delete_warning"), T("account.delete_hint"), "", T("account.delete_button"),
                    async text => !DeleteConfirmed(text) ? T("account.delete_need_text")
                        : await p.DeleteAccount(text) ? null : T("account.delete_failed") + " " + p.Banner, warn: true),
                _ => null,
            };
            if (click != null) item.Click += (_, _) => click();
            // Only the remember-login entry is checked, and only while the setting is on; clicking
            // it flips the setting.
            item.Checked = key == "settings.remember" && p.RememberLogin;
            // The language entry gets one submenu option per LanguagePreference option, checked
            // when its code equals the saved language.
            if (key == "settings.language")
                foreach (var (code, _) in LanguagePreference.Options)
                {
                    var option = new ToolStripMenuItem(LanguagePreference.Label(code)) { Checked = _ctx.Config.Language == code };
                    option.Click += (_, _) => ChooseLanguage(code);
                    item.DropDownItems.Add(option);
                }
            _settingsMenu.Items.Add(item);
        }
        _settingsMenu.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>Saves the language and rebuilds the card that is up, so it speaks the new language at once.</summary>
    private void ChooseLanguage(string code)
    {
        // What Apply returns is stored and saved, not the raw code. Clearing _card makes
        // RefreshView rebuild the card, which it otherwise does only on a route change.
        _ctx.Config.Language = LanguagePreference.Apply(code);
        Store.Save(_ctx.Config);
        TrayContext.ApplyFormattingCulture();
        _card = null;
        RefreshView();
    }

    /// <summary>True only for the exact confirmation text the account deletion asks for.</summary>
    internal static bool DeleteConfirmed(string text) => text == "XOA TAI KHOAN";

    /// <summary>A label that wraps inside a dialog's column.</summary>
    private static Label DialogLabel(string text, Font? font = null, Color? color = null)
    {
        var label = Brand.Label(text, font, color);
        // Zero maximum height lets the autosized label wrap at 450 pixels and grow as tall as its
        // text.
        label.MaximumSize = new Size(450, 0);
        return label;
    }

    /// <summary>A question in the brand's dialog; true when the user chose <paramref name="ok"/>.</summary>
    private bool AskConfirm(string text, string ok)
    {
        using var dlg = new BrandDialog("TalneTec");
        dlg.Body.Controls.Add(DialogLabel(text));
        // OK sets DialogResult, ending ShowDialog with OK; Cancel and the close box give another
        // result, so the answer is false.
        dlg.AddButton(ok, true, (_, _) => dlg.DialogResult = DialogResult.OK);
        dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.Close());
        return dlg.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>A dialog with one text field; <paramref name="ok"/> answers the message to show, or null to close.</summary>
    private Task FieldDialog(string title, string? intro, string label, string value, string okText, Func<string, Task<string?>> ok, bool warn = false)
    {
        // Blocks on the modal dialog and returns an already completed task only after it closes.
        using var dlg = new BrandDialog(title);
        if (intro != null) dlg.Body.Controls.Add(DialogLabel(intro, color: warn ? Brand.CoralDark : Brand.Muted));
        var field = new UiField(label, value, width: 440);
        dlg.Body.Controls.Add(field);
        var button = dlg.AddButton(okText, true, null);
        button.Click += async (_, _) =>
        {
            // Disabled while ok runs, so Enter or repeated clicks can't start a second call.
            button.Enabled = false;
            var error = await ok(field.Input.Text);
            button.Enabled = true;
            if (error is null) dlg.Close();
            else dlg.Say(error);
        };
        dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.Close());
        dlg.AcceptButton = button;
        dlg.ShowDialog(this);
        return Task.CompletedTask;
    }

    /// <summary>Add a child's device by its pairing code, or lend this PC.</summary>
    private void ShowAddDeviceDialog()
    {
        var p = _ctx.Parent!;
        // Lending is only recorded here and started after ShowDialog returns, so the lend flow
        // begins once this dialog is gone.
        bool lend = false;
        using var dlg = new BrandDialog(T("add.title"));
        var code = new UiField(T("add.code_hint"), "", width: 440);
        var name = new UiField(T("add.name_hint"), "", width: 440);
        var pair = Brand.Button(T("add.title"));
        pair.Click += async (_, _) =>
        {
            pair.Enabled = false;
            if (await p.PairDevice(code.Input.Text, name.Input.Text)) dlg.Close();
            else dlg.Say(p.Banner);
            pair.Enabled = true;
        };
        var self = Brand.Button(T("add.this_device"), filled: false);
        self.Click += (_, _) => { lend = true; dlg.Close(); };
        var selfHead = DialogLabel(T("add.this_device"), Brand.Heading);
        selfHead.Margin = new Padding(4, 20, 4, 8);
        dlg.Body.Controls.AddRange([DialogLabel(T("add.child_device"), Brand.Heading), DialogLabel(T("add.child_device_hint"), color: Brand.Muted), code, name, pair,
            selfHead, DialogLabel(T("add.this_device_hint"), color: Brand.Muted), self]);
        dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.Close());
        dlg.AcceptButton = pair;
        dlg.ShowDialog(this);
        if (lend) _ = _ctx.BeginLendThisDevice(this);
    }

    /// <summary>The account's signed-in devices, each with a sign-out button, and signing out all the others.</summary>
    private async Task ShowSessionsDialog()
    {
        var p = _ctx.Parent!;
        using var dlg = new BrandDialog(T("settings.sessions"), 520);
        // Rebuilds the list: old rows are disposed from a copied list, since disposing removes
        // each from the collection, then sessions load; a null result leaves the body empty with
        // the load-failed message.
        async Task Fill()
        {
            foreach (Control c in dlg.Body.Controls.Cast<Control>().ToList()) c.Dispose();
            dlg.Say(null);
            if (await p.LoadSessions() is not { } list) { dlg.Say(T("sessions.load_failed")); return; }
            dlg.Body.Controls.Add(DialogLabel(T("sessions.hint", ("n", list.pairedDevices)), color: Brand.Muted));
            foreach (var s in list.sessions)
            {
                var text = Stack(DialogLabel(s.Title, UiTokens.Font(10.5f, FontStyle.Bold)), DialogLabel(s.Detail, color: Brand.Muted));
                text.MinimumSize = new Size(330, 0);
                // The current session gets no sign-out button; each other one revokes its own Id
                // after a confirmation naming it.
                dlg.Body.Controls.Add(s.IsCurrent ? text : Row(text, FamilyButton(T("settings.logout"), () => Revoke(s.Id, T("sessions.revoke_confirm", ("name", s.Title))), icon: "logout")));
            }
        }
        // A null id signs out all other sessions and picks the confirm label; success reloads the
        // list, a refusal shows the Banner.
        async Task Revoke(string? id, string question)
        {
            if (!AskConfirm(question, T(id is null ? "sessions.revoke_all" : "settings.logout"))) return;
            if (await p.Revoke(id)) await Fill();
            else dlg.Say(p.Banner);
        }
        dlg.AddButton(T("sessions.revoke_all"), true, async (_, _) => await Revoke(null, T("sessions.revoke_all_confirm")));
        dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.Close());
        await Fill();
        dlg.ShowDialog(this);
    }

    /// <summary>What is wrong with a PIN form, as a text key, or null: the current PIN when it is asked for, the format, the repeat.</summary>
    internal static string? PinProblem(string? current, string pin, string repeat) =>
        current is { Length: 0 } ? "pin.need_current"
        : !ParentPin.IsValidFormat(pin) ? "gate.pin_format"
        : pin != repeat ? "gate.pin_mismatch" : null;

    /// <summary>Create, enter, change or reset the parent PIN; true once it is confirmed or saved.</summary>
    public async Task<bool> ShowUserPinDialog(bool forSelf)
    {
        var p = _ctx.Parent;
        if (p is null) return false;
        SharedDeviceSetup.Step first;
        // An API or invalid-operation error here goes to the banner and ends with false before any
        // dialog; a Login step also ends with false.
        try { first = SharedDeviceSetup.Next(p.SignedIn, await p.GetPinStatusAsync()); }
        catch (Exception e) when (e is ApiException or InvalidOperationException) { p.Banner = e.Message; RefreshView(); return false; }
        if (first == SharedDeviceSetup.Step.Login) return false;
        bool done = false;
        using var dlg = new BrandDialog(T("settings.pin"));
        UiField Pin(string key, string? hint = null) => new(T(key), "", width: 440, password: true, hint: hint);
        void Step(string title, UiField[] fields, string action, Func<Task<string?>> run, string? link = null, string? linkTo = null)
        {
            // Steps swap inside one dialog: old fields and both buttons are disposed, focus goes
            // to the first new field, and the optional link calls Show with linkTo.
            foreach (Control c in dlg.Body.Controls.Cast<Control>().Concat(dlg.Buttons.Controls.Cast<Control>()).ToList()) c.Dispose();
            dlg.Say(null);
            dlg.Body.Controls.Add(DialogLabel(T(title), Brand.Heading));
            dlg.Body.Controls.AddRange(fields);
            dlg.ActiveControl = fields[0].Input;
            if (link != null) dlg.Body.Controls.Add(Link(T(link), () => Show(linkTo!)));
            var go = dlg.AddButton(T(action), true, null);
            go.Click += async (_, _) =>
            {
                go.Enabled = false;
                string? problem;
                // API and invalid-operation errors become the shown message and keep the dialog
                // open.
                try { problem = await run(); }
                catch (Exception e) when (e is ApiException or InvalidOperationException) { problem = e.Message; }
                go.Enabled = true;
                if (problem != null) { dlg.Say(problem); return; }
                done = true;
                if (!forSelf) p.Banner = T("pin.saved");
                dlg.Close();
            };
            dlg.AddButton(T("gate.cancel"), false, (_, _) => dlg.Close());
            dlg.AcceptButton = go;
        }
        // Checks the form, then runs the call; answers the refusal's text or null.
        async Task<string?> Checked(string? current, UiField pin, UiField repeat, Func<Task> call)
        {
            // A PinProblem key is translated and returned without running the call; otherwise the
            // call is awaited and null marks success.
            if (PinProblem(current, pin.Input.Text, repeat.Input.Text) is { } key) return T(key);
            await call();
            return null;
        }
        void Show(string step)
        {
            UiField pin = Pin("gate.new_pin", T("gate.pin_hint")), repeat = Pin("pin.confirm_hint"), current = Pin("pin.current");
            switch (step)
            {
                case "create":
                    // Null current skips the current-PIN check; an empty string goes to
                    // SaveUserPinAsync as the old PIN.
                    Step("pin.create_title", [pin, repeat], "pin.create", () => Checked(null, pin, repeat, () => p.SaveUserPinAsync("", pin.Input.Text)));
                    break;
                case "enter":
                    var entered = Pin("gate.pin", T("gate.pin_hint"));
                    // The one field is passed as both pin and repeat, so the mismatch check always
                    // passes and only the format rule applies.
                    Step("pin.enter_title", [entered], "pin.verify_button",
                        () => Checked(null, entered, entered, () => p.VerifyUserPinAsync(entered.Input.Text)), "pin.forgot_link", "forgot");
                    break;
                case "change":
                    repeat = Pin("pin.confirm_new");
                    // The current text is passed, so an empty current field gives need_current
                    // before format or mismatch are checked.
                    Step("pin.change_title", [current, pin, repeat], "pin.save",
                        () => Checked(current.Input.Text, pin, repeat, () => p.SaveUserPinAsync(current.Input.Text, pin.Input.Text)), "pin.forgot_link", "forgot");
                    break;
                default:
                    // Any other name, which the forgot links send as "forgot", resets by account
                    // password: an empty password is refused first. The back link returns to enter
                    // or change, matching forSelf.
                    var password = Pin("pin.account_password", T("pin.need_password"));
                    repeat = Pin("pin.confirm_new");
                    Step("pin.password_hint", [password, pin, repeat], "pin.save",
                        async () => password.Input.Text.Length == 0 ? T("pin.need_password_error")
                            : await Checked(null, pin, repeat, () => p.ResetUserPinAsync(password.Input.Text, pin.Input.Text)),
                        "pin.back_link", forSelf ? "enter" : "change");
                    break;
            }
        }
        // No PIN yet starts at create; otherwise the forSelf caller enters the PIN and the
        // settings caller changes it.
        Show(first == SharedDeviceSetup.Step.CreatePin ? "create" : forSelf ? "enter" : "change");
        dlg.ShowDialog(this);
        // Refreshed whatever the outcome, so banner text set by a step appears.
        RefreshView();
        return done;
    }
}
