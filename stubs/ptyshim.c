/*
 * Stand-in for serial hardware: Mono's SerialPort sets DTR and RTS through the modem-line ioctls,
 * which a pseudo-terminal refuses with ENOTTY. Loaded with LD_PRELOAD, this answers success for
 * just those requests (TIOCMGET reporting no lines), so a pty opens as a serial port.
 * Mono's SerialPort.Read(char[]) also waits, with no read timeout, until every char asked for has
 * come, where a Windows port hands back what it holds: once a read on a terminal has given data and
 * nothing more waits, the next untimed poll reports it ready and its read gives 0, ending that Read.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static char had_data[1024], ended[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}

int poll(struct pollfd *fds, nfds_t nfds, int timeout)
{
    static int (*real_poll)(struct pollfd *, nfds_t, int);
    if (!real_poll)
        real_poll = (int (*)(struct pollfd *, nfds_t, int))dlsym(RTLD_NEXT, "poll");
    int fd = fds[0].fd, waiting = 0;
    if (nfds == 1 && fds[0].events == POLLIN && timeout < 0 && fd >= 0 && fd < 1024 && had_data[fd] &&
        ioctl(fd, FIONREAD, &waiting) == 0 && waiting == 0)
    {
        had_data[fd] = 0;
        ended[fd] = 1;
        fds[0].revents = POLLIN;
        return 1;
    }
    return real_poll(fds, nfds, timeout);
}

ssize_t read(int fd, void *buf, size_t count)
{
    static ssize_t (*real_read)(int, void *, size_t);
    if (!real_read)
        real_read = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    if (fd >= 0 && fd < 1024 && ended[fd])
    {
        ended[fd] = 0;
        return 0;
    }
    ssize_t n = real_read(fd, buf, count);
    if (n > 0 && fd >= 0 && fd < 1024 && isatty(fd))
        had_data[fd] = 1;
    return n;
}
