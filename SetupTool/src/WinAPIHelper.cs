/*
 * Wraps user32 calls and reads the OS version for the rest of the app. Main adds its system-menu
 * items through GetSystemMenu and AppendMenu, then reads their ids back in WndProc.
 * FindAndShowWindow brings an existing top-level window to the front by its caption. GetWinVersion
 * sorts Environment.OSVersion into the WinVersion values.
 */
using NLog;
using System;
using System.Runtime.InteropServices;

namespace SetupTool
{
    public static class WinAPIHelper
    {
        #region Win API Functions and Constants
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern IntPtr SetFocus(HandleRef hWnd);

        [DllImport("user32.dll", SetLastError = false)]
        public static extern IntPtr FindWindow(string className, string windowTitle);

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool InsertMenu(IntPtr hMenu, Int32 uPosition, Int32 uFlags, Int32 uIDNewItem, string lpNewItem);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DrawMenuBar(IntPtr hWnd);

        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_RESTORE = 0xF120;
        private const int SW_SHOW = 5;
        private const int SW_RESTORE = 9;
        #endregion Win API Functions and Constants

        /// <summary>
        /// The caption must match the window title exactly, because FindWindow is given no class
        /// name. The calls run in a fixed order: show the window if hidden, restore it if
        /// minimized, send SC_RESTORE as a system command, then make it foreground and give it
        /// keyboard focus.
        /// </summary>
        public static void FindAndShowWindow(string formCaption)
        {
            IntPtr hWnd = FindWindow(null, formCaption);
            ShowWindowAsync(hWnd, SW_SHOW);
            ShowWindowAsync(hWnd, SW_RESTORE);
            SendMessage(hWnd, WM_SYSCOMMAND, (IntPtr)SC_RESTORE, (IntPtr)0);
            SetForegroundWindow(hWnd);
            SetFocus(new HandleRef(null, hWnd));
        }
              
        public static WinVersion GetWinVersion()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            // A platform other than Win32NT becomes 0 and falls to Unknown. On NT, version 6.1
            // gives Win7 and 6.3 gives Win81, while 6.0 gives Unknown. Major 10 gives Win10
            // whatever the minor number is.
            switch (osInfo.Platform == PlatformID.Win32NT ? osInfo.Version.Major : 0)
            {
                case 6:
                    switch (osInfo.Version.Minor)
                    {
                        case 1:
                            return WinVersion.Win7;
                        case 2:
                            return WinVersion.Win8;
                        case 3:
                            return WinVersion.Win81;
                        default:
                            return WinVersion.Unknown;
                    }

                case 10:
                    return WinVersion.Win10;

                default:
                    return WinVersion.Unknown;
            }
        }
    }
}
