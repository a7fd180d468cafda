// Stands in for the engine's Graphics and GL: a plain stand-in, not the real thing (a blit copies pixels, nothing is drawn).
namespace UnityEngine
{
    public static class Graphics
    {
        // Copies the source's pixels into dest, scaled to its size; a null dest is the screen, which keeps nothing.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source != null && dest != null)
            {
                dest.BlitFrom(source);
            }
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }
}
