/*
 * Stand-in for the Windows API functions the program imports, for running under Mono on Linux.
 * Built as libwininet.so: Mono finds "wininet.dll" as libwininet.so on LD_LIBRARY_PATH, and maps
 * "kernel32.dll" to the process itself, so the kernel32 functions come in through LD_PRELOAD.
 *   wininet  InternetGetConnectedState: true when a non-loopback interface is up with an address.
 *   kernel32 WTSGetActiveConsoleSessionId / ProcessIdToSessionId: Linux session ids (getsid);
 *            this machine's one console is the session the program runs in.
 *   kernel32 SetSystemTime: checks the time it is given and reports it, but never changes this
 *            machine's clock.
 */
#define _GNU_SOURCE
#include <ifaddrs.h>
#include <net/if.h>
#include <stdio.h>
#include <sys/types.h>
#include <unistd.h>

#define INTERNET_CONNECTION_LAN 0x02

typedef struct {
    unsigned short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

int InternetGetConnectedState(int *description, int reserved)
{
    struct ifaddrs *list, *entry;
    int connected = 0;
    (void)reserved;
    if (getifaddrs(&list) != 0)
        return 0;
    for (entry = list; entry != NULL; entry = entry->ifa_next)
        if (entry->ifa_addr != NULL && (entry->ifa_flags & IFF_UP) && (entry->ifa_flags & IFF_RUNNING) && !(entry->ifa_flags & IFF_LOOPBACK))
            connected = 1;
    freeifaddrs(list);
    if (description != NULL)
        *description = connected ? INTERNET_CONNECTION_LAN : 0;
    return connected;
}

unsigned int WTSGetActiveConsoleSessionId(void)
{
    return (unsigned int)getsid(0);
}

int ProcessIdToSessionId(unsigned int processId, unsigned int *sessionId)
{
    pid_t session = getsid((pid_t)processId);
    if (session < 0)
        return 0;
    *sessionId = (unsigned int)session;
    return 1;
}

int SetSystemTime(const SYSTEMTIME *time)
{
    if (time == NULL || time->wYear < 1601 || time->wMonth < 1 || time->wMonth > 12 || time->wDay < 1 || time->wDay > 31
        || time->wHour > 23 || time->wMinute > 59 || time->wSecond > 59 || time->wMilliseconds > 999)
        return 0;
    fprintf(stderr, "SetSystemTime stand-in: clock left alone, asked for %04u-%02u-%02uT%02u:%02u:%02u.%03uZ\n",
            time->wYear, time->wMonth, time->wDay, time->wHour, time->wMinute, time->wSecond, time->wMilliseconds);
    return 1;
}
