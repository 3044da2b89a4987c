/* Stand-in for the modem lines of a serial port, for serial device stand-ins on pseudo-terminals.
 * Mono's SerialPort sets and reads the modem lines (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC) when it
 * opens a port; a pseudo-terminal has none and refuses with ENOTTY, so the port cannot be opened.
 * Preloaded (LD_PRELOAD) into Mono, this library lets those calls succeed on a terminal that has no
 * modem lines, reporting none set. Every other call goes to the C library unchanged.
 *     gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argument;
    int result;

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_start(args, request);
    argument = va_arg(args, void *);
    va_end(args);
    result = real_ioctl(fd, request, argument);
    if (result < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && argument)
            *(int *)argument = 0;
        errno = 0;
        return 0;
    }
    return result;
}
