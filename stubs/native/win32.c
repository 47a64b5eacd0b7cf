/* Stand-ins for the Windows system libraries Kernel32 and User32 (src/Wild/Windows/Api.cs's declarations): LoadLibraryA/W
 * load a shared library with dlopen and fail with errno set as Windows would; MessageBoxA/W write the box's
 * caption and text to standard error, and append them to the file named by WS_MESSAGEBOX_LOG when set, then
 * answer IDOK as if the user pressed OK. One source, built twice (libKernel32.so, libUser32.so). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <dlfcn.h>

#define EXPORT __attribute__((visibility("default")))
#define ERROR_MOD_NOT_FOUND 126

static char *narrow(const uint16_t *w) {
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = w[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return s;
}

#ifdef KERNEL32
EXPORT uintptr_t LoadLibraryA(const char *name) {
    void *h = name ? dlopen(name, RTLD_NOW) : NULL;
    if (!h) errno = ERROR_MOD_NOT_FOUND;
    return (uintptr_t)h;
}
EXPORT uintptr_t LoadLibraryW(const uint16_t *name) {
    char *s = narrow(name);
    uintptr_t h = LoadLibraryA(s);
    int e = errno;
    free(s);
    errno = e;
    return h;
}
#endif

#ifdef USER32
EXPORT int MessageBoxA(uintptr_t hwnd, const char *text, const char *caption, uint32_t type) {
    (void)hwnd;
    fprintf(stderr, "[MessageBox 0x%x] %s: %s\n", type, caption ? caption : "", text ? text : "");
    const char *log = getenv("WS_MESSAGEBOX_LOG");
    FILE *f = log && *log ? fopen(log, "a") : NULL;
    if (f) { fprintf(f, "%s: %s\n", caption ? caption : "", text ? text : ""); fclose(f); }
    return 1; /* IDOK */
}
EXPORT int MessageBoxW(uintptr_t hwnd, const uint16_t *text, const uint16_t *caption, uint32_t type) {
    char *t = narrow(text), *c = narrow(caption);
    int r = MessageBoxA(hwnd, t, c, type);
    free(t); free(c);
    return r;
}
#endif
