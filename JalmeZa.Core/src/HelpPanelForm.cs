/*
 * Provides a small always-on-top tool window with no taskbar entry, showing read-only help text
 * and a default hint when there is none. A user's close only hides the window, so it can be shown
 * again. PositionBeside places it next to an owner form and keeps it inside that form's screen
 * working area.
 */
namespace JalmeZa.Core;

public class HelpPanelForm : Form
{
    readonly TextBox _textBox;
    /// <summary>
    /// Shown at start-up and whenever SetHelpText gets null or an empty string.
    /// </summary>
    readonly string DefaultMessage = ChromeText.Get("HelpHover");
    public HelpPanelForm()
    {
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        Text = ChromeText.Get("Help");
        Icon = EvtenexBrand.AppIcon;
        BackColor = EvtenexBrand.Surface;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(280, 200);
        MinimumSize = new Size(200, 120);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;

        _textBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = EvtenexBrand.Card,
            ForeColor = EvtenexBrand.Text,
            Font = new Font("Segoe UI", 9),
            Margin = new Padding(6),
            Text = DefaultMessage
        };
        Controls.Add(_textBox);
        Padding = new Padding(8);
    }

    /// <summary>
    /// The user's close only hides the panel, so the manager can show it again on the next hover.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Closes for other reasons, such as the owner or application shutting down, go ahead
        // normally so the form really closes.
        if (e.CloseReason != CloseReason.UserClosing) return;
        e.Cancel = true;
        Hide();
    }

    public void SetHelpText(string? text)
    {
        _textBox.Text = string.IsNullOrEmpty(text) ? DefaultMessage : text;
    }

    public void PositionBeside(Form owner)
    {
        if (owner == null || owner.IsDisposed) return;
        int margin = 8;
        int x = owner.Right + margin;
        int y = owner.Top;

        // If not enough space on right, place to the left
        if (x + Width > Screen.FromControl(owner).WorkingArea.Right)
        {
            x = owner.Left - Width - margin;
        }
        if (x < Screen.FromControl(owner).WorkingArea.Left)
        {
            x = Screen.FromControl(owner).WorkingArea.Left;
        }
        // The bottom clamp runs before the top clamp, so a panel taller than the working area ends
        // up aligned to the top.
        if (y + Height > Screen.FromControl(owner).WorkingArea.Bottom)
        {
            y = Screen.FromControl(owner).WorkingArea.Bottom - Height;
        }
        if (y < Screen.FromControl(owner).WorkingArea.Top)
        {
            y = Screen.FromControl(owner).WorkingArea.Top;
        }
        Location = new Point(x, y);
    }
}
