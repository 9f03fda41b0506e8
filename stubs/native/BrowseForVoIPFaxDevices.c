/* Stand-in for BrowseForVoIPFaxDevices.dll, the browse for VoIP fax devices on the network that
 * the gateway tools' AUDIOCODES_BROWSE runs. Built into libBrowseForVoIPFaxDevices.so.
 * Devices announce themselves with a UDP datagram of "key=value" lines (DeviceID, Capabilities,
 * IPAddress, Platform, Version, SerialNumber; IPAddress defaults to the sender's address), as
 * the gateway stand-in in stubs/GatewayStandIn does. start_browse listens for them on the port
 * named "port=N" in its flags (default 5075); get_device_list writes the devices heard, newest
 * data per address, to a file as <Devices><Device><DeviceID>... XML (or as the key=value lines
 * with a blank line after each device); update_browse forgets them, so the list is built again
 * from the next announcements. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_DEVICES 64
#define FIELD_COUNT 6
#define IP_FIELD 2

static const char *field_names[FIELD_COUNT] = {
	"DeviceID", "Capabilities", "IPAddress", "Platform", "Version", "SerialNumber"
};

typedef struct {
	char fields[FIELD_COUNT][128];
} DEVICE;

static DEVICE devices[MAX_DEVICES];
static int device_count;
static pthread_mutex_t devices_lock = PTHREAD_MUTEX_INITIALIZER;
static int browse_socket = -1;
static pthread_t browse_thread;
static volatile int browse_stopping;

static void add_announcement(char *text, const struct sockaddr_in *from)
{
	DEVICE d;
	char *line, *save;
	int i;

	memset(&d, 0, sizeof d);
	inet_ntop(AF_INET, &from->sin_addr, d.fields[IP_FIELD], sizeof d.fields[IP_FIELD]);
	for (line = strtok_r(text, "\r\n", &save); line != NULL; line = strtok_r(NULL, "\r\n", &save)) {
		char *eq = strchr(line, '=');
		if (eq == NULL)
			continue;
		*eq = 0;
		for (i = 0; i < FIELD_COUNT; i++)
			if (strcmp(line, field_names[i]) == 0)
				snprintf(d.fields[i], sizeof d.fields[i], "%s", eq + 1);
	}

	pthread_mutex_lock(&devices_lock);
	for (i = 0; i < device_count; i++)
		if (strcmp(devices[i].fields[IP_FIELD], d.fields[IP_FIELD]) == 0)
			break;
	if (i < MAX_DEVICES) {
		devices[i] = d;
		if (i == device_count)
			device_count++;
	}
	pthread_mutex_unlock(&devices_lock);
}

static void *browse_thread_proc(void *arg)
{
	(void)arg;
	while (!browse_stopping) {
		struct pollfd pfd = { browse_socket, POLLIN, 0 };
		char text[2048];
		struct sockaddr_in from;
		socklen_t fl = sizeof from;
		ssize_t n;

		if (poll(&pfd, 1, 250) <= 0)
			continue;
		n = recvfrom(browse_socket, text, sizeof text - 1, 0, (struct sockaddr *)&from, &fl);
		if (n <= 0)
			continue;
		text[n] = 0;
		add_announcement(text, &from);
	}
	return NULL;
}

void *start_browse(const char *flags)
{
	const char *port = flags ? strstr(flags, "port=") : NULL;
	struct sockaddr_in addr;
	int one = 1;

	if (browse_socket >= 0)
		return devices;
	if ((browse_socket = socket(AF_INET, SOCK_DGRAM, 0)) < 0)
		return NULL;
	setsockopt(browse_socket, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
	memset(&addr, 0, sizeof addr);
	addr.sin_family = AF_INET;
	addr.sin_port = htons(port ? (unsigned short)atoi(port + 5) : 5075);
	if (bind(browse_socket, (struct sockaddr *)&addr, sizeof addr) != 0) {
		close(browse_socket);
		browse_socket = -1;
		return NULL;
	}
	browse_stopping = 0;
	if (pthread_create(&browse_thread, NULL, browse_thread_proc, NULL) != 0) {
		close(browse_socket);
		browse_socket = -1;
		return NULL;
	}
	return devices;
}

void update_browse(void)
{
	pthread_mutex_lock(&devices_lock);
	device_count = 0;
	pthread_mutex_unlock(&devices_lock);
}

void stop_browse(void)
{
	if (browse_socket < 0)
		return;
	browse_stopping = 1;
	pthread_join(browse_thread, NULL);
	close(browse_socket);
	browse_socket = -1;
	update_browse();
}

static void write_xml_text(FILE *f, const char *s)
{
	for (; *s; s++)
		switch (*s) {
		case '&': fputs("&amp;", f); break;
		case '<': fputs("&lt;", f); break;
		case '>': fputs("&gt;", f); break;
		default: fputc(*s, f);
		}
}

int get_device_list(const char *dest_file, int in_xml)
{
	FILE *f = fopen(dest_file, "w");
	int i, j, count;

	if (f == NULL)
		return -1;
	pthread_mutex_lock(&devices_lock);
	count = device_count;
	if (in_xml)
		fputs("<?xml version=\"1.0\"?>\n<Devices>\n", f);
	for (i = 0; i < count; i++) {
		if (in_xml)
			fputs("  <Device>\n", f);
		for (j = 0; j < FIELD_COUNT; j++)
			if (in_xml) {
				fprintf(f, "    <%s>", field_names[j]);
				write_xml_text(f, devices[i].fields[j]);
				fprintf(f, "</%s>\n", field_names[j]);
			}
			else
				fprintf(f, "%s=%s\n", field_names[j], devices[i].fields[j]);
		fputs(in_xml ? "  </Device>\n" : "\n", f);
	}
	if (in_xml)
		fputs("</Devices>\n", f);
	pthread_mutex_unlock(&devices_lock);
	fclose(f);
	return count;
}
