/* Stand-in for Windows' kernel32.dll: only LoadLibraryEx, which InteropAssemblyLoader calls to load
 * the native modules ahead of P/Invoke. It is dlopen; NULL when the file cannot be loaded. */
#include <dlfcn.h>

void *LoadLibraryEx(const char *fileName, void *reserved, unsigned flags)
{
	(void)reserved;
	(void)flags;
	return dlopen(fileName, RTLD_NOW | RTLD_GLOBAL);
}
