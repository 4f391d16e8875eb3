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
            float g = KaijuOps.Girth(t), s = KaijuOps.ScaleOf(t);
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
                if (UnityEngine.Random.value < 0.3f) Ghost(Crit, Pal.A(MoPal.Sky, 0.3f));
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
                bool bid0 = KaijuOps.Bid(t);
                if (bid0) bidden = t;
                Vector3 from = T3;
                Vector3 grip = Aim(t) + inward * (g + 1.5f * S) + Vector3.up * (1f * s);
                Vector3 slam = OnGround(Foot(t) + inward * (g + 6f * S)) + Vector3.up * StandH;
                staying = true;
                run = Over(0.25f, (q, k) => { bodyRaw = Vector3.Slerp(from, slam, k); });
                while (run.MoveNext()) yield return null;
                Fx.Ring(C, Fx.Rot(inward, Vector3.up), 0.5f * S, 6f * S, 0.25f, Pal.A(Color.white, 0.7f), true, true);
                run = Over(0.3f, (q, k) => { bodyRaw = Vector3.Slerp(slam, grip, k); });
                while (run.MoveNext()) yield return null;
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
            bool bid = KaijuOps.Bid(t);
            if (bid) bidden = t; else KaijuAid.Hinder(t, 2.6f);
            Func<Vector3> perch = () => Aim(t) + Flat(C.transform.position - Foot(t)) * (g + 0.7f) + Vector3.up * (1f * s);
            Action<float> cling = k =>
            {
                Vector3 p2;
                // If the PullAimTo lookup or call throws, the result is zero. A result within one
                // unit of the world origin counts as no result and leaves the position alone.
                try { p2 = (Vector3)AccessTools.Method(typeof(KaijuOps), "PullAimTo")
                    .Invoke(null, new object[] { t, g + 0.7f, 1f, k }); }
                catch { p2 = Vector3.zero; }
                // If the map blocks the line to a point just above the pulled spot, she clings at
                // Aim(t) instead, so she is not pulled through terrain.
                if (p2.sqrMagnitude > 1f && Physics.Linecast(C.transform.position, p2 + Vector3.up * (s * 1.2f), G.Map))
                    p2 = Aim(t);
                if (p2.sqrMagnitude > 1f) C.transform.position = p2;
            };
            // Her start point is latched so the approach blends from where she was toward a perch
            // that moves with the target.
            Vector3 lat = T3;
            run = Over(Crit, (q, k) =>
            {
                // Each frame rewrites the scale, so she stays at C.bake whatever scaled her
                // before.
                C.transform.localScale = C.bake;
                Vector3 held = Vector3.Lerp(lat, perch(), k);
                C.Position(held, random: false);
                C.transform.LookAt(Aim(t));
            });
            while (run.MoveNext()) yield return null;
            Fx3D.Sparks(C, inward, 8, 8f, Color.white, MoPal.Gold, 0.04f);
            run = Over(0.6f, (q, k) =>
            {
                C.transform.localScale = C.bake;
                Vector3 held = perch();
                C.Position(held, random: false);
                cling(k);
                frontFree = true;
                for (int j = 0; j < 2; j++)
                {
                    float side = j == 0 ? -1f : 1f;
                    legAim[j] = joint[0] + bodyQ * (new Vector3(side * 1.8f, 1.2f, 1.6f) * S);
                    legDir[j] = bodyQ * new Vector3(0f, 0.8f, 0.6f);
                    legW[j] = 1f;
                }
                flapRate = 2.4f;
                // The flap amplitude eases to zero as she settles, for example 25.5 at halfway.
                flapAmp = 34f * (1f - k * k);
                C.transform.LookAt(Aim(t));
            });
            while (run.MoveNext()) yield return null;
            if (t.unit == null || t.Dead)
            {
                poseOwn = false;
                frontFree = false;
                yield break;
            }
            run = Over(0.09f, (q, k) =>
            {
                C.transform.localScale = C.bake;
                C.Position(perch(), random: false);
                cling(1f);
            });
            while (run.MoveNext()) yield return null;
            // The wound lands where she is holding him, on his arm.
            Vector3 wound = Aim(t) - Vector3.up * (1.6f * s) + inward * (g * 0.7f);
            KaijuMusic.Moment(u, false);
            Fx.Star(wound, 5f * S, MoPal.GoldHot, 0.18f);
            Fx3D.Flash(wound, MoPal.Gold, 40f * S, 6f, 0.3f);
            Fx.Ring(wound, Fx.Rot(-inward, Vector3.up), 0.4f * S, 9f * S, 0.35f, Pal.A(MoPal.Gold, 0.85f), true, true);
            ScreenFx.Hitstop(Crit, 0.03f);
            ScreenFx.Impact(wound, Element.Still, 1.3f, true, MoPal.Gold, 1f);
            run = Over(0.5f, (q, k) =>
            {
                C.transform.localScale = C.bake;
                C.Position(perch(), random: false);
                cling(1f);
            });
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
            // The arc adds up to 4S on top of n's own 4S, so she ends 8S above her start height
            // and 15S out.
            Vector3 n = T3 + inward * (15f * S) + Vector3.up * (4f * S);
            run = Over(0.6f, (q, k) =>
            {
                Vector3 at = Vector3.Lerp(wound, n, k);
                at.y += (4f * S) * Mathf.Sin(k * Mathf.PI * 0.5f);
                C.transform.position = at;
                C.transform.localScale = C.bake;
                C.transform.rotation = Quaternion.LookRotation(Flat(n - Foot(t)), Vector3.up);
            });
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
            Func<Vector3> mark = () => Aim(t) + off * (KaijuOps.Girth(t) * 0.8f)
                + Vector3.up * (1.6f * KaijuOps.ScaleOf(t));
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
                    IEnumerator claw = Claw(v3, end, mark, (x, y) => Slice(t, x, off, 1.3f), 1.3f);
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
            Vector3 exit = T3 + line * (20f * S) + off * (8f * S);
            // The exit height does not depend on where the pass ended. The arc then adds up to 5S
            // before she heads off to FarOff.
            exit.y = groundY + HoverH + 3f * S;
            IEnumerator run = Over(0.55f, (q, k) =>
            {
                legW[0] = legW[1] = 0f;
                Vector3 at = Vector3.Lerp(T3, exit, k);
                at.y += (5f * S) * Mathf.Sin(k * Mathf.PI * 0.5f);
                C.transform.position = at;
                C.transform.localScale = C.bake;
                C.transform.rotation = Quaternion.LookRotation(line, Vector3.up);
            });
            while (run.MoveNext()) yield return null;
            run = Over(0.35f, (q, k) =>
            {
                legW[0] = legW[1] = 0f;
                C.transform.position = Vector3.Lerp(exit, FarOff + Vector3.up * 220f, k);
                C.transform.localScale = C.bake;
            });
            while (run.MoveNext()) yield return null;
        }

        // She crouches and leaps: the downwash throws up dust and knocks small units clear, then she
        // climbs back to flying height.
        private IEnumerator TakeOff()
        {
            IEnumerator run = Over(0.45f, (q, k) =>
            {
                // The crouch swells her to 1.6× scale, and the climb below sets it back to C.bake.
                C.transform.localScale = C.bake * (1f + 0.6f * k);
                for (int z = 0; z < 6; z++) legW[z] = 0f;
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
                C.transform.localScale = C.bake;
                alt = Mathf.Lerp(a0, HoverH, k);
            });
            while (run.MoveNext()) yield return null;
            for (int i = 0; i < 6; i++) legW[i] = 0f;
        }
    }
}
