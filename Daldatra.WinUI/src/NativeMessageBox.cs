/*
 * Shows a native Windows message box through user32 with no owner window, so it works even when no
 * WinUI window exists; the icon constants are passed as the box's type flags.
 */
using System.Runtime.InteropServices;

namespace Daldatra.WinUI;

/// <summary>
/// A native Windows dialog, used when no WinUI window can be relied on,
/// such as a startup failure before the first window shows.
/// </summary>
internal static class NativeMessageBox
{
    public const uint ErrorIcon = 0x00000010;
    public const uint WarningIcon = 0x00000030;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    public static void Show(string message, string caption, uint icon)
    {
        MessageBoxW(nint.Zero, message, caption, icon);
    }
}
