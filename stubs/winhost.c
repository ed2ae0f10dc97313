/*
 * Stand-in for Windows: the user32, kernel32 and shell32 functions that SilentPresenter's Native
 * class declares. It is built as libuser32.so, libkernel32.so and libshell32.so beside the exe (see
 * stubs.targets), and does only what the program's callers need. The "system" it answers from is
 * plain text files in $WINHOST_DIR (default ~/.winhost) that a person or a test writes and reads:
 *
 *   foreground       the one window there is, which is also the foreground window; key=value lines:
 *                      class=screenClass       its window class
 *                      pid=1234                its owning process (no file, or no pid: no window)
 *                      window=0 0 1920 1080    left top right bottom
 *                      monitor=0 0 1920 1080   its monitor (this is the default)
 *                      visible=1 / iconic=0    (ShowWindow and SetWindowPos write back)
 *   execution-state  flags=0x80000003: SetThreadExecutionState's kept flags (none yet: ES_CONTINUOUS)
 *   presentation     "started" or "stopped", written by the presentationsettings.exe stand-in
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { DWORD cbSize; RECT rcMonitor, rcWork; DWORD dwFlags; } MONITORINFO;

#define THE_WINDOW ((HWND)0x10010)
#define THE_MONITOR ((void *)0x20020)

static const char *host_file(const char *name)
{
    static char path[4096];
    const char *dir = getenv("WINHOST_DIR");
    if (dir && *dir) snprintf(path, sizeof path, "%s/%s", dir, name);
    else snprintf(path, sizeof path, "%s/.winhost/%s", getenv("HOME") ? getenv("HOME") : ".", name);
    return path;
}

/* Reads the whole file into a new buffer, or NULL when there is none. */
static char *read_text(const char *name)
{
    FILE *f = fopen(host_file(name), "rb");
    if (!f) return NULL;
    char *text = NULL;
    size_t len = 0, got;
    char chunk[4096];
    while ((got = fread(chunk, 1, sizeof chunk, f)) > 0) {
        text = realloc(text, len + got + 1);
        memcpy(text + len, chunk, got);
        len += got;
    }
    fclose(f);
    if (!text) text = calloc(1, 1);
    text[len] = 0;
    return text;
}

static void write_text(const char *name, const char *text)
{
    FILE *f = fopen(host_file(name), "wb");
    if (!f) return;
    fputs(text, f);
    fclose(f);
}

/* The value of key=value in a file of such lines, copied into value; 0 when absent. */
static int get_value(const char *name, const char *key, char *value, size_t size)
{
    char *text = read_text(name);
    int found = 0;
    size_t klen = strlen(key);
    for (char *line = text ? strtok(text, "\r\n") : NULL; line && !found; line = strtok(NULL, "\r\n")) {
        while (*line == ' ' || *line == '\t') line++;
        if (strncmp(line, key, klen) == 0 && line[klen] == '=') {
            snprintf(value, size, "%s", line + klen + 1);
            found = 1;
        }
    }
    free(text);
    return found;
}

/* Replaces (or adds) key=value in a file of such lines. */
static void set_value(const char *name, const char *key, const char *value)
{
    char *text = read_text(name);
    size_t klen = strlen(key), size = (text ? strlen(text) : 0) + strlen(key) + strlen(value) + 4;
    char *out = calloc(1, size);
    for (char *line = text ? strtok(text, "\r\n") : NULL; line; line = strtok(NULL, "\r\n")) {
        if (strncmp(line, key, klen) == 0 && line[klen] == '=') continue;
        strcat(out, line);
        strcat(out, "\n");
    }
    sprintf(out + strlen(out), "%s=%s\n", key, value);
    write_text(name, out);
    free(out);
    free(text);
}

static int get_int(const char *name, const char *key, int fallback)
{
    char value[64];
    return get_value(name, key, value, sizeof value) ? atoi(value) : fallback;
}

static int get_rect(const char *key, RECT *rect)
{
    char value[128];
    if (!get_value("foreground", key, value, sizeof value)) return 0;
    return sscanf(value, "%d %d %d %d", &rect->left, &rect->top, &rect->right, &rect->bottom) == 4;
}

static void set_rect(const char *key, const RECT *rect)
{
    char value[128];
    snprintf(value, sizeof value, "%d %d %d %d", rect->left, rect->top, rect->right, rect->bottom);
    set_value("foreground", key, value);
}

static int window_exists(HWND hwnd)
{
    return hwnd == THE_WINDOW && get_int("foreground", "pid", 0) > 0;
}

/* UTF-8 to NUL-terminated UTF-16; returns the number of units written before the NUL. */
static int to_utf16(const char *text, WCHAR *out, int max)
{
    const unsigned char *p = (const unsigned char *)text;
    int n = 0;
    while (*p && n < max - 1) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= max) break;
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 | (c >> 10));
            out[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            out[n++] = (WCHAR)c;
        }
    }
    out[n] = 0;
    return n;
}

