/*
 * Turns a host unit into a giant mech with its own visual rig and kinematic sphere hit-shapes, and
 * gives other combat systems the hooks to act on it. Init clamps scale and health, builds the
 * model, bars and spheres, and registers the instance in ByHealth under the host health
 * component's instance ID so damage can be routed to it. Black holes, carriers and grapplers call
 * entry points that usually Interrupt the current action and start a coroutine through Run. Carry
 * and grapple stay alive only while the other side keeps calling the pose methods, which refresh a
 * timestamp that the coroutine checks. Nearly every hook is gated on Fighting, which turns true
 * only after both setup flags are set and stays true until dying begins.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// The mechanoid: a giant mech body built over a host unit, with its own hit-shapes,
    /// that can be carried, grappled, drained and held by a black hole.
    /// </summary>
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Set by CarryBy and GrappleBy, and cleared by the coroutines when their timeouts expire
        /// or by CarryEnd and GrappleEnd.
        /// </summary>
        private bool carried, grappled;
        /// <summary>
        /// The last time a carrier or grappler posed us. CarriedOn gives up after 1 second without
        /// a refresh, Grappled_ after 1.2 seconds.
        /// </summary>
        private float carriedAt, grappledAt;
        /// <summary>
        /// carryLift is the height of the body centre above the carrier's hold point, taken once in
        /// CarryBy so CarryPose can turn a hold height into an air offset.
        /// </summary>
        private float carryLift, zeroFor;
        private UnitRef u;
        private Transform graspT;
        private Vector3 graspLocal;
        private UnitRef graspOn;
        private float helixT;
        private int freezeUses, parries;
        private bool wiresBroken;
        private BeBeam mouthBeam;
        private bool bladesOn;
        private bool stormGuns;
        private float bladesUntil, bladesCd;
        private UltCast ultCast;
        private int ultHatch;
        private bool inited, started, dying, dead;
        private bool busy, takeRaw, groundSeen, berserk, boosted;
        private float hp, maxHp, lastHealth;
        private float nextMoveAt, hideT, cacheT, invulnUntil, deathT, downT, hurtT, boxFxT;
        private float shoveT, guardUntil;
        private float modeSince, nextStrikeAt;
        private static Mesh barQuad;
        /// <summary>
        /// The number of sphere hit-shapes. BoxRadius, BuildBoxes, HideHost and the boxRb, boxCol
        /// and BoxPart arrays are all indexed from 0 to BoxN - 1.
        /// </summary>
        private const int BoxN = 11;
        private Transform boxRoot;
        private UltBar ultBar;
        private bool thrusterAudible, wasAirborne;
        private float beastBreath, beastGallop, beastLean, beastRoll, beastTwist, beastCrouch, beastJaw, beastAirWas;
        private BeBeam blastBeam;
        private const float HipH = 5.305072f;
        private const float ThighL = 1.8308607f;
        private const float ShinL = 2.6472316f;
        private const float MetaL = 0.588f;
        private const float UpperL = 1.9982285f;
        private const float ForeL = 1.4593053f;
        private const int TailN = 14;
        private const int CurlN = 6;
        /// <summary>
        /// The part indices match the gone array used below: 0 gates the jets, 1 the tail, 2 and 3
        /// the arms, 4 and 5 the legs, and 7 the head.
        /// </summary>
        internal const int PBack = 0;
        internal const int PTail = 1;
        internal const int PArmL = 2;
        internal const int PArmR = 3;
        internal const int PLegL = 4;
        internal const int PLegR = 5;
        internal const int PChest = 6;
        internal const int PHead = 7;
        internal const int PartN = 8;
        private Transform root, pelvisT, torsoT, chestFrame, packT, headT, jawT, coreT, tipT, neckT, throatT;
        private Renderer coreRend, throatRend;
        private Tube tailTube;
        private Mesh torsoMesh, headMesh;
        private MaterialPropertyBlock mpb;
        private bool poseSet, tailInit;
        private float yaw, groundY;
        private float lean, crouch, twist, weave, roll, down, jet, curSpeed, air, flip;
        private float chestOpen, mouthOpen, bladeGlow, tailW, curlW, drill, tipOpen, quad, headReach, throatGlow;
        private bool glide;
        private bool headBusy;
        private int hideTries;
        private Vector3 tailAim, curlC, headLook;
        private float leanNow, crouchNow, twistNow, weaveNow, rollNow, downNow, jetNow, airNow, chestNow, mouthNow, tailWNow, curlWNow;
        private float sag, sagVel, swayNow, riseNow, bodySpeed, runK, stepPhase, jetFxT;
        private float jetKick;
        private float drillAng, tipOpenNow, quadNow, headReachNow, throatNow;
        private float spasmRoll, spasmYaw, spasmPitch;
        private Vector3 spasmHead;
        private Vector3 hips, chest, chestFront, mouthPos, visor, headMid, lastPos, tailAimS, curlCS;
        private bool cineHeld;
        private float cineAt, cineFxT;
        private Vector3 cineLook;
        private Vector3 pos;
        private UnitRef target;
        private const int SpineN = 8;
        private const float GrowTime = 1.4f;
        private Transform oHead, oJaw;
        private Tube oTail;
        private Transform oClub;
        private float veinT, growFxT;
        private bool spinesBuilt;
        private static Mesh oThighM, oShinM, oMetaM, oUpperM, oForeM, oPawM, oHandM, oVeinA, oVeinB, oQuillM, oHeadM, oJawM, oEyeM, oClubM;
        private float ghostT, ghostFxT;
        private float wreckT;
        private bool packOff;
        private Transform debrisRoot, packFly;
        private Vector3 packFrom, packTo, packLast;
        private UnitRef packMark;
        private float packT0;
        private string sayText;
        private int sayMood, sayShown;
        private float sayT, sayUntil;
        private bool saidMany;
        /// <summary>
        /// The static fields are shared by every mechoid instance, so they are built at most once
        /// per run.
        /// </summary>
        private static GUIStyle sayStyle;
        private float rage, rageUntil, rageCheckT, pendingSince;
        private bool raging, pendingRage, pendingBerserk, behemothAbout, bigMove, pilotMute, pilotGone;
        private float spasmT;
        private int rageStage;
        private Transform appRoot, appTorso, appNeck, appHead, appJaw;
        private float appAlpha, appWant, appJawNow, appJawWant;
        private float appRoar, appFlash, appWispT;
        private bool ultUsed, ultOn, ultCool;
        private float ultHeat, ultLookAt, ultEyeT, ultEyeFade;
        private float ultTwist, ultTwistT, ultSpasmT;
        private const float UltShare = 0.5f;
        private const float UltBefore = 0.3f;
        private MaterialPropertyBlock heatMpb;
        private bool clCold;
        private float clT, clMis, clBeam, clMouth, clBoom, clBig, clVolley, clAlarm, clSmoke, clStep, clTrail;
        private int clPod, clBeat;
        private UnitRef prey;
        private Vector3 preyAt;
        private bool clashing, beamSeen;
        private Vector3 decoy, beamFrom;
        private bool wrestled;
        private float wrestledAt;
        private MutantSkin mutantTail;
        private MutantHeadPose mutantHead;

        /// <summary>
        /// Dresses the rig transforms with the "Kiryu" rigid meshes and places the parts that hang
        /// off other parts at their rest offsets. For example, the jaw sits at its rest point minus
        /// the head's rest point, so it stays put when the head moves. Both metatarsals and all tip
        /// blades get the empty mesh, and the smooth tail tube is hidden and replaced by one cuff
        /// object per kiryuTail slot, parented to the tube's transform.
        /// </summary>
        private void BuildKiryu()
        {
            RigidModels.Apply(pelvisT, "Kiryu", "pelvis", false);
            RigidModels.Apply(torsoT, "Kiryu", "torso", false);
            RigidModels.Apply(headT, "Kiryu", "head", false);
            RigidModels.Apply(jawT, "Kiryu", "jaw", false);
            RigidModels.Apply(neckT, "Kiryu", "neck", false);
            RigidModels.Apply(packT, "Kiryu", "pack", false);
            RigidModels.Apply(coreT, "Kiryu", "core", false);
            RigidModels.Apply(tipT, "Kiryu", "tip", false);
            // The torso and head meshes are cached after Apply, so they hold the Kiryu meshes and
            // not the earlier ones.
            torsoMesh = torsoT.GetComponent<MeshFilter>().sharedMesh;
            headMesh = headT.GetComponent<MeshFilter>().sharedMesh;
            chestFrame.localPosition = Vector3.zero;
            chestFrame.localRotation = Quaternion.identity;
            coreT.localPosition = Vector3.zero;
            coreT.localRotation = Quaternion.identity;
            jawT.localPosition = KiryuRest.At("jaw") - KiryuRest.At("head");
            packT.localPosition = KiryuRest.At("pack") - KiryuRest.At("torso");
            // i = 0 is the left side ("L") and i = 1 the right ("R"). The same index picks the arm
            // and the leg on that side.
            for (int i = 0; i < 2; i++)
            {
                string s = i == 0 ? "L" : "R";
                RigidModels.Apply(upperT[i], "Kiryu", s + "upper", false);
                RigidModels.Apply(foreT[i], "Kiryu", s + "fore", false);
                RigidModels.Apply(handT[i], "Kiryu", s + "hand", false);
                RigidModels.Apply(thighT[i], "Kiryu", s + "thigh", false);
                RigidModels.Apply(shinT[i], "Kiryu", s + "shin", false);
                RigidModels.Apply(footT[i], "Kiryu", s + "foot", false);
                metaT[i].GetComponent<MeshFilter>().sharedMesh = RigidModels.Empty();
                RigidModels.Apply(podT[i], "Kiryu", s + "pod", false);
                RigidModels.Apply(doorT[i], "Kiryu", s + "door", false);
                doorT[i].localPosition = KiryuRest.At(s + "door") - KiryuRest.At("torso");
                RigidModels.Apply(bladeT[i], "Kiryu", s + "blade", false);
                bladeT[i].localPosition = Vector3.zero;
                bladeT[i].localRotation = Quaternion.identity;
                // The eyes are the only parts applied with true as the last argument, and they are
                // named "eye" + side rather than side + part.
                RigidModels.Apply(eyeT[i], "Kiryu", "eye" + s, true);
                eyeT[i].localPosition = Vector3.zero;
                eyeT[i].localRotation = Quaternion.identity;
            }
            foreach (Transform t in tipBlade)
                t.GetComponent<MeshFilter>().sharedMesh = RigidModels.Empty();

            tailTube.rend.enabled = false;
            for (int i = 0; i < kiryuTail.Length; i++)
            {
                Transform seg = new GameObject("Kiryu_tail_cuff_" + i).transform;
                seg.SetParent(tailTube.rend.transform, false);
                kiryuTail[i] = seg;
                RigidModels.Apply(seg, "Kiryu", "tail" + i, false);
            }
        }

        /// <summary>Lays the tail cuff segments along the current tail points.</summary>
        private void UpdateKiryuTail()
        {
            // The cuffs are not placed while the tail is lost or has switched to organic form.
            if (gone[1] || organic[1])
                return;
            for (int i = 0; i < kiryuTail.Length; i++)
            {
                // Spreads the cuffs over the 13 spans between tail points with a fixed ratio of
                // 13/23. For example, i = 5 gives f0 = 2.826, so the cuff starts 82.6% of the way
                // from point 2 to point 3. k is capped at 12 so k + 1 never passes point 13. For i
                // = 22, f1 is exactly 13 and the end lands on point 13.
                float f0 = i / 23f * 13f;
                float f1 = (i + 1) / 23f * 13f;
                int k0 = Mathf.Min(12, (int)f0), k1 = Mathf.Min(12, (int)f1);
                Vector3 a = Vector3.Lerp(tailPts[k0], tailPts[k0 + 1], f0 - k0);
                Vector3 d = Vector3.Lerp(tailPts[k1], tailPts[k1 + 1], f1 - k1) - a;
                Transform seg = kiryuTail[i];
                seg.position = a;
                // Very short segments keep their last rotation. A direction that is almost
                // vertical uses fwd as the up hint, because Vector3.up would make LookRotation
                // degenerate.
                if (d.sqrMagnitude > 1e-6f)
                    seg.rotation = Quaternion.LookRotation(d, Mathf.Abs(d.normalized.y) > 0.98f ? fwd : Vector3.up);
                // Only z stretches, by the ratio of the current span to the rest length of that
                // cuff, so a cuff at its rest length gets z scale 1.
                seg.localScale = new Vector3(S, S, d.magnitude / KiryuRest.TailLengths[i]);
            }
        }

        /// <summary>A black hole has caught us: struggle against it while it holds.</summary>
        internal void GravityGrip(BlackHole h)
        {
            // Ignored unless Fighting. Otherwise the current action is cut off before the struggle
            // starts.
            if (!Fighting)
                return;
            Interrupt();
            StartCoroutine(Run(GravityStruggle(h)));
        }

        /// <summary>
        /// Runs one frame at a time for as long as the hole exists, is not over, still holds this
        /// unit and we are still fighting. Each frame faces a point opposite the pull, braces the
        /// arms out to the sides and back against the pull, and creeps away from it only if the
        /// jets work.
        /// </summary>
        private System.Collections.IEnumerator GravityStruggle(BlackHole h)
        {
            float fx = 0f;
            while (h != null && !h.Over && h.Holding(u) && Fighting)
            {
                float dt = Time.deltaTime;
                float strain = Gravity.Strain(h, u);
                Vector3 pull = Gravity.Toward(h, pos);
                TurnTo(pos - pull * 20f, 160f, dt);
                jet = JetsOk ? 1f : 0f;
                // With jets, hover height eases toward 1.5*S and swings by ±0.4*S at 9 radians per
                // second. Without jets it drops to 0.
                air = JetsOk ? Mathf.Lerp(air, S * 1.5f + Mathf.Sin(Time.time * 9f) * S * 0.4f, dt * 3f) : 0f;
                // Lean grows with the hole's strain: a strain of 0.5 gives 30 degrees.
                lean = 26f + 8f * strain;
                crouch = 0.45f;
                headBusy = true;
                headLook = chest - pull * (20f * S);
                for (int i = 0; i < 2; i++)
                {
                    float side = i == 0 ? -1f : 1f;
                    armAim[i] = shoulderPos[i] + (right * (side * 3f) - pull * 2.5f + Vector3.down * 1f) * S;
                    armW[i] = 1f;
                }
                if (JetsOk)
                    MoveBy(-pull * (4f * S * dt), true);
                fx -= dt;
                // Exhaust, sparks and sound are throttled to one round every 0.05 seconds, not
                // every frame. Sparks come on about 20% of rounds and the thruster cue on about
                // 10%.
                if (fx <= 0f)
                {
                    fx = 0.05f;
                    if (JetsOk)
                        for (int k = 0; k < 2; k++)
                        {
                            Fx3D.Puff(nozzle[k], pull * (8f * S) + Vector3.down * (6f * S), 0.6f * S, 2.4f * S, 0.4f,
                                MePal.Jet, new Color(0.3f, 0.3f, 0.35f), true);
                            Fx.Line(nozzle[k], nozzle[k] + (pull * 0.6f + Vector3.down).normalized * (4f * S),
                                0.6f * S, Pal.A(MePal.Jet, 0.8f), 0.05f, true);
                        }
                    if (Random.value < 0.2f)
                        Fx3D.Sparks(chest + Random.insideUnitSphere * (2f * S), Random.onUnitSphere, 4,
                            8f, Color.white, MePal.Hazard, 0.04f);
                    if (Random.value < 0.1f)
                        Sfx.MechSound(MechCue.Thruster, chest, 0.6f);
                }
                yield return null;
            }
            // Resets jet and air when the hold ends, so the body does not stay hovering.
            jet = 0f;
            air = 0f;
        }

        /// <summary>
        /// Kills outright through the normal death path, whatever the current health. Ignored
        /// unless Fighting.
        /// </summary>
        internal void Consumed()
        {
            if (!Fighting)
                return;
            hp = 0f;
            BeginDeath();
        }

        internal void DrainEnergy(float k)
        {
            // Keeps 1 - k of each energy pool, with k clamped to 0..1. For example, k = 0.25
            // leaves 75%, and any k of 1 or more empties both pools. Unlike the other hooks, this
            // one is not gated on Fighting.
            energy *= 1f - Mathf.Clamp01(k);
            gunEnergy *= 1f - Mathf.Clamp01(k);
        }

        /// <summary>Takes a share of the current health, never below 1.</summary>
        internal void Bleed(float frac)
        {
            // For example, hp 300 with frac 0.5 becomes 150. hp 1.5 with frac 0.9 is held at 1, so
            // bleeding alone never kills.
            if (Fighting)
                hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac)));
        }

        internal Vector3 Facing { get { return fwd; } }
        internal bool Berserk { get { return berserk; } }
        /// <summary>
        /// Counts as airborne only above 4*S, so small hops and the carry lift floor of 0.5*S do
        /// not.
        /// </summary>
        internal bool Airborne { get { return Fighting && air > S * 4f; } }
        internal Transform VisualRoot { get { return root; } }
        internal bool Carried { get { return carried && Fighting; } }

        /// <summary>
        /// Refused while not fighting, while already carried, or when Combat.May denies it. An
        /// active ult is ended first. The returned bool tells the carrier whether it now owns us.
        /// </summary>
        internal bool CarryBy()
        {
            if (!Fighting || carried)
                return false;
            if (!Combat.May(u))
                return false;
            Interrupt();
            if (ultOn)
                UltDone();
            carried = true;
            carriedAt = Time.time;
            // carryLift is at least half a scale unit, even when the body centre is lower than
            // that above ground plus air.
            carryLift = Mathf.Max(S * 0.5f, BodyCenter.y - (groundY + air));
            StartCoroutine(Run(CarriedOn()));
            Combat.Bind(u, Combat.Kind.Seize);
            return true;
        }

        /// <summary>Ends the carry once the carrier has not posed us for a second.</summary>
        private System.Collections.IEnumerator CarriedOn()
        {
            while (carried && Fighting && Time.time - carriedAt < 1f)
                yield return null;
            carried = false;
        }

        /// <summary>
        /// Has to be called every frame during a carry to keep CarriedOn running. It takes x and z
        /// from the hold point and turns its height into air. For example, at.y = 12, groundY = 2
        /// and carryLift = 3 give air = 7, and hold points below the lift give 0.
        /// </summary>
        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg)
        {
            if (!carried)
                return;
            carriedAt = Time.time;
            // The terrain is set to ghost and may drop, so the body can be moved freely while it
            // is held. CarryEnd resets both.
            terrain.Ghost = true;
            terrain.AllowDrop = true;
            pos = new Vector3(at.x, pos.y, at.z);
            air = Mathf.Max(0f, at.y - groundY - carryLift);
            roll = rollDeg;
            flip = flipDeg;
            crouch = 0.6f;
            // The carrier's hands hold us; our own arms are not posed.
            for (int i = 0; i < 2; i++)
                armW[i] = 0f;
        }

        /// <summary>
        /// Clears all carry posing. If down is set and we are still fighting, knocks us along the
        /// flat throw velocity, or backward when that velocity is almost zero.
        /// </summary>
        internal void CarryEnd(Vector3 vel, bool down)
        {
            if (!carried)
                return;
            carried = false;
            terrain.Reset();
            tailInit = false;
            air = 0f;
            flip = 0f;
            roll = 0f;
            if (down && Fighting)
            {
                Vector3 flat = vel;
                flat.y = 0f;
                Knock(flat.sqrMagnitude > 1e-4f ? flat.normalized : -fwd);
            }
        }

        /// <summary>
        /// Refused while not fighting, while floored, when the attacker is missing, or when
        /// Combat.Free says we are tied up. Poise is raised to at least 0.34. A berserk body picks
        /// the rage dodge about 60% of the time and otherwise weaves.
        /// </summary>
        internal bool DodgeFrom(UnitRef a)
        {
            if (!Fighting || downT > 0f)
                return false;
            if (a == null || a.unit == null || !Combat.Free(u))
                return false;
            Interrupt();
            poise = Mathf.Max(poise, 0.34f);
            if (berserk && Random.value < 0.6f)
                StartCoroutine(Run(RageDodge(a)));
            else
                StartCoroutine(Run(Weave(a)));
            return true;
        }

        internal Vector3 FacePoint
        {
            get { return visor; }
        }

        internal bool GrappleReady
        {
            // GrappleReady refuses while busy, but GrappleBy interrupts a busy body instead. A
            // callee that skips this check can still grab a busy mech.
            get { return Fighting && !busy && downT <= 0f && LegsLost == 0; }
        }

        internal bool Grappled
        {
            get { return grappled && Fighting && downT <= 0f; }
        }

        /// <summary>
        /// Refused while not fighting, while floored, once any leg is lost, or when Combat.May
        /// denies it. On success the hold binds as a wrestle.
        /// </summary>
        internal bool GrappleBy()
        {
            if (!Fighting || downT > 0f || LegsLost > 0)
                return false;
            if (!Combat.May(u))
                return false;
            if (busy)
                Interrupt();
            grappledAt = Time.time;
            StartCoroutine(Run(Grappled_()));
            Combat.Bind(u, Combat.Kind.Wrestle);
            return true;
        }

        /// <summary>
        /// Keeps grappled set until GrappleEnd clears it, fighting stops, or 1.2 seconds pass with
        /// no GrappleRun or GrapplePose call.
        /// </summary>
        private System.Collections.IEnumerator Grappled_()
        {
            grappled = true;
            while (grappled && Fighting && Time.time - grappledAt < 1.2f)
                yield return null;
            grappled = false;
        }

        /// <summary>
        /// Each call refreshes the grapple timeout and drags us toward the rival.
        /// </summary>
        internal void GrappleRun(Vector3 at, float speed, float near, float dt)
        {
            if (!grappled)
                return;
            grappledAt = Time.time;
            DrawnToward(at, speed, near, dt);
        }

        // Turned and moved toward a rival that closes in, arms reaching as near (0..1) grows.
        private void DrawnToward(Vector3 at, float speed, float near, float dt)
        {
            // Turns faster here than in the struggle (220 against 160), and the move direction is
            // flattened. When the rival is almost directly above, the body falls back to moving
            // along its facing.
            TurnTo(at, 220f, dt);
            Vector3 toward = at - pos;
            toward.y = 0f;
            Vector3 dir = toward.sqrMagnitude > 1e-4f ? toward.normalized : fwd;
            MoveBy(dir * (speed * dt), false);
            // near scales the pose. For example, near = 0.5 gives 20 degrees of lean and 0.45
            // crouch, and the hands reach 1.7*S forward of the chest.
            lean = 14f + 12f * near;
            crouch = 0.3f + 0.3f * near;
            for (int i = 0; i < 2; i++)
            {
                armAim[i] = chest + (fwd * (3.4f * near) + right * (i == 0 ? -1.7f : 1.7f) + Vector3.up * 0.6f) * S;
                // A lost arm gets weight 0, so it is left unposed.
                armW[i] = ArmOk(i) ? near : 0f;
            }
            headBusy = true;
            headLook = at + Vector3.up * (6f * S);
        }

        /// <summary>
        /// Holds the clinch: the hands straddle handsAt 1.3*S to each side and shake vertically,
        /// and shake also drives twist, roll and lean. The jaw opens only when berserk.
        /// </summary>
        internal void GrapplePose(Vector3 other, Vector3 handsAt, float shake)
        {
            if (!grappled)
                return;
            grappledAt = Time.time;
            TurnTo(other, 300f, Time.deltaTime);
            for (int i = 0; i < 2; i++)
                if (ArmOk(i))
                {
                    armAim[i] = handsAt + right * ((i == 0 ? -1.3f : 1.3f) * S) + Vector3.up * (shake * 0.2f * S);
                    armW[i] = 1f;
                }
            lean = 22f + shake * 2.5f;
            crouch = 0.6f;
            twist = shake * 4f;
            roll = shake * 1.5f;
            headBusy = true;
            headLook = other + Vector3.up * (2f * S);
            mouthOpen = berserk ? 0.55f + 0.2f * Mathf.Abs(shake) : 0f;
        }

        /// <summary>
        /// Moves are ignored unless a grapple is active, so a late call after the release does
        /// nothing.
        /// </summary>
        internal void GrappleMove(Vector3 delta)
        {
            if (grappled)
                MoveBy(delta, false);
        }

        /// <summary>
        /// Clearing grappled here lets Grappled_ exit on its next frame. Twist and roll are zeroed
        /// so the clinch shake does not carry over.
        /// </summary>
        internal void GrappleEnd()
        {
            grappled = false;
            twist = 0f;
            roll = 0f;
        }

        internal void Hinder(float seconds)
        {
            // Only pushes the next-move time later and never shortens a longer hinder already in
            // place.
            if (Fighting)
                nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }

        internal Vector3 BodyCenter
        {
            get
            {
                // Before the first pose has set chest, the centre is estimated at 5.5*S above pos.
                if (!poseSet)
                    return pos + Vector3.up * (5.5f * S);
                return chest;
            }
        }

        internal Vector3 GroundPos { get { return new Vector3(pos.x, groundY, pos.z); } }
        internal float Scale { get { return S; } }
        internal float MusicMaximum { get { return maxHp; } }
        internal float Hp { get { return hp; } }
        internal bool Fighting { get { return inited && started && !dying && !dead; } }
        internal bool FloorDown { get { return Fighting && downT > 0f; } }

        /// <summary>
        /// The jets need both the back part and an attached pack.
        /// </summary>
        private bool JetsOk { get { return !gone[0] && !packOff; } }
        private bool TailOk { get { return !gone[1]; } }
        private bool HeadOk { get { return !gone[7]; } }
        private bool ArmOk(int i) { return !gone[2 + i]; }
        private bool LegOk(int i) { return !gone[4 + i]; }
        private bool AnyArm { get { return ArmOk(0) || ArmOk(1); } }

        public void Init(UnitRef unit)
        {
            u = unit;
            // Scale is clamped to 0.4–3 and health is raised to at least 100, whatever the
            // configured values.
            S = Mathf.Clamp(Plugin.MeScale.Value, 0.4f, 3f);
            maxHp = Mathf.Max(100f, Plugin.MeHealth.Value);
            hp = maxHp;
            // Parts are set up before anything is built. The model and bars are built in one try
            // and the hit-shapes in a separate one, so a failed model still leaves working
            // hit-shapes.
            InitParts();
            try
            {
                BuildModel();
                BuildBars();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("The mechanoid's model could not be built: " + e);
            }
            try
            {
                BuildBoxes();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("The mechanoid's hit-shapes could not be built (weapons will pass through it): " + e);
            }
            // Registering by the health component's instance ID and hooking that health type lets
            // damage to the host be routed to this instance. OnDestroy removes the entry.
            Component health = u.health;
            if (health != null)
            {
                ByHealth[health.GetInstanceID()] = this;
                Plugin.HookDamage(health.GetType());
            }
            Vector3 center = u.Center;
            pos = center;
            lastPos = pos;
            groundY = Fx.Ground(center + Vector3.up * 2f).y;
            Vector3 face = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            face.y = 0f;
            // Yaw comes from the torso's flattened forward vector, for example (1, 0, 0) gives 90
            // degrees. A torso pointing straight up or down keeps the previous yaw.
            if (face.sqrMagnitude > 1e-4f)
                yaw = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            for (int i = 0; i < 2; i++)
                podAim[i] = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The host's health is recorded here, and inited is set last, so Fighting cannot turn
            // true before setup has finished.
            lastHealth = u.Health;
            inited = true;
            Plugin.Log.LogInfo("Mechanoid set up on '" + u.go.name + "' (" + maxHp + " health, scale " + S + ").");
        }

        private void OnDestroy()
        {
            // The rig, hit-shape, debris, pack and apparition roots are destroyed one by one.
            // boxRoot is parented to the host object, not to us, so it would otherwise outlive
            // this component.
            ReleaseMutantMeshes();
            Component health = u != null ? u.health : null;
            if (health != null)
                ByHealth.Remove(health.GetInstanceID());
            if (root != null)
                Destroy(root.gameObject);
            if (boxRoot != null)
                Destroy(boxRoot.gameObject);
            if (debrisRoot != null)
                Destroy(debrisRoot.gameObject);
            if (packFly != null)
                Destroy(packFly.gameObject);
            if (appRoot != null)
                Destroy(appRoot.gameObject);
        }

        /// <summary>
        /// Hides the host's own renderers and weapons, and keeps our hit-shapes from colliding
        /// with the host's colliders.
        /// </summary>
        private void HideHost()
        {
            if (u.go == null)
                return;
            // Only renderers that are enabled now are turned off, and hit-shape renderers are left
            // alone.
            foreach (Renderer r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled)
                    continue;
                if (boxRoot == null || !r.transform.IsChildOf(boxRoot))
                    r.enabled = false;
            }
            // The weapon handler is reached by reflection on the host data. Each weapon's
            // renderers are hidden and its colliders are added to the ignore list without
            // duplicates.
            object weapons = u.data != null ? Reflect.Get(u.data, new string[] { "weaponHandler" }) : null;
            List<Collider> hostCols = new List<Collider>();
            foreach (Collider c in u.go.GetComponentsInChildren<Collider>(true))
            {
                if (c != null && (boxRoot == null || !c.transform.IsChildOf(boxRoot)))
                    hostCols.Add(c);
            }
            if (weapons != null)
            {
                foreach (string side in new string[] { "rightWeapon", "leftWeapon" })
                {
                    Component weapon = Reflect.Get(weapons, new string[] { side }) as Component;
                    if (weapon == null)
                        continue;
                    foreach (Renderer r in weapon.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled)
                            r.enabled = false;
                    foreach (Collider c in weapon.GetComponentsInChildren<Collider>(true))
                        if (c != null && !hostCols.Contains(c))
                            hostCols.Add(c);
                }
            }
            // Pairs every active hit-shape with every active host collider. Colliders that are
            // inactive or disabled at this moment are skipped and keep colliding later.
            for (int i = 0; i < BoxN; i++)
            {
                SphereCollider box = boxCol[i];
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy)
                    continue;
                for (int k = 0; k < hostCols.Count; k++)
                {
                    Collider c = hostCols[k];
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(box, c, true);
                }
            }
        }

        /// <summary>
        /// Radii by index, in world units at scale S: 0 is 0.9, 1–2 are 1.9, 3 is 1.3, 4–5 are 0.8,
        /// 6–7 are 0.7, 8–9 are 0.8, and 10 is 0.6. For example, with S = 1.5, index 1 has a radius
        /// of 2.85.
        /// </summary>
        private float BoxRadius(int i)
        {
            if (i == 0)
                return 0.9f * S;
            if (i < 3)
                return 1.9f * S;
            if (i == 3)
                return 1.3f * S;
            if (i < 6)
                return 0.8f * S;
            if (i < 8)
                return 0.7f * S;
            if (i < 10)
                return 0.8f * S;
            return 0.6f * S;
        }

        /// <summary>The kinematic sphere hit-shapes that stand in for the body under the host.</summary>
        private void BuildBoxes()
        {
            // Nothing is built without a host object, and the box arrays then stay empty.
            if (u == null || u.go == null)
                return;
            GameObject holder = new GameObject("TAE_MechanoidBody");
            boxRoot = holder.transform;
            boxRoot.SetParent(u.go.transform, false);
            Vector3 ls = boxRoot.lossyScale;
            // Unity scales a sphere radius by the largest absolute axis of the lossy scale, so the
            // radius is divided by that axis. For example, a host scale of 2 with S = 1 gives a
            // local radius of 0.95 for box 1, which is 1.9 in the world. The 0.01 floor avoids
            // dividing by zero.
            float scale = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z))));
            // The shapes copy the layer of the host's main part, or of the host object itself, so
            // they take part in the same physics layer rules as the host.
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 center = u.Center;
            for (int i = 0; i < BoxN; i++)
            {
                GameObject part = new GameObject("part" + i) { layer = layer };
                part.transform.SetParent(boxRoot, false);
                part.transform.position = center;
                // Kinematic bodies without gravity are moved only by code and are not pushed
                // around by physics.
                Rigidbody rb = part.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                SphereCollider col = part.AddComponent<SphereCollider>();
                col.radius = BoxRadius(i) / scale;
                // Each sphere carries a HyBox that points back to this mechanoid and to its body
                // part, taken from BoxPart at the same index.
                HyBox hb = part.AddComponent<HyBox>();
                hb.owner = this;
                hb.part = BoxPart[i];
                boxRb[i] = rb;
                boxCol[i] = col;
            }
        }
    }
}
