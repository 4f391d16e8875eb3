/*
 * Step objects for the Biollante's scripted special moves: an awakening, an acid feed, death
 * throes, a vine fall, a summon, a maul with a slam, and a charge approach. Each object keeps the
 * state its steps share between calls. Its methods take q, which the code treats as progress from
 * 0 to 1 through a step, and h, a per-call time step. The methods write pose targets on the owning
 * kaiju (head aim, lift, reach, jaw, core, squash, tilt) and on its vines, and they spawn effects.
 * Events that must happen once are guarded by flags that are set when q crosses a threshold.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        /// <summary>
        /// State for the awakening sequence. g0 is the centre for the ground cracks and the ring,
        /// broke holds units that DragIn pulls toward the kaiju, and caught holds units that Bind
        /// and AcidFeed hinder and wrap with vines.
        /// </summary>
        private sealed class Awakening
        {
            public Biollante kaiju;
            /// <summary>
            /// Accumulates h between cracks and is reset to 0 once it passes 0.12, so about one
            /// crack is made per 0.12 of accumulated time.
            /// </summary>
            public float crackT;
            public Vector3 g0;
            public List<UnitRef> broke;
            public List<UnitRef> caught;

            /// <summary>
            /// Roots and stills the kaiju and lowers its head toward a point ahead. Claimed vines
            /// among the first four writhe toward a raised spot beside their base, facing the core,
            /// while cracks spread outward from g0.
            /// </summary>
            internal void Gather(float q, float h)
            {
                kaiju.cineHeld = true;
                kaiju.vel = Vector3.zero;
                kaiju.rooted = true;
                kaiju.stillT = 4f;
                kaiju.headBusy = true;
                kaiju.headAim = kaiju.C + kaiju.fwd * (10f * kaiju.S);
                kaiju.headLift = -0.5f * q;
                kaiju.jawWant = 0f;
                kaiju.coreWant = 0.5f + 1.1f * q;
                kaiju.squash = Mathf.Lerp(kaiju.squash, -0.12f, Damp(4f, h));
                // Assumes vines and vineRest hold at least four entries. Unlike Thrash, unclaimed
                // vines are left alone here.
                for (int i = 0; i < 4; i++)
                {
                    Vine v = kaiju.vines[i];
                    if (!v.claimed) continue;
                    float vr = kaiju.vineRest[i] * kaiju.S;
                    v.bend = (kaiju.right * Mathf.Sin(q * 12f + i) + Vector3.up * Mathf.Cos(q * 10f + i)) * 3f;
                    kaiju.VineTo(v, kaiju.VineBase(i) + kaiju.VineFlatOut(i) * (vr * 0.22f) + Vector3.up * (vr * 0.3f), kaiju.CorePos - v.headAt, 0.2f, 1.6f);
                }
                crackT += h;
                if (crackT > 0.12f)
                {
                    crackT = 0f;
                    // The crack lands at a random bearing around g0, at a distance that grows with
                    // q from 8*S to 42*S. For example, with S=1 and q=0.5 the distance is 8+17=25.
                    Vector3 gp = kaiju.OnGround(g0 + Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward * ((8f + 34f * q) * kaiju.S));
                    Fx.GroundCrack(gp, Vector3.up, 4f * kaiju.S, false, false, false);
                    Fx3D.DustPuff(gp, 1.4f * kaiju.S * Titans.Smoke);
                }
            }

            /// <summary>
            /// Raises the head above the neck and opens the jaw. headLift starts at -0.5, the value
            /// Gather reaches at q=1, so the head does not jump when Rise follows a completed
            /// Gather.
            /// </summary>
            internal void Rise(float q, float h)
            {
                kaiju.headAim = kaiju.neckPos + kaiju.fwd * (5f * kaiju.S) + Vector3.up * (12f * kaiju.S);
                kaiju.headLift = Mathf.Lerp(-0.5f, 1f, Fx.SS(0f, 0.6f, q));
                kaiju.jawWant = Fx.SS(0.2f, 0.6f, q);
                kaiju.coreWant = 1.6f;
                // The chance per call is h*10, which gives roughly ten rings per unit of time
                // while h is small. For example, h=0.02 gives 20% per call.
                if (Random.value < h * 10f) Fx.Ring(g0 + Vector3.up * kaiju.S, Fx.Rot(Vector3.up, Vector3.forward), 2f * kaiju.S, 44f * kaiju.S, 0.8f, Pal.A(BiPal.Amber, 0.3f), true, true);
                if (!kaiju.headGone && Random.value < h * 12f) Fx3D.Puff(kaiju.Mouth, kaiju.HeadDir * 4f + Vector3.up, 0.6f * kaiju.S, 2.2f * kaiju.S, 1.2f, BiPal.Vapor, BiPal.VaporEnd, false);
            }

            /// <summary>
            /// Each live unit in broke moves along Flat of the offset from its foot to the kaiju,
            /// scaled by 6*S*h, so the pull is proportional to the time step.
            /// </summary>
            internal void DragIn(float q, float h)
            {
                for (int i = 0; i < broke.Count; i++) if (Alive(broke[i])) KaijuOps.Shift(broke[i], Flat(kaiju.pos - Foot(broke[i])) * (6f * kaiju.S * h));
            }

            internal void Bind(float q, float h)
            {
                for (int i = 0; i < caught.Count; i++) if (Alive(caught[i])) KaijuAid.Hinder(caught[i], 0.4f);
                // Reads caught[0], so caught must not be empty. If that unit is dead, the head
                // keeps its previous aim.
                kaiju.headAim = Alive(caught[0]) ? Aim(caught[0]) : kaiju.headAim;
                kaiju.headLift = 0.6f;
                kaiju.jawWant = 0.5f;
                // Vine grip on the caught units strengthens from 0.6 to 1.0 over the step.
                // AcidFeed then holds it at 1.
                kaiju.VinesAt(caught, 0.6f + 0.4f * q);
            }

            /// <summary>
            /// Relaxes the pose. The jaw closes and the lift falls to 0 as q reaches 1, and
            /// coreWant falls from 1.6, the value Rise and Spray hold, down to 0.1.
            /// </summary>
            internal void Settle(float q, float h)
            {
                kaiju.jawWant = 1f - q;
                kaiju.headLift = 0.2f * (1f - q);
                kaiju.headReach = 0f;
                kaiju.coreWant = Mathf.Lerp(1.6f, 0.1f, q);
            }
        }

        /// <summary>
        /// One acid-spray step against unit o. parent supplies the kaiju and the caught list, and
        /// paid makes the damage apply once.
        /// </summary>
        private sealed class AcidFeed
        {
            public UnitRef o;
            public bool paid;
            public Awakening parent;

            internal void Spray(float q, float h)
            {
                // A dead target makes the step a no-op, which also means no payment is made.
                if (!Alive(o)) return;
                KaijuAid.Hinder(o, 0.4f);
                parent.kaiju.TurnTo(Foot(o), 60f, h);
                parent.kaiju.headAim = Aim(o);
                parent.kaiju.headLift = 0.2f;
                parent.kaiju.headReach = 0.15f;
                parent.kaiju.jawWant = 1f;
                parent.kaiju.coreWant = 1.6f;
                // Drains headAcid by h/1.3 per call, floored at 0. A full reserve of 1 empties
                // after about 1.3 units of accumulated time.
                parent.kaiju.headAcid = Mathf.Max(0f, parent.kaiju.headAcid - h / 1.3f);
                parent.kaiju.AcidStream(parent.kaiju.Mouth, Aim(o), 1.5f * parent.kaiju.S, h);
                parent.kaiju.VinesAt(parent.caught, 1f);
                // Damage and corrosion apply once, on the first call after q passes 0.5. The paid
                // flag blocks repeats on later calls.
                if (!paid && q > 0.5f)
                {
                    paid = true;
                    parent.kaiju.AcidShare(o, 0.1f, 0, 45f);
                    Corrosion.Add(o, 3, 20f);
                }
            }
        }

        /// <summary>
        /// State for the death sequence. next holds, for each of four vines, the time at which that
        /// vine's wild target is re-rolled, and wild holds the current targets. cap is passed to
        /// Rupture, and burst makes Slam fire its impact once.
        /// </summary>
        private sealed class DeathThroes
        {
            public Biollante kaiju;
            public float[] next;
            public Vector3[] wild;
            public float cap;
            public bool burst;

            internal void Thrash(float q, float h)
            {
                // Max keeps any stronger contraction that is already set, so the value never drops
                // below 0.8 here.
                kaiju.contract = Mathf.Max(kaiju.contract, 0.8f);
                kaiju.squash = Mathf.Lerp(kaiju.squash, -0.2f, Damp(5f, h));
                // The core fades linearly while flickering with 0.3*|sin(30q)|. For example, at
                // q=0.5 this gives 0.45 plus about 0.195, roughly 0.645.
                kaiju.coreWant = 0.9f * (1f - q) + 0.3f * Mathf.Abs(Mathf.Sin(q * 30f));
                kaiju.headBusy = true;
                kaiju.headAim = kaiju.C + kaiju.fwd * (10f * kaiju.S) + Vector3.up * (4f * kaiju.S);
                kaiju.headLift = -0.3f;
                kaiju.jawWant = 0.3f;
                for (int i = 0; i < 4; i++)
                {
                    Vine v = kaiju.vines[i];
                    float vr = kaiju.vineRest[i] * kaiju.S;
                    // Covers all four vines, claimed or not. A next entry at or below the current
                    // time, such as one from a fresh zeroed array, forces a roll on the first
                    // call, and each roll schedules the next 0.12 to 0.4 seconds ahead.
                    if (Time.time >= next[i])
                    {
                        next[i] = Time.time + Random.Range(0.12f, 0.4f);
                        // The new target points roughly outward from the vine base, jittered by a
                        // random vector of length up to 0.9 and normalised. It lies 0.4 to 0.8
                        // rest lengths out and 0.1 to 0.6 rest lengths up.
                        wild[i] = kaiju.VineBase(i) + (kaiju.VineFlatOut(i) + Random.insideUnitSphere * 0.9f).normalized * (vr * Random.Range(0.4f, 0.8f)) + Vector3.up * (vr * Random.Range(0.1f, 0.6f));
                    }
                    v.loose = 2.2f;
                    v.slither = 2.4f;
                    v.waveSpeed = 8f;
                    // The facing is random on each call, and the fourth argument flips between 1
                    // and 0 at random, which keeps the thrashing erratic.
                    kaiju.VineTo(v, wild[i], Random.onUnitSphere, Random.value < 0.5f ? 1f : 0f, 1.4f);
                }
            }

            /// <summary>
            /// Lifts the head while the jaw opens between q=0.1 and 0.4 and shuts again between 0.8
            /// and 1. The vines are calmed from Thrash's 2.2, 2.4 and 8 down to 1.6, 1 and 2, and
            /// they return home with a bob of 8% of their rest length.
            /// </summary>
            internal void Lift(float q, float h)
            {
                kaiju.headAim = kaiju.neckPos + kaiju.fwd * (4f * kaiju.S) + Vector3.up * (12f * kaiju.S);
                kaiju.headLift = Fx.SS(0f, 0.4f, q);
                kaiju.jawWant = Fx.SS(0.1f, 0.4f, q) * (1f - Fx.SS(0.8f, 1f, q));
                kaiju.coreWant = Mathf.Lerp(0.5f, 0.05f, q);
                kaiju.squash = Mathf.Lerp(kaiju.squash, -0.1f, Damp(3f, h));
                if (!kaiju.headGone && Random.value < h * 10f) Fx3D.Puff(kaiju.Mouth, kaiju.HeadDir * 3f + Vector3.up, 0.5f * kaiju.S, 2f * kaiju.S, 1.3f, BiPal.Vapor, BiPal.VaporEnd, false);
                for (int i = 0; i < 4; i++)
                {
                    Vine v = kaiju.vines[i];
                    float vr = kaiju.vineRest[i] * kaiju.S;
                    v.loose = 1.6f;
                    v.slither = 1f;
                    v.waveSpeed = 2f;
                    kaiju.VineTo(v, kaiju.VineHome(v) + Vector3.up * (vr * 0.08f * Mathf.Sin(Time.time * 3f + i)), Vector3.up + kaiju.VineFlatOut(i), 0.4f, 0.8f);
                }
            }

            /// <summary>
            /// Drives the head to the ground 11*S ahead. Using q*q makes the drop accelerate late.
            /// The impact fires once, at the first call with q of at least 0.7.
            /// </summary>
            internal void Slam(float q, float h)
            {
                kaiju.headAim = kaiju.OnGround(kaiju.C + kaiju.fwd * (11f * kaiju.S)) + Vector3.up * (1f * kaiju.S);
                kaiju.headLift = Mathf.Lerp(0.2f, -1f, q * q);
                kaiju.headReach = 0.6f * q;
                kaiju.jawWant = 0.15f;
                kaiju.squash = Mathf.Lerp(kaiju.squash, -0.24f, Damp(2f, h));
                kaiju.tiltX = Mathf.Lerp(kaiju.tiltX, 9f, Damp(2f, h));
                if (burst || q < 0.7f) return;
                burst = true;
                // A present head with a full acid reserve (0.99 or above) empties it and ruptures
                // at the mouth. A present head without acid only hits the ground. A missing head
                // makes no effect, but burst is still set.
                if (!kaiju.headGone && kaiju.headAcid >= 0.99f)
                {
                    kaiju.headAcid = 0f;
                    kaiju.Rupture(kaiju.Mouth, true, cap);
                }
                else if (!kaiju.headGone)
                {
                    VfxKit.Impact(kaiju.OnGround(kaiju.Mouth), Vector3.down * 12f, 1.2f * kaiju.S, GroundHit.Fall);
                    ScreenFx.Shake(0.6f, 0.3f);
                }
            }

            internal void Sink(float q, float h)
            {
                // The sink depth eases from 0 at q=0.25 up to the fixed maximum times S at q=1.
                kaiju.deadSink = Fx.SS(0.25f, 1f, q) * 13.3064995f * kaiju.S;
                kaiju.squash = Mathf.Lerp(kaiju.squash, -0.3f, Damp(1.5f, h));
                // Vfx.N turns an emission rate of 90*h, which falls to half by q=1, into a count
                // for this call.
                int nEm = Vfx.N(90f * h * (1f - 0.5f * q), kaiju.C, 1);
                for (int i = 0; i < nEm; i++)
                {
                    // Embers rise from a box ±8.591*S wide around the ground base. Its height,
                    // BiHeight*S, shrinks to 30% by q=1, so the glow collapses as the body sinks.
                    Vector3 back = new Vector3(kaiju.pos.x, kaiju.groundY, kaiju.pos.z) + new Vector3(Random.Range(-1f, 1f) * 8.591f * kaiju.S, Random.Range(0f, 1f) * BiHeight * kaiju.S * (1f - 0.7f * q), Random.Range(-1f, 1f) * 8.591f * kaiju.S);
                    Chunks.Emit(ChunkKind.Ember, back, Vector3.up * Random.Range(2.5f, 7f) + Random.insideUnitSphere * 1.5f, BiPal.Spore, BiPal.Amber, 0.2f * kaiju.S, 0.03f, Random.Range(2.5f, 4.5f), -1.2f, 0.25f, float.NaN);
                }
                for (int i = 0; i < 4; i++)
                {
                    Vine v = kaiju.vines[i];
                    if (v.severed) continue;
                    // Random.Range with ints excludes its upper bound, so the picks are points 2
                    // to 10, and each vine's p must hold at least 11 points.
                    if (Random.value < h * 10f) Chunks.Emit(ChunkKind.Ember, v.p[Random.Range(2, 11)], Vector3.up * Random.Range(2f, 5f), BiPal.Spore, BiPal.Amber, 0.18f * kaiju.S, 0.03f, 3f, -1.2f, 0.25f, float.NaN);
                    if (Random.value < h * 3f) Fx3D.Puff(v.p[Random.Range(2, 11)], Vector3.up, 0.6f * kaiju.S, 1.8f * kaiju.S, 1.6f, new Color(0.3f, 0.25f, 0.12f, 0.4f), new Color(0.2f, 0.18f, 0.1f, 0f), false);
                    // Pushes each intact vine's tip target down by h*BiHeight*0.3*S*q per call, so
                    // the pull grows as q rises. Clearing rising keeps the vine from lifting
                    // again.
                    v.tipWant += Vector3.down * (h * BiHeight * 0.3f * kaiju.S * q);
                    v.rising = false;
                }
                if (Random.value < h * 4f) Glyphs.Glow(kaiju.C + Random.insideUnitSphere * (4f * kaiju.S), 2f * kaiju.S, 8f * kaiju.S, Pal.A(BiPal.Spore, 0.2f * (1f - q)), 0.6f, true);
                if (Random.value < h * 8f) Fx3D.Puff(kaiju.OnGround(kaiju.pos + Random.insideUnitSphere * (BiGirth * kaiju.S)) + Vector3.up * kaiju.S, Vector3.up * 1.5f, 1.2f * kaiju.S, 3.4f * kaiju.S, 2f, new Color(0.3f, 0.26f, 0.14f, 0.45f), new Color(0.2f, 0.18f, 0.1f, 0f), false);
            }
        }

        /// <summary>
        /// One vine's collapse during the death sequence. land is the ground target and k is the
        /// vine's index for VineFlatOut. hit makes the landing fire once, and parent supplies the
        /// kaiju and the rupture cap.
        /// </summary>
        private sealed class VineFall
        {
            public Vine v;
            public Vector3 land;
            public int k;
            public bool hit;
            public DeathThroes parent;

            internal void Drop(float q, float h)
            {
                v.low = q > 0.6f;
                v.loose = 0.3f;
                v.slither = 0.2f;
                // The tip moves from its current target toward land by q*q, so the fall speeds up.
                // The fourth argument falls from 0.5 to 0 as it lands.
                parent.kaiju.VineTo(v, Vector3.Lerp(v.tipWant, land, q * q), Vector3.down + parent.kaiju.VineFlatOut(k), 0.5f * (1f - q), 1.2f);
                parent.kaiju.headLift = Mathf.Lerp(parent.kaiju.headLift, 0.2f, Damp(2f, h));
                parent.kaiju.jawWant = Mathf.Lerp(parent.kaiju.jawWant, 0.1f, Damp(3f, h));
                // Landing effects fire once, at the first call with q of at least 0.85. A severed
                // vine skips the impact, but the rupture check below still runs.
                if (hit || q < 0.85f) return;
                hit = true;
                if (!v.severed)
                {
                    Vector3 gp = parent.kaiju.OnGround(land);
                    VfxKit.Impact(gp, Vector3.down * 12f, 0.9f * parent.kaiju.S, GroundHit.Fall);
                    Fx3D.DustPuff(gp, 1.6f * parent.kaiju.S * Titans.Smoke);
                    parent.kaiju.calls.Play(KaijuCue.Stomp, gp, 0.3f, 0.5f);
                    ScreenFx.Shake(0.4f, 0.2f);
                }
                // A whole vine with a full acid reserve empties it and ruptures at its head.
                if (v.Whole && v.acid >= 0.99f)
                {
                    v.acid = 0f;
                    parent.kaiju.Rupture(v.headAt, false, parent.cap);
                }
            }
        }

        /// <summary>
        /// Gathers the crew vines toward point g.
        /// </summary>
        private sealed class Summon
        {
            public Biollante kaiju;
            public Vector3 g;

            internal void Reach(float q, float h)
            {
                for (int i = 0; i < kaiju.crew.Count; i++)
                {
                    Vine v = kaiju.crew[i];
                    if (v.severed) continue;
                    // Each unsevered crew vine moves from a raised pose above its base (70% of its
                    // reach) toward 2*S above g, smoothed over q, with its head facing g.
                    Vector3 t = Vector3.Lerp(kaiju.VineBase(v.k) + Vector3.up * (kaiju.VineReach(v) * 0.7f), g + Vector3.up * (2f * kaiju.S), Fx.SS(0f, 1f, q));
                    kaiju.VineTo(v, t, g - v.headAt, 1f, 3f);
                }
            }

            /// <summary>
            /// sin(qπ) gives a roar pose that rises from 0, peaks at q=0.5 and falls back to 0 at
            /// q=1.
            /// </summary>
            internal void Roar(float q, float h) => kaiju.RoarPose(Mathf.Sin(q * Mathf.PI), false);
        }

        /// <summary>
        /// State for the maul sequence. line is the flat heading to the target, and trailFrom and
        /// whoosh are the previous trail points. win decides the struggle's outcome and anchor is
        /// the centre of the head's aim during it. girth sets the offset into the mouth, held says
        /// whether the target is carried, crack is the crack countdown, dir is the swing heading,
        /// and f is the fling.
        /// </summary>
        private sealed class Maul
        {
            public UnitRef t;
            public Vector3 line;
            public Biollante kaiju;
            public Vector3 trailFrom;
            public bool win;
            public Vector3 anchor;
            public float girth;
            public bool held;
            public float crack;
            public Vector3 whoosh;
            public Vector3 dir;
            public Flung f;

            /// <summary>
            /// Turns toward the target at 140 per unit time and creeps forward at 12*S per unit
            /// time while the gap exceeds 7*S. It keeps the vertical position and zeroes velocity.
            /// The head rears up over the first 55% of q, and vapour and rings appear only once
            /// lift passes 0.6.
            /// </summary>
            internal void WindUp(float q, float h)
            {
                if (!Alive(t)) return;
                line = Flat(Foot(t) - kaiju.pos);
                kaiju.TurnTo(Foot(t), 140f, h);
                if (kaiju.Gap(t) > 7f * kaiju.S)
                {
                    Vector3 p = kaiju.pos + line * (12f * kaiju.S * h);
                    kaiju.pos = new Vector3(p.x, kaiju.pos.y, p.z);
                    kaiju.vel = Vector3.zero;
                }
                float lift = Fx.SS(0f, 0.55f, q);
                kaiju.headBusy = true;
                kaiju.headAim = Aim(t) + Vector3.up * (12f * kaiju.S * lift);
                kaiju.headLift = 1.1f * lift;
                kaiju.headReach = -0.9f * lift;
                kaiju.jawWant = lift;
                kaiju.coreWant = 0.6f + 0.9f * lift;
                kaiju.contract = 0.35f * lift;
                kaiju.tiltX = Mathf.Lerp(kaiju.tiltX, 8f * lift, Damp(5f, h));
                if (lift > 0.6f && Random.value < h * 12f) Fx3D.Puff(kaiju.Mouth, kaiju.HeadDir * 3f + Vector3.up, 0.5f * kaiju.S, 2f * kaiju.S, 0.9f, BiPal.Vapor, BiPal.VaporEnd, false);
                if (lift > 0.6f && Random.value < h * 6f) Fx.Ring(kaiju.Mouth, Fx.Rot(kaiju.HeadDir, Vector3.up), 0.6f * kaiju.S, 9f * kaiju.S, 0.35f, Pal.A(Color.white, 0.3f), true, true);
            }

            /// <summary>
            /// Lunges at 34*S per unit time until within 1.5*S. headReach and headLift start at
            /// -0.9 and 1.1, the values WindUp reaches once lift is 1, so the strike starts without
            /// a jump.
            /// </summary>
            internal void Lunge(float q, float h)
            {
                if (!Alive(t)) return;
                line = Flat(Foot(t) - kaiju.pos);
                if (kaiju.Gap(t) > 1.5f * kaiju.S)
                {
                    Vector3 p = kaiju.pos + line * (34f * kaiju.S * h);
                    kaiju.pos = new Vector3(p.x, kaiju.pos.y, p.z);
                }
                kaiju.headBusy = true;
                kaiju.headAim = Aim(t);
                kaiju.headReach = Mathf.Lerp(-0.9f, 1.3f, Fx.SS(0f, 1f, q));
                kaiju.headLift = Mathf.Lerp(1.1f, -0.35f, q);
                kaiju.jawWant = 1f;
                kaiju.tiltX = Mathf.Lerp(kaiju.tiltX, -12f, Damp(12f, h));
                // Draws a trail segment from the previous mouth point to the current one and then
                // stores the current one. trailFrom must be seeded before the first call, or the
                // first segment starts from whatever it held.
                Fx.Line(trailFrom, kaiju.Mouth, 0.7f * kaiju.S, Pal.A(Color.white, 0.25f), 0.12f, true);
                trailFrom = kaiju.Mouth;
            }

            internal void Recover(float q, float h)
            {
                kaiju.headReach = Mathf.Lerp(1.2f, 0f, q);
                kaiju.headLift = 0f;
            }

            /// <summary>
            /// Runs the tug of war only while Restrain reports a hold. lead swings through three
            /// half-waves, decaying to 70%, plus a bias of ±0.9*q² set by win. With win true, lead
            /// at q=1 is 0.9, and with win false it is -0.9. At q=0.5 it is -0.625 or -1.075.
            /// </summary>
            internal void Struggle(float q, float h)
            {
                if (!kaiju.Restrain(t)) return;
                float now = Time.time;
                float lead = Mathf.Sin(q * Mathf.PI * 3f) * (1f - 0.3f * q) + (win ? 1f : -1f) * 0.9f * q * q;
                float shake = Mathf.Sin(now * 6.5f) * (1.5f + 1.5f * Mathf.Max(0f, lead));
                kaiju.headBusy = true;
                // A positive lead (the kaiju pressing) lowers the head and widens the shake. A
                // negative lead lifts the head.
                kaiju.headAim = anchor + kaiju.right * (shake * kaiju.S) + Vector3.up * (Mathf.Max(0f, -lead) * 6f * kaiju.S) - Vector3.up * (Mathf.Max(0f, lead) * 2f * kaiju.S);
                kaiju.headReach = 0.95f + 0.3f * lead;
                kaiju.headLift = -0.15f - 0.25f * lead + 0.6f * Mathf.Max(0f, -lead);
                kaiju.jawWant = 0.1f + 0.08f * Mathf.Abs(Mathf.Sin(now * 17f));
                kaiju.coreWant = 1.2f;
                kaiju.tiltX = Mathf.Lerp(kaiju.tiltX, -10f * lead, Damp(6f, h));
                kaiju.contract = 0.5f + 0.3f * Mathf.Abs(lead);
                Vector3 mIn = kaiju.Mouth + kaiju.HeadDir * (girth * 0.55f);
                // A held target is kept just inside the mouth with a wobble and a pitch that
                // follows lead. Otherwise it is only shaken sideways.
                if (held) KaijuOps.Hold(t, mIn, 24f * Mathf.Sin(now * 9f) + 10f * Mathf.Sin(now * 23f), -12f * lead);
                else KaijuOps.Shift(t, kaiju.right * (shake * 2f * kaiju.S * h));
                if (lead < 0f)
                {
                    // While lead is negative the kaiju slides back along line by -lead*3*S*h.
                    Vector3 p = kaiju.pos - line * (-lead * 3f * kaiju.S * h);
                    kaiju.pos = new Vector3(p.x, kaiju.pos.y, p.z);
                }
                kaiju.Jolt(kaiju.right * Mathf.Sin(now * 6.5f), 0.04f);
                // Counts down by h and cracks every 0.35. A crack value at or below 0 triggers on
                // the first call. The crack lands at the mouth when lead is positive and behind
                // the body otherwise.
                crack -= h;
                if (crack <= 0f)
                {
                    crack = 0.35f;
                    Vector3 gp = kaiju.OnGround(lead > 0f ? mIn : kaiju.GroundPos + line * (BiGirth * kaiju.S));
                    Fx.GroundCrack(gp, Vector3.up, 3f * kaiju.S, false, false, false);
                    Fx3D.DustPuff(gp + Vector3.up * 0.3f, 2.2f * kaiju.S * Titans.Smoke);
                    ScreenFx.Shake(0.5f, 0.12f);
                    // Roots tear only while the kaiju is losing ground.
                    if (lead < 0f) kaiju.TearRoots(1);
                }
                if (Random.value < h * 10f)
                {
                    kaiju.SapBurst(kaiju.Mouth, Vector3.up, 2);
                    Fx3D.Sparks(kaiju.Mouth, Vector3.up, 3, 7f, BiPal.Tooth, BiPal.Crimson, 0.05f);
                }
                if (Random.value < h * 1.2f) KaijuOps.Cry(t, mIn, 0.7f);
                if (Random.value < h * 0.9f) kaiju.calls.Play(KaijuCue.BioRoar, kaiju.C, 1.2f, 0.6f);
            }

            internal void Rear(float q, float h)
            {
                // Clamping q*1.1 makes the roar peak near q=0.455 and reach 0 at q of about 0.909,
                // holding 0 for the rest. The kaiju backs off along line only while q is below
                // 0.4.
                kaiju.RoarPose(Mathf.Sin(Mathf.Clamp01(q * 1.1f) * Mathf.PI), true);
                kaiju.tiltX = Mathf.Lerp(kaiju.tiltX, 12f * Mathf.Sin(q * Mathf.PI), Damp(5f, h));
                if (q < 0.4f)
                {
                    Vector3 p = kaiju.pos - line * (4f * kaiju.S * h);
                    kaiju.pos = new Vector3(p.x, kaiju.pos.y, p.z);
                }
            }

            /// <summary>
            /// Swings the head from 10*S ahead of the neck to 2*S behind it while raising it from
            /// 2*S to 20*S. A held target rides a point that rises 8*S with t0 and pitches toward
            /// -70.
            /// </summary>
            internal void Hoist(float q, float h)
            {
                float t0 = Fx.SS(0f, 1f, q);
                kaiju.headBusy = true;
                kaiju.headAim = kaiju.neckPos + line * (Mathf.Lerp(10f, -2f, t0) * kaiju.S) + Vector3.up * (Mathf.Lerp(2f, 20f, t0) * kaiju.S);
                kaiju.headLift = 1.2f * t0;
                kaiju.headReach = Mathf.Lerp(0.9f, -0.7f, t0);
                kaiju.jawWant = 0f;
                kaiju.tiltX = Mathf.Lerp(kaiju.tiltX, 14f * t0, Damp(6f, h));
                Vector3 mIn = kaiju.Mouth + kaiju.HeadDir * (girth * 0.5f) + Vector3.up * (8f * kaiju.S * t0);
                if (held) KaijuOps.Hold(t, mIn, 15f * Mathf.Sin(q * 12f), -70f * t0);
                Fx.Line(whoosh, mIn, 0.9f * kaiju.S, Pal.A(Color.white, 0.22f), 0.15f, true);
                whoosh = mIn;
            }

            /// <summary>
            /// Brings the head forward along dir, 20*S out, dropping from 20*S to 6*S. The held
            /// pitch goes from -70, where Hoist ends, to 30, and the mouth offset drops from
            /// Hoist's 8*S. The jaw opens fully once q passes 0.55.
            /// </summary>
            internal void Swing(float q, float h)
            {
                kaiju.headBusy = true;
                kaiju.headAim = kaiju.neckPos + dir * (20f * kaiju.S) + Vector3.up * (Mathf.Lerp(20f, 6f, q) * kaiju.S);
                kaiju.headLift = Mathf.Lerp(1.2f, 0f, q);
                kaiju.headReach = Mathf.Lerp(-0.7f, 1.1f, q);
                kaiju.jawWant = q > 0.55f ? 1f : 0f;
                kaiju.tiltX = Mathf.Lerp(kaiju.tiltX, -10f, Damp(12f, h));
                Vector3 mIn = kaiju.Mouth + kaiju.HeadDir * (girth * 0.5f) + Vector3.up * (8f * kaiju.S * (1f - q));
                if (held) KaijuOps.Hold(t, mIn, 0f, Mathf.Lerp(-70f, 30f, q));
                Fx.Line(whoosh, mIn, 1.1f * kaiju.S, Pal.A(Color.white, 0.3f), 0.15f, true);
                whoosh = mIn;
            }

            /// <summary>
            /// FlingStep advances f. The head tracks f.to while its lift, reach and jaw relax to 0
            /// by q=1.
            /// </summary>
            internal void Fling(float q, float h)
            {
                kaiju.FlingStep(f, h);
                kaiju.headBusy = true;
                kaiju.headAim = f.to;
                kaiju.headLift = 0.3f * (1f - q);
                kaiju.headReach = 0.5f * (1f - q);
                kaiju.jawWant = 1f - q;
            }

            internal void Gloat(float q, float h)
            {
                kaiju.RoarPose(Mathf.Sin(q * Mathf.PI), false);
                if (Alive(t)) KaijuAid.Hinder(t, 0.5f);
            }
        }

        /// <summary>
        /// Slam phase of a maul. from is the ground spot for the slam, posed gates Pin, struck is
        /// where Pin pulls the target, and maul supplies the kaiju, the target and line.
        /// </summary>
        private sealed class MaulSlam
        {
            public Vector3 from;
            public bool posed;
            public Vector3 struck;
            public Maul maul;

            internal void Lower(float q, float h)
            {
                maul.kaiju.jawWant = q;
                maul.kaiju.headBusy = true;
                maul.kaiju.headAim = maul.kaiju.neckPos + Vector3.up * (14f * maul.kaiju.S) - maul.kaiju.fwd * (4f * maul.kaiju.S);
                maul.kaiju.headLift = 1.1f * q;
                maul.kaiju.headReach = Mathf.Lerp(0.9f, -0.6f, q);
                // A held target moves from inside the mouth to one girth above the ground at from,
                // while its first Hold angle fades from 40 to 0.
                if (maul.held) KaijuOps.Hold(maul.t, Vector3.Lerp(maul.kaiju.Mouth + maul.kaiju.HeadDir * (maul.girth * 0.55f), maul.kaiju.OnGround(from) + Vector3.up * maul.girth, q), 40f * (1f - q), 0f);
            }

            internal void Pin(float q, float h)
            {
                // Works only after posed is set and Grapple.Still holds for the target. It strains
                // the target from 2*S behind its aim toward struck, then pushes it back along
                // -line at 4*S per unit time.
                if (!posed || !Grapple.Still(maul.t)) return;
                Grapple.Strain(maul.t, struck, Vector3.Lerp(Aim(maul.t) + maul.line * (-2f * maul.kaiju.S), struck, Fx.SS(0f, 1f, q)), 1f);
                Grapple.Move(maul.t, -maul.line * (4f * maul.kaiju.S * h));
            }
        }

        private sealed partial class Charge
        {
            /// <summary>
            /// Target of the charge. Approach turns toward it and advances while it lives.
            /// </summary>
            public UnitRef t;
            public Vector3 line;
            public Biollante kaiju;
            public Vector3[] from;
            public bool held;
            public Vector3 anchor;
            public bool win;
            public float crack;
            public float radius;
            public float girth;
            public Vector3 start;
            public System.Func<float, float, Vector3> ring;
            public float ang0;
            public System.Action<Vector3, float> vinesOn;
            public Vector3 top;
            public float hitT;
            public float dealt;
            public Flung f;

            /// <summary>
            /// Turns at 120 per unit time and advances at 10*S per unit time while the gap exceeds
            /// 12*S. The roar builds over q 0 to 0.4 and eases to half across 0.75 to 1.
            /// </summary>
            internal void Approach(float q, float h)
            {
                if (!Alive(t)) return;
                line = Flat(Foot(t) - kaiju.pos);
                kaiju.TurnTo(Foot(t), 120f, h);
                if (kaiju.Gap(t) > 12f * kaiju.S)
                {
                    Vector3 p = kaiju.pos + line * (10f * kaiju.S * h);
                    kaiju.pos = new Vector3(p.x, kaiju.pos.y, p.z);
                    kaiju.vel = Vector3.zero;
                }
                kaiju.RoarPose(Fx.SS(0f, 0.4f, q) * (1f - 0.5f * Fx.SS(0.75f, 1f, q)), false);
                Vector3 tan = Vector3.Cross(Vector3.up, line);
                for (int i = 0; i < kaiju.crew.Count; i++)
                {
                    Vine v = kaiju.crew[i];
                    if (v.severed) continue;
                    // Integer division groups the vines in pairs, alternating sides and spreading
                    // wider with each pair. Indices 0, 1, 2 and 3 give -0.4, 0.4, -0.8 and 0.8.
                    float side = (i % 2 == 0 ? -1f : 1f) * (0.4f + 0.4f * (i / 2));
                    // Each tip swings back, up and to its side, to 65% of its reach, growing over
                    // the first 60% of q. It also gets a 1.2*S wobble, and its head faces the
                    // target's foot.
                    Vector3 tip = kaiju.VineBase(v.k) + (-line * 0.6f + Vector3.up + tan * side).normalized * (kaiju.VineReach(v) * 0.65f * Fx.SS(0f, 0.6f, q)) + (Vector3.up * Mathf.Sin(Time.time * 8f + i) + tan * Mathf.Cos(Time.time * 6f + i)) * (1.2f * kaiju.S);
                    kaiju.VineTo(v, tip, Foot(t) - v.headAt, 1f, 2f);
                    v.bend = tan * (side * 2.5f);
                }
            }
        }
    }
}
