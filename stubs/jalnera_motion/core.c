/* Stand-in for the native motion core "jalnera_motion" (libjalnera_motion.so), which Galtevex drives
 * through Galtevex/src/Interop/JALNERANative.cs and MotionCoreClient.cs. The real engine is not
 * part of this code; this plain replacement exports every entry point JALNERANative declares (cdecl,
 * string getters answer their size incl. NUL on a NULL buffer, then fill) and computes everything
 * from what its callers hand it:
 *   - a worker thread runs the plain pipeline at 500 Hz while started: raw forces of the active
 *     source -> each combined force = sum of its inputs -> each axis = sum of its mapped combined
 *     forces -> each output channel = sum of the axes routed to it, clamped to its limits when they
 *     are active (clip bit 1). Filter strings are checked (ValidateFilter, SetConfig) but not applied.
 *   - sources: a game (the datagrams below), the generator (-300), playback (-400), manual raw
 *     forces and direct channel values (SetInputMode 0 game, 1 manual, 2 manual direct).
 *   - a telemetry ring of the last 8192 ticks with sequence numbers that never go back.
 *   - stats, recorder and analysis (stats.c), IMU and licence (misc.c), rig link (rig.c).
 *
 * Game source. A game is an outside program; the stand-in reads one game source of its own: UDP
 * datagrams on 127.0.0.1, port JALNERA_GAME_PORT (environment, default 47710), opened by
 * EnableGameSources. Each datagram is one ASCII line:
 *     JGS1 <gameId> <seq> <flags> <forceId>:<value> <forceId>:<value> ...
 *     JGS1 <gameId> <seq> BYE
 * gameId is a game id of the metadata (1 JGS Racing, 2 JGS Flight, 3 JGS Generic; others are taken
 * too), seq a counter of the sender, flags bit 0 = on ground, bit 1 = paused, forceId a raw force id
 * of the metadata (1..41), value a decimal number ('.' as decimal point). Forces not named keep 0.
 * BYE says the game is gone. A game id not in the game list also logs a setup hint
 * ("Hint [GAME_UNKNOWN]: ...", the line form the caller shows as a banner). Status: online while
 * the last datagram is under 2 s old (stale after 0.25 s), lost after 2 s or BYE, unbound once
 * lostRecenterSeconds more have passed.
 * stubs/game_sender/game_sender.py plays a game's part.
 *
 * Enum numbers the callers cast to int (their C# enums were missing when this was written):
 * InputMode Game 0, Manual 1, ManualDirect 2; GuardPhase Pass 0, Arm 1, Resume 2;
 * ImuCalibMode None 0, AccelTumble 1, GyroZero 2. */
#define _GNU_SOURCE
#include "jm.h"
#include <arpa/inet.h>
#include <errno.h>
#include <math.h>
#include <netinet/in.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define TICK_HZ 500
#define RING 8192
#define F_GROUND 40
#define F_PAUSED 41

enum { MODE_GAME = 0, MODE_MANUAL = 1, MODE_DIRECT = 2 };
enum { PH_PASS = 0, PH_ARM = 1, PH_RESUME = 2 };

pthread_mutex_t jm_lock = PTHREAD_MUTEX_INITIALIZER;
jm_config_t jm_cfg;
static char *cfg_json, *setcfg_json, *setcfg_res;
static struct timespec t_base;

/* control */
static int ready, hold, mode = MODE_GAME, source_sel = -1;
static unsigned stage_bypass;
static int openxr_on;
static double openxr_gain = 100, openxr_emalp;
static int iso[JM_MAXAX], niso;

/* manual */
static double man_raw[JM_NFORCES], direct_out[6];
static int man_ground;
static char direct_filter[512] = "EMALP(VALUE;100)";

/* game source */
static int game_sock = -1, game_id = -1, game_bye, game_flags;
static double game_last, game_hz, game_raw[JM_NFORCES];
static unsigned long game_count;

/* generator */
typedef struct { int force, enabled, wave, alternate; double amp, period, phase, pulse; } gen_sig_t;
static gen_sig_t gen[64];
static int ngen, gen_ground, gen_loop = 1, gen_trig_n;
static double gen_t0, gen_trig_t = -1;

/* playback */
static int pb_n, pb_loop, pb_shot, pb_playing;
static double *pb_t, *pb_f, pb_start, pb_end, pb_speed = 1, pb_repeat, pb_head, pb_shot_t;
static unsigned char *pb_g, *pb_p;
static uint64_t pb_mask;

/* pipeline output */
static jm_frame_t ring[RING];
static uint64_t seq;
static jm_frame_t last;
static double last_cf[JM_MAXCF], last_ax[JM_MAXAX];
static int out_active, guard_phase = PH_ARM;
static double guard_t0;

/* worker */
static pthread_t worker;
static int running;
static volatile int stop_req;

