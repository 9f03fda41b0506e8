/*
 * Stand-in for the DOTFAX_PLUGIN fax driver (plugin_fax_w32.dll), the native side of the fax plug-in's
 * PLUGIN_FAX. Managed plug-in devices register here with add_fax_device, handing over the fax
 * comm calls as function pointers; the native fax server then drives a device through the fax comm
 * interface below (fax_comm_open ... fax_comm_release_holdup), which calls the device's registered
 * functions. The driver keeps what the managed FAX_DEVICE and FAX_COMM lack: a device's open comm
 * block and audio count, and a comm block's status delta bits, device and transfer window.
 * FAX_DEVICE and FAX_COMM below mirror the managed classes (Marshal's sequential layout).
 * DotFax loads the driver by its name, DOTFAX_PLUGIN.dll: the libDOTFAX_PLUGIN.so built from this
 * file, which plugin_fax_w32.dll is mapped to as well.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_FAX_DEVICE_NAME_STRLEN 32
#define MAX_CSID_STRLEN 20
#define MAX_DTMF_DIGITS_STRLEN 31
#define MAX_CALLER_ID_STRLEN 31
#define MAX_DIAL_NUMBER_STRLEN 60
#define MAX_DIAL_PREFIX_STRLEN 60
#define MAX_DIS_SIZE 15
#define MAX_NSF_SIZE 64
#define MAX_FAX_DEVICES 1024
/* PLUGIN_FAX_MSG_CLASS.FAX_DEVICE_NAME_NOT_REGISTERED */
#define FAX_DEVICE_NAME_NOT_REGISTERED 0x00070002u

typedef struct {
	char fax_device_name[MAX_FAX_DEVICE_NAME_STRLEN + 1];
	uint8_t mode;
	uint8_t rings_before_answer;
	uint64_t allowed_send_image_types, allowed_receive_image_types;
	uint16_t allowed_send_transfer_types, allowed_receive_transfer_types;
	char default_csid[MAX_CSID_STRLEN + 1];
	char *dial_prefix_string_ptr;
} FAX_DEVICE;

typedef struct {
	/* the managed FAX_COMM */
	void *wait_status_change_event;
	uint8_t mode;
	uint8_t rings_before_answer;
	uint64_t allowed_send_image_types, allowed_receive_image_types;
	uint16_t allowed_send_transfer_types, allowed_receive_transfer_types;
	char local_csid[MAX_CSID_STRLEN + 1], remote_csid[MAX_CSID_STRLEN + 1], sub_address[MAX_CSID_STRLEN + 1];
	char remote_dtmf_digits[MAX_DTMF_DIGITS_STRLEN + 1], caller_id[MAX_CALLER_ID_STRLEN + 1];
	char dial_number[MAX_DIAL_NUMBER_STRLEN + 1], dial_prefix_used[MAX_DIAL_PREFIX_STRLEN + 1];
	uint8_t dis_length, dis[MAX_DIS_SIZE];
	uint8_t nsf1_length, nsf1[MAX_NSF_SIZE];
	uint8_t nsf2_length, nsf2[MAX_NSF_SIZE];
	/* the driver's own */
	uint32_t status_delta_bits;
	FAX_DEVICE *fax_device_ptr;
	void *transfer_image_ptr;
} FAX_COMM;

typedef struct {
	uint32_t (*open)(FAX_COMM *fc, const char *device_name);
	void (*close)(void);
	void (*reset)(void);
	void (*get_status)(void *fax_status);
	void (*set_auto_answer_mode)(void);
	void (*dial)(int dont_use_dial_prefix);
	void (*manual_receive)(void);
	uint32_t (*get_read_image_ptr)(void);
	void (*put_read_image_ptr)(uint32_t count);
	uint32_t (*get_write_image_ptr)(void);
	void (*put_write_image_ptr)(uint32_t count);
	void (*next_receive_transfer_page)(void);
	void (*end_send_transfer_page)(int more_pages_to_follow, uint32_t page_line_count);
	void (*release_holdup)(int accept_call);
	void (*start_thread_via_dotnet)(void *thread_func, void *thread_param);
	void (*wait_thread_exit_via_dotnet)(void);
	void *(*get_read_audio_ptr)(uint32_t *count);
	void (*put_read_audio_ptr)(uint32_t count);
	uint32_t audio_read_buffer_size;
	void (*set_mega_dial_number)(const char *number);
	void (*set_sip_authentication_username_password)(const char *username, const char *password);
	void (*set_sip_custom_tags)(const char *tags);
	/* the driver's own */
	FAX_DEVICE *fd;
	FAX_COMM *active_fax_comm_ptr;
	uint32_t audio_read_buffer_count;
} DEVICE;

