#!/usr/bin/env python3
"""Writes the blank placeholder models the mod reads from embedded resources.

Kept out of the build. Run:  python3 tools/make_models.py [out-dir]
(default out-dir: src/Models beside this folder). Output is byte-for-byte reproducible (gzip mtime 0).

Formats, as the readers parse them (little-endian):
  <name>.skin.gz  (ModelSkin.Load)   int32 magic 0x54414532; int32 bone count; int32 mesh count;
                                     per bone: int32 byte length, UTF-8 name, 16 float32 row by row
                                     (the bind pose, i.e. the inverse of the bone's rest transform in
                                     model space); per mesh: (none here, mesh count 0).
  Kiryu.rigid.gz  (RigidModels.Load) int32 1413567025; int32 surface count; per surface: int32 byte
                                     length, UTF-8 key, int32 vertex count (0 here), no vertices.
  GiganTeeth.gz   (Gigan.BuildSaws)  int32 0x47545449; int32 loop count (0 here).

Skins carry bones only (names and plain rest transforms); no surface, so no geometry. Rest
transforms are laid out plainly in model space (y up, z forward, x right; left side = -x), each bone
turned to point at its child along the axis its caller treats as the bone's own (z for the rigs
that read restAxis = forward / pose by LookRotation along the segment, y for those that read
restAxis = up), with unit scale except where a caller reads a bone length from the rest z column.
"""
import gzip
import math
import os
import struct
import sys

# ---------------------------------------------------------------- vector helpers

def add(a, b): return (a[0] + b[0], a[1] + b[1], a[2] + b[2])
def sub(a, b): return (a[0] - b[0], a[1] - b[1], a[2] - b[2])
def mul(a, k): return (a[0] * k, a[1] * k, a[2] * k)
def dot(a, b): return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]
def cross(a, b): return (a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0])
def length(a): return math.sqrt(dot(a, a))
def norm(a):
    n = length(a)
    return mul(a, 1.0 / n) if n > 1e-9 else (0.0, 0.0, 1.0)
def lerp(a, b, t): return add(a, mul(sub(b, a), t))
def mirror(p): return (-p[0], p[1], p[2])

UP, FWD, BACK, DOWN = (0.0, 1.0, 0.0), (0.0, 0.0, 1.0), (0.0, 0.0, -1.0), (0.0, -1.0, 0.0)


def look(forward, up):
    """Axes (x, y, z) of the engine's LookRotation(forward, up)."""
    z = norm(forward)
    if length(cross(up, z)) < 1e-6:
        up = FWD if abs(z[1]) > 0.9 else UP
    x = norm(cross(up, z))
    y = cross(z, x)
    return x, y, z


class Model:
    def __init__(self, name):
        self.name = name
        self.bones = []          # (name, pos, (x, y, z) axes, (sx, sy, sz))

    def bone(self, name, pos, direction=FWD, hint=None, axis='z', scale=(1.0, 1.0, 1.0)):
        """A bone at pos pointing along direction on its own axis ('z' or 'y')."""
        if axis == 'z':
            axes = look(direction, hint or UP)
        else:
            d = norm(direction)
            f = hint or FWD
            f = sub(f, mul(d, dot(f, d)))
            if length(f) < 1e-6:
                f = sub(UP, mul(d, dot(UP, d)))
            axes = look(f, d)
        assert name not in [b[0] for b in self.bones], name
        self.bones.append((name, pos, axes, scale))

    def chain(self, names, points, axis='z', hint=None, tip=None, zlen=False):
        """Bone i at points[i] pointing at points[i+1]; the last one at tip, or on along the last step."""
        for i, n in enumerate(names):
            if i + 1 < len(points):
                nxt = points[i + 1]
            elif tip is not None:
                nxt = tip
            else:
                nxt = add(points[i], sub(points[i], points[i - 1]))
            d = sub(nxt, points[i])
            sc = (1.0, 1.0, length(d)) if zlen else (1.0, 1.0, 1.0)
            self.bone(n, points[i], d, hint, axis, sc)

    def bind_rows(self, b):
        """The inverse of the rest matrix [x*sx | y*sy | z*sz | p], as four rows."""
        _, p, (x, y, z), (sx, sy, sz) = b
        r0 = mul(x, 1.0 / sx); r1 = mul(y, 1.0 / sy); r2 = mul(z, 1.0 / sz)
        return [(r0[0], r0[1], r0[2], -dot(r0, p)), (r1[0], r1[1], r1[2], -dot(r1, p)),
                (r2[0], r2[1], r2[2], -dot(r2, p)), (0.0, 0.0, 0.0, 1.0)]

    def skin_bytes(self):
        out = [struct.pack('<iii', 0x54414532, len(self.bones), 0)]
        for b in self.bones:
            nb = b[0].encode('utf-8')
            out.append(struct.pack('<i', len(nb)) + nb)
            for row in self.bind_rows(b):
                out.append(struct.pack('<4f', *row))
        return b''.join(out)


def pts(a, b, n):
    """n points evenly from a to b."""
    return [lerp(a, b, i / (n - 1)) for i in range(n)]


def names(prefix, n, start=0):
    return [prefix + str(i) for i in range(start, start + n)]

# ---------------------------------------------------------------- shared layout data from src

