#!/usr/bin/env python3
"""Stand-in for the update servers that the Dashboard asks (003 Services/Update/AppUpdateService.cs and
Services/Firmware/FirmwareUpdater.cs). It serves, on 127.0.0.1 only, what it finds in a folder; every
answer is computed from the files present there:
  GET /appchannel/<channel>.json       {"signature":"jalnera-app","version","url","sha256","size","notes":{"de","en"}}
  GET /app/<channel>/<file>            the installer itself
  GET /firmware/download_fw.php?branch=<b>&channel=<c>&info
  GET /firmware/<b>/<c>/jalnera_fw_info.json
                                       {"signature":"jalnera-fw","channel","branch","version":{"major","minor","build"},
                                        "firmware":{"url","length","crc32","aes_encrypted"}}
  GET /firmware/download_fw.php?branch=<b>&channel=<c>      the firmware binary
  GET /firmware/<path>                 any file under <root>/firmware (e.g. pcb2/fw_pcb2_latest.bin)
Folder layout (--make-demo writes one):
  <root>/app/<channel>/version.txt          app version, e.g. 1.2.3.4 (System.Version form)
  <root>/app/<channel>/notes_de.txt, notes_en.txt   optional release notes
  <root>/app/<channel>/<installer>          the one other file in the folder
  <root>/firmware/<branch>/<channel>/version.txt    firmware version major_minor[_build], e.g. 5_42_17
  <root>/firmware/<branch>/<channel>/aes_encrypted  optional marker: the image is AES encrypted
  <root>/firmware/<branch>/<channel>/<name>.bin     the image; its last 8 bytes are the footer, whose first 4
                                                    are the CRC32 (LE) of the rest of the file
The crc32 the manifest gives is that of the file without its last 8 bytes, as FirmwareUpdater checks it.
Usage: server.py [--port 8765] --root DIR        (--port 0: a free port; the first line printed names the base URL)
       server.py --make-demo DIR [--app-version 9.0.0.0] [--app-channel testing] [--fw-version 5_99_1]
                 [--fw-branch jalnera] [--fw-channel stable] [--fw-size 3000]
Point the Dashboard at http://127.0.0.1:<port>/appchannel (app) and http://127.0.0.1:<port>/firmware (firmware)."""
import argparse
import hashlib
import json
import os
import struct
import sys
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

HOST = "127.0.0.1"


def read_text(path):
    try:
        with open(path, encoding="utf-8") as f:
            return f.read().strip()
    except OSError:
        return None


def payload_files(folder):
    """The files of a release folder that are not its side files."""
    side = {"version.txt", "notes_de.txt", "notes_en.txt", "aes_encrypted"}
    try:
        return sorted(n for n in os.listdir(folder)
                      if n not in side and not n.startswith(".") and os.path.isfile(os.path.join(folder, n)))
    except OSError:
        return []


def sha256_of(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(65536), b""):
            h.update(chunk)
    return h.hexdigest()


def transport_crc32(path):
    """CRC32 (poly 0xEDB88320) of the file without its 8-byte footer."""
    with open(path, "rb") as f:
        data = f.read()
    return zlib.crc32(data[:-8]) & 0xFFFFFFFF if len(data) >= 8 else None


def parse_fw_version(text):
    parts = (text or "").replace(".", "_").split("_")
    nums = [int(p) for p in parts if p.strip().isdigit()]
    if len(nums) < 2:
        return None
    return {"major": nums[0], "minor": nums[1], "build": nums[2] if len(nums) > 2 else 0}


