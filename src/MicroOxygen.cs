using System.Collections.Generic;
using UnityEngine;

namespace FennoVio {
    // Each giant unit keeps one meter per body zone. Points bled into a zone fill its meter (a quarter
    // also spills into the torso); fuller meters raise the damage the unit takes (10% at 25, 20% at 50,
    // 30% at 75, 40% at 100) and, from 50 up, take back part of any life it regains. Meters drain again
    // once nothing has landed for a few seconds.
    internal sealed class MicroOxygen : MonoBehaviour {
        internal const int Torso = 0, Arms = 1, Legs = 2, Head = 3, Wings = 4, Tail = 5, Zones = 6;
        private sealed class St {
            public UnitRef u;
            public readonly float[] m = new float[Zones];
            public readonly int[] shown = new int[Zones];
            /// <summary>
            /// taken = 1 means no change to damage. A lastPool of -1 marks that no reading has been
            /// taken yet.
            /// </summary>
            public float lastAdd, fxT, taken = 1f, regenLoss, lastPool = -1f;
        }
        /// <summary>
        /// byId and all always hold the same St objects. The list allows backward iteration with
        /// removal.
        /// </summary>
        private static readonly Dictionary<int, St> byId = new Dictionary<int, St>();
        private static readonly List<St> all = new List<St>();

        private static St Of(UnitRef u, bool make) {
            if (u == null) return null;
            St s; if (byId.TryGetValue(u.id, out s)) return s; if (!make) return null;
            s = new St { u = u }; byId[u.id] = s; all.Add(s); return s;
        }

        private static float Penalty(float m) { return m >= 100f ? .4f : m >= 75f ? .3f : m >= 50f ? .2f : m >= 25f ? .1f : 0; }
        private static float RegenLoss(float m) { return m >= 100f ? .7f : m >= 75f ? .5f : m >= 50f ? .25f : 0; }
        private static int Stage(float m) { return m >= 100f ? 4 : m >= 75f ? 3 : m >= 50f ? 2 : m >= 25f ? 1 : 0; }

        // Bleed points that landed in a zone. points is unscaled; the caller already chose the zone.
        internal static void Add(UnitRef t, int zone, float points) {
            if (t == null || t.unit == null || t.Dead || !t.Giant || t.dest != null || points <= 0f) return;
            if (zone == Wings && !Corrosion.HasWings(t)) zone = Torso;
            // Negative settings clamp to 0. A machine with a hydra gets 0.5 × 0.6 = 0.3. With a
            // setting of 1, 20 points on a machine's arm add 10 to Arms and 2.5 to Torso.
            float scale = Mathf.Max(0f, Plugin.DeDeterioration.Value);
            if (KaijuAid.Machine(t)) scale *= .5f;
            if (t.hydra != null) scale *= .6f;
            var s = Of(t, true); if (s == null) return;
            s.m[zone] = Mathf.Min(100f, s.m[zone] + points * scale);
            // Torso hits do not spill into themselves.
            if (zone != Torso) s.m[Torso] = Mathf.Min(100f, s.m[Torso] + points * scale * .25f);
            s.lastAdd = Time.time; Refresh(s);
        }

        internal static bool Any { get { return all.Count > 0; } }
        internal static float Meter(UnitRef t, int zone) { var s = Of(t, false); return s == null ? 0 : s.m[zone]; }
        internal static float Worst(UnitRef t) {
            var s = Of(t, false); if (s == null) return 0;
            float w = 0; for (int i = 0; i < Zones; i++) w = Mathf.Max(w, s.m[i]); return w;
        }
        internal static float Taken(UnitRef t) {
            if (all.Count == 0 || t == null) return 1f;
            var s = Of(t, false); return s == null ? 1f : s.taken;
        }

        private static void Refresh(St s) {
            float worst = 0, sum = 0, lost = 0;
            for (int i = 0; i < Zones; i++) {
                float p = Penalty(s.m[i]); worst = Mathf.Max(worst, p); sum += p;
                lost = Mathf.Max(lost, RegenLoss(s.m[i]));
            }
            // Half the worst zone penalty plus half the average penalty. One zone at 100 gives eff
            // 0.2 + 0.067 ≈ 0.267, so taken ≈ 1.36. All zones at 100 give eff 0.4, so taken ≈
            // 1.67.
            float eff = worst * .5f + sum / Zones * .5f;
            if (s.u != null && KaijuAid.Machine(s.u)) { eff *= .6f; lost *= .6f; }
            // The 0.5 floor caps the multiplier at 2×.
            s.taken = 1f / Mathf.Max(.5f, 1f - eff);
            s.regenLoss = lost;
        }

