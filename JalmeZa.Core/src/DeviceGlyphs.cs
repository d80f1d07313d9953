/*
 * Draws small device icons, each designed on a 24×24 unit grid and scaled to fit the largest
 * square centred in the given bounds. Outlines use a round-capped pen in the main colour. Solid
 * parts use the accent colour, or the main colour when no accent is given. ForBoard picks which
 * glyph to draw from a board id.
 */
namespace JalmeZa.Core;
public static class DeviceGlyphs
{
    public static void Draw(System.Drawing.Graphics g, System.Drawing.Rectangle bounds, DeviceGlyph glyph, System.Drawing.Color color, System.Drawing.Color? accent = null)
    {
        // Below 8 pixels on either side nothing is drawn, and the graphics smoothing mode is left
        // unchanged.
        if (bounds.Width < 8 || bounds.Height < 8) return;

        // The caller's smoothing mode is saved here and put back once the glyph is drawn.
        System.Drawing.Drawing2D.SmoothingMode prev = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Example: bounds of 40×30 at (0,0) give size 30, s = 1.25, ox = 5 and oy = 0. The square
        // is centred horizontally, and R(3,4,18,18) maps to (8.75, 5, 22.5, 22.5).
        int size = System.Math.Min(bounds.Width, bounds.Height);
        float s = size / 24f;
        float ox = bounds.X + (bounds.Width - size) / 2f;
        float oy = bounds.Y + (bounds.Height - size) / 2f;

        // R and P turn grid units into pixel coordinates using the offset and scale computed
        // above. Every shape below is written in those grid units.
        System.Drawing.RectangleF R(float x, float y, float rw, float rh) =>
            new(ox + x * s, oy + y * s, rw * s, rh * s);
        System.Drawing.PointF P(float x, float y) => new(ox + x * s, oy + y * s);

        // Pen width follows the scale but never drops below 1.4 px. At s = 1.25 it is 2.375, and
        // at the minimum 8-pixel size (s ≈ 0.33) it stays at 1.4.
        float lw = System.Math.Max(1.4f, 1.9f * s);
        using var pen = new System.Drawing.Pen(color, lw) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        using var fill = new System.Drawing.SolidBrush(accent ?? color);

        switch (glyph)
        {
            case DeviceGlyph.Rpm: {
                // Angles run clockwise from the x-axis in screen coordinates. Starting at 150° and
                // sweeping 240° ends at 30°, which leaves a 120° gap centred on the bottom, like a
                // gauge dial.
                g.DrawArc(pen, R(3, 4, 18, 18), 150, 240);
                g.DrawLine(pen, P(12, 13), P(17, 8));
                g.FillEllipse(fill, R(10.4f, 11.4f, 3.2f, 3.2f));
                g.DrawLine(pen, P(6, 15), P(7.5f, 14));
                g.DrawLine(pen, P(18, 15), P(16.5f, 14));
                break;
            }
            case DeviceGlyph.Multin: {
                // Draws two rows of three boxes in a checkerboard: a box is filled when row + col
                // is even and outlined otherwise.
                for (int row = 0; row < 2; row++)
                for (int col = 0; col < 3; col++)
                {
                    var box = R(3.5f + col * 6, 5 + row * 8, 4.5f, 5.5f);
                    if ((row + col) % 2 == 0) g.FillRectangle(fill, box);
                    else g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                }
                break;
            }
            case DeviceGlyph.Temperature: {
                g.DrawLine(pen, P(12, 4), P(12, 14));
                // A 180° sweep from 180° traces the upper half of the circle, which rounds off the
                // top of the thermometer stem.
                g.DrawArc(pen, R(9.5f, 3, 5, 5), 180, 180);
                g.DrawLine(pen, P(9.5f, 5.5f), P(9.5f, 14));
                g.DrawLine(pen, P(14.5f, 5.5f), P(14.5f, 14));
                g.DrawEllipse(pen, R(7.5f, 13, 9, 9));
                g.FillEllipse(fill, R(9.8f, 15.3f, 4.4f, 4.4f));
                g.DrawLine(pen, P(17, 7), P(20, 7));
                g.DrawLine(pen, P(17, 10), P(20, 10));
                break;
            }
            case DeviceGlyph.Voltage: {
                // Draws the battery body, with a filled terminal nub just past its right edge at x
                // = 19.5.
                g.DrawRectangle(pen, ox + 3 * s, oy + 7 * s, 16 * s, 11 * s);
                g.FillRectangle(fill, R(19.5f, 10, 2, 5));
                using (var bolt = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    bolt.AddPolygon(new[] { P(12.5f, 8.5f), P(8.5f, 13.2f), P(11.5f, 13.2f), P(10.5f, 16.8f), P(14.5f, 12), P(11.5f, 12) });
                    g.FillPath(fill, bolt);
                }
                break;
            }
            case DeviceGlyph.Charger: {
                g.DrawEllipse(pen, R(3, 3, 18, 18));
                using (var bolt = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    bolt.AddPolygon(new[] { P(13.2f, 6.5f), P(8, 13), P(11.6f, 13), P(10.6f, 17.5f), P(16, 11), P(12.4f, 11) });
                    g.FillPath(fill, bolt);
                }
                break;
            }
            case DeviceGlyph.Buffer: {
                g.DrawLine(pen, P(4, 9), P(17, 9));
                g.DrawLine(pen, P(14, 6), P(17, 9));
                g.DrawLine(pen, P(14, 12), P(17, 9));
                g.DrawLine(pen, P(20, 15), P(7, 15));
                g.DrawLine(pen, P(10, 12), P(7, 15));
                g.DrawLine(pen, P(10, 18), P(7, 15));
                break;
            }
            case DeviceGlyph.Alarm: {
                using (var bell = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    bell.AddArc(R(6, 5, 12, 12), 180, 180);
                    bell.AddLine(P(18, 11), P(18.5f, 16.5f));
                    bell.AddLine(P(18.5f, 16.5f), P(20.5f, 18));
                    bell.AddLine(P(20.5f, 18), P(3.5f, 18));
                    bell.AddLine(P(3.5f, 18), P(5.5f, 16.5f));
                    bell.AddLine(P(5.5f, 16.5f), P(6, 11));
                    bell.CloseFigure();
                    g.DrawPath(pen, bell);
                }
                g.DrawLine(pen, P(12, 3), P(12, 5));
                g.FillEllipse(fill, R(10, 19, 4, 3));
                break;
            }
            case DeviceGlyph.Io: {
                g.DrawRectangle(pen, ox + 6 * s, oy + 6 * s, 12 * s, 12 * s);
                // Places three pins per side at grid positions 8.5, 12 and 15.5. Each pin runs
                // from the grid edge (3 or 21) to the chip body (6 or 18).
                for (int i = 0; i < 3; i++)
                {
                    float t = 8.5f + i * 3.5f;
                    g.DrawLine(pen, P(t, 3), P(t, 6));
                    g.DrawLine(pen, P(t, 18), P(t, 21));
                    g.DrawLine(pen, P(3, t), P(6, t));
                    g.DrawLine(pen, P(18, t), P(21, t));
                }
                g.FillRectangle(fill, R(9.5f, 9.5f, 5, 5));
                break;
            }
            // Used for DeviceGlyph.Generic and for any other value.
            default: {
                g.DrawRectangle(pen, ox + 4 * s, oy + 5 * s, 16 * s, 14 * s);
                g.FillEllipse(fill, R(7, 8, 3, 3));
                g.FillEllipse(fill, R(14, 8, 3, 3));
                g.DrawLine(pen, P(7, 15), P(17, 15));
                break;
            }
        }
        g.SmoothingMode = prev;
    }

    /// <summary>
    /// Only the high byte of the board id is used. For example, 0x0412 &gt;&gt; 8 is 0x04, which
    /// selects Rpm. Unlisted high bytes fall back to Generic.
    /// </summary>
    public static DeviceGlyph ForBoard(ushort bid) => (bid >> 8) switch
    {
        0x04 => DeviceGlyph.Rpm,
        0x09 => DeviceGlyph.Multin,
        0x12 => DeviceGlyph.Temperature,
        0x05 => DeviceGlyph.Voltage,
        0xCA => DeviceGlyph.Charger,
        0x06 => DeviceGlyph.Buffer,
        0x0D => DeviceGlyph.Alarm,
        0x33 => DeviceGlyph.Io,
        _ => DeviceGlyph.Generic,
    };
}
