/*
 * Asks the Desktop Window Manager to round a window's corners with DwmSetWindowAttribute;
 * exceptions and the returned status are ignored, so on failure the window keeps its default
 * corners.
 */
using System;
using System.Runtime.InteropServices;

namespace Talvera.Installer.Services
{
    public static class Native
    {
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public static void SetRoundedCorners(IntPtr hwnd)
        {
            try { int pref = DWMWCP_ROUND; DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int)); } catch { }
        }
    }
}
