using System.Drawing;
using System.Windows.Forms;

namespace K1W16Monitor.UI;

public partial class SettingsForm
{
    private System.ComponentModel.IContainer components = null;
    private ThemedTabControl tabs;
    private TabPage tabComm;
    private Label lblCommHint;
    private NumericUpDown numPoll;
    private Label lblPoll;
    private NumericUpDown numDelay;
    private Label lblDelay;
    private NumericUpDown numTimeout;
    private Label lblTimeout;
    private NumericUpDown numAddress;
    private Label lblAddress;
    private CheckBox chkAutoAddress;
    private ComboBox cmbStopBits;
    private Label lblStopBits;
    private ComboBox cmbParity;
    private Label lblParity;
    private ComboBox cmbBaud;
    private Label lblBaud;
    private Button btnRefreshPorts;
    private ComboBox cmbPort;
    private Label lblPort;
    private TabPage tabChannels;
    private DataGridView gridChannels;
    private DataGridViewCheckBoxColumn colLog;
    private DataGridViewTextBoxColumn colChannel;
    private DataGridViewTextBoxColumn colDeviceName;
    private DataGridViewTextBoxColumn colAlias;
    private Button btnAll;
    private Button btnNone;
    private Label lblAliasHint;
    private TabPage tabLog;
    private ComboBox cmbCsvFormat;
    private Label lblCsvFormat;
    private Label lblRetentionHint;
    private NumericUpDown numRetention;
    private Label lblRetention;
    private NumericUpDown numLogInterval;
    private Label lblLogInterval;
    private Button btnBrowse;
    private TextBox txtLogDir;
    private Label lblLogDir;
    private CheckBox chkLogEnabled;
    private TabPage tabTcp;
    private LinkLabel lnkMap;
    private Button btnFirewall;
    private Label lblFirewallHint;
    private CheckBox chkGatewayForceAddress;
    private CheckBox chkGatewayReadOnly;
    private Label lblModeHint;
    private RadioButton rbGateway;
    private RadioButton rbServer;
    private Label lblMode;
    private ComboBox cmbBind;
    private Label lblBind;
    private NumericUpDown numTcpPort;
    private Label lblTcpPort;
    private CheckBox chkTcpEnabled;
    private TabPage tabGeneral;
    private ComboBox cmbLanguage;
    private CheckBox chkCheckUpdates;
    private Label lblUpdateSource;
    private TextBox txtUpdateSource;
    private CheckBox chkAutoInstall;
    private Label lblUpdateInfo;
    private Label lblLanguage;
    private ComboBox cmbTheme;
    private Label lblTheme;
    private CheckBox chkStartMinimized;
    private CheckBox chkNotifyAlarms;
    private CheckBox chkStartWithWindows;
    private Button btnOk;
    private Button btnCancel;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tabs = new ThemedTabControl();
        tabComm = new TabPage();
        lblPort = new Label();
        cmbPort = new ComboBox();
        btnRefreshPorts = new Button();
        lblBaud = new Label();
        cmbBaud = new ComboBox();
        lblParity = new Label();
        cmbParity = new ComboBox();
        lblStopBits = new Label();
        cmbStopBits = new ComboBox();
        chkAutoAddress = new CheckBox();
        lblAddress = new Label();
        numAddress = new NumericUpDown();
        lblTimeout = new Label();
        numTimeout = new NumericUpDown();
        lblDelay = new Label();
        numDelay = new NumericUpDown();
        lblPoll = new Label();
        numPoll = new NumericUpDown();
        lblCommHint = new Label();
        tabChannels = new TabPage();
        gridChannels = new DataGridView();
        colLog = new DataGridViewCheckBoxColumn();
        colChannel = new DataGridViewTextBoxColumn();
        colDeviceName = new DataGridViewTextBoxColumn();
        colAlias = new DataGridViewTextBoxColumn();
        btnAll = new Button();
        btnNone = new Button();
        lblAliasHint = new Label();
        tabLog = new TabPage();
        chkLogEnabled = new CheckBox();
        lblLogDir = new Label();
        txtLogDir = new TextBox();
        btnBrowse = new Button();
        lblLogInterval = new Label();
        numLogInterval = new NumericUpDown();
        lblRetention = new Label();
        numRetention = new NumericUpDown();
        lblRetentionHint = new Label();
        lblCsvFormat = new Label();
        cmbCsvFormat = new ComboBox();
        tabTcp = new TabPage();
        chkTcpEnabled = new CheckBox();
        lblTcpPort = new Label();
        numTcpPort = new NumericUpDown();
        lblBind = new Label();
        cmbBind = new ComboBox();
        lblMode = new Label();
        rbServer = new RadioButton();
        rbGateway = new RadioButton();
        lblModeHint = new Label();
        chkGatewayReadOnly = new CheckBox();
        chkGatewayForceAddress = new CheckBox();
        lnkMap = new LinkLabel();
        btnFirewall = new Button();
        lblFirewallHint = new Label();
        tabGeneral = new TabPage();
        chkStartWithWindows = new CheckBox();
        chkStartMinimized = new CheckBox();
        chkNotifyAlarms = new CheckBox();
        lblTheme = new Label();
        cmbTheme = new ComboBox();
        lblLanguage = new Label();
        cmbLanguage = new ComboBox();
        chkCheckUpdates = new CheckBox();
        lblUpdateSource = new Label();
        txtUpdateSource = new TextBox();
        chkAutoInstall = new CheckBox();
        lblUpdateInfo = new Label();
        btnOk = new Button();
        btnCancel = new Button();
        tabs.SuspendLayout();
        tabComm.SuspendLayout();
        numPoll.BeginInit();
        numDelay.BeginInit();
        numTimeout.BeginInit();
        numAddress.BeginInit();
        tabChannels.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridChannels).BeginInit();
        tabLog.SuspendLayout();
        numRetention.BeginInit();
        numLogInterval.BeginInit();
        tabTcp.SuspendLayout();
        numTcpPort.BeginInit();
        tabGeneral.SuspendLayout();
        SuspendLayout();
        //
        // tabs
        //
        tabs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        tabs.Controls.Add(tabGeneral);
        tabs.Controls.Add(tabComm);
        tabs.Controls.Add(tabChannels);
        tabs.Controls.Add(tabLog);
        tabs.Controls.Add(tabTcp);
        tabs.ItemSize = new Size(120, 28);
        tabs.Location = new Point(12, 12);
        tabs.Name = "tabs";
        tabs.SelectedIndex = 0;
        tabs.Size = new Size(616, 452);
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.TabIndex = 0;
        //
        // tabComm
        //
        tabComm.Controls.Add(lblCommHint);
        tabComm.Controls.Add(numPoll);
        tabComm.Controls.Add(lblPoll);
        tabComm.Controls.Add(numDelay);
        tabComm.Controls.Add(lblDelay);
        tabComm.Controls.Add(numTimeout);
        tabComm.Controls.Add(lblTimeout);
        tabComm.Controls.Add(numAddress);
        tabComm.Controls.Add(lblAddress);
        tabComm.Controls.Add(chkAutoAddress);
        tabComm.Controls.Add(cmbStopBits);
        tabComm.Controls.Add(lblStopBits);
        tabComm.Controls.Add(cmbParity);
        tabComm.Controls.Add(lblParity);
        tabComm.Controls.Add(cmbBaud);
        tabComm.Controls.Add(lblBaud);
        tabComm.Controls.Add(btnRefreshPorts);
        tabComm.Controls.Add(cmbPort);
        tabComm.Controls.Add(lblPort);
        tabComm.Location = new Point(4, 32);
        tabComm.Name = "tabComm";
        tabComm.Padding = new Padding(12);
        tabComm.Size = new Size(608, 416);
        tabComm.TabIndex = 1;
        tabComm.Text = "RS485";
        //
        // lblPort
        //
        lblPort.Location = new Point(16, 22);
        lblPort.Name = "lblPort";
        lblPort.Size = new Size(190, 23);
        lblPort.TabIndex = 0;
        lblPort.Text = "Serial port";
        lblPort.TextAlign = ContentAlignment.MiddleLeft;
        //
        // cmbPort
        //
        cmbPort.Location = new Point(212, 22);
        cmbPort.Name = "cmbPort";
        cmbPort.Size = new Size(160, 23);
        cmbPort.TabIndex = 1;
        //
        // btnRefreshPorts
        //
        btnRefreshPorts.Location = new Point(380, 21);
        btnRefreshPorts.Name = "btnRefreshPorts";
        btnRefreshPorts.Size = new Size(100, 25);
        btnRefreshPorts.TabIndex = 2;
        btnRefreshPorts.Text = "Refresh";
        btnRefreshPorts.Click += btnRefreshPorts_Click;
        //
        // lblBaud
        //
        lblBaud.Location = new Point(16, 56);
        lblBaud.Name = "lblBaud";
        lblBaud.Size = new Size(190, 23);
        lblBaud.TabIndex = 3;
        lblBaud.Text = "Baud rate";
        lblBaud.TextAlign = ContentAlignment.MiddleLeft;
        //
        // cmbBaud
        //
        cmbBaud.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbBaud.Location = new Point(212, 56);
        cmbBaud.Name = "cmbBaud";
        cmbBaud.Size = new Size(160, 23);
        cmbBaud.TabIndex = 4;
        //
        // lblParity
        //
        lblParity.Location = new Point(16, 90);
        lblParity.Name = "lblParity";
        lblParity.Size = new Size(190, 23);
        lblParity.TabIndex = 5;
        lblParity.Text = "Parity";
        lblParity.TextAlign = ContentAlignment.MiddleLeft;
        //
        // cmbParity
        //
        cmbParity.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbParity.Location = new Point(212, 90);
        cmbParity.Name = "cmbParity";
        cmbParity.Size = new Size(160, 23);
        cmbParity.TabIndex = 6;
        //
        // lblStopBits
        //
        lblStopBits.Location = new Point(16, 124);
        lblStopBits.Name = "lblStopBits";
        lblStopBits.Size = new Size(190, 23);
        lblStopBits.TabIndex = 7;
        lblStopBits.Text = "Stop bits";
        lblStopBits.TextAlign = ContentAlignment.MiddleLeft;
        //
        // cmbStopBits
        //
        cmbStopBits.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbStopBits.Location = new Point(212, 124);
        cmbStopBits.Name = "cmbStopBits";
        cmbStopBits.Size = new Size(160, 23);
        cmbStopBits.TabIndex = 8;
        //
        // chkAutoAddress
        //
        chkAutoAddress.Location = new Point(212, 160);
        chkAutoAddress.Name = "chkAutoAddress";
        chkAutoAddress.Size = new Size(370, 23);
        chkAutoAddress.TabIndex = 9;
        chkAutoAddress.Text = "Automatic address (252)";
        chkAutoAddress.CheckedChanged += chkAutoAddress_CheckedChanged;
        //
        // lblAddress
        //
        lblAddress.Location = new Point(16, 190);
        lblAddress.Name = "lblAddress";
        lblAddress.Size = new Size(190, 23);
        lblAddress.TabIndex = 10;
        lblAddress.Text = "Modbus address";
        lblAddress.TextAlign = ContentAlignment.MiddleLeft;
        //
        // numAddress
        //
        numAddress.Location = new Point(212, 190);
        numAddress.Minimum = 1;
        numAddress.Maximum = 247;
        numAddress.Name = "numAddress";
        numAddress.Size = new Size(100, 23);
        numAddress.TabIndex = 11;
        numAddress.Value = 1;
        //
        // lblTimeout
        //
        lblTimeout.Location = new Point(16, 224);
        lblTimeout.Name = "lblTimeout";
        lblTimeout.Size = new Size(190, 23);
        lblTimeout.TabIndex = 12;
        lblTimeout.Text = "Response timeout (ms)";
        lblTimeout.TextAlign = ContentAlignment.MiddleLeft;
        //
        // numTimeout
        //
        numTimeout.Increment = new decimal(new int[] { 100, 0, 0, 0 });
        numTimeout.Location = new Point(212, 224);
        numTimeout.Minimum = 50;
        numTimeout.Maximum = 10000;
        numTimeout.Name = "numTimeout";
        numTimeout.Size = new Size(100, 23);
        numTimeout.TabIndex = 13;
        numTimeout.Value = 1000;
        //
        // lblDelay
        //
        lblDelay.Location = new Point(16, 258);
        lblDelay.Name = "lblDelay";
        lblDelay.Size = new Size(190, 23);
        lblDelay.TabIndex = 14;
        lblDelay.Text = "Delay between frames (ms)";
        lblDelay.TextAlign = ContentAlignment.MiddleLeft;
        //
        // numDelay
        //
        numDelay.Increment = new decimal(new int[] { 10, 0, 0, 0 });
        numDelay.Location = new Point(212, 258);
        numDelay.Maximum = 2000;
        numDelay.Name = "numDelay";
        numDelay.Size = new Size(100, 23);
        numDelay.TabIndex = 15;
        numDelay.Value = 20;
        //
        // lblPoll
        //
        lblPoll.Location = new Point(16, 292);
        lblPoll.Name = "lblPoll";
        lblPoll.Size = new Size(190, 23);
        lblPoll.TabIndex = 16;
        lblPoll.Text = "Read every (s)";
        lblPoll.TextAlign = ContentAlignment.MiddleLeft;
        //
        // numPoll
        //
        numPoll.Location = new Point(212, 292);
        numPoll.Minimum = 1;
        numPoll.Maximum = 3600;
        numPoll.Name = "numPoll";
        numPoll.Size = new Size(100, 23);
        numPoll.TabIndex = 17;
        numPoll.Value = 2;
        //
        // lblCommHint
        //
        lblCommHint.Location = new Point(16, 334);
        lblCommHint.Name = "lblCommHint";
        lblCommHint.Size = new Size(570, 64);
        lblCommHint.TabIndex = 18;
        lblCommHint.Tag = "muted";
        lblCommHint.Text = "8 data bits. Automatic address only with a single K1W16 on the bus.";
        //
        // tabLog
        //
        tabLog.Controls.Add(cmbCsvFormat);
        tabLog.Controls.Add(lblCsvFormat);
        tabLog.Controls.Add(lblRetentionHint);
        tabLog.Controls.Add(numRetention);
        tabLog.Controls.Add(lblRetention);
        tabLog.Controls.Add(numLogInterval);
        tabLog.Controls.Add(lblLogInterval);
        tabLog.Controls.Add(btnBrowse);
        tabLog.Controls.Add(txtLogDir);
        tabLog.Controls.Add(lblLogDir);
        tabLog.Controls.Add(chkLogEnabled);
        tabLog.Location = new Point(4, 32);
        tabLog.Name = "tabLog";
        tabLog.Padding = new Padding(12);
        tabLog.Size = new Size(608, 416);
        tabLog.TabIndex = 3;
        tabLog.Text = "Logging";
        //
        // chkLogEnabled
        //
        chkLogEnabled.Location = new Point(16, 18);
        chkLogEnabled.Name = "chkLogEnabled";
        chkLogEnabled.Size = new Size(570, 23);
        chkLogEnabled.TabIndex = 0;
        chkLogEnabled.Text = "Write CSV log files";
        //
        // lblLogDir
        //
        lblLogDir.Location = new Point(16, 52);
        lblLogDir.Name = "lblLogDir";
        lblLogDir.Size = new Size(190, 23);
        lblLogDir.TabIndex = 1;
        lblLogDir.Text = "Folder";
        lblLogDir.TextAlign = ContentAlignment.MiddleLeft;
        //
        // txtLogDir
        //
        txtLogDir.Location = new Point(212, 52);
        txtLogDir.Name = "txtLogDir";
        txtLogDir.Size = new Size(268, 23);
        txtLogDir.TabIndex = 2;
        //
        // btnBrowse
        //
        btnBrowse.Location = new Point(486, 51);
        btnBrowse.Name = "btnBrowse";
        btnBrowse.Size = new Size(100, 25);
        btnBrowse.TabIndex = 3;
        btnBrowse.Text = "Browse...";
        btnBrowse.Click += btnBrowse_Click;
        //
        // lblLogInterval
        //
        lblLogInterval.Location = new Point(16, 86);
        lblLogInterval.Name = "lblLogInterval";
        lblLogInterval.Size = new Size(190, 23);
        lblLogInterval.TabIndex = 4;
        lblLogInterval.Text = "Log every (s)";
        lblLogInterval.TextAlign = ContentAlignment.MiddleLeft;
        //
        // numLogInterval
        //
        numLogInterval.Location = new Point(212, 86);
        numLogInterval.Minimum = 1;
        numLogInterval.Maximum = 3600;
        numLogInterval.Name = "numLogInterval";
        numLogInterval.Size = new Size(100, 23);
        numLogInterval.TabIndex = 5;
        numLogInterval.Value = 10;
        //
        // lblRetention
        //
        lblRetention.Location = new Point(16, 120);
        lblRetention.Name = "lblRetention";
        lblRetention.Size = new Size(190, 23);
        lblRetention.TabIndex = 6;
        lblRetention.Text = "Keep files for (days)";
        lblRetention.TextAlign = ContentAlignment.MiddleLeft;
        //
        // numRetention
        //
        numRetention.Location = new Point(212, 120);
        numRetention.Maximum = 3650;
        numRetention.Name = "numRetention";
        numRetention.Size = new Size(100, 23);
        numRetention.TabIndex = 7;
        numRetention.Value = 90;
        //
        // lblRetentionHint
        //
        lblRetentionHint.Location = new Point(320, 120);
        lblRetentionHint.Name = "lblRetentionHint";
        lblRetentionHint.Size = new Size(266, 23);
        lblRetentionHint.TabIndex = 8;
        lblRetentionHint.Tag = "muted";
        lblRetentionHint.Text = "0 = never delete";
        lblRetentionHint.TextAlign = ContentAlignment.MiddleLeft;
        //
        // lblCsvFormat
        //
        lblCsvFormat.Location = new Point(16, 154);
        lblCsvFormat.Name = "lblCsvFormat";
        lblCsvFormat.Size = new Size(190, 23);
        lblCsvFormat.TabIndex = 9;
        lblCsvFormat.Text = "CSV format";
        lblCsvFormat.TextAlign = ContentAlignment.MiddleLeft;
        //
        // cmbCsvFormat
        //
        cmbCsvFormat.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbCsvFormat.Location = new Point(212, 154);
        cmbCsvFormat.Name = "cmbCsvFormat";
        cmbCsvFormat.Size = new Size(374, 23);
        cmbCsvFormat.TabIndex = 10;
        //
        // tabChannels
        //
        tabChannels.Controls.Add(lblAliasHint);
        tabChannels.Controls.Add(btnNone);
        tabChannels.Controls.Add(btnAll);
        tabChannels.Controls.Add(gridChannels);
        tabChannels.Location = new Point(4, 32);
        tabChannels.Name = "tabChannels";
        tabChannels.Padding = new Padding(12);
        tabChannels.Size = new Size(608, 416);
        tabChannels.TabIndex = 2;
        tabChannels.Text = "Channels";
        //
        // gridChannels
        //
        gridChannels.AllowUserToAddRows = false;
        gridChannels.AllowUserToDeleteRows = false;
        gridChannels.AllowUserToResizeColumns = false;
        gridChannels.AllowUserToResizeRows = false;
        gridChannels.BorderStyle = BorderStyle.FixedSingle;
        gridChannels.ColumnHeadersHeight = 26;
        gridChannels.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        gridChannels.Columns.AddRange(new DataGridViewColumn[] { colLog, colChannel, colDeviceName, colAlias });
        gridChannels.EditMode = DataGridViewEditMode.EditOnEnter;
        gridChannels.Location = new Point(16, 16);
        gridChannels.MultiSelect = false;
        gridChannels.Name = "gridChannels";
        gridChannels.RowHeadersVisible = false;
        gridChannels.RowTemplate.Height = 20;
        gridChannels.ScrollBars = ScrollBars.Vertical;
        gridChannels.SelectionMode = DataGridViewSelectionMode.CellSelect;
        gridChannels.Size = new Size(576, 350);
        gridChannels.TabIndex = 0;
        gridChannels.CurrentCellDirtyStateChanged += gridChannels_CurrentCellDirtyStateChanged;
        //
        // colLog
        //
        colLog.HeaderText = "Log";
        colLog.Name = "colLog";
        colLog.SortMode = DataGridViewColumnSortMode.NotSortable;
        colLog.Width = 70;
        //
        // colChannel
        //
        colChannel.HeaderText = "Channel";
        colChannel.Name = "colChannel";
        colChannel.ReadOnly = true;
        colChannel.SortMode = DataGridViewColumnSortMode.NotSortable;
        colChannel.Width = 90;
        //
        // colDeviceName
        //
        colDeviceName.HeaderText = "Name in the K1W16";
        colDeviceName.Name = "colDeviceName";
        colDeviceName.ReadOnly = true;
        colDeviceName.SortMode = DataGridViewColumnSortMode.NotSortable;
        colDeviceName.Width = 180;
        //
        // colAlias
        //
        colAlias.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        colAlias.HeaderText = "Display name";
        colAlias.MaxInputLength = AppSettings.MaxAliasLength;
        colAlias.Name = "colAlias";
        colAlias.SortMode = DataGridViewColumnSortMode.NotSortable;
        //
        // btnAll
        //
        btnAll.Location = new Point(16, 378);
        btnAll.Name = "btnAll";
        btnAll.Size = new Size(100, 25);
        btnAll.TabIndex = 1;
        btnAll.Text = "All";
        btnAll.Click += btnAll_Click;
        //
        // btnNone
        //
        btnNone.Location = new Point(122, 378);
        btnNone.Name = "btnNone";
        btnNone.Size = new Size(100, 25);
        btnNone.TabIndex = 2;
        btnNone.Text = "None";
        btnNone.Click += btnNone_Click;
        //
        // lblAliasHint
        //
        lblAliasHint.Location = new Point(234, 372);
        lblAliasHint.Name = "lblAliasHint";
        lblAliasHint.Size = new Size(358, 38);
        lblAliasHint.TabIndex = 3;
        lblAliasHint.Tag = "muted";
        lblAliasHint.Text = "Empty display name = the name set in the K1W16.";
        lblAliasHint.TextAlign = ContentAlignment.MiddleLeft;
        //
        // tabTcp
        //
        tabTcp.Controls.Add(lblFirewallHint);
        tabTcp.Controls.Add(btnFirewall);
        tabTcp.Controls.Add(lnkMap);
        tabTcp.Controls.Add(chkGatewayForceAddress);
        tabTcp.Controls.Add(chkGatewayReadOnly);
        tabTcp.Controls.Add(lblModeHint);
        tabTcp.Controls.Add(rbGateway);
        tabTcp.Controls.Add(rbServer);
        tabTcp.Controls.Add(lblMode);
        tabTcp.Controls.Add(cmbBind);
        tabTcp.Controls.Add(lblBind);
        tabTcp.Controls.Add(numTcpPort);
        tabTcp.Controls.Add(lblTcpPort);
        tabTcp.Controls.Add(chkTcpEnabled);
        tabTcp.Location = new Point(4, 32);
        tabTcp.Name = "tabTcp";
        tabTcp.Padding = new Padding(12);
        tabTcp.Size = new Size(608, 416);
        tabTcp.TabIndex = 4;
        tabTcp.Text = "Modbus TCP";
        //
        // chkTcpEnabled
        //
        chkTcpEnabled.Location = new Point(16, 18);
        chkTcpEnabled.Name = "chkTcpEnabled";
        chkTcpEnabled.Size = new Size(570, 23);
        chkTcpEnabled.TabIndex = 0;
        chkTcpEnabled.Text = "Enable Modbus TCP";
        chkTcpEnabled.CheckedChanged += chkTcpEnabled_CheckedChanged;
        //
        // lblTcpPort
        //
        lblTcpPort.Location = new Point(16, 52);
        lblTcpPort.Name = "lblTcpPort";
        lblTcpPort.Size = new Size(190, 23);
        lblTcpPort.TabIndex = 1;
        lblTcpPort.Text = "TCP port";
        lblTcpPort.TextAlign = ContentAlignment.MiddleLeft;
        //
        // numTcpPort
        //
        numTcpPort.Location = new Point(212, 52);
        numTcpPort.Minimum = 1;
        numTcpPort.Maximum = 65535;
        numTcpPort.Name = "numTcpPort";
        numTcpPort.Size = new Size(100, 23);
        numTcpPort.TabIndex = 2;
        numTcpPort.Value = 502;
        //
        // lblBind
        //
        lblBind.Location = new Point(16, 86);
        lblBind.Name = "lblBind";
        lblBind.Size = new Size(190, 23);
        lblBind.TabIndex = 3;
        lblBind.Text = "Listen on";
        lblBind.TextAlign = ContentAlignment.MiddleLeft;
        //
        // cmbBind
        //
        cmbBind.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbBind.Location = new Point(212, 86);
        cmbBind.Name = "cmbBind";
        cmbBind.Size = new Size(268, 23);
        cmbBind.TabIndex = 4;
        //
        // lblMode
        //
        lblMode.Location = new Point(16, 122);
        lblMode.Name = "lblMode";
        lblMode.Size = new Size(190, 23);
        lblMode.TabIndex = 5;
        lblMode.Text = "Mode";
        lblMode.TextAlign = ContentAlignment.MiddleLeft;
        //
        // rbServer
        //
        rbServer.Location = new Point(212, 122);
        rbServer.Name = "rbServer";
        rbServer.Size = new Size(374, 23);
        rbServer.TabIndex = 6;
        rbServer.Text = "Server";
        rbServer.CheckedChanged += rbMode_CheckedChanged;
        //
        // rbGateway
        //
        rbGateway.Location = new Point(212, 148);
        rbGateway.Name = "rbGateway";
        rbGateway.Size = new Size(374, 23);
        rbGateway.TabIndex = 7;
        rbGateway.Text = "Gateway";
        rbGateway.CheckedChanged += rbMode_CheckedChanged;
        //
        // lblModeHint
        //
        lblModeHint.Location = new Point(212, 176);
        lblModeHint.Name = "lblModeHint";
        lblModeHint.Size = new Size(374, 70);
        lblModeHint.TabIndex = 8;
        lblModeHint.Tag = "muted";
        lblModeHint.Text = "Mode description";
        //
        // chkGatewayReadOnly
        //
        chkGatewayReadOnly.Location = new Point(212, 252);
        chkGatewayReadOnly.Name = "chkGatewayReadOnly";
        chkGatewayReadOnly.Size = new Size(374, 23);
        chkGatewayReadOnly.TabIndex = 9;
        chkGatewayReadOnly.Text = "Gateway: forward reads only";
        //
        // chkGatewayForceAddress
        //
        chkGatewayForceAddress.Location = new Point(212, 278);
        chkGatewayForceAddress.Name = "chkGatewayForceAddress";
        chkGatewayForceAddress.Size = new Size(374, 23);
        chkGatewayForceAddress.TabIndex = 10;
        chkGatewayForceAddress.Text = "Gateway: always use the K1W16 address";
        //
        // lnkMap
        //
        lnkMap.Location = new Point(212, 320);
        lnkMap.Name = "lnkMap";
        lnkMap.Size = new Size(374, 23);
        lnkMap.TabIndex = 11;
        lnkMap.TabStop = true;
        lnkMap.Text = "Server mode register map";
        lnkMap.LinkClicked += lnkMap_LinkClicked;
        //
        // btnFirewall
        //
        btnFirewall.Location = new Point(212, 352);
        btnFirewall.Name = "btnFirewall";
        btnFirewall.Size = new Size(268, 27);
        btnFirewall.TabIndex = 12;
        btnFirewall.Text = "Allow in Windows Firewall...";
        btnFirewall.Click += btnFirewall_Click;
        //
        // lblFirewallHint
        //
        lblFirewallHint.Location = new Point(212, 382);
        lblFirewallHint.Name = "lblFirewallHint";
        lblFirewallHint.Size = new Size(380, 32);
        lblFirewallHint.TabIndex = 13;
        lblFirewallHint.Tag = "muted";
        lblFirewallHint.Text = "Needed for other computers to connect (asks for administrator permission).";
        //
        // tabGeneral
        //
        tabGeneral.Controls.Add(lblUpdateInfo);
        tabGeneral.Controls.Add(chkAutoInstall);
        tabGeneral.Controls.Add(txtUpdateSource);
        tabGeneral.Controls.Add(lblUpdateSource);
        tabGeneral.Controls.Add(chkCheckUpdates);
        tabGeneral.Controls.Add(cmbLanguage);
        tabGeneral.Controls.Add(lblLanguage);
        tabGeneral.Controls.Add(cmbTheme);
        tabGeneral.Controls.Add(lblTheme);
        tabGeneral.Controls.Add(chkNotifyAlarms);
        tabGeneral.Controls.Add(chkStartMinimized);
        tabGeneral.Controls.Add(chkStartWithWindows);
        tabGeneral.Location = new Point(4, 32);
        tabGeneral.Name = "tabGeneral";
        tabGeneral.Padding = new Padding(12);
        tabGeneral.Size = new Size(608, 416);
        tabGeneral.TabIndex = 0;
        tabGeneral.Text = "General";
        //
        // chkStartWithWindows
        //
        chkStartWithWindows.Location = new Point(16, 18);
        chkStartWithWindows.Name = "chkStartWithWindows";
        chkStartWithWindows.Size = new Size(570, 23);
        chkStartWithWindows.TabIndex = 0;
        chkStartWithWindows.Text = "Start with Windows";
        //
        // chkStartMinimized
        //
        chkStartMinimized.Location = new Point(16, 46);
        chkStartMinimized.Name = "chkStartMinimized";
        chkStartMinimized.Size = new Size(570, 23);
        chkStartMinimized.TabIndex = 1;
        chkStartMinimized.Text = "Start in the notification area (no window)";
        //
        // chkNotifyAlarms
        //
        chkNotifyAlarms.Location = new Point(16, 74);
        chkNotifyAlarms.Name = "chkNotifyAlarms";
        chkNotifyAlarms.Size = new Size(570, 23);
        chkNotifyAlarms.TabIndex = 2;
        chkNotifyAlarms.Text = "Notify channel alarms next to the clock";
        //
        // lblTheme
        //
        lblTheme.Location = new Point(16, 114);
        lblTheme.Name = "lblTheme";
        lblTheme.Size = new Size(190, 23);
        lblTheme.TabIndex = 3;
        lblTheme.Text = "Theme";
        lblTheme.TextAlign = ContentAlignment.MiddleLeft;
        //
        // cmbTheme
        //
        cmbTheme.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbTheme.Location = new Point(212, 114);
        cmbTheme.Name = "cmbTheme";
        cmbTheme.Size = new Size(200, 23);
        cmbTheme.TabIndex = 4;
        //
        // lblLanguage
        //
        lblLanguage.Location = new Point(16, 148);
        lblLanguage.Name = "lblLanguage";
        lblLanguage.Size = new Size(190, 23);
        lblLanguage.TabIndex = 5;
        lblLanguage.Text = "Language";
        lblLanguage.TextAlign = ContentAlignment.MiddleLeft;
        //
        // cmbLanguage
        //
        cmbLanguage.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbLanguage.Location = new Point(212, 148);
        cmbLanguage.Name = "cmbLanguage";
        cmbLanguage.Size = new Size(200, 23);
        cmbLanguage.TabIndex = 6;
        //
        // chkCheckUpdates
        //
        chkCheckUpdates.Location = new Point(16, 200);
        chkCheckUpdates.Name = "chkCheckUpdates";
        chkCheckUpdates.Size = new Size(570, 23);
        chkCheckUpdates.TabIndex = 7;
        chkCheckUpdates.Text = "Check for updates automatically";
        chkCheckUpdates.CheckedChanged += chkCheckUpdates_CheckedChanged;
        //
        // lblUpdateSource
        //
        lblUpdateSource.Location = new Point(16, 232);
        lblUpdateSource.Name = "lblUpdateSource";
        lblUpdateSource.Size = new Size(190, 23);
        lblUpdateSource.TabIndex = 8;
        lblUpdateSource.Text = "Update source";
        lblUpdateSource.TextAlign = ContentAlignment.MiddleLeft;
        //
        // txtUpdateSource
        //
        txtUpdateSource.Location = new Point(212, 232);
        txtUpdateSource.Name = "txtUpdateSource";
        txtUpdateSource.Size = new Size(374, 23);
        txtUpdateSource.TabIndex = 9;
        //
        // chkAutoInstall
        //
        chkAutoInstall.Location = new Point(212, 264);
        chkAutoInstall.Name = "chkAutoInstall";
        chkAutoInstall.Size = new Size(374, 23);
        chkAutoInstall.TabIndex = 10;
        chkAutoInstall.Text = "Install automatically (restarts for a few seconds)";
        //
        // lblUpdateInfo
        //
        lblUpdateInfo.Location = new Point(212, 294);
        lblUpdateInfo.Name = "lblUpdateInfo";
        lblUpdateInfo.Size = new Size(374, 80);
        lblUpdateInfo.TabIndex = 11;
        lblUpdateInfo.Tag = "muted";
        lblUpdateInfo.Text = "Version";
        //
        // btnOk
        //
        btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnOk.Location = new Point(422, 476);
        btnOk.Name = "btnOk";
        btnOk.Size = new Size(100, 30);
        btnOk.TabIndex = 1;
        btnOk.Tag = "primary";
        btnOk.Text = "OK";
        btnOk.Click += btnOk_Click;
        //
        // btnCancel
        //
        btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(528, 476);
        btnCancel.Name = "btnCancel";
        btnCancel.Size = new Size(100, 30);
        btnCancel.TabIndex = 2;
        btnCancel.Text = "Cancel";
        //
        // SettingsForm
        //
        AcceptButton = btnOk;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnCancel;
        ClientSize = new Size(640, 518);
        Controls.Add(btnCancel);
        Controls.Add(btnOk);
        Controls.Add(tabs);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SettingsForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Settings";
        tabs.ResumeLayout(false);
        tabComm.ResumeLayout(false);
        numPoll.EndInit();
        numDelay.EndInit();
        numTimeout.EndInit();
        numAddress.EndInit();
        tabChannels.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gridChannels).EndInit();
        tabLog.ResumeLayout(false);
        tabLog.PerformLayout();
        numRetention.EndInit();
        numLogInterval.EndInit();
        tabTcp.ResumeLayout(false);
        numTcpPort.EndInit();
        tabGeneral.ResumeLayout(false);
        tabGeneral.PerformLayout();
        ResumeLayout(false);
    }
}
