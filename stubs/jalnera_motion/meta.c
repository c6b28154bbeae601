/* Stand-in for the native motion core "jalnera_motion" (see core.c): what the stand-in describes
 * of itself (its raw forces, the games its own datagram source knows, the filter types it
 * checks, its sinks), the filter DSL check and the profile configuration it accepts. */
#include "jm.h"
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Raw forces by id (dense, 0 unused). The first 21 follow the id layout Galtevex's importers
 * use: per translation speed / accel / accel with gravity / position, per rotation position /
 * rate / accel. Kinds pick the editor's input limits (accel, velocity, angle, rate). */
const jm_force_t jm_forces[JM_NFORCES] = {
    { "unused", "", "", "", 1 },
    { "lateral_speed", "Lateral speed", "motion", "velocity", 0 },
    { "lateral_accel", "Lateral acceleration", "motion", "accel", 0 },
    { "lateral_accel_g", "Lateral acceleration with gravity", "motion", "accel", 0 },
    { "lateral_position", "Lateral position", "motion", "", 0 },
    { "longitu_speed", "Longitudinal speed", "motion", "velocity", 0 },
    { "longitu_accel", "Longitudinal acceleration", "motion", "accel", 0 },
    { "longitu_accel_g", "Longitudinal acceleration with gravity", "motion", "accel", 0 },
    { "longitu_position", "Longitudinal position", "motion", "", 0 },
    { "vertical_speed", "Vertical speed", "motion", "velocity", 0 },
    { "vertical_accel", "Vertical acceleration", "motion", "accel", 0 },
    { "vertical_accel_g", "Vertical acceleration with gravity", "motion", "accel", 0 },
    { "vertical_position", "Vertical position", "motion", "", 0 },
    { "yaw_position", "Yaw position", "motion", "angle", 0 },
    { "yaw_speed", "Yaw rate", "motion", "rate", 0 },
    { "yaw_accel", "Yaw acceleration", "motion", "", 0 },
    { "roll_position", "Roll position", "motion", "angle", 0 },
    { "roll_speed", "Roll rate", "motion", "rate", 0 },
    { "roll_accel", "Roll acceleration", "motion", "", 0 },
    { "pitch_position", "Pitch position", "motion", "angle", 0 },
    { "pitch_speed", "Pitch rate", "motion", "rate", 0 },
    { "pitch_accel", "Pitch acceleration", "motion", "", 0 },
    { "susp_fl", "Suspension front left", "vehicle", "", 0 },
    { "susp_fr", "Suspension front right", "vehicle", "", 0 },
    { "susp_rl", "Suspension rear left", "vehicle", "", 0 },
    { "susp_rr", "Suspension rear right", "vehicle", "", 0 },
    { "throttle", "Throttle", "vehicle", "", 0 },
    { "brake", "Brake", "vehicle", "", 0 },
    { "clutch", "Clutch", "vehicle", "", 0 },
    { "steer", "Steering", "vehicle", "", 0 },
    { "gear", "Gear", "vehicle", "", 0 },
    { "surface", "Surface rumble", "vehicle", "", 0 },
    { "altitude", "Altitude", "flight", "", 0 },
    { "airspeed", "Airspeed", "flight", "velocity", 0 },
    { "speed", "Speed", "vehicle", "velocity", 0 },
    { "rpm", "Engine rpm", "vehicle", "", 0 },
    { "aoa", "Angle of attack", "flight", "angle", 0 },
    { "slip_angle", "Slip angle", "vehicle", "angle", 0 },
    { "g_force", "Total g", "motion", "accel", 0 },
    { "wind", "Head wind", "flight", "velocity", 0 },
    { "on_ground", "Ground contact", "state", "", 1 },
    { "paused", "Game paused", "state", "", 1 },
};

static const int racing_forces[] = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21,
    22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 34, 35, 37, 38, 40, 41, 0 };
static const int flight_forces[] = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21,
    32, 33, 34, 35, 36, 38, 39, 40, 41, 0 };
static const int generic_forces[] = { 1, 2, 3, 5, 6, 7, 9, 10, 11, 13, 14, 16, 17, 19, 20, 34, 40, 41, 0 };

/* The games are the game ids the stand-in's own datagram source (core.c) knows by name. */
const jm_game_t jm_games[] = {
    { 1, "JGS Racing", "racing", 0, racing_forces },
    { 2, "JGS Flight", "flight", 0, flight_forces },
    { 3, "JGS Generic", "other", 1, generic_forces },
};
const int jm_ngames = (int)(sizeof jm_games / sizeof jm_games[0]);

