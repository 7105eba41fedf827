/* Stand-in for the two Windows calls that ScreenExtensions makes (User32's MonitorFromPoint and
   Shcore's GetDpiForMonitor), for Mono on X11: built as libUser32.so and libShcore.so. */
#include <X11/Xlib.h>
#include <math.h>

typedef struct { int x, y; } POINT;

void *MonitorFromPoint(POINT pt, unsigned int flags)
{
    return (void *)1;
}

/* The DPI of the X server's default screen, from its size in pixels and millimetres. */
long GetDpiForMonitor(void *monitor, int dpiType, unsigned int *dpiX, unsigned int *dpiY)
{
    Display *display = XOpenDisplay(NULL);
    int screen = DefaultScreen(display);
    *dpiX = lround(DisplayWidth(display, screen) * 25.4 / DisplayWidthMM(display, screen));
    *dpiY = lround(DisplayHeight(display, screen) * 25.4 / DisplayHeightMM(display, screen));
    XCloseDisplay(display);
    return 0;
}
