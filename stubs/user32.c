/* Stand-in for user32.dll (Windows only), built as libuser32.so so that Mono loads it for the
 * program's user32.dll calls. It does the work on this machine's X display (Xvfb): pointer and key
 * input through XTest, and a stand-in display mode that fits within the X screen (the host then
 * captures that size). Desktop calls answer as a single-desktop machine would; PrintWindow and
 * GetDCEx report failure so the capture keeps what CopyFromScreen gave. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { int32_t dx, dy; uint32_t data, flags, time; void *extra; } MOUSEINPUT;
typedef struct { uint32_t type; MOUSEINPUT mi; } INPUT;
typedef struct {
  uint16_t name[32]; uint16_t spec, drv, size, extra; uint32_t fields;
  int32_t posx, posy; uint32_t orient, fixed; int16_t color, duplex, yres, tt, collate;
  uint16_t form[32]; uint16_t logpix; uint32_t bpp, w, h, dflags, freq, rest[8];
} DEVMODEW;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int scr_w, scr_h, cur_w, cur_h;
static const int common[][2] = { {1920,1080}, {1600,900}, {1366,768}, {1280,800}, {1280,720}, {1024,768}, {800,600}, {640,480} };
#define NCOMMON (int)(sizeof common / sizeof common[0])

/* Opens the X display once; the screen size is the original mode. Call with mu held. */
static Display *X(void) {
  if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL) {
    scr_w = cur_w = DisplayWidth(dpy, DefaultScreen(dpy));
    scr_h = cur_h = DisplayHeight(dpy, DefaultScreen(dpy));
  }
  return dpy;
}

/* Mode i: the X screen's size first, then the common sizes smaller than it. */
static int mode(int i, int *w, int *h) {
  if (i == 0) { *w = scr_w; *h = scr_h; return scr_w > 0; }
  for (int k = 0; k < NCOMMON; k++) {
    if (common[k][0] > scr_w || common[k][1] > scr_h || (common[k][0] == scr_w && common[k][1] == scr_h)) continue;
    if (--i == 0) { *w = common[k][0]; *h = common[k][1]; return 1; }
  }
  return 0;
}

int SetProcessDPIAware(void) { return 1; }
void *GetDesktopWindow(void) { return (void *)0x10010; }
int PrintWindow(void *hwnd, void *hdc, uint32_t flags) { return 0; }
void *GetDCEx(void *hwnd, void *rgn, uint32_t flags) { return NULL; }
int ReleaseDC(void *hwnd, void *hdc) { return 0; }

int GetSystemMetrics(int i) {
  pthread_mutex_lock(&mu);
  int r = !X() ? 0 : i == 0 ? cur_w : i == 1 ? cur_h : 0;
  pthread_mutex_unlock(&mu);
  return r;
}

int EnumDisplaySettingsW(const uint16_t *dev, int i, DEVMODEW *dm) {
  int w, h, ok;
  pthread_mutex_lock(&mu);
  if (!X()) ok = 0;
  else if (i == -1) { w = cur_w; h = cur_h; ok = 1; }   /* ENUM_CURRENT_SETTINGS */
  else if (i == -2) ok = mode(0, &w, &h);              /* ENUM_REGISTRY_SETTINGS */
  else ok = i >= 0 && mode(i, &w, &h);
  pthread_mutex_unlock(&mu);
  if (!ok) return 0;
  dm->fields = 0x40000 | 0x80000 | 0x100000 | 0x400000;
  dm->bpp = 32; dm->w = w; dm->h = h; dm->freq = 60;
  return 1;
}

/* No mode (NULL) goes back to the original; a size that is not listed is DISP_CHANGE_BADMODE. */
int ChangeDisplaySettingsExW(const uint16_t *dev, DEVMODEW *dm, void *hwnd, uint32_t flags, void *param) {
  int r = -2, w, h;
  pthread_mutex_lock(&mu);
  if (X()) {
    if (!dm) { cur_w = scr_w; cur_h = scr_h; r = 0; }
    else for (int i = 0; mode(i, &w, &h); i++)
      if (w == (int)dm->w && h == (int)dm->h) { cur_w = w; cur_h = h; r = 0; break; }
  }
  pthread_mutex_unlock(&mu);
  return r;
}

void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { return (void *)0x20020; }
int SetThreadDesktop(void *desk) { return 1; }
int CloseDesktop(void *desk) { return 1; }
int GetUserObjectInformationW(void *obj, int index, uint16_t *buf, uint32_t len, uint32_t *needed) {
  static const char name[] = "Default";
  *needed = sizeof name * 2;
  if (index != 2 || len < sizeof name * 2) return 0;
  for (unsigned i = 0; i < sizeof name; i++) buf[i] = (uint16_t)name[i];
  return 1;
}

