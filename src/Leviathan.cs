/*
 * A MonoBehaviour stands in for a host unit with a rebuilt figure. Init reads scale and health,
 * builds the model, bars and thirteen kinematic sphere hit-shapes, and files itself under the
 * host's health component. When the Anguirus skin is used, the procedural renderers are switched
 * off and UpdateAnguirus copies the procedural pose onto skinned bones each frame, then drives
 * separate eyes with blinking, gaze and lids. Outside effects (gravity hold, carrying, stagger,
 * dodge) take control the same way: stop every coroutine, end the current move, then start their
 * own. Almost every entry point is gated on Fighting, which stays false until Init finishes.
 */
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// Radius of the eyeball mesh; LidMesh builds on the same value times 1.12, so the lid
        /// shells sit just outside the ball. HeadMidX is the head-rest x that splits the left eye
        /// from the right.
        /// </summary>
        private const float EyeR = 0.13f;
        private const float HeadMidX = 0.126f;

        /// <summary>
        /// Shared by every instance and built lazily the first time any eyes are built.
        /// </summary>
        private static Mesh ballMesh, lidMesh;

        private ModelSkin anguirusSkin;

        private const float HalfLen = 1.221f, HipH = 3.475f, AgFrontDrop = 0.35f;
        private const float AgForeA = 1.832f, AgForeB = 1.107f, AgHindA = 2.392f, AgHindB = 1.989f;
        private const float AgAnkleF = 0.339f, AgAnkleH = 1.176f;
        private const float AgHeadF = 2.043f, AgHeadU = 0.713f, AgMouth = 2.307f;
        private const float AgTailSeg = 0.701f, AgTailDroop = 0.102f;

        /// <summary>
        /// carriedAt is refreshed by each CarryPose; CarriedOn drops the carry if it goes stale for
        /// a second. carryLift is the body centre's height above its ground taken at seizure.
        /// </summary>
        private bool carried;
        private float carriedAt;
        private float carryLift;
        private float zeroFor;

        private UnitRef u;
        private bool inited, started, dying, dead;
        private bool busy;
        private bool takeRaw;
        private bool groundSeen;
        private bool predator;
        private bool shielded;
        private float hp, maxHp, lastHealth;
        private float nextMoveAt;
        /// <summary>
        /// boxFxT limits NoteHit sparks to one burst per 0.09 s.
        /// </summary>
        private float hideT, cacheT, shoveT, invulnUntil, deathT, downT, hurtT, boxFxT, envT;
        private float uprightUntil, nextUpright;
        private float burst, burstFrom;
        private float nextClawAt, nextBiteAt;
        private int hideTries;

        private Vector3 pos, focus;
        private Vector3 preyAt;
        private UnitRef target, prey;

        private static Mesh barQuad;
        private Renderer barBg, barFill, barPoise;

        // The invisible hit-shapes: one for each of the figure's big parts, pinned to them as they move.
        private const int BoxN = 13;
        private Transform boxRoot;
        private UltBar ultBar;

        private const int SpineN = 10, NeckN = 5, TailN = 20, ScuteN = 10, BandN = 5;
        private const float LegA = 2.15f, LegB = 2.1f;
        private const float BallR = 2.6f;

        private Transform root, headT, jawT;
        private Tube trunkTube, neckTube, tailTube;
        private Mesh headMesh;

        private int turn;
        private bool pairA, bipedNext, tailSet, headSet, poseSet;
        private float yaw, groundY, crouch = 1f;
        private float roll, rollNow, pitchAdd, pitchNow;
        private float sagF, sagFv, sagR, sagRv;
        private float bendF, bendR, swayF, swayR;
        private float bodySpeed, curSpeed;
        private float yawVel, lastYaw;
        private float jaw, jawWant;
        private float tuck, tuckNow, limp, limpNow, tailCurl, tailCurlNow;
        private float rear, rearNow;
        private float ball, ballNow, spin, air;
        private float fly, flyNow, twist, twistNow;
        private float weave, weaveNow;
        private float tailStiff, tailW, crouchNow, tailWNow, tailStiffNow;
        private float walkK, rockNow, heaveNow;
        private float lagT, tailReach, tailReachNow;

        private Vector3 pelvisP, chestP, midP, lastPos, headPos, headVel, headAim, headLook;
        private bool headBusy;

        private MaterialPropertyBlock mpb;

        private bool cineHeld;
        private float cineAt, cineSnarl, cineFx;
        private Vector3 cineLook;

        private float ballFxT, ballBowT, ballGhostT, ballHop;
        private Vector3 ballLast;
        private bool ultUsed;

        private float placeSpin, placeGhost;

        private float turnUntil, turnFxT, armedUntil;
        private bool turnBack, armed, deflecting, evading, beamSeen;
        private Vector3 turnTo, turnFrom, turnDrift, decoy, beamFrom;
        private UnitRef turnWho;

        private bool wrestled;
        private float wrestledAt;

        /// <summary>
        /// Does nothing without the skin. Each eye gets a frame under root holding an unlit ball
        /// and two lit lids, and both lids share one mesh. Skin group 1 is hidden afterwards.
        /// </summary>
        private void BuildAnguirusEyes()
        {
            if (anguirusSkin == null) return;
            if (ballMesh == null) ballMesh = BallMesh();
            if (lidMesh == null) lidMesh = LidMesh();
            for (int e = 0; e < 2; e++)
            {
                eyeFrame[e] = new GameObject("TAE_AngEye").transform;
                eyeFrame[e].SetParent(root, false);
                eyeBall[e] = EyePart("ball", ballMesh, eyeFrame[e], false);
                lidUp[e] = EyePart("lidUp", lidMesh, eyeFrame[e], true);
                lidDown[e] = EyePart("lidDown", lidMesh, eyeFrame[e], true);
                // Flipping y turns the dome downward, so the lower lid is the upper lid mirrored;
                // its rotations in UpdateAnguirusEyes act in this mirrored space.
                lidDown[e].localScale = new Vector3(1f, -1f, 1f);
            }
            anguirusSkin.SetGroupVisible(1, false);
        }

        /// <summary>
        /// Lit parts go through KaijuLighting, unlit ones get Mats.Solid2; neither casts shadows.
        /// </summary>
        private static Transform EyePart(string name, Mesh m, Transform parent, bool lit)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            if (lit) KaijuLighting.Bind(r, m);
            else r.sharedMaterial = Mats.Solid2;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// A sphere cap around +x: rings run from 0° to 100° from the axis, so ring 9 (cos 100° ≈
        /// -0.17) reaches a little behind centre. Colours are baked per vertex from the y/z
        /// projection: a pupil ellipse twice as tall as wide in those axes, an iris shading toward
        /// its rim out to 0.78, shadow beyond, and a round glint painted last over the rest.
        /// </summary>
        private static Mesh BallMesh()
        {
            MB b = new MB();
            Color iris = new Color(0.86f, 0.58f, 0.16f), rim = new Color(0.62f, 0.34f, 0.08f), shadowIris = new Color(0.25f, 0.16f, 0.06f);
            Color pupil = new Color(0.03f, 0.02f, 0.02f), glint = new Color(1f, 0.98f, 0.9f);
            int rings = 10, slices = 20;
            int[,] idx = new int[rings, slices];
            int poleIdx = -1;
            for (int r = 0; r <= 9; r++)
            {
                float lat = r / 9f * 100f * Mathf.Deg2Rad;
                for (int s = 0; s < slices; s++)
                {
                    float lon = s / 20f * Mathf.PI * 2f;
                    Vector3 p = new Vector3(Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon), Mathf.Sin(lat) * Mathf.Cos(lon));
                    float pu = p.y / 0.6f, pw = p.z / 0.4f, pv = (p.y * p.y + p.z * p.z);
                    Color c = pu * pu + pw * pw < 1f ? pupil : pv < 0.78f * 0.78f ? Color.Lerp(iris, rim, Mathf.Sqrt(pv) / 0.78f) : shadowIris;
                    if ((p.y - 0.32f) * (p.y - 0.32f) + (p.z - 0.22f) * (p.z - 0.22f) < 0.11f * 0.11f) c = glint;
                    // Ring 0 sits at latitude 0, so every slice would land on the same point; one
                    // pole vertex is made and reused.
                    if (r == 0)
                    {
                        if (poleIdx < 0) poleIdx = b.V(p * EyeR, pupil);
                        idx[r, s] = poleIdx;
                    }
                    else idx[r, s] = b.V(p * EyeR, c);
                }
            }
            // Ring 0 is a fan from the pole to ring 1; later rings are quads split in two. s2
            // wraps, so slice 19 closes onto slice 0 with no seam column.
            for (int r = 0; r < rings - 1; r++)
                for (int s = 0; s < slices; s++)
                {
                    int s2 = (s + 1) % slices;
                    if (r == 0) b.Tri(idx[0, 0], idx[1, s2], idx[1, s]);
                    else { b.Tri(idx[r, s], idx[r, s2], idx[r + 1, s2]); b.Tri(idx[r, s], idx[r + 1, s2], idx[r + 1, s]); }
                }
            return b.ToMesh("tae_ang_eyeball");
        }

        /// <summary>
        /// An open dome around +y, 92° down from the top and 220° around (−110° to 110°). It has
        /// slices+1 columns because it does not close. The last ring is pushed out 4%, and rings 6
        /// and 7 take the darker edge colour.
        /// </summary>
        private static Mesh LidMesh()
        {
            MB b = new MB();
            Color lid = new Color(0.36f, 0.33f, 0.25f), edge = new Color(0.2f, 0.17f, 0.13f);
            float R = 0.13f * 1.12f;
            int midrift = 7, slices = 16;
            int[,] idx = new int[midrift + 1, slices + 1];
            for (int ra = 0; ra <= midrift; ra++)
            {
                float lat = ra / (float)midrift * 92f * Mathf.Deg2Rad;
                for (int s = 0; s <= slices; s++)
                {
                    float lon = Mathf.Lerp(-110f, 110f, s / (float)slices) * Mathf.Deg2Rad;
                    Vector3 p = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                    float rr = ra == midrift ? R * 1.04f : R;
                    idx[ra, s] = b.V(p * rr, ra >= 6 ? edge : lid);
                }
            }
            for (int ra = 0; ra < midrift; ra++)
                for (int s = 0; s < slices; s++)
                {
                    b.Tri(idx[ra, s], idx[ra, s + 1], idx[ra + 1, s + 1]);
                    b.Tri(idx[ra, s], idx[ra + 1, s + 1], idx[ra + 1, s]);
                }
            Mesh m = b.ToMesh("tae_ang_lid");
            // The lids are bound through KaijuLighting, so they need normals.
            m.RecalculateNormals();
            return m;
        }

        /// <summary>
        /// link maps head-rest points to where the head bone is now (current world matrix times
        /// inverse rest), so EyeAt is given in rest space. Each frame is pulled 0.075 toward
        /// HeadMidX, turned 180° on the side whose x is below it, and stretched 0.95 in y and 1.45
        /// in z. lidNow runs from 0 (open) to 1 (shut).
        /// </summary>
        private void UpdateAnguirusEyes(float[] aperture)
        {
            if (anguirusSkin == null || eyeFrame[0] == null) return;
            Matrix4x4 link = anguirusSkin.Bone("head").localToWorldMatrix * anguirusSkin.Rest("head").inverse;
            Quaternion linkRot = link.rotation;
            float linkScale = link.GetColumn(0).magnitude;
            for (int e = 0; e < 2; e++)
            {
                float sign = EyeAt[e].x < HeadMidX ? -1f : 1f;
                Vector3 at = EyeAt[e];
                Transform frame = eyeFrame[e];
                frame.position = link.MultiplyPoint3x4(at - new Vector3(sign * 0.075f, 0f, 0f));
                frame.rotation = linkRot * (sign > 0f ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f));
                frame.localScale = new Vector3(linkScale, linkScale * 0.95f, linkScale * 1.45f);
                Vector3 local = frame.InverseTransformDirection((headLook - frame.position).normalized);
                // x is floored at 0.2, so a target behind the eye gives a bounded angle rather
                // than a flip; the ball then turns at most 22° sideways and 12° up or down, easing
                // at 10 per second.
                float yaw2 = Mathf.Clamp(Mathf.Atan2(-local.z, Mathf.Max(0.2f, local.x)) * Mathf.Rad2Deg, -22f, 22f);
                float pitch = Mathf.Clamp(Mathf.Atan2(local.y, Mathf.Max(0.2f, local.x)) * Mathf.Rad2Deg, -12f, 12f);
                eyeBall[e].localRotation = Quaternion.Slerp(eyeBall[e].localRotation, Quaternion.Euler(0f, yaw2, pitch), Mathf.Min(1f, Time.deltaTime * 10f));
                // Aperture 1 gives target 0 (open). A hurt timer keeps the lid at least 0.45 shut,
                // a wide jaw forces it fully open, and death shuts it. Example: aperture 0.5 gives
                // 0.5, or 0.45-plus while hurt.
                float targ = 1f - Mathf.Clamp01(aperture[e]);
                if (hurtT > 0f) targ = Mathf.Max(targ, 0.45f);
                if (jawWant > 0.6f) targ = Mathf.Min(targ, 0f);
                if (dead || dying) targ = 1f;
                // Closing runs at 14 per second and opening at 9.
                lidNow[e] = Mathf.MoveTowards(lidNow[e], targ, Time.deltaTime * (targ > lidNow[e] ? 14f : 9f));
                float snarl = jawWant > 0.6f && !dead && !dying ? 1.25f : 1f;
                lidUp[e].localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(38f * snarl, -86f, lidNow[e]));
                lidDown[e].localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-50f * snarl, 42f, lidNow[e]));
            }
        }

        /// <summary>
        /// Every renderer already under root is turned off before the skin and eyes are added, so
        /// only the procedural figure goes dark. The stored blink times are shifted by Time.time
        /// into absolute times, and the eyes need the skin, so they are built last.
        /// </summary>
        private void BuildAnguirus()
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>()) r.enabled = false;
            anguirusSkin = new ModelSkin("Anguirus", root);
            jawT.localPosition = AgJawAt;
            for (int e = 0; e < 2; e++) angBlinkAt[e] += Time.time;
            BuildAnguirusEyes();
        }

        /// <summary>
        /// Called per frame after the procedural pose is solved. It reads the spine, neck, tail,
        /// head, jaw and leg transforms and writes them to skin bones, then computes eye apertures
        /// and sets the render bounds (radius 55·S around midP).
        /// </summary>
        private void UpdateAnguirus()
        {
            if (anguirusSkin == null) return;
            anguirusSkin.CurvedPath("body", spinePts, spineUp, S);
            anguirusSkin.Path("neck", 13, neckPts, chestUp, S);
            anguirusSkin.Path("tail", 14, tailPts, pelvisUp, S);
            anguirusSkin.Copy("head", headT, S, false);
            anguirusSkin.Copy("jaw", jawT, S, false);
            for (int L = 0; L < 4; L++)
            {
                // L 0–1 are forelegs (arm bones), 2–3 hind legs; even L is left. legSeg holds
                // three segments per leg in that order.
                string side = L % 2 == 0 ? "Left" : "Right", part = L < 2 ? "UpperArm" : "Thigh", low = L < 2 ? "Forearm" : "Shin";
                anguirusSkin.Copy(side + part, legSeg[L * 3], S, true);
                anguirusSkin.Copy(side + low, legSeg[L * 3 + 1], S, true);
                anguirusSkin.Copy(side + (L < 2 ? "Hand" : "Foot"), legSeg[L * 3 + 2], S, false);
            }
            for (int e = 0; e < 2; e++)
            {
                float now = Time.time;
                // Both eyes run on eye 0's schedule: the second starts 0.04 s later, and the next
                // blink comes 3 to 7 s on.
                if (e == 0 && now >= angBlinkAt[0])
                {
                    angBlinkStart[0] = now;
                    angBlinkStart[1] = now + 0.04f;
                    angBlinkAt[0] = now + 3f + (float)angEyeRandom.NextDouble() * 4f;
                }
                float dtb = now - angBlinkStart[e];
                // Over 0.22 s the aperture falls from 1 to 0 at 0.11 s and back. Example: dtb
                // 0.055 gives |0.5 − 1| = 0.5. Before its start, eye 1 stays at 1.
                float ap = dtb >= 0f && dtb < 0.22f ? Mathf.Abs(dtb / 0.11f - 1f) : 1f;
                if (dead || dying) ap = 0.015f;
                angAperture[e] = ap;
            }
            UpdateAnguirusEyes(angAperture);
            anguirusSkin.Bounds(midP, 55f * S);
        }

        /// <summary>
        /// Refused unless Fighting; otherwise every coroutine, hitstop and move ends before the
        /// struggle starts.
        /// </summary>
        internal void GravityGrip(BlackHole h)
        {
            if (!Fighting) return;
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            EndMove();
            StartCoroutine(Run(GravityStruggle(h)));
        }

        /// <summary>
        /// Loops until the hole is gone, over, lets go, or the figure stops Fighting. Each frame it
        /// turns toward a point 20 units opposite Gravity.Toward, crouches by strain (0.9 +
        /// 0.1·sk), and drags the head aim the same way with a sideways shake scaled by strain.
        /// </summary>
        private IEnumerator GravityStruggle(BlackHole h)
        {
            float fx = 0f;
            while (h != null && !h.Over && h.Holding(u) && Fighting)
            {
                float dt = Time.deltaTime, sk = Gravity.Strain(h, u);
                Vector3 toward = Gravity.Toward(h, pos);
                TurnTo(pos - toward * 20f, 90f, dt);
                crouch = 0.9f + 0.1f * sk;
                tuck = 0.2f;
                rear = 0f;
                tailStiff = 1f;
                jawWant = 0.35f + 0.4f * sk * Mathf.Abs(Mathf.Sin(Time.time * 3f));
                headBusy = true;
                headAim = NeckBase - toward * (1.6f * S) - Vector3.up * (0.6f * S) + Vector3.Cross(Vector3.up, toward) * (Mathf.Sin(Time.time * 5f) * 0.4f * S * sk);
                fx -= dt;
                // Every 0.07 s it leaves a furrow and dust at a random ground spot within 3·S,
                // with a 6% chance of a roar.
                if (fx <= 0f)
                {
                    fx = 0.07f;
                    Vector3 g = OnGround(pos + UnityEngine.Random.insideUnitSphere * (3f * S));
                    VfxKit.Furrow(g, Vector3.up, toward, 1.8f * S, 0.6f * S);
                    Fx3D.DustPuff(g + Vector3.up * 0.3f, 1.4f * S * Titans.Smoke);
                    if (UnityEngine.Random.value < 0.06f) Sfx.Cue(KaijuCue.AnguirusRoar, BodyCenter, 0.6f);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Only while Fighting; health goes straight to zero and death begins.
        /// </summary>
        internal void Consumed()
        {
            if (!Fighting) return;
            hp = 0f;
            BeginDeath();
        }

        internal void Bleed(float frac)
        {
            // Takes a fraction of current, not maximum, health and never drops below 1, so it
            // cannot kill. Example: hp 400, frac 0.25 gives 300.
            if (Fighting) hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac)));
        }

        internal Vector3 Facing => fwd;

        internal Transform VisualRoot => root;

        internal bool Carried => carried && Fighting;

        internal bool CarryBy()
        {
            // Refused if already carried, or if down while busy, or if Combat.May says no.
            if (!Fighting || carried || (downT > 0f && busy)) return false;                                  // it doesn't seize him back up off the deck
            if (!Combat.May(u)) return false;
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            EndMove();
            carried = true;
            carriedAt = Time.time;
            // Taken before carried is set: current centre height above ground and air, at least
            // 0.5·S. CarryPose keeps this gap under the carrier's point.
            carryLift = Mathf.Max(0.5f * S, BodyCenter.y - (groundY + air));
            StartCoroutine(Run(CarriedOn()));
            Combat.Bind(u, Combat.Kind.Seize);
            return true;
        }

        private IEnumerator CarriedOn()
        {
            // A watchdog: it stays limp as long as CarryPose keeps refreshing carriedAt. If a full
            // second passes while still carried, terrain, air and fly are reset here; if CarryEnd
            // already cleared carried, they are left alone.
            while (carried && Fighting && Time.time - carriedAt < 1f) { limp = 1f; yield return null; }
            if (carried) { terrain.Reset(); air = 0f; fly = 0f; }
            carried = false;
        }

        // The strongman teleports the body with him between frames — re-ground it and hang it from his chest.
        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg)
        {
            // Only horizontal position follows the carrier. Height goes into air: at.y 12, groundY
            // 2, carryLift 3 gives air 7, floored at 0.
            if (!carried) return;
            carriedAt = Time.time;
            terrain.Ghost = true;
            terrain.AllowDrop = true;
            pos = new Vector3(at.x, pos.y, at.z);
            air = Mathf.Max(0f, at.y - groundY - carryLift);
            roll = rollDeg + flipDeg;
            limp = 1f;
            fly = 1f;
        }

        /// <summary>
        /// With down, the knock goes along the flattened throw velocity, or backward when that is
        /// near zero.
        /// </summary>
        internal void CarryEnd(Vector3 vel, bool down)
        {
            if (!carried) return;
            carried = false;
            terrain.Reset();
            air = 0f;
            fly = 0f;
            if (down && Fighting) { var v = vel; v.y = 0f; Knock(v.sqrMagnitude > 1e-4f ? v.normalized : -fwd); }
        }

        internal bool StaggerBy(Vector3 away)
        {
            // Refused while down, wrestled, carried or not Fighting, or when Combat.MayKnock says
            // no. The direction is flattened, and a near-zero push falls back to backward.
            if (!Combat.MayKnock(u) || !Fighting || downT > 0f || wrestled || carried) return false;
            away.y = 0f;
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            EndMove();
            StartCoroutine(Run(Stagger(away.sqrMagnitude > 1e-4f ? away.normalized : -fwd)));
            return true;
        }

        internal bool DodgeFrom(UnitRef a)
        {
            if (!Fighting || downT > 0f || a == null || a.unit == null || !Combat.Free(u)) return false;
            StopAllCoroutines();
            EndMove();
            // The predator form, or one reared past 0.4, weaves aside; the rest hop back.
            if (predator || rearNow > 0.4f) StartCoroutine(Run(Weave(a)));                      // up on its hindlegs — it steps out instead
            else StartCoroutine(Run(HopBack(a)));
            return true;
        }

        internal Vector3 FacePoint => headPos + headDir * (1.3f * S);

        internal void Hinder(float seconds)
        {
            // Can only push the next move later, never earlier.
            if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }

        internal void Mend(float frac)
        {
            // Heals a fraction of maximum health, capped: max 1000, hp 600, frac 0.5 gives 1000.
            if (Fighting) hp = Mathf.Min(maxHp, hp + Mathf.Clamp01(frac) * maxHp);
        }

        internal Vector3 BodyCenter => midP;

        internal Vector3 GroundPos => pos;

        internal float Scale => S;

        internal bool Fighting => inited && started && !dying && !dead;

        internal float Hp => hp;

        internal bool FloorDown => Fighting && downT > 0f;

        internal float MusicMaximum => maxHp;

        private static Vector3 Aim(UnitRef o)
        {
            return Behemoth.Aim(o);
        }

        private static Vector3 Foot(UnitRef o)
        {
            return Behemoth.Foot(o);
        }

        /// <summary>
        /// Scale is clamped to 0.4–3 and health is at least 100. Model and bars, then hit-shapes,
        /// sit in separate try blocks, so one failure leaves the other standing. inited is set
        /// last.
        /// </summary>
        public void Init(UnitRef unit)
        {
            u = unit;
            S = Mathf.Clamp(Plugin.LeScale.Value, 0.4f, 3f);
            maxHp = Mathf.Max(100f, Plugin.LeHealth.Value);
            hp = maxHp;
            try { BuildModel(); BuildBars(); }
            catch (Exception e) { Plugin.Log.LogError("The leviathan's model could not be built: " + e); }
            try { BuildBoxes(); }
            catch (Exception e) { Plugin.Log.LogError("The leviathan's hit-shapes could not be built (weapons will pass through him): " + e); }

            var h = u.health;
            if (h != null)
            {
                // Keyed by the health component's instance id; OnDestroy removes the same key.
                ByHealth[h.GetInstanceID()] = this;
                Plugin.HookDamage(h.GetType());
            }
            Vector3 bodyC = u.Center;
            pos = bodyC;
            // Ground is probed from 2 units above the host's centre.
            groundY = Fx.Ground(bodyC + Vector3.up * 2f).y;
            Vector3 bodyF = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            bodyF.y = 0f;
            // Yaw comes from the torso's flattened forward; if that is near vertical, yaw keeps
            // its current value. Focus starts 20 units ahead.
            if (bodyF.sqrMagnitude > 1e-4f) yaw = Mathf.Atan2(bodyF.x, bodyF.z) * Mathf.Rad2Deg;
            focus = pos + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 20f;
            lastHealth = u.Health;
            inited = true;
            Plugin.Log.LogInfo("Leviathan set up on '" + u.go.name + "' (" + maxHp + " health, scale " + S + ").");
        }

        private void OnDestroy()
        {
            // Drops the health registry entry and the two rebuilt hierarchies.
            var h = u != null ? u.health : null;
            if (h != null) ByHealth.Remove(h.GetInstanceID());
            if (root != null) Destroy(root.gameObject);
            if (boxRoot != null) Destroy(boxRoot.gameObject);
        }

        // The rebuilt figure stands in for whatever the original thing looked like — turn that off.
        private void HideHost()
        {
            // Renderers under boxRoot are skipped, so the hit-shapes keep their own state.
            if (u.go == null) return;
            foreach (var r in u.go.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled && !(boxRoot != null && r.transform.IsChildOf(boxRoot))) r.enabled = false;

            // The weapon handler is read by reflection; each weapon's renderers are hidden and its
            // colliders join the list.
            object wh = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            var keep = new List<Collider>();
            foreach (var c in u.go.GetComponentsInChildren<Collider>(true))
                if (c != null && (boxRoot == null || !c.transform.IsChildOf(boxRoot))) keep.Add(c);
            if (wh != null)
                foreach (string k in new[] { "rightWeapon", "leftWeapon" })
                {
                    var w = Reflect.Get(wh, k) as Component;
                    if (w == null) continue;
                    foreach (var r in w.GetComponentsInChildren<Renderer>(true)) if (r != null && r.enabled) r.enabled = false;
                    foreach (var c in w.GetComponentsInChildren<Collider>(true)) if (c != null && !keep.Contains(c)) keep.Add(c);
                }
            // Each enabled, active hit-shape ignores each enabled, active kept collider. Any
            // collider disabled or inactive at this moment is left out of the pairing.
            for (int i = 0; i < BoxN; i++)
            {
                var bc = boxCol[i];
                if (bc == null || !bc.enabled || !bc.gameObject.activeInHierarchy) continue;
                for (int j = 0; j < keep.Count; j++)
                    if (keep[j] != null && keep[j].enabled && keep[j].gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(bc, keep[j], true);
            }
        }

        // How thick each of the hit-shapes is.
        private float BoxRadius(int i)
        {
            // Index 0 head, 1 neck, 2–4 body, 5–8 tail (0.9, 0.7, 0.5, 0.3 times S), 9–12 feet.
            // PlaceBoxes uses the same indices.
            if (i == 0) return 1.0f * S;      // head
            if (i == 1) return 0.95f * S;     // neck
            if (i < 5)  return 1.55f * S;     // chest..hips
            if (i < 9)  return (0.9f - 0.2f * (i - 5)) * S;   // tail, tapering
            return 0.5f * S;                  // feet
        }

        /// <summary>
        /// Hangs under the host so its scale carries through. Each part is a kinematic,
        /// gravity-free body moved only by PlaceBoxes, on the host's main layer.
        /// </summary>
        private void BuildBoxes()
        {
            if (u == null || u.go == null) return;
            GameObject bc = new GameObject("TAE_LeviathanBody");
            boxRoot = bc.transform;
            boxRoot.SetParent(u.go.transform, false);                                          // his own scale carries it into his frame
            Vector3 ls = boxRoot.lossyScale;                                                    // world size of one joint's own units
            // A sphere collider grows by the largest axis of its lossy scale, so the radius is
            // divided by that axis. With S 1 and a scale of 2, the head radius 1.0 is stored as
            // 0.5.
            float gs = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z))));
            int layer = u.main != null ? u.main.gameObject.layer : u.go.layer;
            Vector3 at0 = u.Center;
            for (int i = 0; i < BoxN; i++)
            {
                GameObject o = new GameObject("part" + i) { layer = layer };
                o.transform.SetParent(boxRoot, false);
                o.transform.position = at0;
                var rb = o.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                var sc = o.AddComponent<SphereCollider>();
                sc.radius = BoxRadius(i) / gs;                         // in the boxes' own units
                var hb = o.AddComponent<HyBox>();
                hb.owner = this;
                hb.part = 0;
                boxRb[i] = rb;
                boxCol[i] = sc;
            }
        }

        // Each of the boxes, put on the figure's own part.
        private void PlaceBoxes()
        {
            // Needs a solved pose first, or the point arrays would be empty.
            if (boxRoot == null || !poseSet) return;
            for (int i = 0; i < BoxN; i++)
            {
                if (boxRb[i] == null) continue;
                Vector3 at;
                // Head sits at FacePoint. Body parts 2–4 take spine points 1, 4, 7, raised 0.3·S
                // along spineUp; tail parts 5–8 take tail points 2, 6, 10, 14; feet 9–12 take leg
                // segments 2, 5, 8, 11, raised 0.4·S.
                if (i == 0) at = headPos + headDir * (1.3f * S);
                else if (i == 1) at = neckPts[2];
                else if (i < 5) at = spinePts[1 + (i - 2) * 3] + spineUp[1 + (i - 2) * 3] * (0.3f * S);
                else if (i < 9) at = tailPts[2 + (i - 5) * 4];
                else at = legSeg[(i - 9) * 3 + 2].position + Vector3.up * (0.4f * S);
                // MovePosition on the kinematic bodies lets contacts register along the way.
                boxRb[i].MovePosition(at);
            }
        }

        public void NoteHit(int part, Collision c)
        {
            if (dead || c == null || Time.time < boxFxT) return;
            // Ignores contacts slower than 4 (squared speed below 16) and collisions with no
            // contact points. Only enemy units spark, at the first contact along its normal.
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return;
            var a = Game.UnitOf(c.collider);
            if (a == null || a == u || !u.IsEnemyOf(a)) return;
            boxFxT = Time.time + 0.09f;
            Vector3 n = c.GetContact(0).normal;
            Fx3D.Sparks(c.GetContact(0).point, n, 5, 6f, Color.white, LePal.Keel, 0.045f);
        }
    }
}
