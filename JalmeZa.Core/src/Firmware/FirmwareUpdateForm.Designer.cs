namespace JalmeZa.Core.Firmware;

partial class FirmwareUpdateForm
{
    private System.ComponentModel.IContainer components = null;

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
        this.lblDeviceCaption = new System.Windows.Forms.Label();
        this.lblDevice = new System.Windows.Forms.Label();
        this.lblLinkCaption = new System.Windows.Forms.Label();
        this.lblLink = new System.Windows.Forms.Label();
        this.grpSource = new System.Windows.Forms.GroupBox();
        this.rbServer = new System.Windows.Forms.RadioButton();
        this.cmbRelease = new System.Windows.Forms.ComboBox();
        this.btnRefresh = new System.Windows.Forms.Button();
        this.chkShowAll = new System.Windows.Forms.CheckBox();
        this.lblReleaseInfo = new System.Windows.Forms.Label();
        this.rbFile = new System.Windows.Forms.RadioButton();
        this.txtFile = new System.Windows.Forms.TextBox();
        this.btnBrowse = new System.Windows.Forms.Button();
        this.chkBootloader = new System.Windows.Forms.CheckBox();
        this.lblWarning = new System.Windows.Forms.Label();
        this.progressBar = new System.Windows.Forms.ProgressBar();
        this.lblStage = new System.Windows.Forms.Label();
        this.txtLog = new System.Windows.Forms.TextBox();
        this.btnStart = new System.Windows.Forms.Button();
        this.btnClose = new System.Windows.Forms.Button();
        this.grpSource.SuspendLayout();
        this.SuspendLayout();
        // 
        // lblDeviceCaption
        // 
        this.lblDeviceCaption.AutoSize = true;
        this.lblDeviceCaption.Location = new System.Drawing.Point(16, 16);
        this.lblDeviceCaption.Name = "lblDeviceCaption";
        this.lblDeviceCaption.Size = new System.Drawing.Size(45, 15);
        this.lblDeviceCaption.TabIndex = 0;
        this.lblDeviceCaption.Text = "Device:";
        // 
        // lblDevice
        // 
        this.lblDevice.AutoEllipsis = true;
        this.lblDevice.Location = new System.Drawing.Point(110, 16);
        this.lblDevice.Name = "lblDevice";
        this.lblDevice.Size = new System.Drawing.Size(474, 15);
        this.lblDevice.TabIndex = 1;
        this.lblDevice.Text = "-";
        this.lblDevice.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
        // 
        // lblLinkCaption
        // 
        this.lblLinkCaption.AutoSize = true;
        this.lblLinkCaption.Location = new System.Drawing.Point(16, 38);
        this.lblLinkCaption.Name = "lblLinkCaption";
        this.lblLinkCaption.Size = new System.Drawing.Size(72, 15);
        this.lblLinkCaption.TabIndex = 2;
        this.lblLinkCaption.Text = "Connection:";
        // 
        // lblLink
        // 
        this.lblLink.AutoEllipsis = true;
        this.lblLink.Location = new System.Drawing.Point(110, 38);
        this.lblLink.Name = "lblLink";
        this.lblLink.Size = new System.Drawing.Size(474, 15);
        this.lblLink.TabIndex = 3;
        this.lblLink.Text = "-";
        // 
        // grpSource
        // 
        this.grpSource.Controls.Add(this.rbServer);
        this.grpSource.Controls.Add(this.cmbRelease);
        this.grpSource.Controls.Add(this.btnRefresh);
        this.grpSource.Controls.Add(this.chkShowAll);
        this.grpSource.Controls.Add(this.lblReleaseInfo);
        this.grpSource.Controls.Add(this.rbFile);
        this.grpSource.Controls.Add(this.txtFile);
        this.grpSource.Controls.Add(this.btnBrowse);
        this.grpSource.Location = new System.Drawing.Point(16, 66);
        this.grpSource.Name = "grpSource";
        this.grpSource.Size = new System.Drawing.Size(568, 178);
        this.grpSource.TabIndex = 4;
        this.grpSource.TabStop = false;
        this.grpSource.Text = "Firmware";
        // 
        // rbServer
        // 
        this.rbServer.AutoSize = true;
        this.rbServer.Checked = true;
        this.rbServer.Location = new System.Drawing.Point(14, 26);
        this.rbServer.Name = "rbServer";
        this.rbServer.Size = new System.Drawing.Size(124, 19);
        this.rbServer.TabIndex = 0;
        this.rbServer.TabStop = true;
        this.rbServer.Text = "Published version:";
        this.rbServer.UseVisualStyleBackColor = true;
        this.rbServer.CheckedChanged += new System.EventHandler(this.Source_CheckedChanged);
        // 
        // cmbRelease
        // 
        this.cmbRelease.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cmbRelease.FormattingEnabled = true;
        this.cmbRelease.Location = new System.Drawing.Point(170, 24);
        this.cmbRelease.Name = "cmbRelease";
        this.cmbRelease.Size = new System.Drawing.Size(280, 23);
        this.cmbRelease.TabIndex = 1;
        this.cmbRelease.SelectedIndexChanged += new System.EventHandler(this.cmbRelease_SelectedIndexChanged);
        // 
        // btnRefresh
        // 
        this.btnRefresh.Location = new System.Drawing.Point(460, 22);
        this.btnRefresh.Name = "btnRefresh";
        this.btnRefresh.Size = new System.Drawing.Size(94, 27);
        this.btnRefresh.TabIndex = 2;
        this.btnRefresh.Text = "Refresh";
        this.btnRefresh.UseVisualStyleBackColor = true;
        this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
        // 
        // chkShowAll
        // 
        this.chkShowAll.AutoSize = true;
        this.chkShowAll.Location = new System.Drawing.Point(170, 54);
        this.chkShowAll.Name = "chkShowAll";
        this.chkShowAll.Size = new System.Drawing.Size(230, 19);
        this.chkShowAll.TabIndex = 3;
        this.chkShowAll.Text = "Also show beta and customer versions";
        this.chkShowAll.UseVisualStyleBackColor = true;
        this.chkShowAll.CheckedChanged += new System.EventHandler(this.chkShowAll_CheckedChanged);
        // 
        // lblReleaseInfo
        // 
        this.lblReleaseInfo.Location = new System.Drawing.Point(170, 78);
        this.lblReleaseInfo.Name = "lblReleaseInfo";
        this.lblReleaseInfo.Size = new System.Drawing.Size(384, 52);
        this.lblReleaseInfo.TabIndex = 4;
        // 
        // rbFile
        // 
        this.rbFile.AutoSize = true;
        this.rbFile.Location = new System.Drawing.Point(14, 140);
        this.rbFile.Name = "rbFile";
        this.rbFile.Size = new System.Drawing.Size(76, 19);
        this.rbFile.TabIndex = 5;
        this.rbFile.Text = "Local file:";
        this.rbFile.UseVisualStyleBackColor = true;
        this.rbFile.CheckedChanged += new System.EventHandler(this.Source_CheckedChanged);
        // 
        // txtFile
        // 
        this.txtFile.Location = new System.Drawing.Point(170, 138);
        this.txtFile.Name = "txtFile";
        this.txtFile.ReadOnly = true;
        this.txtFile.Size = new System.Drawing.Size(280, 23);
        this.txtFile.TabIndex = 6;
        // 
        // btnBrowse
        // 
        this.btnBrowse.Location = new System.Drawing.Point(460, 136);
        this.btnBrowse.Name = "btnBrowse";
        this.btnBrowse.Size = new System.Drawing.Size(94, 27);
        this.btnBrowse.TabIndex = 7;
        this.btnBrowse.Text = "Browse...";
        this.btnBrowse.UseVisualStyleBackColor = true;
        this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
        // 
        // chkBootloader
        // 
        this.chkBootloader.AutoSize = true;
        this.chkBootloader.Location = new System.Drawing.Point(18, 254);
        this.chkBootloader.Name = "chkBootloader";
        this.chkBootloader.Size = new System.Drawing.Size(260, 19);
        this.chkBootloader.TabIndex = 5;
        this.chkBootloader.Text = "The device is already in bootloader mode";
        this.chkBootloader.UseVisualStyleBackColor = true;
        // 
        // lblWarning
        // 
        this.lblWarning.Location = new System.Drawing.Point(16, 280);
        this.lblWarning.Name = "lblWarning";
        this.lblWarning.Size = new System.Drawing.Size(568, 34);
        this.lblWarning.TabIndex = 6;
        this.lblWarning.Text = "Do not power off the device or disconnect the cable during the update.";
        // 
        // progressBar
        // 
        this.progressBar.Location = new System.Drawing.Point(16, 320);
        this.progressBar.Name = "progressBar";
        this.progressBar.Size = new System.Drawing.Size(568, 14);
        this.progressBar.TabIndex = 7;
        // 
        // lblStage
        // 
        this.lblStage.AutoEllipsis = true;
        this.lblStage.Location = new System.Drawing.Point(16, 340);
        this.lblStage.Name = "lblStage";
        this.lblStage.Size = new System.Drawing.Size(568, 17);
        this.lblStage.TabIndex = 8;
        // 
        // txtLog
        // 
        this.txtLog.Location = new System.Drawing.Point(16, 362);
        this.txtLog.Multiline = true;
        this.txtLog.Name = "txtLog";
        this.txtLog.ReadOnly = true;
        this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        this.txtLog.Size = new System.Drawing.Size(568, 112);
        this.txtLog.TabIndex = 9;
        this.txtLog.TabStop = false;
        // 
        // btnStart
        // 
        this.btnStart.Location = new System.Drawing.Point(338, 486);
        this.btnStart.Name = "btnStart";
        this.btnStart.Size = new System.Drawing.Size(140, 32);
        this.btnStart.TabIndex = 10;
        this.btnStart.Text = "Update";
        this.btnStart.UseVisualStyleBackColor = true;
        this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
        // 
        // btnClose
        // 
        this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnClose.Location = new System.Drawing.Point(488, 486);
        this.btnClose.Name = "btnClose";
        this.btnClose.Size = new System.Drawing.Size(96, 32);
        this.btnClose.TabIndex = 11;
        this.btnClose.Text = "Close";
        this.btnClose.UseVisualStyleBackColor = true;
        // 
        // FirmwareUpdateForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.btnClose;
        this.ClientSize = new System.Drawing.Size(600, 530);
        this.Controls.Add(this.lblDeviceCaption);
        this.Controls.Add(this.lblDevice);
        this.Controls.Add(this.lblLinkCaption);
        this.Controls.Add(this.lblLink);
        this.Controls.Add(this.grpSource);
        this.Controls.Add(this.chkBootloader);
        this.Controls.Add(this.lblWarning);
        this.Controls.Add(this.progressBar);
        this.Controls.Add(this.lblStage);
        this.Controls.Add(this.txtLog);
        this.Controls.Add(this.btnStart);
        this.Controls.Add(this.btnClose);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "FirmwareUpdateForm";
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Firmware update";
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FirmwareUpdateForm_FormClosing);
        this.Shown += new System.EventHandler(this.FirmwareUpdateForm_Shown);
        this.grpSource.ResumeLayout(false);
        this.grpSource.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Label lblDeviceCaption;
    private System.Windows.Forms.Label lblDevice;
    private System.Windows.Forms.Label lblLinkCaption;
    private System.Windows.Forms.Label lblLink;
    private System.Windows.Forms.GroupBox grpSource;
    private System.Windows.Forms.RadioButton rbServer;
    private System.Windows.Forms.ComboBox cmbRelease;
    private System.Windows.Forms.Button btnRefresh;
    private System.Windows.Forms.CheckBox chkShowAll;
    private System.Windows.Forms.Label lblReleaseInfo;
    private System.Windows.Forms.RadioButton rbFile;
    private System.Windows.Forms.TextBox txtFile;
    private System.Windows.Forms.Button btnBrowse;
    private System.Windows.Forms.CheckBox chkBootloader;
    private System.Windows.Forms.Label lblWarning;
    private System.Windows.Forms.ProgressBar progressBar;
    private System.Windows.Forms.Label lblStage;
    private System.Windows.Forms.TextBox txtLog;
    private System.Windows.Forms.Button btnStart;
    private System.Windows.Forms.Button btnClose;
}
