/*
 * Binds the page to the shared code-verification view model; the code-behind does nothing else.
 */
using Microsoft.UI.Xaml.Controls;

namespace RalbeTec.Views;

public sealed partial class VerifyCodePage : Page
{
    public VerifyCodePage()
    {
        InitializeComponent();
        DataContext = App.Services.VerifyCodeVm;
    }
}
