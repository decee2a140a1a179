/*
 * Drives the offline sign-in screen. LoadUsersAsync fills Users from the offline user store and
 * selects the first entry. LoginCommand then checks that the selected user has a PIN, verifies the
 * typed PIN, and passes the user to Auth.LoginOfflineAsync. IsBusy gates both commands, and login
 * is additionally re-evaluated whenever the selection changes. LoginOnlineCommand only signs out
 * through the auth service.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RalbeTec.Helpers;
using RalbeTec.Models;
using RalbeTec.Services;

namespace RalbeTec.ViewModels;

public sealed class OfflineLoginViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly AsyncRelayCommand _loginCommand;
    private readonly AsyncRelayCommand _loginOnlineCommand;
    private OfflineUser? _selectedUser;
    private string? _errorMessage;
    private bool _isBusy;
    private string _pin = string.Empty;

    public ObservableCollection<OfflineUser> Users { get; } = new();

    public OfflineLoginViewModel(AppServices services)
    {
        _services = services;
        // Login needs a selected user as well as no action in progress.
        _loginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy && SelectedUser != null);
        _loginOnlineCommand = new AsyncRelayCommand(LoginOnlineAsync, () => !IsBusy);
    }

    public OfflineUser? SelectedUser
    {
        get => _selectedUser;
        set
        {
            // Assigning the same user does nothing. A different user clears the PIN and error, so
            // a PIN typed for one account is never submitted for another.
            if (!SetProperty(ref _selectedUser, value))
            {
                return;
            }

            Pin = string.Empty;
            ErrorMessage = null;
            _loginCommand.RaiseCanExecuteChanged();
        }
    }

    public string Pin
    {
        get => _pin;
        set => SetProperty(ref _pin, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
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

            _loginCommand.RaiseCanExecuteChanged();
            _loginOnlineCommand.RaiseCanExecuteChanged();
        }
    }

    public ICommand LoginCommand => _loginCommand;

    public ICommand LoginOnlineCommand => _loginOnlineCommand;

    public async Task LoadUsersAsync()
    {
        var users = await _services.OfflineUsers.GetAllAsync();
        // The list is cleared before refilling so that repeated loads do not duplicate entries. An
        // empty store leaves SelectedUser null, which keeps login disabled.
        Users.Clear();
        foreach (var user in users)
        {
            Users.Add(user);
        }

        SelectedUser = Users.FirstOrDefault();
    }

    private async Task LoginAsync()
    {
        var user = SelectedUser;
        if (user == null)
        {
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // Each early return still runs the finally block, so IsBusy is reset after a
            // validation message.
            if (!user.HasPin)
            {
                ErrorMessage = "Offline access is not set up for this account. Please log in online to create an offline PIN.";
                return;
            }

            if (!await _services.OfflineUsers.VerifyPinAsync(user.UserKey, Pin))
            {
                ErrorMessage = "Incorrect PIN. Please try again.";
                return;
            }

            await _services.Auth.LoginOfflineAsync(user);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// There is no catch here, so a sign-out failure propagates to the command, although IsBusy is
    /// still reset.
    /// </summary>
    private async Task LoginOnlineAsync()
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
}
