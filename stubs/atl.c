/* Stand-in for ATL's CStringW assignment (libatl.so). */
#include <stdlib.h>
#include <string.h>

void* AssignString(void* self, const unsigned short* lpsz)
{
    unsigned short** buf = self;
    size_t n = 0;
    while (lpsz[n]) n++;
    free(*buf);
    *buf = malloc((n + 1) * 2);
    memcpy(*buf, lpsz, (n + 1) * 2);
    return self;
}
