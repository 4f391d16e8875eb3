/*
 * Holds the shared geometry and the per-part data for a four-vine plant kaiju, along with the
 * scripted steps that drive its bigger moves. The static arrays hold body-local rest positions: a
 * few body anchors and four eleven-point vine chains, with per-vine tables indexed by vine number.
 * Small sealed classes carry the state of spears, growths, roots, tendrils, wall pieces, acid and
 * thrown units, and Vine tracks each vine's health, state timer and pose. Each step class keeps
 * what one move needs, such as the owner, a prey and some anchor points, and exposes methods
 * taking a progress q and a time step h. These methods write straight into the owner's shared
 * fields (vel, headAim, jawWant, squash, under) and steer vines through VineTo. HaulAside and
 * CrossStrike reach the prey and aim point through a Haul or CrossAim they share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // ---- Biollante ----------------------------------------------------------
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        public static readonly Dictionary<int, Biollante> ByHealth = new Dictionary<int, Biollante>();
        internal static readonly List<Biollante> All = new List<Biollante>();
        internal static readonly Color CinemaColor = new Color(0.78f, 0.95f, 0.2f);

        /// <summary>
        /// Body-local anchor points in unscaled units; code that places things in the world
        /// multiplies offsets like these by the owner's S.
        /// </summary>
        private static readonly Vector3 BiTrunk = new Vector3(0, 3.12f, 0);
        private static readonly Vector3 BiNeck = new Vector3(0, 6.63f, 0.39f);
        private static readonly Vector3 BiHead = new Vector3(0, 10.9f, 4.8f);
        private static readonly Vector3 BiJaw = new Vector3(0, 10.45f, 5.3f);
        /// <summary>
        /// Unit-length direction, since 0.3917² + 0.9201² ≈ 1, tilted downward from straight ahead.
        /// </summary>
        private static readonly Vector3 BiHeadFwd = new Vector3(-0, -0.3917f, 0.9201f);
        private static readonly Vector3 BiMouth = new Vector3(0, -1.8485f, 3.7369f);
        private static readonly Vector3 BiCore = new Vector3(0.1946f, 2.366f, 2.3166f);

        /// <summary>
        /// Four chains of eleven points each, matching the eleven-entry p array in Vine. Chains 0
        /// and 1 start forward (positive z) on the right and left, and chains 2 and 3 start behind
        /// (negative z) on the left and right. Each rises to roughly 16–18 units high.
        /// </summary>
        private static readonly Vector3[][] BiVine = new Vector3[4][]
        {
            new[] { new Vector3(3.0076f, 3.7359f, 1.5232f), new Vector3(5.1687f, 3.7359f, 3.7275f), new Vector3(7.3298f, 3.7359f, 5.9318f), new Vector3(9.5586f, 3.808f, 8.0637f), new Vector3(11.996f, 4.128f, 9.9266f), new Vector3(14.5202f, 4.9636f, 11.4665f), new Vector3(16.4229f, 6.7339f, 13.0907f), new Vector3(17.3879f, 9.2452f, 14.5661f), new Vector3(17.6824f, 12.1352f, 15.5953f), new Vector3(17.6899f, 14.6562f, 17.3466f), new Vector3(17.0547f, 16.2486f, 19.8474f) },
            new[] { new Vector3(-3.5244f, 2.798f, 1.2808f), new Vector3(-5.6735f, 2.798f, 3.4729f), new Vector3(-7.8226f, 2.798f, 5.6649f), new Vector3(-10.0474f, 2.8789f, 7.7756f), new Vector3(-12.4792f, 3.2076f, 9.6158f), new Vector3(-14.9829f, 4.0703f, 11.1395f), new Vector3(-16.8468f, 5.857f, 12.7593f), new Vector3(-17.7845f, 8.3694f, 14.2156f), new Vector3(-18.0702f, 11.2438f, 15.2399f), new Vector3(-18.0718f, 13.7426f, 16.9935f), new Vector3(-17.4333f, 15.3141f, 19.4859f) },
            new[] { new Vector3(-1.7345f, 2.5644f, -2.904f), new Vector3(-4.5921f, 2.5644f, -2.904f), new Vector3(-7.4496f, 2.5644f, -2.904f), new Vector3(-10.3071f, 2.5669f, -2.9046f), new Vector3(-13.0295f, 3.3158f, -3.077f), new Vector3(-15.097f, 5.2199f, -3.4455f), new Vector3(-16.576f, 7.6417f, -3.7039f), new Vector3(-17.5253f, 10.3234f, -3.5268f), new Vector3(-17.887f, 13.1454f, -3.3003f), new Vector3(-18.3307f, 15.875f, -2.6258f), new Vector3(-18.7177f, 18.1325f, -0.9946f) },
            new[] { new Vector3(2.2454f, 2.4483f, -3.6909f), new Vector3(5.0565f, 2.4483f, -3.6909f), new Vector3(7.8676f, 2.4483f, -3.6909f), new Vector3(10.6779f, 2.4728f, -3.6968f), new Vector3(13.3069f, 3.3652f, -3.8998f), new Vector3(15.2609f, 5.3255f, -4.2731f), new Vector3(16.6755f, 7.7354f, -4.4883f), new Vector3(17.5652f, 10.388f, -4.2964f), new Vector3(17.9018f, 13.167f, -4.0722f), new Vector3(18.347f, 15.8431f, -3.3768f), new Vector3(18.7206f, 18.0407f, -1.742f) },
        };
        /// <summary>
        /// This and the next two tables hold one entry per vine and are indexed by the vine's k.
        /// </summary>
        private static readonly float[] BiVineGape = { 46.9f, 46.9f, 46.9f, 46.9f };
        private static readonly Vector3[] BiVineMouth = { new Vector3(-1.2891f, -1.3465f, 2.004f), new Vector3(0, -0.4367f, 2.033f), new Vector3(-1.7605f, -1.164f, 1.5792f), new Vector3(-0.9329f, -1.4408f, 1.6557f) };
        /// <summary>
        /// MouthAt adds this length, scaled by S, along the head's forward axis to find the mouth.
        /// </summary>
        private static readonly float[] BiVineHeadLen = { 2.496f, 3.238f, 1.779f, 1.593f };

        private sealed class Spear
        {
            public BiLimb limb;
            public Vector3 at, dir, bendDir;
            public float born, hold, len, phase;
            public bool on, thin;
        }

        private sealed class Growth
        {
            public BiLimb limb;
            public bool on, crawler;
            public Vector3 at, tip, lean, md = Vector3.forward;
            public float born, until, hp, hpMax, strikeAt, strikeT = -1f, phase, len, gape;
            public UnitRef prey;
        }

        private sealed class RootLimb
        {
            public BiLimb limb;
            public float ang;
            public Vector3 tip;
            public Vector3 from, to;
            public float torn, stepT = -1f;
            public bool set;
        }

        private sealed class Tendril
        {
            public BiLimb limb;
            public Vector3 want, at;
            public float w, wNow, ang, phase, nextAt, ownT = -1f;
            public UnitRef prey;
        }

        private sealed class Flung
        {
            public UnitRef o;
            public Vector3 from, to, spin;
            public float t, len, h;
            public bool held;
        }

        private sealed class WallSec
        {
            public Vector3 a, b;
            /// <summary>
            /// braceAt starts far in the past rather than at zero.
            /// </summary>
            public float hp, max, hitAt, regrowAt, fxAt, braceAt = -100f;
            public bool open;
        }

        private sealed class WallRoot
        {
            public BiLimb limb;
            public int sec, kind;
            public Vector3 p0, p1, p2, p3;
            public float start, grow, rate, thick, phase, twistR, turns, broken, scorch, shock;
            public Vector3 kick, kickV;
            public bool on, rose;
        }

        private sealed class WallHead
        {
            public BiLimb limb;
            public bool on;
            public float u, h, t, until, gape, phase, strikeT = -1f;
            public Vector3 tip, md = Vector3.forward;
            public UnitRef prey;
        }

        // ---- one vine ----
        private sealed class Vine
        {
            /// <summary>
            /// Index into the per-vine tables above, fixed for the vine's life.
            /// </summary>
            public readonly int k;
            private readonly float S;
            public float hp, max, headHp, headMax, regrow, flash, jaw, jawWant, swell;
            public bool headGone, severed, set, low, claimed, hitDone, rising;
            public Vector3 tipWant, bend, headAt, from, to, mid, idleAt;
            public int trailI, trailN;
            public float trailK;
            public VS state;
            public float stateT, stateLen, nextAt, idleUntil, tickAt, stunUntil = -100f, frenzyUntil = -100f;
            public int idleKind, slapKind, aimKind, holdMode;
            public UnitRef prey, provoked;
            public float acid = 0.4f, reachK = 1f, loose = 1f, stiff = 1f, slither = 1.2f, waveSpeed = 2.6f;
            public Vector3 mouthDir = Vector3.forward;
            public Quaternion headRot = Quaternion.identity;
            /// <summary>
            /// Eleven joint positions, one per point of the matching BiVine chain.
            /// </summary>
            public readonly Vector3[] p = new Vector3[11];
            public readonly Vector3[] trail = new Vector3[7];
            /// <summary>
            /// Health scales with the owner's maxHp. With maxHp 10000, the vine gets 500 and its
            /// head 350. Vines first act in a staggered order at 2, 2.7, 3.4 and 4.1 seconds. Acid
            /// starts at 0.3, 0.45, 0.6 and 0.75, which overrides the 0.4 field default.
            /// </summary>
            public Vine(int k, float s, float maxHp)
            {
                this.k = k; S = s;
                max = 0.05f * maxHp; hp = max;
                headMax = 0.035f * maxHp; headHp = headMax;
                nextAt = 2f + k * 0.7f;
                acid = 0.3f + 0.15f * k;
            }
            public Vector3 MouthAt { get { return headAt + headRot * new Vector3(0, 0, BiVineHeadLen[k]) * S; } }
            public bool Whole { get { return !headGone && !severed; } }
            /// <summary>
            /// Restarts the state clock and clears hitDone, so a new state can land its hit again.
            /// </summary>
            public void Go(VS s, float len) { state = s; stateT = 0; stateLen = len; hitDone = false; }
            /// <summary>
            /// stunUntil only ever grows: stunned until t+3 and hit with Stun(1) at t, it keeps
            /// t+3. The Recoil state still lasts only the new 1 second, and prey is dropped either
            /// way.
            /// </summary>
            public void Stun(float seconds)
            {
                stunUntil = Mathf.Max(stunUntil, Time.time + seconds);
                prey = null;
                Go(VS.Recoil, seconds);
            }
            /// <summary>
            /// Only pulls the next action earlier, to 0.05–0.4 s from now, and never delays it.
            /// </summary>
            public void Provoke(UnitRef by) { provoked = by; nextAt = Mathf.Min(nextAt, Time.time + UnityEngine.Random.Range(0.05f, 0.4f)); }
        }

        private sealed class Shove
        {
            public UnitRef o;
            public Vector3 v;
            public float left;
        }

        private sealed class Glob
        {
            public Vector3 p, v;
            public float power, life, share = -1f;
            public bool big;
        }

        private sealed class AcidPool
        {
            public Vector3 at;
            public float r, until, tickAt;
        }

        // ---- scripted steps ----
        // Sinks at g0 and bursts back out of the ground at g1.
        private sealed class BurrowDive
        {
            public Biollante owner;
            public Vector3 g0, g1;
            public bool burst;

            /// <summary>
            /// q runs as progress through the dive, and h scales per-second rates and the chance of
            /// effects each call. Jaw opening follows sin(q·π), peaking at q = 0.5. Every remaining
            /// tendril is anchored 8.591·S out on the ground and 2·S below it.
            /// </summary>
            internal void Dive(float q, float h)
            {
                Biollante me = owner;
                me.vel = Vector3.zero;
                me.headBusy = true;
                me.headAim = me.neckPos + me.fwd * (4f * me.S) + Vector3.up * (12f * me.S);
                me.headLift = 0.8f;
                me.jawWant = Mathf.Sin(q * Mathf.PI);
                for (int i = 0; i < me.tendrilsLeft; i++)
                {
                    Tendril td = me.tendrils[i];
                    td.w = 1f;
                    td.want = me.OnGround(me.pos + Quaternion.Euler(0f, me.yaw + td.ang, 0f) * Vector3.forward * (8.591f * me.S)) - Vector3.up * (2f * me.S);
                }
                me.under = Fx.SS(0.15f, 1f, q);
                // Each vine's goal starts out and up from the ground point under its root by 0.3
                // and 0.45 of its reach. Both offsets shrink with 1 − q, so at q = 1 the goal sits
                // on the ground right under the root.
                for (int k = 0; k < 4; k++)
                {
                    Vine vine = me.vines[k];
                    float reach = me.vineRest[k] * me.S;
                    Vector3 root = me.VineBase(k);
                    vine.rising = q < 0.85f;
                    Vector3 goal = new Vector3(root.x, me.groundY, root.z) + me.VineFlatOut(k) * (reach * 0.3f * (1f - q)) + Vector3.up * (reach * 0.45f * (1f - q));
                    me.VineTo(vine, goal, Vector3.up, 0.4f, 1.5f);
                }
                // Chance per call is h·16, about 27% at 60 calls a second (h ≈ 1/60).
                if (UnityEngine.Random.value < h * 16f)
                {
                    Vector3 spot = me.OnGround(g0 + UnityEngine.Random.insideUnitSphere * (8.591f * me.S));
                    Fx3D.DustPuff(spot, 1.6f * me.S * Titans.Smoke);
                    Fx3D.Pebbles(spot, Vector3.up, 4, 8f, 0.8f * me.S);
                }
                me.squash = -0.1f * q;
            }

            /// <summary>
            /// Vines fan out on the diagonals at yaw + 45°, 135°, 225° and 315° around g1. lift
            /// reaches 1 once q·2.2 hits 1 (q ≈ 0.45).
            /// </summary>
            internal void Surface(float q, float h)
            {
                Biollante me = owner;
                me.vel = Vector3.zero;
                for (int k = 0; k < 4; k++)
                {
                    Vine vine = me.vines[k];
                    float reach = me.vineRest[k] * me.S;
                    vine.rising = true;
                    Vector3 dir = Quaternion.Euler(0f, me.yaw + 45f + 90f * k, 0f) * Vector3.forward;
                    float lift = Mathf.Sin(Mathf.Clamp01(q * 2.2f) * Mathf.PI * 0.5f);
                    Vector3 landing = me.OnGround(g1 + dir * (reach * 0.55f)) + Vector3.up * (1.2f * me.S);
                    // Before q = 0.45, vines rear up above g1 loosely (0.9), pointing up. After
                    // that they snap (0.1) to a ground point 0.55 of their reach out, aimed
                    // outward and down.
                    bool early = q < 0.45f;
                    me.VineTo(vine,
                        early ? g1 + dir * (reach * 0.5f) + Vector3.up * (reach * 0.35f * lift) : landing,
                        early ? Vector3.up : dir + Vector3.down * 0.5f,
                        early ? 0.9f : 0.1f, 2f);
                }
                me.under = 1f - Fx.SS(0.4f, 1f, q);
                me.headBusy = true;
                // With no living target, the head looks 20·S straight ahead of the body centre.
                me.headAim = Alive(me.target) ? Aim(me.target) : me.C + me.fwd * (20f * me.S);
                me.headLift = 0.5f * (1f - q);
                me.jawWant = 1f - 0.7f * q;
                if (UnityEngine.Random.value < h * 20f)
                {
                    Vector3 spot = me.OnGround(g1 + UnityEngine.Random.insideUnitSphere * (9.591f * me.S));
                    Fx3D.DustPuff(spot, 1.8f * me.S * Titans.Smoke);
                    Fx3D.Pebbles(spot, Vector3.up, 5, 11f, 0.9f * me.S);
                }
                // The eruption fires once per instance: the burst flag stops later calls, and
                // nothing here clears it.
                if (burst || q < 0.45f) { return; }
                burst = true;
                Fx3D.DustBlast(g1, 4f * me.S * Titans.Smoke);
                Fx.GroundCrack(g1, Vector3.up, 12.591f * me.S, false, false, false);
                KaijuWorld.Hit(g1, 6f * me.S, 40f, Vector3.up, Harm.Blunt, Blow.Blast);
                Fx.Blast(g1, 12f * me.S, 30f);
                VfxKit.Impact(g1, Vector3.up * 20f, 2.2f * me.S, GroundHit.Crash);
                ScreenFx.Shake(1.4f, 0.5f);
                me.calls.Play(KaijuCue.Stomp, g1, 0.5f, 1f);
                me.HitSmall(g1, 11f * me.S, 320f, Vector3.up * 17f, 40);
                // Only living giants whose feet are within BiGirth·S + their girth + 3.5·S of g1
                // (flat distance) take the share and reel away from the exit point.
                for (int i = 0; i < me.foes.Count; i++)
                {
                    UnitRef foe = me.foes[i];
                    if (!Alive(foe) || !foe.Giant) continue;
                    if (Hydra.Flat(Foot(foe), g1) > BiGirth * me.S + KaijuOps.Girth(foe) + 3.5f * me.S) continue;
                    me.ForceShare(foe, 0.06f);
                    KaijuOps.Reel(foe, Flat(Foot(foe) - g1));
                }
            }
        }

        // Wraps the crew around one prey, drags it in and chews.
        private sealed class Constrict
        {
            public UnitRef prey;
            public Biollante owner;
            public float tick;

            /// <summary>
            /// The second CrewWrap argument follows q through Fx.SS while the third stays 0. Grip
            /// holds the second at 1 and feeds q to the third, and Chew and Lunge pin both at 1.
            /// </summary>
            internal void Close(float q, float h)
            {
                if (!Alive(prey)) { return; }
                owner.TurnTo(Foot(prey), 40f, h);
                owner.vel = Vector3.MoveTowards(owner.vel, Vector3.zero, 10f * owner.S * h);
                owner.CrewWrap(prey, Fx.SS(0f, 1f, q), 0f, h);
            }

            internal void Grip(float q, float h)
            {
                // If Restrain reports false, the whole step is skipped for this call.
                if (!owner.Restrain(prey)) { return; }
                owner.CrewWrap(prey, 1f, q, h);
                KaijuOps.Shift(prey, Flat(owner.pos - Foot(prey)) * (1.2f * owner.S * h));
            }

            internal void Pull(float q, float h)
            {
                // Pull checks only that the prey is alive, not Restrain, and drags it harder than
                // Grip (6·S against 1.2·S).
                if (Alive(prey)) KaijuOps.Shift(prey, Flat(owner.pos - Foot(prey)) * (6f * owner.S * h));
            }

            internal void Chew(float q, float h)
            {
                if (!owner.Restrain(prey)) { return; }
                owner.CrewWrap(prey, 1f, 1f, h);
                owner.TurnTo(Foot(prey), 50f, h);
                // Closes in only while the gap is over 5·S, so the body stops short of the prey.
                if (owner.Gap(prey) > 5f * owner.S) owner.MoveTo(Foot(prey), 5f * owner.S, h, true);
                owner.headBusy = true;
                owner.headAim = Aim(prey);
                owner.headLift = -0.2f;
                owner.headReach = -0.3f * q;
                owner.jawWant = q;
                // tick resets to zero and does not carry the overflow. At h = 1/60 a bite lands
                // about every 16 calls, roughly 3.75 bites a second.
                tick += h;
                if (tick <= 0.25f) { return; }
                tick = 0f;
                owner.ForceShare(prey, 0.0125f);
                // A random crew vine shows the bite, but only if its head is present and it is not
                // severed.
                Vine biter = owner.crew[UnityEngine.Random.Range(0, owner.crew.Count)];
                if (biter.Whole)
                {
                    Fx3D.Sparks(biter.headAt, Vector3.up, 3, 6f, BiPal.Tooth, BiPal.Crimson, 0.04f);
                    biter.flash = 0.4f;
                }
            }

            /// <summary>
            /// Unlike Grip and Chew, this ignores Restrain's result and keeps going. Reach eases in
            /// with q², so at q = 0.5 it is only about 0.025.
            /// </summary>
            internal void Lunge(float q, float h)
            {
                owner.Restrain(prey);
                owner.CrewWrap(prey, 1f, 1f, h);
                owner.headAim = Aim(prey);
                owner.headReach = Mathf.Lerp(-0.3f, 1f, q * q);
                owner.jawWant = 1f;
            }

            /// <summary>
            /// Winds the head back from the lunge: reach goes 1→0 and lift −0.2→0 as q runs to 1.
            /// </summary>
            internal void Release(float q, float h)
            {
                owner.headReach = 1f - q;
                owner.headLift = -0.2f * (1f - q);
            }
        }

        // Hauls one prey across the ground toward the body.
        private sealed class Haul
        {
            public UnitRef prey;
            public Biollante owner;
            public Vector3 at, from;

            internal void Brace(float q, float h)
            {
                if (Alive(prey)) owner.TurnTo(Foot(prey), 40f, h);
                owner.vel = Vector3.MoveTowards(owner.vel, Vector3.zero, 10f * owner.S * h);
                // Tendrils take half their usual angle here, so they plant in a narrower fan in
                // front than in the dive.
                for (int i = 0; i < owner.tendrilsLeft; i++)
                {
                    Tendril td = owner.tendrils[i];
                    td.w = 1f;
                    td.want = owner.OnGround(owner.pos + Quaternion.Euler(0f, owner.yaw + td.ang * 0.5f, 0f) * Vector3.forward * (8.591f * owner.S)) - Vector3.up * (2f * owner.S);
                }
            }

            internal void Furrow(float q, float h)
            {
                // Once the prey dies, at keeps its last foot position, so the furrow still
                // finishes along the same line.
                if (Alive(prey)) at = Foot(prey);
                if (UnityEngine.Random.value >= h * 26f) { return; }
                // side is horizontal and perpendicular to the haul line, so dust lands up to ±3·S
                // either side of the point q along from→at.
                Vector3 side = Vector3.Cross(Vector3.up, Flat(at - from));
                Vector3 spot = owner.OnGround(Vector3.Lerp(from, at, q) + side * (UnityEngine.Random.Range(-3f, 3f) * owner.S));
                Fx3D.DustPuff(spot, 0.8f * owner.S * Titans.Smoke);
                VfxKit.Furrow(spot, Vector3.up, Flat(at - from), 2.5f * owner.S, 0.6f * owner.S);
            }

            internal void Reel(float q, float h)
            {
                if (Alive(prey)) KaijuOps.Shift(prey, Flat(owner.pos - Foot(prey)) * (7f * owner.S * h));
            }
        }

        private sealed class HaulAside
        {
            public Vector3 aside;
            public Haul haul;

            internal void Push(float q, float h)
            {
                // Shares the Haul's prey and owner, pushing sideways at 9·S per second instead of
                // toward the body.
                if (Alive(haul.prey)) KaijuOps.Shift(haul.prey, aside * (9f * haul.owner.S * h));
            }
        }

        // The crew cross before a strike at one point.
        private sealed class CrossAim
        {
            public UnitRef prey;
            public Vector3 at;
            public Biollante owner;
            public bool head;

            internal void Aim(float q, float h)
            {
                // Biollante.Aim is qualified because inside this class a bare Aim would find this
                // method first and hide the outer one.
                if (Alive(prey)) at = Biollante.Aim(prey);
                owner.TurnTo(at, 35f, h);
                owner.vel = Vector3.MoveTowards(owner.vel, Vector3.zero, 10f * owner.S * h);
                // Shift 0 and weight q blend each crew vine from its pose into the crossed stance.
                for (int i = 0; i < owner.crew.Count; i++) owner.CrossPose(owner.crew[i], i, at, 0f, q);
                if (!head) { return; }
                owner.headBusy = true;
                owner.headAim = at;
                owner.headLift = 0.4f * q;
                owner.jawWant = 0.5f * q;
            }
        }

        private sealed class CrossStrike
        {
            public float shift;
            public Vine vine;
            public CrossAim aim;

            internal void Strike(float q, float h)
            {
                if (Alive(aim.prey)) aim.at = Biollante.Aim(aim.prey);
                // Same pose as CrossAim at full weight, plus a shift that grows with q. Only the
                // striking vine opens its jaw and flashes, and the flash keeps any brighter value
                // it already has.
                for (int i = 0; i < aim.owner.crew.Count; i++) aim.owner.CrossPose(aim.owner.crew[i], i, aim.at, shift * q, 1f);
                vine.jawWant = q;
                vine.flash = Mathf.Max(vine.flash, 0.6f * q);
            }
        }

        private sealed class Unbrace
        {
            public Biollante owner;
            public Vector3 from;

            internal void Step(float q, float h)
            {
                owner.BulwarkPose(1f - q, 0f, from);
            }
        }

        // Coils the crew around a prey and digests it with acid.
        private sealed class AcidWrap
        {
            public UnitRef prey;
            public Biollante owner;
            public int place;
            public float tick, total;
            public int zone;
            public bool machine;

            internal void Coil(float q, float h)
            {
                if (!Alive(prey)) { return; }
                owner.TurnTo(Foot(prey), 40f, h);
                for (int i = 0; i < owner.crew.Count; i++)
                {
                    Vine vine = owner.crew[i];
                    // Crew member i takes wrap slot place + i out of 4, so different place values
                    // rotate which slots are used.
                    Vector3 wrapAt = owner.WrapPoint(prey, place + i, 4, 0f);
                    vine.bend = (owner.right * Mathf.Sin(q * 9f + i) + Vector3.up * Mathf.Cos(q * 9f + i)) * 3f;
                    // Each vine slides from its home pose to its wrap point with a swirling bend,
                    // tightening from looseness 1 at q = 0 to 0.1 at q = 1.
                    owner.VineTo(vine, Vector3.Lerp(owner.VineHome(vine), wrapAt, Fx.SS(0f, 1f, q)), Aim(prey) - vine.headAt, 1f - q * 0.9f, 2f);
                }
            }

            internal void Digest(float q, float h)
            {
                if (!Alive(prey)) { return; }
                KaijuAid.Hinder(prey, 0.2f);
                int biting = 0;
                for (int i = 0; i < owner.crew.Count; i++)
                {
                    Vine vine = owner.crew[i];
                    if (!vine.Whole) continue;
                    biting++;
                    Vector3 wrapAt = owner.WrapPoint(prey, place + i, 4, 0f);
                    owner.VineTo(vine, wrapAt, Aim(prey) - vine.headAt, 0.08f, 2.6f);
                    // Acid drains 1.05 per 1.3 s and stops at zero, so even the fullest starting
                    // acid (0.75) is gone in under a second.
                    vine.acid = Mathf.Max(0f, vine.acid - h / 1.3f * 1.05f);
                    vine.flash = Mathf.Max(vine.flash, 0.3f);
                    if (UnityEngine.Random.value < h * 14f) owner.AcidDrip(vine.MouthAt, 1.3f);
                }
                // tick keeps growing while no vine bites, so the next dose covers that whole gap.
                tick += h;
                if (tick < 0.2f || biting == 0) { return; }
                // Pays out total over 1.3 s in proportion to the vines biting. With total 200, a
                // 0.2 s tick and 4 of 4 biting, the dose is ≈ 30.8; with 2 of 4 it is ≈ 15.4.
                float dose = total * tick / 1.3f * biting / owner.crew.Count;
                tick = 0f;
                owner.AcidShare(prey, dose, zone, 16f * biting);
                for (int i = 0; i < owner.crew.Count; i++)
                    if (owner.crew[i].Whole) owner.AcidSplash(owner.crew[i].MouthAt, 1.1f * owner.S);
                if (!machine) { return; }
                Vector3 mouth = owner.crew[0].MouthAt;
                Glyphs.Bolt(mouth, mouth + UnityEngine.Random.onUnitSphere * (4f * owner.S), 0.1f * owner.S, new Color(0.6f, 0.8f, 1f, 0.8f), Color.white, 0.6f * owner.S, 1, 0.1f, 0);
                Fx3D.Sparks(mouth, Vector3.up, 5, 9f, Color.white, new Color(1f, 0.7f, 0.2f), 0.04f);
            }
        }

        // Roots in place and regrows.
        private sealed class Bloom
        {
            public Biollante owner;
            public float wave;

            /// <summary>
            /// Sets blooming, rooted and stillT again on every call, so they hold for as long as
            /// the step runs. Healing is 0.12·maxHp·RegenK spread over 6 s, about 2% of maxHp a
            /// second at RegenK 1, and stops at maxHp.
            /// </summary>
            internal void Grow(float q, float h)
            {
                Biollante me = owner;
                me.blooming = true;
                me.rooted = true;
                me.stillT = 4f;
                me.vel = Vector3.zero;
                me.hp = Mathf.Min(me.maxHp, me.hp + 0.12f * me.maxHp * RegenK * h / 6f);
                me.healT = 0.3f;
                me.coreWant = 1.2f + 0.2f * Mathf.Sin(q * 40f);
                me.squash = Mathf.Lerp(me.squash, -0.05f + 0.03f * Mathf.Sin(q * 30f), Damp(5f, h));
                // With RegenK 1, a lost head's regrowth counter climbs by 0.08 a second.
                if (me.headGone) me.headRegen += h / 25f * 2f * RegenK;
                wave += h;
                // Every 0.7 s of accumulated h, a ring, a flash and the regrow cue go off from the
                // core.
                if (wave > 0.7f)
                {
                    wave = 0f;
                    Fx.Ring(me.CorePos, Fx.Rot(Vector3.up, Vector3.forward), 1f * me.S, 11.591f * me.S, 0.7f, Pal.A(BiPal.Amber, 0.5f), true, true);
                    Fx3D.Flash(me.CorePos, BiPal.Amber, 30f * me.S, 2.5f, 0.4f);
                    me.calls.Play(KaijuCue.Regrow, me.C, 1.2f, 0.5f);
                }
                if (UnityEngine.Random.value < h * 24f)
                {
                    Vector3 spot = me.C + UnityEngine.Random.insideUnitSphere * (6.591f * me.S);
                    Chunks.Emit(ChunkKind.Ember, spot, Vector3.up * UnityEngine.Random.Range(2f, 5f), BiPal.Spore, BiPal.Amber, 0.16f * me.S, 0.03f, 1.6f, -1.5f, 0.4f, float.NaN);
                }
            }
        }

        // Hunkers down with the claimed vines pressed into the ground.
        private sealed class Hunker
        {
            public Biollante owner;
            public Vector3 g0;

            /// <summary>
            /// Only vines marked claimed are pressed down, each 0.75 of its reach out along its
            /// flat direction. They sink to 1·S below ground as q reaches 1, while unclaimed vines
            /// are left to their own pose.
            /// </summary>
            internal void Settle(float q, float h)
            {
                Biollante me = owner;
                me.vel = Vector3.MoveTowards(me.vel, Vector3.zero, 12f * me.S * h);
                me.squash = Mathf.Lerp(me.squash, -0.14f, Damp(5f, h));
                me.coreWant = 0.5f + 0.6f * q;
                me.headBusy = true;
                me.headAim = me.C + me.fwd * (12f * me.S) + Vector3.up * (2f * me.S);
                me.headLift = -0.4f * q;
                for (int k = 0; k < 4; k++)
                {
                    Vine vine = me.vines[k];
                    if (!vine.claimed) continue;
                    float reach = me.vineRest[k] * me.S;
                    vine.low = true;
                    me.VineTo(vine, me.OnGround(me.VineBase(k) + me.VineFlatOut(k) * (reach * 0.75f)) - Vector3.up * (1f * me.S * q), Vector3.down, 0.1f, 1.6f);
                }
                // Cracks scatter around g0 within a radius that widens from 6·S at q = 0 to 26·S
                // at q = 1.
                if (UnityEngine.Random.value < h * 14f)
                    Fx.GroundCrack(me.OnGround(g0 + UnityEngine.Random.insideUnitSphere * (20f * me.S * q + 6f * me.S)), Vector3.up, 3f * me.S, false, false, false);
            }
        }
    }
}
