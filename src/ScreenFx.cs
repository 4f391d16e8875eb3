using System;
using UnityEngine;

namespace FennoVio;

// Full-screen hit effects (hitstop, camera shake, impact frames, colour wash). The overlay
// layers are quads parked in front of the active camera each LateUpdate; the persistent host
// object is named "TAE_Screen".
internal class ScreenFx : MonoBehaviour
{
    /// <summary>
    /// Looked up at most once per frame. The cache is dropped when its camera has been destroyed,
    /// because Unity's null check is true then.
    /// </summary>
    public static Camera Cam
    {
        get
        {
            if (camFrame == Time.frameCount && cam != null) return cam;
            camFrame = Time.frameCount;
            cam = Camera.main;
            if (cam == null)
            {
                // no main camera: take the deepest active camera that draws to the screen and
                // isn't one of our own "TAE_" objects
                float best = float.MinValue;
                // Only cameras that draw to the screen count (no render texture). Our own "TAE_"
                // roots are skipped so the overlay host can never be picked.
                foreach (Camera c in Camera.allCameras)
                    if (c != null && c.isActiveAndEnabled && c.targetTexture == null && c.depth > best && !c.transform.root.name.StartsWith("TAE_"))
                    { best = c.depth; cam = c; }
            }
            return cam;
        }
    }

    private static ScreenFx Inst
    {
        get
        {
            if (inst == null)
            {
                // Setup hands Mats materials to every layer, so they must exist before it runs.
                Mats.Init();
                var go = new GameObject("TAE_Screen");
                // The host outlives scene loads; inst stays valid across them.
                DontDestroyOnLoad(go);
                inst = go.AddComponent<ScreenFx>();
                inst.Setup();
            }
            return inst;
        }
    }

    private static ScreenFx inst;
    private static Camera cam;
    private static int camFrame = -1;
    // rate limits, on the unscaled clock
    private static float lastImpact = -10f, lastStopAt = -10f;
    private float stopLeft, stopScale = 1f, userScale = 1f, lastSet = -1f;
    private float frenzyLeft, frenzyT;
    private Vector2 impC;
    private Vector3 frenzyAt;
    // impact frame state: time since the hit, element colours, optional tint
    private float impT = -1f, impIntensity = 1f, shakeDur = 0.2f;
    private Element impEl;
    private Color? impTint;
    private float shakeAmp, shakeLeft;

    // overlay layers: quads under root, parked just in front of the camera
    private Transform root;
    private MeshRenderer rInvert, rFill, rLines;
    /// <summary>
    /// Slots follow the order of rs in HideOverlay: invert, fill, lines, wash. Only one saved state
    /// exists, so a second hide before a show overwrites the first.
    /// </summary>
    private static readonly bool[] overlayWas = new bool[4];

    // colour wash: one flat quad over the viewport whose alpha rises, holds, and falls
    private MeshRenderer rWash;
    private Color washCol;
    private float washPeak, washRise, washHold, washFall, washT = -1f;
    private Mesh lineMesh;
    private MaterialPropertyBlock mpb;

    private void Setup()
    {
        mpb = new MaterialPropertyBlock();
        root = new GameObject("overlay").transform;
        root.SetParent(transform, false);
        rInvert = MakeLayer("invert", Fx.QuadMesh(), Mats.Invert);
        rFill = MakeLayer("fill", Fx.QuadMesh(), Mats.OverFill);
        // Rebuilt in place by BuildLines on every impact and frenzy tick rather than reallocated.
        lineMesh = new Mesh { hideFlags = HideFlags.HideAndDontSave };
        rLines = MakeLayer("lines", lineMesh, Mats.OverLines);
        rWash = MakeLayer("wash", Fx.QuadMesh(), Mats.OverFill);
        // Every layer starts hidden; only LateUpdate switches them on.
        rInvert.enabled = false; rFill.enabled = false; rLines.enabled = false; rWash.enabled = false;
    }

