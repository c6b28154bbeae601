/* Stand-in for the native motion core "jalnera_motion" (see core.c): a small JSON reader and
 * writer, so the stand-in needs no extra package. Numbers are read and written without the C
 * locale, since the host process may set one with a decimal comma. */
#include "jm.h"
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>

typedef struct { const char *p; char *err; size_t errlen; int depth; } jp_t;

static void jp_fail(jp_t *j, const char *msg)
{
    if (j->err && j->errlen && !j->err[0]) snprintf(j->err, j->errlen, "%s", msg);
}

static void skip_ws(jp_t *j)
{
    while (*j->p == ' ' || *j->p == '\t' || *j->p == '\n' || *j->p == '\r') j->p++;
}

int scan_number(const char *s, double *out)
{
    const char *p = s;
    int neg = 0, digits = 0, exp = 0;
    double m = 0;
    if (*p == '-' || *p == '+') { neg = *p == '-'; p++; }
    while (*p >= '0' && *p <= '9') { m = m * 10 + (*p - '0'); p++; digits++; }
    if (*p == '.') {
        p++;
        while (*p >= '0' && *p <= '9') { m = m * 10 + (*p - '0'); exp--; p++; digits++; }
    }
    if (!digits) return 0;
    if (*p == 'e' || *p == 'E') {
        const char *q = p + 1;
        int eneg = 0, e = 0, ed = 0;
        if (*q == '-' || *q == '+') { eneg = *q == '-'; q++; }
        while (*q >= '0' && *q <= '9') { if (e < 10000) e = e * 10 + (*q - '0'); q++; ed++; }
        if (ed) { exp += eneg ? -e : e; p = q; }
    }
    *out = (neg ? -m : m) * pow(10.0, exp);
    return (int)(p - s);
}

static jv *jnew(jtype t)
{
    jv *v = calloc(1, sizeof *v);
    if (v) v->t = t;
    return v;
}

static char *parse_str(jp_t *j)
{
    /* j->p is at the opening quote */
    sb_t b;
    sb_init(&b);
    j->p++;
    while (*j->p && *j->p != '"') {
        char c = *j->p++;
        if ((unsigned char)c < 0x20) { jp_fail(j, "control character in string"); sb_free(&b); return NULL; }
        if (c != '\\') { char t[2] = { c, 0 }; sb_add(&b, t); continue; }
        c = *j->p++;
        switch (c) {
        case '"': sb_add(&b, "\""); break;
        case '\\': sb_add(&b, "\\"); break;
        case '/': sb_add(&b, "/"); break;
        case 'b': sb_add(&b, "\b"); break;
        case 'f': sb_add(&b, "\f"); break;
        case 'n': sb_add(&b, "\n"); break;
        case 'r': sb_add(&b, "\r"); break;
        case 't': sb_add(&b, "\t"); break;
        case 'u': {
            unsigned cp = 0;
            for (int i = 0; i < 4; i++) {
                char h = *j->p++;
                cp <<= 4;
                if (h >= '0' && h <= '9') cp |= (unsigned)(h - '0');
                else if (h >= 'a' && h <= 'f') cp |= (unsigned)(h - 'a' + 10);
                else if (h >= 'A' && h <= 'F') cp |= (unsigned)(h - 'A' + 10);
                else { jp_fail(j, "bad \\u escape"); sb_free(&b); return NULL; }
            }
            if (cp >= 0xD800 && cp <= 0xDBFF && j->p[0] == '\\' && j->p[1] == 'u') {
                char hex[5] = { j->p[2], j->p[3], j->p[4], j->p[5], 0 };
                unsigned lo = (unsigned)strtoul(hex, NULL, 16);
                if (lo >= 0xDC00 && lo <= 0xDFFF) { cp = 0x10000 + ((cp - 0xD800) << 10) + (lo - 0xDC00); j->p += 6; }
            }
            char u[5] = { 0 };
            if (cp < 0x80) u[0] = (char)cp;
            else if (cp < 0x800) { u[0] = (char)(0xC0 | (cp >> 6)); u[1] = (char)(0x80 | (cp & 0x3F)); }
            else if (cp < 0x10000) { u[0] = (char)(0xE0 | (cp >> 12)); u[1] = (char)(0x80 | ((cp >> 6) & 0x3F)); u[2] = (char)(0x80 | (cp & 0x3F)); }
            else { u[0] = (char)(0xF0 | (cp >> 18)); u[1] = (char)(0x80 | ((cp >> 12) & 0x3F)); u[2] = (char)(0x80 | ((cp >> 6) & 0x3F)); u[3] = (char)(0x80 | (cp & 0x3F)); }
            sb_add(&b, u);
            break;
        }
        default: jp_fail(j, "bad escape"); sb_free(&b); return NULL;
        }
    }
    if (*j->p != '"') { jp_fail(j, "unterminated string"); sb_free(&b); return NULL; }
    j->p++;
    return sb_take(&b);
}

