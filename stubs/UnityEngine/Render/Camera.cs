// Stand-in for the Unity engine: Camera (its projection computed for real; nothing is drawn), Light, RenderSettings,
// QualitySettings, GraphicsSettings, Screen, SystemInfo, Graphics and GL (no-ops but for what src reads back).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3 }
    [Flags] public enum DepthTextureMode { None = 0 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }
    public enum ColorSpace { Gamma = 0, Linear = 1 }

    public class Camera : Behaviour
    {
        private static Camera s_current;

        // Each frame, where the engine renders, the enabled cameras take their turn.
        static Camera() { Engine.Rendering += RenderAll; }

        private float m_aspect = -1f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public DepthTextureMode depthTextureMode { get; set; }

        // The first enabled camera on an active GameObject tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Every enabled camera on an active GameObject.
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        // The camera that is rendering now (only inside Render).
        public static Camera current { get { return s_current; } }

        // The size of the target (the screen, or the render texture) times the viewport rect.
        public int pixelWidth
        {
            get { return Math.Max(1, (int)Math.Round((targetTexture != null ? targetTexture.width : Screen.width) * Clamp01(rect.width))); }
        }

        public int pixelHeight
        {
            get { return Math.Max(1, (int)Math.Round((targetTexture != null ? targetTexture.height : Screen.height) * Clamp01(rect.height))); }
        }

        private static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }

        // Width over height of the pixel rect, until set.
        public float aspect
        {
            get { return m_aspect > 0f ? m_aspect : (float)pixelWidth / pixelHeight; }
            set { m_aspect = value; }
        }

        // World to camera space: the camera's position and rotation undone, with z flipped so that
        // the camera looks down -z.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Transform t = transform;
                Matrix4x4 view = Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
                view.m20 = -view.m20; view.m21 = -view.m21; view.m22 = -view.m22; view.m23 = -view.m23;
                return view;
            }
        }

        // Camera space to clip space, with depth mapped to -1..1.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane, a = aspect;
                var p = new Matrix4x4();
                if (orthographic)
                {
                    float s = orthographicSize;
                    p.m00 = 1f / (s * a);
                    p.m11 = 1f / s;
                    p.m22 = -2f / (f - n);
                    p.m23 = -(f + n) / (f - n);
                    p.m33 = 1f;
                }
                else
                {
                    float cot = 1f / (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
                    p.m00 = cot / a;
                    p.m11 = cot;
                    p.m22 = -(f + n) / (f - n);
                    p.m23 = -2f * f * n / (f - n);
                    p.m32 = -1f;
                }
                return p;
            }
        }

        // (0,0) bottom-left to (1,1) top-right of the camera's view; z is the distance in front of it.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Matrix4x4 view = worldToCameraMatrix;
            Vector3 e = view.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(e.x, e.y, e.z, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -e.z);
        }

        // Pixels from the bottom-left of the screen (or target texture); z is the distance in front.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            float tw = targetTexture != null ? targetTexture.width : Screen.width;
            float th = targetTexture != null ? targetTexture.height : Screen.height;
            return new Vector3(rect.x * tw + v.x * pixelWidth, rect.y * th + v.y * pixelHeight, v.z);
        }

        // Takes every camera setting of the other camera, and its position, rotation and layer.
        public void CopyFrom(Camera other)
        {
            if (other == null) throw new ArgumentNullException("other");
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; rect = other.rect; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling; renderingPath = other.renderingPath;
            depthTextureMode = other.depthTextureMode; m_aspect = other.m_aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // Nothing is drawn: the target is only cleared as the clear flags say.
        public void Render()
        {
            Camera prev = s_current;
            s_current = this;
            try { Clear(); }
            finally { s_current = prev; }
        }

        private void Clear()
        {
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
                targetTexture.Fill(backgroundColor);
        }

        // The frame's rendering, lowest depth first. A camera's scripts get OnPreCull, the scripts
        // on each renderer it sees (enabled, on a layer it draws, inside its view) get
        // OnWillRenderObject, then the camera's get OnPreRender and OnPostRender; Camera.current
        // is the camera throughout.
        private static void RenderAll()
        {
            Camera[] cams = allCameras;
            if (cams.Length == 0) return;
            Array.Sort(cams, (x, y) => x.depth.CompareTo(y.depth));
            Renderer[] rends = Object.FindObjectsOfType<Renderer>();
            foreach (Camera cam in cams)
            {
                if (!cam.isActiveAndEnabled) continue;
                Camera prev = s_current;
                s_current = cam;
                try
                {
                    Engine.SendMessage(cam.gameObject, "OnPreCull", null, true);
                    Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
                    foreach (Renderer r in rends)
                    {
                        if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy) continue;
                        if (r.GetComponent<MonoBehaviour>() == null) continue;   // no script to tell
                        if ((cam.cullingMask & (1 << r.gameObject.layer)) == 0 || !Sees(vp, r.bounds)) continue;
                        Engine.SendMessage(r.gameObject, "OnWillRenderObject", null, true);
                    }
                    Engine.SendMessage(cam.gameObject, "OnPreRender", null, true);
                    cam.Clear();
                    Engine.SendMessage(cam.gameObject, "OnPostRender", null, true);
                }
                finally { s_current = prev; }
            }
        }

        // False only when every corner of the box lies beyond one and the same side of the view.
        private static bool Sees(Matrix4x4 vp, Bounds b)
        {
            Vector3 lo = b.min, hi = b.max;
            int outside = 0x3F;
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector4((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z, 1f);
                Vector4 c = vp * p;
                int flags = 0;
                if (c.x < -c.w) flags |= 1;
                if (c.x > c.w) flags |= 2;
                if (c.y < -c.w) flags |= 4;
                if (c.y > c.w) flags |= 8;
                if (c.z < -c.w) flags |= 16;
                if (c.z > c.w) flags |= 32;
                outside &= flags;
            }
            return outside == 0;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    // The game is taken to render in linear colour space.
    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get { return ColorSpace.Linear; } }
    }

    public static class Screen
    {
        private static int s_width = 1920, s_height = 1080;

        public static int width { get { return s_width; } }
        public static int height { get { return s_height; } }

        // How the host picks another window size.
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_width = Math.Max(1, width);
            s_height = Math.Max(1, height);
        }
    }

    public static class SystemInfo
    {
        // Every format the stand-in names can be made.
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return Enum.IsDefined(typeof(RenderTextureFormat), format); }
    }

    public static class Graphics
    {
        // Copies source into dest, resampled to dest's size (dest null is the screen: nothing to keep).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            Color[] to = dest.Pixels();
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    to[y * w + x] = source != null ? source.Sample((x + 0.5f) / w, (y + 0.5f) / h) : Color.clear;
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
    }

    // Immediate-mode drawing: nothing is drawn and nothing of it is read back.
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;

        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void TexCoord2(float x, float y) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
    }
}

namespace UnityEngine.Rendering
{
    // Only the constant (ambient) term is held: src adds nothing else.
    public struct SphericalHarmonicsL2
    {
        private float m_r, m_g, m_b;

        public void AddAmbientLight(Color color) { m_r += color.r; m_g += color.g; m_b += color.b; }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        // The built-in pipeline: no scriptable pipeline asset.
        public static RenderPipelineAsset currentRenderPipeline { get { return null; } }
    }
}
