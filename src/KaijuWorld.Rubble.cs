/*
 * Runs thrown debris pieces and the props that break, topple or sink. TickPieces moves each flying
 * piece every frame: it emits smoke, embers, dust and trails depending on LOD, and lets fast
 * pieces damage units through Hurt. When a piece comes to rest on support, Settle moves it into
 * the rubble list; otherwise it goes back through Return. Unsettle turns rubble back into physics
 * bodies when the ground under an area goes away, and Bake later merges old grounded rubble into
 * per-Vox heap meshes with colliders, capped by vertex totals. Toppling and sinking props become
 * Mover entries that TickMovers animates, and Landed adds impact dust.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio;

/// <summary>Persistent building/unit wrecks, live rubble, thrown debris pool and toppling props.</summary>
sealed partial class KaijuWorld : MonoBehaviour
{
    /// <summary>True when something other than the piece's own colliders lies just below it.</summary>
    bool Supported(Piece pc)
    {
        // The ray starts at the bounds centre and runs half the height plus 0.4, so it reaches 0.4
        // below the box's bottom. It scans all layers, ignores triggers and fills the shared
        // footHits buffer, so any hits past the buffer's length are not seen.
        Bounds b = pc.mr.bounds;
        int n = Physics.RaycastNonAlloc(b.center, Vector3.down, footHits, b.extents.y + 0.4f,
            ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider c = footHits[i].collider;
            // The piece's own box and hull are skipped because the ray starts inside them and
            // would otherwise always report support.
            if (c != null && c != pc.box && c != pc.hull) return true;
        }
        return false;
    }

    // LOD-aware: pieces far from the camera skip their effects. Still, supported
    // pieces settle into rubble; a 25s cap ends the rest.
    void TickPieces(float dt)
    {
        // The debris cap is never below 10. A missing config entry falls back to 120
        // debris and 400 rubble.
        int max = Plugin.WdDebris != null ? Mathf.Clamp(Plugin.WdDebris.Value, 10, 2000) : 120;
        // rmax may be 0, in which case the trimming loop at the end returns every settled piece on
        // each tick.
        int rmax = Plugin.WdRubble != null ? Mathf.Clamp(Plugin.WdRubble.Value, 0, 5000) : 400;
        // The loop runs backwards so that RemoveAt(i) does not shift the entry still to be
        // visited.
        for (int i = flying.Count - 1; i >= 0; i--)
        {
            Piece pc = flying[i];
            // This also catches GameObjects destroyed elsewhere, since Unity's overloaded null
            // check reports them as null.
            if (pc.go == null) { flying.RemoveAt(i); continue; }
            // A queued piece leaves the flying list and fractures before any of its motion is
            // processed.
            if (pc.queued) { flying.RemoveAt(i); Shatter(pc); continue; }
            pc.age += dt;
            Vector3 at = pc.rb.worldCenterOfMass;
            Vector3 v = pc.rb.velocity;
            float lod = Vfx.Lod(at);
            // Counts as still below about 0.22 units/s of linear speed (sqrt 0.05) and about 0.28
            // rad/s of angular speed.
            bool still = v.sqrMagnitude < 0.05f && pc.rb.angularVelocity.sqrMagnitude < 0.08f;
            // Hot pieces smoke only during their first 3.5s and only while LOD is above zero; the
            // fx countdown gives one puff every 0.09s.
            if (pc.hot && pc.age < 3.5f && lod > 0f)
            {
                pc.fx -= dt;
                if (pc.fx <= 0f)
                {
                    pc.fx = 0.09f;
                    // The radius is half the size, clamped: size 4 gives 2, which is clamped to
                    // 1.5, and size 0.2 gives 0.1, which is raised to 0.2.
                    float r = Mathf.Clamp(pc.size * 0.5f, 0.2f, 1.5f);
                    Chunks.Emit(ChunkKind.Smoke, at, Vector3.up * 0.8f + UnityEngine.Random.insideUnitSphere * 0.3f,
                        SmokeA, SmokeB, r * 0.4f, r * 1.4f, UnityEngine.Random.Range(0.9f, 1.6f), -0.6f, 1.6f);
                    // Each smoke puff has a 40% chance of adding one ember.
                    if (UnityEngine.Random.value < 0.4f)
                        Chunks.Emit(ChunkKind.Ember, at, UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up,
                            Pal.FlameYellow, Pal.FlameOrange, 0.05f, 0.015f, UnityEngine.Random.Range(0.5f, 1f), -0.3f, 0.9f);
                }
            }
            // Big pieces that fall faster than 3 units/s and have a vox shed a dust puff and 2
            // gravel chunks every 0.14s, placed 0.35 of the size below the centre.
            if (pc.big && v.y < -3f && lod > 0f && pc.vox != null)
            {
                pc.dustT -= dt;
                if (pc.dustT <= 0f)
                {
                    pc.dustT = 0.14f;
                    Dust(at - Vector3.up * (pc.size * 0.35f), Mathf.Clamp(pc.size * 0.15f, 0.4f, 2.5f), pc.vox);
                    Gravel(pc.vox, pc.cells, at, Vector3.down, 1f, 2);
                }
            }
            // Trails start above a speed of 6 (sqrMagnitude 36) for pieces larger than 0.7.
            if (lod > 0f && pc.size > 0.7f && v.sqrMagnitude > 36f)
            {
                pc.trailT -= dt;
                if (pc.trailT <= 0f)
                {
                    pc.trailT = 0.07f;
                    float r = Mathf.Clamp(pc.size * 0.35f, 0.25f, 1.6f);
                    if (pc.hot)
                        Chunks.Emit(ChunkKind.Smoke, at, v * 0.1f + Vector3.up * 0.5f,
                            SmokeA, SmokeB, r * 0.5f, r * 1.8f, UnityEngine.Random.Range(0.9f, 1.5f), -0.5f, 1.4f);
                    else if (pc.vox != null)
                    {
                        // A cold piece's trail is tinted halfway between its vox tone and DustBase
                        // and fades from 0.5 alpha to clear.
                        Color tc = Color.Lerp(pc.vox.tone, DustBase, 0.5f);
                        Chunks.Emit(ChunkKind.Smoke, at, v * 0.08f,
                            new Color(tc.r, tc.g, tc.b, 0.5f), new Color(tc.r, tc.g, tc.b, 0f),
                            r * 0.4f, r * 1.4f, UnityEngine.Random.Range(0.6f, 1.1f), -0.1f, 2f);
                    }
                }
            }
            // Big pieces hurt units above speed 3, and other pieces larger than 0.5 hurt above
            // speed 8. Because both thresholds are above zero, Hurt never divides by a zero speed.
            if ((pc.big && v.sqrMagnitude > 9f) || (pc.size > 0.5f && v.sqrMagnitude > 64f))
                Hurt(pc, at, v);

            // stillT builds up while the piece is still or asleep and drops to 0 on any motion, so
            // rest must be continuous.
            pc.stillT = still || pc.rb.IsSleeping() ? pc.stillT + dt : 0f;
            // Pieces that fall below -300 are returned without a support check.
            if (at.y < -300f) { flying.RemoveAt(i); Return(pc); continue; }
            // Far pieces (lod under 0.4, including 0) need 0.4s of rest and nearer ones 0.7s. The
            // age > 1 check stops a piece from settling the instant it spawns.
            if (pc.stillT > (lod < 0.4f ? 0.4f : 0.7f) && pc.age > 1f)
            {
                if (Supported(pc)) { flying.RemoveAt(i); Settle(pc); continue; }
                // Still mid-air over a gap: nudge so it completes its fall rather
                // than wedging there.
                pc.stillT = 0f;
                // Clearing stillT gives the piece a full new rest window before the next check;
                // the extra downward acceleration of 2 applies on top of gravity for this step.
                pc.rb.WakeUp();
                pc.rb.AddForce(Vector3.down * 2f, ForceMode.Acceleration);
                continue;
            }
            // Once a piece is older than 25s it ends whether or not it is moving: it settles if
            // something is under it and is pooled otherwise.
            if (pc.age > 25f) { flying.RemoveAt(i); if (Supported(pc)) Settle(pc); else Return(pc); continue; }
        }
        // Trimming to the cap runs after the update pass, so pieces removed above are not counted.
        while (flying.Count > max)
        {
            // prefer still, un-queued pieces; queued ones get their fracture now
            int idx = -1;
            // Only the first 24 entries are searched, which keeps the cost bounded when the list
            // is long.
            for (int i = 0; i < flying.Count && i < 24; i++)
                if (!flying[i].queued && flying[i].stillT > 0.1f) { idx = i; break; }
            // With no still, unqueued piece near the front, the front entry is dropped regardless
            // of its state.
            if (idx < 0) idx = 0;
            Piece pc = flying[idx];
            flying.RemoveAt(idx);
            if (pc.queued) Shatter(pc);
            else if (Supported(pc)) Settle(pc);
            else Return(pc);
        }
        // Rubble is trimmed from the front, which holds the pieces Settle added earliest.
        while (rubble.Count > rmax)
        {
            Piece pc = rubble[0];
            rubble.RemoveAt(0);
            Return(pc);
        }
    }

    /// <summary>
    /// Makes the body kinematic and records settledAt, which Bake later needs to reach 2.5s before
    /// a pile is merged.
    /// </summary>
    void Settle(Piece pc)
    {
        if (pc.go == null) return;
        pc.settled = true;
        pc.settledAt = Time.time;
        pc.rb.isKinematic = true;
        pc.box.enabled = false;
        // Small pieces are left with neither box nor hull enabled. A big piece keeps its hull if
        // the hull was already enabled, and otherwise keeps its box.
        if (!pc.big)
            pc.hull.enabled = false;
        else if (!pc.hull.enabled)
            pc.box.enabled = true;   // big pieces without a hull keep their box
        rubble.Add(pc);
    }

    // A settled pile whose support around it has fallen away becomes a physics
    // body again. (Naive under-piece check.)
    void Unsettle(Bounds wb)
    {
        // Bounds.Expand grows the size by 0.6, which is 0.3 on each side.
        wb.Expand(0.6f);
        for (int i = rubble.Count - 1; i >= 0; i--)
        {
            Piece pc = rubble[i];
            if (pc.go == null) { rubble.RemoveAt(i); continue; }
            // Only pieces that overlap the area and no longer have anything under them are
            // released; supported ones stay settled.
            if (!pc.mr.bounds.Intersects(wb) || Supported(pc)) continue;
            rubble.RemoveAt(i);
            pc.settled = false;
            pc.rb.isKinematic = false;
            // Here the collider is chosen by cell count: 150 or more cells re-enables the hull,
            // and fewer re-enables the box.
            if (pc.cells.Length >= 150) pc.hull.enabled = true; else pc.box.enabled = true;
            // With stillT reset, TickPieces does not settle the piece again until it has rested
            // for a fresh full window.
            pc.stillT = 0f;
            pc.rb.WakeUp();
            flying.Add(pc);
        }
        // sleeping in-flight pieces inside the area wake up too
        for (int i = 0; i < flying.Count; i++)
        {
            Piece pc = flying[i];
            if (pc.go == null || !pc.rb.IsSleeping()) continue;
            if (pc.mr.bounds.Intersects(wb)) pc.rb.WakeUp();
        }
    }


    // Combine settled pile meshes per vox into one mesh + one world collider.
    // Only piles older than 2.5s are baked.
    void Bake()
    {
        // bakeT throttles the work to at most one pass every 1.5s.
        if (Time.time < bakeT || rubble.Count == 0) return;
        bakeT = Time.time + 1.5f;
        Dictionary<Vox, List<Piece>> groups = null;
        // k counts only the pieces accepted, so one pass bakes at most 40 pieces; skipped pieces
        // do not use up that budget.
        for (int i = 0, k = 0; i < rubble.Count && k < 40; i++)
        {
            Piece pc = rubble[i];
            if (pc.go == null || pc.vox == null) continue;
            if (Time.time - pc.settledAt < 2.5f) continue;
            // Only bake rubble on the ground: baking a floating pile fires no
            // unsettle check and would strand it suspended.
            if (!OnGround(pc)) continue;
            // The dictionary is created only on the first candidate, so a pass with nothing to
            // bake allocates nothing.
            groups ??= new Dictionary<Vox, List<Piece>>();
            if (!groups.TryGetValue(pc.vox, out List<Piece> group)) groups[pc.vox] = group = new List<Piece>();
            group.Add(pc);
            k++;
        }
        if (groups == null) return;
        foreach (KeyValuePair<Vox, List<Piece>> kv in groups)
        {
            Vox x = kv.Key;
            List<Piece> list = kv.Value;
            Heap h = null;
            // Searches from the newest heap for one with the same vox whose GameObject still
            // exists.
            for (int i = heaps.Count - 1; i >= 0; i--)
                if (heaps[i].vox == x && heaps[i].go != null) { h = heaps[i]; break; }
            int need = 0;
            foreach (Piece pc in list) need += pc.verts;
            // A new heap starts when none exists or when adding would pass 20000 vertices. For
            // example, a heap at 19000 plus a batch of 1500 starts a new heap.
            if (h == null || h.verts + need > 20000) h = NewHeap(x);
            var combines = new List<CombineInstance>(list.Count + 1);
            // The heap GameObject sits at the origin with no rotation, so its mesh is already in
            // world space and uses identity. Pieces use localToWorldMatrix so their vertices are
            // baked into world positions.
            if (h.verts > 0) combines.Add(new CombineInstance { mesh = h.mesh, transform = Matrix4x4.identity });
            foreach (Piece pc in list)
                combines.Add(new CombineInstance { mesh = pc.mesh, transform = pc.tr.localToWorldMatrix });
            var m = new Mesh { name = "tae_heap" };
            // 32-bit indices are needed past 65000 vertices, beyond the 16-bit limit. Because of
            // the 20000 heap cap, this only happens when one batch alone is that large in a fresh
            // heap.
            m.indexFormat = h.verts + need > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            // Merges everything into one submesh with the transforms applied, which works because
            // the whole group shares the vox material.
            m.CombineMeshes(combines.ToArray(), true, true);
            m.RecalculateBounds();
            TrackAsset(m);
            // The old mesh stays alive until the filter and collider point at the new one, and is
            // destroyed afterwards.
            Mesh dead = h.mesh;
            h.mesh = m;
            h.go.GetComponent<MeshFilter>().sharedMesh = m;
            // clear then assign so the collider rebuilds
            h.mc.sharedMesh = null;
            // Setting the mesh to null first forces the MeshCollider to rebuild even when the
            // reference would otherwise look unchanged.
            h.mc.sharedMesh = m;
            h.verts += need;
            // heapVerts is the running total across all heaps and drives the memory cap below.
            heapVerts += need;
            if (dead != null) UnityEngine.Object.Destroy(dead);
            foreach (Piece pc in list)
            {
                // Baked pieces leave rubble and go back to the pool, since their geometry now
                // lives in the heap.
                rubble.Remove(pc);
                Return(pc);
            }
        }
        // memory cap: the oldest heaps go first
        while (heapVerts > 900000 && heaps.Count > 0)
        {
            // heaps[0] is the earliest heap created, because NewHeap appends to the list.
            Heap h = heaps[0];
            heaps.RemoveAt(0);
            heapVerts -= h.verts;
            if (h.go != null) UnityEngine.Object.Destroy(h.go);
            if (h.mesh != null) UnityEngine.Object.Destroy(h.mesh);
        }
    }

    /// <summary>
    /// Creates an empty heap at the origin, taking its layer and material from the vox. Its verts
    /// start at 0, so the first bake adds no previous mesh.
    /// </summary>
    Heap NewHeap(Vox x)
    {
        var go = new GameObject("TAE_Heap");
        Track(go);
        go.layer = x.layer;
        go.AddComponent<MeshFilter>();
        Renderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = x.mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        var h = new Heap { go = go, vox = x, mc = go.AddComponent<MeshCollider>() };
        heaps.Add(h);
        return h;
    }

    // something other than the piece itself underfoot, and none of it a
    // structure's voxel collider
    bool OnGround(Piece pc)
    {
        Bounds b = pc.mr.bounds;
        // This is the same downward probe as Supported, but with a 0.6 margin.
        int n = Physics.RaycastNonAlloc(b.center, Vector3.down, footHits, b.extents.y + 0.6f,
            ~0, QueryTriggerInteraction.Ignore);
        bool any = false;
        for (int i = 0; i < n; i++)
        {
            Collider c = footHits[i].collider;
            if (c == null || c == pc.box || c == pc.hull) continue;
            // Any voxel-collider hit rejects the piece at once, even if real ground was hit
            // earlier in the buffer.
            if (colVox.ContainsKey(c.GetInstanceID())) return false;
            any = true;
        }
        return any;
    }

    // ── impact ──
    // fast debris hurts the units it passes, rate-limited per piece
    void Hurt(Piece pc, Vector3 pos, Vector3 v)
    {
        // hurtT limits each piece to one damage pass every 0.15s.
        if (Time.time < pc.hurtT) return;
        pc.hurtT = Time.time + 0.15f;
        int n = Physics.OverlapSphereNonAlloc(pos, pc.size * 0.6f, hurtCols, ~0, QueryTriggerInteraction.Ignore);
        hurtSeen.Clear();
        float sp = v.magnitude;
        // Big pieces use mass times speed times 0.6, capped at 6000: mass 200 at speed 10 gives
        // 1200. Others use speed times size times 12: speed 9 and size 1 give 108.
        float dmg = pc.big
            ? Mathf.Min(6000f, pc.rb.mass * sp * 0.6f)
            : sp * pc.size * 12f;
        for (int i = 0; i < n; i++)
        {
            UnitRef u = Game.UnitOf(hurtCols[i]);
            // hurtSeen stops a unit with several colliders from being damaged more than once per
            // pass; giants and dead units are ignored.
            if (u == null || u.Giant || u.Dead || !hurtSeen.Add(u)) continue;
            // The direction is the unit velocity vector.
            u.Damage(dmg, v / sp);
        }
    }

    // dust puffs trailing a falling piece, tinted by its material
    static void Dust(Vector3 at, float scale, Vox x)
    {
        // A null vox falls back to DustBase, so the blend is plain DustBase.
        Color tc = Color.Lerp(x != null ? x.tone : DustBase, DustBase, 0.45f);
        Color a = new(tc.r, tc.g, tc.b, 0.75f), b = new(tc.r * 0.92f, tc.g * 0.92f, tc.b * 0.92f, 0.35f);
        for (int i = 0; i < 2; i++)
        {
            // Sideways spread grows linearly with scale, while upward drift grows only with its
            // square root.
            Vector3 dir = UnityEngine.Random.insideUnitSphere * (0.9f * scale)
                        + Vector3.up * UnityEngine.Random.Range(0.4f, 1.4f) * Mathf.Sqrt(scale);
            float r = UnityEngine.Random.Range(0.9f, 1.4f) * scale;
            Chunks.Emit(ChunkKind.Smoke, at + UnityEngine.Random.insideUnitSphere * (0.3f * scale), dir,
                a, b, r * 0.35f, r * 1.2f, UnityEngine.Random.Range(1.4f, 2.8f), -0.3f, 1.4f);
        }
    }

    // material crumbling off a moving piece: a few rock chunks coloured
    // from random cells of it
    static void Gravel(Vox x, IList<int> cells, Vector3 at, Vector3 dir, float speed, int n)
    {
        // An empty or missing cell list produces no chunks.
        if (x == null || cells == null || cells.Count <= 0) return;
        for (int i = 0; i < n; i++)
        {
            // The integer Random.Range excludes its upper bound, so the index always stays inside
            // cells.
            Color c = ColorOf(x, cells[UnityEngine.Random.Range(0, cells.Count)]);
            Vector3 v = (dir + UnityEngine.Random.insideUnitSphere * 0.9f + Vector3.up * 0.4f)
                        * (speed * UnityEngine.Random.Range(0.5f, 1.3f));
            // Chunk radius scales with the vox's v value.
            float r = x.v * UnityEngine.Random.Range(0.25f, 0.6f);
            Chunks.Emit(ChunkKind.Rock, at + UnityEngine.Random.insideUnitSphere * 0.4f, v,
                c, MB.Mul(c, 0.75f), r, r * 0.9f,
                UnityEngine.Random.Range(1.2f, 2.2f), 18f, 0.15f, at.y - 3f);
        }
    }

    // ── destruction ──

    void Pop(Prop p, Vector3 at, Vector3 dir, float power, Harm harm)
    {
        // The gone flag makes Pop a no-op on repeat calls.
        if (p.gone) return;
        // small movable props are crushed flat unless it is fire
        if (p.movable && p.size < 1.4f && harm != Harm.Fire)
        {
            Flatten(p);
            return;
        }
        p.gone = true;
        HideAll(p);
        foreach (Solid s in p.solids) Off(s);
        // Chunk count is size times 6, rounded and clamped to 3..14. For example, size 1.5 gives 9
        // and size 0.3 gives 2, raised to 3.
        Smash(p, dir, power, Mathf.Clamp(Mathf.RoundToInt(p.size * 6f), 3, 14));
    }

    // squashed down onto its base, 18% of its height left
    void Flatten(Prop p)
    {
        Posed(p.t);
        Vector3 c = p.t.position;
        float bot = p.b.min.y;
        // The height is scaled by 0.18 and the width widened by 1.15. The centre then drops toward
        // the base: bottom 0 and centre 2 give a new centre of 0.36.
        p.t.localScale = Vector3.Scale(p.t.localScale, new Vector3(1.15f, 0.18f, 1.15f));
        p.t.position = new Vector3(c.x, bot + (c.y - bot) * 0.18f, c.z);
        p.gone = true;
        foreach (Solid s in p.solids) Off(s);
    }

    // rock chunks in the prop's colour spread over its bounds, count scaled
    // by LOD, plus a dust puff
    void Smash(Prop p, Vector3 dir, float power, int n)
    {
        float q = Vfx.Lod(p.b.center);
        // At zero LOD nothing is emitted, not even the dust puff.
        if (q <= 0f) return;
        Color tone = Tone(p.r != null ? p.r.sharedMaterial : null);
        // The count is scaled by LOD but never drops below 1: 10 chunks at q 0.35 round to 4.
        n = Mathf.Max(1, Mathf.RoundToInt(n * q));
        for (int i = 0; i < n; i++)
        {
            Vector3 at = new(UnityEngine.Random.Range(p.b.min.x, p.b.max.x),
                             UnityEngine.Random.Range(p.b.min.y, p.b.max.y),
                             UnityEngine.Random.Range(p.b.min.z, p.b.max.z));
            // Power is clamped to 2..14, so even a weak hit throws chunks and a huge one is
            // bounded.
            Vector3 v = (dir * 0.7f + UnityEngine.Random.insideUnitSphere * 0.7f + Vector3.up * 0.6f)
                        * (Mathf.Clamp(power, 2f, 14f) * UnityEngine.Random.Range(0.4f, 1f));
            float r = Mathf.Clamp(p.size * 0.12f, 0.05f, 0.4f) * UnityEngine.Random.Range(0.6f, 1.2f);
            Chunks.Emit(ChunkKind.Rock, at, v, MB.Mul(tone, UnityEngine.Random.Range(0.8f, 1.1f)),
                MB.Mul(tone, 0.75f), r, r * 0.9f, UnityEngine.Random.Range(1.2f, 2.2f), 18f, 0.15f, p.b.min.y);
        }
        Fx3D.DustPuff(p.b.center, Mathf.Clamp(p.size * 0.35f, 0.3f, 2f));
    }

    // structure fallback: heavy movable props sink, the rest pop
    void Fallback(Struct st, Vector3 at, Vector3 dir, float power, Harm harm)
    {
        bool big = false;
        foreach (Prop p in st.props)
        {
            if (p.gone) continue;
            // A movable prop of exactly 1.4 falls through to Pop, and because Pop's crush test is
            // size < 1.4, it is smashed rather than flattened.
            if (p.movable && p.size > 1.4f)
            {
                // Falls back to forward when the direction is nearly zero.
                Sink(p, dir.sqrMagnitude > 1e-4f ? Flat(dir) : Vector3.forward, true);
                big |= p.size > 4f;   // only a big sinking prop sends the dust blast
            }
            else Pop(p, at, dir, power, harm);
        }
        Vector3 bp = new(st.b.center.x, st.b.min.y, st.b.center.z);
        if (big && Vfx.Lod(bp) > 0f)
            Fx3D.DustBlast(bp, Mathf.Clamp(st.size * 0.16f, 0.5f, 4f));
        // The shake is applied even when the dust blast is skipped; ShakeAt does its own distance
        // check.
        ShakeAt(bp, 0.1f + st.size * 0.02f);
    }

    // dust and shake where something rams into a structure
    void RamFx(Vector3 point, Vector3 dir, float speed, float height)
    {
        float lod = Vfx.Lod(point);
        if (lod > 0f)
        {
            float r = Mathf.Clamp(height * 0.12f, 0.6f, 3f);
            // The count is 3 + 0.4·speed, clamped to 3..10, times LOD, with at least 1. For
            // example, speed 10 at full LOD gives 7.
            int n = Mathf.Max(1, Mathf.RoundToInt(Mathf.Clamp(3f + speed * 0.4f, 3f, 10f) * lod));
            for (int i = 0; i < n; i++)
                Fx3D.DustPuff(point + UnityEngine.Random.insideUnitSphere * (height * 0.2f)
                                    + Vector3.up * (height * UnityEngine.Random.Range(0.1f, 0.6f)), r);
        }
        ShakeAt(point, 0.15f + speed * 0.015f);
    }

    // screen shake, scaled by the blast's distance to the camera
    static void ShakeAt(Vector3 pos, float amp)
    {
        // Proximity falls linearly to 0 at 140 units, and below 0.05 (about 133 units) no shake is
        // sent. The strength is amp times proximity for 0.3s.
        float prox = Mathf.Clamp01(1f - (pos - Vfx.CamPos).magnitude / 140f);
        if (prox > 0.05f) ScreenFx.Shake(amp * prox, 0.3f);
    }

    // dominant shade of a material, cached (avg-blit readback, once per material)
    Color Tone(Material m)
    {
        // A null material returns Grey without caching it.
        if (m == null) return Grey;
        if (tones.TryGetValue(m, out Color c))
            return c;
        c = Color.white;
        // Exceptions are swallowed so that an unusual shader still yields a colour; the base stays
        // white if there is no _Color.
        try { if (m.HasProperty("_Color")) c = m.color; } catch { }
        try
        {
            if (m.HasProperty("_MainTex"))
            {
                Texture t = m.mainTexture;
                if (t != null) c *= TexAvg(t);
            }
        }
        catch { }
        // Alpha is forced to 1, and the result is cached per material, including the Grey
        // fallback.
        c.a = 1f;
        if (c.r + c.g + c.b < 0.05f) c = Grey;   // missing textures come back black
        tones[m] = c;
        return c;
    }

    static Color TexAvg(Texture tex)
    {
        // Shrinks the texture to an 8x8 temporary target on the GPU and reads back 64 pixels. The
        // finally block restores the previous active target and releases the temporaries even if a
        // step throws.
        RenderTexture rt = RenderTexture.GetTemporary(8, 8, 0), prev = RenderTexture.active;
        Texture2D px = null;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            px = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            px.ReadPixels(new Rect(0, 0, 8, 8), 0, 0);
            Color[] pix = px.GetPixels();
            Color sum = Color.black;
            for (int i = 0; i < pix.Length; i++) sum += pix[i];
            // The average covers all 64 pixels; Max(1, …) guards against an empty array.
            sum /= Mathf.Max(1, pix.Length);
            sum.a = 1f;
            return sum;
        }
        finally
        {
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            if (px != null) UnityEngine.Object.Destroy(px);
        }
    }

    // ── toppling and sinking props ──

    // rotate the start pose by `deg` about `axis` through `pivot`, then offset
    static void Place(Transform t, Vector3 pivot, Vector3 axis, float deg,
                      Vector3 p0, Quaternion r0, Vector3 off)
    {
        // Rotates the start offset from the pivot, so the object swings around the hinge instead
        // of its own origin.
        var rot = Quaternion.AngleAxis(deg, axis);
        t.position = pivot + rot * (p0 - pivot) + off;
        t.rotation = rot * r0;
    }

    void Topple(Prop p, Vector3 dir, bool burn, float push)
    {
        if (p.gone) return;
        // The direction is flattened. If it is nearly zero, a random flat direction is used, and
        // forward is used as a last resort.
        dir = Flat(dir);
        if (dir.sqrMagnitude < 1e-4f) dir = Flat(UnityEngine.Random.insideUnitSphere);
        if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;

        // With a structure present, a strike of power 3 is sent to it; otherwise the prop pops. In
        // both cases burn selects fire harm.
        if (!p.movable)
        {
            // fixed props break apart instead of tipping over
            if (p.st != null)
                Strike(p.st, p.b.center, p.b.center, p.size, 3f, dir, burn ? Harm.Fire : Harm.Blunt, Blow.Crush);
            else
                Pop(p, p.b.center, dir, 3f, burn ? Harm.Fire : Harm.Blunt);
            return;
        }
        // Prefers the LOD group's transform so that every LOD level moves together.
        Transform t = p.lod != null ? p.lod.transform : p.t;
        Posed(t);
        foreach (Solid s in p.solids) Off(s);
        p.gone = true;
        var m = new Mover
        {
            kind = 0, t = t, p = p, dir = dir,
            tone = Tone(p.r != null ? p.r.sharedMaterial : null),
            // hinge on the base, a little forward toward the falling side
            pivot = new Vector3(p.b.center.x, p.b.min.y, p.b.center.z)
                    + dir * (0.25f * p.minH),
            // pendulum fall about the hinge until it reaches maxAng
            axis = Vector3.Cross(Vector3.up, dir).normalized,
            len = Mathf.Max(1f, p.b.size.y),
            p0 = t.position, r0 = t.rotation,
            ang = 0.03f, vel = Mathf.Clamp(push, 0.1f, 3f),
            maxAng = UnityEngine.Random.Range(1.38f, 1.5f)
        };
        // The prop is already marked gone and its solids are off, so nothing collides with it
        // while it falls.
        movers.Add(m);
        dirty = true;
        // The burn is centred a quarter of the way up the prop and attached to the moving
        // transform.
        if (burn) AddBurn(p.b.center + Vector3.up * (0.25f * p.b.size.y),
                          Mathf.Clamp(p.maxH * 0.45f, 0.4f, 3f), UnityEngine.Random.Range(5f, 9f), t);
        if (Vfx.Lod(m.pivot) > 0f) Fx3D.DustPuff(m.pivot, Mathf.Clamp(p.maxH * 0.3f, 0.4f, 2f));
    }

    void Sink(Prop p, Vector3 dir, bool fast)
    {
        // Sink does not check gone itself; Fallback skips gone props before calling it.
        Transform t = p.lod != null ? p.lod.transform : p.t;
        Posed(t);
        p.gone = true;   // footsteps/targeting stop finding it while it goes
        foreach (Solid s in p.solids) Off(s);
        // Sinking lasts 1 + 0.05·size seconds (clamped 1.2..2.4) when fast and 1.6 + 0.08·size
        // (clamped 1.8..4) otherwise. For example, size 10 gives 1.5s fast and 2.4s slow.
        var m = new Mover
        {
            kind = 1, t = t, p = p, dir = dir, tone = Tone(p.r != null ? p.r.sharedMaterial : null),
            // tips slightly, then sinks a little more than its height into the ground
            pivot = new Vector3(p.b.center.x, p.b.min.y, p.b.center.z),
            axis = Vector3.Cross(Vector3.up, dir.sqrMagnitude > 1e-4f ? dir : Vector3.forward).normalized,
            tilt = UnityEngine.Random.Range(5f, 14f),
            depth = p.b.size.y * 1.08f,
            dur = fast ? Mathf.Clamp(1f + p.size * 0.05f, 1.2f, 2.4f)
                       : Mathf.Clamp(1.6f + p.size * 0.08f, 1.8f, 4f), p0 = t.position, r0 = t.rotation
        };
        movers.Add(m);
        dirty = true;
    }

    void TickMovers(float dt)
    {
        // A zero or negative step, such as while paused, leaves every mover unchanged.
        if (dt <= 0f) return;
        for (int i = movers.Count - 1; i >= 0; i--)
        {
            Mover m = movers[i];
            if (m.t == null) { movers.RemoveAt(i); continue; }
            if (m.kind == 0)   // topple: pendulum swing until it reaches maxAng
            {
                // Angular acceleration is proportional to sin(angle)/length, so longer props tip
                // more slowly. Flooring the angle at 0.06 keeps a nearly upright start
                // accelerating.
                float acc = 14.715f / Mathf.Max(1f, m.len) * Mathf.Sin(Mathf.Max(m.ang, 0.06f));
                m.vel += acc * dt;
                // Velocity is updated before angle, so each step moves by the new speed.
                m.ang += m.vel * dt;
                bool landed = m.ang >= m.maxAng;
                // maxAng is between 1.38 and 1.5 radians, which is about 79° to 86°, so fallen
                // props stop just short of flat.
                if (landed) m.ang = m.maxAng;
                Place(m.t, m.pivot, m.axis, m.ang * Mathf.Rad2Deg, m.p0, m.r0, Vector3.zero);
                if (landed) { Landed(m); movers.RemoveAt(i); }
            }
            else
            {
                m.k += dt / m.dur;
                float k = Mathf.Clamp01(m.k);
                // Squaring the progress eases the motion in: at half the duration the tilt and
                // depth are only a quarter done.
                k *= k;
                Place(m.t, m.pivot, m.axis, m.tilt * k, m.p0, m.r0, Vector3.down * (m.depth * k));
                m.fx -= dt;
                // Dust rises every 0.06s at a random point on an ellipse sized by the prop's
                // horizontal extents.
                if (m.fx <= 0f && m.p != null)
                {
                    m.fx = 0.06f;
                    Bounds b = m.p.b;
                    if (Vfx.Lod(m.pivot) > 0f)
                    {
                        float r = Mathf.Clamp(m.p.size * 0.14f, 0.6f, 3.5f);
                        Vector2 u = UnityEngine.Random.insideUnitCircle.normalized;
                        Fx3D.DustPuff(m.pivot + new Vector3(u.x * b.extents.x, UnityEngine.Random.Range(0f, 0.4f) * r,
                                                            u.y * b.extents.z), r * UnityEngine.Random.Range(0.8f, 1.3f));
                    }
                }
                // When sinking finishes the prop is hidden and the mover is dropped; the transform
                // stays at its final pose.
                if (m.k >= 1f) { if (m.p != null) HideAll(m.p); movers.RemoveAt(i); }
            }
        }
    }

    void Landed(Mover m)
    {
        float lod = Vfx.Lod(m.pivot);
        // At zero LOD there are no puffs and no shake, however long the prop.
        if (lod <= 0f)
        {
            return;
        }
        // There is one puff per 1.5 units of fallen length, scaled by LOD and kept between 2 and
        // 10; for example length 9 at full LOD gives 6.
        int n = Mathf.Clamp(Mathf.RoundToInt(m.len / 1.5f * lod), 2, 10);
        float r = Mathf.Clamp(m.len * 0.08f, 0.5f, 2f);
        for (int i = 0; i < n; i++)
        {
            // Puffs sit at the middles of n equal segments along the fall: length 9 and n 6 place
            // them at 0.75, 2.25, and so on up to 8.25.
            Vector3 p = m.pivot + m.dir * (m.len * (i + 0.5f) / n) + Vector3.up * 0.3f;
            Fx3D.DustPuff(p, r);
            if (UnityEngine.Random.value < 0.6f)
            {
                float c = UnityEngine.Random.Range(0.08f, 0.2f);
                Chunks.Emit(ChunkKind.Rock, p + Vector3.up * 0.5f,
                    UnityEngine.Random.insideUnitSphere * 3f + Vector3.up * 3f, m.tone,
                    MB.Mul(m.tone, 0.7f), c, c * 0.9f, UnityEngine.Random.Range(1f, 1.8f), 18f, 0.15f, m.pivot.y);
            }
        }
        // Only props longer than 5 shake the screen: length 10 gives amplitude 0.13.
        if (m.len > 5f) ShakeAt(m.pivot, 0.05f + m.len * 0.008f);
    }
}
