/*
 * Stores, syncs and applies optional body customisations for a set of "LNE_" races, all packed
 * into one int: body tattoo in bits 0–7, a race-specific skin, tone or horn byte in bits 8–15,
 * face tattoo in bits 16–23 and a paint colour in bits 24–31. Values are checked by Normalize,
 * saved per race and sex in the player's custom data, and mirrored to the network object so other
 * clients read the same number. Apply turns a value into textures and tone codes on an
 * LNE_RaceBodyTextureState component. Selector builds the arrow rows and colour pickers that edit
 * one byte at a time and pass the rebuilt value to a callback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo.Systems
{
    internal static class LNE_RaceBodyAppearance
    {
        /// <summary>
        /// Skin id whose texture comes from an embedded painted file instead of the luminance
        /// recolour done for the other natural troll ids.
        /// </summary>
        private const int NaturalTrollPaintedSkin = 4;
        /// <summary>
        /// Horn piece names looked up on the model. The selector labels index i as i+1 and index 3
        /// (the array length) as "None", which is why Normalize accepts a Krigen skin byte up to 3.
        /// </summary>
        internal static readonly string[] KrigenHorns = { "Horn1", "Horn2", "Horn3" };
        /// <summary>
        /// Drow swatches indexed by the skin byte, with index 0 as the "Original" entry. Normalize
        /// accepts 0–7 and ElfTone passes the byte through unchanged.
        /// </summary>
        internal static readonly Color[] DrowTones =
        {
            Color.white,new Color(.32f,.34f,.40f),new Color(.22f,.23f,.29f),new Color(.42f,.37f,.52f),
            new Color(.33f,.41f,.55f),new Color(.58f,.57f,.65f),new Color(.47f,.40f,.52f),new Color(.68f,.66f,.74f)
        };
        /// <summary>
        /// Forest elf swatches, 0–7 like the drow set. ElfTone shifts them by 7 so their codes
        /// (8–14) do not collide with drow codes.
        /// </summary>
        internal static readonly Color[] ForestElfTones =
        {
            Color.white,new Color(.57f,.38f,.67f),new Color(.69f,.53f,.75f),new Color(.36f,.40f,.64f),
            new Color(.42f,.60f,.68f),new Color(.43f,.59f,.52f),new Color(.38f,.29f,.48f),new Color(.68f,.57f,.68f)
        };
        /// <summary>
        /// Four creator elf swatches. ElfTone shifts them by 14, giving codes 15–17.
        /// </summary>
        internal static readonly Color[] CreatorElfTones =
        {
            Color.white,new Color(.92f,.90f,.87f),new Color(.73f,.52f,.38f),new Color(.065f,.065f,.075f)
        };
        /// <summary>
        /// Tiefling swatches. The skin byte indexes this array in the selector and is handed to
        /// SetSelection as the tiefling tone.
        /// </summary>
        internal static readonly Color[] TieflingTones =
        {
            new Color(.65f,.18f,.15f),new Color(.72f,.12f,.16f),new Color(.36f,.09f,.17f),new Color(.67f,.34f,.19f),
            new Color(.40f,.24f,.53f),new Color(.65f,.49f,.70f),new Color(.23f,.32f,.49f),new Color(.46f,.45f,.48f),
            new Color(.82f,.72f,.61f)
        };
        internal static readonly Color[] FelOrcTones =
        {
            Color.white,new Color(.78f,.18f,.12f),new Color(.40f,.075f,.055f),new Color(.56f,.035f,.09f),new Color(.43f,.42f,.44f)
        };
        /// <summary>
        /// Target colours for the natural troll recolour. Index 0 is never recoloured because ids
        /// start at 1, and index 4 is replaced by the painted file.
        /// </summary>
        internal static readonly Color[] NaturalTrollTones =
        {
            new Color(.70f,.22f,.18f),new Color(.40f,.53f,.72f),new Color(.56f,.49f,.16f),new Color(.56f,.25f,.16f),new Color(.65f,.45f,.35f)
        };
        /// <summary>
        /// Eleven scale tones. The array length is the stride of the packed Draconian look byte:
        /// indices 1–5 are captioned chromatic and 6–10 metallic.
        /// </summary>
        internal static readonly Color[] DraconianScale =
        {
            new Color(.45f,.33f,.12f),new Color(.50f,.09f,.06f),new Color(.10f,.22f,.52f),new Color(.12f,.32f,.13f),
            new Color(.10f,.10f,.11f),new Color(.66f,.69f,.74f),new Color(.62f,.44f,.10f),new Color(.52f,.55f,.60f),
            new Color(.42f,.27f,.12f),new Color(.55f,.25f,.12f),new Color(.56f,.44f,.18f)
        };
        /// <summary>
        /// Belly colours parallel to DraconianScale, passed as the second swatch colour in the tone
        /// picker.
        /// </summary>
        internal static readonly Color[] DraconianBelly =
        {
            new Color(.52f,.29f,.20f),new Color(.62f,.30f,.16f),new Color(.36f,.48f,.62f),new Color(.40f,.46f,.22f),
            new Color(.27f,.25f,.21f),new Color(.56f,.63f,.70f),new Color(.72f,.60f,.32f),new Color(.66f,.68f,.72f),
            new Color(.54f,.42f,.24f),new Color(.64f,.40f,.28f),new Color(.66f,.58f,.36f)
        };
        /// <summary>
        /// Nine eye colours. The eye index is the look byte divided by 11, capped at 8.
        /// </summary>
        internal static readonly Color[] DraconianEyes =
        {
            new Color(.20f,.42f,.95f),new Color(.30f,.60f,1f),new Color(1f,.55f,.10f),new Color(1f,.82f,.22f),
            new Color(.95f,.13f,.08f),new Color(.28f,.9f,.32f),new Color(.66f,.32f,1f),new Color(.86f,.95f,1f),
            new Color(.1f,.10f,.12f)
        };
        /// <summary>
        /// Swatch colours parallel to DraconianEyes, used as the second colour in the eye picker.
        /// </summary>
        internal static readonly Color[] DraconianEyeGlowSwatch =
        {
            new Color(.20f,.42f,.95f),new Color(.62f,.80f,1f),new Color(1f,.78f,.50f),new Color(1f,.93f,.62f),
            new Color(1f,.52f,.46f),new Color(.64f,1f,.66f),new Color(.84f,.66f,1f),Color.white,new Color(.1f,.10f,.12f)
        };
        /// <summary>
        /// Cache of embedded textures keyed by full resource name. Only successful loads are
        /// stored, so a missing or undecodable resource is tried again on every call.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Skins = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Cache of generated natural troll skins by id. Entries can be null after a failure, and
        /// the lookup skips nulls, so generation is retried later.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> NaturalTrollSkins = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Only races with the "LNE_" prefix (any case) get body appearance, except names
        /// containing "testing", exact "LNE_Troll" and the two Eternal races.
        /// </summary>
        internal static bool Supports(string race) => !string.IsNullOrEmpty(race) && race.StartsWith("LNE_", StringComparison.OrdinalIgnoreCase) && race.IndexOf("testing", StringComparison.OrdinalIgnoreCase) < 0 && race != "LNE_Troll" && !string.Equals(race, "LNE_Eternal", StringComparison.OrdinalIgnoreCase) && !string.Equals(race, "LNE_EternalAdmin", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The predicates with a female flag match male models only. The rest ignore sex. All
        /// compare race names exactly and case-sensitively.
        /// </summary>
        internal static bool Human(string race, bool female) => race == "LNE_HUMAN" && !female;
        internal static bool Tauren(string race, bool female) => race == "LNE_Tauren" && !female;
        internal static bool Goblin(string race) => race == "LNE_FulingRace" || race == "LNE_Fuling" || race == "LNE_GoblinHumanoid";
        internal static bool Dwarf(string race, bool female) => race == "LNE_Enano" && !female;
        internal static bool GreenOrc(string race, bool female) => race == "LNE_Orcoverde" && !female;
        internal static bool Drow(string race) => race == "LNE_potionelfdark";
        internal static bool ForestElf(string race) => race == "LNE_potionelfodelbosqueoscuro";
        internal static bool CreatorElf(string race) => race == "LNE_Elves" || race == "LNE_ELvenrace";
        internal static bool HighElf(string race) => LNE_HighElfAppearance.Supports(race);
        internal static bool Krigen(string race) => race == "LNE_Krigen" || race == "LNE_Krigenrace";
        internal static bool Tiefling(string race) => race == "LNE_Tiefling";
        internal static bool FelOrc(string race) => race == "LNE_Orcovil";
        internal static bool NaturalTroll(string race) => race == "LNE_Naturaltroll" || race == "LNE_TrollRace";
        internal static bool Draconian(string race) => race == "LNE_Draconian";
        /// <summary>
        /// Tones 6–10 are the metallic half of the scale.
        /// </summary>
        internal static bool DraconianMetal(int tone) => tone >= 6 && tone < DraconianScale.Length;
        /// <summary>
        /// Eyes 1–7 report a glow. Original (0) and black (8) do not.
        /// </summary>
        internal static bool DraconianEyeGlows(int eye) => eye >= 1 && eye <= 7;
        /// <summary>
        /// Tone is the look byte modulo 11. For example, look 40 gives tone 7, which is silver.
        /// </summary>
        internal static int DraconianTone(int look) => look < 0 ? 0 : look % DraconianScale.Length;
        /// <summary>
        /// Eye is the look byte divided by 11, capped at 8. For example, look 40 gives eye 3
        /// (gold), and any look of 88 or more gives eye 8.
        /// </summary>
        internal static int DraconianEye(int look) => look < 0 ? 0 : Mathf.Min(look / DraconianScale.Length, DraconianEyes.Length - 1);
        /// <summary>
        /// Inverse of DraconianTone and DraconianEye. For example, tone 7 with eye 3 gives 7 + 3·11
        /// = 40, so both Draconian pickers share the one skin byte.
        /// </summary>
        internal static int DraconianLook(int tone, int eye) => tone + eye * DraconianScale.Length;
        /// <summary>
        /// Builds the caption from the decoded tone and eye. For example, look 40 reads "Silver
        /// (metallic) · gold eyes" in English.
        /// </summary>
        internal static string DraconianCaption(int look)
        {
            string[] tones = { "Original", "Rojo", "Azul", "Verde", "Negro", "Blanco", "Oro", "Plata", "Bronce", "Cobre", "Latón" };
            string[] toneEn = { "Original", "Red", "Blue", "Green", "Black", "White", "Gold", "Silver", "Bronze", "Copper", "Brass" };
            string[] eyes = { "ojos originales", "ojos azules", "ojos ámbar", "ojos dorados", "ojos rojos", "ojos verdes", "ojos violetas", "ojos blanco hielo", "ojos negros" };
            string[] eyesEn = { "original eyes", "blue eyes", "amber eyes", "gold eyes", "red eyes", "green eyes", "violet eyes", "ice-white eyes", "black eyes" };
            int tone = DraconianTone(look), eye = DraconianEye(look);
            // Tone 0 shows "Original" without a suffix. Tones 1–5 get a chromatic suffix and
            // higher tones a metallic one, each in the selected language.
            string toneName = tone == 0 ? "Original" : tone <= 5 ? LNE_Localization.Select(tones[tone] + " (cromático)", toneEn[tone] + " (chromatic)") : LNE_Localization.Select(tones[tone] + " (metálico)", toneEn[tone] + " (metallic)");
            return toneName + " · " + LNE_Localization.Select(eyes[eye], eyesEn[eye]);
        }
        /// <summary>
        /// Maps a skin id to an embedded PNG name for green orc (1–4), goblin (1–2), dwarf (1) and
        /// human (1–5). For example, orc id 3 gives "OrcSkin_03.png". Zero, out-of-range ids and
        /// other races give null, which means no texture.
        /// </summary>
        internal static string SkinFile(string race, int id)
        {
            if (id <= 0) return null;
            if (race == "LNE_Orcoverde") return id <= 4 ? "OrcSkin_" + id.ToString("00") + ".png" : null;
            if (Goblin(race)) return id <= 2 ? "GoblinSkin_" + id.ToString("00") + ".png" : null;
            if (race == "LNE_Enano") return id == 1 ? "DwarfSkin_01.png" : null;
            if (race == "LNE_HUMAN" && id <= 5) return "HumanSkin_" + id.ToString("00") + ".png";
            return null;
        }
        /// <summary>
        /// Clamps each packed byte to what the race allows and replaces invalid bytes with 0.
        /// Unsupported races and negative values give 0, so any value whose top byte is 128 or more
        /// is cleared entirely.
        /// </summary>
        internal static int Normalize(int value, string race, bool female)
        {
            if (!Supports(race) || value < 0) return 0;
            // Splits out the three low bytes. The top colour byte is validated separately by
            // LNE_TrollPaint.ValidColor.
            int body = value & 255, skin = (value >> 8) & 255, face = (value >> 16) & 255;
            // High elves delegate the skin byte to their own normaliser but keep the shared tattoo
            // and colour checks, with face tattoos limited to 0–33.
            if (HighElf(race)) return ((body <= LNE_TrollPaint.BodyCountFor(female)) ? body : 0) | (LNE_HighElfAppearance.Normalize(skin) << 8) | (((face <= 33) ? face : 0) << 16) | (LNE_TrollPaint.ValidColor((value >> 24) & 255) << 24);
            // Tauren check the body tattoo against the male count, since Tauren only matches male
            // models, and delegate the skin byte to LNE_TaurenAppearance.
            if (Tauren(race, female)) return ((body <= LNE_TrollPaint.BodyCountFor(false)) ? body : 0) | (LNE_TaurenAppearance.NormalizeSkin(skin) << 8) | (((face <= 33) ? face : 0) << 16) | (LNE_TrollPaint.ValidColor((value >> 24) & 255) << 24);
            // The skin byte is kept only if the race's own range admits it. Draconian allows up to
            // 11·9−1 = 98 because the byte holds both tone and eye. A race with no entry here
            // always gets skin 0.
            bool valid = (Human(race, female) && skin <= 5) || (Goblin(race) && skin <= 2) || (Dwarf(race, female) && skin <= 1) || (GreenOrc(race, female) && skin <= 4) || (NaturalTroll(race) && skin < NaturalTrollTones.Length) || (FelOrc(race) && skin < FelOrcTones.Length) || (Tiefling(race) && skin < TieflingTones.Length) || (Drow(race) && skin < DrowTones.Length) || (ForestElf(race) && skin < ForestElfTones.Length) || (CreatorElf(race) && skin < CreatorElfTones.Length) || (Draconian(race) && skin < DraconianScale.Length * DraconianEyes.Length) || (Krigen(race) && skin <= KrigenHorns.Length);
            return ((body <= LNE_TrollPaint.BodyCountFor(female)) ? body : 0) | ((valid ? skin : 0) << 8) | (((face <= 33) ? face : 0) << 16) | (LNE_TrollPaint.ValidColor((value >> 24) & 255) << 24);
        }
        /// <summary>
        /// Storage key per race and sex. The same string, hashed, is the network key, so male and
        /// female selections for one race are kept apart.
        /// </summary>
        private static string Key(string race, bool female) => "LNE_BodyAppearance_v1_" + race + (female ? "_F" : "_M");
        /// <summary>
        /// Reads the locally saved value. Missing, unparsable or unsupported entries give 0, and
        /// parsed values are re-normalised in case the allowed ranges changed.
        /// </summary>
        internal static int Stored(Player player, string race, bool female)
        {
            if (player == null || player.m_customData == null || !Supports(race)) return 0;
            string raw; int value;
            return player.m_customData.TryGetValue(Key(race, female), out raw) && int.TryParse(raw, out value) ? Normalize(value, race, female) : 0;
        }
        /// <summary>
        /// Saves the normalised value, then publishes it at once so the network copy matches
        /// without waiting for another read.
        /// </summary>
        internal static void Save(Player player, string race, bool female, int value)
        {
            if (player == null || !Supports(race)) return;
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            player.m_customData[Key(race, female)] = Normalize(value, race, female).ToString();
            ReadAndPublish(player, race, female);
        }
        /// <summary>
        /// Returns the value to render for a player. Without a valid network view it uses local
        /// storage. The local owner pushes its stored value to the shared object. Anyone else reads
        /// the shared object.
        /// </summary>
        internal static int ReadAndPublish(Player player, string race, bool female)
        {
            if (!Supports(race)) return 0;
            var net = player != null ? player.m_nview : null;
            if (net == null || !net.IsValid()) return Stored(player, race, female);
            var zdo = net.GetZDO(); int valueHash = Key(race, female).GetStableHashCode();
            if (player == Player.m_localPlayer && net.IsOwner())
            {
                int selected = Stored(player, race, female);
                // The -1 default makes a missing network entry differ from a stored 0, so even "no
                // customisation" is written once.
                if (zdo.GetInt(valueHash, -1) != selected) zdo.Set(valueHash, selected);
                return selected;
            }
            // Other players' values come from the network object. A missing entry reads as 0, and
            // the value is normalised before use.
            return Normalize(zdo.GetInt(valueHash), race, female);
        }
        /// <summary>
        /// Chooses the texture source for a skin id: Tauren files, generated natural troll skins,
        /// or the shared embedded file table.
        /// </summary>
        private static Texture2D Skin(string race, int id)
        {
            if (race == "LNE_Tauren") return LoadTexture(LNE_TaurenAppearance.SkinFile(id));
            if (NaturalTroll(race)) return NaturalTrollSkin(id);
            return LoadTexture(SkinFile(race, id));
        }
        /// <summary>
        /// Generates a recoloured natural troll body texture for ids 1–3. Id 4 uses a painted file,
        /// and other ids return null.
        /// </summary>
        private static Texture2D NaturalTrollSkin(int id)
        {
            if (id <= 0 || id >= NaturalTrollTones.Length) return null;
            if (id == NaturalTrollPaintedSkin) return LoadTexture("NaturalTroll_Skin_04.png");
            Texture2D existing;
            if (NaturalTrollSkins.TryGetValue(id, out existing) && existing != null) return existing;
            Texture body = NaturalTrollBodyTexture();
            if (body == null) return null;
            // The active render target is saved so the finally block can restore it even if the
            // readback throws.
            Texture2D result = null; var previous = RenderTexture.active; RenderTexture gpu = null;
            try
            {
                // The body texture is copied through a temporary render target so its pixels can
                // be read back with ReadPixels.
                gpu = RenderTexture.GetTemporary(body.width, body.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(body, gpu); RenderTexture.active = gpu;
                result = new Texture2D(body.width, body.height, TextureFormat.RGBA32, true);
                result.ReadPixels(new Rect(0, 0, body.width, body.height), 0, 0); var pixels = result.GetPixels32();
                // Average luminance over pixels brighter than 0.03, so near-black areas do not
                // drag the mean down.
                double sum = 0; int count = 0;
                foreach (var p in pixels)
                {
                    float l = (.299f * p.r + .587f * p.g + .114f * p.b) / 255f;
                    if (l > .03f) { sum += l; count++; }
                }
                // The mean is floored at 0.05 to avoid dividing by a tiny value, and is 0.5 when
                // every pixel is dark.
                float meanOriginal = count > 0 ? Mathf.Max(.05f, (float)(sum / count)) : .5f;
                Color target = NaturalTrollTones[id];
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 p = pixels[i];
                    // Each pixel keeps its brightness relative to the mean, clamped to 1.8, times
                    // the target colour. For example, luminance 0.3 over mean 0.4 gives 0.75, and
                    // with tone (0.40, 0.53, 0.72) the pixel becomes bytes 76, 101, 137. Alpha is
                    // kept.
                    float l = Mathf.Clamp((.299f * p.r + .587f * p.g + .114f * p.b) / 255f / meanOriginal, 0, 1.8f);
                    pixels[i] = new Color32((byte)(Mathf.Clamp01(target.r * l) * 255), (byte)(Mathf.Clamp01(target.g * l) * 255), (byte)(Mathf.Clamp01(target.b * l) * 255), p.a);
                }
                result.SetPixels32(pixels); result.Apply(true);
                result.name = "LNE_NaturalTrollSkin_" + id;
                result.wrapMode = TextureWrapMode.Repeat; result.anisoLevel = 4;
                // Generated textures survive scene loads, since they are cached for reuse.
                UnityEngine.Object.DontDestroyOnLoad(result);
            }
            catch (Exception exception) { Debug.LogWarning("[LNE BodyAppearance] Natural troll color " + id + ": " + exception.Message); if (result != null) UnityEngine.Object.Destroy(result); result = null; }
            finally { RenderTexture.active = previous; if (gpu != null) RenderTexture.ReleaseTemporary(gpu); }
            // A failed generation caches null, which the lookup above treats as a miss.
            NaturalTrollSkins[id] = result;
            return result;
        }
        /// <summary>
        /// Takes the main texture of the male body renderer on the natural troll item prefab, or
        /// null if ObjectDB or any step of the path is missing.
        /// </summary>
        private static Texture NaturalTrollBodyTexture()
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("LNE_Naturaltroll") : null;
            Transform body = prefab != null ? prefab.transform.Find("attach_male/attach_skin/Body") : null;
            Renderer renderer = body != null ? body.GetComponent<Renderer>() : null;
            return renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.mainTexture : null;
        }
        /// <summary>
        /// Loads an embedded PNG under the "ObleTo.VariantTextures." resource prefix once, keeping
        /// it across scenes with repeat wrapping and 4× anisotropy. Null names and missing
        /// resources give null.
        /// </summary>
        internal static Texture2D LoadTexture(string name)
        {
            if (name == null) return null;
            string resource = "ObleTo.VariantTextures." + name;
            Texture2D cached;
            if (Skins.TryGetValue(resource, out cached)) return cached;
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (source == null) return null;
                using (MemoryStream bytes = new MemoryStream())
                {
                    source.CopyTo(bytes);
                    // The 2×2 size is only a starting size: LoadImage resizes the texture to the
                    // image. Passing true marks it non-readable after upload.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true))
                    {
                        // A texture that fails to decode is destroyed and not cached.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    texture.name = resource;
                    texture.wrapMode = TextureWrapMode.Repeat;
                    texture.anisoLevel = 4;
                    UnityEngine.Object.DontDestroyOnLoad(texture);
                    Skins[resource] = texture;
                    return texture;
                }
            }
        }
        /// <summary>
        /// Applies a value to an instantiated model. Model 0 is male, 1 is female, and anything
        /// else is ignored. The value is normalised for that sex before any byte is used.
        /// </summary>
        internal static void Apply(GameObject root, string race, int model, int value)
        {
            if (root == null || !Supports(race) || (model != 0 && model != 1)) return;
            value = Normalize(value, race, model == 1);
            // For Krigen the skin byte selects horns, so it is handed to the horn state and then
            // cleared, which keeps it from picking a skin texture or tone below.
            if (Krigen(race))
            {
                LNE_KrigenHornState.Apply(root, (value >> 8) & 255);
                value &= ~(255 << 8);
            }
            var state = root.GetComponent<LNE_RaceBodyTextureState>();
            // A model with no state component and value 0 is left untouched. Otherwise the
            // component is added, and it also receives 0 so it can reset an earlier selection.
            if (state == null && value == 0) return;
            if (state == null) state = root.AddComponent<LNE_RaceBodyTextureState>();
            // Passes the skin texture, body and face tattoo, colour and an eye texture (only for a
            // non-zero skin on green orc males or natural trolls), plus per-race tone codes that
            // are 0 for other races.
            state.SetSelection(Skin(race, (value >> 8) & 255), value & 255, model == 1, (value >> 16) & 255, (value >> 24) & 255, ((value >> 8) & 255) == 0 ? null : GreenOrc(race, model == 1) ? LoadTexture("OrcSkin_Eyes.png") : NaturalTroll(race) ? LoadTexture("NaturalTroll_Eyes.png") : null, FelOrc(race) ? (value >> 8) & 255 : 0, Tiefling(race) ? ((value >> 8) & 255) : 0, ElfTone(race, (value >> 8) & 255), Draconian(race) ? (value >> 8) & 255 : 0, Draconian(race));
        }
        /// <summary>
        /// Merges elf skin choices into one code range: drow 1–7, forest elf 8–14, creator elf
        /// 15–17, high elf 64 and up. For example, forest elf skin 3 becomes 10. Zero or other
        /// races give 0.
        /// </summary>
        internal static int ElfTone(string race, int skin)
        {
            if (skin <= 0) return 0;
            if (HighElf(race)) return 64 + LNE_HighElfAppearance.Normalize(skin);
            if (Drow(race)) return skin;
            if (ForestElf(race)) return skin + 7;
            return CreatorElf(race) ? skin + 14 : 0;
        }
        /// <summary>
        /// Builds the editing rows under parent, stacked downward from y. Every callback rebuilds
        /// the value from the normalised value captured here, replacing one byte, so the caller
        /// should rebuild the selector after each selection to pick up the new value.
        /// </summary>
        internal static void Selector(Transform parent, float x, float y, float width, Font font, string race, bool female, int value, Action<int> select)
        {
            value = Normalize(value, race, female);
            if (HighElf(race)) LNE_HighElfAppearance.Selector(parent, x, y, width, font, value, select);
            if (Tauren(race, female)) LNE_TaurenAppearance.SkinSelector(parent, x, y - 105f, width, font, value, select);
            if (Krigen(race)) KrigenHornSelector(parent, x, y - 105f, width, font, race, female, value, select);
            // The body tattoo row offers BodyCountFor(female)+1 entries, where 0 means none,
            // matching the limit in Normalize.
            Row(parent, x, y, width, font, LNE_Localization.Select("Tatuaje corporal", "Body tattoo"), value & 255, LNE_TrollPaint.BodyCountFor(female) + 1, n => n == 0 ? LNE_Localization.Select("Ninguno", "None") : n.ToString("00"), n => select((value & ~255) | n));
            // The face tattoo row has 34 entries, 0–33, the same range Normalize keeps.
            Row(parent, x, y - 35f, width, font, LNE_Localization.Select("Tatuaje facial", "Face tattoo"), (value >> 16) & 255, 34, n => n == 0 ? LNE_Localization.Select("Ninguno", "None") : n.ToString("00"), n => select((value & ~(255 << 16)) | (n << 16)));
            // Masking with 16777215 keeps the low three bytes and replaces only the colour byte.
            LNE_TrollPaint.PaletteSelector(parent, x, y - 70f, width, font, (value >> 24) & 255, n => select((value & 16777215) | (n << 24)));
            if (CreatorElf(race))
            {
                int face = (value >> 8) & 255;
                string[] spanish = { "Original", "Blanco", "Piel humana", "Negro · ojos rojos" };
                string[] english = { "Original", "White", "Human skin", "Black · red eyes" };
                // The caption indexes the name arrays with the skin byte. Normalize keeps that
                // byte at 0–3 for creator elves, matching the four names.
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, face, n => select((value & ~(255 << 8)) | (n << 8)), x, new[] { 0, 1, 2, 3 }, CreatorElfTones, CreatorElfTones, LNE_Localization.Select(spanish[face], english[face]), "CreatorElfSkin");
            }
            if (Drow(race) || ForestElf(race))
            {
                int face = (value >> 8) & 255;
                string[] spanish = Drow(race)
                    ? new[] { "Original", "Pizarra", "Obsidiana", "Amatista", "Azul acero", "Ceniza", "Malva", "Perla lunar" }
                    : new[] { "Original", "Violeta", "Lavanda", "Índigo", "Azul lunar", "Verde salvia", "Ciruela", "Rosa crepúsculo" };
                string[] english = Drow(race)
                    ? new[] { "Original", "Slate", "Obsidian", "Amethyst", "Steel blue", "Ash", "Mauve", "Moon pearl" }
                    : new[] { "Original", "Violet", "Lavender", "Indigo", "Moon blue", "Sage green", "Plum", "Twilight rose" };
                Color[] tones = Drow(race) ? DrowTones : ForestElfTones;
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, face, selected => select((value & ~(255 << 8)) | (selected << 8)), x, new[] { 0, 1, 2, 3, 4, 5, 6, 7 }, tones, tones, LNE_Localization.Select(spanish[face], english[face]), "ElfSkin");
            }
            if (Tiefling(race))
            {
                int tone = (value >> 8) & 255;
                string[] names = { "Original", LNE_Localization.Select("Carmesí", "Crimson"), LNE_Localization.Select("Vino", "Wine"), LNE_Localization.Select("Cobre", "Copper"), LNE_Localization.Select("Violeta", "Violet"), LNE_Localization.Select("Lavanda", "Lavender"), LNE_Localization.Select("Azul nocturno", "Night blue"), LNE_Localization.Select("Gris ceniza", "Ash gray"), LNE_Localization.Select("Marfil", "Ivory") };
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, tone, n => select((value & ~(255 << 8)) | (n << 8)), x, new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }, TieflingTones, TieflingTones, names[tone], "Tiefling");
            }
            if (Draconian(race))
            {
                int look = (value >> 8) & 255, tone = DraconianTone(look), eye = DraconianEye(look);
                // Changing the scale tone keeps the current eye by re-encoding the look with
                // DraconianLook.
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, tone, n => select((value & ~(255 << 8)) | (DraconianLook(n, eye) << 8)), x, new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, DraconianScale, DraconianBelly, DraconianCaption(look), "Draconian");
                // The eye picker sits below the tone picker and re-encodes with the current tone.
                // Its caption is empty because the tone caption already names both.
                LNE_TrollAppearance.ColorSelector(parent, y - 182f, width, font, eye, n => select((value & ~(255 << 8)) | (DraconianLook(tone, n) << 8)), x, new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 }, DraconianEyes, DraconianEyeGlowSwatch, "", "DraconianEyes");
            }
            if (FelOrc(race))
            {
                int face = (value >> 8) & 255;
                string[] names = { "Original", LNE_Localization.Select("Rojo", "Red"), LNE_Localization.Select("Rojo oscuro", "Dark red"), LNE_Localization.Select("Rojo sangre", "Blood red"), LNE_Localization.Select("Gris", "Gray") };
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, face, n => select((value & ~(255 << 8)) | (n << 8)), x, new[] { 0, 1, 2, 3, 4 }, FelOrcTones, FelOrcTones, names[face], "FelOrc");
            }
            if (GreenOrc(race, female))
            {
                int face = (value >> 8) & 255;
                Color[] tones = { new Color(.28f,.44f,.30f), new Color(.53f,.28f,.12f), new Color(.23f,.21f,.20f), new Color(.47f,.42f,.39f), new Color(.48f,.20f,.14f) };
                string[] names = { "Original", LNE_Localization.Select("Cobrizo", "Copper"), LNE_Localization.Select("Gris oscuro", "Dark gray"), LNE_Localization.Select("Gris claro", "Light gray"), LNE_Localization.Select("Rojizo", "Reddish") };
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, face, n => select((value & ~(255 << 8)) | (n << 8)), x, new[] { 0, 1, 2, 3, 4 }, tones, tones, names[face], "GreenOrc");
            }
            if (Goblin(race))
            {
                int face = (value >> 8) & 255;
                Color[] tones = { new Color(.34f,.48f,.20f), new Color(.56f,.49f,.16f), new Color(.56f,.25f,.16f) };
                string[] names = { "Original", LNE_Localization.Select("Ocre", "Ochre"), LNE_Localization.Select("Rojizo", "Reddish") };
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, face, n => select((value & ~(255 << 8)) | (n << 8)), x, new[] { 0, 1, 2 }, tones, tones, names[face], "Goblin");
            }
            if (Dwarf(race, female))
            {
                int face = (value >> 8) & 255;
                Color[] tones = { new Color(.73f,.52f,.38f), new Color(.57f,.34f,.22f) };
                string[] names = { "Original", LNE_Localization.Select("Apariencia 01", "Appearance 01") };
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, face, n => select((value & ~(255 << 8)) | (n << 8)), x, new[] { 0, 1 }, tones, tones, names[face], "Dwarf");
            }
            if (NaturalTroll(race))
            {
                int face = (value >> 8) & 255;
                string[] names = { "Original", LNE_Localization.Select("Azul", "Blue"), LNE_Localization.Select("Ocre", "Ochre"), LNE_Localization.Select("Rojizo", "Reddish"), LNE_Localization.Select("Tostado", "Tan") };
                // The caption index is clamped to the name list.
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, face, n => select((value & ~(255 << 8)) | (n << 8)), x, new[] { 0, 1, 2, 3, 4 }, NaturalTrollTones, NaturalTrollTones, names[Mathf.Clamp(face, 0, names.Length - 1)], "NaturalTroll");
            }
            if (Human(race, female))
            {
                int face = (Normalize(value, race, female) >> 8) & 255;
                Color[] tones = { new Color(.73f,.52f,.38f), new Color(.72f,.51f,.33f), new Color(.64f,.43f,.29f), new Color(.30f,.20f,.14f), new Color(.62f,.32f,.16f), new Color(.83f,.65f,.54f) };
                string value50 = face == 0 ? LNE_Localization.Select("Original", "Original") : LNE_Localization.Select("Apariencia ", "Appearance ") + face.ToString("00");
                LNE_TrollAppearance.ColorSelector(parent, y - 130f, width, font, face, n => select((value & ~(255 << 8)) | (n << 8)), x, new[] { 0, 1, 2, 3, 4, 5 }, tones, tones, value50, "Human");
            }
        }
        /// <summary>
        /// Shows only the horn pieces present on the prefab, searching the sex-specific skin node,
        /// then the attach node, then the prefab root. With no prefab, availability depends on how
        /// HasPiece handles a null model.
        /// </summary>
        private static void KrigenHornSelector(Transform parent, float x, float y, float width, Font font, string race, bool female, int value, Action<int> select)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(race) : null;
            Transform model = null;
            if (prefab != null)
            {
                model = prefab.transform.Find(female ? "attach_female/attach_skin" : "attach_male/attach_skin");
                if (model == null) model = prefab.transform.Find(female ? "attach_female" : "attach_male");
                if (model == null) model = prefab.transform;
            }
            var available = new List<int>();
            for (int i = 0; i < KrigenHorns.Length; i++) if (LNE_TrollAccessories.HasPiece(model, KrigenHorns[i])) available.Add(i);
            // The "None" index is always added, so the row has at least one option.
            available.Add(KrigenHorns.Length);
            Row(parent, x, y, width, font, LNE_Localization.Select("Cuernos", "Horns"), (value >> 8) & 255, KrigenHorns.Length + 1, n => n == KrigenHorns.Length ? LNE_Localization.Select("Ninguno", "None") : (n + 1).ToString("00"), n => select((value & ~(255 << 8)) | (n << 8)), available.ToArray());
        }
        /// <summary>
        /// Builds one labelled row with left and right arrows. Without options the arrows wrap
        /// through 0..count-1. With options they step through that array instead.
        /// </summary>
        internal static void Row(Transform parent, float x, float y, float width, Font font, string title, int current, int count, Func<int, string> label, Action<int> select, int[] options = null)
        {
            // A current value not in options is shown as the first option, so the arrow step below
            // always starts from a listed index.
            if (options != null && options.Length > 0 && Array.IndexOf(options, current) < 0) current = options[0];
            var row = new GameObject("BodyAppearanceRow", typeof(RectTransform)); row.transform.SetParent(parent, false);
            var rect = (RectTransform)row.transform; rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f); rect.pivot = new Vector2(.5f, 1f); rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(width, 32f);
            // Creates a Text child laid out from the row's top-left, sized 32 high and shrinking
            // to fit between 9 and 12 points.
            Text Create(string name, string caption, float left, float w, TextAnchor align)
            {
                var child = new GameObject(name, typeof(RectTransform), typeof(Text)); child.transform.SetParent(row.transform, false);
                var text = child.GetComponent<Text>(); text.font = font; text.text = caption; text.fontSize = 12; text.alignment = align; text.color = new Color(.9f, .77f, .52f); text.raycastTarget = false; text.resizeTextForBestFit = true; text.resizeTextMinSize = 9; text.resizeTextMaxSize = 12;
                var r = (RectTransform)child.transform; r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(left, 0); r.sizeDelta = new Vector2(w, 32f); return text;
            }
            Create("Title", title, 0, width * .55f, TextAnchor.MiddleLeft);
            // The value label sits between the two 24-wide arrows. An empty options array shows
            // "Unavailable".
            Create("Value", options != null && options.Length == 0 ? LNE_Localization.Select("No disponible", "Unavailable") : label(current), width * .55f + 24f, width * .45f - 48f, TextAnchor.MiddleCenter);
            for (int side = 0; side < 2; side++)
            {
                int direction = side == 0 ? -1 : 1; var arrow = Create("Arrow", side == 0 ? "‹" : "›", side == 0 ? width * .55f : width - 24f, 24f, TextAnchor.MiddleCenter); arrow.resizeTextForBestFit = false; arrow.fontSize = 22; arrow.raycastTarget = true;
                // Arrows are enabled only when there is more than one choice. Wrapping adds the
                // count before the modulo, so stepping left from 0 with count 34 gives 33. An
                // empty options array makes the click do nothing.
                var button = arrow.gameObject.AddComponent<Button>(); button.targetGraphic = arrow; button.interactable = options != null ? options.Length > 1 : count > 1; button.onClick.AddListener(() => { if (options == null) select((current + direction + count) % count); else if (options.Length > 0) select(options[(Array.IndexOf(options, current) + direction + options.Length) % options.Length]); });
            }
        }
    }
}
