/*
 * Turns a host unit into a flying boss with her own model and hit-shapes. Init reads her scale and
 * health from the plugin settings, builds the model and hit-shapes and registers her. Each frame,
 * Update runs Tick, which hides the host, holds her on the host until the battle starts, then
 * writes her hp to the host's health and refreshes her foes and target. Tick then lets Think or a
 * running move act, or falls back to Hover or Tread, and ends by updating pose, moves and bars.
 * FixedUpdate pulls the host's rigidbodies toward her body so its physics follow her.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Mothra: a flying boss kaiju that takes over a host unit, hides its body and weapons, and fights in her own
    /// model — hovering and circling her target, setting down for a time, and keeping track of the damage to her wings.
    /// </summary>
    internal partial class Mothra : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// Sets hp to a share of maxHp, never below 1, so this call cannot kill her; for example
        /// 0.3 of 5000 gives 1500, and 0 gives 1. It does nothing once she is dying or dead.
        /// </summary>
        internal void Returned(float frac)
        {
            if (dying || dead) return;
            hp = Mathf.Max(1f, frac * maxHp);
        }

        /// <summary>
        /// Only acts while she is Fighting, and interrupts her current action before the struggle
        /// starts.
        /// </summary>
        internal void GravityGrip(BlackHole h)
        {
            if (!Fighting) return;
            Interrupt();                           // whatever she was doing, the gravity is taking
            StartCoroutine(Run(GravityStruggle(h)));
        }
        /// <summary>
        /// Runs each frame while the hole exists, is not Over, still holds her unit and she is
        /// Fighting. She moves against the vector Gravity.Toward gives, at 9·S per second with no
        /// strain and 4·S at full strain; Lerp clamps, so speed stays in that range.
        /// </summary>
        private IEnumerator GravityStruggle(BlackHole h)
        {
            grounded = false;                      // up off the ground in it
            while (h != null && !h.Over && h.Holding(u) && Fighting)
            {
                float dt = Time.deltaTime;
                float p = Gravity.Strain(h, u);
                Vector3 away = Gravity.Toward(h, pos);
                TurnTo(pos - away * 30f, 200f, dt);
                grounded = false;
                // Altitude only climbs, at 10·S per second, toward at least HoverH, and is never
                // lowered here.
                alt = Mathf.MoveTowards(alt, Mathf.Max(alt, HoverH), 10f * S * dt);
                pos -= away * (Mathf.Lerp(9f, 4f, p) * S * dt);
                poseOwn = true;
                flapRate = Mathf.Lerp(2.6f, 3.8f, p);
                flapAmp = 62f;
                flapMid = -4f;
                wingFold = 0f;
                pitchAdd = 18f;                    // head down, fighting forward
                // The roll sways with sin(3t) up to 20 degrees, scaled by the strain, so she
                // barely rocks under a light pull.
                bankAdd = Mathf.Sin(Time.time * 3f) * 20f * p;
                headBusy = true;
                headLook = C - away * (20f * S) + Vector3.up * (4f * S);
                // On about nine frames in ten she calls Shed with a velocity from her body toward
                // the hole's O plus a lift of S.
                if (UnityEngine.Random.value < 0.9f) Shed(3, 0.8f, (h.O - C).normalized * (12f * S) + Vector3.up * S);
                // The chance is dt·30 per frame: at 60 fps dt is about 0.0167, giving 0.5. Once dt
                // reaches 1/30 it fires every frame.
                if (UnityEngine.Random.value < dt * 30f)
                {
                    Vector3 o = C + UnityEngine.Random.insideUnitSphere * (6f * S);
                    // Each line runs from a random point within 6·S of her body a quarter of the
                    // way toward the hole.
                    Glyphs.Line(o, Vector3.Lerp(o, h.O, 0.25f), 0.08f * S, Pal.A(MoPal.Gold, 0.7f), 0.15f, true);
                }
                yield return null;
            }
            // Clears poseOwn when the loop ends, so the pose values are no longer held by this
            // struggle.
            poseOwn = false;
        }

        /// <summary>
        /// Sets hp to zero and starts her death at once, but only while she is Fighting.
        /// </summary>
        internal void Consumed()
        {
            if (!Fighting) return;
            hp = 0f;
            BeginDeath();
        }

        /// <summary>
        /// Returns true only when Weave was started. It refuses while she is down, busy, grounded,
        /// held, in the sky, gone, not free in Combat, or the attacker has no unit.
        /// </summary>
        internal bool DodgeFrom(UnitRef a)
        {
            if (!Fighting || downT > 0f || busy || grounded || held || inSky || gone || a == null || a.unit == null || !Combat.Free(u)) return false;
            StartCoroutine(Run(Weave(a)));
            return true;
        }

        internal Vector3 FacePoint { get { return HeadPos; } }
        internal Vector3 BodyCenter { get { return C; } }
        internal Vector3 GroundPos { get { return new Vector3(pos.x, groundY, pos.z); } }
        internal float Scale { get { return S; } }
        internal float Hp { get { return hp; } }
        internal float MusicMaximum { get { return maxHp; } }
        /// <summary>
        /// True only after Init and the first battle frame, and before death begins.
        /// </summary>
        internal bool Fighting { get { return inited && started && !dying && !dead; } }
        internal bool FloorDown { get { return Fighting && downT > 0f; } }
        /// <summary>
        /// Stricter than Flying, because it also needs her more than 13·S above the ground.
        /// </summary>
        internal bool Aloft { get { return Fighting && !grounded && alt > 13f * S; } }
        internal bool Flying { get { return Fighting && !grounded; } }
        internal Transform VisualRoot { get { return root; } }
        internal UnitRef Unit { get { return u; } }
        internal Vector3 Facing { get { return fwd; } }

        private UnitRef u;
        private bool inited, started, dying, dead, busy, takeRaw, gone;
        /// <summary>
        /// lastHealth is the host health seen last frame, and losses are measured against it.
        /// cacheT throttles RefreshFoes, and hideT with hideTries paces the HideHost retries.
        /// </summary>
        private float hp, maxHp, lastHealth, nextMoveAt, hideT, cacheT, invulnUntil;
        private float deathT, downT, hurtT, boxFxT, recent;
        private int hideTries;

        private Vector3 pos;
        private Vector3 flyVel;
        private UnitRef target;
        /// <summary>
        /// orbitFlipAt is the time after which Hover may reverse her orbit. groundAt is the time
        /// set for her next setdown.
        /// </summary>
        private float orbitFlipAt, groundAt, groundUntil;
        private bool held;
        private float heldAt;
        private bool evading;
        private Vector3 decoy;
        private UnitRef beamFrom;

        private MothraRays rays;
        private SilkThread liveThread, wrapLine;
        private UnitRef wrapOn;
        private float wingHold, wingHoldAng, wingSweep, wingFold;
        private float abdCurl, abdSway, stingK, eyeK, bodyGlow, jawWant;
        private bool headBusy;

        private const int Thorax = 0, Head = 1, AntL = 2, AntR = 3, Abd0 = 4, AbdN = 4, Sting = 8, Leg0 = 9,
                          FWL = 33, FWR = 36, HWL = 39, HWR = 41, BoneN = 43;
        private Transform root;
        private ModelSkin skin;

        // ── her bones ──
        private bool poseSet;
        private MaterialPropertyBlock mpb;
        // ── her bar ──
        private static Mesh barQuad;
        private Renderer barBg, barFill;
        /// <summary>
        /// yaw is in degrees about the vertical, groundY is the world ground height, and alt is her
        /// height above groundY.
        /// </summary>
        private float yaw, groundY, alt, pitchAdd, bankAdd, spin;

        private bool poseOwn;
        private float spasmPitch, spasmRoll, spasmYaw;
        private float sink, sinkVel;
        private float lastYawP, yawRateS;
        private bool grounded, downBeat;
        private Vector3 headLook;
        private float flapPhase, lastStroke, bodySpeed, breath;

        // the look
        private const float StingLong = 1f, StingThick = 1f;

        // ── motion: SPRINGS ──
        private Vector3 lastT, vel3, lastVel3;
        private OrSpring pitchS, bankS, headYawS, headPitchS, abdS, abdSwayS, stingS, holdS, sweepS, foldS, glowS, eyeS;
        private OrSpring ampS, midS;
        private OrSpring3 antLag, legLag, accS;
        private float gaitT;

        private UltBar ultBar;
        private bool interceded;
        // ── hidden hit-shapes on the major parts of her body ──
        private const int BoxN = 7;
        private Transform boxRoot;

        private bool cineHeld;
        private float cineAt, cineSnarl;
        private Vector3 cineLook;
        private bool deathHold, frontFree;
        private UnitRef gripped, bidden;
        private bool staying, inSky, skyHeld;
        private float skyAt, beatFxT, speedFxT;
        private const float MoFwLift = 34.4f, MoHwLift = 18.8f, MoFwLen = 20.023f, MoHwLen = 5.852f, MoStingLen = 1.117f;
        private bool ultUsed = false, ultOn = false, ultDust = false;
        /// <summary>
        /// The share of her health at or under which the ultimate starts.
        /// </summary>
        private const float Crit = 0.2f;

        /// <summary>
        /// S is 1.12 times the setting clamped to 0.4–3, so it ranges from 0.448 to 3.36. maxHp is
        /// at least 100.
        /// </summary>
        public void Init(UnitRef unit)
        {
            u = unit;
            S = 1.12f * Mathf.Clamp(Plugin.MoScale.Value, 0.4f, 3f);
            maxHp = Mathf.Max(100f, Plugin.MoHealth.Value);
            hp = maxHp;
            // Model and hit-shapes are each built inside their own try, so a failure is logged and
            // setup still finishes.
            try { BuildModel(); }
            catch (Exception e) { Plugin.Log.LogError("Mothra's model could not be built: " + e); }
            try { BuildBoxes(); }
            catch (Exception e) { Plugin.Log.LogError("Mothra's hit-shapes could not be built (weapons will pass through her): " + e); }
            for (int i = 0; i < 4; i++)
            {
                // The first two wings get 10% of maxHp each and the other two 6%; with 2000 health
                // that is 200, 200, 120 and 120.
                wingMax[i] = (i < 2 ? 0.1f : 0.06f) * maxHp;
                wingHp[i] = wingMax[i];
            }
            Component health = u.health;
            if (health != null)
            {
                // Keyed by the health component's instance ID, with the damage hook installed on
                // that component's type.
                ByHealth[health.GetInstanceID()] = this;
                Plugin.HookDamage(health.GetType());
            }
            All.Add(this);
            // The ground is sampled from 2 units above the host's center.
            Vector3 p = u.Center; pos = p; groundY = Fx.Ground(p + Vector3.up * 2f).y;
            alt = HoverH;
            lastT = T3;
            Vector3 f = u.torso != null ? u.torso.transform.forward : Vector3.forward;
            f.y = 0f;
            // If the torso faces almost straight up or down, the flattened vector is near zero and
            // yaw is left unchanged.
            if (f.sqrMagnitude > 0.0001f) yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // Seeding lastHealth keeps the first Tick from reading a false loss.
            lastHealth = u.Health;
            Settle();
            inited = true;
            Plugin.Log.LogInfo("Mothra set up on '" + u.go.name + "' (" + maxHp + " health, scale " + S + ").");
        }

        /// <summary>
        /// Undoes the registrations from Init and destroys the model and hit-shape roots, trails
        /// and threads.
        /// </summary>
        private void OnDestroy()
        {
            Component health = u != null ? u.health : null;
            if (health != null) ByHealth.Remove(health.GetInstanceID());
            All.Remove(this);
            if (root != null) Destroy(root.gameObject);
            if (boxRoot != null) Destroy(boxRoot.gameObject);
            StopTrails();
            ThreadsOff();
        }

        /// <summary>Hides the host unit's own body and weapons, and keeps its colliders from touching her hit-shapes.</summary>
        private void HideHost()
        {
            if (u.go == null) return;
            foreach (Renderer r in u.go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                // Her own hit-shapes may sit under the host, so renderers below boxRoot stay
                // visible.
                if (boxRoot != null && r.transform.IsChildOf(boxRoot)) continue;
                r.enabled = false;
            }
            // The weapon handler is read by reflection from the host data; if it is absent, only
            // the host's own colliders are used.
            object handler = u.data != null ? Reflect.Get(u.data, new string[] { "weaponHandler" }) : null;
            var cols = new List<Collider>();
            foreach (Collider c in u.go.GetComponentsInChildren<Collider>(true))
            {
                if (c == null) continue;
                // Host colliders are gathered, excluding her own hit-shapes.
                if (boxRoot == null || !c.transform.IsChildOf(boxRoot)) cols.Add(c);
            }
            if (handler != null)
            {
                foreach (string side in new string[] { "rightWeapon", "leftWeapon" })
                {
                    Component w = Reflect.Get(handler, new string[] { side }) as Component;
                    if (w == null) continue;
                    foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled) r.enabled = false;
                    // Weapon colliders are added once each, with Contains preventing duplicates.
                    foreach (Collider c in w.GetComponentsInChildren<Collider>(true))
                        if (c != null && !cols.Contains(c)) cols.Add(c);
                }
            }
            // Only enabled, active shapes and colliders are paired. Tick retries this up to 40
            // times, which catches parts that become active later.
            for (int i = 0; i < BoxN; i++)
            {
                SphereCollider box = boxCol[i];
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                for (int j = 0; j < cols.Count; j++)
                    if (cols[j] != null && cols[j].enabled && cols[j].gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(box, cols[j], true);
            }
        }

        /// <summary>
        /// Ignores contacts slower than 4 units per second (sqrMagnitude 16), contacts without
        /// points, and anything that is not an enemy unit.
        /// </summary>
        public void NoteHit(int part, Collision c)
        {
            if (dead || c == null) return;
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return;
            UnitRef o = Game.UnitOf(c.collider);
            if (o == null || o == u || !u.IsEnemyOf(o)) return;
            // The struck part and time are recorded on every qualifying hit. The sparks below are
            // held to once per 0.09 seconds.
            hitPart = part;
            hitPartAt = Time.time;
            if (Time.time < boxFxT) return;
            boxFxT = Time.time + 0.09f;
            ContactPoint cp = c.GetContact(0);
            Fx3D.Sparks(cp.point, cp.normal, 3, 6f, Color.white, MoPal.Gold, 0.03f);
        }

        private static Vector3 Aim(UnitRef o) { return Behemoth.Aim(o); }

        private static Vector3 Foot(UnitRef o) { return Behemoth.Foot(o); }

        /// <summary>
        /// Counts a unit as a titan when it is Giant or its size is at least 3.5.
        /// </summary>
        private static bool IsTitan(UnitRef o) { return o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f); }

        /// <summary>
        /// Returns the unit horizontal direction, falling back to forward when the vector is
        /// vertical or zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Scales by the damage setting, and a negative setting gives zero damage.
        /// </summary>
        private float Dmg(float d) => d * Mathf.Max(0f, Plugin.MoDamage.Value);

        /// <summary>
        /// Rebuilds the lists at most every 0.2 seconds. Non-enemy giants go to friends. The target
        /// is the enemy with the least flat distance, halved for giants and multiplied by 0.7 for
        /// the current target. For example, the current target at 20 scores 14 and keeps priority
        /// over a newcomer at 16. With no enemies the target becomes null.
        /// </summary>
        private void RefreshFoes()
        {
            if (Time.time < cacheT) return;
            cacheT = Time.time + 0.2f;
            foes.Clear(); friends.Clear();
            var all = Game.Units;
            float best = float.MaxValue; UnitRef bt = null;
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (o == null || o == u || o.unit == null || o.Dead) continue;
                if (!u.IsEnemyOf(o)) { if (o.Giant) friends.Add(o); continue; }
                foes.Add(o);
                float d = Hydra.Flat(Foot(o), pos) * (o.Giant ? 0.5f : 1f) * (o == target ? 0.7f : 1f);
                if (d < best) { best = d; bt = o; }
            }
            target = bt;
        }

        /// <summary>
        /// With near-zero velocity the hit direction is straight down and there is no push. Giants
        /// are never pushed, and others are pushed scaled by their weight.
        /// </summary>
        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            if (t == null || t.unit == null || t.Dead) return;
            Vector3 dir = vel.sqrMagnitude > 1e-4f ? vel.normalized : Vector3.down;
            if (dmg > 0f) t.Damage(dmg, dir, u);
            if (vel.sqrMagnitude > 1e-4f && !t.Giant) t.Push(vel * Hydra.Weight(t));
        }

        /// <summary>
        /// Returns the first foe in list order, not the nearest, whose aim point lies within pad
        /// plus 0.45 of its size of c. Foes in skip are passed over.
        /// </summary>
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                var o = foes[i];
                if (o.unit == null || o.Dead) continue;
                if (skip != null && skip.Contains(o)) continue;
                if ((Aim(o) - c).magnitude < pad + 0.45f * Hydra.SizeOf(o)) return o;
            }
            return null;
        }

        /// <summary>
        /// Counts non-titan foes within a horizontal radius of c.
        /// </summary>
        private int CountIn(Vector3 c, float radius)
        {
            int n = 0; for (int i = 0; i < foes.Count; i++)
            { var o = foes[i]; if (o.unit == null || o.Dead || IsTitan(o)) continue; if (Hydra.Flat(o.Center, c) <= radius) n++; }
            return n;
        }

        /// <summary>
        /// Clears the list, then fills it with up to max non-titan foes within radius plus 0.4 of
        /// their size in full 3D distance.
        /// </summary>
        private void SmallIn(Vector3 c, float radius, List<UnitRef> into, int max = 64)
        {
            into.Clear();
            for (int i = 0; i < foes.Count && into.Count < max; i++)
            {
                var o = foes[i]; if (o.unit == null || o.Dead || IsTitan(o)) continue;
                if ((o.Center - c).magnitude <= radius + 0.4f * Hydra.SizeOf(o)) into.Add(o);
            }
        }

        private bool Wins(UnitRef t)
        {
            return KaijuOps.Wins(hp, t);
        }

        private void Share(UnitRef t, float frac)
        {
            KaijuOps.Share(u, t, frac);
        }

        private void ShareMax(UnitRef t, float frac)
        {
            KaijuOps.ShareOfMax(u, t, frac);
        }

        /// <summary>
        /// The size of the pool is divided by max health (floored at 1) and clamped to 0–1.
        /// </summary>
        private static float Health01(UnitRef o)
        {
            return Mathf.Clamp01(KaijuOps.Pool(o) / Mathf.Max(1f, o.MaxHealth));
        }

        /// <summary>How much of her flying speed her damaged wings still give her.</summary>
        private float WingK { get { return 1f - 0.05f * (wingStage[0] + wingStage[1]) - 0.03f * (wingStage[2] + wingStage[3]); } }

        /// <summary>
        /// Speed is scaled by WingK and eased near the goal by dist/(5·S)+0.08, so she is at full
        /// speed beyond about 4.6·S and at 0.28 of it at one S. Velocity turns toward the wanted
        /// one at speed·2.6+20·S per second. The returned distance is measured from T3 before this
        /// step's move.
        /// </summary>
        private float FlyTo(Vector3 goal, float speed, float dt, bool face = true)
        {
            speed *= WingK;
            Vector3 d = goal - T3; float dist = d.magnitude;
            Vector3 want = dist > 0.01f ? d / dist * (speed * Mathf.Clamp01(dist / (5f * S) + 0.08f)) : Vector3.zero;
            flyVel = Vector3.MoveTowards(flyVel, want, (speed * 2.6f + 20f * S) * dt);
            pos += new Vector3(flyVel.x, 0f, flyVel.z) * dt;
            // Vertical velocity changes alt rather than pos, and alt never goes below StandH.
            alt = Mathf.Max(StandH, alt + flyVel.y * dt);
            Vector3 hv = new Vector3(flyVel.x, 0f, flyVel.z);
            // She faces her path only when moving faster than 4·S horizontally, turning up to 300
            // degrees per second.
            if (face && hv.magnitude > 4f * S) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(hv.x, hv.z) * Mathf.Rad2Deg, 300f * dt);
            return dist;
        }

        /// <summary>
        /// Keeps pos.y and derives alt from at.y above the ground, with a floor of 0.6·StandH.
        /// Momentum is cleared.
        /// </summary>
        private void Place(Vector3 at)
        {
            pos = new Vector3(at.x, pos.y, at.z);
            alt = Mathf.Max(StandH * 0.6f, at.y - groundY);
            flyVel = Vector3.zero;
        }

        /// <summary>
        /// With no target she holds her spot at HoverH. Otherwise she circles the target's feet,
        /// with a 50% chance every 4–9 seconds of reversing direction. The radius is 18·S plus the
        /// target's girth for giants and 13·S for others. Height is 1.5·S over a giant's aim point
        /// or 7.5·S otherwise, bobbing 1.2·S, never under 5·S.
        /// </summary>
        private void Hover(float dt)
        {
            Settle();
            float now = Time.time;
            if (target == null || target.unit == null) { FlyTo(new Vector3(pos.x, groundY + HoverH, pos.z), 8f * S, dt, false); return; }
            Vector3 tf = Foot(target); bool titan = target.Giant;
            if (now > orbitFlipAt) { orbitFlipAt = now + UnityEngine.Random.Range(4f, 9f); if (UnityEngine.Random.value < 0.5f) orbitDir = -orbitDir; }
            Vector3 toMe0 = pos - tf; toMe0.y = 0f;
            float ang = Mathf.Atan2(toMe0.x, toMe0.z) + orbitDir * (titan ? 0.5f : 0.3f) * dt * 4f;
            float orb = (titan ? 18f : 13f) * S + (titan ? KaijuOps.Girth(target) : 0f);
            float top = titan ? Aim(target).y - groundY + 1.5f * S : 7.5f * S;
            Vector3 point = new Vector3(tf.x + Mathf.Sin(ang) * orb, groundY + Mathf.Max(5f * S, top + Mathf.Sin(now * 0.9f) * 1.2f * S), tf.z + Mathf.Cos(ang) * orb);
            FlyTo(point, 15f * S, dt, false);
            TurnTo(tf, 220f, dt);
            // Below 12·S she is pushed apart from other titans.
            if (alt < 12f * S) pos = Titans.Apart(u, pos, 3f * S, dt);
        }

        /// <summary>
        /// On the ground, alt eases to StandH. She steps forward at 5·S per second only when
        /// farther than 8·S (giant) or 4·S and facing within 50 degrees of the target.
        /// </summary>
        private void Tread(float dt)
        {
            Settle(); alt = Mathf.Lerp(alt, StandH, Damp(8f, dt));
            if (target == null || target.unit == null) return;
            Vector3 tf = Foot(target); float sep = Hydra.Flat(tf, pos);
            TurnTo(tf, 200f, dt);
            float want = (target.Giant ? 8f : 4f) * S;
            if (sep > want && Vector3.Angle(fwd, Flat(tf - pos)) < 50f) pos += fwd * (5f * S * dt);
            pos = Titans.Apart(u, pos, 3f * S, dt);
        }

        /// <summary>Puts her pose back to plain flight — or, when she is down, to rest with the wings folded.</summary>
        private void Settle()
        {
            pitchAdd = 0; bankAdd = 0; poseOwn = false;
            if (grounded)
            { flapRate = 0.35f; flapAmp = 6f; flapMid = 0f; wingFold = 1f; }    // resting: the wings folded
            else { float hot = Mathf.Clamp01(bodySpeed / (30f * S)); flapRate = Mathf.Lerp(1.45f, 2.3f, hot); flapAmp = Mathf.Lerp(52f, 36f, hot); flapMid = -8f; wingFold = 0f; }
            wingHold = wingSweep = 0f; abdCurl = abdSway = 0f; stingK = 0f; eyeK = 0f; bodyGlow = 0f; jawWant = 0f; headBusy = false;
            for (int i = 0; i < 4; i++) wingGlow[i] = 0f;
            // Leg weights are cleared only in flight, so a grounded stance keeps its legs.
            if (!grounded) for (int i = 0; i < 6; i++) { legW[i] = 0f; legDir[i] = Vector3.zero; }
        }

        /// <summary>
        /// Viewer is set for the length of Tick and cleared in finally even when Tick throws. The
        /// error is logged once under its key.
        /// </summary>
        private void Update()
        {
            if (!inited) return;
            Titans.Viewer = u;
            try { Tick(Time.deltaTime); }
            catch (Exception e) { Plugin.WarnOnce("motick", "Mothra error: " + e); }
            finally { Titans.Viewer = null; }
        }

        /// <summary>
        /// Each stage runs on its own, so an error in the pose does not stop the bars updating.
        /// </summary>
        private void Guard(string key, Action a)
        {
            try { a(); } catch (Exception e) { Plugin.WarnOnce(key, "Mothra error (" + key + "): " + e); }
        }

        /// <summary>
        /// Time counter passed by reference to StuckAtNothing.
        /// </summary>
        private float zeroFor;

        private void Tick(float dt)
        {
            // When the host unit is gone the component destroys itself.
            if (u == null || u.unit == null) { Destroy(this); return; }
            if (dt <= 0f || root == null) return;
            float now = Time.time;
            // About ten seconds of tries in unscaled time, 40 tries at 0.25 seconds apart.
            if (hideTries < 40 && Time.unscaledTime >= hideT)
            { hideT = Time.unscaledTime + 0.25f; hideTries++; HideHost(); }

            // Before the battle she is snapped to the host each frame, and only the pose and bars
            // advance.
            if (!Game.BattleRunning && !started)
            {
                Vector3 p = u.Center; pos = p; groundY = Fx.Ground(p + Vector3.up * 2f).y;
                alt = HoverH; lastHealth = u.Health; Settle();
                Guard("mopose", () => UpdatePose(dt));
                Guard("mobars", UpdateBars);
                return;
            }
            if (!started)
            {
                started = true;
                // On the first battle frame her first move waits 1.2 seconds, her first setdown
                // comes after 30–45 seconds, and she turns to face her target.
                nextMoveAt = now + 1.2f;
                groundAt = now + UnityEngine.Random.Range(30f, 45f);       // first setdown after ~the opening
                RefreshFoes();
                if (target != null) { Vector3 e = Foot(target) - pos; if (e.sqrMagnitude > 1f) yaw = Mathf.Atan2(e.x, e.z) * Mathf.Rad2Deg; }
            }
            // While dying, only deathT, pose, moves and bars advance.
            if (dead || dying)
            {
                deathT += dt;
                Guard("mopose", () => UpdatePose(dt));
                Guard("momoves", () => MovesTick(dt));
                Guard("mobars", UpdateBars);
                return;
            }
            if (u.Dead) { BeginDeath(); return; }
            if (!Plugin.DamageHooked)   // only without the damage hook do we read her own health down
            { float lost = lastHealth - u.Health; if (lost > 0.5f) TakeHit(lost, null); }
            if (dying) return;
            // Her final flight is her last stand: launched by a lethal blow it flies at 1 health to its end.
            if (KaijuOps.StuckAtNothing(ref zeroFor, hp, maxHp, ultOn, dt)) hp = 0f;
            if (hp <= 0f) { BeginDeath(); return; }
            // Her hp is authoritative and is written back to the host. lastHealth then tracks what
            // was written, so the next frame's loss is measured from it.
            if (Mathf.Abs(u.Health - hp) > 0.5f) u.Health = hp;
            lastHealth = hp;
            if (hurtT > 0f) hurtT -= dt;
            // Decays at 5% of maxHp per second; with 4000 health that is 200 per second.
            recent = Mathf.Max(0f, recent - maxHp * 0.05f * dt);

            RefreshFoes();

            UltTick();
            // Think runs only when she is idle and her next move is due. If she is still idle
            // after it, she hovers or treads.
            if (!busy)
            {
                if (Game.BattleRunning && now >= nextMoveAt) Think();
                if (!busy) { if (grounded) Tread(dt); else Hover(dt); }
            }
            Guard("mopose", () => UpdatePose(dt));
            Guard("momoves", () => MovesTick(dt));
            Guard("mobars", UpdateBars);
        }

        private void FixedUpdate()
        {
            if (!inited || u == null || u.unit == null) return;
            // Hit-shapes are placed every physics step from Init onward, even before the battle.
            if (!dead) PlaceBoxes();
            if (!started || dead || dying || u.rigs == null) return;
            // The anchor is 0.4·S below her body center, or 1.2 above the ground before a pose
            // exists. It is never lower than 1.2 above the ground.
            Vector3 target = poseSet ? C - Vector3.up * (0.4f * S) : new Vector3(pos.x, groundY + 1.2f, pos.z);
            if (target.y < groundY + 1.2f) target.y = groundY + 1.2f;
            Vector3 drift = target - u.Center;
            // Drift over 10 units (sqrMagnitude 100) moves the whole host at once, with transforms
            // synced for later physics queries.
            if (drift.sqrMagnitude > 100f)
            { u.go.transform.position += drift; Physics.SyncTransforms(); drift = Vector3.zero; }
            // Otherwise velocity is drift times 10, capped at 60: drift 3 gives 30, drift 8 gives
            // 60. This is blended 70% into each non-kinematic body per step.
            Vector3 v = Vector3.ClampMagnitude(drift * 10f, 60f);
            for (int i = 0; i < u.rigs.Length; i++)
            {
                Rigidbody rg = u.rigs[i];
                if (rg != null && !rg.isKinematic) rg.velocity = Vector3.Lerp(rg.velocity, v, 0.7f);
            }
            for (int i = 0; i < carried.Count; i++) if (carried[i].unit != null) Hydra.Carry(carried[i], carryAt[i]);
        }
    }
}
