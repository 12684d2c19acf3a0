/*
 * Stand-in for the Win32 calls BitmapForm makes, for Mono on Linux where kernel32.dll and
 * user32.dll don't exist; src/App.config maps both names to this library. BeginUpdateResource,
 * UpdateResource and EndUpdateResource really rewrite the resources of a PE32 or PE32+ file:
 * the resource tree is read into memory, changed there, and written back as a new resource
 * section, moving any section that follows it. ReleaseCapture and SendMessage are plain
 * stand-ins that do nothing, since there is no Windows window manager to drag the window.
 * Failures return NULL or FALSE with errno set, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Node Node;
/* One directory entry: a type, a name or a language. Entries at the language level are leaves. */
struct Node {
    uint32_t id;
    uint16_t *name; int nameLen;           /* string name, or NULL for an integer id */
    Node *kids; int nKids;
    unsigned char *data; uint32_t size, codePage;
    uint32_t chars, stamp, ver;            /* directory header, kept as read */
};
typedef struct {
    char *path; unsigned char *b; long len;
    long pe, opt, sec, dd; int nSec, rsrc;   /* dd: the data directories */
    Node root;
} Update;

static uint32_t rd32(const unsigned char *p) { uint32_t v; memcpy(&v, p, 4); return v; }
static uint16_t rd16(const unsigned char *p) { uint16_t v; memcpy(&v, p, 2); return v; }
static void wr32(unsigned char *p, uint32_t v) { memcpy(p, &v, 4); }
static void wr16(unsigned char *p, uint16_t v) { memcpy(p, &v, 2); }
static uint32_t alignUp(uint32_t v, uint32_t a) { return a ? (v + a - 1) / a * a : v; }
static unsigned char *secHdr(Update *u, int i) { return u->b + u->sec + 40L * i; }
static uint32_t secSpan(unsigned char *s) { return rd32(s + 8) ? rd32(s + 8) : rd32(s + 16); }

/* File offset of size bytes at rva, or -1 when no section holds them. */
static long rvaToOff(Update *u, uint32_t rva, uint32_t size)
{
    for (int i = 0; i < u->nSec; i++) {
        unsigned char *s = secHdr(u, i);
        uint32_t va = rd32(s + 12), raw = rd32(s + 16), ptr = rd32(s + 20);
        if (rva >= va && (uint64_t)rva - va + size <= raw && (uint64_t)ptr + raw <= (uint64_t)u->len) return ptr + (rva - va);
    }
    return -1;
}

static void freeNode(Node *n)
{
    for (int i = 0; i < n->nKids; i++) freeNode(&n->kids[i]);
    free(n->kids); free(n->name); free(n->data);
}

/* Reads the directory at off (relative to the resource section) into n; level 2 holds leaves. */
static int readDir(Update *u, Node *n, uint32_t off, int level)
{
    unsigned char *s = secHdr(u, u->rsrc), *r = u->b + rd32(s + 20);
    uint32_t lim = rd32(s + 16);
    if ((uint64_t)off + 16 > lim) return -1;
    n->chars = rd32(r + off); n->stamp = rd32(r + off + 4); n->ver = rd32(r + off + 8);
    n->nKids = rd16(r + off + 12) + rd16(r + off + 14);
    n->kids = calloc(n->nKids + 1, sizeof(Node));
    for (int i = 0; i < n->nKids; i++) {
        uint32_t e = off + 16 + 8 * i, nm, to;
        Node *k = &n->kids[i];
        if ((uint64_t)e + 8 > lim) return -1;
        nm = rd32(r + e); to = rd32(r + e + 4);
        if (nm & 0x80000000) {
            uint32_t so = nm & 0x7FFFFFFF;
            if ((uint64_t)so + 2 > lim || (uint64_t)so + 2 + 2 * rd16(r + so) > lim) return -1;
            k->nameLen = rd16(r + so);
            k->name = malloc(2 * k->nameLen + 2);
            memcpy(k->name, r + so + 2, 2 * k->nameLen);
        } else k->id = nm;
        if ((to & 0x80000000) != 0 && level < 2) {
            if (readDir(u, k, to & 0x7FFFFFFF, level + 1) < 0) return -1;
        } else if ((to & 0x80000000) == 0 && level == 2) {
            long d;
            if ((uint64_t)to + 16 > lim) return -1;
            k->size = rd32(r + to + 4); k->codePage = rd32(r + to + 8);
            if ((d = rvaToOff(u, rd32(r + to), k->size)) < 0) return -1;
            k->data = malloc(k->size + 1);
            memcpy(k->data, u->b + d, k->size);
        } else return -1;
    }
    return 0;
}

