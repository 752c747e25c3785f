/* Stand-in for Windows' user32.dll and dwmapi.dll on X11, for running JetSS under Mono.
   The build compiles this file as libuser32.so next to JetSS.exe, and beside it an empty libdwmapi.so
   that loads it, where Mono's [DllImport("user32.dll")] and [DllImport("dwmapi.dll")] find them. It holds only the calls that
   Native.cs makes, answered from the X display in $DISPLAY: the windows are the root's children, a
   window's process comes from the X-Resource extension, and a hotkey is a key grab on the root window
   whose presses are posted to the registering window as message 786 (WM_HOTKEY). */
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int left, top, right, bottom; } RECT;
typedef BOOL (*ENUMPROC)(void *hwnd, void *value);

#define WM_HOTKEY 786
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define MOD_NOREPEAT 0x4000
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)

typedef struct { Window hwnd; int id; KeyCode code; unsigned int modifiers; int no_repeat, down; } HOTKEY;

static Display *display;
static pthread_mutex_t display_lock = PTHREAD_MUTEX_INITIALIZER;
static int (*previous_handler)(Display *, XErrorEvent *);
static int failed;
static HOTKEY hotkeys[64];
static int hotkey_count;
static int reader_started;
/* A grab is made for each state of CapsLock and NumLock, so that either lock leaves the hotkey working. */
static const unsigned int lock_states[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

/* Errors on this library's own connection are noted; those of other connections (Mono's) go on to
   the handler that was there before. */
static int on_error(Display *source, XErrorEvent *error)
{
    if (source == display) { failed = 1; return 0; }
    return previous_handler ? previous_handler(source, error) : 0;
}

/* Opens the connection on first use and takes display_lock; every exported call ends with leave(). */
static int enter(void)
{
    pthread_mutex_lock(&display_lock);
    if (!display && (display = XOpenDisplay(NULL)) != NULL) XkbSetDetectableAutoRepeat(display, True, NULL);
    /* Put back in front whenever another handler (Mono's, set when its X11 driver starts) replaced it. */
    int (*current)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    if (current != on_error) previous_handler = current;
    failed = 0;
    if (!display) pthread_mutex_unlock(&display_lock);
    return display != NULL;
}

static void leave(void) { pthread_mutex_unlock(&display_lock); }

/* True when no request since the last check has failed. */
static int succeeded(void)
{
    XSync(display, False);
    int ok = !failed;
    failed = 0;
    return ok;
}

static int attributes(Window window, XWindowAttributes *value) { return XGetWindowAttributes(display, window, value) && succeeded(); }

static int window_rect(Window window, RECT *rect)
{
    XWindowAttributes value;
    Window child;
    int x, y;
    if (!attributes(window, &value) || !XTranslateCoordinates(display, window, value.root, 0, 0, &x, &y, &child) || !succeeded()) return 0;
    rect->left = x; rect->top = y; rect->right = x + value.width; rect->bottom = y + value.height;
    return 1;
}

BOOL EnumWindows(ENUMPROC callback, void *value)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!enter()) return 0;
    int ok = XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count) && succeeded();
    leave();
    /* XQueryTree lists bottom to top; Windows enumerates from the top. The lock is not held here,
       since the callback calls back into this library. */
    for (unsigned int i = count; ok && i-- > 0;)
        if (!callback((void *)children[i], value)) break;
    if (children) XFree(children);
    return ok;
}

BOOL IsWindow(void *hwnd)
{
    XWindowAttributes value;
    if (!enter()) return 0;
    int ok = attributes((Window)hwnd, &value);
    leave();
    return ok;
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes value;
    if (!enter()) return 0;
    int ok = attributes((Window)hwnd, &value) && value.map_state == IsViewable;
    leave();
    return ok;
}

BOOL IsIconic(void *hwnd)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (!enter()) return 0;
    Atom state = XInternAtom(display, "WM_STATE", False);
    int iconic = XGetWindowProperty(display, (Window)hwnd, state, 0, 1, False, state, &type, &format, &count, &after, &data) == Success
        && data && count == 1 && format == 32 && *(long *)data == IconicState;
    if (data) XFree(data);
    leave();
    return iconic;
}

