/* Stand-in for shell32's recycle bin calls on Linux, not part of the product: the bin is the
 * folder <stand-in folder>/recyclebin. SHFILEOPSTRUCTW (64-bit): wFunc at 8, pFrom at 16,
 * fFlags at 32, fAnyOperationsAborted at 36; SHQUERYRBINFO: cbSize at 0, sizes at 8 and 16. */
#define _XOPEN_SOURCE 700
#include <errno.h>
#include <ftw.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "stubstate.h"

#define S_OK 0
#define E_INVALIDARG 0x80070057
#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define DE_INVALIDFILES 0x7C

static long long bin_size, bin_items;

static const char *bin(char *buf, size_t size)
{
    stub_path(buf, size, "recyclebin");
    mkdir(buf, 0755);
    return buf;
}

static int count(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    if (type == FTW_F) { bin_size += st->st_size; bin_items++; }
    return 0;
}

static int erase(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    return ftw->level == 0 ? 0 : remove(path);
}

int SHQueryRecycleBin(const unsigned short *root, unsigned char *info)
{
    int cb;
    memcpy(&cb, info, 4);
    if (cb != 24) return (int)E_INVALIDARG;
    char dir[4096];
    bin_size = bin_items = 0;
    nftw(bin(dir, sizeof dir), count, 16, FTW_PHYS);
    memcpy(info + 8, &bin_size, 8);
    memcpy(info + 16, &bin_items, 8);
    return S_OK;
}

int SHEmptyRecycleBin(void *hwnd, const unsigned short *root, unsigned flags)
{
    char dir[4096];
    nftw(bin(dir, sizeof dir), erase, 16, FTW_DEPTH | FTW_PHYS);
    return S_OK;
}

/* UTF-16 to UTF-8 for one path; returns the unit after its terminating zero. */
static const unsigned short *utf8(const unsigned short *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        unsigned c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (n + 4 >= size) break;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return in + 1;
}

static int move_to_bin(const char *path)
{
    char dir[4096], target[8192];
    static unsigned serial;
    const char *name = strrchr(path, '/');
    snprintf(target, sizeof target, "%s/%ld-%d-%u-%s", bin(dir, sizeof dir), (long)time(NULL), (int)getpid(), serial++, name ? name + 1 : path);
    if (rename(path, target) == 0) return 0;
    if (errno != EXDEV) return -1;
    FILE *in = fopen(path, "rb"), *out = in ? fopen(target, "wb") : NULL;
    char buf[65536];
    size_t n;
    while (out && (n = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, n, out);
    if (in) fclose(in);
    if (!out) return -1;
    fclose(out);
    return unlink(path);
}

int SHFileOperation(unsigned char *op)
{
    unsigned func;
    unsigned short flags;
    const unsigned short *from;
    memcpy(&func, op + 8, 4);
    memcpy(&from, op + 16, 8);
    memcpy(&flags, op + 32, 2);
    memset(op + 36, 0, 4);
    if (func != FO_DELETE || !from) return DE_INVALIDFILES;
    char path[4096];
    while (*from) {
        from = utf8(from, path, sizeof path);
        if (access(path, F_OK) != 0) return 0x2; /* ERROR_FILE_NOT_FOUND */
        if ((flags & FOF_ALLOWUNDO) ? move_to_bin(path) : remove(path)) return 0x78; /* DE_ACCESSDENIEDSRC */
    }
    return 0;
}
