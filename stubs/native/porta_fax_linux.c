/*
 * Stand-in for the PortaFax engine (porta_fax_linux.so, loaded by PORTA_FAX through
 * LINUX_INTEROP) and for a remote fax machine, both on 127.0.0.1. Built as libporta_fax_linux.so.
 *
 * There is no SIP, T.38 or modem here. Engine and remote talk over TCP in framed messages
 * ([type][length, 4 bytes big-endian][payload]):
 *   'I' invite (request URI, from, to, call id: four NUL-ended strings)   'A' answer
 *   'B' refused (2 bytes SIP code, then the reason)   'F' a T.30 frame [0xFF, 0x13, FCF, FIF...]
 *   'D' page data   'E' end of page (1 byte: 1 more pages follow, 0 last page)   'M' MCF   'X' DCN
 * The engine side follows the order the host (DOTFAX_PORTA_FAX_SESSION) expects: the send
 * callback before any signal, status through read_session_status, the remote's NSF/CSI/DIS
 * through read_received_t30_frame, NEED_SEND_IMAGE_DATA for page data and -1/-2 page ends, and at
 * the end NEED_START_SESSION_END then, once the host starts the end, NEED_SESSION_CLOSE. An
 * offered call is held up (NEED_RELEASE_HOLDUP) until the host answers or rejects it.
 *
 * The remote fax machine (porta_fax_remote_*): it answers calls on its own port and keeps each
 * fax it is sent as a TIFF (one strip a page, in the coding and resolution of the call's DCS) in
 * its folder, treats a dialled number starting "486" as busy and "603" as declining, and offers
 * the pages of a TIFF to the engine on request.
 * Its T.30 frames, which the tests check: CSI from its station id, NSF and DIS below.
 * Its DCS is a sketch: the first FIF byte names the coding (1 T.4 1D, 2 T.4 2D, 4 T.6), the
 * second the vertical resolution (0 standard, 1 fine, 2 400 lines), from the host image type.
 */
#define _GNU_SOURCE /* memfd_create */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <tiffio.h>
#include <time.h>
#include <unistd.h>

/* ACTIONS */
#define STATUS_CHANGED 0x1
#define NEED_SEND_IMAGE_DATA 0x2
#define HAVE_RECEIVE_IMAGE_DATA 0x4
#define HAVE_RECEIVED_T30_FRAME 0x20
#define HAVE_DEBUG_DATA 0x40
#define NEED_RELEASE_HOLDUP 0x80
#define NEED_START_SESSION_END 0x100
#define NEED_SESSION_CLOSE 0x200
/* PORTA_FAX_STATUS_DELTA_BITS */
#define D_PROTOCOL_STATE 0x1
#define D_BAUD_RATE 0x2
#define D_PAGE_NUMBER 0x4
#define D_CONNECT_SECONDS 0x8
#define D_DIAL_SECONDS 0x10
#define D_CURRENT_IMAGE_TYPE 0x20
#define D_CURRENT_TRANSFER_TYPE 0x40
#define D_MODE 0x100
#define D_ERROR_CODE 0x200
#define D_IMAGE_PAGE_BYTES_SENT 0x800
/* PORTA_FAX_STATUS_MODES */
#define LOW_LEVEL_FINISHED 0x4
#define HIGH_LEVEL_FINISHED 0x8
/* PROTOCOL_STATE */
#define PS_HANGUP 0
#define PS_DIALED_OUT 1
#define PS_T30 8
/* IMAGE_TYPES */
#define IT_HUFFMAN 0x1
#define IT_TWO_D 0x2
#define IT_T6 0x4
#define IT_CODINGS (IT_HUFFMAN | IT_TWO_D | IT_T6)
#define IT_A4 0x40000
#define IT_VERT_RES 0x380000
#define IT_HI_VERT_RES 0x1C00000
#define IT_PAGES 0x1FFF0000
#define TT_T38 0x1
/* T30_FRAME_ID */
#define FCF_DIS 0x80
#define FCF_CSI 0x40
#define FCF_NSF 0x20
#define FCF_DCS 0x82
#define FCF_TSI 0x42
#define FCF_SUB 0xC2
#define DEBUG_T30 0x4
/* The engine's error codes (class 0x119, as the host's own codes). */
#define PF_ERR_NO_ANSWER 0x01190001
#define PF_ERR_BUSY 0x01190002
#define PF_ERR_REFUSED 0x01190003
#define PF_ERR_CONNECTION_LOST 0x01190004

typedef struct {
	uint32_t send_device_count, receive_device_count, send_and_receive_device_count;
	uint32_t audio_read_buffer_size, sip_port_number;
	int32_t allowed_transfer_types, allowed_image_types;
	char *local_ip_address_str, *sip_domain_str, *sip_phone_number_str, *sip_registrar_str;
	char *sip_registrar_user_name_str, *sip_registrar_password_str, *sip_registrar_aor_str;
	void *root_sip_remote_ptr, *first_call_sip_remote_ptr, *call_progress_settings_ptr;
	struct { uint32_t count; void *ptr; } tones[9];
} PF_CONFIG;

typedef struct {
	char *ip_address_str, *user_name_str, *password_str, *serial_number_str;
	void *next_sip_remote_ptr;
} PF_SIP_REMOTE;

#define PARAM_STRINGS 11
typedef struct {
	int32_t allowed_transfer_types, allowed_image_types, host_image_type;
	void *allowed_image_types_array;
	uint32_t allowed_image_types_array_length;
	int32_t do_authentication_holdup;
	/* device_name, call_id, referred_by, from, to, request_uri, diversion, identity, user, password, custom tags */
	char *str[PARAM_STRINGS];
} PF_PARAMS;
enum { P_DEVICE, P_CALL_ID, P_REFERRED_BY, P_FROM, P_TO, P_REQUEST_URI };

typedef struct {
	uint32_t status_delta_bits;
	uint8_t mode, protocol_state;
	uint32_t baud_rate, highest_image_rate, lowest_image_rate, page_number;
	uint32_t error_code, extended_error_code, connect_seconds, dial_seconds;
	int32_t current_image_type, current_transfer_type;
	uint32_t current_audio_type, image_page_bytes_sent;
	uint32_t v21_frame_error_count, ecm_frame_error_count, rtn_count, rtp_count;
} PF_STATUS;

