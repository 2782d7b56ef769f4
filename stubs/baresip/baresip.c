/*
 * Stand-in for libbaresip: the native functions that Baresip.cs
 * (src/Plugin.Wx3Wrapper/Baresip_csharp) P/Invokes as DllImport("baresip"),
 * with plain behaviour and no network or audio: one user agent per account
 * line, registration that succeeds at once, outgoing calls that ring and are
 * answered after a short delay, incoming calls through standin_incoming_call()
 * (the device's `sip-call PEER`), answer, hold, mute, DTMF and hang-up.
 * Events go to the handler given to uag_event_register, from the thread that
 * runs re_main (which blocks until re_cancel/ua_stop_all).
 * Written from the app's calls only; not derived from baresip/libre sources.
 *
 * Build: gcc -shared -fPIC -O2 -o libbaresip.so baresip.c -lpthread
 *
 * Marshalling (as Baresip.cs declares it): C# bool = int, string = const char*
 * (UTF-8), char = 1 byte, enum = int, IntPtr = pointer.
 * Call objects are never freed, so a pointer the app still holds stays valid
 * (a closed call just answers "closed").
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>

/* UA_Event as Baresip.cs numbers it */
enum { EV_REGISTERING, EV_REGISTER_OK, EV_REGISTER_FAIL, EV_UNREGISTERING,
       EV_SHUTDOWN, EV_EXIT, EV_CALL_INCOMING, EV_CALL_RINGING,
       EV_CALL_PROGRESS, EV_CALL_ESTABLISHED, EV_CALL_CLOSED,
       EV_CALL_TRANSFER_FAILED, EV_CALL_DTMF_START, EV_CALL_DTMF_END };

enum { CS_OUTGOING, CS_INCOMING, CS_ESTABLISHED, CS_CLOSED };

#define REGISTER_MS    300   /* the registrar's answer (the app hands each event to the thread pool: keep them apart) */
#define RINGING_MS     1000
#define ESTABLISHED_MS 3000

struct ua;
struct ausrc { int dummy; };
struct audio { int muted; struct ausrc src; };
struct call {
	struct call *next;
	struct ua *ua;
	int id, state, held;
	char *peer;
	struct audio audio;
};
struct ua {
	struct ua *next;
	char *line, *aor;
	int registered;
};
struct ev {
	struct ev *next;
	long long due;
	struct ua *ua;
	int type;
	struct call *call;
	char *prm;
};

typedef void (ua_event_h)(void *ua, int ev, void *call, const char *prm, void *arg);

static pthread_mutex_t lock;             /* recursive: re_thread_enter/leave too */
static pthread_cond_t cond;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static struct ua *uas;
static struct call *calls;
static struct ev *queue;
static int next_call_id = 1, stop_main;
static ua_event_h *event_h;
static void *event_arg;
static void *log_h;
static char *conf_path, *play_path, *user_agent;
static int config_dummy, player_dummy;

static void init_once(void)
{
	pthread_mutexattr_t ma;
	pthread_condattr_t ca;
	pthread_mutexattr_init(&ma);
	pthread_mutexattr_settype(&ma, PTHREAD_MUTEX_RECURSIVE);
	pthread_mutex_init(&lock, &ma);
	pthread_condattr_init(&ca);
	pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
	pthread_cond_init(&cond, &ca);
}

static void enter(void) { pthread_once(&once, init_once); pthread_mutex_lock(&lock); }
static void leave(void) { pthread_mutex_unlock(&lock); }

static long long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static void note(const char *fmt, ...)
{
	va_list ap;
	va_start(ap, fmt);
	fputs("baresip-standin: ", stderr);
	vfprintf(stderr, fmt, ap);
	fputc('\n', stderr);
	va_end(ap);
}

static char *sdup(const char *s) { return strdup(s ? s : ""); }

static void replace(char **dst, const char *s) { free(*dst); *dst = sdup(s); }

/* queue an event delay_ms from now, after those due at the same time (caller holds lock) */
static void post(struct ua *ua, int type, struct call *c, const char *prm, int delay_ms)
{
	struct ev *e = calloc(1, sizeof(*e)), **p = &queue;
	e->due = now_ms() + delay_ms;
	e->ua = ua; e->type = type; e->call = c; e->prm = sdup(prm);
	while (*p && (*p)->due <= e->due)
		p = &(*p)->next;
	e->next = *p;
	*p = e;
	pthread_cond_signal(&cond);
}

