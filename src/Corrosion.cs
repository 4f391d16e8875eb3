/*
 * Add stores hit points in one of six zone meters per giant, capped at 100, and creates a state
 * entry on the first hit. Output then reports the cached multiplier. Each frame, Update drains the
 * meters once four seconds pass without an Add, coats a zone when it reaches a higher quarter
 * stage, and emits smoke or sparks. It also drags winged kaiju back, and drops the entry when
 * every meter is empty or the unit is gone. byId and all hold the same St objects, one for lookup
 * and one for iteration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FennoVio
{
    // Per-zone corrosion. The meter climbs with hits in a zone and cuts the
    // kaiju's output; each quarter of the meter shows as a new stage, and the
    // meters wear off once the hits stop. A kaiju nobody has corroded yet is
    // untouched.
    internal sealed class Corrosion : MonoBehaviour
    {
        /// <summary>
        /// These are indices into the per-zone arrays, so Zones has to stay equal to their count.
        /// </summary>
        internal const int Torso = 0, Arms = 1, Legs = 2, Head = 3, Wings = 4, Tail = 5;
        internal const int Zones = 6;

        private sealed class St
        {
            public UnitRef u;
            /// <summary>
            /// Meters range from 0 to 100. shown records the last stage painted, so a coat is only
            /// applied when a zone's stage rises.
            /// </summary>
            public readonly float[] m = new float[Zones];
            public readonly int[] shown = new int[Zones];
            /// <summary>
            /// Refresh recomputes this value, and Output reads it.
            /// </summary>
            public float out_ = 1f;
            /// <summary>
            /// This Time.time stamp holds off healing for four seconds after any hit.
            /// </summary>
            public float lastAdd;
            public float fxT;
            public Vector3 last;
            /// <summary>
            /// This is false until a foot position has been recorded, so the first frame of wing
            /// drag has nothing to compare against.
            /// </summary>
            public bool lastSet;
        }
        private static readonly Dictionary<int, St> byId = new Dictionary<int, St>();
        private static readonly List<St> all = new List<St>();

        /// <summary>
        /// With make false, a creature never hit returns null and no entry is created.
        /// </summary>
        private static St Of(UnitRef u, bool make)
        {
            if (u == null) return null;
            St s;
            if (byId.TryGetValue(u.id, out s)) return s;
            if (!make) return null;
            s = new St { u = u };
            byId[u.id] = s;
            all.Add(s);
            return s;
        }

        /// <summary>
        /// The penalty steps up by 0.15 per quarter of the meter, to 0.6 at a full meter.
        /// </summary>
        private static float Penalty(float m)
        {
            return m >= 100f ? 0.6f : m >= 75f ? 0.45f : m >= 50f ? 0.3f : m >= 25f ? 0.15f : 0f;
        }
        private static int Stage(float m)
        {
            return m >= 100f ? 4 : m >= 75f ? 3 : m >= 50f ? 2 : m >= 25f ? 1 : 0;
        }
        internal static bool HasWings(UnitRef t)
        {
            return t != null && (t.hydra != null || t.phoenix != null || t.mothra != null || t.gigan != null);
        }

        // Wings are only where the kaiju has them.
        internal static void Add(UnitRef t, int zone, float points)
        {
            // Non-giants, bio units, dead units and non-positive points are ignored.
            if (t == null || t.unit == null || t.Dead || !t.Giant || t.bio != null || points <= 0f) return;
            if (zone == Wings && !HasWings(t)) zone = Torso;
            var s = Of(t, true);
            if (s == null) return;
            // Points are scaled by the configured multiplier before the cap.
            s.m[zone] = Mathf.Min(100f, s.m[zone] + points * Plugin.BiCorrosion.Value);
            s.lastAdd = Time.time;
            Refresh(s);
        }

        internal static bool Any { get { return all.Count > 0; } }
        internal static float Meter(UnitRef t, int zone)
        {
            var s = Of(t, false);
            return s == null ? 0f : s.m[zone];
        }

        // What share of his output a corroded kaiju still has.
        internal static float Output(UnitRef by)
        {
            if (all.Count == 0 || by == null) return 1f;
            var s = Of(by, false);
            return s == null ? 1f : s.out_;
        }
        /// <summary>
        /// Take a single Legs meter at 80: worst is 0.45, the average is 0.45/6 = 0.075, so output
        /// is 1 − (0.225 + 0.0375) = 0.7375. With every zone full, output is 0.4. The average
        /// always divides by all six zones.
        /// </summary>
        private static void Refresh(St s)
        {
            float worst = 0f, sum = 0f;
            for (int i = 0; i < Zones; i++) { float p = Penalty(s.m[i]); worst = Mathf.Max(worst, p); sum += p; }
            // The worst zone and the average over all zones weigh half each.
            s.out_ = 1f - (worst * 0.5f + (sum / Zones) * 0.5f);
        }

        /// <summary>
        /// This gives a rough world point for a zone from the aim point, the feet, the facing, the
        /// scale g and the girth gi. Paired zones pick a random side, and the torso gets random
        /// jitter.
        /// </summary>
        private static Vector3 ZoneAt(UnitRef u, int zone)
        {
            Vector3 aim = Behemoth.Aim(u), foot = Behemoth.Foot(u), fw = KaijuOps.Facing(u);
            Vector3 ri = Vector3.Cross(Vector3.up, fw);
            float g = KaijuOps.ScaleOf(u), gi = KaijuOps.Girth(u);
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            switch (zone)
            {
                case Arms: return aim + ri * (side * gi) + fw * (0.5f * gi) + Vector3.up * (0.4f * g);
                case Legs: return foot + ri * (side * 0.6f * gi) + Vector3.up * (1.6f * g);
                case Head: return aim + Vector3.up * (2.6f * g) + fw * (1.2f * g);
                case Wings: return aim + ri * (side * 2.2f * gi) + Vector3.up * (1.5f * g) - fw * (0.5f * g);
                case Tail: return foot - fw * (1.6f * gi) + Vector3.up * (1.2f * g);
                default: return aim + fw * (0.6f * gi) + UnityEngine.Random.insideUnitSphere * (0.5f * gi);
            }
        }

        private void Update()
        {
            if (all.Count == 0) return;
            float t = Time.time, dt = Time.deltaTime;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var s = all[i];
                var u = s.u;
                // A gone unit is removed from both collections together.
                if (u == null || u.unit == null || u.Dead) { if (u != null) byId.Remove(u.id); all.RemoveAt(i); continue; }
                bool mach = KaijuAid.Machine(u);
                bool bio = u.beast != null || u.orga != null || u.sgod != null || u.mothra != null;
                // Nobody hit in a while: the meters wear off, faster on living flesh.
                float heal = t - s.lastAdd < 4f ? 0f : (bio ? 4.5f : 2.2f) * dt;
                float total = 0f;
                float scale = KaijuOps.ScaleOf(u);
                for (int z = 0; z < Zones; z++)
                {
                    // Empty zones are skipped, so their shown stage stays at whatever it last was.
                    if (s.m[z] <= 0f) continue;
                    s.m[z] = Mathf.Max(0f, s.m[z] - heal);
                    total += s.m[z];
                    int st = Stage(s.m[z]);
                    if (st > s.shown[z])
                    {
                        // New damage at this zone reads at once; the worsening afterwards is the smoke and sparks.
                        try
                        {
                            var p = ZoneAt(u, z);
                            Color dark = mach ? new Color(0.2f, 0.17f, 0.1f, 0.85f) : new Color(0.1f, 0.12f, 0.04f, 0.85f);
                            Color lit = mach ? new Color(0.35f, 0.24f, 0.08f, 0.7f) : new Color(0.3f, 0.34f, 0.06f, 0.7f);
                            Bleeding.Coat(u, p, (0.8f + 0.45f * st) * scale, dark, lit, 10f + 5f * st);
                        }
                        catch (Exception e) { Plugin.WarnOnce("corrode", "Corrosion patch failed: " + e.Message); }
                    }
                    // shown also falls as a meter drains, so climbing back into a stage coats that
                    // zone again.
                    s.shown[z] = st;
                    // The per-frame chance is dt × (0.5 + 0.04m). At m = 50 that is about 2.5
                    // effects a second.
                    if (s.m[z] > 12f && UnityEngine.Random.value < dt * (0.5f + s.m[z] * 0.04f))
                    {
                        var p = ZoneAt(u, z);
                        if (mach)
                        {
                            Fx3D.Sparks(p, Vector3.up + UnityEngine.Random.insideUnitSphere, 2, 5f, Color.white, new Color(1f, 0.7f, 0.2f), 0.035f);
                            if (UnityEngine.Random.value < 0.3f) Fx3D.Puff(p, Vector3.up * 2f, 0.4f * scale, 1.2f * scale, 0.9f,
                                new Color(0.2f, 0.2f, 0.18f, 0.4f), new Color(0.1f, 0.1f, 0.1f, 0f), false);
                        }
                        else Fx3D.Puff(p, Vector3.up * (2f + UnityEngine.Random.value * 2f) + UnityEngine.Random.insideUnitSphere, 0.35f * scale, 1.3f * scale, 1.1f,
                            new Color(0.75f, 0.85f, 0.35f, 0.35f), new Color(0.5f, 0.55f, 0.2f, 0f), false);
                    }
                }
                Refresh(s);
                // Gone wings drag: a creature whose wings are gone does not keep skimming.
                float wv = s.m[Wings] / 100f;
                if (wv > 0.05f && HasWings(u))
                {
                    var f = Behemoth.Foot(u);
                    if (s.lastSet)
                    {
                        var d = f - s.last; d.y = 0f;
                        // A large jump is a teleport, not travel; only ordinary movement is dragged back.
                        if (d.magnitude < 4f * scale && d.sqrMagnitude > 1e-6f)
                            KaijuOps.Shift(u, -d * (0.4f * wv));
                    }
                    // The foot is read again after the shift, so the next frame measures from
                    // where the kaiju ended up.
                    s.last = Behemoth.Foot(u);
                    s.lastSet = true;
                }
                else s.lastSet = false;
                // Once the entry is removed, Output returns 1 again for this kaiju.
                if (total <= 0f) { byId.Remove(u.id); all.RemoveAt(i); }
            }
        }
    }
}
