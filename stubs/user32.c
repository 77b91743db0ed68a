/* Stand-in for the user32 functions MelbeVan imports, for Mono on Linux, which has no user32,
 * and for the two kernel32 calls that go with the clipboard (mapped here in App.config).
 * The build compiles it into libuser32.so beside the exe, which Mono loads for "user32.dll".
 * Hotkeys are key grabs on the X root window, clipboard changes come from XFixes, and both reach
 * the window's WndProc as the ClientMessage that Mono's X11 driver reads as a posted message. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define WM_HOTKEY 0x0312
#define WM_CLIPBOARDUPDATE 0x031D

typedef struct { uintptr_t hwnd; int id; KeyCode code; unsigned mask; } hotkey;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Atom clipboard_atom, post_atom, utf8_atom, property_atom;
static Window requestor;
static char *clipboard_text;
static int fixes_event, grab_failed;
static unsigned sequence;
static hotkey keys[32];
static int key_count;
static uintptr_t listeners[16];
static int listener_count;
static XErrorHandler previous;
/* Lock and NumLock must not stop a hotkey, so every grab is made with and without them. */
static const unsigned ignored[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void post(uintptr_t hwnd, long msg, long wparam) {
    XEvent ev = { 0 };
    ev.xclient.type = ClientMessage;
    ev.xclient.window = hwnd;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = hwnd;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = wparam;
    XSendEvent(dpy, hwnd, False, NoEventMask, &ev);
    XFlush(dpy);
}

static void *event_loop(void *unused) {
    struct pollfd fd = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&lock);
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type == KeyPress) {
                unsigned state = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask);
                for (int i = 0; i < key_count; i++)
                    if (keys[i].code == ev.xkey.keycode && keys[i].mask == state) post(keys[i].hwnd, WM_HOTKEY, keys[i].id);
            } else if (ev.type == fixes_event + XFixesSelectionNotify) {
                sequence++;
                for (int i = 0; i < listener_count; i++) post(listeners[i], WM_CLIPBOARDUPDATE, 0);
            }
        }
        pthread_mutex_unlock(&lock);
        poll(&fd, 1, 200);
    }
    return unused;
}

/* Opens this library's own X connection on first use; the caller holds the lock. */
static int init(void) {
    if (dpy) return 1;
    if (!(dpy = XOpenDisplay(NULL))) return 0;
    clipboard_atom = XInternAtom(dpy, "CLIPBOARD", False);
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    utf8_atom = XInternAtom(dpy, "UTF8_STRING", False);
    property_atom = XInternAtom(dpy, "MELBEVAN_CLIPBOARD", False);
    requestor = XCreateSimpleWindow(dpy, DefaultRootWindow(dpy), 0, 0, 1, 1, 0, 0, 0);
    int error_base;
    if (XFixesQueryExtension(dpy, &fixes_event, &error_base))
        XFixesSelectSelectionInput(dpy, DefaultRootWindow(dpy), clipboard_atom, XFixesSetSelectionOwnerNotifyMask);
    pthread_t thread;
    pthread_create(&thread, NULL, event_loop, NULL);
    pthread_detach(thread);
    return 1;
}

static int on_error(Display *d, XErrorEvent *e) {
    if (d != dpy) return previous ? previous(d, e) : 0;
    if (e->error_code == BadAccess) grab_failed = 1;
    return 0;
}

static KeySym keysym_of(unsigned vk) {
    if (vk == 0xC0) return XK_grave;
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    return NoSymbol;
}

static void ungrab(KeyCode code, unsigned mask) {
    for (int i = 0; i < 4; i++) XUngrabKey(dpy, code, mask | ignored[i], DefaultRootWindow(dpy));
}