typedef uint32_t (*START_RECEIVE_CB)(void *pf, void *params, void **ph);
typedef uint32_t (*START_SEND_CB)(void *pf, void *params, void *ph);
typedef int (*GET_OPTIONAL_FRAME_CB)(void *ph, int frame_id, void *frame);
typedef void (*SIGNAL_CB)(void *ph, uint32_t action);
typedef void (*SHUTDOWN_CB)(void);

typedef struct item { struct item *next; int len; int end_of_page; uint32_t lines; unsigned char data[]; } ITEM;
typedef struct { ITEM *head, *tail; } QUEUE;

typedef struct session {
	pthread_mutex_t lock;
	pthread_cond_t cond;
	void *ph;
	PF_PARAMS params;
	int params_locked;
	PF_STATUS status;
	int fd, incoming, released, rejected, closing, host_ending;
	int pages_ended, pages_acked, last_page_ended;
	uint32_t reject_code;
	char reject_str[64];
	pthread_t thread;
	int thread_started;
	QUEUE frames, rx, debug;
	uint32_t page_bytes, page_lines, eol_zeros;
	time_t start_time;
} SESSION;

static struct {
	PF_CONFIG config;
	START_RECEIVE_CB start_receive;
	START_SEND_CB start_send;
	GET_OPTIONAL_FRAME_CB get_optional_frame;
	SIGNAL_CB signal;
	int listen_fd;
	pthread_t listen_thread;
	pthread_mutex_t lock;
	QUEUE debug;
} engine = { .listen_fd = -1, .lock = PTHREAD_MUTEX_INITIALIZER };

/* ---- small helpers ---- */

static char *dup_str(const char *s) { return s ? strdup(s) : NULL; }

static void queue_put(QUEUE *q, const void *data, int len, int end_of_page, uint32_t lines)
{
	ITEM *it = calloc(1, sizeof(ITEM) + (len > 0 ? len : 0));
	if (len > 0) memcpy(it->data, data, len);
	it->len = len; it->end_of_page = end_of_page; it->lines = lines;
	if (q->tail) q->tail->next = it; else q->head = it;
	q->tail = it;
}

static ITEM *queue_get(QUEUE *q)
{
	ITEM *it = q->head;
	if (it && !(q->head = it->next)) q->tail = NULL;
	return it;
}

static void queue_free(QUEUE *q)
{
	ITEM *it;
	while ((it = queue_get(q)) != NULL) free(it);
}

static int send_all(int fd, const void *data, size_t len)
{
	const char *p = data;
	while (len > 0) {
		ssize_t n = send(fd, p, len, MSG_NOSIGNAL);
		if (n <= 0) return -1;
		p += n; len -= n;
	}
	return 0;
}

static int recv_all(int fd, void *data, size_t len)
{
	char *p = data;
	while (len > 0) {
		ssize_t n = recv(fd, p, len, 0);
		if (n <= 0) return -1;
		p += n; len -= n;
	}
	return 0;
}

static int send_msg(int fd, char type, const void *data, uint32_t len)
{
	unsigned char head[5] = { (unsigned char) type, len >> 24, len >> 16, len >> 8, len };
	if (send_all(fd, head, 5) < 0) return -1;
	return len ? send_all(fd, data, len) : 0;
}

/* Reads one message; *data is malloc'ed (NUL-ended) and the caller frees it. */
static int recv_msg(int fd, char *type, unsigned char **data, uint32_t *len)
{
	unsigned char head[5];
	*type = 0; *data = NULL; *len = 0;
	if (recv_all(fd, head, 5) < 0) return -1;
	*type = head[0];
	*len = ((uint32_t) head[1] << 24) | (head[2] << 16) | (head[3] << 8) | head[4];
	*data = malloc(*len + 1);
	(*data)[*len] = 0;
	if (*len && recv_all(fd, *data, *len) < 0) { free(*data); *data = NULL; return -1; }
	return 0;
}

static int send_frame(int fd, int fcf, const void *fif, int fif_len)
{
	unsigned char frame[3 + 256] = { 0xFF, 0x13, (unsigned char) fcf };
	memcpy(frame + 3, fif, fif_len);
	return send_msg(fd, 'F', frame, 3 + fif_len);
}

/* An identity field: 20 characters, last character first, padded with spaces. */
static void backwards_id(unsigned char *dest, const char *id, uint32_t count)
{
	size_t len = id ? strlen(id) : 0;
	for (uint32_t i = 0; i < count; i++)
		dest[i] = i < len ? (unsigned char) id[len - 1 - i] : ' ';
}

static int connect_to(const char *address, int default_port)
{
	char host[256];
	int port = default_port;
	const char *colon;
	struct sockaddr_in sa = { .sin_family = AF_INET };
	int fd;

	if (!address || !*address) return -1;
	if (!strncmp(address, "sip:", 4)) address += 4;
	if ((colon = strchr(address, '@')) != NULL) address = colon + 1;
	snprintf(host, sizeof host, "%s", address);
	if ((colon = strchr(host, ':')) != NULL) { port = atoi(colon + 1); *(char *) colon = 0; }
	if (inet_pton(AF_INET, host, &sa.sin_addr) != 1 || port <= 0) return -1;
	sa.sin_port = htons(port);
	if ((fd = socket(AF_INET, SOCK_STREAM, 0)) < 0) return -1;
	if (connect(fd, (struct sockaddr *) &sa, sizeof sa) < 0) { close(fd); return -1; }
	return fd;
}

static int listen_on(const char *ip, int port, int *bound_port)
{
	struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons(port) };
	socklen_t sl = sizeof sa;
	int fd, one = 1;

	if (inet_pton(AF_INET, ip && *ip ? ip : "127.0.0.1", &sa.sin_addr) != 1) return -1;
	if ((fd = socket(AF_INET, SOCK_STREAM, 0)) < 0) return -1;
	setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	if (bind(fd, (struct sockaddr *) &sa, sizeof sa) < 0 || listen(fd, 8) < 0) { close(fd); return -1; }
	getsockname(fd, (struct sockaddr *) &sa, &sl);
	if (bound_port) *bound_port = ntohs(sa.sin_port);
	return fd;
}

/* Scan lines of T.4 data: its EOL codes (eleven 0 bits, then a 1), MSB first. *zeros carries
 * the run of 0 bits from one piece of a page to the next. */
