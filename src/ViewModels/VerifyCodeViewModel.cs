/*
 * Handles the second-factor step: verifying a 6-digit code, requesting a new code, or cancelling,
 * each through the auth service. All three commands share IsBusy, so only one runs at a time. Each
 * method also rechecks IsBusy, so an Execute call that skips CanExecute does nothing while another
 * action runs. Failures are shown through ErrorMessage rather than propagated.
 */
using System.Text.RegularExpressions;
using System.Windows.Input;
using RalbeTec.Helpers;
using RalbeTec.Services;

namespace RalbeTec.ViewModels;

public sealed class VerifyCodeViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly AsyncRelayCommand _verifyCommand;
    private readonly AsyncRelayCommand _resendCommand;
    private readonly AsyncRelayCommand _cancelCommand;
    private string? _errorMessage;
    private string? _infoMessage;
    private bool _isBusy;
    private string _otpCode = string.Empty;

    public VerifyCodeViewModel(AppServices services)
    {
        _services = services;
        _verifyCommand = new AsyncRelayCommand(VerifyAsync, () => !IsBusy);
        _resendCommand = new AsyncRelayCommand(ResendAsync, () => !IsBusy);
        _cancelCommand = new AsyncRelayCommand(CancelAsync, () => !IsBusy);
    }

    public string OtpCode
    {
        get => _otpCode;
        set => SetProperty(ref _otpCode, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public string? InfoMessage
    {
        get => _infoMessage;
        set => SetProperty(ref _infoMessage, value);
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

            _verifyCommand.RaiseCanExecuteChanged();
            _resendCommand.RaiseCanExecuteChanged();
            _cancelCommand.RaiseCanExecuteChanged();
        }
    }

    public ICommand VerifyCommand => _verifyCommand;

    public ICommand ResendCommand => _resendCommand;

    public ICommand CancelCommand => _cancelCommand;

    private async Task VerifyAsync()
    {
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        InfoMessage = null;
        IsBusy = true;
        try
        {
            var code = OtpCode.Trim();
            // The input is trimmed first, so " 123456 " passes, while "12345" or "12 456" fails.
            if (!Regex.IsMatch(code, @"^\d{6}$"))
            {
                // The format error is thrown so that it takes the same catch path as service
                // errors.
                throw new InvalidOperationException("Please enter the 6-digit verification code.");
            }

            await _services.Auth.VerifyTwoFactorAsync(code);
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

    private async Task ResendAsync()
    {
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = null;
        InfoMessage = null;
        IsBusy = true;
        try
        {
            await _services.Auth.ResendTwoFactorAsync();
            // The typed code is cleared only after the resend succeeds.
            OtpCode = string.Empty;
            InfoMessage = "A new verification code has been sent to your email.";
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

    private async Task CancelAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Unlike verify and resend, cancel leaves any earlier messages in place until a new error
        // replaces them.
        IsBusy = true;
        try
        {
            await _services.Auth.CancelTwoFactorAsync();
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
}
