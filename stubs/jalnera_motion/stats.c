/* Stand-in for the native motion core "jalnera_motion" (see core.c): the session statistics over
 * the output channels and raw forces, the raw-force recorder, and the offline analysis that runs a
 * recording through the same plain pipeline. All values are accumulated from the pipeline's own
 * frames; the limiter part of the report stays empty because the stand-in applies no filters. */
#include "jm.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ---------------------------------------------------------------- stats */

typedef struct { long n; double min, max, sum, sumsq, peak; } mom_t;
typedef struct { mom_t level, rate, accel, jerk; long clip; double prev, prev_rate, prev_acc; int have; } chst_t;
typedef struct { mom_t level, rate; double prev; int have; } fst_t;

static int st_on, st_nch = -1;
static chst_t st_ch[JM_MAXCH];
static fst_t st_f[JM_NFORCES];
static long st_samples;
static double st_secs;
static struct { double clip_warn, under, target, bias, spike_crest, accel_tight, accel_loose, jerk_crest; } tun =
    { 3, 55, 85, 12, 6, 8, 0.5, 10 };

static void mom_add(mom_t *m, double v)
{
    if (!m->n || v < m->min) m->min = v;
    if (!m->n || v > m->max) m->max = v;
    m->n++;
    m->sum += v;
    m->sumsq += v * v;
    if (fabs(v) > m->peak) m->peak = fabs(v);
}

static double mom_rms(const mom_t *m) { return m->n ? sqrt(m->sumsq / m->n) : 0; }

static void stats_clear(void)
{
    memset(st_ch, 0, sizeof st_ch);
    memset(st_f, 0, sizeof st_f);
    st_samples = 0;
    st_secs = 0;
}

void jm_stats_tick(const jm_frame_t *f, double dt)
{
    if (!st_on) return;
    if (f->nch != st_nch) { stats_clear(); st_nch = f->nch; }
    if (dt < 1e-4) dt = 1e-4;
    st_samples++;
    st_secs += dt;
    for (int i = 0; i < f->nch; i++) {
        chst_t *c = &st_ch[i];
        double v = f->ch[i];
        mom_add(&c->level, v);
        if (f->chclip[i]) c->clip++;
        if (c->have >= 1) {
            double r = (v - c->prev) / dt;
            mom_add(&c->rate, r);
            if (c->have >= 2) {
                double a = (r - c->prev_rate) / dt;
                mom_add(&c->accel, a);
                if (c->have >= 3) mom_add(&c->jerk, (a - c->prev_acc) / dt);
                c->prev_acc = a;
            }
            c->prev_rate = r;
        }
        if (c->have < 3) c->have++;
        c->prev = v;
    }
    for (int k = 1; k < JM_NFORCES; k++) {
        fst_t *s = &st_f[k];
        mom_add(&s->level, f->raw[k]);
        if (s->have) mom_add(&s->rate, (f->raw[k] - s->prev) / dt);
        s->have = 1;
        s->prev = f->raw[k];
    }
}

static void put_mom(sb_t *b, const char *key, const mom_t *m)
{
    double mean = m->n ? m->sum / m->n : 0, var = m->n ? m->sumsq / m->n - mean * mean : 0;
    sb_fmt(b, "\"%s\":{\"n\":%ld,\"min\":", key, m->n);
    sb_num(b, m->min);
    sb_add(b, ",\"max\":");
    sb_num(b, m->max);
    sb_add(b, ",\"mean\":");
    sb_num(b, mean);
    sb_add(b, ",\"rms\":");
    sb_num(b, mom_rms(m));
    sb_add(b, ",\"std\":");
    sb_num(b, var > 0 ? sqrt(var) : 0);
    sb_add(b, ",\"peak\":");
    sb_num(b, m->peak);
    sb_add(b, "}");
}

static double crest(const mom_t *m) { double r = mom_rms(m); return r > 0 ? m->peak / r : 0; }

