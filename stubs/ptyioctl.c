/* Stand-in for the modem lines of a real serial port, loaded with LD_PRELOAD.
 * Mono's SerialPort.Open reads and sets DTR and RTS with ioctl(TIOCMGET / TIOCMSET); a Linux
 * pseudo-terminal has no modem lines and answers ENOTTY, so the open fails. Here those two
 * requests succeed on a pty (TIOCMGET reports no line raised); every other call goes to the real
 * ioctl. Build: gcc -shared -fPIC -o ptyioctl.so ptyioctl.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET) && isatty(fd))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
