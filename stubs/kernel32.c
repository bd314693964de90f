/*
 * Stand-in for the Windows kernel32.dll on Linux, with only the functions that ZhDpcTimer calls.
 * A waitable timer is a timerfd on CLOCK_MONOTONIC; its handle is the descriptor plus one, so a
 * valid handle is never zero. GetCurrentThread returns the Windows pseudo-handle -2, and
 * SetThreadPriority returns TRUE without changing anything (plain stand-in: no thread priority is
 * raised). On Windows the real kernel32.dll is used.
 */
#include <poll.h>
#include <stdint.h>
#include <sys/timerfd.h>
#include <unistd.h>

void *CreateWaitableTimerExW(void *attributes, const uint16_t *name, uint32_t flags, uint32_t access)
{
    int fd = timerfd_create(CLOCK_MONOTONIC, TFD_CLOEXEC);
    return fd < 0 ? 0 : (void *)((intptr_t)fd + 1);
}

/* The due time is in 100 ns units; a negative one is relative to now. The period is in ms. */
int SetWaitableTimer(void *timer, const int64_t *dueTime, int32_t period, void *completion, void *argument, int resume)
{
    struct itimerspec its = {{0, 0}, {0, 0}};
    int64_t due = -*dueTime;
    if (due <= 0) return 0; /* absolute due times are not used by the code */
    its.it_value.tv_sec = due / 10000000;
    its.it_value.tv_nsec = (due % 10000000) * 100;
    its.it_interval.tv_sec = period / 1000;
    its.it_interval.tv_nsec = (long)(period % 1000) * 1000000;
    return timerfd_settime((int)((intptr_t)timer - 1), 0, &its, 0) == 0;
}

/* 0 (WAIT_OBJECT_0) once the timer has fired, 0x102 (WAIT_TIMEOUT), 0xFFFFFFFF (WAIT_FAILED). */
uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct pollfd p;
    uint64_t expirations;
    int r;
    p.fd = (int)((intptr_t)handle - 1);
    p.events = POLLIN;
    r = poll(&p, 1, milliseconds == 0xFFFFFFFFu ? -1 : (int)milliseconds);
    if (r == 0) return 0x102;
    if (r < 0 || read(p.fd, &expirations, sizeof expirations) != sizeof expirations) return 0xFFFFFFFFu;
    return 0;
}

int CloseHandle(void *handle)
{
    return close((int)((intptr_t)handle - 1)) == 0;
}

void *GetCurrentThread(void)
{
    return (void *)(intptr_t)-2;
}

int SetThreadPriority(void *thread, int priority)
{
    return 1;
}
