/* Stand-in for a serial adapter's modem lines (DTR, RTS, ...). A pseudo-terminal has none, so
 * Mono's SerialPort.Open fails on one with "Inappropriate ioctl for device". Put in LD_PRELOAD,
 * this lets only the modem-line ioctls succeed when the real call fails with ENOTTY, keeping the
 * lines' state per process.
 * Build: gcc -shared -fPIC -o stubs/serial/ptyshim.so stubs/serial/ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMGET: *(int *)arg = modem_lines; return 0;
        case TIOCMSET: modem_lines = *(int *)arg; return 0;
        case TIOCMBIS: modem_lines |= *(int *)arg; return 0;
        case TIOCMBIC: modem_lines &= ~*(int *)arg; return 0;
        }
    }
    return ret;
}
