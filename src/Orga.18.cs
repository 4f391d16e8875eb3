using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        private IEnumerator ScythingArms(UnitRef t)
        {
            lastScythe = Time.time;
            striking = true;
            headBusy = true;
            for (int k = 0; k < 2; k++)
            {
                // If arm k cannot be used, the other arm swings instead, so both sweeps may come
                // from the same arm.
                int side = ArmOk(k) ? k : 1 - k;
                float sg = side == 0 ? -1f : 1f;
                // The blend sin(ep·π/2) + 0.1·ep reaches 1 before ep does (0.757 at ep = 0.5), and
                // Lerp clamps it, so the hand reaches the far end early and holds. The vertical
                // term peaks at 6·S halfway.
                for (IEnumerator run = Over(0.4f, (a, ep) =>
                    SetArm(side, Vector3.Lerp(t.body, t.body + sg * right * (14f * S),
                        Mathf.Sin(ep * Mathf.PI * 0.5f) + ep * 0.1f) + Vector3.up * (6f * S * Mathf.Sin(ep * Mathf.PI)))); run.MoveNext();)
                    yield return null;
                Sfx.Cue(KaijuCue.SwordSwing, HandPos(side), 1f);
                armSnap[side] = 1f;
                Vector3 prev = HandPos(side);
                // This allows one hit per sweep. It is reset for each arm.
                bool hit = false;
                for (IEnumerator run = Over(0.2f, (a, ep) =>
                {
                    Vector3 hd = HandPos(side);
                    // Testing the segment from last frame's hand to this frame's catches a fast
                    // hand that passes through the target between frames. Swung is only evaluated
                    // when Evade.Chance passes.
                    if (!hit && Evade.Chance(t) && Swung(t, prev, hd, 7f * S))
                    {
                        hit = true;
                        Swing(side, 7.5f, 1.4f, new Vector3(Rng.Between(-0.3f, 0.3f), 0f, Rng.Between(-1f, -0.5f)), 0.3f, false);
                        Titans.Swatted(t, 6.5f * S, 0.85f);
                    }
                    prev = hd;
                }); run.MoveNext();)
                    yield return null;
            }
            striking = false;
            for (IEnumerator run = Recover(0.5f); run.MoveNext();)
                yield return null;
        }

        private IEnumerator Seize(UnitRef v, System.Action<bool> done)
        {
            // Arm 1 is preferred, and arm 0 is used only when arm 1 is unusable.
            int side = ArmOk(1) ? 1 : 0;
            handSide = side;
            float sg = side == 0 ? -1f : 1f;
            ultFlex = BodyFlex.On(v, 30f);
            var kind = GripFor(v);
            Aim(v);
            if (ultFlex != null) { hangLen = ultFlex.Grip(kind, pos); ultFlex.Loose(1.35f, 1f); }
            else hangLen = KaijuOps.Girth(v) * 1.8f;
            Vector3 dir = Flat(Foot(v) - pos);
            // The lunge covers the gap beyond girth + 3.5·S and is capped at 8·S. Example: S = 1,
            // distance 20, girth 5 gives 11.5, clamped to 8.
            float lunge = Mathf.Clamp(Hydra.Flat(Foot(v), pos) - (KaijuOps.Girth(v) + 3.5f * S), 0f, 8f * S);
            float moved = 0f;
            for (IEnumerator run = Over(0.38f, (a, ep) => SetArm(side, Vector3.Lerp(
                Vector3.Lerp(Aim(v) + dir * 26f * S, Foot(v), Mathf.Sin(ep * Mathf.PI * 0.5f)), Aim(v),
                ep * ep) + dir * (lunge - moved))); run.MoveNext();)
                yield return null;
            // Every exit path calls done exactly once, so the caller always learns the outcome.
            if (v.unit == null || v.Dead) { done(false); yield break; }
            bool got = Take(v);
            // There is one retry: the victim is floored and given 0.15 s before the second Take.
            if (!got)
            {
                KaijuOps.Floor(v, dir, 10f);
                for (IEnumerator run = Wait(0.15f); run.MoveNext();)
                    yield return null;
                got = Take(v);
            }
            if (!got)
            {
                // Release the grip set up above so a failed seize leaves no flex attached.
                if (ultFlex != null) { ultFlex.Ungrip(); ultFlex = null; }
                done(false);
                yield break;
            }
            fist[side] = 1f;
            Smack(HandPos(side), dir, 1.6f);
            KaijuOps.Cry(v, Aim(v), 1f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            // Normalizing a near-zero offset (sqrMagnitude ≤ 1e-3) would give a useless direction,
            // so the hang direction falls back to -dir.
            hangD = Aim(v) - HandPos(side) is var d0 && d0.sqrMagnitude > 1e-3f ? d0.normalized : -dir;
            lastHandSet = false;
            hangSpin = 0f;
            done(true);
        }

        private IEnumerator ShakeTitan(UnitRef t)
        {
            float rad = VictimRad(t);
            for (IEnumerator run = Over(0.4f, (a, ep) =>
            {
                SetArm(0, t.body + new Vector3(0.3f, 0.6f, 0f) * rad + Sway(a, 1.7f, 1.5f * S));
                Vector3 top = t.body + new Vector3(0.3f, 0.6f * rad, 0f) + Sway(a, 1.7f, 1.5f * S);
                SetArm(1, Vector3.Lerp(top, t.body + new Vector3(0.9f, 0.95f, 0.25f) * rad, Mathf.Sin(ep * Mathf.PI * 0.5f)) + Sway(a, 1.3f, 1.1f * S));
            }); run.MoveNext();)
                yield return null;
            Share(t, 0.06f);
            float fx = 0f;
            for (IEnumerator run = Over(1.2f, (a, ep) =>
            {
                // The sin(ep·π) envelope starts and ends the shake at zero, with a peak of
                // 0.95·rad midway. The same offset goes to both arms so they move together.
                Vector3 shake = Sway(a, 29f, rad * 0.95f * Mathf.Sin(ep * Mathf.PI));
                SetArm(0, t.body + new Vector3(0.3f, 0.6f, 0f) * rad + shake);
                SetArm(1, t.body + new Vector3(0.9f, 0.95f, 0.25f) * rad + shake);
            }); run.MoveNext();)
                yield return null;
            twist = 0f;
            roll = 0f;
            // The throw direction is fwd turned by a random yaw within ±60°.
            Vector3 out1 = Quaternion.Euler(0f, Random.Range(-60f, 60f), 0f) * fwd;
            Kick(-out1, 1f);
            jawWant = 0.9f;
            Hurl(t, OnGround(pos + out1 * (26f * S)), 7f * S, 0.85f, 400f);
            for (IEnumerator run = Recover(0.6f); run.MoveNext();)
                yield return null;
        }

        private IEnumerator ShoulderCannon(UnitRef t)
        {
            calls.Play(KaijuCue.OrgaBeam, C, 1f, 1f);
            cannon = 0f;
            headBusy = true;
            // The beam is built once and reused on later casts.
            if (cannonBeam == null)
            {
                cannonBeam = new BeBeam(root, Pal.A(OrPal.GoldDeep, 0.55f), Pal.A(OrPal.Gold, 0.85f), OrPal.GoldHot);
                cannonBeam.style = BeamStyle.Electric;
            }
            Vector3 at = Aim(t);
            Titans.Warn(t, u, CannonPos);
            for (IEnumerator run = Over(1.5f, (a, ep) => { Aim(t); }); run.MoveNext();)
                yield return null;
            for (int i = 0; i < 3; i++)
            {
                Fx.Star(CannonPos, 5f * S, OrPal.GoldHot, 0.1f);
                Fx3D.Flash(CannonPos, OrPal.Gold, 24f * S, 5f, 0.1f);
                for (IEnumerator run = Wait(0.14f); run.MoveNext();)
                    yield return null;
            }
            // If the target died or vanished during the 1.5 s charge and the flashes, nothing
            // fires.
            if (t.unit == null || t.Dead) yield break;
            // Re-aim after the charge. The earlier value becomes the reference for how far the
            // target moved.
            at = Aim(t);
            IBeamEvader evader = Titans.Evader(t);
            // Turning the beam is used only when no evader exists and the target accepts TurnBeam.
            Beamable turner = (evader == null && t.levi != null && t.levi.TurnBeam(u, CannonPos)) ? t.levi : null;
            roarK = 1f;
            ScreenFx.Hitstop(0.07f, 0.05f);
            Fx.Star(CannonPos, 7f * S, OrPal.GoldHot, 0.16f);
            bool burst = false;
            for (IEnumerator run = Over(0.7f, (a, ep) =>
            {
                Vector3 aim = Aim(t);
                if (evader != null) evader.Evade(u, at, CannonPos, 30f * S);
                else turner?.MusteredEvade(burst ? CannonPos : CannonPos + (aim - at), aim);
            }); run.MoveNext();)
                yield return null;
            cannonBeam.Off();
            roarK = 0f;
            for (IEnumerator run = Recover(0.6f); run.MoveNext();)
                yield return null;
        }

        private IEnumerator Slams(UnitRef v, int n)
        {
            int side = handSide;
            float sideS = side == 0 ? -1f : 1f;
            float spinRate = Random.Range(-60f, 60f);
            Vector3 h0 = HandPos(side);
            for (IEnumerator run = Over(0.5f,
                (a, ep) => SetArm(side, Vector3.Lerp(h0, v.body - v.up * (v.R * 0.8f), ep * ep),
                    Mathf.Sin(ep * Mathf.PI) * 1.2f, spinRate * S)); run.MoveNext();)
            {
                // The grab can end mid-motion, so each frame first checks that the victim is still
                // held and alive.
                if (v.unit == null || v.Dead || held != v) yield break;
                yield return null;
            }
            float trav = 0f;
            float dir = sideS;
            for (int i = 0; i < n; i++)
            {
                if (v.unit == null || v.Dead || held != v) yield break;
                // frac runs 0 to 1 across the slams, and one slam counts as 1. For n = 4 the
                // durations are 0.465, 0.513, 0.407 and 0.3 s, since the first is shortened by
                // 0.75.
                float frac = n > 1 ? i / (float)(n - 1) : 1f;
                float t = Mathf.Lerp(0.62f, 0.3f, frac) * (i == 0 ? 0.75f : 1f);
                // Swings alternate between +108 and −108, each starting where the previous one
                // ended.
                float to = dir * 108f;
                float f0 = trav;
                for (IEnumerator run = Over(t, (a, ep) =>
                {
                    float cur = Mathf.Lerp(f0, to, Mathf.Sin(ep * Mathf.PI * 0.5f));
                    float mount = Mathf.Clamp01(ep * 2.5f);
                    SetArm(side, HandPos(side) + fwd * (cur - cur * 0.6f * ep * mount),
                        -(1f - ep * ep) * 4.5f,
                        spinRate * S * (1f - mount * 0.8f),
                        Mathf.Lerp(2.4f, 1.8f, ep * mount));
                }); run.MoveNext();)
                {
                    if (v.unit == null || v.Dead || held != v) yield break;
                    yield return null;
                }
                // Each slam's share is 0.06 until ultDealt passes 0.24, then only the remainder up
                // to 0.3. The final flag is set on the last slam only.
                SlamImpact(v, side, 0.6f + 0.5f * frac, Mathf.Min(0.06f, 0.3f - ultDealt), i == n - 1);
                // The roar plays on the third slam, so it is heard only when n ≥ 3.
                if (i == 2) calls.Play(KaijuCue.OrgaRoar, C, 0.1f, 0.9f);
                for (IEnumerator run = Over(Mathf.Lerp(0.16f, 0.08f, frac), (a, ep) =>
                    SetArm(side, HandPos(side) + fwd * to, Mathf.Lerp(-6.1f, 1.2f, ep * ep),
                        spinRate * S * (1f - ep))); run.MoveNext();)
                    yield return null;
                trav = to;
                dir = -dir;
                // Later slams draw spin from ±80, wider than the opening ±60.
                spinRate = Random.Range(-80f, 80f);
            }
        }

        private IEnumerator Spat(UnitRef t, Vector3 dir)
        {
            for (int side = 0; side < 2; side++)
            {
                for (IEnumerator run = Over(0.3f, (a, ep) => SetArm(side, Vector3.Lerp(pose, followH,
                    Mathf.Sin(ep * Mathf.PI * 0.5f)) + right * ((side == 0 ? -1f : 1f) * 2.4f * S) + fwd * (0.8f * S), 0f)); run.MoveNext();)
                    yield return null;
                Smack(HandPos(side), side == 0 ? -right : right, 1.1f);
            }
            Vector3 bite = GapePoint(new Vector3(0f, 6.4f, 7.2f));
            Let(t, dir * 4f, false);
            wrapOn = false;
            Fx.Clash(bite, -dir, true);
            Chunks.Emit(ChunkKind.Blood, bite, -dir * 6f + Vector3.up * 5f, OrPal.Flesh, OrPal.Tissue,
                0.3f * S, 0.06f, 0.9f, 18f, 0.5f, groundY);
            ScreenFx.Shake(1.2f, 0.25f);
            AddDna(t, 2);
            for (IEnumerator run = Over(0.45f, (a, ep) => SetArm(0, HandPos(0) + fwd * (2.4f * S * ep), -(1f - ep * ep) * 20f)); run.MoveNext();)
                yield return null;
            for (IEnumerator run = Over(0.4f, (a, ep) => SetArm(0, HandPos(0) + fwd * (2.4f * S * (1f - ep) * (1f - ep)), -(1f - ep) * 4.5f)); run.MoveNext();)
                yield return null;
            // The follow-up smack and pose run only while the victim still exists and is alive.
            if (t.unit != null && !t.Dead)
            {
                Vector3 ph = Aim(t) - Flat(Foot(t) - pos) * (2f * S);
                Smack(Vector3.Lerp(ph, HeadPos, 0.5f), -dir, 2.4f);
                Fx.Ring(HeadPos, Fx.Rot(-dir, Vector3.up), 1f * S, 18f * S, 0.4f, Pal.A(Color.white, 0.75f), true, true);
                if (t.beast != null && t.beast.Direct())
                {
                    t.beast.DirectPose(pos, true, HeadPos, 0.4f, 0f);
                    // The release delay matches the 0.4 s given to DirectPose.
                    StartCoroutine(UnbidLater(t, 0.4f));
                }
            }
            SetGape(0f, 0f);
            LoseShare(0.1f);
            float moved = 0f;
            float fx = 0f;
            Vector3 back = -Flat(Foot(t) - pos);
            for (IEnumerator run = Over(1.1f, (a, ep) =>
            {
                Vector3 w = t.body + back * (2f * t.R * Mathf.Sin(ep * Mathf.PI * 0.5f));
                // The lift rises from 0.8·R to 2.0·R above the ground at midpoint, but never goes
                // above pos.y + 8·S − 0.3·R.
                w.y = Mathf.Min(OnGround(w).y + t.R * (0.8f + Mathf.Sin(ep * Mathf.PI) * 1.2f),
                    pos.y + 8f * S - t.R * 0.3f);
                Wrestle(t, w, t.uprightRot);
            }); run.MoveNext();)
                yield return null;
            for (IEnumerator run = Recover(0.7f); run.MoveNext();)
                yield return null;
        }
    }
}
