/*
 * Runs two coroutine-driven set pieces for the behemoth: a knockdown recovery and a blessed spiral
 * ray. In RiseAgain it falls, lies with quickening pulses, bursts to regrow parts and blast nearby
 * foes, then stands and calls RiseFinish, which restores health and charge. Bless arms spiralReady
 * while fighting, and SpiralTick eases the crest glow and hue every tick from spiralReady and the
 * Steady window. SpiralRay spends spiralReady, opens that window, charges, snaps, then fires; each
 * frame it draws SpiralBeam and hands each foe it catches once to SpiralHit. It then runs
 * SpiralSun with the same hit set before releasing the pose and calling AfterRay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// True only while steadyUntil lies ahead and the body is neither dying nor dead; SpiralRay
        /// pushes it 8.5 s ahead and later sets it to -10 so it drops at once.
        /// </summary>
        private bool Steady => Time.time < steadyUntil && !dying && !dead;

        // the crest shifts from the ray colour to plate while the blessing or the calm holds it
        private Color SpineColor => Color.Lerp(BePal.Ray, SpPlate, spiralHue);

        // knocked flat: topple onto a side, lie there with the chest heating, then burst back up
        private IEnumerator RiseAgain()
        {
            // rising stays true from here until just after RiseFinish, covering the fall, the
            // lying pulses, the burst and the climb back up.
            rising = true;
            ReleaseAll();
            headBusy = false;
            // Arm weights and all twelve spine targets drop to zero so the arms go slack and the
            // crest lies flat while it is down.
            armW[0] = 0f; armW[1] = 0f;
            for (int i = 0; i < 12; i++)
            {
                spWant[i] = 0f;
            }
            eyeWant = 0f;
            calls.Play(KaijuCue.GodzillaPain, headPos, 1f, 1f);
            // The fall side is a coin flip of +1 or -1; it sets the roll sign, where the landing
            // impact lands, and how the body rolls back upright.
            float side = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            downSide = side;
            // downT is held at 99 for the whole knockdown and reset to 0 only once the body is
            // upright again.
            downT = 99f;
            altWant = 0f;

            // the fall
            bool landed = false;
            // The loop runs 1.1 s, while the eased factor's input t/0.7 reaches 1 at 0.7 s, so the
            // last 0.4 s holds the fallen pose.
            for (float t = 0f; t < 1.1f; )
            {
                t += Time.deltaTime;
                float k = Fx.SS(0f, 1f, t / 0.7f);
                roll = -side * 82f * k;
                crouch = 1.9f * k;
                pitchAdd = -38f * k;
                stride = Vector3.zero;
                // The landed flag makes the ground impact fire exactly once, on the first frame
                // past 0.55 s, two scaled units to the fallen side.
                if (!landed && t > 0.55f)
                {
                    landed = true;
                    VfxKit.Impact(OnGround(pos + right * (side * 2f * S)), Vector3.down * 14f + right * (side * 4f), 3.5f * S, GroundHit.Fall);
                }
                yield return null;
            }

            // lying down, the pulses quicken and the chest heats
            float beat = 0.3f;
            // A 2.4 s lie-down in which p runs 0..1 and pushes every pulse harder and faster.
            for (float t = 0f; t < 2.4f; )
            {
                float dt = Time.deltaTime;
                t += dt;
                beat -= dt;
                float p = t / 2.4f;
                roll = -side * 82f;
                crouch = 1.9f;
                pitchAdd = -38f;
                // The first pulse comes at 0.3 s; each pulse then sets the next gap from 0.8 s
                // down to 0.22 s by p. At p = 0.5 the gap is 0.51 s and heat becomes 0.6.
                if (beat <= 0f)
                {
                    beat = Mathf.Lerp(0.8f, 0.22f, p);
                    heat = 0.3f + 0.6f * p;
                    // Each pulse kicks sagVel further down, from 0.4 to 1.2 times S as p grows.
                    sagVel -= (0.4f + 0.8f * p) * S;
                    Glyphs.Ring(OnGround(pos) + Vector3.up * 0.2f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, (5f + 9f * p) * S, 0.5f,
                        Pal.A(BePal.RayDeep, 0.35f + 0.4f * p), true, 0.85f, 0.12f, 0);
                    Fx.GroundCrack(OnGround(pos + UnityEngine.Random.insideUnitSphere * (4f * S)), Vector3.up, (2f + 3f * p) * S, true, false, true);
                    Vfx.Light(chest, BePal.RayDeep, 16f * S, 1.5f + 4f * p, 0.35f, 0f);
                    ScreenFx.Shake(0.2f + 0.5f * p, 0.15f);
                    for (int i = 0; i < 12; i++)
                    {
                        // The crest stays flat for the first half, then lifts to 0.3·p, for
                        // example 0.225 at p = 0.75, hinting at the coming burst.
                        spWant[i] = p > 0.5f ? 0.3f * p : 0f;
                    }
                }
                if (UnityEngine.Random.value < 0.4f)
                {
                    Fx3D.AtomicEmbers(chest + UnityEngine.Random.insideUnitSphere * (2.5f * S), 2, S);
                }
                yield return null;
            }

            // the burst: everything regrows, the crest stands, close foes are blown away
            RegrowAllNow(1.1f);
            for (int i = 0; i < 12; i++)
            {
                spWant[i] = 1f;
            }
            eyeWant = 1f;
            heat = 1f;
            VfxKit.Explosion(chest, 4.5f * S, BlastKind.Atomic);
            VfxKit.CondensationRing(OnGround(pos) + Vector3.up * (5f * S), Vector3.up, 4f * S, 30f * S);
            ScreenFx.Hitstop(0.14f, 0.05f);
            Roar(1f);
            // Only non-titan live foes within 14·S horizontally are hurt for 220 and pushed 16
            // outward and 12 up; a foe sitting on the centre is pushed along fwd instead.
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead || Titan(o))
                {
                    continue;
                }
                Vector3 away = o.Center - pos;
                away.y = 0f;
                if (away.magnitude > 14f * S)
                {
                    continue;
                }
                Hurt(o, 220f, (away.sqrMagnitude > 1e-4f ? away.normalized : fwd) * 16f + Vector3.up * 12f);
                // Each blasted foe is also handed to the crater tracker with its size.
                Crater.Track(o, FoeSize(o));
            }

            // getting back up
            for (float t = 0f; t < 1.3f; )
            {
                t += Time.deltaTime;
                // k falls from 1 to 0 as the eased input t/1.1 grows, reversing the fall's roll,
                // crouch and pitch while the jaw is held open.
                float k = 1f - Fx.SS(0f, 1f, t / 1.1f);
                roll = -side * 82f * k;
                crouch = 1.9f * k;
                pitchAdd = -38f * k + 16f * Fx.SS(0.5f, 1f, t / 1.3f);
                jawWant = 1f;
                yield return null;
            }
            // Roll, crouch and downT are forced to zero after the loop, so whatever k left at 1.3
            // s cannot leave the body tilted.
            downT = 0f;
            roll = 0f;
            crouch = 0f;
            // RiseFinish runs before rising is cleared, so its health floor and invulnerability
            // are in place while rising is still true.
            RiseFinish();
            rising = false;
            // A 0.9 s tail keeps the jaw open and the head raised at 14 degrees after standing.
            for (float t = 0f; t < 0.9f; )
            {
                t += Time.deltaTime;
                jawWant = 1f;
                pitchAdd = 14f;
                yield return null;
            }
        }

        /// <summary>
        /// Limbs use the nine rLost slots and take the timed regrowth; spines use the twelve
        /// spRegrow flags, which get no duration from this method.
        /// </summary>
        private void RegrowAllNow(float seconds)
        {
            for (int i = 0; i < 9; i++)
            {
                // A limb already growing keeps its running timer; only lost, idle limbs start a
                // new one.
                if (rLost[i] && !rGrowing[i])
                {
                    StartGrow(i, seconds);
                }
            }
            for (int i = 0; i < 12; i++)
            {
                if (spBroken[i])
                {
                    spRegrow[i] = true;
                }
            }
        }

        private void RiseFinish()
        {
            KaijuMusic.Moment(u, true);
            // Health is floored at 35 % of max, never lowered: with maxHp 1000, hp 120 becomes
            // 350, while hp 500 stays 500.
            hp = Mathf.Max(hp, 0.35f * maxHp);
            // This grants 1.5 s of invulnerability, a full ray charge and a 10 s spite window, and
            // clears recent and burst.
            invulnUntil = Time.time + 1.5f;
            rayCharge = 1f;
            spiteUntil = Time.time + 10f;
            recent = 0f;
            burst = 0f;
            RegrowAllNow(1.1f);
        }

        internal void Bless()
        {
            // A blessing outside a fight is ignored, so spiralReady can only be armed while
            // Fighting holds.
            if (!Fighting)
            {
                return;
            }
            rayCharge = 1f;
            // spiralReady stays set until SpiralRay spends it; SpiralTick reads it every tick to
            // drive the glow.
            spiralReady = true;
        }

        // the crest glow while the blessing is held, shedding embers and flares off the spine tips
        private void SpiralTick(float dt)
        {
            // Glow moves toward 1 or 0 at 0.8 per second, so a fresh blessing reaches full glow in
            // 1.25 s.
            spiralGlow = Mathf.MoveTowards(spiralGlow, spiralReady ? 1f : 0f, dt * 0.8f);
            bool on = spiralReady || (Steady && !pulseOn); // vow in play / the calm shift carries it
            // The hue rises at 4/s when on, falls at 6/s while pulseOn holds, and otherwise drifts
            // back at 0.8/s.
            spiralHue = Mathf.MoveTowards(spiralHue, on ? 1f : 0f, dt * (on ? 4f : pulseOn ? 6f : 0.8f));
            // Below 5 % glow, or before poseSet, no particles are emitted and spineTip is not
            // read.
            if (spiralGlow < 0.05f || !poseSet) return;
            // The chance per tick is dt·14·glow, about fourteen embers a second at full glow; at
            // 60 fps that is roughly 0.23 per frame.
            if (UnityEngine.Random.value < dt * 14f * spiralGlow) // embers drifting off the crest
            {
                Vector3 tip = spineTip[UnityEngine.Random.Range(0, 12)];
                Chunks.Emit(ChunkKind.Ember, tip, Vector3.up * UnityEngine.Random.Range(2f, 5f) + UnityEngine.Random.insideUnitSphere,
                    UnityEngine.Random.value < 0.5f ? SpGold : SpOrange, SpRed, 0.16f * S, 0.03f, 1.4f, -1.2f, 0.4f, float.NaN);
            }
            if (UnityEngine.Random.value < dt * 3f * spiralGlow)
            {
                Glyphs.Glow(spineTip[UnityEngine.Random.Range(0, 12)], 0.6f * S, 2.4f * S, Pal.A(SpOrange, .35f), .25f, true);
            }
        }

        // layered ribbons along the firing lane: a wide red sheath, an orange band and a white core,
        // wrapped by counter-rotating red and gold tongues
        private void SpiralBeam(Vector3 a, Vector3 b, float w, float t)
        {
            // Beams shorter than 0.5 draw nothing, which also spares the divide by len below.
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len < 0.5f)
            {
                return;
            }
            Vector3 f = axis / len, side = Vector3.Cross(f, Vector3.up);
            // When the beam points straight up or down the cross product vanishes, so world right
            // stands in as the side axis.
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
            // side and up with f make a frame around the beam, used below to wrap the tongues
            // around it.
            Vector3 up = Vector3.Cross(side, f);
            const int Seg = 40;
            for (int ribbonI = 0; ribbonI < 3; ribbonI++)
            {
                int bi = Glyphs.RibbonBegin();
                // Ribbon 0 is the wide sheath at 3.2·w, ribbon 1 the band at 1.7·w, and ribbon 2
                // the core at 0.8·w; the colour choice below uses the same order.
                float radius = (w * (ribbonI == 1 ? 1.7f : ribbonI == 0 ? 3.2f : 0.8f));
                for (int i = 0; i <= Seg; i++)
                {
                    float u = i / (float)Seg;
                    float flutter = 1f + 0.12f * Mathf.Sin(u * 40f - t * 30f);
                    // The radius starts at 55 % at the mouth and reaches full width by u = 1/8,
                    // the fifth of forty segments, with a 12 % ripple travelling along the beam.
                    Glyphs.RibbonPoint(a + f * (len * u), radius * flutter * (0.55f + 0.45f * Mathf.Min(1f, u * 8f)), 1f);
                }
                Glyphs.RibbonEnd(bi, ribbonI == 1 ? Pal.A(SpOrange, .9f) : ribbonI == 0 ? Pal.A(SpRed, .45f) : SpWhite,
                                 0f, true, ribbonI == 0 ? 0.3f : 0f);
            }
            // four tongues wrapping: angular frequency chosen so turns-per-length stay constant as the
            // beam grows, they thin toward the mouth and stream toward the target
            float helixRate = len / (9f * w);
            for (int c = 0; c < 4; c++)
            {
                int bi = Glyphs.RibbonBegin();
                // Even tongues spin one way and odd the other, each a quarter turn apart; the
                // first two are drawn wider, 0.55·w against 0.35·w.
                float kdir = c % 2 == 0 ? 1f : -1f, off = c * Mathf.PI * 0.5f;
                const int TSeg = 80;
                for (int i = 0; i <= TSeg; i++)
                {
                    float u = i / (float)TSeg;
                    float ang = kdir * (u * helixRate * Mathf.PI * 2f - t * 14f) + off;
                    // The tongue orbit swings between 1.4·w and 2.4·w and is pinched to a quarter
                    // at the mouth, reaching full size by u = 0.075.
                    float r = w * (1.9f + 0.5f * Mathf.Sin(u * 9f + t * 5f)) * Mathf.Min(1f, u * 10f + 0.25f);
                    Glyphs.RibbonPoint(a + f * (len * u) + (side * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * r, w * (c < 2 ? 0.55f : 0.35f), 1f);
                }
                Glyphs.RibbonEnd(bi, c % 2 == 0 ? Pal.A(SpRed, .95f) : Pal.A(SpGold, .9f), 0f, true, 0f);
            }
        }

        // the blessed ray: a long charge with the crest lighting quill by quill, a snap onto the target,
        // a sweeping beam that scorches the ground and hits each foe once, then the sun at its end.
        private IEnumerator SpiralRay(Vector3 at, UnitRef mark)
        {
            spiralReady = false; // the vow is spent whichever way this resolves
            // Invulnerability (9 s) outlasts the steady window (8.5 s); charge, snap and fire
            // alone take 3.4 + 0.22 + 3.4 = 7.02 s.
            invulnUntil = Time.time + 9f;
            steadyUntil = Time.time + 8.5f;
            Combat.Steadfast(u, 8.5f);
            // A mark with a hydra is warned before the charge begins.
            if (mark != null && mark.hydra != null)
            {
                mark.hydra.RayWarning();
            }

            KaijuMusic.Moment(u, true);
            BeginRayCharge();
            ScreenFx.Wash(new Color(0.25f, 0.02f, 0.01f), 0.45f, 1.2f, 2.6f, 0.5f);
            Sfx.Cue(KaijuCue.MothraGodray, chest, 0.9f);

            // P1 — charge: the pose ramps, heat, the quills standing on the crest one after another,
            // sparks and cracks at the feet, embers gathering at the mouth
            float quillT = 0f; int lit = 0;
            float crackT = 0f;
            // Charge phase of 3.4 s; while the mark lives the aim point follows it each frame,
            // otherwise the last point stands.
            for (float t = 0f; t < 3.4f; )
            {
                float dt = Time.deltaTime;
                t += dt;
                float p = t / 3.4f;
                if (mark != null && mark.unit != null && !mark.Dead)
                {
                    at = Aim(mark);
                }
                Face(at, 100f, dt);
                pitchAdd = Mathf.Lerp(4f, 18f, p);
                crouch = .25f + .35f * p;
                eyeNarrow = p;
                eyeWant = 1f;
                headBusy = true;
                headAim = NeckBase + Vector3.up * (2.2f * S) - fwd * (1.1f * S * p);
                headLook = at + Vector3.up * (8f * S * (1f - p));
                jawWant = .12f; // the mouth stays shut while it gathers; the open is the payoff
                heat = Mathf.Max(heat, p);
                for (int s = 0; s < 2; s++)
                {
                    armAim[s] = Shoulder(s) + right * ((s == 0 ? -3.4f : 3.4f) * S) - fwd * (.8f * S) - Vector3.up * (.6f * S * p);
                    armW[s] = Fx.SS(0f, .5f, p);
                }
                quillT -= dt;
                // With a gap of about 0.198 s the twelve quills all stand within about 2.38 s,
                // well before the charge ends; lit < 12 keeps spWant and spineTip in range.
                if (quillT <= 0f && lit < 12)
                {
                    quillT = 0.19833334f;
                    spWant[lit] = 1f; // the quill stands on the crest as the sequence reaches it
                    Vector3 qp = spineTip[lit];
                    Fx.Star(qp, (2f + lit * 0.25f) * S, lit % 2 == 0 ? SpGold : SpOrange, .16f);
                    Fx3D.Flash(qp, SpOrange, (10f + lit) * S, 4f, .15f);
                    Fx.Ring(qp, UnityEngine.Random.rotation, .3f * S, (3f + .3f * lit) * S, .3f, Pal.A(SpRed, .8f), true, true);
                    lit++;
                }
                // sparks swirling at the feet; cracks and rock thrown up around it
                Vector3 ramp = OnGround(pos);
                // Three sparks per frame circle the feet on a radius shrinking from 9·S to 4·S,
                // launched along the tangent, upward and slightly inward.
                for (int i = 0; i < 3; i++)
                {
                    float a = t * 5f + i * 2.1f + UnityEngine.Random.value * 0.4f;
                    float r = (9f - 5f * p) * S;
                    Vector3 foot = ramp + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r + Vector3.up * (UnityEngine.Random.value * 3f * S);
                    Vector3 dirA = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
                    Chunks.Emit(ChunkKind.Spark, foot, dirA * 10f * S + Vector3.up * (7f + 9f * p) * S - new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (3f * S),
                        i == 0 ? SpWhite : SpGold, SpOrange, .22f * S, .05f * S, 1.3f, -2f, .2f, float.NaN);
                }
                crackT -= dt;
                // Every 0.18 s a crack and a thrown rock land at a random point whose spread grows
                // from 4·S to 16·S, with a shrinking ring and stronger shake.
                if (crackT <= 0f)
                {
                    crackT = .18f;
                    Vector3 k = OnGround(ramp + UnityEngine.Random.insideUnitSphere * ((4f + 12f * p) * S));
                    Fx.GroundCrack(k, Vector3.up, (3f + 4f * p) * S, true, false, false);
                    Chunks.Emit(ChunkKind.Rock, k + Vector3.up * .5f, Vector3.up * UnityEngine.Random.Range(3f, 8f) * S * .5f,
                        Vfx.Dust(k), BePal.DustDark, UnityEngine.Random.Range(.4f, .9f) * S, .2f * S, 2.2f, -3f * p, .6f, float.NaN);
                    Fx.Ring(ramp + Vector3.up * .4f, Fx.Rot(Vector3.up, Vector3.forward), (16f - 8f * p) * S, S, .45f, Pal.A(SpOrange, .5f), true, true);
                    ScreenFx.Shake(.3f + .9f * p, .2f);
                }
                Vector3 mo = Mouth();
                // Mouth rings and inward streaks come at dt·(6 + 20·p) per frame, so they grow
                // denser as the charge fills.
                if (UnityEngine.Random.value < dt * (6f + 20f * p))
                {
                    Fx.Ring(mo, UnityEngine.Random.rotation, (5f + 3f * UnityEngine.Random.value) * S * (1.2f - p), .4f * S, .3f, Pal.A(UnityEngine.Random.value < .5f ? SpRed : SpGold, .8f), true, true);
                    Vector3 fp = UnityEngine.Random.onUnitSphere * (6f * S);
                    Glyphs.Line(mo + fp, mo, .2f * S, Pal.A(SpGold, .7f), .12f, true);
                }
                Glyphs.Glow(mo, .6f * S, (1.5f + 3.5f * p) * S, Pal.A(SpOrange, .5f + .4f * p), 0f, true);
                // Bolts crackle from the mouth only in the second half of the charge.
                if (p > .5f && UnityEngine.Random.value < dt * 10f)
                {
                    Glyphs.Bolt(mo, mo + UnityEngine.Random.onUnitSphere * (7f * S), .2f * S, Pal.A(SpRed, .9f), SpWhite, 1f * S, 1, .1f, 0);
                }
                yield return null;
            }

            // P2 — the head snaps onto the target
            for (float t = 0f; t < .22f; )
            {
                float dt = Time.deltaTime;
                t += dt;
                // The snap lasts 0.22 s; Clamp01 caps p at 1 on the frame that overshoots.
                float p = Mathf.Clamp01(t / .22f);
                if (mark != null && mark.unit != null && !mark.Dead)
                {
                    at = Aim(mark);
                }
                headAim = NeckBase + (at - NeckBase).normalized * (2.9f * S * Fx.Out(p)) + Vector3.up * (2.2f * S * (1f - p));
                headLook = at;
                pitchAdd = Mathf.Lerp(18f, -10f, p);
                crouch = .6f;
                yield return null;
            }

            // P3 — FIRE
            Vector3 muzzleAt = Mouth();
            ScreenFx.Hitstop(.22f, .03f);
            ScreenFx.Wash(SpWhite, .85f, .03f, .08f, .5f);
            ScreenFx.Wash(new Color(.5f, .08f, .02f), .3f, .3f, 2.6f, 1.2f);
            Fx.Star(muzzleAt, 22f * S, SpWhite, .3f);
            Fx3D.Flash(muzzleAt, SpOrange, 140f * S, 10f, .5f);
            for (int rg = 0; rg < 4; rg++)
            {
                Fx.Ring(muzzleAt, Fx.Rot((at - muzzleAt).normalized, Vector3.up), S, (10f + 9f * rg) * S,
                    .35f + .12f * rg, Pal.A(rg % 2 == 0 ? SpWhite : SpRed, .9f), true, true);
            }
            Sfx.Cue(KaijuCue.PowerBlast, muzzleAt, 1f);
            Sfx.Play(Sfx.FireBurst, muzzleAt, 1f, .35f);
            FireRayAudio();
            // Beam half-width and reach both scale with S; done holds the ids already struck and
            // is passed on to SpiralSun.
            float W = 1.9f * S, range = 260f * S;
            HashSet<int> done = new HashSet<int>();
            Vector3 aim = at;
            float fxT = 0f, groundT = 0f, hitT = 0f;
            for (float t = 0f; t < 3.4f; )
            {
                float dt = Time.deltaTime;
                t += dt;
                float p = t / 3.4f;
                Vector3 m = Mouth();
                if (mark != null && mark.unit != null && !mark.Dead)
                {
                    // The aim eases toward a live mark at 1 − e^(−1.5·dt), about 2.5 % per frame
                    // at 60 fps, closing half the gap in roughly 0.46 s, so the beam sweeps rather
                    // than snaps.
                    aim = Vector3.Lerp(aim, Aim(mark), 1f - Mathf.Exp(-1.5f * dt));
                }
                Vector3 d = (aim - m).normalized, eP = m + d * range;
                // rise grows the beam from the mouth to full range over 0.22 s; fade stays at 1
                // until p nears its end, then narrows the beam out.
                float rise = Mathf.Clamp01(t / .22f), fade = 1f - Fx.SS(.9f, 1f, p);
                Vector3 end = Vector3.Lerp(m, eP, rise);
                float bw = W * (.9f + .1f * Mathf.Sin(t * 40f)) * fade;
                SpiralBeam(m, end, bw, t);
                headAim = NeckBase + d * (2.9f * S);
                headLook = aim;
                jawWant = 1f;
                heat = 1f;
                pitchAdd = -10f + UnityEngine.Random.Range(-1.5f, 1.5f);
                crouch = .6f;
                Face(aim, 25f, dt);
                // arms spread back and braced while it fires
                for (int s = 0; s < 2; s++)
                {
                    armAim[s] = Shoulder(s) + right * ((s == 0 ? -3.6f : 3.6f) * S) - fwd * (1.2f * S) + Vector3.up * (.3f * S);
                    armW[s] = 1f;
                }
                // the recoil drags it back along its own line
                Vector3 want = pos - fwd * (3.2f * S) * dt;
                if (CanStand(want - fwd * (2f * S)))
                {
                    SlideFeet(new Vector3(want.x - pos.x, 0f, want.z - pos.z));
                    pos = new Vector3(want.x, pos.y, want.z);
                }
                ScreenFx.Shake(1.6f, .12f);
                fxT -= dt;
                // Muzzle effects refresh every 0.035 s instead of every frame.
                if (fxT <= 0f)
                {
                    fxT = .035f;
                    Quaternion rot = Fx.Rot(d, Vector3.up);
                    Fx.Star(m, 6f * S, SpWhite, .07f);
                    Fx.Ring(m + d * (2f * S), rot, S, 7f * S, .16f, Pal.A(SpOrange, .85f), true, true);
                    // The travelling wave repeats every 0.625 s and runs no farther than the drawn
                    // beam or 120·S.
                    float wave = Mathf.Repeat(t * 1.6f, 1f) * Mathf.Min(range * rise, 120f * S);
                    Fx.Ring(m + d * wave, rot, bw * 1.2f, bw * 4.5f, .2f, Pal.A(SpGold, .8f), true, true);
                    Fx.Ring(m + d * (wave * .5f), rot, bw, bw * 3.5f, .16f, Pal.A(SpRed, .8f), true, true);
                    Fx3D.Sparks(m, d, 8, 26f, SpWhite, SpOrange, .07f);
                    Fx3D.Flash(m, SpOrange, 40f * S, 7f, .08f);
                    Fx3D.Flash(m + d * (40f * S), SpRed, 50f * S, 5f, .08f);
                    Vector3 spot = m + d * (UnityEngine.Random.value * Mathf.Min(range * rise, 110f * S));
                    Glyphs.Bolt(spot, spot + UnityEngine.Random.onUnitSphere * (bw * 6f), .25f * S,
                        Pal.A(UnityEngine.Random.value < .5f ? SpRed : SpGold, .9f), SpWhite, 1.4f * S, 1, .1f, 0);
                    Fx3D.DustPuff(OnGround(pos + right * (UnityEngine.Random.Range(-3f, 3f) * S)) + Vector3.up * .3f, 3f * S);
                    for (int s = 0; s < 2; s++) // embers peeling off the line
                    {
                        Vector3 ep = m + d * (UnityEngine.Random.value * Mathf.Min(range * rise, 110f * S)) + UnityEngine.Random.insideUnitSphere * (bw * 2f);
                        Chunks.Emit(ChunkKind.Ember, ep, d * 20f + UnityEngine.Random.insideUnitSphere * 8f,
                            SpGold, SpRed, .25f * S, .04f, 1.2f, 1f, .3f, float.NaN);
                    }
                }
                groundT -= dt;
                // Ground scorching starts only once the beam is fully out, every 0.07 s at a
                // random point between 6·S and 120·S along it.
                if (groundT <= 0f && rise >= 1f)
                {
                    groundT = .07f;
                    Vector3 gd = d; gd.y = 0f;
                    // A beam pointing straight down has no flat direction, so no furrow is cut
                    // that tick.
                    if (gd.sqrMagnitude > 1e-4f)
                    {
                        gd.Normalize();
                        float dist = UnityEngine.Random.Range(6f, 120f) * S;
                        Vector3 gp = m + d * dist, gg = OnGround(gp);
                        // Points more than 16·S above the ground are skipped, so a beam aimed
                        // upward does not scar the terrain beneath.
                        if (gp.y - gg.y < 16f * S) // only where the beam runs close to the ground
                        {
                            VfxKit.Furrow(gg, Vector3.up, gd, 10f * S, 3.4f * S);
                            Fx3D.Fireball(gg + Vector3.up * S, UnityEngine.Random.Range(1.5f, 3f) * S, false);
                            Fx3D.Puff(gg + Vector3.up * (2f * S), Vector3.up * 9f, 3f * S, 9f * S, 1.8f, SpOrange,
                                new Color(.12f, .1f, .1f), true);
                            Fx.Scorch(gg, Vector3.up, 6f * S);
                            KaijuWorld.Hit(gg, 6f * S, 60f, gd, Harm.Blunt, Blow.Beam);
                        }
                    }
                }
                hitT -= dt;
                // Hit checks run every 0.06 s once the beam is over 20 % out, reaching only as far
                // as it is drawn.
                if (hitT <= 0f && rise > .2f)
                {
                    hitT = .06f;
                    float reach = range * rise;
                    for (int i = 0; i < foes.Count; i++)
                    {
                        UnitRef o = foes[i];
                        if (o == null || o.unit == null || o.Dead || done.Contains(o.id))
                        {
                            continue;
                        }
                        // Giants are tested at their aim point and small units at their centre;
                        // anything behind the mouth or past the reach is ignored.
                        Vector3 c = o.Giant ? Aim(o) : o.Center;
                        float along = Vector3.Dot(c - m, d);
                        if (along < 0f || along > reach)
                        {
                            continue;
                        }
                        // Perpendicular distance from the beam line must be within W·2.4 plus
                        // girth, or plus 1 for small units; with S = 1 that is 5.56.
                        if ((c - (m + d * along)).magnitude > W * 2.4f + (o.Giant ? KaijuOps.Girth(o) : 1f))
                        {
                            continue;
                        }
                        // Marking the id before the hit means each foe is struck at most once for
                        // the whole beam.
                        done.Add(o.id);
                        SpiralHit(o, c, d);
                    }
                }
                yield return null;
            }
            StopRayAudio();
            // The sun is centred on the mark while its unit exists, dead or not, otherwise on the
            // last aim point.
            Vector3 ce = mark != null && mark.unit != null ? Aim(mark) : aim;
            IEnumerator step = SpiralSun(ce, done);
            // Nested routines are stepped by hand, one frame per step; whatever SpiralSun yields
            // is dropped and replaced by null.
            while (step.MoveNext())
            {
                yield return null;
            }
            // Setting steadyUntil into the past ends Steady at once; Unsteadfast pairs with the
            // Steadfast call made at the start.
            steadyUntil = -10f;
            Combat.Unsteadfast(u);
            headBusy = false; jawWant = .5f;
            pitchAdd = 0f; eyeNarrow = 0f;
            armW[0] = 0f; armW[1] = 0f;
            AfterRay();
            // After AfterRay, a 1.4 s wait is stepped the same way before the coroutine ends.
            step = Wait(1.4f);
            while (step.MoveNext())
            {
                yield return null;
            }
        }

        // a beam hit: giants lose a share of their max health and are floored along the beam,
        // smaller units take a ray hit and are flung clear
        private void SpiralHit(UnitRef o, Vector3 c, Vector3 dir)
        {
            if (o.Giant)
            {
                // Giants lose a share of max health scaled by 0.85 and are floored along the
                // flattened beam, or along fwd when the beam is vertical.
                KaijuOps.ShareOfMax(u, o, .85f);
                Vector3 flat = dir; flat.y = 0f;
                if (o.unit != null && !o.Dead)
                {
                    KaijuOps.Floor(o, flat.sqrMagnitude > 1e-4f ? flat.normalized : fwd, 22f);
                }
            }
            else
            {
                // Small units take 0.85 of their max health divided by 1.3, at least 1: MaxHealth
                // 200 gives about 130.8.
                HurtRay(o, .85f * Mathf.Max(1f, o.MaxHealth) / 1.3f, Vector3.zero);
                // Only a unit that survived the hit is flung, out along the beam and upward.
                if (o.unit != null && !o.Dead)
                {
                    Hydra.Fling(o, dir * 30f + Vector3.up * 16f); // thrown out of the beam, landing loose
                }
            }
            // The fireball, star, rings and hitstop play even if the hit killed the target; only
            // giants get the star, rings and hitstop.
            Fx3D.Fireball(c, (o.Giant ? 4f : 1.2f) * S, true);
            if (o.Giant)
            {
                Fx.Star(c, 14f * S, SpWhite, .2f);
                for (int rg = 0; rg < 3; rg++)
                {
                    Fx.Ring(c, UnityEngine.Random.rotation, S, (10f + 5f * rg) * S, .4f, Pal.A(rg == 0 ? SpWhite : SpGold, .85f), true, true);
                }
                ScreenFx.Hitstop(.08f, .05f);
            }
        }
    }
}
