/*
 * Stand-in for filter_isapi.dll, the native ISAPI filter that IIS loads and that hosts MivaVia.Web.
 * It exports every Cb_* callback that NativeMethods.cs declares, working on one record per request
 * (the context and event pointers handed to ProxyInstance both point at it), and answers the few
 * Windows calls the library makes (kernel32 FormatMessage and the thread-token calls of
 * ImpersonationContext). The IIS stand-in (stubs/IisHost) fills and reads the records through
 * Stub_Open, Stub_Set, Stub_Get and Stub_Close. Errors are reported through errno, which Mono reads
 * for a DllImport with SetLastError.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_TOKEN 1008
#define ERROR_INVALID_INDEX 1413

/* FilterEvent values of the notifications that carry headers */
#define NOTIFY_SEND_RESPONSE 0x00000040
#define NOTIFY_PREPROC_HEADERS 0x00004000
#define NOTIFY_AUTH_COMPLETE 0x04000000

typedef struct pair { char *name; char *value; struct pair *next; } pair;

typedef struct record {
	pair *variables, *request, *response;
	char *url, *path, *user, *password;
	char *log[6];
	int numbers[5];
	char *raw, *client;
	int raw_length, client_length;
} record;

static int fail(int code)
{
	errno = code;
	return 0;
}

static void replace(char **field, const char *value, int length)
{
	free(*field);
	*field = malloc(length + 1);
	memcpy(*field, value, length);
	(*field)[length] = 0;
}

/* The link that holds name, or the empty link at the end of the list. */
static pair **find(pair **list, const char *name)
{
	while (*list && strcasecmp((*list)->name, name))
		list = &(*list)->next;
	return list;
}

static const char *lookup(pair *list, const char *name)
{
	pair **link = find(&list, name);
	return *link ? (*link)->value : NULL;
}

/* An empty header value removes the name; a new name goes to the end, so the order is kept. */
static void put(pair **list, const char *name, const char *value, int empty_removes)
{
	pair **link = find(list, name);
	if (!*value && empty_removes) {
		pair *gone = *link;
		if (gone) {
			*link = gone->next;
			free(gone->name);
			free(gone->value);
			free(gone);
		}
		return;
	}
	if (!*link) {
		*link = calloc(1, sizeof(pair));
		replace(&(*link)->name, name, strlen(name));
	}
	replace(&(*link)->value, value, strlen(value));
}

static void clear(pair *list)
{
	while (list) {
		pair *next = list->next;
		free(list->name);
		free(list->value);
		free(list);
		list = next;
	}
}

/* Copies value with its terminator when the buffer holds it; otherwise reports the size needed. */
static int give(const char *value, char *buffer, int *length)
{
	int needed;
	if (!value)
		return fail(ERROR_INVALID_INDEX);
	needed = strlen(value) + 1;
	if (*length < needed) {
		*length = needed;
		return fail(ERROR_INSUFFICIENT_BUFFER);
	}
	memcpy(buffer, value, needed);
	*length = needed;
	return 1;
}

/* Copies as much of value as the buffer holds, always terminated. */
static void fill(const char *value, char *buffer, int length)
{
	if (!buffer || length <= 0)
		return;
	snprintf(buffer, length, "%s", value ? value : "");
}

static pair **headers(record *r, int eventType)
{
	if (eventType == NOTIFY_PREPROC_HEADERS || eventType == NOTIFY_AUTH_COMPLETE)
		return &r->request;
	if (eventType == NOTIFY_SEND_RESPONSE)
		return &r->response;
	return NULL;
}

/* A header name is one of the pseudo-headers or ends in a colon. */
static int well_formed(const char *name)
{
	size_t length = strlen(name);
	return !strcmp(name, "method") || !strcmp(name, "URL") || !strcmp(name, "version") || !strcmp(name, "status")
		|| (length > 0 && name[length - 1] == ':');
}

int Cb_IsSecure(record *context)
{
	const char *https = lookup(context->variables, "HTTPS");
	return https && !strcasecmp(https, "on");
}

/* HTTP_<NAME> gives the request header Name: with each underscore read as a dash. */
int Cb_GetVariable(record *context, const char *name, char *buffer, int *length)
{
	const char *value = lookup(context->variables, name);
	if (!value && !strncmp(name, "HTTP_", 5)) {
		char header[1024];
		char *c;
		snprintf(header, sizeof(header) - 1, "%s", name + 5);
		for (c = header; *c; c++)
			if (*c == '_')
				*c = '-';
		strcat(header, ":");
		value = lookup(context->request, header);
	}
	return give(value, buffer, length);
}

