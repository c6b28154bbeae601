#!/usr/bin/env python3
"""Stand-in for a game: plays the part of the outside game program whose telemetry the motion core
stand-in (stubs/jalnera_motion) reads. It simulates a simple vehicle and sends its raw forces as the
core's own game datagrams (format at the top of stubs/jalnera_motion/core.c) to 127.0.0.1:
    JGS1 <gameId> <seq> <flags> <forceId>:<value> ...      flags bit 0 on ground, bit 1 paused
    JGS1 <gameId> <seq> BYE                                 sent when it stops
Usage: game_sender.py [--game 1] [--seconds 30] [--rate 100] [--port $JALNERA_GAME_PORT or 47710]
Game 1 drives a car round a course, game 2 flies a plane (takes off, lands), game 3 like game 1."""
import argparse
import math
import os
import socket
import time

G = 9.81


def car(t, st, dt):
    """Throttle and steering follow the course; speed, rpm and the body's motion follow from them."""
    throttle = max(0.0, math.sin(t * 0.4) * 0.8 + 0.3)
    brake = max(0.0, -math.sin(t * 0.4) - 0.2)
    steer = 0.35 * math.sin(t * 0.7) + 0.1 * math.sin(t * 2.3)
    accel = 6.0 * throttle - 9.0 * brake - 0.002 * st["v"] ** 2
    st["v"] = max(0.0, st["v"] + accel * dt)
    v = st["v"]
    yaw_rate = v * math.tan(steer) / 2.6                       # bicycle model, wheelbase 2.6 m
    lat = v * yaw_rate
    st["yaw"] = (st["yaw"] + math.degrees(yaw_rate) * dt + 180) % 360 - 180
    bump = 0.4 * math.sin(t * 11.0) * min(1.0, v / 20)
    gear = 1 + min(5, int(v / 9))
    rpm = 900 + (v % 9) / 9 * 5500 + 400 * gear
    roll = -lat * 0.25
    pitch = -accel * 0.3
    out = {
        1: v * math.sin(0.1 * steer), 2: lat, 3: lat, 5: v, 6: accel, 7: accel,
        10: bump, 11: bump - G, 13: st["yaw"], 14: math.degrees(yaw_rate),
        16: roll, 17: (roll - st.get("roll", 0.0)) / dt, 19: pitch, 20: (pitch - st.get("pitch", 0.0)) / dt,
        22: bump, 23: -bump, 24: bump * 0.8, 25: -bump * 0.8, 26: throttle, 27: brake,
        29: steer, 30: gear, 31: bump * 2, 34: v * 3.6, 35: rpm, 37: math.degrees(math.atan2(lat, max(v, 1) ** 2 / 10)),
        38: math.hypot(lat, accel) / G,
    }
    st["roll"], st["pitch"] = roll, pitch
    return out, True


def plane(t, st, dt):
    """Climbs out, circles, lands: on ground only during the take-off and landing runs."""
    phase = t % 120
    on_ground = phase < 15 or phase > 105
    target = 0.0 if on_ground else 800.0 * math.sin(math.pi * (phase - 15) / 90)
    vs = (target - st["alt"]) * 0.5
    st["alt"] += vs * dt
    speed = 40 + 30 * min(1.0, phase / 15) if phase < 105 else max(20.0, 70 - (phase - 105) * 3)
    bank = 0.0 if on_ground else 25 * math.sin(t * 0.15)
    yaw_rate = G * math.tan(math.radians(bank)) / max(speed, 1)
    st["hdg"] = (st["hdg"] + math.degrees(yaw_rate) * dt + 180) % 360 - 180
    pitch = math.degrees(math.atan2(vs, max(speed, 1)))
    out = {
        2: speed * yaw_rate, 3: speed * yaw_rate, 5: speed, 6: (speed - st.get("spd", speed)) / dt,
        7: (speed - st.get("spd", speed)) / dt, 9: vs, 10: (vs - st.get("vs", 0.0)) / dt, 11: (vs - st.get("vs", 0.0)) / dt - G,
        12: st["alt"], 13: st["hdg"], 14: math.degrees(yaw_rate), 16: bank, 17: (bank - st.get("bank", 0.0)) / dt,
        19: pitch, 20: (pitch - st.get("pitch", 0.0)) / dt, 32: st["alt"], 33: speed, 34: speed * 3.6,
        35: 2200 + speed * 5, 36: pitch + 2, 38: 1 / max(0.2, math.cos(math.radians(bank))), 39: 5 * math.sin(t * 0.05),
    }
    st["spd"], st["vs"], st["bank"], st["pitch"] = speed, vs, bank, pitch
    return out, on_ground


def main():
    ap = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    ap.add_argument("--game", type=int, default=1)
    ap.add_argument("--seconds", type=float, default=30.0, help="0 = until interrupted")
    ap.add_argument("--rate", type=float, default=100.0)
    ap.add_argument("--port", type=int, default=int(os.environ.get("JALNERA_GAME_PORT", "47710")))
    a = ap.parse_args()
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    dest = ("127.0.0.1", a.port)
    st = {"v": 0.0, "yaw": 0.0, "alt": 0.0, "hdg": 0.0}
    model = plane if a.game == 2 else car
    dt = 1.0 / a.rate
    seq = 0
    t0 = time.monotonic()
    try:
        while a.seconds <= 0 or time.monotonic() - t0 < a.seconds:
            t = time.monotonic() - t0
            forces, ground = model(t, st, dt)
            seq += 1
            body = " ".join(f"{k}:{v:.5f}" for k, v in sorted(forces.items()))
            sock.sendto(f"JGS1 {a.game} {seq} {1 if ground else 0} {body}".encode(), dest)
            time.sleep(max(0.0, t0 + seq * dt - time.monotonic()))
    except KeyboardInterrupt:
        pass
    sock.sendto(f"JGS1 {a.game} {seq + 1} BYE".encode(), dest)


if __name__ == "__main__":
    main()
