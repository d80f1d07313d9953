namespace K1W16Monitor.UI;

partial class MainForm
{
    private System.ComponentModel.IContainer components = null;

    private MenuStrip menuStrip;
    private ToolStripMenuItem mnuFile, mnuConnect, mnuDisconnect, mnuOpenLogs, mnuExit;
    private ToolStripSeparator mnuFileSep1, mnuFileSep2;
    private ToolStripMenuItem mnuView, mnuThemeSystem, mnuThemeLight, mnuThemeDark;
    private ToolStripMenuItem mnuTools, mnuSettings;
    private ToolStripMenuItem mnuHelp, mnuManual, mnuModbusMap, mnuCheckUpdates, mnuAbout;
    private ToolStripSeparator mnuHelpSep1;

    private Panel pnlToolbar;
    private StatusBadge lblLink;
    private ComboBox cmbRange;
    private Label lblRange;

    private Panel pnlBody;
    private StatTilesPanel tiles;
    private Panel pnlGap;
    private Panel pnlChartCard;
    private TemperatureChart chart;
    private Panel legendSeparator;
    private LegendTable legend;

    private StatusStrip statusStrip;
    private ToolStripStatusLabel lblStatusLink, lblStatusTcp, lblStatusLog;
    private System.Windows.Forms.Timer refreshTimer;

    /// <summary>Range presets: last 15 min, 1 h, 6 h, 12 h, 24 h, 7 d. Fallback 12 h.</summary>
    private static readonly int[] RangeMinutes = [15, 60, 360, 720, 1440, 10080];

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        menuStrip = new MenuStrip();
        mnuFile = new ToolStripMenuItem();
        mnuConnect = new ToolStripMenuItem();
        mnuDisconnect = new ToolStripMenuItem();
        mnuFileSep1 = new ToolStripSeparator();
        mnuOpenLogs = new ToolStripMenuItem();
        mnuFileSep2 = new ToolStripSeparator();
        mnuExit = new ToolStripMenuItem();
        mnuView = new ToolStripMenuItem();
        mnuThemeSystem = new ToolStripMenuItem();
        mnuThemeLight = new ToolStripMenuItem();
        mnuThemeDark = new ToolStripMenuItem();
        mnuTools = new ToolStripMenuItem();
        mnuSettings = new ToolStripMenuItem();
        mnuHelp = new ToolStripMenuItem();
        mnuManual = new ToolStripMenuItem();
        mnuModbusMap = new ToolStripMenuItem();
        mnuCheckUpdates = new ToolStripMenuItem();
        mnuHelpSep1 = new ToolStripSeparator();
        mnuAbout = new ToolStripMenuItem();
        pnlToolbar = new Panel();
        lblLink = new StatusBadge();
        cmbRange = new ComboBox();
        lblRange = new Label();
        pnlBody = new Panel();
        pnlChartCard = new Panel();
        chart = new TemperatureChart();
        legendSeparator = new Panel();
        legend = new LegendTable();
        pnlGap = new Panel();
        tiles = new StatTilesPanel();
        statusStrip = new StatusStrip();
        lblStatusLink = new ToolStripStatusLabel();
        lblStatusTcp = new ToolStripStatusLabel();
        lblStatusLog = new ToolStripStatusLabel();
        refreshTimer = new System.Windows.Forms.Timer(components);

        menuStrip.SuspendLayout();
        pnlToolbar.SuspendLayout();
        pnlBody.SuspendLayout();
        pnlChartCard.SuspendLayout();
        statusStrip.SuspendLayout();
        SuspendLayout();

        // ---- menuStrip ----
        menuStrip.Items.AddRange(new ToolStripItem[] { mnuFile, mnuView, mnuTools, mnuHelp });
        menuStrip.Location = new Point(0, 0);
        menuStrip.Name = "menuStrip";
        menuStrip.Padding = new Padding(8, 3, 0, 3);
        menuStrip.Size = new Size(1184, 25);
        menuStrip.TabIndex = 0;

        mnuFile.DropDownItems.AddRange(new ToolStripItem[] { mnuConnect, mnuDisconnect, mnuFileSep1, mnuOpenLogs, mnuFileSep2, mnuExit });
        mnuFile.Name = "mnuFile";
        mnuFile.Size = new Size(37, 19);
        mnuFile.Text = "&File";

        mnuConnect.Name = "mnuConnect";
        mnuConnect.Size = new Size(220, 22);
        mnuConnect.Text = "Connect";
        mnuConnect.Click += mnuConnect_Click;

