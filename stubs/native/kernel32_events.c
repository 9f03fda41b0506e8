/*
 * Stand-in for the kernel32 event calls (CreateEventW, OpenEventW, SetEvent, ResetEvent,
 * WaitForSingleObject, CloseHandle) under Mono, where a named event does not reach another
 * process. Mapped by <dllentry> in TalriVia.dll.config.
 *
 * A named event is a small file that every process holding a handle to it keeps a shared flock
 * on: byte 0 is its state ('1' set, '0' reset), byte 1 its kind ('M' manual reset, 'A' auto
 * reset). The event exists while some process holds a handle, as on Windows: a file nobody holds
 * is left over from a process that died and counts as gone. A name that is an absolute path is
 * the file itself; any other name is a file in $TMPDIR/kernel32_events. This machine has one
 * namespace of names, so "Global\X" and "Local\X" are the event "X", as a service's "X" is
 * "Global\X" on Windows. An unnamed event lives in this process only.
 * Handles are small numbers of this library's table; errors go to errno, which Mono hands to
 * Marshal.GetLastWin32Error, with Win32 error numbers.
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MAX_EVENTS 1024
#define HANDLE_BASE 0x4000
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_ALREADY_EXISTS 183
#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define POLL_MS 10

typedef struct {
	int used;
	int fd;				/* -1 for an unnamed event */
	int manual;
	int state;			/* unnamed events only */
	char path[PATH_MAX];
} EVENT;

