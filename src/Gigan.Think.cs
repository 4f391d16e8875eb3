/*
 * Drives the Gigan unit's combat behaviour: Think picks at most one move per call from target
 * distance, target type, per-move cooldown timestamps and random rolls, and each move runs inside
 * Run, which sets busy, steps the move's nested routines through Combat.Step with Combat.Actor set
 * to u, and calls EndMove to reset pose and flags when the move ends. Incoming damage goes from
 * OnIncomingDamage to TakeHit, which can parry, teleport, counter or weave instead of losing hp,
 * and otherwise applies damage, staggers or starts BeginDeath. Outside hooks (Freeze, Knock,
 * StaggerBy, CarryBy, EvadeNow) call Interrupt first, which stops every coroutine and runs the
 * same EndMove reset before starting their own routine. FixedUpdate pulls the host rigidbodies
 * toward the animated position, and the Wait and Over helpers advance by Time.deltaTime, with Over
 * handing a 0–1 progress and the frame delta to a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        /// <summary>
        /// Tests run in a fixed order (headless, saw swap, eye blast, sky duel, then the giant or
        /// non-giant branch), and each later test needs act to still be null, so the first that
        /// passes wins. When no move is chosen, nextMoveAt is pushed a little later so the check
        /// runs again soon.
        /// </summary>
        private void Think()
        {
            float t = Time.time;
            UnitRef vs = target;
            // With no live target, the next check is 0.4 s away.
            if (vs == null || vs.unit == null || vs.Dead) { nextMoveAt = t + 0.4f; return; }
            bool beast = vs.Giant;
            bool titan = IsTitan(vs);
            // d is the flat distance from the target's foot to pos, and every range below is a
            // multiple of S.
            float d = Hydra.Flat(Foot(vs), pos);
            bool reach = Reachable(vs);
            IEnumerator act = null;
            bool clawReady = WeaponOk(0) || WeaponOk(1);
            // While headless with the head piece still present, he only retrieves it (within 9*S)
            // or claws a close target; each path returns, so no other move can start.
            if (Headless && headPiece != null)
            {
                if (Hydra.Flat(HeadAt, pos) < 9f * S) { StartCoroutine(Run(RetrieveHead())); return; }
                if (d < 10f * S && clawReady && t >= nextStrikeAt) { StartCoroutine(Run(ClawSwipes(vs))); return; }
                nextMoveAt = t + 0.3f; return;
            }
            // Swapping to saws needs 25 s since the last swap, both saws intact, an 18% roll and a
            // target beyond 8*S. Swapping back needs 30 s with saws out or both saws gone, and at
            // least one blade left.
            if (sawSkin != null && !sawOut && t - lastSwap > 25f
                && !sawGone[0] && !sawGone[1] && UnityEngine.Random.value < 0.18f && d > 8f * S)
                act = Swap(true);
            else if (sawOut && ((t - sawSince > 30f) || (sawGone[0] && sawGone[1]))
                     && (!bladeGone[0] || !bladeGone[1]))
                act = Swap(false);
            // Eye blast needs a full charge, parts 0 and 1 intact and d between 14*S and 120*S,
            // and either a giant target or at least 4 units within 8*S of the target's foot.
            if (act == null && eyeCharge >= 1f && !partGone[0] && !partGone[1] && d > 14f * S && d < 120f * S
                && (beast || CountIn(Foot(vs), 8f * S) >= 4))
                act = EyeBlast(vs);
            // The sky duel is started directly and not through Run, and it returns after setting a
            // 0.5 s wait and stamping lastSkyDuel for the 50 s cooldown.
            if (act == null && beast
                && (vs.mothra != null || vs.phoenix != null || vs.sgod != null || vs.dest != null)
                && t - lastSkyDuel > 50f && d < 70f * S && UnityEngine.Random.value < 0.25f && SkyDuel.Can(u, vs))
            { lastSkyDuel = t; nextMoveAt = t + 0.5f; SkyDuel.Begin(u, vs); return; }
            // Against giants the options are chained else-ifs, so a failed random roll falls
            // through to the next option. Example: d = 11*S with every cooldown spent: teleport
            // (needs over 12*S) and dash (over 14*S) fail, the cable shredder may pass on its 35%
            // roll, and otherwise the spin (under 16*S) is tried, and so on.
            if (act == null && beast && reach)
            {
                if (t - lastTeleportStrike > 14f && TeleportReady && d > 12f * S && d < 55f * S
                    && UnityEngine.Random.value < 0.30f) act = TeleportStrike(vs);
                else if (t - lastDash > (sawOut ? 22f : 16f) && d > 14f * S && d < 55f * S
                    && UnityEngine.Random.value < 0.40f) act = sawOut ? SawDash(vs) : Dash(vs);
                else if (t - lastCable > 20f && d > 10f * S && d < 34f * S && clawReady
                    && UnityEngine.Random.value < 0.35f) act = CableShredder(vs);
                else if (t - lastSpin > 18f && d < 16f * S && clawReady && UnityEngine.Random.value < 0.35f)
                    act = ScythingSpin(vs);
                else if (t - lastCombo > 16f && d < 12f * S && UnityEngine.Random.value < 0.30f) act = BrutalCombo(vs);
                else if (t - lastGrapple > 22f && d < 18f * S && TailOk && UnityEngine.Random.value < 0.20f && Combat.Free(vs))
                    act = TailGrapple(vs);
                else if (d < 12f * S && t >= nextStrikeAt)
                    act = UnityEngine.Random.value < 0.62f && clawReady ? ClawSwipes(vs) : Kicks(vs);
            }
            else if (act == null && reach)
            {
                // close counts units around the target and crowd counts units around him, so area
                // moves are chosen when many small units gather.
                int close = CountIn(Foot(vs), 9f * S), crowd = CountIn(pos, 7f * S);
                // A dash into a group needs at least 3 units near the target and a 50% roll.
                if (t - lastDash > 12f && d > 10f * S && d < 50f * S && close >= 3 && UnityEngine.Random.value < 0.5f)
                    act = sawOut ? SawDash(vs) : Dash(vs);
                else if (t - lastCable > 14f && d > 6f * S && d < 30f * S && close >= 2 && clawReady
                    && UnityEngine.Random.value < 0.5f) act = CableShredder(vs);
                else if (t - lastSpin > 14f && crowd >= 5 && clawReady) act = ScythingSpin(vs);
                else if (t - lastSweep > 8f && crowd >= 3 && TailOk) act = TailSweep();
                else if (t - lastStomp > 6f && CountIn(pos, 5f * S) >= 2) act = Stomp();
                else if (d < (titan ? 11f : 7f) * S && t >= nextStrikeAt)
                    act = clawReady && UnityEngine.Random.value < 0.7f ? ClawSwipes(vs) : Kicks(vs);
            }
            // Only a chosen move goes through Run. Otherwise he tries again after 0.2 s.
            if (act != null) StartCoroutine(Run(act));
            else nextMoveAt = t + 0.2f;
        }
        /// <summary>
        /// PlaceBoxes runs whenever he is not dead, even before started, while the rigidbody
        /// steering below waits for started and a living, non-dying state.
        /// </summary>
        private void FixedUpdate()
        {
            if (!inited || u == null || u.unit == null) return;
            if (!dead) PlaceBoxes();
            if (!started || dead || dying || u.rigs == null) return;
            // drift is the offset from the host's centre to a point 1.2 above groundY at pos,
            // moved 2*S forward.
            Vector3 drift = new Vector3(pos.x, groundY + 1.2f, pos.z) + fwd * (2f * S) - u.Center;
            // Beyond 10 units (squared 100) the host is moved outright and physics synced, so
            // velocity steering only handles small gaps.
            if (drift.sqrMagnitude > 100f) { u.go.transform.position += drift; Physics.SyncTransforms(); drift = Vector3.zero; }
            // Example: a 3-unit drift asks for speed 30; an 8-unit drift asks for 80, clamped to
            // 60.
            Vector3 want = Vector3.ClampMagnitude(drift * 10f, 60f);
            for (int i = 0; i < u.rigs.Length; i++)
            {
                Rigidbody r = u.rigs[i]; if (r == null || r.isKinematic) continue;
                // Each frame every non-kinematic rig's velocity moves 70% of the way to want.
                r.velocity = Vector3.Lerp(r.velocity, want, 0.7f);
            }
            // reeled and reelAt are paired by index, so each reeled unit is carried to its own
            // anchor.
            for (int i = 0; i < reeled.Count; i++) if (reeled[i].unit != null) Hydra.Carry(reeled[i], reelAt[i]);
        }
        /// <summary>
        /// Returns the damage unchanged only when takeRaw is set, he is not ready, or no battle is
        /// running. In every other case the host takes 0 and the hit goes through TakeHit.
        /// </summary>
        public float OnIncomingDamage(float damage, object[] args)
        {
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;
            UnitRef atk = null;
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                {
                    Component c = args[i] as Component;
                    // The loop does not break, so when several args are units the last one found
                    // becomes the attacker.
                    if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c)) atk = Game.Lookup(c);
                }
            // Hits from himself or from a non-enemy are dropped without effect.
            if (atk != null) { if (atk == u || !u.IsEnemyOf(atk)) return 0f; }
            TakeHit(damage, atk);
            return 0f;
        }

        /// <summary>
        /// Order: invulnerability and hidden checks, hit part choice, parry, the avoidance
        /// reactions, and only then hp loss, the death check and a possible stagger. Each avoidance
        /// path returns before any hp is lost.
        /// </summary>
        private void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead) return;
            float t = Time.time;
            if (t < invulnUntil || hidden) return;
            bool from = attacker != null && attacker.unit != null;
            // A part chosen within the last 0.25 s (hitPart at hitPartAt) is reused; otherwise the
            // box nearest the attacker's aim point is used, or part 1 when there is no attacker.
            int part = t - hitPartAt < 0.25f ? hitPart : from ? NearestBox(Aim(attacker)) : 1;
            Vector3 at = from ? Aim(attacker) : C + fwd * (5f * S);
            // Counts as adjacent within 16*S of a giant, or within 6*S of any other unit.
            bool adjacent = from && Hydra.Flat(Foot(attacker), pos) < (attacker.Giant ? 16f : 6f) * S;
            if (adjacent && striking && t < parryUntil && (WeaponOk(0) || WeaponOk(1)))
            { Parry(attacker, at); return; }
            // free is also true while busy, as long as the current move holds, carries or reels
            // nothing and is not a cinematic, retrieve or assemble.
            bool free = !busy || (!carried && held == null && reeled.Count == 0 && !cineHeld && !retrieving && !assembling);
            if (adjacent && free && downT <= 0f)
            {
                // Example with maxHp 10000: a 200-damage hit from a giant passes the 1.2% bar
                // (120), while the same hit from a small unit misses the 2.5% bar (250). When it
                // passes and the 75% roll succeeds, he teleports away and takes no damage.
                if ((dmg > 0.025f * maxHp || (attacker.Giant && dmg > 0.012f * maxHp)) && TeleportReady && UnityEngine.Random.value < 0.75f)
                { Interrupt(); StartCoroutine(Run(TeleportAway(attacker))); return; }
                // Counters and tail grapples are only tried when he is idle and the attacker is a
                // giant.
                if (!busy && attacker.Giant)
                {
                    if (t - lastCounter > 9f && (WeaponOk(0) || WeaponOk(1)) && UnityEngine.Random.value < 0.40f)
                    { StartCoroutine(Run(Counter(attacker))); return; }
                    if (t - lastGrapple > 20f && TailOk && UnityEngine.Random.value < 0.12f && Combat.Free(attacker))
                    { StartCoroutine(Run(TailGrapple(attacker))); return; }
                }
                // Weaving, on a 1.4 s cooldown, is also tried against small units but at a lower
                // chance (20% against 45%).
                if (!busy && t - lastWeave > 1.4f && UnityEngine.Random.value < (attacker.Giant ? 0.45f : 0.20f))
                { StartCoroutine(Run(Weave(attacker))); return; }
            }
            // recent gathers raw damage for the stagger test, and PartFactor only scales the hp
            // loss.
            hp -= dmg * PartFactor(part);
            hurtT = 0.2f; recent += dmg; lastHurtAt = t;
            HurtPart(part, dmg, at);
            if (hp <= 0f) { hp = 0f; BeginDeath(); return; }
            // A stagger needs more than 12% of maxHp of recent damage and 5 s since the last
            // stagger. recent is cleared only here, so damage keeps adding up between staggers.
            if (!busy && downT <= 0f && recent > 0.12f * maxHp && t - lastStagger > 5f)
            {
                recent = 0f;
                // He reels away from the attacker's foot, or backward when there is no attacker.
                StaggerSelf(from ? pos - Foot(attacker) : -fwd);
            }
        }
        /// <summary>
        /// Scans the 9 boxes by squared distance and skips null ones. If every box is null, part 1
        /// is returned.
        /// </summary>
        private int NearestBox(Vector3 at)
        {
            int idx = 1; float best = float.MaxValue;
            for (int i = 0; i < 9; i++)
            {
                if (boxRb[i] == null) continue;
                float dd = (boxRb[i].position - at).sqrMagnitude;
                if (dd < best) { best = dd; idx = i; }
            }
            return idx;
        }
        /// <summary>
        /// No effect during the ult or when not fighting. downT stays at the given time until the
        /// FrozenStill run ends and EndMove clears it.
        /// </summary>
        internal void Freeze(float seconds)
        {
            if (!Fighting || ultOn) return;
            Interrupt();
            StartCoroutine(Run(FrozenStill(seconds)));
        }
        private IEnumerator FrozenStill(float seconds)
        {
            downT = seconds;
            for (IEnumerator w = Wait(seconds); w.MoveNext();) yield return null;
        }
        /// <summary>
        /// Removes frac (clamped 0–1) of the current hp but never drops below 1, except when
        /// OnLastLegs holds, which sets hp to 0. Example: hp 800 and frac 0.25 gives 600.
        /// </summary>
        internal void LoseShare(float frac)
        {
            if (!Fighting) return;
            float take = Mathf.Clamp01(frac) * hp;
            if (KaijuOps.OnLastLegs(hp, maxHp)) hp = 0f; else hp = Mathf.Max(1f, hp - take);
            hurtT = 0.3f;
        }
        internal void Knock(Vector3 away)
        {
            if (!Combat.MayKnock(u)) return;
            if (!Fighting || downT > 0f || hidden) return;
            // The push is made horizontal. A near-zero vector falls back to backward, and the
            // knockdown lasts 1.6 s.
            away.y = 0f; Interrupt();
            StartCoroutine(Run(Down(away.sqrMagnitude > 0.0001f ? away.normalized : -fwd, 1.6f)));
        }
        /// <summary>
        /// Unlike StaggerSelf on its own, this first asks Combat.MayKnock whether the host can be
        /// moved.
        /// </summary>
        internal void StaggerBy(Vector3 away)
        {
            if (!Combat.MayKnock(u)) return;
            if (!Fighting || downT > 0f) return;
            StaggerSelf(away);
        }
        private void StaggerSelf(Vector3 away)
        {
            if (!Fighting || downT > 0f) return;
            // lastStagger feeds TakeHit's 5 s gap between staggers.
            lastStagger = Time.time;
            Interrupt();
            StartCoroutine(Run(Reel(away.sqrMagnitude > 0.0001f ? Flat(away) : -fwd)));
        }
        internal void Pushed(Vector3 delta)
        {
            if (Fighting && !hidden) MoveBy(delta, false);
        }
        /// <summary>
        /// Returns true only when the carry is accepted. It binds the host to Combat with
        /// Kind.Seize, and carried stays true while CarryPose keeps refreshing carriedAt.
        /// </summary>
        internal bool CarryBy()
        {
            if (!Fighting || carried || hidden) return false;
            if (!Combat.May(u)) return false;
            Interrupt();
            carried = true;
            carriedAt = Time.time;
            StartCoroutine(Run(CarriedOn()));
            Combat.Bind(u, Combat.Kind.Seize);
            return true;
        }
        private IEnumerator CarriedOn()
        {
            // The carried pose is reapplied every frame and ends after 1 s with no CarryPose call,
            // or when CarryEnd clears carried.
            while (carried && Fighting && Time.time - carriedAt < 1f)
            {
                headBusy = true;
                for (int i = 0; i < 2; i++)
                {
                    armW[i] = 0.7f;
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -3f : 3f) + Vector3.up * 0.5f) * S;
                }
                sailWant = 0.6f;
                jawWant = 0.5f;
                yield return null;
            }
            carried = false;
        }
        /// <summary>
        /// Follows the carrier horizontally. lift is the height above groundY beyond 7.5*S, never
        /// negative, and roll and pitch are clamped to ±90 and ±70 degrees.
        /// </summary>
        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg)
        {
            if (!carried) return;
            carriedAt = Time.time;
            terrain.Ghost = true;
            terrain.AllowDrop = true;
            pos = new Vector3(at.x, pos.y, at.z);
            lift = Mathf.Max(0f, at.y - groundY - 7.5f * S);
            roll = Mathf.Clamp(rollDeg, -90f, 90f);
            pitch = Mathf.Clamp(flipDeg, -70f, 70f);
        }
        /// <summary>
        /// Restores terrain and tilt. When down is set, Knock throws him along vel, or backward if
        /// vel is near zero.
        /// </summary>
        internal void CarryEnd(Vector3 vel, bool down)
        {
            if (!carried) return;
            carried = false;
            terrain.Reset();
            lift = 0f;
            roll = 0f;
            pitch = 0f;
            if (down && Fighting) Knock(vel.sqrMagnitude > 0.0001f ? vel : -fwd);
        }
        public bool Evading { get { return evading; } }
        public Vector3 Decoy { get { return decoy; } }
        /// <summary>
        /// Only the time is kept: AfterBeamBlink holds its pose while a beam call came in the last
        /// 0.5 s.
        /// </summary>
        public void BeamOn(Vector3 from, Color col) { lastBeamOn = Time.time; }
        private bool TeleportReady
        {
            // The cooldown is at least 2 s, whatever the configured value.
            get { return Time.time - lastTeleport >= Mathf.Max(2f, Plugin.GiTeleportCooldown.Value); }
        }
        internal void BeamWarning(UnitRef attacker, Vector3 from)
        {
            if (!Fighting) return;
            beamFrom = attacker;
            // EvadeNow uses this attacker only if the warning is under 8 s old, and falls back to
            // the current target otherwise.
            beamWarnAt = Time.time;
        }
        /// <summary>
        /// Returns true if already evading. During the ult it only moves decoy to C and does not
        /// blink. It refuses when he is down, hidden, carried, in a cinematic, waiting on teleport,
        /// or busy holding or reeling someone.
        /// </summary>
        internal bool EvadeNow()
        {
            if (evading) return true;
            if (ultOn && Fighting) { decoy = C; return true; }
            if (!Fighting || downT > 0f || hidden || carried || cineHeld || !TeleportReady) return false;
            if (busy && (held != null || reeled.Count > 0)) return false;
            UnitRef from = beamFrom != null && Time.time - beamWarnAt < 8f ? beamFrom : target;
            Interrupt();
            decoy = C;
            Vector3 sor = from != null && from.unit != null ? Foot(from) : pos + fwd * (20f * S);
            Vector3 away = Flat(pos - sor);
            Vector3 side = Vector3.Cross(Vector3.up, away) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // away points from the beam source to him, so side*1.2 - away*0.5 aims mostly sideways
            // and partly back toward the source, 20 to 28 *S out. The decoy stays at the old C.
            Vector3 spot = FindSpot(pos, (side * 1.2f - away * 0.5f).normalized, UnityEngine.Random.Range(20f, 28f) * S);
            Blink(spot);
            evading = true;
            lastBeamOn = Time.time;
            StartCoroutine(Run(AfterBeamBlink(from)));
            return true;
        }
        /// <summary>
        /// He stays hidden for 0.12 s, turns to face the shooter, and holds a laughing crouch while
        /// beam calls keep arriving, for at most 6 s. After that there is a 50% chance to answer a
        /// reachable shooter within 60*S.
        /// </summary>
        private IEnumerator AfterBeamBlink(UnitRef by)
        {
            evading = true;
            Show(false);
            for (IEnumerator w = Wait(0.12f); w.MoveNext();) yield return null;
            Show(true);
            if (by != null && by.unit != null)
                yaw = Mathf.Atan2(Foot(by).x - pos.x, Foot(by).z - pos.z) * Mathf.Rad2Deg;
            Fold(C, false);
            crouch = 0.5f;
            float t0 = Time.time;
            while (Time.time - lastBeamOn < 0.5f && Time.time - t0 < 6f)
            {
                evading = true; headBusy = true; headLook = decoy; headTilt = 14f; laughK = 0.4f; crouch = 0.2f;
                for (int i = 0; i < 2; i++)
                { armAim[i] = Shoulder(i) + (fwd * 0.6f - Vector3.up * 3.6f + right * (i == 0 ? -1.4f : 1.4f)) * S; armW[i] = 0.5f; }
                yield return null;
            }
            evading = false; laughK = 0f;
            if (by != null && by.unit != null && !by.Dead && UnityEngine.Random.value < 0.5f
                && Hydra.Flat(Foot(by), pos) < 60f * S && Reachable(by))
            {
                if (TeleportReady && UnityEngine.Random.value < 0.5f)
                    for (IEnumerator w = TeleportStrike(by); w.MoveNext();) yield return w.Current;
                else
                    for (IEnumerator w = Laugh(0.8f, Aim(by)); w.MoveNext();) yield return null;
            }
        }
        private void BeginDeath()
        {
            calls.Play(KaijuCue.GiganPain, C, 0.1f, 1f);
            calls.Play(KaijuCue.GiganRoar, C, 0.1f, 0.9f);
            // The cues play before this guard, so repeat calls still sound. Everything after runs
            // once.
            if (dying || dead) return;
            StopAllCoroutines();
            ReleaseAll();
            SwapCleanup();
            DropHeadIfHeld();
            dying = true;
            deathT = 0f;
            busy = true;
            headBusy = false;
            // takeRaw makes OnIncomingDamage pass damage straight through, so the large hit below
            // can kill the host.
            takeRaw = true;
            if (hidden) Show(true);
            try
            {
                // Health is set to 1 first so the single Damage call finishes the host unit. A
                // failure is logged once under its key.
                if (u != null && u.unit != null && !u.Dead) { u.Health = 1f; u.Damage(1000000f, Vector3.down, u); }
            }
            catch (Exception e) { Plugin.WarnOnce("gideath", "Could not finish Gigan's host: " + e.Message); }
        }
        /// <summary>
        /// deathT drives separate windows: crouch over 0–1 s, lean 0.8–2 s and pitch 1.1–2.1 s.
        /// </summary>
        private void DeathTick(float dt)
        {
            deathT += dt;
            crouch = Mathf.Lerp(0.1f, 0.8f, Fx.SS(0f, 1f, deathT));
            lean = Mathf.Lerp(3f, -60f, Fx.SS(0.8f, 2f, deathT));
            pitch = Mathf.Lerp(0f, -55f, Fx.SS(1.1f, 2.1f, deathT));
            jawWant = 0.6f;
            sailWant = 0f;
            for (int i = 0; i < 2; i++)
            { armW[i] = 0.8f; armAim[i] = Shoulder(i) + (right * (i == 0 ? -3.5f : 3.5f) + Vector3.up * 1f) * S; }
            // The chance per tick is dt*12, so about 12 sparks a second (dt 0.02 gives a 24%
            // chance).
            if (UnityEngine.Random.value < dt * 12f)
                Fx3D.Sparks(C + UnityEngine.Random.insideUnitSphere * (2f * S), UnityEngine.Random.onUnitSphere, 4, 8f, Color.white, GiPal.CrimsonHot, 0.04f);
            if (!partGone[0]) skin.TintGroup(105, new Color(0.6f, 0.3f, 0.3f),
                GiPal.Crimson * (UnityEngine.Random.value < 0.5f ? 0f : 1.5f) * (1f - Fx.SS(1f, 2f, deathT)));
            // True only on the single tick where deathT crosses 2.05, so the landing effects fire
            // once.
            if (deathT > 2.05f && deathT - dt <= 2.05f)
            {
                Vector3 feetP = OnGround(pos - fwd * (6f * S));
                Fx3D.DustBlast(feetP, 6f * S * Titans.Smoke);
                Fx.GroundCrack(feetP, Vector3.up, 6f * S, false, false, false);
                ScreenFx.Shake(2f, 0.5f);
            }
            // After 3 s of dying he is marked dead.
            if (deathT > 3f) { dying = false; dead = true; }
        }
        /// <summary>
        /// Sets busy for the whole move. Combat.Actor is u only while a step runs and is restored
        /// afterwards, even on error. An exception is logged once and ends the move.
        /// </summary>
        private IEnumerator Run(IEnumerator move)
        {
            busy = true;
            // A routine the move yields (Over, Wait, another move) is stepped in its place until it
            // ends, and then the move goes on.
            var nest = new Stack<IEnumerator>();
            nest.Push(move);
            while (true)
            {
                bool step;
                UnitRef prev = Combat.Actor;
                Combat.Actor = u;
                try { step = !dying && !dead && Combat.Step(nest); }
                catch (Exception e) { Plugin.WarnOnce("gimove", "Gigan move error: " + e); step = false; }
                finally { Combat.Actor = prev; }
                if (!step) break;
                yield return null;
            }
            // When dying or dead, the release and reset are skipped, because BeginDeath has
            // already cleaned up and busy must stay set.
            if (!dying && !dead)
            {
                ReleaseAll();
                EndMove();
            }
        }
        /// <summary>
        /// Clears every per-move flag and pose offset (lift is kept during an airborne ult) and
        /// sets a random 0.25–0.6 s pause before Think picks again.
        /// </summary>
        private void EndMove()
        {
            Combat.EndActor(u);
            SwapCleanup();
            DropHeadIfHeld();
            retrieving = false;
            busy = false;
            striking = false;
            dashing = false;
            evading = false;
            buzzOn = false;
            downT = 0f;
            tailGripK = 0f;
            if (hidden) Show(true);
            if (!ultAir) lift = 0f;
            pitch = 0f;
            Settle();
            if (ultOn) UltDone();
            StopTrails();
            CablesOff();
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.25f, 0.6f);
        }
        private void Interrupt()
        {
            // Stopping coroutines kills the running Run before it can clean up, so the release and
            // EndMove are done here instead. Callers then start their own Run.
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            EndMove();
        }
        /// <summary>He rocks back and cackles at what he looks at, the pose fading in and out.</summary>
        private IEnumerator Laugh(float seconds, Vector3 at)
        {
            calls.Play(KaijuCue.GiganGrunt, C, 1f, 0.9f);
            headBusy = true;
            for (IEnumerator e = Over(seconds, (q, h) =>
            {
                TurnTo(at, 120f, h);
                // k is zero at both ends of q, so the laugh pose fades in and out.
                float k = Fx.SS(0f, 0.15f, q) * (1f - Fx.SS(0.85f, 1f, q));
                laughK = k;
                lean = -8f * k;
                headTilt = 12f * k;
                headLook = at + Vector3.up * (2f * S);
                // Max keeps a brighter visor glow set by something else this frame.
                visorK = Mathf.Max(visorK, 0.4f * k);
                for (int i = 0; i < 2; i++)
                {
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -2.2f : 2.2f) - Vector3.up * 1.8f + fwd * 0.8f) * S;
                    armW[i] = 0.6f * k;
                    bladeRoll[i] = (i == 0 ? -1f : 1f) * 30f * k;
                }
            }); e.MoveNext();) yield return null;
            laughK = 0f;
        }

        /// <summary>A roar at a point: the visor flares, the sails and arms spread.</summary>
        private IEnumerator Roar(float seconds, Vector3 at)
        {
            calls.Play(KaijuCue.GiganRoar, C, 2f, 1f);
            headBusy = true;
            for (IEnumerator e = Over(seconds, (q, h) =>
            {
                TurnTo(at, 160f, h);
                float k = Fx.SS(0f, 0.2f, q) * (1f - Fx.SS(0.85f, 1f, q));
                roarK = k;
                // The jaw stays slightly open (0.06) even when k is zero.
                jawWant = 0.06f + k;
                sailWant = k;
                visorK = Mathf.Max(visorK, k);
                lean = -10f * k;
                headLook = at + Vector3.up * (6f * S * k);
                for (int i = 0; i < 2; i++)
                {
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -3.6f : 3.6f) + Vector3.up * 1.2f) * S;
                    armW[i] = k;
                    bladeRoll[i] = (i == 0 ? -1f : 1f) * 50f * k;
                }
            }); e.MoveNext();) yield return null;
            roarK = 0f;
        }

        /// <summary>Staggered: he reels 3*S along away, leaning back and to a random side.</summary>
        private IEnumerator Reel(Vector3 away)
        {
            calls.Play(KaijuCue.GiganPain, C, 1.5f, 0.9f);
            headBusy = true;
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // The pitch spasm and sag are kicked once at the start, not each frame.
            spasmPitch -= 10f;
            sagVel -= 1.2f * S;
            float moved = 0f;
            for (IEnumerator e = Over(1.2f, (q, h) =>
            {
                // Only the growth of the eased distance is added, so the total is 3*S at any
                // frame rate.
                float step = 3f * S * Fx.Out(q) - moved;
                moved += step;
                MoveBy(away * step, false);
                // k = sin(q*pi) peaks at 1 halfway through (q = 0.5) and is zero at the start and
                // end.
                float k = Mathf.Sin(q * Mathf.PI);
                lean = -18f * k;
                roll = side * 10f * k;
                crouch = 0.3f * k;
                jawWant = 0.06f + 0.3f * k;
                headLook = C + away * (6f * S) + right * (side * 6f * S) + Vector3.up * (4f * S);
                for (int i = 0; i < 2; i++)
                {
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -3f : 3f) + Vector3.up * 0.5f + away * 1.5f) * S;
                    armW[i] = 0.6f * k;
                }
            }); e.MoveNext();) yield return null;
        }

        /// <summary>A step back from a giant to measure him again.</summary>
        private IEnumerator Backstep(UnitRef t)
        {
            // BackstepState keeps the owner and target for the Retreat callback, and the 0.45 s
            // length goes through Dur.
            var b = new BackstepState { owner = this, t = t };
            for (IEnumerator e = Over(Dur(0.45f), b.Retreat); e.MoveNext();) yield return null;
        }

        /// <summary>
        /// Yields once per frame until the summed deltas reach seconds. Zero or a negative value
        /// ends at once.
        /// </summary>
        private IEnumerator Wait(float seconds)
        {
            float t = 0f;
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }
        /// <summary>
        /// q is clamped, so the last call gets exactly 1. Example: seconds 1.2 with 0.5 s frames
        /// gives q 0.417, 0.833, then 1. With seconds 0, step is never called.
        /// </summary>
        private IEnumerator Over(float seconds, Action<float, float> step)
        {
            float t = 0f;
            while (t < seconds)
            { float dt = Time.deltaTime; t += dt; step(Mathf.Clamp01(t / seconds), dt); yield return null; }
        }
        /// <summary>
        /// The LineRenderer is built once per cable and reused. Its width curve alternates 0.32 and
        /// 0.10 over 17 keys, with a 0.6 key at 0.999.
        /// </summary>
        private void CableOn(int i, Vector3 to, bool snap)
        {
            Cable c = cables[i];
            if (c.lr == null)
            {
                Mats.Init();
                GameObject go = new GameObject("TAE_GiganCable");
                c.lr = go.AddComponent<LineRenderer>();
                c.lr.useWorldSpace = true;
                c.lr.positionCount = CableN;
                c.lr.numCapVertices = 2;
                c.lr.sharedMaterial = Mats.Solid;
                c.lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                c.lr.receiveShadows = false;
                c.lr.startColor = GiPal.Cable;
                c.lr.endColor = Color.Lerp(GiPal.Cable, GiPal.Steel, 0.5f);
                AnimationCurve w = new AnimationCurve();
                for (int k = 0; k <= 16; k++) w.AddKey(k / 16f, k % 2 == 0 ? 0.32f : 0.10f);
                w.AddKey(0.999f, 0.6f);
                c.lr.widthCurve = w;
            }
            // A cable that was off starts its tip at the wrist with no speed, and snap jumps the
            // tip straight to the target.
            if (!c.on) { c.tip = Wristpos(i); c.vel = Vector3.zero; }
            c.on = true;
            c.lr.enabled = true;
            c.want = to;
            if (snap) c.tip = to;
        }
        /// <summary>
        /// The renderers are hidden and kept for reuse.
        /// </summary>
        private void CablesOff()
        {
            for (int i = 0; i < 2; i++)
            {
                Cable c = cables[i];
                c.on = false;
                c.taut = false;
                if (c.lr != null) c.lr.enabled = false;
            }
        }
        private void CablesTick(float dt)
        {
            for (int i = 0; i < 2; i++)
            {
                Cable c = cables[i];
                if (!c.on || c.lr == null) continue;
                // A damped spring toward want, with stiffness c.k squared and damping 1.1*c.k.
                // Speed is updated before position.
                Vector3 pull = (c.want - c.tip) * (c.k * c.k) - c.vel * (1.1f * c.k);
                c.vel += pull * dt;
                c.tip += c.vel * dt;
                // The wave phase runs faster when taut (40 against 14 per second).
                c.wave += dt * (c.taut ? 40f : 14f);
                Vector3 sh = Wristpos(i);
                Vector3 tip = c.tip;
                Vector3 span = tip - sh;
                float len = span.magnitude;
                // side is perpendicular to the span and up, and falls back to right when the span
                // is vertical.
                Vector3 side = Vector3.Cross(span.sqrMagnitude > 0.0001f ? span.normalized : fwd, Vector3.up);
                if (side.sqrMagnitude < 0.0001f) side = right;
                side.Normalize();
                Vector3 up2 = Vector3.Cross(side, span.normalized);
                // Example: a 10-unit cable sags 0.2 when taut and 1.2 when slack.
                float sag = c.taut ? 0.02f * len : 0.12f * len;
                float wob = c.taut ? 0.15f * S : 0.6f * S;
                for (int j = 0; j < CableN; j++)
                {
                    float u01 = j / 21f;
                    // env is zero at u01 = 0, so the first point sits exactly on the wrist, while
                    // sag and wobble are largest mid-span.
                    float env = Mathf.Sin(u01 * Mathf.PI);
                    Vector3 p = sh + span * u01 - Vector3.up * (sag * env)
                        + (side * Mathf.Sin(c.wave - u01 * 9f) + up2 * Mathf.Cos(c.wave * 0.7f - u01 * 7f) * 0.5f) * (wob * env);
                    c.lr.SetPosition(j, p);
                }
                c.lr.widthMultiplier = S;
                if (UnityEngine.Random.value < dt * 10f)
                    Fx.Star(tip, 0.8f * S, GiPal.CrimsonHot, 0.06f);
            }
        }
        /// <summary>
        /// lift = sin(k*pi)*height peaks halfway. The over drift ramps up over the first 70% and
        /// then moves at full speed, and pitch tips to -42 by 60% and back to 0 by the end. The
        /// landing effects and a kick along dir follow.
        /// </summary>
        private IEnumerator Thrown(Vector3 to, float height, float seconds, Vector3 over)
        {
            Vector3 from = pos, dir = Flat(to - from);
            striking = false;
            headBusy = true;
            for (IEnumerator w = Over(seconds, (k, dt) =>
            {
                if (over.sqrMagnitude > 0f) MoveBy(over * Mathf.Clamp01(k / 0.7f) * dt, false);
                lift = Mathf.Sin(k * Mathf.PI) * height;
                yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                pitch = k < 0.6f ? Mathf.Lerp(0f, -42f, k / 0.6f) : Mathf.Lerp(-42f, 0f, Fx.SS(0.6f, 1f, k));
                twist = Mathf.Sin(k * 10f) * 28f * (1f - k);
                footW[0] = footW[1] = 0.7f;
                footAim[0] = Hip(0) + Vector3.up * (3f * S);
                footAim[1] = Hip(1) + (-dir) * (8f * S);
                tailStiff = 1f - k; tailLift = 10f;
                sailWant = Fx.SS(0.2f, 0.9f, k); jawWant = Fx.SS(0.1f, 0.6f, k);
            }); w.MoveNext();) yield return null;
            lift = 0f;
            Vector3 feet = OnGround(pos);
            Thud(feet, 3.6f);
            Fx3D.DustBlast(feet, 7f * S * Titans.Smoke);
            Fx.Debris(feet + Vector3.up, 12, 12f);
            Fx3D.Sparks(C, Vector3.up, 14, 12f, Color.white, GiPal.CrimsonHot, 0.05f);
            ScreenFx.Impact(feet, Element.Steel, 1f, true, null, 0.8f);
            ScreenFx.Shake(2.2f, 0.5f);
            if (dir.sqrMagnitude > 0f) Kick(dir, 1f);
        }
        /// <summary>
        /// Sets every pose field at once for flight: pitched 84 degrees, sails up, and feet and
        /// arms trailing behind dir.
        /// </summary>
        private void FlyPose(Vector3 dir, float height)
        {
            yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            lift = height;
            pitch = 84f;
            lean = 0f;
            crouch = 0f;
            twist = 0f;
            roll = 0f;
            sailWant = 1f;
            tailStiff = 1f;
            tailLift = 30f;
            tailSwing = 0f;
            headBusy = true;
            headPitchMin = -88f;
            headLook = C + dir * (30f * S);
            Vector3 back = -dir;
            for (int i = 0; i < 2; i++)
            {
                float s = i == 0 ? -1f : 1f;
                footW[i] = 1f;
                footAim[i] = Hip(i) + back * (4.9f * S) + right * (s * 0.25f * S);
                armAim[i] = Shoulder(i) + back * (3.2f * S) + right * (s * 0.7f * S) + Vector3.down * (0.4f * S);
                armW[i] = 1f;
                armSnap[i] = 1f;
                bladeRoll[i] = s * 80f;
            }
        }
        private IEnumerator StaggerAlong(UnitRef t, Vector3 dir)
        {
            // The target is nudged 4*S first and sent reeling 0.2 s later.
            Nudge(t, dir * (4f * S), 0.4f);
            for (IEnumerator w = Wait(0.2f); w.MoveNext();) yield return null;
            ReelThem(t, dir);
        }
        /// <summary>
        /// Picks the grab point by target type: near a hydra head, out along the line toward a
        /// levi, to one side for a phoenix, and otherwise a mix of both. side picks the left or
        /// right sign.
        /// </summary>
        private Vector3 LimbOf(UnitRef t, float side)
        {
            Vector3 a = Aim(t);
            Vector3 fromMe = Flat(pos - Foot(t));
            Vector3 rt = Vector3.Cross(Vector3.up, fromMe);
            float g = KaijuOps.Girth(t);
            if (t.hydra != null) return t.hydra.HeadPoint(t.hydra.AnyHead()) - Vector3.up * (1.5f * t.hydra.Scale);
            if (t.levi != null) return a + fromMe * (g * 1.5f) + Vector3.up * (0.2f * g);
            if (t.phoenix != null) return a + rt * (side * g * 1.8f) + Vector3.up * (0.6f * g);
            return a + fromMe * (g * 0.9f) + rt * (side * g * 0.7f) + Vector3.up * (0.5f * g);
        }
        /// <summary>
        /// Segments 3–5 run from tailP[2] toward a point r short of the limb. Segments 6–9 circle
        /// the limb at radius 1.3*S in 2.1-radian steps turned by spin, and step along the axis by
        /// 0.5*S, centred on segment 7. Example: segment 3 sits 1/3.5 (about 0.29) of the way and
        /// segment 5 at 3/3.5.
        /// </summary>
        private void GripCoil(Vector3 limb, float k, float spin)
        {
            tailGripK = Mathf.Clamp01(k);
            Vector3 rt = tailP[2];
            Vector3 axis = (limb - rt).sqrMagnitude > 0.0001f ? (limb - rt).normalized : fwd;
            Vector3 u = Vector3.Cross(axis, Vector3.up);
            if (u.sqrMagnitude < 0.0001f) u = right;
            u.Normalize();
            Vector3 s = Vector3.Cross(axis, u);
            float r = 1.3f * S;
            for (int k2 = 3; k2 <= 9; k2++)
            {
                tailGrip[k2] = k2 <= 5
                    ? Vector3.Lerp(rt, limb - axis * r, (k2 - 2) / 3.5f)
                    : limb + (u * Mathf.Cos((k2 - 5) * 2.1f + spin) + s * Mathf.Sin((k2 - 5) * 2.1f + spin)) * r +
                      axis * ((k2 - 7) * 0.5f * S);
            }
        }
        private Vector3 OnGround(Vector3 p)
        {
            return KaijuTerrain.Foot(p, groundY, S);
        }
        /// <summary>
        /// fwd and right use yaw only, so pitch and roll never tilt them.
        /// </summary>
        private Vector3 fwd { get { return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward; } }
        private Vector3 right { get { return Quaternion.Euler(0f, yaw, 0f) * Vector3.right; } }
        /// <summary>
        /// Before a pose exists, C falls back to 7.5*S above pos.
        /// </summary>
        private Vector3 C { get { return poseSet ? joint[1] + world[1] * (restAxis[1] * (GiChestMid * S)) : pos + Vector3.up * (7.5f * S); } }
        private Vector3 HeadPos { get { return poseSet ? joint[3] + world[3] * (GiHeadOff * S) : pos + Vector3.up * (11f * S); } }
        private Vector3 VisorPos { get { return poseSet ? joint[3] + world[3] * (GiVisorOff * S) : HeadPos; } }
        private Vector3 Mouth { get { return mouthP; } }
    }
}
