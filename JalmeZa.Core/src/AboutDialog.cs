/*
 * Builds and shows a fixed-size modal About window. ShowAbout creates the dialog for an owner,
 * shows it modally and disposes it when it closes. The constructor paints a banner by hand, then
 * stacks labels and links below it using a running vertical offset. It applies the shared theme
 * last and then sets the icon again.
 */
namespace JalmeZa.Core;

using System.Diagnostics;
using System.Drawing.Drawing2D;

/// <summary>
/// Ventana Acerca de: logo, nombre y versión de la aplicación, derechos y enlaces de contacto.
/// </summary>
public sealed class AboutDialog : Form
{
    /// <summary>detail agrega líneas específicas del programa que la invoca, debajo de la versión.</summary>
    private AboutDialog(string productName, string detail)
    {
        Text = string.Format(ChromeText.Get("AboutTitle"), productName);
        Icon = EvtenexBrand.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = EvtenexBrand.Card;
        ForeColor = EvtenexBrand.Text;

        // The client size has to be set before any Link call, because Link sizes each link from
        // ClientSize.Width.
        const int W = 480, H = 416;
        ClientSize = new Size(W, H);

        // La cabecera va sobre fondo blanco y queda marcada para que el tema no la cambie.
        var banner = new Panel { Dock = DockStyle.Top, Height = 132, BackColor = Color.White, Tag = "NoTheme" };
        banner.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            using (var corporate = new SolidBrush(EvtenexBrand.Blue)) g.FillRectangle(corporate, 0, 0, banner.Width, 6);
            // The green accent is drawn after the blue strip and covers its left third, so
            // swapping these two fills would hide the accent.
            using (var accent = new SolidBrush(EvtenexBrand.Green)) g.FillRectangle(accent, 0, 0, banner.Width / 3, 6);
            var logo = EvtenexBrand.Logo;
            // The logo is centred horizontally: x = (banner.Width - logo.Width) / 2, placed 12 px
            // from the top.
            g.DrawImage(logo, (banner.Width - logo.Width) / 2, 12, logo.Width, logo.Height);
            using var line = new Pen(EvtenexBrand.Border);
            g.DrawLine(line, 0, banner.Height - 1, banner.Width, banner.Height - 1);
        };

        const int M = 24;
        // Layout starts 10 px below the 132 px banner. Each step adds the control's height plus a
        // small gap, for example 32 + 4 = 36 for the name and 88 + 4 = 92 for the info block.
        int y = 142;

        var name = new Label
        {
            Text = productName,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Semibold", 14f),
            ForeColor = EvtenexBrand.Blue,
            Location = new Point(M - 12, y),
            Size = new Size(W - 2 * (M - 12), 32),
        };
        y += 36;

        string version = string.Format(ChromeText.Get("AboutVersion"), EvtenexBrand.Version);
        // Math.Max keeps the end year at 2025 or later even if the clock is behind. The text shows
        // "2025" in that year and a range such as "2025-2027" afterwards.
        int from = 2025, to = Math.Max(from, DateTime.Now.Year);
        string rights = string.Format(ChromeText.Get("AboutRights"), to == from ? "2025" : $"2025-{to}");
        var info = new Label
        {
            Text = version + (string.IsNullOrEmpty(detail) ? "" : "\n" + detail)
                 + "\n\n" + rights + "\n" + ChromeText.Get("AboutDisclaimer"),
            AutoSize = false,
            TextAlign = ContentAlignment.TopCenter,
            Location = new Point(M, y),
            Size = new Size(W - 2 * M, 88),
        };
        y += 92;

        var support = new Label
        {
            Text = ChromeText.Get("AboutSupport"),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = EvtenexBrand.Muted,
            Location = new Point(M, y),
            Size = new Size(W - 2 * M, 20),
        };
        y += 22;

        var website = Link("fabricante.example", "https://fabricante.example", y);
        y += 22;
        var mail = Link("info@fabricante.example", "mailto:info@fabricante.example", y);
        y += 26;
        // Crédito de los iconos, de Icons8.
        var icons = Link(ChromeText.Get("AboutIcons"), "https://icons8.com", y);
        icons.Font = new Font(Font.FontFamily, 8f);

        var ok = new Button
        {
            Text = ChromeText.Get("Ok"),
            DialogResult = DialogResult.OK,
            Size = new Size(92, 30),
        };
        // This anchors OK to the bottom-right corner: x = 480 - 92 - 24 + 8 = 372 and y = 416 - 30
        // - 12 = 374.
        ok.Location = new Point(ClientSize.Width - ok.Width - M + 8, ClientSize.Height - ok.Height - 12);
        AcceptButton = ok;
        // Because the same button is both accept and cancel, Enter and Esc each close the dialog
        // with DialogResult.OK.
        CancelButton = ok;

        Controls.AddRange(new Control[] { banner, name, info, support, website, mail, icons, ok });

        // Mismo tema visual que el resto de ventanas.
        EvtenexTheme.Apply(this);
        // Assigned again after EvtenexTheme.Apply, so the app icon is the last value set.
        Icon = EvtenexBrand.AppIcon;
    }

    /// <summary>
    /// Each link spans the client width minus 24 px on each side, which is 432 px at the 480 px
    /// width.
    /// </summary>
    private LinkLabel Link(string text, string url, int top)
    {
        var link = new LinkLabel
        {
            Text = text,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(24, top),
            Size = new Size(ClientSize.Width - 48, 22),
        };
        link.LinkClicked += (_, _) =>
        {
            // UseShellExecute passes the URL or mailto to the shell. Any failure is swallowed, so
            // the click just does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        };
        return link;
    }

    public static void ShowAbout(IWin32Window owner, string productName, string detail = null)
    {
        // The using declaration disposes the dialog once the modal ShowDialog call returns.
        using var dialog = new AboutDialog(productName, detail);
        dialog.ShowDialog(owner);
    }
}
