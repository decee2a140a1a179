/*
 * Wraps one registered XAML Frame. Until RegisterFrame is called, Navigate and CanGoBack return
 * false and GoBack does nothing.
 */
using Microsoft.UI.Xaml.Controls;

namespace RalbeTec.Services;

public sealed class NavigationService
{
    private Frame? _frame;

    /// <summary>
    /// A later call replaces the frame registered earlier.
    /// </summary>
    public void RegisterFrame(Frame frame)
    {
        _frame = frame;
    }

    public bool Navigate(Type pageType, object? parameter = null)
    {
        return _frame?.Navigate(pageType, parameter) ?? false;
    }

    public bool CanGoBack => _frame?.CanGoBack ?? false;

    public void GoBack()
    {
        if (_frame?.CanGoBack == true)
            _frame.GoBack();
    }
}
