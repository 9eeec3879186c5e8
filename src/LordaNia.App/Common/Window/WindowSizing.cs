/*
 * Converts effective-pixel sizes to physical pixels using the window's DPI. It then sets a
 * starting rectangle centred in the display's work area and, for an overlapped presenter, a
 * minimum size. If there is no AppWindow, nothing is done.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using WinRT.Interop;

namespace LordaNia.App.Common.Window;

/// <summary>Gives a window its starting size (in effective pixels), centred on its display, and a minimum size.</summary>
public static class WindowSizing
{
    public static void Apply(Microsoft.UI.Xaml.Window window, int width, int height, int minWidth, int minHeight)
    {
        var appWindow = window.AppWindow;
        if (appWindow is null) return;

        // 96 DPI gives a scale of 1; at 144 DPI the scale is 1.5, so a 1000 by 700 request becomes
        // 1500 by 1050 physical pixels. A zero DPI result is turned into a scale of 1 below.
        var scale = GetDpiForWindow(WindowNative.GetWindowHandle(window)) / 96.0;
        if (scale <= 0) scale = 1;

        var size = new SizeInt32((int)(width * scale), (int)(height * scale));
        var workArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // The size is clamped to the work area before centring. For example, a 1500-wide window on
        // a 1920-wide area starting at X 0 is placed at X 210.
        size.Width = Math.Min(size.Width, workArea.Width);
        size.Height = Math.Min(size.Height, workArea.Height);
        appWindow.MoveAndResize(new RectInt32(
            workArea.X + (workArea.Width - size.Width) / 2,
            workArea.Y + (workArea.Height - size.Height) / 2,
            size.Width,
            size.Height));

        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(minWidth * scale);
            presenter.PreferredMinimumHeight = (int)(minHeight * scale);
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
}
