/* Stand-in for Windows' wininet.dll: InternetGetConnectedState alone, answered from getifaddrs. */
#include <ifaddrs.h>
#include <net/if.h>

/* Connected (LAN, 0x2) when an interface other than loopback is up and running, else offline (0x20). */
int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *i;
    int connected = 0;
    if (getifaddrs(&list) == 0) {
        for (i = list; i; i = i->ifa_next)
            if ((i->ifa_flags & (IFF_UP | IFF_RUNNING | IFF_LOOPBACK)) == (IFF_UP | IFF_RUNNING))
                connected = 1;
        freeifaddrs(list);
    }
    *flags = connected ? 0x2 : 0x20;
    return connected;
}
