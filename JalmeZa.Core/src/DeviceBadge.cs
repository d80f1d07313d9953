namespace JalmeZa.Core;

/// <summary>
/// The header's device card: the family glyph (the brand mark for a generic board), the device
/// name, its SID/BID/firmware line and the Online/Offline or busy state.
/// </summary>
public sealed class DeviceBadge : Control
{
    private ushort _sid, _bid;
    private string _name = "";
    private string? _firmware, _statusText;
    private bool _busy;

    public bool Online { get; private set; }

    public DeviceBadge()
    {
        // Double buffering keeps the repaint on each Invalidate from flickering.
        // SupportsTransparentBackColor must be set before BackColor becomes Transparent, or
        // WinForms throws.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    public void SetDevice(bool online, ushort sid, ushort bid, string name, string? firmware = null, string? statusText = null)
    {
        Online = online;
        _sid = sid;
        _bid = bid;
        _name = name;
        _firmware = firmware;
        _statusText = statusText;
        // Going offline ends any activity display.
        if (!online) _busy = false;
        Invalidate();
    }

    public void SetBusy(bool busy)
    {
        _busy = busy;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // The icon is at most 32 px and leaves at least 2 px above and below.
        int icon = Math.Min(Height - 4, 32);
        var iconBox = new Rectangle(0, (Height - icon) / 2, icon, icon);
        var glyph = DeviceGlyphs.ForBoard(_bid);
        if (glyph == DeviceGlyph.Generic) g.DrawImage(EvtenexBrand.Mark, iconBox);
        else DeviceGlyphs.Draw(g, iconBox, glyph, Online ? EvtenexBrand.Accent : EvtenexBrand.Muted, EvtenexBrand.Green);

        // The state pill at the right: green online, muted offline, accent while busy.
        var state = _busy ? ChromeText.Get("Working") : ChromeText.Get(Online ? "Online" : "Offline");
        var stateSize = TextRenderer.MeasureText(state, Font);
        // The pill's right edge sits 2 px inside the control: its left is Width − text − 16 and
        // its width is text + 14.
        var pill = new Rectangle(Width - stateSize.Width - 16, (Height - stateSize.Height - 6) / 2, stateSize.Width + 14, stateSize.Height + 6);
        using (var brush = new SolidBrush(_busy ? EvtenexBrand.Accent : Online ? EvtenexBrand.Green : EvtenexBrand.Disabled))
            g.FillRectangle(brush, pill);
        TextRenderer.DrawText(g, state, Font, pill, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // Clamped at 0 so a narrow control never gets a negative text width.
        int x = iconBox.Right + 8, textWidth = Math.Max(0, pill.Left - x - 8);
        // A status text replaces the ID line, and SID 0 with BID 0 shows none. BID prints as four
        // hex digits, such as 0x00A1.
        var details = _statusText ?? (_sid == 0 && _bid == 0 ? "" :
            $"SID {_sid} · BID 0x{_bid:X4}" + (string.IsNullOrEmpty(_firmware) ? "" : " · " + _firmware));
        using var bold = new Font(Font, FontStyle.Bold);
        const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        // With a second line the name sits just above the middle; on its own, it is centred.
        int top = string.IsNullOrEmpty(details) ? (Height - bold.Height) / 2 : Height / 2 - bold.Height;
        TextRenderer.DrawText(g, _name, bold, new Rectangle(x, top, textWidth, bold.Height), EvtenexBrand.Text, flags);
        if (!string.IsNullOrEmpty(details))
            TextRenderer.DrawText(g, details, Font, new Rectangle(x, Height / 2, textWidth, Font.Height), EvtenexBrand.Muted, flags);
    }
}
