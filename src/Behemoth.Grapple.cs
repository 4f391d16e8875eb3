/*
 * Grapple, retaliation and knockback routines for the Behemoth, mostly coroutines that advance
 * once per frame and write shared pose fields such as pitchAdd, twist, armAim, armW, headLook and
 * jawWant. A target arrives as a UnitRef, and each step asks whichever typed reference on it is
 * non-null, in a fixed order, so only one kind of target is driven. GrappleClash runs as timed
 * phases along one fixed line: walk in, lock, shove, break, then either a loss into Down or a
 * finish chosen by target type. Launch passes a struck unit to FlyOn or PushOn depending on its
 * type. Shrug only adds to heave, and the push happens only as HeaveTick spends and decays that
 * velocity frame by frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        // The grapple: she walks in, locks on, shoves it out and, if she wins, finishes the hold
        // by what she is holding. Losing puts her down on her back.
        private IEnumerator GrappleClash(UnitRef t)
        {
            // Both timestamps are set before the target is asked, so a refused grapple still
            // counts as a use of the clash and of the charge.
            lastGrappleClash = Time.time;
            lastCharge = Time.time;
            // Only the first non-null of bio, sgod and dest is asked; if none is set, took is
            // false and the coroutine ends here.
            bool took = t.bio != null ? t.bio.WrestleBy()
                : t.sgod != null ? t.sgod.WrestleBy()
                : t.dest != null && t.dest.WrestleBy();
            if (!took) yield break;
            // meet is the contact distance: the target's WrestleGap plus a margin for its type.
            // With S = 1 and a bio gap of 3, meet is 5.5.
            float meet = t.bio != null ? t.bio.WrestleGap + 2.5f * S
                : t.sgod != null ? t.sgod.WrestleGap + 4f * S
                : t.dest.WrestleGap + 3f * S;

            // 1. the walk-in
            float tt = 0f;
            Vector3 line = fwd;
            // The walk-in stops after 2.6 s, when the hold drops, or once she is within meet +
            // 1.5·S. In the last case phase 2 closes the gap that is left.
            while (tt < 2.6f && GrappleHeld(t) && Flat(Foot(t), pos) > meet + 1.5f * S)
            {
                float dt = Time.deltaTime;
                tt += dt;
                line = Foot(t) - pos;
                line.y = 0f;
                // Falls back to fwd when the target is almost straight above or below her, so a
                // near-zero vector is never normalised. The last value of line is the fixed axis
                // for every later phase.
                line = line.sqrMagnitude > 0.0001f ? line.normalized : fwd;
                // near rises from 0 to 1 over the last 14·S before meet. At meet + 7·S it is 0.5.
                float near = Mathf.Clamp01(1f - (Flat(Foot(t), pos) - meet) / (14f * S));
                // Charge speed starts at 5·S and gains 9·S per second, capped at 13·S, which it
                // reaches after about 0.89 s.
                ChargePose(Foot(t), Mathf.Min(13f, 5f + 9f * tt) * S, near);
                if (t.bio != null) t.bio.WrestleRun(pos, near, dt);
                else if (t.sgod != null) t.sgod.WrestleRun(pos, near, dt);
                else if (t.dest != null) t.dest.WrestleRun(pos, near, dt);
                yield return null;
            }
            // A lost hold is always released through GrappleLetGo before leaving, here and after
            // the shove.
            if (!GrappleHeld(t)) { GrappleLetGo(t); yield break; }

            // 2. the last steps in, and the lock
            heavyGait = 0f;
            stride = Vector3.zero;
            tt = 0f;
            while (tt < 0.25f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                // Steps in at 8·S per second only while still beyond meet, so at most 2·S is
                // covered in the 0.25 s.
                if (Flat(Foot(t), pos) > meet) GrappleStep(line * (8f * S * dt));
                GrappleLock(t, line, 0f);
                yield return null;
            }
            // The clash point sits 2.8·S ahead of the chest along line. The bio grip later uses
            // the same offset.
            Vector3 at = chest + line * (2.8f * S);
            Fx.Clash(at, line, true);
            Fx.Ring(at, Fx.Rot(line, Vector3.up), 1f * S, 16f * S, 0.35f, Pal.A(Color.white, 0.7f), true, true);
            Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 3f * S * Titans.Smoke);
            Sfx.GrappleMeet(at, u, t);
            ScreenFx.Hitstop(0.14f, 0.05f);
            ScreenFx.Shake(1f, 0.3f);
            Roar(0.8f);

            // 3. the shove back and forth, drifting toward whoever is winning
            bool win = KaijuOps.Wins(hp, t);
            float push = 0f;
            float stompT = 0.4f;
            tt = 0f;
            while (tt < 2.6f && GrappleHeld(t))
            {
                float dt = Time.deltaTime;
                tt += dt;
                float f = tt / 2.6f;
                // shove is an absolute offset along line: one and a half sine waves over 2.6 s,
                // with amplitude 2.4·S fading to 70%, plus a bias growing as f² to ±2·S. At f = 1
                // the sine term is sin(3π) = 0, so she ends 2·S ahead of the lock point when
                // winning or 2·S behind it when losing.
                float shove = Mathf.Sin(f * Mathf.PI * 3f) * 2.4f * S * (1f - 0.3f * f) + (win ? 1f : -1f) * 2f * S * f * f;
                // Only the change since the last frame is applied, so the moves add up to shove,
                // and both bodies get the same move.
                float step = shove - push;
                push = shove;
                Vector3 move = line * step;
                GrappleStep(move);
                if (t.bio != null) t.bio.WrestleMove(move);
                else if (t.sgod != null) t.sgod.WrestleMove(move);
                else if (t.dest != null) t.dest.WrestleMove(move);
                GrappleLock(t, line, Mathf.Sin(Time.time * 30f));
                stompT -= dt;
                if (stompT <= 0f)
                {
                    stompT = 0.45f;
                    // The stomp lands every 0.45 s, first at 0.4 s. It falls under her feet on
                    // frames she is pushing forward, otherwise at the target's foot, and only a
                    // forward push also drops sagVel.
                    Vector3 g = OnGround(step > 0f ? pos : Foot(t));
                    Fx.GroundCrack(g, Vector3.up, 3.4f * S, false, false, false);
                    Fx3D.DustPuff(g + Vector3.up * 0.3f, 2.8f * S * Titans.Smoke);
                    Fx.Blast(g, 6f * S, 5f);
                    ScreenFx.Shake(0.6f, 0.15f);
                    if (step > 0f) sagVel -= 1.6f * S;
                }
                yield return null;
            }
            if (!GrappleHeld(t)) { GrappleLetGo(t); yield break; }

            // 4. the break: one side gives all at once
            float way = win ? 1f : -1f;
            tt = 0f;
            while (tt < 0.4f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                // Each frame moves way·5·S·dt/0.4, so over the 0.4 s both bodies travel about 5·S
                // toward the loser.
                Vector3 move = line * (way * 5f * S * dt / 0.4f);
                GrappleStep(move);
                if (t.bio != null) t.bio.WrestleMove(move);
                else if (t.sgod != null) t.sgod.WrestleMove(move);
                else if (t.dest != null) t.dest.WrestleMove(move);
                GrappleLock(t, line, 1f);
                // pitchAdd ramps linearly over the break to -16 when winning, or to +10 when
                // losing.
                pitchAdd = win ? -16f * tt / 0.4f : 10f * tt / 0.4f;
                yield return null;
            }
            ScreenFx.Hitstop(0.1f, 0.05f);
            if (!win)
            {
                // The hold is released before the target is told it won. bio gets the direction
                // -line, while sgod and dest get the chest point.
                GrappleLetGo(t);
                if (t.bio != null) t.bio.WrestleWon(-line);
                else if (t.sgod != null) t.sgod.WrestleWon(chest);
                else if (t.dest != null) t.dest.WrestleWon(chest);
                armW[0] = armW[1] = 0f;
                twist = 0f;
                headBusy = false;
                // She loses 12% of her current hp.
                LoseContest(0.12f * hp);
                calls.Play(KaijuCue.GodzillaPain, headPos, 1f, 1f);
                // Down is stepped inside this coroutine and its yielded values are ignored, so
                // GrappleClash ends only when that enumerator is exhausted.
                IEnumerator down = Down(-line, 7f, 2.4f, false);
                while (down.MoveNext()) yield return null;
                yield break;
            }

            // 5. the finish, by who she is holding
            if (t.bio != null)
            {
                Vector3 grip = chest + line * (2.8f * S) + Vector3.up * (0.4f * S);
                bool torn = false;
                tt = 0f;
                while (tt < 0.55f)
                {
                    tt += Time.deltaTime;
                    float f = tt / 0.55f;
                    // draw eases over the first 45% of the 0.55 s and rip from 45% to 70%.
                    // Together they pull the arms back by up to 1.5·S, spread them sideways from
                    // 1.2·S to 5.2·S, and lift them 1.6·S.
                    float draw = Fx.SS(0f, 0.45f, f);
                    float rip = Fx.SS(0.45f, 0.7f, f);
                    LockPose(Aim(t), true, grip, 0.6f, 0f);
                    for (int i = 0; i < 2; i++)
                    {
                        float side = i == 0 ? -1f : 1f;
                        armAim[i] = grip - line * (1.5f * S * draw) + right * (side * (1.2f + 4f * rip) * S) + Vector3.up * (1.6f * rip * S);
                        armW[i] = 1f;
                    }
                    pitchAdd = Mathf.Lerp(-10f, 6f, draw) - 14f * rip;
                    headBusy = true;
                    headLook = Aim(t) + Vector3.up * (4f * S);
                    jawWant = 0.5f + 0.5f * rip;
                    // The tear fires once, on the first frame with f ≥ 0.5, about 0.275 s in.
                    // Before that the target is posed in the grip every frame.
                    if (!torn && f >= 0.5f) { torn = true; t.bio.WrestleTorn(grip, u); }
                    else if (!torn) t.bio.WrestlePose(chest, grip, Mathf.Sin(Time.time * 30f));
                    yield return null;
                }
                if (!torn) t.bio.WrestleTorn(grip, u);
                KaijuOps.Share(u, t, 0.12f);
            }
            else if (t.sgod != null)
            {
                // She charges until within 4·S plus the target's girth, for at most 1.3 s, or
                // until it is no longer Wrestled, calling WrestleBreak each frame.
                float close = 4f * S + KaijuOps.Girth(t);
                tt = 0f;
                while (tt < 1.3f && t.sgod.Wrestled && Flat(Foot(t), pos) > close)
                {
                    tt += Time.deltaTime;
                    ChargePose(Foot(t), 15f * S, 1f);
                    t.sgod.WrestleBreak(chest);
                    yield return null;
                }
                heavyGait = 0f;
                stride = Vector3.zero;
                // The strike uses arm 1 if it is ready, otherwise arm 0. side is -1 for arm 0 and
                // +1 for arm 1, which mirrors the wind-up and the twist.
                int arm = ArmReady(1) ? 1 : 0;
                float side = arm == 0 ? -1f : 1f;
                tt = 0f;
                while (tt < 0.34f)
                {
                    float dt = Time.deltaTime;
                    tt += dt;
                    float f = tt / 0.34f;
                    Face(Foot(t), 260f, dt);
                    Vector3 wind = Shoulder(arm) + (right * (side * 1.6f) + Vector3.up * 2.4f - fwd * 1.2f) * S;
                    // When the target's unit is gone or dead, the swing aims 5·S ahead of the
                    // chest, so it still completes.
                    Vector3 hit = t.unit != null && !t.Dead ? Aim(t) : chest + fwd * (5f * S);
                    // The hand holds the wind-up until 45% of the 0.34 s, then travels to hit by
                    // 75%.
                    armAim[arm] = Vector3.Lerp(wind, hit, Fx.SS(0.45f, 0.75f, f));
                    armW[arm] = 1f;
                    armW[1 - arm] = 0.3f;
                    twist = Mathf.Lerp(-side * 24f, side * 24f, Fx.SS(0.4f, 0.8f, f));
                    pitchAdd = Mathf.Lerp(4f, -16f, Fx.SS(0.4f, 0.8f, f));
                    headBusy = true;
                    headLook = hit;
                    jawWant = 0.8f;
                    if (f < 0.5f && t.sgod != null) t.sgod.WrestleBreak(chest);
                    yield return null;
                }
                if (t.sgod != null) t.sgod.WrestleStruck(handPos[arm], u);
                if (Sfx.BeClaw != null) Sfx.HydraSound(Sfx.BeClaw, handPos[arm], root, 1f);
            }
            else if (t.dest != null) t.dest.WrestleStruck(chest, u);

            // Every ending that is not a loss comes through here: the hold is released and the
            // arms and twist are cleared before the roar.
            GrappleLetGo(t);
            armW[0] = armW[1] = 0f;
            twist = 0f;

            // 6. the roar over it
            tt = 0f;
            bool roared = false;
            while (tt < 1.4f)
            {
                tt += Time.deltaTime;
                // up rises over 0.3 s, holds until 1.1 s and falls by 1.4 s. It raises the head by
                // up to 1.4·S and pitchAdd to -14.
                float up = Fx.SS(0f, 0.3f, tt) * (1f - Fx.SS(1.1f, 1.4f, tt));
                pitchAdd = -14f * up;
                headBusy = true;
                Vector3 neck = NeckBase;
                headAim = neck + (fwd * 0.6f + Vector3.up * (0.8f + 1.4f * up)) * S;
                headLook = headAim + (fwd * 1f + Vector3.up * 6f) * S;
                jawWant = tt > 0.25f && tt < 1.2f ? 1f : 0.2f;
                // The roar plays once, on the first frame past 0.3 s, while the jaw is already
                // open.
                if (!roared && tt > 0.3f)
                {
                    roared = true;
                    Roar(1.3f);
                    ScreenFx.Shake(0.9f, 0.8f);
                }
                yield return null;
            }
            headBusy = false;
            eyeNarrow = 0f;
        }

        /// <summary>
        /// heave acts as a velocity that HeaveTick spends and decays at 34·S per second. With S =
        /// 1, dist 2 gives 6 units per second, which stops in about 0.18 s after roughly 0.53
        /// units. A flat zero direction falls back to -fwd.
        /// </summary>
        private void Shrug(Vector3 away, float dist)
        {
            away.y = 0f;
            if (away.sqrMagnitude < 0.0001f) away = -fwd;
            heave += away.normalized * (dist * 3f);
            sagVel -= 2.4f * S;
            headVel += away.normalized * (5f * S) + Vector3.down * (3f * S);
            // the point that is pulling, every time she gives: this is how she is being held,
            // and without it the struggle reads as her standing and sliding
            Fx.Clash(chest, -away, true);
            BeImpact(chest, Element.Steel, 1.2f, true);
            // and the tread under feet that are trying to stay planted
            for (int i = 0; i < 2; i++)
            {
                Vector3 f = OnGround(feet[i].cur);
                Fx.GroundCrack(f, Vector3.up, 2.2f * S, false, false, false);
                Fx3D.DustBlast(f, 1.6f * S);
            }
            ScreenFx.Shake(1f, 0.3f);
        }

        private void HeaveTick(float dt)
        {
            // Below a magnitude of 0.1 the heave snaps to zero and the method returns early, so no
            // dust is made either.
            if (heave.sqrMagnitude < 0.01f) { heave = Vector3.zero; return; }
            Vector3 move = heave * dt;
            Vector3 next = pos + move;
            // a shrug that walks the giant off a cliff is not how the fight should end
            if (CanStand(next + heave.normalized * 2f * S))
            {
                SlideFeet(new Vector3(move.x, 0f, move.z));
                pos = new Vector3(next.x, pos.y, next.z);
            }
            else heave = Vector3.zero;
            heave = Vector3.MoveTowards(heave, Vector3.zero, 34f * S * dt);
            // and the track it walks through, because the shrug should SHOW, not just slide
            heaveFxT -= dt;
            if (heaveFxT <= 0f)
            {
                heaveFxT = 0.05f;
                for (int i = 0; i < 2; i++)
                    Fx3D.DustPuff(OnGround(feet[i].cur) + Vector3.up * 0.3f, 1.5f * S);
            }
        }

        private void TailImpact(Vector3 at, Vector3 dir)
        {
            Fx.Clash(at, dir, true);
            BeImpact(at, Element.Steel, 1.7f, true);
            ScreenFx.Hitstop(0.13f, 0.05f);
            ScreenFx.Shake(2f, 0.55f);
            Sfx.Play(Sfx.Thump, at, 1f, 0.38f);
            Sfx.GroundHit(at, 1f);
            Fx.Star(at, 6f * S, Color.white, 0.14f);
            // Three rings grow from 1, 2 and 3·S to 9, 13 and 17·S, with alpha 0.7, 0.55 and 0.4.
            // The middle ring is dust-coloured and the other two are white.
            for (int i = 0; i < 3; i++) Fx.Ring(at, Fx.Rot(dir, Vector3.up), (1f + i) * S, (9f + 4f * i) * S, 0.3f + 0.1f * i, Pal.A(i == 1 ? BePal.Dust : Color.white, 0.7f - 0.15f * i), i != 1, true);
            Fx3D.Sparks(at, dir + Vector3.up, 18, 14f, Color.white, BePal.PlateLight, 0.06f);
            Fx3D.DustBlast(OnGround(at), 3.5f * S);
            Fx.Debris(OnGround(at), 14, 12f);
            sagVel -= 1.6f * S;
        }

        /// <summary>
        /// Null, unit-less or dead targets are ignored. The direction is flattened, falling back to
        /// fwd, and d = 18·S·power.
        /// </summary>
        private void Launch(UnitRef o, Vector3 dir, float power)
        {
            if (o == null || o.unit == null || o.Dead) return;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : fwd;
            float d = 18f * S * power;
            if (o.hydra != null)
            {
                // Hydra and beast are thrown along FlyOn's arc only if SeizeBy accepts; otherwise
                // they are just knocked.
                if (o.hydra.SeizeBy()) StartCoroutine(FlyOn(o, dir, d));
                else o.hydra.Knock(dir);
            }
            else if (o.beast != null)
            {
                if (o.beast.SeizeBy()) StartCoroutine(FlyOn(o, dir, d));
                else o.beast.Knock(dir, 14f * power, 2.6f);
            }
            else if (o.levi != null) { o.levi.Knock(dir); StartCoroutine(PushOn(o, dir, d * 0.7f, 0.8f)); }
            else if (o.phoenix != null) { o.phoenix.Knock(dir); StartCoroutine(PushOn(o, dir, d * 0.8f, 0.8f)); }
            else if (o.mech != null) { o.mech.Knock(dir); StartCoroutine(PushOn(o, dir, d * 0.75f, 0.8f)); }
            else if (o.orga != null) { o.orga.Knock(dir); StartCoroutine(PushOn(o, dir, d * 0.7f, 0.8f)); }
            else if (o.gigan != null) { o.gigan.Knock(dir); StartCoroutine(PushOn(o, dir, d * 0.7f, 0.8f)); }
            else if (o.mothra != null) { o.mothra.Knock(dir); StartCoroutine(PushOn(o, dir, d * 0.7f, 0.8f)); }
            else if (o.sgod != null) { o.sgod.Knock(dir); StartCoroutine(PushOn(o, dir, d * 0.7f, 0.8f)); }
            else if (o.bio != null) o.bio.Knock(dir);
            else Slam.Launch(o, dir, FoeSize(o), Hydra.Weight(o));
        }
        /// <summary>
        /// The flight takes 1.05 s in a straight line along dir with a sine arc. At f = 0.5 the
        /// target is dist/2 out and 9·S up. Spin grows from 40 to 300 in a random direction.
        /// </summary>
        private IEnumerator FlyOn(UnitRef o, Vector3 dir, float dist)
        {
            Vector3 from = Aim(o);
            float tt = 0f;
            float spin = Random.value < 0.5f ? 1f : -1f;
            while (tt < 1.05f && o.unit != null && !o.Dead)
            {
                tt += Time.deltaTime;
                float f = Mathf.Clamp01(tt / 1.05f);
                Vector3 at = from + dir * (dist * f) + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 9f * S);
                if (o.hydra != null) o.hydra.SeizedPose(at, spin * (40f + 260f * f));
                else if (o.beast != null) o.beast.SeizedPose(at, spin * (40f + 260f * f));
                if (Random.value < 0.5f) Fx.Line(at, at - dir * (6f * S), 0.6f * S, Pal.A(Color.white, 0.4f), 0.15f, true);
                yield return null;
            }
            // The landing effect plays at the planned spot even if the unit died in flight, but
            // SeizeEnd is called only while the unit still exists.
            Vector3 g = OnGround(from + dir * dist);
            SlamFx(g, 1.2f, true);
            if (o.unit == null) yield break;
            if (o.hydra != null) o.hydra.SeizeEnd(dir, true);
            else if (o.beast != null) o.beast.SeizeEnd(dir, true);
        }
        private IEnumerator PushOn(UnitRef o, Vector3 dir, float dist, float seconds)
        {
            float tt = 0f;
            float moved = 0f;
            float cut = 0f;
            while (tt < seconds && o.unit != null && !o.Dead)
            {
                tt += Time.deltaTime;
                float f = Fx.Out(Mathf.Clamp01(tt / seconds));
                // Each step is the eased total minus what has already moved, so the steps add up
                // to dist·Fx.Out(f) with no drift from frame timing.
                float step = (dist * f) - moved;
                moved += step;
                cut += step;
                Vector3 s = dir * step;
                if (o.levi != null) o.levi.Pushed(s);
                else if (o.phoenix != null) o.phoenix.Pushed(s);
                else if (o.mech != null) o.mech.Pushed(s);
                else if (o.orga != null) o.orga.Pushed(s);
                else if (o.gigan != null) o.gigan.Pushed(s);
                else if (o.mothra != null) o.mothra.Pushed(s);
                else if (o.sgod != null) o.sgod.Pushed(s);
                else if (o.bio != null) o.bio.Pushed(s);
                // cut counts distance since the last trench, so about one trench is cut for each
                // 2·S pushed.
                if (cut > 2f * S) { cut = 0f; Trench(OnGround(Foot(o)), dir); }
                yield return null;
            }
        }

        // The answer to a blow: the tail comes round in a full spin, low, at whoever struck her.
        private IEnumerator RetaliateTail(UnitRef attacker)
        {
            lastRetaliate = Time.time;
            lastTail = Time.time;   // the tail is spoken for while it is doing this
            // sign picks the spin direction at random, and the wind-up turns yaw 38° against it.
            float sign = Random.value < 0.5f ? 1f : -1f;
            float y0 = yaw;
            float tt = 0f;

            eyeNarrow = 1f;
            headBusy = true;

            // 1. WIND, about a third of a second: the tail comes up and the arms plant to hold her
            //    from falling over the back of it.
            while (tt < 0.32f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float e = Fx.SS(0f, 1f, tt / 0.32f);
                pitchAdd = 24f * e;
                crouch = 0.95f * e;
                yaw = y0 - sign * 38f * e;
                twist = sign * 20f * e;
                tailLift = 0.7f * e;
                headAim = NeckBase + fwd * 2f * S - Vector3.up * 1.6f * S;
                // If the attacker's unit is gone, she looks 4 units past her own head aim.
                headLook = attacker.unit != null ? Aim(attacker) : headAim + fwd * 4f;
                for (int i = 0; i < 2; i++)
                {
                    // Both hands are planted on the ground 2.6·S ahead of her and 1.7·S to each
                    // side, weighted in as e rises.
                    armAim[i] = OnGround(pos + fwd * (2.6f * S) + right * ((i == 0 ? -1.7f : 1.7f) * S)) + Vector3.up * 0.5f * S;
                    armW[i] = e;
                }
                yield return null;
            }

            // 2. THE SWING. A little over a full turn, with the tail stretched out so the tip is
            //    what lands. The speed is ramped rather than switched on.
            HashSet<int> done = new HashSet<int>();
            float y1 = yaw;
            float spun = 0f;
            float w = 260f;
            float rockT = 0f;
            Sfx.Play(Sfx.Whoosh, pos, 1f, 0.3f);
            while (spun < 380f)
            {
                float dt = Time.deltaTime;
                // Spin speed starts at 260°/s and ramps at 1500°/s² to 820°/s. It covers about
                // 200° in the first 0.37 s, and the 380° finishes after roughly 0.59 s.
                w = Mathf.MoveTowards(w, 820f, 1500f * dt);
                spun += w * dt;
                yaw = y1 + sign * spun;
                tailStretch = 1.95f;      // the tip well past the heel of the foot: this is what hits
                tailLift = 0.2f;          // low, where her flank is
                // she is braced on both arms, so the swing is the pelvis and the shoulders turning to
                // meet it, the centre of mass held over the plant foot
                roll = -sign * 16f;
                pitchAdd = 24f;
                crouch = 0.95f;
                twist = -sign * 14f;
                TailHits(done, sign, 400f, true);
                // the tail tip drags across the ground through the spin and leaves dust and cracks
                rockT -= dt;
                if (rockT <= 0f)
                {
                    rockT = 0.05f;
                    // The tip effects read tailPts[12], so tailPts must hold at least 13 points.
                    Vector3 f = OnGround(tailPts[12]) + Vector3.up * 0.4f;
                    Fx3D.DustPuff(f, 2.4f * S);
                    Fx.Blast(f, 4.5f * S, 14f);
                    if (Random.value < 0.5f) Fx.GroundCrack(OnGround(f), Vector3.up, 1.8f * S, false, false, false);
                }
                yield return null;
            }

            // 3. RECOVER. The arms stay on the ground until she is square again - standing on them
            //    is what stops her rolling when the swing ends.
            float y2 = yaw;
            tt = 0f;
            while (tt < 0.55f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float f = Mathf.Clamp01(tt / 0.55f);
                // The recovery adds another eased 45°, so overall yaw moves about 387° in the sign
                // direction from y0.
                yaw = y2 + sign * 45f * Fx.Out(f);
                tailStretch = Mathf.Lerp(1.95f, 1f, f);
                pitchAdd = 24f * (1f - f);
                crouch = 0.95f * (1f - f * f);
                roll = -sign * 16f * (1f - f);
                twist = -sign * 14f * (1f - f);
                armW[0] = 1f - f;
                armW[1] = 1f - f;
                yield return null;
            }
            // Wraps yaw back into the range from -180 to 180, since the spin left it more than a
            // full turn away.
            yaw = Mathf.Repeat(yaw + 180f, 360f) - 180f;
            sagVel -= 1.8f * S;
            headBusy = false;
            eyeNarrow = 0f;
            tailStretch = 1f;
            tailLift = 0f;
            roll = 0f;
            twist = 0f;
        }

    }
}