static DEVICE *devices[MAX_FAX_DEVICES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static DEVICE *find_device(FAX_DEVICE *fd)
{
	for (int i = 0; i < MAX_FAX_DEVICES; i++)
		if (devices[i] && devices[i]->fd == fd)
			return devices[i];
	return NULL;
}

/* The device whose comm block this is: the plug-in links them when it opens. */
static DEVICE *comm_device(FAX_COMM *fc)
{
	pthread_mutex_lock(&lock);
	DEVICE *d = find_device(fc->fax_device_ptr);
	pthread_mutex_unlock(&lock);
	return d;
}

/* The plug-in's side */

void add_fax_device(FAX_DEVICE *fd, void *open, void *close, void *reset, void *get_status,
                    void *set_auto_answer_mode, void *dial, void *manual_receive,
                    void *get_read_image_ptr, void *put_read_image_ptr,
                    void *get_write_image_ptr, void *put_write_image_ptr,
                    void *next_receive_transfer_page, void *end_send_transfer_page, void *release_holdup,
                    void *start_thread_via_dotnet, void *wait_thread_exit_via_dotnet,
                    void *get_read_audio_ptr, void *put_read_audio_ptr, uint32_t audio_read_buffer_size,
                    void *set_mega_dial_number, void *set_sip_authentication_username_password,
                    void *set_sip_custom_tags)
{
	DEVICE *d = calloc(1, sizeof *d);
	void *f[] = { open, close, reset, get_status, set_auto_answer_mode, dial, manual_receive,
	              get_read_image_ptr, put_read_image_ptr, get_write_image_ptr, put_write_image_ptr,
	              next_receive_transfer_page, end_send_transfer_page, release_holdup,
	              start_thread_via_dotnet, wait_thread_exit_via_dotnet, get_read_audio_ptr, put_read_audio_ptr };
	memcpy(d, f, sizeof f);
	d->audio_read_buffer_size = audio_read_buffer_size;
	d->set_mega_dial_number = set_mega_dial_number;
	d->set_sip_authentication_username_password = set_sip_authentication_username_password;
	d->set_sip_custom_tags = set_sip_custom_tags;
	d->fd = fd;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_FAX_DEVICES; i++)
		if (!devices[i]) {
			devices[i] = d;
			d = NULL;
			break;
		}
	pthread_mutex_unlock(&lock);
	free(d);
}

void remove_fax_device(FAX_DEVICE *fd)
{
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_FAX_DEVICES; i++)
		if (devices[i] && devices[i]->fd == fd) {
			free(devices[i]);
			devices[i] = NULL;
		}
	pthread_mutex_unlock(&lock);
}

void assign_fax_comm_status_delta_bits(FAX_COMM *fc, uint32_t bits) { fc->status_delta_bits = bits; }
void assign_fax_comm_wait_status_change_event(FAX_COMM *fc, void *event) { fc->wait_status_change_event = event; }
void assign_fax_comm_fax_device_ptr(FAX_COMM *fc, FAX_DEVICE *fd) { fc->fax_device_ptr = fd; }
void assign_fax_comm_transfer_image_ptr(FAX_COMM *fc, void *p) { fc->transfer_image_ptr = p; }

void assign_fax_device_active_fax_comm_ptr(FAX_DEVICE *fd, FAX_COMM *fc)
{
	pthread_mutex_lock(&lock);
	DEVICE *d = find_device(fd);
	if (d)
		d->active_fax_comm_ptr = fc;
	pthread_mutex_unlock(&lock);
}

