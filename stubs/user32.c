/*
 * Stand-in for the few Windows user32 calls that UI/TrayAppContext.cs and Program.cs make with no
 * fallback, so the tray can start under Mono on Linux. It is not user32: built as libuser32.so
 * beside FenroRio.exe, where Mono finds it for DllImport("user32.dll").
 * RegisterWindowMessage hands out one id per distinct name from 0xC000 up, as Windows does.
 * There is no cross-process window messaging here, so PostMessage and SetForegroundWindow report
 * failure; ChangeWindowMessageFilterEx succeeds because there is no message filter to change.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

#define MAX_MESSAGES 256
static wchar16 *names[MAX_MESSAGES];
static unsigned count;

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s[n]) n++; return n; }

static unsigned lookup_or_add(const wchar16 *name)
{
    size_t len = wlen(name);
    for (unsigned i = 0; i < count; i++)
        if (wlen(names[i]) == len && memcmp(names[i], name, len * sizeof(wchar16)) == 0)
            return 0xC000 + i;
    if (count == MAX_MESSAGES) return 0;
    names[count] = malloc((len + 1) * sizeof(wchar16));
    if (!names[count]) return 0;
    memcpy(names[count], name, (len + 1) * sizeof(wchar16));
    return 0xC000 + count++;
}

unsigned RegisterWindowMessageW(const wchar16 *name) { return name && *name ? lookup_or_add(name) : 0; }
unsigned RegisterWindowMessage(const wchar16 *name) { return RegisterWindowMessageW(name); }

int PostMessage(void *hwnd, unsigned msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
int PostMessageW(void *hwnd, unsigned msg, intptr_t wparam, intptr_t lparam) { return PostMessage(hwnd, msg, wparam, lparam); }

int SetForegroundWindow(void *hwnd) { (void)hwnd; return 0; }

int ChangeWindowMessageFilterEx(void *hwnd, unsigned msg, unsigned action, void *info)
{
    (void)hwnd; (void)msg; (void)action; (void)info;
    return 1;
}