        mnuDisconnect.Name = "mnuDisconnect";
        mnuDisconnect.Size = new Size(220, 22);
        mnuDisconnect.Text = "Disconnect";
        mnuDisconnect.Click += mnuDisconnect_Click;

        mnuFileSep1.Name = "mnuFileSep1";
        mnuFileSep1.Size = new Size(217, 6);

        mnuOpenLogs.Name = "mnuOpenLogs";
        mnuOpenLogs.Size = new Size(220, 22);
        mnuOpenLogs.Text = "Open log folder";
        mnuOpenLogs.Click += mnuOpenLogs_Click;

        mnuFileSep2.Name = "mnuFileSep2";
        mnuFileSep2.Size = new Size(217, 6);

        mnuExit.Name = "mnuExit";
        mnuExit.Size = new Size(220, 22);
        mnuExit.Text = "Exit";
        mnuExit.Click += mnuExit_Click;

        mnuView.DropDownItems.AddRange(new ToolStripItem[] { mnuThemeSystem, mnuThemeLight, mnuThemeDark });
        mnuView.Name = "mnuView";
        mnuView.Size = new Size(44, 19);
        mnuView.Text = "&View";

        mnuThemeSystem.Name = "mnuThemeSystem";
        mnuThemeSystem.Size = new Size(200, 22);
        mnuThemeSystem.Text = "Theme: as Windows";
        mnuThemeSystem.Click += mnuTheme_Click;

        mnuThemeLight.Name = "mnuThemeLight";
        mnuThemeLight.Size = new Size(200, 22);
        mnuThemeLight.Text = "Light theme";
        mnuThemeLight.Click += mnuTheme_Click;

        mnuThemeDark.Name = "mnuThemeDark";
        mnuThemeDark.Size = new Size(200, 22);
        mnuThemeDark.Text = "Dark theme";
        mnuThemeDark.Click += mnuTheme_Click;

        mnuTools.DropDownItems.AddRange(new ToolStripItem[] { mnuSettings });
        mnuTools.Name = "mnuTools";
        mnuTools.Size = new Size(46, 19);
        mnuTools.Text = "&Tools";

        mnuSettings.Name = "mnuSettings";
        mnuSettings.ShortcutKeys = Keys.Control | Keys.O;
        mnuSettings.Size = new Size(200, 22);
        mnuSettings.Text = "Settings...";
        mnuSettings.Click += mnuSettings_Click;

        mnuHelp.DropDownItems.AddRange(new ToolStripItem[] { mnuManual, mnuModbusMap, mnuCheckUpdates, mnuHelpSep1, mnuAbout });
        mnuHelp.Name = "mnuHelp";
        mnuHelp.Size = new Size(44, 19);
        mnuHelp.Text = "&Help";

        mnuManual.Name = "mnuManual";
        mnuManual.ShortcutKeys = Keys.F1;
        mnuManual.Size = new Size(220, 22);
        mnuManual.Text = "User manual";
        mnuManual.Click += mnuManual_Click;

        mnuCheckUpdates.Name = "mnuCheckUpdates";
        mnuCheckUpdates.Size = new Size(220, 22);
        mnuCheckUpdates.Text = "Check for updates";
        mnuCheckUpdates.Click += mnuCheckUpdates_Click;

        mnuHelpSep1.Name = "mnuHelpSep1";
        mnuHelpSep1.Size = new Size(217, 6);

        mnuModbusMap.Name = "mnuModbusMap";
        mnuModbusMap.Size = new Size(220, 22);
        mnuModbusMap.Text = "Modbus TCP server map";
        mnuModbusMap.Click += mnuModbusMap_Click;

        mnuAbout.Name = "mnuAbout";
        mnuAbout.Size = new Size(220, 22);
        mnuAbout.Text = "About";
        mnuAbout.Click += mnuAbout_Click;

        // ---- pnlToolbar ----
        pnlToolbar.Controls.Add(lblLink);
        pnlToolbar.Controls.Add(cmbRange);
        pnlToolbar.Controls.Add(lblRange);
        pnlToolbar.Dock = DockStyle.Top;
        pnlToolbar.Location = new Point(0, 25);
        pnlToolbar.Name = "pnlToolbar";
        pnlToolbar.Size = new Size(1184, 44);
        pnlToolbar.TabIndex = 1;

        lblLink.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblLink.Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
        lblLink.Location = new Point(724, 12);
        lblLink.Name = "lblLink";
        lblLink.Size = new Size(448, 22);
        lblLink.TabIndex = 2;
        lblLink.Text = "Connected";

        cmbRange.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbRange.Location = new Point(84, 11);
        cmbRange.Name = "cmbRange";
        cmbRange.Size = new Size(150, 23);
        cmbRange.TabIndex = 1;
        cmbRange.SelectedIndexChanged += cmbRange_SelectedIndexChanged;