static uint32_t count_eols(const unsigned char *data, int len, uint32_t *zeros)
{
	uint32_t lines = 0;
	for (int i = 0; i < len; i++)
		for (int bit = 7; bit >= 0; bit--) {
			if (data[i] & (1 << bit)) { if (*zeros >= 11) lines++; *zeros = 0; }
			else (*zeros)++;
		}
	return lines;
}

/* ---- engine: signals, status and debug text ---- */

static void engine_debug(SESSION *s, const char *format, ...)
{
	char line[512];
	va_list ap;
	va_start(ap, format);
	vsnprintf(line, sizeof line, format, ap);
	va_end(ap);
	if (s) {
		void *ph;
		pthread_mutex_lock(&s->lock);
		queue_put(&s->debug, line, strlen(line), 0, 0);
		ph = s->ph;
		pthread_mutex_unlock(&s->lock);
		if (ph) engine.signal(ph, HAVE_DEBUG_DATA);
	} else {
		pthread_mutex_lock(&engine.lock);
		queue_put(&engine.debug, line, strlen(line), 0, 0);
		pthread_mutex_unlock(&engine.lock);
		if (engine.signal) engine.signal(NULL, HAVE_DEBUG_DATA);
	}
}

static void session_signal(SESSION *s, uint32_t action)
{
	void *ph;
	pthread_mutex_lock(&s->lock);
	ph = s->closing ? NULL : s->ph;
	pthread_mutex_unlock(&s->lock);
	if (ph) engine.signal(ph, action);
}

static void set_protocol_state(SESSION *s, int state)
{
	pthread_mutex_lock(&s->lock);
	s->status.protocol_state = state;
	s->status.status_delta_bits |= D_PROTOCOL_STATE;
	if (state == PS_T30) {
		s->status.connect_seconds = (uint32_t) (time(NULL) - s->start_time);
		s->status.baud_rate = s->status.highest_image_rate = 14400;
		s->status.lowest_image_rate = 2400;
		s->status.page_number = 1;
		s->status.status_delta_bits |= D_CONNECT_SECONDS | D_BAUD_RATE | D_PAGE_NUMBER;
	}
	pthread_mutex_unlock(&s->lock);
	session_signal(s, STATUS_CHANGED);
}

/* The call is over: error code (0 when it went well) and, once the host has all the data it
 * was sent, NEED_START_SESSION_END. */
static void end_call(SESSION *s, uint32_t error_code)
{
	pthread_mutex_lock(&s->lock);
	while (s->rx.head && !s->closing && !s->host_ending)
		pthread_cond_wait(&s->cond, &s->lock);
	if (error_code && !s->status.error_code) {
		s->status.error_code = error_code;
		s->status.status_delta_bits |= D_ERROR_CODE;
	}
	s->status.protocol_state = PS_HANGUP;
	s->status.mode |= LOW_LEVEL_FINISHED | HIGH_LEVEL_FINISHED;
	s->status.status_delta_bits |= D_PROTOCOL_STATE | D_MODE;
	pthread_mutex_unlock(&s->lock);
	session_signal(s, STATUS_CHANGED | NEED_START_SESSION_END);
}

/* The host image type: the first page type allowed by the session, else by the config, else A4;
 * the line coding: the first the config allows, else T.4 1D. */
static void negotiate(SESSION *s, int coding)
{
	int32_t pages = s->params.allowed_image_types & IT_PAGES;
	if (!pages) pages = engine.config.allowed_image_types & IT_PAGES;
	if (!coding) coding = engine.config.allowed_image_types & IT_CODINGS;
	pthread_mutex_lock(&s->lock);
	s->params.host_image_type = pages ? (pages & -pages) : IT_A4;
	s->status.current_image_type = s->params.host_image_type | (coding ? (coding & -coding) : IT_HUFFMAN);
	s->status.current_transfer_type = TT_T38;
	s->status.status_delta_bits |= D_CURRENT_IMAGE_TYPE | D_CURRENT_TRANSFER_TYPE;
	pthread_mutex_unlock(&s->lock);
}

static void send_host_frame(SESSION *s, int frame_id, int fcf)
{
	unsigned char frame[3 + 256];
	int len = s->ph ? engine.get_optional_frame(s->ph, frame_id, frame) : 0;
	if (len > 3) send_frame(s->fd, fcf, frame + 3, len - 3);
}

static void queue_frame(SESSION *s, const unsigned char *frame, uint32_t len)
{
	pthread_mutex_lock(&s->lock);
	queue_put(&s->frames, frame, len, 0, 0);
	pthread_mutex_unlock(&s->lock);
	session_signal(s, HAVE_RECEIVED_T30_FRAME);
}

/* ---- engine: an outgoing call ---- */

static void *send_thread(void *arg)
{
	SESSION *s = arg;
	PF_SIP_REMOTE *remote = engine.config.root_sip_remote_ptr;
	static const int invite_fields[] = { P_REQUEST_URI, P_FROM, P_TO, P_CALL_ID };
	unsigned char *data, invite[1024];
	uint32_t len, n = 0;
	char type;
	int done = 0;

	set_protocol_state(s, PS_DIALED_OUT);
	engine_debug(s, "dialing %s through %s", s->params.str[P_REQUEST_URI], remote ? remote->ip_address_str : "(no SIP remote)");
	if ((s->fd = connect_to(remote ? remote->ip_address_str : NULL, 5060)) < 0) {
		engine_debug(s, "no answer");
		end_call(s, PF_ERR_NO_ANSWER);
		return NULL;
	}
	for (int i = 0; i < 4; i++)
		n += snprintf((char *) invite + n, sizeof invite - n, "%s", s->params.str[invite_fields[i]] ? s->params.str[invite_fields[i]] : "") + 1;
	send_msg(s->fd, 'I', invite, n);
	if (recv_msg(s->fd, &type, &data, &len) < 0 || type != 'A') {
		uint32_t code = (len >= 2 && type == 'B') ? (data[0] << 8 | data[1]) : 0;
		engine_debug(s, "call refused: SIP %u %s", code, len > 2 && type == 'B' ? (char *) data + 2 : "");
		free(data);
		end_call(s, code == 486 ? PF_ERR_BUSY : PF_ERR_REFUSED);
		return NULL;
	}
	free(data);
	pthread_mutex_lock(&s->lock);
	s->status.dial_seconds = (uint32_t) (time(NULL) - s->start_time);
	s->status.status_delta_bits |= D_DIAL_SECONDS;
	pthread_mutex_unlock(&s->lock);
	set_protocol_state(s, PS_T30);
	send_host_frame(s, FCF_NSF, FCF_NSF);
	send_host_frame(s, FCF_SUB, FCF_SUB);
	send_host_frame(s, FCF_TSI, FCF_TSI);
	while (!done && recv_msg(s->fd, &type, &data, &len) == 0) {
		if (type == 'F') {
			queue_frame(s, data, len);
			if (len >= 3 && (data[2] & ~1) == FCF_DIS) {
				unsigned char dcs[3] = { 0 };
				negotiate(s, 0);
				dcs[0] = s->status.current_image_type & IT_CODINGS;
				dcs[1] = s->params.host_image_type & IT_HI_VERT_RES ? 2 : s->params.host_image_type & IT_VERT_RES ? 1 : 0;
				send_frame(s->fd, FCF_DCS, dcs, sizeof dcs);
				session_signal(s, STATUS_CHANGED | NEED_SEND_IMAGE_DATA);
			}
		} else if (type == 'M') {
			pthread_mutex_lock(&s->lock);
			s->status.page_number++;
			s->status.status_delta_bits |= D_PAGE_NUMBER;
			done = ++s->pages_acked == s->pages_ended && s->last_page_ended;
			pthread_mutex_unlock(&s->lock);
			engine_debug(s, "MCF page %d", s->pages_acked);
			session_signal(s, STATUS_CHANGED);
		}
		free(data);
	}
	if (done)
		send_msg(s->fd, 'X', NULL, 0);
	end_call(s, done ? 0 : PF_ERR_CONNECTION_LOST);
	return NULL;
}

