/*
 * Stand-in for the CASFax fax engine (CASFax.dll, CASFax64.dll), which is not here. It has the
 * entry points CASFAX calls and no more:
 *   sdkOpen / sdkClose         open and close an engine instance;
 *   sdkProcessXML              WRITE_CONFIG_SETTINGS keeps the configuration it is sent, and
 *                              READ_CONFIG_SETTINGS returns what was kept (an empty TAGLIST at
 *                              first); the configuration is kept in the file CASFAX_CONFIG names,
 *                              or in ~/.casfax/config.xml;
 *   parse_product_key,
 *   convert_tiff               the licence functions: they always refuse.
 * Strings cross as BSTRs the way Mono marshals them on Unix: UTF-16 text after a 4-byte byte
 * count, allocated with malloc (Marshal.FreeBSTR frees them).
 * Built into libCASFax.so by Directory.Build.targets; TalriVia.dll.config maps both DLL names.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static uint32_t next_instance = 1;

uint32_t sdkOpen(uint32_t mode, const char *dbg_file, uint32_t dbg_size)
{
	return next_instance++;
}

void sdkClose(uint32_t cas_instance)
{
}

int parse_product_key(const char *product_key, char *info_txt)
{
	return 0;
}

int convert_tiff(char *s0, uint32_t *u0, uint32_t u1)
{
	return 0;
}

/* UTF-16 BSTR -> UTF-8, malloc'd */
static char *from_bstr(const uint16_t *b)
{
	size_t n = b ? ((const uint32_t *)b)[-1] / 2 : 0, i, o = 0;
	char *s = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		uint32_t c = b[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && b[i + 1] >= 0xDC00 && b[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (b[++i] - 0xDC00);
		if (c < 0x80)
			s[o++] = c;
		else if (c < 0x800) {
			s[o++] = 0xC0 | c >> 6;
			s[o++] = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			s[o++] = 0xE0 | c >> 12;
			s[o++] = 0x80 | (c >> 6 & 0x3F);
			s[o++] = 0x80 | (c & 0x3F);
		} else {
			s[o++] = 0xF0 | c >> 18;
			s[o++] = 0x80 | (c >> 12 & 0x3F);
			s[o++] = 0x80 | (c >> 6 & 0x3F);
			s[o++] = 0x80 | (c & 0x3F);
		}
	}
	s[o] = 0;
	return s;
}

/* UTF-8 -> UTF-16 BSTR */
static uint16_t *to_bstr(const char *s)
{
	size_t n = strlen(s), o = 0, i = 0;
	uint32_t *mem = malloc(4 + (n + 1) * 4);
	uint16_t *b = (uint16_t *)(mem + 1);
	while (i < n) {
		unsigned char c = s[i];
		uint32_t u;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		u = more ? c & (0x3F >> more) : c;
		for (i++; more-- > 0 && i < n; i++)
			u = u << 6 | (s[i] & 0x3F);
		if (u >= 0x10000) {
			b[o++] = 0xD800 + ((u - 0x10000) >> 10);
			b[o++] = 0xDC00 + ((u - 0x10000) & 0x3FF);
		} else
			b[o++] = u;
	}
	b[o] = 0;
	mem[0] = o * 2;
	return b;
}

static void config_path(char *path, size_t size, int make_dir)
{
	const char *p = getenv("CASFAX_CONFIG");
	if (p && *p) {
		snprintf(path, size, "%s", p);
		return;
	}
	p = getenv("HOME");
	snprintf(path, size, "%s/.casfax", p ? p : ".");
	if (make_dir)
		mkdir(path, 0755);
	strncat(path, "/config.xml", size - strlen(path) - 1);
}

static char *read_config(void)
{
	char path[4096];
	FILE *f;
	long n;
	char *s;
	config_path(path, sizeof path, 0);
	if (!(f = fopen(path, "rb")))
		return strdup("<TAGLIST />");
	fseek(f, 0, SEEK_END);
	n = ftell(f);
	fseek(f, 0, SEEK_SET);
	s = malloc(n + 1);
	s[fread(s, 1, n, f)] = 0;
	fclose(f);
	return s;
}

static int write_config(const char *xml)
{
	char path[4096], tmp[4200];
	FILE *f;
	config_path(path, sizeof path, 1);
	snprintf(tmp, sizeof tmp, "%s.tmp", path);
	if (!(f = fopen(tmp, "wb")))
		return 0;
	fputs(xml, f);
	if (fclose(f) != 0)
		return 0;
	return rename(tmp, path) == 0;
}

/* Removes the command element <name .../> or <name ...>...</name> from xml, in place. */
static void remove_element(char *xml, const char *name)
{
	char open[64], close[64], *start = NULL, *end, *p = xml;
	size_t len = strlen(name);
	snprintf(open, sizeof open, "<%s", name);
	while ((p = strstr(p, open)) != NULL) {
		char c = p[len + 1];
		if (c == '/' || c == '>' || c == ' ' || c == '\t' || c == '\r' || c == '\n') {
			start = p;
			break;
		}
		p++;
	}
	if (!start || !(end = strchr(start, '>')))
		return;
	if (end[-1] == '/')
		end++;
	else {
		snprintf(close, sizeof close, "</%s>", name);
		if (!(end = strstr(end, close)))
			return;
		end += strlen(close);
	}
	memmove(start, end, strlen(end) + 1);
}

static const char *status(int ok, const char *text)
{
	static char buf[256];
	snprintf(buf, sizeof buf, "<TAGLIST><STATUS_NUM>%d</STATUS_NUM><STATUS>%s</STATUS></TAGLIST>", ok ? 0 : 1, text);
	return buf;
}

uint16_t *sdkProcessXML(uint32_t cas_instance, const uint16_t *xml_cmd)
{
	char *cmd = from_bstr(xml_cmd), *answer = NULL;
	uint16_t *reply;
	if (strstr(cmd, "<READ_CONFIG_SETTINGS"))
		answer = read_config();
	else if (strstr(cmd, "<WRITE_CONFIG_SETTINGS")) {
		remove_element(cmd, "WRITE_CONFIG_SETTINGS");
		answer = strdup(write_config(cmd) ? status(1, "OK") : status(0, "The configuration could not be saved"));
	} else
		answer = strdup(status(0, "Unknown command"));
	reply = to_bstr(answer);
	free(answer);
	free(cmd);
	return reply;
}
