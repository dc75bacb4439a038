/* Stand-in for Windows' user32.dll FindWindow on X11: a non-zero handle while a top-level
   window (hidden ones too) has exactly the title asked for. Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 */
#include <string.h>
#include <X11/Xlib.h>

/* A window may vanish between the listing and the look at its title. */
static int ignoreError(Display *display, XErrorEvent *error)
{
    (void)display;
    (void)error;
    return 0;
}

unsigned long FindWindow(const char *className, const char *windowName)
{
    static Display *display;
    Window root, parent, *children, found = 0;
    unsigned int count, i;
    int (*oldHandler)(Display *, XErrorEvent *);

    (void)className;
    if (!display && !(display = XOpenDisplay(NULL)))
        return 0;
    oldHandler = XSetErrorHandler(ignoreError);
    if (!XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
        children = NULL, count = 0;
    for (i = 0; i < count && !found; i++) {
        char *name = NULL;
        if (XFetchName(display, children[i], &name) && name) {
            if (windowName && strcmp(name, windowName) == 0)
                found = children[i];
            XFree(name);
        }
    }
    if (children)
        XFree(children);
    XSync(display, False);
    XSetErrorHandler(oldHandler);
    return found;
}
