/*
 * Runs a scripted air duel between two flying units as one coroutine, started by Begin on
 * Silk.Host. Can screens a pair, and the small dispatch helpers (Hold, Pose, Release, Fall, Alive)
 * pass each call to whichever flier component the unit carries. Fight claims both units, fixes the
 * winner by comparing pools, then posts both poses every frame through a climb, dive, pass, rake
 * and finish, followed by a landing. While the duel runs, if either unit drops out of Alive, both
 * are released and the coroutine ends. Damage is dealt only through KaijuOps.ShareOfMax at the
 * crossing and at the finishing blow.
 */
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;

namespace FennoVio
{
    /// <summary>Air duel between two fliers: Mothra, Gigan, Phoenix, SpaceGodzilla, or a
    /// Destoroyah that can take to the sky. They circle up over the clash, one dives at the
    /// other, they cross in a pass and trade claws in a tight orbit. The one with the bigger
    /// stored pool wins: it climbs, comes down on the loser and knocks it out of the sky,
    /// then settles back onto the ground.</summary>
    internal static class SkyDuel
    {
        /// <summary>Winged, or a Destoroyah that can take to the sky.</summary>
        static bool Flier(UnitRef o)
        {
            // A Destoroyah counts only when SkyCapable is set; every other component counts just
            // by being present. A null reference gives false.
            return o != null && (o.mothra != null
                || o.gigan != null
                || o.phoenix != null
                || o.sgod != null
                || (o.dest != null && o.dest.SkyCapable));
        }

        internal static bool Can(UnitRef a, UnitRef b)
        {
            // Self-duels and non-enemies are rejected first. Only b's availability is checked
            // here, because a's is settled when Fight calls Hold(a).
            if (!Flier(a) || !Flier(b) || a == b || !a.IsEnemyOf(b))
            {
                return false;
            }

            if (b.unit == null || b.Dead || !Combat.Free(b))
            {
                return false;
            }

            // Readiness comes from the first component present, in the order mothra, sgod, dest,
            // gigan, phoenix. Flier(b) has already passed, so when the chain reaches its last
            // branch a phoenix is there.
            return b.mothra != null ? b.mothra.SkyReady
                : b.sgod != null ? b.sgod.SkyReady
                : b.dest != null ? b.dest.SkyReady
                : b.gigan != null ? b.gigan.SkyReady
                : b.phoenix.SkyReady;
        }

        /// <summary>
        /// Claims the unit for the duel, with the same priority order as Can. A false result makes
        /// Fight abort.
        /// </summary>
        static bool Hold(UnitRef o, bool self)
        {
            return o.mothra != null ? o.mothra.SkyHold(self)
                : o.sgod != null ? o.sgod.SkyHold(self)
                : o.dest != null ? o.dest.SkyHold(self)
                : o.gigan != null ? o.gigan.SkyHold(self)
                : o.phoenix.SkyHold(self);
        }

        /// <summary>
        /// strikeAt is the point the pose aims at; Fight always passes the opponent or a point
        /// ahead. The fly, flap and strike weights Fight passes stay within 0 to 1.
        /// </summary>
        static void Pose(UnitRef o, Vector3 chest, float yawDeg, float rollDeg, float pitchDeg,
            float fly, float flap, float strike, Vector3 strikeAt)
        {
            // Mothra and Destoroyah components are posed on their own. The else-if chain below
            // poses only the first of sgod, gigan or phoenix that is present.
            if (o.mothra != null) { o.mothra.SkyPose(chest, yawDeg, rollDeg, pitchDeg, fly, flap, strike, strikeAt); }
            if (o.dest != null) { o.dest.SkyPose(chest, yawDeg, rollDeg, pitchDeg, fly, flap, strike, strikeAt); }

            if (o.sgod != null)
            {
                o.sgod.SkyPose(chest, yawDeg, rollDeg, pitchDeg, fly, flap, strike, strikeAt);
            }
            else if (o.gigan != null)
            {
                o.gigan.SkyPose(chest, yawDeg, rollDeg, pitchDeg, fly, flap, strike, strikeAt);
            }
            else if (o.phoenix != null)
            {
                o.phoenix.SkyPose(chest, yawDeg, rollDeg, pitchDeg, fly, flap, strike, strikeAt);
            }
        }

