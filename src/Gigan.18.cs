using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private IEnumerator Streak(UnitRef t)
        {
            var pOff = Root;
            var pNow = Where(t);
            float pReach = Size(t);

            float chirality = Random.value < .5f ? -1 : 1;
            Vector3 fwd = Flat(pNow - pOff), across = Vector3.Cross(Vector3.up, fwd) * chirality;
            // The flight height is the target's height above ground minus 4*S, but never below
            // 1.5*S. With S=1, a target 10 up gives 6, and a grounded target gives 1.5.
            float hover = Mathf.Max(1.5f * S, pNow.y - GroundAt(pNow) - 4 * S);
            Vector3 fixP = new Vector3(pNow.x, GroundAt(pNow) + hover, pNow.z);
            Vector3 intake = Past(pOff, fixP, pReach + Random.Range(26, 36f) * S) + across * (10 * S);
            intake.y = GroundAt(intake) + 2.5f * S;
            Vector3 launchP = pOff + fwd * (Hydra.Flat(pNow, pOff) * .35f) + across * (14 * S) + Vector3.up * (3 * S);
            Vector3 flyby = fixP - fwd * (pReach + 10 * S) + across * (4 * S);
            // Slash time scales with the distance to the intake point over 130*S, clamped to .32
            // to .85. With S=1, a distance of 65 gives .5.
            float slash = Mathf.Clamp((intake - pOff).magnitude / (130 * S), .32f, .85f);

            Launch(pOff, fwd);
            bool cut = false;
            // Cleared before the flight so CutTo only collects units hit on this pass.
            ultStruck.Clear();
            int arm = chirality > 0 ? 0 : 1;
            yield return Fly(pOff, launchP, flyby, intake, slash, t, false, (xx, yy) =>
            {
                // The hit runs once, on the first frame at or past the halfway point of the
                // flight. The cut flag blocks repeats.
                if (cut || xx < .5f) return;
                cut = true;
                CutTo(t, ultStruck, 999f, 1.8f);
                ResolveGrasp(t);
                // The arm used for the pass comes from the random side. If it differs from the arm
                // currently shown, lefty flips and the swap runs as its own coroutine so the
                // flight is not held up.
                if (arm != (lefty ? 1 : 0))
                {
                    lefty = !lefty;
                    StartCoroutine(Swap(arm == 0));
                }
            });
            StopTrails();
            yield return Brake(.18f, t);
        }

        private IEnumerator Swap(bool toSaw)
        {
            if (toSaw) calls.Play(KaijuCue.GiganSaw, C, 1, .9f);
            // The cue above plays even with no saw skin. Without one, none of the swap state
            // (lastSwap, headBusy, sawOut) changes.
            if (sawSkin == null) yield break;
            lastSwap = Time.time;
            headBusy = true;
            SwapCleanup();
            var olds = swapOld; var news = swapNew;
            try
            {
                for (int x = 0; x < 2; x++)
                {
                    int wrist = x == 0 ? 9 : ForearmR;
                    // When blade goes to saw it's the blade that comes off, and vice versa.
                    if (toSaw ? !bladeGone[x] : !sawGone[x])
                        olds.AddRange(toSaw ? Fragments(skin, 110 + x, wrist, 5) : Fragments(sawSkin, 112 + x, wrist, 7));
                    // New pieces are made only for arms whose incoming weapon is not gone.
                    if (toSaw ? !sawGone[x] : !bladeGone[x])
                        news.AddRange(toSaw ? Fragments(sawSkin, 112 + x, wrist, 7) : Fragments(skin, 110 + x, wrist, 5));
                }
                // New pieces stay hidden while the old ones scatter.
                foreach (var f in news) f.t.gameObject.SetActive(false);
                assembling = true;
                yield return Over(.4f, (xx, yy) =>
                {
                    float p = Curve.EO2(xx);
                    foreach (var f in olds)
                    {
                        f.pos += f.dir * f.v * p * Dur(Time.deltaTime);
                        // Scatter speed decays by 3*dt each frame, so pieces slow to a drift.
                        f.v *= 1 - 3 * Dur(Time.deltaTime);
                        f.t.localPosition = f.pos;
                        f.t.localRotation = Quaternion.Euler(f.rot + f.spin * p * Dur(Time.deltaTime));
                        f.t.localScale = Vector3.Lerp(Vector3.one, Vector3.one * .05f, p);
                    }
                });
                yield return Over(.7f, (xx, yy) =>
                {
                    float p = Curve.EI2(xx);
                    foreach (var f in news)
                    {
                        f.t.localPosition = Vector3.Lerp(f.pos, new Vector3(0, Wrist, 0), p);
                        f.t.localScale = Vector3.one * Mathf.Lerp(.15f, 1, p);
                    }
                });
                Gigan.KillFrags(olds);
                // sawOut flips only after the old pieces are killed and before the new ones are
                // shown.
                sawOut = toSaw;
                for (int k = 0; k < news.Count; k++)
                {
                    news[k].t.gameObject.SetActive(true);
                    news[k].t.localScale = Vector3.one * .15f;
                    news[k].t.localPosition = new Vector3(0, Wrist, 0);
                }
                // A fragment locks once it is within 0.01 units and 1 degree of its rest pose.
                // From then on it is mounted to its bone each frame instead of easing.
                bool[] locked = new bool[news.Count];
                yield return Over(.9f, (xx, yy) =>
                {
                    float p = Curve.EO2(xx);
                    for (int k = 0; k < news.Count; k++)
                    {
                        var tt = news[k].t;
                        if (tt == null) continue;
                        if (!locked[k])
                        {
                            tt.localPosition = Vector3.Lerp(tt.localPosition, news[k].pos, 3 * Dur(Time.deltaTime));
                            tt.localRotation = Quaternion.Slerp(tt.localRotation, Quaternion.Euler(news[k].rot),
                                3 * Dur(Time.deltaTime));
                            if ((tt.localPosition - news[k].pos).sqrMagnitude < 1e-4f &&
                                Quaternion.Angle(tt.localRotation, Quaternion.Euler(news[k].rot)) < 1f) locked[k] = true;
                        }
                        if (locked[k])
                        {
                            Vector3 aim, swing;
                            PartSpec[] specs;
                            GetPose(out aim, out swing, out specs);
                            MountOnBone(tt, specs[8 + k].bone, aim, swing);
                        }
                        tt.localScale = Vector3.Lerp(tt.localScale, Vector3.one, p);
                    }
                });
            }
            finally { Gigan.KillFrags(olds); Gigan.KillFrags(news); assembling = false; }
            // sawSince is only stamped when the saw comes out.
            if (toSaw) sawSince = Time.time;
            striking = true;
            yield return Over(.5f, (xx, yy) =>
            {
                float yaw = starYaw + Time.time * GiTune.ExecutorSpin;
                GetPose(out var aim, out _, out var specs);
                var a0 = aim + Quaternion.Euler(0, yaw, 0) * new Vector3(0, .6f, 0);
                // The two arms sit on opposite sides of the spin, 180 degrees apart.
                var a1 = aim + Quaternion.Euler(0, yaw + 180, 0) * new Vector3(0, .6f, 0);
                arms[8].transform.localPosition = Vector3.Lerp(arms[8].transform.localPosition, a0, 30 * Dur(Time.deltaTime));
                arms[9].transform.localPosition = Vector3.Lerp(arms[9].transform.localPosition, a1, 30 * Dur(Time.deltaTime));
                arms[8].transform.localRotation = Quaternion.Slerp(arms[8].transform.localRotation,
                    Quaternion.Euler(aim + new Vector3(0, yaw, 0)), 30 * Dur(Time.deltaTime));
                arms[9].transform.localRotation = Quaternion.Slerp(arms[9].transform.localRotation,
                    Quaternion.Euler(aim + new Vector3(0, yaw + 180, 0)), 30 * Dur(Time.deltaTime));
                MountFor(arms[8], specs[8]); MountFor(arms[9], specs[9]);
            });
            striking = false;
            laughK = 0;
        }

        /// <summary>kind 4 swings both hands.</summary>
        private IEnumerator Swipe(UnitRef t, int side, int kind, bool last)
        {
            calls.Play(KaijuCue.SwordSwing, C, .25f, .9f);
            calls.Play(KaijuCue.GiganGrunt, C, 2.2f, .8f);
            float sg = side == 0 ? -1 : 1;
            // Kind 4 uses fixed angles, so the side only picks the lead hand.
            bool both = kind == 4;
            float a0 = 0, a1 = 0, h0 = 0, h1 = 0, r0 = 4.5f, r1 = 6.5f;
            switch (kind)
            {
                case 0: a0 = sg * 105; a1 = -sg * 70; h0 = .4f; h1 = -.2f; break;
                case 1: a0 = sg * 75; a1 = -sg * 45; h0 = 3.4f; h1 = -2.8f; break;
                case 2: a0 = sg * 60; a1 = -sg * 35; h0 = -3; h1 = 3.2f; break;
                case 3: a0 = sg * 25; a1 = sg * 4; h0 = .6f; h1 = .4f; r0 = 1.6f; r1 = 8.2f; break;
                case 4: a0 = -40; a1 = 95; h0 = 1.2f; h1 = .4f; r0 = 3.5f; r1 = 6.5f; break;
            }
            struck.Clear();
            // Only non-titan units with a live unit take the low path.
            bool low = t.unit != null && !IsTitan(t);
            float lowK = low ? Mathf.Clamp01(-Low(t) / 6f) : 0;
            if (low)
            {
                // Reach tracks the target's flat distance in S units plus .5, clamped to 3.5 to 8.
                // With S=1, 5 away gives 5.5 and 10 away gives 8.
                r1 = Mathf.Clamp(Hydra.Flat(t.Center, C) / S + .5f, 3.5f, 8);
                // On low targets, kind 2 swings downward instead of rising.
                if (kind == 2) { h0 = 3; h1 = -2f; }
            }
            int off = 1 - side;
            yield return Over(Dur(.24f), (x, y) =>
            {
                float e = Curve.EO2(x), a = Mathf.Lerp(a0, a1, e) * Mathf.Deg2Rad;
                if (bodyLeft != null)
                {
                    bodyLeft.localRotation = bodyLeftRot *
                        Quaternion.AngleAxis(Mathf.Lerp(0, GiTune.BodyLean, e), HardAxisL);
                    bodyRight.localRotation = bodyRightRot;
                }
                SetHand(side, h1, side < forearm.Length ? forearm[side].position : BladeTip(side));
                if (both) SetHand(off, h1, off < forearm.Length ? forearm[off].position : BladeTip(off));
                foreach (var s in struck)
                    if (!(t.kind == UnitRef.Kind.Kaiju && t.kaiju == null))
                    {
                        MorphHit(s);
                        if (s.limb.Bleeds) s.limb.OpenTo(1);
                    }
            });
            striking = true;
            parryUntil = Time.time + Dur(.4f);
            TrailOn(side);
            if (both) TrailOn(1 - side);
            Fx.Star(BladeTip(side), 2f * S, Color.white, .08f);
            bool landed = false; float grind = 0;
            float stepped = 0;
            // Strike time is .11 for kind 3 and .14 otherwise, times 1.6 with the saw out. For
            // example, kind 0 with the saw gives .224 before Dur.
            yield return Over(Dur(kind == 3 ? .11f : .14f) * (sawOut ? 1.6f : 1), (x, y) =>
            {
                DriveArm(side, a0, a1, x, y, hardH0: h0, hardH1: h1);
                if (both) DriveArm(off, a0, a1, x, y, -1, hardH0: h0, hardH1: h1);
                for (int ii = 0; ii < struck.Count; ii++)
                {
                    var s = struck[ii];
                    if (s.t.kind == UnitRef.Kind.Kaiju && s.t.kaiju == null) continue;
                    MorphHit(s);
                }
                // The .002 slack lets a frame that lands just short of the cut point still count.
                // These checks are not gated by landed, so they run on every frame past the
                // threshold.
                if (!low && x >= cutAt(1 - side) - .002f)
                {
                    landed = true;
                    Fx3D.Sparks(BladeTip(side), Vector3.down, 4, 6, GiPal.Spark, GiPal.SparkCrimson, .04f);
                    ScreenFx.Impact(WorldRig.Chest(t), Element.Steel, .55f, true, null, .55f);
                }
                if (!low && x >= cutAt(side) - .002f && struck.Count > 0)
                {
                    landed = true;
                    CutTo(t, struck, h0, alt ? .5f : 1.15f);
                    ResolveGrasp(t);
                }
                // Low targets are cut at height 999. The cut fires once the swing has landed or
                // passes the off hand's cut point, and only if something was struck.
                if (low && struck.Count > 0 && (landed || x >= cutAt(1 - side) - .002f))
                {
                    landed = true;
                    CutTo(t, struck, 999f, alt ? .6f : 1.2f);
                    ResolveGrasp(t);
                }
                if (low && limb != null)
                {
                    var stump = limb.pivot.position;
                    if (!JointHalt.End(CutContact.Entry(ref grind, .72f), Hydra.Flat(GiPal.TipWorld[side] - t.Center, stump.Flat())))
                    {
                        Vector3 bn = GiPal.TipWorld[side] - t.Center, bf = GiPal.BackW[side] - t.Center;
                        // The cut offset is half the tip-plus-back offset minus refSep, in the
                        // limb's local space. It is clamped to .45*S so the cut stays near the
                        // stump.
                        Vector3 half3 = (Quaternion.Inverse(limb.baseRot) * (bn + bf - limb.refSep)) * .5f;
                        half3 = Vector3.ClampMagnitude(half3, .45f * S);
                        JointHalt.Cut(limb, half3,
                            Matrix4x4.TRS(stump + limb.baseRot * half3, limb.baseRot, new Vector3(limb.axisL, limb.axisW, limb.axisT) * .85f));
                    }
                }
            });
            yield return Over(Dur(last ? .36f : .12f), (x, y) =>
            {
                var hold = new Quaternion(0.43893405f, -7.3885078e-09f, -5.3385268e-08f, 0.89848435f);
                float morph = 1 - Curve.EO2(x);
                // Hold stays at 0 for the first 60% of recovery, then eases in over the last 40%.
                // At x=.8 it is EI2(.5).
                float holdK = x < .6f ? 0 : Curve.EI2((x - .6f) / .4f);
                PartSpec[] specs;
                Pose(hold, Vector3.Lerp(BentHilt(side), HiltMount(side), holdK), Vector3.Lerp(BentTip(side), TipMount(side), holdK), morph, out specs);
                if (both) Holster(off);
                if (sawLa != null)
                    sawLa.localScale = new Vector3(sg > 0 ? .05f : 0, 0, 0);
                brace = Mathf.Lerp(brace, 0, 5 * Dur(Time.deltaTime));
                // Heads are only remounted when the right side (side 0) swings.
                if (side == 0 && (sawRa != null || sawLa != null || bladeRa != null || bladeLa != null))
                    MountHeads(specs, side, bladeRa, bladeLa, sawRa, sawLa);
            });
            if (last && !both && !sawOut)
                Fx3D.Sparks(BladeTip(side), Vector3.down, 3, 4, GiPal.Blood, GiPal.BloodDark, .04f);
            // Two-handed swings keep their trails here.
            if (!both) { if (trail[side] != null) { trail[side].Release(); trail[side] = null; } }
            striking = false;
        }

        private IEnumerator TailGrapple(UnitRef t)
        {
            // These are set before the May check, so a refused grapple still counts as used and
            // leaves the head busy.
            lastGrapple = Time.time;
            headBusy = true;
            if (!Combat.May(t)) yield break;
            Combat.Bind(t, Combat.Kind.Wrestle);
            float chir = Random.value < .5f ? -1 : 1;
            Vector3 against = Flat(Foot(t) - pos);
            // The monster turns 120 degrees off the line to the target, toward the random side.
            float yaw0 = yaw, yawSide = Mathf.Atan2(against.x, against.z) * Mathf.Rad2Deg + chir * 120;
            yield return Over(.4f, (x, y) =>
            {
                tailGripK = Mathf.Lerp(0, GiTune.TailClose, Curve.EO2(x));
                yaw = Mathf.LerpAngle(yaw0, yawSide, Curve.EO2(x));
            });
            if (t.unit == null || t.Dead) { tailGripK = 0; yield break; }

            var limb = LimbOf(t, chir);
            Fx3D.Sparks(limb, Vector3.up, 8, 8, Color.white, GiPal.CrimsonHot, .04f);
            Smack(limb, -against, 0.8f, t);

            bool bid = Bid(t);
            bool won = Wins(t);
            float pull = 0;
            yield return Over(1.3f, (x, y) =>
            {
                float k = Curve.EO2(x);
                tailGripK = Mathf.Lerp(GiTune.TailClose, GiTune.TailOpen, k);
                yaw = Mathf.LerpAngle(yawSide, yawSide + chir * 30, k);
                GrippedPole(t, k);
                // Pull accumulates one TailPullIn per frame while it is not negative. With a bid,
                // the pull hands over to Recall once it passes 2.1 steps (the third frame), and
                // setting it to -1 stops any further pulling.
                if (pull >= 0) { KaijuOps.PullIn(t, GiTune.TailPullIn, pos, Gigan.Flat(Gigan.Foot(t) - pos)); pull += GiTune.TailPullIn; }
                if (bid && (pull < 0 || pull > GiTune.TailPullIn * 2.1f))
                {
                    Unbid(t);
                    Recall(t, GiTune.TailRecallSpeed, TailTip, GiTune.TailRecallCarry, chir);
                    pull = -1;
                }
            });
            if (bid) Unbid(t);
            if (t.unit == null || t.Dead) { tailGripK = 0; yield break; }

            if (won)
            {
                KaijuMusic.Moment(u, false);
                bool held0 = Take(t);
                Vector3 c0 = Gigan.Aim(t), pivot = pos;
                float yawA = yaw, r0 = Hydra.Flat(c0, pivot), a0 = Mathf.Atan2(c0.x - pivot.x, c0.z - pivot.z) * Mathf.Rad2Deg,
                      swing = -chir * 160;
                Vector3 landAt = pivot;
                yield return Over(.7f, (x, y) =>
                {
                    if (held0)
                    {
                        Vector3 rd = t.Center;
                        // A NaN center is ignored and the last good point is kept.
                        if (!float.IsNaN(rd.x)) c0 = rd;
                        Vector3 aim = Gigan.Aim(t);
                        if (aim != c0)
                        {
                            Vector3 d = Flat(aim - pivot);
                            // The direction is only used past .1 so a near-zero vector is never
                            // divided by.
                            if (d.magnitude > 0.1f)
                                c0 = new Vector3(pivot.x + d.x / d.magnitude * r0, c0.y, pivot.z + d.z / d.magnitude * r0);
                        }
                        r0 = Mathf.Lerp(r0, GiTune.YankArm, YankRise(x));
                    }
                    float m = Curve.EO2(x), a = Mathf.Atan2(c0.x - pivot.x, c0.z - pivot.z) * Mathf.Rad2Deg;
                    yaw = Mathf.LerpAngle(yawA, a + swing, m);
                    float c = Mathf.Cos(a * Mathf.Deg2Rad), s = Mathf.Sin(a * Mathf.Deg2Rad);
                    if (held0)
                    {
                        Place(t, new Vector3(pivot.x + s * r0, c0.y, pivot.z + c * r0));
                    }
                    else
                    {
                        // Bosses use a different floor distance than other units.
                        float r = t.kind == UnitRef.Kind.Boss ? GiTune.TailYankReach : GiTune.TailYankRoll;
                        Floor(t, Gigan.Flat(Gigan.Foot(t) - pos), r);
                    }
                    tailGripK = Mathf.Lerp(GiTune.TailOpen, 0, x);
                });
                Vector3 ground = OnGround(landAt);
                Thud(ground, 3.6f);
                Fx3D.DustBlast(ground, 8 * S * Titans.Smoke);
                Fx.Debris(ground + Vector3.up, ShinR, 14);
                ScreenFx.Impact(ground, Element.Steel, 1.2f, true, null, .8f);
                Share(t, .15f);
                if (held0)
                    Let(t, Gigan.Flat(landAt - pivot) * 6, true);
                else
                    Floor(t, Gigan.Flat(Gigan.Foot(t) - pos), 8f);
                // The held unit sinks 50*S straight down over .4s.
                yield return Over(.4f, (x, y) => { Place(t, t.Center + Vector3.down * (50 * S) * Curve.EI2(x)); });
                tailGripK = 0;
                yield return Laugh(.9f, ground);
                yield break;
            }

            Vector3 dragTo = Gigan.Foot(t) - Gigan.Flat(Gigan.Foot(t) - pos) * (KaijuOps.Girth(t) + 4 * S);
            Vector3 from = pos;
            yield return Over(.5f, (x, y) =>
            {
                float k = Curve.EO2(x);
                tailGripK = Mathf.Lerp(GiTune.TailOpen, GiTune.LetGoClosed, k);
                // The lift starts at the foot, with a raise of up to 200*S that shrinks to zero by
                // the end. Facing is kept only for the first half.
                Place(t, Vector3.Lerp(Gigan.Foot(t), Gigan.Aim(t) + Vector3.up * (1 - k) * 200 * S, k),
                    keepFacing: k < .5f);
            });
            tailGripK = 0;
            // If the target is gone after the release, the monster is not thrown.
            if (t.unit == null || t.Dead) yield break;
            var away = Gigan.Flat(pos - Gigan.Foot(t));
            Smack(C, away, 2, null);
            ScreenFx.Impact(C, Element.Steel, 1.2f, true, null, .8f);
            LoseShare(.15f);
            yield return Thrown(pos + away * (14 * S), 4 * S, .5f, Gigan.Aim(t));
            yield return Down(away, .9f);
        }
    }
}
