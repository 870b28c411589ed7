/* Stand-in for FNP_Act_Installer.dll, the activation service installer. The "service" is a registry
 * file in the current folder listing the publisher/product pairs that use it, one per line. */
#include <errno.h>
#include <stdio.h>
#include <string.h>

#define REGISTRY_FILE "ActivationService.registry"
#define MAX_PAIRS 256
#define PAIR_LENGTH 512

enum {
	NoExtendedInfo = 0,
	AccessDenied = 1007,
	InvalidPath = 1008,
	NoUpgradeRequired = 2002,
	Installed = 2003,
	Uninstalled = 2004
};

static int last_error = NoExtendedInfo;
static char pairs[MAX_PAIRS][PAIR_LENGTH];

static int read_pairs(void)
{
	int count = 0;
	FILE *f = fopen(REGISTRY_FILE, "r");
	if (!f)
		return 0;
	while (count < MAX_PAIRS && fgets(pairs[count], PAIR_LENGTH, f)) {
		pairs[count][strcspn(pairs[count], "\r\n")] = '\0';
		if (pairs[count][0])
			count++;
	}
	fclose(f);
	return count;
}

static int write_pairs(int count)
{
	int i;
	FILE *f;
	if (count == 0)
		return remove(REGISTRY_FILE) == 0 || errno == ENOENT;
	f = fopen(REGISTRY_FILE, "w");
	if (!f)
		return 0;
	for (i = 0; i < count; i++)
		fprintf(f, "%s\n", pairs[i]);
	return fclose(f) == 0;
}

static int find_pair(int count, const char *pair)
{
	int i;
	for (i = 0; i < count; i++)
		if (strcmp(pairs[i], pair) == 0)
			return i;
	return -1;
}

static int make_pair(char *pair, const char *publisher, const char *product)
{
	if (!publisher || !product || !*publisher || !*product) {
		last_error = InvalidPath;
		return 0;
	}
	snprintf(pair, PAIR_LENGTH, "%s\t%s", publisher, product);
	return 1;
}

unsigned char fnpActSvcInstallWin(const char *publisher, const char *product)
{
	char pair[PAIR_LENGTH];
	int count, serviceWasThere;
	if (!make_pair(pair, publisher, product))
		return 0;
	count = read_pairs();
	serviceWasThere = count > 0;
	if (find_pair(count, pair) < 0 && count < MAX_PAIRS)
		strcpy(pairs[count++], pair);
	if (!write_pairs(count)) {
		last_error = AccessDenied;
		return 0;
	}
	last_error = serviceWasThere ? NoUpgradeRequired : Installed;
	return 1;
}

unsigned char fnpActSvcUninstallWin(const char *publisher, const char *product)
{
	char pair[PAIR_LENGTH];
	int count, index;
	if (!make_pair(pair, publisher, product))
		return 0;
	count = read_pairs();
	index = find_pair(count, pair);
	if (index >= 0) {
		memmove(pairs[index], pairs[index + 1], (size_t)(count - index - 1) * PAIR_LENGTH);
		count--;
	}
	if (!write_pairs(count)) {
		last_error = AccessDenied;
		return 0;
	}
	last_error = count == 0 ? Uninstalled : NoExtendedInfo;
	return 1;
}

int fnpActSvcGetLastErrorWin(void)
{
	return last_error;
}
