using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : UnityEngine.MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Needs a live giant target and at least one raised claw. The outcome is rolled once: a
        /// loss shoves the target aside and pulls back, and a win grips it, beats it with the club,
        /// then releases and floors it.
        /// </summary>
        private IEnumerator FistBarrage(UnitRef t)
        {
            Use("barrage");
            if (!Alive(t) || !t.Giant) yield break;
            if (!ClawUp(0) && !ClawUp(1)) yield break;
            // Claw 1 is preferred when both are up, and sg is the side sign used for the club and
            // for the retreat yaw.
            int s = ClawUp(1) ? 1 : 0;
            int sg = Side(s);
            // c is captured once, so the wind-up turns toward where the target stood, not where it
            // moves to.
            Vector3 c  = Aim(t);
            float girth = KaijuOps.Girth(t);
            Roar(Chest, 1f, true);
            IEnumerator run = Over(0.8f, (k, L) => { Face(c, 280f); vel *= 0.9f; YawTo(FaceYaw(c), 520f); });
            while (run.MoveNext()) yield return null;
            // Rolled before the dash, so moving during the dash can't change the result.
            bool wins = Wins(t);
            Sfx.Cue(KaijuCue.KaijuDash, Chest, 0.8f);
            Vector3 start = pos;
            Vector3 dir   = Flat(c - pos);
            // Stops short of the foot by girth plus 5*S along dir. For example, girth 10 and S 1
            // leave the body 15 units back.
            Vector3 stop  = Foot(t) - dir * (girth + 5f * S);
            Vector3 prev = Claw(s);
            run = Over(0.22f, (k, L) => { pos = Vector3.Lerp(start, stop, Anime.OutCubic(k));
                // Claw speed comes from the frame delta, and the Max keeps a zero unscaled step
                // from dividing by zero. Jiggle is added only while the horizontal claw speed tops
                // 14*S.
                Vector3 v = (Claw(s) - prev) / Mathf.Max(unscaled, 0.0001f); prev = Claw(s);
                Vector3 fl = Flat(v); if (fl.magnitude > 14f * S) jiggle += ProceduralFX.Jig(0.4f, 0.5f) * 0.25f; });
            while (run.MoveNext()) yield return null;
            // The target can die during the dash.
            if (!Alive(t)) yield break;
            if (!wins)
            {
                // Perpendicular to the dash, with the side picked 50/50.
                Vector3 away = Vector3.Cross(Vector3.up, dir) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
                Shove.Send(t, away, girth + 6f * S, growFromBud);
                Sfx.Play(Sfx.Whoosh, Claw(s), 1f, 0.8f);
                Vector3 p0 = pos;
                run = Over(1.1f, (k,L) => { vel = dir * ((1f - Anime.OutCubic(k)) * 12f * S) + Vector3.up * ((1f-k)*2.5f); FaceYaw(sg<0?bindYaw+90:bindYaw-90,280); });
                while (run.MoveNext()) yield return null;
                calls.Play(KaijuCue.DesGrowl, Chest, growFromBud, 0.7f); yield break;
            }
            // A target that isn't free or can't be taken gets a light hit and a reel instead of
            // the grip.
            if (!Combat.Free(t) || !KaijuOps.Take(t))
            {
                Share(t, 0.05f); BruteImpact(Aim(t), 0.7f); KaijuOps.Reel(t, dir); yield break;
            }
            // From here on there is no early exit, so the resets at 93 and 99 are reached even
            // when the target dies mid-barrage.
            noShove = true; gripped = t;
            Vector3 vc = Aim(t);
            BruteImpact(vc, 0.9f);
            Share(t, 0.04f);
            KaijuOps.Cry(t, vc, 1.2f);
            // v0 is the grip point at the start, and each hit's bind offset is measured from it.
            int hits = 0; float nextHit = 0; Vector3 v0 = vc;
            run = Over(1.7f, (k,L) => {
                jiggle += ProceduralFX.Jig(L,0.1f)*0.4f/TimeFactor.denominator; vel*=0.85f;
                if (!Alive(t)) return;
                vc = Aim(t); Vector3 goal = vc + dir*(girth*0.4f) + Vector3.up*(girth*0.6f);
                Vector3 mid = Vector3.Lerp(Club(sg),goal,0.5f)+Vector3.up*(4f*S);
                // Three arcs of two sparks lie on a quadratic Bézier from the club through mid to
                // goal. u runs from 0.7/3.7≈0.19 to 2.7/3.7≈0.73, and the spark velocity is the
                // curve's derivative there.
                for (int m=0;m<3;m++)
                {
                    float u=(m+0.7f)/3.7f;
                    for (int i=0;i<2;i++)
                    {
                        float q=u+i*0.05f, om=1-q;
                        Vector3 pp=om*om*Club(sg)+2*om*q*mid+q*q*goal+UnityEngine.Random.insideUnitSphere*1.2f;
                        Fx3D.Spark(pp,(2*om*(mid-Club(sg))+2*q*(goal-mid)).normalized*16f*S,3,BiPal.Bone,BiPal.BoneDark,0.5f,1.2f,4.5f,4f*S);
                    }
                }
                // nextHit is in progress units. Steps of 0.155 over 1.7s give about 0.26s apart,
                // so k = 0, 0.155 … 0.93 makes seven hits.
                if (k>=nextHit)
                {
                    // Damage lands only within 1.6*S of the club, but the grip pose and carve
                    // still update on every hit.
                    if (Dist(Club(sg), t, 1.6f*S)) {
                        KaijuOps.BladeStrike(t, goal, dir, KaijuOps.Stump(KStrike.Fist));
                    }
                    bind = v0 - goal; gripR = Quaternion.AngleAxis(70f*sg, Vector3.up) * Quaternion.LookRotation(vc - goal);
                    hits++; nextHit=k+0.155f;
                    if (Alive(t) && !Combat.Clear(t.go, boss.transform, 0.6f * t.ReachS))
                        BariCarve.Stroke(this, Aim(t) - dir * (4f * S), dir, Combat.OneBlow * 0.7f,
                            Fx.Cr, isp: t.Unit);
                }
            });
            while (run.MoveNext())
            {
                // A death skips the rest of the barrage and goes straight to the release.
                if (!Alive(t)) break;
                yield return null;
            }
            run = Over(0.25f, (k, L) => { vel *= 0.85f; Face(vc, 280f); });
            while (run.MoveNext()) yield return null;
            run = Over(0.1f, (k, L) => { vel *= 0.85f; });
            while (run.MoveNext()) yield return null;
            gripped = null;
            KaijuOps.Let(t, dir * (10f * S), true);
            BruteImpact(vc, 1f);
            Anime.ImpactFrames(vc, DePal.Crimson, 3, 0.07f);
            Share(t, 0.04f);
            if (Alive(t)) KaijuOps.Floor(t, dir, 16f);
            noShove = false;
            run = Laugh(0.7f, Alive(t)?Aim(t):vc);
            while (run.MoveNext()) yield return null;
        }

        /// <summary>
        /// s01 = 1 - exp(-accel*k) eases along the curve. With accel 1.2, k = 1 gives s01 ≈ 0.70,
        /// so the path ends short of its end point. Velocity is the per-tick position delta with y
        /// zeroed, and the last value is kept after the path ends.
        /// </summary>
        private IEnumerator FlyPath(Vector3 b1, Vector3 b2, Vector3 end, float dur, float accel, Func<Vector3> endAt, Action<float,float> each, bool tuck = true)
        {
            Vector3 a = P3, last = P3, lastV = Vector3.zero; bool first = true;
            IEnumerator run = Over(dur, (k, L) => {
                float s01 = 1f - Mathf.Exp(-accel * k);
                if (first) {
                    // Restarts the delta from wherever the body is on the first tick.
                    first=false; a=P3; last=P3;
                }
                // Re-evaluated every tick so a moving target is tracked.
                Vector3 target = endAt!=null ? endAt() : end;
                Vector3 p = Anime.Bezier(b1, b2, target, s01);
                Vector3 v = (p - a)/Mathf.Max(L, 0.0001f); a = p; lastV=v;
                vel = v; vel.y=0; bankAdd = 0;
                each?.Invoke(k, L);
            });
            while (run.MoveNext()) yield return null;
            vel = lastV;
            vel.y = 0;
            bankAdd = 0;
        }

        private IEnumerator FlyPincer(UnitRef t)
        {
            Use("pincer");
            Vector3 c = Aim(t);
            IEnumerator run = Over(0.8f, (k,L) => { Face(c,260f); vel*=0.85f; YawTo(FaceYaw(c),460f); bankAdd=0; });
            while (run.MoveNext()) yield return null;
            bool hit=false;
            run = Over(0.25f, (k,L) => { vel=Flat(c-pos)*10f+Vector3.up*((1-k)*1.5f); bankAdd=-9f; });
            while (run.MoveNext()) yield return null;
            run = Over(0.35f, (k,L) => { vel=Vector3.zero; bankAdd=Mathf.Sin((k>=1? 5f : Mathf.Sin(k*6f*6.2832f)*6f)*4f)*5f;
                for (int s=0;s<2;s++) {
                    // s<<1 checks claws 0 and 2.
                    Vector3 p = Claw(s<<1);
                    if (Dist(p, t, 1.8f*S)) { hit=true; Share(t, 0.05f);
                        KaijuOps.BladeStrike(t, p, (Aim(t)-p).normalized, KaijuOps.Side(KStrike.Wing, s)); break;
                    }
                }
            });
            while (run.MoveNext()) yield return null;
        }

        private IEnumerator Flyby(UnitRef t)
        {
            Use("flyby");
            Vector3 c = Foot(t);
            Vector3 dir = Flat(c-pos);
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            Vector3 low = PassPoint(t, dir, side, t.Giant ? 0 : 1f*S);
            // Sets the goal height to FlyAlt above ground. With groundY 0, low.y 3 and FlyAlt 20,
            // the lift is 17 and goal.y is 20.
            Vector3 goal = low + dir*(25f*S) + Vector3.up*(FlyAlt-(low.y-groundY));
            Vector3 start = P3, landPos = low + dir*(10f*S);
            // b1 drops 60% of the height gap so the dive swoops down toward the pass point.
            Vector3 b1=start+dir*(8f*S)-Vector3.up*((start.y-low.y)*0.6f), b2=low-dir*(8f*S);
            bool hit=false;
            IEnumerator run = FlyPath(b1,b2,low,0.65f,1.2f,() => Foot(t),(k,L) => {
                float scx = Mathf.Max(0.08f, Hydra.Flat(pos, Aim(t)));
                bank = Mathf.Clamp(Mathf.Atan2(Vector3.Dot(transform.right, Aim(t)-pos), scx)*Mathf.Rad2Deg*0.7f, -34f, 34);
                // The hit flag limits each pass to one strike.
                if (!hit && Dist(ClawTip((int) ProceduralFX.Range(0, 1), 0), t, 2.2f*S)) {
                    hit=true;
                    Share(t, 0.05f);
                    int si = (int) ProceduralFX.Range(0, 1);
                    KaijuOps.Strike(t, GroundPt(Claw(si)), dir, KaijuOps.Stump(KStrike.Wing), boss.transform, Quaternion.Euler(0, side*22f, 0));
                }
            }, true);
            while (run.MoveNext()) yield return null;
            // Climb-out with wings forced open. The loop below also sets them between ticks.
            run = FlyPath(landPos,goal-dir*(6f*S),goal,0.6f,-0.8f,null,(k,L) => { wingBeat=1f; wingSpread=1f; }, false);
            while (run.MoveNext())
            {
                wingBeat = 1f;
                wingSpread = 1f;
                yield return null;
            }
            vel = Vector3.zero;
        }

        private IEnumerator GardenRazed(UnitRef t)
        {
            Use("vs");
            bool wins = Wins(t);
            calls.Play(KaijuCue.DesGrowl, HornTip, 1f, 1f);
            Vector3 c = Aim(t);
            float girth = KaijuOps.Girth(t);
            IEnumerator run = Over(0.6f, (k, L) => { Face(c, 300f); vel *= 0.9f; YawTo(FaceYaw(c), 480f); });
            while (run.MoveNext()) yield return null;
            Vector3 prev = HornTip;
            for (int k2 = 0; k2 < 3; k2++)
            {
                // Each of the three slashes gets its own random yaw within ±40°.
                float a0 = UnityEngine.Random.Range(-40f, 40f);
                run = Over(0.22f, (k, L) => {
                    Fx3D.Void(Vector3.Lerp(prev, HornTip, k), UnityEngine.Random.insideUnitSphere * 2f * S, 4,
                        BiPal.Crimson, BiPal.Black, 0.5f * S, 1.7f * S, 4f, 5f * S, Mathf.Max(0.08f, HornTip.y - groundY));
                    // Damage sweeps the segment from the previous horn tip to the current one, so
                    // fast motion leaves no gaps.
                    Ribbon.TrustedHit(Hit.Spirit, prev, HornTip - prev, 2f * S, 13f * S, c, 0.06f * S, 0.7f, t.Unit);
                    prev = HornTip; HornSet(k, Haft, c + HornLen * (0.9f * S),
                        Quaternion.AngleAxis(a0 + 5 * Mathf.Sin(k * 2.1f + Time.time * 11), Vector3.up), 0.55f);
                });
                while (run.MoveNext()) yield return null;
                Chunks.Emit(ChunkKind.Blood, HornTip + HornDir * (8f * S), UnityEngine.Random.insideUnitSphere * 6f,
                    BiPal.Sap, BiPal.SapDark, 0.4f * S, 0.15f * S, 1.6f, 10f, growFromBud, groundY);
                Sfx.Cue(KaijuCue.DesBladeCut, HornTip, 0.9f);
            }
            if (!wins) {
                run = Over(0.8f, (k, L) => { Fx3D.Haze(HornTip, UnityEngine.Random.insideUnitSphere * 4f, 1, BiPal.Frost, 1.3f * S, 4f * S, 3f, 5f * S); HornSet(0, Haft, c + HornLen * (1.1f * S), Quaternion.identity, 0.5f); });
                while (run.MoveNext()) yield return null;
                Fx3D.Puff(HeadPos, Vector3.up * 2f, 2f * S, 6f * S, 1.4f, BiPal.Vapor, BiPal.VaporEnd, false);
                LoseContest(duration: 0.17f, face: Aim(t), u: t); yield break;
            }
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            // maw is fixed for the debris, while the horn aim is recomputed every tick.
            Vector3 maw = Aim(t) + Vector3.up * (girth*0.6f);
            run = Over(0.5f,(k,L) => { mouthK=Anime.OutCubic(k); Vector3 aim=Aim(t)+Vector3.up*(girth*0.6f);
                Vector3 leftV = Vector3.Cross(Vector3.up, (aim-MouthPoint()).normalized);
                HornSet(0, Haft, aim-leftV*(3f*S), Quaternion.LookRotation((aim-MouthPoint()).normalized,Vector3.up),1-k);
                // Chunks, rending and terrain damage start only after 40% of the bite.
                if (k>0.4f) {
                    Chunks.Emit(ChunkKind.Bone, maw, (Chest-maw).normalized*6f*S+UnityEngine.Random.insideUnitSphere*5f,
                        BiPal.Bone, BiPal.BoneDark, 0.5f * S, 0.16f * S, 1.6f, 13f, Mathf.Max(0.08f, maw.y - groundY));
                    Pack.Rend(t, (KsTerrain.ChipAim(maw) - maw).normalized, Time.deltaTime, 2.5f * S * t.ReachS, 3f);
                    Rpc.Rub(War.Maze(), KsTerrain.ChipAim(maw), 2.5f * S * t.ReachS, 50f + Time.deltaTime * (150f + 600f * S * t.ReachS * t.Giant.dmgGain), stun: 0.2f);
                }
            });
            while (run.MoveNext()) yield return null;
            run = Over(1.4f, (k,L) => { Chunks.Stream(maw, (Chest-maw).normalized*(12f*S), BiPal.Bone, BiPal.BoneDark,0.12f*S,110f*S*L,0.5f, groundY);
                // Within 75*S of the chest, the target's addTime grows by the tick length, capped
                // at 3.
                float d=(t.Pos()-Chest).magnitude-75f*S; if (d<0) t.boss.body.addTime=Mathf.Min(3f,t.boss.body.addTime+L); });
            while (run.MoveNext()) yield return null;
            mouthK = 0f;
        }

        private IEnumerator HiveVsGarden(UnitRef t, bool lead)
        {
            // Only the leader calls the rally and sets its result and budget. Joiners just run the
            // charge.
            if (lead) { Use("garden"); hive.Call("garden", t, 5, this); hive.rallyWin = Wins(t); hive.rallyBudget = 0.15f;
                Roar(Chest, 0.7f, false);
            }
            if (!Alive(t)) yield break;
            float girth = KaijuOps.Girth(t);
            IEnumerator run = Over(1.4f, (k, L) => { Face(Foot(t), 450f); vel = Flat(Foot(t) - pos) * (14f * S); });
            while (run.MoveNext())
            {
                // The approach ends early once within girth plus 3*S horizontally.
                if (Hydra.Flat(Foot(t), pos) < girth+3f*S) break;
                yield return null;
            }
            bool hurt = false;
            // Speed wobbles 3.5 times and fades to zero by the end.
            run = Over(2.2f, (k, L) => { Vector3 dir = Flat(Foot(t) - pos); Face(Foot(t), 450f); vel = dir * (12f+10f*Mathf.Sin(k*3.5f*6.2832f)*S)*(1f-k);
                for (int h = 0; h < 4; h++) {
                    // Arcs 0–1 start at the tail and arcs 2–3 at the claws. The hit check below
                    // uses the horn tip for the first two.
                    Vector3 v0 = HornTip, p0 = h >= 2 ? Claws : Tail, pv = (Aim(t) - p0).normalized.With(y: 0);
                    Vector3 ax = Vector3.Cross(pv, Vector3.up);
                    Vector3 v = v0 + dir*(10f*S) + Vector3.up*(2f+7f*Mathf.Sin(Mathf.PI*k))*S;
                    float spin = Mathf.PI*(4+(int) ProceduralFX.Range(0, 5));
                    for (int i = 0; i < 6; i++) {
                        float u=(i+0.7f)/6.7f;
                        Vector3 p=(u*u*v+2*u*(1-u)*v0+(1-u)*(1-u)*p0).With(y: 0);
                        Fx3D.Void(p, pv.Rot(ax,spin*(u-0.05f))*(5f*S), 4, BiPal.Crimson, BiPal.Black, 0.45f*S, 1.7f*S, 4f, 7f*S, Mathf.Max(0.08f, p.y - groundY));
                    }
                    // At most one wound per charge, none before 18% progress, and none on a
                    // guarded target.
                    if (!hurt && k>=0.18f && Dist(h<2 ? HornTip : Claws, t, (1.6f + (int) ProceduralFX.Range(0, 9)*0.1f)*S) && Combat.Hits(t.boss) && !Is(t.boss, Cond.Guarded)) {
                        hurt=true; 
                        fangLog.Hit();
                        float dmg = Combat.hornDmg*UnityEngine.Random.Range(1.2f,1.5f);
                        // The stagger is built only when Combat.Clear passes, and otherwise it is
                        // null.
                        Stagger st=Combat.Clear(t, boss.figure.deint ?? boss.transform, boss.ReactS*t.ReachS) ? new Stagger(Aim(t), KaijuOps.Log(t, false, 50f*S, 0.04f, 0.8f)) : null;
                        proc.Wound(Stan.GRAZE, stun: 2.2f, stagger: st);
                        if (GetLm()==CounterLucy.Maze) (dmg*HypeNav.par.stagger).Hit("Dethroned", false, this, isBoss:true);
            }   }   });
            while (run.MoveNext()) yield return null;
        }
    }
}