        lblRange.AutoSize = true;
        lblRange.Location = new Point(14, 14);
        lblRange.Name = "lblRange";
        lblRange.Size = new Size(63, 15);
        lblRange.TabIndex = 0;
        lblRange.Tag = "secondary";
        lblRange.Text = "Time span:";

        // ---- pnlBody (card layout: tiles on top, chart card fills the rest) ----
        pnlBody.Controls.Add(pnlChartCard);
        pnlBody.Controls.Add(pnlGap);
        pnlBody.Controls.Add(tiles);
        pnlBody.Dock = DockStyle.Fill;
        pnlBody.Location = new Point(0, 69);
        pnlBody.Name = "pnlBody";
        pnlBody.Padding = new Padding(12, 4, 12, 12);
        pnlBody.Size = new Size(1184, 668);
        pnlBody.TabIndex = 2;

        // Unified card: chart on top, legend table below, one border around both.
        pnlChartCard.Controls.Add(chart);
        pnlChartCard.Controls.Add(legendSeparator);
        pnlChartCard.Controls.Add(legend);
        pnlChartCard.Dock = DockStyle.Fill;
        pnlChartCard.Location = new Point(12, 134);
        pnlChartCard.Name = "pnlChartCard";
        pnlChartCard.Padding = new Padding(1);
        pnlChartCard.Size = new Size(1160, 522);
        pnlChartCard.TabIndex = 2;

        chart.Dock = DockStyle.Fill;
        chart.Location = new Point(1, 1);
        chart.Name = "chart";
        chart.Size = new Size(1158, 341);
        chart.TabIndex = 0;

        legendSeparator.Dock = DockStyle.Bottom;
        legendSeparator.Location = new Point(1, 342);
        legendSeparator.Name = "legendSeparator";
        legendSeparator.Size = new Size(1158, 1);
        legendSeparator.TabIndex = 1;

        legend.Dock = DockStyle.Bottom;
        legend.Location = new Point(1, 343);
        legend.Name = "legend";
        legend.Size = new Size(1158, 178);
        legend.TabIndex = 2;
        legend.RowClicked += legend_RowClicked;

        pnlGap.Dock = DockStyle.Top;
        pnlGap.Location = new Point(12, 122);
        pnlGap.Name = "pnlGap";
        pnlGap.Size = new Size(1160, 12);
        pnlGap.TabIndex = 1;

        tiles.Dock = DockStyle.Top;
        tiles.Location = new Point(12, 4);
        tiles.Name = "tiles";
        tiles.Size = new Size(1160, 118);
        tiles.TabIndex = 0;

        // ---- statusStrip ----
        statusStrip.Items.AddRange(new ToolStripItem[] { lblStatusLink, lblStatusTcp, lblStatusLog });
        statusStrip.Location = new Point(0, 737);
        statusStrip.Name = "statusStrip";
        statusStrip.Size = new Size(1184, 24);
        statusStrip.TabIndex = 3;

        lblStatusLink.Name = "lblStatusLink";
        lblStatusLink.Padding = new Padding(4, 0, 12, 0);
        lblStatusLink.Size = new Size(100, 19);
        lblStatusLink.Text = "RS485";
        lblStatusTcp.Name = "lblStatusTcp";
        lblStatusTcp.Padding = new Padding(0, 0, 12, 0);
        lblStatusTcp.Size = new Size(100, 19);
        lblStatusTcp.Text = "Modbus TCP";
        lblStatusLog.Name = "lblStatusLog";
        lblStatusLog.Size = new Size(969, 19);
        lblStatusLog.Spring = true;
        lblStatusLog.Text = "Log";
        lblStatusLog.TextAlign = ContentAlignment.MiddleRight;

        refreshTimer.Interval = 1000;
        refreshTimer.Tick += refreshTimer_Tick;

        // ---- MainForm ----
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1184, 761);
        Controls.Add(pnlBody);
        Controls.Add(pnlToolbar);
        Controls.Add(statusStrip);
        Controls.Add(menuStrip);
        MainMenuStrip = menuStrip;
        MinimumSize = new Size(760, 560);
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Evtenex K1W16 Monitor";
        FormClosing += MainForm_FormClosing;

        menuStrip.ResumeLayout(false);
        menuStrip.PerformLayout();
        pnlToolbar.ResumeLayout(false);
        pnlToolbar.PerformLayout();
        pnlBody.ResumeLayout(false);
        pnlChartCard.ResumeLayout(false);
        statusStrip.ResumeLayout(false);
        statusStrip.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