/* caller holds lock */
static void dispatch(struct ev *e)
{
	struct call *c = e->call;
	if (c) {
		if (c->state == CS_CLOSED && e->type != EV_CALL_CLOSED)
			return;                          /* hung up meanwhile */
		if (e->type == EV_CALL_RINGING && c->state != CS_OUTGOING)
			return;
		if (e->type == EV_CALL_ESTABLISHED && c->state == CS_OUTGOING)
			c->state = CS_ESTABLISHED;       /* the far end answers */
	}
	if (event_h)
		event_h(e->ua, e->type, c, e->prm, event_arg);
}

/* ---- main loop ---- */

int re_main(void *signal_handler)
{
	(void)signal_handler;
	enter();
	for (;;) {
		if (queue && queue->due <= now_ms()) {
			struct ev *e = queue;
			queue = e->next;
			dispatch(e);
			free(e->prm);
			free(e);
		} else if (stop_main) {           /* after what is due */
			stop_main = 0;
			break;
		} else if (queue) {
			struct timespec ts;
			ts.tv_sec = queue->due / 1000;
			ts.tv_nsec = (queue->due % 1000) * 1000000;
			pthread_cond_timedwait(&cond, &lock, &ts);
		} else {
			pthread_cond_wait(&cond, &lock);
		}
	}
	leave();
	return 0;
}

void re_cancel(void) { enter(); stop_main = 1; pthread_cond_signal(&cond); leave(); }
void re_thread_enter(void) { enter(); }
void re_thread_leave(void) { leave(); }

/* ---- init and config: keep what is given ---- */

