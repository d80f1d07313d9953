using System.Drawing.Drawing2D;

namespace JalmeZa.Core;

/// <summary>
/// The standard command buttons' glyphs: which glyph a button name stands for, and the glyph drawn
/// in code on the same 24x24 design grid as <see cref="DeviceGlyphs"/>.
/// </summary>
public static class CommandGlyphs
{
    /// <summary>
    /// Keys are control Name values, and the lookup is case-sensitive. Several names map to one
    /// glyph, so forms with different naming get the same icon.
    /// </summary>
    private static readonly Dictionary<string, CommandGlyph> ByName = new()
    {
        ["btnReadFromDevice"] = CommandGlyph.Read,
        ["btnSendConfigToDevice"] = CommandGlyph.Send, ["btnWriteToDevice"] = CommandGlyph.Send,
        ["btnDeviceSaveConfigEEPROM"] = CommandGlyph.SaveEeprom, ["btnSaveEeprom"] = CommandGlyph.SaveEeprom,
        ["btnDeviceForceReadEepromCfg"] = CommandGlyph.LoadEeprom, ["btnLoadEeprom"] = CommandGlyph.LoadEeprom,
        ["btnDeviceForceDefaults"] = CommandGlyph.Defaults, ["btnLoadDefaults"] = CommandGlyph.Defaults,
        ["button1"] = CommandGlyph.Ack, ["btnAck"] = CommandGlyph.Ack, ["btnAckAlarms"] = CommandGlyph.Ack,
        ["btnExitConfigMode"] = CommandGlyph.ExitConfig,
        ["bttnShowCounters"] = CommandGlyph.Counters,
        ["btnDeviceReset"] = CommandGlyph.Restart, ["btnResetDevice"] = CommandGlyph.Restart,
        ["btnBackupEEPROMToHex"] = CommandGlyph.Backup,
        ["btnRestoreEEPROMFromHex"] = CommandGlyph.Restore,
    };

    /// <summary>The glyph of a standard command button; any other name gets None.</summary>
    public static CommandGlyph For(string? buttonName)
        => buttonName != null && ByName.TryGetValue(buttonName, out var glyph) ? glyph : CommandGlyph.None;

    /// <summary>A size × size image of the glyph in the palette's accent colour.</summary>
    public static Image Render(CommandGlyph glyph, int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Scale from the 24-unit grid. Size 48 gives s = 2, so point (12, 21) lands at (24, 42).
        float s = size / 24f;
        PointF P(float x, float y) => new(x * s, y * s);
        RectangleF R(float x, float y, float w, float h) => new(x * s, y * s, w * s, h * s);
        // The stroke never drops below 1.4 px. At size 16, 1.9 · 0.667 is about 1.27, which is
        // raised to 1.4.
        using var pen = new Pen(EvtenexBrand.Accent, Math.Max(1.4f, 1.9f * s))
        { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var fill = new SolidBrush(EvtenexBrand.Accent);

        // Each barb is turned 2.5 / 3, about 0.83 rad, either side of the shaft's direction and
        // points back from the tip.
        void Arrow(float x1, float y1, float x2, float y2)
        {
            // Shaft from (x1,y1) to the head at (x2,y2), with a 4-unit head.
            g.DrawLine(pen, P(x1, y1), P(x2, y2));
            var a = Math.Atan2(y2 - y1, x2 - x1);
            foreach (var d in new[] { 2.5, -2.5 })
                g.DrawLine(pen, P(x2, y2), P(x2 - 4 * (float)Math.Cos(a + d / 3), y2 - 4 * (float)Math.Sin(a + d / 3)));
        }
        void Chip() => g.DrawRectangle(pen, 5 * s, 3 * s, 14 * s, 9 * s);

        // None, or any value without a case, returns the empty transparent bitmap.
        switch (glyph)
        {
            case CommandGlyph.Read: g.DrawRectangle(pen, 3 * s, 3 * s, 18 * s, 8 * s); Arrow(12, 11, 12, 21); break;
            case CommandGlyph.Send: Arrow(12, 21, 12, 11); g.DrawRectangle(pen, 3 * s, 3 * s, 18 * s, 8 * s); break;
            case CommandGlyph.SaveEeprom: Chip(); Arrow(12, 21, 12, 13); break;
            case CommandGlyph.LoadEeprom: Chip(); Arrow(12, 12, 12, 21); break;
            case CommandGlyph.Defaults: g.DrawArc(pen, R(4, 4, 16, 16), 200, 300); Arrow(5, 9, 5.5f, 4); break;
            case CommandGlyph.Ack:
                g.DrawLines(pen, new[] { P(4, 13), P(9.5f, 18.5f), P(20, 6) }); break;
            case CommandGlyph.Restart:
                g.DrawArc(pen, R(4, 4, 16, 16), 300, 300); g.DrawLine(pen, P(12, 2.5f), P(12, 10)); break;
            case CommandGlyph.Backup: g.DrawRectangle(pen, 4 * s, 14 * s, 16 * s, 7 * s); Arrow(12, 12, 12, 3); break;
            case CommandGlyph.Restore: g.DrawRectangle(pen, 4 * s, 14 * s, 16 * s, 7 * s); Arrow(12, 3, 12, 12); break;
            case CommandGlyph.ExitConfig:
                g.DrawLines(pen, new[] { P(10, 4), P(4, 4), P(4, 20), P(10, 20) }); Arrow(9, 12, 21, 12); break;
            case CommandGlyph.Counters:
                for (int i = 0; i < 3; i++) g.FillRectangle(fill, R(4 + i * 6, 14 - i * 5, 4, 6 + i * 5));
                break;
        }
        // A new bitmap is made on every call, and the caller owns it and must dispose it.
        return bmp;
    }
}
