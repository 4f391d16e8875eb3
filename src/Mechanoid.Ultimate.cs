/*
 * Drives this unit's ultimate and the apparition that goes with it. UltTick watches for a trigger
 * and starts the Protocol coroutine, which runs a cast that may be clashed, then Rampage,
 * Convergence on the most attractive giant in range, and Overheat, before UltDone restores weapons
 * and wards. AppTick fades in a glowing flesh figure, built once on first use, and poses it each
 * frame over the current torso, head and arm positions. UltEyes and HeatGlow read the shared
 * ultOn, ultHeat and eye-fade state for cosmetic aftereffects. The targeting, damage-cap and
 * missile helpers at the end are used by those phases.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // ---- BEHEMOTH apparition: the flesh under the machine ----
        private void BuildApparition()
        {
            // Builds only once, and FleshMeshes runs before any of the o-prefixed meshes are used.
            // Later calls return here, so AppTick can call this every visible frame.
            if (appRoot != null) return;
            FleshMeshes();
            appRoot = new GameObject("TAE_MechanoidGhost").transform;
            var torsoM  = Behemoth.TorsoMesh();
            var twin    = Behemoth.BLimb(1f, 0.75f, Color.white, Color.white, Color.white);
            appTorso = AppPart("ghost_torso", torsoM, appRoot);
            appNeck  = AppPart("ghost_neck", twin, appRoot);
            appHead  = AppPart("ghost_head", oHeadM, appRoot);
            // The jaw and eyes are parented to the head so they follow its rotation, and only
            // their local pose is set afterwards.
            appJaw   = AppPart("ghost_jaw", oJawM, appHead);
            appJaw.localPosition = new Vector3(0f, -0.12f, 0.05f);
            // Index 0 is the left side (-1) and 1 the right. Arm pieces go into one flat array,
            // three per side: upper at a*3, fore at a*3+1, hand at a*3+2.
            for (int i = 0; i < 2; i++)
            {
                appEye[i] = AppPart("ghost_eye", oEyeM, appHead);
                appEye[i].localPosition = new Vector3((i == 0 ? -1f : 1f) * 0.62f, 0.24f, 0.74f);
                appArm[i * 3 + 0] = AppPart("ghost_upper", oUpperM, appRoot);
                appArm[i * 3 + 1] = AppPart("ghost_fore", oForeM, appRoot);
                appArm[i * 3 + 2] = AppPart("ghost_hand", oHandM, appRoot);
            }
            // Quills hang off the torso, so the localPosition values set in AppTick are
            // torso-relative.
            for (int i = 0; i < appQuill.Length; i++)
                appQuill[i] = AppPart("ghost_quill", oQuillM, appTorso);
            // Starts hidden, and AppTick switches it on once appAlpha rises above 0.001.
            appRoot.gameObject.SetActive(false);
        }

        private void AppTick(float dt)
        {
            // Fades in at 1.6 per second and out at 2.4, so 0 to 1 takes about 0.63 s and 1 to 0
            // about 0.42 s.
            appAlpha = Mathf.MoveTowards(appAlpha, appWant, dt * (appWant > appAlpha ? 1.6f : 2.4f));
            // Eyes snap open at 30 per second (about 0.03 s) and close slowly at 5 per second.
            appEyeOpen = Mathf.MoveTowards(appEyeOpen, appEyeWant, dt * (appEyeWant > appEyeOpen ? 30f : 5f));
            // Frame-rate-independent smoothing: at dt 0.016 the jaw covers about 15% of the
            // remaining gap each frame.
            appJawNow = Mathf.Lerp(appJawNow, appJawWant, 1f - Mathf.Exp(-10f * dt));
            appFlash = Mathf.MoveTowards(appFlash, 0f, dt * 2f);
            // While invisible it returns before BuildApparition, so nothing is created until the
            // figure is first wanted.
            if (appAlpha <= 0.001f)
            {
                if (appRoot != null && appRoot.gameObject.activeSelf) appRoot.gameObject.SetActive(false);
                return;
            }
            BuildApparition();
            if (!appRoot.gameObject.activeSelf) appRoot.gameObject.SetActive(true);
            // Every placement below reads pose data such as torsoT, shoulderPos and handPos, so
            // posing waits for it.
            if (!poseSet) return;

            float t = Time.time;
            // The flicker: a bright build with dropouts, like power coming on in stutters underneath the paint.
            float flick = (0.65f + 0.35f * Mathf.PerlinNoise(t * 9f, 0.3f)) * (Random.value < 0.07f ? 0.35f : 1f);
            var col = appAlpha * flick;
            var r = torsoT.rotation;
            var up = r * Vector3.up; var tfwd = r * Vector3.forward; var rgt = r * Vector3.right;
            float sc = 1.35f * S;                              // proportion: behemoth over mechanoid
            // The ghost torso points mostly up, tipped 12% toward the mech's forward.
            var tdir = Vector3.Slerp(up, tfwd, 0.12f).normalized;
            appTorso.position = torsoT.position - tfwd * (0.4f * S) - up * (0.6f * S);
            appTorso.rotation = Quaternion.LookRotation(tdir, -tfwd);
            appTorso.localScale = Vector3.one * sc;
            // The neck base sits 3.6 scaled units along the torso axis.
            var neckTop = appTorso.position + tdir * (3.6f * sc);
            // With appRoar at 1 the head direction is pulled 70% toward straight up.
            var hdir = Vector3.Slerp(headDir, Vector3.up, 0.7f * appRoar).normalized;   // RAWWWRRR: head back
            var headPos = headMid + Vector3.up * (1.4f * S) - fwd * (0.4f * S);
            appHead.position = headPos;
            // When the look direction is nearly vertical the up hint switches to -fwd, because
            // LookRotation degenerates when forward and up are parallel.
            appHead.rotation = Quaternion.LookRotation(hdir, Mathf.Abs(hdir.y) > 0.95f ? -fwd : Vector3.up);
            appHead.localScale = Vector3.one * (1.7f * S);
            // At appJawNow 1 the jaw drops 46 degrees.
            appJaw.localRotation = Quaternion.Euler(appJawNow * 46f, 0f, 0f);
            Stretch(appNeck, neckTop, headPos - hdir * (0.4f * S), 1.3f * S, -tfwd);
            var rage = new Color(1f, 0.15f, 0.08f);
            for (int a = 0; a < 2; a++)
            {
                float s = a == 0 ? -1f : 1f;
                // Shoulder is lifted and pushed outward. The elbow starts halfway to the hand,
                // then goes 1.4 units out and 0.6 back, so each arm bows away from the body.
                var sh = shoulderPos[a] + up * (0.7f * S) + rgt * (s * 0.7f * S);
                var e = handPos[a] + Vector3.up * (0.5f * S);
                var el = Vector3.Lerp(sh, e, 0.5f) + rgt * (s * 1.4f * S) - tfwd * (0.6f * S);
                Stretch(appArm[a * 3 + 0], sh, el, 1.5f * S, up);
                Stretch(appArm[a * 3 + 1], el, e, 1.4f * S, up);
                // Falls back to tfwd when elbow and hand coincide, so a zero vector is never
                // normalized.
                var d = (e - el).sqrMagnitude > 1e-4f ? (e - el).normalized : tfwd;
                appArm[a * 3 + 2].position = e;
                appArm[a * 3 + 2].rotation = Quaternion.LookRotation(d, Mathf.Abs(d.y) > 0.95f ? tfwd : Vector3.up);
                appArm[a * 3 + 2].localScale = Vector3.one * (1.6f * S);
                // Eye height never drops below 5% of its open size, and flash both heightens and
                // deepens the eye.
                appEye[a].localScale = new Vector3(1f, Mathf.Max(0.05f, appEyeOpen) * (1.5f + appFlash), 1.4f + appFlash);
            }
            for (int i = 0; i < appQuill.Length; i++)
            {
                // Spreads the quills evenly along the torso, the first at z 0.2 and the last at
                // 3.5, riding a gentle sine ridge.
                float z = 0.2f + i / (appQuill.Length - 1f) * 3.3f;
                appQuill[i].localPosition = new Vector3(0f, 1.05f + Mathf.Sin(z) * 0.2f, z);
                appQuill[i].localRotation = Quaternion.LookRotation(Vector3.forward, new Vector3(0f, 0.8f, -0.6f));
                // Height follows a half sine across the row, so middle quills reach about (0.9 +
                // 1) × 1.2 ≈ 2.3 and the end ones stay shorter.
                appQuill[i].localScale = new Vector3(1.2f, (0.9f + Mathf.Sin(3.1415927f * (i + 0.5f) / appQuill.Length) * 1f) * 1.2f, 1.2f);
            }
            // Alpha is forced to 1, so fade and flicker show only as brightness. The eye glow uses
            // HDR values above 1 and triples at full flash.
            var skin = new Color(1f, 0.12f, 0.08f) * (0.55f * col); skin.a = 1f;
            var glow = new Color(3.5f, 0.8f, 0.35f) * (appAlpha * (1f + 2f * appFlash)); glow.a = 1f;
            // Renderers are told apart by transform: the two eye transforms get glow, everything
            // else gets skin, and null entries are skipped.
            for (int i = 0; i < appR.Count; i++)
            {
                if (appR[i] == null) continue;
                var isEye = appR[i].transform == appEye[0] || appR[i].transform == appEye[1];
                Tint(appR[i], isEye ? glow : skin);
            }

            // A wisp is emitted at most once per 0.035 s, and never more than once per frame.
            appWispT -= dt;
            if (appWispT > 0f) return;
            appWispT = 0.035f;
            var wp = Vector3.Lerp(appTorso.position, neckTop, Random.value) + Random.insideUnitSphere * (2.2f * S);
            // Thirty percent of wisps move from the torso-to-neck column to around the head.
            if (Random.value < 0.3f) wp = headPos + Random.insideUnitSphere * (1.5f * S);
            Fx3D.Puff(wp, Vector3.up * 3f + Random.insideUnitSphere * 1.5f, 0.4f * S, 2.4f * S, 0.9f,
                       new Color(rage.r, rage.g, rage.b, 0.5f * col), new Color(0.3f, 0.02f, 0.02f, 0f), true);
            if (Random.value < 0.4f)
            {
                var a = wp; var b = wp + Vector3.up * (Random.Range(1.5f, 3.5f) * S) + Random.insideUnitSphere * S;
                Fx.Line(a, b, 0.15f * S, Pal.A(MePal.Rage, 0.4f * col), 0.3f, true);
            }
            // Each eye can trail a streak opposite the head direction, slightly raised.
            for (int a = 0; a < 2; a++)
            {
                if (Random.value < 0.3f)
                    Fx.Line(appEye[a].position, appEye[a].position - hdir * (1.2f * S) + Vector3.up * (0.4f * S),
                            0.2f * S, Pal.A(MePal.RageHot, 0.6f * appAlpha), 0.15f, true);
            }
        }

        private void UltTick(float dt)
        {
            if (ultHeat > 0f)
            {
                // Heat holds steady while the ultimate runs and otherwise drains at 0.12 per
                // second, so a full 1 cools in about 8.3 s. The drain happens before HeatGlow, so
                // the call that reaches 0 also clears the tint.
                ultHeat = Mathf.Max(0f, ultHeat - dt * (ultOn ? 0f : 0.12f));
                HeatGlow(dt);
            }
            // No trigger while out of combat, already used or running, globally off, downed or
            // held by a cinematic.
            if (!Fighting || ultUsed || ultOn || !Ultimate.On || downT > 0f || cineHeld) return;
            // A true rev skips both the Gate check and the crowd requirement below.
            var rev = Ultimate.Answer(u, hp, maxHp, ultUsed);
            if (!rev && !Ultimate.Gate(hp, maxHp, ultUsed)) return;
            // The expensive foe scan runs at most four times a second.
            if (Time.time < ultLookAt) return;
            ultLookAt = Time.time + 0.25f;
            bool giant = false;
            for (int i = 0; i < foes.Count; i++)
                if (foes[i].unit != null && !foes[i].Dead && foes[i].Giant && Hydra.Flat(Foot(foes[i]), pos) < 120f * S) { giant = true; break; }
            // Without a giant within 120 units, at least 10 units must be within 80 for the
            // ultimate to start.
            if (!giant && Crowd(pos, 80f * S) < 10 && !rev)
                return;
            // The tell fires even when busy blocks the start, so it repeats every 0.25 s until the
            // unit frees up.
            Ultimate.Tell(u, RedLock, 3f * S);
            if (rev || !busy)
            {
                if (busy) Interrupt();
                // The flags are set before the coroutine starts, so the guard above stops a second
                // trigger on the next tick.
                ultOn = true; ultUsed = true;
                StartCoroutine(Run(Protocol()));
            }
        }

        private void UltEyes()
        {
            float t = Time.time;
            // For 1.1 s after the start the eyes strobe between red and normal at 7.3 Hz with a
            // 45% red duty. After that they pulse red between 70% and 100% brightness.
            if (ultOn && !ultCool)
            {
                eyeCol = t < ultEyeT
                    ? (Mathf.Repeat(t * 7.3f, 1f) < 0.45f ? new Color(3f, 0.2f, 0.1f) : MePal.Glow)
                    : new Color(3.4f, 0.22f, 0.08f) * (0.85f + 0.15f * Mathf.Sin(t * 41f));
            }
            else if (ultEyeFade > 0f)
            {
                ultEyeFade -= Time.deltaTime;
                // UltDone sets at least 2 s, so e starts near 0.67 and falls to 0, reducing both
                // random red flicker and the pull toward red.
                var e = Mathf.Clamp01(ultEyeFade / 3f);
                eyeCol = Random.value < 0.25f * e ? new Color(3f, 0.2f, 0.1f)
                    : Color.Lerp(eyeCol, new Color(3.4f, 0.22f, 0.08f), e);
            }
        }

        // ---- cosmetic overheat aftermath: glowing hot where Protocol has run ----
        private void HeatGlow(float dt)
        {
            if (!poseSet) return;
            float k = ultHeat;
            for (int i = 0; i < 2; i++)
            {
                // Tints the forearm toward orange-hot as k rises, on mech arms only.
                if (MechArm(i)) foreT[i].GetComponent<MeshRenderer>()?.SetPropertyBlock(HeatBlock(k));
                // Roughly 10·k events per second, for example about 5 per second at half heat.
                if (Random.value < dt * 10f * k)
                {
                    // Muzzle smoke and glow need the pack present, the same test as PodsOk.
                    if (!gone[0] && !packOff)
                        Fx3D.Puff(muzzle[i], Vector3.up * 2f * S + podDir[i] * S, 0.4f * S, 2.2f * S, 1.4f,
                                   new Color(0.35f, 0.33f, 0.32f), new Color(0.15f, 0.15f, 0.15f), false);
                    if (MechArm(i)) Fx3D.Steam(handPos[i], 1, 0.8f * S);
                }
                if (!gone[0] && !packOff && Random.value < dt * 6f * k)
                    Glyphs.Glow(muzzle[i], 0.2f * S, 1.2f * S, Pal.A(new Color(1f, 0.35f, 0.1f), 0.5f * k), 0.1f, true);
            }
            if (Random.value < dt * 5f * k) Fx3D.Steam(chest + Random.insideUnitSphere * (1.5f * S) + Vector3.up * S, 2, 1.2f * S);
            if (Random.value < dt * 4f * k) Zap(chest + Random.insideUnitSphere * (2f * S), chest + Random.insideUnitSphere * (3.5f * S), 0.1f * S, 0.06f, MePal.Beam);
            // At zero heat the property blocks are removed and the forearm materials show normally
            // again.
            if (k <= 0f) for (int i = 0; i < 2; i++) foreT[i].GetComponent<MeshRenderer>()?.SetPropertyBlock(null);
        }
        private MaterialPropertyBlock HeatBlock(float k)
        {
            // One block is created lazily and reused, so both forearms receive the same instance
            // with the same color.
            if (heatMpb == null) heatMpb = new MaterialPropertyBlock();
            heatMpb.SetColor(Mats.ColorId, Color.Lerp(Color.white, new Color(2.2f, 0.8f, 0.4f), k));
            return heatMpb;
        }

        // ---- BERSERK PROTOCOL ----
        private IEnumerator Protocol()
        {
            ultOn = true; ultUsed = true;
            // Clearing ultDealt restarts the per-target 30% cap in UltBite for this run.
            ultDealt.Clear();
            Ultimate.Ward(u, 20f);
            GunsOff();
            BladesIn();
            headBusy = true;
            ultCast = Ultimate.Begin(u, this, RedLock, new Color(1f, 0.7f, 0.6f), "Berserk Protocol", null);
            // The cast records this unit as its role so a clash can reach it.
            ultCast.role = this;
            ultEyeT = Time.time + 1.1f;
            Say("Kiryu? Kiryu, respond!", 2);
            Sfx.MechSound(MechCue.Rage, chest, 1f);
            bool locked = false;
            // The 1.5 s wind-up is stepped by hand so the loop can stop on the first frame a clash
            // appears.
            var e = Over(1.5f, delegate { locked = CatFear(); });
            while (e.MoveNext())
            {
                if (ultCast.clash != null) break;
                yield return null;
            }
            // A clashed cast is handed to ProtocolClashed, and this path exits without calling
            // UltDone here.
            if (ultCast.clash != null)
            {
                e = ProtocolClashed(ultCast);
                while (e.MoveNext()) yield return null;
                yield break;
            }
            Ultimate.End(ultCast);
            Combat.Steadfast(u, 14f);
            // Seeds a little heat, which UltTick holds still while ultOn is set.
            ultHeat = 0.05f;

            // ---- I. RAMPAGE, six and a half seconds ----
            e = Rampage(6.5f);
            while (e.MoveNext()) yield return null;
            var god = Biggest();
            // Convergence runs only when Biggest finds a live giant within 130 units.
            if (god != null)
            {
                e = Convergence(god, true);
                while (e.MoveNext()) yield return null;
            }
            e = Overheat();
            while (e.MoveNext()) yield return null;

            UltDone();
        }
        private void UltDone()
        {
            // Once ultOn is cleared, later calls do nothing past the cast check.
            if (ultCast != null && ultCast.clash == null) Ultimate.End(ultCast);
            if (!ultOn) return;
            ultOn = false; ultCool = false;
            ultEyeFade = Mathf.Max(ultEyeFade, 2f);
            if (mouthBeam != null) mouthBeam.Off();
            Ultimate.Unward(u);
            Combat.Unsteadfast(u);
            // Guns return to idle and come back 6 s and 8 s later, staggered.
            for (int i = 0; i < 2; i++) { podGlow[i] = 0f; gun[i] = Gun.Idle; gunReady[i] = Time.time + 6f + i * 2f; }
        }

        // ---- small helpers the scene is built from ----
        private Vector3 Joint()
        {
            // Each of the five points has a 20% chance, and the chest case is jittered within 1.5
            // units.
            int j = Random.Range(0, 5);
            return j == 0 ? headMid : j == 1 ? shoulderPos[0] : j == 2 ? shoulderPos[1] : j == 3 ? hips : chest + Random.insideUnitSphere * (1.5f * S);
        }
        private void Twitch(float dt, float k)
        {
            ultSpasmT -= dt;
            if (ultSpasmT <= 0f)
            {
                // Higher k shortens the interval: at k 2 it is 0.03 to 0.11 s. The divisor floor
                // of 0.4 caps it at 0.55 s.
                ultSpasmT = Random.Range(0.06f, 0.22f) / Mathf.Max(0.4f, k);
                // Spasm angles accumulate, so the body drifts in a random walk rather than
                // snapping back.
                spasmYaw += Random.Range(-14f, 14f) * k;
                spasmPitch += Random.Range(-8f, 8f) * k;
                spasmRoll += Random.Range(-6f, 6f) * k;
                spasmHead = Random.insideUnitSphere * (0.12f * k);
                headLook = chest + Quaternion.Euler(Random.Range(-25f, 15f), Random.Range(-80f, 80f), 0f) * fwd * (30f * S);
            }
            ultTwistT -= dt;
            if (ultTwistT <= 0f) { ultTwistT = Random.Range(0.3f, 0.75f); ultTwist = Random.Range(-60f, 60f) * k; }
            // Twist chases its random target at 260 degrees per second.
            twist = Mathf.MoveTowards(twist, ultTwist, 260f * dt);
            lean = 6f + 6f * Mathf.Sin(Time.time * 13f) * k;
        }
        private void Crucified(float r, float dt)
        {
            for (int i = 0; i < 2; i++)
            {
                if (!ArmOk(i)) continue;
                float s = i == 0 ? -1f : 1f;
                var held = shoulderPos[i] + (right * (s * 4.5f) + Vector3.up * 1.2f + fwd * 0.8f) * S;
                // With dt at 0 the stored ultArmDir is ignored and the default spread pose is
                // used.
                if (dt > 0f && ultArmDir[i].sqrMagnitude > 1e-4f) held = shoulderPos[i] + ultArmDir[i] * (4.6f * S);
                // r blends each arm from hanging down and out (r 0) to held wide (r 1), and armW
                // gets the same weight.
                armAim[i] = Vector3.Lerp(shoulderPos[i] + (right * s * 1f - Vector3.up * 3f) * S, held, r);
                armW[i] = r;
            }
        }
        private Vector3 Anything(out UnitRef who)
        {
            who = null;
            float r = Random.value;
            // 45% of picks try giants within 130 units. If none exist, r is still below 0.82 and
            // the random-foe branch runs.
            if (r < 0.45f)
            {
                int n = 0;
                for (int i = 0; i < foes.Count; i++)
                    if (foes[i].unit != null && !foes[i].Dead && foes[i].Giant && Hydra.Flat(Foot(foes[i]), pos) < 130f * S) n++;
                if (n > 0)
                {
                    int pick = Random.Range(0, n);
                    for (int i = 0; i < foes.Count; i++)
                    {
                        var k = foes[i];
                        if (k.unit == null || k.Dead || !k.Giant || Hydra.Flat(Foot(k), pos) >= 130f * S) continue;
                        // The second pass uses the same filter, so pick 1 of n 3 returns the
                        // second matching giant.
                        if (pick-- == 0) { who = k; return Aim(k) + Random.insideUnitSphere * (KaijuOps.Girth(k) * 0.6f); }
                    }
                }
            }
            // Up to six random draws look for a live foe within 100 units, and who is set only for
            // giants.
            if (r < 0.82f && foes.Count > 0)
            {
                for (int i = 0; i < 6; i++)
                {
                    var k = foes[Random.Range(0, foes.Count)];
                    if (k.unit == null || k.Dead || Hydra.Flat(k.Center, pos) > 100f * S) continue;
                    who = k.Giant ? k : null;
                    return (k.Giant ? Aim(k) : k.Center) + Random.insideUnitSphere * (3f * S);
                }
            }
            // The fallback is a ground point up to 130 degrees either side of forward, 18 to 85
            // units out, up to 4 units above the ground.
            var d = Quaternion.Euler(0f, Random.Range(-130f, 130f), 0f) * fwd;
            var t = pos + d * Random.Range(18f, 85f) * S;
            return OnGround(t) + Vector3.up * (Random.Range(0f, 4f) * S);
        }
        private UnitRef Biggest()
        {
            UnitRef b = null; float best = -1f;
            for (int i = 0; i < foes.Count; i++)
            {
                var k = foes[i];
                if (k.unit == null || k.Dead || !k.Giant) continue;
                float f = Hydra.Flat(Foot(k), pos);
                if (f > 130f * S) continue;
                // Score is pool over distance, with distance floored at 1. Pool 1000 at 50 scores
                // 20, pool 600 at 20 scores 30, so the nearer one wins.
                float s = KaijuOps.Pool(k) / Mathf.Max(1f, f);
                if (s > best) { best = s; b = k; }
            }
            return b;
        }

        private float Dealt(UnitRef t)
        {
            return ultDealt.TryGetValue(t.id, out float v) ? v : 0f;
        }

        private void UltBite(UnitRef t, float frac, Vector3 from)
        {
            if (t == null || t.unit == null || t.Dead || !t.Giant) return;
            // Each target takes at most 0.30 in total per run. With 0.29 already dealt, a 0.022
            // bite yields 0.01, and after that nothing.
            float take = Mathf.Min(frac, Mathf.Max(0f, 0.30f - Dealt(t)));
            if (take > 0f) { Ultimate.Wound(this, u, t, take, 0f, Vector3.zero, false); ultDealt[t.id] = Dealt(t) + take; }
        }

        private void UltMissileHit(UnitRef t, Vector3 at, Vector3 v)
        {
            UltBite(t, 0.022f, at);
            var f = BodyFlex.On(t, 0.7f);
            // The jolt falls back to straight down when the velocity is near zero.
            if (f != null) f.Jolt(v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.down, 0.45f);
            KaijuOps.Shift(t, Flat(v) * (0.8f * S));
            if (Random.value < 0.12f) KaijuOps.Reel(t, Flat(v));
        }

        /// <summary>
        /// Returns a horizontal unit vector, or world forward when the input is vertical or zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }

        private void Fire(Vector3 from, Vector3 up, Vector3 at, UnitRef who, float speed)
        {
            // Launches along the given up direction at speed·S, homing data goes in aimAt and t,
            // and the ult flag is set.
            missiles.Add(new Missile { p = from, last = from, v = up.normalized * (speed * S), t = who, aimAt = at, share = 0f, dmg = 220f, ult = true, wreck = true });
            Sfx.MechSound(MechCue.MissileLaunch, from, 0.35f);
            Fx.Star(from, 1f * S, MePal.Missile, 0.07f);
            Fx3D.Steam(from, 1, 0.8f * S);
        }

        private Vector3 Hatch(int i)
        {
            // The counter is shared by both pods and increments before use. Odd counts sit at +0.3
            // and even at -0.3, and count/2 mod 5 walks five rows along z, giving ten slots. Count
            // 1 is row 0 at z -1.1088, count 2 is row 1 at z -0.4158.
            ultHatch++;
            var pod = podT[i].rotation;
            return podT[i].position + pod * new Vector3((ultHatch % 2 == 0 ? -0.3f : 0.3f) * S, KiryuRest.PodTop.y * S, Mathf.Lerp(-1.1088f, 1.6632f, (ultHatch / 2 % 5) / 4f) * S);
        }
        /// <summary>
        /// True while the pack and its pods are present; HeatGlow uses the same test inline.
        /// </summary>
        private bool PodsOk { get { return !gone[0] && !packOff; } }
    }
}
