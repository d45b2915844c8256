/* Stand-in for the modem lines (DTR, RTS) of a serial port, which a pseudo-terminal lacks.
   Preloaded into the program (LD_PRELOAD), its ioctl calls the real one, and only when that fails
   with ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC does it keep the lines itself. When RTS
   goes from set to clear it flushes the terminal's output, which the device end sees as its reset.
   Build: gcc -shared -fPIC -o stubs/modem-lines.so stubs/modem-lines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

static int lines;

int ioctl(int fd, unsigned long request, ...) {
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result != -1 || errno != ENOTTY) return result;
    int old = lines;
    switch (request) {
    case TIOCMGET: *(int *)arg = lines; return 0;
    case TIOCMSET: lines = *(int *)arg; break;
    case TIOCMBIS: lines |= *(int *)arg; break;
    case TIOCMBIC: lines &= ~*(int *)arg; break;
    default: return result;
    }
    if ((old & TIOCM_RTS) && !(lines & TIOCM_RTS)) tcflush(fd, TCOFLUSH);
    return 0;
}
