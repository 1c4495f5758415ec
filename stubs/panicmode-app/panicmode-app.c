/*
 * Stand-in for the companion app "panicmode-app.exe" that the launcher starts, shows, hides and
 * closes, for running the launcher under X11. A native Xlib program, built with gcc as
 * installer-resources/windows/app/panicmode-app.exe in the launcher's output folder.
 *
 * It opens one top-level window titled "PanicMode" with _NET_WM_PID set, covering the screen with
 * --busy-launch-fullscreen, maps it and takes the input focus. It reads and then deletes the
 * launcher's trigger files in the temp folder (TMPDIR, else /tmp): "show" maps, raises and focuses
 * the window, "hide" unmaps it. A ClientMessage "_SWF_PostMessageAtom" carrying WM_CLOSE, as the
 * user32 stand-in's PostMessage sends it, makes it exit.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WM_CLOSE 0x0010

static const char *const trigger_names[] = { "busy-simulator-launch.trigger", "busy-simulator-command.trigger" };

static Display *display;
static Window window;
static int mapped;

/* A focus request can race the window's unmapping; such errors are harmless here. */
static int ignore_error(Display *d, XErrorEvent *error)
{
    (void)d;
    (void)error;
    return 0;
}

static void show(void)
{
    XMapRaised(display, window);
    if (mapped) {
        XSetInputFocus(display, window, RevertToParent, CurrentTime);
    }
}

static void read_trigger(const char *path)
{
    char command[64] = { 0 };
    FILE *file = fopen(path, "r");
    if (!file) {
        return;
    }
    size_t length = fread(command, 1, sizeof command - 1, file);
    fclose(file);
    unlink(path);
    while (length > 0 && (command[length - 1] == '\n' || command[length - 1] == '\r' || command[length - 1] == ' ')) {
        command[--length] = '\0';
    }

    if (strcmp(command, "show") == 0) {
        show();
    } else if (strcmp(command, "hide") == 0) {
        XUnmapWindow(display, window);
    }
    XFlush(display);
}

int main(int argc, char **argv)
{
    int fullscreen = argc > 1 && strcmp(argv[1], "--busy-launch-fullscreen") == 0;
    const char *temp = getenv("TMPDIR");
    char paths[2][4096];
    for (int index = 0; index < 2; index++) {
        snprintf(paths[index], sizeof paths[index], "%s/%s", temp && *temp ? temp : "/tmp", trigger_names[index]);
    }

    display = XOpenDisplay(NULL);
    if (!display) {
        fprintf(stderr, "panicmode-app: cannot open display\n");
        return 1;
    }
    XSetErrorHandler(ignore_error);

    int screen = DefaultScreen(display);
    unsigned int width = fullscreen ? (unsigned int)DisplayWidth(display, screen) : 640;
    unsigned int height = fullscreen ? (unsigned int)DisplayHeight(display, screen) : 400;
    window = XCreateSimpleWindow(display, RootWindow(display, screen), 0, 0, width, height, 0,
        BlackPixel(display, screen), WhitePixel(display, screen));
    XStoreName(display, window, "PanicMode");
    long pid = getpid();
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32,
        PropModeReplace, (unsigned char *)&pid, 1);
    XSelectInput(display, window, ExposureMask | StructureNotifyMask);
    Atom post_message = XInternAtom(display, "_SWF_PostMessageAtom", False);
    show();

    struct pollfd fd = { .fd = ConnectionNumber(display), .events = POLLIN };
    for (;;) {
        while (XPending(display)) {
            XEvent event;
            XNextEvent(display, &event);
            if (event.type == MapNotify) {
                mapped = 1;
                XSetInputFocus(display, window, RevertToParent, CurrentTime);
            } else if (event.type == UnmapNotify) {
                mapped = 0;
            } else if (event.type == Expose && event.xexpose.count == 0) {
                XDrawString(display, window, DefaultGC(display, screen), 20, 30, "PanicMode", 9);
            } else if (event.type == ClientMessage && event.xclient.message_type == post_message
                    && event.xclient.data.l[1] == WM_CLOSE) {
                XCloseDisplay(display);
                return 0;
            }
        }

        for (int index = 0; index < 2; index++) {
            read_trigger(paths[index]);
        }
        poll(&fd, 1, 100);
    }
}
