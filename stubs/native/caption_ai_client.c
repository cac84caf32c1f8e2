/* Stand-in for the native library caption-ai-client and for the caption hub it talks to.
 * Exports the CAC_* functions CaptionAIManager.cs calls (cdecl, ANSI/UTF-8 strings, result
 * buffers filled within the length passed, event callbacks given back their thisPtr).
 * The hub lives in this process and nothing goes over the network: connect only checks the url's
 * form and that a token is given; rooms, their caption status and locales, meetings and the relay
 * of captions are kept here. Cloud speech gathers the audio a client sends per utterance and, when
 * the client reports the end of speech or a muted mic, recognizes it with pocketsphinx_continuous
 * (pocketsphinx-en-us) and translates it with apertium (eng-spa) on a thread of its own.
 * Settings (environment): CAPTION_HUB_TOKEN_KEY and CAPTION_HUB_TOKEN_REGION, the speech key and
 * region CAC_requestAzureToken hands out (sign-in is not rebuilt; an empty key fails the request),
 * default "caption-hub-local-key" and "local". */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

extern char **environ;

#define MODEL "/usr/share/pocketsphinx/model/en-us"
#define STATUS_LENGTH 256
#define TOKEN_LENGTH 2048
enum { E_INPUT = 400, E_TOKEN = 401, E_NOKEY = 403, E_NOROOM = 404, E_NOTCONNECTED = 412, E_SPACE = 413 };

typedef void (*event_cb)(const char *name, const char *data, void *self);
typedef void (*connect_cb)(const char *nsp);
typedef void (*disconnect_cb)(int type, const char *detail);
typedef void (*connect_error_cb)(const char *json);

typedef struct { char *s; size_t len, cap; } Buf;
typedef struct { char **v; int n; } List;
typedef struct Ev { char *name; event_cb cb; void *self; struct Ev *next; } Ev;
typedef struct Room { char *rid; int meeting; char *meeting_lang; struct Room *next; } Room;
typedef struct Job {
    Buf pcm; long long offset; int translate; char *src, *uid, *name; List targets; struct Job *next;
} Job;
typedef struct Client {
    char *uid, *name, *locale;
    int connected, caption, busy, closing, has_worker;
    Room *room;
    connect_cb on_connect; disconnect_cb on_disconnect; connect_error_cb on_connect_error;
    Ev *events;
    /* cloud speech: config, mic and speech state, the utterance being gathered */
    int mode, mic;
    char *source_lang, *transcription_lang;
    List targets;
    Buf audio; long long received, utterance_start;
    Job *jobs; pthread_t worker; pthread_cond_t work;
    struct Client *next;
} Client;

static pthread_mutex_t hub = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t idle = PTHREAD_COND_INITIALIZER;
static Client *clients;
static Room *rooms;
static __thread int delivering;

/* ---------- strings and JSON ---------- */
static void bputn(Buf *b, const char *s, size_t n) {
    if (b->len + n + 1 > b->cap) { b->cap = (b->len + n + 1) * 2; b->s = realloc(b->s, b->cap); }
    memcpy(b->s + b->len, s, n);
    b->len += n;
    b->s[b->len] = 0;
}
static void bput(Buf *b, const char *s) { bputn(b, s, strlen(s)); }
static void bputc(Buf *b, char c) { bputn(b, &c, 1); }
static void bstr(Buf *b, const char *s) {
    if (!s) { bput(b, "null"); return; }
    bputc(b, '"');
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        char esc[8];
        if (c == '"' || c == '\\') { bputc(b, '\\'); bputc(b, c); }
        else if (c < 0x20) { snprintf(esc, sizeof esc, "\\u%04x", c); bput(b, esc); }
        else bputc(b, c);
    }
    bputc(b, '"');
}
static char *sdup(const char *s) { return s ? strdup(s) : NULL; }
static void set(char **field, const char *s) { free(*field); *field = sdup(s); }
static void ladd(List *l, const char *s) {
    if (!s || !*s) return;
    for (int i = 0; i < l->n; i++) if (!strcmp(l->v[i], s)) return;
    l->v = realloc(l->v, sizeof(char *) * (l->n + 1));
    l->v[l->n++] = strdup(s);
}
static void lfree(List *l) { for (int i = 0; i < l->n; i++) free(l->v[i]); free(l->v); l->v = NULL; l->n = 0; }

