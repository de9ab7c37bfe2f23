/*
 * Stand-in for Windows' shlwapi.dll, built as libshlwapi.so for the tests: only
 * PathCanonicalize, which StringExtension.FormatPathEx calls with UTF-16 strings (as
 * PathCanonicalizeW). It resolves "." and ".." segments between backslashes and copies the rest.
 */
#include <string.h>

#define MAX_PATH 260

typedef unsigned short wchar;

static const wchar *find_backslash(const wchar *s)
{
    for (; *s; s++) {
        if (*s == '\\') {
            return s;
        }
    }
    return NULL;
}

static size_t length(const wchar *s)
{
    size_t n = 0;
    while (s[n]) {
        n++;
    }
    return n;
}

int PathCanonicalize(wchar *dst, const wchar *src)
{
    const wchar *segs[MAX_PATH];
    size_t lens[MAX_PATH];
    size_t count = 0, len = 0, i;
    const wchar *seg = src;

    for (;;) {
        const wchar *end = find_backslash(seg);
        size_t n = end ? (size_t)(end - seg) : length(seg);

        if (n == 1 && seg[0] == '.') {
            /* the folder itself */
        } else if (n == 2 && seg[0] == '.' && seg[1] == '.') {
            /* the parent; a root ("C:", or the empty segment before a leading backslash) stays */
            if (count > 1 || (count == 1 && lens[0] > 0 && segs[0][lens[0] - 1] != ':')) {
                count--;
            }
        } else {
            if (count == MAX_PATH) {
                return 0;
            }
            segs[count] = seg;
            lens[count++] = n;
        }
        if (end == NULL) {
            break;
        }
        seg = end + 1;
    }

    for (i = 0; i < count; i++) {
        if (len + lens[i] + 2 > MAX_PATH) {
            return 0;
        }
        if (i > 0) {
            dst[len++] = '\\';
        }
        memcpy(dst + len, segs[i], lens[i] * sizeof(wchar));
        len += lens[i];
    }
    dst[len] = '\0';
    return 1;
}