    // hitstop: one scaler for every time-touching effect. the neutral scale is captured when a
    // stop begins; EndHitstopNow is the round-end escape hatch.
    public static void Hitstop(float duration, float scale = 0.05f)
    {
        // A timescale of 0 means the game is paused. A stop begun then would capture 0 as the
        // scale to restore.
        if (!Plugin.HitStop.Value || Time.timeScale <= 0f) return;
        // a dash's several hits must not each drop to near-zero: cap how often and how long
        if (duration < 0.15f && Time.unscaledTime - lastStopAt < 0.8f) return;
        duration = Mathf.Min(duration, 0.25f);
        lastStopAt = Time.unscaledTime;
        var f = Inst;
        // The neutral scale is captured only when no stop is running. Capturing mid-stop would
        // store the slowed scale and restore to it.
        if (f.stopLeft <= 0f)
        {
            f.userScale = Time.timeScale; f.lastSet = -1f;
        }
        // extend to the caller, never shrink early
        if (duration > f.stopLeft) f.stopLeft = duration; f.stopScale = scale;
    }
    // hide: switch the overlay layers off, remembering which were on (returns whether any was).
    // show: switch the remembered ones back on, unless had is false
    public static bool HideOverlay(bool hide, bool had = true)
    {
        // Never creates the host just to hide or show it.
        if (inst == null) return false;
        var rs = new[] { inst.rInvert, inst.rFill, inst.rLines, inst.rWash };
        if (hide)
        {
            bool any = false;
            for (int i = 0; i < rs.Length; i++)
            {
                overlayWas[i] = rs[i] != null && rs[i].enabled;
                if (overlayWas[i]) { rs[i].enabled = false; any = true; }
            }
            return any;
        }
        // had false means the matching hide found nothing switched on, so there is nothing to
        // restore.
        if (!had) return false;
        for (int i = 0; i < rs.Length; i++)
            if (rs[i] != null && overlayWas[i]) rs[i].enabled = true;
        return false;
    }

    // The round is over: put time back.
    public static void EndHitstopNow()
    {
        if (inst == null || inst.stopLeft <= 0f) return;
        Time.timeScale = inst.userScale; inst.stopLeft = 0f; inst.lastSet = -1f;
    }

    // shake weakened by the camera's distance to the source
    public static void ShakeAt(Vector3 at, float amplitude, float duration)
    {
        // Falloff is 1/(1+(d/70)^2). At 70 units the shake is halved; at 140 it is a fifth.
        var c = Cam; if (c != null) { float d = (c.transform.position - at).magnitude; amplitude *= 1f / (1f + d / 70f * (d / 70f)); }
        Shake(amplitude, duration);
    }
    public static void Shake(float amplitude, float duration)
    {
        if (!Plugin.Shake.Value) return;
        // An unbound ShakeStrength counts as 100%.
        amplitude *= Plugin.ShakeStrength != null ? Mathf.Clamp(Plugin.ShakeStrength.Value, 0f, 2f) : 1f; // config is 0-200%
        // Impact at power 1 and strength 100% gives 1.1 * 0.55 = 0.605. The 1.1 cap is reached
        // from 2.0 before dampening.
        amplitude = Mathf.Min(amplitude * 0.55f, 1.1f); if (amplitude <= 0.01f) return; // global dampen; the hard 1.1 cap still wins
        var h = Inst;
        // A running shake keeps the stronger amplitude; an expired one is simply replaced. The
        // duration restarts from the newest call either way.
        h.shakeAmp = Mathf.Max(h.shakeLeft > 0 ? h.shakeAmp : 0f, amplitude);
        // Floor of 0.01 keeps the decay division in LateUpdate finite.
        h.shakeLeft = duration; h.shakeDur = Mathf.Max(0.01f, duration);
    }

