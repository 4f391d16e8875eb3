/*
 * A feeler hunts on its own. While it holds nothing, it searches at most every half second for the
 * nearest living foe that is not a titan, lies within 17 * S of its base, and is not already held.
 * A held foe then runs through a timeline counted by ownT. This code sets only td.w, the blend
 * from idle curl toward reaching, and td.want, the point reached for; the limb itself is laid
 * elsewhere from those two values.
 */
using UnityEngine;

namespace FennoVio
{
    // ---- the feelers' own hunting ----
    internal partial class Biollante : MonoBehaviour, IKaiju, IClashRole
    {
        // A feeler picks the nearest small foe in reach that nothing else
        // holds, winds back, lashes it, then lifts it shaking and flings it.
        void TendrilOwn(Tendril td, int i, float dt)
        {
            float t = Time.time;
            var axis = Quaternion.Euler(0f, yaw + td.ang, 0f) * Vector3.forward;
            var baseAt = RootPos + axis * (3.4664202f * S) + Vector3.up * (3.2f * S);
            // A negative ownT means no prey, and w stays at zero while none is found.
            if (td.ownT < 0f)
            {
                td.w = 0f;
                if (t < td.nextAt || under > 0.1f || air > 0.5f) return;
                td.nextAt = t + 0.5f;
                UnitRef best = null;
                float bestD = 17f * S;
                for (int k = 0; k < foes.Count; k++)
                {
                    var f = foes[k];
                    if (!Alive(f) || IsTitan(f)) continue;
                    float d = (f.Center - baseAt).magnitude;
                    if (d < bestD && !Taken(f)) { bestD = d; best = f; }
                }
                if (best == null) return;
                td.prey = best;
                td.ownT = 0f;
            }

            td.ownT += dt;
            var prey = td.prey;
            if (!Alive(prey)) { td.prey = null; td.ownT = -1f; td.nextAt = t + 1f; return; }
            // The timeline runs like this: from 0 to 0.35 the feeler winds back, from 0.35 to 0.5
            // it lashes, on crossing 0.5 it strikes, then it lifts and shakes the prey until 1.6,
            // when it throws.
            float e = td.ownT;
            if (e < 0.35f)
            {
                // wind back, away from the prey
                td.w = 0.25f;
                td.want = baseAt - (prey.Center - baseAt).normalized * (3f * S) + Vector3.up * (6f * S)
                          + Random.insideUnitSphere * (0.3f * S);
                return;
            }
            if (e < 0.5f)
            {
                // the lash
                td.w = 1f;
                td.want = prey.Center;
                return;
            }
            // This is true only on the frame e crosses 0.5, so the hit lands once. With dt 0.02
            // and e 0.51, the check sees 0.49.
            if (e - dt < 0.5f)
            {
                Hurt(prey, Dmg(160f), Vector3.zero);
                SapBurst(prey.Center, Vector3.up, 3);
                Fx3D.Sparks(prey.Center, Vector3.up, 3, 5f, BiPal.Tooth, BiPal.Crimson, 0.04f);
            }
            if (!Alive(prey)) { td.prey = null; td.ownT = -1f; td.nextAt = t + 0.8f; return; }

            // lift it, shaking, then throw it
            td.w = 1f;
            // Lift eases from 0 to 1 between e 0.5 and e 1, and it scales both the height and the
            // shake.
            float lift = Fx.SS(0.5f, 1f, e);
            td.want = baseAt + axis * (5f * S) + Vector3.up * (13f * S * lift)
                      + Vector3.Cross(Vector3.up, axis) * (Mathf.Sin(e * 22f) * 1.6f * S * lift);
            if (e > 1.6f)
            {
                var throwDir = (axis + Vector3.up * 0.5f).normalized;
                Hydra.Fling(prey, throwDir * 26f);
                td.prey = null;
                td.ownT = -1f;
                td.w = 0f;
                // The cooldown is 1.2 to 3 seconds, or 0.72 to 1.8 seconds when Desperate.
                td.nextAt = t + Random.Range(1.2f, 3f) * (Desperate ? 0.6f : 1f);
            }
        }

        // whether a vine or a feeler already holds this foe
        bool Taken(UnitRef o)
        {
            for (int k = 0; k < 4; k++)
                if (ReferenceEquals(vines[k].prey, o)) return true;
            for (int k = 0; k < 3; k++)
                if (ReferenceEquals(tendrils[k].prey, o)) return true;
            return false;
        }
    }
}
