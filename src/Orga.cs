/*
 * Drives a giant monster in place of a host unit, and answers the calls that other combat code
 * makes on it. Init links the unit, builds the model, hit-shapes and grafts, and registers the
 * instance by its health component; after that, Update runs Tick every frame. Seize, grapple and
 * wrestle each work the same way: a *By call checks Fighting and Combat.May, interrupts current
 * work and starts a coroutine that holds a flag. The partner's Pose or Run calls must keep
 * refreshing a timestamp, or the coroutine drops the flag. Hurt, FoeAt, CountIn and SmallIn work
 * over the foes list that RefreshFoes rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Only CarryPose refreshes carriedAt; CarriedOn ends the carry once a full second passes
        /// without a refresh.
        /// </summary>
        bool carried;
        float carriedAt;
        /// <summary>
        /// GrappleRun and GrapplePose refresh grappledAt; Grappled_ lets the hold lapse after 1.2
        /// seconds without one.
        /// </summary>
        bool grappled;
        float grappledAt;
        /// <summary>
        /// WrestleRun and WrestlePose refresh wrestledAt, with the same 1.2 second lapse in
        /// Wrestled_.
        /// </summary>
        bool wrestled;
        float wrestledAt;

        UnitRef u;
        Vector3 home;
        bool inited;
        bool started;
        /// <summary>
        /// When either dying or dead is set, Fighting reads false, and so almost every public entry
        /// point below does nothing.
        /// </summary>
        bool dying;
        bool dead;
        bool busy;
        bool takeRaw;
        float hp;
        float maxHp;
        float lastHealth;
        /// <summary>
        /// Hinder only ever moves this later, never earlier.
        /// </summary>
        float nextMoveAt;
        int hideTries;
        float hideT;
        float cacheT;
        float invulnUntil;
        float deathT;
        float downT;
        float hurtT;
        float boxFxT;
        float modeSince;
        float nextStrikeAt;
        float recent;
        float cannon;
        UnitRef target;
        Vector3 pos;
        bool running;
        float runUntil;
        float runCheckAt;
        float moveSpeed;
        /// <summary>
        /// Bone indices. Tail0 is 17 and BoneN is 17 + 5 = 22, so the tail takes indices 17 to 21
        /// and BoneN counts every bone.
        /// </summary>
        const int Pelvis = 0, Thorax = 1, Neck = 2, Skull = 3, Mandible = 4;
        const int ArmL = 5, ForearmL = 6, HandL = 7;
        const int ArmR = 8, ForearmR = 9, HandR = 10;
        const int ThighL = 11, ShinL = 12, FootL = 13;
        const int ThighR = 14, ShinR = 15, FootR = 16;
        const int Tail0 = 17;
        const int BoneN = Tail0 + 5;
        Transform root;
        ModelSkin skin;
        ModelSkin gapeSkin;
        bool poseSet;
        MaterialPropertyBlock mpb;
        static Mesh barQuad;
        Renderer barBg;
        Renderer barFill;
        Renderer barCannon;
        float yaw;
        float groundY;
        float lift;
        float lean, crouch, twist, roll, pitch;
        float jawWant;
        float headReach;
        float roarK;
        float tailSwing, tailLift, tailCurl, tailStiff;
        float tuck;
        float sag, sagVel;
        float spasmYaw, spasmPitch, spasmRoll;
        float bodySpeed;
        float breath;
        bool headBusy;
        Vector3 headLook;
        Vector3 headLookNow;
        Vector3 stride;
        Vector3 lastPos;
        Vector3 chestP;
        Vector3 mouthP;
        Vector3 vel, lastVel;
        OrSpring leanS, crouchS, twistS, rollS, pitchS;
        OrSpring jawS, reachS, roarS;
        OrSpring tailSwingS, tailLiftS, headYawS, headPitchS, headBob;
        OrSpring tuckS;
        OrSpring3 bodyOff;
        float gaitPhase;
        float gaitAmp;
        float gaitRoll;
        float gaitTwist;
        float gaitBob;
        float gaitLean;
        int gaitMode;
        float gapeShow, engulf;
        bool gapeBuilt;
        Mesh membrane;
        KaijuLighting membraneLit;
        Renderer membraneR;
        Vector3[] memRest;
        Vector3[] memDelta;
        float[] memReach;
        List<Vector3> memNow;
        bool wrapOn;
        float wrapK, wrapRad, wrapAll;
        Vector3 wrapLo, wrapHi;
        UltBar ultBar;
        /// <summary>
        /// Number of hit-shapes; HideHost walks boxCol from 0 to BoxN - 1.
        /// </summary>
        const int BoxN = 10;


        Transform boxRoot;
        float gaitBobK;
        float sprintK;
        float strideSurge;
        bool tailSet;
        float tailHitT;
        float tailRayT;
        float blinkAt;
        bool blinkOne;
        static Mesh haloMesh, lidMesh;
        bool cineHeld;
        float cineAt;
        float cineSnarl;
        float cineFx;
        Vector3 cineLook;

        // ---- The borrowed Godzilla body ----------------------------------------------------
        const int DGodzilla = 0, DnaMax = 3;
        bool flying, bracing;
        /// <summary>
        /// These constants and the ones further down number the graft kinds 0 to 9, and DnaKinds
        /// (10) counts them.
        /// </summary>
        const int DGhidorah = 1, DAnguirus = 2, DRodan = 3, DKiryu = 4;
        Graft plates, shell;
        float flapPhase, wingSpread, crackFlare;
        BeBeam breathBeam;

        // ---- Black beam reflection ---------------------------------------------------------
        bool evading;
        bool beamLit;
        float evadeSince;
        Vector3 decoy, beamFrom;
        UnitRef beamWho;
        BeBeam reflectBeam;

        float bioHealT;
        const int DGigan = 5, DMothra = 6, DSpace = 7, DBio = 8, DFrost = 9, DnaKinds = 10;
        Graft rwings;

        /// <summary>
        /// Number of entries in ovSeg.
        /// </summary>
        const int OVN = 4;
        float ovModelLen;
        float[] ovSeg = new float[OVN];
        bool ovBuilt, ovFailed;

        int punchSide;
        BeBeam cannonBeam;
        bool cannonClash;
        UnitRef clashWith;
        float clashPush;

        // ---- Wounds ---------------------------------------------------------------------------
        const int PEyeL = 0, PEyeR = 1, PHead = 2, PJaw = 3;
        const int PArmL = 4, PArmR = 5, PForeL = 6, PForeR = 7, PHandL = 8, PHandR = 9;
        const int PLegL = 10, PLegR = 11, PTail = 12, PartN = 13;
        float bleedT;
        float targetT;
        static Mesh[] woundMesh;
        const float OrMouth = 2.825f;
        const float OrAnkle = 1.294f;
        bool ultUsed;
        bool ultOn;
        UltCast ultCast;
        float ultDealt;
        float ultLookAt;
        float hangLen;
        float hangSpin;
        float clPunchT;
        float clPunchK;
        BodyFlex ultFlex;
        Vector3 lastHand;
        bool lastHandSet;
        int clPunchSide;
        const float UltShare = 0.5f;
        Vector3 clBrace;
        bool clSet;
        Vector3 swatAt;
        float swatT;
        int swatSide;
        UnitRef held;
        UnitRef mouthful;
        const float RegrowAfter = 28f;
        bool striking;

        /// <summary>
        /// Does nothing unless Fighting. Interrupt runs before the struggle starts, so no earlier
        /// action keeps posing him alongside it.
        /// </summary>
        internal void GravityGrip(BlackHole h)
        {
            if (!Fighting) return;
            Interrupt();
            StartCoroutine(Run(GravityStruggle(h)));
        }

        /// <summary>
        /// Loops once per frame while the hole still exists, is not Over, still holds this unit and
        /// he is still Fighting. He braces away from the pull and claws at the ground.
        /// </summary>
        System.Collections.IEnumerator GravityStruggle(BlackHole h)
        {
            float fx = 0f;
            while (h != null && !h.Over && h.Holding(u) && Fighting)
            {
                float dt = Time.deltaTime;
                float strain = Gravity.Strain(h, u);
                Vector3 dir = Gravity.Toward(h, pos);
                TurnTo(pos + dir * 20f, 90f, dt);
                crouch = 0.85f;
                // Lean falls by 10 degrees per unit of strain: strain 0 gives 38, strain 0.5 gives
                // 33.
                lean = 38f - 10f * strain;
                // The roar toggles with a sine at 1.3 rad/s, on while it is above 0.4. jawWant
                // then comes to 0.3 + 0.7 × 0.9 = 0.93 while roaring, and 0.44 otherwise.
                roarK = Mathf.Sin(Time.time * 1.3f) > 0.4f ? 0.9f : 0.2f;
                jawWant = 0.3f + 0.7f * roarK;
                headBusy = true;
                headLook = h.O;
                for (int i = 0; i < 2; i++)
                {
                    if (!ArmOk(i)) continue;
                    float sd = i == 0 ? -1f : 1f;
                    // Each hand is planted 5.5 S ahead toward the hole and 2.6 S to its side, then
                    // sunk 0.8 S below the ground so the claws read as dug in.
                    armAim[i] = OnGround(pos + dir * (5.5f * S) + right * (sd * 2.6f * S))
                        - Vector3.up * (0.8f * S);
                    armW[i] = 1f; armSnap[i] = 1f; fist[i] = 0.2f;
                }
                // The fx countdown spaces the furrows and pebbles about 0.06 s apart (at most one
                // burst per frame), so the effect rate does not climb with frame rate.
                fx -= dt;
                if (fx <= 0f)
                {
                    fx = 0.06f;
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 at = OnGround(armAim[i]);
                        VfxKit.Furrow(at, Vector3.up, dir, 3f * S, 1.2f * S);
                        Fx3D.Pebbles(at + Vector3.up * 0.4f, -dir + Vector3.up, 4, 9f, S);
                    }
                    // A 6% chance per burst, at about 16.7 bursts a second, averages roughly one
                    // roar a second.
                    if (UnityEngine.Random.value < 0.06f) calls.Play(KaijuCue.OrgaRoar, C, 1f, 0.7f);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Sets hp to zero and marks all 13 wound parts gone before BeginDeath. Once dying,
        /// Fighting is false, so a second call returns early.
        /// </summary>
        internal void Consumed()
        {
            if (!Fighting) return;
            hp = 0f;
            for (int i = 0; i < 13; i++) partGone[i] = true;
            BeginDeath();
        }

        /// <summary>
        /// Takes a fraction of current hp, not of maxHp, and never goes below 1, so it cannot kill.
        /// For example, hp 500 with frac 0.3 leaves 350. frac is clamped to 0..1, and nothing
        /// happens while Drained.
        /// </summary>
        internal void Bleed(float frac)
        {
            if (Fighting && !Drained) hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac)));
        }

        /// <summary>Which way he faces.</summary>
        internal Vector3 Facing { get { return fwd; } }

        internal Transform VisualRoot { get { return root; } }

        /// <summary>True from the seizure until the drop.</summary>
        internal bool Carried { get { return carried && Fighting; } }

        /// <summary>
        /// Refuses if he is already carried or Combat.May says no. carried is set before the
        /// coroutine starts, so CarriedOn's loop finds it true.
        /// </summary>
        internal bool CarryBy()
        {
            if (!Fighting || carried) return false;
            if (!Combat.May(u)) return false;
            Interrupt();
            carried = true; carriedAt = Time.time;
            StartCoroutine(Run(CarriedOn()));
            Combat.Bind(u, Combat.Kind.Seize);
            return true;
        }

        /// <summary>
        /// Holds a tucked, arms-out pose each frame. It stops when CarryEnd clears carried, when he
        /// stops Fighting, or when CarryPose has not been called for a second; each way it clears
        /// carried.
        /// </summary>
        System.Collections.IEnumerator CarriedOn()
        {
            headBusy = true;
            while (carried && Fighting && Time.time - carriedAt < 1f)
            {
                for (int i = 0; i < 2; i++)
                {
                    float sd = i == 0 ? -1f : 1f;
                    armW[i] = 0.6f;
                    armAim[i] = Shoulder(i) + (right * sd * 3f + Vector3.up * 1f) * S;
                }
                jawWant = 0.7f;
                tuck = 1f;
                yield return null;
            }
            carried = false;
        }

        /// <summary>Where the carrier holds him; roll and flip are in degrees.</summary>
        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg)
        {
            // Ignored unless a carry is active; every accepted call refreshes the one-second
            // timeout.
            if (!carried) return;
            carriedAt = Time.time;
            terrain.Ghost = true; terrain.AllowDrop = true;
            // Only x and z follow the carrier. Height goes into lift instead: at.y − groundY − 7
            // S, floored at 0. With S 1, groundY 0 and at.y 20, lift is 13.
            pos = new Vector3(at.x, pos.y, at.z);
            lift = Mathf.Max(0f, at.y - groundY - 7f * S);
            // Roll is clamped to ±90 degrees and flip to ±60, whatever the carrier sends.
            roll = Mathf.Clamp(rollDeg, -90f, 90f);
            pitch = Mathf.Clamp(flipDeg, -60f, 60f);
        }

        /// <summary>
        /// Ends the carry and resets terrain and tilt. If down is set and he is still Fighting, he
        /// is knocked along the horizontal part of the throw velocity, or backwards when that part
        /// is near zero.
        /// </summary>
        internal void CarryEnd(Vector3 vel, bool down)
        {
            if (!carried) return;
            carried = false;
            terrain.Reset();
            lift = 0f; roll = 0f; pitch = 0f;
            if (down && Fighting)
            {
                Vector3 v = vel; v.y = 0f;
                Knock(v.sqrMagnitude > 0.0001f ? v.normalized : -fwd);
            }
        }

        internal Vector3 FacePoint { get { return HeadPos; } }

        internal bool GrappleReady
        {
            // Unlike GrappleBy, this reports false while busy, even though GrappleBy itself
            // accepts and interrupts.
            get { return Fighting && !busy && downT <= 0f && LegsLost == 0 && !Aloft; }
        }

        internal bool Grappled { get { return grappled && Fighting && downT <= 0f; } }

        /// <summary>
        /// The grappled flag is set inside Grappled_, not here; this only stamps the time and binds
        /// him in Combat as wrestled.
        /// </summary>
        internal bool GrappleBy()
        {
            if (!Fighting || downT > 0f || LegsLost > 0 || Aloft) return false;
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            grappledAt = Time.time;
            StartCoroutine(Run(Grappled_()));
            Combat.Bind(u, Combat.Kind.Wrestle);
            return true;
        }

        System.Collections.IEnumerator Grappled_()
        {
            grappled = true;
            while (grappled && Fighting && Time.time - grappledAt < 1.2f) yield return null;
            grappled = false;
        }

        /// <summary>
        /// Every call refreshes the hold and steps him toward at. near scales the pose: near 0
        /// gives lean 20 and crouch 0.4 with no arm weight, and near 1 gives lean 34, crouch 0.7
        /// and hands reaching 3.8 S ahead.
        /// </summary>
        internal void GrappleRun(Vector3 at, float speed, float near, float dt)
        {
            if (!grappled) return;
            grappledAt = Time.time;
            TurnTo(at, 200f, dt);
            Vector3 to = at - pos; to.y = 0f;
            // If at is level with pos, there is no direction to take, so he keeps walking along
            // fwd.
            Vector3 f = to.sqrMagnitude > 0.0001f ? to.normalized : fwd;
            MoveBy(f * (speed * dt));
            lean = 20f + 14f * near;
            crouch = 0.4f + 0.3f * near;
            for (int i = 0; i < 2; i++)
                armAim[i] = C + (fwd * (3.8f * near) + right * (i == 0 ? -2f : 2f) + Vector3.up * 0.6f) * S;
            for (int i = 0; i < 2; i++) armW[i] = near;
            headBusy = true;
            headLook = at + Vector3.up * (6f * S);
            jawWant = near;
        }

        /// <summary>
        /// shake sways hands, lean, twist and roll together, so 1 gives lean 29, twist 4 and roll
        /// 2. The jaw opens from 0.5 up to 0.8 as |shake| rises to 1.
        /// </summary>
        internal void GrapplePose(Vector3 other, Vector3 handsAt, float shake)
        {
            if (!grappled) return;
            grappledAt = Time.time;
            TurnTo(other, 300f, Time.deltaTime);
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = handsAt + right * ((i == 0 ? -1.6f : 1.6f) * S)
                    + Vector3.up * (shake * 0.2f * S);
                armW[i] = 1f; fist[i] = 0.2f;
            }
            lean = 26f + shake * 3f;
            crouch = 0.7f;
            twist = shake * 4f;
            roll = shake * 2f;
            headBusy = true;
            headLook = other + Vector3.up * (2f * S);
            jawWant = 0.5f + 0.3f * Mathf.Abs(shake);
        }

        internal void GrappleMove(Vector3 delta)
        {
            // This is a forced move: the partner's drag skips the stand check in MoveBy.
            if (grappled) MoveBy(delta, true);
        }

        internal void GrappleEnd()
        {
            // Clears only the flag, twist and roll; the other pose fields stay until something
            // else sets them.
            grappled = false;
            twist = 0f; roll = 0f;
        }

        internal void Hinder(float seconds)
        {
            // Max means a short hinder never cuts a longer one short. At time 10 with nextMoveAt
            // 15, Hinder(2) leaves it at 15.
            if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }

        internal void Mend(float frac)
        {
            // Adds a share of maxHp, not of current hp, capped at maxHp. With maxHp 1000 and frac
            // 0.25, hp 900 becomes 1000, not 1150.
            if (Fighting) hp = Mathf.Min(maxHp, hp + Mathf.Clamp01(frac) * maxHp);
        }

        internal bool WrestleReady
        {
            // Stricter than GrappleReady: both arms must be intact and he must not be Drained.
            get { return Fighting && !busy && downT <= 0f && ArmOk(0) && ArmOk(1) && LegsLost == 0 && !Drained; }
        }

        internal bool Wrestled { get { return wrestled && Fighting && downT <= 0f; } }

        /// <summary>
        /// Also stamps lastWrestle, which GrappleBy does not.
        /// </summary>
        internal bool WrestleBy()
        {
            if (!Fighting || downT > 0f || !ArmOk(0) || !ArmOk(1) || LegsLost > 0 || Drained) return false;
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            lastWrestle = Time.time;
            wrestledAt = Time.time;
            StartCoroutine(Run(Wrestled_()));
            Combat.Bind(u, Combat.Kind.Wrestle);
            return true;
        }

        /// <summary>
        /// Unlike Grappled_, on exit this zeroes arm weights, lean, crouch, twist, roll and jaw and
        /// frees the head, so a wrestle leaves no pose behind.
        /// </summary>
        System.Collections.IEnumerator Wrestled_()
        {
            wrestled = true;
            headBusy = true;
            while (wrestled && Fighting && Time.time - wrestledAt < 1.2f) yield return null;
            wrestled = false;
            armW[0] = armW[1] = 0f;
            lean = crouch = twist = roll = 0f;
            jawWant = 0f;
            headBusy = false;
        }

        /// <summary>
        /// Unlike GrappleRun, the walking speed is fixed at 11 S per second and is not passed in.
        /// </summary>
        internal void WrestleRun(Vector3 at, float near, float dt)
        {
            if (!wrestled) return;
            wrestledAt = Time.time;
            TurnTo(at, 200f, dt);
            Vector3 to = at - pos; to.y = 0f;
            Vector3 f = to.sqrMagnitude > 0.0001f ? to.normalized : fwd;
            MoveBy(f * (11f * S * dt));  // he walks forward with them, slowly
            lean = 20f + 14f * near;
            crouch = 0.4f + 0.3f * near;
            for (int i = 0; i < 2; i++)
                armAim[i] = C + (fwd * (3.8f * near) + right * (i == 0 ? -2f : 2f) + Vector3.up * 0.6f) * S;
            for (int i = 0; i < 2; i++) armW[i] = near;
            headLook = at + Vector3.up * (4f * S);
            jawWant = near;
        }

        /// <summary>
        /// Mirrors GrapplePose with shake's sign flipped, the hands pressing down instead of up,
        /// and the look shifted 2 S to his left.
        /// </summary>
        internal void WrestlePose(Vector3 otherChest, Vector3 handsAt, float shake)
        {
            if (!wrestled) return;
            wrestledAt = Time.time;
            TurnTo(otherChest, 300f, Time.deltaTime);
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = handsAt + right * ((i == 0 ? -1.6f : 1.6f) * S)
                    - Vector3.up * (shake * 0.15f * S);
                armW[i] = 1f;
                fist[i] = 0.2f;
            }
            lean = 30f - shake * 3f;
            crouch = 0.8f;
            twist = -shake * 4f;
            roll = -shake * 2f;
            headBusy = true;
            headLook = otherChest + Vector3.up * (2f * S) - right * (2f * S);
            jawWant = 0.5f + 0.3f * Mathf.Abs(shake);
        }

        internal void WrestleMove(Vector3 delta)
        {
            if (wrestled) MoveBy(delta, true);
        }

        internal void WrestleEnd()
        {
            // Only the flag is cleared; Wrestled_ sees that on its next step and resets the pose.
            wrestled = false;
        }

        /// <summary>
        /// Until a pose has been set, C is not used; the centre is taken as 7 S above pos instead.
        /// </summary>
        internal Vector3 BodyCenter { get { return poseSet ? C : (pos + Vector3.up * (7f * S)); } }
        internal Vector3 GroundPos { get { return new Vector3(pos.x, groundY, pos.z); } }
        internal float Scale { get { return S; } }
        internal float Hp { get { return hp; } }
        internal float MusicMaximum { get { return maxHp; } }
        /// <summary>
        /// Both inited (set at the end of Init) and started must be true before any combat call has
        /// an effect.
        /// </summary>
        internal bool Fighting { get { return inited && started && !dying && !dead; } }
        internal bool FloorDown { get { return Fighting && downT > 0f; } }
        /// <summary>
        /// Flying alone is not enough: lift must also be over 5 S.
        /// </summary>
        internal bool Aloft { get { return Fighting && flying && lift > 5f * S; } }

        /// <summary>
        /// S comes out between 0.34 and 2.55, and maxHp is at least 100. Each build step has its
        /// own try, so a failure there only logs; the remaining steps and registration still run.
        /// </summary>
        public void Init(UnitRef unit)
        {
            u = unit;
            S = 0.85f * Mathf.Clamp(Plugin.OrScale.Value, 0.4f, 3f);
            maxHp = Mathf.Max(100f, Plugin.OrHealth.Value);
            hp = maxHp;

            try { BuildModel(); }
            catch (Exception e) { Plugin.Log.LogError("Orga's model could not be built: " + e); }
            try { BuildBoxes(); }
            catch (Exception e) { Plugin.Log.LogError("Orga's hit-shapes could not be built (weapons will pass through him): " + e); }

            try { BuildDna(); }
            catch (Exception e) { Plugin.Log.LogWarning("Orga's borrowed parts could not be built (he will fight without them): " + e.Message); }

            InitParts();
            var health = u.health;
            if (health != null)
            {
                // ByHealth is keyed by the health component's instance ID, and OnDestroy removes
                // the entry under the same key.
                ByHealth[health.GetInstanceID()] = this;
                Plugin.HookDamage(health.GetType());
            }
            pos = u.Center;
            lastPos = pos;
            groundY = Fx.Ground(pos + Vector3.up * 2f).y;
            // Facing comes from the torso's forward flattened to the ground, with world forward
            // when there is no torso. If that is near vertical, yaw keeps its value.
            Vector3 f = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            f.y = 0f;
            // Atan2(x, z) measures from +z toward +x: forward (0,0,1) gives 0 and (1,0,0) gives 90
            // degrees.
            if (f.sqrMagnitude > 1e-4f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            lastHealth = u.Health;
            inited = true;
            Plugin.Log.LogInfo("Orga set up on '" + u.go.name + "' (" + maxHp.ToString() + " health, scale " + S.ToString() + ").");
        }

        /// <summary>
        /// Removes the health mapping and destroys the model and hit-shape roots, which are
        /// separate game objects.
        /// </summary>
        void OnDestroy()
        {
            var health = u != null ? u.health : null;
            if (health != null) ByHealth.Remove(health.GetInstanceID());
            if (root != null) Object.Destroy(root.gameObject);
            if (boxRoot != null) Object.Destroy(boxRoot.gameObject);
            DestroyChunks();
        }

        /// <summary>
        /// Hides the host's own renderers and weapons but leaves the hit-shapes under boxRoot
        /// alone. It then tells each active hit-shape collider to ignore every active host and
        /// weapon collider, so they never collide with each other.
        /// </summary>
        void HideHost()
        {
            if (u.go == null) return;
            foreach (var r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                if (boxRoot != null && r.transform.IsChildOf(boxRoot)) continue;

                r.enabled = false;
            }

            // The weapons are read by reflection from the weaponHandler's rightWeapon and
            // leftWeapon fields; if either is missing, it is skipped.
            var wh = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            var gone = new List<Collider>();
            foreach (var c in u.go.GetComponentsInChildren<Collider>(true))
                if (c != null && (boxRoot == null || !c.transform.IsChildOf(boxRoot))) gone.Add(c);
            if (wh != null)
                foreach (var n in new[] { "rightWeapon", "leftWeapon" })
                {
                    var weapon = Reflect.Get(wh, n) as Component;
                    if (weapon == null) continue;
                    foreach (var r in weapon.GetComponentsInChildren<Renderer>(true))
                        if (r != null) r.enabled = false;
                    foreach (var c in weapon.GetComponentsInChildren<Collider>(true))
                        if (c != null && !gone.Contains(c)) gone.Add(c);
                }
            for (int i = 0; i < BoxN; i++)
            {
                var a = boxCol[i];
                // Disabled or inactive colliders are skipped on both sides of the pair.
                if (a == null || !a.enabled || !a.gameObject.activeInHierarchy) continue;
                for (int j = 0; j < gone.Count; j++)
                {
                    if (gone[j] == null || !gone[j].enabled || !gone[j].gameObject.activeInHierarchy) continue;
                    Physics.IgnoreCollision(a, gone[j], true);
                }
            }
        }

        /// <summary>A solid blow from an enemy landed on one of his hit-shapes.</summary>
        public void NoteHit(int part, Collision c)
        {
            // Hits slower than 4 units per second (squared speed under 16) or with no contacts are
            // ignored, as are hits from himself and from non-enemies.
            if (dead || c == null || c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return;
            var o = Game.UnitOf(c.collider);
            if (o == null || o == u || !u.IsEnemyOf(o)) return;
            // Part and time are recorded for every hit that passes, but blood is thrown at most
            // once every 0.09 seconds.
            hitPart = part;
            hitPartAt = Time.time;
            if (Time.time < boxFxT) return;

            boxFxT = Time.time + 0.09f;
            var cp = c.GetContact(0);
            Chunks.Emit(ChunkKind.Blood, cp.point, cp.normal * 4f + UnityEngine.Random.insideUnitSphere * 2f,
                OrPal.Flesh, OrPal.Tissue, 0.18f * S, 0.05f, 0.7f, 18f, 0.5f, groundY);
        }

        // ---- Whom he hunts ---------------------------------------------------------------

        static Vector3 Aim(UnitRef o) { return Behemoth.Aim(o); }
        static Vector3 Foot(UnitRef o) { return Behemoth.Foot(o); }
        static bool IsTitan(UnitRef o) { return o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f); }

        /// <summary>
        /// Runs at most every 0.2 seconds. It rebuilds foes from the live enemy units and picks the
        /// target by flat distance from their feet.
        /// </summary>
        void RefreshFoes()
        {
            if (Time.time < cacheT) return;

            cacheT = Time.time + 0.2f;
            foes.Clear();
            var all = Game.Units;
            float best = float.MaxValue;
            target = null;
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (o == null || o == u || o.unit == null || !u.IsEnemyOf(o) || o.Dead) continue;

                foes.Add(o);
                // A Giant's distance counts at 0.6, so one 50 away scores 30 and wins over a small
                // foe 40 away.
                float d = Hydra.Flat(Foot(o), pos) * (o.Giant ? 0.6f : 1f);
                if (d < best)
                {
                    best = d;
                    target = o;
                }
            }
        }

        // ---- The weapons his body can reach ----------------------------------------------

        /// <summary>Hurts a unit and pushes it by its weight.</summary>
        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            // Damage is scaled by the OrDamage setting floored at zero, so a negative setting does
            // no damage instead of healing. The hit direction is vel normalized, or straight down
            // when vel is near zero.
            if (t == null || t.unit == null || t.Dead) return;

            var from = vel.sqrMagnitude > 1e-4f ? vel.normalized : Vector3.down;
            if (dmg > 0f) t.Damage(dmg * Mathf.Max(0f, Plugin.OrDamage.Value), from, u);
            // The push is multiplied by the target's weight, and Giants are never pushed.
            if (vel.sqrMagnitude > 1e-4f && !t.Giant) t.Push(vel * Hydra.Weight(t));
        }

        /// <summary>
        /// Returns the first foe in list order within reach, not the nearest. Reach is pad + 0.45 ×
        /// size, measured from the foe's aim point.
        /// </summary>
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                var o = foes[i];
                if (o.unit == null || o.Dead) continue;

                if (skip != null && skip.Contains(o)) continue;

                if ((Aim(o) - c).magnitude < pad + 0.45f * Hydra.SizeOf(o)) return o;
            }

            return null;
        }

        /// <summary>A usable stand spot: ground his feet could be on.</summary>
        bool CanStand(Vector3 p)
        {
            // More than S off the ground, he is treated as able to stand anywhere, so airborne
            // moves skip the terrain test.
            if (lift > S) return true;

            return KaijuTerrain.Standable(p, groundY, S);
        }

        /// <summary>
        /// Counts only non-titan foes, by flat distance, with no size padding; SmallIn uses full 3D
        /// distance with padding.
        /// </summary>
        int CountIn(Vector3 c, float radius)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
                if (foes[i].unit != null && !foes[i].Dead && !IsTitan(foes[i])
                    && Hydra.Flat(foes[i].Center, c) <= radius) n++;
            return n;
        }

        void SmallIn(Vector3 c, float radius, List<UnitRef> into, int max = 64)
        {
            // into is cleared first and filled to at most max entries, 64 by default, in foes
            // order.
            into.Clear();
            for (int i = 0; i < foes.Count && into.Count < max; i++)
            {
                var o = foes[i];
                if (o.unit == null || o.Dead || IsTitan(o)) continue;

                if ((o.Center - c).magnitude <= radius + 0.4f * Hydra.SizeOf(o)) into.Add(o);
            }
        }

        // ---- Movement ---------------------------------------------------------------------

        void MoveBy(Vector3 delta, bool force = false)
        {
            // Height is never changed here: y is dropped from delta and pos.y is kept.
            delta.y = 0f;
            if (delta.sqrMagnitude < 1e-10f) return;

            var want = pos + delta;
            // Standing is tested 2 S past the destination, so he stops short of an edge instead of
            // stepping onto it. force skips the test.
            if (force || CanStand(want + delta.normalized * (2f * S))) pos = new Vector3(want.x, pos.y, want.z);
        }

        void Update()
        {
            if (!inited) return;

            // Titans.Viewer points at this unit only during Tick, and finally clears it even when
            // Tick throws. Errors are reported through WarnOnce under the key "ortick".
            Titans.Viewer = u;
            try { Tick(Time.deltaTime); }
            catch (Exception e) { Plugin.WarnOnce("ortick", "Orga error: " + e); }
            finally { Titans.Viewer = null; }
        }
    }
}
