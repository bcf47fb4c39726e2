/*
 * Stand-in for the native IGC library that the wrappers in src/ P/Invoke (libIGC.so). It is our
 * own small replacement, written from those callers: it exports the entry points that src/
 * declares and talks to the engine stand-in (stubs/Engine) over TCP.
 *
 * Conventions: every entry point returns 0 on success, else an exception handle whose description
 * IGCexceptionGetDescription yields. New objects start with no reference; AddRef/Release count
 * atomically and the last Release frees. Setters copy strings, getters return strings that the
 * object owns. Booleans come in as 4-byte ints and go out as 1 byte.
 *
 * Protocol: one frame per line, UTF-8, fields split by TAB; inside a field \\, \t, \n and \r stand
 * for backslash, tab, newline and carriage return.
 *   plugin DESTINATION ch | SOURCE ch            engine OK | ERROR description
 *   engine MESSAGE logid text | PREVIEW logid text
 *     plugin LOG level text ... RESULT processed resend delay stop stoperror reason
 *   engine REQUEST
 *     plugin LOG level text ... OUTBOUND pluginid text stop stoperror reason
 *   engine COMPLETED pluginid logid processed | STOP error description (then closes)
 *   plugin QUERY user password channel filter messagelogid flags after before
 *     engine ENTRY channel type content logid reflogid timestamp ms deleted marked resubmitted
 *            isresubmission ... END | ERROR description
 * A connection's frames after OK are served by its own reader thread, which raises the events.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define TEXT(s) ((s) ? (s) : "")
#define FLAG(b) ((b) ? "1" : "0")
typedef void *result;

/* One record type serves every object; the enums below name its fields for each kind. */
typedef struct rec rec;
struct rec {
	int refs;
	void (*dispose)(rec *);
	char *s[8];
	int i[16];
	double d[2];
	rec **items;
	int count;
	char *logs;
	size_t logs_len;
};

enum { DESCRIPTION = 0 };                                   /* exception, disconnect reason */
enum { DUE_TO_IGUANA, DUE_TO_PLUGIN, DUE_TO_ERROR };
enum { MESSAGE, MESSAGE_LOG_ID };                           /* destination inputs */
enum { REASON, OUTBOUND, PLUGIN_ID };                       /* event outputs */
enum { PROCESSED, RESEND, DELAY, STOP, STOP_ERROR };
enum { COMPLETED_PLUGIN_ID, COMPLETED_LOG_ID };             /* completed inputs: i[PROCESSED] */
enum { HOST, USERNAME, PASSWORD, FILTER, CHANNEL, QUERY_LOG_ID };   /* log query */
enum { PORT, ENCRYPT, FIRST_INCLUDE, INCLUDE_DELETED = FIRST_INCLUDE + 9, INCLUDE_COUNT = 12 };
enum { AFTER, BEFORE };
enum { SUCCESS = 0, ERROR_DESCRIPTION = 0 };                /* log query result */
enum { MS, DELETED, MARKED, RESUBMITTED, IS_RESUBMISSION }; /* log message: s[] in ENTRY order */

static rec *make(size_t size)
{
	return calloc(1, size);
}

static void addref(rec *r)
{
	__atomic_add_fetch(&r->refs, 1, __ATOMIC_SEQ_CST);
}

static void release(rec *r)
{
	if (__atomic_sub_fetch(&r->refs, 1, __ATOMIC_SEQ_CST) != 0)
		return;
	if (r->dispose)
		r->dispose(r);
	for (int k = 0; k < 8; k++)
		free(r->s[k]);
	for (int k = 0; k < r->count; k++)
		release(r->items[k]);
	free(r->items);
	free(r->logs);
	free(r);
}

static void set(char **field, const char *value)
{
	char *copy = strdup(value ? value : "");
	free(*field);
	*field = copy;
}

static char *format(const char *text, va_list args)
{
	char *formatted;
	return vasprintf(&formatted, text, args) < 0 ? NULL : formatted;
}

static result fail(const char *text, ...)
{
	rec *e = make(sizeof(rec));
	va_list args;
	va_start(args, text);
	e->s[DESCRIPTION] = format(text, args);
	va_end(args);
	return e;
}

static void set_formatted(char **field, const char *text, ...)
{
	va_list args;
	va_start(args, text);
	free(*field);
	*field = format(text, args);
	va_end(args);
}