        static void Release(UnitRef o)
        {
            // The null guard lets every abort path call Release on both units, even one whose unit
            // is already gone.
            if (o == null || o.unit == null) { return; }
            if (o.mothra != null) { o.mothra.SkyRelease(); }
            if (o.dest != null) { o.dest.SkyRelease(); }

            if (o.sgod != null)
            {
                o.sgod.SkyRelease();
            }
            else if (o.gigan != null)
            {
                o.gigan.SkyRelease();
            }
            else if (o.phoenix != null)
            {
                o.phoenix.SkyRelease();
            }
        }

        /// <summary>
        /// dir is the knock direction; Fight passes -apart, which points from the winner toward the
        /// loser.
        /// </summary>
        static void Fall(UnitRef o, Vector3 dir)
        {
            if (o == null || o.unit == null) { return; }
            if (o.mothra != null) { o.mothra.SkyFall(dir); }
            if (o.dest != null) { o.dest.SkyFall(dir); }

            if (o.sgod != null)
            {
                o.sgod.SkyFall(dir);
            }
            else if (o.gigan != null)
            {
                o.gigan.SkyFall(dir);
            }
            else if (o.phoenix != null)
            {
                o.phoenix.SkyFall(dir);
            }
        }

        static bool Alive(UnitRef o)
        {
            // A unit stays in the duel only while it is alive and its component still reports
            // SkyHeld.
            if (o == null || o.unit == null || o.Dead) { return false; }
            return o.mothra != null ? o.mothra.SkyHeld
                : o.sgod != null ? o.sgod.SkyHeld
                : o.dest != null ? o.dest.SkyHeld
                : o.gigan != null ? o.gigan.SkyHeld : o.phoenix.SkyHeld;
        }

        static Vector3 Chest(UnitRef o) { return Behemoth.Aim(o); }

        static Color Tint(UnitRef o)
        {
            // Colours the sparks, streaks and flashes; any unit without the four named components
            // gets the fixed orange.
            return o.dest != null ? DePal.Violet
                : o.sgod != null ? SgPal.Psy
                : o.mothra != null ? MoPal.Gold
                : o.gigan != null ? GiPal.Crimson : new Color(1f, 0.5f, 0.2f);
        }

        /// <summary>How high the chest sits above the ground when the flier stands,
        /// scaled by its size.</summary>
        static float Rest(UnitRef o)
        {
            // For example, a gigan at scale 2 rests its chest 15 units up, while the fallback uses
            // a flat 9 with no scaling.
            return o.gigan != null ? 7.5f * o.gigan.Scale
                : o.mothra != null ? 8.5f * o.mothra.Scale
                : o.sgod != null ? 10f * o.sgod.Scale
                : o.dest != null ? 11f * o.dest.Scale : 9f;
        }

        /// <summary>Where an orbit puts you: the chest on a circle round the clash, h up.</summary>
        static Vector3 On(Vector3 mid, float ang, float r, float h)
        {
            // The angle runs from +z toward +x, so ang 0 gives mid + (0, h, r) and ang 90 gives
            // mid + (r, h, 0). Fight sets mid.y to ground height, so h is height above the ground.
            float a = ang * Mathf.Deg2Rad;
            return new Vector3(mid.x + Mathf.Sin(a) * r, mid.y + h, mid.z + Mathf.Cos(a) * r);
        }

        static void Sparks(Vector3 at, Vector3 dir, UnitRef a, UnitRef b, float k)
        {
            // k scales the burst: with k 1.5, Clash gets its heavy flag, the star is 5.25 across,
            // and each side throws (int)12 sparks tinted with one fighter's colour.
            Fx.Clash(at, dir, k > 1f);
            Fx.Star(at, 3.5f * k, Color.white, 0.12f);
            Fx.Ring(at, Fx.Rot(dir, Vector3.up), 0.5f, 8f * k, 0.3f, Pal.A(Color.white, 0.75f), true, true);
            Fx3D.Sparks(at, dir, (int)(8f * k), 14f, Color.white, Tint(a), 0.05f);
            Fx3D.Sparks(at, -dir, (int)(8f * k), 14f, Color.white, Tint(b), 0.05f);
            ScreenFx.Shake(0.6f * k, 0.2f);
        }

