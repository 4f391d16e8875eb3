// TIDE & EMBER

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader {
        /// <summary>
        /// Builds a unit quad spanning -0.5 to 0.5 on X and Y the first time, then three bar
        /// renderers: background, health fill and poise. Because the quad is centred, its X scale
        /// equals the bar's width in world units.
        /// </summary>
        void BuildBars() {
            if (barQuad == null) {
                MB b = new MB();
                int a = b.V(new Vector3(-0.5f, -0.5f, 0f), Color.white);
                int c = b.V(new Vector3(0.5f, -0.5f, 0f), Color.white);
                int d = b.V(new Vector3(0.5f, 0.5f, 0f), Color.white);
                int e = b.V(new Vector3(-0.5f, 0.5f, 0f), Color.white);
                b.Quad(a, c, d, e);
                barQuad = b.ToMesh("tae_le_bar");
            }
            barBg = Bar();
            barFill = Bar();
            barPoise = Bar();
        }

        /// <summary>
        /// Each bar is a child of root and shares one material, so PutBar gives it its colour
        /// through a property block. It starts disabled, so nothing shows until PutBar first places
        /// it.
        /// </summary>
        Renderer Bar() {
            GameObject o = new GameObject("bar");
            o.transform.SetParent(root, false);
            o.AddComponent<MeshFilter>().sharedMesh = barQuad;
            MeshRenderer mr = o.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mats.OverFill;
            mr.enabled = false;
            return mr;
        }

        /// <summary>
        /// Keeps the left edge fixed while the bar shrinks. The quad is centred, so the centre
        /// moves left along the camera's right by width*(1-frac)/2. For example, width 4 and frac
        /// 0.25 give an X scale of 1 and a shift of 1.5, so the fill covers the leftmost quarter of
        /// the full bar.
        /// </summary>
        void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col) {
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);
            t.rotation = cam.rotation;
            // The 0.001 floor keeps the scale non-zero when frac is 0.
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            // mpb is one shared block, so the colour is set again before each renderer takes it.
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled) r.enabled = true;
        }

        /// <summary>
        /// Does nothing until BuildBars has made the renderers. All bars hide while there is no
        /// camera, bars are switched off, the beast is dead, there is no property block, or
        /// EyeCinema is active.
        /// </summary>
        void UpdateBars() {
            if (barBg == null) return;
            Camera cam = ScreenFx.Cam;
            if (cam == null || !Plugin.KaijuBarsOn || dead || mpb == null || EyeCinema.Active) {
                barBg.enabled = false;
                barFill.enabled = false;
                barPoise.enabled = false;
                UltBar.Hide(ultBar);
                return;
            }

            Transform c = cam.transform;
            float barW = 4.2f * S;
            float barH = 0.3f * S;
            // PutBar clamps this to 0..1.
            float frac = hp / maxHp;
            // The anchor slides from midP toward chestP as rearNow rises, so the bars follow the
            // chest when the beast rears up.
            Vector3 top = Vector3.Lerp(midP, chestP, rearNow) + Vector3.up * (3.4f * S);
            PutBar(barBg, c, top, barW * 1.05f, barH * 1.5f, 1f, Pal.A(Pal.Ink, 0.65f));
            // The fill flashes white while hurtT counts down after a hit. Otherwise it blends from
            // red at 0 to green at full health, so half health gives the midpoint colour.
            PutBar(barFill, c, top, barW, barH, frac, hurtT > 0f ? Color.white : Color.Lerp(
                new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), frac));
            // The thin poise bar sits 1.3 bar heights above the health bar. It shows in the
            // predator stance or while poise is below full.
            if (predator || poise < 0.99f) {
                PutBar(barPoise, c, top + c.up * (barH * 1.3f), barW, barH * 0.35f, poise, Pal.A(Color.white, 0.9f));
            } else barPoise.enabled = false;
            UltBar.Show(ref ultBar, root, u, c, top - c.up * (barH * 1.1f), barW, barH * 0.4f,
                Ultimate.HpNear(hp, maxHp), UltGate, ultUsed);
        }

        /// <summary>
        /// Runs at most every 0.2 s. It rebuilds foes from every living enemy unit and picks the
        /// one with the smallest flat distance as target. Between refreshes, foes can hold units
        /// that have since died, so FoeAt, CountIn and Shove check Dead again. With no foes, target
        /// is null and focus is 20 units straight ahead.
        /// </summary>
        void RefreshFoes() {
            if (Time.time < cacheT) return;
            cacheT = Time.time + 0.2f;
            foes.Clear();
            List<UnitRef> all = Game.Units;
            float near = float.MaxValue;
            target = null;
            for (int i = 0; i < all.Count; i++) {
                UnitRef w = all[i];
                if (w == null || w == u || w.unit == null) continue;
                if (!u.IsEnemyOf(w) || w.Dead) continue;
                foes.Add(w);
                float di = Hydra.Flat(Foot(w), pos);
                if (di < near) { near = di; target = w; }
            }
            focus = target != null ? Aim(target) : pos + fwd * 20f;
        }

        /// <summary>
        /// When vel is near zero, the damage direction falls back to straight down and no push is
        /// applied. Damage is scaled by Plugin.LeDamage, and a negative setting counts as zero.
        /// Giants are never pushed, and the push of others is scaled by Hydra.Weight.
        /// </summary>
        public void Hurt(UnitRef t, float dmg, Vector3 vel = default) {
            if (t == null || t.unit == null || t.Dead) return;
            Vector3 dir = vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector3.down;
            if (dmg > 0f) t.Damage(dmg * Mathf.Max(0f, Plugin.LeDamage.Value), dir, u);
            if (vel.sqrMagnitude > 0.0001f && !t.Giant) t.Push(vel * Hydra.Weight(t));
        }

        /// <summary>
        /// Returns the first match in list order, not the nearest. A foe matches when its aim point
        /// lies within pad plus 0.45 of its size of c, measured in 3D. Units in skip are ignored,
        /// and null skip excludes none.
        /// </summary>
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip) {
            for (int i = 0; i < foes.Count; i++) {
                UnitRef w = foes[i];
                if (w.unit == null || w.Dead || (skip != null && skip.Contains(w))) continue;
                if ((Aim(w) - c).magnitude < pad + 0.45f * Hydra.SizeOf(w)) return w;
            }
            return null;
        }

        /// <summary>
        /// Counts as a titan when flagged Giant or when its size is at least 3.5*S.
        /// </summary>
        bool IsTitan(UnitRef o) { return o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f * S); }

        static bool Reachable(UnitRef o) { // flies and burrowers do not fight from below
            // A missing component counts as grounded. Any part that is aloft or buried makes the
            // unit unreachable.
            return o != null && o.unit != null && !o.Dead &&
                (o.hydra == null || !o.hydra.Aloft) && (o.phoenix == null || !o.phoenix.Aloft) &&
                (o.orga == null || !o.orga.Aloft) && (o.mothra == null || !o.mothra.Aloft) &&
                (o.sgod == null || !o.sgod.Aloft) && (o.bio == null || !o.bio.Buried);
        }

        /// <summary>
        /// Counts living foes within a flat radius of c, leaving titans out. Think uses this to
        /// decide whether a crowd is close.
        /// </summary>
        int CountIn(Vector3 c, float radius) {
            int n = 0;
            for (int i = 0; i < foes.Count; i++) {
                UnitRef w = foes[i];
                if (w.unit == null || w.Dead || IsTitan(w)) continue;
                if (Hydra.Flat(w.Center, c) <= radius) n++;
            }
            return n;
        }

        /// <summary>
        /// Any point counts as standable while the body is more than S in the air.
        /// </summary>
        bool CanStand(Vector3 p) { return air > S || KaijuTerrain.Standable(p, groundY, S); }

        /// <summary>
        /// Titans.Viewer is set to this unit only for the length of the tick and is cleared in
        /// finally, even after an error. Errors are logged once under one key, and later frames
        /// keep ticking.
        /// </summary>
        void Update() {
            if (!inited) return;
            Titans.Viewer = u;
            try { Tick(Time.deltaTime); }
            catch (Exception e) { Plugin.WarnOnce("letick", "Leviathan error: " + e); }
            finally { Titans.Viewer = null; }
        }

        void Tick(float dt) {
            // The component removes itself once the host unit is gone.
            if (u == null || u.unit == null) { UnityEngine.Object.Destroy(this); return; }
            if (dt <= 0f || root == null) return;
            // Retries HideHost every 0.25 s of unscaled time, up to 40 tries, which is about ten
            // seconds.
            if (hideTries < 40 && Time.unscaledTime >= hideT) {
                hideT = Time.unscaledTime + 0.25f;
                hideTries++;
                HideHost();
            }

            // lastHealth is kept in step here, so health changes before the battle are not read as
            // hits on the first fighting tick.
            if (!Game.BattleRunning && !started) {
                // Before the battle: sit where the host stands.
                Vector3 beast = u.Center;
                pos = beast;
                terrain.Reset();
                nav.Reset();
                groundY = Fx.Ground(beast + Vector3.up * 2f).y;
                lastHealth = u.Health;
                UpdatePose(dt); UpdateBars();
                return;
            }
            // On the first battle tick, the first move waits 1.2 s. The body turns to face focus
            // unless focus is within one unit.
            if (!started) {
                started = true;
                nextMoveAt = Time.time + 1.2f;
                RefreshFoes();
                Vector3 d0 = focus - pos;
                if (d0.sqrMagnitude > 1f) yaw = Mathf.Atan2(d0.x, d0.z) * Mathf.Rad2Deg;
            }

            // While dying or dead, only the pose, the death animation and the bars update.
            if (dead || dying) {
                if (dying) DeathTick(dt);
                UpdatePose(dt);
                UpdateBars();
                return;
            }
            if (u.Dead) { BeginDeath(); return; }
            // Without the damage hook, any drop in host health above 0.5 since the last tick
            // becomes a hit with no known attacker.
            if (!Plugin.DamageHooked) {
                float dmg = lastHealth - u.Health;
                if (dmg > 0.5f) TakeHit(dmg, null);
            }
            // TakeHit above can start the death.
            if (dying) return;
            if (KaijuOps.StuckAtNothing(ref zeroFor, hp, maxHp, false, dt)) hp = 0f;
            if (hp <= 0f) { BeginDeath(); return; }
            // hp is the authority, so the host's health is written back to match it.
            if (Mathf.Abs(u.Health - hp) > 0.5f) u.Health = hp;
            lastHealth = hp;
            if (hurtT > 0f) hurtT -= dt;
            // Poise refills at 0.06 per second, so going from empty to full takes about 16.7 s.
            poise = Mathf.Min(1f, poise + 0.06f * dt);

            RefreshFoes();
            UltTick();
            // Each idle tick resets rear to the stance. Think may start a move and set busy, so
            // roaming and separation run only if it did not.
            if (!busy) {
                rear = predator ? 1f : 0f;
                if (Game.BattleRunning && Time.time >= nextMoveAt) Think();
                if (!busy) Roam(dt);
                if (!busy) pos = Titans.Apart(u, pos, 3.4f * S, dt);
            }
            Shove();

            envT -= dt;
            if (envT <= 0f) {
                envT = 0.1f;
                // Moving fast on the ground kicks up dust at the tail.
                if (bodySpeed > 5f * S && flyNow < 0.5f) Fx3D.DustPuff(OnGround(tailPts[16]) + Vector3.up * 0.2f, 1.2f * S);
            }
            UpdatePose(dt);
            UpdateBars();
        }

        /// <summary>
        /// Picks one move in priority order: spine storm, stance change, answering a charge, team
        /// play, sky smash, then moves chosen by range. Each branch that finds nothing sets
        /// nextMoveAt for a short retry. For giants, range is reduced by 4*S, so a giant 10*S away
        /// counts as 6*S.
        /// </summary>
        void Think() {
            float t = Time.time;
            UnitRef tgt = target;
            if (tgt == null || tgt.unit == null || tgt.Dead) { nextMoveAt = t + 0.4f; return; }
            bool titan = IsTitan(tgt);
            bool reachable = Reachable(tgt);
            float range = Hydra.Flat(Foot(tgt), pos) - (tgt.Giant ? 4f * S : 0f);
            int near = CountIn(pos, 9f * S);

            if (!predator && StormWise()) { StartCoroutine(Run(SpineStorm())); return; }
            if (predator) {
                // The predator stance ends when its time runs out, the target becomes unreachable,
                // hp falls to 30% or below, or the target is beyond 18*S.
                if (t >= uprightUntil || !reachable || hp <= 0.3f * maxHp || range > 18f * S) { StartCoroutine(Run(DropDown())); return; }
            } else if (t >= nextUpright && reachable && hp > 0.3f * maxHp && range < 15f * S) {
                // It rears up against a titan, or when five or fewer smaller foes are within 9*S.
                if (titan || near <= 5) { StartCoroutine(Run(RearUp())); return; }
            }

            // Answers a beast charging at it if the target is within 45*S and at least 6 s have
            // passed since its own last charge.
            if (tgt.beast != null && t - lastCharge > 6f && tgt.beast.ChargingAt(u) && range < 45f * S) {
                StartCoroutine(Run(ChargeClash(tgt))); return;
            }
            if (TryTeam(t)) return;
            UnitRef sky = t - lastSky > 16f ? Flier() : null;
            if (sky != null) { StartCoroutine(Run(SkySmash(sky))); return; }
            // Without a reachable target, it only retries in 0.4 s.
            if (!reachable) { nextMoveAt = t + 0.4f; return; }

            IEnumerator mv = null;
            if (predator) {
                // The predator checks in order: tail slam in a band of 3 to 11*S, lunge, flurry,
                // then claw or bite within 6*S. A claw turn becomes an arm slam 30% of the time.
                // Commit is evaluated only for the branch that is chosen.
                if (t - lastSlam > 14f && range > 3f * S && range < 11f * S) mv = TailSlam(tgt);
                else if (t - lastLunge > 12f && range < 9f * S) mv = Lunge(tgt);
                else if (t - lastFlurry > 10f && range < 6.5f * S) mv = Flurry(tgt);
                else if (t >= nextClawAt && range < 6f * S) mv = UnityEngine.Random.value < 0.3f ? ArmSlam(tgt, Commit(tgt)) : Claw(tgt, Commit(tgt));
                else if (t >= nextBiteAt && range < 6f * S) mv = Bite(tgt, Commit(tgt));
            } else {
                // From 14 to 70*S away, the charge matches the target's own readiness: a ready
                // beast gets a clash, and a ready wrestler gets a wrestle answer (sgod only within
                // 45*S). Otherwise it is a rampant charge.
                if (t - lastCharge > 12f && range > 14f * S && range < 70f * S) {
                    mv = tgt.beast != null && tgt.beast.ChargeReady ? ChargeClash(tgt)
                        : tgt.bio != null && tgt.bio.WrestleReady ? WrestleAnswer(tgt)
                        : tgt.sgod != null && tgt.sgod.WrestleReady && range < 45f * S ? WrestleAnswer(tgt) : RampantCharge(tgt);
                }
                else { if (t - lastSpin > 14f && (near >= 4 || (titan && range < 8f * S))) mv = TailSpin(); // the spin needs a crowd or a giant under the lash
                    else if (t - lastLeap > 13f && range < 7f * S) mv = LeapGrab(tgt);
                    else if (t >= nextBiteAt && range < 6f * S) mv = Bite(tgt, Commit(tgt)); }
            }
            // No move fits, so it checks again in 0.25 s.
            if (mv == null) { nextMoveAt = t + 0.25f; return; }
            StartCoroutine(Run(mv));
        }

        void Roam(float dt) {
            if (target == null) {
                // With no target, it slows at 8*S per second and stays where it is.
                curSpeed = Mathf.MoveTowards(curSpeed, 0f, 8f * S * dt);
                return;
            }
            Vector3 d = Foot(target) - pos;
            d.y = 0f;
            float dist = d.magnitude;
            // It stops at 8.5*S from giants and 5.5*S from others. Path steering is used only
            // beyond that distance and while no more than S off the ground.
            float standoff = (target.Giant ? 8.5f : 5.5f) * S;
            bool nav = dist > standoff && air <= S;
            if (nav) { d = this.nav.Steer(pos, groundY, Foot(target), standoff, S, predator ? 3f * S : 3.6f * S) - pos; d.y = 0f; }
            terrain.AllowDrop = nav && this.nav.AllowDrop;
            terrain.Ghost = nav && this.nav.Ghost;
            terrain.Climb = nav && this.nav.ClimbNow(terrain.Climbing);
            float dm = d.magnitude;
            // Hysteresis: once above 6*S speed, the charge holds until 13*S away. From slower
            // speeds it starts only beyond 19*S.
            bool charging = !predator && rearNow < 0.3f && !this.nav.Detouring && dist > (curSpeed > 6f * S ? 13f : 19f) * S;
            float want = dist <= standoff ? 0f : (charging ? 12f * S : (predator ? 3f * S : 3.6f * S));
            // The turn rate in degrees per second is lower while charging (45) than while walking
            // (60, or 80 as predator).
            if (dm > 0.5f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, (charging ? 45f : (predator ? 80f : 60f)) * dt);
            Vector3 h = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // A dot product below 0.5 means the heading is more than 60 degrees off the wanted
            // direction. Speed is then capped at 1.6*S, so it turns nearly in place.
            if (dm > 0.5f && Vector3.Dot(h, d / dm) < 0.5f) {
                want = Mathf.Min(want, 1.6f * S);
                if (nav) this.nav.Turning(dt);
            }
            // It speeds up at 6.5*S per second and brakes at 10*S per second. At S=1, going from
            // rest to the 12 charge speed takes about 1.85 s.
            curSpeed = Mathf.MoveTowards(curSpeed, want, ((want > curSpeed) ? 6.5f : 10f) * S * dt);
            if (curSpeed < 0.01f) return;
            Vector3 to = pos + h * (curSpeed * dt);
            // Stop short of ground a little ahead that it cannot stand on.
            if (!terrain.Loose && !CanStand(to + h * (4.0f * S))) {
                curSpeed = Mathf.MoveTowards(curSpeed, 0f, 10f * S * dt);
                if (nav) this.nav.Blocked();
                return;
            }
            // Only X and Z move here, and height is left to the terrain.
            pos = new Vector3(to.x, pos.y, to.z);
            // Above 6.5*S, the body pitch bobs by up to 3.5 degrees at a fixed rhythm.
            pitchAdd = curSpeed > 6.5f * S ? Mathf.Sin(Time.time * 10f) * 3.5f : 0f;
        }

        /// <summary>
        /// Every 0.12 s, smaller foes within 1.8*S of the body centre are pushed straight outward.
        /// Giants, held units and prey are left alone. The 0.05 floor avoids dividing by a
        /// near-zero distance.
        /// </summary>
        void Shove() {
            if (Time.time < shoveT) return;
            shoveT = Time.time + 0.12f;
            for (int i = 0; i < foes.Count; i++) {
                UnitRef w = foes[i];
                if (w.unit == null || w.Giant || mouthful.Contains(w) || w == prey) continue;
                Vector3 o = w.Center - pos;
                o.y = 0f;
                float d = o.magnitude;
                // Walking foes still yield at the flank. Carried ones were skipped.
                if (d < 1.8f * S && d > 0.05f) w.Push(o / d * 2.5f);
            }
        }

        // Put what it is carrying back, and pull the host along under the body.
        void FixedUpdate() {
            if (!inited || u == null || u.unit == null) return;
            if (!dead) PlaceBoxes(); // every FixedUpdate, or the vanilla collider grips again
            if (!started || dead || dying) return;

            // Held units are moved to the gullet on every physics step, so they stay in the mouth
            // between frames.
            if (mouthful.Count > 0) {
                Vector3 at = Gullet();
                for (int i = 0; i < mouthful.Count; i++) Hydra.Carry(mouthful[i], at);
            }
            if (prey != null && !prey.Giant) Hydra.Carry(prey, preyAt);

            if (u.rigs == null) return;
            // The host is pulled to a point ahead of pos: 4.421*S while low, down to 3.5*S when
            // fully reared, and right at pos when flying or balled. The target height is groundY
            // plus 1.2.
            float drop = (Mathf.Max(flyNow, ballNow) > 0.5f) ? 0f : Mathf.Lerp(4.421f, 3.5f, rearNow);
            Vector3 d0 = pos + fwd * (drop * S);
            Vector3 err = new Vector3(d0.x, groundY + 1.2f, d0.z) - u.Center;
            if (err.sqrMagnitude > 100f) { // too far for the springs to close: reseat the host instead
                u.go.transform.position += err;
                Physics.SyncTransforms(); // so the spring of the next frame measures the reseat, not a stale overshoot
                err = Vector3.zero;
            }
            // The host's bodies get a velocity of ten times the error, capped at 50. An error of 2
            // units gives 20 units per second. Rigidbodies are blended 70% toward this each step,
            // and kinematic ones are left alone.
            Vector3 vm = Vector3.ClampMagnitude(err * 10f, 50f);
            for (int i = 0; i < u.rigs.Length; i++) {
                Rigidbody rb = u.rigs[i];
                if (rb != null && !rb.isKinematic) rb.velocity = Vector3.Lerp(rb.velocity, vm, 0.7f);
            }
        }

        // Damage aimed at the host is taken over here; the host itself takes none.
        public float OnIncomingDamage(float damage, object[] args) {
            // Damage passes through untouched after death has begun (takeRaw), before setup, or
            // outside a battle. This lets BeginDeath's own blow reach the host.
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;
            UnitRef from = null;
            if (args != null) {
                // Every argument is scanned, so the last unit component found is taken as the
                // source.
                for (int i = 0; i < args.Length; i++) {
                    Component cm = args[i] as Component;
                    if (cm != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(cm)) from = Game.Lookup(cm);
                }
            }
            // Self and friendly damage are dropped. A hit from an unknown source is still taken.
            if (from != null && (from == u || !u.IsEnemyOf(from))) return 0f;
            TakeHit(damage, from);
            return 0f;
        }

        /// <summary>
        /// Reactions happen only while idle and not knocked down. A hit counts as heavy above 1.5%
        /// of maxHp, or when it comes from a giant.
        /// </summary>
        void TakeHit(float dmg, UnitRef attacker) {
            if (dying || dead) return;
            float t = Time.time;
            if (t < invulnUntil) return;
            bool manned = attacker != null && attacker.unit != null;

            // While deflecting, hits are ignored. While shielded, they deal a quarter.
            if (deflecting) return;
            if (shielded) {
                dmg *= 0.25f;
            }
            else if (!busy && downT <= 0f) {
                bool heavy = dmg > 0.015f * maxHp || (manned && attacker.Giant);
                if (predator || rearNow > 0.4f) {
                    // When reared or in the predator stance, a heavy hit from a known attacker has
                    // a 55% chance to be woven away at no damage. This costs 0.34 poise and needs
                    // 1.2 s since the last weave.
                    if (heavy && manned && poise >= 0.34f && t - lastWeave > 1.2f && UnityEngine.Random.value < 0.55f) {
                        lastWeave = t;
                        poise -= 0.34f;
                        StartCoroutine(Run(Weave(attacker)));
                        return;
                    }
                } else {
                    // With no known attacker, the blow is taken as coming from 8*S ahead.
                    Vector3 from = manned ? Foot(attacker) : pos + fwd * 8f * S;
                    // A hop back takes no damage at all. It has a 30% chance and a 6 s cooldown.
                    if (heavy && manned && t - lastHop > 6f && UnityEngine.Random.value < 0.3f) {
                        lastHop = t;
                        StartCoroutine(Run(HopBack(attacker)));
                        return;
                    }
                    // A guard cuts the damage to a quarter. Guard still receives the full amount,
                    // which sets how far it skids.
                    if (heavy && t - lastGuard > 1.4f && UnityEngine.Random.value < 0.82f) {
                        lastGuard = t;
                        float full = dmg;
                        dmg *= 0.25f;
                        StartCoroutine(Run(Guard(from, full)));
                    }
                }
            }
            lastStruck = t;

            hp -= dmg;
            // The pain call plays only above 0.3% of maxHp.
            if (dmg > 0.003f * maxHp) calls.Play(KaijuCue.AnguirusPain, midP, 1.4f, 0.85f);
            hurtT = 0.2f;
            // Each hit kicks the front and rear sag speeds down by dmg/300, clamped to 0.05..0.6,
            // times S. A hit of 60 gives 0.2*S.
            if (downT <= 0f) { sagFv -= Mathf.Clamp(dmg / 300f, 0.05f, 0.6f) * S; sagRv -= Mathf.Clamp(dmg / 300f, 0.05f, 0.6f) * S; }
            if (hp <= 0f) { hp = 0f; BeginDeath(); return; }

            // Damage adds up inside a window that restarts 2 s after it opened. More than 15% of
            // maxHp inside one window staggers the beast, at most once every 4 s.
            if (t - burstFrom > 2.0f) { burstFrom = t; burst = 0f; }
            burst += dmg;
            if (!busy && downT <= 0f && burst > 0.15f * maxHp && t - lastStagger > 4f) {
                lastStagger = t;
                burst = 0f;
                Vector3 away = manned ? pos - Foot(attacker) : -fwd;
                away.y = 0f;
                StartCoroutine(Run(Stagger(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
            }
        }

        // Knocked off its feet, falling to the side the blow pushes it.
        internal void Knock(Vector3 away) {
            // Stopping all coroutines skips Run's own EndMove, so it is called here before the
            // fall starts.
            if (!Combat.MayKnock(u)) return;
            if (!Fighting || downT > 0f) return;
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            EndMove();
            StartCoroutine(Run(Down(Vector3.Dot(away, right) >= 0f ? 1f : -1f)));
        }

        // Moved from outside while fighting.
        internal void Pushed(Vector3 delta) {
            // MoveBy is applied only while fighting. Otherwise the push is dropped.
            if (Fighting) MoveBy(delta, true);
        }

        // Held still for the given time.
        internal void Freeze(float seconds) {
            // Takes the same path as Knock: the current move is cut off and reset before the
            // freeze begins.
            if (!Fighting || downT > 0f) return;
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            EndMove();
            StartCoroutine(Run(FrozenStill(seconds)));
        }

        IEnumerator FrozenStill(float seconds) {
            // A positive downT blocks hit reactions, staggers, further knocks and freezes. EndMove
            // clears it when the routine ends.
            downT = seconds;
            curSpeed = 0f;
            IEnumerator w = Wait(seconds);
            while (w.MoveNext()) yield return null;
        }

        internal void LoseShare(float frac) {
            if (!Fighting) return;
            // On last legs, hp goes straight to 0, and the next Tick begins the death. Otherwise a
            // share is removed but hp stays at least 1: hp 800 with frac 0.25 leaves 600.
            hp = KaijuOps.OnLastLegs(hp, maxHp) ? 0f : Mathf.Max(1f, hp * (1f - frac));
            hurtT = 0.3f;
        }

        void BeginDeath() {
            // Entering twice does nothing. busy stays true, so no move or roaming starts again.
            if (dying || dead) return;
            dying = true;
            deathT = 0f;
            StopAllCoroutines();
            EndMove();
            busy = true;
            predator = false;
            rear = 0f;
            // With takeRaw set, OnIncomingDamage passes the blow below through, so the host itself
            // dies. Its health is dropped to 1 first.
            takeRaw = true;
            try {
                if (u != null && u.unit != null && !u.Dead) {
                    u.Health = 1f;
                    u.Damage(1000000f, Vector3.down, u);
                }
            } catch (Exception ex) { Plugin.WarnOnce("ledeath", "Could not finish the leviathan's host: " + ex.Message); }
        }

        /// <summary>
        /// The fall lasts 2.4 s: limp eases in over the first 60% and the roll rises to 96 degrees.
        /// Dust has a 20% chance each frame for the first 2 s. Once it finishes, the body is marked
        /// dead and a final blast and shake play.
        /// </summary>
        void DeathTick(float dt) {
            deathT += dt;
            float s = Mathf.Clamp01(deathT / 2.4f);
            limp = Fx.SS(0.0f, 0.6f, s);
            roll = 96.0f * Fx.SS(0.1f, 1.0f, s);
            jawWant = 0.6f;
            if (deathT < 2.0f && UnityEngine.Random.value < 0.2f)
                Fx3D.DustPuff(OnGround(pos + UnityEngine.Random.insideUnitSphere * 4f * S) + Vector3.up * 0.3f, 2f * S);
            if (s < 1f) return;
            dying = false;
            dead = true;
            Fx3D.DustBlast(OnGround(pos), 3.5f * S);
            Fx.Blast(OnGround(pos), 8f * S, 8f);
            ScreenFx.Shake(1.2f, 0.6f);
        }

        // Steps a move once per frame, with this unit as the combat actor.
        IEnumerator Run(IEnumerator move) {
            // Sets busy for the whole move. Each frame steps it through Combat.Step, with
            // Combat.Actor set to this unit and the previous actor restored afterward.
            busy = true;
            // A move may yield another routine (yield return Over(...)); that one is stepped in
            // its place until it ends, and then the move goes on.
            var stack = new Stack<IEnumerator>();
            stack.Push(move);
            for (;;) {
                bool stepped;
                UnitRef saved = Combat.Actor;
                Combat.Actor = u;
                // Stepping stops on death, when Step reports the move finished, or when it throws.
                // Errors are logged once.
                try { stepped = !dying && !dead && Combat.Step(stack); }
                catch (Exception e) { Plugin.WarnOnce("lemove", "Leviathan move error: " + e); stepped = false; }
                finally { Combat.Actor = saved; }
                if (!stepped) break;
                yield return null;
            }
            // After death, EndMove is skipped, because BeginDeath already ran it and keeps busy
            // set.
            if (!dying && !dead) EndMove();
        }

        // The only place a finishing move hands back control.
        void EndMove() {
            // Clears every pose and move flag back to neutral, restores rear to the stance, and
            // releases anything held. The next move waits a random 0.35 to 0.8 s.
            Combat.EndActor(u);
            busy = false;
            wrestled = false;
            shielded = false;
            armed = false;
            deflecting = false;
            evading = false;
            headBusy = false;
            jawWant = 0f;
            tuck = 0f;
            limp = 0f;
            roll = 0f;
            rollRate = 6f;
            crouch = 0f;
            pitchAdd = 0f;
            tailCurl = 0f;
            ball = 0f;
            fly = 0f;
            air = 0f;
            spin = 0f;
            twist = 0f;
            weave = 0f;
            tailW = 0f;
            tailStiff = 0f;
            tailReach = 0f;
            armW[0] = 0f;
            armW[1] = 0f;
            downT = 0f;
            rear = predator ? 1f : 0f;
            LetGoAll();
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.35f, 0.8f);
        }

        IEnumerator Wait(float seconds) {
            // Counts frame time, so zero or negative seconds yield no frames.
            for (float t = 0f; t < seconds; t += Time.deltaTime) yield return null;
        }

        /// <summary>
        /// Calls f once per frame with progress clamped to 0..1 and that frame's dt. The last call
        /// always gets 1. With seconds at zero or below, f is never called.
        /// </summary>
        IEnumerator Over(float seconds, Action<float, float> f) {
            for (float t = 0f; t < seconds;) {
                float dt = Time.deltaTime;
                t += dt;
                f(Mathf.Clamp01(t / seconds), dt);
                yield return null;
            }
        }

        // A rut gouged in the ground, throwing dust and rocks to both sides.
        void Furrow(Vector3 at, Vector3 along) {
            Vector3 n;
            // Probes the ground from 2 units above at. Side is the horizontal direction across the
            // furrow.
            Vector3 hit = Fx.Ground(at + Vector3.up * 2f, 30f, out n);
            Vector3 side = Vector3.Cross(Vector3.up, along);
            Fx.GroundCrack(hit, n, 2.8f * S, false, false, false);
            Fx.Scorch(hit, n, 2.0f * S);
            // s takes -1 and +1, so dust and a rock come up on each side. Rocks are thrown
            // outward, upward and a little along the furrow.
            for (int s = -1; s <= 1; s += 2) {
                Fx3D.DustPuff(hit + side * (s * 2.2f * S) + Vector3.up * 0.4f, 2.2f * S);
                HyRock.Launch(this, hit + side * (s * 1.6f * S) + Vector3.up * 0.4f,
                    side * (s * UnityEngine.Random.Range(3f, 7f)) + Vector3.up * UnityEngine.Random.Range(5f, 9f) + along * 3f, UnityEngine.Random.Range(0.3f, 0.8f) * S, 0f);
            }
            Fx.Blast(hit, 6.0f * S, 7f);
        }

        // Hard hits turn the beast side-on and skid it away from the hitter.
        IEnumerator Guard(Vector3 from, float full) {
            Vector3 away = pos - from;
            away.y = 0f;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : -fwd;
            // Skid distance is full/maxHp*240, clamped to 3..28, times S. A hit of 5% of maxHp
            // skids 12*S, and one above 14% also knocks the beast down at the end.
            float skid = Mathf.Clamp(full / maxHp * 240f, 3f, 28f) * S;
            bool over = full > 0.14f * maxHp;
            float side = Vector3.Dot(from - pos, right) >= 0f ? 1f : -1f;
            // The body turns side-on to the blow, 90 degrees off the direction away from the
            // hitter, on the side the hit came from.
            float yawWant = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg + side * 90f;
            float t = 0f, moved = 0f, cut = 0f;
            bool rang = false;
            // Duration is 0.18 plus skid/(16*S) clamped to 0.5..1.5. A 12*S skid lasts 0.93 s, and
            // the impact effects fire once at 0.108 s.
            float D = 0.18f + Mathf.Clamp(skid / (16f * S), 0.5f, 1.5f);
            float ring = 0.6f * 0.18f;
            rollRate = 14f;
            shielded = true; // the body is the guard the whole way through
            while (t < D) {
                float dt = Time.deltaTime;
                t += dt;
                float go = Mathf.Clamp01(t / 0.18f);
                yaw = Mathf.MoveTowardsAngle(yaw, yawWant, 300f * dt);
                tuck = go;
                crouch = 2.1f * go;
                roll = -side * 26f * go;
                tailCurl = side * 0.9f * go;
                jawWant = 0f;
                if (!rang && t >= ring) {
                    rang = true;
                    Vector3 at = midP + (from - pos).normalized * (1.8f * S) + Vector3.up * (0.8f * S);
                    Fx.Clash(at, -away, true);
                    Fx.Ring(at, Fx.Rot(-away, Vector3.up), 0.5f * S, 6f * S, 0.25f,
                        Pal.A(Color.white, 0.7f), true, true);
                    Fx3D.Sparks(at, -away + Vector3.up, 16, 12f, Color.white, LePal.Keel, 0.06f);
                    ScreenFx.Shake(0.5f + full / maxHp * 7f, 0.35f);
                    if (over) ScreenFx.Hitstop(0.08f, 0.05f);
                }
                if (t > ring) {
                    // The skid eases out toward the full distance. Each frame moves only the
                    // difference from what is already covered, so the total equals the eased
                    // target.
                    float want = skid * Fx.Out((t - ring) / (D - ring));
                    float step = want - moved;
                    moved += step;
                    MoveBy(away * step, true);
                    cut += step;
                    // A new furrow is cut behind the body every 1.8*S travelled.
                    if (cut > 1.8f * S) { cut = 0f; Furrow(OnGround(pos - away * 1.5f * S), away); ScreenFx.Shake(0.35f, 0.1f); }
                    if (UnityEngine.Random.value < 0.7f) Fx3D.DustPuff(OnGround(pos + UnityEngine.Random.insideUnitSphere * 4f * S) + Vector3.up * 0.3f, 2f * S);
                }
                yield return null;
            }
            rollRate = 6f;
            shielded = false;
            if (over) {
                // A hit this heavy knocks it down at the end of the skid.
                IEnumerator down = Down(side);
                while (down.MoveNext()) yield return null;
                yield break;
            }
            // It kept its feet. Settling back takes the body roll out over time.
            for (t = 0f; t < 0.6f;) {
                t += Time.deltaTime;
                float s = 1f - Fx.SS(0f, 1f, t / 0.6f);
                tuck = s;
                crouch = 2.1f * s;
                roll = -side * 26f * s;
                tailCurl = side * 0.9f * s;
                yield return null;
            }
        }
    }
}
