/*
 * Starts either the elevated relay or the tray program, whose window stays hidden until the tray
 * toggles it; exiting disposes every tab and the tray, then shuts down.
 */
namespace Terminal.App;

/// <summary>The start: an elevated session's relay, or the tray with the dropdown window.</summary>
public static class App
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (ShellSession.RunElevated(args)) return;
        // Hiding or closing windows never ends the program; only the tray's exit calls Shutdown.
        var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        var options = TerminalOptions.Load();
        Localization.Current.LanguageCode = options.Language;
        var window = new MainWindow(options);
        window.Tray = new TrayIcon(window.Toggle, window.ShowOptions, () =>
        {
            foreach (var tab in window.Tabs) tab.Dispose();
            window.Tray!.Dispose();
            application.Shutdown();
        });
        application.Run();
    }
}
