#!/usr/bin/env python3
"""Writes the Leyline Guardian plug-in's data files beside this script (Assets/) and into Assets/Audio/:
guardian.lga.gz (bones, one material, one mesh, the six clips), barrage.bin, stonebreaker-charge-motion.bin,
core-beam-motion.bin, ultimate-motion.bin, stone-suspension.bin, weapon-forged-parts.bin, one grey PNG for every
map and icon, and one silent WAV per sound. These are placeholders; output is deterministic."""
import gzip, math, os, struct, zlib

OUT = os.path.dirname(os.path.abspath(__file__))
AUDIO = os.path.join(OUT, "Audio")


class Writer:
    def __init__(self): self.b = bytearray()
    def i(self, *v): self.b += struct.pack("<%di" % len(v), *v); return self
    def f(self, *v): self.b += struct.pack("<%df" % len(v), *v); return self
    def fs(self, rows): return self.f(*[x for r in rows for x in r])
    def tag(self, t): self.b += t.encode(); return self
    def s(self, t):
        data = t.encode(); n = len(data)
        while n >= 0x80: self.b.append(n & 0x7F | 0x80); n >>= 7
        self.b.append(n); self.b += data; return self


def save(name, data, folder=OUT):
    with open(os.path.join(folder, name), "wb") as fh: fh.write(data)


def add(a, b): return tuple(x + y for x, y in zip(a, b))
def sub(a, b): return tuple(x - y for x, y in zip(a, b))


# One tetrahedron serves every mesh: positions, normals, uvs, triangles.
SHAPE = ([(0, 0, 0), (1, 0, 0), (0, 1, 0), (0, 0, 1)], [(0, 1, 0)] * 4, [(0, 0), (1, 0), (0, 1), (1, 1)],
         [0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3])
nodes, index = [], {}


def node(name, parent, world):
    index[name] = len(nodes)
    nodes.append((name, -1 if parent is None else index[parent], world))


# The bones the hurtboxes use, the core, the ultimate's fragment pivots and the barrage's rocks and embers.
node("Hips", None, (0, 3.0, 0)); node("Chest", "Hips", (0, 4.3, 0)); node("Head", "Chest", (0, 5.2, 0))
for S, x in (("L", -1), ("R", 1)):
    node("Shoulder." + S, "Chest", (1.2 * x, 4.7, 0)); node("UpperArm." + S, "Shoulder." + S, (1.45 * x, 4.5, 0))
    node("Forearm." + S, "UpperArm." + S, (1.45 * x, 3.4, 0)); node("Hand." + S, "Forearm." + S, (1.45 * x, 2.3, 0))
    node("Thigh." + S, "Hips", (0.55 * x, 2.95, 0)); node("Shin." + S, "Thigh." + S, (0.55 * x, 1.85, 0))
    node("Foot." + S, "Shin." + S, (0.55 * x, 0.7, 0))
node("Leyline core", "Chest", (0, 4.3, 0.62))
for i in range(12): node("Fragment pivot %d" % i, "Chest", (0, 4.3, 0))
# Rocks wait in a ring in front of the right hand, where they are thrown from.
ROCKS = [(1.45 + math.cos(math.radians(30 * i)), 4.5 + math.sin(math.radians(30 * i)), 2.55) for i in range(12)]
for i, p in enumerate(ROCKS): node("Barrage rock %d" % i, "Chest", p); node("Barrage ember %d" % i, "Chest", p)


def local(name): n = nodes[index[name]]; return sub(n[2], nodes[n[1]][2]) if n[1] >= 0 else n[2]
def lift(name, values): return (name, 0, [add(local(name), (0, v, 0)) for v in values])


# Clips: name, times, channels (node, path 0 position, keys). Only walk moves: its foot lifts place the footsteps.
WALK_T = [0.2 * k for k in range(9)]
STEP = [0.20, 0.08, 0, 0.01, 0.02, 0.04, 0.10, 0.25, 0.20]
CLIPS = [("Idle", [0, 2], []), ("Walk", WALK_T, [lift("Foot.L", STEP), lift("Foot.R", STEP[4:8] + STEP[:5])]),
         ("Slam", [0, 2.6], []), ("Death", [0, 2.6], []), ("Barrage", [0, 5.8], []), ("Rupture", [0, 5.25], [])]
# Slam: impact and wave end times, wave radius, half angle, wave origin.
SLAM_WAVE = (0.95, 1.7, 9.0, 55.0, (0, 0, 2.8))


def write_asset():
    w = Writer().tag("LGAR").i(2).s("blank placeholder 1")
    # One material: name, colour, emission, smoothness, metallic, transparent, mapping (1 stone textures).
    w.i(1).s("Stone").f(0.6, 0.6, 0.6, 1).f(0, 0, 0).f(0.85, 0).i(0, 1)
    w.i(len(nodes))
    for name, parent, _ in nodes: w.s(name).i(parent, -1, -1).f(*local(name)).f(0, 0, 0, 1).f(1, 1, 1)
    P, N, UV, T = SHAPE
    w.i(1).s("Stone chunk").i(0, len(P), len(T)).fs(P).fs(N).fs(UV).fs([(1, 1, 1, 1)] * len(P)).i(*T).i(0, 0)
    w.i(0).i(len(CLIPS))
    for name, times, channels in CLIPS:
        w.s(name).i(len(times)).f(*times).i(len(channels))
        for target, path, keys in channels: w.i(index[target], path, 3).fs(keys)
    w.f(*SLAM_WAVE[:4]).f(*SLAM_WAVE[4])
    save("guardian.lga.gz", gzip.compress(bytes(w.b), 9, mtime=0))


