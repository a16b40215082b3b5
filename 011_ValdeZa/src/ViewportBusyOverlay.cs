/*
 * Draws and broadcasts an animated "busy" overlay for viewports. Show and Hide store one shared
 * Caption in a volatile field, then push it to every registered engine whose Key is "Mapping" or
 * "Scene". Paint fills the bounds with the background colour and draws leaning stripes whose
 * horizontal offset comes from elapsed seconds. If the caption has a title, it then draws a
 * centred rounded pill holding the title and an optional hint. Stripe geometry and the frame
 * interval are public constants, so the panel's timer and the painter stay in step.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace ValdeZa;

public static class ViewportBusyOverlay
{
    public const int StripeWidth = 28;
    public const int StripePeriod = 56;
    public const double StripeSpeed = 48;
    public const int FrameIntervalMs = 50;

    /// <summary>
    /// Written from whichever thread calls Show or Hide. Readers take one snapshot of it, so a
    /// reader never sees a half-updated state.
    /// </summary>
    private static volatile Caption? _current;

    public static Caption? Current => _current;

    public static bool IsActive => _current != null;

    public static bool AppliesTo(string? key) => key == "Mapping" || key == "Scene";

    public static void Show(string title, string? hint)
    {
        // Always replaces the caption and re-broadcasts, even when a caption is already showing,
        // so a new title reaches every engine.
        _current = new Caption(title, hint);
        Apply();
    }

    public static void Hide()
    {
        // Hiding twice is a no-op, so engines are not told again.
        if (_current == null)
            return;
        _current = null;
        Apply();
    }

    private static void Apply()
    {
        // Read once, so every engine in the loop gets the same caption even if Show or Hide runs
        // at the same time.
        Caption? caption = _current;
        foreach (MyRenderControlEngine? engine in MyGLControlEngineStore.Engines)
        {
            // Null slots in the store are skipped, and so are engines whose Key fails AppliesTo.
            if (engine == null || !AppliesTo(engine.Key))
                continue;
            engine.SetBusyCaption(caption);
        }
    }

    public static int StripeOffset(double seconds)
    {
        // NaN or negative elapsed time is clamped to zero, so the offset never goes negative.
        if (double.IsNaN(seconds) || seconds < 0)
            seconds = 0;
        // Pixels moved, wrapped into the range 0 to 55. For example, 1.5 s gives 1.5 × 48 = 72,
        // and 72 % 56 = 16.
        return (int)(seconds * StripeSpeed % StripePeriod);
    }

    /// <summary>
    /// The stripe colour is the background moved 16% toward the accent. For example, background
    /// (30,30,30) with accent (224,138,30) gives (61,47,30).
    /// </summary>
    internal static Color StripeColor(Color background, Color accent) => Mix(background, accent, 0.16);

    /// <summary>
    /// Linear blend per channel from a (t = 0) to b (t = 1), rounded, with alpha forced to 255. The
    /// alpha of both inputs is ignored.
    /// </summary>
    private static Color Mix(Color a, Color b, double t)
    {
        return Color.FromArgb(
            255,
            (int)Math.Round(a.R + (b.R - a.R) * t),
            (int)Math.Round(a.G + (b.G - a.G) * t),
            (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    internal static void Paint(Graphics g, Rectangle bounds, Color background, Caption? caption, double seconds)
    {
        // An empty or inverted area draws nothing, not even the background.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        TorveRia.Common.Theming.ThemeColorsSnapshot theme = TorveRia.Common.Theming.LsThemeColors.Current;
        // Theme roles fall back to these fixed colours when the current theme does not define
        // them.
        Color accent = theme.Role("accent", Color.FromArgb(224, 138, 30));
        Color text = theme.Role("textPrimary", Color.FromArgb(230, 230, 230));
        Color secondary = theme.Role("textSecondary", Color.FromArgb(160, 160, 160));

        g.SmoothingMode = SmoothingMode.HighSpeed;

        using (var ground = new SolidBrush(background))
            g.FillRectangle(ground, bounds);

        int period = StripePeriod;
        int offsetBase = StripeOffset(seconds);
        // The lean equals the height, so each stripe's top edge sits one height to the right of
        // its bottom edge, a 45° slant.
        int lean = bounds.Height;

        using (var stripe = new SolidBrush(StripeColor(background, accent)))
        {
            var quad = new Point[4];
            // Starting lean + period to the left of the bounds, then adding an offset below the
            // period, makes sure some stripe always covers the left edge whatever the offset.
            // Stripes step by 56 px and stop once a bottom-left corner passes the right edge.
            for (int x0 = bounds.Left - lean - period + offsetBase; x0 < bounds.Right; x0 += period)
            {
                // Parallelogram corners: bottom-left, bottom-right (28 px wide), then the same two
                // shifted right by the lean at the top.
                quad[0] = new Point(x0, bounds.Bottom);
                quad[1] = new Point(x0 + StripeWidth, bounds.Bottom);
                quad[2] = new Point(x0 + StripeWidth + lean, bounds.Top);
                quad[3] = new Point(x0 + lean, bounds.Top);
                g.FillPolygon(stripe, quad);
            }
        }

        // Stripes are drawn even without a caption. Only the pill and text need a non-empty title.
        if (caption == null || string.IsNullOrEmpty(caption.Title))
            return;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using var titleFont = new Font("Segoe UI Semibold", 13f, FontStyle.Regular, GraphicsUnit.Point);
        using var hintFont = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);

        SizeF titleSize = g.MeasureString(caption.Title, titleFont);
        // An empty hint measures as SizeF.Empty. Its zero height later turns off both the hint row
        // and its 2 px gap.
        SizeF hintSize = string.IsNullOrEmpty(caption.Hint) ? SizeF.Empty : g.MeasureString(caption.Hint!, hintFont);

        // 22 px of padding on each side of the wider text line. For example, a 120 px title and a
        // 90 px hint give a 164 px pill.
        float pillWidth = Math.Max(titleSize.Width, hintSize.Width) + 44f;
        // 12 px top and bottom padding, plus a 2 px gap when there is a hint. For example, a 24 px
        // title and a 16 px hint give 24 + 18 + 24 = 66.
        float pillHeight = titleSize.Height + (hintSize.Height > 0 ? hintSize.Height + 2f : 0f) + 24f;
        // The pill is centred in the bounds. If it is larger than the bounds, it spills out
        // equally on both sides.
        float pillX = bounds.Left + (bounds.Width - pillWidth) / 2f;
        float pillY = bounds.Top + (bounds.Height - pillHeight) / 2f;

        using (GraphicsPath pill = RoundedRect(new RectangleF(pillX, pillY, pillWidth, pillHeight), 6f))
        using (var fill = new SolidBrush(Color.FromArgb(235, background)))
        using (var ring = new Pen(accent, 1f))
        {
            g.FillPath(fill, pill);
            g.DrawPath(ring, pill);
        }

        using (var titleBrush = new SolidBrush(text))
        {
            // Each line is centred on its own width inside the pill. The title starts at the 12 px
            // top padding.
            g.DrawString(caption.Title, titleFont, titleBrush,
                pillX + (pillWidth - titleSize.Width) / 2f, pillY + 12f);
        }

        if (hintSize.Height > 0)
        {
            using var hintBrush = new SolidBrush(secondary);
            g.DrawString(caption.Hint!, hintFont, hintBrush,
                pillX + (pillWidth - hintSize.Width) / 2f,
                pillY + 12f + titleSize.Height + 2f);
        }
    }

    /// <summary>
    /// Builds a rounded rectangle from four corner arcs, clockwise from the top-left. CloseFigure
    /// draws the final straight edge back to the start.
    /// </summary>
    private static GraphicsPath RoundedRect(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        float diameter = radius * 2f;
        path.AddArc(r.Left, r.Top, diameter, diameter, 180f, 90f);
        path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270f, 90f);
        path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Immutable pair of title and hint. Null title and hint become empty strings, so Hint is never
    /// null once constructed. VulkanPanel tells captions apart by reference, not by text.
    /// </summary>
    public sealed class Caption
    {
        public Caption(string title, string? hint)
        {
            Title = title ?? string.Empty;
            Hint = hint ?? string.Empty;
        }

        public string Title { get; }
        public string? Hint { get; }
    }
}
