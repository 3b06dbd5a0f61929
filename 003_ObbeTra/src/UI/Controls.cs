/*
 * Two owner-drawn WinForms controls. ObdanorButton paints a rounded path from
 * ObdanorShapes.Rounded, taking its fill, text and outline colors from Variant; the mouse
 * overrides flip hover and press flags and invalidate, so OnPaint redraws the matching shade.
 * LiveShield renders the logo once into a cached bitmap, and a UI timer advances a phase that
 * drives both a radial glow and a small scale pulse on every repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObbeTra.UI;

/// <summary>Obdanor primary button — rounded, teal / dark / coral, matching the site.</summary>
public sealed class ObdanorButton : Control
{
    private ObdanorButtonVariant _variant;
    /// <summary>
    /// Hover and press flags read by OnPaint; OnMouseLeave clears both, so a press dragged off the
    /// button does not stay drawn as pressed.
    /// </summary>
    private bool _hover;
    private bool _down;

    public ObdanorButtonVariant Variant
    {
        get => _variant;
        set { _variant = value; Invalidate(); }
    }

    /// <summary>
    /// The setter does not invalidate, so a new radius shows only on the next repaint.
    /// </summary>
    public int CornerRadius { get; set; } = 14;

    public ObdanorButton(string text = "", ObdanorButtonVariant variant = ObdanorButtonVariant.Primary)
    {
        // UserPaint means all drawing happens in OnPaint. SupportsTransparentBackColor must be set
        // before the Transparent BackColor below, because WinForms throws on a transparent
        // BackColor without that style.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        _variant = variant;
        Text = text;
        Height = 52;
        Cursor = Cursors.Hand;
        Font = ObdanorTheme.Font(11.5f, ObdanorTheme.Weight.Bold);
        RightToLeft = RightToLeft.Yes;          // Arabic: icon/text read right-to-left
    }

    /// <summary>Width = text + inner padding + shadow room + extras, never below <paramref name="min"/>.</summary>
    public ObdanorButton FitWidth(int min = 120, int extra = 0)
    {
        int textW = TextRenderer.MeasureText(Text, Font).Width;
        // Example: text measuring 80 px gives 80+32+12 = 124, which is above 120; text measuring
        // 60 gives 104, so the min of 120 wins.
        Width = Math.Max(min, textW + 32 /*padding*/ + 12 /*shadow room*/ + extra);
        return this;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e)
    { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Shrunk by one pixel so the 1.5 px outline on the right and bottom edges is not clipped.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = ObdanorShapes.Rounded(rect, CornerRadius);

        var (fill, textColor, stroke) = Colors();

        // An alpha above zero marks the filled variants (Primary, Danger, Accent); Outline and
        // Ghost return Transparent and take the tint branch instead.
        if (fill.A > 0)
        {
            // Press darkens each channel by 0.12×255 ≈ 30.6 and hover lightens by ≈ 15.3. Example:
            // a channel of 34 pressed becomes 3.
            using var brush = new SolidBrush(_down ? Darken(fill, 0.12f) : (_hover ? Lighten(fill, 0.06f) : fill));
            g.FillPath(brush, path);
        }
        else if (_hover || _down)
        {
            // Outline / secondary buttons get a soft brand-tinted fill on hover/press —
            // never a white wash. Gentler tint on press so it sits flush when down.
            using var hover = new SolidBrush(Color.FromArgb(_down ? 40 : 22, ObdanorTheme.Primary));
            g.FillPath(hover, path);
        }
        // Only Outline returns a visible stroke.
        if (stroke.A > 0)
        {
            using var pen = new Pen(stroke, 1.5f);
            g.DrawPath(pen, path);
        }

        // Text is laid out over the full client size, not the shrunk rect. NoPrefix keeps '&'
        // literal, and EndEllipsis truncates text too wide for the button.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Width, Height), textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
    }

    /// <summary>
    /// The discard arm handles Ghost and any other enum value.
    /// </summary>
    private (Color fill, Color text, Color stroke) Colors() => _variant switch
    {
        ObdanorButtonVariant.Primary => (ObdanorTheme.Primary, ObdanorTheme.OnPrimary, Color.Transparent),
        ObdanorButtonVariant.Danger => (ObdanorTheme.Risk, ObdanorTheme.White, Color.Transparent),
        ObdanorButtonVariant.Accent => (ObdanorTheme.Accent, ObdanorTheme.AccentInk, Color.Transparent),
        ObdanorButtonVariant.Outline => (Color.Transparent, ObdanorTheme.PrimaryDark, ObdanorTheme.Primary),
        _ => (Color.Transparent, ObdanorTheme.PrimaryDark, Color.Transparent), // Ghost
    };

    /// <summary>
    /// Alpha is kept; channels are clamped and then truncated by the int cast.
    /// </summary>
    private static Color Lighten(Color c, float f) => Color.FromArgb(c.A,
        (int)Math.Min(255, c.R + 255 * f), (int)Math.Min(255, c.G + 255 * f), (int)Math.Min(255, c.B + 255 * f));
    private static Color Darken(Color c, float f) => Color.FromArgb(c.A,
        (int)Math.Max(0, c.R - 255 * f), (int)Math.Max(0, c.G - 255 * f), (int)Math.Max(0, c.B - 255 * f));
}

