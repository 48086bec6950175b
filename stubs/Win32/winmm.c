/*
 * Win32 stand-in, winmm part: stands in for Windows' winmm.dll on a machine without Windows.
 * The build compiles it to winmm.dll next to TypistWin and its tests. Only what NativeMethods
 * declares: timeBeginPeriod / timeEndPeriod. This system's timers need no resolution request, so
 * they check the period and count the requests, as winmm does, and change nothing else.
 */
#include <stdint.h>

enum { TIMERR_NOERROR = 0, TIMERR_NOCANDO = 97 };
static int requests;

uint32_t timeBeginPeriod(uint32_t period)
{
    if (period == 0) return TIMERR_NOCANDO;
    __atomic_add_fetch(&requests, 1, __ATOMIC_SEQ_CST);
    return TIMERR_NOERROR;
}

uint32_t timeEndPeriod(uint32_t period)
{
    if (period == 0 || __atomic_load_n(&requests, __ATOMIC_SEQ_CST) == 0) return TIMERR_NOCANDO;
    __atomic_sub_fetch(&requests, 1, __ATOMIC_SEQ_CST);
    return TIMERR_NOERROR;
}
