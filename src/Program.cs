/*
 * Loads the Windows App SDK runtime and starts the XAML app with a dispatcher-backed
 * synchronization context, so awaits resume on the UI thread. It unloads the runtime once
 * Application.Start returns.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using WinRT;

namespace RalbeTec;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Bootstrap must run before WinRT/XAML initialization.
        Bootstrap.Initialize(Microsoft.WindowsAppSDK.Release.MajorMinor);
        ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        Bootstrap.Shutdown();
    }
}