# ApprovedRest.cs: resting neck (13 joints) and tail (14 joints) chains of the biped body.
APPROVED_NECK = [(0, 9.13970375, 2.98811555), (0, 9.31855488, 2.99739313), (0, 9.45817900, 3.03095269),
                 (0, 9.56309032, 3.08691311), (0, 9.63779800, 3.16339200), (0, 9.68681600, 3.25850773),
                 (0, 9.71465778, 3.37038000), (0, 9.72583485, 3.49712563), (0, 9.72486210, 3.63686466),
                 (0, 9.71624900, 3.78771448), (0, 9.70451000, 3.94779396), (0, 9.69415760, 4.11522150),
                 (0, 9.68970394, 4.28811550)]
APPROVED_TAIL = [(0, 4.18507147, -1.82392 - 0.8686490 * i) for i in range(14)]
# MutantRest (MutantPlateMeshes.cs): right arm shoulder, elbow, wrist, hand tip; right leg hip,
# knee, ankle, heel, toe; eye, mouth and jaw hinge relative to the skull.
M_ARM = [(1.209501, 9.353885, -0.235833), (2.09727, 7.563737, -0.248248), (2.632631, 6.768401, 0.851935),
         (3.036177, 6.168891, 1.681234)]
M_LEG = [(1.422344, 5.226687, -0.132805), (1.564619, 3.434689, 0.214405), (1.769564, 0.853095, -0.334413),
         (1.769564, 0.0, -0.334413), (1.769564, 0.0, 1.165587)]
M_EYE, M_MOUTH, M_HINGE = (0.651374, 0.161684, 1.897716), (0, 0.105392, 2.740877), (0, -0.215458, 0.700305)
# Biollante.MoveSteps.cs: the rest chain of each of her four vines, trunk, neck, head, jaw, head facing.
BI_VINE = [
    [(3.0076, 3.7359, 1.5232), (5.1687, 3.7359, 3.7275), (7.3298, 3.7359, 5.9318), (9.5586, 3.808, 8.0637), (11.996, 4.128, 9.9266), (14.5202, 4.9636, 11.4665), (16.4229, 6.7339, 13.0907), (17.3879, 9.2452, 14.5661), (17.6824, 12.1352, 15.5953), (17.6899, 14.6562, 17.3466), (17.0547, 16.2486, 19.8474)],
    [(-3.5244, 2.798, 1.2808), (-5.6735, 2.798, 3.4729), (-7.8226, 2.798, 5.6649), (-10.0474, 2.8789, 7.7756), (-12.4792, 3.2076, 9.6158), (-14.9829, 4.0703, 11.1395), (-16.8468, 5.857, 12.7593), (-17.7845, 8.3694, 14.2156), (-18.0702, 11.2438, 15.2399), (-18.0718, 13.7426, 16.9935), (-17.4333, 15.3141, 19.4859)],
    [(-1.7345, 2.5644, -2.904), (-4.5921, 2.5644, -2.904), (-7.4496, 2.5644, -2.904), (-10.3071, 2.5669, -2.9046), (-13.0295, 3.3158, -3.077), (-15.097, 5.2199, -3.4455), (-16.576, 7.6417, -3.7039), (-17.5253, 10.3234, -3.5268), (-17.887, 13.1454, -3.3003), (-18.3307, 15.875, -2.6258), (-18.7177, 18.1325, -0.9946)],
    [(2.2454, 2.4483, -3.6909), (5.0565, 2.4483, -3.6909), (7.8676, 2.4483, -3.6909), (10.6779, 2.4728, -3.6968), (13.3069, 3.3652, -3.8998), (15.2609, 5.3255, -4.2731), (16.6755, 7.7354, -4.4883), (17.5652, 10.388, -4.2964), (17.9018, 13.167, -4.0722), (18.347, 15.8431, -3.3768), (18.7206, 18.0407, -1.742)],
]
BI_TRUNK, BI_NECK, BI_HEAD, BI_JAW = (0, 3.12, 0), (0, 6.63, 0.39), (0, 10.9, 4.8), (0, 10.45, 5.3)
BI_HEAD_FWD = (0, -0.3917, 0.9201)

# ---------------------------------------------------------------- the models

def godzilla():
    # Behemoth*.cs. torso is posed LookRotation(body axis, dorsal), so its rest points up the body
    # with its y to the back; GodzillaJoint reads thigh, upper-arm and neck0 rest points through it.
    # RestScale(<side>UpperArm/Forearm).z is read as the segment length.
    m = Model("Godzilla")
    m.bone("torso", (0, 5.305072, -0.11032), UP, BACK)
    m.chain(names("neck", 13), APPROVED_NECK)
    head = (0, 9.68970394, 4.45)
    m.bone("head", head)
    m.bone("jaw", add(head, M_HINGE))
    m.chain(names("tail", 14), APPROVED_TAIL)
    for side, s in (("Left", -1), ("Right", 1)):
        f = (lambda p: p) if s > 0 else mirror
        leg = [f(p) for p in M_LEG]
        arm = [f(p) for p in M_ARM]
        m.chain([side + "Thigh", side + "Shin"], leg[:3], hint=FWD)
        m.bone(side + "Foot", leg[2], FWD)
        m.chain([side + "UpperArm", side + "Forearm"], arm[:3], hint=FWD, zlen=True)
        m.bone(side + "Hand", arm[2], sub(arm[3], arm[2]))
        m.bone(side + "Eye", add(head, f(M_EYE)))
    # Dorsal plates of the plate slots 0,1,2,3,4,5,7,9,11: 0..3 ride tail9, tail7, tail5, tail3,
    # the rest the torso. A plate stands along its own y (the tip is read along pt.up).
    for e in (0, 1, 2, 3):
        t = APPROVED_TAIL[9 - e * 2]
        m.bone("Dorsal%02d" % e, add(t, (0, 0.6, 0)), UP, BACK, axis='y')
    for e in (4, 5, 7, 9, 11):
        y = 5.6 + (e - 4) * 0.6
        m.bone("Dorsal%02d" % e, (0, y, -0.9), BACK, UP, axis='y')
    return m


