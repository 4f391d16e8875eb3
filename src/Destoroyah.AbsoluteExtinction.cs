/*
 * Runs three coroutine moves for this kaiju: a grab that drops one target, the multi-phase
 * Absolute Extinction ultimate, and a contest move that either chills the kaiju or seizes, cuts
 * and beams the target. Each timed phase is an Over or Wait enumerator stepped with MoveNext,
 * yielding null once per frame until it ends, so phases run strictly one after another. The
 * ultimate's phase callbacks live on one ThroatRip instance, and its fields are filled in just
 * before the phase that reads them. The grab fills the carried and carryAt lists, keeps them
 * index-aligned, and empties both when it finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Chooses one of two paths from whether the target was a giant when the move began. A
        /// giant is gripped, lifted and slammed down. Smaller units near the target's foot are
        /// lifted together and then flung down.
        /// </summary>
        private IEnumerator Abduction(UnitRef t)
        {
            Use("abduct");
            bool giant = t.Giant;
            Vector3 c = Foot(t);
            // The wind-up always runs its full 0.9 s, even if the target dies; life is checked
            // only after it.
            for (var sub = Over(0.9f, delegate (float q, float h)
            {
                headLook = Vector3.Lerp(Aim(t) + Vector3.up * (20f * S), OnGround(Foot(t)), Fx.Out(q));
                lean = Mathf.Lerp(-20f, 34f, q);
                DrawSlicer(10f * S, q);
            }); sub.MoveNext();) yield return null;
            if (!Alive(t)) yield break;
            if (giant)
            {
                // Short-circuit order matters: Take is attempted only when Free succeeds, and the
                // move ends quietly if either fails.
                if (!Combat.Free(t) || !KaijuOps.Take(t)) yield break;
                float girth = KaijuOps.Girth(t);
                GripStart(t, GripBy.Legs, 0.6f);
                Vector3 g0 = Foot(t);
                for (var sub = Over(1.6f, delegate (float q, float h)
                {
                    // The first 70% lifts the held foe from g0 up to the chest. The last 30% lowers
                    // it back.
                    if (q < 0.7f)
                    {
                        float u = Fx.Out(q / 0.7f);
                        GripDrive(Vector3.Lerp(g0, Chest + Vector3.up * (2 * S), u));
                    }
                    else
                    {
                        // The drop phase is remapped to its own progress: at q = 0.85, (0.85 -
                        // 0.7) / 0.3 = 0.5 before easing.
                        float u = Fx.Out((q - 0.7f) / 0.3f);
                        GripDrive(Vector3.Lerp(Chest + Vector3.up * (2 * S), g0, u));
                    }
                }); sub.MoveNext();) yield return null;
                // GripEnd closes the grip opened by GripStart, once the lift path has brought the
                // foe back to g0.
                GripEnd(Vector3.down * 25f, true, 0.7f);
                Share(t, 0.08f);
                for (var sub = Wait(0.5f); sub.MoveNext();) yield return null;
                if (Alive(t))
                {
                    Fx3D.DustBlast(Foot(t), 4f * S * Titans.Smoke);
                    ScreenFx.ShakeAt(Chest, 1f, 0.3f);
                }
            }
            else
            {
                // scratch is refilled here; each found unit is paired with a carry point that
                // starts at the chest, so carried[i] and carryAt[i] always describe the same unit.
                SmallIn(Foot(t), 6f * S, scratch, 8);
                for (int i = 0; i < scratch.Count; i++)
                {
                    carried.Add(scratch[i]);
                    carryAt.Add(Chest);
                }
                for (var sub = Over(1.2f, delegate (float q, float h)
                {
                    float u = Fx.Out(q);
                    // FixedUpdate carries each unit to its carry point.
                    for (int i = 0; i < carried.Count; i++)
                    {
                        // A dead unit's carry point is left at its last value rather than removed,
                        // so indices stay aligned.
                        if (Alive(carried[i])) carryAt[i] = Vector3.Lerp(Foot(carried[i]), Chest + Vector3.up * (2 * S), u);
                    }
                }); sub.MoveNext();) yield return null;
                // Only units still alive after the lift are flung and hurt.
                for (int e = 0; e < carried.Count; e++)
                {
                    if (Alive(carried[e]))
                    {
                        Hydra.Fling(carried[e], Vector3.down * 20f + Random.insideUnitSphere * 5f);
                        Hurt(carried[e], Dmg(300f), Vector3.down * 10f);
                    }
                }
                // Both lists are cleared together so they are empty and still parallel for the
                // next grab.
                carried.Clear();
                carryAt.Clear();
            }
        }

        /// <summary>
        /// Two opening phases can be broken by a clash, which hands control to Clashed and ends the
        /// move. After Ultimate.End the sequence runs to the end: take off, fan the units out,
        /// charge and sweep the beam, gather the units on the marked giants, dive, land and settle.
        /// </summary>
        private IEnumerator AbsoluteExtinction()
        {
            ultOn = true;
            hive.ultUsed = true;
            ultBudget.Clear();
            Ultimate.Ward(u, 14f);
            invulnUntil = Time.time + 2f;
            ultCast = Ultimate.Begin(u, this, DePal.Violet, DePal.Magenta, "Absolute Extinction", null);
            ultCast.role = this;
            staying = true;
            KaijuMusic.Moment(u, false);
            Roar(Chest, 1f, true);
            ScreenFx.Wash(DePal.VioletDeep, 0.35f, 0.6f, 8f, 1.4f);
            var rip = new ThroatRip { self = this };
            IEnumerator step = Over(1.2f, rip.Roar);
            // Steps the roar one frame at a time so a clash appearing mid-phase stops it at once.
            while (step.MoveNext())
            {
                if (ultCast.clash != null) break;
                yield return null;
            }
            // Checked after the loop too, so a clash arriving on the final step is also routed
            // into Clashed.
            if (ultCast.clash != null) { for (var sub = Clashed(ultCast); sub.MoveNext();) yield return null; yield break; }
            Manifest(2, 4, 0.9f);
            step = Over(1.5f, rip.Threat);
            while (step.MoveNext())
            {
                if (ultCast.clash != null) break;
                yield return null;
            }
            if (ultCast.clash != null) { for (var sub = Clashed(ultCast); sub.MoveNext();) yield return null; yield break; }
            Ultimate.End(ultCast);
            Combat.Steadfast(u, 9f);
            UnitRef main = target;
            // With no living target, the aim point falls back to 40 S straight ahead.
            Vector3 c = Alive(main) ? Foot(main) : pos + Fwd * (40f * S);
            Vector3 dir0 = Flat(c - pos);
            // side is horizontal and perpendicular to dir0, used to spread units left and right of
            // the approach line.
            Vector3 side = Vector3.Cross(Vector3.up, dir0);
            // Takeoff effects play only if the kaiju is not already airborne.
            if (!aloft)
            {
                aloft = true;
                ResetFeet();
                calls.Play(KaijuCue.Takeoff, Chest, 0.3f);
                VfxKit.Downwash(GroundPos, 1f, 3f * S);
                Fx3D.DustBlast(GroundPos, 4f * S * Titans.Smoke);
            }
            float top = 30f * S;
            int fl = 0, gr = 0;
            for (int m = 0; m < mans.Count; m++)
            {
                Man p = mans[m];
                if (p.mode == MMode.Gone) continue;
                if (p.flyer)
                {
                    // Flyers alternate sides by count: the first goes to -1, the second to +1, and
                    // so on.
                    float s = (fl++ % 2 == 0 ? -1f : 1f);
                    Vector3 lift2 = P3 + Vector3.up * (top - alt + 6f * S) + side * (s * 14f * S) - dir0 * (4f * S);
                    ManPath(p, p.p + Vector3.up * (8f * S), lift2 - side * (s * 6f * S), lift2, 1.1f, -0.5f);
                }
                else
                {
                    float s = (gr % 2 == 0 ? -1f : 1f);
                    // Ground units alternate sides while the integer gr / 2 widens the spacing: gr
                    // 0 and 1 stand 10 S out, gr 2 and 3 stand 14 S out.
                    ManRun(p, OnGround(c - dir0 * (14f * S) + side * (s * (10f + 4f * (gr / 2)) * S)), 30f * S);
                    gr++;
                }
            }
            rip.top = top;
            for (var sub = Over(1.2f, rip.Rise); sub.MoveNext();) yield return null;
            // The target is re-read after the rise; if it died, the earlier aim point is kept.
            c = Alive(main) ? Foot(main) : c;
            // The beam reach is held to 30 S through 90 S: a target 120 S away gives 90 S.
            float dist = Mathf.Clamp(Hydra.Flat(c, pos), 30f * S, 90f * S);
            // A beam key is allocated once and reused by later casts.
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            calls.Play(KaijuCue.DesBeamCharge, Chest, 0.1f);
            ScreenFx.Wash(DePal.VioletDeep, 0.45f, 0.2f, 1.2f, 0.5f);
            rip.c = c;
            rip.main = main;
            for (var sub = Over(1.1f, rip.Cock); sub.MoveNext();) yield return null;
            Sfx.Cue(KaijuCue.PowerBlast, Chest);
            Sfx.Cue(KaijuCue.DesUltBeam, Chest);
            chestRaySoundAt = Time.time;
            Fx3D.Flash(FlowerAt, DePal.Magenta, 140f * S, 10f, 0.6f);
            Anime.ImpactFrames(FlowerAt, DePal.Magenta, 2, 0.07f);
            Anime.BurstLines(FlowerAt, DePal.Core, 40f * S, 36, 0.3f);
            ScreenFx.ShakeAt(Chest, 1.6f, 0.5f);
            rip.sweepSide = Random.value < 0.5f ? 1 : -1;
            rip.side = side;
            rip.dist = dist;
            rip.dir0 = dir0;
            // Sweep counters are reset so a previous cast cannot leak into this sweep.
            rip.leapt = rip.passed = 0;
            for (var sub = Over(3f, rip.Sweep); sub.MoveNext();) yield return null;
            BeamDetonate();
            mouthK = 0f;
            var marks = new List<UnitRef>();
            for (int i = 0; i < foes.Count; i++)
                if (Alive(foes[i]) && foes[i].Giant && Hydra.Flat(Foot(foes[i]), pos) < 130f * S) marks.Add(foes[i]);
            if (marks.Count == 0 && Alive(main)) marks.Add(main);
            var focus = marks.Count > 0 ? marks[0] : null;
            Vector3 fc = focus != null ? Foot(focus) : c;
            // rc is at least 1 to avoid dividing by zero; with 4 units the ring angles are 0, 90,
            // 180 and 270 degrees.
            int rn = 0, rc = Mathf.Max(1, ManCount);
            for (int m = 0; m < mans.Count; m++)
            {
                Man p = mans[m];
                if (p.mode == MMode.Gone) continue;
                float a = (rn++) * 360f / rc;
                // Flyers ring the focus at 26 S and ground units at 18 S.
                Vector3 to = fc + Quaternion.Euler(0f, a, 0f) * Vector3.forward * (p.flyer ? 26f : 18f) * S;
                if (p.flyer) ManPath(p, p.p + Vector3.up * (6f * S), to + Vector3.up * (26f * S), to + Vector3.up * (20f * S), 0.8f, -0.4f);
                else ManRun(p, OnGround(to), 34f * S);
            }
            rip.fc = fc;
            for (var sub = Over(0.8f, rip.Gather); sub.MoveNext();) yield return null;
            float land = 0.7f;
            int si = 0;
            for (int m = 0; m < mans.Count; m++)
            {
                Man p = mans[m];
                // With no marks, every unit is skipped and none leaps.
                if (p.mode == MMode.Gone || marks.Count == 0) continue;
                // Marks are handed out round-robin: with two marks, units alternate between them.
                UnitRef v = marks[si++ % marks.Count];
                Vector3 m0 = Alive(v) ? Ultimate.Mid(v) : fc;
                // Each unit lands on the outward side of its mark, offset by half its girth and
                // raised 0.3 of it.
                Vector3 mv = Flat(p.p - m0) * (KaijuOps.Girth(v) * 0.5f) + Vector3.up * (KaijuOps.Girth(v) * 0.3f);
                if (p.flyer) ManPath(p, p.p + Vector3.up * (3f * S), m0 + mv + Vector3.up * (10f * S), m0 + mv, land, 1.8f, v, mv);
                else ManLeap(p, m0 + mv, land);
            }
            rip.strikeAt = focus != null ? Ultimate.Mid(focus) : fc;
            rip.focus = focus;
            rip.marks = marks;
            rip.land = land;
            rip.burst = false;
            rip.from = P3;
            // The dive lasts land + 0.1 = 0.8 s, so it outlasts the 0.7 s landings by 0.1 s.
            for (var sub = Over(land + 0.1f, rip.Dive); sub.MoveNext();) yield return null;
            ClearProxies(true);
            for (var sub = Rebound(Fwd, 0.8f); sub.MoveNext();) yield return null;
            for (var sub = Land(); sub.MoveNext();) yield return null;
            // Cost: all banked power spent to project it.
            energy = 0f;
            for (var sub = Over(1.8f, rip.Settle); sub.MoveNext();) yield return null;
            UltDone();
        }

        /// <summary>
        /// The outcome is fixed once by Wins before the rush. A loss drains and chills the kaiju; a
        /// win seizes the target, adds the cuts that are available, and then beams it.
        /// </summary>
        private IEnumerator AbsoluteZero(UnitRef t)
        {
            Use("vs");
            bool wins = Wins(t);
            Roar(Chest, 1f, false);
            for (var sub = Rush(t, 10f * S); sub.MoveNext();) yield return null;
            if (!Alive(t)) yield break;
            var beam = new HoldBeamMove { self = this, t = t };
            if (!wins)
            {
                // The drain point sits in front of the target along its facing, at 0.6 of its
                // girth.
                Vector3 chest = Aim(t) + KaijuOps.Facing(t) * (KaijuOps.Girth(t) * 0.6f);
                Color frost = new Color(0.65f, 0.9f, 1f);
                var drain = new FrostDrainStep { chest = chest, frost = frost, beam = beam };
                for (var sub = Over(0.7f, drain.Glow); sub.MoveNext();) yield return null;
                for (var sub = Over(1f, drain.Drain); sub.MoveNext();) yield return null;
                Fx3D.Flash(Chest, frost, 50f * S, 6f, 0.4f);
                LoseContest(0.22f, chest, t);
                // Penalties apply only while the kaiju is alive and still fighting.
                if (!dying && Fighting)
                {
                    Chill(8f, true);
                    noRegenUntil = Time.time + 8f;
                    // Max keeps a longer division lock already in place instead of shortening it.
                    noDivideUntil = Mathf.Max(noDivideUntil, Time.time + 8f);
                    Interrupt();
                    StartCoroutine(Run(FrozenStill(2.5f), false));
                }
                yield break;
            }
            // If the seize fails the move ends without effect.
            if (!Seize(t)) yield break;
            beam.hold = Aim(t);
            if (PincerUp)
            {
                // The sweep direction is picked at random, -1 or +1.
                var sweep = new TailSweepStep { vs = Random.value < 0.5f ? -1f : 1f, beam = beam };
                for (var sub = Over(0.4f, sweep.WindUp); sub.MoveNext();) yield return null;
                for (var sub = Over(0.22f, sweep.Sweep); sub.MoveNext();) yield return null;
                twist = 0f;
                tailSwing = 0f;
                Share(t, 0.06f);
                Fx3D.Sparks(PincerTip, Vector3.up, 20, 14f, Color.white, MePal.Hazard, 0.06f);
                Sfx.Cue(KaijuCue.SwordClang, PincerTip);
                ScreenFx.Hitstop(0.08f, 0.05f);
            }
            if (HornUp)
            {
                // The target is released for the slicer and must be seized again. If it cannot be,
                // a smaller 0.04 share is applied and the move ends.
                Unseize(t, Vector3.zero, false);
                for (var sub = VariableSlicerOn(t, 0.08f); sub.MoveNext();) yield return null;
                if (!Seize(t)) { Share(t, 0.04f); yield break; }
            }
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            // The beam passes what the cuts left of 0.18: with pincer and horn both up, 0.18 -
            // 0.06 - 0.08 = 0.04.
            beam.want = 0.18f - (PincerUp ? 0.06f : 0f) - (HornUp ? 0.08f : 0f);
            for (var sub = Over(1.1f, beam.Beam); sub.MoveNext();) yield return null;
            // The release push points horizontally from the kaiju toward the target's foot, scaled
            // by 4.
            Vector3 pin = Flat(Foot(t) - pos) * 4f;
            // The mouth is closed before the final release.
            mouthK = 0f;
            Unseize(t, pin, true);
        }
    }
}
