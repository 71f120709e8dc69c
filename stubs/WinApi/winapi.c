/*
 * Stand-in for the Windows API calls of NativeMethods (User32 PeekMessage,
 * kernel32 QueryPerformanceFrequency/QueryPerformanceCounter) on Linux.
 * Built by gcc into libwinapi.so beside Wormings.exe; Wormings.exe.config maps
 * both DLL names to it.
 */
#include <string.h>
#include <time.h>

typedef struct
{
    void *hWnd;
    unsigned int msg;
    void *wParam;
    void *lParam;
    unsigned int time;
    int x, y;
} Message;

/* Mono keeps its message queue to itself: answer "no message" and "message
 * waiting" in turn, so that the idle loop runs one frame and hands back. */
int PeekMessage(Message *msg, void *hWnd, unsigned int filterMin, unsigned int filterMax, unsigned int flags)
{
    static int messageWaiting = 1;

    memset(msg, 0, sizeof(Message));
    messageWaiting = !messageWaiting;
    return messageWaiting;
}

/* The counter reads CLOCK_MONOTONIC in nanoseconds. */
int QueryPerformanceFrequency(long long *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}

int QueryPerformanceCounter(long long *count)
{
    struct timespec now;

    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (long long)now.tv_sec * 1000000000LL + now.tv_nsec;
    return 1;
}
