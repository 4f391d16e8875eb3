using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        private IEnumerator Bombardment(UnitRef t, bool lead)
        {
            if (lead)
            {
                Use("bombard");
                hive.Call("bombard", t, 3.5f, this);
                hive.rallyBudget = 0.12f;
                Roar(Chest, 0.8f);
            }
            // The lead pays 25 and followers 15; the lead has already roared and called the hive
            // before this check.
            if (!Spend(lead ? 25f : 15f)) yield break;
            // The aim point is fixed here, so the beam does not track later movement.
            Vector3 c = Aim(t);
            yield return Over(0.6f, (p, dt) =>
            {
                OrbitAround(c, KaijuOps.Girth(t) + 8f * S, t.FlatOn(pos), 1f);
                TurnTo(c, 600f, dt);
                poseOwn = true;
                pitchAdd = Holds(p, 0.85f) ? 0f : -14f;
                headBusy = true;
                headLook = c;
                jawWant = Wind(p);
                if (Holds(p, 0.7f))
                {
                    Fx.Swirl(Mouth + Fwd * (4f * S), 2.6f * S, (P.Magenta * 3f) * Sigil.Tint,
                             DePal.Teal, 0.7f * scaleMul(), 0f, 0.4f);
                    Fx3D.Shockwer(Mouth + Fwd * (4f * S), 2f * S, 0.25f, (P.Magenta * 3.2f) * Sigil.Tint, 0.8f, 0.3f);
                }
            });
            // The beam key is created once and reused so later beams share one visual; 0 means
            // none yet.
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            // Width depends on form: form 0 gives 0.85, Flying 0.6, Aggregate 0.35, anything else
            // 0.18, all times S. With S = 2 and Flying this is 1.2.
            float width = ((int)form == 0 ? 0.85f : form == DeForm.Flying ? 0.6f :
                           form == DeForm.Aggregate ? 0.35f : 0.18f) * S;
            yield return Over(1.4f, (p, dt) =>
            {
                TurnTo(c, 600f, dt);
                poseOwn = true;
                pitchAdd = -14f;
                headBusy = true;
                headLook = c;
                MouthBeam(Mouth, c, MouthBeamN(t), width, P.Magenta, inner: P.White,
                          key: beamKey, spin: 1.6f, flick: 180f);
                Fx3D.GroundBlast(c, 4f * S * Fade(p, 0f, 0.3f), 0.3f, new Color(0.28f, 0.24f, 0.5f, 0.85f), 0f);
            });
        }

        private IEnumerator Claw(UnitRef t, int s, bool twice)
        {
            for (int i = 0; i < (twice ? 2 : 1); i++)
            {
                // The second swing uses 1 - s, so s is expected to be 0 or 1; with s = 0 the sides
                // go 0 then 1.
                int side = i == 0 ? s : 1 - s;
                // A claw that is not up skips its whole swing, including the pause after it.
                if (!ClawUp(side)) continue;
                Sig sg = Side(side);
                Vector3 c0 = Aim(t);
                yield return Over(0.32f, (p, dt) =>
                {
                    sg.Rot = Slerp(sg.Rot, DirRot(c0), 14f * dt);
                    arm[side].target = Hand(sg);
                    arm[side].speed = 70f * dt / 0.32f;
                    headBusy = true;
                    headLook = c0;
                    if (p > 0.55f) Pour(ChunkKind.Shard, Hand(sg) + sg.Fwd * (3.5f * S),
                                        (sg.Fwd * 6f + Fwd * 2f) * S, SgPal.Crystal, Color.white,
                                        (1.2f + Mathf.Sin(p * 40f) * 0.6f) * S, 0.4f, 2f, 11f);
                });
                calls.Play(KaijuCue.SwordSwing, Chest, 0.2f, 0.6f);
                bool hit = false;
                // Sampling here makes the first strike frame measure velocity from where the
                // wind-up ended.
                Vector3 prev = Claw(side);
                yield return Over(0.2f, (p, dt) =>
                {
                    // Clamping dt to 1e-4 keeps a zero-length frame from dividing by zero.
                    Vector3 v = (Claw(side) - prev) / Mathf.Max(dt, 1e-4f);
                    prev = Claw(side);
                    arm[side].target = Hand(sg) + (sg.Fwd * 8f + v * 0.08f) * S; arm[side].speed = -1f;
                    // The hit flag allows one hit per swing, and only after the first 30% of the
                    // strike.
                    if (!hit && p > 0.3f && Inside(Claw(side), t, 1.5f * S))
                    {
                        hit = true;
                        // Below 2 units per second of claw speed (squared 4) the shove falls back
                        // to a fixed forward push. Otherwise it follows the swing direction, at
                        // 4000 for giants and 700 times BodyK for others.
                        Vector3 r = v.sqrMagnitude < 4f ? sg.Fwd * 4.5f * S :
                                    v.normalized * (t.Giant ? 4000f : 700f * BodyK);
                        Hurt(t, Dmg(220f) / BodyK, BodyPart(t, sg.Fwd) | Part.Limb, Blow.Cut, hit: sg.Sword,
                             impulse: r * 0.1f, from: Fwd, cue: KaijuCue.BladeClang,
                             tag: KaijuOps.Tag("claw" + side.ToString()));
                        if (t.Giant)
                        {
                            int fi = t.side == Side1 ? 0 : 1;
                            // Each giant hit adds 0.08 fury to the target's side, capped at 1, so
                            // 13 hits fill it from zero.
                            sideFury[fi] = Mathf.Min(1f, sideFury[fi] + 0.08f);
                            if (!t.Downed) ScreenFx.ShakeAt(Chest, 1.5f * S, 0.3f);
                        }
                    }
                    poseOwn = false;
                });
                yield return Wait(0.12f);
            }
        }

        private IEnumerator Cling(UnitRef t, float seconds)
        {
            // The instance ID is in the key so each instance is tracked on its own.
            Use("cling" + GetInstanceID());
            if (!Alive(t)) yield break;
            // The angle and height are rolled once per cling; the angle also offsets the jaw chew
            // phase.
            float girth = KaijuOps.Girth(t), ang = Random.Range(0f, 360f), height = Random.Range(0.2f, 1.1f);
            Vector3 from = P3;
            clingOn = t;
            Vector3 local = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * (girth * 0.8f) +
                            Vector3.up * (height * girth);
            // This is a closure re-evaluated every frame, so the cling spot follows the moving
            // target. It lies 55% of the way toward a point behind the target and 8 units up.
            System.Func<Vector3> spot = () =>
            {
                Vector3 dump = t.pos - t.Fwd * (girth * 0.7f) + t.Right * (Mathf.Sin(t.Fwd.x) * girth * 0.3f);
                return Vector3.Lerp(Foot(t) + local, Mov.OnGroundM(dump) + new Vector3(0f, 8f, 0f), 0.55f);
            };
            yield return Over(0.35f, (p, dt) =>
            {
                Place(Vector3.Lerp(from, spot(), NT.E(p, EaseOutCubic)));
                Vector3 dv = Ultimate.Mid(t) - spot();
                TurnTo(Ultimate.Mid(t), 600f, dt);
                poseOwn = true;
                pitchAdd = Mathf.Clamp(-Mathf.Atan2(dv.y, dv.FlatOn(V.DustUp).magnitude) * Mathf.Rad2Deg, -70f, 70f);
                poseOwnLegs = true;
                jawWant = 0.5f + 0.5f * Mathf.Sin(Time.time * 14f + ang);
            });
            // The hold is drawn from half to one and a half times seconds, but the loop also stops
            // at seconds, so any draw above seconds just means the full duration. With seconds 4,
            // release comes between 2 and 4.
            float lived = 0f, hold = Random.Range(seconds * 0.5f, seconds * 1.5f);
            // Checking clingOn each frame lets other code end the cling early by clearing or
            // replacing clingOn.
            while (lived < seconds && Alive(t) && clingOn == t)
            {
                float dt = Time.deltaTime;
                lived += dt;
                Vector3 want = spot();
                Place(want);
                Vector3 dv = Ultimate.Mid(t) - want;
                TurnTo(Ultimate.Mid(t), 600f, dt);
                poseOwn = true;
                pitchAdd = Mathf.Clamp(-Mathf.Atan2(dv.y, Flat(dv).magnitude) * Mathf.Rad2Deg, -70f, 70f);
                poseOwnLegs = true;
                jawWant = 0.5f + 0.5f * Mathf.Sin(Time.time * 14f + ang);
                Share(t, 0.003f * dt);
                // A chance of dt * 1.5 per frame gives about 1.5 events per second regardless of
                // frame rate.
                if (Random.value < dt * 1.5f) Oxy(t, ZoneNear(t, want), 2f);
                if (Random.value < dt * 2f)
                    Chunks.Emit(ChunkKind.Blood, Mouth, Random.insideUnitSphere * 2f, DePal.Blood, DePal.Crimson,
                                0.06f * S, 0.02f * S, 0.6f, 9f, 0.2f, groundY);
                if (lived > hold || Flung.Flying(t) || KaijuOps.Downed(t)) break;
                yield return null;
            }
            clingOn = null;
            Vector3 drop = P3;
            Vector3 off = OnGround(drop + Flat(drop - Foot(t)) * (3f * S));
            yield return Over(0.4f, (p, dt) =>
            {
                Vector3 sl = Slerp(drop, off, EaseInOutQuad(p));
                // The sine term peaks at p = 0.5, adding 40% of the outward offset as a hop arc.
                Place(Vector3.Lerp(sl, Vector3.LerpUnclamped(sl,
                           sl + (drop - Foot(t)).FlatOn(V.DustUp) * (2.2f * S),
                           Mathf.Sin(p * 3.14159f) * 0.4f), EaseInOutQuad(p)));
                TurnTo(Ultimate.Mid(t), 600f, dt);
                poseOwn = true;
                pitchAdd = 25f * (1f - p);
                poseOwnLegs = true;
                jawWant = 0.5f + 0.5f * Mathf.Sin(Time.time * 14f + ang);
            });
            // Altitude is reset because the cling placed the body freely off the ground.
            alt = altWant = RestAlt;
            ResetFeet();
        }

        private IEnumerator Countered(UnitRef t, float frac)
        {
            if (!Alive(t)) yield break;
            Anime.ColOf(t, out Color col, out Color core);
            Vector3 c0 = Aim(t);
            bool beam = t.beast != null || t.hydra != null || t.sgod != null || t.mech != null || t.orga != null || t.gigan != null;
            yield return Over(growFromBud, (p, dt) =>
            {
                TurnTo(c0, 600f, dt);
                poseOwn = true;
                pitchAdd = -18f * (Mathf.Max(p - 0.4f, 0f) * 4f) + Tprv.Pulse(p, 4f) * 6f;
                headBusy = true;
                headLook = T.V(0, 1, 0f * Tprv.Pulse(p, 8f));
                jawWant = 0.5f + 0.5f * Tprv.Pulse(p, 12f);
            });
            Anime.Hit(Chest, GirthM, col, core);
            ScreenFx.ShakeAt(Chest, 1f, growFromBud);
            ScreenFx.Hitstop(0.08f, 0.05f);
            VfxKit.Explosion(Chest, 2f * S * Girth01, BlastKind.Crimson);
            LoseContest(frac, c0, t);
        }

        private IEnumerator CrawlBite(UnitRef t)
        {
            yield return Over(0.2f, (p, dt) =>
            {
                Vector3 c0 = Aim(t);
                TurnTo(c0, 600f, dt);
                poseOwn = true;
                pitchAdd = -24f * p;
                headBusy = true;
                headLook = c0;
                jawWant = Wind(p);
            });
            Vector3 from = pos;
            yield return Over(0.12f, (p, dt) =>
            {
                Vector3 c0 = Aim(t);
                // The sine ease runs the factor from 0 to 1 (0.5 at p = 0.5), so the lunge reaches
                // the aim point itself.
                Place(Vector3.LerpUnclamped(from, c0, (Mathf.Sin(p * Mathf.PI - Mathf.PI / 2) + 1f) / 2f));
                TurnTo(c0, 600f, dt);
                poseOwn = true;
                pitchAdd = -24f + 25f * p;
                headBusy = true;
                headLook = c0;
                jawK = Burst(p, 0.3f);
                mouthK = jawK;
            });
            // The reach uses the target's girth for giants and 1 for others, plus 2.5 * S,
            // measured flat.
            if (Alive(t) && Hydra.Flat(Aim(t), Mouth) < (t.Giant ? KaijuOps.Girth(t) : 1f) + 2.5f * S)
            {
                if (t.Giant) Share(t, 0.005f);
                else Hurt(t, Dmg(260f) / BodyK * 0.25f, Fwd * 3f);
                Chunks.Emit(ChunkKind.Blood, Mouth, Vector3.up * 2f, DePal.Blood, DePal.Crimson,
                            0.08f * S, 0.03f * S, 0.8f, 9f, 0.2f, groundY);
            }
        }

        private IEnumerator CrystalCarnage(UnitRef t)
        {
            Use("vs");
            // The outcome is settled before the charge starts.
            bool win = Wins(t);
            Sig sg = t.sgod;
            Roar(Chest, 1f);
            // The charge lasts at most 1.8 seconds and ends early once within girth + 9 * S of the
            // rival.
            float hold = Time.time + 1.8f;
            while (Time.time < hold && Alive(t))
            {
                float dt = Time.deltaTime;
                if (MoveTo(sg.GroundPos, WalkSpeed * 1.6f, dt, true) < KaijuOps.Girth(t) + 9f * S) break;
                lean = 18f;
                wingSpread = 0.9f;
                hornK = 0.6f;
                headBusy = true;
                headLook = sg.BodyCenter;
                int c = sg.ShatterCrystalsNear(pos + Fwd * (4f * S), 7f * S, u);
                if (c > 0)
                {
                    ScreenFx.ShakeAt(Chest, 0.6f, 0.2f);
                    Fx.Star(Chest + Fwd * (4f * S), 4f * S, SgPal.Crystal, 0.15f);
                }
                yield return null;
            }
            // If the rival died during the charge, neither outcome plays.
            if (!Alive(t)) yield break;
            if (!win)
            {
                Vector3 c0 = GroundPos;
                yield return Over(1f, (p, dt) =>
                {
                    TurnTo(sg.BodyCenter, 300f, dt);
                    poseOwn = true;
                    pitchAdd = 0f;
                    lean = 18f * (1f - p);
                    wingSpread = 0.9f * (1f - p);
                });
                yield return Over(0.2f, (p, dt) =>
                {
                    Place(Vector3.Lerp(GroundPos, c0, p));
                    poseOwn = true;
                    pitchAdd = (1f - p) * 20f;
                });
                Fx3D.DustBlast(GroundPos, 5f * S * Titans.Smoke);
                KaijuWorld.Hit(GroundPos, 6f * S, 34f, Vector3.down, Harm.Blunt, Blow.Crush);
                ScreenFx.ShakeAt(Chest, 1.5f, 0.4f);
                LoseContest(0.17f, sg.BodyCenter, t);
                // Knockback points away from the rival's foot and only applies while still
                // fighting and not dying.
                if (!dying && Fighting) { Interrupt(); Knock(Flat(pos - Foot(t))); }
                yield break;
            }
            if (HornUp) yield return VariableSlicerOn(t, 0.1f);
            // The slicer takes time, so the rival may have died meanwhile.
            if (!Alive(t)) yield break;
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            float given = 0f;
            yield return Over(1.1f, (p, dt) =>
            {
                if (Holds(p, 0.8f) && Alive(t))
                {
                    float width = ((int)form == 0 ? 0.85f : form == DeForm.Flying ? 0.6f :
                                   form == DeForm.Aggregate ? 0.35f : 0.18f) * S * (1f - Burst(p, 0.0f) * 0.3f);
                    MouthBeam(Mouth, sg.BodyCenter, MouthBeamN(t), width, P.Magenta, inner: P.White,
                              key: beamKey, spin: 1.6f, flick: 180f);
                    given += dt;
                    // The remainder carries over, so crystals shatter once per 0.15 s of beaming
                    // regardless of frame rate.
                    if (given > 0.15f)
                    {
                        given -= 0.15f;
                        sg.ShatterCrystalsNear(sg.BodyCenter, 9f * S, odds: 0.12f, u: this);
                    }
                }
                mouthK = Alive(t) ? 0.4f + 0.3f * Tprv.Pulse(p, 15f) : 0f;
            });
            // The mouth is closed here so it does not stay open after the beam.
            mouthK = 0f;
        }
    }
}
