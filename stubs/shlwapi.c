/* Stand-in for Windows' shlwapi.dll, built as libshlwapi.so beside the exe, where Mono finds it:
   only StrCmpLogicalW, which MainForm.NaturalCompare calls. Compares the UTF-16 strings that
   CharSet.Unicode passes, ignoring case, with each run of digits compared by its value. */
#include <stdint.h>

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }
static uint16_t low(uint16_t c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b)
    {
        if (digit(*a) && digit(*b))
        {
            /* Past leading zeros, the longer run is the larger number. */
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *x = a, *y = b;
            while (digit(*x)) x++;
            while (digit(*y)) y++;
            if (x - a != y - b) return x - a < y - b ? -1 : 1;
            for (; a < x; a++, b++) if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        if (low(*a) != low(*b)) return low(*a) < low(*b) ? -1 : 1;
        a++;
        b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