static EVENT events[MAX_EVENTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;

/* Mono passes LPWStr as UTF-16. */
static void utf16_to_utf8(const uint16_t *s, char *out, size_t size)
{
	size_t n = 0;
	for (; *s && n + 4 < size; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
		if (c < 0x80)
			out[n++] = (char)c;
		else if (c < 0x800) {
			out[n++] = (char)(0xC0 | (c >> 6));
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			out[n++] = (char)(0xE0 | (c >> 12));
			out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[n++] = (char)(0xF0 | (c >> 18));
			out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
			out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[n] = 0;
}

static void event_path(const uint16_t *name, char *path)
{
	char utf8[PATH_MAX];
	utf16_to_utf8(name, utf8, sizeof utf8);
	if (utf8[0] == '/') {
		snprintf(path, PATH_MAX, "%s", utf8);
		return;
	}
	char *base = utf8;
	if (!strncmp(base, "Global\\", 7))
		base += 7;
	else if (!strncmp(base, "Local\\", 6))
		base += 6;
	const char *tmp = getenv("TMPDIR");
	char dir[PATH_MAX];
	snprintf(dir, sizeof dir, "%s/kernel32_events", tmp && *tmp ? tmp : "/tmp");
	mkdir(dir, 01777);
	for (char *p = base; *p; p++)
		if (*p == '\\' || *p == '/')
			*p = '_';
	snprintf(path, PATH_MAX, "%s/%s", dir, base);
}

static void *new_handle(int fd, int manual, int state, const char *path)
{
	for (int i = 0; i < MAX_EVENTS; i++)
		if (!events[i].used) {
			events[i].used = 1;
			events[i].fd = fd;
			events[i].manual = manual;
			events[i].state = state;
			snprintf(events[i].path, PATH_MAX, "%s", path ? path : "");
			return (void *)(uintptr_t)(HANDLE_BASE + i * 4);
		}
	return NULL;
}

static EVENT *get_event(void *handle)
{
	uintptr_t h = (uintptr_t)handle;
	if (h < HANDLE_BASE || (h - HANDLE_BASE) % 4 || (h - HANDLE_BASE) / 4 >= MAX_EVENTS)
		return NULL;
	EVENT *e = &events[(h - HANDLE_BASE) / 4];
	return e->used ? e : NULL;
}

/* The event file at path, held with a shared flock; -1 if no process holds it. */
static int open_held_event_file(const char *path)
{
	int fd = open(path, O_RDWR | O_CLOEXEC);
	if (fd < 0)
		return -1;
	struct stat st;
	if (flock(fd, LOCK_EX | LOCK_NB) == 0) {
		/* Nobody holds it: left over from a dead process (or not yet written by its creator). */
		if (fstat(fd, &st) == 0 && st.st_size >= 2)
			unlink(path);
		close(fd);
		return -1;
	}
	flock(fd, LOCK_SH);
	return fd;
}

/* Reads or writes byte 0 of a named event under a record lock, so that a test-and-reset is
   one step across processes. */
static int file_state(int fd, int set_to)
{
	struct flock fl = { .l_type = F_WRLCK, .l_whence = SEEK_SET, .l_start = 0, .l_len = 1 };
	char c = '0';
	fcntl(fd, F_SETLKW, &fl);
	pread(fd, &c, 1, 0);
	if (set_to >= 0) {
		char v = set_to ? '1' : '0';
		pwrite(fd, &v, 1, 0);
	}
	fl.l_type = F_UNLCK;
	fcntl(fd, F_SETLK, &fl);
	return c == '1';
}

static int manual_of_file(int fd)
{
	char kind = 'M';
	pread(fd, &kind, 1, 1);
	return kind == 'M';
}

void *CreateEventW(void *attributes, int manual_reset, int initial_state, const uint16_t *name)
{
	void *h = NULL;
	pthread_mutex_lock(&lock);
	if (!name) {
		h = new_handle(-1, manual_reset, initial_state, NULL);
		errno = 0;
		pthread_mutex_unlock(&lock);
		return h;
	}
	char path[PATH_MAX];
	event_path(name, path);
	for (;;) {
		int fd = open_held_event_file(path);
		if (fd >= 0) {
			h = new_handle(fd, manual_of_file(fd), 0, path);
			errno = ERROR_ALREADY_EXISTS;
			break;
		}
		fd = open(path, O_RDWR | O_CREAT | O_EXCL | O_CLOEXEC, 0666);
		if (fd < 0) {
			if (errno == EEXIST)
				continue;
			errno = ERROR_FILE_NOT_FOUND;
			break;
		}
		flock(fd, LOCK_SH);
		char init[2] = { initial_state ? '1' : '0', manual_reset ? 'M' : 'A' };
		pwrite(fd, init, 2, 0);
		h = new_handle(fd, manual_reset, 0, path);
		errno = 0;
		break;
	}
	pthread_mutex_unlock(&lock);
	return h;
}

void *OpenEventW(uint32_t desired_access, int inherit_handle, const uint16_t *name)
{
	void *h = NULL;
	char path[PATH_MAX];
	if (!name) {
		errno = ERROR_FILE_NOT_FOUND;
		return NULL;
	}
	event_path(name, path);
	pthread_mutex_lock(&lock);
	int fd = open_held_event_file(path);
	if (fd >= 0) {
		h = new_handle(fd, manual_of_file(fd), 0, path);
		errno = 0;
	} else
		errno = ERROR_FILE_NOT_FOUND;
	pthread_mutex_unlock(&lock);
	return h;
}

static int set_state(void *handle, int state)
{
	pthread_mutex_lock(&lock);
	EVENT *e = get_event(handle);
	if (e) {
		if (e->fd >= 0)
			file_state(e->fd, state);
		else
			e->state = state;
		pthread_cond_broadcast(&changed);
	}
	pthread_mutex_unlock(&lock);
	errno = e ? 0 : ERROR_INVALID_HANDLE;
	return e != NULL;
}

int SetEvent(void *handle)
{
	return set_state(handle, 1);
}

int ResetEvent(void *handle)
{
	return set_state(handle, 0);
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
	struct timespec start, now;
	clock_gettime(CLOCK_MONOTONIC, &start);
	pthread_mutex_lock(&lock);
	for (;;) {
		EVENT *e = get_event(handle);
		if (!e) {
			pthread_mutex_unlock(&lock);
			errno = ERROR_INVALID_HANDLE;
			return WAIT_FAILED;
		}
		int signaled;
		if (e->fd >= 0)
			signaled = file_state(e->fd, e->manual ? -1 : 0);
		else if ((signaled = e->state) && !e->manual)
			e->state = 0;
		if (signaled) {
			pthread_mutex_unlock(&lock);
			return WAIT_OBJECT_0;
		}
		clock_gettime(CLOCK_MONOTONIC, &now);
		uint64_t elapsed = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
		if (milliseconds != INFINITE && elapsed >= milliseconds) {
			pthread_mutex_unlock(&lock);
			return WAIT_TIMEOUT;
		}
		/* Another process signals a named event through its file only, so it is polled. */
		uint64_t wait_ms = e->fd >= 0 ? POLL_MS : 1000;
		if (milliseconds != INFINITE && milliseconds - elapsed < wait_ms)
			wait_ms = milliseconds - elapsed;
		struct timespec until;
		clock_gettime(CLOCK_REALTIME, &until);
		until.tv_sec += wait_ms / 1000;
		until.tv_nsec += (wait_ms % 1000) * 1000000;
		if (until.tv_nsec >= 1000000000) {
			until.tv_sec++;
			until.tv_nsec -= 1000000000;
		}
		pthread_cond_timedwait(&changed, &lock, &until);
	}
}

int CloseHandle(void *handle)
{
	pthread_mutex_lock(&lock);
	EVENT *e = get_event(handle);
	if (e) {
		if (e->fd >= 0) {
			/* The last holder removes the event, as Windows does with its last handle. */
			if (flock(e->fd, LOCK_EX | LOCK_NB) == 0)
				unlink(e->path);
			close(e->fd);
		}
		e->used = 0;
		pthread_cond_broadcast(&changed);
	}
	pthread_mutex_unlock(&lock);
	errno = e ? 0 : ERROR_INVALID_HANDLE;
	return e != NULL;
}
