/*
 * Draws one of a few simple line icons into a box, in a given colour and stroke weight. Every
 * shape is laid out on a 24-unit grid and scaled by the box's shorter side, so a non-square box
 * gets a square drawing anchored at its top-left corner. The caller's smoothing mode is kept and
 * put back after drawing.
 */
using System.Drawing.Drawing2D;

namespace AldaLor.UI.Controls;

/// <summary>The line drawings the painted cards use instead of font glyphs.</summary>
internal enum LineIcon { Controller, Bolt, CloseWindow, Pause, Lines }

/// <summary>Draws a <see cref="LineIcon"/> with round-capped strokes on a 24-unit grid scaled to the box.</summary>
internal static class LineIcons
{
    internal static void Draw(Graphics g, LineIcon icon, Rectangle box, Color color, float weight)
    {
        // Units per grid step: a 48×32 box gives u = 32/24 ≈ 1.33, so the icon fills 32×32 from
        // the box's left edge and is not centred.
        var u = Math.Min(box.Width, box.Height) / 24f;
        PointF P(float x, float y) => new(box.X + x * u, box.Y + y * u);
        RectangleF R(float x, float y, float w, float h) => new(box.X + x * u, box.Y + y * u, w * u, h * u);
        // Saved so the caller's Graphics ends in the smoothing mode it came with.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, weight) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        switch (icon)
        {
            case LineIcon.Controller:
                using (var body = new GraphicsPath())
                {
                    // The left arc sweeps from bottom to top through the left side and the right
                    // arc does the opposite; CloseFigure joins their ends with straight top and
                    // bottom edges, giving the controller outline.
                    body.AddArc(R(2, 7, 8, 12), 90, 180);
                    body.AddArc(R(14, 7, 8, 12), 270, 180);
                    body.CloseFigure();
                    g.DrawPath(pen, body);
                }
                g.DrawLine(pen, P(6, 11), P(6, 15));
                g.DrawLine(pen, P(4, 13), P(8, 13));
                g.DrawEllipse(pen, R(15.5f, 11, 1.2f, 1.2f));
                g.DrawEllipse(pen, R(17.5f, 13.5f, 1.2f, 1.2f));
                break;
            case LineIcon.Bolt:
                g.DrawPolygon(pen, new[] { P(13, 2), P(5, 14), P(11, 14), P(10, 22), P(19, 9), P(13, 9) });
                break;
            case LineIcon.CloseWindow:
                // Same rectangle as R(3, 4, 18, 16), passed as separate floats.
                g.DrawRectangle(pen, box.X + 3 * u, box.Y + 4 * u, 18 * u, 16 * u);
                g.DrawLine(pen, P(3, 8), P(21, 8));
                g.DrawLine(pen, P(9.5f, 11.5f), P(14.5f, 16.5f));
                g.DrawLine(pen, P(14.5f, 11.5f), P(9.5f, 16.5f));
                break;
            case LineIcon.Pause:
                g.DrawEllipse(pen, R(3, 3, 18, 18));
                g.DrawLine(pen, P(10, 9), P(10, 15));
                g.DrawLine(pen, P(14, 9), P(14, 15));
                break;
            case LineIcon.Lines:
                g.DrawLine(pen, P(4, 7), P(20, 7));
                g.DrawLine(pen, P(4, 12), P(20, 12));
                g.DrawLine(pen, P(4, 17), P(14, 17));
                break;
        }
        // Restored for every icon value, including one the switch does not draw.
        g.SmoothingMode = smoothing;
    }
}
