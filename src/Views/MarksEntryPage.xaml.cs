/*
 * Binds the page to the shared marks entry view model and passes a chosen CSV file's path to it
 * for preview, showing any picker or import failure through the view model's message.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalbeTec.ViewModels;
using Windows.Storage.Pickers;

namespace RalbeTec.Views;

public sealed partial class MarksEntryPage : Page
{
    public MarksEntryPage()
    {
        InitializeComponent();
        DataContext = App.Services.MarksEntryVm;
    }

    public MarksEntryViewModel ViewModel => App.Services.MarksEntryVm;

    /// <summary>
    /// Picks a CSV file for this window and hands its path to the view model, which previews it.
    /// </summary>
    private async void ChooseCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker();
            picker.FileTypeFilter.Add(".csv");
            // A desktop app's picker must be tied to a window handle before it opens, here the
            // main window.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            var file = await picker.PickSingleFileAsync();
            // A cancelled pick returns null, so nothing is imported.
            if (file is not null)
                await ViewModel.SetImportFileAsync(file.Path);
        }
        catch (Exception ex)
        {
            // The handler is async void, so failures are caught and shown here rather than left to
            // escape.
            ViewModel.Message = ex.Message;
        }
    }
}
