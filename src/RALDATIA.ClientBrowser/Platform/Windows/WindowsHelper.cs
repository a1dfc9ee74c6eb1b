/*
 * Implements the window-raising operation through the Win32 user32 API by passing the WPF window's
 * native handle to SetForegroundWindow.
 */
using RALDATIA.ClientBrowser.Interfaces;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RALDATIA.ClientBrowser.Platform.Windows
{
    class WindowsHelper : IWindowsHelper
    {
        [DllImport("User32.dll")]
        public static extern Boolean SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hwnd, Int32 nCmdShow);

        public void BringWindowToForeground(Window window)
        {
            // The handle stays zero until the window has been shown and its native window exists.
            var handle = new WindowInteropHelper(window).Handle;
            SetForegroundWindow(handle);
        }
    }
}
