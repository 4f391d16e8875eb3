/*
 * Per-phase callbacks for SpaceGodzilla's scripted sequences. Each nested class holds the state of
 * one sequence, and its methods take a phase fraction (used with Lerp and ramps) and a time step h
 * (subtracted from timers). The callbacks write pose targets into fields shared on the owning
 * SpaceGodzilla, such as armAim, armW, psyK, charge, jawWant and crouch, and spawn effects. A
 * sequence's fields must be filled before its callbacks run, since most of them dereference sg, t
 * or the crystal lists without checking.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private sealed partial class Hunter
        {
            /// <summary>
            /// t is only passed on to KaijuOps.Hold, which places it on the computed path around c0
            /// on every call.
            /// </summary>
            public SpaceGodzilla sg; public UnitRef t;
            /// <summary>
            /// c0 is the fixed centre of the orbit; girth is both the base lift above c0 and the
            /// radius scale for rings and debris; spin is the orbit angle in degrees and
            /// accumulates across calls.
            /// </summary>
            public Vector3 c0; public float girth, spin;

            internal void Stage(float q, float h)
            {
                // The spin rate climbs from 200 to 720 per unit of h as q rises. At q = 0.5 the
                // rate is 460, so h = 0.02 adds 9.2 degrees.
                spin += h * Mathf.Lerp(200f, 720f, q);
                var up = Fx.SS(0f, 0.5f, q) * 11f * sg.S * sg.TeleK;
                // The horizontal circle has radius 1.5·S·q, so at q = 0 the held unit sits
                // straight above c0 and the orbit widens as the phase advances.
                var dest = c0 + Vector3.up * (girth + up)
                    + new Vector3(Mathf.Sin(spin * Mathf.Deg2Rad), 0f, Mathf.Cos(spin * Mathf.Deg2Rad)) * (1.5f * sg.S * q);
                // A quarter of the orbit angle is passed as the third argument, so the held unit
                // turns four times slower than it orbits.
                KaijuOps.Hold(t, dest, spin * 0.25f, 0f);
                // psyK and charge are pinned at fixed values on every call; Wind later ramps psyK
                // back down to zero.
                sg.psyK = 1f; sg.charge = 0.7f;
                for (int i = 0; i < 2; i++)
                {
                    // Each hand points 5·S from the body centre toward the held unit, is spread
                    // sideways by Side(i), and bobs on a sine whose phase differs by 3 per arm, so
                    // the two hands never move in step.
                    sg.armAim[i] = sg.C + (dest - sg.C).normalized * (5f * sg.S) + sg.right * (Side(i) * 2f * sg.S)
                        + Vector3.up * (Mathf.Sin(spin * 0.05f + i * 3f) * sg.S);
                    sg.armW[i] = 1f;
                }
                // On about half the calls a ring is drawn at a random height between c0 and the
                // current lift plus two girths.
                if (Random.value < 0.5f) Fx.Ring(c0 + Vector3.up * Random.Range(0f, up + girth * 2f),
                    Fx.Rot(Vector3.up, Vector3.forward), girth, girth * 2.6f, 0.3f, Pal.A(SgPal.Psy, 0.25f), true, true);
                if (Random.value < 0.7f)
                {
                    // The azimuth is drawn over a full turn in radians.
                    var az = Random.Range(0f, 6.2831855f);
                    var v = new Vector3(Mathf.Sin(az), 0f, Mathf.Cos(az));
                    // Rocks spawn on a circle of radius 2·girth. Their velocity is the tangent
                    // Cross(up, v) times 18 plus an upward 6, so the debris swirls around the
                    // column rather than flying outward.
                    Chunks.Emit(ChunkKind.Rock, c0 + v * (girth * 2f) + Vector3.up * Random.Range(0f, up + girth),
                        Vector3.Cross(Vector3.up, v) * 18f + Vector3.up * 6f, Vfx.Dust(c0), Pal.Ink,
                        0.3f * sg.S, 0.15f * sg.S, 1.6f, 1f, 0.2f, sg.groundY);
                }
                if (Random.value < 0.15f) Fx3D.DustPuff(c0 + Random.insideUnitSphere * (girth * 2f), 2f * sg.S * Titans.Smoke);
                ScreenFx.Shake(0.2f, 0.1f);
            }

            /// <summary>
            /// Wind ramps both arm weights and psyK from 1 to 0 as q goes from 0 to 1, undoing the
            /// values Stage pinned at 1.
            /// </summary>
            internal void Wind(float q, float h) { for (int i = 0; i < 2; i++) sg.armW[i] = 1f - q; sg.psyK = 1f - q; }
        }

        private sealed class HuntMove
        {
            /// <summary>
            /// kind 0 re-aims dest at other on every call while other's unit exists, kind 2 adds an
            /// arcing hop, and any other value moves in a straight line.
            /// </summary>
            public int kind;
            public UnitRef other;
            public Vector3 dest;
            /// <summary>
            /// from must be set before the first Travel call, because the position is lerped from
            /// it.
            /// </summary>
            public Vector3 from;
            public Hunter hunt;

            internal void Travel(float q, float h)
            {
                if (kind == 0 && other.unit != null) dest = Aim(other);
                // The hop height is sin(π·q)·8·S: zero at both ends and at most 8·S at q = 0.5.
                var at = Vector3.Lerp(from, dest, q) + Vector3.up * (kind == 2 ? Mathf.Sin(q * Mathf.PI) * 8f * hunt.sg.S : 0f);
                // The unit turns 360·q degrees, so it completes one full turn over the move.
                KaijuOps.Hold(hunt.t, at, 360f * q, 0f);
                hunt.sg.TeleFx(at, hunt.girth * 1.2f, 1f);
            }
        }

        private sealed class Roleplay
        {
            public UnitRef threat;
            public SpaceGodzilla sg;

            internal void Stage(float q, float h)
            {
                if (threat != null && threat.unit != null)
                {
                    // The body turns toward Foot(threat) while the head looks at Aim(threat). Both
                    // are skipped when threat or its unit is null.
                    sg.TurnTo(Foot(threat), 140f, h);          // look at the threat, don't stand on it
                    sg.headBusy = true; sg.headLook = Aim(threat);
                }
                // The -Side(i) offset puts each hand slightly on the opposite side of the body.
                // The arm weights follow q, so the arms blend in over the phase.
                for (int i = 0; i < 2; i++) { sg.armAim[i] = sg.C + sg.fwd * (3f * sg.S) + sg.right * (-Side(i) * 0.6f * sg.S) + Vector3.up * (0.6f * sg.S); sg.armW[i] = q; sg.armDir[i] = Vector3.up; }
                sg.crouch = 0.35f * q; sg.lean = -6f * q; sg.psyK = q; sg.charge = q;
                for (int i = 0; i < 2; i++)
                    if (!sg.shoulderGone[i] && Random.value < 0.4f)
                    {
                        // Lines start on a sphere 1.3 times ShieldRad around the body and reach
                        // only 60 percent of the way to the shoulder tip. Shoulders flagged in
                        // shoulderGone draw none.
                        var tip = sg.C + Random.onUnitSphere * (sg.ShieldRad * 1.3f);
                        Glyphs.Line(tip, Vector3.Lerp(tip, sg.ShoulderTip(i), 0.6f), 0.1f * sg.S, Pal.A(Color.white, 0.6f), 0.1f, true);
                    }
            }
        }

        private sealed class Caster
        {
            public Vector3 at;
            public UnitRef t;
            public SpaceGodzilla sg;
            public List<SpaceCrystal> helpers;
            public IBeamEvader ev;
            public int key;
            public float sndT;

            internal void Windup(float q, float h)
            {
                // While the target's unit exists, at follows it; afterwards at keeps its last
                // value, so the windup and the fire both stay on the last known spot.
                at = t.unit != null ? Aim(t) : at;
                sg.TurnTo(at, 100f, h); sg.headBusy = true; sg.headLook = at;
                sg.mouthK = q; sg.eyeK = q; sg.charge = q; sg.jawWant = 0.4f * q; sg.crouch = 0.3f * q;
                for (int i = 0; i < helpers.Count; i++)
                    if (helpers[i] != null && !helpers[i].broken && Random.value < 0.3f)
                        Glyphs.Bolt(helpers[i].Top, helpers[i].Top + Random.onUnitSphere * (2f * sg.S),
                            0.06f * sg.S, Pal.A(SgPal.Corona, 0.7f), SgPal.Tip, 0.3f * sg.S, 0, 0.06f, 0);
            }

            internal void OnFire(float q, float h)
            {
                var mouth = sg.Mouth;
                // The beam target is chosen in order: the evader's Decoy when an evader is set,
                // otherwise the live aim, otherwise the stored at.
                var tgt = ev != null ? ev.Decoy : (t.unit != null ? Aim(t) : at);
                // BeamOn is called on every fire tick while an evader exists.
                if (ev != null) ev.BeamOn(mouth, SgPal.Corona);
                sg.TurnTo(tgt, 60f, h); sg.headLook = tgt;
                sg.mouthK = 1f; sg.jawWant = 0.9f; sg.eyeK = 1f; sg.charge = 1f; sg.crouch = 0.3f;
                Glyphs.Line(mouth, tgt, 0.9f * sg.S, Pal.A(SgPal.Corona, 0.8f), 0f, true);
                Glyphs.Line(mouth, tgt, 0.35f * sg.S, Pal.A(SgPal.CoronaHot, 1f), 0f, true);
                sg.CoronaArc(mouth, tgt, Random.insideUnitSphere * (1.2f * sg.S), 0.4f * sg.S, 0f, 1f);
                // Every shoulder not flagged in shoulderGone adds its own arc into the target,
                // bowed outward to its side and upward.
                for (int i = 0; i < 2; i++)
                    if (!sg.shoulderGone[i])
                    {
                        var tip = sg.ShoulderTip(i);
                        sg.CoronaArc(tip, tgt, (sg.right * Side(i) * 6f + Vector3.up * 3f) * sg.S, 0.3f * sg.S, 0f, 1f);
                    }
                // Null and broken crystals are skipped; every intact crystal adds a fainter arc
                // into the target.
                for (int i = 0; i < helpers.Count; i++)
                    if (helpers[i] != null && !helpers[i].broken)
                        sg.CoronaArc(helpers[i].Top, tgt, Vector3.up * (4f * sg.S) + Random.insideUnitSphere * (2f * sg.S), 0.24f * sg.S, 0f, 0.85f);
                KaijuWorld.Beam(BeamStyle.Electric, mouth, tgt, 0.9f * sg.S, key);
                Glyphs.Glow(tgt, 0.5f * sg.S, 6f * sg.S, Pal.A(SgPal.Tip, 0.6f), 0f, true);
                Vfx.KeyLight(key, tgt, SgPal.Corona, 40f * sg.S, 5f, 0.4f);
                ScreenFx.Shake(0.35f, 0.08f);
                // Direct damage applies only without an evader, with a live unit and with a target
                // that is not Giant. The amount is 2000·h per call, so the total depends on how
                // long the beam lasts: h = 0.02 gives 40 per call.
                if (ev == null && t.unit != null && !t.Giant) sg.HitSmall(tgt, 4f * sg.S, 200f * h * 10f, Vector3.up * 8f, 24);
                sndT -= h;
                if (sndT <= 0f)
                {
                    sndT = 0.7f;
                }
            }

            /// <summary>
            /// Jaw, charge and crouch fall linearly from their firing values to zero over the
            /// wind-down.
            /// </summary>
            internal void Wind(float q, float h) { sg.jawWant = 0.9f * (1f - q); sg.charge = 1f - q; sg.crouch = 0.3f * (1f - q); }
        }

        private sealed class Gather
        {
            public SpaceGodzilla sg;
            public Vector3 high;
            public List<SpaceCrystal> all;

            internal void Rise(float q, float h)
            {
                // altWant rises from LevH to LevH + 6·S as q goes from 0 to 1, while MoveTo drifts
                // the body toward high.
                sg.MoveTo(high, 6f * sg.S, h, false);
                sg.altWant = sg.LevH + 6f * sg.S * q;
                // The jaw tracks roarK, so the mouth opens with the roar.
                sg.roarK = Fx.SS(0.6f, 1f, q); sg.jawWant = sg.roarK;
                sg.psyK = 1f; sg.charge = 1f; sg.eyeK = 1f;
                for (int i = 0; i < 2; i++)
                {
                    sg.armAim[i] = sg.C + sg.right * (Side(i) * 4.5f * sg.S) + Vector3.up * (3f * sg.S * q);
                    sg.armW[i] = 1f;
                    sg.armDir[i] = sg.right * Side(i) + Vector3.up;
                }
                for (int i = 0; i < all.Count; i++)
                {
                    var c = all[i];
                    // Null or broken crystals are skipped. Line width grows from 0.2·S to 0.6·S,
                    // and alpha from 0.25 to 0.65, as q rises.
                    if (c == null || c.broken) continue;
                    if (Random.value < 0.4f) Glyphs.Line(c.Top, sg.C, (0.2f + 0.4f * q) * sg.S, Pal.A(SgPal.Psy, 0.25f + 0.4f * q), 0f, true);
                    if (Random.value < 0.08f) Fx.Star(c.Top, 3f * sg.S * q, SgPal.Crystal, 0.12f);
                }
                // The ring's outer radius is 20·S·q, so early rings are small and they widen
                // through the rise.
                if (Random.value < 0.2f) Fx.Ring(sg.C, Random.rotation, 2f * sg.S, 20f * sg.S * q, 0.4f, Pal.A(SgPal.Psy, 0.4f), true, true);
                ScreenFx.Shake(0.4f * q, 0.1f);
            }

            internal void Settle(float q, float h)
            {
                // Roar, jaw, psyK and arm weights all fall linearly to zero; charge and eyeK are
                // left as Rise set them.
                sg.roarK = 1f - q; sg.jawWant = sg.roarK; sg.psyK = 1f - q;
                for (int i = 0; i < 2; i++) sg.armW[i] = 1f - q;
            }
        }

        private sealed class RecoilScope
        {
            public SpaceGodzilla sg;
            public Vector3 at;
            public bool back;

            internal void Flinch(float q, float h)
            {
                sg.TurnTo(at, 140f, h);
                sg.headBusy = true; sg.headLook = at;
                // The single factor k scales lean, crouch, jaw, eye and arm weight alike, so all
                // of them share one envelope over the flinch.
                var k = Fx.SS(0f, 0.12f, q) * (1f - Fx.SS(0.8f, 1f, q));
                sg.lean = -18f * k; sg.crouch = 0.2f * k; sg.jawWant = 0.55f * k; sg.eyeK = k;
                // The push-back only runs while q < 0.7, and its speed 9·S·h·(1-q) shrinks as q
                // rises.
                if (back && q < 0.7f)
                {
                    var away = new Vector3(sg.pos.x - at.x, 0f, sg.pos.z - at.z);
                    // The squared-length guard keeps a zero vector from being normalized when the
                    // body stands directly on at.
                    if (away.sqrMagnitude > 0.001f) sg.pos += away.normalized * (9f * sg.S * h * (1f - q));
                }
                for (int i = 0; i < 2; i++)
                {
                    // The hands go up in front, with i = 0 placed at -2.2·S and i = 1 at +2.2·S to
                    // the side.
                    sg.armAim[i] = sg.C + sg.fwd * (3.5f * sg.S) + Vector3.up * (1.5f * sg.S) + sg.right * ((i == 0 ? -1f : 1f) * 2.2f * sg.S);
                    sg.armW[i] = k;
                }
            }
        }

        private sealed class BeamClash
        {
            public UnitRef t;
            public SpaceGodzilla sg;
            public Behemoth be;
            public Hydra hy;
            public List<SpaceCrystal> helpers;
            public float wob;
            public bool win;
            public Vector3 meet;
            public int keyA;
            public float fxT;
            public Color theirCol;
            public float crackT;

            internal void Charge(float q, float h)
            {
                var aim = Aim(t);
                sg.TurnTo(aim, 120f, h); sg.headBusy = true; sg.headLook = aim;
                sg.mouthK = q; sg.eyeK = q; sg.charge = q; sg.psyK = q;
                sg.jawWant = 0.3f * q; sg.crouch = 0.4f * q; sg.lean = -6f * q;
                for (int i = 0; i < 2; i++)
                {
                    sg.armAim[i] = sg.C + sg.right * (Side(i) * 3.5f * sg.S) - sg.fwd * (0.5f * sg.S) + Vector3.up * sg.S;
                    sg.armW[i] = q;
                }
                // The Behemoth path is used when be is set; otherwise hy is dereferenced without a
                // check, so one of the two must be non-null.
                if (be != null) be.ClashCharge(sg.C, q);
                else { hy.Face(sg.pos); hy.DirectHeads(sg.C, 0.5f, true); }
                for (int i = 0; i < helpers.Count; i++)
                    if (helpers[i] != null && !helpers[i].broken && Random.value < 0.3f)
                        Glyphs.Bolt(helpers[i].Top, helpers[i].Top + Random.onUnitSphere * (2f * sg.S),
                            0.06f * sg.S, Pal.A(SgPal.Corona, 0.7f), SgPal.Tip, 0.3f * sg.S, 0, 0.06f, 0);
            }

            internal void Struggle(float k, float h)
            {
                var mouth = sg.Mouth;
                var theirs = be != null ? be.ClashMouth : hy.BodyCenter + Vector3.up * (3f * hy.Scale);
                // share is the fraction of the way from our mouth to theirs where the beams meet.
                // Before settle rises, it wanders around 0.5 by up to ±0.3 of Perlin noise, with
                // wob choosing the noise row. As settle approaches 1 the value blends to 0.97 on a
                // win or 0.03 on a loss, pushing the meeting point toward the loser's mouth. The
                // clamp keeps it within [0.03, 0.97].
                var settle = Fx.SS(0.72f, 1f, k);
                var drift = (Mathf.PerlinNoise(wob, k * 3.6f * 1.7f) - 0.5f) * 0.6f * (1f - settle);
                var share = Mathf.Clamp(Mathf.Lerp(0.5f + drift, win ? 0.97f : 0.03f, settle), 0.03f, 0.97f);
                // meet is kept in a field after the call, and the other combatant's beam is drawn
                // to the same point.
                meet = Vector3.Lerp(mouth, theirs, share);
                var dir = (theirs - mouth).normalized;
                if (be != null) be.ClashBeam(meet, sg.C);
                else { hy.ClashBeams(meet, 0.55f); hy.DirectHeads(meet, 1f, false); hy.Face(sg.pos); }
                sg.TurnTo(theirs, 60f, h); sg.headLook = meet;
                sg.mouthK = 1f; sg.jawWant = 1f; sg.eyeK = 1f; sg.charge = 1f; sg.psyK = 1f;
                sg.crouch = 0.5f; sg.lean = 6f;
                Glyphs.Line(mouth, meet, 1.2f * sg.S, Pal.A(SgPal.Corona, 0.85f), 0f, true);
                Glyphs.Line(mouth, meet, 0.45f * sg.S, Pal.A(SgPal.CoronaHot, 1f), 0f, true);
                sg.CoronaArc(mouth, meet, Random.insideUnitSphere * (1.2f * sg.S), 0.45f * sg.S, 0f, 1f);
                for (int i = 0; i < 2; i++)
                    if (!sg.shoulderGone[i])
                        sg.CoronaArc(sg.ShoulderTip(i), meet, (sg.right * Side(i) * 6f + Vector3.up * 3f) * sg.S, 0.3f * sg.S, 0f, 1f);
                for (int i = 0; i < helpers.Count; i++)
                    if (helpers[i] != null && !helpers[i].broken)
                        sg.CoronaArc(helpers[i].Top, meet, Vector3.up * (4f * sg.S), 0.24f * sg.S, 0f, 0.85f);
                KaijuWorld.Beam(BeamStyle.Electric, mouth, meet, 0.9f * sg.S, keyA);
                Vfx.KeyLight(keyA, meet, SgPal.Corona, 50f * sg.S, 6f, 0.5f);
                // The body is shoved back along the flattened beam direction at 0.6·S per unit
                // time for the whole struggle.
                sg.pos -= Flat(dir) * (0.6f * sg.S * h);
                ScreenFx.Shake(1f + 0.8f * k, 0.15f);
                // Spark bursts at the meeting point are timed by fxT, one every 0.035 units of h;
                // their colours alternate randomly between ours and theirCol.
                fxT -= h;
                if (fxT <= 0f)
                {
                    fxT = 0.035f;
                    var size = (2.5f + 2.5f * k) * sg.S;
                    var rot = Fx.Rot(dir, Vector3.up);
                    Fx.Star(meet, size * 1.6f, Random.value < 0.5f ? SgPal.CoronaHot : theirCol, 0.07f);
                    Fx.Ring(meet, rot, 0.5f * sg.S, size * 2.2f, 0.16f, Pal.A(Random.value < 0.5f ? SgPal.Psy : theirCol, 0.8f), true, true);
                    for (int n = 0; n < 4; n++)
                        Fx.Line(meet, meet + Random.onUnitSphere * (Random.Range(3f, 9f) * sg.S), 0.12f * sg.S, n % 2 == 0 ? SgPal.Corona : theirCol, 0.1f, true);
                    Fx3D.Sparks(meet, Vector3.up, 6, 16f, SgPal.CoronaHot, SgPal.Corona, 0.06f);
                }
                crackT -= h;
                // Every 0.35 units of h, the ground under the meeting point gets a dust blast and
                // a flash.
                if (crackT <= 0f)
                {
                    crackT = 0.35f;
                    var ground = sg.OnGround(meet);
                    Fx3D.DustBlast(ground, 2f * sg.S);
                    Fx.Blast(ground, 8f * sg.S, 9f);
                    Fx3D.Flash(meet, Random.value < 0.5f ? SgPal.Corona : theirCol, 40f * sg.S, 6f, 0.2f);
                }
            }
        }

        private sealed class Dying
        {
            public SpaceGodzilla sg;
            public float side;
            public float a0;

            internal void Slam(float q, float h)
            {
                // k = q² makes the fall accelerate. At q = 0.5 the bank is only 21.25 degrees
                // times side, and it reaches 85 at the end.
                var k = q * q;
                sg.poseOwn = true; sg.poseOwnLegs = true;
                sg.pitchAdd = Mathf.Lerp(0f, -15f, k);
                sg.bankAdd = side * Mathf.Lerp(0f, 85f, k);
                // alt and altWant are both set, so the height follows the curve directly from a0
                // down to 0.4·StandH.
                sg.alt = sg.altWant = Mathf.Lerp(a0, sg.StandH * 0.4f, k);
                sg.jawWant = 0.5f;
                sg.tailWhip = 0.4f * (1f - q);
            }

            /// <summary>
            /// Cradle holds exactly the pose Slam ends on, so the two phases join without a jump.
            /// </summary>
            internal void Cradle(float q, float h)
            {
                sg.poseOwn = true; sg.poseOwnLegs = true;
                sg.pitchAdd = -15f; sg.bankAdd = side * 85f;
                sg.alt = sg.altWant = sg.StandH * 0.4f;
                sg.jawWant = 0.5f * (1f - q);
                sg.deathFade = q;
                // The spark source walks along the tail as (int)(q·12) steps from 0 to 12.
                if (Random.value < 0.3f) Chunks.Emit(ChunkKind.Spark, sg.TailPoint((int)(q * 12f)), Vector3.up * 2f + Random.insideUnitSphere,
                    SgPal.Psy, SgPal.PsyDeep, 0.1f * sg.S, 0.02f, 1.4f, -0.4f, 0.8f, sg.groundY);
            }

            /// <summary>
            /// Lie only reasserts pose ownership and the final pitch and bank; the height is left
            /// as Cradle set it.
            /// </summary>
            internal void Lie(float q, float h)
            {
                sg.poseOwn = true; sg.poseOwnLegs = true;
                sg.pitchAdd = -15f; sg.bankAdd = side * 85f;
            }
        }

        private sealed class Tower
        {
            public UnitRef by;
            public Vector3 at;
            public SpaceGodzilla sg;

            internal void Roar(float q, float h)
            {
                // at follows by while its unit exists and otherwise keeps the last aim.
                if (by != null && by.unit != null) at = Aim(by);
                sg.TurnTo(at, 60f, h);
                sg.headBusy = true; sg.headLook = at + Vector3.up * (4f * sg.S);
                // The jaw, psyK and lean all scale with roarK, so they rise and fall together.
                sg.roarK = Fx.SS(0.1f, 0.4f, q) * (1f - Fx.SS(0.85f, 1f, q));
                sg.jawWant = sg.roarK; sg.eyeK = 1f; sg.psyK = sg.roarK * 0.6f;
                sg.lean = -6f * sg.roarK;
                if (q > 0.3f && Random.value < 0.15f)
                    Fx.Ring(sg.HeadPos, Fx.Rot(sg.fwd, Vector3.up), 1f * sg.S, 10f * sg.S, 0.4f, Pal.A(SgPal.Psy, 0.25f), true, true);
            }

            internal void Act(float q, float h)
            {
                sg.mouthK = 1f; sg.jawWant = 0.7f;
                // The arc tip slides from 40 to 70 percent of the way toward at as q rises, while
                // its width and final argument fade to zero.
                var tip = Vector3.Lerp(sg.Mouth, at, 0.4f + 0.3f * q) + Random.insideUnitSphere * (2f * sg.S);
                sg.CoronaArc(sg.Mouth, tip, Random.insideUnitSphere * (3f * sg.S), 0.25f * sg.S * (1f - q), 0f, 1f - q);
            }
        }

        private sealed class Harmony
        {
            public SpaceGodzilla sg;
            public List<SpaceCrystal> all;

            internal void Stage(float r, float h)
            {
                sg.roarK = r; sg.jawWant = r; sg.psyK = 1f; sg.charge = 1f;
                // The arm weights follow r, so the arms rise with the ramp.
                for (int i = 0; i < 2; i++) { sg.armAim[i] = sg.C + sg.right * (Side(i) * 4f * sg.S) + Vector3.up * (2f * sg.S); sg.armW[i] = r; }
                for (int i = 0; i < all.Count; i++) if (all[i] != null && !all[i].broken && Random.value < 0.5f)
                        Glyphs.Line(all[i].Top, sg.C, (0.2f + 0.6f * r) * sg.S, Pal.A(SgPal.Psy, 0.3f + 0.5f * r), 0f, true);
                // The ring shrinks as r rises: its radii are 22·S to 25·S at r = 0 and 2·S to 3·S
                // at r = 1, so the rings close in on the body.
                if (Random.value < 0.4f) Fx.Ring(sg.C, Random.rotation, 20f * sg.S * (1f - r) + 2f * sg.S, 22f * sg.S * (1f - r) + 3f * sg.S, 0.15f, Pal.A(SgPal.Psy, 0.5f), true, true);
                // Sparks appear on a 20·S sphere around the body with zero velocity.
                if (Random.value < 0.3f) Chunks.Emit(ChunkKind.Spark, sg.C + Random.onUnitSphere * (20f * sg.S), Vector3.zero, SgPal.Psy, SgPal.Crystal,
                    0.15f * sg.S, 0.03f, 0.5f, 0f, 0f, sg.groundY);
                ScreenFx.Shake(0.5f * r, 0.1f);
            }
        }

        private sealed class Heel
        {
            public UnitRef g;
            public SpaceGodzilla sg;
            public float clash;
            public int keyA, keyB;

            internal void Root(float q, float h)
            {
                // When g.beast is set the head point is used; otherwise Aim(g) is used.
                var gy = g.beast != null ? g.beast.HeadPoint : Aim(g);
                sg.TurnTo(gy, 90f, h); sg.headBusy = true; sg.headLook = gy; sg.mouthK = q; sg.jawWant = 0.5f * q; sg.eyeK = 1f;
                // BidPose is repeated on every call of every Heel phase.
                KaijuOps.BidPose(g, sg.C, false, sg.C, 0.2f);
            }

            internal void Act(float r, float h)
            {
                var gy = g.unit != null && g.beast != null ? g.beast.HeadPoint : Aim(g);
                var mouth = sg.Mouth;
                KaijuOps.BidPose(g, sg.C, false, sg.C, 0.2f);
                // clash runs from 0.5 toward 0.92 and jitters by ±0.03 at 13 radians per second.
                clash = Mathf.Lerp(0.5f, 0.92f, Fx.SS(0.2f, 1f, r)) + 0.03f * Mathf.Sin(Time.time * 13f);
                // The lerp goes from gy toward our mouth, so a clash of 0.92 puts the meeting
                // point close to our mouth: the opposing beam gains ground as r rises.
                var meet = Vector3.Lerp(gy, mouth, clash);
                for (int i = 0; i < 2; i++)
                    sg.CoronaArc(mouth, meet, Random.insideUnitSphere * (1.2f * sg.S), 0.4f * sg.S, 0f, 1f);
                VfxBeam.Draw(BeamStyle.Atomic, gy, meet, 0.7f * sg.S, keyA);
                Fx.Star(meet, (4f + 3f * Mathf.Sin(Time.time * 20f)) * sg.S, Color.white, 0f);
                Glyphs.Glow(meet, 1f * sg.S, 7f * sg.S, Pal.A(Color.Lerp(SgPal.Corona, BePal.Ray, r), 0.7f), 0f, true);
                if (Random.value < 0.5f)
                    Chunks.Emit(ChunkKind.Spark, meet, Random.insideUnitSphere * 14f, Random.value < 0.5f ? SgPal.CoronaHot : BePal.RayCore, Color.white,
                        0.12f * sg.S, 0.02f, 0.6f, 4f, 0.3f, sg.groundY);
                sg.mouthK = 1f; sg.jawWant = 0.85f;
                sg.lean = -10f * r;
                // The push-back grows with r and points away from gy in the horizontal plane.
                sg.pos -= Flat(gy - mouth) * (1.2f * sg.S * h * r);
                ScreenFx.Shake(0.4f + 0.6f * r, 0.1f);
            }

            internal void Wind(float q, float h)
            {
                var gy = g.unit != null && g.beast != null ? g.beast.HeadPoint : Aim(g);
                // The beam now lands on the body centre rather than a meeting point, and it uses
                // keyB instead of keyA.
                VfxBeam.Draw(BeamStyle.Atomic, gy, sg.C + Random.insideUnitSphere * sg.S, 0.9f * sg.S, keyB);
                KaijuOps.BidPose(g, sg.C, false, sg.C, 0.2f);
                sg.poseOwn = true;
                // poseOwn lets pitchAdd take hold, tilting the body back up to 25 degrees as q
                // reaches 1.
                sg.pitchAdd = -25f * q;
                sg.jawWant = 1f; sg.roarK = 1f - q;
                if (Random.value < 0.4f) VfxKit.Explosion(sg.C + Random.insideUnitSphere * (2f * sg.S), 1.5f * sg.S, BlastKind.Atomic);
            }
        }

        private sealed partial class Pierce
        {
            public UnitRef t;
            public SpaceGodzilla sg;
            public Vector3 from, land;
            public float girth, spin;
            public Vector3 line;
            public List<SpaceCrystal> spears;

            internal void Wind(float q, float h)
            {
                // Nothing runs once the target's unit is gone or it is Dead.
                if (t.unit == null || t.Dead) return;
                sg.TurnTo(Foot(t), 160f, h);
                sg.roarK = Fx.SS(0.25f, 1f, q); sg.jawWant = sg.roarK;
                sg.crouch = 0.35f * q; sg.lean = -8f * q; sg.psyK = q;
                for (int i = 0; i < 2; i++)
                {
                    sg.armAim[i] = sg.C + sg.right * (Side(i) * 3.6f * sg.S) - Vector3.up * (1.2f * sg.S) + sg.fwd * (0.8f * sg.S);
                    sg.armDir[i] = sg.right * Side(i); sg.armW[i] = q;
                }
                // The chance scales with h, so lines appear at about 20 per unit time: h = 0.02
                // gives a 40 percent chance per call.
                if (Random.value < h * 20f) Glyphs.Line(sg.C + Random.onUnitSphere * (9f * sg.S), sg.C, 0.15f * sg.S, Pal.A(SgPal.Psy, 0.6f), 0.1f, true);
                // The glow radius grows from 2·S to 6·S and its alpha from 0.25 to 0.6 as q rises.
                Glyphs.Glow(sg.C, 1f * sg.S, (2f + 4f * q) * sg.S, Pal.A(SgPal.Psy, 0.25f + 0.35f * q), 0f, true);
            }
        }
    }
}
