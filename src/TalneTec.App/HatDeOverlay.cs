using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using TalneTec.Core;

namespace TalneTec.App;

/// <summary>
/// Plays a Hạt Dẻ cue over the desktop: a borderless top-most window at the bottom right of the
/// working area, painted frame by frame from the cue's timeline, with the cue's title and message
/// in a bubble beside the mascot. It closes itself when the timeline ends.
/// </summary>
public static class HatDeOverlay
{
    /// <summary>
    /// Empty after a successful play; on failure it holds the exception's type name and message.
    /// </summary>
    public static string LastError { get; private set; } = "";
    /// <summary>Frames painted for the current cue.</summary>
    public static int FramesDrawn { get; private set; }
    /// <summary>Pixels with alpha above zero in the most visible mascot frame drawn for the current cue.</summary>
    public static int OpaquePixels { get; private set; }

    /// <summary>
    /// The one overlay on screen. Stage.Dispose clears it only while it still points at that stage,
    /// so a replaced stage closing late leaves the newer one in place.
    /// </summary>
    private static Stage? _playing;

    private const uint SpiGetClientAreaAnimation = 0x1042;

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);

    /// <summary>Windows' "show animations" setting is off; false where Windows can't say.</summary>
    private static bool ReducedMotion()
    {
        // Animations count as off only when the query succeeds and reports them disabled. A failed
        // call or exception counts as full motion.
        try { return SystemParametersInfo(SpiGetClientAreaAnimation, 0, out bool on, 0) && !on; }
        catch { return false; }
    }

    /// <summary>Shows the cue, replacing one still playing; the self-test (<paramref name="demo"/>)
    /// always plays the full motion. False, with LastError, when it can't show.</summary>
    public static bool TryPlay(HatDeCue cue, bool demo)
    {
        try
        {
            // Any running cue is closed before the counters reset, so only one overlay is ever
            // shown and the counters belong to the new cue.
            _playing?.Close();
            FramesDrawn = 0;
            OpaquePixels = 0;
            if (Mascot.Image is not { } art) { LastError = "mascot image missing"; return false; }
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Reduced motion applies only outside the self-test. The window is 440×194, flush with
            // the working area's bottom and 12 px in from its right edge (452 = 440 + 12).
            _playing = new Stage(cue, new HatDeTimeline(cue.Sequence, !demo && ReducedMotion()), art,
                new Rectangle(work.Right - 452, work.Bottom - 194, 440, 194));
            _playing.Show();
            LastError = "";
            Diag.Log("HATDE_PLAY", $"mốc {cue.Milestone}, {string.Join("+", cue.Sequence)}");
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            Diag.Log("HATDE_ERROR", LastError);
            // Releases a stage that was built but failed to show, and clears the slot so the next
            // TryPlay starts empty.
            _playing?.Dispose();
            _playing = null;
            return false;
        }
    }

    /// <summary>The overlay window: each frame is rendered into a bitmap and painted.</summary>
    private sealed class Stage : Form
    {
        private const int MascotSize = 168;
        private readonly HatDeCue _cue;
        private readonly HatDeTimeline _timeline;
        private readonly Image _art;
        private readonly Bitmap _frame, _layer;
        /// <summary>
        /// 33 ms is about 30 frames per second.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clock = new() { Interval = 33 };
        private readonly System.Diagnostics.Stopwatch _watch = new();

        public Stage(HatDeCue cue, HatDeTimeline timeline, Image art, Rectangle bounds)
        {
            _cue = cue;
            _timeline = timeline;
            _art = art;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Bounds = bounds;
            BackColor = Brand.ChildBackground;
            DoubleBuffered = true;
            _frame = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            _layer = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            // The end is decided by elapsed time, not by tick count, so late or skipped ticks
            // never stretch the cue.
            _clock.Tick += (_, _) => { if (_watch.ElapsedMilliseconds >= _timeline.TotalMs) Close(); else Invalidate(); };
            _watch.Start();
            _clock.Start();
        }

        /// <summary>The child keeps typing where they were: showing it takes no focus.</summary>
        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            // The pose comes from the stopwatch, not a frame counter, so a slow machine drops
            // frames instead of slowing the motion.
            var (pose, overlay) = _timeline.PoseAt((int)_watch.ElapsedMilliseconds);
            DrawMascot(pose, overlay);
            using (var g = Graphics.FromImage(_frame))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.Clear(BackColor);
                using (var edge = new Pen(Brand.Line)) g.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);
                if (_watch.ElapsedMilliseconds < _timeline.StartOf("goodbye", _timeline.TotalMs)) DrawBubble(g); // the bubble leaves as the mascot waves goodbye
                // The mascot layer goes on last, so it sits above the bubble and its tail.
                g.DrawImage(_layer, 0, 0);
            }
            // The whole frame is composed off-screen and copied in one call, so a half-drawn frame
            // is never shown.
            e.Graphics.DrawImage(_frame, 0, 0);
            FramesDrawn++;
        }

        /// <summary>The mascot in its pose on a transparent layer: rotation and scale about its feet,
        /// translation as a share of its height, opacity; then its opaque pixels are counted.</summary>
        private void DrawMascot(HatDePose pose, string? overlay)
        {
            using (var g = Graphics.FromImage(_layer))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The origin is the mascot's feet: 100 px in from the right (16 + 168/2) and 6 px
                // above the bottom. Tx and Ty are shares of MascotSize, so Ty = -0.25 lifts it 42
                // px.
                g.TranslateTransform(Width - 16 - MascotSize / 2f + (float)pose.Tx * MascotSize, Height - 6 + (float)pose.Ty * MascotSize);
                // The rotation and scale come after the translation, so both act about the feet,
                // not the window corner. Sy stretches the height on top of S.
                g.RotateTransform((float)pose.R);
                g.ScaleTransform((float)pose.S, (float)(pose.S * pose.Sy));
                using var fade = new ImageAttributes();
                // Matrix33 multiplies alpha. Opacity is clamped to 0..1, so an out-of-range pose
                // value can't invert or overflow it.
                fade.SetColorMatrix(new ColorMatrix { Matrix33 = (float)Math.Max(0, Math.Min(1, pose.O)) });
                // The image fills a 168×168 square whose bottom centre is the origin.
                g.DrawImage(_art, new Rectangle(-MascotSize / 2, -MascotSize, MascotSize, MascotSize), 0, 0, _art.Width, _art.Height, GraphicsUnit.Pixel, fade);
                if (overlay is not null)
                    using (var ink = new SolidBrush(Brand.Muted)) g.DrawString(overlay, Brand.Heading, ink, -MascotSize / 2f - 8, -MascotSize - 4);
            }
            // In Format32bppArgb the alpha is the top byte of each int. For alpha 128 and above
            // the int is negative and p >> 24 stays nonzero, so the count still holds.
            var data = _layer.LockBits(new Rectangle(Point.Empty, _layer.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new int[_layer.Width * _layer.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            _layer.UnlockBits(data);
            // Keeps the maximum across frames, so a fade-out at the end doesn't lower the figure.
            OpaquePixels = Math.Max(OpaquePixels, pixels.Count(p => (p >> 24) != 0));
        }

        /// <summary>The speech bubble left of the mascot, as tall as its text, its tail pointing at it.</summary>
        private void DrawBubble(Graphics g)
        {
            // With the 440 px window: bubble 228 px (440 − 168 − 44), text 204 px after 12 px
            // padding on each side.
            int width = Width - MascotSize - 44, inner = width - 24;
            int titleHeight = (int)Math.Ceiling(g.MeasureString(_cue.Title, Brand.Heading, inner).Height);
            int bodyHeight = (int)Math.Ceiling(g.MeasureString(_cue.Message, Brand.Body, inner).Height);
            // 24 = 10 px top and bottom padding + 4 px title gap. The height stays between 76 and
            // Height − 28 (166 px here).
            var box = new Rectangle(12, 14, width, Math.Min(Height - 28, Math.Max(76, titleHeight + bodyHeight + 24)));
            using var path = new GraphicsPath();
            const int r = 16;
            path.AddArc(box.Left, box.Top, r, r, 180, 90);
            path.AddArc(box.Right - r, box.Top, r, r, 270, 90);
            // The tail leaves the right edge 30 px down, points 14 px out at 42 px, and comes back
            // at 50 px.
            path.AddLine(box.Right, box.Top + 30, box.Right + 14, box.Top + 42);
            path.AddLine(box.Right + 14, box.Top + 42, box.Right, box.Top + 50);
            path.AddArc(box.Right - r, box.Bottom - r, r, r, 0, 90);
            path.AddArc(box.Left, box.Bottom - r, r, r, 90, 90);
            path.CloseFigure();
            using (var paper = new SolidBrush(Brand.Paper)) g.FillPath(paper, path);
            using (var edge = new Pen(Brand.Coral, 2)) g.DrawPath(edge, path);
            var text = Rectangle.Inflate(box, -12, -10);
            using var wrap = new StringFormat { Trimming = StringTrimming.EllipsisWord };
            using (var ink = new SolidBrush(Brand.Ink)) g.DrawString(_cue.Title, Brand.Heading, ink, text, wrap);
            using (var muted = new SolidBrush(Brand.Muted))
                g.DrawString(_cue.Message, Brand.Body, muted, new Rectangle(text.Left, text.Top + titleHeight + 4, text.Width, text.Height - titleHeight - 4), wrap);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _clock.Dispose();
                _frame.Dispose();
                _layer.Dispose();
                // Only the current stage frees the slot; a stage replaced by TryPlay must not
                // clear its successor.
                if (_playing == this) _playing = null;
            }
            base.Dispose(disposing);
        }
    }
}
