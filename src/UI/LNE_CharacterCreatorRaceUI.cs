/*
 * Adds a lineage picker to the new-character panel through a Harmony postfix on
 * FejdStartup.OnNewCharacter. It builds a button column on that panel, and each button previews
 * its lineage on the creator's player instance through a LNE_RaceVisualController, which is added
 * when missing. Per-body look indices live in static arrays and are applied again on every change,
 * and the look pickers are rebuilt each time. A prefix on OnNewCharacterDone commits the preview
 * and copies its custom data into the pending fields. A postfix on Player.OnSpawned then writes
 * that data onto the local player and restores the race. All state is static, so only one creator
 * session is tracked at a time.
 */
using System.Collections.Generic;
using HarmonyLib;
using ObleTo.Systems;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo.UI
{
    // Lineage picker of the character creator. The chosen lineage stays pending until the new
    // character enters the world.
    [HarmonyPatch]
    public static class LNE_CharacterCreatorRaceUI
    {
        /// <summary>
        /// Button size in UI units; the width also sets the root width (2 × 220 + 30 = 470) and the
        /// picker column's x offset.
        /// </summary>
        private const float ButtonW = 220f;
        private const float ButtonH = 30f;

        /// <summary>
        /// Set only by Commit and cleared by ApplyPending or CancelPendingCreatorRace; while it is
        /// null, entering the world changes nothing.
        /// </summary>
        private static string _pendingRace;
        /// <summary>
        /// A separate copy of the preview player's custom data taken at commit time, so later edits
        /// to the preview do not reach it.
        /// </summary>
        private static Dictionary<string, string> _pendingData;

        /// <summary>
        /// Kept after Close, because PreviewPlayer reads the player instance from it.
        /// </summary>
        private static FejdStartup _startup;
        /// <summary>
        /// _root owns the other two objects, so destroying it removes the whole panel; the fields
        /// are nulled so that BuildPickers stops early.
        /// </summary>
        private static GameObject _root, _list, _pickers;
        private static Font _font;
        /// <summary>
        /// Null means the plain body; Select compares against it to decide whether the looks reset.
        /// </summary>
        private static string _previewRace;
        // Looks per body: index 0 for model 0, index 1 for model 1.
        private static readonly int[] TrollVariant = new int[2];
        private static readonly int[] TrollAccessories = new int[2];
        private static readonly int[] TrollPaint = new int[2];
        private static readonly int[] BodyAppearance = new int[2];
        /// <summary>
        /// Unlike the arrays above, Tauren accessories are one value shared by both bodies.
        /// </summary>
        private static int _taurenAccessories;

        /// <summary>
        /// Drops the lineage picked in the creator, so an admin unlock is not undone when the
        /// character enters the world.
        /// </summary>
        public static void CancelPendingCreatorRace()
        {
            _pendingRace = null;
            _pendingData = null;
        }

        /// <summary>
        /// The lineages the creator offers: an item exists, the lock system takes it, the server
        /// enables it and the new body may wear it (EternalAdmin never: it needs the local admin).
        /// </summary>
        internal static List<string> CreatorLineages(Player preview) => LNE_RaceSelectionUI.Lineages(prefab => LNE_CreatorLineages.CanEquip(preview, prefab));

        /// <summary>
        /// Null when no creator is open or it has no player instance; callers check for this.
        /// </summary>
        private static Player PreviewPlayer => _startup != null && _startup.m_playerInstance != null ? _startup.m_playerInstance.GetComponent<Player>() : null;

        private static LNE_RaceVisualController PreviewController()
        {
            Player preview = PreviewPlayer;
            if (preview == null) return null;
            // Added on first use so the creator body can take a race; later calls reuse the same
            // component.
            if (!preview.TryGetComponent(out LNE_RaceVisualController controller))
                controller = preview.gameObject.AddComponent<LNE_RaceVisualController>();
            return controller;
        }

        private static bool PreviewFemale()
        {
            Player preview = PreviewPlayer;
            // Model index 1 counts as female, which matches slot 1 of the look arrays.
            return preview != null && preview.m_visEquipment != null && preview.m_visEquipment.GetModelIndex() == 1;
        }

        private static void Open(FejdStartup startup)
        {
            // Closing first keeps a reopened creator from stacking a second panel.
            Close();
            _startup = startup;
            _previewRace = null;
            ResetLooks();
            // State is already reset, so returning here leaves no UI and no preview race.
            if (startup == null || startup.m_newCharacterPanel == null) return;
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            _root = new GameObject("LNE_CreatorLineages");
            _root.transform.SetParent(startup.m_newCharacterPanel.transform, false);
            RectTransform rootRt = _root.AddComponent<RectTransform>();
            // Anchored to the panel's left edge at full height, 470 wide and inset 20 from the
            // top-left corner.
            rootRt.anchorMin = new Vector2(0f, 0f);
            rootRt.anchorMax = new Vector2(0f, 1f);
            rootRt.pivot = new Vector2(0f, 1f);
            rootRt.sizeDelta = new Vector2(ButtonW * 2f + 30f, 0f);
            rootRt.anchoredPosition = new Vector2(20f, -20f);

            _list = new GameObject("Lineages");
            _list.transform.SetParent(_root.transform, false);
            _list.AddComponent<RectTransform>();
            _pickers = new GameObject("Looks");
            _pickers.transform.SetParent(_root.transform, false);
            RectTransform pickersRt = _pickers.AddComponent<RectTransform>();
            pickersRt.anchorMin = new Vector2(0f, 1f);
            pickersRt.anchorMax = new Vector2(0f, 1f);
            pickersRt.pivot = new Vector2(0f, 1f);
            // The pickers sit to the right of the buttons at x = 220 + 10 = 230.
            pickersRt.anchoredPosition = new Vector2(ButtonW + 10f, 0f);

            // "None" takes slot 0 and the lineages take slots from 1, so three lineages place
            // buttons at y 0, -34, -68 and -102.
            MakeButton(_list.transform, "None", LNE_Localization.Select("Sin linaje", LNE_Localization.English("No lineage")), 0, () => Select(null));
            // The list is computed once for the body shown at open time; switching body afterwards
            // does not rebuild it.
            List<string> lineages = CreatorLineages(PreviewPlayer);
            for (int i = 0; i < lineages.Count; i++)
            {
                string prefab = lineages[i];
                // The loop-local prefab gives each lambda its own value.
                MakeButton(_list.transform, prefab, ItemName(prefab), i + 1, () => Select(prefab));
            }
        }

        private static void Close()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _list = null;
            _pickers = null;
        }

        private static void ResetLooks()
        {
            for (int i = 0; i < 2; i++)
            {
                TrollVariant[i] = 0;
                TrollAccessories[i] = 0;
                TrollPaint[i] = 0;
                BodyAppearance[i] = 0;
            }
            _taurenAccessories = 0;
        }

        /// <summary>Previews a lineage on the creator body (null shows the plain body).</summary>
        internal static void Select(string prefab)
        {
            LNE_RaceVisualController controller = PreviewController();
            if (controller == null) return;
            // Choosing another lineage clears the looks, while choosing the same one again keeps
            // them.
            if (prefab != _previewRace) ResetLooks();
            _previewRace = prefab;
            // The race is set before the looks are applied, and the pickers are built last from
            // the resulting state.
            controller.SetCharacterCreatorPreviewRace(prefab);
            ApplyLooks(controller);
            BuildPickers();
        }

        private static void ApplyLooks(LNE_RaceVisualController controller)
        {
            if (controller == null || string.IsNullOrEmpty(_previewRace)) return;
            // The looks of both bodies are passed together, so each body keeps its own choices
            // when the body is switched.
            if (_previewRace == "LNE_Troll")
                controller.SetTrollPreviewVariant(TrollVariant[0], TrollAccessories[0], TrollVariant[1], TrollPaint[0], TrollAccessories[1], TrollPaint[1]);
            if (_previewRace == "LNE_Tauren")
                controller.SetTaurenPreview(_taurenAccessories);
            // This check is separate from the race checks above, so a race can receive more than
            // one kind of look.
            if (LNE_RaceBodyAppearance.Supports(_previewRace))
                controller.SetBodyPreview(_previewRace, BodyAppearance[0], BodyAppearance[1]);
            // The appearance is refreshed once, after all setters have run.
            controller.RefreshAppearance();
        }

        /// <summary>
        /// Every picker callback stores its value and then calls this, which applies all looks
        /// again and rebuilds the pickers to show the new selection.
        /// </summary>
        private static void Changed()
        {
            ApplyLooks(PreviewController());
            BuildPickers();
        }

        private static void BuildPickers()
        {
            if (_pickers == null) return;
            // Children are destroyed from the end; Object.Destroy is deferred until the end of the
            // frame.
            for (int i = _pickers.transform.childCount - 1; i >= 0; i--)
                Object.Destroy(_pickers.transform.GetChild(i).gameObject);
            if (string.IsNullOrEmpty(_previewRace)) return;
            bool female = PreviewFemale();
            // Selects the array slot to edit; on the female body the troll paint picker writes
            // TrollPaint[1].
            int sex = female ? 1 : 0;
            if (_previewRace == "LNE_Troll")
            {
                // The troll pickers stack at y 0, -140 and -250 in the picker column.
                LNE_TrollAppearance.Selector(_pickers.transform, 0f, ButtonW, _font, TrollVariant[sex], value => { TrollVariant[sex] = value; Changed(); }, 0f, female);
                LNE_TrollAccessories.Selector(_pickers.transform, 0f, -140f, ButtonW, _font, TrollAccessories[sex], value => { TrollAccessories[sex] = value; Changed(); }, female);
                LNE_TrollPaint.Selector(_pickers.transform, 0f, -250f, ButtonW, _font, TrollPaint[sex], value => { TrollPaint[sex] = value; Changed(); }, female);
            }
            if (LNE_RaceBodyAppearance.Supports(_previewRace))
            {
                LNE_RaceBodyAppearance.Selector(_pickers.transform, 0f, 0f, ButtonW, _font, _previewRace, female, BodyAppearance[sex], value => { BodyAppearance[sex] = value; Changed(); });
                // Only when Tauren(...) holds does an accessory selector appear below the body
                // picker, at y -140.
                if (LNE_RaceBodyAppearance.Tauren(_previewRace, female))
                    LNE_TaurenAppearance.Selector(_pickers.transform, 0f, -140f, ButtonW, _font, _taurenAccessories, value => { _taurenAccessories = value; Changed(); });
            }
        }

        /// <summary>
        /// Done in the creator: the lineage and its looks go into the new character's data and
        /// wait there until it enters the world.
        /// </summary>
        private static void Commit()
        {
            Player preview = PreviewPlayer;
            LNE_RaceVisualController controller = PreviewController();
            // Pending state is set only when a lineage is previewed and the controller accepts the
            // commit.
            if (preview != null && controller != null && !string.IsNullOrEmpty(_previewRace) && controller.CommitCharacterCreatorRace(_previewRace))
            {
                _pendingRace = _previewRace;
                _pendingData = new Dictionary<string, string>(preview.m_customData);
            }
            // The preview is cleared and the panel closed whether or not the commit succeeded.
            _previewRace = null;
            Close();
        }

        private static void ApplyPending(Player player)
        {
            // OnSpawned fires for every player, so only the local player with a pending race
            // continues.
            if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(_pendingRace)) return;
            string race = _pendingRace;
            Dictionary<string, string> data = _pendingData;
            // Pending state is cleared before applying, so a later spawn cannot apply it again.
            CancelPendingCreatorRace();
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            if (data != null)
                foreach (KeyValuePair<string, string> entry in data) player.m_customData[entry.Key] = entry.Value;
            // A message appears only when the restore fails and returns text that is not blank.
            if (!LNE_RaceLockSystem.RestorePersistedRace(player, race, out string message) && !string.IsNullOrWhiteSpace(message))
                player.Message(MessageHud.MessageType.Center, message);
        }

        private static string ItemName(string prefab)
        {
            // A missing link anywhere in the chain yields null, and the prefab name is used
            // instead.
            string name = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrWhiteSpace(name)) return prefab;
            // If localization throws, the raw name token is returned.
            try { if (Localization.instance != null) return Localization.instance.Localize(name); }
            catch { }
            return name;
        }

        private static void MakeButton(Transform parent, string name, string label, int index, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Stacks buttons downward at 34-unit steps (30 height plus a 4 gap).
            rt.anchoredPosition = new Vector2(0f, -index * (ButtonH + 4f));
            rt.sizeDelta = new Vector2(ButtonW, ButtonH);
            Image background = go.AddComponent<Image>();
            background.color = new Color(0.22f, 0.13f, 0.07f, 0.95f);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = background;
            button.onClick.AddListener(onClick);

            GameObject textGo = new GameObject("Label");
            textGo.transform.SetParent(go.transform, false);
            RectTransform textRt = textGo.AddComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(8f, 0f);
            textRt.offsetMax = Vector2.zero;
            Text text = textGo.AddComponent<Text>();
            text.font = _font;
            text.fontSize = 15;
            text.color = new Color(1f, 0.60f, 0.12f, 1f);
            text.alignment = TextAnchor.MiddleLeft;
            text.text = label;
            // The label ignores raycasts, so clicks reach the button's background image.
            text.raycastTarget = false;
        }

        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacter")]
        private static class OpenPatch
        {
            /// <summary>
            /// Runs after the game opens the new-character panel.
            /// </summary>
            private static void Postfix(FejdStartup __instance) => Open(__instance);
        }

        [HarmonyPatch(typeof(FejdStartup), "OnNewCharacterDone")]
        private static class CommitPatch
        {
            // Before the game makes the character from the preview body.
            private static void Prefix() => Commit();
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class EnterWorldPatch
        {
            /// <summary>
            /// The postfix runs for every spawned player; ApplyPending does the filtering.
            /// </summary>
            private static void Postfix(Player __instance) => ApplyPending(__instance);
        }
    }
}
