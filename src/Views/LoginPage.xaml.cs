using Microsoft.UI.Xaml.Controls;

namespace RalbeTec.Views;

public sealed partial class LoginPage : Page
{
    public LoginPage()
    {
        InitializeComponent();
        DataContext = App.Services.LoginVm;
    }
}