int libre_init(void) { pthread_once(&once, init_once); return 0; }
void mod_init(void) {}
/* the config folder's "uuid" file (read back by the app's Baresip.GetUUID): made once, as a random UUID */
int conf_configure(void)
{
	char *path = NULL;
	FILE *f = NULL;
	enter();
	if (conf_path && asprintf(&path, "%s/uuid", conf_path) >= 0 && (f = fopen(path, "r")) == NULL) {
		unsigned char b[16];
		FILE *r = fopen("/dev/urandom", "rb");
		if (!r || fread(b, 1, sizeof(b), r) != sizeof(b))
			for (int i = 0; i < 16; i++) b[i] = (unsigned char)(rand() ^ now_ms());
		if (r) fclose(r);
		b[6] = (b[6] & 0x0f) | 0x40; b[8] = (b[8] & 0x3f) | 0x80;
		if ((f = fopen(path, "w")) != NULL)
			fprintf(f, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
				b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
	}
	if (f) fclose(f);
	free(path);
	leave();
	return 0;
}
void *conf_config(void) { return &config_dummy; }
int baresip_init(void *config, int prefer_ipv6) { (void)config; (void)prefer_ipv6; return 0; }
void *baresip_player(void) { return &player_dummy; }
void *play_set_path(void *player, const char *path) { (void)player; enter(); replace(&play_path, path); leave(); return NULL; }
void log_enable_debug(int enable) { (void)enable; }
void log_register_handler(void *log) { log_h = log; }
void conf_path_set(const char *path) { enter(); replace(&conf_path, path); leave(); }
int conf_modules(void) { return 0; }

int ua_init(const char *software, int udp, int tcp, int tls, int prefer_ipv6)
{
	(void)udp; (void)tcp; (void)tls; (void)prefer_ipv6;
	enter(); replace(&user_agent, software); leave();
	return 0;
}

int uag_event_register(void *h, void *arg)
{
	enter(); event_h = (ua_event_h *)h; event_arg = arg; leave();
	return 0;
}

/* ---- user agents ---- */

/* line: "<sip:user@domain:port;transport=tcp>;auth_user=..;auth_pass=.." */
int ua_alloc(struct ua **uap, const char *line)
{
	struct ua *ua, **p;
	const char *s, *end;
	if (!line)
		return EINVAL;
	ua = calloc(1, sizeof(*ua));
	ua->line = sdup(line);
	s = line[0] == '<' ? line + 1 : line;
	end = strchr(s, line[0] == '<' ? '>' : ';');
	ua->aor = end ? strndup(s, end - s) : sdup(s);
	enter();
	for (p = &uas; *p; p = &(*p)->next)
		;
	*p = ua;
	leave();
	if (uap)
		*uap = ua;
	note("ua_alloc %s", ua->aor);
	return 0;
}

void *uag_current(void) { void *ua; enter(); ua = uas; leave(); return ua; }
const char *ua_cuser(struct ua *ua) { return ua ? ua->aor : NULL; }

int ua_register(struct ua *ua)
{
	if (!ua)
		return EINVAL;
	enter();
	ua->registered = 1;
	post(ua, EV_REGISTERING, NULL, "", 0);
	post(ua, EV_REGISTER_OK, NULL, "200 OK", REGISTER_MS);
	leave();
	note("ua_register %s", ua->aor);
	return 0;
}

int ua_unregister(struct ua *ua)
{
	if (!ua)
		return EINVAL;
	enter();
	ua->registered = 0;
	post(ua, EV_UNREGISTERING, NULL, "", 0);
	leave();
	note("ua_unregister %s", ua->aor);
	return 0;
}

int ua_isregistered(struct ua *ua)
{
	int r;
	enter(); r = ua ? ua->registered : 0; leave();
	return r;
}

/* the UA's newest call that is not closed */
void *ua_call(struct ua *ua)
{
	struct call *c;
	enter();
	for (c = calls; c; c = c->next)
		if (c->ua == ua && c->state != CS_CLOSED)
			break;
	leave();
	return c;
}

/* caller holds lock */
static struct call *new_call(struct ua *ua, const char *peer, int state)
{
	struct call *c = calloc(1, sizeof(*c));
	c->ua = ua;
	c->id = next_call_id++;
	c->state = state;
	c->peer = sdup(peer);
	c->next = calls;
	calls = c;
	return c;
}

int ua_connect(struct ua *ua, struct call **callp, const char *from_uri,
	       const char *uri, const char *params, int vmode)
{
	struct call *c;
	(void)from_uri; (void)params; (void)vmode;
	if (!ua || !uri)
		return EINVAL;
	enter();
	c = new_call(ua, uri, CS_OUTGOING);
	post(ua, EV_CALL_RINGING, c, c->peer, RINGING_MS);
	post(ua, EV_CALL_ESTABLISHED, c, c->peer, ESTABLISHED_MS);
	leave();
	if (callp)
		*callp = c;
	note("ua_connect id_%d %s", c->id, uri);
	return 0;
}

int ua_answer(struct ua *ua, struct call *c)
{
	int err = 0;
	enter();
	if (!c) {
		for (c = calls; c; c = c->next)
			if (c->ua == ua && c->state == CS_INCOMING)
				break;
	}
	if (c && c->state == CS_INCOMING) {
		c->state = CS_ESTABLISHED;
		post(c->ua, EV_CALL_ESTABLISHED, c, c->peer, 0);
		note("ua_answer id_%d", c->id);
	} else {
		err = ENOENT;
	}
	leave();
	return err;
}

int ua_hangup(struct ua *ua, struct call *c, int scode, const char *reason)
{
	int err = 0;
	enter();
	if (!c)
		c = ua_call(ua);
	if (c && c->state != CS_CLOSED) {
		c->state = CS_CLOSED;
		post(c->ua, EV_CALL_CLOSED, c, reason, 0);
		note("ua_hangup id_%d %d %s", c->id, scode, reason ? reason : "");
	} else {
		err = ENOENT;
	}
	leave();
	return err;
}

/* The device's `sip-call PEER`: an incoming call from PEER on the first UA.
 * PEER is a SIP URI ("sip:201@host;dn=Name") or a user ("201"), which becomes
 * sip:PEER@<the UA's domain>. Returns 0, or ENOENT (no UA) / ENOTCONN (not registered). */
int standin_incoming_call(const char *peer)
{
	struct ua *ua;
	struct call *c;
	char *uri = NULL;
	int err = 0;
	if (!peer || !*peer)
		return EINVAL;
	enter();
	ua = uas;
	if (!ua) {
		err = ENOENT;
	} else if (!ua->registered) {
		err = ENOTCONN;
	} else {
		if (strncmp(peer, "sip:", 4) == 0) {
			uri = sdup(peer);
		} else {
			const char *at = strchr(ua->aor, '@');
			const char *host = at ? at + 1 : "localhost";
			size_t hl = strcspn(host, ";>");
			if (asprintf(&uri, "sip:%s@%.*s", peer, (int)hl, host) < 0)
				uri = NULL;
		}
		c = new_call(ua, uri, CS_INCOMING);
		post(ua, EV_CALL_INCOMING, c, c->peer, 0);
		note("incoming id_%d %s", c->id, c->peer);
	}
	leave();
	free(uri);
	if (err)
		note("incoming call from %s refused: %s", peer, err == ENOENT ? "no UA" : "not registered");
	return err;
}

/* Shutdown: ends re_main (as re_cancel does). */
void ua_stop_all(int forced)
{
	(void)forced;
	enter();
	if (uas)
		post(uas, EV_SHUTDOWN, NULL, "", 0);
	leave();
	re_cancel();
}

int ua_destroy(struct ua *ua)
{
	struct ua **p;
	enter();
	for (p = &uas; *p; p = &(*p)->next)
		if (*p == ua) {
			*p = ua->next;
			break;
		}
	leave();
	return 0;
}

/* ---- calls ---- */

void *call_audio(struct call *c) { return c ? &c->audio : NULL; }
const char *call_peername(struct call *c) { return c ? c->peer : NULL; }
const char *call_peeruri(struct call *c) { return c ? c->peer : NULL; }
int call_id(struct call *c) { return c ? c->id : 0; }

void *call_hold(struct call *c, int hold)
{
	if (!c)
		return NULL;
	enter();
	c->held = hold;
	note("call_hold id_%d %s", c->id, hold ? "hold" : "resume");
	leave();
	return NULL;
}

/* digit, then 0x04 when the key is released (SendDTMF160ms): reported as
 * UA_EVENT_CALL_DTMF_START (prm: the digit) and UA_EVENT_CALL_DTMF_END */
void *call_send_digit(struct call *c, char digit)
{
	char s[2] = { digit, 0 };
	if (!c)
		return NULL;
	enter();
	if (c->state != CS_CLOSED) {
		if (digit == 0x04) {
			post(c->ua, EV_CALL_DTMF_END, c, "", 0);
		} else {
			post(c->ua, EV_CALL_DTMF_START, c, s, 0);
			note("call_send_digit id_%d %c", c->id, digit);
		}
	}
	leave();
	return NULL;
}

void *audio_mute(struct audio *a, int mute)
{
	if (a) {
		enter();
		a->muted = mute;
		note("audio_mute %s", mute ? "on" : "off");
		leave();
	}
	return NULL;
}

/* ---- microphone (amic): 8 kHz, 20 ms, mono; samples are accepted and dropped ---- */

/* only while the call is established: before that, the app's capture thread waits */
void *audio_ausrc(struct audio *a)
{
	struct call *c;
	void *src = NULL;
	if (!a)
		return NULL;
	enter();
	for (c = calls; c; c = c->next)
		if (&c->audio == a && c->state == CS_ESTABLISHED)
			src = &a->src;
	leave();
	return src;
}

static long long amic_bytes;

int amic_handle_audio(void *ausrc, void *buf, int size)
{
	(void)buf;
	if (!ausrc || size < 0)
		return EINVAL;
	enter(); amic_bytes += size; leave();
	return 0;
}

/* How many bytes of microphone samples amic_handle_audio has taken (for tests, like standin_incoming_call). */
long long standin_amic_bytes(void) { long long n; enter(); n = amic_bytes; leave(); return n; }
int amic_samplerate(void *ausrc) { (void)ausrc; return 8000; }
int amic_ptime(void *ausrc) { (void)ausrc; return 20; }
int amic_channels(void *ausrc) { (void)ausrc; return 1; }

/* ---- never reached by the app: no-ops ---- */

void log_enable_stderr(int enable) { (void)enable; }
void log_enable_info(int enable) { (void)enable; }
void conf_close(void) {}
int module_load(const char *name) { (void)name; return 0; }
int module_unload(const char *name) { (void)name; return 0; }
void *baresip_network(void) { return NULL; }
void net_force_change(void *net) { (void)net; }
void ua_close(void) {}
int call_has_video(void *c) { (void)c; return 0; }
void *call_video(void *c) { (void)c; return NULL; }
void *call_transfer(void *c, const char *uri) { (void)c; (void)uri; return NULL; }
void *audio_stop(void *a) { (void)a; return NULL; }
void *audio_start(void *a) { (void)a; return NULL; }
int video_view(void *v) { (void)v; return 0; }
void video_stop(void *v) { (void)v; }
int video_start(void *v, const char *peer) { (void)v; (void)peer; return 0; }
void video_mute(void *v, int muted) { (void)v; (void)muted; }
void *video_vsrc(void *v) { (void)v; return NULL; }
void *video_vidisp(void *v) { (void)v; return NULL; }
int opengles_reset(void *d) { (void)d; return 0; }
int opengles_render_safe(void *d) { (void)d; return 0; }
int acam_handle_video_yv12(void *src, void *buf, int w, int h, int rot) { (void)src; (void)buf; (void)w; (void)h; (void)rot; return 0; }
