/*
 * Runs Space Godzilla's sky hold, psychic shockwave, crystal ball shards and the wrestle lock with
 * its shield dome. Holds are kept alive by timestamps. SkyHold and WrestleBy set a flag and start
 * a coroutine, and that coroutine quits once the per-frame calls (SkyPose, or WrestleRun,
 * WrestlePose and WrestleBreak) stop refreshing skyAt or wrestledAt for 1 s or 1.2 s. During the
 * lock, WrestleMove feeds the press and skid values that WrestlePose turns into strain, dome shape
 * and dome alpha. DomeCheck hides the dome when DomeTick stops refreshing it, and WrestleEnd,
 * WrestleBreak, WrestleStruck and WrestleWon each clear the wrestle flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    /// <summary>Space Godzilla: sky hold, psychic shockwave, shield dome and the wrestle with another Kaiju.</summary>
    internal partial class SpaceGodzilla : MonoBehaviour, IKaiju, IBeamEvader, IClashRole {
        /// <summary>Sky hold: airborne in the flight stance, pinned while poses keep arriving.</summary>
        internal bool SkyHold(bool self) {
            // Refuses when he is not fighting, is gone or may not fly; the caller gets false and
            // no state changes.
            if (!Fighting || gone || !FlightAllowed) return false;
            // A hold imposed from outside (self false) must pass Combat.May and cuts off the
            // current action; only this path later starts the keep-alive coroutine and binds the
            // Sky kind.
            if (!self) {
                if (!Combat.May(u)) return false;
                Interrupt();
            }
            SetStance(Stance.Flight);
            // skyAt stamps the start, so SkyHeldOn's 1 s timeout counts from this moment until
            // SkyPose refreshes it.
            skyHeld = true; inSky = true; skyAt = Time.time;
            // The hold starts once it is flagged: its first step runs at once and would otherwise
            // find nothing held.
            if (!self) {
                StartCoroutine(Run(SkyHeldOn(), physical: false));
                Combat.Bind(u, Combat.Kind.Sky);
            }
            return true;
        }

        /// <summary>
        /// Keep-alive loop that re-asserts inSky every frame while the hold lasts. It ends when
        /// skyHeld is cleared, when Fighting drops, or when 1 s passes without a fresh skyAt; poses
        /// stopping at t=5.0 end the hold at about t=6.0.
        /// </summary>
        private IEnumerator SkyHeldOn() {
            while (skyHeld && Fighting && Time.time - skyAt < 1f) {
                inSky = true;
                yield return null;
            }
            // Cleared on every way out of the loop, so later SkyPose calls are ignored.
            skyHeld = false;
        }

        /// <summary>One frame of the held flight pose: placement, yaw, pitch from the fly weight, bank from
        /// the roll, and both arms reaching toward the strike point by the strike weight.</summary>
        internal void SkyPose(Vector3 chest, float yawDeg, float rollDeg, float pitchDeg, float fly, float flap, float strike, Vector3 strikeAt) {
            // Poses that arrive after the hold ended do nothing.
            if (!skyHeld) return;
            skyAt = Time.time; inSky = true;
            if (stance != Stance.Flight) SetStance(Stance.Flight);
            // The chest point is lowered by 1.1 * S before placing the body.
            Place(chest - Vector3.up * (1.1f * S));
            yaw = yawDeg;
            poseOwn = true;
            // fly 0 gives 25 degrees and fly 1 gives 78, plus pitchDeg; fly 0.5 with pitchDeg 10
            // gives 51.5 + 10 = 61.5.
            pitchAdd = Mathf.Lerp(25f, 78f, fly) + pitchDeg;
            // Strips whole turns from the roll: 750 loses 720 and banks 30; -400 loses -360 and
            // banks -40.
            float laps = Mathf.Floor(Mathf.Abs(rollDeg) / 360f) * 360f * Mathf.Sign(rollDeg);
            bankAdd = Mathf.Clamp(rollDeg - laps, -360f, 360f);
            headBusy = true; headLook = strikeAt;
            // strike 0 gives psyK 0.4 and charge 0.5; strike 1 raises both to 1.
            psyK = 0.4f + 0.6f * strike; charge = 0.5f + 0.5f * strike;
            for (int i = 0; i < 2; i++) {
                // Each arm blends from a rest point 2 * S out to its side toward a point 5 * S
                // from C in the direction of strikeAt.
                armAim[i] = Vector3.Lerp(C + right * (Side(i) * 2f * S), C + (strikeAt - C).normalized * (5f * S), strike);
                armW[i] = strike; armSnap[i] = strike;
            }
            // A strong strike now and then discharges from one hand.
            if (strike > 0.8f && UnityEngine.Random.value < 0.3f) Discharge(Hand(UnityEngine.Random.Range(0, 2)), 0.6f);
        }

        /// <summary>Ends the sky hold.</summary>
        internal void SkyRelease() { skyHeld = false; poseOwn = false; }

        /// <summary>Sky hold broken: drops the hold and knocks him along the given direction.</summary>
        internal void SkyFall(Vector3 dir) { skyHeld = false; poseOwn = false; invulnUntil = 0f; Knock(dir); }

        /// <summary>Whether a gauntlet grab can take the target: a giant, hands and crystals free, not flying,
        /// inside the working range.</summary>
        private bool GauntletCan(UnitRef t, float d) {
            // The distance must lie strictly between 14 * S and 50 * S, and the target must pass
            // both Combat.Free and Combat.May.
            return t != null && t.Giant && !HandsTied && !CrystalsTied && stance != Stance.Flight
                && d > 14f * S && d < 50f * S && Combat.Free(t) && Combat.May(t);
        }

        /// <summary>Psy shockwave: rings, dust and rock thrown out, and damage to small units nearby.</summary>
        private void Shockwave(Vector3 line) {
            // The ground point is read once so every ground ring, the dust and the rocks share one
            // base.
            Vector3 ground = GroundPos;
            Sfx.Cue(KaijuCue.PowerBlast, C, 0.9f);
            calls.Play(KaijuCue.SgodTk, C, 0.1f, 1f);
            ScreenFx.Wash(SgPal.Psy, 0.35f, 0.04f, 0.15f, 0.5f);
            ScreenFx.Hitstop(0.1f); ScreenFx.Shake(1.2f, 0.45f);
            Fx3D.Flash(C, SgPal.Psy, 70f * S, 6f, 0.4f);
            // Four body rings at random tilts grow to 18, 26, 34 and 42 times S, alternating psy
            // and white, with four flat ground rings reaching 22 to 52 times S.
            for (int r = 0; r < 4; r++) {
                Fx.Ring(C, UnityEngine.Random.rotation, 2f * S, (18f + 8f * r) * S, 0.4f + 0.1f * r, Pal.A(r % 2 == 0 ? SgPal.Psy : Color.white, 0.6f), true, true);
                Fx.Ring(ground + Vector3.up * 0.4f, Fx.Rot(Vector3.up, Vector3.forward), 3f * S, (22f + 10f * r) * S, 0.45f + 0.12f * r, Pal.A(SgPal.Psy, 0.45f), true, true);
            }
            // One extra ring is turned to face along the given line.
            Fx.Ring(C, Fx.Rot(line, Vector3.up), 1f * S, 14f * S, 0.25f, Pal.A(Color.white, 0.8f), true, true);
            Fx3D.DustBlast(ground, 6f * S * Titans.Smoke);
            for (int i = 0; i < 10; i++) {
                // Ten rocks sit at 36 degree steps with up to 20 degrees of jitter, 6 * S out, and
                // are thrown outward and upward.
                Vector3 dir = Quaternion.Euler(0f, i * 36f + UnityEngine.Random.value * 20f, 0f) * Vector3.forward;
                Vector3 at = OnGround(ground + dir * (6f * S));
                Chunks.Emit(ChunkKind.Rock, at + Vector3.up * 0.4f, (dir * 9f + Vector3.up * 5f) * S * 0.6f,
                    Vfx.Dust(at), SgPal.PsyDeep, UnityEngine.Random.Range(0.4f, 0.9f) * S, 0.2f * S, 1.6f, 16f, 0.5f);
            }
            // Gathers small units within 22 * S of C into the shared scratch list before the
            // damage pass reads it.
            SmallIn(C, 22f * S, scratch, 32);
            for (int i = 0; i < scratch.Count; i++) {
                // Knockback runs along the flat direction from his position to the unit, scaled by
                // 26, with 12 upward.
                Vector3 from = Flat(scratch[i].Center - pos);
                Hurt(scratch[i], Dmg(180f), from * 26f + Vector3.up * 12f);
            }
        }

        /// <summary>
        /// Adds one crystal shard under ballRoot, or nothing when there is no root.
        /// </summary>
        private void AddBallBit(float shell) {
            if (ballRoot == null) return;
            var go = new GameObject("TAE_SgBallBit");
            Transform t = go.transform;
            t.SetParent(ballRoot, false);
            Vector3 dir = UnityEngine.Random.onUnitSphere;
            // The shard sits at 75 to 100 percent of the shell radius along a random direction.
            t.localPosition = dir * (shell * UnityEngine.Random.Range(0.75f, 1f));
            // The shard's up axis points along that direction; the cross product with a second
            // random vector gives a forward axis at right angles to it.
            t.rotation = Quaternion.LookRotation(
                Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized, dir);
            t.localScale = Vector3.one * (0.05f * S);
            go.AddComponent<MeshFilter>().sharedMesh = SpaceCrystal.ClubMesh;
            var r = go.AddComponent<MeshRenderer>();
            KaijuLighting.Bind(r, SpaceCrystal.ClubMesh);
            // Each shard gets its own property block with psy emission scaled between 0.4 and 0.9,
            // so brightness varies while mesh and material stay shared.
            var m = new MaterialPropertyBlock();
            m.SetColor(KaijuLighting.Emission, SgPal.Psy * UnityEngine.Random.Range(0.4f, 0.9f));
            r.SetPropertyBlock(m);
            // Tracked so ClearBall can destroy it.
            ballBits.Add(t);
        }

        private void ClearBall() {
            // The null check skips shards already destroyed elsewhere.
            for (int i = 0; i < ballBits.Count; i++)
                if (ballBits[i] != null) Destroy(ballBits[i].gameObject);
            ballBits.Clear();
            if (ballRoot != null) Destroy(ballRoot.gameObject);
            // With the root nulled, AddBallBit does nothing until a new root is set.
            ballRoot = null;
        }

        /// <summary>
        /// Drops the shards and forgets the gripped target.
        /// </summary>
        private void EndGauntlet() { ClearBall(); gripped = null; }

        // ---- The laugh: head up, jaw working, bright eyes ------------------------------------------

        private void LaughPose(float k) {
            // k scales every channel, so k 0 zeroes jaw, roar, lean, crouch and eyes but still
            // claims the head.
            float t = Time.time;
            headBusy = true;
            headLook = HeadPos + fwd * (6f * S) + Vector3.up * ((7f + 1.5f * Mathf.Sin(t * 14f)) * S * k);
            // The jaw swings at 15 rad/s between 0.1k and k.
            jawWant = k * (0.55f + 0.45f * Mathf.Sin(t * 15f));
            roarK = 0.5f * k;
            lean = -10f * k;
            // The crouch bounces between 0 and 0.24k in step with the jaw.
            crouch = 0.12f * k * (1f + Mathf.Sin(t * 15f));
            spasmPitch = Mathf.Sin(t * 15f) * 2.5f * k;
            eyeK = k;
        }

        // ---- The hold posture: one palm out toward them, the other arm low at his side; at low strain
        // he breaks into laughter now and then, otherwise he watches them with the jaw set --------------

        private void CockyPose(Vector3 them, Vector3 palmAt, float strain, float dt) {
            // Arm 0 holds the palm toward them at full weight; arm 1 is tucked low and slightly
            // back at weight 0.85.
            Vector3 toThem = Flat(them - pos);
            float now = Time.time;
            armAim[0] = palmAt; armDir[0] = toThem; armW[0] = 1f;
            armAim[1] = C - fwd * (0.5f * S) + right * (1.5f * S) - Vector3.up * (1.5f * S);
            armDir[1] = -right; armW[1] = 0.85f;
            psyK = 0.85f + 0.15f * Mathf.Sin(now * 9f);
            eyeK = 1f;
            charge = 0.3f + 0.5f * strain;
            // laugh multiplies a strain term by a slow 1.7 rad/s swing; above 0.05 it drives
            // LaughPose, otherwise the head watches them.
            float laugh = (1f - Fx.SS(0.3f, 0.7f, strain)) * Fx.SS(0.2f, 0.6f, Mathf.Sin(now * 1.7f) * 0.5f + 0.5f);
            if (laugh > 0.05f) LaughPose(laugh);
            else {
                // Looks 6 * S above them at zero strain and 2 * S above at full strain.
                headBusy = true; headLook = them + Vector3.up * ((6f - 4f * strain) * S);
                jawWant = 0.15f + 0.3f * strain; roarK = 0f; spasmPitch = 0f;
            }
            // Lean runs from -7 degrees at strain 0 to 8 at strain 1, minus 3 more while laughing.
            lean = Mathf.Lerp(-7f, 8f, strain) + (laugh > 0.05f ? -3f : 0f);
            // Halving damps the crouch left by LaughPose, but the crouch never drops below 0.25 *
            // strain.
            crouch = Mathf.Max(crouch * 0.5f, 0.25f * strain);
            Vector3 a = ShoulderPoint(0), b = Hand(0);
            // Falls back to toThem when shoulder and hand coincide, so the direction is never a
            // zero vector.
            Vector3 dir = (b - a).sqrMagnitude > 0.0001f ? (b - a).normalized : toThem;
            // Three rings travel from shoulder to hand, a third of a cycle apart, one pass every
            // 1/1.6 s; alpha peaks at 0.55 midway and falls to 0.275 at the ends.
            for (int i = 0; i < 3; i++) {
                float r = Mathf.Repeat(now * 1.6f + i / 3f, 1f);
                Glyphs.Ring(Vector3.Lerp(a, b, r), Fx.Rot(dir, Vector3.up), (0.9f + 0.4f * r) * S, (1.1f + 0.5f * r) * S,
                    0f, Pal.A(i == 1 ? Color.white : SgPal.Psy, 0.55f * (1f - Mathf.Abs(r - 0.5f))), true, 0.9f);
            }
            Glyphs.Glow(b, 0.6f * S, 2.2f * S, Pal.A(SgPal.Psy, 0.5f), 0f, true);
        }

        // ---- The shield dome between him and them. The flare decays while it holds; bolts, rock and
        // sparks play around it ----------------------------------------------------------------------

        private void DomeTick(Vector3 at, Vector3 toThem, float press, float k) {
            // Mesh and dome object are built lazily on the first call and then reused.
            if (shieldMesh == null) BuildShieldMesh();
            if (domeObj == null) {
                var go = new GameObject("TAE_SgWill");
                domeObj = go.transform;
                go.AddComponent<MeshFilter>().sharedMesh = shieldMesh;
                domeR = go.AddComponent<MeshRenderer>();
                domeR.sharedMaterial = Mats.Add;
                Fx.NoShadow(domeR);
                domeMpb = new MaterialPropertyBlock();
                domeFlare = 1f;
            }
            // Reshowing a hidden dome resets the flare, so each showing starts bright.
            if (!domeObj.gameObject.activeSelf) { domeObj.gameObject.SetActive(true); domeFlare = 1f; }
            // DomeCheck hides the dome 0.15 s after the last stamp.
            domeShownAt = Time.time;
            float dt = Time.deltaTime, t = Time.time;
            // The flare loses 2 per second, so it drops from 1 to 0 in 0.5 s unless ImpactFrame
            // resets it.
            domeFlare = Mathf.Max(0f, domeFlare - dt * 2f);
            // With flare 1 and k 1 the radius is about 8.5 * S, plus or minus 0.4 * S of wobble.
            float r = (7f + 1.5f * domeFlare + 0.4f * Mathf.Sin(t * 11f)) * S * k;
            // Pushed back along toThem by press * 1.6 * S; press arrives clamped to -1..1.
            domeObj.position = at - toThem * (press * 1.6f * S);
            domeObj.rotation = Quaternion.LookRotation(toThem, Vector3.up) * Quaternion.Euler(0f, 0f, t * 40f);
            // Depth is flattened to between 0.32 and 0.44 of the radius, growing with the size of
            // the press.
            domeObj.localScale = new Vector3(r, r, r * (0.32f + 0.12f * Mathf.Abs(press)));
            // With flare 0, press 0 and k 1, alpha wavers between 0.25 and 0.65.
            float alpha = Mathf.Clamp01((0.45f + 0.2f * Mathf.Sin(t * 17f) + 0.6f * domeFlare + 0.25f * Mathf.Abs(press)) * k);
            domeMpb.SetColor(Mats.ColorId, new Color(1f, 1f, 1f, alpha));
            domeR.SetPropertyBlock(domeMpb);
            Glyphs.Glow(at, r * 0.3f, r * 1.3f, Pal.A(SgPal.Psy, 0.22f * k), 0f, true);
            Glyphs.Glow(at, r * 0.1f, r * 0.5f, Pal.A(Color.white, 0.3f * k), 0f, true);
            // The timer is reset, not carried over, so at most one burst fires per frame and at
            // most one every 0.05 s.
            domeBoltT -= dt;
            if (domeBoltT <= 0f) {
                domeBoltT = 0.05f;
                Vector3 across = Vector3.Cross(Vector3.up, toThem).normalized;
                for (int i = 0; i < 2; i++) {
                    // Two arcs cross the dome face; their ends sit on circles in the across/up
                    // plane, 0.8 to 2.2 rad apart.
                    float b0 = UnityEngine.Random.value * Mathf.PI * 2f, b1 = b0 + UnityEngine.Random.Range(0.8f, 2.2f);
                    float ra = UnityEngine.Random.Range(0.3f, 1f) * r, rb = UnityEngine.Random.Range(0.5f, 1.05f) * r;
                    Vector3 va = at + (across * Mathf.Cos(b0) + Vector3.up * Mathf.Sin(b0)) * ra + toThem * (0.2f * S);
                    Vector3 vb = at + (across * Mathf.Cos(b1) + Vector3.up * Mathf.Sin(b1)) * rb + toThem * (0.2f * S);
                    Glyphs.Bolt(va, vb, 0.16f * S, Pal.A(SgPal.Psy, 0.9f), Color.white, 0.9f * S, 2, 0.08f);
                }
                // One burst in four adds a long bolt down to the ground or up into the air, with a
                // star at its end.
                if (UnityEngine.Random.value < 0.25f) {
                    Vector3 va = at + UnityEngine.Random.insideUnitSphere * r * 0.6f;
                    Vector3 vb = UnityEngine.Random.value < 0.5f ? OnGround(va + UnityEngine.Random.insideUnitSphere * (10f * S)) : va + Vector3.up * (14f * S) + UnityEngine.Random.insideUnitSphere * (6f * S);
                    Glyphs.Bolt(va, vb, 0.22f * S, Pal.A(SgPal.Psy, 0.9f), Color.white, 1.4f * S, 3, 0.1f);
                    Fx.Star(vb, 1.4f * S, Color.white, 0.1f);
                }
                // Rock has a 60 percent chance per burst and a spark 50 percent.
                if (UnityEngine.Random.value < 0.6f) {
                    Vector3 va = OnGround(at + UnityEngine.Random.insideUnitSphere * r);
                    Chunks.Emit(ChunkKind.Rock, va, Vector3.up * UnityEngine.Random.Range(3f, 7f) + UnityEngine.Random.insideUnitSphere * 1.5f,
                        Vfx.Dust(va), Pal.Ink, UnityEngine.Random.Range(0.2f, 0.6f) * S, 0.1f * S, 2.2f, -0.6f, 0.3f, groundY);
                }
                if (UnityEngine.Random.value < 0.5f) Chunks.Emit(ChunkKind.Spark, at + UnityEngine.Random.insideUnitSphere * r,
                    UnityEngine.Random.insideUnitSphere * 6f, Color.white, SgPal.Psy, 0.14f * S, 0.03f, 0.6f, 0f, 0.2f, groundY);
            }
        }

        private void DomeOff(bool shatter) {
            // Does nothing when there is no dome or it is already hidden, so repeated calls don't
            // replay the effects.
            if (domeObj == null || !domeObj.gameObject.activeSelf) return;
            Vector3 at = domeObj.position;
            // Hidden, not destroyed: DomeTick reactivates the same object.
            domeObj.gameObject.SetActive(false);
            // A quiet end leaves only one fading ring.
            if (!shatter) { Fx.Ring(at, UnityEngine.Random.rotation, 4f * S, 9f * S, 0.35f, Pal.A(SgPal.Psy, 0.5f), true, true); return; }
            // A shatter sends 30 sparks outward from a 6 * S sphere, then crystal fragments, a
            // star, a flash, three rings and a shake.
            for (int i = 0; i < 30; i++) {
                Vector3 p = at + UnityEngine.Random.onUnitSphere * (6f * S);
                Chunks.Emit(ChunkKind.Spark, p, (p - at).normalized * 12f, Color.white, SgPal.Psy, 0.2f * S, 0.02f, 0.8f, 6f, 0.3f, groundY);
            }
            SpaceCrystal.Fragments(at, Vector3.up, 1.6f * S, 12);
            Fx.Star(at, 14f * S, Color.white, 0.3f);
            Fx3D.Flash(at, Color.white, 60f * S, 7f, 0.3f);
            for (int i = 0; i < 3; i++) Fx.Ring(at, UnityEngine.Random.rotation, 3f * S, (12f + 5f * i) * S, 0.35f + 0.1f * i, Pal.A(i == 0 ? Color.white : SgPal.Psy, 0.8f), true, true);
            ScreenFx.Shake(1.4f, 0.4f);
        }

        /// <summary>Turns the dome off quietly once it hasn't been refreshed for a moment, or when he dies.</summary>
        private void DomeCheck() {
            // Also hides the dome at once while he is dying or dead.
            if (domeObj != null && domeObj.gameObject.activeSelf &&
                (Time.time - domeShownAt > 0.15f || dying || dead)) DomeOff(false);
        }

        // ---- Impact: hitstop, white wash, flash. -------------------------------------------------------

        private void ImpactFrame(Vector3 palm, Vector3 at, Vector3 toThem) {
            // Fires once per lock, from WrestlePose's first frame.
            ScreenFx.Wash(new Color(0.96f, 0.93f, 1f), 0.75f, 0.02f, 0.12f, 0.45f);
            ScreenFx.Hitstop(0.22f, 0.04f);
            ScreenFx.Shake(1.6f, 0.45f);
            Quaternion rot = Fx.Rot(toThem, Vector3.up);
            for (int i = 0; i < 4; i++) Glyphs.Ring(palm, rot, (0.6f + 0.5f * i) * S,
                (4f + 3.5f * i) * S, 0.35f + 0.08f * i, Pal.A(i % 2 == 0 ? Color.white : SgPal.Psy, 0.95f), true, 0.93f);
            for (int i = 0; i < 18; i++) {
                // Eighteen streaks scatter at random, pulled toward them by a 0.4 bias.
                Vector3 dir = (UnityEngine.Random.onUnitSphere + toThem * 0.4f).normalized;
                Glyphs.Line(palm + dir * (1f * S), palm + dir * (UnityEngine.Random.Range(8f, 18f) * S), UnityEngine.Random.Range(0.06f, 0.16f) * S, Pal.A(Color.white, 0.8f), 0.18f, true);
            }
            Fx.Star(palm, 10f * S, Color.white, 0.25f);
            Fx.Star(at, 14f * S, Color.white, 0.25f);
            Fx3D.Flash(at, SgPal.Psy, 70f * S, 8f, 0.4f);
            for (int i = 0; i < 24; i++) Chunks.Emit(ChunkKind.Spark, at + UnityEngine.Random.insideUnitSphere * (4f * S),
                UnityEngine.Random.insideUnitSphere * 10f, Color.white, SgPal.Psy, 0.16f * S, 0.03f, 1f, 0f, 0.2f, groundY);
            calls.Play(KaijuCue.SgodTk, at, 0.1f, 1f);
            Sfx.Cue(KaijuCue.PowerBlast, at, 0.6f);
            // Makes the dome flare at full size on the impact.
            domeFlare = 1f;
        }

        // ---- Wrestle. ------------------------------------------------------------------------------------

        /// <summary>The distance at which the wrestle locks.</summary>
        internal float WrestleGap => 13f * S;

        /// <summary>Whether he can be taken into a wrestle right now.</summary>
        internal bool WrestleReady => Fighting && (!busy || beckoning) && downT <= 0f
                    && stance != Stance.Flight && !Aloft && !HandsTied && !gone && !shieldUp;

        /// <summary>
        /// True only while the flag is set, he is fighting and he is not down.
        /// </summary>
        internal bool Wrestled => wrestled && Fighting && downT <= 0f;

        internal bool WrestleBy() {
            // Unlike WrestleReady, being busy does not block this; the current action is
            // interrupted instead.
            if (!Fighting || downT > 0f || gone || shieldUp || Aloft || HandsTied) return false;
            // The counterpart is Combat.Actor, and it must be someone other than himself.
            UnitRef t = (Combat.Actor != null && Combat.Actor != u) ? Combat.Actor : null;
            if (t == null || t.unit == null) return false;
            if (!Combat.May(u)) return false;
            if (busy) Interrupt();
            beckoning = false;
            if (stance != Stance.Ground) SetStance(Stance.Ground);
            // wrestleSince fixes the start for WrestleRun's laugh ramp; wrestledAt is the
            // keep-alive stamp refreshed every frame.
            wrestler = t; wrestledAt = wrestleSince = Time.time;
            // Resets per-lock state: the impact and shatter fire once each, and the first voice
            // call comes 1.2 s into WrestlePose.
            wrestleBraced = wrestleBroke = false; wrestleSkidT = 0f; wrestleTkT = 1.2f;
            StartCoroutine(Run(Wrestled_(), physical: false));
            Combat.Bind(u, Combat.Kind.Wrestle);
            return true;
        }

        /// <summary>
        /// In Unity the first step runs inside StartCoroutine, so wrestled is already true when
        /// WrestleBy returns.
        /// </summary>
        private IEnumerator Wrestled_() {
            wrestled = true;
            calls.Play(KaijuCue.SgodRoar, C, 0.5f, 1f);
            KaijuMusic.Moment(u);
            while (wrestled && Fighting && downT <= 0f && Time.time - wrestledAt < 1.2f) yield return null;
            // The dome is not touched here; DomeCheck hides it once DomeTick stops being called.
            wrestled = false; psyK = 0f; charge = 0f;
        }

        /// <summary>One frame of the approach: he turns to face them and laughs while they are far off;
        /// as they come near, the laugh gives way to the hold posture with the palm out.</summary>
        internal void WrestleRun(Vector3 at, float near, float dt) {
            // Calls made outside a wrestle are ignored.
            if (!wrestled) return;
            wrestledAt = Time.time;
            float dz = Time.time - wrestleSince;
            TurnTo(at, 120f, dt);
            Vector3 toThem = Flat(at - pos);
            // Strain comes from how near they are, and it picks laughter or the hold posture.
            float strain = Fx.SS(0.35f, 0.85f, near);
            if (strain < 0.05f) {
                // The laugh and the arm weight scale with dz, the time since the lock began.
                LaughPose(Fx.SS(0f, 0.35f, dz));
                armAim[1] = C - fwd * (0.5f * S) + right * (1.5f * S) - Vector3.up * (1.5f * S);
                armDir[1] = -right; armW[1] = 0.85f * Fx.SS(0f, 0.5f, dz);
                armW[0] = 0f;
                lean = -9f;
            } else CockyPose(at, C + toThem * (Mathf.Lerp(1.5f, 4.8f, strain) * S) + Vector3.up * (Mathf.Lerp(-1f, 1.8f, strain) * S) + right * (-0.6f * S), 0f, dt);
            // Overrides the charge CockyPose just set.
            charge = 0.2f * strain;
            if (strain > 0.3f) TeleFx(Hand(0), 2.5f * S, strain);
            // A chance of dt * 5 per frame gives about five rings per second at any frame rate.
            if (UnityEngine.Random.value < dt * 5f)
                Fx.Ring(HeadPos, Fx.Rot(fwd, Vector3.up), 1f * S, 9f * S, 0.4f, Pal.A(SgPal.Magenta, 0.3f), true, true);
        }

        /// <summary>One frame of the lock: an impact on the first frame, then the hold posture, the dome
        /// between the hands and a periodic voice call. Strain follows the recent skid.</summary>
        internal void WrestlePose(Vector3 otherChest, Vector3 handsAt, float shake) {
            if (!wrestled) return;
            wrestledAt = Time.time;
            float dt = Time.deltaTime;
            TurnTo(otherChest, 160f, dt);
            Vector3 toThem = Flat(otherChest - pos);
            Vector3 palmAt = C + toThem * (4.8f * S) + Vector3.up * (1.8f * S) + right * (-0.6f * S);
            // The impact fires once per lock because WrestleBy clears wrestleBraced.
            if (!wrestleBraced) {
                wrestleBraced = true;
                ImpactFrame(palmAt, handsAt, toThem);
            }
            // Skid times 3: skid 0.2 gives strain 0.6, and skid above about 0.33 saturates at 1.
            float strain = Mathf.Clamp01(Mathf.Max(0f, wrestleSkidT) * 3f);
            // The palm jitters upward with shake, but only under strain.
            CockyPose(otherChest, palmAt + Vector3.up * (0.2f * shake * strain * S), strain, dt);
            DomeTick(handsAt, toThem, Mathf.Clamp(wrestlePress, -1f, 1f), 1f);
            Glyphs.Line(Hand(0), handsAt, (0.3f + 0.2f * strain) * S, Pal.A(SgPal.Psy, 0.35f), 0f, true);
            // Skid decays at 1 per second and press returns to 0 at 2 per second, so the strain
            // fades when the pushing stops.
            wrestleSkidT = Mathf.Max(0f, wrestleSkidT - dt);
            wrestlePress = Mathf.MoveTowards(wrestlePress, 0f, dt * 2f);
            // After the first call at 1.2 s, the voice repeats every 1.6 s.
            wrestleTkT -= dt;
            if (wrestleTkT <= 0f) {
                wrestleTkT = 1.6f;
                calls.Play(KaijuCue.SgodTk, C, 0.1f, 0.8f);
            }
        }

        /// <summary>The other body's push: movement along the line away from the wrestler adds to the press;
        /// a push toward him slides him back, skidding with furrows and dust.</summary>
        internal void WrestleMove(Vector3 delta) {
            if (!wrestled) return;
            delta.y = 0f;
            // Points from the wrestler's foot to him, which is away from the wrestler; -fwd is the
            // fallback when the wrestler is missing or dead.
            Vector3 toThem = wrestler != null && wrestler.unit != null && !wrestler.Dead ? Flat(pos - Foot(wrestler)) : -fwd;
            float along = Vector3.Dot(delta, toThem);
            // With S 1, a move of 0.3 along the line adds 0.5 to press; moves the other way lower
            // it.
            wrestlePress = Mathf.Clamp(wrestlePress + along / Mathf.Max(0.01f, 0.6f * S), -1f, 1f);
            // Only a push away from the wrestler moves him.
            if (along <= 0f) return;
            pos += toThem * along;
            // Each pushed frame adds 2 * dt of skid, capped at 0.6.
            wrestleSkidT = Mathf.Min(0.6f, wrestleSkidT + Time.deltaTime * 2f);
            lean = Mathf.Lerp(lean, -8f, 0.5f);
            // A skid, not a step: flat furrows and a puff of dust, not a crater.
            if (UnityEngine.Random.value < 0.5f) {
                for (int i = 0; i < 2; i++) {
                    Vector3 a = OnGround(pos + right * ((i == 0 ? -1.4f : 1.4f) * S) - toThem * (0.5f * S));
                    VfxKit.Furrow(a, Vector3.up, toThem, 3f * S, 1.2f * S);
                    Fx3D.DustPuff(a + Vector3.up * 0.3f, 1.6f * S * Titans.Smoke);
                }
                ScreenFx.Shake(0.3f, 0.1f);
            }
        }

        /// <summary>Ends the wrestle quietly; the dome fades.</summary>
        internal void WrestleEnd() {
            // Clears the flag without checking it first; DomeOff already does nothing when the
            // dome is hidden.
            wrestled = false; DomeOff(false);
        }

        /// <summary>The lock breaks: the dome shatters on the first frame, then he backs off facing them.</summary>
        internal void WrestleBreak(Vector3 them) {
            // Keeps the lock alive each frame while he backs off.
            if (!wrestled) return;
            wrestledAt = Time.time;
            float dt = Time.deltaTime;
            Vector3 toThem = Flat(them - pos);
            // wrestleBroke, cleared by WrestleBy, makes the shatter fire once per lock.
            if (!wrestleBroke) {
                wrestleBroke = true;
                DomeOff(true);
                Fx.Ring(them + Vector3.up * (2f * S), UnityEngine.Random.rotation, 1f * S, 14f * S, 0.4f,
                    Pal.A(Color.white, 0.85f), true, true);
                SpaceCrystal.Fragments(them + toThem * (-3f * S), -toThem, 1.4f * S, 10);
                Fx3D.Flash(them, Color.white, 40f * S, 5f, 0.3f);
                ScreenFx.Shake(1.2f, 0.3f);
                calls.Play(KaijuCue.SgodGrunt, C, 0.1f, 1f);
            }
            TurnTo(them, 160f, dt);
            headBusy = true; headLook = them;
            jawWant = 0.3f; lean = -8f; crouch = 0.1f;
            psyK = Mathf.MoveTowards(psyK, 0.1f, dt * 3f); charge = 0f;
            // Reaches arm 0 3 * S toward them and 1.5 * S up.
            armAim[0] = C - toThem * (-3f * S) + Vector3.up * (1.5f * S);
            armW[0] = 1f;
            // Backs away from them at 2.5 * S per second.
            pos -= toThem * (2.5f * S * dt);
        }

        /// <summary>He is struck out of the wrestle: he loses the contest and is knocked away from the blow.</summary>
        internal void WrestleStruck(Vector3 from, UnitRef by) {
            // The flag is cleared even when he is no longer fighting.
            wrestled = false;
            if (!Fighting) return;
            Vector3 away = Flat(C - from);
            VfxKit.Strike(C, away + Vector3.up * 0.3f, 3f * S, Color.white);
            ScreenFx.Hitstop(0.12f); ScreenFx.Shake(1.6f, 0.45f);
            calls.Play(KaijuCue.Smack, C, 0.1f, 1f);
            calls.Play(KaijuCue.SgodGrunt, C, 0.1f, 1f);
            psyK = 0f; eyeK = 0f; charge = 0f;
            // He loses 12 percent of his max health through LoseContest.
            LoseContest(0.12f * maxHp, from, by);
            // The knock and the interrupt happen only if that loss did not start his death.
            if (!dying) { if (busy) Interrupt(); Knock(away); }
        }

        /// <summary>He wins the wrestle: the dome shatters and he laughs.</summary>
        internal void WrestleWon(Vector3 at) {
            wrestled = false;
            if (!Fighting) return;
            if (busy) Interrupt();
            // The laugh runs as its own coroutine after any current action is cut off.
            StartCoroutine(Run(WonLaugh(at), physical: false));
        }

        private IEnumerator WonLaugh(Vector3 at) {
            DomeOff(true);
            Vector3 away = Flat(at - pos);
            armSnap[0] = 1f;
            Fx.Ring(at, Fx.Rot(away, Vector3.up), 1f * S, 14f * S, 0.4f, Pal.A(SgPal.Psy, 0.9f), true, true);
            Fx3D.Flash(at, SgPal.Psy, 50f * S, 6f, 0.3f);
            Sfx.Cue(KaijuCue.PowerBlast, at, 0.8f);
            ScreenFx.Shake(1.4f, 0.35f);
            calls.Play(KaijuCue.SgodRoar, C, 0.1f, 1f);
            // He laughs it off, one hand still flung out toward where the dome broke.
            var shrug = new ShrugMove { owner = this, away = away };
            // ShrugMove carries the direction, and Over is given 1.4 with the laugh step; it is
            // stepped one frame at a time until it finishes.
            IEnumerator over = Over(1.4f, shrug.laughStep ?? (shrug.laughStep = shrug.Laugh));
            while (over.MoveNext()) yield return null;
        }

        // ---- Standoff: beckons some kinds of rival, faces down free others, and ignores the rest. ----

        private IEnumerator Standoff(UnitRef t) {
            // Stamped even when nothing is returned.
            lastStandoff = Time.time;
            if (t == null || t.unit == null || t.Dead) return null;
            // Beasts, levi, mechs and orga are beckoned; bio, other sgod and rivals Combat.Free
            // rejects get no routine.
            if (t.beast != null || t.levi != null || t.mech != null || t.orga != null) return Beckon(t);
            if (t.bio != null || t.sgod != null || !Combat.Free(t)) return null;
            return TkStandoff(t);
        }

        private IEnumerator Beckon(UnitRef t) {
            // While beckoning, WrestleReady stays true even though he is busy.
            beckoning = true;
            calls.Play(KaijuCue.SgodRoar, C, 1f, 1f);
            // asked persists across every beat of the beckon, so the foe is provoked once.
            var taunt = new TauntMove { owner = this, t = t, asked = false };
            IEnumerator over = Over(1.4f, taunt.tauntStep ?? (taunt.tauntStep = taunt.Taunt));
            while (over.MoveNext()) yield return null;
            beckoning = false;
        }

        private bool CanLockBio(UnitRef t) {
            // Requires the bio rival's own WrestleReady as well as his own free hands, ground
            // stance and upright state.
            return t != null && t.bio != null && t.bio.WrestleReady && Combat.Free(t) && !HandsTied
                && stance != Stance.Flight && downT <= 0f;
        }

        private void EndLock() {
            // Releases both arms and every pose channel the lock drove, and frees the head.
            for (int i = 0; i < 2; i++) armW[i] = 0f;
            twist = 0f; lean = 0f; crouch = 0f; roarK = 0f; jawWant = 0f; psyK = 0f;
            headBusy = false;
        }
    }
}
