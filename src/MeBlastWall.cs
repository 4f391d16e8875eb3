using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    /// <summary>
    /// Mecha-Me's Atomic Blast - a detonation ring blown out from the stomp with billows
    /// of smoke behind it. The ground front sweeps outward over a fixed time; each foe is
    /// hurt once as the front reaches it, and the smaller ones are thrown or pushed and
    /// keep burning for a while afterwards.
    /// </summary>
    internal class MeBlastWall : MonoBehaviour
    {
        private Mechanoid owner;
        private Vector3 g, c;
        private float R;
        private float t, puffT, colT;
        private readonly List<UnitRef> foes = new List<UnitRef>(64);
        private readonly HashSet<int> done = new HashSet<int>();
        private readonly List<UnitRef> burning = new List<UnitRef>(16);
        private float burnT;
        private int burns;

        /// <summary>
        /// foes is copied, so the caller may reuse its list; direct is marked done so the front
        /// never hurts it a second time.
        /// </summary>
        public static void Launch(Mechanoid owner, Vector3 g, Vector3 c, float radius,
            List<UnitRef> foes, UnitRef direct)
        {
            var go = new GameObject("TAE_MeBlastWall");
            var W = go.AddComponent<MeBlastWall>();
            W.owner = owner; W.g = g; W.c = c; W.R = radius;
            W.foes.AddRange(foes);
            if (direct != null) W.done.Add(direct.id);    // struck already - playback only

            // Three canted bands (a single flat ring read like a dinner plate): white
            // overpressure leads hot red and the advancing dust sheet - listed leading-edge
            // first so it wins the draw budget.
            Quaternion rot = Fx.Rot(Vector3.up, Vector3.forward);
            // For k = 0, 1, 2 the bands sit 0.3, 0.5 and 0.7 up, with radius R, 0.85R and 0.7R and
            // thickness 1.5, 1.8 and 2.1.
            for (int k = 0; k < 3; k++)
            {
                Vector3 at = g + Vector3.up * (0.3f + 0.2f * k);
                Quaternion ring_rot = rot;
                float spin = 2.0f;
                float r2 = radius * (1f - 0.15f * k), thick = 1.5f + 0.3f * k;
                Color tint = k == 0 ? Color.white : (k == 1 ? MePal.Rage : BePal.Dust);
                // The white and red bands glow additive; the dust sheet is drawn opaque.
                Fx.Ring(at, ring_rot, spin, r2, thick, Pal.A(tint, 0.6f), k < 2);       // white band = the cloud body
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            // With the owner gone the whole effect ends, including any pending burn ticks.
            if (owner == null) { Destroy(gameObject); return; }

            // The ground front - slow enough to read as the shockwave it is, far enough
            // to be showy (the banded rings above run off this radius)
            float want = R * Fx.Out(Mathf.Clamp01(t / 1.6f));
            float smoke = Titans.Smoke;

            // Puffs and blast damage stop at 1.7 s, just after the front has reached R.
            if (t < 1.7f)
            {
                puffT -= dt;
                if (puffT <= 0f)
                {
                    // A burst of 6 puff pairs every 0.045 s along the front.
                    puffT = 0.045f;
                    for (int i = 0; i < 6; i++)
                    {
                        float a = Random.value * Mathf.PI * 2f;
                        Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        Vector3 at = g + dir * want;
                        // bright fire puff on the leading edge, thrown outward ahead of the dust
                        Fx3D.Puff(at + Vector3.up, dir * 9f + Vector3.up * 4f, 2.5f,
                            7f * smoke + 1f, 1.2f, new Color(1f, 0.25f, 0.12f),
                            new Color(0.5f, 0.03f, 0.03f), true);
                        // dust bursts back ahead of that plasma, not just behind it
                        Fx3D.Puff(at - dir * 3f + Vector3.up * 2f, dir * 5f + Vector3.up * 6f, 3f,
                            9f * smoke + 1f, 1.8f, BePal.Dust, BePal.DustDark, false);
                        if (i == 0) Fx3D.Fireball(at + Vector3.up, 2f, false);
                        if (i == 1 && Random.value < 0.5f)
                            Fx.Line(at, at + Vector3.up * Random.Range(3f, 7f) + Random.insideUnitSphere * 2f,
                                0.3f, Pal.A(MePal.Rage, 0.8f), 0.12f, true);
                    }
                    // The shake fades from 1.5 at t = 0 to 0.3 at t = 1.7.
                    ScreenFx.Shake(1.2f * (1f - t / 1.7f) + 0.3f, 0.15f);
                }

                // Blast damage: heavy and falling off with distance, everything takes it.
                // Giants only take the damage; smaller bodies are also thrown or pushed and set burning.
                for (int i = 0; i < foes.Count; i++)
                {
                    UnitRef u = foes[i];
                    // Each unit is hurt once, keyed by id, however many frames the front spends
                    // past it.
                    if (u == null || u.unit == null || u.Dead || done.Contains(u.id)) continue;
                    // Distance is measured flat, so height above the ground never shields a unit.
                    Vector3 f = Behemoth.Foot(u) - g; f.y = 0f;
                    float d = f.magnitude;
                    if (d > want) continue;

                    done.Add(u.id);
                    // k runs from 1 at the centre to 0.25 at R: damage 880 + 10% of max health at
                    // the centre, 340 + 2.5% at the edge.
                    float k = 1f - 0.75f * Mathf.Clamp01(d / R);
                    // A unit right at the centre is thrown along forward rather than dividing by
                    // zero.
                    Vector3 dir = d > 0.01f ? f / d : Vector3.forward;
                    bool big = u.Giant || Hydra.SizeOf(u) >= 3.5f;
                    owner.Hurt(u, 160f + 720f * k + 0.1f * u.MaxHealth * k, Vector3.zero);
                    // Checked again after the hit, so a unit killed by it is neither thrown nor
                    // set burning.
                    if (big || u.unit == null || u.Dead) continue;

                    burning.Add(u);
                    // Below 55% health the unit is flung, otherwise only pushed; the Max keeps the
                    // threshold positive when MaxHealth is 0.
                    if (u.Health < 0.55f * Mathf.Max(1f, u.MaxHealth))
                    {
                        Hydra.Fling(u, dir * (22f + 14f * k) + Vector3.up * (12f + 10f * k));
                        Crater.Track(u, Hydra.SizeOf(u));               // and ploughs a groove
                    }
                    else
                        u.Push(dir * (7f * k) + Vector3.down * 4f);     // no Elevate, no lifeless float
                    HyFall.Smolder(u, 4f, BlastKind.Fire);              // and the body smokes when it lands
                }
            }

            // one-off SMOKE COLUMN rearing up from where he stood (capped so the fade-in
            // column stays a single mushroom, not a conveyor of new blooms), plus a flash
            colT -= dt;
            // A puff every 0.07 s until 2.6 s; lift climbs 20 per second to its cap of 34 at 1.7
            // s, and puffs are fiery only during the first second.
            if (colT <= 0f && t < 2.6f)
            {
                colT = 0.07f;
                float lift = Mathf.Min(34f, t * 20f);
                Fx3D.Puff(c + Vector3.up * lift * Random.value + Random.insideUnitSphere * 2.5f,
                    Vector3.up * 7f, 4f, 9f * smoke + 1f, 2f,
                    t < 1f ? new Color(1f, 0.3f, 0.12f) : new Color(0.4f, 0.3f, 0.3f),
                    new Color(0.12f, 0.08f, 0.08f), t < 1f);
            }

            // the impact fire found them: they burn for a while
            if (t >= 1.7f)
            {
                burnT -= dt;
                // burnT starts at 0, so burning ticks at 1.7 s and then every 0.6 s, four ticks in
                // all: 120 damage per unit, the last near 3.5 s.
                if (burnT <= 0f && burns < 4)
                {
                    burnT = 0.6f; burns++;
                    for (int i = 0; i < burning.Count; i++)
                    {
                        UnitRef u = burning[i];
                        if (u.unit == null || u.Dead) continue;
                        owner.Hurt(u, 30f, Vector3.zero);
                        Fx3D.Embers(u.Center, 2, 0.5f, false);
                    }
                }
            }

            // 4.5 s outlasts the last burn tick and the smoke column.
            if (t > 4.5f) Destroy(gameObject);
        }
    }
}
