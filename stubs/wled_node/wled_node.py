#!/usr/bin/env python3
"""Stand-in for a WLED LED node (a device), as the Dashboard meets it (003 Services/WledDiscovery.cs,
Services/WledFleet.cs, ViewModels/Config/WledTabViewModel.cs, Views/Config/WledTab*.axaml.cs).
It keeps its own state (name, version, build, LED count, board, on/off) and, on the loopback only:
  - announces itself every --interval seconds with a UDP packet to 127.0.0.1:65506, the layout WledDiscovery.Parse
    reads (44 bytes): [0]=255, [1]=1, [2..5] its IPv4 address, [6..37] name (UTF-8, NUL padded, at most 32 bytes),
    [38] board id (7 bits) | 0x80 when the LEDs are on, [39] node id (last octet), [40..43] build (u32 LE);
  - serves HTTP on <ip>:<port>: GET /json/info ({"name","ver","vid","arch","ip","leds":{"count"}}, the fields the
    Dashboard reads being name, ver and leds.count) and GET / (a plain page showing that state).
The Dashboard asks http://<ip>/json/info, that is port 80, and takes <ip> from the packet or the IP field, which
holds no port: for a run from the program use --port 80 (root). Another loopback address (--ip 127.0.0.2) lets
several nodes, or a node beside another server, use port 80.
Usage: wled_node.py [--name WLED-Rig] [--leds 120] [--ip 127.0.0.1] [--port 80] [--version 0.14.4] [--build 2405180]
                    [--board 32] [--off] [--interval 2] [--udp-port 65506]"""
import argparse
import html
import ipaddress
import json
import socket
import struct
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ANNOUNCE_TO = "127.0.0.1"


class Node:
    def __init__(self, a):
        self.name, self.leds, self.ip, self.port = a.name, a.leds, a.ip, a.port
        self.version, self.build, self.board, self.on = a.version, a.build, a.board, not a.off
        self.lock = threading.Lock()

    def name_bytes(self):
        """UTF-8, at most 32 bytes, not cut inside a character."""
        b = self.name.strip(" \t").encode("utf-8")
        if len(b) > 32:
            cut = 32
            while cut > 0 and (b[cut] & 0xC0) == 0x80:
                cut -= 1
            b = b[:cut]
        return b

    def packet(self):
        with self.lock:
            flags = (self.board & 0x7F) | (0x80 if self.on else 0)
            return (bytes([255, 1]) + socket.inet_aton(self.ip) + self.name_bytes().ljust(32, b"\0")
                    + bytes([flags, int(self.ip.split(".")[3])]) + struct.pack("<I", self.build & 0xFFFFFFFF))

    def info(self):
        with self.lock:
            return {
                "ver": self.version,
                "vid": self.build,
                "leds": {"count": self.leds},
                "name": self.name,
                "arch": {32: "esp32", 33: "esp32-s2", 34: "esp32-s3", 35: "esp32-c3", 82: "esp8266"}.get(self.board, "?"),
                "ip": self.ip,
            }


def make_handler(node):
    class Handler(BaseHTTPRequestHandler):
        def log_message(self, fmt, *args):
            sys.stderr.write("[wled_node] %s %s\n" % (self.address_string(), fmt % args))

        def send(self, code, body, ctype):
            self.send_response(code)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            path = self.path.split("?")[0]
            if path in ("/json/info", "/json/info/"):
                return self.send(200, json.dumps(node.info()).encode("utf-8"), "application/json")
            if path in ("/", "/index.htm", "/index.html"):
                i = node.info()
                page = ("<!doctype html><html><head><meta charset=\"utf-8\"><title>%s</title></head><body>"
                        "<h1>%s</h1><p>WLED %s (build %d), %s, %d LEDs, %s</p></body></html>") % (
                    html.escape(i["name"]), html.escape(i["name"]), html.escape(i["ver"]), i["vid"], i["arch"],
                    i["leds"]["count"], "on" if node.on else "off")
                return self.send(200, page.encode("utf-8"), "text/html; charset=utf-8")
            self.send(404, b"not found\n", "text/plain")

    return Handler


def announce(node, udp_port, interval, stop):
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
        s.bind((node.ip, 0))
        while not stop.is_set():
            s.sendto(node.packet(), (ANNOUNCE_TO, udp_port))
            stop.wait(interval)


def main():
    ap = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    ap.add_argument("--name", default="WLED-Rig")
    ap.add_argument("--leds", type=int, default=120)
    ap.add_argument("--ip", default="127.0.0.1", help="a loopback address (127.0.0.0/8)")
    ap.add_argument("--port", type=int, default=80)
    ap.add_argument("--version", default="0.14.4")
    ap.add_argument("--build", type=int, default=2405180)
    ap.add_argument("--board", type=int, default=32, help="32 ESP32, 33 ESP32-S2, 34 ESP32-S3, 35 ESP32-C3, 82 ESP8266")
    ap.add_argument("--off", action="store_true", help="start with the LEDs off")
    ap.add_argument("--interval", type=float, default=2.0)
    ap.add_argument("--udp-port", type=int, default=65506)
    a = ap.parse_args()
    if not ipaddress.IPv4Address(a.ip).is_loopback:
        ap.error("--ip must be a loopback address (127.0.0.0/8)")
    node = Node(a)
    srv = ThreadingHTTPServer((a.ip, a.port), make_handler(node))
    stop = threading.Event()
    threading.Thread(target=announce, args=(node, a.udp_port, a.interval, stop), daemon=True).start()
    print("WLED node \"%s\" (%d LEDs) on http://%s:%d/, announcing to %s:%d every %g s"
          % (a.name, a.leds, a.ip, srv.server_address[1], ANNOUNCE_TO, a.udp_port, a.interval), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        stop.set()


if __name__ == "__main__":
    main()
