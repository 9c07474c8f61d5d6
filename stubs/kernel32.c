/* Stand-in for kernel32.dll's INI calls (GetPrivateProfileStringW, WritePrivateProfileStringW)
   off Windows. Built by `dotnet build` into the output folder as kernel32.so; load it into Mono
   with LD_PRELOAD. Strings are UTF-16; the file is read as UTF-16LE with BOM or as UTF-8/ASCII,
   and written back in the encoding it had. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;

static size_t wlen(const wchar *s) { size_t n = 0; while (s[n]) n++; return n; }

static wchar fold(wchar c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }

static int wsame(const wchar *a, size_t an, const wchar *b, size_t bn)
{
    if (an != bn) return 0;
    for (size_t i = 0; i < an; i++) if (fold(a[i]) != fold(b[i])) return 0;
    return 1;
}

/* UTF-16 to UTF-8, null-terminated */
static char *utf8(const wchar *w, size_t n)
{
    size_t o = 0;
    char *p = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        unsigned c = w[i];
        if (c < 0x80) p[o++] = c;
        else if (c < 0x800) { p[o++] = 0xC0 | c >> 6; p[o++] = 0x80 | (c & 0x3F); }
        else { p[o++] = 0xE0 | c >> 12; p[o++] = 0x80 | (c >> 6 & 0x3F); p[o++] = 0x80 | (c & 0x3F); }
    }
    p[o] = 0;
    return p;
}

/* Reads the file as UTF-16 units; *unicode tells whether it was UTF-16LE with BOM. */
static wchar *load(const char *path, size_t *len, int *unicode)
{
    FILE *f = fopen(path, "rb");
    unsigned char *b = NULL;
    size_t n = 0, o = 0;
    if (f) {
        fseek(f, 0, SEEK_END);
        n = ftell(f);
        fseek(f, 0, SEEK_SET);
        b = malloc(n + 1);
        n = fread(b, 1, n, f);
        fclose(f);
    }
    wchar *w = malloc((n + 1) * sizeof(wchar));
    *unicode = n >= 2 && b[0] == 0xFF && b[1] == 0xFE;
    if (*unicode) {
        for (size_t i = 2; i + 1 < n; i += 2) w[o++] = b[i] | b[i + 1] << 8;
    } else {
        size_t i = n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
        while (i < n) {
            unsigned c = b[i++];
            if (c >= 0xE0 && i + 1 < n) { c = (c & 0x0F) << 12 | (b[i] & 0x3F) << 6 | (b[i + 1] & 0x3F); i += 2; }
            else if (c >= 0xC0 && i < n) { c = (c & 0x1F) << 6 | (b[i] & 0x3F); i++; }
            w[o++] = c;
        }
    }
    free(b);
    *len = o;
    return w;
}

static int save(const char *path, const wchar *w, size_t n, int unicode)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    if (unicode) {
        fputc(0xFF, f); fputc(0xFE, f);
        for (size_t i = 0; i < n; i++) { fputc(w[i] & 0xFF, f); fputc(w[i] >> 8, f); }
    } else {
        char *u = utf8(w, n);
        fputs(u, f);
        free(u);
    }
    return fclose(f) == 0;
}

static int space(wchar c) { return c == ' ' || c == '\t'; }

/* Trims [*s, *e) of blanks. */
static void trim(const wchar *w, size_t *s, size_t *e)
{
    while (*s < *e && space(w[*s])) (*s)++;
    while (*e > *s && space(w[*e - 1])) (*e)--;
}

/* Finds the key in the section. Returns 1 with the value's span, else 0; *insert is where a
   new line goes: after the section's last line, or -1 when there is no such section. */
static int find(const wchar *w, size_t n, const wchar *app, const wchar *key,
                size_t *vs, size_t *ve, long *insert)
{
    size_t an = wlen(app), kn = wlen(key);
    int in = 0;
    *insert = -1;
    for (size_t ls = 0; ls < n;) {
        size_t le = ls;
        while (le < n && w[le] != '\n') le++;
        size_t s = ls, e = le;
        if (e > s && w[e - 1] == '\r') e--;
        trim(w, &s, &e);
        if (s < e && w[s] == '[') {
            size_t c = s + 1;
            while (c < e && w[c] != ']') c++;
            size_t ns = s + 1, ne = c;
            trim(w, &ns, &ne);
            in = wsame(w + ns, ne - ns, app, an);
            if (in) *insert = le < n ? le + 1 : n;
        } else if (in && s < e) {
            size_t eq = s;
            while (eq < e && w[eq] != '=') eq++;
            size_t ks = s, ke = eq;
            trim(w, &ks, &ke);
            if (eq < e && wsame(w + ks, ke - ks, key, kn)) {
                *vs = eq + 1; *ve = e;
                trim(w, vs, ve);
                return 1;
            }
            *insert = le < n ? le + 1 : n;
        }
        ls = le + 1;
    }
    return 0;
}

static void put(wchar *o, size_t *on, const wchar *s, size_t n)
{
    memcpy(o + *on, s, n * sizeof(wchar));
    *on += n;
}

int GetPrivateProfileStringW(const wchar *app, const wchar *key, const wchar *def,
                             wchar *ret, int size, const wchar *file)
{
    static const wchar none[1] = { 0 };
    char *path = utf8(file, wlen(file));
    size_t n, vs, ve;
    long insert;
    int unicode;
    wchar *w = load(path, &n, &unicode);
    const wchar *v = def ? def : none;
    size_t len = wlen(v);
    if (find(w, n, app, key, &vs, &ve, &insert)) { v = w + vs; len = ve - vs; }
    if (size <= 0) len = 0;
    else {
        if (len > (size_t)size - 1) len = size - 1;
        memcpy(ret, v, len * sizeof(wchar));
        ret[len] = 0;
    }
    free(w);
    free(path);
    return (int)len;
}

int WritePrivateProfileStringW(const wchar *app, const wchar *key, const wchar *value, const wchar *file)
{
    static const wchar newline[2] = { '\r', '\n' }, open[1] = { '[' }, close[1] = { ']' }, equals[1] = { '=' };
    char *path = utf8(file, wlen(file));
    size_t n, at, cut, on = 0, an = wlen(app), kn = wlen(key), xn = wlen(value);
    long insert;
    int unicode;
    wchar *w = load(path, &n, &unicode);
    wchar *o = malloc((n + an + kn + xn + 8) * sizeof(wchar));
    int found = find(w, n, app, key, &at, &cut, &insert);
    if (!found) at = cut = insert < 0 ? n : (size_t)insert;
    put(o, &on, w, at);
    if (!found) {
        if (on > 0 && o[on - 1] != '\n') put(o, &on, newline, 2);
        if (insert < 0) {
            put(o, &on, open, 1); put(o, &on, app, an); put(o, &on, close, 1); put(o, &on, newline, 2);
        }
        put(o, &on, key, kn); put(o, &on, equals, 1);
    }
    put(o, &on, value, xn);
    if (!found) put(o, &on, newline, 2);
    put(o, &on, w + cut, n - cut);
    int ok = save(path, o, on, unicode);
    free(o); free(w); free(path);
    return ok;
}
