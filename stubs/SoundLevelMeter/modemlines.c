/*
 * Part of the stand-in sound level meter, for Linux only. Mono's SerialPort reads and sets the
 * modem lines (DTR, RTS) by ioctl when it opens a port, and a pseudo-terminal has no modem lines,
 * so the open fails. Preloaded (LD_PRELOAD), this library answers those ioctls on a
 * pseudo-terminal as a serial port with every line low would; all other calls go through as they
 * are.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!next) next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = next(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return result;
}
