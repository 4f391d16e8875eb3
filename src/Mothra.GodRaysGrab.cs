/*
 * Coroutines for a flying kaiju's moves: a gathered light blast, a grab and throw of small units,
 * a heal, a run of ground claw strikes and a landing, plus a helper for a single claw impact. Most
 * begin by setting headBusy, steer with FlyTo for a capped time, then run timed phases through
 * Over. Some end by clearing poseOwn and staying. They share instance state: headLook, the scratch
 * list that SmallIn fills, the carried/carryAt pair, and the leg arrays legAim, legDir and legW.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        private IEnumerator GodRays(UnitRef t)
        {
            calls.Play(KaijuCue.MothraGodray, C);
            calls.Play(KaijuCue.MothraRoar, C, 3f, 0.8f);
            lastRays = Time.time;
            headBusy = true;
            // take station beside the target, on the side of its nearest ally
            Vector3 at = T3;
            if (t.Giant)
            {
                // bd starts at 40 * S, so only allies nearer than that to the target's foot can be
                // picked; otherwise help stays null.
                UnitRef help = null; float bd = 40f * S;
                for (int i = 0; i < friends.Count; i++)
                {
                    float d = Hydra.Flat(Foot(friends[i]), Foot(t));
                    if (friends[i].unit != null && !friends[i].Dead && d < bd)
                    {
                        bd = d;
                        help = friends[i];
                    }
                }
                // With no ally close enough, the station falls on the target's side facing this
                // kaiju.
                Vector3 away = help != null
                    ? Flat(Foot(help) - Foot(t))
                    : Flat(pos - Foot(t));
                // The station sits past the target's girth by 10 * S. With S = 1 and girth 12,
                // that is 22 units out from its foot.
                at = Foot(t) + away * (KaijuOps.Girth(t) + 10f * S);
                at.y = Aim(t).y + 2f * S;
            }
            else
            {
                // A small target gets a spot 8 * S from its center toward this kaiju, raised 8 * S
                // above the ground.
                at = t.Center + Flat(pos - t.Center) * (8f * S);
                at.y = groundY + 8f * S;
            }
            float held = 0f;
            // The approach is capped at 1.4 s and ends early once FlyTo reports less than 3 * S
            // left.
            while (held < 1.4f)
            {
                held += Time.deltaTime;
                if (FlyTo(at, 46f * S, Time.deltaTime) < 3f * S) break;
                if (t.unit != null) headLook = Aim(t);
                yield return null;
            }
            // hold in place while the rays gather on the target
            staying = true;
            // The lambda reads Aim(t) again on each call, so the gathering rays follow a moving
            // target. The wait below matches the 1.25 s passed here.
            rays = MothraRays.Gather(() => Aim(t), S, 1.25f);
            yield return Over(1.25f, (p, _) => { });
            Vector3 mark = C;
            bool pulsed = false;
            // The handle is nulled once released.
            if (rays != null) rays.Release(groundY);
            rays = null;
            Fx3D.Flash(mark, new Color(1f, 0.93f, 0.78f), 110f * S, 7f, 1.6f);
            Vfx.Light(OnGround(mark) + Vector3.up * (4f * S), new Color(1f, 0.9f, 0.7f), 70f * S, 4f, 2f);
            ScreenFx.Shake(1.1f, 0.7f);
            // a ring of dust bursts out from the blast
            Vector3 col = OnGround(mark);
            // Fourteen puffs are spaced 360/14 = 25.714 degrees apart, each jittered by up to 8
            // degrees either way.
            for (int i = 0; i < 14; i++)
            {
                Vector3 ring = Quaternion.Euler(0f, i * 25.714285f + UnityEngine.Random.Range(-8f, 8f), 0f)
                    * Vector3.forward;
                Fx3D.Puff(col + ring * (UnityEngine.Random.Range(5f, 9f) * S) + Vector3.up * (1.5f * S),
                    ring * (22f * S) + Vector3.up * (2f * S),
                    3.5f * S, 10f * S, 2.4f, Pal.A(new Color(0.85f, 0.78f, 0.68f), 0.5f * Titans.Smoke),
                    Pal.A(new Color(0.55f, 0.5f, 0.46f), 0f), false);
            }
            // everyone within reach of the blast
            float reach = 30f * S;
            // For giants, the distance is measured to their surface by subtracting girth. With S =
            // 1 and girth 10, a giant aimed 35 away gets d = 25 and is caught within reach 30.
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef u = foes[i];
                if (u.unit == null || u.Dead) continue;
                Vector3 aim = u.Giant ? Aim(u) : u.Center;
                float d = (aim - mark).magnitude - (u.Giant ? KaijuOps.Girth(u) : 0f);
                if (d > reach) continue;
                Vector3 heave = Flat(aim - mark);
                if (u.Giant)
                {
                    // pulsed makes the music moment fire at most once per blast, and only when a
                    // giant is caught. this.u is used because the local u hides the field.
                    if (!pulsed) { pulsed = true; KaijuMusic.Moment(this.u); }
                    ShareMax(u, 0.08f);
                    KaijuStatus.Blind(u, 4f);
                    KaijuAid.Hinder(u, 1.2f);
                    // Giants within 18 * S of the blast also get SapBeam.
                    if (d < 18f * S) KaijuAid.SapBeam(u);
                    KaijuOps.Reel(u, heave);
                    Fx.Star(aim + Vector3.up * (3f * KaijuOps.ScaleOf(u)), 5f * S, Color.white, 0.2f);
                }
                else
                {
                    // Small units take Dmg(230) and are knocked outward by 16 times the horizontal
                    // offset, plus 9 upward.
                    Hurt(u, Dmg(230f), heave * 16f + Vector3.up * 9f);
                    KaijuStatus.Blind(u, 4f);
                }
            }
            // A 1.4 s pause follows before poseOwn and staying are cleared.
            yield return Over(1.4f, (p, _) => { });
            poseOwn = false;
            staying = false;
        }

        // LEAF 5 — GRAB AND THROW

        private IEnumerator GrabThrow(UnitRef t)
        {
            lastGrab = Time.time;
            headBusy = true;
            float held = 0f;
            // The approach lasts up to 2.2 s and is abandoned if the target vanishes or dies.
            while (held < 2.2f && t.unit != null && !t.Dead)
            {
                held += Time.deltaTime;
                headLook = t.Center;
                frontFree = true;                // legs reach down to clutch
                for (int i = 0; i < 4; i++)
                {
                    // Legs are placed relative to joint[0] and rotated by bodyQ. Even indices go
                    // left and odd go right, legs 0 and 1 reach 1.6 * S forward, legs 2 and 3
                    // reach 0.4 * S, and all sit 2.2 * S below.
                    legAim[i] = joint[0] + bodyQ * (new Vector3((i % 2 == 0 ? -1f : 1f) * 1.2f, -2.2f, i < 2 ? 1.6f : 0.4f) * S);
                    legDir[i] = Vector3.down;
                    legW[i] = 1f;
                }
                // The hover point is 2.6 * S above the target's center, matching the grab point
                // used below.
                if (FlyTo(t.Center + Vector3.up * (2.6f * S), 46f * S, Time.deltaTime) < 3f * S) break;
                yield return null;
            }
            if (t.unit == null || t.Dead) yield break;
            // Small units near the reaching claws are gathered into scratch.
            SmallIn(T3 + Vector3.down * (2.6f * S), 4.5f * S, scratch, 4);
            for (int i = 0; i < scratch.Count; i++)
            {
                // carried and carryAt are filled together, so index i in one matches index i in
                // the other. Each grabbed unit takes Dmg(80) with no knockback.
                carried.Add(scratch[i]);
                carryAt.Add(scratch[i].Center);
                Hurt(scratch[i], Dmg(80f), Vector3.zero);
            }
            // If nothing was grabbed, the front legs are released and the move ends.
            if (carried.Count == 0) { frontFree = false; yield break; }
            Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2f * S * Titans.Smoke);
            // lifted up ahead and above
            Vector3 top = T3 + fwd * (10f * S) + Vector3.up * (11f * S);
            // The hold points rise from where each was grabbed; FixedUpdate carries each unit to its
            // point.
            var grabbedAt = new List<Vector3>(carryAt);
            yield return Over(0.8f, (p, _) =>
            {
                headLook = t.Center;
                for (int i = 0; i < carried.Count; i++)
                {
                    UnitRef u = carried[i];
                    if (u.unit == null) continue;
                    // Over 0.8 s, each hold point slides from its grab spot to top. Each index
                    // sits 1.2 higher than the one before, so the unit at i = 2 rides 2.4 above
                    // top.
                    carryAt[i] = Vector3.Lerp(grabbedAt[i], top, p) + new Vector3(0f, i * 1.2f, 0f);
                }
            });
            // HURL — the spot with the most small foes within range of it
            Vector3 at = OnGround(pos + fwd * (14f * S));
            // best0 starts at 0, so the default spot 14 * S ahead is kept unless some candidate's
            // CountIn result is at least 1. Only non-giant foes within 40 * S that are not carried
            // qualify.
            int best0 = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef c = foes[i];
                if (c.unit == null || c.Dead || c.Giant || carried.Contains(c)) continue;
                if (Hydra.Flat(c.Center, pos) > 40f * S) continue;
                int n = CountIn(c.Center, 6f * S);
                if (n > best0) { best0 = n; at = c.Center; }
            }
            yield return Over(0.25f, (p, _) => headLook = at);
            for (int i = 0; i < carried.Count; i++)
            {
                UnitRef c = carried[i];
                if (c.unit == null) continue;
                // Each unit is flung toward the chosen spot at 44, plus a random scatter inside a
                // sphere of radius 5.
                Vector3 dir = (at - c.Center).normalized * 44f + UnityEngine.Random.insideUnitSphere * 5f;
                Hydra.Fling(c, dir);
                // Damage is applied only if the fling left the unit alive.
                if (!c.Dead) Hurt(c, Dmg(260f), dir * 0.4f);
                Crater.Track(c, Hydra.SizeOf(c));
            }
            // Both lists are emptied, so no hold points remain once the units are thrown.
            carried.Clear();
            carryAt.Clear();
            frontFree = false;
            Jolt(Vector3.up, 0.5f);
            yield return Over(0.3f, (p, _) => headLook = at);
        }


        private IEnumerator Grace(UnitRef o)
        {
            lastGrace = Time.time;
            headBusy = true;               // the heal is a look AT the sibling, not a snap
            // When healing itself, the kaiju skips the approach loop entirely.
            bool self = o == u;
            // head turned toward the sibling for the whole cast
            float held = 0f;
            // For a sibling, it flies for up to 3 s toward a point 10 * S above them and stops
            // within 4 * S.
            while (!self && held < 3f && o.unit != null && !o.Dead)
            {
                held += Time.deltaTime;
                headLook = Aim(o);
                if (FlyTo(Aim(o) + Vector3.up * (10f * S), 50f * S,
                    Time.deltaTime) < 4f * S) break;
                yield return null;
            }
            if (o.unit == null || o.Dead) yield break;
            staying = true;
            Mothra.HealScope heal = new Mothra.HealScope();
            heal.o = o; heal.self = self; heal.moth = this;
            // A self heal runs 4 s with total 0.06, and a sibling heal runs 6 s with total 0.12.
            heal.dur = self ? 4f : 6f;
            heal.total = self ? 0.06f : 0.12f;
            heal.rain = 0f;
            // The machine branch applies only to a sibling for whom KaijuAid.Machine returns true.
            // That sibling also gets Resist before the heal starts.
            heal.machine = !self && KaijuAid.Machine(o);
            Bleeding.Stop(o);
            if (heal.machine) KaijuStatus.Resist(o, 12f, 0.2f);
            // the gentle golden rain falls where they stand — Mothra magic, not Titan welding
            yield return Over(heal.dur, heal.healStep ?? (heal.healStep = heal.Heal));
            poseOwn = false;
            staying = false;
        }

        // LEAF 5 — STRIKES

        private IEnumerator GroundStrikes(UnitRef t)
        {
            // These are sideways offsets (before S) for the four hands, indexed by hand.
            var spot = new[] { 9f, -9f, 5.2f, -5.2f };
            // The integer Range excludes its upper bound, so there are 2 or 3 strikes.
            int n = UnityEngine.Random.Range(2, 4);
            headBusy = true;
            int hand = UnityEngine.Random.Range(0, 4);   // hands ALTERNATE, never stack
            for (int i = 0; i < n; i++)
            {
                if (t.unit == null || t.Dead) break;
                // Adding 1 or 2 mod 4 always moves to a different hand. For example, hand 3 goes
                // to 0 or 1.
                hand = (hand + 1 + UnityEngine.Random.Range(0, 2)) % 4;  // never the same twice
                // sec0 copies hand for the closures. Otherwise they would read hand after the next
                // loop pass changes it.
                int sec0 = hand;
                bool titan = IsTitan(t);
                Func<Vector3> mark = () =>
                {
                    Vector3 a = t.unit == null || t.Dead ? OnGround(pos + fwd * 14f) : T3;
                    // For non-titans the forward offset depends on the hand: sec0 0, 1, 2 and 3
                    // give 5, 8, 11 and 5.
                    float off = titan ? 8f : 5f + (sec0 % 3) * 3f;
                    return OnGround(a + right * (spot[sec0] * S) + fwd * off * S)
                        + Vector3.up * 0.3f * S;
                };
                yield return Over(0.12f, (p, _) =>
                {
                    // Against a titan the head stays on T3. Otherwise it sweeps from T3 to the
                    // strike mark over 0.12 s.
                    headLook = titan ? T3 : Vector3.Lerp(T3, mark(), p);
                });
                // the last swing may be the heavier blow
                int kind = (i == n - 1 && UnityEngine.Random.value < 0.5f)
                    ? 2 : UnityEngine.Random.Range(0, 2);
                // i % 2 alternates a value passed to Claw on each swing. The callback receives the
                // impact point a and the value b.
                IEnumerator swing = Claw(kind, i % 2, mark, (a, b) =>
                {
                    // The non-titan radius grows with hand: 6.5, 7.7, 8.9, then 6.5 again, always
                    // with force 22.
                    ImpactAt(a, titan ? 9f : 6.5f + (sec0 % 3) * 1.2f, 22f);
                    if (titan)
                    {
                        // A titan's blow cuts into the ground and breaks what stands there.
                        KaijuWorld.Hit(OnGround(a), 9f * S, 900f, Vector3.down, Harm.Blunt, Blow.Swipe);
                        if (t.unit != null && !t.Dead) ClawHit(t, a, b, 160f, 1f);
                    }
                    else
                    {
                        Fx.Scorch(OnGround(a) + Vector3.up * 0.05f, Vector3.up, 6.5f * S * 0.5f);
                    }
                });
                // The swing is stepped by hand so pitchAdd can be set every frame: 22 leaning into
                // titans, -6 otherwise.
                while (swing.MoveNext())
                {
                    pitchAdd = titan ? 22f : -6f;    // pitch the body into the swing
                    yield return null;
                }
            }
            // Pitch is reset once every swing finishes, and the next move is held off for 0.4 s.
            pitchAdd = 0f;
            nextMoveAt = Time.time + 0.4f;
        }

        // A claw driven into the ground at `at`: small foes within r (times S) are struck and thrown
        // out from it at `force`, and the ground cracks and puffs there.
        private void ImpactAt(Vector3 at, float r, float force)
        {
            // Callers pass r unscaled, and it is scaled by S here.
            r *= S;
            SmallIn(at, r, scratch, 24);
            for (int i = 0; i < scratch.Count; i++)
            {
                UnitRef o = scratch[i];
                // Each unit is hurt for Dmg(180) and thrown outward at force, with force * 0.6
                // upward; force 22 gives 13.2 up.
                Hurt(o, Dmg(180f), Flat(o.Center - at) * force + Vector3.up * (force * 0.6f));
                Crater.Track(o, Hydra.SizeOf(o));
            }
            Vector3 g = OnGround(at);
            // The crack uses half the scaled radius and the dust uses 0.3 of it.
            Fx.GroundCrack(g, Vector3.up, r * 0.5f, false, false, false);
            Fx3D.DustPuff(g + Vector3.up * 0.3f, r * 0.3f * Titans.Smoke);
            ScreenFx.Shake(0.6f, 0.2f);
        }


        private IEnumerator Land()
        {
            // settle beside the target, or just ahead, then sink to the ground
            Vector3 setDown = OnGround(pos + fwd * (4f * S));
            // Against a giant target, the landing spot is moved to this kaiju's side of it, girth
            // plus 14 * S out from its foot.
            if (target != null && target.unit != null && target.Giant)
            {
                Vector3 outward = Flat(pos - Foot(target));
                setDown = OnGround(Foot(target) + outward * (KaijuOps.Girth(target) + 14f * S));
            }
            float held = 0f;
            // It flies for up to 2.5 s toward a point 5 * S above the spot, stopping within 2.5 *
            // S.
            while (held < 2.5f)
            {
                held += Time.deltaTime;
                if (FlyTo(setDown + Vector3.up * (5f * S), 26f * S, Time.deltaTime) < 2.5f * S)
                    break;
                yield return null;
            }
            float a0 = alt;
            yield return Over(0.7f, (p, _) =>
            {
                // Over 0.7 s, alt eases from its starting value to 0 along a smoothstep curve,
                // skipped while already grounded.
                if (!grounded) alt = Mathf.Lerp(a0, 0f, Mathf.SmoothStep(0f, 1f, p));
            });
            poseOwn = false;   // grounded pose rules
            grounded = true;
            ResetFeet();
            // Lowering sinkVel by 2 * S gives a firm touchdown.
            sinkVel -= 2f * S;         // firm landing
            Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 3f * S * Titans.Smoke);
            // stay grounded for a while
            groundUntil = Time.time + UnityEngine.Random.Range(7f, 11f);
            // A final 0.4 s wait ends the coroutine after touchdown.
            yield return Over(0.4f, (p, _) => { });
        }
    }
}