/* Fails, as on Windows, when another program already holds the combination. */
int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk) {
    int ok = 0;
    pthread_mutex_lock(&lock);
    KeySym sym = keysym_of(vk);
    if (init() && key_count < 32 && sym != NoSymbol) {
        KeyCode code = XKeysymToKeycode(dpy, sym);
        unsigned mask = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0);
        grab_failed = 0;
        previous = XSetErrorHandler(on_error);
        for (int i = 0; i < 4; i++) XGrabKey(dpy, code, mask | ignored[i], DefaultRootWindow(dpy), True, GrabModeAsync, GrabModeAsync);
        XSync(dpy, False);
        XSetErrorHandler(previous);
        if (code && !grab_failed) {
            keys[key_count++] = (hotkey){ (uintptr_t)hwnd, id, code, mask };
            ok = 1;
        } else if (code) ungrab(code, mask);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id) {
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < key_count; i++)
        if (keys[i].hwnd == (uintptr_t)hwnd && keys[i].id == id) {
            ungrab(keys[i].code, keys[i].mask);
            XFlush(dpy);
            keys[i] = keys[--key_count];
            ok = 1;
            break;
        }
    pthread_mutex_unlock(&lock);
    return ok;
}

unsigned GetClipboardSequenceNumber(void) {
    pthread_mutex_lock(&lock);
    init();
    unsigned value = sequence;
    pthread_mutex_unlock(&lock);
    return value;
}

int AddClipboardFormatListener(void *hwnd) {
    pthread_mutex_lock(&lock);
    int ok = init() && listener_count < 16;
    if (ok) listeners[listener_count++] = (uintptr_t)hwnd;
    pthread_mutex_unlock(&lock);
    return ok;
}

int RemoveClipboardFormatListener(void *hwnd) {
    pthread_mutex_lock(&lock);
    for (int i = 0; i < listener_count; i++)
        if (listeners[i] == (uintptr_t)hwnd) { listeners[i] = listeners[--listener_count]; break; }
    pthread_mutex_unlock(&lock);
    return 1;
}

void *GetClipboardOwner(void) {
    pthread_mutex_lock(&lock);
    Window owner = init() ? XGetSelectionOwner(dpy, clipboard_atom) : None;
    pthread_mutex_unlock(&lock);
    return (void *)owner;
}

/* The X server knows the process behind a local client's window (X-Resource extension). */
unsigned GetWindowThreadProcessId(void *hwnd, unsigned *process_id) {
    unsigned thread = 0;
    *process_id = 0;
    pthread_mutex_lock(&lock);
    XResClientIdSpec spec = { (XID)(uintptr_t)hwnd, XRES_CLIENT_ID_PID_MASK };
    long count = 0;
    XResClientIdValue *values = NULL;
    if (init() && XResQueryClientIds(dpy, 1, &spec, &count, &values) == Success) {
        for (long i = 0; i < count; i++)
            if (XResGetClientPid(&values[i]) > 0) { *process_id = XResGetClientPid(&values[i]); thread = 1; }
        XResClientIdsDestroy(count, values);
    }
    pthread_mutex_unlock(&lock);
    return thread;
}

int OpenClipboard(void *hwnd) {
    pthread_mutex_lock(&lock);
    int ok = init();
    pthread_mutex_unlock(&lock);
    return ok;
}

int CloseClipboard(void) { return 1; }

/* Only CF_UNICODETEXT (13): the owner's UTF-8 text, converted to UTF-16 and kept until the next call. */
void *GetClipboardData(unsigned format) {
    void *result = NULL;
    pthread_mutex_lock(&lock);
    if (format == 13 && init() && XGetSelectionOwner(dpy, clipboard_atom) != None) {
        XConvertSelection(dpy, clipboard_atom, utf8_atom, property_atom, requestor, CurrentTime);
        XFlush(dpy);
        XEvent ev;
        int answered = 0;
        for (int waited = 0; waited < 1000 && !answered; waited += 10)
            if (!(answered = XCheckTypedWindowEvent(dpy, requestor, SelectionNotify, &ev))) usleep(10000);
        Atom type;
        int bits;
        unsigned long count, after;
        unsigned char *data = NULL;
        if (answered && ev.xselection.property != None
            && XGetWindowProperty(dpy, requestor, property_atom, 0, 1 << 24, True, AnyPropertyType, &type, &bits, &count, &after, &data) == Success && data) {
            free(clipboard_text);
            size_t in_left = count, out_left = count * 2 + 4;
            char *in = (char *)data, *out = clipboard_text = calloc(1, out_left);
            iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
            iconv(utf16, &in, &in_left, &out, &out_left);
            iconv_close(utf16);
            XFree(data);
            result = clipboard_text;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The clipboard's data is plain memory here, so locking it only hands out its address. */
void *GlobalLock(void *memory) { return memory; }

int GlobalUnlock(void *memory) { return 1; }
