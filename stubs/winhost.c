/*
 * Stand-in for Windows: the user32, kernel32 and shell32 functions that SilentPresenter's Native
 * class declares, and ole32's CoCreateInstance for the Core Audio objects that AudioSessions and
 * SystemAudio use. It is built as libuser32.so, libkernel32.so, libshell32.so and libole32.so
 * beside the exe (see place.sh), and does only what the program's callers need. The "system" it answers from is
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
 *   endpoint-mute    1 while the one playback device itself is muted (no file: 0)
 *   sessions         one audio session a line: <pid> <playing 0|1> <muted 0|1> <instance id>, e.g.
 *                      4242 1 0 {0.0.0.00000000}.{5e1c}|chrome.exe%b{1}
 *                    '#' starts a comment line; no file, or an unreadable one: listing sessions fails
 */
#include <stddef.h>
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
    if (ferror(f)) {   /* a folder in the file's place, say */
        fclose(f);
        free(text);
        return NULL;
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

/* ---------------------------------------------------------------- ole32: Core Audio
 * CoCreateInstance for MMDeviceEnumerator hands out COM objects whose vtables follow, slot for slot,
 * the interfaces declared in AudioSessions.cs; slots the program never calls answer E_NOTIMPL. There
 * is one active playback device. Strings go out as malloc'd UTF-16, which Mono frees with free().
 */
typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef HRESULT (*METHOD)();

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FILE_NOT_FOUND ((HRESULT)0x80070002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOT_FOUND ((HRESULT)0x80070490)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

enum kind { ENUMERATOR, COLLECTION, DEVICE, ENDPOINT_VOLUME, SESSION_MANAGER, SESSION_LIST, SESSION };

/* The interfaces each kind answers QueryInterface for, besides IUnknown. */
static const char *const interface_ids[][2] = {
    { "A95664D2-9614-4F35-A746-DE8DB63617E6", NULL },                                    /* IMMDeviceEnumerator */
    { "0BD7A1BE-7A1A-44DB-8397-CC5392387B5E", NULL },                                    /* IMMDeviceCollection */
    { "D666063F-1587-4E43-81F1-B948E807363F", NULL },                                    /* IMMDevice */
    { "5CDF2C82-841E-4546-9722-0CF74078229A", NULL },                                    /* IAudioEndpointVolume */
    { "77AA99A0-1BD6-484F-8BC7-2C654C9A9B6F", "BFA971F1-4D5E-40BB-935E-967039BFBEE4" },  /* IAudioSessionManager2, 1 */
    { "E2F5BB11-0570-40CA-ACDD-3AA01277DEE8", NULL },                                    /* IAudioSessionEnumerator */
    { "BFB7FF88-7239-4FC9-8FA2-07C950BE9C6D", "F4B1A599-7266-4319-A8CA-E70ACB11E8CD" },  /* IAudioSessionControl2, 1 */
};
#define IID_IUnknown "00000000-0000-0000-C000-000000000046"
#define IID_ISimpleAudioVolume "87CE5498-68D6-44E5-9215-6F24BE1BF5D7"
#define CLSID_MMDeviceEnumerator "BCDE0395-E52F-467C-8E3D-C4579291692E"

typedef struct object {
    METHOD *vtbl;            /* the object's interface */
    METHOD *volume_vtbl;     /* a session's ISimpleAudioVolume */
    long refs;
    enum kind kind;
    char *id;                /* SESSION */
    int pid, playing, muted;
    struct object **items;   /* SESSION_LIST */
    int count;
} object;

static object *new_object(enum kind kind);

static const char *guid_text(const GUID *g, char *text)
{
    sprintf(text, "%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X", g->d1, g->d2, g->d3,
            g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
    return text;
}

/* Whether objects of that kind answer for the interface id, besides IUnknown. */
static int answers(enum kind kind, const char *iid)
{
    const char *const *ids = interface_ids[kind];
    return !strcmp(iid, ids[0]) || (ids[1] && !strcmp(iid, ids[1]));
}

static HRESULT QueryInterface(object *o, const GUID *iid, void **out)
{
    char text[40];
    guid_text(iid, text);
    *out = NULL;
    if (!strcmp(text, IID_IUnknown) || answers(o->kind, text)) *out = o;
    else if (o->kind == SESSION && !strcmp(text, IID_ISimpleAudioVolume)) *out = &o->volume_vtbl;
    if (!*out) return E_NOINTERFACE;
    o->refs++;
    return S_OK;
}

static long AddRef(object *o)
{
    return ++o->refs;
}

/* Counts only: Mono's finalizers release more than they were handed, so objects are never freed. */
static long Release(object *o)
{
    return o->refs > 0 ? --o->refs : 0;
}

static HRESULT NotImplemented(void)
{
    return E_NOTIMPL;
}

/* IMMDeviceEnumerator */
static HRESULT EnumAudioEndpoints(object *self, int flow, DWORD state_mask, object **out)
{
    (void)self;
    *out = new_object(COLLECTION);
    (*out)->count = flow != 1 && (state_mask & 1);   /* one active render device (eRender, eAll) */
    return S_OK;
}

static HRESULT GetDefaultAudioEndpoint(object *self, int flow, int role, object **out)
{
    (void)self; (void)role;
    *out = flow == 1 ? NULL : new_object(DEVICE);      /* no capture device */
    return *out ? S_OK : E_NOT_FOUND;
}

/* IMMDeviceCollection, IAudioSessionEnumerator */
static HRESULT GetCount(object *self, int *count)
{
    *count = self->count;
    return S_OK;
}

static HRESULT Item(object *self, int index, object **out)
{
    if (index < 0 || index >= self->count) return E_INVALIDARG;
    if (self->kind == COLLECTION) {
        *out = new_object(DEVICE);
    } else {
        *out = self->items[index];
        AddRef(*out);
    }
    return S_OK;
}

/* IMMDevice */
static HRESULT Activate(object *self, const GUID *iid, DWORD context, void *params, void **out)
{
    char text[40];
    (void)self; (void)context; (void)params;
    guid_text(iid, text);
    for (int kind = ENDPOINT_VOLUME; kind <= SESSION_MANAGER; kind++) {
        if (answers(kind, text)) {
            *out = new_object(kind);
            return S_OK;
        }
    }
    *out = NULL;
    return E_NOINTERFACE;
}

/* IAudioEndpointVolume */
static HRESULT SetEndpointMute(object *self, BOOL mute, const GUID *context)
{
    (void)self; (void)context;
    write_text("endpoint-mute", mute ? "1\n" : "0\n");
    return S_OK;
}

static HRESULT GetEndpointMute(object *self, BOOL *mute)
{
    char *text = read_text("endpoint-mute");
    (void)self;
    *mute = text && text[0] == '1';
    free(text);
    return S_OK;
}

/* One sessions line: 1 with its fields, the muted flag's offset and where the id starts. */
static int parse_session(const char *line, int *pid, int *playing, int *muted, int *muted_at, int *id_at)
{
    *id_at = -1;
    return line[0] != '#' && sscanf(line, "%d %d %n%d %n", pid, playing, muted_at, muted, id_at) == 3
        && *id_at > 0 && line[*id_at] != 0;
}

/* Calls back for each session line, with the line NUL-terminated and the id's \r cut off. */
static char *each_session(void (*visit)(char *line, int pid, int playing, int muted, int muted_at, char *id, void *arg), void *arg)
{
    char *text = read_text("sessions");
    for (char *line = text; line && *line;) {
        char *end = strchr(line, '\n');
        if (end) *end = 0;
        size_t len = strlen(line);
        int carriage = len && line[len - 1] == '\r';
        if (carriage) line[len - 1] = 0;
        int pid, playing, muted, muted_at, id_at;
        if (parse_session(line, &pid, &playing, &muted, &muted_at, &id_at))
            visit(line, pid, playing, muted, muted_at, line + id_at, arg);
        if (carriage) line[len - 1] = '\r';
        if (!end) break;
        *end = '\n';
        line = end + 1;
    }
    return text;
}

static void add_session(char *line, int pid, int playing, int muted, int muted_at, char *id, void *arg)
{
    object *list = arg, *session = new_object(SESSION);
    (void)line; (void)muted_at;
    session->id = strdup(id);
    session->pid = pid;
    session->playing = playing;
    session->muted = muted;
    list->items = realloc(list->items, (list->count + 1) * sizeof *list->items);
    list->items[list->count++] = session;
}

/* IAudioSessionManager2 */
static HRESULT GetSessionEnumerator(object *self, object **out)
{
    (void)self;
    *out = new_object(SESSION_LIST);
    char *text = each_session(add_session, *out);
    if (text) {
        free(text);
        return S_OK;
    }
    *out = NULL;
    return E_FILE_NOT_FOUND;
}

/* IAudioSessionControl2 */
static HRESULT GetState(object *self, int *state)
{
    *state = self->playing ? 1 : 0;   /* AudioSessionStateActive : AudioSessionStateInactive */
    return S_OK;
}

static HRESULT GetSessionInstanceIdentifier(object *self, WCHAR **id)
{
    int max = (int)strlen(self->id) + 1;
    *id = malloc(max * sizeof(WCHAR));
    to_utf16(self->id, *id, max);
    return S_OK;
}

static HRESULT GetProcessId(object *self, DWORD *pid)
{
    *pid = (DWORD)self->pid;
    return S_OK;
}

/* ISimpleAudioVolume: self points at the session's volume_vtbl. */
static object *session_of(void *volume)
{
    return (object *)((char *)volume - offsetof(object, volume_vtbl));
}

static HRESULT VolumeQueryInterface(void *self, const GUID *iid, void **out) { return QueryInterface(session_of(self), iid, out); }
static long VolumeAddRef(void *self) { return AddRef(session_of(self)); }
static long VolumeRelease(void *self) { return Release(session_of(self)); }

static void write_mute(char *line, int pid, int playing, int muted, int muted_at, char *id, void *arg)
{
    object *session = arg;
    (void)pid; (void)playing; (void)muted;
    if (!strcmp(id, session->id)) line[muted_at] = session->muted ? '1' : '0';
}

static HRESULT SetSessionMute(void *self, BOOL mute, const GUID *context)
{
    object *session = session_of(self);
    (void)context;
    session->muted = mute != 0;
    char *text = each_session(write_mute, session);
    if (!text) return E_FILE_NOT_FOUND;
    write_text("sessions", text);
    free(text);
    return S_OK;
}

static HRESULT GetSessionMute(void *self, BOOL *mute)
{
    *mute = session_of(self)->muted;
    return S_OK;
}

#define UNKNOWN (METHOD)QueryInterface, (METHOD)AddRef, (METHOD)Release
#define N (METHOD)NotImplemented
static METHOD enumerator_vtable[] = { UNKNOWN, (METHOD)EnumAudioEndpoints, (METHOD)GetDefaultAudioEndpoint };
static METHOD list_vtable[] = { UNKNOWN, (METHOD)GetCount, (METHOD)Item };
static METHOD device_vtable[] = { UNKNOWN, (METHOD)Activate };
static METHOD endpoint_vtable[] = { UNKNOWN, N, N, N, N, N, N, N, N, N, N, N, (METHOD)SetEndpointMute, (METHOD)GetEndpointMute };
static METHOD manager_vtable[] = { UNKNOWN, N, N, (METHOD)GetSessionEnumerator };
static METHOD session_vtable[] = { UNKNOWN, (METHOD)GetState, N, N, N, N, N, N, N, N, N,
                                   (METHOD)GetSessionInstanceIdentifier, (METHOD)GetProcessId };
static METHOD volume_vtable[] = { (METHOD)VolumeQueryInterface, (METHOD)VolumeAddRef, (METHOD)VolumeRelease,
                                  N, N, (METHOD)SetSessionMute, (METHOD)GetSessionMute };
static METHOD *vtables[] = { enumerator_vtable, list_vtable, device_vtable, endpoint_vtable, manager_vtable, list_vtable, session_vtable };

static object *new_object(enum kind kind)
{
    object *o = calloc(1, sizeof *o);
    o->vtbl = vtables[kind];
    o->volume_vtbl = volume_vtable;
    o->refs = 1;
    o->kind = kind;
    return o;
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, DWORD context, const GUID *iid, void **out)
{
    char text[40];
    (void)outer; (void)context;
    *out = NULL;
    if (strcmp(guid_text(clsid, text), CLSID_MMDeviceEnumerator)) return REGDB_E_CLASSNOTREG;
    object *enumerator = new_object(ENUMERATOR);
    HRESULT hr = QueryInterface(enumerator, iid, out);
    Release(enumerator);
    return hr;
}
