using System.IO;
using System.Windows;

namespace Shrinkr;

/// <summary>
/// Asks for the licence agreement to be accepted on first run, then builds the main window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ShutdownMode = ShutdownMode.OnExplicitShutdown; // closing the agreement window must not exit the app
        if (!LicenceAgreementWindow.EnsureAccepted(AppSettings.Load()))
        {
            Shutdown();
            return;
        }
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}

/// <summary>
/// The settings and license both live in %AppData%\Shrinkr (or in SHRINKR_DATA_DIR when that is set),
/// so the folder is defined in one place.
/// </summary>
public static class AppData
{
    public static readonly string Folder =
        Environment.GetEnvironmentVariable("SHRINKR_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Shrinkr");
}
