/* Stand-in for the Windows API on a host that is not Windows: the functions that src/ imports from
 * user32.dll, kernel32.dll and wtsapi32.dll, under the names they are imported by. Binarnik.csproj
 * builds this file into libuser32.so, libkernel32.so and libwtsapi32.so, which Mono loads for
 * "<name>.dll". Strings are UTF-16, as with CharSet.Unicode.
 *
 * What stands for what:
 * - one desktop session 0, always active, named "Default", holding the X display ($DISPLAY) and
 *   every process; its user is the one running this process;
 * - a message box or a logoff is a line on standard error;
 * - windows are the top-level children of the X root window; the foreground window is the one
 *   that holds the input focus (under the pointer when the focus follows it);
 * - idle time comes from the X screen-saver extension, keys are sent with XTest;
 * - processes are read from /proc;
 * - a hotkey is a key grab on the root window; a press is posted to the registered window as
 *   WM_HOTKEY through Mono's X11 driver (a "_SWF_PostMessageAtom" client message).
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/scrnsaver.h>
#include <X11/extensions/XTest.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
#define TRUE 1
#define FALSE 0

/* ---------------------------------------------------------------- text */

/* UTF-8 to UTF-16, at most max units (NUL included); returns the units written, NUL excluded. */
static int to_utf16(const char *s, WCHAR *out, int max)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n < max - 1) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 63) << 12) | ((p[1] & 63) << 6) | (p[2] & 63); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p += 1; }
        if (c >= 0x10000) {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 | (c >> 10));
            out[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    return n;
}

static WCHAR *utf16_dup(const char *s, int *bytes)
{
    int max = (int)strlen(s) + 1;
    WCHAR *w = malloc(max * sizeof(WCHAR));
    int n = to_utf16(s, w, max);
    if (bytes) *bytes = (n + 1) * (int)sizeof(WCHAR);
    return w;
}

/* UTF-16 (len units) to UTF-8 on a stream. */
static void put_utf8(FILE *f, const WCHAR *s, int len)
{
    for (int i = 0; i < len && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), f); fputc(0x80 | (c & 63), f); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), f); fputc(0x80 | ((c >> 6) & 63), f); fputc(0x80 | (c & 63), f); }
        else { fputc(0xF0 | (c >> 18), f); fputc(0x80 | ((c >> 12) & 63), f); fputc(0x80 | ((c >> 6) & 63), f); fputc(0x80 | (c & 63), f); }
    }
}

/* ---------------------------------------------------------------- sessions (wtsapi32) */

typedef struct { int SessionId; WCHAR *WinStationName; int State; } WTS_SESSION_INFO;

BOOL WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **info, int *count)
{
    WTS_SESSION_INFO *s = malloc(sizeof *s);
    s->SessionId = 0;
    s->WinStationName = utf16_dup("Console", NULL);   /* freed with the process, as it is small */
    s->State = 0;   /* WTSActive */
    *info = s;
    *count = 1;
    return TRUE;
}

BOOL WTSQuerySessionInformation(void *server, int session, int infoClass, void **buffer, int *bytes)
{
    if (session != 0) return FALSE;
    if (infoClass == 5) {   /* WTSUserName */
        struct passwd *pw = getpwuid(geteuid());
        *buffer = utf16_dup(pw ? pw->pw_name : "", bytes);
        return TRUE;
    }
    if (infoClass == 8) {   /* WTSConnectState */
        int *state = malloc(sizeof(int));
        *state = 0;   /* WTSActive */
        *buffer = state;
        *bytes = sizeof(int);
        return TRUE;
    }
    return FALSE;
}

void WTSFreeMemory(void *memory) { free(memory); }

BOOL WTSSendMessage(void *server, int session, const WCHAR *title, int titleLength, const WCHAR *message,
                    int messageLength, int style, int timeout, int *response, BOOL wait)
{
    put_utf8(stderr, title, titleLength / 2);
    fputs(": ", stderr);
    put_utf8(stderr, message, messageLength / 2);
    fputc('\n', stderr);
    fflush(stderr);
    *response = 32001;   /* IDASYNC */
    return TRUE;
}

BOOL WTSLogoffSession(void *server, int session, BOOL wait)
{
    fprintf(stderr, "WTSLogoffSession: session %d logged off\n", session);
    fflush(stderr);
    return TRUE;
}