/* The title is _NET_WM_NAME (UTF-8), else WM_NAME (Latin-1 unless it says UTF-8), as UTF-16. */
int GetWindowText(void *hwnd, WCHAR *text, int max)
{
    Atom type;
    int format, length = 0;
    unsigned long count = 0, after;
    unsigned char *data = NULL;
    if (max <= 0 || !enter()) return 0;
    Atom utf8 = XInternAtom(display, "UTF8_STRING", False);
    if (XGetWindowProperty(display, (Window)hwnd, XInternAtom(display, "_NET_WM_NAME", False), 0, 1024, False, utf8, &type, &format, &count, &after, &data) != Success || !data || !count)
    {
        if (data) XFree(data);
        data = NULL;
        XGetWindowProperty(display, (Window)hwnd, XA_WM_NAME, 0, 1024, False, AnyPropertyType, &type, &format, &count, &after, &data);
    }
    for (unsigned long i = 0; data && format == 8 && i < count && length < max - 1;)
    {
        unsigned int c = data[i++];
        if (type == utf8 && c >= 0xC0)
        {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- > 0 && i < count) c = (c << 6) | (data[i++] & 0x3F);
        }
        if (c >= 0x10000)
        {
            if (length + 2 > max - 1) break;
            c -= 0x10000;
            text[length++] = (WCHAR)(0xD800 + (c >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        text[length++] = (WCHAR)c;
    }
    text[length] = 0;
    if (data) XFree(data);
    leave();
    return length;
}

/* The process id of the client that created the window; the return value stands for the thread. */
unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *pid)
{
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values = NULL;
    long count = 0;
    pid_t found = -1;
    if (pid) *pid = 0;
    if (!enter()) return 0;
    if (XResQueryClientIds(display, 1, &spec, &count, &values) == Success && succeeded())
        for (long i = 0; i < count && found == -1; i++) found = XResGetClientPid(&values[i]);
    if (values) XResClientIdsDestroy(count, values);
    leave();
    if (found == -1) return 0;
    if (pid) *pid = (unsigned int)found;
    return (unsigned int)found;
}

BOOL GetWindowRect(void *hwnd, RECT *rect)
{
    if (!enter()) return 0;
    int ok = window_rect((Window)hwnd, rect);
    leave();
    return ok;
}

/* DWMWA_EXTENDED_FRAME_BOUNDS (9) is the window's rectangle, since without a window manager's frame the
   root's child is the whole window; DWMWA_CLOAKED (14) is always 0, as X11 hides windows only by
   unmapping them. */
int DwmGetWindowAttribute(void *hwnd, int attribute, void *value, int size)
{
    XWindowAttributes unused;
    if (!(attribute == 9 && size >= (int)sizeof(RECT)) && !(attribute == 14 && size >= (int)sizeof(int))) return E_INVALIDARG;
    if (!enter()) return E_FAIL;
    int ok = attribute == 9 ? window_rect((Window)hwnd, value) : attributes((Window)hwnd, &unused);
    leave();
    if (ok && attribute == 14) *(int *)value = 0;
    return ok ? 0 : E_FAIL;
}

/* X11 keeps no window out of a screen capture. */
BOOL SetWindowDisplayAffinity(void *hwnd, unsigned int affinity) { return 1; }

static void ungrab(const HOTKEY *hotkey)
{
    for (unsigned int i = 0; i < sizeof lock_states / sizeof *lock_states; i++)
        XUngrabKey(display, hotkey->code, hotkey->modifiers | lock_states[i], DefaultRootWindow(display));
    succeeded();
}

/* Hands each grabbed press to its window as a message posted the way Mono's X11 driver posts them. */
static void *read_hotkeys(void *unused)
{
    struct pollfd connection = { ConnectionNumber(display), POLLIN, 0 };
    for (;;)
    {
        poll(&connection, 1, 200);
        pthread_mutex_lock(&display_lock);
        while (XPending(display))
        {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type != KeyPress && event.type != KeyRelease) continue;
            unsigned int modifiers = event.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < hotkey_count; i++)
            {
                HOTKEY *hotkey = &hotkeys[i];
                if (hotkey->code != event.xkey.keycode) continue;
                if (event.type == KeyRelease) { hotkey->down = 0; continue; }
                if (hotkey->modifiers != modifiers || (hotkey->down && hotkey->no_repeat)) continue;
                hotkey->down = 1;
                XEvent message = { 0 };
                message.xclient.type = ClientMessage;
                message.xclient.window = hotkey->hwnd;
                message.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
                message.xclient.format = 32;
                message.xclient.data.l[0] = (long)hotkey->hwnd;
                message.xclient.data.l[1] = WM_HOTKEY;
                message.xclient.data.l[2] = hotkey->id;
                XSendEvent(display, hotkey->hwnd, False, 0, &message);
                succeeded();
            }
        }
        pthread_mutex_unlock(&display_lock);
    }
    return unused;
}

/* Virtual keys as Windows numbers them: digits and letters share their ASCII codes, F1 is 0x70. */
static KeySym keysym_for(unsigned int key)
{
    if (key >= '0' && key <= '9') return XK_0 + (key - '0');
    if (key >= 'A' && key <= 'Z') return XK_a + (key - 'A');
    if (key >= 0x70 && key <= 0x87) return XK_F1 + (key - 0x70);
    return NoSymbol;
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned int modifiers, unsigned int key)
{
    KeySym symbol = keysym_for(key);
    if (symbol == NoSymbol || hotkey_count == sizeof hotkeys / sizeof *hotkeys || !enter()) return 0;
    HOTKEY hotkey = { (Window)hwnd, id, XKeysymToKeycode(display, symbol),
        (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0) | (modifiers & MOD_SHIFT ? ShiftMask : 0) | (modifiers & MOD_WIN ? Mod4Mask : 0),
        (modifiers & MOD_NOREPEAT) != 0, 0 };
    /* As on Windows, an id already registered for the window, or a combination already taken, fails. */
    int ok = hotkey.code != 0;
    for (int i = 0; ok && i < hotkey_count; i++)
        ok = !(hotkeys[i].hwnd == hotkey.hwnd && hotkeys[i].id == id) && !(hotkeys[i].code == hotkey.code && hotkeys[i].modifiers == hotkey.modifiers);
    if (ok)
    {
        for (unsigned int i = 0; i < sizeof lock_states / sizeof *lock_states; i++)
            XGrabKey(display, hotkey.code, hotkey.modifiers | lock_states[i], DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
        /* BadAccess: another client holds the combination. */
        ok = succeeded();
        if (!ok) ungrab(&hotkey);
    }
    if (ok) hotkeys[hotkey_count++] = hotkey;
    if (ok && !reader_started)
    {
        pthread_t reader;
        reader_started = pthread_create(&reader, NULL, read_hotkeys, NULL) == 0;
    }
    leave();
    return ok;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    int found = 0;
    if (!enter()) return 0;
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].hwnd == (Window)hwnd && hotkeys[i].id == id)
        {
            ungrab(&hotkeys[i]);
            hotkeys[i--] = hotkeys[--hotkey_count];
            found = 1;
        }
    leave();
    return found;
}
