/*
 * Runs one unit as a kaiju that belongs to a hive of bodies in several forms. Init attaches to a
 * UnitRef: in a running battle it takes a stocked body from HiveKeeper, otherwise it opens a new
 * hive as a Perfect form, then builds the model and hit-shapes and registers itself by its health
 * component. Damage that reaches the host is caught in OnIncomingDamage and runs through TakeHit,
 * Through, PalmGuard, HurtParts, Lose and LoseRaw, which can end in a stagger, a knock or death.
 * RefreshFoes rebuilds the foe and friend lists four times a second and picks a weighted target.
 * LifeTick refills energy and health and drains chill, and OnDestroy undoes the registrations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace FennoVio
{
    // Destoroyah: one kaiju made of a hive of forms (Perfect, Flying, Aggregate, Crawl).
    internal partial class Destoroyah : MonoBehaviour, IKaiju, IGiant, IClashRole, IClashSwatter
    {
        // ---- identity, watching --------------------------------------------------

        private UnitRef u;
        /// <summary>
        /// The hive this body belongs to, shared with its other members; HiveAlarm, KinNear and
        /// HiveHp01 read its members and total health.
        /// </summary>
        private Hive hive;
        private DeForm form;
        /// <summary>
        /// Fighting and Living are built from these flags; takeRaw makes OnIncomingDamage pass
        /// damage through untouched, and fromHive marks a body taken from hive stock.
        /// </summary>
        private bool inited, started, dying, dead, busy, takeRaw, gone, staying, fromHive;
        private float hp, maxHp, energy, maxEnergy, lastHealth;
        /// <summary>
        /// recent piles up damage taken, decays by 5% of maxHp a second in LifeTick, and sets off a
        /// stagger once it passes 18% of maxHp.
        /// </summary>
        private float nextMoveAt, hideT, cacheT, invulnUntil, deathT, downT, hurtT, boxFxT, recent, zeroFor;
        private int hideTries;
        private Vector3 pos, vel;
        private UnitRef target;
        private bool noShove;
        /// <summary>
        /// chill is set to 1 by Chill and drains back to 0 over nine seconds in LifeTick.
        /// </summary>
        private float regenT, energyT, chill;
        /// <summary>
        /// Write index into the lateDmg/lateAt ring that Lose fills and Chill reads back.
        /// </summary>
        private int lateI;
        private UnitRef lastHitBy;
        private bool held;
        private float heldAt;
        private AudioSource beamLoop;
        private float evolveT;
        private UnitRef leadOf;
        private Vector3 leadLast, leadVel;
        private float leadAt;
        private int chestKey;

        // ---- the model ----------------------------------------------------------------

        private Transform root;
        private DeRig rig;
        private bool poseSet;
        private float yaw, groundY, alt, altWant;
        private MaterialPropertyBlock mpb;
        private static Mesh barQuad;
        private Renderer barBg, barFill, barEnergy, barHive;
        private int bPelvis, bSpine, bChest, bNeck, bHead, bJaw, bFore;  // Rig bone indices
        private bool aloft;
        private bool carriedFly;
        private Transform bodyT;
        private UltBar ultBar;
        // the hit-shapes, on the skeleton itself
        private const int BoxN = 9;
        private Transform boxRoot;
        private float glintT, moteT, leakT;
        private bool deathHold;
        private bool cineHeld;
        private float cineAt;
        private float cineSnarl;
        private Vector3 cineLook;
        private bool skyHeld;
        private float skyAt;
        private float hiveT;
        private bool regrowing;
        private bool regrowBroken;
        private float mitosisT;
        private const float growFromBud = 0.3f;
        private float massK;
        private Destoroyah absorbInto;
        private bool absorbing;

        // ---- one kaiju holding another --------------------------------------------------------

        private GripBy gripBy;
        private UnitRef gripOn;
        private Vector3 gripC, gripVel, gripLastC;
        private float gripGirth, gripResist;
        private float gripRoll, gripFlip, gripRollWant, gripFlipWant, gripDrivenAt;
        private float gripStruggleT, gripJolt, gripLean;
        private Vector3 tailPin;
        private float tailPinW;
        private UnitRef gripped;
        private bool grippedByTail;
        private float orbitFlipAt;
        private bool physicalPick;
        private int beamKey;
        private float beamTrailW;
        private float beamTrailAt;
        private Vector3 beamTrailFrom;
        private float palmHitFx;
        private int palmSide;
        private Vector3 palmFrom;

        // ---- parts ----------------------------------------------------------------------

        private const int Horn = 0;
        private const int HeadP = 1;
        private const int WingL = 2;
        private const int WingR = 3;
        private const int ArmL = 4;
        private const int ArmR = 5;
        private const int Tail = 6;
        private const int Pincer = 7;
        private const int Hind = 8;
        private const int Armour = 9;
        private const int PartN = 10;

        // ---- pose ----------------------------------------------------------------------

        private float pitchAdd, bankAdd, lean, crouch, jawWant, roarK, hornK, mouthK, eyeK, charge;
        private float wingBeat, wingThrash, wingRaise, tailSwing, tailLift, tailWhip, tailAimW, legReach, twist;
        private bool poseOwn, poseOwnLegs, headBusy;
        private Vector3 headLook, tailAim, legAim, glanceAt;
        private float glanceUntil;
        private OrSpring pitchS, bankS, crouchS, leanS, headYawS, headPitchS, jawS, spreadS, raiseS, swingS, liftS,
                         tailAimS, weightS, twistS, torsoYawS, flyS, hornS_, mouthS_, eyeS_, chargeS_, reachS;
        private OrSpring3 offS;
        private float breath, spasmPitch, spasmRoll, lastYawP, yawRateS, bodySpeed, flapPhase, gaitPhase, walkK, weightSide, turnVel;
        private Vector3 lastP, vel3, lastVel3, accS;
        private float gaitT, stompT;
        private int legGroup;
        private bool tailInit;
        private int tailRR;
        private float tailHPrev;
        private float absorbK;
        private Vector3 absorbPivot;
        private bool poseFaultLogged;
        private float tailThudAt;
        private const float DpGape = 22f;
        private const float DpFootX = 2.853f;
        private const float DpAnkle = 1.144f;
        private const float DpHipY = 4.758f;
        private const float DpHornLen = 2.437f;
        private const float DfGape = 27f;
        private const float DfBodyY = 1.885f;
        private const float DaBodyY = 1.681f;
        private const float DcBodyY = 0.569f;

        // ---- clashes, ultimate, wrestling ------------------------------------------------

        private UnitRef clingOn;
        private bool ultOn;
        private float ultLookAt;
        private UltCast ultCast;
        private float stormT;
        private float clashManT;
        private Vector3 deSwatAt;
        private float deSwatT;
        private int deSwatSide;
        private bool wrestled, wrestleBroke;
        private float wrestledAt, wrestleSince;
        private UnitRef wrestler;
        private Vector3 wrOther, wrHands;
        private float wrShake, wrNear;
        private int wrMode;

        internal DeForm Form { get { return form; } }
        internal Hive HiveOf { get { return hive; } }
        internal UnitRef Unit { get { return u; } }
        internal float Hp { get { return hp; } }
        internal float MaxHp { get { return maxHp; } }
        /// <summary>
        /// Returns 0 rather than dividing when maxEnergy is not positive.
        /// </summary>
        internal float Energy01 { get { return maxEnergy > 0f ? energy / maxEnergy : 0f; } }
        /// <summary>
        /// Fighting also needs started, so a freshly set-up body that has not started does not
        /// count as fighting, while Living only needs the host unit alive.
        /// </summary>
        internal bool Fighting { get { return inited && started && !dying && !dead && !gone; } }
        internal bool Living { get { return inited && !dying && !dead && !gone && u != null && u.unit != null && !u.Dead; } }
        internal bool Busy { get { return busy; } }
        internal bool Perfect { get { return form == DeForm.Perfect; } }

        // ==================================================================================
        // setup

        public void Init(UnitRef unit)
        {
            u = unit;
            // Body scale comes from config but is held between 0.4 and 3.
            S = Mathf.Clamp(Plugin.DeScale.Value, 0.4f, 3f);
            // With a fight in progress he is taken from the hive's stock.
            HiveKeeper.Claim stocked = Game.BattleRunning ? HiveKeeper.Take(u.team) : null;
            Vector3 body = u.Center;
            pos = body;
            Vector3 fw = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            fw.y = 0f;
            // Yaw comes from the flattened torso forward; if that is nearly vertical the earlier
            // yaw is kept.
            if (fw.sqrMagnitude > 1e-4f) yaw = Mathf.Atan2(fw.x, fw.z) * Mathf.Rad2Deg;
            if (stocked != null)
            {
                hive = stocked.hive;
                form = stocked.form;
                fromHive = true;
                stocked.got = this;
                pos = stocked.pos;
                yaw = stocked.yaw;
                // Health and energy scale with the form's hive cost relative to 42: with DeHealth
                // 1000 and a cost of 21, maxHp is 500; the stocked hp is kept but never below 1.
                maxHp = Mathf.Max(50f, Plugin.DeHealth.Value) * Hive.Cost(form) / 42f;
                hp = Mathf.Clamp(stocked.hp, 1f, maxHp);
                maxEnergy = 100f * Hive.Cost(form) / 42f;
                energy = Mathf.Clamp(stocked.energy, 0f, maxEnergy);
            }
            else
            {
                // A fresh body is always Perfect, with at least 100 health and 60 of 100 energy.
                hive = HiveKeeper.NewHive(u.team);
                form = DeForm.Perfect;
                maxHp = Mathf.Max(100f, Plugin.DeHealth.Value);
                hp = maxHp;
                maxEnergy = 100f;
                energy = 60f;
            }
            hive.members.Add(this);
            bodyBio = Hive.Cost(form);

            // Build failures are logged rather than thrown, so SetupParts and the registrations
            // below still run.
            try { BuildModel(); }
            catch (Exception e) { Plugin.Log.LogError("Destoroyah's model could not be built: " + e); }
            try { BuildBoxes(); }
            catch (Exception e) { Plugin.Log.LogError("Destoroyah's hit-shapes could not be built (weapons will pass through him): " + e); }
            SetupParts();

            Component h = u.health;
            if (h != null)
            {
                // Keyed by the health component's instance id so a hooked damage call on that
                // component can be routed back to this body.
                ByHealth[h.GetInstanceID()] = this;
                Plugin.HookDamage(h.GetType());
            }
            All.Add(this);

            // Ground height is sampled from two units above the body.
            groundY = Fx.Ground(pos + Vector3.up * 2f).y;
            alt = RestAlt;
            altWant = alt;
            lastHealth = u.Health;
            Settle();
            inited = true;
            // Only a body from the hive starts at once; a fresh one leaves started false.
            if (fromHive)
            {
                // out of the hive he starts at once, a short beat before his first move
                started = true;
                nextMoveAt = Time.time + Random.Range(0.6f, 1.2f);
                emergeT = 0f;
                if (u.go != null)
                {
                    // The host is moved just above the stocked position, and SyncTransforms makes
                    // physics see the move before the next simulation step.
                    u.go.transform.position = pos + Vector3.up * 1.2f;
                    Physics.SyncTransforms();
                }
            }
            Plugin.Log.LogInfo("Destoroyah (" + form + ") set up on '" + u.go.name
                               + "' (" + Mathf.RoundToInt(hp) + "/" + Mathf.RoundToInt(maxHp)
                               + " health, hive " + hive.id + ").");
        }

        /// <summary>
        /// Sets health from a fraction of max with a floor of 1, e.g. 0.25 of 400 gives 100;
        /// ignored once dying or dead.
        /// </summary>
        internal void Returned(float frac) { if (dying || dead) return; hp = Mathf.Max(1f, frac * maxHp); }
        /// <summary>
        /// Kills outright with no killer credited; ignored once dying or dead.
        /// </summary>
        internal void Consumed() { if (dying || dead) return; hp = 0f; BeginDeath(null); }
        /// <summary>
        /// Unregisters from the health lookup, the All list and the hive before tearing down pose,
        /// hit-shapes, holds, ultimate and beam sound.
        /// </summary>
        private void OnDestroy()
        {
            Component h = u != null ? u.health : null;
            if (h != null) ByHealth.Remove(h.GetInstanceID());
            All.Remove(this);
            if (hive != null) hive.members.Remove(this);
            ClearPose();
            if (boxRoot != null) UnityEngine.Object.Destroy(boxRoot.gameObject);
            ReleaseAll();
            UltCleanup();
            StopBeamSound();
        }

        /// <summary>
        /// Hides the host's own renderers and makes each active hit-shape ignore the host's
        /// colliders, weapons included, so the boxes do not collide with his own body.
        /// </summary>
        private void HideHost()
        {
            if (u.go == null) return;
            foreach (Renderer r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already off are skipped, and the hit-shapes under boxRoot are left
                // visible.
                if (r == null || !r.enabled) continue;
                if (boxRoot != null && r.transform.IsChildOf(boxRoot)) continue;
                r.enabled = false;
            }
            object wh = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            var cols = new List<Collider>();
            foreach (Collider c in u.go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                if (boxRoot != null && c.transform.IsChildOf(boxRoot)) continue;
                cols.Add(c);
            }
            if (wh != null)
            {
                // Weapons are read by reflection from the weapon handler; a field that is missing
                // or not a Component is skipped.
                foreach (string fld in new[] { "rightWeapon", "leftWeapon" })
                {
                    Component w = Reflect.Get(wh, fld) as Component;
                    if (w == null) continue;
                    foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled) r.enabled = false;
                    foreach (Collider c in w.GetComponentsInChildren<Collider>(true))
                        if (c != null && !cols.Contains(c)) cols.Add(c);
                }
            }
            for (int b = 0; b < BoxN; b++)
            {
                SphereCollider box = boxCol[b];
                // Only enabled, active boxes and colliders are paired, so anything inactive at
                // this moment gets no ignore set.
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                for (int i = 0; i < cols.Count; i++)
                    if (cols[i] != null && cols[i].enabled && cols[i].gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(box, cols[i], true);
            }
        }

        // ==================================================================================
        // hit-shapes

        public void NoteHit(int part, Collision c)
        {
            // Contacts slower than 4 units a second (squared speed under 16), without contact
            // points, or from a non-enemy are dropped.
            if (dead || c == null) return;
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return;
            UnitRef other = Game.UnitOf(c.collider);
            if (other == null || other == u || !u.IsEnemyOf(other)) return;
            // The struck part is recorded even when the effects below are throttled; TakeHit uses
            // it if damage arrives within 0.25 s.
            hitPart = part;
            hitPartAt = Time.time;
            // Sparks and drops are limited to one burst per 0.09 s.
            if (Time.time < boxFxT) return;
            boxFxT = Time.time + 0.09f;
            ContactPoint cp = c.GetContact(0);
            Fx3D.Sparks(cp.point, cp.normal, 3, 6f, DePal.Blood, DePal.Crimson, 0.03f);
            if (Random.value < 0.4f) Fx3D.Drops(cp.point, cp.normal, 3, 4f, 0.05f * S);
        }

        // ==================================================================================
        // reading the battle

        private static Vector3 Aim(UnitRef o) { return Behemoth.Aim(o); }
        private static Vector3 Foot(UnitRef o) { return Behemoth.Foot(o); }
        /// <summary>
        /// A titan is any giant or any unit of size 3.5 or more.
        /// </summary>
        private static bool IsTitan(UnitRef o) { return o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f); }
        /// <summary>
        /// Flattens and normalises, falling back to world forward when the vector is nearly zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }
        private static float Health01(UnitRef o) { return Mathf.Clamp01(KaijuOps.Pool(o) / Mathf.Max(1f, o.MaxHealth)); }
        private static bool Alive(UnitRef o) { return o != null && o.unit != null && !o.Dead; }

        // his own output, scaled by the form he is in

        private float Dmg(float d)
        {
            // Base damage times the config multiplier (negatives become 0) and the form factor:
            // 100 base, DeDamage 1, Flying form gives 60.
            return d * Mathf.Max(0f, Plugin.DeDamage.Value) * BodyK;
        }

        private float BodyK
        {
            get
            {
                // Perfect hits at full strength; Crawl and any other form fall to the default
                // 0.12.
                switch (form)
                {
                    case DeForm.Perfect: return 1f;
                    case DeForm.Flying: return 0.6f;
                    case DeForm.Aggregate: return 0.3f;
                    default: return 0.12f;
                }
            }
        }

        // ==================================================================================
        // the decision

        private float HiveHp01
        {
            get
            {
                // Without a hive it is his own health fraction; with one, the hive's total health
                // measured against the configured DeHealth, clamped to 0..1.
                if (hive == null) return hp / Mathf.Max(1f, maxHp);
                return Mathf.Clamp01(hive.TotalHp / Mathf.Max(1f, Plugin.DeHealth.Value));
            }
        }

        private bool Exploiting { get { return HiveHp01 < 0.35f; } }

        private bool Wins(UnitRef t)
        {
            float mine = hive != null ? hive.TotalHp : hp;
            float theirs = Mathf.Max(1f, KaijuOps.Pool(t));
            // Starts at 0.56 and moves by 0.6 of the relative health gap: mine 3000 against 1000
            // gives 0.86, clamped to 0.85; equal pools give 0.56.
            float p = 0.5f + 0.6f * (mine - theirs) / Mathf.Max(1f, mine + theirs) + 0.06f;
            if (Exploiting && Health01(t) < 0.5f) p += 0.05f;
            return Random.value < Mathf.Clamp(p, 0.18f, 0.85f);
        }

        /// <summary>
        /// Deals a fraction of the target's max health through KaijuOps.ShareOfMax, scaled by
        /// DeTitanDamage and the modifiers below.
        /// </summary>
        private void Share(UnitRef t, float frac)
        {
            if (!Alive(t) || frac <= 0f) return;
            float mult = Mathf.Max(0f, Plugin.DeTitanDamage.Value);
            if (Exploiting)
            {
                // a thing that is down, held or hurt takes more
                if (KaijuOps.Downed(t) || Combat.IsHeld(t) || Health01(t) < 0.4f) mult *= 1.2f;
            }
            // Against a target with a mothra reference the Perfect form deals 10% less.
            if (t.mothra != null && form == DeForm.Perfect) mult *= 0.9f;
            KaijuOps.ShareOfMax(u, t, frac * mult);
            // Perfect only shoves giants it is not gripping, at most once every 0.3 s, and not
            // while noShove is set.
            if (form == DeForm.Perfect && t.Giant && !noShove && t != gripOn && Time.time - lastShoveAt > 0.3f)
            {
                lastShoveAt = Time.time;
                Vector3 away = Aim(t) - Chest;
                away.y = 0f;
                if (away.sqrMagnitude < 1e-4f) away = Fwd;
                float pad = t.bio != null ? 0.35f : 1f;
                // Force is 2.2 + 70×frac held to 2.2..9, e.g. frac 0.05 gives 5.7, times scale and
                // 0.35 for a target with bio; duration is 0.28 plus up to 0.25, here 0.355 s.
                Shove.Send(t, away, Mathf.Clamp(2.2f + 70f * frac, 2.2f, 9f) * S * pad, 0.28f + Mathf.Clamp01(frac * 6f) * 0.25f);
            }
        }

        private void Oxy(UnitRef t, int zone, float points)
        {
            // Only giants take oxygen points; non-Perfect forms give 75% of them.
            if (Alive(t) && t.Giant)
                MicroOxygen.Add(t, zone, points * (form == DeForm.Perfect ? 1f : 0.75f));
        }

        // foes and friends, refreshed four times a second, and the nearest weighted foe picked
        private void RefreshFoes()
        {
            // Throttled to one rebuild every 0.25 s; between rebuilds foes, friends and target
            // stay as they were.
            if (Time.time < cacheT) return;
            cacheT = Time.time + 0.25f;
            foes.Clear();
            friends.Clear();
            List<UnitRef> units = Game.Units;
            float best = float.MaxValue;
            UnitRef pick = null;
            // The hive's shared focus counts only while alive and set within the last 12 seconds.
            UnitRef ours = hive != null && Alive(hive.focus) && Time.time - hive.focusAt < 12f ? hive.focus : null;
            for (int i = 0; i < units.Count; i++)
            {
                UnitRef c = units[i];
                if (c == null || c == u || c.unit == null || c.Dead) continue;
                if (!u.IsEnemyOf(c))
                {
                    if (c.Giant) friends.Add(c);
                    continue;
                }
                foes.Add(c);
                float d = Hydra.Flat(Foot(c), pos);
                // favor multiplies distance, so lower is preferred: a giant at 100 is scored 45
                // for a Perfect body and beats a small foe at 50; Crawl weighs giants at 0.8.
                float favor = c.Giant ? form == DeForm.Crawl ? 0.8f : 0.45f : 1f;
                // The current target and the hive focus get further discounts so the pick does not
                // flicker between foes.
                if (c == target) favor *= 0.7f;
                if (c == ours) favor *= form == DeForm.Perfect ? 0.6f : 0.5f;
                if (c.Giant)
                {
                    // Weaker giants are favoured: at zero health the factor is 0.6 (0.35 when the
                    // hive is low), rising to 1 at full health.
                    favor *= Mathf.Lerp(Exploiting ? 0.35f : 0.6f, 1f, Health01(c));
                    if (Combat.IsHeld(c) || KaijuOps.Downed(c) || KaijuStatus.Blinded(c)) favor *= 0.7f;
                }
                d *= favor;
                if (d < best) { best = d; pick = c; }
            }
            target = pick;
            // Only the hive's core writes the shared focus, and only for a giant.
            if (hive != null && hive.Core == this && pick != null && pick.Giant)
            {
                hive.focus = pick;
                hive.focusAt = Time.time;
            }
        }

        // ==================================================================================
        // things he does to another unit

        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            // Damage direction defaults to straight down when no velocity is given; only
            // non-giants are pushed, by velocity times their weight.
            if (t == null || t.unit == null || t.Dead) return;
            Vector3 dir = vel.sqrMagnitude > 1e-4f ? vel.normalized : Vector3.down;
            if (dmg > 0f) t.Damage(dmg, dir, u);
            if (vel.sqrMagnitude > 1e-4f && !t.Giant) t.Push(vel * Hydra.Weight(t));
        }

        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead) continue;
                if (skip != null && skip.Contains(o)) continue;
                // Returns the first foe in list order within pad plus 0.45 of its size, not the
                // nearest one.
                if ((Aim(o) - c).magnitude < pad + 0.45f * Hydra.SizeOf(o)) return o;
            }
            return null;
        }

        /// <summary>
        /// Counts non-titan foes by flat distance only, ignoring height.
        /// </summary>
        private int CountIn(Vector3 c, float radius)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
                if (foes[i].unit != null && !foes[i].Dead && !IsTitan(foes[i]) && Hydra.Flat(foes[i].Center, c) <= radius)
                    n++;
            return n;
        }

        /// <summary>
        /// Clears into first, then adds non-titans by full 3D distance padded by their size,
        /// stopping at max.
        /// </summary>
        private void SmallIn(Vector3 c, float radius, List<UnitRef> into, int max = 64)
        {
            into.Clear();
            for (int i = 0; i < foes.Count && into.Count < max; i++)
            {
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead || IsTitan(o)) continue;
                if ((o.Center - c).magnitude <= radius + 0.4f * Hydra.SizeOf(o)) into.Add(o);
            }
        }

        /// <summary>
        /// Counts only units flagged Giant, by flat distance from his own position.
        /// </summary>
        private int TitansNear(float r)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
                if (foes[i].Giant && !foes[i].Dead && Hydra.Flat(Foot(foes[i]), pos) < r) n++;
            return n;
        }

        /// <summary>
        /// Counts other fighting members of his hive within flat range, optionally of one form
        /// only.
        /// </summary>
        private int KinNear(float r, DeForm? only = null)
        {
            if (hive == null) return 0;
            int n = 0;
            for (int i = 0; i < hive.members.Count; i++)
            {
                Destoroyah k = hive.members[i];
                if (k == null || k == this || !k.Fighting) continue;
                if (only != null && k.form != only.Value) continue;
                if (Hydra.Flat(k.pos, pos) < r) n++;
            }
            return n;
        }

        // energy is held in the same units a 100-rate body uses, so a slow body can still afford one beam
        private bool Spend(float units)
        {
            // With maxEnergy 50 the rate is 0.5, so Spend(40) takes 20; a failed check takes
            // nothing.
            float rate = maxEnergy / 100f;
            if (energy < units * rate) return false;
            energy -= units * rate;
            return true;
        }

        private bool HasEnergy(float units) { return energy >= units * maxEnergy / 100f; }

        // the regeneration and energy ticks; chill drains and the stagger meter decays
        private void LifeTick(float dt)
        {
            float now = Time.time;
            // Energy refills at 4.5% of max per second times the config rate, halved while
            // chilled.
            energy = Mathf.Min(maxEnergy, energy + maxEnergy * 0.045f * Mathf.Max(0f, Plugin.DeEnergyRate.Value) * (Chilled ? 0.5f : 1f) * dt);

            // Health regenerates in fixed two-second ticks; subtracting 2 rather than zeroing
            // keeps the leftover time.
            regenT += dt;
            if (regenT >= 2f)
            {
                regenT -= 2f;
                if (now >= noRegenUntil && !Frozen && hp < maxHp)
                {
                    // Each tick heals 3.75% of max times DeRegen, e.g. 37.5 of 1000; chilled, it
                    // is further scaled by DeColdRegen held to 0..1, and frozen bodies do not heal
                    // at all.
                    float pct = 0.0375f * Mathf.Max(0f, Plugin.DeRegen.Value)
                                * (Chilled ? Mathf.Clamp01(Plugin.DeColdRegen.Value) : 1f);
                    hp = Mathf.Min(maxHp, hp + maxHp * pct);
                    if (pct > 0f && poseSet && Vfx.Seen(Chest, 20f * S))
                        for (int i = 0; i < 3; i++)
                            Chunks.Emit(ChunkKind.Spark, Chest + Random.insideUnitSphere * (1.5f * S * Girth01),
                                        Vector3.up * 0.8f, DePal.Violet, DePal.Crimson, 0.08f * S, 0.01f, 1f, -0.2f, 0.8f, groundY);
                }
            }
            // A full chill of 1 drains to zero in nine seconds.
            chill = Mathf.MoveTowards(chill, 0f, dt / 9f);
            EvolveTick(dt);
            PartsTick(dt);
            if (hurtT > 0f) hurtT -= dt;
            // The stagger pile decays by 5% of maxHp per second.
            recent = Mathf.Max(0f, recent - maxHp * 0.05f * dt);
        }

        // ==================================================================================
        // cold — while chilled he takes extra damage, cannot divide, and regenerates less

        private bool Chilled { get { return chill > 0.05f || Frozen; } }
        /// <summary>
        /// Frozen alone also counts as chilled, whatever the chill value.
        /// </summary>
        private bool Frozen { get { return Time.time < frozenUntil; } }
        internal bool IsFrozen { get { return Frozen; } }

        private void Chill(float seconds, bool ice)
        {
            if (!Living) return;
            // Only the part of the cold multiplier above 1 is charged here.
            float cost = Mathf.Max(0f, Plugin.DeColdDamage.Value - 1f);   // extra, on top of the full hit he already took
            float extra = 0f;
            // Sums the damage taken in the last 1.5 s from the ring: with DeColdDamage 1.5 and 200
            // recent damage, 100 more is lost.
            for (int i = 0; i < lateAt.Length; i++)
                if (Time.time - lateAt[i] < 1.5f)
                    extra += lateDmg[i];
            chill = 1f;
            if (ice) frozenUntil = Mathf.Max(frozenUntil, Time.time + seconds);
            // Dividing stays blocked four seconds past the chill or freeze.
            noDivideUntil = Mathf.Max(noDivideUntil, Time.time + seconds + 4f);
            if (extra > 0f && cost > 0f)
                LoseRaw(extra * cost, Chest + Vector3.up * S, null);
            FrostFx(ice ? 1f : 0.5f);
        }

        // ==================================================================================
        // damage, from where ever it came from

        public float OnIncomingDamage(float damage, object[] args)
        {
            // During the death hold every hit is swallowed.
            if (deathHold) return 0f;
            // In these cases the original damage is returned so the host's own health takes it.
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;
            UnitRef who = null;
            // Scans the call's arguments for a unit component; if several match, the last one
            // wins.
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                    if (args[i] is Component c && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c))
                        who = Game.Lookup(c);
            // Hits from himself or a friendly unit are cancelled.
            if (who != null && (who == u || !u.IsEnemyOf(who))) return 0f;
            TakeHit(damage, who);
            // Zero goes back to the host because TakeHit has already applied the damage to his own
            // health.
            return 0f;
        }
        private void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead || gone) return;
            float now = Time.time;
            // Hits inside the invulnerability window are dropped entirely, with no alarm or
            // glance.
            if (now < invulnUntil) return;

            bool byUnit = attacker != null && attacker.unit != null;
            if (byUnit)
            {
                lastHitBy = attacker;
                lastHitAt = now;
                glanceAt = Aim(attacker);
                glanceUntil = now + 1.2f;
                HiveAlarm(attacker);
            }

            // Uses the part NoteHit recorded within 0.25 s, else the box nearest the attacker,
            // else box 1.
            int box = now - hitPartAt < 0.25f ? hitPart : (byUnit ? NearestBox(Aim(attacker)) : 1);
            // With no attacker the hit is placed 5×scale ahead of the chest.
            Vector3 p = byUnit ? Aim(attacker) : Chest + Fwd * (5f * S);
            // The box multiplier comes first, then the palm guard, then part damage, then the
            // health loss.
            dmg *= Through(box);
            dmg = PalmGuard(dmg, p, byUnit ? attacker : null);
            HurtParts(dmg, box, p);

            Lose(dmg, p, byUnit ? attacker : null);
        }

        // what one hit on one hit-shape is worth
        private float Through(int box)
        {
            float dmg = TakenK;
            // The cold multiplier eases in with chill: DeColdDamage 2 at chill 0.5 gives 1.5, and
            // frozen gives the full 2.
            if (Chilled) dmg *= Mathf.Lerp(1f, Mathf.Max(1f, Plugin.DeColdDamage.Value), Frozen ? 1f : chill);
            // Once the Perfect form's Armour part reaches stage 2, boxes 1 and 2 take 15% more.
            if (form == DeForm.Perfect && partStage[9] >= 2 && (box == 1 || box == 2)) dmg *= 1.15f;
            return dmg;
        }

        /// <summary>
        /// Held to 0..4 so a config value cannot make damage negative or unbounded.
        /// </summary>
        private static float TakenK { get { return Mathf.Clamp(Plugin.DeDamageTaken.Value, 0f, 4f); } }

        // take the damage, remember it, and stagger when enough has piled up
        private void Lose(float dmg, Vector3 from, UnitRef by)
        {
            if (dmg <= 0f || dying || dead || gone) return;
            // Records each hit in the ring that Chill sums over its last 1.5 s.
            lateDmg[lateI] = dmg;
            lateAt[lateI] = Time.time;
            lateI = (lateI + 1) % lateAt.Length;
            hurtT = 0.2f;

            recent += dmg;
            lastHurtAt = Time.time;
            // Recoil grows with the hit's share of max health, full at 3% and capped at 0.7.
            Recoil((Chest - from).normalized, Mathf.Clamp01(dmg / (0.03f * maxHp)) * 0.7f);
            // Any single hit over 3% of max health spoils a regrowth in progress.
            if (regrowing && dmg > 0.03f * maxHp) regrowBroken = true;
            LoseRaw(dmg, from, by);
            // A Crawl form struck for more than a quarter of its max health in one hit disperses.
            if (form == DeForm.Crawl && dmg > 0.25f * maxHp && !dying) HiveDisperse(from);
            // Staggers when the pile passes 18% of max, e.g. 180 of 1000, unless busy or already
            // down; airborne he is knocked instead, and the pile resets.
            if (!busy && downT <= 0f && recent > 0.18f * maxHp && !dying)
            {
                recent = 0f;
                if (Airborne) Knock(by != null ? pos - Foot(by) : -Fwd);
                else StaggerBy(by != null ? pos - Foot(by) : -Fwd);
            }
        }

        // hp for the hit already crossing the armour
        private void LoseRaw(float dmg, Vector3 from, UnitRef by)
        {
            if (dying || dead || gone) return;
            // The Perfect form tries its emergency before dropping to 10% of max; if that succeeds
            // the hit is not applied.
            if (form == DeForm.Perfect && hp - dmg <= maxHp * 0.1f && TryEmergency(by)) return;
            // Anything leaving 1 or less counts as lethal, with one more emergency try before
            // death.
            if (hp - dmg <= 1f)
            {
                if (TryEmergency(by)) return;
                hp = 0f;
                BeginDeath(by);
            }
            else hp -= dmg;
        }

        // one hit on him turns the rest of his hive toward the attacker, and sometimes onto it
        private void HiveAlarm(UnitRef by)
        {
            if (hive == null || !Alive(by)) return;
            for (int i = 0; i < hive.members.Count; i++)
            {
                Destoroyah k = hive.members[i];
                if (k == null || k == this || !k.Fighting) continue;
                k.glanceAt = Aim(by);
                k.glanceUntil = Time.time + 0.8f;
                // Each other member has a 30% chance to switch to a giant attacker, only when its
                // own target is missing or not a giant.
                if (by.Giant && (k.target == null || !k.target.Giant) && Random.value < 0.3f)
                    k.target = by;
            }
        }
    }
}
