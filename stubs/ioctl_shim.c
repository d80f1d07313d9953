/*
 * LD_PRELOAD shim for Mono's SerialPort on a pseudo-terminal (socat pty pair). Mono's native
 * helper (libMonoPosixHelper) sets and reads DTR/RTS with TIOCMBIS/TIOCMBIC/TIOCMGET/TIOCMSET,
 * which a pty rejects with ENOTTY, so SerialPort.Open fails with "Inappropriate ioctl for device".
 * This wraps ioctl and, only for those four requests and only when they fail with ENOTTY,
 * reports success (TIOCMGET reports no modem lines). Every other call passes through unchanged.
 *
 *   gcc -shared -fPIC -o stubs/ioctl_shim.so stubs/ioctl_shim.c -ldl
 *   LD_PRELOAD=$PWD/stubs/ioctl_shim.so mono App.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}
