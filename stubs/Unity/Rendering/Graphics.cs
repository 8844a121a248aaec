// Stand-in for the Unity engine (not Unity's code): rendering, the graphics device, GL and Graphics, written from the game's calls.
using UnityEngine.Rendering;

namespace UnityEngine
{
    // There is no graphics device, as in a headless (-batchmode) run.
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    // Immediate-mode drawing draws nothing.
    public static class GL
    {
        public const int QUADS = 7;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void TexCoord(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target, scaled to fit; a null target is the screen, which keeps nothing.
        public static void Blit(Texture source, RenderTexture dest) => Texture.CopyPixels(source, dest);
    }
}