/* ---- engine: an incoming call ---- */

static void *receive_thread(void *arg)
{
	SESSION *s = arg;
	unsigned char *data, dis[] = { 0x00, 0xC6, 0x88 };
	uint32_t len;
	char type;
	int more = 1;

	session_signal(s, NEED_RELEASE_HOLDUP);
	pthread_mutex_lock(&s->lock);
	while (!s->released && !s->rejected && !s->closing)
		pthread_cond_wait(&s->cond, &s->lock);
	pthread_mutex_unlock(&s->lock);
	if (!s->released) {
		unsigned char refuse[66] = { s->reject_code >> 8, s->reject_code };
		snprintf((char *) refuse + 2, 64, "%s", s->reject_str);
		send_msg(s->fd, 'B', refuse, 2 + strlen((char *) refuse + 2));
		end_call(s, PF_ERR_REFUSED);
		return NULL;
	}
	send_msg(s->fd, 'A', NULL, 0);
	negotiate(s, 0);
	set_protocol_state(s, PS_T30);
	send_host_frame(s, FCF_NSF, FCF_NSF);
	send_host_frame(s, FCF_CSI, FCF_CSI);
	send_frame(s->fd, FCF_DIS, dis, sizeof dis);
	while (more && recv_msg(s->fd, &type, &data, &len) == 0 && !s->host_ending) {
		if (type == 'F') {
			if (len >= 4 && (data[2] & ~1) == FCF_DCS && (data[3] & IT_CODINGS))
				negotiate(s, data[3] & IT_CODINGS);
			queue_frame(s, data, len);
			session_signal(s, STATUS_CHANGED);
		} else if (type == 'D') {
			pthread_mutex_lock(&s->lock);
			queue_put(&s->rx, data, len, 0, count_eols(data, len, &s->eol_zeros));
			pthread_mutex_unlock(&s->lock);
			session_signal(s, HAVE_RECEIVE_IMAGE_DATA);
		} else if (type == 'E') {
			more = len > 0 && data[0];
			engine_debug(s, "end of page %u", s->status.page_number);
			pthread_mutex_lock(&s->lock);
			queue_put(&s->rx, NULL, 0, 1, 0);
			s->eol_zeros = 0;
			pthread_mutex_unlock(&s->lock);
			session_signal(s, HAVE_RECEIVE_IMAGE_DATA);
			/* The page is confirmed once the host has read it to its end. */
			pthread_mutex_lock(&s->lock);
			while (s->rx.head && !s->closing && !s->host_ending)
				pthread_cond_wait(&s->cond, &s->lock);
			s->status.page_number++;
			s->status.status_delta_bits |= D_PAGE_NUMBER;
			pthread_mutex_unlock(&s->lock);
			session_signal(s, STATUS_CHANGED);
			send_msg(s->fd, 'M', NULL, 0);
		} else if (type == 'X') {
			more = 0;
		}
		free(data);
	}
	if (!more && recv_msg(s->fd, &type, &data, &len) == 0)
		free(data);
	end_call(s, more ? PF_ERR_CONNECTION_LOST : 0);
	return NULL;
}

static SESSION *new_session(void)
{
	SESSION *s = calloc(1, sizeof(SESSION));
	pthread_mutex_init(&s->lock, NULL);
	pthread_cond_init(&s->cond, NULL);
	s->fd = -1;
	s->start_time = time(NULL);
	return s;
}

static void free_session(SESSION *s)
{
	if (s->fd >= 0) close(s->fd);
	for (int i = 0; i < PARAM_STRINGS; i++) free(s->params.str[i]);
	queue_free(&s->frames);
	queue_free(&s->rx);
	queue_free(&s->debug);
	pthread_mutex_destroy(&s->lock);
	pthread_cond_destroy(&s->cond);
	free(s);
}

static void *listen_thread(void *arg)
{
	int fd;
	while ((fd = accept(engine.listen_fd, NULL, NULL)) >= 0) {
		SESSION *s = new_session();
		unsigned char *data;
		uint32_t len, i = 0;
		char type;
		void *ph = NULL;
		const char *field[4];

		s->fd = fd;
		s->incoming = 1;
		if (recv_msg(fd, &type, &data, &len) < 0 || type != 'I') {
			free(data);
			free_session(s);
			continue;
		}
		for (int f = 0; f < 4; f++) {
			field[f] = i < len ? (char *) data + i : "";
			i += strlen(field[f]) + 1;
		}
		s->params.str[P_REQUEST_URI] = dup_str(field[0]);
		s->params.str[P_FROM] = dup_str(field[1]);
		s->params.str[P_TO] = dup_str(field[2]);
		s->params.str[P_CALL_ID] = dup_str(field[3]);
		s->params.str[P_DEVICE] = dup_str("PORTA_FAX");
		s->params.allowed_transfer_types = engine.config.allowed_transfer_types;
		s->params.allowed_image_types = engine.config.allowed_image_types;
		free(data);
		engine_debug(NULL, "call from %s to %s", s->params.str[P_FROM], s->params.str[P_REQUEST_URI]);
		if (engine.start_receive(s, &s->params, &ph) != 0 || ph == NULL) {
			unsigned char refuse[] = { 480 >> 8, 480 & 0xFF, 'N', 'o', ' ', 'p', 'o', 'r', 't' };
			engine_debug(NULL, "call refused by the host");
			send_msg(fd, 'B', refuse, sizeof refuse);
			free_session(s);
			continue;
		}
		pthread_mutex_lock(&s->lock);
		s->ph = ph;
		s->thread_started = pthread_create(&s->thread, NULL, receive_thread, s) == 0;
		pthread_mutex_unlock(&s->lock);
	}
	return NULL;
}