        /// <summary>A short speed streak trailing behind a flier in its colour.</summary>
        static void Streak(Vector3 at, Vector3 back, Color c)
        {
            // The start is jittered within 2.5 units so that repeated streaks spread out; the
            // length is 5 to 11 along back.
            Vector3 from = at + Random.insideUnitSphere * 2.5f;
            Fx.Line(from, from + back * Random.Range(5f, 11f),
                Random.Range(0.08f, 0.18f), Pal.A(c, 0.5f), 0.2f, true);
        }

        internal static void Begin(UnitRef a, UnitRef b)
        {
            // Fight runs across frames on the host, so Begin returns at once; callers are expected
            // to have checked Can.
            Silk.Host.StartCoroutine(Fight(a, b));
        }

        static IEnumerator Fight(UnitRef a, UnitRef b)
        {
            // a is claimed first, so if that fails nothing else has been changed.
            if (!Hold(a, false)) { yield break; }
            // b is claimed while Combat.Actor is set to a, and the finally puts the previous actor
            // back.
            UnitRef old = Combat.Actor;
            Combat.Actor = a;
            bool bHeld;
            try { bHeld = Hold(b, false); }
            finally { Combat.Actor = old; }

            // a is already held, so it is released rather than left in its sky state.
            if (!bHeld)
            {
                Release(a);
                yield break;
            }

            // The bigger stored pool wins in the air too.
            bool aWins = KaijuOps.Wins(KaijuOps.Pool(a), b);
            // The outcome is fixed here, before any motion; the phases below only act it out.
            UnitRef win = aWins ? a : b;
            UnitRef lose = aWins ? b : a;
            Vector3 a0 = Chest(a);
            Vector3 b0 = Chest(b);
            Vector3 mid = (a0 + b0) * 0.5f;
            // The orbit is centred on the ground under the clash; without a floor there,
            // it sits a little below the lower chest.
            float gy = Fx3D.Floor(mid + Vector3.up * 10f);
            // The floor is probed from 10 units above the midpoint, and NaN means none was found.
            // For example, chests at y 20 and 26 with no floor give gy = 12.
            if (float.IsNaN(gy)) { gy = Mathf.Min(a0.y, b0.y) - 8f; }
            mid.y = gy;
            // angA is a's bearing around mid in On's convention, so the first orbit frame starts
            // where a already is; b starts opposite.
            float angA = Mathf.Atan2(a0.x - mid.x, a0.z - mid.z) * Mathf.Rad2Deg;
            float angB = angA + 180f;
            float t = 0f;

            Fx3D.DustBlast(new Vector3(a0.x, gy, a0.z), 4f * Titans.Smoke);
            Fx3D.DustBlast(new Vector3(b0.x, gy, b0.z), 4f * Titans.Smoke);

            float ra = Hydra.Flat(a0, mid);
            float rb = Hydra.Flat(b0, mid);
            // The climb lasts 1.5 s. Both turn at 120°/s, which keeps them 180° apart on the
            // circle.
            while (t < 1.5f)
            {
                if (!Alive(a) || !Alive(b)) { Release(b); Release(a); yield break; }
                float dt = Time.deltaTime;
                t += dt;
                float u = t / 1.5f;
                // v is a smoothstep of u: u 0.25 gives v 0.156, and u 0.5 gives v 0.5. Radius
                // eases to 18 and height to 34 above the ground.
                float v = u * u * (3f - 2f * u);
                angA += 120f * dt;
                angB += 120f * dt;
                Vector3 pa = On(mid, angA, Mathf.Lerp(ra, 18f, v), Mathf.Lerp(a0.y - gy, 34f, v));
                Vector3 pb = On(mid, angB, Mathf.Lerp(rb, 18f, v), Mathf.Lerp(b0.y - gy, 34f, v));
                // Yaw ang + 90 follows the circle's tangent, roll banks up to 30°, and the 28°
                // pitch fades out as v rises.
                Pose(a, pa, angA + 90f, 30f * v, 28f * (1f - v), v, 1f, 0f, pb);
                Pose(b, pb, angB + 90f, 30f * v, 28f * (1f - v), v, 1f, 0f, pa);
                yield return null;
            }

            // ---- the dive ----
            // The loser hunts, the winner is the prey; the hunter closes in behind it
            // along the same orbit.
            UnitRef hunter = lose;
            UnitRef prey = win;
            // If the hunter is a, the prey b keeps angB, and the reverse.
            float angP = hunter == a ? angB : angA;     // the prey keeps the other one's place
            float angH = angP - 180f;                   // and the hunter starts opposite it
            t = 0f;
            bool struck = false;
            float rollP = 0f;
            while (t < 2.4f)
            {
                if (!Alive(a) || !Alive(b)) { Release(b); Release(a); yield break; }
                float dt = Time.deltaTime;
                t += dt;
                angP += 150f * dt;
                // This value is the angular gap behind the prey, not a body pitch. It closes from
                // 180° to 22° over 1.3 s and then holds at 22 (101° at t = 0.65).
                float pitch = Mathf.Lerp(180f, 22f, Mathf.Clamp01(t / 1.3f));
                angH = angP - pitch;
                Vector3 xp = On(mid, angP, 18f, 34f + 4f * Mathf.Sin(t * 2.2f));
                Vector3 xh = On(mid, angH, 18f, 34f + 4f * Mathf.Sin(t * 2.2f - 0.5f));
                // strike ramps from 0 to 1 between 1.25 and 1.45 s, then back to 0 between 1.6 and
                // 1.8 s.
                float strike = Mathf.Clamp01((t - 1.25f) / 0.2f)
                    * (1f - Mathf.Clamp01((t - 1.6f) / 0.2f));
                if (t > 1.35f)
                {
                    // From 1.35 s the prey does one full roll at 760°/s, about 0.47 s, and rollP
                    // then stays at 360.
                    rollP = Mathf.MoveTowards(rollP, 360f, 760f * dt);
                }

                // While it rolls, the prey lifts by up to 5 units at the half-way point (180°). At
                // 0 or 360 there is no offset.
                Vector3 barrel = rollP > 0f && rollP < 360f
                    ? Vector3.up * (Mathf.Sin(rollP * Mathf.Deg2Rad * 0.5f) * 5f) : Vector3.zero;
                Pose(prey, xp + barrel, angP + 90f, 34f + rollP, 0f, 1f, 1f, 0f, xh);
                Pose(hunter, xh, angH + 90f, 34f, 0f, 1f, 1f, strike, xp);
                // The slash marks appear once, at 1.45 s, placed 80% of the way from the hunter to
                // the prey.
                if (!struck && t > 1.45f)
                {
                    struck = true;
                    Vector3 near = Vector3.Lerp(xh, xp, 0.8f);
                    Vector3 u = (xp - xh).normalized;
                    Fx.Line(near - u * 4f, near + u * 5f, 0.3f, Pal.A(Color.white, 0.9f), 0.2f, true);
                    Fx.Line(near - u * 5f, near + u * 6f, 0.9f, Pal.A(Tint(hunter), 0.5f), 0.3f, true);
                }
                if (Random.value < 0.5f)
                {
                    Streak(xp, (xh - xp).normalized, Tint(prey));
                    Streak(xh, (xh - xp).normalized, Tint(hunter));
                }
                yield return null;
            }

            // ---- the pass ----
            float pStart = angP;
            float hStart = angH;
            t = 0f;
            // The hunter sweeps from hStart to meet + 60, which is 210° of arc in 1.5 s.
            float meet = hStart + 150f;
            bool crossed = false;
            while (t < 1.5f)
            {
                if (!Alive(a) || !Alive(b)) { Release(b); Release(a); yield break; }
                float dt = Time.deltaTime;
                t += dt;
                float u2 = Mathf.Clamp01(t / 1.5f);
                float hAng = Mathf.Lerp(hStart, meet + 60f, u2);
                float pAng, chestP, yawP, rollPrey, pitchPrey = 0f;
                // For the first 40%, the prey swings 40° onward and pops up to 12 units. A
                // smoothstep half-turn of yaw reverses it, while roll and pitch peak mid-swing.
                if (u2 < 0.4f)
                {
                    float w = u2 / 0.4f;
                    pAng = pStart + 40f * Mathf.Sin(w * Mathf.PI * 0.5f);
                    chestP = 34f + 12f * Mathf.Sin(w * Mathf.PI);
                    yawP = pAng + 90f + 180f * (w * w * (3f - 2f * w));
                    rollPrey = -70f * Mathf.Sin(w * Mathf.PI);
                    pitchPrey = 30f * Mathf.Sin(w * Mathf.PI);
                }
                else
                {
                    float w = (u2 - 0.4f) / 0.6f;
                    // The prey then flies back toward meet - 60 facing against its motion, head-on
                    // to the hunter.
                    pAng = Mathf.Lerp(pStart + 40f, meet - 60f, w);
                    chestP = 34f;
                    yawP = pAng - 90f;
                    rollPrey = -30f;
                }

                Vector3 hNow = On(mid, hAng, 18f, 34f);
                Vector3 pNow = On(mid, pAng, 18f, chestP);
                // cd is 1 when their angles coincide and 0 at 30° or more apart; it is fed to both
                // as the strike weight.
                float cd = 1f - Mathf.Clamp01(Mathf.Abs(Mathf.DeltaAngle(hAng, pAng)) / 30f);
                // After the crossing, the extra 60° bank on each fades out with 1 - u2.
                Pose(hunter, hNow, hAng + 90f, 30f + 60f * (crossed ? 1f : 0f) * (1f - u2), 0f, 1f, 1f, cd, pNow);
                Pose(prey, pNow, yawP, rollPrey - 60f * (crossed ? 1f : 0f) * (1f - u2), pitchPrey, 1f, 1f, cd, hNow);

                // DeltaAngle is signed, so this also fires once the prey has already passed the
                // hunter. The crossing happens once and only in the second part of the pass.
                if (!crossed && u2 > 0.4f && Mathf.DeltaAngle(hAng, pAng) <= 3f)
                {
                    crossed = true;
                    Vector3 at = (hNow + pNow) * 0.5f;
                    Sparks(at, (pNow - hNow).normalized, hunter, prey, 1.5f);
                    ScreenFx.Hitstop(0.14f, 0.04f);
                    ScreenFx.Impact(at, Element.Steel, 1.1f, true, null, 0.8f);
                    // Two percent of the max each way at the crossing.
                    KaijuOps.ShareOfMax(hunter, prey, 0.02f);
                    KaijuOps.ShareOfMax(prey, hunter, 0.02f);
                }

                if (Random.value < 0.5f)
                {
                    Streak(pNow, Random.onUnitSphere, Tint(prey));
                    Streak(hNow, Random.onUnitSphere, Tint(hunter));
                }
                // Stored so the rake starts from the pass's final positions.
                angP = pAng;
                angH = hAng;
                yield return null;
            }

            // ---- the rake: claw against claw in a tight orbit, sinking as they fight ----
            Vector3 hub = (On(mid, angP, 18f, 34f) + On(mid, angH, 18f, 34f)) * 0.5f;
            // hub is the midpoint of the two end positions. spinA is the hunter's bearing around
            // it, so the tight orbit starts where the hunter is.
            Vector3 fromH = On(mid, angH, 18f, 34f);
            float spinA = Mathf.Atan2(fromH.x - hub.x, fromH.z - hub.z) * Mathf.Rad2Deg;

            // How far the orbit sinks below the hub while they trade blows.
            float higher = 15.299999f;

            t = 0f;
            // The first blow lands at 0.5 s and the next ones every 0.34 s.
            float blowT = 0.5f;
            int blow = 0;
            while (t < 2.3f)
            {
                if (!Alive(a) || !Alive(b)) { Release(b); Release(a); yield break; }
                float dt = Time.deltaTime;
                t += dt;
                // The orbit tightens quickly, speeds up, and sinks below the hub.
                float u3 = Mathf.Clamp01(t / 0.45f);
                // The radius shrinks from the hunter's distance to 4.2 within 0.45 s.
                float radius = Mathf.Lerp(Hydra.Flat(fromH, hub), 4.2f,
                    u3 * u3 * (3f - 2f * u3));
                spinA += Mathf.Lerp(120f, 330f, Mathf.Clamp01(t / 1.2f)) * dt;
                // Sinking starts at 0.3 s and reaches full depth at 2.3 s, exactly when the loop
                // ends.
                float rise = Mathf.Lerp(0f, higher, Mathf.Clamp01((t - 0.3f) / 2f));
                Vector3 at = hub + Vector3.down * rise;
                // pa is the hunter's spot and pb, opposite on the circle, is the prey's.
                Vector3 pa = On(at, spinA, radius, 0f);
                Vector3 pb = On(at, spinA + 180f, radius, 0f);

                blowT -= dt;
                float clawsA = 0f, clawsB = 0f;
                // Claws come out for the last 0.12 s before each blow: the hunter on even counts,
                // the prey on odd.
                if (blowT < 0.12f)
                {
                    if (blow % 2 == 0) { clawsA = 1f; } else { clawsB = 1f; }
                }

                // After blow++, the parity test aims the spark from the one that just clawed
                // toward the other.
                if (blowT <= 0f)
                {
                    blowT = 0.34f;
                    blow++;
                    Sparks(at + Vector3.up * Random.Range(-1.5f, 1.5f),
                        (blow % 2 == 0 ? pa - pb : pb - pa).normalized, hunter, prey, 0.8f);
                    ScreenFx.Hitstop(0.04f, 0.06f);
                }

                // Both bank steep but the orbit stays level — the chests visibly travel round.
                Pose(hunter, pa, spinA + 180f, 12f * Mathf.Sin(t * 9f), 10f, 0.25f, 1f, clawsA, pb);
                Pose(prey, pb, spinA, 12f * Mathf.Sin(t * 9f + 1f), 10f, 0.25f, 1f, clawsB, pa);

                if (Random.value < 0.4f)
                {
                    Fx.Line(at + Random.insideUnitSphere * 5f, at + Random.insideUnitSphere * 5f + Vector3.up * 5f,
                        0.1f, Pal.A(Color.white, 0.4f), 0.2f, true);
                }
                yield return null;
            }

            // ---- the choice: who drops ----
            Vector3 fightAt = hub + Vector3.down * higher;
            // Live chest positions are read again here, since posing may not put a chest exactly
            // on the orbit.
            Vector3 w0 = Chest(win);
            Vector3 l0 = Chest(lose);
            Vector3 apart = new Vector3(w0.x - l0.x, 0f, w0.z - l0.z);
            // apart runs horizontally from the loser to the winner, with forward as the fallback
            // when one is directly above the other.
            apart = apart.sqrMagnitude > 0.0001f ? apart.normalized : Vector3.forward;
            // The winner faces the loser for the whole finish.
            float yawW = Mathf.Atan2(-apart.x, -apart.z) * Mathf.Rad2Deg;
            // The loser is turned to face back toward the winner while it drifts away along
            // -apart.
            float fallA = yawW + 180f;
            Sparks(fightAt, apart, win, lose, 1.2f);

            t = 0f;
            bool hit = false;
            bool fell = false;
            // A 0.7 s climb and a 0.3 s stoop are followed by 0.25 s of recovery, 1.25 s in total.
            const float Roll = 0.7f, Stun = 0.3f;
            // The winner climbs out and up first, and only then comes down on the loser.
            Vector3 top = w0 + apart * 10f + Vector3.up * 13f;
            // top is 10 units past the winner, away from the loser, and 13 units up.
            while (t < Roll + Stun + 0.25f)
            {
                // Once the loser has fallen, only the winner still needs to be held.
                if (!Alive(win) || (!fell && !Alive(lose))) { Release(b); Release(a); yield break; }
                float dt = Time.deltaTime;
                t += dt;
                // The loser backs off 2.5 units over 0.5 s and sinks 1.5 units per second; at t =
                // 1.0 it is 2.5 back and 1.5 down.
                Vector3 lose_cur = l0 - apart * (2.5f * Mathf.Clamp01(t / 0.5f)) + Vector3.down * (1.5f * t);
                float upf = Mathf.Clamp01((t - Roll) / Stun);
                Vector3 wp;
                float wPitch, strike = 0f;
                if (t < Roll)
                {
                    float f = t / Roll;
                    float ease = f * f * (3f - 2f * f);
                    wp = Vector3.Lerp(w0, top, ease);
                    // The nose-up pitch peaks at 40° when ease reaches 0.625.
                    wPitch = 40f * Mathf.Sin(ease * Mathf.PI * 0.8f);
                }
                else
                {
                    // Stoop from the top of the climb onto a point just past the loser.
                    wp = Vector3.Lerp(top, lose_cur + apart * 1.5f + Vector3.up * 1f, upf * upf);
                    wPitch = -55f;
                    strike = upf;
                    // upf squared speeds up the drop, and the target moves with the loser, 1.5
                    // units past it and 1 unit up.
                    if (Random.value < 0.8f) { Streak(wp, (top - lose_cur).normalized, Tint(win)); }
                }
                Pose(win, wp, yawW, 0f, wPitch, t < Roll ? 0.5f : 1f, 1f, strike, lose_cur);
                if (!fell)
                {
                    // Loser reels, ducking away and to the side.
                    Pose(lose, lose_cur, fallA, 20f * Mathf.Sin(t * 12f), 16f, 0.2f, 0.6f, 0f, wp);
                }

                // This fires once, at 1.0 s.
                if (!hit && t >= Roll + Stun)
                {
                    hit = true;
                    Vector3 on = (-apart * 0.6f + Vector3.down).normalized;
                    Sparks(lose_cur, on, win, lose, 2f);
                    Fx3D.Flash(lose_cur, Tint(win), 40f, 6f, 0.25f);
                    ScreenFx.Hitstop(0.2f, 0.03f);
                    ScreenFx.Impact(lose_cur, Element.Steel, 1.4f, true, Tint(win), 1f);
                    // The finishing blow takes twelve percent of the max.
                    KaijuOps.ShareOfMax(win, lose, 0.12f);
                    // Once Fall is called, fell stops the loser being posed and makes its Alive
                    // check no longer matter.
                    Fall(lose, -apart);
                    fell = true;
                }

                // This overrides the winner's pose from earlier in the same frame; Lerp clamps, so
                // pitch settles at 0 after 0.25 s.
                if (fell)
                {
                    // The winner levels out again, looking back the way it came.
                    Pose(win, wp, yawW, 0f, Mathf.Lerp(-55f, 0f, (t - Roll - Stun) / 0.25f),
                        0.6f, 1f, 0f, wp - apart * 10f);
                }
                yield return null;
            }

            // If the loop ended before the hit frame, for example after one long frame, the loser
            // is still knocked down here, but without the damage.
            if (!fell)
            {
                Fall(lose, -apart);
            }

            // ---- the landing: the winner settles back onto the ground ----
            if (win != null && win.unit != null && Alive(win))
            {
                // The target is the resting chest height above the orbit ground, moved 6 units
                // further from the loser.
                Vector3 from = Chest(win);
                Vector3 to = new Vector3(from.x, gy + Rest(win), from.z) + apart * 6f;
                // Land on the floor under the landing spot when there is one.
                float fy = Fx3D.Floor(to + Vector3.up * 10f);
                // If a floor is found it overrides gy: a floor at 3 and a scale-1 gigan put the
                // chest at 10.5.
                if (!float.IsNaN(fy)) { to.y = fy + Rest(win); }
                t = 0f;
                // A 1.1 s smoothstep glide, with pitch bumping to 14° half-way and the fly weight
                // fading from 0.6 to 0.
                while (t < 1.1f && Alive(win))
                {
                    t += Time.deltaTime;
                    float u = Mathf.Clamp01(t / 1.1f);
                    float ease = u * u * (3f - 2f * u);
                    Vector3 cur = Vector3.Lerp(from, to, ease);
                    Pose(win, cur, yawW, 0f, 14f * Mathf.Sin(u * Mathf.PI),
                        Mathf.Lerp(0.6f, 0f, ease), 0.8f, 0f, to - apart * 10f);
                    yield return null;
                }

                // Only a gigan raises dust on landing, placed on the floor below its chest.
                if (win.gigan != null)
                {
                    Fx3D.DustBlast(new Vector3(to.x, to.y - Rest(win), to.z), 3.5f * Titans.Smoke);
                }
            }

            // The winner is released whether or not the landing ran; the loser was handed to Fall
            // instead.
            Release(win);
        }
    }
}
