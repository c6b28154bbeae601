/* Stand-in for the rig controller at the far end of mmftoserial.dll (stubs/mmftoserial, see
 * mmftoserial.h and the README). A simulated controller board that keeps its state and answers the
 * host the way TaldaLor.RigLink (RigLink, JALNERAProtocol, MessageParser, ControllerLogDecoder,
 * BoardDiscovery) and the Dashboard's config readers expect:
 *   249 status frames (id 0 rigstatus every second, the ids RigLink reads as set echoes), a 248 LCD
 *   frame, the 250 configuration (CBOR map with integer keys, replaced by a 250 frame the host
 *   writes), the 251 auth frame, 254 debug-log frames (CRC16/ARC) and the LAN discovery reply.
 * Every frame is built from the state below and the request; nothing is canned. */
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include "mmftoserial.h"

/* The firmware this board runs: major 5 (the STM generation: build and branding ids). */
enum { FW_MAJOR = 5, FW_MINOR = 20, FW_BUILD = 70211, FW_BRANDING = 0 };

/* Phases in the current wire vocabulary (RigPhaseMap). */
enum
{
    PH_RESTARTING = 0, PH_STARTING = 1, PH_MOVE_TO_PARK = 3, PH_AT_PARK = 7, PH_STANDBY = 14,
    PH_DATA_OUTPUT = 15, PH_TO_PARK = 21, PH_FORCE_OFFLINE = 27, PH_KILLSWITCH = 31, PH_PRESTART = 255
};

/* Configuration keys (the Dashboard's Config readers, 004 RigGeometryCbor). Per actuator: key + i. */
enum
{
    K_SCHEMA = 8, K_RIGTYPE = 0x10, K_ACTNUMBER = 0x20, K_CAL = 0xB0, K_LOW = 0xC0, K_HIGH = 0xD0,
    K_ROTATION = 0x1000, K_PPR = 0x10A0, K_ISKIN = 0x1CC0, K_CRANK = 0x1CE0, K_ROD = 0x1D00,
    K_MIDDLE = 0x1D20, K_HALF = 0x1D40, K_MOUNT = 0x1D60, K_REV = 0x1D80, K_STANDBY = 0x1DA0,
    K_BASEX = 0x1DC0, K_BASEY = 0x1DE0, K_BASEZ = 0x1E00, K_TOPX = 0x1E20, K_TOPY = 0x1E40,
    K_TOPZ = 0x1E60, K_TYPE = 0x1EA0, K_TILT = 0x1F40,
    K_L3 = 0x3010, K_L4 = 0x3020, K_L1 = 0x3030, K_L2 = 0x3040, K_XY = 0x3170, K_COR = 0x31D0,
    K_FTYPE = 0x6020, K_FSIZE = 0x6030, K_SPIKEWIN = 0x6040, K_SPIKESIZE = 0x6050, K_SPIKESMOOTH = 0x6060,
    K_MGMAX = 0x7090, K_HOURS = 0x7120,
    K_DHCP = 0x9010, K_IP = 0x9020, K_MASK = 0x9040, K_MCIP = 0x9060, K_MCPORT = 0x9070, K_UDP = 0x9080,
    K_SERIAL = 0xA010, K_AUTHLEVEL = 0xA020, K_COLL = 0xB000, K_COLLRADIUS = 0xB020, K_LED = 0xC000
};

enum { SERIAL_LEN = 9, PAGES = 5, LOG_CHUNK = 256, SINK_DASHBOARD = 0x0002 };

/* This board's serial; the device id is its Base64 text. */
static const uint8_t board_serial[SERIAL_LEN] = { 'S', 'I', 'M', 'R', 'I', 'G', '-', '0', '1' };

static struct
{
    int phase, resume;          /* resume: the start sequence goes on from park to standby */
    int gain, filter, filter_on, spike_on, spike_level, spike_window, spike_smooth, belt_retreat;
    int cor[6];
    int sinks, menu;
    uint64_t boot;
    uint8_t cfg[MAX_FRAME - 6];
    int cfg_len;
    char log[4096];
    int log_len;
    int test_frames, test_len;  /* F7 F7 test frames (the Dashboard's Test tab) since the last tick */
    uint8_t test_last[16];
} c;

