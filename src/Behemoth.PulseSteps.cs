/*
 * Drives the behemoth's pulse attack frame by frame through one shared PulseState. Hold poses the
 * body and sprays sparks, cracks, rings and bolts while charging, with q scaling every effect and
 * h the elapsed time. ShockDome, DomeEdge, Condensation and RimDust spawn the blast around g0, and
 * DomeEdge also deals damage as the dome radius grows. RideOut eases the pose back and vents haze.
 * PulseHit applies the blast to one unit. The timers and lastHitR carry over between calls, so one
 * PulseState has to last for the whole pulse.
 */
using UnityEngine;

namespace FennoVio;

internal partial class Behemoth : MonoBehaviour, IKaiju
{
    private sealed partial class PulseState
    {
        internal void Hold(float q, float h)
        {
            // The pose lerps on stageAmt, which is Fx.SS of q with edges 0 and 0.5: at stageAmt 0
            // crouch is 0.55 and pitch -9, and at 1 they are 0.15 and 20.
            float stageAmt = Fx.SS(0f, 0.5f, q);
            owner.crouch = Mathf.Lerp(0.55f, 0.15f, stageAmt);
            owner.pitchAdd = Mathf.Lerp(-9f, 20f, stageAmt);
            owner.headAim = owner.headPos + (Vector3.up * (30f * owner.S)) + (owner.fwd * (4f * owner.S * (1f - stageAmt)));
            owner.jawWant = stageAmt;
            owner.eyeWant = 1f;
            // Twelve spine slots, the same range as the spineTip index picked for bolts further
            // down.
            for (int i = 0; i < 12; i++)
            {
                owner.spWant[i] = 1f;
            }
            for (int i2 = 0; i2 < 2; i2++)
            {
                // Arm 0 goes to the left (-3.2 along right) and arm 1 to the right; both start
                // 0.5*S below the chest and rise to chest height as stageAmt reaches 1.
                owner.armAim[i2] = owner.chest + (owner.right * ((i2 == 0) ? -3.2f : 3.2f) * owner.S) + (owner.fwd * (0.8f * owner.S)) - (Vector3.up * (0.5f * owner.S * (1f - stageAmt)));
                owner.armW[i2] = 1f;
            }
            owner.HideGlow(0.75f + (0.25f * q), 1.5f);
            owner.PlateCrackle(12, 0.6f + (0.4f * q), h);
            // The spark rate scales with frame time, and adding Random.value before rounding keeps
            // small rates firing on average: at h 0.016 and q 0 the base is 0.4, so one spark
            // comes whenever the random draw is at least 0.1.
            int sparkCount = Mathf.RoundToInt(h * (25f + (90f * q)) + Random.value);
            for (int k = 0; k < sparkCount; k++)
            {
                Vector3 n;
                Vector3 start = owner.BodyPoint(out n);
                Vector3 end = start + ((n + (Random.insideUnitSphere * 0.15f)).normalized * (Random.Range(2f, 6f) * owner.S * (0.5f + q)));
                Glyphs.Line(start, end, (0.04f + (0.06f * q)) * owner.S, Pal.A(Color.Lerp(BePal.Ray, Color.white, 0.4f + (0.5f * q)), 0.8f), 0.05f, true);
            }
            crackT -= h;
            // This is a countdown that is reset rather than accumulated, so at most one crack
            // comes per frame, and the gap shrinks from 0.14 at q 0 to 0.05 at q 1.
            if (crackT <= 0f)
            {
                crackT = Mathf.Lerp(0.14f, 0.05f, q);
                // A random heading at a distance of 2 to 10+6q, scaled by S and dropped onto the
                // ground.
                Vector3 p = owner.OnGround(owner.pos + Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward * (Random.Range(2f, 10f + 6f * q) * owner.S));
                Fx.GroundCrack(p, Vector3.up, Random.Range(1.5f, 3.5f) * owner.S, true, false, true);
                if (Random.value < 0.4f)
                {
                    Fx3D.Pebbles(p + (Vector3.up * 0.2f), Vector3.up, 4, 5f, owner.S);
                }
            }
            Glyphs.Glow(g0 + (Vector3.up * (0.2f * owner.S)), 4f * owner.S, (9f + 5f * q) * owner.S, Pal.A(BePal.Ray, 0.12f + 0.15f * q), 0f, true);
            ringT -= h;
            // The same countdown pattern as the cracks, with rings every 0.22 at q 0 down to every
            // 0.08 at q 1.
            if (ringT <= 0f)
            {
                ringT = Mathf.Lerp(0.22f, 0.08f, q);
                Vector3 center = Vector3.Lerp(owner.hips, owner.chest, 0.5f);
                Glyphs.Ring(center, Fx.Rot(Vector3.up, Vector3.forward), (13f - 3f * q) * owner.S, 5.5f * owner.S, 0.22f, Pal.A(Color.Lerp(BePal.RayCore, Color.white, q), 0.18f + 0.2f * q), true, 0.95f, 0.25f, 1);
                if (Vfx.Rich)
                {
                    Chunks.EmitX(ChunkKind.Haze, center + (Random.insideUnitSphere * (3f * owner.S)), Vector3.up * 2f, new Color(1f, 1f, 1f, 0.07f), Color.white, 3f * owner.S, 5f * owner.S, 0.6f, 0f, 1f, float.NaN, 0f, Chunks.Glowing);
                }
            }
            ScreenFx.Shake(0.35f + 0.5f * q, 0.1f);
            if (aura != null)
            {
                // The aura radius wobbles by a sine of 0.6*S at 30 radians per second on top of a
                // base that grows with q.
                aura.Hold(g0, (10f + 4f * q) * owner.S + Mathf.Sin(Time.time * 30f) * 0.6f * owner.S, 0.85f + 0.3f * q);
            }
            // Comparing against h*6 gives about six flares a second for small frame times; the
            // bolt check below uses h*10 for about ten.
            if (Random.value < h * 6f)
            {
                Anime.Flare((Random.value < 0.5f) ? owner.chest : owner.headPos, BePal.Ray, (1.5f + 2f * q) * owner.S, 0.06f);
            }
            if (Random.value < h * 10f)
            {
                Vector3 to = owner.chest + Random.onUnitSphere * (Random.Range(6f, 14f) * owner.S);
                Anime.Bolt(owner.spineTip[Random.Range(0, 12)], to, 0.18f * owner.S, Pal.A(BePal.Ray, 1f), BePal.RayCore, 1.2f * owner.S, 1, 0.1f, 0);
            }
        }
        internal void ShockDome()
        {
            VfxDome.Spawn(g0, d1 * 0.3f, d1 * 1.75f, 1.4f, 0f, 0.7f, new Color(0.6f, 0.8f, 1f), Color.white, 0.25f, 0f, 0.6f, false);
        }
        internal void DomeEdge(float r, float rPrev)
        {
            // The amount of debris follows how far the edge moved since the last call, measured in
            // s1: 2*s1 of growth gives 6, or 3 without Rich. It is clamped to 2..14 before the
            // halving.
            int count = Mathf.RoundToInt(Mathf.Clamp((r - rPrev) / s1 * 3f, 2f, 14f) * (Vfx.Rich ? 1f : 0.5f));
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward;
                // Casts down from 30 above the edge point over 60 to find the ground there.
                Vector3 ground = Fx.Ground(g0 + dir * r + (Vector3.up * 30f), 60f, out _);
                Chunks.Emit(ChunkKind.Rock, ground + (Vector3.up * 0.5f), ((dir * Random.Range(10f, 24f)) + (Vector3.up * Random.Range(8f, 22f))) * s1 * 0.6f, Vfx.Dust(ground), new Color(0.22f, 0.2f, 0.19f), Random.Range(0.4f, 1.6f) * s1, 0.3f * s1, 2.8f, 16f, 0.2f, float.NaN);
                if (Random.value < 0.5f)
                {
                    Fx3D.Puff(ground, ((dir * 9f) + (Vector3.up * 5f)) * s1, 3f * s1, 9f * s1, 2.2f, Vfx.Dust(ground), new Color(0.45f, 0.42f, 0.4f, 0f), false);
                }
                if (Random.value < 0.25f)
                {
                    Fx.GroundCrack(ground, Vector3.up, Random.Range(3f, 6f) * s1, true, false, true);
                }
                if (Random.value < 0.3f)
                {
                    Fx3D.AtomicEmbers(ground + (Vector3.up * s1), 3, 2f * s1);
                }
            }
            // Damage fires only when the radius has grown more than 5*s1 past the last hit, so it
            // does not depend on frame rate.
            if (r - lastHitR > 5f * s1)
            {
                lastHitR = r;
                for (int j = 0; j < 6; j++)
                {
                    // Six hits, one in each 60-degree sector with a random offset inside it, so
                    // every direction is covered once per step.
                    Vector3 hitDir = Quaternion.Euler(0f, j * 60f + Random.value * 60f, 0f) * Vector3.forward;
                    KaijuWorld.Hit(g0 + hitDir * r, 5f * s1, 90f, hitDir, Harm.Fire, Blow.Crush);
                }
            }
        }
        internal void Condensation()
        {
            // The ring's second size is twice the owner's DomeR.
            VfxKit.CondensationRing(g0 + (Vector3.up * (8f * s1)), Vector3.up, 12f * s1, owner.DomeR * 2f);
            ScreenFx.Shake(1.4f, 0.6f);
            Sfx.Play(Sfx.Thump, g0, 1f, 0.4f);
        }
        internal void RimDust()
        {
            for (int i = 0; i < 30; i++)
            {
                // Thirty puffs at 12-degree steps with up to 8 degrees of jitter, each set at 0.9
                // to 1.05 of DomeR.
                Vector3 dir = Quaternion.Euler(0f, (i * 12) + Random.value * 8f, 0f) * Vector3.forward;
                Fx3D.Puff(Fx.Ground(g0 + dir * owner.DomeR * Random.Range(0.9f, 1.05f) + (Vector3.up * 30f), 60f, out _), (Vector3.up * (6f * s1)) + (dir * (3f * s1)), 5f * s1, 14f * s1, 3.5f, new Color(0.5f, 0.5f, 0.55f, 0.6f), new Color(0.25f, 0.25f, 0.28f, 0f), false);
            }
            for (int j = 0; j < 18; j++)
            {
                Fx3D.Puff(Fx.Ground(g0 + Random.insideUnitSphere * owner.DomeR * 0.8f + (Vector3.up * 30f), 60f, out _), Vector3.up * (4f * s1), 1.5f * s1, 5f * s1, 2.5f, BePal.Ray, new Color(0.3f, 0.32f, 0.38f), true);
            }
        }
        internal void RideOut(float q, float h)
        {
            float t = Fx.SS(0f, 0.4f, q);
            owner.pitchAdd = Mathf.Lerp(20f, 4f, t);
            owner.crouch = Mathf.Lerp(0.15f, -0.08f, t);
            owner.headAim = owner.headPos + (owner.fwd * (10f * owner.S)) + (Vector3.up * (3f * owner.S));
            // The jaw stays fully open until q reaches 0.35, then closes toward 0.1 over 0.35 to
            // 0.6.
            owner.jawWant = (q < 0.35f) ? 1f : Mathf.Lerp(1f, 0.1f, Fx.SS(0.35f, 0.6f, q));
            for (int i = 0; i < 2; i++)
            {
                owner.armAim[i] = owner.chest + (owner.right * ((i == 0) ? -2.6f : 2.6f) * owner.S) + (owner.fwd * (1.2f * owner.S));
                // The arm weights let go over the last stretch of q, from 0.6 to 1.
                owner.armW[i] = 1f - Fx.SS(0.6f, 1f, q);
            }
            owner.HideGlow(0.9f * (1f - (0.6f * q)), 3f);
            for (int j = 0; j < 12; j++)
            {
                // The spines drop to 0.6 once q reaches 0.7.
                owner.spWant[j] = ((q < 0.7f) ? 1f : 0.6f);
            }
            hazeT -= h;
            if (hazeT <= 0f)
            {
                // A fixed 0.05 interval that does not depend on q.
                hazeT = 0.05f;
                Vector3 n;
                Vector3 point = owner.BodyPoint(out n);
                if (Vfx.Rich)
                {
                    Chunks.EmitX(ChunkKind.Haze, point, Vector3.up * (3f * owner.S), new Color(1f, 1f, 1f, 0.06f), Color.white, 1.5f * owner.S, 4f * owner.S, 1.2f, 0f, 0.5f, float.NaN, 0f, Chunks.Glowing);
                }
                Fx3D.Puff(point, Vector3.up * (2.5f * owner.S), 0.4f * owner.S, 1.6f * owner.S, 1f, new Color(0.85f, 0.9f, 0.95f, 0.35f), new Color(0.5f, 0.5f, 0.55f, 0f), false);
                if (Random.value < 0.5f)
                {
                    Fx3D.AtomicEmbers(point, 2, owner.S);
                }
            }
        }
    }
    // The state the nuclear pulse shares with its steps: the hold, the dome's edge and the
    // after-blast pieces run from it.
    private sealed partial class PulseState
    {
        /// <summary>
        /// The behemoth whose pose and aim fields the steps write each frame.
        /// </summary>
        public Behemoth owner;
        public Vector3 g0, c0;
        /// <summary>
        /// ringT, crackT and hazeT are countdowns that the steps decrement by h. lastHitR is the
        /// dome radius at the last damage step.
        /// </summary>
        public float d1, s1, lastHitR, ringT, crackT, hazeT;
        public VfxDome aura;
    }
    /// <summary>
    /// Holds one unit's pending blast, together with the pulse it came from.
    /// </summary>
    private sealed class PulseHit
    {
        public UnitRef o;
        public bool titan;
        public Vector3 away;
        public PulseState pulse;
        internal void Apply()
        {
            // Skips targets that are gone or already dead.
            if (!(o.unit == null) && !o.Dead)
            {
                if (titan)
                {
                    // Sets the effect centre back from the target's middle by its girth, on the
                    // side opposite to away.
                    Vector3 c = Ultimate.Mid(o) - (away * KaijuOps.Girth(o));
                    Glyphs.Ring(c, Fx.Rot(away, Vector3.up), 1f * pulse.owner.S, 9f * pulse.owner.S, 0.3f, Pal.A(BePal.RayCore, 0.8f), additive: true, 0.85f, 0f, 0);
                    Fx3D.AtomicEmbers(c, 16, 3f * pulse.owner.S);
                    for (int i = 0; i < 4; i++)
                    {
                        Anime.Bolt(c, Ultimate.Mid(o) + Random.onUnitSphere * KaijuOps.Girth(o), 0.15f * pulse.owner.S, Pal.A(BePal.Ray, 0.9f), BePal.RayCore, 1.2f * pulse.owner.S, 1, 0.15f, 0);
                    }
                    // Titans are struck with zero amount and no throw, then set on fire.
                    Ultimate.Strike(pulse.owner, pulse.owner.u, o, 0f, Vector3.zero);
                    Afire.On(pulse.owner.u, o, 7f, BlastKind.Atomic, 0f, 0f);
                    // Only a titan that survived the strike and fire is flung.
                    if (!o.Dead)
                    {
                        Flung.Send(o, away, 60f * pulse.owner.S, 20f * pulse.owner.S, 1.4f);
                    }
                }
                else
                {
                    // Other units take 4000 and a throw computed from c0.
                    Ultimate.Strike(pulse.owner, pulse.owner.u, o, 4000f, Ultimate.Throw(pulse.c0, o, 48f, 28f));
                    Afire.On(pulse.owner.u, o, 6f, BlastKind.Atomic, 0f, 25f);
                }
            }
        }
    }
}