/* ---------------------------------------------------------------- processes, console (kernel32) */

BOOL ProcessIdToSessionId(int pid, int *session) { *session = 0; return TRUE; }

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

void *OpenProcess(int rights, BOOL inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

BOOL CloseHandle(void *handle) { return TRUE; }

BOOL QueryFullProcessImageName(void *process, int flags, WCHAR *name, int *size)
{
    char link[64], target[4096];
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)process);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n <= 0 || n + 1 > *size) return FALSE;
    target[n] = 0;
    *size = to_utf16(target, name, *size);
    return TRUE;
}

BOOL FreeConsole(void) { return TRUE; }

/* ---------------------------------------------------------------- desktop (user32) */

BOOL SetProcessDPIAware(void) { return TRUE; }

int GetSystemMetrics(int index) { return 0; }   /* SM_CLEANBOOT 0: not safe mode */

void *OpenInputDesktop(int flags, BOOL inherit, int access) { return (void *)1; }

BOOL GetUserObjectInformation(void *object, int index, WCHAR *info, int length, int *needed)
{
    if (index != 2) return FALSE;   /* UOI_NAME */
    *needed = 8 * sizeof(WCHAR);
    if (length < *needed) return FALSE;
    to_utf16("Default", info, 8);
    return TRUE;
}

BOOL CloseDesktop(void *desktop) { return TRUE; }

/* ---------------------------------------------------------------- the X display */

static Display *dpy, *hotkey_dpy;
static int (*previous_handler)(Display *, XErrorEvent *);
static volatile int grab_refused;

/* Errors on this file's connections (a window that went away, a key another client holds) are
   not fatal; the rest go to the handler that was there before. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == hotkey_dpy && e->error_code == BadAccess) grab_refused = 1;
    if (d == dpy || d == hotkey_dpy) return 0;
    return previous_handler ? previous_handler(d, e) : 0;
}

/* Mono's X11 driver may set its own handler after ours: ours goes back on top, keeping it. */
static void keep_error_handler(void)
{
    int (*h)(Display *, XErrorEvent *) = XSetErrorHandler(on_x_error);
    if (h != on_x_error) previous_handler = h;
}

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    keep_error_handler();
    return dpy;
}

static Atom atom(Display *d, const char *name) { return XInternAtom(d, name, False); }

typedef struct { int cbSize; unsigned int dwTime; } LASTINPUTINFO;

/* On the clock of Mono's Environment.TickCount (milliseconds of CLOCK_MONOTONIC). */
BOOL GetLastInputInfo(LASTINPUTINFO *info)
{
    Display *d = display();
    int event, error;
    if (!d || !XScreenSaverQueryExtension(d, &event, &error)) return FALSE;
    XScreenSaverInfo *ss = XScreenSaverAllocInfo();
    XScreenSaverQueryInfo(d, DefaultRootWindow(d), ss);
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    uint64_t now = (uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
    info->dwTime = (unsigned int)(now - ss->idle);
    XFree(ss);
    return TRUE;
}

/* ---------------------------------------------------------------- windows (user32) */

#define HWND_OF(w) ((void *)(uintptr_t)(w))
#define WINDOW_OF(h) ((Window)(uintptr_t)(h))

BOOL EnumWindows(BOOL (*callback)(void *, void *), void *param)
{
    Display *d = display();
    Window root, parent, *children = NULL;
    unsigned int n = 0;
    if (!d) return TRUE;   /* no display, no windows */
    if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) return FALSE;
    for (unsigned int i = 0; i < n; i++)
        if (!callback(HWND_OF(children[i]), param)) break;
    if (children) XFree(children);
    return TRUE;
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    return display() && XGetWindowAttributes(dpy, WINDOW_OF(hwnd), &a) && a.map_state == IsViewable;
}

/* A property of 32-bit items; returns the first one, or -1. */
static long first_long(Window w, const char *name)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    long value = -1;
    if (display() && XGetWindowProperty(dpy, w, atom(dpy, name), 0, 1, False, AnyPropertyType, &type, &format,
                                        &count, &after, &data) == Success && data && count > 0 && format == 32)
        value = ((long *)data)[0];
    if (data) XFree(data);
    return value;
}

BOOL IsIconic(void *hwnd) { return first_long(WINDOW_OF(hwnd), "WM_STATE") == IconicState; }

