/*
 * Runs a giant fighter's per-frame life: Tick is given a frame time and first waits for the
 * battle, then initialises once, then either plays out death or does health bookkeeping,
 * regeneration, cannon charge, a decision and walking. Think chooses a move and hands it to Run,
 * which sets busy and steps the move as a stack of nested enumerators through Combat.Step until it
 * ends, after which EndMove clears the move flags and schedules the next decision. Damage reaches
 * TakeHit through OnIncomingDamage or through a health-difference fallback in Tick, and can lead
 * to a block, part damage, a stagger or death. Most of these methods share busy, hp, moveSpeed,
 * nextMoveAt and the dying/dead pair.
 */
using UnityEngine;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Order matters here: pre-battle setup returns early, start-of-battle setup runs once, the
        /// death branch skips all combat logic, then come health sync and regen, then decision and
        /// movement, with pose, parts and bars last in every branch after start.
        /// </summary>
        private void Tick(float dt)
        {
            // Removes only this component when the tracked unit is gone, so nothing below touches
            // a missing body.
            if (u == null || u.unit == null) { Object.Destroy(this); return; }
            if (dt <= 0f || root == null) return;

            float now = Time.time;
            // HideHost is retried at most 40 times, one try per 0.25 unscaled seconds, so about
            // ten seconds in all whatever the time scale.
            if (hideTries < 40 && Time.unscaledTime >= hideT)
            { hideT = Time.unscaledTime + 0.25f; hideTries++; HideHost(); }

            // Start when the battle does.
            if (!Game.BattleRunning && !started)
            {
                // Before the battle pos follows u.Center and nav and terrain are reset every
                // frame, so the starting point is wherever the unit stands when the battle begins;
                // lastHealth is kept current so the first fallback damage check counts nothing
                // from before the start.
                Vector3 o = u.Center; pos = o; terrain.Reset(); nav.Reset();
                groundY = Fx.Ground(o + Vector3.up * 2f).y;
                lastHealth = u.Health; UpdatePose(dt); UpdateBars(); return;
            }

            if (!started)
            {
                // Runs once: home is fixed here and the first decision is held back 1.4 seconds.
                started = true;
                home = pos;
                modeSince = now;
                nextMoveAt = now + 1.4f;
                RefreshFoes();
                if (target != null)
                {
                    Vector3 to0 = Foot(target) - pos;
                    // Turns to the first target only when it is more than 1 unit away; yaw is
                    // atan2(x, z) in degrees, so +z is 0 and +x is 90.
                    if (to0.sqrMagnitude > 1f) yaw = Mathf.Atan2(to0.x, to0.z) * Mathf.Rad2Deg;
                }
            }

            // While dying the death animation advances; once dead only pose, parts and bars keep
            // updating.
            if (dead || dying)
            {
                if (dying) DeathTick(dt);
                Guard("orpose", () => UpdatePose(dt));
                Guard("orparts", () => PartsTick(dt));
                Guard("orbars", UpdateBars);
                return;
            }

            if (u.Dead) { BeginDeath(); return; }

            // Damage the body could not route to us.
            if (!Plugin.DamageHooked)
            {
                // Fallback when damage is not routed through OnIncomingDamage: the health lost
                // since last frame counts as a hit with no attacker, which puts it on box 1; drops
                // of 0.5 or less are ignored.
                float got = lastHealth - u.Health;
                if (got > 0.5f) TakeHit(got, null);
            }
            // Stops if the hit just taken put him into dying.
            if (dying) return;

            // Drained: there is nothing left of the body to lose.
            if (Drained && PartsLeft == 0) { BeginDeath(); return; }

            // The body dies through u.Damage; we keep its HP shut.
            float anchor = Mathf.Max(1f, hp);
            // hp is the real pool; u.Health is pinned to max(1, hp) so the body cannot reach zero
            // by itself, and only gaps over 0.5 are rewritten. lastHealth then equals the pinned
            // value, so next frame's difference measures only new damage.
            if (Mathf.Abs(u.Health - anchor) > 0.5f) u.Health = anchor;
            lastHealth = anchor;

            // recent decays by 6% of maxHp per second, and regen is 1.25% of maxHp per second
            // after 4 seconds unhurt, never while drained. With maxHp 1000 that is 12.5 hp per
            // second, and a recent of 120 empties in 2 seconds.
            if (hurtT > 0f) hurtT -= dt;
            recent = Mathf.Max(0f, recent - maxHp * 0.06f * dt);
            if (!Drained && hp < maxHp && now - lastHurtAt > 4f)
                hp = Mathf.Min(maxHp, hp + maxHp * 0.05f * 0.25f * dt);
            // The cannon fills from 0 to 1 over OrCannonCharge seconds, never faster than 4
            // seconds.
            if (Game.BattleRunning)
                cannon = Mathf.Min(1f, cannon + dt / Mathf.Max(4f, Plugin.OrCannonCharge.Value));

            // Foes are refreshed before ShellTick and Think so both see the current target.
            RefreshFoes();
            ShellTick(dt);

            Guard("orult", UltTick);
            // StartCoroutine runs Run up to its first yield at once, and Run sets busy before that
            // yield, so a move started by Think already blocks walking on this same frame.
            if (!busy)
            {
                if (Game.BattleRunning && now >= nextMoveAt) Think();
                if (!busy)
                {
                    if (flying) FlyIdle(dt);
                    else
                    {
                        Walk(dt);
                        // Only the walking branch is passed through Titans.Apart; flying idle is
                        // not.
                        pos = Titans.Apart(u, pos, 3.6f * S, dt);
                    }
                }
            }
            // Pose, parts and bars run whether he is busy, walking or flying.
            Guard("orpose", () => UpdatePose(dt));
            Guard("orparts", () => PartsTick(dt));
            Guard("orbars", UpdateBars);
        }

        /// <summary>
        /// Each step is isolated so one exception does not stop the rest of Tick; WarnOnce reports
        /// per key, and the death and live branches share keys.
        /// </summary>
        private void Guard(string key, System.Action a)
        {
            try { a(); }
            catch (System.Exception e) { Plugin.WarnOnce(key, "Orga error (" + key + "): " + e); }
        }

        /// <summary>
        /// A limb that is cut off and still moving is not a limb; it has become
        /// a ranged problem, and a quick one. He goes and takes it back, but
        /// only when no giant is pressing him.
        /// </summary>
        private Piece DesperateFor()
        {
            // Returns the nearest loose piece to chase, or null when drained, when nothing is
            // loose, or when the conditions below fail.
            if (Drained || pieces.Count == 0) return null;
            // He goes for a limb once he has lost several, or once he is hurt.
            int lost = 0;
            // Six fixed part indices are counted; the hunt is allowed when two or more of them are
            // gone or when hp is at or below 45% of maxHp.
            int[] main = { 2, 4, 5, 10, 11, 12 };
            for (int i = 0; i < main.Length; i++) if (partGone[main[i]]) lost++;
            if (hp > 0.45f * maxHp && lost < 2) return null;
            // Any living giant foe within 15·S stops the hunt entirely.
            if (ThreatNear(15f * S) != null) return null;
            Piece best = null;
            float bd = float.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                Piece p = pieces[i];
                // Only pieces with a transform and state 1 or 2 are candidates; the nearest by
                // Hydra.Flat wins.
                if (p.t == null || p.state < 1 || p.state > 2) continue;
                float d = Hydra.Flat(p.t.position, pos);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Returns the nearest living giant foe strictly closer than within, or null; t0 starts at
        /// within, so farther foes never qualify.
        /// </summary>
        private UnitRef ThreatNear(float within)
        {
            UnitRef t = null; float t0 = within;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f.unit == null || f.Dead || !f.Giant) continue;
                float d = Hydra.Flat(Foot(f), pos);
                if (d < t0) { t0 = d; t = f; }
            }
            return t;
        }

        // ------------------------------------------------------------------
        // movement
        // ------------------------------------------------------------------

        private void Walk(float dt)
        {
            // The pose is reset to standing every frame first, so the lean and crouch set further
            // down apply only while moving.
            Settle();
            Piece want = DesperateFor();
            // With no piece and no target he stops dead: moveSpeed is zeroed without braking.
            if (want == null && (target == null || target.unit == null)) { running = false; moveSpeed = 0f; return; }
            Vector3 tp = want != null ? want.t.position : Foot(target);
            Vector3 to = tp - pos; to.y = 0f;
            float dist = to.magnitude;
            // Reach is 3·S for a piece, 9.5·S for a giant target and 5·S otherwise.
            float reach = want != null ? 3f * S : (target.Giant ? 9.5f : 5f) * S;
            bool advance = dist > reach;

            // While he hunts a lost limb his head follows it.
            headBusy = want != null;
            if (want != null) { headLook = want.t.position; jawWant = 0.3f; }

            // He walks where he means to. Running is for a limb he has lost and
            // is hunting, or for closing a long gap. Ordinary approach is a walk.
            float gateSpeed = gaitMode == 2 ? (ArmOk(0) || ArmOk(1) ? 0.32f : 0.05f)
                            : gaitMode == 1 ? 0.5f : 1f;
            // gateSpeed scales every speed below: gaitMode 2 gives 0.32 with an arm left or 0.05
            // without, gaitMode 1 gives 0.5, otherwise 1.
            float now = Time.time;
            // A run is considered only in gaitMode 0 and only when far, past 18·S for a piece or
            // 34·S otherwise; a check then waits 2.5 seconds and starts a 3 to 6 second run with
            // chance 0.8 or 0.45.
            if (gaitMode == 0 && now >= runCheckAt)
            {
                if (dist > (want != null ? 18f : 34f) * S)
                {
                    runCheckAt = now + 2.5f;
                    if (UnityEngine.Random.value < (want != null ? 0.8f : 0.45f))
                        runUntil = now + UnityEngine.Random.Range(3f, 6f);
                }
            }
            // The run itself is brief, and ends once he is close.
            running = gaitMode == 0 && now < runUntil && dist > 10f * S;
            // Running speed is 12.5·S and walking speed 4.6·S, both before gateSpeed.
            float baseSpd = (running ? 12.5f : 4.6f) * S * gateSpeed;
            // Braking rate; the test below is stopping distance v²/(2a).
            float decelT = 11f * S;
            // Real braking: he plans the stop.
            if (moveSpeed > 5f * S && (dist - reach) < moveSpeed * moveSpeed / (2f * decelT))
            {
                // With S = 1 and moveSpeed 10, stopping distance is 100 / 22 ≈ 4.5, so within
                // about 4.5 of reach the target speed is capped at 2·S and the run ends.
                baseSpd = Mathf.Min(baseSpd, 2f * S);
                running = false;
            }
            if (!advance) baseSpd = 0f;
            // Speed up imperceptibly, stop like a man with both feet planted.
            float accel = (moveSpeed < 4.6f * S ? 9f : 4.2f) * S;
            // Acceleration is 9·S below walking pace and 4.2·S above it, and slowing always uses
            // decelT; from rest to a 4.6·S walk takes about half a second.
            moveSpeed = Mathf.MoveTowards(moveSpeed, baseSpd, (baseSpd > moveSpeed ? accel : decelT) * dt);
            // k never falls below 0.1·S, so steering and the step below always get some speed.
            float k = Mathf.Max(0.1f * S, moveSpeed);

            if (advance)
            {
                // Heading follows the waypoint from nav.Steer, while dist stays the straight
                // distance to the goal.
                Vector3 st = nav.Steer(pos, groundY, tp, reach, S, k);
                to = st - pos; to.y = 0f;
            }
            // Terrain flags come from nav only while advancing and are cleared otherwise.
            terrain.AllowDrop = advance && nav.AllowDrop;
            terrain.Ghost = advance && nav.Ghost;
            terrain.Climb = advance && nav.ClimbNow(terrain.Climbing);

            float tm = to.magnitude;
            if (tm > 0.5f)
            {
                float want2 = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                // Turning is limited to 75 degrees per second.
                yaw = Mathf.MoveTowardsAngle(yaw, want2, 75f * dt);
            }
            if (dist <= reach) { lean = 6f; running = false; SkidStop(dt); return; }
            // When the heading is more than about 72.5 degrees off the way to go (dot below 0.3),
            // he brakes at 16·S per second and turns in place without stepping.
            if (tm > 0.5f && Vector3.Dot(fwd, to / tm) < 0.3f)
            {
                moveSpeed = Mathf.MoveTowards(moveSpeed, 0f, 16f * S * dt);
                nav.Turning(dt); return;
            }

            // 0 at walking pace, 1 at a charge.
            float open = Mathf.Clamp01((moveSpeed - 4.6f * S) / (7.9f * S));
            lean = Mathf.Lerp(7f, 24f, open);
            crouch = Mathf.Lerp(0.15f, 0.55f, open);
            // He runs with his hands closed into fists.
            if (open > 0.3f) for (int wf = 0; wf < 2; wf++) fist[wf] = 1f;
            // bob rises to 1 + 0.2·strideSurge once speed reaches 8·S.
            float bob = 1f + 0.2f * strideSurge * Mathf.Clamp01(moveSpeed / (8f * S));
            Vector3 next = pos + fwd * (k * bob * dt);
            // The spot 2·S beyond the next step must be standable unless terrain is loose; height
            // is kept, and a refusal calls nav.Blocked with no movement.
            if (terrain.Loose || CanStand(next + fwd * (2f * S)))
                pos = new Vector3(next.x, pos.y, next.z);
            else nav.Blocked();
        }

        private void SkidStop(float dt)
        {
            // Below 0.3·S speed snaps to zero.
            if (moveSpeed <= 0.3f * S) { moveSpeed = 0f; return; }
            float was = moveSpeed;
            // Momentum carries him on a little while he brakes.
            moveSpeed = Mathf.MoveTowards(moveSpeed, 0f, 15f * S * dt);
            Vector3 next = pos + fwd * (moveSpeed * dt);
            if (CanStand(next + fwd * (2f * S))) pos = new Vector3(next.x, pos.y, next.z);
            else moveSpeed = 0f;
            // Lean goes from 2 down to −6 as entry speed rises to 10·S; entering at 5·S gives 2 −
            // 4 = −2.
            lean = 2f - 8f * Mathf.Clamp01(was / (10f * S));
            crouch = 0.5f;
            // Above 6·S entry speed, dust has a dt·18 chance per frame, about 18 puffs a second,
            // at a random side 1.7·S out.
            if (was > 6f * S && UnityEngine.Random.value < dt * 18f)
            {
                Vector3 side = OnGround(pos + right * ((UnityEngine.Random.value < 0.5f ? -1.7f : 1.7f) * S));
                Fx3D.DustPuff(side + Vector3.up * 0.3f, 2.2f * S * Titans.Smoke);
                Fx3D.Pebbles(side, fwd + Vector3.up, 3, 6f, 0.25f * S);
            }
        }

        /// <summary>
        /// Back to his standing pose: nearly upright, arms loose, hands half
        /// closed, with a slow jaw-opening now and then while he watches.
        /// </summary>
        private void Settle()
        {
            // Restores standing pose values; Walk calls this each frame before overriding parts of
            // it.
            lean = 6f; crouch = 0.15f; twist = 0f; roll = 0f; tuck = 0f;
            tailStiff = 0f; pitch = 0f;
            // The sine is cut to its positive half and raised to the 6th power, so the jaw stays
            // near 0.1 and briefly opens toward 0.45, about once every 11.4 seconds (2π / 0.55).
            jawWant = 0.1f
                + 0.35f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time * 0.55f + 1.3f)), 6f);
            tailLift = 0f; tailSwing = 0f; roarK = 0f; headReach = 0f;
            for (int i = 0; i < 2; i++) { armW[i] = 0f; fist[i] = 0.6f; }
        }

        // ------------------------------------------------------------------
        // decisions
        // ------------------------------------------------------------------

        private void Think()
        {
            float now = Time.time;
            UnitRef t = target;
            // With no living target the next decision is 0.4 seconds away.
            if (t == null || t.unit == null || t.Dead) { nextMoveAt = now + 0.4f; return; }
            bool titan = IsTitan(t), giant = t.Giant;
            float dist = Hydra.Flat(Foot(t), pos);
            bool near = Reachable(t);
            bool two = ArmOk(0) || ArmOk(1);

            System.Collections.IEnumerator act = null;
            // A missing limb is chased before anything else.
            if (DesperateFor() != null)
            {
                // On his way to it he may stomp a crowd at his feet.
                if (now - lastStomp > 6f && CountIn(pos, 6f * S) >= 3)
                    StartCoroutine(Run(Stomp()));
                else nextMoveAt = now + 0.3f;
                // While a piece is wanted nothing else is chosen and Walk carries him to it; the
                // only exception is a stomp when 3 or more units stand within 6·S and 6 seconds
                // have passed.
                return;
            }

            // ThinkDna has first say; the cannon and the fallback below are tried only if it
            // returned null.
            act = ThinkDna(t, dist);

            // The cannon is his opener and his continuation, not his punctuation.
            if (act == null && cannon >= 1f && dist > 16f * S && dist < 140f * S)
            {
                // The cannon needs full charge, a range of 16·S to 140·S, part 4 present and
                // either a giant target or at least 4 units within 8·S of it.
                bool group = giant || CountIn(Foot(t), 8f * S) >= 4;
                if (group && !partGone[4]) act = ShoulderCannon(t);
            }

            // Each branch is an else-if chain: the first option whose cooldown, range and dice all
            // pass wins, so order is priority and a failed roll falls through to the next.
            if (act == null && giant && near)
            {
                // gap takes off the target's girth beyond 3.2·S; dist 20·S with girth 8·S gives
                // 15.2·S, inside the 16·S bite range.
                float gap = dist - Mathf.Max(0f, KaijuOps.Girth(t) - 3.2f * S);

                // A giant he can reach and has not yet taken from he opens on
                // with his mouth.
                if (DnaOf(t) >= 0 && !mutated[DnaOf(t)] && !partGone[2] && !partGone[3]
                    && gap < 16f * S && now - lastBite > 3.5f && UnityEngine.Random.value < 0.65f)
                    act = Bite(t);

                // It needs both hands up.
                else if (now - lastAbsorb > 32f && dist < 34f * S && dist > 9f * S
                    && !partGone[2] && !partGone[3] && two && Combat.Free(t) && UnityEngine.Random.value < 0.5f)
                    act = Absorb(t);

                // His wrestling move; an sgod target invites it more readily.
                else if (now - lastWrestle > 13f && dist > 14f * S && dist < ((t.sgod != null ? 50f : 45f) * S) && CanWrestle(t)
                    && UnityEngine.Random.value < (t.sgod != null ? 0.7f : 0.6f))
                    act = WrestleClash(t);
                else if (now - lastLeap > 24f && dist > 14f * S && dist < 46f * S && two && LegsLost == 0
                    && UnityEngine.Random.value < 0.5f)
                    act = LeapingSmash(t);
                else if (now - lastBackhand > 20f && dist > 10f * S && dist < 32f * S && two
                    && UnityEngine.Random.value < 0.5f)
                    act = Backhand(t);
                else if (now - lastGrab > 22f && dist < 18f * S && two && Combat.Free(t) && UnityEngine.Random.value < 0.5f)
                    act = Grab(t);
                else if (gap < 12f * S && now >= nextStrikeAt)
                {
                    // One roll decides: bite under 0.55 if its cooldown allows, hammerfist under
                    // 0.75 after 11 seconds, otherwise punch, or bite when no arm is usable.
                    float roll = UnityEngine.Random.value;
                    if (now - lastBite > 4f && !partGone[2] && !partGone[3] && roll < 0.55f)
                        act = Bite(t);
                    else if (now - lastHammer > 11f && two && roll < 0.75f) act = Hammerfist(t);
                    else if (two) act = Punch(t);
                    else act = Bite(t);
                }
            }
            else if (act == null && !giant && near)
            {
                // pile counts units in front of him and pool those around the target's feet; the
                // choices below depend on them.
                int pile = CountIn(pos + fwd * (6f * S), 9f * S);
                int pool = CountIn(Foot(t), 9f * S);

                if (titan && now - lastAbsorb > 30f && dist < 30f * S && !partGone[2] && !partGone[3]
                    && two && UnityEngine.Random.value < 0.4f) act = Absorb(t);
                else if (now - lastLeap > 18f && dist > 14f * S && dist < 40f * S && two && LegsLost == 0
                    && pool >= 5) act = LeapingSmash(t);
                else if (now - lastGrab > 14f && dist < 16f * S && two && pool >= 3) act = Grab(t);
                else if (now - lastBackhand > 15f && dist > 8f * S && dist < 26f * S && two && pool >= 4) act = Backhand(t);
                else if (now - lastSweep > 9f && CountIn(pos - fwd * (6f * S), 9f * S) + pile >= 3
                    && TailOk) act = TailSweep();
                else if (now - lastStomp > 7f && CountIn(pos, 6f * S) >= 2) act = Stomp();
                else if (dist < (titan ? 11f : 8f) * S && now >= nextStrikeAt)
                {
                    // Same pattern as the giant close range, with hammerfist first and needing a
                    // titan or a pool of 3.
                    float roll = UnityEngine.Random.value;
                    if (now - lastHammer > 10f && two && (titan || pool >= 3) && roll < 0.3f) act = Hammerfist(t);
                    else if (now - lastBite > 3f && !partGone[2] && !partGone[3]
                        && roll < 0.6f) act = Bite(t);
                    else if (two) act = Punch(t);
                    else act = Bite(t);
                }
            }

            // Otherwise the next decision is 0.25 seconds away.
            if (act != null) { StartCoroutine(Run(act)); return; }
            nextMoveAt = now + 0.25f;
        }

        // ------------------------------------------------------------------
        // root, boxes, hits
        // ------------------------------------------------------------------

        private void FixedUpdate()
        {
            // Boxes are placed every physics step even before start; the body is pulled only once
            // started and alive.
            if (!inited || u == null || u.unit == null) return;
            if (!dead) PlaceBoxes();
            if (!started || dead || dying || u.rigs == null) return;

            // The goal is just below C when lift exceeds 4·S, otherwise 1.2 above ground and 2.5·S
            // ahead; want is its offset from u.Center.
            Vector3 want = (lift > 4f * S
                ? C - Vector3.up * (0.5f * S)
                : new Vector3(pos.x, groundY + 1.2f, pos.z) + fwd * (2.5f * S)) - u.Center;
            // More than 10 units off (sqrMagnitude 100), the transform jumps and physics syncs so
            // later queries see the move, and no velocity pull follows.
            if (want.sqrMagnitude > 100f)
            {
                u.go.transform.position += want;
                Physics.SyncTransforms();
                want = Vector3.zero;
            }
            // Rigidbody velocity moves 70% toward ten times the offset, capped at 60; 3 units off
            // gives 30.
            Vector3 drag = Vector3.ClampMagnitude(want * 10f, 60f);
            for (int i = 0; i < u.rigs.Length; i++)
            {
                Rigidbody r = u.rigs[i];
                if (r != null && !r.isKinematic)
                    r.velocity = Vector3.Lerp(r.velocity, drag, 0.7f);
            }
            // Held units are carried to the hand each physics step with up to 0.7·S jitter; a
            // giant in the mouth is not carried.
            for (int i = 0; i < handful.Count; i++)
                if (handful[i].unit != null)
                    Hydra.Carry(handful[i], HandPos(handSide) + Random.insideUnitSphere * (0.7f * S));
            if (mouthful != null && mouthful.unit != null && !mouthful.Giant)
                Hydra.Carry(mouthful, Mouth);
        }

        public float OnIncomingDamage(float damage, object[] args)
        {
            // Returns the damage unchanged when takeRaw is set, before init, while dying or dead,
            // or outside battle; otherwise TakeHit handles it and 0 is returned.
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;
            UnitRef src = null;
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                {
                    // If several arguments are units the last one becomes the source.
                    Component c = args[i] as Component;
                    if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c))
                        src = Game.Lookup(c);
                }
            // Damage from himself or a non-enemy is dropped without any effect.
            if (src != null && (src == u || !u.IsEnemyOf(src))) return 0f;
            TakeHit(damage, src);
            return 0f;
        }

        private void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead) return;
            float now = Time.time;
            // He cannot be hurt while invulnerable.
            if (now < invulnUntil) return;

            bool near = attacker != null && attacker.unit != null;
            // A hitPart set within the last 0.25 seconds wins; otherwise the box nearest the
            // attacker's aim, or box 1 with no attacker.
            int box = now - hitPartAt < 0.25f ? hitPart : (near ? NearestBox(Aim(attacker)) : 1);
            Vector3 where = near ? Aim(attacker) : C + fwd * (5f * S);

            // He blocks, one arm, and only at something close: throwing the arm
            // up at everything reads as a giant swatting a bee, so blocking
            // stays rare enough to read as the weapon it is rather than as a habit.
            if (near && !busy && downT <= 0f && now - lastBlock > 3.5f && dmg < 0.06f * maxHp
                && gaitMode < 2 && Hydra.Flat(Foot(attacker), pos) < (attacker.Giant ? 16f : 7f) * S
                && UnityEngine.Random.value < (attacker.Giant ? 0.35f : 0.12f))
            {
                // The arm on the attacker's side is chosen (negative dot with right means arm 0),
                // then the other if it is unusable. The block needs damage under 6% of maxHp,
                // range within 16·S for a giant or 7·S otherwise, 3.5 seconds since the last one
                // and a 35% or 12% roll; it cuts damage to 15% and moves it to box 3 or 4.
                int arm = Vector3.Dot(Foot(attacker) - pos, right) < 0f ? 0 : 1;
                if (!ArmOk(arm)) arm = 1 - arm;
                if (ArmOk(arm))
                {
                    lastBlock = now; dmg *= 0.15f;
                    box = arm == 0 ? 3 : 4;
                    StartCoroutine(Run(Block(attacker, arm)));
                }
            }

            hurtT = 0.2f; lastHurtAt = now;

            // Once drained, hits only hurt parts and hp and recent are left alone.
            if (Drained) { HurtPart(box, dmg, where); CheckDeath(); return; }

            hp -= dmg;
            recent += dmg;
            HurtPart(box, dmg, where);
            if (hp <= 0f) { hp = 0f; Spent(); return; }

            // A stagger needs recent above 12% of maxHp and 5 seconds since the last; with maxHp
            // 1000, 120 damage arriving faster than the decay qualifies, and recent then resets.
            if (!busy && downT <= 0f && recent > 0.12f * maxHp && now - lastStagger > 5f)
            {
                recent = 0f;
                Vector3 away = near ? pos - Foot(attacker) : -fwd;
                StaggerSelf(away);
            }
        }

        /// <summary>
        /// Scans boxes 0 to 9, skipping nulls; returns 1 when none exist.
        /// </summary>
        private int NearestBox(Vector3 at)
        {
            int best = 1; float bd = float.MaxValue;
            for (int i = 0; i < 10; i++)
            {
                if (boxRb[i] == null) continue;
                float d = (boxRb[i].position - at).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        // ------------------------------------------------------------------
        // external events
        // ------------------------------------------------------------------

        internal void Freeze(float seconds)
        {
            // Ignored outside a fight or during the ult; the current move is cut off first.
            if (!Fighting || ultOn) return;
            Interrupt();
            StartCoroutine(Run(FrozenStill(seconds)));
        }

        private System.Collections.IEnumerator FrozenStill(float seconds)
        {
            // downT holds during the wait, and EndMove sets it back to 0 when Run finishes.
            downT = seconds;
            yield return Wait(seconds);
        }

        internal void LoseShare(float frac)
        {
            if (!Fighting) return;
            if (Drained)
            {
                // By the time he is a body, the share comes out of its parts.
                int box = NearestPart(C + Random.onUnitSphere * (6f * S));
                if (box >= 0)
                {
                    partHp[box] -= partMax[box] * Mathf.Clamp01(frac) * 4f;
                    UpdateStage(box);
                    if (partHp[box] <= 0f) Sever(box, (-fwd * 20f + Vector3.up * 12f) * S);
                }
                hurtT = 0.3f;
                return;
            }
            // frac is clamped to 0–1 and taken from current hp; hp never drops below 1 here unless
            // OnLastLegs says he is spent, and half the damage goes to a random part 0 to 9.
            float dmg = Mathf.Clamp01(frac) * hp;
            if (KaijuOps.OnLastLegs(hp, maxHp)) { hp = 0f; hurtT = 0.3f; Spent(); return; }
            hp = Mathf.Max(1f, hp - dmg);
            hurtT = 0.3f;
            HurtPart(UnityEngine.Random.Range(0, 10), dmg * 0.5f, C + fwd * (5f * S));
        }

        internal void Knock(Vector3 away)
        {
            // Mid-swing there is a 55% chance of only a 2.5·S shove and a sag; otherwise the move
            // is interrupted and he goes down, falling back to −fwd when away is nearly zero.
            if (!Combat.MayKnock(u)) return;
            if (!Fighting || downT > 0f) return;
            away.y = 0f;
            // Caught mid-swing and struck is a glancing thing at this size: he
            // staggers off the line. Otherwise it is a real fall.
            if (busy && striking && UnityEngine.Random.value < 0.55f)
            {
                MoveBy((away.sqrMagnitude > 0.0001f ? away.normalized : -fwd) * (2.5f * S), false);
                sagVel -= 2f * S;
                spasmPitch -= 8f;
                return;
            }
            Interrupt();
            lastDown = Time.time;
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd, 2.2f)));
        }

        internal void Pushed(Vector3 delta)
        {
            // Pushes are ignored while flying or outside a fight.
            if (Fighting && !flying) MoveBy(delta, false);
        }

        private void StaggerSelf(Vector3 away)
        {
            // Same guard as Knock; lastStagger feeds the 5 second gap in TakeHit.
            if (!Fighting || downT > 0f) return;
            lastStagger = Time.time;
            Interrupt();
            StartCoroutine(Run(Reel(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd)));
        }

        private void BeginDeath()
        {
            calls.Play(KaijuCue.OrgaDeath, C, 0.1f, 1f);
            if (dying || dead) return;
            // Coroutines stop before flags are set, so Run's cleanup never runs; takeRaw makes
            // OnIncomingDamage pass damage straight through, so the huge hit below reaches the
            // body.
            StopAllCoroutines();
            ReleaseAll(); SetGape(0f, 0f);
            dying = true; deathT = 0f; busy = true; headBusy = false;
            flying = false; takeRaw = true;
            try
            {
                // Health is set to 1 so the 1e6 hit finishes the body.
                if (u != null && u.unit != null && !u.Dead)
                { u.Health = 1f; u.Damage(1e6f, Vector3.down, u); }
            }
            catch (System.Exception e) { Plugin.WarnOnce("ordeath", "Could not finish Orga's host: " + e.Message); }
        }

        private void DeathTick(float dt)
        {
            // Timeline: crouch over 0–1 s, lean over 0.9–2.2 s, pitch over 1.2–2.4 s, jaw closing
            // over 0–2.4 s, and dead after 3 seconds.
            deathT += dt;
            lift = Mathf.MoveTowards(lift, 0f, 20f * S * dt);
            float fade = Fx.SS(0f, 2.4f, deathT);
            crouch = 1.6f * Fx.SS(0f, 1f, deathT);
            lean = Mathf.Lerp(6f, 70f, Fx.SS(0.9f, 2.2f, deathT));
            pitch = Mathf.Lerp(0f, 30f, Fx.SS(1.2f, 2.4f, deathT));
            roll = 0f;
            jawWant = 0.6f * (1f - fade);
            // He reaches for the ground as he goes down.
            for (int i = 0; i < 2; i++)
            {
                armW[i] = 1f;
                armAim[i] = OnGround(pos + fwd * (5f * S) + right * ((i == 0 ? -4f : 4f) * S)) + Vector3.up * (0.6f * S);
            }
            // The moment he hits the ground.
            if (deathT > 2.1f && deathT - dt <= 2.1f)
            {
                Vector3 at = OnGround(pos + fwd * (6f * S));
                Fx3D.DustBlast(at, 7f * S * Titans.Smoke);
                Fx.GroundCrack(at, Vector3.up, 7f * S, false, false, false);
                ScreenFx.Shake(2.4f, 0.6f);
            }
            if (deathT > 3f) { dying = false; dead = true; }
        }

        // ------------------------------------------------------------------
        // coroutine plumbing and maths
        // ------------------------------------------------------------------

        private System.Collections.IEnumerator Run(System.Collections.IEnumerator move)
        {
            // busy is set before the first yield, so the caller sees it at once; moveSpeed drops
            // to zero for the move.
            busy = true;
            moveSpeed = 0f;
            // A routine the move yields (Over, Wait, another move) is stepped in its place until it
            // ends, and then the move goes on.
            var nest = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
            nest.Push(move);
            while (true)
            {
                bool go;
                // Combat.Actor is u only for this step and is restored even after an exception,
                // which ends the move.
                UnitRef prev = Combat.Actor; Combat.Actor = u;
                try { go = !dying && !dead && Combat.Step(nest); }
                catch (System.Exception e)
                { Plugin.WarnOnce("ormove", "Orga move error: " + e); go = false; }
                finally { Combat.Actor = prev; }
                if (!go) break;
                yield return null;
            }
            // Cleanup is skipped once dying or dead, since BeginDeath has done its own.
            if (!dying && !dead) { ReleaseAll(); EndMove(); }
        }

        private void EndMove()
        {
            Combat.EndActor(u);
            busy = false; striking = false; bracing = false; evading = false;
            flying = false; tuck = 0f; tailStiff = 0f; legHold[0] = legHold[1] = false;
            headBusy = false; downT = 0f; tailCurl = 0f; SetGape(0f, 0f); BeamsOff();
            if (!flying) { lift = 0f; Settle(); }
            // The next decision comes 0.35 to 0.8 seconds after any move ends.
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.35f, 0.8f);
            if (ultOn) UltDone();
        }

        private void Interrupt()
        {
            // StopAllCoroutines ends Run before its own cleanup, so the release and EndMove are
            // called here instead.
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            EndMove();
        }

        private System.Collections.IEnumerator Wait(float seconds)
        {
            // Counts scaled frame time, so slow motion lengthens the wait.
            float t = 0f;
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }

        // Eases the pose from where the move left it back to neutral over the given seconds.
        private System.Collections.IEnumerator Recover(float seconds)
        {
            // The starting pose is captured now, and m.Ease eases from these values.
            var m = new EaseMove { owner = this, l0 = lean, c0 = crouch, t0 = twist, r0 = roll, a0 = armW[0], a1 = armW[1] };
            m.easeStep = m.Ease;
            System.Collections.IEnumerator run = Over(seconds, m.easeStep);
            while (run.MoveNext()) yield return null;
        }

        private System.Collections.IEnumerator Over(float seconds, System.Action<float, float> step)
        {
            // step gets progress clamped to 0–1 plus the frame time, ending with a call at 1; with
            // seconds at or below zero it is never called.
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
        /// A point in the model's joint-local space mapped through the head
        /// bone's own frame: converted from the old multipliers, offset from
        /// the head's rest point and re-scaled by the frame's scale.
        /// </summary>
        private Vector3 GapePoint(Vector3 model)
        {
            // The point is converted with GapeFromOld, offset from restHead[3], scaled by S, put
            // through world[3] and placed at joint[3].
            model = GapeFromOld.MultiplyPoint3x4(model);
            return joint[3] + world[3] * ((model - restHead[3]) * S);
        }

        private Vector3 GapeIn
        {
            get
            {
                // Unit direction from the second model point toward the first.
                return (GapePoint(new Vector3(0f, 9.6f, 2.8f)) - GapePoint(new Vector3(0f, 5.2f, 7.6f))).normalized;
            }
        }

        /// <summary>
        /// How far a victim's middle is from its own centre; the jaw carries it
        /// from there to the point of seizure.
        /// </summary>
        private static float VictimRad(UnitRef t)
        {
            // Around the middle the jaw closes on, not the whole body.
            if (t.beast != null) return 2.3f * t.beast.Scale;
            // The first non-null typed component decides, in this fixed order; a beast at Scale 2
            // gives 4.6. Otherwise 0.35 of Hydra.SizeOf, at least 0.5.
            if (t.hydra != null) return 2.6f * t.hydra.Scale;
            if (t.levi != null) return 2.4f * t.levi.Scale;
            if (t.phoenix != null) return 1.7f * t.phoenix.Scale;
            if (t.mech != null) return 2.2f * t.mech.Scale;
            if (t.gigan != null) return 2f * t.gigan.Scale;
            if (t.mothra != null) return 1f * t.mothra.Scale;
            if (t.sgod != null) return 2.3f * t.sgod.Scale;
            if (t.bio != null) return 5.6f * t.bio.Scale;
            return Mathf.Max(0.5f, 0.35f * Hydra.SizeOf(t));
        }

        /// <summary>
        /// How long the victim is along the spine from tail to head, which is
        /// what the jaw is mapped against.
        /// </summary>
        private static float VictimLen(UnitRef t)
        {
            // Same order as VictimRad; the fallback is Hydra.SizeOf, at least 1.
            if (t.beast != null) return 9f * t.beast.Scale;
            if (t.hydra != null) return 8f * t.hydra.Scale;
            if (t.levi != null) return 7f * t.levi.Scale;
            if (t.phoenix != null) return 5f * t.phoenix.Scale;
            if (t.mech != null) return 8f * t.mech.Scale;
            if (t.gigan != null) return 8f * t.gigan.Scale;
            if (t.mothra != null) return 3f * t.mothra.Scale;
            if (t.sgod != null) return 8f * t.sgod.Scale;
            if (t.bio != null) return 12f * t.bio.Scale;
            return Mathf.Max(1f, Hydra.SizeOf(t));
        }

        /// <summary>
        /// How far a victim's body reaches out from its own centre.
        /// </summary>
        private static float Extent(UnitRef t)
        {
            // Same order again; the fallback is 1.2 times Hydra.SizeOf, at least 1.
            if (t.beast != null) return 24f * t.beast.Scale;
            if (t.hydra != null) return 21f * t.hydra.Scale;
            if (t.levi != null) return 17f * t.levi.Scale;
            if (t.phoenix != null) return 17f * t.phoenix.Scale;
            if (t.mech != null) return 15f * t.mech.Scale;
            if (t.gigan != null) return 16f * t.gigan.Scale;
            if (t.mothra != null) return 20f * t.mothra.Scale;
            if (t.sgod != null) return 22f * t.sgod.Scale;
            if (t.bio != null) return 34f * t.bio.Scale;
            return Mathf.Max(1f, Hydra.SizeOf(t) * 1.2f);
        }

        /// <summary>
        /// A fixed model point mapped through GapePoint, so it follows the head bone.
        /// </summary>
        private Vector3 GapeHeart
        {
            get
            {
                // The chest.
                return GapePoint(new Vector3(0f, 7f, 5.3f));
            }
        }
    }
}
