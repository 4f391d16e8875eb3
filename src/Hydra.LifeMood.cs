/*
 * Runs the hydra's damage, recovery and idle behaviour. PartHit decides whether a hit lands on one
 * of the three heads (0–2) or the torso (3), and TorsoHit applies torso damage and can ground the
 * creature. LifeTick regenerates health and emits ambient dust. Topple with Down, and Plummet, are
 * coroutines that knock it to the ground and hurt nearby foes. UpdateWound turns missing torso
 * health into a procedurally rebuilt flank wound and a count of visible scars. MoodTick drives the
 * heads' idle gazes and snaps, and starts the Dominion and Squabble displays; those displays claim
 * heads through their busy flag so other head logic leaves them alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Hydra : MonoBehaviour, IKaiju
    {
        /// <summary>
        /// Returns 0–2 for a head or 3 for the torso. A hit within 0.15 s of the last recorded part
        /// reuses that part, so one multi-frame attack sticks to one target. An attacker that is
        /// missing or more than 14 S away on the flat lands on a random living head about two times
        /// in three, and on the torso otherwise. A close attacker is matched against approximate
        /// part surfaces, using distance to a point minus a radius.
        /// </summary>
        int PartHit(UnitRef attacker)
        {
            // The torso is the default, and it also covers legs and tail, since hits nearest those
            // parts leave p at 3.
            int p = 3;
            if (Time.time - hitPartAt < 0.15f) p = hitPart;
            else if (attacker == null || attacker.unit == null || Flat(attacker.Center, pos) > 14f * S) { if (UnityEngine.Random.value > 0.34f) { int s = UnityEngine.Random.Range(0, 3); for (int i = 0; i < 3; i++) if (heads[(s + i) % 3].alive) { p = (s + i) % 3; break; } } }
            else
            {
                // The attacker's centre is measured against two torso points along bAxis, the
                // lower-leg points (segment 2 of each three-segment leg), every fourth tail point,
                // and then each living head and its neck point 10.
                Vector3 h = attacker.Center;
                // The torso is treated as two spheres of radius 1.25 S, centred 0.9 S and 3.1 S
                // along the body axis.
                float best = Mathf.Min((h - (hips + bAxis * 0.9f * S)).magnitude, (h - (hips + bAxis * 3.1f * S)).magnitude) - 1.25f * S;
                for (int i = 0; i < 2; i++) best = Mathf.Min(best, (h - legSeg[i * 3 + 2].position).magnitude - 0.6f * S);
                for (int i = 2; i < TailN; i += 4) best = Mathf.Min(best, (h - tailPts[i]).magnitude - tailRad[i]);
                for (int i = 0; i < 3; i++) if (heads[i].alive)
                {
                    // A head takes the hit only if its surface is nearer than every body part and
                    // every head checked before it.
                    float d = Mathf.Min((h - heads[i].pos).magnitude - 2.1f * S, (h - neckPts[i][10]).magnitude - 0.9f * S);
                    if (d < best) { best = d; p = i; }
                }
            }
            // This guard keeps p inside 0–3 even if hitPart held something out of range.
            if (p < 0 || p > 3) p = 3;
            // A head that died since it was cached or chosen passes the hit to the torso.
            if (p < 3 && !heads[p].alive) p = 3;
            return p;
        }
        /// <summary>
        /// Applies torso damage and a physical reaction. For example, 100 damage gives a downward
        /// sag impulse of clamp(0.5, 0.1, 0.8) = 0.5 S and a roll kick of 2.5 toward the side the
        /// hit came from.
        /// </summary>
        void TorsoHit(float dmg, Vector3 from)
        {
            // Regeneration in LifeTick waits 4 s from this timestamp.
            torsoHurtAt = Time.time;
            torsoHp = Mathf.Max(0f, torsoHp - dmg);
            sagVel -= Mathf.Clamp(dmg / 200f, 0.1f, 0.8f) * S;
            rollNow += (Vector3.Dot(from - pos, right) > 0f ? 1f : -1f) * Mathf.Clamp(dmg / 40f, 1f, 6f);
            // Grounding starts below 35% torso health and is lifted by LifeTick only at 60%, so
            // the state cannot flicker around a single threshold.
            if (!grounded && torsoHp < 0.35f * torsoMax)
            {
                grounded = true; Roar(0.8f);
                Vector3 c = hips + bAxis * (2.3f * S);
                Fx3D.Sparks(c, Vector3.up, 16, 9f, HyPal.Sinew, HyPal.SinewDark, 0.07f);
                for (int i = 0; i < 4; i++) Fx3D.Puff(c + UnityEngine.Random.insideUnitSphere * S, Vector3.up + UnityEngine.Random.insideUnitSphere, 0.6f * S, 1.8f * S, UnityEngine.Random.Range(0.5f, 0.9f), HyPal.Sinew, HyPal.SinewDark);
            }
        }

        // life
        void LifeTick(float dt)
        {
            // Per-frame recovery and environmental effects. Feeding (before feedUntil) triples
            // every regeneration rate.
            float t = Time.time;
            float rate = t < feedUntil ? 3f : 1f;
            // recent drains at 5% of total max health per second, so it falls to zero in at most
            // 20 s.
            recent = Mathf.Max(0f, recent - 0.05f * TotalMax() * dt);
            // After 4 s without torso damage, the torso heals 2.5% of max per second: about 40 s
            // from empty at normal rate, or about 13 s while feeding.
            if (torsoHp < torsoMax && t - torsoHurtAt > 4f) torsoHp = Mathf.Min(torsoMax, torsoHp + 0.025f * torsoMax * rate * dt);
            if (grounded && torsoHp >= 0.6f * torsoMax)
            {
                grounded = false; Fx.Star(chest, 3f * S, HyPal.Eye, 0.2f);
            }
            // Heads wait 5 s and heal only 0.6% of max per second, about 167 s from empty. Dead
            // heads never heal here.
            for (int i = 0; i < 3; i++) { var h = heads[i]; if (h.alive && h.hp < h.max && t - h.hurtAt > 5f) h.hp = Mathf.Min(h.max, h.hp + 0.006f * h.max * rate * dt); }

            // The chance of dt × 8 per frame gives roughly eight feeding sparkles a second,
            // whatever the frame rate.
            if (rate > 1f && UnityEngine.Random.value < dt * 8f) Fx3D.Puff(chest + UnityEngine.Random.insideUnitSphere * (2 * S), Vector3.up * 1.5f, 0.3f * S, 1.1f * S, 0.5f, HyPal.Bolt, HyPal.BoltDeep, true);

            // The ground effects below run at most once every 0.12 s rather than every frame.
            envT -= dt;
            if (envT > 0f) return;
            envT = 0.12f;
            // Strong wingbeats raise dust only within 7 S of the ground, and also push a blast
            // within 4 S.
            if (wF > 0.5f || flapBoost > 0.3f)
            {
                if (alt < 7 * S) { Fx3D.DustPuff(OnGround(pos + UnityEngine.Random.insideUnitSphere * 3.5f * S) + Vector3.up * 0.3f, 1.7f * S); if (alt < 4 * S) Fx.Blast(OnGround(pos), 5f * S, 2.5f); }
            }
            // The tail drags dust near its tip when the body is almost on the ground and moving
            // fast or turning faster than 50 degrees per second.
            if (alt < S && (bodySpeed > 3f * S || Mathf.Abs(yawVel) > 50f))
            {
                Vector3 g = OnGround(tailPts[TailN - 3]);
                Fx3D.DustPuff(g + Vector3.up * 0.2f, 1.1f * S); Fx.Blast(g, 2.2f * S, 3f);
            }
            // Below 70% torso health, dark puffs leave a random flank half of the time on each
            // 0.12 s tick.
            if (torsoHp < 0.7f * torsoMax && UnityEngine.Random.value < 0.5f)
                Fx3D.Puff(hips + bAxis * (2.3f * S) + bRight * ((UnityEngine.Random.value < 0.5f ? -1.2f : 1.2f) * S), Vector3.up * 0.8f, 0.3f * S, 1f * S, 0.8f,
                    new Color(0.30f, 0.12f, 0.14f), new Color(0.10f, 0.06f, 0.08f));
        }

        /// <summary>
        /// Knocks the creature down, away from the attacker. The flat direction from the attacker
        /// to the body is used, falling back to backwards when there is no attacker or it stands on
        /// the same spot.
        /// </summary>
        void Topple(UnitRef attacker)
        {
            // recent is reset here, together with the time of the fall.
            lastDown = Time.time; recent = 0f;

            Vector3 away = -fwd; if (attacker != null && attacker.unit != null) { Vector3 s = pos - attacker.Center; s.y = 0; if (s.sqrMagnitude > 1e-4f) away = s.normalized; }
            // Interrupt runs before the fall coroutine starts, so the fall begins from a cleared
            // action.
            Interrupt();
            StartCoroutine(Run(Down(away)));
        }

        /// <summary>
        /// Lasts 3.4 s. The body rolls 80 degrees onto the side facing away, hits the ground once,
        /// then slides about 10 S along away while ploughing foes. Beams stay locked and flight is
        /// cancelled throughout.
        /// </summary>
        IEnumerator Down(Vector3 away)
        {
            beamsLocked = true;
            downT = 3.4f;
            // The roll goes toward the away side: side is +1 when away points along right.
            float side = Vector3.Dot(away, right) >= 0f ? 1f : -1f;
            downSide = side;
            if (stance == Stance.Fly) { stance = Stance.Biped; lastFly = Time.time; }
            stanceSince = Time.time; altWant = 0f; altRate = 7f;
            Roar(0.9f);

            // At its starting speed of 10 S per second, easing down at 9 S per second², the slide
            // lasts about 1.1 s.
            float t = 0f, slide = 10f * S, puff = 0f; bool landed = false;
            // This set records every unit already struck, so neither the impact nor the slide
            // hurts a unit twice in one fall.
            var done = new HashSet<int>();
            while (downT > 0f)
            {
                float dt = Time.deltaTime; t += dt; downT -= dt;
                // The pose weight c ramps in over the first 0.5 s and eases out over the last 0.9
                // s of downT. For example, at t = 0.25 with 2 s left, c = 0.5 × 1 = 0.5.
                float c = Mathf.Clamp01(t / 0.5f) * Fx.SS(0f, 1f, Mathf.Clamp01(downT / 0.9f));
                roll = -side * 80f * c; crouch = 2.2f * c; pitchAdd = -(wB * 30f + wF * 8f) * c; wingAct = 0.7f * c; wingSweep = -0.3f;
                stride = Vector3.zero;
                // Impact and sliding wait until the body is below 0.6 S altitude and at least 0.5
                // s into the fall.
                if (alt < 0.6f * S && t >= 0.5f)
                {
                    // The impact happens once, on the rolled side 2 S off centre. It hits
                    // everything within 5.5 S for 180 damage, thrown outward.
                    if (!landed)
                    {
                        landed = true;
                        Vector3 gp = Fx.Ground(OnGround(pos + right * (side * 2f * S)) + Vector3.up * 2f, 30f, out var gn);
                        Fx3D.DustBlast(gp, 3.4f * S); Fx.GroundCrack(gp, gn, 6.5f * S); Fx.Debris(gp, 18, 11f); Fx.Blast(gp, 9f * S, 11f);
                        Sfx.Play(Sfx.Thump, gp, 1f, 0.35f);
                        Sfx.GroundHit(gp);
                        ScreenFx.Impact(gp + Vector3.up * S, Element.Steel, 1.3f, true, HyPal.BoltCore);
                        ScreenFx.Shake(1.5f, 0.5f);
                        var flat = Gather(gp, 5.5f * S);
                        for (int i = 0; i < flat.Count; i++)
                        {
                            var fu = flat[i];
                            // A unit exactly at the impact point is thrown along away instead of
                            // along a zero vector.
                            Vector3 ff = fu.Center - gp; ff.y = 0f; Vector3 d = ff.sqrMagnitude > 1e-4f ? ff.normalized : away;
                            done.Add(fu.id); Hurt(fu, 180f, d * 13f + Vector3.up * 11f); Crater.Track(fu, SizeOf(fu));
                        }
                    }

                    slide = Mathf.MoveTowards(slide, 0f, 9f * S * dt);
                    if (slide > 0.2f)
                    {
                        Vector3 np = pos + away * (slide * dt);
                        // The body moves only while a spot 2 S further along away can be stood on.
                        // Otherwise the slide stops for good, and height is left to other code.
                        if (CanStand(np + away * 2f * S)) pos = new Vector3(np.x, pos.y, np.z); else slide = 0f;
                        // Dust and shake repeat every 0.05 s while sliding.
                        puff -= dt;
                        if (puff <= 0f)
                        {
                            puff = 0.05f;
                            Vector3 gp = OnGround(pos + UnityEngine.Random.insideUnitSphere * 3.5f * S);
                            Fx3D.DustPuff(gp + Vector3.up * 0.3f, 2f * S); Fx3D.Pebbles(gp + Vector3.up * 0.1f, away, 3, 7f, S);
                            Fx.Blast(pos, 5f * S, 5f); ScreenFx.Shake(0.3f, 0.1f);
                        }
                        Vector3 cp = pos + away * (2f * S);
                        // The leading edge, 2 S ahead, strikes each foe within 4.5 S once for 150
                        // damage.
                        for (int i = 0; i < foes.Count; i++) { var fu = foes[i]; if (fu.unit == null || done.Contains(fu.id) || Flat(fu.Center, cp) > 4.5f * S) continue; done.Add(fu.id); Hurt(fu, 150f, away * 13f + Vector3.up * 9f); Crater.Track(fu, SizeOf(fu)); }
                    }
                }
                yield return null;
            }
            // Leaves a slight crouch and then holds for 0.5 s before the coroutine ends.
            downT = 0f; roll = 0f; crouch = 0.8f; Roar(0.8f);
            var w = Wait(0.5f);
            while (w.MoveNext()) yield return null;
        }

        /// <summary>
        /// Drops a flying creature: it wobbles down for at most 4 s, then lands into a biped crash
        /// that hurts everything within 6 S for 200 damage.
        /// </summary>
        IEnumerator Plummet()
        {
            lastFly = Time.time; Roar(0.8f);
            altWant = 0f; altRate = 3.2f;
            float t = 0;
            // The 4 s cap ends the descent even if altitude never falls under 0.6 S.
            while (alt > 0.6f * S && t < 4f) { t += Time.deltaTime; roll = Mathf.Sin(t * 5f) * 18f; pitchAdd = -12f; flapBoost = 1f; flapRate = 12f; yield return null; }
            stance = Stance.Biped; stanceSince = Time.time; roll = 0f; flapBoost = 0f; pitchAdd = 0f;
            Vector3 nn; Vector3 g = Fx.Ground(OnGround(pos) + Vector3.up * 2f, 30f, out nn);
            Fx3D.DustBlast(g, 3.5f * S);
            Fx.GroundCrack(g, nn, 6f * S);
            Fx.Debris(g, 16, 11f);
            Fx.Blast(g, 8f * S, 11f);
            Sfx.Play(Sfx.Thump, g, 1f, 0.38f);
            Sfx.GroundHit(g);
            ScreenFx.Shake(1.2f, 0.5f);
            var fall = Gather(g, 6f * S);
            for (int i = 0; i < fall.Count; i++)
            {
                var fu = fall[i]; Vector3 ff = fu.Center - g; ff.y = 0f;
                // A unit at the centre of the crash is thrown forward.
                Vector3 d = ff.sqrMagnitude > 1e-4f ? ff.normalized : fwd;
                Hurt(fu, 200f, d * 14f + Vector3.up * 12f); Crater.Track(fu, SizeOf(fu));
            }
            // A strong downward sag kick and a deep crouch sell the landing before the 0.9 s hold.
            sagVel -= 3f * S;
            crouch = 1.4f;
            var w = Wait(0.9f);
            while (w.MoveNext()) yield return null;
        }

        // body
        static Vector3 TorsoSurf(float z, float a, float off)
        {
            // Finds a point on the lofted torso. z is clamped into the TZ stations, then the
            // segment s with TZ[s] ≤ z ≤ TZ[s+1] is found (this assumes TZ ascends), and its three
            // radii are interpolated before LP places the point at angle a.
            z = Mathf.Clamp(z, TZ[0], TZ[TZ.Length - 1]);
            int s = 0;
            while (s < TZ.Length - 2 && z > TZ[s + 1]) s++;
            float u = Mathf.InverseLerp(TZ[s], TZ[s + 1], z);
            Vector3 v = LP(z, Mathf.Lerp(TRX[s], TRX[s + 1], u), Mathf.Lerp(TUP[s], TUP[s + 1], u), Mathf.Lerp(TDN[s], TDN[s + 1], u), a);
            Vector3 n = new Vector3(v.x, v.y, 0f);
            // off pushes the point outward along the radial normal. A point on the axis has no
            // such direction and is returned unmoved.
            if (n.sqrMagnitude > 1e-8f) v += n.normalized * off;
            return v;
        }

        /// <summary>
        /// Creates the hidden dynamic wound mesh and the scar decals. Each scar sits 0.03 above the
        /// torso, faces out along the radial normal, is spun by its tilt, and grows 0.12 per index,
        /// so scars shown later are larger.
        /// </summary>
        void BuildWound()
        {
            woundMb = new MB();
            woundMesh = new Mesh { name = "tae_hy_wound", hideFlags = HideFlags.HideAndDontSave }; woundMesh.MarkDynamic();
            woundT = Part("wound", woundMesh, torsoT, true); woundT.gameObject.SetActive(false);

            float[] sz = { 0.2f, 0f, 4.2f, 4.3f, 1.0f, 2.2f, 3.2f, 1.7f };
            float[] sa = { 0.3f, 2.8f, 0.4f, 2.7f, 1.2f, 1.9f, 1.1f, 1.55f };
            float[] tilt = { 20f, -35f, 60f, -15f, 40f, -55f, 10f, 75f };
            Mesh gm = GashMesh();
            // The eight-entry position tables cap scarT at eight entries.
            for (int i = 0; i < scarT.Length; i++)
            {
                Transform s = Part("scar", gm, torsoT, true);
                Vector3 n = TorsoSurf(sz[i], sa[i], 0.03f); Vector3 rn = new Vector3(n.x, n.y, 0).normalized;
                s.localPosition = n;
                s.localRotation = Quaternion.LookRotation(Quaternion.AngleAxis(tilt[i], rn) * Vector3.forward, rn);
                s.localScale = Vector3.one * (0.9f + 0.12f * i);
                s.gameObject.SetActive(false); scarT[i] = s;
            }
        }

        /// <summary>
        /// Maps wound-local coordinates onto one flank. uu runs lengthwise around z = 2.3, scaled
        /// by wLz, and vv runs around the body, scaled by wLa. The left side mirrors the angle as π
        /// − a.
        /// </summary>
        Vector3 WQ(float side, float uu, float vv, float off)
        {
            float a = -0.1f + wLa * vv;
            return TorsoSurf(2.3f + wLz * uu, side > 0 ? a : Mathf.PI - a, off);
        }
        /// <summary>
        /// Polar form of WQ. The radius is modulated by two sines so the rim is irregular, varying
        /// by up to about ±20%.
        /// </summary>
        Vector3 WP(float side, float rho, float th, float off)
        {
            float r = rho * (1f + 0.13f * Mathf.Sin(5 * th + 1.3f) + 0.07f * Mathf.Sin(9 * th + 0.4f));
            return WQ(side, r * Mathf.Cos(th), r * Mathf.Sin(th), off);
        }
        /// <summary>
        /// Rebuilds both flank wounds from scratch. size sets the extent, and heal (0–1) grows the
        /// tissue, lengthens the teeth, closes sinew over the hole and finally shrinks the wound.
        /// Layers sit at offsets from 0.02 to 0.06 so that each draws over the last.
        /// </summary>
        void RebuildWound(float size, float heal)
        {
            MB m = woundMb; m.Clear();
            float clo = 1f - Fx.SS(0.8f, 1f, heal);
            // At size 1 and heal 0 the wound spans wLz = 1.5 and wLa = 0.86. clo shrinks both
            // toward zero as heal goes from 0.8 to 1.
            wLz = (0.06f + 1.44f * size) * clo; wLa = (0.05f + 0.81f * size) * clo;
            // nar sets how far the teeth reach: 0.22 just after injury, 1 by heal 0.35. Tissue
            // blobs appear from heal 0.2 to 0.55, and sinew closes in from 0.5 to 0.85.
            float nar = Mathf.Lerp(0.22f, 1f, Fx.SS(0f, 0.35f, heal));
            float tee = Fx.SS(0.2f, 0.55f, heal), sin = Fx.SS(0.5f, 0.85f, heal);
            Color hole = new Color(0.07f, 0.02f, 0.04f);
            Color[] bc = { HyPal.Organ, new Color(0.56f, 0.2f, 0.3f), MB.Mul(HyPal.Organ, 0.8f) };
            float[] rz = { -0.35f, 0.3f, 0.12f }, ra = { 0.1f, -0.28f, 0.38f };
            for (int s = 0; s < 2; s++)
            {
                float side = s == 0 ? -1f : 1f; Vector3 c0 = WP(side, 0f, 0f, 0.02f);
                // The dark 18-segment fan is the open hole, shaded from a black centre to a
                // sinew-coloured rim at radius 0.95.
                for (int s2 = 0; s2 < 18; s2++) { int c = m.V(c0, hole), v1 = m.V(WP(side, 0.95f, s2 * 2f * Mathf.PI / 18, 0.02f), HyPal.SinewDark), v2 = m.V(WP(side, 0.95f, (s2 + 1) * 2f * Mathf.PI / 18, 0.02f), HyPal.SinewDark); m.Tri(c, v1, v2); }
                // Three small seven-sided tissue blobs at fixed spots, with radius 0.36 × tee.
                if (tee > 0.01f) for (int t = 0; t < 3; t++) { float tr = 0.36f * tee; Vector3 tc = WQ(side, rz[t], ra[t], 0.03f); for (int s2 = 0; s2 < 7; s2++) { float ta = s2 * 2f * Mathf.PI / 7 + t, tb = (s2 + 1) * 2f * Mathf.PI / 7 + t; int c = m.V(tc, bc[t]), v1 = m.V(WQ(side, rz[t] + tr * Mathf.Cos(ta), ra[t] + tr * Mathf.Sin(ta), 0.028f), MB.Mul(bc[t], 0.7f)), v2 = m.V(WQ(side, rz[t] + tr * Mathf.Cos(tb), ra[t] + tr * Mathf.Sin(tb), 0.028f), MB.Mul(bc[t], 0.7f)); m.Tri(c, v1, v2); } }
                float half = Mathf.Min(0.12f, 0.07f / Mathf.Max(0.05f, wLz)); // apparent tooth width, capped on small wounds
                // Five teeth at uu −0.7 to 0.7 follow the elliptical edge hh = 0.92√(1 − uu²), so
                // hh = 0.66 at the ends and 0.92 in the middle. Each reaches from hh toward hh −
                // 2·hh·nar in four bands of alternating bone colour.
                for (int k = 0; k < 5; k++) { float uu = -0.7f + k * 0.35f, hh = Mathf.Sqrt(Mathf.Max(0f, 1f - uu * uu)) * 0.92f, hi = hh - 2f * hh * nar; for (int j = 0; j < 4; j++) { float va = Mathf.Lerp(hh, hi, j / 4f), vb = Mathf.Lerp(hh, hi, (j + 1) / 4f); Color ct = j % 2 == 0 ? HyPal.Bone : HyPal.BoneDark; m.QuadF(WQ(side, uu - half, va, 0.04f), WQ(side, uu + half, va, 0.04f), WQ(side, uu + half, vb, 0.04f), WQ(side, uu - half, vb, 0.04f), ct, ct); } }
                // The sinew ring's inner radius 1 − sin shrinks to zero, covering the hole as
                // healing nears completion.
                if (sin > 0.01f) { float ii = 1f - sin; for (int i = 0; i < 18; i++) { float ta = i * 2f * Mathf.PI / 18, tb = (i + 1) * 2f * Mathf.PI / 18; Color cs = (i % 2 == 0) ? HyPal.Sinew : HyPal.SinewDark; m.QuadF(WP(side, 1f, ta, 0.05f), WP(side, 1f, tb, 0.05f), WP(side, ii, tb, 0.05f), WP(side, ii, ta, 0.05f), cs, MB.Mul(cs, 1.2f)); } }
                // The outer rim ring from radius 0.9 to 1.1 is always drawn.
                for (int i = 0; i < 18; i++) { float ta = i * 2f * Mathf.PI / 18, tb = (i + 1) * 2f * Mathf.PI / 18; m.QuadF(WP(side, 1.1f, ta, 0.06f), WP(side, 1.1f, tb, 0.06f), WP(side, 0.9f, tb, 0.06f), WP(side, 0.9f, ta, 0.06f), MB.Mul(HyPal.ScaleDark, 0.6f), HyPal.SinewDark); }
            }
            // Lighting is rebuilt after each mesh change.
            m.Apply(woundMesh); woundT.GetComponent<KaijuLighting>().Rebuild();
        }
        /// <summary>
        /// Called regularly to show the wound and scars for current health. The mesh is rebuilt
        /// only when the quantised state changes.
        /// </summary>
        void UpdateWound()
        {
            if (woundMesh == null || woundT == null) return;
            // size is the missing fraction of torso health, 0 when intact.
            float size = torsoMax > 0 ? 1f - Mathf.Clamp01(torsoHp / torsoMax) : 0f;
            // woundPeak remembers the worst damage since the torso was last almost fully healed.
            // As health returns, the wound heals toward that peak instead of simply shrinking.
            if (size < 0.004f) woundPeak = 0f; else if (size > woundPeak) woundPeak = size;
            bool show = woundPeak >= 0.004f;
            if (woundT.gameObject.activeSelf != show) woundT.gameObject.SetActive(show);
            if (show)
            {
                // For example, a peak of 0.5 with current size 0.2 gives heal 0.6.
                float heal = Mathf.Clamp01(1f - size / woundPeak);
                // heal and peak are both quantised to 1/80. Heal stays at most 80, below 1000, so
                // the key is unique: heal 0.6 and peak 0.5 give 48 + 40000 = 40048.
                int k = Mathf.RoundToInt(heal * 80f) + 1000 * Mathf.RoundToInt(woundPeak * 80f);
                if (k != woundKey) { woundKey = k; RebuildWound(woundPeak, heal); }
            }
            // Scars weigh overall health three times as much as torso damage. With eight scars,
            // frac 0.6 shows round(0.4 × 9) = 4 of them. A dead or dying creature shows every
            // scar.
            float frac = 0.75f * HealthFrac() + 0.25f * (1f - size);
            int n = (dead || dying) ? scarT.Length : Mathf.Clamp(Mathf.RoundToInt((1f - frac) * (scarT.Length + 1)), 0, scarT.Length);
            for (int i = 0; i < scarT.Length; i++) if (scarT[i] != null) { bool on = i < n; if (scarT[i].gameObject.activeSelf != on) scarT[i].gameObject.SetActive(on); }
        }

        /// <summary>
        /// Resets each head's mood offset and look and jaw flags. MoodTick calls it every frame
        /// before setting them again.
        /// </summary>
        void MoodClear()
        {
            for (int i = 0; i < 3; i++)
            {
                moodOff[i] = Vector3.zero; moodLookOn[i] = false; moodJawOn[i] = false;
            }
        }

        /// <summary>
        /// What the heads do of their own accord while he is free: gaze and cackle at a giant that
        /// fell near him, lord it over a giant in view, bicker among themselves when nothing is
        /// close, and take turns peering at the nearest foe and snapping at it, spitting sparks.
        /// </summary>
        void MoodTick(float dt)
        {
            // Fallen giants are checked first, so a victory that starts this frame already affects
            // the heads below.
            float now = Time.time;
            WatchFallenH(now);
            MoodClear();
            UnitRef big = null;
            // Only giants whose foot lies within 70 S on the flat count, and the nearest one is
            // chosen.
            float bd = 70f * S;
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef f = foes[i];
                if (f == null || f.unit == null || f.Dead || !f.Giant) continue;
                float d = Flat(Behemoth.Foot(f), pos);
                if (d < bd) { bd = d; big = f; }
            }
            // The displays claim the heads themselves, so the body goes on moving under them.
            if (big != null && now >= nextDominionAt)
            {
                // Dominion and Squabble each return early, leaving the mood cleared for this
                // frame. Dominion takes priority when both are due.
                nextDominionAt = now + UnityEngine.Random.Range(18f, 28f);
                StartCoroutine(Dominion(big, Behemoth.Aim(big)));
                return;
            }
            // Squabbling needs no unit within 30 S and recurs every 20–35 s.
            if (now >= nextSquabbleAt && Nearest(pos, 30f * S) == null)
            {
                nextSquabbleAt = now + UnityEngine.Random.Range(20f, 35f);
                StartCoroutine(Squabble());
                return;
            }
            // Every 3–7 s one head peers for 1.2–2.2 s at the nearest unit within 40 S, or at a
            // random point about 12 S ahead.
            if (now >= nextPeerAt)
            {
                nextPeerAt = now + UnityEngine.Random.Range(3f, 7f);
                peerUntil = now + UnityEngine.Random.Range(1.2f, 2.2f);
                UnitRef n = Nearest(pos, 40f * S);
                curious = n != null ? n.Center : pos + fwd * (12f * S) + right * (UnityEngine.Random.Range(-8f, 8f) * S);
                curiousUntil = peerUntil;
            }
            // A 0.3 s jaw snap recurs every 2.5–6 s.
            if (now >= nextSnapAt)
            {
                nextSnapAt = now + UnityEngine.Random.Range(2.5f, 6f);
                snapUntil = now + 0.3f;
            }
            // The head that peers and the one that snaps follow from when each began.
            int peer = Mathf.Abs((int)(peerUntil * 10f)) % 3, snap = Mathf.Abs((int)(nextSnapAt * 10f)) % 3;
            // Dead, busy or solo heads are skipped. A victory gaze overrides peering, and cackling
            // overrides the snap.
            for (int i = 0; i < 3; i++)
            {
                HyHead h = heads[i];
                if (!h.alive || h.busy || h.solo) continue;
                if (now < victoryUntilH)
                {
                    moodLook[i] = victoryAtH; moodLookOn[i] = true;
                    moodOff[i] = Vector3.up * (1.5f * S);
                }
                else if (now < curiousUntil && i == peer)
                {
                    Vector3 to = curious - h.basePos;
                    moodLook[i] = curious; moodLookOn[i] = true;
                    moodOff[i] = (to.sqrMagnitude > 1e-4f ? to.normalized : fwd) * (1.5f * S);
                }
                if (now < cackleUntil)
                {
                    moodJawOn[i] = true;
                    // Cackling heads chatter out of phase, offset by 1.3 rad per head.
                    moodJaw[i] = 0.35f + 0.45f * Mathf.Abs(Mathf.Sin(now * 16f + i * 1.3f));
                    moodOff[i] += Vector3.up * (Mathf.Sin(now * 12f + i) * 0.4f * S);
                }
                else if (now < snapUntil && i == snap)
                {
                    Vector3 to = focus - h.basePos;
                    moodJawOn[i] = true;
                    // The jaw follows half a sine over the 0.3 s window, 0 → 1 → 0.
                    moodJaw[i] = Mathf.Sin((snapUntil - now) / 0.3f * Mathf.PI);
                    moodOff[i] += (to.sqrMagnitude > 1e-4f ? to.normalized : fwd) * (1.2f * S);
                    // The chance of dt × 20 per frame gives about 20 spark forks a second during a
                    // snap.
                    if (UnityEngine.Random.value < dt * 20f)
                        Fork(Mouth(h), Mouth(h) + h.dir * (3f * S) + UnityEngine.Random.insideUnitSphere * S, 0.05f * S);
                }
            }
        }

        /// <summary>
        /// Extends the cackle to at least 1.4 s from now without cutting a longer one short.
        /// </summary>
        internal void Gloat() => cackleUntil = Mathf.Max(cackleUntil, Time.time + 1.4f);

        /// <summary>
        /// Every 0.3 s, records the foot position of each living, active giant foe. A recorded
        /// giant that is gone, dead or inactive is dropped, and if it fell within 60 S the heads
        /// gaze at its last position for 6 s and cackle for 2 s.
        /// </summary>
        void WatchFallenH(float now)
        {
            if (now < giantCheckH) return;
            giantCheckH = now + 0.3f;
            for (int i = 0; i < foes.Count; i++) { var g = foes[i]; if (g != null && g.unit != null && !g.Dead && g.Giant && KaijuScore.Active(g)) giantsSeenH[g] = Behemoth.Foot(g); }
            fallenH.Clear();
            // The fallen list is collected first, because removing entries from the dictionary
            // during the foreach would break the enumeration.
            foreach (var kv in giantsSeenH) if (kv.Key == null || kv.Key.unit == null || kv.Key.Dead || !KaijuScore.Active(kv.Key)) fallenH.Add(kv.Key);
            for (int i = 0; i < fallenH.Count; i++)
            {
                Vector3 f = giantsSeenH[fallenH[i]]; giantsSeenH.Remove(fallenH[i]);
                if (Flat(f, pos) < 60f * S) { victoryAtH = f; victoryUntilH = now + 6f; cackleUntil = now + 2f; }
            }
        }

        /// <summary>
        /// A 2.6 s threat display. The free heads rise high over the back, fanned out with the
        /// centre head highest, and roar at the target while the body turns toward it at 90 degrees
        /// per second.
        /// </summary>
        IEnumerator Dominion(UnitRef t, Vector3 at)
        {
            var mine = new bool[3];
            // Heads claimed here are marked busy. Only claimed heads are released at the end, so
            // heads owned by other code are left alone.
            for (int i = 0; i < 3; i++) { mine[i] = heads[i].alive && !heads[i].busy && !heads[i].solo; if (mine[i]) heads[i].busy = true; }
            float tt = 0f, D = 2.6f; bool shook = false;
            try
            {
                while (tt < D)
                {
                    float dt = Time.deltaTime; tt += dt;
                    // The target is followed while it exists. Otherwise the last aim point stays
                    // in use.
                    if (t != null && t.unit != null) at = Behemoth.Aim(t);
                    Vector3 to = at - pos; to.y = 0f;
                    if (to.sqrMagnitude > 1f) yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 90f * dt);
                    // k fades in over 0.5 s and out over the last 0.5 s. It scales the pitch, the
                    // wings and how high the heads rise.
                    float k = Fx.SS(0f, 0.5f, tt) * (1f - Fx.SS(D - 0.5f, D, tt));
                    pitchAdd = (stance == Stance.Fly ? 10f : 16f) * k;
                    wingAct = k; wingSweep = Mathf.Lerp(-0.4f, 0.25f, k);
                    flapBoost = stance == Stance.Fly ? 0.6f : 0f;
                    for (int i = 0; i < 3; i++)
                    {
                        if (!mine[i]) continue;
                        var h = heads[i];
                        // A claimed head that dies is released immediately and dropped from the
                        // display.
                        if (!h.alive) { mine[i] = false; h.busy = false; continue; }
                        // sd is −1, 0 or 1, which spreads the heads 2.4 S apart sideways.
                        float sd = i - 1;
                        h.aim = h.basePos + dorsal * ((i == 1 ? 4.6f : 3.8f) * S * k + 1.5f * S) + bRight * (sd * 2.4f * S) + fwd * (1.6f * S);
                        h.look = at + Vector3.up * S;
                        h.jawWant = tt > 0.45f && tt < D - 0.4f ? 0.7f + 0.15f * Mathf.Sin(tt * 18f + i) : 0.1f;
                    }
                    // The open-jawed middle phase runs from 0.45 s until 0.4 s before the end. The
                    // cue, shake, ground ring and music moment fire once at its start.
                    if (tt > 0.45f && tt < D - 0.4f)
                    {
                        if (!shook)
                        {
                            shook = true; intimidateAt = Time.time;
                            Sfx.Cue(KaijuCue.GhidorahIntimidate, chest, 1f);
                            ScreenFx.Shake(0.7f, 1f);
                            if (alt < S) Fx.Ring(OnGround(pos) + Vector3.up * 0.3f, Fx.Rot(Vector3.up, fwd), 2f * S, 16f * S, 1f, Pal.A(new Color(0.75f, 0.68f, 0.55f), 0.4f * Titans.Smoke), false, true);
                            KaijuMusic.Moment(u, false);
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            // Each claimed head sparks about 14 times a second. Three times in
                            // ten, an arc also jumps to the next head, if that head is claimed
                            // too.
                            if (!mine[i] || UnityEngine.Random.value > dt * 14f) continue;
                            Vector3 mo = Mouth(heads[i]);
                            Glyphs.Bolt(mo, mo + UnityEngine.Random.insideUnitSphere * S, 0.04f * S, HyPal.Bolt, HyPal.BoltCore, 0.7f, 1, 0.07f);
                            int n = (i + 1) % 3;
                            if (mine[n] && UnityEngine.Random.value < 0.3f) Glyphs.Bolt(mo, Mouth(heads[n]), 0.05f * S, HyPal.Bolt, HyPal.BoltCore, 0.8f, 2, 0.08f);
                        }
                    }
                    yield return null;
                }
            }
            finally
            {
                // The finally block frees the heads and closes their jaws when the loop ends or
                // the iterator is disposed.
                for (int i = 0; i < 3; i++) if (mine[i]) { heads[i].busy = false; heads[i].jawWant = 0f; }
            }
        }

        /// <summary>
        /// A 2.2 s quarrel. The left and right heads snap at each other, then pull apart from 1.2
        /// s, while the centre head scolds first one and then the other with small bolts.
        /// </summary>
        IEnumerator Squabble()
        {
            var mine = new bool[3];
            for (int i = 0; i < 3; i++) { mine[i] = heads[i].alive && !heads[i].busy && !heads[i].solo; if (mine[i]) heads[i].busy = true; }
            // Squabbling needs all three heads. A partial claim is released before giving up.
            if (!mine[0] || !mine[1] || !mine[2])
            {
                for (int i = 0; i < 3; i++) if (mine[i]) heads[i].busy = false;
                yield break;
            }
            float tt = 0f, D = 2.2f;
            try
            {
                while (tt < D)
                {
                    float dt = Time.deltaTime; tt += dt;
                    HyHead l = heads[0], c = heads[1], r = heads[2];
                    Vector3 mid = (l.basePos + r.basePos) * 0.5f + dorsal * (3f * S) + fwd * (2.2f * S);
                    float open = Mathf.Clamp01(tt / 1.2f);
                    // The two side heads snap out of phase, offset by 1.6 rad.
                    float snapL = Mathf.Abs(Mathf.Sin(tt * 9f)), snapR = Mathf.Abs(Mathf.Sin(tt * 9f + 1.6f));
                    // part grows from 0 to 1 between 1.2 s and 1.6 s. It widens the gap between
                    // the side heads from 0.9 S to 2.5 S and fades their snapping.
                    float part = Fx.SS(1.2f, 1.6f, tt);
                    l.aim = mid - bRight * ((0.9f + 1.6f * part) * S) + Vector3.up * (0.2f * S) + bRight * (0.5f * S * snapL * (1f - part));
                    r.aim = mid + bRight * ((0.9f + 1.6f * part) * S) + Vector3.up * (0.2f * S) - bRight * (0.5f * S * snapR * (1f - part));
                    l.look = r.pos; r.look = l.pos;
                    l.jawWant = (1f - part) * (0.2f + 0.6f * snapL) * open;
                    r.jawWant = (1f - part) * (0.2f + 0.6f * snapR) * open;
                    // Scolding rises from 0.9 to 1.15 s and falls from 1.7 to 2 s. The target is
                    // the left head until 1.4 s and the right head after.
                    float scold = Fx.SS(0.9f, 1.15f, tt) * (1f - Fx.SS(1.7f, 2f, tt));
                    Vector3 target = tt < 1.4f ? l.pos : r.pos;
                    c.aim = Vector3.Lerp(c.basePos + dorsal * (4.5f * S) + fwd * (1.5f * S), Vector3.Lerp(mid, target, 0.4f) + Vector3.up * (0.8f * S), scold);
                    c.look = tt < 0.9f ? mid : target;
                    c.jawWant = scold > 0.5f ? 0.2f + 0.6f * Mathf.Abs(Mathf.Sin(tt * 14f)) : 0.05f;
                    // Bolts fire only at the height of the scold, about ten times a second.
                    if (scold > 0.8f && UnityEngine.Random.value < dt * 10f)
                    {
                        Glyphs.Bolt(Mouth(c), target, 0.04f * S, HyPal.Bolt, HyPal.BoltCore, 0.7f, 1, 0.07f);
                        Fx3D.Sparks(target, UnityEngine.Random.onUnitSphere, 4, 6f, HyPal.BoltCore, HyPal.Bolt, 0.04f);
                    }
                    yield return null;
                }
            }
            finally
            {
                for (int i = 0; i < 3; i++) if (mine[i]) { heads[i].busy = false; heads[i].jawWant = 0f; }
            }
        }

        /// <summary>
        /// Draws a spark arc between two points at 1.1 times the width. Arcs longer than 3 S get a
        /// second strand, and the jitter grows with length.
        /// </summary>
        void Fork(Vector3 a, Vector3 b, float width)
        {
            float L = (b - a).magnitude;
            Glyphs.Bolt(a, b, width * 1.1f, Pal.A(HyPal.Bolt, 0.85f), HyPal.BoltCore,
                L * 0.09f, L > 3f * S ? 2 : 1, UnityEngine.Random.Range(0.08f, 0.14f));
        }
    }
}
