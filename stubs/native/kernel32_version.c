/* Stand-in for kernel32's GetVersionEx (OSVERSIONINFOEX, ANSI layout), mapped by <dllentry> in
   TalriVia.dll.config. It answers for this machine: the version numbers are the running kernel's
   (as Environment.OSVersion gives them under Mono), and the product type is a server, since the
   fax services run here as a server; no suite or service pack. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

#define VER_NT_SERVER 3

#pragma pack(push, 4)
typedef struct
{
	int32_t dwOSVersionInfoSize;
	int32_t dwMajorVersion;
	int32_t dwMinorVersion;
	int32_t dwBuildNumber;
	int32_t dwPlatformId;
	char szCSDVersion[128];
	int16_t wServicePackMajor;
	int16_t wServicePackMinor;
	int16_t wSuiteMask;
	uint8_t wProductType;
	uint8_t wReserved;
} OSVERSIONINFOEX;
#pragma pack(pop)

int32_t GetVersionEx(OSVERSIONINFOEX *info)
{
	struct utsname u;
	char *p;

	if (info == 0 || info->dwOSVersionInfoSize < (int32_t)sizeof(OSVERSIONINFOEX) || uname(&u) != 0)
		return 0;

	memset(&info->dwMajorVersion, 0, sizeof(OSVERSIONINFOEX) - sizeof(int32_t));
	info->dwMajorVersion = (int32_t)strtol(u.release, &p, 10);
	if (*p == '.')
		info->dwMinorVersion = (int32_t)strtol(p + 1, &p, 10);
	if (*p == '.')
		info->dwBuildNumber = (int32_t)strtol(p + 1, &p, 10);
	info->wProductType = VER_NT_SERVER;
	return 1;
}