def ghidorah():
    # Hydra.cs / Hydra.BeastPounce.cs. Model space is the torso's own frame (x right, y dorsal, z body axis):
    # GNeckBase/GTailBase are given body-local. Column 2 of the Thigh, Shin, Arm0 and Arm1 rests
    # carries the bone length (the primitive rig's 2.2, 2.2, 2.6, 3.0).
    m = Model("Ghidorah")
    m.bone("torso", (0, 0, 0))
    bases = [(-0.8361, 0.3864, 2.8189), (0.0, 0.8655, 3.1007), (0.8361, 0.3864, 2.8189)]
    for h in range(3):
        b = bases[h]
        neck = [add(b, (b[0] * 0.3 * i / 9, 0.35 * i, 0.35 * i)) for i in range(10)]
        m.chain(names("N%d_" % h, 10), neck)
        head = add(neck[9], (0, 0.3, 0.4))
        m.bone("H%d" % h, head)
        m.bone("J%d" % h, add(head, (0, -0.2, 0.3)))
        m.bone("E%dL" % h, add(head, (-0.25, 0.2, 0.5)))
        m.bone("E%dR" % h, add(head, (0.25, 0.2, 0.5)))
    tail_base = (0.0, -0.0823, -0.4679)
    step = 7.9196 / 10
    for pre, s in (("TL_", -1), ("TR_", 1)):
        tail = [add(tail_base, (s * 0.15 * i, 0, -step * i)) for i in range(10)]
        m.chain(names(pre, 10), tail)
    for pre, s in (("L", -1), ("R", 1)):
        hip = (s * 0.9, -0.5, 0.0)
        knee = add(hip, (0, -2.2, 0))
        foot = add(knee, (0, -2.2, 0))
        m.chain([pre + "Thigh", pre + "Shin"], [hip, knee, foot], hint=FWD, zlen=True)
        m.bone(pre + "Foot", foot)
        sh = (s * 1.0, 0.6, 1.6)
        el = add(sh, (s * 2.6, 0, 0))
        wr = add(el, (s * 3.0, 0, 0))
        m.chain([pre + "Arm0", pre + "Arm1"], [sh, el, wr], hint=UP, zlen=True)
        # digits (GDigit: length, root 0 wrist / 1 elbow / else shoulder), fanned back from the arm
        digits = [(4.951, 0), (7.221, 0), (7.188, 0), (6.916, 0), (4.971, 1), (5.639, 2), (3.845, 2)]
        for i, (ln, at) in enumerate(digits):
            root = wr if at == 0 else lerp(el, wr, 0.05) if at == 1 else sh
            ang = math.radians(20 + 20 * i)
            d = (s * math.cos(ang), 0, -math.sin(ang))
            m.bone(pre + "D%d" % i, root, d, UP, scale=(1.0, 1.0, ln))
    return m


def anguirus():
    # Leviathan.cs: body (CurvedPath, 10), neck (13), tail (14), head, jaw, four limbs. The eye
    # points EyeAt are read through the head's rest, so the head sits among them.
    m = Model("Anguirus")
    m.chain(names("body", 10), pts((0, 4.2, -2.6), (0, 4.6, 2.6), 10))
    m.chain(names("neck", 13), pts((0, 4.7, 2.9), (0, 5.3, 4.5), 13))
    head = (0.126, 5.4, 4.8)
    m.bone("head", head)
    m.bone("jaw", add(head, (0, -0.35, 0.45)))
    m.chain(names("tail", 14), pts((0, 4.0, -2.9), (0, 2.4, -11.0), 14))
    for side, s in (("Left", -1), ("Right", 1)):
        arm = [(s * 1.1, 4.0, 2.2), (s * 1.3, 2.3, 2.4), (s * 1.3, 0.6, 2.3), (s * 1.3, 0.0, 3.0)]
        leg = [(s * 1.0, 4.0, -2.2), (s * 1.2, 2.2, -1.8), (s * 1.2, 0.6, -2.3), (s * 1.2, 0.0, -1.6)]
        m.chain([side + "UpperArm", side + "Forearm"], arm[:3], hint=FWD)
        m.bone(side + "Hand", arm[2], sub(arm[3], arm[2]))
        m.chain([side + "Thigh", side + "Shin"], leg[:3], hint=FWD)
        m.bone(side + "Foot", leg[2], sub(leg[3], leg[2]))
    return m


