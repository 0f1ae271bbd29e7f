/*
 * Hosts the app's one window: a scrolling DepthPanel holding a centred column with a notice banner
 * above the card for the current route. RefreshView asks the context for the route, builds a new
 * card when the route changed or the card was cleared, and otherwise only runs the card's Update;
 * Tick runs its per-second action. Static helpers build cards, rows, links and notice labels
 * shared with the other partial files and ParentGate.
 */
using System.Diagnostics;
using TalneTec.Core;
using Screen = TalneTec.Core.ScreenRouter.Screen;

namespace TalneTec.App;

/// <summary>
/// The window TrayContext shows and hides: one card at a time on a DepthPanel, chosen by
/// <see cref="TrayContext.Route"/>. Closing it only hides it to the tray.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>A built card: its controls, how to refresh it in place, and what moves each second.</summary>
    private sealed record Card(Control View, Action? Update = null, Action? Tick = null);

    private readonly TrayContext _ctx;
    private readonly DepthPanel _canvas;
    private readonly FlowLayoutPanel _column;
    /// <summary>
    /// One banner label lives as long as the window and is re-added above each new card instead of
    /// being disposed.
    /// </summary>
    private readonly Label _banner;
    /// <summary>
    /// _shown and _card together decide whether RefreshView rebuilds: a route change or a null card
    /// forces a new card.
    /// </summary>
    private Screen? _shown;
    private Card? _card;

    public MainForm(TrayContext ctx)
    {
        _ctx = ctx;
        Text = "TalneTec";
        ClientSize = new Size(760, 720);
        MinimumSize = new Size(560, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Brand.Cream;
        Font = Brand.Body;
        _canvas = new DepthPanel { Dock = DockStyle.Fill, AutoScroll = true };
        _column = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.Transparent, Padding = new Padding(0, 16, 0, 24) };
        _banner = Tone(new Label(), "", UiBannerKind.Info);
        _canvas.Controls.Add(_column);
        _canvas.Resize += (_, _) => Center();
        _column.SizeChanged += (_, _) => Center();
        Controls.Add(_canvas);
    }

    /// <summary>
    /// Example: a 760-pixel canvas and a 660-pixel column give a left of 50; a column wider than
    /// the canvas clamps to 0. AutoScrollPosition.X is zero or negative, so the column moves with
    /// the horizontal scroll.
    /// </summary>
    private void Center() => _column.Left = Math.Max(0, (_canvas.ClientSize.Width - _column.Width) / 2) + _canvas.AutoScrollPosition.X;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Unless the context allows closing, the close is cancelled, the window hides and the
        // context is told.
        if (!_ctx.CanClose)
        {
            e.Cancel = true;
            Hide();
            _ctx.WindowHidden();
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>Shows the card for the current route, or refreshes the one that is up in place.</summary>
    public void RefreshView()
    {
        if (IsDisposed) return;
        // Off the UI thread it re-posts itself with BeginInvoke and returns.
        if (InvokeRequired) { BeginInvoke(new Action(RefreshView)); return; }
        var route = _ctx.Route();
        // With the same route and a live card, controls are kept and only Update runs, so typed
        // text and scroll position survive.
        if (route != _shown || _card is null)
        {
            _shown = route;
            _card = route switch
            {
                Screen.Login => LoginCard(),
                Screen.Pairing => PairingCard(),
                Screen.Child => ChildCard(),
                Screen.ParentHome => FamilyCard(),
                _ => WelcomeCard(),
            };
            _canvas.ChildMode = route == Screen.Child;
            _column.SuspendLayout();
            // Old card controls are disposed but the shared banner is spared and re-added first,
            // so it stays above the new card.
            foreach (Control c in _column.Controls.Cast<Control>().ToList()) if (c != _banner) c.Dispose();
            _column.Controls.Clear();
            _column.Controls.Add(_banner);
            _column.Controls.Add(_card.View);
            _column.ResumeLayout();
            _canvas.AutoScrollPosition = Point.Empty;
        }
        _card.Update?.Invoke();
        // Only the login and family screens show the parent session's Banner; other routes get
        // empty text, which hides the label.
        var banner = route is Screen.Login or Screen.ParentHome ? _ctx.Parent?.Banner : null;
        Tone(_banner, banner ?? "", UiBannerKind.Info);
        Center();
    }

    /// <summary>Each second while the window is visible: moves the countdowns.</summary>
    public void Tick() => _card?.Tick?.Invoke();

    // ---- building blocks shared by the cards ----

    private static string T(string key, params (string, object)[] args) => DesktopText.T(key, args);

    /// <summary>A white card with a column inside it for the card's rows.</summary>
    private static (CardPanel Card, FlowLayoutPanel Body) NewCard(int width = 620)
    {
        var card = new CardPanel();
        // Equal minimum and maximum width pin the body to exactly width pixels while its height
        // follows its rows.
        var body = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.White,
            Location = new Point(card.Padding.Left, card.Padding.Top), MinimumSize = new Size(width, 0), MaximumSize = new Size(width, 0),
        };
        card.AutoSizeMode = body.AutoSizeMode = AutoSizeMode.GrowAndShrink; // rows come and go: shrink back too
        card.Controls.Add(body);
        return (card, body);
    }

    /// <summary>Cards stacked in one column, as one view.</summary>
    private static FlowLayoutPanel Stack(params Control[] parts)
    {
        var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.Transparent };
        stack.Controls.AddRange(parts);
        return stack;
    }

    /// <summary>Buttons side by side.</summary>
    internal static FlowLayoutPanel Row(params Control[] parts)
    {
        // Wrapping is on, so buttons that don't fit continue on the next line.
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 4) };
        row.Controls.AddRange(parts);
        return row;
    }

    internal static LinkLabel Link(string text, Action click)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, LinkColor = Brand.CoralDark, Margin = new Padding(4, 6, 4, 6), BackColor = Color.Transparent };
        link.LinkClicked += (_, _) => click();
        return link;
    }

    /// <summary>Sets a notice line's text and tone; hidden when empty.</summary>
    private static Label Tone(Label label, string text, UiBannerKind kind)
    {
        label.Text = text;
        label.AutoSize = true;
        label.MaximumSize = new Size(620, 0);
        label.Padding = new Padding(10, 6, 10, 6);
        label.Margin = new Padding(0, 4, 0, 4);
        label.BackColor = kind == UiBannerKind.Error ? Brand.CoralTint : kind == UiBannerKind.Success ? Brand.Mint : Color.White;
        label.ForeColor = kind == UiBannerKind.Error ? Brand.CoralDark : kind == UiBannerKind.Success ? Brand.Green : Brand.Ink;
        // Error and Success have their own colour pairs; any other kind gets white and ink.
        label.Visible = text.Length > 0;
        return label;
    }

    private static void Open(string url)
    {
        // A failure to open the link is logged by exception type name only and goes no further.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Diag.Log("OPEN_URL_ERROR", ex.GetType().Name); }
    }

    // ---- 4.1 Welcome ----

    private Card WelcomeCard()
    {
        var (card, body) = NewCard();
        body.Controls.Add(Brand.Label(T("welcome.title"), Brand.Title));
        body.Controls.Add(Brand.Label(T("welcome.subtitle"), color: Brand.Muted));
        var child = Brand.Button(T("welcome.child"), filled: false);
        child.Width = 300;
        child.Click += (_, _) => _ctx.WelcomeChildCard();
        var parent = Brand.Button(T("welcome.parent"));
        parent.Width = 300;
        parent.Click += async (_, _) => await _ctx.RequestParentArea();
        body.Controls.Add(Row(parent, child));
        body.Controls.Add(Brand.Label("• " + T("welcome.parent_hint"), color: Brand.Muted));
        body.Controls.Add(Brand.Label("• " + T("welcome.child_hint"), color: Brand.Muted));
        body.Controls.Add(Brand.Label(T("welcome.privacy"), UiTokens.Font(9, FontStyle.Italic), Brand.Muted));
        var guide = Brand.Button(T("guide.button"), outlined: true);
        guide.Click += (_, _) => Open(GuideLink.Url());
        body.Controls.Add(guide);
        // No Update or Tick, so RefreshView's in-place refresh does nothing for this card.
        return new Card(card);
    }
}
