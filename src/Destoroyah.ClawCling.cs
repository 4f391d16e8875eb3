/*
 * Runs Destoroyah's close-range attack coroutines: the hive-backed bombardment beam, claw swings,
 * clinging to a giant, a lost clash, the crawl bite, and the crystal charge against a target's
 * sgod. Each coroutine drives helper enumerators such as Over, Staged and Wait by calling MoveNext
 * itself and yielding null per step, so every helper advances once per frame inside its caller.
 * The steps write shared pose fields (armAim, armW, twist, headLook, jawWant, pitchAdd) every
 * frame. clingOn marks the current cling target, and beamKey is created once and reused by both
 * beam attacks.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Use and the hive call run before Spend, so a lead whose Spend fails has still sent the
        /// bombard call and roared. A lead pays 25 and a follower pays 15.
        /// </summary>
        private IEnumerator Bombardment(UnitRef t, bool lead)
        {
            if (lead)
            {
                Use("bombard");
                hive.Call("bombard", t, 3.5f, this);
                hive.rallyBudget = 0.12f;
                Roar(Chest, 0.8f);
            }
            if (!Spend(lead ? 25f : 15f)) yield break;
            // The key is created once and reused so later beams share one visual; 0 means none
            // yet.
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            // Width depends on form: form 0 gives 0.85, Flying 0.6, Aggregate 0.35 and any other
            // form 0.18, all times S, so Flying with S = 2 gives 1.2.
            float width = ((int)form == 0 ? 0.85f : form == DeForm.Flying ? 0.6f :
                           form == DeForm.Aggregate ? 0.35f : 0.18f) * S;
            // A 0.6 s charge, then 1.4 s of beam fed from the hive's rally budget.
            RallyBeam(t, width);
            for (var sub = Staged(0.6f, 1.4f); sub.MoveNext();) yield return null;
        }

        /// <summary>
        /// Each swing has a 0.32 s wind-up, a 0.2 s strike and a 0.12 s pause.
        /// </summary>
        private IEnumerator Claw(UnitRef t, int s, bool twice)
        {
            for (int i = 0; i < (twice ? 2 : 1); i++)
            {
                // The second swing uses the other claw: with s = 0 the swings go to side 0, then
                // side 1. A side whose ClawUp is false is skipped.
                int side = i == 0 ? s : 1 - s;
                if (!ClawUp(side)) continue;
                float sg = Side(side);
                Vector3 c0 = Aim(t);
                Vector3 back = Vector3.zero;
                // The lambda writes back each frame, and the strike below lerps from the last
                // value it wrote.
                for (var sub = Over(0.32f, (p, dt) =>
                {
                    TurnTo(c0, 200f, dt);
                    // The claw is drawn back and out on its own side.
                    back = Chest + Right * (sg * 3f * S) - Fwd * (3f * S) + Vector3.up * (2f * S);
                    armAim[side] = back;
                    armDir[side] = -Fwd;
                    armW[side] = Fx.SS(0f, 0.7f, p);
                    twist = sg * 20f * p;
                    headBusy = true;
                    headLook = c0;
                }); sub.MoveNext();) yield return null;
                calls.Play(KaijuCue.SwordSwing, Chest, 0.2f, 0.6f);
                bool hit = false;
                // Sampling here makes the first strike frame trail from where the wind-up ended.
                Vector3 prev = Claw(side);
                for (var sub = Over(0.2f, (p, dt) =>
                {
                    // If the target dies mid-strike, the claw finishes toward the aim point
                    // captured at wind-up.
                    armAim[side] = Vector3.Lerp(back, Alive(t) ? Aim(t) : c0, Fx.Out(p));
                    armW[side] = 1f;
                    armSnap[side] = 1f;
                    twist = Mathf.Lerp(sg * 20f, -sg * 16f, p);
                    Vector3 cl = Claw(side);
                    // Each frame draws a trail segment from the previous claw position to the
                    // current one.
                    Glyphs.Line(prev, cl, 1.2f * S, Pal.A(DePal.Crimson, 0.5f), 0.15f, true);
                    prev = cl;
                    // The hit flag allows one hit per swing, and only after the first 30% of the
                    // strike, once the claw reaches the target.
                    if (!hit && p > 0.3f && Alive(t) && (cl - Aim(t)).magnitude < (t.Giant ? KaijuOps.Girth(t) : 1f) + 1.5f * S)
                    {
                        hit = true;
                        ClawLands(t, cl, 0.03f);
                    }
                }); sub.MoveNext();) yield return null;
                // Clearing weight and twist hands the arm back to normal posing before the next
                // swing or the coroutine's end.
                armW[side] = 0f;
                twist = 0f;
                for (var sub = Wait(0.12f); sub.MoveNext();) yield return null;
            }
        }

        private IEnumerator Cling(UnitRef t, float seconds)
        {
            // The instance ID makes the Use key distinct for each Destoroyah.
            Use("cling" + GetInstanceID());
            if (!Alive(t)) yield break;
            // The offset sits at a random bearing, 0.8 girth out and 0.2 to 1.1 girth up, so a
            // girth of 10 puts it 8 units out and 2 to 11 units up.
            float girth = KaijuOps.Girth(t), ang = Random.Range(0f, 360f), height = Random.Range(0.2f, 1.1f);
            clingOn = t;
            var leap = new Leap
            {
                t = t, self = this, from = P3,
                local = Quaternion.Euler(0f, ang, 0f) * Vector3.forward * (girth * 0.8f) + Vector3.up * (height * girth)
            };
            // The cling spot is re-evaluated every frame, so it follows the moving target.
            leap.spot = leap.Spot;
            for (var sub = Over(0.35f, leap.Jump); sub.MoveNext();) yield return null;
            // hold is drawn from 0.5 to 1.5 times seconds, and the loop also ends at seconds, so a
            // hold above seconds has no effect: with seconds = 4 and hold = 5, the cling lasts 4
            // s.
            float lived = 0f, hold = Random.Range(seconds * 0.5f, seconds * 1.5f);
            // Any code that changes or clears clingOn ends this loop on its next frame.
            while (lived < seconds && Alive(t) && clingOn == t)
            {
                float dt = Time.deltaTime;
                lived += dt;
                Vector3 want = leap.spot();
                Place(want);
                Vector3 dv = Ultimate.Mid(t) - want;
                TurnTo(Ultimate.Mid(t), 600f, dt);
                poseOwn = true;
                // Pitch aims the body at the target's middle from the cling spot, clamped to ±70
                // degrees.
                pitchAdd = Mathf.Clamp(-Mathf.Atan2(dv.y, Flat(dv).magnitude) * Mathf.Rad2Deg, -70f, 70f);
                poseOwnLegs = true;
                jawWant = 0.5f + 0.5f * Mathf.Sin(Time.time * 14f + ang);
                Share(t, 0.003f * dt);
                if (Random.value < dt * 1.5f) Oxy(t, ZoneNear(t, want), 2f);
                if (Random.value < dt * 2f)
                    Chunks.Emit(ChunkKind.Blood, Mouth, Random.insideUnitSphere * 2f, DePal.Blood, DePal.Crimson,
                                0.06f * S, 0.02f * S, 0.6f, 9f, 0.2f, groundY);
                // The cling also ends early once the target is flung or downed.
                if (lived > hold || Flung.Flying(t) || KaijuOps.Downed(t)) break;
                yield return null;
            }
            clingOn = null;
            leap.drop = P3;
            // The landing point is pushed 3·S further out, horizontally, from the target's foot,
            // then snapped to the ground.
            leap.off = OnGround(leap.drop + Flat(leap.drop - Foot(t)) * (3f * S));
            for (var sub = Over(0.4f, leap.Drop); sub.MoveNext();) yield return null;
            // Altitude and feet are reset after the drop so normal walking resumes from rest
            // height.
            alt = altWant = RestAlt;
            ResetFeet();
        }

        /// <summary>
        /// frac is passed through unchanged to LoseContest after the recoil.
        /// </summary>
        private IEnumerator Countered(UnitRef t, float frac)
        {
            if (!Alive(t)) yield break;
            Anime.ColOf(t, out Color col, out Color core);
            Vector3 c0 = Aim(t);
            bool beam = t.beast != null || t.hydra != null || t.sgod != null || t.mech != null || t.orga != null || t.gigan != null;
            for (var sub = Over(0.3f, (p, dt) =>
            {
                TurnTo(c0, 600f, dt);
                poseOwn = true;
                // Pitch stays at the wobble alone until p = 0.4, then dips linearly to -43.2 at p
                // = 1 (-18 · 0.6 · 4), with a ±6 sine wobble on top.
                pitchAdd = -18f * (Mathf.Max(p - 0.4f, 0f) * 4f) + Mathf.Sin(p * 4f * Mathf.PI) * 6f;
                headBusy = true;
                headLook = c0;
                jawWant = 0.5f + 0.5f * Mathf.Sin(p * 12f * Mathf.PI);
            }); sub.MoveNext();) yield return null;
            Anime.Hit(Chest, GirthM, col, core);
            ScreenFx.ShakeAt(Chest, 1f, 0.3f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            VfxKit.Explosion(Chest, 2f * S * Girth01, BlastKind.Crimson);
            LoseContest(frac, c0, t);
        }

        private IEnumerator CrawlBite(UnitRef t)
        {
            var chomp = new Chomp { self = this, t = t };
            jawWant = 0.6f;
            for (var sub = Over(0.2f, chomp.Close); sub.MoveNext();) yield return null;
            chomp.from = pos;
            for (var sub = Over(0.12f, chomp.Bite); sub.MoveNext();) yield return null;
            jawWant = 0f;
            // After the bite, the hit needs a horizontal mouth-to-target distance under the
            // target's girth, or 1 for non-giants, plus 2.5·S. Giants get Share, while others take
            // scaled damage.
            if (Alive(t) && Hydra.Flat(Aim(t), Mouth) < (t.Giant ? KaijuOps.Girth(t) : 1f) + 2.5f * S)
            {
                if (t.Giant) Share(t, 0.005f);
                else Hurt(t, Dmg(260f) / BodyK * 0.25f, Fwd * 3f);
                Chunks.Emit(ChunkKind.Blood, Mouth, Vector3.up * 2f, DePal.Blood, DePal.Crimson,
                            0.08f * S, 0.03f * S, 0.8f, 9f, 0.2f, groundY);
            }
        }

        /// <summary>
        /// t.sgod is read with no null check, so this coroutine needs a target that has one. The
        /// outcome is fixed by Wins before the charge.
        /// </summary>
        private IEnumerator CrystalCarnage(UnitRef t)
        {
            Use("vs");
            bool win = Wins(t);
            SpaceGodzilla sg = t.sgod;
            Roar(Chest, 1f);
            float hold = Time.time + 1.8f;
            while (Time.time < hold && Alive(t))
            {
                float dt = Time.deltaTime;
                // The charge lasts at most 1.8 s and stops early once within the target's girth
                // plus 9·S.
                if (MoveTo(sg.GroundPos, WalkSpeed * 1.6f, dt, true) < KaijuOps.Girth(t) + 9f * S) break;
                lean = 18f;
                wingSpread = 0.9f;
                hornK = 0.6f;
                headBusy = true;
                headLook = sg.BodyCenter;
                // Crystals within 7·S of a point 4·S ahead are shattered, and shake and flash fire
                // only when at least one broke.
                int c = sg.ShatterCrystalsNear(pos + Fwd * (4f * S), 7f * S, u);
                if (c > 0)
                {
                    ScreenFx.ShakeAt(Chest, 0.6f, 0.2f);
                    Fx.Star(Chest + Fwd * (4f * S), 4f * S, SgPal.Crystal, 0.15f);
                }
                yield return null;
            }
            if (!Alive(t)) yield break;
            var psy = new PsyLiftMove { self = this, sg = sg, t = t };
            if (!win)
            {
                // Her mind lifts him off his feet and slams him down.
                for (var sub = Over(1f, psy.Rise); sub.MoveNext();) yield return null;
                for (var sub = Over(0.2f, psy.Settle); sub.MoveNext();) yield return null;
                Fx3D.DustBlast(GroundPos, 5f * S * Titans.Smoke);
                KaijuWorld.Hit(GroundPos, 6f * S, 34f, Vector3.down, Harm.Blunt, Blow.Crush);
                ScreenFx.ShakeAt(Chest, 1.5f, 0.4f);
                LoseContest(0.17f, sg.BodyCenter, t);
                // A loss while still fighting and not dying interrupts the current action and
                // knocks Destoroyah away from the target's foot.
                if (!dying && Fighting) { Interrupt(); Knock(Flat(pos - Foot(t))); }
                yield break;
            }
            // On a win, the slicer runs only if HornUp.
            if (HornUp) for (var sub = VariableSlicerOn(t, 0.1f); sub.MoveNext();) yield return null;
            if (!Alive(t)) yield break;
            if (beamKey == 0) beamKey = VfxBeam.NewKey();
            for (var sub = Over(1.1f, psy.Beam); sub.MoveNext();) yield return null;
            // mouthK is cleared after the beam so the mouth does not stay open.
            mouthK = 0f;
        }
    }
}
