/*
 * Dialog that updates a device's firmware from either a published release in the repository index
 * or a local file, sent over the communicator's firmware link. When the form is shown,
 * LoadIndexAsync fetches the index and FillReleases fills the combo with releases for the
 * candidate BIDs. UpdateSourceControls recomputes which controls are enabled after each state
 * change. btnStart_Click checks the image, asks for confirmation, disconnects the communicator if
 * it is online, and runs the runner on a worker thread; progress is posted back to OnProgress.
 * After a successful run it reconnects. While _running is set, the Start button acts as Cancel and
 * the form cannot be closed.
 */
using System.Drawing;
using JalmeZa.Core.Firmware.Engine;

namespace JalmeZa.Core.Firmware;

public partial class FirmwareUpdateForm : Form
{
    private readonly FirmwareUpdateTarget _target;
    private readonly IModbusCommunicator _communicator;
    private readonly FirmwareRepository _repository;
    /// <summary>
    /// Performs the actual update. The constructor can supply a replacement; otherwise it defaults
    /// to FirmwareUpdater.RunAsync.
    /// </summary>
    private readonly Func<FirmwareUpdateRequest, IProgress<OperationProgress>?, CancellationToken, Task<OperationResult>> _run;

    private CancellationTokenSource? _cts;
    private bool _running;
    /// <summary>
    /// Set once progress reaches programming or verifying, or reports erase work with Completed
    /// above zero. From then on, cancelling needs an extra confirmation because the device may no
    /// longer hold a working image.
    /// </summary>
    private bool _erased;
    private FirmwareIndex _index = new();
    /// <summary>
    /// Used only to log each stage once, when the stage changes, instead of logging every progress
    /// report.
    /// </summary>
    private OperationStage? _lastStage;

    /// <summary>
    /// Set to true only after a successful run, so callers can check it once the dialog has closed.
    /// </summary>
    public bool Updated { get; private set; }

    public FirmwareUpdateForm(FirmwareUpdateTarget target, IModbusCommunicator communicator,
        FirmwareRepository? repository = null,
        Func<FirmwareUpdateRequest, IProgress<OperationProgress>?, CancellationToken, Task<OperationResult>>? runner = null)
    {
        _target = target;
        _communicator = communicator;
        _repository = repository ?? new FirmwareRepository();
        _run = runner ?? ((request, progress, token) => FirmwareUpdater.RunAsync(request, progress, token));

        InitializeComponent();
        ApplyTexts();
        Icon = EvtenexBrand.AppIcon;
        EvtenexTheme.Apply(this);

        lblWarning.ForeColor = EvtenexBrand.Muted;
        lblReleaseInfo.ForeColor = EvtenexBrand.Muted;

        // Runs after InitializeComponent and theming so the labels and enabled states reflect the
        // live connection from the start.
        UpdateDeviceLabels();
        UpdateSourceControls();
    }

    private static string T(string key)
    {
        return ChromeText.Get(key);
    }

    private void ApplyTexts()
    {
        Text = T("Fw_Title");
        lblDeviceCaption.Text = T("Fw_Device");
        lblLinkCaption.Text = T("Fw_Connection");

        grpSource.Text = T("Fw_Firmware");
        rbServer.Text = T("Fw_Published");
        btnRefresh.Text = T("Fw_Refresh");
        chkShowAll.Text = T("Fw_ShowAll");
        rbFile.Text = T("Fw_LocalFile");
        btnBrowse.Text = T("Fw_Browse");

        chkBootloader.Text = T("Fw_AlreadyBootloader");
        lblWarning.Text = T("Fw_Warning");

        btnStart.Text = T("Fw_Start");
        btnClose.Text = T("Fw_Close");
    }

    /// <summary>
    /// Null when the communicator does not implement IFirmwareLinkProvider or returns no link. In
    /// that case Start stays disabled and a click does nothing.
    /// </summary>
    private FirmwareLink? Link => (_communicator as IFirmwareLinkProvider)?.GetFirmwareLink();

    private bool Online => _communicator.GetConnectionStatus();

    /// <summary>
    /// Narrows the list to the connected device's BID when it belongs to the target. For example,
    /// with target Bids {3,5}, a device reporting 5 gives {5}, while a device reporting 7, or none
    /// at all, gives {3,5}.
    /// </summary>
    private ushort[] CandidateBids()
    {
        if (Online)
        {
            var bid = _communicator.GetBID();
            if (_target.Bids.Contains(bid))
                return new[] { bid };
        }
        return _target.Bids;
    }

