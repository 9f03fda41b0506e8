/*
 * Stand-in for kernel32's LoadLibrary, GetProcAddress and FreeLibrary, mapped by <dllentry> in
 * TalriVia.dll.config, over the Linux dynamic loader. A library named "<folder>/<name>.dll" is the
 * "<folder>/lib<name>.so" the build makes from stubs/native/<name>.c (DOTFAX_COMMUNICATOR's fax
 * driver DOTFAX_PLUGIN.dll is libDOTFAX_PLUGIN.so); any other name is loaded as it is. Errors go
 * to errno, which Mono hands to Marshal.GetLastWin32Error, as Win32 error numbers.
 */
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

void *LoadLibrary(const char *file_name)
{
	char path[PATH_MAX];
	const char *slash = strrchr(file_name, '/'), *base = slash ? slash + 1 : file_name;
	size_t n = strlen(base);
	if (n > 4 && !strcasecmp(base + n - 4, ".dll"))
		snprintf(path, sizeof path, "%.*slib%.*s.so", (int)(base - file_name), file_name, (int)(n - 4), base);
	else
		snprintf(path, sizeof path, "%s", file_name);
	void *library = dlopen(path, RTLD_NOW);
	errno = library ? 0 : ERROR_MOD_NOT_FOUND;
	return library;
}

void *GetProcAddress(void *library, const char *proc_name)
{
	void *proc = dlsym(library, proc_name);
	errno = proc ? 0 : ERROR_PROC_NOT_FOUND;
	return proc;
}

int FreeLibrary(void *library)
{
	return dlclose(library) == 0;
}
