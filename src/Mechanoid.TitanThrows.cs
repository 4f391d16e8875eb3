using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    /// <summary>The mech kaiju: an armored fighter whose cable wires sweep, grab, throw and strike.</summary>
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // tail-strike: a wind-up, a full sweep that strings up what the tail tip crosses, and a
        // recovery; Tempo scales the cycle.
        private IEnumerator TailSwing(UnitRef t)
        {
            lastSwing = Time.time;
            nextStrikeAt = Time.time + 1.6f;
            float side = Random.value < 0.5f ? -1f : 1f;
            float tempo = Tempo;
            // Tempo is read once, so the whole cycle keeps one length; at tempo 1 it runs 0.26 +
            // 0.34 + 0.35 = 0.95 s.
            var sweep = new TailSweep { owner = this, sd = side };
            IEnumerator run = Over(0.26f * tempo, sweep.Coil);   // wind up
            while (run.MoveNext()) yield return null;
            // The done set holds the ids already struck, so each foe is hit at most once per
            // sweep. last is the previous frame's tail tip.
            sweep.done = new HashSet<int>(); sweep.last = TailTip(); sweep.y0 = yaw;
            run = Over(0.34f * tempo, sweep.Spin);                            // sweep 360
            while (run.MoveNext()) yield return null;
            // The sweep ends a full turn from y0, so resetting yaw leaves the heading unchanged.
            yaw = sweep.y0; jet = 0f;
            ScreenFx.Shake(0.5f, 0.2f);
            run = Over(0.35f * tempo, sweep.Recover);   // recover
            while (run.MoveNext()) yield return null;
            boosted = false;
        }

        // the grab: a failed catch whiffs; a won grab is held and hurled into a blast, a lost one
        // shoves the foe away and drops the mech to a kneel.
        private IEnumerator ThrowTitan(UnitRef t)
        {
            IEnumerator run;
            var drop = new SkyDrop { owner = this, t = t };
            if (!Reachable(t) || !Seize(t))                 // it broke before the catch — whiff
            {
                Struck(Aim(t), fwd, 1.5f);
                Hurt(t, 420f, Vector3.zero);
                if (Wins(t)) { Share(t, 0.1f); Floor(t, fwd, 8f); }
                run = Over(0.4f, drop.Unwind);    // recover
                while (run.MoveNext()) yield return null;
                yield break;
            }
            // The contest is read once, before the windup; its result picks the branch taken after
            // it.
            bool won = Wins(t);
            Fx3D.DustBlast(OnGround(pos), 4f * S); Fx.Blast(OnGround(pos), 12f * S, 9f);
            Fx.Ring(OnGround(pos) + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward),
                    2f * S, 14f * S, 0.4f, Pal.A(Color.white, 0.5f));
            crouch = 0f; lean = 0f;
            run = Over(1.5f, drop.Lift);  // carried high
            while (run.MoveNext()) yield return null;
            if (!won)
            {
                Vector3 off = fwd;
                Struck(chest + fwd * (2f * S), -off, 2.5f);
                LoseShare(0.12f); Share(t, 0.04f); Drop(t, off * 14f + Vector3.down * 10f, true);
                armW[0] = 0f; armW[1] = 0f;
                run = Over(0.75f, new SkyDropDrift { drop = drop, off = off }.Drift);   // release
                while (run.MoveNext()) yield return null;
                air = 0f; roll = 0f;
                run = Down(-off, 0.9f, false);                                     // a slight kneel
                while (run.MoveNext()) yield return null;
                yield break;
            }
            run = Over(0.8f, drop.Plunge);                             // driven down
            while (run.MoveNext()) yield return null;
            // the hurl: a blast where the foe lands
            Vector3 w = OnGround(pos + fwd * (1.5f * S));
            Blast(w + Vector3.up * (2f * S), 3.2f, MePal.Missile);
            // Six fireballs at 60° steps form a ring of radius 5·S around the landing point.
            for (int i = 0; i < 6; i++) Fx3D.Fireball(OnGround(w + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * (5f * S)) + Vector3.up * S, 1.6f * S);
            SlamFx(w, fwd);
            ScreenFx.Hitstop(0.14f, 0.05f);
            Share(t, 0.2f); Drop(t, fwd * 4f, true);
            Smash(w, 8f * S, 300f, Vector3.up * 12f, true, t);
            armW[0] = 0f; armW[1] = 0f; lean = 0f;
            run = Over(0.6f, drop.Flip);                             // flips clear
            while (run.MoveNext()) yield return null;
            flip = 0f; air = 0f; jet = 0f;
            Thud(pos, 1.4f);
            run = Over(0.35f, drop.Settle);         // up
            while (run.MoveNext()) yield return null;
        }

        // a side-step: dash clear of the foe's line, then strike back with an arm or counter.
        private IEnumerator Weave(UnitRef a)
        {
            // The dash goes to the side away from the foe.
            float side = Vector3.Dot(Foot(a) - pos, right) >= 0f ? -1f : 1f;
            Vector3 sideV = right * side;
            Vector3 ch = chest, at = ch - Aim(a);
            // A chest that sits on the aim point would give a zero vector, so backward is used
            // instead.
            Vector3 dir = at.sqrMagnitude > 0.0001f ? at.normalized : -fwd;
            Fx.Star(visor, 2.2f * S, eyeCol, 0.18f); ScreenFx.Hitstop(0.12f, 0.05f);
            Ghost(0.6f, Pal.A(raging || berserk ? MePal.Rage : Color.white, 0.5f));
            if (raging) invulnUntil = Time.time + 0.35f;
            Fx.Line(ch - dir * (6f * S), ch + dir * (4f * S), 0.6f * S, Pal.A(Color.white, 0.5f), 0.25f, true);
            float moved = 0f; int ghosts = 0;
            IEnumerator run = Over(0.28f, (k, e) =>
            {
                // The speed is 6·S / 0.28 per second, which covers about 6·S over the dash; at S =
                // 1 that is about 21.4 units per second.
                pos += sideV * (6f * S / 0.28f * Time.deltaTime);
                lean = 0.34f; twist = side * 20f;
                // One afterimage is left every 1.8·S travelled, so a 6·S dash leaves three, at
                // 1.8, 3.6 and 5.4·S.
                if ((moved += 6f * S / 0.28f * Time.deltaTime) > (ghosts + 1) * 1.8f * S)
                {
                    Ghost(0.4f, Pal.A(Color.white, 0.35f)); ghosts++;
                }
            });
            while (run.MoveNext()) yield return null;
            // Ch was taken before the dash, so this line joins the old chest position to the new
            // one.
            Fx.Line(ch, chest, 1.8f * S, Pal.A(Color.white, 0.6f), 0.25f, true);
            Fx3D.DustBlast(OnGround(pos), 2.2f * S);
            Fx.Ring(OnGround(pos) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward),
                    1f * S, 7f * S, 0.25f, Pal.A(Color.white, 0.4f));
            sagVel -= 2.4f * S; ScreenFx.Shake(0.5f, 0.15f); jet = 0f;
            run = Over(0.3f, (k, e) => twist = side * 20f * (1f - k));
            while (run.MoveNext()) yield return null;
            int e2 = side > 0 ? 1 : 0;
            // If neither arm is usable, the ArmOk check below fails and the counter is used.
            if (!ArmOk(e2)) e2 = 1 - e2;   // fall back to the other arm
            if (a.unit != null && !a.Dead && ArmOk(e2) && Reachable(a)
                && Hydra.Flat(Foot(a), pos) < (a.Giant ? 11f : 7f) * S)
            {
                // Yielded whole, so Run also steps the timed phases the strike yields.
                yield return ArmStrike(e2, a, Random.value < 0.5f, 1.3f);
            }
            else Counter(a, side > 0 ? 1 : 0);
        }

        // the wire net: a lost contest snaps the cables; otherwise the wire tips reach for the foe,
        // seize it and sweep it round onto the nearest other foe or open ground, where the landing
        // erupts in an electric blast.
        private IEnumerator WiresTitan(UnitRef t, List<int> ks, Vector3[] ends, Vector3[] offs)
        {
            // Precondition: ks and ends hold at least 8 entries, since both branches index 0 to 7.
            bool gone = Wins(t);
            bool bid = Bid(t);
            Vector3 toward = Foot(t) - pos; toward.y = 0f;
            // A foe directly above or below gives no flat direction, so forward is used.
            toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : fwd;
            var net = new WireSweep { owner = this, t = t, bid = bid, toward = toward, ks = ks, ends = ends, offs = offs };
            IEnumerator run;
            if (!gone)
            {
                // glitch-bloom along the straining wires
                run = Over(1.4f, (k, e) =>
                {
                    net.Heave(k, e);
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 tap = WireFrom(ks[i]), fr = Vector3.Lerp(tap, ends[i], Random.Range(0.3f, 0.7f));
                        Fx.Star(fr, 1.5f * S, Color.white, 0.1f);
                        Fx3D.Sparks(fr, Vector3.up, 6, 9f, Color.white, MePal.Hazard);
                    }
                });
                while (run.MoveNext()) yield return null;
                for (int i = 0; i < 8; i++)                                 // the cables snap
                {
                    Vector3 tap = WireFrom(ks[i]), fr = Vector3.Lerp(tap, ends[i], Random.Range(0.3f, 0.7f));
                    Fx.Star(fr, 1.5f * S, Color.white, 0.1f);
                    Fx3D.Sparks(fr, Vector3.up, 6, 9f, Color.white, MePal.Hazard);
                    Fx.Line(tap, fr + Vector3.up * (2f * S) + Random.insideUnitSphere * (2f * S), 0.1f * S,
                        new Color(0.2f, 0.22f, 0.25f, 0.9f), 0.25f, false);
                    Fx.Line(ends[i], fr - Vector3.up * (1f * S) + Random.insideUnitSphere * (2f * S), 0.1f * S,
                        new Color(0.2f, 0.22f, 0.25f, 0.9f), 0.25f, false);
                }
                Sfx.MechSound(MechCue.CableSnap, Vector3.Lerp(chest, Aim(t), 0.5f), 1f);
                wiresBroken = true;
                ScreenFx.Shake(1.2f, 0.4f);
                ScreenFx.Hitstop(0.08f, 0.05f);
                Say("Cable system compromised!", 0);
                if (bid) Unbid(t);
                run = Over(0.55f, new WireBackstep { sweep = net }.StepBack);                                 // the snap knocks it back a step
                while (run.MoveNext()) yield return null;
                yield break;
            }
            net.tick = 0f;
            run = Over(1.1f, net.Shock);                      // the current runs down the wires into the foe
            while (run.MoveNext()) yield return null;
            // The bid is released in both branches before the landing is chosen.
            if (bid) Unbid(t);
            // the landing: the nearest other foe, or open ground off to one side
            UnitRef pass = null;
            float best = 22f * S;
            for (int j = 0; j < foes.Count; j++)
            {
                UnitRef x = foes[j];
                if (x == t || x.unit == null || x.Dead || !Reachable(x)) continue;
                // Titans count as 8·S closer, so they win the pick; for example, a titan 25·S away
                // scores 17·S and beats a non-titan at 18·S. Nothing farther than 22·S is picked.
                float dx = Hydra.Flat(Foot(x), Foot(t)) - (IsTitan(x) ? 8f * S : 0f);
                if (dx < best) { best = dx; pass = x; }
            }
            float sd = Random.value < 0.5f ? -1f : 1f;
            Vector3 at = Aim(t);
            Vector3 land = pass != null ? Aim(pass)
                : OnGround(pos + Quaternion.Euler(0f, sd * 150f, 0f) * toward * (12f * S)) + Vector3.up * (2f * S);
            run = Over(0.35f, net.Drag);             // it hauls on the net
            while (run.MoveNext()) yield return null;
            bool held = Seize(t);
            float ang0 = Mathf.Atan2((land - pos).x, (land - pos).z) * Mathf.Rad2Deg;
            float y0 = yaw;
            Vector3 rel0 = at - pos; rel0.y = 0f;
            // Radii are floored at 6·S so wires near the mech still spread out.
            float r0 = Mathf.Max(6f * S, rel0.magnitude);
            float b0 = Mathf.Atan2(rel0.x, rel0.z) * Mathf.Rad2Deg;
            float span = Mathf.DeltaAngle(b0, ang0);
            // Spans shorter than 90° are replaced by the long way round in the same direction, so
            // the sweep always turns at least 270°; for example, 30° becomes 330° and -40° becomes
            // -320°.
            if (Mathf.Abs(span) < 90f) span = (span >= 0f ? 1f : -1f) * (360f - Mathf.Abs(span));
            Vector3 relL = land - pos; relL.y = 0f;
            float rL = Mathf.Max(6f * S, relL.magnitude);
            net.held = held; net.y0 = y0; net.r0 = r0; net.b0 = b0; net.span = span; net.rL = rL;
            net.sd = sd; net.at = at; net.land = land; net.trench = 0f; net.lastAt = at;
            run = Over(held ? 1.15f : 0.8f, net.Sweep);       // the sweep round to the landing
            while (run.MoveNext()) yield return null;
            // A held foe lands at the chosen point; one that slipped is struck where it stands.
            Vector3 g = held ? OnGround(land) : OnGround(Foot(t));
            // A zero-length throw line falls back to pointing away from the foe.
            Vector3 dir = land - at; dir.y = 0f; dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : -toward;
            net.g = g; net.dir = dir;
            Vector3 c = g + Vector3.up * (2f * S);
            if (held) Drop(t, dir * 10f + Vector3.down * 12f, true);
            else Floor(t, -toward, 8f);
            Blast(c, 3f, MePal.Beam);                                     // the epicenter blast
            // Ten arcs, 36° apart with ±12° jitter, land 6 to 13·S from the center.
            for (int i = 0; i < 10; i++)                                   // and electric arcs cracking the ground
            {
                Vector3 p = OnGround(g + Quaternion.Euler(0f, i * 36f + Random.Range(-12f, 12f), 0f)
                    * Vector3.forward * Random.Range(6f, 13f) * S);
                Zap(g + Vector3.up * S, p + Vector3.up * 0.4f, 0.4f * S, 0.35f, MePal.Beam);
                Fx.GroundCrack(p, Vector3.up, 2f * S, false);
            }
            for (int i = 0; i < 3; i++)
                Fx.Ring(g + Vector3.up * 0.5f, Fx.Rot(Vector3.up, Vector3.forward),
                        (1f + i) * S, (11f + i * 5f) * S, 0.35f + i * 0.1f,
                        Pal.A(i == 1 ? MePal.BeamCore : MePal.Beam, 0.8f - i * 0.2f), true, true);
            SlamFx(g, dir);
            ScreenFx.Hitstop(0.12f, 0.05f);
            Share(t, 0.1f);
            Smash(g, 9f * S, 320f, Vector3.up * 12f, true, t);
            // The second foe is knocked down only when the throw was held and that foe is a titan.
            if (held && pass != null && pass.unit != null && IsTitan(pass)) { Share(pass, 0.08f); Floor(pass, dir, 8f); }
            sagVel -= 2.6f * S;
            run = Over(0.35f, net.Recoil);
            while (run.MoveNext()) yield return null;
            run = Over(0.4f, net.Retract);
            while (run.MoveNext()) yield return null;
        }
    }
}
