/*
 * Hosts the app's inner navigation frame: on load it hands the frame to the navigation service,
 * opens the home page and checks the home radio button; afterwards each checked navigation radio
 * button maps its string Tag to a page type and navigates the frame there.
 */
using RalbeTec.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace RalbeTec.Views;

public sealed partial class ShellPage : Page
{
    public ShellPage()
    {
        InitializeComponent();
        DataContext = App.Services.ShellVm;
        Loaded += ShellPage_Loaded;
    }

    private void ShellPage_Loaded(object sender, RoutedEventArgs e)
    {
        App.Services.Navigation.RegisterFrame(ShellFrame);
        ShellFrame.Navigate(typeof(HomePage));
        NavHome.IsChecked = true;
    }

    private void NavItem_Checked(object sender, RoutedEventArgs e)
    {
        // A sender that is not a RadioButton, a non-string Tag, or an unknown tag that maps to
        // null leaves the frame where it is.
        if (sender is not RadioButton rb || rb.Tag is not string tag) return;
        System.Type? target = tag switch
        {
            "Home"       => typeof(HomePage),
            "MarksEntry" => typeof(MarksEntryPage),
            "MarksBank"  => typeof(MarksBankPage),
            "Sync"       => typeof(SyncPage),
            "Settings"   => typeof(SettingsPage),
            _            => null,
        };
        if (target is not null) ShellFrame.Navigate(target);
    }
}
