using System;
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
                // While a ground is still being prepared, digs are queued up to GC. Any beyond
                // that are dropped.
                if (g.waiting.Count < GC) g.waiting.Add(d);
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
    }
}