def write_motion(filename, magic, name, times, channels):
    # The plug-in mirrors positions across X on load; every x here is 0.
    w = Writer().tag(magic).s(name).i(len(times)).f(*times).i(len(channels))
    for target, path, keys in channels: w.s(target).i(path, 3).fs(keys)
    save(filename, bytes(w.b))


CHARGE_T = [0, 0.9, 1.05, 1.2, 1.35, 1.5, 1.65, 1.8, 1.95, 2.05, 2.45, 2.69, 3.2, 3.85]


def write_motions():
    write_motion("stonebreaker-charge-motion.bin", "GCH1", "Stonebreaker charge", CHARGE_T, [
        lift("Foot.L", [0, 0.02, 0.3, 0, 0.06, 0.1, 0.3, 0, 0.06, 0.12, 0.5, 0, 0.02, 0]),
        lift("Foot.R", [0, 0.02, 0.06, 0.1, 0.3, 0, 0.06, 0.1, 0.3, 0, 0.04, 0.03, 0.02, 0])])
    write_motion("core-beam-motion.bin", "GBM1", "Core beam", [0, 4.85], [("Leyline core", 2, [(1, 1, 1)] * 2)])
    write_motion("ultimate-motion.bin", "GUM1", "Runic cataclysm", [0, 12.2], [("Leyline core", 2, [(1, 1, 1)] * 2)])
    # Two still suspensions, for walk (clip 1) and charge (clip 6): times, one group (mode, pivot, nodes, offset and turn).
    w = Writer().tag("GSM1").i(2)
    for clip, duration in ((1, WALK_T[-1]), (6, CHARGE_T[-1])):
        w.i(clip, 2).f(0, duration).i(1).i(0).f(0, 0, 0).i(1).s("Fragment pivot 0").f(*[0, 0, 0, 0, 0, 0, 1] * 2)
    save("stone-suspension.bin", bytes(w.b))


def write_barrage():
    # Per rock: node, ember, then fire, out end, recall, arrival, settle, entry and radius on the barrage clip.
    w = Writer().tag("LGBR").i(1, 12)
    for i in range(12):
        fire, arrival = 1.3 + 0.9 * i / 11, 4.95 + 0.02 * i
        w.i(index["Barrage rock %d" % i], index["Barrage ember %d" % i])
        w.f(fire, fire + 0.9, 4.2, arrival, arrival + 0.35, fire - 0.35, 0.26 + 0.01 * (i % 3))
    # Two samples: the arm's pivot and hand (held forward), then each rock's place.
    upper = nodes[index["UpperArm.R"]][2]
    w.i(2).f(0, 5.8).fs([upper] * 2).fs([add(upper, (0, 0, 2.2))] * 2)
    for p in ROCKS: w.fs([p] * 2)
    save("barrage.bin", bytes(w.b))


def write_parts():
    # The crystal and the stone socket, both the one shape.
    P, N, UV, T = SHAPE
    w = Writer().tag("LGWP").i(1, 2)
    for _ in range(2): w.i(len(P), len(T)).fs(P).fs(N).fs(UV).i(*T)
    save("weapon-forged-parts.bin", bytes(w.b))


def png(size=8):
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    raw = b"".join(b"\0" + bytes((128, 128, 128, 255)) * size for _ in range(size))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0)) + \
        chunk(b"IDAT", zlib.compress(raw, 9)) + chunk(b"IEND", b"")


IMAGES = ("weathered-stone-basecolor weathered-stone-normal-unity weathered-stone-metallic weathered-stone-occlusion "
          "purple-mana-crystal-basecolor purple-mana-crystal-normal-unity leyline-forged-surfaces leyline-forged-normal "
          "leyline-forged-response leyline-forged-emission leyline-core-icon leyline-resonator-icon "
          "leyline-faultbreaker-icon").split()
SOUNDS = ("rock_launch rock_recall slam_windup barrage_charge rupture_charge charge_windup beam_charge ultimate_form "
          "death_break death_crumble death_settle slam wave stomp charge_hit beam_start beam_end eruption_0 eruption_1 "
          "eruption_2 ground_warning orb_release orb_explosion magic_fizzle hammer_wave brand_attach brand_burst "
          "core_hum charge_rush beam_loop beam_contact ultimate_charge").split()
VARIANTS = {"rock_hit": 3, "step": 5, "hit": 3, "bolt": 3, "bolt_hit": 3}


def wav(rate=8000):
    # One second of 16-bit mono silence.
    data = bytes(2 * rate)
    return b"RIFF" + struct.pack("<I", 36 + len(data)) + b"WAVEfmt " + \
        struct.pack("<IHHIIHH", 16, 1, 1, rate, rate * 2, 2, 16) + b"data" + struct.pack("<I", len(data)) + data


def write_media():
    for name in IMAGES: save(name + ".png", png())
    os.makedirs(AUDIO, exist_ok=True)
    for name in SOUNDS + ["%s_%d" % (n, k) for n, count in VARIANTS.items() for k in range(1, count + 1)]:
        save(name + ".wav", wav(), AUDIO)


if __name__ == "__main__":
    write_asset(); write_motions(); write_barrage(); write_parts(); write_media()
