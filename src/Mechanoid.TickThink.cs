using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // Place the standing invisible hitboxes each physics step: head, chest, back vane, hips, the two hip
        // sections, the two shin sections, the two arms and the tail tip. A box whose part is detached is
        // switched off and left where it is.
        private void PlaceBoxes()
        {
            // Body points such as headMid are not valid until the pose has been set once.
            if (boxRoot == null || !poseSet) { return; }
            for (int i = 0; i < BoxN; i++)
            {
                if (boxRb[i] == null) { continue; }
                int part = BoxPart[i];
                // The pack's boxes keep riding the partial pack until the pack is actually discarded.
                bool sep = part == 6 ? false : (part == 0 ? packOff && (!organic[0] || gone[0]) : gone[part]);
                // The flag is only written when it changes.
                if (boxCol[i].enabled == sep) { boxCol[i].enabled = !sep; }                        // boxCol matches boxRb — each box's own collider
                if (sep) { continue; }                                          // a detached part doesn't protect the body behind it
                Vector3 wake;
                if (i == 0) { wake = headMid; }
                else if (i == 1) { wake = chest; }
                else if (i == 2) { wake = torsoT.position + torsoT.rotation * new Vector3(0f, 2.2f * S, -1.2f * S); } // back vane
                else if (i == 3) { wake = hips; }
                else if (i == 4 || i == 5) { wake = Vector3.Lerp(hips + right * ((i == 4 ? -1.05f : 1.05f) * S), footPos[i - 4], 0.45f); } // hip section = low waist/upper leg
                else if (i == 6 || i == 7) { wake = footPos[i - 6] + Vector3.up * (0.5f * S); }    // shin section, just above the foot
                else if (i == 8 || i == 9) { wake = Vector3.Lerp(shoulderPos[i - 8], handPos[i - 8], 0.6f); } // arm section, shoulder→hand
                else { wake = tailPts[7]; }                                                  // tail hitbox follows the tail tip
                // MovePosition lets the physics engine carry the body to the new place within the
                // step.
                boxRb[i].MovePosition(wake);
            }
        }

        // A hard contact from a foe on one of the body's hitboxes records which part was struck and plays a
        // spark burst at the contact point, rate-limited.
        public void NoteHit(int part, Collision c)
        {
            if (dead || c == null) { return; }
            // Only hard contacts count: a relative speed under 4 (squared 16) is ignored, and a
            // sparks point needs at least one contact.
            if (c.relativeVelocity.sqrMagnitude < 16f || c.contactCount == 0) { return; }
            UnitRef hit = Game.UnitOf(c.collider);
            if (hit == null || hit == u || !u.IsEnemyOf(hit)) { return; }
            // The struck part is recorded even when the sparks are throttled. Indices outside 0–7
            // only spark.
            if (part >= 0 && part < 8) { lastPart = part; lastPartT = Time.time; }
            // Sparks play at most once every 0.08 s.
            if (Time.time < boxFxT) { return; }
            boxFxT = Time.time + 0.08f;
            ContactPoint cp = c.GetContact(0);
            Fx3D.Sparks(cp.point, cp.normal, 8, 9f, Color.white, MePal.Hazard, 0.045f);   // impact spark burst at the struck point
        }

        // ---------------------------------------------------------------------------------------- world bars
        // World-space quads above the body, children of the instance root, billboarded at the camera each
        // frame: backing, HP, poise, energy, gun energy, one damage-state bar per part, rage; the ultimate
        // bar stacks below them.
        private void BuildBars()
        {
            // The quad mesh is built once and reused by every bar.
            if (barQuad == null)
            {
                MB mb = new MB();                               // unit quad, scaled per draw; unlit
                int a = mb.V(new Vector3(-0.5f, -0.5f, 0f), Color.white), b = mb.V(new Vector3(0.5f, -0.5f, 0f), Color.white);
                int c = mb.V(new Vector3(0.5f, 0.5f, 0f), Color.white), d = mb.V(new Vector3(-0.5f, 0.5f, 0f), Color.white);
                mb.Quad(a, b, c, d);
                barQuad = mb.ToMesh("tae_me_bar");
            }
            for (int i = 0; i < bars.Length; i++)
            {
                GameObject g = new GameObject("bar");
                g.transform.SetParent(root, false);              // detached: the renderer's root is the instance object
                g.AddComponent<MeshFilter>().sharedMesh = barQuad;
                MeshRenderer r = g.AddComponent<MeshRenderer>();
                r.sharedMaterial = Mats.OverFill;
                // A bar stays hidden until PutBar first places it.
                r.enabled = false;
                bars[i] = r;
            }
        }

        private void PutBar(Renderer r, Transform cam, Vector3 centre, float width, float height, float frac, Color col)
        {
            frac = Mathf.Clamp01(frac);
            Transform t = r.transform;
            // The fill stays left-anchored. With width 4 and frac 0.25 the scale is 1 and the
            // centre shifts left by 4·0.75·0.5 = 1.5, so the left edge stays at −2.
            t.position = centre - cam.right * (width * (1f - frac) * 0.5f);           // left-anchored fill
            t.rotation = cam.rotation;
            // The 0.001 floor keeps an empty bar from having zero scale.
            t.localScale = new Vector3(Mathf.Max(0.001f, width * frac), height, 1f);
            // The colour goes in a property block, so all bars keep the one shared material.
            mpb.SetColor(Mats.ColorId, col);
            r.SetPropertyBlock(mpb);
            if (!r.enabled) { r.enabled = true; }
        }

        private void UpdateBars()
        {
            if (bars[0] == null) { return; }
            Camera cam = ScreenFx.Cam;
            if (cam == null || !Plugin.KaijuBarsOn || dead || mpb == null || EyeCinema.Active)
            {
                for (int i = 0; i < bars.Length; i++) { bars[i].enabled = false; }
                UltBar.Hide(ultBar);
                return;
            }
            Transform t = cam.transform;
            float w = 4.4f * S, h = 0.3f * S;
            float e = hp / maxHp;
            Vector3 o = new Vector3(pos.x, groundY, pos.z) + Vector3.up * (12f * S + airNow);   // above the body at its current height
            // The backing is 5% wider than the bars and 3.6 bar-heights tall, centred just below
            // the HP bar.
            PutBar(bars[0], t, o - t.up * (h * 0.9f), w * 1.05f, h * 3.6f, 1f, Pal.A(Pal.Ink, 0.6f));
            // The bar flashes white while hurt; otherwise it runs from red at empty to green at
            // full.
            PutBar(bars[1], t, o, w, h, e,
                hurtT > 0f ? Color.white : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.35f, 0.9f, 0.4f), e));
            PutBar(bars[2], t, o + t.up * (h * 1.3f), w, h * 0.4f, poise, Pal.A(Color.white, 0.85f));
            PutBar(bars[3], t, o - t.up * (h * 0.95f), w, h * 0.45f, energy / 100f, MePal.Beam);
            // Energy is on a scale of 100 and gun energy on a scale of 75; the gun bar reads empty
            // once the pack is gone.
            PutBar(bars[4], t, o - t.up * (h * 1.6f), w, h * 0.45f, gone[0] ? 0f : (gunEnergy / 75f), MePal.Hazard);
            for (int k = 0; k < 8; k++)                              // one damage-state bar per part
            {
                float f = gone[k] ? 0f : Mathf.Clamp01(partHp[k] / partMax[k]);
                Color c = gone[k] ? new Color(0.2f, 0.03f, 0.03f)
                                  : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(0.8f, 0.85f, 0.88f), f);
                // Eight slots of w/8 are centred at (k−3.5)·w/8, so k=0..7 span the full width,
                // and each bar fills 80% of its slot.
                PutBar(bars[5 + k], t, o - t.up * (h * 2.4f) + t.right * ((k - 3.5f) * w / 8f), w / 8f * 0.8f, h * 0.5f, 1f, c);
            }
            // Berserk pulses the brightness between 0.5 and 1.0. Multiplying a Color also scales
            // its alpha, so alpha is reset after.
            Color rc = berserk ? MePal.RageHot * (0.75f + 0.25f * Mathf.Sin(Time.time * 9f)) : (raging ? MePal.RageHot : MePal.Rage);
            rc.a = 1f;
            PutBar(bars[13], t, o - t.up * (h * 3.05f), w, h * 0.4f, rage / 100f, rc);
            // The ultimate bar is drawn separately (UltBar), stacked just below the rage gauge.
            UltBar.Show(ref ultBar, root, u, t, o - t.up * (h * 3.65f), w, h * 0.4f,
                 Ultimate.HpNear(hp, maxHp), Ultimate.Gate(hp, maxHp, ultUsed) || Ultimate.Answer(u, hp, maxHp, ultUsed), ultUsed);
        }

        // ---------------------------------------------------------------------------------------- helpers
        private static Vector3 Aim(UnitRef o) { return Behemoth.Aim(o); }
        private static Vector3 Foot(UnitRef o) { return Behemoth.Foot(o); }
        /// <summary>
        /// A unit counts as a titan if it is a giant or has a size of 3.5 or more.
        /// </summary>
        private static bool IsTitan(UnitRef o) { return o != null && (o.Giant || Hydra.SizeOf(o) >= 3.5f); }

        private void RefreshFoes()
        {
            // Foes are rebuilt at most every 0.2 s. The target is the nearest by flat distance, or
            // null when no enemy remains.
            if (Time.time < cacheT) { return; }
            cacheT = Time.time + 0.2f;
            foes.Clear();
            List<UnitRef> all = Game.Units;
            float best = float.MaxValue; target = null;
            for (int i = 0; i < all.Count; i++)
            {
                UnitRef o = all[i];
                if (o == null || o == u || o.unit == null || !u.IsEnemyOf(o) || o.Dead) { continue; }
                foes.Add(o);
                float d = Hydra.Flat(Foot(o), pos);
                if (d < best) { best = d; target = o; }
            }
        }

        public void Hurt(UnitRef t, float dmg, Vector3 vel)
        {
            if (t == null || t.unit == null || t.Dead) { return; }
            // With no velocity, the hit direction falls back to straight down.
            Vector3 d = vel.sqrMagnitude > 0.0001f ? vel.normalized : Vector3.down;
            // Negative damage multipliers count as zero. Rage gain is dmg/maxHp·30 capped at 2, so
            // a blow of 5% of maxHp gives 1.5. maxHp is floored at 1 for the divide.
            if (dmg > 0f) { t.Damage(dmg * Mathf.Max(0f, Plugin.MeDamage.Value), d, u); AddRage(Mathf.Min(2f, dmg / Mathf.Max(1f, maxHp) * 30f)); }  // hitting foes feeds his rage
            // Giants are never pushed; others are pushed in proportion to their weight.
            if (vel.sqrMagnitude > 0.0001f && !t.Giant) { t.Push(vel * Hydra.Weight(t)); }
        }

        // A foe within reach of a world-space centre (for melee clashes).
        public UnitRef FoeAt(Vector3 c, float pad, List<UnitRef> skip)
        {
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                if (o.unit == null || o.Dead) { continue; }
                if (skip != null && skip.Contains(o)) { continue; }
                // This returns the first foe in list order within reach, not the nearest; reach
                // grows by 0.45 of the foe's size.
                if ((Aim(o) - c).magnitude < pad + 0.45f * Hydra.SizeOf(o)) { return o; }
            }
            return null;
        }

        // Don't drive off ledges or into deep water (airborne, he can go anywhere).
        private bool CanStand(Vector3 p)
        {
            if (air > S) { return true; }
            return KaijuTerrain.Standable(p, groundY, S);
        }

        // Advance the live base position, with ledge protection.
        private bool MoveBy(Vector3 delta, bool anyDrop = false)
        {
            delta.y = 0f;
            // A near-zero step counts as a success without moving.
            if (delta.sqrMagnitude < 1e-10f) { return true; }
            Vector3 t = pos + delta;
            // The probe looks 2.5·S beyond the step, and a failed probe leaves pos unchanged. The
            // height of pos is never changed here.
            if (!anyDrop && !CanStand(t + delta.normalized * (2.5f * S))) { return false; }   // not going to walk him off a ledge
            pos = new Vector3(t.x, pos.y, t.z);
            return true;
        }

        private void TurnTo(Vector3 at, float rate, float dt)
        {
            Vector3 to = at - pos; to.y = 0f;
            // Within 0.5 units the heading is held, since the angle of a tiny vector would jitter.
            if (to.sqrMagnitude > 0.25f)
            {
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, rate * dt);
            }
        }

        // Count the live, non-titan foes close to a point.
        private int Crowd(Vector3 c, float r)
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                // Titans are left out of crowd counts.
                if (foes[i].unit == null || foes[i].Dead || IsTitan(foes[i])) { continue; }
                if (Hydra.Flat(foes[i].Center, c) < r) { n++; }
            }
            return n;
        }

        private bool Spend(float cost)
        {
            // Energy is never spent in part; too little means nothing is taken.
            if (energy < cost) { return false; }
            energy -= cost; return true;
        }

        private void Update()
        {
            if (!inited) { return; }
            Titans.Viewer = u;
            // Viewer is cleared in finally even when Tick throws. The error is logged once under
            // its key, and Tick runs again next frame.
            try { Tick(Time.deltaTime); }
            catch (Exception e) { Plugin.WarnOnce("metick", "Mechanoid error: " + e); }
            finally { Titans.Viewer = null; }
        }

        // Stand the body up and hold it in place until the battle starts, then run the combat.
        private void Tick(float dt)
        {
            if (u == null || u.unit == null) { UnityEngine.Object.Destroy(this); return; }
            if (dt <= 0f || root == null) { return; }
            // Retry hiding the host body for a while after creation.
            if (hideTries < 40 && Time.unscaledTime >= hideT)
            {
                hideT = Time.unscaledTime + 0.25f;
                hideTries++;
                HideHost();
            }
            if (!Game.BattleRunning && !started)
            {
                Vector3 p = u.Center; pos = p;
                terrain.Reset(); nav.Reset(); groundY = Fx.Ground(p + Vector3.up * 2f).y;
                // Syncing lastHealth before the battle keeps earlier health changes from being
                // read as a hit at the start.
                lastHealth = u.Health;
                UpdatePose(dt);
                UpdateBars();
                return;
            }
            if (!started)
            {
                RegularRoar(u.Center);
                started = true;
                nextMoveAt = Time.time + 1.6f;
                modeSince = Time.time;
                // Gun 0 opens 2.5 s after the start and gun 1 at 3.7 s.
                for (int k = 0; k < 2; k++) { gunReady[k] = Time.time + 2.5f + 1.2f * k; }     // guns open a beat after the fight does
                Say("Let's do this, Kiryu!", 0);
            }
            DebrisTick(dt);                 // body-debris runs in every phase
            PilotTick(dt);
            if (dead || dying) { if (dying) { DeathTick(dt); } UpdatePose(dt); UpdateBars(); return; }   // a dying body keeps settling instead of freezing mid-act
            if (u.Dead) { BeginDeath(); return; }
            if (!Plugin.DamageHooked)
            {
                // Without the damage hook, hits are found by polling the health drop; drops of 0.5
                // or less are ignored.
                float drop = lastHealth - u.Health;
                if (drop > 0.5f) { TakeHit(drop, null); }
            }
            if (dying) { return; }                                      // the health poll may have begun the death
            // When the helper reports hp stuck at nothing, hp is forced to zero so the death below
            // runs.
            if (KaijuOps.StuckAtNothing(ref zeroFor, hp, maxHp, false, dt)) { hp = 0f; }
            if (hp <= 0f) { BeginDeath(); return; }
            // The mech's hp leads; the host's health is pushed to match it when they differ by
            // more than 0.5.
            if (Mathf.Abs(u.Health - hp) > 0.5f) { u.Health = hp; }
            lastHealth = hp;
            if (hurtT > 0f) { hurtT -= dt; }
            // Poise refills at 0.08/s, so from empty it is full in 12.5 s.
            poise = Mathf.Min(1f, poise + 0.08f * dt);
            // Energy refills at 5/s up to 100, taking 20 s from empty; it does not refill while
            // the blades are out.
            if (!bladesOn) { energy = Mathf.Min(100f, energy + 5f * dt); }
            RefreshFoes();
            RageTick(dt);
            if (dying || dead) { return; }                      // RageTick can kill him
            MissilesTick(dt);
            FrostTick(dt);
            BladesTick(dt);
            WreckTick(dt);
            if (downT <= 0f && !gone[0] && !packOff && !cineHeld && !ultOn) { GunsTick(dt); }   // the guns mount on the pack
            UltTick(dt);
            if (!busy)
            {
                if (Game.BattleRunning && Time.time >= nextMoveAt) { Think(); }
                // Think may have started a move, so roaming only happens if he is still free.
                if (!busy)
                {
                    Roam(dt);
                    pos = Titans.Apart(u, pos, 3.2f * S, dt);
                }
            }
            ThrusterAudioTick();
            Jostle();
            UpdatePose(dt);
            UpdateBars();
        }

        private void SetMode(Mode m)
        {
            if (mode == m) { return; }
            mode = m; modeSince = Time.time;
            eyeCol = m == Mode.Close ? MePal.Melee : MePal.Glow;
            Fx.Star(visor, 2.4f * S, m == Mode.Close ? MePal.Hazard : MePal.Beam, 0.2f);
            Fx.Ring(chest, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 5f * S, 0.25f, Pal.A(m == Mode.Close ? MePal.Hazard : MePal.Beam, 0.5f), true, true);
        }

        // ---------------------------------------------------------------------------------------- thinking
        private void Think()
        {
            float now = Time.time;
            UnitRef o = target;
            // With no valid target he looks again in 0.4 s.
            if (o == null || o.unit == null || o.Dead) { nextMoveAt = now + 0.4f; return; }
            bool big = IsTitan(o);
            bool reach = Reachable(o);
            float d = Hydra.Flat(Foot(o), pos);
            int crowd = Crowd(pos, 9f * S);

            System.Collections.IEnumerator pick = null;
            bool small = false;
            // Pack barrage — first thing on the board.
            if (gone[0] && !packOff && !berserk && d < 70f * S && now - modeSince > 0.5f) { pick = LaunchPack(o); }
            bool catchable = o.beast != null && o.beast.ChargingAt(u) && d < 45f * S && AnyArm && LegsLost == 0 && reach;
            if (pick == null && !raging && now - lastWrestle > 6f)
            {
                // A catchable charge skips the 12 s gap and the random roll, but it still needs 6
                // s since the last wrestle and no rage.
                if (catchable || (now - lastWrestle > 12f && big && d > 12f * S && d < (o.sgod != null ? 55f : 45f) * S && CanWrestle(o) && UnityEngine.Random.value < (o.sgod != null ? 0.70f : 0.6f))) { pick = WrestleClash(o); }   // he has arms — he grabs charging or big foes
            }

            if (pick == null && berserk)
            {
                int mob = Crowd(Foot(o), 9f * S);
                if (BlastReady && (big || mob >= 5) && d > 16f * S && d < 95f * S && UnityEngine.Random.value < 0.55f)
                {
                    pick = BerserkBlast(o);
                }
                else
                if (big && now - lastTackle > 18f && d > 9f * S && d < 45f * S && UnityEngine.Random.value < 0.5f)
                {
                    pick = BerserkTackle(o);
                }
                else if (reach && now - lastBCharge > 14f && d > 14f * S && d < 55f * S && UnityEngine.Random.value < 0.6f) { pick = BerserkCharge(o); }
                else if (!big && mob >= 3 && HeadOk && now - lastGather > 12f && d < 30f * S && UnityEngine.Random.value < 0.6f)
                {                                                    // against a pack: pull in what's loose and bite
                    pick = GatherBite(o);
                }
                else if (reach && now - lastRush > 12f && d > 8f * S && d < 30f * S && UnityEngine.Random.value < 0.2f) { pick = RageRush(o, false); }
                else if (reach && now >= nextStrikeAt && d < (o.Giant ? 10.5f : 6.5f) * S)
                {
                    pick = UnityEngine.Random.value < 0.25f && HeadOk ? (System.Collections.IEnumerator)Bite(o) : BerserkCombo(o);
                    small = true;
                }
            }

            if (pick == null && raging)
            {
                // While raging he stays in Close mode, and only basic strikes are chosen, at most
                // one every 0.25 s.
                if (mode != Mode.Close) { SetMode(Mode.Close); }
                if (reach && now >= nextStrikeAt && d < (o.Giant ? 10.5f : 6.5f) * S)
                {                                                    // raging: basic strikes on a short cadence
                    pick = BasicStrike(o, crowd);
                    boosted = true; nextStrikeAt = now + 0.25f;
                }
                if (pick != null) { StartCoroutine(Run(pick)); return; }
                // He thinks again every 0.1 s while raging.
                nextMoveAt = now + 0.1f;                             // between strikes: keep closing and keep the gap short
                return;
            }
            if (pick != null) { bigMove = !small; StartCoroutine(Run(pick)); return; }       // a big move re-thinks once it finishes
            bool wantClose = reach && (berserk || d < 15f * S || crowd >= 2 || energy < 18f);   // only when he can actually get there
            // Mode changes only after 1.5 s in a mode. Going Far needs 30 energy; going Close does
            // not.
            if (pick == null && wantClose != (mode == Mode.Close) && now - modeSince > 1.5f) { if (wantClose || energy >= 30f) { SetMode(wantClose ? Mode.Close : Mode.Energy); } }
            if (pick == null && mode == Mode.Close)
            {
                if (!bladesOn && AnyMechArm && now >= bladesCd && energy >= 35f && d < 10f * S) { pick = BladesOut(); small = true; }   // spinning blades while an arm still serves
                else if (JetsOk && now - lastCharge > 16f && d > 12f * S && d < 48f * S && UnityEngine.Random.value < 0.7f) { pick = PowerCharge(o); }
                else if (TailOk && now - lastGrasp > 18f && d > 7f * S && d < 20f * S && UnityEngine.Random.value < 0.6f) { pick = PrehensileGrasp(o); }
                else if (JetsOk && AnyArm && now - lastThrow > 20f && d < (o.Giant ? 10f : 6f) * S && (big || crowd >= 2) && UnityEngine.Random.value < 0.6f) { pick = SpinningThrow(o); }
                else if (big && AnyArm && LegOk(0) && LegOk(1) && now - lastFeint > 14f && d < (o.Giant ? 11f : 7f) * S && UnityEngine.Random.value < 0.6f) { pick = CombatFeint(o); }
                else if (now >= nextStrikeAt && d < (o.Giant ? 10.5f : 6.5f) * S + (bladesOn ? 2f * S : 0f)) { pick = BasicStrike(o, crowd); small = true; }
            }
            else if (pick == null)
            {
                if (bladesOn && d > 14f * S) { BladesIn(); }   // out of reach — the blades fold away
                bool wire = WiresReady(big);
                // The freezing blast can be used at most twice.
                if (freezeUses < 2 && energy >= 50f && now - lastFreeze > 12f && d < 22f * S && (big || Crowd(Foot(o), 9f * S) >= 5)) { pick = FreezingBlast(o); }
                else if (wire && now - lastWires > 8f && d < 24f * S && d > 5f * S && UnityEngine.Random.value < 0.6f) { pick = GrapplingWires(o); }
                else if (energy >= 17f && now - lastStorm > 7f && d < 62f * S && (HeadOk || AnyArm || CannonsFree)) { pick = WeaponStorm(o); }   // any remaining weapon can join the storm
            }

            if (pick != null)
            {
                bigMove = !small;
                StartCoroutine(Run(pick));                                         // small moves don't re-think on the spot, a big one does
            }
            else { nextMoveAt = now + 0.2f; }
        }

        private void Roam(float dt)
        {
            lean = berserk ? 22f : (raging ? 12f : 0f);
            crouch = berserk ? 0.5f : (raging ? 0.3f : 0f);
            quad = berserk && curSpeed > 11f * S ? 1f : 0f;
            if (target == null || target.unit == null) { curSpeed = Mathf.MoveTowards(curSpeed, 0f, 10f * S * dt); return; }
            Vector3 f = Foot(target); Vector3 to = f - pos; to.y = 0f;
            bool close = mode == Mode.Close;
            float dist = to.magnitude;
            float engage = close ? (target.Giant ? 8f : 4.6f) * S : (target.Giant ? 22f : 17f) * S;
            // Gait scale from the legs he has left: a crutch arm or jets keep a legless mech moving.
            int ll = LegsLost;
            // Gait by legs lost. None gives 1; one gives 0.5 with a crutch arm; two with an arm
            // give 0.55, plus 0.25 with jets. With two lost and no arm it is 0.08 without jets.
            float flight = ll == 0 ? 1f
                          : ll == 1 ? (CrutchArm >= 0 ? 0.5f : 0.3f)
                          : !AnyArm ? (JetsOk ? 0.3f : 0.08f) : 0.55f + (JetsOk ? 0.25f : 0f);
            // He follows a route only when grounded and beyond engage range.
            bool route = dist > engage && air <= S;
            Vector3 step = to;
            // Grounded, he follows the nav route; airborne, he flies the straight line.
            if (route) { step = nav.Steer(pos, groundY, Foot(target), engage, S, 4.2f * S * flight) - pos; step.y = 0f; }
            terrain.AllowDrop = route && nav.AllowDrop; terrain.Ghost = route && nav.Ghost;
            terrain.Climb = route && nav.ClimbNow(terrain.Climbing);
            if (step.magnitude > 0.5f)
            {
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg, (close ? 110f : 75f) * dt);
            }
            // Far away on both legs and not detouring: run; otherwise walk at the gait scale.
            bool far = dist > engage + (curSpeed > 6f * S ? 8f : 16f) * S && ll == 0 && !nav.Detouring;
            float fast = berserk ? 19.5f * S : (raging ? 15f * S : (JetsOk ? 13f : 9f) * S);
            float want = dist <= engage ? 0f : far ? fast : 4.2f * S * flight;
            // Ranged, he backs off inside 45% of engage range; against a giant that is 0.45·22·S =
            // 9.9·S.
            if (!close && dist < engage * 0.45f) { want = -2.6f * S * flight; }   // ranged: back off when too close
            if (route && step.magnitude > 0.5f && Vector3.Dot(fwd, step.normalized) < 0.3f) { want = Mathf.Min(want, 1.6f * S); nav.Turning(dt); }   // slow down while turning onto the route
            // He speeds up at 7·S/s (11 when berserk) and slows at 12·S/s whenever the wanted
            // speed is smaller in magnitude.
            curSpeed = Mathf.MoveTowards(curSpeed, want, (Mathf.Abs(want) > Mathf.Abs(curSpeed) ? (berserk ? 11f : 7f) : 12f) * S * dt);
            if (ll == 2) { jet = JetsOk && Mathf.Abs(curSpeed) > 0.1f ? 0.4f : 0f; }   // the exhaust that's left still answers
            if (berserk && curSpeed > 11f * S)                           // berserk: lurching around the arena, never a plain fast run
            {
                yaw += Mathf.Sin(Time.time * 7.3f) * 30f * dt;
                if (UnityEngine.Random.value < 0.25f) { Ghost(0.22f, Pal.A(MePal.Rage, 0.25f)); }
                if (UnityEngine.Random.value < 0.02f) { spasmRoll = UnityEngine.Random.Range(-10f, 10f); sagVel -= 1.5f * S; }
            }
            // When essentially stopped, no move is tried.
            if (Mathf.Abs(curSpeed) < 0.01f) { return; }
            if (!MoveBy(fwd * (curSpeed * dt), terrain.Loose)) { curSpeed = Mathf.MoveTowards(curSpeed, 0f, 12f * S * dt); if (route) { nav.Blocked(); } }   // blocked while walking: brake and tell the route
        }

        // Nudge small foes from under the body so the machine doesn't read as a beast marching through
        private void Jostle()
        {
            // He shoves at most every 0.12 s, at a fixed strength of 2.5 outward. The 0.05 floor
            // keeps the divide away from zero.
            if (Time.time < shoveT) { return; }
            shoveT = Time.time + 0.12f;
            for (int k = 0; k < foes.Count; k++)
            {
                UnitRef f = foes[k];
                // Giants and carried foes are not shoved.
                if (f.unit == null || f.Giant || carry.Contains(f)) { continue; }
                Vector3 o = f.Center - pos; o.y = 0f;
                float od = o.magnitude;
                if (od < 1.8f * S && od > 0.05f) { f.Push(o / od * 2.5f); }
            }
        }

        private void FixedUpdate()
        {
            if (!inited || u == null || u.unit == null) { return; }
            if (!dead) { PlaceBoxes(); }
            FrostHold();                    // re-pin the freeze after the physics step
            if (!started || dead || dying || u.rigs == null) { return; }
            // Hold the host's rigidbodies with the live mech body.
            Vector3 wantR = (airNow > 3f * S ? hips : new Vector3(pos.x, groundY + 1.2f, pos.z) + fwd * (2.6f * S)) - u.Center;
            // Past 10 units (squared 100) the host is moved outright and SyncTransforms runs, so
            // physics sees the new place this step; the pull is then zeroed.
            if (wantR.sqrMagnitude > 100f) { u.go.transform.position += wantR; Physics.SyncTransforms(); wantR = Vector3.zero; }
            // The pull is ten times the offset, capped at 60. A 2-unit offset gives 20, and each
            // step blends 70% of the way from the current velocity toward it.
            Vector3 vel = Vector3.ClampMagnitude(wantR * 10f, 60f);
            for (int k = 0; k < u.rigs.Length; k++)
            {
                Rigidbody rb = u.rigs[k];
                // Kinematic bodies are skipped, since setting their velocity would not move them.
                if (rb != null && !rb.isKinematic) { rb.velocity = Vector3.Lerp(rb.velocity, vel, 0.7f); }
            }
            // Only as many carried foes as there are carry points are held.
            for (int k = 0; k < carry.Count && k < carryAt.Length; k++)
            {
                if (carry[k].unit != null) { Hydra.Carry(carry[k], carryAt[k]); }
            }
            if (prey != null && prey.unit != null && !prey.Giant) { Hydra.Carry(prey, preyAt); }
        }

        // ---------------------------------------------------------------------------------- partial pack shield
        private bool PackShield => !gone[0] && !packOff && !berserk && partHp[0] > 0.4f * partMax[0];

        private bool Behind(UnitRef a)
        {
            if (a == null || a.unit == null) { return true; }
            Vector3 d = Aim(a) - chest; d.y = 0f;
            // An attacker counts as behind when its flat direction is more than about 78° off
            // forward (dot below 0.2). An attacker at the chest point also counts.
            return d.sqrMagnitude < 1e-4f || Vector3.Dot(d.normalized, fwd) < 0.2f;
        }

        private bool GuardWorth(UnitRef a, float dmg)
        {
            if (!PackShield || Time.time - lastGuard < 11f || a == null || a.unit == null) { return false; }
            // A guard needs a blow over 1.2% of maxHp, a titan striker, or a striker more than
            // 14·S away.
            if (!(dmg > 0.012f * maxHp || IsTitan(a) || Hydra.Flat(Foot(a), pos) > 14f * S)) { return false; }
            // the nearest live part to the striker must be the body, or a part already badly hurt
            Vector3 g = Aim(a);
            // If every non-pack part is gone, near stays 6, which is treated as the body.
            float bd = float.MaxValue; int near = 6;
            for (int p = 0; p < 8; p++)
            {
                if (gone[p] || p == 0) { continue; }
                float dd = (PartPos(p) - g).sqrMagnitude;
                if (dd < bd) { bd = dd; near = p; }
            }
            // Parts 6 and 7 count as the body; any other nearest part must be under half health.
            // The pack itself must stay above 55%.
            return (near == 7 || near == 6 || partHp[near] < 0.5f * partMax[near]) && partHp[0] > 0.55f * partMax[0];
        }

        private void GuardTake(float dmg)
        {
            Vector3 c = PartPos(0);
            AddRage(dmg * 0.3f / Mathf.Max(1f, maxHp) * 100f);
            // The pack takes the full blow, and the body only a scaled share. HitPart can kill
            // him, hence the check after it.
            HitPart(0, dmg);
            if (dying || dead) { return; }
            hp -= dmg * 0.3f; hurtT = 0.15f;
            NoteDamage(dmg * 0.3f);
            Fx3D.Sparks(c, -fwd + Vector3.up, 10, 11f, Color.white, MePal.Hazard, 0.05f);
            Fx.Clash(c, -fwd, dmg > 0.01f * maxHp);
            // The kick is dmg/400 clamped to 0.05–0.6 of S. 100 damage gives 0.25·S; 20 damage
            // gives the 0.05 floor.
            sagVel -= Mathf.Clamp(dmg / 400f, 0.05f, 0.6f) * S;              // the blow kicks the body down a little
            if (hp <= 0f) { hp = 0f; BeginDeath(); }
        }

        // ---------------------------------------------------------------------------------------- one funnel
        //
        // Incoming damage hook. Before the battle runs, before init, while dead or dying, or when raw damage is
        // being taken, the damage passes through unchanged. Otherwise the attacker is resolved from the
        // arguments; damage from the mech itself or from a non-enemy is dropped, everything else is handled by
        // TakeHit, and native damage is always denied.
        public float OnIncomingDamage(float damage, object[] args)
        {
            // In these cases the native damage passes through unchanged.
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) { return damage; }
            UnitRef attacker = null;
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    Component c = args[i] as Component;
                    // If several arguments are units, the last one wins.
                    if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c)) { attacker = Game.Lookup(c); }
                }
            }
            if (attacker != null)
            {
                if (attacker == u || !u.IsEnemyOf(attacker)) { return 0f; }    // teammates / own: damage silenced
            }
            TakeHit(damage, attacker);                                         // attacker may be null
            // Native damage is always denied here; the mech's own hp is lowered through TakeHit.
            return 0f;
        }
    }
}
