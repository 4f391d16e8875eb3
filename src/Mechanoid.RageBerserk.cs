/*
 * Drives the mech's late-battle behaviour: falling debris and the flung pack, wreck sparks, death,
 * the pilot's subtitle voice, and the rage and berserk escalation. Rage builds through AddRage,
 * which only raises pending flags; RageTick turns those into a rage start or StartBerserk once the
 * current move allows. StartBerserk schedules times (pack ejection, spine sprouts, part regrowth)
 * that BerserkTick and other code act on later. Pilot lines all go through Say, which fills the
 * shared say* fields that PilotTick types out and OnGUI draws; pilotGone and pilotMute silence it.
 * The gone, organic and partHp arrays are indexed by part, and part 0 is the chest/pack slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // ---------------------------------------------------------------- debris
        /// <summary>The scrapped pack and its pods, tumbling to rest.</summary>
        private void DebrisTick(float dt)
        {
            // Each piece falls on its own until it reaches its rest height, then stays put for
            // good.
            for (int i = 0; i < debris.Count; i++)
            {
                Debris d = debris[i];
                // Rested pieces and pieces whose transform has been destroyed are skipped.
                if (d.rest || d.t == null) continue;
                // Gravity is a fixed 30 units/s² and is not scaled by S.
                d.v.y -= 30f * dt;
                d.t.position += d.v * dt;
                // Flat sheet pieces fall without tumbling.
                if (!d.sheet) d.t.Rotate(d.spin * dt, Space.World);
                // On landing the piece is snapped to restY and marked as resting, so it gets its
                // dust and sparks once and never moves again.
                if (d.t.position.y <= d.restY)
                {
                    Vector3 p = d.t.position;
                    d.t.position = new Vector3(p.x, d.restY, p.z);
                    d.rest = true;
                    Fx3D.DustPuff(new Vector3(p.x, groundY + 0.3f, p.z), 1.6f * S);
                    Fx3D.Sparks(d.t.position, Vector3.up, 5, 6f, Color.white, MePal.Hazard, 0.04f);
                }
            }
            // The flung pack is advanced from here, so it only moves on frames when DebrisTick
            // runs.
            PackTick(dt);
        }

        // ---------------------------------------------------------------- wrecked
        /// <summary>Wrecked parts spark, and a lost pack steams.</summary>
        private void WreckTick(float dt)
        {
            // Throttles the wreck effects to one pass every 0.22 s; without a pose the part
            // positions are not valid.
            wreckT -= dt;
            if (wreckT > 0f || !poseSet) return;
            wreckT = 0.22f;
            // A destroyed pack that is still mounted keeps sparking from its pods and steaming.
            if (gone[0] && !packOff)
            {
                // The int Range excludes its upper bound, so this picks pod 0 or 1.
                int n = UnityEngine.Random.Range(0, 2);
                Fx3D.Sparks(UnityEngine.Random.value < 0.5f ? muzzle[n] : podTop[n], Vector3.up, 5, 7f, Color.white, MePal.Hazard, 0.04f);
                if (UnityEngine.Random.value < 0.6f) Fx3D.Steam(PartPos(0) + UnityEngine.Random.insideUnitSphere * S, 2, 1.6f * S);
            }
            // An intact head with eye 1 out sparks from the dead eye.
            if (HeadOk && !eyeOn[1] && UnityEngine.Random.value < 0.5f)
                Fx3D.Sparks(eyeT[1].position, headT.forward + Vector3.up, 3, 5f, Color.white, MePal.Hazard, 0.03f);
            // s = 0 is the left side (-1 along right) and s = 1 the right, matching the hip offset
            // below.
            for (int s = 0; s < 2; s++)
            {
                if (!ArmOk(s) && UnityEngine.Random.value < 0.25f)
                    Fx3D.Sparks(shoulderPos[s], Vector3.down, 3, 5f, Color.white, MePal.Hazard, 0.03f);
                if (!LegOk(s) && UnityEngine.Random.value < 0.25f)
                    Fx3D.Sparks(hips + right * ((s == 0 ? -1f : 1f) * S), Vector3.down, 3, 5f, Color.white, MePal.Hazard, 0.03f);
            }
        }

        // ---------------------------------------------------------------- pack
        /// <summary>The flung pack arcs to its mark and blows.</summary>
        private void PackTick(float dt)
        {
            if (packFly == null) return;
            // u is flight progress over a fixed 0.95 s. For example, 0.475 s after launch gives u
            // = 0.5, the top of the arc.
            float u = Mathf.Clamp01((Time.time - packT0) / 0.95f);
            // While the target lives, the landing point eases toward it. 1 - exp(-4·dt) keeps the
            // homing rate the same at any frame rate (about 0.064 per frame at 60 fps).
            if (packMark != null && packMark.unit != null && !packMark.Dead)
                packTo = Vector3.Lerp(packTo, Aim(packMark), 1f - Mathf.Exp(-4f * dt));
            // A straight lerp plus a sine bump that is zero at both ends and reaches 11·S at
            // mid-flight.
            Vector3 p = Vector3.Lerp(packFrom, packTo, u) + Vector3.up * (11f * S * Mathf.Sin(u * Mathf.PI));
            // vel is the displacement since the last frame, not a per-second speed. The sparks
            // trail backwards along it.
            Vector3 vel = p - packLast;
            packFly.position = p;
            packFly.Rotate(new Vector3(420f, 90f, 0f) * dt, Space.Self);
            // The trail is only drawn when the pack actually moved.
            if (vel.sqrMagnitude > 1e-6f)
            {
                Fx.Line(packLast, p, 1.2f * S, Pal.A(MePal.Missile, 0.8f), 0.4f, true);
                Fx.Line(packLast, p, 2.2f * S, new Color(0.5f, 0.5f, 0.5f, 0.35f), 1f, false);
            }
            if (UnityEngine.Random.value < 0.5f) Fx3D.Fireball(p, 0.9f * S, false);
            Fx3D.Sparks(p, -vel, 3, 8f, Color.white, MePal.Hazard, 0.04f);
            packLast = p;
            // Everything below runs once, on the frame u reaches 1.
            if (u < 1f) return;
            UnityEngine.Object.Destroy(packFly.gameObject);
            // Clearing packFly makes any later tick return at the top.
            packFly = null;
            Vector3 imp = packTo;
            Vector3 ground = OnGround(imp);
            Vector3 into = packTo - packFrom;
            into.y = 0f;
            // Horizontal travel direction for the slam effects, with fwd as the fallback when
            // launch and impact points coincide.
            into = into.sqrMagnitude > 1e-4f ? into.normalized : fwd;
            Blast(imp, 5f, MePal.Missile);
            for (int i = 0; i < 10; i++)
                Fx3D.Fireball(imp + UnityEngine.Random.insideUnitSphere * (6f * S), 2.4f * S, false);
            for (int i = 0; i < 3; i++)
                Fx.Ring(imp, Fx.Rot(Vector3.up, Vector3.forward), (1f + i) * S, (14f + 6f * i) * S, 0.4f + 0.12f * i, Pal.A(MePal.Missile, 0.8f - 0.2f * i), true, true);
            Fx3D.Flash(imp, MePal.Missile, 60f * S, 8f, 0.4f);
            // Ground slam effects only play if the blast is within 8·S of the ground below it.
            if (imp.y - ground.y < 8f * S) SlamFx(ground, into);
            ScreenFx.Shake(3f, 0.9f);
            // The visuals still play while dying, but no damage is dealt.
            if (dying || dead) return;
            Smash(imp, 11f * S, 450f, Vector3.up * 14f, true, packMark);
            // A titan target that is still within 9·S of the impact also takes an extra Share.
            if (packMark != null && packMark.unit != null && !packMark.Dead && IsTitan(packMark)
                && (Aim(packMark) - imp).magnitude < 9f * S)
                Share(packMark, 0.12f);
        }

        // ---------------------------------------------------------------- death
        /// <summary>Death: one big blast, and every surviving part is shed.</summary>
        private void Explode()
        {
            // Without a pose, chest is not valid, so the blast centres 5·S above the feet.
            Vector3 c = poseSet ? chest : pos + Vector3.up * (5f * S);
            Blast(c, 4.5f, MePal.Missile);
            for (int i = 0; i < 8; i++)
                Fx3D.Fireball(c + UnityEngine.Random.insideUnitSphere * (4f * S), 2.2f * S, false);
            for (int i = 0; i < 3; i++)
                Fx.Ring(c, i == 1 ? Fx.Rot(fwd, Vector3.up) : Fx.Rot(Vector3.up, Vector3.forward),
                    (1f + i) * S, (12f + 6f * i) * S, 0.4f + 0.1f * i, Pal.A(MePal.Missile, 0.8f - 0.2f * i), true, true);
            Fx3D.Flash(c, Color.white, 60f * S, 8f, 0.4f);
            Fx.Debris(OnGround(pos), 24, 13f);
            Fx.Blast(c, 16f * S, 14f);
            ScreenFx.Shake(3f, 1f);
            ScreenFx.Hitstop(0.14f, 0.05f);
            // Parts are only shed when a pose exists to place them.
            if (!poseSet) return;
            for (int i = 0; i < 8; i++)
            {
                // Part 6 is never shed here.
                if (i == 6) continue;
                // Flesh parts are hidden and marked gone instead of thrown.
                if (organic[i])
                {
                    ShowFlesh(i, false);
                    organic[i] = false;
                    gone[i] = true;
                    // Losing the flesh chest also collapses and hides all eight spine segments.
                    if (i == 0)
                    {
                        for (int k = 0; k < 8; k++)
                        {
                            spineGrow[k] = 0f;
                            if (spineR[k] != null) spineR[k].enabled = false;
                            if (spineHalo[k] != null) spineHalo[k].enabled = false;
                        }
                    }
                }
                else if (!gone[i] || (i == 0 && !packOff))
                {
                    Vector3 d = PartPos(i) - c;
                    // Parts fly outward from the blast centre, or straight up when a part sits on
                    // the centre.
                    d = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.up;
                    gone[i] = true;
                    // Launch speed is 8–14 outward plus 6–11 upward.
                    ShedPart(i, d * UnityEngine.Random.Range(8f, 14f) + Vector3.up * UnityEngine.Random.Range(6f, 11f));
                }
            }
            chestOpen = 1f;
        }

        // ---------------------------------------------------------------- pilot
        private void Say(string text, int mood)
        {
            // Lines are dropped when the pilot option is off, after the pilot is lost, or while
            // muted during the rage state.
            if (!Plugin.MePilot.Value || pilotGone || pilotMute) return;
            sayText = text;
            sayMood = mood;
            sayT = 0f;
            sayShown = 0;
            // Display time is 0.04 s per character plus 2.4 s. "Too many of them!" (17 characters)
            // shows for 3.08 s.
            sayUntil = Time.time + text.Length * 0.04f + 2.4f;
        }

        /// <summary>The pilot is lost: the line goes dead and the words stop.</summary>
        private void PilotLost()
        {
            // Runs once. pilotGone is set even when subtitles are off, so later Say calls stay
            // silent.
            if (pilotGone) return;
            pilotGone = true;
            if (!Plugin.MePilot.Value) return;
            sayText = "CONNECTION LOST";
            // Mood 3 is the dead-line card. sayShown starts at full length so nothing types out.
            sayMood = 3;
            sayT = 0f;
            sayShown = sayText.Length;
            sayUntil = Time.time + 3f;
            Camera cam = ScreenFx.Cam;
            // The scream plays 2 units in front of the camera, or at the mech if there is no
            // camera.
            Sfx.PilotScream(cam != null ? cam.transform.position + cam.transform.forward * 2f : pos);
        }

        /// <summary>Damage log for the "too much damage" readback.</summary>
        private void NoteDamage(float dmg)
        {
            // x holds the hit time and y the amount. PilotTick reads and trims the queue.
            dmgLog.Enqueue(new Vector2(Time.time, dmg));
        }

        private void PilotTick(float dt)
        {
            // Entries older than 6 s are dropped, so the queue always covers the last 6 s.
            float now = Time.time;
            while (dmgLog.Count > 0 && now - dmgLog.Peek().x > 6f) dmgLog.Dequeue();
            if (Fighting && !pilotGone && !pilotMute)
            {
                // span is damage over the 6 s window, burst damage over the last 3 s.
                float burst = 0f, span = 0f;
                foreach (Vector2 e in dmgLog)
                {
                    span += e.y;
                    if (now - e.x <= 3f) burst += e.y;
                }
                // Checks run in priority order. With maxHp 1000, over 500 damage in 6 s gives the
                // desperate line, otherwise over 200 in 3 s gives the angry one.
                if (span > 0.5f * maxHp && now - lastDesperate > 12f)
                {
                    lastDesperate = now;
                    // The desperate line also restarts the angry cooldown, so both lines don't
                    // fire back to back.
                    lastAngry = now;
                    Say("Systems failing! We need to end this!", 2);
                }
                else if (burst > 0.2f * maxHp && now - lastAngry > 8f)
                {
                    lastAngry = now;
                    Say("No! Keep going, Kiryu!", 1);
                }
                else if (!saidMany && hp < 0.5f * maxHp && foes.Count >= 2 && now >= sayUntil)
                {
                    saidMany = true;
                    Say("Too many of them!", 2);
                }
            }
            // Typing stops with no line, after it expires, or for the mood 3 card, which is
            // already shown in full.
            if (sayText == null || now > sayUntil || sayMood == 3) return;
            sayT += dt;
            // Seconds per character: mood 2 types fastest, mood 0 slowest.
            float cps = sayMood == 2 ? 0.03f : sayMood == 1 ? 0.036f : 0.042f;
            // For example, mood 1 with sayT 0.2 s reveals 0.2 / 0.036 → 5 characters.
            int target = Mathf.Min(sayText.Length, (int)(sayT / cps));
            if (target <= sayShown) return;
            sayShown = target;
            // A voice blip plays on every other reveal that lands on a letter or digit. When
            // several characters appear in one frame, only the last one is checked.
            if (char.IsLetterOrDigit(sayText[target - 1]) && target % 2 == 0)
            {
                Camera cam = ScreenFx.Cam;
                Sfx.PilotVoice(sayMood, cam != null ? cam.transform.position + cam.transform.forward * 2f : pos);
            }
        }

        /// <summary>Subtitle card, drawn above him on the active camera.</summary>
        private void OnGUI()
        {
            // Draws only while a line is live and the mech is built.
            if (!inited || sayText == null || Time.time > sayUntil || root == null) return;
            Camera cam = ScreenFx.Cam;
            if (cam == null) return;
            Vector3 w = new Vector3(pos.x, groundY, pos.z) + Vector3.up * (14.5f * S + airNow);
            Vector3 sp = cam.WorldToScreenPoint(w);
            // A point behind the camera has negative depth and is not drawn.
            if (sp.z <= 0f) return;

            // The style is built lazily here because Unity only allows GUI.skin inside OnGUI.
            if (sayStyle == null)
            {
                sayStyle = new GUIStyle(GUI.skin.label);
                sayStyle.fontStyle = FontStyle.Bold;
                sayStyle.alignment = TextAnchor.MiddleLeft;
                sayStyle.wordWrap = false;
                sayStyle.richText = false;
            }
            // Font size is 1/52 of the screen height, clamped to 11–24: 20 px at 1080 rows.
            int fs = Mathf.Clamp(Screen.height / 52, 11, 24);
            sayStyle.fontSize = fs;

            bool dying = sayMood == 3;
            // The mood 3 card is bracketed and keeps its case. Other lines are uppercased.
            string full = dying ? "[" + sayText + "]" : sayText.ToUpperInvariant();
            string shown = dying ? full : full.Substring(0, Mathf.Min(full.Length, sayShown));
            bool typing = !dying && sayShown < full.Length;
            // The cursor stays on while typing, then blinks 0.3 s on and 0.3 s off.
            if (!dying) { if (typing || Mathf.Repeat(Time.unscaledTime, 0.6f) < 0.3f) shown += "_"; }

            // Width is measured on the full text plus cursor, so the box does not grow as letters
            // appear.
            float wpx = sayStyle.CalcSize(new GUIContent(full + "_")).x + fs * 1.4f;
            float h = fs * 2f;
            float x = sp.x - wpx * 0.5f;
            // GUI y runs downward, opposite to screen y, and the box sits with its bottom edge at
            // the anchor.
            float y = Screen.height - sp.y - h;
            // The whole card fades over the last 0.4 s.
            float a = Mathf.Clamp01((sayUntil - Time.time) / 0.4f);

            // Stroke colour by mood. Dying: a flickering stroke and the line
            // bumped sideways.
            Color stroke = sayMood == 1
                ? new Color(1f, 0.16f, 0.1f)
                : sayMood >= 2 ? new Color(1f, 0.3f, 0.2f) : new Color(0.95f, 0.22f, 0.18f);
            // This alpha dip only shows in the text colour. The frame reads stroke.a only for the
            // dying card.
            if (sayMood == 2 && Mathf.Repeat(Time.unscaledTime, 0.16f) < 0.05f) stroke.a = 0.55f;
            if (dying)
            {
                // The dying stroke is bright for 0.17 s of every 0.3 s and nearly clear otherwise.
                stroke = Mathf.Repeat(Time.unscaledTime, 0.3f) < 0.17f
                    ? new Color(1f, 0.12f, 0.08f) : new Color(1f, 0.12f, 0.08f, 0.08f);
                x += UnityEngine.Random.Range(-2f, 2f);
                y += UnityEngine.Random.Range(-1.5f, 1.5f);
            }
            Color back = GUI.color;
            Texture2D tex = Texture2D.whiteTexture;
            GUI.color = new Color(0.07f, 0.01f, 0.01f, 0.62f * a);
            GUI.DrawTexture(new Rect(x, y, wpx, h), tex);
            // The four thin borders, then a thicker left bar of 0.35·fs.
            GUI.color = new Color(stroke.r, stroke.g, stroke.b, 0.75f * a * (dying ? Mathf.Max(0.3f, stroke.a) : 1f));
            GUI.DrawTexture(new Rect(x, y, wpx, 1.5f), tex);
            GUI.DrawTexture(new Rect(x, y + h - 1.5f, wpx, 1.5f), tex);
            GUI.DrawTexture(new Rect(x, y, 1.5f, h), tex);
            GUI.DrawTexture(new Rect(x + wpx - 1.5f, y, 1.5f, h), tex);
            GUI.DrawTexture(new Rect(x, y, fs * 0.35f, h), tex);
            if (dying)
            {
                // Scanlines: a red broadcast coming apart.
                GUI.color = new Color(1f, 0.2f, 0.15f, 0.25f * a);
                for (int k = 0; k < 4; k++)
                    GUI.DrawTexture(new Rect(x, y + UnityEngine.Random.value * h, wpx, 1f), tex);
            }
            // GUI.color multiplies the label colour, so the fade also applies to the text.
            GUI.color = new Color(1f, 1f, 1f, a);
            sayStyle.normal.textColor = stroke;
            GUI.Label(new Rect(x + fs * 0.75f, y, wpx, h), shown, sayStyle);
            // GUI.color is shared by everything drawn in OnGUI, so it is restored.
            GUI.color = back;
        }

        // ---------------------------------------------------------------- rage
        /// <summary>Rage fills twice as fast while a beast is among the foes.
        /// At 50 a rage start is queued, at 100 the berserk.</summary>
        private void AddRage(float amount)
        {
            // Rage is ignored once berserk, while dying or dead, for non-positive amounts and
            // outside a battle.
            if (berserk || dying || dead || amount <= 0f || !Game.BattleRunning) return;
            // Capped at 100. For example, 48 plus 3 with a beast present gives 54 and queues the
            // rage start.
            rage = Mathf.Min(100f, rage + amount * (behemothAbout ? 2f : 1f));
            // Each threshold is only queued once. Both share pendingSince, so reaching 100
            // restarts the wait.
            if (rage >= 50f && rageStage == 0 && !pendingRage)
            {
                pendingRage = true;
                pendingSince = Time.time;
            }
            if (rage >= 100f && !pendingBerserk)
            {
                pendingBerserk = true;
                pendingSince = Time.time;
            }
        }

        private void RageTick(float dt)
        {
            float now = Time.time;
            // Twice a second: is a living beast among the foes?
            if (now >= rageCheckT)
            {
                // Rechecked every 0.5 s rather than every frame.
                rageCheckT = now + 0.5f;
                behemothAbout = false;
                for (int i = 0; i < foes.Count; i++)
                    if (foes[i].beast != null && foes[i].unit != null && !foes[i].Dead)
                        behemothAbout = true;
            }
            // Passive gain is 0.5 per second, doubled by a beast. Alone that takes 100 s to reach
            // 50.
            if (!berserk) AddRage(0.5f * dt);
            AppTick(dt);

            // The breakpoints wait for the current move, but not forever.
            if ((pendingRage && rageStage == 0 || pendingBerserk && !berserk && !raging)
                && Fighting && downT <= 0f)
            {
                // A queued breakpoint waits for the current action, but after 2.5 s it interrupts
                // it, unless that action is a big move.
                if (!busy || now - pendingSince > 2.5f && !bigMove)
                {
                    if (busy) Interrupt();
                    // Berserk needs a rage start to have happened and the rage state to be over.
                    // Otherwise the rage start goes first.
                    if (pendingBerserk && rageStage > 0 && !raging)
                    {
                        pendingBerserk = false;
                        StartBerserk();
                    }
                    else if (pendingRage && rageStage == 0)
                    {
                        pendingRage = false;
                        rageStage = 1;
                        rageStartAt = now;
                        // bigMove keeps the 2.5 s interrupt from cutting the rage start short.
                        bigMove = true;
                        StartCoroutine(Run(RageStart()));
                    }
                }
            }

            // A rage start that never reached the rage state gets there anyway.
            if (rageStage == 1 && !raging && rageUntil <= 0f && now - rageStartAt > 5f && !busy)
                BeginRageState();

            if (raging)
            {
                ghostT -= dt;
                // While raging, an afterimage is left every 0.11 s when busy or moving faster than
                // 3·S.
                if (ghostT <= 0f && (busy || bodySpeed > 3f * S))
                {
                    ghostT = 0.11f;
                    Ghost(0.35f, Pal.A(MePal.Rage, 0.32f));
                }
                // The rage state ends at rageUntil, 7 s after it begins.
                if (now >= rageUntil) EndRageState();
            }
            if (berserk) BerserkTick(dt);
            EyeTick();
        }

        /// <summary>Eyes by state - mode colour, a red flicker after a rage,
        /// hot red while raging, a pulsing glare when berserk. Then the
        /// ultimate overlay and the berserk eye trails.</summary>
        private void EyeTick()
        {
            float now = Time.time;
            Color baseEyes = mode == Mode.Close ? MePal.Melee : MePal.Glow;
            if (berserk)
                eyeCol = new Color(3.2f, 0.25f, 0.1f) * (0.8f + 0.2f * Mathf.Sin(now * 37f));
            else if (raging || (rageStage == 1 && rageUntil <= 0f && now - rageStartAt > 1.2f))
                eyeCol = MePal.RageHot;
            else if (now - eyeFlashT < 1.3f)
                eyeCol = Mathf.Repeat(now - eyeFlashT, 0.26f) < 0.13f ? MePal.RageHot : baseEyes;
            else
                eyeCol = baseEyes;
            UltEyes();
            // Eye trails only show while berserk with the head intact, part 7 not organic, and a
            // pose set.
            if (berserk && HeadOk && !organic[7] && poseSet)
            {
                for (int i = 0; i < 2; i++)
                    if (eyeOn[i])
                    {
                        Vector3 e = eyeT[i].position;
                        // A zero vector means no previous position, so the first frame and tiny
                        // moves draw nothing.
                        if (eyeTrail[i] != Vector3.zero && (e - eyeTrail[i]).sqrMagnitude > 1e-4f)
                            Fx.Line(eyeTrail[i], e, 0.25f * S, Pal.A(MePal.Rage, 0.8f), 0.25f, true);
                        eyeTrail[i] = e;
                    }
            }
        }

        private void BeginRageState()
        {
            raging = true;
            rageUntil = Time.time + 7f;
            // The line is said before muting, because Say drops lines once pilotMute is set.
            Say("I can't control Kiryu!", 2);
            pilotMute = true;
            // The rage state forces close mode.
            if (mode != Mode.Close) SetMode(Mode.Close);
        }

        private void EndRageState()
        {
            raging = false;
            pilotMute = false;
            // Starting eyeFlashT here begins the 1.3 s red flicker in EyeTick.
            eyeFlashT = Time.time;
            spasmHead = Vector3.zero;
        }

        // ---------------------------------------------------------------- berserk
        /// <summary>The berserk roar: rings, cracks and dust around him, and a
        /// blast that throws back everything in the radius.</summary>
        private void RoarBlast(float radius)
        {
            Vector3 g = OnGround(pos);
            Fx3D.Flash(mouthPos, MePal.Rage, 60f * S, 7f, 0.4f);
            // Four stacked ground rings, each 12% smaller, alternating white and rage colour.
            for (int k = 0; k < 4; k++)
                Fx.Ring(g + Vector3.up * (0.4f + 0.6f * k), Fx.Rot(Vector3.up, Vector3.forward),
                    (1f + k) * S, radius * (1f - 0.12f * k), 0.45f + 0.12f * k,
                    Pal.A(k % 2 == 0 ? Color.white : MePal.Rage, 0.7f - 0.12f * k), true, k == 0);
            Fx.Ring(mouthPos, Fx.Rot(headDir, Vector3.up), 1f * S, 16f * S, 0.35f, Pal.A(Color.white, 0.8f), true, true);
            Fx3D.DustBlast(g, 6f * S);
            Fx.Debris(g, 30, 15f);
            for (int i = 0; i < 14; i++)
            {
                // 14 spokes about 25.7° apart (roughly a full turn), each jittered by ±8°.
                Vector3 dir = Quaternion.Euler(0f, i * 25.7f + UnityEngine.Random.Range(-8f, 8f), 0f) * Vector3.forward;
                Fx.GroundCrack(OnGround(g + dir * (UnityEngine.Random.Range(4f, 14f) * S)), Vector3.up, UnityEngine.Random.Range(2f, 3.5f) * S, false, false, false);
                Fx3D.Puff(g + dir * 3f * S + Vector3.up * S, dir * 22f + Vector3.up * 3f, 2f * S, 7f * S * Titans.Smoke,
                    1.2f, new Color(0.62f, 0.55f, 0.45f, 0.7f), new Color(0.3f, 0.27f, 0.24f, 0f), false);
            }
            ScreenFx.Shake(3f, 0.9f);
            ScreenFx.Hitstop(0.14f, 0.05f);
            Fx.Blast(g, radius, 26f);
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef r = foes[i];
                if (r.unit == null || r.Dead) continue;
                Vector3 off = Foot(r) - pos;
                off.y = 0f;
                float d = off.magnitude;
                // Giants are caught up to 4·S beyond the radius.
                if (d > radius + (r.Giant ? 4f * S : 0f)) continue;
                // A foe standing exactly on the centre is pushed along fwd.
                Vector3 dir = d > 0.05f ? off / d : fwd;
                // Falloff from 1 at the centre to 0.4 at the edge. At half the radius near = 0.7,
                // so 84 damage.
                float near = 1f - 0.6f * Mathf.Clamp01(d / radius);
                // Titans are shared into and hurled instead of taking direct damage.
                if (IsTitan(r))
                {
                    Share(r, 0.03f);
                    Hurl(r, dir, (16f + 12f * near) * S);
                }
                else
                {
                    Hurt(r, 120f * near, dir * (24f + 14f * near) + Vector3.up * (12f + 6f * near));
                    Crater.Track(r, Hydra.SizeOf(r));
                }
            }
        }

        /// <summary>Berserk: the pilot is lost, the chest turns to flesh, the
        /// spine grows segment by segment, the pack is ejected and damaged
        /// parts regrow.</summary>
        private void StartBerserk()
        {
            // Runs once. Setting rage to 100 also stops AddRage for good, since it returns while
            // berserk.
            if (berserk) return;
            float now = Time.time;
            berserk = true;
            berserkAt = now;
            rage = 100f;
            raging = false;
            pilotMute = false;
            BladesIn();
            GunsOff();
            PilotLost();
            BuildSpines();
            // The chest slot becomes flesh, no longer gone, and at full health.
            organic[0] = true;
            gone[0] = false;
            partHp[0] = partMax[0];
            for (int i = 0; i < 8; i++)
            {
                spineGrow[i] = 0f;
                // Spine segments sprout from 0.7 s after the start, 0.09 s apart, the last at 1.33
                // s.
                spineAt[i] = now + 0.7f + 0.09f * i;
            }
            // -1 means no ejection pending, for a pack that is already off.
            ejectAt = packOff ? -1f : now + 0.85f;
            int n = 0;
            // Regrow order. Only damaged or missing parts take a slot, so slots stay 0.35 s apart
            // with no gaps; for example, if only parts 4 and 3 need it, they regrow at 1.6 s and
            // 1.95 s.
            foreach (int q in new[] { 1, 4, 5, 2, 3, 7 })
            {
                // The 0.999 tolerance keeps tiny float shortfalls from counting as damage.
                if (gone[q] || partHp[q] < partMax[q] * 0.999f) regrowAt[q] = now + 1.6f + 0.35f * n++;
            }
            bigMove = true;
            StartCoroutine(Run(BerserkRise()));
        }

        /// <summary>Stagger back with twitching arms, straighten, open the
        /// mouth and roar with the blast, then recover.</summary>
        private IEnumerator BerserkRise()
        {
            // headBusy holds the head for the whole sequence and is released at the end.
            headBusy = true;
            Sfx.MechSound(MechCue.Transformation, chest);
            // Each phase is an Over enumerator stepped here once per frame, so the phases run in
            // order within this one coroutine.
            IEnumerator e = Over(0.75f, (q, _) =>
            {
                // Stagger, 0.75 s: lean to 35° and crouch over the first 40%, with random spasms
                // on about half the frames.
                lean = 35f * Fx.SS(0f, 0.4f, q);
                crouch = 1.1f * Fx.SS(0f, 0.4f, q);
                headLook = OnGround(pos + fwd * (6f * S));
                if (UnityEngine.Random.value < 0.5f)
                {
                    spasmRoll = UnityEngine.Random.Range(-10f, 10f);
                    spasmYaw = UnityEngine.Random.Range(-12f, 12f);
                    spasmPitch = UnityEngine.Random.Range(-6f, 6f);
                }
                for (int s = 0; s < 2; s++)
                {
                    // Arms reach down toward the ground just ahead, 1.8·S to either side.
                    armAim[s] = OnGround(pos + fwd * (3f * S) + right * ((s == 0 ? -1.8f : 1.8f) * S)) + Vector3.up * (0.6f * S);
                    armW[s] = Fx.SS(0.2f, 0.6f, q);
                }
                if (UnityEngine.Random.value < 0.4f)
                    Fx3D.Sparks(PartPos(0), Vector3.up, 5, 9f, Color.white, MePal.Rage, 0.05f);
            });
            while (e.MoveNext()) yield return null;
            // Straighten, 0.9 s: lean swings from 35° to -15°, the head lifts and the arms relax.
            e = Over(0.9f, (q, _) =>
            {
                lean = 35f - 50f * Fx.SS(0f, 1f, q);
                crouch = 1.1f - 0.4f * q;
                if (UnityEngine.Random.value < 0.4f) spasmPitch = UnityEngine.Random.Range(-10f, 4f);
                headLook = visor + Vector3.up * (12f * q) + fwd * 6f;
                armW[0] = 1f - q;
                armW[1] = 1f - q;
            });
            while (e.MoveNext()) yield return null;
            // Head thrown up and mouth opened over 0.3 s, so the roar starts with the mouth fully
            // open.
            e = Over(0.3f, (q, _) =>
            {
                headLook = visor + Vector3.up * 20f + fwd * 3f;
                mouthOpen = q;
                lean = -15f - 5f * q;
            });
            while (e.MoveNext()) yield return null;
            Sfx.MechSound(MechCue.BerserkRoar, mouthPos);
            // The blast radius is fixed at 18·S.
            RoarBlast(18f * S);
            // Hold, 1.1 s: arms flung out and back from the shoulders, with a small shake each
            // frame.
            e = Over(1.1f, (q, _) =>
            {
                mouthOpen = 1f;
                lean = -20f + UnityEngine.Random.Range(-2f, 2f);
                for (int s = 0; s < 2; s++)
                {
                    armAim[s] = shoulderPos[s] + (right * ((s == 0 ? -1f : 1f) * 3.4f) - Vector3.up * 1f - fwd * 0.6f) * S;
                    armW[s] = 1f;
                }
                if (UnityEngine.Random.value < 0.3f)
                    Fx.Ring(mouthPos, Fx.Rot(headDir, Vector3.up), 1f * S, 9f * S, 0.25f, Pal.A(MePal.Rage, 0.5f), true, true);
                ScreenFx.Shake(0.8f, 0.12f);
            });
            while (e.MoveNext()) yield return null;
            // Release, 0.4 s: mouth, lean, arms and crouch all return to zero.
            e = Over(0.4f, (q, _) =>
            {
                mouthOpen = 1f - q;
                lean = -20f * (1f - q);
                armW[0] = 1f - q;
                armW[1] = 1f - q;
                crouch = 0.7f * (1f - q);
            });
            while (e.MoveNext()) yield return null;
            headBusy = false;
        }

        /// <summary>The pack and its pods are flung off aft with a blast.</summary>
        private void EjectPack()
        {
            // The pack is only ejected once. packOff is set before shedding, and also stops repeat
            // ejects.
            if (packOff) return;
            Sfx.MechSound(MechCue.PackLaunch, PartPos(0));
            Vector3 at = PartPos(0);
            // Launch direction is the torso's back, flattened, or -fwd if the torso faces straight
            // up or down.
            Vector3 aft = torsoT.rotation * Vector3.back;
            aft.y = 0f;
            aft = aft.sqrMagnitude > 1e-4f ? aft.normalized : -fwd;
            packOff = true;
            GunsOff();
            // The pack flies 22 back and 16 up. The pods fan out ±5 to the sides with a little
            // random spread.
            Vector3 v = aft * 22f + Vector3.up * 16f;
            Shed(packT, v, false);
            Shed(podT[0], v + right * -5f + UnityEngine.Random.insideUnitSphere * 3f, false);
            Shed(podT[1], v + right * 5f + UnityEngine.Random.insideUnitSphere * 3f, false);
            Blast(at, 2.2f, MePal.Rage);
            for (int i = 0; i < 4; i++)
                Fx3D.Fireball(at + UnityEngine.Random.insideUnitSphere * (2f * S), 1.6f * S, false);
            Fx.Ring(at, Fx.Rot(aft, Vector3.up), 1f * S, 10f * S, 0.3f, Pal.A(Color.white, 0.6f), true, true);
            ScreenFx.Shake(1.6f, 0.4f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            // The recoil pushes the body's sag.
            sagVel -= 2.5f * S;
        }

        private void BerserkTick(float dt)
        {
            float now = Time.time;
            if (Fighting)
            {
                // Self-repair: 2 % of the maximum per second.
                hp = Mathf.Min(maxHp, hp + 0.02f * maxHp * dt);
                for (int i = 0; i < 8; i++)
                    if (!gone[i]) partHp[i] = Mathf.Min(partMax[i], partHp[i] + 0.02f * partMax[i] * dt);
            }
            // ejectAt > 0 marks a pending ejection; setting it to -1 makes it fire once.
            if (ejectAt > 0f && now >= ejectAt)
            {
                ejectAt = -1f;
                EjectPack();
            }
            // The spines only grow while the chest is flesh and not destroyed.
            if (organic[0] && !gone[0])
            {
                for (int i = 0; i < 8; i++)
                {
                    // Each segment waits for its own start time and stops once fully grown.
                    if (now < spineAt[i] || spineGrow[i] >= 1f) continue;
                    // spineGrow at 0 marks the first frame of a segment, so its burst plays once.
                    if (spineGrow[i] <= 0f && poseSet)
                    {
                        // First sprout of the segment: sparks, crimson steam,
                        // a flash and a shove of sag.
                        Vector3 at = torsoT.position + torsoT.rotation * new Vector3(0f, Mathf.Lerp(0.5f, 3.3f, i / 7f) * S, -1f * S);
                        Fx3D.Sparks(at, torsoT.rotation * Vector3.back + Vector3.up, 14, 12f, Color.white, MePal.Rage, 0.05f);
                        for (int k = 0; k < 3; k++)
                            Fx3D.Puff(at, torsoT.rotation * Vector3.back * 6f + UnityEngine.Random.insideUnitSphere * 3f, 0.4f * S, 1.8f * S,
                                0.7f, new Color(0.55f, 0.05f, 0.05f, 0.8f), new Color(0.2f, 0.02f, 0.02f, 0f), false);
                        Fx.Star(at, 1.8f * S, MePal.RageHot, 0.12f);
                        sagVel -= 1.2f * S;
                        ScreenFx.Shake(0.6f, 0.12f);
                    }
                    // A segment grows fully in 1/7 s, about 0.14 s.
                    spineGrow[i] = Mathf.Min(1f, spineGrow[i] + dt * 7f);
                }
            }
            spasmT -= dt;
            // Berserk spasms pick new targets every 0.5–1.6 s. Pitch changes on only 30% of them.
            if (spasmT <= 0f)
            {
                spasmT = UnityEngine.Random.Range(0.5f, 1.6f);
                spasmRoll = UnityEngine.Random.Range(-6f, 6f);
                spasmYaw = UnityEngine.Random.Range(-8f, 8f);
                spasmHead = UnityEngine.Random.insideUnitSphere * 0.25f;
                if (UnityEngine.Random.value < 0.3f) spasmPitch = UnityEngine.Random.Range(-5f, 5f);
            }
        }

        /// <summary>Additive part (the yellow blades, the spinal bars,
        /// Berserk's eye line) - excluded from the shadow pass.</summary>
        private Transform AppPart(string name, Mesh m, Transform parent)
        {
            // The part gets the additive material, casts no shadow, and is added to appR so code
            // that walks that list can reach it.
            Transform t = Part(name, m, parent);
            Renderer r = t.GetComponent<Renderer>();
            r.sharedMaterial = Mats.Add;
            Fx.NoShadow(r);
            appR.Add(r);
            return t;
        }
    }
}
