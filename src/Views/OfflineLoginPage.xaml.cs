/*
 * Binds the page to the shared offline-login view model, asks it to load users once the page has
 * loaded, and copies the chosen user and the typed PIN into it by hand.
 */
using RalbeTec.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RalbeTec.Models;

namespace RalbeTec.Views;

public sealed partial class OfflineLoginPage : Page
{
    public OfflineLoginPage()
    {
        InitializeComponent();
        DataContext = App.Services.OfflineLoginVm;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e) =>
        await App.Services.OfflineLoginVm.LoadUsersAsync();

    private void UserRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Selection reaches the view model only when the checked radio button's Tag holds an
        // OfflineUser; any other Tag is ignored.
        if (sender is RadioButton rb && rb.Tag is OfflineUser user &&
            DataContext is OfflineLoginViewModel vm)
        {
            vm.SelectedUser = user;
        }
    }

    private void PinBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is OfflineLoginViewModel vm && sender is PasswordBox pb)
            vm.Pin = pb.Password;
    }
}
