using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private enum Stance { Ground, Levitate, Flight }

        private IEnumerator TeleStrike(UnitRef t)
        {
            calls.Play(KaijuCue.SgodTk, C, 1f, 0.8f);
            lastTele = Time.time;
            // Use arm 1 unless it is hurt.
            int arm = armHurt[1] ? 0 : 1;
            Vector3 at = Aim(t);
            IEnumerator run = Over(0.35f, (p, e) =>
            {
                t.col.Seek(0.2f);
                Fx.Ring(at, Fx.Rot((at - C).normalized, Vector3.up), 1f * S, p * 10f * S, 1 - p,
                    Pal.A(SgPal.Psy, 0.6f), true, true);
            });
            while (run.MoveNext()) yield return null;
            if (t.unit == null || t.Dead) yield break;
            // If the grab fails, the foe is only reeled away and a small force share is given.
            if (!KaijuOps.Take(t))
            {
                Fx.Ring(at, Fx.Rot((at - C).normalized, Vector3.up), 1f * S, 10f * S, 0.35f,
                    Pal.A(SgPal.Psy, 0.6f), true, true);
                KaijuOps.Reel(t, Flat(at - pos));
                ForceShare(t, 0.02f * TeleK);
                yield break;
            }
            gripped = t;
            Vector3 start = Foot(t);
            float girth = KaijuOps.Girth(t);
            // Integer Random.Range excludes the upper bound, so kind is 0..3 and default handles
            // kind 3.
            int kind = Random.Range(0, 4);
            Vector3 dir = Flat(start - pos);
            Vector3 side = Vector3.Cross(Vector3.up, dir) * (Random.value < 0.5f ? 1 : -1);
            Vector3 up0 = start + Vector3.up * (girth + 2f * S);
            run = Over(0.6f, (p, e) =>
            {
                t.col.Seek(0.5f + 0.5f * e);
                KaijuOps.Let(t, Vector3.up * (0.06f * e));
                KaijuOps.Square(t);
                // gripped is reasserted every frame for as long as the foe is held.
                gripped = t;
            });
            while (run.MoveNext()) yield return null;
            // Throw start height. With S = 1, TeleK = 1 and girth = 3, up0 is 5 above the foot and
            // from is 10 above.
            Vector3 from = up0 + Vector3.up * (5f * S * TeleK), to;
            float rise;
            switch (kind)
            {
                case 0: to = from + Vector3.up * (12f * S * TeleK); rise = 0.45f; break;
                case 1: to = OnGround(start) + Vector3.up * girth * 0.5f; rise = 0.2f; break;
                case 2: to = OnGround(start + side * (16f * S * TeleK)) + Vector3.up * girth; rise = 0.4f; break;
                default: to = OnGround(start + dir * (20f * S * TeleK)) + Vector3.up * girth; rise = 0.35f; break;
            }
            run = Over(rise, (p, e) =>
            {
                t.col.Seek(1 - p * 0.5f);
                KaijuOps.Let(t, Vector3.Lerp(from, to, e) - Aim(t));
                KaijuOps.Square(t);
                gripped = t;
                armSnap[arm] = e;
                if (kind != 0 && girth > 4 * S && p > 0.5f)
                    Fx.Ring(to, Fx.Rot(Vector3.up), 1f * S, (3f + p * 6f) * S, 0.3f, Pal.A(SgPal.Venom, 0.4f));
                Fx.PlasmaBeam(C, Vector3.Lerp(Aim(t), from + Vector3.up * girth * 0.5f, e), 1.5f * S, 1.5f * S, 0.06f);
                if (p < 1 && Random.value < 0.5f)
                    Fx.Mote(Foot(t) + Vector3.up * (girth * 0.4f), Vector3.up * (3f * S), SgPal.Psy,
                        Random.Range(0.8f, 1.2f) * S, 0.25f);
            });
            while (run.MoveNext()) yield return null;
            if (kind == 0)
            {
                run = Over(0.3f, (p, e) => { t.col.Seek(0.1f); KaijuOps.Let(t, Vector3.Lerp(to, from, e) - to); KaijuOps.Square(t); gripped = t; });
                while (run.MoveNext()) yield return null;
                // The grip is cleared before the release impulse, so the flung foe is no longer
                // treated as held.
                gripped = null;
                KaijuOps.Let(t, Vector3.down * 30f, true);
            }
            else
            {
                gripped = null;
                Vector3 impact = kind == 1 ? Vector3.down * 20f : kind == 2 ? side * 24f : dir * 28f;
                KaijuOps.Let(t, impact, true);
            }
            // Kind 0 lifts and drops the foe back over its start, so it lands there. Other kinds
            // land at their target.
            Vector3 land = OnGround(kind == 0 ? start : to);
            if (kind == 1)
            {
                // Only the straight-down slam deals area damage, in a radius of 2.6 girths.
                KaijuWorld.Hit(land, 2.6f * girth, 40f, Vector3.down, Harm.Blunt, Blow.Crush);
                Fx.Blast(land, 6f * girth, 26f);
            }
            ForceShare(t, 0.05f * TeleK);
            ScreenFx.Shake(0.9f, 0.3f);
            run = Over(0.3f, (p, e) => t.col.Seek(0.15f));
            while (run.MoveNext()) yield return null;
        }

        private IEnumerator TeleThrow(UnitRef t)
        {
            calls.Play(KaijuCue.SgodTk, C, 1f, 1f);
            lastThrow = Time.time;
            Vector3 c0 = Foot(t);
            SmallIn(c0, 8f * S, scratch, 8);
            // The throw cooldown is already stamped, so an empty grab still spends it.
            if (scratch.Count == 0) yield break;
            for (int i = 0; i < scratch.Count; i++)
            {
                // carried and carryAt stay index-aligned. carryAt keeps each unit's start point
                // for the lift lerp.
                carried.Add(scratch[i]);
                carryAt.Add(scratch[i].Center);
            }
            Vector3 over = Vector3.Lerp(C, c0, 0.5f) + Vector3.up * (8f * S);
            IEnumerator run = Over(1f, (p, e) =>
            {
                for (int i = 0; i < carried.Count; i++)
                    KaijuOps.Let(carried[i], Vector3.Lerp(carryAt[i], over, e) - carried[i].Center);
                Fx.PlasmaBeam(C, over, 1.2f * S, 2f * S, 0.09f);
                if (p < 1)
                    Fx.Mote(over + Random.insideUnitSphere * 2f * S, Random.insideUnitSphere * 2f * S, SgPal.Psy,
                        Random.Range(0.8f, 1.4f) * S, 0.25f);
            });
            while (run.MoveNext()) yield return null;
            // Fallback target is 12 S beyond the grab point, away from us. It is used when no foe
            // in range has company.
            Vector3 throwAt = c0 + Flat(c0 - pos) * (12f * S);
            int best = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef u = foes[i];
                // Giants and units already in flight are never picked as the landing point.
                if (u.unit == null || u.Dead || u.Giant || carried.Contains(u)) continue;
                if (Hydra.Flat(u.Center, pos) > 60f * S) continue;
                int n = CountIn(u.Center, 6f * S);
                // Strictly greater, so on a tie the first foe found keeps the throw.
                if (n > best) { best = n; throwAt = u.Center; }
            }
            for (int i = 0; i < carried.Count; i++)
            {
                UnitRef u = carried[i];
                if (u.unit == null) continue;
                // Throw velocity of magnitude 50 toward the target, plus up to 5 of random
                // scatter.
                Vector3 dst = (throwAt - u.Center).normalized * 50f + Random.insideUnitSphere * 5f;
                Hydra.Fling(u, dst);
                if (!u.Dead) Hurt(u, Dmg(220f), dst * 0.3f);
                Crater.Track(u, Hydra.SizeOf(u));
            }
            // Both lists are cleared together so their indices stay aligned for the next throw.
            carried.Clear(); carryAt.Clear();
            Fx.Ring(over, Random.rotation, 1f * S, 10f * S, 0.4f, Pal.A(SgPal.Psy, 0.6f), true, true);
            run = Over(0.3f, (p, e) => Fx.PlasmaBeam(C, over, 1.2f * S, 2f * S, 0.09f));
            while (run.MoveNext()) yield return null;
        }

        IEnumerator IClashRole.ClashWin(UltCast me, UltCast foe, Vector3 front)
        {
            UnitRef t = foe.who;
            // The finisher centres on the ultimate's hole if there is one, otherwise on the clash
            // front.
            Vector3 c = ultHole != null ? ultHole.O : front;
            calls.Play(KaijuCue.SgodRoar, C, 0.1f, 1f);
            IEnumerator run = Over(0.4f, (p, e) => Fx.Ring(c, Fx.Rot(Vector3.up), p * 8f * S, (8f + p * 7f) * S, 1 - p,
                Pal.A(SgPal.Psy, 0.85f), true, true));
            while (run.MoveNext()) yield return null;
            if (t == null || t.unit == null || t.Dead)
            {
                // With no target left the hole is imploded and dropped so it does not persist.
                if (ultHole != null) ultHole.Implode();
                ultHole = null;
                yield break;
            }
            Vector3 from = c;
            Sfx.Cue(KaijuCue.SgodTk, from, 1f);
            run = Over(0.35f, (p, e) =>
            {
                t.col.Seek(0.4f);
                // from equals c here, so for 0.35 s the foe's aim point is pulled onto c.
                KaijuOps.Let(t, Vector3.Lerp(from, c, e) - Aim(t));
                KaijuOps.Square(t);
                Fx.PlasmaBeam(from, Aim(t), 1.5f * S, 1.5f * S, 0.07f);
            });
            while (run.MoveNext()) yield return null;
            c = Ultimate.Mid(t);
            Anime.ImpactFrames(c, SgPal.Magenta, 3, 0.08f);
            ScreenFx.Hitstop(0.25f, 0.03f);
            Fx3D.Flash(c, SgPal.Psy, 160f * S, 10f, 0.8f);
            Anime.BurstLines(c, Color.white, 60f * S, 60, 0.4f);
            HitSmall(c, 16f * S, 2500f, Vector3.up * 20f, 40);
            // A knotted hole is moved over the foe and unknotted for a lighter wound. Otherwise
            // the hole closes and a heavier wound, burn and fling apply.
            if (ultHole != null && ultHole.IsKnot)
            {
                ultHole.MoveTo(c + Vector3.up * (KaijuOps.Girth(t) * 1.2f));
                ultHole.Unknot(5f * S, 115f * S);
                Ultimate.Wound(this, u, t, 0.2f, 0f, Vector3.zero, true);
                calls.Play(KaijuCue.SgodRoar, C, 0.1f, 1f);
                Sfx.Cue(KaijuCue.UltSpaceGodzilla, c, 1f);
                ScreenFx.Wash(SgPal.PsyDeep, 0.35f, 0.3f, 5f, 1.2f);
            }
            else
            {
                if (ultHole != null) { ultHole.Close(true); ultHole = null; }
                VfxKit.Explosion(c, 5f * S, BlastKind.Electric, Vector3.zero);
                for (int i = 0; i < 40; i++)
                {
                    Vector3 dir = Random.onUnitSphere;
                    Particles.Emit(true, c, dir * Random.Range(20f, 40f) * S, Color.white,
                        Random.value < 0.5f ? foe.col : SgPal.Psy,
                        Random.Range(1.5f, 3f) * S, 0.3f * S, 0.5f, 0, 1.5f, 1, true);
                }
                Ultimate.Wound(this, u, t, 0.5f, 0f, Vector3.zero, true);
                Afire.On(u, t, 6f, BlastKind.Electric, 0, 0);
                // The fling is skipped when the wound already killed the foe.
                if (!t.Dead) Flung.Send(t, Flat(c - C), 60f * S, 18f * S, 1.4f);
            }
        }

        private IEnumerator TkStandoff(UnitRef t)
        {
            calls.Play(KaijuCue.SgodRoar, C, 1f, 1f);
            KaijuMusic.Moment(u, false);
            IEnumerator run = Over(0.9f, (p, e) =>
            {
                t.col.Seek(0.6f + 0.4f * e);
                Vector3 pin = Aim(t) - Vector3.up * KaijuOps.Girth(t) - Flat(Aim(t) - pos) * (5f * S);
                KaijuOps.Let(t, pin - Aim(t));
                Fx.Coil(Aim(t), pin, 2.2f * S, 6, 0.03f * S, 8f, Random.Range(0f, 10f));
                armSnap[Random.value < 0.5f ? 0 : 1] = 1 - p * 0.4f;
                Fx.Mote(pin + Random.insideUnitSphere * 3f * S, Vector3.up * (4f * S), SgPal.Psy, 1.4f * S, 0.3f);
            });
            while (run.MoveNext())
            {
                // The pin phase aborts before any grip is taken, so nothing needs releasing here.
                if (t.unit == null || t.Dead) yield break;
                yield return null;
            }
            if (t.unit == null || t.Dead) yield break;
            // Combat may refuse the hold. In that case the standoff ends without binding.
            if (!Combat.May(t)) yield break;
            Combat.Bind(t, Combat.Kind.Hold);
            // The hold bind is applied before the grab, and it is not undone if the grab fails.
            if (!KaijuOps.Take(t)) yield break;
            gripped = t;

            float girth = KaijuOps.Girth(t);
            Vector3 line = Flat(Foot(t) - pos);
            float gap = Mathf.Clamp(Hydra.Flat(Foot(t), pos), 14f * S + girth, 30f * S + girth);
            float height = Mathf.Max(Aim(t).y - groundY, girth);
            Vector3 palm = C + line * (4.8f * S) + Vector3.up * (1.8f * S) + right * (-0.6f * S);
            // Hand path for the 2.6 s hold, with k in seconds. It eases from 7 S behind the palm
            // to the foe over the first 0.5 s, adds a 9 S lift that fades from k = 0.3 to k = 1.0,
            // adds a wobble from k = 0.5 on, and adds a 2.5 S spike that is gone by about k = 0.2.
            // At k = 0 this gives palm − 7 S·line + 11.5 S up.
            System.Func<float, Vector3> Held = k =>
                Vector3.Lerp(palm - line * (7f * S),
                    Foot(t) - line * (girth + 2f * S) - line * (Mathf.Sin(k / 2.6f * 5.5f) * 0.55f * S) - line * (girth + 1.5f * S),
                    Mathf.SmoothStep(0, 1, k / 0.5f))
                - Vector3.up * (Mathf.Sin((k - 0.5f) / 2.4f * Mathf.PI * 4f) * Mathf.Clamp01((k - 0.5f) / 0.5f) * 1.1f * S)
                + Vector3.up * (1 - Mathf.Clamp01((k - 0.3f) / 0.7f)) * 9f * S
                + Vector3.up * ((float)System.Math.Exp(-120.0 * k * k) * 2.5f * S);
            Vector3 d = Held(0) - line * (girth + 1.5f * S);
            ImpactFrame(palm, d, line);

            KaijuOps.Cry(t, Aim(t), 0.9f);
            // The outcome is fixed once, before the struggle. The 2.6 s hold only animates toward
            // it.
            bool win = Wins(t);
            float push = 0f, crack = 0.3f;

            run = Over(2.6f, (p, e) =>
            {
                t.col.Seek(1 - p);
                Vector3 want = Held(p);
                KaijuOps.Turn((Foot(t) - want) * 0.5f + line * 3f);
                KaijuOps.Yet();
                KaijuOps.Let(t, want - Aim(t));
                KaijuOps.Bind(t, Combat.Kind.Rigid);
                gripped = t;
                Vector3 tx;
                if (Occult.Arcane(t, out tx))
                {
                    Vector3 lk = Aim(t), aim = tx + Vector3.up * (girth + 1f * S);
                    Fx.Coil(lk, aim, Vector3.Distance(lk, aim) * 0.92f, 10, 0.018f * h.worldScale, 6f,
                        Random.Range(0f, 10f));
                }
                Vector3 pin = Aim(t) - line * (girth - 1f * S);
                if (!win)
                {
                    // On a loss the pin slides back toward us by up to 1.6 S times the foe's knock
                    // factor.
                    push = 1.6f * S * KnockK(t) * e;
                    pin += line * push;
                    if (e > 0.6f)
                    {
                        // crack maps e from 0.6..1 to 0..1. Before that it keeps its 0.3 start,
                        // which the carapace bend uses.
                        crack = (e - 0.6f) / 0.4f;
                        Fx.PlasmaBeam(palm, pin - line * (2f * S), 1.6f * S, (2.4f + 1.5f * e) * S, 0.04f);
                        Fx.Mote(palm + Random.insideUnitSphere * 0.4f * S, -line * (4f * S), SgPal.Psy,
                            (1.8f + 1.6f * e) * S, 0.18f, 0.25f, 0.3f, 14f, 1.8f * S, 8f, 3, true);
                        if (Random.value < 0.35f)
                            Fx.Gel(pin, Vector3.up, 1.2f * e * girth, SgPal.Psy, Pal.Bright(SgPal.Blood, 0.55f),
                                0.4f * girth, 1.2f * girth);
                    }
                    carapace.Bend(new Vector3(0.5f * crack, -crack, Hydra.Norm(Flat(Foot(t) - pos))));
                }
                Fx.Coil(palm + line * (0.4f * S), pin, 2.4f * S, 8, 0.04f * S, 8.8f, (float)System.Math.Exp(-1.4f * p) * 7f);
                Fx.PlasmaBeam(palm, pin - line * (girth - 1.2f * S), 1.6f * S, 2.4f * S, 0.04f);
                Fx.Ring(palm, Fx.Rot(line), 1f * S, 10f * S, 0.25f, Pal.A(SgPal.Psy, 0.5f), true, true);
                if (!win)
                {
                    armSnap[0] = e;
                    armCock = Mathf.Lerp(armCock, line.x * 0.2f, e);
                }
                float tightK;
                if (e < 0.6f)
                {
                    tightK = Random.Range(0.3f, 0.7f) + 0.3f * Mathf.SmoothStep(0, 1, e / 0.6f);
                    if (Random.value < 0.25f * (1 + TrueXp * 2f))
                        Fx.Gel(pin, Vector3.up, 1.5f * e * girth, SgPal.Psy, Pal.Bright(SgPal.Blood, 0.55f),
                            0.4f * girth, 1.2f * girth);
                }
                else
                {
                    // Past e = 0.6 the tightening ramps linearly in p: 1 at p = 0.7 and 5 at p =
                    // 1.
                    tightK = 1f + (p - 0.7f) / 0.3f * 4f;
                    float lenAlong = (float)(System.Math.Exp(-36.0 * p) * ((double)t.col.T / 0.005f * 2 - 3.6));
                    // Clamped at zero, so the slash beam below is drawn only while the
                    // discriminant is positive.
                    float disc = Mathf.Max(0, lenAlong * lenAlong - tightK * (1 + tightK) * girth * 0.363f * girth);
                    Vector3 faceB = pin - t.col.V * 0.005f * tightK;
                    Color body = Color.Lerp(SgPal.Psy, SgPal.Blood, Mathf.SmoothStep(0.6f, 1f, p));
                    Color slash = Color.Lerp(SgPal.Magenta, SgPal.Acid, Mathf.SmoothStep(0.6f, 1f, p));
                    Fx.PlasmaBeam(pin + Vector3.up * (girth * 0.2f), faceB + Vector3.up * (girth * 0.2f),
                        1.8f * S, girth * 1.7f, 0.16f, body);
                    if (disc > 0) Fx.PlasmaBeam(pin, faceB, 2.4f * S, girth * 1.8f * Mathf.Sqrt(disc),
                        0.12f, slash);
                }
                if (p < 0.6f && Random.value < 0.6f)
                    Fx.Mote(pin + Random.insideUnitSphere * (0.3f * e) * S, Vector3.up * (4f * e * S), SgPal.Psy,
                        (1f + 1.5f * e) * S, 0.3f);
            });
            // Break rather than yield break so the release and dome cleanup below still run when
            // the foe dies mid-hold.
            while (run.MoveNext())
            {
                if (t.unit == null || t.Dead) break;
                yield return null;
            }
            if (t.unit == null || t.Dead)
            {
                // Release only if this hold still owns the grip, so a grip set elsewhere is left
                // alone.
                if (gripped == t) gripped = null;
                DomeOff(false);
                yield break;
            }

            if (win)
            {
                DomeOff(true);
                armSnap[0] = 1f;
                calls.Play(KaijuCue.SgodRoar, C, 0.1f, 1f);
                Sfx.Cue(KaijuCue.PowerBlast, Aim(t), 0.8f);
                Vector3 from = Aim(t);
                Vector3 to = OnGround(Foot(t) + line * (34f * S));
                run = Over(0.9f, (p, e) =>
                {
                    t.col.Seek(1f);
                    KaijuOps.Let(t, Vector3.Lerp(from, to, e) - Aim(t));
                    Fx.PlasmaBeam(from + Vector3.up * girth, Vector3.Lerp(from, to, e) - Vector3.up * girth * 0.5f,
                        2.8f * S, girth * 1.4f * (1 - p), 0.14f);
                });
                while (run.MoveNext()) yield return null;
                gripped = null;
                // Rechecked after the carry, because the foe can die in transit and must not be
                // slammed.
                if (t.unit == null || t.Dead) yield break;
                KaijuOps.Let(t, line * 8f, true);
                KaijuOps.Floor(t, line, 6f);
                VfxKit.Impact(OnGround(Foot(t)), Vector3.down * 30f, 3f * S, GroundHit.Crash);
                ScreenFx.Shake(1.6f, 0.45f);
                ScreenFx.Hitstop(0.1f, 0.05f);
                KaijuOps.Cry(t, Aim(t), 1f);
                // The win pays 0.12 as force share, more than the 0.05 of a tele strike.
                ForceShare(t, 0.12f);
                run = Over(1.2f, (p, e) =>
                {
                    t.col.Seek(0.5f - 0.5f * e);
                    KaijuOps.Let(t, Vector3.up * (6f * S * (1 - p)));
                });
                while (run.MoveNext()) yield return null;
            }
            else
            {
                DomeOff(true);
                calls.Play(KaijuCue.SgodGrunt, C, 0.1f, 1f);
                Vector3 start = Aim(t);
                run = Over(0.25f, (p, e) =>
                {
                    t.col.Seek(1 - p);
                    // On a loss the foe is pushed back 5 S before release.
                    KaijuOps.Let(t, Vector3.Lerp(start, start - line * (5f * S), e) - Aim(t));
                    Fx.PlasmaBeam(palm, Aim(t), 2f * S, 1.2f * S, 0.05f);
                });
                while (run.MoveNext()) yield return null;
                gripped = null;
                if (t.unit != null && !t.Dead) KaijuOps.Let(t, -line * 4f, false);
                // The loss costs 12 % of max HP.
                LoseContest(0.12f * maxHp, start, t);
                VfxKit.Strike(C, -line + Vector3.up * 0.3f, 3f * S, Color.white);
                ScreenFx.Hitstop(0.12f, 0.05f);
                ScreenFx.Shake(1.6f, 0.45f);
                calls.Play(KaijuCue.Smack, C, 0.1f, 1f);
                // No knockback while dying.
                if (!dying) Knock(-line);
            }
        }
    }
}
