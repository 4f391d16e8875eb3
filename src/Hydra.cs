/*
 * Drives the three-headed unit's loaded model and the bars over its heads, and sets it up, tears
 * it down and answers a few outside events. Init stores the unit and sets S from the scale
 * setting. It then creates three heads and the torso health, builds the model, bars and hit boxes,
 * and registers the instance in ByHealth under the health component's id; OnDestroy undoes the
 * registration and destroys the built roots. When the model loads, BuildGhidorah stops drawing the
 * procedural parts, and UpdateGhidorah then poses the model's bones each frame from the procedural
 * state. UpdateBars lays camera-facing quads over each head, and GravityGrip and Consumed bring
 * black-hole and swallowing events into the fight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// The three-headed winged kaiju: three heads that fight and are hurt on
    /// their own, each with its own bars, a torso with its own health, two wings
    /// and two tails, drawn with a loaded model when one can be loaded.
    /// </summary>
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// The loaded model, or null when loading failed; UpdateGhidorah, GhostModelHead and
        /// SeverModelHead return early on null, so the procedural body stays visible.
        /// </summary>
        ModelSkin ghidorah;
        /// <summary>
        /// Number of neck bones posed per head; Stump spreads exactly this many along the neck
        /// points.
        /// </summary>
        const int GNeck = 10;
        const int GTail = 10;
        /// <summary>
        /// Digit angles in degrees with the hand fully shut: the seven digits are spread linearly
        /// from GShutLo to GShutHi in the order of their open angles.
        /// </summary>
        const float GShutLo = 62f;
        const float GShutHi = 104f;
        /// <summary>
        /// The two model tails are posed only once this is set and gTail holds their points.
        /// </summary>
        bool gTailSet;
        const float GTailLen = 7.9196f;

        UnitRef u;
        bool inited, started, dying, dead, busy, takeRaw, beamsLocked, groundSeen, bigPending;
        Stance stance;
        Vector3 pos, stride, focus, anchor, bigAt;
        float yaw, groundY, alt, altWant, lastHealth, stanceSince, nextMoveAt, battleStart;
        float hideT, cacheT, shoveT, invulnUntil, deathT, bigUntil, zapSound, slowEnd;
        int hideTries;
        /// <summary>
        /// Shared by every instance; built once by the first BuildBars call and reused for every
        /// bar.
        /// </summary>
        static Mesh quad;
        MaterialPropertyBlock mpb;
        UltBar ultBar;
        int beamSoundSequence;
        float nextChargeAudio;

        const int NeckN = 20;
        const int TailN = 16;
        Transform root, torsoT, finT;
        Tube tailTube;
        bool tailSet;
        float roll, rollNow, sag, sagVel, curSpeed, bodySpeed, yawVel, lastYaw;
        Vector3 lastPos;
        bool poseSet;
        float twist, twistNow, swayNow, riseNow;
        float wingActS, wingSweepS, talonS, flapBoostS, glideS, lastFwdSpeed, accS;
        float heave, heaveVel, roarLift, rollVel, pitchVel;
        float flapPhase, flapRate, flapBoost, wingAct, wingSweep, talon, pitchAdd, crouch;
        float wQ, wF;
        Vector3 hips, chest;
        Tube secondTail;
        Transform secondTailTip;
        Vector3 wrapAt;
        float wrapW, wrapNow;
        MaterialPropertyBlock eyeProperties;
        const int FoldSteps = 7;

        const int BoxN = 14;
        Transform boxRoot;
        float boxFxT;
        float torsoHp, torsoMax;
        float feedUntil, recent, downT, squeeze, coilPhase, envT;
        bool grounded;
        UnitRef pinned;
        Vector3 pinAt;
        Transform woundT;
        Mesh woundMesh;
        MB woundMb;
        float woundPeak, wLz, wLa;
        Vector3 curious;
        float curiousUntil, nextSnapAt, snapUntil, cackleUntil, peerUntil, nextPeerAt;
        float giantCheckH, victoryUntilH;
        Vector3 victoryAtH;
        bool ultUsed;
        /// <summary>
        /// Seconds after siphonedAt during which the ultimate bar shows full.
        /// </summary>
        const float SiphonHolds = 45f;
        SkinGlow bodyGlow;
        StormSky storm;
        float nextHeadStrike, nextWingAt, burst, burstFrom;
        bool seized, directed;
        float vsAt, splayK;
        bool roarPosing;
        float roarPoseAt;
        bool heldDown;
        float heldAt, zeroFor;

        /// <summary>
        /// Loads the model under root. On success it stops the procedural torso, heads, necks,
        /// tails, fin, legs and wing bones from being drawn, while keeping them active so their
        /// transforms can still drive the model. It needs the procedural body already built, since
        /// it reads those fields directly.
        /// </summary>
        void BuildGhidorah()
        {
            // Any exception from the loader is caught, so Init continues and the unit is drawn
            // procedurally.
            try { ghidorah = new ModelSkin("Ghidorah", root); }
            catch (Exception x)
            {
                Plugin.WarnOnce("ghidorahmodel", "Ghidorah's model could not be loaded (he is drawn the old way): " + x.Message);
                ghidorah = null;
                return;
            }
            Off(torsoT.GetComponent<Renderer>());
            for (int h = 0; h < 3; h++)
            {
                foreach (Renderer r in headT[h].GetComponentsInChildren<Renderer>(true)) Off(r);
                Off(neckTube[h].rend);
            }
            Off(tailTube.rend); Off(secondTail.rend);
            foreach (Renderer r in finT.GetComponentsInChildren<Renderer>(true)) Off(r);
            foreach (Renderer r in secondTailTip.GetComponentsInChildren<Renderer>(true)) Off(r);
            for (int i = 0; i < legSeg.Length; i++)
                foreach (Renderer r in legSeg[i].GetComponentsInChildren<Renderer>(true)) Off(r);
            for (int w = 0; w < 2; w++)
            {
                Wing W = wings[w];
                if (W.lighting != null) Off(W.lighting.GetComponent<Renderer>());
                for (int b = 0; b < W.bone.Length; b++) if (W.bone[b] != null) Off(W.bone[b].GetComponent<Renderer>());
            }
        }

        /// <summary>
        /// forceRenderingOff hides the renderer while leaving its enabled flag alone, so code that
        /// sets enabled to true does not bring the procedural part back.
        /// </summary>
        static void Off(Renderer r) { if (r != null) r.forceRenderingOff = true; }

        /// <summary>
        /// Column 3 of a transform matrix is the bone's position, and column 2 is its local z axis
        /// with scale; the rest matrices use these for bone origins and lengths.
        /// </summary>
        static Vector3 Col(Matrix4x4 m, int c) { return m.GetColumn(c); }

        void UpdateGhidorah(float dt)
        {
            ModelSkin m = ghidorah;
            if (m == null) return;
            // The torso is copied first because move, below, is built from the torso bone's fresh
            // world matrix.
            m.Copy("torso", torsoT, S);

            // Maps a point from the model's rest pose into the torso's current pose, so rest hip
            // and shoulder positions follow the body.
            Matrix4x4 move = m.Bone("torso").localToWorldMatrix * m.Rest("torso").inverse;

            for (int h = 0; h < 3; h++)
            {
                HyHead H = heads[h];
                bool on = H.alive;
                // Visibility is switched only when a head's living state changes. Head h owns
                // groups 300+10h and 301+10h, so head 1 owns 310 and 311.
                if (gHeadShown[h] != on)
                {
                    gHeadShown[h] = on;
                    m.SetGroupVisible(300 + 10 * h, on);
                    m.SetGroupVisible(301 + 10 * h, on);
                }
                // A dead head draws only its stump, shortened by gStumpF, and skips the jaw, eyes
                // and tint.
                if (!on) { Stump(h, gStumpF[h]); continue; }

                m.Path(GNeckP[h], GNeck, neckPts[h], dorsal, S);
                m.Copy(GHead[h], headT[h], S);
                m.Relative(GJaw[h], GHead[h], 1f);
                Transform jaw = m.Bone(GJaw[h]);
                // ga is 65% of the head's gape. The angle runs from -ga with the jaw shut to ga+40
                // with it open: a gape of 30 gives ga 19.5, so -19.5° at jaw 0 and 40° at jaw 1.
                float ga = GGape[h] * 0.65f;
                jaw.rotation = jaw.rotation * Quaternion.Euler(-ga + Mathf.Clamp01(H.jaw) * (ga + 40f), 0f, 0f);

                for (int e = 0; e < 2; e++)
                {
                    // The procedural eye's y scale over 0.86, clamped to 0.02..1, squashes the
                    // model eye for blinks: a y scale of 0.43 gives 0.5. A missing eye face leaves
                    // the eye at full size.
                    float k = eyeFaces[h, e] != null ? Mathf.Clamp(eyeFaces[h, e].localScale.y / 0.86f, 0.02f, 1f) : 1f;
                    m.Relative(GEye[h, e], GHead[h], k);
                }

                float lit = eyePower[h];
                // Retints only when eye power has moved more than 0.02 since the last tint. t runs
                // from 0.22 to 1, and the emission factor from 0.8 to 3.4 as power goes from 0 to
                // 1.
                if (Mathf.Abs(lit - gEyeLit[h]) > 0.02f)
                {
                    gEyeLit[h] = lit;
                    float t = 0.22f + 0.78f * lit;
                    m.TintGroup(301 + 10 * h, Color.Lerp(Color.white, new Color(2.2f, 1.9f, 1.2f), t),
                        new Color(1f, 0.78f, 0.32f) * (0.8f + 2.6f * lit));
                }
            }

            // The foot follows the third procedural segment of each leg. Thigh and shin are then
            // solved between the torso-carried hip and that foot.
            for (int side = 0; side < 2; side++)
            {
                string S0 = GSide[side];
                m.Copy(S0 + "Foot", legSeg[side * 3 + 2], S);

                Matrix4x4 rT = m.Rest(S0 + "Thigh"), rS = m.Rest(S0 + "Shin");
                Vector3 hip = move.MultiplyPoint3x4(Col(rT, 3));
                // The shin's rest end (origin plus z column) is carried by the foot bone's change
                // from rest, giving where the shin must end for the foot's current pose.
                Matrix4x4 footP = m.Bone(S0 + "Foot").localToWorldMatrix * m.Rest(S0 + "Foot").inverse;
                Vector3 foot = footP.MultiplyPoint3x4(Col(rS, 3) + Col(rS, 2));
                // Bone lengths are the rest z-axis lengths times S, so the legs keep the model's
                // proportions.
                float lt = (Col(rT, 2).magnitude) * S, ls = (Col(rS, 2).magnitude) * S;
                Vector3 fr = foot;
                // Elbow gets a copy of foot by ref. The shin is still drawn to foot, so any change
                // Elbow makes to fr does not move the shin's end.
                Vector3 knee = Elbow(hip, ref fr, lt * 1.04f, ls * 1.04f, fwd * 0.9f + Vector3.up * 0.25f);
                Segment(S0 + "Thigh", hip, knee, fwd);
                Segment(S0 + "Shin", knee, foot, fwd);
            }

            for (int side = 0; side < 2; side++)
            {
                string S0 = GSide[side];
                Matrix4x4 rA = m.Rest(S0 + "Arm0"), rF = m.Rest(S0 + "Arm1");
                Vector3 shoulder = move.MultiplyPoint3x4(Col(rA, 3));
                float la = Col(rA, 2).magnitude * S, lf = Col(rF, 2).magnitude * S;

                // Directions from the procedural wing joints. A zero-length one falls back to
                // dorsal, or to the shoulder-to-elbow direction, so normalizing never gives NaN.
                Vector3 us = gWingEl[side] - gWingSh[side];
                Vector3 ul = gWingWr[side] - gWingEl[side];
                Vector3 uf = gWingWr[side] - gWingSh[side];
                us = us.sqrMagnitude > 1e-6f ? us.normalized : dorsal;
                ul = ul.sqrMagnitude > 1e-6f ? ul.normalized : us;
                uf = uf.sqrMagnitude > 1e-6f ? uf.normalized : us;
                // open stays 0 until the spread passes the lower bound; it blends the arm from the
                // procedural directions to the fixed spread pose below.
                float open = Fx.SS(0.55f, 0.95f, Mathf.Clamp01(gWingSpread[side]));
                // The side sign mirrors every sideways component: side 1 is +1 and side 0 is -1.
                float sd = side == 1 ? 1f : -1f;
                // The trailing direction has its part along uf removed so it stays perpendicular.
                // When nothing is left, the back axis is projected the same way; ot completes the
                // frame.
                Vector3 tr = gWingTrail[side] - uf * Vector3.Dot(gWingTrail[side], uf);
                tr = tr.sqrMagnitude > 1e-6f ? tr.normalized : (-bAxis - uf * Vector3.Dot(-bAxis, uf)).normalized;
                Vector3 ot = Vector3.Cross(uf, tr);
                // GArm holds the spread direction of the upper arm (entries 0–2) and forearm (3–5)
                // in the uf, tr, ot frame, with the ot part mirrored by side.
                Vector3 dS = (uf * GArm[0] + tr * GArm[1] + ot * (GArm[2] * sd)).normalized;
                Vector3 dL = (uf * GArm[3] + tr * GArm[4] + ot * (GArm[5] * sd)).normalized;
                us = Vector3.Slerp(us, dS, open);
                ul = Vector3.Slerp(ul, dL, open);

                // Elbow and wrist come from the rest lengths rather than gWingWr, so the arm never
                // stretches.
                Vector3 elbow = shoulder + us * la;
                Vector3 wrist = elbow + ul * lf;
                // A new frame around the shoulder-to-wrist line is built for the arm roll and the
                // digits, with the same fallbacks as above.
                Vector3 face = (wrist - shoulder).normalized;
                Vector3 tr2 = gWingTrail[side] - face * Vector3.Dot(gWingTrail[side], face);
                tr2 = tr2.sqrMagnitude > 1e-6f ? tr2.normalized : (-bAxis - face * Vector3.Dot(-bAxis, face)).normalized;
                Vector3 fo = Vector3.Cross(face, tr2);
                fo = fo.sqrMagnitude > 1e-6f ? fo.normalized : dorsal;
                Segment(S0 + "Arm0", shoulder, elbow, fo);
                Segment(S0 + "Arm1", elbow, wrist, fo);

                float hand = Mathf.Clamp01(gWingSpread[side]);
                float projLo = GDigit[0, 0], projHi = GDigit[6, 0];
                for (int i = 0; i < 7; i++)
                {
                    float proj = GDigit[i, 0];
                    // The shut angle maps the digit's open angle from projLo..projHi onto 62..104,
                    // and hand blends from shut to open. A digit halfway between the first and
                    // last shuts to 83° and opens to its own angle.
                    float ang = Mathf.Lerp(GShutLo + (proj - projLo) / (projHi - projLo) * (GShutHi - GShutLo), proj, hand) * Mathf.Deg2Rad;
                    float dir = side == 1 ? GDigit[i, 1] : -GDigit[i, 1];
                    // The digit lies at ang in the face/tr2 plane, tipped sideways along fo by its
                    // mirrored third value.
                    Vector3 d = (face * Mathf.Cos(ang) + tr2 * Mathf.Sin(ang) + fo * dir).normalized;
                    // The anchor code picks the root: 0 is the wrist, 1 is just past the elbow (5%
                    // toward the wrist), anything else is the shoulder. At half spread, wrist
                    // digits are 0.75 of full length and the others 0.875.
                    int at = (int)GDigit[i, 3];
                    float len = GDigit[i, 2] * S * (at == 0 ? 0.5f + 0.5f * hand : 0.75f + 0.25f * hand);
                    // This root is a local point that shadows the root transform field.
                    Vector3 root = at == 1 ? Vector3.Lerp(elbow, wrist, 0.05f) : at == 0 ? wrist : shoulder;
                    Segment(GDigitN[side, i], root, root + d * len, fo);
                }
            }

            // Tails use world up as their roll reference rather than dorsal.
            if (gTailSet)
                for (int b = 0; b < 2; b++)
                    m.Path(GTailP[b], GTail, gTail[b], Vector3.up, S);

            m.Bounds(hips, 90f * S);
        }

        /// <summary>
        /// A cut head: its neck, shortened from the top, with the model's neck
        /// vertebrae shrunk away — a clean stump going up into the torso.
        /// </summary>
        void Stump(int h, float f)
        {
            // full is the neck polyline's total length; the point array needs at least two points,
            // because the default tangent reads p[n - 2].
            Vector3[] p = neckPts[h]; int n = p.Length; float full = 0f;
            for (int i = 1; i < n; i++) full += (p[i] - p[i - 1]).magnitude;
            // The clamp keeps the division below finite: at most twenty times the neck's bone
            // spacing.
            f = Mathf.Clamp(f, 0.05f, 1f);
            for (int i = 0; i < GNeck; i++)
            {
                // d is the bone's fraction along the neck divided by f. With f = 0.5, bones 0–4
                // have d up to 0.89 and are kept, while bones 5–9 exceed 1 and are shrunk.
                float d = (i / (float)(GNeck - 1)) / f;
                bool hide = d > 1f;
                // Hidden bones are clamped to the neck's full length, so they bunch at the end
                // point, scaled down.
                float s = Mathf.Min(d, 1f) * full;
                float acc = 0f;
                Vector3 at = p[n - 1], tg = p[n - 1] - p[n - 2];
                for (int j = 1; j < n; j++)
                {
                    float seg = (p[j] - p[j - 1]).magnitude;
                    // Walks the segments to the one holding distance s; the check on the last
                    // segment catches rounding past the end.
                    if (acc + seg >= s || j == n - 1)
                    {
                        // A zero-length segment places the bone at its start instead of dividing
                        // by zero.
                        float q = seg > 1e-5f ? Mathf.Clamp01((s - acc) / seg) : 0f;
                        at = Vector3.Lerp(p[j - 1], p[j], q); tg = p[j] - p[j - 1]; break;
                    }
                    acc += seg;
                }
                if (tg.sqrMagnitude < 1e-8f) tg = dorsal;
                // LookRotation needs an up that is not parallel to the tangent, so world right
                // replaces dorsal when they line up.
                Vector3 up = Vector3.Cross(tg, dorsal).sqrMagnitude < 1e-6f ? Vector3.right : dorsal;
                ghidorah.Pose(GNeckP[h] + i, at, Quaternion.LookRotation(tg, up),
                    hide ? Vector3.one * (S * 0.06f) : Vector3.one * S);
            }
        }

        /// <summary>Point a model segment (from a to b) at the right way.</summary>
        void Segment(string name, Vector3 a, Vector3 b, Vector3 up)
        {
            // Segments shorter than 1e-4 are skipped and keep their previous pose.
            Vector3 d = b - a; float len = d.magnitude;
            if (len < 1e-4f) return;
            d /= len;
            // When up is parallel to the segment, fwd is used for near-vertical segments and world
            // up otherwise.
            if (Vector3.Cross(d, up).sqrMagnitude < 1e-6f) up = Mathf.Abs(d.y) > 0.9f ? fwd : Vector3.up;
            // The z scale is the world length from a to b, so the bone stretches to span the two
            // points; its width stays at S.
            ghidorah.Pose(name, a, Quaternion.LookRotation(d, up), new Vector3(S, S, len));
        }

        /// <summary>
        /// Ghosts head h's three model groups, 300+10h through 302+10h. Returns false without a
        /// model, so the caller knows nothing was ghosted.
        /// </summary>
        bool GhostModelHead(int h, Color tint, float life)
        {
            if (ghidorah == null) return false;
            int lo = 300 + 10 * h;
            ghidorah.GhostGroups(delegate (int id) { return id >= lo && id <= lo + 2; }, tint, life);
            return true;
        }

        /// <summary>
        /// Captures the head, jaw, both eyes and the last two neck bones onto piece; returns null
        /// without a model.
        /// </summary>
        Mesh SeverModelHead(int h, Transform piece)
        {
            if (ghidorah == null) return null;
            return ghidorah.Capture(piece, new string[]
            {
                GHead[h], GJaw[h], GEye[h, 0], GEye[h, 1], GNeckP[h] + 9, GNeckP[h] + 8
            });
        }


        /// <summary>
        /// Sets his torso and every living head to the given fraction of their
        /// health; with no head left, the middle one comes back at that fraction.
        /// </summary>
        internal void Returned(float frac)
        {
            // Ignored while dying or dead. frac is not clamped here, so values above 1 put health
            // over the maximum.
            if (dying || dead) return;
            torsoHp = frac * torsoMax;
            bool any = false;
            for (int i = 0; i < 3; i++) if (heads[i].alive) { heads[i].hp = frac * heads[i].max; any = true; }
            // With every head gone, the middle head (index 1) comes back fully grown rather than
            // regrowing.
            if (!any) { heads[1].alive = true; heads[1].growing = false; heads[1].grow = 1f; heads[1].hp = frac * heads[1].max; }
        }


        /// <summary>He is caught by a black hole and struggles against it while it holds him.</summary>
        internal void GravityGrip(BlackHole h)
        {
            // Outside the fight the grip is ignored; Interrupt stops any current action before the
            // struggle starts.
            if (!Fighting) return;
            Interrupt();                                  // nothing else while this lasts
            StartCoroutine(Run(GravityStruggle(h)));
        }

        IEnumerator GravityStruggle(BlackHole h)
        {
            float puffAt = 0f;
            // Runs once per frame until the hole is gone, is over, lets go of this unit, or the
            // fight ends.
            while (h != null && !h.Over && h.Holding(u) && Fighting)
            {
                float dt = Time.deltaTime;
                // The strain d drives the pose: at d = 1 the crouch is 0.7, the pitch 18 and the
                // flap rate 4.2.
                float d = Gravity.Strain(h, u);
                Vector3 push = Gravity.Toward(h, pos);
                // Faces the point 20 units opposite push.
                Face(pos - push * 20f);
                crouch = 0.4f + 0.3f * d;
                pitchAdd = 10f + 8f * d;
                wingAct = 1f; flapRate = Mathf.Lerp(2.6f, 4.2f, d); flapBoost = 1f;
                wingSweep = Mathf.Sin(Time.time * (6f + 4f * d)) * 0.6f;
                for (int i = 0; i < 3; i++)
                {
                    HyHead H = heads[i];
                    if (!H.alive) continue;
                    H.busy = true;
                    // Each head pulls opposite push by a wobbling 3.4±0.5 S. The heads rise 2.4,
                    // 3.2 and 4.0 S, spaced 2.2 S apart sideways from left to right.
                    H.aim = H.basePos - push * ((3.4f + 0.5f * Mathf.Sin(Time.time * 7f + i * 2f)) * S)
                          + Vector3.up * ((2.4f + 0.8f * i) * S) + right * ((i - 1) * 2.2f * S);
                    H.look = H.aim - push * (6f * S);
                    H.jawWant = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.time * 2f + i));
                }
                // A dust puff every 0.1 s, each with an 8% chance of a cry.
                puffAt -= dt;
                if (puffAt <= 0f)
                {
                    puffAt = 0.1f;
                    Fx3D.DustPuff(OnGround(pos - push * (6f * S)) + Vector3.up * 0.3f, 2.4f * S * Titans.Smoke);
                    if (UnityEngine.Random.value < 0.08f)
                        Sfx.HydraSound(Sfx.HydraLoss, BodyCenter, null, 0.7f);
                }
                yield return null;
            }
            // Frees every head, dead ones too, so none stays marked busy after the grip.
            for (int i = 0; i < 3; i++) heads[i].busy = false;
        }

        /// <summary>Something swallowed him: the fight is over.</summary>
        internal void Consumed()
        {
            // Zeroes every head before BeginDeath; outside the fight nothing happens.
            if (!Fighting) return;
            for (int i = 0; i < 3; i++) { heads[i].hp = 0f; heads[i].alive = false; }
            BeginDeath();
        }


        internal float MusicMaximum { get { return TotalMax(); } }
        internal UnitRef MusicUnit { get { return u; } }

        #region set up

        public void Init(UnitRef unit)
        {
            u = unit;
            // The scale setting is clamped to 0.4..3, so S ranges from 0.52 to 3.9.
            S = 1.3f * Mathf.Clamp(Plugin.HydraScale.Value, 0.4f, 3f);

            // Each head gets at least 100 health; phase offsets the heads by 2.1 each.
            float each = Mathf.Max(100f, Plugin.HydraHeadHealth.Value);
            for (int i = 0; i < 3; i++)
                heads[i] = new HyHead { index = i, hp = each, max = each, phase = i * 2.1f };
            torsoMax = Mathf.Max(100f, Plugin.HydraTorsoHealth.Value);
            torsoHp = torsoMax;

            // Model and bars are built in one try and the hit boxes in another, so a model failure
            // still leaves the unit hittable.
            try { BuildModel(); BuildBars(); }
            catch (Exception x) { Plugin.Log.LogError("The hydra's model could not be built: " + x); }
            try { BuildBoxes(); }
            catch (Exception x) { Plugin.Log.LogError("The hydra's hit-shapes could not be built (weapons will pass through him): " + x); }

            Component health = u.health;
            if (health != null)
            {
                // Registered under the health component's instance id, the key OnDestroy removes.
                ByHealth[health.GetInstanceID()] = this;
                Plugin.HookDamage(health.GetType());
            }

            Vector3 c = u.Center;
            pos = c;
            groundY = Fx.Ground(c + Vector3.up * 2f).y;
            // The heading is flattened to the ground plane; yaw is atan2(x, z), so a heading along
            // +x gives 90°. A near-vertical heading leaves yaw at 0.
            Vector3 heading = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            heading.y = 0f;
            if (heading.sqrMagnitude > 1e-4f) yaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
            focus = pos + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 20f;
            lastHealth = u.Health;
            // inited is set only after every step above has finished.
            inited = true;
            Plugin.Log.LogInfo("Hydra set up on '" + u.go.name + "' (three heads of " + each + " health, scale " + S + ").");
        }

        private void OnDestroy()
        {
            // u is null if Init never ran, so the lookup is guarded.
            Component health = u != null ? u.health : null;
            if (health != null) ByHealth.Remove(health.GetInstanceID());
            RestoreTime();
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
            if (boxRoot != null) UnityEngine.Object.Destroy(boxRoot.gameObject);
        }

        /// <summary>Take the old giant out of sight and hide anything of his this mod does not draw itself.</summary>
        void HideHost()
        {
            if (u.go == null) return;
            foreach (Renderer r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already disabled are left alone, and hit-box renderers under boxRoot
                // stay as they are.
                if (r == null || !r.enabled) continue;
                if (boxRoot != null && r.transform.IsChildOf(boxRoot)) continue;
                r.enabled = false;
            }
            IgnoreOwn();
            // His old weapon blades are hidden too.
            object wh = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            if (wh != null)
            {
                foreach (string side in new string[] { "rightWeapon", "leftWeapon" })
                {
                    Component w = Reflect.Get(wh, side) as Component;
                    if (w == null) continue;
                    foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled) r.enabled = false;
                }
            }
        }

        /// <summary>A single quad mesh is reused for every bar, all drawn over the world.</summary>
        void BuildBars()
        {
            // A unit quad centred on the origin, so a bar's scale equals its size.
            if (quad == null)
            {
                MB b = new MB();
                int a = b.V(new Vector3(-0.5f, -0.5f, 0f), Color.white);
                int bb = b.V(new Vector3(0.5f, -0.5f, 0f), Color.white);
                int c = b.V(new Vector3(0.5f, 0.5f, 0f), Color.white);
                int d = b.V(new Vector3(-0.5f, 0.5f, 0f), Color.white);
                b.Quad(a, bb, c, d);
                quad = b.ToMesh("tae_hy_bar");
            }
            // One property block is reused for every bar's colour in PutBar.
            mpb = new MaterialPropertyBlock();
            for (int i = 0; i < 3; i++)
            {
                // Each head gets four bars and a bolt, all parented to root.
                heads[i].barBg = Bar(); heads[i].barFill = Bar(); heads[i].barCharge = Bar(); heads[i].barPoise = Bar();
                heads[i].bolt = new HyBolt(root);
            }
        }

        Renderer Bar()
        {
            GameObject go = new GameObject("bar");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.OverFill;
            mr.enabled = false;
            return mr;
        }

        /// <summary>Lay one bar, filled from the left, facing the camera.</summary>
        void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            if (r == null) return;
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            // The quad is centred, so shifting it left by half the empty part keeps its left edge
            // fixed. With width 2 and frac 0.25, the scale is 0.5 and the shift 0.75, spanning -1
            // to -0.5.
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            t.rotation = cam.rotation;
            // The width floor avoids a zero scale at frac 0.
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled) r.enabled = true;
        }

        /// <summary>
        /// Over each head its own bars (health, beam charge and poise, or its
        /// regrowth while it is gone), and the ultimate bar above the highest head.
        /// </summary>
        void UpdateBars()
        {
            Camera cam = ScreenFx.Cam;
            // The bars show only with a camera, bars turned on, a living unit and a built property
            // block.
            bool show = cam != null && Plugin.KaijuBarsOn && !dead && mpb != null;

            for (int h = 0; h < 3; h++)
            {
                HyHead H = heads[h];
                if (H.barBg == null) continue;
                if (!show) { H.barBg.enabled = false; H.barFill.enabled = false; H.barCharge.enabled = false; if (H.barPoise != null) H.barPoise.enabled = false; continue; }
                Transform c = cam.transform;
                float width = 2.6f * S, height = 0.24f * S;
                Vector3 top = H.pos + Vector3.up * (1.7f * S);
                // The background is 6% wider and 2.1 times as tall as the fill, set slightly below
                // so it frames the thin bars too.
                PutBar(H.barBg, c, top - c.up * (height * 0.35f), width * 1.06f, height * 2.1f, 1f, Pal.A(Pal.Ink, 0.65f));
                if (H.alive)
                {
                    float f = H.hp / H.max;
                    // While hurtT is positive the fill flashes white; otherwise it runs from red
                    // at 0 to green at full.
                    Color hc = H.hurtT > 0f ? Color.white : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), f);
                    PutBar(H.barFill, c, top, width, height, f, hc);
                    Color cc = H.charge >= 1f ? Color.Lerp(HyPal.Bolt, Color.white, 0.5f + 0.5f * Mathf.Sin(Time.time * 14f)) : HyPal.BoltDeep;
                    PutBar(H.barCharge, c, top - c.up * (height * 0.95f), width, height * 0.45f, H.charge, cc);
                    if (H.barPoise != null) PutBar(H.barPoise, c, top + c.up * (height * 0.8f), width, height * 0.22f,
                        H.poise, H.poise >= 0.34f ? new Color(0.92f, 0.95f, 1f, 0.95f) : new Color(0.55f, 0.55f, 0.6f, 0.8f));
                }
                else
                {
                    // A regrowing head fills from 0.5 to 1. A waiting head fills from 0 to 0.5 as
                    // regrowAt nears: with a 20 s wait and 10 s left, it shows 0.25.
                    float wait = Mathf.Max(1f, Plugin.HydraRegrow.Value);
                    float f = H.growing ? (0.5f + 0.5f * H.grow)
                                        : (H.regrowAt > 0f ? 0.5f * (1f - Mathf.Clamp01((H.regrowAt - Time.time) / wait)) : 0f);
                    PutBar(H.barFill, c, top, width, height, f,
                        H.growing ? new Color(0.75f, 0.3f, 0.3f, 0.9f) : new Color(0.6f, 0.6f, 0.65f, 0.9f));
                    H.barCharge.enabled = false;
                    if (H.barPoise != null) H.barPoise.enabled = false;
                }
            }

            if (!show) { UltBar.Hide(ultBar); return; }
            Transform act = cam.transform;
            Vector3 cAt = chest;
            float cTop = chest.y;
            int alive = 0;
            Vector3 sum = Vector3.zero;
            // Every head with bars is averaged, dead heads too; alive counts bars, not living
            // heads.
            for (int h = 0; h < 3; h++)
            {
                if (heads[h].barBg == null) continue;
                sum += heads[h].pos; alive++;
                cTop = Mathf.Max(cTop, heads[h].pos.y);
            }
            if (alive > 0) cAt = sum / alive;
            // Above the highest head.
            cAt.y = cTop + 2.6f * S;
            bool can = CrownReady || Ultimate.Forced(TotalHp, TotalMax(), ultUsed);
            // Full for SiphonHolds seconds after a siphon; otherwise it shows HpNear, halved until
            // Ultimate.Elapsed reaches 25.
            float charge = Time.time - siphonedAt < SiphonHolds ? 1f
                : Ultimate.Elapsed >= 25f ? Ultimate.HpNear(TotalHp, TotalMax())
                : 0.5f * Ultimate.HpNear(TotalHp, TotalMax());
            UltBar.Show(ref ultBar, root, u, act, cAt, 4f * S, 0.12f * S, charge, can, ultUsed);
        }

        /// <summary>
        /// Distance on the ground plane, ignoring height: (3, 9, 4) against the origin gives 5.
        /// </summary>
        internal static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        #endregion
    }
}
