/* Stand-in for the native motion core "jalnera_motion" that Galtevex drives through
 * Galtevex/src/Interop/JALNERANative.cs. Shared declarations of the stand-in's files.
 * The real engine is not part of this code; this plain replacement computes everything from
 * what its callers hand it (see the comment at the top of core.c). */
#ifndef JM_H
#define JM_H

#include <stddef.h>
#include <stdint.h>
#include <pthread.h>

#define JM_EXPORT __attribute__((visibility("default")))

/* ---- json.c: small JSON reader and writer ---- */
typedef enum { JN_NULL, JN_BOOL, JN_NUM, JN_STR, JN_ARR, JN_OBJ } jtype;
typedef struct jv {
    jtype t;
    double n;           /* JN_NUM, JN_BOOL (0/1) */
    char *s;            /* JN_STR */
    struct jv **items;  /* JN_ARR, JN_OBJ values */
    char **keys;        /* JN_OBJ keys */
    int len;
} jv;

jv *json_parse(const char *text, char *err, size_t errlen);
void json_free(jv *v);
jv *jget(const jv *o, const char *key);
jv *jat(const jv *a, int i);
int jlen(const jv *a);
double jnum(const jv *v, double def);   /* numbers and bools */
int jbool(const jv *v, int def);        /* bools and numbers */
const char *jstr(const jv *v, const char *def);
int scan_number(const char *s, double *out); /* locale-free; returns chars used, 0 if none */

typedef struct { char *p; size_t len, cap; } sb_t;
void sb_init(sb_t *b);
void sb_free(sb_t *b);
void sb_add(sb_t *b, const char *s);
void sb_fmt(sb_t *b, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
void sb_num(sb_t *b, double v);         /* JSON number, '.' as decimal point */
void sb_qstr(sb_t *b, const char *s);   /* quoted, escaped JSON string */
char *sb_take(sb_t *b);                 /* hands the buffer over */

/* ---- meta.c: metadata, filter DSL check, configuration ---- */
#define JM_NFORCES 42          /* raw force ids 0..41, 0 unused */
#define JM_MAXCF 256
#define JM_MAXAX 128
#define JM_MAXCH 64
#define JM_MAXOUT 512
#define JM_MAXIN 32
#define JM_MAXMAP 32
#define JM_SINK_FRAME 0        /* sink id of "JALNERAFrame" */
#define JM_SINK_OPENXR 1

typedef struct { const char *name, *label, *band, *kind; int internal; } jm_force_t;
typedef struct { int id; const char *name, *category; int untested; const int *forces; } jm_game_t;
extern const jm_force_t jm_forces[JM_NFORCES];
extern const jm_game_t jm_games[];
extern const int jm_ngames;
int jm_force_id(const char *name);
const char *jm_game_name(int id);
const int *jm_game_forces(int id);  /* 0-terminated, NULL for unknown games */

int jm_filter_valid(const char *s);

typedef struct { int id; int nin; int in[JM_MAXIN]; } jm_cf_t;
typedef struct { int id; int enabled; int nmap; int map[JM_MAXMAP]; } jm_axis_t;
typedef struct { int id; char name[64]; int sink, slot; double lmin, lmax; int lactive; int active; } jm_ch_t;
typedef struct { int axis, channel; } jm_route_t;
typedef struct {
    int ncf, nax, nch, nout;
    jm_cf_t cf[JM_MAXCF];
    jm_axis_t ax[JM_MAXAX];
    jm_ch_t ch[JM_MAXCH];
    jm_route_t out[JM_MAXOUT];
    int ch_ix[JM_MAXOUT], ax_ix[JM_MAXOUT];      /* resolved route indexes, -1 unknown */
    int map_ix[JM_MAXAX][JM_MAXMAP];             /* resolved axis mapping indexes */
    double air_ground_s, guard_s, lost_recenter_s;
} jm_config_t;

/* Parses json into cfg; writes the {ok, errors, warnings} reply into res. Returns ok. */
int jm_config_parse(const char *json, jm_config_t *cfg, sb_t *res);
char *jm_metadata_json(void);
char *jm_default_config_json(void);

/* ---- core.c: state shared by the files ---- */
typedef struct {
    double t;
    uint64_t seq;
    double raw[JM_NFORCES];
    unsigned char rawclip[JM_NFORCES];
    int nch;
    double ch[JM_MAXCH];
    unsigned char chclip[JM_MAXCH];
    int ground, paused;
} jm_frame_t;

extern pthread_mutex_t jm_lock;
extern jm_config_t jm_cfg;
void jm_log(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
double jm_now(void);
/* The plain pipeline: raw forces → combined → axes → channels (clip bit 1 = channel limit). */
void jm_pipeline(const jm_config_t *cfg, const double *raw, double *cf, double *ax,
                 double *ch, unsigned char *chclip, const int *iso, int niso);
int jm_copy_out(const char *s, char *buf, int size);  /* two-call string getter helper */
const char *jm_source_name(void);
int jm_source_game(void);
double jm_source_hz(void);

/* ---- stats.c ---- */
void jm_stats_tick(const jm_frame_t *f, double dt);
void jm_record_tick(const jm_frame_t *f);

/* ---- rig.c ---- */
void jm_rig_tick(double now);

#endif
