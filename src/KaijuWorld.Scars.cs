using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal sealed partial class KaijuWorld : MonoBehaviour
    {
        /// <summary>
        /// Exposes the shared On switch; Remember records nothing while it is off.
        /// </summary>
        internal static bool Scarring { get { return On; } }
        /// <summary>
        /// Gives a terrain its own copy of its TerrainData, at most once per terrain, and records
        /// the original beside the copy in swaps. Tree edits made later in FellTrees then land on
        /// the copy.
        /// </summary>
        void Own(Terrain tr)
        {
            // A terrain already in swaps is already running on its copy, so a second clone is
            // never made.
            for (int i = 0; i < swaps.Count; i++) if (swaps[i].t == tr) return;
            var orig = tr.terrainData;
            var clone = UnityEngine.Object.Instantiate(orig);
            tr.terrainData = clone;
            var col = tr.GetComponent<TerrainCollider>();
            // The collider gets the same copy, so collisions use the same data that is drawn.
            if (col != null) col.terrainData = clone;
            swaps.Add(new Swap { t = tr, orig = orig, clone = clone });
            dirty = true;
        }
        /// <summary>
        /// For each active terrain near the hit, fells trees within a circle, with a and b both set
        /// to the hit point. The reach is 0.8R for a Press and 1.4R for any other blow, so R = 10
        /// gives 8 or 14.
        /// </summary>
        void TerrainHit(Vector3 at, float R, float power, Vector3 dir, Harm harm, Blow blow)
        {
            var active = Terrain.activeTerrains;
            if (active == null) return;
            for (int ti = 0; ti < active.Length; ti++)
            {
                var tr = active[ti];
                if (tr == null || tr.terrainData == null) continue;
                var o = tr.GetPosition();
                var sz = tr.terrainData.size;
                // The terrain's xz rectangle, padded by R on every side, must contain the hit
                // point.
                if (at.x < o.x - R || at.z < o.z - R || at.x > o.x + sz.x + R || at.z > o.z + sz.z + R) continue;
                // SampleHeight is relative to the terrain, so adding o.y gives the world height of
                // the surface under the hit.
                float sy = o.y + tr.SampleHeight(at);
                // Only hits high above the surface are skipped. With R = 4 the limit is 6 m, so a
                // hit 7 m up is ignored, while one below the surface still counts.
                if (at.y - sy > R * 1.5f) continue;
                FellTrees(tr, at, at, R * (blow == Blow.Press ? 0.8f : 1.4f), dir, harm);
            }
        }
        // A stroke from a to b fells the trees along its whole length on every terrain.
        void TerrainLine(Vector3 a, Vector3 b, float rr, Vector3 dir, Harm harm)
        {
            // No per-terrain bounds test here; FellTrees filters its own trees. The reach is
            // rr·1.5 + 1, so rr = 2 gives 4.
            var active = Terrain.activeTerrains;
            if (active == null) return;
            for (int ti = 0; ti < active.Length; ti++)
            {
                var tr = active[ti];
                if (tr == null || tr.terrainData == null) continue;
                FellTrees(tr, a, b, rr * 1.5f + 1f, dir, harm);
            }
        }

        // Terrain trees within reach of the stroke are taken out of the
        // heightfield and fall as movers of their own.
        void FellTrees(Terrain tr, Vector3 a, Vector3 b, float reach, Vector3 dir, Harm harm)
        {
            // Works in two passes: it picks trees against the original data, and only then clones
            // the terrain and writes back the trees that are kept.
            var td = tr.terrainData;
            var trees = td.treeInstances;
            if (trees == null || trees.Length == 0) return;
            var o = tr.GetPosition();
            var sz = td.size;
            // Gather by bounds first, then settle each pick by real 3D
            // distance from the whole stroke.
            var hb = new Bounds(a, Vector3.zero);
            hb.Encapsulate(b);
            // Expand grows the box's size, so each side moves out by reach + 4. With reach 4 the
            // box reaches 8 m past the stroke's ends.
            hb.Expand(2f * reach + 8f);
            List<int> pick = null;
            for (int i = 0; i < trees.Length; i++)
            {
                // Tree positions are stored as 0..1 fractions of the terrain size, so they are
                // scaled by size and offset by the terrain origin to get world space.
                var wp = o + Vector3.Scale(trees[i].position, sz);
                if (!hb.Contains(wp)) continue;
                // Distance is measured from a point 2.5 m up the trunk rather than from the base.
                if (SegDist(wp + Vector3.up * 2.5f, a, b) >= reach) continue;
                if (pick == null) pick = new List<int>();
                pick.Add(i);
            }
            // With nothing picked, the terrain is left unowned and unchanged.
            if (pick == null) return;
            Own(tr);
            // Own may have swapped in a new TerrainData, so td and trees are read again; the
            // indices picked in the first pass are then applied to it.
            td = tr.terrainData;
            trees = td.treeInstances;
            var seen = new HashSet<int>(pick);
            var keep = new List<TreeInstance>(trees.Length);
            // The keep list is every tree not picked, in its original order.
            for (int i = 0; i < trees.Length; i++) if (!seen.Contains(i)) keep.Add(trees[i]);
            // Only so many fall per frame; the rest just vanish in a puff of dust.
            int done = 0;
            for (int pi = 0; pi < pick.Count; pi++)
            {
                var t = pick[pi];
                // Skips an index that no longer fits the re-read tree array.
                if (t >= trees.Length) continue;
                var wp = o + Vector3.Scale(trees[t].position, sz);
                // Each tree falls flat away from the nearest point of the stroke.
                var d = Flat(wp - Closest(a, b, wp));
                // A tree lying right on the stroke line has no away direction, so it uses the
                // blow's dir, or a random flat direction when dir is near zero.
                if (d.sqrMagnitude < 0.0001f) d = dir.sqrMagnitude > 0.0001f ? dir : Flat(UnityEngine.Random.insideUnitSphere);
                // done counts every pick, including those over the cap. Trees past 10
                // are still left out of keep, so they leave the terrain without falling.
                if (done++ < 10) FellOne(td, trees[t], wp, d, harm);
                else if (Vfx.Lod(wp) > 0f) Fx3D.DustPuff(wp + Vector3.up, 1f);
            }
            // The trimmed array is written back once, after the loop.
            td.treeInstances = keep.ToArray();
        }

        /// <summary>
        /// Spawns a prefab standing in for one terrain tree and registers it as a falling mover. It
        /// returns early if the prototype index is out of range or the prefab is null.
        /// </summary>
        void FellOne(TerrainData td, TreeInstance ti, Vector3 wp, Vector3 dir, Harm harm)
        {
            var protos = td.treePrototypes;
            if (protos == null || ti.prototypeIndex < 0 || ti.prototypeIndex >= protos.Length) return;
            var pre = protos[ti.prototypeIndex].prefab;
            if (pre == null) return;
            var go = UnityEngine.Object.Instantiate(pre, wp,
                Quaternion.AngleAxis(ti.rotation * Mathf.Rad2Deg, Vector3.up));
            go.name = "TAE_Fell";
            // Width scale is applied to both x and z, and height scale to y, on top of the
            // prefab's own scale.
            go.transform.localScale = Vector3.Scale(pre.transform.localScale,
                new Vector3(ti.widthScale, ti.heightScale, ti.widthScale));
            // A tree is scenery: it must not trip anything, nor be moved by physics
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // Kinematic bodies keep physics from moving the spawned tree.
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
            Track(go);
            var rs = go.GetComponentsInChildren<Renderer>();
            Bounds b = new Bounds(wp, Vector3.one);
            // Bounds cover every renderer. With no renderers, a 1 m box at the base stays in
            // place.
            for (int i = 0; i < rs.Length; i++) { if (i == 0) b = rs[i].bounds; else b.Encapsulate(rs[i].bounds); }
            // The tone comes from the first renderer's shared material, or from null when there is
            // none.
            var mv = new Mover { kind = 0, t = go.transform, dir = dir, tone = Tone(rs.Length > 0 ? rs[0].sharedMaterial : null) };
            mv.pivot = wp;                                  // pivots at its base
            mv.axis = Vector3.Cross(Vector3.up, dir).normalized;  // so it falls the way it is pushed
            // The tree's rendered height is its lever.
            mv.len = Mathf.Max(1f, b.size.y);
            mv.p0 = go.transform.position; mv.r0 = go.transform.rotation;
            // It starts slightly tipped, with a random initial speed, and its stopping angle is
            // randomised per tree.
            mv.ang = 0.03f; mv.vel = UnityEngine.Random.Range(0.3f, 0.9f);
            mv.maxAng = UnityEngine.Random.Range(1.38f, 1.5f);
            movers.Add(mv);
            // Fire damage sets a burn halfway up the trunk that follows the tree as it falls. Its
            // size is 0.6 of the half-width, clamped to 0.5..3, so an extent of 2 gives 1.2.
            if (harm == Harm.Fire) AddBurn(wp + Vector3.up * (0.5f * mv.len), Mathf.Clamp(b.extents.x * 0.6f, 0.5f, 3f), UnityEngine.Random.Range(5f, 9f), go.transform);
        }
        /// <summary>
        /// Records an effect object with its ground position and radius so SettleMarks can remove
        /// it if the ground drops. Null objects are ignored, and so is everything while On is
        /// false.
        /// </summary>
        internal static void Remember(FxObj o, Vector3 at, float r, bool scar = false, bool thermal = false)
        {
            if (o == null || !On) return;
            // Entries whose object has been destroyed compare equal to null under Unity's overload
            // and are purged first.
            for (int i = marks.Count - 1; i >= 0; i--) if (marks[i].o == null) marks.RemoveAt(i);
            // Once the list is over 400 the oldest entry goes, so it holds at most 401 after the
            // add.
            if (marks.Count > 400) marks.RemoveAt(0);
            marks.Add(new Mark { o = o, at = at, r = r, scar = scar, thermal = thermal });
        }
        /// <summary>
        /// Removes marks whose ground sank near a hit, and lays scars again on the new surface.
        /// </summary>
        void SettleMarks(Vector3 at, float R)
        {
            // Runs backward because it removes entries. Scar, called inside the loop, appends
            // through Remember and purges dead entries, which can shrink the list under the index.
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                // Guards against the list having shrunk during an earlier Scar call in this loop.
                if (i >= marks.Count) continue;
                var m = marks[i];
                if (m.o == null) { marks.RemoveAt(i); continue; }
                float dx = m.at.x - at.x, dz = m.at.z - at.z;
                var near = R + m.r;
                // Horizontal overlap of the two circles: with R = 5 and m.r = 2, marks within 7 m
                // are tested.
                if (dx * dx + dz * dz > near * near) continue;
                // Ground that sank under any of five points takes the whole mark;
                // the centre does not have to be the one spot that moved.
                bool gone = false;
                for (int k = 0; k < 5 && !gone; k++)
                {
                    // Point 0 is the centre. Points 1 to 4 sit at 0.6 of the radius, at 90° steps
                    // around it.
                    var p = k == 0 ? m.at : m.at + Quaternion.Euler(0, k * 90f, 0) * Vector3.forward * (m.r * 0.6f);
                    // A mark counts as gone when the height at any point is more than 0.3 below
                    // the mark's recorded y.
                    if (Heights(p.x, p.z, out _, out var h) && h < m.at.y - 0.3f) gone = true;
                }
                if (gone)
                {
                    marks.RemoveAt(i);
                    // The owned mesh is destroyed along with the object.
                    if (m.o.owned != null) UnityEngine.Object.Destroy(m.o.owned);
                    UnityEngine.Object.Destroy(m.o.gameObject);
                    if (m.scar)
                    {
                        // The new scar's entry is appended past the current index, so this
                        // backward loop never reaches it.
                        scars.Remove(m.o);
                        // Scar projects the position onto the ground again, so the same xz lands
                        // on the lowered surface.
                        Scar(m.at, m.r, m.thermal);  // laid again on the ground below
                    }
                }
            }
        }
        /// <summary>
        /// Moves ground burns down when the ground under them has dropped. Burns riding a transform
        /// are skipped.
        /// </summary>
        void SettleBurns(Vector3 at, float R)
        {
            for (int i = 0; i < burns.Count; i++)
            {
                var b = burns[i];
                if (b.follows) continue;
                float dx = b.at.x - at.x, dz = b.at.z - at.z;
                // Only burns within R horizontally of the hit are probed.
                if (dx * dx + dz * dz > R * R) continue;
                var top = b.at + Vector3.up * 2f;
                // Contact is probed from 2 m above. The burn moves only when the ground is found
                // more than 0.2 below it, never upward.
                if (KaijuTerrain.Contact(ref top, out _) && top.y < b.at.y - 0.2f) b.at = top;  // follows the ground down
            }
        }
        /// <summary>
        /// Builds a decal mesh with a scorched hollow, an ash rim fading to clear, and a few
        /// wandering cracks, then places it on the ground. Exceptions are passed to Fail.
        /// </summary>
        internal static void Scar(Vector3 pos, float radius, bool thermal)
        {
            try
            {
                // Contact rewrites pos onto the ground and returns the surface normal used below.
                if (!KaijuTerrain.Contact(ref pos, out var nrm)) return;     // no ground to leave it on
                radius = Mathf.Clamp(radius, 0.4f, 25f);
                var dust = Vfx.Dust(pos);
                // Thermal scars are near-black. Others are darkened tints of the local dust
                // colour.
                var scorch = thermal ? new Color(0.06f, 0.045f, 0.035f, 0.72f) : new Color(dust.r * 0.5f, dust.g * 0.43f, dust.b * 0.36f, 0.55f);
                var char2 = thermal ? new Color(0.02f, 0.015f, 0.01f, 0.85f) : new Color(dust.r * 0.28f, dust.g * 0.24f, dust.b * 0.20f, 0.8f);
                float p1 = UnityEngine.Random.value * 6.28f, p2 = UnityEngine.Random.value * 6.28f, p3 = UnityEngine.Random.value * 6.28f;
                // The rim radius wobbles around 0.62 of the radius by up to ±0.26, so with radius
                // 10 it ranges from 3.6 to 8.8 m.
                Func<float, float> rim = a => radius * (0.62f + 0.13f * Mathf.Sin(3f * a + p1) + 0.08f * Mathf.Sin(5f * a + p2) + 0.05f * Mathf.Sin(11f * a + p3));
                var b = new MB();
                // The solid hollow runs from the centre out to 70% of the rim.
                b.RingBand(30, a => 0f, a => rim(a) * 0.7f, scorch, scorch);          // the scorched hollow
                // The outer band fades from full scorch alpha to zero at the rim.
                b.RingBand(30, a => rim(a) * 0.7f, rim, scorch, Pal.A(scorch, 0f));   // and its ragged ash edge
                // Integer Random.Range excludes its maximum, so thermal scars get 1–2 cracks and
                // others 2–4.
                int cracks = thermal ? UnityEngine.Random.Range(1, 3) : UnityEngine.Random.Range(2, 5);
                // Crack width grows with the square root of the radius: radius 4 gives 0.055.
                float cw = 0.02f * Mathf.Sqrt(radius) + 0.015f;
                for (int c = 0; c < cracks; c++)
                {
                    var pts = new List<Vector2>();
                    float a0 = UnityEngine.Random.value * 6.28f;
                    float stp = radius * UnityEngine.Random.Range(0.12f, 0.2f);
                    // Each crack starts 5–35% of the radius out from the centre.
                    var q = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * (radius * UnityEngine.Random.Range(0.05f, 0.35f));
                    float h = UnityEngine.Random.value * 6.28f;
                    pts.Add(q);
                    // It takes 4–7 steps, with the heading turning by up to 0.7 radians at each
                    // step.
                    int steps = UnityEngine.Random.Range(4, 8);
                    for (int k = 0; k < steps; k++)
                    {
                        h += UnityEngine.Random.Range(-0.7f, 0.7f);
                        q += new Vector2(Mathf.Cos(h), Mathf.Sin(h)) * stp * UnityEngine.Random.Range(0.6f, 1.2f);
                        pts.Add(q);
                    }
                    // Width narrows along s, from cw + 0.004 toward 0.2·cw + 0.004.
                    b.Line2D(pts, s => cw * (1f - 0.8f * s) + 0.004f, char2, Pal.A(char2, 0.3f));
                }
                // Face the ground normal with a random spin; a mark that does
                // not fit the ground is not left at all.
                var rot = Fx.Rot(nrm, Vector3.forward) * Quaternion.Euler(0f, 0f, UnityEngine.Random.value * 360f);
                // A mark that FitMark rejects is never built into a mesh.
                if (!KaijuTerrain.FitMark(b, pos, rot)) return;
                var mesh = b.ToMesh("tae_scar");
                const float lift0 = 0.04f;
                // The lift cycles through six steps from 0.04 to 0.06 with the scar count, so
                // overlapping scars rarely sit at exactly one height.
                float lift = lift0 + 0.004f * (scars.Count % 6);
                var o = Fx.Make("TAE_Scar", mesh, Mats.Alpha, pos + nrm * lift, rot, 1f, 240f,
                    (ox, t) => ox.Tint(new Color(1f, 1f, 1f, 1f - Fx.SS(0.92f, 1f, t))));
                // Stored as owned so every path that destroys the scar also destroys its mesh.
                o.owned = mesh;
                scars.Add(o);
                Remember(o, pos, radius, scar: true, thermal: thermal);
                // Destroyed scars are dropped before the cap is checked.
                for (int j = scars.Count - 1; j >= 0; j--) if (scars[j] == null) scars.RemoveAt(j);
                // Over 110 live scars, the oldest are destroyed first. Their marks entries fall
                // out later as null.
                while (scars.Count > 110)
                {
                    var drop = scars[0];
                    scars.RemoveAt(0);
                    if (drop != null) { if (drop.owned != null) UnityEngine.Object.Destroy(drop.owned); UnityEngine.Object.Destroy(drop.gameObject); }
                }
                if (thermal && Vfx.Lod(pos) > 0f)
                {
                    // Embers come up out of the hot ground.
                    int ems = Mathf.Clamp(Mathf.RoundToInt(radius * 3f), 3, 16);
                    // The count is the radius times 3, clamped to 3..16: radius 2 gives 6 embers,
                    // and radius 10 gives 16.
                    for (int i = 0; i < ems; i++)
                    {
                        var off = UnityEngine.Random.insideUnitCircle * radius * 0.6f;
                        var at = pos + new Vector3(off.x, 0.05f, off.y);
                        Chunks.EmitX(ChunkKind.Ember, at, Vector3.up * UnityEngine.Random.Range(0.1f, 0.6f),
                            Pal.FlameYellow, Pal.FlameRed, 0.06f, 0.03f, UnityEngine.Random.Range(1.2f, 3f), -0.05f, 2f, float.NaN, 0.1f, 0);
                    }
                }
            }
            catch (Exception e) { Fail(e); }
        }
        /// <summary>
        /// Adds a fire, or strengthens a nearby one. A burn that follows a transform is always
        /// added new and never merged.
        /// </summary>
        void AddBurn(Vector3 at, float size, float life, Transform follow = null)
        {
            if (follow == null)  // one strong blaze now is a taller one later, not a second fire next to it
                for (int i = 0; i < burns.Count; i++)
                {
                    var near = burns[i];
                    if (near.follows) continue;
                    // Ground burns merge within 0.6 of their summed sizes: sizes 2 and 1.5 merge
                    // within 2.1 m.
                    float m = (near.size + size) * 0.6f;
                    if ((near.at - at).sqrMagnitude > m * m) continue;
                    near.until = Mathf.Max(near.until, Time.time + life);
                    // The merged fire keeps the later end time and grows to 1.08 times the larger
                    // size, capped at 4.5; sizes 2 and 1.5 give 2.16.
                    near.size = Mathf.Min(Mathf.Max(near.size, size) * 1.08f, 4.5f);
                    return;
                }
            // At 80 burns the oldest is dropped to make room.
            if (burns.Count >= 80) burns.RemoveAt(0);
            var nb = new Burn { at = at, size = size, until = Time.time + life, t = follow, follows = follow != null, born = Time.time };
            // The offset is kept in the followed transform's local space, so the fire rides with
            // the falling tree.
            if (follow != null) nb.local = follow.InverseTransformPoint(at);
            burns.Add(nb);
        }
        /// <summary>
        /// Scatters ground fires over a blow of radius R.
        /// </summary>
        void Flames(Vector3 at, float R)
        {
            // The blow's width decides how many fires, scattered over it
            int n = Mathf.Clamp(Mathf.RoundToInt(R * 0.8f), 1, 5);
            for (int i = 0; i < n; i++)
            {
                var off = UnityEngine.Random.insideUnitCircle * (R * 0.7f);
                // The floor is sought from R + 2 above the scattered point over a span of 2R + 6.
                // A point with no floor gets no fire, and its size is R·0.18–0.32, clamped to
                // 0.4..3.
                if (KaijuTerrain.Floor(at + new Vector3(off.x, 0f, off.y) + Vector3.up * (R + 2f), R * 2f + 6f, out var fp, out _))
                    AddBurn(fp + Vector3.up * 0.1f, Mathf.Clamp(R * UnityEngine.Random.Range(0.18f, 0.32f), 0.4f, 3f), UnityEngine.Random.Range(5f, 11f), null);
            }
        }
        /// <summary>
        /// Emits flame, ember and smoke particles for each burn, and keeps one light on the
        /// strongest visible fire. Runs backward so removals are safe.
        /// </summary>
        void TickBurns(float dt)
        {
            Burn worst = null;
            float worstScore = 0f;
            for (int i = burns.Count - 1; i >= 0; i--)
            {
                var b = burns[i];
                // A burn lives 4 s past its end for smoke. A follower is dropped as soon as its
                // transform is destroyed or inactive.
                if (Time.time > b.until + 4f || (b.follows && (b.t == null || !b.t.gameObject.activeInHierarchy)))
                { burns.RemoveAt(i); continue; }
                var p = b.follows ? b.t.TransformPoint(b.local) : b.at;
                float lod = Vfx.Lod(p);
                // Burns out of view emit nothing, and their timers do not count down.
                if (lod <= 0f) continue;
                bool lit = Time.time < b.until;
                float g = b.size;
                // Fades flame size over the last 1.5 s before the end time.
                float fade = Mathf.Clamp01((b.until - Time.time) / 1.5f);   // a fire goes out, it doesn't stop
                // Grows flame size over the first 0.6 s after the burn is born.
                float grow = Mathf.Clamp01((Time.time - b.born) / 0.6f);   // and rises in
                if (lit)
                {
                    b.fx -= dt;
                    if (b.fx <= 0f)
                    {
                        // The emission interval shrinks as detail drops, up to a factor of about
                        // 2.9 once lod reaches 0.35 or less.
                        b.fx = UnityEngine.Random.Range(0.04f, 0.09f) / Mathf.Max(0.35f, lod);
                        float vis = fade * grow;
                        Chunks.Emit(ChunkKind.Fire, p + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f) * g, 0.1f * g, UnityEngine.Random.Range(-0.5f, 0.5f) * g),
                            Vector3.up * (UnityEngine.Random.Range(1.2f, 2.6f) * g) + wind * 0.4f + UnityEngine.Random.insideUnitSphere * 0.3f,
                            Pal.FlameYellow, Pal.FlameRed, 0.2f * g * vis, 0.55f * g * vis, UnityEngine.Random.Range(0.3f, 0.6f), -2.2f, 2.2f, float.NaN);
                        if (UnityEngine.Random.value < 0.3f)
                            Chunks.Emit(ChunkKind.Ember, p + UnityEngine.Random.insideUnitSphere * (0.3f * g),
                                UnityEngine.Random.insideUnitSphere * 1.2f + Vector3.up * UnityEngine.Random.Range(2f, 4f) + wind,
                                Pal.FlameYellow, Pal.FlameOrange, 0.05f, 0.012f, UnityEngine.Random.Range(0.8f, 1.8f), -0.3f, 0.8f, float.NaN);
                    }
                    // The score is size times lod, reduced with distance from the camera: at 100 m
                    // the divisor is 6.
                    float score = g * lod / (1f + (p - Vfx.CamPos).sqrMagnitude * 0.0005f);
                    if (score > worstScore) { worstScore = score; worst = b; }
                }
                // Smoke keeps going through the 4 s after the flame goes out.
                b.sfx -= dt;
                if (b.sfx <= 0f)
                {
                    b.sfx = UnityEngine.Random.Range(0.16f, 0.28f) / Mathf.Max(0.35f, lod);
                    // After the flame is out, smoke alpha drops from 0.6 to 0 across those 4 s.
                    float vis = lit ? 1f : Mathf.Clamp01((b.until + 4f - Time.time) / 4f) * 0.6f;
                    Chunks.EmitX(ChunkKind.Smoke, p + Vector3.up * (0.6f * g), Vector3.up * UnityEngine.Random.Range(1.6f, 2.8f) * Mathf.Sqrt(g) + wind * 0.6f + UnityEngine.Random.insideUnitSphere * 0.25f,
                        Pal.A(SmokeA, SmokeA.a * vis), Pal.A(SmokeB, SmokeB.a * vis), 0.5f * g, 2.8f * g, UnityEngine.Random.Range(3f, 5f), -0.7f, 0.45f, float.NaN, 0.5f, 0);
                }
            }
            // Only the best-scoring lit burn gets a light, and at most once every 0.45 s.
            if (worst != null && Time.time > burnLightT)
            {
                burnLightT = Time.time + 0.45f;
                Vfx.Light((worst.follows && worst.t != null ? worst.t.TransformPoint(worst.local) : worst.at) + Vector3.up * worst.size,
                    Pal.FlameOrange, worst.size * 5f, 1.3f, 0.55f, 0.5f);
            }
        }
        /// <summary>
        /// Emits one dust puff rolling along dir. Its speed grows with the square root of scale.
        /// </summary>
        static void RollDust(Vector3 at, Vector3 dir, float scale, Color col)
        {
            // Along dir with a little lift.
            var vel = dir * (UnityEngine.Random.Range(1.2f, 2.4f) * Mathf.Sqrt(scale)) + Vector3.up * UnityEngine.Random.Range(0.1f, 0.5f);
            var size = UnityEngine.Random.Range(0.9f, 1.4f) * scale;
            Chunks.EmitX(ChunkKind.Smoke, at + Vector3.up * (0.3f * scale), vel,
                new Color(col.r, col.g, col.b, 0.7f), new Color(col.r * 0.95f, col.g * 0.95f, col.b * 0.95f, 0.25f),
                size * 0.5f, size * 1.6f, UnityEngine.Random.Range(2.2f, 3.6f), 0.15f, 0.9f, float.NaN, 0.35f, 4);  // a roll
        }
        /// <summary>
        /// Sends n dust rolls outward from one point around a circle, starting at a random angle.
        /// </summary>
        static void DustRing(Vector3 at, float radius, Color col, int n)
        {
            // A ring of dust racing out of one point, tinted toward the base dust colour.
            var c = Color.Lerp(col, DustBase, 0.4f);
            float h = UnityEngine.Random.value * 6.28f;
            for (int i = 0; i < n; i++)
            {
                // Each roll takes an equal slot of the circle, jittered by up to 0.6 of a slot.
                float a = h + (i + UnityEngine.Random.value * 0.6f) * 6.28f / n;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Each starts 30–70% of the radius out, at scale radius·0.45 clamped to 0.6..4.5:
                // radius 4 gives 1.8.
                RollDust(at + dir * (radius * UnityEngine.Random.Range(0.3f, 0.7f)), dir,
                    Mathf.Clamp(radius * 0.45f, 0.6f, 4.5f), c);
            }
        }
        /// <summary>
        /// Each giant unit pushes particles aside at its aim point, above it, and partway down to
        /// its feet, at the speed it is moving.
        /// </summary>
        void PushSmoke(float dt)
        {
            if (dt <= 0f) return;
            // The last-position table is cleared whenever it passes 64 entries, so stale units
            // cannot pile up. Each unit then gets zero velocity for one frame.
            if (pushLast.Count > 64) pushLast.Clear();
            var us = Game.Units;
            for (int i = 0; i < us.Count; i++)
            {
                var u = us[i];
                if (u == null || u.unit == null || u.go == null || !u.Giant) continue;
                Vector3 aim = Behemoth.Aim(u), foot = Behemoth.Foot(u);
                float girth = KaijuOps.Girth(u);
                // Velocity is the aim's movement since the previous call over dt, capped at 40.
                Vector3 last; var vel = pushLast.TryGetValue(u, out last) ? Vector3.ClampMagnitude((aim - last) / dt, 40f) : Vector3.zero;
                pushLast[u] = aim;
                Chunks.Push(aim, girth * 1.45f, vel);
                Chunks.Push(aim + Vector3.up * (girth * 1.5f), girth * 1.05f, vel);
                // The mid-body push is added only when the aim is more than 1.2 girths above the
                // foot.
                if (aim.y - foot.y > girth * 1.2f) Chunks.Push(Vector3.Lerp(foot, aim, 0.4f), girth * 0.95f, vel);
            }
        }

        /// <summary>A structure's density follows what its props are named:
        /// mostly masonry is heavy, mostly timber is light.</summary>
        static float Density(Struct st)
        {
            // A prop that matches both word lists counts toward both.
            int timber = 0, stone = 0;
            foreach (var pr in st.props)
            {
                if (Has(pr.nm, Timber)) timber++;
                if (Has(pr.nm, Masonry)) stone++;
            }
            // A tie, including no matches at all, gives density 1.
            if (stone > timber) return 1.6f;
            if (timber > stone) return 0.6f;
            return 1f;
        }

        /// <summary>Seconds of being leant on the structure holds (more with
        /// size and density, less with the speed of the press).</summary>
        static float Resist(Struct st, float speed)
        {
            // With size 10 and density 1.6, the base is 0.52 s. A press speed of 10 divides this
            // by 4, giving 0.13.
            float res1 = 0.12f + 0.025f * st.size * st.density;
            return Mathf.Clamp(res1 / (1f + speed * 0.3f), 0.04f, 0.85f);
        }

        /// <summary>Builds stress on a structure while it is pushed: true once
        /// it gives way, otherwise it shakes and sheds grit.</summary>
        bool Strain(Struct st, Vector3 at, Vector3 dir, float speed, float dt)
        {
            // For 1.5 s after giving way, every call reports it as given.
            if (Time.time - st.gaveT < 1.5f) return true;     // already gave
            // A gap of more than 0.35 s between pushes starts the stress from zero again.
            if (Time.time - st.stressT > 0.35f) st.stress = 0f;
            st.stressT = Time.time;
            // Each call adds at least 0.01, so zero or tiny dt values still build stress.
            st.stress += Mathf.Max(dt, 0.01f);
            float res = Resist(st, speed);
            if (st.stress >= res)
            {
                st.gaveT = Time.time;  // it gives where it lies
                // The shaken root snaps back to its rest position before the structure is broken.
                if (st.vox != null && st.vox.root != null) st.vox.root.transform.position = st.vox.o;
                return true;
            }
            float d = st.stress / res;
            var v = st.vox;
            if (v != null && v.shown && v.root != null)
            {
                // Shake harder the closer it is to giving, leaning the way it is pushed.
                float amp = Mathf.Min(0.12f, (0.015f + 0.04f * d) * Mathf.Max(1f, st.size * 0.08f));
                v.root.transform.position = v.o + UnityEngine.Random.insideUnitSphere * amp + dir * (amp * 0.6f * d);
            }
            if (Vfx.Lod(at) > 0f && UnityEngine.Random.value < 0.5f)
            {
                var col = v != null ? v.tone : Grey;
                // Grit falls from a random point on the top face of the structure's bounds.
                var pos = new Vector3(UnityEngine.Random.Range(st.b.min.x, st.b.max.x), st.b.max.y, UnityEngine.Random.Range(st.b.min.z, st.b.max.z));
                float sz = UnityEngine.Random.Range(0.06f, 0.16f) * Mathf.Clamp(st.size * 0.1f, 0.6f, 2f);
                Chunks.Emit(ChunkKind.Rock, pos, UnityEngine.Random.insideUnitSphere * 0.8f, col, MB.Mul(col, 0.75f),
                    sz, sz * 0.9f, UnityEngine.Random.Range(1f, 1.8f), 18f, 0.15f, st.b.min.y);
                if (UnityEngine.Random.value < 0.4f)
                    Dust(at + UnityEngine.Vector3.up * UnityEngine.Random.Range(0f, st.b.size.y * 0.5f), Mathf.Clamp(st.size * 0.08f, 0.4f, 1.6f), v);
            }
            // The camera shake grows with the stress fraction d.
            if (UnityEngine.Random.value < 0.25f) ShakeAt(at, 0.04f + 0.05f * d);
            return false;
        }

        /// <summary>A shaken block settles when nothing has pushed it for a moment.</summary>
        void Unstrain()
        {
            // Strain itself resets stress after 0.35 s without a push. This clears it after 0.3 s
            // and restores the shaken position.
            for (int i = 0; i < structs.Count; i++)
            {
                var st = structs[i];
                if (st.stress <= 0f || Time.time - st.stressT < 0.3f) continue;
                st.stress = 0f;  // settle
                if (st.vox != null && st.vox.root != null) st.vox.root.transform.position = st.vox.o;
            }
        }
        static bool LeafLike(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            s = s.ToLowerInvariant();
            // Case-insensitive substring test against each entry of LeafWords.
            for (int i = 0; i < LeafWords.Length; i++) if (s.Contains(LeafWords[i])) return true;
            return false;
        }
        static bool Skyish(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            s = s.ToLowerInvariant();
            // Substring tests, so any name that contains one of these words counts.
            return s.Contains("water") || s.Contains("ocean") || s.Contains("sea") || s.Contains("sky") || s.Contains("cloud") || s.Contains("ground") || s.Contains("terrain") || s.Contains("floor");
        }
        bool Lively(Transform root)
        {
            bool r;
            // The result is cached per root and never recomputed.
            if (lively.TryGetValue(root, out r)) return r;
            // A root counts as lively if Ours accepts it, or if it holds a unit component, an
            // Animator or a Rigidbody anywhere below it, inactive children included.
            r = Ours(root)
                || (Game.tUnit != null && root.GetComponentInChildren(Game.tUnit, true) != null)
                || root.GetComponentInChildren<Animator>(true) != null
                || root.GetComponentInChildren<Rigidbody>(true) != null;
            lively[root] = r;
            return r;
        }
    }
}
