namespace JalmeZa.Core;

/// <summary>
/// Alinea los pares "Etiqueta :" con "Valor" dentro de cada fila. Cuando una etiqueta se monta sobre
/// su valor o se sale por la izquierda, calcula el ancho que hace falta para la etiqueta más larga de
/// la columna, corre los controles de la derecha lo necesario y deja cada etiqueta justo a la
/// izquierda de su valor.
/// </summary>
public static class CaptionAligner
{
    private const int Gap = 4;     // separación entre "Etiqueta :" y el valor
    private const int MinLeft = 4; // margen mínimo si pediría salirse por la izquierda

    public static void Apply(Control root)
    {
        // Children are aligned before their parent, so nested rows are settled before the parent
        // may shift the whole container. Layout panels are still recursed into.
        foreach (Control c in root.Controls) Apply(c); // primero lo anidado (los GroupBox, sus filas)

        // Los layouts ya ordenan y alinean solos.
        if (root is TableLayoutPanel or FlowLayoutPanel or TabControl or ToolStrip || root.Controls.Count < 2) return;

        AlignContainer(root);
    }

    // Una etiqueta es un Label de texto "Tal cosa :" a la izquierda de un valor, y un valor lo es un
    // Label de texto o un control de entrada.
    private static bool IsCaption(Control c) => c is Label { AutoSize: true, Dock: DockStyle.None } k && k.Text.TrimEnd().EndsWith(':');
    private static bool IsValue(Control c) =>
        c.Dock == DockStyle.None && (c is Label || c is TextBoxBase || c is ComboBox || c is NumericUpDown || c is CheckBox);

    private static void AlignContainer(Control container)
    {
        var controls = container.Controls.Cast<Control>().ToList();
        var pairs = new List<(Label Caption, Control Value)>();
        foreach (var caption in controls.Where(IsCaption).Cast<Label>())
        {
            // A value is on the same row when its centre is within 8 px of this one and it starts
            // more than 6 px to the right.
            int cy = caption.Top + caption.Height / 2; // centro vertical de la etiqueta
            var value = controls
                .Where(v => v != caption && IsValue(v) && !IsCaption(v))
                .Where(v => Math.Abs(v.Top + v.Height / 2 - cy) <= 8 && v.Left > caption.Left + 6) // misma fila
                .OrderBy(v => v.Left)
                .FirstOrDefault();
            // Si el valor queda demasiado lejos de la etiqueta, el par no está contiguo y no se toca.
            if (value != null && value.Left - caption.Right <= 28)
                pairs.Add((caption, value));
        }
        if (pairs.Count == 0) return;

        // Grupos de columna: si dos valores están lejos entre sí son columnas distintas y se alinean
        // por separado. Cada grupo empieza a ±4 px.
        foreach (var group in pairs.GroupBy(p => (p.Value.Left + 4) / 9))
        {
            // Columns are keyed by (Left + 4) / 9, so value lefts 95 to 103 share a group and 104
            // starts the next.
            var items = group.ToList();
            // A group is touched only when a caption overlaps its value or starts left of 0.
            bool crowded = items.Any(p => p.Caption.Right > p.Value.Left - 1 || p.Caption.Left < 0);
            if (crowded)
            {
                int valueX = items.Min(p => p.Value.Left);
                int longest = items.Max(p => p.Caption.Width);
                // With the longest caption 80 px wide and values at 60, the shift is 4 + 80 + 4 -
                // 60 = 28 px.
                int extra = Math.Max(0, MinLeft + longest + Gap - valueX);
                if (extra > 0)
                {
                    // Se corre todo lo que está a la derecha del grupo, sin salirse del contenedor.
                    var rightOfGroup = controls.Where(o => o.Left >= valueX && o.Dock == DockStyle.None).ToList();
                    // The shift is capped so the rightmost moved control stays 4 px inside the
                    // display area. With no room there is no shift.
                    int roomLeft = container.DisplayRectangle.Right - MinLeft - rightOfGroup.Max(o => o.Right);
                    if (roomLeft < extra) extra = Math.Max(0, roomLeft);
                    foreach (var o in rightOfGroup) o.Left += extra;
                }
                // Each caption then ends 4 px before its own value, never left of 0.
                foreach (var p in items)
                    p.Caption.Left = Math.Max(0, p.Value.Left - Gap - p.Caption.Width);
            }
        }
    }
}
