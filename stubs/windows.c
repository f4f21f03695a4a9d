/* Stand-in for Windows (kernel32, User32 and Gdi32) under Mono: the calls that TWAINBridge makes,
   and GlobalAlloc and PostMessage, which the TWAIN stand-in calls as a real source would. There is
   one thread message queue and no windows. A bitmap is a libgdiplus bitmap, which is what Mono's
   Image.FromHbitmap takes as its HBITMAP. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct
{
    void *hwnd;
    unsigned message;
    unsigned wParam;
    int lParam;
    unsigned time;
    int x, y;
} MSG;

typedef struct
{
    int biSize, biWidth, biHeight;
    short biPlanes, biBitCount;
    int biCompression;
} BITMAPINFOHEADER;

typedef struct
{
    unsigned GdiplusVersion;
    void *DebugEventCallback;
    int SuppressBackgroundThread, SuppressExternalCodecs;
} GdiplusStartupInput;

int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipBitmapSetPixel(void *bitmap, int x, int y, unsigned argb);
int GdipDisposeImage(void *image);

#define PixelFormat32bppARGB 0x26200A
#define CBM_INIT 4
#define BI_BITFIELDS 3
#define WM_QUIT 0x12

static MSG queue[64];
static int first, count;

/* Loads the module from the program's folder, the folder that this library was loaded from, with
   the file name in lower case, as Windows' file names ignore case. */
void *LoadLibrary(const char *name)
{
    Dl_info self;
    char path[4096];
    dladdr((void *)LoadLibrary, &self);
    snprintf(path, sizeof path, "%s", self.dli_fname);
    char *file = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    snprintf(file, path + sizeof path - file, "%s", name);
    for (; *file; file++)
        *file = tolower((unsigned char)*file);
    return access(path, F_OK) == 0 ? dlopen(path, RTLD_NOW) : NULL;
}

/* The memory lies below 2 GB, as in a 32-bit process, since TWAINBridge passes its address as an
   Int32. Its handle is its address, with the size of the mapping just before it. */
void *GlobalAlloc(unsigned flags, size_t bytes)
{
    size_t size = (bytes + 16 + 0xFFFF) & ~(size_t)0xFFFF;
    for (uintptr_t at = 0x10000000; at + size < 0x80000000; at += 0x100000)
    {
        size_t *block = mmap((void *)at, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block != MAP_FAILED)
        {
            block[0] = size;
            return block + 2;
        }
    }
    return NULL;
}

void *GlobalLock(void *hMem)
{
    return hMem;
}

int GlobalUnlock(void *hMem)
{
    return 0;
}

void *GlobalFree(void *hMem)
{
    size_t *block = (size_t *)hMem - 2;
    munmap(block, block[0]);
    return NULL;
}

void *GetForegroundWindow(void)
{
    return (void *)0x10010;
}

void *GetDC(void *hWnd)
{
    return (void *)0x20020;
}

int ReleaseDC(void *hWnd, void *hDC)
{
    return 1;
}

int PostMessage(void *hWnd, unsigned message, unsigned wParam, int lParam)
{
    if (count == 64)
        return 0;
    MSG *msg = &queue[(first + count++) % 64];
    memset(msg, 0, sizeof *msg);
    msg->hwnd = hWnd;
    msg->message = message;
    msg->wParam = wParam;
    msg->lParam = lParam;
    return 1;
}

int GetMessage(MSG *lpMsg, void *hWnd, int wMsgFilterMin, int wMsgFilterMax)
{
    if (count == 0)
    {
        fprintf(stderr, "GetMessage: the message queue is empty and nothing will post to it; Windows would wait here forever.\n");
        exit(1);
    }
    *lpMsg = queue[first];
    first = (first + 1) % 64;
    count--;
    return lpMsg->message != WM_QUIT;
}

int TranslateMessage(MSG *lpMsg)
{
    return 0;
}

/* There are no window procedures to dispatch to. */
int DispatchMessage(MSG *lpMsg)
{
    return 0;
}

/* Scales the channel that mask picks out of value to 0..255. */
static unsigned channel(uint32_t value, uint32_t mask)
{
    if (mask == 0)
        return 0;
    while (!(mask & 1))
    {
        mask >>= 1;
        value >>= 1;
    }
    return (value & mask) * 255 / mask;
}

/* Builds the bitmap from a bottom-up DIB: the header at lpbmih, the colour table or the three
   colour masks right after the header at lpbmi, and the rows at lpbInit, each padded to 4 bytes. */
void *CreateDIBitmap(void *hdc, int lpbmih, int fdwInit, int lpbInit, int lpbmi, int fuUsage)
{
    static uintptr_t token;
    const BITMAPINFOHEADER *header = (const void *)(uintptr_t)lpbmih;
    const uint8_t *table = (const uint8_t *)(uintptr_t)lpbmi + header->biSize;
    int bits = header->biBitCount, width = header->biWidth, height = header->biHeight;
    uint32_t masks[3] = { 0xFF0000, 0xFF00, 0xFF };
    void *bitmap = NULL;
    if (!token)
    {
        GdiplusStartupInput input = { 1, NULL, 0, 0 };
        GdiplusStartup(&token, &input, NULL);
    }
    if (GdipCreateBitmapFromScan0(width, height, 0, PixelFormat32bppARGB, NULL, &bitmap) != 0)
        return NULL;
    if (bits == 16)
    {
        masks[0] = 0x7C00;
        masks[1] = 0x3E0;
        masks[2] = 0x1F;
    }
    if (header->biCompression == BI_BITFIELDS)
        memcpy(masks, table, sizeof masks);
    for (int y = 0; (fdwInit & CBM_INIT) && y < height; y++)
    {
        const uint8_t *row = (const uint8_t *)(uintptr_t)lpbInit + (size_t)y * ((width * bits + 31) / 32 * 4);
        for (int x = 0; x < width; x++)
        {
            const uint8_t *p = row + x * bits / 8;
            unsigned rgb;
            if (bits <= 8)
            {
                const uint8_t *entry = table + 4 * ((p[0] >> (8 - bits - x * bits % 8)) & ((1 << bits) - 1));
                rgb = entry[2] << 16 | entry[1] << 8 | entry[0];
            }
            else if (bits == 24)
                rgb = p[2] << 16 | p[1] << 8 | p[0];
            else
            {
                uint32_t value = bits == 16 ? (uint32_t)(p[0] | p[1] << 8) : (uint32_t)(p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24);
                rgb = channel(value, masks[0]) << 16 | channel(value, masks[1]) << 8 | channel(value, masks[2]);
            }
            GdipBitmapSetPixel(bitmap, x, height - 1 - y, 0xFF000000 | rgb);
        }
    }
    return bitmap;
}

void *DeleteObject(void *hObject)
{
    return (void *)(intptr_t)(GdipDisposeImage(hObject) == 0);
}
