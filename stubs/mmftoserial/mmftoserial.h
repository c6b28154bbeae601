/* Stand-in for mmftoserial.dll, the rig controller's link library, and for the controller behind it
 * (stubs/, see the README). Internal declarations shared by the three files of the stand-in:
 *   mmftoserial.c  the JALNERA_* exports, the host queue, the shared bus and the discovery responder
 *   controller.c   the simulated controller (state, replies, phases, config, debug log)
 *   cbor.c         the little CBOR writer/reader the configuration frame needs
 * Every internal function runs with the library's one lock held. */
#ifndef MMFTOSERIAL_H
#define MMFTOSERIAL_H

#include <stdint.h>

#pragma GCC visibility push(hidden)   /* only the JALNERA_* exports leave the library */

#define MAX_FRAME 8192   /* the host's receive buffer (JALNERAProtocol.BufferSize) */

/* mmftoserial.c */
void link_deliver(const uint8_t *frame, int len);   /* controller -> host queue and bus clients */
void link_log(const char *fmt, ...);                 /* a library log line (HasLogMessage) */
uint64_t now_ms(void);

/* controller.c */
void ctl_init(void);
void ctl_handle(const uint8_t *frame, int len);      /* a frame from the host or a bus client */
void ctl_tick(void);                                 /* about every 1000 ms */
int ctl_discovery_reply(uint8_t *out, uint32_t dash_ip);   /* the 48-byte "M4S!" reply */
int ctl_udp_port(void);                              /* the board's UDP port from its config */

/* cbor.c */
typedef struct { uint8_t *p; int n, cap; } cbuf;
void cb_head(cbuf *b, int major, uint64_t arg);
void cb_int(cbuf *b, int64_t v);
void cb_double(cbuf *b, double v);
void cb_bytes(cbuf *b, const void *data, int len);
int cbor_item_len(const uint8_t *p, int n);           /* length of one well-formed item, -1 if not */
int cbor_map_count(const uint8_t *p, int n, int *hdr); /* pairs of a definite map covering all n bytes, -1 if not */
int cbor_map_find(const uint8_t *p, int n, int64_t key, int *voff, int *vlen);
int cbor_map_get_int(const uint8_t *p, int n, int64_t key, int64_t *out);
int cbor_map_set_int(uint8_t *p, int *n, int cap, int64_t key, int64_t v);

#pragma GCC visibility pop

#endif