int jm_force_id(const char *name)
{
    for (int i = 1; i < JM_NFORCES; i++)
        if (!strcmp(jm_forces[i].name, name)) return i;
    return 0;
}

const char *jm_game_name(int id)
{
    for (int i = 0; i < jm_ngames; i++)
        if (jm_games[i].id == id) return jm_games[i].name;
    return NULL;
}

const int *jm_game_forces(int id)
{
    for (int i = 0; i < jm_ngames; i++)
        if (jm_games[i].id == id) return jm_games[i].forces;
    return NULL;
}

/* ---- filter DSL: NAME(inner;param;...) around VALUE ---- */

typedef struct { const char *name; int minp, maxp; const char *params, *desc; } jm_ftype_t;
static const jm_ftype_t ftypes[] = {
    { "VALUE", 0, 0, "", "The input value" },
    { "GAIN", 1, 1, "gain", "Multiplies by gain" },
    { "EMALP", 1, 1, "ms", "Exponential low-pass (smoothing)" },
    { "EMAHP", 1, 1, "ms", "Exponential high-pass (washout)" },
    { "CROP", 2, 2, "min;max", "Hard limit to min..max" },
    { "SOFTCROP", 2, 3, "softStart;limit;ms", "Soft limit from softStart up to limit" },
    { "BRAKECROP", 2, 3, "softStart;limit;maxAccel", "Limit approached with bounded braking" },
    { "SPEEDLIMIT", 1, 1, "maxSpeed", "Limits the rate of change" },
    { "ACCLIMIT", 1, 1, "maxAccel", "Limits the acceleration" },
    { "ACCGLIMIT", 1, 2, "maxAccel;g", "Limits the acceleration including gravity" },
    { "BITSCALE", 1, 1, "range", "Scales range to the output word" },
    { "SPIKELP", 1, 3, "smooth;onJerk;decayMs", "Low-pass that engages on jerk spikes" },
    { "VCO", 1, 4, "hzPerUnit;phaseDeg;smoothAtRpm;maxHz", "Oscillator whose frequency follows the value" },
    { "VCNOISE", 1, 4, "hzPerUnit;octaves;seed;maxHz", "Noise whose frequency follows the value" },
    { "BIQUAD", 2, 3, "type;hz;q", "Second-order filter (0 low-pass, 1 high-pass)" },
    { "SETVALUE", 1, 1, "value", "Replaces the value" },
    { "ABS", 0, 0, "", "Absolute value" },
};
#define NFTYPES ((int)(sizeof ftypes / sizeof ftypes[0]))

static const jm_ftype_t *ftype(const char *name, size_t n)
{
    for (int i = 0; i < NFTYPES; i++)
        if (strlen(ftypes[i].name) == n && !strncasecmp(ftypes[i].name, name, n)) return &ftypes[i];
    return NULL;
}