static jv *parse_val(jp_t *j);

static int push(jv *c, jv *item, char *key)
{
    jv **ni = realloc(c->items, sizeof(jv *) * (size_t)(c->len + 1));
    if (!ni) return 0;
    c->items = ni;
    if (c->t == JN_OBJ) {
        char **nk = realloc(c->keys, sizeof(char *) * (size_t)(c->len + 1));
        if (!nk) return 0;
        c->keys = nk;
        c->keys[c->len] = key;
    }
    c->items[c->len++] = item;
    return 1;
}

static jv *parse_container(jp_t *j, int obj)
{
    jv *c = jnew(obj ? JN_OBJ : JN_ARR);
    if (!c) return NULL;
    if (++j->depth > 64) { jp_fail(j, "nesting too deep"); json_free(c); return NULL; }
    j->p++;
    skip_ws(j);
    if (*j->p == (obj ? '}' : ']')) { j->p++; j->depth--; return c; }
    for (;;) {
        char *key = NULL;
        skip_ws(j);
        if (obj) {
            if (*j->p != '"') { jp_fail(j, "expected key"); json_free(c); return NULL; }
            key = parse_str(j);
            if (!key) { json_free(c); return NULL; }
            skip_ws(j);
            if (*j->p != ':') { jp_fail(j, "expected ':'"); free(key); json_free(c); return NULL; }
            j->p++;
        }
        jv *item = parse_val(j);
        if (!item || !push(c, item, key)) { free(key); json_free(item); json_free(c); return NULL; }
        skip_ws(j);
        if (*j->p == ',') { j->p++; continue; }
        if (*j->p == (obj ? '}' : ']')) { j->p++; break; }
        jp_fail(j, obj ? "expected ',' or '}'" : "expected ',' or ']'");
        json_free(c);
        return NULL;
    }
    j->depth--;
    return c;
}

static jv *parse_val(jp_t *j)
{
    skip_ws(j);
    char c = *j->p;
    if (c == '{' || c == '[') return parse_container(j, c == '{');
    if (c == '"') {
        char *s = parse_str(j);
        if (!s) return NULL;
        jv *v = jnew(JN_STR);
        if (!v) { free(s); return NULL; }
        v->s = s;
        return v;
    }
    if (!strncmp(j->p, "true", 4)) { j->p += 4; jv *v = jnew(JN_BOOL); if (v) v->n = 1; return v; }
    if (!strncmp(j->p, "false", 5)) { j->p += 5; return jnew(JN_BOOL); }
    if (!strncmp(j->p, "null", 4)) { j->p += 4; return jnew(JN_NULL); }
    if (c == '-' || (c >= '0' && c <= '9')) {
        double d;
        int used = scan_number(j->p, &d);
        if (!used) { jp_fail(j, "bad number"); return NULL; }
        j->p += used;
        jv *v = jnew(JN_NUM);
        if (v) v->n = d;
        return v;
    }
    jp_fail(j, "unexpected character");
    return NULL;
}

