/*
 * Packs a high-elf look into one small integer and applies it by recoloring textures on the CPU:
 * the low four bits hold a skin-tone index and bit 16 a blue-eye flag. Recolor copies a source
 * texture through a temporary render texture, runs Pixel over every texel and caches the result
 * per source and look. Pixel turns greenish texels blue when the eye flag is set and tints other
 * texels toward a SkinTones entry by their brightness. Selector builds UI that writes the look
 * into bits 8–15 of a wider appearance value.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    internal static class LNE_HighElfAppearance
    {
        internal static bool Supports(string race) => race == "LNE_potionelf" || race == "LNE_HighElf";
        /// <summary>
        /// An index past the seven tones falls back to 0, e.g. look 9 gives 0 and look 20 gives 4.
        /// </summary>
        internal static int Skin(int look) => (look & 15) < SkinTones.Length ? look & 15 : 0;
        internal static bool BlueEyes(int look) => (look & 16) != 0;
        /// <summary>
        /// Keeps only the skin index and eye flag; negative input becomes 0.
        /// </summary>
        internal static int Normalize(int look) => look < 0 ? 0 : Skin(look) | (BlueEyes(look) ? 16 : 0);
        /// <summary>
        /// &amp; binds before |, so only the old eye bit survives; an out-of-range skin becomes 0.
        /// </summary>
        internal static int WithSkin(int look, int skin) => Normalize(look) & 16 | (skin >= 0 && skin < SkinTones.Length ? skin : 0);
        internal static int WithEyes(int look, int eyes) => Skin(look) | (eyes == 1 ? 16 : 0);
        /// <summary>
        /// Green must exceed red by 12% and blue by 8%, e.g. (40,200,60) qualifies.
        /// </summary>
        internal static bool IsGreen(Color32 pixel) => pixel.g > pixel.r * 1.12f && pixel.g > pixel.b * 1.08f;

        internal static Color32 Pixel(Color32 pixel, int look, bool eyesOnly)
        {
            if (pixel.a == 0)
                return pixel;
            if (IsGreen(pixel))
            {
                if (!BlueEyes(look))
                    return pixel;
                // Moves green into blue and blends red toward green: (40,200,60) becomes
                // (60,112,200).
                return new Color32(pixel.b, (byte)Math.Min(255f, pixel.r + (pixel.g - pixel.r) * .45f), pixel.g, pixel.a);
            }

            int tone = Skin(look);
            // Tone 0 stands for the untinted original, so its SkinTones entry is never applied
            // here.
            if (eyesOnly || tone == 0)
                return pixel;
            Color target = SkinTones[tone];
            // Weighted brightness scaled so that a weight of 140.25 reproduces the target tone
            // exactly; brighter texels overshoot and are clamped per channel.
            float luminance = (.299f * pixel.r + .587f * pixel.g + .114f * pixel.b) / 140.25f;
            return new Color32(
                (byte)(Mathf.Clamp01(target.r * luminance) * 255f),
                (byte)(Mathf.Clamp01(target.g * luminance) * 255f),
                (byte)(Mathf.Clamp01(target.b * luminance) * 255f), pixel.a);
        }

        /// <summary>
        /// Returns 1 for the listed main textures, 2 when the emission map has the listed name,
        /// otherwise 0, including for null.
        /// </summary>
        internal static int MaterialRole(Material material)
        {
            if (material == null)
                return 0;
            string name = material.mainTexture != null ? material.mainTexture.name : "";
            if (name.Equals("altoelforeworkmat", StringComparison.OrdinalIgnoreCase) || name.Equals("elfadesangre", StringComparison.OrdinalIgnoreCase) || name.Equals("Elfomaterial", StringComparison.OrdinalIgnoreCase))
                return 1;
            Texture emission = material.HasProperty("_EmissionMap") ? material.GetTexture("_EmissionMap") : null;
            return emission != null && emission.name.Equals("ojosrotos (1)", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
        }

        internal static Texture Recolor(Texture source, int look, bool eyesOnly = false)
        {
            look = Normalize(look);
            // These textures lose the eye flag, so their green areas stay green and only skin is
            // tinted.
            if (!eyesOnly && source != null && (source.name.Equals("altoelforeworkmat", StringComparison.OrdinalIgnoreCase) || source.name.Equals("Elfomaterial", StringComparison.OrdinalIgnoreCase)))
                look = Skin(look);
            if (source == null || look == 0 || eyesOnly && !BlueEyes(look))
                return source;
            // Bit 256 lies above any normalized look (at most 22), keeping eyes-only variants
            // apart from full ones.
            int key = look | (eyesOnly ? 256 : 0);
            if (!Textures.TryGetValue(source, out Dictionary<int, Texture2D> cache)) Textures[source] = cache = new Dictionary<int, Texture2D>();
            // A cached texture destroyed elsewhere compares equal to null and is rebuilt.
            if (cache.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            Texture2D result = null;
            RenderTexture temporary = null;
            RenderTexture previous = RenderTexture.active;
            bool previousSRGB = GL.sRGBWrite;
            try
            {
                temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // In linear color space this makes the blit re-encode to sRGB, so the read-back
                // bytes stay sRGB-encoded.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                // Reads from RenderTexture.active, so it must follow the assignment above.
                result.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
                Color32[] pixels = result.GetPixels32();
                for (int i = 0; i < pixels.Length; ++i) pixels[i] = Pixel(pixels[i], look, eyesOnly);
                result.SetPixels32(pixels);
                // Rebuilds mipmaps and drops the CPU copy, so the result can no longer be read
                // back.
                result.Apply(true, true);
                result.name = "LNE_HighElfLook_" + source.GetInstanceID() + "_" + key;
                result.wrapMode = source.wrapMode;
                result.anisoLevel = 4;
                UnityEngine.Object.DontDestroyOnLoad(result);
                cache[key] = result;
                return result;
            }
            catch (Exception e)
            {
                if (result != null) UnityEngine.Object.Destroy(result);
                Debug.LogWarning("[LNE HighElfAppearance] " + e.Message);
                return source;
            }
            finally
            {
                // Runs after either return, restoring global GL and render-target state and
                // releasing the temporary.
                GL.sRGBWrite = previousSRGB;
                RenderTexture.active = previous;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            }
        }

        internal static void Selector(Transform parent, float x, float y, float width, Font font, int appearance, Action<int> select)
        {
            // Callbacks clear bits 8–15 and write the new look there, keeping the other bits as
            // they were when the UI was built.
            int look = Normalize(appearance >> 8 & 255);
            // Seven names each, matching SkinTones, since Skin never returns more than 6.
            string[] names = { "Original", "Porcelana", "Marfil", "Melocotón", "Dorado", "Bronce claro", "Bronce" };
            string[] namesEn = { "Original", "Porcelain", "Ivory", "Peach", "Golden", "Light bronze", "Bronze" };
            LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, Skin(look), n => select((appearance & ~0xff00) | WithSkin(look, n) << 8),
                x,
                new[] { 0, 1, 2, 3, 4, 5, 6 }, SkinTones, SkinTones,
                LNE_Localization.Select("Piel: ", "Skin: ") + LNE_Localization.Select(names[Skin(look)], namesEn[Skin(look)]),
                "HighElfSkin", false);
            LNE_RaceBodyAppearance.Row(parent, x, y - 190f, width, font, LNE_Localization.Select("Ojos · emisión", "Glowing eyes"), BlueEyes(look) ? 1 : 0, 2,
                n => n == 0 ? LNE_Localization.Select("Verde", "Green") : LNE_Localization.Select("Azul", "Blue"), eyes => select((appearance & ~0xff00) | WithEyes(look, eyes) << 8), null);
        }

        internal static readonly Color[] SkinTones =
        {
            new Color(.73f,.52f,.38f), new Color(.94f,.83f,.76f), new Color(.88f,.75f,.63f), new Color(.84f,.64f,.53f),
            new Color(.77f,.58f,.37f), new Color(.65f,.45f,.29f), new Color(.49f,.32f,.21f)
        };
        /// <summary>
        /// Recolored copies per source texture, keyed by look plus the eyes-only bit.
        /// </summary>
        static readonly Dictionary<Texture, Dictionary<int, Texture2D>> Textures = new Dictionary<Texture, Dictionary<int, Texture2D>>();
    }
}
