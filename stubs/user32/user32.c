/* Stand-in for User32.dll's PeekMessage, which Mono lacks off Windows. It can't see Mono's
   message queue, so it answers "a message is waiting" once the caller has polled for one frame
   slice (about 15 ms) since its last such answer: the idle loop renders in slices and WinForms
   dispatches input between them. */
#include <time.h>

#define SLICE_MS 15.0

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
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
    return 1;
}
