/*
 * Sizes and places app windows. The requested content size is scaled by the window's DPI and
 * applied to the client area. The outer window is then shrunk if needed to fit the monitor's work
 * area, less a margin, and centred there.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace Daldatra.WinUI;

/// <summary>
/// The one place where every app window is sized.
/// </summary>
internal static class WindowSizing
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
    /// <summary>
    /// Sets the window's content size in screen units (conventional 96 DPI
    /// DIPs), then keeps the window wholly inside the monitor's work area:
    /// when the DPI-scaled natural size exceeds the work area, the window
    /// shrinks until it fits and stays centred, so it never covers the
    /// taskbar or runs off the screen at low resolutions.
    /// </summary>
    /// <param name="resizable">
    /// Whether the window may be resized and maximized.
    /// </param>
    public static void Set(Window window, int dipWidth, int dipHeight, bool resizable)
    {
        var nativeWindow = WindowNative.GetWindowHandle(window);
        // 96 DPI gives a scale of 1.0; at 144 DPI the scale is 1.5, so 1328 by 712 becomes a 1992
        // by 1068 pixel client area.
        var scale = GetDpiForWindow(nativeWindow) / 96d;
        var appWindow = window.AppWindow;
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = resizable;
            presenter.IsMaximizable = resizable;
        }

        appWindow.ResizeClient(new Windows.Graphics.SizeInt32(
            (int)Math.Round(dipWidth * scale),
            (int)Math.Round(dipHeight * scale)));

        var workArea = DisplayArea.GetFromWindowId(
            appWindow.Id,
            DisplayAreaFallback.Primary).WorkArea;
        var outer = appWindow.Size;
        // The 16-pixel allowance applies to the outer size, frame included; on a 1920 by 1040 work
        // area the limit is 1904 by 1024.
        var fitsWidth = outer.Width <= workArea.Width - 16;
        var fitsHeight = outer.Height <= workArea.Height - 16;
        if (!fitsWidth || !fitsHeight)
        {
            appWindow.Resize(new Windows.Graphics.SizeInt32(
                Math.Min(outer.Width, workArea.Width - 16),
                Math.Min(outer.Height, workArea.Height - 16)));
            outer = appWindow.Size;
        }

        // Centres within the work area, offset from its origin; a 1904-wide window on a 1920-wide
        // area starts 8 pixels in, and a window still larger than the area is pinned to its left
        // or top edge.
        appWindow.Move(new Windows.Graphics.PointInt32(
            workArea.X + Math.Max(0, (workArea.Width - outer.Width) / 2),
            workArea.Y + Math.Max(0, (workArea.Height - outer.Height) / 2)));
    }
}
