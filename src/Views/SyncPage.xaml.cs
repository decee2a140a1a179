/*
 * Binds the page to the shared sync view model and asks it to refresh asynchronously each time the
 * page's Loaded event fires.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RalbeTec.Views;

public sealed partial class SyncPage : Page
{
    public SyncPage()
    {
        InitializeComponent();
        DataContext = App.Services.SyncVm;
        Loaded += SyncPage_Loaded;
    }

    private async void SyncPage_Loaded(object sender, RoutedEventArgs e) =>
        await App.Services.SyncVm.RefreshAsync();
}
