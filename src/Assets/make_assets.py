#!/usr/bin/env python3
"""Writes the Leyline Guardian plug-in's data files beside this script (Assets/) and into Assets/Audio/:
guardian.lga.gz, barrage.bin, stonebreaker-charge-motion.bin, core-beam-motion.bin, ultimate-motion.bin,
stone-suspension.bin, weapon-forged-parts.bin, the PNG maps and icons, and one WAV per sound.
These are placeholders: the art is blank and the sounds are silent. Output is deterministic."""
import gzip, math, os, struct, zlib

OUT = os.path.dirname(os.path.abspath(__file__))
AUDIO = os.path.join(OUT, "Audio")


class W:
    def __init__(self): self.b = bytearray()
    def i(self, *v): self.b += struct.pack("<%di" % len(v), *v); return self
    def f(self, *v): self.b += struct.pack("<%df" % len(v), *v); return self
    def fs(self, rows): return self.f(*[x for r in rows for x in (r if isinstance(r, (tuple, list)) else (r,))])
    def tag(self, t): self.b += t.encode(); return self
    def s(self, t):
        data = t.encode(); n = len(data)
        while n >= 0x80: self.b.append(n & 0x7F | 0x80); n >>= 7
        self.b.append(n); self.b += data; return self


def save(name, data, folder=OUT):
    with open(os.path.join(folder, name), "wb") as fh: fh.write(data)


def add(a, b): return tuple(x + y for x, y in zip(a, b))
def sub(a, b): return tuple(x - y for x, y in zip(a, b))
def qx(deg): r = math.radians(deg) / 2; return (math.sin(r), 0.0, 0.0, math.cos(r))
def qz(deg): r = math.radians(deg) / 2; return (0.0, 0.0, math.sin(r), math.cos(r))
def ring(r, deg, y, z): return (r * math.cos(math.radians(deg)), y + r * math.sin(math.radians(deg)), z)
def lerp_keys(times, values, t):
    for k in range(len(times) - 1):
        if t <= times[k + 1]:
            u = max(0.0, (t - times[k]) / (times[k + 1] - times[k]))
            return tuple(a + (b - a) * u for a, b in zip(values[k], values[k + 1]))
    return values[-1]


def box(c=(0, 0, 0), h=(0.5, 0.5, 0.5)):
    P, N, UV, T = [], [], [], []
    for a in range(3):
        for s in (1, -1):
            n = [0, 0, 0]; n[a] = s
            u = [0, 0, 0]; u[(a + 1) % 3] = 1
            v = [0, 0, 0]; v[(a + 2) % 3] = 1
            if s < 0: u, v = v, u
            base = len(P)
            for cu, cv in ((-1, -1), (1, -1), (1, 1), (-1, 1)):
                P.append(tuple(c[k] + h[k] * (n[k] + cu * u[k] + cv * v[k]) for k in range(3)))
                N.append(tuple(n)); UV.append(((cu + 1) / 2, (cv + 1) / 2))
            T += [base, base + 1, base + 2, base, base + 2, base + 3]
    return P, N, UV, T


def flat(P, T):
    tris = []
    for k in range(0, len(T), 3):
        a, b, c = T[k:k + 3]
        (ax, _, az), (bx, _, bz), (cx, _, cz) = P[a], P[b], P[c]
        tris += [a, b, c] if (bz - az) * (cx - ax) - (bx - ax) * (cz - az) > 0 else [a, c, b]
    return P, [(0, 1, 0)] * len(P), [(p[0] * 0.1 + 0.5, p[2] * 0.1 + 0.5) for p in P], tris


def arc_band(inner, outer, half_angle, steps):
    P, T = [], []
    for k in range(steps + 1):
        a = math.radians(-half_angle + 2 * half_angle * k / steps)
        P += [(inner * math.sin(a), 0, inner * math.cos(a)), (outer * math.sin(a), 0, outer * math.cos(a))]
        if k: T += [2 * k - 2, 2 * k - 1, 2 * k + 1, 2 * k - 2, 2 * k + 1, 2 * k]
    return P, T


MATERIALS = [
    ("Weathered stone", (0.62, 0.6, 0.57, 1), (0, 0, 0), 0.85, 0, 0, 1),
    ("Mana crystal", (0.55, 0.35, 0.9, 1), (0.3, 0.1, 0.6), 0.3, 0, 0, 2),
    ("Dark stone", (0.42, 0.4, 0.39, 1), (0, 0, 0), 0.9, 0, 0, 1),
    ("Leyline runes", (0.8, 0.5, 1, 1), (1.2, 0.6, 2.0), 0.5, 0, 0, 0),
    ("Mana glow", (0.7, 0.3, 1, 1), (0.6, 0.2, 1.0), 1.0, 0, 1, 0),
]
nodes, geoms, index = [], [], {}