static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s)) (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int valid_range(const char *s, const char *e, int depth)
{
    trim(&s, &e);
    if (s >= e || depth > 32) return 0;
    if (e - s == 5 && !strncasecmp(s, "VALUE", 5)) return 1;
    const char *open = memchr(s, '(', (size_t)(e - s));
    if (!open || open == s || e[-1] != ')') return 0;
    const char *ns = s, *ne = open;
    trim(&ns, &ne);
    for (const char *q = ns; q < ne; q++)
        if (!isalnum((unsigned char)*q) && *q != '_') return 0;
    const jm_ftype_t *ft = ftype(ns, (size_t)(ne - ns));
    if (!ft || !strcmp(ft->name, "VALUE")) return 0;
    /* split the inside at top-level ';' */
    const char *in = open + 1, *ie = e - 1, *part = in;
    int depth_p = 0, idx = 0;
    for (const char *q = in; q <= ie; q++) {
        if (q < ie && *q == '(') depth_p++;
        else if (q < ie && *q == ')') { if (--depth_p < 0) return 0; }
        else if (q == ie || (*q == ';' && depth_p == 0)) {
            if (idx == 0) {
                if (!valid_range(part, q, depth + 1)) return 0;
            } else {
                const char *ps = part, *pe = q;
                double d;
                trim(&ps, &pe);
                if (ps >= pe || scan_number(ps, &d) != pe - ps) return 0;
            }
            idx++;
            part = q + 1;
        }
    }
    if (depth_p != 0) return 0;
    int nparams = idx - 1;
    return nparams >= ft->minp && nparams <= ft->maxp;
}

int jm_filter_valid(const char *s)
{
    return s ? valid_range(s, s + strlen(s), 0) : 0;
}

/* ---- metadata ---- */

char *jm_metadata_json(void)
{
    sb_t b;
    sb_init(&b);
    sb_add(&b, "{\"schemaVersion\":1,\"rawForces\":[");
    for (int i = 0; i < JM_NFORCES; i++) {
        const jm_force_t *f = &jm_forces[i];
        sb_fmt(&b, "%s{\"id\":%d,\"name\":", i ? "," : "", i);
        sb_qstr(&b, f->name);
        sb_fmt(&b, ",\"internal\":%s,\"label\":", f->internal ? "true" : "false");
        sb_qstr(&b, f->label);
        sb_add(&b, ",\"band\":");
        sb_qstr(&b, f->band);
        sb_add(&b, ",\"kind\":");
        sb_qstr(&b, f->kind);
        sb_add(&b, "}");
    }
    sb_add(&b, "],\"games\":[");
    for (int g = 0; g < jm_ngames; g++) {
        sb_fmt(&b, "%s{\"id\":%d,\"name\":", g ? "," : "", jm_games[g].id);
        sb_qstr(&b, jm_games[g].name);
        sb_fmt(&b, ",\"untested\":%s,\"category\":", jm_games[g].untested ? "true" : "false");
        sb_qstr(&b, jm_games[g].category);
        sb_add(&b, ",\"providedForces\":[");
        for (const int *f = jm_games[g].forces; *f; f++) sb_fmt(&b, "%s%d", f == jm_games[g].forces ? "" : ",", *f);
        sb_add(&b, "]}");
    }
    sb_add(&b, "],\"filterTypes\":[");
    for (int i = 0; i < NFTYPES; i++) {
        sb_add(&b, i ? ",{\"name\":" : "{\"name\":");
        sb_qstr(&b, ftypes[i].name);
        sb_add(&b, ",\"params\":[");
        const char *p = ftypes[i].params;
        int first = 1;
        while (*p) {
            const char *q = strchr(p, ';');
            size_t n = q ? (size_t)(q - p) : strlen(p);
            char t[64];
            snprintf(t, sizeof t, "%.*s", (int)n, p);
            if (!first) sb_add(&b, ",");
            sb_qstr(&b, t);
            first = 0;
            p += n + (q ? 1 : 0);
        }
        sb_add(&b, "],\"description\":");
        sb_qstr(&b, ftypes[i].desc);
        sb_add(&b, "}");
    }
    sb_fmt(&b, "],\"sinkTypes\":[{\"id\":%d,\"name\":\"JALNERAFrame\",\"channels\":16},"
               "{\"id\":%d,\"name\":\"OpenXR\",\"channels\":6}]}", JM_SINK_FRAME, JM_SINK_OPENXR);
    return sb_take(&b);
}

/* A plain six-axis configuration built from the force table: one combined force and one axis
 * per degree of freedom, routed to the JALNERAFrame slots of the same name. */
char *jm_default_config_json(void)
{
    static const struct { const char *axis, *force; double lim; } dof[] = {
        { "Sway", "lateral_accel_g", 100 }, { "Surge", "longitu_accel_g", 100 },
        { "Heave", "vertical_accel_g", 100 }, { "Yaw", "yaw_speed", 30 },
        { "Roll", "roll_speed", 30 }, { "Pitch", "pitch_speed", 30 },
    };
    static const char *slots[] = { "Sway", "Surge", "Heave", "Yaw", "Roll", "Pitch", "Belt", "Wind" };
    sb_t b;
    sb_init(&b);
    sb_add(&b, "{\"schemaVersion\":1,\"combinedForces\":[");
    for (int i = 0; i < 6; i++) {
        sb_fmt(&b, "%s{\"id\":%d,\"name\":\"%s\",\"inputs\":[{\"rawForce\":%d,\"inputFilter\":\"GAIN(VALUE;1)\"}],"
                   "\"combineFilter\":\"VALUE\"}", i ? "," : "", i, dof[i].axis, jm_force_id(dof[i].force));
    }
    sb_add(&b, "],\"axes\":[");
    for (int i = 0; i < 6; i++)
        sb_fmt(&b, "%s{\"id\":%d,\"name\":\"%s\",\"enabled\":true,\"mapping\":[%d],"
                   "\"poseFilter\":{\"air\":\"VALUE\",\"ground\":\"VALUE\"}}", i ? "," : "", i, dof[i].axis, i);
    sb_add(&b, "],\"outputChannels\":[");
    for (int i = 0; i < 8; i++) {
        double lim = i < 6 ? dof[i].lim : 100;
        sb_fmt(&b, "%s{\"id\":%d,\"name\":\"%s\",\"sink\":%d,\"slot\":%d,\"limits\":{\"min\":", i ? "," : "", i, slots[i],
               JM_SINK_FRAME, i);
        sb_num(&b, -lim);
        sb_add(&b, ",\"max\":");
        sb_num(&b, lim);
        sb_fmt(&b, ",\"active\":%s},\"outputFilter\":\"VALUE\",\"active\":true}", i < 6 ? "true" : "false");
    }
    sb_add(&b, "],\"outputs\":[");
    for (int i = 0; i < 6; i++) sb_fmt(&b, "%s{\"axis\":%d,\"channel\":%d}", i ? "," : "", i, i);
    sb_add(&b, "],\"transition\":{\"airGroundSeconds\":2,\"guardSeconds\":1,\"lostRecenterSeconds\":4},"
               "\"manual\":{\"directFilter\":\"EMALP(VALUE;100)\",\"forceRange\":50,\"directTransRange\":180,"
               "\"directRotRange\":30}}");
    return sb_take(&b);
}

/* ---- configuration ---- */

typedef struct { sb_t *errs, *warns; int nerr, nwarn; } issues_t;

static void issue(sb_t *b, int *n, const char *path, const char *msg)
{
    sb_add(b, (*n)++ ? ",{\"path\":" : "{\"path\":");
    sb_qstr(b, path);
    sb_add(b, ",\"msg\":");
    sb_qstr(b, msg);
    sb_add(b, "}");
}

static void check_filter(issues_t *is, const jv *v, const char *path)
{
    const char *f = jstr(v, NULL);
    if (v && v->t != JN_STR && v->t != JN_NULL) { issue(is->errs, &is->nerr, path, "filter must be a string"); return; }
    if (!f || !*f) return;   /* no filter = VALUE */
    if (!jm_filter_valid(f)) {
        char msg[300];
        snprintf(msg, sizeof msg, "invalid filter: %.250s", f);
        issue(is->errs, &is->nerr, path, msg);
    }
}

int jm_config_parse(const char *json, jm_config_t *cfg, sb_t *res)
{
    char err[128], path[160], msg[200];
    sb_t errs, warns;
    sb_init(&errs);
    sb_init(&warns);
    issues_t is = { &errs, &warns, 0, 0 };
    memset(cfg, 0, sizeof *cfg);
    cfg->air_ground_s = 2;
    cfg->guard_s = 1;
    cfg->lost_recenter_s = 4;
    jv *root = json_parse(json, err, sizeof err);
    if (!root || root->t != JN_OBJ) {
        issue(&errs, &is.nerr, "", root ? "configuration must be a JSON object" : err);
    } else {
        const jv *a = jget(root, "combinedForces");
        for (int i = 0; i < jlen(a); i++) {
            const jv *o = jat(a, i);
            if (cfg->ncf >= JM_MAXCF) { issue(&warns, &is.nwarn, "combinedForces", "too many combined forces, rest ignored"); break; }
            jm_cf_t *c = &cfg->cf[cfg->ncf++];
            c->id = (int)jnum(jget(o, "id"), i);
            const jv *ins = jget(o, "inputs");
            for (int k = 0; k < jlen(ins); k++) {
                const jv *in = jat(ins, k);
                int rf = (int)jnum(jget(in, "rawForce"), 0);
                snprintf(path, sizeof path, "combinedForces[%d].inputs[%d].inputFilter", i, k);
                check_filter(&is, jget(in, "inputFilter"), path);
                if (rf <= 0 || rf >= JM_NFORCES) {
                    snprintf(path, sizeof path, "combinedForces[%d].inputs[%d].rawForce", i, k);
                    snprintf(msg, sizeof msg, "unknown raw force %d, input ignored", rf);
                    issue(&warns, &is.nwarn, path, msg);
                    continue;
                }
                if (c->nin < JM_MAXIN) c->in[c->nin++] = rf;
            }
            snprintf(path, sizeof path, "combinedForces[%d].combineFilter", i);
            check_filter(&is, jget(o, "combineFilter"), path);
        }
        a = jget(root, "axes");
        for (int i = 0; i < jlen(a); i++) {
            const jv *o = jat(a, i);
            if (cfg->nax >= JM_MAXAX) { issue(&warns, &is.nwarn, "axes", "too many axes, rest ignored"); break; }
            jm_axis_t *x = &cfg->ax[cfg->nax++];
            x->id = (int)jnum(jget(o, "id"), i);
            x->enabled = jbool(jget(o, "enabled"), 1);
            const jv *m = jget(o, "mapping");
            for (int k = 0; k < jlen(m) && x->nmap < JM_MAXMAP; k++) x->map[x->nmap++] = (int)jnum(jat(m, k), -1);
            const jv *pf = jget(o, "poseFilter");
            snprintf(path, sizeof path, "axes[%d].poseFilter.air", i);
            check_filter(&is, jget(pf, "air"), path);
            snprintf(path, sizeof path, "axes[%d].poseFilter.ground", i);
            check_filter(&is, jget(pf, "ground"), path);
        }
        a = jget(root, "outputChannels");
        for (int i = 0; i < jlen(a); i++) {
            const jv *o = jat(a, i);
            if (cfg->nch >= JM_MAXCH) { issue(&warns, &is.nwarn, "outputChannels", "too many channels, rest ignored"); break; }
            jm_ch_t *c = &cfg->ch[cfg->nch++];
            c->id = (int)jnum(jget(o, "id"), i);
            snprintf(c->name, sizeof c->name, "%s", jstr(jget(o, "name"), ""));
            c->sink = (int)jnum(jget(o, "sink"), JM_SINK_FRAME);
            c->slot = (int)jnum(jget(o, "slot"), i);
            const jv *l = jget(o, "limits");
            c->lmin = jnum(jget(l, "min"), 0);
            c->lmax = jnum(jget(l, "max"), 0);
            c->lactive = jbool(jget(l, "active"), 0);
            c->active = jbool(jget(o, "active"), 1);
            if (c->lactive && c->lmin > c->lmax) {
                snprintf(path, sizeof path, "outputChannels[%d].limits", i);
                issue(&warns, &is.nwarn, path, "min is above max, limit ignored");
                c->lactive = 0;
            }
            snprintf(path, sizeof path, "outputChannels[%d].outputFilter", i);
            check_filter(&is, jget(o, "outputFilter"), path);
        }
        a = jget(root, "outputs");
        for (int i = 0; i < jlen(a) && cfg->nout < JM_MAXOUT; i++) {
            const jv *o = jat(a, i);
            jm_route_t *r = &cfg->out[cfg->nout++];
            r->axis = (int)jnum(jget(o, "axis"), -1);
            r->channel = (int)jnum(jget(o, "channel"), -1);
        }
        const jv *tr = jget(root, "transition");
        cfg->air_ground_s = jnum(jget(tr, "airGroundSeconds"), 2);
        cfg->guard_s = jnum(jget(tr, "guardSeconds"), 1);
        cfg->lost_recenter_s = jnum(jget(tr, "lostRecenterSeconds"), 4);
        check_filter(&is, jget(jget(root, "manual"), "directFilter"), "manual.directFilter");

        /* resolve ids to indexes once, so the 500 Hz pipeline only indexes arrays */
        for (int i = 0; i < cfg->nax; i++)
            for (int k = 0; k < cfg->ax[i].nmap; k++) {
                cfg->map_ix[i][k] = -1;
                for (int c = 0; c < cfg->ncf; c++)
                    if (cfg->cf[c].id == cfg->ax[i].map[k]) { cfg->map_ix[i][k] = c; break; }
                if (cfg->map_ix[i][k] < 0) {
                    snprintf(path, sizeof path, "axes[%d].mapping[%d]", i, k);
                    snprintf(msg, sizeof msg, "no combined force with id %d", cfg->ax[i].map[k]);
                    issue(&warns, &is.nwarn, path, msg);
                }
            }
        for (int i = 0; i < cfg->nout; i++) {
            cfg->ax_ix[i] = cfg->ch_ix[i] = -1;
            for (int k = 0; k < cfg->nax; k++) if (cfg->ax[k].id == cfg->out[i].axis) { cfg->ax_ix[i] = k; break; }
            for (int k = 0; k < cfg->nch; k++) if (cfg->ch[k].id == cfg->out[i].channel) { cfg->ch_ix[i] = k; break; }
            if (cfg->ax_ix[i] < 0 || cfg->ch_ix[i] < 0) {
                snprintf(path, sizeof path, "outputs[%d]", i);
                snprintf(msg, sizeof msg, "route axis %d -> channel %d names an unknown %s", cfg->out[i].axis,
                         cfg->out[i].channel, cfg->ax_ix[i] < 0 ? "axis" : "channel");
                issue(&warns, &is.nwarn, path, msg);
            }
        }
    }
    json_free(root);
    int ok = is.nerr == 0;
    sb_fmt(res, "{\"ok\":%s,\"errors\":[%s],\"warnings\":[%s]}", ok ? "true" : "false",
           errs.p ? errs.p : "", warns.p ? warns.p : "");
    sb_free(&errs);
    sb_free(&warns);
    return ok;
}
