/* Stand-in for the Windows desktop APIs (user32.dll, gdi32.dll, dwmapi.dll) that StartupForm,
   WebViewForm and UI/ShadowForm P/Invoke. There is no layered-window compositor under Mono/X11,
   so the calls succeed plainly; DCs and DIB sections are real memory. Mapped by App.config. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { int biSize, biWidth, biHeight; short biPlanes, biBitCount; } BMIHEADER;
typedef struct dc { void *sel; } DC;
typedef struct dib { struct dib *next; } DIB;

static char stock_bitmap;
static DC screen = { &stock_bitmap };
static DIB *dibs;

int ShowWindow(void *hwnd, int cmd) { return 1; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, int flags) { return 1; }
void *GetDC(void *hwnd) { return &screen; }
int ReleaseDC(void *hwnd, void *hdc) { return 1; }
int UpdateLayeredWindow(void *hwnd, void *dst, void *ptDst, void *size, void *src, void *ptSrc,
                        int key, void *blend, int flags) { return 1; }

void *CreateCompatibleDC(void *hdc)
{
    DC *d = malloc(sizeof *d);
    if (d) d->sel = &stock_bitmap;
    return d;
}

int DeleteDC(void *hdc)
{
    if (!hdc || hdc == &screen) return 0;
    free(hdc);
    return 1;
}

void *SelectObject(void *hdc, void *obj)
{
    if (!hdc || !obj) return NULL;
    void *old = ((DC *)hdc)->sel;
    ((DC *)hdc)->sel = obj;
    return old;
}

/* The pixels follow the list link; rows are DWORD-aligned as in Windows. */
void *CreateDIBSection(void *hdc, const BMIHEADER *bmi, unsigned usage, void **bits, void *section,
                       unsigned offset)
{
    *bits = NULL;
    if (!bmi || bmi->biWidth <= 0 || bmi->biHeight == 0 || bmi->biBitCount <= 0) return NULL;
    size_t stride = ((size_t)bmi->biWidth * bmi->biBitCount + 31) / 32 * 4;
    DIB *d = calloc(1, sizeof *d + stride * (size_t)abs(bmi->biHeight));
    if (!d) return NULL;
    d->next = dibs;
    dibs = d;
    *bits = d + 1;
    return d;
}

int DeleteObject(void *obj)
{
    for (DIB **p = &dibs; *p; p = &(*p)->next)
        if (*p == obj) { *p = (*p)->next; free(obj); return 1; }
    return 0;
}

/* No region: the form keeps its own rectangle. */
void *CreateRoundRectRgn(int l, int t, int r, int b, int w, int h) { return NULL; }

int DwmExtendFrameIntoClientArea(void *hwnd, void *margins) { return 0; }
int DwmSetWindowAttribute(void *hwnd, int attr, void *value, int size) { return 0; }
int DwmIsCompositionEnabled(int *enabled) { *enabled = 1; return 0; }
