/*
 * Hosts a trend tab made of a toolbar, a grouped list of checkable signals from the
 * LiveDefinition, and a TrendChart fed by a shared TrendRecorder. _checked mirrors the ticked
 * signals. List_ItemCheck enforces the MaxSignals cap before a tick takes effect, and
 * List_ItemChecked then updates the set and calls ApplySelection to give the chart the chosen
 * signals. RefreshChart relabels the items, stores the recording flag that the Clear button
 * reuses, and redraws.
 */
using JalmeZa.Core.Logic;

namespace JalmeZa.Core.Live;

/// <summary>Tendências como aba: lista de sinais à esquerda, gráfico à direita.</summary>
public sealed class TrendView : UserControl
{
    public const int MaxSignals = 8;
    /// <summary>
    /// The order matches the combo box items, so the selected index maps straight to a length in
    /// minutes.
    /// </summary>
    static readonly int[] WindowMinutes = { 1, 5, 15, 30, 60, 120 };

    private readonly LiveDefinition _def;
    private readonly TrendRecorder _recorder;
    private readonly TrendChart _chart;
    private readonly ListView _list;
    private readonly ComboBox _window;
    private readonly Button _pause;
    private readonly Button _clear;
    private readonly Button _export;
    private readonly Label _status;
    private bool _updatingChecks;
    /// <summary>
    /// This holds the last flag passed to RefreshChart, and the Clear button reuses it to rebuild
    /// the status text.
    /// </summary>
    private bool _recording;
    private readonly HashSet<TrendSignal> _checked = new();

