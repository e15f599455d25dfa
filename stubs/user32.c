/*
 * Stand-in for Windows' user32.dll (not on these machines): GetWindowRect, with which CContainment
 * takes the runtime window's rectangle. Under Mono a WinForms handle is an X window, so this asks
 * the X server, on a connection of its own.
 */
#include <X11/Xlib.h>

typedef struct {
    int left, top, right, bottom;
} RECT;

static int ignore_error(Display *display, XErrorEvent *error)
{
    (void)display;
    (void)error;
    return 0;
}

/* Fills the window's rectangle on the screen; returns 0, leaving it as it was, for no such window. */
int GetWindowRect(int hWnd, RECT *rect)
{
    Display *display = XOpenDisplay(NULL);
    XWindowAttributes attributes;
    Window window = (Window)(unsigned int)hWnd, child;
    int (*previous)(Display *, XErrorEvent *);
    int x = 0, y = 0, found;

    if (display == NULL)
        return 0;
    /* An unknown window is an X error, which by default ends the process. */
    previous = XSetErrorHandler(ignore_error);
    found = XGetWindowAttributes(display, window, &attributes) &&
            XTranslateCoordinates(display, window, attributes.root, 0, 0, &x, &y, &child);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    if (!found)
        return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}