static const char *ws(const char *p) { while (p && isspace((unsigned char)*p)) p++; return p; }
static const char *skip_str(const char *p) {
    for (p++; *p && *p != '"'; p++) if (*p == '\\' && p[1]) p++;
    return *p ? p + 1 : NULL;
}
static const char *skip_val(const char *p) {
    p = ws(p);
    if (!p) return NULL;
    if (*p == '"') return skip_str(p);
    if (*p == '{' || *p == '[') {
        for (int depth = 0; *p; p++) {
            if (*p == '"') { if (!(p = skip_str(p))) return NULL; p--; }
            else if (*p == '{' || *p == '[') depth++;
            else if ((*p == '}' || *p == ']') && --depth == 0) return p + 1;
        }
        return NULL;
    }
    while (*p && *p != ',' && *p != '}' && *p != ']' && !isspace((unsigned char)*p)) p++;
    return p;
}
/* The value of a top-level member of a JSON object, or NULL. */
static const char *jget(const char *json, const char *key) {
    const char *p = ws(json);
    if (!p || *p != '{') return NULL;
    for (p = ws(p + 1); p && *p == '"'; ) {
        const char *k = p + 1, *e = skip_str(p);
        if (!e) return NULL;
        p = ws(e);
        if (*p != ':') return NULL;
        p = ws(p + 1);
        if ((size_t)(e - 1 - k) == strlen(key) && !strncmp(k, key, e - 1 - k)) return p;
        p = ws(skip_val(p));
        if (!p || *p != ',') return NULL;
        p = ws(p + 1);
    }
    return NULL;
}
static int hex4(const char *p) {
    int v = 0;
    for (int i = 0; i < 4; i++) {
        int c = p[i], d = isdigit(c) ? c - '0' : (c >= 'a' && c <= 'f') ? c - 'a' + 10 : (c >= 'A' && c <= 'F') ? c - 'A' + 10 : -1;
        if (d < 0) return -1;
        v = v * 16 + d;
    }
    return v;
}
/* A JSON string value decoded (malloc'd), or NULL when the value is not a string. */
static char *jstr(const char *p) {
    if (!p || *p != '"') return NULL;
    Buf b = {0};
    bput(&b, "");
    for (p++; *p && *p != '"'; p++) {
        if (*p != '\\') { bputc(&b, *p); continue; }
        int u;
        switch (*++p) {
        case 'b': bputc(&b, '\b'); break;
        case 'f': bputc(&b, '\f'); break;
        case 'n': bputc(&b, '\n'); break;
        case 'r': bputc(&b, '\r'); break;
        case 't': bputc(&b, '\t'); break;
        case 'u':
            if ((u = hex4(p + 1)) < 0) break;
            p += 4;
            if (u >= 0xD800 && u < 0xDC00 && p[1] == '\\' && p[2] == 'u' && hex4(p + 3) >= 0xDC00) {
                u = 0x10000 + ((u - 0xD800) << 10) + (hex4(p + 3) - 0xDC00);
                p += 6;
            }
            if (u < 0x80) bputc(&b, u);
            else if (u < 0x800) { bputc(&b, 0xC0 | u >> 6); bputc(&b, 0x80 | (u & 63)); }
            else if (u < 0x10000) { bputc(&b, 0xE0 | u >> 12); bputc(&b, 0x80 | (u >> 6 & 63)); bputc(&b, 0x80 | (u & 63)); }
            else { bputc(&b, 0xF0 | u >> 18); bputc(&b, 0x80 | (u >> 12 & 63)); bputc(&b, 0x80 | (u >> 6 & 63)); bputc(&b, 0x80 | (u & 63)); }
            break;
        case 0: p--; break;
        default: bputc(&b, *p);
        }
    }
    return b.s;
}
static void jlist(const char *p, List *l) {
    if (!p || *p != '[') return;
    for (p = ws(p + 1); p && *p == '"'; ) {
        char *s = jstr(p);
        ladd(l, s);
        free(s);
        p = ws(skip_str(p));
        if (!p || *p != ',') return;
        p = ws(p + 1);
    }
}
static int b64(int c) {
    return c >= 'A' && c <= 'Z' ? c - 'A' : c >= 'a' && c <= 'z' ? c - 'a' + 26 : c >= '0' && c <= '9' ? c - '0' + 52
         : c == '+' ? 62 : c == '/' ? 63 : -1;
}
static int fill(char *buffer, int length, const char *json) {
    if (!buffer || length <= 0 || strlen(json) >= (size_t)length) return E_SPACE;
    strcpy(buffer, json);
    return 0;
}