#define OBJECT(P) \
	EXPORT result P##Create(rec **r) { *r = make(sizeof(rec)); return 0; } \
	EXPORT result P##AddRef(rec *h) { addref(h); return 0; } \
	EXPORT result P##Release(rec *h) { release(h); return 0; }
#define GET_STRING(F, K) EXPORT result F(rec *h, const char **r) { *r = TEXT(h->s[K]); return 0; }
#define SET_STRING(F, K) EXPORT result F(rec *h, const char *v) { set(&h->s[K], v); return 0; }
#define GET_BOOL(F, K) EXPORT result F(rec *h, char *r) { *r = h->i[K] != 0; return 0; }
#define SET_BOOL(F, K) EXPORT result F(rec *h, int32_t v) { h->i[K] = v != 0; return 0; }
#define GET_INT(F, K) EXPORT result F(rec *h, int32_t *r) { *r = h->i[K]; return 0; }
#define SET_INT(F, K) EXPORT result F(rec *h, int32_t v) { h->i[K] = v; return 0; }
#define GET_DOUBLE(F, K) EXPORT result F(rec *h, double *r) { *r = h->d[K]; return 0; }
#define SET_DOUBLE(F, K) EXPORT result F(rec *h, double v) { h->d[K] = v; return 0; }
#define STRING(P, N, K) GET_STRING(P##Get##N, K) SET_STRING(P##Set##N, K)
#define BOOL(P, N, K) GET_BOOL(P##Get##N, K) SET_BOOL(P##Set##N, K)

EXPORT result IGCexceptionAddRef(rec *h) { addref(h); return 0; }
EXPORT result IGCexceptionRelease(rec *h) { release(h); return 0; }
GET_STRING(IGCexceptionGetDescription, DESCRIPTION)

/* Strings cross the boundary as the wrappers pass them: they always ask for UTF-8. */
EXPORT result IGCcharacterEncodingSetCharacterEncoding(const char *encoding)
{
	(void)encoding;
	return 0;
}

OBJECT(IGCdisconnectReason)
GET_BOOL(IGCdisconnectReasonGetDueToIguana, DUE_TO_IGUANA)
GET_BOOL(IGCdisconnectReasonGetDueToPlugin, DUE_TO_PLUGIN)
GET_BOOL(IGCdisconnectReasonGetDueToError, DUE_TO_ERROR)
GET_STRING(IGCdisconnectReasonGetDescription, DESCRIPTION)

/* ---- frames ---- */

static void append(char **buffer, size_t *length, const char *text, size_t n)
{
	*buffer = realloc(*buffer, *length + n + 1);
	memcpy(*buffer + *length, text, n);
	*length += n;
	(*buffer)[*length] = 0;
}

/* Appends one frame, its fields escaped, to *buffer; the list of fields ends with NULL. */
static void frame(char **buffer, size_t *length, const char *field, ...)
{
	va_list args;
	va_start(args, field);
	for (int first = 1; field; field = va_arg(args, const char *), first = 0) {
		if (!first)
			append(buffer, length, "\t", 1);
		for (const char *p = field; *p; p++) {
			const char *escape = *p == '\\' ? "\\\\" : *p == '\t' ? "\\t" : *p == '\n' ? "\\n" : *p == '\r' ? "\\r" : NULL;
			append(buffer, length, escape ? escape : p, escape ? 2 : 1);
		}
	}
	va_end(args);
	append(buffer, length, "\n", 1);
}

/* Splits a received line into at most max unescaped fields, in place. */
static int split(char *line, char **fields, int max)
{
	int n = 0;
	fields[n++] = line;
	for (char *p = line; *p; p++)
		if (*p == '\t' && n < max) {
			*p = 0;
			fields[n++] = p + 1;
		}
	for (int k = 0; k < n; k++) {
		char *out = fields[k];
		for (char *p = fields[k]; *p; p++)
			if (*p == '\\' && p[1]) {
				p++;
				*out++ = *p == 't' ? '\t' : *p == 'n' ? '\n' : *p == 'r' ? '\r' : *p;
			} else
				*out++ = *p;
		*out = 0;
	}
	return n;
}

typedef struct {
	int fd;
	char *data;
	size_t length;
} reader;

