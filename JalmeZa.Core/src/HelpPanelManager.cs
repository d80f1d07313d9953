/*
 * Links a help panel to an owner form. Once the owner's handle exists, it hooks MouseEnter and
 * MouseLeave on every control in the form's tree. While enabled, hovering a control shows the help
 * text registered for it or its nearest registered ancestor. The panel is shown beside the owner
 * and disposed when the owner closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JalmeZa.Core;

public class HelpPanelManager
{
    readonly Form _ownerForm;
    readonly HelpPanelForm _panelForm;
    bool _enabled;
    bool _attached;
    readonly Dictionary<Control, string> _helpMap = new();

    public HelpPanelManager(Form ownerForm)
    {
        _ownerForm = ownerForm;
        _panelForm = new HelpPanelForm();
        // HandleCreated and Load can both trigger an attach. The _attached flag in TryAttach makes
        // the control-tree walk happen only once, and only after the handle exists.
        _ownerForm.HandleCreated += (s, e) =>
        {
            TryAttach();
        };
        _ownerForm.Load += (s, e) => TryAttach();
        _ownerForm.FormClosed += (s, e) =>
        {
            // Closing the owner also disposes the panel, so the panel does not outlive it.
            _panelForm.Dispose();
        };
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting the same value again does nothing, so the panel is not re-shown or
            // repositioned.
            if (_enabled == value) return;
            _enabled = value;
            if (_enabled)
            {
                // If the owner has no handle yet, this attach does nothing. Hooking then waits for
                // HandleCreated or Load.
                TryAttach();
                _panelForm.Show();
                _panelForm.PositionBeside(_ownerForm);
            }
            else
            {
                _panelForm.Hide();
            }
        }
    }

    public void SetHelp(Control control, string helpText)
    {
        if (control == null || string.IsNullOrEmpty(helpText)) return;
        _helpMap[control] = helpText;
        // Controls registered after attaching are hooked straight away, enabled or not: the
        // handlers themselves do nothing while help is disabled.
        if (_attached)
        {
            SubscribeControl(control);
        }
    }

    public void ShowPanel() => Enabled = true;
    public void HidePanel() => Enabled = false;

    void TryAttach()
    {
        if (_attached || !_ownerForm.IsHandleCreated) return;
        _attached = true;
        WalkControls(_ownerForm, SubscribeControl);
    }

    void SubscribeControl(Control ctrl)
    {
        if (ctrl == null) return;
        // Removing the handlers before adding them keeps each one attached once. This matters for
        // a control hooked by the tree walk and again by SetHelp.
        ctrl.MouseEnter -= Control_MouseEnter;
        ctrl.MouseLeave -= Control_MouseLeave;
        ctrl.MouseEnter += Control_MouseEnter;
        ctrl.MouseLeave += Control_MouseLeave;
    }

    void Control_MouseEnter(object? sender, EventArgs e)
    {
        if (!_enabled) return;
        if (sender is not Control ctrl) return;
        _panelForm.SetHelpText(GetHelpForControl(ctrl));
        // The panel is repositioned only when it first appears. While it stays visible, hovering
        // only swaps its text.
        if (_enabled && !_panelForm.Visible)
        {
            _panelForm.Show();
            _panelForm.PositionBeside(_ownerForm);
        }
    }

    void Control_MouseLeave(object? sender, EventArgs e)
    {
        // Leave state persists so mouse can move to panel rather than vanish
        if (!_enabled) return;
    }

    /// <summary>
    /// Example: a TextBox inside a GroupBox that has help registered gets the GroupBox text. With
    /// no registered ancestor this returns null, and the panel shows its default message.
    /// </summary>
    string? GetHelpForControl(Control ctrl)
    {
        Control? current = ctrl;
        while (current != null)
        {
            if (_helpMap.TryGetValue(current, out var text))
                return text;
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Visits the parent first and then each child depth-first, so the owner form itself is hooked
    /// too.
    /// </summary>
    static void WalkControls(Control parent, Action<Control> action)
    {
        action(parent);
        foreach (Control child in parent.Controls)
            WalkControls(child, action);
    }
}
