/* Stand-in for wininet.dll's InternetGetConnectedState (013 calls it through DllImport): built as
   libwininet.so beside the plug-in, where Mono finds it for "wininet.dll". Connected when a network
   interface other than the loopback is up and running with an address; the flags then hold
   INTERNET_CONNECTION_LAN (0x02). */
#include <ifaddrs.h>
#include <net/if.h>
#include <sys/socket.h>

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *a;
    int connected = 0;
    if (getifaddrs(&list) == 0)
    {
        for (a = list; a != 0; a = a->ifa_next)
        {
            if (a->ifa_addr != 0 && (a->ifa_addr->sa_family == AF_INET || a->ifa_addr->sa_family == AF_INET6)
                && (a->ifa_flags & IFF_UP) && (a->ifa_flags & IFF_RUNNING) && !(a->ifa_flags & IFF_LOOPBACK))
            {
                connected = 1;
            }
        }
        freeifaddrs(list);
    }
    *flags = connected ? 0x02 : 0;
    return connected;
}
