/*
 * Runs one device module. It shows the parameter list of a firmware map chosen by the board's SID,
 * reads that list from the board and writes it back over Modbus holding registers, saves and opens
 * it as JSON, and samples a live register block once a second into trends. The constructor adds
 * the extra tabs, hands the form's controls to the module shell, and wires each button together
 * with its menu item to one handler. Device commands go through RunAsync, which keeps the shell
 * busy while they run and turns exceptions into message boxes. _model, _path and _dirty hold the
 * shared state: the connection, new, open, read and save paths replace or mark them, and
 * ShowParameters redraws the list from _model.
 */
using System.Globalization;
using System.Text.Json;
using JalmeZa.Core;
using JalmeZa.Core.Calibration;
using JalmeZa.Core.Firmware;
using JalmeZa.Core.Live;
using JalmeZa.Core.Logic;

namespace JalmeZaExample;

/// <summary>
/// The example module for the calibrating board: its parameters from the firmware map its SID
/// selects, its calibration and its live trends, on the library's module chrome.
/// </summary>
public sealed partial class ExampleForm : Form
{
    public const string DeviceName = "Example board";
    /// <summary>Calibration needs SID 10 or later.</summary>
    public const ushort MinCalibrationSid = 10;
    /// <summary>Live block: pickup 1 and 2 frequency (mHz, two words each), temperature (0.1 °C).</summary>
    private const ushort RegLive = 20, CoilRestart = 0;

    /// <summary>
    /// One catalogue for the whole process, built from this assembly for this device; every model
    /// below is created from it.
    /// </summary>
    private static readonly FirmwareMapCatalog Catalog = new(typeof(ExampleForm).Assembly, DeviceName);

    private readonly ExampleSettings _settings;
    private readonly TcpCommunicator _com;
    private readonly HelpPanelManager _help;
    private readonly TrendRecorder _recorder = new();
    private readonly LiveDefinition _live;
    /// <summary>
    /// One slot per trend signal, in the order f1, f2, temp; SampleAsync fills the slots and each
    /// signal's Read lambda returns its slot, with null meaning no reading.
    /// </summary>
    private readonly double?[] _liveValues = new double?[3];
    private readonly TrendView _trends;
    /// <summary>
    /// Ticks every 1000 ms; it starts on Load and is disposed on FormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _liveTimer = new() { Interval = 1000 };
    private ConfigurationModel _model;
    private string? _path;
    /// <summary>
    /// _sampling stops a tick from starting a read while the previous tick's read is still awaited.
    /// </summary>
    private bool _dirty, _sampling;

    public ModuleShell Shell { get; }
    /// <summary>Set when a language switch closed the form so that it is built again.</summary>
    public bool ReloadForLanguage { get; private set; }

