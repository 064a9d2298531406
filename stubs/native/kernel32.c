/* Stand-in for kernel32's LoadLibraryEx under Mono on Linux, where kernel32.dll resolves only to
   symbols already in the process: stubs/start loads this library with LD_PRELOAD. It loads the
   library at the UTF-16 path; reserved and flags have no meaning here. */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>

void *LoadLibraryEx(const uint16_t *name, void *reserved, uint32_t flags)
{
    char path[4096], *in = (char *)name, *out = path;
    size_t length = 0, left = sizeof path - 1;
    while (name[length]) length++;
    length *= 2;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(utf8, &in, &length, &out, &left);
    iconv_close(utf8);
    if (converted == (size_t)-1) return 0;
    *out = 0;
    return dlopen(path, RTLD_NOW);
}