/* ---- engine exports ---- */

uint32_t init_porta_fax(PF_CONFIG *config, void **pfi, void **pgi, uint32_t *extended_error_code,
                        START_RECEIVE_CB start_receive, START_SEND_CB start_send,
                        GET_OPTIONAL_FRAME_CB get_optional_frame, SIGNAL_CB signal,
                        void *firewall_name, void *sip_remote_ip_address_changed)
{
	int port;
	engine.config = *config;
	engine.start_receive = start_receive;
	engine.start_send = start_send;
	engine.get_optional_frame = get_optional_frame;
	engine.signal = signal;
	*pfi = *pgi = &engine;
	*extended_error_code = 0;
	if (config->receive_device_count + config->send_and_receive_device_count > 0) {
		if ((engine.listen_fd = listen_on(config->local_ip_address_str, config->sip_port_number, &port)) < 0)
			return PF_ERR_NO_ANSWER;
		pthread_create(&engine.listen_thread, NULL, listen_thread, NULL);
		engine_debug(NULL, "taking calls on %s:%d", config->local_ip_address_str ? config->local_ip_address_str : "127.0.0.1", port);
	}
	return 0;
}

void shutdown_porta_fax(SHUTDOWN_CB done)
{
	if (engine.listen_fd >= 0) {
		shutdown(engine.listen_fd, SHUT_RDWR);
		close(engine.listen_fd);
		pthread_join(engine.listen_thread, NULL);
		engine.listen_fd = -1;
	}
	done();
}

void close_porta_fax(void)
{
	queue_free(&engine.debug);
	engine.signal = NULL;
}

uint32_t start_send_session(void *ph, PF_PARAMS *params, uint32_t *extended_error_code, int do_host_audio)
{
	SESSION *s = new_session();
	uint32_t result;

	s->params = *params;
	for (int i = 0; i < PARAM_STRINGS; i++) s->params.str[i] = dup_str(params->str[i]);
	s->params.allowed_image_types_array = NULL;
	s->params.allowed_image_types_array_length = 0;
	if (!s->params.str[P_DEVICE]) s->params.str[P_DEVICE] = dup_str("PORTA_FAX");
	*extended_error_code = 0;
	if ((result = engine.start_send(s, &s->params, ph)) != 0) {
		free_session(s);
		return result;
	}
	s->ph = ph;
	s->thread_started = pthread_create(&s->thread, NULL, send_thread, s) == 0;
	return 0;
}

void read_session_status(SESSION *s, PF_STATUS *status)
{
	pthread_mutex_lock(&s->lock);
	*status = s->status;
	s->status.status_delta_bits = 0;
	pthread_mutex_unlock(&s->lock);
}

void release_holdup(SESSION *s, uint32_t extended_error_code, uint32_t mode, uint32_t count, void *fragments)
{
	pthread_mutex_lock(&s->lock);
	s->released = 1;
	pthread_cond_broadcast(&s->cond);
	pthread_mutex_unlock(&s->lock);
}

void reject_holdup_with_sip_error(SESSION *s, uint32_t extended_error_code, uint32_t count, void *fragments,
                                  uint32_t sip_code, const char *sip_str)
{
	pthread_mutex_lock(&s->lock);
	s->rejected = 1;
	s->reject_code = sip_code ? sip_code : 603;
	snprintf(s->reject_str, sizeof s->reject_str, "%s", sip_str ? sip_str : "Decline");
	pthread_cond_broadcast(&s->cond);
	pthread_mutex_unlock(&s->lock);
}

int read_audio_data(SESSION *s, void *buffer, int size) { return 0; }
int write_audio_data(SESSION *s, void *buffer, int count) { return count; }

/* Page data as it came; -1 once at the end of each page, with its scan line count. While more
 * is waiting, HAVE_RECEIVE_IMAGE_DATA is signalled again. */
int read_image_data(SESSION *s, unsigned char *buffer, int size, uint32_t *lines, uint32_t *bad_lines)
{
	ITEM *it;
	int n = 0, more;
	pthread_mutex_lock(&s->lock);
	*lines = *bad_lines = 0;
	if ((it = s->rx.head) != NULL) {
		if (it->end_of_page) {
			queue_get(&s->rx);
			*lines = s->page_lines;
			s->page_lines = 0;
			free(it);
			n = -1;
		} else {
			n = it->len < size ? it->len : size;
			memcpy(buffer, it->data, n);
			memmove(it->data, it->data + n, it->len - n);
			if ((it->len -= n) == 0) {
				s->page_lines += it->lines;
				free(queue_get(&s->rx));
			}
		}
		pthread_cond_broadcast(&s->cond);
	}
	more = s->rx.head != NULL;
	pthread_mutex_unlock(&s->lock);
	if (more)
		session_signal(s, HAVE_RECEIVE_IMAGE_DATA);
	return n;
}

/* Takes up to 16 KB a call and asks for the rest; a NULL buffer ends the page (-1 more pages
 * follow, -2 the last). */
int write_image_data(SESSION *s, const void *buffer, int count)
{
	int n;
	if (!buffer) {
		unsigned char more = count == -1;
		pthread_mutex_lock(&s->lock);
		s->pages_ended++;
		s->last_page_ended = !more;
		s->page_bytes = 0;
		pthread_mutex_unlock(&s->lock);
		send_msg(s->fd, 'E', &more, 1);
		return 0;
	}
	n = count > 16384 ? 16384 : count;
	if (s->fd < 0 || send_msg(s->fd, 'D', buffer, n) < 0)
		return 0;
	pthread_mutex_lock(&s->lock);
	s->status.image_page_bytes_sent = s->page_bytes += n;
	s->status.status_delta_bits |= D_IMAGE_PAGE_BYTES_SENT;
	pthread_mutex_unlock(&s->lock);
	if (n < count)
		session_signal(s, NEED_SEND_IMAGE_DATA);
	return n;
}

