/* Stand-in support (Linux only, not part of the product): the folder the native stand-ins
 * keep their state in, the same one the C# stand-ins use (TELVORIX_STUBS, default
 * /tmp/telvorix-stubs). */
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

static const char *stub_path(char *buf, size_t size, const char *name)
{
    const char *dir = getenv("TELVORIX_STUBS");
    if (!dir || !*dir) dir = "/tmp/telvorix-stubs";
    mkdir(dir, 0755);
    snprintf(buf, size, "%s/%s", dir, name);
    return buf;
}