/* Returns the next line without its newline (the caller frees it), or NULL at the end. */
static char *read_line(reader *rd)
{
	for (;;) {
		char *end = rd->data ? memchr(rd->data, '\n', rd->length) : NULL;
		if (end) {
			size_t n = end - rd->data;
			char *line = strndup(rd->data, n);
			memmove(rd->data, end + 1, rd->length - n - 1);
			rd->length -= n + 1;
			return line;
		}
		char chunk[4096];
		ssize_t got = recv(rd->fd, chunk, sizeof chunk, 0);
		if (got < 0 && errno == EINTR) /* the runtime's signals interrupt calls with a timeout */
			continue;
		if (got <= 0)
			return NULL;
		append(&rd->data, &rd->length, chunk, got);
	}
}

static int send_all(int fd, const char *data, size_t length)
{
	while (length > 0) {
		ssize_t sent = send(fd, data, length, MSG_NOSIGNAL);
		if (sent < 0 && errno == EINTR)
			continue;
		if (sent <= 0)
			return -1;
		data += sent;
		length -= sent;
	}
	return 0;
}

/* Connects within timeout_ms; on failure returns -1 and a description of the cause. */
static int dial(const char *host, int port, int timeout_ms, char **cause)
{
	struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *list;
	char service[16];
	snprintf(service, sizeof service, "%d", port);
	int status = getaddrinfo(host, service, &hints, &list);
	if (status != 0) {
		*cause = strdup(gai_strerror(status));
		return -1;
	}
	int fd = -1;
	*cause = NULL;
	for (struct addrinfo *a = list; a && fd < 0; a = a->ai_next) {
		fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
		if (fd < 0)
			continue;
		int flags = fcntl(fd, F_GETFL);
		fcntl(fd, F_SETFL, flags | O_NONBLOCK);
		int error = connect(fd, a->ai_addr, a->ai_addrlen) == 0 ? 0 : errno;
		if (error == EINPROGRESS) {
			struct pollfd p = { .fd = fd, .events = POLLOUT };
			socklen_t size = sizeof error;
			int ready;
			while ((ready = poll(&p, 1, timeout_ms)) < 0 && errno == EINTR)
				;
			if (ready == 1)
				getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &size);
			else
				error = ETIMEDOUT;
		}
		if (error == 0) {
			fcntl(fd, F_SETFL, flags);
			break;
		}
		if (error != ETIMEDOUT)
			set(cause, strerror(error));
		else
			set_formatted(cause, "no connection within %d ms", timeout_ms);
		close(fd);
		fd = -1;
	}
	freeaddrinfo(list);
	return fd;
}

/* ---- destinations and sources ---- */

typedef void (*event)(intptr_t listener, void *inputs, void *outputs);
typedef void (*disconnected_event)(intptr_t listener);
static event on_message_received, on_preview_received, on_message_requested, on_request_completed;
static disconnected_event on_destination_disconnected, on_source_disconnected;
static pthread_mutex_t debug_lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct {
	rec r; /* r.i[0]: connect timeout; r.s[0]: debug log file */
	const char *kind;
	pthread_mutex_t lock;
	pthread_cond_t changed;
	intptr_t *listeners;
	int listener_count;
	reader in;
	int connected; /* from Connect until the Disconnected event has been raised */
	int asked;     /* Disconnect was called */
	rec *reason;
} connection;

static void debug(connection *c, const char *what, const char *text, size_t n)
{
	pthread_mutex_lock(&debug_lock);
	FILE *file = c->r.s[0] ? fopen(c->r.s[0], "a") : NULL;
	if (file) {
		fprintf(file, "%s: %.*s\n", what, (int)n, text);
		fclose(file);
	}
	pthread_mutex_unlock(&debug_lock);
}

/* Sends frames, each line of which goes to the debug log. */
static void send_frames(connection *c, const char *frames, size_t length)
{
	for (const char *p = frames; p < frames + length;) {
		const char *end = memchr(p, '\n', frames + length - p);
		debug(c, "sent", p, end - p);
		p = end + 1;
	}
	send_all(c->in.fd, frames, length);
}

/* Reads the next frame, which goes to the debug log; NULL at the end. */
static char *receive(connection *c)
{
	char *line = read_line(&c->in);
	if (line)
		debug(c, "received", line, strlen(line));
	return line;
}

