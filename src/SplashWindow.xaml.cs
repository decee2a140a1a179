/*
 * Borderless, fixed-size splash window centered on its display's work area, with status text that
 * can be set from any thread.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace RalbeTec;

public sealed partial class SplashWindow : Window
{
    private const int SplashWidth = 440;
    private const int SplashHeight = 300;

    public SplashWindow()
    {
        InitializeComponent();
        ConfigureWindow();
    }

    public void UpdateStatus(string message)
    {
        // TryEnqueue lets callers on background threads set the text on the window's own thread.
        DispatcherQueue.TryEnqueue(() => StatusText.Text = message);
    }

    private void ConfigureWindow()
    {
        var presenter = OverlappedPresenter.Create();
        presenter.SetBorderAndTitleBar(false, false);
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        AppWindow.SetPresenter(presenter);
        AppWindow.Resize(new SizeInt32(SplashWidth, SplashHeight));
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        // Centering uses the work area, which leaves out the taskbar. For example, a work area at
        // x 0 and 1920 wide gives 0 + (1920 − 440) / 2 = 740.
        var x = area.WorkArea.X + (area.WorkArea.Width - SplashWidth) / 2;
        var y = area.WorkArea.Y + (area.WorkArea.Height - SplashHeight) / 2;
        AppWindow.Move(new PointInt32(x, y));
    }
}
