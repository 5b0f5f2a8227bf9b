/*
 * Starts the desktop app. The installer auto-start switch is handled first, then settings and
 * language are loaded, then a named mutex ensures only one instance runs per session before the
 * widget window starts the WPF loop.
 */
using System.Windows;
using System.Threading;

namespace NasDesk;
/// <summary>Windows bootstrap and single-instance coordination.</summary>
public static class Program
{
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current Windows session.
    /// </summary>
    internal const string InstanceMutex = @"Local\NasDesk.Desktop.1";
    [STAThread]
    public static int Main(string[] args) => Run(args, InstanceMutex);

    internal static int Run(string[] args, string mutexName)
    {
        // Applies only when this is the sole argument. It returns before settings load or the
        // mutex is taken.
        if (args.AsSpan().SequenceEqual(["--sync-autostart"]))
            return AutoStartRegistration.ConfigureForInstaller();
        Settings settings = Settings.Load();
        AppLanguage.Apply(settings.DisplayLanguage);
        bool background = args.Contains("--background");
        using Mutex instance = new(true, mutexName, out bool firstInstance);
        // A second instance exits with code 0, and shows a notice only when started in the
        // foreground.
        if (!firstInstance)
        {
            if (!background)
                MessageBox.Show(PreferencesText.Get("AlreadyRunning"), ProductInfo.Name);
            return 0;
        }

        // Closing windows does not end the app. Shutdown must be requested explicitly.
        Application app = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Theme.Apply(app, settings.Appearance);
        // Marks UI-thread exceptions as handled after showing them, so the app keeps running
        // instead of exiting.
        app.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(PreferencesText.Format("UnexpectedError", e.Exception.Message),
                ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
        string autoStartWarning = AutoStartRegistration.ReconcileAtLaunch(background);
        WidgetWindow widget = new(settings, background, autoStartWarning);
        app.MainWindow = widget;
        return app.Run(widget);
    }
}