int GetWindowThreadProcessId(void *hwnd, int *pid)
{
    long p = first_long(WINDOW_OF(hwnd), "_NET_WM_PID");
    *pid = p > 0 ? (int)p : 0;
    return *pid;
}

int GetWindowText(void *hwnd, WCHAR *text, int max)
{
    Display *d = display();
    if (!d || max <= 0) return 0;
    Window w = WINDOW_OF(hwnd);
    Atom type;
    int format, n = 0;
    unsigned long count, after;
    unsigned char *data = NULL;
    text[0] = 0;
    if (XGetWindowProperty(d, w, atom(d, "_NET_WM_NAME"), 0, 4096, False, atom(d, "UTF8_STRING"), &type, &format,
                           &count, &after, &data) == Success && data && count > 0) {
        n = to_utf16((char *)data, text, max);
    } else {
        XTextProperty prop;
        char **list = NULL;
        int items = 0;
        if (XGetWMName(d, w, &prop) && prop.value) {
            if (Xutf8TextPropertyToTextList(d, &prop, &list, &items) >= Success && items > 0) n = to_utf16(list[0], text, max);
            if (list) XFreeStringList(list);
            XFree(prop.value);
        }
    }
    if (data) XFree(data);
    return n;
}

/* The top-level window (a child of the root) that holds w. */
static Window top_level(Display *d, Window w)
{
    Window root = DefaultRootWindow(d), parent, *children;
    unsigned int n;
    while (w && w != root) {
        if (!XQueryTree(d, w, &root, &parent, &children, &n)) return 0;
        if (children) XFree(children);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

void *GetForegroundWindow(void)
{
    Display *d = display();
    Window focus, root, child;
    int revert, x, y, wx, wy;
    unsigned int mask;
    if (!d) return NULL;
    XGetInputFocus(d, &focus, &revert);
    if (focus == PointerRoot || focus == None) {
        /* the focus follows the pointer */
        if (!XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask)) return NULL;
        return HWND_OF(child);
    }
    return HWND_OF(top_level(d, focus));
}

/* WM_CLOSE: WM_DELETE_WINDOW where the window takes it, else its client is disconnected. */
BOOL PostMessage(void *hwnd, int msg, void *wParam, void *lParam)
{
    Display *d = display();
    if (!d || msg != 0x0010) return FALSE;
    Window w = WINDOW_OF(hwnd);
    Atom del = atom(d, "WM_DELETE_WINDOW"), *protocols = NULL;
    int n = 0, takes = 0;
    if (XGetWMProtocols(d, w, &protocols, &n)) {
        for (int i = 0; i < n; i++) if (protocols[i] == del) takes = 1;
        XFree(protocols);
    }
    if (takes) {
        XEvent e;
        memset(&e, 0, sizeof e);
        e.xclient.type = ClientMessage;
        e.xclient.window = w;
        e.xclient.message_type = atom(d, "WM_PROTOCOLS");
        e.xclient.format = 32;
        e.xclient.data.l[0] = (long)del;
        e.xclient.data.l[1] = CurrentTime;
        XSendEvent(d, w, False, NoEventMask, &e);
    } else XKillClient(d, w);
    XFlush(d);
    return TRUE;
}

static KeySym keysym_of(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    return vk == 0x11 /* VK_CONTROL */ ? XK_Control_L : NoSymbol;
}

void keybd_event(unsigned char vk, unsigned char scan, int flags, void *extra)
{
    Display *d = display();
    KeySym sym = keysym_of(vk);
    if (!d || sym == NoSymbol) return;
    XTestFakeKeyEvent(d, XKeysymToKeycode(d, sym), !(flags & 2) /* KEYEVENTF_KEYUP */, CurrentTime);
    XFlush(d);
}

/* ---------------------------------------------------------------- hotkeys (user32) */

/* One thread owns the grabbing connection: it makes the grabs that RegisterHotKey asks for and
   posts WM_HOTKEY on a press. */
typedef struct { Window hwnd; int id; unsigned int mods; KeySym sym; KeyCode code; int state; } Hotkey;   /* state: 0 asked, 1 held, 2 to release, -1 refused or released */
static Hotkey hotkeys[16];
static int hotkey_count;
static pthread_mutex_t hotkey_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t hotkey_done = PTHREAD_COND_INITIALIZER;
static const unsigned int lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };   /* CapsLock, NumLock */

