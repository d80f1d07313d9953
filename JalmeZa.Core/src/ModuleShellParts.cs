/*
 * Groups references to menu, status, tab, button, check box and progress controls, plus a minimum
 * content size and a DeviceGlyph, in one settable object with no logic of its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JalmeZa.Core
{
    public sealed class ModuleShellParts
    {
        public MenuStrip Menu { get; set; }
        public StatusStrip Status { get; set; }
        public TabControl Tabs { get; set; }
        public Button NewButton { get; set; }
        public Button OpenButton { get; set; }
        public Button SaveButton { get; set; }
        public Button AboutButton { get; set; }
        /// <summary>
        /// Typed as plain Control, so any kind of control may fill it.
        /// </summary>
        public Control FileCaption { get; set; }
        public Control FileName { get; set; }
        public Button ConnectButton { get; set; }
        public Button DisconnectButton { get; set; }
        public Button SettingsButton { get; set; }
        public CheckBox LiveCheck { get; set; }
        public Control CommandGroup { get; set; }
        public ProgressBar Progress { get; set; }
        /// <summary>
        /// Holds any number of controls and stays null until a sequence is assigned.
        /// </summary>
        public IEnumerable<Control> Hidden { get; set; }
        public Control LegacyStatusGroup { get; set; }
        public IEnumerable<Control> Banners { get; set; }
        public Size ContentMinimum { get; set; }
        public DeviceGlyph Glyph { get; set; }
    }
}
