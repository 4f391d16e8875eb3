/*
 * Drives the mech's cinematic roar, its combined weapon storm, a rolling frost wave with the
 * freezes it leaves, the wire-trap readiness checks and the wrist blades, plus titan-scale share
 * damage. CinemaPose holds a crouched pose each frame until the roar flag arrives; CinemaRoar or
 * that flag sets cineRoar to zero, and CinemaTick then advances it and owns the pose and effects.
 * WeaponStorm picks up to three weapon groups, pays for each, retracts the blades and steps
 * StormFire inline; StormPose, StormGlow, StormBeams, StormHold and StormEnd set and clear the
 * shared pose, cannon and beam state that firing uses. FreezeUnit adds entries to the frost list,
 * which FrostTick ages and removes and FrostHold uses to keep small units still. BladesOut raises
 * the blades, BladesTick drains energy while they are out, and BladesIn retracts them and starts a
 * cooldown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Mechanoid : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        // ---- cinema (GodzillaArenaCinema) ----
        internal void CinemaPose(Vector3 look, float snarl, bool roaring)
        {
            // Every call is ignored once CinemaRelease clears cineHeld; cineAt records the
            // unscaled time of the latest call.
            if (!cineHeld) return;
            cineAt = Time.unscaledTime; cineLook = look;
            // The turn step takes the larger of scaled delta and 30% of unscaled delta, so the
            // head still turns when time scale is slowed or zero: at timeScale 0 with a 0.016 s
            // frame the step is 0.0048.
            TurnTo(look, 200f, Mathf.Max(Time.deltaTime, Time.unscaledDeltaTime * 0.3f));
            headBusy = true;
            // The hold before the roar: arms lowered, leaning in and crouched
            // toward the camera. Once the roar starts, CinemaTick takes over.
            if (roaring && cineRoar < 0f) cineRoar = 0f;
            // A negative cineRoar means the roar has not begun; once it is zero or more this
            // returns before writing any pose, so these values cannot fight CinemaTick's.
            if (cineRoar >= 0f) return;
            lean = 12f; crouch = 0.45f;
            headLook = look;
            mouthOpen = 0.6f * snarl;
            for (int a = 0; a < 2; a++)
            {
                // Each hand is aimed down and out from its own shoulder: 1.6 to its side (the
                // first arm toward -right), 2.4 down and 1.2 forward, all times S.
                armAim[a] = shoulderPos[a] + (right * (a == 0 ? -1.6f : 1.6f) - Vector3.up * 2.4f + fwd * 1.2f) * S;
                // An unusable arm gets weight 0, so the pose leaves it alone.
                armW[a] = ArmOk(a) ? 0.55f : 0f;
            }
        }

        // The roar's first frame: the roar cue, a thruster burst and a flash
        // at the visor.
        internal void CinemaRoar()
        {
            if (!cineHeld) return;
            cineAt = Time.unscaledTime; cineRoar = 0f;
            // When berserk, the BeamRoot cue plays in place of the roar cue.
            Sfx.MechSound(berserk ? MechCue.BeamRoot : MechCue.Roar, mouthPos, 1f);
            if (JetsOk) Sfx.MechSound(MechCue.Thruster, pos, 0.7f);
            Fx.Star(visor, 4f * S, eyeCol, 0.25f);
            // Subtracting 2*S from sagVel gives the body a downward kick on the roar's first
            // frame.
            sagVel -= 2f * S;
        }
        /// <summary>
        /// Only clears the hold flag; cineRoar keeps its value, and later CinemaPose and CinemaRoar
        /// calls do nothing.
        /// </summary>
        internal void CinemaRelease() { cineHeld = false; }

        // The view from the visor. outward points sideways toward the camera's
        // side of the head, tilted along the head's facing.
        internal void EyeView(out Vector3 eye, out Vector3 outward)
        {
            // The horizontal side of the head's facing; when the head points straight up or down
            // the cross product is near zero, so the body's right field is used.
            Vector3 right = Vector3.Cross(Vector3.up, headDir);
            right = right.sqrMagnitude > 0.0001f ? right.normalized : this.right;
            Camera cam = ScreenFx.Cam;
            // Flips the side vector toward the camera, so outward always leans to the camera's
            // side; with no camera it is left as is.
            if (cam != null && Vector3.Dot(cam.transform.position - visor, right) < 0f)
                right = -right;
            eye = visor;
            // A fixed blend, 0.85 sideways to 0.5 along the facing, and it is not normalized.
            outward = right * 0.85f + headDir * 0.5f;
        }

        // Idle crackle while held before the roar, then the roar's pose and
        // its bursts of rings, arcs, sparks and dust.
        private void CinemaTick(float dt)
        {
            // Before the roar, each frame has an 8% chance of a visor star and a 5% chance of a
            // chest arc, so the rate of crackle depends on frame rate.
            if (cineRoar < 0f)
            {
                if (UnityEngine.Random.value < 0.08f) Fx.Star(visor, 1.6f * S, eyeCol, 0.08f);
                if (UnityEngine.Random.value < 0.05f) Zap(chest + UnityEngine.Random.onUnitSphere * (2f * S), chest + UnityEngine.Random.onUnitSphere * (3.5f * S), 0.08f * S, 0.06f, CinemaColor);
                return;
            }
            cineRoar += dt;
            // lead is Fx.SS(0, 0.15, cineRoar) times one minus Fx.SS(1.2, 1.6, cineRoar), and
            // every pose value below is blended by it.
            float lead = Fx.SS(0f, 0.15f, cineRoar) * (1f - Fx.SS(1.2f, 1.6f, cineRoar));
            // Lean runs from the hold's 12 to -14 and crouch from 0.45 to 0 as lead goes from 0 to
            // 1; at lead 0.5 lean is -1 and crouch 0.225.
            lean = Mathf.Lerp(12f, -14f, lead); crouch = 0.45f * (1f - lead);
            headLook = cineLook + Vector3.up * (8f * S * lead);
            mouthOpen = lead; headReach = 0.4f * lead; chestOpen = 0.6f * lead;
            jet = JetsOk ? lead : 0f;
            spasmHead = UnityEngine.Random.insideUnitSphere * (0.03f * lead);
            for (int a = 0; a < 2; a++)
            {
                // Arms are flung wide this time: 3.6 out to each side, 0.6 down and 0.4 forward
                // from the shoulder, times S.
                armAim[a] = shoulderPos[a] + (right * ((a == 0 ? -1f : 1f) * 3.6f) - Vector3.up * 0.6f + fwd * 0.4f) * S;
                armW[a] = ArmOk(a) ? lead : 0f;
            }
            cineFxT -= dt;
            // Bursts come at most every 0.11 s, and only while lead is at least 0.3.
            if (cineFxT > 0f || lead < 0.3f) return;
            cineFxT = 0.11f;
            Color col = CinemaColor;
            Fx.Ring(mouthPos, Fx.Rot(headDir, Vector3.up), 0.5f * S, 11f * S, 0.35f, Pal.A(col, 0.6f), true, true);
            Fx.Ring(mouthPos + headDir * (2f * S), Fx.Rot(headDir, Vector3.up), 0.5f * S, 7f * S, 0.3f, Pal.A(Color.white, 0.5f), true, true);
            // A wide ground ring at the mech's foot point, lifted 0.3 to sit above the surface.
            Fx.Ring(OnGround(pos) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 18f * S, 0.45f, Pal.A(col, 0.35f), true, true);
            for (int i = 0; i < 3; i++)
                Zap(chest + UnityEngine.Random.onUnitSphere * (2f * S), chest + UnityEngine.Random.onUnitSphere * (6f * S), 0.12f * S, 0.08f, col);
            Fx3D.Sparks(chest, Vector3.up, 10, 14f, Color.white, col, 0.05f);
            Fx3D.Flash(visor, col, 24f * S, 4f, 0.1f);
            Fx3D.DustBlast(OnGround(pos + UnityEngine.Random.insideUnitSphere * (6f * S)), 2.2f * S * Titans.Smoke + 0.5f);
            Fx.GroundCrack(OnGround(pos + UnityEngine.Random.insideUnitSphere * (5f * S)), Vector3.up, 3.5f * S, berserk, false, false);
            // Downward plumes from both nozzles, drawn only while the jets work.
            if (JetsOk) for (int a = 0; a < 2; a++) Fx.Line(nozzle[a], nozzle[a] - Vector3.up * (6f * S), 0.7f * S, Pal.A(MePal.Jet, 0.7f), 0.08f, true);
            ScreenFx.Shake(0.9f, 0.15f);
        }

        /// <summary>
        /// The cannons count as free only when both guns are idle, the pack is attached, gun energy
        /// is positive and gone[0] is false.
        /// </summary>
        private bool CannonsFree => !gone[0] && !packOff && gunEnergy > 0f &&
            gun[0] == Gun.Idle && gun[1] == Gun.Idle;

        /// <summary>
        /// The flags m, a and g pick mouth, arms and cannons, and k scales the whole pose; an arm
        /// for which MechArm is false keeps whatever aim it already had.
        /// </summary>
        private void StormPose(Vector3 at, bool m, bool a, bool g, float k)
        {
            TurnTo(at, 200f, Time.deltaTime);
            crouch = 0.6f * k;
            lean   = 5f * k;
            if (m) { headBusy = true; headLook = at; mouthOpen = k; throatGlow = k;
                headReach = 0.3f * k; }
            for (int s = 0; s < 2; s++)
            {
                if (a && MechArm(s))
                {
                    Vector3 d = at - shoulderPos[s];
                    // The arm points 4*S along the line to the target, and falls back to fwd when
                    // the target sits on the shoulder.
                    armAim[s] = shoulderPos[s] + (d.sqrMagnitude > 0.0001f ? d.normalized : fwd) * (4f * S);
                    armW[s] = k;
                }
                // podAim holds the raw offset to the target, not a unit vector.
                if (g) { podAim[s] = at - podT[s].position; podGlow[s] = k; }
            }
        }

        private void StormGlow(bool m, bool a, bool g, float k)
        {
            // Returns on roughly 40% of frames, so the charge glow flickers.
            if (UnityEngine.Random.value > 0.6f) return;
            if (m)
            {
                // The mouth charge: a white-hot core and glow growing at the
                // mouth, streaks and arcs drawn in toward it, and a shrinking
                // ring in front.
                Fx.Star(mouthPos, (0.6f + 2.2f * k) * S, MePal.MouthCore, 0.06f);
                Fx3D.Flash(mouthPos, MePal.Mouth, (6f + 10f * k) * S, 2f + 2f * k, 0.06f);
                Vector3 d = UnityEngine.Random.onUnitSphere;
                // As k rises the streak starts closer to the mouth, from 4*S at k=0 to 1.5*S at
                // k=1, and always ends 0.6*S from it.
                Fx.Line(mouthPos + d * ((4f - 2.5f * k) * S), mouthPos + d * (0.6f * S),
                    0.1f * S, Pal.A(MePal.Mouth, 0.8f), 0.1f, true);
                Zap(mouthPos + UnityEngine.Random.onUnitSphere * (3f * S), mouthPos,
                    0.1f * S, 0.06f, MePal.Mouth);
                if (UnityEngine.Random.value < 0.5f)
                    Fx.Ring(mouthPos, Fx.Rot(headDir, Vector3.up), (2.5f - 1.8f * k) * S,
                        0.3f * S, 0.12f, Pal.A(MePal.MouthCore, 0.8f), true, true);
            }
            for (int s = 0; s < 2; s++)
            {
                if (a && MechArm(s)) Fx.Star(handPos[s], (0.4f + 1f * k) * S, MePal.Missile, 0.06f);
                if (g) Fx.Star(muzzle[s], (0.6f + 2.2f * k) * S, MePal.BeamCore, 0.06f);
            }
        }

        /// <summary>
        /// fade scales the beam widths; the impact star, flash and sparks below are drawn at full
        /// size whichever weapons fire.
        /// </summary>
        private void StormBeams(Vector3 at, bool m, bool g, float fade)
        {
            if (m) MouthBeam(at, fade);
            if (g)
            {
                for (int s = 0; s < 2; s++)
                {
                    Fx.Line(muzzle[s], at, 1.5f * S * fade, Pal.A(MePal.Beam, 0.85f), 0.05f, true);
                    Fx.Line(muzzle[s], at, 0.55f * S * fade, MePal.BeamCore, 0.05f, true);
                    Fx.Star(muzzle[s], 2.2f * S, MePal.BeamCore, 0.05f);
                    // recoil is set to 0.5 on every frame the cannons fire.
                    recoil[s] = 0.5f;
                }
            }
            Fx.Star(at, 3f * S, MePal.BeamCore, 0.05f);
            // Light at the impact; sparks off it on about half the frames.
            Fx3D.Flash(at, MePal.Beam, 18f * S, 3f, 0.06f);
            if (UnityEngine.Random.value < 0.5f)
                Fx3D.Sparks(at, Vector3.up, 6, 12f, MePal.BeamCore, MePal.Beam, 0.05f);
        }

        // The mouth beam: a plasma-styled BeBeam from the mouth to the target,
        // with a helix wound around it and rings running along it.
        private void MouthBeam(Vector3 at, float fade)
        {
            // Created once and reused; StormEnd turns it off, it is never discarded.
            if (mouthBeam == null)
                mouthBeam = new BeBeam(root, Pal.A(MePal.Mouth, 0.5f), Pal.A(new Color(0.85f, 0.65f, 1f), 0.85f), MePal.MouthCore){style = BeamStyle.Plasma};
            Vector3 from = mouthPos;
            Vector3 dv = at - from;
            float dl = dv.magnitude;
            // For a target under 0.1 from the mouth, this returns before the beam is set, which
            // also avoids dividing by a near-zero length.
            if (dl < 0.1f) return;
            Vector3 d = dv / dl;
            var to = at;
            // Width jitters by up to 8% either way each frame.
            mouthBeam.Set(from, to, 0.8f * S * fade * UnityEngine.Random.Range(0.92f, 1.08f));

            throatGlow = 1f; mouthOpen = 1f;
            // The head shakes while it fires.
            spasmHead = UnityEngine.Random.insideUnitSphere * 0.03f;
            // side and up form a frame perpendicular to the beam for the helix; a vertical beam
            // makes the cross zero, so Vector3.right is used, which is already perpendicular to
            // it.
            Vector3 side = Vector3.Cross(d, Vector3.up);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            side.Normalize();
            Vector3 up = Vector3.Cross(d, side);
            // The helix phase advances 14 radians per second, so the coil spins.
            helixT += Time.deltaTime * 14f;
            // One segment per 1.4*S of length, kept between 6 and 40: a 28*S beam gets 20
            // segments, a 4*S beam is raised to 6.
            int steps = Mathf.Clamp((int)(dl / (1.4f * S)), 6, 40);
            Vector3 last = from;
            for (int i = 1; i <= steps; i++)
            {
                float p = i / (float)steps;
                // The angle climbs 0.9 radians per S of length, so the coil's pitch stays fixed in
                // scaled units whatever the beam's length.
                float a = helixT + p * dl * 0.9f / S;
                Vector3 v = from + dv * p +
                    (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * (1.1f * S * fade * Mathf.Min(1f, p * 4f)); // tapers in from the core
                Fx.Line(last, v, 0.16f * S * fade, Pal.A(i % 2 == 0 ? MePal.MouthCore : MePal.Mouth, 0.85f), 0.05f, true);
                last = v;
            }
            for (int t = 0; t < 2; t++)
            {
                // Two rings half a beam apart slide from mouth to target; helixT*0.12 gains 1.68
                // per second, so each crosses the beam in about 0.6 s and wraps back.
                float a = Mathf.Repeat(helixT * 0.12f + t * 0.5f, 1f);
                if (UnityEngine.Random.value < 0.5f)
                    Fx.Ring(from + dv * a, Fx.Rot(d, Vector3.up), 0.6f * S, 2.2f * S * fade,
                        0.08f, Pal.A(MePal.MouthCore, 0.6f), true, true);
            }
            Fx.Star(from, 2.6f * S, MePal.MouthCore, 0.05f);
            // A flash at the mouth, and sparks at the far end.
            Fx3D.Flash(from, MePal.Mouth, 16f * S, 3f, 0.06f);
            if (UnityEngine.Random.value < 0.5f)
                Fx3D.Sparks(at, -d + Vector3.up, 6, 12f, MePal.MouthCore, MePal.Mouth, 0.05f);
        }

        private void ArmMissile(int arm, UnitRef t, Vector3 at)
        {
            if (!MechArm(arm)) arm = 1 - arm; // lost the wrist: the other hand
            // With both hands gone, no missile is launched.
            if (!MechArm(arm)) return;
            Vector3 from = handPos[arm];
            Vector3 d = at - from;
            d = d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
            // Launched upward and a little to either side.
            Vector3 v = (d + Vector3.up * 0.5f + right * UnityEngine.Random.Range(-0.5f, 0.5f)).normalized * (24f * S);
            Sfx.MechSound(MechCue.MissileLaunch, from, 0.5f);
            // The new missile starts with its last point equal to its launch point and carries the
            // target, aim point, share 0.02 and 110 damage.
            missiles.Add(new Missile { p = from, last = from, v = v, t = t, aimAt = at,
                share = 0.02f, dmg = 110f });
            Fx.Star(from, 1f * S, MePal.Missile, 0.08f);
        }

        // Puts both cannons into their firing state for the storm.
        private void StormHold(bool g)
        {
            // stormGuns records whether this storm claimed the cannons, so StormEnd resets only
            // guns it took.
            stormGuns = g;
            if (!g) return;
            gun[0] = Gun.Firing; gun[1] = Gun.Firing;
        }

        private void StormEnd()
        {
            // The mouth beam and throat glow are cleared whether or not the cannons were used.
            if (mouthBeam != null) mouthBeam.Off();
            throatGlow = 0f;
            if (!stormGuns) return;
            stormGuns = false;
            for (int a = 0; a < 2; a++)
            {
                gun[a] = Gun.Idle; podGlow[a] = 0f;
                // The first cannon waits at least 3 s and the second 4 s; Max keeps any later
                // ready time already set.
                gunReady[a] = Mathf.Max(gunReady[a], Time.time + 3f + a); // cannons cool down
            }
        }

        private IEnumerator WeaponStorm(UnitRef t)
        {
            lastStorm = Time.time;
            // Waves are capped at 3 for a titan or six or more units within 8*S of the target's
            // foot, 2 for two to five, otherwise 1.
            int crowd = Crowd(Foot(t), 8f * S);
            int waves = IsTitan(t) || crowd >= 6 ? 3 : crowd >= 2 ? 2 : 1;
            int used = 0;
            bool m = false, a = false, g = false;
            // Mouth, arms and cannons are tried in that order, each for 16.6 through Spend and
            // only while under the cap; a failed Spend skips that group and moves to the next.
            // With a cap of 2, a working head and arms, the cannons are never tried.
            if (HeadOk && used < waves && Spend(16.6f)) { m = true; used++; }
            if (AnyMechArm && used < waves && Spend(16.6f)) { a = true; used++; }
            if (CannonsFree && used < waves && Spend(16.6f)) { g = true; used++; }
            // When nothing could be paid for, the storm ends without retracting the blades.
            if (used == 0) yield break;
            if (used == 3) Say("You won't survive!", 1);
            BladesIn();
            // StormFire is stepped inline, one MoveNext per frame; whatever it yields is discarded
            // and null is yielded instead.
            IEnumerator fire = StormFire(t, m, a, g, used);
            while (fire.MoveNext()) yield return null;
        }

        // A roll of frost along the heading, icing what it passes. Each unit
        // in the lane takes damage (a share of the pool for titans) and a
        // freeze.
        private IEnumerator FrostWave(Vector3 origin, Vector3 dir)
        {
            // Ids already struck, so each unit is hit and frozen at most once per wave.
            var done = new HashSet<int>();
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Quaternion face = Fx.Rot(dir, Vector3.up);
            float r = 0f, max = 28f * S, fxT = 0f, spikeT = 0f;
            while (r < max)
            {
                float dt = Time.deltaTime;
                // 62*S per second over a range of 28*S, so the roll takes about 0.45 s.
                r += 62f * S * dt;                     // a forward-only body at wave speed
                // At r = 10*S the lane is 12*S wide.
                float w = 5f * S + r * 0.7f;           // the roll widens as it goes
                Vector3 at = origin + dir * r;
                fxT -= dt;
                if (fxT <= 0f)
                {
                    // Ring, fronds, puffs and crack are emitted every 0.03 s, not every frame.
                    fxT = 0.03f;
                    Fx.Ring(at, face, w * 0.5f, w, 0.16f,
                        Pal.A(MePal.Frost, 0.5f * (1f - r / max) + 0.2f), true, true);
                    // Frost fronds writhing off the flank of the roll.
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 q = at + side * (UnityEngine.Random.Range(-1f, 1f) * w) +
                            Vector3.up * (UnityEngine.Random.Range(-2f, 3f) * S);
                        Fx.Line(q - dir * (UnityEngine.Random.Range(4f, 9f) * S), q,
                            0.28f * S, Pal.A(i % 2 == 0 ? MePal.Frost : MePal.FrostCore, 0.75f), 0.14f, true);
                        // Only the first two of the six fronds release a puff.
                        if (i < 2) Fx3D.Puff(q, dir * 10f + Vector3.up,
                            1.2f * S, 4f * S * Titans.Smoke + 0.6f, 0.9f,
                            new Color(0.85f, 0.95f, 1f, 0.7f), new Color(0.6f, 0.75f, 0.85f, 0f), false);
                    }
                    Fx.GroundCrack(OnGround(at + side * (UnityEngine.Random.Range(-1f, 1f) * w)),
                        Vector3.up, 2.4f * S, false, false, false);
                }
                // Ice spikes rising behind the roll.
                spikeT -= dt;
                if (spikeT <= 0f)
                {
                    spikeT = 0.05f;
                    for (int i = 0; i < 2; i++)
                        MeIce.Spikes(OnGround(origin + dir * (r * UnityEngine.Random.Range(0.7f, 1f)) +
                            side * (UnityEngine.Random.Range(-0.9f, 0.9f) * w)), dir,
                            UnityEngine.Random.Range(1.2f, 2.4f) * S, UnityEngine.Random.Range(5f, 7f));
                }
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef f = foes[i];
                    // Destroyed, dead and already-hit units are skipped.
                    if (f.unit == null || f.Dead || done.Contains(f.id)) continue;
                    var d = Aim(f) - origin;
                    float ahead = Vector3.Dot(d, dir);
                    float lat = Mathf.Abs(Vector3.Dot(d, side));
                    // A unit within 7*S of the origin (plus 3*S if Giant) is hit regardless of
                    // direction; otherwise it must lie between the origin and the front and inside
                    // the widening lane. A non-giant 10*S ahead and 11*S to the side is inside the
                    // 12*S limit, so it is hit once r reaches 10*S.
                    if (d.magnitude >= 7f * S + (f.Giant ? 3f * S : 0f) &&
                        (ahead < 0f || ahead > r || lat > 5f * S + ahead * 0.7f + (f.Giant ? 3f * S : 0f))) continue; // skipped this pass; it may catch on the next
                    // Units more than 14*S above or below the origin are skipped.
                    if (Mathf.Abs(d.y) > 14f * S) continue;
                    done.Add(f.id);
                    // Titans lose 8% of their pool through Share; others take a flat 330. Both are
                    // then frozen for 7 s.
                    if (IsTitan(f)) Share(f, 0.08f);
                    else Hurt(f, 330f, Vector3.zero);
                    FreezeUnit(f, 7f, dir);
                }
                yield return null;
            }
        }

        // Root a unit in ice: through the body's own freeze where it has one,
        // by a bid held here for hydras and beasts.
        private void FreezeUnit(UnitRef o, float seconds, Vector3 dir)
        {
            if (o == null || o.unit == null || o.Dead) return;
            // Star and flash grow with Hydra.SizeOf of the unit.
            Fx.Star(Aim(o), 0.6f * Hydra.SizeOf(o) + 1f, MePal.FrostCore, 0.2f);
            Fx3D.Flash(Aim(o), MePal.Frost, 6f + 2f * Hydra.SizeOf(o), 3f, 0.15f);

            // Airborne: a hydra is knocked down, a phoenix freezes on its own;
            // either way only a short encasing.
            if ((o.hydra != null && o.hydra.Aloft) || (o.phoenix != null && o.phoenix.Aloft))
            {
                // Airborne units get no Frost entry, so FrostTick and FrostHold never track them,
                // and the encasing is capped at 3 s.
                if (o.hydra != null) o.hydra.Knock(dir); else o.phoenix.Freeze(seconds, dir);
                MeIce.Encase(o, Mathf.Min(seconds, 3f));
                return;
            }

            // face is a point 10 units back from the unit's foot along the wave direction, held as
            // the look target for bid units.
            var f = new Frost { t = o, until = Time.time + seconds, face = Foot(o) - dir * 10f };
            // Hydras and beasts are held through a bid that FrostTick re-poses each frame; the
            // others use their own Freeze, the first non-null type in this order winning. A unit
            // of none of these types is still encased and listed.
            if (o.hydra != null || o.beast != null)
                f.bid = Bid(o);
            else if (o.levi != null) o.levi.Freeze(seconds);
            else if (o.phoenix != null) o.phoenix.Freeze(seconds, dir);
            else if (o.mech != null) o.mech.Freeze(seconds);
            else if (o.orga != null) o.orga.Freeze(seconds);
            else if (o.gigan != null) o.gigan.Freeze(seconds);
            else if (o.mothra != null) o.mothra.Freeze(seconds);
            else if (o.sgod != null) o.sgod.Freeze(seconds);
            else if (o.bio != null) o.bio.Freeze(seconds);
            else if (o.ext != null) o.ext.Freeze(seconds);
            MeIce.Encase(o, seconds);
            frost.Add(f);
        }

        private void FrostTick(float dt)
        {
            // Walking backward keeps RemoveAt from skipping the next entry.
            for (int i = frost.Count - 1; i >= 0; i--)
            {
                var f = frost[i];
                UnitRef o = f.t;
                // An entry ends when its unit is destroyed, dead or out of time; a held bid is
                // released before removal.
                if (o.unit == null || o.Dead || Time.time >= f.until)
                {
                    if (f.bid) Unbid(o);
                    frost.RemoveAt(i);
                    continue;
                }
                // Re-posed every frame while frozen, not only on the effect tick.
                if (f.bid) BidPose(o, f.face, false, Aim(o), 0f); // hold it to the ice
                f.fxT -= dt;
                if (f.fxT > 0f) continue;
                // Each entry's vapour and stars are rolled every 0.2 s.
                f.fxT = 0.2f;
                // Effect size is never under 0.7, even for small units.
                float sz = Mathf.Max(0.7f, 0.4f * Hydra.SizeOf(o));
                Vector3 at = Aim(o);
                if (UnityEngine.Random.value < 0.5f)
                    Fx.Star(at + UnityEngine.Random.insideUnitSphere * sz, 0.4f * sz, MePal.FrostCore, 0.12f);
                // Cold vapour slipping off the frozen unit.
                if (UnityEngine.Random.value < 0.3f)
                    Fx3D.Steam(at - Vector3.up * (0.3f * sz), 1, 0.8f * sz);
            }
        }

        // Keeps frozen non-giant units braced and their rigidbodies still.
        private void FrostHold()
        {
            for (int i = 0; i < frost.Count; i++)
            {
                var o = frost[i].t;
                // Giants and units without rigidbodies are skipped; the list is read only, entries
                // are removed only in FrostTick.
                if (o != null && o.unit != null && !o.Giant && o.rigs != null)
                {
                    TabsBody.Brace(o, 0.25f);
                    for (int r = 0; r < o.rigs.Length; r++)
                    {
                        Rigidbody rb = o.rigs[r];
                        // Kinematic bodies are left alone; the rest have both velocities zeroed on
                        // each call.
                        if (rb == null || rb.isKinematic) continue;
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                }
            }
        }

        private bool WireUsable(int k)
        {
            // wiresBroken shuts every wire, and each wire has its own ready time.
            if (wiresBroken || Time.time < wireReady[k]) return false;
            if (k < 3) return MechArm(0);       // wires 0-2 from the first hand
            if (k < 6) return MechArm(1);
            return true; // the chest anchors are always there
        }

        private Vector3 WireFrom(int k)
        {
            if (k < 3) return handPos[0];
            if (k < 6) return handPos[1];
            // Wire 6 anchors 0.8*S left of the chest front and wire 7 right; any index of 8 or
            // more also gets the right side.
            return chestFront + right * ((k == 6 ? -0.8f : 0.8f) * S);
        }

        private bool WiresReady(bool titan)
        {
            int usable = 0;
            // Counts usable wires among the eight indices 0 to 7.
            for (int k = 0; k < 8; k++) if (WireUsable(k)) usable++;
            // Short of a titan, any one usable wire and 3 energy are enough.
            if (!titan) return usable > 0 && energy >= 3f;
            return usable == 8 && energy >= 24f; // the binding needs the whole frame
        }

        // One strand of the trap: a steel cable, with arcs along it when live.
        private void Wire(Vector3 a, Vector3 b, bool live)
        {
            Fx.Line(a, b, 0.1f * S, new Color(0.2f, 0.22f, 0.25f, 0.95f), 0.05f, false); // the steel cable
            Fx.Line(a, b, 0.04f * S, Pal.A(Color.white, 0.5f), 0.05f, true);             // its glint
            // While live, an arc runs along the cable on about half the frames.
            if (live && UnityEngine.Random.value < 0.5f)
                Zap(a, b, 0.12f * S, 0.05f, MePal.Beam);
        }

        // Blades snap out from the bracers and light up.
        private IEnumerator BladesOut()
        {
            // Over runs the callback for 0.3 s with q as its first argument; here q weights the
            // arms as they cross in front of the chest, the first arm reaching to the right side.
            IEnumerator step = Over(0.3f, (q, h) =>
            {
                for (int s = 0; s < 2; s++)
                {
                    armAim[s] = chest + fwd * (2.6f * S) +
                        right * ((s == 0 ? 0.8f : -0.8f) * S) + Vector3.up * (0.6f * S);
                    armW[s] = q;
                }
                crouch = 0.4f * q;
            });
            while (step.MoveNext()) yield return null;
            // Only arms still attached get a blade.
            for (int s = 0; s < 2; s++) if (MechArm(s))
            {
                bladeOut[s] = 1f;
                Fx.Star(handPos[s], 1.6f * S, Color.white, 0.1f);
            }
            // For 0.28 s the arms sweep out and down while bladeGlow follows q and gold arcs jump
            // to the tips.
            step = Over(0.28f, (q, h) =>
            {
                for (int s = 0; s < 2; s++)
                {
                    float sg = s == 0 ? -1f : 1f;
                    armAim[s] = shoulderPos[s] + (right * (sg * 3f) - Vector3.up * 2.2f + fwd * 1.2f) * S;
                    if (MechArm(s) && UnityEngine.Random.value < 0.7f)
                        Zap(handPos[s], BladeTip(s), 0.16f * S, 0.08f, MePal.Gold);
                }
                bladeGlow = q;
            });
            while (step.MoveNext()) yield return null;
            for (int s = 0; s < 2; s++) if (MechArm(s))
            {
                Fx.Star(BladeTip(s), 2.4f * S, MePal.Gold, 0.15f); // the blade comes alive
                Fx3D.Flash(BladeTip(s), MePal.Gold, 14f * S, 4f, 0.15f);
            }
            bladesOn = true;
            // Blades stay out for at most 10 s and allow 6 parries.
            bladesUntil = Time.time + 10f;
            parries = 6;
            step = Over(0.2f, (q, h) =>
            {
                // The last 0.2 s hands the arms and crouch back to normal motion.
                armW[0] = 1f - q; armW[1] = 1f - q; crouch = 0.4f * (1f - q);
            });
            while (step.MoveNext()) yield return null;
        }

        private void BladesIn()
        {
            // Already-retracted blades return here, so the cooldown is not restarted.
            if (!bladesOn) return;
            bladesOn = false;
            bladeOut[0] = 0f; bladeOut[1] = 0f; bladeGlow = 0f;
            bladesCd = Time.time + 5f; // cooldown before they can come out again
        }

        private void BladesTick(float dt)
        {
            if (!bladesOn) return;
            // Drains 5 energy per second, so 50 energy lasts the full 10 s.
            energy -= 5f * dt;
            for (int s = 0; s < 2; s++)
            {
                // A lost arm's blade goes in at once, while the other stays out.
                if (!MechArm(s)) { bladeOut[s] = 0f; continue; } // arm gone, blade with it
                if (UnityEngine.Random.value < 0.12f)
                    Zap(handPos[s], BladeTip(s), 0.1f * S, 0.06f, MePal.Gold);
            }
            // Out at the clock or the cell: the blades go in.
            if (energy <= 0f || Time.time >= bladesUntil || !AnyMechArm) { energy = Mathf.Max(0f, energy); BladesIn(); }
        }

        private void ParryFx(UnitRef a)
        {
            // The clash is drawn 4.5*S from the chest toward the attacker, or straight ahead when
            // the attacker is at the chest.
            Vector3 d = Aim(a) - chest;
            d = d.sqrMagnitude > 0.0001f ? d.normalized : fwd;
            Vector3 at = chest + d * (4.5f * S);
            Fx.Clash(at, -d, true); // a weapon clash, the sword kind
            Fx.Star(at, 2.4f * S, MePal.Gold, 0.12f);
            Fx.Ring(at, Fx.Rot(d, Vector3.up), 0.4f * S, 4f * S, 0.2f,
                Pal.A(MePal.Gold, 0.7f), true, true);
            for (int i = 0; i < 2; i++)
                Zap(at, at + UnityEngine.Random.onUnitSphere * (3f * S), 0.14f * S, 0.1f, MePal.Gold);
            Fx3D.Sparks(at, -d + Vector3.up, 12, 12f, Color.white, MePal.Gold, 0.05f);
            ScreenFx.Shake(0.4f, 0.12f);
        }

        private static float Pool(UnitRef o)
        {
            // Returns the first role found in this order, the hydra's total over all its parts,
            // otherwise a plain Hp; units with no role fall back to Health floored at zero. Mech
            // is checked last here, unlike in Share.
            if (o.hydra != null) return o.hydra.TotalHp;
            if (o.beast != null) return o.beast.Hp;
            if (o.levi != null) return o.levi.Hp;
            if (o.phoenix != null) return o.phoenix.Hp;
            if (o.orga != null) return o.orga.Hp;
            if (o.gigan != null) return o.gigan.Hp;
            if (o.mothra != null) return o.mothra.Hp;
            if (o.sgod != null) return o.sgod.Hp;
            if (o.bio != null) return o.bio.Hp;
            if (o.mech != null) return o.mech.Hp;
            return Mathf.Max(0f, o.Health);
        }

        // Titan-class damage: a fraction of the pool off in one hit, scaled
        // by Corrosion. Core combat units take it through their own share;
        // the rest just lose the health.
        private void Share(UnitRef t, float frac)
        {
            // Missing or dead targets take nothing.
            if (t == null || t.unit == null || t.Dead) return;
            if (frac >= 0.02f)
            {
                // Only hits of at least 2% shake the scene: at frac 0.08 hitstop is 0.088 s, shake
                // 1.32, the sag kick 1.12*S and the pitch jolt 6.2.
                ScreenFx.Hitstop(Mathf.Min(0.14f, 0.04f + frac * 0.6f), 0.05f);
                ScreenFx.Shake(Mathf.Min(2.5f, 0.6f + frac * 9f), 0.3f);
                sagVel -= Mathf.Min(2.5f, frac * 14f) * S;
                spasmPitch -= Mathf.Min(10f, 3f + frac * 40f);
            }
            // Corrosion.Output scales the fraction after the feedback above, so hitstop and shake
            // use the raw value.
            frac *= Corrosion.Output(u);
            // Units with none of these roles lose frac of MaxHealth through Hurt.
            if (t.hydra != null) t.hydra.TakeShare(frac);
            else if (t.beast != null) t.beast.TakeShare(frac);
            else if (t.levi != null) t.levi.LoseShare(frac);
            else if (t.phoenix != null) t.phoenix.LoseShare(frac);
            else if (t.orga != null) t.orga.LoseShare(frac);
            else if (t.gigan != null) t.gigan.LoseShare(frac);
            else if (t.mothra != null) t.mothra.LoseShare(frac);
            else if (t.sgod != null) t.sgod.LoseShare(frac);
            else if (t.bio != null) t.bio.LoseShare(frac);
            else if (t.mech != null) t.mech.LoseShare(frac);
            else Hurt(t, frac * t.MaxHealth, Vector3.zero);
        }

        /// <summary>
        /// Distance from p to the segment from a to b; the projection is clamped to the ends, and a
        /// segment of near-zero length measures from a. With a at the origin, b at (10,0,0) and p
        /// at (15,3,0), t clamps to 1 and the result is about 5.83.
        /// </summary>
        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            float t = l2 > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2) : 0f;
            return (p - (a + ab * t)).magnitude;
        }
    }
}
