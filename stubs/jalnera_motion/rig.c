/* Stand-in for the native motion core "jalnera_motion" (see core.c): the rig link. The motion core
 * reaches the rig through the Dashboard's shared bus, which the Dashboard's rig-link stand-in
 * (stubs/mmftoserial) opens as a Unix-domain datagram socket $TMPDIR/<bus name>.sock (TMPDIR unset: /tmp), every character
 * of the name outside [A-Za-z0-9._-] replaced by '_'; the default bus "Local\JALNERA_Bus" gives
 * /tmp/Local_JALNERA_Bus.sock. This core joins it as a client: it binds an abstract datagram
 * socket of its own, sends an empty datagram about once a second (that registers it and tells
 * whether the bus is there), sends each SendRig frame as one datagram and queues every datagram the
 * bus sends (one rig frame each) for PollRigIn. Rig state and firmware version follow the 249
 * status frames seen (id 0 rigstatus, id 2 fwversion 0xMMmm). Without the bus: not connected. */
#define _GNU_SOURCE
#include "jm.h"
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define BUS_NAME "Local\\JALNERA_Bus"
#define RQ 256
#define MAXF 8192

static int fd = -1, connected, state_seen, fw_seen, rig_state, fw_major, fw_minor;
static double last_ping = -10, last_status = -10;
static struct sockaddr_un bus;
static socklen_t bus_len;
static struct { int len; unsigned char *data; } q[RQ];
static int qhead, qcount;

static void bus_address(void)
{
    const char *name = BUS_NAME;
    char clean[80];
    int i = 0;
    for (; name[i] && i < (int)sizeof clean - 1; i++) {
        char c = name[i];
        clean[i] = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '_' ||
                   c == '-' ? c : '_';
    }
    clean[i] = 0;
    memset(&bus, 0, sizeof bus);
    bus.sun_family = AF_UNIX;
    snprintf(bus.sun_path, sizeof bus.sun_path, "%s/%s.sock", getenv("TMPDIR") && *getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp", clean);
    bus_len = (socklen_t)sizeof bus;
}

static void set_connected(int on)
{
    if (on == connected) return;
    connected = on;
    if (on) jm_log("Rig link: connected to the shared bus %s.", bus.sun_path);
    else {
        jm_log("Rig link: shared bus gone, not connected.");
        state_seen = fw_seen = 0;
        for (; qcount > 0; qcount--, qhead = (qhead + 1) % RQ) free(q[qhead].data);
    }
}

static void on_frame(const unsigned char *p, int n, double now)
{
    if (n >= 8 && p[0] == 0xF9 && p[1] == 0xF9 && p[6] == 10 && p[7] == 13) {
        int id = p[2] | p[3] << 8, val = p[4] | p[5] << 8;
        if (id == 0) { rig_state = val; state_seen = 1; last_status = now; }
        if (id == 2) { fw_major = (val >> 8) & 0xFF; fw_minor = val & 0xFF; fw_seen = 1; }
    }
    if (qcount == RQ) { free(q[qhead].data); qhead = (qhead + 1) % RQ; qcount--; }
    unsigned char *copy = malloc((size_t)n);
    if (!copy) return;
    memcpy(copy, p, (size_t)n);
    int i = (qhead + qcount++) % RQ;
    q[i].data = copy;
    q[i].len = n;
}

/* Runs with jm_lock held, from the pipeline tick and from the rig exports. */
void jm_rig_tick(double now)
{
    static unsigned char buf[MAXF];
    if (fd < 0) {
        struct sockaddr_un me;
        memset(&me, 0, sizeof me);
        me.sun_family = AF_UNIX;
        int len = snprintf(me.sun_path + 1, sizeof me.sun_path - 1, "jalnera_motion.%d", (int)getpid());
        fd = socket(AF_UNIX, SOCK_DGRAM | SOCK_CLOEXEC, 0);
        if (fd < 0 || bind(fd, (struct sockaddr *)&me, (socklen_t)(offsetof(struct sockaddr_un, sun_path) + 1 + len)) != 0) {
            if (fd >= 0) close(fd);
            fd = -1;
            return;
        }
        bus_address();
    }
    if (now - last_ping >= 1.0) {
        last_ping = now;
        set_connected(sendto(fd, "", 0, MSG_DONTWAIT, (struct sockaddr *)&bus, bus_len) == 0);
    }
    for (;;) {
        ssize_t n = recv(fd, buf, sizeof buf, MSG_DONTWAIT);
        if (n <= 0) break;
        if (connected) on_frame(buf, (int)n, now);
    }
}

JM_EXPORT int JALNERA_Motion_GetRigLinkStatus(int *conn, int *link_type, int *com_port, int *mode)
{
    pthread_mutex_lock(&jm_lock);
    jm_rig_tick(jm_now());
    *conn = connected;
    *link_type = 0;   /* the bus does not tell how the Dashboard reaches the rig */
    *com_port = 0;
    *mode = connected ? 1 : 0;
    pthread_mutex_unlock(&jm_lock);
    return 1;
}

JM_EXPORT int JALNERA_Motion_GetRigState(int *state, int *alive)
{
    pthread_mutex_lock(&jm_lock);
    double now = jm_now();
    jm_rig_tick(now);
    *state = state_seen ? rig_state : 0;
    *alive = state_seen && connected && now - last_status < 3.0;
    int ok = state_seen;
    pthread_mutex_unlock(&jm_lock);
    return ok;
}

JM_EXPORT int JALNERA_Motion_GetRigFwVersion(int *major, int *minor)
{
    pthread_mutex_lock(&jm_lock);
    *major = fw_seen ? fw_major : 0;
    *minor = fw_seen ? fw_minor : 0;
    int ok = fw_seen;
    pthread_mutex_unlock(&jm_lock);
    return ok;
}

JM_EXPORT void JALNERA_Motion_SendRig(const unsigned char *data, int len)
{
    pthread_mutex_lock(&jm_lock);
    jm_rig_tick(jm_now());
    if (connected && data && len > 0 && len <= MAXF &&
        sendto(fd, data, (size_t)len, MSG_DONTWAIT, (struct sockaddr *)&bus, bus_len) < 0 &&
        (errno == ECONNREFUSED || errno == ENOENT))
        set_connected(0);
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT int JALNERA_Motion_PollRigIn(unsigned char *buf, int size)
{
    pthread_mutex_lock(&jm_lock);
    jm_rig_tick(jm_now());
    int n = 0;
    if (qcount > 0 && buf && size > 0) {
        n = q[qhead].len < size ? q[qhead].len : size;
        memcpy(buf, q[qhead].data, (size_t)n);
        free(q[qhead].data);
        qhead = (qhead + 1) % RQ;
        qcount--;
    }
    pthread_mutex_unlock(&jm_lock);
    return n;
}
