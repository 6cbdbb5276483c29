/*
 * Places a window over a screen given in device pixels, such as a WinForms screen's bounds,
 * converting to the window's device-independent units.
 */
using System.Windows;
using System.Windows.Media;

namespace TordaLio;

public static class DisplayPlacement
{
    public static void SetBounds(Window window, System.Drawing.Rectangle bounds, bool topmost)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        window.WindowState = WindowState.Normal;
        window.WindowStyle = WindowStyle.None;
        window.Left = bounds.Left / dpi.DpiScaleX;
        window.Top = bounds.Top / dpi.DpiScaleY;
        window.Width = bounds.Width / dpi.DpiScaleX;
        window.Height = bounds.Height / dpi.DpiScaleY;
        window.Topmost = topmost;
    }
}