/* ---------- events ---------- */
/* Sends an event to one client (only) or to every member of room r. Called with the hub lock held;
 * the lock is dropped while the callbacks run, and the clients stay busy until they return. */
static void send_event(Client *only, Room *r, const char *ev, const char *data) {
    int n = 0;
    for (Client *c = clients; c; c = c->next) n++;
    struct { Client *c; event_cb cb; void *self; } *t = malloc(sizeof *t * (n + 1));
    n = 0;
    for (Client *c = clients; c; c = c->next) {
        if (only ? c != only : (!r || c->room != r)) continue;
        for (Ev *e = c->events; e; e = e->next)
            if (!strcmp(e->name, ev)) { t[n].c = c; t[n].cb = e->cb; t[n++].self = e->self; c->busy++; break; }
    }
    if (n) {
        delivering++;
        pthread_mutex_unlock(&hub);
        for (int i = 0; i < n; i++) t[i].cb(ev, data, t[i].self);
        pthread_mutex_lock(&hub);
        delivering--;
        for (int i = 0; i < n; i++) t[i].c->busy--;
        pthread_cond_broadcast(&idle);
    }
    free(t);
}
/* Waits until no callback runs for c (unless this thread is itself inside one). */
static void wait_idle(Client *c) {
    while (c->busy && !delivering) pthread_cond_wait(&idle, &hub);
}

static void caption_changed(Room *r, int status_too) {
    Buf locales = {0};
    int status = 0;
    bputc(&locales, '[');
    List seen = {0};
    for (Client *c = clients; c; c = c->next)
        if (c->room == r && c->caption) {
            status = 1;
            int n = seen.n;
            ladd(&seen, c->locale);
            if (seen.n > n) { if (n) bputc(&locales, ','); bstr(&locales, c->locale); }
        }
    bputc(&locales, ']');
    lfree(&seen);
    if (status_too) send_event(NULL, r, "notifyCaptionStatus", status ? "1" : "0");
    send_event(NULL, r, "notifyLocales", locales.s);
    free(locales.s);
}

