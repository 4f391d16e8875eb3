/*
 * Animates the saw chains and their additive blur ribbons, cuts a skin part into fling-out slabs
 * for a blade swap, and drives the ultimate's readiness, target choice and curved flight. Each
 * frame PoseSaws sets part visibility, decays the rev timers and ramps every loop's speed. It then
 * advances each loop's phase and re-lays its links through LayLoop, which samples LoopFrame or
 * ColumnFrame and bakes points into bone rest space with restRot and restHead; LayBand does the
 * same for the ribbon mesh that BuildBand must create first. UltTick polls UltReady and Prey at
 * most every 0.25 s, then starts the coroutine built by Massacre, and UltDone undoes the ult flags
 * and wards. Fly eases along Bez, derives velocity and acceleration by finite differences, and
 * feeds SetAir and HuntPose each frame.
 */
namespace FennoVio;

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {

    // ---------------- THE LOOPS ----------------
    // Each loop's links are laid along its frame (a flat racetrack for the
    // arm saws, an open column for the buzz blade), then baked into the
    // bone's rest space.
    void LayLoop(Loop lp) {
        // Each link s sits at Repeat(u0[s] + phase, per) along the path. Its offsets lv[s] are
        // read as x along the tangent, y along the normal and z along the loop's fixed side vector
        // lp.n. Results go into lp.v in order, so lp.v must hold as many entries as all lv arrays
        // together.
        int bone = lp.bone;
        Quaternion inv = Quaternion.Inverse(restRot[bone]);
        Vector3 head = restHead[bone];
        int vi = 0;
        for (int s = 0; s < lp.lv.Length; s++) {
            float at = Mathf.Repeat(lp.u0[s] + lp.phase, lp.per);
            Vector3 p, t, n;
            float scale = 1f;
            // Column links shrink toward both ends over half a link pitch: with per 10 and 10
            // links, fade is 0.5, so a link at 0.2 is drawn at scale 0.4. Links whose position
            // lands past L collapse to nothing.
            if (lp.mode == 1) {
                ColumnFrame(lp, at, out p, out t, out n);
                float edge = Mathf.Min(at, lp.L - at);
                float fade = 0.5f * lp.per / Mathf.Max(1, lp.lv.Length);
                scale = at > lp.L ? 0f : Mathf.Clamp01(edge / Mathf.Max(0.0001f, fade));
            } else {
                LoopFrame(lp, at, out p, out t, out n);
            }
            Vector3 side = lp.n;
            for (int k = 0; k < lp.lv[s].Length; k++) {
                Vector3 o = lp.lv[s][k] * scale;
                Vector3 w = p + t * o.x + n * o.y + side * o.z;
                lp.v[vi++] = inv * (w - head);
            }
        }
    }

    /// <summary>
    /// With no control points the column is the straight line o + a*u. Otherwise u is mapped onto
    /// 0..count-1 and lerped between neighbours; i is capped at count-2 so u = L gives the last
    /// point with k = 1. This needs at least two cp entries and a cn array of the same length.
    /// Example: count 5, L 8, u 3 gives f 1.5, i 1, k 0.5.
    /// </summary>
    static void ColumnFrame(Loop lp, float u, out Vector3 P, out Vector3 T, out Vector3 N) {
        if (lp.cp == null) {
            P = lp.o + lp.a * u;
            T = lp.a;
            N = lp.b;
            return;
        }
        int count = lp.cp.Length;
        float f = Mathf.Clamp01(u / Mathf.Max(0.0001f, lp.L)) * (count - 1);
        int i = Mathf.Min((int)f, count - 2);
        float k = f - i;
        P = Vector3.Lerp(lp.cp[i], lp.cp[i + 1], k);
        T = lp.cp[i + 1] - lp.cp[i];
        // Coincident points would give a zero tangent, so the loop's axis a stands in, and b
        // stands in for a zero normal.
        T = T.sqrMagnitude > 1e-10f ? T.normalized : lp.a;
        N = Vector3.Lerp(lp.cn[i], lp.cn[i + 1], k);
        N = N.sqrMagnitude > 1e-10f ? N.normalized : lp.b;
    }

    // straight run, half turn, straight back, half turn
    static void LoopFrame(Loop lp, float u, out Vector3 P, out Vector3 T, out Vector3 N) {
        // The track runs forward along a at +b*r from s0 to s0+L, turns a half circle of radius r,
        // runs back at -b*r, and turns again. Example with L 4 and r 1: u below 4 is the first
        // straight, u below 4+π the first turn, u below 8+π the return, and the rest the second
        // turn.
        float len = lp.L;
        float r = Mathf.Max(0.001f, lp.h);
        u = Mathf.Repeat(u, lp.per);
        if (u < len) {
            P = lp.o + lp.a * (lp.s0 + u) + lp.b * r;
            T = lp.a;
            N = lp.b;
            return;
        }
        if (u < len + Mathf.PI * r) {
            // At ang 0 this meets the end of the first straight (+b*r); at ang π it reaches -b*r,
            // the start of the return run. N points away from the turn's centre.
            float ang = (u - len) / r;
            P = lp.o + lp.a * (lp.s0 + len + r * Mathf.Sin(ang)) + lp.b * (r * Mathf.Cos(ang));
            T = lp.a * Mathf.Cos(ang) - lp.b * Mathf.Sin(ang);
            N = lp.a * Mathf.Sin(ang) + lp.b * Mathf.Cos(ang);
            return;
        }
        if (u < 2f * len + Mathf.PI * r) {
            float back = u - len - Mathf.PI * r;
            P = lp.o + lp.a * (lp.s0 + len - back) - lp.b * r;
            T = -lp.a;
            N = -lp.b;
            return;
        }
        // Mirror of the first turn: it starts at -b*r over s0 and ends at +b*r over s0, closing
        // the loop where u wraps to 0.
        float turn = (u - 2f * len - Mathf.PI * r) / r;
        P = lp.o + lp.a * (lp.s0 - r * Mathf.Sin(turn)) - lp.b * (r * Mathf.Cos(turn));
        T = -lp.a * Mathf.Cos(turn) + lp.b * Mathf.Sin(turn);
        N = -lp.a * Mathf.Sin(turn) - lp.b * Mathf.Cos(turn);
    }

    // the additive blur band that rides a loop once it spins up
    void BuildBand(Loop lp) {
        // Extents start at 0.1, so the ribbon is never thinner than that. The loop takes the
        // largest |y| and |z| of any link offset.
        float yE = 0.1f;
        float zE = 0.1f;
        for (int s = 0; s < lp.lv.Length; s++) {
            for (int k = 0; k < lp.lv[s].Length; k++) {
                yE = Mathf.Max(yE, Mathf.Abs(lp.lv[s][k].y));
                zE = Mathf.Max(zE, Mathf.Abs(lp.lv[s][k].z));
            }
        }
        lp.yE = yE;
        lp.zE = zE;
        // Each sample has four vertices: 0 and 1 span across the side, and 2 and 3 make a strip on
        // the +side face. The racetrack wraps its last quad back to sample 0 through the modulo;
        // the column stops before that quad, which leaves its ends open.
        int segs = lp.mode == 1 ? 24 : 56;
        lp.bandV = new Vector3[segs * 4];
        lp.bandC = new Color[segs * 4];
        var tris = new List<int>();
        for (int i = 0; i < segs; i++) {
            int a = i * 4;
            int b = (i + 1) % segs * 4;
            if (lp.mode == 1 && i == segs - 1) break;
            tris.Add(a); tris.Add(b); tris.Add(b + 1);
            tris.Add(a); tris.Add(b + 1); tris.Add(a + 1);
            tris.Add(a + 2); tris.Add(b + 2); tris.Add(b + 3);
            tris.Add(a + 2); tris.Add(b + 3); tris.Add(a + 3);
        }
        // Vertices stay at zero until LayBand fills them, and the renderer starts disabled;
        // PoseSaws turns it on. It sits under the same parent as lp.t.
        lp.band = new Mesh { name = "tae_gi_blur" };
        lp.band.MarkDynamic();
        lp.band.vertices = lp.bandV;
        lp.band.colors = lp.bandC;
        lp.band.SetTriangles(tris, 0);
        var go = new GameObject("TAE_GiganBlur");
        go.transform.SetParent(lp.t.parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = lp.band;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Mats.Add;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.enabled = false;
        lp.bandR = mr;
    }

    /// <summary>
    /// Requires BuildBand first for bandV, yE and zE. The column divides by segs-1 so its last
    /// sample lands exactly on L. The racetrack divides by segs over its full perimeter 2L + 2πr,
    /// so its last sample stops one step short of the start it wraps back to.
    /// </summary>
    void LayBand(Loop lp, float k) {
        int segs = lp.bandV.Length / 4;
        int bone = lp.bone;
        Quaternion inv = Quaternion.Inverse(restRot[bone]);
        Vector3 head = restHead[bone];
        Color tint = lp.mode == 1 ? new Color(1f, 0.55f, 0.35f) : new Color(0.85f, 0.88f, 1f);
        for (int i = 0; i < segs; i++) {
            float g = (float)i / (lp.mode == 1 ? segs - 1 : segs);
            Vector3 p, t, n;
            if (lp.mode == 1)
                ColumnFrame(lp, g * lp.L, out p, out t, out n);
            else
                LoopFrame(lp, g * (2f * lp.L + 2f * Mathf.PI * Mathf.Max(0.001f, lp.h)), out p, out t, out n);
            Vector3 side = lp.n;
            Vector3 mid = p + n * (lp.yE * 0.9f);
            lp.bandV[i * 4] = inv * (mid - side * (lp.zE * 1.2f) - head);
            lp.bandV[i * 4 + 1] = inv * (mid + side * (lp.zE * 1.2f) - head);
            lp.bandV[i * 4 + 2] = inv * (p + n * (lp.yE * 0.2f) + side * (lp.zE * 1.15f) - head);
            lp.bandV[i * 4 + 3] = inv * (p + n * (lp.yE * 1.1f) + side * (lp.zE * 1.15f) - head);
            // Fourteen streaks run along the path and slide with phase. Example at k 1: streak 0
            // gives glow 1.0 and streak 0.5 gives 0.34, before a random 0.8–1.0 flicker.
            float streak = Mathf.Repeat(g * 14f - lp.phase * 1.7f, 1f);
            float glow = k * (0.25f + 0.75f * Mathf.Pow(1f - streak, 3f)) * (0.8f + 0.2f * UnityEngine.Random.value);
            Color c = tint * glow;
            c.a = glow;
            lp.bandC[i * 4] = c;
            lp.bandC[i * 4 + 1] = c;
            // Multiplying a Color scales alpha too, so the face strip is 60% as bright and as
            // opaque as the cross ribbon.
            lp.bandC[i * 4 + 2] = c * 0.6f;
            lp.bandC[i * 4 + 3] = c * 0.6f;
        }
        lp.band.vertices = lp.bandV;
        lp.band.colors = lp.bandC;
        lp.band.RecalculateBounds();
    }

    /// <summary>
    /// Skin groups 110+i show while the saws are in; sawSkin groups 112+i show while they are out,
    /// each per side and hidden during assembly. SetShown is called only when the state changes.
    /// </summary>
    void PoseSaws(float dt) {
        for (int i = 0; i < 2; i++) {
            bool blade = !sawOut && !assembling && !bladeGone[i];
            skin.SetGroupVisible(110 + i, blade);
            if (sawSkin != null)
                sawSkin.SetGroupVisible(112 + i, sawOut && !assembling && !sawGone[i]);
        }
        if (sawSkin != null) {
            bool show = sawOut && !assembling;
            if (show != sawShown) {
                sawSkin.SetShown(id => true, show);
                sawShown = show;
            }
        }
        buzzT = Mathf.Max(0f, buzzT - dt);
        // While the saw is out and striking or dashing, revT is held at no less than 1.2 s, so the
        // chains keep spinning that long after the move ends.
        revT = Mathf.Max(0f, revT - dt);
        if (sawOut && (striking || dashing))
            revT = Mathf.Max(revT, 1.2f);

        for (int li = 0; li < loops.Count; li++) {
            Loop lp = loops[li];
            // The mode-1 loop depends only on partGone[5]; arm loops need the saw out, no
            // assembly, and that side intact. An off loop drops to speed 0 and fast false, so its
            // next spin-up fires Rev again.
            bool on = lp.mode == 1 ? !partGone[5] : sawOut && !assembling && !sawGone[lp.side];
            if (lp.r.enabled != on) lp.r.enabled = on;
            if (!on) {
                if (lp.bandR != null && lp.bandR.enabled) lp.bandR.enabled = false;
                lp.speed = 0f;
                lp.fast = false;
                continue;
            }
            bool want = lp.mode == 1 ? buzzOn || buzzT > 0f : revT > 0f || striking || dashing;
            lp.speedWant = want ? 34f : 0f;
            // Speed climbs toward 34 at 90 per second (about 0.38 s) and falls at 30 per second
            // (about 1.1 s). Rev fires once, on the frame speed first passes 12.
            lp.speed = Mathf.MoveTowards(lp.speed, lp.speedWant, dt * (want ? 90f : 30f));
            float k = Mathf.Clamp01(lp.speed / 34f);
            bool fast = lp.speed > 12f;
            if (fast && !lp.fast) Rev(lp);
            lp.fast = fast;
            if (lp.speed < 0.01f) {
                if (lp.bandR != null && lp.bandR.enabled) lp.bandR.enabled = false;
                continue;
            }
            // never more than a fraction of a link per frame, so the chain can't strobe backwards
            int links = Mathf.Max(1, lp.u0.Length);
            float pitchLen = lp.per / links;
            // Example: speed 34 at dt 0.02 asks for 0.17; with per 10 and 20 links the cap is
            // 0.19, so it is not clamped. Mode-1 loops run backwards.
            float step = Mathf.Min(lp.speed * dt * 0.25f, pitchLen * 0.38f);
            lp.phase += step * (lp.mode == 1 ? -1f : 1f);
            LayLoop(lp);
            lp.mesh.SetVertices(lp.v);
            if (lp.lit != null) lp.lit.Deform(lp.v);
            lp.mesh.RecalculateBounds();
            if (lp.bandR != null) {
                // The ribbon shows only above k 0.3, which is speed 10.2. Its brightness is
                // Fx.SS(0.3, 1, k) scaled by 0.8 for mode 1 and 0.6 for the arm loops.
                bool blur = k > 0.3f;
                if (lp.bandR.enabled != blur) lp.bandR.enabled = blur;
                if (blur) LayBand(lp, Fx.SS(0.3f, 1f, k) * (lp.mode == 1 ? 0.8f : 0.6f));
            }
            if (!fast) continue;
            // Each effect rolls once per frame with probability rate*dt, so at small dt it fires
            // about rate times per second. Mode 1 also jitters spasmRoll and spasmPitch.
            if (lp.mode == 1) {
                Vector3 front = SawFront;
                if (UnityEngine.Random.value < dt * 40f)
                    Fx3D.Sparks(front + UnityEngine.Random.insideUnitSphere * (0.6f * S), fwd * 0.6f + Vector3.down * 0.8f + UnityEngine.Random.insideUnitSphere * 0.4f, 4, 14f, Color.white, new Color(1f, 0.55f, 0.2f), 0.04f);
                if (UnityEngine.Random.value < dt * 6f)
                    Vfx.Light(front + fwd * (0.8f * S), new Color(1f, 0.45f, 0.2f), 9f * S, 2.5f, 0.1f, 0.5f);
                if (UnityEngine.Random.value < dt * 4f)
                    Fx3D.Puff(front, Vector3.up * 1.5f + fwd, 0.3f * S, 1.6f * S, 0.9f, Pal.A(Pal.Ink, 0.35f), Pal.A(Pal.Ink, 0f), false);
                spasmRoll += UnityEngine.Random.Range(-1f, 1f) * 60f * dt;
                spasmPitch += UnityEngine.Random.Range(-1f, 1f) * 40f * dt;
            } else {
                Vector3 tip = BladeTip(lp.side);
                Vector3 wrist = Wristpos(lp.side);
                // Falls back to fwd when tip and wrist coincide. The arm saws also shake bladeLag
                // every fast frame.
                Vector3 dir = (tip - wrist).sqrMagnitude > 0.0001f ? (tip - wrist).normalized : fwd;
                if (UnityEngine.Random.value < dt * (striking || dashing ? 40f : 14f))
                    Fx3D.Sparks(tip, dir + UnityEngine.Random.insideUnitSphere * 0.5f, 3, 12f, Color.white, GiPal.CrimsonHot, 0.035f);
                if (UnityEngine.Random.value < dt * 3f)
                    Fx3D.Puff(wrist, Vector3.up * 1.2f - dir * 0.5f, 0.2f * S, 1f * S, 0.8f, Pal.A(Pal.Ink, 0.4f), Pal.A(Pal.Ink, 0f), false);
                bladeLag.v += UnityEngine.Random.insideUnitSphere * (6f * S * dt * 60f * 0.02f);
            }
        }
    }

    // the kick as a loop comes up to speed
    void Rev(Loop lp) {
        // Mode 1 gets a star, ring, spark and smoke burst at SawFront, a backward kick and a
        // screen shake. Arm loops instead spray sparks at six evenly spaced points from wrist to
        // tip, jolt bladeLag, and raise armSnap to at least 0.5.
        if (lp.mode == 1) {
            Vector3 front = SawFront;
            Fx.Star(front, 4f * S, Color.white, 0.12f);
            Fx.Ring(front, Fx.Rot(fwd, Vector3.up), 0.4f * S, 5f * S, 0.25f, Pal.A(new Color(1f, 0.6f, 0.3f), 0.8f), true, true);
            Fx3D.Sparks(front, fwd + Vector3.up, 20, 14f, Color.white, new Color(1f, 0.55f, 0.2f), 0.05f);
            Fx3D.Puff(front, Vector3.up * 2f, 0.4f * S, 2.4f * S, 1.2f, Pal.A(Pal.Ink, 0.55f), Pal.A(Pal.Ink, 0f), false);
            Kick(-fwd, 0.4f);
            ScreenFx.Shake(0.4f, 0.15f);
            return;
        }
        Vector3 tip = BladeTip(lp.side);
        Vector3 wrist = Wristpos(lp.side);
        for (int i = 0; i < 6; i++)
            Fx3D.Sparks(Vector3.Lerp(wrist, tip, i / 5f), UnityEngine.Random.onUnitSphere + Vector3.up * 0.5f, 3, 9f, Color.white, GiPal.CrimsonHot, 0.035f);
        Fx.Star(tip, 2.4f * S, Color.white, 0.1f);
        Fx3D.Puff(wrist, Vector3.up * 2f, 0.3f * S, 1.8f * S, 1f, Pal.A(Pal.Ink, 0.6f), Pal.A(Pal.Ink, 0f), false);
        bladeLag.v += (UnityEngine.Random.onUnitSphere + Vector3.up) * (3f * S);
        armSnap[lp.side] = Mathf.Max(armSnap[lp.side], 0.5f);
        ScreenFx.Shake(0.2f, 0.1f);
    }

    // ---------------- BLADE SWAP ----------------
    // Cut a skin part into `count` slabs stacked along its height, each a
    // child of the bone, with a home and a fling-out position.
    List<Frag> Fragments(ModelSkin s, int id, int bone, int count) {
        // Reads each matching surface's vertex array as consecutive triangle triples and puts them
        // in bone rest space. Colors fall back to gray when colors32 is too short.
        var frags = new List<Frag>();
        var tris = new List<Vector3[]>();
        var cols = new List<Color32[]>();
        Quaternion inv = Quaternion.Inverse(restRot[bone]);
        Vector3 head = restHead[bone];
        for (int i = 0; i < s.SurfaceCount; i++) {
            if (s.MaterialAt(i) != id) continue;
            Mesh src = s.SourceAt(i);
            Vector3[] vs = src.vertices;
            Color32[] cs = src.colors32;
            for (int k = 0; k + 2 < vs.Length; k += 3) {
                tris.Add(new[] { inv * (vs[k] - head), inv * (vs[k + 1] - head), inv * (vs[k + 2] - head) });
                cols.Add(cs.Length > k + 2
                    ? new[] { cs[k], cs[k + 1], cs[k + 2] }
                    : new Color32[] { Color.gray, Color.gray, Color.gray });
            }
        }
        // An empty list comes back when no surface has material id.
        if (tris.Count == 0) return frags;
        var order = new List<int>();
        for (int i = 0; i < tris.Count; i++) order.Add(i);
        // Triangles are ordered by the sum of their corner heights, which gives the same order as
        // their centroid heights.
        order.Sort((x, y) => (tris[x][0].y + tris[x][1].y + tris[x][2].y).CompareTo(tris[y][0].y + tris[y][1].y + tris[y][2].y));
        // Example: 10 triangles and count 4 give per 3 and slabs of 3, 3, 3 and 1. With 9
        // triangles the fourth slab is empty and the loop stops, so fewer than count slabs can
        // come back.
        int per = Mathf.CeilToInt((float)tris.Count / count);
        for (int m = 0; m < count; m++) {
            int from = m * per;
            int to = Mathf.Min(tris.Count, from + per);
            if (from >= to) break;
            Vector3 mid = Vector3.zero;
            for (int w = from; w < to; w++)
                mid += (tris[order[w]][0] + tris[order[w]][1] + tris[order[w]][2]) / 3f;
            mid /= to - from;
            var mb = new MB();
            for (int w = from; w < to; w++) {
                Vector3[] tri = tris[order[w]];
                Color32[] col = cols[order[w]];
                // Vertices are stored relative to the slab centroid, and the GameObject is placed
                // at that centroid, so each slab starts exactly where its triangles were.
                int i0 = mb.V(tri[0] - mid, col[0]);
                int i1 = mb.V(tri[1] - mid, col[1]);
                int i2 = mb.V(tri[2] - mid, col[2]);
                mb.Tri(i0, i1, i2);
            }
            Mesh mesh = mb.ToMesh("tae_gi_frag");
            var go = new GameObject("TAE_GiganFrag");
            go.transform.SetParent(boneT[bone], false);
            go.transform.localPosition = mid;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            KaijuLighting.Bind(go.AddComponent<MeshRenderer>(), mesh);
            // outPos pushes each slab 0.9 outward horizontally, alternately 0.3 up or down, and
            // delays each slab 0.06 s more than the last. A slab on the bone axis takes a random
            // direction.
            Vector3 outDir = new Vector3(mid.x, 0f, mid.z);
            if (outDir.sqrMagnitude < 0.0001f) outDir = UnityEngine.Random.onUnitSphere;
            frags.Add(new Frag {
                t = go.transform,
                mesh = mesh,
                home = mid,
                outPos = mid + outDir.normalized * 0.9f + Vector3.up * 0.3f * (m % 2 == 0 ? 1f : -1f),
                spinAxis = UnityEngine.Random.onUnitSphere,
                delay = m * 0.06f,
            });
        }
        return frags;
    }

    /// <summary>
    /// Destroys both the GameObject and the runtime mesh, then clears the list, so a second call
    /// does nothing.
    /// </summary>
    static void KillFrags(List<Frag> f) {
        for (int i = 0; i < f.Count; i++) {
            if (f[i].t != null) Destroy(f[i].t.gameObject);
            if (f[i].mesh != null) Destroy(f[i].mesh);
        }
        f.Clear();
    }

    /// <summary>
    /// Drops both fragment sets. If assembly was still running, it clears the flag, which lets
    /// PoseSaws show blades and saws again, and sparks both wrists.
    /// </summary>
    void SwapCleanup() {
        KillFrags(swapOld);
        KillFrags(swapNew);
        if (assembling) {
            assembling = false;
            Fx3D.Sparks(Wristpos(0), Vector3.up, 6, 8f, Color.white, GiPal.CrimsonHot, 0.04f);
            Fx3D.Sparks(Wristpos(1), Vector3.up, 6, 8f, Color.white, GiPal.CrimsonHot, 0.04f);
        }
    }

    // ---------------- ULTIMATE ----------------
    bool UltReady {
        get {
            // Any blocking state returns false before Ultimate.Gate or Ultimate.Answer is asked.
            if (!Fighting || ultUsed || ultOn || !Ultimate.On || hidden || carried || cineHeld || downT > 0f) return false;
            return Ultimate.Gate(hp, maxHp, ultUsed) || Ultimate.Answer(u, hp, maxHp, ultUsed);
        }
    }

    void UltTick() {
        if (eyeTrailOn) DrawEyeTrail();
        // Once the ultimate is ready, prey is searched at most every 0.25 s. While busy it fires
        // only when Answer is true, and then the current action is interrupted first.
        if (!UltReady || Time.time < preyLookAt) return;
        preyLookAt = Time.time + 0.25f;
        List<UnitRef> prey = Prey();
        if (prey.Count == 0) return;
        Ultimate.Tell(u, GiPal.Crimson, 3f * S);
        if (!Ultimate.Answer(u, hp, maxHp, ultUsed) && busy) return;
        if (busy) Interrupt();
        ultOn = true;
        // ultUsed is set before the coroutine starts, so UltReady stays false from then on.
        ultUsed = true;
        StartCoroutine(Run(Massacre(prey)));
    }

    // the nearest giants first; failing those, the thickest knots of a crowd
    List<UnitRef> Prey() {
        // First choice is up to 4 living giants within 120*S, nearest first by flat distance.
        var prey = new List<UnitRef>(6);
        for (int i = 0; i < foes.Count; i++) {
            UnitRef f = foes[i];
            if (f.unit != null && !f.Dead && f.Giant && Hydra.Flat(Foot(f), pos) < 120f * S)
                prey.Add(f);
        }
        prey.Sort((a, b) => Hydra.Flat(Foot(a), pos).CompareTo(Hydra.Flat(Foot(b), pos)));
        if (prey.Count > 4) prey.RemoveRange(4, prey.Count - 4);
        if (prey.Count > 0) return prey;

        int near = 0;
        for (int i = 0; i < foes.Count; i++)
            if (foes[i].unit != null && !foes[i].Dead && Hydra.Flat(foes[i].Center, pos) < 70f * S)
                near++;
        // The crowd fallback needs at least 8 living foes within 70*S; otherwise the empty list
        // comes back.
        if (near < 8) return prey;

        // Takes up to 5 foes, in list order, whose CountIn at 8*S is at least 3, each at least
        // 14*S from every foe already picked.
        for (int i = 0; i < foes.Count && prey.Count < 5; i++) {
            UnitRef f = foes[i];
            if (f.unit == null || f.Dead || Hydra.Flat(f.Center, pos) > 70f * S || CountIn(f.Center, 8f * S) < 3) continue;
            bool apart = true;
            for (int k = 0; k < prey.Count; k++) {
                if (Hydra.Flat(prey[k].Center, f.Center) < 14f * S) { apart = false; break; }
            }
            if (apart) prey.Add(f);
        }
        return prey;
    }

    void UltDone() {
        // The cast is ended here only when it has no clash attached.
        if (ultCast != null && ultCast.clash == null) Ultimate.End(ultCast);
        eyeTrailOn = false;
        ultOn = false;
        invulnUntil = 0f;
        Ultimate.Unward(u);
        Combat.Unsteadfast(u);
        if (hidden) Show(true);
    }

    UnitRef PickPrey(List<UnitRef> prey, int k) {
        // Cycles from index k mod count, skipping dead entries; with 3 prey and k 4 it starts at
        // index 1. Failing that, it takes the first living foe within 90*S, or null.
        for (int i = 0; i < prey.Count; i++) {
            UnitRef p = prey[(k + i) % prey.Count];
            if (p != null && p.unit != null && !p.Dead) return p;
        }
        for (int i = 0; i < foes.Count; i++)
            if (foes[i].unit != null && !foes[i].Dead && Hydra.Flat(foes[i].Center, pos) < 90f * S)
                return foes[i];
        return null;
    }

    static bool Airborne(UnitRef o) {
        // Only giants count, and one is airborne when any of the five listed forms it carries
        // reports Aloft.
        if (o == null || !o.Giant) return false;
        return (o.phoenix != null && o.phoenix.Aloft)
            || (o.mothra != null && o.mothra.Aloft)
            || (o.hydra != null && o.hydra.Aloft)
            || (o.sgod != null && o.sgod.Aloft)
            || (o.orga != null && o.orga.Aloft);
    }

    float Size(UnitRef o) {
        // Non-giants use half of Hydra.SizeOf; giants use KaijuOps.Girth.
        if (!o.Giant) return 0.5f * Hydra.SizeOf(o);
        return KaijuOps.Girth(o);
    }

    Vector3 Where(UnitRef o) {
        if (!o.Giant) return o.Center;
        return Aim(o);
    }

    // ---------------- FLIGHT ----------------
    Vector3 Root => new Vector3(pos.x, groundY + lift, pos.z);

    void SetAir(Vector3 p) {
        // Keeps pos.y and stores the height above the ground under p as lift, clamped at 0, then
        // resets terrain and nav.
        pos = new Vector3(p.x, pos.y, p.z);
        float ground = GroundAt(p);
        groundY = ground;
        lift = Mathf.Max(0f, p.y - ground);
        ultAir = true;
        terrain.Reset();
        nav.Reset();
    }

    static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t) {
        // Cubic Bernstein form: t 0 gives a and t 1 gives d, while b and c only pull the curve.
        float s = 1f - t;
        return s * s * s * a + 3f * s * s * t * b + 3f * s * t * t * c + t * t * t * d;
    }

    // follow a cubic curve; the pose reads its velocity and acceleration
    IEnumerator Fly(Vector3 a, Vector3 c1, Vector3 c2, Vector3 b, float dur, UnitRef look, bool cruise, Action<float, float> step) {
        // Smoothstep easing is used, or for cruise a 35% blend from linear toward it; at k 0.25
        // that gives 0.156 or 0.217. The final frame has k clamped to 1, so it lands exactly on b.
        float t = 0f;
        Vector3 last = Bez(a, c1, c2, b, 0f);
        Vector3 lastV = Vector3.zero;
        bool first = true;
        while (t < dur) {
            float dt = Time.deltaTime;
            // Frames with zero dt are skipped, which keeps the velocity and acceleration divisions
            // finite. The first frame reports zero acceleration.
            if (dt <= 0f) { yield return null; continue; }
            t += dt;
            float k = Mathf.Clamp01(t / dur);
            float e = cruise ? Mathf.Lerp(k, k * k * (3f - 2f * k), 0.35f) : k * k * (3f - 2f * k);
            Vector3 p = Bez(a, c1, c2, b, e);
            Vector3 v = (p - last) / dt;
            Vector3 acc = first ? Vector3.zero : (v - lastV) / dt;
            first = false;
            last = p;
            lastV = v;
            SetAir(p);
            HuntPose(v, acc, look, dt);
            Wake(v, dt);
            step?.Invoke(k, dt);
            yield return null;
        }
    }

    // pitched into the dive, banked into the turn, legs trailing, arms tucked
    // unless the slashing side is mid-swing
    void HuntPose(Vector3 v, Vector3 acc, UnitRef look, float dt) {
        Vector3 flat = v;
        flat.y = 0f;
        float speed = v.magnitude;
        float ground = flat.magnitude;
        // k is speed as a fraction of 55*S. Yaw follows the horizontal heading at up to 1100
        // degrees per second, and only when moving faster than 2*S on the ground.
        float k = Mathf.Clamp01(speed / (55f * S));
        if (ground > 2f * S)
            yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, 1100f * dt);
        float climb = Mathf.Atan2(v.y, Mathf.Max(0.01f, ground)) * Mathf.Rad2Deg;
        // Example at k 1: level flight pitches to 82, a 45 degree climb to 52.75, and diving adds
        // pitch, clamped to -50..88.
        pitch = Mathf.Clamp(Mathf.Lerp(8f, 82f, k) - climb * 0.65f * k, -50f, 88f);
        float side = Vector3.Dot(acc, right);
        // Sideways acceleration sets roll at 0.11 degrees per unit divided by S, clamped to ±78
        // and faded by k.
        roll = Mathf.Clamp(side * 0.11f / Mathf.Max(0.3f, S), -78f, 78f) * k;
        lean = 0f;
        crouch = 0.15f * (1f - k);
        twist = 0f;
        sailWant = 1f;
        tailStiff = 0.7f + 0.3f * k;
        tailLift = Mathf.Lerp(12f, 30f, k);
        tailSwing = -roll * 0.6f;
        headBusy = true;
        headPitchMin = -88f;
        Vector3 heading = speed > 1f ? v / speed : fwd;
        // Looks at a living target's Where point; otherwise it looks 30*S ahead along the heading.
        headLook = look != null && look.unit != null && !look.Dead ? Where(look) : C + heading * (30f * S);
        visorK = 1f;
        Vector3 back = speed > 1f ? -v / speed : -fwd;
        for (int i = 0; i < 2; i++) {
            float sign = i == 0 ? -1f : 1f;
            footW[i] = k;
            footAim[i] = Hip(i) + back * (4.6f * S) + right * (sign * 0.35f * S) + Vector3.down * (0.6f * S * (1f - k));
            Vector3 tucked = Shoulder(i) + back * (3f * S) + right * (sign * 1.3f * S) + Vector3.down * (0.5f * S);
            float sk = i == slashSide ? SlashK() : 0f;
            Vector3 end = C + heading * (3.2f * S) - right * (sign * 2.6f * S);
            Vector3 wide = Shoulder(i) + right * (sign * 3.6f * S) + back * (0.5f * S);
            // The slashing arm sweeps from tucked to wide while sk is below 0.35, then eases out
            // to end across the body; the other arm stays tucked.
            armAim[i] = sk <= 0f ? tucked
                : sk < 0.35f ? Vector3.Lerp(tucked, wide, sk / 0.35f)
                : Vector3.Lerp(wide, end, Fx.Out((sk - 0.35f) / 0.65f));
            armW[i] = 1f;
            armSnap[i] = 1f;
            bladeRoll[i] = sign * (sk > 0f ? 20f : 75f);
        }
    }

    float SlashK() {
        // Written as !(slashT < 0.3), so NaN also returns 0; a negative slashT clamps to 0.
        if (!(slashT < 0.3f)) return 0f;
        return Mathf.Clamp01(slashT / 0.3f);
    }
}