def rodan():
    # Phoenix.cs: body (Path, PrimN 10), neck (13), tail (TerN 4), head, jaw, legs, eyes, wings
    # (four hand-fixed points a side). Body-frame constants RdShoulder, RdHip, RdJawAt, RdEyeAt,
    # RdTailFrom/RdTailLen and the trunk stations TZ place them.
    m = Model("Rodan")
    m.chain(names("body", 10), pts((0, 0, -2.0), (0, 0, 1.9), 10))
    m.chain(names("neck", 13), pts((0, 0.35, 2.1), (0, 0.9, 3.3), 13))
    head = (0, 1.0, 3.5)
    m.bone("head", head)
    m.bone("jaw", add(head, (0, -0.1199, 0.106)))
    m.chain(names("tail", 4), pts((0, 0.1, -3.1158), (0, 0.1, -6.0356), 4))
    for side, s in (("Left", -1), ("Right", 1)):
        hip = (s * 0.7455, -0.1885, -1.3032)
        leg = [hip, add(hip, (0, -1.2, 0.3)), add(hip, (0, -2.4, 0.0))]
        m.chain([side + "Thigh", side + "Shin"], leg, hint=FWD)
        m.bone(side + "Foot", leg[2])
        m.bone(side + "Eye", add(head, (s * 0.1977, 0.1253, 0.5377)))
        sh = (s * 1.1576, 0.2659, 2.0865)
        wing = [sh, (s * 3.2, 0.3, 1.6), (s * 5.0, 0.3, 1.8), (s * 8.5, 0.2, 0.8)]
        m.chain([side + "Wing%d" % k for k in range(4)], wing, hint=UP)
    return m


def mothra():
    # Mothra.ThinkDamage.cs MakeNames/MakeParents: bones run along their own y (restAxis = rest up).
    # Leg tips TipRest (left side; right mirrored), wing spans MoFwLen/MoHwLen.
    m = Model("Mothra")
    Y = 'y'
    m.bone("Thorax", (0, 0, 0), FWD, UP, Y)
    head = (0, 0.1, 0.9)
    m.bone("Head", head, FWD, UP, Y)
    m.bone("AntL", add(head, (-0.15, 0.2, 0.15)), (-0.3, 0.6, 0.7), UP, Y)
    m.bone("AntR", add(head, (0.15, 0.2, 0.15)), (0.3, 0.6, 0.7), UP, Y)
    abd = [(0, -0.05, -0.6), (0, -0.1, -1.2), (0, -0.15, -1.8), (0, -0.2, -2.3), (0, -0.25, -2.7)]
    m.chain(["Abd0", "Abd1", "Abd2", "Abd3", "Stinger"], abd, axis=Y, hint=UP)
    tips = [(-0.368, -2.849, 2.203), (-0.278, -1.527, 1.938), (-0.557, -2.594, -2.529)]
    roots_z = [0.5, 0.1, -0.3]
    for p in range(3):
        for s, sd in ((0, "L"), (1, "R")):
            tip = tips[p] if s == 0 else mirror(tips[p])
            root = (-0.3 if s == 0 else 0.3, -0.3, roots_z[p])
            out = -0.6 if s == 0 else 0.6
            joints = [add(lerp(root, tip, k * 0.25), (out * math.sin(math.pi * k * 0.25), 0, 0)) for k in range(4)]
            m.chain(["Leg%d%s%d" % (p + 1, sd, j) for j in range(4)], joints, axis=Y, hint=FWD, tip=tip)
    for pre, s in (("FWL", -1), ("FWR", 1)):
        m.chain(names(pre, 3), [(s * 0.35, 0.25, 0.4), (s * 4.0, 0.35, 0.6), (s * 13.6, 0.4, 0.5)], axis=Y, hint=FWD)
    for pre, s in (("HWL", -1), ("HWR", 1)):
        m.chain(names(pre, 2), [(s * 0.3, 0.2, -0.2), (s * 2.9, 0.2, -0.9)], axis=Y, hint=FWD)
    return m


# Gigan's bone names: Gigan.cs gives the indices (Pelvis 0 .. Tail0 18, TailN 9, BoneN 27) but its
# BoneName and Parent arrays are not in the first commit; these names are the index constants'.
GIGAN_NAMES = ["Pelvis", "Chest", "Neck", "Head", "Jaw", "SailL", "SailM", "SailR", "ArmL", "ForearmL", "ArmR",
               "ForearmR", "ThighL", "ShinL", "FootL", "ThighR", "ShinR", "FootR"] + names("Tail", 9)
GIGAN_PARENT = [-1, 0, 1, 2, 3, 1, 1, 1, 1, 8, 1, 10, 0, 12, 13, 0, 15, 16, 0, 18, 19, 20, 21, 22, 23, 24, 25]