def node(name, parent, world, mesh=-1, skin=-1, scale=(1, 1, 1)):
    index[name] = len(nodes)
    nodes.append([name, -1 if parent is None else index[parent], mesh, skin, world, (0, 0, 0, 1), scale])


def geom(name, material, mesh, joint=None, shapes=(), colour=(1, 1, 1, 1)):
    geoms.append((name, material, mesh, joint, shapes, colour)); return len(geoms) - 1


CHUNK = geom("Stone chunk", 0, box())
node("Root", None, (0, 0, 0)); node("Hips", "Root", (0, 3.0, 0)); node("Chest", "Hips", (0, 4.3, 0))
node("Head", "Chest", (0, 5.2, 0))
for S, x in (("L", -1), ("R", 1)):
    node("Shoulder." + S, "Chest", (1.2 * x, 4.7, 0)); node("UpperArm." + S, "Shoulder." + S, (1.45 * x, 4.5, 0))
    node("Forearm." + S, "UpperArm." + S, (1.45 * x, 3.4, 0)); node("Hand." + S, "Forearm." + S, (1.45 * x, 2.3, 0))
for S, x in (("L", -1), ("R", 1)):
    node("Thigh." + S, "Hips", (0.55 * x, 2.95, 0)); node("Shin." + S, "Thigh." + S, (0.55 * x, 1.85, 0))
    node("Foot." + S, "Shin." + S, (0.55 * x, 0.7, 0))
node("Leyline core", "Chest", (0, 4.3, 0.62), geom("Leyline core crystal", 1, box(h=(0.22, 0.3, 0.12))))
PIECES = [("Hips", (0, 0, 0), (0.8, 0.45, 0.5), 0), ("Chest", (0, 0, 0), (1.0, 0.7, 0.55), 0),
          ("Head", (0, 0.05, 0), (0.45, 0.55, 0.45), 2)]
for S, x in (("L", -1), ("R", 1)):
    PIECES += [("Shoulder." + S, (0.05 * x, 0.05, 0), (0.42, 0.3, 0.45), 2), ("UpperArm." + S, (0, -0.55, 0), (0.27, 0.55, 0.27), 0),
               ("Forearm." + S, (0, -0.55, 0), (0.3, 0.55, 0.3), 0), ("Hand." + S, (0, -0.35, 0.05), (0.33, 0.35, 0.3), 2),
               ("Thigh." + S, (0, -0.55, 0), (0.38, 0.55, 0.38), 0), ("Shin." + S, (0, -0.575, 0), (0.33, 0.575, 0.33), 0),
               ("Foot." + S, (0, -0.35, 0.2), (0.38, 0.35, 0.6), 2)]
for j, (bone, c, h, m) in enumerate(PIECES):
    node(bone + " stone", bone, nodes[index[bone]][4], geom(bone + " stone", m, box(c, h), joint=j), skin=0)
node("Chest runes", "Chest", (0, 3.95, 0.56), geom("Chest runes", 3, box(h=(0.6, 0.05, 0.02))))
FRAGMENT = geom("Fragment stone", 2, box(h=(0.2, 0.28, 0.14)))
REST_RING = [ring(1.9, 30 * i, 0.7, -1.1) for i in range(12)]
for i in range(12): node("Fragment pivot %d" % i, "Chest", add(REST_RING[i], (0, 4.3, 0)), FRAGMENT)
ROCKS = [(x, y, z) for y in (5.4, 5.9) for z in (-0.3, 0.3) for x in (0.85, 1.35, 1.85)]
for i, p in enumerate(ROCKS): node("Barrage rock %d" % i, "Chest", p, CHUNK, scale=(0.5, 0.5, 0.5))
EMBER = geom("Rock ember", 4, box(h=(0.2, 0.2, 0.2)), colour=(1, 0.8, 1, 0.7))
for i, p in enumerate(ROCKS): node("Barrage ember %d" % i, "Root", p, EMBER, scale=(0, 0, 0))
GLOW = (0.8, 0.45, 1, 0.8)
wave = arc_band(0.85, 1.0, 55, 8)
node("Slam shockwave 0", "Root", (0, 0.05, 2.8), geom("Slam shockwave", 4, flat(*wave), colour=GLOW,
     shapes=[[(0, 0.5 * (k % 2), 0) for k in range(len(wave[0]))]]), scale=(0, 0, 0))
