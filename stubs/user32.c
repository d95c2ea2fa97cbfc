/*
 * Stand-in for Windows' user32.dll, for running FrameRoll under Mono on X11.
 *
 * Mono loads this library (libuser32.so, found through LD_LIBRARY_PATH or beside the .exe) for
 * every [DllImport("user32.dll")] in src/. It holds exactly the functions that the project's own
 * code imports, with Windows' signatures and struct layouts, each doing the real thing over Xlib
 * and XTest. Where X11 has no counterpart it says no, as Windows does when it can't: global
 * hotkeys, capture exclusion and PrintWindow always fail.
 *
 * Window handles: the HWND of a top-level window is the first child of the X top-level window
 * (the X window itself when it has none). For a Mono form that is exactly its Handle. Functions
 * that need the X top-level (title, geometry, raise) go up to it.
 *
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/XKBlib.h>
#include <X11/extensions/XTest.h>

typedef int BOOL;
typedef uintptr_t HWND;
typedef uint16_t WCHAR;
typedef BOOL (*WNDENUMPROC)(HWND window, intptr_t parameter);

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct {
    int32_t dx, dy;
    uint32_t mouseData, dwFlags, time;
    uintptr_t dwExtraInfo;
} MOUSEINPUT;
typedef struct {
    uint16_t wVk, wScan;
    uint32_t dwFlags, time;
    uintptr_t dwExtraInfo;
} KEYBDINPUT;
/* 40 bytes on 64-bit, as on Windows: the type, then the union at offset 8. */
typedef struct {
    uint32_t type;
    union { MOUSEINPUT mi; KEYBDINPUT ki; } u;
} INPUT;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static int (*previousHandler)(Display *, XErrorEvent *);
static int failed;

/* A window that closed under us raises BadWindow; it is counted, not fatal. */
static int Ignore(Display *unused, XErrorEvent *error) {
    (void)unused;
    (void)error;
    failed = 1;
    return 0;
}

static Display *Begin(void) {
    pthread_mutex_lock(&gate);
    if (display == NULL) {
        XInitThreads();
        display = XOpenDisplay(NULL);
    }
    if (display == NULL) {
        pthread_mutex_unlock(&gate);
        return NULL;
    }
    failed = 0;
    previousHandler = XSetErrorHandler(Ignore);
    return display;
}

/* Returns whether every request since Begin succeeded. */
static int End(void) {
    XSync(display, False);
    XSetErrorHandler(previousHandler);
    int ok = !failed;
    pthread_mutex_unlock(&gate);
    return ok;
}

static Window Root(void) { return DefaultRootWindow(display); }

static Window TopLevel(Window window) {
    Window root, parent, *children;
    unsigned int count;
    while (window != 0 && window != Root()) {
        if (!XQueryTree(display, window, &root, &parent, &children, &count)) return 0;
        if (children) XFree(children);
        if (parent == root) return window;
        window = parent;
    }
    return 0;
}

static HWND HandleOf(Window top) {
    Window root, parent, *children;
    unsigned int count;
    if (top == 0 || !XQueryTree(display, top, &root, &parent, &children, &count)) return 0;
    HWND handle = count > 0 ? children[0] : top;
    if (children) XFree(children);
    return handle;
}

static int Viewable(Window window) {
    XWindowAttributes attributes;
    return XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable;
}

static int Area(Window top, RECT *rect) {
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!XGetWindowAttributes(display, top, &attributes) ||
        !XTranslateCoordinates(display, top, Root(), 0, 0, &x, &y, &child)) return 0;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return 1;
}

/* Where the pointer is on the root, the root's child under it and the button mask. */
static int Pointer(POINT *at, Window *child, unsigned int *mask) {
    Window root;
    int windowX, windowY;
    *child = 0;
    *mask = 0;
    return XQueryPointer(display, Root(), &root, child, &at->x, &at->y, &windowX, &windowY, mask);
}

/* The root's viewable children, top of the stacking order first. */
static unsigned int TopLevels(Window *result, unsigned int capacity) {
    Window root, parent, *children;
    unsigned int count, found = 0;
    if (!XQueryTree(display, Root(), &root, &parent, &children, &count)) return 0;
    for (unsigned int i = count; i > 0 && found < capacity; i--)
        if (Viewable(children[i - 1])) result[found++] = children[i - 1];
    if (children) XFree(children);
    return found;
}

BOOL RegisterHotKey(HWND window, int id, unsigned int modifiers, unsigned int key) {
    (void)window; (void)id; (void)modifiers; (void)key;
    return 0;
}

BOOL UnregisterHotKey(HWND window, int id) {
    (void)window; (void)id;
    return 0;
}

BOOL SetWindowDisplayAffinity(HWND window, uint32_t affinity) {
    (void)window; (void)affinity;
    return 0;
}

