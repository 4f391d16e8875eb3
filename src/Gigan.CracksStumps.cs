/*
 * Builds and runs the visible damage on the kaiju's body: crack ribbons on its parts, jagged stump
 * caps with dangling wires where pieces were lost, cables to a held head, and the saw teeth meshes
 * read from an embedded resource. BuildCrackSet samples triangle centres from a skin into a bone's
 * rest-local frame, and AddCrack walks those samples to lay a ribbon mesh under that bone. Stump
 * adds a cap and wires to the shared stumps list, which StumpsTick simulates and RemoveStump
 * empties. PartsTick does nothing until poseSet is true; after that it runs ShowCracks,
 * StumpsTick, head regrowth and the throttled crack smoke, in that order, each tick.
 */
#pragma warning disable CS0169, CS0414, CS0219, CS0618, CS0649, CS0672
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Picks a bone, skin and triangle filter from key, then keeps every non-degenerate
        /// triangle whose centroid passes the filter. Each kept centroid and face normal is stored
        /// relative to the bone's rest head and rotated by the inverse rest rotation, so the points
        /// sit correctly once they are parented under that bone. Returns null when the skin or
        /// parent transform is missing, or when fewer than four samples survive.
        /// </summary>
        private CrackSet BuildCrackSet(int key)
        {
            var set = new CrackSet { cen = new List<Vector3>(), nrm = new List<Vector3>() };
            var sk = skin;
            // Rest-space reference points for the filters in cases 1 and 5. The filters compare
            // squared distances, so 4f means a radius of 2 and 0.2f a radius of about 0.45.
            Vector3 visor = restHead[3] + VisorRest, saw = restHead[1] + GiSawFront;
            int bone; Func<int, Vector3, bool> filter;
            switch (key)
            {
                // Keys 0 to 7 each select one part. For example, key 1 keeps material ids 101 to
                // 104 within radius 2 of bone 3's rest head but outside about 0.45 of the visor
                // point. Key 6 and the default case read sawSkin and set saw, which makes the
                // parent come from sawT.
                case 0: bone = 3; filter = (id, p) => id == 105; break;
                case 1: bone = 3; filter = (id, p) => id >= 101 && id <= 104 && (p - restHead[3]).sqrMagnitude < 4f && (p - visor).sqrMagnitude > 0.2f; break;
                case 2: bone = 24; filter = (id, p) => id >= 100 && id <= 104 && (p - restHead[24]).sqrMagnitude < 2.2f; break;
                case 3: bone = 9; filter = (id, p) => id == 110; break;
                case 4: bone = ForearmR; filter = (id, p) => id == 111; break;
                case 5: bone = 1; filter = (id, p) => id >= 101 && id <= 104 && (p - saw).sqrMagnitude < 2.4f; break;
                case 6: bone = 9; sk = sawSkin; filter = (id, p) => id == 112; set.saw = true; break;
                default: bone = ForearmR; sk = sawSkin; filter = (id, p) => id == 113; set.saw = true; break;
            }
            // sk is sawSkin for keys 6 and 7, so those keys yield no set when there is no saw
            // skin.
            if (sk == null) return null;
            set.bone = bone;
            set.parent = set.saw ? sawT[bone] : boneT[bone];
            if (set.parent == null) return null;
            var inv = Quaternion.Inverse(restRot[bone]);
            var pivot = restHead[bone];
            for (int s = 0; s < sk.SurfaceCount; s++)
            {
                int id = sk.MaterialAt(s);
                var m = sk.SourceAt(s);
                if (m == null) continue;
                var vs = m.vertices;
                var tr = m.triangles;
                // The i + 2 bound skips a trailing incomplete triple instead of indexing past the
                // array.
                for (int i = 0; i + 2 < tr.Length; i += 3)
                {
                    var a = vs[tr[i]]; var b = vs[tr[i + 1]]; var c = vs[tr[i + 2]];
                    var center = (a + b + c) / 3f;
                    if (!filter(id, center)) continue;
                    // The cross product's length is twice the triangle's area; a near-zero value
                    // means a degenerate triangle whose normal could not be normalized, so it is
                    // skipped.
                    var nr = Vector3.Cross(b - a, c - a);
                    if (nr.sqrMagnitude < 1e-10f) continue;
                    set.cen.Add(inv * (center - pivot));
                    set.nrm.Add(inv * nr.normalized);
                }
            }
            // AddCrack draws its seed and neighbours from these samples, so sets this small are
            // dropped.
            return set.cen.Count < 4 ? null : set;
        }
        /// <summary>
        /// Random walk over the sample centres: it seeds at a random sample with a random direction
        /// lying in that sample's surface plane, then takes 6 to 11 steps (the integer Range upper
        /// bound is exclusive). Each step hops to a nearby centre and bends the heading toward it.
        /// The path then becomes a tapered four-column ribbon parented under the set's bone, and
        /// its renderer is recorded in c.rends.
        /// </summary>
        private void AddCrack(CrackSet c, int key)
        {
            List<Vector3> pts = new List<Vector3>(), nrs = new List<Vector3>();
            // Integer Range excludes the upper bound, so the seed is always a valid index.
            int seed = UnityEngine.Random.Range(0, c.cen.Count);
            var p = c.cen[seed]; var n = c.nrm[seed];
            var dir = UnityEngine.Random.onUnitSphere;
            dir = Vector3.ProjectOnPlane(dir, n);
            var d = dir.normalized;
            // Key 0 gets 0.16, keys 3, 4, 6 and 7 get 0.22, and keys 1, 2 and 5 get 0.3; the same
            // grouping picks the edge colour below.
            float reach = key == 0 ? 0.16f : key >= 3 && key != 5 ? 0.22f : 0.3f;
            pts.Add(p); nrs.Add(n);
            int steps = UnityEngine.Random.Range(6, 12);
            for (int s = 0; s < steps; s++)
            {
                // The next node is nearby in the crack path's own direction.
                int best = -1; float score = float.MaxValue;
                for (int i = 0; i < c.cen.Count; i++)
                {
                    var to = c.cen[i] - p;
                    float dist = to.magnitude;
                    // Only centres between 0.4 and 2.2 times reach are candidates, e.g. 0.12 to
                    // 0.66 when reach is 0.3.
                    if (dist < reach * 0.4f || dist > reach * 2.2f) continue;
                    // Lower scores win. The dot term ranges from -1 straight ahead to +1 behind,
                    // distance from reach adds a penalty, and up to 0.5 of jitter is added.
                    // Example with reach 0.3: a candidate dead ahead at 0.45 scores -1 + 0.5 * 0.4
                    // = -0.8 before jitter.
                    float s2 = -Vector3.Dot(to / dist, d) + Mathf.Abs(dist - reach) / reach * 0.4f + UnityEngine.Random.value * 0.5f;
                    if (s2 < score) { score = s2; best = i; }
                }
                // With no candidate in the band the walk ends early; a walk left with only its
                // seed builds no mesh.
                if (best < 0) break;
                var np = c.cen[best];
                // Moves the heading halfway toward the step just taken, which smooths turns
                // without locking the direction.
                d = Vector3.Lerp(d, (np - p).normalized, 0.5f).normalized;
                p = np;
                pts.Add(p); nrs.Add(c.nrm[best]);
            }
            if (pts.Count < 2) return;
            var ink = key == 0 ? new Color(1.0f, 0.85f, 0.75f) : new Color(0.04f, 0.04f, 0.05f);
            var edge = key == 0 ? new Color(0.25f, 0.02f, 0.03f) : key >= 3 && key != 5 ? new Color(0.95f, 0.95f, 1f) : new Color(0.25f, 0.24f, 0.22f);
            float w = key == 0 ? 0.035f : 0.05f;
            var mb = new MB();
            // Each path point emits one row of four vertices across the binormal: outer edge
            // colour at ±2.2·w·thick and inner ink at ±0.5·w·thick. Consecutive rows are joined by
            // three quads, giving edge–ink–ink–edge bands.
            for (int i = 0; i < pts.Count; i++)
            {
                // Forward difference except at the last point, which uses the backward one; the
                // path has at least two points here, so i - 1 is valid.
                var tangent = i < pts.Count - 1 ? pts[i + 1] - pts[i] : pts[i] - pts[i - 1];
                var nrm = nrs[i];
                var binorm = Vector3.Cross(tangent, nrm).normalized;
                // The sine tapers both ends of the crack. With 4 points, i = 0 gives sin(0.125π) ≈
                // 0.38 and i = 1 gives ≈ 0.92, each then scaled by a random factor from 0.7 to
                // 1.3.
                float thick = Mathf.Sin((i + 0.5f) / pts.Count * Mathf.PI) * (0.7f + 0.6f * UnityEngine.Random.value);
                var P0 = pts[i] + nrm * 0.05f; // lifted so it does not z-fight
                mb.V(P0 - binorm * (w * 2.2f * thick), edge);
                mb.V(P0 - binorm * (w * 0.5f * thick), ink);
                mb.V(P0 + binorm * (w * 0.5f * thick), ink);
                mb.V(P0 + binorm * (w * 2.2f * thick), edge);
                if (i > 0)
                {
                    int a0 = (i - 1) * 4, b0 = i * 4; // four vertices per row
                    for (int k = 0; k < 3; k++) mb.Quad(a0 + k, a0 + k + 1, b0 + k + 1, b0 + k);
                }
            }
            var o = new GameObject("TAE_GiganCrack");
            // worldPositionStays false keeps the mesh in local coordinates, which matches the
            // bone-local frame the samples were stored in.
            o.transform.SetParent(c.parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh("tae_gi_crack");
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = key == 0 ? Mats.Solid2 : Mats.Solid2;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Recorded so ShowCracks can toggle this ribbon with its part.
            c.rends.Add(r);
        }

        // a part's crack is drawn only while that part is still in the fight
        private void ShowCracks()
        {
            for (int key = 0; key < cracks.Length; key++)
            {
                var c = cracks[key];
                if (c == null) continue;
                // Key 0 needs both parts 0 and 1. Keys 3 and 4 map to bladeGone[0] and [1] while
                // the saw is stowed, and keys 6 and 7 map to sawGone[0] and [1] while it is out.
                // Key 5 is always shown. enabled is only written when it changes.
                bool vis = key switch
                {
                    0 => !partGone[0] && !partGone[1],
                    1 => !partGone[1],
                    2 => !partGone[2],
                    3 or 4 => !sawOut && !assembling && !bladeGone[key - 3],
                    6 or 7 => sawOut && !assembling && !sawGone[key - 6],
                    _ => true,
                };
                for (int r = 0; r < c.rends.Count; r++)
                    if (c.rends[r] != null && c.rends[r].enabled != vis) c.rends[r].enabled = vis;
            }
        }

        // --- head pieces --------------------------------------------------------
        private Vector3 VisorRest => GiVisorOff;
        /// <summary>
        /// Rest-space offsets and directions expressed in the local frames of bones 3, 2 and 1
        /// through their inverse rest rotations. NeckEndLocal is bone 3's rest head seen from bone
        /// 2.
        /// </summary>
        private Vector3 VisorLocal => Quaternion.Inverse(restRot[3]) * VisorRest;
        private Vector3 VisorDirLocal => Quaternion.Inverse(restRot[3]) * Vector3.forward;
        private Vector3 NeckEndLocal => Quaternion.Inverse(restRot[2]) * (restHead[3] - restHead[2]);
        private Vector3 BuzzLocal => Quaternion.Inverse(restRot[1]) * new Vector3(0f, 1.4f, 1.9f);

        /// <summary>
        /// Builds a jagged cap mesh at bone-local point at, facing dir, plus wires loose wire
        /// LineRenderers, and records them as a StumpFx for StumpsTick. Weapon 1 parents to the saw
        /// transform when a saw skin exists. A near-zero dir falls back to up.
        /// </summary>
        private void Stump(int bone, Vector3 at, Vector3 dir, float r, int wires, bool head, int weapon = -1, int side = 0)
        {
            var t = boneT[bone];
            if (weapon == 1 && sawSkin != null) t = sawT[bone];
            if (t == null) return;
            var st = new StumpFx { bone = t, at = at, dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up, r = r, born = Time.time, head = head, weapon = weapon, side = side };
            var mb = new MB();
            var f = Quaternion.FromToRotation(Vector3.forward, st.dir);
            var ink0 = new Color(1f, 0.45f, 0.15f);
            var wall = new Color(0.05f, 0.04f, 0.04f);
            var grey = new Color(0.45f, 0.45f, 0.47f);
            // Vertex 0 is the centre tip. Then each of the 14 ring steps adds a pair: an inner
            // wall vertex at 0.45·r and an outer grey vertex at r, pushed 0.12 to 0.22 outward.
            // Pair i therefore sits at indices 1 + 2i and 2 + 2i.
            int tip = mb.V(at + st.dir * 0.02f, ink0);
            int N = 14;
            for (int i = 0; i < N; i++)
            {
                float a = i * Mathf.PI * 2f / N;
                // A five-lobe sine wobble of ±0.25, phase-shifted by the bone index, plus ±0.075
                // of noise, so the radius factor stays within about 0.675 to 1.325.
                float j = 1f + 0.25f * Mathf.Sin(a * 5f + bone) + 0.15f * (UnityEngine.Random.value - 0.5f);
                var q = f * new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                mb.V(at + q * (r * 0.45f * j) + st.dir * 0.05f, wall);
                mb.V(at + q * (r * j) + st.dir * (0.12f + 0.1f * UnityEngine.Random.value), grey);
            }
            for (int i = 0; i < N; i++)
            {
                // The modulo wraps the last step back to the first pair. Tri fans the tip to the
                // inner ring, and Quad joins the inner ring to the outer ring.
                int o = 1 + i * 2, n = 1 + ((i + 1) % N) * 2;
                mb.Tri(tip, n, o);
                mb.Quad(o, n, n + 1, o + 1);
            }
            var cap = new GameObject("TAE_GiganStump");
            cap.transform.SetParent(t, false);
            cap.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh("tae_gi_stump");
            var cr = cap.AddComponent<MeshRenderer>();
            cr.sharedMaterial = Mats.Solid2;
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            st.cap = cap.transform;

            var hues = new[] { new Color(0.65f, 0.08f, 0.08f), new Color(0.08f, 0.08f, 0.09f), new Color(0.85f, 0.7f, 0.15f), new Color(0.55f, 0.56f, 0.6f), new Color(0.15f, 0.3f, 0.6f) };
            for (int i = 0; i < wires; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                var qv = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                var w = new Wire
                {
                    anchor = at + f * qv * (r * UnityEngine.Random.Range(0.10f, 0.50f)),
                    p = new Vector3[8], q = new Vector3[8],
                    seg = UnityEngine.Random.Range(0.18f, 0.40f) * (head ? 1.4f : 1f) * (r) * S,
                    live = UnityEngine.Random.value < 0.6f,
                };
                var start = t.TransformPoint(w.anchor);
                // Points start in world space, spaced half a segment apart along the stump
                // direction. Setting q equal to p gives the Verlet step zero initial velocity.
                for (int k = 0; k < w.p.Length; k++) { w.p[k] = start + t.TransformDirection(st.dir) * (w.seg * k * 0.5f); w.q[k] = w.p[k]; }
                // The wire object gets no parent; its world-space points are re-anchored to the
                // bone every tick.
                var go = new GameObject("TAE_GiganWire");
                w.lr = go.AddComponent<LineRenderer>();
                w.lr.useWorldSpace = true;
                w.lr.positionCount = w.p.Length;
                w.lr.numCapVertices = 1;
                w.lr.sharedMaterial = Mats.Solid;
                w.lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                w.lr.receiveShadows = false;
                var hue = hues[UnityEngine.Random.Range(0, hues.Length)];
                w.lr.startColor = hue; w.lr.endColor = hue * 0.8f;
                float wd = UnityEngine.Random.Range(0.05f, 0.11f) * S * (head ? 1.3f : 1f);
                w.lr.startWidth = wd; w.lr.endWidth = wd * 0.7f;
                st.wires.Add(w);
            }
            // groundY stands in until StumpsTick's first floor probe replaces it.
            st.floorY = groundY;
            stumps.Add(st);
        }

        /// <summary>
        /// Destroys the cap and every wire object, then drops the entry from stumps.
        /// </summary>
        private void RemoveStump(StumpFx st)
        {
            if (st.cap != null) Destroy(st.cap.gameObject);
            for (int i = 0; i < st.wires.Count; i++) if (st.wires[i].lr != null) Destroy(st.wires[i].lr.gameObject);
            stumps.Remove(st);
        }

        private void KillStumps()
        {
            // Walks backward because RemoveStump shrinks the list as it goes.
            for (int i = stumps.Count - 1; i >= 0; i--) RemoveStump(stumps[i]);
        }

        // Weapon stumps show only while their weapon is out and not being assembled;
        // their wires hide with them.
        private void StumpsTick(float dt)
        {
            for (int i = stumps.Count - 1; i >= 0; i--)
            {
                var st = stumps[i];
                // A destroyed bone transform compares equal to null in Unity, so its stump is
                // cleared.
                if (st.bone == null) { RemoveStump(st); continue; }
                // Parses as (weapon == 1) == sawOut. Weapon-1 stumps show only with the saw out,
                // other weapon stumps only with it stowed, and both need !assembling. Non-weapon
                // stumps depend only on hidden.
                bool capVis = !hidden && (st.weapon < 0 || (st.weapon == 1 == sawOut && !assembling));
                if (st.cap != null && st.cap.gameObject.activeSelf != capVis) st.cap.gameObject.SetActive(capVis);
                var stumpAt = st.bone.TransformPoint(st.at);
                var stumpDirWorld = st.bone.TransformDirection(st.dir).normalized;
                st.floorT -= dt;
                // Re-probes the floor every 0.25 s; a NaN result falls back to groundY.
                if (st.floorT <= 0f)
                {
                    st.floorT = 0.25f;
                    var fy = Fx3D.Floor(stumpAt);
                    st.floorY = float.IsNaN(fy) ? groundY : fy;
                }
                for (int w = 0; w < st.wires.Count; w++)
                {
                    var wi = st.wires[w];
                    if (wi.lr == null) continue;
                    if (wi.lr.enabled != capVis) wi.lr.enabled = capVis;
                    if (!capVis) continue;
                    // Verlet rope: gravity, a damped previous point, and a stiff tether
                    // so the wires hang like wires instead of stretching into rubber.
                    wi.p[0] = st.bone.TransformPoint(wi.anchor);
                    // Clamping the step at 0.033 s keeps a long frame from flinging the rope.
                    float h = Mathf.Min(dt, 0.033f);
                    for (int k = 1; k < wi.p.Length; k++)
                    {
                        // Velocity is taken from the previous position and damped by 0.97, and
                        // gravity adds 18·S·h² per step.
                        var v = (wi.p[k] - wi.q[k]) * 0.97f;
                        wi.q[k] = wi.p[k];
                        wi.p[k] += v + Vector3.down * (18f * S * h * h);
                    }
                    // Pulls the first free point halfway toward one segment out along the stump
                    // direction.
                    wi.p[1] = Vector3.Lerp(wi.p[1], wi.p[0] + stumpDirWorld * wi.seg, 0.5f); // it leaves the wound along its grain
                    // Three relaxation passes reset each segment to exactly seg from its
                    // predecessor, working outward so the anchor never moves. Each point is kept
                    // 0.05 above the floor. Points closer than 1e-4 keep their position.
                    for (int pass = 0; pass < 3; pass++)
                        for (int k = 1; k < wi.p.Length; k++)
                        {
                            var d = wi.p[k] - wi.p[k - 1];
                            float dist = d.magnitude;
                            if (dist > 1e-4f) wi.p[k] = wi.p[k - 1] + d * (wi.seg / dist);
                            if (wi.p[k].y < st.floorY + 0.05f) wi.p[k].y = st.floorY + 0.05f;
                        }
                    // If the tip goes NaN, the whole wire collapses onto its anchor and its
                    // velocity resets.
                    if (float.IsNaN(wi.p[wi.p.Length - 1].x))
                        for (int k = 0; k < wi.p.Length; k++) { wi.p[k] = wi.p[0]; wi.q[k] = wi.p[0]; }
                    wi.lr.SetPositions(wi.p);

                    wi.sparkT -= dt;
                    // Live wires spark at random 0.15 to 0.9 s intervals, and about 35% of those
                    // sparks also draw a bolt.
                    if (wi.live && wi.sparkT <= 0f)
                    {
                        wi.sparkT = UnityEngine.Random.Range(0.15f, 0.9f);
                        var tip = wi.p[wi.p.Length - 1];
                        Fx3D.Sparks(tip, UnityEngine.Random.onUnitSphere + Vector3.down * 0.3f, 4, 6f, Color.white, new Color(0.5f, 0.8f, 1f), 0.03f);
                        if (UnityEngine.Random.value < 0.35f)
                            Glyphs.Bolt(tip, tip + UnityEngine.Random.onUnitSphere * (0.8f * S), 0.05f * S, new Color(0.5f, 0.8f, 1f), Color.white, 0.5f);
                    }
                }
                // Smoke rises from the wound, with the odd spark and flash.
                if (capVis)
                {
                    // The smoke timer only runs while the cap shows. Its interval is 0.06 to 0.16
                    // s, doubled once the stump is older than 20 s. A light flash comes with about
                    // 6% of the puffs.
                    st.fxT -= dt;
                    if (st.fxT <= 0f)
                    {
                        float aged = Time.time - st.born;
                        st.fxT = UnityEngine.Random.Range(0.06f, 0.16f) * (aged > 20f ? 2f : 1f);
                        Fx3D.Puff(stumpAt + stumpDirWorld * (0.2f * S), stumpDirWorld * 1.2f + Vector3.up * 1.6f,
                            0.25f * S * st.r, 1.6f * S * st.r, 1.3f, Pal.A(Pal.Ink, 0.5f), Pal.A(Pal.Ink, 0f));
                        if (UnityEngine.Random.value < 0.25f) Fx3D.Sparks(stumpAt, stumpDirWorld + UnityEngine.Random.insideUnitSphere * 0.6f, 5, 9f, Color.white, GiPal.CrimsonHot, 0.035f);
                        if (UnityEngine.Random.value < 0.06f) Vfx.Light(stumpAt, new Color(1f, 0.5f, 0.2f), 6f * S, 2f, 0.08f);
                    }
                }
            }
        }

        private bool Headless => partGone[1];
        /// <summary>
        /// Uses the severed head body's centre of mass while it exists, otherwise pos.
        /// </summary>
        private Vector3 HeadAt => headPiece != null ? headPiece.worldCenterOfMass : pos;

        /// <summary>
        /// Lays each head cable from a along b - a, sampling t = k / (count - 1) · reach. The bell
        /// term sin(tπ) is zero at t = 0 and t = 1, so with reach 1 both ends stay fixed. Cables
        /// are phased evenly around the axis, spin at 2 rad/s with radius 0.5·S·bell, and sag by
        /// dv.magnitude·0.15·slack·bell; at t = 0.5 the bell is 1.
        /// </summary>
        private void DrawCables(Vector3 a, Vector3 b, float reach, float slack)
        {
            for (int i = 0; i < headCables.Count; i++)
            {
                var lr = headCables[i];
                if (lr == null) continue;
                float ph = i * Mathf.PI * 2f / headCables.Count + Time.time * 2f;
                var dv = b - a;
                // The side vector is perpendicular to both the span and world up; a vertical span
                // gives a zero cross product, so right is used instead.
                var side = Vector3.Cross(dv.sqrMagnitude > 1e-4f ? dv.normalized : Vector3.up, Vector3.up);
                if (side.sqrMagnitude < 1e-4f) side = right;
                side.Normalize();
                var up = Vector3.Cross(side, dv.normalized);
                for (int k = 0; k < lr.positionCount; k++)
                {
                    float t = (float)k / (lr.positionCount - 1) * reach;
                    float bell = Mathf.Sin(t * Mathf.PI); // still at both ends, gathering twine in the middle
                    var p = a + dv * t
                        + (side * Mathf.Cos(ph) + up * Mathf.Sin(ph)) * (0.5f * S * bell)
                        - Vector3.up * (dv.magnitude * 0.15f * slack * bell);
                    lr.SetPosition(k, p);
                }
            }
        }

        private void ClearCables()
        {
            // Destroys every cable object and empties the list, so DrawCables has nothing left to
            // lay.
            for (int i = 0; i < headCables.Count; i++) if (headCables[i] != null) Destroy(headCables[i].gameObject);
            headCables.Clear();
        }

        /// <summary>Clears the cables and lets a still-held head fall.</summary>
        private void DropHeadIfHeld()
        {
            ClearCables();
            // Only a kinematic head is released, with a 2 units/s downward push; a head already
            // falling is left alone.
            if (headPiece != null && headPiece.isKinematic) { headPiece.isKinematic = false; headPiece.velocity = Vector3.down * 2f; }
        }

        private void PartsTick(float dt)
        {
            if (!poseSet) return;
            ShowCracks();
            StumpsTick(dt);
            // The head check runs every tick, but regrowth waits until the kaiju is not busy.
            if (Headless && !dead && !dying)
            {
                // Once the severed head is gone or has lain long enough, the head
                // part comes back at reduced health and its stumps are cleared.
                if (headPiece == null || Time.time - headLostAt > 45f)
                {
                    if (!busy)
                    {
                        if (headPiece != null) { debris.Remove(headPiece.transform); Destroy(headPiece.gameObject); headPiece = null; }
                        partGone[1] = false;
                        // The head part returns at 30% of its maximum health, and part 0 stays
                        // marked gone, which also keeps crack key 0 hidden in ShowCracks.
                        partHp[1] = 0.3f * partMax[1];
                        partGone[0] = true;
                        ApplyBoneK();
                        // Only stumps flagged as head stumps are removed; limb and weapon stumps
                        // stay.
                        for (int i = stumps.Count - 1; i >= 0; i--) if (stumps[i].head) RemoveStump(stumps[i]);
                        Fx3D.Sparks(HeadPos, Vector3.up, 20, 10f, Color.white, GiPal.CrimsonHot, 0.05f);
                    }
                }
            }

            // Damaged cracks spark and smoke more as their stage rises.
            smokeT -= dt;
            // Only the crack effects below are throttled to every 0.12 s; the code above runs
            // every tick.
            if (smokeT > 0f) return;
            smokeT = 0.12f;
            for (int k = 0; k < cracks.Length; k++)
            {
                var c = cracks[k];
                if (c == null || c.stage == 0) continue;
                // These skips mirror ShowCracks, so hidden parts neither spark nor smoke.
                if ((k == 3 || k == 4) && (sawOut || bladeGone[k - 3])) continue;
                if ((k == 6 || k == 7) && (!sawOut || sawGone[k - 6])) continue;
                if ((k == 0 || k == 1) && Headless) continue;
                if (k == 2 && partGone[2]) continue;
                var pos = CrackPos(k) + UnityEngine.Random.insideUnitSphere * 0.6f * S;
                // Chances scale with stage. Stage 1 sparks 12% of the time; stage 2 sparks 24% and
                // puffs 25%; stage 3 sparks 36% and puffs 50%. The spark count is 2 + stage.
                if (UnityEngine.Random.value < 0.12f * c.stage)
                    Fx3D.Sparks(pos, UnityEngine.Random.onUnitSphere + Vector3.up * 0.5f, 2 + c.stage, 7f, Color.white, GiPal.CrimsonHot, 0.03f);
                if (c.stage >= 2 && UnityEngine.Random.value < 0.25f * (c.stage - 1))
                    Fx3D.Puff(pos, Vector3.up * 1.4f, 0.2f * S, 1.1f * S, 1.0f, Pal.A(Pal.Ink, 0.35f), Pal.A(Pal.Ink, 0f));
            }
        }

        /// <summary>
        /// A brightness factor driven by crack 0's stage. Stage 0 holds steady at 1. Otherwise
        /// Perlin noise runs at 6 + 6·stage and drops the factor to 0.15 when it falls below
        /// 0.12·stage; at other times the factor is 1 - 0.12·stage. At stage 2 the noise runs at 18
        /// and dims below 0.24, otherwise giving 0.76.
        /// </summary>
        private float VisorFlicker
        {
            get
            {
                int stage = cracks[0]?.stage ?? 0;
                if (stage == 0) return 1f;
                if (Mathf.PerlinNoise(Time.time * (6f + 6f * stage), 3.1f) < 0.12f * stage) return 0.15f;
                return 1f - 0.12f * stage;
            }
        }

        // --- the blades ----------------------------------------------------------
        private void BuildSaws()
        {
            // Decompresses the embedded gzip resource into bytes, then reads a header tag, a loop
            // count and that many Loop records. Each Loop is built and added to loops.
            byte[] raw;
            using (var s = typeof(Gigan).Assembly.GetManifestResourceStream("FennoVio.Models.GiganTeeth.gz"))
            {
                if (s == null) { Plugin.Log.LogWarning("Gigan: GiganTeeth.gz is missing from the build."); return; }
                using var gz = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress);
                using var ms = new MemoryStream();
                gz.CopyTo(ms);
                raw = ms.ToArray();
            }
            using var r = new BinaryReader(new MemoryStream(raw));
            // A missing resource or a wrong header logs a warning and returns before any loop is
            // added.
            if (r.ReadInt32() != 0x47545449) { Plugin.Log.LogWarning("Gigan: GiganTeeth.gz is not a teeth file."); return; }
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var lp = new Loop { mode = r.ReadInt32(), bone = r.ReadInt32() };
                lp.o = V3(r); lp.a = V3(r); lp.b = V3(r); lp.n = V3(r);
                lp.s0 = r.ReadSingle(); lp.L = r.ReadSingle(); lp.h = r.ReadSingle(); lp.per = r.ReadSingle();
                // Point and normal arrays are only allocated and read when the count is two or
                // more.
                int nc = r.ReadInt32();
                if (nc >= 2)
                {
                    lp.cp = new Vector3[nc]; lp.cn = new Vector3[nc];
                    for (int k = 0; k < nc; k++) { lp.cp[k] = V3(r); lp.cn[k] = V3(r); }
                }
                // Each slice stores a start value u0, then its vertices, each followed by four
                // colour bytes in RGBA order.
                int slices = r.ReadInt32();
                lp.u0 = new float[slices]; lp.lv = new Vector3[slices][]; lp.lc = new Color32[slices][];
                for (int k = 0; k < slices; k++)
                {
                    lp.u0[k] = r.ReadSingle();
                    int n = r.ReadInt32();
                    lp.lv[k] = new Vector3[n]; lp.lc[k] = new Color32[n];
                    for (int j = 0; j < n; j++) { lp.lv[k][j] = V3(r); lp.lc[k][j] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte()); }
                }
                // Loops on bone 9 get side 0; every other bone gets side 1.
                lp.side = lp.bone == 9 ? 0 : 1;
                BuildLoop(lp);
                loops.Add(lp);
            }
        }
        /// <summary>
        /// Reads three consecutive floats as x, y, z.
        /// </summary>
        private static Vector3 V3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// Allocates one zero vertex per stored slice vertex and copies the colours in the same
        /// slice order; LayLoop runs before SetVertices to fill the positions. The mesh is marked
        /// dynamic because its vertices are rewritten.
        /// </summary>
        private void BuildLoop(Loop lp)
        {
            lp.v = new List<Vector3>();
            var cols = new List<Color32>();
            for (int k = 0; k < lp.lv.Length; k++)
                for (int j = 0; j < lp.lv[k].Length; j++)
                { lp.v.Add(Vector3.zero); cols.Add(lp.lc[k][j]); }
            lp.mesh = new Mesh { name = "tae_gi_teeth" };
            lp.mesh.MarkDynamic();
            LayLoop(lp);
            lp.mesh.SetVertices(lp.v);
            lp.mesh.SetColors(cols);
            // Each run of three consecutive vertices forms its own triangle, with no vertices
            // shared, so RecalculateNormals gives flat faces.
            var tris = new int[lp.v.Count];
            for (int j = 0; j < tris.Length; j++) tris[j] = j;
            lp.mesh.triangles = tris;
            lp.mesh.RecalculateNormals();
            lp.mesh.RecalculateBounds();
            var o = new GameObject(lp.mode == 1 ? "buzzsaw" : "chain");
            // Mode 1 loops always ride the bone; other modes ride the saw transform whenever a saw
            // skin exists.
            var parentT = lp.mode == 1 || sawSkin == null ? boneT[lp.bone] : sawT[lp.bone];
            o.transform.SetParent(parentT, false);
            o.AddComponent<MeshFilter>().sharedMesh = lp.mesh;
            var mr = o.AddComponent<MeshRenderer>();
            // Bound to the kaiju lighting like the hull.
            lp.lit = KaijuLighting.Bind(mr, lp.mesh);
            lp.r = mr; lp.t = o.transform;
            mr.enabled = lp.mode == 1; // chain loops start hidden
            // A BuildBand failure is logged once under its key, and the loop is still added by
            // BuildSaws.
            try { BuildBand(lp); }
            catch (Exception e) { Plugin.WarnOnce("giblur", "Gigan: chain blur unavailable: " + e.Message); }
        }
    }
}
