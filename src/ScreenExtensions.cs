using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace DorleNo
{
public static class ScreenExtensions
{
    public static void GetDpi(this Screen screen, DpiType dpiType, out uint dpiX, out uint dpiY)
    {
        // A point one pixel inside the screen's top-left corner identifies its monitor.
        var pnt = new System.Drawing.Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1);
        var mon = MonitorFromPoint(pnt, 2/*MONITOR_DEFAULTTONEAREST*/);
        GetDpiForMonitor(mon, dpiType, out dpiX, out dpiY);
    }


    [DllImport("User32.dll")]
    private static extern IntPtr MonitorFromPoint([In]System.Drawing.Point pt, [In]uint dwFlags);

    [DllImport("Shcore.dll")]
    private static extern IntPtr GetDpiForMonitor([In]IntPtr hmonitor, [In]DpiType dpiType, out uint dpiX, out uint dpiY);

    static float sc = 1.0f;

    static ScreenExtensions()
    {
        var scrns = System.Windows.Forms.Screen.AllScreens;

        if (scrns.Length > 0)
        {
            uint dpiX = 0, dpiY = 0;
            scrns[0].GetDpi(DpiType.Effective, out dpiX, out dpiY);
            
            // Sizes are given for Windows' standard 96 DPI: with dpiX 144, sc is 1.5 and gx(100)
            // returns 150; with no screens sc stays 1.0.
            sc = dpiX / 96.0f;

        }
    }

    public static
   int gx(int sz)
    {
        return (int)System.Math.Round(sc * sz);
    }


}

/// <summary>
/// The values of Windows' MONITOR_DPI_TYPE that GetDpiForMonitor takes.
/// </summary>
public enum DpiType
{
    Effective = 0,
    Angular = 1,
    Raw = 2,
}
}
