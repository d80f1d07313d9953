/*
 * Shows the application settings in a tabbed dialog and writes them back into the AppSettings
 * object the caller passed in. The constructor runs InitializeComponent, ScaleGrid, ApplyTexts and
 * LoadValues in that order: ApplyTexts fills the combo boxes and the sixteen channel rows, and
 * LoadValues then picks indices and cell values that depend on those items existing. The enable
 * and disable handlers are also called directly after loading, so dependent controls match the
 * loaded values. On OK, TryAccept checks the port and log folder before assigning anything, so a
 * failed check leaves the settings object untouched.
 */
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using K1W16Monitor.Device;

namespace K1W16Monitor.UI;

public partial class SettingsForm : Form
{
    /// <summary>
    /// The order here is the order of the cmbBaud items. A stored rate missing from this list is
    /// appended as an extra item by LoadValues.
    /// </summary>
    private static readonly int[] BaudRates =
    [
        1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200
    ];

    /// <summary>
    /// Must match the order of the three items added to cmbParity in ApplyTexts, because TryAccept
    /// indexes this array with SelectedIndex. The same holds for StopBitsOptions and cmbStopBits.
    /// </summary>
    private static readonly Parity[] Parities = [Parity.None, Parity.Even, Parity.Odd];
    private static readonly StopBits[] StopBitsOptions = [StopBits.One, StopBits.Two];

    /// <summary>
    /// The caller's own instance, changed in place by TryAccept and handed back through Result.
    /// </summary>
    private readonly AppSettings _s;
    private readonly Theme _theme;

    /// <summary>Settings edited by the user. Applied only when OK is pressed.</summary>
    public AppSettings Result => _s;

    /// <summary>
    /// firstRun opens the RS485 tab and puts a first-run line in front of the hint. This must come
    /// after ApplyTexts, which overwrites lblCommHint.Text.
    /// </summary>
    public SettingsForm(AppSettings settings, DeviceSnapshot snapshot, Theme theme, bool firstRun = false)
    {
        _s = settings;
        _theme = theme;
        InitializeComponent();
        ScaleGrid();
        ApplyTexts(snapshot);
        LoadValues();
        if (firstRun)
        {
            tabs.SelectedTab = tabComm;
            lblCommHint.Text = L.T("FirstRunHint") + "\n" + lblCommHint.Text;
        }
        // Theming runs last so it reaches every control and item created above.
        theme.Apply(this);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The title bar can only be styled once the window handle exists, which is why this runs
        // here and not in the constructor.
        _theme.ApplyTitleBar(this);
    }

    /// <summary>The grid is sized in pixels; the window itself is scaled by
    /// AutoScaleDimensions, so the rows must grow with the DPI. The scale is
    /// derived from that dimension (base 15).</summary>
    private void ScaleGrid()
    {
        // Max(1) keeps the grid from ever shrinking below its design size. For example, a height
        // of 30 gives scale 2, a 52 px header and rows of up to 40 px.
        float scale = Math.Max(1f, CurrentAutoScaleDimensions.Height / 15f);
        int headerHeight = (int)Math.Round(26f * scale);
        // Fill the area down to the buttons instead of leaving a blank gap.
        int fit = (gridChannels.Height - 2 - headerHeight) / 16;
        gridChannels.ColumnHeadersHeight = headerHeight;
        // The row height is the scaled 20 px, capped by fit and never below 16.
        gridChannels.RowTemplate.Height = Math.Max(16, Math.Min((int)Math.Round(20f * scale), fit));
        colLog.Width = (int)Math.Round(70f * scale);
        colChannel.Width = (int)Math.Round(90f * scale);
        colDeviceName.Width = (int)Math.Round(180f * scale);
    }