static void put_rec(sb_t *b, int *nrec, int index, int slot, const char *target, const char *name,
                    const char *issue, const char *metric, const char *suggest, double value, int delta)
{
    sb_fmt(b, "%s{\"index\":%d,\"slot\":", (*nrec)++ ? "," : "", index);
    if (slot >= 0) sb_fmt(b, "%d", slot); else sb_add(b, "null");
    sb_fmt(b, ",\"target\":\"%s\",\"name\":", target);
    sb_qstr(b, name);
    sb_add(b, ",\"label\":");
    sb_qstr(b, name);
    sb_fmt(b, ",\"issue\":\"%s\",\"metric\":\"%s\",\"suggest\":\"%s\",\"value\":", issue, metric, suggest);
    sb_num(b, value);
    sb_fmt(b, ",\"deltaPct\":%d}", delta);
}

static char *gen_report(void)
{
    const jm_config_t *cfg = &jm_cfg;
    int nch = st_nch >= 0 && st_nch == cfg->nch ? st_nch : 0;
    double util[JM_MAXCH] = { 0 }, clip[JM_MAXCH] = { 0 }, bias[JM_MAXCH] = { 0 }, esum = 0;
    const char *verdict[JM_MAXCH];
    int dof[JM_MAXCH];
    sb_t b, recs;
    int nrec = 0;
    sb_init(&b);
    sb_init(&recs);
    for (int i = 0; i < nch; i++) {
        const jm_ch_t *c = &cfg->ch[i];
        const chst_t *s = &st_ch[i];
        dof[i] = c->sink == JM_SINK_FRAME && c->slot >= 0 && c->slot < 6;
        verdict[i] = "na";
        if (dof[i]) esum += s->rate.sumsq;
        if (!s->level.n || !c->lactive) continue;
        double u1 = c->lmax > 0 ? s->level.max / c->lmax : 0, u2 = c->lmin < 0 ? s->level.min / c->lmin : 0;
        double half = (c->lmax - c->lmin) / 2;
        util[i] = 100 * (u1 > u2 ? u1 : u2);
        if (util[i] < 0) util[i] = 0;
        clip[i] = 100.0 * s->clip / s->level.n;
        bias[i] = half > 0 ? 100 * (s->level.sum / s->level.n - (c->lmax + c->lmin) / 2) / half : 0;
        verdict[i] = clip[i] > tun.clip_warn ? "clip" : util[i] < tun.under ? "under" : "good";
        if (!dof[i]) continue;
        int delta = util[i] > 0 ? (int)lround(tun.target / util[i] * 100 - 100) : 0;
        if (!strcmp(verdict[i], "clip"))
            put_rec(&recs, &nrec, i, c->slot, "channel", c->name, "clip", "clipPct", "gain", clip[i], delta);
        else if (!strcmp(verdict[i], "under") && util[i] > 0)
            put_rec(&recs, &nrec, i, c->slot, "channel", c->name, "under", "utilizationPct", "gain", util[i], delta);
        if (fabs(bias[i]) > tun.bias)
            put_rec(&recs, &nrec, i, c->slot, "channel", c->name, "bias", "biasPct", "center", bias[i], 0);
    }
    sb_fmt(&b, "{\"schema\":1,\"active\":%s,\"session\":{\"gameId\":%d,\"game\":", st_on ? "true" : "false", jm_source_game());
    sb_qstr(&b, jm_source_name());
    sb_add(&b, ",\"seconds\":");
    sb_num(&b, st_secs);
    sb_fmt(&b, ",\"samples\":%ld,\"updateHz\":", st_samples);
    sb_num(&b, jm_source_hz());
    sb_add(&b, ",\"mode\":");
    sb_qstr(&b, jm_source_name());
    sb_add(&b, "},\"channels\":[");
    for (int i = 0; i < nch; i++) {
        const jm_ch_t *c = &cfg->ch[i];
        const chst_t *s = &st_ch[i];
        sb_fmt(&b, "%s{\"index\":%d,\"slot\":%d,\"sink\":\"%s\",\"label\":", i ? "," : "", i, c->slot,
               c->sink == JM_SINK_FRAME ? "JALNERAFrame" : c->sink == JM_SINK_OPENXR ? "OpenXR" : "");
        sb_qstr(&b, c->name);
        sb_fmt(&b, ",\"unit\":\"%s\",\"dof\":%s,\"limit\":{\"active\":%s,\"min\":", dof[i] ? (c->slot < 3 ? "mm" : "deg") : "",
               dof[i] ? "true" : "false", c->lactive ? "true" : "false");
        sb_num(&b, c->lmin);
        sb_add(&b, ",\"max\":");
        sb_num(&b, c->lmax);
        sb_add(&b, "},");
        put_mom(&b, "level", &s->level);
        sb_add(&b, ",");
        put_mom(&b, "rate", &s->rate);
        sb_add(&b, ",");
        put_mom(&b, "accel", &s->accel);
        sb_add(&b, ",");
        put_mom(&b, "jerk", &s->jerk);
        sb_add(&b, ",\"utilizationPct\":");
        sb_num(&b, util[i]);
        sb_add(&b, ",\"clipPct\":");
        sb_num(&b, clip[i]);
        sb_add(&b, ",\"biasPct\":");
        sb_num(&b, bias[i]);
        sb_fmt(&b, ",\"verdict\":\"%s\",\"energyPct\":", verdict[i]);
        sb_num(&b, dof[i] && esum > 0 ? 100 * s->rate.sumsq / esum : 0);
        sb_add(&b, ",\"crest\":{\"rate\":");
        sb_num(&b, crest(&s->rate));
        sb_add(&b, ",\"accel\":");
        sb_num(&b, crest(&s->accel));
        sb_add(&b, ",\"jerk\":");
        sb_num(&b, crest(&s->jerk));
        sb_add(&b, "}}");
    }
    sb_add(&b, "],\"forces\":[");
    int first = 1;
    for (int k = 1; k < JM_NFORCES; k++) {
        const fst_t *s = &st_f[k];
        if (jm_forces[k].internal || !s->level.n) continue;
        double rc = crest(&s->rate);
        int spiky = rc > tun.spike_crest && s->rate.peak > 0;
        sb_fmt(&b, "%s{\"index\":%d,\"name\":", first ? "" : ",", k);
        first = 0;
        sb_qstr(&b, jm_forces[k].name);
        sb_add(&b, ",\"label\":");
        sb_qstr(&b, jm_forces[k].label);
        sb_add(&b, ",\"band\":");
        sb_qstr(&b, jm_forces[k].band);
        sb_add(&b, ",");
        put_mom(&b, "level", &s->level);
        sb_add(&b, ",");
        put_mom(&b, "rate", &s->rate);
        sb_add(&b, ",\"rateCrest\":");
        sb_num(&b, rc);
        sb_fmt(&b, ",\"spiky\":%s}", spiky ? "true" : "false");
        if (spiky) put_rec(&recs, &nrec, k, -1, "force", jm_forces[k].label, "spike", "rateCrest", "smooth", rc, 0);
    }
    sb_fmt(&b, "],\"recommendations\":[%s]}", recs.p ? recs.p : "");
    sb_free(&recs);
    return sb_take(&b);
}

