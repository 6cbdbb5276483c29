/*
 * Runs startup: installs failure handlers, requires a valid licence, and only then creates and
 * shows the main window. When no licence loads, the activation dialog runs and the licence is read
 * again; a dialog that does not return true, or a licence still missing afterwards, ends the app.
 */
using System;
using System.Windows;

namespace TordaLio;

public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Activation and setup can be cancelled long after setup has closed. Keep startup ownership explicit.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        StartupTrace.Mark("application startup");
        DispatcherUnhandledException += (_, args) => StartupTrace.Failure("UI failure", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => StartupTrace.Failure("Unhandled failure", args.ExceptionObject as Exception);
        DialogScreenFit.Initialize();

        var license = LicenseService.LoadValidLicense();
        if (license is null)
        {
            var activation = new ActivationWindow();
            if (activation.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            license = LicenseService.LoadValidLicense();
        }

        if (license is null)
        {
            Shutdown();
            return;
        }

        StartupTrace.Mark("construct window");
        var window = new MainWindow(license);
        StartupTrace.Mark("window constructed");
        // Shutdown mode moves to OnMainWindowClose only after MainWindow is set, so closing this
        // window, not the earlier dialog, ends the app.
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        StartupTrace.Mark("show window");
        window.Show();
        StartupTrace.Mark("window shown");
    }
}