/* ---------------------------------------------------------------- kernel32 */

BOOL AttachConsole(DWORD process_id)
{
    (void)process_id;
    return 0;   /* the parent has no Windows console to attach to */
}

DWORD SetThreadExecutionState(DWORD flags)
{
    char value[64];
    DWORD previous = get_value("execution-state", "flags", value, sizeof value)
        ? (DWORD)strtoul(value, NULL, 16) : 0x80000000u;
    if (flags & 0x80000000u) {
        snprintf(value, sizeof value, "0x%08X", flags);
        set_value("execution-state", "flags", value);
    }
    return previous;
}

/* ---------------------------------------------------------------- user32 */

static struct { HWND hwnd; int id; } hotkeys[32];

BOOL RegisterHotKey(HWND hwnd, int id, unsigned modifiers, unsigned vk)
{
    (void)modifiers; (void)vk;
    for (int i = 0; i < 32; i++) {
        if (!hotkeys[i].hwnd) {
            hotkeys[i].hwnd = hwnd;
            hotkeys[i].id = id;
            return 1;
        }
    }
    return 0;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
    for (int i = 0; i < 32; i++) {
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].hwnd = NULL;
            return 1;
        }
    }
    return 0;
}

HWND GetForegroundWindow(void)
{
    return window_exists(THE_WINDOW) ? THE_WINDOW : NULL;
}

int GetClassNameW(HWND hwnd, WCHAR *buffer, int max)
{
    char name[256];
    if (!window_exists(hwnd) || max <= 0 || !get_value("foreground", "class", name, sizeof name)) return 0;
    return to_utf16(name, buffer, max);
}

DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *process_id)
{
    DWORD pid = window_exists(hwnd) ? (DWORD)get_int("foreground", "pid", 0) : 0;
    if (process_id) *process_id = pid;
    return pid;
}

BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    return window_exists(hwnd) && get_rect("window", rect);
}

void *MonitorFromWindow(HWND hwnd, DWORD flags)
{
    (void)hwnd; (void)flags;
    return THE_MONITOR;
}

BOOL GetMonitorInfoW(void *monitor, MONITORINFO *info)
{
    RECT rect = { 0, 0, 1920, 1080 };
    if (monitor != THE_MONITOR || !info) return 0;
    get_rect("monitor", &rect);
    info->rcMonitor = rect;
    info->rcWork = rect;
    info->dwFlags = 1;   /* MONITORINFOF_PRIMARY */
    return 1;
}

BOOL IsWindowVisible(HWND hwnd)
{
    return window_exists(hwnd) && get_int("foreground", "visible", 1);
}

BOOL IsIconic(HWND hwnd)
{
    return window_exists(hwnd) && get_int("foreground", "iconic", 0);
}

BOOL ShowWindow(HWND hwnd, int command)
{
    BOOL was_visible = IsWindowVisible(hwnd);
    if (!window_exists(hwnd)) return 0;
    if (command == 0) set_value("foreground", "visible", "0");                         /* SW_HIDE */
    else set_value("foreground", "visible", "1");
    if (command == 2 || command == 6 || command == 7) set_value("foreground", "iconic", "1");  /* minimize */
    else if (command == 1 || command == 9) set_value("foreground", "iconic", "0");        /* normal, restore */
    return was_visible;
}

BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, unsigned flags)
{
    RECT rect;
    (void)after;
    if (!window_exists(hwnd) || !get_rect("window", &rect)) return 0;
    int width = (flags & 0x0001) ? rect.right - rect.left : cx;    /* SWP_NOSIZE */
    int height = (flags & 0x0001) ? rect.bottom - rect.top : cy;
    if (!(flags & 0x0002)) { rect.left = x; rect.top = y; }       /* SWP_NOMOVE */
    rect.right = rect.left + width;
    rect.bottom = rect.top + height;
    set_rect("window", &rect);
    return 1;
}

BOOL DestroyIcon(void *icon)
{
    (void)icon;
    return 1;
}

typedef BOOL (*ENUMWINDOWSPROC)(HWND, intptr_t);

BOOL EnumWindows(ENUMWINDOWSPROC callback, intptr_t param)
{
    if (window_exists(THE_WINDOW)) callback(THE_WINDOW, param);
    return 1;
}

/* ---------------------------------------------------------------- shell32 */

int SHQueryUserNotificationState(int *state)
{
    char *text = read_text("presentation");
    *state = text && strncmp(text, "started", 7) == 0 ? 4 : 5;   /* QUNS_PRESENTATION_MODE : QUNS_ACCEPTS_NOTIFICATIONS */
    free(text);
    return 0;
}
