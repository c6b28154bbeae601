#!/usr/bin/env python3
"""Stand-in for the rig controller's serial bootloader (a device), as 003 Services/Firmware/FlashService.cs and
FlashFrameParser.cs talk to it. It opens a pseudo-terminal, prints the slave's path (and links --link to it), and
answers the frames there as the device does; the baud rate (115200) has no meaning on a pty.
  FF B2 B2                        handshake        -> FF B2 00 (SAM E70) or FF B2 0F (STM32, --device stm32)
  FF B4 00                        erase            -> FF B4 00, the received image is cleared
  FF B3 00 00                     AES init         -> FF B3 00
  FF B5 addr(BE32) enc +256 B     upper half of the 512-byte block at addr -> FF B5 00
  FF B6 addr(BE32) enc +256 B     lower half of the block at addr          -> FF B6 00
  FF B1 00                        reset            (no answer) the image is written to --out
A block address below the device's flash base (SAM E70 0x0040C000, STM32 0x08080000) or past --max-size gets status 01.
The bytes are stored as received (with enc=1 a real device would decrypt them; this stand-in cannot), at
address - base, so --out holds the flashed file padded with zeros to a multiple of 512 bytes.
Usage: bootloader.py --out image.bin [--link /tmp/ttyBOOT] [--device sam|stm32] [--max-size 2097152] [--once]"""
import argparse
import os
import select
import signal
import sys
import tty

BASE = {"sam": 0x0040C000, "stm32": 0x08080000}
HANDSHAKE_STATUS = {"sam": 0x00, "stm32": 0x0F}
FRAME_LEN = {0xB1: 3, 0xB2: 3, 0xB3: 4, 0xB4: 3, 0xB5: 263, 0xB6: 263}


def log(msg):
    print("[bootloader] " + msg, flush=True)


class Device:
    def __init__(self, a):
        self.kind, self.out, self.max_size = a.device, a.out, a.max_size
        self.image = bytearray()
        self.blocks = 0

    def store(self, addr, half, data):
        off = addr - BASE[self.kind]
        if off < 0 or off % 512 or off + 512 > self.max_size:
            log("block address 0x%08X refused" % addr)
            return 0x01
        pos = off + half
        if len(self.image) < pos + len(data):
            self.image.extend(b"\0" * (pos + len(data) - len(self.image)))
        self.image[pos:pos + len(data)] = data
        return 0x00

    def handle(self, f):
        """Answer for one complete frame, or None for none (reset)."""
        cmd = f[1]
        if cmd == 0xB2:
            log("handshake")
            return bytes([0xFF, 0xB2, HANDSHAKE_STATUS[self.kind]])
        if cmd == 0xB4:
            log("erase")
            self.image = bytearray()
            self.blocks = 0
            return bytes([0xFF, 0xB4, 0x00])
        if cmd == 0xB3:
            log("AES init")
            return bytes([0xFF, 0xB3, 0x00])
        if cmd in (0xB5, 0xB6):
            addr = int.from_bytes(f[2:6], "big")
            status = self.store(addr, 256 if cmd == 0xB5 else 0, f[7:263])
            if cmd == 0xB6 and status == 0:
                self.blocks += 1
            return bytes([0xFF, cmd, status])
        if cmd == 0xB1:
            with open(self.out, "wb") as o:
                o.write(self.image)
            log("reset: %d blocks, %d bytes written to %s" % (self.blocks, len(self.image), self.out))
            return None
        return None


def main():
    ap = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    ap.add_argument("--out", required=True, help="file the flashed image is written to at reset")
    ap.add_argument("--link", help="symlink to create to the pty (replaced if it is a symlink already)")
    ap.add_argument("--device", choices=sorted(BASE), default="sam")
    ap.add_argument("--max-size", type=int, default=2 * 1024 * 1024)
    ap.add_argument("--once", action="store_true", help="exit after the first reset")
    a = ap.parse_args()

    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))   # so the link is removed on kill too
    master, slave = os.openpty()
    tty.setraw(slave)          # no echo or line editing before the port's opener sets its own termios
    path = os.ttyname(slave)   # the slave stays open here, so the master reads no EIO between the opener's runs
    if a.link:
        if os.path.islink(a.link):
            os.unlink(a.link)
        os.symlink(path, a.link)
    print(path, flush=True)
    log("%s device on %s%s, image -> %s" % (a.device, path, " (link %s)" % a.link if a.link else "", a.out))

    dev, buf = Device(a), bytearray()
    try:
        while True:
            select.select([master], [], [])
            buf += os.read(master, 4096)
            while buf:
                i = buf.find(0xFF)
                if i < 0:
                    buf.clear()
                    break
                del buf[:i]
                if len(buf) < 2:
                    break
                n = FRAME_LEN.get(buf[1])
                if n is None:            # not a command: drop the FF and look for the next frame
                    del buf[:1]
                    continue
                if len(buf) < n:
                    break
                frame = bytes(buf[:n])
                del buf[:n]
                reply = dev.handle(frame)
                if reply:
                    os.write(master, reply)
                if frame[1] == 0xB1 and a.once:
                    return
    except KeyboardInterrupt:
        pass
    finally:
        if a.link and os.path.islink(a.link):
            os.unlink(a.link)


if __name__ == "__main__":
    sys.exit(main())
