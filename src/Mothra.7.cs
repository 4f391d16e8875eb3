using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // =================================================================== Mothra
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        private IEnumerator AerialCounter(UnitRef a)
        {
            // The invulnerability window of 1.4 s outlasts the climb, the wind and the dive (0.3 +
            // 0.3 + 0.5 = 1.1 s), so it ends 0.3 s into the 0.6 s exit.
            lastCounter = Time.time;
            invulnUntil = Time.time + 1.4f;
            headBusy = true;
            // she dives away from the side facing her, so the drive passes her BELOW
            float side = Vector3.Dot(pos - Foot(a), Vector3.Cross(Vector3.up, KaijuOps.Facing(a))) >= 0f ? 1f : -1f;
            // This is a delegate, so the limb point is re-read every frame and follows the foe as
            // it moves or turns.
            Func<Vector3> limb = () => Foot(a) + KaijuOps.Facing(a) * (KaijuOps.Girth(a) + 1.6f * S)
                                                + Vector3.up * (KaijuOps.Height(a) * 0.65f);
            Vector3 from = T3;
            Ghost(0.3f, Pal.A(Color.white, 0.4f));
            Fx.Star(HeadPos, 2f * S, MoPal.Sky, 0.15f);
            // a deliberate climb up the lee of the body, toward the trailing limb
            yield return Over(0.3f, (k, e) =>
            {
                T3 = Vector3.Lerp(from, limb() + Vector3.up * (4f * S), Shape(k, 1.35f));
                facing = Mathf.LerpAngle(facing, Mathf.Atan2(limb().x - pos.x, limb().z - pos.z) * Mathf.Rad2Deg, 6f * e);
                alt = Mathf.Lerp(alt0, RideTop() + 2f * S, Shape(k));
                pos = new Vector3(T3.x, alt, T3.z);
                AeroPose(0.6f * k, alt0);
                FlyBody(e);
            });
            spin = 0f;
            // Stop before the wind if the target was removed or died during the climb.
            if (a.unit == null || a.Dead) yield break;
            // a committed pause while the spiral winds
            staying = true;
            yield return Over(0.3f, (k, e) =>
            {
                Vector3 f = KaijuOps.Facing(a);
                Vector3 r = Vector3.Cross(Vector3.up, f);
                Vector3 head = HeadPos;
                Vector3 want = head + r * ((side > 0f ? 1f : -1f) * 5f * S);
                T3 = Vector3.Lerp(from, want, Shape(k)) + Vector3.up * (6f * S);
                sSpeedMul = Mathf.Min(sSpeedMul, 0.04f);
                LookAt(a);
                SpawnMote(head + (r * (side > 0f ? 1f : -1f)) * (0.5f * S),
                          r * ((side > 0f ? 1f : -1f) * 9f * S));
                AeroBank((side > 0f ? -34f : 34f) * Mathf.Min(0.6f, k));
                AeroPose(0.6f, alt0);
                spin = 6f + 22f * k;
            });
            if (a.unit == null || a.Dead) yield break;
            Fx.Ring(limb(), Fx.Rot(Vector3.up, fwd), 0.5f * S, 5f * S, 0.25f, Pal.A(Color.white, 0.7f), true, true);
            // THE DIVE: a full body loop over the limb, the whole 3D attitude driven by hand
            Vector3 pivot = Foot(a);
            Vector3 r0 = Hydra.Flat(pos, pivot);
            float a0 = Mathf.Atan2(pos.x - pivot.x, pos.z - pivot.z) * Mathf.Rad2Deg, h0 = alt;
            bool floored = false;
            Vector3 fall = Vector3.zero;
            yield return Over(0.5f, (k, e) =>
            {
                // The swing radius is kept between 0.5 and (S + 4) * S; with S = 1 the upper bound
                // is 5.
                float rr = Mathf.Clamp(RadialExit(foodLoop, pivot, r0, a0 * Mathf.Deg2Rad, 35f * S), 0.5f, (S + 4f) * S);
                Vector3 ang = r0 - pivot; ang.y = 0f;
                // The yaw runs from -360 to +440 degrees times side, a sweep of 800 degrees over
                // the phase.
                Quaternion yaw = Quaternion.Euler(0f, side * (800f * k - 360f), 0f);
                // When she sits almost on the pivot, there is no usable direction to normalize, so
                // fwd is used instead.
                Vector3 adir = ang.sqrMagnitude > 1e-4f ? yaw * ang.normalized * rr : yaw * fwd * rr;
                float hh = h0 - (GroundSeal + 0.5f - h0) * k * k;
                Vector3 want = (floored ? T3 : pivot + adir) + Vector3.up * hh;
                // the attitude is computed in the PLANE of the swing radius, then carried round the yaw
                float ang2 = (270f - side * 360f * k) * Mathf.Deg2Rad;
                Vector3 rd = new Vector3(Mathf.Cos(ang2), 0f, Mathf.Sin(ang2));
                Vector3 fw = Vector3.Cross(Vector3.up, rd) * side; fw.y = -0.2f;
                Quaternion att = yaw * Quaternion.Euler(0f, 90f, 0f) * Quaternion.LookRotation(fw.normalized, rd);
                // This probe point trails behind the body along the attitude's back axis. When it
                // dips under the ground seal, the loop latches into a flat slide.
                Vector3 zb = pos + (att * Vector3.back) * (MothS * S * 12f);
                if (!floored && zb.y < groundY + GroundSeal)
                {
                    floored = true; fall = want - T3;
                    Vector3 e0 = pos - zb; e0.y = 0f;
                    float d0 = e0.magnitude, v0 = Mathf.Max(0f, zb.y - (groundY + GroundSeal));
                    // The slide is shortened by how far the probe is still above the seal. For
                    // example, d0 = 4 and v0 = 1 scale fall by 0.75. d1 is never under 0.1, and
                    // the factor is capped at 1.6.
                    if (d0 > 1e-4f) { float d1 = Mathf.Max(0.1f, d0 - v0); fall *= Mathf.Clamp(d1 / d0, 0f, 1.6f); }
                    // The slide stays horizontal. Height is still set from alt below.
                    fall.y = 0f;
                }
                // Once floored, the scaled slide offset is added to T3 on every frame rather than
                // lerped.
                T3 = floored ? T3 + fall * Shape(k) : want;
                pos = new Vector3(T3.x, alt, T3.z);
                Airborne(true);
                DoPivot = false; sPitch = 0f; sFlatten = 0f;
                pitchAdd = 0f;
                facing = att.eulerAngles.y;
                // The bank is the tilt of the attitude's right axis toward the radial direction.
                // The clamp keeps Asin from returning NaN on rounding just past ±1.
                sBankAdd = bankAdd = Mathf.Asin(Mathf.Clamp(Vector3.Dot(att * Vector3.right, rd), -1f, 1f)) * Mathf.Rad2Deg;
                // Tiny residual banks snap to zero.
                if (Mathf.Abs(bankAdd) < 0.1f) sBankAdd = bankAdd = 0f;
                sFlap = flap;
                Body.localRotation = pose;
                Body.localPosition = PoseRoot(pitchAmp);
                Vector3 ahead = Hydra.Flat(Foot(a) + (floored ? Vector3.zero : fall * 0.5f), pos);
                headDir = Vector3.Slerp(headDir, Quaternion.Euler(0f, facing + side * 20f * (1f - e), 0f) * Vector3.forward,
                    10f * e).normalized;
                if (ahead.sqrMagnitude > 1e-4f) HeadTo(ahead, 3f * e);
                spin = 3f + 15f * k;
            });
            staying = false;
            frontFree = false;
            bankAdd = 0f;
            // If she never touched the ground, fall is zero and the exit is straight up by 5 * S.
            Vector3 exit = T3 + fall * (16f * S) + Vector3.up * (5f * S);
            yield return Over(0.6f, (k, e) =>
            {
                // Lerping from the current T3 each frame makes the exit close in faster than
                // Shape(k) alone would.
                T3 = Vector3.Lerp(T3, exit, Shape(k));
                alt = T3.y;
                pos = new Vector3(T3.x, alt, T3.z);
                FlyBody(e);
            });
        }

        private IEnumerator Claw(int kind, int side, Func<Vector3> at,
                                 Action<Vector3, Vector3> hit, float speedK = 1f)
        {
            frontFree = true;
            bool both = kind == 2;
            // Side 0 bends the limb with a negative sign, and any other side with a positive one.
            float sg = side == 0 ? -1f : 1f;

            // the limb comes OUT, whether or not it is about to cut
            yield return Over(0.14f / speedK, (k, e) =>
            {
                // Every phase length is divided by speedK. The flurry's 1.2 turns 0.14 s into
                // about 0.117 s.
                T3 = Vector3.Lerp(pos, at() + Vector3.up * ((2.8f + 1.2f * k) * S), Shape(k)) + Vector3.up * (7f * S);
                ClawArm(-20f * k, 30f * k, sg * 12f * k, both, 1f);
                LookAt(Vector3.Lerp(at(), FootPos(game.unitG), k));
            });
            TrailOn(side);
            if (both) TrailOn(1 - side);
            bool done = false;
            // Tips are sampled before the strike, so the first swept segment runs from the wind-up
            // pose.
            Vector3 p0 = ClawTip(side), p1 = ClawTip(1 - side);
            // THE STRIKE: a committed hop INTO the cut, scaled with speedK.
            yield return Over(0.09f / speedK, (k, e) =>
            {
                T3 = Vector3.Lerp(pos, at() + Vector3.up * (3.5f * S), Shape(k)) + Vector3.up * (7f * S);
                ClawArm(-20f + 95f * k, 30f - 70f * k, sg * (12f - 26f * k), both,
                    1.3f * (1f - k) + 0.25f * k);
                // The segment test runs only on the first strike frame, so each limb can call hit
                // at most once per claw.
                if (!done)
                {
                    ClawSeg(side, p0, ClawTip(side), out bool a0);
                    if (a0) hit(p0, ClawTip(side));
                    if (both)
                    {
                        ClawSeg(1 - side, p1, ClawTip(1 - side), out bool a1);
                        if (a1) hit(p1, ClawTip(1 - side));
                    }
                    p0 = ClawTip(side); p1 = ClawTip(1 - side);
                    done = true;
                }
            });
            yield return Over(0.12f / speedK, (k, e) =>
            {
                T3 = Vector3.Lerp(pos, at() + Vector3.up * (3.5f * S), Shape(k)) + Vector3.up * (7f * S);
                ClawArm(Mathf.Lerp(35f, 4f, k), Mathf.Lerp(-40f, 12f, k), sg * 10f, both,
                    Mathf.Lerp(0.3f, 1f, k));
            });
            StopTrails();
            frontFree = false;
        }

        private IEnumerator ClawFlurry(UnitRef t)
        {
            lastFlurry = Time.time;
            // The integer Range excludes its upper bound, so this gives 3 or 4 hits.
            int hits = UnityEngine.Random.Range(3, 5);
            headBusy = true;
            int sec0 = UnityEngine.Random.Range(0, 4);
            for (int k = 0; k < hits; k++)
            {
                if (t.unit == null || t.Dead) break;
                // Adding 1 to 3 modulo 4 never lands on the same section again. For example, 2 + 3
                // gives 1.
                sec0 = (sec0 + UnityEngine.Random.Range(1, 4)) % 4;          // the wounds are NOT adjacent
                UnityEngine.Vector3 mark = Section(t, sec0);
                // each cut kicks out a bit from the side and around — a SPREAD over the
                // whole back, not a stack over one spot
                float ang = (k % 2 == 0 ? 1f : -1f) * UnityEngine.Random.Range(30f, 110f);
                Vector3 kick = Quaternion.Euler(0f, ang, 0f) * Flat(pos - Foot(t));
                Vector3 spot = Aim(t) + kick * (KaijuOps.Girth(t) + 4.2f * S);
                // The landing spot is never lower than 3.5 * S above the ground.
                spot.y = Mathf.Max(groundY + 3.5f * S, mark.y + 0.8f * S);
                Vector3 from = T3;
                Ghost(0.3f, Pal.A(MoPal.Sky, 0.4f));
                // a leap, not a teleport: she lifts, shifts, and drops onto the cut
                yield return Over(Crit, (k2, e) =>
                {
                    // The sine adds an arc that is 0 at both ends and peaks at 7 * S halfway.
                    T3 = Vector3.Lerp(from, spot, Shape(k2, 1.35f)) + Vector3.up * (7f * S * Mathf.Sin(k2 * Mathf.PI));
                    facing = Mathf.LerpAngle(facing, Mathf.Atan2(mark.x - pos.x, mark.z - pos.z) * Mathf.Rad2Deg, 8f * e);
                    alt = RideTop();
                    pos = new Vector3(T3.x, alt, T3.z);
                    Body.localRotation = Quaternion.Euler(0f, facing, 0f);
                    Body.localPosition = Vector3.zero;
                });
                bankAdd = 0f;
                if (t.unit == null || t.Dead) break;
                // singles alternate with paired; the final hit always uses both limbs
                int kind = (k == hits - 1) ? 2 : UnityEngine.Random.Range(0, 2);
                // The limb alternates with k, and the target point stays fixed at this hit's spot.
                yield return Claw(kind, k % 2, () => spot, (pa, pb) => DrawStrike(t, mark, pa, pb, kind), 1.2f);
            }
            // If the target is gone, she backs off along her own reverse heading.
            Vector3 back3 = t.unit != null ? Flat(pos - Foot(t)) : -fwd;
            Vector3 exit = T3 + back3 * (12f * S) + Vector3.up * (2f * S);
            yield return Over(0.45f, (k, e) =>
            {
                T3 = Vector3.Lerp(pos, exit, Shape(k)) + UnityEngine.Vector3.up * (7f * S * Mathf.Sin(k * Mathf.PI));
                alt = RideTop() + 2.5f * S;
                pos = new Vector3(T3.x, alt, T3.z);
                Body.localRotation = Quaternion.Euler(0f, facing, 0f);
                Body.localPosition = Vector3.zero;
            });
        }

        private IEnumerator Down(Vector3 away, float lie)
        {
            calls.Play(KaijuCue.MothraPain, C, 1f, 1f);
            // The down state spans the lie time plus 2 s and is cleared at the end.
            downT = lie + 2f;
            headBusy = false;
            // knocked down into the ground: a fall away, a tuck, a skid, then still
            float a0 = alt;
            // The skid is 0.8 of the starting altitude, held between 3 * S and 14 * S.
            Vector3 from = pos, to = pos + away * Mathf.Clamp(a0 * 0.8f, 3f * S, 14f * S);
            // Fall time grows with the root of the drop. With S = 1 and 20 above stand height it
            // is 0.9 s. The 0.1 floor keeps the root defined when she is already below stand
            // height.
            float fall = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.1f, a0 - StandH) / (20f * S)) * 0.9f, 0.25f, 1.1f);
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // This is read before grounded is cleared, so the tilt knows where she started.
            bool wasGround = grounded;
            grounded = false;
            yield return Over(fall, (k, e) =>
            {
                float hgt = Mathf.LerpUnclamped(a0, StandH, k);
                Vector3 p = Vector3.Lerp(from, to, k);
                pos = new Vector3(p.x, hgt, p.z);
                alt = hgt;
                float arc = Mathf.Max(pos.y - groundY - GroundSeal, 0f);
                // The loop strength shrinks as she nears the ground and is capped at 2.4 * S.
                SpecialLoop(from.x, from.z, side, Mathf.Min(S * 2.4f, arc / PivotR));
                // a hard tilt reads as a real fall instead of a sleek flyby
                TiltDown(from, to, wasGround, fall, 0.86f, e);
            });
            // the hit itself: a ground slam
            Vector3 land = OnGround(pos);
            Fx3D.DustBlast(land, 5f * S * Titans.Smoke);
            Fx.GroundCrack(land, Vector3.up, 4f * S, false, false, false);
            Fx.Ring(land + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 14f * S, 0.5f, Pal.A(BePal.Dust, 0.6f), false, true);
            for (int i = 0; i < 18; i++)
                Chunks.Emit(ChunkKind.Spark, C + UnityEngine.Random.insideUnitSphere * (4f * S),
                    UnityEngine.Random.insideUnitSphere * 5f + Vector3.up * 4f, MoPal.Any(), MoPal.GoldDeep, 0.14f * S, 0.03f, 1.6f, 3f, Crit, groundY);
            ScreenFx.Shake(1.4f, 0.4f);
            sinkVel -= 3f * S;
            // she comes to a stop: the torso flops onto its side, as if winded
            yield return Over(lie, (k, e) =>
            {
                OnGround(pos);
                pitchAmp = Mathf.Lerp(pitchAmp, 0f, 5f * e);
                Body.localRotation = Quaternion.Euler(-4f * e, facing, 88f * e);
                sHeading = Mathf.DeltaAngle(facing, Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg) * 0.4f * e;
                FlapDown(0.5f * e, 0, false);
                WingMode(true);
                FlapAmp = Mathf.Lerp(FlapAmp, refCycle * 0.4f, 4f * e);
                bFaceAdd = 15f * e; ClawWhip(10f * e); bankAdd = 2f * e;
                Flutter(e);
            });
            yield return Over(0.7f, (k, e) =>
            {
                pitchAmp = Mathf.Lerp(pitchAmp, -4f * e, 6f * e);
                Body.localRotation = Quaternion.Euler(-4f, facing, 88f);
                Flutter(1f);
            });
            poseOwn = false;
            grounded = true;
            ResetFeet();
            wingHold = 0f;
            // She stays on the ground for a random 1.5 to 3 s before taking off again.
            groundUntil = Time.time + UnityEngine.Random.Range(1.5f, 3f);
            downT = 0f;
        }

        // She falls, glides down, and goes dark to the silk legacy.
        private IEnumerator Dying()
        {
            // Death order: the last-light sequence if she is the last of her side and there are
            // records; otherwise a sacrifice if one is beside her; otherwise the glide.
            if (Fallen.LastOfSide(u))
            {
                List<Fallen.Rec> lost = Fallen.Choose(u);
                if (lost.Count > 0) { yield return LastLight(lost); yield break; }
            }
            UnitRef soul = GodzillaBeside();
            if (soul != null) { yield return Sacrifice(soul); yield break; }
            float a0 = alt, pitch0 = pitchAdd;
            // Glide length is the height above 0.55 of stand height over 9 * S, held to 0.8–3.2 s.
            // With S = 1 and 18 units, it is 2 s.
            float glideT = Mathf.Clamp((a0 - StandH * 0.55f) / (9f * S), 0.8f, 3.2f);
            // Only 40% of her horizontal speed carries into the glide. The stored velocity is
            // cleared.
            Vector3 glide = flyVel * 0.4f; glide.y = 0f; flyVel = Vector3.zero;
            List<Vector3> motes = new List<Vector3>(48);
            yield return Over(glideT, (k, e) =>
            {
                // a clear slowdown: the gliding edge eases off toward the end of the
                // phase, while the pitch-down stays at full rate through the same window
                float g = e * Hydra.Ease(k, 0.7f);
                T3 = pos + glide * g;
                alt = Mathf.Lerp(a0, StandH * 0.55f, Shape(k)); pos = new Vector3(T3.x, alt, T3.z);
                facing += 16f * k * Time.deltaTime;
                pitchAdd = Mathf.LerpAngle(pitch0, 52f, Shape(k, 1.3f) * Hydra.Ease(k, 0.9f));
                Body.localRotation = Quaternion.Euler(0f, facing, 0f);
                Body.localPosition = PoseRoot(pitchAmp);
                float wig = (1f - k) * Mathf.Sin(k * 26f) * 4f;
                WingMode(true); sAmp = 0f;
                sFlap = lieT * 0.05f + wig; sSplay = Mathf.Max(0f, 50f - k * 55f);
                wingLife = 1f - k;
                // The head turns only toward a target with a jaw and a body.
                if (KaijuOps.HasJaw(game.unitG) && game.unitG.Body != null)
                    HeadTo(game.unitG.Body.position + Vector3.up * (12f * S) - HeadPos, 3f * k, game.unitG.Body.position);
            });
            Fx3D.DustPuff(OnGround(pos), 3f * S * Titans.Smoke);
            yield return Over(1.6f, (k, e) =>
            {
                dim = Colr.Lerp(BePal.LatexDead, BePal.LatexDeadD, k);
                pitchAmp = Mathf.Lerp(pitchAdd, 0f, e); pitchAdd = pitchAmp;
                Body.localRotation = Quaternion.Euler(0f, facing, 90f * e);
                Body.localPosition = Vector3.up * (MelthY * e);
                // motes rub from the body
                if (UnityEngine.Random.value < 0.5f)
                    motes.Add(OnGround(pos + UnityEngine.Random.insideUnitSphere * (4f * S)) + Vector3.up * (0.4f * S));
            });
            wingLife = 0f;
            // Started on Silk.Host, so the legacy is not tied to this component's coroutines.
            Silk.Host.StartCoroutine(Legacy(u, motes, C + Vector3.up * (5f * S), S, null));
        }

        // The final melt on the spot, without the glide.
        private IEnumerator DyingAlone()
        {
            List<Vector3> motes = new List<Vector3>(48);
            yield return Over(1.6f, (k, e) =>
            {
                Body.localRotation = Quaternion.Euler(0f, facing, 90f * e);
                if (UnityEngine.Random.value < 0.5f)
                    motes.Add(OnGround(pos + UnityEngine.Random.insideUnitSphere * (4f * S)) + Vector3.up * (0.4f * S));
            });
            wingLife = 0f;
            Silk.Host.StartCoroutine(Legacy(u, motes, C + Vector3.up * (5f * S), S, null));
        }
    }
}