    private void ApplyTexts(DeviceSnapshot snapshot)
    {
        Text = L.T("SettingsTitle");
        tabComm.Text = L.T("TabComm");
        tabChannels.Text = L.T("TabChannels");
        tabLog.Text = L.T("TabLog");
        tabTcp.Text = L.T("TabTcp");
        tabGeneral.Text = L.T("TabGeneral");
        lblPort.Text = L.T("SetPort");
        btnRefreshPorts.Text = L.T("SetRefresh");
        lblBaud.Text = L.T("SetBaud");
        lblParity.Text = L.T("SetParity");
        lblStopBits.Text = L.T("SetStopBits");
        chkAutoAddress.Text = L.T("SetAutoAddress");
        lblAddress.Text = L.T("SetAddress");
        lblTimeout.Text = L.T("SetTimeout");
        lblDelay.Text = L.T("SetDelay");
        lblPoll.Text = L.T("SetPoll");
        lblCommHint.Text = L.T("SetCommHint");
        chkLogEnabled.Text = L.T("SetLogEnabled");
        lblLogDir.Text = L.T("SetLogDir");
        btnBrowse.Text = L.T("SetBrowse");
        lblLogInterval.Text = L.T("SetLogInterval");
        lblRetention.Text = L.T("SetRetention");
        lblRetentionHint.Text = L.T("SetRetentionHint");
        lblCsvFormat.Text = L.T("SetCsvFormat");
        colLog.HeaderText = L.T("ColLog");
        colChannel.HeaderText = L.T("ColChannel");
        colDeviceName.HeaderText = L.T("ColDeviceName");
        colAlias.HeaderText = L.T("ColAlias");
        lblAliasHint.Text = L.T("AliasHint");
        btnAll.Text = L.T("SetAll");
        btnNone.Text = L.T("SetNone");
        chkTcpEnabled.Text = L.T("SetTcpEnabled");
        lblTcpPort.Text = L.T("SetTcpPort");
        lblBind.Text = L.T("SetBind");
        lblMode.Text = L.T("SetMode");
        rbServer.Text = L.T("SetModeServer");
        rbGateway.Text = L.T("SetModeGateway");
        chkGatewayReadOnly.Text = L.T("SetGatewayReadOnly");
        chkGatewayForceAddress.Text = L.T("SetGatewayForce");
        lnkMap.Text = L.T("SetShowMap");
        btnFirewall.Text = L.T("SetFirewall");
        lblFirewallHint.Text = L.T("SetFirewallHint");
        chkNotifyAlarms.Text = L.T("SetNotifyAlarms");
        chkStartWithWindows.Text = L.T("SetStartWithWindows");
        chkStartMinimized.Text = L.T("SetStartMinimized");
        lblTheme.Text = L.T("SetTheme");
        lblLanguage.Text = L.T("SetLanguage");
        chkCheckUpdates.Text = L.T("SetCheckUpdates");
        lblUpdateSource.Text = L.T("SetUpdateSource");
        chkAutoInstall.Text = L.T("SetAutoInstall");
        lblUpdateInfo.Text = L.F("SetUpdateInfo", UpdateService.CurrentVersion);
        btnOk.Text = L.T("Ok");
        btnCancel.Text = L.T("Cancel");

        // Item order must match Parities; the stop-bit items likewise match StopBitsOptions.
        cmbParity.Items.AddRange([L.T("ParityNone"), L.T("ParityEven"), L.T("ParityOdd")]);
        cmbStopBits.Items.AddRange(["1", "2"]);
        foreach (int baud in BaudRates)
        {
            cmbBaud.Items.Add(baud.ToString());
        }
        // Item positions are cast directly to and from the CsvFormat and ThemeMode enums, so they
        // must follow the enum values.
        cmbCsvFormat.Items.AddRange([L.T("CsvRegional"), L.T("CsvStandard")]);
        cmbTheme.Items.AddRange([L.T("ThemeSystem"), L.T("ThemeLight"), L.T("ThemeDark")]);
        // Positions 0, 1 and 2 map to "", "es" and "en" in LoadValues and TryAccept.
        cmbLanguage.Items.AddRange([L.T("LanguageAuto"), "Español", "English"]);

        for (int channel = 1; channel <= 16; channel++)
        {
            // The snapshot is indexed from zero, while channels are numbered from 1.
            ChannelState state = snapshot.Channels[channel - 1];
            string name = state.Name.Length > 0 ? state.Name : "—";
            // The disabled suffix is added only while the link is Connected.
            if (snapshot.Link == LinkStatus.Connected && !state.Enabled)
            {
                name += " " + L.T("DisabledSuffix");
            }
            // Cell order is Log, Channel, device name, alias. The log flag and alias are filled in
            // later by LoadValues.
            gridChannels.Rows.Add(false, L.F("ChannelN", channel), name, "");
        }
    }

