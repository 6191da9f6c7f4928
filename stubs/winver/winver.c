/* Stand-in for the Windows version that programs read (Environment.OSVersion, which Mono takes
 * from uname): loaded with LD_PRELOAD, uname reports as release the Windows version named by the
 * environment variable WINDOWS_VERSION, else 10.0.19045 (Windows 10 22H2). Everything else uname
 * reports is the host's. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *buf)
{
    static int (*host_uname)(struct utsname *);
    const char *version = getenv("WINDOWS_VERSION");
    int result;

    if (!host_uname)
        host_uname = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    result = host_uname(buf);
    if (result == 0)
    {
        strncpy(buf->release, version ? version : "10.0.19045", sizeof buf->release - 1);
        buf->release[sizeof buf->release - 1] = '\0';
    }
    return result;
}
