/* Stand-in for the Windows user32.dll mouse calls the program makes (SetCursorPos, mouse_event),
   for Mono on Linux: built as libuser32.so, it drives the X display ($DISPLAY) through XTest. */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

#define MOUSEEVENTF_LEFTDOWN 0x0002
#define MOUSEEVENTF_LEFTUP 0x0004

static Display *display(void)
{
    static Display *d;
    if (!d) d = XOpenDisplay(NULL);
    return d;
}

int SetCursorPos(int x, int y)
{
    Display *d = display();
    if (!d) return 0;
    XTestFakeMotionEvent(d, -1, x, y, CurrentTime);
    XFlush(d);
    return 1;
}

void mouse_event(unsigned int flags, unsigned int dx, unsigned int dy, unsigned int data, void *extra)
{
    Display *d = display();
    if (!d) return;
    if (flags & MOUSEEVENTF_LEFTDOWN) XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (flags & MOUSEEVENTF_LEFTUP) XTestFakeButtonEvent(d, 1, False, CurrentTime);
    XFlush(d);
}
