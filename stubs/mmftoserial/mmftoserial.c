/* Stand-in for mmftoserial.dll, the native rig-link library behind OwnerTransport
 * (TaldaLor.RigLink/src/Interop/JALNERABridge.cs), built as libmmftoserial.dll.so for Linux.
 * It exports every JALNERA_* entry point (cdecl, ANSI strings) and links the host to the simulated
 * controller in controller.c instead of a COM port or the LAN:
 *   - StartSerialLink blocks until StopLink; it runs the controller's one-second tick, the shared
 *     bus and the discovery responder. The simulated link is serial (link type 1).
 *   - Shared bus: StartSharedLink(name) opens a Unix-domain datagram socket
 *       $TMPDIR/<name>.sock (TMPDIR unset: /tmp) with every character of name outside [A-Za-z0-9._-] replaced by '_'
 *     (the default "Local\JALNERA_Bus" gives /tmp/Local_JALNERA_Bus.sock). A client process binds
 *     its own datagram socket (a path or an abstract name) and sends one whole frame per datagram
 *     to the bus socket; an empty datagram only registers it. The controller takes those frames
 *     as it takes the host's, and every frame the controller sends (replies and status frames)
 *     goes to the host and to every client that has sent something, one frame per datagram.
 *     StopSharedLink closes and removes the socket.
 *   - LAN: the UDP exports only record their settings (nothing is sent). The discovery responder
 *     answers "M4S?" requests on 127.0.0.1, ports 51324 (BoardDiscovery) and the board's UDP port
 *     from its configuration (53241), and only to senders in 127.0.0.0/8. */
#define _GNU_SOURCE
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>
#include "mmftoserial.h"

#define EXPORT __attribute__((visibility("default")))
enum { QCAP = 512, LOGCAP = 128, MAX_CLIENTS = 8, DISCOVERY_PORT = 51324 };

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static volatile int g_running, g_stop, g_paused;
static int g_autoconnect = 1, g_timer_high;
static char g_port[16];
static char g_mc_ip[64], g_udp_ip[64];
static uint16_t g_mc_port, g_udp_port, g_udp_target_port;
static int g_udp_tx, g_udp_rx, g_udp_mode;

static struct { int len; uint8_t *data; } g_q[QCAP];
static int g_qhead, g_qcount;
static char g_log[LOGCAP][256];
static int g_loghead, g_logcount;

static int g_bus_fd = -1;
static char g_bus_path[108];
static struct sockaddr_un g_clients[MAX_CLIENTS];
static socklen_t g_client_len[MAX_CLIENTS];
static int g_nclients;
static int g_disc_fd[2] = { -1, -1 };

uint64_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u;
}

void link_log(const char *fmt, ...)
{
    va_list ap;
    if (g_logcount == LOGCAP) { g_loghead = (g_loghead + 1) % LOGCAP; g_logcount--; }
    va_start(ap, fmt);
    vsnprintf(g_log[(g_loghead + g_logcount) % LOGCAP], 256, fmt, ap);
    va_end(ap);
    g_logcount++;
}

void link_deliver(const uint8_t *frame, int len)
{
    if (len <= 0 || len > MAX_FRAME) return;
    if (g_running && !g_paused)
    {
        uint8_t *copy = malloc((size_t)len);
        if (copy)
        {
            // A host that stops reading loses the oldest frames, not the newest.
            if (g_qcount == QCAP) { free(g_q[g_qhead].data); g_qhead = (g_qhead + 1) % QCAP; g_qcount--; }
            memcpy(copy, frame, (size_t)len);
            int i = (g_qhead + g_qcount++) % QCAP;
            g_q[i].len = len;
            g_q[i].data = copy;
        }
    }
    for (int i = 0; i < g_nclients; i++)
    {
        if (sendto(g_bus_fd, frame, (size_t)len, MSG_DONTWAIT, (struct sockaddr *)&g_clients[i], g_client_len[i]) >= 0
            || (errno != ECONNREFUSED && errno != ENOENT))
            continue;
        // A client whose socket is gone leaves the bus.
        g_clients[i] = g_clients[g_nclients - 1];
        g_client_len[i] = g_client_len[--g_nclients];
        i--;
    }
}

