// Stands in for the engine's UnityEngine.Font and the text enums: a plain stand-in, not the real thing; no glyphs are loaded.
namespace UnityEngine
{
    public class Font : Object
    {
        // The font keeps the OS font name asked for; nothing is read from the system.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            Font font = new Font();
            font.name = fontname;
            return font;
        }
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4
    }

    public enum TextAlignment
    {
        Center = 1
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }
}