/* log */
#define LOGQ 128
static char logq[LOGQ][512];
static int log_head, log_count;

double jm_now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (double)(t.tv_sec - t_base.tv_sec) + (t.tv_nsec - t_base.tv_nsec) / 1e9;
}

/* Callers hold jm_lock. */
void jm_log(const char *fmt, ...)
{
    va_list ap;
    int slot = (log_head + log_count) % LOGQ;
    if (log_count == LOGQ) { log_head = (log_head + 1) % LOGQ; log_count--; }
    va_start(ap, fmt);
    vsnprintf(logq[slot], sizeof logq[slot], fmt, ap);
    va_end(ap);
    log_count++;
}

int jm_copy_out(const char *s, char *buf, int size)
{
    int n = (int)strlen(s) + 1;
    if (buf && size > 0) {
        int m = n < size ? n : size;
        memcpy(buf, s, (size_t)(m - 1));
        buf[m - 1] = 0;
    }
    return n;
}

/* The two-call getters: the NULL call builds and keeps the text, the fill call hands that same text
 * out, so both calls agree on the size even while the state moves. */
typedef char *(*gen_fn)(void);
typedef struct { char *text; } cache_t;
static int two_call(cache_t *c, gen_fn fn, char *buf, int size)
{
    pthread_mutex_lock(&jm_lock);
    if (!buf || size <= 0 || !c->text) { free(c->text); c->text = fn(); }
    int n = jm_copy_out(c->text, buf, size);
    if (buf && size > 0) { free(c->text); c->text = NULL; }
    pthread_mutex_unlock(&jm_lock);
    return n;
}

__attribute__((constructor)) static void jm_init(void)
{
    clock_gettime(CLOCK_MONOTONIC, &t_base);
    sb_t r;
    sb_init(&r);
    cfg_json = jm_default_config_json();
    jm_config_parse(cfg_json, &jm_cfg, &r);
    sb_free(&r);
}

/* ---------------------------------------------------------------- pipeline */

void jm_pipeline(const jm_config_t *cfg, const double *raw, double *cf, double *ax,
                 double *ch, unsigned char *chclip, const int *isol, int nisol)
{
    for (int i = 0; i < cfg->ncf; i++) {
        double s = 0;
        for (int k = 0; k < cfg->cf[i].nin; k++) s += raw[cfg->cf[i].in[k]];
        cf[i] = s;
    }
    for (int i = 0; i < cfg->nax; i++) {
        double s = 0;
        int on = cfg->ax[i].enabled;
        if (on && nisol > 0) {
            on = 0;
            for (int k = 0; k < nisol; k++) if (isol[k] == cfg->ax[i].id) on = 1;
        }
        if (on)
            for (int k = 0; k < cfg->ax[i].nmap; k++)
                if (cfg->map_ix[i][k] >= 0) s += cf[cfg->map_ix[i][k]];
        ax[i] = s;
    }
    for (int i = 0; i < cfg->nch; i++) { ch[i] = 0; chclip[i] = 0; }
    for (int r = 0; r < cfg->nout; r++)
        if (cfg->ax_ix[r] >= 0 && cfg->ch_ix[r] >= 0) ch[cfg->ch_ix[r]] += ax[cfg->ax_ix[r]];
    for (int i = 0; i < cfg->nch; i++) {
        const jm_ch_t *c = &cfg->ch[i];
        if (!c->active) { ch[i] = 0; continue; }
        if (c->lactive && ch[i] > c->lmax) { ch[i] = c->lmax; chclip[i] = 1; }
        if (c->lactive && ch[i] < c->lmin) { ch[i] = c->lmin; chclip[i] = 1; }
    }
}

/* ---------------------------------------------------------------- game source */

static void game_poll(double now)
{
    char msg[2048];
    if (game_sock < 0) return;
    for (;;) {
        ssize_t n = recv(game_sock, msg, sizeof msg - 1, MSG_DONTWAIT);
        if (n <= 0) break;
        msg[n] = 0;
        char *save = NULL, *tok = strtok_r(msg, " \t\r\n", &save);
        if (!tok || strcmp(tok, "JGS1")) continue;
        char *gid = strtok_r(NULL, " \t\r\n", &save), *sq = strtok_r(NULL, " \t\r\n", &save);
        char *flags = strtok_r(NULL, " \t\r\n", &save);
        if (!gid || !sq || !flags) continue;
        int id = atoi(gid);
        if (id < 0) continue;
        if (!strcmp(flags, "BYE")) {
            if (id == game_id && !game_bye) { game_bye = 1; jm_log("Game source: game %d said goodbye.", id); }
            continue;
        }
        if (id != game_id || game_bye || now - game_last >= 2.0) {
            const char *nm = jm_game_name(id);
            jm_log("Game source: game %d (%s) online.", id, nm ? nm : "not in the game list");
            if (!nm) jm_log("Hint [GAME_UNKNOWN]: game %d sends telemetry but is not in the game list, so no profile is loaded for it.", id);
            memset(game_raw, 0, sizeof game_raw);
            game_hz = 0;
        } else if (now > game_last) {
            double hz = 1.0 / (now - game_last);
            game_hz = game_hz > 0 ? game_hz * 0.9 + hz * 0.1 : hz;
        }
        game_id = id;
        game_bye = 0;
        game_last = now;
        game_flags = atoi(flags);
        game_count++;
        while ((tok = strtok_r(NULL, " \t\r\n", &save))) {
            char *colon = strchr(tok, ':');
            double v;
            if (!colon) continue;
            int f = atoi(tok);
            if (f > 0 && f < JM_NFORCES && scan_number(colon + 1, &v)) game_raw[f] = v;
        }
    }
    if (game_id >= 0 && (game_bye || now - game_last >= 2.0) &&
        now - game_last >= 2.0 + (jm_cfg.lost_recenter_s > 0 ? jm_cfg.lost_recenter_s : 0)) {
        jm_log("Game source: game %d gone.", game_id);
        game_id = -1;
        memset(game_raw, 0, sizeof game_raw);
    }
}

