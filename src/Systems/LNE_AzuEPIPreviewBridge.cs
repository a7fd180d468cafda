/*
 * Keeps the character preview in the AzuEPI PlayerPreview panel in step with the local player's
 * race, look keys and werewolf flag, and does nothing when those AzuEPI types are not loaded. Init
 * resolves the panel and manager types and their fields by name through reflection, then attaches
 * one shared postfix to the manager's ShowPlayerPreview and TryRefresh. On each refresh the
 * postfix builds a snapshot from the live player: race hash, model index, preview object id,
 * werewolf flag, Orcovil stage and look hash. It compares that snapshot with the last applied one.
 * Only on a difference does it copy data into the preview player, refresh its
 * LNE_RaceVisualController, toggle werewolf visuals, move the preview to the UI layer and render
 * the panel camera. All state is static and shared across calls, and after each applied update
 * further refreshes are ignored for 0.2 seconds of game time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Mirrors the local player's race, look and werewolf state into the
    /// AzuEPI PlayerPreview character panel, when that mod is installed.
    /// </summary>
    public static class LNE_AzuEPIPreviewBridge
    {
        /// <summary>
        /// Prefab and object names are compared to these after NormalizeUnityName strips a trailing
        /// "(Clone)", and the comparison ignores case.
        /// </summary>
        private const string WerewolfRacePrefabName = "LNE_Werewolf";
        private const string WerewolfVisualRootName = "LNE_RaceVisual_LNE_Werewolf";
        private const string ZdoIsWerewolf = "LNE_IsWerewolf";
        private const string OrcovilRacePrefabName = "LNE_Orcovil";

        /// <summary>
        /// The same two strings also serve, unhashed, as custom data keys: GetRacePrefab and
        /// GetRaceHash read them as fallbacks, and the preview player receives them.
        /// </summary>
        private static readonly int ZdoRacePrefabHash = "LNE_CurrentRacePrefab".GetStableHashCode();
        private static readonly int ZdoRaceHash = "LNE_CurrentRaceHash".GetStableHashCode();

        /// <summary>
        /// Any custom data key that starts with one of these prefixes (ordinal match) counts as
        /// look data: LookHash hashes it and CopyLook copies it to the preview player.
        /// </summary>
        private static readonly string[] LookKeyPrefixes =
        {
            "LNE_BodyAppearance_", "LNE_TrollAppearance", "LNE_TrollAccessories", "LNE_TrollPaint", "LNE_TaurenAccessories"
        };

        private static bool _initialized;
        private static ManualLogSource _log;

        /// <summary>
        /// These are resolved once in Init and stay null when AzuEPI is missing; each reader checks
        /// for null, so the bridge then stays inert.
        /// </summary>
        private static Type _characterPanelType;
        private static Type _previewManagerType;
        private static FieldInfo _playerPreviewField;
        private static FieldInfo _playerPreviewCompField;
        private static FieldInfo _panelInstanceField;
        private static FieldInfo _camField;

        /// <summary>
        /// Snapshot of the last applied preview state, compared part by part in
        /// ApplyRaceToAzuPreviewSafe; the -999 start values make the first refresh normally see a
        /// change and apply everything.
        /// </summary>
        private static int _lastPreviewRaceHash = -999;
        private static int _lastPreviewModelIndex = -999;
        private static int _lastPreviewGoId = -999;
        private static int _lastPreviewOrcovilEvolutionStage = -999;
        private static int _lastPreviewLookHash = -999;
        private static bool _lastPreviewWerewolfTransformed;
        /// <summary>
        /// Game time before which refreshes are ignored; it is set 0.2 seconds ahead after each
        /// applied update and cleared by MarkPreviewDirty.
        /// </summary>
        private static float _nextAllowedUpdate;

        /// <summary>
        /// The preview types are looked up by full name, so no compile-time reference to AzuEPI is
        /// needed; a live Harmony instance must be passed in.
        /// </summary>
        public static void Init(Harmony harmony, ManualLogSource log)
        {
            // Only the first call does any work, so the methods are never patched twice.
            if (_initialized) return;
            _initialized = true;
            _log = log;

            _characterPanelType = AccessTools.TypeByName("AzuEPI.Game.PlayerPreview.AzuEPICharacterPanel");
            _previewManagerType = AccessTools.TypeByName("AzuEPI.Game.PlayerPreview.PlayerPreviewManager");

            // Without both types nothing is patched and the reflection fields stay null.
            if (_characterPanelType == null || _previewManagerType == null)
            {
                log.LogInfo("[LNE] AzuEPI PlayerPreview no detectado. Bridge de preview desactivado.");
                return;
            }

            // playerPreview, playerPreviewComp and instance are read as static fields
            // (GetValue(null)); cam is read from the panel object held in instance.
            _playerPreviewField = AccessTools.Field(_characterPanelType, "playerPreview");
            _playerPreviewCompField = AccessTools.Field(_characterPanelType, "playerPreviewComp");
            _panelInstanceField = AccessTools.Field(_characterPanelType, "instance");
            _camField = AccessTools.Field(_characterPanelType, "cam");

            // Both targets feed the same parameterless postfix, which fits either method's
            // signature and runs after either one rebuilds the preview.
            PatchMethod(harmony, _previewManagerType, "ShowPlayerPreview", "AfterAzuPreviewRefresh");
            PatchMethod(harmony, _previewManagerType, "TryRefresh", "AfterAzuPreviewRefresh");

            log.LogInfo("[LNE] Bridge seguro con AzuEPI PlayerPreview aplicado.");
        }

        /// <summary>Forces the next preview refresh to reapply the race visuals.</summary>
        public static void MarkPreviewDirty()
        {
            // Clearing the throttle lets the next refresh run immediately.
            _nextAllowedUpdate = 0f;
            // Inverting the stored werewolf flag makes werewolfChanged true on the next
            // comparison, because the live flag can equal only one of the two values; that alone
            // is enough to pass the no-change check.
            _lastPreviewWerewolfTransformed = !_lastPreviewWerewolfTransformed;
        }

        private static void PatchMethod(Harmony harmony, Type type, string methodName, string postfixName)
        {
            MethodInfo original = AccessTools.Method(type, methodName);
            // A missing method is logged at debug level and skipped, so one missing target does
            // not stop the other from being patched.
            if (original == null)
            {
                _log?.LogDebug("[LNE] AzuEPI bridge: no se encontró " + type.FullName + "." + methodName);
                return;
            }

            // The postfix is found by the name string passed from Init, so renaming
            // AfterAzuPreviewRefresh means changing those strings too.
            MethodInfo postfix = AccessTools.Method(typeof(LNE_AzuEPIPreviewBridge), postfixName);
            harmony.Patch(original, postfix: new HarmonyMethod(postfix));
        }

        public static void AfterAzuPreviewRefresh()
        {
            // Exceptions are caught and logged by message only, so a failure here never propagates
            // into the patched AzuEPI method.
            try
            {
                ApplyRaceToAzuPreviewSafe();
            }
            catch (Exception ex)
            {
                _log?.LogWarning("[LNE] Error actualizando raza en preview AzuEPI: " + ex.Message);
            }
        }

        private static void ApplyRaceToAzuPreviewSafe()
        {
            // The throttle check comes first, so within 0.2 seconds of an applied update even real
            // changes wait for a later refresh.
            if (Time.time < _nextAllowedUpdate) return;

            Player localPlayer = Player.m_localPlayer;
            Player previewPlayer = GetPreviewPlayer();
            GameObject previewGo = GetPreviewGameObject();
            // The preview player and GameObject come from AzuEPI's fields; if any of the three is
            // missing, or the preview is inactive, nothing is read or stored.
            if (localPlayer == null || previewPlayer == null || previewGo == null) return;
            if (!previewGo.activeInHierarchy) return;

            string racePrefab = GetRacePrefab(localPlayer);
            // The race hash falls back to the hash of the prefab name when the ZDO has none; see
            // GetRaceHash.
            int raceHash = GetRaceHash(localPlayer, racePrefab);
            int modelIndex = localPlayer.m_visEquipment != null ? localPlayer.m_visEquipment.GetModelIndex() : 0;
            bool werewolfTransformed = IsLocalWerewolfTransformed(localPlayer);
            bool isOrcovil = IsOrcovilRacePrefab(racePrefab);
            // The stage is -1 for any non-Orcovil race, so switching away from Orcovil also counts
            // as a stage change.
            int orcovilStage = isOrcovil ? LNE_OrcovilFelEnergySystem.GetEvolutionVisualStageForPlayer(localPlayer) : -1;
            int goId = previewGo.GetInstanceID();
            int lookHash = LookHash(localPlayer);

            bool lookChanged = _lastPreviewLookHash != lookHash;
            bool goChanged = _lastPreviewGoId != goId;
            bool raceChanged = _lastPreviewRaceHash != raceHash;
            bool modelChanged = _lastPreviewModelIndex != modelIndex;
            bool werewolfChanged = _lastPreviewWerewolfTransformed != werewolfTransformed;
            bool stageChanged = _lastPreviewOrcovilEvolutionStage != orcovilStage;

            // Nothing is applied when all six parts of the snapshot match the last applied ones.
            if (!goChanged && !raceChanged && !modelChanged && !werewolfChanged && !stageChanged && !lookChanged) return;

            // The snapshot is stored before the visuals are applied, so if a later step throws,
            // the same state is not retried until something changes.
            _nextAllowedUpdate = Time.time + 0.2f;
            _lastPreviewGoId = goId;
            _lastPreviewRaceHash = raceHash;
            _lastPreviewModelIndex = modelIndex;
            _lastPreviewWerewolfTransformed = werewolfTransformed;
            _lastPreviewOrcovilEvolutionStage = orcovilStage;
            _lastPreviewLookHash = lookHash;

            // The preview dictionary is created when absent, because CopyLook skips a preview
            // without one.
            if (previewPlayer.m_customData == null) previewPlayer.m_customData = new Dictionary<string, string>();
            // Look and race keys are written before any controller refresh below, so the refresh
            // sees current values; keys absent on the local player are not removed from the
            // preview.
            CopyLook(localPlayer, previewPlayer);
            previewPlayer.m_customData["LNE_CurrentRacePrefab"] = racePrefab ?? "";
            previewPlayer.m_customData["LNE_CurrentRaceHash"] = raceHash.ToString();

            // Only a new preview object, race or model index rebuilds the body, and the controller
            // is added on first use.
            bool rebuildBody = goChanged || raceChanged || modelChanged;
            if (rebuildBody)
            {
                if (!previewPlayer.TryGetComponent(out LNE_RaceVisualController controller))
                    controller = previewPlayer.gameObject.AddComponent<LNE_RaceVisualController>();
                controller.Refresh();
            }

            // A look change alone only refreshes appearance; after a rebuild, appearance is
            // refreshed too, on the same controller.
            if (rebuildBody || lookChanged)
            {
                if (previewPlayer.TryGetComponent(out LNE_RaceVisualController appearanceController))
                    appearanceController.RefreshAppearance();
            }

            // The stage is pushed to the preview only while the race is Orcovil.
            if (isOrcovil)
            {
                LNE_OrcovilFelEnergySystem.SetPreviewEvolutionVisualStage(previewPlayer, orcovilStage);
            }

            // Werewolf visuals show only when the race prefab is the werewolf race and the
            // player's ZDO flag is set; in every other case any werewolf visual root under the
            // preview is hidden.
            bool isWerewolfRace = IsWerewolfRacePrefab(racePrefab);
            bool showWerewolf = isWerewolfRace && werewolfTransformed;
            FixWerewolfPreviewVisual(previewGo, showWerewolf);

            // NameToLayer returns -1 when no "UI" layer exists, and SetLayerRecursive then changes
            // nothing.
            SetLayerRecursive(previewGo, LayerMask.NameToLayer("UI"));
            // Renders the panel camera once more so the frame reflects the changes made above.
            RenderPreviewCamera();
        }

        private static bool IsLookKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            foreach (string prefix in LookKeyPrefixes)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static int LookHash(Player player)
        {
            if (player == null || player.m_customData == null) return 0;
            // Per-entry terms are added, so the result does not depend on dictionary enumeration
            // order; a player without custom data gives 0, and one with no look keys gives 17.
            int hash = 17;
            foreach (KeyValuePair<string, string> entry in player.m_customData)
            {
                if (IsLookKey(entry.Key))
                    hash += (entry.Key.GetHashCode() * 31) ^ (entry.Value != null ? entry.Value.GetHashCode() : 0);
            }
            return hash;
        }

        private static void CopyLook(Player source, Player preview)
        {
            // Returns without copying when either side lacks custom data; the caller creates the
            // preview dictionary first.
            if (source == null || source.m_customData == null || preview == null || preview.m_customData == null) return;
            foreach (KeyValuePair<string, string> entry in source.m_customData)
            {
                if (IsLookKey(entry.Key)) preview.m_customData[entry.Key] = entry.Value;
            }
        }

        private static Player GetPreviewPlayer()
        {
            // The cast yields null when the field holds no Player, and the ?. yields null when the
            // field was not resolved.
            return _playerPreviewCompField?.GetValue(null) as Player;
        }

        private static GameObject GetPreviewGameObject()
        {
            return _playerPreviewField?.GetValue(null) as GameObject;
        }

        private static void RenderPreviewCamera()
        {
            // Quits when either field failed to resolve or no panel instance exists.
            if (_panelInstanceField == null || _camField == null) return;
            object panel = _panelInstanceField.GetValue(null);
            if (panel == null) return;
            Camera cam = _camField.GetValue(panel) as Camera;
            if (cam != null) cam.Render();
        }

        private static string GetRacePrefab(Player player)
        {
            if (player == null) return "";

            // Sources are tried in this order: the racial item's drop prefab on
            // LNE_RacialEquipment, then the "LNE_CurrentRacePrefab" custom data entry, then the
            // same key in the ZDO. Blank values fall through, and the result is "" when none gives
            // a name.
            if (player.TryGetComponent(out LNE_RacialEquipment racialEquipment)
                && racialEquipment.CurrentRaceItem != null
                && racialEquipment.CurrentRaceItem.m_dropPrefab != null)
            {
                return racialEquipment.CurrentRaceItem.m_dropPrefab.name;
            }

            if (player.m_customData != null
                && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string customRace)
                && !string.IsNullOrWhiteSpace(customRace))
            {
                return customRace;
            }

            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null)
                {
                    string zdoRace = zdo.GetString(ZdoRacePrefabHash, "");
                    if (!string.IsNullOrWhiteSpace(zdoRace)) return zdoRace;
                }
            }
            return "";
        }

        private static int GetRaceHash(Player player, string racePrefab)
        {
            if (player == null) return 0;

            // The order differs from GetRacePrefab: a non-zero ZDO hash wins, then the stable hash
            // of the prefab name, then a parsed custom data value, else 0. For example, with no
            // ZDO hash and prefab "LNE_Orcovil" the result is "LNE_Orcovil".GetStableHashCode().
            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null)
                {
                    int zdoHash = zdo.GetInt(ZdoRaceHash, 0);
                    if (zdoHash != 0) return zdoHash;
                }
            }

            if (!string.IsNullOrWhiteSpace(racePrefab)) return racePrefab.GetStableHashCode();

            if (player.m_customData != null
                && player.m_customData.TryGetValue("LNE_CurrentRaceHash", out string storedHash)
                && int.TryParse(storedHash, out int parsedHash))
            {
                return parsedHash;
            }
            return 0;
        }

        private static bool IsLocalWerewolfTransformed(Player player)
        {
            if (player == null) return false;
            // Without a valid network view or ZDO the player counts as untransformed.
            if (player.m_nview == null || !player.m_nview.IsValid()) return false;
            ZDO zdo = player.m_nview.GetZDO();
            if (zdo == null) return false;
            return zdo.GetBool(ZdoIsWerewolf, false);
        }

        private static bool IsWerewolfRacePrefab(string racePrefab)
        {
            if (string.IsNullOrWhiteSpace(racePrefab)) return false;
            // For example "LNE_Werewolf(Clone)" and "lne_werewolf" both match.
            string normalized = NormalizeUnityName(racePrefab);
            return string.Equals(normalized, WerewolfRacePrefabName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOrcovilRacePrefab(string racePrefab)
        {
            if (string.IsNullOrWhiteSpace(racePrefab)) return false;
            return string.Equals(NormalizeUnityName(racePrefab), OrcovilRacePrefabName, StringComparison.OrdinalIgnoreCase);
        }

        private static void FixWerewolfPreviewVisual(GameObject previewGo, bool showWerewolf)
        {
            if (previewGo == null) return;
            // includeInactive is true so that hidden werewolf roots can be found and shown again;
            // the array also contains previewGo itself.
            Transform[] children = previewGo.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in children)
            {
                if (child == null) continue;
                if (!IsWerewolfVisualRoot(child.name)) continue;
                // SetActive is called only when the current state differs.
                if (child.gameObject.activeSelf != showWerewolf) child.gameObject.SetActive(showWerewolf);
            }
        }

        private static bool IsWerewolfVisualRoot(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName)) return false;
            string normalized = NormalizeUnityName(objectName);
            return string.Equals(normalized, WerewolfVisualRootName, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeUnityName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            string trimmed = name.Trim();
            // Example: " LNE_Werewolf (Clone) " trims to "LNE_Werewolf (Clone)", loses the suffix,
            // and is trimmed again to "LNE_Werewolf".
            if (trimmed.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(0, trimmed.Length - "(Clone)".Length).Trim();
            return trimmed;
        }

        private static void SetLayerRecursive(GameObject go, int layer)
        {
            // Negative layers are skipped; the recursion walks every child, whether active or not.
            if (go == null || layer < 0) return;
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                if (child != null) SetLayerRecursive(child.gameObject, layer);
            }
        }
    }
}
