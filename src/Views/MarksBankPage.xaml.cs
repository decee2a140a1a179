/*
 * Sets the page's data context to App.Services.MarksBankVm when it is built, and ViewModel reads
 * that same property again on every access.
 */
using Microsoft.UI.Xaml.Controls;
using RalbeTec.ViewModels;

namespace RalbeTec.Views;

public sealed partial class MarksBankPage : Page
{
    public MarksBankPage()
    {
        InitializeComponent();
        DataContext = App.Services.MarksBankVm;
    }

    public MarksBankViewModel ViewModel => App.Services.MarksBankVm;
}