static int game_online(double now) { return game_id >= 0 && !game_bye && now - game_last < 2.0; }

/* ---------------------------------------------------------------- generator */

static double frac(double x) { return x - floor(x); }

static void gen_eval(double now, double *raw)
{
    for (int i = 0; i < ngen; i++) {
        const gen_sig_t *g = &gen[i];
        double v = 0;
        if (!g->enabled || g->force <= 0 || g->force >= JM_NFORCES) continue;
        if (g->wave <= 3) {
            double e = now - gen_t0;
            if (g->period <= 0 || (!gen_loop && e >= g->period)) continue;
            double f = frac(e / g->period + g->phase / 360.0);
            switch (g->wave) {
            case 0: v = sin(2 * M_PI * f); break;
            case 1: v = f < 0.25 ? 4 * f : f < 0.75 ? 2 - 4 * f : 4 * f - 4; break;
            case 2: v = f < 0.5 ? 2 * f : 2 * f - 2; break;
            default: v = f < 0.5 ? 1 : -1; break;
            }
        } else {
            /* pulses 4 triangle, 5 half sine, 6 step: fired by Generator_Trigger, repeated every
             * periodSec when that is above 0, alternating in sign when asked */
            if (gen_trig_t < 0) continue;
            double e = now - gen_trig_t;
            long k = 0;
            if (g->period > 0) { k = (long)floor(e / g->period); e -= k * g->period; }
            if (g->pulse <= 0) v = g->wave == 6 ? 1 : 0;
            else if (e < g->pulse) {
                double u = e / g->pulse;
                v = g->wave == 4 ? 1 - fabs(2 * u - 1) : g->wave == 5 ? sin(M_PI * u) : 1;
            }
            if (g->alternate && ((gen_trig_n - 1 + k) & 1)) v = -v;
        }
        raw[g->force] += g->amp * v;
    }
}

/* ---------------------------------------------------------------- playback */

static void pb_sample(double head, double *raw, int *ground, int *paused)
{
    int lo = 0, hi = pb_n - 1;
    if (pb_n <= 0) return;
    while (lo < hi) {   /* last sample with t <= head */
        int mid = (lo + hi + 1) / 2;
        if (pb_t[mid] <= head) lo = mid; else hi = mid - 1;
    }
    int nx = lo + 1 < pb_n ? lo + 1 : lo;
    double span = pb_t[nx] - pb_t[lo], w = span > 0 ? (head - pb_t[lo]) / span : 0;
    if (w < 0) w = 0;
    if (w > 1) w = 1;
    for (int f = 0; f < JM_NFORCES; f++)
        raw[f] = pb_f[(size_t)lo * JM_NFORCES + f] * (1 - w) + pb_f[(size_t)nx * JM_NFORCES + f] * w;
    *ground = pb_g[lo];
    *paused = pb_p[lo];
}

static void pb_advance(double now, double dt)
{
    if (pb_n <= 0) return;
    if (pb_shot) {
        if (pb_repeat > 0 && pb_shot_t >= 0 && now - pb_shot_t >= pb_repeat) {
            pb_shot_t = now;
            pb_head = pb_start;
            pb_playing = 1;
        }
        if (!pb_playing) return;
        pb_head += dt * pb_speed;
        if (pb_head >= pb_end) { pb_head = pb_end; pb_playing = 0; }
        return;
    }
    pb_head += dt * pb_speed;
    if (pb_head >= pb_end) {
        double len = pb_end - pb_start;
        pb_head = pb_loop && len > 0 ? pb_start + fmod(pb_head - pb_start, len) : pb_end;
    }
    if (pb_head < pb_start) pb_head = pb_start;
}

/* ---------------------------------------------------------------- the tick */

