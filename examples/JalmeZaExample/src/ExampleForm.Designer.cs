namespace JalmeZaExample;

partial class ExampleForm
{
    // The controls a module form carries, named as ModuleShell and ChromeText expect; the shell
    // re-homes them into its header, footer and tabs, and ChromeText gives them their texts.
    private MenuStrip menuStrip1 = null!;
    private ToolStripMenuItem fileToolStripMenuItem = null!, nuevoToolStripMenuItem = null!, abrirToolStripMenuItem = null!,
        guardarToolStripMenuItem = null!, salirToolStripMenuItem = null!;
    private ToolStripMenuItem comunicacionesToolStripMenuItem = null!, conectarToolStripMenuItem = null!,
        desconectarToolStripMenuItem = null!, ajustesToolStripMenuItem = null!;
    private ToolStripMenuItem idiomaToolStripMenuItem = null!, englishToolStripMenuItem = null!, spanishToolStripMenuItem = null!;
    private ToolStripMenuItem ayudaToolStripMenuItem = null!, showHelpPanelToolStripMenuItem = null!, acercaDeToolStripMenuItem = null!;
    private StatusStrip statusStrip1 = null!;
    private ToolStripStatusLabel toolStripStatusLabel1 = null!;
    private Button btnNew = null!, btnLoadFromFile = null!, btnSaveToFile = null!, btnAbout = null!;
    private Label lblCurrentFileCaption = null!, lblCurrentFile = null!;
    private Button buttonConnect = null!, buttonDisconnect = null!, buttonSettings = null!;
    private CheckBox cbLiveUpdate = null!;
    private GroupBox gbOnlineCommands = null!;
    private Button btnReadFromDevice = null!, btnSendConfigToDevice = null!, btnDeviceReset = null!;
    private TabControl tabControl1 = null!;
    private TabPage tabPageParameters = null!;
    private ListView listParameters = null!;
    private ProgressBar progressBar1 = null!;

    private void InitializeComponent()
    {
        static ToolStripMenuItem Item(string name, string text, params ToolStripItem[] items)
        {
            var item = new ToolStripMenuItem(text) { Name = name };
            item.DropDownItems.AddRange(items);
            return item;
        }
        static Button Btn(string name, string text, int x, int y) => new() { Name = name, Text = text, Location = new Point(x, y), Size = new Size(110, 30) };

        SuspendLayout();
        fileToolStripMenuItem = Item(nameof(fileToolStripMenuItem), "File",
            nuevoToolStripMenuItem = Item(nameof(nuevoToolStripMenuItem), "New"),
            abrirToolStripMenuItem = Item(nameof(abrirToolStripMenuItem), "Open"),
            guardarToolStripMenuItem = Item(nameof(guardarToolStripMenuItem), "Save"),
            new ToolStripSeparator(),
            salirToolStripMenuItem = Item(nameof(salirToolStripMenuItem), "Exit"));
        comunicacionesToolStripMenuItem = Item(nameof(comunicacionesToolStripMenuItem), "Communications",
            conectarToolStripMenuItem = Item(nameof(conectarToolStripMenuItem), "Connect"),
            desconectarToolStripMenuItem = Item(nameof(desconectarToolStripMenuItem), "Disconnect"),
            ajustesToolStripMenuItem = Item(nameof(ajustesToolStripMenuItem), "Settings"));
        idiomaToolStripMenuItem = Item(nameof(idiomaToolStripMenuItem), "Language",
            englishToolStripMenuItem = Item(nameof(englishToolStripMenuItem), "English"),
            spanishToolStripMenuItem = Item(nameof(spanishToolStripMenuItem), "Spanish"));
        ayudaToolStripMenuItem = Item(nameof(ayudaToolStripMenuItem), "Help",
            showHelpPanelToolStripMenuItem = Item(nameof(showHelpPanelToolStripMenuItem), "Help panel"),
            acercaDeToolStripMenuItem = Item(nameof(acercaDeToolStripMenuItem), "About"));
        menuStrip1 = new MenuStrip { Name = nameof(menuStrip1) };
        menuStrip1.Items.AddRange([fileToolStripMenuItem, comunicacionesToolStripMenuItem, idiomaToolStripMenuItem, ayudaToolStripMenuItem]);

        toolStripStatusLabel1 = new ToolStripStatusLabel { Name = nameof(toolStripStatusLabel1) };
        statusStrip1 = new StatusStrip { Name = nameof(statusStrip1) };
        statusStrip1.Items.Add(toolStripStatusLabel1);

        btnNew = Btn(nameof(btnNew), "New", 12, 30);
        btnLoadFromFile = Btn(nameof(btnLoadFromFile), "Open", 128, 30);
        btnSaveToFile = Btn(nameof(btnSaveToFile), "Save", 244, 30);
        lblCurrentFileCaption = new Label { Name = nameof(lblCurrentFileCaption), Text = "Current file:", Location = new Point(360, 36), AutoSize = true };
        lblCurrentFile = new Label { Name = nameof(lblCurrentFile), Location = new Point(450, 36), AutoSize = true };
        btnAbout = Btn(nameof(btnAbout), "About", 840, 30);
        buttonConnect = Btn(nameof(buttonConnect), "Connect", 12, 66);
        buttonDisconnect = Btn(nameof(buttonDisconnect), "Disconnect", 128, 66);
        buttonSettings = Btn(nameof(buttonSettings), "Settings", 244, 66);
        cbLiveUpdate = new CheckBox { Name = nameof(cbLiveUpdate), Text = "Live update", Location = new Point(360, 72), AutoSize = true };

        btnReadFromDevice = Btn(nameof(btnReadFromDevice), "Read from device", 8, 20);
        btnSendConfigToDevice = Btn(nameof(btnSendConfigToDevice), "Send to device", 124, 20);
        btnDeviceReset = Btn(nameof(btnDeviceReset), "Restart device", 240, 20);
        gbOnlineCommands = new GroupBox { Name = nameof(gbOnlineCommands), Text = "Online commands", Location = new Point(12, 620), Size = new Size(360, 60) };
        gbOnlineCommands.Controls.AddRange([btnReadFromDevice, btnSendConfigToDevice, btnDeviceReset]);

        listParameters = new ListView { Name = nameof(listParameters), View = View.Details, FullRowSelect = true, GridLines = true, Dock = DockStyle.Fill };
        tabPageParameters = new TabPage("Parameters") { Name = nameof(tabPageParameters), UseVisualStyleBackColor = true };
        tabPageParameters.Controls.Add(listParameters);
        tabControl1 = new TabControl { Name = nameof(tabControl1), Location = new Point(12, 104), Size = new Size(960, 510) };
        tabControl1.TabPages.Add(tabPageParameters);

        progressBar1 = new ProgressBar { Name = nameof(progressBar1), Location = new Point(390, 640), Size = new Size(200, 10) };

        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(984, 700);
        Controls.AddRange([tabControl1, gbOnlineCommands, progressBar1, btnNew, btnLoadFromFile, btnSaveToFile, lblCurrentFileCaption,
            lblCurrentFile, btnAbout, buttonConnect, buttonDisconnect, buttonSettings, cbLiveUpdate, statusStrip1, menuStrip1]);
        MainMenuStrip = menuStrip1;
        Name = nameof(ExampleForm);
        StartPosition = FormStartPosition.CenterScreen;
        ResumeLayout(false);
        PerformLayout();
    }
}
