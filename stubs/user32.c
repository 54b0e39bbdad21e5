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

/* libgdiplus (GDI+ here) can neither measure nor draw with a family from a private font
   collection (FontFamilyNotFound, or empty boxes for every letter), and the launcher's Silkscreen
   faces live in one. The collection's families are therefore handed out as the families of the
   same names that fontconfig has installed (stubs/env.sh adds src/font to it); the rest is
   libgdiplus's own. */
#include <dlfcn.h>

typedef void *Gp;

static void *gdiplus(const char *name)
{
    static void *library;
    if (!library) library = dlopen("libgdiplus.so.0", RTLD_LAZY);
    return library ? dlsym(library, name) : 0;
}

int GdipGetFontCollectionFamilyList(Gp collection, int sought, Gp *families, int *found)
{
    int status = ((int (*)(Gp, int, Gp *, int *))gdiplus("GdipGetFontCollectionFamilyList"))(collection, sought, families, found);
    for (int i = 0; status == 0 && i < *found; i++)
    {
        uint16_t name[32];
        Gp installed = 0;
        if (((int (*)(Gp, uint16_t *, int))gdiplus("GdipGetFamilyName"))(families[i], name, 0) == 0 &&
            ((int (*)(const uint16_t *, Gp, Gp *))gdiplus("GdipCreateFontFamilyFromName"))(name, 0, &installed) == 0)
            families[i] = installed;
    }
    return status;
}

/* libgdiplus draws a part of an image past the destination when the image attributes ask for a
   tiled wrap mode (Pixel.Nine asks for one so that Windows samples no seams), which floods the
   window around every 9-slice cell. The part is drawn clamped instead. */
int GdipDrawImageRectRectI(Gp graphics, Gp image, int x, int y, int width, int height, int sx, int sy,
    int swidth, int sheight, int unit, Gp attributes, Gp callback, Gp data)
{
    return ((int (*)(Gp, Gp, int, int, int, int, int, int, int, int, int, Gp, Gp, Gp))gdiplus("GdipDrawImageRectRectI"))(
        graphics, image, x, y, width, height, sx, sy, swidth, sheight, unit, 0, callback, data);
}
