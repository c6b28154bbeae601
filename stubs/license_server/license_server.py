#!/usr/bin/env python3
"""Stand-in for the licence server that Galtevex asks (002 Services/LicenseClient.cs): it takes the
activation requests on 127.0.0.1 only and refuses every one, as a server that knows no customer key,
no controller and no LAN serial. It issues no token, ever.
  POST /activate.php          {"key", "fingerprint", "build"}
  POST /entitlement.php       {"blob", "fingerprint", "build"}     (24-char auth blob of the 251 frame)
  POST /entitlement_lan.php   {"serial", "fingerprint", "build"}   (controller serial from msg250)
  POST /refresh.php           {"token", "fingerprint", "build"}
Answer: {"ok": false, "error": "...", "message": "..."}; each request is printed to stdout.
Usage: license_server.py [--port 47720]     (--port 0: a free port; the first line printed names the base URL)
Point Galtevex at it with "licenseServerUrl": "http://127.0.0.1:<port>/" in the "app" part of its library.json."""
import argparse
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST = "127.0.0.1"
REFUSALS = {
    "activate.php": ("unknown key", "This licence key is not known."),
    "entitlement.php": ("unknown controller", "This controller holds no BASIC/PRO entitlement."),
    "entitlement_lan.php": ("unknown serial", "This controller serial is not in the device list."),
    "refresh.php": ("unknown token", "This token was not issued here."),
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length > 0 else b""
        if "chunked" in (self.headers.get("Transfer-Encoding") or ""):  # HttpClient's JsonContent
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                raw += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            body = None
        endpoint = self.path.split("?")[0].rsplit("/", 1)[-1]
        if endpoint not in REFUSALS:
            return self.answer(404, {"ok": False, "error": "no such endpoint"})
        if not isinstance(body, dict):
            return self.answer(400, {"ok": False, "error": "bad request body"})
        error, message = REFUSALS[endpoint]
        print(f"{endpoint}: refused ({', '.join(sorted(body))})", flush=True)
        self.answer(200, {"ok": False, "error": error, "message": message})

    def answer(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=47720)
    srv = ThreadingHTTPServer((HOST, ap.parse_args().port), Handler)
    print(f"http://{HOST}:{srv.server_address[1]}/", flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