/* ---------- cloud speech ---------- */
static void lang_of(const char *locale, char out[8]) {
    int i = 0;
    for (; locale && locale[i] && locale[i] != '-' && i < 7; i++) out[i] = tolower((unsigned char)locale[i]);
    out[i] = 0;
}
static int run(const char *cmd) {
    pid_t pid;
    int status;
    char *argv[] = {"sh", "-c", (char *)cmd, NULL};
    if (posix_spawn(&pid, "/bin/sh", NULL, NULL, argv, environ)) return -1;
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR) return errno == ECHILD ? 0 : -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}
static int temp_file(char *path, const char *data, size_t len) {
    strcpy(path, "/tmp/caption-hub-XXXXXX");
    int fd = mkstemp(path);
    if (fd < 0) return -1;
    int ok = write(fd, data, len) == (ssize_t)len;
    close(fd);
    return ok ? 0 : -1;
}
/* The tool's output with its lines joined, or NULL when it fails. */
static char *run_tool(const char *tool, const char *data, size_t len) {
    char in[32], out[32] = "", cmd[512];
    char *text = NULL;
    if (temp_file(in, data, len) == 0 && temp_file(out, "", 0) == 0) {
        snprintf(cmd, sizeof cmd, "%s %s'%s' > '%s' 2>/dev/null", tool, strstr(tool, "apertium") ? "< " : "", in, out);
        FILE *f = run(cmd) == 0 ? fopen(out, "r") : NULL;
        if (f) {
            Buf b = {0};
            char line[4096];
            bput(&b, "");
            while (fgets(line, sizeof line, f)) {
                line[strcspn(line, "\r\n")] = 0;
                if (*line && b.len) bputc(&b, ' ');
                bput(&b, line);
            }
            fclose(f);
            text = b.s;
        }
    }
    unlink(in);
    if (*out) unlink(out);
    return text;
}
static char *recognize(const Buf *pcm, const char *lang, char **error) {
    char msg[128];
    if (strcmp(lang, "en")) {
        snprintf(msg, sizeof msg, "no speech model for language '%s'", lang);
        *error = strdup(msg);
        return NULL;
    }
    Buf wav = {0};
    /* a 16 kHz 16-bit mono WAV header */
    unsigned char h[44] = "RIFF....WAVEfmt ....................data....";
    unsigned v[7][2] = {{4, (unsigned)pcm->len + 36}, {16, 16}, {20, 0x10001}, {24, 16000}, {28, 32000},
                        {32, 0x100002}, {40, (unsigned)pcm->len}};
    for (int i = 0; i < 7; i++)
        for (int k = 0; k < 4; k++) h[v[i][0] + k] = v[i][1] >> (8 * k);
    bputn(&wav, (char *)h, 44);
    bputn(&wav, pcm->s, pcm->len);
    char *text = run_tool("pocketsphinx_continuous -logfn /dev/null -hmm " MODEL "/en-us -lm " MODEL "/en-us.lm.bin -dict "
                          MODEL "/cmudict-en-us.dict -infile", wav.s, wav.len);
    free(wav.s);
    if (!text) *error = strdup("pocketsphinx_continuous failed");
    return text;
}
static char *translate(const char *text, const char *from, const char *to, char **error) {
    static const char *pairs[][3] = {{"en", "es", "eng-spa"}};
    if (!strcmp(from, to)) return strdup(text);
    for (size_t i = 0; i < sizeof pairs / sizeof *pairs; i++)
        if (!strcmp(pairs[i][0], from) && !strcmp(pairs[i][1], to)) {
            char tool[64];
            snprintf(tool, sizeof tool, "apertium -u %s", pairs[i][2]);
            char *out = run_tool(tool, text, strlen(text));
            if (!out) *error = strdup("apertium failed");
            return out;
        }
    return NULL;
}
/* Recognizes and translates one utterance: the Caption JSON in out, "" for no match, or an error. */
static char *process(Job *j, Buf *out) {
    char src[8], to[8], *error = NULL;
    lang_of(j->src, src);
    if (!*src || !strcmp(src, "auto")) strcpy(src, "en");
    char *text = recognize(&j->pcm, src, &error);
    if (!text || !*text) { free(text); return error; }
    static unsigned long long seq;
    char num[64], ts[32];
    time_t now = time(NULL);
    struct tm tm;
    strftime(ts, sizeof ts, "%Y-%m-%dT%H:%M:%SZ", gmtime_r(&now, &tm));
    bput(out, "{\"uid\":");
    bstr(out, j->uid);
    bput(out, ",\"userName\":");
    bstr(out, j->name);
    bput(out, ",\"clientTs\":");
    bstr(out, ts);
    snprintf(num, sizeof num, "%016llx%016llx", (unsigned long long)now, __sync_add_and_fetch(&seq, 1));
    bput(out, ",\"isCompleted\":true,\"resultId\":");
    bstr(out, num);
    bput(out, j->translate ? ",\"resultReason\":\"TranslatedSpeech\",\"text\":" : ",\"resultReason\":\"RecognizedSpeech\",\"text\":");
    bstr(out, text);
    snprintf(num, sizeof num, ",\"duration\":\"%lld\",\"offset\":\"%lld\",\"translation\":{",
             (long long)j->pcm.len / 32 * 10000, j->offset / 32 * 10000);
    bput(out, num);
    for (int i = 0, n = 0; j->translate && i < j->targets.n && !error; i++) {
        lang_of(j->targets.v[i], to);
        char *t = translate(text, src, to, &error);
        if (t && *t) { if (n++) bputc(out, ','); bstr(out, j->targets.v[i]); bputc(out, ':'); bstr(out, t); }
        free(t);
    }
    bput(out, "}}");
    free(text);
    return error;
}
static void job_free(Job *j) {
    free(j->pcm.s); free(j->src); free(j->uid); free(j->name); lfree(&j->targets); free(j);
}
static void *worker_main(void *arg) {
    Client *c = arg;
    pthread_mutex_lock(&hub);
    while (!c->closing) {
        if (!c->jobs) { pthread_cond_wait(&c->work, &hub); continue; }
        Job *j = c->jobs;
        c->jobs = j->next;
        send_event(c, NULL, "notifySpeechServiceStatus", "1");
        pthread_mutex_unlock(&hub);
        Buf caption = {0};
        char *error = process(j, &caption);
        pthread_mutex_lock(&hub);
        if (error) {
            Buf e = {0};
            bput(&e, "{\"Reason\":\"Error\",\"Code\":\"RuntimeError\",\"ErrorDetails\":");
            bstr(&e, error);
            bputc(&e, '}');
            send_event(c, NULL, "notifySpeechServiceError", e.s);
            free(e.s);
        } else if (caption.len && c->room) {
            send_event(NULL, c->room, "notifyCaption", caption.s);
        }
        send_event(c, NULL, "notifySpeechServiceStatus", "0");
        free(error);
        free(caption.s);
        job_free(j);
    }
    pthread_mutex_unlock(&hub);
    return NULL;
}
/* Hands the gathered utterance to the client's speech thread. */
static void flush_utterance(Client *c) {
    if (!c->audio.len || !c->room) { c->audio.len = 0; return; }
    Job *j = calloc(1, sizeof *j), **tail = &c->jobs;
    j->pcm = c->audio;
    memset(&c->audio, 0, sizeof c->audio);
    j->offset = c->utterance_start;
    j->uid = sdup(c->uid);
    j->name = sdup(c->name);
    j->translate = c->mode != 0;
    j->src = sdup(c->mode == 0 ? c->transcription_lang : c->source_lang);
    if (c->room->meeting && c->room->meeting_lang) {
        /* a single-language meeting is transcribed in its language */
        j->translate = 0;
        set(&j->src, c->room->meeting_lang);
    }
    for (int i = 0; i < c->targets.n; i++) ladd(&j->targets, c->targets.v[i]);
    for (Client *m = clients; m; m = m->next)
        if (m->room == c->room && m->caption) ladd(&j->targets, m->locale);
    while (*tail) tail = &(*tail)->next;
    *tail = j;
    if (!c->has_worker) c->has_worker = pthread_create(&c->worker, NULL, worker_main, c) == 0;
    pthread_cond_signal(&c->work);
}