    private void LoadValues()
    {
        FillPorts();
        // cmbPort is editable, so a saved port that is not currently present still appears as
        // typed text.
        cmbPort.Text = _s.PortName;
        // For 9600 this selects index 3. An unknown rate such as 250000 first selects index 0 and
        // is then appended and selected below.
        cmbBaud.SelectedIndex = Math.Max(0, Array.IndexOf(BaudRates, _s.BaudRate));
        if (Array.IndexOf(BaudRates, _s.BaudRate) < 0)
        {
            cmbBaud.Items.Add(_s.BaudRate.ToString());
            cmbBaud.SelectedIndex = cmbBaud.Items.Count - 1;
        }
        // A value missing from the array falls back to index 0, which is None parity or one stop
        // bit.
        cmbParity.SelectedIndex = Math.Max(0, Array.IndexOf(Parities, _s.Parity));
        cmbStopBits.SelectedIndex = Math.Max(0, Array.IndexOf(StopBitsOptions, _s.StopBits));
        chkAutoAddress.Checked = _s.AutoAddress;
        numAddress.Value = Math.Clamp(_s.SlaveAddress, (byte)1, (byte)247);
        numTimeout.Value = _s.ResponseTimeoutMs;
        numDelay.Value = _s.InterFrameDelayMs;
        numPoll.Value = _s.PollIntervalSeconds;
        // Setting Checked to its current value raises no event, so the handler is called directly
        // to sync numAddress.
        chkAutoAddress_CheckedChanged(null, EventArgs.Empty);

        chkLogEnabled.Checked = _s.LogEnabled;
        txtLogDir.Text = _s.LogDirectory;
        numLogInterval.Value = _s.LogIntervalSeconds;
        numRetention.Value = _s.RetentionDays;
        cmbCsvFormat.SelectedIndex = (int)_s.CsvFormat;

        // Row index 0 to 15 corresponds to channels 1 to 16.
        foreach (DataGridViewRow row in gridChannels.Rows)
        {
            int channel = row.Index + 1;
            row.Cells[colLog.Index].Value = _s.LoggedChannels.Contains(channel);
            row.Cells[colAlias.Index].Value = _s.AliasOf(channel);
        }

        chkTcpEnabled.Checked = _s.TcpEnabled;
        numTcpPort.Value = _s.TcpPort;
        // Reads _s.TcpBindAddress to choose the selected entry.
        FillBindAddresses();
        // If TcpMode is neither value, neither button is checked, and TryAccept will then store
        // Server.
        rbServer.Checked = _s.TcpMode == TcpMode.Server;
        rbGateway.Checked = _s.TcpMode == TcpMode.Gateway;
        chkGatewayReadOnly.Checked = _s.GatewayReadOnly;
        chkGatewayForceAddress.Checked = _s.GatewayForceAddress;
        // Enables or disables the TCP controls, then refreshes the mode hint and the gateway
        // options.
        chkTcpEnabled_CheckedChanged(null, EventArgs.Empty);

        chkStartWithWindows.Checked = _s.StartWithWindows;
        chkStartMinimized.Checked = _s.StartMinimized;
        chkNotifyAlarms.Checked = _s.NotifyAlarms;
        cmbTheme.SelectedIndex = (int)_s.Theme;
        cmbLanguage.SelectedIndex = _s.Language switch { "es" => 1, "en" => 2, _ => 0 };
        chkCheckUpdates.Checked = _s.CheckUpdates;
        txtUpdateSource.Text = _s.UpdateSource;
        chkAutoInstall.Checked = _s.AutoInstallUpdates;
        // Syncs chkAutoInstall for the same reason as the auto-address call above.
        chkCheckUpdates_CheckedChanged(null, EventArgs.Empty);
    }

    private void FillPorts()
    {
        // The current text is kept across Clear, so a typed or saved port name survives a refresh.
        string current = cmbPort.Text;
        cmbPort.Items.Clear();
        string[] names;
        try
        {
            names = SerialPort.GetPortNames();
        }
        catch (Exception)
        {
            // If enumeration fails, the list is left empty and a port name can still be typed.
            names = [];
        }
        // Duplicates are removed, and sorting by length first puts COM2 before COM10.
        foreach (string name in names.Distinct().OrderBy(p => p.Length).ThenBy(p => p))
        {
            cmbPort.Items.Add(name);
        }
        cmbPort.Text = current;
    }

