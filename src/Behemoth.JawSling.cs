/*
 * Drives the behemoth's steam effects, its choice of attack, the jaw-sling attack, grabbing and
 * releasing foes, and the effects for slams, stomps, tail hits and skids. Think picks at most one
 * action per call from cooldown timestamps, distance and random rolls, then starts it as a
 * coroutine through Run. The coroutines steer the body only by writing shared pose fields
 * (headAim, headLook, jawWant, crouch, pitchAdd, roll, twist, yaw) each frame. JawSling sets
 * headBusy when it starts and clears it on every exit path. Take, Keep and Loose share the gripped
 * field and are called in that order: seize, hold each frame, then let go.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Behemoth : MonoBehaviour, IKaiju
    {
        // ---------------------------------------------------------------- state & pose
        private void SteamTick(float dt)
        {
            if (heat <= 0.03f || !poseSet) return;                     // steam from the back only shows once he's cooking
            // steamT counts down between puffs. Each puff resets it to an interval that shrinks as
            // heat rises, from 0.16 s at heat 0 to 0.03 s at heat 1; heat 0.5 gives 0.095 s.
            steamT -= dt; if (steamT > 0f) return;
            steamT = Mathf.Lerp(0.16f, 0.03f, heat);
            // Puff size grows with heat, from 0.5*S at heat 0 to 1.7*S at heat 1.
            float s = (0.5f + 1.2f * heat) * S;
            // The warm colour's alpha runs from 0.15 to 0.70 with heat, and the cool colour's
            // alpha is 0, so each puff fades out.
            Color warm = new Color(0.92f, 0.9f, 0.88f, 0.55f * heat + 0.15f), cool = new Color(0.7f, 0.7f, 0.7f, 0f);   // a pale wisp, not a cloud
            // steam off the back, wherever he turns
            float ab = Random.Range(1.4f, 3.8f);
            // Picks a random angle around the spine, in the plane of bRight and dorsal, so puffs
            // leave the back in any sideways or upward direction.
            float ang = Random.value * Mathf.PI * 2f;
            Vector3 across = (bRight * Mathf.Cos(ang) + dorsal * Mathf.Sin(ang)).normalized;
            // The source point is ab*S along the body axis from the hips, pushed 1.25*S out along
            // that direction.
            Vector3 from = hips + bAxis * (ab * S) + across * (1.25f * S);
            Fx3D.Puff(from, across * 2.5f + Vector3.up * 3f, s * 0.5f, s * 2.2f, Random.Range(0.9f, 1.5f), warm, cool, false);
            // The chance of a spark equals heat, so at full heat every back puff gets one.
            if (Random.value < heat) Fx.Star(from, 0.5f * S, new Color(1f, 0.55f, 0.15f), 0.08f);   // a sudden red spark
            // and puffs of hot air from either side of the snout
            for (int i = 0; i < 2; i++) if (Random.value <= 0.6f)
            {
                // i 0 is the left side of the head and i 1 the right; each side fires on its own
                // 60% roll.
                float side = i == 0 ? -1f : 1f; Vector3 sd = headT.right * side;
                Fx3D.Puff(headPos + headDir * (1.2f * S) + sd * (0.62f * S) - Vector3.up * (0.15f * S), sd * 2.5f + Vector3.up * 2.5f + headDir,
                    s * 0.4f, s * 1.8f, Random.Range(0.7f, 1.2f), warm, cool, false);
            }
        }

        // ---------------------------------------------------------------- the brains

        private IEnumerator JawSling(UnitRef t)
        {
            // lastSling is stamped before anything can fail, so Think's sling cooldown runs from
            // the attempt even when the attack aborts. titan picks the branch: Big targets are
            // bitten and then lifted or pushed, while smaller ones are swept into the mouth.
            lastSling = Time.time; bool titan = Big(t);
            headBusy = true;
            float k = 0f;
            while (k < 0.42f)
            {
                // Wind-up lasts 0.42 s, and p eases from 0 to 1 over it.
                float dt = Time.deltaTime; k += dt; float p = Fx.SS(0f, 1f, k / 0.42f);
                // The head is drawn back behind and above the neck base, higher for big targets
                // (1.8*S against 0.6*S).
                Face(Foot(t), 200f, dt); headAim = NeckBase + Vector3.up * ((titan ? 1.8f : 0.6f) * S) - fwd * (0.6f * S); headLook = Aim(t);
                jawWant = p; crouch = 0.5f * p; pitchAdd = (titan ? 4f : 14f) * p; yield return null;
            }
            // If the target died or vanished during the wind-up, the head is released and the
            // attack ends.
            if (t.unit == null || t.Dead) { headBusy = false; yield break; }
            // lifted and pushOnly choose how the spin and the throw treat the target. When both
            // are false, the mouthful path runs.
            bool lifted = false, pushOnly = false;
            if (titan)
            {
                Vector3 at0 = Aim(t), start = pos;
                // line up USING the body: closes on him over the lunge
                Vector3 toT = Foot(t) - pos; toT.y = 0f;
                // The lunge covers the distance beyond a stand-off gap (8*S for a Titan, 4.5*S
                // otherwise), clamped to 0..3*S. A non-Titan 10*S away gives 5.5*S, capped to 3*S.
                float lunge = Mathf.Min(Mathf.Max(0f, toT.magnitude - (Titan(t) ? 8f : 4.5f) * S), 3f * S);
                float q = 0f;
                while (q < 0.16f)
                {
                    q += Time.deltaTime; float u = Mathf.Clamp01(q / 0.16f);
                    // Uses fwd when the target is almost straight below, so a near-zero vector is
                    // never normalized.
                    Vector3 stp = start + (toT.sqrMagnitude > 1e-4f ? toT.normalized : fwd) * (lunge * Fx.Out(u));
                    // The step is taken only where CanStand allows, and height stays at pos.y.
                    if (CanStand(stp)) pos = new Vector3(stp.x, pos.y, stp.z);
                    headAim = BiteReach(at0);
                    // Looks past the target, along the line from the neck base through the bite
                    // point.
                    headLook = at0 + (at0 - NeckBase);
                    pitchAdd = -14f; crouch = 0.4f; yield return null;
                }
                jawWant = 0.25f; jaw = 0.2f;
                // After the lunge the target must still be in reach and within 13.5*S (Titan) or
                // 10*S. On a miss, the Wait coroutine is stepped by hand for 0.45 s inside this
                // one, and then the attack ends.
                if (!InReach(t) || Flat(Foot(t), pos) > (Titan(t) ? 13.5f : 10f) * S)
                { headBusy = false; IEnumerator wt = Wait(0.45f); while (wt.MoveNext()) yield return null; yield break; }
                BiteAudio(Mouth());                   // a clap at impact
                Fx.Star(Mouth(), 2.6f * S, Color.white, 0.1f);
                Fx3D.Sparks(Mouth(), Vector3.up, 14, 9f, BePal.Horn, BePal.Mouth);
                ScreenFx.Shake(0.9f, 0.2f); ScreenFx.Hitstop(0.06f, 0.05f);
                // Bite damage is 200 plus 3.5% of max health; a target with 10000 max health takes
                // 550.
                Hurt(t, 200f + 0.035f * t.MaxHealth, Vector3.zero);
                // Take succeeds only for targets that can be held, so lifted is false for every
                // pushed type.
                lifted = Take(t);
                // those that can't be held get pushed round instead
                pushOnly = !lifted && (t.levi != null || t.phoenix != null || t.mech != null || t.orga != null || t.gigan != null || t.mothra != null || t.sgod != null || t.bio != null);
                // A big target that can be neither held nor pushed takes only the bite, and the
                // attack ends here.
                if (!lifted && !pushOnly) { headBusy = false; yield break; }
            }
            else
            {
                // The jaw is fully open for the sweep.
                jawWant = 1f;
                float q = 0f; Vector3 start = pos;
                // The sweep runs up to 0.65 s and ends early once 10 foes are held.
                while (q < 0.65f && mouthful.Count < 10)
                {
                    float dt = Time.deltaTime; q += dt; float u = Mathf.Clamp01(q / 0.65f);
                    // The head swings one full sine cycle side to side, up to 2.4*S, while the
                    // body steps up to 3.5*S forward.
                    float sw = Mathf.Sin(u * Mathf.PI * 2f) * 2.4f * S;
                    Vector3 stp = start + fwd * (3.5f * S * Fx.Out(u));
                    if (CanStand(stp)) pos = new Vector3(stp.x, pos.y, stp.z);
                    headAim = NeckBase + fwd * (2.5f * S) + right * sw - Vector3.up * (1.6f * S);
                    headLook = headAim + fwd * 4f; pitchAdd = 16f; crouch = 0.7f;
                    Vector3 m = Mouth();
                    // The jaw snaps: everyone near the mouth, while it's open, goes in it.
                    for (int i = 0; i < foes.Count && mouthful.Count < 10; i++)
                    {
                        UnitRef f = foes[i];
                        // Skips dead, big or already-held foes, so each one is caught and hurt at
                        // most once per sling.
                        if (f.unit == null || f.Dead || Big(f) || mouthful.Contains(f)) continue;
                        if ((f.Center - m).magnitude > 2.3f * S) continue;
                        // Each foe caught within 2.3*S of the mouth takes 60 damage.
                        mouthful.Add(f); Hurt(f, 60f, Vector3.zero);
                        if (Random.value < 0.4f) BiteAudio(m);
                    }
                    if (Random.value < 0.5f) Fx3D.DustPuff(OnGround(m) + Vector3.up * 0.3f, 1.6f * S);
                    yield return null;
                }
                jawWant = 0.3f;
                // If nobody was caught, the attack waits 0.5 s and ends without a spin.
                if (mouthful.Count == 0) { headBusy = false; IEnumerator wt = Wait(0.5f); while (wt.MoveNext()) yield return null; yield break; }
            }
            // The spin: the head whips round with whatever he holds, the body turning under it,
            // speeding up towards a top turn rate.
            float sign = Random.value < 0.5f ? 1f : -1f;
            // The spin turns yaw through 300 degrees in the sign direction. w is the turn rate in
            // degrees per second, and cut collects degrees until the next ground cut.
            float y0 = yaw, spun = 0f, w = 90f, cut = 0f;
            Sfx.Play(Sfx.Whoosh, headPos, 1f, 0.4f);
            while (spun < 300f)
            {
                float dt = Time.deltaTime;
                // The rate climbs 520 deg/s per second from 90 to a cap of 520, which it reaches
                // after about 0.83 s.
                w = Mathf.MoveTowards(w, 520f, 520f * dt);
                // spun is clamped so the final yaw lands exactly 300 degrees from y0.
                spun += w * dt; if (spun >= 300f) spun = 300f;
                float p = spun / 300f;
                yaw = y0 + sign * spun;
                Vector3 fw = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Vector3 sd = Vector3.Cross(Vector3.up, fw);
                // The head sits 2.6*S out at 45 degrees toward the turn side; for titans it rises
                // from 0.4*S to 1.6*S over the spin.
                headAim = NeckBase + (fw * 1.6f + sd * (sign * 1.6f)).normalized * (2.6f * S)
                    + Vector3.up * ((titan ? 0.4f + 1.2f * p : 0.8f) * S);
                headLook = headAim + (fw + sd * sign) * 4f;
                crouch = 0.6f + 0.2f * p;
                roll = -sign * (10f + 10f * p);                            // heels over, fighting the turn
                pitchAdd = -4f; twist = sign * 25f * p; tailStretch = 1.4f;
                // the held one follows the mouth
                if (lifted) { Vector3 m = Mouth(); Keep(new Vector3(m.x, Mathf.Max(m.y, groundY + (1.2f + 3f * p) * S), m.z), sign * (40f + 80f * p)); }
                else if (pushOnly)   // they go the long way round: a push, not a hold
                {
                    // Every frame the pushed target is nudged horizontally toward the ground under
                    // the mouth. Only the first non-null component in this chain receives the
                    // push.
                    Vector3 push = OnGround(Mouth()) - Foot(t); push.y = 0f;   // horizontal only
                    if (t.levi != null) t.levi.Pushed(push);
                    else if (t.phoenix != null) t.phoenix.Pushed(push);
                    else if (t.mech != null) t.mech.Pushed(push);
                    else if (t.orga != null) t.orga.Pushed(push);
                    else if (t.gigan != null) t.gigan.Pushed(push);
                    else if (t.mothra != null) t.mothra.Pushed(push);
                    else if (t.sgod != null) t.sgod.Pushed(push);
                    else if (t.bio != null) t.bio.Pushed(push);
                }
                // Roughly every 25 degrees of turn makes one cut: dust, a streak, a shake, and a
                // trench while a titan is in the first half of the spin.
                cut += w * dt;
                if (cut > 25f)
                {
                    cut = 0f;
                    Vector3 m = OnGround(Mouth());
                    // the cut is where his mouth is, and trenches only in the first half of the spin
                    if (titan && p < 0.5f) Trench(m, fw);
                    Fx3D.DustPuff(m + Vector3.up * 0.3f, 2f * S);
                    Fx.Line(Mouth(), Mouth() - sd * (sign * 5f * S), 0.7f * S, Pal.A(Color.white, 0.35f), 0.15f);
                    ScreenFx.Shake(0.4f + 0.4f * p, 0.1f);
                }
                yield return null;
            }
            // Throws: a short wind-through, then the release.
            Vector3 fwF = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The throw direction is the final facing bent toward the turn side by 0.8.
            Vector3 sdF = Vector3.Cross(Vector3.up, fwF);
            Vector3 throwDir = (fwF + sdF * (sign * 0.8f)).normalized;
            float slow = 0f;
            // A 0.13 s wind-through sweeps the head from the turn side across to the far side
            // while twist reverses.
            while (slow < 0.13f)
            {
                slow += Time.deltaTime; float p = Mathf.Clamp01(slow / 0.13f);
                headAim = NeckBase + Vector3.Slerp((fwF + sdF * (sign * 1f)).normalized, (fwF - sdF * (sign * 0.8f)).normalized, p) * (2.6f * S)
                    + Vector3.up * (1.8f * S);
                headLook = headAim + throwDir * 5f;
                twist = Mathf.Lerp(sign * 25f, -sign * 30f, p);
                pitchAdd = 6f;
                // The held target stays in the mouth with a fixed 120-degree roll during the
                // wind-through.
                if (lifted) Keep(Mouth(), sign * 120f);
                Fx.Line(headPos, headPos - throwDir * (4f * S), 0.6f * S, Pal.A(Color.white, 0.4f), 0.15f);
                yield return null;
            }
            jawWant = 1f;                                                  // jaw opens on the release
            // The sagVel kick gives the body a dip on the release.
            ScreenFx.Shake(1.2f, 0.3f); sagVel -= 1.4f * S;
            if (lifted)
            {
                // Throw damage is 12% of max health plus 380; 5000 max health gives 980.
                float dmg = 0.12f * t.MaxHealth + 380f;
                Vector3 vv = throwDir * 30f + Vector3.up * 14f;
                // A Titan is loosed with the landing flag and hurt directly. Others are loosed
                // without it, and the damage is handed to HyFall.Throw.
                if (Titan(t)) { Loose(t, vv, true); Hurt(t, dmg, Vector3.zero); }   // always a landing
                else { Loose(t, vv, false); HyFall.Throw(this, t, dmg, null, 2.4f); }
            }
            else if (pushOnly)
            {
                // A pushed target takes 10% of max health plus 350 and is launched along the throw
                // direction.
                Hurt(t, 0.10f * t.MaxHealth + 350f, Vector3.zero);
                Launch(t, throwDir, 1.2f);
            }
            else
            {
                // mouthful is copied and then cleared, so the next sling starts empty. The copy is
                // passed to each HyFall.Throw call.
                List<UnitRef> kept = new List<UnitRef>(mouthful); mouthful.Clear();
                for (int i = 0; i < kept.Count; i++)
                {
                    UnitRef f = kept[i];
                    if (f.unit == null || f.Dead) continue;
                    // Each foe is flung at 28–36 along throwDir, 10–15 upward, plus up to 4 of
                    // random scatter.
                    Hydra.Fling(f, throwDir * Random.Range(28f, 36f) + Vector3.up * Random.Range(10f, 15f) + Random.insideUnitSphere * 4f);
                    HyFall.Throw(this, f, 200f + 0.25f * f.MaxHealth, kept);
                }
            }
            // Follow-through: yaw overshoots a further 30 degrees over 0.5 s while twist, roll and
            // crouch ease to zero and the tail returns to 1.
            float y2 = yaw, slow2 = 0f;
            while (slow2 < 0.5f)
            {
                slow2 += Time.deltaTime; float p = Mathf.Clamp01(slow2 / 0.5f);
                yaw = y2 + sign * 30f * Fx.Out(p);                         // and overshoots back round
                twist = -sign * 30f * (1f - p); roll = -sign * 20f * (1f - p);
                crouch = 0.8f * (1f - p); tailStretch = Mathf.Lerp(1.4f, 1f, p);
                yield return null;
            }
            headBusy = false; tailStretch = 1f; roll = 0f; twist = 0f; pitchAdd = 0f; // lets the whole body go
        }

        /// <summary>
        /// Gives an aim point for a ranged action, with a default 25*S straight ahead. It returns
        /// false with no live target, or when the target's flat distance is outside 12*S..100*S.
        /// Big targets are aimed at directly and returned as mark. Otherwise the point comes from
        /// Knot on focus, and it must itself lie more than 12*S away.
        /// </summary>
        private bool LyingAim(out Vector3 at, out UnitRef mark)
        {
            at = pos + fwd * (25f * S); mark = null;
            if (target == null || target.unit == null || target.Dead) return false;
            float fl = Flat(Foot(target), pos);
            if (fl < 12f * S || fl > 100f * S) return false;
            if (Big(target)) { mark = target; at = Aim(target); return true; }
            int bi; at = Knot(focus, 45f * S, out bi);
            return Flat(at, pos) > 12f * S;
        }
        // ---------------------------------------------------------------- thoughts
        private void Think()
        {
            float now = Time.time;
            // With no foes or no target, the next move check is pushed 0.5 s out.
            if (foes.Count == 0 || target == null) { nextMoveAt = now + 0.5f; return; }
            float fl = Flat(Foot(target), pos);

            // He hates them.
            IEnumerator a = null;
            // The growl runs on its own 9–16 s timer for a Titan within 60*S and does not block
            // choosing an attack.
            if (Titan(target) && fl < 60f * S && now >= nextGrowlAt)
            {
                nextGrowlAt = now + Random.Range(9f, 16f);
                calls.Play(KaijuCue.GodzillaGrowl, headPos, 6f, 0.6f);
            }

            // Somebody's on their back
            UnitRef d = now - lastPin > 20f ? FallenHydra() : null;
            if (d != null) { StartCoroutine(Run(PinHydra(d))); return; }

            // Ray tries need a full charge and at least 1.5 s between tries. If the chosen ray
            // coroutine is null, the melee checks below still get a chance.
            if (rayCharge >= 1f && now - lastRayTry > 1.5f)
            {
                lastRayTry = now;
                if (PulseWise()) a = NuclearPulse(); else a = RayChoice();
            }

            bool claws = AnyArm, hasLegs = LegsReady, hasTail = TailReady;
            // In giant style the chain is a priority list: the first entry whose cooldown, range,
            // readiness and roll all pass wins. For example, against a non-Titan 6*S away, grapple
            // and charge fail their range checks, and a sling 20 s after the last one fires on a
            // 35% roll; otherwise later entries are tried.
            if (a == null && giantStyle && InReach(target))
            {
                // jaw is the close-range reach for bites, claws and the sling: 10*S against a
                // Titan and 7.5*S otherwise.
                float jaw = Titan(target) ? 10f * S : 7.5f * S;
                if (now - lastGrappleClash > 13f && fl > 14f * S && fl < 55f * S && hasLegs
                    && CanGrapple(target) && Random.value < 0.65f) a = GrappleClash(target);
                else if (now - lastCharge > 11f && fl > 11f * S && fl < 75f * S && hasLegs) a = Charge(target);
                else if (now - lastSling > 14f && fl < jaw && Random.value < 0.35f) a = JawSling(target);
                else if (now - lastTail > 10f && fl < 12f * S && Random.value < 0.3f && hasTail) a = TailSwipe();
                else if (now - lastBite > 8f && fl < jaw) a = Bite(target);
                else if (now >= nextClawAt && fl < jaw && (now < nextBiteAt || Random.value < 0.6f) && claws) a = Claw(target);
                else if (now >= nextBiteAt && fl < jaw) a = Chomp(target);
                else if (now - lastStomp > 5f && CountIn(pos, 5f * S) >= 2 && hasLegs) a = SmallStomp();
            }
            else if (a == null && !giantStyle)
            {
                // Outside giant style, choices depend on how many foes crowd around: 3 within 12*S
                // for a tail swipe, and 4 within 10*S for a sling.
                if (now - lastTail > 9f && CountIn(pos, 12f * S) >= 3 && hasTail) a = TailSwipe();
                else if (now - lastSling > 12f && CountIn(pos, 10f * S) >= 4 && Random.value < 0.5f) a = JawSling(target);
                else if (now - lastCrawl > 15f && CountIn(pos, 18f * S) >= 4) a = CrawlBite();
                else if (fl < 6.5f * S)
                {
                    // One roll r chooses at close range: under 0.45 a claw, under 0.7 a stomp.
                    // When the chosen move is on cooldown or unavailable, the later snap and claw
                    // entries act as fallbacks.
                    float r = Random.value;
                    if (r < 0.45f && now >= nextClawAt && claws) a = Claw(target);
                    else if (r < 0.7f && now - lastStomp > 4f && hasLegs) a = SmallStomp();
                    else if (now >= nextBiteAt && FoeSize(target) <= 2f * S) a = Snap(target);
                    else if (now >= nextClawAt && claws) a = Claw(target);
                    else if (now >= nextBiteAt) a = Snap(target);
                }
            }
            // When nothing is chosen, the next check comes 0.3 s later.
            if (a == null) { nextMoveAt = now + 0.3f; return; }
            // attacking is set before the coroutine starts, wrapped in Run.
            attacking = true; StartCoroutine(Run(a));
        }

        /// <summary>
        /// Only hydra and beast targets are asked through SeizeBy and may refuse. The listed
        /// push-only types always return false, and any other live unit is gripped without asking.
        /// </summary>
        private bool Take(UnitRef t)
        {
            if (t == null || t.unit == null) return false;
            if (t.hydra != null) { if (!t.hydra.SeizeBy()) return false; }
            else if (t.beast != null) { if (!t.beast.SeizeBy()) return false; }
            else if (t.levi != null || t.phoenix != null || t.mech != null || t.orga != null || t.gigan != null || t.mothra != null || t.sgod != null || t.bio != null) return false;   // pushed, never held
            // gripAt starts at the target's aim point until Keep moves it.
            gripped = t; gripAt = Aim(t);
            return true;
        }

        private void Keep(Vector3 at, float rollDeg)
        {
            // gripAt is updated even when nothing is gripped. Only hydra and beast receive a
            // seized pose.
            gripAt = at;
            if (gripped == null) return;
            if (gripped.hydra != null) gripped.hydra.SeizedPose(at, rollDeg);
            else if (gripped.beast != null) gripped.beast.SeizedPose(at, rollDeg);
        }

        // Where the fist is holding her
        private Vector3 HandMid() { return (handPos[0] + handPos[1]) * 0.5f; }

        /// <summary>
        /// gripped is cleared only when it is this target. Hydra and beast end their seize with the
        /// velocity and landing flag; any other unit is flung and, when down is set, tracked by
        /// Crater with its size.
        /// </summary>
        private void Loose(UnitRef t, Vector3 vel, bool down)
        {
            if (gripped == t) { gripped = null; }
            if (t == null || t.unit == null) return;
            if (t.hydra != null) t.hydra.SeizeEnd(vel, down);
            else if (t.beast != null) t.beast.SeizeEnd(vel, down);
            else { Hydra.Fling(t, vel); if (down) Crater.Track(t, FoeSize(t)); }
        }

        // ---------------------------------------------------------------- effects & contact
        private void SlamFx(Vector3 at, float k, bool big)
        {
            Vector3 normal;
            Vector3 t = at;
            // Contact snaps t onto the terrain. With no contact the slam shows no effects at all.
            if (!KaijuTerrain.Contact(ref t, out normal)) return;
            BeImpact(t + Vector3.up * S, Element.Steel, big ? 1.6f : 1.2f, true);
            if (big) ScreenFx.Hitstop(0.09f, 0.05f);                   // the whole beat gets a freeze
            ScreenFx.Shake(1.6f * k, 0.55f); Fx.Star(t + Vector3.up * (0.6f * S), 7f * S * k, Color.white, 0.12f);
            VfxKit.Impact(t, Vector3.down * 18f + fwd * 4f, 3.4f * S * k, GroundHit.Fall);
            Fx.GroundCrack(t, normal, 8f * S * k, false, false, false);
            Fx.Blast(t, 12f * S * k, 14f);
            Sfx.Play(Sfx.Thump, t, 1f, 0.33f); Sfx.GroundHit(t, 1f); Sfx.Play(Sfx.FireBurst, t, 0.9f, 0.5f);
            sagVel -= 1.5f * S;
            // Everything below is only for big slams.
            if (!big) return;
            Fx.Line(t - right * (10f * S * k) + Vector3.up * 0.4f, t + right * (10f * S * k) + Vector3.up * 0.4f, 0.5f * S, Color.white, 0.12f);
            Fx.Line(t + Vector3.up * 0.2f, t + Vector3.up * (15f * S * k), 0.6f * S, Color.white, 0.14f);
            Fx.Ring(t + Vector3.up * (2f * S), Fx.Rot(fwd, Vector3.up), 1f * S, 9f * S * k, 0.4f, Pal.A(Color.white, 0.5f), true, true);
            // A ring of rock out along the ground, then a cloud of it lifting
            float sign = Random.value < 0.5f ? 1f : -1f;
            // Ten spokes 36 degrees apart, each jittered up to 18 degrees. Each spoke gets three
            // puffs at growing distance and speed, plus one rock.
            for (int i = 0; i < 10; i++)
            {
                float ang = (i + Random.value * 0.5f) * Mathf.PI * 0.2f;
                Vector3 dr = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 sd = Vector3.Cross(Vector3.up, dr) * sign;
                for (int q = 0; q < 3; q++)
                    Fx3D.Puff(t + dr * ((2f + 2.5f * q) * S * k) + Vector3.up * 0.5f, dr * (9f + 4f * q) + sd * 6f + Vector3.up * (3f + 2f * q),
                        1.2f * S, 3.4f * S * k, 0.7f + 0.15f * q, BePal.Dust, BePal.DustDark);
                HyRock.Launch(this, t + dr * (1.5f * S) + Vector3.up * 0.5f,
                    dr * Random.Range(6f, 13f) + sd * 4f + Vector3.up * Random.Range(10f, 18f), Random.Range(0.5f, 1.4f) * S);
            }
            // The closure captures t and k and runs 0.22 s later through After.
            StartCoroutine(After(0.22f, () =>                          // the ground gives way a beat later
            {
                for (int i = 0; i < 6; i++) Fx3D.Puff(t + Random.insideUnitSphere * (2f * S) + Vector3.up * S,
                    Vector3.up * (5f + i) + Random.insideUnitSphere * 2f, 2f * S, 5.5f * S * k, Random.Range(1f, 1.6f), BePal.Dust, BePal.DustDark);
                Fx.Ring(t + Vector3.up * 0.25f, Fx.Rot(Vector3.up, Vector3.forward), 3f * S, 16f * S * k, 0.8f, Pal.A(BePal.Dust, 0.5f), false, false);
            }));
        }

        // A stomp: rings, dust and the thunder, no craters anyone walks into.
        private void StompFx(Vector3 at, float k)
        {
            Vector3 g = Fx.Ground(at + Vector3.up * 2f, 30f, out Vector3 n);
            calls.Play(KaijuCue.Stomp, g, 0.55f, 0.85f);
            VfxKit.Impact(g, Vector3.down * 20f, 2.6f * S * k, GroundHit.Stomp);
            Fx.GroundCrack(g, n, 6f * S * k, false, false, false); Fx.Blast(g, 10f * S * k, 12f);
            Sfx.Play(Sfx.Thump, g, 1f, 0.4f); Sfx.GroundHit(g, 1f); Sfx.Play(Sfx.FireBurst, g, 0.7f, 0.6f);
            // The impact counts as big only when k exceeds 1.1.
            BeImpact(g + Vector3.up * S, Element.Steel, 1.1f * k, k > 1.1f);
            ScreenFx.Shake(1.1f * k, 0.4f); sagVel -= 1.2f * S;
        }

        /// <summary>
        /// done holds ids of foes already hit, so a foe is struck once for as long as callers share
        /// the set. Tail segments from index 2 up are tested.
        /// </summary>
        private void TailHits(HashSet<int> done, float sign, float dmg, bool titans = false)
        {
            for (int j = 2; j < TlN; j++)
            {
                Vector3 pp = tailPts[j]; float rr = tailRad[j] + 1.6f * S;
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef f = foes[i];
                    if (f.unit == null || done.Contains(f.id)) continue;
                    // Titans always take this branch, and with titans false they are skipped
                    // entirely. Big non-Titans come here only when titans is true.
                    if (Titan(f) || (titans && Big(f)))
                    {
                        // Only segments from index 5 up hit big foes, and only when they are in
                        // reach.
                        if (!titans || j < 5 || !InReach(f)) continue;
                        Vector3 hp = Aim(f);
                        // Horizontal reach is the segment radius plus 4.2*S for a Titan, or plus
                        // 1.6*S and 0.4 of the foe's size.
                        if (Flat(Foot(f), pp) > tailRad[j] + (Titan(f) ? 4.2f * S : 1.6f * S + 0.4f * FoeSize(f))) continue;
                        if (Mathf.Abs(hp.y - pp.y) > 7f * S) continue;
                        done.Add(f.id);
                        Vector3 b = Foot(f) - pos; b.y = 0f;
                        // Knockback points out from the body with half-strength sideways push in
                        // the swing direction, falling back to fwd at zero distance.
                        b = (b.sqrMagnitude > 1e-4f ? b.normalized : fwd) + Vector3.Cross(Vector3.up, b.sqrMagnitude > 1e-4f ? b.normalized : fwd) * (sign * 0.5f);
                        TailImpact(new Vector3(pp.x, hp.y, pp.z), b.normalized);
                        // Big-foe tail damage is 7% of max health plus 420.
                        Hurt(f, 0.07f * f.MaxHealth + 420f, Vector3.zero);
                        Launch(f, b.normalized, 1.1f);
                        continue;
                    }
                    Vector3 ch = f.Center;
                    // Smaller foes are hit within the segment radius plus 1.6*S plus 0.4 of their
                    // size, and within 4*S vertically.
                    if (Flat(ch, pp) > rr + 0.4f * FoeSize(f)) continue;
                    if (Mathf.Abs(ch.y - pp.y) > 4f * S) continue;
                    done.Add(f.id);
                    Vector3 d = ch - pos; d.y = 0f; d = d.sqrMagnitude > 1e-4f ? d.normalized : fwd;
                    Hurt(f, dmg, d * 15f + Vector3.Cross(Vector3.up, d) * (sign * 10f) + Vector3.up * 12f);
                    Crater.Track(f, FoeSize(f));
                    Fx.Star(ch, 1.7f * S, Color.white, 0.1f);
                    Fx3D.DustPuff(OnGround(ch) + Vector3.up * 0.3f, 1.5f * S);
                    // The thud sound and shake play at most once per 0.06 s, however many foes are
                    // hit.
                    if (Time.time - lastThud > 0.06f)
                    {
                        lastThud = Time.time;
                        Sfx.Play(Sfx.Thump, ch, 0.9f, 0.65f); ScreenFx.Shake(0.5f, 0.12f);
                    }
                }
            }
        }

        /// <summary>
        /// Slides the body dist along away over seconds on an eased curve. d is this frame's share,
        /// the eased target minus what has already moved, so the total reaches dist.
        /// </summary>
        private IEnumerator SkidBack(Vector3 away, float dist, float seconds)
        {
            float t = 0f, moved = 0f, cut = 0f;
            while (t < seconds)
            {
                float dt = Time.deltaTime; t += dt;
                float d = dist * Fx.Out(t / seconds) - moved; moved += d;
                Vector3 to = pos + away * d;
                // Clearance is checked 2*S beyond the step. A blocked step still counts as moved,
                // so the skid never catches up later.
                if (CanStand(to + away * (2f * S)))
                { SlideFeet(new Vector3(to.x - pos.x, 0f, to.z - pos.z)); pos = new Vector3(to.x, pos.y, to.z); }
                // Every 1.6*S of skid cracks the ground under both feet and throws pebbles back
                // against the skid direction.
                cut += d;
                if (cut > 1.6f * S)
                {
                    cut = 0f;
                    for (int i = 0; i < 2; i++)
                    { Vector3 gp = OnGround(feet[i].cur); Fx.GroundCrack(gp, Vector3.up, 1.5f * S, false, false, false);
                      Fx3D.Pebbles(gp + Vector3.up * 0.1f, -away, 3, 6f, S); }
                }
                if (Random.value < 0.6f) Fx3D.DustPuff(OnGround(pos - away * (1.2f * S) + right * (Random.Range(-1.5f, 1.5f) * S)) + Vector3.up * 0.3f, 1.8f * S);
                yield return null;
            }
        }
    }
}