static const char *port_name(void) { return g_port[0] ? g_port : "COM3"; }

static void bus_add_client(const struct sockaddr_un *from, socklen_t len)
{
    for (int i = 0; i < g_nclients; i++)
        if (g_client_len[i] == len && memcmp(&g_clients[i], from, len) == 0) return;
    if (g_nclients == MAX_CLIENTS) { link_log("shared link: client refused, %d already joined", MAX_CLIENTS); return; }
    memcpy(&g_clients[g_nclients], from, len);
    g_client_len[g_nclients++] = len;
    link_log("shared link: client %d joined", g_nclients);
}

static void bus_read(void)
{
    static uint8_t buf[MAX_FRAME];
    for (;;)
    {
        struct sockaddr_un from;
        socklen_t fl = sizeof from;
        ssize_t n = recvfrom(g_bus_fd, buf, sizeof buf, MSG_DONTWAIT, (struct sockaddr *)&from, &fl);
        if (n < 0) return;
        // An unbound sender cannot be answered, but its frame is still taken.
        if (fl > sizeof(sa_family_t)) bus_add_client(&from, fl);
        if (n > 0) ctl_handle(buf, (int)n);
    }
}

static int disc_open(int port)
{
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    int fd = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (fd >= 0 && bind(fd, (struct sockaddr *)&a, sizeof a) == 0) return fd;
    link_log("discovery: 127.0.0.1:%d not available (%s)", port, strerror(errno));
    if (fd >= 0) close(fd);
    return -1;
}

static void disc_read(int fd)
{
    uint8_t req[64], rep[48];
    for (;;)
    {
        struct sockaddr_in from;
        socklen_t fl = sizeof from;
        ssize_t n = recvfrom(fd, req, sizeof req, MSG_DONTWAIT, (struct sockaddr *)&from, &fl);
        if (n < 0) return;
        // Only this machine is answered.
        if (from.sin_family != AF_INET || (ntohl(from.sin_addr.s_addr) >> 24) != 127) continue;
        if (n < 5 || memcmp(req, "M4S?", 4) != 0 || req[4] < 1) continue;
        uint32_t dash = g_udp_mode == 1 && g_udp_tx ? INADDR_LOOPBACK : 0;   /* unicast-targeted by this host */
        sendto(fd, rep, (size_t)ctl_discovery_reply(rep, dash), MSG_DONTWAIT, (struct sockaddr *)&from, fl);
    }
}

__attribute__((constructor)) static void lib_init(void) { ctl_init(); }

EXPORT double JALNERA_GetOutputTimeFrame(void) { return g_timer_high ? 1.0 : 10.0; }

EXPORT void JALNERA_StartSerialLink(void)
{
    pthread_mutex_lock(&g_lock);
    if (g_running) { pthread_mutex_unlock(&g_lock); return; }
    g_running = 1;
    g_stop = 0;
    g_disc_fd[0] = disc_open(DISCOVERY_PORT);
    g_disc_fd[1] = ctl_udp_port() != DISCOVERY_PORT ? disc_open(ctl_udp_port()) : -1;
    link_log("serial link: connected to %s (simulated controller, autoconnect %s)", port_name(), g_autoconnect ? "on" : "off");
    pthread_mutex_unlock(&g_lock);

    uint64_t next_tick = now_ms();
    while (!g_stop)
    {
        struct pollfd pf[3];
        int k = 0;
        pthread_mutex_lock(&g_lock);
        int fds[3] = { g_disc_fd[0], g_disc_fd[1], g_bus_fd };
        for (int i = 0; i < 3; i++)
            if (fds[i] >= 0) pf[k++] = (struct pollfd){ .fd = fds[i], .events = POLLIN };
        pthread_mutex_unlock(&g_lock);
        poll(pf, (nfds_t)k, g_timer_high ? 1 : 10);
        pthread_mutex_lock(&g_lock);
        if (g_disc_fd[0] >= 0) disc_read(g_disc_fd[0]);
        if (g_disc_fd[1] >= 0) disc_read(g_disc_fd[1]);
        if (g_bus_fd >= 0) bus_read();
        uint64_t now = now_ms();
        if (now >= next_tick)
        {
            ctl_tick();
            next_tick = now - next_tick > 1000 ? now + 1000 : next_tick + 1000;
        }
        pthread_mutex_unlock(&g_lock);
    }

    pthread_mutex_lock(&g_lock);
    for (int i = 0; i < 2; i++)
        if (g_disc_fd[i] >= 0) { close(g_disc_fd[i]); g_disc_fd[i] = -1; }
    while (g_qcount) { free(g_q[g_qhead].data); g_qhead = (g_qhead + 1) % QCAP; g_qcount--; }
    g_running = 0;
    link_log("serial link: %s closed", port_name());
    pthread_mutex_unlock(&g_lock);
}

