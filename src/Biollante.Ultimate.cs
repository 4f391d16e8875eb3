/*
 * Drives Biollante's cinematic hold and its one-time Ultimate, a wall of roots raised in an arc
 * toward the threat. CinemaHold starts the CinemaHeld coroutine, which poses the head and the
 * first four vines for as long as CinemaPose or CinemaRoar keep renewing a 1.5 second unscaled
 * timeout, or until CinemaRelease clears cineHeld. UltTick checks its gates, finds a target point
 * with Threat and starts Bastion. Bastion builds the wall, digs in for 3.2 seconds through Rising,
 * and then either hands over to BastionClashed or holds position in Behind until the wall falls.
 * WallTick, WallTake and Brace share the seven-entry wsec section array, the pooled wroots list
 * and the wall fields that BuildWall fills, which is why BuildWall has to run before them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Biollante's Ultimate (Primordial Bastion) raises a roofless arc of living roots facing the
    // threat and anchors behind it. Struck roots thrash and scorch, broken sections regrow, and
    // bracing roots rise across weakened sections. The head reaches over the wall and spits acid.
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        /// <summary>
        /// Point two scaled units ahead of the head along its facing, or the core position once the
        /// head is gone.
        /// </summary>
        internal Vector3 CinemaFace
        {
            get
            {
                if (!headGone)
                {
                    return headPos + HeadDir * (2f * S);
                }
                return CorePos;
            }
        }

        /// <summary>
        /// Refuses when not fighting, when under exceeds 0.1, or when Combat.May denies the unit.
        /// Otherwise it interrupts any busy action, seeds the timeout and a look point 30 scaled
        /// units ahead, starts CinemaHeld and binds the unit as Cinema. It returns true only in
        /// that last case.
        /// </summary>
        internal bool CinemaHold()
        {
            if (!Fighting || under > 0.1f)
            {
                return false;
            }
            if (!Combat.May(u))
            {
                return false;
            }
            if (busy)
            {
                Interrupt();
            }
            // Unscaled time keeps the 1.5 second timeout running even when the game time scale is
            // slowed or stopped during the cinematic.
            cineAt = Time.unscaledTime;
            // A value of -1 means no roar yet; CinemaRoar sets it to 0 to start the roar ramp.
            cineRoar = -1f;
            cineLook = C + fwd * (30f * S);
            StartCoroutine(Run(CinemaHeld()));
            Combat.Bind(u, Combat.Kind.Cinema);
            return true;
        }

        private IEnumerator CinemaHeld()
        {
            // Claims vines 0 to 3 for the whole hold, so vines must have at least four entries.
            cineHeld = true;
            for (int i = 0; i < 4; i++)
            {
                Claim(vines[i]);
            }
            // The loop ends 1.5 unscaled seconds after the last CinemaPose or CinemaRoar. It also
            // ends on the frame after CinemaRelease, or when fighting stops.
            while (cineHeld && Fighting && Time.unscaledTime - cineAt < 1.5f)
            {
                float dt = Time.deltaTime;
                float now = Time.time;
                headBusy = true;
                TurnTo(cineLook, 30f, dt);
                headAim = cineLook;
                vel = Vector3.MoveTowards(vel, Vector3.zero, 10f * S * dt);
                bool roaring = cineRoar >= 0f;
                if (roaring)
                {
                    cineRoar += dt;
                }
                // roar stays 0 until CinemaRoar is called. After that it is Fx.SS with edges 0 and
                // 0.3, applied to the time since the roar.
                float roar = roaring ? Fx.SS(0f, 0.3f, cineRoar) : 0f;
                // Example: with snarl 0.5 and roar 1, headLift is 0.75, jawWant is 1 and coreWant
                // is 1.2.
                headLift = 0.3f * cineSnarl + 0.6f * roar;
                jawWant = roaring ? roar : 0.2f * cineSnarl;
                coreWant = 0.4f + 0.6f * cineSnarl + 0.5f * roar;
                // The chance per frame is dt*(3+10*roar), which gives about 3 vapor puffs a second
                // at rest and 13 at full roar.
                if (!headGone && UnityEngine.Random.value < dt * (3f + 10f * roar))
                {
                    Fx3D.Puff(Mouth, HeadDir * 3f + Vector3.up, 0.5f * S, 1.8f * S, 1.2f, BiPal.Vapor, BiPal.VaporEnd, false);
                }
                for (int i = 0; i < 4; i++)
                {
                    Vine vine = vines[i];
                    float reach = vineRest[i] * S;
                    Vector3 baseAt = VineBase(i);
                    VineFlatOut(i);
                    // The home point is raised by up to 2.5 scaled units with snarl and swayed
                    // sideways by a sine. The sine is offset per vine so the four vines do not
                    // move in step.
                    Vector3 rest = VineHome(vine) + Vector3.up * (2.5f * S * cineSnarl) + right * (Mathf.Sin(now * 0.8f + i * 2f) * 1.5f * S);
                    Vector3 toLook = (cineLook - vine.headAt).normalized;
                    // Before the roar, all four vines ease toward rest while facing the look
                    // point. During the roar each gets its own pose: vine 0 pulls back toward its
                    // base, and vine 1 rears up. Vine 2 leans a fifth of its rest reach toward the
                    // look point, with roar as its fourth VineTo argument. Vine 3 toggles that
                    // argument on for 40% of every third of a second.
                    if (!roaring)
                    {
                        VineTo(vine, rest, toLook, 0.15f + 0.2f * cineSnarl, 1f);
                    }
                    else if (i == 0)
                    {
                        VineTo(vine, Vector3.Lerp(baseAt, VineHome(vine), 0.65f), toLook, 0.6f, 1.5f);
                    }
                    else if (i == 1)
                    {
                        VineTo(vine, VineHome(vine) + Vector3.up * (6f * S), Vector3.up + toLook * 0.6f, 1f, 1.5f);
                    }
                    else if (i == 2)
                    {
                        VineTo(vine, rest + toLook * (reach * 0.2f), toLook, roar, 1.2f);
                    }
                    else
                    {
                        VineTo(vine, rest, toLook, Mathf.Repeat(now * 3f, 1f) < 0.4f ? 1f : 0f, 1.2f);
                    }
                }
                yield return null;
            }
            // The flags are cleared on every way out of the loop, including timeout and the end of
            // fighting.
            cineHeld = false;
            cineRoar = -1f;
        }

        /// <summary>
        /// Has no effect unless a hold is active. Each call resets the 1.5 second timeout and
        /// replaces the look point and snarl that CinemaHeld reads every frame.
        /// </summary>
        internal void CinemaPose(Vector3 look, float snarl, bool roaring)
        {
            if (!cineHeld)
            {
                return;
            }
            cineAt = Time.unscaledTime;
            cineLook = look;
            cineSnarl = snarl;
        }

        /// <summary>
        /// Works only during a hold. It plays the roar cue, resets the timeout and sets cineRoar to
        /// 0 so that CinemaHeld starts the roar ramp. It also jolts the body backward with a flash
        /// and a ground ring.
        /// </summary>
        internal void CinemaRoar()
        {
            if (!cineHeld)
            {
                return;
            }
            calls.Play(KaijuCue.BioRoar, C, 2f, 1f);
            cineAt = Time.unscaledTime;
            cineRoar = 0f;
            Jolt(-fwd, 0.5f);
            Fx3D.Flash(CorePos, BiPal.Amber, 40f * S, 4f, 0.4f);
            Fx.Ring(C, Fx.Rot(fwd, Vector3.up), 1f * S, 20f * S, 0.6f, Pal.A(BiPal.Acid, 0.4f), true, true);
        }

        internal void CinemaRelease()
        {
            cineHeld = false;
        }

        internal void CinemaBurst()
        {
            // The acid splash needs a mouth, so it is skipped once the head is gone. The dust puff
            // is always emitted, at a random point within 7 scaled units of the ground position.
            if (!headGone)
            {
                AcidSplash(Mouth, 1.5f * S);
            }
            Fx3D.DustPuff(GroundPos + UnityEngine.Random.insideUnitSphere * (7f * S) + Vector3.up * 0.3f, 2.4f * S * Titans.Smoke);
        }

        internal void EyeView(out Vector3 eye, out Vector3 outward)
        {
            // The eye sits 1.5 scaled units ahead of the head and 1 above it; without a head, the
            // core and body forward stand in.
            eye = headGone ? CorePos : headPos + HeadDir * (1.5f * S) + Vector3.up * (1f * S);
            outward = headGone ? fwd : HeadDir;
        }

        internal bool WallStanding
        {
            // Stays false for the first 0.6 seconds after BuildWall and from the moment collapse
            // begins.
            get { return wallOn && wallDown <= 0f && Time.time - wallBorn > 0.6f; }
        }

        private void UltTick()
        {
            // The cast is skipped while not fighting, after it has been used, while it is running,
            // when ultimates are off, or while under or airborne past their limits.
            if (!Fighting || ultUsed || ultOn || !Ultimate.On || under > 0.3f || air > 0.5f * S)
            {
                return;
            }
            // When answering is true, the cast may go ahead without passing Gate and without a
            // threat, and it interrupts a busy action instead of waiting.
            bool answering = Ultimate.Answer(u, hp, maxHp, ultUsed);
            if (!answering && !Ultimate.Gate(hp, maxHp, ultUsed))
            {
                return;
            }
            if (Time.time < ultLookAt)
            {
                return;
            }
            // Threat is rescanned at most every 0.3 seconds.
            ultLookAt = Time.time + 0.3f;
            Vector3 threat;
            // When answering with no threat found, threat falls back to the point 20 scaled units
            // ahead that Threat returns.
            if (Threat(out threat) == 0 && !answering)
            {
                return;
            }
            // Tell runs before the busy check, so the warning shows even on ticks where a busy
            // unit defers the cast.
            Ultimate.Tell(u, BiPal.Amber, 6f * S);
            if (!answering && busy)
            {
                return;
            }
            if (busy)
            {
                Interrupt();
            }
            // Both flags are set before the coroutine starts, so later ticks return at the first
            // check.
            ultOn = true;
            ultUsed = true;
            StartCoroutine(Run(Bastion(threat)));
        }

        // Weighted centre of the nearby threat; returns the number of giants in range,
        // or 1 when only a large swarm of small foes is close.
        private int Threat(out Vector3 at)
        {
            // Giants within 110 scaled units are weighted by foot position: 3 if beaming,
            // otherwise 1.5. Small foes within 60 units add their centre at weight 0.1. Example: a
            // beaming giant at A and a non-beaming one at B give (3A+1.5B)/4.5, two thirds of the
            // way toward A.
            Vector3 sum = Vector3.zero;
            float weight = 0f;
            int giants = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef foe = foes[i];
                if (!Alive(foe))
                {
                    continue;
                }
                float dist = Hydra.Flat(Foot(foe), pos);
                if (foe.Giant && dist < 110f * S)
                {
                    float w = KaijuStatus.Beaming(foe) ? 3f : 1.5f;
                    sum += Foot(foe) * w;
                    weight += w;
                    giants++;
                }
                else if (!foe.Giant && dist < 60f * S)
                {
                    sum += foe.Center * 0.1f;
                    weight += 0.1f;
                }
            }
            // Small foes are counted separately, because a swarm of 12 or more counts as a threat
            // only when no giant is in range.
            int small = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                if (Alive(foes[i]) && !foes[i].Giant && Hydra.Flat(foes[i].Center, pos) < 60f * S)
                {
                    small++;
                }
            }
            // With no weight, the point is placed 20 scaled units ahead of the body.
            at = weight > 0f ? sum / weight : pos + fwd * (20f * S);
            if (giants <= 0)
            {
                return small >= 12 ? 1 : 0;
            }
            return giants;
        }

        private IEnumerator Bastion(Vector3 threat)
        {
            ultOn = true;
            ultUsed = true;
            // The title string is what Ultimate.Begin receives, and the cast's role is set to this
            // object so a clash can reach it.
            ultCast = Ultimate.Begin(u, this, BiPal.Amber, BiPal.AmberHot, "Primordial Bastion", null);
            ultCast.role = this;
            calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
            // The wall faces the flattened direction from the body to the threat point.
            BuildWall(Flat(threat - pos));
            Muster(false, 0f, 4);
            IEnumerator step = Over(3.2f, (q, dt) =>
            {
                Rising(q, dt);
                for (int i = 0; i < crew.Count; i++)
                {
                    Vine vine = crew[i];
                    if (vine.severed)
                    {
                        continue;
                    }
                    // Crew vine i digs in 8.091 scaled units out from the body. For i from 0 to 3
                    // the angles from wallDir are -33, -11, 11 and 33 degrees. The point sinks up
                    // to 2 units below ground as q moves from 0.2 to 0.5.
                    Vector3 dig = OnGround(pos + Quaternion.Euler(0f, (i - 1.5f) * 22f, 0f) * wallDir * (8.091f * S)) - Vector3.up * (2f * S * Fx.SS(0.2f, 0.5f, q));
                    vine.bend = Vector3.up * 3f;
                    VineTo(vine, Vector3.Lerp(VineHome(vine), dig, Fx.SS(0f, 0.35f, q)), Vector3.down, 0.1f, 2.4f);
                }
            });
            // The Over step is advanced by hand so that a clash appearing on any frame cuts the
            // rise short.
            while (step.MoveNext())
            {
                if (ultCast.clash != null)
                {
                    break;
                }
                yield return null;
            }
            // The crew vines are released on both the clash path and the normal path.
            for (int i = 0; i < crew.Count; i++)
            {
                Unclaim(crew[i]);
            }
            // On a clash, BastionClashed takes over and Bastion returns without calling Behind or
            // UltDone.
            if (ultCast.clash != null)
            {
                step = BastionClashed(ultCast);
                while (step.MoveNext())
                {
                    yield return null;
                }
                yield break;
            }
            Ultimate.End(ultCast);
            // Behind runs until the wall is gone or fighting ends, and only then does UltDone
            // reset the state.
            step = Behind();
            while (step.MoveNext())
            {
                yield return null;
            }
            UltDone();
        }

        /// <summary>
        /// Clears ultOn and ultDig and removes Steadfast. ultUsed stays set, so UltTick never casts
        /// again.
        /// </summary>
        private void UltDone()
        {
            if (ultCast != null && ultCast.clash == null)
            {
                Ultimate.End(ultCast);
            }
            ultOn = false;
            ultDig = 0f;
            Combat.Unsteadfast(u);
        }

        /// <summary>
        /// q is the fraction of the 3.2 second rise. Each frame this slows the body, roots it once,
        /// turns it to the wall, pulses the core and lifts the head with the jaw open.
        /// </summary>
        private void Rising(float q, float dt)
        {
            vel = Vector3.MoveTowards(vel, Vector3.zero, 12f * S * dt);
            if (!rooted)
            {
                TakeRoot();
            }
            ultDig = Mathf.MoveTowards(ultDig, 1f, dt * 1.5f);
            TurnTo(pos + wallDir * 20f, 40f, dt);
            coreWant = 1.6f + 0.4f * Mathf.Sin(q * 30f);
            contract = 0.5f * Fx.SS(0f, 0.3f, q);
            squash = Mathf.Lerp(squash, -0.1f, Damp(3f, dt));
            headBusy = true;
            headAim = C + wallDir * (20f * S) + Vector3.up * (16f * S);
            headLift = 0.6f * Fx.SS(0f, 0.3f, q);
            jawWant = q > 0.15f && q < 0.5f ? 1f : 0.3f;
            // The roar cue fires once, on the frame where q crosses 0.15; the previous frame's q
            // is taken as q minus dt/3.2.
            if (q > 0.15f && q - dt / 3.2f <= 0.15f)
            {
                calls.Play(KaijuCue.BioRoar, C, 0.1f, 1f);
            }
            // About 30 spark lines a second run from random ground points within 11.591 scaled
            // units toward the core.
            if (UnityEngine.Random.value < dt * 30f)
            {
                Vector3 spot = OnGround(pos + UnityEngine.Random.insideUnitSphere * (11.591f * S));
                Glyphs.Line(spot, Vector3.Lerp(spot, CorePos, 0.6f), 0.15f * S, Pal.A(BiPal.Amber, 0.6f), 0.15f, true);
            }
            Vfx.Light(CorePos, BiPal.Amber, 40f * S, 3f + 4f * Mathf.Sin(q * Mathf.PI), 0f, 0f);
            if (UnityEngine.Random.value < dt * 8f)
            {
                Glyphs.Glow(CorePos, 1.5f * S, 8f * S, Pal.A(BiPal.Amber, 0.35f), 0.15f, true);
            }
            ScreenFx.Shake(0.25f, 0.1f);
        }

        // Holds behind the wall, head over the top, spitting at the target while it stands.
        private IEnumerator Behind()
        {
            // The first spit waits at least 1 second; later spits come every 2.2 to 3.5 seconds,
            // while the target is alive, within 80 scaled units and the head remains.
            float spitAt = Time.time + 1f;
            while (wallOn && Fighting)
            {
                float dt = Time.deltaTime;
                vel = Vector3.MoveTowards(vel, Vector3.zero, 12f * S * dt);
                // ultDig eases toward 0.7 while the wall stands and back to 0 once collapse
                // starts.
                ultDig = Mathf.MoveTowards(ultDig, wallDown > 0f ? 0f : 0.7f, dt);
                coreWant = 0.9f + 0.3f * Mathf.Sin(Time.time * 2f);
                UnitRef foe = target;
                headBusy = true;
                if (Alive(foe))
                {
                    headAim = Aim(foe) + Vector3.up * (6f * S);
                    TurnTo(pos + wallDir * 20f, 20f, dt);
                }
                headLift = 0.4f;
                if (Time.time >= spitAt && Alive(foe) && !headGone && Hydra.Flat(Foot(foe), pos) < 80f * S)
                {
                    spitAt = Time.time + UnityEngine.Random.Range(2.2f, 3.5f);
                    jawWant = 1f;
                    Spit(Mouth, Aim(foe), 0.7f, false, -1f);
                }
                else
                {
                    // Between spits the jaw relaxes toward 0.25 at 2 units per second.
                    jawWant = Mathf.MoveTowards(jawWant, 0.25f, dt * 2f);
                }
                yield return null;
            }
        }

        private void BuildWall(Vector3 dir)
        {
            wallDir = dir;
            wallWant = dir;
            wallC = GroundPos;
            // The arc radius and height are fixed multiples of S, and the wall lasts 16 seconds
            // unless WallTick collapses it earlier.
            wallR = 14.591f * S;
            wallH = 19f * S;
            wallBorn = Time.time;
            wallUntil = Time.time + 16f;
            wallDown = 0f;
            wallOn = true;
            wallWon = false;
            wallStyle = -1;
            Combat.Steadfast(u, 20f);
            // Section s spans u from -1+2s/7 to -1+2(s+1)/7; section 3, for example, covers -1/7
            // to 1/7. Each section holds 6% of maxHp, and the -100 timestamps keep stale times
            // from blocking regen or bracing.
            for (int s = 0; s < 7; s++)
            {
                if (wsec[s] == null)
                {
                    wsec[s] = new WallSec();
                }
                WallSec sec = wsec[s];
                float u0 = -1f + 2f * s / 7f;
                float u1 = -1f + 2f * (s + 1) / 7f;
                sec.a = WallAt(u0, 0f, 0f);
                sec.b = WallAt(u1, 0f, 0f);
                sec.max = 0.06f * maxHp;
                sec.hp = sec.max;
                sec.open = false;
                sec.hitAt = -100f;
                sec.braceAt = -100f;
            }
            // Every pooled root is hidden first; NewRoot turns back on only the ones this wall
            // uses.
            for (int i = 0; i < wroots.Count; i++)
            {
                wroots[i].on = false;
                wroots[i].limb.Show(false);
            }
            int next = 0;
            // secW is 2/7, the width of one section in u.
            float secW = 0.2857143f;

            // risers: two twisted columns per section
            for (int s = 0; s < 7; s++)
            {
                float mid = -1f + secW * (s + 0.5f);
                for (int k = 0; k < 2; k++)
                {
                    // The two risers sit 0.12 section widths either side of the section middle.
                    // Their phases differ by pi, so they twist around each other.
                    float at = mid + (k == 0 ? -0.12f : 0.12f) * secW;
                    WallRoot r = NewRoot(next++);
                    r.kind = 0;
                    r.sec = s;
                    r.p0 = WallAt(at, -3f * S, UnityEngine.Random.Range(-1f, 1f) * S);
                    r.p3 = WallAt(mid + UnityEngine.Random.Range(-0.1f, 0.1f) * secW, wallH * UnityEngine.Random.Range(0.85f, 1.08f), UnityEngine.Random.Range(-1f, 1f) * S);
                    r.p1 = Vector3.Lerp(r.p0, r.p3, 0.35f) + WallOut(at) * (UnityEngine.Random.Range(-2f, 2f) * S);
                    r.p2 = Vector3.Lerp(r.p0, r.p3, 0.7f) + WallOut(at) * (UnityEngine.Random.Range(-2f, 2f) * S);
                    r.twistR = 1.3f * S;
                    r.turns = UnityEngine.Random.Range(1.2f, 1.8f);
                    r.phase = k * Mathf.PI;
                    r.thick = UnityEngine.Random.Range(2.1f, 2.6f);
                    // The start delay grows with distance from the centre, so the middle rises
                    // first. It is about 0.15 at mid 0 and about 0.62 at the outer sections (mid
                    // ±6/7), plus up to 0.1 at random.
                    r.start = 0.15f + Mathf.Abs(mid) * 0.55f + UnityEngine.Random.value * 0.1f;
                    r.rate = 1f / UnityEngine.Random.Range(0.75f, 0.95f);
                }
            }

            // tendrils: arches weaving along the arc
            for (int t = 0; t < 9; t++)
            {
                float u0 = UnityEngine.Random.Range(-1f, 0.6f);
                // u1 is clamped to 1. Odd tendrils swap their ends, and the two sides sit 1.8
                // scaled units outside and inside the arc.
                float u1 = Mathf.Min(1f, u0 + UnityEngine.Random.Range(0.35f, 0.55f));
                if (t % 2 == 1)
                {
                    float swap = u0;
                    u0 = u1;
                    u1 = swap;
                }
                float mid = (u0 + u1) * 0.5f;
                float side = (t % 2 == 0 ? 1.8f : -1.8f) * S;
                WallRoot r = NewRoot(next++);
                r.kind = 1;
                r.sec = SecOf(mid);
                r.p0 = WallAt(u0, -3f * S, side);
                r.p3 = WallAt(u1, -2.5f * S, side);
                r.p1 = WallAt(Mathf.Lerp(u0, u1, 0.25f), wallH * UnityEngine.Random.Range(0.75f, 1f), side * 1.2f);
                r.p2 = WallAt(Mathf.Lerp(u0, u1, 0.75f), wallH * UnityEngine.Random.Range(0.6f, 0.9f), side);
                r.twistR = 0.4f * S;
                r.turns = 0.6f;
                r.phase = UnityEngine.Random.value * 6f;
                r.thick = UnityEngine.Random.Range(1.4f, 1.8f);
                // Tendrils start after 0.75 seconds and are staggered by 0.12 seconds each.
                r.start = 0.75f + t * 0.12f + UnityEngine.Random.value * 0.1f;
                r.rate = 1f / UnityEngine.Random.Range(0.8f, 1.05f);
            }

            // bracers: hooks over the top, from behind to the front
            for (int b = 0; b < 6; b++)
            {
                // Six hooks are spread evenly from u -0.85 to 0.85, with a little jitter. Each
                // starts 6 units inside the arc, peaks at 1.3 times wall height and comes down 5.5
                // units outside.
                float at = -0.85f + 1.7f * b / 5f + UnityEngine.Random.Range(-0.05f, 0.05f);
                WallRoot r = NewRoot(next++);
                r.kind = 2;
                r.sec = SecOf(at);
                r.p0 = WallAt(at, -3f * S, -6f * S);
                r.p1 = WallAt(at, wallH * 1.3f, -3.5f * S);
                r.p2 = WallAt(at + 0.04f, wallH * 1.25f, 3.5f * S);
                r.p3 = WallAt(at + 0.07f, wallH * 0.55f, 5.5f * S);
                r.twistR = 0.3f * S;
                r.turns = 0.5f;
                r.phase = UnityEngine.Random.value * 6f;
                r.thick = UnityEngine.Random.Range(1.2f, 1.5f);
                // Bracers rise last, from 1.7 seconds to about 2.35 seconds. With 14 risers and 9
                // tendrils before them, they take pool slots 23 to 28.
                r.start = 1.7f + b * 0.13f;
                r.rate = 1.25f;
            }
            for (int i = 0; i < wheads.Length; i++)
            {
                if (wheads[i] != null)
                {
                    wheads[i].on = false;
                    wheads[i].limb.Show(false);
                }
            }
            // Eleven furrows are spaced 0.2 apart in u across the full arc.
            for (int i = 0; i <= 10; i++)
            {
                float at = -1f + 0.2f * i;
                VfxKit.Furrow(WallAt(at, 0f, 0f), Vector3.up, Vector3.Cross(Vector3.up, WallOut(at)), 4f * S, 1.4f * S);
            }
            ScreenFx.Shake(0.8f, 0.6f);
        }

        /// <summary>
        /// Grows the pool until index i exists, then resets that root's state. The caller must fill
        /// in kind, section, curve points and timing.
        /// </summary>
        private WallRoot NewRoot(int i)
        {
            while (wroots.Count <= i)
            {
                WallRoot fresh = new WallRoot { limb = new BiLimb(root, true) };
                fresh.limb.skin.TintGroup(230, BiPal.RootTint, Color.black);
                wroots.Add(fresh);
            }
            WallRoot r = wroots[i];
            r.on = true;
            r.rose = false;
            r.grow = 0f;
            r.broken = 0f;
            r.scorch = 0f;
            r.shock = 0f;
            r.kick = Vector3.zero;
            r.kickV = Vector3.zero;
            r.limb.@set = false;
            return r;
        }

        // u runs from -1 to 1 across the arc
        private Vector3 WallOut(float u)
        {
            // u of ±1 turns wallDir by half of WallSpan either way. WallCoords maps angles back by
            // dividing by 65 degrees, which matches this only when WallSpan is 130.
            return Quaternion.Euler(0f, u * WallSpan * 0.5f, 0f) * wallDir;
        }

        private Vector3 WallAt(float u, float h, float radial)
        {
            return OnGround(wallC + WallOut(u) * (wallR + radial)) + Vector3.up * h;
        }

        private int SecOf(float u)
        {
            // Example: u 0 gives floor(3.5) = 3. u 1 gives 7, which is clamped to 6, so the right
            // edge falls in the last section.
            return Mathf.Clamp(Mathf.FloorToInt((u + 1f) * 0.5f * 7f), 0, 6);
        }

        private void WallCoords(Vector3 p, out float u, out float radial)
        {
            Vector3 flat = p - wallC;
            flat.y = 0f;
            // radial is positive outside the arc radius. u comes from the signed angle to wallDir
            // and can pass ±1 for points beyond the arc's ends.
            radial = flat.magnitude - wallR;
            float angle = Vector3.SignedAngle(wallDir, flat, Vector3.up);
            u = angle / 65f;
        }

        private void WallTick(float dt)
        {
            if (!wallOn)
            {
                return;
            }
            float now = Time.time;
            float age = now - wallBorn;
            bool allOpen = true;
            for (int i = 0; i < 7; i++)
            {
                if (!wsec[i].open)
                {
                    allOpen = false;
                    break;
                }
            }
            if (wallDown <= 0f)
            {
                // Collapse starts when the 16 seconds run out, when the body is dying or dead, or
                // when all seven sections are open after the wall is 4 seconds old.
                if (now > wallUntil || dying || dead || allOpen && age > 4f)
                {
                    wallDown = 0.001f;
                }
            }
            if (wallDown > 0f)
            {
                // Collapse advances at 1/3.2 per second after a win and 1/2 otherwise. At 1, the
                // wall is removed and the rest of the tick is skipped.
                wallDown += dt / (wallWon ? 3.2f : 2f);
                if (UnityEngine.Random.value < dt * 10f)
                {
                    Fx3D.DustPuff(WallAt(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-2f, 2f) * S) + Vector3.up * 0.3f, 2f * S * Titans.Smoke);
                }
                if (wallDown >= 1f)
                {
                    WallGone();
                    return;
                }
            }
            for (int i = 0; i < 7; i++)
            {
                WallSec sec = wsec[i];
                if (now - sec.hitAt > 0.8f)
                {
                    // Passive regen adds 0.6% of maxHp times RegenK per second once 0.8 seconds
                    // have passed without a hit.
                    sec.hp = Mathf.Min(sec.max, sec.hp + 0.006f * maxHp * RegenK * dt);
                }
                if (sec.open && now > sec.regrowAt && wallDown <= 0f && !dying)
                {
                    // An open section past regrowAt also regrows at 1.2%, counting from zero even
                    // if hp had gone negative. It closes at 35% of its max. With RegenK 1 and both
                    // rates applying, that takes about 1.2 seconds from zero.
                    sec.hp = Mathf.Max(sec.hp, 0f) + 0.012f * maxHp * RegenK * dt;
                    if (sec.hp > 0.35f * sec.max)
                    {
                        sec.open = false;
                        for (int k = 0; k < wroots.Count; k++)
                        {
                            WallRoot r = wroots[k];
                            if (r.on && r.sec == i && r.broken > 0f)
                            {
                                // Broken roots in the reclosed section resume growing from the
                                // length they had when broken.
                                r.grow = r.broken;
                                r.broken = 0f;
                            }
                        }
                        calls.Play(KaijuCue.Regrow, (sec.a + sec.b) * 0.5f, 0.4f, 0.8f);
                        Fx3D.DustBlast((sec.a + sec.b) * 0.5f, 1.4f * S * Titans.Smoke);
                    }
                }
                // A closed section below half health gets a brace at most every 6 seconds, and
                // only while the wall stands and is older than 2 seconds.
                if (!sec.open && sec.hp < 0.5f * sec.max && now - sec.braceAt > 6f && wallDown <= 0f && age > 2f)
                {
                    Brace(i);
                }
            }
            for (int i = 0; i < wroots.Count; i++)
            {
                WallRoot r = wroots[i];
                if (!r.on)
                {
                    continue;
                }
                // Roots stay hidden until the wall's age passes their start delay.
                if (age - r.start < 0f)
                {
                    r.limb.Show(false);
                    continue;
                }
                // The ground burst, debris and sounds play once per root, on its first visible
                // frame.
                if (!r.rose)
                {
                    r.rose = true;
                    Vector3 foot = OnGround(r.p0);
                    Fx3D.DustBlast(foot, (1.2f + 0.4f * r.thick) * S * Titans.Smoke);
                    Fx.GroundCrack(foot, Vector3.up, (2f + r.thick) * S, false, false, false);
                    Fx3D.Pebbles(foot + Vector3.up * 0.4f, Vector3.up, 8, 12f, 0.9f * S);
                    for (int k = 0; k < 4; k++)
                    {
                        Chunks.Emit(ChunkKind.Rock, foot + Vector3.up * 0.5f, Vector3.up * UnityEngine.Random.Range(6f, 12f) + UnityEngine.Random.insideUnitSphere * 4f, Vfx.Dust(foot), new Color(0.24f, 0.2f, 0.16f), UnityEngine.Random.Range(0.3f, 0.9f) * S, 0.2f, 2f, 16f, 0.3f, float.NaN);
                    }
                    if (UnityEngine.Random.value < 0.4f)
                    {
                        calls.Play(KaijuCue.BioDig, foot, 0.25f, 0.8f);
                    }
                    if (UnityEngine.Random.value < 0.3f)
                    {
                        calls.Play(KaijuCue.Regrow, foot, 0.3f, 0.7f);
                    }
                    ScreenFx.Shake(0.35f, 0.15f);
                }
                if (r.broken <= 0f && r.grow < 1f)
                {
                    // Growth runs at 1.2 times the rate up to 60%, then at 0.8 times. Broken roots
                    // do not grow here.
                    r.grow = Mathf.Min(1f, r.grow + r.rate * dt * (r.grow < 0.6f ? 1.2f : 0.8f));
                }
                // kick is a damped spring with stiffness 55 and damping 7, pulling back to zero.
                // WallTake drives it by adding to kickV.
                r.kickV += (-r.kick * 55f - r.kickV * 7f) * dt;
                r.kick += r.kickV * dt;
                r.shock = Mathf.MoveTowards(r.shock, 0f, dt * 2f);
                PoseRoot(r, now);
            }
            HeadsTick(dt);
            HoldBack(dt);
            SwingWall(dt);
            wallBeamFx = Mathf.Max(0f, wallBeamFx - dt);
        }

        private void PoseRoot(WallRoot r, float now)
        {
            // A broken root shows no more than its broken length. During collapse, bracers sink
            // first, tendrils start 0.15 later, and all other kinds 0.3 later on the wallDown*1.4
            // scale.
            float grown = r.broken > 0f ? Mathf.Min(r.grow, r.broken) : r.grow;
            float sink = wallDown > 0f ? Fx.SS(0f, 1f, wallDown * 1.4f - (r.kind == 2 ? 0f : r.kind == 1 ? 0.15f : 0.3f)) : 0f;
            grown *= 1f - sink;
            // Growth is eased out; grown 0.5 already gives a reach of about 0.78.
            float reach = 1f - Mathf.Pow(1f - Mathf.Clamp01(grown), 2.2f);
            if (reach < 0.02f)
            {
                r.limb.Show(false);
                return;
            }
            r.limb.Show(true);
            BiLimb limb = r.limb;
            // Thrashing is strongest while a root is still growing, just after a hit, or while it
            // is broken.
            float thrash = (1f - r.grow) * 0.9f + r.shock * 0.6f + (r.broken > 0f ? 0.4f : 0f);
            // The 11 samples follow the Bezier curve up to reach. The twist radius fades in over
            // the first third of t. Wiggle scales with position along the limb, and the kick with
            // that position to the power 1.4, so the base stays planted and the tip moves most.
            for (int i = 0; i < 11; i++)
            {
                float t = i / 10f * reach;
                Vector3 p = Hydra.Bez(r.p0, r.p1, r.p2, r.p3, t);
                Vector3 tangent = Hydra.Bez(r.p0, r.p1, r.p2, r.p3, Mathf.Min(1f, t + 0.02f)) - p;
                tangent = tangent.sqrMagnitude > 1e-06f ? tangent.normalized : Vector3.up;
                // Near-vertical tangents use wallDir as the reference, because crossing with up
                // would give a near-zero side vector.
                Vector3 side = Vector3.Cross(tangent, Mathf.Abs(tangent.y) > 0.9f ? wallDir : Vector3.up).normalized;
                Vector3 binormal = Vector3.Cross(tangent, side);
                float twist = t * r.turns * Mathf.PI * 2f + r.phase;
                p += (side * Mathf.Cos(twist) + binormal * Mathf.Sin(twist)) * r.twistR * Mathf.Sin(Mathf.Clamp01(t * 3f) * Mathf.PI * 0.5f);
                float along = i / 10f;
                p += (side * Mathf.Sin(now * 5.5f - along * 7f + r.phase) + binormal * Mathf.Cos(now * 4.3f - along * 6f + r.phase) * 0.6f) * (thrash * 0.9f * S * along);
                p += r.kick * Mathf.Pow(along, 1.4f);
                limb.p[i] = p;
            }
            LayLimb(limb, r.thick * (0.55f + 0.45f * reach), 0.4f);
            Color tint = Color.Lerp(BiPal.RootTint, new Color(0.16f, 0.12f, 0.1f), r.scorch);
            // Scorched roots glow only when scorch is above 0.2 and their section was hit within
            // the last half second.
            Color glow = r.scorch > 0.2f && Time.time - wsec[r.sec].hitAt < 0.5f ? new Color(1f, 0.35f, 0.08f) * (0.6f * r.scorch) : Color.black;
            limb.skin.TintGroup(230, tint, glow);
        }

        // A weakened section gets some health back and a new root arched across it.
        private void Brace(int sec)
        {
            WallSec s = wsec[sec];
            s.braceAt = Time.time;
            // The brace adds 2% of maxHp, a third of a section's max. It does this even when the
            // pool is full and no root is added.
            s.hp = Mathf.Min(s.max, s.hp + 0.02f * maxHp);
            int slot = -1;
            for (int i = 0; i < wroots.Count; i++)
            {
                if (!wroots[i].on)
                {
                    slot = i;
                    break;
                }
            }
            // With no free slot, a new one is appended, but only while the pool holds fewer than
            // 40 roots.
            if (slot < 0)
            {
                if (wroots.Count >= 40)
                {
                    return;
                }
                slot = wroots.Count;
            }
            float u0 = -1f + 2f * sec / 7f;
            float u1 = -1f + 2f * (sec + 1) / 7f;
            WallRoot r = NewRoot(slot);
            r.kind = 3;
            r.sec = sec;
            bool fromLeft = UnityEngine.Random.value < 0.5f;
            // The arch spans the section plus 0.05 in u past each end, starting from a random
            // side, 2.5 to 3.5 units outside the arc.
            float start = fromLeft ? u0 - 0.05f : u1 + 0.05f;
            float end = fromLeft ? u1 + 0.05f : u0 - 0.05f;
            float outward = UnityEngine.Random.Range(2.5f, 3.5f) * S;
            r.p0 = WallAt(start, -3f * S, outward);
            r.p1 = WallAt(Mathf.Lerp(start, end, 0.3f), wallH * 0.9f, outward);
            r.p2 = WallAt(Mathf.Lerp(start, end, 0.7f), wallH * 0.7f, outward * 0.8f);
            r.p3 = WallAt(end, -2f * S, outward * 0.6f);
            r.twistR = 0.5f * S;
            r.turns = 0.8f;
            r.phase = UnityEngine.Random.value * 6f;
            r.thick = UnityEngine.Random.Range(1.6f, 2f);
            // Setting start to the current age makes the brace begin rising on the next WallTick.
            // The rate is 1/0.55.
            r.start = Time.time - wallBorn;
            r.rate = 1.8181818f;
            calls.Play(KaijuCue.Regrow, (s.a + s.b) * 0.5f, 0.3f, 0.8f);
        }

        /// <summary>
        /// Hides all roots and heads and removes Steadfast. The section data stays until the next
        /// BuildWall.
        /// </summary>
        private void WallGone()
        {
            wallOn = false;
            wallDown = 0f;
            for (int i = 0; i < wroots.Count; i++)
            {
                wroots[i].on = false;
                wroots[i].limb.Show(false);
            }
            for (int i = 0; i < wheads.Length; i++)
            {
                if (wheads[i] != null)
                {
                    wheads[i].on = false;
                    wheads[i].limb.Show(false);
                }
            }
            Combat.Unsteadfast(u);
        }

        /// <summary>
        /// The references are checked in this order, so a unit with more than one non-null
        /// reference gets the first match. WallTake scorches roots only for styles 1 and 2.
        /// </summary>
        private static int StyleOf(UnitRef by)
        {
            if (by == null)
            {
                return 0;
            }
            if (by.beast != null)
            {
                return 2;
            }
            if (by.hydra != null)
            {
                return 3;
            }
            if (by.gigan != null)
            {
                return 4;
            }
            if (by.mech != null)
            {
                return 5;
            }
            if (by.phoenix != null)
            {
                return 1;
            }
            if (by.mothra != null)
            {
                return 6;
            }
            if (by.sgod != null)
            {
                return 7;
            }
            return 0;
        }

        private void WallTake(int sec, Vector3 at, Vector3 dir, float amount, int style)
        {
            // Section indices outside 0 to 6 are ignored.
            if (sec < 0 || sec >= 7)
            {
                return;
            }
            WallSec s = wsec[sec];
            float now = Time.time;
            s.hitAt = now;
            s.hp -= amount;
            // force is the damage as a share of 2% of maxHp, capped at 1. Example: with maxHp
            // 1000, 10 damage gives force 0.5 and a kick of 8 scaled units per second on each root
            // in the section.
            float force = Mathf.Clamp01(amount / (0.02f * maxHp));
            // A near-zero direction falls back to pointing back along -wallDir.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : -wallDir;
            for (int i = 0; i < wroots.Count; i++)
            {
                WallRoot r = wroots[i];
                if (r.on && r.sec == sec)
                {
                    r.kickV += dir * ((3f + 10f * force) * S);
                    r.shock = Mathf.Min(1f, r.shock + 0.3f + force);
                    if (style == 1 || style == 2)
                    {
                        r.scorch = Mathf.Min(1f, r.scorch + 0.08f + 0.2f * force);
                    }
                }
            }
            // Hit effects are limited to one per section every 0.07 seconds, while damage and
            // kicks still apply on every call.
            if (now >= s.fxAt)
            {
                s.fxAt = now + 0.07f;
                StruckFx(at, dir, force, style);
            }
            // Rupture runs once, when a closed section's health reaches zero or below.
            if (s.hp <= 0f && !s.open)
            {
                Rupture(sec, at, dir);
            }
        }
    }
}
