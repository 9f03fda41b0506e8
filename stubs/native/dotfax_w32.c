/*
 * Stand-in for dotfax_w32.dll, DotFax's fax comm client (DOTFAX_W32_IMPORTS), through which
 * the fax server drives the fax drivers. fax_comm_link_interface links a driver by its name: its
 * library, the lib<name>.so beside this one (where DOTFAX_COMMUNICATOR has loaded it with the
 * kernel32 LoadLibrary stand-in), whose fax comm functions (get_next_fax_device_ptr,
 * fax_comm_open ... fax_comm_release_holdup, as the DOTFAX_PLUGIN driver stand-in offers them)
 * make the interface, and hands back its first device. Each call below goes to the function of
 * the interface it is given, or of the driver the device or comm block is from.
 *
 * convert is DotFax's page converter (DOTFAX_W32.convert): it reads a page, and a header to
 * lay over the page's top, through their read_image callbacks, decodes them (T.4 1-D MH, T.4 2-D
 * MR, T.6 MMR, or raw lines) with libtiff's fax codecs over an in-memory TIFF (a memfd), takes
 * each line to the output's width (cut or padded with white), doubles the lines of an input whose
 * duplicate_lines says so, encodes the page in the output's coding and writes it through
 * write_image, filling CVT_CONVERT_PROGRESS (lines out, libtiff's bad lines, status).
 */
#define _GNU_SOURCE /* dladdr, memfd_create */
#include <dlfcn.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <tiffio.h>
#include <unistd.h>

#define MAX_DRIVERS 8
#define MAX_FAX_COMMS 1024
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
/* FAX_IMAGE_TYPES */
#define TWO_D_HUFFMAN 0x2ull
#define T6 0x4ull
#define DPI_300H_300V 0x400ull
#define DPI_400H_400V 0x800ull
#define WIDTH_255_MM 0x1000ull
#define WIDTH_303_MM 0x2000ull
#define WIDTH_86_MM 0x20000ull
#define RAW 0x800000000ull
/* DOTFAX_MSG_CLASS (class DOT) ERR_IMAGE_LOAD_ERROR, ERR_IMAGE_SAVE_ERROR */
#define ERR_IMAGE_LOAD_ERROR 0x00010012u
#define ERR_IMAGE_SAVE_ERROR 0x00010013u
#define MAX_PAGE_LINES 65535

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

/* The page converter */

typedef int (*READ_IMAGE)(void *buffer, int buffer_size);
typedef int (*WRITE_IMAGE)(void *buffer, int buffer_count);

typedef struct {
	uint64_t image_types;
	READ_IMAGE read_image;
	int32_t duplicate_lines;
	uint32_t strip_line_count;
} CVT_CONVERT_INPUT;

typedef struct {
	uint32_t status, extended_error, output_line_count, error_count;
} CVT_CONVERT_PROGRESS;

/* Lines of width pels, a byte for 8 pels, 1 black, the first pel in the high bit. */
typedef struct {
	unsigned char *bits;
	int width;
	uint32_t lines, bad_lines;
} LINES;

/* As FAX_COMM_UTIL.get_image_width_pixels_and_dpi_from_image_types. */
static int width_of(uint64_t image_types)
{
	int width = image_types & WIDTH_303_MM ? 2432 : image_types & WIDTH_255_MM ? 2048 : image_types & WIDTH_86_MM ? 688 : 1728;
	return image_types & DPI_400H_400V ? width * 2 : image_types & DPI_300H_300V ? width * 3 / 2 : width;
}

static int warning(TIFF *tif, void *warned, const char *module, const char *fmt, va_list ap)
{
	*(int *) warned = 1;
	return 1;
}

/* A one-strip page TIFF in a memfd, in the coding the image types name, to write (warned NULL)
   or, once written, to read; a decoder's warnings then set *warned. */
static TIFF *page_tiff(int fd, uint64_t image_types, int width, uint32_t lines, int *warned)
{
	TIFFOpenOptions *options = TIFFOpenOptionsAlloc();
	if (warned)
		TIFFOpenOptionsSetWarningHandlerExtR(options, warning, warned);
	lseek(fd, 0, SEEK_SET);
	TIFF *tif = TIFFFdOpenExt(dup(fd), "page", warned ? "r" : "w", options);
	TIFFOpenOptionsFree(options);
	if (!warned) {
		TIFFSetField(tif, TIFFTAG_IMAGEWIDTH, width);
		TIFFSetField(tif, TIFFTAG_IMAGELENGTH, lines);
		TIFFSetField(tif, TIFFTAG_ROWSPERSTRIP, lines);
		TIFFSetField(tif, TIFFTAG_BITSPERSAMPLE, 1);
		TIFFSetField(tif, TIFFTAG_PHOTOMETRIC, PHOTOMETRIC_MINISWHITE);
		TIFFSetField(tif, TIFFTAG_COMPRESSION, image_types & T6 ? COMPRESSION_CCITTFAX4 : COMPRESSION_CCITTFAX3);
		if (!(image_types & T6))
			TIFFSetField(tif, TIFFTAG_GROUP3OPTIONS, image_types & TWO_D_HUFFMAN ? GROUP3OPT_2DENCODING : 0);
	}
	return tif;
}