static int source_live(double now)
{
    if (mode != MODE_GAME) return 1;
    if (source_sel == -300) return ngen > 0;
    if (source_sel == -400) return pb_n > 0;
    return game_online(now) && (source_sel < 0 || source_sel == game_id);
}

const char *jm_source_name(void)
{
    static char name[96];
    if (mode == MODE_MANUAL) return "Manual";
    if (mode == MODE_DIRECT) return "Manual direct";
    if (source_sel == -300) return "Generator";
    if (source_sel == -400) return "Playback";
    if (game_id < 0) return "";
    const char *nm = jm_game_name(game_id);
    if (nm) return nm;
    snprintf(name, sizeof name, "Game %d", game_id);
    return name;
}

int jm_source_game(void) { return mode == MODE_GAME && source_sel >= -1 ? game_id : -1; }

double jm_source_hz(void)
{
    if (mode == MODE_GAME && source_sel >= -1) return game_online(jm_now()) ? game_hz : 0;
    return TICK_HZ;
}

static void tick(double now, double dt)
{
    jm_frame_t f;
    memset(&f, 0, sizeof f);
    game_poll(now);
    jm_rig_tick(now);
    int live = source_live(now);
    if (mode == MODE_MANUAL) {
        memcpy(f.raw, man_raw, sizeof f.raw);
        f.ground = man_ground;
    } else if (mode == MODE_GAME && source_sel == -300) {
        gen_eval(now, f.raw);
        f.ground = gen_ground;
    } else if (mode == MODE_GAME && source_sel == -400) {
        if (!hold) pb_advance(now, dt);
        if (!pb_shot || pb_playing) pb_sample(pb_head, f.raw, &f.ground, &f.paused);
    } else if (mode == MODE_GAME && live) {
        memcpy(f.raw, game_raw, sizeof f.raw);
        f.ground = game_flags & 1;
        f.paused = (game_flags >> 1) & 1;
    }
    f.raw[0] = 0;
    f.raw[F_GROUND] = f.ground;
    f.raw[F_PAUSED] = f.paused;
    jm_pipeline(&jm_cfg, f.raw, last_cf, last_ax, f.ch, f.chclip, iso, niso);
    f.nch = jm_cfg.nch;
    if (mode == MODE_DIRECT)
        for (int i = 0; i < jm_cfg.nch; i++) {
            const jm_ch_t *c = &jm_cfg.ch[i];
            f.ch[i] = c->sink == JM_SINK_FRAME && c->slot >= 0 && c->slot < 6 && c->active ? direct_out[c->slot] : 0;
            f.chclip[i] = 0;
            if (c->lactive && f.ch[i] > c->lmax) { f.ch[i] = c->lmax; f.chclip[i] = 1; }
            if (c->lactive && f.ch[i] < c->lmin) { f.ch[i] = c->lmin; f.chclip[i] = 1; }
        }
    if (hold && last.nch == f.nch) { memcpy(f.ch, last.ch, sizeof f.ch); memset(f.chclip, 0, sizeof f.chclip); }

    int active = ready && !hold && live;
    if (active && !out_active) { guard_phase = guard_phase == PH_RESUME ? PH_RESUME : PH_ARM; guard_t0 = now; }
    if (!active) guard_phase = hold && ready && live ? PH_RESUME : PH_ARM;
    out_active = active;

    f.seq = ++seq;
    f.t = now;
    ring[f.seq % RING] = f;
    last = f;
    if (live && !hold && !f.paused) jm_stats_tick(&f, dt);
    jm_record_tick(&f);
}

