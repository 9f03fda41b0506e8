/* Stand-in for AudioCodes_w32.dll, the gateway vendor's TFTP server and address helpers that
 * the gateway tools' INTEROP_IMPORTS calls. Built into libAudioCodes_w32.so.
 * - ip_to_str / str_to_ip: a host-order address (first octet in the high byte) to and from
 *   dotted text; text that is no IPv4 address gives 0.
 * - start_tftp_server / stop_tftp_server: a read-only TFTP server (RFC 1350, octet mode) serving
 *   the files of TftpServerPath, one transfer at a time, reporting each request, each
 *   acknowledged block, the end and any error to the callback. It listens on UDP port 69, or on
 *   the port in the environment variable AUDIOCODES_TFTP_PORT. */
#include <arpa/inet.h>
#include <errno.h>
#include <limits.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef struct {
	uint32_t Timeout; /* milliseconds to wait for an acknowledgement */
	int32_t MaximumReTransmits;
	const char *TftpServerPath;
	uint32_t LocalIPAddress;
} acTTFTPParams;

typedef struct {
	struct sockaddr_in saRemote;
	char cpFilename[500];
	char cpMode[16];
} acTTFTPRequestReport;

typedef struct {
	struct sockaddr_in saRemote;
	uint32_t PacketsTransmitted;
} acTTFTPProgress;

typedef struct {
	struct sockaddr_in saRemote;
	char ErrorMessage[64];
} acTTFTPErrorMessage;

enum { TFTP_MSG_REQUEST = 0, TFTP_MSG_PROGRESS = 1, TFTP_MSG_FINISHED = 2, TFTP_MSG_ERROR = 3 };
enum { OP_RRQ = 1, OP_WRQ = 2, OP_DATA = 3, OP_ACK = 4, OP_ERROR = 5 };

typedef void (*TFTP_MESSAGE_HANDLER_CALLBACK)(int ThreadID, int TFTPEventMsgType, void *TFTPEventInfo);

static int tftp_socket = -1;
static pthread_t tftp_thread;
static volatile int tftp_stopping;
static char tftp_path[PATH_MAX];
static uint32_t tftp_timeout_ms;
static int tftp_max_retransmits;
static uint32_t tftp_local_ip;
static TFTP_MESSAGE_HANDLER_CALLBACK tftp_handler;

int ip_to_str(uint32_t ip, char *rvalue)
{
	return sprintf(rvalue, "%u.%u.%u.%u", ip >> 24, (ip >> 16) & 255, (ip >> 8) & 255, ip & 255);
}

uint32_t str_to_ip(const char *IPaddr)
{
	struct in_addr a;
	if (IPaddr == NULL || inet_pton(AF_INET, IPaddr, &a) != 1)
		return 0;
	return ntohl(a.s_addr);
}

int get_default_tftp_params(acTTFTPParams *p)
{
	p->Timeout = 5000;
	p->MaximumReTransmits = 5;
	p->TftpServerPath = NULL;
	p->LocalIPAddress = 0;
	return 0;
}

static void report(int type, void *info)
{
	if (tftp_handler != NULL)
		tftp_handler((int)syscall(SYS_gettid), type, info);
}

static void send_error(int s, const struct sockaddr_in *to, int code, const char *msg)
{
	unsigned char pkt[128];
	acTTFTPErrorMessage em;
	size_t n = strlen(msg) > 100 ? 100 : strlen(msg);

	pkt[0] = 0; pkt[1] = OP_ERROR; pkt[2] = 0; pkt[3] = (unsigned char)code;
	memcpy(pkt + 4, msg, n);
	pkt[4 + n] = 0;
	sendto(s, pkt, 5 + n, 0, (const struct sockaddr *)to, sizeof *to);

	memset(&em, 0, sizeof em);
	em.saRemote = *to;
	snprintf(em.ErrorMessage, sizeof em.ErrorMessage, "%s", msg);
	report(TFTP_MSG_ERROR, &em);
}

/* Waits for the acknowledgement of block, sending pkt again on each timeout. */
static int wait_ack(int s, const struct sockaddr_in *to, const unsigned char *pkt, size_t len, uint16_t block)
{
	int tries;
	for (tries = 0; tries <= tftp_max_retransmits && !tftp_stopping; tries++) {
		struct pollfd pfd = { s, POLLIN, 0 };
		sendto(s, pkt, len, 0, (const struct sockaddr *)to, sizeof *to);
		while (poll(&pfd, 1, (int)tftp_timeout_ms) > 0) {
			unsigned char ack[516];
			struct sockaddr_in from;
			socklen_t fl = sizeof from;
			ssize_t n = recvfrom(s, ack, sizeof ack, 0, (struct sockaddr *)&from, &fl);
			if (n < 4 || from.sin_port != to->sin_port || from.sin_addr.s_addr != to->sin_addr.s_addr)
				continue;
			if (ack[1] == OP_ERROR)
				return -1;
			if (ack[1] == OP_ACK && (uint16_t)((ack[2] << 8) | ack[3]) == block)
				return 0;
		}
	}
	return -1;
}

