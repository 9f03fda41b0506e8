/*
 * Stand-in for dotfax_w32.dll, DotFax's fax comm client (002's DOTFAX_W32_IMPORTS), through which
 * the fax server drives the fax drivers. fax_comm_link_interface links a driver by its name: its
 * library, the lib<name>.so beside this one (where DOTFAX_COMMUNICATOR has loaded it with the
 * kernel32 LoadLibrary stand-in), whose fax comm functions (get_next_fax_device_ptr,
 * fax_comm_open ... fax_comm_release_holdup, as the DOTFAX_PLUGIN driver stand-in offers them)
 * make the interface, and hands back its first device. Each call below goes to the function of
 * the interface it is given, or of the driver the device or comm block is from.
 */
#define _GNU_SOURCE /* dladdr */
#include <dlfcn.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MAX_DRIVERS 8
#define MAX_FAX_COMMS 1024
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

typedef struct {
	void *(*get_next_fax_device_ptr)(void *fd);
	uint32_t (*open)(void *fd, void **fc);
	void (*close)(void *fc);
	void (*reset)(void *fc);
	void (*set_auto_answer_mode)(void *fc);
	void (*get_status)(void *fc, void *fax_status, uint32_t *audio_read_buffer_count);
	void (*dial)(void *fc, int dont_use_dial_prefix);
	uint32_t (*get_write_image_ptr)(void *fc);
	void (*put_write_image_ptr)(void *fc, uint32_t count);
	uint32_t (*get_read_image_ptr)(void *fc);
	void (*put_read_image_ptr)(void *fc, uint32_t count);
	void *(*get_transfer_image_ptr)(void *fc);
	void (*end_send_transfer_page)(void *fc, int more_pages_to_follow, uint32_t page_line_count);
	void (*next_receive_transfer_page)(void *fc);
	void (*release_holdup)(void *fc, int accept_call);
	/* the link */
	void *library;
	char driver_name[64];
} INTERFACE;

static const char *const function_names[] = {
	"get_next_fax_device_ptr", "fax_comm_open", "fax_comm_close", "fax_comm_reset", "fax_comm_set_auto_answer_mode",
	"fax_comm_get_status", "fax_comm_dial", "fax_comm_get_write_image_ptr", "fax_comm_put_write_image_ptr",
	"fax_comm_get_read_image_ptr", "fax_comm_put_read_image_ptr", "get_transfer_image_ptr",
	"fax_comm_end_send_transfer_page", "fax_comm_next_receive_transfer_page", "fax_comm_release_holdup" };

static INTERFACE interfaces[MAX_DRIVERS];
/* The open comm blocks and the interfaces they were opened on. */
static struct { void *fc; INTERFACE *fci; } fax_comms[MAX_FAX_COMMS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

uint32_t fax_comm_link_interface(const char *driver_name, INTERFACE **fci, void **fax_device_list)
{
	void *f[sizeof function_names / sizeof *function_names];
	char path[PATH_MAX];
	Dl_info self;
	*fci = NULL;
	*fax_device_list = NULL;
	dladdr((void *)fax_comm_link_interface, &self);
	const char *slash = strrchr(self.dli_fname, '/');
	snprintf(path, sizeof path, "%.*slib%s.so", slash ? (int)(slash + 1 - self.dli_fname) : 0, self.dli_fname, driver_name);
	void *library = dlopen(path, RTLD_NOW);
	if (!library)
		return ERROR_MOD_NOT_FOUND;
	for (size_t i = 0; i < sizeof f / sizeof *f; i++)
		if (!(f[i] = dlsym(library, function_names[i]))) {
			dlclose(library);
			return ERROR_PROC_NOT_FOUND;
		}
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_DRIVERS && !*fci; i++)
		if (!interfaces[i].library) {
			*fci = &interfaces[i];
			memcpy(*fci, f, sizeof f);
			(*fci)->library = library;
			snprintf((*fci)->driver_name, sizeof (*fci)->driver_name, "%s", driver_name);
		}
	pthread_mutex_unlock(&lock);
	*fax_device_list = (*fci)->get_next_fax_device_ptr(NULL);
	return 0;
}

void fax_comm_unlink_interface(const char *driver_name)
{
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_DRIVERS; i++)
		if (interfaces[i].library && !strcmp(interfaces[i].driver_name, driver_name)) {
			dlclose(interfaces[i].library);
			memset(&interfaces[i], 0, sizeof interfaces[i]);
		}
	pthread_mutex_unlock(&lock);
}

/* The device after fd on its driver: the others know no fd and answer NULL. */
void *get_next_fax_device_ptr(void *fd)
{
	void *next = NULL;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_DRIVERS && !next; i++)
		if (interfaces[i].library)
			next = interfaces[i].get_next_fax_device_ptr(fd);
	pthread_mutex_unlock(&lock);
	return next;
}

uint32_t fax_comm_open(INTERFACE *fci, void *fd, void **fc)
{
	uint32_t error = fci->open(fd, fc);
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_FAX_COMMS && !error; i++)
		if (!fax_comms[i].fc) {
			fax_comms[i].fc = *fc;
			fax_comms[i].fci = fci;
			break;
		}
	pthread_mutex_unlock(&lock);
	return error;
}

void fax_comm_close(INTERFACE *fci, void *fc)
{
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_FAX_COMMS; i++)
		if (fax_comms[i].fc == fc)
			fax_comms[i].fc = NULL;
	pthread_mutex_unlock(&lock);
	fci->close(fc);
}

void *get_transfer_image_ptr(void *fc)
{
	INTERFACE *fci = NULL;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_FAX_COMMS && !fci; i++)
		if (fax_comms[i].fc == fc)
			fci = fax_comms[i].fci;
	pthread_mutex_unlock(&lock);
	return fci->get_transfer_image_ptr(fc);
}

void fax_comm_reset(INTERFACE *fci, void *fc) { fci->reset(fc); }
void fax_comm_set_auto_answer_mode(INTERFACE *fci, void *fc) { fci->set_auto_answer_mode(fc); }
void fax_comm_dial(INTERFACE *fci, void *fc, int dont_use_dial_prefix) { fci->dial(fc, dont_use_dial_prefix); }
void fax_comm_release_holdup(INTERFACE *fci, void *fc, int accept_call) { fci->release_holdup(fc, accept_call); }

void fax_comm_get_status(INTERFACE *fci, void *fc, void *fax_status, uint32_t *audio_read_buffer_count)
{
	fci->get_status(fc, fax_status, audio_read_buffer_count);
}

uint32_t fax_comm_get_write_image_ptr(INTERFACE *fci, void *fc) { return fci->get_write_image_ptr(fc); }
void fax_comm_put_write_image_ptr(INTERFACE *fci, void *fc, uint32_t count) { fci->put_write_image_ptr(fc, count); }
uint32_t fax_comm_get_read_image_ptr(INTERFACE *fci, void *fc) { return fci->get_read_image_ptr(fc); }
void fax_comm_put_read_image_ptr(INTERFACE *fci, void *fc, uint32_t count) { fci->put_read_image_ptr(fc, count); }

void fax_comm_end_send_transfer_page(INTERFACE *fci, void *fc, int more_pages_to_follow, uint32_t page_line_count)
{
	fci->end_send_transfer_page(fc, more_pages_to_follow, page_line_count);
}

void fax_comm_next_receive_transfer_page(INTERFACE *fci, void *fc) { fci->next_receive_transfer_page(fc); }
