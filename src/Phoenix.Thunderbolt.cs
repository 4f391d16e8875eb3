/*
 * Two coroutine attacks for the Phoenix: a talon stomp it deals to a target, and a sequence in
 * which a Hydra holds, strikes and flings it to the ground. Each phase runs as yield return
 * Over(duration, step), with the step called repeatedly and handed a progress value. Locals
 * captured by the lambdas, or fields of a GrappleScope, carry positions from one phase to the
 * next. So grip.mouth is set before Charge, and f0, land and last before Spiral.
 */
using System.Collections;
using UnityEngine;

namespace FennoVio
{
    internal partial class Phoenix : MonoBehaviour, IKaiju, IBeamEvader
    {
        /// <summary>Lifts clear, then drives a talon down onto the target's foot.</summary>
        IEnumerator TalonStomp(UnitRef t, float c)
        {
            // The cooldown grows with charge c: at c = 1 the next strike waits 1.1 + 2 = 3.1
            // seconds.
            nextStrikeAt = Time.time + 1.1f + 2f * c;
            int side = Random.value < 0.5f ? 0 : 1;
            // The damage and force scale: c = 1 gives 1, and c = 2 gives about 2.46.
            float fp = Mathf.Pow(c, 1.3f);
            float hide = 0.28f + 0.2f * c;
            // In a sky duel he strikes from the height he holds; on the ground he settles back
            // to standing height.
            float rest = inDuel ? alt : StandH * S, lift0 = alt;
            // He rises clear with the talon drawn up under him.
            yield return Over(hide, (q, _) => { alt = Mathf.Lerp(lift0, rest + 2.5f * S, Pow2(q)); TurnTo(Foot(t), 300f, Time.deltaTime); Plant(side, C + bodyFwd * (1.2f * S) - Vector3.up * (0.5f * S)); });
            Vector3 g = Foot(t) - pos; g.y = 0;
            // The flattened offset is clamped to 5.5 * S, so the talon never lands farther than
            // that from the body horizontally, then snapped to the ground.
            g = OnGround(pos + Vector3.ClampMagnitude(g, 5.5f * S));
            Vector3 up0 = footPos[side];
            Vector3 last = up0;
            float a0 = alt;
            // last keeps the foot's previous position, so each frame Cast runs from there to the
            // foot's new position.
            yield return Over(0.13f, (_, __) => { alt = Mathf.Lerp(a0, rest, Pow3(_)); Plant(side, Vector3.Lerp(up0, g, Pow2(_))); Cast(last, footPos[side]); last = footPos[side]; });
            Thud(g, 0.7f + c);
            // The extra hitstop comes only with heavy charges, c of 1.25 or more.
            if (c >= 1.25f) ScreenFx.Hitstop(0.07f, 0.05f);
            Smash(g, (2.6f + 1f * c) * S, 260f * fp, Vector3.up * 10f, true, t);
            // A direct hit needs the target's foot within 6 * S of the landing point for giants,
            // or 3 * S otherwise. Titans take 300 plus 2% of max health with no knockback.
            if (t.unit != null && !t.Dead && Hydra.Flat(Foot(t), g) < (t.Giant ? 6f : 3f) * S)
                Hurt(t, (IsTitan(t) ? 300f + 0.02f * t.MaxHealth : 260f) * fp, IsTitan(t) ? Vector3.zero : Vector3.up * 9f);
            // alt is lerped from its own current value each step, so it eases toward rest.
            yield return Over(0.3f + 0.4f * c, (_, __) => { alt = Mathf.Lerp(alt, rest, Pow3(_)); Plant(side, g); });
        }

