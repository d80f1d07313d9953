/*
 * Fills a dialog with the entries from ServerRegisterMap.Describe() in a three-column list, and
 * the Copy button puts the same entries on the clipboard as text. Entries with an empty type are
 * headings: bold in the list, and preceded by a blank line when copied. On resize, the description
 * column takes the width left over.
 */
using K1W16Monitor.Server;
using JalmeZa.Core;

namespace K1W16Monitor.UI;

/// <summary>
/// Shows the Modbus TCP server register map.
/// </summary>
public partial class ModbusMapForm : Form
{
    private readonly Theme _theme;

    public ModbusMapForm(Theme theme)
    {
        _theme = theme;
        InitializeComponent();
        Icon = EvtenexBrand.AppIcon;

        // Ratio of the current font-based autoscale height to the designer's 15, never below 1; a
        // height of 30 gives 2, so the address column becomes 220.
        float scale = Math.Max(1f, CurrentAutoScaleDimensions.Height / 15f);
        colAddress.Width = (int)Math.Round(110f * scale);
        colType.Width = (int)Math.Round(70f * scale);

        Text = L.T("MenuModbusMap");
        lblIntro.Text = L.T("MapIntro");
        colAddress.Text = L.T("MapColAddress");
        colType.Text = L.T("MapColType");
        colDescription.Text = L.T("MapColDescription");
        btnCopy.Text = L.T("MapCopy");
        btnClose.Text = L.T("Close");

        foreach (var (addr, type, desc) in ServerRegisterMap.Describe())
        {
            var item = new ListViewItem([addr, type, desc]);
            // An empty type marks a section heading row.
            if (type.Length == 0)
                item.Font = new Font(lvMap.Font, FontStyle.Bold);
            lvMap.Items.Add(item);
        }

        theme.Apply(this);
        lvMap.BackColor = theme.Surface;
        lvMap.ForeColor = theme.Ink;
    }

    /// <inheritdoc/>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _theme.ApplyTitleBar(this);
    }

    /// <inheritdoc/>
    protected override void OnResize(EventArgs e)
    {
        // OnResize can run inside InitializeComponent before the list exists, hence the null
        // check; the floor is 200 pixels.
        base.OnResize(e);
        // absorb all remaining width into the description column
        if (colDescription != null && lvMap != null)
            colDescription.Width = Math.Max(200, lvMap.ClientSize.Width - colAddress.Width - colType.Width - 4);
    }

    private void btnCopy_Click(object? sender, EventArgs e)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(lblIntro.Text);
        foreach (var (addr, type, desc) in ServerRegisterMap.Describe())
            sb.AppendLine(type.Length == 0 ? $"\n{addr}  {desc}" : $"{addr}\t{type}\t{desc}");
        Clipboard.SetText(sb.ToString());
    }
}
