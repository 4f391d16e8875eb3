using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FennoVio
{
    internal partial class Leviathan : MonoBehaviour, IKaiju, IBeamEvader
    {
        void CinemaTick(float dt)
        {
            TurnTo(cineLook, 30, dt);
            if (cineRoar < 0)
            {                                                        // looking off — an enormous hunched silhouette
                rear = 0; crouch = 0.4f + 0.3f * cineSnarl; pitchAdd = 4f;
                jawWant = 0.2f + 0.45f * cineSnarl + 0.1f * Mathf.Sin(Time.unscaledTime * 3f);   // slow snarl
                headLook = cineLook; headAim = headPos + (cineLook - headPos).normalized * (2f * S) - Vector3.up * (0.6f * S);
                // Unscaled time keeps the dust going even when the game's time scale is slowed for
                // the scene.
                cineFx -= Time.unscaledDeltaTime;
                if (cineFx <= 0) { cineFx = UnityEngine.Random.Range(0.15f, 0.3f); Fx3D.DustPuff(OnGround(chestP + fwd * (2f * S)) + Vector3.up * 0.2f, 1.2f * S * Titans.Smoke); }
            }
            else
            {                                                        // the ROAR — rear up, then one long bellow
                // cineRoar counts up from 0 once set, and r shapes the rear-up over its first 0.25
                // s; rear, crouch and pitch all follow r.
                cineRoar += dt; float r = Fx.SS(0f, 0.25f, cineRoar);
                rear = 0.55f * r; crouch = 0.4f * (1f - r); pitchAdd = -12f * r;
                jawWant = 1f; headLook = headPos + (cineLook - headPos).normalized * (8f * S) + Vector3.up * (9f * S * r);
                if (UnityEngine.Random.value < 0.25f) Fx.Ring(headPos + headDir * (1.5f * S), Fx.Rot(headDir, Vector3.up), 0.6f * S, 8f * S, 0.3f, Pal.A(CinemaColor, 0.5f), true, true);
            }
        }

        /// <summary>The eye — over the eye nearest the camera (slight left/right turn like the others).</summary>
        internal void EyeView(out Vector3 eye, out Vector3 outward)
        {
            if (headT == null) { eye = headPos; outward = fwd; return; }          // before Update has placed it (cutscene frame 1)
            float s = 1; Camera cam = ScreenFx.Cam;
            // With no camera, or the camera on the right, the right eye is used; a camera on the
            // left flips to the left eye.
            if (cam != null && Vector3.Dot(cam.transform.position - headPos, headT.right) < 0) s = -1;
            eye = headPos + headT.right * (s * 0.75f * S) + headT.up * (0.45f * S) + headT.forward * (0.6f * S);
            // outward is not normalized.
            outward = headT.right * (s * 0.85f) + headDir * 0.55f;
        }

        // ---- movement, reaching, effects -------------------------------------------------------------------
        void TurnTo(Vector3 at, float rate, float dt)
        {
            Vector3 to = at - pos; to.y = 0;
            // Under 0.5 units of horizontal distance the heading is unstable, so yaw is left
            // alone; rate is in degrees per second.
            if (to.sqrMagnitude > 0.25f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, rate * dt);
        }
        /// <summary>Body move in world units — planted legs come along. False (and no move) if the way is unwalkable.</summary>
        bool MoveBy(Vector3 delta, bool drag = false)
        {
            delta.y = 0;
            // A negligible move counts as success and leaves everything untouched.
            if (delta.sqrMagnitude < 1e-10f) return true;
            Vector3 np = pos + delta;
            // The probe sits 3·S past the destination, so the front of the body never ends over
            // unwalkable ground, not just its centre.
            if (!CanStand(np + delta.normalized * (3f * S))) return false;
            // Height is kept; only x and z come from the move.
            pos = new Vector3(np.x, pos.y, np.z);
            if (drag)
                for (int i = 0; i < 4; i++) { legs[i].planted += delta; legs[i].cur += delta; legs[i].from += delta; }
            return true;
        }
        void HeadTo(Vector3 at, float reach)                     // aim the head model at world point `at` (on the ground)
        {
            Vector3 nb = NeckBase, d = at - nb;
            // The head aim is clamped to reach·S from the neck base; with the target on the neck
            // base it falls back to one S forward.
            headAim = d.sqrMagnitude > 1e-4f ? nb + d.normalized * Mathf.Min(d.magnitude, reach * S) : nb + fwd * S;
            // The look point lies beyond the target on the neck-to-target line, at twice its
            // distance; a target 10 ahead of the neck base gives a look point 20 ahead.
            headLook = at + d;                                      // the eye tracks what it looks at
        }
        Vector3 Reach(int side, Vector3 at)                      // clamp a strike to what one forelimb can reach
        {
            Vector3 sh = Shoulder(side), d = at - sh; float m = d.magnitude;
            if (m <= 4f * S) return at;
            // Pulled back onto a 4·S sphere round the shoulder: with S = 1 a target 10 away lands
            // 4 out along the same line.
            return sh + d * (4f * S / m);
        }
        Vector3 ToRel(Vector3 w)                                   // world → body frame (lateral, up, forward)
        {
            // Dividing by S gives body units that stay the same at any scale.
            Vector3 d = (w - chestP) / S;
            return new Vector3(Vector3.Dot(d, right), d.y, Vector3.Dot(d, fwd));
        }
        void Thud(Vector3 at, float k)
        {
            Vector3 o = OnGround(at);
            // Only hits with k above 0.8 use the Block ground hit.
            VfxKit.Impact(o, Vector3.down * (12 + 6 * k), (1.4f + 1f * k) * S, k > 0.8f ? GroundHit.Crash : GroundHit.Drop);
            Fx.Blast(o, (5f + 3f * k) * S, 5f + 3.5f * k);
            ScreenFx.Shake(0.5f + 0.6f * k, 0.25f + 0.1f * k);
        }
        void Streak(Vector3 a, Vector3 b, float width)
        {
            if ((a - b).sqrMagnitude < 1e-4f) return;
            Fx.Line(a, b, width, Pal.A(Color.white, 0.7f), 0.14f, true);
            // Offset 7 here and 1 in Tumble give each throttle of this instance its own key.
            if (VfxKit.Every(GetInstanceID() * 8 + 7, 0.05f))
                Chunks.EmitX(ChunkKind.Streak, b, (a - b).normalized * 18f, Pal.A(Color.white, 0.3f), Pal.A(Color.white, 0f),
                             width * 1.2f, width * 0.4f, 0.25f, 0f, 3f, float.NaN, 0f, 0);
        }
        void Ghost(float life)
        {
            Color tint = Pal.A(Color.white, 0.45f);
            anguirusSkin?.Ghost(tint, life);
        }
        // ---- the slams and strikes ---------------------------------------------------------------------------
        void Bellow(float vol) { calls.Play(KaijuCue.AnguirusRoar, Mouth(), 1.4f, vol); jawWant = 1f; ScreenFx.Shake(0.5f * vol, 0.7f); Fx.Ring(Mouth(), Fx.Rot(headDir, Vector3.up), 0.5f * S, 8f * S, 0.45f, Pal.A(Color.white, 0.35f), true, true); }
        void Wake(float speed)                                       // dust + one viz streak while it runs
        {
            Fx3D.DustPuff(OnGround(pos - fwd * (2f * S) + right * (UnityEngine.Random.Range(-1.5f, 1.5f) * S)) + Vector3.up * 0.3f, 2.4f * S);
            Vector3 p = midP + right * (UnityEngine.Random.Range(-2.2f, 2.2f) * S) + Vector3.up * (UnityEngine.Random.Range(-1f, 2f) * S);
            Streak(p, p - fwd * Mathf.Clamp(speed * 0.3f, 3f * S, 8f * S), 0.2f * S);
            if (UnityEngine.Random.value < 0.3f) Fx.Ring(midP + fwd * (2f * S), Fx.Rot(fwd, Vector3.up), 2f * S, 5.5f * S, 0.16f, Pal.A(Color.white, 0.3f), true, true);
        }
        void Struck(Vector3 at, Vector3 dir, float k)
        {
            Fx.Clash(at, dir, true);
            Fx.Star(at, (2.5f + k) * S, Color.white, 0.12f);
            Fx.Ring(at, Fx.Rot(dir, Vector3.up), 0.5f * S, (5f + 2f * k) * S, 0.25f, Pal.A(Color.white, 0.7f), true, true);
            Fx3D.Sparks(at, dir + Vector3.up, 14, 12f, Color.white, LePal.Keel, 0.06f);
            ScreenFx.Shake(0.8f + 0.5f * k, 0.3f);
            ScreenFx.Hitstop(0.08f, 0.05f);
            hurtT = 0.3f;
        }
        void SlamFx(Vector3 at, Vector3 dir)
        {
            calls.Play(KaijuCue.Stomp, at, 0.55f, 0.85f);
            Vector3 side = Vector3.Cross(Vector3.up, dir);          // across the slam, for the rubble
            // Six cracks, three ahead of the slam and two behind, 2.4·S apart, shrinking 0.4·S per
            // step: 4.5·S at the centre and 3.3·S at the far front.
            for (int i = -2; i <= 3; i++)                           // a crack line through the slam
            { Vector3 c = OnGround(at + dir * (i * 2.4f * S)); Fx.GroundCrack(c, Vector3.up, (4.5f - 0.4f * Mathf.Abs(i)) * S, false); Fx3D.DustPuff(c + Vector3.up * 0.4f, 3f * S); }
            Fx3D.DustBlast(at, 4.5f * S);                           // the wide set-down cloud
            Fx.Debris(at, 22, 13);
            Fx.Blast(at, 12f * S, 13f);
            Fx.Ring(at + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1f * S, 12f * S, 0.35f, Pal.A(Color.white, 0.6f), true, true);  // the shockwave
            for (int i = 0; i < 8; i++)                             // rubble knocked outward
                HyRock.Launch(this, at + Vector3.up * 0.5f, (side * UnityEngine.Random.Range(-1f, 1f) + dir * UnityEngine.Random.Range(-0.4f, 1f)).normalized * UnityEngine.Random.Range(7f, 13f) + Vector3.up * UnityEngine.Random.Range(8f, 14f), UnityEngine.Random.Range(0.5f, 1.1f) * S, 110f);
            ScreenFx.Shake(2f, 0.6f); ScreenFx.Hitstop(0.09f, 0.05f);
        }
        int Smash(Vector3 at, float radius, float dmg, Vector3 vel, bool crater, UnitRef skip)   // all foes in a radius, falling off with distance
        {
            int n = 0;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                // The skipped unit and anything held in the mouth are never struck here.
                if (f.unit == null || f.Dead || ReferenceEquals(f, skip) || mouthful.Contains(f)) continue;
                bool titan = IsTitan(f);
                Vector3 d = (titan ? Aim(f) : f.Center) - at;
                // The horizontal reach is padded by the foe's size; vertically the band is radius
                // + 4·S, plus 6·S more for giants.
                if (new Vector2(d.x, d.z).magnitude > radius + (titan ? 0.5f : 0.3f) * Hydra.SizeOf(f) || Mathf.Abs(d.y) > radius + 4f * S + (f.Giant ? 6f * S : 0f)) continue;
                // A foe straight above or below is pushed along fwd.
                d.y = 0; d = d.sqrMagnitude > 1e-4f ? d.normalized : fwd;
                // Titans take 60% and get no knockback.
                if (titan) Hurt(f, dmg * 0.6f, Vector3.zero);
                else
                {
                    // Knockback is applied only when vel is non-zero, and then gains 7 outward.
                    Hurt(f, dmg, vel.sqrMagnitude > 1e-4f ? vel + d * 7f : Vector3.zero);
                    if (crater) Crater.Track(f, Hydra.SizeOf(f));
                }
                n++;
            }
            return n;
        }
        // ---- mouthful-keeping (the caller fling()s or crater-tracks them when it thinks fit) --------------
        void Snatch(int max, float radius)                           // grab the nearest small prey near the mouth
        {
            Vector3 m = Gullet();
            // The scan stops as soon as the mouth holds max; titans and prey already held are
            // never added.
            for (int i = 0; i < foes.Count && mouthful.Count < max; i++)
            { UnitRef f = foes[i]; if (f.unit == null || f.Dead || IsTitan(f) || mouthful.Contains(f)) continue; if ((f.Center - m).magnitude <= radius + 0.3f * Hydra.SizeOf(f)) mouthful.Add(f); }
        }
        /// <summary>
        /// Dead units and negative health add nothing.
        /// </summary>
        float MouthPool() { float hp = 0; for (int i = 0; i < mouthful.Count; i++) if (mouthful[i].unit != null && !mouthful[i].Dead) hp += Mathf.Max(0f, mouthful[i].Health); return hp; }
        void Spit(Vector3 vel, float spread, bool crater)            // flung, as Hydra's Fling — which also lets go
        {
            for (int i = 0; i < mouthful.Count; i++) { UnitRef f = mouthful[i]; if (f.unit == null) continue; Hydra.Fling(f, vel + UnityEngine.Random.insideUnitSphere * spread); if (crater) Crater.Track(f, Hydra.SizeOf(f)); }
            // Clearing after the loop also drops entries whose unit was null.
            mouthful.Clear();
        }
        IEnumerator RearUp()                           // onto the hind legs: the forelimbs up and out, the body straight, then set it down
        {
            // Time up is at least 3 s: a setting of 1.5 gives 3 s, and a setting of 4 gives 5 s.
            stanceSince = Time.time; uprightUntil = Time.time + 1f + Mathf.Max(2f, Plugin.LeUpright.Value);    // must stay up at least this long
            // Running Over by hand, one yield per step, plays it inline inside this coroutine.
            IEnumerator e = Over(0.32f, (q, h) => { crouch = 0.8f * q; pitchAdd = -8f * q; jawWant = 0.3f * q; });   // coils to spring
            while (e.MoveNext()) yield return null;
            for (int i = 0; i < 2; i++)                       // the forepaws leave the ground behind, two crack lines
            { Fx.GroundCrack(legs[i].planted, Vector3.up, 2.8f * S, false); Fx3D.DustPuff(legs[i].planted + Vector3.up * 0.3f, 2.6f * S); Fx3D.Pebbles(legs[i].planted + Vector3.up * 0.1f, Vector3.up, 6, 7f, S); }
            Fx.Blast(OnGround(chestP), 6f * S, 7f);
            ScreenFx.Shake(0.5f, 0.2f);
            calls.Play(KaijuCue.AnguirusRoar, Mouth(), 3f, 0.75f);
            predator = true; rear = 1f;
            // Both terms vanish at q = 1, so pitch ends level; mid-way (q 0.5) it is -4 + 9 = +5°.
            e = Over(0.65f, (q, h) => { crouch = 0.8f * (1f - q); pitchAdd = -8f * (1f - q) + 9f * Mathf.Sin(q * Mathf.PI); jawWant = 0.5f * Mathf.Sin(q * Mathf.PI); });
            while (e.MoveNext()) yield return null;
            sagRv -= 1.6f * S;                                  // sets back down with a soft thump
        }
        IEnumerator DropDown()                               // back onto all fours: the forelimbs swept and planted in one motion (clear, and part of the cue)
        {
            // The cooldown before the next rear-up is never under 5 s, whatever the setting.
            stanceSince = Time.time; nextUpright = Time.time + Mathf.Max(5f, Plugin.LeUprightCooldown.Value);
            predator = false; rear = 0;
            IEnumerator e = Over(0.42f, (q, h) =>               // the limbs come DOWN behind it while the body drops to its four-legged pose
            {
                // sin(qπ) is zero at both ends, so pitch starts and finishes at 0 with a dip
                // between.
                pitchAdd = -7f * Mathf.Sin(q * Mathf.PI);    // carriage level by the time the legs land
                // armW fades from 1 to 0, so the forelimb aim lets go exactly as the paws land,
                // 1.35·S either side.
                for (int s = 0; s < 2; s++) { armAim[s] = OnGround(pos + fwd * ((HalfLen + 0.4f) * S) + right * ((s == 0 ? -1.35f : 1.35f) * S)) + Vector3.up * (0.5f * S); armW[s] = 1f - q; }
            });
            while (e.MoveNext()) yield return null;
            // Weights and pitch are forced to zero after the loop, so nothing of the swing
            // lingers.
            armW[0] = armW[1] = 0; pitchAdd = 0;
            { Vector3 o = OnGround(pos + fwd * (HalfLen * S)); Fx3D.DustBlast(o, 2.2f * S); Fx.GroundCrack(o, Vector3.up, 3.4f * S, false); Fx.Blast(o, 6f * S, 6f); ScreenFx.Shake(0.6f, 0.2f); }   // the set-down it was cued with
            sagFv -= 2.4f * S;
            e = Wait(0.25f);
            while (e.MoveNext()) yield return null;
        }
        /// <summary>
        /// Base 0.9, plus 0.3 for a titan and 0.3 at low own health, gives 1.5; the result is
        /// always clamped to 0.5–1.6 after ±0.15 jitter.
        /// </summary>
        float Commit(UnitRef t)                            // how much an upright strike is called for
        {
            float s = 0.9f;
            if (IsTitan(t)) s += 0.3f;                       // the big meal
            // Giants skip the target-health terms.
            if (!t.Giant)
            {
                if (t.Health > 0.6f * t.MaxHealth) s += 0.15f;   // a full-sized target takes it
                else if (t.Health < 0.25f * t.MaxHealth) s -= 0.3f;   // can't afford a wasted strike
            }
            if (hp < 0.35f * maxHp) s += 0.3f;               // the berserker commitment
            if (CountIn(pos, 8 * S) >= 4) s -= 0.25f;         // a knot of them: keep all four on the ground
            if (Time.time - lastStruck < 1.2f) s -= 0.2f;    // struck just now
            return Mathf.Clamp(s + UnityEngine.Random.Range(-0.15f, 0.15f), 0.5f, 1.6f);
        }

        IEnumerator ArmArc(int side, Vector3 from, Vector3 via, Vector3 to, float seconds, float width, System.Action onHit)   // a forelimb swept across; the line burns TRAIL behind
        {
            bool hit = false; Vector3 last = handPos[side];  // the trail lags the limb, so it reads as motion
            // onHit fires once, on the first frame at or past half the swing; the first frame
            // draws no claw line, because last equals the hand.
            for (float t = 0; t < seconds;)
            { t += Time.deltaTime; float n = Mathf.Clamp01(t / seconds);
              armAim[side] = n < 0.5f ? Vector3.Lerp(Rel(from), Rel(via), Fx.SS(0, 1, n * 2)) : Vector3.Lerp(Rel(via), Rel(to), Fx.Out((n - 0.5f) * 2));
              armW[side] = 1f; Claws(last, handPos[side], width * 0.7f); last = handPos[side];
              if (!hit && n >= 0.5f) { hit = true; onHit?.Invoke(); }
              yield return null; }
        }

        void Claws(Vector3 a, Vector3 b, float width)        // a three-line claw slash
        {
            Vector3 dir = b - a; if (dir.sqrMagnitude < 1e-4f) return;
            // n lies across both the swipe and the chest facing; when they are parallel it falls
            // back to world up.
            Vector3 n = Vector3.Cross(dir.normalized, chestFwd); if (n.sqrMagnitude < 1e-4f) n = Vector3.up;   // ≈ world up when the body's level
            n = n.normalized * (0.42f * S);
            for (int i = -1; i <= 1; i++) Fx.Line(a + n * i, b + n * i, width, Pal.A(Color.white, 0.75f), 0.2f, true);   // three claw lines side by side
        }

        void Arc(Vector3 c, float r, float a0, float sweep, float width)   // a heavy curved slash where the reach lands
        {
            // The arc is rotated about y only, so it lies flat, with a0 measured from world
            // forward.
            Vector3 p = c + Quaternion.Euler(0, a0, 0) * Vector3.forward * r;
            for (int i = 1; i <= 5; i++)
            { Vector3 q = c + Quaternion.Euler(0, a0 + sweep * i / 5f, 0) * Vector3.forward * r; Fx.Line(p, q, width, Pal.A(Color.white, 0.5f), 0.12f, true); p = q; }
        }

        void Rush(Vector3 v)   // a white dash streak while it's belly-low (occasional — the rushes happen a lot)
        {
            // Only about 60% of calls draw, and a zero velocity draws nothing.
            if (v.sqrMagnitude < 1e-6f || UnityEngine.Random.value > 0.6f) return;
            v = v.normalized;
            Vector3 p = midP + UnityEngine.Random.insideUnitSphere * (3.5f * S);
            Fx.Line(p, p - v * (5f * S * UnityEngine.Random.Range(0.6f, 1.3f)), 0.2f * S, Pal.A(Color.white, 0.5f), 0.12f, true);
        }

        // ---- landed hits --------------------------------------------------------------------------------------
        void ClawHit(int side, UnitRef main, float dmg, float c)   // every foe within reach of the hand takes the hit
        {
            // Here hp is the hand position and shadows the field hp, the monster's own health that
            // Commit reads.
            Vector3 hp = handPos[side];
            // pw = c^1.3 bends the commitment upward: c 0.5 gives about 0.41, c 1.25 about 1.34,
            // and c 1.6 about 1.84.
            float pw = Mathf.Pow(c, 1.3f);
            bool heavy = c >= 1.25f;                        // a settled swipe
            bool got = false;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i]; if (f.unit == null || f.Dead || mouthful.Contains(f)) continue;
                // Giants use a flat 5.5·S; others add 0.3 of their size to 3.4·S for titans or
                // 2.2·S otherwise.
                bool titan = IsTitan(f); float rr = (f.Giant ? 5.5f : titan ? 3.4f : 2.2f) * S + (f.Giant ? 0 : 0.3f * Hydra.SizeOf(f));
                if ((Aim(f) - hp).magnitude > rr) continue;
                got = true;
                Vector3 away = Foot(f) - pos; away.y = 0; away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
                Hurt(f, (!titan ? dmg : dmg * 1.5f) * pw, away * (8f + 6f * c) + Vector3.up * (5f + 4f * c));
                if (heavy && !titan) Crater.Track(f, Hydra.SizeOf(f));   // the settled blow lifts the kill into flying debris too
            }
            // Sound, sparks and shake play only when at least one foe was hit.
            if (!got) return;
            calls.Play(KaijuCue.Smack, hp, 0.28f, 0.85f);
            Fx3D.Sparks(hp, fwd, 8, 9f, Color.white, LePal.Keel, 0.05f);
            ScreenFx.Shake(0.25f + 0.4f * c, 0.15f);
            if (!heavy) return;
            Fx.Ring(hp, Fx.Rot(fwd, Vector3.up), 0.5f * S, 5f * S, 0.2f, Pal.A(Color.white, 0.7f), true, true);
            Fx.Star(hp, 3f * S, Color.white, 0.1f);
            ScreenFx.Hitstop(0.06f, 0.05f);
        }

        void BiteHit(float pow, UnitRef spare = null)
        {
            jawWant = 0; jaw = 0.1f;
            Vector3 m = Mouth() - headDir * (0.8f * S);     // across the front teeth
            Fx.Star(m, 2.4f * S, Color.white, 0.1f);
            Fx3D.Sparks(m, Vector3.up, 10, 8f, LePal.Tooth, LePal.Mouth, 0.06f);
            ScreenFx.Shake(0.6f * pow, 0.2f);
            sagFv -= 1.2f * S;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i]; if (f.unit == null || f.Dead || ReferenceEquals(f, spare)) continue;
                bool titan = IsTitan(f); float rr = (f.Giant ? 5.5f : 2.4f) * S + (f.Giant ? 0 : 0.3f * Hydra.SizeOf(f));
                if ((Aim(f) - m).magnitude > rr) continue;
                Vector3 away = Foot(f) - pos; away.y = 0; away = away.sqrMagnitude > 1e-4f ? away.normalized : fwd;
                // A titan with max health 10000 takes (320 + 300)·pow, pushed 6 outward with no
                // lift; other foes take 300·pow.
                Hurt(f, (titan ? 320f + 0.03f * f.MaxHealth : 300f) * pow, titan ? away * 6f : away * 10f + right * UnityEngine.Random.Range(-6f, 6f) + Vector3.up * 9f);   // heavier than the claws — and tossed aside
                if (!titan) Crater.Track(f, Hydra.SizeOf(f));
            }
        }

        void TailFall(Vector3 dir)      // the tail's outer part came down across the path — crack marks at its joints, dust down the line
        {
            // Joints 3, 6, 9 and so on; the crack shrinks 0.1·S per index, 3.9·S at joint 3.
            for (int i = 3; i < TailN; i += 3)
            { Vector3 c = OnGround(tailPts[i]); Fx.GroundCrack(c, Vector3.up, (4.2f - 0.1f * i) * S, false); Fx3D.DustPuff(c + Vector3.up * 0.4f, 3f * S); Fx3D.Pebbles(c + Vector3.up * 0.2f, Vector3.up, 5, 9f, S); }
            SlamFx(OnGround(tailPts[13]), dir);
        }

        void Parried(int side, UnitRef t)   // the strike was met head-on
        {
            Vector3 hp = handPos[side];
            BidPose(t, pos, true, hp, 0.3f);                     // squared up to it, forelimb already coming down
            Fx.Clash(hp, -fwd, false);
            Fx3D.Sparks(hp, -fwd + Vector3.up, 10, 10f, Color.white, LePal.Keel, 0.05f);
            ScreenFx.Shake(0.4f, 0.1f);
            // The twist reverses and keeps 30% of its size.
            twist *= -0.3f;                      // the twist swings back, damped
        }

        bool TailSweeps(UnitRef o, Vector3 tdir, float sweptDeg)   // any foe within the swung segment (checked over the swing, so fine for ONE sweep)
        {
            Vector3 away = Foot(o) - pos; away.y = 0;
            // A foe right under the body always counts as swept.
            if (away.sqrMagnitude < 1e-4f) return true;
            if (away.magnitude - (o.Giant ? 3.5f * S : 0.4f * Hydra.SizeOf(o)) > 12.6f * S) return false;
            if (Mathf.Abs(Aim(o).y - (groundY + 2f * S)) > (o.Giant ? 14 : 6) * S) return false;
            // Angle is unsigned, so the band reaches sweptDeg + 10° to both sides of tdir.
            return Vector3.Angle(away, tdir) < sweptDeg + 10f;
        }

        // ---- the roll: curl up, spin, let the path carry it; land, and uncurl ---------------------------------
        IEnumerator Tumble(Vector3 dir, float dist, float height, float seconds)
        {
            fly = 1; ball = 0.5f; float moved = 0;
            IEnumerator e = Over(seconds, (q, h) =>                    // the curl, carried along the path
            {
                // The carry eases out over the path, so the whole dist is covered however many
                // frames it takes; the ball spins by the ground it rolls over.
                float st = dist * Fx.Out(q) - moved; moved += st;
                spin += st / (BallR * S) * Mathf.Rad2Deg;
                MoveBy(dir * st, false);
                air = Mathf.Lerp(air, height, 0.3f * 2.4f * Time.deltaTime);   // settle at the requested height
                chestP = Vector3.Lerp(chestP, pos, 0.5f);
                // The slerp factor is frame-rate independent: at 60 fps it is about 0.81 per
                // frame.
                TurnTo(pos + Vector3.Slerp(fwd, dir, 1f - Mathf.Exp(-2f * 50f * Time.deltaTime)) * (10f * S), 360f, Time.deltaTime);
                if (VfxKit.Every(GetInstanceID() * 8 + 1, 0.05f))
                { Fx.Ring(OnGround(pos), Fx.Rot(dir, Vector3.up), 1.6f * S, 5f * S, 0.2f, Pal.A(Color.white, 0.4f), true, true); Fx3D.DustPuff(OnGround(pos) + Vector3.up * 0.3f, 2.6f * S); }
            });
            while (e.MoveNext()) yield return null;
            spin = 0; air = 0; fly = 0; ball = 0;
            // k 2.4 always gives the Block ground hit and a shake of about 1.94.
            Thud(pos, 2.4f); sagFv -= 3 * S; sagRv -= 3 * S;         // hitting the ground
        }

        IEnumerator Uncurl(float seconds)
        {
            // s1 rounds the spin to the nearest whole turn, so the body uncurls upright; 1000°
            // settles at 1080°, not 0°.
            float s0 = spin, s1 = Mathf.Round(s0 / 360) * 360, a0 = air, b0 = ball;
            IEnumerator e = Over(seconds, (q, h) => { spin = Mathf.Lerp(s0, s1, Fx.Out(q)); air = Mathf.Lerp(a0, 0, Fx.SS(0f, 0.4f, q)); ball = Mathf.Lerp(b0, 0, Fx.SS(0.3f, 1f, q)); });
            while (e.MoveNext()) yield return null;
            spin = 0; ball = 0; fly = 0; air = 0;
            // Clearing set makes all four legs re-plant under the new attitude.
            for (int i = 0; i < 4; i++) legs[i].set = false;         // re-plant all four under the new attitude
            sagFv -= 1.8f * S; sagRv -= 1.8f * S;                    // settles back down
        }

        /// <summary>One bounce of the ball landing: a crack, two rings, pebbles, and dust and rubble off both flanks.</summary>
        void BallLand(Vector3 dir, float sp)
        {
            Vector3 o = OnGround(pos), side = Vector3.Cross(Vector3.up, dir);
            Fx.GroundCrack(o, Vector3.up, (3.2f + 1.4f * sp) * S, false);
            Fx.Ring(o + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 1.5f * S, (6f + 3f * sp) * S, 0.22f, Pal.A(Color.white, 0.5f), true, true);   // the bounce's up-and-out ring
            Fx.Ring(o + Vector3.up * 0.3f, Fx.Rot(Vector3.up, Vector3.forward), 0.8f * S, (10f + 4f * sp) * S, 0.4f, Pal.A(Color.white, 0.25f), true, true); // its expanding ground wake
            Fx3D.Pebbles(o + Vector3.up * 0.2f, (dir + Vector3.up).normalized, 10, 11f, S);
            for (int s = -1; s <= 1; s += 2)                                              // the flanks kick dust as the sides swing in
            { Fx3D.DustPuff(o + side * (s * 2.2f * S) + Vector3.up * 0.4f, 2.6f * S); HyRock.Launch(this, o + side * (s * 1.8f * S) + Vector3.up * 0.4f, side * (s * UnityEngine.Random.Range(4f, 8f)) + dir * 5 + Vector3.up * UnityEngine.Random.Range(6f, 10f), UnityEngine.Random.Range(0.35f, 0.8f) * S, 0); }
            Fx.Blast(o, 7f * S, 6f);
            ScreenFx.Shake(0.45f + 0.35f * sp, 0.16f);
        }

        /// <summary>The rolling ball's effects each frame: hops, shear wake, rim streaks, bow wave and ghost trail.</summary>
        void BallFx(Vector3 dir, float speed, float sp, float dtt)
        {
            Vector3 o = OnGround(pos), side = Vector3.Cross(Vector3.up, dir);
            // |sin(π·hop)| is zero at both ends of each hop, so the ball touches down exactly when
            // ballHop wraps past 1.
            ballHop += dtt / ballHopLen; air = Mathf.Abs(Mathf.Sin(ballHop * Mathf.PI)) * 1.1f * S;   // ground contact at each arc's end
            if (ballHop >= 1)
            { ballHop -= 1; ballHopLen = UnityEngine.Random.Range(0.38f, 0.58f); BallLand(dir, sp); }
            ballFxT -= dtt;
            if (ballFxT <= 0)
            {
                ballFxT = 0.04f;                                      // the shear wake: kicked up along BOTH sides
                // 36·S² is a 6·S jump; anything farther is drawn as no wake, and ballLast is still
                // updated so the next tick resumes from here.
                if ((ballLast - o).sqrMagnitude < 36f * S * S)        // teleport guard: no streak across a snatch or a re-aim
                    for (int s = -1; s <= 1; s += 2)
                        Fx.Line(ballLast + side * (s * 1.7f * S) + Vector3.up * 0.25f, o + side * (s * 1.7f * S) + Vector3.up * 0.25f, 0.45f * S, Pal.A(Color.white, 0.35f), 0.7f, true);
                ballLast = o;
                Fx3D.Pebbles(o - dir * (1.5f * S) + Vector3.up * 0.2f, (-dir * 0.5f + Vector3.up).normalized, 3, 9f, S);
                Fx3D.DustPuff(o - dir * (2f * S) + side * (UnityEngine.Random.Range(-1.6f, 1.6f) * S) + Vector3.up * 0.3f, 2.2f * S);
                for (int i = 0; i < 2; i++)   // the jagged rim, hugging the spinning sphere
                { float ang = spin + i * 180f + UnityEngine.Random.Range(-25f, 25f); Vector3 off = right * (UnityEngine.Random.Range(-1.3f, 1.3f) * S);
                  Vector3 q = midP + Quaternion.AngleAxis(ang, right) * Vector3.up * (BallR * 1.15f * S) + off;
                  Fx.Line(midP + Quaternion.AngleAxis(ang - 55f, right) * Vector3.up * (BallR * 1.28f * S) + off, q, 0.24f * S, Pal.A(Color.white, 0.6f), 0.08f, true); }
                for (int k = 0; k < 2; k++) { Vector3 p = midP + UnityEngine.Random.insideUnitSphere * (BallR * 1.2f * S); Fx.Line(p, p - dir * ((4f + 8f * sp) * S), 0.2f * S, Pal.A(Color.white, 0.5f), 0.1f, true); }
                ScreenFx.Shake(0.15f + 0.2f * sp, 0.08f);
            }
            ballBowT -= dtt;
            if (ballBowT <= 0)
            { ballBowT = Mathf.Lerp(0.2f, 0.09f, sp); Fx.Ring(midP + dir * (3.2f * S), Fx.Rot(dir, Vector3.up), 1.2f * S, (3.5f + 2f * sp) * S, 0.14f, Pal.A(Color.white, 0.35f), true, true); }  // bow-wave splits
            ballGhostT -= dtt;
            // The ghost trail appears only above speed 0.3, at most every 0.09 s.
            if (ballGhostT <= 0 && sp > 0.3f) { ballGhostT = 0.09f; Ghost(0.14f); }
        }
    }
}
