/* Stand-in for kernel32.dll's CopyFileW (libkernel32.so). */
#include <stdio.h>
#include <unistd.h>

static void utf8(const unsigned short* s, char* o)
{
    for (; *s; s++) {
        unsigned c = *s;
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
}

int CopyFileW(const unsigned short* src, const unsigned short* dst, int bFailIfExists)
{
    char s[12288], d[12288], b[8192];
    size_t n;
    int ok = 1;
    utf8(src, s);
    utf8(dst, d);
    if (bFailIfExists && access(d, F_OK) == 0) return 0;
    FILE* in = fopen(s, "rb");
    if (!in) return 0;
    FILE* out = fopen(d, "wb");
    if (!out) { fclose(in); return 0; }
    while ((n = fread(b, 1, sizeof b, in)) > 0)
        if (fwrite(b, 1, n, out) != n) ok = 0;
    if (ferror(in)) ok = 0;
    fclose(in);
    if (fclose(out)) ok = 0;
    return ok;
}
