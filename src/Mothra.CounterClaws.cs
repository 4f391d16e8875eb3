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
            Func<Vector3> limb = () => Aim(a) + KaijuOps.Facing(a) * (KaijuOps.Girth(a) + 1.6f * S);
            Vector3 from = T3;
            Ghost(0.3f, Pal.A(Color.white, 0.4f));
            Fx.Star(HeadPos, 2f * S, MoPal.Sky, 0.15f);
            // a deliberate climb up the lee of the body, toward the trailing limb
            yield return Over(0.3f, (q, dt) =>
            {
                Place(Vector3.Lerp(from, limb() + Vector3.up * (4f * S), Fx.SS(0f, 1f, q)));
                TurnTo(limb(), 600f, dt);
                poseOwn = true; pitchAdd = 24f * q; bankAdd = 0f;
                flapRate = 3.2f; flapAmp = 44f;
                headLook = limb();
            });
            spin = 0f;
            // Stop before the wind if the target was removed or died during the climb.
            if (a.unit == null || a.Dead) yield break;
            // a committed pause while the spiral winds
            staying = true;
            Vector3 hold = T3;
            yield return Over(0.3f, (q, dt) =>
            {
                Vector3 f = KaijuOps.Facing(a);
                Vector3 r = Vector3.Cross(Vector3.up, f);
                Vector3 head = HeadPos;
                Place(Vector3.Lerp(hold, limb() + r * (side * 5f * S) + Vector3.up * (6f * S), Fx.SS(0f, 1f, q)));
                TurnTo(limb(), 600f, dt);
                headLook = Aim(a);
                // Motes stream off her head along the way she will spin.
                Chunks.Emit(ChunkKind.Spark, head + r * (side * 0.5f * S), r * (side * 9f * S),
                    MoPal.Any(), MoPal.Gold, 0.12f * S, 0.02f, 0.5f, 0f, 0.3f, groundY);
                poseOwn = true; pitchAdd = 24f;
                bankAdd = (side > 0f ? -34f : 34f) * Mathf.Min(0.6f, q);
                spin = 6f + 22f * q;
            });
            if (a.unit == null || a.Dead) yield break;
            Fx.Ring(limb(), Fx.Rot(Vector3.up, fwd), 0.5f * S, 5f * S, 0.25f, Pal.A(Color.white, 0.7f), true, true);
            // THE DIVE: a spiral round the limb and down past it, banked hard into the turn
            Vector3 pivot = Foot(a);
            float r0 = Mathf.Max(Hydra.Flat(pos, pivot), KaijuOps.Girth(a) + 3f * S);
            float a0 = Mathf.Atan2(pos.x - pivot.x, pos.z - pivot.z) * Mathf.Rad2Deg, h0 = alt;
            bool floored = false;
            Vector3 fall = Vector3.zero;
            yield return Over(0.5f, (q, dt) =>
            {
                // The angle about the pivot sweeps 800 degrees times side over the phase, and the
                // height drops toward standing height on a square curve.
                float ang = (a0 + side * 800f * q) * Mathf.Deg2Rad;
                Vector3 want = pivot + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * r0;
                float hh = Mathf.Lerp(h0, StandH, q * q);
                // Once she is within reach of the ground the loop latches into a flat slide along
                // the way she was going.
                if (!floored && hh < StandH * 1.5f) { floored = true; fall = Flat(want - T3) * (r0 * 0.5f); }
                if (floored) Place(T3 + fall * dt);
                else Place(new Vector3(want.x, groundY + hh, want.z));
                alt = hh;
                // Facing along the tangent of the loop.
                yaw = (ang * Mathf.Rad2Deg) + side * 90f;
                poseOwn = true;
                pitchAdd = -20f;
                bankAdd = side * 70f;
                headLook = Aim(a);
                spin = 3f + 15f * q;
            });
            staying = false;
            frontFree = false;
            bankAdd = 0f;
            spin = 0f;
            // If she never touched the ground, fall is zero and the exit is straight up by 5 * S.
            Vector3 exit = T3 + fall * 0.6f + Vector3.up * (5f * S);
            yield return Over(0.6f, (q, dt) =>
            {
                FlyTo(exit, 30f * S, dt, true);
                poseOwn = false;
            });
        }

        private IEnumerator Claw(int kind, int side, Func<Vector3> at,
                                 Action<Vector3, Vector3> hit, float speedK = 1f)
        {
            Mothra.ClawScope cl = new Mothra.ClawScope();
            cl.moth = this;
            cl.kind = kind;
            cl.side = side;
            cl.at = at;
            cl.hit = hit;
            frontFree = true;
            cl.both = kind == 2;
            // Side 0 bends the limb with a negative sign, and any other side with a positive one.
            cl.sg = side == 0 ? -1f : 1f;

            // the limb comes OUT, whether or not it is about to cut. Every phase length is divided
            // by speedK. The flurry's 1.2 turns 0.14 s into about 0.117 s.
            yield return Over(0.14f / speedK, cl.reachStep ?? (cl.reachStep = cl.Reach));
            TrailOn(side);
            if (cl.both) TrailOn(1 - side);
            cl.done = false;
            // Tips are sampled before the strike, so the strike runs from the wind-up pose.
            cl.p0 = ClawTip(side); cl.p1 = ClawTip(1 - side);
            // THE STRIKE: the limb cuts through; hit is called once per claw.
            yield return Over(0.09f / speedK, cl.strikeStep ?? (cl.strikeStep = cl.Strike));
            yield return Over(0.12f / speedK, cl.releaseStep ?? (cl.releaseStep = cl.Release));
            StopTrails();
            frontFree = false;
        }

        private IEnumerator ClawFlurry(UnitRef t)
        {
            Mothra.HopScope hs = new Mothra.HopScope();
            hs.moth = this;
            hs.t = t;
            lastFlurry = Time.time;
            // The integer Range excludes its upper bound, so this gives 3 or 4 hits.
            int hits = UnityEngine.Random.Range(3, 5);
            headBusy = true;
            int sec0 = UnityEngine.Random.Range(0, 4);
            for (int k = 0; k < hits; k++)
            {
                if (t.unit == null || t.Dead) break;
                Mothra.HopRound round = new Mothra.HopRound();
                round.scope = hs;
                round.k = k;
                Mothra.HopCut hop = new Mothra.HopCut();
                hop.round = round;
                // Adding 1 to 3 modulo 4 never lands on the same section again. For example, 2 + 3
                // gives 1.
                sec0 = (sec0 + UnityEngine.Random.Range(1, 4)) % 4;          // the wounds are NOT adjacent
                hop.sec0 = sec0;
                hop.mark = hop.MarkPoint();
                // each cut kicks out a bit from the side and around — a SPREAD over the
                // whole back, not a stack over one spot
                float ang = (k % 2 == 0 ? 1f : -1f) * UnityEngine.Random.Range(30f, 110f);
                Vector3 kick = Quaternion.Euler(0f, ang, 0f) * Flat(pos - Foot(t));
                hop.spot = Aim(t) + kick * (KaijuOps.Girth(t) + 4.2f * S);
                // The landing spot is never lower than 3.5 * S above the ground.
                hop.spot.y = Mathf.Max(groundY + 3.5f * S, hop.mark.y + 0.8f * S);
                hop.from = T3;
                Ghost(0.3f, Pal.A(MoPal.Sky, 0.4f));
                // a leap, not a teleport: she lifts, shifts, and drops onto the cut
                yield return Over(0.2f, hop.hopStep ?? (hop.hopStep = hop.Hop));
                bankAdd = 0f;
                if (t.unit == null || t.Dead) break;
                // singles alternate with paired; the final hit always uses both limbs
                hop.kind = (k == hits - 1) ? 2 : UnityEngine.Random.Range(0, 2);
                // The limb alternates with k, and the claw follows the section as the target moves.
                yield return Claw(hop.kind, k % 2, hop.markCall ?? (hop.markCall = hop.MarkPoint),
                    hop.hitCall ?? (hop.hitCall = hop.OnHit), 1.2f);
            }
            // If the target is gone, she backs off along her own reverse heading.
            Vector3 back3 = t.unit != null ? Flat(pos - Foot(t)) : -fwd;
            hs.exit = T3 + back3 * (12f * S) + Vector3.up * (2f * S);
            yield return Over(0.45f, hs.leaveStep ?? (hs.leaveStep = hs.Leave));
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
            yield return Over(fall, (q, dt) =>
            {
                float hgt = Mathf.LerpUnclamped(a0, StandH, q);
                Vector3 p = Vector3.Lerp(from, to, q);
                pos = new Vector3(p.x, pos.y, p.z);
                alt = hgt;
                // a hard tilt reads as a real fall instead of a sleek flyby: the nose drops and she
                // rolls away to one side while the wings beat out of time
                poseOwn = true;
                pitchAdd = Mathf.Lerp(wasGround ? 0f : 16f, -34f, q);
                bankAdd = side * 70f * q;
                flapRate = 3.5f;
                flapAmp = 34f * (1f - 0.6f * q);
                flapMid = 0f;
            });
            // the hit itself: a ground slam
            Vector3 land = OnGround(pos);
            Fx3D.DustBlast(land, 5f * S * Titans.Smoke);
            Fx.GroundCrack(land, Vector3.up, 4f * S, false, false, false);
            Fx.Ring(land + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 14f * S, 0.5f, Pal.A(BePal.Dust, 0.6f), false, true);
            for (int i = 0; i < 18; i++)
                Chunks.Emit(ChunkKind.Spark, C + UnityEngine.Random.insideUnitSphere * (4f * S),
                    UnityEngine.Random.insideUnitSphere * 5f + Vector3.up * 4f, MoPal.Any(), MoPal.GoldDeep, 0.14f * S, 0.03f, 1.6f, 3f, 0.2f, groundY);
            ScreenFx.Shake(1.4f, 0.4f);
            sinkVel -= 3f * S;
            // she comes to a stop: the torso flops onto its side, as if winded
            float lieYaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
            yield return Over(lie, (q, dt) =>
            {
                // On the ground, flopped over onto one side, the wings spread flat and fluttering,
                // her heading drifting a little along the blow.
                alt = Mathf.Lerp(alt, StandH * 0.6f, Damp(6f, dt));
                yaw = Mathf.MoveTowardsAngle(yaw, lieYaw, 20f * dt);
                poseOwn = true;
                pitchAdd = -4f;
                bankAdd = side * 80f;
                flapRate = 0.6f;
                flapAmp = 12f;
                wingHold = 1f;
                wingHoldAng = 6f + 3f * Mathf.Sin(Time.time * 9f);
                headBusy = false;
            });
            yield return Over(0.7f, (q, dt) =>
            {
                // She rolls back onto her feet.
                poseOwn = true;
                pitchAdd = -4f * (1f - q);
                bankAdd = side * 80f * (1f - Fx.SS(0f, 1f, q));
                wingHold = 1f - q;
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
            Mothra.FadeScope fade = new Mothra.FadeScope();
            fade.moth = this;
            fade.alt0 = alt; fade.pitch0 = pitchAdd;
            // Glide length is the height above 0.55 of stand height over 9 * S, held to 0.8–3.2 s.
            // With S = 1 and 18 units, it is 2 s.
            float glideT = Mathf.Clamp((fade.alt0 - StandH * 0.55f) / (9f * S), 0.8f, 3.2f);
            // Only 40% of her horizontal speed carries into the glide. The stored velocity is
            // cleared.
            fade.glide = flyVel * 0.4f; fade.glide.y = 0f; flyVel = Vector3.zero;
            fade.motes = new List<Vector3>(48);
            // a clear slowdown: the glide eases off toward the end, while the wings lose their life
            yield return Over(glideT, fade.glideStep ?? (fade.glideStep = fade.Glide));
            Fx3D.DustPuff(OnGround(pos), 3f * S * Titans.Smoke);
            // motes rub from the wings as they go dark
            yield return Over(1.6f, fade.fadeStep ?? (fade.fadeStep = fade.Fade));
            wingLife = 0f;
            // Started on Silk.Host, so the legacy is not tied to this component's coroutines.
            Silk.Host.StartCoroutine(Legacy(u, fade.motes, C + Vector3.up * (5f * S), S, null));
        }

        // The final melt on the spot, without the glide.
        private IEnumerator DyingAlone()
        {
            Mothra.DimScope dim = new Mothra.DimScope();
            dim.moth = this;
            dim.motes = new List<Vector3>(48);
            yield return Over(1.6f, dim.dimStep ?? (dim.dimStep = dim.Dim));
            List<Vector3> motes = dim.motes;
            wingLife = 0f;
            Silk.Host.StartCoroutine(Legacy(u, motes, C + Vector3.up * (5f * S), S, null));
        }
    }
}
