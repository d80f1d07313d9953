using System.Globalization;
using JalmeZa.Core.Firmware;

namespace JalmeZa.Core;

/// <summary>
/// Rebuilds a module form on the unified JalmeZa chrome while keeping every hard-wired control name and
/// event handler alive: header (new/open/save, current file, about/settings/disconnect/connect, device badge),
/// status strip, tabs, footer command bar with captioned command groups, and a Diagnostics tab for legacy
/// status groups. The body fills between header and commands; the form is sized to its content within
/// the screen's working area.
/// </summary>
public sealed class ModuleShell
{
    private readonly Form _form;
    private readonly ModuleShellParts _parts;
    private readonly float _scale;
    private readonly ToolStripStatusLabel? _info;
    private readonly ToolTip _tips = new();
    private readonly List<Button> _commands = new();
    private readonly List<Control> _commandRows = new();
    private FlowLayoutPanel? _headerLeft, _headerRight;
    private bool _commandsEnabled = true;
    private bool _liveOnline;
    private bool _liveSyncQueued;

    public Form Form => _form;
    public DeviceBadge Badge { get; }
    /// <summary>The shell's header strip.</summary>
    public Panel Header { get; }
    public TableLayoutPanel CommandBar { get; }
    public FlowLayoutPanel Commands { get; }
    /// <summary>The Diagnostics tab holding the re-homed legacy status group; null without one.</summary>
    public TabPage? DiagnosticsPage { get; private set; }
    public bool IsBusy { get; private set; }

    private ModuleShell(Form form, ModuleShellParts parts)
    {
        _form = form;
        _parts = parts;
        // The scale never drops below 1, so on displays under 96 DPI the pixel sizes from S() are
        // not shrunk.
        using (var screen = Graphics.FromHwnd(IntPtr.Zero)) _scale = Math.Max(1f, screen.DpiX / 96f);
        Badge = new DeviceBadge { Name = "shellBadge" };
        Header = new Panel { Name = "shellHeader" };
        CommandBar = new TableLayoutPanel { Name = "shellCommandBar" };
        Commands = new FlowLayoutPanel { Name = "shellCommands" };

        form.SuspendLayout();
        try
        {
            // No explicit minimum: take the tabs' natural size.
            if (parts.ContentMinimum.IsEmpty && parts.Tabs != null)
                parts.ContentMinimum = parts.Tabs.Size;
            ChromeText.Localize(form, _tips);
            CaptionAligner.Apply(form);
            BuildHeader();
            BuildCommandBar();
            var center = BuildCenter();

            // Hide everything that is not kept before re-homing, so nothing floats on the chrome, then dock
            // in order: Fill first, commands before Fill, the header last so it pins to the top.
            HideParts();
            center.Dock = DockStyle.Fill;
            form.Controls.Add(center);
            CommandBar.Dock = DockStyle.Bottom;
            form.Controls.Add(CommandBar);
            // Banners are added in reverse because later Top-docked controls sit above earlier
            // ones. Adding them in reverse keeps the listed order from the top down, and all of
            // them stay below the header that is added after them.
            foreach (var banner in (parts.Banners ?? Array.Empty<Control>()).Reverse())
            {
                Detach(banner);
                banner.Dock = DockStyle.Top;
                form.Controls.Add(banner);
            }

            Header.Dock = DockStyle.Top;
            form.Controls.Add(Header);
            // The status strip is added after the command bar, so it docks below it at the very
            // bottom.
            if (parts.Status != null)
            {
                Detach(parts.Status);
                parts.Status.Dock = DockStyle.Bottom;
                // Items are appended after the existing labels, so shellInfo appears at the right
                // of the strip. It stays hidden until SetInfo gives it text.
                parts.Status.SizingGrip = true;
                // The live-state text belongs in the footer status bar instead of a second row.
                var first = parts.Status.Items.OfType<ToolStripStatusLabel>().FirstOrDefault();
                if (first != null)
                {
                    first.Spring = true;
                    first.TextAlign = ContentAlignment.MiddleLeft;
                    first.BorderSides = ToolStripStatusLabelBorderSides.None;
                }
                _info = new ToolStripStatusLabel { Name = "shellInfo", Alignment = ToolStripItemAlignment.Right, Visible = false };
                parts.Status.Items.Add(_info);
                form.Controls.Add(parts.Status);
            }
            // The menu is added last so it sits above the header.
            if (parts.Menu != null)
            {
                Detach(parts.Menu);
                parts.Menu.Dock = DockStyle.Top;
                form.Controls.Add(parts.Menu);
                form.MainMenuStrip = parts.Menu;
            }
            HideEmptyContainers();
            SizeForm(center);
        }
        finally
        {
            // Layout is resumed in a finally block, so a failure while building the chrome still
            // leaves the form laid out and no longer suspended.
            form.ResumeLayout(true);
        }

        // Theming runs after all the parts are re-parented, so the new chrome, the moved controls
        // and the Diagnostics page are all styled together.
        EvtenexTheme.StyleTree(form);
        form.Shown += (_, _) =>
        {
            // Only now are the tabs' final client bounds known (the form has its real size), so their
            // strip and content metrics can be recomputed.
            if (parts.Tabs != null) EvtenexTheme.FitTabs(parts.Tabs);
        };
    }

