using System.Globalization;
using System.Resources;

namespace JalmeZa.Core;

/// <summary>
/// Textos neutros de ventana (menús, ayuda, comunicaciones, comandos en línea, contadores Modbus)
/// compartidos por los programas. Los controles existentes se traducen por su nombre (Localize).
/// </summary>
public static class ChromeText
{
    /// <summary>
    /// The base name must match the embedded resource name. Other languages come from satellite
    /// resources under the same name and fall back to the neutral one.
    /// </summary>
    private static readonly ResourceManager Manager =
        new("JalmeZa.Core.ChromeText", typeof(ChromeText).Assembly);

    /// <summary>
    /// Cadena de la clave en el idioma de la interfaz actual, o la propia clave si no existe.
    /// </summary>
    public static string Get(string key)
    {
        // A missing key shows the key itself instead of null, so untranslated entries stay
        // visible.
        return Manager.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    }

    /// <summary>
    /// Nombre del control o elemento de menú → clave de su texto.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        ["fileToolStripMenuItem"] = "File",
        ["mnuFile"] = "File",
        ["mnuFileNew"] = "New",
        ["nuevoToolStripMenuItem"] = "New",
        ["mnuFileOpen"] = "Open",
        ["abrirToolStripMenuItem"] = "Open",
        ["mnuFileSave"] = "Save",
        ["guardarToolStripMenuItem"] = "Save",
        ["mnuFileSaveAs"] = "SaveAs",
        ["saveAsToolStripMenuItem"] = "SaveAs",
        ["mnuFileExit"] = "Exit",
        ["salirToolStripMenuItem"] = "Exit",

        ["idiomaToolStripMenuItem"] = "Language",
        ["languageToolStripMenuItem"] = "Language",
        ["spanishToolStripMenuItem"] = "Spanish",
        ["spansihToolStripMenuItem"] = "Spanish", // el nombre original trae la errata "spansih"
        ["englishToolStripMenuItem"] = "English",

        // Comunicaciones
        ["comunicacionesToolStripMenuItem"] = "Communications",
        ["conectarToolStripMenuItem"] = "Connect",
        ["mnuFileConnect"] = "Connect",
        ["desconectarToolStripMenuItem"] = "Disconnect",
        ["mnuFileDisConnect"] = "Disconnect",
        ["ajustesToolStripMenuItem"] = "Settings",
        ["mnuFileSettings"] = "Settings",

        ["ayudaToolStripMenuItem"] = "Help",
        ["helpToolStripMenuItem"] = "Help",
        ["showHelpPanelToolStripMenuItem"] = "ShowHelpPanel",
        ["acercaDeToolStripMenuItem"] = "About",
        ["aboutToolStripMenuItem"] = "About",
        ["updateToolStripMenuItem"] = "CheckUpdates",

        // Menú Ver y temas
        ["viewToolStripMenuItem"] = "View",
        ["themeToolStripMenuItem"] = "Theme",
        ["legacyToolStripMenuItem"] = "Legacy",
        ["themeSystemToolStripMenuItem"] = "ThemeSystem",
        ["themeLightToolStripMenuItem"] = "ThemeLight",
        ["themeDarkToolStripMenuItem"] = "ThemeDark",

        // Barra de estado
        ["lblCurrentFileCaption"] = "CurrentFile",

        // Pestaña Communications
        ["buttonSettings"] = "ComSettings",
        ["buttonConnect"] = "Connect",
        ["buttonDisconnect"] = "Disconnect",

        // Pestaña Online
        ["cbLiveUpdate"] = "EnableOnline",
        ["gbOnlineCommands"] = "OnlineCommands",
        ["gbLiveCommands"] = "OnlineCommands",
        ["lblSID"] = "FirmwareID",
        ["lblBID"] = "BoardID",
        ["btnReadFromDevice"] = "ReadFromDevice",
        ["btnSendConfigToDevice"] = "SendToDevice",
        ["btnWriteToDevice"] = "SendToDevice",
        ["btnDeviceSaveConfigEEPROM"] = "SaveToEeprom",
        ["btnSaveEeprom"] = "SaveToEeprom",
        ["btnDeviceForceReadEepromCfg"] = "LoadFromEeprom",
        ["btnLoadEeprom"] = "LoadFromEeprom",
        ["btnDeviceForceDefaults"] = "LoadDefaults",
        ["btnLoadDefaults"] = "LoadDefaults",
        ["btnDeviceReset"] = "RestartDevice",
        ["btnResetDevice"] = "RestartDevice",
        ["btnBackupEEPROMToHex"] = "BackupEeprom",
        ["btnRestoreEEPROMFromHex"] = "RestoreEeprom",
        ["btnAckAlarms"] = "AckAlarms",
        ["button1"] = "AckAlarms", // el botón de reconocer alarmas se llama button1 en uno de los programas

        // Contadores de Modbus
        ["bttnShowCounters"] = "ShowCounters",
        ["lblMBcntr1"] = "CntBadCrc",          // → Rx bad CRC
        ["lblMBcntr2"] = "CntTooShort",        // → Rx too short
        ["lblMBcntr3"] = "CntWrongAddress",    // → Rx wrong address
        ["lblMBcntr4"] = "CntNotMyAddress",    // → Rx not my address
        ["lblMBcntr5"] = "CntIllegalAction",   // → Rx illegal action
        ["lblMBcntr6"] = "CntOk",              // → Rx ok / Tx ok
    };

    /// <summary>
    /// Nombre del control → clave de su ayuda contextual.
    /// </summary>
    private static readonly Dictionary<string, string> Tips = new()
    {
        ["btnNew"] = "TipNew",
        ["btnLoadFromFile"] = "TipOpen",
        ["btnSaveToFile"] = "TipSave",
        ["btnAbout"] = "TipAbout",
    };

    /// <summary>
    /// Traduce los textos de los controles del formulario y los elementos de sus barras y menús,
    /// según la cultura actual. Si se pasa <paramref name="tips"/>, también las ayudas contextuales.
    /// </summary>
    public static void Localize(Form form, ToolTip tips = null)
    {
        // ToolStrip items are not Controls, so the control walk never reaches them. Each strip's
        // items get a separate pass.
        LocalizeControls(form, tips);
        foreach (var strip in Descendants(form).OfType<ToolStrip>())
            LocalizeItems(strip.Items);
    }

    /// <summary>Todos los controles descendientes, en profundidad.</summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        // The walk is depth-first with the parent before its children. It is lazy, so texts may
        // change during it, but controls must not be added or removed.
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }

    private static void LocalizeControls(Form form, ToolTip tips)
    {
        foreach (Control ctrl in Descendants(form))
        {
            // Lookup is by exact, case-sensitive name. Several names map to one key because the
            // programs name the same control differently. Controls not listed keep their designer
            // text.
            if (Names.TryGetValue(ctrl.Name, out string key)) ctrl.Text = Get(key);

            // Tooltips are set only when a ToolTip is passed, and only for names in Tips.
            if (tips != null && Tips.TryGetValue(ctrl.Name, out string tip))
                tips.SetToolTip(ctrl, Get(tip));
        }
    }

    private static void LocalizeItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            if (Names.TryGetValue(item.Name, out string key)) item.Text = Get(key);
            // Recurses into drop-downs so submenus at any depth are translated, including those
            // under an item whose own name is unlisted.
            if (item is ToolStripDropDownItem submenu) LocalizeItems(submenu.DropDownItems);
        }
    }
}