static int clampi(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

static int64_t cfg_int(int key, int64_t fallback)
{
    int64_t v;
    return cbor_map_get_int(c.cfg, c.cfg_len, key, &v) ? v : fallback;
}

/* The serial (0xA010, a byte string) as it stands in the configuration. */
static int cfg_serial(uint8_t out[SERIAL_LEN])
{
    int off, len;
    memset(out, 0, SERIAL_LEN);
    if (!cbor_map_find(c.cfg, c.cfg_len, K_SERIAL, &off, &len) || (c.cfg[off] >> 5) != 2 || (c.cfg[off] & 31) >= 24)
        return 0;
    int n = c.cfg[off] & 31;
    memcpy(out, c.cfg + off + 1, (size_t)(n < SERIAL_LEN ? n : SERIAL_LEN));
    return n;
}

static int gain_max(void)
{
    int m = (int)cfg_int(K_MGMAX, 40);
    return m > 1 ? clampi(m, 1, 40) : 40;
}

static int is_online(void) { return c.phase >= 15 && c.phase <= 20; }

static const char *phase_text(int p)
{
    if (p == PH_PRESTART) return "Press for start";
    if (p == PH_RESTARTING) return "Restarting";
    if (p <= 2) return "Starting";
    if (p <= 6 || (p >= 21 && p <= 24)) return "Moving to park";
    if (p <= 10) return "At park";
    if (p <= 14 || p == 25 || p == 26) return "Standby";
    if (p <= 20) return "Online";
    if (p == 31 || p == 32) return "EMERGENCY STOP";
    return "Force offline";
}

/* ---------- debug log (254) ---------- */

static uint16_t crc16_arc(const uint8_t *p, int n)
{
    uint16_t crc = 0;
    for (int i = 0; i < n; i++)
    {
        crc ^= p[i];
        for (int b = 0; b < 8; b++) crc = (crc & 1) ? (uint16_t)((crc >> 1) ^ 0xA001) : (uint16_t)(crc >> 1);
    }
    return crc;
}

/* One controller log line "[tick][L][Tag] text\n"; a cut line ends in '~'. */
static void ctl_log(char level, const char *tag, const char *fmt, ...)
{
    char line[160];
    va_list ap;
    int k = snprintf(line, sizeof line, "[%llu][%c][%s] ", (unsigned long long)(now_ms() - c.boot), level, tag);
    va_start(ap, fmt);
    int t = vsnprintf(line + k, sizeof line - (size_t)k - 1, fmt, ap);
    va_end(ap);
    k = t >= (int)(sizeof line - (size_t)k - 1) ? (int)sizeof line - 2 : k + t;
    if (k == (int)sizeof line - 2) line[k++] = '~';
    line[k++] = '\n';
    if (c.log_len + k > (int)sizeof c.log)
    {
        // Unread lines are dropped oldest first when no dashboard sink takes them.
        char *nl = memchr(c.log + c.log_len / 2, '\n', (size_t)(c.log_len - c.log_len / 2));
        int drop = nl ? (int)(nl - c.log) + 1 : c.log_len;
        memmove(c.log, c.log + drop, (size_t)(c.log_len - drop));
        c.log_len -= drop;
    }
    memcpy(c.log + c.log_len, line, (size_t)k);
    c.log_len += k;
}

static void flush_log(void)
{
    if (!(c.sinks & SINK_DASHBOARD)) return;
    for (int off = 0; off < c.log_len; off += LOG_CHUNK)
    {
        uint8_t f[4 + LOG_CHUNK + 2];
        int n = c.log_len - off < LOG_CHUNK ? c.log_len - off : LOG_CHUNK;
        f[0] = f[1] = 0xFE;
        f[2] = (uint8_t)n;
        f[3] = (uint8_t)(n >> 8);
        memcpy(f + 4, c.log + off, (size_t)n);
        uint16_t crc = crc16_arc(f, 4 + n);
        f[4 + n] = (uint8_t)crc;
        f[5 + n] = (uint8_t)(crc >> 8);
        link_deliver(f, n + 6);
    }
    c.log_len = 0;
}

/* ---------- frames out ---------- */

static void status(int id, int val)
{
    uint8_t f[8] = { 0xF9, 0xF9, (uint8_t)id, (uint8_t)(id >> 8), (uint8_t)val, (uint8_t)(val >> 8), 0x0A, 0x0D };
    link_deliver(f, 8);
}

static void lcd(void)
{
    char r0[17], r1[48];
    int k;
    uint8_t f[38] = { 0xF8, 0xF8, (uint8_t)c.menu, 0 };
    snprintf(r0, sizeof r0, "%-16.16s", phase_text(c.phase));
    switch (c.menu)
    {
    case 0: k = snprintf(r1, sizeof r1, "Gain %d Filt %d", c.gain, c.filter); break;
    case 1: k = snprintf(r1, sizeof r1, "Filter %s %d", c.filter_on ? "on" : "off", c.filter); break;
    case 2: k = snprintf(r1, sizeof r1, "Spike %s %d/%d", c.spike_on ? "on" : "off", c.spike_level, c.spike_window); break;
    case 3: k = snprintf(r1, sizeof r1, "FW %d.%02d b%d", FW_MAJOR, FW_MINOR, FW_BUILD); break;
    default: k = snprintf(r1, sizeof r1, "Hours %lld", (long long)cfg_int(K_HOURS, 0)); break;
    }
    if (k < 16) memset(r1 + k, ' ', (size_t)(16 - k));
    memcpy(f + 4, r0, 16);
    memcpy(f + 20, r1, 16);
    f[36] = 0x0A;
    f[37] = 0x0D;
    link_deliver(f, 38);
}

static void rigdata(void)
{
    static uint8_t f[MAX_FRAME];
    f[0] = f[1] = 0xFA;
    f[2] = (uint8_t)c.cfg_len;
    f[3] = (uint8_t)(c.cfg_len >> 8);
    memcpy(f + 4, c.cfg, (size_t)c.cfg_len);
    f[4 + c.cfg_len] = 0x0A;
    f[5 + c.cfg_len] = 0x0D;
    link_deliver(f, c.cfg_len + 6);
}

static void base64(const uint8_t *in, int n, char *out)
{
    static const char t[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    int o = 0;
    for (int i = 0; i < n; i += 3)
    {
        uint32_t v = (uint32_t)in[i] << 16 | (i + 1 < n ? in[i + 1] << 8 : 0) | (i + 2 < n ? in[i + 2] : 0);
        out[o++] = t[v >> 18 & 63];
        out[o++] = t[v >> 12 & 63];
        out[o++] = i + 1 < n ? t[v >> 6 & 63] : '=';
        out[o++] = i + 2 < n ? t[v & 63] : '=';
    }
    out[o] = 0;
}

/* 251: FB FB len16, serial, auth level, firmware, branding, phase; the 24-char ASCII blob at
 * frame offset 52 carries the serial as text (the callers read it there); 0A 0D. */
static void auth(void)
{
    uint8_t f[78] = { 0xFB, 0xFB, 72, 0 }, serial[SERIAL_LEN];
    char blob[32];
    cfg_serial(serial);
    memcpy(f + 4, serial, SERIAL_LEN);
    f[13] = (uint8_t)cfg_int(K_AUTHLEVEL, 0);
    f[14] = FW_MAJOR;
    f[15] = FW_MINOR;
    f[16] = FW_BRANDING;
    f[17] = (uint8_t)c.phase;
    base64(serial, SERIAL_LEN, blob);
    memset(f + 52, ' ', 24);
    memcpy(f + 52, blob, strlen(blob));
    f[76] = 0x0A;
    f[77] = 0x0D;
    link_deliver(f, 78);
}

int ctl_udp_port(void) { return (int)cfg_int(K_UDP, 53241); }

int ctl_discovery_reply(uint8_t *r, uint32_t dash_ip)
{
    uint8_t serial[SERIAL_LEN];
    uint32_t ip = (uint32_t)cfg_int(K_IP, 0x0100007F);   /* octet 0 in the LSB */
    int port = ctl_udp_port(), type = (int)cfg_int(K_RIGTYPE, 0);
    memset(r, 0, 48);
    memcpy(r, "M4S!", 4);
    r[4] = 1;
    r[5] = 48;
    cfg_serial(serial);
    memcpy(r + 8, serial, SERIAL_LEN);
    r[17] = FW_MAJOR;
    r[18] = FW_MINOR;
    r[19] = FW_BRANDING;
    for (int i = 0; i < 4; i++) r[20 + i] = (uint8_t)(FW_BUILD >> (8 * i));
    r[24] = 1;                                  /* network path: Lwip ("LAN") */
    r[25] = 0x01 | (is_online() ? 0x04 : 0);    /* unicast ok; this board holds no LAN licence */
    r[26] = (uint8_t)port;
    r[27] = (uint8_t)(port >> 8);
    for (int i = 0; i < 4; i++) r[28 + i] = (uint8_t)(ip >> (8 * i));
    r[32] = 0x02;                               /* locally administered MAC from the serial */
    memcpy(r + 33, serial + SERIAL_LEN - 5, 5);
    for (int i = 0; i < 4; i++) r[38 + i] = (uint8_t)(dash_ip >> (24 - 8 * i));
    r[42] = (uint8_t)type;
    r[43] = (uint8_t)(type >> 8);
    r[44] = (uint8_t)c.phase;
    return 48;
}

/* ---------- state ---------- */

static void set_phase(int p)
{
    if (c.phase == p) return;
    c.phase = p;
    ctl_log('I', "State", "state %d (%s)", p, phase_text(p));
    status(0, p);
    lcd();
}

/* Factory configuration for a rig type (0 = 6dof rotating, 1 = 6dof linear, EnumConverter.RigType):
 * actuator joints on the Stewart circles from L1..L4, as the Dashboard's LegacyRigKinematics does. */
static void make_config(int rig_type)
{
    static uint8_t body[MAX_FRAME];
    cbuf b = { body, 0, sizeof body }, m = { c.cfg, 0, sizeof c.cfg };
    int pairs = 0, n = rig_type <= 1 || rig_type == 99 ? 6 : rig_type >= 12 && rig_type <= 13 ? 3 : 4;
    int rotating = rig_type == 0;
    double l1 = 140, l2 = 420, l3 = 160, l4 = 560, xy = 0;
    static const double cor[6] = { 0, 150, 0, 150, 0, 0 };
#define KV(k, v) (cb_int(&b, (k)), cb_int(&b, (v)), pairs++)
    KV(K_SCHEMA, 8); KV(K_RIGTYPE, rig_type); KV(K_ACTNUMBER, n);
    KV(K_CAL, 20); KV(K_LOW, 50); KV(K_HIGH, 100);
    KV(K_L1, (int)l1); KV(K_L2, (int)l2); KV(K_L3, (int)l3); KV(K_L4, (int)l4); KV(K_XY, (int)xy);
    for (int i = 0; i < 6; i++) { cb_int(&b, K_COR + 0x10 * i); cb_double(&b, cor[i]); pairs++; }
    double rb = sqrt(l3 * l3 + l4 * l4 + l3 * l4) / sqrt(3.0), rp = sqrt(l1 * l1 + l2 * l2 + l1 * l2) / sqrt(3.0);
    double b3 = 2 * asin(l3 / (2 * rb)), b4 = 2 * asin(l4 / (2 * rb)), p1 = 2 * asin(l1 / (2 * rp)), p2 = 2 * asin(l2 / (2 * rp));
    double ab = xy * M_PI / 180 + b3 / 2, ap = xy * M_PI / 180 + p1 / 2;
    for (int i = 0; i < n; i++)
    {
        if (n != 6) ab = ap = 2 * M_PI * (i + 0.5) / n;
        KV(K_TYPE + i, rotating); KV(K_ISKIN + i, 1); KV(K_ROTATION + i, 1); KV(K_PPR + i, 10000);
        if (rotating) { KV(K_CRANK + i, 120); KV(K_ROD + i, 450); }
        else { KV(K_MIDDLE + i, 550); KV(K_HALF + i, 75); }
        KV(K_MOUNT + i, (int)lround(ab * 180 / M_PI) % 360); KV(K_REV + i, i & 1); KV(K_STANDBY + i, 0);
        KV(K_BASEX + i, (int)lround(sin(ab) * rb)); KV(K_BASEY + i, (int)lround(cos(ab) * rb)); KV(K_BASEZ + i, 0);
        KV(K_TOPX + i, (int)lround(sin(ap) * rp)); KV(K_TOPY + i, (int)lround(cos(ap) * rp)); KV(K_TOPZ + i, 0);
        KV(K_TILT + i, 0); KV(K_COLLRADIUS + i, 30);
        ab += i % 2 == 0 ? b4 : b3;
        ap += i % 2 == 0 ? p2 : p1;
    }
    KV(K_FTYPE, 0); KV(K_FSIZE, 75); KV(K_SPIKEWIN, 24); KV(K_SPIKESIZE, 24); KV(K_SPIKESMOOTH, 0);
    KV(K_MGMAX, 40); KV(K_HOURS, 0);
    KV(K_DHCP, 0); KV(K_IP, 0x0100007F); KV(K_MASK, 0x000000FF);
    KV(K_MCIP, 14u << 24 | 12 << 16 | 11 << 8 | 232); KV(K_MCPORT, 51324); KV(K_UDP, 53241);
    cb_int(&b, K_SERIAL); cb_bytes(&b, board_serial, SERIAL_LEN); pairs++;
    KV(K_AUTHLEVEL, 0); KV(K_COLL, 0); KV(K_LED, 0);
#undef KV
    cb_head(&m, 5, (uint64_t)pairs);
    memcpy(c.cfg + m.n, body, (size_t)b.n);
    c.cfg_len = m.n + b.n;
}

static void boot(void)
{
    c.boot = now_ms();
    c.resume = 0;
    c.menu = 0;
    ctl_log('I', "Sys", "boot: firmware %d.%02d build %d", FW_MAJOR, FW_MINOR, FW_BUILD);
    set_phase(PH_RESTARTING);
}

void ctl_init(void)
{
    memset(&c, 0, sizeof c);
    c.gain = 12;
    c.filter = 80;
    c.filter_on = 1;
    c.spike_level = 20;
    c.spike_window = 30;
    c.phase = -1;
    make_config(0);
    boot();
}

static void config_write(const uint8_t *f, int len)
{
    int n = f[2] | f[3] << 8, hdr, count;
    if (4 + n > len || n > (int)sizeof c.cfg || (count = cbor_map_count(f + 4, n, &hdr)) < 0)
    {
        ctl_log('E', "Config", "rejected: no CBOR map (%d bytes)", n);
        return;
    }
    // Accepted only from the Pre-Start menu or parked (ConfigWindow's rule).
    if (c.phase != PH_PRESTART && (c.phase < 7 || c.phase > 10))
    {
        ctl_log('W', "Config", "rejected in state %d: only from Pre-Start or parked", c.phase);
        return;
    }
    int64_t type = cfg_int(K_RIGTYPE, 0), acts = cfg_int(K_ACTNUMBER, 0);
    memcpy(c.cfg, f + 4, (size_t)n);
    c.cfg_len = n;
    c.gain = clampi(c.gain, 1, gain_max());
    ctl_log('I', "Config", "stored %d bytes, %d keys", n, count);
    // A new rig type or actuator count takes a restart to apply.
    if (type != cfg_int(K_RIGTYPE, 0) || acts != cfg_int(K_ACTNUMBER, 0)) boot();
}

static int switch3(int cur, int val) { return val == 0xFF ? !cur : (val == 0 || val == 1) ? val : cur; }

void ctl_handle(const uint8_t *f, int len)
{
    if (len >= 6 && f[0] == 0xFA && f[1] == 0xFA) { config_write(f, len); flush_log(); return; }
    if (len >= 6 && f[0] == 0xF7 && f[1] == 0xF7)
    {
        c.test_frames++;
        c.test_len = len;
        memcpy(c.test_last, f, (size_t)(len < 16 ? len : 16));
        return;
    }
    if (len < 6 || f[0] != 0xF9 || f[1] != 0xF9)
    {
        ctl_log('W', "Link", "unknown frame %02X %02X (%d bytes)", len > 0 ? f[0] : 0, len > 1 ? f[1] : 0, len);
        flush_log();
        return;
    }
    int cmd = f[2] | f[3] << 8, val = f[4] | f[5] << 8, on;
    switch (cmd)
    {
    case 0x00: status(0, c.phase); status(67, c.spike_level); status(68, c.spike_window); break;
    case 0x01: status(1, 1); break;                       /* port id: the USB serial link */
    case 0x02: status(2, FW_MAJOR << 8 | FW_MINOR); break;
    case 0x04: break;                                     /* soft override: the host's ping */
    case 0x05:                                            /* soft emergency 1 on, 0 off, FF switch, 2 ask */
        on = c.phase == PH_KILLSWITCH;
        if (val == 0xFF) val = !on;
        if (val == 1 && !on) { ctl_log('W', "Safety", "soft emergency on"); c.resume = 0; set_phase(PH_KILLSWITCH); }
        else if (val == 0 && on) { ctl_log('I', "Safety", "soft emergency off"); set_phase(PH_FORCE_OFFLINE); }
        status(5, c.phase == PH_KILLSWITCH);
        break;
    case 0x06:                                            /* online 0 on, 1 off, FF switch, 2 ask */
        if (val == 0xFF) val = is_online() ? 1 : 0;
        if (val == 0 && !is_online())
        {
            if (c.phase == PH_AT_PARK || c.phase == PH_STANDBY) set_phase(PH_DATA_OUTPUT);
            else ctl_log('W', "State", "online refused in state %d", c.phase);
        }
        else if (val == 1 && is_online()) set_phase(PH_TO_PARK);
        status(6, is_online() ? 0 : 1);
        break;
    case 0x07:                                            /* 0 shut down to park, 2 ask */
        if (val == 0 && c.phase != PH_KILLSWITCH && c.phase != PH_PRESTART && c.phase != PH_RESTARTING)
        {
            c.resume = 0;
            set_phase(PH_MOVE_TO_PARK);
        }
        status(7, c.phase >= 3 && c.phase <= 10);
        break;
    case 0x08:                                            /* factory reset for rig type val; 5 / 9999 work hours */
        if (val == 5 || val == 9999) { cbor_map_set_int(c.cfg, &c.cfg_len, (int)sizeof c.cfg, K_HOURS, 0); ctl_log('I', "Setup", "work hours reset"); }
        else { make_config(val); ctl_log('I', "Setup", "factory reset, rig type %d", val); }
        status(8, val);
        break;
    case 0x09: ctl_log('I', "Sys", "reset requested"); boot(); break;
    case 0x0A: status(10, FW_BUILD & 0xFFFF); status(11, FW_BUILD >> 16); break;
    case 0x0C: status(12, FW_BRANDING); break;
    case 0x30: status(48, c.gain); break;
    case 0x31:
        c.gain = clampi(val, 1, gain_max());
        ctl_log('I', "Set", "gain %d", c.gain);
        status(48, c.gain);
        status(49, c.gain);
        break;
    case 0x40:                                            /* 0 asks (sliders start at 1) */
        if (val) { c.filter = clampi(val, 1, 200); ctl_log('I', "Set", "filter %d", c.filter); }
        status(64, c.filter);
        break;
    case 0x41: c.filter_on = switch3(c.filter_on, val); status(65, c.filter_on); break;
    case 0x42: c.spike_on = switch3(c.spike_on, val); status(66, c.spike_on); break;
    case 0x43: if (val) c.spike_level = clampi(val, 1, 60); status(67, c.spike_level); break;
    case 0x44: if (val) c.spike_window = clampi(val, 1, 60); status(68, c.spike_window); break;
    case 0x45: c.spike_smooth = val; status(69, val); break;
    case 0x46: c.belt_retreat = val; status(70, val); break;
    case 0x51: case 0x52: case 0x53: case 0x54: case 0x55: case 0x56:
        c.cor[cmd - 0x51] = (int16_t)val;
        status(81 + cmd - 0x51, val);
        break;
    case 0x60: lcd(); break;
    case 0x70:                                            /* encoder button: starts from Pre-Start */
        if (c.phase == PH_PRESTART) { c.resume = 1; set_phase(PH_STARTING); }
        else { c.menu = 0; lcd(); }
        break;
    case 0x71: c.menu = (c.menu + PAGES - 1) % PAGES; lcd(); break;
    case 0x72: c.menu = (c.menu + 1) % PAGES; lcd(); break;
    case 0xF0:
        c.sinks = val;
        status(240, val);
        ctl_log('I', "Log", "debug sinks 0x%04X", val);
        break;
    case 0xFA: rigdata(); break;
    case 0xFB: auth(); break;
    default: ctl_log('W', "Link", "command 0x%02X not handled", cmd); break;
    }
    flush_log();
}

void ctl_tick(void)
{
    switch (c.phase)
    {
    case PH_RESTARTING: set_phase(PH_PRESTART); break;
    case PH_STARTING: set_phase(PH_MOVE_TO_PARK); break;
    case PH_MOVE_TO_PARK: set_phase(PH_AT_PARK); break;
    case PH_AT_PARK: if (c.resume) { c.resume = 0; set_phase(PH_STANDBY); } break;
    case PH_TO_PARK: set_phase(PH_STANDBY); break;
    case PH_FORCE_OFFLINE: set_phase(PH_MOVE_TO_PARK); break;
    }
    if (c.test_frames)
    {
        /* The test stream shows in the library log (HasLogMessage): count and the last frame's head. */
        char hex[3 * 16 + 1];
        for (int i = 0; i < 16 && i < c.test_len; i++) snprintf(hex + 3 * i, 4, " %02X", c.test_last[i]);
        link_log("test frames: %d in the last second, last %d bytes:%s", c.test_frames, c.test_len, hex);
        c.test_frames = 0;
    }
    status(0, c.phase);   /* rigstatus heartbeat */
    flush_log();
}
