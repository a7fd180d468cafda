namespace ObleTo
{
    /// <summary>
    /// Glyph palette of a race's rune effects. The values index 4-slot caches, so they stay 0..3.
    /// </summary>
    public enum LNE_GlyphTheme
    {
        Naaru = 0,
        Infernal = 1,
        War = 2,
        Tribal = 3
    }
}
