/* Stand-in for the user32.dll and kernel32.dll functions that src/ declares, for Mono off Windows.
   Window handles are this machine's X11 window ids (Mono's Control.Handle); process handles of the
   standard streams are file descriptors. Mapped by each program's .exe.config (dllmap). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>

static Display *display;

static int ignore(Display *d, XErrorEvent *e) { return 0; }

static Display *X(void)
{
    if (!display) {
        display = XOpenDisplay(NULL);
        XSetErrorHandler(ignore);
    }
    return display;
}

static Window up(Window w)
{
    Window root = 0, parent = 0, *children = NULL;
    unsigned int count;
    if (!X() || !w || !XQueryTree(display, w, &root, &parent, &children, &count)) return 0;
    if (children) XFree(children);
    return parent == root ? 0 : parent;
}

Window GetParent(Window child) { return up(child); }

Window SetParent(Window child, Window parent)
{
    Window old = up(child);
    if (!X()) return 0;
    XReparentWindow(display, child, parent ? parent : DefaultRootWindow(display), 0, 0);
    XSync(display, False);
    return old;
}

int32_t SetWindowLong(Window w, int32_t index, int32_t value) { return 0; }

int32_t IsWindowVisible(Window w)
{
    XWindowAttributes a;
    return X() && w && XGetWindowAttributes(display, w, &a) && a.map_state == IsViewable;
}

int32_t ShowWindow(Window w, int32_t command)
{
    int was = IsWindowVisible(w);
    if (!X()) return 0;
    if (command) XMapWindow(display, w); else XUnmapWindow(display, w);
    XSync(display, False);
    return was;
}

/* Flags: 1 no size, 2 no move, 4 no z-order, 0x40 show. */
int32_t SetWindowPos(Window w, Window after, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags)
{
    if (!X()) return 0;
    if (!(flags & 2)) XMoveWindow(display, w, x, y);
    if (!(flags & 1)) XResizeWindow(display, w, width > 0 ? width : 1, height > 0 ? height : 1);
    if (!(flags & 4)) XRaiseWindow(display, w);
    if (flags & 0x40) XMapWindow(display, w);
    XSync(display, False);
    return 1;
}

Window GetFocus(void)
{
    Window focus = 0;
    int revert;
    if (X()) XGetInputFocus(display, &focus, &revert);
    return focus > PointerRoot ? focus : 0;
}

Window SetFocus(Window w)
{
    Window old = GetFocus();
    if (!X()) return 0;
    XSetInputFocus(display, w, RevertToParent, CurrentTime);
    XSync(display, False);
    return old;
}

int32_t IsChild(Window parent, Window child)
{
    while ((child = up(child)))
        if (child == parent) return 1;
    return 0;
}

/* The owning process is the window's _NET_WM_PID; the thread id returned is that process id. */
uint32_t GetWindowThreadProcessId(Window w, uint32_t *process)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *value = NULL;
    uint32_t pid = 0;
    if (X() && XGetWindowProperty(display, w, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
            XA_CARDINAL, &type, &format, &count, &after, &value) == Success && value) {
        if (count) pid = (uint32_t)*(unsigned long *)value;
        XFree(value);
    }
    if (process) *process = pid;
    return pid;
}

typedef int32_t (*EnumWindow)(Window w, intptr_t p);

/* Every descendant, depth first, until the callback answers false. */
static int walk(Window w, EnumWindow callback, intptr_t p)
{
    Window root, parent, *children = NULL;
    unsigned int count, i;
    int go = 1;
    if (!XQueryTree(display, w, &root, &parent, &children, &count)) return 1;
    for (i = 0; go && i < count; i++)
        go = callback(children[i], p) && walk(children[i], callback, p);
    if (children) XFree(children);
    return go;
}

int32_t EnumChildWindows(Window w, EnumWindow callback, intptr_t p)
{
    if (X() && w) walk(w, callback, p);
    return 1;
}

/* The class name is the class part of WM_CLASS, written as UTF-16. */
int32_t GetClassNameW(Window w, uint16_t *name, int32_t size)
{
    XClassHint hint = { 0 };
    int length = 0;
    if (size <= 0) return 0;
    if (X() && XGetClassHint(display, w, &hint)) {
        for (; hint.res_class && hint.res_class[length] && length < size - 1; length++)
            name[length] = (unsigned char)hint.res_class[length];
        XFree(hint.res_name);
        XFree(hint.res_class);
    }
    name[length] = 0;
    return length;
}

int32_t SetProcessDpiAwarenessContext(intptr_t value) { return 1; }

/* -10, -11 and -12 are standard input, output and error. */
intptr_t GetStdHandle(int32_t handle) { return -10 - handle; }

/* Flag 1 is the inherit flag, which on a file descriptor is the absence of close-on-exec. */
int32_t SetHandleInformation(intptr_t handle, uint32_t mask, uint32_t flags)
{
    int current = fcntl((int)handle, F_GETFD);
    if (current < 0) return 0;
    if (mask & 1) current = flags & 1 ? current & ~FD_CLOEXEC : current | FD_CLOEXEC;
    return fcntl((int)handle, F_SETFD, current) == 0;
}
