/* Stand-in for the Windows host's user32.dll (and the one gdi32 entry the launcher calls), built
   as libuser32.so beside the exe. Mono's windows are not Win32 windows, so these calls have no
   window to act on: they only let the launcher's code run. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t window, int message, intptr_t wparam, intptr_t lparam) { return 0; }

/* No scroll information: the pixel scroll bar then shows no thumb. */
int GetScrollInfo(intptr_t window, int bar, void *info) { return 0; }

/* The font stays in the launcher's own font collection; there is no GDI to add it to. */
intptr_t AddFontMemResourceEx(void *font, uint32_t length, void *reserved, uint32_t *fonts)
{
    *fonts = 1;
    return 1;
}
