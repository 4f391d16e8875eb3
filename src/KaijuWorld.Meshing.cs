/*
 * Turns a building's voxel grid into a mesh and collider, and carves damage into that grid. Hollow
 * and Atlas prepare the grid and its texture atlas. Strike and Damage then mark cells with wound
 * states and flag the dirty region. Rebuild and FillPiece copy a window of cells into shared
 * scratch grids (gv density, gc texture class, gb jitter flag), which Mesher reads to place one
 * smoothed vertex per dual cell and one quad per edge that crosses density 0.5. Those scratch
 * arrays and the origin gox/goy/goz are shared by every call, so each fill must be followed by its
 * own mesh pass before the next fill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FennoVio
{
    internal sealed partial class KaijuWorld : MonoBehaviour
    {
        /// <summary>
        /// Hollows a solid grid, keeping a shell of `hull` layers next to empty cells or the grid
        /// border. Deeper state-1 cells become state 2, except those whose row y is a multiple of
        /// `win`, which stay solid as floors. For v = 0.5, hull = max(2, 1) = 2 and win = max(4, 6)
        /// = 6.
        /// </summary>
        private static void Hollow(Vox x)
        {
            int nx = x.nx, ny = x.ny, nz = x.nz;
            int n = nx * ny * nz;
            // Grids thinner than 7 cells on any axis are left solid.
            if (Mathf.Min(nx, Mathf.Min(ny, nz)) < 7) return;

            int hull = Mathf.Max(2, Mathf.RoundToInt(0.32f / x.v));
            int win = Mathf.Max(4, Mathf.RoundToInt(3.2f / x.v));

            // Depth 255 marks solid cells whose distance to an empty cell is not yet known, and 0
            // marks every cell that is not state 1.
            byte[] depth = new byte[n];
            for (int i = 0; i < n; i++) depth[i] = x.s[i] == 1 ? (byte)255 : (byte)0;
            // Each pass L labels only still-unknown cells that touch a cell labelled L-1, so cells
            // labelled in this pass (value L) cannot spread further in the same sweep. The labels
            // are true layer distances whatever the scan order.
            for (int L = 1; L <= hull; L++)
            {
                for (int z = 0; z < nz; z++)
                    for (int y = 0; y < ny; y++)
                        for (int i = 0; i < nx; i++)
                        {
                            int c = x.I(i, y, z);
                            if (depth[c] != 255) continue;
                            byte prev = (byte)(L - 1);
                            bool rim = i == 0 || y == 0 || z == 0 || i == nx - 1 || y == ny - 1 || z == nz - 1;
                            // On the first pass (prev 0), a cell on the grid border counts as
                            // touching the empty space outside.
                            if ((rim && prev == 0) ||
                                (i > 0 && depth[c - 1] == prev) || (i < nx - 1 && depth[c + 1] == prev) ||
                                (y > 0 && depth[c - nx] == prev) || (y < ny - 1 && depth[c + nx] == prev) ||
                                (z > 0 && depth[c - nx * ny] == prev) || (z < nz - 1 && depth[c + nx * ny] == prev))
                                depth[c] = (byte)L;
                        }
            }
            for (int z = 0; z < nz; z++)
                for (int y = 0; y < ny; y++)
                    for (int i = 0; i < nx; i++)
                    {
                        int c = x.I(i, y, z);
                        // Cells still at 255 lie deeper than the shell.
                        if (depth[c] != 255) continue;
                        if (y % win != 0) x.s[c] = 2;
                    }
        }


        /// <summary>
        /// Builds a 3-by-2 atlas of equal cells. Cells 0-4 hold the five facade images, each copied
        /// into the corner of its cell. Cell 5 holds four 64-pixel material swatches that Quad
        /// selects by texture class.
        /// </summary>
        private void Atlas(Vox x)
        {
            int W = 128, H = 128;
            // Each atlas cell is as wide and tall as the largest facade image and never smaller
            // than 128 pixels.
            for (int i = 0; i < 5; i++) { W = Mathf.Max(W, x.rw[i]); H = Mathf.Max(H, x.rh[i]); }
            x.rw[5] = 128; x.rh[5] = 128;
            // Cell i sits in column i % 3 and row i / 3. With W = 200, cell 4 starts at x = 200, y
            // = H.
            for (int i = 0; i < 6; i++) { x.rx[i] = (i % 3) * W; x.ry[i] = (i / 3) * H; }
            x.aw = 3 * W; x.ah = 2 * H;

            Color32[] px = new Color32[x.aw * x.ah];
            for (int i = 0; i < 5; i++)
            {
                // Copies one row at a time, because the source rows are sw wide while atlas rows
                // are aw wide.
                Color32[] s = x.pix[i]; int sw = x.rw[i];
                for (int row = 0, rh = x.rh[i]; row < rh; row++)
                    Array.Copy(s, row * sw, px, (x.ry[i] + row) * x.aw + x.rx[i], sw);
            }

            // The seed comes only from the grid size, so grids with the same dimensions get the
            // same swatch noise.
            System.Random r = new System.Random(x.nx * 7919 + x.ny * 104729 + x.nz * 1299709);
            Color t = x.tone;
            // Swatch order is used by Quad: 0 is a darkened building tone, 1 a tone blended toward
            // grey-beige, 2 near-black, 3 pale blue.
            Color[] sw2 = new Color[]
            {
                MB.Mul(t, 0.32f),
                Color.Lerp(t, new Color(0.62f, 0.58f, 0.52f), 0.35f),
                new Color(0.07f, 0.06f, 0.055f),
                new Color(0.78f, 0.9f, 1f),
            };
            for (int j = 0; j < 4; j++)
            {
                // Swatch j takes the quadrant with column j & 1 and row j >> 1, so j = 3 is the
                // upper-right 64x64 block.
                int tx = x.rx[5] + (j & 1) * 64, ty = x.ry[5] + (j >> 1) * 64;
                for (int yy = 0; yy < 64; yy++)
                    for (int xx = 0; xx < 64; xx++)
                    {
                        float d = (float)r.NextDouble();
                        float pn = Mathf.PerlinNoise(xx * 0.11f + j * 13f, yy * 0.11f + j * 7f);
                        // The brightness factor ranges from 0.78 to 1.20, mixing smooth Perlin
                        // variation with per-pixel random speckle.
                        Color c = MB.Mul(sw2[j], 0.78f + 0.30f * pn + 0.12f * d);
                        if (j == 2) { if (d > 0.975f) c = Color.Lerp(new Color(1f, 0.45f, 0.08f), new Color(1f, 0.80f, 0.30f), (float)r.NextDouble()); } // char glow
                        if (j == 1) { if (d > 0.93f) c = MB.Mul(c, 0.6f); }                                                                              // rust pits
                        c.a = 1;
                        px[(ty + yy) * x.aw + tx + xx] = c;
                    }
            }

            // Built with mipmaps. Apply(true, true) generates them and drops the CPU copy of the
            // pixels, so the atlas cannot be read or edited afterwards.
            x.atlas = new Texture2D(x.aw, x.ah, TextureFormat.RGBA32, true);
            x.atlas.name = "tae_vox_atlas"; x.atlas.wrapMode = TextureWrapMode.Clamp;
            x.atlas.filterMode = FilterMode.Bilinear; x.atlas.anisoLevel = 2;
            x.atlas.SetPixels32(px); x.atlas.Apply(true, true);
            TrackAsset(x.atlas);
        }


        /// <summary>
        /// Lazily picks the first supported shader from a fixed list and returns a material for the
        /// given atlas, or null when none of those shaders is available.
        /// </summary>
        private static Material VoxMat(Texture2D atlas)
        {
            // The lookup runs once per process. If it finds nothing, voxShader stays null and
            // every later call returns null without searching again.
            if (!voxShaderLooked)
            {
                voxShaderLooked = true;
                string[] names = { "Standard", "Legacy Shaders/Diffuse", "Particles/Standard Surface", "Universal Render Pipeline/Lit" };
                foreach (string nm in names)
                {
                    Shader sh = Shader.Find(nm);
                    if (sh != null && sh.isSupported) { voxShader = sh; Plugin.Log.LogInfo("[Destruction] Rebuilt buildings drawn with: " + nm); break; }
                }
            }
            if (voxShader == null) return null;

            Material m = new Material(voxShader);
            m.name = "tae_vox";
            m.mainTexture = atlas;
            // _BaseMap and _BaseColor serve the URP Lit shader, _Color and _Glossiness the
            // built-in ones. Only properties the shader has are set.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", atlas);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.06f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.06f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // 2000 is the opaque Geometry queue.
            m.renderQueue = 2000;
            return m;
        }


        /// <summary>
        /// Sets the scratch grid size, reallocating only when the current arrays are too small. The
        /// arrays never shrink, and cells are always indexed with the current gsx and gsy.
        /// </summary>
        private void GridSize(int sx, int sy, int sz)
        {
            int n = sx * sy * sz;
            if (gv.Length < n)
            {
                gv = new float[n]; gc = new byte[n]; gb = new bool[n];
                // The new cvStamp is all zeros with cvNow at 0. This is harmless because Mesher
                // raises cvNow before its first CV lookup.
                cvPos = new Vector3[n]; cvStamp = new int[n]; cvNow = 0;
            }
            gsx = sx; gsy = sy; gsz = sz;
        }

        /// <summary>
        /// Maps a cell state to the texture class Quad uses: 0 facade, 1 for state 2, 3 for state
        /// 4, 4 for state 5, and 2 for every other state.
        /// </summary>
        private static byte Cls(byte st)
        {
            switch (st)
            {
                case 0: return 0;
                case 2: return 1;
                case 4: return 3;
                case 5: return 4;
                default: return 2;
            }
        }


        /// <summary>
        /// Remeshes one chunk. The scratch grid starts one cell below the chunk's low corner and
        /// spans x1-x0+2 cells per axis, so the mesh can see neighbouring cells.
        /// </summary>
        private void Rebuild(Vox x, Chunk ch)
        {
            ch.dirty = false;
            gox = ch.x0 - 1; goy = ch.y0 - 1; goz = ch.z0 - 1;
            int sx = ch.x1 - ch.x0 + 2, sy = ch.y1 - ch.y0 + 2, sz = ch.z1 - ch.z0 + 2;
            GridSize(sx, sy, sz);
            for (int z = 0; z < sz; z++)
                for (int y = 0; y < sy; y++)
                    for (int xx = 0; xx < sx; xx++)
                    {
                        int g = xx + sx * (y + sy * z);
                        int i = gox + xx, j = goy + y, k = goz + z;
                        // Cells outside the building count as empty, which closes the surface at
                        // the grid border.
                        if (i < 0 || j < 0 || k < 0 || i >= x.nx || j >= x.ny || k >= x.nz)
                        { gv[g] = 0f; gc[g] = 0; gb[g] = false; continue; }
                        int c = x.I(i, j, k);
                        byte st = x.s[c];
                        // Only states 1 and 6 contribute density, so hollowed, cracked and wounded
                        // cells all mesh as air.
                        gv[g] = (st == 1 || st == 6) ? x.d[c] / 255f : 0f;
                        gc[g] = Cls(st);
                        // Wound states 3, 4 and 5 set the flag that makes CV jitter nearby
                        // vertices into rough broken edges.
                        gb[g] = st >= 3 && st != 6;
                    }
            // On a chunk that starts at a building edge, meshing starts at grid index 0, so this
            // chunk emits the face against the outside cell. Elsewhere it starts at 1, because the
            // lower neighbour chunk's grid already covers that face.
            Mesher(x, ch.x0 != 0 ? 1 : 0, ch.y0 != 0 ? 1 : 0, ch.z0 != 0 ? 1 : 0);
            WriteMesh(ch.mesh);
            // Clearing sharedMesh before assigning the same Mesh object again makes the
            // MeshCollider take up the changed geometry.
            ch.mc.sharedMesh = null;
            if (mt.Count > 0) { ch.mc.sharedMesh = ch.mesh; ch.mc.enabled = true; }
            else ch.mc.enabled = false;
            if (x.shown && ch.mr != null) Unsettle(ch.mr.bounds);
        }

        /// <summary>
        /// Deterministic hash of integer coordinates to a vector with components in -1..1. Each
        /// xorshift round yields 10 bits mapped by /511.5 - 1, so 0 gives -1 and 1023 gives 1.
        /// </summary>
        private static Vector3 Jit(int x, int y, int z)
        {
            int h = x * 73856093 ^ y * 19349663 ^ z * 83492791;
            h = h ^ (h << 13); h = h ^ (int)((uint)h >> 17); h = h ^ (h << 5);
            float a = (float)((uint)h & 1023u) / 511.5f - 1f;
            h = h ^ (h << 13); h = h ^ (int)((uint)h >> 17); h = h ^ (h << 5);
            float b = (float)((uint)h & 1023u) / 511.5f - 1f;
            h = h ^ (h << 13); h = h ^ (int)((uint)h >> 17); h = h ^ (h << 5);
            float c = (float)((uint)h & 1023u) / 511.5f - 1f;
            return new Vector3(a, b, c);
        }


        /// <summary>
        /// Returns the vertex for the dual cell whose 2x2x2 corner block starts at scratch index
        /// (cx, cy, cz). It averages the 0.5 crossings on the block's 12 edges and caches the
        /// result for the current Mesher pass.
        /// </summary>
        private Vector3 CV(float v, int cx, int cy, int cz)
        {
            int key = cx + gsx * (cy + gsy * cz);
            // A stamp equal to cvNow means this cell was already computed in the current pass, so
            // shared vertices match exactly across adjacent quads.
            if (cvStamp[key] == cvNow) return cvPos[key];
            Vector3 s = Vector3.zero; int dc = 0; bool edge = false;
            for (int e = 0; e < 12; e++)
            {
                int ca = EA[e], cb = EB[e];
                // Corner numbers encode x in bit 0, y in bit 1 and z in bit 2.
                int ax = cx + (ca & 1), ay = cy + ((ca >> 1) & 1), az = cz + ((ca >> 2) & 1);
                int bx = cx + (cb & 1), by = cy + ((cb >> 1) & 1), bz = cz + ((cb >> 2) & 1);
                float da = gv[ax + gsx * (ay + gsy * az)], db = gv[bx + gsx * (by + gsy * bz)];
                if ((da >= 0.5f) != (db >= 0.5f))
                {
                    // Linear crossing point. With da = 1 and db = 0.2, u = (0.5-1)/(0.2-1) = 0.625
                    // of the way from a to b.
                    float u = (0.5f - da) / (db - da);
                    s += new Vector3(ax + u * (bx - ax), ay + u * (by - ay), az + u * (bz - az)); dc++;
                }
            }
            for (int c = 0; c < 8 && !edge; c++)
                edge = gb[cx + (c & 1) + gsx * (cy + ((c >> 1) & 1) + gsy * (cz + ((c >> 2) & 1)))];
            // With no crossing, the vertex falls back to the block centre.
            Vector3 rel = dc > 0 ? s / dc : new Vector3(cx + 0.5f, cy + 0.5f, cz + 0.5f);
            // Scratch index k maps to the centre of building cell gox + k, hence the +0.5 before
            // scaling by the cell size.
            Vector3 p = new Vector3((gox + rel.x + 0.5f) * v, (goy + rel.y + 0.5f) * v, (goz + rel.z + 0.5f) * v);
            // Jitter depends on building-cell coordinates rather than scratch coordinates, so two
            // chunks sharing a vertex move it the same way.
            if (edge) p += Jit(gox + cx, goy + cy, goz + cz) * (0.30f * v);
            cvStamp[key] = cvNow; cvPos[key] = p;
            return p;
        }


        /// <summary>
        /// Emits one quad per grid edge whose two samples lie on opposite sides of 0.5. st0, st1
        /// and st2 give the start index along x, y and z for faces crossing that axis.
        /// </summary>
        private void Mesher(Vox x, int st0, int st1, int st2)
        {
            mv.Clear(); mn.Clear(); mu.Clear(); mt.Clear();
            cvNow++;
            // Before the counter wraps, stamps are cleared and it restarts at 1, so stale stamps
            // cannot match.
            if (cvNow == int.MaxValue) { Array.Clear(cvStamp, 0, cvStamp.Length); cvNow = 1; }
            float v = x.v;
            int strideY = gsx, strideZ = gsx * gsy;
            for (int axis = 0; axis < 3; axis++)
            {
                // Along the two axes across each quad, meshing starts at 1, because the quad needs
                // dual cells at index-1.
                int t0s = axis == 2 ? st2 : 1, t1s = axis == 1 ? st1 : 1, t2s = axis == 0 ? st0 : 1;
                int gs = axis == 0 ? 1 : (axis == 1 ? strideY : strideZ);
                for (int z = t0s; z <= gsz - 2; z++)
                    for (int y = t1s; y <= gsy - 2; y++)
                        for (int xx = t2s; xx <= gsx - 2; xx++)
                        {
                            int g = xx + gsx * (y + gsy * z);
                            float d0 = gv[g], d1 = gv[g + gs];
                            bool sign = d0 >= 0.5f;
                            if (sign == (d1 >= 0.5f)) continue;
                            Vector3 V0, V1, V2, V3;
                            // The four dual cells around the edge are listed in a consistent
                            // rotation. Quad fixes the winding if it faces the wrong way.
                            if (axis == 0) { V0 = CV(v, xx, y - 1, z - 1); V1 = CV(v, xx, y, z - 1); V2 = CV(v, xx, y, z); V3 = CV(v, xx, y - 1, z); }
                            else if (axis == 1) { V0 = CV(v, xx - 1, y, z - 1); V1 = CV(v, xx, y, z - 1); V2 = CV(v, xx, y, z); V3 = CV(v, xx - 1, y, z); }
                            else { V0 = CV(v, xx - 1, y - 1, z); V1 = CV(v, xx, y - 1, z); V2 = CV(v, xx, y, z); V3 = CV(v, xx - 1, y, z); }
                            // sign2 is +1 when the solid sample is on the low side, so the surface
                            // faces toward +axis.
                            int sign2 = sign ? 1 : -1;
                            // The texture class comes from the empty sample. A face exposed to
                            // outside air gets facade UVs, and a face exposed to a wound gets that
                            // wound's swatch.
                            byte cl = gc[sign ? g + gs : g];
                            Quad(x, V0, V1, V2, V3, axis, sign2, cl);
                        }
            }
        }


        /// <summary>
        /// Appends a quad as four vertices with one shared normal, plus two triangles (0,1,2) and
        /// (0,2,3).
        /// </summary>
        private void Quad(Vox x, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, int axis, int sign, byte cls)
        {
            Vector3 n = Vector3.zero; n[axis] = sign;
            // Swapping v1 and v3 reverses the winding whenever the first triangle's normal points
            // against the face direction.
            if (Vector3.Dot(Vector3.Cross(v1 - v0, v2 - v0), n) < 0f) { Vector3 t = v1; v1 = v3; v3 = t; }
            // The sum of both triangle cross products gives an area-weighted normal. A near-zero
            // result falls back to the axis direction.
            Vector3 nn = Vector3.Cross(v1 - v0, v2 - v0) + Vector3.Cross(v2 - v0, v3 - v0);
            nn = nn.sqrMagnitude > 1e-12f ? nn.normalized : n;

            int baseV = mv.Count;
            mv.Add(v0); mv.Add(v1); mv.Add(v2); mv.Add(v3);
            mn.Add(nn); mn.Add(nn); mn.Add(nn); mn.Add(nn);
            int fv = -1;
            // Class-0 faces pick a facade view: +x is 1, -x is 0, -z is 2, +z is 3, and up is 4.
            // Downward faces get no facade and fall through to a swatch.
            if (cls == 0) { if (axis == 0) fv = sign > 0 ? 1 : 0; else if (axis == 2) fv = sign < 0 ? 2 : 3; else if (sign > 0) fv = 4; }
            if (fv >= 0)
            {
                mu.Add(FacadeUV(x, fv, v0)); mu.Add(FacadeUV(x, fv, v1));
                mu.Add(FacadeUV(x, fv, v2)); mu.Add(FacadeUV(x, fv, v3));
            }
            else
            {
                // Swatch choice: class 4 uses the pale tile (3), class 3 the dark glowing tile
                // (2), class 1 the dark tone (0), and every other class tile 1.
                int sw = cls == 4 ? 3 : cls == 3 ? 2 : cls == 1 ? 0 : 1;
                int ox = x.rx[5] + (sw & 1) * 64, oy = x.ry[5] + (sw >> 1) * 64;
                // ta and tb are the two axes lying in the face plane: y,z for x faces, x,z for y
                // faces and x,y for z faces.
                int ta = axis == 0 ? 1 : 0, tb = axis == 2 ? 1 : 2;
                // Swatch coordinates repeat every six cells.
                float inv = 1f / (x.v * 6f);
                Vector3 jv = Jit((int)(v0.x * 7f), (int)(v0.y * 7f), (int)(v0.z * 7f));
                // A hash of v0's position shifts each quad's sample window by 4 to 44 pixels
                // inside the tile, which breaks up visible repetition.
                float offU = 4f + (jv.x * 0.5f + 0.5f) * 40f;
                float offV = 4f + (jv.y * 0.5f + 0.5f) * 40f;
                // Flooring at v0 puts v0 in 0..1. The other corners are measured from the same
                // base, so the quad keeps a continuous mapping even when they pass 1.
                float fa = Mathf.Floor(v0[ta] * inv), fb = Mathf.Floor(v0[tb] * inv);
                mu.Add(Swatch(x, ox, oy, offU, offV, v0[ta] * inv - fa, v0[tb] * inv - fb));
                mu.Add(Swatch(x, ox, oy, offU, offV, v1[ta] * inv - fa, v1[tb] * inv - fb));
                mu.Add(Swatch(x, ox, oy, offU, offV, v2[ta] * inv - fa, v2[tb] * inv - fb));
                mu.Add(Swatch(x, ox, oy, offU, offV, v3[ta] * inv - fa, v3[tb] * inv - fb));
            }
            mt.Add(baseV); mt.Add(baseV + 1); mt.Add(baseV + 2); mt.Add(baseV); mt.Add(baseV + 2); mt.Add(baseV + 3);
        }


        /// <summary>
        /// Converts swatch coordinates to atlas UVs at 9 pixels per six-cell period. The clamp
        /// keeps a corner within half a period of the base window, for example offU 4 gives pixels
        /// -0.5 to 17.5 from ox.
        /// </summary>
        private static Vector2 Swatch(Vox x, int ox, int oy, float offU, float offV, float u, float w)
        {
            float fu = ox + offU + Mathf.Clamp(u, -0.5f, 1.5f) * 9f;
            float fw = oy + offV + Mathf.Clamp(w, -0.5f, 1.5f) * 9f;
            return new Vector2(fu / x.aw, fw / x.ah);
        }


        /// <summary>
        /// Projects a local vertex through the view's matrix into -1..1 coordinates, then onto that
        /// view's facade region. The 0.5 inset and width-1 span keep samples on pixel centres.
        /// </summary>
        private static Vector2 FacadeUV(Vox x, int view, Vector3 local)
        {
            Vector3 ndc = x.ndc[view].MultiplyPoint(local);
            float fu = Mathf.Clamp01(ndc.x * 0.5f + 0.5f), fw = Mathf.Clamp01(ndc.y * 0.5f + 0.5f);
            float px = x.rx[view] + 0.5f + fu * (x.rw[view] - 1), py = x.ry[view] + 0.5f + fw * (x.rh[view] - 1);
            return new Vector2(px / x.aw, py / x.ah);
        }


        private void WriteMesh(Mesh m)
        {
            m.Clear();
            // 16-bit indices cover at most 65535 vertices, so larger meshes switch to 32-bit.
            m.indexFormat = mv.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            if (mt.Count == 0) return;                            // an all-air chunk gets no surface
            m.SetVertices(mv); m.SetNormals(mn); m.SetUVs(0, mu); m.SetTriangles(mt, 0, true);
            m.RecalculateBounds();
        }


        /// <summary>
        /// Loads a detached set of cells into the scratch grid, padded by one cell on every side of
        /// their bounding box. It fills only the grid and does not mesh.
        /// </summary>
        private void FillPiece(Vox x, IList<int> cells)
        {
            // Marking with a fresh stamp avoids clearing the whole mark array for every piece.
            x.stamp++;
            if (x.stamp == int.MaxValue) { Array.Clear(x.mark, 0, x.mark.Length); x.stamp = 1; }
            int X0 = int.MaxValue, Y0 = int.MaxValue, Z0 = int.MaxValue, X1 = -1, Y1 = -1, Z1 = -1;
            int NX = x.nx, NXY = x.nx * x.ny;
            for (int n = 0; n < cells.Count; n++)
            {
                int id = cells[n]; x.mark[id] = x.stamp;
                // Cell ids decode as id = i + nx*(j + ny*k).
                int i = id % NX, j = (id / NX) % x.ny, k = id / NXY;
                if (i < X0) X0 = i; if (j < Y0) Y0 = j; if (k < Z0) Z0 = k;
                if (i > X1) X1 = i; if (j > Y1) Y1 = j; if (k > Z1) Z1 = k;
            }
            gox = X0 - 1; goy = Y0 - 1; goz = Z0 - 1;
            int sx = X1 - X0 + 3, sy = Y1 - Y0 + 3, sz = Z1 - Z0 + 3;
            GridSize(sx, sy, sz);
            for (int z = 0; z < sz; z++)
                for (int y = 0; y < sy; y++)
                    for (int xx = 0; xx < sx; xx++)
                    {
                        int g = xx + sx * (y + sy * z);
                        int i = gox + xx, j = goy + y, k = goz + z;
                        if (i < 0 || j < 0 || k < 0 || i >= x.nx || j >= x.ny || k >= x.nz) { gv[g] = 0f; gc[g] = 0; gb[g] = false; continue; }
                        int c = x.I(i, j, k);
                        // Piece cells keep their density and the facade class.
                        if (x.mark[c] == x.stamp)
                        {
                            gv[g] = x.d[c] / 255f; gc[g] = 0; gb[g] = false;
                            continue;
                        }
                        byte st = x.s[c];
                        // Non-piece cells are air here. Their state picks the texture of faces
                        // where the piece broke away, and any non-empty state marks those faces
                        // for jitter.
                        gv[g] = 0f; gc[g] = Cls(st); gb[g] = st != 0;
                    }
        }


        /// <summary>
        /// Entry point for a hit on a structure. It falls back for failed structures, rations work
        /// at 8 strikes and 2 voxel builds per frame, builds voxels on first contact, fells trees
        /// and otherwise carves the grid.
        /// </summary>
        private void Strike(Struct st, Vector3 a, Vector3 b, float R, float power, Vector3 dir, Harm harm, Blow blow, float squash = 1f)
        {
            if (st.failed)
            {
                // A Press on a failed structure does nothing.
                if (blow != Blow.Press) Fallback(st, Closest(a, b, st.b.center), dir, power, harm); return;
            }
            Vox x = st.vox;
            bool need = x == null || !x.ready;
            // A Press that cannot run now is dropped instead of deferred.
            if (blow == Blow.Press) { if (need || frameStrikes >= 8) return; }
            if (frameStrikes >= 8 || (need && frameCaptures >= 2))
            {   // Captures, voxelisation and collider bakes share a per-frame budget; whatever doesn't fit DEFERS to
                // next frame rather than hitching the main thread.
                if (pending.Count >= 64) pending.RemoveAt(0);
                pending.Add(new Pending { st = st, a = a, b = b, R = R, power = power, squash = squash, dir = dir, harm = harm, blow = blow });
                // Turns off the solids of a structure still waiting for voxels, for every
                // non-Press hit.
                if (need && blow != Blow.Press) foreach (Prop pr in st.props) foreach (Solid s in pr.solids) Off(s);
                return;
            }
            frameStrikes++;
            // If the voxel build returns null, the hit falls back to the closest point on the
            // segment.
            if (need) { frameCaptures++; x = Finish(st); if (x == null) { Fallback(st, Closest(a, b, st.b.center), dir, power, harm); return; } }
            if (st.tree)
            {
                // A tree falls along the flattened hit direction. With no usable direction it
                // falls away from the start point.
                if (blow != Blow.Press) Fell(x, dir.sqrMagnitude > 1e-4f ? Flat(dir) : Flat(st.b.center - a), harm);
                return;
            }
            if (R < x.v * 0.55f) return;         // too small to carve a cell

            Damage(x, a, b, R, power, dir, harm, blow, squash);
        }


        /// <summary>
        /// Replays deferred hits. The queue is copied and cleared first, so hits that Strike defers
        /// again are kept for a later call rather than looping now.
        /// </summary>
        private void RunPending()
        {
            if (pending.Count == 0) return;
            List<Pending> q = new List<Pending>(pending); pending.Clear();
            // Entries are skipped for structures that failed and have no voxels.
            for (int i = 0; i < q.Count; i++) { Pending e = q[i]; if (!e.st.failed || e.st.vox != null) Strike(e.st, e.a, e.b, e.R, e.power, e.dir, e.harm, e.blow, e.squash); }
        }


        /// <summary>
        /// Switches a structure to its voxel version once: the voxel root is enabled, and the
        /// original props are hidden with their solids turned off.
        /// </summary>
        private void Show(Vox x)
        {
            if (x.shown) return;
            x.shown = true;
            x.root.SetActive(true);
            foreach (Prop pr in x.st.props)
            {
                HideAll(pr);
                foreach (Solid s in pr.solids) Off(s);
            }
            dirty = true;
        }


        /// <summary>
        /// Picks the state for a carved cell: ice gives 5, fire gives 4 for every beam and half the
        /// time otherwise, and everything else gives 3.
        /// </summary>
        private static byte Wound(Harm harm, Blow blow)
        {
            if (harm == Harm.Ice) return 5;
            if (harm == Harm.Fire && (blow == Blow.Beam || UnityEngine.Random.value < 0.5f)) return 4;
            return 3;
        }


        /// <summary>
        /// Carves a capsule around segment a-b out of the voxel grid. The capsule is flattened
        /// vertically by squash and roughened by noise. Cells in the core are removed with a wound
        /// state, and a random share of the ring out to `reach` is cracked.
        /// </summary>
        private void Damage(Vox x, Vector3 aW, Vector3 bW, float R, float power, Vector3 dir, Harm harm, Blow blow, float squash)
        {
            if (blow == Blow.Press)
            {
                if (!x.shown) return;
                // A Press makes a shallow dent. With R = 2 and v = 0.5, press = 0.6, R becomes 1.2
                // and squash = 0.5.
                float press = Mathf.Min(0.3f * R, 1.2f * x.v);
                R *= 0.6f;
                squash = Mathf.Clamp(press / Mathf.Max(R, 0.001f), 0.05f, 1f);
            }
            Show(x);
            squash = Mathf.Clamp(squash, 0.05f, 1f);
            Quaternion toLocal = Quaternion.Inverse(x.q);
            Vector3 a = toLocal * (aW - x.o), b = toLocal * (bW - x.o);
            float v = x.v;
            bool narrow = blow == Blow.Beam || blow == Blow.Press;
            // Beam and Press carve only radius R. Blast, swipe and other blows reach 1.25, 1.3 and
            // 1.45 times R and may crack cells there.
            float reach = narrow ? R : R * (blow == Blow.Blast ? 1.25f : blow == Blow.Swipe ? 1.3f : 1.45f);
            float crackP = narrow ? 0f : blow == Blow.Blast ? 0.28f : blow == Blow.Swipe ? 0.3f : 0.42f;
            Vector3 pad = new Vector3(reach, reach * squash, reach) * 1.25f;
            Vector3 lo = Vector3.Min(a, b) - pad, hi = Vector3.Max(a, b) + pad;
            float invSquash = 1f / squash;
            // Dividing y by squash before measuring distance makes the carved shape's vertical
            // radius R*squash.
            Vector3 sa = new Vector3(a.x, a.y * invSquash, a.z), sb = new Vector3(b.x, b.y * invSquash, b.z);
            int i0 = Mathf.Clamp(Mathf.FloorToInt(lo.x / v), 0, x.nx - 1), i1 = Mathf.Clamp(Mathf.FloorToInt(hi.x / v), 0, x.nx - 1);
            int j0 = Mathf.Clamp(Mathf.FloorToInt(lo.y / v), 0, x.ny - 1), j1 = Mathf.Clamp(Mathf.FloorToInt(hi.y / v), 0, x.ny - 1);
            int k0 = Mathf.Clamp(Mathf.FloorToInt(lo.z / v), 0, x.nz - 1), k1 = Mathf.Clamp(Mathf.FloorToInt(hi.z / v), 0, x.nz - 1);
            // The indices above are clamped, so a box lying wholly outside the grid must be
            // rejected here or it would damage border cells.
            if (lo.x > x.nx * v || lo.y > x.ny * v || lo.z > x.nz * v || hi.x < 0f || hi.y < 0f || hi.z < 0f) return;

            removed.Clear(); cracked.Clear();
            float nf = 1.3f / Mathf.Max(R, v);
            int X0 = int.MaxValue, Y0 = int.MaxValue, Z0 = int.MaxValue, X1 = -1, Y1 = -1, Z1 = -1;
            for (int k = k0; k <= k1; k++)
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                    {
                        int c = x.I(i, j, k);
                        // Only states 1 and 6 can be carved.
                        if (x.s[c] != 1 && x.s[c] != 6) continue;
                        Vector3 p = new Vector3((i + 0.5f) * v, (j + 0.5f) * v, (k + 0.5f) * v);
                        float dist = SegDist(new Vector3(p.x, p.y * invSquash, p.z), sa, sb);
                        if (dist > reach * 1.2f) continue;
                        // rough ranges from 0.78 to 1.2, giving the hole a ragged edge.
                        float rough = 0.78f + 0.42f * Mathf.PerlinNoise(p.x * nf + p.y * 0.6f * nf + 11.3f, p.z * nf - p.y * 0.4f * nf + 7.7f);
                        // The crack chance falls linearly from crackP at the core edge to 0 at
                        // reach. For a blast with R = 1, rough 1 and dist 1.125, it is 0.28*(1 -
                        // 0.125/0.25) = 0.14.
                        if (dist < R * rough)
                        {
                            x.s[c] = Wound(harm, blow);
                            removed.Add(c);
                        }
                        else if (crackP > 0f && dist < reach * rough &&
                                 UnityEngine.Random.value < crackP * (1f - (dist - R * rough) / Mathf.Max(0.01f, (reach - R) * rough)))
                        {
                            // Cracked cells also stop counting as solid, since only states 1 and 6
                            // carry density.
                            x.s[c] = 3;
                            cracked.Add(c);
                        }
                        else continue;
                        if (i < X0) X0 = i; if (j < Y0) Y0 = j; if (k < Z0) Z0 = k;
                        if (i > X1) X1 = i; if (j > Y1) Y1 = j; if (k > Z1) Z1 = k;
                    }
            if (removed.Count + cracked.Count == 0) return;

            x.solidNow -= removed.Count + cracked.Count;
            Dirty(x, X0, Y0, Z0, X1, Y1, Z1);
            dirty = true;
            Debris(x, removed, cracked, aW, bW, R, power, dir, harm, blow);
            // A connectivity check already pending within 0.12 s is kept. Otherwise one is
            // scheduled 0.12 s ahead, or 0.22 s for beams.
            if (!x.connDirty || x.connT > Time.time + 0.12f)
            {
                x.connDirty = true;
                x.connT = Time.time + (blow == Blow.Beam ? 0.22f : 0.12f);
            }
            RebuildDirty(x, 10);
        }


        /// <summary>
        /// Finds which row of column (i, k) rests on terrain. It returns -2 when no terrain lies
        /// under the column or the hit is more than one cell below the grid.
        /// </summary>
        private int Probe(Vox x, int i, int k)
        {
            float v = x.v;
            // The ray starts 1 unit above the grid top and reaches 7 units below its bottom.
            int n = Physics.RaycastNonAlloc(x.o + x.q * new Vector3((i + 0.5f) * v, x.ny * v + 1f, (k + 0.5f) * v), Vector3.down, downHits, x.ny * v + 8f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; Vector3 at = Vector3.zero;
            for (int r = 0; r < n; r++)
            {
                RaycastHit h = downHits[r];
                // Hits are not sorted, so the loop keeps the nearest one that is neither the
                // structure's own collider nor rejected by KaijuTerrain.Map.
                if (h.distance >= best || x.own.Contains(h.collider.GetInstanceID())) continue;
                if (!KaijuTerrain.Map(h.collider)) continue;
                best = h.distance; at = h.point;
            }
            if (best == float.MaxValue) return -2;
            int jj = Mathf.FloorToInt((Quaternion.Inverse(x.q) * (at - x.o)).y / v);
            // A hit just below the grid (row -1) still counts as ground at row 0.
            if (jj < -1) return -2;
            return Mathf.Clamp(jj, 0, x.ny - 1);
        }


        /// <summary>
        /// After terrain changes near `at`, reprobes ground rows within `reach` for every ready
        /// structure nearby. A shown structure whose ground changed gets a connectivity check
        /// within 0.10 s.
        /// </summary>
        private void Reground(Vector3 at, float reach)
        {
            for (int n = 0; n < voxes.Count; n++)
            {
                Vox x = voxes[n];
                if (x.ready && x.ground != null)
                {
                    // Expand grows the size by 2*reach, which is reach on each side. The test uses
                    // the bounds' own centre height, so only horizontal position matters.
                    Bounds b = x.st.b; b.Expand(reach * 2f);
                    if (b.Contains(new Vector3(at.x, b.center.y, at.z)))
                    {
                        Vector3 lo = Quaternion.Inverse(x.q) * (at - x.o);
                        int i0 = Mathf.Clamp(Mathf.FloorToInt((lo.x - reach) / x.v), 0, x.nx - 1), i1 = Mathf.Clamp(Mathf.CeilToInt((lo.x + reach) / x.v), 0, x.nx - 1);
                        int k0 = Mathf.Clamp(Mathf.FloorToInt((lo.z - reach) / x.v), 0, x.nz - 1), k1 = Mathf.Clamp(Mathf.CeilToInt((lo.z + reach) / x.v), 0, x.nz - 1);
                        bool any = false;
                        for (int k = k0; k <= k1; k++)
                            for (int i = i0; i <= i1; i++)
                            {
                                int g = Probe(x, i, k);
                                if (g != x.ground[i + x.nx * k]) { x.ground[i + x.nx * k] = g; any = true; }
                            }
                        // Min keeps an earlier scheduled check rather than postponing it.
                        if (any && x.shown) { x.connDirty = true; x.connT = Mathf.Min(x.connT, Time.time + 0.10f); }
                    }
                }
            }
        }
    }
}
