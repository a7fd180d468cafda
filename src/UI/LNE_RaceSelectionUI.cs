using System;
using System.Collections.Generic;
using HarmonyLib;
using ObleTo.Systems;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ObleTo.UI
{
    // The race picker opened at the mirror: a grid of the lineages the server enables and the
    // mirror offers. Picking one opens the detail panel; its back returns here and its select
    // chooses the lineage through the lock system.
    [HarmonyPatch]
    public static class LNE_RaceSelectionUI
    {
        private const int Columns = 4;
        private const float CellW = 200f;
        private const float CellH = 56f;
        private const float Gap = 10f;
        private const float PanelW = Columns * CellW + (Columns + 1) * Gap;
        private const float PanelH = 860f;

        private static GameObject _root, _grid;
        private static bool _isOpen;
        private static int _openedFrame = -1;

        public static bool IsOpen => _isOpen;

        /// <summary>True while this picker or the detail panel is open.</summary>
        public static bool IsAnyRacePanelOpen => _isOpen || LNE_RaceDetailPanelUI.IsOpen;

        public static void Show()
        {
            if (Player.m_localPlayer == null) return;
            Build();
            Refresh();
            _root.SetActive(true);
            _isOpen = true;
            // Escape that closed the detail panel this frame must not close the list it went
            // back to.
            _openedFrame = Time.frameCount;
            ActivateUiInput();
        }

        public static void Hide()
        {
            if (_root != null) _root.SetActive(false);
            bool wasOpen = _isOpen;
            _isOpen = false;
            if (wasOpen) LNE_RacePanelGameplayInputBlock.SuppressClosingClick();
            RestoreGameplayCursor();
        }

        /// <summary>Frees the cursor and makes sure an event system takes UI clicks.</summary>
        public static void ActivateUiInput()
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            if (EventSystem.current != null) EventSystem.current.enabled = true;
        }

        /// <summary>Locks and hides the cursor again once no race panel is left open.</summary>
        public static void RestoreGameplayCursor()
        {
            if (IsAnyRacePanelOpen) return;
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>
        /// The lineages offered at the mirror, in the racial item order: an item exists, the
        /// server enables it, the lock system takes it and the mirror may select it.
        /// </summary>
        internal static List<string> MirrorLineages(Player player) => Lineages(prefab => LNE_CreatorLineages.CanSelectAtMirror(player, prefab));

        /// <summary>
        /// Racial items, in their order, that exist, that the lock system and the server take,
        /// and that the caller's own rule accepts.
        /// </summary>
        internal static List<string> Lineages(Func<string, bool> accepts)
        {
            var list = new List<string>();
            if (ObjectDB.instance == null) return list;
            foreach (string prefab in LNE_RacialItems.RacialPrefabs)
            {
                if (ObjectDB.instance.GetItemPrefab(prefab) == null) continue;
                if (!LNE_RaceLockSystem.IsRacePrefab(prefab)) continue;
                if (!LNE_RaceServerConfig.IsRaceEnabled(prefab) || !LNE_CreatorLineages.IsAvailable(prefab)) continue;
                if (accepts(prefab)) list.Add(prefab);
            }
            return list;
        }

        private static void Build()
        {
            if (_root != null) return;

            _root = new GameObject("LNE_RaceSelectionUI");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Just under the detail panel (2450), which opens over this list.
            canvas.sortingOrder = 2440;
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
            overlayImage.color = new Color(0f, 0f, 0f, 0.55f);
            overlayImage.raycastTarget = true;

            GameObject panel = new GameObject("Panel");
            panel.transform.SetParent(_root.transform, false);
            RectTransform panelRt = panel.AddComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(0.5f, 0.5f);
            panelRt.sizeDelta = new Vector2(PanelW, PanelH);
            Image panelImage = panel.AddComponent<Image>();
            panelImage.color = new Color(0.10f, 0.055f, 0.035f, 0.97f);
            panelImage.raycastTarget = true;

            MakeText(panel.transform, "Title", T("Elige tu linaje", LNE_Localization.English("Choose your lineage")), 26, Gap, -18f, PanelW - 2f * Gap, 40f, TextAnchor.MiddleCenter);
            MakeButton(panel.transform, "CloseButton", "X", PanelW - 54f, -14f, 44f, 44f, null, Hide);

            _grid = new GameObject("Lineages");
            _grid.transform.SetParent(panel.transform, false);
            RectTransform gridRt = _grid.AddComponent<RectTransform>();
            gridRt.anchorMin = Vector2.zero;
            gridRt.anchorMax = Vector2.one;
            gridRt.offsetMin = Vector2.zero;
            gridRt.offsetMax = new Vector2(0f, -70f);

            _root.SetActive(false);
        }

        private static void Refresh()
        {
            for (int i = _grid.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_grid.transform.GetChild(i).gameObject);

            List<string> lineages = MirrorLineages(Player.m_localPlayer);
            for (int i = 0; i < lineages.Count; i++)
            {
                string prefab = lineages[i];
                ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                float x = Gap + (i % Columns) * (CellW + Gap);
                float y = -Gap - (i / Columns) * (CellH + Gap);
                MakeButton(_grid.transform, prefab, Localize(shared?.m_name, prefab), x, y, CellW, CellH, Icon(shared), () => OpenDetail(prefab));
            }
        }

        /// <summary>
        /// The racial status effect's icon (set by LNE_RaceBalancePresets), else the item icon.
        /// </summary>
        private static Sprite Icon(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return null;
            if (shared.m_equipStatusEffect != null && shared.m_equipStatusEffect.m_icon != null) return shared.m_equipStatusEffect.m_icon;
            return shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
        }

        private static void OpenDetail(string prefab)
        {
            if (_root != null) _root.SetActive(false);
            _isOpen = false;
            // A blank name and lore make the panel read them from the item.
            LNE_RaceDetailPanelUI.Show("", prefab, "", LNE_RaceDetailPanelUI.BuildStatusEffectText(prefab, ""),
                () =>
                {
                    LNE_RaceDetailPanelUI.Hide();
                    Show();
                },
                () => Choose(prefab));
        }

        private static void Choose(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // The looks picked in the panel are read before anything can close it.
            int trollVariant = LNE_RaceDetailPanelUI.SelectedTrollVariant;
            int trollAccessories = LNE_RaceDetailPanelUI.SelectedTrollAccessories;
            int trollPaint = LNE_RaceDetailPanelUI.SelectedTrollPaint;
            int taurenAccessories = LNE_RaceDetailPanelUI.SelectedTaurenAccessories;
            int bodyAppearance = LNE_RaceDetailPanelUI.SelectedBodyAppearance;

            bool selected = LNE_RaceLockSystem.TrySelectRace(prefab, out string message);
            if (!string.IsNullOrWhiteSpace(message))
                player.Message(MessageHud.MessageType.Center, message);
            // A refused lineage leaves the panel open, so the player can go back.
            if (!selected) return;

            // The same model-index test the panel used to read the stored looks.
            bool female = player.m_visEquipment != null && player.m_visEquipment.GetModelIndex() == 1;
            if (prefab == "LNE_Troll")
            {
                LNE_TrollAppearance.Save(player, trollVariant, female);
                LNE_TrollAccessories.Save(player, trollAccessories, female);
                LNE_TrollPaint.Save(player, trollPaint, female);
            }
            if (LNE_RaceBodyAppearance.Supports(prefab))
            {
                LNE_RaceBodyAppearance.Save(player, prefab, female, bodyAppearance);
                if (LNE_RaceBodyAppearance.Tauren(prefab, female)) LNE_TaurenAppearance.Save(player, taurenAccessories);
            }
            if (player.TryGetComponent(out LNE_RaceVisualController visual)) visual.RefreshAppearance();

            LNE_RaceDetailPanelUI.Hide();
            LNE_RacePanelGameplayInputBlock.SuppressClosingClick();
        }

        private static string Localize(string text, string fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback ?? "";
            try { if (Localization.instance != null) return Localization.instance.Localize(text); }
            catch { }
            return text;
        }

        private static string T(string spanish, string english) => LNE_Localization.Select(spanish, english);

        // The detail panel's text, in the list's font and colour.
        private static Text MakeText(Transform parent, string name, string text, int size, float x, float y, float w, float h, TextAnchor anchor) =>
            LNE_RaceDetailPanelUI.MakeText(parent, name, text, size, new Color(1f, 0.60f, 0.12f, 1f), x, y, w, h, anchor, Resources.GetBuiltinResource<Font>("Arial.ttf"), false, false);

        private static Button MakeButton(Transform parent, string name, string label, float x, float y, float w, float h, Sprite icon, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            Image background = go.AddComponent<Image>();
            background.color = new Color(0.22f, 0.13f, 0.07f, 0.95f);
            background.raycastTarget = true;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = background;
            button.onClick.AddListener(onClick);

            float textX = 8f;
            if (icon != null)
            {
                LNE_RaceDetailPanelUI.MakeImage(go.transform, "Icon", icon, 4f, -4f, h - 8f, h - 8f, true);
                textX = h;
            }
            MakeText(go.transform, "Label", label, 15, textX, 0f, w - textX - 4f, h, TextAnchor.MiddleLeft);
            return button;
        }

        [HarmonyPatch(typeof(Hud), "Update")]
        private static class HotkeyPatch
        {
            private static void Postfix()
            {
                // Escape closes the list; the detail panel handles its own Escape (back here).
                if (!_isOpen || Time.frameCount == _openedFrame) return;
                if (Input.GetKeyDown(KeyCode.Escape)) Hide();
            }
        }

        [HarmonyPatch(typeof(Game), "Logout")]
        private static class LogoutPatch
        {
            private static void Postfix()
            {
                _isOpen = false;
                if (_root != null)
                {
                    UnityEngine.Object.Destroy(_root);
                    _root = null;
                    _grid = null;
                }
            }
        }
    }
}