    private void UpdateDeviceLabels()
    {
        if (Online)
            lblDevice.Text = string.Format(T("Fw_DeviceOnline"), _target.DeviceName, _communicator.GetSID(), _communicator.GetBID());
        else
            lblDevice.Text = string.Format(T("Fw_DeviceOffline"), _target.DeviceName);

        var link = Link;
        lblLink.Text = link == null ? T("Fw_NoLink") : string.Format(T("Fw_LinkFormat"), link.Describe(), link.SlaveAddress);
    }

    /// <summary>
    /// Must be called after any change to _running, the source radio buttons, the selection or the
    /// file path. While running, Start stays enabled because it serves as the Cancel button.
    /// </summary>
    private void UpdateSourceControls()
    {
        var server = rbServer.Checked;
        cmbRelease.Enabled = server && !_running;
        btnRefresh.Enabled = server && !_running;
        chkShowAll.Enabled = server && !_running;
        txtFile.Enabled = !server;
        btnBrowse.Enabled = !server && !_running;
        rbServer.Enabled = rbFile.Enabled = chkBootloader.Enabled = !_running;

        // A published source is ready only when a ReleaseItem is selected; a local source is ready
        // only when the path points to an existing file.
        var ready = server
            ? cmbRelease.SelectedItem is ReleaseItem
            : File.Exists(txtFile.Text);

        btnStart.Enabled = _running || (ready && Link != null);
        btnStart.Text = _running ? T("Fw_Cancel") : T("Fw_Start");
        btnClose.Enabled = !_running;
    }

    private async void FirmwareUpdateForm_Shown(object? sender, EventArgs e)
    {
        await LoadIndexAsync();
    }

    private async void btnRefresh_Click(object? sender, EventArgs e)
    {
        await LoadIndexAsync();
    }

    /// <summary>
    /// Called from both Shown and Refresh. The form may close while the fetch is awaited, which is
    /// why IsDisposed is checked before touching any controls.
    /// </summary>
    private async Task LoadIndexAsync()
    {
        btnRefresh.Enabled = false;
        lblReleaseInfo.Text = T("Fw_LoadingIndex");
        try
        {
            var result = await _repository.GetIndexAsync();
            if (IsDisposed) return;

            // A null index becomes an empty one, so the combo is cleared and "no releases" is
            // shown instead of throwing.
            _index = result.Index ?? new();
            FillReleases();

            // An error together with releases is reported as a cache fallback; an error with no
            // releases is reported as a failure.
            if (result.Error != null)
                Log(string.Format(_index.Releases.Count > 0 ? T("Fw_IndexFromCache") : T("Fw_IndexFailed"), result.Error));
        }
        finally
        {
            if (!IsDisposed)
                UpdateSourceControls();
        }
    }

    private sealed class ReleaseItem
    {
        public FirmwareRelease? Release { get; init; }
        public string Text { get; init; } = "";
        public override string ToString() { return Text; }
    }

    /// <summary>
    /// When offline, installedSid is 0, so no entry gets the installed tag. That tag goes only on
    /// stable releases whose Sid matches the running firmware.
    /// </summary>
    private void FillReleases()
    {
        var installedSid = Online ? _communicator.GetSID() : (ushort)0;
        var previous = (cmbRelease.SelectedItem as ReleaseItem)?.Release;
        cmbRelease.BeginUpdate();
        cmbRelease.Items.Clear();

        foreach (var release in _index.ForDevice(CandidateBids(), chkShowAll.Checked))
        {
            var caption = release.ToString();
            if (!release.IsStable)
                caption += "   [" + release.Channel + "]";
            if (installedSid != 0 && release.Sid == installedSid && release.IsStable)
                caption += "   " + T("Fw_Installed");

            cmbRelease.Items.Add(new ReleaseItem { Release = release, Text = caption });
        }
        cmbRelease.EndUpdate();

        if (cmbRelease.Items.Count > 0)
        {
            // Keeps the previous choice by matching File across refills, for example after
            // toggling show-all; otherwise the first entry is selected. Setting SelectedIndex
            // fires SelectedIndexChanged, which refreshes the info text.
            var wanted = previous == null ? -1 : cmbRelease.Items.Cast<ReleaseItem>().ToList().FindIndex(i => i.Release!.File == previous.File);
            cmbRelease.SelectedIndex = wanted >= 0 ? wanted : 0;
        }
        else
        {
            lblReleaseInfo.Text = T("Fw_NoReleases");
        }
    }