static void dispose_connection(rec *r)
{
	connection *c = (connection *)r;
	free(c->listeners);
	free(c->in.data);
	if (c->reason)
		release(c->reason);
	pthread_mutex_destroy(&c->lock);
	pthread_cond_destroy(&c->changed);
}

static result create_connection(connection **r, const char *kind)
{
	connection *c = (connection *)make(sizeof(connection));
	c->r.dispose = dispose_connection;
	c->r.i[0] = 10000;
	c->kind = kind;
	c->in.fd = -1;
	pthread_mutex_init(&c->lock, NULL);
	pthread_cond_init(&c->changed, NULL);
	*r = c;
	return 0;
}

static result listen_to(connection *c, intptr_t listener, int add)
{
	pthread_mutex_lock(&c->lock);
	if (add) {
		c->listeners = realloc(c->listeners, (c->listener_count + 1) * sizeof(intptr_t));
		c->listeners[c->listener_count++] = listener;
	} else
		for (int k = 0; k < c->listener_count; k++)
			if (c->listeners[k] == listener) {
				c->listeners[k] = c->listeners[--c->listener_count];
				break;
			}
	pthread_mutex_unlock(&c->lock);
	return 0;
}

/* Calls the callback once per listener, on the calling (reader) thread, outside the lock. */
static void raise_event(connection *c, event callback, disconnected_event disconnected, rec *inputs, rec *outputs)
{
	pthread_mutex_lock(&c->lock);
	int n = c->listener_count;
	intptr_t listeners[n > 0 ? n : 1];
	memcpy(listeners, c->listeners, n * sizeof(intptr_t));
	pthread_mutex_unlock(&c->lock);
	for (int k = 0; k < n; k++)
		if (disconnected)
			disconnected(listeners[k]);
		else if (callback)
			callback(listeners[k], inputs, outputs);
}

/* Raises an event with new inputs and outputs; returns the outputs, which the caller releases. */
static rec *raise_with(connection *c, event callback, rec *inputs)
{
	rec *outputs = make(sizeof(rec));
	addref(inputs);
	addref(outputs);
	raise_event(c, callback, NULL, inputs, outputs);
	release(inputs);
	send_frames(c, outputs->logs, outputs->logs_len);
	return outputs;
}

static void destination_message(connection *c, event callback, const char *log_id, const char *text)
{
	rec *inputs = make(sizeof(rec));
	set(&inputs->s[MESSAGE], text);
	set(&inputs->s[MESSAGE_LOG_ID], log_id);
	rec *o = raise_with(c, callback, inputs);
	char delay[16], *result = NULL;
	size_t length = 0;
	snprintf(delay, sizeof delay, "%d", o->i[DELAY]);
	frame(&result, &length, "RESULT", FLAG(o->i[PROCESSED]), FLAG(o->i[RESEND]), delay, FLAG(o->i[STOP]),
	      FLAG(o->i[STOP_ERROR]), TEXT(o->s[REASON]), NULL);
	send_frames(c, result, length);
	free(result);
	release(o);
}

static void source_request(connection *c)
{
	rec *o = raise_with(c, on_message_requested, make(sizeof(rec)));
	char *outbound = NULL;
	size_t length = 0;
	frame(&outbound, &length, "OUTBOUND", TEXT(o->s[PLUGIN_ID]), TEXT(o->s[OUTBOUND]), FLAG(o->i[STOP]),
	      FLAG(o->i[STOP_ERROR]), TEXT(o->s[REASON]), NULL);
	send_frames(c, outbound, length);
	free(outbound);
	release(o);
}

static void source_completed(connection *c, char **fields)
{
	rec *inputs = make(sizeof(rec));
	set(&inputs->s[COMPLETED_PLUGIN_ID], fields[1]);
	set(&inputs->s[COMPLETED_LOG_ID], fields[2]);
	inputs->i[PROCESSED] = atoi(fields[3]);
	release(raise_with(c, on_request_completed, inputs));
}

