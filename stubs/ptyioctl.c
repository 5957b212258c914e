/*
 * Stand-in for the serial cable and port: an LD_PRELOAD library for Mono's SerialPort on a
 * pseudo-terminal. SerialPort.Open reads and sets the DTR/RTS lines with TIOCMGET/TIOCMSET,
 * which a pseudo-terminal refuses with ENOTTY; here those two calls succeed on a
 * pseudo-terminal (with no modem lines up) and every other call goes on to the C library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;
    const char *name;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (next == NULL)
    {
        next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    result = next(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        name = ttyname(fd);
        if (name != NULL && (strncmp(name, "/dev/pts/", 9) == 0 || strcmp(name, "/dev/ptmx") == 0))
        {
            if (request == TIOCMGET)
            {
                *(int *)arg = 0;
            }
            return 0;
        }
        errno = ENOTTY;
    }
    return result;
}