    private void cmbRelease_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (cmbRelease.SelectedItem is ReleaseItem item)
        {
            var release = item.Release!;
            // Size is shown in KiB, for example 131072 bytes shows as 128.0.
            var info = string.Format(T("Fw_ReleaseInfo"), release.Sid, release.Mcu, release.Size / 1024.0);
            if (!string.IsNullOrWhiteSpace(release.Notes))
                info += Environment.NewLine + release.Notes;
            lblReleaseInfo.Text = info;
        }
        UpdateSourceControls();
    }

    private void chkShowAll_CheckedChanged(object? sender, EventArgs e)
    {
        FillReleases();
    }

    private void Source_CheckedChanged(object? sender, EventArgs e)
    {
        UpdateSourceControls();
    }

    private void btnBrowse_Click(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Filter = T("Fw_HexFilter"),
            Title = T("Fw_Title"),
            CheckFileExists = true,
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            txtFile.Text = dialog.FileName;
            UpdateSourceControls();
        }
    }

    private void Log(string text)
    {
        if (IsDisposed) return;
        txtLog.AppendText($"{DateTime.Now:HH:mm:ss}  {text}{Environment.NewLine}");
    }

    /// <summary>
    /// Runs on the UI thread, because the Progress instance was created there.
    /// </summary>
    private void OnProgress(OperationProgress p)
    {
        if (IsDisposed) return;

        if (p.Stage == OperationStage.ProgrammingFlash || p.Stage == OperationStage.Verifying)
            _erased = true;
        if (p.Stage == OperationStage.Erasing && p.Completed > 0)
            _erased = true;

        // The bar shows a percentage only for programming, verifying and completed. Every other
        // stage, erasing included, resets it to 0.
        progressBar.Value = p.Stage == OperationStage.ProgrammingFlash ||
                            p.Stage == OperationStage.Verifying ||
                            p.Stage == OperationStage.Completed
            ? p.Percent : 0;

        lblStage.Text = p.Message;

        if (_lastStage != p.Stage)
        {
            _lastStage = p.Stage;
            Log(p.Message);
        }
    }

    /// <summary>
    /// Serves as both start and cancel depending on _running.
    /// </summary>
    private async void btnStart_Click(object? sender, EventArgs e)
    {
        if (_running)
        {
            // Once the flash may be erased, cancelling needs a Yes; any other answer leaves the
            // update running.
            if (_erased && MessageBox.Show(this, T("Fw_CancelAfterErase"), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            _cts?.Cancel();
            return;
        }

        var link = Link;
        if (link == null)
            return;

        // if the device runs a Modbus application that cannot reboot into
        // the bootloader, stop here and explain what has to be done
        if (Online && _target.MinimumBootloaderSid != 0 && _communicator.GetSID() < _target.MinimumBootloaderSid && !chkBootloader.Checked)
        {
            MessageBox.Show(this,
                string.Format(T("Fw_NoModbusBootloader"), _communicator.GetSID(), _target.MinimumBootloaderSid),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Set before the first await so a second click goes down the cancel path instead of
        // starting a second run.
        _running = true;
        _erased = false;
        _lastStage = null;
        _cts = new CancellationTokenSource();
        progressBar.Value = 0;
        UpdateSourceControls();

        // Captured before disconnecting so the communicator is reconnected only if it was
        // connected to begin with.
        var wasOnline = Online;

        try
        {
            string imagePath;
            string description;

            if (rbServer.Checked)
            {
                var release = ((ReleaseItem)cmbRelease.SelectedItem).Release!;
                // MCU names are compared without regard to case.
                if (!string.Equals(release.Mcu, _target.Mcu, StringComparison.OrdinalIgnoreCase))
                {
                    Fail(string.Format(T("Fw_McuMismatch"), release.Mcu, _target.Mcu));
                    return;
                }

                lblStage.Text = T("Fw_Downloading");
                Log(string.Format(T("Fw_DownloadingRelease"), release.Family, release.Label));
                imagePath = await _repository.GetImageAsync(release, _cts.Token);
                description = release.Family + " " + release.Label;
            }
            else
            {
                imagePath = txtFile.Text;
                description = Path.GetFileName(imagePath);
            }

            // Any reported problem aborts the run before confirmation, so nothing is sent to the
            // device.
            var problems = FirmwareUpdater.CheckImage(imagePath, _target, out var image);
            if (problems.Count > 0)
            {
                Fail(string.Join(Environment.NewLine, problems));
                return;
            }

            var question = string.Format(T("Fw_Confirm"), description, _target.DeviceName);
            if (link.IsTcp)
                question += Environment.NewLine + Environment.NewLine + string.Format(T("Fw_TcpBaudNote"), ProgrammingService.BootloaderBaudRate);

            // Declining returns here, and the finally block still resets _running and the
            // controls.
            if (MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Frees the link for the updater. The 400 ms pause gives the port time to close first.
            if (wasOnline)
            {
                Log(T("Fw_Disconnecting"));
                await _communicator.DisconnectAsync();
                await Task.Delay(400);
            }

            var request = new FirmwareUpdateRequest(imagePath, link, _target, chkBootloader.Checked);
            var progress = new Progress<OperationProgress>(OnProgress);

            // Task.Run keeps the runner off the UI thread; progress still reaches OnProgress on
            // the UI thread.
            var result = await Task.Run(() => _run(request, progress, _cts.Token));
            if (IsDisposed) return;

            if (result.Success)
            {
                Updated = true;
                progressBar.Value = 100;
                Log(string.Format(T("Fw_Done"), description, result.Duration.TotalSeconds));
                foreach (var er in result.Errors)
                    Log($"[{er.Code}] {er.Message}");

                lblStage.Text = T("Fw_Restarting");
                // Waits 4 seconds for the device to restart before reconnecting.
                await Task.Delay(4000);

                if (wasOnline && !IsDisposed)
                {
                    // A failed reconnect is only logged; the update is still reported as
                    // successful.
                    try { await _communicator.ConnectAsync(); }
                    catch (Exception ex) { Log(string.Format(T("Fw_ReconnectFailed"), ex.Message)); }
                }

                if (IsDisposed) return;
                UpdateDeviceLabels();
                FillReleases();
                lblStage.Text = T("Fw_Success");
                MessageBox.Show(this, T("Fw_Success"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            foreach (var er in result.Errors)
                Log($"[{er.Code}] {er.Message}");

            // when the flash may already be erased, turn on "the device is already
            // in bootloader mode" so that pressing Update again brings it straight in
            var retryable = result.Errors.Any(er => er.Code == "device-may-be-blank" || er.Code == "cancelled-after-erase");
            // Ticking the bootloader box means the next click goes straight into the bootloader,
            // which the user needs when the flash may be empty.
            if (retryable)
                chkBootloader.Checked = true;

            var message = result.Cancelled ? T("Fw_Cancelled") : T("Fw_Failed");
            if (retryable)
                message += Environment.NewLine + Environment.NewLine + T("Fw_RetryHint");
            else if (!result.Cancelled && result.Device == null && result.Errors.Any(er => er.Code is "timeout" or "protocol" or "transport"))
                message += Environment.NewLine + Environment.NewLine + T("Fw_NoBootloaderHint");

            // At most four distinct error messages are shown, to keep the dialog short.
            Fail(message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Errors.Select(er => er.Message).Distinct().Take(4)));
        }
        catch (OperationCanceledException)
        {
            Log(T("Fw_Cancelled"));
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
        finally
        {
            // Runs on every exit path, including early returns, so the form always leaves the
            // running state.
            _running = false;
            _cts?.Dispose();
            _cts = null;
            if (!IsDisposed)
                UpdateSourceControls();
        }
    }

    /// <summary>
    /// The log collapses blank lines to single breaks, while the message box keeps the original
    /// spacing.
    /// </summary>
    private void Fail(string message)
    {
        if (IsDisposed) return;
        Log(message.Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine));
        lblStage.Text = T("Fw_Failed");
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Blocks closing by any route, such as the title bar or Escape, until the run finishes.
    /// </summary>
    private void FirmwareUpdateForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_running)
            e.Cancel = true;
    }
}
