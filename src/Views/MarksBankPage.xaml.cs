using Microsoft.UI.Xaml.Controls;

namespace RalbeTec.Views;

public sealed partial class MarksBankPage : Page
{
    public MarksBankPage()
    {
        InitializeComponent();
        DataContext = App.Services.MarksBankVm;
    }
}