BOOL PrintWindow(HWND window, void *context, unsigned int flags) {
    (void)window; (void)context; (void)flags;
    return 0;
}

BOOL EnumWindows(WNDENUMPROC callback, intptr_t parameter) {
    Window tops[1024];
    HWND handles[1024];
    if (!Begin()) return 0;
    unsigned int count = TopLevels(tops, 1024);
    for (unsigned int i = 0; i < count; i++) handles[i] = HandleOf(tops[i]);
    End();
    /* The callback runs outside the lock, since it calls back into this library. */
    for (unsigned int i = 0; i < count; i++)
        if (handles[i] != 0 && !callback(handles[i], parameter)) break;
    return 1;
}

BOOL IsWindowVisible(HWND window) {
    if (!Begin()) return 0;
    Window top = TopLevel(window);
    int visible = top != 0 && Viewable(top);
    End();
    return visible;
}

BOOL IsIconic(HWND window) {
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    int iconic = 0;
    if (!Begin()) return 0;
    Window top = TopLevel(window);
    Atom state = XInternAtom(display, "WM_STATE", False);
    if (top != 0 && XGetWindowProperty(display, top, state, 0, 2, False, state, &type, &format,
            &count, &after, &data) == Success && data != NULL) {
        iconic = count > 0 && format == 32 && ((long *)data)[0] == IconicState;
    }
    if (data) XFree(data);
    End();
    return iconic;
}

/* Decodes UTF-8 into UTF-16, at most capacity - 1 units and a terminating zero. */
static int Utf16(const unsigned char *text, WCHAR *buffer, int capacity) {
    int length = 0;
    while (*text && length < capacity - 1) {
        uint32_t code = *text++;
        int extra = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
        code &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        while (extra-- > 0 && (*text & 0xC0) == 0x80) code = (code << 6) | (*text++ & 0x3F);
        if (code >= 0x10000) {
            if (length + 2 > capacity - 1) break;
            code -= 0x10000;
            buffer[length++] = (WCHAR)(0xD800 | (code >> 10));
            buffer[length++] = (WCHAR)(0xDC00 | (code & 0x3FF));
        } else {
            buffer[length++] = (WCHAR)code;
        }
    }
    buffer[length] = 0;
    return length;
}

int GetWindowTextW(HWND window, WCHAR *buffer, int capacity) {
    Atom type;
    int format, length = 0;
    unsigned long count, after;
    unsigned char *data = NULL;
    char *name = NULL;
    if (capacity <= 0 || !Begin()) return 0;
    buffer[0] = 0;
    Window top = TopLevel(window);
    if (top != 0) {
        Atom utf8 = XInternAtom(display, "UTF8_STRING", False);
        if (XGetWindowProperty(display, top, XInternAtom(display, "_NET_WM_NAME", False), 0, 1024,
                False, utf8, &type, &format, &count, &after, &data) == Success && data != NULL && count > 0) {
            length = Utf16(data, buffer, capacity);
        } else if (XFetchName(display, top, &name) && name != NULL) {
            /* WM_NAME is Latin-1, which maps one to one onto UTF-16. */
            for (const unsigned char *c = (const unsigned char *)name; *c && length < capacity - 1; c++)
                buffer[length++] = *c;
            buffer[length] = 0;
        }
    }
    if (data) XFree(data);
    if (name) XFree(name);
    End();
    return length;
}

BOOL GetWindowRect(HWND window, RECT *rect) {
    if (!Begin()) return 0;
    Window top = TopLevel(window);
    int ok = top != 0 && Area(top, rect);
    return End() && ok;
}

HWND WindowFromPoint(POINT point) {
    Window tops[1024];
    RECT rect;
    HWND handle = 0;
    if (!Begin()) return 0;
    unsigned int count = TopLevels(tops, 1024);
    for (unsigned int i = 0; i < count && handle == 0; i++)
        if (Area(tops[i], &rect) && point.x >= rect.left && point.x < rect.right &&
            point.y >= rect.top && point.y < rect.bottom) handle = HandleOf(tops[i]);
    End();
    return handle;
}

/* Every flag answers with the top-level window's handle; the project asks only for GA_ROOT. */
HWND GetAncestor(HWND window, unsigned int flags) {
    (void)flags;
    if (!Begin()) return 0;
    HWND handle = HandleOf(TopLevel(window));
    End();
    return handle;
}

BOOL SetForegroundWindow(HWND window) {
    if (!Begin()) return 0;
    Window top = TopLevel(window);
    if (top != 0) {
        XRaiseWindow(display, top);
        XSetInputFocus(display, window, RevertToParent, CurrentTime);
    }
    return End() && top != 0;
}

