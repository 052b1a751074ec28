/*
 * Substituto do Windows (stand-in), nao e o Windows: as funcoes de user32.dll e gdi32.dll que os
 * dois programas GALLEVIK chamam, para roda-los no Mono sobre o X11. Compilado como libuser32.so ao
 * lado do exe; o CursorLuz.exe.config aponta gdi32.dll para ele. Cada chamada faz o trabalho de
 * verdade no display X em que o programa roda, e toda chamada que muda o sistema (cursor trocado,
 * cursores recarregados, atalho registrado ou solto, carga que falhou) escreve uma linha em stderr.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/shape.h>
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;

/* ---------- Display X ---------- */
static Display *tela;

static Display *Tela(void)
{
    if (!tela) tela = XOpenDisplay(NULL);
    return tela;
}

/* No Mono, Control.Handle e a janela cliente; quem se move e a ancestral filha da raiz. */
static Window Topo(Window w)
{
    Window raiz, pai, *filhos;
    unsigned n;
    while (XQueryTree(tela, w, &raiz, &pai, &filhos, &n))
    {
        if (filhos) XFree(filhos);
        if (pai == raiz) break;
        w = pai;
    }
    return w;
}

/* O ponteiro na janela raiz: devolve os botoes apertados e poe a posicao em p. */
static unsigned Ponteiro(POINT *p)
{
    Window r, f;
    int x, y;
    unsigned m = 0;
    if (Tela()) XQueryPointer(tela, DefaultRootWindow(tela), &r, &f, &p->x, &p->y, &x, &y, &m);
    return m;
}

int GetCursorPos(POINT *p)
{
    Ponteiro(p);
    return tela != NULL;
}

short GetAsyncKeyState(int vk)
{
    POINT p;
    unsigned m = Ponteiro(&p);
    if ((vk == 1 && (m & Button1Mask)) || (vk == 2 && (m & Button3Mask))) return (short)0x8000;
    return 0;
}

/* Move pela propria Mono (Control.Location), como o Windows avisa o programa da janela movida.
   Movida por fora, a Mono a toma por arrastada pelo usuario (WM_SYSCOMMAND SC_MOVE) e fecha o menu
   da bandeja que estiver aberto. Fora da Mono, move a janela de topo no X. */
static void Mover(Window w, int x, int y)
{
    static void *(*invocar)(void *, void *, void **, void **);
    static void *doHandle, *posicao;
    intptr_t h = (intptr_t)w;
    int ponto[2] = { x, y };
    void *arg = &h, *controle = NULL;
    if (!invocar && (invocar = dlsym(RTLD_DEFAULT, "mono_runtime_invoke")))
    {
        void *(*imagem)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
        void *(*classe)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
        void *(*metodo)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
        void *c = classe(imagem("System.Windows.Forms"), "System.Windows.Forms", "Control");
        doHandle = metodo(c, "FromHandle", 1);
        posicao = metodo(c, "set_Location", 1);
    }
    if (invocar) controle = invocar(doHandle, NULL, &arg, NULL);
    if (controle) { arg = ponto; invocar(posicao, controle, &arg, NULL); }
    else XMoveWindow(tela, Topo(w), x, y);
}

int SetWindowPos(void *hwnd, void *depois, int x, int y, int cx, int cy, unsigned flags)
{
    if (!Tela()) return 0;
    Mover((Window)hwnd, x, y);
    XFlush(tela);
    return 1;
}

/* ---------- DCs e bitmaps (o bitmap e o da libgdiplus que Bitmap.GetHbitmap devolve) ---------- */
typedef struct { void *objeto; } DC;
static DC telaDC;

typedef struct { unsigned Width, Height; int Stride, PixelFormat; void *Scan0; uintptr_t Reserved; } BitmapData;
typedef struct { int X, Y, Width, Height; } Rect;
static int (*lockBits)(void *, const Rect *, unsigned, int, BitmapData *);
static int (*unlockBits)(void *, BitmapData *);
static int (*disposeImage)(void *);

static void Gdiplus(void)
{
    void *lib;
    if (disposeImage || !(lib = dlopen("libgdiplus.so.0", RTLD_LAZY))) return;
    lockBits = dlsym(lib, "GdipBitmapLockBits");
    unlockBits = dlsym(lib, "GdipBitmapUnlockBits");
    disposeImage = dlsym(lib, "GdipDisposeImage");
}