    public static void Impact(Vector3 worldPos, Element el, float power, bool force = false, Color? tint = null, float intensity = 1f)
    {
        // Hitstop and shake check their own settings and still run when impact frames are off or
        // rate-limited. At power 1 this is a 0.14 s stop at 4% speed.
        Hitstop(0.10f * power + 0.04f, 0.04f);
        Shake(1.1f * power, 0.28f);
        if (!Plugin.ImpactFrames.Value || Plugin.Flash.Value <= 0.02f) return;   // or the 'no flash' preference still showed this one flash per fight
        // rate limit; force shortens the gap
        if (Time.unscaledTime - lastImpact < (force ? 0.11f : 0.90f)) return;
        var c = Cam; if (c == null) return;
        var v = c.WorldToViewportPoint(worldPos);
        // z is the depth along the view axis in world units.
        if (v.z < 0 || v.z > 90) return; // behind the camera or too far
        lastImpact = Time.unscaledTime;
        var f = Inst;
        f.impT = 0; f.impEl = el; f.impTint = tint; f.impIntensity = Mathf.Clamp01(intensity);
        // The centre stays inside the middle 80% of the screen, mapped to -1..1: viewport x 0.95
        // becomes 0.9, which maps to 0.8.
        f.impC = new Vector2(Mathf.Clamp(v.x, 0.1f, 0.9f) * 2 - 1, Mathf.Clamp(v.y, 0.1f, 0.9f) * 2 - 1);
        // speedline fan in clip space, pinned to the impact
        f.BuildLines(Mathf.RoundToInt(Mathf.Lerp(22f, 78f, f.impIntensity)), 0.22f, 0.70f);

    }

    // a colour tint across the whole screen that climbs, sits, and eases off. the peak is
    // hard-capped so a wash never becomes a screen wipe.
    public static void Wash(Color col, float peak, float rise, float hold, float fall)
    {
        if (Plugin.Flash.Value <= 0.02f || peak <= 0.01f) return;
        peak = Mathf.Min(peak, 0.28f); // hard cap: never a screen wipe
        var s = Inst;
        // Compared against the current value, so a wash that is fading below the new peak gets
        // replaced.
        if (s.washT >= 0 && s.WashNow() > peak) return;          // the one already up wins
        s.washCol = col; s.washPeak = Mathf.Clamp01(peak);
        // Minimum rise and fall of 0.01 keep WashNow from dividing by zero. A zero hold skips
        // straight from rise to fall.
        s.washRise = Mathf.Max(0.01f, rise); s.washHold = Mathf.Max(0f, hold);
        s.washFall = Mathf.Max(0.01f, fall); s.washT = 0f;
    }

    // the current value of the wash. smooth-step at both ends, 0 while idle
    private float WashNow()
    {
        if (washT < 0) return 0;
        float r;
        if (washT < washRise) r = Fx.SS(0f, 1f, washT / washRise);
        else if (washT < washRise + washHold) r = 1f;
        else r = 1f - Fx.SS(0f, 1f, (washT - washRise - washHold) / washFall);
        return washPeak * r;
    }
    // a lasting speedline ring around a world position, until it runs out or EndFrenzy
    public static void Frenzy(Vector3 worldPos, float seconds)
    {
        if (!Plugin.ImpactFrames.Value || Plugin.Flash.Value <= 0.02f) return;
        var f = Inst;
        // frenzyT 0 makes the next LateUpdate build the ring at once. A new call replaces the
        // position and time of any running ring.
        f.frenzyAt = worldPos; f.frenzyLeft = seconds; f.frenzyT = 0f;
    }
    public static void EndFrenzy()
    {
        if (inst == null || inst.frenzyLeft <= 0f) return;
        inst.frenzyLeft = 0f;
        // While an impact frame runs it owns rLines and switches it off itself.
        if (inst.impT < 0) inst.rLines.enabled = false;
    }