static void *serve(void *argument)
{
	connection *c = argument;
	rec *reason = make(sizeof(rec));
	char *line, *f[8];
	int destination = c->kind[0] == 'D';
	while ((line = receive(c))) {
		int n = split(line, f, 8);
		if (!strcmp(f[0], "STOP")) {
			reason->i[DUE_TO_IGUANA] = 1;
			reason->i[DUE_TO_ERROR] = n > 1 && atoi(f[1]);
			set(&reason->s[DESCRIPTION], n > 2 ? f[2] : "");
			free(line);
			break;
		} else if (destination && n >= 3 && !strcmp(f[0], "MESSAGE"))
			destination_message(c, on_message_received, f[1], f[2]);
		else if (destination && n >= 3 && !strcmp(f[0], "PREVIEW"))
			destination_message(c, on_preview_received, f[1], f[2]);
		else if (!destination && !strcmp(f[0], "REQUEST"))
			source_request(c);
		else if (!destination && n >= 4 && !strcmp(f[0], "COMPLETED"))
			source_completed(c, f);
		free(line);
	}
	pthread_mutex_lock(&c->lock);
	if (!reason->i[DUE_TO_IGUANA] && c->asked) {
		reason->i[DUE_TO_PLUGIN] = 1;
		set(&reason->s[DESCRIPTION], "Disconnected by the plugin");
	} else if (!reason->i[DUE_TO_IGUANA]) {
		reason->i[DUE_TO_ERROR] = 1;
		set(&reason->s[DESCRIPTION], "The connection to the engine was lost");
	}
	addref(reason);
	if (c->reason)
		release(c->reason);
	c->reason = reason;
	close(c->in.fd);
	c->in.fd = -1;
	c->in.length = 0;
	pthread_mutex_unlock(&c->lock);
	debug(c, "disconnected", reason->s[DESCRIPTION], strlen(reason->s[DESCRIPTION]));
	raise_event(c, NULL, destination ? on_destination_disconnected : on_source_disconnected, NULL, NULL);
	pthread_mutex_lock(&c->lock);
	c->connected = 0;
	pthread_cond_broadcast(&c->changed);
	pthread_mutex_unlock(&c->lock);
	release(&c->r);
	return NULL;
}

static result connect_to(connection *c, const char *host, int port, const char *channel)
{
	pthread_mutex_lock(&c->lock);
	int busy = c->connected;
	c->connected = 1;
	pthread_mutex_unlock(&c->lock);
	if (busy)
		return fail("Already connected");
	char *cause, *hello = NULL, *answer = NULL, *f[2];
	size_t length = 0;
	result failure = NULL;
	int timeout = c->r.i[0];
	int fd = dial(host, port, timeout, &cause);
	if (fd < 0) {
		failure = fail("Could not connect to %s:%d: %s", host, port, cause);
		free(cause);
	} else {
		char text[300];
		debug(c, "connected", text, snprintf(text, sizeof text, "%.200s:%d", host, port));
		struct timeval wait = { timeout / 1000, timeout % 1000 * 1000 }, forever = { 0, 0 };
		setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &wait, sizeof wait);
		c->in.fd = fd;
		frame(&hello, &length, c->kind, channel, NULL);
		send_frames(c, hello, length);
		free(hello);
		answer = receive(c);
		if (!answer)
			failure = fail("The engine at %s:%d did not answer within %d ms", host, port, timeout);
		else if (split(answer, f, 2) == 2 && !strcmp(f[0], "ERROR"))
			failure = fail("The engine refused channel '%s': %s", channel, f[1]);
		else if (strcmp(f[0], "OK"))
			failure = fail("Unexpected answer from the engine: %s", f[0]);
		free(answer);
		setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &forever, sizeof forever);
	}
	pthread_mutex_lock(&c->lock);
	pthread_t thread;
	c->asked = 0;
	if (!failure) {
		if (c->reason)
			release(c->reason);
		c->reason = NULL;
		addref(&c->r);
		if (pthread_create(&thread, NULL, serve, c) == 0)
			pthread_detach(thread);
		else
			failure = fail("Could not start the reader thread");
	}
	if (failure) {
		if (fd >= 0)
			close(fd);
		c->in.fd = -1;
		c->in.length = 0;
		c->connected = 0;
	}
	pthread_mutex_unlock(&c->lock);
	return failure;
}

static result disconnect(connection *c)
{
	pthread_mutex_lock(&c->lock);
	c->asked = 1;
	if (c->in.fd >= 0)
		shutdown(c->in.fd, SHUT_RDWR);
	pthread_mutex_unlock(&c->lock);
	return 0;
}

