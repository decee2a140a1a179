/*
 * Presents tenant, session and version details for the settings page, and exposes logout and
 * manual update-check commands. Refresh pulls these values from Auth and the version service. It
 * falls back to "—" and false when no tenant or session exists, and it must run before the initial
 * placeholders are replaced. Logout and the update check each have their own busy flag, so one can
 * run while the other is disabled.
 */
using System.Windows.Input;
using RalbeTec.Helpers;
using RalbeTec.Services;

namespace RalbeTec.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private bool _rememberMe;
    private bool _isBusy;
    private bool _isCheckingForUpdates;
    private readonly AsyncRelayCommand _logoutCommand;
    private readonly AsyncRelayCommand _checkForUpdatesCommand;
    /// <summary>
    /// These placeholders are shown until Refresh runs.
    /// </summary>
    private string _appVersion = "1.0.0";
    private string _tenantName = "—";
    private string _tenantDomain = "—";
    private string _username = "—";
    private string _teacherName = "—";
    private string _updateStatusMessage = string.Empty;

    public SettingsViewModel(AppServices services)
    {
        _services = services;
        _logoutCommand = new AsyncRelayCommand(LogoutAsync, () => !IsBusy);
        // This is gated on IsCheckingForUpdates, not IsBusy, so a running logout does not disable
        // it.
        _checkForUpdatesCommand = new AsyncRelayCommand(CheckForUpdatesAsync, () => !IsCheckingForUpdates);
    }

    public string AppVersion
    {
        get => _appVersion;
        set => SetProperty(ref _appVersion, value);
    }

    public string TenantName
    {
        get => _tenantName;
        set => SetProperty(ref _tenantName, value);
    }

    public string TenantDomain
    {
        get => _tenantDomain;
        set => SetProperty(ref _tenantDomain, value);
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    public string TeacherName
    {
        get => _teacherName;
        set => SetProperty(ref _teacherName, value);
    }

    public bool RememberMe
    {
        get => _rememberMe;
        set => SetProperty(ref _rememberMe, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            _logoutCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsCheckingForUpdates
    {
        get => _isCheckingForUpdates;
        set
        {
            if (!SetProperty(ref _isCheckingForUpdates, value))
            {
                return;
            }

            _checkForUpdatesCommand.RaiseCanExecuteChanged();
        }
    }

    public string UpdateStatusMessage
    {
        get => _updateStatusMessage;
        set => SetProperty(ref _updateStatusMessage, value);
    }

    public ICommand LogoutCommand => _logoutCommand;

    public ICommand CheckForUpdatesCommand => _checkForUpdatesCommand;

    public void Refresh()
    {
        var tenant = _services.Auth.CurrentTenant;
        var session = _services.Auth.CurrentSession;
        TenantName = tenant?.Name ?? "—";
        TenantDomain = tenant?.Domain ?? "—";
        Username = session?.Username ?? "—";
        TeacherName = session?.TeacherName ?? "—";
        // Without a session this shows false.
        RememberMe = session?.Remember ?? false;
        AppVersion = _services.Version.CurrentVersion;
    }

    private async Task LogoutAsync()
    {
        IsBusy = true;
        try
        {
            await _services.Auth.SignOutAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The status text is set before the call. On success it becomes a timestamp in the current
    /// culture's general short format, such as "Last update check: 3/4/2025 2:15 PM". If the check
    /// throws, the "Checking" text stays and the exception propagates, but the flag is still
    /// cleared.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        IsCheckingForUpdates = true;
        UpdateStatusMessage = "Checking for updates…";
        try
        {
            await _services.Updates.CheckForUpdatesAsync(true);
            UpdateStatusMessage = $"Last update check: {DateTime.Now:g}";
        }
        finally
        {
            IsCheckingForUpdates = false;
        }
    }
}
