using System;
using System.Runtime.InteropServices;

namespace ObdeLio
{
    /// <summary>
    /// The few user32 / dwmapi calls that WinForms does not wrap.
    /// </summary>
    static class Native
    {
        public const int SW_RESTORE = 9;

        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")] static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Windows refuses SetForegroundWindow to a process that has had no input lately; a
        /// synthetic Alt tap around the call counts as that input.
        /// </summary>
        public static void ForceForeground(IntPtr hWnd)
        {
            keybd_event(0x12, 0, 0, UIntPtr.Zero);          // VK_MENU down
            SetForegroundWindow(hWnd);
            keybd_event(0x12, 0, 2, UIntPtr.Zero);          // KEYEVENTF_KEYUP
        }
    }
}