/* ---------- the client ---------- */
static void leave_room(Client *c) {
    Room *r = c->room;
    if (!r) return;
    int had_caption = c->caption;
    c->audio.len = 0;
    c->room = NULL;
    c->caption = 0;
    int members = 0;
    for (Client *m = clients; m; m = m->next) members += m->room == r;
    if (!members) { r->meeting = 0; set(&r->meeting_lang, NULL); }
    if (had_caption) caption_changed(r, 1);
}
static int ready(Client *c, int need_room) {
    return !c ? E_INPUT : !c->connected ? E_NOTCONNECTED : need_room && !c->room ? E_NOROOM : 0;
}

Client *CAC_createCaptionAIClient(void) {
    Client *c = calloc(1, sizeof *c);
    c->mode = 1;
    c->mic = 1;
    pthread_cond_init(&c->work, NULL);
    pthread_mutex_lock(&hub);
    c->next = clients;
    clients = c;
    pthread_mutex_unlock(&hub);
    return c;
}

void CAC_releaseCaptionAIClient(Client *c) {
    if (!c) return;
    pthread_mutex_lock(&hub);
    leave_room(c);
    c->closing = 1;
    pthread_cond_signal(&c->work);
    pthread_mutex_unlock(&hub);
    if (c->has_worker && pthread_equal(c->worker, pthread_self())) { pthread_detach(c->worker); return; }
    if (c->has_worker) pthread_join(c->worker, NULL);
    pthread_mutex_lock(&hub);
    wait_idle(c);
    for (Client **p = &clients; *p; p = &(*p)->next)
        if (*p == c) { *p = c->next; break; }
    pthread_mutex_unlock(&hub);
    while (c->jobs) { Job *j = c->jobs; c->jobs = j->next; job_free(j); }
    while (c->events) { Ev *e = c->events; c->events = e->next; free(e->name); free(e); }
    free(c->uid); free(c->name); free(c->locale); free(c->source_lang); free(c->transcription_lang);
    free(c->audio.s);
    lfree(&c->targets);
    pthread_cond_destroy(&c->work);
    free(c);
}

