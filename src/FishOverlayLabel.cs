/*
 * Positions and paints the floating strike cue over a fish. Layout finds a box above the anchor
 * that stays inside the viewport and avoids boxes already placed. Draw then paints the rounded
 * badge, and every size in both methods is multiplied by scale.
 */
using System.Drawing.Drawing2D;

namespace RF4FishOverlay;

internal readonly record struct FishLabelLayout(RectangleF Bounds, RectangleF Caption, RectangleF Hint);

internal static class FishOverlayLabel
{
    /// <summary>
    /// Hint chooses its text from this state.
    /// </summary>
    internal static bool Ready(FishReading fish) => fish.Hooked || fish.CanStrike;
    internal static string Hint(FishReading fish) => Ready(fish) ? "ТЯНИ" : "ЖДИ";
    internal static FishLabelLayout Layout(Size viewport, PointF anchor, SizeF caption, float scale, IReadOnlyList<RectangleF> placed)
    {
        // The width is the wider of the caption and the 90-unit hint, capped at the viewport width
        // minus both pads but never less than 1.
        float pad = 6 * scale, gap = 5 * scale, hint = 90 * scale, hintH = 30 * scale, w = Math.Min(Math.Max(caption.Width, hint), Math.Max(1, viewport.Width - 2 * pad));
        float h = hintH + gap + caption.Height; float maxX = Math.Max(pad, viewport.Width - pad - w), maxY = Math.Max(pad, viewport.Height - pad - h);
        // The box is centred on the anchor and sits 12·scale above it, clamped to stay inside the
        // viewport; first keeps this spot as the base for retries.
        RectangleF box = new(Math.Clamp(anchor.X - w / 2, pad, maxX), Math.Clamp(anchor.Y - h - 12 * scale, pad, maxY), w, h); var first = box;
        // If the box overlaps a placed box, up to 8 steps try shifting it by step·(h + gap) from
        // the first spot, upward before downward. At scale 1 with a 20 px caption, h is 55, so
        // step 1 tries 60 px up and then 60 px down. If every try fails, the box stays at the
        // first spot.
        for (int step = 1; step <= 8 && placed.Any(p => p.IntersectsWith(box)); step++)
        {
            bool accepted = false;
            foreach (int direction in new[] { -1, 1 })
            {
                var candidate = first; candidate.Y = Math.Clamp(first.Y + direction * step * (h + gap), pad, maxY);
                if (placed.All(p => !p.IntersectsWith(candidate))) { box = candidate; accepted = true; break; }
            }
            if (accepted) break;
        }
        // The hint sits at the top of the box, with the caption below it; both are centred in the
        // box width.
        return new(box, new(box.X + (w - caption.Width) / 2, box.Y + hintH + gap, caption.Width, caption.Height), new(box.X + (w - hint) / 2, box.Y, hint, hintH));
    }
    internal static void Draw(Graphics g, RectangleF box, bool ready, float scale)
    {
        var accent = ready ? Color.FromArgb(82, 255, 156) : Color.FromArgb(196, 203, 207);
        using var outline = UiTheme.Round(Rectangle.Round(box), Math.Max(5, (int)(10 * scale)));
        using var fill = new SolidBrush(ready ? Color.FromArgb(240, 15, 102, 55) : Color.FromArgb(112, 64, 72, 77));
        using Pen glow = new(Color.FromArgb(ready ? 75 : 18, accent), 5 * scale);
        using Pen edge = new(Color.FromArgb(ready ? 240 : 110, accent), 1.2f * scale);
        // The glow is drawn before the fill, so the fill covers its inner half and only an outer
        // halo shows; the thin edge is drawn last, on top.
        g.DrawPath(glow, outline); g.FillPath(fill, outline); g.DrawPath(edge, outline);
        using Font font = new("Segoe UI Semibold", 19 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        using SolidBrush text = new(ready ? Color.FromArgb(150, 255, 185) : Color.FromArgb(175, accent));
        using var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(ready ? "ТЯНИ" : "ЖДИ", font, text, box, centered);
    }
}
