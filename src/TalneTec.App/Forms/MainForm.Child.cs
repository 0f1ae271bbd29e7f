/*
 * Builds the two child-side cards of the main form, plus the parent-menu entry point. Each card
 * returns an Update that redraws it from `_ctx.Child` and a lighter Tick that refreshes only the
 * time-dependent text; Update calls Tick itself. The pairing card shows the code and its time to
 * live. The child card shows the status, notes, the extra-time request box and a "for parents"
 * button that opens the parent menu only after the PIN check succeeds.
 */
using TalneTec.Core;

namespace TalneTec.App;

public sealed partial class MainForm
{
    // ---- 4.3 Pairing ----

    private Card PairingCard()
    {
        var (card, body) = NewCard();
        body.Controls.Add(Brand.Label(T("pair.title"), Brand.Title));
        body.Controls.Add(Brand.Label(T("pair.subtitle"), color: Brand.Muted));
        body.Controls.Add(Brand.Label(T("pair.code_label"), Brand.Heading));
        var code = Brand.Label("", Brand.Big, Brand.CoralDark);
        var ttl = Brand.Label("", color: Brand.Muted);
        var note = Tone(new Label(), "", UiBannerKind.Error);
        var renew = Brand.Button(T("pair.renew"), filled: false);
        // Nothing happens when no child service exists.
        renew.Click += async (_, _) => { if (_ctx.Child is { } c) await c.RenewPairingByUser(); };
        // The "not a child" link calls ChooseMode with an empty mode.
        body.Controls.AddRange(new Control[] { code, ttl, note, renew, Link(T("pair.not_child"), () => _ctx.ChooseMode("")) });
        // A missing child reads as zero seconds left.
        void Tick() => ttl.Text = T("pair.ttl", ("time", Viet.Duration(_ctx.Child?.PairingSecondsLeft ?? 0)));
        void Update()
        {
            code.Text = _ctx.Child?.PairingCode ?? "";
            // The code and its time to live are hidden together while there is no code to show.
            code.Visible = ttl.Visible = code.Text.Length > 0;
            Tone(note, _ctx.Child?.Note ?? "", UiBannerKind.Error);
            Tick();
        }
        return new Card(card, Update, Tick);
    }

    // ---- 4.4 Child ----

    private Card ChildCard()
    {
        var (card, body) = NewCard();
        var title = Brand.Label("", Brand.Title);
        var headline = Brand.Label("", Brand.Heading);
        var countdown = Brand.Label("", color: Brand.CoralDark);
        var top = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.Transparent };
        top.Controls.AddRange(new Control[] { title, headline, countdown });
        body.Controls.Add(Row(Mascot.Picture(110), top));
        var link = Brand.Label("");
        var solo = Brand.Label(T("child.solo_sub"), color: Brand.Muted);
        var paused = Tone(new Label(), T("lend.paused_note"), UiBannerKind.Info);
        var apps = Brand.Label("", color: Brand.Muted);
        var closed = Brand.Label("", color: Brand.Muted);
        var action = Tone(new Label(), "", UiBannerKind.Success);
        var note = Tone(new Label(), "", UiBannerKind.Info);
        body.Controls.AddRange(new Control[] { link, solo, paused, apps, closed, action, note });

        var (askCard, ask) = NewCard();
        var askTitle = Brand.Label(T("child.ask_title"), Brand.Heading);
        var askButton = Brand.Button("");
        askButton.Width = 260;
        // The request always asks for the child service's ExtraRequestMinutes, the same number the
        // button text shows.
        askButton.Click += async (_, _) => { if (_ctx.Child is { } c) await c.AskExtraTime(c.ExtraRequestMinutes); };
        var askState = Brand.Label("", color: Brand.Muted);
        ask.Controls.AddRange(new Control[] { askTitle, askButton, askState });

        var parents = Brand.Button(T("child.for_parents"), outlined: true);
        parents.Click += (_, _) => OpenParentMenu();

        void Tick()
        {
            var c = _ctx.Child;
            headline.Text = c?.Headline ?? "";
            var cd = c?.Countdown;
            // Countdown is an optional (seconds, suffix) pair; with none, the label is emptied and
            // hidden.
            countdown.Text = cd is { } v ? $"{Viet.Duration(v.seconds)} {v.suffix}" : "";
            countdown.Visible = cd is not null;
        }
        void Update()
        {
            var c = _ctx.Child;
            // With no child service, Update leaves every text as it was.
            if (c is null) return;
            title.Text = c.ChildName.Length > 0 ? T("child.title_named", ("name", c.ChildName)) : T("child.title");
            Tick();
            link.Text = T(c.Connected ? "child.connected" : "child.offline");
            link.ForeColor = c.Connected ? Brand.Green : Brand.Muted;
            // The connection line and the solo line are mutually exclusive, keyed on IsSolo.
            link.Visible = !c.IsSolo;
            solo.Visible = c.IsSolo;
            paused.Visible = c.EnforcementPaused;
            // A null ManagedApps means no chosen list, so the default-apps text is shown instead
            // of a count.
            apps.Text = c.State.ManagedApps is { } managed ? T("child.chosen_apps", ("n", managed.Count)) : T("child.default_apps");
            closed.Text = c.LastClosedApp is { } app ? T("child.just_closed", ("app", app)) : "";
            closed.Visible = closed.Text.Length > 0;
            Tone(action, c.LastParentAction ?? "", UiBannerKind.Success);
            Tone(note, c.Note ?? "", UiBannerKind.Info);
            var show = c.AskShow;
            // Hidden hides the whole ask card, and only Button shows the button. Pending and
            // UsedToday each put a line under it; any other value leaves that line empty and
            // hidden.
            askCard.Visible = show != ExtraAskRule.Show.Hidden;
            askButton.Visible = show == ExtraAskRule.Show.Button;
            askButton.Text = T("child.ask_button", ("n", c.ExtraRequestMinutes));
            askState.Text = show == ExtraAskRule.Show.Pending ? T("child.ask_pending") : show == ExtraAskRule.Show.UsedToday ? T("child.ask_used_today") : "";
            askState.Visible = askState.Text.Length > 0;
        }
        // The ask card and the parents button sit outside the main card, stacked below it.
        return new Card(Stack(card, askCard, parents), Update, Tick);
    }

    /// <summary>"For parents": the PIN first, then the parents' menu for this PC.</summary>
    private void OpenParentMenu()
    {
        // Without a child service, or when the PIN check yields no PIN, the menu does not open.
        if (_ctx.Child is not { } child || ParentGate.VerifyPin(this, _ctx, child) is not { } pin) return;
        ParentGate.Menu(this, _ctx, child, pin);
    }
}
