/*
 * Hosts the root frame and chooses its page from the authentication state, running the same choice
 * again whenever that state changes. Signed-in users get the shell while the marks entry and marks
 * bank view models load together. Pending two-factor and PIN setup each get their own page.
 * Otherwise the offline login page is chosen only when offline and some offline user has a PIN,
 * with the regular login page as the fallback. Each window activation asks the auth service to
 * ping if needed.
 */
using RalbeTec.Services;
using RalbeTec.Views;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.IO;

namespace RalbeTec;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = App.Services.Configuration.AppDisplayName;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "CaltevikLogo.ico"));
        App.Services.Navigation.RegisterFrame(RootFrame);
        Activated += OnActivated;
        App.Services.Auth.AuthStateChanged += OnAuthStateChanged;
    }

    public void InitializeRoot() => _ = NavigateForAuthStateAsync();

    private async void OnAuthStateChanged(object? sender, EventArgs e)
        => await NavigateForAuthStateAsync();

    private async Task NavigateForAuthStateAsync()
    {
        // The shell registers its own frame, so the root frame is taken back before every change.
        App.Services.Navigation.RegisterFrame(RootFrame);
        var state = App.Services.Auth.CurrentState;
        if (state == AuthState.SignedIn)
        {
            RootFrame.Navigate(typeof(ShellPage));
            // The shell is navigated to first, so it is shown while both loads run in parallel.
            await Task.WhenAll(
                App.Services.MarksEntryVm.InitializeAsync(),
                App.Services.MarksBankVm.RefreshAsync());
        }
        else if (state == AuthState.TwoFactorPending)
            RootFrame.Navigate(typeof(VerifyCodePage));
        else if (state == AuthState.PinSetupRequired)
            RootFrame.Navigate(typeof(OfflinePinSetupPage));
        else if (!App.Services.Connectivity.IsOnline &&
                 await App.Services.OfflineUsers.HasAnyWithPinAsync())
            RootFrame.Navigate(typeof(OfflineLoginPage));
        else
            RootFrame.Navigate(typeof(LoginPage));
    }

    private async void OnActivated(object sender, WindowActivatedEventArgs args)
        => await App.Services.Auth.PingIfNeededAsync();
}
