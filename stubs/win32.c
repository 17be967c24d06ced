/* Stand-in for Windows' user32, kernel32 and oleacc on machines without Windows: the functions
   that VideoProbe imports, answered from the window lines of the desktop file named by the
   DESKTOP environment variable (format in README.md).  Built as libuser32.so, libkernel32.so
   and liboleacc.so, where Mono looks for user32.dll, kernel32.dll and oleacc.dll. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { long long hwnd; unsigned pid; int minimized; char appId[512]; } Window;

/* Finds the window line whose handle, or with byPid whose pid, is key. */
static int find(long long key, int byPid, Window *window)
{
    const char *path = getenv("DESKTOP");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[4096];
    int found = 0;
    if (!file) return 0;
    while (!found && fgets(line, sizeof line, file))
        if (sscanf(line, "window\t%lld\t%u\t%d\t%511[^\t\r\n]", &window->hwnd, &window->pid, &window->minimized, window->appId) == 4)
            found = byPid ? window->pid == key : window->hwnd == key;
    fclose(file);
    return found;
}

int IsWindow(void *hwnd)
{
    Window window;
    return find((intptr_t)hwnd, 0, &window);
}

int IsIconic(void *hwnd)
{
    Window window;
    return find((intptr_t)hwnd, 0, &window) && window.minimized == 1;
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
    Window window;
    int found = find((intptr_t)hwnd, 0, &window);
    *pid = found ? window.pid : 0;
    return found; /* one thread a window here, numbered 1 */
}

/* The handle is the pid itself, so GetApplicationUserModelId can find the window line again. */
void *OpenProcess(unsigned access, int inherit, unsigned pid)
{
    Window window;
    return find(pid, 1, &window) ? (void *)(intptr_t)pid : NULL;
}

int CloseHandle(void *handle)
{
    return 1;
}

/* length counts UTF-16 characters with the terminator, as on Windows. */
int GetApplicationUserModelId(void *process, uint32_t *length, uint16_t *buffer)
{
    Window window;
    uint16_t wide[512];
    char *in = window.appId, *out = (char *)wide;
    size_t inLeft, outLeft = sizeof wide - sizeof wide[0];
    uint32_t needed;
    iconv_t utf16;
    if (!find((intptr_t)process, 1, &window) || strcmp(window.appId, "-") == 0) return 15703; /* APPMODEL_ERROR_NO_APPLICATION */
    inLeft = strlen(window.appId);
    utf16 = iconv_open("UTF-16LE", "UTF-8");
    iconv(utf16, &in, &inLeft, &out, &outLeft);
    iconv_close(utf16);
    needed = (uint32_t)((out - (char *)wide) / sizeof wide[0]) + 1;
    if (!buffer || *length < needed) { *length = needed; return 122; } /* ERROR_INSUFFICIENT_BUFFER */
    wide[needed - 1] = 0;
    memcpy(buffer, wide, needed * sizeof wide[0]);
    *length = needed;
    return 0;
}

/* Under Mono, Accessibility's IAccessible is a plain managed interface, not a COM one: a native
   object cast to it throws InvalidCastException.  So no native accessible object can reach
   VideoProbe here; this fails, and its accessibility (IAccessible2) pass stops at its first
   check, before AccessibleChildren, which is therefore not exported. */
int AccessibleObjectFromWindow(void *hwnd, uint32_t id, void *iid, void **accessible)
{
    *accessible = NULL;
    return (int)0x80004005; /* E_FAIL */
}