/* The host starts the end: the call is dropped if still up, and the session may be closed. */
void start_end_session(SESSION *s, uint32_t extended_error_code)
{
	pthread_mutex_lock(&s->lock);
	if (s->fd >= 0 && !(s->status.mode & HIGH_LEVEL_FINISHED))
		shutdown(s->fd, SHUT_RDWR);
	s->host_ending = 1;
	s->rejected |= !s->released;
	pthread_cond_broadcast(&s->cond);
	pthread_mutex_unlock(&s->lock);
	if (s->thread_started && !pthread_equal(pthread_self(), s->thread)) {
		pthread_join(s->thread, NULL);
		s->thread_started = 0;
	}
	session_signal(s, NEED_SESSION_CLOSE);
}

void close_session(SESSION *s)
{
	pthread_mutex_lock(&s->lock);
	s->closing = 1;
	if (s->fd >= 0) shutdown(s->fd, SHUT_RDWR);
	pthread_cond_broadcast(&s->cond);
	pthread_mutex_unlock(&s->lock);
	if (s->thread_started)
		pthread_join(s->thread, NULL);
	free_session(s);
}

int read_received_t30_frame(SESSION *s, void *buffer, int size)
{
	ITEM *it;
	int n = 0;
	pthread_mutex_lock(&s->lock);
	if ((it = queue_get(&s->frames)) != NULL) {
		n = it->len < size ? it->len : size;
		memcpy(buffer, it->data, n);
		free(it);
	}
	pthread_mutex_unlock(&s->lock);
	return n;
}

