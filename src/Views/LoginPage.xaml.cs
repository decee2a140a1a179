using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalbeTec.ViewModels;

namespace RalbeTec.Views;

public sealed partial class LoginPage : Page
{
    public LoginPage()
    {
        InitializeComponent();
        DataContext = App.Services.LoginVm;
    }

    /// <summary>
    /// Copies the password on every keystroke, so the view model always holds the box's current text.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm && sender is PasswordBox pb)
            vm.Password = pb.Password;
    }

    private void ShowPassword_Click(object sender, RoutedEventArgs e)
    {
        PasswordBox.PasswordRevealMode = sender is CheckBox { IsChecked: true }
            ? PasswordRevealMode.Visible
            : PasswordRevealMode.Hidden;
    }
}
