/*
 * Keeps every window inside the screen's work area: once a window has loaded, a window taller or
 * wider than the work area is cut to it and moved into view.
 */
using System.Windows;

namespace TordaLio;

public static class DialogScreenFit
{
    public static void Initialize() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Fit((Window)sender)));

    private static void Fit(Window window)
    {
        var area = SystemParameters.WorkArea;
        if (window.ActualHeight > area.Height) { window.Height = area.Height; window.Top = area.Top; }
        if (window.ActualWidth > area.Width) { window.Width = area.Width; window.Left = area.Left; }
    }
}
