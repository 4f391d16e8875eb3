/*
 * Turns ground and structures into forms that can be dug and broken. Digs lower or raise a height
 * grid in which NaN marks points without a surface. The touched ground chunks are flagged dirty,
 * and TickGround rebuilds a few of them each frame; it also runs timed regrounding and crack scars
 * once they fall due. For structures near a giant, a coroutine builds a voxel volume one step per
 * frame from Prepare, or Finish runs it all in one call. That build renders the structure alone
 * from five orthographic views, turns pairs of black and white renders into coverage and colour,
 * and keeps the voxels inside three silhouettes before making chunk meshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    internal sealed partial class KaijuWorld : MonoBehaviour
    {
        /// <summary>
        /// Tests and registers in one call: returns true when an earlier site covers the point,
        /// otherwise stores the point with R in w and returns false. A site covers `at` when the
        /// horizontal distance is under 0.7 of its radius and its radius is at least 0.7 of R.
        /// Example: a site with w=10 lies 5 away and R=12; 25 &lt; 49 and 10 &gt;= 8.4, so the
        /// result is true. The list holds at most 201 sites, dropping the oldest.
        /// </summary>
        bool Scarred(Vector3 at, float R)
        {
            for (int i = 0; i < scarSites.Count; i++)
            {
                Vector4 s = scarSites[i];
                float dx = s.x - at.x, dz = s.z - at.z;
                if (dx * dx + dz * dz < s.w * 0.7f * (s.w * 0.7f) && s.w >= R * 0.7f) return true;
            }
            if (scarSites.Count > 200) scarSites.RemoveAt(0);
            scarSites.Add(new Vector4(at.x, at.y, at.z, R));
            return false;
        }

        // Bilinear height of the ground grid; NaN outside it or where a corner is missing.
        float SampleH(Ground g, float x, float z)
        {
            // Grid coordinates counted in cells. Example: ox=0, s=2, x=5 gives fx=2.5, so ix=2 and
            // tx=0.5.
            float fx = (x - g.ox) / g.s, fz = (z - g.oz) / g.s;
            int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
            // The last row and column are refused because the cell also reads ix+1 and iz+1.
            if (ix < 0 || iz < 0 || ix >= g.nx - 1 || iz >= g.nz - 1) return float.NaN;
            float tx = fx - ix, tz = fz - iz;
            float h00 = H(g, ix, iz), h10 = H(g, ix + 1, iz), h01 = H(g, ix, iz + 1), h11 = H(g, ix + 1, iz + 1);
            if (float.IsNaN(h00) || float.IsNaN(h10) || float.IsNaN(h01) || float.IsNaN(h11)) return float.NaN;
            // Blends along x on both rows, then blends the two results along z.
            return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
        }

        // The height of one ground grid point; NaN where the ground has no surface there.
        float H(Ground g, int ix, int iz) { return g.h[ix + g.nx * iz]; }

        // How far a dig moves the ground at (x, z), against the original surface: below zero
        // inside a bowl (kind 0), a steep-sided pit (1) or a trench from a to b that deepens toward
        // b (2); above zero on the lip a pit throws up round itself; zero beyond.
        static float Carve(Dig d, float x, float z)
        {
            // The 0.3 floor keeps the divisor in t away from zero for tiny radii.
            float R = Mathf.Max(0.3f, d.R);
            Vector2 p = new Vector2(x, z), a = new Vector2(d.a.x, d.a.z), ab = new Vector2(d.b.x, d.b.z) - a;
            // q is where the point's nearest spot on segment a→b lies, clamped to 0..1. When a and
            // b nearly coincide the dig is a point and q is 1, so a trench there keeps full depth.
            float q = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(((p.x - a.x) * ab.x + (p.y - a.y) * ab.y) / ab.sqrMagnitude) : 1f;
            // A ragged edge: the radius wanders by up to 15% with the dig's seed.
            float rough = 0.85f + 0.3f * Mathf.PerlinNoise(x * 0.35f + d.seed, z * 0.35f - d.seed);
            // t is the distance to the segment in units of the roughened radius; t < 1 means
            // inside. Example: R=4, rough=1, a point 2 away gives t=0.5.
            float t = (p - (a + ab * q)).magnitude / (R * rough);
            if (t < 1f)
            {
                // The pit's 1 - t³ stays near full depth further out than the bowl's 1 - t², which
                // gives steeper walls. At t=0.5 the pit is at 0.875 of its depth and the bowl at
                // 0.75.
                float f = d.kind == 1 ? 1f - t * t * t : 1f - t * t;
                // The trench runs from 40% of its depth at a to full depth at b.
                if (d.kind == 2) f *= Mathf.Lerp(0.4f, 1f, q);
                return -d.depth * f;
            }
            // The lip: up to 18% of the depth, highest halfway across the band from R to 1.4 R.
            if (d.kind == 1 && t < 1.4f) return d.depth * 0.18f * Mathf.Sin((t - 1f) / 0.4f * Mathf.PI);
            return 0f;
        }

        // Carves a dig into a ready ground's grid. A point only ever goes as deep as the dig
        // reaches below the original surface, so the same blow twice digs no deeper; the lip only
        // rises on ground not already dug. The chunks it touches are rebuilt a few a frame, and
        // what stands there is settled onto the new ground once they are.
        void Apply(Ground g, Dig d)
        {
            // Half-width of the grid box to visit. Pits use 1.4 R for their lip; other kinds use
            // 1.15 R, the widest the rough edge can push the radius.
            float reach = Mathf.Max(0.3f, d.R) * (d.kind == 1 ? 1.4f : 1.15f);
            // Floor on the low side and ceiling on the high side keep border points inside the
            // box, which is clamped to the grid.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(d.a.x, d.b.x) - reach - g.ox) / g.s));
            int x1 = Mathf.Min(g.nx - 1, Mathf.CeilToInt((Mathf.Max(d.a.x, d.b.x) + reach - g.ox) / g.s));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(d.a.z, d.b.z) - reach - g.oz) / g.s));
            int z1 = Mathf.Min(g.nz - 1, Mathf.CeilToInt((Mathf.Max(d.a.z, d.b.z) + reach - g.oz) / g.s));
            // The dig lies wholly off the grid.
            if (x0 > x1 || z0 > z1) return;
            bool any = false;
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    int i = x + g.nx * z;
                    // h is the current height and h0 the original surface that every carve is
                    // measured from.
                    float h = g.h[i], h0 = g.h0[i];
                    // Points with no surface, now or originally, are never changed.
                    if (float.IsNaN(h) || float.IsNaN(h0)) continue;
                    float c = Carve(d, g.ox + x * g.s, g.oz + z * g.s) * g.edge[i];
                    // A cut applies only where h0 + c is lower than the current height, so
                    // overlapping blows keep the deepest reach instead of adding up. Example:
                    // h0=10, h=8, c=-1.5 targets 8.5 and leaves the point alone; c=-3 sets it to
                    // 7. A lip raises a point only upward, and only while it is no more than 0.05
                    // below its original height.
                    if (c < 0f && h0 + c < h) { g.h[i] = h0 + c; any = true; }
                    else if (c > 0f && h >= h0 - 0.05f && h0 + c > h) { g.h[i] = h0 + c; any = true; }
                }
            // Nothing moved, so no chunk rebuild, regrounding, scar or slab follows.
            if (!any) return;
            // A grid point on a chunk's border belongs to both chunks beside it.
            for (int cz = Mathf.Max(0, (z0 - 1) / GC); cz <= Mathf.Min(g.cz - 1, z1 / GC); cz++)
                for (int cx = Mathf.Max(0, (x0 - 1) / GC); cx <= Mathf.Min(g.cx - 1, x1 / GC); cx++)
                    g.chunks[cx + g.cx * cz].dirty = true;
            // The midpoint of a and b centres the follow-ups; for a point dig, a and b coincide.
            Vector3 at = (d.a + d.b) * 0.5f;
            // Regrounding falls due 0.25 s later, with the widened reach as its radius.
            regrounds.Add(new Later { at = at, R = reach, time = Time.time + 0.25f });
            // A footprint (no power) leaves no fractured ground, and a site already scarred as
            // widely takes no second scar.
            if (d.power > 0f && !Scarred(at, d.R)) cracks.Add(new Later { at = at, R = d.R, time = Time.time + 0.1f });
            // Only pits at least one unit deep throw up slabs.
            if (d.kind == 1 && d.depth >= 1f) RimSlabs(g, d);
        }

        // Slabs of the ground forced up and tilted outward round the rim of a deep pit; each site
        // takes them only once.
        void RimSlabs(Ground g, Dig d)
        {
            // Any earlier slab site closer than this dig's radius to a stops it; otherwise a is
            // recorded as a new site.
            for (int i = 0; i < slabSites.Count; i++)
                if ((slabSites[i] - d.a).sqrMagnitude < d.R * d.R) return;
            slabSites.Add(d.a);
            // The parent object is made on first use and handed to Track.
            if (g.slabRoot == null) { g.slabRoot = new GameObject("KW_Slabs"); Track(g.slabRoot); }
            // The slab count grows with the radius and is clamped to 3..8. Example: R=5 gives
            // round(4) = 4 slabs.
            int n = Mathf.Clamp(Mathf.RoundToInt(d.R * 0.8f), 3, 8);
            // A random starting angle, then n evenly spaced directions, each jittered by up to
            // ±12°.
            float turn = UnityEngine.Random.value * 360f;
            for (int k = 0; k < n; k++)
            {
                Vector3 dir = Quaternion.Euler(0f, turn + k * 360f / n + UnityEngine.Random.Range(-12f, 12f), 0f) * Vector3.forward;
                // Each slab sits just past the rim, 0.95 to 1.15 R from the centre.
                Vector3 at = d.a + dir * (d.R * UnityEngine.Random.Range(0.95f, 1.15f));
                float y = SampleH(g, at.x, at.z);
                // Slabs that land off the grid or on missing ground are skipped, so fewer than n
                // may appear.
                if (float.IsNaN(y)) continue;
                // Length is 35–55% of R, width 60–100% of the length, and thickness a quarter of
                // the depth clamped to 0.2..1. Example: R=6, depth=2 gives L between 2.1 and 3.3
                // and T=0.5.
                float L = d.R * UnityEngine.Random.Range(0.35f, 0.55f), W = L * UnityEngine.Random.Range(0.6f, 1f), T = Mathf.Clamp(d.depth * 0.25f, 0.2f, 1f);
                at.y = y;
                // The top face's UVs are taken at this spot, so the slab shows the ground texture
                // of the place it stands.
                Mesh m = SlabMesh(g, L, W, T, at);
                TrackAsset(m);
                GameObject go = new GameObject("slab");
                go.layer = g.layer;
                go.transform.SetParent(g.slabRoot.transform, false);
                // Tipped up on its outer edge, half buried.
                go.transform.SetPositionAndRotation(at + Vector3.up * (T * 0.2f),
                    Quaternion.AngleAxis(UnityEngine.Random.Range(20f, 40f), Vector3.Cross(Vector3.up, dir)) * Quaternion.LookRotation(dir));
                go.AddComponent<MeshFilter>().sharedMesh = m;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = g.mat;
                // The collider's size matches the mesh's W × T × L extents, both centred on the
                // object.
                go.AddComponent<BoxCollider>().size = new Vector3(W, T, L);
                slabs.Add(go);
                // slabFloor keeps the ground height under each slab, keyed by its object.
                slabFloor[go] = y;
            }
        }

        // Rebuilds one chunk's surface mesh and collider from the grid. Triangles with a corner
        // off the surface are left out; normals come from the neighbouring heights.
        void GBuild(Ground g, GChunk ch)
        {
            // The vertex, normal, UV and index lists are shared fields, emptied and refilled for
            // every chunk.
            gv3.Clear(); gn3.Clear(); guv.Clear(); gtri.Clear();
            // w is the vertex count per row. Chunk ranges are inclusive, so neighbouring chunks
            // each carry their shared border row.
            int w = ch.x1 - ch.x0 + 1;
            for (int z = ch.z0; z <= ch.z1; z++)
                for (int x = ch.x0; x <= ch.x1; x++)
                {
                    float y = H(g, x, z);
                    // A point with no surface still gets a vertex, at the bottom of the ground
                    // bounds, so indices stay regular; its triangles are dropped further down.
                    if (float.IsNaN(y)) y = g.b.min.y;
                    gv3.Add(new Vector3(g.ox + x * g.s, y, g.oz + z * g.s));
                    float l = Near(g, x - 1, z, y), r = Near(g, x + 1, z, y), dn = Near(g, x, z - 1, y), up = Near(g, x, z + 1, y);
                    // Central differences give the normal. On flat ground l = r and dn = up, so
                    // the normal is (0, 1, 0).
                    gn3.Add(new Vector3(l - r, 2f * g.s, dn - up).normalized);
                    // The texture spans the grid once across the ground bounds' size; the 0.01
                    // floor avoids division by zero.
                    guv.Add(new Vector2(x * g.s / Mathf.Max(0.01f, g.b.size.x), z * g.s / Mathf.Max(0.01f, g.b.size.z)));
                }
            for (int z = ch.z0; z < ch.z1; z++)
                for (int x = ch.x0; x < ch.x1; x++)
                {
                    // A cell is drawn only if all four corners have a surface.
                    if (float.IsNaN(H(g, x, z)) || float.IsNaN(H(g, x + 1, z)) || float.IsNaN(H(g, x, z + 1)) || float.IsNaN(H(g, x + 1, z + 1))) continue;
                    // a is the cell's lower-left vertex within this chunk's vertex array, and b
                    // the vertex one row above it.
                    int a = (x - ch.x0) + w * (z - ch.z0), b = a + w;
                    // Clockwise seen from above, so the faces look up.
                    gtri.Add(a); gtri.Add(b); gtri.Add(b + 1);
                    gtri.Add(a); gtri.Add(b + 1); gtri.Add(a + 1);
                }
            // Clearing first stops the old triangles from pointing past the new vertex count while
            // data is set.
            ch.mesh.Clear();
            ch.mesh.SetVertices(gv3); ch.mesh.SetNormals(gn3); ch.mesh.SetUVs(0, guv); ch.mesh.SetTriangles(gtri, 0);
            ch.mesh.RecalculateBounds();
            // Clearing first makes the collider re-read the mesh.
            ch.mc.sharedMesh = null;
            // A chunk with no triangles keeps its collider disabled instead of holding an empty
            // mesh.
            if (gtri.Count > 0) { ch.mc.sharedMesh = ch.mesh; ch.mc.enabled = true; }
            else ch.mc.enabled = false;
            // TickGround and DirtyNear read this flag to know the chunk is current.
            ch.dirty = false;
        }

        // A neighbour's height for a normal: the point's own height off the grid or off the surface.
        float Near(Ground g, int x, int z, float own)
        {
            // Off the grid or without a surface, the point's own height is used, so that side adds
            // no slope.
            if (x < 0 || z < 0 || x >= g.nx || z >= g.nz) return own;
            float h = H(g, x, z);
            return float.IsNaN(h) ? own : h;
        }

        // A box of W x T x L whose top face maps onto the ground's texture at `at`.
        Mesh SlabMesh(Ground g, float L, float W, float T, Vector3 at)
        {
            List<Vector3> verts = new List<Vector3>(24);
            List<Vector3> norms = new List<Vector3>(24);
            List<Vector2> uvs = new List<Vector2>(24);
            List<int> tris = new List<int>(36);
            // uv0 is `at`'s fraction across the ground bounds; uvHalf is half the slab's width and
            // length in those same units.
            Vector2 uv0 = new Vector2((at.x - g.b.min.x) / g.b.size.x, (at.z - g.b.min.z) / g.b.size.z);
            Vector2 uvHalf = new Vector2(W * 0.5f / g.b.size.x, L * 0.5f / g.b.size.z);
            Vector3[] faces = { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            Vector3 half = new Vector3(W * 0.5f, T * 0.5f, L * 0.5f);
            foreach (Vector3 f in faces)
            {
                // Top and bottom faces use x as their first tangent and the sides use y; v is
                // perpendicular to both the face and u.
                Vector3 u = f.y != 0f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(f, u);
                int b = verts.Count;
                for (int i = 0; i < 4; i++)
                {
                    float su = i == 1 || i == 2 ? 1f : -1f;
                    float sv = i >= 2 ? 1f : -1f;
                    // Corners i=0..3 are (-,-), (+,-), (+,+), (-,+) in (u, v). Each is pushed out
                    // along the face normal, then scaled to the half-extents.
                    Vector3 p = Vector3.Scale(f + u * su + v * sv, half);
                    verts.Add(p);
                    norms.Add(f);
                    // Only the top face maps a patch of the ground texture. Every other face reads
                    // one texel just off uv0, so it shows a single colour.
                    uvs.Add(f.y > 0f ? uv0 + new Vector2(p.x / half.x * uvHalf.x, p.z / half.z * uvHalf.y) : uv0 + new Vector2(0.002f, 0.002f));
                }
                // The first triangle's normal is checked against f, and the index order is picked
                // from its sign. This way all six faces wind the same way about their outward
                // normals, however u and v fell.
                if (Vector3.Dot(Vector3.Cross(verts[b + 1] - verts[b], verts[b + 2] - verts[b]), f) >= 0f)
                {
                    tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 3);
                }
                else
                {
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                    tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
                }
            }
            Mesh m = new Mesh { name = "tae_slab" };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        // Is any shown ground chunk within R of `at` still waiting for a rebuild?
        bool DirtyNear(Vector3 at, float R)
        {
            // Returns true at the first dirty chunk found in any shown ground.
            for (int k = 0; k < grounds.Count; k++)
            {
                Ground g = grounds[k];
                if (!g.shown || g.chunks == null) continue;
                // Grid indices become chunk indices by division by 48; the ranges are clamped to
                // the chunk array in the loops.
                int x0 = Mathf.FloorToInt((at.x - R - g.ox) / g.s / 48f);
                int x1 = Mathf.FloorToInt((at.x + R - g.ox) / g.s / 48f);
                int z0 = Mathf.FloorToInt((at.z - R - g.oz) / g.s / 48f);
                int z1 = Mathf.FloorToInt((at.z + R - g.oz) / g.s / 48f);
                for (int z = Mathf.Max(0, z0); z <= Mathf.Min(g.cz - 1, z1); z++)
                    for (int a = Mathf.Max(0, x0); a <= Mathf.Min(g.cx - 1, x1); a++)
                        if (g.chunks[a + g.cx * z].dirty) return true;
            }
            return false;
        }

        /// <summary>
        /// One frame of ground work. It advances the ground preparation or starts a new one,
        /// rebuilds at most three dirty chunks, and runs regrounds and crack scars whose time has
        /// come.
        /// </summary>
        void TickGround()
        {
            if (groundIt != null)
            {
                bool more = false;
                // An exception ends the preparation and marks that ground failed.
                try { more = groundIt.MoveNext(); }
                catch (Exception e) { Fail(e); if (groundPrep != null) groundPrep.failed = true; }
                // When preparation ends, digs queued meanwhile are applied in order to a ready
                // ground; a failed ground drops them.
                if (!more)
                {
                    Ground g = groundPrep;
                    groundIt = null; groundPrep = null;
                    if (g != null && g.ready && g.waiting.Count > 0)
                    {
                        foreach (Dig d in g.waiting) Apply(g, d);
                        g.waiting.Clear();
                    }
                    else if (g != null && g.failed) g.waiting.Clear();
                }
            }
            else if (giants.Count > 0 && Time.time > groundScanT
                && (Plugin.WdTerrain == null || Plugin.WdTerrain.Value)
                && (Plugin.WdEnabled == null || Plugin.WdEnabled.Value))
            {
                // The scan runs every 0.5 s. A null config entry counts as enabled.
                groundScanT = Time.time + 0.5f;
                for (int i = 0; i < giants.Count; i++)
                {
                    Vector3 hit;
                    // Only the first giant whose ground is neither ready nor failed starts a
                    // preparation, so only one runs at a time.
                    Ground g = GroundAt(giants[i], 30f, out hit);
                    if (g != null && !g.ready && !g.failed) { StartGround(g); break; }
                }
            }

            // A few dirty chunks per frame.
            int budget = 3;
            // The budget of three is shared by all grounds. They are scanned in list order, so
            // earlier grounds and chunks are rebuilt first.
            for (int i = 0; i < grounds.Count && budget > 0; i++)
            {
                Ground g = grounds[i];
                if (!g.shown || g.chunks == null) continue;
                for (int k = 0; k < g.chunks.Length && budget > 0; k++)
                    if (g.chunks[k].dirty) { GBuild(g, g.chunks[k]); budget--; }
            }

            // The loop runs backwards so that RemoveAt skips no entries.
            for (int i = regrounds.Count - 1; i >= 0; i--)
            {
                if (Time.time < regrounds[i].time) continue;
                // Regrounding runs before SettleLeaves for the same place and radius.
                Reground(regrounds[i].at, regrounds[i].R);
                SettleLeaves(regrounds[i].at, regrounds[i].R);
                regrounds.RemoveAt(i);
            }
            // Wait up to three seconds for the ground around a crack to finish rebuilding.
            for (int i = cracks.Count - 1; i >= 0; i--)
            {
                if (Time.time < cracks[i].time) continue;
                // A crack keeps waiting while chunks near it are dirty, but only until 3 s past
                // its due time. Example: due at 10.0 with chunks still dirty, it waits at 12.5 and
                // scars from 13.0 on.
                if (DirtyNear(cracks[i].at, cracks[i].R) && Time.time < cracks[i].time + 3f) continue;
                Scar(cracks[i].at, cracks[i].R, false);
                cracks.RemoveAt(i);
            }
            TickReRubble();
        }

        // Pick a layer no renderer uses, for rendering a structure on its own.
        void FindLayer()
        {
            // A bit mask of every layer that some renderer is on.
            int used = 0;
            try
            {
                foreach (Renderer r in FindObjectsOfType<Renderer>())
                    if (r != null) used |= 1 << r.gameObject.layer;
            }
            catch { }
            // Layer 31 is the fallback when all of 8–31 are taken; layers below 8 are never
            // chosen.
            isoLayer = 31;
            for (int l = 31; l >= 8; l--)
                if ((used & (1 << l)) == 0) { isoLayer = l; break; }
            // The light list is captured once here and reused by every IsolateList.
            try { lights = FindObjectsOfType<Light>(); }
            catch { lights = new Light[0]; }
        }

        /// <summary>
        /// Voxelizes at most one structure at a time. While a build runs, each call advances it one
        /// step; otherwise, every 0.2 s, it starts the nearest structure that is not a tree and has
        /// no volume yet.
        /// </summary>
        void Prepare()
        {
            // Build voxel volumes for structures a giant is near, one step per frame.
            if (prepIt != null)
            {
                // The running build is dropped once its volume is gone, finished, or failed, for
                // example after Finish took it over.
                if (prepVox == null || prepVox.ready || prepVox.st.failed) { prepIt = null; prepVox = null; return; }
                bool more = false;
                try { more = prepIt.MoveNext(); }
                catch (Exception e) { Fail(e); prepVox.st.failed = true; }
                if (!more) { prepIt = null; prepVox = null; }
                return;
            }
            // No new build starts while frameCaptures is above zero.
            if (frameCaptures > 0 || giants.Count == 0 || Time.time < prepScanT) return;
            prepScanT = Time.time + 0.2f;

            // Pick the NEAREST candidate.
            Struct best = null; float bestD = 75f * 75f;
            for (int i = 0; i < structs.Count; i++)
            {
                Struct s = structs[i];
                if (s.vox != null || s.failed || s.tree) continue;
                Vector3 at = s.b.center;
                for (int g = 0; g < giants.Count; g++)
                {
                    // The squared centre distance minus (size/2)² roughly measures from the
                    // structure's edge. Example: centre 50 away, size 40 gives 2500 - 400 = 2100,
                    // under 75² = 5625, so it qualifies.
                    float d = (at - giants[g]).sqrMagnitude - 0.25f * s.size * s.size;
                    if (d >= bestD) continue;
                    bestD = d; best = s;
                }
            }
            if (best == null) return;
            // The volume is attached and listed before building, so this structure is not picked
            // again.
            best.vox = new Vox { st = best }; voxes.Add(best.vox);
            prepVox = best.vox;
            prepIt = Build(best.vox);
        }

        /// <summary>
        /// Returns a ready volume synchronously, building the rest within this call, or null if the
        /// structure failed.
        /// </summary>
        Vox Finish(Struct st)
        {
            if (st.failed) return null;
            if (st.vox == null) { st.vox = new Vox { st = st }; voxes.Add(st.vox); }
            Vox x = st.vox;
            if (x.ready) return x;
            // If Prepare() had already claimed this structure, finish THAT coroutine.
            IEnumerator it;
            // Taking over Prepare's running build keeps two builds from filling one volume.
            if (prepVox == x && prepIt != null) { it = prepIt; prepIt = null; prepVox = null; }
            else it = Build(x);
            // Every remaining step, renders included, runs inside this single call.
            try { while (it.MoveNext()) { } }
            catch (Exception e) { Fail(e); st.failed = true; }
            // A build that stopped without setting ready marks the structure failed.
            if (!x.ready) { st.failed = true; return null; }
            return x;
        }

        /// <summary>
        /// Bit 0 picks x, bit 1 y, bit 2 z. Example: c=5 gives (max.x, min.y, max.z).
        /// </summary>
        static Vector3 Corner(Bounds b, int c)
        {
            return new Vector3((c & 1) != 0 ? b.max.x : b.min.x,
                               (c & 2) != 0 ? b.max.y : b.min.y, (c & 4) != 0 ? b.max.z : b.min.z);
        }

        /// <summary>
        /// Coroutine that fills a structure's voxel volume, yielding between heavy steps. On any
        /// failure it sets st.failed and stops; x.ready is set only at the very end.
        /// </summary>
        IEnumerator Build(Vox x)
        {
            Struct st = x.st;
            // The orientation comes from the live prop with a renderer whose bounds have the
            // largest volume.
            Prop big = null; float bestV = -1;
            foreach (Prop p in st.props)
                if (!p.gone && p.r != null)
                {
                    float v = p.b.size.x * p.b.size.y * p.b.size.z;
                    if (v > bestV) { bestV = v; big = p; }
                }
            if (big == null) { st.failed = true; yield break; }

            // Only the yaw is kept, so the grid always stands upright.
            x.q = Quaternion.Euler(0f, big.t.eulerAngles.y, 0f);
            Quaternion inv = Quaternion.Inverse(x.q);
            Vector3 lo = Vector3.one * float.MaxValue, hi = -lo;
            foreach (Prop p in st.props) if (!p.gone && p.r != null)
            {
                // An unbatched prop with a mesh has its local mesh bounds' corners moved to world
                // space. Any other prop uses its world bounds p.b.
                bool mf = !p.batched && p.mf != null && p.mf.sharedMesh != null;
                Bounds bd = mf ? p.mf.sharedMesh.bounds : p.b;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 w = mf ? p.t.TransformPoint(Corner(bd, c)) : Corner(bd, c);
                    // The corners are rotated into the grid's frame, where lo and hi form an
                    // axis-aligned box.
                    Vector3 q = inv * w; lo = Vector3.Min(lo, q); hi = Vector3.Max(hi, q);
                }
            }

            // Pad by one voxel and cap the grid.
            Vector3 sizeV = hi - lo;
            // Voxel size is the longest side over 46 (34 for trees), at least 0.15, and no smaller
            // than the padded side over 64. Example: v1=23 gives 0.5, and (23+1)/64 = 0.375 leaves
            // it at 0.5.
            float v1 = Mathf.Max(sizeV.x, Mathf.Max(sizeV.y, sizeV.z));
            float vs = Mathf.Max(v1 / (st.tree ? 34f : 46f), 0.15f);
            vs = Mathf.Max(vs, (v1 + 2f * vs) / 64f);
            lo -= Vector3.one * vs; hi += Vector3.one * vs; sizeV = hi - lo;
            x.v = vs;
            // Each axis gets 3..66 cells.
            x.nx = Mathf.Clamp(Mathf.CeilToInt(sizeV.x / vs), 3, 66);
            x.ny = Mathf.Clamp(Mathf.CeilToInt(sizeV.y / vs), 3, 66);
            x.nz = Mathf.Clamp(Mathf.CeilToInt(sizeV.z / vs), 3, 66);
            // x.o is the box's corner lo taken back to world space; the grid's local axes follow
            // x.q.
            x.o = x.q * lo;

            int n = x.nx * x.ny * x.nz;
            x.s = new byte[n]; x.d = new byte[n];
            x.mark = new int[n];
            // Pixels per voxel aim for about 480 pixels across the largest view, clamped to 2..6.
            // Example: 46 cells give 10, clamped to 6.
            x.ppv = Mathf.Clamp(480 / Mathf.Max(x.nx, Mathf.Max(x.ny, x.nz)), 2, 6);
            float[][] cover = new float[5][];
            bool any = false;
            // One view per frame.
            for (int k = 0; k < 5; k++) { if (!Shoot(x, k, out cover[k], ref any)) { st.failed = true; yield break; } yield return null; }
            // If no view saw the structure at all, the build fails.
            if (!any) { st.failed = true; yield break; }
            // Views 0, 2 and 4, one along each axis, carve the shape; views 1 and 3 still give
            // colour through x.pix.
            float[] silR = Sil(x, 0, cover[0]), silF = Sil(x, 2, cover[2]), silU = Sil(x, 4, cover[4]);
            int nx = x.nx, ny = x.ny, nz = x.nz;
            for (int z = 0; z < nz; z++) for (int y = 0; y < ny; y++) for (int a = 0; a < nx; a++)
            {
                // A voxel is solid only if all three silhouettes through it reach 0.5. Its density
                // byte comes from the weakest one, scaled to 128..255. Example: 0.6 gives 153.
                float sv = Mathf.Min(silR[y + ny * z], Mathf.Min(silF[a + nx * y], silU[a + nx * z]));
                if (sv < 0.5f) continue;
                int i = x.I(a, y, z);
                x.s[i] = 1;
                x.d[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(sv * 255f), 128, 255);
            }
            yield return null;

            if (st.hollow) Hollow(x);

            // The layer starts as the largest prop's renderer layer and ends as the layer of the
            // last solid collider found.
            x.layer = big.r.gameObject.layer;
            foreach (Prop p in st.props)
                foreach (Solid s in p.solids) if (s.c != null)
                {
                    // own collects the instance IDs of colliders that belong to this volume.
                    x.own.Add(s.c.GetInstanceID());
                    x.layer = s.c.gameObject.layer;
                }

            x.ground = new int[nx * nz];
            bool grounded = false;
            for (int z = 0; z < nz; z++)
            {
                for (int a = 0; a < nx; a++)
                {
                    // A probe result of 0 or more marks the column grounded. The loop yields after
                    // every 16 rows of z.
                    int b = Probe(x, a, z);
                    x.ground[a + nx * z] = b;
                    if (b >= 0) grounded = true;
                }
                if ((z & 15) == 15) yield return null;
            }
            // If no column found ground, every column takes 0.
            if (!grounded) for (int i = 0; i < x.ground.Length; i++) x.ground[i] = 0;

            // solid0 counts the solid voxels, and solidNow starts equal to it; an empty grid
            // fails.
            for (int i = 0; i < n; i++) if (x.s[i] == 1) x.solid0++;
            x.solidNow = x.solid0;
            if (x.solid0 == 0) { st.failed = true; yield break; }

            Atlas(x);
            x.mat = VoxMat(x.atlas);
            if (x.mat == null) { st.failed = true; yield break; }
            TrackAsset(x.mat);

            yield return null;
            // The root sits at the grid origin and rotation and is left inactive here.
            x.root = new GameObject("KW_Vox"); Track(x.root);
            x.root.transform.SetPositionAndRotation(x.o, x.q);
            x.root.SetActive(false);

            // Chunk counts use ceiling division. Example: 46 cells in chunks of 16 give 3.
            x.cx = (nx + CS - 1) / CS; x.cy = (ny + CS - 1) / CS; x.cz = (nz + CS - 1) / CS;
            x.chunks = new Chunk[x.cx * x.cy * x.cz];
            int ci = 0;
            for (int z = 0; z < x.cz; z++)
                for (int y = 0; y < x.cy; y++)
                    for (int a = 0; a < x.cx; a++)
                    {
                        // Chunk ranges are half-open, with x1, y1 and z1 excluded, and cut off at
                        // the grid's edge.
                        Chunk c = new Chunk
                        {
                            x0 = a * CS, y0 = y * CS, z0 = z * CS,
                            x1 = Mathf.Min(nx, (a + 1) * CS), y1 = Mathf.Min(ny, (y + 1) * CS), z1 = Mathf.Min(nz, (z + 1) * CS),
                            dirty = true
                        };
                        c.go = new GameObject("c"); c.go.layer = x.layer; c.go.transform.SetParent(x.root.transform, false);
                        c.mesh = new Mesh { name = "tae_vox" };
                        c.mesh.MarkDynamic(); TrackAsset(c.mesh);
                        c.go.AddComponent<MeshFilter>().sharedMesh = c.mesh;
                        c.mr = c.go.AddComponent<MeshRenderer>(); c.mr.sharedMaterial = x.mat;
                        c.mr.shadowCastingMode = ShadowCastingMode.On; c.mr.receiveShadows = true;
                        c.mc = c.go.AddComponent<MeshCollider>();
                        // colVox maps a collider's ID back to its volume.
                        colVox[c.mc.GetInstanceID()] = x;
                        x.own.Add(c.mc.GetInstanceID());
                        x.chunks[ci++] = c;
                    }
            for (int i = 0; i < x.chunks.Length; i++)
            {
                // Meshes are built four chunks per frame.
                Rebuild(x, x.chunks[i]);
                if ((i & 3) == 3) yield return null;
            }
            // Set last, so Prepare and Finish only ever see a complete volume as ready.
            x.ready = true;
        }

        // One hidden orthographic camera for the silhouette captures.
        static Camera CapCam()
        {
            // Made once and kept across scene loads. It stays disabled, so it draws only on
            // explicit Render calls.
            if (capCam != null) return capCam;
            GameObject go = new GameObject("TAE_VoxCam");
            DontDestroyOnLoad(go);
            Camera cam = go.AddComponent<Camera>();
            cam.enabled = false;
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            cam.renderingPath = RenderingPath.Forward;
            cam.depthTextureMode = DepthTextureMode.None;
            capCam = cam;
            return cam;
        }

        // Cells across, up and deep for view k (0-1 along x, 2-3 along z, 4 along y).
        static void Cells(Vox x, int k, out int cw, out int ch, out int cd)
        {
            // Views 0–1 look along x (width z, height y), views 2–3 along z (width x, height y),
            // and view 4 along y (width x, height z).
            if (k < 2) { cw = x.nz; ch = x.ny; cd = x.nx; return; }
            if (k < 4) { cw = x.nx; ch = x.ny; cd = x.nz; return; }
            cw = x.nx; ch = x.nz; cd = x.ny;
        }

        /// <summary>
        /// Collects the renderer objects and LOD groups of the live props and isolates them;
        /// Unisolate must follow to restore them.
        /// </summary>
        void Isolate(Vox x)
        {
            isoGos.Clear();
            isoLods.Clear();
            foreach (Prop p in x.st.props)
            {
                if (p.gone || p.r == null) continue;
                isoGos.Add(p.r.gameObject);
                if (p.lod != null) isoLods.Add(p.lod);
            }
            IsolateList();
        }

        /// <summary>
        /// Restores whatever IsolateList last saved, whichever volume is passed.
        /// </summary>
        void Unisolate(Vox x) { UnisolateList(); }

        // Move the structure to its own layer, force full detail, and light it flat.
        void IsolateList()
        {
            // Each call overwrites the saved layers, lights and render settings.
            savedLayers.Clear();
            foreach (GameObject go in isoGos)
            {
                if (go == null) continue;
                savedLayers.Add(new SavedLayer { go = go, layer = go.layer });
                go.layer = isoLayer;
            }
            foreach (LODGroup lod in isoLods) if (lod != null) lod.ForceLOD(0);
            // The saved-state array is remade when the number of lights changed.
            if (savedLights.Length != lights.Length) savedLights = new bool[lights.Length];
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null) continue;
                savedLights[i] = lights[i].enabled;
                lights[i].enabled = false;
            }
            savedMode = RenderSettings.ambientMode;
            savedAmbient = RenderSettings.ambientLight;
            savedProbe = RenderSettings.ambientProbe;
            savedFog = RenderSettings.fog;
            savedRefl = RenderSettings.reflectionIntensity;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = Color.white;
            // With lights off, a flat white ambient probe, no fog and no reflections, every side
            // of the structure is lit evenly.
            SphericalHarmonicsL2 probe = default(SphericalHarmonicsL2);
            probe.AddAmbientLight(Color.white);
            RenderSettings.ambientProbe = probe;
            RenderSettings.fog = false;
            RenderSettings.reflectionIntensity = 0f;
        }

        void UnisolateList()
        {
            for (int i = 0; i < savedLayers.Count; i++)
                if (savedLayers[i].go != null) savedLayers[i].go.layer = savedLayers[i].layer;
            // ForceLOD(-1) hands LOD choice back to automatic.
            foreach (LODGroup lod in isoLods) if (lod != null) lod.ForceLOD(-1);
            for (int i = 0; i < lights.Length && i < savedLights.Length; i++)
                if (lights[i] != null) lights[i].enabled = savedLights[i];
            RenderSettings.ambientMode = savedMode;
            RenderSettings.ambientLight = savedAmbient;
            RenderSettings.ambientProbe = savedProbe;
            RenderSettings.fog = savedFog;
            RenderSettings.reflectionIntensity = savedRefl;
        }

        /// <summary>
        /// Renders over the given background and reads the result into the shared readTex, which is
        /// remade when the size changes. The previously active render texture is restored
        /// afterwards.
        /// </summary>
        static Color32[] RenderRead(Camera cam, RenderTexture rt, Color bg, int w, int h)
        {
            cam.backgroundColor = bg;
            cam.Render();
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            if (readTex == null || readTex.width != w || readTex.height != h)
            {
                if (readTex != null) Destroy(readTex);
                readTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            }
            readTex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
            RenderTexture.active = prev;
            return readTex.GetPixels32();
        }

        // Render the structure alone from view k over black and over white. The
        // difference gives coverage; the black pass divided by it gives colour.
        bool Shoot(Vox x, int k, out float[] cov, ref bool any)
        {
            int cw, ch, cd;
            Cells(x, k, out cw, out ch, out cd);
            // Image size is cells times pixels per voxel. Example: 46×30 cells at 6 give 276×180.
            int w = cw * x.ppv, h = ch * x.ppv;
            cov = new float[w * h];
            Camera cam = CapCam();
            // The world-space centre of the grid box.
            Vector3 centre = x.o + x.q * (new Vector3(x.nx, x.ny, x.nz) * (x.v * 0.5f));
            Vector3 dir = x.q * Look[k];
            Vector3 up = x.q * (k == 4 ? Vector3.forward : Vector3.up);
            float depth = cd * x.v;
            // The camera stands half the depth plus 2 behind the centre, so the box spans
            // distances 2 to depth+2, inside the 0.5 to depth+4 clip range.
            cam.transform.SetPositionAndRotation(centre - dir * (depth * 0.5f + 2f), Quaternion.LookRotation(dir, up));
            // Orthographic size is half the view's height, so the image covers exactly ch cells
            // vertically.
            cam.orthographicSize = ch * x.v * 0.5f;
            cam.nearClipPlane = 0.5f;
            cam.farClipPlane = depth + 4f;
            cam.cullingMask = 1 << isoLayer;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            Color32[] black, white;
            try
            {
                cam.targetTexture = rt;
                cam.aspect = (float)w / h;
                // Maps grid-local points to clip space for this view; Sil uses it to find each
                // column's pixel cell.
                x.ndc[k] = cam.projectionMatrix * cam.worldToCameraMatrix * Matrix4x4.TRS(x.o, x.q, Vector3.one);
                // The inner finally restores the scene even if a render throws; the outer one
                // frees the render texture.
                Isolate(x);
                try
                {
                    black = RenderRead(cam, rt, Color.black, w, h);
                    white = RenderRead(cam, rt, Color.white, w, h);
                }
                finally { Unisolate(x); }
            }
            finally
            {
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
            }

            Color32[] pix = new Color32[w * h];
            bool[] has = new bool[w * h];
            long sr = 0, sg = 0, sb = 0, cnt = 0;
            for (int i = 0; i < pix.Length; i++)
            {
                Color32 b = black[i], wh = white[i];
                // Coverage is 1 minus the summed white-minus-black difference over 765. An opaque
                // pixel looks the same on both backgrounds, giving 1; an empty one differs by 255
                // per channel, giving 0. Example: black (60,40,20) and white (188,168,148) differ
                // by 384 in all, giving about 0.5.
                float alpha = 1f - (wh.r - b.r + (wh.g - b.g) + (wh.b - b.b)) / 765f;
                alpha = Mathf.Clamp01(alpha);
                cov[i] = alpha;
                // Pixels with coverage at or below 0.15 count as empty.
                if (alpha <= 0.15f) continue;
                float inv = 1f / alpha;
                // Over black the pixel equals colour times coverage, so dividing recovers the
                // colour. Example: 60 at 0.5 gives 120.
                pix[i] = new Color32((byte)Mathf.Min(255f, b.r * inv), (byte)Mathf.Min(255f, b.g * inv), (byte)Mathf.Min(255f, b.b * inv), 255);
                has[i] = true;
                sr += pix[i].r; sg += pix[i].g; sb += pix[i].b; cnt++;
            }
            if (cnt > 0)
            {
                any = true;
                Color avg = new Color(sr / (255f * cnt), sg / (255f * cnt), sb / (255f * cnt), 1f);
                // tone is a running mean over the views: view k weighs 1/(k+1) against the earlier
                // ones.
                x.tone = k == 0 ? avg : Color.Lerp(x.tone, avg, 1f / (k + 1));
            }
            // Bleed colour four pixels outward so edge lookups never read empty.
            for (int pass = 0; pass < 4; pass++)
            {
                // A copy is filled, so each pass spreads colour by exactly one pixel.
                bool[] next = (bool[])has.Clone();
                for (int py = 0; py < h; py++)
                    for (int px = 0; px < w; px++)
                    {
                        int i = px + w * py;
                        if (has[i]) continue;
                        int from = -1;
                        // Neighbours are tried left, right, below, then above.
                        if (px > 0 && has[i - 1]) from = i - 1;
                        else if (px < w - 1 && has[i + 1]) from = i + 1;
                        else if (py > 0 && has[i - w]) from = i - w;
                        else if (py < h - 1 && has[i + w]) from = i + w;
                        if (from >= 0) { pix[i] = pix[from]; next[i] = true; }
                    }
                has = next;
            }
            x.pix[k] = pix;
            x.rw[k] = w;
            x.rh[k] = h;
            return true;
        }

        // Coverage of each voxel column seen from view k, from the pixels of its cell.
        static float[] Sil(Vox x, int k, float[] cov)
        {
            int cw, ch, cd;
            Cells(x, k, out cw, out ch, out cd);
            int w = x.rw[k], h = x.rh[k], ppv = x.ppv;
            int gw, gh;
            // Silhouette grids for views 0, 2 and 4 are (y, z), (x, y) and (x, z), matching how
            // Build indexes them.
            if (k == 0) { gw = x.ny; gh = x.nz; }
            else if (k == 2) { gw = x.nx; gh = x.ny; }
            else { gw = x.nx; gh = x.nz; }
            float[] sil = new float[gw * gh];
            float v = x.v;
            for (int b = 0; b < gh; b++)
                for (int a = 0; a < gw; a++)
                {
                    Vector3 local;
                    // Each column is sampled at its centre, halfway through the box in depth, then
                    // projected with the view's matrix.
                    if (k == 0) local = new Vector3(x.nx * v * 0.5f, (a + 0.5f) * v, (b + 0.5f) * v);
                    else if (k == 2) local = new Vector3((a + 0.5f) * v, (b + 0.5f) * v, x.nz * v * 0.5f);
                    else local = new Vector3((a + 0.5f) * v, x.ny * v * 0.5f, (b + 0.5f) * v);
                    Vector3 ndc = x.ndc[k].MultiplyPoint(local);
                    // Clip coordinates from -1..1 become a cell index, clamped into the image.
                    int cx = Mathf.Clamp(Mathf.FloorToInt((ndc.x * 0.5f + 0.5f) * cw), 0, cw - 1);
                    int cy = Mathf.Clamp(Mathf.FloorToInt((ndc.y * 0.5f + 0.5f) * ch), 0, ch - 1);
                    float sum = 0f, peak = 0f;
                    for (int py = cy * ppv; py < (cy + 1) * ppv && py < h; py++)
                        for (int px = cx * ppv; px < (cx + 1) * ppv && px < w; px++)
                        {
                            float c = cov[px + w * py];
                            sum += c;
                            if (c > peak) peak = c;
                        }
                    // The mean always divides by ppv², even where the image edge clips the cell.
                    float mean = sum / (ppv * ppv);
                    // A cell with any pixel above 0.5 counts at least 0.55 and passes Build's 0.5
                    // test. Otherwise it gets 90% of the mean, at most 0.45, and fails. Example:
                    // peak 0.6 and mean 0.2 give 0.55.
                    sil[a + gw * b] = peak > 0.5f ? Mathf.Max(mean, 0.55f) : mean * 0.9f;
                }
            return sil;
        }
    }
}
