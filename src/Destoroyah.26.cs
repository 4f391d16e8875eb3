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
            // Only smaller foes are grabbed: the move ends if the pincer is down, the target is
            // dead or it is a giant. Use("snatch") has already run by then.
            if (!PincerUp || !Alive(t) || t.Giant) yield break;
            // This is +1 when the target is on the right and -1 on the left. A target exactly
            // ahead counts as right.
            float side = Vector3.Dot(t.Center - pos, Right) >= 0f ? 1f : -1f;
            yield return Over(0.35f, (k, i) =>
            {
                float u = M(k);
                Vector3 cur = PincerTip;
                Vector3 rest = pos + Fwd* (30 * S) - Right* (14 * S) - up * (1 * S);
                Vector3 hah = pos + Fwd* (24 * S) + Right* (12 * side * S) - up * (4 * S);
                aim = hah;
                if (transform.position.y < groundY + DESTO_HOVER * 0.5f) Fly(6f);
                // The sine term lifts the tip on its way to the grab point, by up to 5.5·S at
                // mid-swing and by nothing at either end.
                tP[PTail3].P = Vector3.Lerp(cur, hah, u) + up * (5.5f * S * Mathf.Sin(k * Mathf.PI));
                tP[PTail3].Prev = Vector3.Lerp(cur, rest, u);
                tP[PTail3].Age = tP[PTail3].Life;
            });
            if (!Alive(t)) yield break;
            yield return Over(0.2f, (k, i) =>
            {
                aim = t.Center;
                tP[PTail3].P = Vector3.Lerp(tP[PTail3].P, t.Center, M(k));
            });
            // The grab misses if the unit is gone or the tip ended more than 6·S from its centre.
            // tailAimW is reset before leaving.
            if (t.unit == null || (t.Center - PincerTip).magnitude > 6f * S)
                { tailAimW = 0f; yield break; }
            Sfx.Cue(KaijuCue.Smack, PincerTip, 0.6f);
            calls.Play(KaijuCue.DesGrowl, Chest, growFromBud, 0.7f);
            Vector3 smack = PincerTip;
            System.Action carry = () => tP[PTail3].Age = 0f;
            for (int i = 0; i < 3; i++)
            {
                // The slams alternate sides. With side = 1 they land right, left, right.
                float sd = (i % 2 == 0 ? 1f : -1f) * side;
                Vector3 up0 = P3 + Right * (sd * 8 * S) + Vector3.up * (6 * S) - Fwd * (2 * S);
                Vector3 dn0 = OnGround(P3 + Right * (sd * 10 * S) + Fwd * (2 * S))
                            + Vector3.up * (0.4f * S);
                yield return Over(0.22f, (k, _) =>
                {
                    float v = M(k);
                    // The tail base rises from 10·S below pos to 10·S above it, and the tip is
                    // held 20·S from the base, pointing toward the swing point.
                    Vector3 base0 = Vector3.Lerp(pos - up * (10 * S), pos + up * (10 * S), v);
                    tP[PTail3].P = base0 + (Vector3.Lerp(up0, dn0, v) - base0).normalized
                                         * 20 * S;
                    tP[PTail3].Prev = tP[PTail3].P;
                    tP[PTail3].Age = tP[PTail3].Life;
                });
                yield return Over(0.14f, (k, _) =>
                {
                    // A Lerp at 1 is simply pos + up·10·S. The tip is held on dn0 for the settle
                    // time before the impact is applied.
                    Vector3 base0 = Vector3.Lerp(pos - up * (10 * S), pos + up * (10 * S), 1f);
                    tP[PTail3].P = base0 + (dn0 - base0).normalized * 20 * S;
                    tP[PTail3].Prev = tP[PTail3].P;
                    tP[PTail3].Age = tP[PTail3].Life;
                });
                Vector3 lp = OnGround(PincerTip);
                // Each of the three slams applies its own Dmg(260), so a foe that stays held takes
                // it three times.
                if (t.unit != null) Hurt(t, Dmg(260), Vector3.down * 8f);
                Fx3D.DustBlast(lp, 1.6f * S * Smoke); Fx.Blast(lp, 4 * S, 10f); Sfx.GroundHit(lp, 0.8f);
                Chunks.Emit(ChunkKind.Blood, lp + Vector3.up * 0.1f,
                            Vector3.up * 4, DePal.Blood, DePal.Crimson,
                            0.15f * S, 0.05f * S, 0.8f, 9, 0.2f, groundY);
                HitSmall(lp, 3f * S, 250, Vector3.up * 6, 8);
                ScreenFx.ShakeAt(lp, growFromBud, 0.1f);
            }
            // THROW: the lifted foe away
            Vector3 throwDir = Flat(-Right * side) + Fwd * 0.6f; throwDir = throwDir.normalized;
            yield return Over(0.4f, (k, _) =>
            {
                Vector3 rest = pos + Fwd * (30 * S) - Right * (14 * S) - up * (1 * S);
                Vector3 vv = Vector3.Slerp(rest, pos + up * (30 * S), M(k));
                tP[PTail3].P = vv; tP[PTail3].Prev = vv;
                tP[PTail3].Age = tP[PTail3].Life;
            });
            // The throw hit lands only after the tail has swung up to its top.
            if (t.unit != null)
                Hurt(t, Dmg(200), throwDir * 32f + Vector3.up * 16f);
            Sfx.Play(Sfx.Whoosh, PincerTip, 0.8f, 0.9f);
            yield return Over(0.42f, (k, _) =>
            {
                Vector3 rest = pos + Fwd * (30 * S) - Right * (14 * S) - up * (1 * S);
                Vector3 vv = Vector3.Slerp(pos + up * (30 * S), rest, M(k));
                tP[PTail3].P = vv; tP[PTail3].Prev = vv;
                tP[PTail3].Age = tP[PTail3].Life;
            });
        }

        System.Collections.IEnumerator TailSpike(UnitRef t)
        {
            Vector3 c = Aim(t);
            yield return Over(0.4f, (k, i) => aim = t.Center);
            bool hit = false;
            yield return Over(0.16f, (k, i) =>
            {
                float v = M(k);
                tP[PTail3].P = Vector3.Lerp(tP[PTail3].P, t.Center, v);
                // Damage lands on the first frame of the lunge in which t is alive, not when the
                // tip arrives. hit keeps it to one application.
                if (!hit && Alive(t))
                {
                    hit = true;
                    if (t.unit != null) Hurt(t, Dmg(230), (t.Center - PincerTip).normalized * 18);
                    Vector3 g = OnGround(t.Center);
                    Chunks.Emit(ChunkKind.Blood, t.Center,
                                Vector3.up * 7, DePal.Blood, DePal.Crimson,
                                0.15f * S, 0.05f * S, 0.8f, 9, 0.2f, groundY);
                    HitSmall(g, 3f * S, 250, Vector3.up * 8, 8);
                    Sfx.Cue(KaijuCue.Smack, t.Center, 0.7f);
                }
            });
            // The tip withdraws to the ground midway between the target and self, raised by 2·S.
            yield return Over(0.25f, (k, i) => tP[PTail3].P = Vector3.Lerp(t.Center,
                                    OnGround((t.Center + pos) * 0.5f) + Vector3.up * 2 * S, M(k)));
        }

        System.Collections.IEnumerator IClashRole.ClashLose(UltCast me, UltCast foe,
            Vector3 front)
        {
            for (int i = 0; i < mans.Count; i++)
            {
                Man m = mans[i];
                if (m.mode == MMode.Gone) continue;
                // Each remaining man is launched away from the clash front at 26·S, with 0.6 of
                // extra upward lift before scaling.
                Vector3 off = (m.p - front).normalized;
                m.mode = MMode.Leap;
                m.v = (off + Vector3.up * 0.6f) * (26f * S);
                m.goal = OnGround(m.p);
            }
            Recoil((Chest - front).normalized, 1f);
            ScreenFx.ShakeAt(Chest, 0.9f, growFromBud);
            yield return Over(0.5f, (k, i) => { });
            Vector3 fl = FlowerAt;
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
            // If the foe is already dead, a win is only the roar.
            if (!Alive(t)) yield break;

            for (int i = 0; i < mans.Count; i++)
            {
                Man m = mans[i];
                if (m.mode == MMode.Gone) continue;
                // Each man targets a spot beside the foe's middle, spread by half its girth, so
                // they do not all converge on one point.
                Vector3 off = Flat(m.p - Ultimate.Mid(t)) * (Girth(t) * 0.5f);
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

            yield return Over(0.6f, (k, i) => { });
            // If the foe dies during the wind-up, the proxies are removed and no hit is dealt.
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
            // The fling is sent only if the foe survives the ultimate hit and the burn.
            if (!t.Dead) Flung.Send(t, Flat(gp - pos), 60f * S, 18f * S, 1.4f);

            HitArmy(OnGround(gp), 16f * S);
            ClearProxies(true);
        }

        System.Collections.IEnumerator TwinDive(UnitRef t, float side, bool lead)
        {
            if (!Alive(t)) yield break;
            Vector3 c = Foot(t);
            Vector3 sideV = Vector3.Cross(Vector3.up, Flat(c - pos)) * side;
            yield return Over(1.2f, (k, _) => aim = c + sideV * 8f * S);
            Vector3 from = P3;
            Vector3 dir = Flat(Foot(t) - pos);
            // The flank sign is taken against the direction at dive time, since the target may
            // have moved during the 1.2 s wind-up.
            float flank = Vector3.Dot(sideV, Vector3.Cross(Vector3.up, dir)) >= 0f ? 1f : -1f;
            // flank·0.01 + flank gives 1.01·flank.
            Vector3 contact = PassPoint(t, dir, flank * 0.01f + flank, 0f)
                      - Vector3.Cross(Vector3.up, dir) * flank
                        * (Girth(t) * 0.2f);
            bool hit = false;
            Vector3 v0 = from + Vector3.up * 4 * S - dir * 3 * S;
            yield return FlyPath(v0, contact + Vector3.up * 10 * S, contact,
                    0.75f, 1.5f, () => contact, (k, _) =>
            {
                // The landing triggers once the path is 82% done, and only if the target is alive.
                if (hit || k < 0.82f || !Alive(t)) return;
                hit = true;
                TwinLands(t, dir);
            }, true);
            // If the path ended without landing, TwinLands still runs here, even when t has died.
            if (!hit)
            {
                hit = true;
                TwinLands(t, dir);
            }
            yield return Rebound(-Vector3.Cross(Vector3.up, dir) * flank - dir * 2,
                                 0.7f);
            yield return Recover(t, DpGape * S, 0.8f);
        }

        System.Collections.IEnumerator Uppercut(UnitRef t)
        {
            Use("uppercut");
            // Claw 1 is preferred and claw 0 is used otherwise. The move is dropped if the chosen
            // claw is not up.
            int s = ClawUp(1) ? 1 : 0;
            if (!ClawUp(s)) yield break;
            float sg = Side(s);
            Vector3 c = Aim(t);
            calls.Play(KaijuCue.DesGrowl, Chest, 0.55f, 1f);
            bool roared = false;
            yield return Over(1.15f, (k, i) =>
            {
                Aim(t);
                if (!roared && k >= 0.3f) { roared = true; Roar(Chest, 0.55f); }
            });
            noShove = true;
            Vector3 start = pos;
            Vector3 dir = Flat(c - pos);
            // The step is the gap to the target, minus its girth, minus 6·S, clamped to 0..6·S.
            // With S = 1, a gap of 20 and a girth of 5 give 9, capped to 6. A gap of 10 gives 0,
            // so there is no step.
            Vector3 stepTo = start + dir * Mathf.Min(6 * S, Mathf.Max(0f,
                Hydra.Flat(c, pos) - (Alive(t) ? Girth(t) : 0f) - 6 * S));
            Sfx.Play(Sfx.Whoosh, Chest, 1f, 0.6f);
            Sfx.Cue(KaijuCue.KaijuDash, Chest, 0.7f);
            bool struck = false;
            Vector3 prev = Claw(s);
            yield return Over(0.26f, (k, _) =>
            {
                Aim(c + dir * 5 * S);
                pos = Vector3.Lerp(start, stepTo, k);
                transform.position = pos;
                Vector3 cur = Claw(s);
                // Reaching k ≥ 0.999 forces the strike, so the swing always resolves once even
                // without a claw event.
                if (!struck && (ClawEvent(prev, cur, t, k, MidY(t),
                        Alive(t) && !t.Giant, true, true, "uppercut")
                    || k >= 0.999f))
                {
                    struck = true;
                    // The blood effects play only when Cut reports a hit.
                    if (Cut(prev, cur, t, Dmg(340), up * (2f * S)))
                    {
                        Vector3 bp = Ultimate.Mid(t);
                        Chunks.TrailBurst(
                            (prev - Up * 2) * KR / 20f + bp,
                            (cur - Up * 2) * KR / 20f + bp,
                            5, ChunkKind.Blood, Up * 8 * KR / 20f + Up * 4f,
                            DePal.Blood, DePal.Crimson, 0.3f, 0.45f);
                        Fx3D.Dot(Anime.FromOrigin(Ultimate.Mid(t)) + Up * (KR - 10),
                                 Vector3.one * KR / 26, DePal.Blood, 0.22f);
                        Instantiate(PfxPrefabs.Blood(),
                            Anime.FromOrigin(Ultimate.Mid(t)) + Up * (KR - 10),
                            Quaternion.Euler(-90, 0, 0)).AddComponent<Killer>();
                        Anime.ImpactFrames(Ultimate.Mid(t), DePal.Blood, 2, 0.08f);
                    }
                }
                prev = cur;
                float ck = 0.014f + 0.005f *
                           KaijuOps.Warble(Time.time);
                // The charge loop plays at the start of each 0.16 band of k, for a window of about
                // 0.014 that Warble varies by 0.005.
                if (Mathf.Repeat(k, 0.16f) < ck) calls.Play(
                    KaijuCue.DesChargeLoop, Chest, 0.75f, 1.45f);
            });
            noShove = false;
            yield return Over(0.5f, (k, _) => Aim(c + dir * 5 * S));
            calls.Play(KaijuCue.DesGrowl, Chest, 0.9f, 0.9f);
        }
    }
}