EXPORT void JALNERA_StopLink(void) { g_stop = 1; }

EXPORT void JALNERA_StartSharedLink(const char *name)
{
    struct sockaddr_un a = { .sun_family = AF_UNIX };
    char clean[80];
    int i = 0;
    for (; name && name[i] && i < (int)sizeof clean - 1; i++)
    {
        char ch = name[i];
        clean[i] = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '.' || ch == '_' || ch == '-' ? ch : '_';
    }
    clean[i] = 0;
    pthread_mutex_lock(&g_lock);
    if (g_bus_fd >= 0) { close(g_bus_fd); unlink(g_bus_path); g_nclients = 0; }
    snprintf(g_bus_path, sizeof g_bus_path, "%s/%s.sock", getenv("TMPDIR") && *getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp", clean);
    memcpy(a.sun_path, g_bus_path, sizeof a.sun_path);
    unlink(g_bus_path);
    g_bus_fd = socket(AF_UNIX, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (g_bus_fd >= 0 && bind(g_bus_fd, (struct sockaddr *)&a, sizeof a) == 0)
        link_log("shared link '%s' open at %s", name ? name : "", g_bus_path);
    else
    {
        link_log("shared link '%s': %s (%s)", name ? name : "", g_bus_path, strerror(errno));
        if (g_bus_fd >= 0) close(g_bus_fd);
        g_bus_fd = -1;
    }
    pthread_mutex_unlock(&g_lock);
}

EXPORT void JALNERA_StopSharedLink(void)
{
    pthread_mutex_lock(&g_lock);
    if (g_bus_fd >= 0)
    {
        close(g_bus_fd);
        unlink(g_bus_path);
        g_bus_fd = -1;
        g_nclients = 0;
        link_log("shared link closed");
    }
    pthread_mutex_unlock(&g_lock);
}

EXPORT int JALNERA_SendMessage(const uint8_t *message, int len)
{
    if (!message || len <= 0) return 0;
    pthread_mutex_lock(&g_lock);
    int ok = g_running && !g_paused;
    if (ok) ctl_handle(message, len);
    pthread_mutex_unlock(&g_lock);
    return ok ? len : 0;
}

EXPORT int JALNERA_ReadMessage(uint8_t *data)
{
    int n = 0;
    pthread_mutex_lock(&g_lock);
    if (g_qcount && data)
    {
        n = g_q[g_qhead].len;
        memcpy(data, g_q[g_qhead].data, (size_t)n);
        free(g_q[g_qhead].data);
        g_qhead = (g_qhead + 1) % QCAP;
        g_qcount--;
    }
    pthread_mutex_unlock(&g_lock);
    return n;
}

EXPORT int JALNERA_HasNewMessage(void)
{
    pthread_mutex_lock(&g_lock);
    int has = g_qcount > 0;
    pthread_mutex_unlock(&g_lock);
    return has;
}

EXPORT int JALNERA_IsConnected(void) { return g_running && !g_paused; }
EXPORT int JALNERA_IsInterfaceRunning(void) { return g_running && !g_paused; }
EXPORT int JALNERA_GetLinkType(void) { return g_running ? 1 : 0; }

EXPORT int JALNERA_HasLogMessage(void)
{
    pthread_mutex_lock(&g_lock);
    int has = g_logcount > 0;
    pthread_mutex_unlock(&g_lock);
    return has;
}

EXPORT int JALNERA_ReadLogMessage(char *buffer, int bufferSize)
{
    int n = 0;
    pthread_mutex_lock(&g_lock);
    if (g_logcount && buffer && bufferSize > 0)
    {
        n = (int)strlen(g_log[g_loghead]);
        if (n > bufferSize - 1) n = bufferSize - 1;
        memcpy(buffer, g_log[g_loghead], (size_t)n);
        buffer[n] = 0;
        g_loghead = (g_loghead + 1) % LOGCAP;
        g_logcount--;
    }
    pthread_mutex_unlock(&g_lock);
    return n;
}

static int set_paused(int paused)
{
    pthread_mutex_lock(&g_lock);
    if (g_paused != paused) link_log("interface %s", paused ? "paused" : "resumed");
    g_paused = paused;
    pthread_mutex_unlock(&g_lock);
    return 1;
}

EXPORT int JALNERA_PauseInterface(void) { return set_paused(1); }
EXPORT int JALNERA_ResumeInterface(void) { return set_paused(0); }

static int set_autoconnect(int on)
{
    pthread_mutex_lock(&g_lock);
    g_autoconnect = on;
    link_log("autoconnect %s", on ? "on" : "off");
    pthread_mutex_unlock(&g_lock);
    return 1;
}

EXPORT int JALNERA_EnableAutoconnect(void) { return set_autoconnect(1); }
EXPORT int JALNERA_DisableAutoconnect(void) { return set_autoconnect(0); }

EXPORT int JALNERA_SetStandardPort(const char *port)
{
    pthread_mutex_lock(&g_lock);
    snprintf(g_port, sizeof g_port, "%s", port ? port : "");
    link_log("standard port %s", g_port[0] ? g_port : "(auto)");
    pthread_mutex_unlock(&g_lock);
    return 1;
}

EXPORT void JALNERA_GetConnectedComPort(char *buffer, int bufferSize)
{
    if (!buffer || bufferSize <= 0) return;
    pthread_mutex_lock(&g_lock);
    snprintf(buffer, (size_t)bufferSize, "%s", g_running ? port_name() : "");
    pthread_mutex_unlock(&g_lock);
}

EXPORT void JALNERA_SetTimerPrecision(int state) { g_timer_high = state != 0; }

EXPORT void JALNERA_StartUdpSender(void)
{
    pthread_mutex_lock(&g_lock);
    g_udp_tx = 1;
    link_log("udp sender: group %s:%u (recorded, nothing is sent)", g_mc_ip, g_mc_port);
    pthread_mutex_unlock(&g_lock);
}

EXPORT void JALNERA_StartUdpReceiver(void)
{
    pthread_mutex_lock(&g_lock);
    g_udp_rx = 1;
    link_log("udp receiver: port %u (recorded)", g_udp_port);
    pthread_mutex_unlock(&g_lock);
}

EXPORT void JALNERA_SetMulticastAddr(const char *mcastIp, uint16_t mcastPort)
{
    pthread_mutex_lock(&g_lock);
    snprintf(g_mc_ip, sizeof g_mc_ip, "%s", mcastIp ? mcastIp : "");
    g_mc_port = mcastPort;
    pthread_mutex_unlock(&g_lock);
}

EXPORT void JALNERA_SetUdpPort(uint16_t udpPort) { g_udp_port = udpPort; }

EXPORT int JALNERA_SetUdpTarget(int mode, const char *ip, uint16_t port)
{
    // Modes of UdpTargetMode: 0 multicast, 1 unicast (needs an ip), 2 hold.
    if (mode < 0 || mode > 2 || (mode == 1 && (!ip || !ip[0]))) return 0;
    pthread_mutex_lock(&g_lock);
    g_udp_mode = mode;
    snprintf(g_udp_ip, sizeof g_udp_ip, "%s", mode == 1 ? ip : "");
    g_udp_target_port = port;
    link_log("udp target: mode %d %s:%u (recorded)", mode, g_udp_ip, port);
    pthread_mutex_unlock(&g_lock);
    return 1;
}

EXPORT int JALNERA_GetUdpLocalIp(char *buffer, int bufferSize)
{
    if (!buffer || bufferSize <= 0) return 0;
    return snprintf(buffer, (size_t)bufferSize, "127.0.0.1") >= bufferSize ? 0 : 9;
}
