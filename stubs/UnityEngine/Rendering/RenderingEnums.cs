// Stands in for the engine's rendering enums: a plain stand-in, not the real thing.
namespace UnityEngine
{
    public enum LightType
    {
        Directional = 1,
        Point = 2
    }

    /// <summary>
    /// Only None is defined, while Unity also has Hard and Soft, so shadows cannot be switched on
    /// with this enum.
    /// </summary>
    public enum LightShadows
    {
        None = 0
    }

    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Linear = 1,
        sRGB = 2
    }

    /// <summary>
    /// Only Linear is defined, while Unity also has Gamma and Uninitialized, so nothing here can
    /// select gamma space.
    /// </summary>
    public enum ColorSpace
    {
        Linear = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public enum MeshTopology
    {
        Triangles = 0
    }

    public enum LineTextureMode
    {
        Stretch = 0
    }

    public enum LineAlignment
    {
        View = 0
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum SkinQuality
    {
        Auto = 0
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Circle = 10
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }

    public enum ParticleSystemNoiseQuality
    {
        Low = 0
    }

    public enum ParticleSystemAnimationType
    {
        WholeSheet = 0
    }

    public enum ParticleSystemAnimationMode
    {
        Grid = 0
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Flat = 3
    }
}
