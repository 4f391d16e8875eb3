// Stand-in for the Unity engine: the UnityEngine.Rendering enums and types src uses (numeric values as documented).
namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { LessEqual = 4, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal = 1, Color = 3, TexCoord0 = 4, BlendWeight = 12, BlendIndices = 13 }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum LightProbeUsage { BlendProbes = 1 }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}
