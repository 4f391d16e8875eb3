/*
 * Drives a partial MonoBehaviour kaiju each frame and each physics step, with the host unit `u`
 * kept alive underneath it. Update wraps Tick with Titans.Viewer set to this unit. Tick idles
 * before battle, starts the fight once, runs the death fall, syncs `hp` back to the host, then
 * either starts a move through Think or walks or flies, and finally poses, runs effects and places
 * the bars. Moves are IEnumerators run by Run, which holds `busy` until EndMove resets the pose.
 * Damage enters through OnIncomingDamage or a health-delta backup into TakeHit, which may dodge,
 * knock down or call BeginDeath.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>
        /// Moves the hit-box rigidbodies onto the current pose. Boxes that are missing are skipped,
        /// and nothing happens until a pose has been computed.
        /// </summary>
        private void PlaceBoxes()
        {
            if (boxRoot == null || !poseSet) return;
            for (int i = 0; i < BoxN; i++)
            {
                if (boxRb[i] == null) continue;
                Vector3 where;
                // Index layout: for i of 3 to 6, (i-3)%2 alternates elbow and wrist and (i-3)/2
                // picks the wing, so 3 is elbow[0], 4 is wrist[0], 5 is elbow[1] and 6 is
                // wrist[1]. Index 7 sits 3.6 S behind the body centre, and every index above 7
                // sits at the midpoint of the feet.
                if (i == 0) where = headPos + headDir * (1f * S);                     // head
                else if (i == 1) where = C + bodyFwd * (0.9f * S);                    // body
                else if (i == 2) where = C - bodyFwd * (0.9f * S);                    // tail
                else if (i < 7) where = ((i - 3) % 2 == 0) ? elbow[(i - 3) / 2] : wrist[(i - 3) / 2]; // wings x4
                else if (i == 7) where = C - bodyFwd * (3.6f * S);
                else where = (footPos[0] + footPos[1]) * 0.5f;                        // feet
                // MovePosition has the physics engine carry each box to its spot during the step,
                // rather than writing to its transform.
                boxRb[i].MovePosition(where);
            }
        }

        /// <summary>
        /// Called when a hit box touches something. It sparks only for enemy units, and it is
        /// rate-limited by `boxFxT`.
        /// </summary>
        public void NoteHit(int part, Collision c)
        {
            if (dead || c == null || Time.time < boxFxT) return;
            // A squared threshold of 16 means the relative speed must be at least 4 units per
            // second. A collision without contact points gives no spark position, so it is
            // skipped.
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) return;
            UnitRef o = Game.UnitOf(c.collider);
            if (o == null || o == u || !u.IsEnemyOf(o)) return;
            // At most one spark burst is shown every 0.09 seconds.
            boxFxT = Time.time + 0.09f;
            ContactPoint cp = c.GetContact(0);
            Fx3D.Sparks(cp.point, cp.normal, 5, 6f, PhPal.FireCore, PhPal.Fire, 0.045f);
        }
        /// <summary>
        /// The quad mesh is built once and reused for every bar. Three renderers are then made: the
        /// background, the HP fill and the poise bar.
        /// </summary>
        private void BuildBars()
        {
            if (barQuad == null)   // shared quad for the over-head bars
            {
                // This is a unit quad centred on the origin, so the transform scale alone sets the
                // bar's width and height.
                MB q = new MB();
                int a = q.V(new Vector3(-0.5f, -0.5f, 0), Color.white), b = q.V(new Vector3(0.5f, -0.5f, 0), Color.white);
                int c = q.V(new Vector3(0.5f, 0.5f, 0), Color.white), d = q.V(new Vector3(-0.5f, 0.5f, 0), Color.white);
                q.Quad(a, b, c, d);
                barQuad = q.ToMesh("tae_ph_bar");
            }
            barBg = Bar(); barFill = Bar(); barPoise = Bar();
        }
        /// <summary>
        /// Each bar is a child of `root` and starts hidden. PutBar turns it on.
        /// </summary>
        private Renderer Bar()
        {
            GameObject g = new GameObject("bar");
            g.transform.SetParent(root, false);
            g.AddComponent<MeshFilter>().sharedMesh = barQuad;
            Renderer r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = Mats.OverFill;      // over-fill: bars stay visible through the kaiju
            r.enabled = false;
            return r;
        }
        /// <summary>
        /// Places one billboard bar facing the camera. It keeps the left end fixed while the fill
        /// shrinks.
        /// </summary>
        private void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            // The centre shifts left by half of the missing width. Example: width 4 and frac 0.5
            // gives a shift of 1 and a scale of 2, so the bar covers the left half of the full
            // span.
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);          // anchored at the left end
            t.rotation = cam.rotation;
            // The width floor of 0.001 keeps the scale above zero when frac is 0.
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            // One property block is filled and applied per renderer, so the three bars can each
            // get their own colour from the same block.
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled) r.enabled = true;
        }
        /// <summary>
        /// Shows or hides the HP, poise and ultimate bars above the body.
        /// </summary>
        private void UpdateBars()
        {
            if (barBg == null) return;
            Camera cm = ScreenFx.Cam;
            // All bars are hidden when there is no camera, when bars are switched off in the
            // plugin, on death, when there is no property block, or while EyeCinema is active.
            if (cm == null || !Plugin.KaijuBarsOn || dead || mpb == null || EyeCinema.Active)
            {
                barBg.enabled = false; barFill.enabled = false; barPoise.enabled = false;
                UltBar.Hide(ultBar);
                return;
            }
            Transform cam = cm.transform;
            float w = 4f * S, h = 0.3f * S;
            // PutBar clamps this value, so an `hp` above `maxHp` or below zero still draws a valid
            // bar.
            float frac = hp / maxHp;
            Vector3 top = C + Vector3.up * (4.6f * S);
            PutBar(barBg, cam, top, w * 1.05f, h * 1.5f, 1f, Pal.A(Pal.Ink, 0.65f));
            // The fill flashes white while `hurtT` runs. Otherwise it blends from red at zero HP
            // to green at full HP; frac 0.5 gives the midpoint colour.
            PutBar(barFill, cam, top, w, h, frac, hurtT > 0f ? Color.white : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), frac));
            // The poise bar sits 1.3 bar-heights above the HP bar and is 0.4 of its height.
            PutBar(barPoise, cam, top + cam.up * (h * 1.3f), w, h * 0.4f, poise, Pal.A(Color.white, 0.85f));
            // Ultimate bar: the readiness pip, below the HP bar.
            UltBar.Show(ref ultBar, root, u, cam, top - cam.up * (h * 1.1f), w, h * 0.4f,
                Ultimate.HpNear(hp, maxHp), UltGate, ultUsed);
        }

        /// <summary>
        /// Aim and Foot simply forward to Behemoth's versions.
        /// </summary>
        private static Vector3 Aim(UnitRef o) { return Behemoth.Aim(o); }
        private static Vector3 Foot(UnitRef o) { return Behemoth.Foot(o); }

        /// <summary>
        /// Counts a foe as a titan if its Giant flag is set or if Hydra.SizeOf reports 3.5 or more.
        /// </summary>
        private static bool IsTitan(UnitRef o)
        {
            return o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f);
        }

        /// <summary>
        /// Rebuilds the `foes` list and picks the nearest living enemy as `target`, using flat
        /// distance from the foe's foot point to `pos`. It runs at most every 0.2 seconds, so
        /// repeated calls within one frame are cheap.
        /// </summary>
        private void RefreshFoes()
        {
            if (Time.time < cacheT) return;
            cacheT = Time.time + 0.2f;
            foes.Clear();
            List<UnitRef> units = Game.Units;
            float best = float.MaxValue;
            // `target` is cleared before the scan, so it stays null when no enemy is alive.
            target = null;
            for (int i = 0; i < units.Count; i++)
            {
                UnitRef o = units[i];
                if (o == null || o == u || o.unit == null || !u.IsEnemyOf(o) || o.Dead) continue;
                foes.Add(o);
                float d = Hydra.Flat(Foot(o), pos);
                if (d < best) { best = d; target = o; }
            }
        }

        /// <summary>
        /// Applies this kaiju's damage and push to a unit. Damage is scaled by Plugin.PhDamage,
        /// with negative settings treated as zero.
        /// </summary>
        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            if (t == null || t.unit == null || t.Dead) return;
            // A near-zero velocity gives no direction, so the hit points straight down.
            Vector3 dir = vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector3.down;
            if (dmg > 0f) t.Damage(dmg * Mathf.Max(0f, Plugin.PhDamage.Value), dir, u);
            // Giants are never pushed. Other units are pushed by the velocity scaled by
            // Hydra.Weight.
            if (vel.sqrMagnitude > 0.0001f && !t.Giant) t.Push(vel * Hydra.Weight(t));
        }

        /// <summary>
        /// Returns the first cached foe, in list order rather than nearest, whose aim point lies
        /// within `pad` plus 0.45 of its size of `c`. Example: pad 2 with size 4 gives a reach of
        /// 3.8. Units in `skip` are ignored, and null is returned when none match.
        /// </summary>
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead) continue;
                if (skip != null && skip.Contains(o)) continue;
                if ((Aim(o) - c).magnitude < pad + 0.45f * Hydra.SizeOf(o)) return o;
            }
            return null;
        }

        // ------------------------------------------------------------------
        //  Footing.
        // ------------------------------------------------------------------
        private bool CanStand(Vector3 p)
        {
            // Higher than one S above the ground, every spot counts as standable. Below that, the
            // terrain check decides.
            if (alt > S) return true;
            return KaijuTerrain.Standable(p, groundY, S);
        }

        /// <summary>
        /// Counts non-titan living foes whose centre lies within `radius` of `c` on the flat.
        /// </summary>
        private int CountIn(Vector3 c, float radius)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                if (foes[i].unit == null || foes[i].Dead) continue;
                if (IsTitan(foes[i])) continue;    // too big to count as a gathering
                if (Hydra.Flat(foes[i].Center, c) <= radius) n++;
            }
            return n;
        }

        // ------------------------------------------------------------------
        //  Update: body placement and pose.
        // ------------------------------------------------------------------
        private void Update()
        {
            // Until `inited` is set, nothing runs.
            if (!inited) return;
            // Viewer-aware helpers treat us as the viewer; cleared in finally below.
            Titans.Viewer = u;
            // An exception is logged once under the key "phtick". The finally block still clears
            // the viewer, so a throwing frame does not leave it set.
            try { Tick(Time.deltaTime); }
            catch (Exception e) { Plugin.WarnOnce("phtick", "Phoenix error: " + e); }
            finally { Titans.Viewer = null; }
        }

        /// <summary>
        /// The per-frame body. The order of its steps matters: each early return skips everything
        /// after it.
        /// </summary>
        private void Tick(float dt)
        {
            // Once the host unit is gone, this component removes itself.
            if (u == null || u.unit == null) { Destroy(this); return; }
            if (dt <= 0f || root == null) return;

            float now = Time.time;

            // HideHost is retried every 0.25 seconds of unscaled time, up to 40 times, which
            // covers about 10 seconds.
            if (hideTries < 40 && Time.unscaledTime >= hideT)
            {
                hideT = Time.unscaledTime + 0.25f;
                hideTries++;
                HideHost();
            }

            // Before the battle, the body follows the host's centre. It re-samples the ground from
            // 2 units above, resets terrain and navigation, and records health so the backup
            // damage check starts from a clean baseline.
            if (!Game.BattleRunning && !started)
            {
                Vector3 c = u.Center;
                pos = c;
                terrain.Reset();
                nav.Reset();
                groundY = Fx.Ground(c + Vector3.up * 2f).y;
                lastHealth = u.Health;
                Stand();
                UpdatePose(dt);
                UpdateBars();
                return;
            }
            // Runs once, on the first battle frame: it sets `home`, delays the first move by 1.2
            // seconds and faces the nearest foe.
            if (!started)
            {
                started = true;
                home = pos;
                modeSince = now;
                nextMoveAt = now + 1.2f;
                RefreshFoes();
                if (target != null)
                {
                    Vector3 d = Foot(target) - pos;
                    // The turn happens only when the foe is more than 1 unit away. Atan2(x, z)
                    // makes yaw 0 face +z.
                    if (d.sqrMagnitude > 1f) yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                }
            }

            // While dying or dead, only the pose and the bars update.
            if (dead || dying)
            {
                if (dying) DeathTick(dt);
                UpdatePose(dt);
                UpdateBars();
                return;
            }

            // Host killed from outside.
            if (u.Dead) { BeginDeath(); return; }

            // ---- Pain: Harmony lands each hit, the health delta is the backup. ----
            if (!Plugin.DamageHooked)
            {
                // Without the damage hook, any drop of more than 0.5 in host health since the last
                // sync is treated as a hit with no known attacker.
                float d = lastHealth - u.Health;
                if (d > 0.5f) TakeHit(d, null);
            }
            // TakeHit may have called BeginDeath, which sets `dying`.
            if (dying) return;   // the hit just landed was the one that finished it

            // When KaijuOps.StuckAtNothing reports true, `hp` is zeroed and death begins on the
            // next line.
            if (KaijuOps.StuckAtNothing(ref zeroFor, hp, maxHp, false, dt)) hp = 0f;
            if (hp <= 0f) { BeginDeath(); return; }
            // `hp` is the authority, and the host's Health is written back to match it. Setting
            // `lastHealth` to `hp` means the backup check only sees damage that arrives after this
            // sync.
            if (Mathf.Abs(u.Health - hp) > 0.5f) u.Health = hp;
            lastHealth = hp;

            if (hurtT > 0f) hurtT -= dt;
            // Poise refills at 0.07 per second up to 1, so an empty bar takes about 14.3 seconds
            // to fill.
            poise = Mathf.Min(1f, poise + 0.07f * dt);
            RefreshFoes();
            UltTick();
            EvadeTick(dt);

            // StartCoroutine runs Run up to its first yield right away, which sets `busy`. The
            // second check then stops Walk or Fly from running on the same frame a move starts.
            if (!busy)
            {
                if (Game.BattleRunning && now >= nextMoveAt) Think();

                if (!busy)
                {
                    if (aloft) Fly(dt);
                    else
                    {
                        Walk(dt);
                        // Titans.Apart nudges the ground position to keep a 2.6 S spacing from
                        // other units.
                        pos = Titans.Apart(u, pos, 2.6f * S, dt);
                    }
                }
            }

            // The strength is 1 at ground level, 0.5 at 5 S and 0 at 10 S of altitude.
            if (downBeat && alt < 10f * S && !dying) Downdraft(1f - alt / (10f * S));
            UpdatePose(dt);
            VfxTick(dt);
            UpdateBars();
        }

        // A low-flapping phoenix blasts the ground under it.
        private void Downdraft(float k)
        {
            // Runs at most every 0.15 seconds. The blast has a 10 S radius and a force of 3 + 5k.
            if (Time.time < draftT) return;
            draftT = Time.time + 0.15f;
            Vector3 g = OnGround(pos);
            VfxKit.Downwash(g, k, S);
            Fx.Blast(g, 10f * S, 3f + 5f * k);
        }

        /// <summary>
        /// Ground movement. It settles the altitude to standing height, then turns toward the
        /// target and walks toward it until inside the hold distance.
        /// </summary>
        private void Walk(float dt)
        {
            Stand();
            alt = Mathf.MoveTowards(alt, StandH * S, 14f * S * dt);
            bank = 0f;
            airSpeed = 0f;
            if (target == null || target.unit == null) return;

            Vector3 to = Foot(target) - pos;
            to.y = 0f;
            float d = to.magnitude;
            // Giants are held at 8 S and other foes at 5 S.
            float hold = (target.Giant ? 8f : 5f) * S;
            bool open = d > hold;
            if (open)
            {
                // Outside the hold distance, the navigator's steered point replaces the direct
                // line to the foe.
                to = nav.Steer(pos, groundY, Foot(target), hold, S, 4.6f * S) - pos;
                to.y = 0f;
            }
            // The terrain permissions are only granted while closing in. Inside the hold distance
            // they all switch off.
            terrain.AllowDrop = open && nav.AllowDrop;
            terrain.Ghost = open && nav.Ghost;
            terrain.Climb = open && nav.ClimbNow(terrain.Climbing);

            float dist = to.magnitude;
            // The body turns at most 130 degrees per second.
            if (dist > 0.5f)
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 130f * dt);
            if (d <= hold) return;
            // A dot product below 0.2 means the target is more than about 78 degrees off the
            // forward direction. In that case the body turns in place and reports the turn to the
            // navigator instead of stepping.
            if (dist > 0.5f && Vector3.Dot(fwd, to / dist) < 0.2f) { nav.Turning(dt); return; }

            // Walking speed is 4.6 S per second. The footing probe looks 2 S beyond the step, and
            // the height stays as it is.
            Vector3 next = pos + fwd * (4.6f * S * dt);
            if (terrain.Loose || CanStand(next + fwd * (2f * S)))
                pos = new Vector3(next.x, pos.y, next.z);
            else
                nav.Blocked();
        }

        /// <summary>
        /// Flight. The body circles the target, or `home` when there is none, using a yaw that
        /// tracks toward a wanted heading, and it chases an altitude that bobs over time.
        /// </summary>
        private void Fly(float dt)
        {
            Vector3 to = (target != null && target.unit != null ? Foot(target) : home) - pos;
            to.y = 0f;
            // A flying target makes the orbit tighter, the turns sharper, the speed higher, and
            // the altitude follow the target.
            bool close = target != null && Flying(target);
            float d = to.magnitude;
            float orbit = close ? 13f * S : 24f * S;

            Vector3 want;
            // Beyond 1.5 orbits away, the body flies straight in. When almost on top of the point,
            // it keeps its current heading because `to` has no usable direction.
            if (d > orbit * 1.5f || d < 0.1f)
            {
                want = d < 0.1f ? fwd : to / d;
            }
            else
            {
                Vector3 toTgt = to / d;
                Vector3 side = Vector3.Cross(Vector3.up, toTgt) * circle;
                // The pull is signed: farther than the orbit pulls inward, nearer pushes outward.
                // Example: d = 36 S with a 24 S orbit gives a pull of 0.5 added to the tangent.
                float pull = Mathf.Clamp((d - orbit) / orbit, -0.8f, 0.8f);
                want = (side + toTgt * pull).normalized;
            }

            // never glide over ground it cannot stand on
            if (!CanStand(pos + fwd * (14f * S)))
            {
                Vector3 back = home - pos;
                back.y = 0f;
                if (back.sqrMagnitude > 1f) want = back.normalized;
                circle = -circle;
            }

            float wantYaw = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
            // The turn rate is the angle error times a gain, then capped. Example: a 30 degree
            // error when not close gives 66 degrees per second and a bank of 29.7.
            float turn = Mathf.Clamp(Mathf.DeltaAngle(yaw, wantYaw) * (close ? 3.5f : 2.2f), close ? -170f : -95f, close ? 170f : 95f);
            yaw += turn * dt;
            bank = turn * 0.45f;

            // Air speed eases toward 28 S or 19 S, changing by at most 12 S per second each
            // second.
            airSpeed = Mathf.MoveTowards(airSpeed, (close ? 28f : 19f) * S, 12f * S * dt);
            Vector3 moved = pos + fwd * (airSpeed * dt);
            pos = new Vector3(moved.x, pos.y, moved.z);

            // height: near a flying foe it holds above it
            float wantAlt = close
                ? Mathf.Max(8f * S, Aim(target).y - groundY + (4f + 3f * Mathf.Sin(Time.time * 1.3f)) * S)
                : (13f + 1.5f * Mathf.Sin(Time.time * 0.7f)) * S;
            float prevAlt = alt;
            alt = Mathf.MoveTowards(alt, wantAlt, (close ? 12f : 6f) * S * dt);
            // Pitch follows climb rate divided by speed, times 40, clamped to plus or minus 25
            // degrees. The divisors are floored so that a zero `dt` or `airSpeed` cannot blow it
            // up.
            pitch = Mathf.Clamp((alt - prevAlt) / Mathf.Max(0.0001f, dt) / Mathf.Max(1f, airSpeed) * 40f, -25f, 25f);

            // a glide is long wing beats with a short pause between them
            glideT += dt;
            // The glide cycle repeats every 5 seconds. After 2.6 seconds, if the body is within 2
            // S of its wanted altitude, the flaps shrink to a 5 degree amplitude.
            bool holding = glideT > 2.6f && Mathf.Abs(alt - wantAlt) < 2f * S;
            if (glideT > 5f) glideT = 0f;
            wingOpen = 1f;
            flapRate = 0.95f;
            flapAmp = holding ? 5f : 36f;
            wingSweep = 0f;
            tuck = 1f;
            tailLift = 0f;
            tailSpread = 0.3f + Mathf.Abs(bank) / 70f;
        }

        // ------------------------------------------------------------------
        //  The move menu.
        // ------------------------------------------------------------------
        private void Think()
        {
            // Picks one move by priority, based on whether the body is aloft. When nothing is
            // chosen, it tries again shortly.
            float now = Time.time;
            UnitRef r = target;
            // With no living target, it retries in 0.4 seconds.
            if (r == null || r.unit == null || r.Dead) { nextMoveAt = now + 0.4f; return; }

            bool titan = IsTitan(r);
            float d = Hydra.Flat(Foot(r), pos);
            System.Collections.IEnumerator mv = null;

            // A dive the DiveWise check approves takes priority over every other move.
            if (DiveWise(r)) { StartCoroutine(Run(VolcanicDive(r))); return; }

            // Sky duel with a winged foe.
            if (r.mothra != null || r.gigan != null || r.sgod != null || r.dest != null)
            {
                // A sky duel needs 50 seconds since the last one, a range under 80 S, a 25% roll,
                // and SkyDuel.Can to agree.
                if (now - lastSkyDuel > 50f && d < 80f * S && UnityEngine.Random.value < 0.25f
                    && SkyDuel.Can(u, r)) { lastSkyDuel = now; nextMoveAt = now + 0.5f; SkyDuel.Begin(u, r); return; }
            }

            // In the air, the branches below are tried in order and the first one that passes
            // wins. The random rolls mean a later move can still be picked when an earlier one
            // fails its roll.
            if (aloft)
            {
                UnitRef duelH = DuelHydra();
                if (duelH != null) mv = SkyBattle(duelH);
                else if (Flying(r) && now - lastOutfly > 5f && UnityEngine.Random.value < 0.75f) mv = Outfly(r);
                else if (now >= landAt && !Flying(r)) mv = Land(r);
                else if (now - lastRoll > 18f && d > 18f * S && UnityEngine.Random.value < 0.6f) mv = BarrelRoll(r);
                else if (now - lastDive > 22f && UnityEngine.Random.value < 0.6f) mv = Dive(r);
                else if (now - lastGrapple > 24f && UnityEngine.Random.value < 0.6f) mv = Grapple(r);
                else if (now >= nextStrikeAt)
                {
                    float p = UnityEngine.Random.value;
                    // The swoop variant is 0 with 45% odds, 1 with 25% and 2 with 30%.
                    mv = Swoop(r, p < 0.45f ? 0 : (p < 0.7f ? 1 : 2));
                }
            }
            else
            {
                // Titans are left out of this count, so only groups of smaller foes count as a
                // crowd.
                int gathered = CountIn(pos, 12f * S);

                // Takeoff happens when the ground stay has run out or the navigator has been stuck
                // for more than 2 seconds.
                if (now - modeSince > groundStay || nav.StuckFor > 2f) mv = TakeOff();
                else if (now - lastFlip > 14f && d < 13f * S && (titan || gathered >= 3)) mv = FrontFlip(r);
                else if (now - lastGust > 16f && d < 40f * S && Vector3.Angle(Foot(r) - pos, fwd) < 40f) mv = BurningGust(r);
                else if (now >= nextStrikeAt)
                {
                    // Reach to the foe is the whole gate for a direct hit.
                    if (d < (r.Giant ? 11f : 7f) * S && Reachable(r))
                    {
                        // Commit's result is passed on to whichever strike is chosen.
                        float wash = Commit(r);
                        float p = UnityEngine.Random.value;
                        // The odds are 40% peck, 30% talon stomp and 30% wing strike.
                        mv = p < 0.4f ? Peck(r, wash) : (p < 0.7f ? TalonStomp(r, wash) : WingStrike(r, wash));
                    }
                }
            }

            if (mv != null) StartCoroutine(Run(mv));
            else nextMoveAt = now + 0.25f;
        }

        // Physics step: place the hit boxes and pull the host's rigidbodies along with the body.
        private void FixedUpdate()
        {
            // The physics step. It places the hit boxes, then drags the host's rigidbodies along
            // with the drawn body and carries any held units.
            if (!inited || u == null || u.unit == null) return;
            // Boxes are still placed while dying, so the falling body keeps its colliders.
            if (!dead) PlaceBoxes();
            if (!started || dead || dying || u.rigs == null) return;

            // In the air, or above 5 S, the host hangs half an S below the body centre. On the
            // ground, it sits 1.2 above the ground and 2.2 S ahead.
            Vector3 want = (aloft || alt > 5f * S)
                ? C - Vector3.up * (0.5f * S)
                : new Vector3(pos.x, groundY + 1.2f, pos.z) + fwd * (2.2f * S);
            Vector3 delta = want - u.Center;
            // An offset of more than 10 units is closed at once by moving the host transform.
            // Physics.SyncTransforms makes the colliders match before the velocities are set.
            if (delta.sqrMagnitude > 100f)
            {
                u.go.transform.position += delta;
                Physics.SyncTransforms();
                delta = Vector3.zero;
            }

            // The target velocity is ten times the offset, capped at 60, so an offset of 2 asks
            // for 20 units per second. Each non-kinematic body moves 70% of the way toward that
            // velocity every step.
            Vector3 v = Vector3.ClampMagnitude(delta * 10f, 60f);
            for (int i = 0; i < u.rigs.Length; i++)
            {
                Rigidbody rb = u.rigs[i];
                if (rb != null && !rb.isKinematic) rb.velocity = Vector3.Lerp(rb.velocity, v, 0.7f);
            }

            // Each clutched unit is carried to its own talon point. Prey goes to `preyAt` unless
            // it is a giant.
            for (int i = 0; i < clutch.Count; i++)
            {
                if (clutch[i].unit != null) Hydra.Carry(clutch[i], TalonPoint(i));
            }
            if (prey != null && prey.unit != null && !prey.Giant) Hydra.Carry(prey, preyAt);
        }

        /// <summary>
        /// Talon points alternate between the feet by i % 2. Each pair i / 2 hangs 0.35 S lower and
        /// alternates sides. Example: i = 3 is foot 1, hanging 0.95 S down, 0.3 S to the right.
        /// </summary>
        private Vector3 TalonPoint(int i)
        {
            return footPos[i % 2]
                - bodyUp * ((0.6f + 0.35f * (i / 2)) * S)
                + bodyRight * (((i / 2) % 2 == 0 ? -0.3f : 0.3f) * S);
        }

        // ==================================================================
        //  Pain, knockdown, death.
        // ==================================================================
        public float OnIncomingDamage(float damage, object[] args)
        {
            // Damage passes through unchanged when raw damage is allowed, or when not inited,
            // dead, dying, or outside a battle.
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;

            UnitRef from = null;
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                {
                    Component c = args[i] as Component;
                    // The attacker is the argument whose type is Game.tUnit. If several match, the
                    // last one wins.
                    if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c)) from = Game.Lookup(c);
                }
            // Damage from itself or from allies is dropped completely.
            if (from != null && (from == u || !u.IsEnemyOf(from))) return 0f;

            // We take the hit ourselves and cancel the vanilla one.
            TakeHit(damage, from);
            return 0f;
        }

        /// <summary>
        /// Applies one hit to `hp`. A heavy hit from a known kaiju may instead be dodged or woven
        /// around, and hits of more than 20% of max HP knock the body down.
        /// </summary>
        private void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead) return;
            float now = Time.time;
            // Hits during the invulnerability window are ignored completely.
            if (now < invulnUntil) return;

            // During a duel, hits only subtract HP, play the pain cue, flash the bar and can start
            // death. There are no dodges or knockdowns.
            bool withKaiju = attacker != null && attacker.unit != null;

            // DUEL: hits land, no knockdown, weave or state change.
            if (inDuel) { hp -= dmg; if (dmg > 0.003f * maxHp) calls.Play(KaijuCue.RodanPain, C, 3f, 0.85f); hurtT = 0.2f; if (hp <= 0f) { hp = 0f; BeginDeath(); } return; }

            // A hit is heavy if it exceeds 1.2% of max HP or if the attacker is a giant. Example:
            // with a max HP of 1000, anything above 12 counts.
            bool heavy = dmg > 0.012f * maxHp || (withKaiju && attacker.Giant);
            // Dodges are only possible when no move is running and the body is not downed.
            bool free = !busy && downT <= 0f;

            if (free && heavy && withKaiju)
            {
                if (aloft)
                {
                    // In the air: dodge big hits, far likelier against a flier.
                    bool flierFoe = Flying(attacker);
                    // The sonic dodge has a 3.5 second cooldown with 90% odds against a flier, and
                    // 7 seconds with 70% odds otherwise. The hit must be from a giant, exceed 4%
                    // of max HP, or come from a flier.
                    if (now - lastSonic > (flierFoe ? 3.5f : 7f) && (attacker.Giant || dmg > 0.04f * maxHp || flierFoe)
                        && UnityEngine.Random.value < (flierFoe ? 0.9f : 0.7f))
                    { lastSonic = now; StartCoroutine(Run(SonicDodge(Aim(attacker)))); return; }
                    // A weave costs 0.3 poise, has a 1 second cooldown and 50% odds. Returning
                    // here means the hit deals no damage at all.
                    if (poise >= 0.3f && now - lastWeave > 1f && UnityEngine.Random.value < 0.5f)
                    {
                        poise -= 0.3f; lastWeave = now;
                        StartCoroutine(Run(AirWeave(attacker)));
                        return;
                    }
                }
                else
                {
                    // On the ground: hop aside or weave.
                    if (now - lastHop > 6f && UnityEngine.Random.value < 0.5f)
                    { lastHop = now; StartCoroutine(Run(HopDodge(attacker))); return; }
                    if (poise >= 0.3f && now - lastWeave > 1f && UnityEngine.Random.value < 0.5f)
                    {
                        poise -= 0.3f; lastWeave = now;
                        StartCoroutine(Run(Weave(attacker)));
                        return;
                    }
                }
            }

            hp -= dmg;
            // The pain cue only plays for hits above 0.3% of max HP.
            if (dmg > 0.003f * maxHp) calls.Play(KaijuCue.RodanPain, C, 3f, 0.85f);   // sub-threshold hits are skipped, not buffered
            hurtT = 0.2f;

            if (hp <= 0f) { hp = 0f; BeginDeath(); return; }

            if (dmg > 0.2f * maxHp && !crashing)
            {
                Vector3 away = withKaiju ? pos - Foot(attacker) : -fwd;
                Knock(away);
            }
        }

        // Freeze: hold it still on the ground; in the air it is knocked instead.
        internal void Freeze(float seconds, Vector3 away)
        {
            // Freezing does nothing outside a fight or while crashing. In the air, it knocks the
            // body down instead.
            if (!Fighting || crashing) return;
            if (aloft) { Knock(away); return; }
            Interrupt();
            StartCoroutine(Run(FrozenStill(seconds)));
        }
        /// <summary>
        /// Sets `downT` and holds the move slot for the given time. When Run ends, EndMove clears
        /// `downT` again.
        /// </summary>
        private System.Collections.IEnumerator FrozenStill(float seconds)
        {
            downT = seconds;
            System.Collections.IEnumerator wait = Wait(seconds);
            while (wait.MoveNext()) yield return null;
        }

        // Takes a share of the current HP off, or finishes it on its last legs.
        internal void LoseShare(float frac)
        {
            // Outside a fight, this does nothing.
            if (!Fighting) return;
            // Removes a fraction of the current HP, but never below 1, unless KaijuOps.OnLastLegs
            // says to finish it. Example: frac 0.25 at 800 HP leaves 600.
            hp = KaijuOps.OnLastLegs(hp, maxHp) ? 0f : Mathf.Max(1f, hp - Mathf.Clamp01(frac) * hp);
            hurtT = 0.3f;
        }

        // Knock it down, away from the hit.
        internal void Knock(Vector3 away)
        {
            // The gate comes from Combat.MayKnock on the host unit, and the fight and crash checks
            // follow.
            if (!Combat.MayKnock(u)) return;   // a tiny cannot shove a kaiju over
            if (!Fighting || crashing) return;
            away.y = 0f;
            Interrupt();
            // The push is flattened to the ground. A zero direction falls back to straight
            // backward.
            StartCoroutine(Run(Crash(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd, 0f)));
        }

        /// <summary>
        /// Starts the death sequence, and only the first call has any effect. It ends all moves,
        /// releases held units and locks out new actions.
        /// </summary>
        private void BeginDeath()
        {
            if (dying || dead) return;
            StopAllCoroutines();
            ReleaseAll();
            dying = true;
            deathT = 0f;
            busy = true;
            headBusy = false;
            evading = false;
            glow = 0f;
            // After this, OnIncomingDamage lets damage through unchanged, so the kill below
            // reaches the host.
            takeRaw = true;
            try
            {
                // The host is set to 1 health and then dealt a huge hit so that it dies too. Any
                // failure is logged once and death continues.
                if (u != null && u.unit != null && !u.Dead) { u.Health = 1f; u.Damage(1000000f, Vector3.down, u); }
            }
            catch (Exception e) { Plugin.WarnOnce("phdeath", "Could not finish the phoenix's host: " + e.Message); }
        }

        /// <summary>
        /// The fall speed grows with time, (6 + 30 × deathT) S per second, while the body rolls at
        /// 300 degrees per second. On reaching 1.3 S it thuds and lies on its side.
        /// </summary>
        private void DeathTick(float dt)
        {
            deathT += dt;
            float floor = 1.3f * S;

            if (alt > floor)
            {
                alt = Mathf.Max(floor, alt - (6f + 30f * deathT) * S * dt);
                barrel += 300f * dt;
                pitch = -30f;
                wingOpen = 0.5f;
                flapRate = 0f;
                if (alt <= floor) { barrel = 0f; Thud(pos, 2.2f); }
                return;
            }

            limp = 1f;
            flip = 0f;
            pitch = 0f;
            bank = 78f;
            wingOpen = 0.45f;
            flapRate = 0f;
            wingAdd[0] = 30f;
            wingAdd[1] = -20f;
            beakWant = 0.5f;
            aloft = false;
            // The 2.4 seconds are counted from the start of death, including the fall, before the
            // body is marked dead.
            if (deathT > 2.4f) { dying = false; dead = true; }
        }

        // ------------------------------------------------------------------
        //  Coroutine scheduling. Move bodies are plain IEnumerators pumped one
        // step per frame; when a move ends it is cleaned up.
        // ------------------------------------------------------------------
        private System.Collections.IEnumerator Run(System.Collections.IEnumerator move)
        {
            // Runs one move and its nested routines as a stack, one step per frame. Combat.Actor
            // is set to this unit only during each step and then restored.
            busy = true;
            // A move may yield another routine (yield return Over(...)); that one is stepped in
            // its place until it ends, and then the move goes on.
            var stack = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
            stack.Push(move);
            while (true)
            {
                bool more;
                UnitRef prev = Combat.Actor;
                Combat.Actor = u;
                // A thrown exception ends the move early after one warning, and death also stops
                // the move.
                try { more = !dying && !dead && Combat.Step(stack); }
                catch (Exception e) { Plugin.WarnOnce("phmove", "Phoenix move error: " + e); more = false; }
                finally { Combat.Actor = prev; }
                if (!more) break;
                yield return null;
            }
            // On death, BeginDeath has already cleaned up. A move stopped by StopAllCoroutines
            // never reaches this point, so Interrupt does the cleanup itself.
            if (!dying && !dead)
            {
                ReleaseAll();
                EndMove();
            }
        }

        // Back to a flying pose when a move ends aloft; otherwise standing.
        private void EndMove()
        {
            // Frees the move slot and resets the pose additions. The next think is scheduled 0.3
            // to 0.7 seconds later.
            Combat.EndActor(u);
            busy = false;
            crashing = false;
            inDuel = false;
            headBusy = false;
            beakWant = 0f;
            glow = 0f;
            crouch = 0f;
            limp = 0f;
            wingSweep = 0f;
            downT = 0f;

            for (int i = 0; i < 2; i++) { wingAdd[i] = 0f; wingAimW[i] = 0f; footW[i] = 0f; }

            if (aloft)
            {
                wingOpen = 1f;
                flapRate = 0.95f;
                flapAmp = 36f;
                tuck = 1f;
            }
            else
            {
                Stand();
            }

            nextMoveAt = Time.time + UnityEngine.Random.Range(0.3f, 0.7f);
        }

        /// <summary>
        /// Stops every running move at once and then performs the cleanup Run would have done.
        /// </summary>
        private void Interrupt()
        {
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            EndMove();
        }

        // ---- small helpers the move bodies share ----

        private System.Collections.IEnumerator Wait(float seconds)
        {
            // Counts scaled frame time, so a pause holds the wait.
            float t = 0f;
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }

        // Drives `step` from 0..1 over `seconds`.
        private System.Collections.IEnumerator Over(float seconds, Action<float, float> step)
        {
            // The step receives the clamped fraction and the frame time. The final call always
            // gets fraction 1, and a duration of zero or less never calls the step.
            float t = 0f;
            while (t < seconds)
            {
                float dt = Time.deltaTime;
                t += dt;
                step(Mathf.Clamp01(t / seconds), dt);
                yield return null;
            }
        }

        /// <summary>
        /// Builds a position from `pos` on the flat and the altitude above the sampled ground.
        /// </summary>
        private Vector3 Centre { get { return new Vector3(pos.x, groundY + alt, pos.z); } }

        // ------------------------------------------------------------------
        //  Mesh helpers.
        // ------------------------------------------------------------------
        private static Mesh BoneMesh(Color a, Color b)
        {
            // Lofts a three-station shape through Hydra.Loft whose last station is narrower (0.36
            // against 0.5), blending colour from `a` to `b`.
            MB m = new MB();
            Hydra.Loft(m, new float[] { 0f, 0.5f, 1f }, new float[] { 0.5f, 0.5f, 0.36f }, new float[] { 0.5f, 0.5f, 0.36f }, new float[] { 0.5f, 0.5f, 0.36f }, a, a, b, 6);
            return m.ToMesh("tae_ph_bone");
        }

        /// <summary>
        /// Adds a closed pointed spike to the builder under the `at` transform. The tip points
        /// forward and drops 0.45 of the length. The lower faces are darkened to 0.8, and the
        /// transform is reset to identity afterwards.
        /// </summary>
        private static void Hook(MB mb, Matrix4x4 at, float len, float thick, Color col)
        {
            mb.xf = at;
            mb.Begin();
            Vector3 tip = new Vector3(0f, -0.45f * len, len);
            Vector3 l = new Vector3(-thick, 0f, 0f);
            Vector3 r = new Vector3(thick, 0f, 0f);
            Vector3 top = new Vector3(0f, thick * 1.3f, 0.1f * len);
            Vector3 bot = new Vector3(0f, -thick * 0.6f, 0.25f * len);
            mb.TriF(l, top, tip, col);
            mb.TriF(top, r, tip, col);
            mb.TriF(r, bot, tip, MB.Mul(col, 0.8f));
            mb.TriF(bot, l, tip, MB.Mul(col, 0.8f));
            mb.TriF(l, r, top, col);
            mb.TriF(l, bot, r, col);
            mb.End(true);
            mb.xf = Matrix4x4.identity;
        }
    }
}