int start_and_read_full_debug_data(SESSION *s, char *buffer, int size, uint32_t *type, uint32_t *msec)
{
	pthread_mutex_t *lock = s ? &s->lock : &engine.lock;
	ITEM *it;
	int n = 0;
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	*type = DEBUG_T30;
	*msec = (uint32_t) (ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
	pthread_mutex_lock(lock);
	if ((it = queue_get(s ? &s->debug : &engine.debug)) != NULL) {
		n = it->len < size ? it->len : size;
		memcpy(buffer, it->data, n);
		free(it);
	}
	pthread_mutex_unlock(lock);
	return n;
}

void *get_locked_session_params_ptr(SESSION *s)
{
	pthread_mutex_lock(&s->lock);
	s->params_locked = 1;
	return &s->params;
}

void unlock_session_params_ptr(SESSION *s)
{
	s->params_locked = 0;
	pthread_mutex_unlock(&s->lock);
}

void copy_session_params(SESSION *s, PF_PARAMS *dest)
{
	pthread_mutex_lock(&s->lock);
	*dest = s->params;
	pthread_mutex_unlock(&s->lock);
}

uint32_t add_register(const char *ani, const char *user, const char *password, void **register_ptr)
{
	*register_ptr = NULL;
	return 0;
}

void delete_register(void *register_ptr) {}

uint32_t get_msec_count(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (uint32_t) (ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* No SIP here, so no digest: it always fails. */
uint32_t parse_authenticate_and_create_authorization_str(const char *authenticate, const char *uri, const char *method,
                                                         const char *user, const char *password, char *dest, uint32_t size)
{
	if (size) *dest = 0;
	return PF_ERR_REFUSED;
}

void release_authentication_holdup(SESSION *s, const char *authorization, uint32_t error_code, uint32_t extended_error_code) {}

void *get_authentication_holdup_info(SESSION *s)
{
	static char *info[3];
	return info;
}

void copy_string_to_backwards_frame_id(unsigned char *frame, const char *id, uint32_t count)
{
	backwards_id(frame + 3, id, count);
}

void copy_backwards_frame_id_to_string(const unsigned char *frame, uint32_t frame_count, char *dest, uint32_t max)
{
	uint32_t n = frame_count > 3 ? frame_count - 3 : 0, out = 0;
	if (n > max) n = max;
	while (n > 0 && frame[3 + n - 1] == ' ') n--;
	for (uint32_t i = n; i > 0; i--) {
		if (out == 0 && frame[3 + i - 1] == ' ') continue;
		dest[out++] = frame[3 + i - 1];
	}
	dest[out] = 0;
}

/* ---- the remote fax machine ---- */

static const unsigned char remote_nsf[] = { 0xB5, 0x00, 0x51, 'S', 'T', 'A', 'N', 'D', '-', 'I', 'N' };
static const unsigned char remote_dis[] = { 0x00, 0xCE, 0xF4, 0x80, 0x80, 0x81, 0x80, 0x80 };

static struct {
	int listen_fd, port, calls;
	char dir[1024], csid[32];
	pthread_t thread;
	volatile int offer_result;
} remote = { .listen_fd = -1, .offer_result = -1 };

typedef struct { unsigned char *data; uint32_t len, lines; } PAGE;

static void put16(FILE *f, uint16_t v) { fputc(v & 0xFF, f); fputc(v >> 8, f); }
static void put32(FILE *f, uint32_t v) { put16(f, v & 0xFFFF); put16(f, v >> 16); }
static void tag(FILE *f, uint16_t id, uint16_t type, uint32_t count, uint32_t value)
{
	put16(f, id); put16(f, type); put32(f, count);
	if (type == 3 && count == 1) { put16(f, value); put16(f, 0); } else put32(f, value);
}

static int t6_warning(TIFF *tif, void *ended, const char *module, const char *fmt, va_list ap)
{
	*(int *) ended = 1;
	return 1;
}

/* Scan lines of T.6 data, which has no EOLs: libtiff's decoder run over it (a TIFF in a memfd)
   until it warns that the data has ended. */
static uint32_t count_t6_lines(const unsigned char *data, uint32_t len)
{
	int fd = memfd_create("page", 0), ended = 0;
	uint32_t lines = 0;
	unsigned char line[1728 / 8];
	TIFF *tif = TIFFFdOpen(dup(fd), "page", "w");
	TIFFSetField(tif, TIFFTAG_IMAGEWIDTH, 1728);
	TIFFSetField(tif, TIFFTAG_IMAGELENGTH, 65535);
	TIFFSetField(tif, TIFFTAG_COMPRESSION, COMPRESSION_CCITTFAX4);
	TIFFWriteRawStrip(tif, 0, (void *) data, len);
	TIFFClose(tif);
	TIFFOpenOptions *options = TIFFOpenOptionsAlloc();
	TIFFOpenOptionsSetWarningHandlerExtR(options, t6_warning, &ended);
	lseek(fd, 0, SEEK_SET);
	tif = TIFFFdOpenExt(fd, "page", "r", options);
	TIFFOpenOptionsFree(options);
	while (lines < 65535 && TIFFReadScanline(tif, line, lines, 0) == 1 && !ended)
		lines++;
	TIFFClose(tif);
	return lines;
}

/* A little-endian TIFF, one strip a page, 1728 pels wide: T.6 (compression 4) or T.4
   (compression 3, 1D or 2D) as the coding says, 98, 196 or 391 lines an inch as the resolution. */
static int write_tiff(const char *path, PAGE *pages, int count, int coding, int resolution)
{
	FILE *f = fopen(path, "wb");
	uint32_t offset = 8;
	if (!f) return -1;
	fputc('I', f); fputc('I', f); put16(f, 42); put32(f, 8);
	for (int p = 0; p < count; p++) {
		const int tags = 16;
		uint32_t ifd_size = 2 + tags * 12 + 4, res = offset + ifd_size, data = res + 16;
		uint32_t next = p + 1 < count ? data + pages[p].len + (pages[p].len & 1) : 0;
		put16(f, tags);
		tag(f, 254, 4, 1, 2);
		tag(f, 256, 4, 1, 1728);
		tag(f, 257, 4, 1, pages[p].lines);
		tag(f, 258, 3, 1, 1);
		tag(f, 259, 3, 1, coding == IT_T6 ? 4 : 3);
		tag(f, 262, 3, 1, 0);
		tag(f, 266, 3, 1, 1);
		tag(f, 273, 4, 1, data);
		tag(f, 277, 3, 1, 1);
		tag(f, 278, 4, 1, pages[p].lines);
		tag(f, 279, 4, 1, pages[p].len);
		tag(f, 282, 5, 1, res);
		tag(f, 283, 5, 1, res + 8);
		tag(f, coding == IT_T6 ? 293 : 292, 4, 1, coding == IT_TWO_D);
		tag(f, 296, 3, 1, 2);
		put16(f, 297); put16(f, 3); put32(f, 2); put16(f, p); put16(f, count);
		put32(f, next);
		put32(f, 204); put32(f, 1); put32(f, resolution == 2 ? 391 : resolution == 1 ? 196 : 98); put32(f, 1);
		fwrite(pages[p].data, 1, pages[p].len, f);
		if (pages[p].len & 1) fputc(0, f);
		offset = next;
	}
	fclose(f);
	return 0;
}

static uint32_t get16(const unsigned char *b, int le) { return le ? b[0] | b[1] << 8 : b[0] << 8 | b[1]; }
static uint32_t get32(const unsigned char *b, int le) { return le ? get16(b, 1) | get16(b + 2, 1) << 16 : get16(b, 0) << 16 | get16(b + 2, 0); }

/* The pages of a TIFF file, each the join of its strips; the count, or -1. */
static int read_tiff(const char *path, PAGE *pages, int max, int *coding)
{
	FILE *f = fopen(path, "rb");
	unsigned char *b;
	long size;
	int le, count = 0;
	uint32_t ifd;
	if (!f) return -1;
	fseek(f, 0, SEEK_END);
	size = ftell(f);
	fseek(f, 0, SEEK_SET);
	b = malloc(size);
	if (fread(b, 1, size, f) != (size_t) size) size = 0;
	fclose(f);
	if (size < 8) { free(b); return -1; }
	le = b[0] == 'I';
	*coding = IT_HUFFMAN;
	for (ifd = get32(b + 4, le); ifd && ifd + 2 <= size && count < max; count++) {
		uint32_t n = get16(b + ifd, le), offsets = 0, counts = 0, strips = 0, otype = 4, ctype = 4;
		pages[count].data = NULL; pages[count].len = pages[count].lines = 0;
		for (uint32_t i = 0; i < n; i++) {
			const unsigned char *e = b + ifd + 2 + i * 12;
			uint32_t id = get16(e, le), type = get16(e + 2, le), cnt = get32(e + 4, le);
			uint32_t value = type == 3 ? get16(e + 8, le) : get32(e + 8, le);
			if (id == 273) { offsets = cnt == 1 ? ifd + 2 + i * 12 + 8 : value; strips = cnt; otype = type; }
			if (id == 279) { counts = cnt == 1 ? ifd + 2 + i * 12 + 8 : value; ctype = type; }
			if (id == 257) pages[count].lines = value;
			if (id == 259 && value == 4) *coding = IT_T6;
			if (id == 292 && (value & 1)) *coding = IT_TWO_D;
		}
		for (uint32_t i = 0; i < strips; i++) {
			uint32_t o = otype == 3 ? get16(b + offsets + i * 2, le) : get32(b + offsets + i * 4, le);
			uint32_t c = ctype == 3 ? get16(b + counts + i * 2, le) : get32(b + counts + i * 4, le);
			pages[count].data = realloc(pages[count].data, pages[count].len + c);
			memcpy(pages[count].data + pages[count].len, b + o, c);
			pages[count].len += c;
		}
		ifd = get32(b + ifd + 2 + n * 12, le);
	}
	free(b);
	return count;
}

static void *remote_answer_thread(void *arg)
{
	int fd = (int) (intptr_t) arg, coding = IT_HUFFMAN, resolution = 0, count = 0;
	PAGE pages[64];
	unsigned char *data, csid[20];
	uint32_t len;
	char type;

	if (recv_msg(fd, &type, &data, &len) < 0 || type != 'I') { free(data); close(fd); return NULL; }
	if (!strncmp((char *) data, "486", 3) || !strncmp((char *) data, "603", 3)) {
		int code = data[0] == '4' ? 486 : 603;
		const char *reason = code == 486 ? "Busy Here" : "Decline";
		unsigned char refuse[32] = { code >> 8, code & 0xFF };
		memcpy(refuse + 2, reason, strlen(reason));
		send_msg(fd, 'B', refuse, 2 + strlen(reason));
		free(data);
		close(fd);
		return NULL;
	}
	free(data);
	send_msg(fd, 'A', NULL, 0);
	send_frame(fd, FCF_NSF, remote_nsf, sizeof remote_nsf);
	backwards_id(csid, remote.csid, 20);
	send_frame(fd, FCF_CSI, csid, 20);
	send_frame(fd, FCF_DIS, remote_dis, sizeof remote_dis);
	pages[0].data = NULL; pages[0].len = 0;
	while (count < 64 && recv_msg(fd, &type, &data, &len) == 0) {
		if (type == 'F' && len >= 5 && (data[2] & ~1) == FCF_DCS) {
			coding = data[3];
			resolution = data[4];
		} else if (type == 'D') {
			pages[count].data = realloc(pages[count].data, pages[count].len + len);
			memcpy(pages[count].data + pages[count].len, data, len);
			pages[count].len += len;
		} else if (type == 'E') {
			int more = len > 0 && data[0];
			uint32_t zeros = 0;
			pages[count].lines = coding == IT_T6 ? count_t6_lines(pages[count].data, pages[count].len)
			  : count_eols(pages[count].data, pages[count].len, &zeros);
			count++;
			if (!more) {
				char path[1200];
				snprintf(path, sizeof path, "%s/fax_%d.tif", remote.dir, __sync_add_and_fetch(&remote.calls, 1));
				write_tiff(path, pages, count, coding, resolution);
			} else if (count < 64) {
				pages[count].data = NULL; pages[count].len = 0;
			}
			send_msg(fd, 'M', NULL, 0);
		}
		free(data);
		if (type == 'X') break;
	}
	for (int p = 0; p < count; p++) free(pages[p].data);
	close(fd);
	return NULL;
}

static void *remote_listen_thread(void *arg)
{
	int fd;
	pthread_t t;
	while ((fd = accept(remote.listen_fd, NULL, NULL)) >= 0)
		if (pthread_create(&t, NULL, remote_answer_thread, (void *) (intptr_t) fd) == 0)
			pthread_detach(t);
	return NULL;
}

/* Starts the remote fax machine on ip:port (0 takes a free port), keeping the faxes it is sent
 * in store_dir; returns the port, or -1. */
int porta_fax_remote_start(const char *ip, int port, const char *store_dir, const char *csid)
{
	if (remote.listen_fd >= 0) return remote.port;
	snprintf(remote.dir, sizeof remote.dir, "%s", store_dir);
	remote.calls = 0;
	snprintf(remote.csid, sizeof remote.csid, "%s", csid ? csid : "");
	if ((remote.listen_fd = listen_on(ip, port, &remote.port)) < 0) return -1;
	pthread_create(&remote.thread, NULL, remote_listen_thread, NULL);
	return remote.port;
}

void porta_fax_remote_stop(void)
{
	if (remote.listen_fd >= 0) {
		shutdown(remote.listen_fd, SHUT_RDWR);
		close(remote.listen_fd);
		pthread_join(remote.thread, NULL);
		remote.listen_fd = -1;
	}
}

typedef struct { char engine[256], tiff[1024], to[128], from[128]; } OFFER;

static void *remote_offer_thread(void *arg)
{
	OFFER *o = arg;
	PAGE pages[64];
	int count, coding, fd, result = 0;
	unsigned char *data, invite[512], id[20], dcs[3];
	uint32_t len, n = 0;
	char type;

	if ((count = read_tiff(o->tiff, pages, 64, &coding)) <= 0) { remote.offer_result = 1; free(o); return NULL; }
	if ((fd = connect_to(o->engine, 5060)) < 0) { remote.offer_result = 2; goto done; }
	n = snprintf((char *) invite, sizeof invite, "%s", o->to) + 1;
	n += snprintf((char *) invite + n, sizeof invite - n, "%s", o->from) + 1;
	n += snprintf((char *) invite + n, sizeof invite - n, "%s", o->to) + 1;
	n += snprintf((char *) invite + n, sizeof invite - n, "standin-%d", (int) time(NULL)) + 1;
	send_msg(fd, 'I', invite, n);
	if (recv_msg(fd, &type, &data, &len) < 0 || type != 'A') {
		result = (type == 'B' && len >= 2) ? (data[0] << 8 | data[1]) : 3;
		free(data);
		goto hangup;
	}
	free(data);
	/* The answering side's frames, to its DIS; then this side's TSI and DCS. */
	while (recv_msg(fd, &type, &data, &len) == 0) {
		int dis = type == 'F' && len >= 3 && (data[2] & ~1) == FCF_DIS;
		free(data);
		if (dis) break;
	}
	backwards_id(id, remote.csid, 20);
	send_frame(fd, FCF_TSI, id, 20);
	dcs[0] = coding; dcs[1] = dcs[2] = 0;
	send_frame(fd, FCF_DCS, dcs, 3);
	for (int p = 0; p < count && !result; p++) {
		unsigned char more = p + 1 < count;
		for (uint32_t off = 0; off < pages[p].len; off += 4096)
			send_msg(fd, 'D', pages[p].data + off, pages[p].len - off < 4096 ? pages[p].len - off : 4096);
		send_msg(fd, 'E', &more, 1);
		do {
			if (recv_msg(fd, &type, &data, &len) < 0) { result = 4; break; }
			free(data);
		} while (type != 'M');
	}
	if (!result) send_msg(fd, 'X', NULL, 0);
hangup:
	close(fd);
	remote.offer_result = result;
done:
	for (int p = 0; p < count; p++) free(pages[p].data);
	free(o);
	return NULL;
}

/* Offers the pages of a TIFF to the engine taking calls at engine_address ("ip:port"). The
 * result comes later from porta_fax_remote_offer_result: -1 while the call runs, 0 when every
 * page was confirmed, the SIP code when the call was refused, else another error number. */
int porta_fax_remote_offer(const char *engine_address, const char *tiff_path, const char *to, const char *from)
{
	OFFER *o = calloc(1, sizeof(OFFER));
	pthread_t t;
	snprintf(o->engine, sizeof o->engine, "%s", engine_address);
	snprintf(o->tiff, sizeof o->tiff, "%s", tiff_path);
	snprintf(o->to, sizeof o->to, "%s", to ? to : "");
	snprintf(o->from, sizeof o->from, "%s", from ? from : "");
	remote.offer_result = -1;
	if (pthread_create(&t, NULL, remote_offer_thread, o) != 0) { free(o); return -1; }
	pthread_detach(t);
	return 0;
}

int porta_fax_remote_offer_result(void) { return remote.offer_result; }
