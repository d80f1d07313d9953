using System.Globalization;
using JalmeZa.Core;

namespace JalmeZaExample;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var settings = ExampleSettings.Load();
        var communicator = new TcpCommunicator(settings);
        // A language switch closes the form; it is built again under the new language and the
        // connection stays open.
        bool reload;
        do
        {
            var culture = new CultureInfo(settings.Language);
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture = culture;
            using var form = new ExampleForm(settings, communicator);
            Application.Run(form);
            reload = form.ReloadForLanguage;
        }
        while (reload);
        ModuleShell.RunSync(communicator.DisconnectAsync);
    }
}
