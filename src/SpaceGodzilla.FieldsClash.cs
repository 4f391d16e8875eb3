/*
 * Holds the shared per-instance state for SpaceGodzilla: bone and pose arrays, arm, foot and tail
 * buffers, target lists and ability timestamps. It also runs a beam-clash handshake in which
 * DeClashBegin starts the DeClashHeld coroutine, DeClashFeed keeps it alive frame by frame, and
 * DeClashEnd or a one-second silence ends it. HorizonClashed waits out an ultimate clash and then
 * either sustains or closes ultHole, and always finishes with UltDone. Special chooses an attack
 * routine by the foe's type. The small nested classes carry per-ability state and expose (q, h)
 * step methods of the shape Over drives, as the lambda in HorizonClashed shows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Both collections are static, so every instance shares them; ByHealth maps an int key to
        /// an instance and All lists instances.
        /// </summary>
        public static readonly Dictionary<int, SpaceGodzilla> ByHealth = new Dictionary<int, SpaceGodzilla>();
        internal static readonly List<SpaceGodzilla> All = new List<SpaceGodzilla>();
        /// <summary>
        /// Built once when the type loads; Parent pairs index-for-index with BoneName.
        /// </summary>
        static readonly string[] BoneName = MakeNames();
        static readonly int[] Parent = MakeParents();
        static internal readonly Color CinemaColor = new Color(0.85f, 0.35f, 1f);
        static readonly Vector3 SgHeadOff = new Vector3(0.016f, -0.002f, 0.334f);
        static readonly Vector3 SgMouthOff = new Vector3(-0.031f, -0.391f, 0.486f);

        /// <summary>
        /// Every per-bone array has 36 entries and index i means the same bone in each, so changing
        /// the bone count means resizing all of them together.
        /// </summary>
        Transform[] boneT = new Transform[36];
        Vector3[] restHead = new Vector3[36];
        Vector3[] restOff  = new Vector3[36];
        Vector3[] restAxis = new Vector3[36];
        Quaternion[] restRot = new Quaternion[36];
        Quaternion[] local = new Quaternion[36];
        Quaternion[] world = new Quaternion[36];
        Vector3[] joint    = new Vector3[36];
        float[]    boneK   = new float[36];

        float S = 1f;
        /// <summary>
        /// These two-element arrays are indexed by arm side s (0 or 1), and Side(s) turns that
        /// index into the lateral factor applied to right.
        /// </summary>
        Vector3[] armAim = new Vector3[2];
        Vector3[] armDir = new Vector3[2];
        float[]   armW   = new float[2];
        float[] armSnap = new float[2];
        float[] armRaise = new float[2];
        Quaternion bodyQ = Quaternion.identity;
        OrSpring[]  armWS = new OrSpring[2];
        OrSpring3[] armS  = new OrSpring3[2];
        bool[] armSet = new bool[2];

        float[] shown = new float[16];

        class Tread2
        {
            public Vector3 cur, from, to;
            public bool set;
            /// <summary>
            /// A stepT of -1 marks a foot with no step started yet.
            /// </summary>
            public float stepT = -1f;
        }

        Tread2[] feet = { new Tread2(), new Tread2() };
        Rigidbody[] boxRb  = new Rigidbody[9];
        SphereCollider[] boxCol = new SphereCollider[9];
        /// <summary>
        /// The tail buffers hold 13 entries and the curve buffers 33; each group is indexed in
        /// parallel.
        /// </summary>
        Vector3[] tp = new Vector3[13], tpPrev = new Vector3[13], tpTarget = new Vector3[13];
        float[] tGround = new float[13], tLen = new float[13];
        float tailStiff = 1f;
        Vector3[] curveS = new Vector3[33];
        float[] curveL = new float[33];
        readonly Sfx.Calls calls = new Sfx.Calls();

        /// <summary>
        /// Timestamps start at -100 so cooldown tests of the form Time.time - last &gt; gap pass at
        /// once; for example lastCorona = -100 makes DeClashReady's 3 s gate open on the first
        /// frame.
        /// </summary>
        float lastHurtAt = -100f, deathFade = -1f, cineRoar = -1f, lastGauntlet = -100f;
        List<UnitRef> carried = new List<UnitRef>(8);
        List<UnitRef> struck = new List<UnitRef>(32);
        List<UnitRef> foes = new List<UnitRef>(64);
        List<UnitRef> friends = new List<UnitRef>(16);
        List<UnitRef> scratch = new List<UnitRef>(64);
        List<Vector3> carryAt = new List<Vector3>(8);
        List<SpaceCrystal> liftedCrystals = new List<SpaceCrystal>(8);
        List<UnitRef> grippedMany = new List<UnitRef>(4);
        int clubSide = 1;
        List<Transform> ballBits = new List<Transform>();
        float domeShownAt = -10f;
        float lastStandoff = -100f;
        float lastLockBio = -100f;

        /// <summary>
        /// Draws five ribbon strands around c, each 15 points long (j from 0 to 14), spaced 2π/5
        /// apart in phase. Spin speed grows with strain, from 2.5 rad/s at strain 0 to 4.5 rad/s at
        /// strain 1. The radius shrinks from 10 to 0.6 along each strand, times S, times 0.6 at
        /// grow 0 rising to 1 at grow 1.
        /// </summary>
        void Wound(UltCast foe, Vector3 c, float grow, float strain, float dt)
        {
            float t = Time.time; var fu = foe.who;
            bool isHy = fu != null && fu.hydra != null, isMk = fu != null && (fu.mech != null || fu.gigan != null);
            int strands = 5;
            for (int k = 0; k < strands; k++)
            {
                float ph = t * (2.5f + 2f * strain) + k * Mathf.PI * 2f / strands;
                int g = Glyphs.RibbonBegin(); Vector3 pr = c;
                for (int j = 0; j <= 14; j++)
                {
                    float j01 = j / 14f, rad = Mathf.Lerp(10f, 0.6f, j01) * S * Mathf.Lerp(0.6f, 1f, grow);
                    float an = ph + j01 * 4.5f;
                    // The orbit axis n is horizontal and perpendicular to c - C; if c sits
                    // straight above C the cross product vanishes and Unity's normalized gives a
                    // zero vector.
                    Vector3 n, bi = Vector3.Cross(Vector3.up, (c - C).normalized); n = bi.normalized;
                    Vector3 p = c + (n * Mathf.Cos(an) + Vector3.up * Mathf.Sin(an)) * rad;
                    Vector3 tN = c - C; p = p + tN.normalized * (Mathf.Sin(an * 0.7f) * rad * 0.3f);
                    Glyphs.RibbonPoint(p, (0.6f - 0.4f * j01) * S * (isHy ? 0.5f : 1f), 0.4f + 0.6f * j01);
                    // Hydra foes also get a bolt on each segment with a 25% chance, and their
                    // ribbons are drawn half as wide.
                    if (isHy && j > 0 && UnityEngine.Random.value < 0.25f) Glyphs.Bolt(pr, p, 0.08f * S, Pal.A(foe.col, 1f), foe.core, 0.4f * S);
                    pr = p;
                }
                Glyphs.RibbonEnd(g, Pal.A(foe.col, .8f), 0f, true, isHy ? 0.4f : 0f);
            }
            // Because the chance is dt·6, this averages about six explosions per second regardless
            // of frame rate; at dt = 1/60 the per-frame chance is 0.1.
            if (isMk && UnityEngine.Random.value < dt * 6f) VfxKit.Explosion(c + UnityEngine.Random.onUnitSphere * (UnityEngine.Random.Range(3f, 8f) * S), 0.8f * S, BlastKind.Ordnance, Vector3.zero);
            Glyphs.Glow(c, 0f, (3f + 2f * strain) * S, Pal.A(Color.Lerp(foe.core, Color.white, 0.5f), 0.5f), 0f, true);
            // About four thumps per second on average, by the same dt scaling.
            if (UnityEngine.Random.value < dt * 4f) Sfx.Play(Sfx.Thump, c, 0.5f, .4f);
        }
        float lastClaw = -100f, lastTail = -100f, lastSmash = -100f, lastImpale = -100f, lastTele = -100f, lastCorona = -100f, lastShots = -100f;
        float lastCollide = -100f, lastBomb = -100f, lastThrow = -100f, lastErupt = -100f, lastClub = -100f, lastCounter = -100f, lastWeave = -100f, lastGenesis = -100f, genesisLockUntil = -100f, cataclysmUntil = -100f;
        float lastTornado = -100f, lastShield = -100f, lastGhost = -100f, lastPrison = -100f, lastConverge = -100f, lastHurricane = -100f, lastPulse = -100f, lastAbsorb = -100f, lastCataclysm = -100f;
        float lastSpecial = -100f, lastWall = -100f;
        float lastStance = -100f, lastRetreat = -100f, lastDuel = -100f;
        float orbitDir = 1f;
        float lastGrab = -100f, lastHitAt = -100f;
        readonly Dictionary<int, float> lastDist = new Dictionary<int, float>();
        float tempo = 1f, flightSince = -100f, lastMass = -100f, lastClash = -100f, lastCombo = -100f, crystalLossT = -100f;
        readonly List<Transform> debris = new List<Transform>();
        float lastBeamOn = -100f, beamWarnAt = -100f;
        float lastInterrupt = -100f;

        readonly List<SpaceCrystal> crystals = new List<SpaceCrystal>(12);
        readonly List<SpaceCrystal> prisonBars = new List<SpaceCrystal>(8);
        readonly Dictionary<int, float> lastPrisoned = new Dictionary<int, float>();
        float shieldLastHit = -100f, lastRetaliate = -100f;
        /// <summary>
        /// Lists every condition under which a beam clash may start, including a 3 s gap since
        /// lastCorona.
        /// </summary>
        internal bool DeClashReady => Fighting && !busy && downT <= 0f && !held && !inSky && !gone && !MouthTied && !shieldUp && Time.time - lastCorona > 3f;
        internal Vector3 DeClashMouth => Mouth;
        /// <summary>
        /// Returns false if the unit is not ready or Combat.May refuses it. Otherwise it interrupts
        /// the current action and stamps lastCorona, which closes DeClashReady for the next 3 s. It
        /// then starts DeClashHeld and binds the unit as a direct combatant.
        /// </summary>
        internal bool DeClashBegin(Vector3 at)
        {
            if (!DeClashReady || !Combat.May(u)) return false;
            Interrupt();
            deClash = true; deFiring = false; deClashAt = Time.time; deMeet = at; lastCorona = Time.time;
            calls.Play(KaijuCue.SgodBeam, C, 1f, 1f);
            StartCoroutine(Run(DeClashHeld(), false, false));
            Combat.Bind(u, Combat.Kind.Direct);
            return true;
        }
        /// <summary>
        /// Loops until deClash is cleared, fighting stops, or a full second passes without
        /// DeClashFeed refreshing deClashAt. The pose is set every frame. The beam is drawn only
        /// while deFiring is true; otherwise the mouth eases open at one unit per second.
        /// </summary>
        IEnumerator DeClashHeld()
        {
            staying = true;
            // Flight is dropped to Levitate for the duration of the clash.
            if (stance == Stance.Flight) SetStance(Stance.Levitate);
            while (deClash && Fighting && Time.time - deClashAt < 1f)
            {
                float dt = Time.deltaTime;
                TurnTo(deMeet, 90f, dt);
                headBusy = true; headLook = deMeet;
                const float CrouchK = 0.4f;
                bool fire = deFiring;
                eyeK = 1f; charge = 1f; psyK = 1f; crouch = CrouchK; lean = fire ? 6f : -6f;
                for (int s = 0; s < 2; s++)
                {
                    // Both arms are held out to the sides, 3.5·S off centre and slightly behind
                    // and above C.
                    armAim[s] = C + right * (Side(s) * 3.5f * S) - fwd * 0.5f * S + Vector3.up * S;
                    armW[s] = 1f;
                }
                if (fire)
                {
                    mouthK = 1f; jawWant = 1f;
                    Vector3 from = Mouth;
                    Glyphs.Line(from, deMeet, 1.2f * S, Pal.A(SgPal.Corona, 0.85f));
                    Glyphs.Line(from, deMeet, 0.45f * S, Pal.A(SgPal.CoronaHot, 1f));
                    CoronaArc(from, deMeet, UnityEngine.Random.insideUnitSphere * 1.2f * S, 0.45f * S, 0f, 1f);
                    for (int sh = 0; sh < 2; sh++) if (!shoulderGone[sh]) CoronaArc(ShoulderTip(sh), deMeet, (right * Side(sh) * 6f + Vector3.up * 3f) * S, 0.3f * S, 0f, 1f);
                    // Recoil: while firing, pos moves away from deMeet along Flat(deMeet - pos),
                    // scaled by 0.5·S per second.
                    pos -= Flat(deMeet - pos) * 0.5f * S * dt;
                }
                else { mouthK = Mathf.MoveTowards(mouthK, 1f, dt); jawWant = 0.3f; }
                yield return null;
            }
            // Clearing these shared flags releases the mouth and staying lock on every exit path
            // of the loop.
            deClash = false;
            mouthK = 0f;
            staying = false;
        }
        /// <summary>
        /// Ignored when no clash is active; each call resets the one-second timeout and updates the
        /// meeting point and firing state.
        /// </summary>
        internal void DeClashFeed(Vector3 meet, bool firing)
        {
            if (!deClash) return;
            deClashAt = Time.time; deMeet = meet; deFiring = firing;
        }
        /// <summary>
        /// Knock applies only on a loss while still fighting and not already down; a win just ends
        /// the hold.
        /// </summary>
        internal void DeClashEnd(bool lost, Vector3 push)
        {
            deClash = false;
            if (lost && Fighting && downT <= 0f) Knock(push);
        }
        /// <summary>
        /// Walks the list backwards and skips null, broken or out-of-range crystals before
        /// shattering the rest. Prune runs afterwards, and crystalLossT moves 4 s ahead only if at
        /// least one broke. Returns the number shattered.
        /// </summary>
        internal int ShatterCrystalsNear(Vector3 at, float r, UnitRef by)
        {
            int n = 0;
            for (int i = crystals.Count - 1; i >= 0; i--) { var c = crystals[i]; if (c == null || c.broken || Hydra.Flat(c.Base, at) > r) continue; c.Shatter(by, true); n++; }
            SpaceCrystal.Prune(crystals);
            if (n > 0) crystalLossT = Time.time + 4f;
            return n;
        }
        int hitPart = 1; float hitPartAt = -100f;

        /// <summary>
        /// Shoulder and arm health are indexed by side, 0 or 1, like the arm arrays.
        /// </summary>
        float[] shHp = new float[2], shMax = new float[2];
        float[] armHp = new float[2], armMax = new float[2];
        int[]   shoulderStage = new int[2];
        bool[]  shoulderGone = new bool[2];
        bool[]  armHurt = new bool[2];
        /// <summary>
        /// He strains against the rival's cast for 0.5 s before the hole implodes.
        /// </summary>
        IEnumerator IClashRole.ClashLose(UltCast me, UltCast foe, Vector3 front) { var strain = new UltStrainScope { owner = this, foe = foe }; var e = Over(0.5f, strain.strainStep ?? (strain.strainStep = strain.Strain)); while (e.MoveNext()) yield return null; if (ultHole != null) { ultHole.Implode(); ultHole = null; } for (int sh = 0; sh < 2; sh++) if (!shoulderGone[sh]) Fx.Star(ShoulderTip(sh), 6f * S, SgPal.Crystal, 0.2f); calls.Play(KaijuCue.SgodRoar, C, 0.1f, 0.8f); }

        /// <summary>
        /// Waits until the clash resolves or the unit is dying or dead. If ultHole still stands and
        /// is neither a knot nor over, it holds steadfast for 9 s and hovers 10·S above LevH while
        /// reaching toward the hole. It roars once when the hole forms. ultHole is then closed if
        /// present, and UltDone is called in every case.
        /// </summary>
        IEnumerator HorizonClashed(UltCast cast)
        {
            while (cast.clash != null && !cast.clash.Over && !dying && !dead) yield return null;
            clT = 0f;
            if (ultHole != null && !ultHole.IsKnot && !ultHole.Over)
            {
                Combat.Steadfast(u, 9f);
                bool roared = false;
                while (ultHole != null && !ultHole.Over && Fighting)
                {
                    float dt = Time.deltaTime;
                    altWant = LevH + 10f * S;
                    Reach(ultHole.O, 1f, dt);
                    if (ultHole.Formed && !roared) { roared = true; calls.Play(KaijuCue.SgodRoar, C, 0.1f, 1f); roarK = 1f; }
                    roarK = Mathf.MoveTowards(roarK, 0f, dt * 1.5f);
                    jawWant = 0.2f + 0.8f * roarK;
                    yield return null;
                }
                // The lambda sets psyK, eyeK, charge and both arm weights to 1 - q, so they fade
                // from full to zero over 1.2 s.
                var e = Over(1.2f, delegate (float q, float h) { psyK = eyeK = charge = 1f - q; for (int i = 0; i < 2; i++) armW[i] = 1f - q; });
                while (e.MoveNext()) yield return null;
            }
            if (ultHole != null) { ultHole.Close(true); ultHole = null; }
            UltDone();
        }
        /// <summary>
        /// Contains no yield, so it is an ordinary method: it runs at once and hands back the
        /// chosen routine's enumerator, or null, for the caller to start.
        /// </summary>
        IEnumerator Special(UnitRef t, float d)
        {
            // Returns null for no special. Out of range counts as 60·S. The type checks run in
            // order, so the first matching field decides. Gigan foes also need fewer than 10
            // crystals and an expired genesis lock.
            if (t == null || !t.Giant || d > 60f * S) return null;
            if (t.beast != null) return PsychicDomination(t);
            if (t.hydra != null) return CelestialCollision(t);
            if (t.mech != null) return SystemCollapse(t);
            if (t.gigan != null && crystals.Count < 10 && Time.time > genesisLockUntil) return Dissection(t);
            if (t.mothra != null) return CrystalShots(t);
            return null;
        }
        /// <summary>
        /// Fails for absent, dead or non-free targets, or when KaijuOps.Take refuses; on success it
        /// records gripped and restarts the lastSpecial cooldown.
        /// </summary>
        bool Seize(UnitRef t)
        {
            if (t.unit == null || t.Dead || !Combat.Free(t)) return false;
            if (!KaijuOps.Take(t)) return false;
            gripped = t; lastSpecial = Time.time; return true;
        }
        /// <summary>
        /// The cast to object forces a reference comparison, so gripped is cleared only for this
        /// exact target; KaijuOps.Let still runs for any live target.
        /// </summary>
        void Unseize(UnitRef t, Vector3 vel, bool down) { if ((object)gripped == t) gripped = null; if (t != null && t.unit != null) KaijuOps.Let(t, vel, down); }

        /// <summary>
        /// Sweeps the head ±75° through 1.5 sine cycles over the step, with a faster vertical bob.
        /// Yaw is fixed at 60% of the way from y0 to y0 + 0.35·s, that is y0 + 0.21·s; at s = 75
        /// this gives y0 + 15.75.
        /// </summary>
        sealed class ScanGaze { internal float y0; internal SpaceGodzilla owner; internal void Gaze(float q, float h) { float s = Mathf.Sin(q * Mathf.PI * 3f) * 75f; Vector3 d = Quaternion.Euler(0, y0 + s, 0) * Vector3.forward; owner.headBusy = true; owner.headLook = owner.C + d * 30f * owner.S + Vector3.up * (Mathf.Sin(q * Mathf.PI * 5f) * 5f * owner.S); owner.yaw = Mathf.LerpAngle(y0, y0 + s * 0.35f, .6f); owner.crouch = 0.15f; owner.lean = -4f; owner.jawWant = 0.15f + 0.1f * Mathf.Sin(q * 20f); } }
        /// <summary>
        /// When grounded, the arms press down to a ground point 4.5·S ahead during the first half
        /// of q, then rise to hang. The struck flag fires the impact ring, star and shake once, at
        /// q ≥ 0.5. Arm weight reaches full at q = 1/3. In the air the arms simply rise with weight
        /// q.
        /// </summary>
        sealed class PlantHands { internal UnitRef t; internal SpaceGodzilla owner; internal bool grounded, struck; internal void Raise(float q, float h) { if (t.unit != null) owner.TurnTo(SpaceGodzilla.Foot(t), 100f, h); for (int s = 0; s < 2; s++) { float sd = SpaceGodzilla.Side(s); Vector3 hang = owner.C + owner.right * (sd * 3.5f * owner.S) + Vector3.up * 2.5f * owner.S * q; if (grounded) { Vector3 plant = owner.OnGround(owner.pos + owner.fwd * 4.5f * owner.S + owner.right * (sd * 2.4f * owner.S)) + Vector3.up * 0.5f * owner.S; if (q < 0.5f) { owner.armAim[s] = Vector3.Lerp(owner.C + owner.right * (sd * 3f * owner.S), plant, Fx.Out(q / 0.5f)); owner.armDir[s] = Vector3.down; } else { owner.armAim[s] = Vector3.Lerp(plant, hang, Fx.Out((q - 0.5f) / 0.5f)); owner.armDir[s] = Vector3.up; } owner.armW[s] = Mathf.Clamp01(q * 3f); } else { owner.armAim[s] = hang; owner.armW[s] = q; owner.armDir[s] = Vector3.up; } } if (grounded && !struck && q >= .5f) { struck = true; Vector3 g = owner.OnGround(owner.pos + owner.fwd * 4.5f * owner.S); Fx.Ring(g + Vector3.up * .3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * owner.S, 9f * owner.S, .4f, Pal.A(SgPal.Crystal, .5f), true, true); Fx.Star(g, 3f * owner.S, SgPal.Psy, .15f); ScreenFx.Shake(.5f, .2f); } owner.psyK = q; owner.charge = q; if (UnityEngine.Random.value < .3f) Fx.Ring(owner.GroundPos + Vector3.up * .3f, Fx.Rot(Vector3.up, Vector3.forward), 2f * owner.S, 18f * owner.S * q, .3f, Pal.A(SgPal.Psy, .3f), true, true); } internal void Release(float q, float h) { for (int s = 0; s < 2; s++) owner.armW[s] = 1f - q; owner.psyK = 1f - q; } }
        /// <summary>
        /// Only arm index 1 extends, 4·S toward toT. Withdraw returns to back at StandH height and
        /// speed 7·S when afoot, otherwise at LevH height and 14·S.
        /// </summary>
        sealed class ReachBack { internal SpaceGodzilla owner; internal Vector3 tf, toT, back; internal bool afoot; internal void Extend(float q, float h) { owner.TurnTo(tf, 200f, h); int s = 1; { owner.armAim[s] = owner.C + toT * (4f * owner.S) + Vector3.up * 1f * owner.S; owner.armW[s] = q; } owner.psyK = q; } internal void Withdraw(float q, float h) { owner.MoveTo(new Vector3(back.x, owner.groundY + (afoot ? owner.StandH : owner.LevH), back.z), (afoot ? 7f : 14f) * owner.S, h, false); owner.TurnTo(tf, 200f, h); owner.psyK = 1f - q; owner.armW[1] = 1f - q; } }
        /// <summary>
        /// ByReach orders crystals by their distance to the owner plus half their distance to tf,
        /// nearest first. Gather blends each of the first n picks from its start point into a ring
        /// 7·S wide and 7·S above C. The ring turns at 1.8 rad/s and the blend is smoothed; null or
        /// broken picks are skipped.
        /// </summary>
        sealed class CrystalRing { internal SpaceGodzilla owner; internal Vector3 tf; internal UnitRef t; internal System.Collections.Generic.List<SpaceCrystal> pick; internal int n; internal Vector3[] from; internal int ByReach(SpaceCrystal a, SpaceCrystal b) { return (Hydra.Flat(a.Base, owner.pos) + 0.5f * Hydra.Flat(a.Base, tf)).CompareTo(Hydra.Flat(b.Base, owner.pos) + 0.5f * Hydra.Flat(b.Base, tf)); } internal void Gather(float q, float h) { if (t.unit != null) { owner.TurnTo(SpaceGodzilla.Foot(t), 120f, h); owner.headBusy = true; owner.headLook = SpaceGodzilla.Aim(t); } owner.psyK = 1f; owner.charge = .6f; for (int s = 0; s < 2; s++) { owner.armAim[s] = owner.C + owner.right * (SpaceGodzilla.Side(s) * 2.5f * owner.S) + Vector3.up * (4f * owner.S); owner.armW[s] = q; owner.armDir[s] = Vector3.up; } for (int i = 0; i < n; i++) { if (pick[i] == null || pick[i].broken) continue; float a = i * Mathf.PI * 2f / n + Time.time * 1.8f; Vector3 ring = owner.C + Vector3.up * 7f * owner.S + new Vector3(Mathf.Cos(a), 0.25f * Mathf.Sin(a * 2f), Mathf.Sin(a)) * 7f * owner.S; Vector3 p = Vector3.Lerp(from[i], ring, Fx.SS(0f, 1f, q)); pick[i].PlaceAt(p, Quaternion.LookRotation(Vector3.up, (ring - owner.C).normalized) * Quaternion.Euler(90, 0, 0)); if (UnityEngine.Random.value < .1f) owner.TeleFx(p, 2f * owner.S, .6f); } } internal void Release(float q, float h) { for (int s = 0; s < 2; s++) owner.armW[s] = 1f - q; owner.psyK = 1f - q; } }
        /// <summary>
        /// Keeps the last known foot position once the target unit is gone. Fx.Ring receives
        /// 2.5·girth·(1 - q) and 2.5·girth, so the first value shrinks to zero as q reaches 1.
        /// Release and Fade perform the same fade-out.
        /// </summary>
        sealed class GroundGrip { internal Vector3 at; internal UnitRef t; internal SpaceGodzilla owner; internal void Grip(float q, float h) { at = t.unit != null ? SpaceGodzilla.Foot(t) : at; owner.TurnTo(at, 140f, h); owner.headBusy = true; owner.headLook = SpaceGodzilla.Aim(t); for (int s = 0; s < 2; s++) { owner.armAim[s] = owner.C + (at - owner.C).normalized * (4f * owner.S) + owner.right * (SpaceGodzilla.Side(s) * 2f * owner.S) - Vector3.up * (1f * owner.S); owner.armW[s] = q; owner.armDir[s] = Vector3.down; } owner.psyK = q; Fx.Ring(at + Vector3.up * .4f, Fx.Rot(Vector3.up, Vector3.forward), KaijuOps.Girth(t) * 2.5f * (1f - q), KaijuOps.Girth(t) * 2.5f, .1f, Pal.A(SgPal.Psy, .5f), true, true); } internal void Release(float q, float h) { for (int s = 0; s < 2; s++) owner.armW[s] = 1f - q; owner.psyK = 1f - q; } internal void Fade(float q, float h) { for (int s = 0; s < 2; s++) owner.armW[s] = 1f - q; owner.psyK = 1f - q; } }
        sealed partial class QuakeGrip { internal Vector3 at; internal UnitRef t; internal SpaceGodzilla owner; internal float spin; internal Vector3 c0; internal float girth; internal void Grip(float q, float h) { at = t.unit != null ? SpaceGodzilla.Foot(t) : at; owner.TurnTo(at, 140f, h); owner.headBusy = true; owner.headLook = SpaceGodzilla.Aim(t); for (int s = 0; s < 2; s++) { owner.armAim[s] = owner.C + (at - owner.C).normalized * (4f * owner.S) + owner.right * (SpaceGodzilla.Side(s) * 2.5f * owner.S); owner.armW[s] = q; } owner.psyK = q; if (UnityEngine.Random.value < .5f) Chunks.Emit(ChunkKind.Rock, owner.OnGround(at) + UnityEngine.Random.insideUnitSphere * 6f * owner.S, Vector3.up * 5f, Vfx.Dust(at), Pal.Ink, .3f * owner.S, .15f * owner.S, 1.6f, 0f, .3f, owner.groundY); } }
    }
}
