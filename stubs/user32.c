/* Stand-in of user32.dll and dwmapi.dll for Mono on Linux, which has neither. Built twice, as
   libuser32.so and libdwmapi.so beside the assembly, where Mono looks for DllImport("user32.dll")
   and DllImport("dwmapi.dll"). It keeps what the window manager would: the foreground window and
   each window's style words. The other calls succeed and change nothing. */
#include <stdint.h>
#include <stdlib.h>

typedef void *HWND;

static HWND foreground;

/* One style word a window and index, in a plain list. */
static struct style { HWND hwnd; int index; int32_t value; struct style *next; } *styles;

static struct style *find(HWND hwnd, int index)
{
    struct style *s;
    for (s = styles; s; s = s->next)
        if (s->hwnd == hwnd && s->index == index) return s;
    s = calloc(1, sizeof *s);
    s->hwnd = hwnd; s->index = index; s->next = styles;
    return styles = s;
}

HWND GetForegroundWindow(void) { return foreground; }
int SetForegroundWindow(HWND hwnd) { foreground = hwnd; return 1; }
int GetWindowLong(HWND hwnd, int index) { return find(hwnd, index)->value; }

int SetWindowLong(HWND hwnd, int index, int value)
{
    struct style *s = find(hwnd, index);
    int old = s->value;
    s->value = value;
    return old;
}

int ShowWindow(HWND hwnd, int cmd) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(HWND hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
void keybd_event(unsigned char vk, unsigned char scan, uint32_t flags, uintptr_t extra) { }
int DwmSetWindowAttribute(HWND hwnd, int attribute, const void *value, int size) { return 0; }
