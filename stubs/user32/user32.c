/* Stand-in for User32.dll's PeekMessage, which Mono lacks off Windows. It can't see Mono's
   message queue, so it answers "a message is waiting" once the caller has polled for one frame
   slice (about 15 ms) since its last such answer: the idle loop renders in slices and WinForms
   dispatches input between them. So that a message really waits, each such answer touches a
   property of the X root window: Mono's WinForms watches the root window's properties, and the
   PropertyNotify wakes its message loop, which then raises Application.Idle again. */
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

#define SLICE_MS 15.0

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

static void post_wake_message(void)
{
    static Display *display;
    static Atom atom;
    if (display == NULL && (display = XOpenDisplay(NULL)) != NULL)
        atom = XInternAtom(display, "SOUNDJET_FRAME", False);
    if (display == NULL)
        return;
    XChangeProperty(display, DefaultRootWindow(display), atom, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&atom, 1);
    XFlush(display);
}

int PeekMessage(void *msg, void *hwnd, unsigned filterMin, unsigned filterMax, unsigned flags)
{
    static double last = -1;
    double now = now_ms();
    if (last < 0)
        last = now;
    if (now - last < SLICE_MS)
        return 0;
    last = now;
    post_wake_message();
    return 1;
}