crack_p, crack_t, crack_d = [], [], []
for a in (-40, -20, 0, 20, 40):
    sn, cs, b = math.sin(math.radians(a)), math.cos(math.radians(a)), len(crack_p)
    crack_p += [(0.06 * cs, 0, -0.06 * sn), (-0.06 * cs, 0, 0.06 * sn), (4 * sn + 0.06 * cs, 0, 4 * cs - 0.06 * sn), (4 * sn - 0.06 * cs, 0, 4 * cs + 0.06 * sn)]
    crack_d += [(0, 0, 0)] * 2 + [(1.5 * sn, 0, 1.5 * cs)] * 2
    crack_t += [b, b + 1, b + 3, b, b + 3, b + 2]
node("Slam ground fracture 0", "Root", (0, 0.04, 2.2), geom("Slam ground fracture", 4, flat(crack_p, crack_t), colour=GLOW,
     shapes=[crack_d]), scale=(0, 0, 0))
seal = [(0, 0, 0)] + [ring(1.2, 45 * k, 0, 0) for k in range(8)]
seal = [(p[0], 0, p[1]) for p in seal]
node("Slam impact seal.0", "Root", (0, 0.03, 1.6), geom("Slam impact seal", 4, flat(seal, [t for k in range(8) for t in (0, k + 1, (k + 1) % 8 + 1)]),
     colour=GLOW, shapes=[[tuple(v / 3 for v in p) for p in seal]]), scale=(0, 0, 0))
MOTE = geom("Slam mote", 4, box(h=(0.3, 0.3, 0.3)), colour=GLOW)
for name, p in (("Slam debris 0", (0.7, 0.3, 2.4)), ("Slam ground spark 0", (-0.6, 0.1, 2.6)),
                ("Slam rising surge 0", (0, 0.2, 2.8)), ("Slam pressure mist 0", (0, 0.6, 2.2))):
    node(name, "Root", p, MOTE, scale=(0, 0, 0))


def local(name): n = nodes[index[name]]; return sub(n[4], nodes[n[1]][4]) if n[1] >= 0 else n[4]
def rot(name, degs): return (name, 1, [qx(d) for d in degs])
def pos(name, values): return (name, 0, values)
def scl(name, values): return (name, 2, [v if isinstance(v, tuple) else (v, v, v) for v in values])
def lift(name, values): return pos(name, [add(local(name), (0, v, 0)) for v in values])
def blend(name, values): return (name, 3, [(v,) for v in values])
def legs(bend):
    return [c for S in "LR" for c in (rot("Thigh." + S, [-b for b in bend]), rot("Shin." + S, [2 * b for b in bend]),
                                     rot("Foot." + S, [-b for b in bend]))]