    public static ModuleShell Attach(Form form, ModuleShellParts parts) => new(form, parts);

    private int S(int px) => (int)Math.Round(px * _scale);

    /// <summary>
    /// A moved control drops its old docking and anchors before joining the new parent; otherwise a
    /// stale Fill or Right anchor would stretch it there.
    /// </summary>
    private static void Detach(Control c)
    {
        c.Parent?.Controls.Remove(c);
        c.Dock = DockStyle.None;
        c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
    }

    private void BuildHeader()
    {
        var p = _parts;
        Header.Dock = DockStyle.Top;
        Header.Height = S(58);
        Header.Padding = new Padding(S(10), S(8), S(10), S(8));
        Header.BackColor = EvtenexBrand.Card;
        Header.Paint += (_, e) =>
        {
            using var border = new Pen(EvtenexBrand.Border);
            e.Graphics.DrawLine(border, 0, Header.Height - 1, Header.Width, Header.Height - 1);
        };
        var file = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
        };
        AddIconButton(file, p.NewButton, Properties.Resources.icons8_new_file_32, "TipNew");
        AddIconButton(file, p.OpenButton, Properties.Resources.icons8_opened_folder_32, "TipOpen");
        AddIconButton(file, p.SaveButton, Properties.Resources.icons8_save_32, "TipSave");
        // "Current file:" + file name read as one status block, not two loose captions in the header flow.
        if (p.FileCaption != null || p.FileName != null)
        {
            file.Controls.Add(Separator());
            var fileBox = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0, S(2), 0, 0),
            };
            if (p.FileCaption != null)
            {
                Detach(p.FileCaption);
                p.FileCaption.AutoSize = true;
                p.FileCaption.Text = ChromeText.Get("CurrentFile");
                p.FileCaption.ForeColor = EvtenexBrand.Muted;
                p.FileCaption.BackColor = Color.Transparent;
                p.FileCaption.Margin = new Padding(0, 0, 0, 0);
                fileBox.Controls.Add(p.FileCaption);
            }
            if (p.FileName != null)
            {
                Detach(p.FileName);
                p.FileName.AutoSize = true;
                p.FileName.BackColor = Color.Transparent;
                // Bounded so a long path never shoves the rest of the header controls off the strip.
                p.FileName.MaximumSize = new Size(S(340), 0);
                if (p.FileName is Label nameLabel) nameLabel.AutoEllipsis = true;
                // Each call creates a new Font, and the old Font is not disposed here.
                p.FileName.Font = new Font("Segoe UI Semibold", 9.5f);
                p.FileName.Margin = new Padding(0, S(1), 0, 0);
                fileBox.Controls.Add(p.FileName);
            }
            file.Controls.Add(fileBox);
        }

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = Color.Transparent,
            Margin = Padding.Empty,
        };
        AddIconButton(actions, p.AboutButton, Properties.Resources.icons8_info_popup_32, "TipAbout");
        // The separator divides About from the text buttons; without an About button there is
        // nothing to separate.
        if (p.AboutButton != null) actions.Controls.Add(Separator());
        AddTextButton(actions, p.SettingsButton, Properties.Resources.icons8_settings_32);
        AddTextButton(actions, p.DisconnectButton, Properties.Resources.icons8_disconnected_32);
        // The actions flow right to left, so the control added first sits rightmost and Connect
        // ends up leftmost of the text buttons.
        AddTextButton(actions, p.ConnectButton, Properties.Resources.icons8_connected_32);

        // The badge fills the space the file and action clusters leave; they dock first so the badge never overlaps them.
        var badgeHost = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(S(12), 0, S(10), 0),
            BackColor = Color.Transparent,
        };
        Badge.Dock = DockStyle.Fill;
        Badge.MinimumSize = new Size(S(120), S(36));
        badgeHost.Controls.Add(Badge);
        // In Windows Forms the control added last docks first. Adding the Fill host first lets the
        // Left and Right clusters claim their space before the badge fills the remainder.
        Header.Controls.Add(badgeHost);
        Header.Controls.Add(file);
        Header.Controls.Add(actions);
        _headerLeft = file;
        _headerRight = actions;
    }

    private Control Separator() => new Panel
    {
        Width = 1,
        Height = S(34),
        BackColor = EvtenexBrand.Border,
        Margin = new Padding(S(8), S(3), S(10), 0),
    };

    private void AddIconButton(FlowLayoutPanel host, Button? b, Image fallback, string tipKey)
    {
        if (b == null) return;
        Detach(b);
        // The size is fixed through MinimumSize and MaximumSize, so neither theming nor auto-size
        // can change the square.
        b.Size = new Size(S(40), S(40)); b.MinimumSize = b.MaximumSize = b.Size; b.AutoSize = false;
        b.Text = "";
        b.Image ??= fallback;
        b.ImageAlign = ContentAlignment.MiddleCenter;
        b.Margin = new Padding(0, 0, S(6), 0);
        b.Padding = Padding.Empty;
        _tips.SetToolTip(b, ChromeText.Get(tipKey));
        host.Controls.Add(b);
    }

    private void AddTextButton(FlowLayoutPanel host, Button? b, Image fallback)
    {
        if (b == null) return;
        Detach(b);
        // Natural width so the localised label is never clipped; the icon sits before the text.
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.MinimumSize = new Size(0, S(40));
        b.MaximumSize = Size.Empty;
        b.Height = S(40);
        b.Image ??= fallback;
        b.ImageAlign = ContentAlignment.MiddleLeft;
        b.TextAlign = ContentAlignment.MiddleRight;
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.Padding = new Padding(S(6), 0, S(8), 0);
        b.Margin = new Padding(0, 0, S(6), 0);
        b.Text = OneLine(b.Text);
        host.Controls.Add(b);
    }

    private void BuildCommandBar()
    {
        var p = _parts;
        CommandBar.Dock = DockStyle.Bottom;
        CommandBar.AutoSize = true;
        CommandBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        CommandBar.ColumnCount = 2;
        CommandBar.RowCount = 2;
        CommandBar.Padding = new Padding(S(10), S(4), S(10), S(6));
        CommandBar.BackColor = EvtenexBrand.Surface;
        CommandBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        CommandBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        CommandBar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        CommandBar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        CommandBar.Paint += (_, e) =>
        {
            using var border = new Pen(EvtenexBrand.Border);
            e.Graphics.DrawLine(border, 0, 0, CommandBar.Width, 0);
        };
        if (p.Progress != null)
        {
            Detach(p.Progress);
            p.Progress.Dock = DockStyle.Top;
            p.Progress.Height = S(6);
            p.Progress.Margin = new Padding(0, S(2), 0, S(4));
            p.Progress.Visible = false;
            // The progress bar spans both columns in row 0 above the commands and stays hidden
            // until the module shows it.
            CommandBar.Controls.Add(p.Progress, 0, 0);
            CommandBar.SetColumnSpan(p.Progress, 2);
        }

        // The footer holds only the command buttons, grouped into captioned clusters without a frame of its own.
        Commands.Dock = DockStyle.Fill;
        Commands.AutoSize = true;
        Commands.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Commands.WrapContents = true;
        Commands.Margin = Padding.Empty;
        Commands.BackColor = Color.Transparent;
        var actionButtons = p.CommandGroup == null
            ? new List<Button>()
            : Descendants(p.CommandGroup).OfType<Button>().ToList();
        // Known commands in a fixed reading order; the rest follow by their designer position.
        actionButtons = actionButtons
            .OrderBy(b => Array.IndexOf(CommandOrder, b.Name) is var o && o >= 0 ? o : int.MaxValue)
            .ThenBy(b => b.Top)
            .ThenBy(b => b.Left)
            .ToList();
        // One standard height for every command button; the widest caption sets a single shared width so all
        // of them line up in a neat grid instead of each sizing to its own localised label.
        var glyphSize = S(20);
        var commandWidth = S(124);
        foreach (var b in actionButtons)
        {
            b.Text = OneLine(b.Text);
            // Each width is caption text plus the glyph plus S(30) of padding, with S(124) as the
            // floor. At 96 DPI, a 110 px caption gives 110 + 20 + 30 = 160, so every command
            // button becomes 160 wide.
            var measured = TextRenderer.MeasureText(b.Text, b.Font).Width + glyphSize + S(30);
            commandWidth = Math.Max(commandWidth, measured);
        }
        // Widths are measured in a first pass over all buttons before any of them is resized, so
        // the shared width is final before the first Size is set.
        foreach (var b in actionButtons)
        {
            Detach(b);
            b.AutoSize = false;
            b.MinimumSize = Size.Empty;
            b.MaximumSize = Size.Empty;
            b.Size = new Size(commandWidth, S(36));
            b.Padding = new Padding(S(6), 0, S(4), 0);
            b.Margin = new Padding(0, 0, S(6), 0);
            // A recognised command gets its standard glyph; any larger designer art is scaled down to the same size.
            var glyph = CommandGlyphs.For(b.Name);
            if (glyph != CommandGlyph.None)
                b.Image = CommandGlyphs.Render(glyph, glyphSize);
            else if (b.Image != null && b.Image.Height > glyphSize)
                b.Image = new Bitmap(b.Image, new Size(glyphSize, glyphSize));
            b.ImageAlign = ContentAlignment.MiddleLeft;
            // Caption text is centred when the button has no image, so a glyphless button does not
            // look left-heavy.
            b.TextAlign = b.Image != null ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            _commands.Add(b);
        }
        foreach (var key in GroupOrder)
        {
            var groupButtons = actionButtons
                .Where(b => (CommandGroupOf.TryGetValue(b.Name, out var group) ? group : "CmdGroupDevice") == key)
                .ToList();
            if (groupButtons.Count == 0) continue;
            var content = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = Padding.Empty,
                BackColor = Color.Transparent,
            };
            content.Controls.AddRange(groupButtons.ToArray());
            _commandRows.Add(content);
            Commands.Controls.Add(Cluster(key, content));
        }
        if (p.LiveCheck != null)
        {
            // The module's live checkbox is kept only as a hidden state holder, driven from the
            // shared setting.
            p.LiveCheck.Visible = false;
            p.LiveCheck.TabStop = false;
            LiveUpdateSetting.Changed += OnLiveSettingChanged;
            // The static Changed event would otherwise keep the closed form alive and keep
            // updating it.
            _form.Disposed += (_, _) => LiveUpdateSetting.Changed -= OnLiveSettingChanged;
        }
        CommandBar.Controls.Add(Commands, 0, 1);
        CommandBar.SetColumnSpan(Commands, 2);
    }

    // Captioned command cluster: a small muted label above the buttons names each purpose, so the footer
    // reads as grouped rather than a flat row.
    private Control Cluster(string captionKey, Control content)
    {
        var box = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0, S(2), 0, S(4)),
            BackColor = Color.Transparent,
        };
        box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        box.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var caption = new Label
        {
            Text = ChromeText.Get(captionKey), AutoSize = true, ForeColor = EvtenexBrand.Muted,
            BackColor = Color.Transparent, Font = new Font("Segoe UI", 8f),
            Margin = new Padding(S(1), 0, 0, S(2)),
        };
        box.Controls.Add(caption, 0, 0);
        box.Controls.Add(content, 0, 1);
        return box;
    }

    private void EnableCommands(bool enabled)
    {
        // The group rows are toggled rather than each button, so a disabled container grays out
        // all of its children at once.
        foreach (var row in _commandRows) row.Enabled = enabled;
    }

    /// <summary>
    /// Line breaks are removed and the parts are joined with single spaces, so a designer caption
    /// such as "Read\r\nfrom device" becomes "Read from device".
    /// </summary>
    private static string OneLine(string text) =>
        string.Join(" ", text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()));

    private Control BuildCenter()
    {
        // A plain Panel body (not a GroupBox caption, never a ContainerControl): the tab area owns the
        // module's chrome.
        var center = new Panel
        {
            Name = "shellCenter",
            Dock = DockStyle.Fill,
            Padding = new Padding(S(10), S(8), S(10), S(4)),
            BackColor = EvtenexBrand.Surface,
        };
        var tabs = _parts.Tabs;
        if (tabs != null)
        {
            Detach(tabs);
            tabs.Dock = DockStyle.Fill;
            tabs.Margin = Padding.Empty;
            // Pages without a Fill-docked child scroll.
            foreach (TabPage page in tabs.TabPages)
                if (!page.Controls.OfType<Control>().Any(c => c.Dock == DockStyle.Fill))
                    page.AutoScroll = true;
            var legacy = _parts.LegacyStatusGroup;
            if (legacy != null)
            {
                Detach(legacy);
                DiagnosticsPage = new TabPage(ChromeText.Get("Diagnostics")) { Name = "tabPageDiagnostics", AutoScroll = true };
                // The legacy group keeps its designer size and is placed at a fixed offset on the
                // scrolling page.
                legacy.Location = new Point(S(12), S(12));
                DiagnosticsPage.Controls.Add(legacy);
                tabs.TabPages.Add(DiagnosticsPage);
            }
            center.Controls.Add(tabs);
        }
        return center;
    }

    private void HideParts()
    {
        foreach (var c in _parts.Hidden ?? Array.Empty<Control>()) c.Visible = false;
    }

    /// <summary>
    /// Hides outer Panel/GroupBox/SplitContainer chrome left effectively empty after its controls were
    /// re-homed into the shell, so no empty bordered box floats around the docked content. The shell's own
    /// parts, the menu, the status strip and the banners are never touched.
    /// </summary>
    private void HideEmptyContainers()
    {
        foreach (var c in _form.Controls.Cast<Control>().ToList())
        {
            // Shell-owned and kept controls are skipped by reference; the body is skipped by its
            // name.
            if (c == Header || c == CommandBar || c == _parts.Menu || c == _parts.Status) continue;
            if (c.Name == "shellCenter") continue;
            if (_parts.Banners?.Contains(c) == true) continue;
            if (c is (Panel or GroupBox or SplitContainer) && IsEffectivelyEmpty(c)) c.Visible = false;
        }
    }

    /// <summary>
    /// A container counts as empty when every visible child is itself an empty Panel or GroupBox;
    /// any other visible control makes it non-empty. A container with no children is empty.
    /// </summary>
    private static bool IsEffectivelyEmpty(Control container)
    {
        foreach (Control child in container.Controls)
        {
            if (!child.Visible) continue;
            if (child is Panel or GroupBox)
            {
                if (IsEffectivelyEmpty(child)) continue;
                return false;
            }
            return false;
        }
        return true;
    }

    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }

    private void SizeForm(Control center)
    {
        var p = _parts;
        // A sizable frame with enabled boxes gives real maximize/restore buttons, while MinimumSize below
        // keeps the natural size as the floor (no clipping).
        _form.FormBorderStyle = FormBorderStyle.Sizable;
        _form.MaximizeBox = true;
        _form.MinimizeBox = true;
        // The shell's docked layout replaces the form's own scrolling.
        _form.AutoScroll = false;
        _form.AutoScrollMinSize = Size.Empty;
        // The width is the file cluster plus the action cluster, plus S(200) left for the badge,
        // plus the header padding, with S(560) as the floor.
        var headerWidth = (_headerLeft?.PreferredSize.Width ?? 0) + (_headerRight?.PreferredSize.Width ?? 0)
                          + S(200) + Header.Padding.Horizontal;
        headerWidth = Math.Max(headerWidth, S(560));

        var width = Math.Max(p.ContentMinimum.Width + center.Padding.Horizontal, headerWidth);
        // The height adds up every docked band: the body, the menu, the header, the status strip,
        // the command bar laid out at the final width, and the visible banners.
        var height = p.ContentMinimum.Height + center.Padding.Vertical
                     + (p.Menu?.Height ?? 0) + Header.Height + (p.Status?.Height ?? 0)
                     + CommandBar.GetPreferredSize(new Size(width, 0)).Height
                     + (p.Banners ?? Array.Empty<Control>()).Sum(b => b.Visible ? b.Height : 0);

        var client = new Size(width, height);
        var area = Screen.FromControl(_form).WorkingArea;
        var maxClient = new Size((int)(area.Width * 0.95), (int)(area.Height * 0.92));
        // The frame size is taken from the gap between the outer size and the client size, so the
        // content totals above can be converted into outer-form limits.
        var chrome = _form.Size - _form.ClientSize;
        var min = client + chrome;
        // The floor is the natural content size plus the frame, clamped to 95% × 92% of the
        // working area so a large module can still fit on a small screen. For example, if the
        // client is 900 × 700 and the frame is 16 × 39, the minimum size is 916 × 739.
        _form.MinimumSize = new Size(Math.Min(min.Width, maxClient.Width), Math.Min(min.Height, maxClient.Height));
        var initial = new Size((int)(area.Width * 0.64), (int)(area.Height * 0.84));
        // Width may grow up to 95% of the working area. Height is capped at the larger of the
        // natural height and 84% of the area, but never more than 92%.
        _form.MaximumSize = new Size(maxClient.Width, Math.Min(Math.Max(min.Height, initial.Height), maxClient.Height));
        // The initial client size is 64% × 84% of the working area, limited by the same maximum.
        // On a 1920 × 1040 working area that is 1228 × 873.
        _form.ClientSize = new Size(Math.Min(initial.Width, maxClient.Width), Math.Min(initial.Height, maxClient.Height));
    }

    /// <summary>Updates the header's Online/Offline badge with device identity.</summary>
    public void SetDevice(bool online, ushort sid, ushort bid, string name, string? firmware = null, string? statusText = null)
        => Badge.SetDevice(online, sid, bid, name, firmware, statusText);

    /// <summary>One-line footer status; hidden when empty.</summary>
    public void SetInfo(string? text)
    {
        if (_info == null) return;
        _info.Text = text ?? "";
        _info.Visible = !string.IsNullOrEmpty(text);
    }

    /// <summary>Busy mode: while an operation runs, the command buttons are disabled, the wait cursor shows and an online badge reports the activity.</summary>
    public void SetBusy(bool busy, string? text = null)
    {
        IsBusy = busy;
        // Commands are enabled only when not busy and the module policy allows them. Ending busy
        // mode therefore restores the module's last SetCommandsEnabled choice rather than forcing
        // the buttons on.
        EnableCommands(!busy && _commandsEnabled);
        _form.UseWaitCursor = busy;
        SetInfo(busy ? (text ?? ChromeText.Get("Working")) : null);
        // The badge shows activity only while the device is online; an offline badge never shows
        // as busy.
        Badge.SetBusy(busy && Badge.Online);
        if (!busy) QueueLiveSync();
    }

    /// <summary>Module-owned online/offline policy for the command buttons; distinct from busy mode.</summary>
    public void SetCommandsEnabled(bool enabled)
    {
        _commandsEnabled = enabled;
        // A disable request made while busy is remembered and applied when busy mode ends.
        EnableCommands(enabled && !IsBusy);
        // The live checkbox follows only real transitions of the enabled state, so repeated calls
        // with the same value queue nothing.
        if (enabled != _liveOnline)
        {
            _liveOnline = enabled;
            QueueLiveSync();
        }
    }

    private void OnLiveSettingChanged(object? sender, EventArgs e) => QueueLiveSync();

    private void QueueLiveSync()
    {
        // At most one sync is pending at a time: repeated calls from busy, enable and setting
        // changes collapse into one deferred update. A disposed form or a module without LiveCheck
        // does nothing.
        if (_parts.LiveCheck == null || _liveSyncQueued || _form.IsDisposed) return;
        // BeginInvoke needs a window handle, so before the handle exists the request waits on
        // HandleCreated and re-enters once it arrives. The flag stays set meanwhile, so later
        // calls add no second handler.
        if (!_form.IsHandleCreated)
        {
            _liveSyncQueued = true;
            _form.HandleCreated += (_, _) =>
            {
                _liveSyncQueued = false;
                QueueLiveSync();
            };
            return;
        }
        _liveSyncQueued = true;
        _form.BeginInvoke(new Action(() =>
        {
            _liveSyncQueued = false;
            var liveCheck = _parts.LiveCheck;
            // The state is checked again when the queued delegate runs, because the form, the
            // checkbox or busy mode may have changed in the meantime. A sync skipped while busy is
            // queued again by SetBusy(false).
            if (_form.IsDisposed || liveCheck == null || liveCheck.IsDisposed || IsBusy) return;
            // The hidden checkbox mirrors the preference for a connected module.
            var enabled = _liveOnline && LiveUpdateSetting.Enabled;
            if (liveCheck.Checked != enabled) liveCheck.Checked = enabled;
        }));
    }

    /// <summary>
    /// Adds Update Firmware to the module's menu: at the top of the Firmware menu, else at the end of the
    /// Communications menu, else on the menu bar itself. The tool works through the module's existing
    /// Modbus communicator.
    /// </summary>
    public void EnableFirmwareUpdate(IModbusCommunicator communicator, FirmwareUpdateTarget target, Action? afterUpdate = null)
    {
        var strip = _parts.Menu;
        if (strip == null) return;
        // Any earlier Update Firmware item and its separator are removed first, so calling this
        // again does not add duplicates.
        foreach (var item in strip.Items.Find("updateFirmwareToolStripMenuItem", true)) item.Owner?.Items.Remove(item);
        foreach (var item in strip.Items.Find("updateFirmwareToolStripMenuItemSeparator", true)) item.Owner?.Items.Remove(item);
        var update = new ToolStripMenuItem(ChromeText.Get("UpdateFirmware")) { Name = "updateFirmwareToolStripMenuItem" };
        update.Click += (_, _) =>
        {
            // Clicks during busy mode are ignored, so a firmware update cannot start while another
            // operation is using the communicator.
            if (IsBusy) return;
            using var form = new FirmwareUpdateForm(target, communicator);
            form.ShowDialog(_form);
            if (form.Updated) afterUpdate?.Invoke();
        };
        var separator = new ToolStripSeparator { Name = "updateFirmwareToolStripMenuItemSeparator" };
        if (strip.Items.Find("firmwareToolStripMenuItem", false).FirstOrDefault() is ToolStripMenuItem firmware)
        {
            firmware.DropDownItems.Insert(0, update);
            firmware.DropDownItems.Insert(1, separator);
            return;
        }
        if (strip.Items.Find("comunicacionesToolStripMenuItem", false).FirstOrDefault() is ToolStripMenuItem communications)
        {
            // In the Communications menu the separator comes first, so Update Firmware is set off
            // at the end.
            communications.DropDownItems.Add(separator);
            communications.DropDownItems.Add(update);
            return;
        }
        // Without either menu the item sits on the bar itself, with no separator.
        strip.Items.Add(update);
    }

    /// <summary>
    /// Close protection: only a close by the user or by the owner form is asked about; a language reload,
    /// Windows shutdown, the task manager or an application exit is never blocked. Unsaved edits can be
    /// saved first; a clean user close is confirmed.
    /// </summary>
    public bool HandleClosing(FormClosingEventArgs e, bool isDirty, bool reloadingForLanguage, Func<bool> saveOnClose)
    {
        // Language reloads pass straight through, because ConfirmLanguageChange has already asked
        // about unsaved edits.
        if (reloadingForLanguage) return true;
        if (e.CloseReason != CloseReason.UserClosing && e.CloseReason != CloseReason.FormOwnerClosing) return true;
        if (isDirty)
        {
            var answer = MessageBox.Show(_form, ChromeText.Get("UnsavedChanges"), ChromeText.Get("UnsavedChangesTitle"),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (answer == DialogResult.Cancel) { e.Cancel = true; return false; }
            // Choosing Yes only proceeds when the save actually wrote the file; a cancelled dialog
            // or a failed save keeps the form open.
            if (answer == DialogResult.Yes && !saveOnClose()) { e.Cancel = true; return false; }
            return true;
        }
        // An owner-driven close skips the plain confirmation; only a close by the user asks again.
        if (e.CloseReason == CloseReason.UserClosing && MessageBox.Show(_form, ChromeText.Get("ConfirmClose"), ChromeText.Get("ConfirmCloseTitle"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
        { e.Cancel = true; return false; }
        return true;
    }

    /// <summary>
    /// The modules' shared save handler: silent save to the open file, else a save dialog under the module's
    /// filter. Returns whether the file was written so the close handler can decide to proceed or cancel.
    /// </summary>
    public bool SaveOnClose(ref string? currentPath, Func<string, Task> saveAsync, string? filter = null, string? title = null)
    {
        var path = currentPath;
        if (string.IsNullOrEmpty(path))
        {
            using var dlg = new SaveFileDialog
            {
                Filter = filter ?? ChromeText.Get("ConfigFileFilter"),
                Title = title ?? ChromeText.Get("SaveConfigTitle"),
                DefaultExt = "cfg",
                AddExtension = true,
            };
            // Cancelling the dialog returns false, which the close handler treats as a reason to
            // keep the form open.
            if (dlg.ShowDialog(_form) != DialogResult.OK) return false;
            path = dlg.FileName;
        }
        try
        {
            // currentPath is updated only after a successful write, so a failed save leaves the
            // caller's path untouched.
            RunSync(() => saveAsync(path));
            currentPath = path;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(_form, string.Format(ChromeText.Get("SaveFailed"), ex.Message), ChromeText.Get("Error"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>Completes a module's async work synchronously without risking a captured-context deadlock on the UI thread (Task.Run).</summary>
    public static void RunSync(Func<Task> operation) => Task.Run(operation).GetAwaiter().GetResult();

    /// <summary>Confirms a language switch whose reload would discard unsaved edits.</summary>
    public static bool ConfirmLanguageChange(IWin32Window owner, bool isDirty)
        => !isDirty || MessageBox.Show(owner, ChromeText.Get("UnsavedChangesLanguage"), ChromeText.Get("ChangeLanguageTitle"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

    /// <summary>
    /// Language switch: confirm against unsaved edits, persist the choice, switch the culture, then let the
    /// module rebuild its labels under the new language.
    /// </summary>
    public bool SwitchLanguage(string? language, bool isDirty, ISettingsService settings, Action raiseLanguageChanged)
    {
        // An empty language or the current one changes nothing and reports false, so the module
        // does not reload.
        if (string.IsNullOrEmpty(language) || settings.UserLanguage == language) return false;
        if (!ConfirmLanguageChange(_form, isDirty)) return false;
        settings.UserLanguage = language;
        var culture = new CultureInfo(language);
        Thread.CurrentThread.CurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        // The default cultures also cover threads created later, such as the pool threads used by
        // RunSync.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        raiseLanguageChanged();
        return true;
    }

    private static readonly string[] CommandOrder =
    {
        "btnReadFromDevice", "btnSendConfigToDevice", "btnWriteToDevice",
        "btnDeviceSaveConfigEEPROM", "btnSaveEeprom",
        "btnDeviceForceReadEepromCfg", "btnLoadEeprom",
        "btnDeviceForceDefaults", "btnLoadDefaults",
        "button1", "btnAck", "btnAckAlarms", "btnExitConfigMode", "bttnShowCounters",
        "btnDeviceReset", "btnResetDevice",
        "btnBackupEEPROMToHex", "btnRestoreEEPROMFromHex",
    };

    // The footer's grouped clusters: each known command button belongs to a fixed group; any name not
    // listed falls to the device group. Keys are L10n keys reused as the cluster captions.
    private static readonly string[] GroupOrder = { "CmdGroupConfig", "CmdGroupMemory", "CmdGroupDevice", "CmdGroupBackup" };
    private static readonly Dictionary<string, string> CommandGroupOf = new()
    {
        ["btnReadFromDevice"] = "CmdGroupConfig", ["btnSendConfigToDevice"] = "CmdGroupConfig", ["btnWriteToDevice"] = "CmdGroupConfig",
        ["btnDeviceSaveConfigEEPROM"] = "CmdGroupMemory", ["btnSaveEeprom"] = "CmdGroupMemory",
        ["btnDeviceForceReadEepromCfg"] = "CmdGroupMemory", ["btnLoadEeprom"] = "CmdGroupMemory",
        ["btnDeviceForceDefaults"] = "CmdGroupMemory", ["btnLoadDefaults"] = "CmdGroupMemory",
        ["btnBackupEEPROMToHex"] = "CmdGroupBackup", ["btnRestoreEEPROMFromHex"] = "CmdGroupBackup",
    };
}
