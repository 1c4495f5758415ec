/*
 * Stand-in for the user32.dll functions that the launcher's NativeMethods declares, for running
 * it under Mono on X11, where there is no user32. Built with gcc into libuser32.so, which Mono
 * loads for [DllImport("user32.dll")] from LD_LIBRARY_PATH. It works on the X display named by
 * DISPLAY: a Mono window's handle is its X window id, and a ClientMessage of type
 * "_SWF_PostMessageAtom" with data { hwnd, msg, wParam, lParam } reaches that window's WndProc
 * as the message.
 *
 * Each registered hotkey has an X connection and a thread of its own; every other call opens a
 * connection for its own use, so no connection is used by two threads at once.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

typedef int BOOL;
typedef uintptr_t HWND;
typedef BOOL (*WNDENUMPROC)(HWND hwnd, intptr_t lParam);

#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define WM_HOTKEY 0x0312

struct hotkey {
    HWND hwnd;
    int id;
    Display *display;
    KeyCode keycode;
    unsigned int modifiers;
    int stop_pipe[2];
    pthread_t thread;
    struct hotkey *next;
};

static struct hotkey *hotkeys;
static pthread_mutex_t hotkeys_lock = PTHREAD_MUTEX_INITIALIZER;

static pthread_mutex_t error_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *error_display;
static int error_seen;
static XErrorHandler previous_handler;

/* Notes an error on the connection being watched (a refused grab, a window that has gone);
   errors on any other connection go to the handler that was set before (Mono's). */
static int error_handler(Display *display, XErrorEvent *error)
{
    if (display == error_display) {
        error_seen = 1;
        return 0;
    }
    return previous_handler ? previous_handler(display, error) : 0;
}

static void watch_errors(Display *display)
{
    pthread_mutex_lock(&error_lock);
    error_display = display;
    error_seen = 0;
    previous_handler = XSetErrorHandler(error_handler);
}

/* Waits for the server's answers, puts the earlier handler back and says whether an error came. */
static int unwatch_errors(void)
{
    XSync(error_display, False);
    XSetErrorHandler(previous_handler);
    int seen = error_seen;
    error_display = NULL;
    pthread_mutex_unlock(&error_lock);
    return seen;
}

static Display *open_display(void)
{
    Display *display = XOpenDisplay(NULL);
    if (display) {
        watch_errors(display);
    }
    return display;
}

static int close_display(Display *display)
{
    int failed = unwatch_errors();
    XCloseDisplay(display);
    return failed;
}

static void send_message(Display *display, HWND hwnd, long msg, long wParam, long lParam)
{
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)hwnd;
    event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)hwnd;
    event.xclient.data.l[1] = msg;
    event.xclient.data.l[2] = wParam;
    event.xclient.data.l[3] = lParam;
    XSendEvent(display, (Window)hwnd, False, NoEventMask, &event);
}

static void *hotkey_thread(void *arg)
{
    struct hotkey *hotkey = arg;
    struct pollfd fds[2] = {
        { .fd = ConnectionNumber(hotkey->display), .events = POLLIN },
        { .fd = hotkey->stop_pipe[0], .events = POLLIN },
    };

    for (;;) {
        while (XPending(hotkey->display)) {
            XEvent event;
            XNextEvent(hotkey->display, &event);
            if (event.type == KeyPress) {
                watch_errors(hotkey->display);
                send_message(hotkey->display, hotkey->hwnd, WM_HOTKEY, hotkey->id, 0);
                unwatch_errors();
            }
        }
        if (poll(fds, 2, -1) < 0 || (fds[1].revents & POLLIN)) {
            return NULL;
        }
    }
}

static struct hotkey **find_hotkey(HWND hwnd, int id)
{
    struct hotkey **link = &hotkeys;
    while (*link && ((*link)->hwnd != hwnd || (*link)->id != id)) {
        link = &(*link)->next;
    }
    return link;
}