jv *json_parse(const char *text, char *err, size_t errlen)
{
    jp_t j = { text ? text : "", err, errlen, 0 };
    if (err && errlen) err[0] = 0;
    jv *v = parse_val(&j);
    if (!v) { jp_fail(&j, "invalid JSON"); return NULL; }
    skip_ws(&j);
    if (*j.p) { jp_fail(&j, "trailing characters"); json_free(v); return NULL; }
    return v;
}

void json_free(jv *v)
{
    if (!v) return;
    for (int i = 0; i < v->len; i++) {
        json_free(v->items[i]);
        if (v->keys) free(v->keys[i]);
    }
    free(v->items);
    free(v->keys);
    free(v->s);
    free(v);
}

jv *jget(const jv *o, const char *key)
{
    if (!o || o->t != JN_OBJ) return NULL;
    for (int i = 0; i < o->len; i++)
        if (!strcmp(o->keys[i], key)) return o->items[i];
    return NULL;
}

jv *jat(const jv *a, int i) { return a && a->t == JN_ARR && i >= 0 && i < a->len ? a->items[i] : NULL; }
int jlen(const jv *a) { return a && a->t == JN_ARR ? a->len : 0; }
double jnum(const jv *v, double def) { return v && (v->t == JN_NUM || v->t == JN_BOOL) ? v->n : def; }
int jbool(const jv *v, int def) { return v && (v->t == JN_NUM || v->t == JN_BOOL) ? v->n != 0 : def; }
const char *jstr(const jv *v, const char *def) { return v && v->t == JN_STR ? v->s : def; }

/* ---- writer ---- */

void sb_init(sb_t *b) { b->p = NULL; b->len = b->cap = 0; }
void sb_free(sb_t *b) { free(b->p); sb_init(b); }

static int sb_grow(sb_t *b, size_t extra)
{
    if (b->len + extra + 1 <= b->cap) return 1;
    size_t cap = b->cap ? b->cap : 256;
    while (cap < b->len + extra + 1) cap *= 2;
    char *np = realloc(b->p, cap);
    if (!np) return 0;
    b->p = np;
    b->cap = cap;
    return 1;
}

void sb_add(sb_t *b, const char *s)
{
    size_t n = strlen(s);
    if (!sb_grow(b, n)) return;
    memcpy(b->p + b->len, s, n + 1);
    b->len += n;
}

void sb_fmt(sb_t *b, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (n < 0 || !sb_grow(b, (size_t)n)) return;
    va_start(ap, fmt);
    vsnprintf(b->p + b->len, (size_t)n + 1, fmt, ap);
    va_end(ap);
    b->len += (size_t)n;
}

void sb_num(sb_t *b, double v)
{
    char t[40];
    if (!isfinite(v)) v = 0;
    if (v == floor(v) && fabs(v) < 1e15) snprintf(t, sizeof t, "%.0f", v);
    else snprintf(t, sizeof t, "%.9g", v);
    for (char *q = t; *q; q++) if (*q == ',') *q = '.';
    sb_add(b, t);
}

void sb_qstr(sb_t *b, const char *s)
{
    sb_add(b, "\"");
    for (const unsigned char *q = (const unsigned char *)(s ? s : ""); *q; q++) {
        if (*q == '"') sb_add(b, "\\\"");
        else if (*q == '\\') sb_add(b, "\\\\");
        else if (*q < 0x20) sb_fmt(b, "\\u%04x", *q);
        else { char t[2] = { (char)*q, 0 }; sb_add(b, t); }
    }
    sb_add(b, "\"");
}

char *sb_take(sb_t *b)
{
    char *p = b->p ? b->p : strdup("");
    sb_init(b);
    return p;
}
