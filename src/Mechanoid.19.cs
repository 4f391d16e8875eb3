using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FennoVio {
    partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
        /// <summary>
        /// Frost breath: the wind-up and hold run first, then the burst and FrostWave, then the
        /// head relaxes.
        /// </summary>
        IEnumerator FreezingBlast(UnitRef t) {
            // The cooldown is stamped before Spend, so a failed spend still restarts it.
            lastFreeze = Time.time;
            // This exits before headBusy is set, so a failed spend never leaves the head locked.
            if (!Spend(50f)) yield break;
            freezeUses++;
            BladesIn();
            headBusy = true;
            IEnumerator run = Over(0.45f, (k, ik) => {
                itsoOut = Mathf.MoveTowards(itsoOut, 1f, k * 3f);
                flameT = Mathf.MoveTowards(flameT, 1f, k * 2f);
                radA = Mathf.MoveTowards(radA, 1.5f, k);
                mouthOpen = Mathf.MoveTowards(mouthOpen, 0.8f, k * 2f);
                jaw = Mathf.MoveTowards(jaw, -18f, k * 70f);
            });
            while (run.MoveNext()) yield return null;
            var fxT = 0f;
            var ring = 0f;
            run = Over(1.25f, (k, ik) => {
                flameT = Mathf.MoveTowards(flameT, 0f, ik * 1.5f);
                itsoOut = Mathf.MoveTowards(itsoOut, 0f, ik * 0.8f);
                mouthOpen = 0.8f;
            });
            while (run.MoveNext()) yield return null;
            // Direction and origin are captured once after the wind-up, so the blast does not
            // track later turning.
            var dir = fwd;
            var mo = chestFront;
            ScreenFx.Hitstop(0.12f, 0.05f);
            Fx3D.Flash(mo, MePal.FrostCore, 60f * S, 8f, 0.35f);
            Fx.Star(mo, 9f * S, Color.white, 0.18f);
            for (var i = 0; i < 4; i++) {
                // Ring i sits i * 2.5 S ahead and grows from (1 + i) S to (10 + 6i) S. Alpha falls
                // by 0.15 each ring, so the fourth ring is at 0.4.
                Fx.Ring(mo + dir * (i * 2.5f * S), Fx.Rot(dir, Vector3.up), (1f + i) * S,
                    (10f + 6f * i) * S, 0.28f + 0.1f * i, Pal.A(i % 2 == 0 ? MePal.FrostCore : MePal.Frost, 0.85f - 0.15f * i), true, true);
            }
            Fx.Ring(OnGround(pos) + Vector3.up * UltBefore, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 16f * S, 0.4f, Pal.A(Color.white, 0.6f), true, true);
            for (var i = 0; i < 10; i++) {
                Fx3D.Puff(mo + UnityEngine.Random.insideUnitSphere * (2f * S),
                    dir * UnityEngine.Random.Range(18f, 30f) + UnityEngine.Random.insideUnitSphere * 6f,
                    1.5f * S, 6f * S * Titans.Smoke + 1f, 1.1f, new Color(0.85f, 0.95f, 1f, 0.75f), new Color(0.6f, 0.75f, 0.85f, 0f), false);
            }
            ScreenFx.Shake(2f, 0.6f);
            StartCoroutine(FrostWave(mo, dir));
            run = Over(0.25f, (k, ik) => {
                flameT = Mathf.MoveTowards(flameT, 0f, ik);
                radA = Mathf.MoveTowards(radA, 0f, ik * 0.6f);
                itsoOut = Mathf.MoveTowards(itsoOut, 0f, ik * 0.8f);
            });
            while (run.MoveNext()) yield return null;
            run = Wait(0.35f);
            while (run.MoveNext()) yield return null;
            run = Over(0.6f, (k, ik) => {
                mouthOpen = Mathf.MoveTowards(mouthOpen, 0f, ik);
                jaw = Mathf.MoveTowards(jaw, 0f, ik * 8f);
            });
            while (run.MoveNext()) yield return null;
            headBusy = false;
        }

        /// <summary>
        /// Gallops toward a moving aim point, bites up to 6 small foes, then flings them all to one
        /// random side.
        /// </summary>
        IEnumerator GatherBite(UnitRef t) {
            lastGather = Time.time;
            headBusy = true;
            var aim = SmallKnot(Foot(t), 14f * S);
            var el = 0f;
            var regrab = 0f;
            IEnumerator run = Over(UltBefore, (k, ik) => {
                mouthOpen = Mathf.MoveTowards(mouthOpen, 1f, k * 4f);
                headReach = Mathf.MoveTowards(headReach, 0.7f, k);
            });
            while (run.MoveNext()) yield return null;
            while (el < 3.2f && carry.Count < 6) {
                var dt = Time.deltaTime;
                el += dt;
                regrab -= dt;
                // The aim is re-picked every 0.4 s around the previous aim point, not around the
                // target.
                if (regrab <= 0f) { regrab = 0.4f; aim = SmallKnot(aim, 16f * S); }
                Gallop(aim, 9f * S, dt);
                // The head sweeps ±5 S sideways with a period of about 1.05 s.
                var snap = Mathf.Sin(el * 6f);
                headReach = 0.7f;
                mouthOpen = 1f;
                headLook = OnGround(pos + fwd * (7f * S) + right * (snap * 5f * S));
                var mw = mouthPos;
                for (var i = 0; i < foes.Count && carry.Count < 6; i++) {
                    var f = foes[i];
                    if (f.unit == null || f.Dead || IsTitan(f) || carry.Contains(f)) continue;
                    if ((f.Center - mw).magnitude > 2.6f * S + UltBefore * Hydra.SizeOf(f)) continue;
                    carry.Add(f);
                    Hurt(f, 90f, Vector3.zero);
                    Fx.Star(mw, 1.2f * S, Color.white, 0.08f);
                }
                // Six slots 60 degrees apart fill the circle, matching the cap of 6, so carryAt
                // needs at least 6 entries.
                for (var i = 0; i < carry.Count; i++)
                    carryAt[i] = mw + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * (0.4f * S);
                if (UnityEngine.Random.value < 0.4f) Fx3D.DustPuff(OnGround(mw) + Vector3.up * UltBefore, 1.6f * S);
                // Reaching the aim point only ends the lunge after 1.2 s, so the bite always
                // sweeps at least that long.
                if (Hydra.Flat(aim, pos) < 1.5f * S && el > 1.2f) break;
                yield return null;
            }
            // With nothing caught, the head retracts and the throw is skipped.
            if (carry.Count == 0) {
                run = Over(0.4f, (k, ik) => headReach = Mathf.MoveTowards(headReach, 0f, ik * 4f));
                while (run.MoveNext()) yield return null;
                headBusy = false;
                yield break;
            }
            var throwSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            run = Over(0.4f, (k, ik) => {
                headLift = Body.Sm(0f, 1.1f, k);
                headYaw = Mathf.MoveTowards(headYaw, 68f * throwSide, ik * 300f);
            });
            while (run.MoveNext()) yield return null;
            // Sideways plus 0.4 forward normalizes to about 22 degrees forward of the side.
            var throwDir = (right * throwSide + fwd * 0.4f).normalized;
            run = Over(0.12f, (k, ik) => { headLift = 1.1f; mouthOpen = Mathf.MoveTowards(mouthOpen, 0.3f, ik * 8f); });
            while (run.MoveNext()) yield return null;
            // The carry list is copied before Clear because the copy is handed to every
            // HyFall.Throw call below.
            var taken = new List<UnitRef>(carry);
            carry.Clear();
            mouthOpen = 1f;
            for (var i = 0; i < taken.Count; i++) {
                var f = taken[i];
                if (f.unit == null || f.Dead) continue;
                Hydra.Fling(f, throwDir * UnityEngine.Random.Range(26f, 34f) + Vector3.up * UnityEngine.Random.Range(9f, 14f) + UnityEngine.Random.insideUnitSphere * 3f);
                // Damage scales with toughness. A target with 400 max health takes 320.
                HyFall.Throw(this, f, 220f + 0.25f * f.MaxHealth, taken, 2f);
            }
            ScreenFx.Shake(0.8f, 0.2f);
            run = Over(0.4f, (k, ik) => {
                headLift = Mathf.MoveTowards(headLift, 0f, ik * 4.4f);
                headYaw = Mathf.MoveTowards(headYaw, 0f, ik * 170f);
            });
            while (run.MoveNext()) yield return null;
            headBusy = false;
        }

        /// <summary>
        /// Fires wires from the usable slots. A titan is handed to WiresTitan; small foes are
        /// lifted, swung and slammed.
        /// </summary>
        IEnumerator GrapplingWires(UnitRef t) {
            lastWires = Time.time;
            bool titan = IsTitan(t);
            var ks = new List<int>(8);
            for (var k = 0; k < 8; k++) if (WireUsable(k)) ks.Add(k);
            var marks = new List<UnitRef>(8);
            if (titan) {
                // A titan needs all 8 wires usable plus 24 energy, and every wire then anchors on
                // it. Otherwise nothing is spent and the routine ends.
                if (ks.Count < 8 || !Spend(24f)) yield break;
                for (var i = 0; i < 8; i++) marks.Add(t);
            } else {
                for (var i = 0; i < foes.Count && marks.Count < ks.Count; i++) {
                    var f = foes[i];
                    if (f.unit == null || f.Dead || IsTitan(f) || !Reachable(f)) continue;
                    // A target must be within 12 S of the aim foot and 30 S of this body.
                    if (Hydra.Flat(f.Center, Foot(t)) > 12f * S || Hydra.Flat(f.Center, pos) > 30f * S) continue;
                    // Each small target costs 3. The first failed spend stops marking, and targets
                    // already marked stay paid for.
                    if (!Spend(3f)) break;
                    marks.Add(f);
                }
            }
            var n = marks.Count;
            // When nothing is marked, the routine exits before BladesIn, so the pose is untouched.
            if (n == 0) yield break;
            BladesIn();
            var ends = new Vector3[8];
            var offs = new Vector3[8];
            var radAt = new float[8];
            var yaws = new float[8];
            for (var i = 0; i < n; i++)
                offs[i] = titan ? UnityEngine.Random.insideUnitSphere * (UltBefore * Hydra.SizeOf(t)) : Vector3.zero;
            IEnumerator run = Over(UltBefore, (k, ik) => {
                mouthOpen = Mathf.MoveTowards(mouthOpen, 0.3f, ik * 5f);
                for (var i = 0; i < n; i++) {
                    var d = (marks[i].Center - Foot(t));
                    d.y = 0f;
                    var len = Mathf.Min(8f * S, d.magnitude * 0.25f);
                    var ip = offs[i];
                    // A wire flies from its muzzle, raised by len, to the target. For example, a
                    // target 20 S from the aim foot gives len = min(8 S, 5 S) = 5 S.
                    ends[i] = Vector3.Lerp(Muzzle(ks[i]) + new Vector3(0f, len, 0f), marks[i].Center + ip, k);
                }
            });
            while (run.MoveNext()) yield return null;
            Sfx.MechSound(MechCue.CableLaunch, WireFrom(ks[0]), 1f);
            run = Over(0.16f, (k, ik) => mouthOpen = Mathf.MoveTowards(mouthOpen, 1f, ik * 10f));
            while (run.MoveNext()) yield return null;
            for (var i = 0; i < n; i++) {
                // Every wire that fired is locked for 10 s.
                wireReady[ks[i]] = Time.time + 10f;
                Fx3D.Sparks(ends[i], Vector3.up, 4, 7f, Color.white, MePal.Hazard, 0.04f);
            }
            ScreenFx.Shake(0.4f, 0.15f);

            if (titan) {
                run = WiresTitan(t, ks, ends, offs);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            for (var i = 0; i < n; i++) {
                // Carry index i matches marks index i, so at most 8 carryAt slots are used.
                carry.Add(marks[i]);
                carryAt[i] = marks[i].Center;
                var dim = marks[i].Center - pos;
                dim.y = 0f;
                radAt[i] = Mathf.Max(6f * S, dim.magnitude);
                yaws[i] = Mathf.Atan2(dim.x, dim.z) * Mathf.Rad2Deg;
                Hurt(marks[i], 40f, Vector3.zero);
            }
            var start = new Vector3[n];
            for (var i = 0; i < n; i++) start[i] = carryAt[i];
            run = Over(0.24f, (k, ik) => {
                mouthOpen = Mathf.MoveTowards(mouthOpen, 0.25f, ik * 4f);
                for (var i = 0; i < n; i++) carryAt[i] = Vector3.Lerp(start[i], start[i] + Vector3.up * 3f * S, k);
            });
            while (run.MoveNext()) yield return null;
            sagVel -= 2f * S;
            Fx3D.DustBlast(OnGround(pos), 2.2f * S);
            var throwSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            var y0 = yaw;
            var lift = new float[n];
            for (var i = 0; i < n; i++) {
                var d = carryAt[i] - pos;
                d.y = 0f;
                lift[i] = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                radAt[i] = Mathf.Max(5f * S, d.magnitude);
            }
            run = Over(0.7f, (k, ik) => {
                mouthOpen = Mathf.MoveTowards(mouthOpen, 0.2f, ik * 4f);
                yaw = Mathf.DeltaAngle(yaw, y0 + throwSide * 130f * k);
                var vel = 9.5f * S * 3.6f * throwSide * (1f + k);
                for (var i = 0; i < n; i++) {
                    var off = carryAt[i] - pos;
                    off.y = 0f;
                    // The 3 S floor on the radius keeps the angular step bounded for foes held
                    // close to the body.
                    var a = (lift[i] + vel / Mathf.Max(3f * S, off.magnitude) * Mathf.Rad2Deg * 0.6f) * Mathf.Deg2Rad;
                    carryAt[i] = pos + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * off.magnitude;
                }
            });
            while (run.MoveNext()) yield return null;
            var downAt = new Vector3[n];
            var hitAt = new bool[n];
            for (var i = 0; i < n; i++) {
                var d = carryAt[i] - pos;
                d.y = 0f;
                // The landing point is at least 6 S out along the current flat direction. Over pos
                // the direction is near zero, so fwd is used instead of normalizing it.
                downAt[i] = OnGround(pos + (d.sqrMagnitude > 1e-4f ? d.normalized : fwd) * Mathf.Max(6f * S, d.magnitude));
                start[i] = carryAt[i];
            }
            var stopped = false;
            // The slam lengthens by 0.025 s per target, so 8 targets take 0.36 s.
            run = Over(0.16f + 0.025f * n, (k, ik) => {
                Body.smVel = Mathf.MoveTowards(Body.smVel, 0f, ik * 30f * S);
                for (var i = 0; i < n; i++) {
                    carryAt[i] = Vector3.Lerp(start[i], downAt[i], k);
                    var f = marks[i];
                    if (hitAt[i] || f.unit == null || f.Dead || !f.grounded) continue;
                    var th = Vector3.Dot(carryAt[i] - downAt[i], fwd);
                    // The !stopped test lets only the first grounded target that passes 1.5 S
                    // behind its landing point along fwd take the Rim hit; every later target in
                    // the same slam is skipped.
                    if (th <= -1.5f * S && !stopped) {
                        hitAt[i] = true;
                        Rim(f, 320f, -1f, true);
                        if (!stopped) { stopped = true; ram = Mathf.Min(ram, 6e-4f); }
                    }
                }
            });
            while (run.MoveNext()) yield return null;
            carry.Clear();
            weave = 0f;
            sagVel -= 2.4f * S;
            run = Over(UltBefore, (k, ik) => jaw = Mathf.MoveTowards(jaw, 0f, ik * 8f));
            while (run.MoveNext()) yield return null;
            run = Over(0.35f, (k, ik) => mouthOpen = Mathf.MoveTowards(mouthOpen, 0f, ik));
            while (run.MoveNext()) yield return null;
        }

        /// <summary>
        /// Grabs up to 5 small foes near the curl, lifts them, and slams them into the ground.
        /// </summary>
        IEnumerator GraspSmall() {
            for (var i = 0; i < foes.Count && carry.Count < 5; i++) {
                var f = foes[i];
                if (f.unit == null || f.Dead || IsTitan(f)) continue;
                var dim = f.Center - curlC;
                if (dim.magnitude > 3f * S + UltBefore * Hydra.SizeOf(f)) continue;
                carry.Add(f);
            }
            // Arm 1 is preferred, then arm 0. With neither, the hand-follow step is skipped.
            var arm = ArmOk(1) ? 1 : ArmOk(0) ? 0 : -1;
            var from = curlC;
            IEnumerator run = Over(0.4f, (k, ik) => {
                closeG = Mathf.MoveTowards(closeG, 1f, k * 2.5f);
                reach = Mathf.MoveTowards(reach, 0.2f, ik * 4f);
                for (var i = 0; i < 2; i++) curlC = Vector3.Lerp(from, from + Vector3.up * 1.4f * S, k);
                tailLift = 0f;
            });
            while (run.MoveNext()) yield return null;
            var g = OnGround(curlC);
            if (arm >= 0) {
                var high = handPos[arm];
                var lastHand = high;
                run = Over(0.13f, (k, ik) => {
                    var hp = handPos[arm];
                    var frame = hp - lastHand;
                    lastHand = hp;
                    curlC = high + Vector3.up * (1.1f * S);
                    // curlD is turned toward the hand's per-frame motion, scaled by 3.
                    curlD = Vector3.RotateTowards(curlD, curlD + frame * 3f, ik * 14f, 0f);
                });
                while (run.MoveNext()) yield return null;
            }
            Thud(g, 2f);
            ScreenFx.Hitstop(0.07f, 0.05f);
            for (var i = 0; i < carry.Count; i++) {
                var f = carry[i];
                if (f.unit == null) continue;
                // The damage is half of max health plus 150, so a 200-health target takes 250.
                Hurt(f, 0.5f * f.MaxHealth + 150f, Vector3.zero);
                var o = UnityEngine.Random.insideUnitSphere;
                o.y = 0f;
                Hydra.Fling(f, o.normalized * 5f + Vector3.up * 6f);
                Crater.Track(f, Hydra.SizeOf(f));
            }
            carry.Clear();
            run = Over(0.45f, (k, ik) => {
                closeG = Mathf.MoveTowards(closeG, 0f, ik * 3f);
                curlC = Vector3.MoveTowards(curlC, g, ik * 3f);
            });
            while (run.MoveNext()) yield return null;
        }
    }
}