void CAC_setOnConnectedCb(Client *c, connect_cb cb) { if (c) c->on_connect = cb; }
void CAC_setOnDisonnectedCb(Client *c, disconnect_cb cb) { if (c) c->on_disconnect = cb; }
void CAC_setOnConnectErrorCb(Client *c, connect_error_cb cb) { if (c) c->on_connect_error = cb; }

/* scheme://host[:port][/path][?query]; the namespace is the path. */
static int url_ok(const char *u, char nsp[256]) {
    static const char *schemes[] = {"http://", "https://", "ws://", "wss://"};
    const char *p = NULL;
    for (int i = 0; u && i < 4; i++)
        if (!strncmp(u, schemes[i], strlen(schemes[i]))) p = u + strlen(schemes[i]);
    if (!p || !isalnum((unsigned char)*p)) return 0;
    while (isalnum((unsigned char)*p) || *p == '.' || *p == '-' || *p == '_') p++;
    if (*p == ':') {
        char *end;
        long port = strtol(p + 1, &end, 10);
        if (end == p + 1 || !isdigit((unsigned char)p[1]) || port < 1 || port > 65535) return 0;
        p = end;
    }
    if (*p && *p != '/' && *p != '?') return 0;
    for (const char *q = p; *q; q++) if ((unsigned char)*q <= ' ') return 0;
    size_t n = strcspn(p, "?");
    snprintf(nsp, 256, "%.*s", n && n < 255 ? (int)n : 1, n ? p : "/");
    return 1;
}

int CAC_connect(Client *c, const char *url, const char *uid, const char *name, const char *auth_key,
                const char *auth_value, const char *auth_type, int attempts, unsigned delay_ms) {
    if (!c) return E_INPUT;
    char nsp[256];
    int code = !url_ok(url, nsp) ? E_INPUT : !auth_value || !*auth_value ? E_TOKEN : 0;
    pthread_mutex_lock(&hub);
    set(&c->uid, uid);
    set(&c->name, name);
    c->connected = code == 0;
    connect_cb on_connect = c->on_connect;
    connect_error_cb on_error = c->on_connect_error;
    pthread_mutex_unlock(&hub);
    if (code == 0) {
        if (on_connect) on_connect(nsp);
        return 0;
    }
    if (on_error) {
        Buf b = {0};
        char num[16];
        snprintf(num, sizeof num, "%d", code);
        bput(&b, "{\"Code\":");
        bput(&b, num);
        bput(&b, ",\"Reason\":");
        Buf reason = {0};
        bput(&reason, code == E_TOKEN ? "no token given" : "malformed server url: ");
        if (code == E_INPUT) bput(&reason, url ? url : "(null)");
        bstr(&b, reason.s);
        bputc(&b, '}');
        on_error(b.s);
        free(reason.s);
        free(b.s);
    }
    return code;
}

