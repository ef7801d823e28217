/* Stand-in for Windows' user32.dll: the three calls VistaShot makes, done on the X server that
 * Mono's Windows Forms draws on. Mono loads it as libuser32.so from the exe's folder.
 * A window handle is the X id of a top-level window (a child of the root window). */
#include <X11/Xlib.h>
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

/* A window that is gone makes the call fail instead of ending the program. */
static int ignore(Display *dpy, XErrorEvent *error) {
	return 0;
}

static Display *display(void) {
	static Display *dpy;
	if (!dpy) {
		XSetErrorHandler(ignore);
		dpy = XOpenDisplay(NULL);
	}
	return dpy;
}

/* The top-level window that holds the input focus, or 0 when none does. */
Window GetForegroundWindow(void) {
	Display *dpy = display();
	Window focus, root, parent, *children;
	unsigned int count;
	int revert;

	if (!dpy)
		return 0;
	XGetInputFocus(dpy, &focus, &revert);
	if (focus == None || focus == PointerRoot)
		return 0;
	for (;;) {
		if (!XQueryTree(dpy, focus, &root, &parent, &children, &count))
			return 0;
		if (children)
			XFree(children);
		if (parent == root || parent == None)
			return focus == root ? 0 : focus;
		focus = parent;
	}
}

int SetForegroundWindow(Window hwnd) {
	Display *dpy = display();

	if (!dpy || !hwnd)
		return 0;
	XRaiseWindow(dpy, hwnd);
	XSetInputFocus(dpy, hwnd, RevertToParent, CurrentTime);
	XSync(dpy, False);
	return 1;
}

/* The window's rectangle on the screen, its border included. */
int GetWindowRect(Window hwnd, RECT *rect) {
	Display *dpy = display();
	XWindowAttributes attr;
	Window child;
	int x, y;

	if (!dpy || !hwnd || !XGetWindowAttributes(dpy, hwnd, &attr)
			|| !XTranslateCoordinates(dpy, hwnd, attr.root, 0, 0, &x, &y, &child))
		return 0;
	rect->left = x - attr.border_width;
	rect->top = y - attr.border_width;
	rect->right = x + attr.width + attr.border_width;
	rect->bottom = y + attr.height + attr.border_width;
	return 1;
}
