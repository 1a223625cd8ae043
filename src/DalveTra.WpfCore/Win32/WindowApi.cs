/*
 * Declares the user32 functions GetWindowRect and SetWindowPos, the RECT that GetWindowRect fills,
 * and the special handles that SetWindowPos accepts as its insert-after argument to place a window
 * above or below others.
 */
using System;
using System.Runtime.InteropServices;

namespace DalveTra.WpfCore.Win32
{
    /// <summary>
    /// user32 calls that NonTopmostPopup uses to move a popup window in the z-order.
    /// </summary>
    internal static class WindowApi
    {
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        public static readonly IntPtr HWND_TOP = new IntPtr(0);
        public static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        /// <summary>
        /// Sequential layout keeps the four ints in the order of the Win32 RECT, which
        /// GetWindowRect fills in screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    }
}
