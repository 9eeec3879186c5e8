using System.Runtime.InteropServices;
using WinRT.Interop;

namespace LordaNia.App.Common.Window;

/// <summary>
/// Runs an action when Windows ends the session (log off, restart, shut down): the window
/// only hides on close, so without this the app would hold the session open.
/// </summary>
public static class SessionEndExit
{
    private const uint WM_ENDSESSION = 0x0016;

    private delegate IntPtr SubclassProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, UIntPtr idSubclass, UIntPtr refData);

    // Native code holds these callbacks: keep them alive for the life of the process.
    private static readonly List<SubclassProc> Callbacks = new();

    public static void Attach(Microsoft.UI.Xaml.Window window, Action onSessionEnd)
    {
        SubclassProc proc = (hWnd, msg, wParam, lParam, _, _) =>
        {
            // WM_ENDSESSION with a nonzero wParam means the session really is ending; zero means
            // the end was cancelled.
            if (msg == WM_ENDSESSION && wParam != IntPtr.Zero)
            {
                onSessionEnd();
            }
            // Every message, WM_ENDSESSION included, is still passed on to default handling.
            return DefSubclassProc(hWnd, msg, wParam, lParam);
        };

        lock (Callbacks) Callbacks.Add(proc);
        SetWindowSubclass(WindowNative.GetWindowHandle(window), proc, (UIntPtr)1, UIntPtr.Zero);
    }

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProc proc, UIntPtr idSubclass, UIntPtr refData);

    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
