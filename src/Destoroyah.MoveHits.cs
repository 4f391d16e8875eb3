using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    internal partial class Destoroyah
    {
        // The beam: an edge burn along a sweeping line, and pushing. Anything close gives ground.
        /// <summary>Whether a giant is up in the air.</summary>
        private static bool InAir(UnitRef o)
        {
            // Safe with null. Only a giant whose listed flier reports being aloft counts as in the
            // air.
            return o != null && o.Giant && ((o.phoenix != null && o.phoenix.Aloft) || (o.mothra != null && o.mothra.Aloft)
                || (o.hydra != null && o.hydra.Aloft) || (o.sgod != null && o.sgod.Aloft) || (o.orga != null && o.orga.Aloft));
        }
        /// <summary>
        /// h is added to each giant's contact time on every call, so it is the time that call
        /// covers.
        /// </summary>
        private void BeamForce(Vector3 m, Vector3 end, float width, float h, UnitRef dodging = null)
        {
            // Contact times start over once the beam has been off for half a second.
            if (Time.time - beamContactAt > 0.5f) beamContact.Clear();
            // Stamped on every call, so the half-second gap is measured from the last beam call.
            beamContactAt = Time.time;
            Vector3 dir = end - m;
            // A beam of zero length touches nothing and has no direction to push along.
            if (dir.sqrMagnitude < 0.0001f) return;
            Vector3 flatDir = Flat(dir);
            for (int i = 0; i < foes.Count; i++)
            {
                UnitRef o = foes[i];
                // The foe being dodged and the one being gripped are left alone.
                if (!Alive(o) || o == dodging || o == gripOn) continue;
                if (o.Giant)
                {
                    if (DistToSeg(Aim(o), m, end) > KaijuOps.Girth(o) + width + 1.5f * S) continue;
                    // A first contact starts from zero.
                    beamContact.TryGetValue(o.id, out float too);
                    too += h;
                    beamContact[o.id] = too;
                    if (InAir(o))
                    {
                        // A flier that stays in the line long enough is brought down, once as its contact time crosses the mark.
                        if (too > 0.3f && too - h <= 0.3f)
                        {
                            KaijuOps.Floor(o, flatDir, 16f);
                            KaijuOps.Cry(o, Aim(o), 1f);
                            Fx3D.Flash(Aim(o), DePal.Magenta, 30f * S, 5f, 0.2f);
                            Sfx.Cue(KaijuCue.GroundImpact, Aim(o), 0.6f);
                        }
                        continue;
                    }
                    // The same foe is shoved at most once per 0.22 s. Any other foe is shoved at
                    // once.
                    if (Time.time - lastBeamShove > 0.22f || beamShoveOn != o.id)
                    {
                        // Foes with bio are pushed less, 1.2*S against 3.2*S.
                        Shove.Send(o, flatDir, (o.bio != null ? 1.2f : 3.2f) * S, 0.25f);
                        // Only the target, or a foe held in the beam for over half a second,
                        // claims the rate limit. Others are shoved on every call.
                        if (o == target || too > 0.5f)
                        {
                            lastBeamShove = Time.time;
                            beamShoveOn = o.id;
                        }
                    }
                    // A grounded giant reels once as its contact time crosses the mark.
                    if (too > 0.6f && too - h <= 0.6f && o.bio == null) KaijuOps.Reel(o, flatDir);
                }
                else
                {
                    // A small unit in reach is hurt with odds of h*10 per call. h = 0.02 gives
                    // 20%, and h of 0.1 or more always hits.
                    if (DistToSeg(o.Center, m, end) < width + 3f * S && UnityEngine.Random.value < h * 10f)
                        Hurt(o, 0f, flatDir * 16f + Vector3.up * 7f);
                }
            }
        }

        /// <summary>Where the oxygen lands: a giant takes its share and a hit on the zone under the point,
        /// an ordinary unit is vaporised.</summary>
        private void OxyLands(UnitRef t, Vector3 at, float share, float points, float unitDmg, float dt)
        {
            if (Alive(t))
            {
                // Both amounts are scaled by dt, so they are rates per second.
                if (t.Giant) { Share(t, share * dt); Oxy(t, ZoneNear(t, at), points * dt); }
                else Vaporise(t, unitDmg);
            }
            // Ordinary units standing nearby are caught in it too.
            SmallIn(at, 2.5f * S * Mathf.Max(0.5f, Girth01), scratch, 12);
            // Each nearby unit has odds of dt*8 per call, about 13% at 60 frames a second.
            for (int i = 0; i < scratch.Count; i++) if (UnityEngine.Random.value < dt * 8f) Vaporise(scratch[i], unitDmg);
        }

        /// <summary>An ordinary unit the oxygen destroys outright: a puff of violet smoke and nothing.</summary>
        private void Vaporise(UnitRef o, float dmg)
        {
            if (!Alive(o)) return;
            // The centre is read before the hit, so the smoke sits where the unit stood even if it
            // is removed.
            Vector3 c = o.Center;
            Hurt(o, Dmg(dmg), Vector3.up * 2f);
            // The smoke appears only if this hit killed it.
            if (o.Dead || o.Health <= 0f)
            {
                Fx3D.Puff(c, Vector3.up * 2f, 0.4f, 1.8f, 0.9f, new Color(0.7f, 0.35f, 1f, 0.6f),
                    new Color(0.4f, 0.1f, 0.6f, 0f), true);
                for (int i = 0; i < 5; i++)
                    Chunks.Emit(ChunkKind.Spark, c + UnityEngine.Random.insideUnitSphere * 0.5f,
                        Vector3.up * UnityEngine.Random.Range(1f, 3f) + UnityEngine.Random.insideUnitSphere,
                        DePal.Oxy(), DePal.VioletDeep, 0.08f, 0.01f, 0.8f, -0.5f, 0.6f, groundY);
                if (o.go != null && UnityEngine.Random.value < 0.5f) KaijuDust(o);
            }
        }
        private static void KaijuDust(UnitRef o) { Fx3D.Embers(o.Center, 6, 0.8f, false); }

        /// <summary>The body that the point is over: 0 centre, 1 flank, 2 ventral, 3 topside, 4 wing, 5 tail tip.</summary>
        private static int ZoneNear(UnitRef t, Vector3 at)
        {
            Vector3 m = Aim(t); Vector3 foot = Foot(t); Vector3 f = KaijuOps.Facing(t);
            float s = KaijuOps.ScaleOf(t);
            Vector3 rel = (at - m);
            // Checked in order and the first match wins. A point high above the centre is topside
            // even if it is also behind.
            if (at.y > m.y + 1.8f * s) return 3;
            if (at.y < foot.y + 2.2f * s) return 2;
            // More than 0.6 girth behind the centre, along the facing, is the tail tip.
            if (Vector3.Dot(rel, f) < -0.6f * KaijuOps.Girth(t)) return 5;
            // More than 0.75 girth to either side is the flank. A winged foe gets the wing instead
            // half the time.
            if (Mathf.Abs(Vector3.Dot(rel, Vector3.Cross(Vector3.up, f))) > 0.75f * KaijuOps.Girth(t))
                return Corrosion.HasWings(t) && UnityEngine.Random.value < 0.5f ? 4 : 1;
            return 0;
        }


        // Small units in range are hurt and pushed away from the point.
        private void HitSmall(Vector3 at, float r, float dmg, Vector3 push, int max = 24)
        {
            SmallIn(at, r, scratch, max);
            for (int i = 0; i < scratch.Count; i++)
            {
                UnitRef o = scratch[i];
                Vector3 away = Flat(o.Center - at);
                Hurt(o, Dmg(dmg), push + away * push.magnitude * 0.5f);
            }
        }
        private IEnumerator Reel(Vector3 away)
        {
            // A short shove backwards over 0.45 s that eases out again.
            Stagger(away);
            IEnumerator run = Staged(0.45f);
            while (run.MoveNext()) yield return null;
        }

        // ---- the palm

        /// <summary>In the perfect form a frontal blow may be caught in the palm, which cuts it down for a
        /// moment. Returns the damage that still lands.</summary>
        private float PalmGuard(float dmg, Vector3 from, UnitRef by)
        {
            // Outside the perfect form, while dying, or for zero or negative damage, the damage is
            // returned untouched.
            if (form != DeForm.Perfect || dying || dead || gone || dmg <= 0f) return dmg;
            float now = Time.time;
            Vector3 dir = Flat(from - Chest);
            // Frontal is anything less than about 99° off the facing. A blow from the chest itself
            // counts as frontal.
            bool frontal = dir.sqrMagnitude < 0.0001f || Vector3.Dot(dir.normalized, Fwd) > -0.15f;

            // While the palm is up, frontal blows are cut down.
            if (now < palmUntil)
            {
                if (!frontal) return dmg;
                palmFrom = from;
                // The catch effects play at most once per 0.07 s, however many blows land.
                if (now > palmHitFx)
                {
                    palmHitFx = now + 0.07f;
                    Vector3 pAt = PalmAt;
                    Fx3D.Sparks(pAt, (from - pAt).normalized, 10, 12f, Color.white, DePal.Magenta, 0.05f);
                    Glyphs.Star(pAt, 2.2f * S, Pal.A(DePal.Core, 0.8f), 0.08f);
                    Fx.Ring(pAt, Fx.Rot((from - pAt).normalized, Vector3.up), 0.6f * S, 4f * S, 0.18f,
                        Pal.A(DePal.Violet, 0.6f));
                    if (UnityEngine.Random.value < 0.35f) Sfx.Cue(KaijuCue.Smack, pAt, 0.5f);
                }
                // While the palm is up, 28% of a frontal blow lands.
                return dmg * 0.28f;
            }

            // Raising the palm: only when free to, from the front, and not too soon after the last time.
            if (busy || downT > 0f || GripOn || Combat.IsHeld(u) || !frontal || now - lastPalm < 8f) return dmg;
            // Tiny hits do not raise the palm unless they come from a beam.
            if (dmg < 0.003f * maxHp && (by == null || !KaijuStatus.Beaming(by))) return dmg;
            float chance = by != null && KaijuStatus.Beaming(by) ? 0.55f     // a beam is what the palm is for
                : by != null && by.Giant ? 0.22f : 0.12f;
            if (Exploiting) chance += 0.08f;
            if (UnityEngine.Random.value > chance) return dmg;
            lastPalm = now;
            palmFrom = from;
            // Picks the hand on the side the blow comes from. It swaps if that hand's side has the
            // opposite sign.
            palmSide = Vector3.Dot(dir, Right) >= 0f ? 1 : 0;
            if (Side(palmSide) * Vector3.Dot(dir, Right) < 0f) palmSide = 1 - palmSide;   // that hand can reach it
            // The palm stays up 1.6 s, and the 8 s wait before the next raise counts from now.
            palmUntil = now + 1.6f;
            // Whatever was running is stopped before the block starts.
            Interrupt();
            StartCoroutine(Run(PalmBlock(), false));
            return dmg * 0.5f;   // this hit is taken in the hand
        }
    }
}
