/* Stand-in for Windows 10: an LD_PRELOAD library for Mono on Linux, where Environment.OSVersion
   is the kernel's release. Its uname() reports the release as Windows 10 (10.0.19045) and leaves
   the rest as the kernel gives it, so Main's "unsupported Windows" check passes.
   Build: gcc -shared -fPIC -o stubs/win10_uname.so stubs/win10_uname.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *buf)
{
    int (*real)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    int r = real(buf);
    if (r == 0)
        strcpy(buf->release, "10.0.19045");
    return r;
}