    /// <summary>
    /// The order matters: the form's controls must exist before tabs and columns are added, and
    /// Shell must be attached before ShowConnection, which calls into it.
    /// </summary>
    public ExampleForm(ExampleSettings settings, TcpCommunicator com)
    {
        _settings = settings;
        _com = com;
        InitializeComponent();
        Text = "JalmeZa Example";
        Icon = EvtenexBrand.AppIcon;
        // SID 0 stands for no board, so the form opens on the catalogue's model for SID 0 until a
        // board connects.
        _model = Catalog.CreateModel(0);

        var calibrationPage = CalibrationPage.CreateTab(new CalibrationPage.Options
        {
            Communicator = () => _com,
            IsOnline = _com.GetConnectionStatus,
            Pickups = () => 2,
            MinSid = MinCalibrationSid,
            MinVersionText = $"SID {MinCalibrationSid}",
        });
        _live = new LiveDefinition
        {
            Signals =
            [
                new TrendSignal { Key = "f1", Name = () => L("Pickup 1 frequency", "Frecuencia del pickup 1"), Unit = "Hz", Decimals = 3, Group = "Pickups", DefaultOn = true, Read = () => _liveValues[0] },
                new TrendSignal { Key = "f2", Name = () => L("Pickup 2 frequency", "Frecuencia del pickup 2"), Unit = "Hz", Decimals = 3, Group = "Pickups", Read = () => _liveValues[1] },
                new TrendSignal { Key = "temp", Name = () => L("Board temperature", "Temperatura de la placa"), Unit = "°C", Decimals = 1, Group = L("Board", "Placa"), DefaultOn = true, Read = () => _liveValues[2] },
            ],
        };
        _trends = new TrendView(_live, _recorder);
        var trendsPage = new TabPage(ChromeText.Get("Trends")) { Name = "tabPageTrends" };
        trendsPage.Controls.Add(_trends);
        tabControl1.TabPages.AddRange([calibrationPage, trendsPage]);
        // Each column header is chosen by L from its English and Spanish text, with a width in
        // pixels.
        foreach (var (en, es, width) in new[] { ("Category", "Categoría", 100), ("Name", "Nombre", 260), ("Register", "Registro", 70), ("Type", "Tipo", 90), ("Value", "Valor", 90), ("Note", "Nota", 280) })
            listParameters.Columns.Add(L(en, es), width);
        ShowParameters();
        SetDirty(false);

        Shell = ModuleShell.Attach(this, new ModuleShellParts
        {
            Menu = menuStrip1, Status = statusStrip1, Tabs = tabControl1,
            NewButton = btnNew, OpenButton = btnLoadFromFile, SaveButton = btnSaveToFile, AboutButton = btnAbout,
            FileCaption = lblCurrentFileCaption, FileName = lblCurrentFile,
            ConnectButton = buttonConnect, DisconnectButton = buttonDisconnect, SettingsButton = buttonSettings,
            LiveCheck = cbLiveUpdate, CommandGroup = gbOnlineCommands, Progress = progressBar1,
        });
        // The BID list holds only the latest map's BID, or 0 when that map has none.
        Shell.EnableFirmwareUpdate(_com, new FirmwareUpdateTarget { DeviceName = DeviceName, Bids = [Catalog.Latest.Bid ?? 0], Mcu = "PIC18F46K22" });

        _help = new HelpPanelManager(this);
        _help.SetHelp(buttonConnect, L("Connects to the board over Modbus TCP and reads its SID and BID.", "Conecta con la placa por Modbus TCP y lee su SID y BID."));
        _help.SetHelp(calibrationPage, L("Calibrates the board's clock against a reference frequency on pickup 1.", "Calibra el reloj de la placa con una frecuencia de referencia en el pickup 1."));

        WireClick((_, _) => NewConfiguration(), btnNew, nuevoToolStripMenuItem);
        WireClick((_, _) => OpenConfiguration(), btnLoadFromFile, abrirToolStripMenuItem);
        WireClick((_, _) => SaveConfiguration(), btnSaveToFile, guardarToolStripMenuItem);
        WireClick((_, _) => ShowAbout(), btnAbout, acercaDeToolStripMenuItem);
        WireClick(async (_, _) => await RunAsync(ChromeText.Get("Connect"), _com.ConnectAsync), buttonConnect, conectarToolStripMenuItem);
        WireClick(async (_, _) => await RunAsync(ChromeText.Get("Disconnect"), _com.DisconnectAsync), buttonDisconnect, desconectarToolStripMenuItem);
        WireClick((_, _) => EditSettings(), buttonSettings, ajustesToolStripMenuItem);
        btnReadFromDevice.Click += async (_, _) => await RunAsync(ChromeText.Get("ReadFromDevice"), ReadFromDeviceAsync);
        btnSendConfigToDevice.Click += async (_, _) => await RunAsync(ChromeText.Get("SendToDevice"), SendToDeviceAsync);
        btnDeviceReset.Click += async (_, _) => await RunAsync(ChromeText.Get("RestartDevice"), RestartDeviceAsync);
        salirToolStripMenuItem.Click += (_, _) => Close();
        englishToolStripMenuItem.Checked = _settings.Language == "en";
        spanishToolStripMenuItem.Checked = _settings.Language == "es";
        englishToolStripMenuItem.Click += (_, _) => SwitchLanguage("en");
        spanishToolStripMenuItem.Click += (_, _) => SwitchLanguage("es");
        // Flips the help panel and copies the new state to the menu check, so the two cannot
        // disagree.
        showHelpPanelToolStripMenuItem.Click += (_, _) => showHelpPanelToolStripMenuItem.Checked = _help.Enabled = !_help.Enabled;

        _com.ConnectionStatusChanged += OnConnectionChanged;
        _com.StatusUpdated += OnStatusUpdated;
        _liveTimer.Tick += async (_, _) => await SampleAsync();
        Load += (_, _) => _liveTimer.Start();
        FormClosing += (_, e) => Shell.HandleClosing(e, _dirty, ReloadForLanguage, () => Shell.SaveOnClose(ref _path, SaveAsync));
        FormClosed += (_, _) =>
        {
            // The communicator outlives a form rebuilt for another language.
            _com.ConnectionStatusChanged -= OnConnectionChanged;
            _com.StatusUpdated -= OnStatusUpdated;
            _liveTimer.Dispose();
        };
        ShowConnection();
    }