def gigan(name):
    # Gigan.ModelPose.cs: bones run along their own y (restAxis = rest up); Pelvis' rest head is its height
    # over the ground; the legs are consecutive thigh, shin, foot; GiAnkle 1.018.
    m = Model(name)
    P = {
        "Pelvis": (0, 4.0, 0), "Chest": (0, 5.6, 0.1), "Neck": (0, 7.0, 0.3), "Head": (0, 7.6, 0.5),
        "Jaw": (0, 7.45, 0.9), "SailL": (-0.6, 6.4, -0.6), "SailM": (0, 6.6, -0.7), "SailR": (0.6, 6.4, -0.6),
        "ArmL": (-1.0, 6.6, 0.0), "ForearmL": (-1.4, 5.0, 0.2), "ArmR": (1.0, 6.6, 0.0), "ForearmR": (1.4, 5.0, 0.2),
        "ThighL": (-0.7, 3.9, 0.0), "ShinL": (-0.8, 2.4, 0.3), "FootL": (-0.8, 1.018, 0.0),
        "ThighR": (0.7, 3.9, 0.0), "ShinR": (0.8, 2.4, 0.3), "FootR": (0.8, 1.018, 0.0),
    }
    for i in range(9):
        P["Tail%d" % i] = (0, 3.8 - 0.25 * i, -0.6 - 0.7 * i)
    ends = {"Head": (0, 7.8, 1.4), "Jaw": (0, 7.2, 1.6), "SailL": (-1.4, 7.6, -1.4), "SailM": (0, 8.0, -1.6),
            "SailR": (1.4, 7.6, -1.4), "ForearmL": (-1.5, 3.2, 1.2), "ForearmR": (1.5, 3.2, 1.2),
            "FootL": (-0.8, 0.0, 0.9), "FootR": (0.8, 0.0, 0.9), "Tail8": (0, 1.3, -6.9)}
    child = {}
    for i, p in enumerate(GIGAN_PARENT):
        if p >= 0 and GIGAN_NAMES[p] not in child:
            child[GIGAN_NAMES[p]] = GIGAN_NAMES[i]
    for n in GIGAN_NAMES:
        to = ends[n] if n in ends else P[child[n]]
        m.bone(n, P[n], sub(to, P[n]), FWD, 'y')
    return m


def space_godzilla():
    # SpaceGodzilla.CrystalShield.cs MakeNames/MakeParents: bones run along their own z (restAxis = forward);
    # Crown's tip is read SgCrownLen along its axis.
    m = Model("SpaceGodzilla")
    spine = [(0, 4.4, 0), (0, 5.4, 0.1), (0, 6.6, 0.2), (0, 8.0, 0.4), (0, 8.8, 0.8)]
    m.chain(["Hips", "Spine", "Chest", "Neck"], spine, hint=BACK)
    m.bone("Head", spine[4], FWD)
    m.bone("Jaw", (0, 8.6, 1.2), (0, -0.3, 1))
    m.bone("Crown", (0, 9.3, 0.7), (0, 1, -0.3), FWD)
    for s, sd in ((-1, "L"), (1, "R")):
        arm = [(s * 1.1, 7.6, 0.3), (s * 1.9, 6.2, 0.4), (s * 2.3, 5.0, 0.9), (s * 2.5, 4.4, 1.5)]
        m.chain(["Arm%s0" % sd, "Arm%s1" % sd, "Hand%s" % sd], arm[:3], hint=FWD, tip=arm[3])
        leg = [(s * 1.0, 4.3, 0.0), (s * 1.1, 2.3, 0.4), (s * 1.2, 0.7, -0.1)]
        m.chain(["Leg%s0" % sd, "Leg%s1" % sd], leg, hint=FWD)
        m.bone("Foot%s" % sd, leg[2], (0, -0.5, 1))
    m.chain(names("T", 12), [(0, 3.8 - 0.2 * i, -1.0 - 0.8 * i) for i in range(12)])
    m.bone("ShL", (-1.3, 7.9, -0.3), (-0.5, 1, -0.3), FWD)
    m.bone("ShR", (1.3, 7.9, -0.3), (0.5, 1, -0.3), FWD)
    for i, p in enumerate([(0, 5.6, -0.9), (0, 6.0, -1.0), (0, 7.0, -0.9)]):
        m.bone("Sail%d" % i, p, (0, 1, -1), FWD)
    return m


ORGA_NAMES = ["Pelvis", "Thorax", "Neck", "Skull", "Mandible", "ArmL", "ForearmL", "HandL", "ArmR", "ForearmR",
              "HandR", "ThighL", "ShinL", "FootL", "ThighR", "ShinR", "FootR", "Tail0", "Tail1", "Tail2", "Tail3",
              "Tail4"]


def orga(name):
    # Orga.Fields.cs BoneName/Parent; bones run along their own y (restAxis = rest up); Pelvis' rest
    # head is its height over the ground; the eye fallback (+-1.52, 10.56, 6.01) sits by the skull.
    m = Model(name)
    P = {"Pelvis": (0, 5.0, 0), "Thorax": (0, 7.0, 1.0), "Neck": (0, 9.2, 2.8), "Skull": (0, 10.3, 4.2),
         "Mandible": (0, 9.8, 5.2),
         "ThighL": (-1.2, 5.0, 0), "ShinL": (-1.4, 2.8, 0.6), "FootL": (-1.5, 0.8, 0.0),
         "ThighR": (1.2, 5.0, 0), "ShinR": (1.4, 2.8, 0.6), "FootR": (1.5, 0.8, 0.0),
         "ArmL": (-2.0, 8.6, 1.8), "ForearmL": (-2.6, 6.2, 2.2), "HandL": (-2.8, 4.0, 3.0),
         "ArmR": (2.0, 8.6, 1.8), "ForearmR": (2.6, 6.2, 2.2), "HandR": (2.8, 4.0, 3.0),
         "Tail0": (0, 4.6, -1.2), "Tail1": (0, 4.0, -3.0), "Tail2": (0, 3.2, -4.8), "Tail3": (0, 2.4, -6.4),
         "Tail4": (0, 1.6, -7.8)}
    to = {"Pelvis": P["Thorax"], "Thorax": P["Neck"], "Neck": P["Skull"], "Skull": (0, 10.6, 6.4),
          "Mandible": (0, 9.4, 6.6), "ArmL": P["ForearmL"], "ForearmL": P["HandL"], "HandL": (-3.0, 3.0, 3.8),
          "ArmR": P["ForearmR"], "ForearmR": P["HandR"], "HandR": (3.0, 3.0, 3.8),
          "ThighL": P["ShinL"], "ShinL": P["FootL"], "FootL": (-1.5, 0.0, 1.6),
          "ThighR": P["ShinR"], "ShinR": P["FootR"], "FootR": (1.5, 0.0, 1.6),
          "Tail0": P["Tail1"], "Tail1": P["Tail2"], "Tail2": P["Tail3"], "Tail3": P["Tail4"], "Tail4": (0, 0.9, -9.0)}
    for n in ORGA_NAMES:
        m.bone(n, P[n], sub(to[n], P[n]), FWD, 'y')
    return m