void *GetDC(void *hwnd) { return &telaDC; }
int ReleaseDC(void *hwnd, void *dc) { return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DC)); }

int DeleteDC(void *dc)
{
    if (dc != &telaDC) free(dc);
    return dc != NULL;
}

void *SelectObject(void *dc, void *objeto)
{
    void *antes = ((DC *)dc)->objeto;
    ((DC *)dc)->objeto = objeto;
    return antes;
}

int DeleteObject(void *objeto)
{
    Gdiplus();
    return objeto && disposeImage && disposeImage(objeto) == 0;
}

/* Sem compositor no Xvfb: os pixels pre-multiplicados vao sobre preto, ou seja, como estao. Eles
   ficam no fundo de uma janela filha da janela do Mono, que o servidor X repoe sozinho quando a
   janela se move, e que a pintura do Mono (a cor de fundo do Form) nao cobre. */
static XContext camadas;

int UpdateLayeredWindow(void *hwnd, void *dcDestino, POINT *destino, SIZE *tam, void *dcOrigem,
                        POINT *origem, int chave, void *mistura, int flags)
{
    Window w = (Window)hwnd, camada;
    XPointer achada;
    Pixmap fundo;
    Rect r = { origem->x, origem->y, tam->cx, tam->cy };
    BitmapData d;
    XImage *img;
    int tl;
    void *bmp = ((DC *)dcOrigem)->objeto;
    Gdiplus();
    if (!Tela() || !bmp || !lockBits || lockBits(bmp, &r, 1, 0xE200B, &d) != 0) return 0;  /* leitura, 32bppPArgb */
    tl = DefaultScreen(tela);
    if (!camadas) camadas = XUniqueContext();
    if (XFindContext(tela, w, camadas, &achada) == 0) camada = (Window)achada;
    else
    {
        camada = XCreateSimpleWindow(tela, w, 0, 0, d.Width, d.Height, 0, 0, 0);
        XMapWindow(tela, camada);
        XSaveContext(tela, w, camadas, (XPointer)camada);
        /* WS_EX_TRANSPARENT: os cliques passam pela janela para o que esta embaixo. */
        XShapeCombineRectangles(tela, Topo(w), ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
    }
    img = XCreateImage(tela, DefaultVisual(tela, tl), DefaultDepth(tela, tl), ZPixmap, 0, d.Scan0,
                       d.Width, d.Height, 32, d.Stride);
    fundo = XCreatePixmap(tela, camada, d.Width, d.Height, DefaultDepth(tela, tl));
    XPutImage(tela, fundo, DefaultGC(tela, tl), img, 0, 0, 0, 0, d.Width, d.Height);
    XResizeWindow(tela, camada, d.Width, d.Height);
    XSetWindowBackgroundPixmap(tela, camada, fundo);
    XFreePixmap(tela, fundo);
    XClearWindow(tela, camada);
    Mover(w, destino->x, destino->y);
    XFlush(tela);
    img->data = NULL;
    XDestroyImage(img);
    unlockBits(bmp, &d);
    return 1;
}

/* ---------- Cursores ---------- */
typedef struct Cursor_ { char caminho[4096]; int cx, cy; struct Cursor_ *prox; } CURSOR;
static CURSOR *feitos;                       /* handles feitos aqui e ainda nao entregues */
static struct { unsigned id; CURSOR *cur; } sistema[8];

static void Utf8(const uint16_t *w, char *s, size_t n)
{
    size_t i = 0;
    for (; *w && i + 4 < n; w++)
    {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) s[i++] = c;
        else if (c < 0x800) { s[i++] = 0xC0 | c >> 6; s[i++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { s[i++] = 0xE0 | c >> 12; s[i++] = 0x80 | (c >> 6 & 63); s[i++] = 0x80 | (c & 63); }
        else { s[i++] = 0xF0 | c >> 18; s[i++] = 0x80 | (c >> 12 & 63); s[i++] = 0x80 | (c >> 6 & 63); s[i++] = 0x80 | (c & 63); }
    }
    s[i] = 0;
}

/* Um .cur (diretorio de icones do tipo 2) ou um .ani (RIFF de forma ACON) vira um handle novo. */
static void *Carregar(const char *quem, const uint16_t *nome, int cx, int cy)
{
    char caminho[4096];
    unsigned char cab[12] = { 0 };
    FILE *f;
    CURSOR *c;
    Utf8(nome, caminho, sizeof caminho);
    if (!(f = fopen(caminho, "rb")))
    {
        fprintf(stderr, "%s %s: arquivo nao encontrado\n", quem, caminho);
        errno = 2;                           /* ERROR_FILE_NOT_FOUND */
        return NULL;
    }
    fread(cab, 1, sizeof cab, f);
    fclose(f);
    if (!(memcmp(cab, "\0\0\2\0", 4) == 0 && (cab[4] | cab[5])) &&
        !(memcmp(cab, "RIFF", 4) == 0 && memcmp(cab + 8, "ACON", 4) == 0))
    {
        fprintf(stderr, "%s %s: nao e um cursor\n", quem, caminho);
        errno = 13;                          /* ERROR_INVALID_DATA */
        return NULL;
    }
    c = calloc(1, sizeof(CURSOR));
    strcpy(c->caminho, caminho);
    c->cx = cx; c->cy = cy;
    c->prox = feitos;
    feitos = c;
    return c;
}

void *LoadImage(void *inst, const uint16_t *nome, unsigned tipo, int cx, int cy, unsigned flags)
{
    if (tipo != 2 || !(flags & 0x10)) { errno = 87; return NULL; }  /* so IMAGE_CURSOR de arquivo */
    return Carregar("LoadImage", nome, cx, cy);
}

void *LoadCursorFromFile(const uint16_t *nome)
{
    return Carregar("LoadCursorFromFile", nome, 0, 0);
}

/* O sistema fica com o handle, como no Windows: ele nao serve para uma segunda troca. */
int SetSystemCursor(void *h, unsigned id)
{
    CURSOR **p = &feitos;
    int i;
    while (*p && *p != h) p = &(*p)->prox;
    if (!*p) { errno = 1402; return 0; }    /* ERROR_INVALID_CURSOR_HANDLE */
    *p = (*p)->prox;
    for (i = 0; i < 7 && sistema[i].cur && sistema[i].id != id; i++) ;
    free(sistema[i].cur);                    /* o que este id tinha antes */
    sistema[i].id = id;
    sistema[i].cur = h;
    fprintf(stderr, "SetSystemCursor %u: %s %dx%d\n", id, ((CURSOR *)h)->caminho, ((CURSOR *)h)->cx, ((CURSOR *)h)->cy);
    return 1;
}

/* SPI_SETCURSORS recarrega os cursores do sistema: toda troca feita com SetSystemCursor cai. */
int SystemParametersInfo(unsigned acao, unsigned param, void *pv, unsigned winIni)
{
    int i;
    if (acao != 0x57) return 0;
    for (i = 0; i < 8; i++) { free(sistema[i].cur); sistema[i].cur = NULL; }
    fprintf(stderr, "SystemParametersInfo SPI_SETCURSORS %u: cursores do sistema recarregados\n", winIni);
    return 1;
}

/* ---------- Atalhos e DPI ---------- */
/* Nenhuma tecla chega daqui a fila de uma janela do Mono: os registros so ficam guardados. */
static struct { void *hwnd; int id; unsigned mod, vk; } atalhos[8];

int RegisterHotKey(void *hwnd, int id, unsigned mod, unsigned vk)
{
    int i;
    for (i = 0; i < 7 && atalhos[i].hwnd; i++) ;
    atalhos[i].hwnd = hwnd; atalhos[i].id = id; atalhos[i].mod = mod; atalhos[i].vk = vk;
    fprintf(stderr, "RegisterHotKey %d (janela 0x%lx): mod 0x%x tecla %c\n", id, (unsigned long)hwnd, mod, vk);
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int i;
    for (i = 0; i < 8; i++)
        if (atalhos[i].hwnd == hwnd && atalhos[i].id == id)
        {
            fprintf(stderr, "UnregisterHotKey %d (janela 0x%lx): tecla %c\n", id, (unsigned long)hwnd, atalhos[i].vk);
            atalhos[i].hwnd = NULL;
        }
    return 1;
}

int SetProcessDPIAware(void) { return 1; }
