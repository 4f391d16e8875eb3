/*
 * Three of the Phoenix's attack coroutines, each driving pose fields and effects one frame at a
 * time through Over. VolcanicDive runs in order: come down or gather, slam the ground, charge on
 * the spot, climb high, mark the target, dive along a curve, then detonate and recover. A clash
 * during the charge hands control to DiveClashed and ends the dive there. Shared DiveScope and
 * HitScope objects carry positions and blast values into lambdas and delayed callbacks that run
 * after the method has moved on. Weave sidesteps the head around a target, and WingStrike winds up
 * a one-sided wing sweep whose strength scales with c.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace FennoVio
{
    // ════════════════════════════════════════════════════════════════════
    //  PHOENIX ULTIMATE: VOLCANIC DIVE
    // ════════════════════════════════════════════════════════════════════
    partial class Phoenix
    {
        private IEnumerator VolcanicDive(UnitRef t)
        {
            // Set before the first yield, so the ultimate counts as spent even when a clash cuts
            // the dive short.
            ultUsed = true;
            UltCast cc = null;
            // dive holds the state that every later phase and the delayed blast callbacks read and
            // write, such as lastC, aim, bend and the trail points.
            var dive = new DiveScope { self = this, t = t };
            if (aloft)
            {
                // Already overhead: come down to standing height first.
                Vector3 from = Centre;
                // Lands 4*S in front of pos, raised StandH*S so Centre ends at standing height.
                Vector3 to = OnGround(pos + fwd * (4f * S)) + Vector3.up * (StandH * S);
                tuck = 1f;
                yield return Over(0.45f, new FallScope { from = from, to = to, scope = dive }.Fall);
                // The airborne fields are cleared only after the fall completes, so the flying
                // state holds for the whole descent.
                aloft = false;
                modeSince = Time.time;
                alt = StandH * S;
            }
            else
            {
                // From the ground: the wings gather.
                yield return Over(0.3f, (k, _) =>
                {
                    crouch = Mathf.Lerp(0f, 0.7f, k);
                    Wings(30f + 100f * k);
                    LegSpread((StandH + 0.2f) * S, 2f * S, 12f * k);
                    tuck = 0.6f * k;
                    headAim = C + fwd * (10f * S);
                });
            }
            // site is captured once here; the charge, takeoff and skirt effects reuse this spot.
            Vector3 site = OnGround(pos);
            Thud(pos, 1.2f);
            Fx3D.DustBlast(site, 4f * S * Titans.Smoke);
            Fx.GroundCrack(site, Vector3.up, 6f * S, false);
            Glyphs.Ring(site + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 14f * S, 0.4f, Pal.A(Vfx.Dust(site), 0.6f), false, 0.5f, 0.2f, 1);
            // The landing slam hits before Ultimate.Begin, so it lands even if a clash follows.
            KaijuWorld.Hit(site, 4f * S, 40f, Vector3.down, Harm.Fire, Blow.Crush);
            ScreenFx.Shake(1f, 0.35f);

            // cc is polled every frame of the charge for a clash.
            cc = Ultimate.Begin(u, this, PhPal.Flame, PhPal.Pale, "Volcanic Dive", DiveClashPose);
            cc.place = DivePlace;
            calls.Play(KaijuCue.RodanRoar, C, 0.1f, 1f);
            headBusy = true;

            // The charge-up on the ground.
            const float overTime = 1.8f;
            float elapsed = 0f, swishT = 0f, heatT = 0f;
            while (elapsed < overTime)
            {
                // A clash replaces everything after it: DiveClashed runs, and yield break skips
                // Ultimate.End, the climb and the blast.
                if (cc.clash != null) { yield return DiveClashed(cc); yield break; }
                float dt = Time.deltaTime;
                elapsed += dt;
                // Wings rise from sweep to cup, head raised the whole way.
                float k = elapsed / overTime;
                // Crouch, pitch and wing angle follow hang, while the wing shiver's amplitude
                // below scales with k, so it is 0 at the start and 3 at the end.
                float hang = Fx.SS(0f, 0.3f, k);
                crouch = Mathf.Lerp(0.9f, 0.35f, hang);
                pitch = Mathf.Lerp(32f, 58f, hang);
                wingOpen = 1f;
                Wings(Mathf.Lerp(55f, 88f, hang) + 3f * Mathf.Sin(Time.time * 14f) * k);
                flapRate = 0f;
                tailSpread = 1f;
                headAim = C + Vector3.up * (20f * S) + fwd * (2f * S);
                beakWant = 0.6f + 0.4f * Mathf.Sin(Time.time * 7f);
                // Max keeps any glow that was already brighter than the charge's own.
                glow = Mathf.Max(glow, k);
                BodyFire(0.2f + 0.6f * k, 2f);

                // Embers drawn in from the ground around it.
                if (Random.value < dt * (20f + 40f * k))
                {
                    Vector3 ash = OnGround(pos + Quaternion.Euler(0f, Random.value * 360f, 0f)
                        * Vector3.forward * (Random.Range(3f, 10f) * S));
                    // Each Random.Range(0, 2) picks index 0 or 1 on its own, for wrist and tip.
                    Vector3 from = Random.value < 0.5f ? C : Vector3.Lerp(wrist[Random.Range(0, 2)], wingTip[Random.Range(0, 2)], Random.value);
                    // The velocity points from the ground spot toward the chosen body point, so
                    // embers are pulled in.
                    Chunks.Emit(ChunkKind.Ember, ash + Vector3.up * 0.3f, (from - ash) * 1.2f,
                        PhPal.Pale, Magma, 0.25f * S, 0.06f * S, 0.8f, 0f, 0.4f, float.NaN);
                }
                if (Vfx.Rich && Random.value < dt * 14f) Chunks.EmitX(ChunkKind.Haze, C
                    + Random.insideUnitSphere * 4f * S, Vector3.up * 3f * S,
                    new Color(1f, 1f, 1f, 0.07f), Color.white, 2f * S, 5f * S, 0.9f, 0f, 0.5f, float.NaN, 0f, 0);

                // Cracks and puffs around it, faster as the charge builds.
                swishT -= dt;
                // swishT starts at 0, so a crack appears on the first frame. After that the gap
                // shrinks from 0.3 s to 0.1 s as k rises.
                if (swishT <= 0f)
                {
                    swishT = Mathf.Lerp(0.3f, 0.1f, k);
                    Vector3 spot = OnGround(pos + Random.insideUnitSphere * 8f * S);
                    Fx.GroundCrack(spot, Vector3.up, Random.Range(2f, 4f) * S, true, false, false);
                    Fx3D.Puff(spot, Vector3.up * 4f * S, 0.6f * S, 2f * S, 0.6f,
                        Magma, new Color(0.25f, 0.08f, 0.04f), true);
                    Vfx.Light(C, PhPal.Flame, 22f * S, 2f + 4f * k, 0.3f);
                    ScreenFx.Shake(0.15f + 0.35f * k, 0.12f);
                }

                // Dust skirt and thrown rocks at the site.
                heatT -= dt;
                if (heatT <= 0f)
                {
                    // The dust skirt repeats every 0.5 s at first and every 0.22 s by the end,
                    // throwing four rocks each time.
                    heatT = Mathf.Lerp(0.5f, 0.22f, k);
                    VfxKit.Skirt(site, 3f * S, (8f + 10f * k) * S, Vfx.Dust(site), Vfx.N(14f, site, 4), Vector3.zero, 0f);
                    for (int b = 0; b < 4; b++)
                    {
                        Vector3 rn = Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward;
                        Chunks.Emit(ChunkKind.Rock, site + rn * 3f * S + Vector3.up * 0.3f,
                            (rn * Random.Range(6f, 12f) + Vector3.up * 2f) * S * 0.6f,
                            Vfx.Dust(site), new Color(0.3f, 0.27f, 0.25f),
                            Random.Range(0.2f, 0.5f) * S, 0.1f * S, 1.6f, 16f, 0.4f, float.NaN);
                    }
                }
                yield return null;
            }

            // Reached only when no clash occurred during the charge.
            Ultimate.End(cc);
            // Nine seconds covers the climb, plunge, dive and recovery (1.15 + 0.6 + 1.05 + 1.6 =
            // 4.4 s) with time to spare.
            Combat.Steadfast(u, 9f);
            invulnUntil = Time.time + 9f;

            // Back into the air.
            aloft = true;
            modeSince = Time.time;
            calls.Play(KaijuCue.Takeoff, C, 0.1f, 1f);
            Vector3 b0 = Centre;
            // The climb peaks 170*S above the ground at pos, nudged 6*S forward.
            Vector3 top = OnGround(pos) + Vector3.up * 170f * S + fwd * 6f * S;
            Fx3D.DustBlast(site, 6f * S * Titans.Smoke);
            VfxKit.Skirt(site, 3f * S, 26f * S, Vfx.Dust(site), Vfx.N(30f, site, 8), Vector3.zero, 0f);
            Glyphs.Ring(site + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 24f * S, 0.5f, Pal.A(Color.white, 0.5f), true, 0.9f, 0.1f, 1);

            // The climb.
            const float climb = 1.15f;
            // lastC is shared by the climb, plunge and dive phases. Each phase starts from where
            // the last one left it.
            dive.lastC = b0;
            // Two helix stops, both starting at b0 so the first bolt has a start point.
            Vector3[] lastHelix = new[] { b0, b0 };
            bool boomed = false;
            yield return Over(climb, (k, h) =>
            {
                // The launch pose, carried up from the site to the top of the climb.
                dive.Launch(k, h);
                SetCentre(Vector3.Lerp(b0, top, Fx.SS(0f, 1f, k)));
                headAim = Centre + fwd * 4f * S;

                Vector3 c = Centre;
                if (!boomed)
                {
                    int stops = lastHelix.Length;
                    const float span = 0.88f;
                    for (int j = 0; j < stops; j++)
                    {
                        // step changes only when FloorToInt(k*70) does, with the two stops
                        // interleaved. For step 3, fy = 1.854102 % 1 = 0.854102, giving an x
                        // offset of 0.354*0.88*S, about 0.31*S.
                        int step = Mathf.FloorToInt(k * 70f) * stops + j;
                        float fy = ((step * 0.618034f) % 1f);
                        Vector3 p0 = b0 + new Vector3((fy - 0.5f) * span * S,
                            Mathf.Lerp(6f, 150f, j / (float)(stops - 1)) * S, 0f);
                        Vector3 seg = p0 - lastHelix[j];
                        // p0 stays put between quantised steps, so a bolt is drawn only on frames
                        // where the step advances.
                        if (seg.sqrMagnitude > 1e-4f) Bolt(lastHelix[j], p0, 0.25f * S, 0.1f);
                        lastHelix[j] = p0;
                    }
                    // The ember travels along the body's motion since the last frame, which is why
                    // lastC is updated after it.
                    Chunks.Emit(ChunkKind.Ember, c, (c - dive.lastC).normalized * 1.4f,
                        Magma, new Color(0.18f, 0.13f, 0.07f), 0.22f * S, 0.1f * S, 2f, 10f, 0.35f, float.NaN);
                }
                dive.lastC = c;
            });

            // The strike point: where the target stands once the climb is done, else ahead of it.
            Vector3 aim = t != null && t.unit != null && !t.Dead
                ? Foot(t)
                : OnGround(pos + fwd * 40f * S);
            // aim is fixed before the plunge, so the dive lands where the target stood at this
            // moment even if it moves later.
            const float plunge = 0.6f;
            yield return Over(plunge, (k, _) =>
            {
                pitch = Mathf.Lerp(40f, 70f, k);
                wingOpen = 1f;
                Wings(Mathf.Lerp(82f, 95f, k));
                flapRate = 0f;
                tailSpread = 1f;
                headAim = aim + Vector3.up * 6f * S;
                BodyFire(0.3f + 0.7f * k, 2f);

                // The line on the ground, growing toward the mark.
                Vector3 c = Centre, ground = OnGround(c);
                Vector3 mark = OnGround(aim);
                Vector3 seg = mark - ground;
                // The line grows with k squared: at k=0.5 it covers 0.2 + 0.8*0.25 = 0.4 of the
                // distance. Nothing is drawn until it exceeds 0.6 units.
                float seen = seg.magnitude * (0.2f + 0.8f * (k * k));
                Color lineC = new Color(Magma.r, Magma.g, Magma.b, 0.55f);
                if (seen > 0.6f)
                {
                    Vector3 head = ground + seg.normalized * seen;
                    Bolt(ground, head, 0.25f * S, 0.07f);
                    Fx.Line(ground, head, 0.6f * S, lineC, 0.15f, true);
                    // A ground flare at the head of the line.
                    Glyphs.Ring(head + Vector3.up * 0.2f, Fx.Rot(Vector3.up, Vector3.forward), 0.8f * S, 1.2f * S, 0.02f, Pal.A(PhPal.Pale, 0.8f), false, 0.4f, 0.12f, 5);
                    Vfx.Light(head + Vector3.up * S, PhPal.Flame, 20f * S, 0.8f, 0.3f);
                }
                dive.lastC = c;
            });

            // The dive itself: a curve from where it is, through a bend, down onto the mark.
            dive.aim = aim;
            dive.d0 = Centre;
            Vector3 flat = aim - dive.d0;
            flat.y = 0f;
            // With d0 170 above aim (S=1), the bend lies 35% of the horizontal way toward the mark
            // and 34 units lower than d0.
            dive.bend = dive.d0 + flat * 0.35f + Vector3.down * ((dive.d0.y - aim.y) * 0.2f);
            dive.lastC = dive.d0;
            // Resetting every trail point to d0 stops the dive trail from starting with a streak
            // from old positions.
            for (int q = 0; q < dive.trailP.Length; q++) dive.trailP[q] = dive.d0;
            dive.cones = 0f;
            yield return Over(1.05f, dive.Dive);
            headAim = aim;

            // Impact.
            Vector3 g = OnGround(aim);
            // The impact direction runs from the last dive position to the ground and aims the
            // 70-speed Impact.
            Vector3 dir = (g - dive.lastC).normalized;
            SetCentre(g + Vector3.up * 1.5894f * S);
            ScreenFx.Hitstop(0.14f, 0.03f);
            Sfx.Cue(KaijuCue.PowerBlast, g);
            Sfx.Play(Sfx.FireBurst, g, 1f, 0.6f);
            Glyphs.Star(g + Vector3.up * S, 9f * S, Color.white, 0.12f);
            Fx3D.Flash(g, WhiteHot, 140f * S, 10f, 0.4f);
            ScreenFx.Wash(WhiteHot, 0.35f, 0.01f, 0.06f, 0.4f);
            ScreenFx.Shake(1.6f, 0.5f);
            VfxKit.Impact(g, dir * 70f, 6f * S, GroundHit.Crash);
            KaijuWorld.Hit(g, BlastR * 0.35f, 160f, Vector3.down, Harm.Fire, Blow.Crush);

            // The blast's callbacks read waveV from the dive when they run, not the 0 it holds
            // here.
            float s1 = S, br = BlastR;
            dive.g = g;
            dive.s1 = s1;
            dive.br = br;
            dive.waveV = 0f;
            // Impact runs with waveV at 0. The per-unit delays below divide by waveV after it has
            // become 80*S.
            dive.Impact();
            Vfx.After(0.05f, () =>
            {
                Sfx.Play(Sfx.FireBurst, g, 1.2f, 0.8f);
                dive.Blast();
            });
            dive.waveV = 80f * S;
            Vfx.After(0.16f, dive.Billow);
            Vfx.After(0.38f, () => Fx.GroundCrack(g, Vector3.up, br * 0.5f, true, false, false));
            // wt and ll are declared inside the loops, so each callback keeps its own delay. Rings
            // come at 0.5, 0.8, 1.1 and 1.4 s, and cinders fall from 0.6 s to 4.35 s.
            for (int w = 0; w < 4; w++) { float wt = 0.5f + 0.3f * w;
                Vfx.After(wt, () => Glyphs.Ring(g + Vector3.up * 0.2f, Fx.Rot(Vector3.up, Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward), 3f * s1, br * 0.2f, 0.5f, WhiteHot, false, 1f, 0.12f, 5)); }
            for (int w = 0; w < 16; w++)
            {
                float ll = 0.6f + 0.25f * w;
                Vfx.After(ll, dive.Cinder);
            }

            // Gathers units within br of a point 3*S above the ground.
            List<UnitRef> around = Ultimate.Around(u, g + Vector3.up * 3f * S, br);
            for (int n = 0; n < around.Count; n++)
            {
                UnitRef o = around[n];
                Vector3 away = Ultimate.Mid(o) - g; away.y = 0f;
                // Delay is 0.16 s plus distance over wave speed. With S=1, a normal unit 40 away
                // is hit at 0.16 + 40/80 = 0.66 s. A giant's girth is subtracted first, so the
                // wave meets its edge.
                float at = 0.16f + Mathf.Max(0f, away.magnitude - (o.Giant ? KaijuOps.Girth(o) : 0f)) / dive.waveV;
                Vfx.After(at, new HitScope { o = o, away = away, scope = dive }.Hit);
            }

            // Down: a long recovery on the ground.
            aloft = false;
            modeSince = Time.time;
            alt = StandH * S;
            SetCentre(g + Vector3.up * StandH * S);
            yield return Over(1.6f, (k, _) =>
            {
                crouch = 0.4f;
                // Ash settles over the blast site while he recovers.
                if (Random.value < 0.25f) dive.Ash();
                Wings(Mathf.Lerp(20f, 70f, k));
                flapRate = 0f;
                tailSpread = 1f - k;
                headAim = g + fwd * (15f * S) + Vector3.up * k * 3f * S;
            });
            EndDive();
        }

        // ════════════════════════════════════════════════════════════════════
        //  WEAVE
        // ════════════════════════════════════════════════════════════════════
        private IEnumerator Weave(UnitRef a)
        {
            // side points away from the target: a target on the right (dot ≥ 0) gives -1.
            float side = Vector3.Dot(Foot(a) - pos, right) >= 0f ? -1f : 1f;
            // moved adds up the step allowance each frame, not the distance the head actually
            // travels.
            float moved = 0f; Vector3 sideV = right * side;
            Vector3 from0 = headPos;
            Ghost(0.35f, Pal.A(Color.white, 0.4f));
            headBusy = true;
            yield return Over(0.22f, (k, _) =>
            {
                turn = Mathf.MoveTowards(turn, side, panRate * Time.deltaTime);
                // want sits 3*S beside the target's foot, on the side given by side.
                Vector3 want = Foot(a) + right * (side > 0f ? 1f : -1f) * 3f * S;
                float step = (7f + 12f * k) * S;
                float dd = Mathf.Max(0.001f, Vector3.Distance(headAim, want));
                moved += step;
                // pull is 1 on want and 0 at 9*S or more away. Past 4.5*S close, the factor (1 -
                // 2*pull) goes negative, and MoveTowards then pushes the head away from the
                // sideways point. At 3*S away, pull is 0.67 and the factor is -0.33.
                float pull = Mathf.Clamp01(1f - dd / (9f * S));
                sideV = (want - headAim).normalized;
                headAim = Vector3.MoveTowards(Vector3.MoveTowards(headAim, want, step),
                    headAim + sideV * side * (4f + 14f * k) * S, (1f - 2f * pull) * (10f + 24f * k) * S);
            });
            // Draws a streak from where the head started to where the sidestep left it.
            Streak(from0, headPos, 1.2f * S, Pal.A(Color.white, 0.6f));
            yield return Over(0.25f, (k, _) =>
            {
                float d = Mathf.Max(0.001f, (Foot(a) - headAim).magnitude);
                // The pull-back is capped at 35% of the distance to the target, and only the part
                // beyond moved is added.
                float back = Mathf.Min(4f + 14f * k, d * 0.35f);
                float add = Mathf.Max(0f, back - moved);
                Vector3 goal = Vector3.MoveTowards(headAim, headAim + sideV * side * add, add);
                headAim = Vector3.MoveTowards(Vector3.MoveTowards(headAim, goal, (10f + 24f * k) * S),
                    pos, (4f + 14f * k) * S);
            });
            // Released before any peck, so Peck can drive the head itself.
            headBusy = false;
            // The weave ends with a peck if the target is still close.
            if (a.unit != null && !a.Dead && Reachable(a) && Hydra.Flat(Foot(a), pos) < (a.Giant ? 11f : 7f) * S)
                yield return Peck(a, 1.4f);
        }

        // ════════════════════════════════════════════════════════════════════
        //  WING STRIKE
        // ════════════════════════════════════════════════════════════════════
        private IEnumerator WingStrike(UnitRef t, float c)
        {
            // The cooldown is set at the start: c=1 gives 3.4 s from now.
            nextStrikeAt = Time.time + 1.2f + 2.2f * c;
            // side is an index into wingTip and wingPts, 1 for a target on the right. sg is the
            // matching ±1.
            int side = Vector3.Dot(Foot(t) - pos, right) >= 0f ? 1 : 0;
            // arm = c^1.3 scales the swipe damage: c=2 gives about 2.46, so about 492 instead of
            // 200.
            float sg = side == 0 ? -1f : 1f, arm = Mathf.Pow(c, 1.3f);
            float turnT = 0.3f + 0.22f * c, turned = 0f;
            Vector3 high = Vector3.zero;
            yield return Over(turnT, (k, _) =>
            {
                turn = Mathf.MoveTowards(turn, side == 0 ? -1f : 1f, panRate * Time.deltaTime);
                turned = Mathf.Abs(turn);
                headAim = Vector3.Lerp(headAim, Foot(t) + Vector3.up * 3f * S, 9f * Time.deltaTime);
                BodyFire(k, 2f);
            });
            // Strong charges of 1.25 or more flash the striking wing tip and pause 0.1 s.
            if (c >= 1.25f)
            {
                Fx.Star(wingTip[side], 1.8f * S, PhPal.FireCore);
                yield return Wait(0.1f);
            }
            Vector3 mid = (t.unit != null ? Foot(t) : pos + fwd * 6f * S) + Vector3.up * 1.2f * S;
            Vector3 end = pos + (fwd * 6f - right * sg * 7f) * S + Vector3.up * 0.8f * S;
            // Each frame hits the midpoint between the wing's last and current point 8, so the
            // sweep is covered without gaps.
            Vector3 last = wingTip[side];
            bool hit = false;
            // back keeps how far the wind-up turned, which scales the return turn.
            float back = turned;
            // The strike: the wing comes round and comes back down.
            yield return Over(0.2f, (k, _) =>
            {
                turn = Mathf.Lerp(sg, 0f, k * k);
                Wings(80f - 60f * k);
                headAim = Vector3.Lerp(headAim, Foot(t) + Vector3.up * 3f * S, 9f * Time.deltaTime);
                Vector3 cur = wingPts[side][8];
                // Area hits and scorches repeat every frame until the target is reached. After the
                // single WingHit, both stop.
                if (!hit)
                {
                    KaijuWorld.Hit(Vector3.Lerp(last, cur, 0.5f), 2.2f * S, arm * 200f, cur - last, Harm.Fire, Blow.Swipe);
                    Fx.Scorch(Fx.Ground(Vector3.Lerp(last, cur, 0.5f)), Vector3.up, 1.1f * S);
                    // Contact counts when the swept midpoint comes within 6*S of a point 1.8*S
                    // above the target's foot.
                    if (t.unit != null && Vector3.Distance(Foot(t) + Vector3.up * 1.8f * S, Vector3.Lerp(last, cur, 0.5f)) < 6f * S)
                    { hit = true; WingHit(side, c, t, fwd * 2.4f + Vector3.up); }
                }
                last = cur;
            });
            // Recovery lasts longer for larger c: 0.75 s at c=1.
            yield return Over(0.3f + 0.45f * c, (k, _) =>
            {
                // At k=0 the turn holds back in the strike's direction and eases to 0 by k=1.
                turn = Mathf.Lerp(0f, side == 0 ? -1f : 1f, back * (1f - k));
                Wings(20f + 30f * k);
                headAim = Vector3.Lerp(headAim, Foot(t) + Vector3.up * 3f * S, (1f - k) * 9f * Time.deltaTime);
            });
        }
    }
}
