/*
 * Shared fonts and colours, plus two composite WinForms controls built with Brand's styling.
 * UiTokens caches one Font per size and style, so every caller with the same pair gets the same
 * object. Shade mixes a colour toward black or white. UiField stacks a label row, a text box and
 * an optional hint from top to bottom. BrandDialog lays out its Body, Message and Buttons in one
 * auto-sized column: callers fill Body, add buttons with AddButton and report results with Say.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TalneTec.Core;

namespace TalneTec.App;

/// <summary>Shared type and colour tokens for the controls Brand builds.</summary>
public static class UiTokens
{
    /// <summary>
    /// Keyed by the exact float size, so 9 and 9.5 get separate fonts. The cached fonts are shared
    /// by every control that asked for them, so disposing one would break the others.
    /// </summary>
    static readonly Dictionary<(float, FontStyle), Font> Fonts = new();

    public static readonly Color DisabledBack = ColorTranslator.FromHtml("#E9E8E3");
    public static readonly Color DisabledFore = ColorTranslator.FromHtml("#9AA1A9");
    public static readonly Color FocusRing = ColorTranslator.FromHtml("#2F6FEB");

    public static Font Font(float size, FontStyle style)
    {
        // The first request for a size and style creates the Segoe UI font in points and stores
        // it. Later requests get that same instance back.
        if (!Fonts.TryGetValue((size, style), out var f))
            Fonts[(size, style)] = f = new Font("Segoe UI", size, style, GraphicsUnit.Point);
        return f;
    }

    /// <summary>Darker (negative amount) or lighter (positive) by that share of the way to black or white.</summary>
    public static Color Shade(Color c, float amount)
    {
        // Alpha is kept. Example: amount -0.2 turns a channel of 200 into 200 × 0.8 = 160; amount
        // 0.5 turns 100 into 100 + 155 × 0.5 = 177.5, which rounds to 178. Amounts outside -1..1
        // give channel values outside 0–255, and Color.FromArgb throws on those.
        int Mix(int v) => (int)Math.Round(amount < 0 ? v * (1 + amount) : v + (255 - v) * amount);
        return Color.FromArgb(c.A, Mix(c.R), Mix(c.G), Mix(c.B));
    }
}

/// <summary>A labelled text box; a password field gets a Show/Hide link.</summary>
public sealed class UiField : FlowLayoutPanel
{
    public TextBox Input { get; }

    public UiField(string label, string value, int width = 360, bool password = false, string? hint = null)
    {
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoSize = true;
        BackColor = Color.Transparent;
        Margin = new Padding(0, 4, 0, 6);
        var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), BackColor = Color.Transparent };
        head.Controls.Add(new Label { Text = label, AutoSize = true, Font = UiTokens.Font(9.5f, FontStyle.Bold), ForeColor = Brand.Ink, Margin = new Padding(2, 2, 8, 2) });
        Controls.Add(head);
        Input = new TextBox { Text = value, Width = width, Font = Brand.Body, UseSystemPasswordChar = password, Margin = new Padding(2, 2, 2, 2) };
        Controls.Add(Input);
        if (password)
        {
            // The box starts masked, so the link starts as the "show" text. The link sits in the
            // label row, to the right of the label.
            var toggle = new LinkLabel { Text = DesktopText.T("field.show"), AutoSize = true, Margin = new Padding(0, 2, 0, 2), LinkColor = Brand.CoralDark };
            toggle.LinkClicked += (_, _) =>
            {
                Input.UseSystemPasswordChar = !Input.UseSystemPasswordChar;
                // The link names the next action: while the text is masked it offers "show", and
                // once revealed it offers "hide".
                toggle.Text = DesktopText.T(Input.UseSystemPasswordChar ? "field.show" : "field.hide");
            };
            head.Controls.Add(toggle);
        }
        if (!string.IsNullOrEmpty(hint))
            Controls.Add(new Label { Text = hint, AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = Brand.Muted, Font = UiTokens.Font(9, FontStyle.Regular), Margin = new Padding(2, 0, 2, 2) });
    }
}

/// <summary>A small modal dialog in the brand's style: a column of controls, an inline message and a row of buttons.</summary>
public sealed class BrandDialog : Form
{
    public FlowLayoutPanel Body { get; }
    public FlowLayoutPanel Buttons { get; }
    /// <summary>The inline message line (a refusal, a check that failed, a result).</summary>
    public Label Message { get; }

    public BrandDialog(string title, int width = 460)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        // The form sizes itself to the column, so callers never set a size: adding controls to
        // Body or Buttons grows the dialog.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Brand.Cream;
        Font = Brand.Body;
        var column = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(18, 14, 18, 14) };
        // The minimum and maximum widths are the same, so Body's width stays fixed and its
        // contents wrap at that width instead of widening the dialog.
        Body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, MinimumSize = new Size(width, 0), MaximumSize = new Size(width, 0) };
        // The label stays hidden until Say is given non-empty text, so an empty message takes up
        // no space in the column.
        Message = new Label { AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = Brand.CoralDark, Margin = new Padding(2, 6, 2, 6), Visible = false };
        // With RightToLeft flow, the first button added sits at the right edge. The minimum width
        // makes the row as wide as Body, so the buttons line up on the right.
        Buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, MinimumSize = new Size(width, 0), Margin = new Padding(0, 8, 0, 0) };
        column.Controls.AddRange(new Control[] { Body, Message, Buttons });
        Controls.Add(column);
    }

    public void Say(string? text, UiBannerKind kind = UiBannerKind.Error)
    {
        Message.Text = text ?? "";
        // Any kind other than Error or Success is shown in Muted.
        Message.ForeColor = kind == UiBannerKind.Error ? Brand.CoralDark : kind == UiBannerKind.Success ? Brand.Green : Brand.Muted;
        // Passing null or "" hides the line again and clears the text.
        Message.Visible = !string.IsNullOrEmpty(text);
    }

    /// <summary>Adds a button to the row; the first one added sits at the right.</summary>
    public Button AddButton(string text, bool primary, EventHandler? click)
    {
        var b = primary ? Brand.Button(text) : Brand.Button(text, filled: false, accent: Brand.Muted);
        b.AutoSize = true;
        // This size is only a minimum, so AutoSize can still widen a button for longer text.
        b.MinimumSize = new Size(110, 44);
        if (click != null) b.Click += click;
        Buttons.Controls.Add(b);
        return b;
    }
}
