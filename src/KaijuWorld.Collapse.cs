/*
 * Handles how voxel structures collapse and how the component is set up each frame. A support
 * review floods each vox's solid cells from the ground band and queues large, weakly grounded or
 * floating components as Failing. After a delay, TickFailing detaches what is still due and spawns
 * falling pieces and effects through Detach; Fell drops a whole vox at once. The same component is
 * a lazy singleton hooked to scene events, and Update runs the battle steps in a fixed order under
 * per-frame budgets. Scan classifies scene mesh renderers into breakable props, ties colliders to
 * them, and unions touching props into structures.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FennoVio
{
    internal sealed partial class KaijuWorld : MonoBehaviour
    {
        void RunImpacts()
        {
            // At most two queued impacts are applied per call, oldest first, and the rest wait for
            // later frames. Impacts whose vox is gone or hidden are dropped with no effect.
            for (int n = 0; n < 2 && impacts.Count > 0; n++)
            {
                Impact im = impacts[0]; impacts.RemoveAt(0);
                if (im.x == null || !im.x.shown) continue;               
                Damage(im.x, im.at, im.at, im.R, im.power, im.dir, Harm.Blunt, Blow.Crush, 0.8f);
            }
        }



        void Dirty(Vox x, int i0, int j0, int k0, int i1, int j1, int k1)
        {
            // The cell box is widened by one cell on each side, turned into chunk coordinates by
            // integer division by CS, and clamped to the chunk grid. A change on a chunk's edge
            // cell therefore also flags the chunk next to it. For i0 = 0, the widened value -1
            // divides to 0 in C#, and Max keeps it there.
            int a0 = Mathf.Max(0, (i0 - 1) / CS), a1 = Mathf.Min(x.cx - 1, (i1 + 1) / CS);
            int b0 = Mathf.Max(0, (j0 - 1) / CS), b1 = Mathf.Min(x.cy - 1, (j1 + 1) / CS);
            int c0 = Mathf.Max(0, (k0 - 1) / CS), c1 = Mathf.Min(x.cz - 1, (k1 + 1) / CS);
            // Chunks are stored x-fastest, at index a + cx*(b + cy*c).
            for (int c = c0; c <= c1; c++)
            for (int b = b0; b <= b1; b++)
            for (int a = a0; a <= a1; a++)
                x.chunks[a + x.cx * (b + x.cy * c)].dirty = true;
        }

        void RebuildDirty(Vox x, int max)
        {
            if (x.chunks == null) return;
            // Dirty chunks are visited in array order. frameRebuilds is reset in Update and caps
            // all calls in a frame at 40 rebuilds combined, whatever max is passed.
            for (int n = 0; n < x.chunks.Length && max > 0 && frameRebuilds < 40; n++)
            {
                Chunk c = x.chunks[n];
                if (!c.dirty) continue;
                Rebuild(x, c);                           
                max--; frameRebuilds++;
            }
        }

        // ---------- structural review ----------





        void TickVoxes()
        {
            // Due failing components are detached before any review, so Busy below sees the list
            // as it stands after this frame's detaches.
            TickFailing(Time.deltaTime);


            // Only one vox per frame may run the full support review, which floods every cell.
            // Others with connDirty set wait for a later frame.
            bool reviewed = false;
            for (int i = 0; i < voxes.Count; i++)
            {
                Vox x = voxes[i];
                if (!x.ready || !x.shown) continue;
                // Each ready, shown vox gets up to six chunk rebuilds per frame, all under the
                // shared 40-per-frame cap.
                RebuildDirty(x, 6);                                   
                // The review waits until connT has passed and no Failing entry for this vox is
                // pending. connDirty stays set while it waits, so the review runs once the vox is
                // free.
                if (!reviewed && x.connDirty && Time.time >= x.connT && !Busy(x))
                {
                    reviewed = true;
                    x.connDirty = false;
                    Support(x);
                    RebuildDirty(x, 12);
                }
            }
        }

        /// <summary>
        /// Linear scan of failing. Returns true while any delayed collapse of this vox has not yet
        /// detached.
        /// </summary>
        bool Busy(Vox x)
        {
            for (int i = 0; i < failing.Count; i++) if (failing[i].x == x) return true;
            return false;
        }

        void Support(Vox x)
        {
            // Cells are indexed as i + nx*(j + ny*k), which matches the decomposition used below.
            // queue is shared with Flood and grown to hold every cell, because each cell is
            // enqueued at most once per flood.
            int nx = x.nx, ny = x.ny, nz = x.nz, ns = nx * ny, total = ns * nz;
            if (queue.Length < total) queue = new int[total];
            // Bumping stamp invalidates all earlier marks without clearing the array. Only when it
            // reaches int.MaxValue is mark zeroed and counting restarted at 1, so stale marks can
            // never equal the new stamp.
            x.stamp++;
            if (x.stamp == int.MaxValue) { Array.Clear(x.mark, 0, x.mark.Length); x.stamp = 1; }
            int stamp = x.stamp;



            // review holds the components that will fail. review2 is the parallel flag: true for a
            // large, weakly grounded component that buckles, false for one not linked to the
            // ground band at all.
            List<List<int>> review = new List<List<int>>();
            List<bool> review2 = new List<bool>();

            // Phase one floods from every solid cell in the ground band, from the bottom up to one
            // cell above its column's ground height. Components of 30 cells or fewer stay, as do
            // those with at least max(2, 0.6% of their size) grounded cells. For example, 1000
            // cells need 6, 500 need 3, and 200 need 2. The start cell lies in the band, so gr is
            // at least 1.
            for (int k = 0; k < nz; k++)
            for (int i = 0; i < nx; i++)
            {
                int gTop = Mathf.Min(x.ground[i + nx * k] + 1, ny - 1);
                // A ground height of -2 or lower leaves no band cell in this column.
                if (gTop < 0) continue;
                for (int j = 0; j <= gTop; j++)
                {
                    int c = x.I(i, j, k);
                    if (x.s[c] != (byte)S.Solid || x.mark[c] == stamp) continue;
                    int gr;
                    List<int> comp = Flood(x, c, stamp, out gr);
                    if (comp.Count <= 30) continue;
                    if (gr >= Mathf.Max(2, comp.Count * 0.006f)) continue;                
                    review.Add(comp); 
                    review2.Add(true);
                }
            }

            // Phase two: any solid cell still unmarked could not be reached from the band, so it
            // is floating. Each such component fails whatever its size, even a single cell.
            for (int c = 0; c < total; c++)
            {
                if (x.s[c] != (byte)S.Solid || x.mark[c] == stamp) continue;
                int gr;
                List<int> comp = Flood(x, c, stamp, out gr);
                review.Add(comp);
                review2.Add(false);
            }

            for (int n = 0; n < review.Count; n++)
            {
                List<int> comp = review[n];
                // Switching cells to FAlt removes them from later floods and lets TickFailing tell
                // which cells are still due to fall.
                foreach (int c in comp) x.s[c] = (byte)S.FAlt;

                Vector3 gc = Vector3.zero; int gn = 0;
                // For a buckling part, gc is the mean cell centre, in grid units, of its cells
                // inside the ground band, and Detach pushes the piece away from it. Floating parts
                // keep gc at zero.
                if (review2[n])
                    foreach (int c in comp)
                    {
                        int i = c % nx, j = (c / nx) % ny, k = c / ns;
                        if (j <= x.ground[i + nx * k] + 1) { gc += new Vector3(i + 0.5f, j + 0.5f, k + 0.5f); gn++; }
                    }

                // The delay grows with size: 0.12 s plus 0.00035 s per cell, capped at 0.9 s
                // (reached at about 2229 cells), then multiplied by 1.5 for buckling parts. For
                // example, 1000 cells give 0.47 s, or 0.705 s when buckling.
                float t = Mathf.Clamp(0.12f + comp.Count * 0.00035f, 0.12f, 0.9f) * (review2[n] ? 1.5f : 1f);
                failing.Add(new Failing { x = x, comp = comp, buckle = review2[n], gc = gn > 0 ? gc / gn : Vector3.zero, at = Time.time + t });
            }
            // solidNow is not changed in this method. This only catches a vox whose count is
            // already at zero or below, and marks its props gone.
            if (x.solidNow <= 0)
            {
                foreach (Prop p in x.st.props) p.gone = true;      
            }
        }

        /// <summary>
        /// Breadth-first flood over the six face neighbours, through solid cells not yet carrying
        /// stamp. Visit marks a cell when it is enqueued rather than when it is dequeued, so no
        /// cell enters the queue twice and tail never exceeds the cell count. grounded counts the
        /// component's cells lying at or below one above their column's ground height.
        /// </summary>
        List<int> Flood(Vox x, int start, int stamp, out int grounded)
        {
            int nx = x.nx, ny = x.ny, nz = x.nz, ns = nx * ny;
            List<int> comp = new List<int>(256);
            int head = 0, tail = 0;
            queue[tail++] = start; x.mark[start] = stamp;
            grounded = 0;
            while (head < tail)
            {
                int c = queue[head++]; comp.Add(c);
                int i = c % nx, j = (c / nx) % ny, k = c / ns;
                if (j <= x.ground[i + nx * k] + 1) grounded++;
                if (i > 0)      Visit(x, c - 1, stamp, ref tail);
                if (i < nx - 1) Visit(x, c + 1, stamp, ref tail);
                if (j > 0)      Visit(x, c - nx, stamp, ref tail);
                if (j < ny - 1) Visit(x, c + nx, stamp, ref tail);
                if (k > 0)      Visit(x, c - ns, stamp, ref tail);
                if (k < nz - 1) Visit(x, c + ns, stamp, ref tail);
            }
            return comp;
        }
        void Visit(Vox x, int c, int stamp, ref int tail)
        {
            if (x.s[c] != (byte)S.Solid || x.mark[c] == stamp) return;
            x.mark[c] = stamp; queue[tail++] = c;
        }

        void TickFailing(float dt)
        {
            // Walks backwards so RemoveAt does not skip the next entry. Entries whose vox or cell
            // array has become null are dropped.
            for (int i = failing.Count - 1; i >= 0; i--)
            {
                Failing f = failing[i];
                if (f.x == null || f.x.s == null) { failing.RemoveAt(i); continue; }
                if (Time.time >= f.at)
                {
                    // Only cells still FAlt are detached, so any cell set to another state since
                    // Support is left out. If none remain, nothing falls.
                    failing.RemoveAt(i);                      
                    List<int> comp = new List<int>(f.comp.Count);
                    foreach (int c in f.comp) if (f.x.s[c] == (byte)S.FAlt) comp.Add(c);
                    if (comp.Count > 0) Detach(f.x, comp, f.buckle, f.gc);
                    continue;
                }
                // Before the deadline the component trickles effects. Every 0.08 s one random
                // cell, if still FAlt and Vfx.Lod is positive there, sheds gravel. It also has a
                // 35% chance of dust and, for parts over 600 cells, a 30% chance of a small shake.
                f.fx -= dt;
                if (f.fx <= 0f)
                {
                    f.fx = 0.08f;                                      
                    int c = f.comp[UnityEngine.Random.Range(0, f.comp.Count)];
                    if (f.x.s[c] != (byte)S.FAlt) continue;
                    Vector3 w = CellWorld(f.x, c);
                    if (Vfx.Lod(w) <= 0f) continue;                              


                    Gravel(f.x, f.comp, w, Vector3.down, 1f, 2);
                    if (UnityEngine.Random.value < 0.35f) Dust(w, Mathf.Clamp(f.x.v * 4f, 0.4f, 1.5f), f.x);
                    if (f.comp.Count > 600 && UnityEngine.Random.value < 0.3f) ShakeAt(w, 0.05f);
                }
            }
        }

        /// <summary>
        /// Turns the cells to Dust, lowers solidNow by their count, and marks the chunks of their
        /// bounding box for rebuild. The cells are then handed to SpawnPiece as one piece placed at
        /// the vox origin and rotation.
        /// </summary>
        void Detach(Vox x, List<int> comp, bool buckle, Vector3 gc)
        {
            int nx = x.nx, ns = x.nx * x.ny;
            int i0 = int.MaxValue, j0 = int.MaxValue, k0 = int.MaxValue;
            int i1 = -1, j1 = -1, k1 = -1;
            // Bounding box, cell-centre sum and lowest row are gathered in one pass. The only
            // caller here passes a non-empty list, so the averages below never divide by zero.
            Vector3 c = Vector3.zero; int minj = int.MaxValue;
            for (int n = 0; n < comp.Count; n++)
            {
                int ci = comp[n]; x.s[ci] = (byte)S.Dust;
                int i = ci % nx, j = (ci / nx) % x.ny, k = ci / ns;
                if (i < i0) i0 = i; if (j < j0) j0 = j; if (k < k0) k0 = k;
                if (i > i1) i1 = i; if (j > j1) j1 = j; if (k > k1) k1 = k;
                if (j < minj) minj = j;
                c += new Vector3(i + 0.5f, j + 0.5f, k + 0.5f);
            }
            x.solidNow -= comp.Count;
            Dirty(x, i0, j0, k0, i1, j1, k1);
            // wpos is the world centroid: the mean cell centre, scaled by voxel size v, rotated by
            // q and offset by o.
            Vector3 wpos = x.o + x.q * (c / comp.Count * x.v);
            // Fewer than three cells spawn no piece, only gravel.
            if (comp.Count < 3) { Gravel(x, comp, wpos, Vector3.zero, 2f, 4); return; }
            Vector3 v = Vector3.zero, delta = Vector3.down * 0.5f;
            // A buckling piece is pushed 0.6 units along the flattened direction from gc to its
            // own centre. It also gets v perpendicular to up and to that direction, the same slot
            // Fell fills with a tip axis, so it topples outward. A random flat direction is used
            // when gc is zero or the two centres nearly coincide. A floating part only gets a
            // slight random v.
            if (buckle)
            {

                Vector3 comW = c / comp.Count;
                Vector3 outw = gc != Vector3.zero ? Flat(x.q * (comW - gc)) : Vector3.zero;
                if (outw.sqrMagnitude < 1e-4f) outw = Flat(UnityEngine.Random.insideUnitSphere);
                v = Vector3.Cross(Vector3.up, outw).normalized * UnityEngine.Random.Range(0.35f, 0.75f);
                delta += outw * 0.6f;
            }
            else v = UnityEngine.Random.insideUnitSphere * 0.15f;
            SpawnPiece(x, comp, x.o, x.q, delta, v, false, 0, true);



            // Effects appear only where Vfx.Lod is positive. There are clamp(count/300, 2, 10)
            // dust puffs (1500 cells give 5), each at a random cell: always kept within two rows
            // of the bottom, otherwise kept with a 70% chance. Then clamp(count/120, 3, 16) gravel
            // bits follow.
            if (Vfx.Lod(wpos) > 0f)
            {
                int p = Mathf.Clamp(comp.Count / 300, 2, 10);
                for (int t = 0; t < p; t++)
                {
                    int s = comp[UnityEngine.Random.Range(0, comp.Count)];
                    int i = s % nx, j = (s / nx) % x.ny, k = s / ns;
                    if (j <= minj + 2 || UnityEngine.Random.value >= 0.7f)
                        Dust(x.o + x.q * new Vector3((i + 0.5f) * x.v, (j + 0.5f) * x.v, (k + 0.5f) * x.v),
                             Mathf.Clamp(x.v * comp.Count * 0.002f, 0.5f, 3f), x);
                }
                Gravel(x, comp, wpos, Vector3.zero, 1.5f, Mathf.Clamp(comp.Count / 120, 3, 16));
            }
            // Parts over 400 cells shake with a strength based on volume, count*v³. For example,
            // 500 cells with v = 0.5 give 0.125, inside the 0.05–0.5 clamp.
            if (comp.Count > 400) ShakeAt(wpos, Mathf.Clamp(comp.Count * x.v * x.v * x.v * 0.002f, 0.05f, 0.5f));
        }



        /// <summary>
        /// Fells the whole vox as one piece. Every solid cell becomes Dust and all chunks are
        /// flagged, with up to 64 rebuilt now, still under the 40-per-frame cap. The piece is
        /// pushed along dir with a tip axis of up × dir, so it topples toward dir.
        /// </summary>
        void Fell(Vox x, Vector3 dir, Harm harm)
        {
            Show(x);
            List<int> all = new List<int>(x.solidNow);
            for (int n = 0; n < x.s.Length; n++) if (x.s[n] == (byte)S.Solid) all.Add(n);
            // A vox with no solid cells left spawns nothing.
            if (all.Count == 0) return;
            foreach (int c in all) x.s[c] = (byte)S.Dust;
            x.solidNow = 0;
            Dirty(x, 0, 0, 0, x.nx - 1, x.ny - 1, x.nz - 1);
            RebuildDirty(x, 64);                          

            if (dir.sqrMagnitude < 1e-4f) dir = Flat(UnityEngine.Random.insideUnitSphere);
            Vector3 axis = Vector3.Cross(Vector3.up, dir).normalized;
            Piece pc = SpawnPiece(x, all, x.o, x.q, dir * 1.2f, axis * UnityEngine.Random.Range(0.6f, 1.1f),
                                  harm == Harm.Fire, 2, true);
            foreach (Prop p in x.st.props) p.gone = true;
            // A fire felling also attaches a burn, sized clamp(0.2 × structure size, 0.5, 3) with
            // a random 5–9 duration, to the piece's transform so it moves with the piece.
            if (pc != null && harm == Harm.Fire)
                AddBurn(x.st.b.center, Mathf.Clamp(x.st.size * 0.2f, 0.5f, 3f), UnityEngine.Random.Range(5f, 9f), pc.go.transform);
        }

        /// <summary>
        /// Creates the world on demand. Any exception goes to Fail instead of reaching the caller.
        /// </summary>
        internal static void Ensure() { try { Get(); } catch (Exception e) { Fail(e); } }

        /// <summary>
        /// Lazy singleton: the first call builds a GameObject that survives scene loads.
        /// </summary>
        static KaijuWorld Get()
        {
            if (inst != null) return inst;
            GameObject go = new GameObject("TAE_World");
            UnityEngine.Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<KaijuWorld>();
            return inst;
        }

        /// <summary>
        /// Treated as on when the config entry is absent.
        /// </summary>
        static bool On { get { return Plugin.WdEnabled == null || Plugin.WdEnabled.Value; } }

        /// <summary>
        /// Returns null when disabled or outside an active battle. Otherwise returns the world,
        /// scanned on first use.
        /// </summary>
        static KaijuWorld Ready()
        {
            if (!On || !Game.BattleRunning) return null;
            KaijuWorld w = Get();
            if (!w.scanned) w.Scan();
            return w;
        }

        /// <summary>
        /// Warnings are keyed by exception type and throwing method, so each distinct failure is
        /// logged once.
        /// </summary>
        static void Fail(Exception e) { Plugin.WarnOnce("world:" + e.GetType().Name + e.TargetSite, "[Destruction] " + e); }



        void Awake()
        {
            SceneManager.sceneLoaded += OnScene;
            SceneManager.sceneUnloaded += OnSceneGone;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnScene;
            SceneManager.sceneUnloaded -= OnSceneGone;
        }

        void OnScene(Scene s, LoadSceneMode m)
        {
            // Additive loads leave the world as it is; only a single-mode load restores it.
            if (m != LoadSceneMode.Single) return;
            try { Restore(); } catch (Exception e) { Fail(e); }
        }

        void OnSceneGone(Scene s)
        {
            try
            {
                // Checks at most the first 32 props for a destroyed renderer, which Unity reports
                // as null, as a sign the scanned scene went away.
                bool gone = false;
                for (int i = 0; i < props.Count && i < 32; i++)
                    if (props[i].r == null) { gone = true; break; }
                if (gone) Restore();
            }
            catch (Exception e) { Fail(e); }
        }

        void Update()
        {
            try
            {
                float dt = Time.deltaTime;
                // Per-frame budgets read by the steps below are reset first.
                framePieces = 0;
                frameCaptures = 0; frameRebuilds = 0;
                frameStrikes = 0;
                bool battle = On && Game.BattleRunning;

                // Smoke is pushed during any battle, even with the feature turned off.
                if (Game.BattleRunning) PushSmoke(dt);

                if (battle)
                {
                    if (!scanned) Scan();
                    Unstrain();                          
                    // busy stays raised while the battle steps run and is lowered in finally, even
                    // if one of them throws.
                    busy = true;
                    try
                    {
                        RunPending();
                        RunImpacts();
                        Crush(dt);
                        TickVoxes();
                        TickGround();
                        Prepare();
                    }
                    finally { busy = false; }
                }
                else if (dirty && Time.unscaledTime > phaseT)
                {
                    // Outside battle the world polls on unscaled time, every 0.5 s while dirty and
                    // every 1 s otherwise, and restores only once the game phase is Idle.
                    phaseT = Time.unscaledTime + 0.5f;
                    if (Game.Phase == BattlePhase.Idle) Restore();
                }
                else if (scanned && !dirty && Time.unscaledTime > phaseT)
                {
                    phaseT = Time.unscaledTime + 1f;
                    if (Game.Phase == BattlePhase.Idle) Restore();
                }

                // Pieces, baking, movers and burns keep ticking outside battle as well.
                TickPieces(dt);
                Bake();
                TickMovers(dt);
                TickBurns(dt);
                // beamNext is simply emptied once it holds more than 256 entries, which bounds its
                // size.
                if (beamNext.Count > 256) beamNext.Clear();
            }
            catch (Exception e) { Fail(e); }
        }



        /// <summary>
        /// Case-sensitive ordinal substring test. Callers pass the lower-cased text built by Names.
        /// </summary>
        static bool Has(string s, string[] words)
        {
            for (int i = 0; i < words.Length; i++) if (s.IndexOf(words[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Joins the name with up to two ancestor names, as child/parent/grandparent, lower-cased
        /// for word matching.
        /// </summary>
        static string Names(Transform t)
        {
            string n = t.name;
            if (t.parent != null) { n += "/" + t.parent.name; if (t.parent.parent != null) n += "/" + t.parent.parent.name; }
            return n.ToLowerInvariant();
        }

        /// <summary>
        /// A hierarchy counts as ours if its root name starts with TAE_, or if any component in it,
        /// inactive ones included, comes from the assembly Mine.
        /// </summary>
        static bool Ours(Transform root)
        {
            if (root.name.StartsWith("TAE_", StringComparison.Ordinal)) return true;
            MonoBehaviour[] bs = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < bs.Length; i++)
                if (bs[i] != null && bs[i].GetType().Assembly == Mine) return true;
            return false;
        }

        void Scan()
        {
            // scanned is set before any work, so a scan that throws is not retried every frame.
            // All tables are cleared so a rescan starts fresh.
            scanned = true;
            props.Clear(); structs.Clear(); grid.Clear(); huge.Clear(); solidOf.Clear();


            HashSet<Renderer> skip = new HashSet<Renderer>();
            Dictionary<Renderer, LODGroup> lodOf = new Dictionary<Renderer, LODGroup>();
            Dictionary<Renderer, Renderer[]> lodOthersOf = new Dictionary<Renderer, Renderer[]>();
            LODGroup[] groups = null;
            try { groups = UnityEngine.Object.FindObjectsOfType<LODGroup>(); } catch { }
            // In LOD groups with at least two levels, renderers found only in lower levels are
            // skipped, so each object is classified once through its LOD0 renderer. Each LOD0
            // renderer remembers its group and those extra renderers.
            if (groups != null)
                foreach (LODGroup g in groups)
                {
                    if (g == null) continue;
                    LOD[] ls;
                    try { ls = g.GetLODs(); } catch { continue; }
                    if (ls == null || ls.Length < 2 || ls[0].renderers == null) continue;
                    HashSet<Renderer> keep = new HashSet<Renderer>(ls[0].renderers);
                    List<Renderer> extras = new List<Renderer>();
                    for (int l = 1; l < ls.Length; l++)
                        if (ls[l].renderers != null)
                            foreach (Renderer o in ls[l].renderers)
                                if (o != null && !keep.Contains(o)) { extras.Add(o); skip.Add(o); }
                    Renderer[] arr = extras.ToArray();
                    foreach (Renderer r in ls[0].renderers) if (r != null) { lodOf[r] = g; lodOthersOf[r] = arr; }
                }

            Dictionary<Transform, bool> ours = new Dictionary<Transform, bool>();
            MeshRenderer[] rends = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
            for (int ri = 0; ri < rends.Length; ri++)
            {
                Prop p = null;
                try { p = Classify(rends[ri], skip, ours); } catch { }
                if (p == null) continue;

                LODGroup g;
                // A prop inside an LOD group is movable only when it is unbatched and the whole
                // group holds at most 8 renderers.
                if (lodOf.TryGetValue(p.r, out g))
                {
                    p.lod = g; p.lodOthers = lodOthersOf[p.r];
                    p.movable = !p.batched && g.GetComponentsInChildren<Renderer>(true).Length <= 8;
                }
                props.Add(p); Insert(p);
            }

            Collider[] cols = UnityEngine.Object.FindObjectsOfType<Collider>();
            List<Prop> near = new List<Prop>();
            float best = 0f;
            groundLayer = -1;
            // The qualifying collider with the largest horizontal footprint sets groundLayer, or
            // -1 if none qualifies. Colliders wider than 160, and flat slabs (height under a
            // quarter of a smaller side over 4), still count for groundLayer but are not tied to
            // props.
            for (int ci = 0; ci < cols.Length; ci++)
            {
                Collider c = cols[ci];
                try
                {
                    if (c == null || !c.enabled || c.isTrigger || c is TerrainCollider) continue;
                    if (!c.gameObject.activeInHierarchy) continue;
                    if (!KaijuTerrain.Map(c)) continue;
                    Bounds gb = c.bounds; Vector3 sz = gb.size;
                    if (sz.x * sz.z > best) { best = sz.x * sz.z; groundLayer = c.gameObject.layer; }
                    float small = Mathf.Min(sz.x, sz.z);


                    if (Mathf.Max(sz.x, sz.z) > 160f || (sz.y < 0.25f * small && small > 4f)) continue;
                    near.Clear(); Query(gb, near);
                    Solid so = null;
                    // A prop joins the collider's Solid when the collider sits on the prop's own
                    // transform, or when Overlap of their bounds reaches 0.35. The link is stored
                    // both ways, and the Solid is filed by collider instance id.
                    for (int n = 0; n < near.Count; n++)
                    {
                        Prop p = near[n];
                        if (p.t != c.transform && Overlap(gb, p.b) < 0.35f) continue;
                        if (so == null) so = new Solid { c = c };
                        so.props.Add(p); p.solids.Add(so);
                    }
                    if (so != null) solidOf[c.GetInstanceID()] = so;
                }
                catch { }
            }

            Group();
            FindLayer();
            if (Plugin.Log != null)
                Plugin.Log.LogInfo("[Destruction] " + props.Count + " breakable things in " + structs.Count + " structures, " + solidOf.Count + " solid parts.");
        }

        Prop Classify(MeshRenderer r, HashSet<Renderer> skip, Dictionary<Transform, bool> ours)
        {
            // Returns null for anything that should not break. That covers inactive or LOD-extra
            // renderers and layers 4 and 5 (Unity's Water and UI by default). It also covers
            // meshless renderers, our own objects (cached per root), anything under a Rigidbody or
            // a unit, and names with skip words.
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) return null;
            if (skip.Contains(r)) return null;
            int lay = r.gameObject.layer;
            if (lay == 4 || lay == 5) return null;              
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return null;
            string mn = mf.sharedMesh.name;
            if (mn != null && mn.StartsWith("tae", StringComparison.OrdinalIgnoreCase)) return null;
            Transform t = r.transform, root = t.root;
            bool o;
            if (!ours.TryGetValue(root, out o)) { o = Ours(root); ours[root] = o; }
            if (o) return null;                                 
            if (r.GetComponentInParent<Rigidbody>() != null) return null;
            if (Game.tUnit != null && r.GetComponentInParent(Game.tUnit) != null) return null;

            string nm = Names(t);
            if (Has(nm, SkipWords)) return null;

            Bounds b = r.bounds; Vector3 s = b.size;
            float max = Mathf.Max(s.x, s.z), min = Mathf.Min(s.x, s.z), tall = Mathf.Max(max, s.y);
            // tall is the larger of height and horizontal span; only values from 0.3 to 150 pass.
            if (tall < 0.3f || tall > 150f) return null;

            bool batched = r.isPartOfStaticBatch;
            bool built = Has(nm, Built), tree = Has(nm, Trees), rocks = Has(nm, Rocky);

            // Shapes with no built or tree word face stricter rules: rocks taller than 6,
            // footprints wider than 45, and near-flat plates are dropped.
            if (!built && !tree)
            {
                if (rocks && tall > 6f) return null;                          
                if (min > 45f) return null;                                  
                // A wide, low shape is dropped when its thinnest scaled mesh extent is at least
                // 0.6 of its world height, meaning it really is a flat slab. A thin shape whose
                // world height is larger than that is kept. Batched renderers use the world height
                // itself, so they are always dropped.
                if (s.y < 0.25f * min && min > 4f)                          
                {
                    float along = s.y;
                    if (!batched)
                    {
                        Vector3 m = Vector3.Scale(mf.sharedMesh.bounds.size, t.lossyScale);
                        along = Mathf.Min(Mathf.Abs(m.x), Mathf.Min(Mathf.Abs(m.y), Mathf.Abs(m.z)));
                    }
                    if (along >= 0.6f * s.y) return null;                    
                }
                if (s.y < 0.12f && max > 1f) return null;                    
            }
            else if (min > 70f) return null;
            // Slender unnamed shapes become trees. A 1×6×1 shape qualifies, since 6 exceeds 2.2 ×
            // 1 and lies between 2.5 and 40.
            if (!tree && !built && s.y > 2.2f * max && s.y > 2.5f && s.y < 40f)
                tree = true;

            // A prop is movable only when it is not statically batched and has at most 6 renderers
            // beneath it.
            return new Prop
            {
                r = r, mf = mf, t = t, b = b, nm = nm,
                size = tall, minH = min, maxH = max, tree = tree,
                batched = batched, movable = !batched && t.GetComponentsInChildren<Renderer>(true).Length <= 6
            };
        }

        /// <summary>
        /// Union-find over props. Each non-tree prop is merged with touching non-tree props (bounds
        /// grown by 0.2), unless the combined bounds would exceed 40 on any axis. bb holds the
        /// union bounds, indexed by root. Each resulting set becomes a Struct, and trees stay
        /// single.
        /// </summary>
        void Group()
        {
            for (int i = 0; i < props.Count; i++) props[i].uf = i;
            Bounds[] bb = new Bounds[props.Count];
            for (int i = 0; i < props.Count; i++) bb[i] = props[i].b;
            List<Prop> near = new List<Prop>();
            Dictionary<Prop, int> posOf = new Dictionary<Prop, int>(props.Count);
            for (int i = 0; i < props.Count; i++) posOf[props[i]] = i;

            for (int i = 0; i < props.Count; i++)
            {
                Prop p = props[i];
                if (p.tree) continue;
                Bounds e = p.b; e.Expand(0.2f);
                near.Clear(); Query(e, near);
                for (int n = 0; n < near.Count; n++)
                {
                    Prop q = near[n]; if (q == p || q.tree) continue;
                    int a = Find(i), c = Find(posOf[q]);
                    if (a == c) continue;
                    Bounds u = bb[a]; u.Encapsulate(bb[c]);
                    Vector3 us = u.size;
                    if (Mathf.Max(us.x, Mathf.Max(us.y, us.z)) > 40f) continue;
                    // Links root c under root a, and a's bounds become the union.
                    props[c].uf = a; bb[a] = u;
                }
            }

            Dictionary<int, Struct> byRoot = new Dictionary<int, Struct>();
            for (int i = 0; i < props.Count; i++)
            {
                Prop p = props[i];
                int r = Find(i);
                Struct st;
                if (!byRoot.TryGetValue(r, out st))
                {
                    st = new Struct { b = p.b, tree = p.tree };
                    byRoot[r] = st; structs.Add(st);
                }
                else st.b.Encapsulate(p.b);
                st.props.Add(p); p.st = st;
            }


            // Walks backwards for RemoveAt. Non-tree structures under 0.8 are discarded and their
            // props lose st. hollow is set by a room word, or, for sets without built or rocky
            // words, by being at least 4 wide both ways and 3 high.
            for (int i = structs.Count - 1; i >= 0; i--)
            {
                Struct st = structs[i];
                Vector3 s = st.b.size;
                st.size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                if (st.size < 0.8f && !st.tree) { foreach (Prop p in st.props) p.st = null; structs.RemoveAt(i); continue; }
                bool rooms = false, builtish = false;
                foreach (Prop p in st.props)
                {
                    if (Has(p.nm, Rooms)) rooms = true;
                    if (Has(p.nm, Built) || Has(p.nm, Rocky)) builtish = true;
                }
                st.hollow = !st.tree && (rooms || (!builtish && Mathf.Min(s.x, s.z) >= 4f && s.y >= 3f));
                st.density = Density(st);
            }
        }

        /// <summary>
        /// Root lookup with path halving: each step points the node at its grandparent.
        /// </summary>
        int Find(int i) { while (props[i].uf != i) { props[i].uf = props[props[i].uf].uf; i = props[i].uf; } return i; }
    }
}
