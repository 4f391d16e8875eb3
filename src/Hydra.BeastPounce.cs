/*
 * Per-instance state for the three-headed beast, plus its aerial grappling moves and the calls
 * that let outside code steer it in flight. Pounce and KickOffMove are coroutines that rewrite the
 * shared pose fields (pos, yaw, alt, altWant, talon, pitchAdd, crouch, roll, flap values) every
 * frame and drive each living, non-solo head through its busy, aim, look and jawWant fields.
 * Pounce crouches, leaps short of the target, drops on it, slides it while holding it down, then a
 * random contest settles whether the heads shock it or it throws her off. SkyHold must succeed
 * before SkyPose and DirectMove do anything, since both return early unless directed is set;
 * SkyRelease clears grips and hands control back through Undirect. SawCarry.CarryStep is the
 * per-frame step that hauls a victim toward a Gigan's buzzsaw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        readonly HyHead[] heads = new HyHead[3];

        // ---------------------------------------------------------------- body
        float altRate = 1.6f;

        // ---------------------------------------------------------------- ai
        float lastStomp = -100, lastTail = -100, lastGust = -100, lastLeap = -100, lastBite = -100;
        float lastCharge = -100, lastDrop = -100, lastDive = -100, lastTitanDrop = -100;
        float lastDodge = -100, lastFly = -100, lastDeflect = -100;
        float slowPrev = 1f, slowMine = -1f;

        /// <summary>
        /// Lists preallocated with capacity so they can be refilled without growing in the first
        /// frames.
        /// </summary>
        readonly List<UnitRef> foes = new List<UnitRef>(64);
        readonly List<UnitRef> tmp = new List<UnitRef>(32);
        readonly List<UnitRef> grabbed = new List<UnitRef>();
        float intimidateAt = -10f;
        readonly System.Random audioRandom = new System.Random();

        readonly AudioSource[] chargeAudio = new AudioSource[3];

        // ---------------------------------------------------------------- assembled body
        readonly Tube[] neckTube = new Tube[3];
        readonly Transform[] headT = new Transform[3];
        readonly Transform[] jawT = new Transform[3];
        readonly Transform[] legSeg = new Transform[6];
        /// <summary>
        /// One 20-sample point array per neck; all three necks share the single neckRad radius
        /// profile below.
        /// </summary>
        readonly Vector3[][] neckPts = { new Vector3[20], new Vector3[20], new Vector3[20] };
        readonly float[] neckRad = new float[20];
        readonly float[] tailRad = new float[16];
        readonly Vector3[] tailPts = new Vector3[16];
        readonly Limb[] feet = { new Limb(), new Limb() };
        readonly Wing[] wings = { new Wing(), new Wing() };

        /// <summary>
        /// Name prefixes looked up by head index (0 to 2) or side index (0 left, 1 right); the eye
        /// table is [head, side] and the digit table is [side, digit] with seven digits per side.
        /// </summary>
        static readonly string[] GNeckP = { "N0_", "N1_", "N2_" };
        static readonly string[] GHead = { "H0", "H1", "H2" };
        static readonly string[] GJaw = { "J0", "J1", "J2" };
        static readonly string[,] GEye = { { "E0L", "E0R" }, { "E1L", "E1R" }, { "E2L", "E2R" } };
        static readonly string[] GSide = { "L", "R" };
        static readonly string[] GTailP = { "TL_", "TR_" };
        static readonly string[,] GDigitN = {
            { "LD0", "LD1", "LD2", "LD3", "LD4", "LD5", "LD6" },
            { "RD0", "RD1", "RD2", "RD3", "RD4", "RD5", "RD6" } };
        /// <summary>
        /// One entry per head, indexed like heads.
        /// </summary>
        static readonly float[] GGape = { 9.3f, 9.3f, 10.4f };
        /// <summary>
        /// Seven rows of four values, one row per digit column in GDigitN.
        /// </summary>
        static readonly float[,] GDigit = {
            { -45.8f, -0.563f, 4.951f, 0f },  { 9f, -0.456f, 7.221f, 0f },      { 47.2f, -0.353f, 7.188f, 0f },
            { 77.9f, -0.156f, 6.916f, 0f },   { 94.4f, 0.042f, 4.971f, 1f },     { 100f, 0.192f, 5.639f, 2f },
            { 127.9f, 0.318f, 3.845f, 2f } };
        static readonly float[] GArm = { 0.8393f, 0.4836f, 0.2485f, 0.9174f, -0.3541f, -0.1819f };
        // where each neck's base anchors, body-local
        static readonly Vector3[] GNeckBase = {
            new Vector3(-0.8361f, 0.3864f, 2.8189f), new Vector3(-0f, 0.8655f, 3.1007f), new Vector3(0.8361f, 0.3864f, 2.8189f)
        };
        static readonly Vector3 GTailBase = new Vector3(0f, -0.0823f, -0.4679f);

        /// <summary>
        /// Static and public, so every Hydra instance shares this one map keyed by int.
        /// </summary>
        public static readonly Dictionary<int, Hydra> ByHealth = new Dictionary<int, Hydra>();

        readonly Transform[,] eyeFaces = new Transform[3, 2];
        readonly Renderer[,] eyeGlow = new Renderer[3, 2];
        /// <summary>
        /// Per-head blink timing; blinkStart begins at -100 so no blink reads as in progress at
        /// startup.
        /// </summary>
        readonly float[] blinkAt = { 0f, 0f, 0f };
        readonly float[] blinkStart = { -100f, -100f, -100f };
        readonly float[] eyePower = new float[3];
        readonly System.Random eyeRandom = new System.Random();

        float lastSawSlam = -100f;

        /// <summary>
        /// The rigidbodies and sphere colliders are paired by index, fourteen of each.
        /// </summary>
        readonly UnityEngine.Rigidbody[] boxRb = new UnityEngine.Rigidbody[14];
        readonly UnityEngine.SphereCollider[] boxCol = new UnityEngine.SphereCollider[14];
        UnityEngine.Collider[] ownCols = new UnityEngine.Collider[0];
        float boxScale = 1f;
        float hitPartAt = -100f;
        int hitPart = 3;
        float torsoHurtAt = -100f;
        float lastDown = -100f;
        float lastRoar = -100f;
        float lastHop = -100f;
        float lastCoil = -100f;

        static readonly Color Gold = new Color(1f, 0.85f, 0.35f);
        static readonly Color Amber = new Color(1f, 0.55f, 0.12f);
        static readonly Color PaleGold = new Color(1f, 0.95f, 0.72f);
        static readonly Color GhostTint = Pal.A(HyPal.Bolt, 0.5f);
        int woundKey = -1;

        readonly UnityEngine.Transform[] scarT = new UnityEngine.Transform[8];

        readonly UnityEngine.Vector3[] moodOff = new UnityEngine.Vector3[3];
        readonly UnityEngine.Vector3[] moodLook = new UnityEngine.Vector3[3];
        readonly bool[] moodLookOn = new bool[3];
        readonly bool[] moodJawOn = new bool[3];
        readonly float[] moodJaw = new float[3];
        float nextSquabbleAt = 12f;
        float nextDominionAt = 10f;

        /// <summary>
        /// Seven-entry tables read together by index; TZ rises from -0.9 to 4.6 while the other
        /// three hold a value at each of those stations.
        /// </summary>
        static readonly float[] TZ = { -0.90f, -0.30f, 0.60f, 1.80f, 3.00f, 3.90f, 4.60f };
        static readonly float[] TRX = { 0.45f, 0.85f, 1.05f, 1.20f, 1.30f, 1.10f, 0.70f };
        static readonly float[] TUP = { 0.40f, 0.80f, 0.95f, 1.05f, 1.15f, 1.00f, 0.60f };
        static readonly float[] TDN = { 0.40f, 0.80f, 1.00f, 1.15f, 1.20f, 0.95f, 0.55f };

        /// <summary>
        /// Three fingers indexed alike; for each finger the open angle is below the shut angle.
        /// </summary>
        internal static readonly float[] fingerOpen = { -12f, 28f, 66f };
        internal static readonly float[] fingerShut = { 62f, 76f, 90f };
        internal static readonly float[] fingerLen = { 7.8f, 7.2f, 6f };
        /// <summary>
        /// 24 indices taken as eight triples, each naming points 0 to 9 of a wing.
        /// </summary>
        static readonly int[] WingPanels = { 2, 3, 4, 2, 4, 5, 2, 5, 6, 2, 6, 7, 2, 7, 8, 2, 8, 9, 1, 2, 9, 0, 1, 9 };

        /// <summary>
        /// Per-head roar offsets: the middle head starts at once and faces straight ahead, the
        /// outer two lag and turn about 32 to 34 degrees to their sides.
        /// </summary>
        static readonly float[] RoarDelay = { 0.09f, 0f, 0.18f };
        static readonly float[] RoarYaw = { -32f, 0f, 34f };
        static readonly float[] RoarRise = { 12f, 18f, 4f };

        readonly Transform[] skullT = new Transform[3];
        readonly Transform[] gashT = new Transform[9];

        readonly Tube[] sinewTube = new Tube[3];
        readonly Vector3[] sinPts = new Vector3[20];
        readonly float[] sinRad = new float[20];

        float rollRate = 7f;
        float tailStretch = 1f;
        Vector3 bRight = Vector3.right;

        float tailStretchS = 1f;

        // wing.
        readonly float[] wingStrike = new float[2];
        readonly Vector3[] wingAim = new Vector3[2];
        readonly Vector3[] gWingSh = new Vector3[2], gWingEl = new Vector3[2], gWingWr = new Vector3[2];
        readonly Vector3[] gWingTrail = new Vector3[2];
        readonly float[] gWingSpread = new float[2];
        readonly Vector3[][] gTail = { new Vector3[16], new Vector3[16] };
        readonly bool[] gHeadShown = { true, true, true };
        readonly float[] gEyeLit = { -1f, -1f, -1f };
        readonly float[] gStumpF = { 1f, 1f, 1f };

        /// <summary>
        /// Every distance, reach and speed in the moves below is multiplied by S, so the
        /// choreography keeps its shape at any body scale.
        /// </summary>
        float S = 1f;                   // body scale
        float pitch = 38f, hipH = 3.5f;
        float wB = 1f;
        Vector3 fwd = Vector3.forward, right = Vector3.right, bAxis = Vector3.forward, dorsal = Vector3.up;

        readonly KaijuTerrain terrain = new KaijuTerrain();
        readonly KaijuNav nav = new KaijuNav(1.8f, 6f);
        readonly Sfx.Calls calls = new Sfx.Calls();
        private readonly Vector3[] displayTail = new Vector3[16];
        private readonly float[] displayTailRadius = new float[16];
        private Vector3 wrapUp = Vector3.up;
        private float wrapR = 1f;

        readonly Dictionary<UnitRef, Vector3> giantsSeenH = new Dictionary<UnitRef, Vector3>();
        readonly List<UnitRef> fallenH = new List<UnitRef>();
        float biteSoundAt = -10f;

        float lastSiphon = -100f;

        float siphonedAt = -100f;
        Color siphoned = new Color(1f, 0.85f, 0.35f);
        readonly HashSet<int> drainedDead = new HashSet<int>();

        readonly SkinGlow[] neckGlow = new SkinGlow[3];

        float lastStagger = -100f;
        float downSide = 1f;
        float lastPounce = -100f;

        // ---------------------------------------------------------------- aerial moves

        private IEnumerator Pounce(UnitRef t)
        {
            // The target is pinned for 4.5 s before the crouch begins, covering the leap and drop
            // that follow.
            Behemoth b = t.beast;
            lastPounce = Time.time;
            beamsLocked = true;
            b.StayDown(4.5f);

            // Crouch and let fly at her feet.
            float tt = 0f;
            // Crouch phase of 0.45 s; yaw turns toward the target at up to 200 degrees per second,
            // but only while it is more than 1 unit away flat, which keeps Atan2 off a near-zero
            // vector.
            while (tt < 0.45f)
            {
                float dt2 = Time.deltaTime;
                tt += dt2;
                float q = Fx.SS(0f, 1f, tt / 0.45f);
                Vector3 d = b.GroundPos - pos; d.y = 0f;
                if (d.sqrMagnitude > 1f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 200f * dt2);
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    h.busy = true;
                    // (i - 1) gives -1, 0 and 1, so the heads fan out 1.6 S to the left, centre
                    // and right ahead of their bases.
                    h.aim = h.basePos + fwd * (4.6f * S) + Vector3.up * (0.6f * S) + right * ((i - 1) * 1.6f * S);
                    h.look = b.BodyCenter; h.jawWant = 0.3f;
                }
                wingAct = q; wingSweep = -0.3f; crouch = 0.9f * q;
                yield return null;
            }

            // leaps
            Vector3 start = pos;

            Vector3 bb = OnGround(pos);
            Fx3D.DustBlast(bb, 3f * S); Fx.Debris(bb, 10, 8f);
            Fx.Blast(pos, 8f * S, 7f);
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.45f);
            // A high altRate makes the body track alt almost at once during the flight phases.
            altRate = 40f; crouch = 0f; wingAct = 0f;

            // the strike
            tt = 0f;
            while (tt < 0.95f)
            {
                float dt2 = Time.deltaTime;
                tt += dt2;
                float q = Mathf.Clamp01(tt / 0.95f);
                // Recomputed each frame because the target may move; it lands 78% of the way, e.g.
                // from x = 0 toward a target at x = 10 the end point is x = 7.8.
                Vector3 to = Vector3.Lerp(start, b.GroundPos, 0.78f);   // 22% short
                Vector3 p = Vector3.Lerp(start, to, Fx.SS(0f, 1f, q));
                pos = new Vector3(p.x, pos.y, p.z);
                CanStand(pos);
                // Altitude follows a quarter sine and peaks at 11 S when q reaches 1; at S = 1 and
                // q = 0.5 it is about 7.8.
                alt = 11f * S * Mathf.Sin(q * Mathf.PI * 0.5f);
                altWant = alt;
                flapBoost = 1f; flapRate = 11f;
                pitchAdd = 34f * Fx.SS(0.3f, 1f, q);
                talon = Fx.SS(0.4f, 1f, q);
                Vector3 se = b.GroundPos - pos; se.y = 0f;
                if (se.sqrMagnitude > 1f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(se.x, se.z) * Mathf.Rad2Deg, 200f * dt2);
                yield return null;
            }

            // drops onto him
            Vector3 top = pos;
            // The drop direction comes from the take-off point, not the current position, and
            // falls back to fwd when the flat vector is near zero.
            Vector3 dir = b.GroundPos - start;
            float h0 = alt;
            dir.y = 0f; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd;
            Sfx.Play(Sfx.Dash, chest, 1f, 0.5f);
            tt = 0f;
            while (tt < 0.26f)
            {
                tt += Time.deltaTime;
                float q = Mathf.Clamp01(tt / 0.26f);
                Vector3 p = Vector3.Lerp(top, b.GroundPos, q);
                pos = new Vector3(p.x, pos.y, p.z);
                // Squaring q keeps her high at first and then falls fast, from the leap height
                // down to 1.3 S.
                alt = Mathf.Lerp(h0, 1.3f * S, q * q);
                altWant = alt;
                talon = 1f; pitchAdd = 34f; flapBoost = 0.2f;
                Fx.Line(chest, chest + Vector3.up * (7f * S) - dir * (3f * S), 0.6f * S, Pal.A(Color.white, 0.35f), 0.12f, true);
                yield return null;
            }
            PounceFx(b.GroundPos, 1.2f);

            // the carry — she holds him there
            if (!b.HoldDown())
            {
                altRate = 6f; altWant = 0f; talon = 0f;
                yield break;
            }
            // Slide starts at 20 S and loses 14 S per second, so it lasts about 1.4 s and covers
            // roughly 14 S before falling under 0.6 S; it also stops if the target stops fighting.
            float v = 20f * S;
            float cut = 0f;
            while (v > 0.6f * S && b.Fighting)
            {
                float dt2 = Time.deltaTime;
                v = Mathf.MoveTowards(v, 0f, 14f * S * dt2);
                b.HeldSlide(dir * (v * dt2));
                b.HeldPose();
                pos = new Vector3(b.GroundPos.x, pos.y, b.GroundPos.z);
                CanStand(pos);
                alt = 1.3f * S; altWant = alt; talon = 1f; pitchAdd = 8f; flapBoost = 0.5f;
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    h.busy = true;
                    h.aim = h.basePos + fwd * (3.5f * S) - Vector3.up * (0.5f * S) + right * ((i - 1) * 1.8f * S);
                    h.look = b.BodyCenter;
                }
                // cut sums the distance slid, firing one burst of ground effects behind her for
                // every 1.5 S travelled.
                cut += v * dt2;
                if (cut > 1.5f * S)
                {
                    cut = 0f;
                    Vector3 bc = OnGround(pos - dir * (2f * S));
                    Fx.GroundCrack(bc, Vector3.up, 2.8f * S, false);
                    Fx.Scorch(bc, Vector3.up, 2f * S);
                    Fx3D.DustPuff(bc + right * (2f * S) + Vector3.up * 0.4f, 2.2f * S);
                    Fx3D.DustPuff(bc - right * (2f * S) + Vector3.up * 0.4f, 2.2f * S);
                    Fx3D.Pebbles(bc, -dir, 4, 8f, S);
                    Fx.Blast(bc, 6f * S, 7f); ScreenFx.Shake(0.5f, 0.12f);
                }
                yield return null;
            }

            if (!b.Fighting)
            {
                altRate = 6f; altWant = 0f; talon = 0f;
                yield break;
            }

            // the moment: the foe braces
            bool holdsUs = UnityEngine.Random.value < Mathf.Clamp(0.5f + 0.6f * (Energy - b.Energy), 0.2f, 0.8f);
            KaijuMusic.Moment(holdsUs ? u : b.MusicUnit, false);

            if (!holdsUs)
            {
                b.ThrowOffRider(u);   // she was his rider; his break throws her off
                yield break;
            }

            // Shock phase of 1.4 s: for the first 0.3 s the heads rear 3 S above the target with
            // jaws wide, then strike down with jaws nearly closed.
            Roar(0.8f);
            float zap = 0f;
            tt = 0f;
            while (tt < 1.4f && b.Fighting)
            {
                float dt2 = Time.deltaTime;
                tt += dt2;
                b.HeldPose();
                alt = 1.3f * S; altWant = alt; talon = 1f; pitchAdd = -6f; flapBoost = 0.3f;
                bool firing = tt > 0.3f;
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    Vector3 mm = b.BodyCenter + right * ((i - 1) * 1.6f * S) + Vector3.up * (0.4f * S);
                    Vector3 hv = mm - h.basePos;
                    // Each head's target point is pulled back to at most 5.8 S from its neck base
                    // so the neck is not stretched past that reach.
                    if (hv.magnitude > 5.8f * S) mm = h.basePos + hv.normalized * (5.8f * S);
                    h.busy = true;
                    h.aim = firing ? mm : mm + Vector3.up * (3f * S);
                    h.look = mm - Vector3.up;
                    h.jawWant = firing ? 0.15f : 1f;
                }
                zap -= dt2;
                // At most one burst per frame, about every 0.07 s, so roughly fifteen bursts over
                // the 1.1 s firing window; each one also makes the target thrash.
                if (firing && zap <= 0f)
                {
                    zap = 0.07f;
                    for (int i = 0; i < 3; i++)
                    {
                        HyHead h = heads[i];
                        if (!h.alive || h.solo) continue;
                        Fork(h.basePos, h.pos, 0.2f * S);
                        Fork(Mouth(h), b.BodyCenter + UnityEngine.Random.insideUnitSphere * (3.5f * S), 0.16f * S);
                    }
                    Fork(chest, hips + UnityEngine.Random.insideUnitSphere * (2f * S), 0.14f * S);
                    Zap(b.BodyCenter + UnityEngine.Random.insideUnitSphere * (2f * S), 2.4f * S);
                    Fx3D.Flash(b.BodyCenter, HyPal.Bolt, 26f * S, 5f, 0.1f);
                    ScreenFx.Shake(0.7f, 0.1f);
                    b.Thrash();
                }
                yield return null;
            }

            if (b.Fighting)
            {
                Zap(b.BodyCenter, 5f * S, true);
                Fx.Star(b.BodyCenter, 9f * S, HyPal.BoltCore, 0.14f);
                ScreenFx.Impact(b.BodyCenter, Element.Steel, 1.5f, true, HyPal.BoltCore);
                // The music state is read before the damage share is applied and passed to Hit
                // after it, so the two calls bracket the hit.
                float kv = KaijuMusic.Before(u, b.MusicUnit); b.TakeShare(0.25f); KaijuMusic.Hit(u, b.MusicUnit, kv);
                for (int i = 0; i < 3; i++) heads[i].charge *= 0.5f;
            }
            // Every non-solo head is freed, living or not, and left with its jaw half open.
            for (int i = 0; i < 3; i++) if (!heads[i].solo) { heads[i].busy = false; heads[i].jawWant = 0.6f; }
            b.HoldRelease(true);

            // back out and settle, the wings fan once as he comes off
            Vector3 from = pos;
            // She backs off 9 S along the drop direction unless that spot is not standable, in
            // which case she stays put.
            Vector3 back = pos - dir * (9f * S);
            if (!CanStand(back)) back = pos;
            Sfx.Play(Sfx.Whoosh, chest, 1f, 0.5f);
            Fx3D.DustBlast(OnGround(pos), 2.4f * S);

            tt = 0f;
            while (tt < 0.75f)
            {
                tt += Time.deltaTime;
                float q = Mathf.Clamp01(tt / 0.75f);
                Vector3 p = Vector3.Lerp(from, back, Fx.Out(q));
                pos = new Vector3(p.x, pos.y, p.z);
                // Altitude blends a straight descent from 1.3 S with a sine hop of 3 S; at q = 0.5
                // that is 0.65 S + 3 S = 3.65 S.
                alt = 1.3f * S * (1f - q) + Mathf.Sin(q * Mathf.PI) * 3f * S;
                altWant = alt; flapBoost = 1f; flapRate = 10f;
                talon = 1f - q; pitchAdd = 8f * (1f - q);
                yield return null;
            }
            alt = 0f; altWant = 0f; talon = 0f;
            CanStand(pos);
            Fx3D.DustBlast(OnGround(pos), 2.4f * S);
            Sfx.Play(Sfx.Thump, pos, 0.9f, 0.5f); Sfx.GroundHit(pos);
            ScreenFx.Shake(0.7f, 0.25f);
            sagVel -= 2f * S;
            // The wait is stepped inside this coroutine with MoveNext, so the pause is part of
            // this move rather than a separate coroutine.
            IEnumerator wait = Wait(0.4f);
            while (wait.MoveNext()) yield return null;
        }

        internal void KickOff(UnitRef rider)
        {
            // Ignored unless she is fighting and the rider carries a beast; holding state is
            // cleared and the current move ended before the kick-off starts.
            if (!Fighting || rider == null || rider.beast == null) return;
            heldDown = false; downT = 0f;   // she is not holding him any more
            EndMove();
            StartCoroutine(Run(KickOffMove(rider.beast)));
        }

        IEnumerator KickOffMove(Behemoth b)
        {
            beamsLocked = true;
            float tt = 0f;
            float zap = 0f;
            // One-second phase lying on her side (roll 70 degrees toward downSide) while the heads
            // bite at the rider's head; bolts and shocks begin after 0.3 s.
            while (tt < 1.0f && b.Fighting)
            {
                float dt2 = Time.deltaTime;

                tt += dt2;
                roll = -downSide * 70f;
                crouch = 2f; pitchAdd = -(wB * 26f);
                bool firing = tt > 0.3f;
                Vector3 hp = b.HeadPoint;
                for (int i = 0; i < 3; i++)
                {
                    HyHead h = heads[i];
                    if (!h.alive || h.solo) continue;
                    {
                        Vector3 bv = hp - h.basePos;
                        h.busy = true;
                        // Each head reaches along the line to the rider's head, stopping 2.2 S
                        // short of it and never past 5.6 S, with sideways spacing of 1.2 S.
                        h.aim = h.basePos + bv.normalized * Mathf.Min(bv.magnitude - 2.2f * S, 5.6f * S) + right * ((i - 1) * 1.2f * S);
                    }
                    h.look = hp; h.jawWant = 1f;
                    if (firing && h.bolt != null) h.bolt.Set(Mouth(h), hp + UnityEngine.Random.insideUnitSphere * (0.5f * S), 0.5f * S, 0.4f * S);
                }
                zap -= dt2;
                if (firing && zap <= 0f)
                {
                    zap = 0.09f;
                    Zap(hp + UnityEngine.Random.insideUnitSphere * S, 2.4f * S);
                    Fx3D.Flash(hp, HyPal.Bolt, 24f * S, 5f, 0.1f);
                    ScreenFx.Shake(0.6f, 0.1f);
                }
                yield return null;
            }
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                // Only heads whose beam timer is below zero have their bolt switched off; all
                // heads lose half their charge.
                if (h.beamT < 0f && h.bolt != null) h.bolt.Off();
                h.charge *= 0.5f;
            }
            if (b.Fighting)
            {
                Zap(b.HeadPoint, 4f * S, true);
                float kv = KaijuMusic.Before(u, b.MusicUnit); b.TakeShare(0.2f); KaijuMusic.Hit(u, b.MusicUnit, kv);
            }
            // Shove direction points from her to him, with fwd as fallback when they overlap.
            Vector3 away = b.GroundPos - pos; away.y = 0f;
            away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
            altRate = 40f;
            tt = 0f;
            // Shove phase of 0.32 s: roll eases from 70 to 42 degrees, crouch from 2 to 1.4, she
            // hops up to 0.7 S, and talons snap shut once q passes 0.6.
            while (tt < 0.32f)
            {
                tt += Time.deltaTime;
                float q = Mathf.Clamp01(tt / 0.32f);
                roll = -downSide * 70f * (1f - 0.4f * q);
                crouch = 2f - 0.6f * q;
                pitchAdd = -(wB * 26f) + 20f * q;
                alt = 0.7f * S * Mathf.Sin(q * Mathf.PI); altWant = alt;
                talon = q < 0.6f ? 0f : 1f;
                yield return null;
            }
            if (b.Fighting)
            {
                Vector3 hp = b.BodyCenter;
                Fx.Clash(hp, away);
                Fx.Ring(hp, Fx.Rot(away, Vector3.up), 1f * S, 8f * S, 0.3f, Pal.A(Color.white, 0.7f), true);
                ScreenFx.Impact(hp, Element.Steel, 1.3f, true, HyPal.BoltCore);
                ScreenFx.Hitstop(0.08f, 0.05f);
                ScreenFx.Shake(1.1f, 0.35f);
                Sfx.Play(Sfx.Thump, hp, 1f, 0.45f);
                b.KickedOff(away);
            }
            alt = 0f; altWant = 0f; talon = 0f;
            for (int i = 0; i < 3; i++) if (!heads[i].solo) { heads[i].busy = false; heads[i].jawWant = 0f; }
            // Getting up runs inline with MoveNext, so the kick-off ends only when she is back on
            // her feet.
            IEnumerator getUp = GetUp();
            while (getUp.MoveNext()) yield return null;
        }

        // ---------------------------------------------------------------- directed flight

        internal bool SkyHold()
        {
            // Only works while she is free and aloft and combat allows it; on success it
            // interrupts her, marks her directed and busy, locks beams and binds her to a sky
            // combat.
            if (!Free || !Aloft) return false;
            if (!Combat.May(u)) return false;
            Interrupt();
            directed = true;
            vsAt = Time.time;
            busy = true;
            beamsLocked = true;
            stance = Stance.Fly;
            stanceSince = Time.time;
            Combat.Bind(u, Combat.Kind.Sky);
            return true;
        }

        /// <summary>
        /// Returns early unless SkyHold set directed; each call refreshes vsAt and overrides her
        /// pose for that frame.
        /// </summary>
        internal void SkyPose(Vector3 chestAt, float yawDeg, float rollDeg, float pitchDeg, float flap, float spread)
        {
            if (!directed) return;
            vsAt = Time.time;
            stance = Stance.Fly;
            yaw = yawDeg;
            Vector3 ahead = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // chestAt is the chest, so the body origin is placed 2.5 S behind it along the new
            // heading.
            pos = new Vector3(chestAt.x - ahead.x * 2.5f * S, pos.y, chestAt.z - ahead.z * 2.5f * S);
            // Altitude is the chest height above ground minus 2.2 S, floored at 0.5 S; with S = 1
            // and a chest 10 above ground it gives 7.8.
            alt = Mathf.Max(0.5f * S, chestAt.y - groundY - 2.2f * S);
            altWant = alt;
            roll = rollDeg; pitchAdd = pitchDeg;
            flapBoost = flap; wingAct = spread; wingSweep = 0f;
            // Speed and stride are zeroed so her own locomotion adds no drift on top of the set
            // pose.
            curSpeed = 0f;
            stride = Vector3.zero;
        }

        internal Vector3 Chest { get { return chest; } }

        internal void SkyRelease()
        {
            // Every head loses its grip; only non-solo heads are freed from busy, before control
            // is handed back.
            for (int i = 0; i < 3; i++) { heads[i].gripped = false; if (!heads[i].solo) heads[i].busy = false; }
            wingAct = 0f;
            Undirect();
        }

        internal void Hinder(float seconds)
        {
            // Can only push the next move later, never earlier, and does nothing unless she is
            // fighting.
            if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }

        internal void Mend(float frac)
        {
            // Each living head heals by frac of its max, with frac clamped to 0..1 and the result
            // capped at max.
            if (!Fighting) return;
            for (int i = 0; i < 3; i++)
                if (heads[i].alive) heads[i].hp = Mathf.Min(heads[i].max, heads[i].hp + Mathf.Clamp01(frac) * heads[i].max);
        }

        internal void SapBeam()
        {
            // Caps each head's charge at 0.85 and never raises it.
            for (int i = 0; i < 3; i++) heads[i].charge = Mathf.Min(heads[i].charge, 0.85f);
        }

        /// <summary>
        /// Out-of-range indices report false here, while HeadPoint and HeadDir clamp them to the
        /// nearest head, e.g. -1 reads head 0 and 5 reads head 2.
        /// </summary>
        internal bool HeadAlive(int h) { return h >= 0 && h < 3 && heads[h].alive; }

        internal Vector3 HeadPoint(int h) { return heads[Mathf.Clamp(h, 0, 2)].pos; }

        internal Vector3 HeadDir(int h) { return heads[Mathf.Clamp(h, 0, 2)].dir; }

        /// <summary>
        /// Only horizontal movement is applied, and only while directed; vsAt is refreshed as in
        /// SkyPose.
        /// </summary>
        internal void DirectMove(Vector3 delta)
        {
            if (!directed) return;
            vsAt = Time.time;
            delta.y = 0f;
            pos += delta;
        }

        private sealed partial class SawCarry
        {
            public Gigan gigan;
            public Hydra owner;
            public Vector3 from;
            public Vector3 gfw;
            public bool titan;
            public UnitRef victim;
            public List<UnitRef> small;
            public float tick;
            public Vector3 away;
            public float released;
            public Vector3 relAt;
            public Action<float, float> phaseA;
            public Action<float, float> phaseB;
            public Action<float, float> phaseC;

            /// <summary>
            /// Called with progress q in 0..1 and a value h passed on to MoveToward; the hold is
            /// re-offered on every step.
            /// </summary>
            internal void CarryStep(float q, float h)
            {
                float e = Fx.SS(0f, 1f, q);
                gigan.OfferHold(owner.u);
                // The carry point eases from the start toward a spot ahead of the buzzsaw front,
                // by the victim's girth plus 0.4 S for a titan or 0.8 S otherwise.
                Vector3 at = Vector3.Lerp(from, gigan.BuzzsawFront + gfw * (titan ? KaijuOps.Girth(victim) + 0.4f * owner.S : 0.8f * owner.S), e);
                // A titan is held whole and tilted by up to 20 degrees, while each small unit is
                // carried to a random point within 0.5 S of the carry point.
                if (titan) KaijuOps.Hold(victim, at, 0f, -20f * e);
                else
                    for (int i = 0; i < small.Count; i++)
                        Hydra.Carry(small[i], at + UnityEngine.Random.insideUnitSphere * (0.5f * owner.S));
                // She flies at least 2 S up and 1 S above the carry point, steering for a spot 4 S
                // past it along the saw's forward direction.
                owner.altWant = Mathf.Max(2f * owner.S, at.y - owner.groundY + 1f * owner.S);
                owner.MoveToward(at + gfw * (4f * owner.S), 24f * owner.S, 0.5f * owner.S, h, 300f);
                owner.pitchAdd = -20f * e;
            }
        }
    }
}
