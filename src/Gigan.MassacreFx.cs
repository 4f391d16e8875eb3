/*
 * Motion effects, hits and clash choreography for a flying sword-and-visor fighter, as one part of
 * a partial MonoBehaviour. During a clash, ClashTick runs each frame: it picks a new flight
 * segment whenever the previous one ends, moves along a Bezier curve, then calls Wake for trails,
 * dust and contact hits, and fires cuts or visor bursts. HuntHit, VisorShot and Eruption share the
 * ultDealt table through Dealt, so wounds on giants add up per target id across calls. When the
 * clash ends, ClashWin, ClashLose or MassacreClashed takes over, and the first and last of these
 * finish by awaiting Alight to bring lift back to zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Gigan : MonoBehaviour, IKaiju, IBeamEvader, IClashRole
    {
        private void Wake(Vector3 v, float dt)
        {
            // slashT only accumulates here; Slash zeroes it, so it measures time since the last
            // slash for as long as Wake keeps being called.
            slashT += dt;
            float speed = v.magnitude;
            ghostT -= dt;
            // Afterimages drop at most once every 0.075 s and only above 45 times S in speed;
            // about three in four are crimson and the rest white.
            if (speed > 45f * S && ghostT <= 0f)
            {
                ghostT = 0.075f;
                Ghost(0.24f, Pal.A(UnityEngine.Random.value < 0.75f ? GiPal.Crimson : Color.white, 0.32f));
            }
            // Below 20 times S in speed there is no dust and no contact damage; the ghost timer
            // above still counts down.
            if (speed < 20f * S) return;
            wakeT -= dt;
            if (wakeT > 0f) return;
            // Ground effects are throttled to one burst every 0.03 s, whatever the frame rate.
            wakeT = 0.03f;
            Vector3 ground = OnGround(pos);
            float gap = Root.y - ground.y;
            if (gap < 9f * S)
            {
                // near runs from 1 at ground contact to 0 at 9 times S of height; at half that
                // height near is 0.5, giving a puff size of (1.2 + 0.8) times S times
                // Titans.Smoke, a 17.5% furrow chance and a 25% pebble chance.
                float near = 1f - gap / (9f * S);
                Fx3D.DustPuff(ground + Vector3.up * 0.4f, (1.2f + 1.6f * near) * S * Titans.Smoke);
                if (UnityEngine.Random.value < 0.35f * near)
                {
                    Vector3 flat = v; flat.y = 0f;
                    // A purely vertical velocity has no ground heading, so the furrow is skipped
                    // rather than normalizing a zero vector.
                    if (flat.sqrMagnitude > 0.001f)
                        VfxKit.Furrow(ground, Vector3.up, flat.normalized, 4f * S * near, 0.8f * S);
                }
                if (UnityEngine.Random.value < 0.5f * near)
                    Fx3D.Pebbles(ground + Vector3.up * 0.3f, Vector3.up - v.normalized * 0.4f, 3, 7f, S * 0.6f);
            }
            // Contact hits reach slightly higher (10 times S) than the dust band (9 times S).
            if (gap < 10f * S)
            {
                SmallIn(C, 5.5f * S, scratch, 20);
                for (int i = 0; i < scratch.Count; i++)
                {
                    UnitRef u = scratch[i];
                    // A unit already in ultStruck is skipped, so this pass hits each unit at most
                    // once for as long as it stays in that set.
                    if (ultStruck.Contains(u)) continue;
                    ultStruck.Add(u);
                    // Knockback blends the flat push out from the body with the flight direction
                    // weighted 0.8, then is normalized and given a fixed upward kick of 14.
                    Vector3 away = Flat(u.Center - C) + v.normalized * 0.8f;
                    Hurt(u, Dmg(650f), away.normalized * 22f + Vector3.up * 14f);
                    if (UnityEngine.Random.value < 0.5f) Cut(u, u.Center, Vector3.Cross(v.normalized, Vector3.up), 0.5f, false, 1f);
                }
            }
        }

        private void DrawEyeTrail()
        {
            float now = Time.time;
            if (!hidden && poseSet)
            {
                Vector3 at = VisorPos;
                // A new point is recorded only after the visor moves more than 0.2 times S (the
                // square root of 0.04 S²), so hovering does not pile up points.
                if (eyeTrail.Count == 0 || (eyeTrail[eyeTrail.Count - 1] - at).sqrMagnitude > 0.04f * S * S)
                {
                    eyeTrail.Add(at); eyeTrailT.Add(now);
                }
            }
            // Points expire after 0.38 s and the list is capped at 60, trimming oldest first; the
            // two lists are kept the same length by always adding and removing in pairs.
            while (eyeTrail.Count > 0 && (now - eyeTrailT[0] > 0.38f || eyeTrail.Count > 60))
            {
                eyeTrail.RemoveAt(0); eyeTrailT.RemoveAt(0);
            }
            if (eyeTrail.Count < 2) return;
            // Pass 0 draws a wide translucent crimson band and pass 1 a narrow hot core over the
            // same points.
            for (int pass = 0; pass < 2; pass++)
            {
                int rb = Glyphs.RibbonBegin();
                for (int i = 0; i < eyeTrail.Count; i++)
                {
                    float age01 = Mathf.Clamp01((now - eyeTrailT[i]) / 0.38f);
                    // Width and alpha fall linearly with age: a point 0.19 s old has age01 0.5, so
                    // its outer band is 0.275 times S wide.
                    float width = (pass == 0 ? 0.55f : 0.16f) * S * (1f - age01);
                    Glyphs.RibbonPoint(eyeTrail[i], width, 1f - age01);
                }
                Glyphs.RibbonEnd(rb, pass == 0 ? Pal.A(GiPal.Crimson, 0.75f) : Pal.A(GiPal.CrimsonHot, 1f));
            }
        }

        private void Slash(int side)
        {
            // side is stored for the trail and slash pose; zeroing slashT restarts the timer that
            // Wake advances.
            slashSide = side; slashT = 0f;
            TrailOn(side);
            Sfx.Play(Sfx.Whoosh, C, 0.8f, UnityEngine.Random.Range(1.2f, 1.45f));
        }

        private void HuntHit(UnitRef t, Vector3 along, float frac, bool hard)
        {
            // Targets that are null, detached or dead are ignored before any effect plays.
            if (t == null || t.unit == null || t.Dead) return;
            Vector3 at = Where(t);
            // A near-zero direction falls back to the body's forward vector so the cut and
            // knockback still have a heading.
            along = along.sqrMagnitude > 0.0001f ? along.normalized : fwd;
            Cut(t, at, along + Vector3.up * UnityEngine.Random.Range(-0.5f, 0.5f), hard ? 1.6f : 1.1f, false, 0.8f);
            Sfx.Cue(KaijuCue.SwordClang, at, 0.6f);
            if (t.Giant)
            {
                // Wounds on giants through this path are capped: room is what remains below 0.5
                // and a 0.05 margin is kept. With 0.3 already dealt and frac 0.2, room is 0.2 and
                // rout is 0.15, bringing the total to 0.45; later calls then add nothing.
                float room = 0.5f - Dealt(t);
                float rout = Mathf.Min(frac, Mathf.Max(0f, room - 0.05f));
                if (rout > 0f)
                {
                    Ultimate.Wound(this, u, t, rout, 0f, Vector3.zero, false);
                    // The recorded total is read again after Wound returns, before the addition.
                    ultDealt[t.id] = Dealt(t) + rout;
                }
                BodyFlex rb = BodyFlex.On(t, 1.4f);
                if (rb != null) rb.Jolt(along, hard ? 1.4f : 1f);
                // Hard hits shove 4 times S and always make the giant reel; soft hits shove 2.4
                // times S and make it reel half the time.
                KaijuOps.Shift(t, Flat(along) * ((hard ? 4f : 2.4f) * S));
                if (hard || UnityEngine.Random.value < 0.5f) KaijuOps.Reel(t, Flat(along));
                ScreenFx.Impact(at, Element.Steel, hard ? 1.1f : 0.7f, hard, new Color?(GiPal.Crimson), hard ? 1f : 0.6f);
            }
            else
            {
                // Smaller units take flat damage with a strong upward launch and a short hitstop
                // instead of a wound fraction.
                Hurt(t, Dmg(900f), Flat(along) * 26f + Vector3.up * 16f);
                ScreenFx.Hitstop(0.04f, 0.06f);
            }
        }

        private float Dealt(UnitRef t)
        {
            float d;
            // A target with no entry yet counts as having taken 0.
            return ultDealt.TryGetValue(t.id, out d) ? d : 0f;
        }

        private Vector3 Past(Vector3 from, Vector3 through, float beyond)
        {
            // The returned point continues the flat heading from from through through, scaled by
            // beyond and added to through.
            Vector3 head = Flat(through - from);
            return through + head * beyond;
        }

        private IEnumerator VisorShot(UnitRef t, int key, bool last)
        {
            // Muzzle star and sound play at the visor before the beam starts.
            Fx.Star(VisorPos, 2.6f * S, GiPal.CrimsonHot, 0.08f);
            Sfx.Play(Sfx.Dash, VisorPos, 0.5f, 1.8f);
            // The impact point starts randomly within 0.4 of the target's size around it, then
            // drifts toward the target while the beam lasts.
            Vector3 end = Where(t) + UnityEngine.Random.insideUnitSphere * (Size(t) * 0.4f);
            float tt = 0f;
            // The beam lives about 0.1 s; for the first 0.04 s its tip grows from the visor to the
            // end point, then it stays at full length.
            while (tt < 0.1f)
            {
                tt += Time.deltaTime;
                if (t.unit != null && !t.Dead)
                    end = Vector3.MoveTowards(end, Where(t), 30f * S * Time.deltaTime);
                Vector3 hm = VisorPos;
                VfxBeam.Draw(BeamStyle.Crimson, hm, Vector3.Lerp(hm, end, Mathf.Clamp01(tt / 0.04f)), 0.3f * S, key);
                yield return null;
            }
            VfxKit.Explosion(end, 1f * S, BlastKind.Crimson, Vector3.zero);
            Fx.Star(end, 4f * S, GiPal.CrimsonHot, 0.12f);
            // Splash damage at the impact point hits nearby small units whether or not the main
            // target survived.
            SmallHit(end, 5f * S, 260f, Vector3.up * 12f, 20, false);
            if (t.unit != null && !t.Dead)
            {
                if (t.Giant)
                {
                    float room = 0.5f - Dealt(t);
                    // Uses the same 0.5 cap and 0.05 margin as HuntHit, with a nominal step of
                    // 0.02.
                    float rout = Mathf.Min(0.02f * (0.1f / 0.1f), Mathf.Max(0f, room - 0.05f));
                    if (rout > 0f)
                    {
                        Ultimate.Wound(this, u, t, rout, 0f, Vector3.zero, false);
                        ultDealt[t.id] = Dealt(t) + rout;
                    }
                    BodyFlex rb = BodyFlex.On(t, 0.8f);
                    if (rb != null) rb.Jolt((end - VisorPos).normalized, 0.5f);
                    // Only the final shot of a volley makes a giant reel; earlier shots only jolt
                    // it.
                    if (last) KaijuOps.Reel(t, Flat(end - VisorPos));
                }
                else
                    Hurt(t, Dmg(500f), Vector3.up * 14f);
            }
            ScreenFx.Shake(0.5f, 0.1f);
        }

        private IEnumerator Brake(float dur, UnitRef look)
        {
            // Start position and heading are taken once, so the landing works from where the run
            // ended even as the body moves.
            Vector3 p0 = Root;
            Vector3 dir = fwd;
            // He comes down out of the run in a short hop and slide, turning onto who he looks at.
            var land = new Landing { owner = this, p0 = p0, dir = dir, look = look };
            yield return Over(dur, land.Settle);
        }

        private void Launch(Vector3 at, Vector3 dir)
        {
            VfxKit.SonicBoom(C, dir, 1f, S, groundY);
            Vector3 g = OnGround(at);
            // Dust is raised only when the launch point is within 6 times S of the ground below
            // it.
            if (at.y - g.y < 6f * S) Fx3D.DustBlast(g, 2.4f * S * Titans.Smoke);
            Sfx.Play(Sfx.Dash, C, 0.9f, 1.1f);
            ScreenFx.Shake(0.6f, 0.15f);
        }

        private void Crescent(Vector3 c, Vector3 dir, float r, float life)
        {
            // Builds a frame for the arc: axis is up tilted a quarter toward the lateral side, and
            // u is the backward direction flattened onto the plane perpendicular to axis, so the
            // arc bows behind the blade's travel.
            Vector3 lat = Vector3.Cross(Vector3.up, dir).normalized;
            Vector3 axis = (Vector3.up + lat * 0.25f).normalized;
            Vector3 u = Vector3.ProjectOnPlane(-dir, axis).normalized;
            Vector3 v = Vector3.Cross(axis, u);
            // Three stacked ribbons: a wide deep-crimson band, a middle crimson band and a thin
            // white core whose life is 70% of the others.
            for (int pass = 0; pass < 3; pass++)
            {
                int rb = Glyphs.RibbonBegin();
                // 37 points sweep from -110° to +110° around u; the radius bulges up to 8% at the
                // middle.
                for (int i = 0; i <= 36; i++)
                {
                    float a01 = i / 36f;
                    float ang = Mathf.Lerp(-110f, 110f, a01) * Mathf.Deg2Rad;
                    float rr = r * (1f + 0.08f * Mathf.Sin(a01 * Mathf.PI));
                    Vector3 p = c + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * rr;
                    // Width follows sin raised to 0.7, so the ribbon tapers to zero at both tips
                    // and is widest at the center.
                    float thin = Mathf.Pow(Mathf.Sin(a01 * Mathf.PI), 0.7f) * r;
                    float w = thin * (pass == 0 ? 0.32f : pass == 1 ? 0.14f : 0.05f);
                    Glyphs.RibbonPoint(p, w, 1f);
                }
                Glyphs.RibbonEnd(rb, pass == 0 ? Pal.A(GiPal.CrimsonDeep, 0.8f) : pass == 1 ? Pal.A(GiPal.Crimson, 0.95f) : Pal.A(Color.white, 1f), life * (pass == 2 ? 0.7f : 1f));
            }
            Fx3D.Sparks(c, -dir + Vector3.up * 0.3f, 30, 26f, Color.white, GiPal.CrimsonHot, 0.06f);
            Fx3D.Flash(c, GiPal.Crimson, 60f * S, 8f, 0.4f);
        }

        private void CutLine(Vector3 a, Vector3 b, float life)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // Segments shorter than 0.1 draw nothing, which also keeps the division below from
            // using a near-zero length.
            if (len < 0.1f) return;
            Vector3 dn = d / len;
            // Furrows are spaced 6 times S apart but are 6.5 times S long, so neighbours overlap
            // and the groove reads as continuous.
            for (float s = 0f; s < len; s += 6f * S)
                VfxKit.Furrow(OnGround(a + dn * s), Vector3.up, dn, 6.5f * S, 0.6f * S);
            // A thin white line is drawn over a wider crimson glow, both raised 0.4 above the
            // endpoints.
            Glyphs.Line(a + Vector3.up * 0.4f, b + Vector3.up * 0.4f, 0.4f * S, Pal.A(Color.white, 1f), 0.3f);
            Glyphs.Line(a + Vector3.up * 0.4f, b + Vector3.up * 0.4f, 1.4f * S, Pal.A(GiPal.Crimson, 0.8f), 0.5f);
        }

        private IEnumerator Eruption(Vector3 a, Vector3 b, List<UnitRef> prey, UnitRef main)
        {
            Vector3 axis = b - a;
            // Length is floored at 1 so a degenerate segment still gives a finite direction.
            float len = Mathf.Max(1f, axis.magnitude);
            Vector3 dn = axis / len;
            Vector3 sd = Vector3.Cross(Vector3.up, dn).normalized;
            ScreenFx.Impact((a + b) * 0.5f, Element.Steel, 1.5f, true, new Color?(GiPal.Crimson));
            Anime.ImpactFrames((a + b) * 0.5f, GiPal.Crimson);
            ScreenFx.Wash(GiPal.Crimson, 0.4f, 0.02f, 0.1f, 0.5f);
            Sfx.Cue(KaijuCue.Explosion, (a + b) * 0.5f, 1f);
            Sfx.Cue(KaijuCue.PowerBlast, (a + b) * 0.5f, 0.8f);
            calls.Play(KaijuCue.GiganRoar, C, 0.1f, 1f);
            // Targets are chosen once, before the sweep starts, and units that arrive later are
            // not added.
            List<UnitRef> hit = new List<UnitRef>(32);
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef u = foes[i];
                if (u.unit == null || u.Dead) continue;
                Vector3 at = Where(u);
                // Each foe is measured against the closest point on segment a–b, clamped to its
                // ends.
                float aw = Mathf.Clamp(Vector3.Dot(at - a, dn), 0f, len);
                Vector3 cl = a + dn * aw;
                // A foe is hit if its edge (distance minus its size) is within 16 times S of the
                // line, if it is the main target, or if it is listed prey within 45 times S.
                if (Hydra.Flat(at, cl) - Size(u) < 16f * S || u == main ||
                    (prey.Contains(u) && Hydra.Flat(at, cl) < 45f * S)) hit.Add(u);
            }
            float tt = 0f; float done = -1f;
            // The fire front crosses the whole line in 0.35 s; the effect keeps running until 0.65
            // s so late hits and shaking finish.
            const float dur = 0.65f, travel = 0.35f;
            while (tt < dur)
            {
                float dt = Time.deltaTime;
                tt += dt;
                float along01 = Mathf.Clamp01(tt / travel);
                // Only the newly-revealed span raises fire.
                for (float u = Mathf.Max(0f, done); u <= along01; u += 0.04f)
                {
                    Vector3 s = OnGround(a + dn * (len * u));
                    float sh = UnityEngine.Random.Range(12f, 26f) * S;
                    Glyphs.Line(s, s + (Vector3.up + sd * UnityEngine.Random.Range(-0.25f, 0.25f)).normalized * sh,
                        UnityEngine.Random.Range(0.8f, 1.6f) * S, Pal.A(GiPal.Crimson, 0.85f), 0.45f);
                    Glyphs.Line(s, s + Vector3.up * sh * 0.7f, 0.3f * S, Pal.A(Color.white, 0.95f), 0.3f);
                    Fx3D.Sparks(s + Vector3.up * 0.5f, Vector3.up + sd * UnityEngine.Random.Range(-0.5f, 0.5f),
                        8, 22f, Color.white, GiPal.CrimsonHot, 0.06f);
                    if (UnityEngine.Random.value < 0.5f)
                        Fx.GroundCrack(s, Vector3.up, UnityEngine.Random.Range(2f, 4f) * S, true);
                    if (UnityEngine.Random.value < 0.35f)
                        Chunks.Emit(ChunkKind.Rock, s + Vector3.up * 0.4f,
                            Vector3.up * UnityEngine.Random.Range(10f, 20f) + sd * UnityEngine.Random.Range(-6f, 6f),
                            Vfx.Dust(s), new Color(0.25f, 0.22f, 0.2f), UnityEngine.Random.Range(0.4f, 1.2f) * S, 0.2f, 2.4f, 16f, 0.3f);
                    // Each step also damages the world in a 4 times S radius as fire.
                    KaijuWorld.Hit(s, 4f * S, 60f, Vector3.up, Harm.Fire, Blow.Swipe);
                    done = u + 0.04f;
                }
                // Iterating backward lets dead or struck targets be removed from hit without
                // skipping entries.
                for (int i = hit.Count - 1; i >= 0; i--)
                {
                    UnitRef t = hit[i];
                    if (t.unit == null || t.Dead) { hit.RemoveAt(i); continue; }
                    // A target waits until the front passes its projection on the line, so hits
                    // ripple from a to b; removing it afterwards means each target is struck only
                    // once.
                    if (Mathf.Clamp01(Vector3.Dot(Where(t) - a, dn) / len) > along01) continue;
                    hit.RemoveAt(i);
                    Vector3 away = Flat(Where(t) - C);
                    if (t.Giant)
                    {
                        // Unlike the other paths, the wound here is at least 0.08, so it can push
                        // the total past 0.5: with 0.45 already dealt, room is 0.08 and the total
                        // becomes 0.53.
                        float room = Mathf.Max(0.08f, 0.5f - Dealt(t));
                        Ultimate.Wound(this, u, t, room, 0f, Vector3.zero, true);
                        ultDealt[t.id] = Dealt(t) + room;
                        Afire.On(u, t, 5f, BlastKind.Fire, 0f);
                        // Flinging is skipped if the wound killed the giant.
                        if (!t.Dead) Flung.Send(t, away, 55f * S, 18f * S, 1.3f);
                    }
                    else
                    {
                        Hurt(t, Dmg(3500f), away * 34f + Vector3.up * 24f);
                        Cut(t, t.Center, Vector3.up, 0.6f, false, 1f);
                    }
                }
                ScreenFx.Shake(1.2f, 0.12f);
                yield return null;
            }
        }

        /// <summary>Lands from a cast that ended aloft: blades splayed, legs braced, then the axes
        /// settle. Never from a walk — a ground cast holds `ultAir` false throughout.</summary>
        private IEnumerator Alight(float most)
        {
            // Nothing to do if no aerial cast flag is set and the body is already within 0.3 times
            // S of the ground.
            if (!ultAir && lift < 0.3f * S)
            {
                ultAir = false;
                yield break;
            }
            float vy = 0f;
            float tt = 0f;
            // Falls with gravity of 60 times S per second squared; the 2.5 s limit ends the loop
            // even if lift never reaches 0.05.
            while (lift > 0.05f && tt < 2.5f)
            {
                float dt = Time.deltaTime;
                tt += dt;
                vy += 60f * S * dt;
                lift = Mathf.Max(0f, lift - vy * dt);
                // Ground height and terrain state are refreshed each frame because the body may
                // have drifted over uneven ground.
                groundY = GroundAt(pos);
                terrain.Reset();
                pitch = Mathf.Lerp(pitch, 0f, Damp(6f, dt));
                roll = Mathf.Lerp(roll, 0f, Damp(6f, dt));
                crouch = 0.3f;
                // While falling, both feet are unweighted and both arms are splayed outward and
                // slightly up from the shoulders.
                for (int i = 0; i < 2; i++)
                {
                    footW[i] = 0f; armW[i] = 0.6f;
                    armAim[i] = Shoulder(i) + (right * (i == 0 ? -3f : 3f) + Vector3.up * 0.5f) * S;
                }
                yield return null;
            }
            // Lift is forced to exactly zero so any remainder below 0.05 does not leave the body
            // hovering.
            lift = 0f;
            ultAir = false; ResetFeet();
            // Only a landing faster than 8 times S makes a thud; strength is speed over 30 times
            // S, clamped to 0.6–1.6, so 24 times S gives 0.8.
            if (vy > 8f * S) Thud(OnGround(pos), Mathf.Clamp(vy / (30f * S), 0.6f, 1.6f));
            // The landing crouch and forward lean ease out over at most 0.35 s.
            yield return Over(Mathf.Min(most, 0.35f), delegate (float q, float h)
            {
                crouch = 0.9f * (1f - q);
                lean = 18f * (1f - q);
            });
        }


        /// <summary>Gravity per frame: the gap falls until contact, then sets down.</summary>
        private void AirFall(float dt)
        {
            // fallV carries over between frames, so repeated calls accelerate the fall.
            fallV += 60f * S * dt;
            lift = Mathf.Max(0f, lift - fallV * dt);
            // Landing logic runs only on the frame lift reaches zero.
            if (lift > 0f) return;
            ultAir = false;
            ResetFeet();
            // Same thud rule as Alight: only above 8 times S, scaled by fallV over 30 times S.
            if (fallV > 8f * S) Thud(OnGround(pos), Mathf.Clamp(fallV / (30f * S), 0.6f, 1.6f));
            // Clearing fallV makes the next fall start from rest.
            fallV = 0f;
        }

        private IEnumerator Afterglow(UnitRef t)
        {
            // With no valid target, the arms reach toward a point 20 times S behind the body's
            // centre.
            Vector3 look = t != null && t.unit != null ? Where(t) : C - fwd * (20f * S);
            yield return Over(1.4f, delegate (float q, float h)
            {
                // k is smoothstepped and saturates at q = 2/3, so ultK eases from about 0.993 (k
                // floored at 0.05) to 0 by about 0.93 s into the 1.4 s span.
                float k = Mathf.Clamp(q * 1.5f, 0.05f, 1f); k = k * k * (3f - 2f * k);
                ultK = 1f - k;
                // ultK still fades while airborne, but the arm pose is left alone.
                if (ultAir) return;
                // lt rises and falls with sin(qπ), lifting the arm target up to 9 times S above
                // the midpoint at q = 0.5 and releasing the arms at both ends.
                float lt = Mathf.Sin(q * Mathf.PI);
                Vector3 ta = Vector3.Lerp(Root, look, 0.6f) + Vector3.up * (9f * S * lt);
                for (int i = 0; i < 2; i++)
                    armAim[i] = Vector3.Lerp(Shoulder(i) + (right * (i == 0 ? -5f : 5f) + Vector3.up * 6f) * S, ta, 0.9f * lt);
            });
        }

        // ---- ultimate, class interfaces -------------------------------------

        float IClashRole.ClashWeight { get { return 0.85f; } }
        /// <summary>
        /// Reach scales with S, unlike the fixed weight above.
        /// </summary>
        float IClashRole.ClashReach { get { return 22f * S; } }

        void IClashRole.ClashTick(UltCast me, UltCast foe, Vector3 front, float push, float grow, float dt)
        {
            // The first tick of a clash records the home point, marks the body airborne, turns on
            // the eye trail and sets clT to 1 with clDur 0 so a segment is chosen at once.
            if (!clHomeSet)
            {
                clHomeSet = true; clHome = Root; clT = 1f; clDur = 0f;
                ultAir = true; eyeTrailOn = true;
            }
            visorK = 1f;
            Vector3 want = foe.At;
            // Direction to the foe is measured from the fixed home point, not the current
            // position, so the side axis stays stable while circling.
            Vector3 toThem = want - clHome; toThem.y = 0f;
            toThem = toThem.sqrMagnitude > 0.001f ? toThem.normalized : fwd;
            Vector3 side = Vector3.Cross(Vector3.up, toThem);
            // losing is the negated push clamped to 0–1: a push of -0.5 gives 0.5, and any push of
            // zero or above gives 0.
            float losing = Mathf.Clamp01(-push);

            clT += dt;
            if (clT >= clDur)
            {
                // Each new segment starts from the current root and clears the one-cut flag.
                clN++; clT = 0f; clCut = false; clA = Root;
                // she alternates -1 and +1 with each segment, swapping which side drops and beam
                // runs favour.
                float she = clN % 2 == 0 ? 1f : -1f;
                // Every fifth segment is a drop; segments divisible by 3 but not 5 are beam runs
                // when grow exceeds 0.5; the rest are attack runs. Segment 15 is therefore a drop,
                // and 3 is an attack run if grow is 0.5 or less.
                if (clN % 5 == 0)
                {
                    clKind = 2;
                    // Fold and Ghost wrap the instant repositioning, with the body moved by SetAir
                    // in between.
                    Fold(C, true);
                    Ghost(0.25f, Pal.A(GiPal.Void, 0.5f));
                    Vector3 drop = front + side * (she * UnityEngine.Random.Range(8f, 14f) * S) - toThem * (4f * S) +
                                   Vector3.up * UnityEngine.Random.Range(4f, 12f) * S;
                    // The drop point is kept at least 2 times S above the ground under it.
                    drop.y = Mathf.Max(drop.y, GroundAt(drop) + 2f * S);
                    SetAir(drop); ResetFeet();
                    Fold(C, false);
                    clA = drop;
                    // After the drop, the segment is a short 0.25 s drift of 6 times S back toward
                    // home.
                    clB = drop - toThem * (6f * S);
                    clC1 = Vector3.Lerp(clA, clB, 0.3f) + Vector3.up * (1f * S);
                    clC2 = Vector3.Lerp(clA, clB, 0.7f);
                    clDur = 0.25f;
                }
                else if (clN % 3 == 0 && grow > 0.5f)
                {
                    // Aloft, eyes kindling — the beam bursts come from this branch.
                    clKind = 1;
                    // The hover mark is halfway between home and the front, offset 14 times S
                    // sideways and 10 times S up, and kept at least 6 times S above the ground.
                    Vector3 mark = Vector3.Lerp(clHome, front, 0.5f) + side * (she * 14f * S) + Vector3.up * (10f * S);
                    mark.y = Mathf.Max(mark.y, GroundAt(mark) + 6f * S);
                    clB = mark;
                    clC1 = clA + (mark - clA) * 0.3f + Vector3.up * (4f * S);
                    clC2 = mark - side * (she * 5f * S);
                    clDur = 0.55f;
                    // The first beam waits 0.2 s into the segment.
                    clFireT = 0.2f;
                }
                else
                {
                    // The attack run — glide around to one side, cut across toward the other.
                    clKind = 0;
                    // While losing, passes swing wider (10 up to 16 times S), pull back from the
                    // foe by up to 10 times S and take longer (0.32 up to 0.5 s).
                    float ko = Mathf.Lerp(10f, 16f, losing) * S;
                    Vector3 from = clA;
                    // Finds which side of the front the segment starts on so the run ends on the
                    // opposite side; the +0.001 makes an exact tie count as positive.
                    float from_side = Mathf.Sign(Vector3.Dot(from - front, side) + 0.001f);
                    Vector3 back = front + side * (-from_side * ko) - toThem * (losing * 10f * S) +
                                   Vector3.up * UnityEngine.Random.Range(-2f, 8f) * S;
                    back.y = Mathf.Max(back.y, GroundAt(back) + 2f * S);
                    clB = back;
                    clC1 = Vector3.Lerp(from, front, 0.6f) - toThem * (2f * S);
                    clC2 = front + (back - front) * 0.4f - toThem * (1f * S);   // the pass line, past them
                    clDur = Mathf.Lerp(0.32f, 0.5f, losing);
                }
            }

            // Progress is smoothstepped before sampling the curve, so each segment starts and ends
            // slowly; the max guards a zero duration.
            float p = Mathf.Clamp01(clT / Mathf.Max(0.01f, clDur));
            float eP = p * p * (3f - 2f * p);
            Vector3 pos = Bez(clA, clC1, clC2, clB, eP);
            Vector3 was = Root;
            // Velocity comes from the frame's displacement and feeds the pose, Wake's trails and
            // contact hits.
            Vector3 vel = (pos - was) / Mathf.Max(1e-4f, dt);
            SetAir(pos);
            HuntPose(vel, Vector3.Cross(Vector3.up, vel).normalized * (Vector3.Dot(vel, side) * 3f),
                foe.who, dt);
            Wake(vel, dt);
            // Above 0.3 losing, the body wobbles in roll at a 17 rad/s rate and pitches down in
            // proportion.
            if (losing > 0.3f)
            {
                roll += Mathf.Sin(Time.time * 17f) * 30f * losing;
                pitch -= 20f * losing;
            }

            // Attack runs cut once, after 45% of the segment, when the curve has carried the body
            // past the front.
            if (clKind == 0 && !clCut && p > 0.45f)
            {
                // The cut — one visit, the sword meets them, the trail takes the tip as it passes.
                clCut = true;
                // The slash side alternates with the segment count.
                Slash(clN % 2);
                Vector3 cut = Vector3.Cross(toThem, Vector3.up).normalized;
                Fx.Line(front - cut * (6f * S) - Vector3.up * (3f * S), front + cut * (6f * S) + Vector3.up * (3f * S), 0.5f * S, Pal.A(Color.white, 0.95f), 0.15f, true);
                Fx.Line(front - cut * (8f * S) - Vector3.up * (4f * S), front + cut * (8f * S) + Vector3.up * (4f * S), 1.3f * S, Pal.A(GiPal.Crimson, 0.7f), 0.22f, true);
                Fx3D.Sparks(front, -toThem + Vector3.up * 0.3f, 14, 18f, Color.white, GiPal.CrimsonHot, 0.05f);
                Fx3D.Sparks(front, toThem, 10, 14f, Color.white, foe.col, 0.05f);
                Anime.Flare(front, Color.Lerp(GiPal.Crimson, foe.col, 0.5f), 4f * S, 0.12f);
                Sfx.Cue(KaijuCue.SwordClang, front, 0.6f);
                ScreenFx.Hitstop(0.05f, 0.08f);
            }
            // Beam runs keep facing the foe with a fixed downward pitch while the curve carries
            // the body.
            if (clKind == 1)
            {
                Vector3 lkd = want - Root;
                yaw = Mathf.Atan2(lkd.x, lkd.z) * Mathf.Rad2Deg;
                pitch = 12f;
                clFireT -= dt;
                // After 40% progress, bursts fire every 0.12 s.
                if (clFireT <= 0f && p > 0.4f)
                {
                    clFireT = 0.12f;
                    // When winning by more than 0.2 the bursts land around the foe, scaled by G;
                    // otherwise they strike the contact front.
                    Vector3 at = push > 0.2f
                        ? want + UnityEngine.Random.insideUnitSphere * (G(foe) * 0.5f)
                        : front + UnityEngine.Random.insideUnitSphere * (3f * S);
                    Glyphs.Line(VisorPos, at, 0.4f * S, Pal.A(GiPal.Crimson, 0.9f), 0.06f);
                    Glyphs.Line(VisorPos, at, 0.12f * S, Color.white, 0.05f);
                    Fx.Star(at, 3f * S, GiPal.CrimsonHot, 0.1f);
                    Fx3D.Sparks(at, UnityEngine.Random.onUnitSphere, 6, 10f, Color.white, GiPal.CrimsonHot, 0.04f);
                    Sfx.Play(Sfx.Dash, VisorPos, 0.4f, 1.8f);
                }
            }
            // Sparking bolts at the front appear about 10 times grow per second.
            if (UnityEngine.Random.value < dt * 10f * grow)
                Anime.Bolt(front + UnityEngine.Random.insideUnitSphere * (3f * S),
                    front + UnityEngine.Random.onUnitSphere * (6f * S),
                    0.12f * S, Pal.A(foe.col, 0.9f), Color.white, 0.8f * S, 1, 0.08f);
        }

        /// <summary>
        /// G floors the girth at 1, so the beam scatter around the foe is never below 0.5.
        /// </summary>
        private static float G(UltCast c) { return Mathf.Max(1f, KaijuOps.Girth(c.who)); }

        IEnumerator IClashRole.ClashWin(UltCast me, UltCast foe, Vector3 front)
        {
            UnitRef u = foe.who;
            // If the foe is already gone, the win sequence ends at once without landing.
            if (u == null || u.unit == null || u.Dead) yield break;
            Vector3 out_ = (Where(u) - front).normalized;
            Vector3 lat = Vector3.Cross(out_, Vector3.up).normalized;
            Fx.Line(front - Vector3.up * (12f * S), front + Vector3.up * (12f * S), 0.6f * S, Color.white, 0.35f);
            Fx.Line(front - Vector3.up * (14f * S), front + Vector3.up * (14f * S), 2f * S, Pal.A(GiPal.Crimson, 0.8f), 0.45f);
            // Twenty particles spray from the front, alternating left and right with small random
            // spread.
            for (int i = 0; i < 20; i++)
            {
                Vector3 v = (lat * (i % 2 == 0 ? 1f : -1f) + out_ * UnityEngine.Random.Range(-0.3f, 0.3f) +
                    Vector3.up * UnityEngine.Random.Range(-0.4f, 0.4f)).normalized;
                Particles.Emit(true, front, v * UnityEngine.Random.Range(20f, 40f) * S, Color.white, foe.col,
                    UnityEngine.Random.Range(1.5f, 3f) * S, 0.3f * S, UnityEngine.Random.Range(0.3f, 0.5f), 0f, 2f, 1f);
            }
            ScreenFx.Hitstop(0.2f, 0.05f);
            // Phase, Streak and Finale run in order; after the first two the foe is checked, and
            // if dead the body lands early and the sequence ends.
            yield return Phase(u);
            if (u.unit == null || u.Dead) { yield return Alight(0.4f); yield break; }
            yield return Streak(u);
            if (u.unit == null || u.Dead) { yield return Alight(0.4f); yield break; }
            List<UnitRef> only = new List<UnitRef> { u };
            yield return Finale(u, only);
            yield return Alight(0.4f);                            // back to earth
        }

        IEnumerator IClashRole.ClashLose(UltCast me, UltCast foe, Vector3 front)
        {
            // Recoil is straight away from the front on the flat plane, or backward along forward
            // if standing on the front.
            Vector3 back = Root - front; back.y = 0f;
            back = back.sqrMagnitude > 0.001f ? back.normalized : -fwd;
            Vector3 p0 = Root;
            Fx3D.Sparks(C, back + Vector3.up, 20, 18f, Color.white, GiPal.CrimsonHot, 0.05f);
            ScreenFx.Hitstop(0.15f, 0.05f);
            calls.Play(KaijuCue.GiganPain, C, 0.1f, 1f);
            float speed = 0f;
            // Over 0.45 s the body slides back and sideways, snapped to the ground each frame with
            // feet reset; speed is eased toward the lateral speed by at most 55 times S per
            // second.
            yield return Over(0.45f, delegate (float q, float h)
            {
                Vector3 v = Vector3.Cross(Vector3.up, back) * (2.8f * S * (1f - q));
                speed = Mathf.MoveTowards(speed, v.magnitude / Mathf.Max(1e-4f, h), 55f * S * Time.deltaTime);
                pos = OnGround(p0 + back * (speed * q) + v * h);
                ResetFeet();
            });
            // Roll is cleared and the eye trail switched off once the recoil is done.
            roll = 0f;
            eyeTrailOn = false;
        }

        private IEnumerator MassacreClashed(UltCast cast)
        {
            while (cast.clash != null && !cast.clash.Over && !dying && !dead) yield return null;
            // Clearing clHomeSet makes the next clash take a new home point on its first tick.
            clHomeSet = false; eyeTrailOn = false;
            StopTrails();
            if (hidden) Show(true);
            // Landing is awaited before UltDone so the cast ends with the body on the ground.
            yield return Alight(0.4f);
            UltDone();
        }
    }
}
