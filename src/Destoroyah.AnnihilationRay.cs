/*
 * Destoroyah's attack coroutines, each an IEnumerator that runs sub-coroutines by stepping them
 * with MoveNext and yielding null once per frame, so each phase finishes before the next begins.
 * Timed phases go through Over with a duration and a per-frame callback on a helper object
 * (OxygenSweep, GrabBeamMove, Truce), which carries state from one phase to the next. The
 * annihilation ray turns into BeamClash when the target can answer it, checked both before and
 * after charging. beamKey is allocated only when still zero, before any beam is drawn, and contest
 * outcomes are rolled with UnityEngine.Random.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>Destoroyah's attack routines: the aerial ram, the annihilation ray,
    /// the devouring finisher, the beam clash and the bite.</summary>
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// A flying ram: the Perfect form takes off if grounded, then pursues and flies a path
        /// whose end is recomputed each step by PassPoint, so the pass tracks a moving target; the
        /// hit flag keeps CollisionLands to at most one call.
        /// </summary>
        private IEnumerator AerialCollision(UnitRef t)
        {
            Use("collide");
            if (form == DeForm.Perfect && !aloft)
                for (var run = TakeOff(); run.MoveNext();) yield return null;
            if (!Alive(t)) yield break;
            for (var run = Pursue(t, 30f * S, FlyAlt + 6f * S, 1.4f); run.MoveNext();) yield return null;
            if (!Alive(t)) yield break;
            // start and dir are fixed before the pass, so the knock direction is measured from
            // where the dive began, not from mid-flight.
            var start = P3; var dir = Flat(Foot(t) - pos);
            bool hit = false;
            Roar(Chest, 0.8f);
            Vector3 contact = PassPoint(t, dir);
            for (var run = FlyPath(start - dir * (4f * S) + Vector3.up * (5f * S),
                contact + Vector3.up * (12f * S) - dir * (8f * S), contact, 1f, 1.6f,
                () => PassPoint(t, dir),
                (tt, _) => { if (hit) return; if ((Chest - Aim(t)).magnitude < KaijuOps.Girth(t) + GirthM * 2.5f)
                    { hit = true; CollisionLands(t, Flat(Aim(t) - start)); } }, true); run.MoveNext();)
            {
                // Once contact lands, the rest of the flight path is abandoned and the rebound
                // starts at once.
                if (hit) break;
                yield return null;
            }
            // A last distance check after the path ends catches contact reached on its final step,
            // using the same threshold of target girth plus 2.5 times GirthM.
            if (!hit && Alive(t) && (Chest - Aim(t)).magnitude < KaijuOps.Girth(t) + GirthM * 2.5f)
            { hit = true; CollisionLands(t, Flat(Aim(t) - start)); }
            if (hit)
                for (var run = Rebound(dir, 1f); run.MoveNext();) yield return null;
            for (var run = Recover(t, 26f * S, 1f); run.MoveNext();) yield return null;
            // After recovering, the Perfect form lands in about 60% of runs and otherwise stays
            // aloft.
            if (form == DeForm.Perfect && UnityEngine.Random.value < 0.6f)
                for (var run = Land(); run.MoveNext();) yield return null;
        }

        /// <summary>A charged ray swept across the target's ground; when the target
        /// can answer with a beam of its own it becomes a beam clash instead.</summary>
        private IEnumerator AnnihilationRay(UnitRef t)
        {
            Use("annihilate");
            // The clash is checked before Spend, so the clash path never reaches this Spend(45f);
            // BeamClash takes its own cost instead.
            if (CanClash(t) && Titans.ClashRoom(Foot(t), pos))
            {
                for (var run = BeamClash(t, annihilation: true); run.MoveNext();) yield return null;
            }
            else
            {
                // If the energy cannot be paid, the routine ends before any charge effect plays.
                if (!Spend(45f)) yield break;
                calls.Play(KaijuCue.DesBeamCharge, Chest, 1f, 1f);
                Titans.Warn(t, u, Mouth);
                Vector3 c = Aim(t);
                var ray = new OxygenSweep { c = c, t = t, owner = this };
                for (var run = Over(1.3f, ray.Charge); run.MoveNext();) yield return null;
                // The routine stops here only when t is dead and no current target remains.
                if (!Alive(t) && target == null) yield break;
                if (beamKey == 0) beamKey = VfxBeam.NewKey();
                // Checked again after charging, since the target may have become able to answer
                // during the 1.3 second charge.
                if (CanClashLate(t))
                {
                    for (var run = BeamClash(t, annihilation: true); run.MoveNext();) yield return null;
                    yield break;
                }
                ScreenFx.Wash(DePal.VioletDeep, 0.25f, 0.1f, 1.8f, 0.5f);
                OxyFires(ray.c);
                Anime.ImpactFrames(Mouth, DePal.Magenta, 2);
                // The sweep starts along the flat direction to the aim point and turns to a side
                // picked at random.
                ray.dir0 = Flat(ray.c - pos);
                ray.sweep = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                // Sweep distance is clamped to between 30 and 90 times S; a target 120S away is
                // swept at 90S, one 10S away at 30S.
                ray.dist = Mathf.Clamp(Hydra.Flat(ray.c, pos), 30f * S, 90f * S);
                // One dictionary is kept for the whole sweep, so each giant's budget holds over
                // every frame.
                ray.budget = new Dictionary<int, float>();
                for (var run = Over(2.2f, ray.Fire); run.MoveNext();) yield return null;
                for (var run = Over(0.5f, ray.Fade); run.MoveNext();) yield return null;
            }
        }

        /// <summary>The devouring finisher: a contested seize. Losing the contest
        /// costs him and throws him back; winning lets him drain the held one.</summary>
        private IEnumerator ApexPredation(UnitRef t)
        {
            Use("vs");
            Roar(Chest, 1f);
            for (var run = Rush(t, 9f * S); run.MoveNext();) yield return null;
            // A failed seize ends the move before any contest is rolled.
            if (!Seize(t)) yield break;
            // The contest is rolled before the lift, so the lift, dust and crush play whether he
            // wins or loses.
            bool ours = Wins(t);
            float girth = KaijuOps.Girth(t);
            var g0 = Foot(t);
            var dir = Flat(g0 - pos);
            // The held body is placed 0.6 girth past the foot along the approach and raised half a
            // girth; with girth 10 that is 6 forward and 5 up.
            var lie = g0 + dir * (girth * 0.6f) + Vector3.up * (girth * 0.5f);
            var grab = new GrabBeamMove { t = t, lie = lie, self = this, g0 = g0, dir = dir, girth = girth };
            for (var run = Over(0.55f, grab.Lift); run.MoveNext();) yield return null;
            Fx3D.DustBlast(OnGround(lie), 5f * S * Titans.Smoke);
            KaijuWorld.Hit(OnGround(lie), girth * 1.8f, 30f, Vector3.down, Harm.Blunt, Blow.Crush);
            ScreenFx.ShakeAt(Chest, 1.4f, 0.4f);
            // Lost contest: the hold is released with an atomic blast, he pays the contest cost
            // and is knocked back.
            if (!ours)
            {
                for (var run = Over(0.6f, grab.Glare); run.MoveNext();) yield return null;
                var ga = Aim(t);
                VfxKit.Explosion(ga, 4f * S, BlastKind.Atomic);        // contested: the release, paid against him
                Fx.Ring(ga, Fx.Rot(Vector3.up, Vector3.forward), girth, 34f * S, 0.5f, Pal.A(BePal.Ray, 0.7f), true, true);
                Fx3D.Flash(ga, BePal.Ray, 70f * S, 7f, 0.4f);
                Unseize(t, Vector3.zero, false);
                LoseContest(0.17f, ga, t);
                // The knock uses -dir, pushing him away from the target, and happens only if he is
                // still alive and fighting.
                if (!dying && Fighting) { Interrupt(); Knock(-dir); }
                yield break;
            }
            for (var run = Over(0.4f, grab.Charge); run.MoveNext();) yield return null;
            Share(t, 0.06f);
            Bleeding.Inflict(t, u, lie, Vector3.down, 2f);
            Anime.ImpactFrames(lie, DePal.Blade, 2);
            ScreenFx.Hitstop(0.12f, 0.04f);
            Sfx.Cue(KaijuCue.Smack, lie);
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            for (var run = Over(1.5f, grab.Beam); run.MoveNext();) yield return null;
            // The mouth opening is reset so it does not stay open after the beam.
            mouthK = 0f;
            Unseize(t, Vector3.zero, true);
            Roar(Chest, 1f);
            for (var run = Over(0.6f, grab.Roar); run.MoveNext();) yield return null;
        }

        /// <summary>Beam-against-beam duel: the winner is rolled from his pooled
        /// health against the rival's pool. A win leaves oxygen burning in the
        /// rival's body; a loss costs him and knocks him back.</summary>
        private IEnumerator BeamClash(UnitRef t, bool annihilation = false)
        {
            Use("clash");
            var be = t.beast; var hy = t.hydra; var sg = t.sgod;
            // Only one rival kind is used, beast first, then hydra, then sgod; if none is set or
            // its begin call refuses, the clash ends before anything is spent.
            if (!(be != null ? be.ClashBegin() : hy != null ? hy.Direct() : sg != null && sg.DeClashBegin(Chest))) yield break;
            if (hy != null) { hy.ClashSpend(); hy.RoarNow(); }
            // The cost is 45 for the annihilation form and 20 otherwise; the Spend result is not
            // checked here.
            Spend(annihilation ? 45f : 20f);
            if (aloft) aloft = false; staying = true;
            calls.Play(KaijuCue.DesBeamCharge, Chest, 1f, 1f);
            var truce = new Truce { t = t, self = this, be = be, hy = hy, sg = sg, annihilation = annihilation };
            for (var run = Over(1.2f, truce.Charge); run.MoveNext();)
                yield return null;
            if (!Alive(t))
            { EndClash(be, hy, sg, false, Vector3.zero); yield break; }
            // His strength is the hive's total hp if he has a hive, else his own hp, times the
            // power setting (at least 0.1), times 1.15 for the annihilation form, times BreathK.
            float mine = (hive != null ? hive.TotalHp : hp) * Mathf.Max(0.1f, Plugin.DeBeamPower.Value) * (annihilation ? 1.15f : 1f) * BreathK;
            // The rival pool is at least 1, so the ratio below never divides by zero.
            float theirs = Mathf.Max(1f, KaijuOps.Pool(t));
            // Win chance is mine/(mine+theirs) clamped to 0.25–0.78: 300 against 100 gives 0.75,
            // and 900 against 100 gives 0.9, capped at 0.78.
            bool win = UnityEngine.Random.value < Mathf.Clamp(mine / (mine + theirs), 0.25f, 0.78f);
            if (be != null) be.ClashFire();                                        // their beam is burning now too
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            truce.win = win;
            truce.wob = UnityEngine.Random.value * 10f;
            // The clash lasts 4.2 seconds for the annihilation form and 3.6 otherwise; the same
            // value times the screen wash.
            truce.D = annihilation ? 4.2f : 3.6f;
            truce.theirCol = be != null ? BePal.Ray : hy != null ? HyPal.Bolt : SgPal.Corona;
            ScreenFx.Wash(DePal.VioletDeep, 0.2f, 0.3f, truce.D, 0.5f);
            for (var run = Over(truce.D, truce.Clash); run.MoveNext();) yield return null;
            mouthK = 0f;
            var away = Flat(Foot(t) - pos);
            if (win) Fx.Star(be != null ? be.ClashMouth : Aim(t), 10f * S, DePal.Core, 0.3f);
            VfxKit.Explosion(win ? Aim(t) : Chest, 3f * S, BlastKind.Atomic);
            ScreenFx.ShakeAt(Chest, 1.8f, 0.5f);
            // On a win the rival gets oxygen through two Oxy calls, and an sgod rival also takes a
            // 0.15 share.
            if (win && Alive(t))                                                   // the fire is deep in their body
            {
                if (sg != null) Share(t, 0.15f);
                Oxy(t, 0, 40f); Oxy(t, 3, 30f);
            }
            // EndClash runs on every path that reaches here, win or loss, with the push direction
            // measured after the clash.
            EndClash(be, hy, sg, win, away);
            if (!win && !dying)
            {
                LoseContest(0.15f, Aim(t), t);
                staying = false;
                if (!dying && Fighting) { Interrupt(); Knock(-away); }
            }
        }

        /// <summary>
        /// A bite: 0.4 seconds of sparks, the mouth opens over 0.16 seconds, one reach test from
        /// the mouth, then the mouth closes over 0.3 seconds.
        /// </summary>
        private IEnumerator Bite(UnitRef t)
        {
            Vector3 c = Aim(t);
            // The spark count grows from 1 at the start to 3 at the end, from 1 + round(k*2).
            for (var run = Over(0.4f, (k, _) => { if (PerF(0.3f)) Fx3D.Sparks(Mouth, Fwd, 1 + Mathf.RoundToInt(k * 2f), 4f * S, DePal.Magenta, DePal.Violet); }); run.MoveNext();)
                yield return null;
            for (var run = Over(0.16f, (k, _) => mouthK = k); run.MoveNext();) yield return null;
            Vector3 m = Mouth;
            // Reach is the target's girth plus 6S, measured from the mouth after it opens.
            if (Alive(t) && (Aim(t) - m).magnitude < KaijuOps.Girth(t) + 6f * S)
            {
                if (t.Giant)
                {
                    Share(t, 0.04f); Bleeding.Inflict(t, u, m, Fwd, 1.3f);
                    KaijuOps.Reel(t, Flat(Foot(t) - pos));
                }
                else Hurt(t, Dmg(400f), Fwd * 6f);
                Chunks.Emit(ChunkKind.Blood, m, Fwd * 3f + Vector3.up * 2f, DePal.Blood, DePal.Crimson, 0.25f * S, 0.1f * S, 1.2f, 9f, 0.2f, groundY);
                Sfx.Cue(KaijuCue.Smack, m, 0.9f);
            }
            // HitSmall hits the area around the mouth whether or not the bite landed on t.
            HitSmall(m, 3f * S, 300f, Fwd * 4f, 6);
            for (var run = Over(0.3f, (k, _) => mouthK = 1f - k); run.MoveNext();) yield return null;
        }
    }
}