/* Button bits of the MOUSEEVENTF_ flags: left, right, middle; down then up. */
static void buttons(uint32_t flags, int32_t data) {
  static const struct { uint32_t bit; unsigned button; int press; } map[] = {
    {0x2, 1, 1}, {0x4, 1, 0}, {0x8, 3, 1}, {0x10, 3, 0}, {0x20, 2, 1}, {0x40, 2, 0} };
  for (unsigned i = 0; i < sizeof map / sizeof map[0]; i++)
    if (flags & map[i].bit) XTestFakeButtonEvent(dpy, map[i].button, map[i].press, CurrentTime);
  if (flags & 0x800) {   /* wheel: one click of button 4 (up) or 5 (down) per 120 */
    int n = (data < 0 ? -data : data) / 120;
    for (int k = 0; k < (n ? n : 1); k++) {
      XTestFakeButtonEvent(dpy, data > 0 ? 4 : 5, 1, CurrentTime);
      XTestFakeButtonEvent(dpy, data > 0 ? 4 : 5, 0, CurrentTime);
    }
  }
}

int SetCursorPos(int x, int y) {
  pthread_mutex_lock(&mu);
  int ok = X() != NULL;
  if (ok) { XTestFakeMotionEvent(dpy, -1, x, y, CurrentTime); XFlush(dpy); }
  pthread_mutex_unlock(&mu);
  return ok;
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, void *extra) {
  pthread_mutex_lock(&mu);
  if (X()) { buttons(flags, data); XFlush(dpy); }
  pthread_mutex_unlock(&mu);
}

/* Mouse inputs only; absolute positions are 0..65535 across the current mode. */
uint32_t SendInput(uint32_t n, INPUT *in, int size) {
  uint32_t sent = 0;
  pthread_mutex_lock(&mu);
  if (X() && size == (int)sizeof(INPUT))
    for (; sent < n && in[sent].type == 0; sent++) {
      MOUSEINPUT *m = &in[sent].mi;
      if ((m->flags & 0x8001) == 0x8001)
        XTestFakeMotionEvent(dpy, -1, (int)((int64_t)m->dx * (cur_w - 1) / 65535), (int)((int64_t)m->dy * (cur_h - 1) / 65535), CurrentTime);
      buttons(m->flags, (int32_t)m->data);
    }
  if (dpy) XFlush(dpy);
  pthread_mutex_unlock(&mu);
  return sent;
}

/* The X key for a virtual-key code, or NoSymbol. */
static KeySym keysym(unsigned vk) {
  static const struct { unsigned char vk; KeySym ks; } map[] = {
    {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x10, XK_Shift_L}, {0x11, XK_Control_L},
    {0x12, XK_Alt_L}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space},
    {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up},
    {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete},
    {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu}, {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add},
    {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock},
    {0x91, XK_Scroll_Lock}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L},
    {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xBA, XK_semicolon}, {0xBB, XK_equal},
    {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave},
    {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe} };
  if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
  if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
  if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
  if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
  for (unsigned i = 0; i < sizeof map / sizeof map[0]; i++) if (map[i].vk == vk) return map[i].ks;
  return NoSymbol;
}

/* Map type 0 (virtual key to scan code): the X keycode less 8, the hardware scan code X adds 8 to. */
uint32_t MapVirtualKeyA(uint32_t code, uint32_t type) {
  KeySym ks = keysym(code);
  pthread_mutex_lock(&mu);
  KeyCode kc = type == 0 && ks != NoSymbol && X() ? XKeysymToKeycode(dpy, ks) : 0;
  pthread_mutex_unlock(&mu);
  return kc > 8 ? kc - 8u : 0;
}

/* Flag 2 is key-up; the virtual key decides the X key, the scan code is not needed. Key events go
 * out at least 20 ms apart: X clients read a press and release in the same instant as repeats. */
void keybd_event(unsigned char vk, unsigned char scan, uint32_t flags, void *extra) {
  static struct timespec last;
  struct timespec now;
  KeySym ks = keysym(vk);
  pthread_mutex_lock(&mu);
  KeyCode kc = ks != NoSymbol && X() ? XKeysymToKeycode(dpy, ks) : 0;
  if (kc) {
    clock_gettime(CLOCK_MONOTONIC, &now);
    long gap = (now.tv_sec - last.tv_sec) * 1000000L + (now.tv_nsec - last.tv_nsec) / 1000;
    if (gap >= 0 && gap < 20000) usleep(20000 - gap);
    XTestFakeKeyEvent(dpy, kc, !(flags & 2), CurrentTime);
    XFlush(dpy);
    clock_gettime(CLOCK_MONOTONIC, &last);
  }
  pthread_mutex_unlock(&mu);
}
