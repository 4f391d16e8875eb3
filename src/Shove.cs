namespace FennoVio;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ground shove for giants: eases the unit along XZ over a short time,
/// advancing each frame, with kick-dust under its feet.
/// Usage: Shove.Send(tu, awayDir, dist, seconds).
/// </summary>
internal sealed class Shove : MonoBehaviour
{
    private static Shove runner;

    // One job per unit: an overlapping, longer shove chains its direction into
    // the running job instead of starting a second one.
    private sealed class J
    {
        public UnitRef t;
        public Vector3 dir;
        public float dist, secs, t0, done, dustAt;
    }

    private static readonly List<J> jobs = new List<J>();

    internal static void Send(UnitRef t, Vector3 dir, float dist, float secs = 0.35f)
    {
        if (t == null || t.unit == null || t.Dead || !t.Giant) return;
        if (Flung.Flying(t) || Combat.IsHeld(t)) return;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.000001f || dist <= 0f) return;
        dir.Normalize();
        // Created on first use and kept across scene loads, so Update keeps driving jobs.
        if (runner == null)
        {
            GameObject go = new GameObject("TAE_Shove");
            DontDestroyOnLoad(go);
            runner = go.AddComponent<Shove>();
        }
        for (int i = 0; i < jobs.Count; i++)
        {
            J j = jobs[i];
            if (!ReferenceEquals(j.t, t)) continue;
            float left = j.dist - j.done;
            if (left >= dist) return;     // new shove is shorter: ignore
            // Weighted by distance: 2 left along +X plus a new 4 along +Z gives (2,0,4),
            // normalised.
            j.dir = (j.dir * left + dir * dist).normalized;   // chain directions
            j.dist = dist;                                    // longest demand
            // Restarts the ease from the unit's current spot, so it travels the full new distance.
            j.done = 0f;
            // The floor keeps the divide in Update finite.
            j.secs = Mathf.Max(0.05f, secs);
            j.t0 = Time.time;
            return;
        }
        jobs.Add(new J { t = t, dir = dir, dist = dist,
                         secs = Mathf.Max(0.05f, secs), t0 = Time.time });
    }

    /// <summary>True while a shove job is travelling this unit.</summary>
    internal static bool Shoving(UnitRef t)
    {
        for (int i = 0; i < jobs.Count; i++)
            if (ReferenceEquals(jobs[i].t, t)) return true;
        return false;
    }

    private void Update()
    {
        for (int i = jobs.Count - 1; i >= 0; i--)
        {
            J j = jobs[i];
            if (j.t == null || j.t.unit == null || j.t.Dead ||
                Flung.Flying(j.t) || Combat.IsHeld(j.t))
            { jobs.RemoveAt(i); continue; }
            float p = Mathf.Clamp01((Time.time - j.t0) / j.secs);
            // At p = 0.5 the unit has covered 75% of dist.
            float want = j.dist * (1f - (1f - p) * (1f - p));   // ease-out
            // Only the increment since last frame is applied, so the steps sum to dist.
            float step = want - j.done;
            j.done = want;
            if (step > 0f) KaijuOps.Shift(j.t, j.dir * step);
            // dustAt starts at 0, so the first frame puffs, then every 0.08 s.
            if (Time.time > j.dustAt)
            {
                j.dustAt = Time.time + 0.08f;
                Fx3D.DustPuff(Behemoth.Foot(j.t),
                    Mathf.Max(0.6f, KaijuOps.Girth(j.t) * 0.5f) * Titans.Smoke);
            }
            if (p >= 1f) jobs.RemoveAt(i);
        }
    }
}