WALK_T = [0.2 * k for k in range(9)]
STEP = [0.20, 0.08, 0, 0.01, 0.02, 0.04, 0.10, 0.25, 0.20]
SWING = [-5.5 * math.cos(math.pi * (k - 2) / 4) for k in range(9)]
SLAM_T = [0, 0.45, 0.8, 0.875, 0.95, 1.1, 1.7, 2.1, 2.6]
SLAM_BEND = [0, 0, 0, 15, 30, 30, 26, 15, 0]
SLAM_HIPS = [3.0 - 2.25 * (1 - math.cos(math.radians(b))) for b in SLAM_BEND]
FX_ON = [0, 0, 0, 0, 1, 1, 0.6, 0.2, 0]
BARRAGE_T = [0, 0.9, 1.3, 2.3, 4.2, 4.6, 5.6, 5.8]
BARRAGE_ARM = [0, -90, -90, -90, -100, -90, 0, 0]
RUPTURE_T = [0, 0.8, 1.6, 2.4, 3.2, 4.0, 4.6, 5.25]
CLIPS = [
    ("Idle", [0, 1, 2], [pos("Chest", [(0, 1.3, 0), (0, 1.33, 0), (0, 1.3, 0)]), rot("Head", [0, 2, 0])]),
    ("Walk", WALK_T, [rot("Thigh.L", SWING), rot("Thigh.R", [-a for a in SWING]), lift("Foot.L", STEP),
                      lift("Foot.R", STEP[4:8] + STEP[:5]), rot("UpperArm.L", [-0.8 * a for a in SWING]),
                      rot("UpperArm.R", [0.8 * a for a in SWING]),
                      pos("Hips", [(0, 3.0 + 0.01 * (1 - math.cos(math.pi * (k - 2) / 2)), 0) for k in range(9)])]),
    ("Slam", SLAM_T, [pos("Hips", [(0, y, 0) for y in SLAM_HIPS]), rot("Chest", [0, -10, -14, 15, 40, 40, 30, 12, 0]),
                      rot("UpperArm.L", [0, -150, -165, -110, -55, -55, -45, -15, 0]), rot("UpperArm.R", [0, -150, -165, -110, -55, -55, -45, -15, 0]),
                      scl("Slam shockwave 0", [0, 0, 0, 0, (2.2, 1, 2.2), (3.5, 1, 3.5), (9, 1, 9), (9.4, 1, 9.4), (9.6, 1, 9.6)]),
                      blend("Slam shockwave 0", FX_ON), blend("Slam ground fracture 0", [0, 0, 0, 0, 0, 0.5, 1, 1, 1]),
                      scl("Slam ground fracture 0", [0, 0, 0, 0, 0.5, 1, 1, 1, 1]), scl("Slam impact seal.0", [0, 0, 0, 0, 1, 1.2, 1.4, 1.4, 1.4]),
                      blend("Slam impact seal.0", [0, 0, 0, 0, 1, 0.6, 0, 0, 0]), scl("Slam debris 0", FX_ON),
                      scl("Slam ground spark 0", FX_ON), scl("Slam pressure mist 0", FX_ON), scl("Slam rising surge 0", FX_ON),
                      pos("Slam rising surge 0", [(0, y, 2.8) for y in (0.2, 0.2, 0.2, 0.2, 0.2, 0.8, 2.4, 2.8, 2.8)])] + legs(SLAM_BEND)),
    ("Death", [0, 2.6], [rot("Head", [0, 20])]),
    ("Barrage", BARRAGE_T, [rot("UpperArm.R", BARRAGE_ARM), rot("UpperArm.L", [0, 10, 10, 10, 10, 10, 0, 0])] +
     [scl("Barrage ember %d" % i, [0, 0, 1, 1, 1, 1, 0, 0]) for i in range(12)]),
    ("Rupture", RUPTURE_T, [rot("Chest", [0, -8, -8, 10, -5, 10, 5, 0])] +
     [rot("UpperArm." + S, [0, -110, -110, -60, -110, -60, -20, 0]) for S in "LR"]),
]
TRAILER = (0.95, 1.7, 9.0, 55.0, (0, 0, 2.8))


def write_asset():
    w = W().tag("LGAR").i(2).s("blank placeholder 1").i(len(MATERIALS))
    for name, rgba, emission, smooth, metal, transparent, mapping in MATERIALS:
        w.s(name).f(*rgba).f(*emission).f(smooth, metal).i(transparent, mapping)
    w.i(len(nodes))
    for n in nodes:
        w.s(n[0]).i(n[1], n[2], n[3]).f(*local(n[0])).f(*n[5]).f(*n[6])
    w.i(len(geoms))
    for name, material, (P, N, UV, T), joint, shapes, colour in geoms:
        w.s(name).i(material, len(P), len(T)).fs(P).fs(N).fs(UV).fs([colour] * len(P)).i(*T)
        w.i(0 if joint is None else 1)
        if joint is not None: w.i(*[joint, 0, 0, 0] * len(P)).f(*[1, 0, 0, 0] * len(P))
        w.i(len(shapes))
        for delta in shapes: w.fs(delta).fs([(0, 0, 0)] * len(P)).f(0)
    w.i(1).i(len(PIECES)).i(*[index[b + " stone"] for b, *_ in PIECES])
    w.f(*[1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1] * len(PIECES))
    w.i(len(CLIPS))
    for name, times, channels in CLIPS:
        w.s(name).i(len(times)).f(*times).i(len(channels))
        for target, path, keys in channels: w.i(index[target], path, len(keys[0])).fs(keys)
    w.f(*TRAILER[:4]).f(*TRAILER[4])
    save("guardian.lga.gz", gzip.compress(bytes(w.b), 9, mtime=0))


def mirrored(path, key):
    return (-key[0],) + tuple(key[1:]) if path == 0 else (key[0], -key[1], -key[2], key[3]) if path == 1 else key


