/*
 * Runs four of the Mechanoid's attacks as coroutines: a charged frost blast, a running bite that
 * gathers small foes and throws them, wire grapples that reel, swing and slam foes (or hand a
 * titan to a separate routine), and a grab-and-slam of nearby small foes. Each phase drives a
 * nested Over or Wait enumerator by hand, yielding one frame per step, so phases run strictly one
 * after another. The bite, grapple and grab share the carry list and carryAt slots. Scope objects
 * hold per-attack state that the coroutine fills in between phases for the phase callbacks to
 * read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FennoVio {
    partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
        IEnumerator FreezingBlast(UnitRef t) {
            // The timestamp is written before Spend, so it updates even when the 50-point cost
            // can't be paid and the attack ends at once.
            lastFreeze = Time.time;
            if (!Spend(50f)) yield break;
            freezeUses++;
            BladesIn();
            // headBusy is set only after a successful Spend, so the early exit leaves it
            // untouched.
            headBusy = true;
            var frost = new FrostScope { mech = this, t = t, fxT = 0f, ring = 0f };
            IEnumerator run = Over(0.45f, frost.Open);
            while (run.MoveNext()) yield return null;
            run = Over(1.25f, frost.Charge);
            while (run.MoveNext()) yield return null;
            // Direction and origin are read after the charge, so the blast fires where the mech
            // faces at release.
            var dir = fwd;
            var mo = chestFront;
            ScreenFx.Hitstop(0.12f, 0.05f);
            Fx3D.Flash(mo, MePal.FrostCore, 60f * S, 8f, 0.35f);
            Fx.Star(mo, 9f * S, Color.white, 0.18f);
            // Four rings are spaced 2.5·S apart along dir. Their two size arguments grow from 1·S
            // and 10·S at i=0 to 4·S and 28·S at i=3, and their alpha falls from 0.85 to 0.4, with
            // the colour alternating between FrostCore and Frost.
            for (var i = 0; i < 4; i++) {
                Fx.Ring(mo + dir * (i * 2.5f * S), Fx.Rot(dir, Vector3.up), (1f + i) * S,
                    (10f + 6f * i) * S, 0.28f + 0.1f * i, Pal.A(i % 2 == 0 ? MePal.FrostCore : MePal.Frost, 0.85f - 0.15f * i), true, true);
            }
            Fx.Ring(OnGround(pos) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 16f * S, 0.4f, Pal.A(Color.white, 0.6f), true, true);
            for (var i = 0; i < 10; i++) {
                Fx3D.Puff(mo + UnityEngine.Random.insideUnitSphere * (2f * S),
                    dir * UnityEngine.Random.Range(18f, 30f) + UnityEngine.Random.insideUnitSphere * 6f,
                    1.5f * S, 6f * S * Titans.Smoke + 1f, 1.1f, new Color(0.85f, 0.95f, 1f, 0.75f), new Color(0.6f, 0.75f, 0.85f, 0f), false);
            }
            ScreenFx.Shake(2f, 0.6f);
            // FrostWave runs as its own coroutine, so it travels on while this one plays recoil
            // and close.
            StartCoroutine(FrostWave(mo, dir));
            // dir is assigned only now, so Open and Charge run without it and Recoil is the first
            // phase that reads it.
            frost.dir = dir;
            run = Over(0.25f, frost.Recoil);
            while (run.MoveNext()) yield return null;
            run = Wait(0.35f);
            while (run.MoveNext()) yield return null;
            run = Over(0.6f, frost.Close);
            while (run.MoveNext()) yield return null;
            headBusy = false;
        }

        IEnumerator GatherBite(UnitRef t) {
            lastGather = Time.time;
            headBusy = true;
            // aim starts from SmallKnot of the target's foot. Every 0.4 s it is re-picked from the
            // previous aim, so the run wanders rather than heading straight in.
            var aim = SmallKnot(Foot(t), 14f * S);
            var el = 0f;
            var regrab = 0f;
            IEnumerator run = Over(0.3f, (k, ik) => {
                mouthOpen = Mathf.MoveTowards(mouthOpen, 1f, k * 4f);
                headReach = Mathf.MoveTowards(headReach, 0.7f, k);
            });
            while (run.MoveNext()) yield return null;
            // The run ends after 3.2 s, once six foes are held, or when aim is within 1.5·S and at
            // least 1.2 s have passed.
            while (el < 3.2f && carry.Count < 6) {
                var dt = Time.deltaTime;
                el += dt;
                regrab -= dt;
                if (regrab <= 0f) { regrab = 0.4f; aim = SmallKnot(aim, 16f * S); }
                Gallop(aim, 9f * S, dt);
                // sin(el·6) sweeps the look point up to 5·S to either side of a spot 7·S ahead,
                // with one full sweep in about 1.05 s.
                var snap = Mathf.Sin(el * 6f);
                headReach = 0.7f;
                mouthOpen = 1f;
                headLook = OnGround(pos + fwd * (7f * S) + right * (snap * 5f * S));
                var mw = mouthPos;
                for (var i = 0; i < foes.Count && carry.Count < 6; i++) {
                    var f = foes[i];
                    // carry.Contains keeps a foe from being taken and hurt twice.
                    if (f.unit == null || f.Dead || IsTitan(f) || carry.Contains(f)) continue;
                    // Pickup reach grows with foe size: 2.6·S plus 0.3 of Hydra.SizeOf.
                    if ((f.Center - mw).magnitude > 2.6f * S + 0.3f * Hydra.SizeOf(f)) continue;
                    carry.Add(f);
                    Hurt(f, 90f, Vector3.zero);
                    Fx.Star(mw, 1.2f * S, Color.white, 0.08f);
                }
                // Carried foes sit 0.4·S around the mouth at 60° steps, so six slots close the
                // circle.
                for (var i = 0; i < carry.Count; i++)
                    carryAt[i] = mw + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * (0.4f * S);
                if (UnityEngine.Random.value < 0.4f) Fx3D.DustPuff(OnGround(mw) + Vector3.up * 0.3f, 1.6f * S);
                if (Hydra.Flat(aim, pos) < 1.5f * S && el > 1.2f) break;
                yield return null;
            }
            // Empty-handed, the head just retracts and the attack ends.
            if (carry.Count == 0) {
                run = Over(0.4f, (k, ik) => headReach = Mathf.MoveTowards(headReach, 0f, ik * 4f));
                while (run.MoveNext()) yield return null;
                headBusy = false;
                yield break;
            }
            var throwSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // Sideways plus 0.4 forward, normalized, aims the throw about 22° ahead of straight to
            // the side.
            var fling = new MouthThrow { owner = this, sd = throwSide, throwDir = (right * throwSide + fwd * 0.4f).normalized };
            run = Over(0.4f, fling.WindUp);
            while (run.MoveNext()) yield return null;
            // throwDir is read back after WindUp, so any change the wind-up makes to it is used.
            var throwDir = fling.throwDir;
            run = Over(0.12f, fling.Fling);
            while (run.MoveNext()) yield return null;
            // carry is copied before it is cleared so that each throw gets the full thrown group.
            var taken = new List<UnitRef>(carry);
            carry.Clear();
            mouthOpen = 1f;
            for (var i = 0; i < taken.Count; i++) {
                var f = taken[i];
                if (f.unit == null || f.Dead) continue;
                Hydra.Fling(f, throwDir * UnityEngine.Random.Range(26f, 34f) + Vector3.up * UnityEngine.Random.Range(9f, 14f) + UnityEngine.Random.insideUnitSphere * 3f);
                // The throw value is 220 plus a quarter of max health, so a foe with 400 max
                // health gives 320.
                HyFall.Throw(this, f, 220f + 0.25f * f.MaxHealth, taken, 2f);
            }
            ScreenFx.Shake(0.8f, 0.2f);
            run = Over(0.4f, fling.Recover);
            while (run.MoveNext()) yield return null;
            headBusy = false;
        }

        IEnumerator GrapplingWires(UnitRef t) {
            lastWires = Time.time;
            bool titan = IsTitan(t);
            var ks = new List<int>(8);
            // ks lists usable wire slots in index order; marks[i] later pairs with slot ks[i].
            for (var k = 0; k < 8; k++) if (WireUsable(k)) ks.Add(k);
            var marks = new List<UnitRef>(8);
            if (titan) {
                // A titan needs all eight wires free and 24 energy, and all eight marks are the
                // titan itself.
                if (ks.Count < 8 || !Spend(24f)) yield break;
                for (var i = 0; i < 8; i++) marks.Add(t);
            } else {
                // Otherwise each usable wire gets one small, reachable foe within 12·S of the
                // target's foot and 30·S of the mech. Each costs 3 energy, and the search stops at
                // the first one that can't be paid.
                for (var i = 0; i < foes.Count && marks.Count < ks.Count; i++) {
                    var f = foes[i];
                    if (f.unit == null || f.Dead || IsTitan(f) || !Reachable(f)) continue;
                    if (Hydra.Flat(f.Center, Foot(t)) > 12f * S || Hydra.Flat(f.Center, pos) > 30f * S) continue;
                    if (!Spend(3f)) break;
                    marks.Add(f);
                }
            }
            var n = marks.Count;
            if (n == 0) yield break;
            BladesIn();
            var ends = new Vector3[8];
            var offs = new Vector3[8];
            var radAt = new float[8];
            for (var i = 0; i < n; i++)
                offs[i] = titan ? UnityEngine.Random.insideUnitSphere * (0.3f * Hydra.SizeOf(t)) : Vector3.zero;
            var harvest = new HarvestScope { mech = this, t = t, marks = marks, titan = titan, offs = offs, ends = ends, ks = ks, n = n };
            // The arms reach out, and the wires fly from their slots to the marks.
            IEnumerator run = Over(0.3f, harvest.Reach);
            while (run.MoveNext()) yield return null;
            Sfx.MechSound(MechCue.CableLaunch, WireFrom(ks[0]), 1f);
            run = Over(0.16f, harvest.Cast);
            while (run.MoveNext()) yield return null;
            for (var i = 0; i < n; i++) {
                // Each fired slot gets a 10 s cooldown through wireReady.
                wireReady[ks[i]] = Time.time + 10f;
                Fx3D.Sparks(ends[i], Vector3.up, 4, 7f, Color.white, MePal.Hazard, 0.04f);
            }
            ScreenFx.Shake(0.4f, 0.15f);

            // A titan hands off to WiresTitan and skips the reel, swing and slam.
            if (titan) {
                run = WiresTitan(t, ks, ends, offs);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            for (var i = 0; i < n; i++) {
                // Marks enter carry in order, so carryAt[i] matches marks[i].
                carry.Add(marks[i]);
                carryAt[i] = marks[i].Center;
                var dim = marks[i].Center - pos;
                dim.y = 0f;
                radAt[i] = Mathf.Max(6f * S, dim.magnitude);
                Hurt(marks[i], 40f, Vector3.zero);
            }
            // Reel interpolates from this snapshot of the starting positions.
            var start = new Vector3[n];
            for (var i = 0; i < n; i++) start[i] = carryAt[i];
            harvest.start = start;
            run = Over(0.24f, harvest.Reel);
            while (run.MoveNext()) yield return null;
            sagVel -= 2f * S;
            Fx3D.DustBlast(OnGround(pos), 2.2f * S);
            var throwSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            var lift = new float[n];
            // After the reel, each foe's bearing around the mech is stored in degrees (a foe
            // straight to the right gives 90), along with its flat radius, floored at 5·S, for
            // Swing.
            for (var i = 0; i < n; i++) {
                var d = carryAt[i] - pos;
                d.y = 0f;
                lift[i] = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                radAt[i] = Mathf.Max(5f * S, d.magnitude);
            }
            harvest.y0 = yaw; harvest.sd = throwSide; harvest.lift = lift; harvest.rad = radAt;
            run = Over(0.7f, harvest.Swing);
            while (run.MoveNext()) yield return null;
            var downAt = new Vector3[n];
            for (var i = 0; i < n; i++) {
                var d = carryAt[i] - pos;
                d.y = 0f;
                // The slam point keeps the foe's bearing at a distance of at least 6·S. When a foe
                // is almost on the mech, fwd is used.
                downAt[i] = OnGround(pos + (d.sqrMagnitude > 1e-4f ? d.normalized : fwd) * Mathf.Max(6f * S, d.magnitude));
                start[i] = carryAt[i];
            }
            harvest.downAt = downAt; harvest.hitDone = new bool[n]; harvest.stopped = false;
            // The slam lasts longer with more foes: eight foes give 0.36 s.
            run = Over(0.16f + 0.025f * n, harvest.Slam);
            while (run.MoveNext()) yield return null;
            carry.Clear();
            weave = 0f;
            sagVel -= 2.4f * S;
            run = Over(0.3f, harvest.Release);
            while (run.MoveNext()) yield return null;
            run = Over(0.35f, harvest.Settle);
            while (run.MoveNext()) yield return null;
        }

        IEnumerator GraspSmall() {
            // This takes up to five small foes whose distance from curlC is within 3·S plus 0.3 of
            // their size.
            for (var i = 0; i < foes.Count && carry.Count < 5; i++) {
                var f = foes[i];
                if (f.unit == null || f.Dead || IsTitan(f)) continue;
                var dim = f.Center - curlC;
                if (dim.magnitude > 3f * S + 0.3f * Hydra.SizeOf(f)) continue;
                carry.Add(f);
            }
            // Arm 1 is preferred, then arm 0. With neither, the slam animation is skipped, but the
            // thud and damage still happen.
            var arm = ArmOk(1) ? 1 : ArmOk(0) ? 0 : -1;
            var hold = new CarryMove { self = this, from = curlC, arm = arm };
            IEnumerator run = Over(0.4f, hold.Lift);
            while (run.MoveNext()) yield return null;
            var g = OnGround(curlC);
            hold.g = g;
            if (arm >= 0) {
                var high = handPos[arm];
                run = Over(0.13f, new CarrySlamMove { carry = hold, high = high, lastHand = high }.Slam);
                while (run.MoveNext()) yield return null;
            }
            Thud(g, 2f);
            ScreenFx.Hitstop(0.07f, 0.05f);
            for (var i = 0; i < carry.Count; i++) {
                var f = carry[i];
                if (f.unit == null) continue;
                // Damage is half of max health plus 150, so a foe with 200 max health takes 250.
                Hurt(f, 0.5f * f.MaxHealth + 150f, Vector3.zero);
                var o = UnityEngine.Random.insideUnitSphere;
                o.y = 0f;
                // Each foe is knocked out in a random flat direction at 5 and upward at 6.
                Hydra.Fling(f, o.normalized * 5f + Vector3.up * 6f);
                Crater.Track(f, Hydra.SizeOf(f));
            }
            carry.Clear();
            run = Over(0.45f, hold.Settle);
            while (run.MoveNext()) yield return null;
        }
    }
}
