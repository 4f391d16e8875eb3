using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Silk: a thrown ball of web. On a giant it cocoons the part it struck; on
    // anything smaller it drops a sheet over the ground and holds what it
    // caught. Webs fray, fall with gravity and tear.
    //
    // A web is a set of nodes and springs, stepped every frame and drawn by our
    // own meshes. Nodes may PIN to a moving point (the struck part, a unit, the
    // mouth), so the web follows what it holds.
    //
    // Everything is defensive: a target may die or be torn down mid-flight.
    internal sealed class Silk : MonoBehaviour
    {
        private static Silk inst;
        internal static Silk Host
        {
            get
            {
                // Created lazily and kept across scene loads. Entry points that only read or end
                // state check inst instead, so they never create the host.
                if (inst == null)
                {
                    // Materials must exist before the renderers below take them.
                    Mats.Init();
                    GameObject go = new GameObject("TAE_Silk");
                    DontDestroyOnLoad(go); inst = go.AddComponent<Silk>();
                    inst.coreMesh = NewMesh();
                    inst.glowMesh = NewMesh();
                    // The silk core draws alpha-blended and the sheen additive, each from its own
                    // mesh rebuilt every frame.
                    Sub(go, "silk", inst.coreMesh, Mats.Alpha);
                    Sub(go, "sheen", inst.glowMesh, Mats.Add);
                }
                return inst;
            }
        }
        private static Mesh NewMesh()
        {
            // Marked dynamic because it is rebuilt every frame. Hidden and unsaved, so OnDestroy
            // destroys it by hand.
            Mesh m = new Mesh(); m.MarkDynamic(); m.hideFlags = HideFlags.HideAndDontSave; return m;
        }
        private static void Sub(GameObject parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = mat; Fx.NoShadow(r);
        }

        private Mesh coreMesh, glowMesh;
        private readonly List<Shot> shots = new List<Shot>();
        private readonly List<Bond> bonds = new List<Bond>();
        private readonly List<Net> nets = new List<Net>();
        private readonly List<SilkThread> threads = new List<SilkThread>();
        private readonly MB core = new MB(), glow = new MB();
        private static readonly Vector3 Gravity = new Vector3(0f, -14f, 0f);

        // Script-driven threads: the caller moves the points, we draw them.
        internal static SilkThread NewThread(float width, int points = 2)
        {
            SilkThread t = new SilkThread { width = width }; t.positionCount = points;
            Host.threads.Add(t); return t;
        }

        // The thread ends here. It stops being drawn at once, then it falls and
        // tears like the rest.
        internal static void Drop(SilkThread t)
        {
            // gone is set first, so the thread stops drawing and a second Drop returns at once,
            // even when no host exists.
            if (t == null || t.gone) return; t.gone = true;
            if (inst == null) return; inst.threads.Remove(t);
            // At most 24 points become nodes. A thread with fewer than two points leaves nothing
            // to fall.
            int n = Mathf.Min(t.positionCount, 24); if (n < 2) return;
            Net net = new Net { life = 1.6f, damp = 0.96f, scale = t.width * 5f };
            int prev = net.Node(t.pts[0]);
            for (int i = 1; i < n; i++)
            {
                int cur = net.Node(t.pts[i]); net.Link(prev, cur, t.width, 1.02f); prev = cur;
            }
            net.floor = Fx3D.Floor(t.pts[0] + Vector3.up * 4f);
            // Fading begins at once and as torn, so some links are cut as it falls. It is gone 1.4
            // s later.
            net.Let(true, 1.4f); inst.nets.Add(net);
        }

        internal enum Part { Mouth, Arms, Legs, Wings }
        internal static bool Bound(UnitRef t)
        {
            if (inst == null || t == null) return false;
            for (int i = 0; i < inst.bonds.Count; i++) if (inst.bonds[i].t == t) return true;
            return false;
        }
        // THIS member, not merely the unit. Mouth, legs and wings cocoon three
        // members of one body, so "already webbed" must mean the member that
        // was struck.
        internal static bool Bound(UnitRef t, Part part)
        {
            if (inst == null || t == null) return false;
            for (int i = 0; i < inst.bonds.Count; i++)
                if (inst.bonds[i].t == t && inst.bonds[i].part == part) return true;
            return false;
        }
        // Which member a web would strike, and where it aims.
        internal static Part Pick(UnitRef t, out Func<Vector3> at)
        {
            // side is rolled once, so every aim from this pick stays on one flank. The aim
            // delegates re-evaluate on each call and follow the unit. The checks below run in
            // order, and a unit with several of these fields set takes the first match.
            float r = UnityEngine.Random.value;
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            Func<Vector3> right = () => Vector3.Cross(Vector3.up, KaijuOps.Facing(t));
            Func<Vector3> mouth = () => Behemoth.Aim(t) + KaijuOps.Facing(t) * (KaijuOps.Girth(t) * 0.8f)
                                    + right() * (side * KaijuOps.Girth(t) * 0.8f) + Vector3.up * (0.6f * KaijuOps.ScaleOf(t));
            Func<Vector3> foot = () => Behemoth.Foot(t) + right() * (side * KaijuOps.Girth(t) * 0.5f)
                                    + Vector3.up * (2.2f * KaijuOps.ScaleOf(t));
            Func<Vector3> flank = () => Behemoth.Aim(t) + right() * (side * KaijuOps.Girth(t) * 1.9f)
                                    + Vector3.up * (1f * KaijuOps.ScaleOf(t));
            // A hydra is struck below a head or on a wing.
            if (t.hydra != null)
            {
                if (r < 0.6f)
                {
                    at = () => { Vector3 h = t.hydra.HeadPoint(t.hydra.AnyHead()); return h - Vector3.up * (1.2f * t.hydra.Scale); }; return Part.Mouth;
                }
                at = flank; return Part.Wings;
            }
            if (t.phoenix != null) { at = flank; return Part.Wings; }
            if (t.bio != null)
            {
                at = () => t.bio.FacePoint;
                return r < 0.5f ? Part.Mouth : Part.Arms;
            }
            if (t.sgod != null)
            {
                // g1 picks the hand or shoulder on side's flank. The rolls split 28% face, 27%
                // hand, 20% tail, 25% shoulder.
                SpaceGodzilla g = t.sgod; int g1 = side < 0f ? 0 : 1;
                // The face, a hand, the tail or a shoulder.
                if (r < 0.28f) { at = () => g.FacePoint; return Part.Mouth; }
                if (r < 0.55f) { at = () => g.HandPoint(g1); return Part.Arms; }
                if (r < 0.75f) { at = () => g.TailPointAt(5); return Part.Legs; }
                at = () => g.ShoulderPoint(g1); return Part.Wings;
            }
            if (t.beast != null)
            {
                if (r < 0.34f) { at = () => t.beast.HeadPoint; return Part.Mouth; }
                if (r < 0.67f) { at = mouth; return Part.Arms; }
                at = foot; return Part.Legs;
            }
            // Gigan is struck on a blade, Orga in front of its body, the
            // leviathan low by its foot.
            if (t.gigan != null) { at = () => t.gigan.BladePoint(side < 0f ? 0 : 1); return Part.Arms; }
            if (t.orga != null) { at = mouth; return Part.Arms; }
            if (t.levi != null) { at = foot; return Part.Legs; }
            // The remaining case splits evenly: arms aimed at the front point, or legs at the
            // foot, from one roll.
            at = r < 0.5f ? mouth : foot;
            return r < 0.5f ? Part.Arms : Part.Legs;
        }

        // A giant is struck at a picked part; anything smaller at its centre.
        internal static void Spit(UnitRef by, Func<Vector3> mouth, UnitRef t, float scale)
        {
            if (t == null || t.unit == null) return;
            // A non-giant carries Part.Legs, but Land tangles small units instead of calling Bind.
            Func<Vector3> at; Part part = Part.Legs;
            if (t.Giant) part = Pick(t, out at);
            else at = () => t.Center;
            Launch(by, mouth, t, scale, part, at, false);
        }

        // The caller decides where it strikes. No aim, no ball.
        internal static void SpitAt(UnitRef by, Func<Vector3> mouth, UnitRef t, float scale,
                                    Part part, Func<Vector3> aim)
        {
            if (t == null || t.unit == null || aim == null) return;
            Launch(by, mouth, t, scale, part, aim, true);
        }

        private static void Launch(UnitRef by, Func<Vector3> mouth, UnitRef t, float scale,
                                   Part part, Func<Vector3> aim, bool forced)
        {
            Silk g = Host;
            Vector3 start = Safe(mouth, Vector3.zero);
            Shot s = new Shot { by = by, t = t, at = start, last = start, mouth = mouth,
                                speed = 95f * scale, scale = scale, part = part, aim = aim,
                                forced = forced, axis = UnityEngine.Random.onUnitSphere };
            // A tether back to the mouth while the silk flies; its rest length
            // is stretched to the flight every frame.
            Net tether = new Net { life = 99f, damp = 0.94f, scale = scale, snapAt = 99f };
            // Node 0 is the tip, pinned to the mouth. Update relies on that index when it releases
            // the tip on landing.
            int tip = tether.Node(start, mouth);
            Vector3 poolAnchor = start;
            // The pool end rides the ball (s.at). It starts 0.01 off the tip so the chain's links
            // are not zero length at birth. Update replaces their rest lengths before the first
            // step.
            int pool = tether.Node(poolAnchor + Vector3.forward * 0.01f, () => s.at);
            tether.Chain(tip, pool, 14, 0.035f * scale, 1.0f);
            s.tether = tether; s.tetherEnd = pool; g.nets.Add(tether);
            g.shots.Add(s);
        }

        internal static void Bind(UnitRef by, UnitRef t, float seconds, bool anchored, Part part, Func<Vector3> at)
        {
            // Only a live giant is cocooned. Smaller units are held through Tangle.
            if (t == null || t.unit == null || t.Dead || !t.Giant) return;
            Silk g = Host; float sc = KaijuOps.ScaleOf(t); float now = Time.time;
            // The struck point, captured once: the cocoon grows where it landed.
            Vector3 core = Safe(at, Behemoth.Aim(t));
            Bond b = new Bond { t = t, by = by, part = part, born = now, until = now + seconds,
                                nextTry = now + 2.5f, at = at };
            // The thread wraps the part it hit.
            object cotag = Bleeding.Coat(t, core, (part == Part.Mouth ? 2.2f : 3.4f) * sc,
                                         MoPal.Silk, MoPal.SilkShade, seconds);
            if (cotag != null) b.coats.Add(cotag);
            // If the struck point is within 0.1 of the aim centre, there is no usable outward
            // direction, so the web faces opposite the unit's facing.
            Vector3 outward = core - Behemoth.Aim(t); if (outward.sqrMagnitude < 0.01f) outward = -KaijuOps.Facing(t);
            // A sheet cast over it, gathered tight over what it struck.
            Net web = Web(t, at, outward.normalized,
                          (part == Part.Mouth ? 1.7f : 2.6f) * sc,
                          part == Part.Mouth ? 7 : 9, 4, sc);
            b.nets.Add(web); g.nets.Add(web);
            // Ropes from the struck point down to the ground around it. Only an
            // anchored bind or a leg strike ties it down.
            if (anchored || part == Part.Legs)
            {
                // An anchored bind gets five ropes, a leg strike three. A rim point with no ground
                // below (NaN floor) is skipped, so fewer ropes may be tied.
                int pins = anchored ? 5 : 3;
                for (int i = 0; i < pins; i++)
                {
                    Vector3 rim = core + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                                * Vector3.forward * (UnityEngine.Random.Range(5f, 9f) * sc);
                    float fl = Fx3D.Floor(rim + Vector3.up * 6f); if (float.IsNaN(fl)) continue;
                    rim.y = fl;
                    // With slack 0.97 each rope rests 3% shorter than its span. It starts under
                    // tension between the live struck point and the fixed ground point.
                    Net tie = Rope(at, rim, 10, 0.06f * sc, 0.97f, sc);
                    b.nets.Add(tie); g.nets.Add(tie);
                    Fx3D.DustPuff(rim + Vector3.up * 0.2f, 0.8f * sc);
                }
            }
            // The bond is listed before the calls below, so Bound already reports this part while
            // they run.
            g.bonds.Add(b);
            Vector3 back = KaijuOps.Facing(t) * -1f;
            if (part == Part.Wings)
            {
                // A webbed wing knocks a flyer out of the air.
                if (t.phoenix != null && t.phoenix.Aloft) t.phoenix.Knock(back);
                else if (t.hydra != null && t.hydra.Aloft) t.hydra.Knock(back);
                else if (t.sgod != null) t.sgod.Webbed(part);
            }
            if (part == Part.Arms) KaijuAid.Hinder(t, 2.2f);
            // A unit with sgod set is told Webbed exactly once: the wing branch above covers
            // Wings, this line every other part.
            if (t.sgod != null && part != Part.Wings) t.sgod.Webbed(part);
            if (t.bio != null)
                t.bio.Silked(part == Part.Mouth, part == Part.Mouth ? 2.5f : 4f);
            if (part == Part.Mouth)
            {
                // A gag holds for a while before it can be worked loose.
                b.earliest = now + Mathf.Lerp(2.2f, 1.1f, Health(t));
                // A web on its face chokes a beam, and blinds a lensed eye.
                if (KaijuStatus.Beaming(t)) Choke(t, core);
                // b.blinded makes End blind the unit again for 0.4 s when the binding ends.
                if (KaijuOps.Lensed(t)) { KaijuStatus.Blind(t, seconds); b.blinded = true; }
                KaijuAid.SapBeam(t);
            }
            Splash(core, sc, outward.normalized);
        }
        /// <summary>
        /// MaxHealth below 1 is treated as 1, so a zero maximum cannot divide by zero.
        /// </summary>
        private static float Health(UnitRef t) { return Mathf.Clamp01(KaijuOps.Pool(t) / Mathf.Max(1f, t.MaxHealth)); }
        // A mouth caught choking: the charge spills, the beam tears out, and the
        // thing falls back from it.
        private static void Choke(UnitRef t, Vector3 at)
        {
            float sc = KaijuOps.ScaleOf(t);
            Fx3D.Sparks(at, Vector3.up, 14, 9f, Color.white, MoPal.Silk, 0.06f);
            Fx3D.Puff(at, Vector3.up * 2f, 1f * sc, 3.5f * sc, 1.1f, Pal.A(new Color(0.8f, 0.8f, 0.82f), 0.6f), Pal.A(Color.gray, 0f), false);
            Fx.Star(at, 3f * sc, Color.white, 0.12f);
            KaijuOps.Reel(t, -KaijuOps.Facing(t));
            KaijuAid.SapBeam(t); KaijuAid.Hinder(t, 1.2f);
            ScreenFx.Shake(0.5f, 0.15f);
        }

        // A gagged mouth tried to fire: a healthy one may burn the gag off,
        // otherwise it chokes.
        internal static void BeamTried(UnitRef t)
        {
            if (inst == null || t == null || !t.Giant) return;
            // Walked backwards because a gag that burns off is removed in place.
            for (int i = inst.bonds.Count - 1; i >= 0; i--)
            {
                Bond b = inst.bonds[i]; if (b.t != t || b.part != Part.Mouth) continue;
                Vector3 at = Safe(b.at, Behemoth.Aim(t));
                // A gag burns off only above 55% health, and then with a 30% chance. Otherwise the
                // unit chokes on it.
                if (Health(t) > 0.55f && UnityEngine.Random.value < 0.30f)
                {
                    for (int k = 0; k < 10; k++) Chunks.Emit(ChunkKind.Ember, at + UnityEngine.Random.insideUnitSphere * 1.5f,
                            Vector3.up * 3f + UnityEngine.Random.insideUnitSphere * 3f, MoPal.GoldHot, MoPal.GoldDeep, 0.3f,
                            0.05f, 0.8f, -2f, 0.5f, at.y - 20f);
                    inst.End(b, true); inst.bonds.RemoveAt(i);
                }
                else
                    Choke(t, at);
            }
        }

        // A small unit is tied to the ground by a few threads for a while.
        internal static void Tangle(UnitRef by, UnitRef o, float seconds)
        {
            // Any existing binding on the unit, of any part, blocks a second tangle.
            if (o == null || o.unit == null || o.Dead || o.Giant || Bound(o)) return;
            Silk g = Host; float now = Time.time;
            Bond b = new Bond { t = o, by = by, small = true, born = now, until = now + seconds,
                                at = () => o.Center, part = Part.Legs };
            // SizeOf 2 gives a rope scale of 1. The clamp keeps tiny and huge units between 0.5
            // and 2.5.
            float sc = Mathf.Clamp(Hydra.SizeOf(o) * 0.5f, 0.5f, 2.5f);
            for (int s = 0; s < 4; s++)
            {
                // Four ropes roughly 90 degrees apart, each jittered by up to 30 degrees, end 1.2
                // to 2.4 * sc from the centre. A rim with no ground is skipped. The bond is added
                // even if no rope was made, so the unit is still slowed in FixedUpdate.
                Vector3 rim = o.Center + Quaternion.Euler(0f, s * 90f + UnityEngine.Random.Range(-30f, 30f), 0f)
                            * Vector3.forward * (UnityEngine.Random.Range(1.2f, 2.4f) * sc);
                float floor = Fx3D.Floor(rim + Vector3.up * 3f);
                if (float.IsNaN(floor)) continue;
                rim.y = floor;
                Net sheet = Rope(() => o.Center, rim, 5, 0.03f * sc, 0.97f, sc);
                b.nets.Add(sheet); g.nets.Add(sheet);
            }
            g.bonds.Add(b);
        }

        // Stick two things together: a thread from a tangled unit to another,
        // hung on the tangled one's binding.
        internal static void Link(UnitRef a, UnitRef b, float seconds)
        {
            if (inst == null || a == null || b == null || a.unit == null || b.unit == null) return;
            for (int i = 0; i < inst.bonds.Count; i++)
            {
                // Only the first small binding of a carries the thread. If a has none, nothing is
                // linked.
                Bond nb = inst.bonds[i]; if (nb.t != a || !nb.small) continue;
                UnitRef other = b; Vector3 last = other.Center;
                // The far end keeps the last position other had while alive, so the thread stays
                // put if it dies. With snapAt 3 and 5% slack, the thread stretches to about 3.15
                // times its starting span before tearing.
                Net tie = Rope(() => a.Center,
                               () => { if (other.unit != null && !other.Dead) last = other.Center; return last; },
                               7, 0.03f, 1.05f, 1f);
                tie.snapAt = 3.0f;
                nb.nets.Add(tie); inst.nets.Add(tie);
                return;
            }
        }

        // Fire burns away every binding on it except a gag.
        internal static void Burn(UnitRef t)
        {
            if (inst == null || t == null) return;
            for (int i = inst.bonds.Count - 1; i >= 0; i--)
            {
                Bond b = inst.bonds[i];
                // A gag is skipped. Every other binding on the unit is torn, with embers.
                if (b.t != t || b.part == Part.Mouth) continue;
                Vector3 at = Safe(b.at, t.Center);
                for (int k = 0; k < 8; k++) Chunks.Emit(ChunkKind.Ember, at + UnityEngine.Random.insideUnitSphere * 2f,
                        Vector3.up * 3f + UnityEngine.Random.insideUnitSphere * 2f, MoPal.GoldHot, MoPal.GoldDeep, 0.3f,
                        0.05f, 0.8f, -2f, 0.5f, at.y - 20f);
                inst.End(b, true); inst.bonds.RemoveAt(i);
            }
        }

        internal static void Free(UnitRef t)
        {
            if (inst == null || t == null) return;
            for (int i = inst.bonds.Count - 1; i >= 0; i--)
                if (inst.bonds[i].t == t) { inst.End(inst.bonds[i], true); inst.bonds.RemoveAt(i); }
        }

        private static Vector3 Safe(Func<Vector3> f, Vector3 fallback)
        {
            if (f == null) return fallback;
            // Only x is tested for NaN. A delegate that throws yields the fallback instead of
            // breaking the frame.
            try { Vector3 v = f(); return float.IsNaN(v.x) ? fallback : v; } catch (Exception) { return fallback; }
        }

        // A sheet of web over the face of the struck part: a hub at the part's
        // centre, spokes out, rings between, the hem draping back over it.
        private static Net Web(UnitRef t, Func<Vector3> at, Vector3 normal, float radius, int spokes, int rings, float sc)
        {
            Net n = new Net { life = 99f, damp = 0.95f, scale = sc, snapAt = 2.2f };
            Vector3 c = Safe(at, Behemoth.Aim(t));
            Vector3 right = Vector3.Cross(normal, Vector3.up);
            // When normal is vertical, its cross with up is zero, so the frame is built from world
            // right instead.
            if (right.sqrMagnitude < 1e-4f) right = Vector3.Cross(normal, Vector3.right);
            right.Normalize();
            Vector3 up = Vector3.Cross(normal, right);

            // Index 0 is the hub, and spoke s, ring k sits at 1 + s*rings + (k-1). Nodes are
            // created below in the same order, so each node index equals its pts index. stuck and
            // pinFor rely on this.
            Vector3[] pts = new Vector3[1 + spokes * rings];
            pts[0] = c;
            Vector3[] dir = new Vector3[spokes];
            for (int s = 0; s < spokes; s++)
            {
                float ang = s * Mathf.PI * 2f / spokes + UnityEngine.Random.Range(-0.12f, 0.12f);
                dir[s] = right * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                for (int k = 1; k <= rings; k++)
                {
                    float f = (float)k / rings;
                    // A ring at fraction f sits about radius*f out and radius*0.45*f² back along
                    // -normal. With radius 2.6 the hem lies 1.17 behind the hub plane.
                    float r = radius * f * UnityEngine.Random.Range(0.92f, 1.06f);
                    // Gathered at the middle; the hem drapes back out to its own ring.
                    pts[1 + s * rings + (k - 1)] = c + dir[s] * r - normal * (radius * 0.45f * f * f);
                }
            }
            var stuck = Bleeding.Anchors(t, c, radius * 1.6f, pts, 0.05f * sc);

            // A point with an anchor on the body rides that anchor. Otherwise an
            // edge point rides the struck spot in its facing frame, so the web
            // follows the part as it moves; inner points stay free.
            Quaternion inv = Quaternion.Inverse(Quaternion.LookRotation(KaijuOps.Facing(t)));
            Func<int, bool, Func<Vector3>> pinFor = (i, must) =>
            {
                if (stuck != null && stuck[i] != null) return stuck[i];
                // Without an anchor, only the hub and the outermost ring are pinned (must true).
                // The rings between stay free.
                if (!must) return null;
                Vector3 local = inv * (pts[i] - c);
                return () => Safe(at, c) + Quaternion.LookRotation(KaijuOps.Facing(t)) * local;
            };

            int hub = n.Node(c, pinFor(0, true) ?? at);
            int[,] grid = new int[rings + 1, spokes];
            for (int s = 0; s < spokes; s++)
                for (int k = 1; k <= rings; k++)
                {
                    int i = 1 + s * rings + (k - 1);
                    grid[k, s] = n.Node(pts[i], pinFor(i, k == rings));
                }
            // A pinned node starts where it belongs, so nothing is stretched off
            // the frame at birth.
            for (int i = 0; i < n.p.Count; i++)
                if (n.pin[i] != null) { Vector3 fp = Safe(n.pin[i], n.p[i]); n.p[i] = fp; n.q[i] = fp; }

            // Links are made only after pinned nodes were moved to their pins, because Link
            // measures rest lengths from current positions.
            float wire = 0.045f * sc, ringW = 0.03f * sc;
            for (int s = 0; s < spokes; s++)
            {
                n.Link(hub, grid[1, s], wire, 1f);
                for (int k = 1; k < rings; k++) n.Link(grid[k, s], grid[k + 1, s], wire, 1f);
            }
            // Ring links get 3% slack and the cross-links between midpoints 6%, so they sag more
            // than the spokes.
            for (int k = 1; k <= rings; k++)
                for (int s = 0; s < spokes; s++) n.Link(grid[k, s], grid[k, (s + 1) % spokes], ringW, 1.03f);

            // Diagonals, so the sheet holds together whole above its hem.
            for (int k = 1; k < rings; k++)
                for (int s = 0; s < spokes; s++)
                {
                    int a = grid[k, s], a2 = grid[k + 1, s], b = grid[k, (s + 1) % spokes], b2 = grid[k + 1, (s + 1) % spokes];
                    // Each cell between rings k and k+1 gets two free midpoint nodes joined
                    // across, which adds two nodes and five links. With 9 spokes and 4 rings, 27
                    // cells add 54 nodes, for 91 nodes and 207 links in all.
                    int m1 = n.Node((n.p[a] + n.p[a2]) * 0.5f);
                    int m2 = n.Node((n.p[b] + n.p[b2]) * 0.5f);
                    n.Link(a, m1, wire * 0.8f, 1f); n.Link(m1, a2, wire * 0.8f, 1f);
                    n.Link(b, m2, wire * 0.8f, 1f); n.Link(m2, b2, wire * 0.8f, 1f);
                    n.Link(m1, m2, ringW * 0.8f, 1.06f);
                }
            n.floor = Fx3D.Floor(c + Vector3.up * 4f);
            return n;
        }

        // A rope between two points, slack enough to hang.
        private static Net Rope(Func<Vector3> from, Vector3 to, int segs, float width, float slack, float sc)
        { Vector3 fixedTo = to; return Rope(from, () => fixedTo, segs, width, slack, sc); }
        private static Net Rope(Func<Vector3> from, Func<Vector3> to, int segs, float width, float slack, float sc)
        {
            Net n = new Net { life = 99f, damp = 0.95f, scale = sc, snapAt = 2.2f };
            // Both ends are pinned to their delegates, so only the inner nodes swing.
            int a = n.Node(Safe(from, Vector3.zero), from);
            int b = n.Node(Safe(to, Vector3.zero), to);
            n.Chain(a, b, segs, width, slack);
            // The floor is taken under the to end.
            n.floor = Fx3D.Floor(n.p[b] + Vector3.up * 3f);
            return n;
        }

        // A sheet settling from height: a hub at the drop's middle, spokes
        // out to rim points on the ground, rings between. Anything the ball
        // caught is pinned to the nearest free spoke; vacant spokes end on the
        // ground, so the sheet always spreads to a real circle.
        private static Net Sheet(Vector3 at, List<UnitRef> caught, float sc)
        {
            float floor = Fx3D.Floor(at + Vector3.up * 4f);
            // Without ground below, the floor is taken 1 below the drop point.
            if (float.IsNaN(floor)) floor = at.y - 1f;
            Net n = new Net { life = 99f, damp = 0.95f, scale = sc, snapAt = 2.6f, floor = floor };
            // The hub starts at least 2.2 * sc above the floor, so the sheet settles onto the
            // ground rather than starting in it.
            Vector3 hub = new Vector3(at.x, Mathf.Max(at.y, floor + 2.2f * sc), at.z);
            int center = n.Node(hub);

            const int spokes = 10, rings = 3;
            Func<Vector3>[] rimPin = new Func<Vector3>[spokes];
            Vector3[] dirs = new Vector3[spokes];
            float[] spokeLen = new float[spokes];
            for (int s = 0; s < spokes; s++)
            {
                float ang = s * 360f / spokes + UnityEngine.Random.Range(-10f, 10f);
                dirs[s] = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
                spokeLen[s] = UnityEngine.Random.Range(5f, 7f) * sc;
            }

            // Each one caught takes the spoke it lands nearest; the rest stay vacant.
            for (int i = 0; i < caught.Count; i++)
            {
                UnitRef t = caught[i];
                Vector3 off = t.Center - hub; off.y = 0f;
                // best starts at -2, below any dot product, so the first free spoke always
                // qualifies. Land passes at most five units against ten spokes, so a free spoke
                // always remains. A unit right at the hub has a zero offset and takes the first
                // free spoke.
                float best = -2f; int pick = 0;
                for (int s = 0; s < spokes; s++)
                {
                    float d = Vector3.Dot(off.normalized, dirs[s]);
                    if (rimPin[s] == null && d > best) { best = d; pick = s; }
                }
                Vector3 last = t.Center;
                // The pin keeps the unit's last living position, so a unit that dies leaves its
                // spoke where it was.
                rimPin[pick] = () => { if (t.unit != null && !t.Dead) last = t.Center; return last; };
                spokeLen[pick] = Mathf.Max(2f * sc, off.magnitude);
            }

            int[,] grid = new int[rings + 1, spokes];
            for (int s = 0; s < spokes; s++)
            {
                Vector3 rim;
                if (rimPin[s] != null) rim = rimPin[s]();
                else
                {
                    rim = hub + dirs[s] * spokeLen[s];
                    float f0 = Fx3D.Floor(rim + Vector3.up * 4f);
                    // A vacant spoke ends on the ground 5 to 7 * sc out. With no ground there, it
                    // uses the sheet's floor.
                    rim.y = float.IsNaN(f0) ? floor : f0;
                    Vector3 at0 = rim;
                    rimPin[s] = () => at0;
                }
                for (int k = 1; k <= rings; k++)
                {
                    float f = (float)k / rings;
                    // Ring nodes arch up by 0.8 * sc * sin(PI f), which is zero at hub and rim.
                    // With three rings, both inner rings sit about 0.69 * sc up.
                    Vector3 p = Vector3.Lerp(hub, rim, f) + Vector3.up * (0.8f * sc * Mathf.Sin(Mathf.PI * f));
                    grid[k, s] = n.Node(p, k == rings ? rimPin[s] : null);
                }
            }

            float wire = 0.045f * sc, ringW = 0.03f * sc;
            for (int s = 0; s < spokes; s++)
            {
                // Spokes carry 2% slack and rings 5%.
                n.Link(center, grid[1, s], wire, 1.02f);
                for (int k = 1; k < rings; k++) n.Link(grid[k, s], grid[k + 1, s], wire, 1.02f);
            }
            for (int k = 1; k <= rings; k++)
                for (int s = 0; s < spokes; s++) n.Link(grid[k, s], grid[k, (s + 1) % spokes], ringW, 1.05f);
            return n;
        }

        // The snap flash and the threads that shatter and fly off.
        private static void Splash(Vector3 p, float sc, Vector3 n)
        {
            Fx.Star(p, 3f * sc, Color.white, 0.12f);
            Fx3D.Puff(p, n * 2f + Vector3.up, 0.9f * sc, 3.4f * sc, 0.6f, Pal.A(Color.white, 0.55f), Pal.A(Color.white, 0f), false);
            Silk g = Host;
            for (int i = 0; i < 6; i++)
            {
                Vector3 w = (n + UnityEngine.Random.onUnitSphere * 0.9f).normalized;
                Net nt = new Net { life = 1.1f, damp = 0.93f, scale = sc };
                int a = nt.Node(p), b = nt.Node(p + w * (UnityEngine.Random.Range(1.5f, 3.2f) * sc));
                nt.Chain(a, b, 4, 0.025f * sc, 1f);
                for (int k = 0; k < nt.p.Count; k++) nt.q[k] = nt.p[k] - w * (0.35f * sc * k / nt.p.Count);
                nt.floor = Fx3D.Floor(p + Vector3.up * 3f);
                // Let starts the fade at once, torn: about a third of the links are cut and every
                // node is jolted. The strand is gone after 0.9 s, before its 1.1 s life.
                nt.Let(true, 0.9f);
                g.nets.Add(nt);
            }
        }

        // Every coat is taken off first, whatever ended the binding, and its
        // webs fade (torn ones fall apart).
        private void End(Bond b, bool torn)
        {
            // Coats come off and nets fade however the binding ended. The flash, puff and shake
            // follow only a tear on a unit that still exists.
            for (int i = 0; i < b.coats.Count; i++) Bleeding.Uncoat(b.coats[i]);
            for (int i = 0; i < b.nets.Count; i++) b.nets[i].Let(torn, torn ? 1.4f : 0.8f);
            if (b.blinded && b.t != null && b.t.unit != null) KaijuStatus.Blind(b.t, 0.4f);
            if (!torn || b.t == null || b.t.unit == null) return;
            Vector3 p = Safe(b.at, b.t.Center);
            // Small bindings use a fixed 0.5 scale.
            float sc = b.small ? 0.5f : KaijuOps.ScaleOf(b.t);
            if (!b.small)
            {
                Fx.Ring(p, Fx.Rot(Vector3.up, Vector3.forward), 0.5f * sc, 6f * sc, 0.3f, Pal.A(Color.white, 0.6f), true, true);
                Fx3D.Puff(p, Vector3.up, 0.8f * sc, 2.8f * sc, 0.5f, Pal.A(Color.white, 0.4f), Pal.A(Color.white, 0f), false);
                ScreenFx.Shake(0.5f, 0.15f);
            }
        }

        // ---------- ticking ----------

        private void Update()
        {
            float dt = Time.deltaTime, now = Time.time;
            // Paused frames skip flight and holding entirely.
            if (dt <= 0f) return;
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                Shot s = shots[i]; s.age += dt;
                // With the target gone, the aim is the ball's own position, so d is zero and the
                // shot lands at once where it is. Land then only splashes.
                Vector3 aim = s.t != null && s.t.unit != null ? Safe(s.aim, s.at) : s.at;
                Vector3 d = aim - s.at;
                float step = s.speed * dt;
                // A shot lands when this step would bring it within 0.8 * scale of the aim, or
                // after 3 s whatever the aim does. A target that keeps retreating cannot keep a
                // shot alive.
                bool land = d.magnitude <= step + 0.8f * s.scale || s.age > 3f;
                s.last = s.at;
                // The upward bump sin(clamp01(age*2)*PI) rises and falls within the first half
                // second, peaking at 0.25 s at 6 * scale per second. After that the flight runs
                // straight at the aim.
                s.at = land ? aim : s.at + d.normalized * step + Vector3.up * (Mathf.Sin(Mathf.Clamp01(s.age * 2f) * Mathf.PI) * 0.6f * s.scale * dt * 10f);
                s.spin += dt * 9f;
                if (s.tether != null)
                {
                    float dist = (Safe(s.mouth, s.at) - s.at).magnitude;
                    // The tether's rest lengths follow the live mouth-to-ball distance, split
                    // across its links with 4% slack: 28 units over 14 links gives 2.08 each. This
                    // runs in Update, before LateUpdate steps the net. With snapAt 99 the tether
                    // does not tear in flight.
                    float per = dist / Mathf.Max(1, s.tether.rest.Count) * 1.04f;
                    for (int j = 0; j < s.tether.rest.Count; j++) s.tether.rest[j] = per;
                }
                // A thin streak of spray behind it as it flies.
                if (UnityEngine.Random.value < dt * 30f)
                    Chunks.Emit(ChunkKind.Spark, s.at + UnityEngine.Random.insideUnitSphere * (0.8f * s.scale),
                                -d.normalized * 2f + UnityEngine.Random.insideUnitSphere, Color.white, MoPal.Silk, 0.06f * s.scale,
                                0.02f, 0.4f, 2f, 1f, s.at.y - 30f);
                if (land)
                {
                    // Removed before Land runs, so a Land that throws still leaves the shot gone
                    // rather than retrying it every frame.
                    shots.RemoveAt(i);
                    if (s.tether != null)
                    {
                        Vector3 hit = aim;
                        // Node 0 is the tip pinned to the mouth. Releasing it and pinning the pool
                        // end to the hit point lets the tether hang from the strike and fall. It
                        // fades from 0.6 s after landing and is gone at 1.6 s. Because fadeFrom is
                        // set here, a later Let on it returns at once.
                        s.tether.pin[0] = null;
                        s.tether.pin[s.tetherEnd] = () => hit;
                        s.tether.floor = Fx3D.Floor(aim + Vector3.up * 4f);
                        s.tether.life = s.tether.age + 1.6f; s.tether.fadeFrom = s.tether.age + 0.6f; s.tether.fadeFor = 1f;
                    }
                    // One shot that cannot land must not take the frame's other
                    // shots with it.
                    try { Land(s, hit: aim); }
                    catch (Exception ex) { Plugin.WarnOnce("silkland", "Silk: " + ex.Message); }
                }
            }
            for (int i = bonds.Count - 1; i >= 0; i--)
            {
                Bond b = bonds[i];
                // A binding that expires, or whose unit is gone or dead, fades without tearing and
                // with no effects. Only Hold returning true tears it. A Hold that throws also ends
                // the binding, so one faulting bond cannot throw every frame.
                if (b.t == null || b.t.unit == null || b.t.Dead || now >= b.until)
                { End(b, false); bonds.RemoveAt(i); continue; }
                try { if (Hold(b, now, dt)) { End(b, true); bonds.RemoveAt(i); } }
                catch (Exception ex) { Plugin.WarnOnce("silkhold", "Silk: " + ex.Message); End(b, false); bonds.RemoveAt(i); }
            }
        }

        // ---------- what the ball struck ----------

        private void Land(Shot s, Vector3 hit)
        {
            // The normal points back along the last move. A ball that did not move uses up.
            Vector3 n = (s.at - s.last).sqrMagnitude > 1e-4f ? -(s.at - s.last).normalized : Vector3.up;
            if (s.t == null || s.t.unit == null) { Splash(hit, s.scale, n); return; }
            if (s.t.Giant)
            {
                // A giant that died mid-flight gets nothing, not even a splash.
                if (!s.t.Dead) Bind(s.by, s.t, 7f, false, s.part, s.aim);
                return;
            }
            // It cast a web: a sheet over the ground, and up to five enemies
            // near where it landed are tangled in it.
            Splash(hit, s.scale, Vector3.up);
            List<UnitRef> skip = new List<UnitRef>(5);
            List<UnitRef> units = Game.Units;
            // Up to five living non-giant enemies of the thrower within 7 * scale of the hit are
            // caught. Without a thrower, nobody is caught.
            for (int k = 0; k < units.Count && skip.Count < 5; k++)
            {
                UnitRef u = units[k];
                if (u != null && u.unit != null && !u.Dead && !u.Giant && s.by != null && s.by.IsEnemyOf(u) &&
                    (u.Center - hit).magnitude <= 7f * s.scale)
                { skip.Add(u); Tangle(s.by, u, 7f); }
            }
            Net web = Sheet(hit, skip, s.scale);
            nets.Add(web);
            // Attached to the first caught unit's small binding, the sheet fades when that binding
            // ends.
            if (skip.Count > 0)
            {
                // The sheet goes with the first one caught.
                for (int i = 0; i < bonds.Count; i++)
                    if (bonds[i].t == skip[0] && bonds[i].small) { bonds[i].nets.Add(web); return; }
                return;
            }
            // Nothing caught: the sheet lies a while and fades.
            web.life = 7f; web.fadeFrom = 6.2f;
        }

        // ---------- holding a cocooned kaiju ----------

        // Returns true when the web tears.
        private bool Hold(Bond b, float now, float dt)
        {
            UnitRef t = b.t;
            // A small unit is only tied down.
            if (b.small) return false;
            Vector3 mouth = Safe(b.at, t.Center);
            float sc = KaijuOps.ScaleOf(t);
            // Each webbed part costs what it does.
            if (b.part == Part.Mouth) KaijuAid.SapBeam(t);
            if (b.part == Part.Arms) KaijuStatus.Weaken(t, 0.3f, 0.4f);
            if (b.part == Part.Legs) KaijuStatus.Slow(t, 0.3f, 0.55f);
            if (b.part == Part.Wings) KaijuStatus.Slow(t, 0.3f, 0.3f);

            // It struggles: now and then the webs are jerked about.
            b.fxT -= dt;
            if (b.fxT <= 0f)
            {
                // Bursts come every 0.15 to 0.4 s.
                b.fxT = UnityEngine.Random.Range(0.15f, 0.4f);
                for (int i = 0; i < b.nets.Count; i++)
                {
                    Net n = b.nets[i];
                    // Jerk a random free node.
                    int k = UnityEngine.Random.Range(0, n.p.Count);
                    // The random pick may land on a pinned node, in which case that net is not
                    // jerked this burst.
                    if (n.pin[k] == null) n.q[k] = n.p[k] - UnityEngine.Random.insideUnitSphere * (0.3f * sc);
                }
                // A gagged one shakes its head.
                if (b.part == Part.Mouth && UnityEngine.Random.value < 0.5f)
                {
                    KaijuOps.Shift(t, UnityEngine.Random.insideUnitSphere * (0.3f * sc));
                    Fx3D.Puff(mouth, UnityEngine.Random.onUnitSphere, 0.4f * sc, 1.4f * sc, 0.4f, Pal.A(Color.white, 0.3f), Pal.A(Color.white, 0f), false);
                }
            }

            // And it may tear loose: a try every second (half a second for a
            // gag), likelier the healthier it is.
            if (now >= b.nextTry && now >= b.earliest)
            {
                b.nextTry = now + (b.part == Part.Mouth ? 0.5f : 1f);
                float health = Health(t);
                float chance = b.part == Part.Mouth
                    ? 0.12f + 0.35f * health
                    : 0.10f + 0.30f * health;
                if (UnityEngine.Random.value < chance) return true;
            }
            return false;
        }

        // A tangled small unit's bodies are slowed down every physics step.
        private void FixedUpdate()
        {
            for (int i = 0; i < bonds.Count; i++)
            {
                Bond b = bonds[i];
                if (!b.small || b.t == null || b.t.unit == null || b.t.rigs == null) continue;
                for (int j = 0; j < b.t.rigs.Length; j++)
                {
                    Rigidbody r = b.t.rigs[j];
                    if (r == null || r.isKinematic) continue;
                    // Each physics step keeps 55% of a tangled body's speed, so three steps leave
                    // about 17%. Kinematic bodies are skipped.
                    r.velocity *= 0.55f; r.angularVelocity *= 0.55f;
                }
            }
        }

        // ---------- simulation and drawing ----------

        private void LateUpdate()
        {
            // Capped at 0.05 s because the step scales with dt squared: a 0.2 s hitch would
            // otherwise throw nodes sixteen times as far. A paused frame (dt 0) neither ages nor
            // steps nets, but still draws them.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Camera cam = ScreenFx.Cam;
            // Cleared every frame, so a frame without a camera draws nothing rather than the
            // previous frame.
            core.Clear(); glow.Clear();

            if (dt > 0f)
                for (int i = nets.Count - 1; i >= 0; i--)
                {
                    Net n = nets[i]; n.age += dt;
                    // A net ends at its life or at the end of its fade (fadeFrom + fadeFor),
                    // whichever comes first. The reverse walk keeps RemoveAt safe.
                    if (n.age > n.life || (n.fadeFrom >= 0f && n.age > n.fadeFrom + n.fadeFor)) { nets.RemoveAt(i); continue; }
                    Step(n, dt);
                }

            // Every thread is drawn here, once, after they have all taken their
            // steps this frame.
            if (cam != null)
            {
                Vector3 cp = cam.transform.position;
                float now = Time.time;
                for (int i = 0; i < nets.Count; i++) DrawNet(nets[i], cp, now);

                for (int i = threads.Count - 1; i >= 0; i--)
                {
                    SilkThread t = threads[i];
                    // Threads ended by Drop are already out of the list; this catches any marked
                    // gone otherwise.
                    if (t.gone) { threads.RemoveAt(i); continue; }
                    for (int s = 0; s + 1 < t.positionCount; s++)
                        Strand(t.pts[s], t.pts[s + 1], t.width * 0.5f, t.alpha, cp, s * 0.37f, now);
                }
                for (int i = 0; i < shots.Count; i++) DrawBall(shots[i], cam);
            }

            core.Apply(coreMesh);
            glow.Apply(glowMesh);

            Vector3 camp = cam != null ? cam.transform.position : Vector3.zero;
            // The vertices are in world space and rebuilt every frame, so the bounds are set by
            // hand to a 5000-unit box around the camera. This keeps the meshes from being culled
            // while the camera is inside that box.
            Bounds wide = new Bounds(camp, Vector3.one * 5000f);
            coreMesh.bounds = wide; glowMesh.bounds = wide;
        }

        private void Step(Net n, float dt)
        {
            // A slow drift so an unattended web sways rather than hangs frozen.
            float t = Time.time; Vector3 wind = new Vector3(Mathf.Sin(t * 0.9f), 0f, Mathf.Cos(t * 0.7f)) * 0.6f;
            for (int i = 0; i < n.p.Count; i++)
            {
                if (n.pin[i] != null)
                {
                    // A pinned node jumps to its pin while q keeps where it was. If the pin is
                    // later released (Let on a torn net), the node carries on with the pin's last
                    // motion.
                    Vector3 at = Safe(n.pin[i], n.p[i]); n.q[i] = n.p[i]; n.p[i] = at;
                    continue;
                }
                // Verlet step: p holds the current position and q the previous one, so velocity is
                // their difference times damp. With damp 0.95 a free node keeps 95% of its speed
                // each frame before gravity and wind are added, scaled by dt squared.
                Vector3 cur = n.p[i], vel = (cur - n.q[i]) * n.damp;
                n.q[i] = cur; cur += vel + (Gravity + wind * Mathf.Sin(t * 2.3f + i)) * (dt * dt);
                if (!float.IsNaN(n.floor) && cur.y < n.floor + 0.05f)
                {
                    cur.y = n.floor + 0.05f;
                    // Ground contact holds the node 0.05 above the floor and pulls q 60% of the
                    // way to it, bleeding most of its speed like friction. A NaN floor means no
                    // ground was found, and nodes fall freely.
                    n.q[i] = Vector3.Lerp(n.q[i], cur, 0.6f);
                }
                n.p[i] = cur;
            }
            // Distance constraints, six passes per frame; threads only pull,
            // never push.
            for (int pass = 0; pass < 6; pass++)
            {
                for (int l = 0; l < n.a.Count; l++)
                {
                    if (n.cut[l]) continue;
                    int i = n.a[l], j = n.b[l];
                    Vector3 d = n.p[j] - n.p[i]; float len = d.magnitude;
                    if (len < 1e-5f) continue;
                    // Tearing is tested only on the first pass, and only while the net is not
                    // fading. A link tears once it exceeds rest times snapAt: rest 0.5 with snapAt
                    // 2.2 tears past 1.1. A fading net never tears further.
                    if (pass == 0 && len > n.rest[l] * n.snapAt && n.fadeFrom < 0f)
                    {
                        // An overstretched thread tears once, and softly.
                        n.cut[l] = true;
                        Fx.Star((n.p[i] + n.p[j]) * 0.5f, 0.6f * n.scale, Color.white, 0.06f);
                        // Each free end gets a velocity of 8% of the gap toward the other, so a
                        // torn thread recoils instead of freezing in place.
                        if (n.pin[i] == null) n.q[i] = n.p[i] - d * 0.08f;
                        if (n.pin[j] == null) n.q[j] = n.p[j] + d * 0.08f;
                        continue;
                    }
                    // A pinned end has weight zero, so the whole correction lands on the free end.
                    // A link with both ends pinned is left alone.
                    float wi = n.pin[i] == null ? 1f : 0f, wj = n.pin[j] == null ? 1f : 0f;
                    float wsum = wi + wj;
                    if (wsum <= 0f) continue;
                    // Only stretch is corrected. With rest 2, length 3 and both ends free, stretch
                    // is 1/3 and each end moves 0.5 toward the other, restoring 2 in one pass. A
                    // link shorter than its rest stays slack.
                    float stretch = (len - n.rest[l]) / len;
                    if (stretch <= 0f) continue;
                    Vector3 corr = d * (stretch / wsum);
                    n.p[i] += corr * wi; n.p[j] -= corr * wj;
                }
            }
        }

        private void DrawNet(Net n, Vector3 cp, float T)
        {
            float a = n.Alpha;
            if (a <= 0.01f) return;
            // Every uncut thread; a strained one draws thinner.
            for (int l = 0; l < n.a.Count; l++)
            {
                if (n.cut[l]) continue;
                float len = (n.p[n.a[l]] - n.p[n.b[l]]).magnitude;
                // Strain reaches 1 at 25% over rest, where the strand draws 75% as wide. A slack
                // thread draws at full width.
                float strain = Mathf.Clamp01(((len / Mathf.Max(0.0001f, n.rest[l])) - 1f) * 4f);
                Strand(n.p[n.a[l]], n.p[n.b[l]], n.w[l] * (1f - 0.25f * strain), a, cp, l * 0.61f, T);
            }
            // A glint on every third node so the silk reads as sticky.
            for (int i = 0; i < n.p.Count; i += 3)
            {
                // A node glints only while its phase is above 0.6, so glints come and go.
                float g = 0.5f + 0.5f * Mathf.Sin(T * 3f + i * 1.7f);
                if (g < 0.6f) continue;
                Dot(n.p[i], n.scale * 0.09f, Pal.A(Color.white, 0.55f * a * g), cp);
            }
        }

        // A strand A->B: two core strips, two glow strips, camera-facing. Its
        // width never drops below what still shows at its distance; a thinner
        // strand fades instead.
        private void Strand(Vector3 a, Vector3 b, float halfWidth, float alpha, Vector3 cp, float seed, float T)
        {
            Vector3 along = b - a;
            Vector3 mid = (a + b) * 0.5f;
            // The side is perpendicular to both the strand and the view ray, so the strip faces
            // the camera. A strand pointing straight at the camera has no side and is skipped.
            Vector3 side = Vector3.Cross(along, cp - mid);
            float m = side.magnitude;
            if (m < 1e-6f) return;
            side /= m;
            float d = (cp - mid).magnitude;
            // Half-width never drops below 0.0009 of the distance (0.09 at 100 units). Half-width
            // 0.045 at 100 units gives fade 0.5, and the core draws at 77.5% of its alpha.
            float hw = Mathf.Max(halfWidth, d * 0.0009f);
            float fade = Mathf.Clamp01(halfWidth / (d * 0.0009f));
            Color transp = new Color(1f, 1f, 1f, 0f);
            Color coreCol = new Color(0.97f, 0.97f, 1.0f, 0.9f * alpha * Mathf.Lerp(0.55f, 1.0f, fade));
            // Outer vertices are fully transparent and the centre line opaque, so each strip has a
            // soft edge on both sides.
            int aL = core.V(a - side * hw, transp);
            int aC = core.V(a, coreCol);
            int aR = core.V(a + side * hw, transp);
            int bL = core.V(b - side * hw, transp);
            int bC = core.V(b, coreCol);
            int bR = core.V(b + side * hw, transp);
            core.Quad(aL, bL, bC, aC); core.Quad(aC, bC, bR, aR);
            // The sheen sweeps the palette by seed and over time; vertex
            // colours, so it stays one mesh.
            float hue = Mathf.Repeat(seed * 0.21f + T * 0.15f + Vector3.Dot(side, Vector3.up) * 0.3f, 1f);
            // Three equal bands run Sky to Rose to Gold and back to Sky, so the hue wraps without
            // a jump.
            Color tint = hue < 0.33f ? Color.Lerp(MoPal.Sky, MoPal.Rose, hue * 3f)
                       : hue < 0.66f ? Color.Lerp(MoPal.Rose, MoPal.Gold, (hue - 0.33f) * 3f)
                                     : Color.Lerp(MoPal.Gold, MoPal.Sky, (hue - 0.66f) * 3f);
            float ghw = hw * 2.6f;
            Color glowA = Pal.A(tint, 0.16f * alpha), glowT = Pal.A(tint, 0f);
            int gA = glow.V(a - side * ghw, glowT);
            int gC = glow.V(a, glowA);
            int gR = glow.V(a + side * ghw, glowT);
            int gBL = glow.V(b - side * ghw, glowT);
            int gBC = glow.V(b, glowA);
            int gBR = glow.V(b + side * ghw, glowT);
            glow.Quad(gA, gBL, gBC, gC); glow.Quad(gC, gBC, gBR, gR);
        }

        // A small star pointed at the camera.
        private void Dot(Vector3 p, float r, Color col, Vector3 cp)
        {
            Vector3 f = (cp - p).normalized;
            Vector3 r1 = Vector3.Cross(f, Vector3.up);
            if (r1.sqrMagnitude < 1e-4f) r1 = Vector3.right;
            r1.Normalize();
            Vector3 u = Vector3.Cross(f, r1);
            int c = glow.V(p, col);
            Color tr = Pal.A(col, 0f);
            int px = glow.V(p + r1 * r, tr), py = glow.V(p + u * r, tr);
            int nx = glow.V(p - r1 * r, tr), ny = glow.V(p - u * r, tr);
            glow.Tri(c, px, py); glow.Tri(c, py, nx); glow.Tri(c, nx, ny); glow.Tri(c, ny, px);
        }

        // The ball: a pale wobbling disc wound with spinning rings, so it
        // reads as silk rather than a star.
        private void DrawBall(Shot s, Camera cam)
        {
            Vector3 cp = cam.transform.position;
            // Disc and corona use the camera's right and up, so they face it.
            Vector3 b0 = cam.transform.right, u0 = cam.transform.up;
            float rad = 1.35f * s.scale;
            Vector3 c = s.at;
            // The twelve rim vertices must follow cIdx consecutively for the fan below. Nothing
            // may be added to core in between.
            int cIdx = core.V(c, new Color(0.96f, 0.96f, 0.98f, 0.92f));
            for (int k = 0; k < 12; k++)
            {
                float ang = k * Mathf.PI * 2f / 12f;
                float wobble = 1f + 0.08f * Mathf.Sin(k * 2.7f + s.spin);
                core.V(c + (b0 * Mathf.Cos(ang) + u0 * Mathf.Sin(ang)) * (rad * 0.85f * wobble), new Color(0.82f, 0.84f, 0.9f, 0.75f));
            }
            for (int k = 0; k < 12; k++) core.Tri(cIdx, cIdx + 1 + k, cIdx + 1 + (k + 1) % 12);
            // Rings wound at an angle to one another, turned by the spin.
            Quaternion basis = Quaternion.AngleAxis(s.spin * Mathf.Rad2Deg, s.axis);
            for (int a = 0; a < 7; a++)
            {
                Quaternion q = basis * Quaternion.Euler(a * 47f, a * 73f, a * 29f);
                Vector3 u1 = q * Vector3.right, v1 = q * Vector3.forward;
                // Seven rings of 14 segments each. A segment draws when its end lies no more than
                // 0.2 * rad behind the centre, a little over half a ring.
                Vector3 rim0 = c + u1 * rad;
                for (int k = 1; k <= 14; k++)
                {
                    float ang = k * Mathf.PI * 2f / 14f;
                    Vector3 p = c + (u1 * Mathf.Cos(ang) + v1 * Mathf.Sin(ang)) * rad;
                    // Only the half of each ring facing the camera draws.
                    if (Vector3.Dot(p - c, cp - c) > -0.2f * rad)
                        Strand(rim0, p, 0.05f * s.scale, 1f, cp, a + k * 0.1f, Time.time);
                    rim0 = p;
                }
            }
            // A soft corona on the glow pass.
            Color g0 = Pal.A(UnityEngine.Color.white, 0.22f), g1 = Pal.A(UnityEngine.Color.white, 0f);
            int gIdx = glow.V(c, g0);
            for (int k = 0; k < 12; k++)
            {
                float ang = k * Mathf.PI * 2f / 12f;
                glow.V(c + (b0 * Mathf.Cos(ang) + u0 * Mathf.Sin(ang)) * (rad * 1.9f), g1);
            }
            for (int k = 0; k < 12; k++) glow.Tri(gIdx, gIdx + 1 + k, gIdx + 1 + (k + 1) % 12);
        }

        private void OnDestroy()
        {
            if (coreMesh != null) Destroy(coreMesh);
            if (glowMesh != null) Destroy(glowMesh);
        }

        // ---------- data ----------

        // Nodes (current and previous positions, optional pin) and the links
        // between them.
        private sealed class Net
        {
            public float age;
            public bool dead;
            public readonly List<Vector3> p = new List<Vector3>(48);
            public readonly List<Vector3> q = new List<Vector3>(48);
            public readonly List<Func<Vector3>> pin = new List<Func<Vector3>>(48);
            public readonly List<int> a = new List<int>(96);
            public readonly List<int> b = new List<int>(96);
            public readonly List<float> rest = new List<float>(96);
            public readonly List<float> w = new List<float>(96);
            public readonly List<bool> cut = new List<bool>(96);
            /// <summary>
            /// NaN means no floor, and nodes fall freely.
            /// </summary>
            public float floor = float.NaN;
            public float life = 99f;
            public float fadeFrom = -1f;
            public float fadeFor = 0.8f;
            public float snapAt = 2.2f;
            public float damp = 0.965f;
            public float scale = 1f;

            public int Node(Vector3 at, Func<Vector3> pinTo = null)
            {
                // q equals p, so a new node starts at rest.
                p.Add(at); q.Add(at); pin.Add(pinTo);
                return p.Count - 1;
            }

            public void Link(int i, int j, float width, float slack = 1f)
            {
                a.Add(i); b.Add(j);
                // Rest length is measured when the link is made, so nodes must be placed first.
                // Slack above 1 leaves the link loose, below 1 taut.
                rest.Add((p[i] - p[j]).magnitude * slack);
                w.Add(width); cut.Add(false);
            }

            // A straight run of segs links from i to j, with nodes between.
            public void Chain(int i, int j, int segs, float width, float slack)
            {
                int prev = i;
                for (int k = 1; k < segs; k++)
                {
                    int cur = Node(Vector3.Lerp(p[i], p[j], (float)k / segs));
                    a.Add(prev); b.Add(cur);
                    // Every link gets span/segs*slack, with span measured end to end: span 10,
                    // segs 5 and slack 0.97 give 1.94 each. The chain makes segs links and segs-1
                    // new unpinned nodes.
                    rest.Add((p[i] - p[j]).magnitude / segs * slack);
                    w.Add(width); cut.Add(false);
                    prev = cur;
                }
                a.Add(prev); b.Add(j);
                rest.Add((p[i] - p[j]).magnitude / segs * slack);
                w.Add(width); cut.Add(false);
            }

            public float Alpha
            {
                get
                {
                    if (fadeFrom >= 0f) return Mathf.Clamp01(1f - (age - fadeFrom) / fadeFor);
                    // Fades in over 0.12 s. Once fading, it falls linearly to zero over fadeFor.
                    return Mathf.Clamp01(age / 0.12f);
                }
            }

            // Start fading out; a torn net also loses most pins and some links
            // and is shaken loose.
            public void Let(bool torn, float over)
            {
                // Only the first call counts. A net already fading keeps its timing.
                if (fadeFrom >= 0f) return;
                fadeFrom = age; fadeFor = over;
                if (!torn) return;
                // When torn, each pin survives with a 25% chance, each link is cut with 35%, and
                // every node is jolted by up to 0.25 * scale.
                for (int i = 0; i < pin.Count; i++)
                    if (pin[i] != null && UnityEngine.Random.value < 0.75f) pin[i] = null;
                for (int i = 0; i < cut.Count; i++)
                    if (UnityEngine.Random.value < 0.35f) cut[i] = true;
                for (int i = 0; i < p.Count; i++)
                    q[i] = p[i] - UnityEngine.Random.insideUnitSphere * (0.25f * scale);
            }
        }

        private sealed class Shot
        {
            public UnitRef by, t;
            public Vector3 at, last, axis;
            public Func<Vector3> aim, mouth;
            public float speed, age, scale, spin;
            public Part part;
            public bool forced;
            public Net tether;
            public int tetherEnd;
        }

        private sealed class Bond
        {
            public UnitRef t, by;
            public Part part;
            public float born, until, nextTry, fxT, earliest;
            public Func<Vector3> at;
            public bool small, blinded;
            public readonly List<object> coats = new List<object>();
            public readonly List<Net> nets = new List<Net>();
        }
    }
}
