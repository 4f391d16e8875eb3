using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        private IEnumerator Abduction(UnitRef t)
        {
            Use("abduct");
            // Size is read before the wind-up, so the branch taken cannot change mid-move.
            bool giant = t.Giant;
            Vector3 c = Foot(t);
            yield return Over(0.9f, delegate (float q, float h)
            {
                headLook = Vector3.Lerp(Aim(t) + Vector3.up * (20f * S), OnGround(Foot(t)), Fx.Out(q));
                lean = Mathf.Lerp(-20f, 34f, q);
                DrawSlicer(10f * S);
            });
            // The target may die during the wind-up.
            if (!Alive(t)) yield break;
            if (giant)
            {
                // The grab needs a free target and a successful Take; otherwise the move ends.
                if (!Combat.Free(t) || !KaijuOps.Take(t)) yield break;
                float girth = KaijuOps.Girth(t);
                GripStart(t, GripBy.Legs, 0.6f);
                Vector3 g0 = Foot(t);
                yield return Over(1.6f, delegate (float q, float h)
                {
                    // The first 70% lifts from g0 up to the chest while t eases from 0.33 to 0.03.
                    // The last 30% lowers back while t rises again.
                    if (q < 0.7f)
                    {
                        float u = Fx.Out(q / 0.7f);
                        KaijuOps.Act(t, new KaijuAct { k = AK.Snatch, at = Vector3.Lerp(g0, Chest + Vector3.up * (2 * S), u), to = c, t = (1f - u) * 0.3f + 0.03f, mag = 1f });
                    }
                    else
                    {
                        float u = Fx.Out((q - 0.7f) / 0.3f);
                        KaijuOps.Act(t, new KaijuAct { k = AK.Snatch, at = Vector3.Lerp(Chest + Vector3.up * (2 * S), g0, u), to = c, t = u * 0.3f + 0.03f, mag = 1f });
                    }
                });
                GripEnd(Vector3.down * 25f, true, 0.7f);
                Share(t, 0.08f);
                yield return Wait(0.5f);
                if (Alive(t))
                {
                    Fx3D.DustBlast(Foot(t), 4f * S * Titans.Smoke);
                    ScreenFx.ShakeAt(Chest, 1f, growFromBud);
                }
            }
            else
            {
                // Collects up to 8 small units within 6 * S into scratch.
                SmallIn(Foot(t), 6f * S, scratch, 8);
                for (int i = 0; i < scratch.Count; i++)
                {
                    // carryAt is kept index-parallel with carried.
                    carried.Add(scratch[i]);
                    carryAt.Add(Chest);
                }
                yield return Over(1.2f, delegate (float q, float h)
                {
                    float u = Fx.Out(q);
                    for (int i = 0; i < carried.Count; i++)
                    {
                        KaijuOps.Act(carried[i], new KaijuAct { k = AK.Snatch, at = Vector3.Lerp(Foot(carried[i]), Chest + Vector3.up * (2 * S), u), to = c, t = 0.04f, mag = 0.8f });
                    }
                });
                // Only survivors of the carry are flung and hurt.
                for (int e = 0; e < carried.Count; e++)
                {
                    if (Alive(carried[e]))
                    {
                        Hydra.Fling(carried[e], Vector3.down * 20f + Random.insideUnitSphere * 5f);
                        Hurt(carried[e], Dmg(300f), Vector3.down * 10f);
                    }
                }
                carried.Clear();
                carryAt.Clear();
            }
        }

        private IEnumerator AbsoluteExtinction()
        {
            ultOn = true;
            hive.ultUsed = true;
            ultBudget.Clear();
            Ultimate.Ward(u, 14f);
            invulnUntil = Time.time + 2f;
            ultCast = Ultimate.Begin(u, this, DePal.Violet, DePal.Magenta, "Absolute Extinction");
            ultCast.role = this;
            staying = true;
            KaijuMusic.Moment(u, false);
            Roar(Chest, 1f, true);
            ScreenFx.Wash(DePal.VioletDeep, 0.35f, 0.6f, 8f, 1.4f);
            IEnumerator step = Over(1.2f, delegate { Face(target.P, 4f, 1.4f); DrawSlicer(0f, 4f); });
            // Step the wind-up one frame at a time so that a clash can cut it short between
            // frames.
            while (step.MoveNext())
            {
                if (ultCast.clash != null) break;
                yield return null;
            }
            // Checked again after the loop, which also ends when the step runs out; a clash hands
            // the rest of the move to Clashed.
            if (ultCast.clash != null) { yield return Clashed(ultCast); yield break; }
            Manifest(2, 4, 0.9f);
            bool spread = false;
            step = Over(1.5f, delegate (float q, float h)
            {
                if (!spread && q >= 0.6f) { wingSpread = 1f; lift = 35f * S; Roar(Chest, 1.3f, true); spread = true; }
                Face(target.P, 4.5f, 1.4f); DrawSlicer(0f, 4f);
            });
            while (step.MoveNext())
            {
                if (ultCast.clash != null) break;
                yield return null;
            }
            if (ultCast.clash != null) { yield return Clashed(ultCast); yield break; }
            // The cast ends only after both wind-up stages pass without a clash; nothing after
            // this point checks for one.
            Ultimate.End(ultCast);
            Combat.Steadfast(u, 9f);
            UnitRef main = target;
            // If the main target is dead, aim at a point 40 * S ahead.
            Vector3 c = Alive(main) ? Foot(main) : pos + Fwd * (40f * S);
            Vector3 dir0 = Flat(c - pos);
            Vector3 side = Vector3.Cross(Vector3.up, dir0);
            if (!aloft)
            {
                aloft = true;
                ResetFeet();
                calls.Play(KaijuCue.Takeoff, Chest, growFromBud);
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
                    // Flyers alternate sides: the first goes to -1, the second to +1, the third to
                    // -1.
                    float s = (fl++ % 2 == 0 ? -1f : 1f);
                    Vector3 lift2 = P3 + Vector3.up * (top - alt + 6f * S) + side * (s * 14f * S) - dir0 * (4f * S);
                    ManPath(p, p.p + Vector3.up * (8f * S), lift2 - side * (s * 6f * S), lift2, 1.1f, -0.5f);
                }
                else
                {
                    // Ground escorts pair up on alternate sides, each pair 4 * S further out: gr 0
                    // is at -10 * S, 1 at +10 * S, 2 at -14 * S, 3 at +14 * S.
                    float s = (gr % 2 == 0 ? -1f : 1f);
                    ManRun(p, OnGround(c - dir0 * (14f * S) + side * (s * (10f + 4f * (gr / 2)) * S)), 30f * S);
                    gr++;
                }
            }
            yield return Over(1.2f, delegate
            {
                Vector3 to = Quaternion.Euler(0f, 0f, 35f) * (c - P3).normalized;
                Hover(top);
                FaceTo(to);
                Glide(to, 26f * S, 20, 75f);
                DrawSlicer(0f, 4f);
            });
            // Refresh the aim point while the main target lives; otherwise keep the last one.
            c = Alive(main) ? Foot(main) : c;
            // Beam reach is held between 30 * S and 90 * S.
            float dist = Mathf.Clamp(Hydra.Flat(c, pos), 30f * S, 90f * S);
            // The key is made once and reused by both beam moves.
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            calls.Play(KaijuCue.DesBeamCharge, Chest, 0.1f);
            ScreenFx.Wash(DePal.VioletDeep, 0.45f, 0.2f, 1.2f, 0.5f);
            yield return Over(1.1f, delegate (float q, float h)
            {
                VfxBeam.Ensure(u, ref beamKey, mount, "Weapon_Antiproton", false, DePal.Violet, 0.14f * S, 380f * S, null, false).Hold(Fx.SS(0.2f, 1f, q), null);
                headLook = Vector3.Lerp(P + Vector3.up * (50f * S), OnGround(Foot(target)), Fx.Out(Fx.SS(0f, 0.4f, q)));
                lean = Mathf.Lerp(0f, -14f, q);
                aFlare = Fx.SS(0.2f, 1f, q) * (0.3f + 0.7f * Mathf.Sin(h * 17f));
                DrawSlicer(0f, 4f);
            });
            Sfx.Cue(KaijuCue.PowerBlast, Chest);
            Sfx.Cue(KaijuCue.DesUltBeam, Chest);
            chestRaySoundAt = Time.time;
            Fx3D.Flash(FlowerAt, DePal.Magenta, 140f * S, 10f, 0.6f);
            Anime.ImpactFrames(FlowerAt, DePal.Magenta, 2, 0.07f);
            Anime.BurstLines(FlowerAt, DePal.Core, 40f * S, 36, growFromBud);
            ScreenFx.ShakeAt(Chest, 1.6f, 0.5f);
            float sweepSide = Random.value < 0.5f ? 1 : -1;
            int leapt = 0, passed = 0;
            yield return Over(3f, delegate (float q, float h)
            {
                c = Alive(main) ? Foot(main) : c;
                bool pin = PincerUp;
                bool held = Alive(grabbed) && grabNeck > 0;
                // An escape reported here drops the hold and blocks a new snatch for 2.2 s.
                if (held && (KaijuOps.Act(grabbed, (KaijuAct)null) & KAResult.Escaped) != 0)
                    { snatchCd = Time.time + 2.2f; Unseize(grabbed, Flat(grabbed.P - P3) * 4f + Vector3.up, true); held = false; }
                if (held)
                {
                    Vector3 foe = PincerTip + Vector3.down * Flat(grabbed.P - P3).magnitude * Fx.SS(0.3f, 1f, q);
                    Vector3 to = Flat(foe - P3).magnitude > 8f ? foe : P3 + dir0 * 12f + up * (dist + 110f * S);
                    FaceTo(to);
                    drive = Mathf.Min(1f, Fx.SS(0f, 0.3f, q) + 0.4f);
                    lean = Mathf.Lerp(0f, -6f, q);
                }
                else
                {
                    Vector3 ofs = up * 140f * S + side * (100f * S * sweepSide * Fx.SS(0.05f, 1f, q));
                    Hover(top);
                    FaceTo(Vector3.Lerp(P3 + dir0 * (100f * S), c + dir0 * (110f * S), Fx.SS(0.05f, 0.5f, q)) + ofs);
                    if (q >= 0.6f && q <= 0.93f) Searchlight(Chest + dir0 * (40f * S));
                    drive = Mathf.Min(1f, Fx.SS(0f, 0.3f, q) + 0.3f);
                    lean = Mathf.Lerp(0f, -20f, q);
                }
                // While cgUntil lies ahead, the slot cycles through 0, 1 and 2 every 0.035 s from
                // atkBegan; after it, slot 3 is always used. For example, 0.08 s in gives
                // (int)(2.28 % 3) = 2.
                Weapon w = u.weapons[Time.time >= cgUntil ? 3 : ((int)(((Time.time - atkBegan) / 0.035f) % 3f))];
                float pd = held ? 48f * S : Flat(c - P3).magnitude;
                Vector3 mzl = SlicerMuzzle;
                Vector3 pn = held ? (c - mzl).normalized : (HeadCenter - mzl).normalized;
                // Guards against a zero-length direction when the muzzle sits on the aim point.
                if (pn.sqrMagnitude < 1e-5f) pn = FlowerAt;
                // Width is Min(0.5 + 0.05 * aimFeat, 0.9) * S and length is never shorter than pd.
                // With aimFeat 4 that gives a width of 0.7 * S and a length of Max(Min(86, 140 *
                // S), pd).
                VfxBeam.Ensure(u, ref beamKey, mount, "Weapon_Antiproton", held, DePal.Violet, Mathf.Min(0.5f + 0.05f * aimFeat, 0.9f) * S, Mathf.Max(Mathf.Min(62f + 6f * aimFeat, 140f * S), pd), null, false).Hold(w.ShootKey(), Gun.Beam);
                Hud.Step(u);
                // A new mark is sought only when the weapon reports one, nothing is held, and the
                // current mark is not busy.
                if (w.CheckMark() >= 0 && !held && !KaijuOps.Busy(marked)) marked = FindMark(Mathf.Min(380f * S, 62f + 6f * aimFeat));
                // Shots need a mark or a held foe; passed counts every shot fired.
                if (w.ShootKey() && (marked != null || held))
                {
                    Fire(w);
                    if (!held)
                    {
                        Platform pl = KaijuOps.Resolve(w.rangeBand, 0) == 2 ? Platform.VB : Platform.GU;
                        RaySuppress(marked, pn, Flat(Alive(marked) ? marked.P - mzl : c - mzl).magnitude, 1800f * Spread, pl, 0, null, default(Vector3), null, aimFeat);
                    }
                    passed++;
                }
                Recharge(w, false);
                aFlare = Fx.SS(0.2f, 0.8f, q) * (0.5f + 0.5f * Mathf.Sin(h * 23f)) + 0.4f * w.Shoot();
                DrawSlicer((MeleeUp ? 12f : 8f) * S, q);
                if (q > 0.8f && q - h < 0.8f) Roar(Chest, 1.8f, true);
                // leapt++ is the last test, so it only counts when every other test has passed.
                // This allows at most two leaps per sweep.
                if (pin && !held && !dying && Fighting && Vector3.Dot(dir0, c - P3) > 70f * S && bodyStarveTimer >= 0.5f && (bodyCd <= 0f || Time.time - lastMarksAt >= bodyCd)
                    && !(aloft && KaijuFlyers.Count(u, grabbed) == 0) && leapt++ < 2)
                {
                    if (TakeOff())
                    { Code(KaijuCode.MeridaArcLeap); StimPulse(0.4f); if (grabbed != null) calls.Play(KaijuCue.BuggyTaunt, PincerTip, growFromBud, Call.Pattern); StartCoroutine(Run(Rebound(dir0, 0.8f), false)); }
                    else if (GroundedNow()) { Code(KaijuCode.MeridaArcLeap); StimPulse(0.4f); if (grabbed != null) calls.Play(KaijuCue.BuggyTaunt, PincerTip); StartCoroutine(Run(Rebound(dir0, 0.8f), false)); }
                    if (aloft && TouchingFoe()) StartCoroutine(Run(Land(), false));
                }
            });
            BeamDetonate();
            mouthK = 0f;
            var marks = new List<UnitRef>();
            for (int i = 0; i < foes.Count; i++)
                if (Alive(foes[i]) && foes[i].Giant && Hydra.Flat(Foot(foes[i]), pos) < 130f * S) marks.Add(foes[i]);
            // If no giant foe is within 130 * S, fall back to the main target alone.
            if (marks.Count == 0 && Alive(main)) marks.Add(main);
            var focus = marks.Count > 0 ? marks[0] : null;
            Vector3 fc = focus != null ? Foot(focus) : c;
            // At least 1, so the angle step never divides by zero. With 4 escorts they stand at 0,
            // 90, 180 and 270 degrees.
            int rn = 0, rc = Mathf.Max(1, ManCount);
            for (int m = 0; m < mans.Count; m++)
            {
                Man p = mans[m];
                if (p.mode == MMode.Gone) continue;
                float a = (rn++) * 360f / rc;
                Vector3 to = fc + Quaternion.Euler(0f, a, 0f) * Vector3.forward * (p.flyer ? 26f : 18f) * S;
                if (p.flyer) ManPath(p, p.p + Vector3.up * (6f * S), to + Vector3.up * (26f * S), to + Vector3.up * (20f * S), 0.8f, -0.4f);
                else ManRun(p, OnGround(to), 34f * S);
            }
            yield return Over(0.8f, delegate (float q, float h)
            {
                pos = Vector3.Lerp(Pos(), OnGround(fc - dir0 * (30f * S) + up * 4f), Fx.Out(q));
                Face(OnGround(fc), 4.5f);
                float sh = Fx.SS(0.1f, 0.6f, q) * (1f - Fx.SS(0.9f, 1f, q));
                lean = Mathf.Lerp(0f, -38f, sh);
                wingSpread = 1f;
                wingRaise = 85f * sh;
                drive = sh;
                DrawSlicer(14f * S, Fx.SS(0.3f, 0.6f, q) * (1f - Fx.SS(0.32f, 1f, q * 12f)));
                tailSwing = sh * Mathf.Sin(h * 10f) * 0.25f;
                aFlare = (1f - Fx.SS(0.05f, 0.9f, q)) * (0.2f + 0.8f * Mathf.Sin(h * 29f));
            });
            float land = 0.7f;
            int si = 0;
            for (int m = 0; m < mans.Count; m++)
            {
                Man p = mans[m];
                // With no marks, escorts keep their current orders.
                if (p.mode == MMode.Gone || marks.Count == 0) continue;
                // Escorts are dealt round-robin across the marks.
                UnitRef v = marks[si++ % marks.Count];
                Vector3 m0 = Alive(v) ? Ultimate.Mid(v) : fc;
                // The landing offset scales with the victim's girth, so escorts spread wider and
                // higher on larger foes.
                Vector3 mv = Flat(p.p - m0) * (KaijuOps.Girth(v) * 0.5f) + Vector3.up * (KaijuOps.Girth(v) * growFromBud);
                if (p.flyer) ManPath(p, p.p + Vector3.up * (3f * S), m0 + mv + Vector3.up * (10f * S), m0 + mv, land, 1.8f, v, mv);
                else ManLeap(p, m0 + mv, land);
            }
            Vector3 strikeAt = focus != null ? Ultimate.Mid(focus) : fc;
            bool burst = false;
            Vector3 from = P3;
            yield return Over(land + 0.1f, delegate (float q, float h)
            {
                pos = Vector3.Lerp(from, OnGround(fc - dir0 * (34f * S) + up * 5f), Fx.Out(q));
                Face(OnGround(fc), 10f);
                aFlare = 0.5f + 0.5f * Mathf.Sin(h * 30f);
                drive = 0.5f;
                DrawSlicer(8f * S, 0.5f);
                // The burst flag makes the strike start once, after 15% of the approach, and only
                // if the focus is still alive.
                if (!burst && focus != null && q > 0.15f && Alive(focus)) { burst = true; StartCoroutine(Run(Strike(focus, 45f, fc), false)); }
            });
            ClearProxies(true);
            yield return Rebound(Fwd, 0.8f);
            yield return Land();
            // Cost: all banked power spent to project it.
            energy = 0f;
            yield return Over(1.8f, delegate (float q, float h)
            {
                drive = (1f - Fx.SS(0f, 0.2f, q)) * 0.4f;
                DrawSlicer(12f * S, Fx.SS(0f, 0.06f, q) * (1f - Fx.SS(0.05f, 0.22f, q)));
                aFlare = (1f - Fx.SS(0f, 0.4f, q)) * (0.2f + 0.8f * Mathf.Sin(h * 29f));
            });
            UltDone();
        }

        private IEnumerator AbsoluteZero(UnitRef t)
        {
            Use("vs");
            // The contest's outcome is fixed before the rush.
            bool wins = Wins(t);
            Roar(Chest, 1f);
            yield return Rush(t, 10f * S);
            if (!Alive(t)) yield break;
            if (!wins)
            {
                Vector3 chest = Aim(t) + KaijuOps.Facing(t) * (KaijuOps.Girth(t) * 0.6f);
                Color frost = new Color(0.65f, 0.9f, 1f);
                yield return Over(0.7f, delegate (float q, float h)
                {
                    float s = Fx.SS(0f, 1f, q);
                    Color c = Color.Lerp(Color.white, frost, Fx.SS(0f, 0.4f, q));
                    VfxSparks.Field(chest, 24f * S, 2f + 8f * s, s * s, 70, c, DePal.Cyan, 0.3f);
                    Fx3D.OrbLight(chest, c, 20f * S, 6f * s);
                });
                yield return Over(1f, delegate (float q, float h)
                {
                    Vector3 mp = PincerTip;
                    VfxSparks.Emit(mp, 40, 7f * S * q, 0.4f, Color.Lerp(Color.white, frost, q), DePal.Cyan, 0.3f);
                    Fx3D.OrbLight(mp, DePal.Cyan, 26f * S, 8f * q);
                });
                Fx3D.Flash(Chest, frost, 50f * S, 6f, 0.4f);
                LoseContest(0.22f, chest, t);
                if (!dying && Fighting)
                {
                    Chill(8f, true);
                    noRegenUntil = Time.time + 8f;
                    // Max keeps a longer lock that is already running.
                    noDivideUntil = Mathf.Max(noDivideUntil, Time.time + 8f);
                    Interrupt();
                    StartCoroutine(Run(FrozenStill(2.5f), false));
                }
                yield break;
            }
            // If the seize fails, the move ends without cutting.
            if (!Seize(t)) yield break;
            Vector3 hold = Aim(t);
            if (PincerUp)
            {
                float vs = Random.value < 0.5f ? -1f : 1f;
                yield return Over(0.4f, delegate (float q, float h) { Frost(PincerTip, vs, 1, q, h); });
                yield return Over(0.22f, delegate (float q, float h)
                {
                    VfxSparks.Emit(PincerTip, 40, 8f * S * q, 0.55f, Color.Lerp(Color.white, DePal.Cyan, q), DePal.Cyan, 0.3f);
                    Fx3D.OrbLight(PincerTip, DePal.Cyan, 28f * S, 8f * q);
                });
                twist = 0f;
                tailSwing = 0f;
                Share(t, 0.06f);
                Fx3D.Sparks(PincerTip, Vector3.up, 20, 14f, Color.white, MePal.Hazard, 0.06f);
                Sfx.Cue(KaijuCue.SwordClang, PincerTip);
                ScreenFx.Hitstop(0.08f, 0.05f);
            }
            // The hold is released for the slicer and retaken afterward; if retaking fails, the
            // move ends.
            if (HornUp)
            {
                Unseize(t, Vector3.zero, false);
                yield return VariableSlicerOn(t, 0.08f);
                if (!Seize(t)) { Share(t, 0.04f); yield break; }
            }
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            float given = 0f;
            // given steps by whole units and want stays below 1, so at most one cut lands, once q
            // passes 0.5. With pincer and horn both up, want is 0.18 - 0.06 - 0.08 = 0.04.
            float want = 0.18f - (PincerUp ? 0.06f : 0f) - (HornUp ? 0.08f : 0f);
            yield return Over(1.1f, delegate (float q, float h)
            {
                Vector3 mp = SlicerMuzzle;
                Vector3 tp = Aim(t);
                VfxBeam.Ensure(u, ref beamKey, mount, "Weapon_Antiproton", true, DePal.Violet, 1f * S, Mathf.Max(pos.y + dist, Flat(tp - pos).magnitude), null, false).Hold(q, null);
                aFlare = q;
                DrawSlicer(8f * S, q);
                if (q > (given + 1) / 2f && given < want)
                {
                    // The first cut sits at Lerp(0.15, 1, 0.5) = 0.575 of the way from muzzle to
                    // target.
                    Vector3 cut = Vector3.Lerp(mp, tp, Mathf.Lerp(0.15f, 1f, (given + 1f) / 2f));
                    Fx3D.Sparks(cut + Random.onUnitSphere * 6f * S, Vector3.up, 22, 16f * S, Color.white, MePal.Hazard);
                    Fx3D.Burst(cut, 16f * S, 6f, 0.45f);
                    Fx3D.Flash(cut, Color.white, 60f * S, 10f, 0.16f);
                    Hurt(t, 0.08f, 220f * S, -up * 0.5f);
                    Sfx.Cue(KaijuCue.SwordClang, cut);
                    Sfx.Cue(KaijuCue.HitMetal, cut);
                    given++;
                    ScreenFx.Hitstop(0.06f, 0.05f);
                    ScreenFx.ShakeAt(cut, 0.7f, 0.3f);
                    if (type == KaijuType.Servalan)
                    {
                        // The turn code depends on the target's own titan trait.
                        int turn = Units.TitanTrait(t) == Titan.Servalan ? KaijuBase.ActTurnedField : KaijuBase.ActTurned;
                        Code(turn, t);
                        calls.Play(KaijuCue.HitWhiff, cut);
                        // A giant is made to stoop for 1.2 s; a small unit gets a share instead.
                        if (t.Giant)
                            Act(t, new KaijuAct { k = AK.Stooping, at = t.P, mag = 1f, t = 1.2f, alt = 1 });
                        else Share(t, 0.04f);
                        Seize(t);
                        if (grabbed != null)
                        {
                            grabbed.fwd = Flat(cut - Pos());
                            Unseize(t, above: true);
                        }
                        // Lean is timed from the latest cut, since q - given / 2 restarts at each
                        // one.
                        lean = Mathf.Lerp(6f, -22f, Fx.SS(0f, 0.1f, q - given / 2f));
                    }
                }
            });
            // The release push is four times the flat offset from here to the target's foot.
            Vector3 pin = Flat(Foot(t) - pos) * 4f;
            mouthK = 0f;
            Unseize(t, pin, true);
        }
    }
}
