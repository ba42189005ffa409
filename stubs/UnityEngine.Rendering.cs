// Stand-in for Unity's UnityEngine.Rendering namespace, written for this project: the two enums MidaVia reads.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
