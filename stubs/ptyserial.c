/* Stand-in support for the serial line (no part of the program): an LD_PRELOAD library that lets
 * the modem-line ioctls succeed on a pseudo-terminal, which refuses them, so that Mono's SerialPort
 * can open the pty that socat joins to a module stand-in.
 * Build: gcc -shared -fPIC -o libptyserial.so ptyserial.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int Fd, unsigned long Request, ...)
{
    static int (*RealIoctl)(int, unsigned long, void *);
    va_list Args;
    void *Arg;
    int Result;

    va_start(Args, Request);
    Arg = va_arg(Args, void *);
    va_end(Args);
    if (!RealIoctl)
    {
        RealIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    Result = RealIoctl(Fd, Request, Arg);
    if (Result != 0 && (Request == TIOCMGET || Request == TIOCMSET || Request == TIOCMBIS || Request == TIOCMBIC))
    {
        if (Request == TIOCMGET)
        {
            *(int *)Arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        }
        Result = 0;
    }
    return Result;
}