class Handler(BaseHTTPRequestHandler):
    root = "."
    base = ""

    def log_message(self, fmt, *args):
        sys.stderr.write("[update_server] %s %s\n" % (self.address_string(), fmt % args))

    def send_bytes(self, code, body, ctype):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def send_json(self, obj):
        self.send_bytes(200, json.dumps(obj, indent=1).encode("utf-8"), "application/json")

    def not_found(self, why):
        self.send_bytes(404, (why + "\n").encode("utf-8"), "text/plain; charset=utf-8")

    def send_file(self, path):
        if not os.path.isfile(path):
            return self.not_found("no such file")
        with open(path, "rb") as f:
            self.send_bytes(200, f.read(), "application/octet-stream")

    def safe_path(self, *parts):
        """A path under the root, or None when the request would leave it."""
        if any(not x or x.startswith(".") for x in parts):
            return None
        p = os.path.realpath(os.path.join(self.root, *parts))
        return p if p == self.root or p.startswith(self.root + os.sep) else None

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        u = urlsplit(self.path)
        path = unquote(u.path)
        q = parse_qs(u.query, keep_blank_values=True)
        seg = [s for s in path.split("/") if s]
        if len(seg) == 2 and seg[0] == "appchannel" and seg[1].endswith(".json"):
            return self.app_manifest(seg[1][:-5])
        if len(seg) == 3 and seg[0] == "app":
            p = self.safe_path("app", seg[1], seg[2])
            return self.send_file(p) if p else self.not_found("outside root")
        if seg[:1] == ["firmware"]:
            if len(seg) == 2 and seg[1] == "download_fw.php":
                branch, channel = q.get("branch", [""])[0], q.get("channel", [""])[0]
                if "info" in q:
                    return self.fw_manifest(branch, channel)
                return self.fw_binary(branch, channel)
            if len(seg) == 4 and seg[3] == "jalnera_fw_info.json":
                return self.fw_manifest(seg[1], seg[2])
            p = self.safe_path(*seg)
            return self.send_file(p) if p else self.not_found("outside root")
        self.not_found("unknown path")

    # ---- app update -----------------------------------------------------------------------------
    def app_manifest(self, channel):
        folder = self.safe_path("app", channel)
        files = payload_files(folder) if folder else []
        version = read_text(os.path.join(folder, "version.txt")) if folder else None
        if not files or version is None:
            return self.not_found("no app release for channel " + channel)
        installer = os.path.join(folder, files[0])
        notes = {}
        for lang in ("de", "en"):
            t = read_text(os.path.join(folder, "notes_%s.txt" % lang))
            if t is not None:
                notes[lang] = t
        self.send_json({
            "signature": "jalnera-app",
            "version": version,
            "url": "%s/app/%s/%s" % (self.base, quote(channel), quote(files[0])),
            "sha256": sha256_of(installer),
            "size": os.path.getsize(installer),
            "notes": notes,
        })

    # ---- firmware -------------------------------------------------------------------------------
    def fw_release(self, branch, channel):
        folder = self.safe_path("firmware", branch, channel) if branch and channel else None
        if not folder:
            return None, None
        bins = [n for n in payload_files(folder) if n.lower().endswith(".bin")]
        return folder, (bins[0] if bins else None)

    def fw_manifest(self, branch, channel):
        folder, name = self.fw_release(branch, channel)
        version = parse_fw_version(read_text(os.path.join(folder, "version.txt"))) if name else None
        if not name or not version:
            return self.not_found("no firmware release for %s/%s" % (branch, channel))
        image = os.path.join(folder, name)
        crc = transport_crc32(image)
        self.send_json({
            "signature": "jalnera-fw",
            "channel": channel,
            "branch": branch,
            "version": version,
            "firmware": {
                "url": "%s/firmware/%s/%s/%s" % (self.base, quote(branch), quote(channel), quote(name)),
                "length": os.path.getsize(image),
                "crc32": "%08X" % crc if crc is not None else "",
                "aes_encrypted": os.path.exists(os.path.join(folder, "aes_encrypted")),
            },
        })

    def fw_binary(self, branch, channel):
        folder, name = self.fw_release(branch, channel)
        if not name:
            return self.not_found("no firmware release for %s/%s" % (branch, channel))
        self.send_file(os.path.join(folder, name))


def make_demo(d, a):
    """Writes a demo root: an installer script that records its runs, and a firmware image with a valid footer."""
    d = os.path.abspath(d)
    app = os.path.join(d, "app", a.app_channel)
    fw = os.path.join(d, "firmware", a.fw_branch, a.fw_channel)
    os.makedirs(app, exist_ok=True)
    os.makedirs(fw, exist_ok=True)
    record = os.path.join(d, "installer_runs.log")
    installer = os.path.join(app, "TaldaLorDashboardSetup_%s.sh" % a.app_version)
    with open(installer, "w", encoding="utf-8") as f:
        f.write("#!/bin/sh\n# Stand-in for the Dashboard installer: records that it ran and with which arguments.\n"
                "echo \"$(date -u +%%Y-%%m-%%dT%%H:%%M:%%SZ) %s $*\" >> '%s'\n" % (a.app_version, record))
    os.chmod(installer, 0o755)
    with open(os.path.join(app, "version.txt"), "w") as f:
        f.write(a.app_version + "\n")
    with open(os.path.join(app, "notes_en.txt"), "w") as f:
        f.write("Version %s\n" % a.app_version)
    with open(os.path.join(app, "notes_de.txt"), "w") as f:
        f.write("Version %s\n" % a.app_version)
    # Image body: bytes from a SHA-256 chain seeded with the version, then the 8-byte footer
    # (CRC32 LE of the body, then 4 bytes the Dashboard does not read, left zero).
    body, block = b"", a.fw_version.encode()
    while len(body) < a.fw_size:
        block = hashlib.sha256(block).digest()
        body += block
    body = body[:a.fw_size]
    name = "%s_fw_%s.bin" % (a.fw_branch, a.fw_version)
    with open(os.path.join(fw, name), "wb") as f:
        f.write(body + struct.pack("<II", zlib.crc32(body) & 0xFFFFFFFF, 0))
    with open(os.path.join(fw, "version.txt"), "w") as f:
        f.write(a.fw_version + "\n")
    print("demo root %s: installer %s (records runs in %s), firmware %s" % (d, installer, record, os.path.join(fw, name)))


def main():
    ap = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--root")
    ap.add_argument("--make-demo", metavar="DIR")
    ap.add_argument("--app-version", default="9.0.0.0")
    ap.add_argument("--app-channel", default="testing")
    ap.add_argument("--fw-version", default="5_99_1")
    ap.add_argument("--fw-branch", default="jalnera")
    ap.add_argument("--fw-channel", default="stable")
    ap.add_argument("--fw-size", type=int, default=3000)
    a = ap.parse_args()
    if a.make_demo:
        make_demo(a.make_demo, a)
        if not a.root:
            return
    if not a.root or not os.path.isdir(a.root):
        ap.error("--root DIR (an existing folder) is needed")
    Handler.root = os.path.realpath(a.root)
    srv = ThreadingHTTPServer((HOST, a.port), Handler)
    Handler.base = "http://%s:%d" % (HOST, srv.server_address[1])
    print("update server on %s (root %s)" % (Handler.base, Handler.root), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
