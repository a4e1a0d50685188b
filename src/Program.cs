/*
 * Starts the app: installs the PDF font resolver, applies Windows Forms settings, then runs the
 * main window.
 */
using DocumentScanner.Services;

namespace DocumentScanner;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        // Set first so every PDF built later finds its fonts through this resolver.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver = new PdfFontResolver();
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
