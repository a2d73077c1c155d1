/* Stand-in for Windows (user32.dll, winmm.dll), which these machines lack.
 * Built as libuser32.so and libwinmm.so for Mono, which looks for them by
 * those names. Each function only reports success; the windows themselves
 * are drawn by Mono's Windows Forms. */

int DestroyIcon(void *icon) { return 1; }

int SetLayeredWindowAttributes(void *hwnd, unsigned int key, unsigned char alpha, unsigned int flags) { return 1; }

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags) { return 1; }

unsigned int timeBeginPeriod(unsigned int period) { return 0; }

unsigned int timeEndPeriod(unsigned int period) { return 0; }
