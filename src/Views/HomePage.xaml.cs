using Microsoft.UI.Xaml.Controls;
using RalbeTec.ViewModels;

namespace RalbeTec.Views;

public sealed partial class HomePage : Page
{
    public HomePage()
    {
        InitializeComponent();
        DataContext = App.Services.HomeVm;
        // The greeting is read from the session each time the page is created, as sign-in may have
        // changed it since start-up.
        App.Services.HomeVm.Refresh();
    }

    /// <summary>
    /// Opens the chosen module's page in the shell's frame, which the navigation service targets.
    /// </summary>
    private void Modules_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is HomeViewModel.HomeModule module)
            App.Services.Navigation.Navigate(module.TargetPage);
    }
}
