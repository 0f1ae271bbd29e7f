/*
 * Holds the app's palette and font sizes, factory methods for styled buttons and labels, and two
 * panels that paint their own backgrounds. Button builds a flat button and wires event handlers
 * around its starting colors: hover and press shades, disabled colors, a focus ring, a height that
 * grows for long text, and a rounded clip region. WithIcon adds an icon from Icon, which tints an
 * embedded PNG to one color and caches it per name, color and size. DepthPanel fills either plain
 * cream or a vertical gradient overlaid with four translucent radial glows, depending on
 * ChildMode. CardPanel draws a white rounded card with a Line-colored border.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace TalneTec.App;

/// <summary>
/// "Mới vào nghề" brand: cream + warm coral on ink, rounded buttons.
/// Palette, type sizes and the button/label factories.
/// </summary>
public static class Brand
{
    public static readonly Color Cream = ColorTranslator.FromHtml("#F7F7F4");
    /// <summary>
    /// The same color as the middle stop of DepthPanel's child-mode gradient.
    /// </summary>
    public static readonly Color ChildBackground = ColorTranslator.FromHtml("#FDEEE2");
    public static readonly Color Paper = Color.White;
    public static readonly Color Ink = ColorTranslator.FromHtml("#20252B");
    public static readonly Color Muted = ColorTranslator.FromHtml("#59636E");
    public static readonly Color Coral = ColorTranslator.FromHtml("#D9735B");
    public static readonly Color CoralDark = ColorTranslator.FromHtml("#B9573A");
    public static readonly Color CoralTint = ColorTranslator.FromHtml("#FCEFE8");
    public static readonly Color Green = ColorTranslator.FromHtml("#568368");
    public static readonly Color Mint = ColorTranslator.FromHtml("#EBF3ED");
    public static readonly Color Line = ColorTranslator.FromHtml("#E5E3DA");

    public static Font Title => UiTokens.Font(21, FontStyle.Bold);
    public static Font Heading => UiTokens.Font(13.5f, FontStyle.Bold);
    public static Font Body => UiTokens.Font(10.5f, FontStyle.Regular);
    public static Font Big => UiTokens.Font(36, FontStyle.Bold);

    public static Button Button(string text, bool filled = true, Color? accent = null, bool outlined = false, bool dark = false)
    {
        // An explicit accent wins; otherwise dark picks Ink and the default is Coral.
        var tint = accent ?? (dark ? Ink : Coral);
        Color rest, restFore, fore;
        // Soft background and text color for unfilled buttons.
        rest = tint == Coral ? CoralTint : tint == Green ? Mint : Cream;
        // Unfilled text: Coral maps to CoralDark; any other tint is used as is.
        fore = tint == Coral ? CoralDark : tint;
        var b = new Button
        {
            AutoSize = false,
            Height = 48,
            Width = 180,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Font = UiTokens.Font(10.5f, FontStyle.Bold),
            BackColor = outlined ? Color.White : (filled ? tint : rest),
            ForeColor = outlined ? Ink : (filled ? Color.White : fore),
            Cursor = Cursors.Hand,
            Margin = new Padding(4),
        };
        b.FlatAppearance.BorderSize = outlined ? 1 : 0;
        b.FlatAppearance.BorderColor = Ink;
        // rest and restFore now hold the colors actually applied, so the hover shades and the
        // EnabledChanged restore both use them.
        rest = b.BackColor;
        restFore = b.ForeColor;
        // Depth feedback on hover/press.
        b.FlatAppearance.MouseOverBackColor = UiTokens.Shade(rest, filled && !outlined ? -0.08f : -0.04f);
        b.FlatAppearance.MouseDownBackColor = UiTokens.Shade(rest, filled && !outlined ? -0.16f : -0.08f);
        // Disabled buttons switch to the muted palette and lose the hand cursor.
        b.EnabledChanged += (_, _) =>
        {
            // Re-enabling restores the captured colors, which overwrites any BackColor or
            // ForeColor set on the button afterwards.
            b.BackColor = b.Enabled ? rest : UiTokens.DisabledBack;
            b.ForeColor = b.Enabled ? restFore : UiTokens.DisabledFore;
            b.Cursor = b.Enabled ? Cursors.Hand : Cursors.Default;
        };
        // Keyboard focus ring (FlatAppearance.BorderSize doubles as focus feedback for flat buttons).
        b.GotFocus += (_, _) =>
        {
            b.FlatAppearance.BorderSize = 2;
            b.FlatAppearance.BorderColor = UiTokens.FocusRing;
        };
        b.LostFocus += (_, _) =>
        {
            // Restores the starting border: 1 px Ink for outlined buttons, none otherwise.
            b.FlatAppearance.BorderSize = outlined ? 1 : 0;
            b.FlatAppearance.BorderColor = Ink;
        };
        // Wider action labels wrap to 2 lines instead of clipping.
        void FitHeight()
        {
            // Room for text is the width minus 24 px of padding, minus the image width plus a 6 px
            // gap. For example, 180 wide with no image leaves 156.
            int avail = b.Width - 24 - (b.Image is { } im ? im.Width + 6 : 0);
            // Text wider than the room switches the height to 64 for two lines; a 156 px room with
            // 170 px text gives 64, with 120 px text 48. Rooms of 40 px or less always stay at 48.
            int height = TextRenderer.MeasureText(b.Text, b.Font).Width > avail && avail > 40 ? 64 : 48;
            // Setting Height raises SizeChanged, which calls FitHeight again; assigning only on a
            // change stops that loop, and AutoSize buttons are left alone.
            if (b.Height != height && !b.AutoSize) b.Height = height;
        }
        b.TextChanged += (_, _) => FitHeight();
        b.SizeChanged += (_, _) => FitHeight();
        // The region clips the button to a rectangle with 8 px-diameter corner arcs. It has a
        // fixed size, so it is rebuilt on every size change.
        void RoundCorners()
        {
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            int w = b.Width, h = b.Height;
            path.AddArc(0, 0, 8, 8, 180, 90);
            path.AddArc(w - 8, 0, 8, 8, 270, 90);
            path.AddArc(w - 8, h - 8, 8, 8, 0, 90);
            path.AddArc(0, h - 8, 8, 8, 90, 90);
            path.CloseFigure();
            b.Region = new Region(path);
        }
        b.SizeChanged += (_, _) => RoundCorners();
        // Runs once now because no SizeChanged has happened yet; FitHeight is not run here, so the
        // initial text is first measured on the next text or size change.
        RoundCorners();
        return b;
    }

    /// <summary>
    /// Entries are shared by every caller with the same key, so a caller that disposes a returned
    /// bitmap breaks the others.
    /// </summary>
    static readonly Dictionary<string, Bitmap> IconCache = new(); // painted per (name,color,size)

    public static Bitmap Icon(string name, Color color, int size = 18)
    {
        // The key uses the ARGB value, so equal colors share an entry whatever Color value they
        // come from.
        var key = $"{name}|{color.ToArgb()}|{size}";
        if (IconCache.TryGetValue(key, out var hit)) return hit;
        // A missing "icons.<name>.png" resource returns null and is not cached, so it is looked up
        // again on each call.
        using var s = typeof(Brand).Assembly
            .GetManifestResourceStream("icons." + name + ".png");
        if (s is null) return null;
        using var src = new Bitmap(s);
        // The result is always a size×size square, whatever the source's aspect ratio.
        var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            using var ia = new ImageAttributes();
            // The R, G and B rows are zero, the alpha row keeps the source alpha, and the last row
            // adds the target RGB. Every pixel becomes the target color at its own alpha, e.g. a
            // half-transparent grey pixel becomes Coral at half opacity; color's own alpha is
            // ignored.
            var cm = new ColorMatrix(new[]
            {
                new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 1, 0 },
                new[] { color.R / 255f, color.G / 255f, color.B / 255f, 0f, 1f },
            });
            ia.SetColorMatrix(cm);
            g.DrawImage(src, new Rectangle(0, 0, size, size), 0, 0, src.Width, src.Height,
                GraphicsUnit.Pixel, ia);
        }
        IconCache[key] = bmp;
        return bmp;
    }

    /// <summary>Puts an icon, tinted to the button's text color, before the button's text.</summary>
    public static Button WithIcon(this Button b, string name)
    {
        // The tint is taken from ForeColor now; later color changes, such as disabling the button,
        // do not re-tint the icon.
        var icon = Icon(name, b.ForeColor);
        if (icon != null)
        {
            b.Image = icon;
            b.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            b.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
            b.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // Re-apply the text after adding the image, so the height is measured again.
            var text = b.Text;
            // Assigning the same text raises no TextChanged, so it is cleared first to make
            // FitHeight run.
            b.Text = "";
            b.Text = text;
        }
        return b;
    }

    public static Label Label(string text, Font font = null, Color? color = null)
    {
        // Auto-sized labels wrap at 640 px wide with no height limit; the defaults are Body and
        // Ink.
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = font ?? Body,
            ForeColor = color ?? Ink,
            MaximumSize = new Size(640, 0),
            Margin = new Padding(4, 4, 4, 8),
            BackColor = Color.Transparent,
        };
    }
}

/// <summary>A panel that paints its backdrop itself: quiet cream for parents, a warm gradient sky for the child.</summary>
public sealed class DepthPanel : Panel
{
    bool _child;

    /// <summary>Child mode paints the "sáng sớm" radial-gradient sky; parents keep the quiet cream.</summary>
    public bool ChildMode
    {
        get => _child;
        // Repaints only when the mode actually changes.
        set { if (_child != value) { _child = value; Invalidate(); } }
    }

    public DepthPanel()
    {
        // Painting happens only in WM_PAINT into an off-screen buffer, and ResizeRedraw repaints
        // everything on resize, since the gradient and glows depend on the panel's size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }

    // Scroll moves child content but not the background — repaint everything.
    protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(true); }
    /// <summary>
    /// Wheel scrolling moves content too, so the panel and its children are repainted as with
    /// OnScroll.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(true); }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        var rc = ClientRectangle;
        // A zero-sized area, e.g. when minimized, is skipped; LinearGradientBrush rejects an empty
        // rectangle.
        if (rc.Width <= 0 || rc.Height <= 0) return;

        if (!_child)
        {
            using var bg = new SolidBrush(Brand.Cream);
            g.FillRectangle(bg, rc);       // "Yên lặng" canvas stays a plain cream field
            return;
        }

        // "Sáng sớm": warm top easing to the cream base, then soft coloured glows layered on top.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // An angle of 90 runs the gradient top to bottom; the two White colors have no effect once
        // InterpolationColors is set.
        using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(rc, Color.White, Color.White, 90f))
        {
            bg.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
            {
                Colors = new[] {
                    ColorTranslator.FromHtml("#FFF9F3"),
                    ColorTranslator.FromHtml("#FDEEE2"),
                    ColorTranslator.FromHtml("#F9DFCC") },
                Positions = new[] { 0f, 0.55f, 1f },
            };
            g.FillRectangle(bg, rc);
        }
        // S is the longer side, so glow radii scale with it while centers are placed relative to
        // the middle. For 800×600, S is 800 and the first glow is centered at (64, 84) with radius
        // 280.
        float W = rc.Width, H = rc.Height, S = Math.Max(W, H);
        float cx = W / 2f, cy = H / 2f;
        // Glows paint in order, each over the previous ones.
        Blob(g, cx - 0.42f * W, cy - 0.36f * H, 0.35f * S, 0.35f * S, "#F7C9AE", 0.55f); // terracotta dawn
        Blob(g, cx + 0.45f * W, cy - 0.08f * H, 0.28f * S, 0.28f * S, "#FFE9D2", 0.85f); // butter moonlight
        Blob(g, cx + 0.10f * W, cy + 0.46f * H, 0.625f * S, 0.21f * S, "#F0B596", 0.38f); // deep base blush
        Blob(g, cx - 0.05f * W, cy + 0.05f * H, 0.475f * S, 0.15f * S, "#FFFFFF", 0.45f); // hero-soft center
    }

    // Radial falloff (transparent at the edge): center color at alpha*255 fading to 0.
    static void Blob(Graphics g, float x, float y, float rx, float ry, string hex, float alpha)
    {
        using var p = new System.Drawing.Drawing2D.GraphicsPath();
        // x and y are the center and rx and ry the radii, so the bounding box starts one radius up
        // and to the left.
        p.AddEllipse(x - rx, y - ry, rx * 2, ry * 2);
        using var b = new System.Drawing.Drawing2D.PathGradientBrush(p);
        var c = ColorTranslator.FromHtml(hex);
        // alpha 0.55 gives (int)140.25 = 140 at the center.
        b.CenterColor = Color.FromArgb((int)(alpha * 255), c);
        b.SurroundColors = new[] { Color.FromArgb(0, c) };
        // The inner 45% of the ellipse holds the full center color; the fade to transparent spans
        // the rest.
        b.FocusScales = new PointF(0.45f, 0.45f);      // full core, then the fade
        g.FillPath(b, p);
    }
}

/// <summary>Rounded white card with a hairline border on the cream canvas.</summary>
public sealed class CardPanel : Panel
{
    public CardPanel()
    {
        // SupportsTransparentBackColor with a Transparent BackColor lets the parent's painting
        // show through outside the rounded corners.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Padding = new Padding(22, 18, 22, 18);
        Margin = new Padding(0, 8, 0, 8);
        AutoSize = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // One pixel is taken off the width and height so the 1 px border on the right and bottom
        // edges stays inside the control.
        var rc = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Corners use 16 px-diameter arcs, twice those of Brand.Button.
        path.AddArc(rc.X, rc.Y, 16, 16, 180, 90);
        path.AddArc(rc.Right - 16, rc.Y, 16, 16, 270, 90);
        path.AddArc(rc.Right - 16, rc.Bottom - 16, 16, 16, 0, 90);
        path.AddArc(rc.X, rc.Bottom - 16, 16, 16, 90, 90);
        path.CloseFigure();
        using var fill = new SolidBrush(Color.White);
        using var pen = new Pen(Brand.Line, 1f);
        // The fill goes first so the border line is drawn on top of it.
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
    }
}