void CAC_registerEventCb(Client *c, const char *event, event_cb cb, void *self) {
    if (!c || !event) return;
    pthread_mutex_lock(&hub);
    Ev *e = c->events;
    while (e && strcmp(e->name, event)) e = e->next;
    if (!e) { e = calloc(1, sizeof *e); e->name = strdup(event); e->next = c->events; c->events = e; }
    e->cb = cb;
    e->self = self;
    pthread_mutex_unlock(&hub);
}

void CAC_unregisterEventCb(Client *c, const char *event) {
    if (!c || !event) return;
    pthread_mutex_lock(&hub);
    wait_idle(c);
    for (Ev **p = &c->events; *p; p = &(*p)->next)
        if (!strcmp((*p)->name, event)) { Ev *e = *p; *p = e->next; free(e->name); free(e); break; }
    pthread_mutex_unlock(&hub);
}

int CAC_joinRoom(Client *c, const char *rid) {
    int ret = rid && *rid ? ready(c, 0) : E_INPUT;
    if (ret) return ret;
    pthread_mutex_lock(&hub);
    leave_room(c);
    Room *r = rooms;
    while (r && strcmp(r->rid, rid)) r = r->next;
    if (!r) { r = calloc(1, sizeof *r); r->rid = strdup(rid); r->next = rooms; rooms = r; }
    c->room = r;
    pthread_mutex_unlock(&hub);
    return 0;
}

int CAC_leaveRoom(Client *c) {
    pthread_mutex_lock(&hub);
    int ret = ready(c, 1);
    if (!ret) leave_room(c);
    pthread_mutex_unlock(&hub);
    return ret;
}

static int caption_call(Client *c, int on, const char *locale) {
    pthread_mutex_lock(&hub);
    int ret = locale && *locale ? ready(c, 1) : E_INPUT;
    if (!ret) {
        set(&c->locale, locale);
        if (on >= 0) c->caption = on;
        caption_changed(c->room, on >= 0);
    }
    pthread_mutex_unlock(&hub);
    return ret;
}
int CAC_enableCaption(Client *c, const char *locale) { return caption_call(c, 1, locale ? locale : ""); }
int CAC_disableCaption(Client *c) {
    pthread_mutex_lock(&hub);
    int ret = ready(c, 1);
    if (!ret) { c->caption = 0; caption_changed(c->room, 1); }
    pthread_mutex_unlock(&hub);
    return ret;
}
int CAC_changeLocale(Client *c, const char *locale) { return caption_call(c, -1, locale ? locale : ""); }

int CAC_sendMyCaption(Client *c, const char *json) {
    const char *p = ws(json);
    pthread_mutex_lock(&hub);
    int ret = p && *p == '{' ? ready(c, 1) : E_INPUT;
    if (!ret) send_event(NULL, c->room, "notifyCaption", json);
    pthread_mutex_unlock(&hub);
    return ret;
}

int CAC_captionStatusLength(void) { return STATUS_LENGTH; }
int CAC_azureTokenLength(void) { return TOKEN_LENGTH; }

int CAC_getCaptionStatus(Client *c, char *buffer, int length) {
    pthread_mutex_lock(&hub);
    int ret = ready(c, 1), status = 0;
    for (Client *m = clients; !ret && m; m = m->next) status |= m->room == c->room && m->caption;
    pthread_mutex_unlock(&hub);
    return ret ? ret : fill(buffer, length, status ? "{\"Code\":0,\"Reason\":\"\",\"Result\":\"1\"}"
                                                   : "{\"Code\":0,\"Reason\":\"\",\"Result\":\"0\"}");
}

int CAC_requestAzureToken(Client *c, char *buffer, int length) {
    pthread_mutex_lock(&hub);
    int ret = ready(c, 0);
    pthread_mutex_unlock(&hub);
    if (ret) return ret;
    const char *key = getenv("CAPTION_HUB_TOKEN_KEY"), *region = getenv("CAPTION_HUB_TOKEN_REGION");
    if (!key) key = "caption-hub-local-key";
    if (!region || !*region) region = "local";
    if (!*key) return E_NOKEY;
    Buf b = {0};
    bput(&b, "{\"Code\":0,\"Reason\":\"\",\"Result\":[");
    bstr(&b, key);
    bputc(&b, ',');
    bstr(&b, region);
    bput(&b, "]}");
    ret = fill(buffer, length, b.s);
    free(b.s);
    return ret;
}