def write_motion(filename, magic, name, times, channels):
    w = W().tag(magic).s(name).i(len(times)).f(*times).i(len(channels))
    for target, path, keys in channels: w.s(target).i(path, len(keys[0])).fs([mirrored(path, k) for k in keys])
    save(filename, bytes(w.b))


CHARGE_T = [0, 0.9, 1.05, 1.2, 1.35, 1.5, 1.65, 1.8, 1.95, 2.05, 2.45, 2.69, 3.2, 3.85]
THIGH_L = [0, 0, -8, -3, 4, 8, -8, -3, 4, 6, -45, 0, -2, 0]
THIGH_R = [0, 0, 4, 8, -8, -3, 4, 8, -8, -3, 4, 2, 1, 0]
BEAM_T = [0, 0.12, 1.0, 2.05, 2.15, 3.55, 3.87, 4.85]
ULT_T = [0, 0.8, 1.6, 4.25, 7.6, 9.0, 10.4, 12.2]


def fragment_path(i):
    rest, raised = REST_RING[i], add(REST_RING[i], (0, 2.6, 0))
    orbit = [ring(2.34, 30 * i + turn, 4.65, 1.15) for turn in (0, 30, 60)]
    return pos("Fragment pivot %d" % i, [rest, raised] + orbit + [raised, rest, rest])


def write_motions():
    write_motion("stonebreaker-charge-motion.bin", "GCH1", "Stonebreaker charge", CHARGE_T, [
        rot("Thigh.L", THIGH_L), rot("Thigh.R", THIGH_R),
        lift("Foot.L", [0, 0.02, 0.3, 0, 0.06, 0.1, 0.3, 0, 0.06, 0.12, 0.5, 0, 0.02, 0]),
        lift("Foot.R", [0, 0.02, 0.06, 0.1, 0.3, 0, 0.06, 0.1, 0.3, 0, 0.04, 0.03, 0.02, 0]),
        rot("Chest", [0, -8, 15, 15, 15, 15, 15, 15, 15, 15, -5, 10, 5, 0]),
        rot("UpperArm.L", [-0.7 * a for a in THIGH_L]), rot("UpperArm.R", [-0.7 * a for a in THIGH_R])])
    write_motion("core-beam-motion.bin", "GBM1", "Core beam", BEAM_T, [
        rot("Chest", [0, 0, -6, -10, 4, 4, 0, 0]), rot("UpperArm.L", [0, 0, 15, 25, 25, 25, 10, 0]),
        rot("UpperArm.R", [0, 0, 15, 25, 25, 25, 10, 0]), scl("Leyline core", [1, 1, 1.15, 1.3, 1.2, 1.2, 1, 1])])
    write_motion("ultimate-motion.bin", "GUM1", "Runic cataclysm", ULT_T, [fragment_path(i) for i in range(12)] + [
        rot("UpperArm.L", [0, -60, -140, -150, -150, -60, -20, 0]), rot("UpperArm.R", [0, -60, -140, -150, -150, -60, -20, 0]),
        scl("Leyline core", [1, 1.1, 1.2, 1.3, 1.3, 1.1, 1, 1])])
    w = W().tag("GSM1").i(2)
    no_turn = [qx(0)] * 5
    motions = [(1, [0, 0.4, 0.8, 1.2, WALK_T[-1]], [
                   (0, (0, 0, 0), range(0, 6), [(0, y, 0) for y in (0, 0.06, 0, -0.06, 0)], no_turn),
                   (1, (0, 0.7, -1.1), range(6, 12), [(0, 0, 0)] * 5, [qz(d) for d in (0, 3, 0, -3, 0)])]),
               (6, [0, 0.9, 2.05, 2.69, 3.85], [
                   (0, (0, 0, 0), range(12), [(0, 0, 0), (0, 0.1, -0.15), (0, 0.2, -0.45), (0, -0.15, 0.25), (0, 0, 0)], no_turn)])]
    for clip, times, groups in motions:
        w.i(clip, len(times)).f(*times).i(len(groups))
        for mode, pivot, members, offsets, turns in groups:
            w.i(mode).f(*mirrored(0, pivot)).i(len(members))
            for m in members: w.s("Fragment pivot %d" % m)
            w.fs([mirrored(0, o) + mirrored(1, q) for o, q in zip(offsets, turns)])
    save("stone-suspension.bin", bytes(w.b))


