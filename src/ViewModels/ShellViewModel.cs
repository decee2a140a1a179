/*
 * Holds shell-level state: a fixed navigation list, a pending-sync badge and a connectivity flag.
 * The connectivity flag starts from the service's current value and then follows its
 * ConnectivityChanged event, with each update dispatched to the UI thread.
 */
using RalbeTec.Helpers;
using RalbeTec.Models;
using RalbeTec.Services;
using RalbeTec.Views;

namespace RalbeTec.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    private readonly AppServices _services;
    private bool _isOnline;
    private string _syncBadge = string.Empty;

    public ShellViewModel(AppServices services)
    {
        _services = services;
        _isOnline = services.Connectivity.IsOnline;
        services.Connectivity.ConnectivityChanged += OnConnectivityChanged;
        NavItems =
        [
            new NavItem("Home", "Home", typeof(HomePage), null),
            new NavItem("Marks Entry", "Edit", typeof(MarksEntryPage), null),
            new NavItem("Marks Bank", "Library", typeof(MarksBankPage), null),
            new NavItem("Sync", "Sync", typeof(SyncPage), null),
            new NavItem("Settings", "Settings", typeof(SettingsPage), null)
        ];
    }

    public IReadOnlyList<NavItem> NavItems { get; }

    public string SyncBadge
    {
        get => _syncBadge;
        set => SetProperty(ref _syncBadge, value);
    }

    public bool IsOnline
    {
        get => _isOnline;
        private set
        {
            if (!SetProperty(ref _isOnline, value))
            {
                return;
            }

            // IsOffline and ConnectivityLabel are computed from IsOnline, so their change
            // notifications are raised here.
            OnPropertyChanged(nameof(IsOffline));
            OnPropertyChanged(nameof(ConnectivityLabel));
        }
    }

    public bool IsOffline => !IsOnline;

    public string ConnectivityLabel => IsOnline ? "Online" : "Offline";

    public async Task RefreshAsync()
    {
        var count = await _services.MarkQueue.CountAsync(_services.Auth.CurrentUserKey);
        // A count of 0 gives an empty badge, 42 gives "42", and 150 gives "99+".
        SyncBadge = count > 0 ? (count > 99 ? "99+" : count.ToString()) : string.Empty;
    }

    private void OnConnectivityChanged(object? sender, bool isOnline)
    {
        // The property is set through the UI dispatcher so that its change notifications reach
        // bindings on the UI thread.
        App.DispatchToUiThread(() => IsOnline = isOnline);
    }
}