    /// <summary>
    /// Spanish when the UI culture's two-letter code is "es", English otherwise; es-MX gives
    /// Spanish and fr-FR gives English.
    /// </summary>
    private static string L(string en, string es) => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? es : en;

    /// <summary>
    /// The button and the menu item share the same handler, so both run the same code.
    /// </summary>
    private static void WireClick(EventHandler handler, Button button, ToolStripItem item)
    {
        button.Click += handler;
        item.Click += handler;
    }

    /// <summary>
    /// BeginInvoke queues the update on the form's thread instead of running it inside the
    /// communicator's event.
    /// </summary>
    private void OnConnectionChanged(object? sender, bool online) => BeginInvoke(new Action(ShowConnection));

    private void OnStatusUpdated(object? sender, string text) => BeginInvoke(new Action(() => toolStripStatusLabel1.Text = text));

    private void ShowConnection()
    {
        var online = _com.GetConnectionStatus();
        var sid = online ? _com.GetSID() : (ushort)0;
        // The first catalogue version whose SID check passes; null leaves the version text out.
        var map = Catalog.Versions.FirstOrDefault(v => v.MatchesSid(sid));
        Shell.SetDevice(online, sid, online ? _com.GetBID() : (ushort)0, DeviceName, map is null ? null : "v" + map.Version);
        Shell.SetCommandsEnabled(online);
        buttonConnect.Enabled = conectarToolStripMenuItem.Enabled = !online;
        buttonDisconnect.Enabled = desconectarToolStripMenuItem.Enabled = online;
        toolStripStatusLabel1.Text = _com.GetStatusString();
        // A connected board gets the map of its own firmware, unless there is a configuration to keep.
        if (online && !_dirty && _path is null && _model.Version != Catalog.Resolve(sid).Version)
        {
            _model = Catalog.CreateModel(sid);
            ShowParameters();
        }
    }

    /// <summary>Runs a command in busy mode; a failure is shown, not thrown.</summary>
    private async Task RunAsync(string text, Func<Task> command)
    {
        // A second command is ignored while one runs, so two commands never share the progress bar
        // or the link.
        if (Shell.IsBusy) return;
        Shell.SetBusy(true, text + "…");
        try
        {
            // Any exception is caught below, and the finally block hides the progress bar and
            // clears busy mode whether the command succeeds or fails.
            await command();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, ChromeText.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            progressBar1.Visible = false;
            Shell.SetBusy(false);
        }
    }

    private void ShowProgress(int steps)
    {
        progressBar1.Maximum = steps;
        progressBar1.Value = 0;
        progressBar1.Visible = true;
    }

