/*
 * Runs a kaiju fighter on top of a host unit: Init builds the model and hit-shapes, splits max
 * health into per-part pools and registers the instance in the static ByHealth and All lookups,
 * and OnDestroy undoes each of those steps. Entry points such as Confused, Shocked and DodgeFrom
 * check Fighting and then start a move coroutine through Run. RefreshFoes fills the foes, friends
 * and target state, which FoeAt, CountIn, SmallIn and GodzillaFoe then read. The crystal count and
 * the number of lost shoulders feed the Dominion multipliers that scale energy shares, cooldowns,
 * damage and regeneration.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoVio
{
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        float zeroFor;
        UnitRef u;
        /// <summary>
        /// inited, started, dying and dead together make up Fighting; gone additionally blocks
        /// Confused, Shocked and DodgeFrom even while Fighting is true.
        /// </summary>
        bool inited, started, dying, dead, busy, takeRaw, gone;
        float hp, maxHp, lastHealth;
        /// <summary>
        /// cacheT is the earliest time RefreshFoes may rescan, and boxFxT limits NoteHit's sparks
        /// to one burst per 0.09 s.
        /// </summary>
        float nextMoveAt, hideT, cacheT, invulnUntil, deathT, downT, hurtT, boxFxT, recent;
        int hideTries;
        Vector3 pos, vel;
        float altWant;
        UnitRef target;
        /// <summary>
        /// Each max is a fixed share of maxHp, set in Init: crown 4%, tail 9%, spikes 5%.
        /// </summary>
        float crownHp, crownMax, tailHp, tailMax, spikeHp, spikeMax;
        bool crownGone, tailHurt, spikesGone;
        float regenT, healT, orbitFlipAt, debrisT;
        bool retreating;
        float retreatUntil;
        bool pickedPhysical, lastWasPhysical, lastKindSet;
        const float MeleeTempo = 1.35f;
        float fumeAt;
        UnitRef lastHitBy;
        float metalT;
        bool held;
        float heldAt;
        bool evading;
        Vector3 decoy;
        UnitRef beamFrom;
        internal const int MaxCrystals = 12;
        bool absorbing, absorbBroken;
        UnitRef prisoner;
        float prisonUntil, prisonAt;
        Vector3 prisonAnchor;
        SpaceCrystal.Pool prisonPool;
        bool shieldUp;
        float shieldHp, shieldMax, shieldReflected, shieldReflectT, shieldSince, shieldFlare, shieldBounceT;
        UnitRef shieldThreat;
        Transform shieldObj, shieldInner;
        MeshRenderer shieldR, shieldInnerR;
        MaterialPropertyBlock shieldMpb;
        static Mesh shieldMesh;
        static Vector3[] shieldEdgeA, shieldEdgeB;
        // bone indices
        const int Hips = 0, Spine = 1, Chest = 2, Neck = 3, Head = 4, Jaw = 5, Crown = 6;
        /// <summary>
        /// The gaps between these starts leave three slots per limb (arms 7-9 and 10-12, legs 13-15
        /// and 16-18); the tail spans 19-30, so the shoulders sit at 31-32 and the sails at 33-35,
        /// giving BoneN = 36.
        /// </summary>
        const int ArmL0 = 7, ArmR0 = 10, LegL0 = 13, LegR0 = 16, T0 = 19, TailN = 12;
        const int ShL = 31, ShR = 32, Sail0 = 33, BoneN = 36;
        Transform root;
        ModelSkin skin;
        bool poseSet;
        MaterialPropertyBlock mpb;
        static Mesh barQuad;
        Renderer barBg, barFill, barEnergy;
        SpaceGodzilla.Stance stance;
        float yaw, groundY, alt, pitchAdd, bankAdd, lean, crouch;
        bool poseOwn, headBusy;
        Vector3 headLook;
        float jawWant, charge, psyK, eyeK, mouthK, roarK;
        float tailSwing, tailLift, tailWhip;
        Vector3 tailAim;
        float tailAimW, breath, spasmPitch, spasmRoll, lastYawP, yawRateS, bodySpeed;
        Vector3 lastP, vel3;
        OrSpring pitchS, bankS, levS, flyS, crouchS, leanS, headYawS, headPitchS, jawS;
        OrSpring swingS, liftS, chargeS, psyS, eyeS, mouthS, tailAimS;
        float gaitT, stompT;
        /// <summary>
        /// HideHost walks this many colliders in boxCol, and NoteHit treats parts 3, 4 and 8 as
        /// head parts.
        /// </summary>
        const int BoxN = 9;
        Transform boxRoot;
        float turnVel;
        OrSpring3 offS;
        OrSpring weightS, twistS, legSwingL, legSwingR, crystalFlexS, crystalYawS, frustS, torsoYawS;
        Vector3 lastVel3, accS;
        float flyPhase, gaitPhase, walkK, twist, weightSide, levStrainShown;
        bool poseOwnLegs;
        float frustration, levStrain;
        Vector3 glanceAt;
        float glanceUntil;
        const int TP = 13;
        bool tailInit;
        int tailRR;
        float tailCurveW;
        Vector3 tailCtrl, tailCurveEnd;
        float tailThudAt, moteT, glintT, fieldT;
        bool deathHold, cineHeld;
        float cineAt, cineSnarl;
        Vector3 cineLook;
        bool skyHeld;
        float skyAt;
        Transform ballRoot, domeObj;
        MeshRenderer domeR;
        MaterialPropertyBlock domeMpb;
        float domeFlare, domeBoltT;
        bool wrestled, wrestleBraced, wrestleBroke;
        float wrestledAt, wrestleSince, wrestleSkidT, wrestleTkT, wrestlePress;
        UnitRef wrestler;
        bool beckoning;
        UnitRef gripped;
        bool staying, inSky;
        float speedFxT, auraT;
        Transform club;
        float clubHp;
        const float SgGape = 35.9f;
        const float SgCrownLen = 0.472f;
        const float SgHandLen = 0.519f;
        const float SgShoulderLen = 1.913f;
        const float SgTailTip = 0.576f;
        const float SgFootX = 1.234f;
        const float SgAnkle = 0.283f;
        bool ultUsed, ultOn;
        float cosmos, ultLookAt;
        UltCast ultCast;
        BlackHole ultHole;
        Renderer barCosmos;
        UltBar ultBar;
        float clT;
        bool deClash, deFiring;
        float deClashAt;
        Vector3 deMeet;

        internal void Confused(float seconds)
        {
            if (!Fighting || gone) return;
            // A move already running is cut off first so the daze coroutine doesn't run on top of
            // it.
            if (busy) Interrupt();
            StartCoroutine(Run(ConfusedMove(seconds), false, false));
        }
        internal void Shocked(Vector3 at, float seconds, bool back = true)
        {
            if (!Fighting || gone) return;
            if (busy) Interrupt();
            // back defaults to true, so callers push him away from `at` unless they pass false.
            StartCoroutine(Run(ShockedMove(at, seconds, back), false, false));
        }
        // dazed: the head sweeps side to side, looking for what hit him
        System.Collections.IEnumerator ConfusedMove(float seconds)
        {
            // The sweep is anchored at the current yaw, so the head swings around his present
            // heading.
            var gaze = new ScanGaze { owner = this, y0 = yaw };
            // Over runs the gaze callback for the given seconds; this loop advances it one step
            // per frame.
            var e = Over(seconds, gaze.Gaze);
            while (e.MoveNext()) yield return null;
        }
        // a flinch from a blast at `at`, driven back from it when `back` is set
        System.Collections.IEnumerator ShockedMove(Vector3 at, float seconds, bool back)
        {
            var shock = new RecoilScope { sg = this, at = at, back = back };
            var e = Over(seconds, shock.Flinch);
            while (e.MoveNext()) yield return null;
        }
        // shatters the given share of his crystals, newest first
        internal void DrainEnergy(float k)
        {
            // Pruning first keeps dead entries out of the count; n = floor(count × clamp01(k)), so
            // 7 crystals with k = 0.5 shatter 3.
            SpaceCrystal.Prune(crystals);
            int n = Mathf.FloorToInt(crystals.Count * Mathf.Clamp01(k));
            for (int i = 0; i < n && crystals.Count > 0; i++)
            {
                // Each pass takes the current last entry and prunes again, so the next pass sees
                // the new last one; the Count check stops the loop if pruning empties the list
                // early.
                var c = crystals[crystals.Count - 1];
                if (c != null && !c.broken) c.Shatter(null, false);
                SpaceCrystal.Prune(crystals);
            }
        }
        internal bool DodgeFrom(UnitRef a)
        {
            // He refuses while down, busy, grounded, held, in the sky or not free, or when the
            // attacker has no live unit; true is returned only when the Weave move actually
            // starts.
            if (!Fighting || downT > 0f || busy || stance == Stance.Ground || held || inSky || gone
                || a == null || a.unit == null || !Combat.Free(u)) return false;
            StartCoroutine(Run(Weave(a), false, false));
            return true;
        }
        // on his last legs the loss goes into the crystals; without any he dies
        void LoseContest(float dmg, Vector3 from, UnitRef by)
        {
            if (dying || dead) return;
            // Ordinary loss applies unless he is on his last legs, and always while the shield is
            // up.
            if (!KaijuOps.OnLastLegs(hp, maxHp) || shieldUp) { Lose(dmg, from, by); return; }
            SpaceCrystal.Prune(crystals);
            if (crystals.Count == 0) { hp = 0f; BeginDeath(by); return; }
            // Both the hit and all remaining health go into the crystals (hp 40 with dmg 100
            // drains 140), then hp is pinned at 1 so he survives with a sliver.
            DrainToCrystals(dmg + hp, from);
            hp = 1f;
            hurtT = 0.3f;
        }
        internal Vector3 BodyCenter => C;
        internal Vector3 GroundPos => new Vector3(pos.x, groundY, pos.z);
        internal Vector3 FacePoint => HeadPos;
        internal float Scale => S;
        internal float Hp => hp;
        internal float MusicMaximum => maxHp;
        internal bool Fighting => inited && started && !dying && !dead;
        internal bool FloorDown => Fighting && downT > 0f;
        /// <summary>
        /// The altitude threshold grows with S, so a larger kaiju must climb higher to count as
        /// aloft.
        /// </summary>
        internal bool Aloft => Fighting && FlyK > 0.5f && alt > 12f * S;
        internal bool Flying => Fighting && stance != Stance.Ground;
        internal Transform VisualRoot => root;
        internal UnitRef Unit => u; internal Vector3 Facing => fwd;
        public void Init(UnitRef unit)
        {
            u = unit;
            // The config value is clamped to 0.4-3, so S always lies between 0.62 and 4.65.
            S = 1.55f * Mathf.Clamp(Plugin.SgScale.Value, 0.4f, 3f);
            // Health never starts below 100, whatever the config says.
            maxHp = Mathf.Max(100f, Plugin.SgHealth.Value);
            hp = maxHp;
            // Model and hit-shapes are built in separate try blocks, so a failure in one is logged
            // and setup still continues.
            try { BuildModel(); }
            catch (Exception e) { Plugin.Log.LogError("SpaceGodzilla's model could not be built: " + e); }
            try { BuildBoxes(); }
            catch (Exception e) { Plugin.Log.LogError("SpaceGodzilla's hit-shapes could not be built (weapons will pass through him): " + e); }
            // each shoulder plate and arm: its own HP
            for (int k = 0; k < 2; k++)
            {
                // Each shoulder plate gets 7.5% and each arm 7% of maxHp.
                shMax[k] = 0.075f * maxHp; shHp[k] = shMax[k];
                armMax[k] = 0.07f * maxHp; armHp[k] = armMax[k];   // arms: breakable
            }
            crownMax = 0.04f * maxHp; crownHp = crownMax;
            tailMax = 0.09f * maxHp; tailHp = tailMax;
            spikeMax = 0.05f * maxHp; spikeHp = spikeMax;         // tail spikes: breakable
            var hc = u.health;
            if (hc != null)
            {
                // Keyed by the health component's instance id, which lets the damage hook find
                // this instance; OnDestroy removes the same key.
                ByHealth[hc.GetInstanceID()] = this;
                Plugin.HookDamage(hc.GetType());
            }
            All.Add(this);
            var c = u.Center; pos = c;
            // Ground is sampled from 2 units above the unit centre, so a centre slightly below the
            // surface still finds it.
            groundY = Fx.Ground(c + Vector3.up * 2f).y;
            alt = StandH; altWant = alt; lastP = P3;
            var f = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            f.y = 0f;
            // Yaw is derived only when the facing has a usable horizontal part; otherwise it keeps
            // its default.
            if (f.sqrMagnitude > 1e-4f)
                yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            lastHealth = u.Health;
            Settle();
            // Set last, so Fighting stays false until every step above has run.
            inited = true;
            Plugin.Log.LogInfo("SpaceGodzilla set up on '" + u.go.name + "' (" + maxHp + " health, scale " + S + ").");
        }
        void OnDestroy()
        {
            // u may be null if Init never ran, so the health lookup is guarded.
            var hc = u != null ? u.health : null;
            if (hc != null) ByHealth.Remove(hc.GetInstanceID());
            All.Remove(this);
            if (root != null) Destroy(root.gameObject);
            if (boxRoot != null) Destroy(boxRoot.gameObject);
            if (club != null) Destroy(club.gameObject);
            // Every crystal is made dormant before the list is cleared, so none is left active
            // without an owner.
            for (int i = crystals.Count - 1; i >= 0; i--) if (crystals[i] != null) crystals[i].Dormant();
            crystals.Clear();
            ShieldOff(false);
            if (shieldObj != null) Destroy(shieldObj.gameObject);
            ClearPrison(false);
        }
        // hide the host: its renderers and weapon visuals; its colliders and
        // weapon colliders are ignored by his hit-shapes.
        void HideHost()
        {
            if (u.go == null) return;
            foreach (var r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                // Renderers under his own hit-shape root are left alone.
                if (boxRoot != null && r.transform.IsChildOf(boxRoot)) continue;
                r.enabled = false;
            }
            // The weapon handler is read by reflection, and its right and left weapons are hidden
            // the same way.
            var wh = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            var ign = new List<Collider>();
            // Host colliders are collected for ignoring, apart from his own hit-shapes.
            foreach (var col in u.go.GetComponentsInChildren<Collider>(true))
                if (col != null && !(boxRoot != null && col.transform.IsChildOf(boxRoot))) ign.Add(col);
            if (wh != null)
                foreach (var nm in new[] { "rightWeapon", "leftWeapon" })
                {
                    var w = Reflect.Get(wh, nm) as Component;
                    if (w == null) continue;
                    foreach (var r in w.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled) r.enabled = false;
                    foreach (var col in w.GetComponentsInChildren<Collider>(true))
                        if (col != null && !ign.Contains(col)) ign.Add(col);
                }
            // Only colliders that are enabled and active at this moment get the ignore pair; ones
            // activated later are not covered.
            for (int i = 0; i < BoxN; i++)
            {
                var a = boxCol[i]; if (a == null || !a.enabled || !a.gameObject.activeInHierarchy) continue;
                for (int j = 0; j < ign.Count; j++)
                    if (ign[j] != null && ign[j].enabled && ign[j].gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(a, ign[j], true);
            }
        }
        public void NoteHit(int part, Collision c)
        {
            if (dead || c == null) return;
            // Contacts slower than 4 units/s are dropped (the squared speed is compared with 16),
            // as are contacts with no points.
            if (c.relativeVelocity.sqrMagnitude < 4f * 4f || c.contactCount == 0) return;
            var by = Game.UnitOf(c.collider);
            if (by == null || by == u || !u.IsEnemyOf(by)) return;
            // The hit part is recorded before the effect throttle, so it updates even when the
            // sparks are skipped.
            hitPart = part; hitPartAt = Time.time;
            if (Time.time < boxFxT) return;
            boxFxT = Time.time + 0.09f;
            var ct = c.GetContact(0);
            var head = part == 3 || part == 4 || part == 8;
            Fx3D.Sparks(ct.point, ct.normal, 3, 6f, Color.white, head ? SgPal.Psy : SgPal.Corona, 0.03f);
        }
        static Vector3 Aim(UnitRef o) { return Behemoth.Aim(o); }
        static Vector3 Foot(UnitRef o) { return Behemoth.Foot(o); }
        /// <summary>
        /// A unit counts as a titan if it is flagged Giant or its size is at least 3.5.
        /// </summary>
        static bool IsTitan(UnitRef o) { return o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f); }
        /// <summary>
        /// Near-zero vectors fall back to forward instead of normalising to garbage.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }
        /// <summary>
        /// A negative damage config clamps to zero, and the result is also cut by WeakK during a
        /// cataclysm.
        /// </summary>
        float Dmg(float d) { return d * Mathf.Max(0f, Plugin.SgDamage.Value) * WeakK; }
        static float Health01(UnitRef o) { return Mathf.Clamp01(KaijuOps.Pool(o) / Mathf.Max(1f, o.MaxHealth)); }
        bool Wins(UnitRef t) { return KaijuOps.Wins(hp, t); }
        // per-giant energy share, tuned per foe
        void EnergyShare(UnitRef t, float frac)
        {
            if (t == null) return;
            var k = EnergyK;
            if (t.mothra != null) k *= 0.6f;
            if (InTerritory(Foot(t))) k *= 1.1f;
            // Example: frac 0.1 with EnergyK 1.2 and the foe inside his territory gives 0.1 × 1.32
            // = 0.132.
            KaijuOps.ShareOfMax(u, t, frac * k);
        }
        void ForceShare(UnitRef t, float frac)
        {
            if (t == null) return;
            KaijuOps.ShareOfMax(u, t, frac * WeakK * (InTerritory(Foot(t)) ? 1.1f : 1f));
        }

        /// <summary>Throttled scan of the giants on the field.</summary>
        void RefreshFoes()
        {
            // Rescans at most every 0.25 s; between scans, callers read the cached lists.
            if (Time.time < cacheT) return;
            cacheT = Time.time + 0.25f;
            foes.Clear(); friends.Clear();
            var list = Game.Units;
            var best = float.MaxValue; UnitRef pick = null;
            for (int i = 0; i < list.Count; i++)
            {
                var o = list[i];
                if (o == null || o == u || o.unit == null || o.Dead) continue;
                // Allied units that are not giants are dropped entirely.
                if (!u.IsEnemyOf(o)) { if (o.Giant) friends.Add(o); continue; }   // allied giants
                foes.Add(o);
                var d = Hydra.Flat(Foot(o), pos);
                var w = o.Giant ? 0.5f : 1f;
                if (o.beast != null) w *= 0.4f;
                if (o == target) w *= 0.7f;          // small hysteresis
                if (o.Giant)
                {
                    w *= Mathf.Lerp(0.6f, 1f, Health01(o));
                    if (Combat.IsHeld(o) || KaijuStatus.Blinded(o) || prisoner == o) w *= 0.75f;
                    if (o.mothra != null || o.phoenix != null || o.hydra != null || o.gigan != null) w *= 0.85f;
                }
                // Lower weighted distance wins: a full-health giant 40 away scores 40 × 0.5 = 20
                // and beats a small unit at 25, and if it is already the target it scores 14.
                d *= w;
                if (d < best) { best = d; pick = o; }
            }
            // target becomes null when no foes are left.
            target = pick;
        }

        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            if (t == null || t.unit == null || t.Dead) return;
            // The damage direction falls back to straight down when no velocity is given.
            var d = vel.sqrMagnitude > 1e-4f ? vel.normalized : Vector3.down;
            if (dmg > 0f) t.Damage(dmg, d, u);
            // only non-giants are pushed
            if (vel.sqrMagnitude > 1e-4f && !t.Giant) t.Push(vel * Hydra.Weight(t));
        }

        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            // Returns the first foe in list order that overlaps, not the nearest; the reach widens
            // with the foe's size.
            for (int i = 0; i < foes.Count; i++)
            {
                var o = foes[i]; if (o.unit == null || o.Dead) continue;
                if (skip != null && skip.Contains(o)) continue;
                if ((Aim(o) - c).magnitude < pad + 0.45f * Hydra.SizeOf(o)) return o;
            }
            return null;
        }

        int CountIn(Vector3 c, float radius)
        {
            int n = 0;
            // Titans are excluded, and distance is measured flat.
            for (int i = 0; i < foes.Count; i++)
                if (foes[i].unit != null && !foes[i].Dead && !IsTitan(foes[i])
                    && Hydra.Flat(foes[i].Center, c) <= radius) n++;
            return n;
        }

        void SmallIn(Vector3 c, float radius, List<UnitRef> into, int max = 64)
        {
            // into is cleared first and filled up to max entries, using a 3D distance padded by
            // 0.4 × size.
            into.Clear();
            for (int i = 0; i < foes.Count && into.Count < max; i++)
            {
                var o = foes[i]; if (o.unit == null || o.Dead || IsTitan(o)) continue;
                if ((o.Center - c).magnitude <= radius + 0.4f * Hydra.SizeOf(o)) into.Add(o);
            }
        }

        // the first live enemy Godzilla
        UnitRef GodzillaFoe()
        {
            for (int i = 0; i < foes.Count; i++)
                if (foes[i].beast != null && foes[i].unit != null && !foes[i].Dead) return foes[i];
            return null;
        }
        int ShouldersLost => (shoulderGone[0] ? 1 : 0) + (shoulderGone[1] ? 1 : 0);
        /// <summary>Two wings gone: no flying.</summary>
        bool FlightAllowed => ShouldersLost < 2;
        bool Desperate => ShouldersLost >= 2;
        // === Dominion: crystals buy destructive power ============
        // crystal TIER from the held count is the scale; the grant fades
        // per lost wing: full with both wings, half with one, NONE with zero.
        int Tier { get { int c = crystals.Count; return c >= 8 ? 3 : c >= 4 ? 2 : c >= 1 ? 1 : 0; } } // 1-3 held / 4-7 held / 8+ held
        // per-wing attenuation of the tier BONUSES (K they multiply by)
        float DomK { get { return ShouldersLost == 0 ? 1f : ShouldersLost == 1 ? 0.5f : 0f; } }
        /// <summary>
        /// Example: Tier 3 with one wing lost gives 0.35 × 0.5 = 0.175.
        /// </summary>
        float DomEnergy { get { return (Tier == 3 ? 0.35f : Tier == 2 ? 0.2f : Tier == 1 ? 0.1f : 0f) * DomK; } } // crystal share 1.35/1.2/1.1 by tier
        float DomCd { get { return (Tier == 3 ? 0.3f : Tier == 2 ? 0.2f : Tier == 1 ? 0.1f : 0f) * DomK; } } // cooldowns 0.7/0.8/0.9
        float DomResist { get { return (Tier == 3 ? 0.2f : Tier == 2 ? 0.1f : 0f) * DomK; } } // -resist 20%
        float DomRegen { get { return (Tier == 3 ? 0.02f : Tier == 2 ? 0.01f : 0f) * DomK; } } // hp share per 3s tick
        float DominionGlow { get { return Tier / 3f * 0.55f; } }   // eye/crystal glow & aura ramp with the count
        // -20% per wing lost, -20% while a cataclysm lasts
        float EnergyK { get { return (1f + DomEnergy) * (1f - 0.2f * ShouldersLost) * (Time.time < cataclysmUntil ? 0.8f : 1f); } }
        /// <summary>-20% damage while a cataclysm lasts.</summary>
        float WeakK { get { return Time.time < cataclysmUntil ? 0.8f : 1f; } }
        /// <summary>
        /// 1, 0.75 or 0.5 for zero, one or two lost shoulders.
        /// </summary>
        float TeleK { get { return 1f - 0.25f * ShouldersLost; } }
        float AbsorbK { get { return ShouldersLost == 1 ? 0.75f : ShouldersLost == 0 ? 1f : 0.3f; } } // inhale strength
        /// <summary>
        /// Example: at Tier 3 with both wings, a 10 s cooldown becomes 7 s; with both wings gone
        /// DomK is 0 and there is no cut.
        /// </summary>
        float Cd(float seconds) { return seconds * (1f - DomCd); }           // all his moves tick faster per crystal
        void DominionTick(float dt)
        {
            regenT += dt;
            if (regenT < 3f) return;
            // The timer resets every 3 s even when nothing is healed.
            regenT = 0f;
            // passive regen: tier grant, a little more while holding crystals,
            // and more in his territory when not hurt for 3s.
            float rate = DomRegen;
            // The crystal bonus needs at least one crystal and a wing left; in his territory and
            // unhurt for 3 s, Tier 3 heals 0.02 + 0.004 + 0.006 = 3% of maxHp per tick.
            if (crystals.Count > 0 && ShouldersLost < 2)
            {
                rate += 0.004f;
                if (InTerritory(pos) && Time.time - lastHurtAt > 3f) rate += 0.006f;
            }
            if (rate <= 0f || hp >= maxHp) return;
            hp = Mathf.Min(maxHp, hp + rate * maxHp);
            healT = 0.6f;
            // The heal effect draws from at most the first six crystals.
            for (int i = 0; i < crystals.Count && i < 6; i++) {
                var cr = crystals[i]; if (cr == null) continue;
                Glyphs.Line(cr.Top, C, 0.3f * S, Pal.A(Color.white, 0.45f), 0.45f, true);
                Fx.Star(cr.Top, 1.4f * S, Color.white, 0.15f);
                for (int p = 0; p < 3; p++)
                    Chunks.Emit(ChunkKind.Spark, Vector3.Lerp(cr.Top, C, UnityEngine.Random.value),
                        (C - cr.Top).normalized * 6f, Color.white, SgPal.Psy, 0.1f * S, 0.02f, 0.6f, 0f, 0.2f, groundY);
            }
            Fx.Ring(C, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 6f * S, 0.4f, Pal.A(SgPal.Psy, 0.4f), true, true);
        }
        bool InTerritory(Vector3 p)
        {
            // Territory is anything within 26 × S on the flat of any crystal base.
            for (int i = 0; i < crystals.Count; i++) if (crystals[i] != null && Hydra.Flat(crystals[i].Base, p) < 26f * S) return true;
            return false;
        }
        Vector3 TerritoryCentre()
        {
            Vector3 s = Vector3.zero; int n = 0;
            for (int i = 0; i < crystals.Count; i++) if (crystals[i] != null) { s += crystals[i].Base; n++; }
            // The average of the crystal bases; with no crystals it falls back to where he stands.
            return n > 0 ? s / n : GroundPos;
        }
        float MoveTo(Vector3 goal, float speed, float dt, bool face = true)
        {
            // Returns the flat distance measured before this step's move.
            var toG = goal - P3; toG.y = 0f;
            var d = toG.magnitude;
            if (stance == Stance.Ground)
            {
                if (face) TurnTo(goal, 75f, dt);
                // Walk speed fades with the angle off the heading: 35° gives 0.6, and 77° or more
                // stops him, so he turns before walking.
                var along = Mathf.Clamp01(1.1f - Vector3.Angle(fwd, Flat(toG)) / 70f);
                // legs tied: he can turn but barely walk
                if (LegsTied) along *= 0.15f;
                // Ground speed is capped at 6 × S and eases off within 2 × S of the goal.
                var v = d > 0.05f ? fwd * (Mathf.Min(speed, 6f * S) * along * Mathf.Clamp01(d / (2f * S))) : Vector3.zero;
                vel = Vector3.MoveTowards(vel, v, 7f * S * dt);
            }
            else
            {
                if (stance == Stance.Levitate) speed *= 1f - 0.5f * Mathf.Clamp01(levStrain);  // the control stress
                // Speed tapers to 10% near the goal, and acceleration is gentler in Flight (1.4×)
                // than in Levitate (1.8×).
                var v = d > 0.01f ? toG / d * (speed * Mathf.Clamp01(d / (5f * S) + 0.1f)) : Vector3.zero;
                vel = Vector3.MoveTowards(vel, v, (speed * (stance == Stance.Flight ? 1.4f : 1.8f) + 10f * S) * dt);
                // a fast flyer faces where it's going; otherwise it turns to the goal
                if (face && stance == Stance.Flight && vel.magnitude > 6f * S) TurnTo(P3 + vel, 160f, dt);
                else if (face) TurnTo(goal, 120f, dt);
                // Flight holds at least 6 × S above ground, and Levitate at least StandH + 2 × S,
                // unless the goal is higher.
                altWant = Mathf.Max(stance == Stance.Flight ? 6f * S : StandH + 2f * S,
                    goal.y - groundY);
            }
            pos += vel * dt;
            return d;
        }
        /// <summary>
        /// Keeps pos.y, floors altitude at half the standing height and clears velocity, so the
        /// placement starts from rest.
        /// </summary>
        void Place(Vector3 at) { pos = new Vector3(at.x, pos.y, at.z); alt = Mathf.Max(StandH * 0.5f, at.y - groundY); altWant = alt; vel = Vector3.zero; }
    }
}