static char *report_cache;

JM_EXPORT void JALNERA_Motion_Stats_SetEnabled(int on)
{
    pthread_mutex_lock(&jm_lock);
    if (on && !st_on) { stats_clear(); st_nch = -1; }
    st_on = on != 0;
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_Stats_Reset(void)
{
    pthread_mutex_lock(&jm_lock);
    stats_clear();
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_Stats_SetTuning(const char *json)
{
    jv *r = json_parse(json, NULL, 0);
    pthread_mutex_lock(&jm_lock);
    if (r) {
        tun.clip_warn = jnum(jget(r, "clip_warn_pct"), tun.clip_warn);
        tun.under = jnum(jget(r, "under_pct"), tun.under);
        tun.target = jnum(jget(r, "target_util_pct"), tun.target);
        tun.bias = jnum(jget(r, "bias_warn_pct"), tun.bias);
        tun.spike_crest = jnum(jget(r, "spike_crest"), tun.spike_crest);
        tun.accel_tight = jnum(jget(r, "accel_tight_pct"), tun.accel_tight);
        tun.accel_loose = jnum(jget(r, "accel_loose_pct"), tun.accel_loose);
        tun.jerk_crest = jnum(jget(r, "jerk_crest"), tun.jerk_crest);
    }
    pthread_mutex_unlock(&jm_lock);
    json_free(r);
}

JM_EXPORT int JALNERA_Motion_Stats_GetReport(char *buf, int size)
{
    pthread_mutex_lock(&jm_lock);
    if (!buf || size <= 0 || !report_cache) { free(report_cache); report_cache = gen_report(); }
    int n = jm_copy_out(report_cache, buf, size);
    if (buf && size > 0) { free(report_cache); report_cache = NULL; }
    pthread_mutex_unlock(&jm_lock);
    return n;
}

/* ---------------------------------------------------------------- recorder */

#define RREC 16384
typedef struct { uint64_t seq; double t; unsigned char g, p; double raw[JM_NFORCES]; } rec_t;
static rec_t rec[RREC];
static uint64_t rec_seq;
static int rec_on;
static double rec_interval = 0.01, rec_next;

void jm_record_tick(const jm_frame_t *f)
{
    if (!rec_on || f->t < rec_next) return;
    rec_next = rec_next + rec_interval > f->t ? rec_next + rec_interval : f->t + rec_interval;
    rec_t *r = &rec[++rec_seq % RREC];
    r->seq = rec_seq;
    r->t = f->t;
    r->g = (unsigned char)f->ground;
    r->p = (unsigned char)f->paused;
    memcpy(r->raw, f->raw, sizeof r->raw);
}

JM_EXPORT void JALNERA_Motion_Record_SetEnabled(int on, double interval)
{
    pthread_mutex_lock(&jm_lock);
    if ((on != 0) != rec_on) jm_log("Recorder %s (every %.0f ms).", on ? "on" : "off", interval * 1000);
    rec_on = on != 0;
    rec_interval = interval > 0.002 ? interval : 0.002;
    rec_next = jm_now();
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT int JALNERA_Motion_Record_GetSince(uint64_t since, uint64_t *newest, double *time, int max,
                                             unsigned char *ground, unsigned char *paused, double *forces, int stride)
{
    pthread_mutex_lock(&jm_lock);
    uint64_t first = since + 1, oldest = rec_seq >= RREC ? rec_seq - RREC + 2 : 1;
    if (first < oldest) first = oldest;
    int n = 0;
    for (uint64_t s = first; s <= rec_seq && n < max; s++, n++) {
        const rec_t *r = &rec[s % RREC];
        if (time) time[n] = r->t;
        if (ground) ground[n] = r->g;
        if (paused) paused[n] = r->p;
        for (int k = 0; forces && k < stride; k++) forces[(size_t)n * stride + k] = k < JM_NFORCES ? r->raw[k] : 0;
    }
    *newest = n ? first + (uint64_t)n - 1 : since;
    pthread_mutex_unlock(&jm_lock);
    return n;
}

static char *info_cache;
JM_EXPORT int JALNERA_Motion_Record_GetInfo(char *buf, int size)
{
    pthread_mutex_lock(&jm_lock);
    if (!buf || size <= 0 || !info_cache) {
        int gid = jm_source_game();
        const int *prov = gid >= 0 ? jm_game_forces(gid) : NULL;
        uint64_t mask = 0;
        if (prov) for (; *prov; prov++) mask |= 1ULL << *prov;
        else for (int k = 1; k < JM_NFORCES; k++) mask |= 1ULL << k;
        sb_t b;
        sb_init(&b);
        sb_fmt(&b, "{\"gameId\":%d,\"sourceName\":", gid);
        sb_qstr(&b, jm_source_name());
        sb_fmt(&b, ",\"forceMask\":%llu,\"forceCount\":%d}", (unsigned long long)mask, JM_NFORCES);
        free(info_cache);
        info_cache = sb_take(&b);
    }
    int n = jm_copy_out(info_cache, buf, size);
    if (buf && size > 0) { free(info_cache); info_cache = NULL; }
    pthread_mutex_unlock(&jm_lock);
    return n;
}

/* ---------------------------------------------------------------- analysis */

#define AN_MAX 300000
static int an_n, an_nch;
static double *an_t;
static float *an_raw, *an_ch;
static unsigned char *an_clip;

JM_EXPORT int JALNERA_Motion_Analyze_Run(int n, int force_count, uint64_t mask, const double *times,
                                         const unsigned char *ground, const unsigned char *paused,
                                         const double *forces, int stride, double out_hz)
{
    (void)paused;
    int col_id[64], ncol = 0;
    for (int b = 0; b < 64 && ncol < force_count; b++)
        if (!mask ? b < force_count : (mask >> b) & 1) col_id[ncol++] = b;
    if (n <= 0 || !times || !forces || out_hz <= 0) return 0;
    double dur = times[n - 1] - times[0];
    long frames = (long)floor(dur * out_hz) + 1;
    if (frames > AN_MAX) frames = AN_MAX;
    jm_config_t *cfg = malloc(sizeof *cfg);
    double *cf = malloc(sizeof *cf * JM_MAXCF), *ax = malloc(sizeof *ax * JM_MAXAX);
    if (!cfg || !cf || !ax) { free(cfg); free(cf); free(ax); return 0; }
    pthread_mutex_lock(&jm_lock);
    *cfg = jm_cfg;
    pthread_mutex_unlock(&jm_lock);
    double *t = malloc(sizeof *t * (size_t)frames);
    float *raw = calloc((size_t)frames * JM_NFORCES, sizeof *raw), *ch = calloc((size_t)frames * (cfg->nch ? cfg->nch : 1), sizeof *ch);
    unsigned char *clip = calloc((size_t)frames * (cfg->nch ? cfg->nch : 1), 1);
    if (!t || !raw || !ch || !clip) { free(t); free(raw); free(ch); free(clip); free(cfg); free(cf); free(ax); return 0; }
    int i = 0;
    for (long k = 0; k < frames; k++) {
        double tk = times[0] + k / out_hz, r[JM_NFORCES] = { 0 }, chv[JM_MAXCH];
        unsigned char cc[JM_MAXCH];
        while (i + 1 < n && times[i + 1] <= tk) i++;
        int nx = i + 1 < n ? i + 1 : i;
        double span = times[nx] - times[i], w = span > 0 ? (tk - times[i]) / span : 0;
        if (w < 0) w = 0;
        if (w > 1) w = 1;
        for (int c = 0; c < ncol && c < stride; c++)
            if (col_id[c] < JM_NFORCES)
                r[col_id[c]] = forces[(size_t)i * stride + c] * (1 - w) + forces[(size_t)nx * stride + c] * w;
        r[0] = 0;
        r[40] = ground ? ground[i] : 0;
        jm_pipeline(cfg, r, cf, ax, chv, cc, NULL, 0);
        t[k] = tk;
        for (int f = 0; f < JM_NFORCES; f++) raw[(size_t)k * JM_NFORCES + f] = (float)r[f];
        for (int c = 0; c < cfg->nch; c++) {
            ch[(size_t)k * cfg->nch + c] = (float)chv[c];
            clip[(size_t)k * cfg->nch + c] = cc[c];
        }
    }
    pthread_mutex_lock(&jm_lock);
    free(an_t); free(an_raw); free(an_ch); free(an_clip);
    an_t = t; an_raw = raw; an_ch = ch; an_clip = clip;
    an_n = (int)frames;
    an_nch = cfg->nch;
    jm_log("Analysis: %d samples run through the pipeline at %.0f Hz -> %d frames.", n, out_hz, an_n);
    pthread_mutex_unlock(&jm_lock);
    free(cfg); free(cf); free(ax);
    return (int)frames;
}

JM_EXPORT int JALNERA_Motion_Analyze_Fetch(int max, double *time, double *forces, int fstride, unsigned char *fclip,
                                           double *ch, int cstride, unsigned char *cclip)
{
    pthread_mutex_lock(&jm_lock);
    int n = max < an_n ? max : an_n;
    for (int k = 0; k < n; k++) {
        if (time) time[k] = an_t[k];
        for (int f = 0; f < fstride; f++) {
            if (forces) forces[(size_t)k * fstride + f] = f < JM_NFORCES ? an_raw[(size_t)k * JM_NFORCES + f] : 0;
            if (fclip) fclip[(size_t)k * fstride + f] = 0;
        }
        for (int c = 0; c < cstride; c++) {
            if (ch) ch[(size_t)k * cstride + c] = c < an_nch ? an_ch[(size_t)k * an_nch + c] : 0;
            if (cclip) cclip[(size_t)k * cstride + c] = c < an_nch ? an_clip[(size_t)k * an_nch + c] : 0;
        }
    }
    pthread_mutex_unlock(&jm_lock);
    return n < 0 ? 0 : n;
}
