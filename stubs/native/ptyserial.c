/*
 * Stand-in for the modem lines of a real serial port, for running the COM connection against a
 * pseudo-terminal (for example one made by socat). Loaded with LD_PRELOAD, it lets the modem-line
 * ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) succeed on a pty, which has no such lines, and
 * reports none set; every other call, and every call on any other file, passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int is_pty(int fd)
{
    char name[64];
    return ttyname_r(fd, name, sizeof name) == 0 && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;

    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }

    result = real_ioctl(fd, request, argument);
    if (result == -1
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pty(fd))
    {
        if (request == TIOCMGET && argument != NULL)
        {
            *(int *)argument = 0;
        }
        errno = 0;
        return 0;
    }
    return result;
}