static void grab(Hotkey *k, int on)
{
    Window root = DefaultRootWindow(hotkey_dpy);
    for (int i = 0; i < 4; i++) {
        if (on) XGrabKey(hotkey_dpy, k->code, k->mods | lock_masks[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hotkey_dpy, k->code, k->mods | lock_masks[i], root);
    }
}

static void *hotkey_loop(void *unused)
{
    Atom post = atom(hotkey_dpy, "_SWF_PostMessageAtom");
    XSelectInput(hotkey_dpy, DefaultRootWindow(hotkey_dpy), KeyPressMask);
    for (;;) {
        pthread_mutex_lock(&hotkey_lock);
        for (int i = 0; i < hotkey_count; i++) {
            Hotkey *k = &hotkeys[i];
            if (k->state == 2) { grab(k, 0); XFlush(hotkey_dpy); k->state = -1; }
            if (k->state != 0) continue;
            k->code = XKeysymToKeycode(hotkey_dpy, k->sym);
            grab_refused = 0;
            grab(k, 1);
            XSync(hotkey_dpy, False);
            if (grab_refused) { grab(k, 0); XSync(hotkey_dpy, False); }
            k->state = grab_refused ? -1 : 1;
            pthread_cond_broadcast(&hotkey_done);
        }
        pthread_mutex_unlock(&hotkey_lock);
        while (XPending(hotkey_dpy)) {
            XEvent e;
            XNextEvent(hotkey_dpy, &e);
            if (e.type != KeyPress) continue;
            unsigned int mods = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            pthread_mutex_lock(&hotkey_lock);
            for (int i = hotkey_count - 1; i >= 0; i--) {
                Hotkey *k = &hotkeys[i];
                if (k->state != 1 || k->code != e.xkey.keycode || k->mods != mods) continue;
                XEvent m;
                memset(&m, 0, sizeof m);
                m.xclient.type = ClientMessage;
                m.xclient.window = k->hwnd;
                m.xclient.message_type = post;
                m.xclient.format = 32;
                m.xclient.data.l[0] = (long)k->hwnd;
                m.xclient.data.l[1] = 0x0312;   /* WM_HOTKEY */
                m.xclient.data.l[2] = k->id;
                XSendEvent(hotkey_dpy, k->hwnd, False, NoEventMask, &m);
                XFlush(hotkey_dpy);
                break;
            }
            pthread_mutex_unlock(&hotkey_lock);
        }
        struct pollfd p = { ConnectionNumber(hotkey_dpy), POLLIN, 0 };
        poll(&p, 1, 100);
    }
    return NULL;
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    static pthread_t thread;
    KeySym sym = keysym_of(vk);
    pthread_mutex_lock(&hotkey_lock);
    if (!hotkey_dpy) {
        hotkey_dpy = XOpenDisplay(NULL);
        keep_error_handler();
        if (!hotkey_dpy || pthread_create(&thread, NULL, hotkey_loop, NULL) != 0) { hotkey_dpy = NULL; }
    }
    if (!hotkey_dpy || sym == NoSymbol || hotkey_count == 16) { pthread_mutex_unlock(&hotkey_lock); return FALSE; }
    Hotkey *k = &hotkeys[hotkey_count++];
    k->hwnd = WINDOW_OF(hwnd);
    k->id = id;
    k->mods = ((modifiers & 1) ? Mod1Mask : 0) | ((modifiers & 2) ? ControlMask : 0) |
              ((modifiers & 4) ? ShiftMask : 0) | ((modifiers & 8) ? Mod4Mask : 0);
    k->sym = sym;
    k->state = 0;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 5;
    while (k->state == 0)
        if (pthread_cond_timedwait(&hotkey_done, &hotkey_lock, &until) != 0) { k->state = -1; break; }
    BOOL held = k->state == 1;
    pthread_mutex_unlock(&hotkey_lock);
    return held;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    BOOL found = FALSE;
    pthread_mutex_lock(&hotkey_lock);
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].hwnd == WINDOW_OF(hwnd) && hotkeys[i].id == id && hotkeys[i].state == 1) {
            hotkeys[i].state = 2;   /* released by the thread */
            found = TRUE;
        }
    pthread_mutex_unlock(&hotkey_lock);
    return found;
}