int Cb_GetHeader(record *context, record *event, int eventType, const char *name, char *buffer, int *length)
{
	pair **list = headers(event, eventType);
	if (!list)
		return fail(ERROR_NOT_SUPPORTED);
	if (!well_formed(name))
		return fail(ERROR_INVALID_PARAMETER);
	return give(lookup(*list, name), buffer, length);
}

int Cb_SetHeader(record *context, record *event, int eventType, const char *name, const char *value)
{
	pair **list = headers(event, eventType);
	if (!list)
		return fail(ERROR_NOT_SUPPORTED);
	if (!well_formed(name))
		return fail(ERROR_INVALID_PARAMETER);
	put(list, name, value, 1);
	return 1;
}

void Cb_GetUrlMap(record *event, char *url, int urlLength, char *path, int pathLength)
{
	fill(event->url, url, urlLength);
	fill(event->path, path, pathLength);
}

void Cb_SetUrlMap(record *event, const char *path)
{
	replace(&event->path, path, strlen(path));
}

void Cb_GetUserPass(record *event, char *user, int userLength, char *password, int passwordLength)
{
	fill(event->user, user, userLength);
	fill(event->password, password, passwordLength);
}

/* A null value leaves that field as it was. */
void Cb_SetUserPass(record *event, const char *user, const char *password)
{
	if (user)
		replace(&event->user, user, strlen(user));
	if (password)
		replace(&event->password, password, strlen(password));
}

void Cb_GetAccessDenied(record *event, char *url, int urlLength, char *path, int pathLength)
{
	Cb_GetUrlMap(event, url, urlLength, path, pathLength);
}

int Cb_WriteClient(record *context, const char *bytes, int length)
{
	context->client = realloc(context->client, context->client_length + length + 1);
	memcpy(context->client + context->client_length, bytes, length);
	context->client_length += length;
	return 1;
}

void Cb_ReadRaw(record *event, char *bytes, int length)
{
	memcpy(bytes, event->raw, length < event->raw_length ? length : event->raw_length);
}

int Cb_WriteRaw(record *context, record *event, const char *bytes, int length)
{
	replace(&event->raw, bytes, length);
	event->raw_length = length;
	return 1;
}

void Cb_GetLog(record *event, char *clientHostName, int clientHostNameLength, char *clientUserName, int clientUserNameLength,
	char *serverName, int serverNameLength, char *operation, int operationLength, char *target, int targetLength,
	char *parameters, int parametersLength)
{
	fill(event->log[0], clientHostName, clientHostNameLength);
	fill(event->log[1], clientUserName, clientUserNameLength);
	fill(event->log[2], serverName, serverNameLength);
	fill(event->log[3], operation, operationLength);
	fill(event->log[4], target, targetLength);
	fill(event->log[5], parameters, parametersLength);
}

int Cb_SetLog(record *context, record *event, const char *clientHostName, const char *clientUserName, const char *serverName,
	const char *operation, const char *target, const char *parameters,
	int httpStatus, int win32Status, int bytesSent, int bytesRecvd, int msTimeForProcessing)
{
	const char *fields[6] = { clientHostName, clientUserName, serverName, operation, target, parameters };
	int numbers[5] = { httpStatus, win32Status, bytesSent, bytesRecvd, msTimeForProcessing };
	int i;
	for (i = 0; i < 6; i++)
		if (fields[i])
			replace(&event->log[i], fields[i], strlen(fields[i]));
	memcpy(event->numbers, numbers, sizeof(numbers));
	return 1;
}

/* kernel32 and advapi32 calls of MivaVia.Web */

static const struct { int code; const char *text; } messages[] = {
	{ ERROR_NOT_SUPPORTED, "The request is not supported.\r\n" },
	{ ERROR_INVALID_PARAMETER, "The parameter is incorrect.\r\n" },
	{ ERROR_INSUFFICIENT_BUFFER, "The data area passed to a system call is too small.\r\n" },
	{ ERROR_NO_TOKEN, "An attempt was made to reference a token that does not exist.\r\n" },
	{ ERROR_INVALID_INDEX, "Invalid index.\r\n" },
};