def orga_plates():
    # Orga.DnaMutations.cs: the plate graft, Dorsal00 (back, fallback (0, 1.2, -9.3)) to Dorsal11 (front,
    # fallback (0, 10.8, 0.6)); LightPlate drives twelve plate slots.
    m = Model("OrgaPlates")
    back, front = (0, 1.2, -9.3), (0, 10.8, 0.6)
    along = norm(sub(front, back))
    out = norm(cross((1, 0, 0), along))
    for i in range(12):
        m.bone("Dorsal%02d" % i, lerp(back, front, i / 11), out, along, 'y')
    return m


def orga_shell():
    # Orga.DnaMutations.cs: the shell graft is posed bone by bone along a path, but no caller names a bone.
    return Model("OrgaShell")


def orga_wings():
    # Orga.DnaMutations.cs PoseRodanWings: LeftWing0/RightWing0 are read (fallbacks (-+1, 9, 0)); the names
    # hold "Wing" and start "Left" for the left side, as on Rodan.
    m = Model("OrgaWings")
    for side, s in (("Left", -1), ("Right", 1)):
        wing = [(s * 1.0, 9.0, 0.0), (s * 3.0, 9.2, -0.5), (s * 5.0, 9.2, -0.3), (s * 8.0, 9.0, -1.3)]
        m.chain([side + "Wing%d" % k for k in range(4)], wing, hint=UP)
    return m


def vine_chain(m, prefix, p):
    """A vine: bones <prefix>0..9 along the chain, <prefix>10 the head at its tip, <prefix>jaw."""
    m.chain([prefix + str(i) for i in range(10)], p[:11])
    d = norm(sub(p[10], p[9]))
    m.bone(prefix + "10", p[10], d)
    _, up, _ = look(d, UP)
    m.bone(prefix + "jaw", add(add(p[10], mul(d, 0.6)), mul(up, -0.4)), d)


def biollante():
    # Biollante.3/.4/.8/_1_anatomy/_2_vines.cs: Root, Trunk, Neck, Head, Jaw and the four vines
    # V<k>_0..10 (10 the head) with V<k>_jaw, laid on BiVine.
    m = Model("Biollante")
    m.bone("Root", (0, 0, 0))
    m.bone("Trunk", BI_TRUNK, sub(BI_NECK, BI_TRUNK), FWD)
    m.bone("Neck", BI_NECK, sub(BI_HEAD, BI_NECK), FWD)
    m.bone("Head", BI_HEAD, BI_HEAD_FWD)
    m.bone("Jaw", BI_JAW, BI_HEAD_FWD)
    for k in range(4):
        vine_chain(m, "V%d_" % k, BI_VINE[k])
    return m


def biollante_vine():
    # Biollante.Anatomy.cs LayGrowth: W_0..W_9 stem, W_10 head, W_jaw. The stem is stretched
    # against segRest[1], the lengths of BiVine[1], so it is laid on that vine.
    m = Model("BiollanteVine")
    vine_chain(m, "W_", BI_VINE[1])
    return m


def biollante_tendril():
    # Biollante.Anatomy.cs LayLimb and Orga.BraceVines.cs: T_0..T_10 (T_10 the tip, kept relative to T_9);
    # Orga reads the rest spans T_i..T_i+1.
    m = Model("BiollanteTendril")
    m.chain(names("T_", 11), BI_VINE[1])
    return m


