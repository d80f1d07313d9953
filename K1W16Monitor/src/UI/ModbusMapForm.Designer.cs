using K1W16Monitor.UI;

namespace K1W16Monitor.UI;

public partial class ModbusMapForm
{
    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblIntro = new Label();
        lvMap = new ListView();
        colAddress = new ColumnHeader();
        colType = new ColumnHeader();
        colDescription = new ColumnHeader();
        btnCopy = new Button();
        btnClose = new Button();
        SuspendLayout();
        // lblIntro
        lblIntro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblIntro.Location = new Point(12, 10);
        lblIntro.Name = "lblIntro";
        lblIntro.Size = new Size(736, 48);
        lblIntro.TabIndex = 0;
        lblIntro.Tag = "secondary";
        lblIntro.Text = "Register map";
        // lvMap
        lvMap.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lvMap.BorderStyle = BorderStyle.FixedSingle;
        lvMap.Columns.AddRange(new ColumnHeader[] { colAddress, colType, colDescription });
        lvMap.FullRowSelect = true;
        lvMap.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        lvMap.Location = new Point(12, 62);
        lvMap.Name = "lvMap";
        lvMap.Size = new Size(736, 410);
        lvMap.TabIndex = 1;
        lvMap.View = View.Details;
        // colAddress
        colAddress.Text = "Address";
        colAddress.Width = 110;
        // colType
        colType.Text = "Type";
        colType.Width = 70;
        // colDescription
        colDescription.Text = "Description";
        colDescription.Width = 530;
        // btnCopy
        btnCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        btnCopy.Location = new Point(12, 484);
        btnCopy.Name = "btnCopy";
        btnCopy.Size = new Size(140, 30);
        btnCopy.TabIndex = 2;
        btnCopy.Text = "Copy";
        btnCopy.Click += btnCopy_Click;
        // btnClose
        btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnClose.DialogResult = DialogResult.Cancel;
        btnClose.Location = new Point(648, 484);
        btnClose.Name = "btnClose";
        btnClose.Size = new Size(100, 30);
        btnClose.TabIndex = 3;
        btnClose.Tag = "primary";
        btnClose.Text = "Close";
        // form
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = btnClose;
        ClientSize = new Size(760, 526);
        Controls.Add(btnClose);
        Controls.Add(btnCopy);
        Controls.Add(lvMap);
        Controls.Add(lblIntro);
        MinimizeBox = false;
        MinimumSize = new Size(560, 360);
        Name = "ModbusMapForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Modbus TCP server map";
        ResumeLayout(false);
    }

    private Label lblIntro;
    private ListView lvMap;
    private ColumnHeader colAddress;
    private ColumnHeader colType;
    private ColumnHeader colDescription;
    private Button btnCopy;
    private Button btnClose;
}
