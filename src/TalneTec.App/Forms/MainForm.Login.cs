/*
 * Provides the parent sign-in card and its helpers. The static checks LoginProblem and
 * RegisterProblem return a text key, or null, before any network call; RegisterProblem tests its
 * fields in form order, so the first failing field wins. For example, "a@b" fails the email
 * pattern because the part after @ needs a dot. LoginCard keeps three panels in one card, sign-in,
 * registration and the "check your email" step, and Go shows exactly one of them. Busy wraps each
 * call with its button disabled, and AskPassword is the modal re-authentication prompt.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TalneTec.Core;

[assembly: InternalsVisibleTo("TalneTec.Tests")]

namespace TalneTec.App;

public sealed partial class MainForm
{
    // ---- 4.2 Sign-in and registration ----

    /// <summary>Seconds the "resend confirmation email" link waits after each email.</summary>
    private const int ResendWaitSeconds = 60;

    /// <summary>The sign-in card's own check before any call: the text key of the problem, or null.</summary>
    internal static string? LoginProblem(string email, string password) =>
        email.Trim().Length == 0 ? "login.need_email" : password.Length == 0 ? "login.need_password" : null;

    /// <summary>The registration card's own checks before any call, in the order of its fields: a text key, or null.</summary>
    internal static string? RegisterProblem(string family, string name, string email, string password, string confirm) =>
        family.Trim().Length == 0 ? "register.need_family"
        : name.Trim().Length == 0 ? "register.need_name"
        : !Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? "register.bad_email"
        : password.Length < 8 ? "register.short_password"
        : password != confirm ? "register.mismatch"
        : null;

    /// <summary>The sign-in card; the registration form and its "check your email" step are further states of it.</summary>
    private Card LoginCard()
    {
        var parent = _ctx.Parent!;
        var (card, body) = NewCard();
        var states = new List<FlowLayoutPanel>();
        // The sign-in panel's registration link captures this variable before the registration
        // panel is built further down.
        FlowLayoutPanel register = null!;
        FlowLayoutPanel State(params Control[] parts)
        {
            var state = Stack(parts);
            // Only the first panel created, the sign-in one, starts visible.
            state.Visible = states.Count == 0;
            states.Add(state);
            body.Controls.Add(state);
            return state;
        }
        // Messages go through the parent's banner, followed by a view refresh.
        void Say(string? text) { parent.Banner = text; RefreshView(); }
        // Switching panels also clears any banner message.
        void Go(FlowLayoutPanel state) { foreach (var s in states) s.Visible = s == state; Say(null); }
        // An offline answer reads as the card's own "check your connection" line.
        string? Offline(string? message, string key) => message == T("api.offline") ? T(key) : message;

        // Sign-in
        var email = new UiField(T("field.email"), _ctx.Config.ParentRememberedEmail, hint: T("field.email_hint"));
        var password = new UiField(T("gate.password"), "", password: true, hint: T("login.password_hint"));
        var remember = new CheckBox { Text = T("settings.remember"), Checked = parent.RememberLogin, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(2, 4, 2, 4) };
        // The remember choice is passed to the parent service as soon as it changes.
        remember.CheckedChanged += (_, _) => parent.SetRememberLogin(remember.Checked);
        var signIn = Brand.Button(T("login.button"));
        signIn.Click += async (_, _) =>
        {
            if (LoginProblem(email.Input.Text, password.Input.Text) is { } problem) { Say(T(problem)); return; }
            var ok = await Busy(signIn, "login.signing_in", () => parent.LoginWithEmail(email.Input.Text, password.Input.Text));
            // The email is remembered only after a successful sign-in with remember on, and it is
            // saved trimmed.
            if (ok && parent.RememberLogin)
            {
                _ctx.Config.ParentRememberedEmail = email.Input.Text.Trim();
                Store.Save(_ctx.Config);
            }
            if (!ok) Say(Offline(parent.Banner, "login.failed"));
        };
        Button WithProvider(OAuth.Provider provider)
        {
            var button = Brand.Button(provider.ToString(), outlined: true);
            button.Click += async (_, _) =>
            {
                // Each provider sign-in uses a new ApiClient, and the result is handed to the
                // parent service.
                try { parent.AdoptLogin(await OAuth.Run(provider, new ApiClient(), parent.ThisDeviceId)); }
                catch (Exception e) { Say(e.Message); }   // the server's refusal, or no browser to open
            };
            return button;
        }
        // A Kind other than None changes the subtitle and the back link.
        var overChild = _ctx.Kind != ScreenRouter.Kind.None;
        var login = State(
            Brand.Label(T("login.title"), Brand.Title),
            Brand.Label(T(overChild ? "login.needed_for_settings" : "login.subtitle"), color: Brand.Muted),
            email, password, remember, signIn,
            Link(T("login.forgot"), async () =>
            {
                // The reset request needs an email in the sign-in field.
                if (email.Input.Text.Trim().Length == 0) { Say(T("login.forgot_need_email")); return; }
                await parent.ForgotPassword(email.Input.Text);
            }),
            Row(WithProvider(OAuth.Provider.Google), WithProvider(OAuth.Provider.Apple)),
            Link(T("login.register_link"), () => Go(register)),
            Link(T(overChild ? "login.back_to_child" : "login.back"), _ctx.CancelParentArea));

        // Registration
        var family = new UiField(T("register.family"), "", hint: T("register.family_hint"));
        var name = new UiField(T("register.name"), "", hint: T("register.name_hint"));
        var newEmail = new UiField(T("register.email"), "", hint: T("field.email_hint"));
        var newPassword = new UiField(T("gate.password"), "", password: true, hint: T("register.password_hint"));
        var confirm = new UiField(T("register.confirm"), "", password: true, hint: T("register.confirm_hint"));
        var create = Brand.Button(T("register.button"));
        register = State(
            Brand.Label(T("register.title"), Brand.Title),
            Brand.Label(T("register.hint"), color: Brand.Muted),
            family, name, newEmail, newPassword, confirm, create,
            Link(T("login.back"), () => Go(login)));

        // Registered, the email waits for confirmation
        var created = Tone(new Label(), "", UiBannerKind.Success);
        var wait = 0;
        var resend = Link(T("register.resend"), async () =>
        {
            // The wait restarts before the request, so the link counts down again from 60.
            wait = ResendWaitSeconds;
            // Whatever the resend call returns is shown as the banner.
            Say(await parent.ResendVerificationEmail(newEmail.Input.Text));
        });
        var check = State(Brand.Label(T("register.title"), Brand.Title), created, resend, Link(T("login.back"), () => Go(login)));
        create.Click += async (_, _) =>
        {
            if (RegisterProblem(family.Input.Text, name.Input.Text, newEmail.Input.Text, newPassword.Input.Text, confirm.Input.Text) is { } problem)
            {
                Say(T(problem));
                return;
            }
            var (ok, requiresVerification, error) = await Busy(create, "register.creating", () => parent.RegisterWithEmail(
                family.Input.Text, name.Input.Text, newEmail.Input.Text, newPassword.Input.Text));
            // A required verification moves to the check-email panel even if ok is false.
            // Otherwise only a failure is reported here.
            if (requiresVerification)
            {
                Tone(created, T("register.created", ("email", newEmail.Input.Text.Trim())), UiBannerKind.Success);
                wait = ResendWaitSeconds;
                Go(check);
            }
            else if (!ok) Say(Offline(error, "register.failed"));
        };
        // With wait set to 60, each tick lowers it by one and shows the countdown. After 60 ticks
        // it reaches 0 and the link is enabled with its plain text.
        return new Card(card, Tick: () =>
        {
            if (wait > 0) wait--;
            resend.Text = wait > 0 ? T("register.resend_wait", ("s", wait)) : T("register.resend");
            resend.Enabled = wait == 0;
        });
    }

    /// <summary>Runs a call with its button disabled and showing the busy text.</summary>
    private static async Task<TResult> Busy<TResult>(Button button, string busyKey, Func<Task<TResult>> call)
    {
        var text = button.Text;
        button.Enabled = false;
        button.Text = T(busyKey);
        // The finally restores the button even when the call throws.
        try { return await call(); }
        finally { button.Enabled = true; button.Text = text; }
    }

    /// <summary>The re-authentication prompt ParentService.PasswordPrompt calls; null when cancelled.</summary>
    public string? AskPassword()
    {
        using var dialog = new BrandDialog(T("reauth.title"));
        dialog.Body.Controls.Add(Brand.Label(T("reauth.body")));
        var field = new UiField(T("gate.password"), "", password: true);
        dialog.Body.Controls.Add(field);
        // An empty password keeps the dialog open with a message; only a non-empty one sets OK.
        dialog.AcceptButton = dialog.AddButton(T("reauth.ok"), true, (_, _) =>
        {
            if (field.Input.Text.Length == 0) dialog.Say(T("login.need_password"));
            else dialog.DialogResult = DialogResult.OK;
        });
        dialog.CancelButton = dialog.AddButton(T("gate.cancel"), false, (_, _) => dialog.DialogResult = DialogResult.Cancel);
        // The entered text is returned only when the dialog ends with OK.
        return dialog.ShowDialog(this) == DialogResult.OK ? field.Input.Text : null;
    }
}