# Destoroyah.Wrestle.cs: the bone and parent lists of each form (DeRig takes every listed name).
DE_FORMS = {
    "DestoroyahPerfect": (
        ["Pelvis", "Spine", "Chest", "Neck", "Head", "Jaw", "ArmL0", "ArmL1", "HandL", "WingL0", "WingL1", "WingL2", "ArmR0", "ArmR1", "HandR", "WingR0", "WingR1", "WingR2", "HindL0", "HindL1", "HindR0", "HindR1", "T0", "T1", "T2", "T3", "T4", "T5", "T6", "T7", "ThighL", "ShinL", "FootL", "ThighR", "ShinR", "FootR"],
        ["", "Pelvis", "Spine", "Chest", "Neck", "Head", "Chest", "ArmL0", "ArmL1", "Chest", "WingL0", "WingL1", "Chest", "ArmR0", "ArmR1", "Chest", "WingR0", "WingR1", "Spine", "HindL0", "Spine", "HindR0", "Pelvis", "T0", "T1", "T2", "T3", "T4", "T5", "T6", "Pelvis", "ThighL", "ShinL", "Pelvis", "ThighR", "ShinR"]),
    "DestoroyahFlying": (
        ["Pelvis", "Spine", "Chest", "Neck", "Head", "Jaw", "WingL0", "WingL1", "WingL2", "Leg1L0", "Leg1L1", "Leg2L0", "Leg2L1", "Leg3L0", "Leg3L1", "Leg4L0", "Leg4L1", "WingR0", "WingR1", "WingR2", "Leg1R0", "Leg1R1", "Leg2R0", "Leg2R1", "Leg3R0", "Leg3R1", "Leg4R0", "Leg4R1", "HindL0", "HindL1", "HindR0", "HindR1", "T0", "T1", "T2", "T3", "T4", "T5"],
        ["", "Pelvis", "Spine", "Chest", "Neck", "Head", "Chest", "WingL0", "WingL1", "Chest", "Leg1L0", "Chest", "Leg2L0", "Chest", "Leg3L0", "Chest", "Leg4L0", "Chest", "WingR0", "WingR1", "Chest", "Leg1R0", "Chest", "Leg2R0", "Chest", "Leg3R0", "Chest", "Leg4R0", "Spine", "HindL0", "Spine", "HindR0", "Pelvis", "T0", "T1", "T2", "T3", "T4"]),
    "DestoroyahAggregate": (
        ["Pelvis", "Spine", "Chest", "Neck", "Head", "Jaw", "ScyR0", "ScyR1", "ScyR2", "ScyL0", "ScyL1", "ScyL2", "T0", "T1", "T2", "T3", "T4", "T5", "Leg1R0", "Leg1R1", "Leg2R0", "Leg2R1", "Leg3R0", "Leg3R1", "Leg4R0", "Leg4R1", "Leg1L0", "Leg1L1", "Leg2L0", "Leg2L1", "Leg3L0", "Leg3L1", "Leg4L0", "Leg4L1"],
        ["", "Pelvis", "Spine", "Chest", "Neck", "Head", "Chest", "ScyR0", "ScyR1", "Chest", "ScyL0", "ScyL1", "Pelvis", "T0", "T1", "T2", "T3", "T4", "Pelvis", "Leg1R0", "Pelvis", "Leg2R0", "Pelvis", "Leg3R0", "Pelvis", "Leg4R0", "Pelvis", "Leg1L0", "Pelvis", "Leg2L0", "Pelvis", "Leg3L0", "Pelvis", "Leg4L0"]),
    "DestoroyahCrawl": (
        ["Body", "Fore", "T0", "T1", "T2", "Leg1R0", "Leg1R1", "Leg2R0", "Leg2R1", "Leg3R0", "Leg3R1", "Leg4R0", "Leg4R1", "Leg1L0", "Leg1L1", "Leg2L0", "Leg2L1", "Leg3L0", "Leg3L1", "Leg4L0", "Leg4L1"],
        ["", "Body", "Fore", "T0", "T1", "Body", "Leg1R0", "Body", "Leg2R0", "Body", "Leg3R0", "Body", "Leg4R0", "Body", "Leg1L0", "Body", "Leg2L0", "Body", "Leg3L0", "Body", "Leg4L0"]),
}


def de_positions(form):
    """Plain rest heads per form (rig space: y up, z forward); bones run along their own z."""
    P = {}
    def side(n, s):
        # the side letter is the last "L" of the name (Leg1L0 -> Leg1R0)
        i = n.rfind("L")
        return n[:i] + "R" + n[i + 1:] if s > 0 else n
    if form == "DestoroyahPerfect":
        P.update({"Pelvis": (0, 5.0, 0), "Spine": (0, 6.5, 0.2), "Chest": (0, 8.0, 0.5), "Neck": (0, 9.5, 1.0),
                  "Head": (0, 10.5, 1.6), "Jaw": (0, 10.2, 2.2)})
        for s in (-1, 1):
            for n, p in (("ArmL0", (1.4, 8.6, 0.8)), ("ArmL1", (2.2, 7.0, 1.2)), ("HandL", (2.6, 5.6, 1.9)),
                         ("WingL0", (0.8, 9.0, -0.8)), ("WingL1", (3.5, 10.5, -1.6)), ("WingL2", (6.5, 11.5, -2.0)),
                         ("HindL0", (0.6, 7.0, -0.9)), ("HindL1", (2.0, 6.2, -1.8)),
                         ("ThighL", (1.1, 5.0, 0.0)), ("ShinL", (1.3, 2.8, 0.6)), ("FootL", (1.4, 0.8, 0.0))):
                P[side(n, s)] = (s * p[0], p[1], p[2])
        for i in range(8):
            P["T%d" % i] = (0, 4.5 - 0.3 * i, -1.0 - 1.0 * i)
    elif form == "DestoroyahFlying":
        P.update({"Pelvis": (0, 0, -0.5), "Spine": (0, 0, 0), "Chest": (0, 0.05, 0.5), "Neck": (0, 0.1, 0.9),
                  "Head": (0, 0.15, 1.2), "Jaw": (0, 0.05, 1.45)})
        for s in (-1, 1):
            for n, p in (("WingL0", (0.3, 0.2, 0.5)), ("WingL1", (1.3, 0.3, 0.3)), ("WingL2", (2.3, 0.3, 0.0)),
                         ("HindL0", (0.25, 0.15, -0.3)), ("HindL1", (1.0, 0.2, -0.8))):
                P[side(n, s)] = (s * p[0], p[1], p[2])
            for k in range(4):
                z = 0.6 - 0.25 * k
                P[side("Leg%dL0" % (k + 1), s)] = (s * 0.2, -0.15, z)
                P[side("Leg%dL1" % (k + 1), s)] = (s * 0.35, -0.45, z - 0.1)
        for i in range(6):
            P["T%d" % i] = (0, 0, -0.9 - 0.4 * i)
    elif form == "DestoroyahAggregate":
        P.update({"Pelvis": (0, 3.0, 0), "Spine": (0, 3.1, 0.6), "Chest": (0, 3.2, 1.2), "Neck": (0, 3.3, 1.8),
                  "Head": (0, 3.4, 2.3), "Jaw": (0, 3.2, 2.7)})
        for s in (-1, 1):
            for n, p in (("ScyL0", (1.0, 3.3, 1.4)), ("ScyL1", (1.6, 3.9, 2.2)), ("ScyL2", (1.8, 3.5, 3.2))):
                P[side(n, s)] = (s * p[0], p[1], p[2])
            for k in range(4):
                z = 0.6 - 0.4 * k
                P[side("Leg%dL0" % (k + 1), s)] = (s * 0.6, 2.9, z)
                P[side("Leg%dL1" % (k + 1), s)] = (s * 1.4, 2.5, z - 0.1)
        for i in range(6):
            P["T%d" % i] = (0, 2.9 - 0.15 * i, -0.6 - 0.5 * i)
    else:
        P.update({"Body": (0, 0.3, 0), "Fore": (0, 0.33, 0.5)})
        for i in range(3):
            P["T%d" % i] = (0, 0.3, -0.4 - 0.3 * i)
        for s in (-1, 1):
            for k in range(4):
                z = 0.35 - 0.2 * k
                P[side("Leg%dL0" % (k + 1), s)] = (s * 0.2, 0.28, z)
                P[side("Leg%dL1" % (k + 1), s)] = (s * 0.4, 0.18, z - 0.05)
    return P


