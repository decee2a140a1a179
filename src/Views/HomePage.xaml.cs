using Microsoft.UI.Xaml.Controls;

namespace RalbeTec.Views;

public sealed partial class HomePage : Page
{
    public HomePage()
    {
        InitializeComponent();
        DataContext = App.Services.HomeVm;
    }
}