/// <summary>
/// Brand mark with a slow inhale: a soft radial glow behind it and a tiny scale
/// pulse, both driven by one timer. Paints onto a cached high-DPI render of the
/// logo so animation never re-rasterizes the vector.
/// </summary>
public sealed class LiveShield : Control
{
    /// <summary>
    /// Cached render at twice the nominal size, disposed in Dispose.
    /// </summary>
    private readonly Bitmap _mark;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Animation angle, kept within 0..2π by the tick handler.
    /// </summary>
    private double _phase;
    private readonly int _mark0;

    public LiveShield(int markSize, Color background)
    {
        _mark0 = markSize;
        BackColor = background;
        // Control box is 1.5× the mark; for example, markSize 98 gives 147×147.
        int box = (int)Math.Round(markSize * 1.5);
        Size = new Size(box, box);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        _mark = HighResMark(markSize * 2);

        // Advancing 0.10 rad per 40 ms tick completes one breath in about 63 ticks, roughly 2.5 s.
        _timer = new System.Windows.Forms.Timer { Interval = 40 }; // ~25fps, cheap
        _timer.Tick += (_, _) =>
        {
            _phase += 0.10;
            if (_phase > Math.PI * 2) _phase -= Math.PI * 2;
            Invalidate();
        };
        _timer.Start();
    }

    /// <summary>The same art pipeline as the full logo, rendered large for clean scaling.</summary>
    private static Bitmap HighResMark(int size)
    {
        // Source art is never requested below 64 px; smaller targets are downscaled from it.
        using var art = ObdanorTheme.ShieldBitmap(Math.Max(64, size));
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.DrawImage(art, new Rectangle(0, 0, size, size));
        return bmp;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The background is cleared by hand because AllPaintingInWmPaint with UserPaint skips the
        // usual erase.
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        float breath = (float)Math.Sin(_phase);              // -1 .. 1
        float cx = Width / 2f, cy = Height / 2f;

        // Radial glow behind the mark.
        float glowR = _mark0 * (0.78f + 0.10f * breath);
        // Example: breath −1 gives alpha 46, 0 gives 59, and 1 gives 72.
        int glowA = (int)(46 + 26 * (breath + 1) / 2);       // ~46..72
        using (var glow = new GraphicsPath())
        {
            // Radius swings between 0.68× and 0.88× the mark size with breath.
            glow.AddEllipse(cx - glowR, cy - glowR, glowR * 2, glowR * 2);
            // The center color fades to a fully transparent rim, so the glow has no hard edge.
            using var brush = new PathGradientBrush(glow)
            {
                CenterColor = Color.FromArgb(glowA, ObdanorTheme.Primary),
                SurroundColors = new[] { Color.FromArgb(0, ObdanorTheme.Primary) },
            };
            g.FillPath(brush, glow);
        }

        // The mark itself — a sub-pixel inhale, drawn from the cached hi-res render.
        float scale = 1f + 0.035f * breath;
        // Scale runs 0.965..1.035; for a 98 px mark that is about 94.6..101.4 px.
        float size = _mark0 * scale;
        // RectangleF keeps fractional positions and sizes, so the pulse moves smoothly by
        // sub-pixel steps.
        g.DrawImage(_mark, new RectangleF(cx - size / 2, cy - size / 2, size, size));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped first, so no further tick invalidates a control being torn
            // down.
            _timer.Stop();
            _timer.Dispose();
            _mark.Dispose();
        }
        base.Dispose(disposing);
    }
}
