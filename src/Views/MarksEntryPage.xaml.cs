using Microsoft.UI.Xaml.Controls;

namespace RalbeTec.Views;

public sealed partial class MarksEntryPage : Page
{
    public MarksEntryPage()
    {
        InitializeComponent();
        DataContext = App.Services.MarksEntryVm;
    }
}
