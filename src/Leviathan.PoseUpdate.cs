using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        // ---- the body pose ----------------------------------------------------------------------------------

        /// <summary>Half the trunk's length, pelvis to shoulders, in S.</summary>
        private const float TrunkHalf = 2.6f;

        /// <summary>Degrees the trunk pitches up when fully reared.</summary>
        private const float RearPitch = 52f;

        /// <summary>How far a hop carries the body, in S.</summary>
        private const float HopDist = 2.2f;

        /// <summary>The body's flat velocity this frame, in world units per second.</summary>
        private Vector3 move;

        /// <summary>How far the chest is stretched ahead of the hips by a lunging move; eased back to 0.</summary>
        private float bodyStretchZ;

        /// <summary>The resting head height the idle head rises or sinks to (see CruiseY).</summary>
        private float headY;

        /// <summary>An extra turn of the head asked for by a move, on top of where it looks.</summary>
        private Quaternion headWant = Quaternion.identity;

        /// <summary>The head's own resting turn: none.</summary>
        private static readonly Quaternion rest = Quaternion.identity;

        /// <summary>Head lift (world units), the cheek fins' flare (degrees of head roll), the neck's
        /// arch (0..1) and the swelling of the gullet (0..1) of the whale stance.</summary>
        private float hornUp, earAng, headCurve, gul;

        /// <summary>How much of the lunge's prize is held: 0 none, 1 won.</summary>
        private float prize;

        /// <summary>This beast's own noise offset, so two of them never move in step.</summary>
        private float seed = -1f;

        /// <summary>Ground cut by DigTo since its last furrow.</summary>
        private float dug;

        /// <summary>The parts of the body a move can turn toward a direction (see BodyDir).</summary>
        private enum B { Mid, Fwd, Aft, Tail, Chest, Head }

        /// <summary>Where the neck leaves the shoulders.</summary>
        private Vector3 NeckBase => chestP + chestFwd * (0.9f * S) + chestUp * (0.35f * S);

        /// <summary>The way the open mouth points.</summary>
        private Vector3 MouthUp => headDir;

        /// <summary>The forelimb's reach from the shoulder (Reach clamps to it).</summary>
        private float RARM => 4f * S;

        private Vector3 HeadUp => headT != null ? headT.up : Vector3.up;

        /// <summary>The tip of the snout, where the teeth meet.</summary>
        private Vector3 Mouth() { return headPos + headDir * (3.0f * S) - HeadUp * (0.1f * S); }

        /// <summary>Inside the jaws, where a mouthful is held.</summary>
        private Vector3 Gullet() { return headPos + headDir * (1.3f * S) - HeadUp * (0.35f * S); }

        private Vector3 Head() { return headPos; }

        /// <summary>The point on a foe the jaws go for.</summary>
        private static Vector3 Prey(UnitRef t) { return Aim(t); }

        /// <summary>The last point of the tail.</summary>
        private Vector3 TailTip() { return tailPts[TailN - 1]; }

        /// <summary>The idle head height: a little above the shoulders.</summary>
        private float CruiseY() { return groundY + (HipH + 1.3f - 0.4f * crouchNow) * S; }

        /// <summary>A 0..1 ease of an animation phase between its two marks.</summary>
        private static float Anim01(float q, float from, float to) { return Fx.SS(from, to, q); }

        /// <summary>How fast a foe can come on, for sizing a hop away from it.</summary>
        private float SpeedOf(UnitRef o) { return (o != null && o.Giant ? 10f : 7f) * S; }

        /// <summary>How well a foe resists being dragged, against his own size: 1 for one his size,
        /// less for bigger ones.</summary>
        private float SizeRes(UnitRef o) { return Mathf.Clamp(7f * S / Mathf.Max(1f, Hydra.SizeOf(o)), 0.4f, 1.5f); }

        private static float srtRef(UnitRef t) { return KaijuOps.Girth(t); }

        /// <summary>A held foe lying beached: downed, or too small to stand against the jaws.</summary>
        private static bool Beachlike(UnitRef t) { return t != null && t.unit != null && !t.Dead && (!t.Giant || KaijuOps.Downed(t)); }

        // ---- helpers the moves call -------------------------------------------------------------------------

        /// <summary>Keeps the body under the head while a move aims it: the body turns after the look
        /// point and leans toward the side the head reaches to.</summary>
        private void AmbientLegs(Vector3 aim, Vector3 look)
        {
            TurnTo(look, 90f, Time.deltaTime);
            weave = Mathf.Clamp(Vector3.Dot(aim - chestP, right) / S * 0.25f, -0.7f, 0.7f) * S;
        }

        /// <summary>A rush of air and dust thrown along v.</summary>
        private void Gust(Vector3 v)
        {
            if (v.sqrMagnitude < 1e-6f || Random.value > 0.5f) return;
            Fx3D.DustPuff(OnGround(pos + Random.insideUnitSphere * (2.5f * S)) + Vector3.up * 0.3f, 1.8f * S * Titans.Smoke);
            Vector3 p = midP + Random.insideUnitSphere * (2f * S);
            Fx.Line(p, p + v.normalized * Mathf.Clamp(v.magnitude * 0.3f, 2f * S, 6f * S), 0.2f * S, Pal.A(Color.white, 0.45f), 0.12f, true);
        }

        /// <summary>Pins a foe in place: it can start nothing for the given time.</summary>
        private static void ReactApplyRoot(UnitRef t, float seconds)
        {
            if (t == null || t.unit == null || t.Dead || seconds <= 0f) return;
            if (t.Giant) KaijuAid.Hinder(t, seconds);
            else KaijuStatus.Slow(t, seconds, 1f);
        }

        /// <summary>Thrusts the head along d; the neck's spring pulls it back.</summary>
        private void Send(Vector3 d)
        {
            headPos += Vector3.ClampMagnitude(d, 1.5f * S);
        }

        /// <summary>The jaws clamp on a held foe: it is kept in the gullet and the jaw closes as k rises.</summary>
        private void Clench(UnitRef t, float k)
        {
            jawWant = Mathf.Lerp(jawWant, 0.12f, Mathf.Clamp01(k));
            if (prey == t) Keep(t, Gullet(), 12f * Mathf.Sin(Time.time * 9f + seed) * k);
        }

        /// <summary>The held foe is ground in the jaws: it takes dmg and is shaken by up to grind.</summary>
        private void Tumor(UnitRef t, float grind, float dmg)
        {
            if (t == null || t.unit == null || t.Dead) return;
            Hurt(t, dmg, Vector3.zero);
            if (prey == t) Keep(t, Gullet() + Random.insideUnitSphere * Mathf.Min(grind, 0.6f * S), 25f);
            Vector3 at = Gullet();
            Fx3D.Sparks(at, Vector3.up + Random.insideUnitSphere * 0.5f, 3, 7f, Color.white, LePal.Tooth, 0.04f);
            if (KaijuOps.Bleeds(t)) Fx3D.Drops(at, Vector3.up, 3, 5f, 0.08f);
        }

        /// <summary>The teeth rake across a held foe: each further half-step of angle cuts a new gash.</summary>
        private void ScalpAt(UnitRef t, float ang, ref float cut)
        {
            if (t == null || t.unit == null || ang < cut + 0.5f) return;
            cut = ang;
            Vector3 at = Aim(t) + Quaternion.AngleAxis(ang * 30f, fwd) * Vector3.up * (KaijuOps.Girth(t) * 0.8f);
            Fx.Line(Mouth(), at, 0.25f * S, Pal.A(Color.white, 0.7f), 0.12f, true);
            Fx3D.Sparks(at, (at - Aim(t)).normalized, 6, 9f, Color.white, LePal.Tooth, 0.05f);
            if (KaijuOps.Bleeds(t)) Fx3D.Drops(at, Vector3.up, 4, 6f, 0.09f);
        }

        /// <summary>Driven back along dir until want is covered, at most speed per second, digging in
        /// as it goes. True on a frame that cut a new furrow.</summary>
        private bool DigTo(UnitRef t, Vector3 dir, float want, float done, float speed)
        {
            if (t != null && t.unit != null) TurnTo(Foot(t), 120f, Time.deltaTime);
            float step = Mathf.Clamp(want - done, 0f, speed * Time.deltaTime);
            if (step <= 0f || !MoveBy(dir * step, true)) return false;
            dug += step;
            if (dug < 1.6f * S) return false;
            dug = 0f;
            Furrow(OnGround(pos + fwd * (2f * S)), dir);
            return true;
        }

        /// <summary>Settles back high on the haunches with the tail raised behind, ready to whip it.</summary>
        private void SitHigh()
        {
            float dt = Time.deltaTime;
            crouch = Mathf.MoveTowards(crouch, -0.3f, 2f * dt);
            pitchAdd = Mathf.MoveTowards(pitchAdd, 8f, 40f * dt);
            jawWant = 0.2f;
            tailW = 0.7f;
            tailStiff = 0.5f;
            tailDir = (-fwd + Vector3.up * 0.6f).normalized;
        }

        /// <summary>Lays the tail out low along dir, with weight w and stiffness stiff.</summary>
        private void SkimTail(float w, float stiff, Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) dir = -fwd;
            tailW = Mathf.Clamp01(w);
            tailStiff = Mathf.Clamp01(stiff);
            tailDir = (dir.normalized - Vector3.up * 0.12f).normalized;
        }

        /// <summary>Swings one part of the body toward dir at up to rate degrees a second.</summary>
        private void BodyDir(B part, Vector3 dir, float rate)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) return;
            float step = rate * Time.deltaTime;
            float ang = Vector3.SignedAngle(fwd, dir, Vector3.up);
            switch (part)
            {
                case B.Mid: twist = Mathf.MoveTowards(twist, Mathf.Clamp(ang, -30f, 30f), step); break;
                case B.Fwd:
                case B.Chest: bendF = Mathf.MoveTowards(bendF, Mathf.Clamp(ang, -40f, 40f), step); break;
                case B.Aft: bendR = Mathf.MoveTowards(bendR, Mathf.Clamp(ang, -40f, 40f), step); break;
                case B.Tail:
                    tailW = Mathf.Max(tailW, 0.5f);
                    tailDir = Vector3.RotateTowards(tailDir.sqrMagnitude > 1e-6f ? tailDir : -fwd, dir.normalized, step * Mathf.Deg2Rad, 0f);
                    break;
                case B.Head:
                    headBusy = true;
                    Vector3 h = Vector3.RotateTowards(headDir, dir.normalized, step * Mathf.Deg2Rad, 0f);
                    headAim = NeckBase + h * (2.4f * S);
                    headLook = headAim + h * (8f * S);
                    break;
            }
        }

        /// <summary>Turns the body to face dir, briskly.</summary>
        private void Turn(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 1e-6f) TurnTo(pos + dir.normalized * (10f * S), 540f, Time.deltaTime);
        }

        /// <summary>Goes for a point with the jaws: the head reaches for it and the mouth opens, wider
        /// when up on the hind legs; a glint runs from the teeth toward it.</summary>
        private void SnapAt(Vector3 at, Component who, bool up, Color flash)
        {
            headBusy = true;
            HeadTo(at, up ? 4.6f : 3.8f);
            jawWant = who != null ? (up ? 1f : 0.85f) : 0.3f;
            if (who != null && Random.value < 0.15f) Fx.Line(Mouth(), at, 0.08f * S, Pal.A(flash, 0.35f), 0.06f, true);
        }

        // ---- the cinema -------------------------------------------------------------------------------------

        internal bool CinemaReady => Fighting && !busy && downT <= 0f && !cineHeld && !carried;

        internal Vector3 CinemaFace => headPos + Vector3.up * (0.5f * S);

        internal bool CinemaHold()
        {
            if (!Fighting || downT > 0f || carried) return false;
            if (!Combat.May(u)) return false;
            // A running move is stopped first, so it no longer drives the pose.
            if (busy)
            {
                StopAllCoroutines();
                ScreenFx.EndHitstopNow();
                EndMove();
            }
            cineAt = Time.unscaledTime;
            cineRoar = -1f;
            cineSnarl = 0f;
            cineLook = midP + fwd * (30f * S);
            StartCoroutine(Run(CinemaHeld()));
            Combat.Bind(u, Combat.Kind.Cinema);
            return true;
        }

        private IEnumerator CinemaHeld()
        {
            cineHeld = true;
            headBusy = true;
            // The hold lasts only while it is refreshed: CinemaPose or CinemaRoar must come within
            // 1.5 s of unscaled time.
            while (cineHeld && Fighting && Time.unscaledTime - cineAt < 1.5f)
            {
                CinemaTick(Time.deltaTime);
                yield return null;
            }
            cineHeld = false;
            cineRoar = -1f;
        }

        internal void CinemaPose(Vector3 look, float snarl, bool roaring)
        {
            if (!cineHeld) return;
            cineAt = Time.unscaledTime;
            cineLook = look;
            cineSnarl = snarl;
            if (roaring && cineRoar < 0f) cineRoar = 0f;
        }

        internal void CinemaRoar()
        {
            calls.Play(KaijuCue.AnguirusRoar, Mouth(), 2f, 1f);
            if (!cineHeld) return;
            cineAt = Time.unscaledTime;
            cineRoar = 0f;
            sagFv -= 1.5f * S;
            Fx.Star(Mouth(), 4f * S, CinemaColor, 0.25f);
        }

        internal void CinemaRelease()
        {
            cineHeld = false;
        }

        internal void CinemaBurst()
        {
            Vector3 ground = OnGround(pos);
            Fx.Ring(ground + Vector3.up * 0.4f, Fx.Rot(Vector3.up, fwd), 1f * S, 14f * S, 0.4f, Pal.A(CinemaColor, 0.7f), true, false);
            Fx3D.Sparks(midP + bodyUp * (1.4f * S), Vector3.up + Random.onUnitSphere * 0.5f, 6, 12f, Color.white, SpineCol, 0.05f);
            Fx3D.DustPuff(ground + Random.insideUnitSphere * (5f * S) + Vector3.up * 0.3f, 2.4f * S * Titans.Smoke);
        }

        // ---- the pose itself --------------------------------------------------------------------------------

        private void UpdatePose(float dt)
        {
            if (root == null) return;
            if (seed < 0f) seed = (float)angEyeRandom.NextDouble() * 100f;
            if (!carried) terrain.Resolve(ref pos, ref groundY, ref air, S, 1.8f, 6f, dt);
            fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            right = Vector3.Cross(Vector3.up, fwd);
            // The first pose seeds the history, so speed and turn rate do not spike.
            if (!poseSet)
            {
                lastPos = pos;
                lastYaw = yaw;
                headY = CruiseY();
                tailDirS = -fwd;
            }
            Vector3 moved = pos - lastPos;
            moved.y = 0f;
            lastPos = pos;
            move = moved / dt;
            // A jump of more than 80*S a second is a reseat, not a run.
            bodySpeed = Mathf.Lerp(bodySpeed, Mathf.Min(move.magnitude, 80f * S), 1f - Mathf.Exp(-8f * dt));
            yawVel = Mathf.Lerp(yawVel, Mathf.DeltaAngle(lastYaw, yaw) / dt, 1f - Mathf.Exp(-6f * dt));
            lastYaw = yaw;

            // ---- the wanted pose, eased
            float k6 = 1f - Mathf.Exp(-6f * dt), k8 = 1f - Mathf.Exp(-8f * dt), k12 = 1f - Mathf.Exp(-12f * dt);
            crouchNow = Mathf.Lerp(crouchNow, crouch, k8);
            pitchNow = Mathf.Lerp(pitchNow, pitchAdd, k8);
            rearNow = Mathf.Lerp(rearNow, rear, 1f - Mathf.Exp(-5f * dt));
            tuckNow = Mathf.Lerp(tuckNow, tuck, k8);
            limpNow = Mathf.Lerp(limpNow, limp, k6);
            tailCurlNow = Mathf.Lerp(tailCurlNow, tailCurl, k6);
            ballNow = Mathf.Lerp(ballNow, ball, 1f - Mathf.Exp(-10f * dt));
            flyNow = Mathf.Lerp(flyNow, fly, 1f - Mathf.Exp(-10f * dt));
            twistNow = Mathf.Lerp(twistNow, twist, k12);
            weaveNow = Mathf.Lerp(weaveNow, weave, 1f - Mathf.Exp(-10f * dt));
            tailWNow = Mathf.Lerp(tailWNow, Mathf.Clamp01(tailW), k8);
            tailStiffNow = Mathf.Lerp(tailStiffNow, Mathf.Clamp01(tailStiff), k8);
            tailReachNow = Mathf.Lerp(tailReachNow, tailReach, k8);
            if (tailDir.sqrMagnitude > 1e-6f) tailDirS = Vector3.Slerp(tailDirS, tailDir.normalized, k8);
            jaw = Mathf.Lerp(jaw, Mathf.Clamp01(jawWant), 1f - Mathf.Exp(-14f * dt));
            // The body leans out of its turns, less when balled.
            rollNow = Mathf.Lerp(rollNow, roll + Mathf.Clamp(-yawVel * 0.05f, -8f, 8f) * (1f - ballNow), 1f - Mathf.Exp(-rollRate * dt));
            bodyStretchZ = Mathf.MoveTowards(bodyStretchZ, 0f, 10f * S * dt);
            // Turning bends the spine; a move's own bends fade when nothing holds them.
            swayF = Mathf.Lerp(swayF, Mathf.Clamp(yawVel * 0.12f, -25f, 25f), k6);
            swayR = Mathf.Lerp(swayR, Mathf.Clamp(-yawVel * 0.1f, -20f, 20f), k6);
            if (!busy)
            {
                bendF = Mathf.MoveTowards(bendF, 0f, 90f * dt);
                bendR = Mathf.MoveTowards(bendR, 0f, 90f * dt);
            }
            if (!headBusy)
            {
                headWant = Quaternion.Slerp(headWant, rest, 1f - Mathf.Exp(-3f * dt));
                hornUp = Mathf.MoveTowards(hornUp, 0f, 2f * S * dt);
                earAng = Mathf.MoveTowards(earAng, 0f, 20f * dt);
                headCurve = Mathf.MoveTowards(headCurve, 0f, dt);
            }
            gul = Mathf.MoveTowards(gul, 0f, 1.5f * dt);
            headY = Mathf.Lerp(headY, CruiseY(), 1f - Mathf.Exp(-2.5f * dt));
            for (int s = 0; s < 2; s++)
            {
                armNow[s] = Mathf.Lerp(armNow[s], Mathf.Clamp01(armW[s]), k12);
                armAimS[s] = armNow[s] < 0.01f ? armAim[s] : Vector3.Lerp(armAimS[s], armAim[s], 1f - Mathf.Exp(-18f * dt));
            }

            // ---- springs: the front and the back heave apart after a blow or a landing
            float sdt = Mathf.Min(dt, 0.033f);
            sagFv += (-sagF * 60f - sagFv * 9f) * sdt;
            sagF = Mathf.Clamp(sagF + sagFv * sdt, -1.5f * S, 0.8f * S);
            sagRv += (-sagR * 60f - sagRv * 9f) * sdt;
            sagR = Mathf.Clamp(sagR + sagRv * sdt, -1.5f * S, 0.8f * S);

            // ---- gait: the body bobs with the swinging legs
            walkK = Mathf.Lerp(walkK, Mathf.Clamp01(bodySpeed / (3f * S)), k6);
            float swing = 0f, lean = 0f;
            for (int i = 0; i < 4; i++)
                if (legs[i].stepT >= 0f)
                {
                    float w = Mathf.Sin(Mathf.Clamp01(legs[i].stepT) * Mathf.PI);
                    swing += w;
                    lean += (i % 2 == 0 ? 1f : -1f) * w;
                }
            heaveNow = Mathf.Lerp(heaveNow, -0.08f * S * swing * walkK, k12);
            rockNow = Mathf.Lerp(rockNow, lean * 2.5f * walkK, k8);

            // ---- the trunk: pitched about its middle, reared about its hips, rolled about itself
            float half = TrunkHalf * S;
            float hipUp = Mathf.Max(1.2f * S, (HipH - 0.55f * crouchNow - 0.5f * tuckNow - 1.2f * limpNow) * S);
            Vector3 ground = new Vector3(pos.x, groundY, pos.z);
            Vector3 dirP = Quaternion.AngleAxis(-pitchNow, right) * fwd;
            Vector3 hips = ground + Vector3.up * (hipUp + air + heaveNow) - dirP * half;
            Quaternion rearQ = Quaternion.AngleAxis(-RearPitch * rearNow, right);
            Vector3 axis = (rearQ * dirP).normalized;
            Vector3 up0 = Vector3.Cross(axis, right).normalized;
            up0 = Quaternion.AngleAxis(rollNow + rockNow, axis) * up0;
            Vector3 side0 = Vector3.Cross(up0, axis).normalized;
            // Balled, the trunk curls into a ring about the ball's centre.
            Vector3 ballC = ground + Vector3.up * (BallR * S + air);
            float rb = BallR * S * 0.72f;
            float len = 2f * half + bodyStretchZ * 0.25f;
            for (int i = 0; i < SpineN; i++)
            {
                float f = i / (float)(SpineN - 1);
                Vector3 p = hips + axis * (f * len)
                    + up0 * (Mathf.Sin(f * Mathf.PI) * (0.35f + 0.6f * tuckNow) * S + sagF * f + sagR * (1f - f))
                    + side0 * (((bendF + swayF) * f * f + (bendR + swayR) * (1f - f) * (1f - f)) * Mathf.Deg2Rad * len * 0.5f + weaveNow * f);
                Vector3 pu = Quaternion.AngleAxis(twistNow * f, axis) * up0;
                if (ballNow > 0.001f)
                {
                    float a = Mathf.Lerp(-140f, 140f, f) * Mathf.Deg2Rad;
                    Vector3 bu = axis * Mathf.Sin(a) + up0 * Mathf.Cos(a);
                    p = Vector3.Lerp(p, ballC + bu * rb, ballNow);
                    pu = Vector3.Slerp(pu, bu, ballNow);
                }
                spinePts[i] = p;
                spineUp[i] = pu;
                spineRad[i] = (i == 0 || i == SpineN - 1 ? 1.0f : 1.35f) * S;
            }
            // The flip and the roll turn the whole figure about its middle (the ball's centre when balled).
            Vector3 pivot = Vector3.Lerp((spinePts[4] + spinePts[5]) * 0.5f, ballC, ballNow);
            Quaternion spinQ = Quaternion.AngleAxis(spin, right);
            if (Mathf.Abs(Mathf.DeltaAngle(0f, spin)) > 0.01f)
                for (int i = 0; i < SpineN; i++)
                {
                    spinePts[i] = pivot + spinQ * (spinePts[i] - pivot);
                    spineUp[i] = spinQ * spineUp[i];
                }
            pelvisP = spinePts[1];
            chestP = spinePts[SpineN - 2];
            midP = (spinePts[4] + spinePts[5]) * 0.5f;
            bodyFwd = (spinePts[SpineN - 1] - spinePts[0]).normalized;
            if (bodyFwd.sqrMagnitude < 0.5f) bodyFwd = fwd;
            bodyUp = ((spineUp[4] + spineUp[5]) * 0.5f).normalized;
            chestFwd = (spinePts[SpineN - 1] - spinePts[SpineN - 3]).normalized;
            chestUp = spineUp[SpineN - 2];
            chestRight = Vector3.Cross(chestUp, chestFwd).normalized;
            chestUp = Vector3.Cross(chestFwd, chestRight).normalized;
            pelvisFwd = (spinePts[2] - spinePts[0]).normalized;
            pelvisUp = spineUp[1];
            pelvisRight = Vector3.Cross(pelvisUp, pelvisFwd).normalized;
            pelvisUp = Vector3.Cross(pelvisFwd, pelvisRight).normalized;

            PoseHead(dt, ballC, rb);
            PoseTail(dt, ballC, rb, pivot, spinQ);
            PoseLegs(dt, ballC);
            PoseShell();
            if (trunkTube != null) trunkTube.Set(spinePts, spineRad, spineUp[0], 0f);
            if (neckTube != null) neckTube.Set(neckPts, neckRad, chestUp, 0.9f);
            if (tailTube != null) tailTube.Set(tailPts, tailRad, pelvisUp, 1.1f);
            UpdateAnguirus();
            poseSet = true;
        }

        private void PoseHead(float dt, Vector3 ballC, float rb)
        {
            Vector3 nb = NeckBase;
            Vector3 tgt;
            bool limpHead = limpNow > 0.5f && !cineHeld;
            if (limpHead) tgt = nb + fwd * (1.7f * S) - Vector3.up * (1.3f * S);
            else if (headBusy) tgt = headAim;
            else
            {
                Vector3 toward = focus - nb;
                toward.y = 0f;
                // The idle head turns only halfway to what it watches.
                Vector3 face = toward.sqrMagnitude > 4f ? Vector3.Slerp(chestFwd, toward.normalized, 0.5f) : chestFwd;
                face.y = 0f;
                face = face.sqrMagnitude > 1e-4f ? face.normalized : fwd;
                float t = Time.time + seed;
                tgt = nb + face * (2.3f * S)
                    + new Vector3(Mathf.Sin(t * 0.6f), Mathf.Sin(t * 0.8f) * 0.4f, Mathf.Cos(t * 0.5f)) * (0.2f * S);
                tgt.y = Mathf.Lerp(tgt.y, headY, 0.7f);
                headLook = focus;
            }
            tgt += Vector3.up * hornUp;
            // Tucked, the head draws in under the front of the shell; balled, it is wrapped inside.
            tgt = Vector3.Lerp(tgt, nb + chestFwd * (0.8f * S) - chestUp * (1.2f * S), tuckNow);
            tgt = Vector3.Lerp(tgt, ballC + chestFwd * (rb * 0.5f), ballNow);
            if (!headSet)
            {
                headSet = true;
                headPos = tgt;
                headVel = Vector3.zero;
                headDir = fwd;
            }
            float sdt = Mathf.Min(dt, 0.033f);
            float stiff = limpHead ? 24f : (headBusy ? 120f : 30f);
            float damp = limpHead ? 5f : (headBusy ? 17f : 7f);
            headVel += ((tgt - headPos) * stiff - headVel * damp) * sdt;
            headPos += headVel * sdt;
            if (ballNow < 0.5f)
            {
                Neck.Keep(ref headPos, ref headVel, nb, (chestFwd + chestUp * 0.3f).normalized, 1.2f * S, 3.8f * S, 85f);
                if (headPos.y < groundY + 0.6f * S)
                {
                    headPos.y = groundY + 0.6f * S;
                    if (headVel.y < 0f) headVel.y = 0f;
                }
            }
            Vector3 look = headLook - headPos;
            Vector3 baseDir = (headPos - nb).sqrMagnitude > 1e-6f ? (headPos - nb).normalized : chestFwd;
            if (limpHead || look.sqrMagnitude < 0.04f) look = headPos - nb + fwd * 0.5f;
            headDir = Vector3.Slerp(headDir, Neck.Aim(look, baseDir, 60f), 1f - Mathf.Exp(-9f * dt)).normalized;
            if (headDir.sqrMagnitude < 0.5f) headDir = fwd;

            // The neck arches from the shoulders to the back of the skull.
            Vector3 skull = headPos - headDir * (0.7f * S);
            Vector3 span = skull - nb;
            Vector3 ctrl = nb + chestFwd * (span.magnitude * 0.45f) + Vector3.up * ((0.3f + 0.8f * headCurve) * S);
            for (int i = 0; i < NeckN; i++)
            {
                float f = i / (float)(NeckN - 1);
                neckPts[i] = (1f - f) * (1f - f) * nb + 2f * f * (1f - f) * ctrl + f * f * skull;
                // The gullet swells the lower neck when it heaves.
                neckRad[i] = Mathf.Lerp(0.95f, 0.75f, f) * (1f + 0.5f * gul * Mathf.Sin(f * Mathf.PI)) * S;
            }
            if (headT != null)
            {
                Vector3 hup = Vector3.Cross(headDir, chestRight);
                if (hup.sqrMagnitude < 1e-4f) hup = chestUp;
                headT.position = headPos;
                headT.rotation = Quaternion.LookRotation(headDir, hup.normalized) * headWant * Quaternion.Euler(0f, 0f, earAng);
                headT.localScale = Vector3.one * S;
            }
            if (jawT != null) jawT.localRotation = Quaternion.Euler(jaw * 40f, 0f, 0f);
        }

        private void PoseTail(float dt, Vector3 ballC, float rb, Vector3 pivot, Quaternion spinQ)
        {
            float segL = AgTailSeg * S * (1f + 0.3f * tailReachNow);
            Vector3 back = -(spinePts[1] - spinePts[0]).normalized;
            if (back.sqrMagnitude < 0.5f) back = -fwd;
            Vector3 root0 = spinePts[0] + back * (0.4f * S);
            Vector3 prevDir = (back - Vector3.up * (AgTailDroop * 2f)).normalized;
            // The trailing tail keeps last frame's points, so it swings after the body; a set
            // direction, stiffness and curl bend it on top.
            float hold = Mathf.Lerp(0.35f, 0.9f, tailStiffNow);
            Vector3 aimDir = tailDirS.sqrMagnitude > 1e-6f ? tailDirS.normalized : back;
            Vector3 prev = root0;
            for (int i = 0; i < TailN; i++)
            {
                float f = i / (float)(TailN - 1);
                tailRad[i] = Mathf.Lerp(1.1f, 0.16f, f) * S;
                if (i == 0)
                {
                    tailPts[0] = root0;
                    continue;
                }
                Vector3 old = tailSet ? tailPts[i] : prev + prevDir * segL;
                Vector3 drag = old - prev;
                drag = drag.sqrMagnitude > 1e-6f ? drag.normalized : prevDir;
                Vector3 want = Vector3.Slerp(drag, prevDir, hold);
                want = (want + Vector3.down * (AgTailDroop * (1f - tailStiffNow) * (1f - flyNow))).normalized;
                want = Quaternion.AngleAxis(tailCurlNow * 12f, Vector3.up) * want;
                Vector3 d = Vector3.Slerp(want, Quaternion.AngleAxis(tailCurlNow * 8f * f, Vector3.up) * aimDir, tailWNow * Mathf.Lerp(0.5f, 1f, tailStiffNow)).normalized;
                Vector3 p = prev + d * segL;
                if (ballNow < 0.5f && air < S && p.y < groundY + tailRad[i] * 0.7f) p.y = groundY + tailRad[i] * 0.7f;
                if (ballNow > 0.001f)
                {
                    // Balled, the tail wraps round inside the shell.
                    float a = Mathf.Lerp(-150f, -330f, f) * Mathf.Deg2Rad;
                    Vector3 ax = (spinePts[SpineN - 1] - spinePts[0]).normalized;
                    Vector3 bu = Vector3.Cross(ax, right);
                    Vector3 bp = ballC + (ax * Mathf.Sin(a) + bu * Mathf.Cos(a)) * (rb * 0.6f);
                    p = Vector3.Lerp(p, bp, ballNow);
                }
                tailPts[i] = p;
                prevDir = (p - prev).sqrMagnitude > 1e-8f ? (p - prev).normalized : prevDir;
                prev = p;
            }
            tailSet = true;
        }

        private void PoseLegs(float dt, Vector3 ballC)
        {
            float half = TrunkHalf * S;
            bool biped = rearNow > 0.5f;
            bool running = bodySpeed > 7f * S;
            bool grounded = flyNow < 0.5f && ballNow < 0.5f && limpNow < 0.5f && air < 0.6f * S && !carried;
            // Feet lead the body by part of a stride, so they land where it is going.
            Vector3 stride = Vector3.ClampMagnitude(move * 0.22f, 1.6f * S);
            for (int i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                if (i < 2)
                    restBuf[i] = biped
                        ? Shoulder(i) + chestFwd * (1.2f * S) - chestUp * (1.8f * S)
                        : OnGround(pos + fwd * half + right * (side * 1.45f * S) + stride);
                else
                    restBuf[i] = OnGround(pos - fwd * (half * (biped ? 0.8f : 1f)) + right * (side * 1.55f * S) + stride);
            }
            if (grounded) StepLegs(dt, restBuf, running, biped);
            else for (int i = 0; i < 4; i++) legs[i].set = false;

            for (int i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                bool front = i < 2;
                Vector3 hip = front ? Shoulder(i) : pelvisP + pelvisRight * (side * 1.0f * S) - pelvisUp * (0.3f * S);
                Vector3 foot;
                if (grounded) foot = legs[i].cur + Vector3.up * (0.35f * S);
                else foot = hip - bodyUp * (1.6f * S) + bodyFwd * ((front ? 0.8f : -0.6f) * S);
                // Limp, the legs splay out from the body: on his back they stick up.
                foot = Vector3.Lerp(foot, hip + Vector3.Cross(bodyFwd, bodyUp) * (side * 1.4f * S) - bodyUp * (1.8f * S), limpNow);
                foot = Vector3.Lerp(foot, Vector3.Lerp(hip, ballC, 0.5f), ballNow);
                if (front)
                {
                    // A forelimb held by a move goes where the move asks, within its reach.
                    foot = Vector3.Lerp(foot, armAimS[i], armNow[i] * (1f - ballNow));
                    Vector3 reach = foot - hip;
                    if (reach.magnitude > RARM) foot = hip + reach * (RARM / reach.magnitude);
                    if (foot.y < groundY + 0.3f * S && limpNow < 0.5f) foot.y = groundY + 0.3f * S;
                    handPos[i] = foot;
                }
                Vector3 pole = front ? -bodyFwd - bodyUp * 0.2f : bodyFwd;
                Vector3 knee = Hydra.Elbow(hip, ref foot, LegA * S * (front ? 0.85f : 1f), LegB * S * (front ? 0.85f : 1f), pole);
                if (front) handPos[i] = foot;
                if (legSeg[i * 3] == null) continue;
                Seg(legSeg[i * 3], hip, knee, S, bodyUp);
                Seg(legSeg[i * 3 + 1], knee, foot, S, bodyUp);
                Transform ft = legSeg[i * 3 + 2];
                ft.position = foot - Vector3.up * (0.3f * S);
                ft.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                ft.localScale = Vector3.one * S;
            }
        }

        /// <summary>The armour bands ride the spine; the scutes stand in two rows along the shell's edges.</summary>
        private void PoseShell()
        {
            for (int k = 0; k < BandN; k++)
            {
                if (bandT[k] == null) continue;
                float bv = Mathf.Lerp(-0.92f, 0.92f, (k + 0.5f) / BandN);
                SpineAt(0.5f + bv * 3.1f / (2f * TrunkHalf + 0.4f), out Vector3 p, out Vector3 tan, out Vector3 up);
                bandT[k].position = p;
                bandT[k].rotation = Quaternion.LookRotation(tan, up);
                bandT[k].localScale = Vector3.one * S;
            }
            for (int i = 0; i < scuteT.Length; i++)
            {
                if (scuteT[i] == null) continue;
                float side = i < ScuteN ? -1f : 1f;
                int j = i % ScuteN;
                SpineAt((j + 0.5f) / ScuteN, out Vector3 p, out Vector3 tan, out Vector3 up);
                Vector3 across = Vector3.Cross(up, tan).normalized;
                scuteT[i].position = p + across * (side * 1.5f * S) + up * (0.1f * S);
                scuteT[i].rotation = Quaternion.LookRotation(tan, (up + across * (side * 1.2f)).normalized);
                scuteT[i].localScale = Vector3.one * (0.9f * S);
            }
        }

        /// <summary>A point on the spine at f (0 at the hips, 1 at the shoulders), with its tangent and up.</summary>
        private void SpineAt(float f, out Vector3 p, out Vector3 tan, out Vector3 up)
        {
            float x = Mathf.Clamp01(f) * (SpineN - 1);
            int i = Mathf.Min((int)x, SpineN - 2);
            float r = x - i;
            p = Vector3.Lerp(spinePts[i], spinePts[i + 1], r);
            tan = spinePts[i + 1] - spinePts[i];
            tan = tan.sqrMagnitude > 1e-8f ? tan.normalized : fwd;
            up = Vector3.Slerp(spineUp[i], spineUp[i + 1], r);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.up;
        }
    }
}
