/*
 * Per-frame step methods for the moth's set-piece moves. Each takes a value q and a frame time dt,
 * writes pose fields on the shared Mothra (poseOwn, pitchAdd, wing holds and glows, look targets),
 * and spawns effects, damage, heals, lifts or leg motion. Each scope class holds the state one
 * move needs: its targets, countdown timers, mote lists and delegate fields whose (q, dt) or
 * (Vector3, Vector3) shape matches its methods. The countdown timers (fxT, boltT, liftT, rain,
 * flow) drop by dt and are then reset to a fixed or random interval, so emission rates follow
 * seconds rather than frames, with at most one burst per frame. Several moves hand off pose values
 * between their phases so that running them in order shows no jump.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static FennoVio.KaijuOps;
using Random = UnityEngine.Random;

namespace FennoVio
{
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        // the storm: a spinning column of dust and sparks that throws bolts and lifts small units
        private sealed partial class TempestScope
        {
            /// <summary>
            /// Uses state from the rest of TempestScope: total, station, eye, swirl, spinS, R,
            /// titan, caught, bid, win and three timers. Power follows Fx.SS of q between 0 and
            /// 0.7, and most rates and sizes below scale with it.
            /// </summary>
            internal void Storm(float q, float dt)
            {
                // Used only for the wobble in the bidden titan's pose when win is set.
                float time = q * total;
                float power = Fx.SS(0f, 0.7f, q);
                // Holds near station while the pose fields below are overwritten every frame, so
                // nothing from an earlier phase carries over.
                moth.FlyTo(station, 6f * moth.S, dt, false);
                moth.poseOwn = true;
                moth.pitchAdd = 46f;
                moth.bankAdd = 0f;
                moth.flapRate = Mathf.Lerp(1.3f, 3.3f, power);
                moth.flapAmp = Mathf.Lerp(48f, 72f, power);
                moth.flapMid = -4f;
                moth.bodyGlow = 0.6f * power;
                moth.eyeK = power;
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = power;
                moth.headLook = eye;
                // Swirl gains 120 to 380 degrees per second times spinS. At power 1 and dt 0.02
                // that is 7.6 degrees times spinS in a frame. The spark ring, the Shift and the
                // titan's circling all read this angle.
                swirl += (120f + 260f * power) * dt * spinS;
                // Shake and downwash fire on each frame that downBeat is true, and both grow
                // stronger with power.
                if (moth.downBeat)
                {
                    ScreenFx.Shake(0.3f + 0.7f * power, 0.15f);
                    VfxKit.Downwash(eye, 0.5f + 0.5f * power, moth.S);
                }

                // The timer is set back to 0.035 rather than having 0.035 added, so leftover time
                // is dropped and a slow frame still yields only one burst.
                fxT -= dt;
                if (fxT <= 0f)
                {
                    fxT = 0.035f;
                    for (int i = 0; i < 3; i++)
                    {
                        // Outward points from the eye at angle ang, and along is outward turned a
                        // quarter turn about up, so the two are at right angles in the ground
                        // plane.
                        float ang = (swirl + Random.Range(0f, 360f)) * Mathf.Deg2Rad;
                        // Spawn radius is between a quarter of R and R.
                        float rad = Random.Range(0.25f, 1f) * R;
                        Vector3 outward = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                        Vector3 along = new Vector3(Mathf.Cos(ang), 0f, -Mathf.Sin(ang));
                        // Height is multiplied by power, so early in the storm every spark starts
                        // at eye height and the column grows upward as power rises.
                        float height = Random.Range(0.5f, 13f) * moth.S * power;
                        Vector3 at = eye + outward * rad + Vector3.up * height;
                        // Swirl speed grows with radius: the last factor is 1 at rad = R and 0.625
                        // at rad = 0.25 R. It also carries a fixed inward pull of 4 moth.S and an
                        // updraft of 5 moth.S.
                        Vector3 vel = along * ((18f + 20f * power) * moth.S * (0.5f + 0.5f * rad / R))
                                      - outward * (4f * moth.S) + Vector3.up * (5f * moth.S);
                        // Only the first of each three gets a dust puff, and only the second
                        // throws a rock, and only once power passes 0.4.
                        if (i == 0)
                            Fx3D.Puff(at, vel * 0.5f, 1.6f * moth.S, 5f * moth.S, 1f,
                                Pal.A(BePal.Dust, 0.35f * power * Titans.Smoke), Pal.A(BePal.DustDark, 0f), false);
                        // Unlike the puff and the rock, each of the three spawns gets a streak
                        // line and a spark.
                        Fx.Line(at, at + along * (Random.Range(4f, 9f) * moth.S) - outward * moth.S,
                            Random.Range(0.06f, 0.2f) * moth.S, Pal.A(Color.white, 0.4f * power), 0.25f, true);
                        Chunks.Emit(ChunkKind.Spark, at, vel, MoPal.Any(), MoPal.Gold, 0.13f * moth.S, 0.03f, 1.4f, 0.5f, 0.2f, eye.y);
                        if (i == 1 && power > 0.4f)
                            Chunks.Emit(ChunkKind.Rock, eye + outward * rad + Vector3.up * moth.S,
                                vel * 0.8f + Vector3.up * (8f * moth.S), BePal.Dust, BePal.DustDark,
                                0.3f * moth.S, 0.25f * moth.S, 1.6f, 14f, 0.1f, eye.y);
                    }
                    // Each burst has a 25 percent times power chance of a flat ring around the
                    // column, so no rings appear at power 0.
                    if (Random.value < 0.25f * power)
                        Fx.Ring(eye + Vector3.up * (Random.Range(1f, 9f) * moth.S), Fx.Rot(Vector3.up, Vector3.forward),
                            R * 0.5f, R * 1.1f, 0.5f, Pal.A(Color.white, 0.18f * power), true, true);
                }

                boltT -= dt;
                if (boltT <= 0f)
                {
                    // Bolts come at a random interval between 0.1 and 0.24 seconds.
                    boltT = Random.Range(0.1f, 0.24f);
                    Vector3 start = eye + Random.insideUnitSphere * R + Vector3.up * (7f * moth.S);
                    Vector3 end = start + Random.insideUnitSphere * (9f * moth.S);
                    Glyphs.Bolt(start, end, 0.12f * moth.S, MoPal.Gold, Color.white, 0.8f, 1, 0.1f, 0);
                    // Only 40 percent of bolts strike something. Otherwise the bolt is just the
                    // one drawn above.
                    if (Random.value < 0.4f)
                    {
                        UnitRef struck = null;
                        // While the titan is alive it takes 60 percent of strikes, which is 24
                        // percent of all bolts. The rest, and every strike once the titan is gone,
                        // go to a random entry of the moth.scratch query around the eye, and none
                        // land if that query comes back empty.
                        if (titan != null && titan.unit != null && !titan.Dead && Random.value < 0.6f)
                        {
                            struck = titan;
                        }
                        else
                        {
                            moth.SmallIn(eye, R, moth.scratch, 30);
                            if (moth.scratch.Count > 0)
                                struck = moth.scratch[Random.Range(0, moth.scratch.Count)];
                        }
                        if (struck != null)
                        {
                            // Giants are hit above their aim point, raised by twice their scale,
                            // and other units at their center.
                            Vector3 hitAt = struck.Giant
                                ? Mothra.Aim(struck) + Vector3.up * (2f * KaijuOps.ScaleOf(struck))
                                : struck.Center;
                            Glyphs.Bolt(moth.C + Random.insideUnitSphere * (5f * moth.S), hitAt, 0.3f * moth.S,
                                MoPal.Gold, Color.white, 0.9f, 2, 0.14f, 0);
                            Fx.Star(hitAt, 3f * moth.S, MoPal.GoldHot, 0.12f);
                            Vfx.Light(hitAt, MoPal.Gold, 20f * moth.S, 4f, 0.12f, 0f);
                            // Giants take a base of 60 and small units 190, both passed through
                            // moth.Dmg.
                            moth.Hurt(struck, moth.Dmg(struck.Giant ? 60f : 190f), Vector3.zero);
                        }
                    }
                }

                liftT -= dt;
                // liftT is not reset while power is 0.3 or less, so it stays at or below zero and
                // the first lift pass runs on the frame power crosses 0.3.
                if (liftT <= 0f && power > 0.3f)
                {
                    liftT = 0.12f;
                    // This refills moth.scratch, the same buffer the bolt pick above filled, so the
                    // bolt has to finish with its target before this pass runs.
                    moth.SmallIn(eye + Vector3.up * (4f * moth.S), R, moth.scratch, 60);
                    for (int i = 0; i < moth.scratch.Count; i++)
                    {
                        UnitRef unit = moth.scratch[i];
                        // Lift passes repeat every 0.12 seconds, and this check keeps each unit in
                        // caught only once.
                        if (!caught.Contains(unit))
                            caught.Add(unit);
                        Vector3 offset = unit.Center - eye;
                        offset.y = 0f;
                        float dist = offset.magnitude;
                        // Below 0.1 the direction falls back to forward instead of dividing by a
                        // near-zero distance.
                        Vector3 dir = dist > 0.1f ? offset / dist : Vector3.forward;
                        // This is dir turned a quarter turn about up. For dir equal to outward
                        // above it gives exactly along, so lifted units circle the same way the
                        // sparks do.
                        Vector3 tangent = new Vector3(dir.z, 0f, -dir.x);
                        float ceiling = 6f * moth.S;
                        // Units below the ceiling rise at 9 and those above sink at 1, so lifted
                        // units bob around 6 times moth.S above the eye.
                        float rise = unit.Center.y - eye.y < ceiling ? 9f : -1f;
                        // The radial term holds units near a ring of radius 8 times moth.S. With
                        // moth.S of 1, a unit 2 out gets (8 - 2) times 0.8 = 4.8 outward, and one
                        // 20 out gets -9.6, clamped to -6 inward.
                        Hydra.Fling(unit, tangent * (15f + 9f * power)
                                          + dir * Mathf.Clamp((8f * moth.S - dist) * 0.8f, -6f, 6f)
                                          + Vector3.up * rise);
                    }
                }

                if (titan != null && titan.unit != null && !titan.Dead)
                {
                    // The bid is tried again each frame once power passes 0.3, until it succeeds.
                    // Nothing here clears bid, so after one success it stays set for the rest of
                    // the step calls.
                    if (!bid && power > 0.3f)
                    {
                        bid = KaijuOps.Bid(titan);
                        if (bid)
                            moth.bidden = titan;
                    }
                    // Half the swirl angle, so the bidden titan circles at half the storm's spin,
                    // while the Shift below uses the full swirl.
                    Vector3 spin = Quaternion.Euler(0f, swirl * 0.5f, 0f) * Vector3.forward;
                    // The pose point is Foot plus spin times 10, and that 10 is not scaled by
                    // moth.S. With win set, the last argument wobbles between 0.2 and 0.8;
                    // otherwise it is 1.
                    if (bid)
                        KaijuOps.BidPose(titan, Mothra.Foot(titan) + spin * 10f, true,
                            Mothra.Aim(titan) + Vector3.up * (4f * KaijuOps.ScaleOf(titan)) + spin * (2f * moth.S),
                            win ? 0.5f + 0.3f * Mathf.Sin(time * 9f) : 1f);
                    // The titan is shifted along the full swirl heading at 1.6 moth.S per second
                    // times power, so with power 1 and dt 0.02 the step is 0.032 moth.S.
                    if (win)
                        KaijuOps.Shift(titan, Quaternion.Euler(0f, swirl, 0f) * Vector3.forward * (1.6f * moth.S * dt * power));
                }
            }

            /// <summary>
            /// Raise, Sweep and Storm all hold pitchAdd at 46, so the storm's tilt stays unchanged
            /// across these phases. Raise brings wingHold up with q at a fixed 42 degree hold
            /// angle.
            /// </summary>
            internal void Raise(float q, float dt)
            {
                moth.poseOwn = true;
                moth.pitchAdd = 46f;
                moth.wingHold = q;
                moth.wingHoldAng = 42f;
                moth.bodyGlow = 1f;
            }

            internal void Sweep(float q, float dt)
            {
                moth.poseOwn = true;
                moth.pitchAdd = 46f;
                moth.wingHold = 1f;
                // Sweep starts at Raise's 42 degrees and swings to -80 by Fx.Out(q), with the
                // wings held fully the whole time.
                moth.wingHoldAng = Mathf.Lerp(42f, -80f, Fx.Out(q));
            }

            /// <summary>
            /// Settle lowers pitch from 46 to 34 and brings wing hold, body glow and all four wing
            /// glows from 1 down to 0 as q goes from 0 to 1.
            /// </summary>
            internal void Settle(float q, float dt)
            {
                moth.poseOwn = true;
                moth.pitchAdd = 46f - 12f * q;
                moth.wingHold = 1f - q;
                moth.bodyGlow = 1f - q;
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = 1f - q;
            }
        }

        // golden rain that mends the moth itself or an ally
        private sealed class HealScope
        {
            public UnitRef o;
            public bool self;
            public Mothra moth;
            public float rain;
            public float total;
            public float dur;
            public bool machine;
            public Action<float, float> healStep;

            internal void Heal(float q, float dt)
            {
                // With no unit or a dead target, the step returns before touching the pose, so it
                // neither moves the moth nor heals.
                if (o.unit == null || o.Dead)
                    return;
                // Self-heal centers the effects on moth.C; healing another centers them on
                // Mothra.Aim(o).
                Vector3 at = self ? moth.C : Mothra.Aim(o);
                if (!self)
                {
                    // For another unit the moth hovers 10 moth.S above the aim point. For self it
                    // holds near moth.T3.
                    moth.FlyTo(at + Vector3.up * (10f * moth.S), 20f * moth.S, dt, false);
                    moth.headLook = at;
                }
                else
                {
                    moth.FlyTo(moth.T3, 3f * moth.S, dt, false);
                }
                // Glow ramps up over q from 0 to 0.12 and down over q from 0.9 to 1, and stays at
                // 1 in between.
                float glow = Fx.SS(0f, 0.12f, q) * (1f - Fx.SS(0.9f, 1f, q));
                moth.poseOwn = true;
                moth.pitchAdd = self ? 34f : 14f;
                moth.bankAdd = 0f;
                moth.wingHold = 0.75f * glow;
                // The sway and the wing pulses use Time.time, not q, so their rhythm follows the
                // game clock whatever the phase length.
                moth.wingHoldAng = -10f + 4f * Mathf.Sin(Time.time * 2f);
                moth.flapRate = 1.1f;
                moth.flapAmp = 26f;
                moth.bodyGlow = 0.5f * glow;
                // The Sin term is offset by w radians, so each of the four wings pulses slightly
                // out of step with the next.
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = glow * (0.6f + 0.4f * Mathf.Sin(Time.time * 3f - w));

                rain -= dt;
                if (rain <= 0f)
                {
                    rain = 0.03f;
                    // Scatter sizes follow moth.S for self and the target's scale otherwise.
                    float size = self ? moth.S : KaijuOps.ScaleOf(o);
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 start = moth.WingPoint(Random.Range(0, 4), Random.Range(0.2f, 1f));
                        // Dividing by 1.3 gives a velocity that covers the straight line to a
                        // scattered point near the target in 1.3 seconds, if no other force acts.
                        Vector3 vel = (at + Random.insideUnitSphere * (2.4f * size) - start) / 1.3f;
                        Chunks.Emit(ChunkKind.Spark, start, vel + Random.insideUnitSphere * 0.6f,
                            Random.value < 0.7f ? MoPal.Gold : MoPal.GoldHot, MoPal.GoldDeep,
                            0.16f * moth.S, 0.05f * moth.S, 1.3f, 0f, 0f, moth.groundY - 50f);
                    }
                    if (Random.value < 0.3f)
                        Fx.Star(at + Random.insideUnitSphere * (2.5f * size), 1.3f * moth.S, MoPal.GoldHot, 0.25f);
                    if (Random.value < 0.15f)
                        Fx.Ring(at, Fx.Rot(Vector3.up, Vector3.forward), 0.5f * size, 4f * size, 0.6f,
                            Pal.A(MoPal.Gold, 0.35f), true, true);
                }

                // Per-frame share of total. If the step runs for dur seconds, the shares add up to
                // total: for example, total 300, dur 2 and dt 0.02 give 3 per frame over 100
                // frames.
                float amount = total * dt / dur;
                if (self)
                    moth.Mend(amount);
                else if (!machine)
                    KaijuAid.Mend(o, amount);
                // The chance is about 1.5 per second of the step: at dt 0.02 it is 3 percent per
                // frame.
                if (Random.value < dt * 1.5f)
                    Bleeding.Stop(o);
            }
        }

        // the wings lose their life as the moth glides down and fades
        private sealed class FadeScope
        {
            public Mothra moth;
            public Vector3 glide;
            public float alt0;
            public float pitch0;
            public List<Vector3> motes;
            public Action<float, float> glideStep;
            public Action<float, float> fadeStep;

            internal void Glide(float q, float dt)
            {
                // Inline form of q squared times (3 - 2q). It is 0 at q = 0, 0.5 at q = 0.5 and 1
                // at q = 1, with flat ends.
                float ease = q * q * (3f - 2f * q);
                // The glide drift is multiplied by (1 - q), so the forward slide slows to a stop
                // as q reaches 1.
                moth.pos += glide * (dt * (1f - q));
                // Altitude settles from alt0 to 0.55 of StandH, the same target that Dim uses.
                moth.alt = Mathf.Lerp(alt0, moth.StandH * 0.55f, ease);
                moth.poseOwn = true;
                moth.pitchAdd = Mathf.Lerp(pitch0, -6f, ease);
                moth.bankAdd = 7f * Mathf.Sin(q * 5f) * (1f - q);
                moth.flapRate = 0f;
                // Wings are fully held once q reaches 0.25.
                moth.wingHold = Mathf.Clamp01(q * 4f);
                moth.wingHoldAng = Mathf.Lerp(22f, 2f, ease);
                moth.wingFold = 0f;
                moth.abdCurl = 8f * ease;
                // Glide ends on pitch -6, hold angle 2 and wingLife 0.25, and Fade starts from
                // exactly those values, so Fade run after Glide shows no jump.
                moth.wingLife = Mathf.Lerp(1f, 0.25f, q);
                moth.bodyGlow = 0f;
                moth.eyeK = 0f;
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = 0.5f * (1f - q);
                for (int l = 0; l < 6; l++)
                    moth.legW[l] = 0f;
                // At 60 or fewer frames per second the chance is 1 or more, so a shed happens
                // every frame.
                if (Random.value < dt * 60f)
                    moth.Shed(2, 0f, Vector3.zero);
                // The mote list is shared with the other steps that fill it, and additions stop
                // once it holds 48.
                if (motes.Count < 48 && Random.value < dt * 20f)
                    motes.Add(moth.WingPoint(Random.Range(0, 4), Random.Range(0.2f, 1f))
                              + Vector3.up * (Random.Range(2f, 7f) * moth.S));
            }

            internal void Fade(float q, float dt)
            {
                moth.poseOwn = true;
                moth.pitchAdd = -6f;
                moth.bankAdd = 0f;
                moth.flapRate = 0f;
                moth.wingHold = 1f;
                moth.wingHoldAng = Mathf.Lerp(2f, -9f, q);
                moth.wingLife = Mathf.Lerp(0.25f, 0f, q);
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = 0f;
                // Shedding chance falls with (1 - q) and reaches zero as the fade finishes.
                if (Random.value < dt * 30f * (1f - q))
                    moth.Shed(1, 0.3f, Vector3.zero);
                if (motes.Count < 48 && Random.value < dt * 14f)
                    motes.Add(moth.C + Random.insideUnitSphere * (4f * moth.S)
                              + Vector3.up * (Random.Range(3f, 8f) * moth.S));
            }
        }

        // the moth hovers over a titan and pours its power into it
        private sealed class GiftScope
        {
            public UnitRef god;
            public Mothra moth;
            public bool near;
            public Func<Vector3> above;
            public bool bid;
            public float flow;
            public Action<float, float> raiseStep;
            public Action<float, float> pourStep;

            /// <summary>
            /// The point sits above the titan's aim point by 11 moth.S plus 4 times its scale. It
            /// is pushed 5 moth.S toward the side the moth is on, based on Mothra.Flat of the
            /// moth's position minus the titan's foot, so the moth does not have to cross over the
            /// titan to reach it.
            /// </summary>
            internal Vector3 AbovePoint()
            {
                return Mothra.Aim(god) + Vector3.up * (11f * moth.S + 4f * KaijuOps.ScaleOf(god))
                       + Mothra.Flat(moth.pos - Mothra.Foot(god)) * (5f * moth.S);
            }

            internal void Raise(float q, float dt)
            {
                // Raise skips everything, including the pose, once the titan's unit is gone.
                if (god.unit == null)
                    return;
                // Raise and Pour go through the above delegate, not AbovePoint directly, so they
                // follow whatever point is stored there. When near is false the moth holds near T3
                // instead.
                if (near)
                    moth.FlyTo(above(), 10f * moth.S, dt, false);
                else
                    moth.FlyTo(moth.T3, 2f * moth.S, dt, false);
                moth.TurnTo(Mothra.Foot(god), 200f, dt);
                moth.headLook = Mothra.Aim(god) + Vector3.up * (3f * KaijuOps.ScaleOf(god));
                float open = Fx.SS(0f, 0.6f, q);
                moth.poseOwn = true;
                moth.pitchAdd = 30f * open;
                moth.bankAdd = 0f;
                moth.flapRate = 0f;
                moth.wingHold = open;
                moth.wingHoldAng = -16f * open;
                moth.bodyGlow = 0.8f * open;
                moth.eyeK = open;
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = Fx.SS(0.15f * w, 0.4f + 0.15f * w, q);
                if (bid)
                    KaijuOps.BidPose(god, moth.C, false, moth.C, 0f);
                // True on the frame where q passes 0.55, if q grows by dt/1.5 per frame. That
                // makes the two rings and the jaw opening happen once.
                if (q > 0.55f && q - dt / 1.5f <= 0.55f)
                {
                    Fx.Ring(moth.HeadPos, Fx.Rot(moth.headDir, Vector3.up), 0.5f * moth.S, 9f * moth.S, 0.8f,
                        Pal.A(MoPal.GoldHot, 0.5f), true, true);
                    Fx.Ring(moth.HeadPos, Fx.Rot(moth.headDir, Vector3.up), 0.5f * moth.S, 5f * moth.S, 0.6f,
                        Pal.A(Color.white, 0.5f), true, true);
                    moth.jawWant = 1f;
                }
                if (Random.value < dt * 30f)
                    moth.Shed(1, 0f, Vector3.zero);
            }

            internal void Pour(float q, float dt)
            {
                if (near && god.unit != null)
                    moth.FlyTo(above(), 6f * moth.S, dt, false);
                else
                    moth.FlyTo(moth.T3, 2f * moth.S, dt, false);
                moth.poseOwn = true;
                moth.pitchAdd = 30f;
                moth.bankAdd = 0f;
                moth.flapRate = 0f;
                moth.wingHold = 1f;
                moth.wingHoldAng = -16f;
                // Wing life holds until q is 0.2 and is gone by q = 1, while body glow and eyes
                // fade evenly with q.
                moth.wingLife = 1f - Fx.SS(0.2f, 1f, q);
                moth.bodyGlow = 1f - q;
                moth.eyeK = 1f - q;
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = 1f;
                if (bid && god.unit != null)
                    KaijuOps.BidPose(god, moth.C, false, moth.C, 0f);

                flow -= dt;
                // If the titan is gone, flow is never reset, so every later frame returns here
                // without spawning.
                if (flow > 0f || god.unit == null)
                    return;
                // Every 0.02 seconds four sparks stream from the moth to the titan.
                flow = 0.02f;
                Vector3 target = Mothra.Aim(god) + Vector3.up * (2f * KaijuOps.ScaleOf(god));
                for (int i = 0; i < 4; i++)
                {
                    // The chance of a spark starting at the body instead of a wing rises from 0.3
                    // to 0.8 with q, so the stream shifts to the body as the wings lose life.
                    Vector3 start = Random.value < 0.3f + 0.5f * q
                        ? moth.C + Random.insideUnitSphere * (2.4f * moth.S)
                        : moth.WingPoint(Random.Range(0, 4), Random.Range(0.1f, 1f));
                    Vector3 end = target + Random.insideUnitSphere * (2.5f * KaijuOps.ScaleOf(god));
                    // Dividing by flight gives a velocity that reaches the end point in flight
                    // seconds in a straight line, plus a random jitter up to moth.S.
                    float flight = Random.Range(0.9f, 1.4f);
                    Chunks.Emit(ChunkKind.Spark, start, (end - start) / flight + Random.insideUnitSphere * moth.S,
                        Random.value < 0.7f ? MoPal.Gold : MoPal.GoldHot, MoPal.GoldDeep,
                        0.2f * moth.S, 0.06f * moth.S, flight, 0f, 0f, moth.groundY - 50f);
                }
                if (Random.value < 0.25f)
                    Fx.Line(moth.WingPoint(Random.Range(0, 4), Random.Range(0.2f, 1f)),
                        target + Random.insideUnitSphere * moth.S, 0.12f * moth.S,
                        Pal.A(MoPal.GoldHot, 0.35f), 0.3f, true);
                if (Random.value < 0.2f)
                    Fx.Star(target + Random.insideUnitSphere * (3f * moth.S), 1.6f * moth.S, MoPal.GoldHot, 0.2f);
            }
        }

        // the moth rises and sends streams of gold down to the fallen
        private sealed class ReviveScope
        {
            public Mothra moth;
            public float alt0;
            public float top;
            public float flow;
            public List<Fallen.Rec> back;
            public Action<float, float> riseStep;
            public Action<float, float> reviveStep;

            internal void Rise(float q, float dt)
            {
                // Eased value of q that drives altitude, pitch, wing hold, glows and jaw together.
                float ease = Fx.SS(0f, 1f, q);
                // Altitude climbs from alt0 to top, while flapping eases from 1.5 to 0 as the
                // wings lock open.
                moth.alt = Mathf.Lerp(alt0, top, ease);
                moth.poseOwn = true;
                moth.pitchAdd = 34f * ease;
                moth.bankAdd = 0f;
                moth.flapRate = Mathf.Lerp(1.5f, 0f, ease);
                moth.wingHold = ease;
                moth.wingHoldAng = -20f * ease;
                moth.bodyGlow = ease;
                moth.eyeK = ease;
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = ease;
                // The head looks straight up, 10 moth.S above where it is now.
                moth.headLook = moth.HeadPos + Vector3.up * (10f * moth.S);
                moth.jawWant = ease;
                if (Random.value < dt * 40f)
                    moth.Shed(2, 0.2f, Vector3.zero);
            }

            internal void Revive(float q, float dt)
            {
                moth.poseOwn = true;
                moth.pitchAdd = 34f;
                moth.bankAdd = 0f;
                moth.flapRate = 0f;
                moth.wingHold = 1f;
                moth.wingHoldAng = -20f;
                // Wing life holds until q is 0.3 and drains to 0 by q = 1, while body and eyes
                // stay at full glow.
                moth.wingLife = 1f - Fx.SS(0.3f, 1f, q);
                moth.bodyGlow = 1f;
                moth.eyeK = 1f;
                for (int w = 0; w < 4; w++)
                    moth.wingGlow[w] = 1f;

                // Every 0.025 seconds each record in back gets a stream. An empty list spawns no
                // streams, but the shed chance below still applies.
                flow -= dt;
                if (flow > 0f)
                    return;
                flow = 0.025f;
                for (int i = 0; i < back.Count; i++)
                {
                    Vector3 spot = back[i].at + Vector3.up * (1.5f * moth.S);
                    float flight = Random.Range(1.1f, 1.6f);
                    // Each record gets four sparks when there are three or fewer records, and one
                    // when there are more: three records give 12 sparks per burst, four give only
                    // 4.
                    for (int j = 0; j < (back.Count > 3 ? 1 : 4); j++)
                    {
                        Vector3 start = moth.WingPoint(Random.Range(0, 4), Random.Range(0.1f, 1f));
                        // The angle mixes Time.time with j and i, so each stream spirals with its
                        // own phase. The sideways push of 9 moth.S bends the sparks off a straight
                        // line.
                        float ang = Time.time * 4f + j * 1.6f + i;
                        Vector3 swirl = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (9f * moth.S);
                        Chunks.Emit(ChunkKind.Spark, start, (spot - start) / flight + swirl,
                            Random.value < 0.7f ? MoPal.Gold : MoPal.GoldHot, MoPal.GoldDeep,
                            0.24f * moth.S, 0.06f * moth.S, flight, 0f, 0.6f, moth.groundY - 50f);
                    }
                    // The light column grows with q, from 6 to 36 moth.S tall and from 0.4 to 2
                    // moth.S wide, while its alpha rises from 0.25 to 0.7.
                    Glyphs.Line(spot - Vector3.up * (2f * moth.S), spot + Vector3.up * ((6f + 30f * q) * moth.S),
                        (0.4f + 1.6f * q) * moth.S, Pal.A(MoPal.Gold, 0.25f + 0.45f * q), 0.06f, true);
                    if (Random.value < 0.3f)
                        Fx.Ring(back[i].at + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward),
                            (5f - 3f * q) * moth.S, 0.5f * moth.S, 0.4f, Pal.A(MoPal.GoldHot, 0.6f), true, true);
                }
                if (Random.value < 0.4f)
                    moth.Shed(2, 0.5f, Vector3.zero);
            }
        }

        // the moth sinks and its wings dim out
        private sealed class DimScope
        {
            public Mothra moth;
            public List<Vector3> motes;
            public Action<float, float> dimStep;

            internal void Dim(float q, float dt)
            {
                // Each frame alt moves part of the way toward 0.55 of StandH by Mothra.Damp(2.5,
                // dt), so unlike Glide it starts from wherever alt is now.
                moth.alt = Mathf.Lerp(moth.alt, moth.StandH * 0.55f, Mothra.Damp(2.5f, dt));
                moth.poseOwn = true;
                moth.pitchAdd = -6f;
                moth.flapRate = 0f;
                moth.wingHold = 1f;
                moth.wingHoldAng = 2f;
                // Wing life drains straight from 1 to 0 with q.
                moth.wingLife = 1f - q;
                if (Random.value < dt * 40f)
                    moth.Shed(1, 0.2f, Vector3.zero);
                if (motes.Count < 48 && Random.value < dt * 30f)
                    motes.Add(moth.C + Random.insideUnitSphere * (5f * moth.S) + Vector3.up * (4f * moth.S));
            }
        }

        // one or both front legs reach out, strike and fold back
        private sealed class ClawScope
        {
            public bool both;
            public int side;
            public int kind;
            public Mothra moth;
            public Func<Vector3> at;
            public Vector3 p0;
            public Vector3 p1;
            public bool done;
            public float sg;
            public Action<Vector3, Vector3> hit;
            public Action<float, float> reachStep;
            public Action<float, float> strikeStep;
            public Action<float, float> releaseStep;

            internal void Reach(float q, float dt)
            {
                // Leg 0 gets sign -1 and leg 1 gets sign +1, which mirrors the offsets. Without
                // both set, only the leg named by side moves.
                for (int leg = 0; leg < 2; leg++)
                {
                    if (both || leg == side)
                    {
                        float sign = leg == 0 ? -1f : 1f;
                        // Kind 1 tucks the leg low and close in front. Other kinds raise it and
                        // spread it out, to 2.6 when both legs reach and 1.9 for one.
                        Vector3 rest = kind == 1
                            ? new Vector3(sign * 1f, 0.2f, 0.6f)
                            : new Vector3(sign * (both ? 2.6f : 1.9f), 1.5f, 1.2f);
                        // The rest offset is in body space, scaled by moth.S and placed from joint
                        // 0 through bodyQ, so the pose follows the body's turn.
                        moth.legAim[leg] = moth.joint[0] + moth.bodyQ * (rest * moth.S);
                        moth.legDir[leg] = moth.bodyQ * (kind == 1 ? Vector3.forward : new Vector3(-sign * 0.3f, 0.9f, 0.4f));
                        moth.legW[leg] = 1f;
                        moth.legSnap[leg] = 1f;
                    }
                }
            }

            internal void Strike(float q, float dt)
            {
                float ease = Fx.Out(q);
                Vector3 target = at();
                // Fwd runs from joint 0 to the current target. Across is its cross product with
                // the body's up, so both follow the body as it turns.
                Vector3 fwd = (target - moth.joint[0]).normalized;
                Vector3 across = Vector3.Cross(fwd, moth.bodyQ * Vector3.up).normalized;
                for (int leg = 0; leg < 2; leg++)
                {
                    if (both || leg == side)
                    {
                        float sign = leg == 0 ? -1f : 1f;
                        // The side leg eases from p0 and the other leg from p1. When both is false
                        // only the side leg gets here, so only p0 is read.
                        Vector3 start = leg == side ? p0 : p1;
                        Vector3 end;
                        // Kind 1 thrusts 1.2 moth.S past the target. Kind 0 lands 2.4 moth.S to
                        // the leg's side and 1.6 below, so the two legs rake down on opposite
                        // sides. Any other kind closes in just 0.3 moth.S off center.
                        if (kind == 1)
                        {
                            end = target + fwd * (1.2f * moth.S);
                            moth.legDir[leg] = fwd;
                        }
                        else if (kind == 0)
                        {
                            end = target - across * (sign * 2.4f * moth.S) - moth.bodyQ * Vector3.up * (1.6f * moth.S);
                            moth.legDir[leg] = (fwd + moth.bodyQ * Vector3.down * 0.6f).normalized;
                        }
                        else
                        {
                            end = target - across * (sign * 0.3f * moth.S);
                            moth.legDir[leg] = (fwd - across * (sign * 0.5f)).normalized;
                        }
                        moth.legAim[leg] = Vector3.Lerp(start, end, ease);
                        moth.legW[leg] = 1f;
                        moth.legSnap[leg] = 1f;
                    }
                }
                // Done makes the hit fire once, on the first frame q is above 0.55. Nothing here
                // sets done back to false.
                if (!done && q > 0.55f)
                {
                    done = true;
                    // Kind 0 pushes sideways by sg rather than by a leg's sign, with a downward
                    // part. Kind 1 pushes straight along fwd, and any other kind along across.
                    Vector3 push = kind == 1 ? fwd
                        : kind == 0 ? -across * sg - moth.bodyQ * Vector3.up * 0.6f
                        : across;
                    hit(target, push);
                }
            }

            internal void Release(float q, float dt)
            {
                // Release fades both leg weights from 1 to 0, even when only one leg took part.
                for (int leg = 0; leg < 2; leg++)
                    moth.legW[leg] = 1f - q;
            }
        }

        // a clawing pass through a target and the turn back
        private sealed class DashScope
        {
            public bool titan;
            public Mothra moth;
            public UnitRef t;
            public int sec;
            public Func<Vector3> mark;
            public Vector3 off;
            public Vector3 line;
            public Vector3 exit;
            public Action<Vector3, Vector3> hitCall;
            public Action<float, float> passStep;
            public Action<float, float> turnStep;

            /// <summary>
            /// For a titan the mark is one of its sections, chosen by sec. For other units it is
            /// the center raised by 0.5 moth.S.
            /// </summary>
            internal Vector3 MarkPoint()
            {
                return titan ? moth.Section(t, sec) : t.Center + Vector3.up * (0.5f * moth.S);
            }

            internal Vector3 AimPoint()
            {
                // The offset from mark() is larger for a titan (2.4 against 1.2 moth.S) and the
                // lift smaller (0.6 against 2.2).
                return mark() + off * ((titan ? 2.4f : 1.2f) * moth.S) + Vector3.up * ((titan ? 0.6f : 2.2f) * moth.S);
            }

            internal void OnHit(Vector3 at, Vector3 push)
            {
                // The pass direction line is added to the strike's push, and the hit uses 170 and
                // 1.1.
                moth.ClawHit(t, at, push + line, 170f, 1.1f);
            }

            internal void Pass(float q, float dt)
            {
                // The pass flies at 46 moth.S toward exit, the fastest FlyTo in these scopes, with
                // the last flag true, unlike the other calls here.
                moth.FlyTo(exit, 46f * moth.S, dt, true);
                if (t.unit != null)
                    moth.headLook = Mothra.Aim(t);
            }

            internal void TurnBack(float q, float dt)
            {
                // The turn back slows to 10 moth.S toward T3 while turning at 420 degrees per
                // second to face the target.
                moth.FlyTo(moth.T3, 10f * moth.S, dt, false);
                if (t.unit != null)
                    moth.TurnTo(Mothra.Foot(t), 420f, dt);
            }
        }

        // a run of short hops around a target, ending in a flight away
        private sealed class HopScope
        {
            public Mothra moth;
            public UnitRef t;
            public Vector3 exit;
            public Action<float, float> leaveStep;

            internal void Leave(float q, float dt)
            {
                // The last flight of the hop run heads to exit at 30 moth.S.
                moth.FlyTo(exit, 30f * moth.S, dt, false);
            }
        }

        private sealed class HopRound
        {
            /// <summary>
            /// Only its parity is read here: it sets which way HopCut.Hop banks.
            /// </summary>
            public int k;
            public HopScope scope;
        }

        private sealed partial class HopCut
        {
            public Vector3 from;
            public Vector3 spot;
            public Vector3 mark;
            public int sec0;
            public int kind;
            public HopRound round;
            public Action<float, float> hopStep;
            public Func<Vector3> markCall;
            public Action<Vector3, Vector3> hitCall;

            internal void Hop(float q, float dt)
            {
                Mothra moth = round.scope.moth;
                // The hop eases from from to spot and adds an arc of Sin(q times pi) times 2
                // moth.S, which peaks at q = 0.5 and is zero at both ends.
                Vector3 at = Vector3.Lerp(from, spot, Fx.SS(0f, 1f, q))
                             + Vector3.up * (Mathf.Sin(q * Mathf.PI) * 2f * moth.S);
                // Place sets the position directly, so the hop lands exactly on spot at q = 1
                // rather than steering there the way FlyTo does.
                moth.Place(at);
                moth.TurnTo(Mothra.Foot(round.scope.t), 900f, dt);
                moth.headLook = mark;
                moth.flapRate = 3f;
                moth.flapAmp = 30f;
                // The bank peaks at 35 degrees mid-hop, and its sign flips between even and odd
                // rounds.
                moth.bankAdd = (round.k % 2 == 0 ? 1f : -1f) * 35f * Mathf.Sin(q * Mathf.PI);
            }

            internal Vector3 MarkPoint()
            {
                return round.scope.moth.Section(round.scope.t, sec0);
            }

            // Each cut of the flurry; the paired last one cuts deeper.
            internal void OnHit(Vector3 at, Vector3 push)
            {
                // Kind 2 uses 170 and 1.1, the same pair DashScope.OnHit passes. Every other kind
                // uses 120 and 0.8.
                round.scope.moth.ClawHit(round.scope.t, at, push, kind == 2 ? 170f : 120f, kind == 2 ? 1.1f : 0.8f);
            }
        }

        // the silk shot: she rears back with the jaws opening, spits, and follows through
        private sealed class SilkShotScope
        {
            public Mothra moth; public UnitRef t;
            public System.Action<float, float> rearStep, followStep;

            /// <summary>
            /// Rear raises pitch from 0 to 18 and opens the jaw with q. FollowThrough runs both
            /// back down, so the two meet at pitch 18 with the jaw fully open.
            /// </summary>
            internal void Rear(float q, float dt)
            {
                moth.FlyTo(moth.T3, 4f * moth.S, dt, false);
                if (t.unit != null)
                {
                    moth.TurnTo(Mothra.Foot(t), 400f, dt);
                    moth.headLook = Mothra.Aim(t);
                }
                moth.poseOwn = true;
                moth.pitchAdd = 18f * q;
                moth.bankAdd = 0f;
                moth.jawWant = q;
            }

            // The strand leaves from her mouth wherever she is while it flies.
            internal Vector3 MouthPoint()
            {
                return moth.Mouth;
            }

            internal void FollowThrough(float q, float dt)
            {
                moth.FlyTo(moth.T3, 4f * moth.S, dt, false);
                // Only the head tracks the target in the follow-through; unlike Rear, there is no
                // body turn.
                if (t.unit != null) moth.headLook = Mothra.Aim(t);
                moth.poseOwn = true;
                moth.pitchAdd = 18f * (1f - q);
                moth.jawWant = 1f - q;
            }
        }

        // the slip out of a beam's line: a fast rolling sidestep to the dodge point
        private sealed class SlipScope
        {
            public Mothra moth; public Vector3 to;
            public System.Action<float, float> slipStep;

            internal void Slip(float q, float dt)
            {
                moth.FlyTo(to, 60f * moth.S, dt, false);
                moth.flapRate = 3.4f;
                moth.flapAmp = 56f;
                // The roll is 0 at both ends and peaks at 40 when q is 0.5, so the slip starts and
                // ends level.
                moth.spin = 40f * Mathf.Sin(q * Mathf.PI);
            }
        }
    }
}
