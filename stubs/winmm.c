/*
 * Stand-in for the Windows winmm.dll on Linux, with only the functions that ZhDpcTimer calls.
 * Linux has no system timer tick to raise, so both succeed (TIMERR_NOERROR) and change nothing.
 * On Windows the real winmm.dll is used.
 */
#include <stdint.h>

uint32_t timeBeginPeriod(uint32_t milliseconds)
{
    return 0;
}

uint32_t timeEndPeriod(uint32_t milliseconds)
{
    return 0;
}
