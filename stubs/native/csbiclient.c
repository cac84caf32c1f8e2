/* Stand-in for CSBIClientDLL, the native BI logging client, and for the BI server it sends to.
 * Exports the BiLogger_* functions BI.cs declares (cdecl, ANSI strings, int for a Win32 BOOL).
 * A finished record waits in the send queue until Flush appends it to the local store
 * (<path>/<dbName>, one JSON line per row); FlushAll also delivers the stored rows to the
 * server's stand-in, the file BiServer.jsonl in the store's folder, and empties the store. */
#include <limits.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define STUB_VERSION 1
#define DEFAULT_DB "BiLogger.db"
#define SERVER_FILE "BiServer.jsonl"

typedef struct { char *s; size_t len, cap; } Buf;
typedef struct { char *category; Buf data; } Record;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int running, version;
static char *app_id, *environment;
static char store[PATH_MAX], server[PATH_MAX];
static Buf queue;                       /* JSON lines not yet flushed to the store */
static int queued;

static void put(Buf *b, const char *fmt, ...)
{
    va_list ap;
    int n;
    va_start(ap, fmt);
    n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (b->len + n + 1 > b->cap) {
        b->cap = (b->len + n + 1) * 2;
        b->s = realloc(b->s, b->cap);
    }
    va_start(ap, fmt);
    vsnprintf(b->s + b->len, n + 1, fmt, ap);
    va_end(ap);
    b->len += n;
}

static void put_string(Buf *b, const char *s)
{
    put(b, "\"");
    for (; s && *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') put(b, "\\%c", c);
        else if (c == '\n') put(b, "\\n");
        else if (c == '\r') put(b, "\\r");
        else if (c == '\t') put(b, "\\t");
        else if (c < 0x20) put(b, "\\u%04x", c);
        else put(b, "%c", c);
    }
    put(b, "\"");
}

static void enqueue(const char *category, Buf *data)
{
    struct timespec ts;
    struct tm tm;
    char when[32];
    clock_gettime(CLOCK_REALTIME, &ts);
    gmtime_r(&ts.tv_sec, &tm);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", &tm);
    put(&queue, "{\"category\":");
    put_string(&queue, category);
    put(&queue, ",\"appId\":");
    put_string(&queue, app_id);
    put(&queue, ",\"version\":%d,\"environment\":", version);
    put_string(&queue, environment);
    put(&queue, ",\"time\":\"%s.%03ldZ\",\"data\":{%s}}\n", when, ts.tv_nsec / 1000000,
        data->s ? data->s : "");
    queued++;
}

static void flush_queue(void)
{
    FILE *f;
    if (!queued || !(f = fopen(store, "a"))) return;
    fwrite(queue.s, 1, queue.len, f);
    fclose(f);
    queue.len = 0;
    queued = 0;
}

static int stored_rows(void)
{
    FILE *f = running ? fopen(store, "r") : NULL;
    int c, rows = 0;
    if (!f) return 0;
    while ((c = fgetc(f)) != EOF) rows += c == '\n';
    fclose(f);
    return rows;
}

static void stop(void)
{
    flush_queue();
    queue.len = 0;                      /* what could not be stored is lost */
    queued = 0;
    free(app_id);
    app_id = NULL;
    running = 0;
}

