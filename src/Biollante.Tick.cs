/*
 * Runs Biollante's per-frame upkeep, her choice of moves, and the routing of every hit and outside
 * effect she receives. LifeTick regrows body hp, head, jaw, roots and spent tendrils, and fills
 * the acid bulb. Think picks one move coroutine, and Run steps it with her set as the combat
 * actor. Incoming damage passes from OnIncomingDamage through TakeHit, then Bulwark, then
 * HurtParts, then Lose. Lose diverts a lethal hit into HurtCore while the core lives. Losing the
 * core or head, or an outside freeze or web, calls Interrupt. Interrupt stops all coroutines and
 * runs the same ReleaseAll and EndMove cleanup a finished move gets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;

namespace FennoVio
{
    // ==================================================================
    //  BIOLLANTE: a rooted plant kaiju. Her core, her head (with its
    //  jaw), her roots and four vines are separate targets; each one
    //  can be lost and grows back. An acid bulb in her head loads over
    //  time and bursts if the head is torn off while it is full.
    // ==================================================================
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        // ---------------- the live tick: regrowth ----------------
        private void LifeTick(float dt)
        {
            float now = Time.time;
            // Regrowth is cut while a regen cut or an aftermath is running.
            bool cut = now < regenCutUntil || now < aftermathUntil;
            // Body regrowth factor: rooted is 1.3x, a lost core is 0.25x, and a cut applies
            // regenCutK, capped at 0.5 while an aftermath runs. For example, rooted with core
            // intact, an aftermath active and regenCutK at 0.8 gives RegenK * 1.3 * 0.5.
            float k = RegenK * (rooted ? 1.3f : 1f) * (coreGone ? 0.25f : 1f)
                      * (cut ? Mathf.Min(regenCutK, now < aftermathUntil ? 0.5f : 1f) : 1f);

            // Body mass: slow, and not while she is under ground.
            regenT += dt;
            // Body hp only heals in 3-second pulses. Subtracting 3 instead of zeroing keeps the
            // leftover time, so a long frame does not lose part of a pulse.
            if (regenT >= 3f)
            {
                regenT -= 3f;
                // Nothing heals at full hp or while she is half or more under ground, but the
                // pulse timer still resets.
                if (hp < maxHp && under < 0.5f)
                {
                    // Each pulse adds 3 % of max hp times k, capped at max. With maxHp 10000 and k
                    // 1 that is 300 hp every 3 s.
                    hp = Mathf.Min(maxHp, hp + 0.030f * maxHp * k);
                    healT = 0.5f;
                    // Weak regrowth, such as a lost core combined with a cut, heals without the
                    // glow and ember effects.
                    if (k > 0.2f)
                    {
                        Glyphs.Glow(CorePos, 2f * S, 7f * S, Pal.A(BiPal.Amber, 0.3f), 0.5f);
                        for (int i = 0; i < 4; i++)
                            Chunks.Emit(ChunkKind.Ember, C + UnityEngine.Random.insideUnitSphere * (4f * S),
                                        Vector3.up * 2f, BiPal.Spore, BiPal.Amber, 0.14f * S, 0.03f, 1.4f, -1.5f, 0.4f);
                    }
                }
            }
            // Parts regrow faster while she blooms.
            float rk = RegenK * (coreGone ? 0.5f : 1f) * (blooming ? 3f : 1f);
            // Head: about 25 s to regrow.
            if (headGone)
            {
                // rr keeps the value from before this frame's growth, so the regrow cue plays only
                // on the one frame the head passes a quarter grown.
                float rr = headRegen;
                // At rk 1 this takes 25 s; blooming triples the speed and a lost core halves it.
                headRegen += dt / 25f * rk;
                if (rr < 0.25f && headRegen >= 0.25f)
                    calls.Play(KaijuCue.Regrow, FacePoint, 1f, 0.8f);
                // A chance of dt*8 per frame gives on average about eight sap drips a second from
                // the stump.
                if (UnityEngine.Random.value < dt * 8f)
                    SapDrip(neckPos + Vector3.up * (3f * S), 1f);   // the neck stump bleeds sap
                // A regrown head comes back whole: full head and jaw hp, an intact jaw, and an
                // empty bulb.
                if (headRegen >= 1f)
                {
                    headGone = false;
                    headRegen = 0f;
                    headHp = headMax;
                    headAcid = 0f;
                    jawGone = false;
                    jawHp = jawMax;
                    Fx3D.Flash(headPos, BiPal.Amber, 30f * S, 3f, 0.4f);
                    squashVel += 0.5f;
                }
            }
            else if (jawGone)
            {
                // The jaw regrows on its own only while the head is present; a missing head
                // regrows the jaw along with it.
                jawRegen += dt / 15f * rk;
                if (jawRegen >= 1f)
                {
                    jawGone = false;
                    jawRegen = 0f;
                    jawHp = jawMax;
                    calls.Play(KaijuCue.Regrow, Mouth, 1f, 0.6f);
                }
            }
            // Roots regrow in 14 s at rk 1. Clearing rootHurt lets HurtParts hit the roots again.
            if (rootHurt)
            {
                rootRegen += dt / 14f * rk;
                if (rootRegen >= 1f)
                {
                    rootHurt = false;
                    rootRegen = 0f;
                    rootHp = rootMax;
                }
            }
            // Spent tendrils regrow one at a time, slowly.
            if (tendrilsLeft < 3)
            {
                // The regrow timer only runs while fewer than 3 tendrils remain. Each full cycle
                // adds one tendril and starts the timer over.
                tendrilRegen += dt / 18f * rk;
                if (tendrilRegen >= 1f)
                {
                    tendrilRegen = 0f;
                    tendrilsLeft++;
                }
            }
            // The bulb loads while she has a head and is not blooming.
            if (!headGone && !blooming) headAcid = Mathf.Min(1f, headAcid + dt / 20f * AcidRate);

            // Drips start once the bulb passes 70 % full and the head is above ground. A full bulb
            // also gives off vapour.
            if (!headGone && headAcid > 0.7f && under < 0.5f)
            {
                // The drip chance grows with the fill level: at a full bulb it is dt*5 per frame,
                // about five drips a second.
                if (UnityEngine.Random.value < dt * 5f * headAcid) AcidDrip(Mouth, 0.8f + headAcid);
                if (headAcid >= 1f && UnityEngine.Random.value < dt * 4f)
                    Fx3D.Puff(Mouth, Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere,
                              0.5f * S, 1.6f * S, 1.2f, BiPal.Vapor, BiPal.VaporEnd);
            }
            // Between moves the core aims for 0.35 open, 0.8 when Desperate, plus 0.6 while
            // blooming. During a move the move sets it.
            if (!busy) coreWant = (Desperate ? 0.8f : 0.35f) + (blooming ? 0.6f : 0f);
        }

        // Rooted, the bulb loads a quarter faster; an acid cut halves it.
        private float AcidRate => (rooted ? 1.25f : 1f)
                                  * (Time.time < acidCutUntil ? 0.5f : 1f);

        // ---------------- AI ----------------
        private void Think()
        {
            float now = Time.time;
            UnitRef foe = target;
            // With no living target she only checks again 0.4 s later.
            if (!Alive(foe)) { nextMoveAt = now + 0.4f; return; }
            // Only when both her vines and her head are bound does she skip a turn. One bound
            // group still leaves the other's moves.
            if (now < vinesBoundUntil && now < headBoundUntil) { nextMoveAt = now + 0.3f; return; }

            bool giant = foe.Giant;
            float gap = Gap(foe);
            float f = hp / maxHp;
            int heads = VineHeads;
            IEnumerator turn = null;
            // Head moves need a head that is not webbed. Jaw moves also check jawGone separately.
            bool canHead = !headGone && now >= headBoundUntil;
            int titansNear = TitansNear(55f * S);

            // Heal priority when nearly dead.
            if (f < 0.45f && !coreGone && now - lastBloom > Cd(60f) && UnityEngine.Random.value < 0.6f)
                turn = RapidBloom();
            // Catastrophe.
            else if (!coreGone && heads >= 2 && canHead && headAcid >= 1f
                     && now - lastOver > Cd(90f) && titansNear >= 1
                     && (f < 0.6f || titansNear >= 2 || UnityEngine.Random.value < 0.25f))
                turn = PlanetaryOvergrowth();
            // Specials against giants.
            else if (giant && canHead && !jawGone && gap < 24f * S && now - lastClamp > Cd(24f)
                     && Combat.Free(foe) && UnityEngine.Random.value < 0.45f)
                turn = RoseMaw(foe);
            else if (giant && VinesWhole >= 3 && gap < 26f * S && now - lastCarousel > Cd(28f)
                     && Combat.Free(foe) && UnityEngine.Random.value < 0.4f)
                turn = ThornedCarousel(foe);
            else if (giant && now - lastSpecial > Cd(40f) && gap < 30f * S
                     && Combat.Free(foe) && UnityEngine.Random.value < 0.35f
                     && (turn = Special(foe)) != null) { }
            else if (now - lastDevour > Cd(45f) &&
                     ((titansNear >= 1 && gap < 35f * S) || SmallNear(40f * S) >= 8) &&
                     UnityEngine.Random.value < 0.35f)
                turn = EarthDevours(foe);
            else
            {
                // Beyond 22 S she picks a gap closer or a ranged attack. Within it she picks a
                // grapple or a melee attack, and if nothing fits and the gap is over 7 S she
                // closes in.
                if (gap > 22f * S)
                {
                    if (giant && gap > 30f * S && gap < 100f * S && now - lastLeap > Cd(32f) && now > noBurrowUntil
                        && UnityEngine.Random.value < 0.45f)
                        turn = Leap(foe);
                    else if (now - lastBurrow > Cd(22f) && now > noBurrowUntil && gap > 30f * S && UnityEngine.Random.value < 0.6f)
                        turn = Burrow(foe);
                    else if (canHead && headAcid >= 0.35f && gap < 60f * S && now - lastTorrent > Cd(6f)
                             && UnityEngine.Random.value < 0.55f)
                        turn = AcidTorrent(foe);
                    else if (VinesCharged(0.5f) >= 2 && now - lastCross > Cd(16f) && gap < 55f * S
                             && UnityEngine.Random.value < 0.6f)
                        turn = CausticCrossfire(foe);
                    else if (giant && tendrilsLeft > 0 && now - lastAmbush > Cd(28f) && gap < 45f * S
                             && UnityEngine.Random.value < 0.4f)
                        turn = SpearAmbush(foe);
                    else turn = Advance(foe);
                }
                else
                {
                    if (giant && heads >= 2 && now - lastEntangle > Cd(30f) && Combat.Free(foe)
                        && gap < 16f * S && UnityEngine.Random.value < 0.3f)
                        turn = Entanglement(foe);
                    else if (giant && canHead && !jawGone && headAcid >= 0.5f && gap < 9f * S
                             && now - lastEmbrace > Cd(20f) && UnityEngine.Random.value < 0.4f)
                        turn = CausticEmbrace(foe);
                    else if (canHead && headAcid >= 1f && now - lastTorrent > Cd(6f) && UnityEngine.Random.value < 0.35f)
                        turn = AcidTorrent(foe);
                    else if (VinesCharged(0.5f) >= 3 && now - lastCross > Cd(16f) && UnityEngine.Random.value < 0.2f)
                        turn = CausticCrossfire(foe);
                    else if (canHead && gap < 8f * S && now - lastSlam > 5f && UnityEngine.Random.value < 0.35f)
                        turn = HeadSlam(foe);
                    else if (tendrilsLeft > 0 && gap < 16f * S && now - lastThrust > 4f && UnityEngine.Random.value < 0.4f)
                        turn = SpearThrust(foe);
                    else if (canHead && gap < 10f * S && now - lastBite > 1.6f) turn = HeadBite(foe);
                    else if (gap > 7f * S) turn = Advance(foe);
                }
            }
            // With no move chosen she checks again 0.3 s later. Otherwise Run holds busy until the
            // move ends.
            if (turn != null) StartCoroutine(Run(turn));
            else nextMoveAt = now + 0.3f;
        }

        // ---------------- incoming damage ----------------
        public float OnIncomingDamage(float damage, object[] args)
        {
            // While her death is on hold, every hit is absorbed completely.
            if (deathHold) return 0f;
            // Outside her own fight the hit goes back to the damage system untouched.
            if (takeRaw || !inited || dead || dying || !Game.BattleRunning) return damage;
            UnitRef who = null;
            // Every argument that is a unit component is looked up. If there are several, the last
            // one decides the attacker.
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                {
                    Component c = args[i] as Component;
                    if (c != null && Game.tUnit != null && Game.tUnit.IsInstanceOfType(c))
                        who = Game.Lookup(c);
                }
            // Hits from herself or from non-enemies do nothing.
            if (who != null && (who == u || !u.IsEnemyOf(who))) return 0f;
            TakeHit(damage, who);
            // She handles the damage herself through TakeHit, so zero goes back to the host damage
            // system.
            return 0f;
        }

        // While the bulwark is up, an energy hit from the front loses 70 %;
        // the standing vines share part of what it took.
        private float Bulwark(float dmg, Vector3 from, bool energy)
        {
            if (!bulwarkUp || !energy) return dmg;
            // Only hits within 80° of her facing, measured flat, are blocked.
            if (Vector3.Angle(fwd, Flat(from - pos)) > 80f) return dmg;
            // For example, a 1000 hit with three standing vines: the bulwark takes 700, each vine
            // takes 700*0.45/3 = 105, and 300 goes on. Max(1, n) keeps the division safe if every
            // vine is severed.
            float bigDmg = dmg * 0.7f;
            int n = 0;
            for (int i = 0; i < 4; i++) if (!vines[i].severed) n++;
            for (int i = 0; i < 4; i++)
            {
                Vine v = vines[i];
                if (v.severed) continue;
                HurtVine(v, false, bigDmg * 0.45f / Mathf.Max(1, n), from, null);
                v.flash = 1f;
            }
            // bulwarkTook adds up everything the bulwark absorbed while it is up.
            bulwarkTook += bigDmg;
            Fx3D.Sparks(C + fwd * (BiGirth * S) + Vector3.up * (4f * S), -fwd + Vector3.up, 4, 8f, BiPal.Acid, BiPal.AcidDeep);
            return dmg - bigDmg;
        }

        // Shared path for every hit: the bulwark, then the part it lands
        // on, then her body.
        private void TakeHit(float dmg, UnitRef attacker)
        {
            if (dying || dead) return;
            float now = Time.time;
            // Once mostly under ground she cannot be hit at all.
            if (under > 0.8f) return;
            bool from = attacker != null && attacker.unit != null;
            if (from) { lastHitBy = attacker; lastHitAt = now; }
            bool beam = from && KaijuStatus.Beaming(attacker);
            Vector3 at = from ? Aim(attacker) : C + fwd * (8f * S);
            // A wall that absorbs the hit stops it before any part or her body is touched.
            if (from && WallAbsorb(attacker, u, dmg)) return;
            // A hit within 0.25 s of the last part hit goes to that same part. With no attacker it
            // goes to box 0, her body.
            int box = now - hitPartAt < 0.25f ? hitPart : (from ? NearestBox(at) : 0);
            // Only a beaming attacker counts as an energy hit for the bulwark.
            dmg = Bulwark(dmg, at, beam);
            dmg = HurtParts(dmg, box, at, from ? attacker : null);
            Lose(dmg, at, from ? attacker : null);
        }

        // The hit goes to the part that shows it. Returns the damage her
        // body still takes.
        private float HurtParts(float dmg, int box, Vector3 from, UnitRef by)
        {
            if (dmg <= 0f) return 0f;
            // Vine petals: the hit goes to that vine alone.
            if (box >= 3)
            {
                // Boxes 3 and up map onto the four vines by (box-3)%4, and box < 7 tells the vine
                // which of its two boxes was hit. Box 8, for example, hurts vine 1 with the flag
                // false. Her body takes 35 %.
                Vine v = vines[(box - 3) % 4];
                HurtVine(v, box < 7, dmg, from, by);
                return dmg * 0.35f;
            }
            if (box == 1)           // the exposed rose
            {
                coreHitAt = Time.time; coreHitFrom = from;
                // A guarding vine takes most of a core shot.
                for (int i = 0; i < 4; i++)
                {
                    Vine v = vines[i];
                    if (v.state != VS.Guard || v.severed) continue;
                    HurtVine(v, false, dmg * 0.7f, from, by);
                    v.flash = 1f;
                    return dmg * 0.3f;
                }
                // With no guard, the core and her body each take the full hit.
                HurtCore(dmg, from);
                return dmg;
            }
            if (box == 2 && !headGone)     // her head
            {
                // Low head shots sometimes land on the jaw.
                if (!jawGone && from.y < headPos.y && UnityEngine.Random.value < 0.45f)
                { jawHp -= dmg; if (jawHp <= 0f) BreakJaw(from); }
                headHp -= dmg;
                if (headHp <= 0f) BreakHead(from);
                return dmg * 0.8f;
            }
            // Low hits may land on her roots.
            if (!rootHurt && from.y < groundY + 5f * S && UnityEngine.Random.value < 0.3f)
            {
                rootHp -= dmg;
                // Broken roots free her completely: she is no longer rooted, her stillness timer
                // resets, and the 14 s root regrowth starts.
                if (rootHp <= 0f)
                {
                    rootHurt = true;
                    rootRegen = 0f;
                    TearRoots(6);
                    rooted = false;
                    stillT = 0f;
                    for (int i = 0; i < 6; i++) SapBurst(roots[i].tip, Vector3.up, 5);
                    Jolt(Flat(C - from), 1f);
                }
            }
            // Body hits bleed sap.
            if (dmg > 0.004f * maxHp)
                SapBurst(C + Flat(from - C) * (4.4728003f * S) + Vector3.up * (UnityEngine.Random.Range(0f, 4f) * S), Flat(from - C), 3);
            return dmg;
        }

        // The core has its own hp. Losing it flashes, stuns every vine and
        // ends her move; her body hp stays.
        private void HurtCore(float dmg, Vector3 from)
        {
            // The pain cue is checked before the core's hp is reduced, so it plays only on the hit
            // that breaks the core.
            if (!coreGone && coreHp - dmg <= 0f) calls.Play(KaijuCue.BioPain, C, 1f, 1f);
            if (coreGone) return;
            coreHp -= dmg;
            coreGlow = Mathf.Min(1.4f, coreGlow + 0.5f);
            // A surviving core only brightens, up to a glow of 1.4.
            if (coreHp > 0f) return;
            // A lost core stays lost for this code; nothing here restores it. It slows body
            // regrowth to a quarter and lets the next lethal hit kill her.
            coreGone = true;
            Vector3 rp = CorePos;
            Fx3D.Flash(rp, BiPal.Amber, 70f * S, 7f, 0.5f);
            Fx.Star(rp, 9f * S, Color.white, 0.25f);
            Fx.Ring(rp, Fx.Rot(Flat(from - rp), Vector3.up), 1f * S, 16f * S, 0.5f,
                    Pal.A(BiPal.Amber, 0.7f), true, true);
            for (int i = 0; i < 30; i++)
                Chunks.Emit(ChunkKind.Ember, rp, (Flat(from - rp) + UnityEngine.Random.insideUnitSphere) * 9f + Vector3.up * 4f,
                            BiPal.AmberHot, BiPal.Crimson, 0.2f * S, 0.04f, 1.8f, 9f, 0.2f, groundY);
            SapBurst(rp, Flat(from - rp), 14);
            ScreenFx.Shake(1.4f, 0.5f);
            contract = 1f;
            blooming = false;
            Jolt(Flat(C - from), 1.6f);
            for (int i = 0; i < 4; i++) vines[i].Stun(1.6f);
            // A broken core cancels any running move, then holds her next move 1.5 s.
            if (busy) Interrupt();
            nextMoveAt = Time.time + 1.5f;
        }

        // ---------------- losses ----------------
        private void BreakJaw(Vector3 from)
        {
            // Breaking the jaw again while it is gone does nothing; jawRegen restarts from zero.
            if (jawGone) return;
            jawGone = true;
            jawRegen = 0f;
            SapBurst(Mouth, Flat(Mouth - from) + Vector3.down, 10);
            Jolt(Flat(C - from), 0.8f);
            ScreenFx.Shake(0.6f, 0.25f);
        }

        private void BreakHead(Vector3 from)
        {
            // The pain cue plays even when the head is already gone; only the rest is skipped.
            calls.Play(KaijuCue.BioPain, C, 1f, 1f);
            if (headGone) return;
            Vector3 hp0 = headPos + HeadDir * (1.9812001f * S);
            // A bulb at 99 % or more counts as full and bursts when the head is lost.
            bool full = headAcid >= 0.99f;
            // If the head mesh cannot be captured and thrown, a single warning is logged and the
            // loss goes on anyway.
            try
            {
                Transform piece = NewPiece(headPos);       // head rides with the jaw
                Mesh m = skin.Capture(piece, "Head", "Jaw");
                Throw(piece, m, Flat(hp0 - from) * 6f + Vector3.up * 5f,
                      UnityEngine.Random.insideUnitSphere * 2f);
            }
            catch (Exception e) { Plugin.WarnOnce("bihead", "Biollante: could not drop her head: " + e.Message); }
            headGone = true;
            headRegen = 0f;
            headHp = 0f;
            // A full bulb explodes at full strength. Otherwise the acid splash grows with the
            // fill: at 0.5 the radius is 2.5*0.8 = 2 S.
            if (full) Rupture(hp0, true, 1f);
            else
            {
                AcidSplash(hp0, 2.5f * S * (0.3f + headAcid));
                SapBurst(hp0, Vector3.up, 16);
            }
            headAcid = 0f;
            contract = 1f;
            ScreenFx.Shake(1.2f, 0.4f);
            Jolt(Flat(C - from), 1.4f);
            for (int i = 0; i < 4; i++)
            {
                vines[i].Stun(0.9f);
                // For the next 12 s her vines are in a frenzy.
                vines[i].frenzyUntil = Time.time + 12f;    // anger the survivors
            }
            if (busy) Interrupt();
            nextMoveAt = Time.time + 1.2f;
        }

        // The bulb going off: an acid blast that hurts every foe in reach
        // and leaves a puddle.
        private void Rupture(Vector3 at, bool main, float k)
        {
            Sfx.Cue(KaijuCue.Explosion, at);
            Sfx.Cue(KaijuCue.BioAcidImpact, at);
            // A main burst reaches 26 S and deals 0.08 of the share; a minor one reaches 13 S and
            // deals 0.03, both scaled by k.
            float r = (main ? 26f : 13f) * S;
            float dmg = (main ? 0.08f : 0.03f) * k;
            AcidSplash(at, (main ? 7f : 3.5f) * S);
            VfxKit.Explosion(at, (main ? 3.2f : 1.6f) * S, BlastKind.Plasma);
            Fx.Ring(OnGround(at), Fx.Rot(Vector3.up, Vector3.forward), 1f * S, r, 0.6f, Pal.A(BiPal.Acid, 0.6f), true, true);
            Fx3D.Flash(at, BiPal.Acid, r * 2f, main ? 6f : 3f, 0.4f);
            ScreenFx.Shake(main ? 1.5f : 0.7f, 0.4f);
            // The blast is hers.
            UnitRef prev = Combat.Actor;
            Combat.Actor = u;
            try
            {
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef x = foes[i];
                    if (!Alive(x)) continue;
                    // For giants, distance is measured to their edge by subtracting their girth,
                    // so a large body is caught sooner.
                    float d = (Aim(x) - at).magnitude - (x.Giant ? KaijuOps.Girth(x) : 0);
                    if (d > r) continue;
                    // Damage falls off linearly to 35 % at the edge. A foe at half the radius gets
                    // f = 0.675.
                    float f = Mathf.Lerp(1f, 0.35f, Mathf.Clamp01(d / r));
                    // Giants take a share of acid damage plus corrosion. Small units take flat
                    // damage and are thrown up and away.
                    if (x.Giant) { AcidShare(x, dmg * f, 0, 30f * f * (main ? 1f : 0.5f)); Corrosion.Add(x, 3, 14f * f); }
                    else Hurt(x, Dmg((main ? 700f : 350f) * f), Flat(x.Center - at) * 10f + Vector3.up * 6f);
                }
            }
            finally { Combat.Actor = prev; }
            Puddle(OnGround(at), (main ? 9f : 5f) * S, 7f);
        }

        // Body damage. A hit that would kill her goes to the core first.
        private void Lose(float dmg, Vector3 from, UnitRef by)
        {
            if (dmg <= 0f || dying || dead) return;
            hurtT = 0.2f;
            recent += dmg;
            lastHurtAt = Time.time;
            // The jolt reaches its full 0.5 for a hit of 3 % of max hp or more.
            Jolt(Flat(C - from), Mathf.Clamp01(dmg / (0.03f * maxHp)) * 0.5f);
            // Any hit over 2 % of max hp breaks a bloom in progress.
            if (blooming && dmg > 0.02f * maxHp) bloomBroken = true;
            if (hp - dmg <= 1f)
            {
                if (!coreGone)      // a lethal shot goes to the core
                {
                    // For example, hp 50 and a 80 hit: she is kept at 1, and the core takes 80 -
                    // 49 = 31.
                    float carry = dmg - Mathf.Max(0f, hp - 1f);
                    hp = 1f;
                    HurtCore(carry, from);
                }
                else
                {
                    // With the core already gone, a hit bringing her to 1 hp or less kills her.
                    hp = 0f;
                    BeginDeath(by);
                    return;
                }
            }
            else hp -= dmg;
            // Damage is added to recent. Once it passes 14 % of max hp she is shoved and the total
            // resets.
            if (recent > 0.14f * maxHp)
            {
                recent = 0f;
                Skid(by != null ? pos - Foot(by) : -fwd, 1f);   // a flinch that walks her
            }
        }

        /// <summary>
        /// A bare transform at the given point, filled in later by Throw.
        /// </summary>
        private Transform NewPiece(Vector3 at)
            => new GameObject("TAE_BiPiece") { transform = { position = at } }.transform;

        private void Throw(Transform t, Mesh m, Vector3 v, Vector3 spin, bool writhe = false)
        {
            // Without a mesh the empty piece is destroyed so it does not linger.
            if (m == null || t == null) { if (t != null) Destroy(t.gameObject); return; }
            var go = t.gameObject;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            KaijuLighting.Bind(go.AddComponent<MeshRenderer>(), m);
            var b = m.bounds;
            var box = go.AddComponent<BoxCollider>();
            box.center = b.center;
            // The collider is 80 % of the mesh bounds, but at least 0.3 S on every side.
            box.size = Vector3.Max(b.size * 0.8f, Vector3.one * (0.3f * S));
            var rb = go.AddComponent<Rigidbody>();
            // Mass follows the collider volume: a 2x2x2 box gets 8*30 = 240, within the 20 to 1500
            // range.
            rb.mass = Mathf.Clamp(box.size.x * box.size.y * box.size.z * 30f, 20f, 1500f);
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.velocity = v;
            rb.angularVelocity = spin;
            // The thrown piece ignores her own 11 hit boxes, so it does not push against her body.
            for (int i = 0; i < 11; i++)
                if (boxCol[i] != null) Physics.IgnoreCollision(box, boxCol[i]);
            // Every piece is tracked in loose and destroyed after 30 s; WritheTick drops the
            // entries once they are gone.
            loose.Add(t);
            if (writhe)
            {
                writhing.Add(rb);
                // writhing and writheUntil are parallel lists, added to and removed from together
                // so their indices stay aligned.
                writheUntil.Add(Time.time + 3.5f);
            }
            Destroy(go, 30f);
        }

        // Severed vines writhe for a few seconds: they keep spawning sap
        // drips and whipping on the ground instead of dying off the moment
        // they land.
        private void WritheTick()
        {
            // The loop runs backwards so RemoveAt does not skip entries. A destroyed body or a
            // timed-out entry is dropped from both lists.
            for (int i = writhing.Count - 1; i >= 0; i--)
            {
                Rigidbody rb = writhing[i];
                if (rb == null || Time.time > writheUntil[i])
                {
                    writhing.RemoveAt(i);
                    writheUntil.RemoveAt(i);
                    continue;
                }
                // life falls from 1 to 0 over the 3.5 s, so the kicks die away.
                float life = (writheUntil[i] - Time.time) / 3.5f;
                // Kicks come at about nine a second on average, and half of them also drip sap.
                if (UnityEngine.Random.value < Time.deltaTime * 9f)
                {
                    rb.angularVelocity += UnityEngine.Random.insideUnitSphere * (7f * life);
                    rb.velocity += Vector3.up * (2.5f * life) + UnityEngine.Random.insideUnitSphere * (1.5f * life);
                    if (UnityEngine.Random.value < 0.5f) SapDrip(rb.position, 1f);
                }
            }
            for (int i = loose.Count - 1; i >= 0; i--)
                if (loose[i] == null) loose.RemoveAt(i);
        }

        // ---------------- hooks other kaiju call on her ----------------
        // Heals a share of her max hp.
        internal void Mend(float frac)
        {
            if (!Fighting) return;
            // The share is clamped to 0..1, so a frac of 2 heals only up to max hp.
            hp = Mathf.Min(maxHp, hp + Mathf.Clamp01(frac) * maxHp);
            healT = 0.5f;
        }

        // Takes a share of her current hp, never below 1.
        internal void Bleed(float frac)
        {
            // For example, hp 5000 and frac 0.2 leaves 4000. She never drops below 1, so this
            // cannot kill her.
            if (Fighting && under < 0.8f) hp = Mathf.Max(1f, hp * (1f - Mathf.Clamp01(frac)));
        }

        // Delays her next move.
        internal void Hinder(float seconds)
        {
            // Max keeps a longer delay already set.
            if (Fighting) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
        }

        // A freeze stops her move and stuns the vines for half as long.
        internal void Freeze(float seconds)
        {
            // Underground she ignores freezes.
            if (!Fighting || under > 0.5f) return;
            if (busy) Interrupt();
            nextMoveAt = Mathf.Max(nextMoveAt, Time.time + seconds);
            for (int i = 0; i < 4; i++) vines[i].Stun(seconds * 0.5f);
        }

        // A share of her current hp, as from a crushing blow. On her last
        // legs it goes to the core instead; with the core gone she dies.
        internal void LoseShare(float frac)
        {
            // Deep underground the blow misses her.
            if (!Fighting || under > 0.8f) return;
            UnitRef atk = Combat.Actor != null && Combat.Actor != u ? Combat.Actor : null;
            bool from = atk != null && atk.unit != null;
            Vector3 at = from ? Aim(atk) : C + fwd * (8f * S);
            bool beam = from && KaijuStatus.Beaming(atk);
            // The damage is a share of current hp, not max hp.
            float dmg = Mathf.Clamp01(frac) * hp;
            // On her last legs the core takes frac*maxHp plus 1 (her hp, just set to 1). With the
            // core gone she dies.
            if (KaijuOps.OnLastLegs(hp, maxHp))
            {
                if (coreGone) { hp = 0f; BeginDeath(atk); return; }
                hp = 1f;
                HurtCore(frac * maxHp + hp, at);
                hurtT = 0.3f;
                return;
            }
            dmg = Bulwark(dmg, at, beam);
            int box = from ? NearestBox(at) : 0;
            // The struck part takes half the damage. A core hit passes on only 60 % of that half,
            // and her body takes the full amount, never below 1 hp.
            float through = dmg * 0.5f;
            if (box >= 3) HurtVine(vines[(box - 3) % 4], box < 7, through, at, atk);
            else if (box == 1)
            {
                coreHitAt = Time.time;
                coreHitFrom = at;
                HurtCore(through * 0.6f, at);
            }
            else if (box == 2 && !headGone)
            {
                headHp -= through;
                if (headHp <= 0f) BreakHead(at);
            }
            hp = Mathf.Max(1f, hp - dmg);
            hurtT = 0.3f;
            if (blooming && dmg > 0.02f * maxHp) bloomBroken = true;
            Jolt(Flat(C - at), Mathf.Clamp01(frac * 10f) * 0.6f);
            if (from) { lastHitBy = atk; lastHitAt = Time.time; }
        }

        // A shove that slides her; rooted, she barely moves.
        private void Skid(Vector3 away, float k)
        {
            away.y = 0f;
            // A near-zero push falls back to straight behind her, so normalizing never gets a zero
            // vector.
            if (away.sqrMagnitude < 1e-4f) away = -fwd;
            away = away.normalized;
            float load = rooted ? 0.2f : 1f;   // a rooted body stays planted
            // Rooted, the push is a fifth as strong: at k 1 that adds 2.8 S of slide instead of 14
            // S.
            skidVel += away * (14f * S * k * load);
            Jolt(away, 1.2f * k);
            // Every shove tears roots: 2 when rooted, 4 otherwise.
            TearRoots(rooted ? 2 : 4);
            Fx3D.DustBlast(GroundPos, 1.6f * S * Titans.Smoke * k);
            calls.Play(KaijuCue.Stomp, C, 0.6f, 0.6f);
            stillT = 0f;                       // being shoved is not standing still
        }

        // A knockback.
        internal void Knock(Vector3 away)
        {
            if (!Fighting || under > 0.5f) return;
            Skid(away, 1f);
            // A knockback delays her next move at least 0.5 s, even in the middle of a move.
            nextMoveAt = Mathf.Max(nextMoveAt, Time.time + 0.5f);
        }

        // A lighter shove.
        internal bool StaggerBy(Vector3 away)
        {
            // Returns false when the shove had no effect, either because she is not fighting or is
            // under ground.
            if (!Fighting || under > 0.5f) return false;
            Skid(away, 0.45f);
            // The delay is only added between moves, so a running move goes on.
            if (!busy) nextMoveAt = Mathf.Max(nextMoveAt, Time.time + 0.4f);
            return true;
        }

        // Wind drifts her a little; rooted, even less.
        internal void Pushed(Vector3 delta)
        {
            if (!Fighting || under > 0.5f) return;
            delta.y = 0f;
            // She takes half of the push, or a fifth when rooted.
            pos += delta * (rooted ? 0.2f : 0.5f);
        }

        // She cannot be carried: the attempt tears her roots and provokes
        // every vine against the carrier.
        internal bool CarryBy()
        {
            // She is never carried: every path returns false, and a real carrier only gets the
            // roots torn and the vines provoked.
            if (!Fighting) return false;
            UnitRef who = Combat.Actor != null && Combat.Actor != u ? Combat.Actor : null;
            if (who != null && who.unit != null)
            {
                Jolt(Flat(Foot(who) - pos), 1.3f);
                TearRoots(3);
                Fx3D.DustBlast(GroundPos, 1.8f * S * Titans.Smoke);
                for (int i = 0; i < 4; i++) vines[i].Provoke(who);
            }
            return false;
        }

        internal void CarryPose(Vector3 at, float rollDeg, float flipDeg) { }

        internal void CarryEnd(Vector3 v, bool down) { }

        // Pulled along; each pull may tear a root.
        internal void Dragged(Vector3 delta)
        {
            if (!Fighting || under > 0.5f) return;
            delta.y = 0f;
            // She follows 70 % of a drag, or 25 % when rooted.
            pos += delta * (rooted ? 0.25f : 0.7f);
            // Roots tear at about six a second on average while dragged.
            if (UnityEngine.Random.value < Time.deltaTime * 6f) TearRoots(1);
        }

        // Webbing: on the head it binds her head moves and cuts the current
        // move short; elsewhere it binds and stuns the vines.
        internal void Silked(bool head, float seconds)
        {
            if (!Fighting) return;
            if (head)
            {
                // Head webbing only sets a time limit: Think checks headBoundUntil, and a running
                // move is cut at once.
                headBoundUntil = Time.time + seconds;
                if (busy) Interrupt();
            }
            else
            {
                vinesBoundUntil = Time.time + seconds;
                // Vine webbing stuns the vines for the whole span, not half as a freeze does.
                for (int i = 0; i < 4; i++) vines[i].Stun(seconds);
            }
        }

        // ---------------- beam hooks ----------------
        internal static void BeamSeen(UnitRef mark, UnitRef attacker, Vector3 from)
        {
            // Each Biollante in All checks the beam separately. An error in one is logged once and
            // does not stop the others.
            for (int i = 0; i < All.Count; i++)
            {
                Biollante b = All[i];
                if (b == null || !b.Fighting || attacker == null || attacker.unit == null) continue;
                try { b.SeeBeam(mark, attacker); }
                catch (Exception e) { Plugin.WarnOnce("bisee", "Biollante error (beam): " + e.Message); }
            }
        }

        private void SeeBeam(UnitRef mark, UnitRef attacker)
        {
            // A beam at her may raise the bulwark: not while under ground,
            // blooming or with bound vines, not with fewer than two whole
            // vines, not within its cooldown, and only on most rolls.
            if (mark != u || !u.IsEnemyOf(attacker) || under > 0.3f) return;
            float now = Time.time;
            if (bulwarkUp || blooming || now - lastBulwark < Cd(20f) || VinesWhole < 2
                || now < vinesBoundUntil) return;
            // One beam in five is ignored even when every other condition is met.
            if (UnityEngine.Random.value > 0.8f) return;
            if (busy)
            {
                // A move holding the camera for a cinematic is never broken by the bulwark.
                if (cineHeld) return;
                Interrupt();
            }
            StartCoroutine(Run(LivingBulwark(attacker)));
        }

        // ---------------- coroutine plumbing ----------------
        private IEnumerator Run(IEnumerator move)
        {
            // busy stays true until EndMove; Think and the hooks use it to tell whether a move is
            // running.
            busy = true;
            // A move may yield another routine (yield return Over(...)); that one is stepped in
            // its place until it ends, and then the move goes on.
            var stack = new Stack<IEnumerator>();
            stack.Push(move);
            while (true)
            {
                bool go;
                UnitRef prev = Combat.Actor;
                // She is the actor only while her routine steps. The previous actor is restored
                // each frame.
                Combat.Actor = u;     // every sweep she makes is hers
                try { go = !dying && !dead && Combat.Step(stack); }
                catch (Exception e)
                {
                    // An error ends the move but still runs the normal cleanup below.
                    Plugin.WarnOnce("bimove", "Biollante move error: " + e);
                    go = false;
                }
                finally { Combat.Actor = prev; }
                if (!go) break;
                yield return null;
            }
            // Death skips cleanup and does not clear busy.
            if (dying || dead) yield break;
            ReleaseAll();
            EndMove();
        }

        private void ReleaseAll()
        {
            // Releasing vine claims and any held foe here means a cut-short move cannot leave a
            // foe gripped.
            for (int i = 0; i < 4; i++) vines[i].claimed = false;
            if (gripped != null)
            {
                UnitRef g = gripped;
                gripped = null;
                if (g.unit != null) KaijuOps.Unbid(g);
            }
            bulwarkUp = false;
            blooming = false;
            cineHeld = false;
            // She is snapped back to the surface unless a surfacing move is bringing her up.
            if (under > 0f && !surfacing) under = 0f;
            surfacing = false;
            air = 0f;
            airPitch = 0f;
            // Foes flung by a leap and still held are let go before the list is cleared.
            for (int i = 0; i < leapFlung.Count; i++) if (leapFlung[i].held) FlingEnd(leapFlung[i]);
            leapFlung.Clear();
        }

        private void EndMove()
        {
            Combat.EndActor(u);
            busy = false;
            // An active ult ends when its move ends.
            if (ultOn) UltDone();     // the ult ends with its sequence
            Settle();
            // The next move comes 0.3 to 0.7 s later, or 0.18 to 0.42 s when Desperate.
            nextMoveAt = Time.time + UnityEngine.Random.Range(0.3f, 0.7f) * (Desperate ? 0.6f : 1f);
        }

        // Cuts the current move short and puts every part back.
        private void Interrupt()
        {
            // StopAllCoroutines also stops the running Run, whose own cleanup will then never run.
            // That is why ReleaseAll and EndMove follow directly here.
            StopAllCoroutines();
            ScreenFx.EndHitstopNow();
            ReleaseAll();
            EndMove();
        }

        private IEnumerator Wait(float seconds)
        {
            float t = 0f;
            // Counts frame time, so a pause that stops deltaTime also stops the wait.
            while (t < seconds) { t += Time.deltaTime; yield return null; }
        }

        private IEnumerator Over(float seconds, Action<float, float> step)
        {
            float t = 0f;
            while (t < seconds)
            {
                float dt = Time.deltaTime;
                t += dt;
                // step receives progress clamped to 0..1 and the frame time. The last call always
                // gets 1, but with seconds of 0 or less step is never called.
                step(Mathf.Clamp01(t / seconds), dt);
                yield return null;
            }
        }
    }
}
