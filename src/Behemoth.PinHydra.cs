/*
 * Scripts a kaiju's close-quarters moves: a kick reaction, a long pin-bite-and-throw attack on a
 * downed hydra, roar and hydra effect bursts, and a "directed" mode in which another caller poses,
 * runs or steps the body frame by frame. The coroutines move one frame per yield and run
 * sub-coroutines by draining them with MoveNext, so the sequences play in order inside one
 * coroutine. They write shared pose fields each frame (quad, armW, armAim, headAim, pitchAdd,
 * jawWant). Directed mode starts with Direct. Each Direct* or Cinema* call stamps directedAt, and
 * the mode ends through Undirect, a Knock, or DirectTick after 1.2 s with no call.
 */
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Pushes the head up and away and drops back to two legs, then runs SkidBack and then
        /// Stagger one after the other before the coroutine ends.
        /// </summary>
        private System.Collections.IEnumerator KickedBack(Vector3 away)
        {
            quad = false;                 // a kick is a biped-only moment — drop the all-fours gallop
            headVel += away * (8f * S) + Vector3.up * (5f * S);
            pitchAdd = 20f;
            // Both are drained here rather than started, so the stagger starts only after the skid
            // ends and neither keeps running if this coroutine is no longer advanced.
            System.Collections.IEnumerator e = SkidBack(away, 8f * S, 0.6f);
            while (e.MoveNext()) yield return null;
            e = Stagger(away);
            while (e.MoveNext()) yield return null;
        }

        /// <summary>
        /// Returns the first foe in list order whose hydra is downed and within 60*S by Flat, or
        /// null; entries with a null unit or hydra are skipped.
        /// </summary>
        private UnitRef FallenHydra()
        {
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef p = foes[i];
                if (p.unit != null && p.hydra != null && p.hydra.Downed && Flat(p.hydra.GroundPos, pos) < 60f * S) return p;
            }
            return null;
        }

        /// <summary>
        /// Phases in order: run-in (up to 3.5 s), lunge (0.42 s), stamp (0.8 s), bite contest, neck
        /// tear (0.65 s), haul back (0.55 s), spin (1.5 s), throw and a 0.9 s wait. Every early
        /// exit taken when the hydra stops fighting, gets up or refuses a hold sets quad back to
        /// false.
        /// </summary>
        private System.Collections.IEnumerator PinHydra(UnitRef t)
        {
            Hydra hy = t.hydra;
            // Stamped before any early exit, so aborted attempts are recorded too.
            lastPin = Time.time;
            hy.StayDown(4.5f);            // hold the heads down while he stands on the hull
            quad = true;                  // he comes over on the run
            {
                float tt = 0f, sp = 0f;
                Vector3 dir = fwd;
                // The run-in ends on timeout, within 10*S of the hull, or when the ground ahead is
                // not standable. Speed grows by 16*S per second up to 13*S, which takes about 0.8
                // s; yaw turns at most 140 degrees per second.
                while (tt < 3.5f)
                {
                    float dt0 = Time.deltaTime; tt += dt0;
                    if (!hy.Fighting || !hy.Downed) { quad = false; yield break; }
                    Vector3 to = hy.GroundPos - pos; to.y = 0f;
                    if (to.magnitude < 10f * S) break;
                    dir = to.normalized;
                    sp = Mathf.Min(13f * S, sp + 16f * S * dt0);
                    yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 140f * dt0);
                    Vector3 f0 = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                    Vector3 p0 = pos + f0 * (sp * dt0);
                    // Probes 3*S beyond the next step; a blocked probe ends the run-in and the
                    // lunge starts from where he stands.
                    if (!CanStand(p0 + f0 * (3f * S))) break;
                    pos = new Vector3(p0.x, pos.y, p0.z);
                    stride = f0 * (1.6f * S);
                    curSpeed = sp;
                    pitchAdd = -3f + 4f * Mathf.Sin(tt * 11f);
                    jawWant = 0.5f;
                    if (Random.value < 0.5f) Fx3D.DustPuff(OnGround(pos - f0 * (2f * S)) + Vector3.up * 0.3f, 2.2f * S);
                    yield return null;
                }
            }
            stride = Vector3.zero;
            // Checked again because the loop can also end by break or timeout.
            if (!hy.Fighting || !hy.Downed) { quad = false; yield break; }
            // THE FALL — he closes to body-length and lunges in fully extended.
            Vector3 start = pos;
            Vector3 to2 = hy.BodyCenter - pos; to2.y = 0f;
            // Below 0.01 units of horizontal offset the direction falls back to fwd, so a zero
            // vector is never normalized.
            Vector3 dir2 = to2.sqrMagnitude > 1e-4f ? to2.normalized : fwd;
            // Stops 3.4*S short of the body centre, clamped at zero so he never lunges backward.
            // With S = 1 and 10 units to go, the goal lies 6.6 units ahead.
            Vector3 goal = pos + dir2 * Mathf.Max(0f, to2.magnitude - 3.4f * S);
            Fx3D.DustBlast(OnGround(pos), 2.4f * S);
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.5f);
            altRate = 40f;
            // a runs from 0 to 1 over 0.42 s; the hop is a sine arc peaking at 2.4*S when a = 0.5.
            for (float tt = 0f; tt < 0.42f; )
            {
                tt += Time.deltaTime;
                float a = Mathf.Clamp01(tt / 0.42f);
                Vector3 p = Vector3.Lerp(start, goal, a);                  // the torso goes in
                pos = new Vector3(p.x, pos.y, p.z); CanStand(pos);
                alt = Mathf.Sin(a * Mathf.PI) * 2.4f * S; altWant = alt;    // a brief spring over it
                Vector3 target = hy.BodyCenter;
                Vector3 reach = (Shoulder(0) + Shoulder(1)) * 0.5f + Vector3.up * 3f * S + fwd * S;
                // Hands stay raised until a = 0.6, then sweep to the body; at a = 0.8 they are
                // halfway there.
                Vector3 aimA = a < 0.6f ? reach : Vector3.Lerp(reach, target, (a - 0.6f) / 0.4f);
                armAim[0] = aimA - right * 1.1f * S; armAim[1] = aimA + right * 1.1f * S;
                armW[0] = 1f; armW[1] = 1f;
                pitchAdd = Mathf.Lerp(16f, -10f, a);                         // kick in late, keel over into the stamp
                yield return null;
            }
            alt = 0f; altWant = 0f; altRate = 2f;
            // THE FIRST STAMP — then the hold latches.
            if (!hy.HoldDown()) { SlamFx(OnGround(pos + fwd * (3f * S)), 0.8f, false); quad = false; yield break; }
            SlamFx(OnGround(hy.BodyCenter), 1.2f, true);
            hy.Thrash();
            // Ends early if the hydra stops fighting; the 8% thrash roll is per frame.
            for (float tt = 0f; tt < 0.8f && hy.Fighting; tt += Time.deltaTime)
            {
                hy.HeldPose();
                Vector3 m = hy.BodyCenter;
                armAim[0] = m - right * 1.2f * S; armAim[1] = m + right * 1.2f * S;
                armW[0] = 1f; armW[1] = 1f;
                pitchAdd = -8f;
                headBusy = true; headAim = BiteReach(m + Vector3.up * 1.5f * S); headLook = m;
                jawWant = 0.4f;
                if (Random.value < 0.08f) { hy.Thrash(); ScreenFx.Shake(0.4f, 0.1f); }
                yield return null;
            }
            if (!hy.Fighting) { quad = false; yield break; }
            // THE BITE — the stronger side wins the contest; if the hydra wins, the hold breaks.
            bool landed = Random.value < Mathf.Clamp(0.5f + 0.6f * (Energy - hy.Energy), 0.2f, 0.8f);
            KaijuMusic.Moment(landed ? u : hy.MusicUnit, false);
            // The hydra's KickOff takes over from here and this coroutine ends.
            if (!landed) { hy.KickOff(u); yield break; }            // the hold breaks
            // Picked once so the bite and the tear work on the same neck.
            int head = hy.AnyHead();
            for (float tt = 0f; tt < 0.3f; tt += Time.deltaTime)   // he goes for a neck
            {
                hy.HeldPose();
                Vector3 at = hy.NeckPoint(head, 0.12f);
                headAim = BiteReach(at); headLook = at;
                jawWant = 1f; pitchAdd = -14f;
                yield return null;
            }
            jawWant = 0f; jaw = 0.15f;
            BiteAudio(Mouth());
            Fx.Star(Mouth(), 2.6f * S, Color.white, 0.1f);
            Fx3D.Sparks(Mouth(), Vector3.up, 12, 9f, BePal.Horn, BePal.Mouth, 0.06f);
            ScreenFx.Hitstop(0.07f, 0.05f);
            // r = sin(34 t) swings about 5.4 times a second. The slide is scaled by deltaTime, so
            // the body is dragged sideways at up to 3*S per second whatever the frame rate.
            for (float tt = 0f; tt < 0.65f; )   // the head TEARS at the neck; the body wrenches with each twist
            {
                tt += Time.deltaTime;
                hy.HeldPose();
                float r = Mathf.Sin(tt * 34f);
                hy.HeldSlide(right * (r * 3f * S * Time.deltaTime));
                headAim = BiteReach(hy.NeckPoint(head, 0.12f)) + right * (r * 0.7f * S);
                headLook = hy.NeckPoint(head, 0.3f);
                twist = r * 8f; pitchAdd = -14f;
                ScreenFx.Shake(0.4f, 0.08f);
                if (Random.value < 0.2f) hy.Thrash();                      // it flails back into his jaws
                yield return null;
            }
            twist = 0f;
            // THE THROW — he takes the neck in his jaws, spins and lets go.
            hy.HoldRelease(false);
            if (!hy.Fighting || !hy.SeizeBy()) { quad = false; headBusy = false; yield break; }
            gripped = t;
            quad = false;                                   // back on two legs
            armW[0] = 0f; armW[1] = 0f;                  // the arms let go: the jaws hold
            for (float tt = 0f; tt < 0.55f; )       // he hauls the head up and steps back
            {
                tt += Time.deltaTime;
                float pk = Fx.SS(0f, 1f, tt / 0.55f);
                headAim = NeckBase + fwd * (2.3f * S) + Vector3.up * Mathf.Lerp(-1.5f, 0.6f, pk) * S;
                headLook = headAim + fwd * 4f;
                pitchAdd = Mathf.Lerp(-14f, 6f, pk);
                // Steps back along the lunge direction, more as pk rises; a step that is not
                // standable is skipped rather than ending the haul.
                Vector3 lift = pos - dir2 * (2.5f * S * pk * Time.deltaTime / 0.55f);
                if (CanStand(lift)) pos = new Vector3(lift.x, pos.y, lift.z);
                Keep(Mouth() + headDir * 2.5f * S, 60f);
                yield return null;
            }
            // The spin runs on a clock: two full turns in 1.5 s.
            float y0 = yaw;
            float sign = Random.value < 0.5f ? 1f : -1f;
            float puff = 0f;
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.35f);
            for (float tt = 0f; tt < 1.5f && hy.Fighting; )
            {
                float dt = Time.deltaTime; tt += dt;
                float n = Mathf.Clamp01(tt / 1.5f);
                // Smoothstep n*n*(3-2n): slow at both ends, 360 degrees at n = 0.5, 720 at n = 1.
                yaw = y0 + sign * 720f * (n * n * (3f - 2f * n));            // ease in and out
                Vector3 out0 = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                headAim = NeckBase + out0 * (2.4f * S) + Vector3.up * (0.4f * S);
                headLook = headAim + out0 * 4f;
                pitchAdd = -4f;
                roll = -sign * 8f;                                    // leaning against the pull
                crouch = 0.4f;                                        // sunk under the weight
                // Relative to pos, so the grip sits 7.5*S out at a world height of groundY + (2.6
                // + 1.2n)*S.
                Vector3 grip = pos + out0 * (7.5f * S) + Vector3.up * (groundY - pos.y + (2.6f + 1.2f * n) * S);
                Keep(grip, 70f * sign);                               // the held body rises as it swings
                armAim[0] = Vector3.Lerp(Shoulder(0), grip, 0.6f);    // the hands come up toward the grip
                armAim[1] = Vector3.Lerp(Shoulder(1), grip, 0.6f);
                armW[0] = 1f; armW[1] = 1f;
                puff -= dt;                                           // dust and a wake line at a steady rate
                if (puff <= 0f)
                {
                    // Resetting to 0.05 gives about twenty dust bursts a second, at most one per
                    // frame.
                    puff = 0.05f;
                    Fx3D.DustPuff(OnGround(pos + out0 * (3f * S)) + Vector3.up * 0.3f, 2f * S);
                    Fx.Line(grip, grip - Vector3.Cross(Vector3.up, out0) * sign * 6f * S, 0.6f * S, Pal.A(Color.white, 0.3f), 0.12f, true);
                    ScreenFx.Shake(0.4f, 0.1f);
                }
                yield return null;
            }
            // Wraps yaw back into [-180, 180) after the spin; 750 becomes Repeat(930, 360) - 180 =
            // 30.
            yaw = Mathf.Repeat(yaw + 180f, 360f) - 180f;
            Vector3 held = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Let go up and out along the heading.
            headAim = NeckBase + held * 2.6f * S + Vector3.up * 1.6f * S; jawWant = 1f;
            Sfx.Play(Sfx.Whoosh, headPos, 1f, 0.6f);
            // Throw velocity is 26 along the heading plus 8 up, not scaled by S.
            Loose(t, held * 26f + Vector3.up * 8f, true);
            // Before is read ahead of TakeShare so the music sees the state before the hit. The
            // delayed slam checks again that the hydra exists and still fights, since 0.45 s may
            // change either.
            if (hy.Fighting) { float guit = KaijuMusic.Before(u, hy.MusicUnit); hy.TakeShare(0.2f); KaijuMusic.Hit(u, hy.MusicUnit, guit); hy.Shove(held, 10f * S); StartCoroutine(After(0.45f, () => { if (hy != null && hy.Fighting) SlamFx(hy.GroundPos, 1.3f, true); })); }   // the landing slam
            headBusy = false; roll = 0f;
            armW[0] = 0f; armW[1] = 0f;
            System.Collections.IEnumerator wait = Wait(0.9f);
            while (wait.MoveNext()) yield return null;
        }

        internal Vector3 FacePoint => HeadPoint;

        /// <summary>
        /// Only pushes nextMoveAt later: a shorter delay than the one already set has no effect.
        /// </summary>
        internal void Hinder(float seconds) { if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds); }
        /// <summary>
        /// Heals frac of maxHp, frac clamped to 0..1, capped at maxHp; with maxHp 100, hp 70 and
        /// frac 0.5 the result is 100.
        /// </summary>
        internal void Mend(float frac) { if (Fighting) hp = Mathf.Min(maxHp, hp + Mathf.Clamp01(frac) * maxHp); }
        /// <summary>
        /// Caps charge at 0.85; lower charge is left as it is.
        /// </summary>
        internal void SapBeam() { rayCharge = Mathf.Min(rayCharge, 0.85f); }

        /// <summary>
        /// Ignored while dying or dead; on last legs hp goes straight to 0 with a short hurt flash
        /// instead of calling Spend.
        /// </summary>
        private void LoseContest(float amount)
        {
            if (dying || dead) return;
            if (KaijuOps.OnLastLegs(hp, maxHp)) { hp = 0f; hurtT = 0.3f; return; }
            Spend(amount);
        }

        internal bool Directed => directed && Fighting;

        /// <summary>
        /// Called each frame while seized: refreshes seizedAt, turns up to 420 degrees per second
        /// toward headWay (a 0.001 s floor keeps it turning at zero time scale) and sets pos
        /// 4.5044*S behind chestAt along the facing, with roll 180 + writhe.
        /// </summary>
        internal void PinnedPose(Vector3 chestAt, Vector3 headWay, float writhe)
        {
            if (!seized || falling) return;
            seizedAt = Time.time;
            headWay.y = 0f;
            if (headWay.sqrMagnitude > 1e-4f)
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(headWay.x, headWay.z) * Mathf.Rad2Deg, 420f * Mathf.Max(Time.deltaTime, 0.001f));
            Vector3 fw = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            pos = new Vector3(chestAt.x, pos.y, chestAt.z) - fw * (4.5044f * S);
            alt = 0f; altWant = 0f; roll = 180f + writhe; crouch = 3.05f; pitchAdd = -46f; stride = Vector3.zero;
        }

        /// <summary>
        /// No effect unless seized; k scales the downward sag and head shake, and the hurt flash
        /// lasts at least 0.12 s.
        /// </summary>
        internal void PinnedJolt(float k)
        {
            if (!seized) return;
            sagVel -= 2.2f * k * S;
            headVel += (Vector3.down * 4f + Random.insideUnitSphere * 2f) * (k * S);
            hurtT = Mathf.Max(hurtT, 0.12f);
        }

        internal void CinemaEye(out Vector3 eye, out Vector3 outward) => EyeView(out eye, out outward);

        /// <summary>
        /// Ignored unless directed. The turn step uses the larger of deltaTime and 0.3 of the
        /// unscaled step, so he still turns in slow motion. Roaring returns early after raising all
        /// twelve spWant entries.
        /// </summary>
        internal void CinemaPose(Vector3 look, float snarl, bool roaring)
        {
            if (!directed) return;
            directedAt = Time.time;
            Face(look, 200f, Mathf.Max(Time.deltaTime, Time.unscaledDeltaTime * 0.3f));
            headBusy = true; stride = Vector3.zero; heavyGait = 0f;
            if (roaring)
            {
                RoarPose(1f);
                for (int i = 0; i < 12; i++) spWant[i] = 1f;
                eyeWant = 1f; eyeNarrow = 1f;
                return;
            }
            headAim = NeckBase + Vector3.up * 1.5f * S + fwd * 1.3f * S;
            headLook = look + Vector3.up * 3f * S; jawWant = 0.15f + 0.15f * snarl;
            eyeNarrow = 1f;
            eyeWant = 0.3f;
            crouch = 0.35f; pitchAdd = -4f; armW[0] = 0f; armW[1] = 0f;
        }

        internal void CinemaRoar() { calls.Play(KaijuCue.GodzillaRoar, headPos, 2.2f, 1f); ScreenFx.Shake(1.2f, 0.4f); }
        internal void CinemaBurst() => RoarBurst(1f);

        /// <summary>
        /// k scales the ring radii, crack size and flash intensity; effect positions are randomized
        /// on each call.
        /// </summary>
        private void RoarBurst(float k)
        {
            Vector3 mouth = Mouth();
            Vector3 ground = OnGround(pos);
            Fx.Ring(mouth, Fx.Rot(headDir, Vector3.up), 0.5f * S, (10f + 4f * k) * S, 0.4f, Pal.A(Color.white, 0.55f), true, true);
            Fx.Ring(mouth + headDir * 2f * S, Fx.Rot(headDir, Vector3.up), 0.5f * S, (7f + 3f * k) * S, 0.3f, Pal.A(BePal.Ray, 0.6f), true, true);
            Fx.Ring(ground + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, (16f + 8f * k) * S, 0.5f, Pal.A(BePal.Ray, 0.4f), true, true);
            for (int i = 0; i < 4; i++)
            {
                Vector3 d = (headDir + Random.insideUnitSphere * 0.7f).normalized;
                Fx.Line(mouth + d * 2f * S, mouth + d * Random.Range(8f, 15f) * S, 0.16f * S, Pal.A(Color.white, 0.55f), 0.12f, true);
            }
            Fx.GroundCrack(OnGround(pos + Random.insideUnitSphere * 7f * S), Vector3.up, (3f + 2f * k) * S, true, false, true);
            Fx3D.DustBlast(OnGround(pos + Random.insideUnitSphere * 9f * S), 2.4f * S * Titans.Smoke + 0.5f);
            // With 60% odds a rock is also launched from 4 to 9*S out in a random flat direction.
            Fx.Debris(ground, 8, 10f);                               // the loose stone a roaring biped throws up
            if (Random.value < 0.6f)                                  // and sometimes a rock
            {
                Vector3 d = Random.onUnitSphere; d.y = 0f;
                HyRock.Launch(this, ground + d.normalized * Random.Range(4f, 9f) * S + Vector3.up,
                    Vector3.up * Random.Range(9f, 16f) + d * 3f, Random.Range(0.4f, 1.1f) * S, 0f);
            }
            Fx3D.Flash(chest, BePal.Ray, 30f * S, 3f + 2f * k, 0.12f);
            Fx3D.AtomicEmbers(chest + Random.insideUnitSphere * 2f * S, 3, 2f * S);    // embers bleeding up through the cracking hide
            // ground shock
            Fx.Blast(ground, 14f * S, 8f);
        }

        /// <summary>
        /// Static: plays bolts from each of the three head slots that is alive, with even odds of
        /// an extra bolt to nearby ground, then one ring and dust at the hydra's feet.
        /// </summary>
        internal static void HydraBurst(Hydra hy)
        {
            float s = hy.Scale;
            for (int i = 0; i < 3; i++)
            {
                if (!hy.HeadAlive(i)) continue;
                Vector3 at = hy.HeadPoint(i);
                Vector3 dir = hy.HeadDir(i);
                Fx.Ring(at + dir * s, Fx.Rot(dir, Vector3.up), 0.4f * s, 8f * s, 0.35f, Pal.A(HyPal.Bolt, 0.6f), true, true);
                Vector3 tip = at + (Vector3.up * 2f + Random.insideUnitSphere).normalized * Random.Range(10f, 18f) * s;
                Glyphs.Bolt(at, tip, 0.25f * s, Pal.A(HyPal.Bolt, 0.85f), HyPal.BoltCore, 1.2f * s, 2, Random.Range(0.08f, 0.14f), 0);
                if (Random.value < 0.5f)
                {
                    Vector3 ground = KaijuTerrain.Foot(at + Random.insideUnitSphere * 8f * s, hy.GroundPos.y, s);
                    Glyphs.Bolt(at, ground, 0.2f * s, Pal.A(HyPal.Bolt, 0.8f), HyPal.BoltCore, 1f * s, 1, 0.1f, 0);
                    Fx.GroundCrack(ground, Vector3.up, 2.5f * s, true, true, false);
                    Fx3D.Sparks(ground, Vector3.up, 10, 10f, HyPal.BoltCore, HyPal.Bolt, 0.05f);
                }
                Fx3D.Flash(at, HyPal.Bolt, 18f * s, 3f, 0.1f);
            }
            Fx.Ring(hy.GroundPos + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * s, 18f * s, 0.5f, Pal.A(HyPal.Bolt, 0.35f), true, true);
            Fx3D.DustBlast(hy.GroundPos + Random.insideUnitSphere * 6f * s, 2.2f * s * Titans.Smoke + 0.5f);
        }

        /// <summary>
        /// w blends 0 to 1; at w = 1 the jaw is fully open, the arms spread 2.6*S to each side at
        /// full weight and crouch is 0.
        /// </summary>
        private void RoarPose(float w)
        {
            headAim = NeckBase + Vector3.up * (1.5f + 0.6f * w) * S + fwd * (1.3f - 0.1f * w) * S;
            headLook = headAim + fwd * 5f + Vector3.up * 2f * w;
            jawWant = Mathf.Lerp(0.3f, 1f, w);
            pitchAdd = 8f * w;
            crouch = 0.3f * (1f - w);
            armAim[0] = Shoulder(0) - right * (1.2f + 1.4f * w) * S - Vector3.up * 0.8f * S;
            armAim[1] = Shoulder(1) + right * (1.2f + 1.4f * w) * S - Vector3.up * 0.8f * S;
            armW[0] = w; armW[1] = w;
        }

        internal bool Ready => Fighting && !busy && downT <= 0f && !seized && !falling && !heldDown && !directed;
        internal bool ChargeReady => Ready && Time.time - lastCharge > 11f;
        internal bool ChargingAt(UnitRef who) => busy && !directed && who != null && chargingAt == who;

        /// <summary>
        /// Refuses while down, seized, falling, held, steady or not allowed by Combat. A repeat
        /// call only refreshes the stamp; the first call interrupts the current move and marks him
        /// busy.
        /// </summary>
        internal bool Direct()
        {
            if (!Fighting || seized || falling || heldDown || downT > 0f || Steady) return false;
            if (!Combat.May(u)) return false;
            if (directed) { directedAt = Time.time; return true; }
            Interrupt();
            directed = true; directedAt = Time.time; busy = true;
            Combat.Bind(u, Combat.Kind.Direct);
            return true;
        }

        internal void DirectPose(Vector3 face, bool hands, Vector3 handsAt, float crouchK, float twistDeg)
        {
            if (!directed) return;
            directedAt = Time.time;
            LockPose(face, hands, handsAt, crouchK, twistDeg);
        }

        /// <summary>
        /// Clears gait, stride, roll, tail lift and eye narrowing so no leftover motion fights the
        /// held pose.
        /// </summary>
        private void LockPose(Vector3 face, bool hands, Vector3 handsAt, float crouchK, float twistDeg)
        {
            Face(face, 260f, Mathf.Max(Time.deltaTime, Time.unscaledDeltaTime * 0.3f));
            for (int i = 0; i < 2; i++) { armW[i] = hands ? 1f : 0f; armAim[i] = handsAt + right * (i == 0 ? -0.9f : 0.9f) * S; }
            crouch = crouchK; twist = twistDeg; pitchAdd = hands ? -6f : 0f;
            headBusy = false;
            heavyGait = 0f;
            stride = Vector3.zero; roll = 0f; tailLift = 0f; eyeNarrow = 0f;
        }

        internal void DirectRun(Vector3 at, float speed, float near)
        {
            if (!directed) return;
            directedAt = Time.time;
            ChargePose(at, speed, near);
        }

        /// <summary>
        /// Advances toward at by speed times (0.7 + 0.5*surge) per second if the ground 3*S ahead
        /// is standable. near blends the arms from an alternating run swing to a forward push.
        /// </summary>
        private void ChargePose(Vector3 at, float speed, float near)
        {
            float dt = Time.deltaTime;
            Face(at, 140f, dt);
            Vector3 to = at - pos; to.y = 0f;
            Vector3 dir = to.sqrMagnitude > 1e-4f ? to.normalized : fwd;
            Vector3 p = pos + dir * (speed * (0.7f + 0.5f * surge) * dt);
            if (CanStand(p + dir * 3f * S)) pos = new Vector3(p.x, pos.y, p.z);
            heavyGait = 1f; stride = dir * (2.1f * S); curSpeed = speed;
            pitchAdd = -14f - 8f * surge + 6f * riseNow;
            crouch = 0.4f + 0.3f * surge; roll = -swayNow * 9f; twist = 0f; tailLift = -0.25f + 0.35f * riseNow; jawWant = Mathf.Lerp(0.5f + 0.3f * surge, 1f, near); eyeNarrow = 1f;
            headBusy = false;
            // Arm phase advances at 2.4 + 0.25*speed/S radians per second; the two arms are half a
            // cycle apart.
            dirPump += dt * (2.4f + speed / S * 0.25f);
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1f : 1f;
                float ph = Mathf.Sin(dirPump + (i == 0 ? 0f : Mathf.PI));
                Vector3 run = Shoulder(i) + dir * (ph * 1.6f * S) - Vector3.up * (1.7f - 0.5f * ph) * S + right * side * 0.7f * S;
                Vector3 push = Shoulder(i) + dir * 3.9f * S + right * side * 1.4f * S + Vector3.up * 0.3f * S;
                armAim[i] = Vector3.Lerp(run, push, Mathf.Clamp01(near));
                armW[i] = Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(near));
            }
        }

        /// <summary>
        /// Ignores near-zero steps and rejects the whole step if the ground 2*S past it is not
        /// standable; height is kept.
        /// </summary>
        internal void DirectMove(Vector3 delta)
        {
            if (!directed) return;
            directedAt = Time.time;
            delta.y = 0f;
            if (delta.sqrMagnitude < 1e-10f) return;
            Vector3 p = pos + delta;
            if (!CanStand(p + delta.normalized * 2f * S)) return;
            pos = new Vector3(p.x, pos.y, p.z);
        }

        internal void DirectLeg(int side, float lift)
        {
            if (!directed) return;
            directedAt = Time.time;
            // side & 1 maps any index to 0 or 1.
            footLift[side & 1] = Mathf.Clamp01(lift);
        }

        internal void Undirect()
        {
            if (!directed) return;
            directed = false;
            EndMove();
        }

        /// <summary>
        /// Drops direction once 1.2 s pass without a directed call.
        /// </summary>
        private void DirectTick()
        {
            if (directed && Time.time - directedAt > 1.2f) Undirect();   // the caller stopped asking — let go rather than freeze
        }

        /// <summary>
        /// Ignored when Combat forbids or he is already down, seized, falling, held or steady.
        /// Mid-attack above 25% hp he shrugs it off with 60% odds. Otherwise the slide is scaled by
        /// 0.55 and the time by 0.75 (20 and 2 s become 11 and 1.5 s); a flat zero push falls back
        /// to -fwd.
        /// </summary>
        internal void Knock(Vector3 away, float slideSpeed, float seconds)
        {
            if (!Combat.MayKnock(u)) return;
            if (!Fighting || seized || falling || heldDown || downT > 0f || Steady) return;
            away.y = 0f;
            // SHRUG-OFF: mid-swing and still strong, he rides the hit and keeps coming.
            if (busy && attacking && !directed && hp > 0.25f * maxHp && Random.value < 0.6f)
            {
                Shrug(away, 10f * S);
                return;
            }
            // A hit staggers him rather than sliding him across the arena.
            slideSpeed *= 0.55f;
            seconds *= 0.75f;
            directed = false;                                // a hit breaks the direction lock
            Interrupt();
            lastDown = Time.time;
            recent = 0f;
            base.StartCoroutine(Run(Down(away.sqrMagnitude > 1e-4f ? away.normalized : -fwd, slideSpeed, seconds, false)));
        }

        /// <summary>
        /// Retargets only while fighting.
        /// </summary>
        internal void TauntedBy(UnitRef by) { if (Fighting) target = by; }
    }
}
