/*
 * Runs the creature's defensive beam moves, its mutation-driven attacks and four back tendrils.
 * Brace turns the creature from an incoming beam and reflects it. CannonClash pushes its own beam
 * against the incoming one. Both loops read beamFrom and beamSeenAt, set shared pose fields such
 * as crouch, headLook, decoy and invulnUntil, and finish by stepping Recover or Down inline.
 * ThinkDna2 and TkPick only choose a coroutine for the caller to start. OVinesTick runs every
 * frame: it builds the tendril models lazily, advances each vine's strike states, solves its chain
 * of points and poses the bones through LayOVine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Orga : MonoBehaviour, IKaiju, IBeamEvader, IClashRole, IClashSwatter
    {
        /// <summary>
        /// Holds a braced pose for up to 9 s. While a beam has been seen in the last 0.3 s, it
        /// draws a reflection off the decoy point, slides back and hurts the attacker every 0.25 s.
        /// hurtT starts at 0, so the first hit lands at once and a 2 s beam gives about 8 hits of
        /// Dmg(70).
        /// </summary>
        private IEnumerator Brace(UnitRef attacker)
        {
            bracing = true; headBusy = true;
            // Created once and reused by later braces; Off() is called on every exit path so it
            // never stays drawn.
            if (reflectBeam == null) reflectBeam = new BeBeam(root, Pal.A(Color.white, .4f), Pal.A(Color.white, .7f), Color.white);
            float tt = 0f, hurtT = 0f; bool seen = false;
            while (tt < 9f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                // Refreshed every frame, so invulnerability lapses 0.3 s after the loop stops.
                invulnUntil = Time.time + 0.30f;
                // The heading of pos minus the source points away from the beam, so the creature
                // turns its back to it at up to 360°/s. A zero beamFrom means no source is known,
                // and the attacker's aim point is used instead.
                Vector3 to = pos - (beamFrom.sqrMagnitude > 0f ? beamFrom : Aim(attacker)); to.y = 0f;
                if (to.sqrMagnitude > 1e-4f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 360f * dt);
                crouch = 1.2f; lean = 50f;
                for (int i = 0; i < 2; i++)
                {
                    armW[i] = ArmOk(i) ? 1f : 0f;
                    armAim[i] = OnGround(Shoulder(i) + fwd * (2.5f * S)) + Vector3.up * (1f * S);
                    fist[i] = 0f;
                }
                headLook = HeadPos + fwd * 6f * S + Vector3.down * 3f * S;
                tailLift = -10f;
                decoy = ShellPoint;
                if (Time.time - beamSeenAt < 0.30f)
                {
                    seen = true;
                    // The reflection runs from the decoy toward a point 2·S beyond the source on
                    // the far side, and is drawn 95% of the way there.
                    Vector3 offBeam = beamFrom + (decoy - beamFrom).normalized * (-2.0f * S);
                    Color sc = Color.Lerp(beamCol, Color.white, 0.6f);
                    reflectBeam.Set(decoy, Vector3.Lerp(decoy, offBeam, 0.95f), 0.9f * S);
                    Fx.Star(decoy, 6f * S, sc, 0.08f);
                    Fx3D.Sparks(decoy, UnityEngine.Random.onUnitSphere + Vector3.up, 6, 16f, sc, beamCol, 0.06f);
                    Fx3D.Flash(decoy, beamCol, 30f * S, 4f, 0.08f);
                    // The two negations cancel, so the creature slides along the source-to-decoy
                    // direction, away from the beam, at 1.2·S per second.
                    MoveBy(-Flat(decoy - beamFrom) * (-1.2f * S * dt), false);
                    sagVel -= 0.5f * S * dt * 30f;
                    ScreenFx.Shake(0.8f, 0.10f);
                    hurtT -= dt;
                    // hurtT only counts down during beam contact, so the damage rate follows
                    // contact time, not loop time.
                    if (hurtT <= 0f && attacker.unit != null && !attacker.Dead)
                    {
                        hurtT = 0.25f;
                        Hurt(attacker, Dmg(70f), Vector3.zero);
                        Fx.Star(Aim(attacker), 5f * S, sc, 0.10f);
                    }
                }
                else
                {
                    reflectBeam.Off();
                    // Ends 0.5 s after a seen beam stops, or at 6 s if no beam ever arrived.
                    if ((seen && Time.time - beamSeenAt > 0.5f) || (!seen && tt > 6f)) break;
                }
                yield return null;
            }
            reflectBeam.Off();
            // The extra blast needs a reflected beam and a giant attacker that is still alive.
            if (seen && attacker.unit != null && !attacker.Dead && attacker.Giant)
            {
                Share(attacker, 0.08f);
                VfxKit.Explosion(Aim(attacker), 1.6f * S, BlastKind.Atomic);
            }
            evading = false; bracing = false;
            // A longer 0.6 s window covers the move into recovery.
            invulnUntil = Time.time + 0.6f;
            // Stepping Recover here keeps this coroutine running until recovery ends, so anything
            // waiting on Brace waits through it.
            IEnumerator rec = Recover(0.7f);
            while (rec.MoveNext()) yield return null;
        }

        /// <summary>
        /// Answers a beam with the cannon for up to 7 s. clashPush is the fraction of the way from
        /// the cannon to the beam source where the two beams meet. It starts at 0.5 and drifts 0.22
        /// per second toward the side Wins chose, plus a ±0.15/s wobble. A winner reaches about
        /// 0.94 after 2 s of contact, and Clamp01 holds it at 1.
        /// </summary>
        private IEnumerator CannonClash(UnitRef attacker)
        {
            cannon = 0f; cannonClash = true; clashWith = attacker; headBusy = true;
            if (cannonBeam == null) { cannonBeam = new BeBeam(root, Pal.A(OrPal.GoldDeep, 0.55f), Pal.A(OrPal.Gold, 0.85f), OrPal.GoldHot); cannonBeam.style = BeamStyle.Electric; }
            // The outcome is fixed here, once; clashPush only shows it.
            bool win = Wins(attacker); clashPush = 0.5f;
            float t = 0f, fx = 0f; bool met = false;
            while (t < 7f && attacker.unit != null && !attacker.Dead)
            {
                float dt = Time.deltaTime; t += dt;
                invulnUntil = Time.time + 0.3f;
                TurnTo(Foot(attacker), 120f, dt);
                twist = -16f;
                crouch = 0.4f;
                Vector3 from = CannonPos;
                Vector3 aim = beamFrom.sqrMagnitude > 0f ? beamFrom : Aim(attacker);
                if (Time.time - beamSeenAt < 0.3f)
                {
                    met = true;
                    clashPush = Mathf.Clamp01(clashPush + ((win ? 0.22f : -0.22f) * dt) + Mathf.Sin(Time.time * 7f) * 0.15f * dt);
                    Vector3 to = Vector3.Lerp(from, aim, clashPush);
                    decoy = to;
                    cannonBeam.Set(from, to, 1.3f * S);
                    VfxBeam.Draw(BeamStyle.Electric, from, to, 1.1f * S, GetInstanceID() * 8 + 2);
                    headLook = to; jawWant = 1f; roarK = 0.6f;
                    ScreenFx.Shake(1.0f, 0.10f);
                    fx -= dt;
                    // Impact effects are throttled to one burst per 0.05 s.
                    if (fx <= 0f)
                    {
                        fx = 0.05f;
                        Fx.Clash(to, (from - aim).normalized, true);
                        Fx3D.Flash(to, Color.Lerp(OrPal.Gold, beamCol, 0.5f), 40f * S, 6f, 0.08f);
                        Fx3D.Sparks(to, UnityEngine.Random.onUnitSphere, 8, 18f, OrPal.GoldHot, beamCol, 0.06f);
                    }
                    yield return null;
                }
                else
                {
                    // Before the beams meet, the decoy sits midway and the charge effect fills
                    // over 1.5 s.
                    decoy = Vector3.Lerp(from, aim, 0.5f);
                    VfxKit.Charge(from, (aim - from).normalized, UnityEngine.Mathf.Clamp01(t / 1.5f), 0.9f * S, BeamStyle.Electric, (GetInstanceID() * 8) + 1);
                    // Stops once a met beam is gone, or after 6 s without contact; the loop also
                    // ends if the attacker dies.
                    if (met || t > 6f) break;
                    yield return null;
                }
            }
            cannonBeam.Off();
            cannonClash = false;
            evading = false;
            roarK = 0f;
            IEnumerator next;
            if (met)
            {
                // A loss, or an attacker that died during contact, takes the else branch.
                if (win && attacker.unit != null && !attacker.Dead)
                {
                    Detonate(Aim(attacker), attacker);
                    Share(attacker, 0.04f);
                }
                else
                {
                    VfxKit.Explosion(C, 2f * S, BlastKind.Electric);
                    LoseShare(0.12f);
                    // Down's yielded values are passed on. yield break then skips Recover, because
                    // Down stands in for it.
                    next = Down(-fwd, 1.2f);
                    while (next.MoveNext()) yield return next.Current;
                    yield break;
                }
            }
            // Reached after a win, or when the beams never met.
            next = Recover(0.6f);
            while (next.MoveNext()) yield return null;
        }
        /// <summary>
        /// Fires only with mutation slot 3 active, a live target and a 40% roll, since values above
        /// 0.4 return early. Giants are shoved 9·S away; small units are flung at 34 horizontally
        /// and 16 upward.
        /// </summary>
        private void RodanBurst(UnitRef t, Vector3 at)
        {
            if (!mutated[3] || UnityEngine.Random.value > 0.4f || t == null || t.unit == null || t.Dead) return;
            RodanBlaze(at, 1.1f);
            Vector3 awayDir = Flat(Foot(t) - pos);
            Hurt(t, Dmg(180f), Vector3.zero);
            if (t.Giant) this.Shove(t, awayDir, 9f * S, 0.6f, false);
            else Hydra.Fling(t, awayDir * 34f + Vector3.up * 16f);
        }
        /// <summary>
        /// Every effect size scales with scale; at 1.1 the ember count is (int)15.4 = 15. Setting
        /// crackFlare to 1 restarts that flare.
        /// </summary>
        private void RodanBlaze(Vector3 at, float scale)
        {
            Fx3D.Fireball(at, 2.2f * S * scale); Fx3D.Embers(at, (int)(14f * scale), 3f * S * scale);
            Fx3D.Flash(at, PhPal.Fire, 30f * S * scale, 5f, 0.20f); Fx.Star(at, 5f * S * scale, PhPal.FireCore, 0.12f);
            crackFlare = 1f;
        }

        /// <summary>
        /// Maps a mutation index to a display label. Indices 0–8 have their own labels; any other
        /// value, including negatives, gets the default.
        /// </summary>
        private static string DnaName(int i)
        {
            switch (i)
            {
                case 0: return "Godzilla";
                case 1: return "Ghidorah";
                case 2: return "Anguirus";
                case 3: return "Rodan";
                case 4: return "Kiryu (berserk)";
                case 5: return "Gigan";
                case 6: return "Mothra";
                case 7: return "SpaceGodzilla";
                case 8: return "Biollante";
                default: return "Kiryu";
            }
        }

        // Their own clocks, their own range bands.
        private IEnumerator ThinkDna2(UnitRef t, float d)
        {
            // Checks the mutation moves in a fixed order and returns the first whose cooldown,
            // distance band and coin flip all pass. Returns null so the caller can fall back. The
            // move is returned unstarted, and the last-use times are only read here.
            float now = Time.time;
            // Fires below 70% health or with the foe within 20·S, at most once per 30 s.
            if (mutated[6] && now - lastScales > 30f && ((hp < 0.7f * maxHp) || d < 20f * S) && UnityEngine.Random.value < 0.5f)
                return GoldenScales();
            // Needs at least one working arm.
            if (mutated[5] && now - lastScythe > 12f && d < 12f * S && (ArmOk(0) || ArmOk(1)) && UnityEngine.Random.value < 0.55f)
                return ScythingArms(t);
            if (mutated[7])
            {
                // With slot 7, a telekinetic pick takes priority. The eruption below is only tried
                // when TkPick returns null.
                IEnumerator tk = TkPick(t, d);
                if (tk != null) return tk;
            }
            if (mutated[7] && now - lastErupt > 18f && d > 10f * S && d < 90f * S && UnityEngine.Random.value < 0.5f)
                return CrystalEruption(t);
            // Both this and the next move need partGone[2] false.
            if (mutated[8] && now - lastSpew > 16f && d > 8f * S && d < 60f * S && !partGone[2] && UnityEngine.Random.value < 0.5f)
                return AcidSpew(t);
            if (mutated[9] && now - lastZero > 22f && d > 8f * S && d < 70f * S && !partGone[2] && UnityEngine.Random.value < 0.5f)
                return AbsoluteZero(t);
            return null;
        }

        /// <summary>
        /// With slot 8 active and not drained, heals 1% of maxHp every 3 s: 10 per tick for 1000
        /// max, capped at maxHp. The timer resets even at full health, so no heal is banked.
        /// </summary>
        private void Dna2Tick(float dt)
        {
            if (!mutated[8] || Drained) return;
            bioHealT += dt;
            if (bioHealT < 3f) return;
            bioHealT = 0f;
            if (hp < maxHp)
            {
                hp = Mathf.Min(maxHp, hp + 0.01f * maxHp);
                Fx3D.Sparks(C, Vector3.up, 3, 3f, new Color(1f, .86f, .40f), new Color(.74f, .95f, .18f), 0.05f);
            }
        }

        // ---- Biollante's vines ----
        // Four tendrils from his back, two high and two low on alternating sides. They lash at
        // anything in reach, can be torn off by a fresh wound, and grow back after a while.
        private void BuildOVines()
        {
            // ovFailed latches, so a build that threw is not retried every frame.
            if (ovBuilt || ovFailed) return;
            try
            {
                // Vines 0 and 1 sit high (0.85 along joint[0]→joint[1]) and 2 and 3 low (0.3);
                // even indices go to side -1 and odd to +1.
                for (int i = 0; i < 4; i++)
                {
                    OVine v = new OVine { skin = new ModelSkin("BiollanteTendril", root) };
                    v.side = i % 2 == 0 ? -1f : 1f;
                    v.height = i < 2 ? 0.85f : 0.3f;
                    v.phase = i * 1.7f;
                    // A random first cooldown of 1–3 s staggers the opening strikes.
                    v.cd = UnityEngine.Random.Range(1f, 3f);
                    ShowOVine(v, false);
                    ovines[i] = v;
                }
                // Rest lengths of bones T_0…T_10 are measured once on vine 0 and shared by all
                // four. Each is floored at 0.05, so later divisions by ovSeg and ovModelLen never
                // hit zero.
                ovSeg = new float[10];
                ovModelLen = 0f;
                for (int i = 0; i < 10; i++)
                {
                    Vector3 a = ovines[0].skin.Rest("T_" + i).GetColumn(3);
                    Vector3 b = ovines[0].skin.Rest("T_" + (i + 1)).GetColumn(3);
                    ovSeg[i] = Mathf.Max(0.05f, (b - a).magnitude);
                    ovModelLen += ovSeg[i];
                }
                ovBuilt = true;
            }
            catch (Exception e)
            {
                // ovBuilt stays false, so any vines already made are never ticked or shown.
                ovFailed = true;
                Plugin.WarnOnce("orga-vines", "Orga's Biollante tendrils could not be built: " + e.Message);
            }
        }

        private static void ShowOVine(OVine v, bool on)
        {
            // Renderers are touched only when visibility changes.
            if (v.shown == on) return;
            v.shown = on;
            for (int i = 0; i < v.skin.renderers.Length; i++)
                if (v.skin.renderers[i] != null) v.skin.renderers[i].enabled = on;
        }

        private void SeverOVine(OVine v, Vector3 from)
        {
            // Only a live vine whose chain has been laid out can be cut, so p[5] holds a real
            // position.
            if (v == null || v.dead || !v.set) return;
            v.dead = true;
            v.state = 0;
            // The vine becomes eligible to regrow 9 s later; OVinesTick handles the shrink and
            // regrowth.
            v.regrowAt = Time.time + 9f;
            Vector3 at = v.p[5];
            Fx3D.Sparks(at, Vector3.up, 10, 8f, OvSap, new Color(.3f, .5f, .1f), 0.06f);
            for (int i = 0; i < 6; i++)
                Chunks.Emit(ChunkKind.Blood, at, (at - from).normalized * 6f + Vector3.up * 5f + UnityEngine.Random.insideUnitSphere * 3f,
                    OvSap, new Color(.35f, .55f, .1f), 0.25f * S, 0.05f, 0.9f, 18f, 0.4f, groundY);
            VfxKit.Strike(at, (at - from).normalized, 1.8f * S, OvSap);
            Sfx.Cue(KaijuCue.BioPain, at, 0.6f);
        }

        private void OVinesTick(float dt)
        {
            // Vines exist only with slot 8 active, not drained and not dead. Otherwise they shrink
            // away but keep being ticked.
            bool on = mutated[8] && !Drained && !dead;
            if (on && !ovBuilt) BuildOVines();
            if (!ovBuilt) return;
            float now = Time.time;
            if (on)
            {
                // a fresh wound may tear one off
                if (ovHpSeen > 0f && ovHpSeen - hp > 0.03f * maxHp && UnityEngine.Random.value < 0.35f)
                {
                    // Fires when hp fell more than 3% of maxHp since the last tick (30 for a 1000
                    // max) and a 35% roll passes. Starting at a random index and wrapping cuts one
                    // random standing vine. ovHpSeen > 0 skips the first frame.
                    int first = UnityEngine.Random.Range(0, 4);
                    for (int i = 0; i < 4; i++)
                    {
                        OVine v = ovines[(first + i) % 4];
                        if (!v.dead && v.set) { SeverOVine(v, C + fwd * (4f * S)); break; }
                    }
                }
                // Updated only while on, so damage taken while off can tear a vine when it comes
                // back.
                ovHpSeen = hp;
            }
            // side is the local right of world[1]; back is perpendicular to the joint[0]→joint[1]
            // spine and to side.
            Vector3 side = world[1] * Vector3.right;
            Vector3 back = Vector3.Cross((joint[1] - joint[0]).normalized, side).normalized;
            // L, the vine's current length, is reach times grow, floored at 5% of reach.
            float reach = 13f * S;
            for (int j = 0; j < 4; j++)
            {
                OVine v = ovines[j];
                if (v.dead)
                {
                    // Dead vines shrink fast, at 5/s. Regrowth restarts from grow 0 with set
                    // cleared, so the chain re-seeds at the bud.
                    v.grow = Mathf.MoveTowards(v.grow, 0f, dt * 5f);
                    if (now >= v.regrowAt && on)
                    {
                        v.dead = false; v.grow = 0f; v.set = false;
                        Vector3 bud = Vector3.Lerp(joint[0], joint[1], v.height) + back * (1.6f * S) + side * (v.side * 1.2f * S);
                        Fx3D.Sparks(bud, back + Vector3.up, 8, 5f, OvSap, Color.white, 0.05f);
                        Glyphs.Glow(bud, 0.3f * S, 2f * S, Pal.A(OvSap, 0.6f), 0.4f, true);
                    }
                }
                else v.grow = Mathf.MoveTowards(v.grow, on ? grow[8] : 0f, dt * 0.6f);

                bool visible = on && v.grow > 0.01f && !v.dead;
                ShowOVine(v, visible);
                // Hidden vines drop their chain and any strike, so they re-seed when they show
                // again.
                if (!visible) { v.set = false; v.state = 0; continue; }

                Vector3 rootAt = Vector3.Lerp(joint[0], joint[1], v.height) + back * (1.6f * S) + side * (v.side * 1.2f * S);
                float L = reach * Mathf.Max(0.05f, v.grow);
                Vector3 outward = side * v.side;
                // The idle tip sits at 78% of L in a fixed up, back and outward direction, swayed
                // by three sines of different rates offset by phase.
                Vector3 idle = rootAt + (back * 0.75f + Vector3.up * 0.85f + outward * 0.55f).normalized * (L * 0.78f)
                    + (outward * Mathf.Sin(now * 1.3f + v.phase)
                       + Vector3.up * 0.6f * Mathf.Sin(now * 1.7f + v.phase * 2f)
                       + fwd * 0.4f * Mathf.Sin(now * 0.9f + v.phase)) * (1.4f * S);
                Vector3 tip = idle;
                float follow = 10f;
                v.cd -= dt;
                // States run 0 idle, 1 cock (0.32 s), 2 lash (0.16 s), 3 return (0.5 s), then a
                // 1.4–3 s cooldown. New targets are picked only when idle with the cooldown spent.
                if (v.state == 0 && v.cd <= 0f && Fighting && !busyDying) PickOVineTarget(v, rootAt, L);
                if (v.state != 0)
                {
                    v.st += dt;
                    bool alive = v.target != null && v.target.unit != null && !v.target.Dead;
                    if (v.state == 1)
                    {
                        // cock back
                        v.cocked = rootAt + (Vector3.up + back * 0.7f + outward * 0.35f).normalized * (L * 0.6f);
                        tip = v.cocked; follow = 14f;
                        // The mark keeps tracking the target while cocking and freezes once the
                        // lash starts.
                        if (alive) v.strikeTo = v.target.Giant ? Aim(v.target) : v.target.Center;
                        if (v.st >= 0.32f) { v.state = 2; v.st = 0f; }
                    }
                    else if (v.state == 2)
                    {
                        // lash through the mark
                        float k = Mathf.Clamp01(v.st / 0.16f);
                        // The lash overshoots the mark by 1.2·S along the root-to-mark line.
                        Vector3 past = v.strikeTo + (v.strikeTo - rootAt).normalized * (1.2f * S);
                        tip = Vector3.Lerp(v.cocked, past, Fx.SS(0f, 1f, k));
                        follow = 45f;
                        // Runs once, at the end of the lash. OVineHit skips damage if the target
                        // died.
                        if (k >= 1f) { OVineHit(v, alive); v.state = 3; v.st = 0f; }
                    }
                    else
                    {
                        // draw back to idle
                        tip = Vector3.Lerp(v.strikeTo, idle, Fx.SS(0f, 1f, v.st / 0.5f));
                        follow = 12f;
                        if (v.st >= 0.5f) { v.state = 0; v.cd = UnityEngine.Random.Range(1.4f, 3f); }
                    }
                }
                Vector3 span = tip - rootAt;
                // Keeps the tip within 97% of L so the fixed-length chain can reach it.
                if (span.magnitude > L * 0.97f) tip = rootAt + span.normalized * (L * 0.97f);
                Vector3 knee = rootAt + (back * 0.6f + Vector3.up * 0.8f).normalized * (L * 0.35f);
                if (!v.set)
                {
                    v.set = true;
                    // The chain is seeded as a short straight run backward from the root, then
                    // eased toward its shape.
                    for (int i = 0; i < 11; i++) v.p[i] = Vector3.Lerp(rootAt, rootAt + back * (0.5f * S), i / 10f);
                }
                v.p[0] = rootAt;
                for (int i = 1; i < 11; i++)
                {
                    float f = i / 10f;
                    // The wanted shape is a cubic Bézier through the knee. A travelling wave
                    // across it peaks mid-length at 0.45·S and is cut to 20% during the lash.
                    Vector3 want = Hydra.Bez(rootAt, knee, Vector3.Lerp(knee, tip, 0.6f), tip, f);
                    Vector3 dir = (tip - rootAt).sqrMagnitude > 1e-4f ? (tip - rootAt).normalized : Vector3.up;
                    want += Vector3.Cross(dir, back) * (Mathf.Sin(now * 4.2f - f * 6f + v.phase) * 0.45f * S * Mathf.Sin(f * Mathf.PI) * (v.state == 2 ? 0.2f : 1f));
                    // Exponential easing keeps the follow rate frame-independent. Near the root
                    // the rate is 1.15×follow and at the tip 0.65×; with follow 10 the tip moves
                    // at rate 6.5.
                    v.p[i] = Vector3.Lerp(v.p[i], want, 1f - Mathf.Exp(-(follow * (1.15f - 0.5f * f)) * dt));
                }
                // hold every segment to its share of the length
                for (int i = 0; i < 10; i++)
                {
                    // Each segment gets its rest share of L, so a vine at half the model length
                    // has every segment at half its rest length. Walking from the root makes the
                    // total exactly L.
                    float segLen = ovSeg[i] * L / ovModelLen;
                    Vector3 seg = v.p[i + 1] - v.p[i];
                    float m = seg.magnitude;
                    v.p[i + 1] = v.p[i] + (m > 1e-5f ? seg / m : back) * segLen;
                }
                LayOVine(v, L);
            }
        }

        private bool busyDying { get { return dying || dead; } }
        private void LayOVine(OVine v, float L)
        {
            // k is the scale against the rest model; girth thickens with length.
            float k = L / ovModelLen;
            float girth = 1.3f * k;
            Vector3 prevN = Vector3.up;
            for (int i = 0; i < 10; i++)
            {
                Vector3 seg = v.p[i + 1] - v.p[i];
                float slen = seg.magnitude;
                Vector3 sdir = slen > 1e-5f ? seg / slen : Vector3.up;
                // Carries the previous normal along the chain, removing its component along the
                // segment, so bones don't twist between segments.
                Vector3 pn = prevN - sdir * Vector3.Dot(prevN, sdir);
                // Falls back to a fresh perpendicular when the segment is parallel to the carried
                // normal.
                prevN = pn.sqrMagnitude > 1e-6f ? pn.normalized : Vector3.Cross(sdir, Vector3.right).normalized;
                v.skin.Pose("T_" + i, v.p[i], Quaternion.LookRotation(sdir, prevN),
                    new Vector3(girth, girth, Mathf.Max(0.02f, slen / ovSeg[i])));
            }
            // The tip bone only follows T_9. Bounds are a 40·S box around the middle point.
            v.skin.Relative("T_10", "T_9", 1f);
            v.skin.Bone("T_10").localScale = Vector3.one * girth;
            v.skin.Bounds(v.p[5], 40f * S);
        }

        // Giants first, the nearest in reach; otherwise a small one by chance.
        private void PickOVineTarget(OVine v, Vector3 from, float L)
        {
            // Giant distance is measured to the aim point minus half the girth, so the body's
            // surface counts. The first giant in 95% of L replaces any small pick, and later
            // giants must be closer. Small foes are picked by a 50% roll and must also be closer
            // than the last small pick. With no pick, the vine retries in 0.4 s.
            UnitRef pick = null;
            float best = L * 0.95f;
            bool giant = false;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f == null || f.unit == null || f.Dead) continue;
                float d = ((f.Giant ? Aim(f) : f.Center) - from).magnitude - (f.Giant ? 0.5f * KaijuOps.Girth(f) : 0f);
                if (d > (f.Giant && !giant ? L * 0.95f : best)) continue;
                if (f.Giant && (!giant || d < best)) { pick = f; best = d; giant = true; continue; }
                if (!giant && UnityEngine.Random.value < 0.5f) { pick = f; best = d; }
            }
            if (pick == null) { v.cd = 0.4f; return; }
            v.target = pick;
            v.state = 1;
            v.st = 0f;
            v.strikeTo = pick.Giant ? Aim(pick) : pick.Center;
        }

        private void OVineHit(OVine v, bool alive)
        {
            // The tip is read before the alive check, but it is only used when the target lives.
            Vector3 tip = v.p[10];
            if (!alive) return;
            UnitRef t = v.target;
            Vector3 dir = (v.strikeTo - v.p[0]).normalized;
            // Giants take Dmg(90) and bleeding, and with a 12% roll the vine is cut off on impact.
            // Exceptions from Bleeding are dropped so the strike effects still play.
            if (t.Giant)
            {
                Hurt(t, Dmg(90f), Vector3.zero);
                try { Bleeding.Inflict(t, u, tip, dir, 0.8f, 5f); } catch (Exception) { }
                VfxKit.Strike(tip, dir, 1.6f * S, Color.white);
                Fx3D.Sparks(tip, -dir + Vector3.up, 5, 8f, Color.white, OvSap, 0.05f);
                ScreenFx.Shake(0.3f, 0.1f);
                Sfx.Cue(KaijuCue.Smack, tip, 0.5f);
                if (UnityEngine.Random.value < 0.12f) SeverOVine(v, Aim(t));
            }
            else
            {
                // Small targets take Dmg(320) with knockback, and a 1.6·S splash catches up to 6
                // nearby units.
                Hurt(t, Dmg(320f), dir * 14f + Vector3.up * 9f);
                SmallHit(tip, 1.6f * S, 220f, dir * 10f + Vector3.up * 8f, 6);
                Fx3D.Sparks(tip, Vector3.up, 4, 6f, Color.white, OvSap, 0.05f);
            }
        }

        private IEnumerator TkPick(UnitRef t, float d)
        {
            // The slam needs a free giant with no bio or orga reference, 10–60·S away and off a 20
            // s cooldown. The barrage needs 10–80·S and a 14 s cooldown; each passes a 50% roll.
            float now = Time.time;
            if (t != null && t.Giant && t.bio == null && t.orga == null && now - lastTkSlam > 20f && d > 10f * S && d < 60f * S && Combat.Free(t) && UnityEngine.Random.value < 0.5f)
                return TelekineticSlam(t);
            if (now - lastTkBarrage > 14f && d > 10f * S && d < 80f * S && UnityEngine.Random.value < 0.5f)
                return TelekineticBarrage(t);
            return null;
        }

        /// <summary>
        /// Passes damage through unchanged; every damage amount in this file goes through it.
        /// </summary>
        private float Dmg(float d) { return d; }

        private Vector3 StrikeAt(UnitRef t, float extra = 0f)
        {
            // Clamps the horizontal reach to 8.5·S + extra while keeping the target's height. With
            // S = 1 and a target 20 away flat, the point lands 8.5 out.
            Vector3 at = Aim(t);
            Vector3 flat = at - C; flat.y = 0f;
            float reach = 8.5f * S + extra;
            if (flat.magnitude > reach) at = C + flat.normalized * reach + Vector3.up * (at.y - C.y);
            return at;
        }

        private bool Connects(UnitRef t, float reach)
        {
            // A hit needs the foot within reach plus size and within 70° of facing. Giants count
            // as at least 3.2·S wide, small units as half their size.
            if (t == null || t.unit == null || t.Dead) return false;
            float size = t.Giant ? Mathf.Max(3.2f * S, KaijuOps.Girth(t)) : 0.5f * Hydra.SizeOf(t);
            return Hydra.Flat(Foot(t), pos) < reach + size && Vector3.Angle(Foot(t) - pos, fwd) < 70f;
        }

        private static Vector3 Flat(Vector3 v)
        {
            // Returns a horizontal unit direction, or world forward when the vector is nearly
            // vertical or zero.
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        private int SmallHit(Vector3 at, float radius, float dmg, Vector3 vel, int max)
        {
            // caught is a shared list refilled by SmallIn, so its contents hold only until the
            // next call.
            SmallIn(at, radius, caught, max);
            for (int i = 0; i < caught.Count; i++)
            {
                UnitRef c = caught[i];
                Vector3 away = c.Center - at; away.y = 0f;
                // Each victim gets vel plus an outward push of 25% of vel's speed, or along fwd
                // when it stands at the centre.
                Vector3 fling = vel + (away.sqrMagnitude > 1e-4f ? away.normalized : fwd) * (vel.magnitude * 0.25f);
                Hurt(c, Dmg(dmg), Vector3.zero);
                Hydra.Fling(c, fling);
                Crater.Track(c, Hydra.SizeOf(c));
            }
            return caught.Count;
        }

        // Swallow whole.
        private IEnumerator Devour(UnitRef t)
        {
            // The damage is four times the target's max health, divided by the OrDamage setting,
            // which is floored at 0.01.
            mouthful = t;
            Hurt(t, t.MaxHealth * 4f / Mathf.Max(0.01f, Plugin.OrDamage.Value), Vector3.zero);
            // Chews for 1.1 s with three jaw pulses, lifting the head and dropping blood now and
            // then.
            IEnumerator chew = Over(1.1f, (q, h) =>
            {
                jawWant = 0.45f * Mathf.Abs(Mathf.Sin(q * Mathf.PI * 3f));
                headReach = 0.6f;
                headLook = HeadPos + fwd * (8f * S) + Vector3.up * (4f * S * q);
                if (UnityEngine.Random.value < 0.25f)
                    Chunks.Emit(ChunkKind.Blood, Mouth, UnityEngine.Random.insideUnitSphere * 3f + Vector3.down * 2f,
                        OrPal.Flesh, OrPal.Tissue, 0.15f * S, 0.04f, 0.6f, 18f, 0.5f, groundY);
            });
            while (chew.MoveNext()) yield return null;
            // After chewing, the target's renderers are hidden and it is carried at C. Then the
            // body sags and 1% of maxHp is restored.
            mouthful = null;
            if (t.go != null)
                foreach (Renderer r in t.go.GetComponentsInChildren<Renderer>(true))
                    if (r != null) r.enabled = false;
            if (t.unit != null) Hydra.Carry(t, C);
            sagVel -= 0.8f * S;
            hp = Mathf.Min(maxHp, hp + 0.01f * maxHp);
        }

        private void Reach(UnitRef t, float q)
        {
            // Grabs once the reach is 75% done; the reference check stops a held target from being
            // taken twice.
            if (q < 0.75f || ReferenceEquals(held, t)) return;
            Take(t);
        }

        // Wait a moment, then keep the target down for a while.
        private IEnumerator KeepDown(UnitRef t, float after, float seconds)
        {
            float tt = 0f;
            while (tt < after)
            {
                tt += Time.deltaTime;
                yield return null;
            }
            // The target is rechecked after the wait, since it may have died meanwhile.
            if (t == null || t.unit == null || t.Dead) yield break;
            if (t.beast != null) t.beast.StayDown(seconds);
            else if (t.hydra != null) t.hydra.StayDown(seconds);
        }

        private void Leap(UnitRef t, Vector3 delta, float seconds)
        {
            if (t == null || t.unit == null) return;
            // Giants are moved over time by LeapOn. Small units get one push of 18 along delta
            // plus 8 upward, and seconds is unused for them.
            if (t.Giant)
            {
                StartCoroutine(LeapOn(t, delta, seconds));
                return;
            }
            t.Push(delta.normalized * 18f + Vector3.up * 8f);
        }
    }
}
