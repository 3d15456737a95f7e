/* Shared by the stand-ins for the Windows API (user32.c, kernel32.c) and for the MT5 terminal (terminal.c):
 * where the open windows are kept, and the UTF-8 to UTF-16 conversion that the Unicode calls need.
 *
 * Each open window is a file <windows folder>/<handle> that the process opening it writes: the owner's
 * process id, the window class and the title, a line each. Beside it, the FIFO <handle>.msg carries the
 * messages posted to that window to its owner. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static inline const char *windows_dir(void)
{
    const char *dir = getenv("WINSTUB_WINDOWS");
    return dir && *dir ? dir : "/tmp/winstub-windows";
}

/* Converts len bytes from one encoding to another; the result is malloc'd, NUL-ended, and its length in
 * bytes goes to *outlen. */
static inline char *convert(const char *to, const char *from, const char *in, size_t len, size_t *outlen)
{
    size_t cap = 2 * len + 4, left = cap;
    char *out = calloc(cap + 4, 1), *dst = out, *src = (char *)in;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &src, &len, &dst, &left);
    iconv_close(cd);
    *outlen = cap - left;
    return out;
}

/* Copies text into a UTF-16 buffer of n units, cut to fit and NUL-ended; returns the text's full length
 * in units, so the caller can tell whether it was cut. */
static inline size_t to_utf16(const char *text, uint16_t *buf, size_t n)
{
    size_t bytes;
    char *wide = convert("UTF-16LE", "UTF-8", text, strlen(text), &bytes);
    size_t len = bytes / 2, copied = len < n ? len : n - 1;
    memcpy(buf, wide, copied * 2);
    buf[copied] = 0;
    free(wide);
    return len;
}