/* With PointerRoot focus the keyboard follows the pointer, so the window under it has the keys. */
HWND GetForegroundWindow(void) {
    Window focus, child = 0;
    int revert;
    POINT at;
    unsigned int mask;
    if (!Begin()) return 0;
    XGetInputFocus(display, &focus, &revert);
    if (focus == PointerRoot) Pointer(&at, &child, &mask);
    HWND handle = focus == None ? 0 : HandleOf(focus == PointerRoot ? child : TopLevel(focus));
    End();
    return handle;
}

/* SW_HIDE unmaps; every other command maps and raises. Returns whether it was visible before. */
BOOL ShowWindow(HWND window, int command) {
    if (!Begin()) return 0;
    Window top = TopLevel(window);
    int visible = top != 0 && Viewable(top);
    if (top != 0) {
        if (command == 0) XUnmapWindow(display, top);
        else XMapRaised(display, top);
    }
    End();
    return visible;
}

BOOL GetCursorPos(POINT *point) {
    Window child;
    unsigned int mask;
    if (!Begin()) return 0;
    int ok = Pointer(point, &child, &mask);
    return End() && ok;
}

BOOL SetCursorPos(int x, int y) {
    if (!Begin()) return 0;
    int ok = XTestFakeMotionEvent(display, DefaultScreen(display), x, y, CurrentTime);
    return End() && ok;
}

/* The pointer's button mask answers for VK_LBUTTON, VK_RBUTTON and VK_MBUTTON. */
short GetAsyncKeyState(int key) {
    Window child;
    POINT at;
    unsigned int mask;
    unsigned int wanted = key == 1 ? Button1Mask : key == 2 ? Button3Mask : key == 4 ? Button2Mask : 0;
    if (wanted == 0 || !Begin()) return 0;
    Pointer(&at, &child, &mask);
    End();
    return (mask & wanted) ? (short)0x8000 : 0;
}

static KeySym VirtualKey(uint16_t key) {
    switch (key) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    case 0x1B: return XK_Escape;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    }
    return NoSymbol;
}

/* Sends one key event; a character found only on the key's shifted level brings Shift along. */
static int SendKey(const KEYBDINPUT *input) {
    int unicode = (input->dwFlags & 4) != 0, release = (input->dwFlags & 2) != 0;
    KeySym symbol = unicode ? (input->wScan < 0x100 ? input->wScan : 0x01000000 | input->wScan)
        : VirtualKey(input->wVk);
    KeyCode code = symbol == NoSymbol ? 0 : XKeysymToKeycode(display, symbol);
    if (code == 0) return 0;
    KeyCode shift = 0;
    if (unicode && XkbKeycodeToKeysym(display, code, 0, 0) != symbol &&
        XkbKeycodeToKeysym(display, code, 0, 1) == symbol)
        shift = XKeysymToKeycode(display, XK_Shift_L);
    /* A press of a key that is still held, such as the key typed on the preview that is being
       forwarded, would be taken for a repeat, so the held key is let go first. */
    char keys[32];
    XQueryKeymap(display, keys);
    if (!release && (keys[code / 8] & (1 << (code % 8)))) XTestFakeKeyEvent(display, code, False, CurrentTime);
    if (shift && !release) XTestFakeKeyEvent(display, shift, True, CurrentTime);
    XTestFakeKeyEvent(display, code, !release, CurrentTime);
    if (shift && !release) XTestFakeKeyEvent(display, shift, False, CurrentTime);
    return 1;
}

static int SendMouse(const MOUSEINPUT *input) {
    static const uint32_t downs[] = { 0x02, 0x08, 0x20 }, ups[] = { 0x04, 0x10, 0x40 };
    static const unsigned int buttons[] = { 1, 3, 2 };
    int sent = 0;
    for (int i = 0; i < 3; i++) {
        if (input->dwFlags & downs[i]) sent = XTestFakeButtonEvent(display, buttons[i], True, CurrentTime);
        if (input->dwFlags & ups[i]) sent = XTestFakeButtonEvent(display, buttons[i], False, CurrentTime);
    }
    if (input->dwFlags & 0x0800) {
        /* One notch a 120 of delta: button 4 turns up, button 5 down. */
        int delta = (int32_t)input->mouseData;
        int notches = abs(delta) / 120 > 0 ? abs(delta) / 120 : 1;
        for (int i = 0; i < notches; i++) {
            XTestFakeButtonEvent(display, delta > 0 ? 4 : 5, True, CurrentTime);
            sent = XTestFakeButtonEvent(display, delta > 0 ? 4 : 5, False, CurrentTime);
        }
    }
    return sent;
}

unsigned int SendInput(unsigned int count, const INPUT *inputs, int size) {
    unsigned int sent = 0;
    if (size != (int)sizeof(INPUT) || !Begin()) return 0;
    for (; sent < count; sent++) {
        int ok = inputs[sent].type == 0 ? SendMouse(&inputs[sent].u.mi)
            : inputs[sent].type == 1 ? SendKey(&inputs[sent].u.ki) : 0;
        if (!ok) break;
    }
    End();
    return sent;
}
