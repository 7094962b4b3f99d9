/*
 * Starts the desktop app on an STA thread, applying WinForms defaults before running the main
 * window's message loop.
 */
namespace GALRALIX.Connector.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new MainWindow());
    }
}