def destoroyah(form):
    bones, parents = DE_FORMS[form]
    P = de_positions(form)
    m = Model(form)
    for i, n in enumerate(bones):
        kids = [bones[j] for j in range(len(bones)) if parents[j] == n]
        # Point at the first child in the bone's own chain (same stem), else at any child, else on
        # along the step from the parent.
        stem = n.rstrip("0123456789")
        same = [k for k in kids if k.rstrip("0123456789") == stem]
        if same or kids:
            d = sub(P[(same or kids)[0]], P[n])
        elif parents[i]:
            d = sub(P[n], P[parents[i]])
        else:
            d = FWD
        m.bone(n, P[n], d, UP if abs(norm(d)[1]) < 0.9 else FWD)
    return m


def mutant_jaw():
    # MutantPlateMeshes.cs MutantHeadPose: "skull" and "jaw" (the jaw is re-hung on the skull at
    # MutantRest.Hinge).
    m = Model("MutantJaw")
    m.bone("skull", (0, 0, 0))
    m.bone("jaw", M_HINGE)
    return m


SKINS = [godzilla, ghidorah, anguirus, rodan, mothra, lambda: gigan("Gigan"), lambda: gigan("GiganSaw"),
         space_godzilla, lambda: orga("Orga"), lambda: orga("OrgaGape"), orga_plates, orga_shell, orga_wings,
         biollante, biollante_vine, biollante_tendril] + [lambda f=f: destoroyah(f) for f in DE_FORMS] + [mutant_jaw]

# Mechanoid.cs BuildKiryu: every key it applies; the tail cuffs tail0..tail22 (23 cuffs, one per
# KiryuRest.TailLengths entry, laid at i/23 along the tail by UpdateKiryuTail).
KIRYU_KEYS = (["pelvis", "torso", "head", "jaw", "neck", "pack", "core", "tip"]
              + [s + k for s in ("L", "R") for k in ("upper", "fore", "hand", "thigh", "shin", "foot", "pod", "door", "blade")]
              + ["eyeL", "eyeR"] + names("tail", 23))


def rigid_bytes(keys):
    out = [struct.pack('<ii', 1413567025, len(keys))]
    for k in keys:
        kb = k.encode('utf-8')
        out.append(struct.pack('<i', len(kb)) + kb + struct.pack('<i', 0))
    return b''.join(out)


def teeth_bytes():
    return struct.pack('<ii', 0x47545449, 0)


def write(path, data):
    with open(path, 'wb') as f:
        with gzip.GzipFile(filename='', mode='wb', fileobj=f, mtime=0, compresslevel=9) as g:
            g.write(data)


def main():
    out = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "Models")
    os.makedirs(out, exist_ok=True)
    for make in SKINS:
        m = make()
        write(os.path.join(out, m.name + ".skin.gz"), m.skin_bytes())
        print("%-22s %3d bones" % (m.name + ".skin.gz", len(m.bones)))
    write(os.path.join(out, "Kiryu.rigid.gz"), rigid_bytes(KIRYU_KEYS))
    print("%-22s %3d keys" % ("Kiryu.rigid.gz", len(KIRYU_KEYS)))
    write(os.path.join(out, "GiganTeeth.gz"), teeth_bytes())
    print("%-22s   0 loops" % "GiganTeeth.gz")


if __name__ == "__main__":
    main()
