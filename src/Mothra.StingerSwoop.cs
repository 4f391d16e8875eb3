using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        // The sting: a weaving chase in on FlyTo, then a grapple. If she loses the contest she is
        // slammed down; if she wins she clings, bites and leaves the target paralysed and slowed.
        private IEnumerator Stinger(UnitRef t)
        {
            calls.Play(KaijuCue.MothraRoar, C, 3f, 0.8f);
            lastSting = Time.time;
            headBusy = true;
            Mothra.StingScope st = new Mothra.StingScope();
            st.moth = this;
            st.t = t;
            st.g = KaijuOps.Girth(t); st.sc = KaijuOps.ScaleOf(t);
            float g = st.g, s = st.sc;
            float a = 0f;
            // A random phase keeps successive stings from weaving along the same path.
            float p = UnityEngine.Random.value * 10f;
            // The chase is capped at 2.2 seconds. If it times out she still goes on to the
            // grapple, as long as the target is alive.
            while (a < 2.2f && t.unit != null && !t.Dead)
            {
                float k = Time.deltaTime;
                a += k;
                Vector3 h = Flat(pos - Foot(t));
                Vector3 aim = Aim(t) + h * (g + 1.4f * S);
                Vector3 side = Vector3.Cross(Vector3.up, h);
                // near runs from 0 inside 6S of the aim point to 1 beyond 26S, and at 16S it is
                // 0.5. The weave and banking scale with it, so she swings wide far out and flies
                // straight in over the last stretch.
                float near = Mathf.Clamp01((((aim - T3).magnitude) - 6f * S) / (20f * S));
                Vector3 tgt = aim + side * (Mathf.Sin(a * 7f + p) * 7f * S * near)
                    + Vector3.up * (Mathf.Cos(a * 5f + p) * 3f * S * near);
                bankAdd = Mathf.Cos(a * 7f + p) * 30f * near;
                headLook = Aim(t);
                // An early break needs her to have caught the flight point and to be within about
                // 7S of the aim point, where near drops below 0.05.
                if (FlyTo(tgt, 56f * S, k, true) < 2.2f * S && near < 0.05f) break;
                if (UnityEngine.Random.value < 0.3f) Ghost(0.2f, Pal.A(MoPal.Sky, 0.3f));
                yield return null;
            }
            bankAdd = 0f;
            if (t.unit == null || t.Dead) yield break;
            // The hold is only taken when Combat.May allows it; otherwise the sting ends with no
            // grapple.
            if (!Combat.May(t)) yield break;
            Combat.Bind(t, Combat.Kind.Hold);
            bool wins = Wins(t);
            Vector3 inward = Flat(pos - Foot(t));
            IEnumerator run;
            // A lost contest throws her: the body is slammed into the ground and she goes down.
            if (!wins)
            {
                // The bid is undone before she goes down, so the target is never left bidden while
                // she lies on the ground.
                Mothra.SlamScope thrown = new Mothra.SlamScope();
                thrown.sting = st;
                thrown.bid0 = KaijuOps.Bid(t);
                if (thrown.bid0) bidden = t;
                thrown.from = T3;
                thrown.grip = Aim(t) + inward * (g + 1.5f * S) + Vector3.up * (1f * s);
                thrown.slam = OnGround(Foot(t) + inward * (g + 6f * S)) + Vector3.up * StandH;
                staying = true;
                // In to the grip, then swung over and down into the ground.
                run = Over(0.25f, thrown.gripStep ?? (thrown.gripStep = thrown.Grip));
                while (run.MoveNext()) yield return null;
                Fx.Ring(C, Fx.Rot(inward, Vector3.up), 0.5f * S, 6f * S, 0.25f, Pal.A(Color.white, 0.7f), true, true);
                run = Over(0.3f, thrown.slamStep ?? (thrown.slamStep = thrown.Slam));
                while (run.MoveNext()) yield return null;
                bool bid0 = thrown.bid0;
                if (bid0) { KaijuOps.Unbid(t); bidden = null; }
                poseOwn = false;
                staying = false;
                LoseShare(0.1f);
                ScreenFx.Impact(OnGround(pos), Element.Steel, 1.1f, true, null, 0.8f);
                // Any invulnerability window is cleared, so she can be hit while down.
                invulnUntil = 0f;
                run = Down(inward, 1.3f);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            // A phoenix already near its end is finished by the Rodan ending instead.
            if (t.phoenix != null && Health01(t) < 0.45f)
            {
                run = RodanEnding(t);
                while (run.MoveNext()) yield return null;
                yield break;
            }
            staying = true;
            // The target is bidden for the grip when it can be, otherwise hindered for as long.
            invulnUntil = Time.time + 2.6f;
            st.bid = KaijuOps.Bid(t);
            bool bid = st.bid;
            if (bid) bidden = t; else KaijuAid.Hinder(t, 2.6f);
            // The perch beside him on her side, and the grip that holds her to it (bidden, or
            // shaking him in place).
            st.perch = st.PerchPoint;
            st.cling = st.Cling;
            // Her start point is latched so the approach blends from where she was toward a perch
            // that moves with the target.
            st.lat = T3;
            run = Over(0.2f, st.approachStep ?? (st.approachStep = st.Approach));
            while (run.MoveNext()) yield return null;
            Fx3D.Sparks(C, inward, 8, 8f, Color.white, MoPal.Gold, 0.04f);
            // She clings on, the abdomen curling under and the sting sliding out.
            run = Over(0.6f, st.curlStep ?? (st.curlStep = st.Curl));
            while (run.MoveNext()) yield return null;
            if (t.unit == null || t.Dead)
            {
                poseOwn = false;
                frontFree = false;
                yield break;
            }
            run = Over(0.09f, st.stabStep ?? (st.stabStep = st.Stab));
            while (run.MoveNext()) yield return null;
            // The wound lands where she is holding him, on his arm.
            st.wound = Aim(t) - Vector3.up * (1.6f * s) + inward * (g * 0.7f);
            Vector3 wound = st.wound;
            KaijuMusic.Moment(u, false);
            Fx.Star(wound, 5f * S, MoPal.GoldHot, 0.18f);
            Fx3D.Flash(wound, MoPal.Gold, 40f * S, 6f, 0.3f);
            Fx.Ring(wound, Fx.Rot(-inward, Vector3.up), 0.4f * S, 9f * S, 0.35f, Pal.A(MoPal.Gold, 0.85f), true, true);
            ScreenFx.Hitstop(0.2f, 0.03f);
            ScreenFx.Impact(wound, Element.Still, 1.3f, true, MoPal.Gold, 1f);
            // The venom runs from the wound through him.
            run = Over(0.5f, st.venomStep ?? (st.venomStep = st.Venom));
            while (run.MoveNext()) yield return null;
            if (bid) { KaijuOps.Unbid(t); bidden = null; }
            frontFree = false;
            poseOwn = false;
            staying = false;
            flapMid = -8f;
            // Paralysis, slow and shorting only apply if the target survived the bite.
            if (t.unit != null && !t.Dead)
            {
                ShareMax(t, 0.15f);
                KaijuAid.Paralyse(t, -inward, 5f);
                KaijuStatus.Slow(t, 10f, 0.25f);
                // Silk across a machine shorts it out.
                if (KaijuAid.Machine(t))
                    Silk.Host.StartCoroutine(Shorted(t, wound - Aim(t), 5f));
            }
            // She lets go and flies out 15S and up 4S, folding the sting away.
            st.exit = T3 + inward * (15f * S) + Vector3.up * (4f * S);
            run = Over(0.6f, st.leaveStep ?? (st.leaveStep = st.Leave));
            while (run.MoveNext()) yield return null;
        }

        // A slashing pass along the target's flank: smaller units under her are cut as she goes by, a
        // titan takes one claw rake, then she breaks off low and climbs away.
        private IEnumerator SwoopSlash(UnitRef t)
        {
            lastSlash = Time.time;
            bool titan = IsTitan(t);
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            int sec = UnityEngine.Random.Range(0, 4);
            Vector3 line = Flat(Foot(t) - pos);
            Vector3 off = Vector3.Cross(Vector3.up, line) * side;
            Mothra.DashScope ds = new Mothra.DashScope();
            ds.moth = this; ds.t = t; ds.titan = titan; ds.sec = sec; ds.off = off; ds.line = line;
            // The mark follows the target: a titan's chosen section, or a small unit's body.
            ds.mark = ds.MarkPoint;
            Func<Vector3> mark = ds.mark;
            Func<Vector3> perch = () => Aim(t) - line * 0.1f + off * (KaijuOps.Girth(t) * 0.8f)
                + Vector3.up * (25f * S);
            headBusy = true;
            float a = 0f;
            bool struced = false;
            struck.Clear();
            while (a < 2.6f && t.unit != null && !t.Dead)
            {
                float k = Time.deltaTime;
                a += k;
                Vector3 p = perch();
                // She flies toward a point 6S past the perch, so she keeps going by instead of
                // stopping over it.
                float px = FlyTo(p + line * (6f * S), 58f * S, k, true);
                headLook = mark();
                frontFree = true;
                for (int j = 0; j < 2; j++)
                {
                    float jS = j == 0 ? -1f : 1f;
                    legAim[j] = joint[0] + bodyQ * (new Vector3(jS * 1.8f, 1.2f, 1.6f) * S);
                    legDir[j] = bodyQ * new Vector3(0f, 0.8f, 0.6f);
                    legW[j] = 1f;
                }
                flapRate = 2.4f; flapAmp = 34f; // a level slash-pass: she goes BY
                // pass stays positive while the perch is still ahead of her along the line. The
                // loop ends once she is 2S past it or has nearly reached her flight point.
                float pass = Vector3.Dot(p - T3, line);
                if (!titan)
                {
                    // struck was cleared at the start, so each small unit is cut at most once per
                    // pass.
                    SmallIn(T3 + Vector3.down * (2.5f * S), 4.5f * S, scratch, 16);
                    for (int z = 0; z < scratch.Count; z++)
                    {
                        UnitRef u = scratch[z];
                        if (struck.Contains(u)) continue;
                        struck.Add(u);
                        // The leg on the unit's side snaps to it.
                        int idx = Vector3.Dot(u.Center - pos, right) < 0f ? 0 : 1;
                        legAim[idx] = u.Center; legSnap[idx] = 1f; TrailOn(idx);
                        Hurt(u, Dmg(300f), line * 16f + off * (UnityEngine.Random.value < 0.5f ? 8f : -8f) + Vector3.up * 10f);
                        Slice(u, u.Center, off, 0.5f);
                    }
                }
                // A titan is raked only once, when she comes within 5S of the perch along the
                // line. During the claw she keeps flying on toward a point 30S ahead.
                if (titan && pass < 5f * S && !struced)
                {
                    struced = true;
                    int end = side > 0f ? 0 : 1;
                    int v3 = UnityEngine.Random.Range(0, 3);
                    IEnumerator claw = Claw(v3, end, ds.AimPoint, ds.hitCall ?? (ds.hitCall = ds.OnHit), 1.3f);
                    while (claw.MoveNext())
                    {
                        FlyTo(perch() + line * (30f * S), 58f * S, Time.deltaTime, true);
                        yield return null;
                    }
                }
                if (pass < -2f * S || px < 3f * S) break;
                yield return null;
            }
            StopTrails();
            frontFree = false;
            ds.exit = T3 + line * (20f * S) + off * (8f * S);
            // The exit height does not depend on where the pass ended: she climbs away on through
            // the pass, then turns back to face the target.
            ds.exit.y = groundY + HoverH + 3f * S;
            legW[0] = legW[1] = 0f;
            IEnumerator run = Over(0.55f, ds.passStep ?? (ds.passStep = ds.Pass));
            while (run.MoveNext()) yield return null;
            run = Over(0.35f, ds.turnStep ?? (ds.turnStep = ds.TurnBack));
            while (run.MoveNext()) yield return null;
        }

        // She crouches and leaps: the downwash throws up dust and knocks small units clear, then she
        // climbs back to flying height.
        private IEnumerator TakeOff()
        {
            IEnumerator run = Over(0.45f, (q, k) =>
            {
                // The crouch: she sinks on her legs with the wings raised for the first beat.
                poseOwn = true;
                pitchAdd = -8f * q;
                sinkVel -= 4f * S * k;
                wingHold = q;
                wingHoldAng = -30f * q;
            });
            while (run.MoveNext()) yield return null;
            calls.Play(KaijuCue.Takeoff, C, 1.6f, 0.85f);
            grounded = false;
            // She stays airborne for 35 to 55 seconds before she may land again.
            groundAt = Time.time + UnityEngine.Random.Range(35f, 55f);
            Vector3 g = OnGround(pos);
            Fx3D.DustBlast(g, 4.5f * S * Titans.Smoke);
            Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 18f * S, 0.45f,
                Pal.A(Color.white, 0.55f), true, true);
            Fx.Ring(g + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 26f * S, 0.75f,
                Pal.A(Color.white, 0.28f), true, true);
            Fx.Blast(g, 16f * S, 10f);
            VfxKit.Downwash(g, 1f, S);
            // Up to 30 units within 10S are pushed away from her, 18 outward and 8 up.
            SmallIn(g, 10f * S, scratch, 30);
            for (int i = 0; i < scratch.Count; i++)
                Hurt(scratch[i], Dmg(60f), Flat(scratch[i].Center - pos) * 18f + Vector3.up * 8f);
            // The climb starts from her actual altitude, not from a fixed ground height.
            float a0 = alt;
            run = Over(0.9f, (q, k) =>
            {
                poseOwn = false;
                wingHold = 0f;
                alt = Mathf.Lerp(a0, HoverH, q);
            });
            while (run.MoveNext()) yield return null;
            for (int i = 0; i < 6; i++) legW[i] = 0f;
        }
    }
}
