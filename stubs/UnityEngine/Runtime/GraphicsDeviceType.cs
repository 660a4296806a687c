// Stand-in for Unity's UnityEngine.Rendering.GraphicsDeviceType, written from the game's callers: nothing is rendered
// here, so SystemInfo.graphicsDeviceType is always Null.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0,
        Direct3D9 = 1,
        Direct3D11 = 2,
        Null = 4,
        OpenGLCore = 17,
        Vulkan = 21,
    }
}
