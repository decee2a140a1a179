/*
 * Binds the page to the shared settings view model and refreshes it each time the page is
 * constructed, before it is shown.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RalbeTec.Views;

public sealed partial class SettingsPage : Page
{
    public SettingsPage()
    {
        InitializeComponent();
        DataContext = App.Services.SettingsVm;
        App.Services.SettingsVm.Refresh();
    }
}
