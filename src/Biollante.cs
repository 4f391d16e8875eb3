/*
 * Runs a plant kaiju over a host unit. Init sizes her health and part pools from config, registers
 * her in ByHealth and All, and places her at the host's center. Each frame Update calls Tick
 * inside a catch: it hides the host, follows the host before the battle, starts once, plays out
 * dying, syncs health, then thinks or idles. It then moves her by skid and walking velocity, roots
 * her after she stands still, and updates vines, pose, field and bars, each inside Guard.
 * FixedUpdate places her hit-shapes, pulls the host's rigidbodies toward her trunk and carries
 * held prey.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FennoVio
{
    // ================================================================= Biollante
    //
    // A plant kaiju: a body that roots itself, four vines, six roots, three
    // tendrils, a head with a jaw, and a core that can bloom. This part holds
    // her setup, targeting, walking and rooting, and the per-frame loop.
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        // ---------------------------------------------------------------- state

        UnitRef u;
        /// <summary>
        /// Set only at the end of Init; Update and FixedUpdate return at once until then.
        /// </summary>
        bool inited;
        /// <summary>
        /// Flips to true on the first battle Tick, which also sets the first think time and
        /// staggers the vine timers.
        /// </summary>
        bool started;
        bool dying;
        bool dead;
        /// <summary>
        /// While set, Tick calls neither Think nor Idle, and standing still cannot make her take
        /// root.
        /// </summary>
        bool busy;
        bool takeRaw;
        float hp;
        float maxHp;
        /// <summary>
        /// Host health seen last tick; when the damage hook is not installed, the drop from this
        /// value is passed to TakeHit.
        /// </summary>
        float lastHealth;
        /// <summary>
        /// Think runs only once Time.time reaches this; the first value is 1.5 s after the fight
        /// starts.
        /// </summary>
        float nextMoveAt;
        /// <summary>
        /// Unscaled time of the next HideHost pass; passes run every 0.25 s and stop after 40.
        /// </summary>
        float hideT;
        /// <summary>
        /// RefreshFoes rebuilds the foe list only after this time, so at most every 0.25 s.
        /// </summary>
        float cacheT;
        float deathT;
        float hurtT;
        float healT;
        /// <summary>
        /// Sap sparks from NoteHit are throttled to one burst per 0.09 s.
        /// </summary>
        float boxFxT;
        /// <summary>
        /// Recent damage, drained each tick by 5% of maxHp per second; with 1000 max health it
        /// falls by 50 per second.
        /// </summary>
        float recent;
        int hideTries;
        Vector3 pos;
        Vector3 vel;
        /// <summary>
        /// Push from outside her own walking; Tick adds it to pos and eases it toward zero.
        /// </summary>
        Vector3 skidVel;
        UnitRef target;

        bool headGone;
        bool jawGone;
        bool coreGone;
        bool rootHurt;
        bool rooted;
        /// <summary>
        /// Part pools are sized in Init as shares of maxHp: head 10%, jaw 5%, core 14%, roots 8%.
        /// </summary>
        float headHp;
        float headMax;
        float jawHp;
        float jawMax;
        float coreHp;
        float coreMax;
        float rootHp;
        float rootMax;
        float headAcid;
        float headRegen;
        float jawRegen;
        float rootRegen;
        /// <summary>
        /// Buried needs this above 0.8; Tick separates her from other titans only below 0.5 and
        /// counts stillness only below 0.1.
        /// </summary>
        float under;
        /// <summary>
        /// Seconds of near-stillness; past 3.5 s while not busy she takes root, and MoveTo resets
        /// it.
        /// </summary>
        float stillT;
        /// <summary>
        /// Seconds spent tearing free; MoveTo calls Uproot while this is zero and lets her walk
        /// once it reaches 0.7 s.
        /// </summary>
        float uprootT;
        float regenT;
        float tendrilRegen;
        bool blooming;
        bool bulwarkUp;
        int hitPart;
        UnitRef lastHitBy;
        Vector3 coreHitFrom;
        float bulwarkTook;
        bool cineHeld;
        const int SpearMax = 10;
        const int GrowthMax = 8;

        float fieldTickAt;
        float fieldR;
        float fieldShare;
        Vector3 fieldAt;

        /// <summary>
        /// Vine, root and tendril counts; the loops in Init, Uproot, TakeRoot, Settle and
        /// FixedUpdate run over exactly these.
        /// </summary>
        const int VN = 4;
        const int VJ = 11;
        const int RootN = 6;
        const int TendrilN = 3;

        float yaw;
        float groundY;
        float alt;
        float squash;
        float squashVel;
        float tiltX;
        float tiltZ;
        float tiltXv;
        float tiltZv;
        float rootedK;
        float contract;
        float air;
        float airPitch;
        float deadSink;
        Transform root;
        ModelSkin skin;
        MaterialPropertyBlock mpb;
        bool poseSet;
        Vector3 trunkPos;
        Vector3 neckPos;
        Vector3 headPos;
        Vector3 headAim;
        bool headBusy;
        float headReach;
        float headLift;
        float reachNow;
        float liftNow;
        float jaw;
        float jawWant;
        float throat;
        float tP;
        float tY;
        float nP;
        float nY;
        float tPv;
        float tYv;
        float nPv;
        float nYv;
        Vector3 feedAt;
        Matrix4x4 limbJawRel;

        static Mesh barQuad;
        Renderer barBg;
        Renderer barFill;
        Renderer barAcid;
        UltBar ultBar;

        const int BoxN = 11;
        Transform boxRoot;

        float pullPhase;
        float bodySpeed;
        float turnRate;
        float lastYaw;
        Vector3 lastPos;
        bool deathHold;
        bool wrestled;
        bool wrestleLatched;
        float wrestledAt;
        float wrestleSince;
        UnitRef wrestler;
        UnitRef gripped;
        bool surfacing;
        bool bloomBroken;
        float cineAt;
        float cineSnarl;
        Vector3 cineLook;

        /// <summary>
        /// Model measurements in unscaled units; Gap, Uproot, TakeRoot and Tick multiply them by S
        /// before use.
        /// </summary>
        const float BiGirth = 5.591f;
        const float BiHeight = 14.785f;
        const float BiHeadLen = 4.953f;
        const float BiCoreR = 4.343f;
        const float BiTendrilEnd = 2.168f;
        const float BiTendrilPoint = 2.515f;

        bool ultUsed;
        bool ultOn;
        bool wallOn;
        float ultDig;
        float ultLookAt;
        UltCast ultCast;
        const int WallN = 7;
        const float WallSpan = 130f;
        Vector3 wallC;
        Vector3 wallDir;
        Vector3 wallWant;
        float wallR;
        float wallH;
        float wallBorn;
        float wallUntil;
        float wallDown;
        float wallBeamFx;
        int wallStyle;
        bool wallWon;
        Vector3 clHit;
        float clFx;
        bool clBuilt;
        const float GlobG = 24f;
        bool seized;
        float zeroFor;

        // ---------------------------------------------------------------- dials

        internal Vector3 BodyCenter => C;
        /// <summary>
        /// Her planar position dropped to the sampled ground height.
        /// </summary>
        internal Vector3 GroundPos => new Vector3(pos.x, groundY, pos.z);
        /// <summary>
        /// Once the head is gone, the face point becomes 6·S above C.
        /// </summary>
        internal Vector3 FacePoint => !headGone ? headPos : C + Vector3.up * (6f * S);
        internal float Scale => S;
        internal float Hp => hp;
        internal float MusicMaximum => maxHp;
        /// <summary>
        /// True only between the first battle tick and the start of dying.
        /// </summary>
        internal bool Fighting { get { return inited && started && !dying && !dead; } }
        internal bool Aloft => false;
        /// <summary>
        /// Buried counts only while fighting, so a dead or dying body never reports as buried.
        /// </summary>
        internal bool Buried { get { return Fighting && under > 0.8f; } }
        internal Transform VisualRoot => root;
        internal UnitRef Unit => u;
        internal Vector3 Facing => fwd;
        internal bool CoreIntact => !coreGone;

        /// <summary>
        /// Both multipliers are clamped at zero, so a negative setting gives no damage or regrowth
        /// instead of a reversed one.
        /// </summary>
        static float TK => Mathf.Max(0f, Plugin.BiTitanDamage.Value);
        static float RegenK => Mathf.Max(0f, Plugin.BiRegen.Value);  // world-tree regrowth
        /// <summary>
        /// The cooldown multiplier is floored at 0.05; with a setting of 0, a 10 s cooldown becomes
        /// 0.5 s.
        /// </summary>
        static float Cd(float seconds) { return seconds * Mathf.Max(0.05f, Plugin.BiCooldown.Value); }
        float Dmg(float d) { return d * Mathf.Max(0f, Plugin.BiDamage.Value); }

        // --------------------------------------------------------------- config

        public void Init(UnitRef unit)
        {
            u = unit;
            // The configured scale is clamped to 0.4–3 and multiplied by 1.15, giving 0.46 to
            // 3.45.
            S = 1.15f * Mathf.Clamp(Plugin.BiScale.Value, 0.4f, 3f);
            // Health never starts below 100.
            maxHp = Mathf.Max(100f, Plugin.BiHealth.Value);
            hp = maxHp;
            // Vines are built from the scale and max health, so both must be set first.
            for (int i = 0; i < VN; i++) vines[i] = new Vine(i, S, maxHp);
            // Model and hit-shape building are each caught and logged, so Init still finishes;
            // without a model root, Tick returns early every frame.
            try { BuildModel(); }
            catch (Exception e) { Plugin.Log.LogError("Biollante's model could not be built: " + e); }
            try { BuildBoxes(); }
            catch (Exception e) { Plugin.Log.LogError("Biollante's hit-shapes could not be built (weapons will pass through her): " + e); }
            headMax = 0.1f * maxHp;
            headHp = headMax;
            jawMax = 0.05f * maxHp;
            jawHp = jawMax;
            coreMax = 0.14f * maxHp;
            coreHp = coreMax;
            rootMax = 0.08f * maxHp;
            rootHp = rootMax;
            headAcid = 0.5f;

            Component healthComp = u.health;
            if (healthComp != null)
            {
                // Keyed by the health component's instance id, and HookDamage is asked to hook
                // that component's type; OnDestroy removes the same key.
                ByHealth[healthComp.GetInstanceID()] = this;
                Plugin.HookDamage(healthComp.GetType());
            }
            All.Add(this);

            Vector3 c = u.Center;
            pos = c;
            // Ground is sampled from 2 units above the host's center.
            groundY = Fx.Ground(c + Vector3.up * 2f).y;
            Vector3 seen = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            seen.y = 0f;
            // A torso forward of (1,0,0) gives yaw 90; a near-vertical forward leaves yaw
            // unchanged.
            if (seen.sqrMagnitude > 1e-4f) yaw = Mathf.Atan2(seen.x, seen.z) * Mathf.Rad2Deg;
            // Seeded so the loss check in Tick starts from the host's current health.
            lastHealth = u.Health;
            Settle();

            inited = true;
            Plugin.Log.LogInfo("Biollante set up on '" + u.go.name + "' (" + maxHp + " health, scale " + S
                + "; vines posed from their modelled curl, build 14:15).");
        }

        void OnDestroy()
        {
            // Undoes Init's registrations, then destroys the model, hit-shape root, field and
            // every object in the loose list.
            Component healthComp = u != null ? u.health : null;
            if (healthComp != null) ByHealth.Remove(healthComp.GetInstanceID());
            All.Remove(this);
            if (root != null) Object.Destroy(root.gameObject);
            if (boxRoot != null) Object.Destroy(boxRoot.gameObject);
            ClearField();
            for (int i = 0; i < loose.Count; i++) if (loose[i] != null) Object.Destroy(loose[i].gameObject);
            loose.Clear();
        }

        // -------------------------------------------------------- hidden + hurts

        // hide all host geometry and its weapons, and keep the host's colliders
        // from ever touching her hit-shapes
        void HideHost()
        {
            if (u.go == null) return;
            // Every renderer under the host is hidden except those under her own hit-shape root.
            foreach (Renderer r in u.go.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled && (boxRoot == null || !r.transform.IsChildOf(boxRoot))) r.enabled = false;
            // The weapon handler is read by reflection; each weapon in the right and left slots
            // has its renderers hidden and its colliders added to the list.
            object hand = u.data != null ? Reflect.Get(u.data, "weaponHandler") : null;
            var hostCols = new List<Collider>();
            foreach (Collider c in u.go.GetComponentsInChildren<Collider>(true))
                if (c != null && (boxRoot == null || !c.transform.IsChildOf(boxRoot))) hostCols.Add(c);
            if (hand != null)
                foreach (string slot in new[] { "rightWeapon", "leftWeapon" })
            {
                var wc = Reflect.Get(hand, slot) as UnityEngine.Component;
                if (wc == null) continue;
                foreach (Renderer r in wc.GetComponentsInChildren<Renderer>(true)) if (r != null && r.enabled) r.enabled = false;
                // The Contains check keeps a weapon collider already found under the host from
                // being listed twice.
                foreach (Collider c in wc.GetComponentsInChildren<Collider>(true)) if (c != null && !hostCols.Contains(c)) hostCols.Add(c);
            }
            // Only enabled, active pairs are told to ignore each other; shapes inactive now are
            // caught by a later pass, since Tick repeats this up to 40 times.
            for (int i = 0; i < BoxN; i++)
            {
                var box = boxCol[i];
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                for (int j = 0; j < hostCols.Count; j++)
                    if (hostCols[j] != null && hostCols[j].enabled && hostCols[j].gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(box, hostCols[j], true);
            }
        }

        /// An enemy struck one of her hit-shapes hard enough: remember the part
        /// and when, and throw a few sap sparks.
        public void NoteHit(int part, Collision c)
        {
            if (dead || c == null) return;
            // Impacts slower than 4 units per second (squared speed under 16), or with no
            // contacts, are ignored.
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return;
            UnitRef by = Game.UnitOf(c.collider);
            // Only enemy units count; her own host and colliders that belong to no unit are
            // skipped.
            if (by == null || by == u || !u.IsEnemyOf(by)) return;
            // The part and time are recorded even when the sparks are throttled.
            hitPart = part;
            hitPartAt = Time.time;
            if (Time.time < boxFxT) return;
            boxFxT = Time.time + 0.09f;
            ContactPoint cp = c.GetContact(0);
            Fx3D.Sparks(cp.point, cp.normal, 3, 5f, BiPal.Sap, BiPal.SapDark, 0.04f);
        }

        static Vector3 Aim(UnitRef o) { return Behemoth.Aim(o); }
        static Vector3 Foot(UnitRef o) { return Behemoth.Foot(o); }
        /// <summary>
        /// A titan is a giant or any unit of size 3.5 or more.
        /// </summary>
        static bool IsTitan(UnitRef o) { return o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f); }

        /// <summary>
        /// A near-zero vector yields forward, so callers always get a usable unit direction.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }
        /// <summary>
        /// Divides by at least 1, so a zero max health cannot divide by zero; the result is clamped
        /// to 0–1.
        /// </summary>
        static float Health01(UnitRef o) { return Mathf.Clamp01(KaijuOps.Pool(o) / Mathf.Max(1f, o.MaxHealth)); }
        static bool Alive(UnitRef o) { return o != null && o.unit != null && !o.Dead; }

        /// Whether she outlasts this foe.
        bool Wins(UnitRef t) { return KaijuOps.Wins(hp, t); }

        /// Flat distance from her body's edge to the foe's feet, less a giant's girth.
        float Gap(UnitRef t) { return Hydra.Flat(Foot(t), pos) - BiGirth * S - (t.Giant ? KaijuOps.Girth(t) : 0f); }

        // ------------------------------------------------------------- thinking

        /// A plain share of the foe's maximum health.
        void ForceShare(UnitRef t, float frac)
        {
            if (!Alive(t)) return;
            // The fraction is scaled by the titan damage multiplier before it is applied.
            KaijuOps.ShareOfMax(u, t, frac * TK);
        }

        /// A vine take: the share, plus corrosion on giants.
        void AcidShare(UnitRef t, float frac, int zone, float corrode)
        {
            if (!Alive(t)) return;
            if (frac > 0f) KaijuOps.ShareOfMax(u, t, frac * TK);
            // Corrosion goes on giants even when frac is zero and no health share is taken.
            if (t.Giant) Corrosion.Add(t, zone, corrode);
        }
        // Every quarter-second: gather the living enemies and pick the nearest
        // by weighted distance — giants count half, the current target 0.7, and
        // a hurt giant closer still.
        void RefreshFoes()
        {
            if (Time.time < cacheT) return;
            cacheT = Time.time + 0.25f;
            // The foe list is kept between refreshes and is what FoeAt, SmallIn and the counters
            // read.
            foes.Clear();
            List<UnitRef> all = Game.Units;
            float nearest = float.MaxValue;
            UnitRef near = null;
            for (int i = 0; i < all.Count; i++)
            {
                UnitRef o = all[i];
                if (o == null || o == u || o.unit == null || o.Dead || !u.IsEnemyOf(o)) continue;
                foes.Add(o);
                float d = Hydra.Flat(Foot(o), pos);
                float wt = o.Giant ? 0.5f : 1f;
                if (o == target) wt *= 0.7f;
                // A non-giant at 10 scores 10; a full-health giant at 18 scores 9 and wins; at
                // half health the giant scores 18·0.5·0.775 ≈ 6.98.
                if (o.Giant) wt *= Mathf.Lerp(0.55f, 1f, Health01(o));
                d *= wt;
                if (d < nearest) { nearest = d; near = o; }
            }
            // With no living enemies, the target becomes null.
            target = near;
        }

        // ------------------------------------------------------- damage dealing

        /// One blow delivered: damage, plus a push if the foe is not a giant.
        public void Hurt(UnitRef t, float dmg, Vector3 v)
        {
            if (t == null || t.unit == null || t.Dead) return;
            // A near-zero vector still gives a downward damage direction; only non-giants are
            // pushed, and the push is scaled by the foe's weight.
            Vector3 dir = v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.down;
            if (dmg > 0f) t.Damage(dmg, dir, u);
            if (v.sqrMagnitude > 1e-4f && !t.Giant) t.Push(v * Hydra.Weight(t));
        }

        // ------------------------------------------------------- small-fry tools

        /// The first foe within reach of a point, skipping those already taken.
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead) continue;
                if (skip != null && skip.Contains(o)) continue;
                // Reach grows by 0.45 of the foe's size; the first match in list order is
                // returned, not the nearest.
                if ((Aim(o) - c).magnitude < pad + 0.45f * Hydra.SizeOf(o)) return o;
            }
            return null;
        }
        void SmallIn(Vector3 c, float radius, List<UnitRef> into, int max = 64)
        {
            into.Clear();
            // The output list is cleared first and capped at max; titans are excluded and distance
            // is measured in 3D from each center.
            for (int i = 0; i < foes.Count && into.Count < max; i++)
            {
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead || IsTitan(o)) continue;
                if ((o.Center - c).magnitude > radius + 0.4f * Hydra.SizeOf(o)) continue;
                into.Add(o);
            }
        }
        void HitSmall(Vector3 at, float r, float dmg, Vector3 push, int max = 24)
        {
            // Reuses the shared scratch list, so any earlier contents are overwritten.
            SmallIn(at, r, scratch, max);
            for (int i = 0; i < scratch.Count; i++)
            {
                UnitRef o = scratch[i];
                // Each foe also gets an outward shove of half the push strength; a push of length
                // 10 adds 5 units away from the hit point.
                Hurt(o, Dmg(dmg), push + Flat(o.Center - at) * (push.magnitude * 0.5f));
            }
        }

        int TitansNear(float radius)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
                if (Alive(foes[i]) && foes[i].Giant && Hydra.Flat(Foot(foes[i]), pos) <= radius) n++;
            return n;
        }
        int SmallNear(float radius)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
                if (Alive(foes[i]) && !IsTitan(foes[i]) && Hydra.Flat(foes[i].Center, pos) <= radius) n++;
            return n;
        }

        bool Desperate { get { return hp < 0.25f * maxHp; } }            // below a quarter of her health

        /// Ground speed toward a goal, rooted-aware and re-aiming as she goes.
        /// Returns the remaining distance.
        float MoveTo(Vector3 goal, float speed, float dt, bool face = true)
        {
            Vector3 d = goal - pos;
            d.y = 0f;
            float dist = d.magnitude;
            if (rooted)
            {
                // rooted: tear the roots free first and hold still for a moment
                // before she can stride off
                if (uprootT <= 0f) Uproot();
                // Uproot fires once, on the frame the timer is still zero; the timer then counts
                // until she may move.
                uprootT += dt;
                if (uprootT < 0.7f)
                {
                    // While tearing free she only brakes, and the returned distance still lets
                    // callers see how far the goal is.
                    vel = Vector3.MoveTowards(vel, Vector3.zero, 20f * S * dt);
                    return dist;
                }
                rooted = false;
            }
            // Once she walks, both timers reset, so she must stand still 3.5 s again to re-root.
            uprootT = 0f;
            stillT = 0f;
            if (face) TurnTo(goal, 38f, dt);

            // only walks as fast as she points
            float offA = Vector3.Angle(fwd, Flat(d));
            // Facing straight at the goal gives 1.15, clamped to 1; at 60° it is 0.65; at 138° or
            // more she does not advance.
            float ok = Mathf.Clamp01(1.15f - offA / 120f);
            if (rootHurt) ok *= 0.55f;
            // the stride's cadence, never below its 0.45 floor
            float gait = 0.45f + 0.75f * Mathf.Max(0f, Mathf.Sin(pullPhase));
            // Speed fades within 2·S of the goal; at distance S it is halved, which avoids
            // overshooting.
            Vector3 want = dist > 0.05f ? d / dist * (speed * ok * gait * Mathf.Clamp01(dist / (2f * S))) : Vector3.zero;
            // Velocity changes by at most 9·S per second, so starts and turns build up gradually.
            vel = Vector3.MoveTowards(vel, want, 9f * S * dt);
            return dist;
        }

        /// Pulling up her roots: dust, a furrow and pebbles at every root, a
        /// stomp, a jolt and a screen shake.
        void Uproot()
        {
            TearRoots(6);
            Vector3 soil = GroundPos;
            Fx3D.DustBlast(soil, 2.4f * S * Titans.Smoke);
            for (int i = 0; i < RootN; i++)
            {
                // Each root's direction is its angle added to her yaw, and its effects land
                // 7.591·S from her ground point.
                Vector3 rad = Quaternion.Euler(0f, yaw + roots[i].ang, 0f) * Vector3.forward;
                Vector3 at = OnGround(soil + rad * (7.591f * S));
                VfxKit.Furrow(at, Vector3.up, rad, 5f * S, 1.1f * S);
                Fx3D.Pebbles(at, Vector3.up + rad * 0.3f, 5, 9f, 0.8f * S);
            }
            calls.Play(KaijuCue.Stomp, C, 0.8f, 0.7f);
            Jolt(fwd, 0.5f);
            ScreenFx.Shake(0.5f, 0.3f);
        }

        /// Taking root: dust at every root tip, a ground crack and a stomp.
        void TakeRoot()
        {
            rooted = true;
            uprootT = 0f;
            Vector3 soil = GroundPos;
            for (int i = 0; i < RootN; i++) Fx3D.DustPuff(roots[i].tip, 1.2f * S * Titans.Smoke);
            Fx.GroundCrack(soil, Vector3.up, 9.591f * S, false, false, false);
            // Knocks squashVel down by 0.6 on the frame she takes root.
            squashVel -= 0.6f;
            calls.Play(KaijuCue.Stomp, C, 0.8f, 0.55f);
        }

        void Idle(float dt)
        {
            UnitRef t = target;
            if (Alive(t))
            {
                // She turns slower while rooted, 14° against 26°.
                TurnTo(Foot(t), rooted ? 14f : 26f, dt);
                float range = Gap(t);
                float hold = t.Giant ? 6f * S : 5f * S;
                bool downed = t.Giant && Health01(t) < 0.4f;
                // With S = 1.15 and a small foe, hold is 5.75: she walks once the gap exceeds
                // 7.19, or 12.65 while rooted, and only after the vine bind time has passed.
                if (range > hold * (rooted ? 2.2f : 1.25f) && Time.time > vinesBoundUntil)
                {
                    // Speed is 6.5·S toward a downed giant, 4.6·S when desperate, 3.4·S otherwise.
                    MoveTo(Foot(t), (downed ? 6.5f : (Desperate ? 4.6f : 3.4f)) * S, dt);
                    if (downed)
                    {
                        headLift = -0.25f;                 // nose to the ground
                        jawWant = 0.5f + 0.3f * Mathf.Sin(Time.time * 5f);
                        return;
                    }
                }
                else
                {
                    // Within holding range she brakes at 8·S per second instead of closing
                    // further.
                    vel = Vector3.MoveTowards(vel, Vector3.zero, 8f * S * dt);
                }
            }
            else
            {
                vel = Vector3.MoveTowards(vel, Vector3.zero, 8f * S * dt);
            }
        }

        /// Nothing to do: her head settles, her jaw closes, her tendrils relax.
        void Settle()
        {
            headBusy = false;
            headReach = 0f;
            headLift = 0f;
            jawWant = 0f;
            // The core wants 0.35, or 0.95 while blooming.
            coreWant = 0.35f + (blooming ? 0.6f : 0f);
            for (int i = 0; i < TendrilN; i++) if (tendrils[i] != null) tendrils[i].w = 0f;
        }

        void Update()
        {
            if (!inited) return;
            // An exception is logged once under one key, and the next frame tries again.
            try { Tick(Time.deltaTime); }
            catch (Exception e) { Plugin.WarnOnce("bitick", "Biollante error: " + e); }
        }

        // one layer's throw must NEVER take her or the wave with it
        void Guard(string key, Action a)
        {
            // Each layer's exception is logged once under its own key, and the remaining layers
            // still run this frame.
            try { a(); }
            catch (Exception e) { Plugin.WarnOnce(key, "Biollante error (" + key + "): " + e); }
        }

        void Tick(float dt)
        {
            // If the host is gone, the component destroys itself.
            if (u == null || u.unit == null) { Destroy(this); return; }
            // Without a model root or with a zero frame time, nothing at all runs.
            if (dt <= 0f || root == null) return;
            float now = Time.time;

            if (hideTries < 40 && Time.unscaledTime >= hideT)
            {
                hideT = Time.unscaledTime + 0.25f;
                hideTries++;
                HideHost();
            }

            // her body BEFORE the fight: she follows the host, her vines and pose
            // keep moving and her bars update. No damage, no movement of her own.
            if (!Game.BattleRunning && !started)
            {
                Vector3 at = u.Center;
                pos = at;
                groundY = Fx.Ground(at + Vector3.up * 2f).y;
                // Before the fight, lastHealth tracks the host, so health changes then never count
                // as hits.
                lastHealth = u.Health;
                Settle();
                Guard("bivines", () => VinesTick(dt, false));
                Guard("bipose", () => UpdatePose(dt));
                Guard("bibars", UpdateBars);
                return;
            }
            // Runs once: the first think comes 1.5 s later, vine timers are staggered at 1.2, 1.9,
            // 2.6 and 3.3 s, and she turns to a target more than one unit away.
            if (!started) { started = true; nextMoveAt = now + 1.5f; RefreshFoes(); for (int i = 0; i < VN; i++) vines[i].nextAt = now + 1.2f + 0.7f * i; if (target != null) { Vector3 seen = Foot(target) - pos; if (seen.sqrMagnitude > 1f) yaw = Mathf.Atan2(seen.x, seen.z) * Mathf.Rad2Deg; } }

            // While dying or dead only timers and visuals advance: no thinking, movement, health
            // sync or damage checks.
            if (dead || dying)
            {
                deathT += dt;
                Guard("bivines", () => VinesTick(dt, false));
                Guard("bipose", () => UpdatePose(dt));
                Guard("bifield", () => FieldTick(dt));
                Guard("biwall", () => WallTick(dt));
                Guard("bibars", UpdateBars);
                return;
            }

            if (u.Dead)
            {
                BeginDeath(null);
                return;
            }
            // Without the damage hook, any host health drop over 0.5 since last tick is taken as a
            // hit with no known attacker.
            if (!Plugin.DamageHooked)
            {
                float lost = lastHealth - u.Health;
                if (lost > 0.5f) TakeHit(lost, null);
            }
            // TakeHit above may already have begun her death.
            if (dying) return;
            // When KaijuOps.StuckAtNothing reports true from its zeroFor timer, her health is
            // forced to zero.
            if (KaijuOps.StuckAtNothing(ref zeroFor, hp, maxHp, !coreGone, dt))
                hp = 0f;
            if (hp <= 0f) { BeginDeath(null); return; }
            // Her own hp is the one that counts: the host's health is overwritten whenever it
            // drifts more than 0.5 from it.
            if (Mathf.Abs(u.Health - hp) > 0.5f) u.Health = hp;
            lastHealth = hp;

            if (hurtT > 0f) hurtT -= dt;
            if (healT > 0f) healT -= dt;

            // recent damage cools off
            recent = Mathf.Max(0f, recent - maxHp * 0.05f * dt);
            RefreshFoes();

            Guard("bilife", () => LifeTick(dt));
            Guard("biult", UltTick);
            Guard("biwall", () => WallTick(dt));

            // Think may set busy, so Idle is checked again afterward rather than in an else
            // branch.
            if (!busy)
            {
                if (Game.BattleRunning && now >= nextMoveAt) Think();
                if (!busy) Idle(dt);
            }

            // a slam's push, a toppled recovery
            if (skidVel.sqrMagnitude > 0.01f)
            {
                pos += skidVel * dt;
                // The skid fades by a rate of 4, damped by frame time.
                skidVel = Vector3.Lerp(skidVel, Vector3.zero, Damp(4f, dt));
                // Furrows appear about 14 times per second while skidding, one girth behind her in
                // the skid direction.
                if (UnityEngine.Random.value < dt * 14f)
                    VfxKit.Furrow(OnGround(pos - Flat(skidVel) * (BiGirth * S)), Vector3.up, Flat(skidVel), 3f * S, 1.2f * S);
            }

            pos += vel * dt;
            // Separation from other titans applies only when she is neither buried nor raised off
            // the ground.
            if (under < 0.5f && air < 0.5f * S) pos = Titans.Apart(u, pos, BiGirth * 0.8f * S, dt);

            Vector3 planar = vel; planar.y = 0f;
            // Stillness needs walking speed under 0.4·S, skid under 0.5·S and no burial; any
            // larger motion resets the count.
            if (planar.magnitude < 0.4f * S && skidVel.magnitude < 0.5f * S && under < 0.1f) stillT += dt;
            else stillT = 0f;
            // she roots herself by standing still
            if (!rooted && stillT > 3.5f && !busy) TakeRoot();

            // Vines get true here, unlike the pre-fight and dying calls that pass false.
            Guard("bivines", () => VinesTick(dt, true));
            Guard("bipose", () => UpdatePose(dt));
            Guard("bifield", () => FieldTick(dt));
            Guard("bibars", UpdateBars);
        }

        // -------------------------------------------------------- body + colliders

        /// Every fixed frame: place her hit-shapes, pull the host's rigidbodies
        /// toward her body, and carry whatever her vines and tendrils hold.
        void FixedUpdate()
        {
            if (!inited || u == null || u.unit == null) return;
            // place the hit-shapes before the early returns
            if (!dead) PlaceBoxes();
            if (!started || dead || dying || u.rigs == null) return;
            // The host is drawn to 1.5·S above her trunk once posed, or 1.2 above the ground
            // before that, never below 1.2 over the ground.
            Vector3 want = poseSet ? trunkPos + Vector3.up * (1.5f * S) : new Vector3(pos.x, groundY + 1.2f, pos.z);
            if (want.y < groundY + 1.2f) want.y = groundY + 1.2f;
            Vector3 shift = want - u.Center;
            // More than 10 units off (squared 100), the host is teleported and transforms are
            // synced rather than pulled.
            if (shift.sqrMagnitude > 100f)
            {
                u.go.transform.position += shift;
                Physics.SyncTransforms();
                shift = Vector3.zero;
            }
            // Pull velocity is ten times the offset, capped at 60.
            Vector3 pull = Vector3.ClampMagnitude(shift * 10f, 60f);
            // kinematic rigs are left alone
            for (int i = 0; i < u.rigs.Length; i++)
            {
                Rigidbody rig = u.rigs[i];
                if (rig == null || rig.isKinematic) continue;
                // Each fixed step blends 70% toward the pull, leaving some of the rig's own
                // motion.
                rig.velocity = Vector3.Lerp(rig.velocity, pull, 0.7f);
            }
            // her grips carry their prey in fixed frames
            for (int i = 0; i < VN; i++)
            {
                Vine v = vines[i];
                // Giants are never carried by a vine.
                if (v.prey == null || v.prey.unit == null || v.prey.Dead || v.prey.Giant) continue;
                // Prey is carried only while the vine lifts or delivers it, to the vine's mouth
                // point.
                if (v.state == VS.Lift || v.state == VS.Deliver) Hydra.Carry(v.prey, v.MouthAt);
            }
            for (int i = 0; i < TendrilN; i++)          // a carried ride rides the spearhead
            {
                Tendril t = tendrils[i];
                // A tendril carries its prey only once ownT reaches 0.5.
                if (t.prey != null && t.prey.unit != null && !t.prey.Dead && t.ownT >= 0.5f) Hydra.Carry(t.prey, t.at);
            }
        }
    }
}
