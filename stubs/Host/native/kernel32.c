/* Stand-in for Windows' kernel32 SetThreadExecutionState (called by KeepAwakeService): keeps the
   state asked for with ES_CONTINUOUS, tells it on standard error and returns the one before. */
#include <stdio.h>

#define ES_CONTINUOUS 0x80000000u
#define ES_SYSTEM_REQUIRED 0x00000001u

static unsigned int state = ES_CONTINUOUS;

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = state;
    if (flags & ES_CONTINUOUS)
        state = flags;
    fprintf(stderr, "kernel32: SetThreadExecutionState(0x%08X): system sleep %s\n", flags,
            (state & ES_SYSTEM_REQUIRED) ? "blocked" : "allowed");
    return previous;
}
