/*
 * Shows a full-screen modal panel describing one race: its name, lore, racial effects, a 3D
 * preview and, for some races, appearance selectors, with back and select hitboxes. Show lazily
 * builds a persistent canvas once, seeds the appearance selections, stores the texts and
 * callbacks, then calls Refresh, which destroys and recreates every element under the dynamic
 * content root. Each selector callback writes its static Selected* property and calls Refresh
 * again, so the panel is rebuilt in full on every change. Hide only deactivates the canvas.
 * Cleanup, also run after Game.Logout, destroys it so the next Show rebuilds it. A Hud.Update
 * postfix maps Escape to the back callback while the panel is open.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo.UI
{
    /// <summary>
    /// The two nested classes below carry the actual Harmony patch targets, Hud.Update and
    /// Game.Logout.
    /// </summary>
    [HarmonyPatch]
    public static class LNE_RaceDetailPanelUI
    {
        /// <summary>
        /// Panel size in reference-resolution units. The CanvasScaler scales against 1920x1080, so
        /// 735x900 keeps the same screen proportion at any resolution.
        /// </summary>
        private const float PanelW = 735f;
        private const float PanelH = 900f;

        /// <summary>
        /// These names are matched by suffix against the assembly's manifest resource names in
        /// LoadEmbeddedSprite, not loaded from disk.
        /// </summary>
        private const string DetailPanelFile = "LNE_UI_RaceDetailPanel_Valheim_Optimized.png";
        private const string DetailBackArrowFile = "LNE_UI_BackArrow_Optimized.png";
        private const string DetailSelectSealFile = "LNE_UI_DetailSelectIcon.png";

        /// <summary>
        /// _root holds the canvas, _panel the framed background, and _dynamicRoot the only subtree
        /// Refresh clears and repopulates.
        /// </summary>
        private static GameObject _root, _panel, _dynamicRoot;
        /// <summary>
        /// _built makes Build run once until Cleanup resets it. _isOpen gates the Escape hotkey
        /// postfix.
        /// </summary>
        private static bool _built, _isOpen;
        private static Font _titleFont, _bodyFont;
        private static Sprite _panelSprite;
        private static Sprite _detailBackArrowSprite;
        private static Sprite _detailSelectSealSprite;
        /// <summary>
        /// Show stores null arguments as empty strings, so Refresh can test these with
        /// IsNullOrWhiteSpace without null checks.
        /// </summary>
        private static string _raceName = "", _racePrefab = "", _raceLore = "", _raceEffects = "";
        /// <summary>
        /// Show sets these and Hide and Cleanup clear them. The hitbox lambdas read them at click
        /// time, so a click after Hide does nothing.
        /// </summary>
        private static Action _onBack, _onSelect;
        /// <summary>
        /// The Selected* values are seeded from the Systems stores on every Show and then changed
        /// only by the selector callbacks inside Refresh. Other internal code can read them.
        /// </summary>
        internal static int SelectedTrollVariant { get; private set; }
        internal static int SelectedTrollAccessories { get; private set; }
        internal static int SelectedBodyAppearance { get; private set; }

        internal static int SelectedTaurenAccessories { get; private set; }

        internal static int SelectedTrollPaint { get; private set; }

        public static bool IsOpen => _isOpen;

        /// <summary>
        /// Callers must supply both callbacks for the hitboxes to act. A null onBack makes Escape
        /// fall back to Hide.
        /// </summary>
        public static void Show(string raceName, string racePrefab, string lore, string effects, Action onBack, Action onSelect)
        {
            if (!_built) Build();
            // Guards against a Build that left no root, for example one that threw before
            // assigning _root.
            if (_root == null) return;
            // The second argument is true only when the local player and its visual equipment
            // exist and the model index is 1. With no local player it is false.
            SelectedTrollVariant = Systems.LNE_TrollAppearance.Stored(Player.m_localPlayer,
                Player.m_localPlayer != null && Player.m_localPlayer.m_visEquipment != null && Player.m_localPlayer.m_visEquipment.GetModelIndex() == 1);
            SelectedTrollAccessories = Systems.LNE_TrollAccessories.Stored(Player.m_localPlayer,
                Player.m_localPlayer != null && Player.m_localPlayer.m_visEquipment != null && Player.m_localPlayer.m_visEquipment.GetModelIndex() == 1);
            SelectedTrollPaint = Systems.LNE_TrollPaint.Stored(Player.m_localPlayer,
                Player.m_localPlayer != null && Player.m_localPlayer.m_visEquipment != null && Player.m_localPlayer.m_visEquipment.GetModelIndex() == 1);
            _raceName = raceName ?? "";
            SelectedTaurenAccessories = Systems.LNE_TaurenAppearance.Stored(Player.m_localPlayer);
            _racePrefab = racePrefab ?? "";
            // Depends on _racePrefab, so it must stay after that assignment. Moving it earlier
            // would read the previous race's prefab name.
            SelectedBodyAppearance = Systems.LNE_RaceBodyAppearance.Stored(
                Player.m_localPlayer,
                _racePrefab,
                Player.m_localPlayer?.m_visEquipment != null && Player.m_localPlayer.m_visEquipment.GetModelIndex() == 1);
            _raceLore = lore ?? "";
            _raceEffects = effects ?? "";
            _onBack = onBack;
            _onSelect = onSelect;
            // The root is activated before Refresh, and Refresh runs after every field is set,
            // because it reads them all to build the content.
            _root.SetActive(true);
            _isOpen = true;
            Refresh();
            // Frees the cursor so the player can click the panel. Hide hands cursor control back
            // through RestoreGameplayCursor.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            LNE_RaceSelectionUI.ActivateUiInput();
        }

        /// <summary>
        /// Keeps the built hierarchy and its last content, so a later Show only reactivates it and
        /// refreshes.
        /// </summary>
        public static void Hide()
        {
            if (_root != null) _root.SetActive(false);
            _isOpen = false;
            _onBack = null;
            _onSelect = null;
            LNE_RacePanelPreview.Hide();
            LNE_RaceSelectionUI.RestoreGameplayCursor();
        }

        /// <summary>
        /// Clearing _built forces Build to run on the next Show. Destroying _root also destroys the
        /// overlay, panel and dynamic content parented under it.
        /// </summary>
        public static void Cleanup()
        {
            _built = false;
            _isOpen = false;
            _onBack = null;
            _onSelect = null;
            LNE_RacePanelPreview.Cleanup();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        /// <summary>
        /// Builds the hierarchy root canvas, then a full-screen overlay, then the centred panel,
        /// then a dynamic content layer. It leaves it inactive until Show.
        /// </summary>
        private static void Build()
        {
            if (_built) return;
            LoadAssets();

            _root = new GameObject("LNE_RaceDetailPanelUI");
            // Keeps the canvas alive across scene loads. That is why Cleanup has to destroy it
            // explicitly.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases draw in ascending sortingOrder, so this panel covers overlay
            // canvases with lower values.
            canvas.sortingOrder = 2450;

            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            _root.AddComponent<GraphicRaycaster>();

            GameObject overlay = new GameObject("Overlay");
            overlay.transform.SetParent(_root.transform, false);
            RectTransform overlayRt = overlay.AddComponent<RectTransform>();
            overlayRt.anchorMin = Vector2.zero;
            overlayRt.anchorMax = Vector2.one;
            overlayRt.offsetMin = Vector2.zero;
            overlayRt.offsetMax = Vector2.zero;
            Image overlayImage = overlay.AddComponent<Image>();
            overlayImage.color = OverlayColor;
            // The translucent overlay takes raycasts, so clicks outside the panel do not reach UI
            // beneath it.
            overlayImage.raycastTarget = true;

            _panel = new GameObject("Panel");
            _panel.transform.SetParent(_root.transform, false);
            RectTransform panelRt = _panel.AddComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.sizeDelta = new Vector2(PanelW, PanelH);
            panelRt.anchoredPosition = Vector2.zero;
            Image panelImage = _panel.AddComponent<Image>();
            panelImage.raycastTarget = true;
            if (_panelSprite != null)
            {
                panelImage.sprite = _panelSprite;
                panelImage.color = Color.white;
                // The sprite is stretched to exactly 735x900 with no aspect correction. With no
                // sprite, the flat fallback colour is used.
                panelImage.preserveAspect = false;
                panelImage.type = Image.Type.Simple;
            }
            else
            {
                panelImage.color = FallbackPanelColor;
            }

            _dynamicRoot = new GameObject("DynamicContent");
            _dynamicRoot.transform.SetParent(_panel.transform, false);
            RectTransform dynamicRt = _dynamicRoot.AddComponent<RectTransform>();
            // Stretched to fill the panel with zero offsets, so the child coordinates used in
            // Refresh are measured from the panel's own top-left corner.
            dynamicRt.anchorMin = Vector2.zero;
            dynamicRt.anchorMax = Vector2.one;
            dynamicRt.offsetMin = Vector2.zero;
            dynamicRt.offsetMax = Vector2.zero;

            _root.SetActive(false);
            _built = true;
        }

        /// <summary>
        /// Tries OS fonts in listed order and falls back to built-in Arial. An in-game font found
        /// afterwards then overrides both. Any sprite that fails to load stays null.
        /// </summary>
        private static void LoadAssets()
        {
            _titleFont = TryCreateFont(new[] { "Uncial Antiqua", "Cinzel Decorative", "Cinzel", "Georgia", "Times New Roman", "Arial" }, 20);
            _bodyFont = TryCreateFont(new[] { "Georgia", "Times New Roman", "Arial" }, 14);
            if (_titleFont == null)
                _titleFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (_bodyFont == null)
                _bodyFont = Resources.GetBuiltinResource<Font>("Arial.ttf");

            TryUseValheimTextStyle();
            _panelSprite = LoadEmbeddedSprite(DetailPanelFile);
            _detailBackArrowSprite = LoadEmbeddedSprite(DetailBackArrowFile);
            _detailSelectSealSprite = LoadEmbeddedSprite(DetailSelectSealFile);
        }

        /// <summary>
        /// Scans every loaded Font for one whose name contains "Averia", ignoring case, and uses it
        /// for titles and body text. Any exception is swallowed and the earlier fonts are kept.
        /// </summary>
        private static void TryUseValheimTextStyle()
        {
            try
            {
                Font[] allFonts = Resources.FindObjectsOfTypeAll<Font>();
                Font valheimFont = allFonts.FirstOrDefault(f => f != null && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0);
                if (valheimFont != null)
                {
                    _titleFont = valheimFont;
                    _bodyFont = valheimFont;
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys all previous dynamic children and recreates the whole layout from the current
        /// fields. Object.Destroy is deferred to the end of the frame, so the old children coexist
        /// briefly with the new ones.
        /// </summary>
        private static void Refresh()
        {
            ClearDynamic();

            // A blank name falls back to the localized item name of the race prefab from ObjectDB.
            // If that is also missing, the blank _raceName is used. Lore falls back the same way
            // to the item description, or "".
            string displayName = !string.IsNullOrWhiteSpace(_raceName) ? _raceName : GetLocalizedItemName(_racePrefab, _raceName);
            string displayLore = !string.IsNullOrWhiteSpace(_raceLore) ? _raceLore : GetLocalizedItemDescription(_racePrefab, "");
            // Tags are stripped before display. If nothing remains, a localized placeholder text
            // is shown instead.
            string displayEffects = CleanRichTextColors(_raceEffects);
            if (string.IsNullOrWhiteSpace(displayEffects))
            {
                displayEffects = T(
                    "Dones raciales pendientes de balance final.",
                    LNE_Localization.English("Racial gifts pending final balance."));
            }

            // All positions use a top-left anchor: x grows rightward from the panel's left edge
            // and negative y goes down from its top. The title spans x 215 to 520 and y -72 to
            // -114.
            MakeText(_dynamicRoot.transform, "RaceTitle", displayName.ToUpperInvariant(), 26, GoldText, 215f, -72f, 305f, 42f, TextAnchor.MiddleCenter, _titleFont, true, true);
            MakeText(_dynamicRoot.transform, "RacePrefab", T("Sello racial: ", LNE_Localization.English("Racial seal: ")) + _racePrefab, 11, GoldText, 190f, -126f, 350f, 22f, TextAnchor.MiddleCenter, _bodyFont, false, true);
            // True only for the LNE_Troll prefab when the local player's model index is 0. Its
            // negation is passed as the last argument to the three troll selectors.
            bool trollMaleCitizen = _racePrefab == "LNE_Troll"
                && Player.m_localPlayer != null
                && Player.m_localPlayer.m_visEquipment != null
                && Player.m_localPlayer.m_visEquipment.GetModelIndex() == 0;
            // Preview height leaves room for the selectors below it. A troll preview ends at
            // -178-255 = -433, just above the first troll selector at -443. A body-appearance
            // preview ends at -498, above its selector at -519. Other races get the full 505.
            RawImage preview = MakePreviewImage(_dynamicRoot.transform, "RacePreview", 56f, -178f, 238f,
                _racePrefab == "LNE_Troll" ? 255f : Systems.LNE_RaceBodyAppearance.Supports(_racePrefab) ? 320f : 505f);
            // The preview is shown with the new RawImage first, and the appearance setters below
            // are called after it.
            LNE_RacePanelPreview.Show(_racePrefab, preview);
            if (Systems.LNE_RaceBodyAppearance.Supports(_racePrefab))
            {
                bool raceIsMale = Player.m_localPlayer?.m_visEquipment != null
                    && Player.m_localPlayer.m_visEquipment.GetModelIndex() == 1;
                LNE_RacePanelPreview.SetBodyAppearance(_racePrefab, SelectedBodyAppearance);
                // The callback stores the choice and calls Refresh, which rebuilds this selector
                // along with everything else.
                Systems.LNE_RaceBodyAppearance.Selector(_dynamicRoot.transform, -192.5f, -519f, 238f, _bodyFont,
                    _racePrefab, raceIsMale, SelectedBodyAppearance, value =>
                    {
                        SelectedBodyAppearance = value;
                        Refresh();
                    });
                // A second selector row at -659 appears only when Tauren returns true for this
                // prefab and body model.
                if (Systems.LNE_RaceBodyAppearance.Tauren(_racePrefab, raceIsMale))
                {
                    LNE_RacePanelPreview.SetTaurenAccessories(SelectedTaurenAccessories);
                    Systems.LNE_TaurenAppearance.Selector(_dynamicRoot.transform, -192.5f, -659f, 238f, _bodyFont,
                        SelectedTaurenAccessories, value =>
                        {
                            SelectedTaurenAccessories = value;
                            Refresh();
                        });
                }
            }
            // Three troll selectors stack at y -443, -549 and -679. LNE_TrollAppearance.Selector
            // takes y before the width and x as a later argument, unlike the other two.
            if (_racePrefab == "LNE_Troll")
            {
                LNE_RacePanelPreview.SetTrollVariant(SelectedTrollVariant, SelectedTrollAccessories, SelectedTrollPaint);
                Systems.LNE_TrollAccessories.Selector(_dynamicRoot.transform, -192.5f, -443f, 238f, _bodyFont,
                    SelectedTrollAccessories, accessories =>
                    {
                        SelectedTrollAccessories = accessories;
                        Refresh();
                    }, !trollMaleCitizen);
                Systems.LNE_TrollPaint.Selector(_dynamicRoot.transform, -192.5f, -549f, 238f, _bodyFont,
                    SelectedTrollPaint, paint =>
                    {
                        SelectedTrollPaint = paint;
                        Refresh();
                    }, !trollMaleCitizen);
                Systems.LNE_TrollAppearance.Selector(_dynamicRoot.transform, -679f, 238f, _bodyFont,
                    SelectedTrollVariant, variant =>
                    {
                        SelectedTrollVariant = variant;
                        Refresh();
                    }, -192.5f, !trollMaleCitizen);
            }

            MakeText(_dynamicRoot.transform, "LoreTitle", T("Historia del linaje", LNE_Localization.English("Lineage history")), 19, DarkText, 375f, -183f, 255f, 30f, TextAnchor.MiddleCenter, _titleFont, true, true);
            // Rich text is disabled here, so any markup left in the lore is shown as literal
            // characters. Overflow replaces MakeText's Truncate, so long text runs below the
            // 155-unit box instead of being cut.
            Text loreText = MakeText(_dynamicRoot.transform, "LoreText", displayLore, 15, BodyText, 374f, -248f, 255f, 155f, TextAnchor.UpperLeft, _bodyFont, true, false);
            loreText.supportRichText = false;
            loreText.lineSpacing = 0.96f;
            loreText.verticalOverflow = VerticalWrapMode.Overflow;

            MakeText(_dynamicRoot.transform, "EffectsTitle", T("Dones raciales", LNE_Localization.English("Racial gifts")), 19, DarkText, 375f, -426f, 255f, 30f, TextAnchor.MiddleCenter, _titleFont, true, true);
            // The effects text was already stripped of tags by CleanRichTextColors. It also
            // overflows downward past its 176-unit box.
            Text effectsText = MakeText(_dynamicRoot.transform, "EffectsText", displayEffects, 14, BodyText, 374f, -488f, 255f, 176f, TextAnchor.UpperLeft, _bodyFont, true, false);
            effectsText.supportRichText = false;
            effectsText.lineSpacing = 0.94f;
            effectsText.verticalOverflow = VerticalWrapMode.Overflow;

            // MakeImage turns raycasting off, so these icons never block the larger hitboxes
            // created next.
            MakeImage(_dynamicRoot.transform, "BackArrow", _detailBackArrowSprite, 153f, -769f, 100f, 54f, true);
            MakeImage(_dynamicRoot.transform, "SelectSeal", _detailSelectSealSprite, 494f, -769f, 72f, 54f, true);
            // Transparent hitboxes over the icons trigger the back and select callbacks.
            MakeInvisibleButton(_dynamicRoot.transform, "BackHitbox", 80f, -748f, 245f, 90f, () => { if (_onBack != null) _onBack(); });
            MakeInvisibleButton(_dynamicRoot.transform, "SelectHitbox", 390f, -748f, 280f, 90f, () => { if (_onSelect != null) _onSelect(); });
        }

        /// <summary>
        /// Returns the localized shared item name of the prefab, or the fallback when the prefab,
        /// its ItemDrop or the name is missing.
        /// </summary>
        private static string GetLocalizedItemName(string prefabName, string fallback)
        {
            ItemDrop.ItemData.SharedData shared = GetSharedData(prefabName);
            if (shared != null && !string.IsNullOrWhiteSpace(shared.m_name))
                return Localize(shared.m_name);
            return fallback ?? "";
        }

        private static string GetLocalizedItemDescription(string prefabName, string fallback)
        {
            ItemDrop.ItemData.SharedData shared = GetSharedData(prefabName);
            if (shared != null && !string.IsNullOrWhiteSpace(shared.m_description))
                return Localize(shared.m_description);
            return fallback ?? "";
        }

        /// <summary>
        /// A non-blank fallback returns at once with its tags stripped. Otherwise the text is built
        /// from the prefab's equip StatusEffect as a name line plus a tooltip, or else the item
        /// description. Lines are joined with newlines.
        /// </summary>
        internal static string BuildStatusEffectText(string prefabName, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return CleanRichTextColors(fallback);
            }

            ItemDrop.ItemData.SharedData shared = GetSharedData(prefabName);
            if (shared == null)
            {
                if (!string.IsNullOrWhiteSpace(fallback)) return fallback;
                return T("No se encontró información del efecto racial.", LNE_Localization.English("No racial effect information was found."));
            }

            StatusEffect status = shared.m_equipStatusEffect;
            if (status == null)
            {
                if (!string.IsNullOrWhiteSpace(fallback)) return fallback;
                return T("Esta raza no tiene un StatusEffect equipado registrado.", LNE_Localization.English("This race has no equipped StatusEffect registered."));
            }

            // An unnamed status effect gets a generic localized label, so the first line is never
            // empty.
            string effectName = !string.IsNullOrWhiteSpace(status.m_name)
                ? Localize(status.m_name)
                : T("Efecto racial", LNE_Localization.English("Racial effect"));
            string tooltip = !string.IsNullOrWhiteSpace(status.m_tooltip)
                ? Localize(status.m_tooltip)
                : "";
            string itemDescription = !string.IsNullOrWhiteSpace(shared.m_description)
                ? Localize(shared.m_description)
                : "";

            List<string> lines = new List<string>();
            lines.Add(CleanRichTextColors(effectName));

            if (!string.IsNullOrWhiteSpace(tooltip)) lines.Add(CleanRichTextColors(tooltip));
            // The item description is used only when the tooltip is blank. With name "Fury", an
            // empty tooltip and description "Strong", the result is "Fury\nStrong".
            if (string.IsNullOrWhiteSpace(tooltip) && !string.IsNullOrWhiteSpace(itemDescription)) lines.Add(CleanRichTextColors(itemDescription));
            // A count of one means only the name line exists, so a generic "active while equipped"
            // sentence is added as a second line.
            if (lines.Count <= 1)
            {
                lines.Add(T(
                    "Efecto racial activo al equipar esta raza.",
                    LNE_Localization.English("Racial effect active while this race is equipped.")));
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Removes color tags first, then any remaining angle-bracket tag, then trims.
        /// "&lt;color=#ff0&gt;Strength&lt;/color&gt; &lt;b&gt;+5&lt;/b&gt;" becomes "Strength +5".
        /// Any "&lt;...&gt;" span is removed, not only real tags. Blank input returns "".
        /// </summary>
        private static string CleanRichTextColors(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";

            text = Regex.Replace(text, @"<color\s*=\s*[^>]*>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</color>", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]+>", "", RegexOptions.IgnoreCase);
            return text.Trim();
        }

        /// <summary>
        /// Returns null at the first missing link: blank name, no ObjectDB instance, unknown
        /// prefab, or no ItemDrop. The result is available only once ObjectDB is loaded.
        /// </summary>
        private static ItemDrop.ItemData.SharedData GetSharedData(string prefabName)
        {
            if (string.IsNullOrWhiteSpace(prefabName)) return null;
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return null;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) return null;
            return drop.m_itemData.m_shared;
        }

        /// <summary>
        /// Localization failures or a missing instance return the raw token text unchanged.
        /// </summary>
        private static string Localize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            try { if (Localization.instance != null) return Localization.instance.Localize(text); }
            catch { }
            return text;
        }

        /// <summary>
        /// Argument order is Spanish then English. The choice between them is made by
        /// LNE_Localization.Select.
        /// </summary>
        private static string T(string spanish, string english)
        {
            return LNE_Localization.Select(spanish, english);
        }

        /// <summary>
        /// Positions from the parent's top-left corner like the other factories. A null sprite
        /// yields a fully transparent image rather than a white block. It never takes raycasts.
        /// </summary>
        internal static Image MakeImage(Transform parent, string name, Sprite sprite, float x, float y, float w, float h, bool preserveAspect)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = sprite != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            img.preserveAspect = preserveAspect;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// No texture is set here. The RawImage is handed to LNE_RacePanelPreview.Show, which
        /// receives it for display.
        /// </summary>
        private static RawImage MakePreviewImage(Transform parent, string name, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            RawImage image = go.AddComponent<RawImage>();
            image.color = Color.white;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Defaults to wrapped, truncated and raycast-transparent text with rich text on. A null
        /// font falls back to _bodyFont. Outline adds a one-unit dark brown edge and shadow a
        /// two-unit black drop.
        /// </summary>
        internal static Text MakeText(Transform parent, string name, string text, int size, Color color, float x, float y, float w, float h, TextAnchor anchor, Font font, bool outline, bool shadow)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);

            Text t = go.AddComponent<Text>();
            t.font = font != null ? font : _bodyFont;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.text = text;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.raycastTarget = false;

            if (outline)
            {
                Outline o = go.AddComponent<Outline>();
                o.effectColor = new Color(0.055f, 0.020f, 0.005f, 0.98f);
                o.effectDistance = new Vector2(1f, -1f);
            }
            if (shadow)
            {
                Shadow s = go.AddComponent<Shadow>();
                s.effectColor = new Color(0f, 0f, 0f, 0.65f);
                s.effectDistance = new Vector2(2f, -2f);
            }
            return t;
        }

        /// <summary>
        /// A zero-alpha Image with raycastTarget on still receives clicks, which lets the Button
        /// work while drawing nothing.
        /// </summary>
        private static void MakeInvisibleButton(Transform parent, string name, float x, float y, float w, float h, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            Image img = go.AddComponent<Image>();
            img.color = new Color(1f, 1f, 1f, 0f);
            img.raycastTarget = true;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = img;
            button.onClick.AddListener(onClick);
        }

        /// <summary>
        /// Iterates from the last child down so index positions stay valid while children are
        /// destroyed.
        /// </summary>
        private static void ClearDynamic()
        {
            if (_dynamicRoot == null) return;
            for (int i = _dynamicRoot.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_dynamicRoot.transform.GetChild(i).gameObject);
        }

        /// <summary>
        /// Returns the first non-null font in the given order, or null if none is created, leaving
        /// the fallback to LoadAssets.
        /// </summary>
        private static Font TryCreateFont(string[] names, int size)
        {
            for (int i = 0; i < names.Length; i++)
            {
                Font f = Font.CreateDynamicFontFromOSFont(names[i], size);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Static and keyed by file name, so it outlives Cleanup and rebuilds reuse the same
        /// sprites. Failed loads are not stored and are retried on each call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Picks the first manifest resource whose name ends with fileName, ignoring case. It
        /// decodes the PNG into a new texture and wraps the whole texture in a centred sprite at
        /// 100 pixels per unit. It returns null with a warning at any failed step.
        /// </summary>
        internal static Sprite LoadEmbeddedSprite(string fileName)
        {
            if (SpriteCache.TryGetValue(fileName, out Sprite cached))
                return cached;

            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] names = assembly.GetManifestResourceNames();
            string resourceName = names.FirstOrDefault(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                Debug.LogWarning("[LNE UI] No se encontró recurso embebido: " + fileName);
                return null;
            }

            byte[] data;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Debug.LogWarning("[LNE UI] No se pudo abrir recurso embebido: " + resourceName);
                    return null;
                }
                data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
            }

            // The 2x2 size is only a starting value. LoadImage resizes the texture to the PNG's
            // dimensions, and its true argument drops the CPU-side pixel copy after upload.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.name = Path.GetFileNameWithoutExtension(fileName);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            bool loaded = tex.LoadImage(data, true);
            if (!loaded)
            {
                Debug.LogWarning("[LNE UI] No se pudo cargar PNG: " + fileName);
                return null;
            }

            // FullRect builds a simple quad, with the pivot centred and the rect covering the
            // decoded texture.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.name = Path.GetFileNameWithoutExtension(fileName);
            SpriteCache[fileName] = sprite;
            return sprite;
        }

        /// <summary>
        /// GoldText, DarkText and BodyText share the same orange value, so the titles and body text
        /// render in one colour.
        /// </summary>
        private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color GoldText = new Color(1f, 0.60f, 0.12f, 1f);
        private static readonly Color ActionText = new Color(0.88f, 0.73f, 0.43f, 1f);
        private static readonly Color DarkText = new Color(1f, 0.60f, 0.12f, 1f);
        private static readonly Color BodyText = new Color(1f, 0.60f, 0.12f, 1f);
        private static readonly Color FallbackPanelColor = new Color(0.10f, 0.055f, 0.035f, 0.97f);

        /// <summary>
        /// Runs after every Hud.Update. Escape prefers the caller's back callback and hides the
        /// panel directly only when none was supplied.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class HotkeyPatch
        {
            private static void Postfix()
            {
                if (!_isOpen) return;
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    if (_onBack != null) _onBack();
                    else Hide();
                }
            }
        }

        /// <summary>
        /// Destroys the panel after Game.Logout, so the next Show builds a fresh canvas.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Logout")]
        private static class LogoutPatch
        {
            private static void Postfix()
            {
                Cleanup();
            }
        }
    }
}