BOOL RegisterHotKey(HWND hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
    pthread_mutex_lock(&hotkeys_lock);
    if (*find_hotkey(hWnd, id)) {
        pthread_mutex_unlock(&hotkeys_lock);
        return 0;
    }

    Display *display = XOpenDisplay(NULL);
    KeyCode keycode = display ? XKeysymToKeycode(display, (KeySym)vk) : 0;
    if (!keycode) {
        if (display) {
            XCloseDisplay(display);
        }
        pthread_mutex_unlock(&hotkeys_lock);
        return 0;
    }

    unsigned int modifiers = ((fsModifiers & MOD_ALT) ? Mod1Mask : 0)
        | ((fsModifiers & MOD_CONTROL) ? ControlMask : 0)
        | ((fsModifiers & MOD_SHIFT) ? ShiftMask : 0);

    /* The X server answers BadAccess when another client holds this combination. */
    watch_errors(display);
    XGrabKey(display, keycode, modifiers, DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
    int refused = unwatch_errors();

    struct hotkey *hotkey = calloc(1, sizeof *hotkey);
    if (refused || !hotkey || pipe(hotkey->stop_pipe) != 0) {
        free(hotkey);
        XCloseDisplay(display);
        pthread_mutex_unlock(&hotkeys_lock);
        return 0;
    }

    hotkey->hwnd = hWnd;
    hotkey->id = id;
    hotkey->display = display;
    hotkey->keycode = keycode;
    hotkey->modifiers = modifiers;
    pthread_create(&hotkey->thread, NULL, hotkey_thread, hotkey);
    hotkey->next = hotkeys;
    hotkeys = hotkey;
    pthread_mutex_unlock(&hotkeys_lock);
    return 1;
}

BOOL UnregisterHotKey(HWND hWnd, int id)
{
    pthread_mutex_lock(&hotkeys_lock);
    struct hotkey **link = find_hotkey(hWnd, id);
    struct hotkey *hotkey = *link;
    if (!hotkey) {
        pthread_mutex_unlock(&hotkeys_lock);
        return 0;
    }
    *link = hotkey->next;
    pthread_mutex_unlock(&hotkeys_lock);

    write(hotkey->stop_pipe[1], "x", 1);
    pthread_join(hotkey->thread, NULL);
    XUngrabKey(hotkey->display, hotkey->keycode, hotkey->modifiers, DefaultRootWindow(hotkey->display));
    XCloseDisplay(hotkey->display);
    close(hotkey->stop_pipe[0]);
    close(hotkey->stop_pipe[1]);
    free(hotkey);
    return 1;
}

BOOL PostMessage(HWND hWnd, unsigned int Msg, intptr_t wParam, intptr_t lParam)
{
    Display *display = open_display();
    if (!display) {
        return 0;
    }
    send_message(display, hWnd, Msg, wParam, lParam);
    return !close_display(display);
}

BOOL EnumWindows(WNDENUMPROC lpEnumFunc, intptr_t lParam)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) {
        return 0;
    }
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    XCloseDisplay(display);

    for (unsigned int index = 0; index < count && lpEnumFunc((HWND)children[index], lParam); index++) {
    }
    if (children) {
        XFree(children);
    }
    return 1;
}

unsigned int GetWindowThreadProcessId(HWND hWnd, unsigned int *lpdwProcessId)
{
    unsigned int pid = 0;
    Display *display = open_display();
    if (display) {
        Atom type;
        int format;
        unsigned long items, remaining;
        unsigned char *data = NULL;
        if (XGetWindowProperty(display, (Window)hWnd, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
                XA_CARDINAL, &type, &format, &items, &remaining, &data) == Success && data) {
            if (items == 1 && format == 32) {
                pid = (unsigned int)*(unsigned long *)data;
            }
            XFree(data);
        }
        close_display(display);
    }
    if (lpdwProcessId) {
        *lpdwProcessId = pid;
    }
    return 0;
}

BOOL IsWindowVisible(HWND hWnd)
{
    Display *display = open_display();
    if (!display) {
        return 0;
    }
    XWindowAttributes attributes;
    BOOL visible = XGetWindowAttributes(display, (Window)hWnd, &attributes) && attributes.map_state == IsViewable;
    return !close_display(display) && visible;
}

HWND GetForegroundWindow(void)
{
    Display *display = open_display();
    if (!display) {
        return 0;
    }
    Window focus, root = DefaultRootWindow(display), parent, *children;
    unsigned int count;
    int revert;
    XGetInputFocus(display, &focus, &revert);

    /* The focus may sit on a child; the foreground window is its top-level ancestor. */
    while (focus != None && focus != PointerRoot && focus != root
            && XQueryTree(display, focus, &root, &parent, &children, &count)) {
        if (children) {
            XFree(children);
        }
        if (parent == root) {
            break;
        }
        focus = parent;
    }
    close_display(display);
    return (focus == None || focus == PointerRoot || focus == root) ? 0 : (HWND)focus;
}