static int meeting_call(Client *c, const char *json, int start) {
    pthread_mutex_lock(&hub);
    int ret = ws(json) && *ws(json) == '{' ? ready(c, 1) : E_INPUT;
    if (!ret) {
        Room *r = c->room;
        char *lang = jstr(jget(json, "meetingLanguage"));
        if (!lang || !*lang) { free(lang); lang = start ? NULL : sdup(r->meeting_lang); }
        r->meeting = start;
        set(&r->meeting_lang, start ? lang : NULL);
        Buf b = {0};
        bput(&b, start ? "{\"status\":\"STARTED\"" : "{\"status\":\"STOPPED\"");
        bput(&b, ",\"reason\":\"INTENDED\",\"meetingLanguage\":");
        bstr(&b, lang);
        bput(&b, lang ? ",\"isSingleLanguage\":true}" : ",\"isSingleLanguage\":false}");
        free(lang);
        send_event(NULL, r, "notifyMeetingStatus", b.s);
        free(b.s);
    }
    pthread_mutex_unlock(&hub);
    return ret;
}
int CAC_startMeeting(Client *c, const char *json) { return meeting_call(c, json, 1); }
int CAC_stopMeeting(Client *c, const char *json) { return meeting_call(c, json, 0); }

int CAC_setCloudSSConfig(Client *c, const char *json) {
    const char *p = ws(json);
    if (!c || !p || *p != '{') return E_INPUT;
    pthread_mutex_lock(&hub);
    const char *mode = jget(json, "speechMode");
    if (mode && isdigit((unsigned char)*mode)) c->mode = atoi(mode);
    char *source = jstr(jget(json, "sourceLang"));
    if (!source || !*source || !strcmp(source, "auto")) {
        char *t = jstr(jget(json, "translationSourceLanguage"));
        if (t && *t) { free(source); source = t; } else free(t);
    }
    free(c->source_lang);
    c->source_lang = source;
    free(c->transcription_lang);
    c->transcription_lang = jstr(jget(json, "transcriptionLanguage"));
    lfree(&c->targets);
    jlist(jget(json, "translationTargetLanguages"), &c->targets);
    char *target = jstr(jget(json, "translationTargetLanguage"));
    ladd(&c->targets, target);
    free(target);
    pthread_mutex_unlock(&hub);
    return 0;
}

int CAC_updateCloudSSStatus(Client *c, const char *json) {
    const char *p = ws(json);
    if (!c || !p || *p != '{') return E_INPUT;
    pthread_mutex_lock(&hub);
    const char *mic = jget(json, "micStatus"), *speech = jget(json, "isSpeech");
    if (mic && isdigit((unsigned char)*mic)) c->mic = atoi(mic);
    if (c->mic == 0 || (speech && !strncmp(speech, "false", 5))) flush_utterance(c);
    pthread_mutex_unlock(&hub);
    return 0;
}

int CAC_sendAudioData(Client *c, const char *json) {
    pthread_mutex_lock(&hub);
    const char *p = jget(json, "audioData");
    int ret = p && *p == '"' ? ready(c, 1) : E_INPUT;
    if (!ret && c->mic) {
        if (!c->audio.len) c->utterance_start = c->received;
        size_t before = c->audio.len;
        unsigned acc = 0;
        int bits = 0;
        for (p++; *p && *p != '"'; p++) {
            int v = b64((unsigned char)*p);
            if (v < 0) continue;
            acc = (acc << 6 | v) & 0xFFFFFF;
            if ((bits += 6) >= 8) { bits -= 8; bputc(&c->audio, acc >> bits & 0xFF); }
        }
        c->received += c->audio.len - before;
    }
    pthread_mutex_unlock(&hub);
    return ret;
}
