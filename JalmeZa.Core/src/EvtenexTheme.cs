namespace JalmeZa.Core;

/// <summary>
/// Applies the active <see cref="EvtenexPalette"/> to forms and control trees. Only colours still at
/// their system default are replaced, so a colour the code set on purpose (a muted caption, a card
/// header) stays; a control tagged "NoTheme" keeps its look together with its children.
/// </summary>
public static class EvtenexTheme
{
    /// <summary>The palette every themed control and EvtenexBrand token reads; Light unless a caller picks Dark.</summary>
    public static EvtenexPalette Palette { get; set; } = EvtenexPalette.Light;

    public static void Apply(Form form)
    {
        StyleTree(form);
    }

    public static void StyleTree(Control root)
    {
        if (Equals(root.Tag, "NoTheme")) return;
        var p = Palette;
        bool input = root is TextBoxBase or ComboBox or ListBox or ListView or NumericUpDown or DomainUpDown;
        if (IsDefault(root.BackColor))
            root.BackColor = input ? p.Input : root is TabPage or UserControl ? p.Card : p.Surface;
        if (IsDefault(root.ForeColor)) root.ForeColor = p.Text;
        switch (root)
        {
            case Button b when b.FlatStyle == FlatStyle.Standard:
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = p.Card;
                b.FlatAppearance.BorderColor = p.Border;
                b.FlatAppearance.MouseOverBackColor = p.Hover;
                b.FlatAppearance.MouseDownBackColor = p.Pressed;
                break;
            case LinkLabel l:
                l.LinkColor = l.ActiveLinkColor = p.Accent;
                break;
            case ToolStrip strip:
                strip.BackColor = p.Card;
                strip.ForeColor = p.Text;
                break;
        }
        foreach (Control child in root.Controls) StyleTree(child);
    }

    /// <summary>
    /// Sizes the tab strip to the control's final width: tabs that no longer fit in one row wrap
    /// onto more rows instead of hiding behind scroll arrows.
    /// </summary>
    public static void FitTabs(TabControl tabs)
    {
        int needed = 0;
        foreach (TabPage page in tabs.TabPages)
            needed += TextRenderer.MeasureText(page.Text, tabs.Font).Width + 2 * tabs.Padding.X + 2;
        tabs.Multiline = needed > tabs.ClientSize.Width;
        foreach (TabPage page in tabs.TabPages)
            if (IsDefault(page.BackColor)) page.BackColor = Palette.Card;
        tabs.PerformLayout();
    }

    private static bool IsDefault(Color c)
        => c == SystemColors.Control || c == SystemColors.Window || c == SystemColors.ControlText
           || c == SystemColors.WindowText || c == Color.Empty;
}
