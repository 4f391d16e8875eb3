/*
 * Runs the creature's knocked-down and seized states as coroutines, builds its procedural meshes
 * and assembles them into a transform hierarchy, and steps its limbs. A knockdown starts from
 * SeizeEnd or from the end of Fall. It eases the body into a side-lying pose, applies a single
 * landing slam and then drives a ground slide that carves trenches and damages foes. Seizing runs
 * in order: SeizeBy claims the creature, SeizedPose is called repeatedly to hold it against the
 * captor's chest, and SeizeEnd or SeizeDrop releases it. The seized and falling flags make any
 * call that arrives out of order return without effect. The static mesh builders are used by
 * BuildModel, and Seg and StepLimb pose the resulting parts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        private IEnumerator Down(Vector3 away, float slideSpeed, float seconds, bool quiet = false)
        {
            // The knockdown is shorter while RegenOn is set; for example, 3 seconds becomes 1.95
            // seconds.
            downT = seconds * (RegenOn ? 0.65f : 1f);
            firedLying = false;
            // side is -1 when the push points against the body's right axis. It mirrors the roll
            // so the body falls toward the push.
            float side = Vector3.Dot(away, right) < 0f ? -1f : 1f;
            downSide = side;
            altWant = 0f;
            altRate = 8f;
            calls.Play(KaijuCue.GodzillaPain, headPos);
            float t = 0f;
            float slide = slideSpeed * S;
            float puff = 0f;
            float cut = 0f;
            // A quiet knockdown starts as already landed, so it skips the landing slam. Fall uses
            // this because it has already dealt its own impact.
            bool landed = quiet;
            // Holds the ids of foes already hurt during this knockdown, so the landing and the
            // slide each hit a given foe at most once.
            var done = new HashSet<int>();
            while (downT > 0f)
            {
                float dt = Time.deltaTime;
                t += dt;
                downT -= dt;
                // K ramps from 0 to 1 over the first 0.45 s. A multiplies K by Fx.SS of the
                // remaining time over the last 0.9 s. At t = 0.225 with 2 s left, K is 0.5, so the
                // roll is 41 degrees scaled by that Fx.SS value.
                float K = Mathf.Clamp01(t / 0.45f);
                float A = K * Fx.SS(0f, 1f, Mathf.Clamp01(downT / 0.9f));
                roll = -side * 82f * A;
                crouch = 1.9f * A;
                pitchAdd = -38f * A;
                stride = Vector3.zero;
                // Landing, the lying shot and the slide only run once the body is near the ground
                // and the 0.45 s ramp has finished.
                if (alt < 0.6f * S && K >= 1f)
                {
                    if (landed == false)
                    {
                        landed = true;
                        SlamFx(OnGround(pos + right * (side * 2f * S)), 0.9f, false);
                        var near = Gather(pos, 5.5f * S);
                        for (int i = 0; i < near.Count; i++)
                        {
                            UnitRef f = near[i];
                            if (!Titan(f))
                            {
                                Vector3 d = f.Center - pos;
                                d.y = 0f;
                                done.Add(f.id);
                                // Knockback points horizontally away from the body. A foe standing
                                // on the body's own spot has no direction, so it is pushed along
                                // the knockdown direction instead.
                                Hurt(f, 180f, (d.sqrMagnitude > 0.0001f ? d.normalized : away) * 13f + Vector3.up * 11f);
                                Crater.Track(f, FoeSize(f));
                            }
                        }
                    }

                    // The shot fires at most once per knockdown. It needs at least 0.9 s spent
                    // down, a nearly stopped slide, a full charge, more than 1 s still left, and
                    // an aim found by LyingAim.
                    if (firedLying == false && t > 0.9f && slide < 2f * S && rayCharge >= 1f && downT > 1f && LyingAim(out Vector3 a, out UnitRef aim))
                    {
                        firedLying = true;
                        lyingFire = true;
                        float keep = downT;
                        // The Ray coroutine is stepped inline, so this loop pauses while the beam
                        // fires. Each frame reapplies the full lying pose, because the eased pose
                        // is not updated during the shot.
                        for (IEnumerator r = Ray(a, aim, true); r.MoveNext();)
                        {
                            roll = -side * 82f;
                            crouch = 1.9f;
                            pitchAdd = -38f;
                            yield return null;
                        }

                        lyingFire = false;
                        headBusy = false;
                        // Restores the remaining time saved before the shot, so time spent firing
                        // is not taken from the knockdown. The 0.9 floor keeps room for the full
                        // ease-out.
                        downT = Mathf.Max(keep, 0.9f);
                    }

                    // The slide loses 8*S per second while grounded. With slideSpeed 10 and S = 1,
                    // it takes 1.25 s to stop.
                    slide = Mathf.MoveTowards(slide, 0f, 8f * S * dt);
                    if (slide > 0.2f)
                    {
                        Vector3 next = pos + away * (slide * dt);
                        // The move only happens if ground 2*S beyond the new position can be stood
                        // on. Otherwise the slide stops dead instead of pushing past the edge.
                        if (CanStand(next + away * (2f * S)))
                        {
                            pos = new Vector3(next.x, pos.y, next.z);
                        }
                        else
                        {
                            slide = 0f;
                        }

                        // cut adds up the distance slid. A trench is dug behind the body for every
                        // 1.4*S travelled.
                        cut += slide * dt;
                        if (cut > 1.4f * S)
                        {
                            cut = 0f;
                            Trench(OnGround(pos - away * (1.5f * S)), away);
                        }

                        puff -= dt;
                        if (puff <= 0f)
                        {
                            puff = 0.05f;
                            Vector3 ps = OnGround(pos + Random.insideUnitSphere * (3.5f * S));
                            Fx3D.DustPuff(ps + Vector3.up * 0.3f, 2.2f * S);
                            Fx3D.Pebbles(ps + Vector3.up * 0.1f, away, 3, 7f, S);
                            Fx.Blast(pos, 5f * S, 5f);
                            ScreenFx.Shake(0.35f, 0.1f);
                        }

                        // Foes are swept from a point 2*S ahead of the body in the slide
                        // direction, within 4.5*S horizontally.
                        Vector3 half = pos + away * (2f * S);
                        for (int i = 0; i < foes.Count; i++)
                        {
                            UnitRef f = foes[i];
                            if (f.unit != null && !Titan(f) && done.Contains(f.id) == false && Flat(f.Center, half) <= 4.5f * S)
                            {
                                done.Add(f.id);
                                Hurt(f, 150f, away * 13f + Vector3.up * 9f);
                                Crater.Track(f, FoeSize(f));
                            }
                        }
                    }
                }

                yield return null;
            }

            downT = 0f;
            roll = 0f;
            // The exit crouch is 0.8 rather than 0, so the body recovers from a half crouch during
            // the roar and the 0.5 s wait.
            crouch = 0.8f;
            Roar(0.7f);
            RisingRoar();
            for (IEnumerator w = Wait(0.5f); w.MoveNext();)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Spawns a ground gash at a point, with cracks, a scorch, throttled blood, and dust and
        /// rocks thrown to both sides of the travel direction.
        /// </summary>
        private void Trench(Vector3 at, Vector3 along)
        {
            Vector3 n;
            Vector3 g = Fx.Ground(at + Vector3.up * 2f, 30f, out n);
            // lat is the horizontal perpendicular to the travel direction, which gives the two
            // flanks of the trench.
            Vector3 lat = Vector3.Cross(Vector3.up, along);
            Fx.GroundCrack(g, n, 2.6f * S);
            Fx.Scorch(g, n, 1.8f * S);
            // nextImpactBlood limits the blood to one splash per 0.28 s, however often trenches
            // are dug.
            if (Time.time >= nextImpactBlood)
            {
                nextImpactBlood = Time.time + 0.28f;
                Blood(g, n, S, 5, g.y);
            }

            // side takes only the values -1 and +1, mirroring the puff and rock on each flank.
            // Rocks also carry a 3-unit push along the trench.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 c = g + lat * (side * 1.6f * S);
                Fx3D.Puff(c + Vector3.up * 0.4f, lat * (side * 3f) + Vector3.up * 3f, 1f * S, 2.6f * S, 0.9f, BePal.Dust, BePal.DustDark);
                HyRock.Launch(this, g + lat * (side * 1.2f * S) + Vector3.up * 0.4f, lat * (side * Random.Range(3f, 7f)) + Vector3.up * Random.Range(5f, 9f) + along * 3f, Random.Range(0.3f, 0.7f) * S, 0f);
            }
        }

        /// <summary>
        /// Gives a neck segment and radius: from 0.6*S behind NeckBase along bAxis up to the head,
        /// with radius 0.85*S.
        /// </summary>
        internal void NeckAxis(out Vector3 lo, out Vector3 hi, out float rad)
        {
            lo = NeckBase - bAxis * (0.6f * S);
            hi = headPos;
            rad = 0.85f * S;
        }

        /// <summary>
        /// Tries to put the creature under a seize and returns whether it worked. It refuses when
        /// not fighting, when already seized, when Steady, or when Combat.May denies it. The
        /// current action is interrupted before the seized state and the Seize binding are set.
        /// </summary>
        internal bool SeizeBy()
        {
            if (Fighting == false || seized || Steady)
            {
                return false;
            }

            if (Combat.May(u) == false)
            {
                return false;
            }

            Interrupt();
            seized = true;
            seizedAt = Time.time;
            busy = true;
            Combat.Bind(u, Combat.Kind.Seize);
            return true;
        }

        /// <summary>
        /// Holds the body to a captor's chest each time it is called. The call refreshes seizedAt,
        /// places the body 1.4*S behind the chest along fwd, and sets altitude to the chest height
        /// above ground minus 5.6*S, never below zero. For example, a chest 10*S above ground gives
        /// alt = 4.4*S. altWant is set equal so the altitude is not pulled back toward a different
        /// target.
        /// </summary>
        internal void SeizedPose(Vector3 chestAt, float rollDeg)
        {
            if (seized == false || falling)
            {
                return;
            }

            seizedAt = Time.time;
            terrain.Ghost = true;
            terrain.AllowDrop = true;
            pos = new Vector3(chestAt.x - fwd.x * 1.4f * S, pos.y, chestAt.z - fwd.z * 1.4f * S);
            alt = Mathf.Max(0f, chestAt.y - groundY - 5.6f * S);
            altWant = alt;
            roll = rollDeg;
            stride = Vector3.zero;
        }

        /// <summary>
        /// Releases the seize and restores terrain handling. It only starts a knockdown, with slide
        /// speed 10 for 3 seconds, when down is requested and the creature is still fighting.
        /// </summary>
        internal void SeizeEnd(Vector3 away, bool down)
        {
            if (seized == false || falling)
            {
                return;
            }

            seized = false;
            EndMove();
            terrain.Reset();
            if (down == false || Fighting == false)
            {
                return;
            }
            // The throw direction is flattened before use. If nothing is left, it falls back to
            // backward.
            away.y = 0f;
            lastDown = Time.time;
            recent = 0f;
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd, 10f, 3f)));
        }

        /// <summary>
        /// falling is set here, before the coroutine runs, so later SeizedPose, SeizeEnd or
        /// SeizeDrop calls return at once.
        /// </summary>
        internal void SeizeDrop(float dmg, float blast)
        {
            if (seized == false || falling || dying || dead)
            {
                return;
            }

            falling = true;
            StartCoroutine(Run(Fall(dmg, blast)));
        }

        /// <summary>
        /// Drops the body from its held altitude under constant gravity, then applies an impact
        /// scaled by drop height. It chains into a quiet knockdown with no slide.
        /// </summary>
        private IEnumerator Fall(float dmg, float blast)
        {
            seized = false;
            falling = true;
            altRate = 0f;
            float vy = 0f;
            float t = 0f;
            float fx = 0f;
            float from = alt;
            // The 12 s cap ends the fall even if the altitude never reaches the ground.
            while (alt > 0.05f && t < 12f)
            {
                float dt = Time.deltaTime;
                t += dt;
                // Downward speed grows by 24 per second each second. After 1 s the body is falling
                // at 24 units per second.
                vy += 24f * dt;
                alt = Mathf.Max(0f, alt - vy * dt);
                altWant = alt;
                roll = Mathf.Sin(t * 2.2f) * 55f;
                pitchAdd = -30f;
                fx -= dt;
                if (fx <= 0f)
                {
                    fx = 0.03f;
                    Vector3 at = chest + Random.insideUnitSphere * (2.5f * S);
                    Fx3D.AtomicEmbers(at, 4, 1.5f * S);
                    Fx3D.Puff(at, Vector3.up * 5f, 1.2f * S, 3.2f * S, 0.5f, BePal.RayCore, BePal.RayDeep, true);
                }

                yield return null;
            }

            alt = 0f;
            altWant = 0f;
            altRate = 2f;
            falling = false;
            CanStand(pos);
            Vector3 g = OnGround(pos);
            // The impact scale depends on the starting height relative to 30*S, limited to 0.5 to
            // 1.2. A drop from 15*S gives 0.5*blast, and one from 45*S gives 1.2*blast.
            float scl = blast * Mathf.Clamp(from / (30f * S), 0.5f, 1.2f);
            SlamFx(g, 1.3f * scl, true);
            Fx3D.AtomicFireball(g + Vector3.up * S, 4f * S * scl);
            Spend(dmg);
            recent = 0f;
            var near = Gather(g, 9f * S * scl);
            for (int i = 0; i < near.Count; i++)
            {
                UnitRef f = near[i];
                if (!Titan(f))
                {
                    Vector3 d = f.Center - g;
                    d.y = 0f;
                    Hurt(f, 260f, (d.sqrMagnitude > 0.0001f ? d.normalized : fwd) * 15f + Vector3.up * 13f);
                    Crater.Track(f, FoeSize(f));
                }
            }

            lastDown = Time.time;
            for (IEnumerator d = Down(-fwd, 0f, 2.6f, true); d.MoveNext();)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Appends a four-sided pyramid with its base square of radius r centred at a,
        /// perpendicular to a-b, and its apex at b. The base shades toward c0 and the tip toward
        /// c1.
        /// </summary>
        internal static void Spike(MB mb, Vector3 a, Vector3 b, float r, Color c0, Color c1)
        {
            Vector3 axis = (b - a).normalized;
            Vector3 h = axis;
            // When the axis is close to vertical, the helper axis switches to right so the cross
            // product does not collapse to zero.
            Vector3 u = Vector3.Cross(h, Mathf.Abs(h.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 w = Vector3.Cross(axis, u);
            mb.Begin();
            for (int i = 0; i < 4; i++)
            {
                float t0 = i * Mathf.PI * 0.5f;
                float t1 = (i + 1) * Mathf.PI * 0.5f;
                int p = mb.V(a + (u * Mathf.Cos(t0) + w * Mathf.Sin(t0)) * r, c0);
                int q = mb.V(a + (u * Mathf.Cos(t1) + w * Mathf.Sin(t1)) * r, c0);
                int e = mb.V(b, c1);
                mb.Tri(p, q, e);
            }

            mb.End(true);
        }

        internal static Mesh TorsoMesh()
        {
            MB mb = new MB();
            Hydra.Loft(mb, BZ, BRX, BUP, BDN, BePal.Plate, BePal.Hide, BePal.Belly, 10);
            mb.Begin();
            for (int side = -1; side <= 1; side += 2)
            {
                // Two plates are mirrored onto each side of the torso. side is -1 for the left
                // copy and +1 for the right.
                mb.QuadF(new Vector3(side * 1.2f, 1.05f, 3.3f), new Vector3(side * 1.75f, 0.55f, 3f), new Vector3(side * 1.7f, 0.5f, 2.1f), new Vector3(side * 1.25f, 1.1f, 2.2f), BePal.PlateLight, BePal.Plate);
                mb.QuadF(new Vector3(side * 0.95f, 0.85f, 0.7f), new Vector3(side * 1.45f, 0.35f, 0.5f), new Vector3(side * 1.35f, 0.3f, -0.2f), new Vector3(side * 0.9f, 0.8f, -0.1f), BePal.PlateLight, BePal.Plate);
            }

            mb.End(false);
            return mb.ToMesh("tae_be_torso");
        }

        internal static Mesh HeadMesh()
        {
            MB mb = new MB();
            Hydra.Loft(mb, new[] { -0.3f, 0.2f, 0.7f, 1.2f, 1.6f, 1.85f }, new[] { 0.5f, 0.62f, 0.6f, 0.45f, 0.32f, 0.18f }, new[] { 0.42f, 0.5f, 0.42f, 0.3f, 0.22f, 0.12f }, new[] { 0.2f, 0.18f, 0.14f, 0.1f, 0.07f, 0.05f }, BePal.Plate, BePal.Hide, BePal.Mouth, 8);
            for (int side = -1; side <= 1; side += 2)
            {
                Spike(mb, new Vector3(side * 0.42f, 0.36f, 0.25f), new Vector3(side * 0.95f, 1.05f, 0.95f), 0.17f, MB.Mul(BePal.Horn, 0.75f), BePal.Horn);
            }

            Spike(mb, new Vector3(0f, 0.2f, 1.5f), new Vector3(0f, 0.62f, 1.8f), 0.12f, MB.Mul(BePal.Horn, 0.75f), BePal.Horn);
            mb.Begin();
            // Five triangles fan out behind the head at z = -0.8, each spanning 28 degrees from 20
            // to 160 degrees. Their colours alternate to form a crest.
            for (int i = 0; i < 5; i++)
            {
                float a0 = (20f + i * 28f) * Mathf.Deg2Rad;
                float a1 = (48f + i * 28f) * Mathf.Deg2Rad;
                mb.TriF(new Vector3(0f, 0.1f, -0.2f), new Vector3(Mathf.Cos(a0) * 1.05f, Mathf.Sin(a0) * 0.95f + 0.05f, -0.8f), new Vector3(Mathf.Cos(a1) * 1.05f, Mathf.Sin(a1) * 0.95f + 0.05f, -0.8f), i % 2 == 0 ? BePal.Plate : BePal.PlateLight);
            }

            // Six teeth per side hang down to y = -0.3 along z from 0.8 in steps of 0.16. They
            // narrow in spacing from half-width 0.52 to 0.2.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 6; i++)
                {
                    float z = 0.8f + i * 0.16f;
                    float hw = Mathf.Lerp(0.52f, 0.2f, i / 5f);
                    mb.TriF(new Vector3(side * hw, -0.06f, z), new Vector3(side * hw * 0.94f, -0.06f, z + 0.14f), new Vector3(side * hw * 0.95f, -0.3f, z + 0.06f), BePal.Horn);
                }
            }

            mb.End(false);
            return mb.ToMesh("tae_be_head");
        }

        internal static Mesh JawMesh()
        {
            MB mb = new MB();
            Hydra.Loft(mb, new[] { -0.1f, 0.5f, 1f, 1.5f, 1.75f }, new[] { 0.5f, 0.52f, 0.4f, 0.28f, 0.14f }, new[] { 0.06f, 0.06f, 0.05f, 0.04f, 0.03f }, new[] { 0.24f, 0.24f, 0.18f, 0.1f, 0.05f }, BePal.Mouth, BePal.Hide, BePal.Belly, 8);
            mb.Begin();
            // Five teeth per side rise to y = 0.27, mirroring the head's upper teeth.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 5; i++)
                {
                    float z = 0.6f + i * 0.2f;
                    float hw = Mathf.Lerp(0.46f, 0.18f, i / 4f);
                    mb.TriF(new Vector3(side * hw, 0.05f, z), new Vector3(side * hw * 0.94f, 0.05f, z + 0.14f), new Vector3(side * hw * 0.95f, 0.27f, z + 0.06f), BePal.Horn);
                }
            }

            mb.End(false);
            return mb.ToMesh("tae_be_jaw");
        }

        internal static Mesh EyeMesh(float k)
        {
            MB mb = new MB();
            // Builds a flat quad in the YZ plane, scaled by k. The same shape serves as the eye at
            // k = 1 and as the pupil at k = 0.42.
            mb.QuadF(new Vector3(0f, 0.09f * k, 0f), new Vector3(0f, 0f, 0.17f * k), new Vector3(0f, -0.07f * k, 0f), new Vector3(0f, 0f, -0.15f * k), Color.white, Color.white);
            return mb.ToMesh("tae_be_eye");
        }

        internal static Mesh BLimb(float r0, float r1, Color top, Color side, Color under)
        {
            MB mb = new MB();
            // The same radii are used for all three profiles, so the cross-section is even. For r0
            // 0.7 and r1 0.46, the stations are 0.7, 0.84, 0.638 and 0.46 over a unit length that
            // Seg later stretches.
            float[] rr = { r0, r0 * 1.2f, (r0 + r1) * 0.55f, r1 };
            Hydra.Loft(mb, new[] { 0f, 0.3f, 0.7f, 1f }, rr, rr, rr, top, side, under, 7);
            return mb.ToMesh("tae_be_limb");
        }

        internal static Mesh PawMesh(bool hand)
        {
            MB mb = new MB();
            // Hands get three toes, and feet get a fourth toe at 180 degrees. Only feet reach
            // index 3, which shortens that toe to 0.55.
            float[] toes = hand ? new[] { -26f, 0f, 26f } : new[] { -30f, 0f, 30f, 180f };
            for (int i = 0; i < toes.Length; i++)
            {
                float ts = i == 3 ? 0.55f : (hand ? 0.8f : 1f);
                // mb.xf rotates and scales the toe and claw lofts that follow. Its z scale sets
                // the toe length.
                mb.xf = Matrix4x4.TRS(new Vector3(0f, 0.02f, 0f), Quaternion.Euler(0f, toes[i], 0f), new Vector3(1f, 1f, ts));
                Hydra.Loft(mb, new[] { 0f, 0.55f, 1f }, new[] { 0.24f, 0.2f, 0.12f }, new[] { 0.34f, 0.22f, 0.12f }, new[] { 0.02f, 0.02f, 0.02f }, BePal.Plate, BePal.HideDark, BePal.BellyDark, 6);
                Hydra.Loft(mb, new[] { 0.95f, 1.5f }, new[] { 0.11f, 0.01f }, new[] { 0.15f, 0.02f }, new[] { 0.02f, 0f }, BePal.Horn, BePal.Horn, BePal.Horn, 5);
            }

            // xf stays on the builder, so it is reset before the pad loft. Otherwise the pad would
            // take the last toe's rotation and scale.
            mb.xf = Matrix4x4.identity;
            Hydra.Loft(mb, new[] { -0.3f, 0.3f }, new[] { 0.32f, 0.32f }, new[] { 0.5f, 0.45f }, new[] { 0.02f, 0.02f }, BePal.Plate, BePal.HideDark, BePal.BellyDark, 6);
            return mb.ToMesh(hand ? "tae_be_hand" : "tae_be_foot");
        }

        internal static Mesh QuillMesh()
        {
            MB mb = new MB();
            mb.Begin();
            mb.PrismY(0f, 1f, 0.17f, 0.09f, 0.015f, 0.015f, 4, Color.white, Color.white, true, 0.8f);
            mb.End(false);
            return mb.ToMesh("tae_be_quill");
        }

        internal static Mesh ClubMesh()
        {
            MB mb = new MB();
            mb.Begin();
            mb.PrismY(-0.55f, 0.55f, 0.5f, 0.5f, 0.42f, 0.42f, 6, BePal.Plate, BePal.PlateLight, true, 0.8f);
            mb.End(true);
            // Six spikes sit at 60-degree steps around the club. They alternate tilting up and
            // down by index parity.
            for (int i = 0; i < 6; i++)
            {
                float th = i * Mathf.PI / 3f;
                Vector3 dir = new Vector3(Mathf.Sin(th), 0f, Mathf.Cos(th));
                Spike(mb, dir * 0.35f + Vector3.up * (i % 2 == 0 ? 0.2f : -0.2f), dir * 0.95f + Vector3.up * (i % 2 == 0 ? 0.3f : -0.3f), 0.16f, BePal.PlateLight, BePal.Horn);
            }

            return mb.ToMesh("tae_be_club");
        }

        /// <summary>
        /// Returns a point on the torso loft at length z and angle a, pushed outward by off within
        /// that cross-section. It assumes BZ is ascending, and z is clamped to the loft's range.
        /// </summary>
        private static Vector3 Surf(float z, float a, float off)
        {
            z = Mathf.Clamp(z, BZ[0], BZ[BZ.Length - 1]);
            int i = 0;
            // The search stops at the second-to-last station, so BZ[i + 1] is always a valid
            // index.
            while (i < BZ.Length - 2 && z > BZ[i + 1])
            {
                i++;
            }

            float u = Mathf.InverseLerp(BZ[i], BZ[i + 1], z);
            Vector3 v = Hydra.LP(z, Mathf.Lerp(BRX[i], BRX[i + 1], u), Mathf.Lerp(BUP[i], BUP[i + 1], u), Mathf.Lerp(BDN[i], BDN[i + 1], u), a);
            Vector3 h = new Vector3(v.x, v.y, 0f);
            // A point on the axis has no outward direction, so the offset is skipped there rather
            // than normalizing a zero vector.
            if (h.sqrMagnitude > 0.000000010f)
            {
                v += h.normalized * off;
            }

            return v;
        }

        /// <summary>
        /// Uses the same station search as Surf, but returns only the interpolated upper radius at
        /// z.
        /// </summary>
        private static float TopAt(float z)
        {
            z = Mathf.Clamp(z, BZ[0], BZ[BZ.Length - 1]);
            int i = 0;
            while (i < BZ.Length - 2 && z > BZ[i + 1])
            {
                i++;
            }

            float u = Mathf.InverseLerp(BZ[i], BZ[i + 1], z);
            return Mathf.Lerp(BUP[i], BUP[i + 1], u);
        }

        private static Mesh CrackMesh()
        {
            MB mb = new MB();
            // The fixed seed produces the same crack pattern every time the model is built.
            System.Random rng = new System.Random(11);
            for (int b = 0; b < 46; b++)
            {
                // 36 cracks start along the rear of the torso, at z 1.4 to 3.85, and the other 10
                // start at z 0 to 1.4.
                float z = b < 36 ? Mathf.Lerp(1.4f, 3.85f, (float)rng.NextDouble()) : Mathf.Lerp(0f, 1.4f, (float)rng.NextDouble());
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float side = rng.NextDouble() < 0.5 ? 1f : -1f;
                // Each crack walks 5 segments in a single z direction, jittering the angle by up
                // to 0.275 rad. Its half-width narrows from 0.03 to 0.012, and it sits 0.03 above
                // the surface.
                for (int s = 0; s < 5; s++)
                {
                    float rz = z + side * (0.2f + 0.3f * (float)rng.NextDouble());
                    float ra = a + ((float)rng.NextDouble() - 0.5f) * 0.55f;
                    float w = 0.03f * (1f - s * 0.15f);
                    mb.QuadF(Surf(z, a - w, 0.03f), Surf(z, a + w, 0.03f), Surf(rz, ra + w, 0.03f), Surf(rz, ra - w, 0.03f), Color.white, Color.white);
                    z = rz;
                    a = ra;
                }
            }

            return mb.ToMesh("tae_be_cracks");
        }

        /// <summary>
        /// Creates a named child holding a mesh and material. Solid2 parts get KaijuLighting when
        /// godzilla is set, and additive parts cast no shadows.
        /// </summary>
        private Transform Part(string name, Mesh m, Transform parent, Material mat)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            if (godzilla != null && mat == Mats.Solid2)
            {
                KaijuLighting.Bind(r, m);
            }
            else if (mat == Mats.Add)
            {
                Fx.NoShadow(r);
            }

            return o.transform;
        }

        /// <summary>
        /// Picks a colour by a vertex's height around the tube and by ring parity. With 8 sides, s
        /// = 2 gives plate, s = 6 gives belly and s = 0 gives hide. Neighbouring rings alternate
        /// light and dark.
        /// </summary>
        internal static Color TubeColor(int r, int s, int sides)
        {
            float ang = Mathf.Sin(s * Mathf.PI * 2f / sides);
            if (ang < -0.4f)
            {
                return r % 2 == 0 ? BePal.Belly : BePal.BellyDark;
            }

            if (ang > 0.5f)
            {
                return r % 2 == 0 ? BePal.Plate : BePal.PlateLight;
            }

            return r % 2 == 0 ? BePal.Hide : BePal.HideDark;
        }

        private void BuildModel()
        {
            // Materials are initialized first, because Part compares against Mats.Solid2 and
            // Mats.Add.
            Mats.Init();
            mpb = new MaterialPropertyBlock();
            root = new GameObject("TAE_Behemoth").transform;
            torsoT = Part("torso", TorsoMesh(), root, Mats.Solid2);
            crackR = Part("cracks", CrackMesh(), torsoT, Mats.Add).GetComponent<Renderer>();
            // The crack overlay starts hidden.
            crackR.enabled = false;
            neckTube = new Tube("tae_be_neck", 7, 8, false, (r, s) => TubeColor(r, s, 8), root, false, false);
            tailTube = new Tube("tae_be_tail", TlN, 8, false, (r, s) => TubeColor(r, s, 8), root, false, false);
            clubT = Part("club", ClubMesh(), root, Mats.Solid2);
            headT = Part("head", HeadMesh(), root, Mats.Solid2);
            jawT = Part("jaw", JawMesh(), headT, Mats.Solid2);
            jawT.localPosition = new Vector3(0f, -0.12f, 0.05f);
            Mesh eye = EyeMesh(1f);
            Mesh pupil = EyeMesh(0.42f);
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f;
                eyeT[s] = Part("eye", eye, headT, Mats.Solid2);
                eyeT[s].localPosition = new Vector3(side * 0.615f, 0.24f, 0.72f);
                eyeR[s] = eyeT[s].GetComponent<Renderer>();
                Transform p = Part("pupil", pupil, eyeT[s], Mats.Solid2);
                p.localPosition = new Vector3(side * 0.006f, 0f, 0f);
                pupilR[s] = p.GetComponent<Renderer>();
                // The shared property block colours each pupil near black without creating a new
                // material.
                mpb.SetColor(Mats.ColorId, new Color(0.04f, 0.04f, 0.05f));
                pupilR[s].SetPropertyBlock(mpb);
            }

            Mesh thigh = BLimb(0.7f, 0.46f, BePal.Plate, BePal.Hide, BePal.BellyDark);
            Mesh shin = BLimb(0.46f, 0.3f, BePal.Plate, BePal.HideDark, BePal.BellyDark);
            Mesh uarm = BLimb(0.5f, 0.36f, BePal.Plate, BePal.Hide, BePal.BellyDark);
            Mesh farm = BLimb(0.36f, 0.26f, BePal.Plate, BePal.HideDark, BePal.BellyDark);
            Mesh foot = PawMesh(false);
            Mesh hand = PawMesh(true);
            // Each side shares one mesh per limb type. Segments are stored as side*3 plus 0, 1 or
            // 2, running from the root of the limb to its end.
            for (int s = 0; s < 2; s++)
            {
                legSeg[s * 3] = Part("thigh", thigh, root, Mats.Solid2);
                legSeg[s * 3 + 1] = Part("shin", shin, root, Mats.Solid2);
                legSeg[s * 3 + 2] = Part("foot", foot, root, Mats.Solid2);
                armSeg[s * 3] = Part("upperarm", uarm, root, Mats.Solid2);
                armSeg[s * 3 + 1] = Part("forearm", farm, root, Mats.Solid2);
                armSeg[s * 3 + 2] = Part("hand", hand, root, Mats.Solid2);
            }

            Mesh q = QuillMesh();
            for (int i = 0; i < 12; i++)
            {
                spineT[i] = Part("quill", q, root, Mats.Solid2);
                spineR[i] = spineT[i].GetComponent<Renderer>();
                // Each quill gets an additive halo child, 1.9 times wider, which starts disabled.
                Transform halo = Part("glow", q, spineT[i], Mats.Add);
                halo.localScale = new Vector3(1.9f, 1.04f, 1.9f);
                haloR[i] = halo.GetComponent<Renderer>();
                haloR[i].enabled = false;
            }

            BuildGodzilla();
        }

        private Vector3 OnGround(Vector3 p)
        {
            return KaijuTerrain.Foot(p, groundY, S);
        }

        /// <summary>
        /// Places a unit-length part from a to b. The z scale equals the distance, matching meshes
        /// lofted from 0 to 1 along z.
        /// </summary>
        private void Seg(Transform t, Vector3 a, Vector3 b, float thick)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            t.position = a;
            if (len > 0.0001f)
            {
                // For a nearly vertical segment, fwd is used as the up hint so LookRotation stays
                // well defined. A zero-length segment keeps its previous rotation.
                t.rotation = Quaternion.LookRotation(d / len, Mathf.Abs(d.y) > 0.98f * len ? fwd : Vector3.up);
            }

            t.localScale = new Vector3(thick, thick, Mathf.Max(0.01f, len));
        }

        /// <summary>
        /// Moves one limb's contact point. It sets itself up at rest on first use, steps when the
        /// planted point drifts more than maxDist from rest, and otherwise stays put.
        /// </summary>
        private void StepLimb(Limb L, Vector3 rest, float maxDist, bool mayStep, float dt, float dur, float lift, bool heavy)
        {
            if (L.set == false)
            {
                L.set = true;
                L.planted = rest;
                L.cur = rest;
                L.stepT = -1f;
            }

            if (L.stepT >= 0f)
            {
                // A step lasts dur seconds; with dur 0.4, t reaches 1 after 0.4 s. The target
                // follows rest every frame, and the lift peaks at mid-step.
                L.stepT += dt / dur;
                float t = Mathf.Clamp01(L.stepT);
                L.to = rest;
                L.cur = Vector3.Lerp(L.from, L.to, Fx.SS(0f, 1f, t)) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * lift);
                if (t >= 1f)
                {
                    L.stepT = -1f;
                    L.planted = L.to;
                    L.cur = L.planted;
                    if (heavy)
                    {
                        Footfall(L.planted);
                    }
                }
            }
            else
            {
                L.cur = L.planted;
                if (mayStep && (L.planted - rest).sqrMagnitude > maxDist * maxDist)
                {
                    L.stepT = 0f;
                    L.from = L.planted;
                    L.to = rest;
                }
            }
        }

        /// <summary>
        /// Shifts both feet and both knuckles by the same delta, including step start points. This
        /// keeps planted limbs attached when the whole body is moved.
        /// </summary>
        private void SlideFeet(Vector3 delta)
        {
            for (int i = 0; i < 2; i++)
            {
                feet[i].planted += delta;
                feet[i].cur += delta;
                feet[i].from += delta;
                knuckle[i].planted += delta;
                knuckle[i].cur += delta;
                knuckle[i].from += delta;
            }
        }
    }
}
