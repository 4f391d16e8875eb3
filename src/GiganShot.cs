using System;
using UnityEngine;

namespace FennoVio;

/// <summary>
/// Gigan's introduction, and a memory. A second camera renders over the splendour
/// through a pair of black bars; a letterbox, a finger in the air, a name laid to
/// music. It is built for exactly one figure and asks no one.
/// </summary>
internal sealed class GiganShot : MonoBehaviour
{
    static GiganShot active;

    Camera bars;
    Camera cam;
    Func<Vector3> eye;
    Func<Vector3> look;
    float age, life;
    float fov;
    float jolt;
    float push, pushK;
    Vector3 joltDir;

    public static bool Active => active != null;

    /// <summary>Takes the screen for <paramref name="seconds"/>. One shot at a time.</summary>
    public static GiganShot Begin(float seconds, Func<Vector3> eye, Func<Vector3> look,
        float fov, Color tint)
    {
        // One shot at a time: while another is live this returns null rather than stacking a
        // second pair of cameras.
        if (active != null) return null;
        // Without a main camera to copy there is nothing to view, so no object is made.
        Camera src = ScreenFx.Cam;
        if (src == null) return null;
        var go = new GameObject("TAE_GiganShot");
        var s = go.AddComponent<GiganShot>();
        s.eye = eye;
        s.look = look;
        s.life = seconds;
        s.fov = fov;
        try
        {
            // The camera over the top copies what the main one saw: nothing new is
            // set up here, only viewed.
            var barGo = new GameObject("bars");
            barGo.transform.SetParent(go.transform, false);
            s.bars = barGo.AddComponent<Camera>();
            s.bars.clearFlags = CameraClearFlags.SolidColor;
            s.bars.backgroundColor = Color.black;
            s.bars.cullingMask = 0;                 // draws nothing, only the black
            // The bars camera sits one step below the shot camera. It clears the whole screen
            // black, and the shot then draws over only its middle band.
            s.bars.depth = src.depth + 18f;
            s.bars.useOcclusionCulling = false;

            var shotGo = new GameObject("shot");
            shotGo.transform.SetParent(go.transform, false);
            s.cam = shotGo.AddComponent<Camera>();
            s.cam.CopyFrom(src);
            s.cam.depth = src.depth + 19f;          // over the other camera
            s.cam.targetTexture = null;
            // y 0.12 and height 0.76 leave a 12% black bar at the top and at the bottom (0.12 +
            // 0.76 + 0.12 = 1).
            s.cam.rect = new Rect(0f, 0.12f, 1f, 0.76f);
            s.cam.fieldOfView = fov;
            s.cam.nearClipPlane = 0.2f;
            s.cam.useOcclusionCulling = false;
            s.Place();
        }
        catch (Exception e)
        {
            Plugin.WarnOnce("gishot", "Gigan's cut-ins unavailable: " + e);
            UnityEngine.Object.Destroy(go);
            return null;
        }
        // Set only once both cameras exist. A failed start therefore never holds the slot.
        active = s;
        Fx3D.Flash(look(), tint, 40f, 2f, 0.2f);
        return s;
    }

    /// <summary>A blow lands: a small shudder of the lens, back to rest.</summary>
    public void Jolt(float k) { jolt = Mathf.Max(jolt, k); joltDir = UnityEngine.Random.onUnitSphere; }

    /// <summary>Sets how far the camera eases in toward what it looks at.</summary>
    public void Push(float k) { pushK = k; }

    public void End()
    {
        // Uses Unity's null check, so calling End on a shot that has already gone does nothing.
        if (this != null) UnityEngine.Object.Destroy(base.gameObject);
    }

    void OnDestroy()
    {
        // Clears the slot only if this shot holds it.
        if (active == this) active = null;
    }

    void Place()
    {
        Vector3 a = eye(), b = look();
        Vector3 dir = b - a;
        // If eye and look coincide, forward is used so the push offset is still defined.
        if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
        // One place a frame only: the jolt is added for the frame, and lands back.
        Vector3 ewhere = a + dir * (0.35f * push) + joltDir * (jolt * 0.8f);
        cam.transform.position = ewhere;
        cam.transform.rotation = Quaternion.LookRotation(b - ewhere, Vector3.up)
            * Quaternion.Euler(0f, 0f, Mathf.Sin(age * 40f) * jolt * 3f);
        // A full push narrows the view by 12%, e.g. a fov of 40 becomes 35.2.
        cam.fieldOfView = fov * (1f - 0.12f * push);
    }

    void LateUpdate()
    {
        // Unscaled time, so the shot keeps its length when game time is slowed or paused.
        float dt = Time.unscaledDeltaTime;
        age += dt;
        // Jolt falls by 3 a second, so a jolt of 1 is gone in about a third of a second.
        jolt = Mathf.MoveTowards(jolt, 0f, dt * 3f);
        push = Mathf.MoveTowards(push, pushK, dt * 1.5f);
        // Checked before Place, so no frame is placed past the shot's life.
        if (age >= life) { UnityEngine.Object.Destroy(base.gameObject); return; }
        try { Place(); }
        catch (Exception e)
        {
            Plugin.WarnOnce("gishotrun", "Gigan's cut-in stopped: " + e);
            UnityEngine.Object.Destroy(base.gameObject);
        }
    }
}
