/* Shared helpers of the native stand-ins for the Windows DLLs the agent calls (see the section
 * "Stand-ins (stubs/)" of the project's README.md). Each stand-in keeps its state and reads its input in one folder, named by the
 * environment variable FAP_STANDIN_DIR (default ../run/standins, seen from the agent's bin folder).
 * Strings cross to and from the agent as UTF-16 (LPWStr), as on Windows. */
#ifndef STANDIN_H
#define STANDIN_H
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

static inline const char *standin_dir(void)
{
    const char *dir = getenv("FAP_STANDIN_DIR");
    return (dir && *dir) ? dir : "../run/standins";
}

static inline void standin_path(char *out, size_t size, const char *name)
{
    snprintf(out, size, "%s/%s", standin_dir(), name);
}

/* UTF-16 from the agent to UTF-8; the caller frees the result */
static inline char *to_utf8(const wchar16 *s)
{
    size_t n = 0, o = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out = realloc(out, n * 3 + o + 5); out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F);
               out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

/* UTF-8 to UTF-16 for the agent; the caller frees the result */
static inline wchar16 *to_utf16(const char *s)
{
    size_t n = strlen(s), o = 0;
    wchar16 *out = malloc((n + 1) * sizeof(wchar16) * 2);
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); out[o++] = 0xDC00 + (c & 0x3FF); }
        else out[o++] = (wchar16)c;
    }
    out[o] = 0;
    return out;
}

/* a line without its end of line characters */
static inline void chomp(char *line)
{
    size_t n = strlen(line);
    while (n && (line[n - 1] == '\n' || line[n - 1] == '\r')) line[--n] = 0;
}
#endif