def write_barrage():
    upper = nodes[index["UpperArm.R"]][4]
    times = [round(0.1 * k, 4) for k in range(59)]
    arm = [(a,) for a in BARRAGE_ARM]
    hand = [add(upper, (0, -2.2 * math.cos(math.radians(a)), -2.2 * math.sin(math.radians(a))))
            for a, in (lerp_keys(BARRAGE_T, arm, t) for t in times)]
    w = W().tag("LGBR").i(1, 12)
    paths = []
    for i, rest in enumerate(ROCKS):
        fire = 1.3 + 0.9 * i / 11
        entry, out_end, recall, arrival = fire - 0.35, fire + 0.9, 4.2, 4.95 + 0.02 * i
        settle = arrival + 0.35
        w.i(index["Barrage rock %d" % i], index["Barrage ember %d" % i]).f(fire, out_end, recall, arrival, settle, entry, 0.26 + 0.01 * (i % 3))
        gather = add((1.45, 4.5, 2.2), ring(1.0, 30 * i, 0, 0.35))
        far = add((1.45, 4.2, 15.0), ring(1.2, 30 * i, 0, 0))
        keys = [(0, rest), (entry - 0.45, rest), (entry, gather), (fire, gather), (out_end, far), (recall, far),
                (arrival, add(rest, (0, 0.15, 0))), (settle, rest), (5.8, rest)]
        paths.append([lerp_keys([k[0] for k in keys], [k[1] for k in keys], t) for t in times])
    w.i(len(times)).f(*times).fs([upper] * len(times)).fs(hand)
    for p in paths: w.fs(p)
    save("barrage.bin", bytes(w.b))


def write_parts():
    w = W().tag("LGWP").i(1, 2)
    for P, N, UV, T in (box(h=(0.5, 1.0, 0.5)), box()): w.i(len(P), len(T)).fs(P).fs(N).fs(UV).i(*T)
    save("weapon-forged-parts.bin", bytes(w.b))


def png(rgba, size=8):
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    raw = b"".join(b"\0" + bytes(rgba) * size for _ in range(size))
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0)) + \
        chunk(b"IDAT", zlib.compress(raw, 9)) + chunk(b"IEND", b"")


GREY, NORMAL = (128, 128, 128, 255), (128, 128, 255, 255)
IMAGES = {"weathered-stone-basecolor.png": GREY, "weathered-stone-normal-unity.png": NORMAL,
          "weathered-stone-metallic.png": (0, 0, 0, 40), "weathered-stone-occlusion.png": (255, 255, 255, 255),
          "purple-mana-crystal-basecolor.png": GREY, "purple-mana-crystal-normal-unity.png": NORMAL,
          "leyline-forged-surfaces.png": GREY, "leyline-forged-normal.png": NORMAL, "leyline-forged-response.png": (0, 0, 0, 64),
          "leyline-forged-emission.png": (0, 0, 0, 255), "leyline-core-icon.png": GREY,
          "leyline-resonator-icon.png": GREY, "leyline-faultbreaker-icon.png": GREY}

ONE_SHOTS = ("rock_launch rock_recall slam_windup barrage_charge rupture_charge charge_windup beam_charge ultimate_form "
             "death_break death_crumble death_settle slam wave stomp charge_hit beam_start beam_end eruption_0 eruption_1 "
             "eruption_2 ground_warning orb_release orb_explosion magic_fizzle hammer_wave brand_attach brand_burst").split()
LOOPS = "core_hum charge_rush beam_loop beam_contact ultimate_charge".split()
VARIANTS = {"rock_hit": 3, "step": 5, "hit": 3, "bolt": 3, "bolt_hit": 3}


def wav(seconds, rate=22050):
    data = bytes(2 * int(rate * seconds))
    return b"RIFF" + struct.pack("<I", 36 + len(data)) + b"WAVEfmt " + \
        struct.pack("<IHHIIHH", 16, 1, 1, rate, rate * 2, 2, 16) + b"data" + struct.pack("<I", len(data)) + data


def write_media():
    for name, rgba in IMAGES.items(): save(name, png(rgba))
    os.makedirs(AUDIO, exist_ok=True)
    sounds = {n: 0.25 for n in ONE_SHOTS} | {n: 1.0 for n in LOOPS}
    sounds |= {"%s_%d" % (n, k): 0.25 for n, count in VARIANTS.items() for k in range(1, count + 1)}
    for name, seconds in sounds.items(): save(name + ".wav", wav(seconds), AUDIO)


if __name__ == "__main__":
    write_asset(); write_motions(); write_barrage(); write_parts(); write_media()
