/*
 * Stand-in for kernel32.dll's LoadLibrary, as the static constructor of Til.cs's NativeMethods
 * calls it: with a Windows path (backslashes) to the architecture's copy of til_tms.dll. Here it
 * loads that path for real: backslashes become '/', then dlopen.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

__attribute__((visibility("default"))) void *LoadLibrary(const char *libFileName)
{
	char *path, *p;
	void *module;

	if (libFileName == NULL || (path = strdup(libFileName)) == NULL) return NULL;
	for (p = path; *p; p++)
		if (*p == '\\') *p = '/';
	module = dlopen(path, RTLD_NOW);
	free(path);
	return module;
}
