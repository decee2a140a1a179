/*
 * Drives the login screen: it loads the public tenant list, applies the chosen tenant to the auth
 * service, and runs an online login or hands off to offline login. One IsBusy flag gates all three
 * commands, and every change to it re-raises their CanExecute. The offline command also needs
 * HasOfflineUsers, which is only set after tenants have been loaded. Failures from the load, apply
 * and login steps are shown through ErrorMessage rather than thrown to the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RalbeTec.Helpers;
using RalbeTec.Models;
using RalbeTec.Services;
using RalbeTec.Views;
using Microsoft.UI.Xaml.Navigation;

namespace RalbeTec.ViewModels;

public sealed class LoginViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly AsyncRelayCommand _loginCommand;
    private readonly AsyncRelayCommand _reloadTenantsCommand;
    private readonly AsyncRelayCommand _workOfflineCommand;
    private TenantInfo? _selectedTenant;
    private string _identifier = string.Empty;
    private string _password = string.Empty;
    private bool _rememberMe;
    private bool _isBusy;
    private bool _showPassword;
    private bool _hasOfflineUsers;
    private string? _errorMessage;

    public ObservableCollection<TenantInfo> Tenants { get; } = new();

    public LoginViewModel(AppServices services)
    {
        _services = services;
        _loginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy);
        _reloadTenantsCommand = new AsyncRelayCommand(LoadTenantsAsync, () => !IsBusy);
        // Offline work stays disabled until LoadTenantsAsync has found at least one offline user
        // with a PIN.
        _workOfflineCommand = new AsyncRelayCommand(WorkOfflineAsync, () => !IsBusy && HasOfflineUsers);
    }

    public TenantInfo? SelectedTenant
    {
        get => _selectedTenant;
        set
        {
            if (!SetProperty(ref _selectedTenant, value))
            {
                return;
            }

            // A setter cannot await, so the apply runs fire-and-forget, and ApplyTenantAsync
            // catches its own errors into ErrorMessage. Assigning the tenant that is already
            // selected returns early above and does not apply it again.
            _ = ApplyTenantAsync(value);
        }
    }

    public string Identifier
    {
        get => _identifier;
        set => SetProperty(ref _identifier, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public bool RememberMe
    {
        get => _rememberMe;
        set => SetProperty(ref _rememberMe, value);
    }

    public bool ShowPassword
    {
        get => _showPassword;
        set => SetProperty(ref _showPassword, value);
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
            _reloadTenantsCommand.RaiseCanExecuteChanged();
            _workOfflineCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasOfflineUsers
    {
        get => _hasOfflineUsers;
        private set
        {
            if (!SetProperty(ref _hasOfflineUsers, value))
            {
                return;
            }

            _workOfflineCommand.RaiseCanExecuteChanged();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public ICommand LoginCommand => _loginCommand;

    public ICommand ReloadTenantsCommand => _reloadTenantsCommand;

    public ICommand WorkOfflineCommand => _workOfflineCommand;

    public async Task LoadTenantsAsync()
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var list = await _services.Tenants.LoadPublicTenantsAsync();
            // The list is rebuilt in place so that bindings to the same collection instance see
            // the new items.
            Tenants.Clear();
            foreach (var item in list)
            {
                Tenants.Add(item);
            }

            // Reselects the tenant that auth already holds by matching Domain. If there is no
            // match, the first tenant is chosen, and an empty list gives null.
            var current = _services.Auth.CurrentTenant;
            SelectedTenant = current is null
                ? Tenants.FirstOrDefault()
                : Tenants.FirstOrDefault(t => t.Domain == current.Domain) ?? Tenants.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // This runs after the finally block and outside the try, so an exception here is not
        // turned into ErrorMessage.
        HasOfflineUsers = await _services.OfflineUsers.HasAnyWithPinAsync();
    }

    private async Task ApplyTenantAsync(TenantInfo tenant)
    {
        try
        {
            await _services.Auth.SetTenantAsync(tenant);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private async Task LoginAsync()
    {
        // Guards against a call that arrives while another operation is already running.
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        IsBusy = true;

        try
        {
            if (SelectedTenant is null)
            {
                throw new InvalidOperationException("Please select your school first.");
            }

            // The tenant is applied again here, so login does not depend on the setter's
            // fire-and-forget apply having finished or succeeded.
            await _services.Auth.SetTenantAsync(SelectedTenant);

            await _services.Auth.LoginAsync(Identifier, Password, RememberMe);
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

    private async Task WorkOfflineAsync()
    {
        // No asynchronous work is done; the await only satisfies the async signature that
        // AsyncRelayCommand expects.
        await Task.CompletedTask;
        // Navigation goes through the static App.Services rather than the injected _services, and
        // no parameter is passed.
        App.Services.Navigation.Navigate(typeof(OfflineLoginPage), null);
    }
}
