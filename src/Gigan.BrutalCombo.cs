/*
 * Two attack coroutines for Gigan, each a chain of timed phases run through Over, whose delegates
 * receive a phase fraction q and a step h and write pose fields such as crouch, lean, armAim and
 * armW. BrutalCombo carries one ShinKickMove through all its phases, filling its leg, side, shin
 * and slam fields only as each becomes known, and ends in either a face kick or a double-blade
 * slam depending on Wins. CableGrind reels the units near the target toward the mouth one arm at a
 * time, chews, then throws and hurts them, using CableTogethered to cap each cable at 40*S and
 * Bend to place the hands.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {

internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {

    /// <summary>
    /// Records lastCombo and sets headBusy before the first yield. A missing or dead target ends
    /// the coroutine after the approach and again after the retract. The shin kick always deals
    /// Dmg(120) once the kick phase finishes, and only the branch after it depends on Wins(t).
    /// </summary>
    IEnumerator BrutalCombo(UnitRef t) {
        calls.Play(KaijuCue.GiganRoar, C, 3f, 0.9f);
        lastCombo = Time.time;
        headBusy = true;
        // Close in, chamber and drive a foot into the shin, then either the jumping kick to the
        // face or both blades raised and hammered down: the combo's shared state.
        var sk = new ShinKickMove { self = this, t = t };
        // The approach runs a fixed 0.3 rather than going through Dur. The arms hang out and down
        // at ±2.4*S, and blade roll wobbles with sin(12q) while fading to zero at q = 1.
        yield return Over(0.3f, delegate (float q, float h) {
            sk.Approach(q, h);
            crouch = (0.4f * (1f - q));
            lean = Mathf.Lerp(10f, -4f, q);
            headTilt = 14f * q;
            laughK = Fx.SS(0.2f, 0.4f, q) * 0.8f;
            visorK = 1f - 0.6f * q;
            for (int i = 0; i < 2; i++) {
                float sg = i == 0 ? -1f : 1f;
                armAim[i] = Shoulder(i) + (right * (sg * 2.4f) - Vector3.up * 3.2f + fwd * 0.6f) * S;
                armW[i] = 0.6f;
                bladeRoll[i] = sg * 25f * Mathf.Sin(q * 12f) * (1f - q);
                // On each call, each usable blade has an even chance of drawing a hot streak with
                // steam, both shrinking with 1 - q.
                if (WeaponOk(i) && Random.value < 0.5f) {
                    Glyphs.Line(Wristpos(i), BladeTip(i), 0.18f * S * (1f - q), Pal.A(GiPal.CrimsonHot, 0.8f * (1f - q)), 0f, true);
                    Fx3D.Steam(BladeTip(i), 1, 0.6f * S);
                }
            }
        });
        if (t.unit == null || t.Dead) { yield break; }
        // The shin point sits 0.4 girth toward the kicking side of the target's foot and 0.3 girth
        // back along our facing, snapped to the ground and raised 2.5*S. For a girth of 10, that
        // is 4 sideways and 3 back before the lift.
        int leg = Random.Range(0, 2); float sg2 = leg == 0 ? -1f : 1f;
        Vector3 shin = OnGround(Foot(t) + right * (sg2 * KaijuOps.Girth(t) * 0.4f) - fwd * (KaijuOps.Girth(t) * 0.3f)) + Vector3.up * (2.5f * S);
        // Chamber and the later calls are the first to see these fields; Approach ran with their
        // defaults.
        sk.leg = leg; sk.sg = sg2; sk.shin = shin;
        yield return Over(Dur(0.2f), delegate (float q, float h) {
            sk.Chamber(q, h);
            crouch = (0.95f); lean = (30f); visorK = (1f);
            for (int i = 0; i < 2; i++) {
                float sg = i == 0 ? -1f : 1f;
                armAim[i] = Shoulder(i) + (right * (sg * 4f) + Vector3.down * 1.2f) * S;
                armW[i] = 1f;
            }
            Glyphs.Line(shin + Vector3.up * 0.4f, Foot(t) + Vector3.up * 0.4f, 0.12f * S, Pal.A(Color.white, 0.9f));
        });
        yield return Over(Dur(0.12f), delegate (float q, float h) {
            sk.Kick(q, h);
            // Pitch eases from 50 to 0 over the first 70% of the kick and holds at 0 after that.
            pitch = (Mathf.Lerp(50f, 0f, Fx.SS(0f, 0.7f, q)));
            roll = 0f;
            crouch = 0.95f; lean = 30f;
            for (int i = 0; i < 2; i++) {
                float sg = i == 0 ? -1f : 1f;
                armAim[i] = Shoulder(i) + (right * (sg * 4f) + Vector3.down * 1.2f) * S;
                armW[i] = 1f; bladeRoll[i] = sg * 85f; footW[i] = 0f;
            }
            if (Random.value < 0.8f) Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2.2f * S * Titans.Smoke);
        });
        // Smack pushes the shin back across the target, against its sideways offset. If Bid
        // succeeds, the target is not reeled, and every later path releases it: the dead-target
        // exit, the face kick and the slam branch each call Unbid.
        Smack(shin, -right * sg2, 1.4f, null);
        Hurt(t, Dmg(120f), Vector3.zero);
        bool bid = Bid(t);
        sk.bid = bid;
        if (!bid) ReelThem(t, Flat(Foot(t) - pos));
        yield return Over(0.25f, delegate (float q, float h) {
            sk.Retract(q, h);
            crouch = 0.95f; lean = 30f; visorK = 1f;
            for (int i = 0; i < 2; i++) {
                float sg = i == 0 ? -1f : 1f;
                armAim[i] = Shoulder(i) + (right * (sg * 4f) + Vector3.down * 1.2f) * S; armW[i] = 1f;
            }
        });
        if (t.unit == null || t.Dead) { if (bid) Unbid(t); yield break; }
        // On a win, the other leg (1 - leg) jumps for the face. It aims at the head point when the
        // target has a beast, otherwise 0.6 girth above Aim(t), and lower at 0.5 girth while the
        // bid holds. start keeps the take-off spot for the knockdown direction.
        if (Wins(t)) {
            KaijuMusic.Moment(u, false);
            int k = 1 - leg; Vector3 face = t.beast != null ? t.beast.HeadPoint : Aim(t) + Vector3.up * (KaijuOps.Girth(t) * 0.6f);
            if (bid) face = Aim(t) + Vector3.up * (0.5f * KaijuOps.Girth(t));
            Vector3 start = pos;
            var fk = new FaceKickMove { kick = sk, k = k, face = face };
            yield return Over(Dur(0.3f), delegate (float q, float h) {
                fk.Leap(q, h);
                crouch = (0.25f * (1f - q)); lean = Mathf.Lerp(6f, -16f, q); visorK = Mathf.Max(visorK, q);
                headLook = HeadPos + Flat(face - HeadPos) * (10f * S) + Vector3.up * (8f * S * q);
                for (int i = 0; i < 2; i++) {
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -4.4f : 4.4f) + Vector3.up * 0.8f + fwd * 0.8f) * S;
                    armW[i] = q;
                    bladeRoll[i] = 60f * q;
                }
                // Past 60% of the leap, about three calls in ten shake the screen and send a ring
                // out from the mouth.
                if (q > 0.6f && Random.value < 0.3f) {
                    ScreenFx.Shake(0.5f, 0.1f);
                    Fx.Ring(Mouth, Fx.Rot(headDir, Vector3.up), 0.6f * S, 7f * S, 0.3f, Pal.A(Color.white, 0.3f), false, true);
                }
            });
            // The bid is freed before the face hit, so Smack, Share and Floor all come after the
            // release. Floor knocks the target down along the line from the take-off spot to its
            // foot, with strength 8.
            if (bid) Unbid(t);
            Smack(face, fwd + Vector3.up * 0.4f, 2.2f, t);
            ScreenFx.Impact(face, Element.Steel, 1.3f, true, GiPal.Crimson, 1f);
            Share(t, 0.1f);
            Floor(t, Flat(Foot(t) - start), 8f);
            // Land fades the arm weight to 0 and points the hands at the ground 2*S behind the
            // shoulders. The lean runs from -20 through 4 at q = 0.5 and back to about 0.
            yield return Over(0.35f, delegate (float q, float h) {
                fk.Land(q, h);
                crouch = (1f - 0.7f * q);
                for (int i = 0; i < 2; i++) {
                    armW[i] = (1f - q); armAim[i] = (OnGround(Shoulder(i) - fwd * (2f * S)) + Vector3.up * (0.6f * S));
                }
                headLook = HeadPos + fwd * (10f * S);
                crouch = 1f;
                lean = -20f * (1f - q) + 14f * Mathf.Sin(q * 3.14159f);
            });
            lift = 0f;
            Thud(pos, 1.2f);
            yield return Laugh(1f, Aim(t));
            yield break;
        }
        if (bid) Unbid(t);
        // In the losing branch, the raise fades with a = exp(-3.12q). a is 1 at q = 0, about 0.21
        // at 0.5 and 0.044 at 1, so crouch, jaw and arm weight die away while the lean swings with
        // cos(11q).
        yield return Over(0.6f, delegate (float q, float h) {
            sk.Raise(q, h);
            float a = Mathf.Exp(-2.6f * q * 1.2f);
            crouch = (0.7f * a);
            lean = -16f * a * Mathf.Cos(q * 11f);
            jawWant = 0.7f * a;
            for (int i = 0; i < 2; i++) {
                armW[i] = 0.8f * a;
                armAim[i] = Shoulder(i) + (right * (i == 0 ? -3f : 3f) + Vector3.up * Mathf.Sin(q * 12f + i)) * S;
            }
        });
        roarK = 0f;
        // The slam point is one target girth plus 4*S ahead of us, on the ground. If the target
        // still exists, it is sidestepped along up × fwd, which is our right, before the blades
        // fall.
        Vector3 slam = OnGround(pos + fwd * (KaijuOps.Girth(t) + 4f * S));
        if (t.unit != null) {
            Sidestep(t, Vector3.Cross(Vector3.up, fwd));
        }
        sk.slam = slam;
        // With a = q², the lift starts slow and closes fast. At q = 0.5 Gigan has covered a
        // quarter of the way to a point 13*S above and 1*S right of the slam.
        yield return Over(Dur(0.14f), delegate (float q, float h) {
            sk.Hammer(q, h);
            float a = q * q;
            SetAir(Vector3.Lerp(pos, slam + Vector3.up * (13f * S) + right * (1f * S), a));
            visorK = Random.value < 0.5f ? 0.1f : 1f;
            for (int i = 0; i < 2; i++) {
                float sg = i == 0 ? -1f : 1f;
                armAim[i] = Shoulder(i) + (right * (sg * 5f) - Vector3.up * 0.8f) * S; armW[i] = 0.9f;
            }
        });
        // The effects and SmallHit (radius 9*S) fire at the slam point whether or not the target
        // remains; only Share checks that it exists and lives.
        Thud(slam, 3f);
        Fx.GroundCrack(slam, Vector3.up, 7f * S, false, false, false);
        Fx.Debris(slam + Vector3.up, 16, 14f);
        Fx3D.Sparks(slam, Vector3.up, 20, 14f, Color.white, GiPal.CrimsonHot, 0.05f);
        Fx.Ring(slam + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 18f * S, 0.4f, Pal.A(Color.white, 0.7f), true, true);
        ScreenFx.Shake(1.6f, 0.4f);
        SmallHit(slam, 9f * S, 400f, Vector3.up * 16f, 40, true);
        if (t.unit != null && !t.Dead) Share(t, 0.05f);
        // During the settle, the lean wobble at sin(18q) fades with 1 - q, and stray sparks keep
        // rising from the slam point.
        yield return Over(0.6f, delegate (float q, float h) {
            sk.Settle(q, h);
            armW[0] = 1f; armW[1] = 1f;
            crouch = (0.7f * (1f - q)); lean = 12f * (1f - q) + 10f * Mathf.Sin(q * 18f) * (1f - q);
            visorK = 1f;
            for (int i = 0; i < 2; i++) {
                float sg = i == 0 ? -1f : 1f;
                armAim[i] = Shoulder(i) + (right * (sg * 3f) + Vector3.down * 3.5f + fwd * 0.6f) * S; armW[i] = 1f;
            }
            if (Random.value < 0.4f) Fx3D.Sparks(slam + Vector3.up, Random.onUnitSphere, 2, 8f, Pal.A(Color.white, 0.5f), GiPal.CrimsonHot, 0.03f);
        });
    }

    /// <summary>
    /// Starts the saw cue and the buzz, fills scratch through SmallIn around the target's foot
    /// (radius 14*S) and copies it, so later changes to scratch leave caught alone. Cables then go
    /// out one unit at a time, all units are reeled to the mouth together, and a 1.1 chew follows
    /// before each unit still present is thrown and hurt.
    /// </summary>
    IEnumerator CableGrind(UnitRef t) {
        calls.Play(KaijuCue.GiganSaw, C, 1f, 1f);
        SmallIn(Foot(t), 14f * S, scratch, 10);
        List<UnitRef> caught = new List<UnitRef>(scratch);
        // The main target is added only while there is room under 10, so a crowded area can
        // leave it out of the grind.
        if (!caught.Contains(t) && caught.Count < 10) { caught.Add(t); }
        buzzOn = true;
        for (int i = 0; i < caught.Count; i++) {
            UnitRef o = caught[i];
            if (o.unit == null) { continue; }
            // Arms alternate by index, so with three units arm 0 casts twice. If a unit vanishes
            // mid-cast, its cable points back at Gigan's own position.
            int arm = i % 2;
            CableOn(arm, o.Center, false);
            yield return Over(0.07f, delegate (float q, float h) {
                Vector3 to = o.unit != null ? o.Center : pos;
                CableOn(arm, to, false);
                Vector3 head = Mouth, aim;
                Vector3 dir = CableTogethered(head, ref to);
                aim = Quaternion.Slerp(Quaternion.LookRotation(headDir, Vector3.up), Quaternion.LookRotation(Flat(dir), Vector3.up), Fx.SS(0.15f, 0.95f, q)).eulerAngles;
                Vector3 lateral = Vector3.Cross(Vector3.up, Flat(dir));
                // reach grows as sin(πq/2) up to 0.78*pull*S, which is 4.68*S with pull 6. The
                // hand sits ±0.44 rad off vertical, about 0.43 of reach sideways and 0.90 up. Arm
                // 0 dips and arm 1 rises by up to 7*S at mid-cast.
                float reach = 0.78f * pull[arm] * Mathf.Sin(Mathf.PI / 2f * q) * S;
                Vector3 hold = head + lateral * (Mathf.Sin(arm == 0 ? -0.44f : 0.44f) * reach) + Vector3.up * (Mathf.Cos(arm == 0 ? -0.44f : 0.44f) * reach);
                if (arm == 0) hold.y -= 7f * S * Mathf.Sin(q * 3.14159f);
                else hold.y += 7f * S * Mathf.Sin(q * 3.14159f);
                // Only the last 30% of the cast bites: (q - 0.7)/0.3 runs from 0 to 1, so the jaw
                // goes through four full sine cycles.
                float bite = q >= 0.7f ? Mathf.Sin((q - 0.7f) / 0.3f * 8f * Mathf.PI) : 0f;
                jawWant = Mathf.Max(jawWant, 0.05f + 0.95f * bite);
                armAim[arm] = hold; headLook = aim; armW[arm] = Mathf.Max(armW[arm], q);
                float pulse = (0.5f + 0.5f * Mathf.Sin(q * 19f));
                Glyphs.Line(hold, to, 0.13f * S, Color.Lerp(Pal.A(GiPal.CrimsonHot, 0.7f + 0.2f * pulse), Pal.A(Color.white, 0.9f), pulse - 0.3f), 0f, true);
                Glyphs.Ring(to, Fx.Rot(Vector3.up, Vector3.right), 0.3f * S * (1f + 0.3f * pulse), 0f, 0.07f, Pal.A(GiPal.CrimsonHot, 0.7f + 0.2f * pulse));
                if (q > 0.92f) Fx3D.Sparks(to, Vector3.up, 1, 12f, Color.white, GiPal.CrimsonHot);
            });
            if (o.unit != null) { Reeled(o, o.Center); }
        }
        // Start points are snapshotted once, so each unit lerps from a fixed spot to the mouth
        // with smoothstep easing. CableTogethered may then pull the drawn end to within 40*S of
        // the mouth.
        List<Vector3> from = new List<Vector3>();
        for (int i = 0; i < caught.Count; i++) { from.Add(caught[i].Center); }
        yield return Over(0.6f, delegate (float q, float h) {
            for (int i = 0; i < caught.Count; i++) {
                UnitRef o = caught[i]; Vector3 to = o.unit != null ? o.Center : from[i];
                float e = Fx.SS(0f, 1f, q);
                Vector3 end = Vector3.Lerp(from[i], Mouth, e);
                CableOn(i % 2, end, false);
                if (o.unit != null) { Reeled(o, end); }
                Vector3 head = Mouth; Vector3 dir = CableTogethered(head, ref end);
                // Each hand sits 1.05*pull*S along its cable, then Bend offsets it by ±stagger and
                // sags it by drag.
                armAim[i % 2] = Bend(head + dir * (1.05f * pull[i % 2] * S), Vector3.Cross(Vector3.up, Flat(dir)), (i % 2 == 0 ? -1f : 1f) * stagger, Vector3.up, drag);
                armW[i % 2] = Mathf.Max(armW[i % 2], Fx.SS(0.4f, 1f, q));
            }
            // The chance of a shake climbs from 0.2 to 0.5 across the reel.
            if (Random.value < 0.2f + 0.3f * q) {
                ScreenFx.Shake(0.3f + 0.5f * q, 0.1f);
            }
            if (Random.value < 0.3f) Fx3D.Sparks(Mouth, Random.insideUnitSphere, 2, 8f, Pal.A(Color.white, 0.7f), GiPal.CrimsonHot, 0.03f);
        });
        CablesOff();
        float tick = 0f;
        // jawWant pulses nine times over the chew as sin(18πq), clipped at zero so the jaw rests
        // at 0.25 between pulses.
        yield return Over(1.1f, delegate (float q, float h) {
            headLook = HeadPos + fwd * (10f * S) + Vector3.up * (3f * S);
            jawWant = 0.25f + 0.75f * Mathf.Max(0, Mathf.Sin(q * 9f * 2f * Mathf.PI));
            // tick keeps the remainder past 0.35, so the snaps stay evenly spaced however h is
            // split.
            tick += h;
            if (tick >= 0.35f) {
                tick -= 0.35f;
                // The jaw snaps on each grind and a spray of sparks leaves the mouth.
                jawS.v += 8f;
                Vector3 m = Mouth;
                Vector3 d = headDir + right * ((Random.value - 0.5f) * 0.25f);
                Fx3D.Sparks(m, d, 4, 20f, Color.white, GiPal.CrimsonHot, 0.04f);
            }
        });
        laughK = 0f;
        // Gigan recoils backward, then each unit still present is flung within ±50° of his facing
        // at 34 forward and 16 up. Only those still alive take Dmg(300) and bleeding.
        Kick(-fwd, 0.8f);
        for (int i = 0; i < caught.Count; i++) {
            UnitRef o = caught[i];
            if (o.unit == null) { continue; }
            Vector3 d = Quaternion.Euler(0f, Random.Range(-50f, 50f), 0f) * fwd;
            Unreel(o, d * 34f + Vector3.up * 16f);
            if (!o.Dead) {
                Hurt(o, Dmg(300f), d * 30f + Vector3.up * 14f);
                Bleeding.Inflict(o, u, o.Center, d, 0.5f, 5f);
            }
        }
        buzzT = 0.6f; buzzOn = false;
        yield return Laugh(0.8f, C + fwd * (20f * S));
    }

    // How far each hand holds out along its cable, in S; how far apart the two hands stagger, in
    // degrees; and how far a loaded cable sags the hand, in S.
    readonly float[] pull = { 6f, 6f };
    const float stagger = 18f, drag = 0.4f;

    /// <summary>
    /// The line from the mouth to a cable's end, kept within the cables' 40*S reach: an end
    /// beyond it is drawn in. Gives the unit direction from `from`, or his facing when the end
    /// sits on it.
    /// </summary>
    Vector3 CableTogethered(Vector3 from, ref Vector3 to) {
        // If to is 60*S away, len exceeds 40*S, so to moves two thirds of the way in, exactly 40*S
        // out, and the unit direction is returned. Ends within 0.001 leave to unchanged and return
        // fwd.
        Vector3 d = to - from;
        float len = d.magnitude;
        if (len < 0.001f) return fwd;
        if (len > 40f * S) { to = from + d * (40f * S / len); len = 40f * S; }
        return d / len;
    }

    /// <summary>A hand point bent off its line: pushed sideways by deg of stagger and sagged
    /// `sag` S along -up under the cable's load.</summary>
    Vector3 Bend(Vector3 p, Vector3 side, float deg, Vector3 up, float sag) {
        // With stagger 18, the sideways push is sin(18°)*2*S, about 0.62*S, and drag 0.4 lowers
        // the hand by 0.4*S. A zero side vector normalizes to zero and leaves only the sag.
        return p + side.normalized * (Mathf.Sin(deg * Mathf.Deg2Rad) * 2f * S) - up * (sag * S);
    }
}
}