    private void FillBindAddresses()
    {
        cmbBind.Items.Clear();
        // The two fixed entries always come first.
        cmbBind.Items.Add(new BindItem("0.0.0.0", L.T("BindAll")));
        cmbBind.Items.Add(new BindItem("127.0.0.1", L.T("BindLocal")));
        try
        {
            // Only interfaces that are up and their non-loopback IPv4 addresses are listed.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up))
            {
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses
                             .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                         && !IPAddress.IsLoopback(a.Address)))
                {
                    cmbBind.Items.Add(new BindItem(address.Address.ToString(), $"{address.Address} ({nic.Name})"));
                }
            }
        }
        catch (NetworkInformationException)
        {
            // No interface information: the two fixed options remain available.
        }
        // Matching is by address string. A saved address not found among the entries is appended
        // with a marker, so it is shown and kept instead of silently replaced.
        var current = cmbBind.Items.Cast<BindItem>().FirstOrDefault(i => i.Address == _s.TcpBindAddress);
        if (current == null)
        {
            current = new BindItem(_s.TcpBindAddress, _s.TcpBindAddress + " " + L.T("BindMissing"));
            cmbBind.Items.Add(current);
        }
        cmbBind.SelectedItem = current;
    }

    private void chkCheckUpdates_CheckedChanged(object? sender, EventArgs e)
    {
        chkAutoInstall.Enabled = chkCheckUpdates.Checked;
    }

    private void chkAutoAddress_CheckedChanged(object? sender, EventArgs e)
    {
        numAddress.Enabled = !chkAutoAddress.Checked;
    }

    private void chkTcpEnabled_CheckedChanged(object? sender, EventArgs e)
    {
        // Every control on the TCP tab follows the checkbox, except the checkbox itself and the
        // register-map link, which stays usable.
        foreach (Control control in tabTcp.Controls)
        {
            if (control != chkTcpEnabled && control != lnkMap)
            {
                control.Enabled = chkTcpEnabled.Checked;
            }
        }
        // Re-applies the narrower gateway rule on top of the blanket enable above.
        rbMode_CheckedChanged(null, EventArgs.Empty);
    }

    private void rbMode_CheckedChanged(object? sender, EventArgs e)
    {
        lblModeHint.Text = rbGateway.Checked ? L.T("ModeGatewayHint") : L.T("ModeServerHint");
        // The two gateway options are usable only when TCP is on and Gateway mode is chosen. Both
        // radio buttons are wired here, so a mode switch runs this twice with the same result.
        chkGatewayReadOnly.Enabled = chkGatewayForceAddress.Enabled = chkTcpEnabled.Checked && rbGateway.Checked;
    }

    private void btnRefreshPorts_Click(object? sender, EventArgs e)
    {
        FillPorts();
    }

    private void btnAll_Click(object? sender, EventArgs e)
    {
        SetAllLogged(true);
    }

    private void btnNone_Click(object? sender, EventArgs e)
    {
        SetAllLogged(false);
    }

    private void SetAllLogged(bool value)
    {
        // Ends any edit in progress first, so a cell in edit mode does not keep its uncommitted
        // value over the new one.
        gridChannels.EndEdit();
        foreach (DataGridViewRow row in gridChannels.Rows)
        {
            row.Cells[colLog.Index].Value = value;
        }
    }

    /// <summary>
    /// A null or unset cell counts as not logged.
    /// </summary>
    private bool IsLogged(int row) => gridChannels.Rows[row].Cells[colLog.Index].Value is true;

    /// <summary>Commits a click on a checkbox cell without requiring a second click.</summary>
    private void gridChannels_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
    {
        // Only checkbox cells are committed immediately; alias text commits in the normal way.
        if (gridChannels.CurrentCell is DataGridViewCheckBoxCell)
        {
            gridChannels.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    private void btnBrowse_Click(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new()
        {
            SelectedPath = txtLogDir.Text,
            Description = L.T("SetLogDir")
        };
        // On cancel the folder text is left unchanged.
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            txtLogDir.Text = dialog.SelectedPath;
        }
    }

    private void lnkMap_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        using ModbusMapForm map = new(_theme);
        map.ShowDialog(this);
    }

    private void btnFirewall_Click(object? sender, EventArgs e)
    {
        UseWaitCursor = true;
        WindowsFirewall.Result result;
        string message;
        try
        {
            // The finally block clears the wait cursor even if this call throws.
            result = WindowsFirewall.AllowInbound((int)numTcpPort.Value, out message);
        }
        finally
        {
            UseWaitCursor = false;
        }
        // Results other than Ok and Failed show no message.
        switch (result)
        {
            case WindowsFirewall.Result.Ok:
                MessageBox.Show(this, L.F("FirewallOk", "Evtenex K1W16 Monitor"), Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                break;
            case WindowsFirewall.Result.Failed:
                MessageBox.Show(this, L.F("FirewallFailed", message ?? ""), Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                break;
        }
    }

    private void btnOk_Click(object? sender, EventArgs e)
    {
        // On failure the dialog stays open, with Fail already having shown the problem.
        if (!TryAccept())
        {
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Validates the form and copies the values into the result object.</summary>
    internal bool TryAccept()
    {
        string port = cmbPort.Text.Trim();
        if (port.Length == 0)
        {
            Fail(tabComm, cmbPort, L.T("ValidPort"));
            return false;
        }

        string logDir = txtLogDir.Text.Trim();
        // The folder is checked only when logging is on. It is resolved to a full path and created
        // if missing; an empty path fails here.
        if (chkLogEnabled.Checked)
        {
            try
            {
                logDir = Path.GetFullPath(logDir);
                Directory.CreateDirectory(logDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Fail(tabLog, txtLogDir, L.F("ValidLogDir", ex.Message));
                return false;
            }
        }

        // Assignment starts only after every check has passed.
        _s.PortName = port;
        // Parsing the item text rather than using the index also handles an appended non-standard
        // rate.
        _s.BaudRate = int.Parse(cmbBaud.SelectedItem!.ToString()!);
        _s.Parity = Parities[cmbParity.SelectedIndex];
        _s.StopBits = StopBitsOptions[cmbStopBits.SelectedIndex];
        _s.AutoAddress = chkAutoAddress.Checked;
        _s.SlaveAddress = (byte)numAddress.Value;
        _s.ResponseTimeoutMs = (int)numTimeout.Value;
        _s.InterFrameDelayMs = (int)numDelay.Value;
        _s.PollIntervalSeconds = (int)numPoll.Value;

        _s.LogEnabled = chkLogEnabled.Checked;
        // An empty folder keeps the previous LogDirectory. With logging off, a non-empty path is
        // stored as typed, without being resolved.
        if (logDir.Length > 0)
        {
            _s.LogDirectory = logDir;
        }
        _s.LogIntervalSeconds = (int)numLogInterval.Value;
        _s.RetentionDays = (int)numRetention.Value;
        _s.CsvFormat = (CsvFormat)cmbCsvFormat.SelectedIndex;

        // Commits an alias still being typed, so it is included below.
        gridChannels.EndEdit();
        // Stores 1-based channel numbers of the ticked rows.
        _s.LoggedChannels = Enumerable.Range(1, 16).Where(ch => IsLogged(ch - 1)).ToList();
        // Always one trimmed entry per row (sixteen in all), with an empty cell stored as "".
        _s.ChannelAliases = gridChannels.Rows.Cast<DataGridViewRow>()
            .Select(r => (r.Cells[colAlias.Index].Value as string ?? "").Trim())
            .ToList();

        _s.TcpEnabled = chkTcpEnabled.Checked;
        _s.TcpPort = (int)numTcpPort.Value;
        // Falls back to all interfaces when nothing is selected.
        _s.TcpBindAddress = (cmbBind.SelectedItem as BindItem)?.Address ?? "0.0.0.0";
        _s.TcpMode = rbGateway.Checked ? TcpMode.Gateway : TcpMode.Server;
        _s.GatewayReadOnly = chkGatewayReadOnly.Checked;
        _s.GatewayForceAddress = chkGatewayForceAddress.Checked;

        _s.StartWithWindows = chkStartWithWindows.Checked;
        _s.StartMinimized = chkStartMinimized.Checked;
        _s.NotifyAlarms = chkNotifyAlarms.Checked;
        _s.Theme = (ThemeMode)cmbTheme.SelectedIndex;
        _s.Language = cmbLanguage.SelectedIndex switch { 1 => "es", 2 => "en", _ => "" };
        _s.CheckUpdates = chkCheckUpdates.Checked;
        _s.UpdateSource = txtUpdateSource.Text.Trim();
        _s.AutoInstallUpdates = chkAutoInstall.Checked;
        return true;
    }

    private void Fail(TabPage page, Control control, string message)
    {
        // The tab is switched first because a control on a hidden tab cannot take focus.
        tabs.SelectedTab = page;
        control.Focus();
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// ToString supplies the text shown in cmbBind, while Address is the value that gets stored.
    /// </summary>
    private sealed record BindItem(string Address, string Text)
    {
        public override string ToString() => Text;
    }
}
