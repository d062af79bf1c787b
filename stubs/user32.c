/* Stand-in for the few user32.dll calls the host makes (Windows only), built off Windows as
 * libuser32.so beside the program so that Mono's DllImport("user32.dll") finds it. There is no
 * Windows shell here: no window is ever minimized by user32, none is known to be in front (so a
 * support reply always shows the notice), and a taskbar flash is only a request that does nothing. */
#include <stdint.h>

int IsIconic(void *window) { return 0; }

void *GetForegroundWindow(void) { return 0; }

void *GetAncestor(void *window, uint32_t flags) { return window; }

int FlashWindowEx(void *info) { return 0; }
