/*
 * Starts the app by showing a splash window that reports initialization progress, then creates,
 * maximizes and activates the main window before closing the splash and scheduling a background
 * update check. One shared AppServices instance and the static MainWindow reference are exposed to
 * other code. DispatchToUiThread uses the main window's dispatcher and runs the action inline when
 * no main window exists yet. UI exceptions are marked handled, so they do not end the process, and
 * are logged.
 */
using RalbeTec.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace RalbeTec;

public partial class App : Application
{
    private MainWindow? _window;

    public static MainWindow? MainWindow { get; private set; }

    public static AppServices Services { get; } = new();

    public App()
    {
        InitializeComponent();
        UnhandledException += OnUnhandledException;
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var splash = new SplashWindow();
        splash.Activate();

        // The splash stays up until initialization completes; each progress message goes to
        // UpdateStatus, which moves it onto the splash's thread.
        await Services.InitializeAsync(msg => splash.UpdateStatus(msg));

        _window = new MainWindow();
        // Set before InitializeRoot so DispatchToUiThread finds the dispatcher from here on.
        MainWindow = _window;
        _window.InitializeRoot();
        _window.Activate();

        if (_window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            presenter.Maximize();

        splash.Close();

        // Non-blocking background update check — does not block the splash/login flow.
        _ = StartUpdateCheckAsync();
    }

    private static async Task StartUpdateCheckAsync()
    {
        await Task.Delay(750);
        await Services.Updates.CheckForUpdatesAsync(userInitiated: false);
    }

    /// <summary>Dispatches an action to the UI thread via the main window's dispatcher, if available.</summary>
    public static void DispatchToUiThread(Action action)
    {
        var dispatcher = MainWindow?.DispatcherQueue;
        if (dispatcher is not null)
            dispatcher.TryEnqueue(() => action());
        else
            action();
    }

    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        Services.Logger.LogErrorAsync("Unhandled UI exception.", e.Exception);
    }
}