    // a fan of thin triangles around impC: random angle, inner radius and width per ray
    private void BuildLines(int count, float rinMin, float rinMax)
    {
        var mb = new MB();
        var oc = new Vector3(impC.x, impC.y, 0);
        for (int i = 0; i < count; i++)
        {
            // w is the ray's half-angle in radians, so each ray is 0.008 to 0.044 rad wide.
            float b = UnityEngine.Random.value * Mathf.PI * 2, rin = UnityEngine.Random.Range(rinMin, rinMax), w = UnityEngine.Random.Range(0.004f, 0.022f);
            Vector3 a = new Vector3(Mathf.Cos(b - w), Mathf.Sin(b - w), 0), e = new Vector3(Mathf.Cos(b + w), Mathf.Sin(b + w), 0), m = new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0);
            // Outer ends sit at radius 3.2, well past the screen edge, so the rays leave the
            // screen.
            mb.Tri(mb.V(oc + m * rin, Color.white), mb.V(oc + a * 3.2f, Color.white), mb.V(oc + e * 3.2f, Color.white));
        }
        mb.Apply(lineMesh);
    }

    void Update()
    {
        // the stop runs out on the unscaled clock, so it can't prolong itself
        float ud = Time.unscaledDeltaTime;
        if (stopLeft > 0)
        {
            // absorb changes to timescale made by others during the stop
            if (lastSet >= 0 && Mathf.Abs(Time.timeScale - lastSet) > 0.0001f)
                userScale = Time.timeScale;
            stopLeft -= ud;
            // A pause by someone else (scale 0) ends the stop at once and leaves the pause in
            // place.
            if (stopLeft <= 0 || userScale <= 0)
            {
                Time.timeScale = userScale; lastSet = -1; stopLeft = 0;
            }
            else
            { lastSet = userScale * stopScale; Time.timeScale = lastSet; }
        }
    }

    void LateUpdate()
    {
        // shake: a random rotation offset that decays over its duration, applied by CamKick
        float ud = Time.unscaledDeltaTime;
        // The setting is read every frame, so turning shake off stops a running one.
        if (shakeLeft > 0 && Plugin.Shake.Value)
        {
            // a falls linearly from 1 to 0 over shakeDur.
            shakeLeft -= ud; float a = Mathf.Clamp01(shakeLeft / shakeDur);
            // Degrees for Quaternion.Euler, with roll at half the range of pitch and yaw.
            CamKick.offset = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-.5f, .5f)) * (shakeAmp * a);
            var kc = Cam;
            // Cameras can change, so whichever is current gets a CamKick on first need.
            if (kc != null && kc.GetComponent<CamKick>() == null) kc.gameObject.AddComponent<CamKick>();
        }
        else CamKick.offset = Vector3.zero;

        // colour wash: hitstop-scaled Time.deltaTime on purpose, so a wash under hitslow stays
        // synced to what the player is actually watching
        if (washT >= 0f)
        {
            washT += Time.deltaTime;
            var cw = Cam;
            if (washT > washRise + washHold + washFall || cw == null) { washT = -1f; rWash.enabled = false; }
            else
            {
                Park(cw); rWash.enabled = true;
                // Flash 0.7 or more gives the full wash; flash 0.03 gives 33% of it.
                SetColor(rWash, Pal.A(washCol, WashNow() * Mathf.Clamp01(Plugin.Flash.Value + 0.3f)));
            }
        }

        // the impact frame itself
        if (impT < 0f)
        {
            // no impact running: the frenzy ring follows its world position on screen
            if (frenzyLeft <= 0) return;
            frenzyLeft -= ud;
            var cf = Cam;
            if (frenzyLeft <= 0 || cf == null) { frenzyLeft = 0; rLines.enabled = false; return; }
            var vf = cf.WorldToViewportPoint(frenzyAt);
            // Behind the camera the ring centres on screen. The clamp keeps it inside the middle
            // 60%.
            impC = vf.z > 0 ? new Vector2(Mathf.Clamp(vf.x, .2f, .8f) * 2 - 1, Mathf.Clamp(vf.y, .2f, .8f) * 2 - 1) : Vector2.zero;
            frenzyT -= ud;
            // Rebuilt every 0.05 s (20 times a second), so the rays flicker.
            if (frenzyT <= 0) { frenzyT = 0.05f; BuildLines(34, 0.74f, 1.05f); }
            Park(cf);
            rInvert.enabled = false; rFill.enabled = false; rLines.enabled = true;
            SetColor(rLines, Pal.A(Color.black, 0.55f * Mathf.Clamp01(Plugin.Flash.Value)));
            return;
        }
        var c = Cam; impT += ud;
        // 0.15 s on the unscaled clock, so a hitstop cannot stretch the frame.
        if (impT >= 0.15f || c == null) { impT = -1f; rInvert.enabled = false; rFill.enabled = false; rLines.enabled = false; return; }
        Park(c);
        float f = Mathf.Clamp01(Plugin.Flash.Value) * impIntensity;
        // a dark and a bright colour per element; a tint overrides both
        Color dark, bright;
        switch (impEl)
        {
            case Element.Water: dark = new Color(0.010f, 0.030f, 0.14f); bright = new Color(0.82f, 0.95f, 1.00f); break;
            case Element.Flame: dark = new Color(0.090f, 0.000f, 0.00f); bright = new Color(1.00f, 0.82f, 0.30f); break;
            // Still swaps the pair, giving a white dark phase and black bright lines.
            case Element.Still: dark = Color.white; bright = Color.black; break;
            case Element.Divine: dark = new Color(1.00f, 0.97f, 0.88f); bright = new Color(0.85f, 0.60f, 0.15f); break;
            default: dark = Color.black; bright = Color.white; break;
        }
        // With a tint, dark is the tint at 5.5% brightness.
        if (impTint.HasValue) { bright = impTint.Value; dark = MB.Mul(impTint.Value, 0.055f); }
        // Three phases of 0.05 s: flash with black lines, then dark fill with bright lines, then
        // bright fade.
        if (impT < 0.05f)
        {
            // The invert flash shows only untinted and above half strength.
            rInvert.enabled = !impTint.HasValue && f > 0.5f; rFill.enabled = impTint.HasValue;
            if (impTint.HasValue) SetColor(rFill, Pal.A(bright, 0.45f * f));
            rLines.enabled = true; SetColor(rLines, Pal.A(Color.black, f));
        }
        else if (impT < 0.10f) { rInvert.enabled = false; rFill.enabled = true; rLines.enabled = true; SetColor(rFill, Pal.A(dark, 0.93f * f)); SetColor(rLines, Pal.A(bright, f)); }
        else
        { // residual fade of the bright fill over the last 0.05 s
            // At impT 0.125 the fill alpha is 0.35 * f * 0.5.
            rInvert.enabled = false; rLines.enabled = false; rFill.enabled = true; SetColor(rFill, Pal.A(bright, 0.35f * f * (1f - (impT - 0.10f) / 0.05f)));
        }
    }

    // park the overlay just beyond the near plane, sized to the frustum at that depth for the
    // current FOV and aspect, with some margin.
    private void Park(Camera c)
    {
        // Just past the near plane so scene geometry cannot cover it. A near plane of 0.3 gives
        // 0.325.
        float d = c.nearClipPlane * 1.05f + 0.01f;
        float half = d * Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad);
        root.position = c.transform.position + c.transform.forward * d;
        root.rotation = c.transform.rotation;
        // Park uses the unshaken rotation, and CamKick turns the camera later at cull. The 1.3x
        // margin keeps the quad edges out of view during a shake.
        root.localScale = new Vector3(half * c.aspect * 1.30f, half * 1.30f, 1); // 1.3x
    }

    private MeshRenderer MakeLayer(string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name); go.transform.SetParent(root, false);
        var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat; Fx.NoShadow(mr);
        return mr;
    }

    /// <summary>
    /// SetPropertyBlock copies the block's values into the renderer, so one block serves all four
    /// layers.
    /// </summary>
    private void SetColor(Renderer r, Color c) { mpb.SetColor(Mats.ColorId, c); r.SetPropertyBlock(mpb); }
}