        private static Vector3 ZoneAt(UnitRef u, int zone) {
            Vector3 mid = Behemoth.Aim(u), foot = Behemoth.Foot(u);
            Vector3 fwd = KaijuOps.Facing(u), side = Vector3.Cross(Vector3.up, fwd);
            float sc = KaijuOps.ScaleOf(u), gi = KaijuOps.Girth(u);
            // Paired zones pick a side at random on each call.
            float s = Random.value < .5f ? -1f : 1f;
            switch (zone) {
                case Arms: return mid + side * (s * gi) + fwd * (.5f * gi) + Vector3.up * (.4f * sc);
                case Legs: return foot + side * (s * .6f * gi) + Vector3.up * (1.6f * sc);
                case Head: return mid + Vector3.up * (2.6f * sc) + fwd * (1.2f * sc);
                case Wings: return mid + side * (s * 2.2f * gi) + Vector3.up * (1.5f * sc) - fwd * (.5f * sc);
                case Tail: return foot - fwd * (1.6f * gi) + Vector3.up * (1.2f * sc);
                default: return mid + fwd * (.6f * gi) + Random.insideUnitSphere * (.5f * gi);
            }
        }

        private void Update() {
            // All state is dropped once no battle is running.
            if (!Game.BattleRunning) { if (all.Count > 0) { all.Clear(); byId.Clear(); } return; }
            if (all.Count == 0) return;
            float now = Time.time, dt = Time.deltaTime;
            for (int i = all.Count - 1; i >= 0; i--) {
                var s = all[i]; var u = s.u;
                if (u == null || u.unit == null || u.Dead) { if (u != null) byId.Remove(u.id); all.RemoveAt(i); continue; }
                bool mech = KaijuAid.Machine(u);
                // A full meter takes 100 / 1.6 = 62.5 s of drain to empty.
                float drain = now - s.lastAdd < 6f ? 0f : 1.6f * dt; // meters slowly drain when nothing bleeds in
                float sum = 0;
                float scale = KaijuOps.ScaleOf(u);
                for (int z = 0; z < Zones; z++) {
                    if (s.m[z] <= 0f) continue;
                    s.m[z] = Mathf.Max(0f, s.m[z] - drain); sum += s.m[z];
                    // Reaching a new stage leaves a stain on the zone and a violet bolt.
                    int stage = Stage(s.m[z]);
                    // Effects play only on a rise. shown also follows the stage back down, so
                    // climbing again replays them.
                    if (stage > s.shown[z]) {
                        // A failing effect must not stop the meter and regen bookkeeping below.
                        try {
                            Vector3 p = ZoneAt(u, z);
                            Bleeding.Coat(u, p, (.8f + .45f * stage) * scale, mech ? new Color(.16f, .12f, .16f, .85f) : new Color(.08f, .03f, .08f, .88f), mech ? new Color(.3f, .16f, .32f, .7f) : new Color(.32f, .08f, .3f, .72f), 12f + 5f * stage);
                            Glyphs.Bolt(p, p + Random.onUnitSphere * 1.5f * scale, .06f * scale, Pal.A(DePal.Violet, .9f), DePal.Core, .4f * scale, 1, .12f);
                        } catch (System.Exception e) { Plugin.WarnOnce("microoxy", "Micro-Oxygen patch failed: " + e.Message); }
                    }
                    s.shown[z] = stage;
                    // At 50 the expected rate is about 2.5 puffs per second; at 100 it is about
                    // 4.5.
                    if (s.m[z] > 10f && Random.value < dt * (.5f + s.m[z] * .04f)) {
                        Vector3 p = ZoneAt(u, z);
                        // Only where the player can see the spot.
                        if (Vfx.Seen(p, 4f * scale)) {
                            if (mech) Fx3D.Sparks(p, Vector3.up + Random.insideUnitSphere, 2, 5f, Color.white, DePal.Magenta, .035f);
                            Fx3D.Puff(p, Vector3.up * (1.6f + Random.value * 1.6f) + Random.insideUnitSphere, .3f * scale, 1.2f * scale, 1.2f, new Color(.6f, .3f, .85f, .32f), new Color(.3f, .1f, .45f, 0), false);
                            if (Random.value < .25f) Glyphs.Bolt(p, p + Random.onUnitSphere * .8f * scale, .04f * scale, Pal.A(DePal.Magenta, .8f), DePal.Core, .3f * scale, 0, .06f);
                        }
                    }
                }
                // Runs after the drain, so taken and regenLoss follow the drained meters.
                Refresh(s);
                // Part of any life regained since the last frame is taken back again.
                float pool = KaijuOps.Pool(u);
                // The 0.01 margin ignores tiny rises. The first frame only records a baseline.
                if (s.lastPool >= 0f && s.regenLoss > 0f && pool > s.lastPool + .01f) {
                    float loss = (pool - s.lastPool) * s.regenLoss;
                    // Passed as a fraction of the current pool. A rise from 500 to 600 at 0.5
                    // gives a loss of 50, passed as 50/600 ≈ 0.083.
                    if (loss > 0f && pool > 1f) KaijuOps.Bleed(null, u, Mathf.Clamp01(loss / pool));
                    // Re-read so the next frame compares against the pool after the take-back.
                    pool = KaijuOps.Pool(u);
                }
                s.lastPool = pool;
                // Once every meter has drained to zero, the unit's entry is dropped.
                if (sum <= 0f) { byId.Remove(u.id); all.RemoveAt(i); }
            }
        }
    }
}