int FormatMessage(int flags, void *source, int code, int language, char *buffer, int size, char **arguments)
{
	size_t i;
	for (i = 0; i < sizeof(messages) / sizeof(messages[0]); i++) {
		if (messages[i].code == code) {
			fill(messages[i].text, buffer, size);
			return strlen(buffer);
		}
	}
	return 0;
}

void *GetCurrentThread(void)
{
	return (void *)-2;
}

/* The thread impersonates nobody. */
int OpenThreadToken(void *thread, unsigned access, int openAsSelf, void **token)
{
	*token = NULL;
	return fail(ERROR_NO_TOKEN);
}

int SetThreadToken(void *thread, void *token)
{
	return 1;
}

int RevertToSelf(void)
{
	return 1;
}

int CloseHandle(void *handle)
{
	return 1;
}

/* The IIS stand-in's side. Keys: var:NAME, req:NAME, resp:NAME (a server variable or header),
 * url, path, user, password, log:0 to log:5, number:0 to number:4, raw, client; Stub_Get also takes
 * response (the response headers as lines, without the status pseudo-header) and readable (1 when
 * the mapped path is readable by others). */

static char **text_field(record *r, const char *key, int **length)
{
	*length = !strcmp(key, "raw") ? &r->raw_length : !strcmp(key, "client") ? &r->client_length : NULL;
	if (!strcmp(key, "raw")) return &r->raw;
	if (!strcmp(key, "client")) return &r->client;
	if (!strcmp(key, "url")) return &r->url;
	if (!strcmp(key, "path")) return &r->path;
	if (!strcmp(key, "user")) return &r->user;
	if (!strcmp(key, "password")) return &r->password;
	if (!strncmp(key, "log:", 4)) return &r->log[atoi(key + 4) % 6];
	return NULL;
}

static pair **list_field(record *r, const char *key, const char **name)
{
	*name = strchr(key, ':') + 1;
	if (!strncmp(key, "var:", 4)) return &r->variables;
	if (!strncmp(key, "req:", 4)) return &r->request;
	if (!strncmp(key, "resp:", 5)) return &r->response;
	return NULL;
}

record *Stub_Open(void)
{
	return calloc(1, sizeof(record));
}

void Stub_Close(record *r)
{
	int i;
	clear(r->variables);
	clear(r->request);
	clear(r->response);
	free(r->url);
	free(r->path);
	free(r->user);
	free(r->password);
	for (i = 0; i < 6; i++)
		free(r->log[i]);
	free(r->raw);
	free(r->client);
	free(r);
}

void Stub_Set(record *r, const char *key, const char *value, int length)
{
	int *field_length;
	char **field = text_field(r, key, &field_length);
	const char *name;
	if (field) {
		replace(field, value, length);
		if (field_length)
			*field_length = length;
	} else if (!strncmp(key, "number:", 7)) {
		r->numbers[atoi(key + 7) % 5] = atoi(value);
	} else if (strchr(key, ':')) {
		char *text = NULL;
		replace(&text, value, length);
		pair **list = list_field(r, key, &name);
		put(list, name, text, list != &r->variables);
		free(text);
	}
}

/* Copies up to size bytes and returns the whole length, or -1 when there is no such value. */
int Stub_Get(record *r, const char *key, char *buffer, int size)
{
	char text[64];
	const char *value = NULL;
	int length = -1, *field_length;
	char **field = text_field(r, key, &field_length);
	const char *name;
	if (field) {
		value = *field;
		if (field_length)
			length = *field_length;
	} else if (!strncmp(key, "number:", 7)) {
		snprintf(text, sizeof(text), "%d", r->numbers[atoi(key + 7) % 5]);
		value = text;
	} else if (!strcmp(key, "readable")) {
		struct stat info;
		snprintf(text, sizeof(text), "%d", r->path && !stat(r->path, &info) && (info.st_mode & S_IROTH));
		value = text;
	} else if (!strcmp(key, "response")) {
		static char lines[65536];
		pair *item;
		lines[0] = 0;
		for (item = r->response; item; item = item->next)
			if (item->name[strlen(item->name) - 1] == ':')
				snprintf(lines + strlen(lines), sizeof(lines) - strlen(lines), "%s %s\r\n", item->name, item->value);
		value = lines;
	} else if (strchr(key, ':')) {
		pair **list = list_field(r, key, &name);
		value = list ? lookup(*list, name) : NULL;
	}
	if (value && length < 0)
		length = strlen(value);
	if (value && buffer)
		memcpy(buffer, value, length < size ? length : size);
	return value ? length : -1;
}