        /// <summary>The Hydra's thunderbolt: she is held in place, struck from its mouth,
        /// flung down in a blast, and the Hydra triumphs.</summary>
        IEnumerator Thunderbolt(Hydra hy, Vector3 mid, float ang)
        {
            Vector3 n = Quaternion.Euler(0, ang, 0) * Vector3.forward;
            // me and it lie 3 * S on either side of mid along n; m0 keeps the starting midpoint.
            var grip = new GrappleScope { self = this, hy = hy, n = n, m0 = mid, mid = mid, me = mid + n * (3f * S), it = mid - n * (3f * S) };
            ScreenFx.Hitstop(0.5f, 0.35f);
            yield return Over(0.8f, grip.Lift);
            ScreenFx.EndHitstopNow();
            Fx.Ring(grip.it, Fx.Rot(n, Vector3.up), 2f * S, 16f * S, 0.4f, Pal.A(Color.white, 0.5f), true, true);
            flapRate = 0f;
            yield return Over(0.4f, grip.Pin);
            Fx3D.Sparks(wrist[0], Vector3.up, 10, 9f, Color.white, PhPal.Fire, 0.05f);
            Fx3D.Sparks(wrist[1], Vector3.up, 10, 9f, Color.white, PhPal.Fire, 0.05f);
            ScreenFx.Shake(0.8f, 0.2f);
            grip.mouth = hy.NeckPoint(1, 1f);
            yield return Over(1.1f, grip.Charge);
            // These are copied out of grip only after the three phases have run.
            Vector3 me = grip.me, it = grip.it, mouth = grip.mouth;
            Vector3 dir = (me - mouth).normalized;
            // Five bolts whose widths shrink by 0.25 * S each, from 1.6 * S to 0.6 * S.
            for (int i = 0; i < 5; i++) Bolt(mouth, me + Random.insideUnitSphere * (1f * S), (1.6f - 0.25f * i) * S, 0.35f);
            Fx3D.Flash(me, HyPal.Bolt, 60f * S, 8f, 0.35f);
            Fx.Star(me, 10f * S, HyPal.BoltCore, 0.25f);
            for (int i = 0; i < 3; i++) Fx.Ring(me, Fx.Rot(dir, Vector3.up), (1f + i) * S, (14f + 6f * i) * S, 0.35f + 0.1f * i, Pal.A(HyPal.Bolt, 0.85f - 0.2f * i), true, true);
            Fx3D.Sparks(me, dir, 40, 20f, HyPal.BoltCore, HyPal.Bolt, 0.08f);
            ScreenFx.Shake(2.6f, 0.6f); ScreenFx.Hitstop(0.14f, 0.05f);
            wingAimW[0] = 0; wingAimW[1] = 0;
            grip.f0 = Centre;
            // The landing point is 8 * S along the flat part of the bolt direction from the
            // centre, raised 1.3 * S.
            grip.land = OnGround(grip.f0 + new Vector3(dir.x, 0, dir.z) * (8f * S)) + Vector3.up * (1.3f * S);
            grip.last = Centre;
            wingOpen = 0.5f; // a fixed spread the arc is keyframed to — the flaps would fight it
            yield return Over(0.45f, grip.Spiral);
            Vector3 land = grip.land;
            barrel = 0f;
            Vector3 ground = OnGround(land);
            Fx3D.Flash(ground, HyPal.Bolt, 70f * S, 9f, 0.4f);
            Fx.Star(ground + Vector3.up * (2f * S), 12f * S, HyPal.BoltCore, 0.3f);
            for (int i = 0; i < 3; i++) Fx.Ring(ground + Vector3.up * 0.5f, Fx.Rot(Vector3.up, Vector3.forward), (2f + i) * S, (24f + 8f * i) * S, 0.5f + 0.15f * i, Pal.A(i == 1 ? HyPal.BoltCore : HyPal.Bolt, 0.8f - 0.2f * i), true, i > 0);
            for (int i = 0; i < 10; i++)
            {
                Vector3 sp = OnGround(ground + Quaternion.Euler(0, i * 36f + Random.Range(-10f, 10f), 0) * Vector3.forward * (Random.Range(8f, 18f) * S));
                Bolt(ground + Vector3.up * S, sp + Vector3.up * 0.5f, 0.5f * S, 0.4f);
                Fx.GroundCrack(sp, Vector3.up, 2.5f * S, true);
            }
            SlamFx(ground, dir); Smash(ground, 13f * S, 0f, Vector3.zero, false, null);
            // Only living, non-titan foes within 13 * S are pushed away from the impact point and
            // upward.
            for (int i = 0; i < foes.Count; i++)
                if (foes[i].unit != null && !foes[i].Dead && !IsTitan(foes[i]) && Hydra.Flat(foes[i].Center, ground) < 13f * S)
                    foes[i].Push((foes[i].Center - ground).normalized * 14f + Vector3.up * 10f);
            ScreenFx.Shake(3f, 0.9f); LoseShare(0.15f); hurtT = 0.5f;
            // The triumph runs as its own coroutine alongside the crash below.
            StartCoroutine(HydraTriumph(hy, it, ground));
            // Clearing inDuel means a later TalonStomp settles to standing height rather than the
            // held altitude.
            inDuel = false;
            yield return Crash(dir, 0.6f);
        }
    }

}
