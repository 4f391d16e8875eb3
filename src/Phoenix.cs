/*
 * Runs a giant flying creature inside a host unit. Init builds a procedural rig with a skinned
 * model laid over it, health bars, and nine sphere hit-shapes under the host, and registers the
 * host's health component. Coroutines and outside calls such as GravityGrip, CarryPose and the
 * hydra duel write shared pose targets like pitch, bank, wingOpen and flapRate every frame;
 * UpdateRodan then lays the skin over the rig. Most entry points check Fighting first, which needs
 * both inited and started and neither dying nor dead. A seizure runs in order: CarryBy binds her
 * through Combat, CarryPose keeps the hold alive, and CarryEnd either knocks her down or stands
 * her up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        #region State
        /// <summary>
        /// A carry starts in CarryBy and ends in CarryEnd or when CarriedOn times out; each
        /// CarryPose refreshes carriedAt, so the hold lasts as long as poses keep arriving less
        /// than a second apart.
        /// </summary>
        private bool carried;
        private float carriedAt;
        private bool inDuel;
        private float zeroFor;
        private UnitRef u;
        /// <summary>
        /// Fighting reads inited, started, dying and dead; crashing makes CarryBy refuse and drives
        /// FloorDown.
        /// </summary>
        private bool inited, started, dying, dead, busy, takeRaw, groundSeen, crashing;
        /// <summary>
        /// Bleed keeps hp at 1 or more and Mend caps it at maxHp; Hinder can only move nextMoveAt
        /// later.
        /// </summary>
        private float hp, maxHp, lastHealth, nextMoveAt;
        /// <summary>
        /// While downT is above zero, DodgeFrom refuses.
        /// </summary>
        private float hideT, cacheT, invulnUntil, deathT, downT, hurtT, boxFxT;
        private float airSpeed, modeSince, landAt, glideT, draftT, nextStrikeAt;
        private int hideTries;
        private Vector3 pos, home, preyAt;
        private UnitRef target, prey;

        private static Mesh barQuad;
        private Renderer barBg, barFill, barPoise;
        /// <summary>
        /// Nine hit spheres; BoxRadius maps each index to its radius.
        /// </summary>
        private const int BoxN = 9;
        private Transform boxRoot;
        private UltBar ultBar;

        private const int TrunkN = 6;
        private const int NeckN = 6;
        private const int PrimN = 10;
        private const int SecN = 8;
        private const int TerN = 4;
        private const int WingF = 22;
        private const int TailF = 7;

        private Transform root, headT, jawT;
        private Tube trunkTube, neckTube;
        private PhFeathers tailMesh;
        private Mesh headMesh;
        private MaterialPropertyBlock mpb;
        private bool poseSet;

        /// <summary>
        /// Pose targets: the carry, duel and gravity code overwrite these every frame they run.
        /// </summary>
        private float yaw, groundY, alt, pitch, bank, barrel, flip, crouch, limp;
        private float wingOpen, flapRate, wingSweep, tailLift, beakWant, glow;
        private Vector3 headAim, headLook;
        private bool headBusy;
        private bool aloft;

        /// <summary>
        /// Init copies pitch and tailLift into pitchNow and tailLiftNow so the first frame starts
        /// from the standing pose; RodanWing reads openNow to fold or open the wings.
        /// </summary>
        private float pitchNow, bankNow, crouchNow, limpNow, openNow, ampNow, sweepNow, spreadNow;
        private float tailLiftNow, beak, glowNow, tuckNow, airNow, flapPhase, glowFxT, walkSpeed;
        private Vector3 C, headPos, lastPos;
        private bool downBeat;
        private float walkRollS, walkBobS, walkTwistS, walkLeanS, headBobS;
        private float cometT, perchAng;
        private bool ultUsed;
        private SkinGlow diveGlow;

        private Vector3 vfxLastC;
        private float vfxSpeed, vfxWakeT;
        private bool vfxFast, vfxSet;

        private bool evading, beamSeen, beamDodged, passSet;
        private float evadeSince;
        private Vector3 decoy, beamFrom;
        private UnitRef beamWho;

        /// <summary>
        /// StandH times S is the standing altitude: Stand sets it, and CarryPose and
        /// GravityStruggle never let alt drop below it.
        /// </summary>
        private const float StandH = 3.1788f;
        private const float UpperL = 3.1203f;
        private const float ForeL = 4.3954f;
        private const float HandL = 7.2672f;
        private const float ThighL = 0.8657f;
        private const float ShankL = 1.6113f;
        private const float RdFootF = -0.9053f;
        private const float RdLegK = 0.6351f;
        private const float RdNeckF = 2.6526f;
        private const float RdNeckU = -0.1883f;
        private const float RdHeadF = 1.349f;
        private const float RdHeadU = 0.2741f;
        private const float RdHeadBack = 0.3506f;
        private const float RdNeckK = 0.5064f;
        private const float RdBeakLen = 1.4765f;
        /// <summary>
        /// Tail points start RdTailFrom*S behind the body centre and spread back over a further
        /// RdTailLen*S.
        /// </summary>
        private const float RdTailFrom = 3.1158f;
        private const float RdTailLen = 2.9198f;
        #endregion

        #region Rodan's flesh
        // The skinned model laid over the procedural rig.
        private ModelSkin rodanSkin;

        /// <summary>
        /// Only the skinned model stays visible, because every renderer under root is switched off
        /// first; then the jaw and both eyes are placed.
        /// </summary>
        private void BuildRodan()
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>()) r.enabled = false;
            rodanSkin = new ModelSkin("Rodan", root);

            jawT.localPosition = RdJawAt;

            // Each eye blinks on its own schedule, offset from now.
            for (int SIDE = 0; SIDE < 2; SIDE++)
            {
                // Eye 0 gets the negated x, so the two eyes mirror each other across the head.
                eyeT[SIDE].localPosition = new Vector3(SIDE == 0 ? -RdEyeAt.x : RdEyeAt.x, RdEyeAt.y, RdEyeAt.z);
                // rodanBlinkAt holds offsets until this line, and adding Time.time turns them into
                // the absolute times UpdateRodan checks; a second call would add the time again.
                rodanBlinkAt[SIDE] += Time.time;
            }
        }

        // A wing from its own fixing: four hand-fixed points the skin follows
        // whether the wings hang slackly folded or held open to the flow.
        private void RodanWing(string SIDE, float SG)
        {
            // openNow 1 gives fold 0, so the wing normals point up along bodyUp; openNow 0 gives
            // fold 1, so they lie along the body's side.
            float fold = 1f - Mathf.Clamp01(openNow);
            for (int k = 0; k < 4; k++)
            {
                // Four points have only three spans between them, so point 3 reuses the span from
                // point 2 to point 3 (k=3 gives at=2).
                int at = Mathf.Min(k, 2);
                Vector3 span = rodanWing[at + 1] - rodanWing[at];
                // A zero-length span falls back to this wing's side direction, so LookRotation
                // still gets a forward vector.
                if (span.sqrMagnitude < 1e-8f) span = bodyRight * SG;
                // When folded, point 1 turns its normal toward +SG and the other points turn
                // toward -SG.
                Vector3 nm = Vector3.Slerp(bodyUp, bodyRight * (k == 1 ? SG : -SG), fold);
                // LookRotation needs an up that is not parallel to forward; a near-parallel normal
                // is swapped for bodyUp.
                if (Vector3.Cross(span, nm).sqrMagnitude < 1e-6f) nm = bodyUp;
                // Bone names are built as side plus "Wing" plus index, for example "LeftWing2".
                rodanSkin.Pose(SIDE + "Wing" + k, rodanWing[k],
                    Quaternion.LookRotation(span, nm), Vector3.one * S);
            }
        }

        private void UpdateRodan(float dt)
        {
            // Does nothing until BuildRodan has made the skin.
            if (rodanSkin == null) return;
            // His flesh off this frame's rig: torso down the trunk, long limbs
            // between their joints, wings from their hand-fixed points.
            rodanSkin.Path("body", PrimN, trunkPts, bodyUp, S);
            rodanSkin.Path("neck", 13, neckPts, bodyUp, S);
            rodanSkin.Copy("head", headT, S, false);
            rodanSkin.Copy("jaw", jawT, S, false);
            // The long tail trails back from the body centre, lifted by the tail angle.
            for (int k = 0; k < TerN; k++)
            {
                // With TerN at 4, a takes the values 0, 1/3, 2/3 and 1. The last point sits
                // (RdTailFrom+RdTailLen)*S, about 6.04*S, behind the centre; with tailLiftNow at
                // 30° it is raised (0.1+0.5*1*2)*S = 1.1*S.
                float a = k / (TerN - 1f);
                rodanTail[k] = C - bodyFwd * ((RdTailFrom + a * RdTailLen) * S) +
                    bodyUp * ((0.1f + Mathf.Sin(tailLiftNow * Mathf.Deg2Rad) * a * 2f) * S);
            }
            rodanSkin.Path("tail", TerN, rodanTail, bodyUp, S);
            for (int s = 0; s < 2; s++)
            {
                string sn = s == 0 ? "Left" : "Right";
                // legT holds two entries per side (thigh, then shin) and armT holds three per
                // side, so side s starts at s*2 and s*3.
                rodanSkin.Copy(sn + "Thigh", legT[s * 2], S, true);
                rodanSkin.Copy(sn + "Shin", legT[s * 2 + 1], S, true);
                rodanSkin.Copy(sn + "Foot", footT[s], S, false);
                // The single rodanWing array is refilled for each side before RodanWing reads it,
                // so both wings share one buffer.
                rodanWing[0] = armT[s * 3].position;
                rodanWing[1] = elbow[s];
                rodanWing[2] = wrist[s];
                rodanWing[3] = wingTip[s];
                RodanWing(sn, s == 0 ? -1f : 1f);
                // The eyes close on their own clock whatever the pose.
                float t = Time.time;
                // Once the scheduled time passes, a blink starts and the next one is set 2.8 to
                // 7.2 seconds ahead.
                if (t >= rodanBlinkAt[s])
                {
                    rodanBlinkStart[s] = t;
                    rodanBlinkAt[s] = t + 2.8f + (float)rodanEyeRandom.NextDouble() * 4.4f;
                }
                float e = t - rodanBlinkStart[s];
                // k2 is how open the eye is: over a 0.21 s blink it runs from 1 down to 0 at 0.105
                // s and back up to 1. At e=0.05 it is |0.476-1| ≈ 0.52.
                float k2 = e < 0 || e >= 0.21f ? 1f :
                    Mathf.Abs(e / 0.105f - 1f);
                // While dying or dead the eyes stay nearly shut, and the Max below never lets them
                // go fully to zero.
                if (dead || dying) k2 = 0.015f;
                rodanSkin.Relative(sn + "Eye", "head", Mathf.Max(0.015f, k2));
            }
            // Bounds are centred on the body with a 65*S extent.
            rodanSkin.Bounds(C, 65f * S);
            // Glow starts at 1.6 and rises by 1.4 for each unit of glowNow.
            rodanSkin.Glow(1.6f + glowNow * 1.4f);
        }
        #endregion

        #region Sky scene work
        private bool skyHeld = false;
        private bool staged = false;
        private float skyAt = 0f;

        // A black hole has her: she beats against the pull until it lets go.
        internal void GravityGrip(BlackHole h)
        {
            // Ignored unless she is Fighting; Interrupt runs before the struggle coroutine starts.
            if (!Fighting) return;
            Interrupt();
            StartCoroutine(Run(GravityStruggle(h)));
        }

        private IEnumerator GravityStruggle(BlackHole h)
        {
            aloft = true;
            float fxT = 0f;
            // The loop ends when the hole is gone, is over, stops holding her, or she stops
            // fighting; nothing runs after it.
            while (h != null && !h.Over && h.Holding(u) && Fighting)
            {
                float dt = Time.deltaTime;
                float strain = Gravity.Strain(h, u);
                Vector3 pull = Gravity.Toward(h, pos);
                // She turns to face away from the pull, toward pos - pull*30.
                TurnTo(pos - pull * 30f, 260f, dt);
                aloft = true;
                // The target is never below the current alt, so this only climbs toward at least
                // StandH*S+10*S, at 18*S per second.
                alt = Mathf.MoveTowards(alt, Mathf.Max(StandH * S + 10f * S, alt), 18f * S * dt);
                // She is pushed against the pull at 18*S per second when strain is 0 and 10*S per
                // second when strain is 1.
                pos -= pull * (Mathf.Lerp(18f, 10f, strain) * S * dt);
                pitch = 55f;
                bank = Mathf.Sin(Time.time * 4f) * 18f * strain;
                flapRate = Mathf.Lerp(4f, 6f, strain);
                flapAmp = 62f;
                wingOpen = 1f;
                beakWant = 0.5f + 0.5f * strain;
                fxT -= dt;
                if (fxT <= 0f)
                {
                    // Streaks spawn every 0.04 s instead of every frame, and about one in twenty
                    // of those also cues a roar.
                    fxT = 0.04f;
                    Vector3 c = C;
                    Fx.Line(c, c + pull * (UnityEngine.Random.Range(8f, 18f) * S) + UnityEngine.Random.insideUnitSphere * (2f * S),
                        0.12f * S, Pal.A(Color.white, 0.5f), 0.12f, true);
                    if (UnityEngine.Random.value < 0.05f) Sfx.Cue(KaijuCue.RodanRoar, c, 0.6f);
                }
                yield return null;
            }
        }

        // Swallowed whole: she dies on the spot.
        internal void Consumed()
        {
            if (!Fighting) return;
            // Setting hp to zero before BeginDeath means nothing else leaves health behind.
            hp = 0f;
            BeginDeath();
        }

        // Loses a fraction of her current health, never below 1.
        internal void Bleed(float frac)
        {
            // Example: hp 400 with frac 0.25 becomes 300; frac 1 leaves 1, so Bleed alone never
            // kills.
            if (Fighting) hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac)));
        }

        internal Vector3 Facing => fwd;
        internal Transform VisualRoot => root;
        #endregion

        #region Seizures
        // ---- carrying -------------------------------------------------------

        internal bool Carried => carried && Fighting;

        internal bool CarryBy()
        {
            // Returns false when she is not fighting, already carried or crashing, or when
            // Combat.May refuses; true only when the hold has begun.
            if (!Fighting || carried || crashing) return false;
            if (!Combat.May(u)) return false;
            Interrupt();
            aloft = false;
            carried = true;
            carriedAt = Time.time;
            // The wings cup in and the body hangs limp while held.
            StartCoroutine(Run(CarriedOn()));
            // The Seize binding is made after CarriedOn has been started.
            Combat.Bind(u, Combat.Kind.Seize);
            return true;
        }

        private IEnumerator CarriedOn()
        {
            // Each CarryPose resets carriedAt, so this loop runs until the carrier goes a full
            // second without posing her or the carry ends.
            while (carried && Fighting && Time.time - carriedAt < 1f)
            {
                limp = 1f; wingOpen = 0.5f; flapRate = 0f;
                yield return null;
            }
            // Still carried here means the hold timed out instead of ending through CarryEnd, so
            // this branch does the same terrain, flip and bank reset.
            if (carried)
            {
                terrain.Reset();
                flip = 0f;
                bank = 0f;
            }
            carried = false;
        }

        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg)
        {
            if (!carried) return;
            carriedAt = Time.time;   // lifted STAYS lifted until the hand lets go
            // The terrain must not hold her up while she is carried.
            terrain.Ghost = true;
            terrain.AllowDrop = true;
            // Only x and z follow the hand; her height is stored as alt above groundY, kept at
            // StandH*S or more.
            pos = new Vector3(at.x, pos.y, at.z);
            alt = Mathf.Max(StandH * S, at.y - groundY);
            bank = rollDeg;
            flip = flipDeg;
            limp = 1f;
        }

        internal void CarryEnd(Vector3 vel, bool down)
        {
            if (!carried) return;
            carried = false;
            terrain.Reset();
            flip = 0f;
            bank = 0f;
            // A drop knocks her along the flattened throw velocity; if that is nearly zero
            // (squared under 0.0001) she is knocked back along -fwd. Otherwise Stand restores the
            // standing pose.
            if (down && Fighting)
            {
                Vector3 fl = vel; fl.y = 0f;
                Knock(fl.sqrMagnitude > 0.0001f ? fl.normalized : -fwd);
            }
            else Stand();
        }

        // ---- dodging --------------------------------------------------------

        // Her dodge sells the reaction with motion: a short sideways hop, or a
        // weave.
        internal bool DodgeFrom(UnitRef a)
        {
            // Refuses while she is downed, when there is no attacker unit, or when Combat.Free
            // says she is tied up.
            if (!Fighting || downT > 0f || a == null || a.unit == null) return false;
            if (!Combat.Free(u)) return false;
            Interrupt();
            // About 60% of dodges are hops and the rest are weaves.
            if (UnityEngine.Random.value < 0.6f) StartCoroutine(Run(HopDodge(a)));
            else StartCoroutine(Run(Weave(a)));
            return true;
        }
        #endregion

        #region Sky combat
        // Is this unit up in the air right now?
        private bool Flying(UnitRef o)
        {
            // Creatures with their own Aloft flag answer first, checked in this order.
            if (o == null || o.unit == null || o.Dead) return false;
            if (o.hydra != null) return o.hydra.Aloft;
            if (o.phoenix != null) return o.phoenix.Aloft;
            if (o.orga != null) return o.orga.Aloft;
            if (o.mothra != null) return o.mothra.Aloft;
            if (o.sgod != null) return o.sgod.Aloft;
            if (o.bio != null) return o.bio.Aloft;
            if (o.ext != null) return o.ext.Aloft;
            // Any other giant counts as grounded; the rest are judged by
            // height above the ground and not falling fast.
            if (o.Giant) return false;
            // With S at 1, a unit counts as flying if it is more than 6 units above groundY and
            // its first rig is not falling faster than 6 per second; having no rigs counts as not
            // falling.
            return Aim(o).y > groundY + 6f * S && (o.rigs == null || o.rigs.Length == 0 ||
                o.rigs[0] == null || o.rigs[0].velocity.y > -6f);
        }

        // A free, airborne hydra near enough to duel, if any.
        private UnitRef DuelHydra()
        {
            // Duels can start at most once every 45 s after lastDuel, and only while she is aloft;
            // the first qualifying foe in list order within 60*S wins.
            if (!aloft || Time.time - lastDuel < 45f) return null;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                if (o.hydra == null || o.unit == null || o.Dead || !o.hydra.Aloft) continue;
                if (!o.hydra.Free) continue;
                if ((Aim(o) - Centre).magnitude < 60f * S) return o;
            }
            return null;
        }

        // A jagged beam from a to b, plus a thicker soft core.
        private static void Bolt(Vector3 a, Vector3 b, float w, float life)
        {
            Vector3 dv = b - a;
            float len = dv.magnitude;
            // Beams shorter than 0.01 draw nothing.
            if (len < 0.01f) return;
            // side is perpendicular to both the beam and world up; a vertical beam falls back to
            // world right.
            Vector3 side = Vector3.Cross(dv, Vector3.up);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            side.Normalize();
            Vector3 dir = Vector3.Cross(dv / len, side);
            // One segment per 3 units, clamped to 4–16: length 30 gives 10, length 6 gives 4,
            // length 90 gives 16.
            int n = Mathf.Clamp((int)(len / 3f), 4, 16);
            Vector3 from = a;
            for (int i = 1; i <= n; i++)
            {
                Vector3 to = Vector3.Lerp(a, b, (float)i / n);
                // Interior joints jitter up to 4% of the length along both perpendicular axes; the
                // last joint is left exact so the bolt lands on b.
                if (i < n) to += (side * UnityEngine.Random.Range(-1f, 1f) + dir * UnityEngine.Random.Range(-1f, 1f)) * (len * 0.04f);
                Fx.Line(from, to, w, Pal.A(HyPal.Bolt, 0.9f), life, true);
                Fx.Line(from, to, w * 0.4f, HyPal.BoltCore, life, true);
                from = to;
            }
        }
        #endregion

        #region My own helpers
        // The compass bearing between two points, flattened.
        private static float YawTo(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from; d.y = 0f;
            // Bearing 0 is +z and 90 is +x; points that are almost stacked give 0.
            return d.sqrMagnitude > 1e-4f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : 0f;
        }

        // Moves her centre to p, turning, banking and pitching into the
        // velocity that move implies.
        private void FlyThrough(Vector3 p, float dt)
        {
            // The velocity comes from the move divided by dt; the 1e-4 floor keeps a zero dt from
            // dividing by zero.
            Vector3 v = (p - Centre) / Mathf.Max(1e-4f, dt);
            Vector3 hv = new Vector3(v.x, 0f, v.z);
            // Heading, bank and pitch change only above 1 unit per second of horizontal speed, so
            // hovering keeps the last heading.
            if (hv.sqrMagnitude > 1f)
            {
                float yw = Mathf.Atan2(hv.x, hv.z) * Mathf.Rad2Deg;
                float dyw = Mathf.DeltaAngle(yaw, yw);
                yaw = yw;
                // Bank follows turn rate: turning 10° in 0.05 s is 200° per second, times 0.25
                // gives 50°, clamped to ±70 and eased in at 1-exp(-8dt).
                bank = Mathf.Lerp(bank, Mathf.Clamp(dyw / Mathf.Max(1e-4f, dt) * 0.25f, -70f, 70f), 1f - Mathf.Exp(-8f * dt));
                // Pitch is the climb angle of the velocity, clamped to ±60°.
                pitch = Mathf.Clamp(Mathf.Atan2(v.y, hv.magnitude) * Mathf.Rad2Deg, -60f, 60f);
            }
            airSpeed = v.magnitude;
            SetCentre(p);
        }

        // Poses the hydra in the sky, its chest at chestAt and facing faceAt.
        private void HyFly(Hydra hy, Vector3 chestAt, Vector3 faceAt, float roll, float pitchDeg, float flap, float spread)
        {
            hy.SkyPose(chestAt, YawTo(chestAt, faceAt), roll, pitchDeg, flap, spread);
        }

        private bool Alive(Hydra hy) => hy != null && hy.Fighting && Fighting;

        private void End(Hydra hy)
        {
            // Clears the duel flag and releases the hydra from the sky pose.
            inDuel = false;
            if (hy != null) hy.SkyRelease();
        }

        // ---- the locked struggle --------------------------------------------
        // Both bodies circle a shared midpoint; the hydra's heads grapple her
        // while she strikes back with beak and claws on a steady beat.
        private void Locked(Hydra hy, Vector3 mid, float ang, float tt, ref float strikeT, ref int strike, float dtt)
        {
            // out_ is a unit vector at ang around the vertical: she sits 2.6*S out, the hydra
            // 2.6*S the other way, 5.2*S apart, and she bobs 0.6*S.
            Vector3 out_ = Quaternion.Euler(0f, ang, 0f) * Vector3.forward;
            Vector3 ours = mid + out_ * (2.6f * S) + Vector3.up * (0.6f * S * Mathf.Sin(tt * 7f));
            Vector3 theirs = mid - out_ * (2.6f * S);
            SetCentre(ours); yaw = YawTo(ours, theirs);
            pitch = 40 + 10 * Mathf.Sin(tt * 6f);
            bank = 18 * Mathf.Sin(tt * 4.4f);
            Flap(2.9f, 52f);
            wingAdd[0] = 16 * Mathf.Sin(tt * 13f); wingAdd[1] = -16 * Mathf.Sin(tt * 11f);
            tuck = 0;
            Vector3 chest = hy.Chest;
            for (int i = 0; i < 2; i++)
            {
                // Each foot aims at the hydra's chest, pulled 0.6*S toward her and spread 0.9*S to
                // either side.
                footAim[i] = chest + (ours - theirs).normalized * (0.6f * S) + Vector3.Cross(Vector3.up, out_) * ((i == 0 ? -0.9f : 0.9f) * S);
                footW[i] = 1f;
            }
            HyFly(hy, theirs, ours, -12f * Mathf.Sin(tt * 4.4f), -8f, 1f, 0.4f);
            // The gripping head cycles 0, 1, 2 and switches every 0.4 s: tt=1.0 gives head 2,
            // tt=1.3 gives head 0.
            int held = ((int)(tt * 2.5f)) % 3;
            for (int j = 0; j < 3; j++)
            {
                // The gripping head grabs at her head with a little jitter; the other two hover
                // 3*S above her, spread sideways.
                Vector3 target = (j == held) ? headPos + UnityEngine.Random.insideUnitSphere * (0.4f * S)
                    : (ours + Vector3.up * (3f * S) + Vector3.Cross(Vector3.up, out_) * ((j - 1) * 3f * S));
                hy.HeadHeld(j, target, headPos, j == held ? 0.9f : 0.4f);
            }
            if (UnityEngine.Random.value < 0.3f) Fx3D.Embers(ours, 2, 2f * S);
            if (UnityEngine.Random.value < 0.2f) Bolt(hy.NeckPoint(held, 1f), headPos, 0.15f * S, 0.05f);
            if (UnityEngine.Random.value < 0.25f) Rush(Vector3.down, 5f);

            // A strike lands every 0.38 s. move cycles 0–3: 0 and 2 are beak strikes, 1 is a claw
            // from the left wrist (s=0), 3 from the right (s=1).
            strikeT -= dtt;
            if (strikeT > 0) return;
            strikeT = 0.38f;
            int move = strike++ % 4;
            Vector3 at = hy.NeckPoint(UnityEngine.Random.Range(0, 3), 0.7f);
            if (move % 2 == 0)
            {
                headBusy = true; headAim = at; headLook = at + (at - ours); beakWant = 1f;
                Streak(BeakTip(), at, 0.6f * S, Pal.A(Color.white, 0.7f));
            }
            else
            {
                int s = move == 1 ? 0 : 1;
                wingAim[s] = at; wingAimW[s] = 1f;
                Claws(wrist[s], at, 0.4f * S);
            }
            Fx.Clash(at, (at - ours).normalized, false);
            Fx3D.Sparks(at, Vector3.up, 10, 11f, Color.white, PhPal.Fire, 0.05f);
            ScreenFx.Shake(0.6f, 0.12f);
            // Each strike starts its own UnStrike coroutine with the move number.
            StartCoroutine(UnStrike(move));
        }
        #endregion

        #region The end and the drop
        private IEnumerator HydraTriumph(Hydra hy, Vector3 from, Vector3 over)
        {
            // The hydra rises to 16*S above over, drawn 3*S back toward where it came from, and
            // never less than 14*S above the ground.
            Vector3 to = over + Vector3.up * (16f * S) + (from - over).normalized * (3f * S);
            to.y = Mathf.Max(to.y, groundY + 14f * S);
            float tt = 0f; bool roared = false;
            // Runs 2.4 s: after 1.2 s the hydra pitches to -25, spreads and raises its heads, and
            // it roars once after 1.3 s.
            while (tt < 2.4f && hy != null && hy.Fighting)
            {
                tt += Time.deltaTime;
                float a = Fx.SS(0f, 1.2f, tt);
                Vector3 c = Vector3.Lerp(from, to, a);
                hy.SkyPose(c, YawTo(c, over + (over - from)), 0f, tt > 1.2f ? -25 : 0, 0.6f, tt > 1.2f ? 1f : 0f);
                hy.DirectHeads(tt > 1.2f ? c + Vector3.up * (10f * S) : over, tt > 1.2f ? 1f : 0.3f, tt > 1.2f);
                if (!roared && tt > 1.3f)
                {
                    roared = true; hy.RoarNow();
                    Fx.Ring(c, Fx.Rot(Vector3.up, Vector3.forward), 2f * S, 18f * S, 0.6f,
                        Pal.A(HyPal.Bolt, 0.5f));
                }
                yield return null;
            }
            // The hydra is released at the end even if it stopped fighting, as long as it still
            // exists.
            if (hy != null) hy.SkyRelease();
        }
        #endregion

        #region Air into monster flesh
        // Where her beak points.
        internal Vector3 FacePoint => BeakTip();

        // Holds off her next move for the given time.
        internal void Hinder(float seconds)
        {
            // Only ever pushes the next move later: with nextMoveAt at 10 and the time at 8,
            // Hinder(1) leaves 10.
            if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }

        // Heals a fraction of her full health.
        internal void Mend(float frac)
        {
            // Example: maxHp 1000, hp 900 and frac 0.25 reach 1150, which is capped to 1000.
            if (Fighting) hp = Mathf.Min(maxHp, hp + Mathf.Clamp01(frac) * maxHp);
        }
        #endregion

        #region Queries and accessors
        /// <summary>
        /// Falls back to pos until the pose has been set once.
        /// </summary>
        internal Vector3 BodyCenter => poseSet ? C : pos;
        internal Vector3 GroundPos => new Vector3(pos.x, groundY, pos.z);
        internal float Scale => S;
        internal float Hp => hp;

        internal bool Fighting => inited && started && !dying && !dead;
        internal bool FloorDown => Fighting && crashing;
        /// <summary>
        /// Needs the aloft flag and more than 5*S of altitude.
        /// </summary>
        internal bool Aloft => Fighting && aloft && alt > 5f * S;
        internal float MusicMaximum => maxHp;
        #endregion

        #region Lifecycle
        public void Init(UnitRef unit)
        {
            u = unit;
            // Scale is clamped to 0.4–3 and health floored at 100, whatever the settings hold.
            S = Mathf.Clamp(Plugin.PhScale.Value, 0.4f, 3.0f);
            maxHp = Mathf.Max(100f, Plugin.PhHealth.Value);
            hp = maxHp;
            // Model and bars are built in one try and hit-shapes in another, so a failure in one
            // still leaves the other.
            try { BuildModel(); BuildBars(); }
            catch (Exception ex) { Plugin.Log.LogError("The phoenix's model could not be built: " + ex); }
            try { BuildBoxes(); }
            catch (Exception ex) { Plugin.Log.LogError("The phoenix's hit-shapes could not be built (weapons will pass through him): " + ex); }

            Component h = u.health;
            if (h != null)
            {
                // The health component's instance id maps back to this phoenix; OnDestroy removes
                // the entry.
                ByHealth[h.GetInstanceID()] = this;
                Plugin.HookDamage(h.GetType());
            }
            Vector3 c = u.Center;
            pos = c;
            lastPos = pos;
            // The ground is probed from 2 units above the host's centre.
            groundY = Fx.Ground(c + Vector3.up * 2f).y;
            Vector3 f0 = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            f0.y = 0f;
            // Yaw comes from the torso's flattened forward; a torso pointing straight up or down
            // leaves yaw at its old value.
            if (f0.sqrMagnitude > 0.0001f) yaw = Mathf.Atan2(f0.x, f0.z) * Mathf.Rad2Deg;
            Stand();
            pitchNow = pitch;
            tailLiftNow = tailLift;
            lastHealth = u.Health;
            // inited is set last, but Fighting still waits on started.
            inited = true;
            Plugin.Log.LogInfo("Phoenix set up on '" + u.go.name + "' (" + maxHp + " health, scale " + S + ").");
        }

        private void Stand()
        {
            // Resets altitude and pose targets to the standing stance: pitch 32°, tail 22°, wings
            // closed, no flapping.
            alt = StandH * S;
            pitch = 32f;
            tailLift = 22f;
            wingOpen = 0f;
            flapRate = 0f;
            tuck = 0f;
        }

        private void OnDestroy()
        {
            Component h = u != null ? u.health : null;
            // Takes her out of the health lookup before tearing down the rig.
            if (h != null) ByHealth.Remove(h.GetInstanceID());
            if (root != null) Destroy(root.gameObject);
            if (boxRoot != null) Destroy(boxRoot.gameObject);   // her hit-shapes go, with her
        }

        // Hides the host unit's own renderers and its weapons' renderers, but
        // not our hit-shapes, and makes the host's and weapons' colliders
        // ignore our hit-shapes.
        private void HideHost()
        {
            if (u.go == null) return;
            foreach (Renderer r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are already disabled are skipped.
                if (r == null || !r.enabled) continue;
                if (boxRoot != null && r.transform.IsChildOf(boxRoot)) continue;
                r.enabled = false;
            }
            object wh = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            List<Collider> weaponCols = new List<Collider>();
            // weaponCols collects every host collider except the hit-shapes, not just weapon
            // colliders.
            foreach (Collider c in u.go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                if (boxRoot != null && c.transform.IsChildOf(boxRoot)) continue;
                weaponCols.Add(c);
            }
            if (wh != null)
            {
                // The weapon handler and its two weapon slots are read by field name through
                // reflection.
                string[] names = { "rightWeapon", "leftWeapon" };
                foreach (string n in names)
                {
                    Component w = Reflect.Get(wh, n) as Component;
                    if (w == null) continue;
                    foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled) r.enabled = false;
                    foreach (Collider c in w.GetComponentsInChildren<Collider>(true))
                        if (c != null && !weaponCols.Contains(c)) weaponCols.Add(c);
                }
            }
            // The host's own colliders must not collide with our body shapes.
            for (int i = 0; i < BoxN; i++)
            {
                SphereCollider bc = boxCol[i];
                // Only pairs that are enabled and active right now get ignored; shapes or
                // colliders switched off at this moment are left out.
                if (bc == null || !bc.enabled || !bc.gameObject.activeInHierarchy) continue;
                for (int j = 0; j < weaponCols.Count; j++)
                {
                    Collider w = weaponCols[j];
                    if (w == null || !w.enabled || !w.gameObject.activeInHierarchy) continue;
                    Physics.IgnoreCollision(bc, w, true);
                }
            }
        }
        #endregion

        #region Her body's hit-shapes
        private float BoxRadius(int i)
        {
            // Radii by index: 0 is 1.0, 1–2 are 1.55, 3–6 are 1.2 and 7–8 are 0.9, all times S.
            if (i == 0) return 1.0f * S;
            if (i < 3) return 1.55f * S;
            if (i < 7) return 1.2f * S;
            return 0.9f * S;
        }

        // Nine kinematic sphere shapes under their own root, parented to the
        // host's body so they ride every move she makes.
        private void BuildBoxes()
        {
            if (u == null || u.go == null) return;
            GameObject broot = new GameObject("TAE_PhoenixBody");
            boxRoot = broot.transform;
            boxRoot.SetParent(u.go.transform, false);
            // Undo the root's lossy scale so the radii stay in world units.
            Vector3 rs = boxRoot.lossyScale;
            // imp is the largest absolute lossy scale axis, floored at 0.01. A sphere collider
            // scales its radius by that axis, so a host scaled by 2 gets a local 1.55*S/2 that
            // comes out as 1.55*S in the world.
            float imp = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(rs.x), Mathf.Max(Mathf.Abs(rs.y), Mathf.Abs(rs.z))));
            // The shapes take the main body's layer if it exists, else the host object's.
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 start = u.Center;
            for (int i = 0; i < BoxN; i++)
            {
                GameObject b = new GameObject("part" + i);
                b.layer = layer;
                b.transform.SetParent(boxRoot, false);
                b.transform.position = start;
                Rigidbody r = b.AddComponent<Rigidbody>();
                // Kinematic with no gravity, so the shapes ride the parent's transform and physics
                // never pushes them.
                r.isKinematic = true; r.useGravity = false;
                SphereCollider c = b.AddComponent<SphereCollider>();
                c.radius = BoxRadius(i) / imp;
                HyBox box = b.AddComponent<HyBox>();
                box.owner = this;
                box.part = 3;
                boxRb[i] = r; boxCol[i] = c;
            }
        }
        #endregion
    }
}