    private async Task ReadFromDeviceAsync()
    {
        // Builds a new model for the connected board's SID, and _model changes only after every
        // read succeeds; a read that throws leaves the old model on screen.
        var model = Catalog.CreateModel(_com.GetSID());
        ShowProgress(model.Parameters.Count);
        foreach (var p in model.Parameters)
        {
            var address = p.ModbusHoldingRegisterAddress;
            // A "uint" takes two registers and every other type takes one; a null answer becomes
            // an IOException, which RunAsync shows.
            var words = await _com.SafeMBM_ReadHoldingRegistersAsync(address, (ushort)(p.DataType == "uint" ? 2 : 1))
                ?? throw new IOException(string.Format(L("The board did not answer for register {0}.", "La placa no responde al registro {0}."), address));
            p.Value = p.DataType switch
            {
                "uint" => words[0] | (uint)words[1] << 16,
                "short" => unchecked((short)words[0]),
                _ => (object)words[0],
            };
            progressBar1.Value++;
        }
        _model = model;
        ShowParameters();
        // Values read from the board are not yet in any file, so the configuration counts as
        // unsaved.
        SetDirty(true);
    }

    private async Task SendToDeviceAsync()
    {
        // Only writable parameters are sent, and one register is written for each.
        var settings = _model.Parameters.Where(p => !p.IsReadOnly).ToList();
        ShowProgress(settings.Count);
        foreach (var p in settings)
        {
            var address = p.ModbusHoldingRegisterAddress;
            // The value becomes an int and then keeps its low 16 bits, so -1 is sent as 0xFFFF.
            if (!await _com.SafeMBM_WriteSingleRegisterAsync(address, unchecked((ushort)Convert.ToInt32(p.Value, CultureInfo.InvariantCulture))))
                throw new IOException(string.Format(L("The board refused register {0}.", "La placa rechaza el registro {0}."), address));
            progressBar1.Value++;
        }
    }

    private async Task RestartDeviceAsync()
    {
        if (!await _com.SafeMBM_WriteSingleCoilAsync(CoilRestart, true))
            throw new IOException(L("The board refused the restart.", "La placa rechaza el reinicio."));
        // The board answers nothing while it boots: connect again once it does.
        for (var attempt = 1; ; attempt++)
        {
            // Waits one second before each attempt. The filter swallows failures of attempts 1 to
            // 9, and the tenth failure goes up to RunAsync.
            await Task.Delay(1000);
            try
            {
                await _com.ConnectAsync();
                return;
            }
            catch (Exception) when (attempt < 10) { }
        }
    }

    /// <summary>One trend sample a second from the live block, while the live checkbox is on.</summary>
    private async Task SampleAsync()
    {
        // A tick that comes while a read is still awaited returns at once rather than starting a
        // second read.
        if (_sampling) return;
        _sampling = true;
        try
        {
            var live = cbLiveUpdate.Checked && _com.GetConnectionStatus();
            // Five words: two for each pickup frequency and one for the temperature; nothing is
            // read when the checkbox is off or the link is down.
            var r = live ? await _com.SafeMBM_ReadHoldingRegistersAsync(RegLive, 5) : null;
            // Low word first, in mHz: words 34464 and 1 give 100000 mHz, which is 100.0 Hz.
            _liveValues[0] = r is null ? null : (r[0] | (uint)r[1] << 16) / 1000.0;
            _liveValues[1] = r is null ? null : (r[2] | (uint)r[3] << 16) / 1000.0;
            // Signed tenths of a degree: 0xFF06 is -250, which gives -25.0 °C.
            _liveValues[2] = r is null ? null : unchecked((short)r[4]) / 10.0;
            // A sample is recorded even when not live, with null values and the live flag false.
            _recorder.Sample(_live.Signals, DateTime.Now, live);
            _trends.RefreshChart(live);
        }
        finally
        {
            _sampling = false;
        }
    }

    private void ShowParameters()
    {
        // The tab title carries the model's version, so the map in use can be seen.
        tabPageParameters.Text = L("Parameters", "Parámetros") + " · " + _model.Version;
        listParameters.BeginUpdate();
        listParameters.Items.Clear();
        foreach (var p in _model.Parameters)
            listParameters.Items.Add(new ListViewItem([p.Category, p.Name, p.ModbusHoldingRegisterAddress.ToString(CultureInfo.InvariantCulture),
                p.DataType + (p.IsReadOnly ? " (RO)" : ""), Convert.ToString(p.Value, CultureInfo.CurrentCulture) ?? "", p.Description ?? ""]));
        listParameters.EndUpdate();
    }

