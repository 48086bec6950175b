/*
 * Win32 stand-in, kernel32 part: stands in for Windows' kernel32.dll on a machine without Windows.
 * The build compiles it to kernel32.dll next to TypistWin and its tests. Only what NativeMethods
 * declares: GetCurrentThreadId, the id of the calling thread (the same id the user32 stand-in uses
 * for hook threads and PostThreadMessageW).
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
