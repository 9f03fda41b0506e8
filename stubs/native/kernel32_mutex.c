/*
 * Stand-in for kernel32's CreateMutexW under Mono, where a named mutex does not reach another
 * process. Mapped by <dllentry> in TalriVia.dll.config. FaxServiceConfig creates one named mutex
 * to learn whether another instance of it runs (ERROR_ALREADY_EXISTS).
 *
 * A named mutex is a file in $TMPDIR/kernel32_mutexes ("Global\X", "Local\X" and "X" alike) on
 * which every process holding a handle to it keeps a shared flock; it exists while some process
 * holds one, as on Windows, so a file nobody holds is left over from a process that ended.
 * Ownership is not kept (the caller asks for none and never waits on it). The handle is the
 * file's descriptor plus HANDLE_BASE; kernel32's CloseHandle (kernel32_events.c) does not know
 * it, so the mutex goes when the process ends. Errors go to errno, which Mono hands to
 * Marshal.GetLastWin32Error, as Win32 error numbers.
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define HANDLE_BASE 0x100000
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ALREADY_EXISTS 183

static int unnamed_count;

void *CreateMutexW(void *attributes, int initial_owner, const uint16_t *name)
{
	char path[PATH_MAX], utf8[PATH_MAX / 2];
	size_t n = 0;
	const char *tmp = getenv("TMPDIR");
	int fd;

	if (!name) {
		errno = 0;
		return (void *)(uintptr_t)(HANDLE_BASE - 1 - unnamed_count++);
	}
	/* Mono passes LPWStr as UTF-16; the name's characters other than ASCII letters and digits
	   become '_' in the file name. */
	for (; *name && n + 1 < sizeof utf8; name++)
		utf8[n++] = (*name < 0x80 && (*name == '-' || *name == '.' || (*name >= '0' && *name <= '9')
			|| ((*name | 0x20) >= 'a' && (*name | 0x20) <= 'z'))) ? (char)*name : '_';
	utf8[n] = 0;
	snprintf(path, sizeof path, "%s/kernel32_mutexes", tmp && *tmp ? tmp : "/tmp");
	mkdir(path, 01777);
	snprintf(path + strlen(path), sizeof path - strlen(path), "/%s", utf8);

	if ((fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666)) < 0) {
		errno = ERROR_PATH_NOT_FOUND;
		return NULL;
	}
	/* An exclusive lock is had only while no process holds the mutex. */
	if (flock(fd, LOCK_EX | LOCK_NB) == 0) {
		flock(fd, LOCK_SH);
		errno = 0;
	} else {
		flock(fd, LOCK_SH);
		errno = ERROR_ALREADY_EXISTS;
	}
	return (void *)(uintptr_t)(HANDLE_BASE + fd);
}