    private void SetDirty(bool dirty)
    {
        _dirty = dirty;
        // Shows the file name, or the not-saved text, with " *" added while there are unsaved
        // changes.
        lblCurrentFile.Text = (_path is null ? L("(not saved)", "(sin guardar)") : Path.GetFileName(_path)) + (dirty ? " *" : "");
    }

    private void NewConfiguration()
    {
        // Uses the connected board's SID, or 0 when offline, and drops the file path so the next
        // save asks again.
        _model = Catalog.CreateModel(_com.GetConnectionStatus() ? _com.GetSID() : (ushort)0);
        _path = null;
        ShowParameters();
        SetDirty(false);
    }

    private void OpenConfiguration()
    {
        using var dialog = new OpenFileDialog { Filter = ChromeText.Get("ConfigFileFilter") };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var saved = JsonSerializer.Deserialize<ConfigurationModel>(File.ReadAllText(dialog.FileName))!;
            // Finds the catalogue entry whose version matches the saved one; an unknown version
            // gives the Id "".
            var model = Catalog.CreateModel(Catalog.Versions.FirstOrDefault(v => v.Version == saved.Version)?.Id ?? "");
            // Stored values come back as JSON numbers; each takes its parameter's type again.
            foreach (var p in model.Parameters)
                if (saved.Parameters.FirstOrDefault(s => s.ModbusHoldingRegisterAddress == p.ModbusHoldingRegisterAddress)?.Value is JsonElement { ValueKind: JsonValueKind.Number } value)
                    p.Value = Convert.ChangeType(value.GetDouble(), p.Value!.GetType(), CultureInfo.InvariantCulture);
            (_model, _path) = (model, dialog.FileName);
            ShowParameters();
            SetDirty(false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, ChromeText.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SaveConfiguration()
    {
        // The unsaved mark is cleared only when SaveOnClose reports success; the path may be set
        // through the ref argument.
        if (Shell.SaveOnClose(ref _path, SaveAsync)) SetDirty(false);
    }

    private Task SaveAsync(string path)
    {
        // Writes indented JSON in one synchronous call and returns a finished task, to match the
        // save callback the shell expects.
        File.WriteAllText(path, JsonSerializer.Serialize(_model, new JsonSerializerOptions { WriteIndented = true }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The callback sets ReloadForLanguage before Close, so the closing handler and the caller both
    /// see that the form is being rebuilt.
    /// </summary>
    private void SwitchLanguage(string language)
        => Shell.SwitchLanguage(language, _dirty, _settings, () => { ReloadForLanguage = true; Close(); });

    private void ShowAbout() => AboutDialog.ShowAbout(this, "JalmeZa Example",
        string.Format(L("Example module for the calibrating board, Modbus TCP {0}:{1}", "Módulo de ejemplo para la placa calibradora, Modbus TCP {0}:{1}"), _settings.Host, _settings.Port));

    private void EditSettings()
    {
        using var dialog = new Form
        {
            Text = ChromeText.Get("ComSettings"), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(300, 112),
        };
        var host = new TextBox { Text = _settings.Host, Location = new Point(90, 12), Width = 196 };
        // The port is kept between 1 and 65535, the range of TCP ports.
        var port = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = _settings.Port, Location = new Point(90, 44), Width = 90 };
        var ok = new Button { Text = ChromeText.Get("Ok"), DialogResult = DialogResult.OK, Location = new Point(206, 76) };
        dialog.Controls.AddRange([new Label { Text = "Host", Location = new Point(12, 15), AutoSize = true }, host,
            new Label { Text = L("Port", "Puerto"), Location = new Point(12, 47), AutoSize = true }, port, ok]);
        dialog.AcceptButton = ok;
        EvtenexTheme.Apply(dialog);
        // Closing the dialog any other way than OK leaves the settings as they were.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        (_settings.Host, _settings.Port) = (host.Text.Trim(), (int)port.Value);
        _settings.Save();
    }
}
