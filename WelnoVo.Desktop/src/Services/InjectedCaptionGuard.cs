/*
 * Hooks a WPF window's message loop so non-client mouse presses carrying the remote injector's
 * signature are handled in managed code instead of by default processing. Left clicks on the
 * minimize, maximize or close buttons and left double-clicks on the caption change the window
 * directly. Real mouse input passes through untouched.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

using System.IO;

namespace WelnoVo.Desktop.Services;

public static class InjectedCaptionGuard
{
    [DllImport("user32.dll")]
    private static extern nint GetMessageExtraInfo();

    const int WM_NCLBUTTONDOWN = 0x00A1;
    const int WM_NCLBUTTONDBLCLK = 0x00A3;
    const int WM_NCRBUTTONDOWN = 0x00A4;
    const int WM_NCMBUTTONDOWN = 0x00A7;
    const int HTCAPTION = 2, HTMINBUTTON = 8, HTMAXBUTTON = 9, HTCLOSE = 20;

    public static void Attach(Window window)
    {
        // Without a window handle yet, no hook is added.
        if (PresentationSource.FromVisual(window) is not HwndSource src) return;
        src.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (msg != WM_NCLBUTTONDOWN && msg != WM_NCLBUTTONDBLCLK && msg != WM_NCRBUTTONDOWN && msg != WM_NCMBUTTONDOWN)
                return IntPtr.Zero;
            if (GetMessageExtraInfo() != RemoteInputInjector.InjectedSignature)
                return IntPtr.Zero; // vraie souris : comportement natif
            // The hit-test code arrives in wParam.
            int hit = (int)(long)wParam;
            var logPath = App.EditorTestLogPath;
            if (logPath != null) System.IO.File.AppendAllText(logPath, $"GUARD msg=0x{msg:X} hit={hit}{Environment.NewLine}");
            if (msg == WM_NCLBUTTONDOWN)
            {
                if (hit == HTMINBUTTON) window.WindowState = WindowState.Minimized;
                else if (hit == HTMAXBUTTON) window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                else if (hit == HTCLOSE) window.Close();
            }
            else if (msg == WM_NCLBUTTONDBLCLK && hit == HTCAPTION)
            {
                window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
            // Every injected press on these messages is marked handled, even right, middle or
            // unmatched clicks, so default processing never sees them.
            handled = true;
            return IntPtr.Zero;
        });
    }
}
