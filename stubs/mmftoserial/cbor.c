/* Stand-in part of stubs/mmftoserial (see mmftoserial.h): the small CBOR writer and reader behind the
 * simulated controller's configuration frame (id 250, one map with integer keys, as the Dashboard's
 * ConfigCbor and 004's RigGeometryCbor read it). Writes integers, doubles and byte strings; reads any
 * well-formed item and looks up integer or float values by integer key. */
#include <string.h>
#include "mmftoserial.h"

static void put(cbuf *b, uint8_t v)
{
    // Counting on past cap lets the caller see an overflow in b->n.
    if (b->n < b->cap) b->p[b->n] = v;
    b->n++;
}

static void put_raw(cbuf *b, const uint8_t *data, int len)
{
    for (int i = 0; i < len; i++) put(b, data[i]);
}

void cb_head(cbuf *b, int major, uint64_t arg)
{
    int m = major << 5, k;
    if (arg < 24) { put(b, (uint8_t)(m | arg)); return; }
    if (arg <= 0xFF) { put(b, m | 24); k = 1; }
    else if (arg <= 0xFFFF) { put(b, m | 25); k = 2; }
    else if (arg <= 0xFFFFFFFFu) { put(b, m | 26); k = 4; }
    else { put(b, m | 27); k = 8; }
    for (int i = k - 1; i >= 0; i--) put(b, (uint8_t)(arg >> (8 * i)));
}

void cb_int(cbuf *b, int64_t v)
{
    if (v >= 0) cb_head(b, 0, (uint64_t)v);
    else cb_head(b, 1, (uint64_t)(-(v + 1)));
}

void cb_double(cbuf *b, double v)
{
    uint64_t bits;
    memcpy(&bits, &v, 8);
    put(b, 0xFB);
    for (int i = 7; i >= 0; i--) put(b, (uint8_t)(bits >> (8 * i)));
}

void cb_bytes(cbuf *b, const void *data, int len)
{
    cb_head(b, 2, (uint64_t)len);
    put_raw(b, data, len);
}

/* Header length and argument of the item at p; 0 for an indefinite length, -1 if malformed. */
static int head_of(const uint8_t *p, int n, uint64_t *arg)
{
    if (n < 1) return -1;
    int ai = p[0] & 31;
    if (ai < 24) { *arg = (uint64_t)ai; return 1; }
    if (ai == 31) return 0;
    if (ai > 27) return -1;
    int k = 1 << (ai - 24);
    if (n < 1 + k) return -1;
    uint64_t v = 0;
    for (int i = 0; i < k; i++) v = (v << 8) | p[1 + i];
    *arg = v;
    return 1 + k;
}

static int item_len(const uint8_t *p, int n, int depth)
{
    uint64_t a = 0;
    int h = head_of(p, n, &a), mt;
    if (h < 0 || depth > 32) return -1;
    mt = p[0] >> 5;
    if (h == 0)
    {
        // Indefinite strings, arrays and maps run to the break byte 0xFF.
        if (mt < 2 || mt > 5) return -1;
        int off = 1;
        for (;;)
        {
            if (off >= n) return -1;
            if (p[off] == 0xFF) return off + 1;
            if (mt <= 3 && (p[off] >> 5) != mt) return -1;
            int l = item_len(p + off, n - off, depth + 1);
            if (l < 0) return -1;
            off += l;
            if (mt == 5)
            {
                if (off >= n || p[off] == 0xFF) return -1;
                if ((l = item_len(p + off, n - off, depth + 1)) < 0) return -1;
                off += l;
            }
        }
    }
    switch (mt)
    {
    case 0: case 1: return h;
    case 2: case 3: return a <= (uint64_t)(n - h) ? h + (int)a : -1;
    case 4: case 5:
    {
        uint64_t count = mt == 5 ? a * 2 : a;
        if (count > (uint64_t)n) return -1;
        int off = h;
        for (uint64_t i = 0; i < count; i++)
        {
            int l = item_len(p + off, n - off, depth + 1);
            if (l < 0) return -1;
            off += l;
        }
        return off;
    }
    case 6:
    {
        int l = item_len(p + h, n - h, depth + 1);
        return l < 0 ? -1 : h + l;
    }
    default: return h;   // simple values and floats: the argument bytes are the value
    }
}

int cbor_item_len(const uint8_t *p, int n) { return item_len(p, n, 0); }

int cbor_map_count(const uint8_t *p, int n, int *hdr)
{
    uint64_t a;
    if (n < 1 || (p[0] >> 5) != 5) return -1;
    int h = head_of(p, n, &a);
    // Only a definite map that is exactly the whole buffer counts as a configuration.
    if (h <= 0 || a > (uint64_t)n || cbor_item_len(p, n) != n) return -1;
    *hdr = h;
    return (int)a;
}

int cbor_map_find(const uint8_t *p, int n, int64_t key, int *voff, int *vlen)
{
    int hdr, count = cbor_map_count(p, n, &hdr), off;
    if (count < 0) return 0;
    off = hdr;
    for (int i = 0; i < count; i++)
    {
        uint64_t a = 0;
        int kl = cbor_item_len(p + off, n - off), mt = p[off] >> 5;
        int h = head_of(p + off, n - off, &a);
        int vl = cbor_item_len(p + off + kl, n - off - kl);
        int64_t k = mt == 0 ? (int64_t)a : -1 - (int64_t)a;
        if ((mt == 0 || mt == 1) && h == kl && k == key)
        {
            *voff = off + kl;
            *vlen = vl;
            return 1;
        }
        off += kl + vl;
    }
    return 0;
}

int cbor_map_get_int(const uint8_t *p, int n, int64_t key, int64_t *out)
{
    int off, len;
    uint64_t a = 0;
    if (!cbor_map_find(p, n, key, &off, &len) || head_of(p + off, len, &a) <= 0) return 0;
    switch (p[off])
    {
    case 0xFA: { uint32_t bits = (uint32_t)a; float f; memcpy(&f, &bits, 4); *out = (int64_t)f; return 1; }
    case 0xFB: { double d; memcpy(&d, &a, 8); *out = (int64_t)d; return 1; }
    }
    if ((p[off] >> 5) == 0) { *out = (int64_t)a; return 1; }
    if ((p[off] >> 5) == 1) { *out = -1 - (int64_t)a; return 1; }
    return 0;
}

int cbor_map_set_int(uint8_t *p, int *n, int cap, int64_t key, int64_t v)
{
    static uint8_t tmp[MAX_FRAME];
    cbuf b = { tmp, 0, sizeof tmp };
    int hdr, off, len, count = cbor_map_count(p, *n, &hdr);
    if (count < 0) return 0;
    int found = cbor_map_find(p, *n, key, &off, &len);
    cb_head(&b, 5, (uint64_t)(count + !found));
    if (found)
    {
        put_raw(&b, p + hdr, off - hdr);
        cb_int(&b, v);
        put_raw(&b, p + off + len, *n - off - len);
    }
    else
    {
        put_raw(&b, p + hdr, *n - hdr);
        cb_int(&b, key);
        cb_int(&b, v);
    }
    if (b.n > cap || b.n > (int)sizeof tmp) return 0;
    memcpy(p, tmp, (size_t)b.n);
    *n = b.n;
    return 1;
}
