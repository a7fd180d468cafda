/*
 * Recolours and retextures a character's body parts for a chosen race appearance by overriding
 * per-material textures through MaterialPropertyBlocks, without editing shared materials. Awake
 * records each matching renderer material as a slot, along with its original property block and
 * source textures. SetSelection or Apply then walks the slots, restoring, replacing or recolouring
 * each one. Recoloured textures are baked on the CPU into static caches that survive scene loads,
 * and paint overlays are held per slot from LNE_TrollPaintCache until they are released. While any
 * tone, skin, choice or face is set, Update replays the last selection every 0.1 seconds of
 * unscaled time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Attach this to a character root. Slots are gathered once in Awake, so renderers added under
    /// this object later are not tracked.
    /// </summary>
    internal sealed class LNE_RaceBodyTextureState : MonoBehaviour
    {
        /// <summary>
        /// One renderer/material-index pair that Apply may override, together with the data needed
        /// to restore or recolour it.
        /// </summary>
        private sealed class Slot
        {
            /// <summary>
            /// The renderer that owns the material at Index. Apply skips the slot once this
            /// renderer has been destroyed.
            /// </summary>
            internal Renderer Renderer;
            /// <summary>
            /// Face, tail and ears parts never take the replacement skin or the body paint choice.
            /// Tail and ears also drop the face paint.
            /// </summary>
            internal bool FaceOnly;
            /// <summary>
            /// Eye slots take the selected eye texture as a whole and skip the skin recolour chain.
            /// </summary>
            internal bool EyesOnly;
            internal bool TrollEyes;
            internal bool CreatorElfEyes;
            internal bool TailOnly;
            internal bool TieflingSkin;
            internal bool EarsOnly;
            internal bool TaurenSkin;
            internal bool DragonSkin;
            /// <summary>
            /// Material index on Renderer. Per-index Get/SetPropertyBlock calls use it so that
            /// sibling materials are left alone.
            /// </summary>
            internal int Index;
            /// <summary>
            /// Elf texture family from 1 to 3, taken from the main texture name, or 0. It has to
            /// match ElfKindForTone for elf recolouring to apply.
            /// </summary>
            internal int ElfKind;
            /// <summary>
            /// Role reported by LNE_HighElfAppearance.MaterialRole. Apply treats role 1 as skin and
            /// role 2 as eyes, and 0 means none.
            /// </summary>
            internal int HighElfRole;
            /// <summary>
            /// Per-index property block captured in Awake. It is written back whenever this slot
            /// has nothing to override, or set to null when it was empty.
            /// </summary>
            internal MaterialPropertyBlock Original;
            /// <summary>
            /// Emission colour before any override. It is captured only for elf kind 3 and high-elf
            /// slots, and stays black otherwise.
            /// </summary>
            internal Color OriginalEmission;
            internal Texture HighElfEmission;
            /// <summary>
            /// Shader property id mapped to the original texture for _MainTex and/or _BaseMap.
            /// Every override is written once per key.
            /// </summary>
            internal readonly Dictionary<int, Texture> Sources = new Dictionary<int, Texture>();
            /// <summary>
            /// Paint cache entries acquired per property id. Each one must go back through
            /// LNE_TrollPaintCache.Release when it becomes stale, is no longer needed, or the
            /// component is destroyed.
            /// </summary>
            internal readonly Dictionary<int, LNE_TrollPaintCache.Entry> Paint = new Dictionary<int, LNE_TrollPaintCache.Entry>();
        }

        private readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Scratch block shared by every slot. Each branch in Apply reloads it from the renderer
        /// before writing, so values from one slot do not leak into the next.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private Texture _skin;
        private Texture _eyes;
        private bool _female;
        private int _choice;
        private int _face;
        private int _ink;
        /// <summary>
        /// Unscaled time before which Update will not replay the selection.
        /// </summary>
        private float _next;
        private int _felTone;
        /// <summary>
        /// Fel-orc bakes keyed by source texture and then by tone. The baked textures are marked
        /// DontDestroyOnLoad, and nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<Texture, Dictionary<int, Texture2D>> FelSkins = new Dictionary<Texture, Dictionary<int, Texture2D>>();
        private int _tieflingTone;
        private static readonly Dictionary<Texture, Dictionary<int, Texture2D>> TieflingSkins = new Dictionary<Texture, Dictionary<int, Texture2D>>();
        private int _elfTone;
        private int _dragonTone;
        /// <summary>
        /// Draconian glow maps are always baked at 512 by 512, whatever the size of the source
        /// texture.
        /// </summary>
        private const int DragonGlowSize = 512;
        private bool _draconian;
        private static readonly Dictionary<Texture, Dictionary<int, Texture2D>> DragonSkins = new Dictionary<Texture, Dictionary<int, Texture2D>>();
        private static readonly Dictionary<Texture, Dictionary<int, Texture2D>> DragonGlows = new Dictionary<Texture, Dictionary<int, Texture2D>>();
        /// <summary>
        /// Components above 1 push the baked glow map brighter than its stored values.
        /// </summary>
        private static readonly Color DragonGlowColor = new Color(1.25f, 1.25f, 1.25f, 1f);
        private static readonly Dictionary<Texture, Dictionary<int, Texture2D>> ElfSkins = new Dictionary<Texture, Dictionary<int, Texture2D>>();
        /// <summary>
        /// Lets the first SetSelection call apply even when its arguments equal the default field
        /// values.
        /// </summary>
        private bool _hasSelection;

        internal static bool IsFelBody(string name)
        {
            // Preview copies of parts carry a name prefix. It is stripped so that preview and live
            // renderers match the same names.
            if ((name ?? "").StartsWith("LNE_MidgarPreviewPart_")) name = name.Substring("LNE_MidgarPreviewPart_".Length);
            return string.Equals(name, "Body", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Bodyfem", StringComparison.OrdinalIgnoreCase);
        }

        internal static Color32 FelPixel(Color32 pixel, int tone)
        {
            // Tone 0 and out-of-range tones return the pixel untouched, so index 0 of FelOrcTones
            // is never used as a tint.
            if (tone <= 0 || tone >= LNE_RaceBodyAppearance.FelOrcTones.Length) return pixel;
            Color tint = LNE_RaceBodyAppearance.FelOrcTones[tone];
            // Keep modelling separate from the flat hue. Bright armour remains bright; the hand painted
            // marks remain available instead of collapsing into a solid block of colour.
            float light = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b)) / 255f * 1.6f;
            // Example: pixel (100, 50, 25) gives light = 100 / 255 * 1.6 ≈ 0.627. A tint red of
            // 0.5 then yields 0.5 * 0.627 * 255 ≈ 80. Alpha is kept.
            return new Color32((byte)(Mathf.Clamp01(tint.r * light) * 255f), (byte)(Mathf.Clamp01(tint.g * light) * 255f),
                (byte)(Mathf.Clamp01(tint.b * light) * 255f), pixel.a);
        }

        /// <summary>
        /// Returns a baked copy of source with FelPixel applied to every texel. It returns source
        /// itself when there is no tone or when baking fails.
        /// </summary>
        private static Texture FelSkin(Texture source, int tone)
        {
            if (source == null || tone <= 0 || tone >= LNE_RaceBodyAppearance.FelOrcTones.Length) return source;
            if (!FelSkins.TryGetValue(source, out Dictionary<int, Texture2D> bySource))
                FelSkins[source] = bySource = new Dictionary<int, Texture2D>();
            // Unity's null comparison is true for a destroyed texture, so a cached bake that was
            // destroyed elsewhere is rebuilt and overwritten.
            if (bySource.TryGetValue(tone, out Texture2D cached) && cached != null) return cached;

            Texture2D baked = null;
            RenderTexture linear = null;
            // The active render target and sRGB write state are global, so both are saved here and
            // restored in finally, even on failure.
            RenderTexture previous = RenderTexture.active;
            bool sRgb = GL.sRGBWrite;
            try
            {
                linear = RenderTexture.GetTemporary(source.width, source.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                // The shader treats mask/skin colours as linear. Decode once here; a normal Blit can leave
                // the sRGB texture encoded and make the selected tone come back much pinker and brighter.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, linear);
                // ReadPixels copies from the active render texture, so the linear copy has to be
                // made active before the read.
                RenderTexture.active = linear;
                baked = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                baked.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                Color32[] pixels = baked.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) pixels[i] = FelPixel(pixels[i], tone);
                baked.SetPixels32(pixels);
                // Rebuilds mipmaps and marks the texture non-readable, which frees its CPU-side
                // copy after upload.
                baked.Apply(true, true);
                baked.name = "LNE_FelOrcSkin_" + source.GetInstanceID() + "_" + tone;
                baked.wrapMode = source.wrapMode;
                baked.anisoLevel = 4;
                // Baked textures outlive scenes to match the static cache that still references
                // them.
                UnityEngine.Object.DontDestroyOnLoad(baked);
                bySource[tone] = baked;
                return baked;
            }
            catch (Exception ex)
            {
                // A half-built texture is destroyed so that a failed bake leaves no orphan behind
                // and no cache entry either.
                if (baked != null) UnityEngine.Object.Destroy(baked);
                Debug.LogWarning("[LNE BodyAppearance] Fel orc color: " + ex.Message);
                return source;
            }
            finally
            {
                GL.sRGBWrite = sRgb;
                RenderTexture.active = previous;
                if (linear != null) RenderTexture.ReleaseTemporary(linear);
            }
        }

        internal static bool IsTieflingTail(string name)
        {
            if ((name ?? "").StartsWith("LNE_MidgarPreviewPart_")) name = name.Substring("LNE_MidgarPreviewPart_".Length);
            return string.Equals(name, "ColaHombre", StringComparison.OrdinalIgnoreCase);
        }
        internal static bool IsTieflingSkinMaterial(string name)
        {
            // Strips the suffixes Unity adds to instanced or cloned material names before the name
            // is compared.
            name = (name ?? "").Replace(" (Instance)", "").Replace(" (Clone)", "");
            return string.Equals(name, "TIELFINGMAT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "TIELFINGMAT1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "TIELFLINGMEN", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "TIELFINGWOMAN", StringComparison.OrdinalIgnoreCase);
        }
        internal static Color32 TieflingPixel(Color32 pixel, int tone)
        {
            if (tone <= 0 || tone >= LNE_RaceBodyAppearance.TieflingTones.Length) return pixel;
            // Restrict the new colour to the reddish skin plate, preserving horns, eyes, markings and
            // shading. Keep highlights readable rather than flattening the player's lighting or paint.
            float coverage = Mathf.Clamp01((pixel.r - Math.Max(pixel.g, pixel.b)) / 40f);
            Color tint = LNE_RaceBodyAppearance.TieflingTones[tone];
            // Brightness is taken from the red channel only, because coverage has already picked
            // out the texels where red dominates.
            float light = pixel.r / 255f * 1.6f;
            return new Color32(
                (byte)(pixel.r * (1f - coverage) + Mathf.Clamp01(tint.r * light) * 255f * coverage),
                (byte)(pixel.g * (1f - coverage) + Mathf.Clamp01(tint.g * light) * 255f * coverage),
                (byte)(pixel.b * (1f - coverage) + Mathf.Clamp01(tint.b * light) * 255f * coverage),
                pixel.a);
        }
        /// <summary>
        /// Uses the same linear readback bake as FelSkin, with TieflingPixel applied per texel and
        /// its own cache.
        /// </summary>
        private static Texture TieflingSkin(Texture source, int tone)
        {
            if (source == null || tone <= 0 || tone >= LNE_RaceBodyAppearance.TieflingTones.Length) return source;
            if (!TieflingSkins.TryGetValue(source, out Dictionary<int, Texture2D> bySource))
                TieflingSkins[source] = bySource = new Dictionary<int, Texture2D>();
            if (bySource.TryGetValue(tone, out Texture2D cached) && cached != null) return cached;
            Texture2D baked = null; RenderTexture linear = null; RenderTexture old = RenderTexture.active; bool sRGB = GL.sRGBWrite;
            try
            {
                linear = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear; Graphics.Blit(source, linear);
                RenderTexture.active = linear; baked = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                baked.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                Color32[] pixels = baked.GetPixels32(); for (int i = 0; i < pixels.Length; i++) pixels[i] = TieflingPixel(pixels[i], tone);
                baked.SetPixels32(pixels); baked.Apply(true, true); baked.name = "LNE_TieflingSkin_" + source.GetInstanceID() + "_" + tone;
                baked.wrapMode = source.wrapMode; baked.anisoLevel = 4; UnityEngine.Object.DontDestroyOnLoad(baked);
                bySource[tone] = baked; return baked;
            }
            catch (Exception ex) { if (baked != null) UnityEngine.Object.Destroy(baked); Debug.LogWarning("[LNE BodyAppearance] Tiefling color: " + ex.Message); return source; }
            finally { GL.sRGBWrite = sRGB; RenderTexture.active = old; if (linear != null) RenderTexture.ReleaseTemporary(linear); }
        }

        internal static bool IsDragonTail(string name)
        {
            if ((name ?? "").StartsWith("LNE_MidgarPreviewPart_")) name = name.Substring("LNE_MidgarPreviewPart_".Length);
            return string.Equals(name, "Dragon.001", StringComparison.OrdinalIgnoreCase);
        }
        private static float Smooth(float a, float b, float x)
        {
            // Hermite smoothstep from a to b. For example, Smooth(16, 26, 21) gives r = 0.5 and a
            // result of 0.5 * 0.5 * 2 = 0.5.
            float r = Mathf.Clamp01((x - a) / (b - a)); return r * r * (3f - 2f * r);
        }
        /// <summary>
        /// Right half of the texture in the row band from h/4 up to h/2, with rows counted from the
        /// bottom as in GetPixels32 order. For 1024 by 1024, that is x at or above 512 and y from
        /// 256 to 511.
        /// </summary>
        private static bool InDragonMouthPanel(int x, int y, int w, int h)
        { return x >= w / 2 && y >= h / 4 && y < h / 2; }
        /// <summary>
        /// Right quarter of the same row band, so it lies inside the mouth panel.
        /// </summary>
        private static bool InDragonEye(int x, int y, int w, int h)
        { return x >= w * 3 / 4 && y >= h / 4 && y < h / 2; }
        /// <summary>
        /// HSV hue in degrees from 0 to 360, with saturation = (max − min) / max and max returned
        /// through out parameters. Grey texels get hue 0 and saturation 0.
        /// </summary>
        private static float Hue(float r, float g, float b, out float sat, out float max)
        {
            max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b)); float d = max - min; float h = 0f;
            if (d > 0.00001f)
            {
                // C# % keeps the sign of the dividend, so a negative result here is lifted by 360
                // below.
                if (max == r) h = 60f * (((g - b) / d) % 6f);
                else if (max == g) h = 60f * ((b - r) / d + 2f);
                else h = 60f * ((r - g) / d + 4f);
                if (h < 0f) h += 360f;
            }
            sat = max > 0.00001f ? d / max : 0f; return h;
        }

        // Keep the authored low-frequency pigment variation but rebuild the texels on the
        // chosen scale and belly palette.
        internal static Color32 DragonPixel(Color32 pixel, int tone, float mean)
        {
            // Tone 0 and out-of-range tones leave the texel as authored.
            if (tone <= 0 || tone >= LNE_RaceBodyAppearance.DraconianScale.Length) return pixel;
            float r = pixel.r / 255f, g = pixel.g / 255f, b = pixel.b / 255f;
            float max, sat;
            float hue = Hue(r, g, b, out sat, out max);
            // Luma with Rec. 601 weights, compared below with the texture's average luma.
            float value = 0.299f * r + 0.587f * g + 0.114f * b;
            // Texels at the average brightness get shade 1. For example, value 0.6 against mean
            // 0.3 clamps to 2 and gives 2^0.85 ≈ 1.80, so relative light and dark variation
            // carries over to the new palette.
            float shade = Mathf.Pow(Mathf.Clamp(value / mean, 0f, 2f), 0.85f);
            // Mask near 1 picks the belly colour for saturated reds. With hue 10 and saturation
            // 0.5 it gives (1 − 0) * 1 = 1. Hues at 26 degrees or above, or saturation at 0.2 or
            // below, get 0 and take the scale colour.
            float mask = (1f - Smooth(16f, 26f, hue)) * Smooth(0.2f, 0.35f, sat);
            Color tint = Color.Lerp(LNE_RaceBodyAppearance.DraconianScale[tone],
                LNE_RaceBodyAppearance.DraconianBelly[tone], mask) * shade;
            // Metal tones blend up to 30% toward white as shade rises from 1.2 to 1.8, which
            // produces highlights.
            if (LNE_RaceBodyAppearance.DraconianMetal(tone))
                tint = Color.Lerp(tint, Color.white, Smooth(1.2f, 1.8f, shade) * 0.30f);
            return new Color32((byte)(Mathf.Clamp01(tint.r) * 255f), (byte)(Mathf.Clamp01(tint.g) * 255f),
                (byte)(Mathf.Clamp01(tint.b) * 255f), pixel.a);
        }

        /// <summary>
        /// Recolours only cyan-to-blue pigment. Pigment is 0 below hue 170 or above 270, and full
        /// from 195 to 245 with saturation of at least 0.4. The pigment amount is reported so that
        /// glow bakes can weight the emission by it.
        /// </summary>
        internal static Color32 DragonEyePixel(Color32 pixel, int eye, out float pigment)
        {
            pigment = 0f;
            if (eye <= 0 || eye >= LNE_RaceBodyAppearance.DraconianEyes.Length) return pixel;
            float r = pixel.r / 255f, g = pixel.g / 255f, b = pixel.b / 255f;
            float max, sat;
            float hue = Hue(r, g, b, out sat, out max);
            pigment = Smooth(170f, 195f, hue) * (1f - Smooth(245f, 270f, hue)) * Smooth(0.25f, 0.4f, sat);
            if (pigment <= 0f) return pixel;
            // A texel whose max is 0.55 receives the eye colour at its stored strength. Brighter
            // texels scale up to 1.8 times.
            float value = Mathf.Clamp(max / 0.55f, 0f, 1.8f);
            Color tint = LNE_RaceBodyAppearance.DraconianEyes[eye] * value;
            return new Color32(
                (byte)(Mathf.Lerp(r, Mathf.Clamp01(tint.r), pigment) * 255f),
                (byte)(Mathf.Lerp(g, Mathf.Clamp01(tint.g), pigment) * 255f),
                (byte)(Mathf.Lerp(b, Mathf.Clamp01(tint.b), pigment) * 255f), pixel.a);
        }

        /// <summary>
        /// Reads source as linear Color32 texels, using the same save-and-restore of global GPU
        /// state as the bakes. The temporary Texture2D is destroyed in finally because the returned
        /// array does not depend on it. Exceptions propagate to the caller's catch.
        /// </summary>
        private static Color32[] ReadDragonPixels(Texture source)
        {
            RenderTexture linear = null, old = RenderTexture.active; bool sRGB = GL.sRGBWrite; Texture2D copy = null;
            try
            {
                linear = RenderTexture.GetTemporary(source.width, source.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear; Graphics.Blit(source, linear);
                RenderTexture.active = linear; copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0); return copy.GetPixels32();
            }
            finally
            {
                GL.sRGBWrite = sRGB; RenderTexture.active = old;
                if (linear != null) RenderTexture.ReleaseTemporary(linear);
                if (copy != null) UnityEngine.Object.Destroy(copy);
            }
        }

        private static Texture DragonSkin(Texture source, int look)
        {
            // look packs a scale tone and an eye choice, which LNE_RaceBodyAppearance splits apart
            // here.
            int tone = LNE_RaceBodyAppearance.DraconianTone(look);
            int eye = LNE_RaceBodyAppearance.DraconianEye(look);
            // && binds tighter than ||, so this reads as a null source, or both tone and eye being
            // 0.
            if (source == null || tone == 0 && eye == 0) return source;
            // Rebuilding look from its parts makes encodings that split to the same tone and eye
            // share one cache key.
            look = LNE_RaceBodyAppearance.DraconianLook(tone, eye);
            if (!DragonSkins.TryGetValue(source, out Dictionary<int, Texture2D> cache))
                DragonSkins[source] = cache = new Dictionary<int, Texture2D>();
            if (cache.TryGetValue(look, out Texture2D cached) && cached != null) return cached;
            Texture2D baked = null;
            try
            {
                int width = source.width, height = source.height;
                Color32[] pixels = ReadDragonPixels(source);
                if (tone > 0)
                {
                    // The first pass averages luma outside the mouth panel, ignoring near-black
                    // texels at or below 0.03. With no usable texels the mean falls back to 0.3,
                    // and it is floored at 0.05 so the shade ratio in DragonPixel cannot blow up.
                    double sum = 0; int count = 0; int index = 0;
                    for (int y = 0; y < height; y++) for (int x = 0; x < width; x++, index++)
                    {
                        if (InDragonMouthPanel(x, y, width, height)) continue;
                        Color32 p = pixels[index];
                        float v = (0.299f * p.r + 0.587f * p.g + 0.114f * p.b) / 255f;
                        if (v > 0.03f) { sum += v; count++; }
                    }
                    float mean = count > 0 ? Mathf.Max(0.05f, (float)(sum / count)) : 0.3f;
                    // The mouth panel keeps its authored colours. The eye region lies inside it,
                    // so only the eye pass below touches those texels.
                    for (int y = 0, i = 0; y < height; y++) for (int x = 0; x < width; x++, i++)
                        if (!InDragonMouthPanel(x, y, width, height)) pixels[i] = DragonPixel(pixels[i], tone, mean);
                }
                if (eye > 0)
                {
                    // Walks the same right-quarter band that InDragonEye describes and recolours
                    // eye pigment there.
                    for (int y = height / 4; y < height / 2; y++)
                        for (int x = width * 3 / 4; x < width; x++)
                        {
                            int i = y * width + x; float unused;
                            pixels[i] = DragonEyePixel(pixels[i], eye, out unused);
                        }
                }
                // Built directly from the edited array, with no GPU readback, then marked
                // non-readable by Apply(true, true).
                baked = new Texture2D(width, height, TextureFormat.RGBA32, true);
                baked.SetPixels32(pixels); baked.Apply(true, true);
                baked.name = "LNE_DraconianSkin_" + source.GetInstanceID() + "_" + look;
                baked.wrapMode = source.wrapMode; baked.anisoLevel = 4; UnityEngine.Object.DontDestroyOnLoad(baked);
                cache[look] = baked; return baked;
            }
            catch (Exception ex)
            {
                if (baked != null) UnityEngine.Object.Destroy(baked);
                Debug.LogWarning("[LNE BodyAppearance] Draconian color: " + ex.Message); return source;
            }
        }

        /// <summary>
        /// Returns null when the selected eye does not glow or when baking fails. Apply then leaves
        /// the slot's emission as it was.
        /// </summary>
        private static Texture DragonGlow(Texture source, int eye)
        {
            if (source == null || !LNE_RaceBodyAppearance.DraconianEyeGlows(eye)) return null;
            if (!DragonGlows.TryGetValue(source, out Dictionary<int, Texture2D> cache))
                DragonGlows[source] = cache = new Dictionary<int, Texture2D>();
            if (cache.TryGetValue(eye, out Texture2D cached) && cached != null) return cached;
            Texture2D baked = null;
            try
            {
                int width = source.width, height = source.height, size = DragonGlowSize;
                Color32[] pixels = ReadDragonPixels(source);
                Color32[] emission = new Color32[size * size];
                // Opaque black everywhere, so only the eye band can emit light.
                for (int i = 0; i < emission.Length; i++) emission[i] = new Color32(0, 0, 0, 255);
                for (int y = size / 4; y < size / 2; y++)
                    for (int x = size * 3 / 4; x < size; x++)
                    {
                        // Nearest-neighbour sampling that rounds to the centre of the source
                        // texel. With width 1024 and x 384: (384 * 1024 + 512) / 512 = 769.
                        int sampleX = Mathf.Min(width - 1, (x * width + width / 2) / size);
                        int sampleY = Mathf.Min(height - 1, (y * height + height / 2) / size);
                        float pigment; Color32 p = DragonEyePixel(pixels[sampleY * width + sampleX], eye, out pigment);
                        // Scaling by pigment keeps non-pigment texels in the eye band black in the
                        // emission map.
                        emission[y * size + x] = new Color32((byte)(p.r * pigment), (byte)(p.g * pigment),
                            (byte)(p.b * pigment), 255);
                    }
                baked = new Texture2D(size, size, TextureFormat.RGBA32, true);
                baked.SetPixels32(emission); baked.Apply(true, true);
                baked.name = "LNE_DraconianEyeGlow_" + source.GetInstanceID() + "_" + eye;
                baked.wrapMode = source.wrapMode; UnityEngine.Object.DontDestroyOnLoad(baked);
                cache[eye] = baked; return baked;
            }
            catch (Exception ex)
            {
                if (baked != null) UnityEngine.Object.Destroy(baked);
                Debug.LogWarning("[LNE BodyAppearance] Draconian eye glow: " + ex.Message); return null;
            }
        }

        internal static bool IsElfEars(string name)
        {
            // Unlike the prefix strip elsewhere, Replace removes the preview prefix wherever it
            // occurs in the name.
            name = (name ?? "").Replace("LNE_MidgarPreviewPart_", "");
            return string.Equals(name, "orejasgr", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "OrejasElfanocturno", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Orejaselfodesangre", StringComparison.OrdinalIgnoreCase);
        }
        internal static int ElfTextureKind(string name)
        {
            // Texture families 1, 2 and 3 line up with the tone ranges of ElfKindForTone, so a
            // tone recolours only textures of its own family.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "elfodark": case "cuerpos22": return 1;
                case "ilarililio": case "content": return 2;
                case "playercharacter_elf": return 3;
                default: return 0;
            }
        }
        internal static bool IsCreatorElfEyeRenderer(string name)
        {
            name = (name ?? "").Replace("LNE_MidgarPreviewPart_", "");
            return string.Equals(name, "ojos", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "ojosf", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Requires both the eye renderer name and one specific main texture name.
        /// </summary>
        internal static bool IsCreatorElfEyes(string renderer, string texture) =>
            IsCreatorElfEyeRenderer(renderer) && string.Equals(texture, "elfadesangre2 (1)", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Tones 1 to 7 give kind 1, 8 to 14 give kind 2, and 15 to 17 give kind 3. For example,
        /// tone 9 gives 2. Tone 18 and above gives 0, so tone 18 never matches a body texture and
        /// is used only for the creator-eye bake in Apply.
        /// </summary>
        internal static int ElfKindForTone(int tone) =>
            tone <= 0 || tone > 17 ? 0 : tone <= 7 ? 1 : tone <= 14 ? 2 : 3;

        internal static Color32 ElfPixel(Color32 pixel, int tone)
        {
            if (tone <= 0 || tone > 18) return pixel;
            // Tone 18 is a fixed deep red. Other tones index their table with an offset: tone 10
            // reads ForestElfTones[3] and tone 15 reads CreatorElfTones[1].
            Color tint = tone == 18 ? new Color(1f, 0.025f, 0.01f) :
                tone <= 7 ? LNE_RaceBodyAppearance.DrowTones[tone] :
                tone <= 14 ? LNE_RaceBodyAppearance.ForestElfTones[tone - 7] :
                LNE_RaceBodyAppearance.CreatorElfTones[tone - 14];
            float light = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b)) / 255f * 1.6f;
            return new Color32((byte)(Mathf.Clamp01(tint.r * light) * 255f), (byte)(Mathf.Clamp01(tint.g * light) * 255f),
                (byte)(Mathf.Clamp01(tint.b * light) * 255f), pixel.a);
        }

        private static Texture ElfSkin(Texture source, int tone)
        {
            // Accepts tones 1 to 18, one more than ElfKindForTone maps, so that tone 18 can be
            // baked for the eyes.
            if (source == null || tone <= 0 || tone > 18) return source;
            if (!ElfSkins.TryGetValue(source, out Dictionary<int, Texture2D> bySource))
                ElfSkins[source] = bySource = new Dictionary<int, Texture2D>();
            if (bySource.TryGetValue(tone, out Texture2D cached) && cached != null) return cached;
            Texture2D baked = null; RenderTexture linear = null; RenderTexture previous = RenderTexture.active;
            bool sRgb = GL.sRGBWrite;
            try
            {
                linear = RenderTexture.GetTemporary(source.width, source.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, linear);
                RenderTexture.active = linear;
                baked = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                baked.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
                Color32[] pixels = baked.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) pixels[i] = ElfPixel(pixels[i], tone);
                baked.SetPixels32(pixels); baked.Apply(true, true);
                baked.name = "LNE_ElfSkin_" + source.GetInstanceID() + "_" + tone;
                baked.wrapMode = source.wrapMode; baked.anisoLevel = 4; UnityEngine.Object.DontDestroyOnLoad(baked);
                bySource[tone] = baked;
                return baked;
            }
            catch (Exception ex)
            {
                if (baked != null) UnityEngine.Object.Destroy(baked);
                Debug.LogWarning("[LNE BodyAppearance] Elf color: " + ex.Message);
                return source;
            }
            finally
            {
                GL.sRGBWrite = sRgb;
                RenderTexture.active = previous;
                if (linear != null) RenderTexture.ReleaseTemporary(linear);
            }
        }

        internal static bool IsBody(string name)
        {
            if ((name ?? "").StartsWith("LNE_MidgarPreviewPart_")) name = name.Substring("LNE_MidgarPreviewPart_".Length);
            switch ((name ?? "").ToLowerInvariant())
            {
                case "body": case "bodyfem": case "male":
                case "bodyfem.004": case "body.001": case "bodyfem.001": case "enanomen.002":
                case "fenring_001.001": case "fenring_001.002": case "cuerpotrollfemeninop":
                case "caraelfoosc": return true; default: return false;
            }
        }
        internal static bool IsFace(string name)
        {
            if ((name ?? "").StartsWith("LNE_MidgarPreviewPart_")) name = name.Substring("LNE_MidgarPreviewPart_".Length);
            return string.Equals(name, "Head", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Caraorco", StringComparison.OrdinalIgnoreCase);
        }
        internal static bool SkipsTattoos(Material material)
        {
            // Returning true for null also makes Awake drop null material entries.
            if (material == null) return true;
            if (material.name.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            Texture main = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            // Materials whose own name or main texture name contains "troll" are treated as having
            // no tattoo support.
            return main != null && main.name.IndexOf("troll", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        internal static bool IsOrcEyes(string name)
        {
            if ((name ?? "").StartsWith("LNE_MidgarPreviewPart_")) name = name.Substring("LNE_MidgarPreviewPart_".Length);
            return string.Equals(name, "Ojosorco", StringComparison.OrdinalIgnoreCase) || IsTrollEyes(name);
        }
        internal static bool IsEyeMaterial(string name)
        {
            string lowered = (name ?? "").ToLowerInvariant();
            // Case-insensitive. "ojo" counts only outside "rojo", so "MantoRojo" is not treated as
            // an eye material, while "OjoVerde" is.
            return lowered.Contains("eye") || (lowered.Contains("ojo") && !lowered.Contains("rojo"));
        }
        internal static bool IsTrollEyes(string name)
        {
            if ((name ?? "").StartsWith("LNE_MidgarPreviewPart_")) name = name.Substring("LNE_MidgarPreviewPart_".Length);
            return string.Equals(name, "Eyestroll", StringComparison.OrdinalIgnoreCase);
        }

        private void Awake()
        {
            // true includes inactive children, so parts that are hidden now are still tracked.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                bool face = IsFace(renderer.name);
                bool eyes = IsOrcEyes(renderer.name);
                bool tail = IsTieflingTail(renderer.name);
                bool dragonTail = IsDragonTail(renderer.name);
                bool ears = IsElfEars(renderer.name);
                bool creatorElfEyes = IsCreatorElfEyeRenderer(renderer.name);
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    bool taurenSkin = LNE_TaurenAppearance.IsSkinMaterial(mats[i]);
                    int highElfRole = LNE_HighElfAppearance.MaterialRole(mats[i]);
                    // Materials on renderers with no recognised role are skipped, unless the
                    // material itself is tauren skin or has a high-elf role.
                    if (!IsBody(renderer.name) && !face && !eyes && !tail && !dragonTail && !ears && !creatorElfEyes &&
                        !taurenSkin && highElfRole == 0) continue;
                    // Troll-named materials are kept only on orc or troll eye renderers.
                    if (mats[i] == null || !eyes && SkipsTattoos(mats[i])) continue;
                    bool creatorEyes = IsCreatorElfEyes(renderer.name,
                        mats[i].mainTexture != null ? mats[i].mainTexture.name : null);
                    // A creator elf eye renderer without the expected texture is kept only if it
                    // has a high-elf role.
                    if (creatorElfEyes && !creatorEyes && highElfRole == 0) continue;
                    Slot slot = new Slot
                    {
                        Renderer = renderer,
                        FaceOnly = face,
                        EyesOnly = eyes || creatorEyes || IsEyeMaterial(mats[i].name),
                        CreatorElfEyes = creatorEyes,
                        TailOnly = tail,
                        EarsOnly = ears,
                        ElfKind = ElfTextureKind(mats[i].mainTexture != null ? mats[i].mainTexture.name : null),
                        TieflingSkin = (IsFelBody(renderer.name) || tail) && (IsTieflingSkinMaterial(mats[i].name) ||
                            IsTieflingSkinMaterial(mats[i].mainTexture != null ? mats[i].mainTexture.name : null)),
                        TrollEyes = IsTrollEyes(renderer.name),
                        Index = i,
                        Original = new MaterialPropertyBlock()
                    };
                    // Captures this index's block for later restore. It also loads the
                    // renderer-wide block into _block, which the texture lookup below uses as a
                    // fallback.
                    renderer.GetPropertyBlock(slot.Original, i); renderer.GetPropertyBlock(_block);
                    slot.TaurenSkin = taurenSkin;
                    // Dragon tails take the same part restrictions as tiefling tails.
                    if (dragonTail) slot.TailOnly = true;
                    slot.DragonSkin = IsBody(renderer.name) || face || dragonTail;
                    slot.HighElfRole = highElfRole;
                    if (highElfRole != 0)
                    {
                        // Emission map lookup prefers the captured block and falls back to the
                        // material.
                        slot.HighElfEmission = slot.Original.GetTexture("_EmissionMap") ??
                            (mats[i].HasProperty("_EmissionMap") ? mats[i].GetTexture("_EmissionMap") : null);
                    }
                    if (slot.ElfKind == 3 || highElfRole != 0)
                    {
                        slot.OriginalEmission = slot.Original.HasColor("_EmissionColor") ? slot.Original.GetColor("_EmissionColor") :
                            (mats[i].HasProperty("_EmissionColor") ? mats[i].GetColor("_EmissionColor") : Color.black);
                    }
                    // Both property names are collected when the shader has them, so the override
                    // reaches whichever one the shader samples.
                    foreach (string key in new string[] { "_MainTex", "_BaseMap" })
                    {
                        int id = Shader.PropertyToID(key);
                        // Source priority is the per-index block, then the renderer-wide block,
                        // then the material's own texture.
                        if (mats[i].HasProperty(id)) slot.Sources[id] = slot.Original.GetTexture(id) ?? _block.GetTexture(id) ?? mats[i].GetTexture(id);
                    }
                    // Slots with no texture property to override are dropped.
                    if (slot.Sources.Count > 0) _slots.Add(slot);
                }
            }
        }

        private void Update()
        {
            // Replays only while something visible is selected. A selection that sets only eyes or
            // ink, with everything else at default, is not replayed here. Unscaled time keeps
            // replays running while timeScale is 0.
            if ((_skin != null || _choice != 0 || _face != 0 || _felTone != 0 || _tieflingTone != 0 || _elfTone != 0 || _dragonTone != 0) && Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + 0.1f;
                Apply(_skin, _choice, _female, _face, _ink, _eyes, _felTone, _tieflingTone, _elfTone, _dragonTone, _draconian);
            }
        }

        private static void Release(Slot slot)
        {
            // Returns every held entry to the shared paint cache and empties the map, so a later
            // Apply acquires fresh entries.
            foreach (LNE_TrollPaintCache.Entry entry in slot.Paint.Values) LNE_TrollPaintCache.Release(entry);
            slot.Paint.Clear();
        }

        private void OnDestroy()
        {
            foreach (Slot slot in _slots) Release(slot);
        }

        internal void SetSelection(Texture skin, int choice, bool female = false, int face = 0, int ink = 0,
            Texture eyes = null, int felTone = 0, int tieflingTone = 0, int elfTone = 0, int dragonTone = 0, bool draconian = false)
        {
            // An identical repeat of the last selection does nothing.
            if (_hasSelection && _skin == skin && _choice == choice && _female == female && _face == face && _ink == ink && _eyes == eyes && _felTone == felTone && _tieflingTone == tieflingTone && _elfTone == elfTone && _dragonTone == dragonTone && _draconian == draconian) return;
            _hasSelection = true;
            Apply(skin, choice, female, face, ink, eyes, felTone, tieflingTone, elfTone, dragonTone, draconian);
            // Delays the next replay so that Update does not repeat this Apply straight away.
            _next = Time.unscaledTime + 0.1f;
        }

        internal void Apply(Texture skin, int choice, bool female = false, int face = 0, int ink = 0,
            Texture eyes = null, int felTone = 0, int tieflingTone = 0, int elfTone = 0, int dragonTone = 0, bool draconian = false)
        {
            // Stores all arguments first, so that Update replays exactly this selection.
            _draconian = draconian; _dragonTone = dragonTone; _elfTone = elfTone; _tieflingTone = tieflingTone; _felTone = felTone; _eyes = eyes; _ink = ink; _skin = skin; _choice = choice; _female = female; _face = face;
            // elfTone values of 64 and above encode a high-elf look as elfTone − 64. For example,
            // 70 becomes Normalize(6). Such values map to elf kind 0, so ordinary elf recolouring
            // stays off for them.
            int highElfLook = elfTone >= 64 ?
                LNE_HighElfAppearance.Normalize(elfTone - 64) : 0;

            foreach (Slot slot in _slots)
            {
                if (slot.Renderer == null) continue;
                // Eye-role high-elf slots show the recoloured textures and emission only for
                // blue-eye looks. Otherwise they revert to their original block.
                if (slot.HighElfRole == 2)
                {
                    if (!LNE_HighElfAppearance.BlueEyes(highElfLook))
                    {
                        slot.Renderer.SetPropertyBlock(slot.Original.isEmpty ? null : slot.Original, slot.Index);
                        continue;
                    }
                    // Starts from the slot's current per-index block so that properties not
                    // written here are kept.
                    slot.Renderer.GetPropertyBlock(_block, slot.Index);
                    foreach (KeyValuePair<int, Texture> source in slot.Sources)
                        _block.SetTexture(source.Key, LNE_HighElfAppearance.Recolor(source.Value, highElfLook, true));
                    ApplyHighElfEmission(slot, highElfLook);
                    _block.SetColor("_Color", Color.white);
                    slot.Renderer.SetPropertyBlock(_block, slot.Index);
                    continue;
                }
                if (slot.CreatorElfEyes)
                {
                    // Creator elf eyes react only to tone 17. They are baked with the fixed red of
                    // tone 18 and given an overdriven red emission.
                    if (elfTone != 17)
                    {
                        slot.Renderer.SetPropertyBlock(slot.Original.isEmpty ? null : slot.Original, slot.Index);
                        continue;
                    }
                    slot.Renderer.GetPropertyBlock(_block, slot.Index);
                    foreach (KeyValuePair<int, Texture> source in slot.Sources)
                        _block.SetTexture(source.Key, ElfSkin(source.Value, 18));
                    _block.SetColor("_Color", Color.white);
                    _block.SetColor("_EmissionColor", new Color(2f, 0.02f, 0.01f));
                    slot.Renderer.SetPropertyBlock(_block, slot.Index);
                    continue;
                }
                if (slot.EyesOnly)
                {
                    // Without a selected eye texture, eye slots fall back to their original block.
                    if (eyes == null)
                    {
                        slot.Renderer.SetPropertyBlock(slot.Original.isEmpty ? null : slot.Original, slot.Index);
                        continue;
                    }
                    slot.Renderer.GetPropertyBlock(_block, slot.Index);
                    foreach (KeyValuePair<int, Texture> source in slot.Sources) _block.SetTexture(source.Key, eyes);
                    if (slot.TrollEyes)
                    {
                        _block.SetColor("_Color", Color.white);
                        // The obsidian iris is itself emissive; adding the character's
                        // separate eye-glow would turn it into a solid bright block.
                        _block.SetColor("_EmissionColor", Color.black);
                    }
                    slot.Renderer.SetPropertyBlock(_block, slot.Index);
                    continue;
                }

                // Face, tail and ears take no body paint choice. Tail and ears also take no face
                // paint, and none of the three take the replacement skin.
                int partChoice = slot.FaceOnly || slot.TailOnly || slot.EarsOnly ? 0 : choice;
                int playerFace = slot.TailOnly || slot.EarsOnly ? 0 : face;
                Texture replacement = slot.FaceOnly || slot.TailOnly || slot.EarsOnly ? null : skin;
                // Tauren skins are identified by name. A tauren replacement goes only to tauren
                // skin slots, and those slots never take a non-tauren replacement.
                bool skinIsTauren = skin != null && skin.name.IndexOf("tauren_male_skin_", StringComparison.OrdinalIgnoreCase) >= 0;
                if (slot.TaurenSkin) replacement = skinIsTauren ? skin : null;
                else if (skinIsTauren) replacement = null;
                bool tieflingColour = tieflingTone != 0 && slot.TieflingSkin;
                bool elfColour = elfTone > 0 && slot.ElfKind > 0 && slot.ElfKind == ElfKindForTone(elfTone);
                bool felColour = felTone != 0 && IsFelBody(slot.Renderer.name);
                bool highElfSkin = slot.HighElfRole == 1 && highElfLook != 0;
                bool dragonSkin = dragonTone != 0 && slot.DragonSkin;
                // Nothing to override on this slot, so any held paint is released and the original
                // state is restored. An empty original is set as null, which clears overrides on
                // that index.
                if (replacement == null && partChoice == 0 && playerFace == 0 && !felColour && !tieflingColour && !elfColour && !highElfSkin && !dragonSkin)
                {
                    Release(slot);
                    slot.Renderer.SetPropertyBlock(slot.Original.isEmpty ? null : slot.Original, slot.Index);
                    continue;
                }
                slot.Renderer.GetPropertyBlock(_block);
                if (slot.HighElfRole == 1) ApplyHighElfEmission(slot, highElfLook);
                // Kind-3 elf textures carry an emission that turns overdriven red for tone 17 and
                // returns to its captured colour for other tones.
                if (slot.ElfKind == 3)
                {
                    _block.SetColor("_EmissionColor", elfTone == 17 ? new Color(2f, 0.02f, 0.01f) : slot.OriginalEmission);
                }
                foreach (KeyValuePair<int, Texture> source in slot.Sources)
                {
                    // Recolours are chained in order: fel, tiefling, elf, high-elf, then dragon.
                    // Each bake uses the previous result as its source, so with fel and dragon
                    // both set, the dragon cache is keyed by the fel-baked texture.
                    Texture recolored = replacement ?? source.Value;
                    LNE_TrollPaintCache.Entry oldEntry;
                    slot.Paint.TryGetValue(source.Key, out oldEntry);
                    bool dragonFace = draconian && slot.DragonSkin && playerFace != 0;
                    if (felColour) recolored = FelSkin(recolored, felTone);
                    if (tieflingColour) recolored = TieflingSkin(recolored, tieflingTone);
                    if (elfColour) recolored = ElfSkin(recolored, elfTone);
                    if (highElfSkin) recolored = LNE_HighElfAppearance.Recolor(recolored, highElfLook, false);
                    if (dragonSkin) recolored = DragonSkin(recolored, dragonTone);
                    // An entry acquired for other inputs is released and forgotten, so that a
                    // matching one is acquired below.
                    if (oldEntry != null && (oldEntry.Source != recolored || oldEntry.Choice != partChoice ||
                        oldEntry.Female != female || oldEntry.PlayerFace != playerFace || oldEntry.Ink != ink || oldEntry.DragonFace != dragonFace))
                    {
                        LNE_TrollPaintCache.Release(oldEntry);
                        slot.Paint.Remove(source.Key); oldEntry = null;
                    }
                    // With no source texture and no replacement there is nothing to set, and the
                    // property keeps its current value.
                    if (recolored == null) continue;
                    // Paint is acquired only when a body choice or face paint is in effect.
                    // Otherwise the recoloured texture is used directly.
                    if (oldEntry == null && (partChoice != 0 || playerFace != 0))
                    {
                        oldEntry = LNE_TrollPaintCache.Acquire(recolored, true, partChoice, female, playerFace, ink, dragonFace);
                        slot.Paint[source.Key] = oldEntry;
                    }
                    // Falls back to the unpainted texture when the cache entry has no result.
                    _block.SetTexture(source.Key, oldEntry != null && oldEntry.Result != null ? oldEntry.Result : recolored);
                }
                if (dragonSkin)
                {
                    // The glow is baked from the first non-null original source, not from the
                    // recoloured chain, and uses only the eye part of the draconian look.
                    Texture sourceTexture = null;
                    foreach (KeyValuePair<int, Texture> source in slot.Sources)
                    {
                        sourceTexture = source.Value;
                        if (sourceTexture != null) break;
                    }
                    Texture glow = DragonGlow(sourceTexture, LNE_RaceBodyAppearance.DraconianEye(dragonTone));
                    if (glow != null)
                    {
                        _block.SetTexture("_EmissionMap", glow);
                        _block.SetColor("_EmissionColor", DragonGlowColor);
                    }
                }
                slot.Renderer.SetPropertyBlock(_block, slot.Index);
            }
        }
        /// <summary>
        /// Writes into _block only. Callers load _block for the slot before calling and set it on
        /// the renderer afterwards.
        /// </summary>
        private void ApplyHighElfEmission(Slot slot, int look)
        {
            if (slot.HighElfEmission != null)
                _block.SetTexture("_EmissionMap", LNE_HighElfAppearance.Recolor(slot.HighElfEmission, look, true));
            Color color = slot.OriginalEmission;
            // Blue-eye looks turn the original emission grey at the level of its strongest
            // channel. For example, (0.8, 0.2, 0.1) becomes (0.8, 0.8, 0.8), and alpha is kept.
            if (LNE_HighElfAppearance.BlueEyes(look))
            {
                float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                color = new Color(max, max, max, color.a);
            }
            _block.SetColor("_EmissionColor", color);
        }
    }
}
