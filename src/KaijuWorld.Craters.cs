using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace FennoVio
{
    internal sealed partial class KaijuWorld : MonoBehaviour
    {
        private void FindLeaves()
        {
            leavesFound = true;
            // Every transform under a prop is gathered so decor detection can leave props out.
            propTs.Clear();
            for (int i = 0; i < props.Count; i++)
                if (props[i] != null && props[i].t != null)
                    foreach (Transform x in props[i].t.GetComponentsInChildren<Transform>(true)) propTs.Add(x);
            if (fadingFoliage == null) fadingFoliage = Reflect.FindType(typeof(Component), new[] { "FadingFoliage" });
            foreach (MeshFilter mf in Object.FindObjectsOfType<MeshFilter>())
            {
                try
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    MeshRenderer r = mf.GetComponent<MeshRenderer>();
                    if (r == null) continue;
                    // never our own pieces; never a rigidbody (debris is physics's job)
                    Transform root = mf.transform.root;
                    if (root != null && root.name.StartsWith("TAE_")) continue;
                    if (mf.GetComponentInParent<Rigidbody>() != null) continue;
                    Behaviour fader = fadingFoliage != null ? mf.GetComponent(fadingFoliage) as Behaviour : null;
                    bool fol = fader != null;
                    if (!fol)
                    {
                        // leaves by material/shader/name
                        Material m = r.sharedMaterial;
                        string sh = m != null && m.shader != null ? m.shader.name : "";
                        fol = sh.IndexOf("Foliage", StringComparison.OrdinalIgnoreCase) >= 0
                            || sh.IndexOf("Grass", StringComparison.OrdinalIgnoreCase) >= 0
                            || LeafLike(mf.name) || LeafLike(mf.sharedMesh.name) || (m != null && LeafLike(m.name));
                    }
                    bool decor = false;
                    if (!fol)
                    {
                        // other dressing: no collider, no prop behind it, nothing sky-like, nothing that moves,
                        // and not as big as a hill
                        if (mf.GetComponent<Collider>() != null || propTs.Contains(mf.transform) || Skyish(mf.name)
                            || Skyish(mf.sharedMesh.name)) continue;
                        // Non-static objects under a Lively root are skipped.
                        if (root != null && !mf.gameObject.isStatic && Lively(root)) continue;
                        Bounds db = r.bounds;
                        // More than 30 m tall or more than 120 m × 120 m of footprint counts as
                        // landscape, not dressing.
                        if (db.size.y > 30f || db.size.x * db.size.z > 14400f) continue;
                        decor = true;
                    }
                    else if (r.bounds.size.y > 30f) continue;   // tall = a tree hull, not ground cover
                    leaves.Add(new Leaf { mf = mf, r = r, fader = fader, orig = mf.sharedMesh, decor = decor });
                }
                catch (Exception) { }
            }
            if (leaves.Count > 0) Plugin.Log.LogInfo("Map destruction: " + leaves.Count + " foliage meshes will follow the ground");
        }

        private void SettleLeaves(Vector3 at, float R)
        {
            // The scene is scanned lazily on the first settle, once until RestoreLeaves resets the
            // flag.
            if (!leavesFound) FindLeaves();
            SettleProps(at, R);
            SettleSlabs(at, R);
            // A second pass over the same area runs 1.2 s later.
            reRubble.Add(new Later { at = at, R = R, time = Time.time + 1.2f });
            for (int li = 0; li < leaves.Count; li++)
            {
                Leaf L = leaves[li];
                if (L.mf == null || L.r == null) continue;
                Bounds b = L.r.bounds;
                // Distance from the hit to the nearest point of the XZ footprint, zero inside it.
                // For example, a centre at x=10 with extent 3 and a hit at x=15 gives dx=2.
                float dx = Mathf.Max(0, Mathf.Abs(at.x - b.center.x) - b.extents.x), dz = Mathf.Max(0, Mathf.Abs(at.z - b.center.z) - b.extents.z);
                if (dx * dx + dz * dz > R * R) continue;
                Bend(L);
            }
        }

        // props over lowered ground sink with it; big or fixed ones that lose their footing are knocked loose instead
        private void SettleProps(Vector3 at, float R)
        {
            for (int i = 0; i < props.Count; i++)
            {
                Prop p = props[i];
                if (p == null || p.gone || p.st != null || p.t == null) continue;
                float dx = p.b.center.x - at.x, dz = p.b.center.z - at.z, rr = R + p.size * 0.5f;
                if (dx * dx + dz * dz > rr * rr) continue;
                float c = Drop(p.b.center.x, p.b.center.z);
                int gone = 0;
                if (Drop(p.b.min.x, p.b.min.z) < -0.3f) gone++;
                if (Drop(p.b.max.x, p.b.min.z) < -0.3f) gone++;
                if (Drop(p.b.min.x, p.b.max.z) < -0.3f) gone++;
                if (Drop(p.b.max.x, p.b.max.z) < -0.3f) gone++;
                if (c > -0.12f && gone < 3) continue;                    // its own spot is still there: leave it be
                // Batched, fixed or wider-than-14 m props can't be moved. They stay put until the
                // centre drops below -0.35 m or three corners go, and then they are popped.
                if (p.batched || !p.movable || p.size > 14f)
                {
                    // a big structure can't sink; knock it loose once its footing is gone
                    if (c < -0.35f || gone >= 3) Pop(p, p.b.center, Vector3.down, 2f, Harm.Blunt);
                    continue;
                }
                // A prop triggered only by three sunken corners still sinks at least 12 cm.
                c = Mathf.Min(c, -0.12f);                                // settle it into the new ground
                float baseY;
                // The first settle records the untouched height, and the target is that plus the
                // drop from the original ground. Repeated settles therefore set an absolute height
                // and never add up.
                if (!propBaseY.TryGetValue(p.t, out baseY)) { baseY = p.t.position.y; propBaseY[p.t] = baseY; }
                float want = baseY + c;
                float dy = want - p.t.position.y;
                if (Mathf.Abs(dy) < 0.02f) continue;
                Posed(p.t);
                p.t.position += Vector3.up * dy;
                // Keep the cached bounds at the new height so later samples and checks see where
                // the prop now is.
                p.b.center += Vector3.up * dy;
            }
        }

        // foundation slabs press down once the ground under them has dropped below their recorded floor
        private void SettleSlabs(Vector3 at, float R)
        {
            for (int i = 0; i < slabs.Count; i++)
            {
                GameObject s = slabs[i];
                if (s == null) continue;
                Vector3 p = s.transform.position;
                float dx = p.x - at.x, dz = p.z - at.z;
                // The radius widens to about 1.22 R (the square root of 1.5).
                if (dx * dx + dz * dz > R * R * 1.5f) continue;
                float hn, ho;
                if (!Heights(p.x, p.z, out ho, out hn)) continue;
                float floor;
                if (!slabFloor.TryGetValue(s, out floor)) continue;
                // slabFloor holds the ground height the slab last sat on. The slab moves only by
                // the further drop since then, and the new floor is stored so the next pass
                // doesn't move it again.
                float drop = hn - floor;
                if (drop > -0.1f) continue;
                s.transform.position = p + Vector3.up * drop;
                slabFloor[s] = hn;
            }
        }

        // the delayed second pass over a hit area
        private void TickReRubble()
        {
            for (int i = reRubble.Count - 1; i >= 0; i--)
            {
                if (Time.time < reRubble[i].time) continue;
                // Walking backwards lets RemoveAt drop finished entries without skipping the next
                // one.
                Later j = reRubble[i]; reRubble.RemoveAt(i);
                Unsettle(new Bounds(j.at, new Vector3(j.R * 2f, 60f, j.R * 2f)));
                SettleMarks(j.at, j.R);
                SettleBurns(j.at, j.R);
            }
        }

        private void Bend(Leaf L)
        {
            if (L.skip) return;
            Transform t = L.mf.transform;
            if (L.decor && !L.based)
            {
                // decor far above or below the ground under it isn't ground dressing: leave it alone
                Bounds b = L.r.bounds;
                bool held = Heights(b.center.x, b.center.z, out float was, out _);
                // Off every ground the check is left undone and tried again on the next settle.
                if (!held) return;
                L.based = true;
                // Decor whose bottom is more than 3 m from the original ground is skipped for
                // good.
                if (Mathf.Abs(b.min.y - was) > 3f) { L.skip = true; return; }
            }
            if (!L.orig.isReadable)
            {
                // a mesh that isn't readable can't be rebuilt: hide it once its footprint has dropped away
                Bounds db = L.r.bounds;
                int gone = 0;
                for (int i = 0; i < 5; i++) for (int j = 0; j < 5; j++)
                        if (Drop(Mathf.Lerp(db.min.x, db.max.x, i / 4f), Mathf.Lerp(db.min.z, db.max.z, j / 4f)) < -0.3f) gone++;
                // Hidden when the centre drops more than 35 cm, or when 7 of the 25 grid samples
                // drop more than 30 cm.
                if (Drop(db.center.x, db.center.z) < -0.35f || gone >= 7)
                {
                    if (!L.hidden) { L.hidden = true; if (L.fader != null) L.fader.enabled = false; L.r.enabled = false; dirty = true; }
                }
                return;
            }
            if (L.copy == null)
            {
                // A private copy is edited so the shared mesh asset stays as it was. RestoreLeaves
                // swaps the original back and destroys the copy.
                L.copy = Object.Instantiate(L.orig);
                L.copy.name = L.orig.name + "_dug";
                L.v0 = L.orig.vertices;
                L.v = new Vector3[L.v0.Length];
                L.mf.sharedMesh = L.copy;
                dirty = true;
            }
            bool moved = false;
            // small decor moves rigidly by the drop under its centre
            Bounds lb = L.r.bounds;
            if (L.decor && lb.size.x < 8f && lb.size.z < 8f)
            {
                float hBefore, hAfter;
                if (!Heights(lb.center.x, lb.center.z, out hBefore, out hAfter)) return;
                // Min with zero means small decor only ever sinks and is never raised.
                float lift = Mathf.Min(0f, hAfter - hBefore);
                // A world offset is turned into a local one, so the object's scale and rotation
                // are accounted for.
                Vector3 dw = t.InverseTransformVector(Vector3.up * lift);
                for (int i = 0; i < L.v0.Length; i++) L.v[i] = L.v0[i] + dw;
                L.copy.vertices = L.v;
                L.copy.RecalculateBounds();
                return;
            }
            for (int i = 0; i < L.v0.Length; i++)
            {
                Vector3 w = t.TransformPoint(L.v0[i]);
                float hc, hn;
                // Vertices are rebuilt from v0 on every call, so ground that dropped less than 4
                // cm puts a vertex back where it started instead of leaving an older offset.
                if (!Heights(w.x, w.z, out hc, out hn) || hn >= hc - 0.04f)
                {
                    L.v[i] = L.v0[i];
                    continue;
                }
                float drop = hn - hc;
                float esc = w.y - hc;
                // Leaves keep less of their height above the old ground the deeper it drops: all
                // of it at -0.4 m or less, 12% at -1.4 m or more. For example, a drop of -0.9 m
                // keeps 56%. Decor keeps all of it. The 0.02 floor keeps every vertex just above
                // the new ground.
                float gone = L.decor ? 1f : Mathf.Lerp(1f, 0.12f, Mathf.InverseLerp(-0.4f, -1.4f, drop));
                w.y = hn + Mathf.Max(0.02f, esc * gone);
                L.v[i] = t.InverseTransformPoint(w);
                moved = true;
            }
            if (!moved) return;
            L.copy.vertices = L.v;
            L.copy.RecalculateBounds();
        }

        private float Drop(float x, float z)
        {
            float before, after;
            return Heights(x, z, out before, out after) ? after - before : 0f;
        }

        // the original and current ground heights at (x,z), from the dented grounds or the swapped terrains;
        // false off all of them
        private bool Heights(float x, float z, out float was, out float now)
        {
            was = now = 0f;
            // Mesh grounds are checked before swapped terrains, and the first one that covers the
            // point in both its current and original heights wins.
            for (int i = 0; i < grounds.Count; i++)
            {
                Ground g = grounds[i];
                if (!g.ready || !g.shown || g.h0 == null) continue;
                now = SampleH(g, x, z);
                if (float.IsNaN(now)) continue;
                was = SampleH0(g, x, z);
                if (!float.IsNaN(was)) return true;
            }
            for (int i = 0; i < swaps.Count; i++)       // swapped terrains
            {
                Swap s = swaps[i];
                if (s.t == null || s.orig == null || s.t.terrainData == null) continue;
                Vector3 o = s.t.GetPosition();
                Vector3 sz = s.t.terrainData.size;
                // Normalised 0..1 coordinates across the terrain. GetInterpolatedHeight returns
                // heights relative to the terrain, so o.y is added.
                float u = (x - o.x) / sz.x, v = (z - o.z) / sz.z;
                if (u < 0 || v < 0 || u > 1 || v > 1) continue;
                now = o.y + s.t.terrainData.GetInterpolatedHeight(u, v);
                was = o.y + s.orig.GetInterpolatedHeight(u, v);
                return true;
            }
            return false;
        }

        private float SampleH0(Ground g, float x, float z)
        {
            float u = (x - g.ox) / g.s, v = (z - g.oz) / g.s;
            int i0 = Mathf.FloorToInt(u), j0 = Mathf.FloorToInt(v);
            // i0+1 and j0+1 must stay inside the grid. For example, with s=2 and ox=0, x=5 gives
            // u=2.5, i0=2 and fu=0.5.
            if (i0 < 0 || j0 < 0 || i0 >= g.nx - 1 || j0 >= g.nz - 1) return float.NaN;
            float fu = u - i0, fv = v - j0;
            float h00 = g.h0[i0 + g.nx * j0], h10 = g.h0[i0 + 1 + g.nx * j0], h01 = g.h0[i0 + g.nx * (j0 + 1)], h11 = g.h0[i0 + 1 + g.nx * (j0 + 1)];
            // A NaN corner anywhere in the cell makes the whole sample NaN, and Heights moves on
            // to the next ground.
            if (float.IsNaN(h00) || float.IsNaN(h10) || float.IsNaN(h01) || float.IsNaN(h11)) return float.NaN;
            return Mathf.Lerp(Mathf.Lerp(h00, h10, fu), Mathf.Lerp(h01, h11, fu), fv);
        }

        private void RestoreLeaves()
        {
            for (int i = 0; i < leaves.Count; i++)
            {
                Leaf L = leaves[i];
                // The original is put back before the copy is destroyed, so the filter never holds
                // a destroyed mesh.
                if (L.mf != null && L.copy != null) L.mf.sharedMesh = L.orig;
                if (L.copy != null) Destroy(L.copy);
                if (L.hidden) { if (L.r != null) L.r.enabled = true; if (L.fader != null) L.fader.enabled = true; }
            }
            leaves.Clear();
            leavesFound = false;
            propBaseY.Clear();
            propTs.Clear();
            lively.Clear();
            slabFloor.Clear();
            reRubble.Clear();
        }

        // ---------- nodes ----------

        // blasts dig a round pit, swipes a directed trench, anything else a wider shallow bowl
        private void Crater(Vector3 at, float R, float power, Vector3 dir, Blow blow)
        {
            // Weak or small hits leave no crater.
            if (power < 9f || R < 2.5f) return;
            Dig a = new Dig { dir = Flat(dir), power = power, seed = UnityEngine.Random.value * 100f };
            // A swipe with no usable flat direction falls through to the shallow bowl.
            if (blow == Blow.Swipe && a.dir.sqrMagnitude > .5f)
            {
                a.kind = 2; a.R = R * .6f;
                // The trench runs from R behind the hit to R/2 past it. For example, power 20 and
                // R 10 give a depth of 1.6 within [0.2, 2].
                a.depth = Mathf.Clamp(.008f * power * R, .2f, .2f * R);
                a.a = at - a.dir * R; a.b = at + a.dir * (R * .5f);
            }
            else if (blow == Blow.Blast)
            {
                a.kind = 1; a.R = R * 1.2f;
                // For example, power 20 and R 10 give 5.2, clamped to 5 (0.5 R).
                a.depth = Mathf.Clamp(.026f * power * R, .4f, .5f * R);
                a.a = a.b = at;
            }
            else
            {
                a.kind = 0; a.R = R * 1.3f;
                a.depth = Mathf.Clamp(.015f * power * R, .3f, .3f * R);
                a.a = a.b = at;
            }
            a.depth = Mathf.Min(a.depth, 6f); // no pit deeper than 6 m
            DigAt(a, at, R, false);
        }

        // a Kaiju footprint: a small round, shallow stamp where a foot has bitten into the ground
        private void Footprint(Vector3 at, float R, float power)
        {
            if (power < 2.5f) return;
            // For example, R 4 and power 10 give 0.24 + 0.15 = 0.39 m.
            float depth = Mathf.Clamp(R * .06f + power * .015f, .08f, .5f);
            Dig d = new Dig { kind = 0, R = Mathf.Clamp(R * .5f, .6f, 6f), depth = depth, power = 0f, seed = UnityEngine.Random.value * 100f,
                a = at, b = at };
            DigAt(d, at, R, true);
        }

        // a claw raking the ground: a trench along the stroke, with dust and clods thrown off its end
        private void Gouge(Vector3 a, Vector3 b, float R, float depth, Vector3 dir)
        {
            // Strokes shorter than 0.2 m do nothing.
            Vector3 line = b - a; if (line.sqrMagnitude < .04f) return;
            Dig d = new Dig { kind = 2, R = R, depth = depth, power = 6f, seed = UnityEngine.Random.value * 100f, a = a, b = b, dir = dir };
            DigAt(d, b, R, true);
            // Effects are skipped at low detail, but the dig above still happens.
            if (Vfx.Lod(b) <= 0) return;
            Color dust = Vfx.Dust(b);
            // the drag dust and a few clods flung off to the sides
            RollDust(b - dir * (R * .5f) + UnityEngine.Random.insideUnitSphere * R * .3f, -dir + UnityEngine.Random.insideUnitSphere * .4f,
                Mathf.Clamp(R * .6f, .6f, 3f), Color.Lerp(dust, DustBase, .4f));
            for (int i = 0; i < 3; i++)
            {
                Vector3 s = Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value < .5f ? 1f : -1f);
                Vector3 vel = (dir * .6f + s * .6f + Vector3.up * .8f) * UnityEngine.Random.Range(2f, 5f);
                Color c = MB.Mul(dust, UnityEngine.Random.Range(.55f, .8f));
                float sc = UnityEngine.Random.Range(.1f, .25f) * Mathf.Clamp(R * .3f, .6f, 2f);
                Chunks.Emit(ChunkKind.Rock, b + s * R * .6f, vel, c, MB.Mul(c, .75f), sc, sc * .9f, UnityEngine.Random.Range(1f, 1.8f), 18f,
                    .15f, b.y - .3f);
            }
        }

        // a shallow trench dug along dir, ending where the ground under b was struck
        private void Trench(Vector3 a, Vector3 b, float rr, Vector3 dir)
        {
            if (dir.sqrMagnitude < .5f) return;
            // The ray starts rr+1 above b and reaches 2rr+2 below it.
            int n = Physics.RaycastNonAlloc(b + Vector3.up * (rr + 1f), Vector3.down, gHits, rr * 3f + 3f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; Vector3 track = b;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = gHits[i]; if (h.distance >= best) continue;
                if (!KaijuTerrain.Map(h.collider) || colVox.ContainsKey(h.collider.GetInstanceID())) continue;
                best = h.distance; track = h.point;
            }
            // No mappable ground under b means no trench.
            if (best == float.MaxValue) return;
            Dig d = new Dig { kind = 2, dir = dir, R = rr * 1.1f, depth = Mathf.Clamp(rr * .12f, .06f, .6f), power = 8f,
                seed = 3.7f, a = track - dir * (rr * 2.5f), b = track };
            DigAt(d, track, rr, false);
        }

        // dents the terrain, then the ground mesh under the hit; a ground still being prepared queues the dig
        private void DigAt(Dig d, Vector3 at, float R, bool onSurface)
        {
            Vector3 at2;
            Ground g = GroundAt(at, R, out at2);
            // a hit well above the surface it struck is a waist-height *wall*: don't carve it
            float floor = onSurface ? .8f : R * 1.2f;
            if (g != null && at.y - at2.y > floor) return;
            // The terrain is dented before any ground-mesh check, so it is carved even when no
            // mesh ground is found or that ground failed.
            DentTerrain(d);
            if (g == null || g.failed) return;
            float drop = at2.y - at.y; // the surface beneath it, where that differs from the node itself
            // Move the dig's ends down or up onto the surface actually hit.
            d.a.y += drop; d.b.y += drop;
            if (!g.ready)
            {
                // While a ground is still being prepared, digs are queued up to 48. Any beyond
                // that are dropped.
                if (g.waiting.Count < 48) g.waiting.Add(d);
                if (groundPrep == null) StartGround(g);
                return;
            }
            Apply(g, d);
        }

        // the nearest mappable collider under the hit, turned into a tracked Ground (cached per collider)
        private Ground GroundAt(Vector3 at, float R, out Vector3 hitPoint)
        {
            hitPoint = at;
            // The ray runs from 2 m above to R*1.5+4 below. Terrain colliders are skipped here
            // because DentTerrain handles them.
            int n = Physics.RaycastNonAlloc(at + Vector3.up * 2f, Vector3.down, gHits, R * 1.5f + 6f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Collider col = null;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = gHits[i];
                Collider c = h.collider;
                if (h.distance >= best || c == null || c is TerrainCollider) continue;
                int id = c.GetInstanceID();
                if (colVox.ContainsKey(id) || solidOf.ContainsKey(id) || !KaijuTerrain.Map(c)) continue;
                best = h.distance; col = c; hitPoint = h.point;
            }
            if (col == null) return null;
            Ground old;
            if (groundOf.TryGetValue(col.GetInstanceID(), out old)) return old;
            return NewGround(col, hitPoint);
        }

        private Ground NewGround(Collider c, Vector3 at)
        {
            Ground g = new Ground();
            // Registered before any failure return, so a collider that can't become a ground is
            // cached as failed and not retried on every hit.
            groundOf[c.GetInstanceID()] = g;
            Renderer r = c.GetComponent<MeshRenderer>();
            if (r == null)
                r = c.GetComponentInParent<MeshRenderer>();
            // when that renderer doesn't cover the struck point, take the biggest child renderer that does
            if (r == null || !r.bounds.Contains(new Vector3(at.x, r.bounds.center.y, at.z)))
            {
                Renderer best = null; float ba = 0f;
                Renderer[] rs = c.GetComponentsInChildren<MeshRenderer>();
                for (int i = 0; i < rs.Length; i++)
                {
                    Bounds rb = rs[i].bounds;
                    if (!rb.Contains(new Vector3(at.x, rb.center.y, at.z))) continue;
                    float a = rb.size.x * rb.size.z;
                    if (a > ba) { ba = a; best = rs[i]; }
                }
                if (best != null) r = best;
            }
            if (r == null || !r.enabled || r.GetComponent<MeshFilter>() == null) { g.failed = true; return g; }
            Bounds b = r.bounds;
            // Grounds narrower than 12 m on both axes fail.
            if (Mathf.Max(b.size.x, b.size.z) < 12f) { g.failed = true; return g; }
            g.r = r; g.lod = r.GetComponentInParent<LODGroup>();
            g.layer = c.gameObject.layer;
            g.cols.Add(c);
            Collider[] cs = r.GetComponents<Collider>();
            // Other colliders on the renderer's object share this Ground and map to it in
            // groundOf.
            for (int i = 0; i < cs.Length; i++) if (cs[i] != null && !g.cols.Contains(cs[i]) && !(cs[i] is TerrainCollider)) g.cols.Add(cs[i]);
            for (int i = 0; i < g.cols.Count; i++) { g.ids.Add(g.cols[i].GetInstanceID()); groundOf[g.cols[i].GetInstanceID()] = g; }
            grounds.Add(g);
            return g;
        }

        private void StartGround(Ground g)
        {
            // Only one ground is prepared at a time. groundPrep marks the one in progress.
            if (g.failed || g.ready || groundPrep != null) return;
            groundPrep = g;
            groundIt = BuildGround(g);
        }

        // Makes a map ground diggable: its surface is sampled on a grid from its own colliders,
        // rebuilt as chunks of mesh with colliders of their own under KW_Ground, and swapped in
        // for the original, which is hidden until the world is put back. Spread over frames.
        // Steep, cliff-heavy ground is left alone.
        private IEnumerator BuildGround(Ground g)
        {
            Renderer r = g.r;
            if (r == null) { g.failed = true; yield break; }
            Bounds b = r.bounds;
            g.b = b;
            // At most 384 cells across, and no cell under a metre.
            g.s = Mathf.Max(1f, Mathf.Max(b.size.x, b.size.z) / 384f);
            g.ox = b.min.x; g.oz = b.min.z;
            g.nx = Mathf.CeilToInt(b.size.x / g.s) + 1; g.nz = Mathf.CeilToInt(b.size.z / g.s) + 1;
            g.cx = (g.nx - 2) / GC + 1; g.cz = (g.nz - 2) / GC + 1;
            int n = g.nx * g.nz;
            g.h = new float[n]; g.h0 = new float[n]; g.edge = new float[n];
            float top = b.max.y + 2f, span = b.size.y + 4f;
            for (int z = 0; z < g.nz; z++)
            {
                for (int x = 0; x < g.nx; x++)
                {
                    // Only the ground's own colliders count, whatever stands on it.
                    int hn = Physics.RaycastNonAlloc(new Vector3(g.ox + x * g.s, top, g.oz + z * g.s), Vector3.down, gHits, span, ~0, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    for (int c = 0; c < hn; c++)
                        if (gHits[c].collider != null && g.ids.Contains(gHits[c].collider.GetInstanceID()) && gHits[c].distance < best) best = gHits[c].distance;
                    g.h0[x + g.nx * z] = best < float.MaxValue ? top - best : float.NaN;
                }
                // Sixteen rows a frame, so a big ground does not stall the fight.
                if (z % 16 == 15) yield return null;
                if (r == null) { g.failed = true; yield break; }
            }
            int steep = 0, cells = 0;
            for (int z = 0; z + 1 < g.nz; z++)
                for (int x = 0; x + 1 < g.nx; x++)
                {
                    float h = g.h0[x + g.nx * z], hx = g.h0[x + 1 + g.nx * z], hz = g.h0[x + g.nx * (z + 1)];
                    if (float.IsNaN(h) || float.IsNaN(hx) || float.IsNaN(hz)) continue;
                    cells++;
                    // Steeper than 45 degrees.
                    if (Mathf.Abs(hx - h) > g.s || Mathf.Abs(hz - h) > g.s) steep++;
                }
            if (cells == 0 || steep > cells / 4) { g.failed = true; yield break; }
            System.Array.Copy(g.h0, g.h, n);
            // edge runs from 0 on the rim of the surface (the grid's border or beside a gap) to 1
            // four cells in, so a dig fades out before it could tear the ground from what it meets.
            const float Far = 1e6f;
            for (int i = 0; i < n; i++)
            {
                int x = i % g.nx, z = i / g.nx;
                g.edge[i] = float.IsNaN(g.h0[i]) || x == 0 || z == 0 || x == g.nx - 1 || z == g.nz - 1 ? 0f : Far;
            }
            for (int i = 0; i < n; i++)
            {
                int x = i % g.nx;
                if (x > 0) g.edge[i] = Mathf.Min(g.edge[i], g.edge[i - 1] + 1f);
                if (i >= g.nx) g.edge[i] = Mathf.Min(g.edge[i], g.edge[i - g.nx] + 1f);
            }
            for (int i = n - 1; i >= 0; i--)
            {
                int x = i % g.nx;
                if (x < g.nx - 1) g.edge[i] = Mathf.Min(g.edge[i], g.edge[i + 1] + 1f);
                if (i + g.nx < n) g.edge[i] = Mathf.Min(g.edge[i], g.edge[i + g.nx] + 1f);
                g.edge[i] = Mathf.Clamp01(g.edge[i] / 4f);
            }
            g.mat = r.sharedMaterial;
            yield return null;
            if (r == null) { g.failed = true; yield break; }
            // Named so the footing code knows this ground for a dug one.
            g.root = new GameObject("KW_Ground");
            g.root.layer = g.layer;
            Track(g.root);
            g.chunks = new GChunk[g.cx * g.cz];
            for (int cz = 0; cz < g.cz; cz++)
                for (int cx = 0; cx < g.cx; cx++)
                {
                    GChunk ch = new GChunk { x0 = cx * GC, z0 = cz * GC };
                    ch.x1 = Mathf.Min(ch.x0 + GC, g.nx - 1); ch.z1 = Mathf.Min(ch.z0 + GC, g.nz - 1);
                    GameObject go = new GameObject("c");
                    go.layer = g.layer;
                    go.transform.SetParent(g.root.transform, false);
                    ch.mesh = new Mesh { name = "tae_ground" };
                    ch.mesh.MarkDynamic();
                    TrackAsset(ch.mesh);
                    go.AddComponent<MeshFilter>().sharedMesh = ch.mesh;
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = g.mat;
                    ch.mc = go.AddComponent<MeshCollider>();
                    g.chunks[cx + g.cx * cz] = ch;
                    GBuild(g, ch);
                    // The patch's collider is this same ground when a later hit finds it.
                    int id = ch.mc.GetInstanceID();
                    g.ids.Add(id); groundOf[id] = g;
                }
            // The swap: the copy is shown and carries everything, the original is put away.
            Hide(r);
            if (g.lod != null)
            {
                foreach (Renderer lr in g.lod.GetComponentsInChildren<Renderer>()) Hide(lr);
                if (g.lod.enabled) { g.lod.enabled = false; offL.Add(g.lod); }
            }
            for (int i = 0; i < g.cols.Count; i++)
                if (g.cols[i] != null && g.cols[i].enabled) { g.cols[i].enabled = false; offC.Add(g.cols[i]); }
            dirty = true;
            g.ready = true;
            g.shown = true;
        }

        // Carves a dig into every terrain under it, on the terrain's own copy: the original data
        // is never written, and is what the depth is measured from. Steep ground is left alone.
        private void DentTerrain(Dig d)
        {
            if (Plugin.WdTerrain != null && !Plugin.WdTerrain.Value) return;
            Terrain[] active = Terrain.activeTerrains;
            if (active == null) return;
            float reach = Mathf.Max(0.3f, d.R) * (d.kind == 1 ? 1.4f : 1.15f);
            bool any = false;
            for (int ti = 0; ti < active.Length; ti++)
            {
                Terrain tr = active[ti];
                if (tr == null || tr.terrainData == null) continue;
                Vector3 o = tr.GetPosition(), sz = tr.terrainData.size;
                if (Mathf.Max(d.a.x, d.b.x) + reach < o.x || Mathf.Min(d.a.x, d.b.x) - reach > o.x + sz.x
                    || Mathf.Max(d.a.z, d.b.z) + reach < o.z || Mathf.Min(d.a.z, d.b.z) - reach > o.z + sz.z) continue;
                // A dig well above the terrain's surface there is not on it.
                if (d.b.y - (o.y + tr.SampleHeight(d.b)) > Mathf.Max(1f, d.R * 1.5f)) continue;
                float u = Mathf.Clamp01((d.b.x - o.x) / sz.x), v = Mathf.Clamp01((d.b.z - o.z) / sz.z), du = d.R / sz.x, dv = d.R / sz.z;
                TerrainData cur0 = tr.terrainData;
                float slopeX = Mathf.Abs(cur0.GetInterpolatedHeight(Mathf.Clamp01(u + du), v) - cur0.GetInterpolatedHeight(Mathf.Clamp01(u - du), v));
                float slopeZ = Mathf.Abs(cur0.GetInterpolatedHeight(u, Mathf.Clamp01(v + dv)) - cur0.GetInterpolatedHeight(u, Mathf.Clamp01(v - dv)));
                // Steeper than 45 degrees across the dig.
                if (Mathf.Max(slopeX, slopeZ) > 2f * d.R) continue;
                Own(tr);
                TerrainData td = tr.terrainData, orig = null;
                for (int i = 0; i < swaps.Count; i++) if (swaps[i].t == tr) orig = swaps[i].orig;
                if (orig == null) continue;
                int res = td.heightmapResolution;
                float cx = sz.x / (res - 1), cz = sz.z / (res - 1);
                int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(d.a.x, d.b.x) - reach - o.x) / cx), 0, res - 1);
                int x1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(d.a.x, d.b.x) + reach - o.x) / cx), 0, res - 1);
                int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(d.a.z, d.b.z) - reach - o.z) / cz), 0, res - 1);
                int z1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(d.a.z, d.b.z) + reach - o.z) / cz), 0, res - 1);
                int w = x1 - x0 + 1, hgt = z1 - z0 + 1;
                if (w <= 0 || hgt <= 0) continue;
                // Heights are 0..1 of the terrain's height, indexed [z, x].
                float[,] now = td.GetHeights(x0, z0, w, hgt), was = orig.GetHeights(x0, z0, w, hgt);
                bool changed = false;
                for (int j = 0; j < hgt; j++)
                    for (int i = 0; i < w; i++)
                    {
                        float c = Carve(d, o.x + (x0 + i) * cx, o.z + (z0 + j) * cz) / Mathf.Max(0.01f, sz.y);
                        if (c < 0f && was[j, i] + c < now[j, i]) { now[j, i] = Mathf.Max(0f, was[j, i] + c); changed = true; }
                        else if (c > 0f && now[j, i] >= was[j, i] - 0.05f / Mathf.Max(0.01f, sz.y) && was[j, i] + c > now[j, i]) { now[j, i] = Mathf.Min(1f, was[j, i] + c); changed = true; }
                    }
                if (!changed) continue;
                td.SetHeights(x0, z0, now);
                any = true;
            }
            if (!any) return;
            Vector3 at = (d.a + d.b) * 0.5f;
            regrounds.Add(new Later { at = at, R = reach, time = Time.time + 0.25f });
            if (d.power > 0f && !Scarred(at, d.R)) cracks.Add(new Later { at = at, R = d.R, time = Time.time + 0.1f });
        }
    }
}
