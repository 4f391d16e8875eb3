/*
 * Coroutine attacks for Destoroyah: a tail grab that slams a held foe three times and throws it, a
 * tail spike, both outcomes of a beam clash, a flying flank dive and a claw uppercut. Each attack
 * runs in phases by draining sub-enumerators (Over, FlyPath, Rebound, Recover, Staged) and
 * yielding one frame per step, so it must be run as a coroutine. Move objects such as
 * TailGrabMove, UppercutMove, Kiss and StaggerBack carry state from one phase to the next. The
 * clash routines also redirect every entry of the shared mans list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static FennoVio.KaijuOps;
using static FennoVio.Titans;

namespace FennoVio
{
    partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        System.Collections.IEnumerator TailSnatch(UnitRef t)
        {
            Use("snatch");
            // Use("snatch") has already run when this check ends the attack: if the pincer is not
            // up, the target is dead, or the target is Giant.
            if (!PincerUp || !Alive(t) || t.Giant) yield break;
            // side is +1 when the target lies to the right or exactly ahead (dot of zero),
            // otherwise -1; it sets the slam pattern and the throw direction.
            float side = Vector3.Dot(t.Center - pos, Right) >= 0f ? 1f : -1f;
            var grab = new TailGrabMove { body = this, t = t, side = side };
            for (var sub = Over(0.35f, grab.Coil); sub.MoveNext();) yield return null;
            if (!Alive(t)) yield break;
            for (var sub = Over(0.2f, grab.Sweep); sub.MoveNext();) yield return null;
            // If the foe slipped more than 6*S from the pincer tip during the sweep, tailAimW is
            // reset and the grab ends without slams.
            if (t.unit == null || (t.Center - PincerTip).magnitude > 6f * S)
                { tailAimW = 0f; yield break; }
            Sfx.Cue(KaijuCue.Smack, PincerTip, 0.6f);
            calls.Play(KaijuCue.DesGrowl, Chest, 0.3f, 0.7f);
            // From here the held foe rides the pincer.
            grab.carry = grab.Carry;
            for (int i = 0; i < 3; i++)
            {
                // sd alternates with i: side, -side, side. The three slams swing from one flank to
                // the other and back.
                float sd = (i % 2 == 0 ? 1f : -1f) * side;
                var slam = new TailSlamMove
                {
                    up = P3 + Right * (sd * 8 * S) + Vector3.up * (6 * S) - Fwd * (2 * S),
                    sd = sd,
                    down = OnGround(P3 + Right * (sd * 10 * S) + Fwd * (2 * S)) + Vector3.up * (0.4f * S),
                    grab = grab
                };
                for (var sub = Over(0.22f, slam.Raise); sub.MoveNext();) yield return null;
                for (var sub = Over(0.14f, slam.Slam); sub.MoveNext();) yield return null;
                Vector3 lp = OnGround(PincerTip);
                // Only the held unit takes the 260 damage, and only while it still exists;
                // HitSmall below strikes anything near the landing point every time.
                if (t.unit != null) Hurt(t, Dmg(260), Vector3.down * 8f);
                Fx3D.DustBlast(lp, 1.6f * S * Smoke); Fx.Blast(lp, 4 * S, 10f); Sfx.GroundHit(lp, 0.8f);
                Chunks.Emit(ChunkKind.Blood, lp + Vector3.up * 0.1f,
                            Vector3.up * 4, DePal.Blood, DePal.Crimson,
                            0.15f * S, 0.05f * S, 0.8f, 9, 0.2f, groundY);
                HitSmall(lp, 3f * S, 250, Vector3.up * 6, 8);
                ScreenFx.ShakeAt(lp, 0.3f, 0.1f);
            }
            // THROW: the lifted foe away
            Vector3 throwDir = Flat(-Right * side) + Fwd * 0.6f; throwDir = throwDir.normalized;
            // Stored before Lift runs.
            grab.throwDir = throwDir;
            for (var sub = Over(0.4f, grab.Lift); sub.MoveNext();) yield return null;
            if (t.unit != null)
                Hurt(t, Dmg(200), throwDir * 32f + Vector3.up * 16f);
            Sfx.Play(Sfx.Whoosh, PincerTip, 0.8f, 0.9f);
            for (var sub = Over(0.42f, grab.Release); sub.MoveNext();) yield return null;
        }

        System.Collections.IEnumerator TailSpike(UnitRef t)
        {
            // The tail comes up, then straight down on the target, and is drawn back.
            TailReverse(t);
            // TailReverse is called once without waiting, then Staged is drained one frame per
            // step.
            for (var sub = Staged(0.4f, 0.16f, 0.25f); sub.MoveNext();) yield return null;
        }

        System.Collections.IEnumerator IClashRole.ClashLose(UltCast me, UltCast foe,
            Vector3 front)
        {
            // Every Man not Gone leaps away from the clash front, with 0.6 of upward lift, at
            // 26*S.
            for (int i = 0; i < mans.Count; i++)
            {
                Man m = mans[i];
                if (m.mode == MMode.Gone) continue;
                // If a Man stands exactly on front, normalizing gives the zero vector, so it leaps
                // straight up at 0.6*26*S.
                Vector3 off = (m.p - front).normalized;
                m.mode = MMode.Leap;
                m.v = (off + Vector3.up * 0.6f) * (26f * S);
                m.goal = OnGround(m.p);
            }
            Recoil((Chest - front).normalized, 1f);
            ScreenFx.ShakeAt(Chest, 0.9f, 0.3f);
            // The chest ray gutters out as he staggers back from the front.
            var back = new StaggerBack { self = this, front = front };
            for (var run = Over(0.5f, back.Stagger); run.MoveNext();) yield return null;
            Vector3 fl = FlowerAt;
            // Spawns 24 sparks at random points along the first 70% of the line from the flower to
            // the front.
            for (int n = 0; n < 24; n++)
                Chunks.Emit(ChunkKind.Spark, Vector3.Lerp(fl, front,
                              UnityEngine.Random.value * 0.7f),
                            UnityEngine.Random.insideUnitSphere * 14f,
                            DePal.Magenta, DePal.VioletDeep, 0.7f * S, 0.06f, 1f, 6f,
                            0.7f, groundY);
            Fx.Star(fl, 8f * S, DePal.Core, 0.2f);
            VfxKit.Explosion(fl, 3f * S, BlastKind.Electric);
            ClearProxies(true);
            hornK = 0f; mouthK = 0f;
            Pain(Chest, 1f);
        }

        System.Collections.IEnumerator IClashRole.ClashWin(UltCast me, UltCast foe,
            Vector3 front)
        {
            Roar(Chest, 1f, false);
            UnitRef t = foe.who;
            // If the foe is already dead after the roar, no ray is fired.
            if (!Alive(t)) yield break;

            for (int i = 0; i < mans.Count; i++)
            {
                Man m = mans[i];
                if (m.mode == MMode.Gone) continue;
                // Uses the Man's flat offset from the foe's middle, scaled by half the foe's
                // Girth.
                Vector3 off = Flat(m.p - Ultimate.Mid(t)) * (Girth(t) * 0.5f);
                // Flyers arc through a point 8*S above the target; the others leap.
                if (m.flyer)
                {
                    ManPath(m, m.p + Vector3.up * 4 * S, Ultimate.Mid(t) + off + Vector3.up * 8 * S,
                            Ultimate.Mid(t) + off, 0.6f, 1.5f, t, off);
                }
                else ManLeap(m, Ultimate.Mid(t) + off, 0.6f);
            }
            Sfx.Cue(KaijuCue.DesUltBeam, FlowerAt, 1f);
            chestRaySoundAt = Time.time;
            if (Sfx.IsMetal(t)) Sfx.Cue(KaijuCue.MetalClash, Ultimate.Mid(t), 1f);

            // The ray is fired again from the front onto the foe.
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            var kiss = new Kiss { t = t, front = front, self = this };
            for (var run = Over(0.6f, kiss.Refire); run.MoveNext();) yield return null;
            // If the foe dies while the ray refires, proxies are cleared and no hit lands.
            if (!Alive(t)) { ClearProxies(true); yield break; }
            Vector3 gp = Ultimate.Mid(t);
            for (int i = 0; i < mans.Count; i++)
                BurstMan(mans[i], (mans[i].p - gp).normalized * 10f * S);
            Anime.ImpactFrames(gp, DePal.Magenta, 3, 0.08f);
            ScreenFx.Hitstop(0.25f, 0.03f);
            Fx3D.Flash(gp, DePal.Violet, 160f * S, 10, 0.8f);
            VfxKit.Explosion(gp, 5f * S, BlastKind.Electric);
            Anime.BurstLines(gp, DePal.Core, 50f * S, 40, 0.35f);

            ultBudget.Clear();
            UltHit(t, 0.50f, 0f, true);
            Afire.On(u, t, 6f, BlastKind.Electric, 0f, 0f);
            // The foe is flung only if it survives UltHit.
            if (!t.Dead) Flung.Send(t, Flat(gp - pos), 60f * S, 18f * S, 1.4f);

            HitArmy(OnGround(gp), 16f * S);
            ClearProxies(true);
        }

        System.Collections.IEnumerator TwinDive(UnitRef t, float side, bool lead)
        {
            if (!Alive(t)) yield break;
            Vector3 c = Foot(t);
            // sideV is perpendicular to the level line toward the target, flipped by side.
            Vector3 sideV = Vector3.Cross(Vector3.up, Flat(c - pos)) * side;
            // Out to the target's flank on this side, above it.
            for (var sub = Over(1.2f, (k, dt) => MoveTo(c + sideV * (8f * S) + Vector3.up * (FlyAlt + 8f * S), FlySpeed, dt, true)); sub.MoveNext();) yield return null;
            Vector3 from = P3;
            Vector3 dir = Flat(Foot(t) - pos);
            // The flank is worked out again here because the target may have moved during the 1.2
            // s approach.
            float flank = Vector3.Dot(sideV, Vector3.Cross(Vector3.up, dir)) >= 0f ? 1f : -1f;
            // The contact point is pulled back toward the path by 0.2 of the target's Girth on the
            // chosen flank.
            Vector3 contact = PassPoint(t, dir, flank * 0.01f + flank, 0f)
                      - Vector3.Cross(Vector3.up, dir) * flank
                        * (Girth(t) * 0.2f);
            bool hit = false;
            Vector3 v0 = from + Vector3.up * 4 * S - dir * 3 * S;
            for (var sub = FlyPath(v0, contact + Vector3.up * 10 * S, contact,
                    0.75f, 1.5f, () => contact, (k, _) =>
            {
                // The landing runs once, when path progress k reaches 0.82 and the target is
                // alive.
                if (hit || k < 0.82f || !Alive(t)) return;
                hit = true;
                TwinLands(t, dir);
            }, true); sub.MoveNext();) yield return null;
            // TwinLands still runs once if the path ended without the callback firing.
            if (!hit)
            {
                hit = true;
                TwinLands(t, dir);
            }
            for (var sub = Rebound(-Vector3.Cross(Vector3.up, dir) * flank - dir * 2,
                                 0.7f); sub.MoveNext();) yield return null;
            for (var sub = Recover(t, 22f * S, 0.8f); sub.MoveNext();) yield return null;
        }

        System.Collections.IEnumerator Uppercut(UnitRef t)
        {
            Use("uppercut");
            // Claw 1 is used if it is up, otherwise claw 0; if neither is up, the attack ends
            // after Use.
            int s = ClawUp(1) ? 1 : 0;
            if (!ClawUp(s)) yield break;
            float sg = Side(s);
            var cut = new UppercutMove { c = Aim(t), t = t, body = this, s = s, sg = sg };
            calls.Play(KaijuCue.DesGrowl, Chest, 0.55f, 1f);
            for (var sub = Over(1.15f, cut.WindUp); sub.MoveNext();) yield return null;
            // noShove is true only for the swing and is cleared at the next phase.
            noShove = true;
            Vector3 c = cut.c;
            Vector3 start = pos;
            Vector3 dir = Flat(c - pos);
            cut.start = start;
            cut.dir = dir;
            // Step length is min(6*S, max(0, distance - girth - 6*S)). With S = 1, girth 5 and
            // distance 20 it is min(6, 9) = 6; at distance 10 it is max(0, -1) = 0, so there is no
            // step.
            cut.stepTo = start + dir * Mathf.Min(6 * S, Mathf.Max(0f,
                Hydra.Flat(c, pos) - (Alive(t) ? Girth(t) : 0f) - 6 * S));
            Sfx.Play(Sfx.Whoosh, Chest, 1f, 0.6f);
            Sfx.Cue(KaijuCue.KaijuDash, Chest, 0.7f);
            // The claw's position before the swing is stored in prev.
            cut.prev = Claw(s);
            for (var sub = Over(0.26f, cut.Swing); sub.MoveNext();) yield return null;
            noShove = false;
            for (var sub = Over(0.5f, cut.Recover); sub.MoveNext();) yield return null;
            calls.Play(KaijuCue.DesGrowl, Chest, 0.9f, 0.9f);
        }
    }
}
