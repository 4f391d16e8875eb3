/*
 * Drives the Biollante's vine attacks on held prey, damage to its vines and head, and its acid
 * spit and pools. A vine that reaches prey goes through VineBites, then BeginDeliver picks one of
 * three hold modes, and VineDeliver plays that mode out over its progress q until the vine
 * recovers. Vine damage goes through HurtVine, which can lead to LoseVineHead or SeverVine; both
 * call DropVine to throw a captured mesh piece. Spit adds a Glob to globs, GlobTick moves it each
 * frame, and on landing AcidLands may call Puddle to add to pools, which PoolTick then damages
 * from. Special picks a signature-move coroutine by target kind, and GravityStruggle holds the
 * body against a black hole.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FennoVio {
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole {
        /// <summary>
        /// Every timestamp starts at -100 so time checks pass from the first frame, such as
        /// Time.time &gt; feedUntil in BeginDeliver or Time.time &lt; vinesBoundUntil in Special.
        /// </summary>
        private float lastHurtAt = -100f;
        /// <summary>
        /// Scanned by VineSlaps and PoolTick for units to hit.
        /// </summary>
        private readonly List<UnitRef> foes = new List<UnitRef>(64);
        private readonly List<UnitRef> scratch = new List<UnitRef>(64);
        private readonly Sfx.Calls calls = new Sfx.Calls();
        private int tendrilsLeft = 3;
        private float regenCutUntil = -100f;
        private float regenCutK = 1f;
        private float acidCutUntil = -100f;
        private float noBurrowUntil = -100f;
        private float aftermathUntil = -100f;
        private float vinesBoundUntil = -100f;
        private float hitPartAt = -100f;
        private float lastBite = -100f;
        private float lastSlam = -100f;
        private float lastThrust = -100f;
        private float lastTorrent = -100f;
        private float lastBurrow = -100f;
        private float lastEntangle = -100f;
        private float lastAmbush = -100f;
        private float lastCross = -100f;
        private float lastBulwark = -100f;
        private float lastEmbrace = -100f;
        private float lastBloom = -100f;
        private float lastDevour = -100f;
        private float lastOver = -100f;
        private float lastSpecial = -100f;
        private float lastHitAt = -100f;
        private float coreHitAt = -100f;
        private readonly List<Transform> loose = new List<Transform>();
        private readonly List<Rigidbody> writhing = new List<Rigidbody>();
        private readonly List<float> writheUntil = new List<float>();
        private float headBoundUntil = -100f;
        private readonly List<Vine> crew = new List<Vine>(4);
        private readonly List<Spear> spears = new List<Spear>();
        private readonly List<Growth> growths = new List<Growth>();
        private float fieldUntil = -100f;
        private readonly Dictionary<int, Vector3> fieldLast = new Dictionary<int, Vector3>();
        private float S = 1f;
        private Vector3 fwd = Vector3.forward;
        private Vector3 right = Vector3.right;
        private Quaternion bodyRot = Quaternion.identity;
        private Quaternion trunkRot = Quaternion.identity;
        private Quaternion neckRot = Quaternion.identity;
        private Quaternion headRot = Quaternion.identity;
        private Quaternion headLocal = Quaternion.identity;
        private float coreGlow = 0.35f;
        private float coreWant = 0.35f;
        private float headScale = 1f;
        /// <summary>
        /// Set together with feedSnap by BeginDeliver in feed mode: feedUntil blocks another feed
        /// for 1.4 s, and VineDeliver bites 0.08 s after feedSnap.
        /// </summary>
        private float feedUntil = -100f;
        private float feedSnap = -100f;
        private readonly Quaternion[] headRoll = new Quaternion[4];
        private readonly Matrix4x4[] jawRel = new Matrix4x4[4];
        private readonly float[] vineRest = new float[4];
        private readonly float[][] segRest = new float[4][];
        private readonly RootLimb[] roots = new RootLimb[6];
        private readonly Tendril[] tendrils = new Tendril[3];
        private readonly Rigidbody[] boxRb = new Rigidbody[11];
        private readonly SphereCollider[] boxCol = new SphereCollider[11];
        private Vector3 leapDir = Vector3.forward;
        private float lastClamp = -100f;
        private float lastCarousel = -100f;
        private float lastLeap = -100f;
        private readonly List<Flung> leapFlung = new List<Flung>();
        private float cineRoar = -1f;
        private readonly WallSec[] wsec = new WallSec[7];
        private readonly List<WallRoot> wroots = new List<WallRoot>(40);
        private readonly WallHead[] wheads = new WallHead[3];
        private float wallWantAt = -10f;
        private readonly Vine[] vines = new Vine[4];
        private readonly List<Shove> shoves = new List<Shove>();
        /// <summary>
        /// Per-unit times handed to Every, which in VineSlaps spaces Reel by 2.8 s and Floor by 8
        /// or 9 s.
        /// </summary>
        private readonly Dictionary<int, float> reeledAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> flooredAt = new Dictionary<int, float>();
        /// <summary>
        /// Live acid projectiles, moved and retired by GlobTick.
        /// </summary>
        private readonly List<Glob> globs = new List<Glob>();
        private readonly List<AcidPool> pools = new List<AcidPool>();
        /// <summary>
        /// Reused buffer that HisCrystals fills.
        /// </summary>
        private readonly List<SpaceCrystal> hisCrystals = new List<SpaceCrystal>();

        /// <summary>
        /// Three outcomes. Prey that is already dead is dropped and the vine recovers. A giant
        /// takes only a small force share and is held for 1.4–2.6 s, or 2.1–3.9 s when Desperate. A
        /// small unit takes a 120 bite and, if it lives, is lifted from the current tip target.
        /// </summary>
        private void VineBites(Vine v, UnitRef prey, Vector3 at, Vector3 baseAt) {
            if (!Alive(prey)) {
                v.prey = null;
                v.Go(VS.Recover, 0.4f);
                return;
            }
            Vector3 push = Flat(at - baseAt);
            Jolt(push, 0.12f);
            if (prey.Giant) {
                ForceShare(prey, 0.007f);
                VfxKit.Strike(at, push, 1.1f * S, BiPal.Tooth);
                SapBurst(at, -push + Vector3.up, 3);
                ScreenFx.Shake(0.35f, 0.15f);
                calls.Play(KaijuCue.Smack, at, 0.35f, 0.5f);
                v.tickAt = Time.time + 0.3f;
                v.Go(VS.Hold, Random.Range(1.4f, 2.6f) * (Desperate ? 1.5f : 1f));
                return;
            }
            Hurt(prey, Dmg(120f), Vector3.zero);
            Fx3D.Sparks(at, Vector3.up, 4, 5f, BiPal.Tooth, BiPal.Crimson, 0.04f);
            if (Alive(prey)) {
                v.from = v.tipWant;
                v.Go(VS.Lift, Random.Range(1.1f, 1.5f));
                return;
            }
            v.prey = null;
            v.Go(VS.Recover, 0.4f);
        }

        /// <summary>
        /// One roll picks the mode. If feeding is allowed, roll &lt; 0.4 gives 2 (feed to the
        /// mouth), else roll &lt; 0.7 gives 1 (slam), else 0 (fling). Without feeding, 0.3 gives
        /// mode 1, so slam and fling split 70/30. Feeding needs the head and jaw intact, the body
        /// not busy, and the mouth within reach L of the vine base.
        /// </summary>
        private void BeginDeliver(Vine v, Vector3 baseAt, Vector3 outD, float L) {
            bool canFeed = !headGone && !jawGone && !busy && Time.time > feedUntil && (Mouth - baseAt).magnitude < L;
            float roll = Random.value;
            v.holdMode = canFeed && roll < 0.4f ? 2 : roll < 0.7f ? 1 : 0;
            v.from = v.tipWant;
            v.Go(VS.Deliver, v.holdMode == 2 ? 1.1f : 0.5f);
            // With a 1.1 s delivery and feedSnap 0.75 s, the bite lands about 0.83 s in, before
            // the vine finishes.
            if (v.holdMode == 2) {
                feedUntil = Time.time + 1.4f;
                feedSnap = Time.time + 0.75f;
            }
        }

        /// <summary>
        /// Called with progress q from 0 to 1. Each mode fires its hit once, guarded by hitDone,
        /// and clears prey.
        /// </summary>
        private void VineDeliver(Vine v, UnitRef prey, Vector3 baseAt, Vector3 outD, float L, float q) {
            Vector3 side = Vector3.Cross(Vector3.up, outD);
            v.stiff = 3f;
            v.slither = 0.1f;
            if (v.holdMode == 2) {
                Vector3 feedPoint = Mouth + HeadDir * (2.5f * S);
                feedAt = v.MouthAt;
                // The tip reaches the point in front of the mouth by q = 0.6. The jaw stays nearly
                // shut until q = 0.7, then opens.
                v.tipWant = Vector3.Lerp(v.from, feedPoint, Fx.SS(0f, 0.6f, q));
                v.mouthDir = Vector3.Slerp(v.mouthDir, (Mouth - v.headAt).normalized, Damp(10f, Time.deltaTime));
                v.jawWant = q < 0.7f ? 0.12f : 1f;
                if (!v.hitDone && Time.time >= feedSnap + 0.08f) {
                    v.hitDone = true;
                    Hurt(prey, Dmg(900f), Vector3.zero);
                    SapBurst(Mouth, Vector3.up, 6);
                    Fx3D.Sparks(Mouth, Vector3.up, 6, 6f, BiPal.Tooth, BiPal.Crimson, 0.05f);
                    calls.Play(KaijuCue.Smack, Mouth, 0.3f, 0.6f);
                    squashVel -= 0.3f;
                    v.prey = null;
                }
            } else if (v.holdMode == 1) {
                // The slam point lies 55% of reach out along outD, with a sideways offset of
                // sin(k·2.1)·4·S, so vines with different k strike at different spots.
                Vector3 slamAt = OnGround(baseAt + outD * (L * 0.55f) + side * (Mathf.Sin(v.k * 2.1f) * 4f * S));
                Vector3 raised = v.from + Vector3.up * (3f * S);
                // The tip rises 3·S over the first 40% of q, then drops along a squared curve,
                // accelerating into the slam at 0.95.
                v.tipWant = q < 0.4f
                    ? Vector3.Lerp(v.from, raised, q / 0.4f)
                    : Vector3.Lerp(raised, slamAt + Vector3.up * S, Mathf.Pow((q - 0.4f) / 0.6f, 2f));
                v.mouthDir = Vector3.Slerp(v.mouthDir, Vector3.down, Damp(10f, Time.deltaTime));
                v.stiff = 4.5f;
                if (!v.hitDone && q >= 0.95f) {
                    v.hitDone = true;
                    Hurt(prey, Dmg(450f), Vector3.down * 6f);
                    VfxKit.Impact(slamAt, Vector3.down * 14f, 0.8f * S, GroundHit.Drop);
                    Fx.GroundCrack(slamAt, Vector3.up, 2.5f * S, false, false, false);
                    HitSmall(slamAt, 3f * S, 160f, Vector3.up * 8f, 10);
                    calls.Play(KaijuCue.Stomp, slamAt, 0.4f, 0.5f);
                    v.prey = null;
                }
            } else {
                Vector3 flingAt = baseAt + outD * (L * 0.6f) + Vector3.up * (L * 0.5f) + side * (2f * S);
                // Moving with q² makes the tip speed up toward the fling point, and the prey is
                // thrown at q = 0.75 at speed 32, tilted upward by 0.65.
                v.tipWant = Vector3.Lerp(v.from, flingAt, q * q);
                v.mouthDir = Vector3.Slerp(v.mouthDir, (outD + Vector3.up * 0.5f).normalized, Damp(10f, Time.deltaTime));
                if (!v.hitDone && q >= 0.75f) {
                    v.hitDone = true;
                    v.jawWant = 1f;
                    Hydra.Fling(prey, (outD + Vector3.up * 0.65f).normalized * 32f);
                    v.prey = null;
                }
            }
            // At the end, prey is cleared and the vine recovers whether or not the hit fired.
            if (q >= 1f) {
                v.prey = null;
                v.Go(VS.Recover, 0.4f);
            }
        }

        /// <summary>
        /// slapKind 1 is a slam, 2 an uppercut, 3 a sweep, and any other value a plain slap. A
        /// headless vine hits at 75% power.
        /// </summary>
        private void VineSlaps(Vine v, UnitRef prey, Vector3 dir) {
            Vector3 mid = v.mid;
            float power = v.headGone ? 0.75f : 1f;
            bool slam = v.slapKind == 1;
            bool sweep = v.slapKind == 3;
            bool uppercut = v.slapKind == 2;
            for (int i = 0; i < foes.Count; i++) {
                UnitRef foe = foes[i];
                if (!Alive(foe) || !foe.Giant) {
                    continue;
                }
                // Only giants whose aim point lies within their girth plus 4.5·S of the vine
                // midpoint are struck.
                if ((Aim(foe) - mid).magnitude <= KaijuOps.Girth(foe) + 4.5f * S) {
                    ForceShare(foe, (slam ? 0.011f : 0.009f) * power);
                    // The push is 60% outward from the body and 40% along the slap.
                    Vector3 shove = Flat(Foot(foe) - pos) * 0.6f + Flat(dir) * 0.4f;
                    ShoveAway(foe, shove, (slam ? 5f : 9f) * S * power, 0.4f);
                    VfxKit.Strike(HoldPoint(foe, VineBase(v.k)), dir, 1.6f * S, BiPal.Hide);
                    ScreenFx.Shake(0.6f, 0.2f);
                    ScreenFx.Hitstop(0.05f, 0.08f);
                    calls.Play(KaijuCue.Smack, mid, 0.3f, 0.8f);
                    bool airborne = foe.mothra != null || foe.phoenix != null || (foe.hydra != null && foe.hydra.Aloft);
                    // For an airborne target an uppercut floors it, if the 8 s spacing allows. A
                    // slam floors 35% of the time within its 9 s spacing. Any other case,
                    // including a blocked uppercut, falls through to a reel spaced 2.8 s apart.
                    if (uppercut && airborne && Every(flooredAt, foe, 8f)) {
                        KaijuOps.Floor(foe, shove, 8f);
                    } else if (slam && Every(flooredAt, foe, 9f) && Random.value < 0.35f) {
                        KaijuOps.Floor(foe, shove, 8f);
                    } else if (Every(reeledAt, foe, 2.8f)) {
                        KaijuOps.Reel(foe, shove);
                    }
                }
            }
            // Small units are launched straight up with 18 plus 5 forward on an uppercut, straight
            // up with 10 on a slam, and otherwise 18 forward with 7 up.
            Vector3 launch = uppercut
                ? Vector3.up * 18f + Flat(dir) * 5f
                : slam ? Vector3.up * 10f : Flat(dir) * 18f + Vector3.up * 7f;
            HitSmall(mid, 4f * S, 240f * power, launch, 18);
            // Only slams and sweeps hit the ground. A slam returns early, so it never also makes
            // the sweep furrow.
            if (slam || sweep) {
                Vector3 ground = OnGround(mid);
                if (slam) {
                    KaijuWorld.Hit(ground, 2.4f * S, 24f, Vector3.down, Harm.Blunt, Blow.Crush);
                    VfxKit.Impact(ground, Vector3.down * 18f, 1.1f * S, GroundHit.Stomp);
                    Fx.GroundCrack(ground, Vector3.up, 3.5f * S, false, false, false);
                    Fx3D.Pebbles(ground, Vector3.up, 6, 10f, 0.8f * S);
                    ScreenFx.Shake(0.55f, 0.22f);
                    calls.Play(KaijuCue.Stomp, ground, 0.4f, 0.6f);
                    return;
                }
                KaijuWorld.Hit(ground, 2.2f * S, 16f, Flat(dir), Harm.Blunt, Blow.Swipe);
                VfxKit.Impact(ground, Flat(dir) * 16f, 1f * S, GroundHit.Sweep);
                VfxKit.Furrow(ground, Vector3.up, Flat(dir), 7f * S, 1.1f * S);
            }
        }

        /// <summary>
        /// Head hits go only to headHp while the head is on. After that, head hits fall through to
        /// the body hp. Severed vines and zero or negative damage are ignored.
        /// </summary>
        private void HurtVine(Vine v, bool head, float dmg, Vector3 from, UnitRef by) {
            if (v.severed || dmg <= 0f) {
                return;
            }
            v.flash = 1f;
            if (head && !v.headGone) {
                v.headHp -= dmg;
                if (v.headHp <= 0f) {
                    LoseVineHead(v, from);
                }
                return;
            }
            v.hp -= dmg;
            // Sap sprays only for hits above 0.3% of maxHp, which is 30 for a maxHp of 10000.
            if (dmg > 0.003f * maxHp) {
                SapBurst(v.p[5], Flat(v.p[5] - from) + Vector3.up, 3);
            }
            if (v.hp <= 0f) {
                SeverVine(v, from);
            }
        }

        private void LoseVineHead(Vine v, Vector3 from) {
            if (v.headGone || v.severed) {
                return;
            }
            // headAt is read before DropVine and before the state changes, so the burst happens
            // where the head was.
            Vector3 headAt = v.headAt;
            DropVine(v, from, false);
            // A vine carrying at least 0.99 acid ruptures. Otherwise the splash grows with its
            // acid, from 0.3 to 1.3 times 1.2·S.
            bool primed = v.acid >= 0.99f;
            v.headGone = true;
            v.regrow = 0f;
            v.headHp = 0f;
            if (primed) {
                Rupture(headAt, false, 1f);
            } else {
                AcidSplash(headAt, 1.2f * S * (0.3f + v.acid));
                SapBurst(headAt, Vector3.up, 8);
            }
            v.acid = 0f;
            v.Stun(1.6f);
            ScreenFx.Shake(0.5f, 0.25f);
        }

        private void SeverVine(Vine v, Vector3 from) {
            // The pain cue plays before the severed check, so it sounds even on a repeat call.
            calls.Play(KaijuCue.BioPain, C, 3f, 0.8f);
            if (v.severed) {
                return;
            }
            Vector3 stump = v.p[4];
            // primed is taken before headGone is set. A vine whose head is already gone never
            // ruptures here.
            bool primed = !v.headGone && v.acid >= 0.99f;
            DropVine(v, from, true);
            v.severed = true;
            v.headGone = true;
            v.regrow = 0f;
            v.hp = 0f;
            if (primed) {
                Rupture(v.headAt, false, 1f);
            }
            v.acid = 0f;
            SapBurst(stump, Vector3.up, 14);
            v.Stun(2.2f);
            ScreenFx.Shake(0.6f, 0.3f);
        }

        /// <summary>
        /// Parts are named "V", then k, then "_" and an index. A severed vine with its head keeps
        /// parts 4–10 plus the jaw, a headless one keeps 4–9, and a lost head keeps only 10 and the
        /// jaw.
        /// </summary>
        private void DropVine(Vine v, Vector3 from, bool length) {
            try {
                string prefix = "V" + v.k.ToString() + "_";
                Transform piece = NewPiece(length ? v.p[6] : v.headAt);
                Mesh mesh;
                if (length && !v.headGone) {
                    mesh = skin.Capture(piece, new string[] { prefix + "4", prefix + "5", prefix + "6", prefix + "7", prefix + "8", prefix + "9", prefix + "10", prefix + "jaw" });
                } else if (length) {
                    mesh = skin.Capture(piece, new string[] { prefix + "4", prefix + "5", prefix + "6", prefix + "7", prefix + "8", prefix + "9" });
                } else {
                    mesh = skin.Capture(piece, new string[] { prefix + "10", prefix + "jaw" });
                }
                // The piece flies away from the damage source, at 5 times the horizontal offset
                // plus an upward kick and random spin.
                Throw(piece, mesh, Flat(piece.position - from) * 5f + Vector3.up * 4f + Random.insideUnitSphere * 2f, Random.insideUnitSphere * 3f, true);
            } catch (System.Exception e) {
                Plugin.WarnOnce("bivinedrop", "Biollante: could not drop a vine: " + e.Message);
            }
        }

        private void SapDrip(Vector3 at, float k) {
            Chunks.Emit(ChunkKind.Drop, at + Random.insideUnitSphere * (0.4f * S), Vector3.down * 1.5f + Random.insideUnitSphere, BiPal.Sap, BiPal.SapDark, 0.13f * S * k, 0.05f * S, 1.4f, 15f, 0.1f, groundY);
        }

        private void AcidDrip(Vector3 at, float k) {
            Chunks.Emit(ChunkKind.Drop, at + Random.insideUnitSphere * (0.3f * S), Vector3.down * 1.5f + Random.insideUnitSphere * 0.6f, BiPal.Acid, BiPal.AcidDeep, 0.12f * S * k, 0.04f * S, 1.4f, 15f, 0.1f, groundY);
        }

        /// <summary>
        /// No sap is emitted while under exceeds 0.5. Otherwise each of the n drops leaves at 3–9
        /// speed along dir with spread, plus 2 upward.
        /// </summary>
        private void SapBurst(Vector3 at, Vector3 dir, int n) {
            if (under > 0.5f) {
                return;
            }
            for (int i = 0; i < n; i++) {
                Chunks.Emit(ChunkKind.Drop, at, (dir.normalized + Random.insideUnitSphere * 0.8f) * Random.Range(3f, 9f) + Vector3.up * 2f, BiPal.Sap, BiPal.SapDark, 0.16f * S, 0.05f * S, 1.6f, 15f, 0.1f, groundY);
            }
        }

        private void AcidSplash(Vector3 at, float size) {
            // The requested count grows with size relative to S: a size of S asks Vfx.N for 11
            // drops.
            int count = Vfx.N(6f + 5f * size / S, at, 3);
            for (int i = 0; i < count; i++) {
                Chunks.Emit(ChunkKind.Drop, at, (Vector3.up + Random.insideUnitSphere) * (3f + 2.2f * size / S), BiPal.Acid, BiPal.AcidDeep, 0.15f * S, 0.04f * S, 1.5f, 15f, 0.1f, groundY);
            }
            Fx3D.Puff(at, Vector3.up * 2f, size * 0.5f, size * 1.6f, 1.3f, BiPal.Vapor, BiPal.VaporEnd, false);
            Glyphs.Glow(at, size * 0.4f, size * 1.4f, Pal.A(BiPal.Acid, 0.35f), 0.25f, true);
        }

        /// <summary>
        /// share defaults to -1, which AcidLands reads as "use its own share formula". Power at or
        /// below 0.02 fires nothing.
        /// </summary>
        private void Spit(Vector3 from, Vector3 at, float power, bool big, float share = -1f) {
            if (power <= 0.02f) {
                return;
            }
            // Flight time is distance over 42·S, clamped to 0.45–1.5 s. At S = 1, a target 84 away
            // gives 2, clamped to 1.5. The horizontal velocity covers the distance in that time,
            // and the upward boost grows with it.
            float flight = Mathf.Clamp((at - from).magnitude / (42f * S), 0.45f, 1.5f);
            Glob glob = new Glob();
            glob.p = from;
            glob.v = (at - from) / flight + Vector3.up * (12f * flight);
            glob.power = Mathf.Clamp01(power);
            // Life outlasts the planned flight by 1.5 s, so a glob that misses still has time to
            // fall.
            glob.life = flight + 1.5f;
            glob.big = big;
            glob.share = share;
            globs.Add(glob);
            for (int i = 0; i < 5; i++) {
                Chunks.Emit(ChunkKind.Drop, from, glob.v * 0.3f + Random.insideUnitSphere * 4f, BiPal.Acid, BiPal.AcidDeep, 0.12f * S, 0.03f * S, 0.9f, 15f, 0.1f, groundY);
            }
        }

        private void GlobTick(float dt) {
            // Iterating backward lets RemoveAt run without skipping the next glob.
            for (int i = globs.Count - 1; i >= 0; i--) {
                Glob glob = globs[i];
                glob.v.y -= GlobG * dt;
                Vector3 last = glob.p;
                glob.p += glob.v * dt;
                glob.life -= dt;
                float size = (glob.big ? 1.3f : 0.8f) * S * (0.6f + 0.4f * glob.power);
                Glyphs.Glow(glob.p, size * 0.6f, size * 1.3f, Pal.A(BiPal.Acid, 0.55f), 0.06f, true);
                Glyphs.Line(last, glob.p, size * 0.8f, Pal.A(BiPal.Acid, 0.8f), 0.12f, false);
                if (Random.value < dt * 30f) {
                    Chunks.Emit(ChunkKind.Drop, glob.p, glob.v * 0.2f + Random.insideUnitSphere * 2f, BiPal.Acid, BiPal.AcidDeep, 0.1f * S, 0.03f * S, 0.8f, 15f, 0.1f, groundY);
                }
                UnitRef hit = FoeAt(glob.p, size, null);
                bool grounded = glob.p.y <= GroundAt(glob.p) + 0.2f;
                // A glob ends on touching a foe, on coming within 0.2 of the ground, or when life
                // runs out. Written as !(life > 0), the check also ends a NaN life.
                if (hit != null || grounded || !(glob.life > 0f)) {
                    globs.RemoveAt(i);
                    AcidLands(glob.p, hit, glob.power, glob.big, glob.share);
                }
            }
        }

        /// <summary>
        /// The landing sound and splash play on every landing. Only the hits are credited to this
        /// unit.
        /// </summary>
        private void AcidLands(Vector3 at, UnitRef hit, float power, bool big, float share) {
            calls.Play(KaijuCue.BioAcidImpact, at, 0.35f, 0.8f);
            float scale = big ? 1.6f : 1f;
            AcidSplash(at, 2.2f * S * scale * (0.5f + 0.5f * power));
            UnitRef prevActor = Combat.Actor;
            // Combat.Actor is swapped to this unit for the hits and restored in finally, even if a
            // hit throws.
            Combat.Actor = u;
            try {
                if (hit != null && hit.Giant) {
                    // A giant hit takes the given share, or else 0.012·power·scale, which is
                    // 0.0192 for a full-power big glob.
                    AcidShare(hit, share >= 0f ? share : 0.012f * power * scale, ZoneNear(hit, at), 14f * power * scale);
                }
                HitSmall(at, 3.2f * S * scale, 230f * power * scale, Vector3.up * 5f, 16);
            } finally {
                Combat.Actor = prevActor;
            }
            // A puddle is left only when no giant was hit. A full-power big glob makes a 5.12·S
            // radius pool that lasts 7 s.
            if (hit == null || !hit.Giant) {
                Puddle(OnGround(at), 3.2f * S * scale, 4f + 3f * power);
            }
        }

        private void Puddle(Vector3 at, float r, float seconds) {
            // Pools are capped at 10. Pools are appended in order, so index 0 is always the
            // oldest and is the one dropped.
            if (pools.Count >= 10) {
                pools.RemoveAt(0);
            }
            AcidPool pool = new AcidPool();
            pool.at = at;
            pool.r = r;
            pool.until = Time.time + seconds;
            pools.Add(pool);
            Fx.Scorch(at, Vector3.up, r);
        }

        /// <summary>
        /// Expired pools are removed first. Vapor rises about six times a second. Damage checks run
        /// at most every 0.5 s per pool, through tickAt.
        /// </summary>
        private void PoolTick(float dt) {
            float now = Time.time;
            for (int i = pools.Count - 1; i >= 0; i--) {
                AcidPool pool = pools[i];
                if (now > pool.until) {
                    pools.RemoveAt(i);
                    continue;
                }
                if (Random.value < dt * 6f) {
                    Vector2 offset = Random.insideUnitCircle * pool.r;
                    Vector3 vapor = pool.at + new Vector3(offset.x, 0.2f, offset.y);
                    Fx3D.Puff(vapor, Vector3.up * 1.6f, 0.4f * S, 1.4f * S, 1.2f, BiPal.Vapor, BiPal.VaporEnd, false);
                    if (Random.value < 0.4f) {
                        Glyphs.Glow(vapor, 0.5f * S, 1.6f * S, Pal.A(BiPal.Acid, 0.2f), 0.3f, true);
                    }
                }
                if (now < pool.tickAt) {
                    continue;
                }
                pool.tickAt = now + 0.5f;
                for (int j = 0; j < foes.Count; j++) {
                    UnitRef foe = foes[j];
                    if (!Alive(foe)) {
                        continue;
                    }
                    if (foe.Giant) {
                        // A giant counts as standing in a pool when its foot lies within the
                        // radius plus half its girth and not more than 3·S above the pool. It
                        // gains corrosion rather than direct damage.
                        if (Hydra.Flat(Foot(foe), pool.at) < pool.r + KaijuOps.Girth(foe) * 0.5f && Foot(foe).y < pool.at.y + 3f * S) {
                            Corrosion.Add(foe, 2, 2.5f);
                        }
                    } else if (Hydra.Flat(foe.Center, pool.at) < pool.r && foe.Center.y < pool.at.y + 3f * S) {
                        // A small unit takes 45 per 0.5 s tick when its center is inside the
                        // radius and low enough.
                        Hurt(foe, Dmg(45f), Vector3.zero);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no move applies: a dead or non-giant target, fewer than two whole
        /// vines, vines still bound, or an unlisted kind. Callers must handle null. The first
        /// matching kind field wins, in the order shown.
        /// </summary>
        private IEnumerator Special(UnitRef t) {
            if (!Alive(t) || !t.Giant || VinesWhole < 2 || Time.time < vinesBoundUntil) {
                return null;
            }
            if (t.beast != null) {
                return GeneticAbomination(t);
            }
            if (t.hydra != null) {
                return RootedHydra(t);
            }
            if (t.sgod != null) {
                return TerritorialSupremacy(t);
            }
            if (t.mech != null) {
                return CorrosiveOverload(t);
            }
            if (t.gigan != null) {
                return BotanicalMassacre(t);
            }
            if (t.phoenix != null) {
                return GroundClaimsSky(t);
            }
            if (t.mothra != null) {
                return SilkenOvergrowth(t);
            }
            return null;
        }

        private IEnumerator ReleaseDown(UnitRef t, bool floor) {
            // Vines are let go one at a time, 0.1 s apart. The Wait enumerator is stepped by hand,
            // so this coroutine keeps control between releases.
            for (int i = 0; i < crew.Count; i++) {
                Unclaim(crew[i]);
                IEnumerator wait = Wait(0.1f);
                while (wait.MoveNext()) {
                    yield return null;
                }
            }
            // After all vines are free, the target is floored or reeled away from the body, then
            // head reach and lift ease toward zero over 0.4 s.
            LetGo();
            if (Alive(t)) {
                if (floor) {
                    KaijuOps.Floor(t, Flat(Foot(t) - pos), 7f);
                } else {
                    KaijuOps.Reel(t, Flat(Foot(t) - pos));
                }
            }
            IEnumerator ease = Over(0.4f, (float q, float h) => {
                headReach = Mathf.Lerp(headReach, 0f, q);
                headLift = Mathf.Lerp(headLift, 0f, q);
                coreWant = 0.4f;
            });
            while (ease.MoveNext()) {
                yield return null;
            }
        }

        /// <summary>
        /// frac is a fraction of headMax, so 0.25 takes a quarter of the full head health whatever
        /// remains.
        /// </summary>
        private void HeadWound(float frac, Vector3 from) {
            if (headGone) {
                return;
            }
            headHp -= headMax * frac;
            // 10 sap drops here.
            SapBurst(headPos, Flat(headPos - from) + Vector3.up, 10);
            if (headHp <= 0f) {
                BreakHead(from);
            }
        }

        /// <summary>
        /// Clears the list, then gathers standing, non-dormant crystals whose owner is t.sgod.
        /// Returns how many were found.
        /// </summary>
        private static int HisCrystals(UnitRef t, List<SpaceCrystal> into) {
            into.Clear();
            for (int i = 0; i < SpaceCrystal.Live.Count; i++) {
                SpaceCrystal crystal = SpaceCrystal.Live[i];
                if (crystal != null && crystal.Standing && !crystal.dormant && crystal.owner == t.sgod) {
                    into.Add(crystal);
                }
            }
            return into.Count;
        }

        /// <summary>
        /// Ignored outside a fight. Otherwise the current action is interrupted before the struggle
        /// starts.
        /// </summary>
        internal void GravityGrip(BlackHole h) {
            if (!Fighting) {
                return;
            }
            Interrupt();
            StartCoroutine(Run(GravityStruggle(h)));
        }

        private IEnumerator GravityStruggle(BlackHole h) {
            Muster(false, 0f, 4);
            if (!rooted) {
                TakeRoot();
            }
            float fx = 0f;
            // Runs each frame until the hole is gone or over, releases this unit, or the fight
            // ends.
            while (h != null && !h.Over && h.Holding(u) && Fighting) {
                float dt = Time.deltaTime;
                float strain = Gravity.Strain(h, u);
                Vector3 toward = Gravity.Toward(h, pos);
                // Velocity bleeds off at 12·S per second while ultDig rises to 1 over half a
                // second. The core glow is 1.2 plus 0.4 per unit of strain.
                vel = Vector3.MoveTowards(vel, Vector3.zero, 12f * S * dt);
                ultDig = Mathf.MoveTowards(ultDig, 1f, dt * 2f);
                coreWant = 1.2f + 0.4f * strain;
                contract = 0.4f;
                headBusy = true;
                headAim = C - toward * (14f * S) + Vector3.up * (8f * S);
                headLift = 0.3f;
                jawWant = 0.4f + 0.5f * strain * Mathf.Abs(Mathf.Sin(Time.time * 2f));
                for (int i = 0; i < crew.Count; i++) {
                    Vine vine = crew[i];
                    if (vine.severed) {
                        continue;
                    }
                    // Vines dig in on the far side of the body from the hole, 1.5·S below ground.
                    // They are spread sideways by (i − 1.5)·6·S, so four vines sit at −9, −3, 3
                    // and 9 ·S.
                    Vector3 anchor = OnGround(pos - toward * (12.591f * S) + Vector3.Cross(Vector3.up, toward) * ((i - 1.5f) * 6f * S)) - Vector3.up * (1.5f * S);
                    vine.bend = Vector3.up * 2f;
                    VineTo(vine, anchor, Vector3.down, 0.1f, 2.8f);
                }
                fx -= dt;
                // Dust and furrows are throttled to one burst per 0.08 s, whatever the frame rate.
                if (fx <= 0f) {
                    fx = 0.08f;
                    Fx3D.DustPuff(GroundPos + Random.insideUnitSphere * (7.591f * S), 1.6f * S * Titans.Smoke);
                    if (Random.value < 0.3f) {
                        VfxKit.Furrow(OnGround(pos + Random.insideUnitSphere * (BiGirth * S)), Vector3.up, toward, 3f * S, 1.2f * S);
                    }
                }
                yield return null;
            }
            // Once the grip ends, every crew vine is unclaimed and digging resets.
            for (int i = 0; i < crew.Count; i++) {
                Unclaim(crew[i]);
            }
            ultDig = 0f;
        }

        /// <summary>
        /// Kills at once with no attacker credited, and only while fighting.
        /// </summary>
        internal void Consumed() {
            if (!Fighting) {
                return;
            }
            coreGone = true;
            hp = 0f;
            BeginDeath(null);
        }

        /// <summary>
        /// Returns false when not on last legs, so normal damage goes on. If the core is already
        /// gone, death is credited to by. Otherwise hp is pinned at 1 and the hit goes to the core
        /// as dmg + 1, and true tells the caller the damage was handled.
        /// </summary>
        private bool LastLegsLoss(float dmg, Vector3 from, UnitRef by) {
            if (!KaijuOps.OnLastLegs(hp, maxHp)) {
                return false;
            }
            if (coreGone) {
                hp = 0f;
                BeginDeath(by);
                return true;
            }
            hp = 1f;
            HurtCore(dmg + hp, from);
            hurtT = 0.3f;
            return true;
        }

        /// <summary>
        /// Changes target only while fighting.
        /// </summary>
        internal void TauntedBy(UnitRef by) {
            if (Fighting) {
                target = by;
            }
        }
    }
}