/* An input's lines: its data read to the end and decoded, an MMR page ending where the decoder
   finds no more; each line twice when duplicate_lines says so. The line count, 0 for none. */
static uint32_t read_lines(const CVT_CONVERT_INPUT *input, int width, LINES *lines)
{
	int bytes = (width + 7) / 8, count, warned = 0, fd = memfd_create("page", 0);
	size_t size = 0;
	unsigned char *data = NULL;
	do {
		data = realloc(data, size + 65536);
		size += (count = input->read_image(data + size, 65536)) > 0 ? count : 0;
	} while (count > 0);
	lines->width = width;
	lines->bad_lines = 0;
	if (input->image_types & RAW) {
		lines->bits = data;
		lines->lines = size / bytes;
	} else {
		TIFF *tif = page_tiff(fd, input->image_types, width, MAX_PAGE_LINES, NULL);
		TIFFWriteRawStrip(tif, 0, data, size);
		TIFFClose(tif);
		free(data);
		tif = page_tiff(fd, input->image_types, width, 0, &warned);
		lines->bits = NULL;
		for (lines->lines = 0; lines->lines < MAX_PAGE_LINES; lines->lines++) {
			lines->bits = realloc(lines->bits, (lines->lines + 1) * bytes);
			if (TIFFReadScanline(tif, lines->bits + lines->lines * bytes, lines->lines, 0) != 1 || (warned && input->image_types & T6))
				break;
		}
		TIFFGetField(tif, TIFFTAG_BADFAXLINES, &lines->bad_lines);
		TIFFClose(tif);
	}
	close(fd);
	if (input->duplicate_lines) {
		lines->bits = realloc(lines->bits, lines->lines * 2 * bytes);
		for (uint32_t i = lines->lines; i-- > 0;) {
			memmove(lines->bits + 2 * i * bytes, lines->bits + i * bytes, bytes);
			memcpy(lines->bits + (2 * i + 1) * bytes, lines->bits + i * bytes, bytes);
		}
		lines->lines *= 2;
	}
	return lines->lines;
}

/* The page encoded as the image types say (raw lines for RAW) and written; 0 if write_image
   took less than it was given. */
static int write_lines(WRITE_IMAGE write_image, uint64_t image_types, const LINES *page)
{
	int bytes = (page->width + 7) / 8, fd = memfd_create("page", 0), dummy, count = 1;
	unsigned char *data = page->bits;
	tmsize_t size = (tmsize_t) page->lines * bytes;
	if (!(image_types & RAW)) {
		TIFF *tif = page_tiff(fd, image_types, page->width, page->lines, NULL);
		for (uint32_t i = 0; i < page->lines; i++)
			TIFFWriteScanline(tif, page->bits + i * bytes, i, 0);
		TIFFClose(tif);
		tif = page_tiff(fd, image_types, page->width, 0, &dummy);
		data = malloc(size = TIFFRawStripSize(tif, 0));
		TIFFReadRawStrip(tif, 0, data, size);
		TIFFClose(tif);
	}
	close(fd);
	for (tmsize_t done = 0; done < size && count > 0; done += count)
		count = write_image(data + done, size - done);
	if (data != page->bits)
		free(data);
	return count > 0;
}

/* The page's lines are image_width_pixels pels (as its types say), the header's and the output's as
   theirs say. */
uint32_t convert(CVT_CONVERT_PROGRESS *progress, uint32_t image_width_pixels, uint64_t out_image_types, WRITE_IMAGE write_image,
                 const CVT_CONVERT_INPUT *header_convert_input, const CVT_CONVERT_INPUT *page_convert_input)
{
	LINES header = { 0 }, page = { 0 }, out = { 0 };
	int bytes;
	memset(progress, 0, sizeof *progress);
	if (!read_lines(page_convert_input, image_width_pixels, &page)
	  || (header_convert_input && !read_lines(header_convert_input, width_of(header_convert_input->image_types), &header)))
		progress->status = ERR_IMAGE_LOAD_ERROR;
	else {
		out.width = width_of(out_image_types);
		out.lines = page.lines;
		out.bits = calloc(out.lines, bytes = (out.width + 7) / 8);
		for (uint32_t i = 0; i < out.lines; i++) {
			unsigned char *line = out.bits + i * bytes;
			int page_bytes = (page.width + 7) / 8, header_bytes = (header.width + 7) / 8;
			memcpy(line, page.bits + i * page_bytes, page_bytes < bytes ? page_bytes : bytes);
			for (int j = 0; i < header.lines && j < bytes && j < header_bytes; j++)
				line[j] |= header.bits[i * header_bytes + j];
		}
		progress->output_line_count = out.lines;
		progress->error_count = page.bad_lines + header.bad_lines;
		if (!write_lines(write_image, out_image_types, &out))
			progress->status = ERR_IMAGE_SAVE_ERROR;
	}
	free(header.bits);
	free(page.bits);
	free(out.bits);
	return progress->status;
}