static void serve_read(const struct sockaddr_in *client, const char *filename, const char *mode)
{
	acTTFTPRequestReport rr;
	acTTFTPProgress pr;
	char path[PATH_MAX];
	struct sockaddr_in local;
	unsigned char pkt[516];
	uint32_t blocks = 0;
	size_t n;
	FILE *f;
	int s;

	memset(&rr, 0, sizeof rr);
	rr.saRemote = *client;
	snprintf(rr.cpFilename, sizeof rr.cpFilename, "%s", filename);
	snprintf(rr.cpMode, sizeof rr.cpMode, "%s", mode);
	report(TFTP_MSG_REQUEST, &rr);

	/* The transfer runs from a port of its own (the server's transfer id). */
	if ((s = socket(AF_INET, SOCK_DGRAM, 0)) < 0)
		return;
	memset(&local, 0, sizeof local);
	local.sin_family = AF_INET;
	local.sin_addr.s_addr = htonl(tftp_local_ip);
	bind(s, (struct sockaddr *)&local, sizeof local);

	while (*filename == '/' || *filename == '\\')
		filename++;
	snprintf(path, sizeof path, "%s/%s", tftp_path, filename);
	if (strstr(filename, "..") != NULL || (f = fopen(path, "rb")) == NULL) {
		send_error(s, client, 1, "File not found");
		close(s);
		return;
	}

	memset(&pr, 0, sizeof pr);
	pr.saRemote = *client;
	do {
		uint16_t block = (uint16_t)(blocks + 1);
		n = fread(pkt + 4, 1, 512, f);
		pkt[0] = 0; pkt[1] = OP_DATA; pkt[2] = (unsigned char)(block >> 8); pkt[3] = (unsigned char)block;
		if (wait_ack(s, client, pkt, 4 + n, block) != 0) {
			send_error(s, client, 0, "Transfer timed out");
			break;
		}
		pr.PacketsTransmitted = ++blocks;
		report(TFTP_MSG_PROGRESS, &pr);
		if (n < 512) {
			struct sockaddr_in finished = *client;
			report(TFTP_MSG_FINISHED, &finished);
		}
	} while (n == 512);

	fclose(f);
	close(s);
}

static void *tftp_thread_proc(void *arg)
{
	(void)arg;
	while (!tftp_stopping) {
		struct pollfd pfd = { tftp_socket, POLLIN, 0 };
		unsigned char pkt[516];
		struct sockaddr_in client;
		socklen_t cl = sizeof client;
		ssize_t n;
		const char *filename, *mode;

		if (poll(&pfd, 1, 250) <= 0)
			continue;
		n = recvfrom(tftp_socket, pkt, sizeof pkt - 1, 0, (struct sockaddr *)&client, &cl);
		if (n < 4)
			continue;
		pkt[n] = 0;
		filename = (const char *)pkt + 2;
		mode = filename + strlen(filename) + 1;
		if (mode >= (const char *)pkt + n)
			mode = "";
		if (pkt[1] == OP_RRQ)
			serve_read(&client, filename, mode);
		else if (pkt[1] == OP_WRQ)
			send_error(tftp_socket, &client, 2, "Only reads are served");
	}
	return NULL;
}

int start_tftp_server(acTTFTPParams *params, TFTP_MESSAGE_HANDLER_CALLBACK callback)
{
	struct sockaddr_in addr;
	const char *port = getenv("AUDIOCODES_TFTP_PORT");
	int one = 1;

	if (tftp_socket >= 0)
		return EBUSY;
	snprintf(tftp_path, sizeof tftp_path, "%s", params->TftpServerPath ? params->TftpServerPath : ".");
	tftp_timeout_ms = params->Timeout;
	tftp_max_retransmits = params->MaximumReTransmits;
	tftp_local_ip = params->LocalIPAddress;
	tftp_handler = callback;

	if ((tftp_socket = socket(AF_INET, SOCK_DGRAM, 0)) < 0)
		return errno;
	setsockopt(tftp_socket, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	memset(&addr, 0, sizeof addr);
	addr.sin_family = AF_INET;
	addr.sin_port = htons(port ? (uint16_t)atoi(port) : 69);
	addr.sin_addr.s_addr = htonl(tftp_local_ip);
	if (bind(tftp_socket, (struct sockaddr *)&addr, sizeof addr) != 0) {
		int rc = errno;
		close(tftp_socket);
		tftp_socket = -1;
		return rc;
	}
	tftp_stopping = 0;
	if (pthread_create(&tftp_thread, NULL, tftp_thread_proc, NULL) != 0) {
		close(tftp_socket);
		tftp_socket = -1;
		return -1;
	}
	return 0;
}

void stop_tftp_server(void)
{
	if (tftp_socket < 0)
		return;
	tftp_stopping = 1;
	pthread_join(tftp_thread, NULL);
	close(tftp_socket);
	tftp_socket = -1;
	tftp_handler = NULL;
}
