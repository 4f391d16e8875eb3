using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>Destoroyah's attack routines: the aerial ram, the annihilation ray,
    /// the devouring finisher, the beam clash and the bite.</summary>
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        private IEnumerator AerialCollision(UnitRef t)
        {
            Use("collide");
            if (form == Form.Standing && !aloft)
                for (var run = TakeOff(); run.MoveNext();) yield return null;
            // The target can die during take-off or pursuit, so it is checked after each.
            if (!Alive(t)) yield break;
            for (var run = Pursue(t, 30f * S, FlyAlt + 6f * S, 1.4f); run.MoveNext();) yield return null;
            if (!Alive(t)) yield break;
            var start = P3; var dir = Flat(Foot(t) - pos);
            bool hit = false;
            Roar(Chest, 0.8f);
            Vector3 contact = PassPoint(t, dir);
            for (var run = FlyPath(start - dir * (4f * S) + Vector3.up * (5f * S),
                contact + Vector3.up * (12f * S) - dir * (8f * S), contact, 1f, 1.6f,
                () => CoupleAit(start, dir, t.genes.GirthWorld),
                (tt, _) => { if (hit) return; if ((Chest - Aim(t)).magnitude < KaijuOps.Girth(t) + GirthM * 2.5f)
                    { hit = true; CollisionLands(t, Flat(Aim(t) - start)); } }, true); run.MoveNext();)
            {
                // The flight callback may land the hit mid-path; stopping here skips the rest of
                // the pass.
                if (hit) break;
                yield return null;
            }
            // This last check catches contact that only comes about once the path has ended.
            if (!hit && Alive(t) && (Chest - Aim(t)).magnitude < KaijuOps.Girth(t) + GirthM * 2.5f)
            { hit = true; CollisionLands(t, Flat(Aim(t) - start)); }
            if (hit)
                for (var run = Rebound(dir); run.MoveNext();) yield return null;
            for (var run = Recover(t, 26f * S); run.MoveNext();) yield return null;
            // After the pass, in standing form there is a 60% chance he lands.
            if (form == Form.Standing && UnityEngine.Random.value < 0.6f)
                for (var run = Land(); run.MoveNext();) yield return null;
        }

        /// <summary>A charged ray swept across the target's ground; when the target
        /// can answer with a beam of its own it becomes a beam clash instead.</summary>
        private IEnumerator AnnihilationRay(UnitRef t)
        {
            Use("annihilate");
            if (CanClash(t) && Titans.ClashRoom(Foot(t), pos))
            {
                for (var run = BeamClash(t, annihilation: true); run.MoveNext();) yield return null;
            }
            else
            {
                if (!Spend(45f)) yield break;
                calls.Play(KaijuCue.DesBeamCharge, Chest, 1f, 1f);
                Titans.Warn(t, u, Mouth);
                Vector3 c = Aim(t);
                for (var run = Over(1.3f, (_, k) =>
                {
                    mouthK = Mathf.Max(mouthK, k);
                    Crumbs.Shock(Mouth, S, 5 + Mathf.Max(0, Mathf.RoundToInt(aimK * 2f)));
                }); run.MoveNext();) yield return null;
                // The ray still fires at a dead target while another target is held.
                if (!Alive(t) && target == null) yield break;
                if (beamKey == 0) beamKey = VfxBeam.NewKey();
                // The target may have become able to answer during the charge, so this is checked
                // again before firing.
                if (CanClashLate(t))
                {
                    for (var run = BeamClash(t, annihilation: true); run.MoveNext();) yield return null;
                    yield break;
                }
                ScreenFx.Wash(DePal.VioletDeep, 0.25f, 0.1f, 1.8f, 0.5f);
                OxyFires(c);
                Anime.ImpactFrames(Mouth, DePal.Magenta, 2);
                var dir0 = Flat(c - pos);
                // A random sign picks which side the sweep swings to first.
                float sweep = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                // Reach is kept between 30 and 90 scaled units, whatever the target's distance.
                float dist = Mathf.Clamp(Hydra.Flat(c, pos), 30f * S, 90f * S);
                // One dictionary is kept for the whole sweep, so Loose sees the same budget on
                // every frame.
                var budget = new Dictionary<int, float>();
                for (var run = Over(2.2f, (_, k) =>
                {
                    // Over the sweep, b runs from 0 to 1.7. The reach factor falls from 1.15 to
                    // about 0.88, and the side swing covers just under one sine cycle.
                    float b = k * 1.7f;
                    Vector3 perp = Vector3.Cross(Vector3.up, dir0);
                    Vector3 d = (dir0 + perp * (sweep * 0.55f * Mathf.Sin(b * 3.2f))).normalized;
                    float reach = dist * Mathf.Clamp(1.15f - b * 0.16f, 0.7f, 1.15f);
                    Face(pos + d * 50f);
                    Vector3 cur = pos + d * reach - Foot(t);
                    VfxBeam.Line(Mouth, Mouth + d * 18f * S, cur - d * (24f * S), cur + d * (32f * S),
                        DePal.White, DePal.Magenta,
                        S, beamKey, OxyFlicker(), 1.2f, 1f, VfxBeam.StableSeed);
                    Crumbs.Cut(Mouth, Mouth + d * 16f * S, S, 4);
                    StructureStorm.Loose(pos + d * (1.8f * S), d, Mouth + d * (6f * S), 30f * S, beamKey, dt, budget);
                }); run.MoveNext();) yield return null;
                for (var run = Over(0.5f, (_, k) =>
                {
                    mouthK = (1f - k) * 0.6f;
                    Crumbs.Shock(Mouth, S, 2 + Mathf.Max(0, Mathf.RoundToInt(aimK)), 0.7f);
                }); run.MoveNext();) yield return null;
            }
        }

        /// <summary>The devouring finisher: a contested seize. Losing the contest
        /// costs him and throws him back; winning lets him drain the held one.</summary>
        private IEnumerator ApexPredation(UnitRef t)
        {
            Use("vs");
            Roar(Chest);
            for (var run = Rush(t, 9f * S); run.MoveNext();) yield return null;
            if (!Seize(t)) yield break;
            // The contest is rolled before the seize animation plays, and every later branch
            // follows this result.
            bool ours = Wins(t);
            float girth = KaijuOps.Girth(t);
            var g0 = Foot(t);
            var dir = Flat(g0 - pos);
            var lie = g0 + dir * (girth * 0.6f) + Vector3.up * (girth * 0.5f);
            for (var run = Over(0.55f, (_, k) =>
            {
                mouthK = k;
                // Each frame moves him a fraction of the remaining way toward the held body, so he
                // closes in smoothly.
                Chest = Vector3.Lerp(Chest, lie, k * 0.25f);
                Crumbs.Shock(Mouth, S, 2 + Mathf.Max(0, Mathf.RoundToInt(aimK)), 0.6f);
                Face(lie);
            }); run.MoveNext();) yield return null;
            Fx3D.DustBlast(OnGround(lie), 5f * S * Titans.Smoke);
            KaijuWorld.Hit(OnGround(lie), girth * 1.8f, 30f, Vector3.down, Harm.Blunt, Blow.Crush);
            ScreenFx.ShakeAt(Chest, 1.4f, 0.4f);
            if (!ours)
            {
                for (var run = Over(0.6f, (_, k) => mouthK = 1f - k); run.MoveNext();) yield return null;
                var ga = Aim(t);
                VfxKit.Explosion(ga, 4f * S, BlastKind.Atomic);        // contested: the release, paid against him
                Fx.Ring(ga, Fx.Rot(Vector3.up, Vector3.forward), girth, 34f * S, 0.5f, Pal.A(BePal.Ray, 0.7f), true, true);
                Fx3D.Flash(ga, BePal.Ray, 70f * S, 7f, 0.4f);
                // On a loss the target is released with the last flag false; after a drain it is
                // released with true.
                Unseize(t, Vector3.zero, false);
                LoseContest(0.17f, ga, t);
                // He is thrown back, away from the target.
                if (!dying && Fighting) { Interrupt(); Knock(-dir); }
                yield break;
            }
            for (var run = Over(0.4f, (_, k) =>
            {
                mouthK = 1f - k;
                Chest = Vector3.Lerp(Chest, Aim(t), k * 0.05f);
                for (int side = -1; side <= 1; side += 2)
                    JetT(Mouth + Perp(Flat(Aim(t) - Mouth)) * (14f * S * side), new Vector3(-0.4f * side, -0.9f, 0f), 0.3f);
                Crumbs.Shock(Chest, S, 3, 0.9f);
            }); run.MoveNext();) yield return null;
            Share(t, 0.06f);
            Bleeding.Inflict(t, u, lie, Vector3.down, 2f);
            Anime.ImpactFrames(lie, DePal.Blade, 2);
            ScreenFx.Hitstop(0.12f, 0.04f);
            Sfx.Cue(KaijuCue.Smack, lie);
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            for (var run = Over(1.5f, (_, k) =>
            {
                var acid = Vector3.Lerp(Mouth, lie, 0.5f);
                VfxBeam.Line(Mouth, acid, lie, lie + UnityEngine.Random.onUnitSphere * 3f * S,
                    DePal.Emerald, DePal.White, S, beamKey, OxyFlicker(), 0.8f, 1f, VfxBeam.StableSeed);
                Chunks.Emit(ChunkKind.Blood, Mouth, -dir * UnityEngine.Random.Range(1f, 4f) + Vector3.up * 0.3f,
                    DePal.Blood, DePal.Crimson, 0.25f * S, 1.5f * S, 1.2f, 9f, 0.15f, groundY);
                Crumbs.Shock(Mouth, S, 1);
                mouthK = (1f - k) * 0.7f;
                // The pull toward the target is capped at a quarter of the gap per frame.
                Chest = Vector3.Lerp(Chest, Aim(t), Mathf.Min(k, 0.25f));
            }); run.MoveNext();) yield return null;
            mouthK = 0f;
            Unseize(t, Vector3.zero, true);
            Roar(Chest);
            for (var run = Over(0.6f, (_, k) =>
            {
                mouthK = k * 0.3f;
                if (UnityEngine.Random.value < 0.06f) Caves.BurstFireTrue(OnGround(lie), 2 * S, 1, 0, 16f);
            }); run.MoveNext();) yield return null;
        }

        /// <summary>Beam-against-beam duel: the winner is rolled from his pooled
        /// health against the rival's pool. A win leaves oxygen burning in the
        /// rival's body; a loss costs him and knocks him back.</summary>
        private IEnumerator BeamClash(UnitRef t, bool annihilation = false)
        {
            Use("clash");
            var be = t.beast; var hy = t.hydra; var sg = t.sgod;
            // The clash goes ahead only if whichever rival type is present agrees to it. With none
            // of the three present, it quits before anything is spent.
            if (!(be != null ? be.ClashBegin() : hy != null ? hy.Direct() : sg != null && sg.DeClashBegin(Chest))) yield break;
            if (hy != null) { hy.ClashSpend(); hy.RoarNow(); }
            Spend(annihilation ? 45f : 20f);
            if (aloft) aloft = false; staying = true;
            calls.Play(KaijuCue.DesBeamCharge, Chest, 1f, 1f);
            Vector3 meet = Aim(t);
            for (var run = Over(1.2f, (_, k) => { mouthK = Mathf.Max(mouthK, k); Crumbs.Shock(Mouth, S, 4 + Mathf.Max(0, Mathf.RoundToInt(k * 3f))); }); run.MoveNext();)
                yield return null;
            // Even when the target has died, EndClash still runs so the rival's clash state is
            // released.
            if (!Alive(t))
            { EndClash(be, hy, sg, false, Vector3.zero); yield break; }
            // The power setting is floored at 0.1, so a zero or negative value still leaves him a
            // small chance. The annihilation ray adds 15%.
            float mine = (hive != null ? hive.TotalHp : hp) * Mathf.Max(0.1f, Plugin.DeBeamPower.Value) * (annihilation ? 1.15f : 1f) * BreathK;
            // The rival's pool is floored at 1, so the ratio never divides by zero when both pools
            // are empty.
            float theirs = Mathf.Max(1f, KaijuOps.Pool(t));
            // Win chance is his share of the combined pools, held between 0.25 and 0.78 so neither
            // side is ever certain to win. For example, 300 against 100 gives 0.75, and 900
            // against 100 gives 0.9, which is cut to 0.78.
            bool win = UnityEngine.Random.value < Mathf.Clamp(mine / (mine + theirs), 0.25f, 0.78f);
            if (be != null) be.ClashFire();                                        // their beam is burning now too
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            float wob = UnityEngine.Random.value * 10f, fxT = 0f, crackT = 0f;
            float D = annihilation ? 4.2f : 3.6f;
            var theirCol = be != null ? BePal.Ray : hy != null ? HyPal.Bolt : SgPal.Corona;
            // Both beams meet halfway between his mouth and the target.
            meet = Vector3.Lerp(Mouth, meet, 0.5f);
            ScreenFx.Wash(DePal.VioletDeep, 0.2f, growFromBud, D, 0.5f);
            for (var run = Over(D, (_, k) =>
            {
                fxT -= dt;
                crackT -= dt;
                wob += dt * (win ? 14f : 9f) * Titans.Flow;
                float t2n = Mathf.Max(0.1f, Plugin.DeBeamPower.Value);
                // On a win, the shred rate climbs from 0.3 to 1.0 of full over the clash. On a
                // loss, it fades from full to zero. At k = 0.5 on a win the factor is 1.5 × 0.65 =
                // 0.975.
                float shred = 1.5f * (win ? (0.3f + 0.7f * k) : (1f - k)) * t2n * dt / S;  // their fire on the shells
                // Armour is never shredded while a battle royale is running.
                if (!BattleRoyale.Active) BattleRoyale.ShredArmor(t, shred);
                Vector3 their = be != null ? be.ClashMouth : Aim(t);
                VfxBeam.Line(Mouth, meet, meet, meet, BePal.White, Color.Lerp(BePal.Ray, DePal.Violet, Mathf.Abs(Mathf.Sin(wob * 0.23f))),
                    S, beamKey, OxyFlicker() * Mathf.Lerp(0.5f, 1f, k), 0.8f + 0.4f * k, 1f, VfxBeam.StableSeed);
                // The rival's beam uses the next key so the two lines are drawn separately.
                VfxBeam.Line(their, meet, meet, meet, DePal.White, theirCol, S, beamKey + 1, OxyFlicker() * Mathf.Lerp(0.3f, 0.8f, k),
                    0.8f + 0.3f * k, 1f, VfxBeam.StableSeed);
                if (k > 0.4f) Crumbs.Cut(Mouth, meet, S, annihilation ? 16 : 10);
                // Both timers count down by frame time and are reset to random gaps, so sparks and
                // fires come at irregular intervals rather than every frame.
                if (crackT <= 0f)
                {
                    crackT = UnityEngine.Random.Range(0.18f, 0.4f);
                    Crumbs.Shock(meet, S, win ? 5 : 3, 0.5f);
                }
                if (fxT <= 0f)
                {
                    fxT = UnityEngine.Random.Range(0.09f, 0.2f);
                    if (UnityEngine.Random.value < 0.08f) OxyFires(meet + UnityEngine.Random.onUnitSphere * 3f * S);
                }
                mouthK = 1f;
                Crumbs.Shock(Mouth, S, 4 + Mathf.Max(0, Mathf.RoundToInt((win ? 5f : 0f) + k * 2f)), 0.5f);
            }); run.MoveNext();) yield return null;
            mouthK = 0f;
            var away = Flat(Foot(t) - pos);
            if (win) Fx.Star(be != null ? be.ClashMouth : Aim(t), 10f * S, DePal.Core, growFromBud);
            VfxKit.Explosion(win ? Aim(t) : Chest, 3f * S, win ? BlastKind.Atomic : (be != null ? BlastKind.Nitro : BlastKind.Atomic));
            ScreenFx.ShakeAt(Chest, 1.8f, 0.5f);
            if (win && Alive(t))                                                   // the fire is deep in their body
            {
                if (sg != null) Share(t, 0.15f);
                Oxy(t, 0, 40f); Oxy(t, 3, 30f);
            }
            EndClash(be, hy, sg, win, away);
            if (!win && !dying)
            {
                LoseContest(0.15f, Aim(t), t);
                staying = false;
                if (!dying && Fighting) { Interrupt(); Knock(-away); }
            }
        }

        private IEnumerator Bite(UnitRef t)
        {
            Vector3 c = Aim(t);
            for (var run = Over(0.4f, (_, k) => Crumbs.Shock(Mouth, S, 1 + Mathf.Max(0, Mathf.RoundToInt(k * 2f)))); run.MoveNext();)
                yield return null;
            for (var run = Over(0.16f, (_, k) => mouthK = k); run.MoveNext();) yield return null;
            Vector3 m = Mouth;
            // Reach is measured from the mouth once it has opened, out to the target's girth plus
            // 6 scaled units.
            if (Alive(t) && (Aim(t) - m).magnitude < KaijuOps.Girth(t) + 6f * S)
            {
                // Giants take a share, bleeding and a reel. Anything smaller takes flat damage
                // instead.
                if (t.Giant)
                {
                    Share(t, 0.04f); Bleeding.Inflict(t, u, m, Fwd, 1.3f);
                    KaijuOps.Reel(t, Flat(Foot(t) - pos));
                }
                else Hurt(t, Dmg(400f), Fwd * 6f);
                Chunks.Emit(ChunkKind.Blood, m, Fwd * 3f + Vector3.up * 2f, DePal.Blood, DePal.Crimson, 0.25f * S, 0.1f * S, 1.2f, 9f, 0.2f, groundY);
                Sfx.Cue(KaijuCue.Smack, m, 0.9f);
            }
            // Small units near the mouth are struck whether or not the bite landed.
            HitSmall(m, 3f * S, 300f, Fwd * 4f, 6);
            for (var run = Over(growFromBud, (_, k) => mouthK = 1f - k); run.MoveNext();) yield return null;
        }
    }
}
