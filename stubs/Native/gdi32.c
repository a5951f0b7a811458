/* Stand-in for gdi32.dll's DeleteObject, which src/Enhance.cs calls to free the handle that
 * Bitmap.GetHbitmap made. Under Mono that handle is a libgdiplus image, freed by GdipDisposeImage. */
#include <dlfcn.h>

int DeleteObject(void *hObject)
{
    int (*dispose)(void *) = (int (*)(void *))dlsym(dlopen("libgdiplus.so.0", RTLD_LAZY), "GdipDisposeImage");
    return dispose != 0 && dispose(hObject) == 0;
}
