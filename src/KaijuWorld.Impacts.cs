/*
 * Turns impacts from the game into damage to scanned world props and terrain: blasts, explosions,
 * hits, beams, rams and giant units moving or landing. Each static entry point first calls
 * SpaceCrystal.Struck, then returns early if the shared busy flag is set. Otherwise it gets the
 * live instance from Ready(), sets busy around the work and passes any exception to Fail. The work
 * goes through DoHit or DoRam, which look up nearby props in a uniform XZ grid filled by Insert.
 * Each prop is then toppled, popped or struck. Crush runs on a timer for giant units, and Restore
 * undoes every tracked change and empties all state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FennoVio
{
    internal sealed partial class KaijuWorld : MonoBehaviour
    {
        /// <summary>
        /// Returns the shared volume of two boxes as a fraction of the smaller box's volume, with
        /// 0.3 added to every dimension. Boxes more than 0.3 apart on any axis give 0. Two equal
        /// unit cubes give 1.3³/1.3³ = 1. Two unit cubes that only touch on x give
        /// (0.3·1.3·1.3)/2.197 ≈ 0.23. The 0.0001 floor avoids dividing by zero.
        /// </summary>
        private static float Overlap(Bounds a, Bounds b)
        {
            Vector3 min = Vector3.Max(a.min, b.min);
            Vector3 span = Vector3.Min(a.max, b.max) - min;
            if (span.x < -0.3f || span.y < -0.3f || span.z < -0.3f)
            {
                return 0f;
            }
            float shared = ((Mathf.Max(0f, span.x) + 0.3f) * (Mathf.Max(0f, span.y) + 0.3f) * (Mathf.Max(0f, span.z) + 0.3f));
            float volA = ((a.size.x + 0.3f) * (a.size.y + 0.3f) * (a.size.z + 0.3f));
            float volB = ((b.size.x + 0.3f) * (b.size.y + 0.3f) * (b.size.z + 0.3f));
            return shared / Mathf.Max(0.0001f, Mathf.Min(volA, volB));
        }

        /// <summary>
        /// Packs a cell coordinate into one dictionary key: x goes in the high 32 bits, z in the
        /// low 32. Casting z to uint stops a negative z from sign-extending over x. Key(1,-1) is
        /// 0x1_FFFFFFFF, which differs from Key(0,-1), 0xFFFFFFFF.
        /// </summary>
        private static long Key(int x, int z)
        {
            return ((long)x << 32) ^ (uint)z;
        }

        /// <summary>
        /// Adds the prop to every grid cell its bounds cover on X and Z; height is ignored. A prop
        /// covering more than 64 cells, say 9 by 8, goes into the huge list instead, and every grid
        /// query checks that list.
        /// </summary>
        private void Insert(KaijuWorld.Prop p)
        {
            int x0 = Mathf.FloorToInt(p.b.min.x / Cell);
            int x1 = Mathf.FloorToInt(p.b.max.x / Cell);
            int z0 = Mathf.FloorToInt(p.b.min.z / Cell);
            int z1 = Mathf.FloorToInt(p.b.max.z / Cell);
            if ((x1 - x0 + 1) * (z1 - z0 + 1) > 64)
            {
                huge.Add(p);
                return;
            }
            for (int i = x0; i <= x1; i++)
            {
                for (int j = z0; j <= z1; j++)
                {
                    long key = Key(i, j);
                    List<KaijuWorld.Prop> list;
                    if (!grid.TryGetValue(key, out list))
                    {
                        list = new List<KaijuWorld.Prop>(4);
                        grid[key] = list;
                    }
                    list.Add(p);
                }
            }
        }

        private void Query(Bounds q, List<KaijuWorld.Prop> into)
        {
            // Gives this query a new stamp so that Take adds a prop at most once, even when the
            // prop sits in several cells.
            stampNow++;
            int x0 = Mathf.FloorToInt(q.min.x / Cell);
            int x1 = Mathf.FloorToInt(q.max.x / Cell);
            int z0 = Mathf.FloorToInt(q.min.z / Cell);
            int z1 = Mathf.FloorToInt(q.max.z / Cell);
            // A query box covering more than 400 cells scans the props list directly. That branch
            // does not visit the grid or the huge list.
            if ((x1 - x0 + 1) * (z1 - z0 + 1) > 400)
            {
                for (int i = 0; i < props.Count; i++)
                {
                    Take(props[i], q, into);
                }
                return;
            }
            for (int j = x0; j <= x1; j++)
            {
                for (int k = z0; k <= z1; k++)
                {
                    List<KaijuWorld.Prop> list;
                    if (grid.TryGetValue(Key(j, k), out list))
                    {
                        for (int l = 0; l < list.Count; l++)
                        {
                            Take(list[l], q, into);
                        }
                    }
                }
            }
            for (int m = 0; m < huge.Count; m++)
            {
                Take(huge[m], q, into);
            }
        }

        /// <summary>
        /// Adds the prop to the result when its bounds really intersect q, since grid cells only
        /// give a coarse match. A prop already taken in this query, or marked gone, is skipped. A
        /// prop whose renderer is null is marked gone for good.
        /// </summary>
        private void Take(KaijuWorld.Prop p, Bounds q, List<KaijuWorld.Prop> into)
        {
            if (p.stamp == stampNow || p.gone)
            {
                return;
            }
            p.stamp = stampNow;
            if (p.r == null)
            {
                p.gone = true;
                return;
            }
            if (p.b.Intersects(q))
            {
                into.Add(p);
            }
        }

        /// <summary>
        /// Blast impact. The hit radius is R = clamp(radius·0.42, 0.5, 40), so radius 10 gives R
        /// 4.2. A blast of force 9 or more can pair with a recent impact lying between 0.5R and 5R
        /// away and within 2R in height. The pair becomes a swipe from the earlier point to this
        /// one.
        /// </summary>
        internal static void Blast(Vector3 at, float radius, float force)
        {
            SpaceCrystal.Struck(at, at, radius * 0.5f, force, false);
            // While another impact is being handled, only the SpaceCrystal call above runs. This
            // stops nested Blast, Hit, Beam or Ram calls from re-entering DoHit.
            if (busy)
            {
                return;
            }
            KaijuWorld kaijuWorld = KaijuWorld.Ready();
            if (kaijuWorld == null)
            {
                return;
            }
            float R = Mathf.Clamp(radius * 0.42f, 0.5f, 40f);
            busy = true;
            try
            {
                float time = Time.time;
                // Drops impacts older than 0.35 s, so only near-simultaneous blasts can pair.
                for (int i = kaijuWorld.recent.Count - 1; i >= 0; i--)
                {
                    if (time - kaijuWorld.recent[i].time > 0.35f)
                    {
                        kaijuWorld.recent.RemoveAt(i);
                    }
                }
                Vector3 from = at;
                bool paired = false;
                if (force >= 9f)
                {
                    // Searches newest first and takes the first match. With R 4.2, an impact 8 m
                    // away qualifies, since 8 lies between 2.1 and 21.
                    for (int j = kaijuWorld.recent.Count - 1; j >= 0; j--)
                    {
                        KaijuWorld.Recent recent = kaijuWorld.recent[j];
                        float dist = Vector3.Distance(recent.at, at);
                        if (dist > 0.5f * R && dist < 5f * R && Mathf.Abs(recent.at.y - at.y) < 2f * R)
                        {
                            from = recent.at;
                            paired = true;
                            break;
                        }
                    }
                }
                // Every blast is recorded, weak ones included, so a later strong blast can pair
                // with it.
                kaijuWorld.recent.Add(new KaijuWorld.Recent
                {
                    at = at,
                    time = time,
                    R = R
                });
                if (paired)
                {
                    kaijuWorld.DoHit(from, at, R, force, KaijuWorld.Flat(at - from), Harm.Blunt, Blow.Swipe);
                }
                else
                {
                    // An unpaired blast hits a single point: a blast under force 9 counts as a
                    // Beam blow, a stronger one as a Crush.
                    kaijuWorld.DoHit(at, at, R, force, Vector3.zero, Harm.Blunt, (force < 9f) ? Blow.Beam : Blow.Crush);
                }
            }
            catch (Exception e)
            {
                KaijuWorld.Fail(e);
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Explosion. Frost maps to Ice harm, Water and Air to Blunt, and every other kind,
        /// Electric included, to Fire. Size 4 gives radius clamp(2.2, 0.5, 30) = 2.2 and power 4 +
        /// 8 = 12.
        /// </summary>
        internal static void Explode(Vector3 at, float size, BlastKind kind, Vector3 push)
        {
            Harm harm = ((kind != BlastKind.Frost) ? ((kind != BlastKind.Water) ? ((kind == BlastKind.Air) ? Harm.Blunt : Harm.Fire) : Harm.Blunt) : Harm.Ice);
            float radius = Mathf.Clamp(size * 0.55f, 0.5f, 30f);
            KaijuWorld.Hit(at, radius, 4f + 2f * size, push, harm, Blow.Blast);
            // Fire flames are spawned only for fire that is not Electric, and only while the world
            // is scanned, enabled and a battle is running. A failure here goes to Fail and does
            // not stop the hit already applied.
            if (harm == Harm.Fire && kind != BlastKind.Electric && inst != null && inst.scanned && On && Game.BattleRunning)
            {
                try
                {
                    inst.Flames(at, radius);
                }
                catch (Exception e)
                {
                    KaijuWorld.Fail(e);
                }
            }
        }

        /// <summary>
        /// Point impact: start and end of the hit segment are the same point. Press blows skip the
        /// SpaceCrystal notice but still reach DoHit.
        /// </summary>
        internal static void Hit(Vector3 at, float R, float power, Vector3 dir, Harm harm, Blow blow = Blow.Crush)
        {
            if (blow != Blow.Press)
            {
                SpaceCrystal.Struck(at, at, R, power, blow == Blow.Beam);
            }
            if (busy)
            {
                return;
            }
            KaijuWorld kaijuWorld = KaijuWorld.Ready();
            if (kaijuWorld == null)
            {
                return;
            }
            busy = true;
            try
            {
                kaijuWorld.DoHit(at, at, R, power, dir, harm, blow);
            }
            catch (Exception e)
            {
                KaijuWorld.Fail(e);
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Beam segment from a to b. The radius is clamp(width·0.6, 0.4, 12), so width 5 gives 3,
        /// and the power is fixed at 8.
        /// </summary>
        internal static void Beam(BeamStyle style, Vector3 a, Vector3 b, float width, int key)
        {
            SpaceCrystal.Struck(a, b, Mathf.Clamp(width * 0.6f, 0.4f, 12f), 8f, true);
            if (busy)
            {
                return;
            }
            KaijuWorld kaijuWorld = KaijuWorld.Ready();
            if (kaijuWorld == null)
            {
                return;
            }
            busy = true;
            try
            {
                float next;
                // Limits each beam key to one hit every 0.08 s. The early return still runs the
                // finally block, so busy is cleared.
                if (kaijuWorld.beamNext.TryGetValue(key, out next) && Time.time < next)
                {
                    return;
                }
                kaijuWorld.beamNext[key] = Time.time + 0.08f;
                float R = Mathf.Clamp(width * 0.6f, 0.4f, 12f);
                kaijuWorld.DoHit(a, b, R, 8f, (b - a).normalized, (style == BeamStyle.Frost) ? Harm.Ice : Harm.Fire, Blow.Beam);
                Vector3 ground;
                Vector3 normal;
                // One beam tick in four leaves a burn patch, and only when a floor lies within
                // R*2+2 below a point R+1 above the beam end.
                if (style != BeamStyle.Frost && UnityEngine.Random.value < 0.25f && KaijuTerrain.Floor(b + Vector3.up * (R + 1f), R * 2f + 2f, out ground, out normal))
                {
                    // The burn sits 0.1 above the floor point found. Its size is 80% of R, clamped
                    // to 0.5 to 3, and the value passed after it is random between 4 and 8.
                    kaijuWorld.AddBurn(ground + Vector3.up * 0.1f, Mathf.Clamp(R * 0.8f, 0.5f, 3f), UnityEngine.Random.Range(4f, 8f), null);
                }
            }
            catch (Exception e)
            {
                KaijuWorld.Fail(e);
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Handles a moving body's collision with a world collider. A true result tells the caller
        /// the collider was taken over by the breaking logic. False means the collision is left
        /// alone: the collider is unknown, not yet shown as voxels, or strain was refused, or it
        /// was just handed to a freshly shown vox.
        /// </summary>
        internal static bool Ram(RaycastHit h, Vector3 basePoint, Vector3 delta, float dt, float radius, float height)
        {
            if (h.collider == null || busy)
            {
                return false;
            }
            KaijuWorld kaijuWorld = KaijuWorld.Ready();
            if (kaijuWorld == null)
            {
                return false;
            }
            int instanceID = h.collider.GetInstanceID();
            KaijuWorld.Solid solid;
            KaijuWorld.Struct st;
            // Either the collider belongs to no Solid or its Solid is already switched off. The
            // hit then counts only if the collider belongs to a vox that is shown.
            if (!kaijuWorld.solidOf.TryGetValue(instanceID, out solid) || solid.off)
            {
                KaijuWorld.Vox vox;
                if (!kaijuWorld.colVox.TryGetValue(instanceID, out vox) || !vox.shown)
                {
                    return false;
                }
                // Horizontal speed of the move. A dt at or below 1e-5 gives 0 rather than a huge
                // value.
                float speed = ((dt > 1E-05f) ? (new Vector2(delta.x, delta.z).magnitude / dt) : 0f);
                if (!kaijuWorld.Strain(vox.st, h.point, KaijuWorld.Flat(delta), speed, Time.deltaTime))
                {
                    return false;
                }
                // Vox damage from ramming runs at most every 0.1 s per vox. Calls in between still
                // return true because Strain accepted the contact.
                if (Time.time >= vox.ramT)
                {
                    vox.ramT = Time.time + 0.1f;
                    busy = true;
                    try
                    {
                        kaijuWorld.DoRamVox(vox, h, basePoint, delta, dt, radius, height);
                    }
                    catch (Exception e)
                    {
                        KaijuWorld.Fail(e);
                    }
                    finally
                    {
                        busy = false;
                    }
                }
                return true;
            }
            st = ((solid.props.Count > 0) ? solid.props[0].st : null);
            // Gives a non-tree structure a chance to become voxels before it is rammed flat. At
            // most two Finish captures run per frame, and only if more than 1.5 s have passed
            // since gaveT. If the vox ends up ready it is shown and false returned, leaving the
            // solid on.
            if (st != null && !st.tree && !st.failed && kaijuWorld.frameCaptures < 2 && Time.time - st.gaveT > 1.5f)
            {
                busy = true;
                try
                {
                    if (st.vox == null || !st.vox.ready)
                    {
                        kaijuWorld.frameCaptures++;
                        kaijuWorld.Finish(st);
                    }
                    if (st.vox != null && st.vox.ready)
                    {
                        kaijuWorld.Show(st.vox);
                        return false;
                    }
                }
                catch (Exception e2)
                {
                    KaijuWorld.Fail(e2);
                }
                finally
                {
                    busy = false;
                }
            }
            busy = true;
            try
            {
                // The intact-solid path. The struck props take damage, then Off disables the
                // collider even if DoRam threw, so the body passes through.
                kaijuWorld.DoRam(solid, h, basePoint, delta, dt, radius, height);
            }
            catch (Exception e3)
            {
                KaijuWorld.Fail(e3);
            }
            finally
            {
                busy = false;
            }
            kaijuWorld.Off(solid);
            return true;
        }

        /// <summary>
        /// True only while the world is scanned and enabled, and the break-through setting is
        /// missing or on. The collider must also belong to a live Solid or have a vox entry. Unlike
        /// Ram, a vox entry counts here whether or not it is shown.
        /// </summary>
        internal static bool Breakable(Collider c)
        {
            if (c == null || inst == null || !inst.scanned || !KaijuWorld.On)
            {
                return false;
            }
            ConfigEntry<bool> wdBreakThrough = Plugin.WdBreakThrough;
            if (wdBreakThrough != null && !wdBreakThrough.Value)
            {
                return false;
            }
            int instanceID = c.GetInstanceID();
            KaijuWorld.Solid solid;
            return (inst.solidOf.TryGetValue(instanceID, out solid) && !solid.off) || inst.colVox.ContainsKey(instanceID);
        }

        /// <summary>
        /// Core hit along the segment a→b with radius R. Bounds.Expand grows the size, so 3.2R pads
        /// the query box by 1.6R on each side. Each prop's distance is measured from its bounds to
        /// the point on the segment nearest its center, and is 0 when that point lies inside the
        /// bounds.
        /// </summary>
        private void DoHit(Vector3 a, Vector3 b, float R, float power, Vector3 dir, Harm harm, Blow blow)
        {
            Bounds q = new Bounds(a, Vector3.zero);
            q.Encapsulate(b);
            q.Expand(R * 3.2f);
            near.Clear();
            Query(q, near);
            hitStampNow++;
            Vector3 blowDir = KaijuWorld.Flat(dir);
            for (int i = 0; i < near.Count; i++)
            {
                KaijuWorld.Prop prop = near[i];
                if (prop.gone)
                {
                    continue;
                }
                Vector3 nearest = KaijuWorld.Closest(a, b, prop.b.center);
                float dist = Mathf.Sqrt(prop.b.SqrDistance(nearest));
                Vector3 push = KaijuWorld.Flat(prop.b.center - nearest);
                // When the prop's center is on the segment there is no outward direction. The
                // blow's direction is used, or a random horizontal one if the blow has none.
                if (push.sqrMagnitude < 0.0001f)
                {
                    push = ((blowDir.sqrMagnitude > 0.0001f) ? blowDir : KaijuWorld.Flat(UnityEngine.Random.insideUnitSphere));
                }
                // Trees not yet shown as voxels topple when within 1.5R. Swipes and beams lay them
                // along the blow, other blows push them outward. Fire within R ignites them. The
                // strength is 0.4 + 0.04·power, so power 8 gives 0.72.
                if (prop.tree && (prop.st == null || prop.st.vox == null || !prop.st.vox.shown))
                {
                    if (!(dist < R * 1.5f))
                    {
                        continue;
                    }
                    Vector3 lean = (blow == Blow.Swipe || blow == Blow.Beam) ? blowDir : push;
                    Vector3 fall = ((lean.sqrMagnitude > 0.0001f) ? lean : push);
                    Topple(prop, fall, harm == Harm.Fire && dist < R, 0.4f + 0.04f * power);
                }
                else if (dist <= R)
                {
                    // A prop with no structure pops loose. Props that share a structure strike it
                    // only once per hit, through hitStamp. Blasts strike with no direction, and
                    // Crush blows are scaled by 0.65.
                    if (prop.st == null)
                    {
                        Pop(prop, nearest, push, power, harm);
                    }
                    else if (prop.st.hitStamp != hitStampNow)
                    {
                        prop.st.hitStamp = hitStampNow;
                        Strike(prop.st, a, b, R, power, ((blow == Blow.Blast) ? Vector3.zero : ((blowDir.sqrMagnitude > 0.0001f) ? dir : push)), harm, blow, (blow == Blow.Crush) ? 0.65f : 1f);
                    }
                }
            }
            // Terrain effects need the world enabled and the terrain setting missing or on. A beam
            // scorches and trenches along its whole line. Other blows mark the terrain at the end
            // point b, and then leave a footprint for Press or a crater for anything else.
            if (!KaijuWorld.On)
            {
                return;
            }
            ConfigEntry<bool> wdTerrain = Plugin.WdTerrain;
            if (wdTerrain != null && !wdTerrain.Value)
            {
                return;
            }
            if (blow == Blow.Beam)
            {
                TerrainLine(a, b, R, blowDir, harm);
                Trench(a, b, R, blowDir);
                return;
            }
            TerrainHit(b, R, power, blowDir, harm, blow);
            if (blow == Blow.Press)
            {
                Footprint(b, R, power);
                return;
            }
            Crater(b, R, power, blowDir, blow);
        }

        /// <summary>
        /// Rams every prop of one Solid. The direction falls back from the horizontal move to the
        /// surface's inward normal, then to world forward. The hit capsule starts 0.3·radius above
        /// the base, 0.4·radius past the contact, and rises by height. Power is 4 + speed, so speed
        /// 6 gives 10.
        /// </summary>
        private void DoRam(KaijuWorld.Solid s, RaycastHit h, Vector3 basePoint, Vector3 delta, float dt, float radius, float height)
        {
            Vector3 dir = KaijuWorld.Flat(delta);
            float magnitude = new Vector2(delta.x, delta.z).magnitude;
            float speed = ((dt > 1E-05f) ? (magnitude / dt) : 0f);
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = KaijuWorld.Flat(-h.normal);
            }
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = Vector3.forward;
            }
            Vector3 a = new Vector3(h.point.x, basePoint.y + radius * 0.3f, h.point.z) + dir * (radius * 0.4f);
            Vector3 b = a + Vector3.up * height;
            hitStampNow++;
            // Iterates a copy, so the loop is unaffected if s.props changes while props are
            // toppled, popped or struck.
            List<KaijuWorld.Prop> list = new List<KaijuWorld.Prop>(s.props);
            for (int i = 0; i < list.Count; i++)
            {
                KaijuWorld.Prop prop = list[i];
                if (prop.gone)
                {
                    continue;
                }
                if (prop.tree && (prop.st == null || prop.st.vox == null || !prop.st.vox.shown))
                {
                    Topple(prop, dir, false, 0.5f + 0.05f * speed);
                }
                else if (prop.st == null)
                {
                    Pop(prop, h.point, dir, 3f + speed, Harm.Blunt);
                }
                else if (prop.st.hitStamp != hitStampNow)
                {
                    prop.st.hitStamp = hitStampNow;
                    Strike(prop.st, a, b, radius * 1.35f, 4f + speed, dir, Harm.Blunt, Blow.Crush, 1f);
                }
            }
            RamFx(h.point, dir, speed, height);
        }

        /// <summary>
        /// Same direction fallback and capsule as DoRam, pushed 0.5·radius past the contact, but
        /// damages the vox directly instead of its props.
        /// </summary>
        private void DoRamVox(KaijuWorld.Vox x, RaycastHit h, Vector3 basePoint, Vector3 delta, float dt, float radius, float height)
        {
            Vector3 dir = KaijuWorld.Flat(delta);
            float magnitude = new Vector2(delta.x, delta.z).magnitude;
            float speed = ((dt > 1E-05f) ? (magnitude / dt) : 0f);
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = KaijuWorld.Flat(-h.normal);
            }
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = Vector3.forward;
            }
            Vector3 a = new Vector3(h.point.x, basePoint.y + radius * 0.3f, h.point.z) + dir * (radius * 0.5f);
            Vector3 b = a + Vector3.up * height;
            Damage(x, a, b, radius * 1.35f, 4f + speed, dir, Harm.Blunt, Blow.Crush, 1f);
            RamFx(h.point, dir, speed, height);
        }

        /// <summary>
        /// Terrain effects of one giant body per Crush tick: c is its aim point, f its foot, g its
        /// girth, and last its previous aim point or zero.
        /// </summary>
        private void Body(UnitRef u, Vector3 c, Vector3 f, float g, Vector3 vel, Vector3 last)
        {
            if (!KaijuWorld.On)
            {
                return;
            }
            ConfigEntry<bool> wdTerrain = Plugin.WdTerrain;
            if (wdTerrain != null && !wdTerrain.Value)
            {
                return;
            }
            // Caps the tracked bodies by clearing all 64+ entries at once. Cleared bodies start
            // over with fresh stand heights.
            if (tracks.Count > 64)
            {
                tracks.Clear();
            }
            KaijuWorld.BodyTrack bodyTrack;
            if (!tracks.TryGetValue(u, out bodyTrack))
            {
                // A new track puts carveAt 1000 above the body, so the first distance check in
                // Crush always triggers a carve.
                bodyTrack = new KaijuWorld.BodyTrack
                {
                    carveAt = c + Vector3.up * 1000f
                };
                tracks[u] = bodyTrack;
            }
            float height = c.y - f.y;
            // standH is a running maximum of height that decays 0.5% per call and never drops
            // below half the girth.
            bodyTrack.standH = Mathf.Max(new float[]
            {
                height,
                bodyTrack.standH * 0.995f,
                0.5f * g
            });
            // A body counts as lying when its height is under 55% of standH and under 1.6 girths.
            // With g 2 and standH 5, a height of 2.5 is lying, since 2.5 < 2.75 and 2.5 < 3.2.
            bool lying = height < 0.55f * bodyTrack.standH && height < 1.6f * g;
            float speed = new Vector2(vel.x, vel.z).magnitude;
            // A lying body moving faster than 2.5 gouges from its last to its current position at
            // foot level. A zero last means there was no previous sample. The depth is
            // clamp(0.025·speed·g, 0.1, 0.35·g).
            if (lying && speed > 2.5f && last != Vector3.zero)
            {
                Vector3 a = new Vector3(last.x, f.y, last.z);
                Vector3 b = new Vector3(c.x, f.y, c.z);
                Gouge(a, b, 0.75f * g, Mathf.Clamp(0.025f * speed * g, 0.1f, 0.35f * g), KaijuWorld.Flat(vel));
            }
            // Landing check. airborne and vy still hold the previous tick's values, which they get
            // at the end of this method. The body lands when it had been falling faster than 11
            // and is now nearly stopped and low again. The crater power is the fall speed clamped
            // to 12 to 24.
            if (bodyTrack.airborne && vel.y > -3f && height < 1.4f * bodyTrack.standH && bodyTrack.vy < -11f)
            {
                Crater(new Vector3(c.x, f.y, c.z), 1.8f * g, Mathf.Clamp(-bodyTrack.vy, 12f, 24f), KaijuWorld.Flat(vel), Blow.Crush);
                Vector3 at;
                Vector3 normal;
                if (KaijuTerrain.Floor(c, height + 3f * g, out at, out normal))
                {
                    DustRing(at, 2.2f * g, Vfx.Dust(at), 12);
                }
                ShakeAt(c, Mathf.Clamp(-bodyTrack.vy * 0.03f, 0.2f, 0.8f));
            }
            bodyTrack.airborne = vel.y < -6f && height > 1.4f * bodyTrack.standH;
            bodyTrack.vy = vel.y;
        }

        /// <summary>
        /// Runs at most every 0.1 s and uses the whole elapsed time for velocities. It collects
        /// giant positions, drives Body, and carves a capsule around each giant through nearby
        /// props.
        /// </summary>
        private void Crush(float dt)
        {
            this.crushT += dt;
            if (this.crushT < 0.1f)
            {
                return;
            }
            float elapsed = this.crushT;
            this.crushT = 0f;
            if (this.lastAt.Count > 64)
            {
                this.lastAt.Clear();
            }
            this.giants.Clear();
            List<UnitRef> units = Game.Units;
            for (int i = 0; i < units.Count; i++)
            {
                UnitRef unitRef = units[i];
                if (unitRef != null && unitRef.unit != null && unitRef.go != null && unitRef.Giant)
                {
                    Vector3 aim = Behemoth.Aim(unitRef);
                    Vector3 foot = Behemoth.Foot(unitRef);
                    this.giants.Add(aim);
                    float girth = KaijuOps.Girth(unitRef);
                    Vector3 prev;
                    // Velocity comes from the aim point's displacement since the last tick. It is
                    // zero on first sight, and it is zeroed above 60 (3600 = 60²) to ignore
                    // teleports.
                    Vector3 vel = (this.lastAt.TryGetValue(unitRef, out prev) ? ((aim - prev) / Mathf.Max(elapsed, 0.001f)) : Vector3.zero);
                    this.lastAt[unitRef] = aim;
                    if (vel.sqrMagnitude > 3600f)
                    {
                        vel = Vector3.zero;
                    }
                    this.Body(unitRef, aim, foot, girth, vel, prev);
                    KaijuWorld.BodyTrack bodyTrack;
                    // Body returns before creating a track when terrain is off, so the track is
                    // created here as well.
                    if (!this.tracks.TryGetValue(unitRef, out bodyTrack))
                    {
                        bodyTrack = new KaijuWorld.BodyTrack
                        {
                            carveAt = aim + Vector3.up * 1000f
                        };
                        this.tracks[unitRef] = bodyTrack;
                    }
                    // Carving happens once the body has moved more than 0.3 girth (0.09·g² is that
                    // distance squared), or every 0.6 s.
                    if ((aim - bodyTrack.carveAt).sqrMagnitude > 0.09f * girth * girth || Time.time - bodyTrack.carveT > 0.6f)
                    {
                        bodyTrack.carveAt = aim;
                        bodyTrack.carveT = Time.time;
                        float radius = 0.8f * girth;
                        // The capsule starts 0.6 girth above the lower of foot and aim and ends
                        // 0.9 girth above aim. The top is clamped so it never sits below the
                        // bottom.
                        Vector3 bottom = new Vector3(aim.x, Mathf.Min(foot.y, aim.y) + 0.6f * girth, aim.z);
                        Vector3 top = aim + Vector3.up * (0.9f * girth);
                        if (top.y < bottom.y)
                        {
                            top = bottom;
                        }
                        Bounds bounds = new Bounds(bottom, Vector3.zero);
                        bounds.Encapsulate(top);
                        bounds.Expand(2f * radius);
                        this.near.Clear();
                        this.Query(bounds, this.near);
                        this.hitStampNow++;
                        for (int j = 0; j < this.near.Count; j++)
                        {
                            KaijuWorld.Prop prop = this.near[j];
                            if (!prop.gone)
                            {
                                Vector3 p = KaijuWorld.Closest(bottom, top, prop.b.center);
                                // A prop is touched when its bounds lie within radius of the
                                // capsule axis point nearest its center. It must also reach up to
                                // within 0.2·radius of the capsule bottom, or be no larger than
                                // radius.
                                if (prop.b.SqrDistance(p) <= radius * radius && (prop.b.max.y >= bottom.y - 0.2f * radius || prop.size <= radius))
                                {
                                    this.Touch(prop, bottom, top, radius, vel);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes along the body's velocity when moving faster than 0.3, otherwise away from the
        /// capsule bottom. Trees topple with 0.3 + 0.06·speed, and loose props pop with 2.5 +
        /// 0.8·speed.
        /// </summary>
        private void Touch(KaijuWorld.Prop p, Vector3 a, Vector3 b, float radius, Vector3 vel)
        {
            float speed = vel.magnitude;
            Vector3 push = ((speed > 0.3f) ? KaijuWorld.Flat(vel) : KaijuWorld.Flat(p.b.center - a));
            if (push.sqrMagnitude < 0.0001f)
            {
                push = KaijuWorld.Flat(UnityEngine.Random.insideUnitSphere);
            }
            if (p.tree && (p.st == null || p.st.vox == null || !p.st.vox.shown))
            {
                Topple(p, push, false, 0.3f + 0.06f * speed);
                return;
            }
            if (p.st == null)
            {
                Pop(p, a, push, 2.5f + 0.8f * speed, Harm.Blunt);
                return;
            }
            // A structure is struck once per carve pass, and each prop can strike it at most every
            // 0.15 s.
            if (p.st.hitStamp == hitStampNow || Time.time < p.touchT)
            {
                return;
            }
            p.st.hitStamp = hitStampNow;
            p.touchT = Time.time + 0.15f;
            Strike(p.st, a, b, radius, 2.5f + speed, push, Harm.Blunt, Blow.Crush, 1f);
        }

        /// <summary>
        /// Puts the scene back: hidden renderers, disabled colliders and LOD groups are re-enabled
        /// and recorded poses reapplied. Created objects and assets are destroyed, and original
        /// terrain data goes back on each swapped terrain and its collider. All caches are then
        /// cleared and scanned and dirty reset.
        /// </summary>
        private void Restore()
        {
            prepIt = null;
            prepVox = null;
            RestoreLeaves();
            for (int i = 0; i < hidR.Count; i++)
            {
                if (hidR[i] != null)
                {
                    hidR[i].enabled = true;
                }
            }
            for (int j = 0; j < offC.Count; j++)
            {
                if (offC[j] != null)
                {
                    offC[j].enabled = true;
                }
            }
            for (int k = 0; k < offL.Count; k++)
            {
                if (offL[k] != null)
                {
                    offL[k].enabled = true;
                }
            }
            // Poses are reapplied newest first. Posed records each transform only once, so each
            // one returns to its first recorded state.
            for (int l = poses.Count - 1; l >= 0; l--)
            {
                KaijuWorld.Pose pose = poses[l];
                if (!(pose.t == null))
                {
                    pose.t.position = pose.p;
                    pose.t.rotation = pose.r;
                    pose.t.localScale = pose.s;
                }
            }
            for (int m = 0; m < made.Count; m++)
            {
                if (made[m] != null)
                {
                    UnityEngine.Object.Destroy(made[m]);
                }
            }
            for (int n = 0; n < madeAssets.Count; n++)
            {
                if (madeAssets[n] != null)
                {
                    UnityEngine.Object.Destroy(madeAssets[n]);
                }
            }
            for (int i = 0; i < swaps.Count; i++)
            {
                KaijuWorld.Swap swap = swaps[i];
                if (swap.t != null)
                {
                    swap.t.terrainData = swap.orig;
                    TerrainCollider component = swap.t.GetComponent<TerrainCollider>();
                    if (component != null)
                    {
                        component.terrainData = swap.orig;
                    }
                }
                if (swap.clone != null)
                {
                    UnityEngine.Object.Destroy(swap.clone);
                }
            }
            hidR.Clear();
            offC.Clear();
            offL.Clear();
            poses.Clear();
            posed.Clear();
            made.Clear();
            madeAssets.Clear();
            swaps.Clear();
            flying.Clear();
            rubble.Clear();
            pool.Clear();
            shatterQ.Clear();
            impacts.Clear();
            heaps.Clear();
            slabs.Clear();
            grounds.Clear();
            groundOf.Clear();
            colVox.Clear();
            regrounds.Clear();
            cracks.Clear();
            slabSites.Clear();
            scarSites.Clear();
            groundIt = null;
            groundPrep = null;
            movers.Clear();
            burns.Clear();
            pending.Clear();
            voxes.Clear();
            props.Clear();
            structs.Clear();
            grid.Clear();
            huge.Clear();
            solidOf.Clear();
            beamNext.Clear();
            lastAt.Clear();
            recent.Clear();
            tracks.Clear();
            pushLast.Clear();
            failing.Clear();
            scanned = false;
            dirty = false;
        }

        /// <summary>
        /// Only renderers that were enabled are disabled and recorded, so Restore never turns on
        /// one that started off.
        /// </summary>
        private void Hide(Renderer r)
        {
            if (r == null || !r.enabled)
            {
                return;
            }
            r.enabled = false;
            hidR.Add(r);
            dirty = true;
        }

        /// <summary>
        /// Hides the prop's renderer and its other LOD renderers, then disables its LOD group and
        /// records it for Restore.
        /// </summary>
        private void HideAll(KaijuWorld.Prop p)
        {
            Hide(p.r);
            if (p.lodOthers != null)
            {
                for (int i = 0; i < p.lodOthers.Length; i++)
                {
                    Hide(p.lodOthers[i]);
                }
            }
            if (p.lod != null && p.lod.enabled)
            {
                p.lod.enabled = false;
                offL.Add(p.lod);
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a transform already recorded, so a later call cannot
        /// overwrite its original pose.
        /// </summary>
        private void Posed(Transform t)
        {
            if (t == null || !posed.Add(t))
            {
                return;
            }
            poses.Add(new KaijuWorld.Pose
            {
                t = t,
                p = t.position,
                r = t.rotation,
                s = t.localScale
            });
            dirty = true;
        }

        /// <summary>
        /// Idempotent through s.off. The collider is recorded only if this call disabled it.
        /// </summary>
        private void Off(KaijuWorld.Solid s)
        {
            if (s.off)
            {
                return;
            }
            s.off = true;
            if (s.c != null && s.c.enabled)
            {
                s.c.enabled = false;
                offC.Add(s.c);
            }
            dirty = true;
        }

        /// <summary>
        /// Past 6000 entries, destroyed objects (Unity null) are pruned. The list can stay above
        /// 6000 if all are alive.
        /// </summary>
        private void Track(GameObject go)
        {
            made.Add(go);
            dirty = true;
            if (made.Count > 6000)
            {
                made.RemoveAll((GameObject x) => x == null);
            }
        }

        /// <summary>
        /// Same pruning at 8000. Unlike Track, this does not set dirty.
        /// </summary>
        private void TrackAsset(UnityEngine.Object o)
        {
            madeAssets.Add(o);
            if (madeAssets.Count > 8000)
            {
                madeAssets.RemoveAll((UnityEngine.Object x) => x == null);
            }
        }

        /// <summary>
        /// Horizontal unit vector, or zero when the horizontal part is under 1e-5. (3,5,4) becomes
        /// (0.6,0,0.8).
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            float magnitude = v.magnitude;
            if (!(magnitude > 1E-05f))
            {
                return Vector3.zero;
            }
            return v / magnitude;
        }

        /// <summary>
        /// Point on segment a→b nearest p, with t clamped to 0..1. For a=(0,0,0), b=(10,0,0) and
        /// p=(4,3,0), t is 0.4 and the result (4,0,0). A segment shorter than 1e-4 returns a.
        /// </summary>
        private static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float sqrMagnitude = ab.sqrMagnitude;
            if (sqrMagnitude < 1E-08f)
            {
                return a;
            }
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / sqrMagnitude);
        }

        /// <summary>
        /// Distance from p to segment a→b: 3 for the example above.
        /// </summary>
        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            return (p - KaijuWorld.Closest(a, b, p)).magnitude;
        }
    }
}