/* UTF-16 path from a CharSet.Unicode string, as UTF-8 for fopen. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return s;
}

static void freeUpdate(Update *u)
{
    freeNode(&u->root); free(u->b); free(u->path); free(u);
}

void *BeginUpdateResource(const uint16_t *fileName, int deleteExisting)
{
    Update *u = calloc(1, sizeof(Update));
    FILE *f;
    u->path = utf8(fileName);
    if (!(f = fopen(u->path, "rb"))) { int e = errno; freeUpdate(u); errno = e; return NULL; }
    fseek(f, 0, SEEK_END); u->len = ftell(f); fseek(f, 0, SEEK_SET);
    u->b = malloc(u->len + 1);
    if (fread(u->b, 1, u->len, f) != (size_t)u->len) u->len = 0;
    fclose(f);
    u->rsrc = -1;
    if (u->len >= 64 && u->b[0] == 'M' && u->b[1] == 'Z') {
        u->pe = rd32(u->b + 60);
        if (u->pe > 0 && u->pe + 24 <= u->len && rd32(u->b + u->pe) == 0x4550) {
            uint16_t magic;
            u->opt = u->pe + 24; u->nSec = rd16(u->b + u->pe + 6);
            u->sec = u->opt + rd16(u->b + u->pe + 20);
            magic = u->opt + 2 <= u->len ? rd16(u->b + u->opt) : 0;
            u->dd = u->opt + (magic == 0x20B ? 112 : 96);
            /* The resource section is the one that starts at the resource directory's RVA. */
            if ((magic == 0x10B || magic == 0x20B) && u->dd + 24 <= u->len && u->sec + 40L * u->nSec <= u->len)
                for (int i = 0; i < u->nSec; i++)
                    if (rd32(u->b + u->dd + 16) && rd32(secHdr(u, i) + 12) == rd32(u->b + u->dd + 16) && rd32(secHdr(u, i) + 20)) u->rsrc = i;
        }
    }
    if (u->rsrc < 0 || (!deleteExisting && readDir(u, &u->root, 0, 0) < 0)) { freeUpdate(u); errno = ENOEXEC; return NULL; }
    if (deleteExisting) u->root.kids = calloc(1, sizeof(Node));
    return u;
}

/* The entry with integer id under n: integer ids follow the named entries in ascending order. */
static Node *child(Node *n, uint32_t id, int make)
{
    int i = 0;
    while (i < n->nKids && (n->kids[i].name || n->kids[i].id < id)) i++;
    if (i < n->nKids && n->kids[i].id == id) return &n->kids[i];
    if (!make) return NULL;
    n->kids = realloc(n->kids, (n->nKids + 1) * sizeof(Node));
    memmove(&n->kids[i + 1], &n->kids[i], (n->nKids - i) * sizeof(Node));
    memset(&n->kids[i], 0, sizeof(Node));
    n->kids[i].id = id; n->kids[i].kids = calloc(1, sizeof(Node));
    n->nKids++;
    return &n->kids[i];
}

static void dropChild(Node *n, Node *k)
{
    int i = k - n->kids;
    freeNode(k);
    memmove(&n->kids[i], &n->kids[i + 1], (n->nKids - i - 1) * sizeof(Node));
    n->nKids--;
}

/* Replaces the data of type/name/language, adding it when absent; NULL data of size 0 removes it
 * and every directory that it leaves empty. Only integer type and name ids are taken. */
int UpdateResource(void *h, uintptr_t type, uintptr_t name, uint16_t lang, const void *data, uint32_t size)
{
    Update *u = h;
    int del = data == NULL && size == 0;
    Node *t, *n, *l;
    if (!u || type > 0xFFFF || name > 0xFFFF || (data == NULL && size)) { errno = EINVAL; return 0; }
    t = child(&u->root, type, !del);
    n = t ? child(t, name, !del) : NULL;
    l = n ? child(n, lang, !del) : NULL;
    if (del) {
        if (!l) { errno = ENOENT; return 0; }
        dropChild(n, l);
        if (!n->nKids) dropChild(t, n);
        if (!t->nKids) dropChild(&u->root, t);
        return 1;
    }
    free(l->data);
    l->data = malloc(size + 1); memcpy(l->data, data, size); l->size = size;
    return 1;
}

/* Sizes of the directory tables, data entries, names and data under n. */
static void measure(Node *n, int level, uint32_t *sz)
{
    sz[0] += 16 + 8 * n->nKids;
    for (int i = 0; i < n->nKids; i++) {
        Node *k = &n->kids[i];
        if (k->name) sz[2] += 2 + 2 * k->nameLen;
        if (level < 2) measure(k, level + 1, sz);
        else { sz[1] += 16; sz[3] += alignUp(k->size, 8); }
    }
}

typedef struct { unsigned char *b; uint32_t dir, ent, str, dat, va; } Out;