    public TrendView(LiveDefinition def, TrendRecorder recorder)
    {
        _def = def;
        _recorder = recorder;
        Dock = DockStyle.Fill;
        BackColor = EvtenexBrand.Card;

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 38,
            Padding = new Padding(8, 6, 8, 0),
            WrapContents = false,
        };
        var windowLabel = new Label { Text = ChromeText.Get("TrendWindow"), AutoSize = true, Margin = new Padding(0, 6, 4, 0) };
        _window = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 80,
            Margin = new Padding(0, 2, 12, 0),
        };
        foreach (int m in WindowMinutes)
            _window.Items.Add(string.Format(ChromeText.Get("TrendMinutes"), m));
        // Index 1 selects the 5-minute entry. The handler is attached afterwards, so this
        // assignment does not run it while _chart is still unassigned.
        _window.SelectedIndex = 1;
        _window.SelectedIndexChanged += (_, _) =>
        {
            _chart.Window = TimeSpan.FromMinutes(WindowMinutes[_window.SelectedIndex]);
            _chart.Invalidate();
        };
        _pause = ToolButton(ChromeText.Get("TrendPause"));
        _pause.Click += (_, _) => TogglePause();
        _clear = ToolButton(ChromeText.Get("TrendClear"));
        _clear.Click += (_, _) => { _recorder.Clear(); _chart.Invalidate(); UpdateStatus(_recording); };
        _export = ToolButton(ChromeText.Get("TrendExport"));
        _export.Click += (_, _) => ExportCsv();
        _status = new Label { AutoSize = true, Margin = new Padding(12, 6, 0, 0), ForeColor = LiveColors.InkSecondary };
        bar.Controls.AddRange(new Control[] { windowLabel, _window, _pause, _clear, _export, _status });

        // Lista de sinais: checkboxes + grupos.
        _list = new ListView
        {
            Dock = DockStyle.Left,
            Width = 230,
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.None,
            ShowGroups = true,
            BorderStyle = BorderStyle.None,
            MultiSelect = false,
        };
        _list.Columns.Add("", 205);
        var groups = new Dictionary<string, ListViewGroup>();
        foreach (var s in def.Signals)
        {
            if (!groups.TryGetValue(s.Group, out var g))
            {
                g = new ListViewGroup(s.Group, s.Group);
                groups[s.Group] = g;
                _list.Groups.Add(g);
            }
            // Initial check states are set before the check handlers are attached. DefaultOn
            // signals therefore go into _checked directly, and the MaxSignals cap only applies to
            // later changes.
            var item = new ListViewItem(SignalCaption(s), g) { Tag = s, Checked = s.DefaultOn };
            if (s.DefaultOn)
                _checked.Add(s);
            _list.Items.Add(item);
        }
        _list.ItemCheck += List_ItemCheck;
        _list.ItemChecked += List_ItemChecked;

        var sep = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = EvtenexBrand.Border };

        _chart = new TrendChart
        {
            Dock = DockStyle.Fill,
            EmptyHint = string.Format(ChromeText.Get("TrendSelectHint"), MaxSignals),
        };

        // Docking is laid out from the last added control backwards. The toolbar takes the top
        // first, then the list and separator take the left, and the chart fills what remains.
        Controls.Add(_chart);
        Controls.Add(sep);
        Controls.Add(_list);
        Controls.Add(bar);

        ApplySelection();
    }

    private static string SignalCaption(TrendSignal s)
        => string.IsNullOrEmpty(s.Unit) ? s.Name() : $"{s.Name()} ({s.Unit})";

    private static Button ToolButton(string text) => new()
    {
        Text = text, AutoSize = true, Height = 26,
        Margin = new Padding(0, 0, 6, 0), Padding = new Padding(6, 0, 6, 0),
    };

    private void List_ItemCheck(object? sender, ItemCheckEventArgs e)
    {
        // ItemCheck fires before the state changes, and only new ticks are vetted; unticking is
        // always allowed.
        if (_updatingChecks || e.NewValue != CheckState.Checked)
            return;
        var s = (TrendSignal)_list.Items[e.Index].Tag!;
        // With 8 signals ticked, a ninth tick is undone by setting NewValue back to Unchecked. A
        // signal already in _checked passes whatever the count.
        if (!_checked.Contains(s) && _checked.Count >= MaxSignals)
        {
            e.NewValue = CheckState.Unchecked;
            // BeginInvoke posts the message box so it opens after the check event has finished,
            // not inside it.
            BeginInvoke(new Action(() => MessageBox.Show(FindForm(),
                string.Format(ChromeText.Get("TrendMaxSignals"), MaxSignals),
                ChromeText.Get("Trends"), MessageBoxButtons.OK, MessageBoxIcon.Information)));
        }
    }

    private void List_ItemChecked(object? sender, ItemCheckedEventArgs e)
    {
        if (_updatingChecks)
            return;
        var s = (TrendSignal)e.Item.Tag!;
        if (e.Item.Checked)
            _checked.Add(s);
        else
            _checked.Remove(s);
        ApplySelection();
    }

    private void ApplySelection()
    {
        // Filtering the definition's list keeps signals in definition order rather than in the
        // order they were ticked.
        var selected = _def.Signals.Where(_checked.Contains).ToList();
        _chart.SetData(_recorder, selected);
    }

    private void TogglePause()
    {
        // A null FrozenEnd means the chart follows the current time. Setting it to now freezes the
        // visible end, and clearing it resumes live scrolling.
        if (_chart.FrozenEnd is null)
        {
            _chart.FrozenEnd = DateTime.Now;
            _pause.Text = ChromeText.Get("TrendResume");
        }
        else
        {
            _chart.FrozenEnd = null;
            _pause.Text = ChromeText.Get("TrendPause");
        }
        _chart.Invalidate();
    }

    private void ExportCsv()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = ChromeText.Get("TrendCsvFilter"),
            DefaultExt = "csv",
            AddExtension = true,
            FileName = $"tendencias_{DateTime.Now:yyyyMMdd_HHmm}.csv",
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        try
        {
            // Every signal in the definition is exported, not only the ticked ones. Any failure is
            // shown in an error box instead of propagating.
            _recorder.ExportCsv(dlg.FileName, _def.Signals);
            MessageBox.Show(FindForm(),
                string.Format(ChromeText.Get("TrendExportDone"), dlg.FileName),
                ChromeText.Get("Trends"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(FindForm(), ex.Message, ChromeText.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public void UpdateStatus(bool recording = false)
    {
        _status.Text = recording
            ? "● " + string.Format(ChromeText.Get("TrendRecording"), _recorder.Count)
            : "○ " + ChromeText.Get("TrendStopped");
        _status.ForeColor = recording ? LiveColors.InkSecondary : LiveColors.InkMuted;
    }

    /// <summary>Atualiza legendas, status e redesenha o gráfico.</summary>
    public void RefreshChart(bool recording)
    {
        // Idioma pode ter mudado desde a criação.
        _updatingChecks = true;
        // While _updatingChecks is set, both check handlers return at once, so relabelling cannot
        // alter _checked or the chart selection.
        foreach (ListViewItem item in _list.Items)
        {
            var s = (TrendSignal)item.Tag!;
            var caption = SignalCaption(s);
            if (item.Text != caption)
                item.Text = caption;
        }
        _updatingChecks = false;
        // The flag is saved in _recording so that a later Clear shows the same recording state.
        UpdateStatus(_recording = recording);
        _chart.Invalidate();
    }
}
