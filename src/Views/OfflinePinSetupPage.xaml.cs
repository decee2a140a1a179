/*
 * Binds the page to the shared PIN-setup view model and copies each PIN box's text into it on
 * every change, so the view model holds the current text of both boxes.
 */
using RalbeTec.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RalbeTec.Views;

public sealed partial class OfflinePinSetupPage : Page
{
    public OfflinePinSetupPage()
    {
        InitializeComponent();
        DataContext = App.Services.OfflinePinSetupVm;
    }

    private void PinBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is OfflinePinSetupViewModel vm && sender is PasswordBox pb)
            vm.Pin = pb.Password;
    }

    /// <summary>
    /// The confirmation box feeds ConfirmPin, kept apart from Pin.
    /// </summary>
    private void ConfirmPinBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is OfflinePinSetupViewModel vm && sender is PasswordBox pb)
            vm.ConfirmPin = pb.Password;
    }
}