/* Without a path the store goes to the current directory, without a dbName to BiLogger.db. */
int BiLogger_Init3(int ver, const char *appId, const char *path, const char *dbName)
{
    char cwd[PATH_MAX];
    if (!appId || !*appId) return 0;
    pthread_mutex_lock(&lock);
    if (running) stop();
    if ((!path || !*path) && !(path = getcwd(cwd, sizeof cwd))) path = ".";
    if (!dbName || !*dbName) dbName = DEFAULT_DB;
    snprintf(store, sizeof store, "%s/%s", path, dbName);
    snprintf(server, sizeof server, "%s/%s", path, SERVER_FILE);
    app_id = strdup(appId);
    version = ver;
    running = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

int BiLogger_Init2(int ver, const char *appId, const char *path)
{
    return BiLogger_Init3(ver, appId, path, NULL);
}

int BiLogger_Init(int ver, const char *appId)
{
    return BiLogger_Init3(ver, appId, NULL, NULL);
}

void *BiLogger_Log(const char *category)
{
    Record *r = NULL;
    pthread_mutex_lock(&lock);
    if (running) {
        r = calloc(1, sizeof *r);
        r->category = strdup(category ? category : "");
    }
    pthread_mutex_unlock(&lock);
    return r;
}

static void add_key(Record *r, const char *key)
{
    if (r->data.len) put(&r->data, ",");
    put_string(&r->data, key);
    put(&r->data, ":");
}

void BiLogger_AddDataInt(Record *r, const char *key, int value)
{
    if (r) { add_key(r, key); put(&r->data, "%d", value); }
}

void BiLogger_AddDataLong(Record *r, const char *key, long long value)
{
    if (r) { add_key(r, key); put(&r->data, "%lld", value); }
}

void BiLogger_AddDataBool(Record *r, const char *key, int value)
{
    if (r) { add_key(r, key); put(&r->data, value ? "true" : "false"); }
}

void BiLogger_AddDataDouble(Record *r, const char *key, double value)
{
    if (!r) return;
    add_key(r, key);
    if (value != value || value - value != 0) put(&r->data, "null");   /* NaN, infinity */
    else {
        char s[32];
        snprintf(s, sizeof s, "%.15g", value);
        if (strtod(s, NULL) != value) snprintf(s, sizeof s, "%.17g", value);
        put(&r->data, "%s", s);
    }
}

void BiLogger_AddDataString(Record *r, const char *key, const char *value)
{
    if (r) { add_key(r, key); put_string(&r->data, value); }
}

void BiLogger_SendAndFree(Record *r)
{
    if (!r) return;
    pthread_mutex_lock(&lock);
    if (running) enqueue(r->category, &r->data);
    pthread_mutex_unlock(&lock);
    free(r->category);
    free(r->data.s);
    free(r);
}

void BiLogger_SendErrorLog(int errorType, const char *errorMessage)
{
    Buf data = { 0 };
    pthread_mutex_lock(&lock);
    if (running) {
        put(&data, "\"errorType\":%d,\"errorMessage\":", errorType);
        put_string(&data, errorMessage);
        enqueue("error", &data);
        free(data.s);
    }
    pthread_mutex_unlock(&lock);
}

void BiLogger_Flush(void)
{
    pthread_mutex_lock(&lock);
    if (running) flush_queue();
    pthread_mutex_unlock(&lock);
}

void BiLogger_FlushAll(void)
{
    FILE *in, *out;
    char chunk[4096];
    size_t n;
    pthread_mutex_lock(&lock);
    if (running) {
        flush_queue();
        if ((in = fopen(store, "r")) != NULL) {
            if ((out = fopen(server, "a")) != NULL) {
                while ((n = fread(chunk, 1, sizeof chunk, in)) > 0) fwrite(chunk, 1, n, out);
                fclose(out);
                truncate(store, 0);             /* delivered: the store is empty again */
            }
            fclose(in);
        }
    }
    pthread_mutex_unlock(&lock);
}

int BiLogger_GetDBRemainRowCount(void)
{
    int rows;
    pthread_mutex_lock(&lock);
    rows = stored_rows();
    pthread_mutex_unlock(&lock);
    return rows;
}

int BiLogger_IsSendQueueEmpty(void)
{
    int empty;
    pthread_mutex_lock(&lock);
    empty = queued == 0;
    pthread_mutex_unlock(&lock);
    return empty;
}

/* Empty when nothing waits for delivery: neither queued records nor stored rows. */
int BiLogger_IsFlushQueueEmpty(void)
{
    int empty;
    pthread_mutex_lock(&lock);
    empty = queued == 0 && stored_rows() == 0;
    pthread_mutex_unlock(&lock);
    return empty;
}

void BiLogger_SetEnvironment(const char *env)
{
    pthread_mutex_lock(&lock);
    free(environment);
    environment = strdup(env ? env : "");
    pthread_mutex_unlock(&lock);
}

int BiLogger_GetVersion(void)
{
    return STUB_VERSION;
}

void BiLogger_GetSerialNum(char *buf, int size)
{
    FILE *f = fopen("/etc/machine-id", "r");
    size_t n = 0;
    if (!buf || size <= 0) return;
    if (!f) f = fopen("/var/lib/dbus/machine-id", "r");
    if (f) {
        n = fread(buf, 1, size - 1, f);
        fclose(f);
    }
    while (n > 0 && (buf[n - 1] == '\n' || buf[n - 1] == ' ')) n--;
    buf[n] = '\0';
}

void BiLogger_Deinit(void)
{
    pthread_mutex_lock(&lock);
    if (running) stop();
    pthread_mutex_unlock(&lock);
}