/* Waits until the Disconnected event has been raised; timeout_ms < 0 waits without end. */
static int wait_for_disconnect(connection *c, int timeout_ms)
{
	struct timespec end;
	clock_gettime(CLOCK_REALTIME, &end);
	long nanoseconds = end.tv_nsec + timeout_ms % 1000 * 1000000L;
	end.tv_sec += timeout_ms / 1000 + nanoseconds / 1000000000L;
	end.tv_nsec = nanoseconds % 1000000000L;
	pthread_mutex_lock(&c->lock);
	int timed_out = 0;
	while (c->connected && !timed_out)
		if (timeout_ms < 0)
			pthread_cond_wait(&c->changed, &c->lock);
		else
			timed_out = pthread_cond_timedwait(&c->changed, &c->lock, &end) == ETIMEDOUT;
	int done = !c->connected;
	pthread_mutex_unlock(&c->lock);
	return done;
}

static result get_disconnect_reason(connection *c, rec **r)
{
	rec *copy = make(sizeof(rec));
	pthread_mutex_lock(&c->lock);
	if (c->reason) {
		memcpy(copy->i, c->reason->i, sizeof copy->i);
		set(&copy->s[DESCRIPTION], c->reason->s[DESCRIPTION]);
	}
	pthread_mutex_unlock(&c->lock);
	*r = copy;
	return 0;
}

static result set_debug_file(connection *c, const char *file)
{
	pthread_mutex_lock(&debug_lock);
	set(&c->r.s[0], file);
	pthread_mutex_unlock(&debug_lock);
	return 0;
}

