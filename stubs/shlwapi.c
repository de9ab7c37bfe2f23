/*
 * Stand-in for Windows' shlwapi.dll, built as libshlwapi.so for the tests: only
 * PathCanonicalize, which StringExtension.FormatPathEx calls. It resolves "." and ".." segments
 * between backslashes and copies the rest.
 */
#include <string.h>

#define MAX_PATH 260

int PathCanonicalize(char *dst, const char *src)
{
    const char *segs[MAX_PATH];
    size_t lens[MAX_PATH];
    size_t count = 0, len = 0, i;
    const char *seg = src;

    for (;;) {
        const char *end = strchr(seg, '\\');
        size_t n = end ? (size_t)(end - seg) : strlen(seg);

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
        memcpy(dst + len, segs[i], lens[i]);
        len += lens[i];
    }
    dst[len] = '\0';
    return 1;
}
