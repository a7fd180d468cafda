/*
 * Manages the troll skin variant a player picks: which embedded textures each variant uses, where
 * the choice is stored and shared, and the UI to pick it. A variant id is normalised and saved as
 * a string in the player's m_customData. It is also mirrored into the player's ZDO so that other
 * clients read it through ReadAndPublish. Apply turns an id into cached textures loaded from the
 * assembly's manifest resources and hands them, with a paint id, to an LNE_TrollTextureState on
 * the model. Selector and ColorSelector build a row of two-colour swatch buttons that report the
 * clicked id through a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo.Systems;

internal static class LNE_TrollAppearance
{
    internal const string Prefab = "LNE_Troll";
    private const string Key = "LNE_TrollAppearance_v1";
    private const string FemaleKey = "LNE_TrollAppearanceFemale_v1";
    /// <summary>
    /// Network keys are stable hashes of the custom-data keys, so every client derives the same
    /// int.
    /// </summary>
    private static readonly int NetworkKey = StringExtensionMethods.GetStableHashCode(Key);
    private static readonly int FemaleNetworkKey = StringExtensionMethods.GetStableHashCode(FemaleKey);
    /// <summary>
    /// Keyed by file name; failed loads are stored here as null as well.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> TextureCache = new();

    /// <summary>
    /// Valid ids are 0 to 10 except 2, and anything else becomes 0. For example, 7 stays 7, while 2
    /// and 11 both give 0.
    /// </summary>
    internal static int Normalize(int variant, bool female = false) => variant is >= 0 and < 11 &&
        variant is not 2 ? variant : 0;

    internal static string TextureFile(int variant, bool body, bool female)
    {
        variant = Normalize(variant, female);
        // Variant 0 uses no replacement textures, so callers get null for both body and face.
        if (variant == 0) return null;
        if (female)
        {
            return variant switch
            {
                1 => body ? "Trollfemale_body_amani_01.png" : "Trollfemale_face_amani_01.png",
                3 => body ? "Trollfemale_body_zandalartroll_02.png" : "Trollfemale_face_zandalartroll_02.png",
                4 => body ? "Trollfemale_body_undeadtroll_04.png" : "Trollfemale_face_undeadtroll_04.png",
                5 => body ? "Trollfemale_body_sandtroll_03.png" : "Trollfemale_face_sandtroll_03.png",
                6 => body ? "Trollfemale_body_darktroll_02.png" : "Trollfemale_face_darktroll_02.png",
                7 => body ? "Trollfemale_body_foresttroll_03.png" : "Trollfemale_face_foresttroll_03.png",
                8 => body ? "Trollfemale_body_sandtroll_01.png" : "Trollfemale_face_sandtroll_01.png",
                9 => body ? "Trollfemale_body_bloodtroll_02b.png" : "Trollfemale_face_bloodtroll_02.png",
                10 => body ? "Trollfemale_body_icetroll_01.png" : "Trollfemale_face_ice_01.png",
                _ => null
            };
        }
        return variant switch
        {
            1 => body ? "TrollAmanibodymen.png" : "TrollAmaniothermen.png",
            3 => body ? "TrollZandalarbodymen.png" : "TrollZandalarothermen.png",
            4 => body ? "TrollUndeadbodymen.png" : "TrollUndeadothermen.png",
            5 => body ? "TrollUndeadv1bodymen.png" : "TrollUndeadv1othermen.png",
            6 => body ? "troll_body_darktroll_02.png" : "troll_face_darktroll_02.png",
            7 => body ? "troll_body_foresttroll_03.png" : "troll_face_foresttroll_03.png",
            8 => body ? "troll_body_sandtroll_01.png" : "troll_face_sandtroll_01.png",
            9 => body ? "troll_body_bloodtroll_02.png" : "troll_face_bloodtroll_02.png",
            10 => body ? "troll_body_icetroll_01.png" : "troll_face_icetroll_01.png",
            _ => null
        };
    }

    internal static string EyesFile(int variant)
    {
        // Only some variants have an eye texture; the rest, and 0, return null. Apply asks for it
        // only on the female model.
        return Normalize(variant, true) switch
        {
            1 => "Trollfemale_Eyes_amani.png",
            3 => "Trollfemale_Eyes_zandalar.png",
            4 => "Trollfemale_Eyes_undead_01.png",
            5 => "Trollfemale_Eyes_sandtroll_03.png",
            9 => "Trollfemale_Eyes_blood_02.png",
            10 => "Trollfemale_Eyes_ice.png",
            _ => null
        };
    }

    internal static int TextureRole(string rendererName, string materialName, bool female)
    {
        string name = (rendererName ?? "").ToLowerInvariant();
        string material = (materialName ?? "").ToLowerInvariant();
        // Eye parts are recognised by a substring in either the renderer or material name, but
        // only on the female model, and get role 0.
        if (female && (name.Contains("ojo") || name.Contains("ojito") ||
            name.Contains("eye") || material.Contains("ojo") ||
            material.Contains("ojito") || material.Contains("eye")))
        {
            return 0;
        }
        // Body parts need an exact lower-cased renderer name; every other part, male eyes
        // included, gets role 2.
        return name is "body" or "bodyfem" or "cuerpotrollfemeninop" ? 1 : 2;
    }

    internal static int Stored(Player player, bool female = false)
    {
        if (player == null || player.m_customData == null) return 0;
        bool found = player.m_customData.TryGetValue(
            female ? FemaleKey : Key, out string value);
        // With no female entry yet, the female choice follows the male one only when that is 1.
        // For example, male "1" gives female 1, while male "3" or no entry gives 0.
        if (!found && female)
        {
            player.m_customData.TryGetValue(Key, out value);
            if (value != "1") value = "0";
        }
        // Unparseable text yields 0, and parsed ids go through Normalize.
        return int.TryParse(value, out int variant) ? Normalize(variant, female) : 0;
    }

    internal static void Save(Player player, int variant, bool female = false)
    {
        if (player == null) return;
        if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
        // Before the male value changes, the female value it currently implies is written out, so
        // the female choice stops following the male entry. For example, with male 1 and no female
        // key, saving male 4 first stores female 1.
        if (!female && !player.m_customData.ContainsKey(FemaleKey))
            player.m_customData[FemaleKey] = Stored(player, true).ToString();
        player.m_customData[female ? FemaleKey : Key] = Normalize(variant, female).ToString();
        // Storing also pushes the new value to the network copy when this client owns the local
        // player.
        ReadAndPublish(player, female);
    }

    internal static int ReadAndPublish(Player player, bool female = false)
    {
        ZNetView view = player != null ? player.m_nview : null;
        // Without a valid network view, only the locally stored value is available.
        if (view == null || !view.IsValid()) return Stored(player, female);
        ZDO zdo = view.GetZDO();
        int key = female ? FemaleNetworkKey : NetworkKey;
        // Only the owning local player writes, and the ZDO is set only when its value differs from
        // the stored one.
        if (view.IsOwner() && player == Player.m_localPlayer)
        {
            int stored = Stored(player, female);
            if (zdo.GetInt(key, -1) != stored) zdo.Set(key, stored, false);
            return stored;
        }
        // Other players' values come from the ZDO. A missing female entry defaults to 1 only if
        // the male entry is 1, matching the fallback in Stored.
        return Normalize(zdo.GetInt(key, female && zdo.GetInt(NetworkKey) == 1 ? 1 : 0), female);
    }

    private static Texture2D Load(string filename)
    {
        // Textures are embedded resources named with this prefix plus the file name.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
            "ObleTo.VariantTextures." + filename)) {
            if (stream == null) throw new FileNotFoundException(filename);
            using MemoryStream bytes = new();
            stream.CopyTo(bytes);
            // LoadImage resizes the texture to the decoded image, mipmaps are requested, and the
            // final true marks it non-readable after upload.
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true))
            {
                // A failed decode destroys the texture before throwing, so no half-built texture
                // reaches the cache.
                UnityEngine.Object.Destroy(texture);
                throw new InvalidDataException(filename);
            }
            texture.name = filename;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.anisoLevel = 4;
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return texture;
        }
    }

    private static Texture2D CachedTexture(string file)
    {
        if (file == null) return null;
        if (!TextureCache.TryGetValue(file, out Texture2D texture))
        {
            // Load errors are logged and the null result is cached, so a missing or broken file is
            // warned about once and not retried.
            try { texture = Load(file); }
            catch (Exception e) { Debug.LogWarning("[LNE TrollAppearance] " + e.Message); }
            TextureCache[file] = texture;
        }
        return texture;
    }

    internal static void Apply(GameObject root, int variant, int modelIndex, int paint = 0)
    {
        if (root == null) return;
        bool female = modelIndex == 1;
        // Model index 0 is male and 1 is female; any other model forces variant and paint to 0.
        variant = modelIndex is 0 or 1 ? Normalize(variant, female) : 0;
        Texture2D body = CachedTexture(TextureFile(variant, true, female));
        Texture2D face = CachedTexture(TextureFile(variant, false, female));
        // Skin maps apply only when both textures actually loaded, so one failed file falls back
        // to the base look.
        bool skinMaps = variant != 0 && body != null && face != null;
        LNE_TrollTextureState state = root.GetComponent<LNE_TrollTextureState>();
        paint = modelIndex is 0 or 1 ? LNE_TrollPaint.Normalize(paint, female) : 0;
        // The state component is added only when there is something to show. An existing one is
        // always updated, so choosing 0 clears a previous selection.
        if (state == null && (skinMaps || paint != 0)) state = root.AddComponent<LNE_TrollTextureState>();
        if (state != null) state.SetSelection(skinMaps, body, face, female, paint,
            female ? CachedTexture(EyesFile(variant)) : null);
    }

    internal static string DisplayName(int variant, bool female = false)
    {
        // Female variant 5 has its own name. All other ids share the list below, where 0 and
        // unknown ids get the default name.
        if (female && variant == 5) return LNE_Localization.Select("Farraki marcada", "Marked Farraki");
        return variant switch
        {
            1 => "Amani",
            3 => "Zandalar",
            4 => LNE_Localization.Select("No muerto ceniza", "Ashen undead"),
            5 => LNE_Localization.Select("No muerto ocre", "Ochre undead"),
            6 => LNE_Localization.Select("Trol oscuro", "Dark troll"),
            7 => LNE_Localization.Select("Trol del bosque", "Forest troll"),
            8 => LNE_Localization.Select("Farraki", "Farraki"),
            9 => LNE_Localization.Select("Trol de sangre", "Blood troll"),
            10 => LNE_Localization.Select("Trol de hielo", "Ice troll"),
            _ => LNE_Localization.Select("Lanza Negra", "Darkspear"),
        };
    }

    internal static void Selector(Transform parent, float y, float width, Font font,
        int selected, Action<int> select, float x = 0f, bool female = false)
    {
        selected = Normalize(selected, female);
        // These ten ids are exactly the values Normalize accepts.
        int[] ids = { 0, 1, 3, 4, 5, 6, 7, 8, 9, 10 };
        Color cap = new(0.35f, 0.58f, 0.66f), aq = new(0.47f, 0.58f, 0.28f);
        // Both colour arrays have eleven entries, one per id from 0 to 10 including the unused 2.
        // With ten buttons, ColorSelector therefore indexes them by id, so id 3 takes left[3] and
        // right[3].
        Color[] left =
        {
            cap, aq, cap, new(0.32f, 0.46f, 0.48f), new(0.46f, 0.44f, 0.39f), new(0.65f, 0.57f, 0.35f),
            new(0.39f, 0.27f, 0.57f), new(0.40f, 0.52f, 0.18f),
            new(0.67f, 0.43f, 0.28f), new(0.65f, 0.07f, 0.06f),
            new(0.48f, 0.65f, 0.78f)
        };
        Color[] right =
        {
            cap, aq, new(0.92f, 0.9f, 0.82f), new(0.74f, 0.57f, 0.22f), new(0.72f, 0.65f, 0.51f),
            new(0.85f, 0.72f, 0.47f), new(0.62f, 0.52f, 0.74f), new(0.64f, 0.73f, 0.35f),
            new(0.83f, 0.67f, 0.46f), new(0.86f, 0.81f, 0.71f),
            new(0.86f, 0.92f, 0.94f)
        };
        ColorSelector(parent, y, width, font, selected, select, x, ids, left, right,
            DisplayName(selected, female), "Troll");
    }

    internal static Text ColorSelector(Transform parent, float y, float width,
        Font font, int selected, Action<int> select, float x, int[] ids,
        Color[] left, Color[] right, string caption, string prefix,
        bool square = false)
    {
        // Missing inputs or an empty id list return null without building anything.
        if (parent == null || ids == null || left == null || right == null || ids.Length == 0) return null;
        int count = ids.Length;
        // Buttons are at most 36 wide and shrink to fit: ten ids in width 300 give a step of 30.
        float step = Mathf.Min(36f, width / count);
        for (int i = 0; i < count; i++)
        {
            int value = ids[i];
            GameObject go = new(prefix + "Variant_" + i,
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Buttons are centred on x: with ten ids and step 36, the first sits at x − 162 and
            // the last at x + 162.
            rt.anchoredPosition = new Vector2(x + (i - (count - 1) * 0.5f) * step, y);
            rt.sizeDelta = new Vector2(step - 2f, 24f);
            go.GetComponent<Image>().color = Color.white;
            Button button = go.GetComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            ColorBlock colors = button.colors;
            // The selected id gets a much stronger background alpha than the others.
            colors.normalColor = new Color(0.3f, 0.23f, 0.12f,
                selected == value ? 0.42f : 0.06f);
            colors.highlightedColor = new Color(0.46f, 0.35f, 0.17f, 0.45f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = new Color(0.14f, 0.1f, 0.05f, 0.6f);
            colors.fadeDuration = 0.12f;
            button.colors = colors;

            GameObject swatch = new("Swatch", typeof(RectTransform));
            swatch.transform.SetParent(go.transform, false);
            RectTransform mark = (RectTransform)swatch.transform;
            float unit = 10f;
            mark.sizeDelta = square ? new Vector2(unit + 4f, unit + 4f) : new Vector2(unit, unit);
            // Rotating the swatch 45 degrees shows it as a diamond unless square is set.
            mark.localRotation = Quaternion.Euler(0, 0, square ? 0 : 45);
            for (int half = 0; half < 2; half++)
            {
                GameObject part = new("Half_" + half, typeof(RectTransform), typeof(Image));
                part.transform.SetParent(swatch.transform, false);
                RectTransform rt2 = (RectTransform)part.transform;
                rt2.anchorMin = new Vector2(half * 0.5f, 0f);
                rt2.anchorMax = new Vector2((half + 1) * 0.5f, 1f);
                rt2.offsetMin = rt2.offsetMax = Vector2.zero;
                // Index by row when the colour lists match the button count, otherwise by id.
                int color = left.Length == count && right.Length == count ? i : value;
                Color[] source = half == 0 ? left : right;
                // Ids beyond the colour list fall back to the row index, clamped into range.
                if (color < 0 || color >= source.Length) color = Mathf.Clamp(i, 0, source.Length - 1);
                part.GetComponent<Image>().color = source[color];
                // Swatch halves and the selection rule do not catch raycasts, so clicks reach the
                // button.
                part.GetComponent<Image>().raycastTarget = false;
            }
            // The selected button also gets a thin gold underline, inset 5 on each side.
            if (selected == value)
            {
                GameObject rule = new("SelectionRule", typeof(RectTransform), typeof(Image));
                rule.transform.SetParent(go.transform, false);
                RectTransform rt3 = (RectTransform)rule.transform;
                rt3.anchorMin = new Vector2(0f, 0f);
                rt3.anchorMax = new Vector2(1f, 0f);
                rt3.offsetMin = new Vector2(5f, 0f);
                rt3.offsetMax = new Vector2(-5f, 1f);
                rule.GetComponent<Image>().color = new Color(0.76f, 0.59f, 0.31f, 0.9f);
                rule.GetComponent<Image>().raycastTarget = false;
            }
            // value is declared inside the loop, so each listener keeps its own id.
            button.onClick.AddListener(() => select(value));
        }

        GameObject name = new(prefix + "VariantName", typeof(RectTransform), typeof(Text));
        name.transform.SetParent(parent, false);
        RectTransform nameRt = (RectTransform)name.transform;
        nameRt.anchorMin = nameRt.anchorMax = new Vector2(0.5f, 1f);
        nameRt.pivot = new Vector2(0.5f, 1f);
        // The caption sits 25 units below the buttons, across the full width.
        nameRt.anchoredPosition = new Vector2(x, y - 25f);
        nameRt.sizeDelta = new Vector2(width, 25f);
        Text label = name.GetComponent<Text>();
        label.font = font;
        label.text = caption;
        label.fontSize = 13;
        label.alignment = TextAnchor.MiddleCenter;
        label.color = new Color(0.91f, 0.78f, 0.52f);
        label.raycastTarget = false;
        // Best fit shrinks long names from 13 down to 10 points.
        label.resizeTextForBestFit = true;
        label.resizeTextMinSize = 10;
        label.resizeTextMaxSize = 13;
        // The label is returned so that a caller can change the caption later.
        return label;
    }

}
