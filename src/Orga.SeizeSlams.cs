/*
 * Attack routines for the kaiju: two scything arm strokes, a lunging grab, a lift-and-shake throw,
 * a charged shoulder-cannon beam, repeated slams of a held victim, and a slap-and-recoil spit.
 * Each routine is a coroutine that drives a sub-enumerator from Over, Wait or Recover by calling
 * MoveNext and yielding null each frame, so a phase finishes before the next one starts. Seize
 * records the gripping arm in handSide, and Slams later swings that same arm. SetArm, Swung and
 * Swing are the helpers the strokes use to place a hand, test a hit and land a blow.
 */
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
                // If arm k is not usable, the other arm swings instead, so with arm 0 down both
                // strokes come from arm 1.
                int side = ArmOk(k) ? k : 1 - k;
                float sg = side == 0 ? -1f : 1f;
                // Aim(t) is read inside the callback, so the windup follows a moving target. The
                // lerp factor sin(ep·π/2)+0.1·ep passes 1 near ep≈0.8, and Vector3.Lerp clamps it,
                // so the hand reaches the side point early and holds there. The vertical arc
                // 6·S·sin(ep·π) is zero at both ends and peaks at mid-swing.
                for (IEnumerator run = Over(0.4f, (ep, a) =>
                    SetArm(side, Vector3.Lerp(Aim(t), Aim(t) + sg * right * (14f * S),
                        Mathf.Sin(ep * Mathf.PI * 0.5f) + ep * 0.1f) + Vector3.up * (6f * S * Mathf.Sin(ep * Mathf.PI)))); run.MoveNext();)
                    yield return null;
                Sfx.Cue(KaijuCue.SwordSwing, HandPos(side), 1f);
                armSnap[side] = 1f;
                // Seeds the swept segment, so the first Swung test runs from where the hand stood
                // at the start of the strike.
                Vector3 prev = HandPos(side);
                // Declared per stroke, so each stroke lands at most once.
                bool hit = false;
                for (IEnumerator run = Over(0.2f, (a, ep) =>
                {
                    Vector3 hd = HandPos(side);
                    // No hit registers while Titans.Evader returns something for the target.
                    if (!hit && Titans.Evader(t) == null && Swung(t, prev, hd, 7f * S))
                    {
                        hit = true;
                        // The kick's z lies in [-1, -0.5], which in her own frame pushes her
                        // backward, with a little sideways jitter.
                        Swing(side, 7.5f, 1.4f, new Vector3(Random.Range(-0.3f, 0.3f), 0f, Random.Range(-1f, -0.5f)), 0.3f, false);
                        Shove(t, Flat(Foot(t) - pos), 6.5f * S, 0.85f, false);
                    }
                    // Moving prev forward means each test covers only the path travelled since the
                    // last frame.
                    prev = hd;
                }); run.MoveNext();)
                    yield return null;
            }
            striking = false;
            for (IEnumerator run = Recover(0.5f); run.MoveNext();)
                yield return null;
        }

        /// <summary>
        /// Grabs with arm 1, or arm 0 if arm 1 is not usable. Each path that runs to the end
        /// reports through done exactly once: false if the target is gone after the lunge or both
        /// grab attempts fail, true once it is gripped.
        /// </summary>
        private IEnumerator Seize(UnitRef v, System.Action<bool> done)
        {
            int side = ArmOk(1) ? 1 : 0;
            handSide = side;
            float sg = side == 0 ? -1f : 1f;
            ultFlex = BodyFlex.On(v, 30f);
            var kind = GripFor(v);
            Aim(v);
            // With a BodyFlex, the hang length comes from its grip. Otherwise it is girth × 1.8,
            // so a girth of 2 gives 3.6.
            if (ultFlex != null) { hangLen = ultFlex.Grip(kind, pos); ultFlex.Loose(1.35f, 1f); }
            else hangLen = KaijuOps.Girth(v) * 1.8f;
            Vector3 dir = Flat(Foot(v) - pos);
            // The lunge covers the flat gap minus girth plus 3.5·S, clamped to [0, 8·S]. With S=1
            // and girth 2, a gap of 12 gives 6.5 and a gap of 20 clamps to 8.
            float lunge = Mathf.Clamp(Hydra.Flat(Foot(v), pos) - (KaijuOps.Girth(v) + 3.5f * S), 0f, 8f * S);
            // The lunge closes the gap while the hand reaches for the grip.
            var gs = new GrabScope { orga = this, v = v, dir = dir, lunge = lunge, sg = sg, kind = kind, side = side };
            for (IEnumerator run = Over(0.38f, gs.Lunge); run.MoveNext();)
                yield return null;
            // The target can die or vanish during the 0.38 s lunge, so this is checked before
            // Take.
            if (v.unit == null || v.Dead) { done(false); yield break; }
            bool got = Take(v);
            if (!got)
            {
                // After a failed Take, the target is floored along the lunge direction and one
                // more Take follows 0.15 s later.
                KaijuOps.Floor(v, dir, 10f);
                for (IEnumerator run = Wait(0.15f); run.MoveNext();)
                    yield return null;
                got = Take(v);
            }
            if (!got)
            {
                // A failed grab lets go of the BodyFlex grip, so nothing stays attached.
                if (ultFlex != null) { ultFlex.Ungrip(); ultFlex = null; }
                done(false);
                yield break;
            }
            fist[side] = 1f;
            Smack(HandPos(side), dir, 1.6f);
            KaijuOps.Cry(v, Aim(v), 1f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            // The hang direction runs from the hand to the target. It falls back to -dir when they
            // are closer than about 0.03 units (sqrMagnitude 1e-3).
            hangD = Aim(v) - HandPos(side) is var d0 && d0.sqrMagnitude > 1e-3f ? d0.normalized : -dir;
            lastHandSet = false;
            hangSpin = 0f;
            done(true);
        }

        private IEnumerator ShakeTitan(UnitRef t)
        {
            float rad = VictimRad(t);
            // Lifted in the jaws, then shaken side to side.
            var sh = new ShakeMove { owner = this, t = t, rad = rad };
            sh.liftStep = sh.Lift; sh.shakeStep = sh.Shake;
            for (IEnumerator run = Over(0.4f, sh.liftStep); run.MoveNext();)
                yield return null;
            // Share runs only after the 0.4 s lift has finished.
            Share(t, 0.06f);
            for (IEnumerator run = Over(1.2f, sh.shakeStep); run.MoveNext();)
                yield return null;
            twist = 0f;
            roll = 0f;
            // The throw heading is a random yaw within ±60° of forward. Her body is kicked the
            // opposite way.
            Vector3 out1 = Quaternion.Euler(0f, Random.Range(-60f, 60f), 0f) * fwd;
            Kick(-out1, 1f);
            jawWant = 0.9f;
            // Lands the target on the ground 26·S along the throw heading.
            Hurl(t, OnGround(pos + out1 * (26f * S)), 7f * S, 0.85f, 400f);
            for (IEnumerator run = Recover(0.6f); run.MoveNext();)
                yield return null;
        }

        private IEnumerator ShoulderCannon(UnitRef t)
        {
            calls.Play(KaijuCue.OrgaBeam, C, 1f, 1f);
            cannon = 0f;
            headBusy = true;
            // The beam is built on the first cast and reused on every later one.
            if (cannonBeam == null)
            {
                cannonBeam = new BeBeam(root, Pal.A(OrPal.GoldDeep, 0.55f), Pal.A(OrPal.Gold, 0.85f), OrPal.GoldHot);
                cannonBeam.style = BeamStyle.Electric;
            }
            Titans.Warn(t, u, CannonPos);
            // The charge tracks the target; the shot then runs from the cannon to it.
            var shot = new CannonScope { orga = this, t = t, at = Aim(t) };
            for (IEnumerator run = Over(1.5f, shot.Charge); run.MoveNext();)
                yield return null;
            // Three flashes spaced 0.14 s apart, about 0.42 s in all, come between the charge and
            // the shot.
            for (int i = 0; i < 3; i++)
            {
                Fx.Star(CannonPos, 5f * S, OrPal.GoldHot, 0.1f);
                Fx3D.Flash(CannonPos, OrPal.Gold, 24f * S, 5f, 0.1f);
                for (IEnumerator run = Wait(0.14f); run.MoveNext();)
                    yield return null;
            }
            if (t.unit == null || t.Dead) yield break;
            // Re-aims after the flashes, so the shot goes where the target stands now, not where
            // the charge began.
            shot.at = Aim(t);
            shot.evader = Titans.Evader(t);
            // Because of short-circuit evaluation, TurnBeam is called only when no evader was
            // found and the target has a levi.
            shot.turner = (shot.evader == null && t.levi != null && t.levi.TurnBeam(u, CannonPos)) ? t.levi : null;
            roarK = 1f;
            ScreenFx.Hitstop(0.07f, 0.05f);
            Fx.Star(CannonPos, 7f * S, OrPal.GoldHot, 0.16f);
            shot.burst = false;
            for (IEnumerator run = Over(0.7f, shot.Fire); run.MoveNext();)
                yield return null;
            cannonBeam.Off();
            roarK = 0f;
            for (IEnumerator run = Recover(0.6f); run.MoveNext();)
                yield return null;
        }

        private IEnumerator Slams(UnitRef v, int n)
        {
            // Swings with the arm that Seize stored in handSide.
            int side = handSide;
            float sideS = side == 0 ? -1f : 1f;
            float spinRate = Random.Range(-60f, 60f);
            Vector3 h0 = HandPos(side);
            // The held one is raised overhead, then swung down from side to side.
            var sw = new SwingScope { orga = this, side = side, h0 = h0, sideS = sideS, v = v, spinRate = spinRate, dir = sideS };
            for (IEnumerator run = Over(0.5f, sw.Raise); run.MoveNext();)
            {
                // Every frame, the routine stops if the victim is gone or is no longer the held
                // one.
                if (v.unit == null || v.Dead || held != v) yield break;
                yield return null;
            }
            float trav = 0f;
            float dir = sideS;
            for (int i = 0; i < n; i++)
            {
                if (v.unit == null || v.Dead || held != v) yield break;
                // frac runs from 0 to 1 across the swings. A single swing uses 1.
                float frac = n > 1 ? i / (float)(n - 1) : 1f;
                // Swings speed up across the set, and the first is cut by 0.75. With n=4 the
                // durations are about 0.465, 0.513, 0.407 and 0.3 s.
                float t = Mathf.Lerp(0.62f, 0.3f, frac) * (i == 0 ? 0.75f : 1f);
                // Each arc starts at the previous target angle. The first goes from 0 to ±108°,
                // and each later one sweeps 216° to the other side.
                float to = dir * 108f;
                float f0 = trav;
                sw.dir = dir; sw.spinRate = spinRate;
                var arc = new SwingArcScope { swing = sw, f0 = f0, to = to };
                for (IEnumerator run = Over(t, arc.Arc); run.MoveNext();)
                {
                    if (v.unit == null || v.Dead || held != v) yield break;
                    yield return null;
                }
                // Strength grows from 0.6 to 1.1. The fourth value is at most 0.06 and no more
                // than 0.3 minus ultDealt. Only the last swing passes true.
                SlamImpact(v, side, 0.6f + 0.5f * frac, Mathf.Min(0.06f, 0.3f - ultDealt), i == n - 1);
                // The roar plays only on the third swing, so only when n is at least 3.
                if (i == 2) calls.Play(KaijuCue.OrgaRoar, C, 0.1f, 0.9f);
                // The hold after each impact shrinks from 0.16 to 0.08 s and has no abort check.
                for (IEnumerator run = Over(Mathf.Lerp(0.16f, 0.08f, frac), arc.Hold); run.MoveNext();)
                    yield return null;
                trav = to;
                dir = -dir;
                spinRate = Random.Range(-80f, 80f);
            }
        }

        private IEnumerator Spat(UnitRef t, Vector3 dir)
        {
            var rc = new RecoilScope { orga = this, t = t, dir = dir };
            // Computed once, before the slaps, as the point both hands converge on.
            Vector3 followH = GapePoint(new Vector3(0f, 6.4f, 7.2f));
            for (int side = 0; side < 2; side++)
            {
                Vector3 pose = HandPos(side);
                // Each hand in turn slaps at the one in the gape.
                var rs = new RecoilSideScope { recoil = rc, side = side };
                // Each hand eases from its own starting pose to the gape point, offset 2.4·S
                // outward on its side and 0.8·S forward.
                rs.step = (ep, a) => SetArm(rs.side, Vector3.Lerp(pose, followH,
                    Mathf.Sin(ep * Mathf.PI * 0.5f)) + right * ((rs.side == 0 ? -1f : 1f) * 2.4f * S) + fwd * (0.8f * S), 0f);
                for (IEnumerator run = Over(0.3f, rs.step); run.MoveNext();)
                    yield return null;
                Smack(HandPos(side), side == 0 ? -right : right, 1.1f);
            }
            // Read again after the slaps for the point where the effects appear.
            Vector3 bite = GapePoint(new Vector3(0f, 6.4f, 7.2f));
            Let(t, dir * 4f, false);
            wrapOn = false;
            Fx.Clash(bite, -dir, true);
            Chunks.Emit(ChunkKind.Blood, bite, -dir * 6f + Vector3.up * 5f, OrPal.Flesh, OrPal.Tissue,
                0.3f * S, 0.06f, 0.9f, 18f, 0.5f, groundY);
            ScreenFx.Shake(1.2f, 0.25f);
            AddDna(t, 2);
            // She backs off with the jaw closing, then charges back in.
            for (IEnumerator run = Over(0.45f, rc.Retreat); run.MoveNext();)
                yield return null;
            for (IEnumerator run = Over(0.4f, rc.Charge); run.MoveNext();)
                yield return null;
            if (t.unit != null && !t.Dead)
            {
                // ph lies 2·S back from the target's aim point, toward her. The smack lands midway
                // between ph and her head.
                Vector3 ph = Aim(t) - Flat(Foot(t) - pos) * (2f * S);
                Smack(Vector3.Lerp(ph, HeadPos, 0.5f), -dir, 2.4f);
                Fx.Ring(HeadPos, Fx.Rot(-dir, Vector3.up), 1f * S, 18f * S, 0.4f, Pal.A(Color.white, 0.75f), true, true);
                if (t.beast != null && t.beast.Direct())
                {
                    t.beast.DirectPose(pos, true, HeadPos, 0.4f, 0f);
                    // Runs as a separate coroutine, so Spat goes on while the 0.4 s pose plays
                    // out.
                    StartCoroutine(UnbidLater(t, 0.4f));
                }
            }
            SetGape(0f, 0f);
            LoseShare(0.1f);
            // The skid state is reset before Skid, and back points from the target toward her.
            rc.moved = 0f;
            rc.fx = 0f;
            rc.back = -Flat(Foot(t) - pos);
            // The recoil of the blow skids her back.
            for (IEnumerator run = Over(1.1f, rc.Skid); run.MoveNext();)
                yield return null;
            for (IEnumerator run = Recover(0.7f); run.MoveNext();)
                yield return null;
        }
    
        /// <summary>Puts hand `side` on a point at full weight, the body twisted by twistDeg.</summary>
        private void SetArm(int side, Vector3 at, float twistDeg = 0f)
        {
            armAim[side] = at;
            // The aim is stored even for an unusable arm, but that arm then gets zero weight.
            armW[side] = ArmOk(side) ? 1f : 0f;
            armSnap[side] = 1f;
            twist = twistDeg;
        }

        /// <summary>
        /// Whether the hand's path from a to b this frame passed within reach of the target's
        /// body (plus half its girth), so a fast swing cannot skip through it between frames.
        /// </summary>
        private bool Swung(UnitRef t, Vector3 a, Vector3 b, float reach)
        {
            if (t == null || t.unit == null || t.Dead) return false;
            Vector3 c = Aim(t);
            Vector3 ab = b - a;
            // k is the clamped projection of c onto segment ab, giving the closest point on the
            // segment. For a=(0,0,0), b=(10,0,0), c=(4,3,0), k=0.4 and the distance is 3. A
            // zero-length path tests a alone.
            float k = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(c - a, ab) / ab.sqrMagnitude) : 0f;
            return (a + ab * k - c).magnitude < reach + 0.5f * KaijuOps.Girth(t);
        }

        /// <summary>
        /// A swing of hand `side` landing: a smack of strength k at the hand with a ring reach*S
        /// wide, the body kicked back along kick (x right, z forward, in her own frame), a
        /// hit-stop of `stop` seconds, and an impact frame when big.
        /// </summary>
        private void Swing(int side, float reach, float k, Vector3 kick, float stop, bool big)
        {
            Vector3 hand = HandPos(side);
            // Rotates the local kick by her yaw about the vertical axis into world space.
            Vector3 worldKick = Quaternion.Euler(0f, yaw, 0f) * kick;
            // The smack faces opposite the kick, or forward when the kick is zero.
            Smack(hand, worldKick.sqrMagnitude > 1e-6f ? -worldKick.normalized : fwd, k);
            Fx.Ring(hand, Fx.Rot(fwd, Vector3.up), 0.5f * S, reach * S, 0.3f, Pal.A(Color.white, 0.7f), true, true);
            // The body kick is 0.6·k, so 1.4 gives 0.84. With stop 0.3, the hit-stop below lasts
            // 0.09 s.
            Kick(worldKick, k * 0.6f);
            ScreenFx.Hitstop(stop * 0.3f, 0.05f);
            ScreenFx.Impact(hand, Element.Still, 0.6f * k, big);
        }
}
}
