/* Stand-in for the parts of user32.dll and kernel32.dll that Torvoza.Pos calls under Mono off
   Windows: a chain of low-level keyboard hooks, run on a thread of their own, and keybd_event as
   the keyboard, typing into a window of the calling thread (its handle is the thread id). */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int (*HookProc)(int nCode, intptr_t wParam, intptr_t lParam);
typedef struct { int vkCode, scanCode, flags, time, dwExtraInfo; } KeyBoardHookStruct;

#define MAX_HOOKS 16
static HookProc procs[MAX_HOOKS]; /* oldest first */
static int handles[MAX_HOOKS], count, lastHandle;
static intptr_t foreground;

int GetCurrentThreadId(void)
{
    return (int)syscall(SYS_gettid);
}

int SetWindowsHookEx(int idHook, HookProc lpfn, intptr_t hInstance, int threadId)
{
    if (idHook != 13 || count == MAX_HOOKS)
        return 0;
    procs[count] = lpfn;
    return handles[count++] = ++lastHandle;
}

static int Find(int hook)
{
    int i = count;
    while (--i >= 0 && handles[i] != hook);
    return i;
}

int UnhookWindowsHookEx(int hook)
{
    int i = Find(hook);
    if (i < 0)
        return 0;
    for (count--; i < count; i++)
    {
        procs[i] = procs[i + 1];
        handles[i] = handles[i + 1];
    }
    return 1;
}

int CallNextHookEx(int hook, int code, intptr_t wParam, intptr_t lParam)
{
    int i = Find(hook);
    return i > 0 ? procs[i - 1](code, wParam, lParam) : 0;
}

intptr_t GetForegroundWindow(void)
{
    return foreground;
}

int GetWindowThreadProcessId(intptr_t hwnd, int *id)
{
    *id = getpid();
    return (int)hwnd;
}

static void *Deliver(void *key)
{
    procs[count - 1](0, ((KeyBoardHookStruct *)key)->flags ? 257 : 256, (intptr_t)key);
    return 0;
}

void keybd_event(uint8_t bVk, uint8_t bScan, uint32_t dwFlags, uintptr_t dwExtraInfo)
{
    pthread_t hookThread;
    KeyBoardHookStruct key = { bVk, bScan, dwFlags & 2 ? 0x80 : 0, 0, (int)dwExtraInfo };
    foreground = GetCurrentThreadId();
    if (count && !pthread_create(&hookThread, 0, Deliver, &key))
        pthread_join(hookThread, 0);
}