/* The six callbacks are set once per process. */
#define SET_CALLBACK(F, TYPE, CALLBACK) EXPORT result F(TYPE e) { CALLBACK = e; return 0; }
#define CONNECTION(P, KIND, ON_DISCONNECTED) \
	EXPORT result P##Create(connection **r) { return create_connection(r, KIND); } \
	EXPORT result P##AddRef(rec *h) { addref(h); return 0; } \
	EXPORT result P##Release(rec *h) { release(h); return 0; } \
	EXPORT result P##AddListener(connection *c, intptr_t l) { return listen_to(c, l, 1); } \
	EXPORT result P##RemoveListener(connection *c, intptr_t l) { return listen_to(c, l, 0); } \
	EXPORT result P##GetDisconnectReason(connection *c, rec **r) { return get_disconnect_reason(c, r); } \
	GET_INT(P##GetConnectTimeout, 0) \
	SET_INT(P##SetConnectTimeout, 0) \
	EXPORT result P##EnableDebugLogging(connection *c, const char *file) { return set_debug_file(c, file); } \
	EXPORT result P##Connect(connection *c, const char *host, int32_t port, const char *channel) \
	{ return connect_to(c, host, port, channel); } \
	EXPORT result P##Disconnect(connection *c) { return disconnect(c); } \
	EXPORT result P##WaitForDisconnect(connection *c) { wait_for_disconnect(c, -1); return 0; } \
	EXPORT result P##WaitForDisconnectWithTimeout(connection *c, int32_t ms, char *r) \
	{ *r = wait_for_disconnect(c, ms < 0 ? 0 : ms); return 0; } \
	SET_CALLBACK(P##SetDisconnectedCallback, disconnected_event, ON_DISCONNECTED)

CONNECTION(IGCdestination, "DESTINATION", on_destination_disconnected)
CONNECTION(IGCsource, "SOURCE", on_source_disconnected)

SET_CALLBACK(IGCdestinationSetMessageReceivedCallback, event, on_message_received)
SET_CALLBACK(IGCdestinationSetResubmissionPreviewMessageReceivedCallback, event, on_preview_received)
SET_CALLBACK(IGCsourceSetMessageRequestedCallback, event, on_message_requested)
SET_CALLBACK(IGCsourceSetMessageRequestCompletedCallback, event, on_request_completed)

/* ---- the events' inputs and outputs ---- */

#define LOG_MESSAGE(P, LEVEL) EXPORT result P##Add##LEVEL##LogMessage(rec *h, const char *text) \
	{ frame(&h->logs, &h->logs_len, "LOG", #LEVEL, text, NULL); return 0; }
#define OUTPUTS(P) OBJECT(P) \
	LOG_MESSAGE(P, Error) LOG_MESSAGE(P, Warning) LOG_MESSAGE(P, Info) LOG_MESSAGE(P, Debug) \
	BOOL(P, StopChannelFlag, STOP) BOOL(P, StopChannelErrorFlag, STOP_ERROR) STRING(P, StopChannelReason, REASON)

OBJECT(IGCdestinationMessageReceivedEventInputs)
GET_STRING(IGCdestinationMessageReceivedEventInputsGetMessage, MESSAGE)
GET_STRING(IGCdestinationMessageReceivedEventInputsGetMessageLogId, MESSAGE_LOG_ID)
OUTPUTS(IGCdestinationMessageReceivedEventOutputs)
BOOL(IGCdestinationMessageReceivedEventOutputs, MessageProcessedFlag, PROCESSED)
BOOL(IGCdestinationMessageReceivedEventOutputs, ResendMessageFlag, RESEND)
GET_INT(IGCdestinationMessageReceivedEventOutputsGetResendMessageDelay, DELAY)
SET_INT(IGCdestinationMessageReceivedEventOutputsSetResendMessageDelay, DELAY)

OBJECT(IGCsourceMessageRequestedEventInputs)
OUTPUTS(IGCsourceMessageRequestedEventOutputs)
STRING(IGCsourceMessageRequestedEventOutputs, OutboundMessage, OUTBOUND)
STRING(IGCsourceMessageRequestedEventOutputs, PluginMessageId, PLUGIN_ID)

OBJECT(IGCsourceMessageRequestCompletedEventInputs)
GET_STRING(IGCsourceMessageRequestCompletedEventInputsGetPluginMessageId, COMPLETED_PLUGIN_ID)
GET_STRING(IGCsourceMessageRequestCompletedEventInputsGetMessageLogId, COMPLETED_LOG_ID)
GET_BOOL(IGCsourceMessageRequestCompletedEventInputsGetMessageProcessed, PROCESSED)
OBJECT(IGCsourceMessageRequestCompletedEventOutputs)

/* ---- the log query ---- */

EXPORT result IGClogQueryCreate(rec **r)
{
	rec *q = make(sizeof(rec));
	set(&q->s[HOST], "localhost");
	for (int k = FIRST_INCLUDE; k < FIRST_INCLUDE + INCLUDE_COUNT; k++)
		q->i[k] = k != INCLUDE_DELETED;
	*r = q;
	return 0;
}

EXPORT result IGClogQueryAddRef(rec *h) { addref(h); return 0; }
EXPORT result IGClogQueryRelease(rec *h) { release(h); return 0; }
STRING(IGClogQuery, Host, HOST)
GET_INT(IGClogQueryGetPort, PORT)
SET_INT(IGClogQuerySetPort, PORT)
STRING(IGClogQuery, Username, USERNAME)
STRING(IGClogQuery, Password, PASSWORD)
BOOL(IGClogQuery, Encrypt, ENCRYPT)
STRING(IGClogQuery, Filter, FILTER)
STRING(IGClogQuery, ChannelName, CHANNEL)
STRING(IGClogQuery, MessageLogId, QUERY_LOG_ID)
/* The order of the Include flags is the order of the QUERY frame's flags field. */
BOOL(IGClogQuery, IncludeMessageMessages, FIRST_INCLUDE)
BOOL(IGClogQuery, IncludeAckMessages, FIRST_INCLUDE + 1)
BOOL(IGClogQuery, IncludeSuccessMessages, FIRST_INCLUDE + 2)
BOOL(IGClogQuery, IncludeWarningMessages, FIRST_INCLUDE + 3)
BOOL(IGClogQuery, IncludeErrorMessages, FIRST_INCLUDE + 4)
BOOL(IGClogQuery, IncludeMarkedErrorMessages, FIRST_INCLUDE + 5)
BOOL(IGClogQuery, IncludeUnmarkedErrorMessages, FIRST_INCLUDE + 6)
BOOL(IGClogQuery, IncludeInfoMessages, FIRST_INCLUDE + 7)
BOOL(IGClogQuery, IncludeDebugMessages, FIRST_INCLUDE + 8)
BOOL(IGClogQuery, IncludeDeleted, INCLUDE_DELETED)
BOOL(IGClogQuery, IncludeNonDeleted, FIRST_INCLUDE + 10)
BOOL(IGClogQuery, IncludeSourceLogs, FIRST_INCLUDE + 11)
GET_DOUBLE(IGClogQueryGetAfter, AFTER)
SET_DOUBLE(IGClogQuerySetAfter, AFTER)
GET_DOUBLE(IGClogQueryGetBefore, BEFORE)
SET_DOUBLE(IGClogQuerySetBefore, BEFORE)

/* Failures to reach or use the engine give a result with Success false, not an exception. */
EXPORT result IGClogQueryExecute(rec *q, rec **r)
{
	rec *result = make(sizeof(rec));
	char *cause, *query = NULL, *line, *f[12], flags[INCLUDE_COUNT + 1], after[32], before[32];
	size_t length = 0;
	*r = result;
	if (q->i[ENCRYPT]) {
		set(&result->s[ERROR_DESCRIPTION], "Encrypt is set, but the engine offers no encrypted connections");
		return 0;
	}
	const char *host = TEXT(q->s[HOST]);
	reader in = { dial(host, q->i[PORT], 10000, &cause), NULL, 0 };
	if (in.fd < 0) {
		set_formatted(&result->s[ERROR_DESCRIPTION], "Could not connect to %s:%d: %s", host, q->i[PORT], cause);
		free(cause);
		return 0;
	}
	for (int k = 0; k < INCLUDE_COUNT; k++)
		flags[k] = q->i[FIRST_INCLUDE + k] ? '1' : '0';
	flags[INCLUDE_COUNT] = 0;
	snprintf(after, sizeof after, "%.17g", q->d[AFTER]);
	snprintf(before, sizeof before, "%.17g", q->d[BEFORE]);
	frame(&query, &length, "QUERY", TEXT(q->s[USERNAME]), TEXT(q->s[PASSWORD]), TEXT(q->s[CHANNEL]), TEXT(q->s[FILTER]),
	      TEXT(q->s[QUERY_LOG_ID]), flags, after, before, NULL);
	send_all(in.fd, query, length);
	free(query);
	set(&result->s[ERROR_DESCRIPTION], "The engine closed the connection before the end of the result");
	while ((line = read_line(&in))) {
		int n = split(line, f, 12);
		if (!strcmp(f[0], "ENTRY") && n == 12) {
			rec *m = make(sizeof(rec));
			for (int k = 0; k < 5; k++)
				set(&m->s[k], f[1 + k]);
			m->d[0] = strtod(f[6], NULL);
			for (int k = MS; k <= IS_RESUBMISSION; k++)
				m->i[k] = atoi(f[7 + k]);
			addref(m);
			result->items = realloc(result->items, (result->count + 1) * sizeof(rec *));
			result->items[result->count++] = m;
		} else if (!strcmp(f[0], "END") || !strcmp(f[0], "ERROR")) {
			result->i[SUCCESS] = !strcmp(f[0], "END");
			set(&result->s[ERROR_DESCRIPTION], result->i[SUCCESS] ? "" : n > 1 ? f[1] : "");
			free(line);
			break;
		}
		free(line);
	}
	free(in.data);
	close(in.fd);
	return 0;
}

OBJECT(IGClogQueryResult)
GET_BOOL(IGClogQueryResultGetSuccess, SUCCESS)
GET_STRING(IGClogQueryResultGetErrorDescription, ERROR_DESCRIPTION)

EXPORT result IGClogQueryResultCountOfMessage(rec *h, int32_t *r)
{
	*r = h->count;
	return 0;
}

EXPORT result IGClogQueryResultGetMessage(rec *h, int32_t index, rec **r)
{
	if (index < 0 || index >= h->count)
		return fail("Message index %d is out of range: the result holds %d messages", index, h->count);
	*r = h->items[index];
	return 0;
}

OBJECT(IGClogMessage)
GET_STRING(IGClogMessageGetChannelName, 0)
GET_STRING(IGClogMessageGetMessageType, 1)
GET_STRING(IGClogMessageGetContent, 2)
GET_STRING(IGClogMessageGetMessageLogId, 3)
GET_STRING(IGClogMessageGetReferenceLogId, 4)
GET_DOUBLE(IGClogMessageGetTimeStamp, 0)
GET_INT(IGClogMessageGetMilliseconds, MS)
GET_BOOL(IGClogMessageGetDeleted, DELETED)
GET_BOOL(IGClogMessageGetMarkedError, MARKED)
GET_BOOL(IGClogMessageGetResubmitted, RESUBMITTED)
GET_BOOL(IGClogMessageGetIsResubmission, IS_RESUBMISSION)
