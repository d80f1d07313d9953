using System.Globalization;
using System.Reflection;
using JalmeZa.Core;

namespace JalmeZaExample.Tests;

public sealed class ShellTests
{
    private static Control Find(Control form, string name) => form.Controls.Find(name, true).Single();

    // Mono's ToolStripItemCollection.Find does not look into drop-downs.
    private static ToolStripItem Menu(Form form, string name) => Items(form.MainMenuStrip!.Items).Single(i => i.Name == name);

    /// <summary>
    /// Flattens menu items recursively, each item before its drop-down items.
    /// </summary>
    private static IEnumerable<ToolStripItem> Items(ToolStripItemCollection items) => items.Cast<ToolStripItem>()
        .SelectMany(i => i is ToolStripDropDownItem d ? Items(d.DropDownItems).Prepend(i) : [i]);

    [Fact]
    public void FormBuiltUnderSpanishGetsSpanishChrome()
    {
        using var ui = new UiPump();
        // The culture is per thread and restored in finally so later tests on this thread are not
        // left in Spanish.
        var before = CultureInfo.CurrentUICulture;
        // As Program builds the form again after a language switch: culture first, then the form.
        CultureInfo.CurrentUICulture = new CultureInfo("es");
        try
        {
            using var form = new ExampleForm(new ExampleSettings(), new TcpCommunicator(new ExampleSettings()));

            Assert.Equal(("Conectar", "Archivo actual:", "Actualización en vivo", "Leer del equipo"),
                (Find(form, "buttonConnect").Text, Find(form, "lblCurrentFileCaption").Text, Find(form, "cbLiveUpdate").Text, Find(form, "btnReadFromDevice").Text));
            Assert.Equal(("Archivo", "Idioma", "Conectar", "Mostrar panel de ayuda"),
                (Menu(form, "fileToolStripMenuItem").Text, Menu(form, "idiomaToolStripMenuItem").Text,
                 Menu(form, "conectarToolStripMenuItem").Text, Menu(form, "showHelpPanelToolStripMenuItem").Text));
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }
    }

    [Fact]
    public void HelpPanelClosedByTheUserComesBackOnTheNextHover()
    {
        using var ui = new UiPump();
        using var form = new ExampleForm(new ExampleSettings(), new TcpCommunicator(new ExampleSettings()));
        form.Show();
        try
        {
            Menu(form, "showHelpPanelToolStripMenuItem").PerformClick();
            // Last() picks the panel opened just now.
            var panel = Application.OpenForms.OfType<HelpPanelForm>().Last();
            Assert.True(panel.Visible);

            panel.Close();   // under Mono the title-bar close is this same WM_CLOSE, reason UserClosing
            // A user close hides the panel and keeps it alive for reuse.
            Assert.Equal((false, false), (panel.Visible, panel.IsDisposed));

            var connect = Find(form, "buttonConnect");
            // OnMouseEnter is protected, so reflection simulates the hover without a real mouse.
            typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(connect, [EventArgs.Empty]);
            Assert.True(panel.Visible);
            // The panel must show the hovered button's help, which mentions Modbus TCP.
            Assert.Contains("Modbus TCP", panel.Controls.OfType<TextBox>().Single().Text);
        }
        finally
        {
            // The user's close asks "Close the program?"; dismissing that box lets the form close,
            // which disposes the panel and stops the live timer.
            using var dismiss = new System.Windows.Forms.Timer { Interval = 50 };
            dismiss.Tick += (_, _) => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal)?.Close();
            dismiss.Start();
            form.Close();
        }
    }
}
