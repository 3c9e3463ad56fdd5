// Stand-in for the one Windows kernel32 call the patcher makes (QueryPerformanceCounter; monotonic clock in ns).
#include <time.h>

int QueryPerformanceCounter(long long* count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = (long long)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}
