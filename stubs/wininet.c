/* Stand-in for Windows' wininet.dll: only InternetGetConnectedState. The machine counts as connected
 * when /proc/net/route has a default route on an interface that is up (description = LAN, 0x02). */
#include <stdio.h>
#include <string.h>

#define INTERNET_CONNECTION_LAN 0x02
#define RTF_UP 0x0001
#define IFF_UP 0x1

static int interface_is_up(const char *name)
{
	char path[256];
	unsigned flags = 0;
	FILE *f;
	snprintf(path, sizeof path, "/sys/class/net/%s/flags", name);
	f = fopen(path, "r");
	if (!f)
		return 0;
	if (fscanf(f, "%x", &flags) != 1)
		flags = 0;
	fclose(f);
	return (flags & IFF_UP) != 0;
}

int InternetGetConnectedState(int *description, int reserved)
{
	char line[512], iface[64];
	unsigned destination, gateway, flags;
	int connected = 0;
	FILE *f = fopen("/proc/net/route", "r");
	(void)reserved;
	if (f) {
		while (!connected && fgets(line, sizeof line, f)) {
			if (sscanf(line, "%63s %x %x %x", iface, &destination, &gateway, &flags) == 4
				&& destination == 0 && (flags & RTF_UP) && interface_is_up(iface))
				connected = 1;
		}
		fclose(f);
	}
	if (description)
		*description = connected ? INTERNET_CONNECTION_LAN : 0;
	return connected;
}
