/*
 * Per-step pose and effect handlers for Gigan's scripted moves, each nested class holding the
 * state of one move. Every handler takes q, which the code compares against thresholds between 0
 * and 1 as progress through the step, and h, which scales turn rates, spawn counts and spawn
 * chances. Handlers mostly write pose targets on the shared owner (arm aims and weights, lean,
 * crouch, visor, head look) and spawn effects. One-shot flags such as split, cut, swung, flick and
 * locked let an event fire once even though a handler is called again on later frames.
 * BladeSwapLock reads the new fragments and owner through the BladeSwap it holds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private sealed partial class EyeBlastBeam
        {
            /// <summary>
            /// Re-aims while the target unit exists, turns toward the aim, lowers both arms to the
            /// sides and builds the visor charge effect as q rises.
            /// </summary>
            internal void Charge(float q, float h)
            {
                // When the target unit is gone the last stored aim is kept, so the charge keeps
                // pointing where it last was.
                at = t.unit != null ? Gigan.Aim(t) : at;
                owner.TurnTo(at, 140f, h);
                owner.headLook = at;
                owner.lean = 4f;
                owner.crouch = 0.25f;
                owner.visorK = q;
                owner.headTilt = 0f;
                for (int side = 0; side < 2; side++)
                {
                    // Each arm is placed 2.6 to its side (side 0 toward negative right), 2 down
                    // and 0.5 forward of its shoulder, all multiplied by S.
                    owner.armAim[side] = owner.Shoulder(side) + (owner.right * (side == 0 ? -2.6f : 2.6f) - Vector3.up * 2f + owner.fwd * 0.5f) * owner.S;
                    owner.armW[side] = 0.5f;
                }
                // The charge effect uses key, the main beam key + 1 and the eight spokes key + 2
                // to key + 9, so these effect ids don't overlap.
                VfxKit.Charge(owner.VisorPos, owner.headDir, q, 0.6f * owner.S, BeamStyle.Crimson, key);
                // The chance applies on each call, so how many sparks appear depends on how often
                // Charge is called.
                if (Random.value < 0.35f)
                {
                    Vector3 spark = owner.VisorPos + Random.onUnitSphere * (5f * owner.S);
                    Fx.Line(spark, Vector3.Lerp(spark, owner.VisorPos, 0.7f), 0.08f * owner.S, Pal.A(GiPal.CrimsonHot, 0.7f), 0.12f, true);
                }
            }

            /// <summary>
            /// Draws the eye beam growing to full length by q = 0.12. On the first call at full
            /// length it fans eight smaller beams out from the impact point, and each spoke
            /// explodes once when it reaches its end.
            /// </summary>
            internal void Fire(float q, float h)
            {
                Vector3 origin = owner.VisorPos;
                Vector3 aim = t.unit != null ? Gigan.Aim(t) : at;
                // The evader is checked before the turner, so when both are set the turner's
                // ShieldPoint is the final aim.
                if (evader != null)
                {
                    evader.BeamOn(origin, GiPal.Crimson);
                    aim = evader.Decoy;
                }
                if (turner != null)
                {
                    turner.TurnBeam(owner.u, origin);
                    aim = turner.ShieldPoint;
                }
                // Example: q = 0.06 gives reach 0.5, so the tip is halfway from the visor to the
                // aim.
                float reach = Mathf.Clamp01(q / 0.12f);
                Vector3 tip = Vector3.Lerp(origin, aim, reach);
                // The width goes from 0.55·S at q = 0 down to 0.33·S at q = 1.
                VfxBeam.Draw(BeamStyle.Crimson, origin, tip, 0.55f * owner.S * (1f - 0.4f * q), key + 1);
                owner.headLook = aim;
                owner.visorK = 1f;
                ScreenFx.Shake(0.4f, 0.05f);
                // Unlike the split below, this has no one-shot guard and runs on every call once
                // reach is 1.
                if (turner != null && reach >= 1f)
                    turner.Turned(GiPal.Crimson, GiPal.CrimsonHot, 0.6f * owner.S, 0f);
                // split stays true afterwards, so the impact flash and the spoke layout are set up
                // only once. struckAt freezes the impact point for the spokes.
                if (!split && reach >= 1f)
                {
                    split = true;
                    struckAt = aim;
                    Fx.Star(aim, 6f * owner.S, GiPal.CrimsonHot, 0.14f);
                    Fx3D.Flash(aim, GiPal.Crimson, 40f * owner.S, 6f, 0.2f);
                    // back points from the impact toward the visor, and the spokes are rotated
                    // around it so they fan across the beam.
                    Vector3 back = (origin - aim).normalized;
                    // Giant targets spread the spokes by their girth times 2.2. Other targets use
                    // a fixed 8·S.
                    float spread = t.Giant ? KaijuOps.Girth(t) * 2.2f : 8f * owner.S;
                    for (int i = 0; i < 8; i++)
                    {
                        // i·45° places the eight spokes evenly around the circle, each jittered by
                        // up to ±15°.
                        Vector3 spoke = Quaternion.AngleAxis(i * 45f + Random.Range(-15f, 15f), back) * Vector3.Cross(back, Vector3.up).normalized;
                        // Subtracting back pushes each end 1 to 6·S beyond the impact, away from
                        // Gigan.
                        Vector3 end = aim + spoke * (spread * Random.Range(0.6f, 1.2f)) - back * Random.Range(1f, 6f) * owner.S;
                        // The ground is sampled 5 units above the end point, and an end that lies
                        // below it is moved onto the ground.
                        if (end.y < Fx.Ground(end + Vector3.up * 5f).y)
                            end = owner.OnGround(end);
                        ends[i] = end;
                        // The thresholds are staggered from 0.12 for spoke 0 to 0.365 for spoke 7,
                        // so the spokes finish one after another.
                        boomAt[i] = 0.12f + i * 0.035f;
                    }
                }
                if (split)
                {
                    // grow is 0 at q = 0.12, the moment reach first hits 1. Spoke 0 finishes when
                    // grow = 0.12 (q ≈ 0.29) and spoke 7 finishes when grow = 0.365 (q ≈ 0.64).
                    float grow = q * 0.7f - 0.084f;
                    for (int i = 0; i < 8; i++)
                    {
                        // A negative threshold marks a spoke that has already exploded, so it is
                        // neither drawn nor exploded again.
                        if (boomAt[i] < 0f) continue;
                        float k = Mathf.Clamp01(grow / boomAt[i]);
                        VfxBeam.Draw(BeamStyle.Crimson, struckAt, Vector3.Lerp(struckAt, ends[i], k), 0.22f * owner.S, key + 2 + i);
                        if (k >= 1f)
                        {
                            // This is set before the hit so the explosion, blast and SmallHit
                            // happen once per spoke.
                            boomAt[i] = -1f;
                            VfxKit.Explosion(ends[i], 1.2f * owner.S, BlastKind.Crimson, Vector3.zero);
                            Fx.Blast(ends[i], 6f * owner.S, 10f);
                            ScreenFx.Shake(0.8f, 0.15f);
                            owner.SmallHit(ends[i], 5f * owner.S, 260f, Vector3.up * 14f, 30, false);
                        }
                    }
                }
            }
        }

        private sealed class PounceAim
        {
            public Gigan owner;
            public UnitRef t;

            /// <summary>
            /// Turns toward the target's foot with turn-rate argument 200, looks at its aim point,
            /// and ramps the visor and head tilt with q while leaning back.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                owner.TurnTo(Gigan.Foot(t), 200f, h);
                owner.headLook = Gigan.Aim(t);
                owner.visorK = q;
                owner.headTilt = 10f * q;
                owner.lean = -4f;
            }

            /// <summary>
            /// Turns much faster (500) but only while the target unit exists. Then it crouches deep
            /// and swings both arms to ±25 through Arc at full weight.
            /// </summary>
            internal void Lunge(float q, float h)
            {
                if (t.unit != null)
                {
                    owner.TurnTo(Gigan.Foot(t), 500f, h);
                    owner.headLook = Gigan.Aim(t);
                }
                owner.crouch = 0.8f;
                owner.visorK = 1f;
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = owner.Arc((side == 0 ? 1f : -1f) * 25f, 1.2f, 3.2f);
                    owner.armW[side] = 1f;
                }
            }
        }

        /// <summary>
        /// Poses Gigan to take back its detached head. rb is the head's body, and from/fromR are
        /// its starting position and rotation for Restore.
        /// </summary>
        private sealed class HeadReattach
        {
            public Gigan owner;
            public Vector3 neck;
            public Rigidbody rb;
            public Vector3 from;
            public Quaternion fromR;

            /// <summary>
            /// Turns toward HeadAt while crouch, lean and arm weight all rise linearly with q. The
            /// arms are spread 3 to the sides and 1 down from the shoulders.
            /// </summary>
            internal void Reach(float q, float h)
            {
                owner.TurnTo(owner.HeadAt, 300f, h);
                owner.crouch = 0.6f * q;
                owner.lean = 20f * q;
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = owner.Shoulder(side) + (owner.right * (side == 0 ? -3f : 3f) - Vector3.up * 1f) * owner.S;
                    owner.armW[side] = q;
                }
            }

            internal void Tether(float q, float h)
            {
                // The neck point is joint 2 plus rest offset 3 rotated by world rotation 2 and
                // multiplied by S. Restore computes it the same way.
                neck = owner.joint[2] + owner.world[2] * (owner.restOff[3] * owner.S);
                // With no rigidbody the cable runs from the neck to the neck itself. The third
                // argument follows Fx.Out(q).
                owner.DrawCables(neck, rb != null ? rb.worldCenterOfMass : neck, Fx.Out(q), 1f);
            }

            internal void Restore(float q, float h)
            {
                // One k drives the pose release, the head travel and the cable fade, so they
                // finish together at q = 1.
                float k = Fx.SS(0f, 1f, q);
                owner.crouch = 0.6f * (1f - k);
                // The sine term dips the lean midway. At k = 0.5 the lean is 10 − 6 = 4 instead of
                // 10.
                owner.lean = 20f * (1f - k) - 6f * Mathf.Sin(k * Mathf.PI);
                for (int side = 0; side < 2; side++)
                    owner.armW[side] = 1f - k;
                // The seat rotation is world rotation 3 with headCapRot taken back out, so the
                // head lands at the joint's orientation minus that cap offset.
                Quaternion seatRot = owner.world[3] * Quaternion.Inverse(owner.headCapRot);
                Vector3 seat = owner.joint[3];
                // The head travels in a straight line from from to joint 3, lifted by an arc
                // peaking at 4·S when k = 0.5.
                Vector3 p = Vector3.Lerp(from, seat, k) + Vector3.up * (Mathf.Sin(k * Mathf.PI) * 4f * owner.S);
                if (rb != null)
                {
                    rb.transform.position = p;
                    // The rotation starts blending only from q = 0.2, after the head has begun to
                    // move.
                    rb.transform.rotation = Quaternion.Slerp(fromR, seatRot, Fx.SS(0.2f, 1f, q));
                }
                neck = owner.joint[2] + owner.world[2] * (owner.restOff[3] * owner.S);
                // The last argument falls from 1 to 0.15 as k goes to 1.
                owner.DrawCables(neck, p, 1f, 1f - 0.85f * k);
                if (Random.value < 0.3f)
                    Fx3D.Sparks(Vector3.Lerp(neck, p, Random.value), Random.onUnitSphere, 2, 6f, Color.white, new Color(0.5f, 0.8f, 1f), 0.03f);
            }

            internal void Shake(float q, float h)
            {
                // One full sine cycle over q: the head tilts to +25°, then −25°, then back to 0.
                // The jaw opens to 0.4 at q = 0.5 and closes by q = 1.
                owner.headTilt = Mathf.Sin(q * Mathf.PI * 2f) * 25f;
                owner.jawWant = 0.4f * Mathf.Sin(q * Mathf.PI);
            }
        }

        private sealed class BladeSwap
        {
            public Gigan owner;
            public List<Frag> olds;
            public List<Frag> news;

            /// <summary>
            /// Brings both arms forward to present the blades. Arm weight rises with q, and the
            /// blades are rolled 90° in opposite directions.
            /// </summary>
            internal void Present(float q, float h)
            {
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = owner.C + (owner.fwd * 4f + Vector3.up * 0.5f + owner.right * (side == 0 ? -1.6f : 1.6f)) * owner.S;
                    owner.armW[side] = Fx.SS(0f, 1f, q);
                    owner.bladeRoll[side] = 90f * (side == 0 ? -1f : 1f);
                }
                owner.headLook = owner.C + owner.fwd * (6f * owner.S);
                owner.lean = 4f;
            }

            /// <summary>
            /// Each old fragment starts after its own delay and takes 0.6 of q to finish. During
            /// the first 0.45 of that it flies from home out to outPos. From 0.5 on it gathers to
            /// the wrist point (0, Wrist, 0) and shrinks to 0.15. Example: delay 0.2 at q = 0.5
            /// gives k = 0.5.
            /// </summary>
            internal void Scatter(float q, float h)
            {
                for (int i = 0; i < olds.Count; i++)
                {
                    Frag frag = olds[i];
                    float k = Mathf.Clamp01((q - frag.delay) / 0.6f);
                    float fly = Fx.SS(0f, 0.45f, k);
                    float gather = Fx.SS(0.5f, 1f, k);
                    frag.t.localPosition = Vector3.Lerp(Vector3.Lerp(frag.home, frag.outPos, fly), new Vector3(0f, Wrist, 0f), gather);
                    frag.t.localRotation = Quaternion.AngleAxis(140f * fly + 80f * gather, frag.spinAxis);
                    frag.t.localScale = Vector3.one * Mathf.Lerp(1f, 0.15f, gather);
                    // Sparks come only once a fragment is partway out, at about 5% per fragment
                    // per call.
                    if (fly > 0.2f && Random.value < 0.05f)
                        Fx3D.Sparks(frag.t.position, Random.onUnitSphere, 2, 5f, Color.white, GiPal.CrimsonHot, 0.03f);
                }
            }

            /// <summary>
            /// Holds both blades forward with an up-and-down jitter of ±0.3 at frequency 30·q and
            /// rolls the blades flat. It throws sparks at each tip 30% of calls and peaks the laugh
            /// at q = 0.5.
            /// </summary>
            internal void Grind(float q, float h)
            {
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = owner.C + (owner.fwd * 4.2f + Vector3.up * (1f + 0.3f * Mathf.Sin(q * 30f)) + owner.right * (side == 0 ? -1.8f : 1.8f)) * owner.S;
                    owner.armW[side] = 1f;
                    owner.bladeRoll[side] = 0f;
                    if (Random.value < 0.3f)
                        Fx3D.Sparks(owner.BladeTip(side), Random.onUnitSphere, 3, 9f, Color.white, GiPal.CrimsonHot, 0.04f);
                }
                owner.laughK = 0.6f * Mathf.Sin(q * Mathf.PI);
                owner.jawWant = 0.5f;
            }
        }

        /// <summary>
        /// Reverses the scatter for the new fragments. locked runs parallel to swap.news and must
        /// hold at least news.Count entries.
        /// </summary>
        private sealed class BladeSwapLock
        {
            public bool[] locked;
            public BladeSwap swap;

            internal void Assemble(float q, float h)
            {
                for (int i = 0; i < swap.news.Count; i++)
                {
                    Frag frag = swap.news[i];
                    // Delays are scaled by 0.8 and the window is 0.55. Example: delay 0.5 starts
                    // at q = 0.4 and reaches k = 1 at q = 0.95.
                    float k = Mathf.Clamp01((q - frag.delay * 0.8f) / 0.55f);
                    float fly = Fx.SS(0f, 0.5f, k);
                    float settle = Fx.SS(0.5f, 1f, k);
                    frag.t.localPosition = Vector3.Lerp(Vector3.Lerp(new Vector3(0f, Wrist, 0f), frag.outPos, fly), frag.home, settle);
                    // The spin is largest while the fragment is out and unwinds to zero as settle
                    // reaches 1.
                    frag.t.localRotation = Quaternion.AngleAxis(160f * (1f - settle) * fly, frag.spinAxis);
                    frag.t.localScale = Vector3.one * Mathf.Lerp(0.15f, 1f, fly);
                    // locked[i] makes the lock-in sparks and star fire once per fragment, on the
                    // first call where it is fully settled.
                    if (k >= 1f && !locked[i])
                    {
                        locked[i] = true;
                        Fx3D.Sparks(frag.t.position, Random.onUnitSphere, 4, 7f, Color.white, GiPal.CrimsonHot, 0.04f);
                        Fx.Star(frag.t.position, 1.2f * swap.owner.S, Color.white, 0.06f);
                    }
                }
            }
        }

        private sealed class VisorRoar
        {
            public UnitRef main;
            public Gigan owner;
            public float flick;

            /// <summary>
            /// Builds a roar in stages over q. Crouch, lean, arm weight and blade roll ramp over
            /// the first 35%. The visor strobes, then lights steadily. At q = 0.75 the roar, flare
            /// and hitstop fire once.
            /// </summary>
            internal void Rise(float q, float h)
            {
                // Gigan faces the main unit only while it exists and is not dead. Otherwise it
                // roars without turning.
                UnitRef target = main.unit != null && !main.Dead ? main : null;
                if (target != null)
                {
                    owner.TurnTo(Gigan.Foot(target), 160f, h);
                    owner.headLook = Gigan.Aim(target);
                }
                owner.headPitchMin = -60f;
                float k = Fx.SS(0f, 0.35f, q);
                owner.crouch = 0.95f * k;
                owner.lean = 34f * k;
                // The twist wobble fades linearly to zero at q = 1.
                owner.twist = 6f * Mathf.Sin(q * 9f) * (1f - q);
                owner.headTilt = -8f * k;
                // The jaw sits at 0.06, opens by up to 0.5 between q 0.8 and 0.95, and closes
                // again over 0.97 to 1.
                owner.jawWant = 0.06f + 0.5f * Fx.SS(0.8f, 0.95f, q) * (1f - Fx.SS(0.97f, 1f, q));
                owner.tailLift = 4f + 26f * k;
                owner.tailStiff = 0.6f;
                // The sail steps from 0 to 0.55 at q = 0.3 and to 1 at q = 0.55.
                owner.sailWant = q < 0.3f ? 0f : q < 0.55f ? 0.55f : 1f;
                for (int i = 0; i < 2; i++)
                {
                    float side = i == 0 ? -1f : 1f;
                    owner.armAim[i] = owner.Shoulder(i) + (-owner.fwd * 2.4f - Vector3.up * 2.6f + owner.right * (side * 2.6f)) * owner.S;
                    owner.armW[i] = k;
                    owner.armSnap[i] = 1f;
                    owner.bladeRoll[i] = side * 40f * k;
                }
                // Below q = 0.45 the visor blinks, on for 35% of each ninth of q, faded in by SS
                // over 0.1 to 0.2. After that it follows SS over 0.6 to 0.75.
                owner.visorK = q < 0.45f
                    ? (Mathf.Repeat(q * 9f, 1f) < 0.35f ? 1f : 0.1f) * Fx.SS(0.1f, 0.2f, q)
                    : Fx.SS(0.6f, 0.75f, q);
                // flick must start at 0. Setting it to 1 keeps the roar sound and flash from
                // repeating on later calls.
                if (q > 0.75f && flick == 0f)
                {
                    flick = 1f;
                    Anime.Flare(owner.VisorPos, GiPal.Crimson, 9f * owner.S, 0.35f);
                    Fx.Star(owner.VisorPos, 5f * owner.S, GiPal.CrimsonHot, 0.25f);
                    Fx3D.Flash(owner.VisorPos, GiPal.Crimson, 40f * owner.S, 7f, 0.4f);
                    ScreenFx.Hitstop(0.12f, 0.08f);
                    owner.calls.Play(KaijuCue.GiganRoar, owner.C, 0.1f, 1f);
                }
                if (q > 0.75f)
                    Glyphs.Glow(owner.VisorPos, 0.3f * owner.S, 2.4f * owner.S, Pal.A(GiPal.Crimson, 0.55f), 0f, true);
                // The chance grows with h. Example: h = 0.02 gives about 20% per call, so the dust
                // rate stays roughly even across frame rates.
                if (Random.value < h * 10f)
                {
                    Vector3 ground = owner.OnGround(owner.pos + Random.insideUnitSphere * (5f * owner.S));
                    Fx3D.DustPuff(ground + Vector3.up * 0.2f, 0.9f * owner.S * Titans.Smoke);
                    Chunks.Emit(ChunkKind.Rock, ground + Vector3.up * 0.3f,
                        Gigan.Flat(ground - owner.pos) * Random.Range(1f, 3f) + Vector3.up * Random.Range(0.5f, 1.5f),
                        Vfx.Dust(ground), new Color(0.25f, 0.24f, 0.23f), Random.Range(0.1f, 0.3f) * owner.S, 0.05f, 1.2f, 6f, 0.4f, float.NaN);
                }
            }
        }

        private sealed class SlashStrike
        {
            public bool cut;
            public UnitRef t;
            public Gigan owner;
            public int arm;
            public float gt;
            public Vector3 dir;

            /// <summary>
            /// Does nothing once the cut has landed or the target is gone or dead. Slash(arm) is
            /// called on every call after q = 0.38.
            /// </summary>
            internal void Strike(float q, float h)
            {
                if (cut || t.unit == null || t.Dead)
                    return;
                if (q > 0.38f)
                    owner.Slash(arm);
                // The hit lands when the target is within gt + 6·S of C. Past q = 0.62 it lands
                // anyway, so a live target is always hit by then. cut limits HuntHit to one call.
                if ((owner.Where(t) - owner.C).magnitude < gt + 6f * owner.S || q > 0.62f)
                {
                    cut = true;
                    owner.HuntHit(t, dir, 0.05f, false);
                }
            }
        }

        private sealed class AerialSlash
        {
            public Gigan owner;
            public Vector3 hang;
            public UnitRef t;
            public bool cut;
            public float gt;

            /// <summary>
            /// Hovers at hang with a bob up to 1.5·S at mid-step and pitches from 30° to 120° while
            /// rolling to 25°. Both blades are raised overhead.
            /// </summary>
            internal void Hover(float q, float h)
            {
                owner.SetAir(hang + Vector3.up * (1.5f * owner.S * Mathf.Sin(q * Mathf.PI)));
                owner.pitch = Mathf.Lerp(30f, 120f, q);
                owner.roll = Mathf.Lerp(0f, 25f, q);
                owner.headLook = owner.Where(t);
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = owner.Shoulder(side) + (Vector3.up * 2.5f + owner.right * (side == 0 ? -2.5f : 2.5f)) * owner.S;
                    owner.armW[side] = 1f;
                    owner.armSnap[side] = 1f;
                }
                Glyphs.Glow(owner.VisorPos, 0.4f * owner.S, 3f * owner.S, Pal.A(GiPal.Crimson, 0.6f), 0f, true);
            }

            internal void Strike(float q, float h)
            {
                if (cut || t.unit == null || t.Dead)
                    return;
                // A random arm is picked on each call after q = 0.35.
                if (q > 0.35f)
                    owner.Slash(Random.value < 0.5f ? 0 : 1);
                if ((owner.Where(t) - owner.C).magnitude < gt + 6f * owner.S || q > 0.65f)
                {
                    cut = true;
                    // The hit direction runs from the hover point to the target, not from Gigan's
                    // current position.
                    owner.HuntHit(t, (owner.Where(t) - hang).normalized, 0.06f, true);
                }
            }
        }

        private sealed class DiveCut
        {
            public Gigan owner;
            public Vector3 hold;
            public Vector3 to;
            public UnitRef t;
            public Vector3 tp;
            public bool above;
            public bool cut;
            public float gt;
            public Vector3 launch;

            internal void Poise(float q, float h)
            {
                // Gigan draws back from hold, opposite to to, by up to 0.8·S at q = 1, winding up
                // before the dive.
                owner.SetAir(hold - to.normalized * (0.8f * owner.S * q));
                // The live target position is used while its unit exists. Otherwise the stored
                // point tp is used.
                Vector3 aim = t.unit != null ? owner.Where(t) : tp;
                Vector3 toAim = aim - owner.Root;
                // Yaw turns toward the aim by at most 900·h degrees per call.
                owner.yaw = Mathf.MoveTowardsAngle(owner.yaw, Mathf.Atan2(toAim.x, toAim.z) * Mathf.Rad2Deg, 900f * h);
                owner.pitch = above ? 70f : 25f;
                owner.roll = 0f;
                owner.crouch = 0.8f;
                owner.lean = 20f;
                owner.headLook = aim;
                owner.visorK = 1f;
                owner.sailWant = 1f;
                for (int side = 0; side < 2; side++)
                {
                    owner.armAim[side] = owner.Arc((side == 0 ? 1f : -1f) * 25f, 1.2f, 3.2f);
                    owner.armW[side] = 1f;
                    owner.armSnap[side] = 1f;
                    owner.bladeRoll[side] = (side == 0 ? -1f : 1f) * 55f;
                    owner.footW[side] = 0.6f;
                    // The feet are pulled 3·S back from the aim direction and 1.5·S down from the
                    // hips.
                    owner.footAim[side] = owner.Hip(side) - toAim.normalized * (3f * owner.S) + Vector3.down * (1.5f * owner.S);
                }
                Glyphs.Glow(owner.VisorPos, 0.3f * owner.S, 3.4f * owner.S, Pal.A(GiPal.Crimson, 0.7f), 0f, true);
                // The star and flash repeat on every call while q < 0.1, not just once.
                if (q < 0.1f)
                {
                    Fx.Star(owner.VisorPos, 4f * owner.S, GiPal.CrimsonHot, 0.2f);
                    Fx3D.Flash(owner.VisorPos, GiPal.Crimson, 18f * owner.S, 5f, 0.3f);
                }
            }

            internal void Strike(float q, float h)
            {
                // This runs before the cut check, so the switch to arm 1 still happens after the
                // hit or if the target is lost. It switches only once the current slash on side 0
                // has run past 0.05.
                if (q > 0.3f && owner.slashSide == 0 && owner.slashT > 0.05f)
                    owner.Slash(1);
                if (cut || t.unit == null || t.Dead)
                    return;
                // The same proximity-or-timeout rule as the other strikes, here with a fallback at
                // q > 0.6.
                if ((owner.Where(t) - owner.C).magnitude < gt + 6f * owner.S || q > 0.6f)
                {
                    cut = true;
                    // The hit direction is the dive path from launch to tp, independent of where
                    // the target now is.
                    Vector3 along = (tp - launch).normalized;
                    owner.HuntHit(t, along, 0.07f, true);
                    Vector3 across = Vector3.Cross(along, Vector3.up).normalized;
                    // These two lines form an X centred on tp in the plane of across and up, each
                    // arm reaching gt·1.3 along the diagonals.
                    Fx.Line(tp - (across + Vector3.up) * (gt * 1.3f), tp + (across + Vector3.up) * (gt * 1.3f), 0.6f * owner.S, Pal.A(Color.white, 0.95f), 0.25f, true);
                    Fx.Line(tp - (across - Vector3.up) * (gt * 1.3f), tp + (across - Vector3.up) * (gt * 1.3f), 0.6f * owner.S, Pal.A(Color.white, 0.95f), 0.25f, true);
                }
            }
        }

        private sealed class StrafeVolley
        {
            public UnitRef t;
            public Gigan owner;
            public float side;
            public int shot;
            public int key;

            /// <summary>
            /// Snaps yaw straight at the target with no turn limit, banks 30° toward side, and
            /// fires visor shots as q crosses set points. It stops updating if the target dies.
            /// </summary>
            internal void Strafe(float q, float h)
            {
                if (t.unit == null || t.Dead)
                    return;
                Vector3 toTarget = owner.Where(t) - owner.Root;
                owner.yaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
                owner.pitch = 15f;
                owner.roll = side * 30f;
                owner.headLook = owner.Where(t);
                for (int arm = 0; arm < 2; arm++)
                {
                    owner.armAim[arm] = owner.Shoulder(arm) + (owner.right * (arm == 0 ? -3.2f : 3.2f) - Vector3.up * 1.5f) * owner.S;
                    owner.armW[arm] = 0.9f;
                }
                // The shots fire at q > 0.1, 0.3, 0.5 and 0.7, capped at four. shot is raised
                // first, so the keys run key + 1 to key + 4 and only the fourth shot passes true.
                if (q * 5f > shot + 0.5f && shot < 4)
                {
                    shot++;
                    owner.StartCoroutine(owner.VisorShot(t, key + shot, shot == 4));
                    // Each shot adds a downward sag velocity and a pitch velocity kick as recoil.
                    owner.sagVel -= 0.6f * owner.S;
                    owner.pitchS.v -= 40f;
                }
            }
        }

        private sealed class Landing
        {
            public Vector3 p0;
            public Vector3 dir;
            public Gigan owner;
            public UnitRef look;

            internal void Settle(float q, float h)
            {
                // Gigan slides 5·S along dir following Fx.Out(q), with a hop peaking at 1.5·S at
                // mid-step.
                Vector3 p = p0 + dir * (5f * owner.S * Fx.Out(q)) + Vector3.up * (1.5f * owner.S * Mathf.Sin(q * Mathf.PI));
                owner.SetAir(p);
                owner.pitch = Mathf.Lerp(60f, -15f, Fx.Out(q));
                // Roll shrinks by 20% on each call.
                owner.roll = owner.roll * 0.8f;
                owner.crouch = 0.5f;
                if (look != null && look.unit != null && !look.Dead)
                {
                    owner.TurnTo(owner.Where(look), 700f, h);
                    owner.headLook = owner.Where(look);
                }
                for (int side = 0; side < 2; side++)
                {
                    owner.footW[side] = 0.4f;
                    owner.footAim[side] = owner.Hip(side) + Vector3.down * (3f * owner.S) + owner.fwd * (1.5f * owner.S);
                    owner.armAim[side] = owner.Shoulder(side) + (owner.right * (side == 0 ? -3.4f : 3.4f) - Vector3.up * 1f) * owner.S;
                    owner.armW[side] = 0.8f;
                }
                Vector3 ground = owner.OnGround(owner.pos);
                // Dust is kicked up only when the root is within 6·S of the ground, at 60% per
                // call.
                if (owner.Root.y - ground.y < 6f * owner.S && Random.value < 0.6f)
                    Fx3D.DustPuff(ground + Vector3.up * 0.3f, 2f * owner.S * Titans.Smoke);
            }
        }

        private sealed partial class CrescentDive
        {
            public Gigan owner;
            public Vector3 hang;
            public UnitRef t;
            public Vector3 tp;
            public bool swung;
            public Vector3 dive;
            public float gt;
            public Vector3 cutFrom;
            public float moved;
            public Vector3 land;
            public Vector3 lineA;
            public Vector3 lineB;

            /// <summary>
            /// Hovers and winds up the dive. The pose ramps over the first 40% of q while the blade
            /// glow, visor glow, light and shake grow with q. Streaks are drawn converging on C.
            /// </summary>
            internal void Gather(float q, float h)
            {
                owner.SetAir(hang + Vector3.up * (1.2f * owner.S * Mathf.Sin(q * Mathf.PI)));
                Vector3 aim = t.unit != null && !t.Dead ? owner.Where(t) : tp;
                Vector3 toAim = aim - owner.Root;
                owner.yaw = Mathf.MoveTowardsAngle(owner.yaw, Mathf.Atan2(toAim.x, toAim.z) * Mathf.Rad2Deg, 400f * h);
                float k = Fx.SS(0f, 0.4f, q);
                owner.pitch = Mathf.Lerp(-10f, 35f, k);
                owner.roll = 0f;
                owner.crouch = 1f;
                owner.lean = 40f * k;
                owner.twist = -25f * k;
                owner.headLook = aim;
                owner.headTilt = 0f;
                owner.visorK = 1f;
                owner.sailWant = 1f;
                owner.tailLift = 40f;
                owner.tailStiff = 0.3f;
                owner.tailSwing = 40f * Mathf.Sin(q * 6f);
                for (int i = 0; i < 2; i++)
                {
                    float side = i == 0 ? -1f : 1f;
                    owner.armAim[i] = owner.Shoulder(i) + (Vector3.up * 3.4f - owner.fwd * 1.2f + owner.right * (side * 1.4f)) * owner.S;
                    owner.armW[i] = 1f;
                    owner.armSnap[i] = 1f;
                    owner.bladeRoll[i] = side * 70f;
                    owner.footW[i] = 0.8f;
                    owner.footAim[i] = owner.Hip(i) + (Vector3.down * 2f + owner.fwd * 2.5f) * owner.S;
                    // The blade line and sparks are drawn only for arms where WeaponOk passes.
                    if (owner.WeaponOk(i))
                    {
                        Glyphs.Line(owner.Wristpos(i), owner.BladeTip(i), (0.25f + 0.4f * q) * owner.S,
                            Pal.A(Color.Lerp(GiPal.CrimsonHot, Color.white, q), 0.9f), 0f, true);
                        if (Random.value < 0.4f)
                            Fx3D.Sparks(owner.BladeTip(i), Random.onUnitSphere, 2, 4f, Color.white, GiPal.CrimsonHot, 0.04f);
                    }
                }
                // Example: h = 0.016 gives 2.24 + a random 0 to 1, so 2 or 3 streaks round out to
                // about 140 per unit of h.
                int streaks = Mathf.RoundToInt(h * 140f + Random.value);
                for (int n = 0; n < streaks; n++)
                {
                    Vector3 p = owner.C + Random.onUnitSphere * (Random.Range(14f, 30f) * owner.S);
                    Glyphs.Line(p, Vector3.Lerp(p, owner.C, Random.Range(0.4f, 0.7f)), Random.Range(0.06f, 0.16f) * owner.S,
                        Pal.A(Random.value < 0.7f ? GiPal.Crimson : Color.white, 0.75f), 0.12f, true);
                }
                Glyphs.Glow(owner.VisorPos, 0.5f * owner.S, (3f + 3f * q) * owner.S, Pal.A(GiPal.Crimson, 0.75f), 0f, true);
                Vfx.Light(owner.C, GiPal.Crimson, 40f * owner.S, 3f + 5f * q, 0f, 0f);
                ScreenFx.Shake(0.15f + 0.35f * q, 0.1f);
            }

            /// <summary>
            /// Fires once, on the first call with q ≥ 0.55. swung guards every later call.
            /// </summary>
            internal void Release(float q, float h)
            {
                if (swung || q < 0.55f)
                    return;
                swung = true;
                // The slash state is reset to side 0 and time 0, starting the swing fresh.
                owner.slashSide = 0;
                owner.slashT = 0f;
                // The crescent is at least 15·S long and grows to gt·2.6 for larger targets.
                owner.Crescent(tp, dive, Mathf.Max(gt * 2.6f, 15f * owner.S), 0.6f);
                // cutFrom is the ground point gt + 18·S back from tp along the dive direction.
                cutFrom = owner.OnGround(tp - dive * (gt + 18f * owner.S));
                ScreenFx.Hitstop(0.18f, 0.03f);
                Anime.ImpactFrames(tp, GiPal.Crimson, 2, 0.06f);
                Sfx.Cue(KaijuCue.SwordClang, tp, 1f);
                Sfx.Play(Sfx.Whoosh, tp, 1f, 0.7f);
            }
        }
    }
}
