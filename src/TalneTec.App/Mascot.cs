using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalneTec.App;

/// <summary>The embedded mascot artwork, decoded once and shared.</summary>
public static class Mascot
{
    static Image _img;

    /// <summary>Decode an embedded image into an owned bitmap, optionally scaled down to
    /// <paramref name="maxHeight"/>. Returns null when the resource is missing or unreadable.</summary>
    public static Bitmap Decode(string resource, int maxHeight = 0)
    {
        try
        {
            // Redraw into an owned bitmap so the resource stream can be disposed.
            using var stream = typeof(Mascot).Assembly.GetManifestResourceStream(resource);
            if (stream is null) { Diag.Log("ASSET_MISSING", resource); return null; }
            using var src = Image.FromStream(stream, false, true);
            // Only shrinks, never enlarges. A maxHeight of zero or less keeps the source height.
            int h = maxHeight > 0 ? Math.Min(maxHeight, src.Height) : src.Height;
            // Width keeps the aspect ratio with integer truncation, for example 400x300 at
            // maxHeight 150 gives 200x150. The floor of 1 stops a very tall, narrow source from
            // producing a zero-width bitmap.
            int w = Math.Max(1, src.Width * h / src.Height);
            var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height,
                    GraphicsUnit.Pixel);
            }
            Diag.Log("ASSET_OK", $"{resource} {src.Width}x{src.Height} -> {w}x{h}");
            return bmp;
        }
        catch (Exception e)
        {
            Diag.Log("ASSET_ERROR", $"{resource}: {e.GetType().Name}: {e.Message}");
            return null;
        }
    }

    public static Image Image
    {
        get
        {
            // Only a successful decode is cached, so a missing or broken resource is decoded again
            // on every access.
            if (_img != null) return _img;
            _img = Decode("hat_de_mascot.png");
            return _img;
        }
    }

    /// <summary>
    /// Every call creates a new PictureBox, and all of them share the one cached image.
    /// </summary>
    public static Control Picture(int size) => new PictureBox
    {
        Image = Image, SizeMode = PictureBoxSizeMode.Zoom, Width = size, Height = size,
        BackColor = Color.Transparent, Margin = new Padding(4, 4, 12, 4),
    };
}