void assign_fax_device_mode(FAX_DEVICE *fd, uint8_t mode) { fd->mode = mode; }

void assign_fax_device_audio_read_buffer_count(FAX_DEVICE *fd, uint32_t count)
{
	pthread_mutex_lock(&lock);
	DEVICE *d = find_device(fd);
	if (d)
		d->audio_read_buffer_count = count;
	pthread_mutex_unlock(&lock);
}

void fax_comm_memcpy(void *dst, const void *src, int count) { memcpy(dst, src, count); }

void call_thread_func(void (*thread_func)(void *), void *thread_param) { thread_func(thread_param); }

/* The fax server's side: DotFax's load ("") and unload ("/u") of the driver, which has nothing to
   set up (the plug-in registers its devices itself), and the fax comm interface */

uint32_t init_overlay(void *display_proc, void *app_void_ptr, const char *cmd_line) { return 0; }

/* The first device for NULL, else the one registered after fd. */
FAX_DEVICE *get_next_fax_device_ptr(FAX_DEVICE *fd)
{
	FAX_DEVICE *next = NULL;
	int found = fd == NULL;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAX_FAX_DEVICES && !next; i++)
		if (devices[i]) {
			if (found)
				next = devices[i]->fd;
			else
				found = devices[i]->fd == fd;
		}
	pthread_mutex_unlock(&lock);
	return next;
}

uint32_t fax_comm_open(FAX_DEVICE *fd, FAX_COMM **fc)
{
	pthread_mutex_lock(&lock);
	DEVICE *d = find_device(fd);
	pthread_mutex_unlock(&lock);
	*fc = NULL;
	if (!d)
		return FAX_DEVICE_NAME_NOT_REGISTERED;
	FAX_COMM *c = calloc(1, sizeof *c);
	uint32_t error = d->open(c, fd->fax_device_name);
	if (error)
		free(c);
	else
		*fc = c;
	return error;
}

void fax_comm_close(FAX_COMM *fc)
{
	DEVICE *d = comm_device(fc);
	if (d)
		d->close();
	free(fc);
}

void fax_comm_reset(FAX_COMM *fc) { comm_device(fc)->reset(); }
void fax_comm_set_auto_answer_mode(FAX_COMM *fc) { comm_device(fc)->set_auto_answer_mode(); }
void fax_comm_dial(FAX_COMM *fc, int dont_use_dial_prefix) { comm_device(fc)->dial(dont_use_dial_prefix); }
void fax_comm_manual_receive(FAX_COMM *fc) { comm_device(fc)->manual_receive(); }
void fax_comm_release_holdup(FAX_COMM *fc, int accept_call) { comm_device(fc)->release_holdup(accept_call); }

void fax_comm_get_status(FAX_COMM *fc, void *fax_status, uint32_t *audio_read_buffer_count)
{
	DEVICE *d = comm_device(fc);
	d->get_status(fax_status);
	*audio_read_buffer_count = d->audio_read_buffer_count;
}

uint32_t fax_comm_get_write_image_ptr(FAX_COMM *fc) { return comm_device(fc)->get_write_image_ptr(); }
void fax_comm_put_write_image_ptr(FAX_COMM *fc, uint32_t count) { comm_device(fc)->put_write_image_ptr(count); }
uint32_t fax_comm_get_read_image_ptr(FAX_COMM *fc) { return comm_device(fc)->get_read_image_ptr(); }
void fax_comm_put_read_image_ptr(FAX_COMM *fc, uint32_t count) { comm_device(fc)->put_read_image_ptr(count); }
void *get_transfer_image_ptr(FAX_COMM *fc) { return fc->transfer_image_ptr; }

void fax_comm_end_send_transfer_page(FAX_COMM *fc, int more_pages_to_follow, uint32_t page_line_count)
{
	comm_device(fc)->end_send_transfer_page(more_pages_to_follow, page_line_count);
}

void fax_comm_next_receive_transfer_page(FAX_COMM *fc) { comm_device(fc)->next_receive_transfer_page(); }