/* Writes the directory n at the next table offset and everything under it; returns that offset. */
static uint32_t put(Out *o, Node *n, int level)
{
    uint32_t at = o->dir, named = 0;
    o->dir += 16 + 8 * n->nKids;
    for (int i = 0; i < n->nKids; i++) if (n->kids[i].name) named++;
    wr32(o->b + at, n->chars); wr32(o->b + at + 4, n->stamp); wr32(o->b + at + 8, n->ver);
    wr16(o->b + at + 12, named); wr16(o->b + at + 14, n->nKids - named);
    for (int i = 0; i < n->nKids; i++) {
        Node *k = &n->kids[i];
        unsigned char *e = o->b + at + 16 + 8 * i;
        if (k->name) {
            wr32(e, 0x80000000 | o->str);
            wr16(o->b + o->str, k->nameLen); memcpy(o->b + o->str + 2, k->name, 2 * k->nameLen);
            o->str += 2 + 2 * k->nameLen;
        } else wr32(e, k->id);
        if (level < 2) wr32(e + 4, 0x80000000 | put(o, k, level + 1));
        else {
            wr32(e + 4, o->ent);
            wr32(o->b + o->ent, o->va + o->dat); wr32(o->b + o->ent + 4, k->size); wr32(o->b + o->ent + 8, k->codePage);
            o->ent += 16;
            memcpy(o->b + o->dat, k->data, k->size); o->dat += alignUp(k->size, 8);
        }
    }
    return at;
}

/* Writes the file with a new resource section: sections after it move by the change in size,
 * in the file and in memory, and the headers and data directories that point there follow. */
static int writeFile(Update *u)
{
    unsigned char *b = u->b, *rs = secHdr(u, u->rsrc);
    uint32_t sz[4] = { 0, 0, 0, 0 }, fileAlign = rd32(b + u->opt + 36), sectAlign = rd32(b + u->opt + 32);
    uint32_t va = rd32(rs + 12), oldRaw = rd32(rs + 16), ptr = rd32(rs + 20), total, newRaw;
    int64_t vaDelta, rawDelta;
    long dd = u->dd, nDirs = rd32(b + dd - 4), imageEnd = 0;
    Out o;
    FILE *f;
    measure(&u->root, 0, sz);
    total = alignUp(sz[0] + sz[1] + alignUp(sz[2], 4), 8) + sz[3];
    newRaw = alignUp(total, fileAlign);
    vaDelta = (int64_t)alignUp(va + total, sectAlign) - alignUp(va + secSpan(rs), sectAlign);
    rawDelta = (int64_t)newRaw - oldRaw;
    memset(&o, 0, sizeof o);
    o.b = calloc(1, newRaw + 1); o.va = va;
    o.ent = sz[0]; o.str = sz[0] + sz[1]; o.dat = alignUp(o.str + sz[2], 8);
    put(&o, &u->root, 0);
    for (long i = 0; i < nDirs && i < 16; i++) {
        uint32_t rva = rd32(b + dd + 8 * i);
        for (int j = 0; j < u->nSec; j++) {
            unsigned char *s = secHdr(u, j);
            if (j != u->rsrc && rd32(s + 12) > va && rva >= rd32(s + 12) && rva < rd32(s + 12) + secSpan(s)) { wr32(b + dd + 8 * i, rva + vaDelta); break; }
        }
    }
    for (int j = 0; j < u->nSec; j++) {
        unsigned char *s = secHdr(u, j);
        if (j != u->rsrc && rd32(s + 12) > va) wr32(s + 12, rd32(s + 12) + vaDelta);
        if (j != u->rsrc && rd32(s + 20) > ptr) wr32(s + 20, rd32(s + 20) + rawDelta);
    }
    /* A COFF symbol table that the linker left after the sections moves with them. */
    if (rd32(b + u->pe + 12) > ptr) wr32(b + u->pe + 12, rd32(b + u->pe + 12) + rawDelta);
    wr32(rs + 8, total); wr32(rs + 16, newRaw);
    wr32(b + dd + 16, va); wr32(b + dd + 20, total);
    for (int j = 0; j < u->nSec; j++) {
        long end = alignUp(rd32(secHdr(u, j) + 12) + secSpan(secHdr(u, j)), sectAlign);
        if (end > imageEnd) imageEnd = end;
    }
    wr32(b + u->opt + 56, imageEnd);
    if (!(f = fopen(u->path, "wb"))) { free(o.b); return 0; }
    fwrite(b, 1, ptr, f);
    fwrite(o.b, 1, newRaw, f);
    if ((long)ptr + oldRaw < u->len) fwrite(b + ptr + oldRaw, 1, u->len - ptr - oldRaw, f);
    free(o.b);
    return fclose(f) == 0;
}

int EndUpdateResource(void *h, int discard)
{
    Update *u = h;
    int ok = 1;
    if (!u) { errno = EINVAL; return 0; }
    if (!discard) ok = writeFile(u);
    int e = errno;
    freeUpdate(u);
    errno = e;
    return ok;
}

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *h, int msg, int w, int l) { return 0; }
