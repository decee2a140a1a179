/*
 * Collects a new offline PIN twice, validates it locally, stores it for the current user, and then
 * tells Auth that PIN setup is finished. Skip records a skip instead, when a user key exists, and
 * also completes setup. Both commands are disabled while IsBusy is set.
 */
using System.Windows.Input;
using RalbeTec.Helpers;
using RalbeTec.Services;

namespace RalbeTec.ViewModels;

public sealed class OfflinePinSetupViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly AsyncRelayCommand _setPinCommand;
    private readonly AsyncRelayCommand _skipCommand;
    private string? _errorMessage;
    private bool _isBusy;
    private string _pin = string.Empty;
    private string _confirmPin = string.Empty;

    public OfflinePinSetupViewModel(AppServices services)
    {
        _services = services;
        _setPinCommand = new AsyncRelayCommand(SetPinAsync, () => !IsBusy);
        _skipCommand = new AsyncRelayCommand(SkipAsync, () => !IsBusy);
    }

    public string Pin
    {
        get => _pin;
        set => SetProperty(ref _pin, value);
    }

    public string ConfirmPin
    {
        get => _confirmPin;
        set => SetProperty(ref _confirmPin, value);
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

            _setPinCommand.RaiseCanExecuteChanged();
            _skipCommand.RaiseCanExecuteChanged();
        }
    }

    public ICommand SetPinCommand => _setPinCommand;

    public ICommand SkipCommand => _skipCommand;

    /// <summary>
    /// Validation runs before IsBusy is set, so input errors return without touching busy state.
    /// For example, "12a4" passes the length check but fails the digits check, while "1234" against
    /// "1243" fails the match check.
    /// </summary>
    private async Task SetPinAsync()
    {
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(Pin) || Pin.Length < 4)
        {
            ErrorMessage = "PIN must be at least 4 digits.";
            return;
        }

        if (!Pin.All(char.IsDigit))
        {
            ErrorMessage = "PIN must contain digits only.";
            return;
        }

        if (Pin != ConfirmPin)
        {
            ErrorMessage = "PINs do not match.";
            return;
        }

        IsBusy = true;
        try
        {
            var userKey = _services.Auth.CurrentUserKey;
            if (string.IsNullOrEmpty(userKey))
            {
                // This is thrown rather than returned so that it reaches the catch and appears as
                // ErrorMessage.
                throw new InvalidOperationException("Session expired. Please log in again.");
            }

            await _services.OfflineUsers.SetPinAsync(userKey, Pin);
            // Setup is completed only after the PIN is stored; if SetPinAsync throws, completion
            // is skipped and the error is shown.
            await _services.Auth.CompletePinSetupAsync();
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
    /// Without a user key, nothing is recorded but setup still completes. Exceptions propagate
    /// because there is no catch, and IsBusy is still reset.
    /// </summary>
    private async Task SkipAsync()
    {
        IsBusy = true;
        try
        {
            var userKey = _services.Auth.CurrentUserKey;
            if (!string.IsNullOrEmpty(userKey))
            {
                await _services.OfflineUsers.SetPinSkippedAsync(userKey);
            }

            await _services.Auth.CompletePinSetupAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }
}