static void *worker_main(void *arg)
{
    (void)arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    double prev = jm_now();
    while (!stop_req) {
        next.tv_nsec += 1000000000L / TICK_HZ;
        if (next.tv_nsec >= 1000000000L) { next.tv_nsec -= 1000000000L; next.tv_sec++; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        pthread_mutex_lock(&jm_lock);
        double now = jm_now();
        tick(now, now - prev);
        prev = now;
        pthread_mutex_unlock(&jm_lock);
        struct timespec cur;
        clock_gettime(CLOCK_MONOTONIC, &cur);
        if (cur.tv_sec > next.tv_sec + 1) next = cur;   /* fell far behind: no burst of catch-up ticks */
    }
    return NULL;
}

/* ---------------------------------------------------------------- config / metadata exports */

static char *gen_metadata(void) { return jm_metadata_json(); }
static char *gen_config(void) { return strdup(cfg_json ? cfg_json : ""); }
static char *gen_default(void) { return jm_default_config_json(); }
static cache_t c_meta, c_cfg, c_def;

JM_EXPORT int JALNERA_Motion_GetMetadata(char *buf, int size) { return two_call(&c_meta, gen_metadata, buf, size); }
JM_EXPORT int JALNERA_Motion_GetConfig(char *buf, int size) { return two_call(&c_cfg, gen_config, buf, size); }
JM_EXPORT int JALNERA_Motion_GetDefaultConfig(char *buf, int size) { return two_call(&c_def, gen_default, buf, size); }

JM_EXPORT int JALNERA_Motion_SetConfig(const char *json, char *buf, int size)
{
    pthread_mutex_lock(&jm_lock);
    /* The caller sends the same JSON on its size call and its fill call: apply once, answer twice. */
    if (!setcfg_res || !setcfg_json || !json || strcmp(setcfg_json, json) || !buf || size <= 0) {
        sb_t r;
        sb_init(&r);
        jm_config_t *parsed = malloc(sizeof *parsed);
        pthread_mutex_unlock(&jm_lock);
        int ok = parsed && jm_config_parse(json, parsed, &r);
        pthread_mutex_lock(&jm_lock);
        if (ok) {
            jm_cfg = *parsed;
            free(cfg_json);
            cfg_json = strdup(json);
            jm_log("Config applied: %d combined forces, %d axes, %d output channels, %d routes.",
                   jm_cfg.ncf, jm_cfg.nax, jm_cfg.nch, jm_cfg.nout);
        } else {
            jm_log("Config rejected, the previous one stays: %.400s", r.p);
        }
        free(parsed);
        free(setcfg_json);
        free(setcfg_res);
        setcfg_json = strdup(json ? json : "");
        setcfg_res = sb_take(&r);
    }
    int n = jm_copy_out(setcfg_res, buf, size);
    pthread_mutex_unlock(&jm_lock);
    return n;
}

JM_EXPORT int JALNERA_Motion_ValidateFilter(const char *s) { return jm_filter_valid(s); }

/* ---------------------------------------------------------------- ops */

JM_EXPORT void JALNERA_Motion_Reset(void)
{
    pthread_mutex_lock(&jm_lock);
    memset(man_raw, 0, sizeof man_raw);
    memset(direct_out, 0, sizeof direct_out);
    gen_trig_t = -1;
    gen_t0 = jm_now();
    pb_head = pb_start;
    pb_playing = 0;
    guard_phase = PH_ARM;
    guard_t0 = jm_now();
    jm_log("Reset: manual values, generator trigger and playback head cleared.");
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_Start(void)
{
    pthread_mutex_lock(&jm_lock);
    if (!running) {
        stop_req = 0;
        if (pthread_create(&worker, NULL, worker_main, NULL) == 0) {
            running = 1;
            jm_log("Motion pipeline started (%d Hz).", TICK_HZ);
        } else jm_log("Motion pipeline: thread could not be started.");
    }
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_Stop(void)
{
    pthread_mutex_lock(&jm_lock);
    int was = running;
    stop_req = 1;
    running = 0;
    pthread_mutex_unlock(&jm_lock);
    if (was) {
        pthread_join(worker, NULL);
        pthread_mutex_lock(&jm_lock);
        jm_log("Motion pipeline stopped.");
        pthread_mutex_unlock(&jm_lock);
    }
}

#define LOCKED(...) do { pthread_mutex_lock(&jm_lock); __VA_ARGS__; pthread_mutex_unlock(&jm_lock); } while (0)

JM_EXPORT void JALNERA_Motion_SetReady(int r) { LOCKED(ready = r != 0); }
JM_EXPORT void JALNERA_Motion_SetHold(int h)
{
    LOCKED(if ((h != 0) != hold) { hold = h != 0; if (!hold) { guard_phase = PH_RESUME; guard_t0 = jm_now(); } });
}
JM_EXPORT void JALNERA_Motion_TriggerTransition(void)
{
    LOCKED(guard_phase = PH_ARM; guard_t0 = jm_now(); jm_log("Transition triggered (recenter)."));
}
JM_EXPORT void JALNERA_Motion_SetTransitionTime(double s) { LOCKED(jm_cfg.guard_s = s); }
JM_EXPORT void JALNERA_Motion_SetAirGroundTime(double s) { LOCKED(jm_cfg.air_ground_s = s); }

JM_EXPORT void JALNERA_Motion_SetAxisIsolation(const int *ids, int count)
{
    pthread_mutex_lock(&jm_lock);
    niso = 0;
    for (int i = 0; ids && i < count && niso < JM_MAXAX; i++) iso[niso++] = ids[i];
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_SetOpenXr(int enabled, double gain, double emalp)
{
    LOCKED(if (openxr_on != (enabled != 0)) jm_log("OpenXR output %s (gain %.1f %%).", enabled ? "on" : "off", gain);
           openxr_on = enabled != 0; openxr_gain = gain; openxr_emalp = emalp);
}

JM_EXPORT void JALNERA_Motion_EnableTestSource(void)
{
    LOCKED(source_sel = -300; gen_t0 = jm_now(); jm_log("Test source: generator selected."));
}

JM_EXPORT void JALNERA_Motion_EnableGameSources(void)
{
    pthread_mutex_lock(&jm_lock);
    if (game_sock < 0) {
        const char *env = getenv("JALNERA_GAME_PORT");
        int port = env && atoi(env) > 0 ? atoi(env) : 47710;
        struct sockaddr_in a;
        memset(&a, 0, sizeof a);
        a.sin_family = AF_INET;
        a.sin_port = htons((uint16_t)port);
        a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        int s = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
        if (s >= 0 && bind(s, (struct sockaddr *)&a, sizeof a) == 0) {
            game_sock = s;
            jm_log("Game source: listening on 127.0.0.1:%d.", port);
        } else {
            jm_log("Game source: cannot listen on 127.0.0.1:%d (%s).", port, strerror(errno));
            if (s >= 0) close(s);
        }
    }
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_SelectSource(int id)
{
    pthread_mutex_lock(&jm_lock);
    if (id != source_sel) {
        source_sel = id;
        if (id == -300) gen_t0 = jm_now();
        jm_log("Source: %s.", id == -300 ? "generator" : id == -400 ? "playback" : id < 0 ? "auto (game)" : "game");
    }
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_SetGeneratorConfig(const char *json)
{
    char err[128];
    jv *root = json_parse(json, err, sizeof err);
    pthread_mutex_lock(&jm_lock);
    if (!root || root->t != JN_OBJ) {
        jm_log("Generator: config ignored (%s).", root ? "not an object" : err);
    } else {
        /* Two vocabularies: {onGround, forces:[{force,enabled,wave,amplitude,periodSec,phaseDeg,
         * pulseSec,alternate}]} and {loop, signals:[{force,enabled,shape,amplitude,periodSec,phase,
         * pulseSec,alternate}]}. */
        const jv *list = jget(root, "forces");
        if (!list) list = jget(root, "signals");
        ngen = 0;
        for (int i = 0; i < jlen(list) && ngen < 64; i++) {
            const jv *o = jat(list, i);
            gen_sig_t *g = &gen[ngen++];
            g->force = (int)jnum(jget(o, "force"), 0);
            g->enabled = jbool(jget(o, "enabled"), 1);
            g->wave = (int)jnum(jget(o, "wave"), jnum(jget(o, "shape"), 0));
            g->amp = jnum(jget(o, "amplitude"), 0);
            g->period = jnum(jget(o, "periodSec"), 0);
            g->phase = jnum(jget(o, "phaseDeg"), jnum(jget(o, "phase"), 0));
            g->pulse = jnum(jget(o, "pulseSec"), 0);
            g->alternate = jbool(jget(o, "alternate"), 0);
        }
        gen_ground = jbool(jget(root, "onGround"), 0);
        gen_loop = jbool(jget(root, "loop"), 1);
        gen_t0 = jm_now();
        gen_trig_t = -1;
    }
    pthread_mutex_unlock(&jm_lock);
    json_free(root);
}

JM_EXPORT void JALNERA_Motion_Generator_Trigger(void) { LOCKED(gen_trig_t = jm_now(); gen_trig_n++); }
JM_EXPORT void JALNERA_Motion_SetStageBypass(unsigned mask) { LOCKED(stage_bypass = mask); }

JM_EXPORT void JALNERA_Motion_Playback_Load(int n, int force_count, uint64_t mask, const double *times,
                                            const unsigned char *ground, const unsigned char *paused,
                                            const double *forces, int stride)
{
    int col_id[64], ncol = 0;
    for (int b = 0; b < 64 && ncol < force_count; b++)
        if (!mask ? b < force_count : (mask >> b) & 1) col_id[ncol++] = b;
    double *t = NULL, *f = NULL;
    unsigned char *g = NULL, *p = NULL;
    if (n > 0 && times && forces) {
        t = malloc(sizeof *t * (size_t)n);
        f = calloc((size_t)n * JM_NFORCES, sizeof *f);
        g = calloc((size_t)n, 1);
        p = calloc((size_t)n, 1);
    }
    if (t && f && g && p) {
        for (int i = 0; i < n; i++) {
            t[i] = times[i];
            g[i] = ground ? ground[i] : 0;
            p[i] = paused ? paused[i] : 0;
            for (int c = 0; c < ncol && c < stride; c++)
                if (col_id[c] < JM_NFORCES) f[(size_t)i * JM_NFORCES + col_id[c]] = forces[(size_t)i * stride + c];
        }
    } else { free(t); free(f); free(g); free(p); t = f = NULL; g = p = NULL; n = 0; }
    pthread_mutex_lock(&jm_lock);
    free(pb_t); free(pb_f); free(pb_g); free(pb_p);
    pb_t = t; pb_f = f; pb_g = g; pb_p = p;
    pb_n = n;
    pb_mask = mask;
    pb_start = n ? t[0] : 0;
    pb_end = n ? t[n - 1] : 0;
    pb_head = pb_start;
    pb_playing = 0;
    jm_log("Playback: %d samples loaded (%.2f s, %d forces).", n, pb_end, ncol);
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_Playback_SetConfig(const char *json)
{
    jv *root = json_parse(json, NULL, 0);
    pthread_mutex_lock(&jm_lock);
    if (root && root->t == JN_OBJ) {
        double total = pb_n ? pb_t[pb_n - 1] : 0;
        pb_shot = jbool(jget(root, "shot"), 0);
        pb_start = jnum(jget(root, pb_shot ? "shot_start_s" : "start_s"), 0);
        pb_end = jnum(jget(root, pb_shot ? "shot_end_s" : "end_s"), total);
        pb_loop = jbool(jget(root, "loop"), 0);
        pb_speed = jnum(jget(root, "speed"), 1);
        pb_repeat = jnum(jget(root, "shot_repeat_s"), 0);
        if (pb_start < 0) pb_start = 0;
        if (pb_end > total) pb_end = total;
        if (pb_end < pb_start) pb_end = pb_start;
        if (pb_speed <= 0) pb_speed = 1;
        pb_head = pb_start;
        pb_playing = 0;
        pb_shot_t = -1;
    }
    pthread_mutex_unlock(&jm_lock);
    json_free(root);
}

static char *gen_pbinfo(void)
{
    sb_t b;
    sb_init(&b);
    sb_fmt(&b, "{\"loaded\":%s,\"totalSec\":", pb_n > 0 ? "true" : "false");
    sb_num(&b, pb_n ? pb_t[pb_n - 1] : 0);
    sb_fmt(&b, ",\"sampleCount\":%d,\"forceMask\":%llu,\"head\":", pb_n, (unsigned long long)pb_mask);
    sb_num(&b, pb_head);
    sb_add(&b, "}");
    return sb_take(&b);
}
static cache_t c_pbinfo;
JM_EXPORT int JALNERA_Motion_Playback_GetInfo(char *buf, int size) { return two_call(&c_pbinfo, gen_pbinfo, buf, size); }

JM_EXPORT void JALNERA_Motion_Playback_Seek(double sec)
{
    LOCKED(pb_head = sec < pb_start ? pb_start : sec > pb_end ? pb_end : sec);
}

JM_EXPORT void JALNERA_Motion_Playback_Trigger(void)
{
    LOCKED(pb_head = pb_start; pb_playing = 1; pb_shot_t = jm_now());
}

JM_EXPORT void JALNERA_Motion_SetInputMode(int m)
{
    LOCKED(if (m != mode && m >= MODE_GAME && m <= MODE_DIRECT) {
        mode = m;
        jm_log("Input mode: %s.", m == MODE_MANUAL ? "manual forces" : m == MODE_DIRECT ? "manual direct" : "game");
    });
}

JM_EXPORT void JALNERA_Motion_Reguard(void)
{
    LOCKED(if (mode != MODE_GAME) { guard_phase = PH_RESUME; guard_t0 = jm_now(); });
}

JM_EXPORT void JALNERA_Motion_SetRawForce(int index, double v) { LOCKED(if (index > 0 && index < JM_NFORCES) man_raw[index] = v); }
JM_EXPORT void JALNERA_Motion_SetGroundSignal(int on) { LOCKED(man_ground = on != 0); }
JM_EXPORT void JALNERA_Motion_SetDirectOutput(int slot, double v) { LOCKED(if (slot >= 0 && slot < 6) direct_out[slot] = v); }

JM_EXPORT void JALNERA_Motion_SetDirectFilter(const char *s)
{
    LOCKED(if (s && jm_filter_valid(s)) snprintf(direct_filter, sizeof direct_filter, "%s", s);
           else jm_log("Direct filter rejected: %.200s", s ? s : ""));
}

/* ---------------------------------------------------------------- statuses */

JM_EXPORT int JALNERA_Motion_GetSourceStatus(int *gid, int *online, int *on_ground, int *stale, int *lost)
{
    pthread_mutex_lock(&jm_lock);
    double now = jm_now();
    game_poll(now);
    int bound = game_id >= 0;
    double age = now - game_last;
    *gid = game_id;
    *online = bound && game_online(now);
    *on_ground = bound && (game_flags & 1);
    *stale = *online && age > 0.25;
    *lost = bound && !*online;
    pthread_mutex_unlock(&jm_lock);
    return bound;
}

JM_EXPORT int JALNERA_Motion_GetTransitionStatus(double *progress, int *phase)
{
    pthread_mutex_lock(&jm_lock);
    double p = 0;
    if (out_active) {
        p = jm_cfg.guard_s > 0 ? (jm_now() - guard_t0) / jm_cfg.guard_s : 1;
        if (p >= 1) { p = 1; guard_phase = PH_PASS; }
    }
    *progress = p;
    *phase = guard_phase;
    pthread_mutex_unlock(&jm_lock);
    return 1;
}

JM_EXPORT int JALNERA_Motion_IsOutputActive(void)
{
    pthread_mutex_lock(&jm_lock);
    int a = ready && !hold && source_live(jm_now());
    pthread_mutex_unlock(&jm_lock);
    return a;
}

static char *gen_gamename(void) { return strdup(jm_source_name()); }
static cache_t c_name;
JM_EXPORT int JALNERA_Motion_GetActiveGameName(char *buf, int size) { return two_call(&c_name, gen_gamename, buf, size); }

JM_EXPORT double JALNERA_Motion_GetSourceUpdateHz(void)
{
    pthread_mutex_lock(&jm_lock);
    double hz = jm_source_hz();
    pthread_mutex_unlock(&jm_lock);
    return hz;
}

/* ---------------------------------------------------------------- telemetry */

static int copy_vals(const double *src, int n, double *out, int max)
{
    if (!out || max <= 0) return 0;
    int k = n < max ? n : max;
    memcpy(out, src, sizeof *out * (size_t)k);
    return k;
}

JM_EXPORT int JALNERA_Motion_GetRawForces(double *out, int max) { int n; LOCKED(n = copy_vals(last.raw, JM_NFORCES, out, max)); return n; }
JM_EXPORT int JALNERA_Motion_GetChannelValues(double *out, int max) { int n; LOCKED(n = copy_vals(last.ch, last.nch, out, max)); return n; }
JM_EXPORT int JALNERA_Motion_GetCombinedForces(double *out, int max) { int n; LOCKED(n = copy_vals(last_cf, jm_cfg.ncf, out, max)); return n; }
JM_EXPORT int JALNERA_Motion_GetAxisValues(double *out, int max) { int n; LOCKED(n = copy_vals(last_ax, jm_cfg.nax, out, max)); return n; }

JM_EXPORT int JALNERA_Motion_GetTelemetry(uint64_t *oseq, double *t, double *forces, int fmax, double *ch, int cmax)
{
    pthread_mutex_lock(&jm_lock);
    *oseq = last.seq;
    *t = last.t;
    if (forces && fmax > 0) { memset(forces, 0, sizeof *forces * (size_t)fmax); copy_vals(last.raw, JM_NFORCES, forces, fmax); }
    if (ch && cmax > 0) { memset(ch, 0, sizeof *ch * (size_t)cmax); copy_vals(last.ch, last.nch, ch, cmax); }
    int ok = last.seq > 0;
    pthread_mutex_unlock(&jm_lock);
    return ok;
}

/* The ring is filled on every tick while the pipeline runs, so independent readers that switch
 * telemetry on and off never starve each other; the flag is kept for the log only. */
static int telemetry_on;
JM_EXPORT void JALNERA_Motion_SetTelemetryEnabled(int on) { LOCKED(telemetry_on = on != 0); }

JM_EXPORT int JALNERA_Motion_GetTelemetrySince(uint64_t since, uint64_t *newest, double *time, int max,
                                               double *forces, int fstride, double *ch, int cstride,
                                               unsigned char *fclip, unsigned char *cclip)
{
    pthread_mutex_lock(&jm_lock);
    uint64_t avail = seq > since ? seq - since : 0;
    if (avail > RING - 1) avail = RING - 1;
    int n = max > 0 ? (int)(avail < (uint64_t)max ? avail : (uint64_t)max) : 0;
    for (int i = 0; i < n; i++) {
        const jm_frame_t *f = &ring[(seq - (uint64_t)n + 1 + (uint64_t)i) % RING];
        if (time) time[i] = f->t;
        for (int k = 0; k < fstride; k++) {
            if (forces) forces[(size_t)i * fstride + k] = k < JM_NFORCES ? f->raw[k] : 0;
            if (fclip) fclip[(size_t)i * fstride + k] = k < JM_NFORCES ? f->rawclip[k] : 0;
        }
        for (int k = 0; k < cstride; k++) {
            if (ch) ch[(size_t)i * cstride + k] = k < f->nch ? f->ch[k] : 0;
            if (cclip) cclip[(size_t)i * cstride + k] = k < f->nch ? f->chclip[k] : 0;
        }
    }
    *newest = seq > since ? seq : since;
    pthread_mutex_unlock(&jm_lock);
    return n;
}

/* ---------------------------------------------------------------- log */

JM_EXPORT int JALNERA_Motion_PollLog(char *buf, int size)
{
    pthread_mutex_lock(&jm_lock);
    int got = 0;
    if (log_count > 0 && buf && size > 0) {
        jm_copy_out(logq[log_head], buf, size);
        log_head = (log_head + 1) % LOGQ;
        log_count--;
        got = 1;
    }
    pthread_mutex_unlock(&jm_lock);
    return got;
}
