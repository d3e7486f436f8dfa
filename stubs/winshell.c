/*
 * Stand-in for Windows' shell32 and user32 on Linux, not the real Windows shell: the two calls
 * that src/AIFileGridView3-1-0.cs makes through DllImport, SHGetFileInfo ("Shell32") and
 * DestroyIcon ("User32"). Built by Stubs.targets into libShell32.so and libUser32.so beside the
 * program. The type name is the one Windows gives a type with no registered name, and the icon is a
 * plain square outline; under Mono an icon handle is a libgdiplus image.
 */
#include <string.h>
#include <ctype.h>
#include <stdint.h>

#define SHGFI_SMALLICON 0x1
#define SHGFI_ICON 0x100
#define SHGFI_TYPENAME 0x400
#define GDIPLUS_NOT_INITIALIZED 18
#define PIXEL_FORMAT_32BPP_ARGB 0x26200A

/* WinAPI.SHFILEINFO as Mono marshals it on Linux (CharSet.Auto gives 8-bit strings). */
typedef struct {
    void *hIcon;
    int iIcon;
    int dwAttributes;
    char szDisplayName[260];
    char szTypeName[80];
} SHFILEINFO;

typedef struct {
    uint32_t GdiplusVersion;
    void *DebugEventCallback;
    int SuppressBackgroundThread;
    int SuppressExternalCodecs;
} GdiplusStartupInput;

typedef struct {
    void *NotificationHook;
    void *NotificationUnhook;
} GdiplusStartupOutput;

extern int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, GdiplusStartupOutput *output);
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
extern int GdipBitmapSetPixel(void *bitmap, int x, int y, uint32_t argb);
extern int GdipDisposeImage(void *image);

/* "notes.txt" gives "TXT File"; a name without an extension gives "File". */
static void type_name(const char *path, char *out, size_t outSize)
{
    const char *name = path;
    const char *p;
    const char *ext;
    size_t n;

    for (p = path; *p; p++)
        if (*p == '/' || *p == '\\') name = p + 1;

    ext = strrchr(name, '.');
    if (ext == NULL || ext[1] == '\0') {
        strcpy(out, "File");
        return;
    }

    for (n = 0, ext++; *ext && n + sizeof(" File") < outSize; ext++, n++)
        out[n] = (char)toupper((unsigned char)*ext);
    strcpy(out + n, " File");
}

/* A size x size ARGB image, transparent inside a one-pixel black square outline. */
static void *outline_icon(int size)
{
    void *aBitmap = NULL;
    int x, y;

    if (GdipCreateBitmapFromScan0(size, size, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &aBitmap) == GDIPLUS_NOT_INITIALIZED) {
        GdiplusStartupInput aInput = { 1, NULL, 0, 0 };
        GdiplusStartupOutput aOutput;
        uintptr_t aToken;
        GdiplusStartup(&aToken, &aInput, &aOutput);
        GdipCreateBitmapFromScan0(size, size, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &aBitmap);
    }
    if (aBitmap == NULL) return NULL;

    for (x = 0; x < size; x++)
        for (y = 0; y < size; y++)
            if (x == 0 || y == 0 || x == size - 1 || y == size - 1)
                GdipBitmapSetPixel(aBitmap, x, y, 0xFF000000u);
    return aBitmap;
}

intptr_t SHGetFileInfo(const char *pszPath, int dwFileAttributes, SHFILEINFO *psfi, int cbFileInfo, unsigned int flags)
{
    (void)dwFileAttributes;
    (void)cbFileInfo;
    memset(psfi, 0, sizeof(SHFILEINFO));

    if (flags & SHGFI_TYPENAME) type_name(pszPath, psfi->szTypeName, sizeof(psfi->szTypeName));
    if (flags & SHGFI_ICON) psfi->hIcon = outline_icon((flags & SHGFI_SMALLICON) ? 16 : 32);
    return 1;
}

int DestroyIcon(void *hIcon)
{
    return GdipDisposeImage(hIcon) == 0;
}
