/*
 * Attaches a race model to a character's VisEquipment as an armor attachment of the race item
 * prefab and keeps it in step with the active race. Update polls every 0.1 seconds: it reapplies
 * body, Tauren and Troll appearance, and calls Refresh when the active race hash differs from the
 * one attached. Refresh clears old visuals, attaches the new ones, binds their skinned meshes to
 * the body skeleton and refreshes body hiding. The active race comes first from a
 * character-creator preview, then the player's ZDO, racial equipment, custom data and equipped
 * items. For a preview VisEquipment with no player, it comes from the local player or the item
 * hashes shown. Preview setters hold creator choices, and CommitCharacterCreatorRace writes them
 * into the player's custom data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObleTo.Systems
{
    public class LNE_RaceVisualController : MonoBehaviour
    {
        private const string MidgarPrefab = "LNE_MIDGAR";
        private const string OrcovilPrefab = "LNE_Orcovil";
        /// <summary>
        /// Starts at -1 rather than 0, so the first Refresh with no race does not match the
        /// "nothing to do" branch and still runs body hiding.
        /// </summary>
        private int _currentRaceHash = -1;
        /// <summary>
        /// -999 differs from any model index, so the first Refresh always sees a model change.
        /// </summary>
        private int _lastModelIndex = -999;
        /// <summary>
        /// Null means no creator choice was made; readers then fall back to the value stored on the
        /// player.
        /// </summary>
        private int? _previewTrollVariant;
        private int? _previewTaurenAccessories;
        private int? _previewTrollFemaleVariant;
        private int? _previewTrollAccessories;
        private int? _previewTrollPaint;
        private int? _previewTrollFemaleAccessories;
        private int? _previewTrollFemalePaint;
        /// <summary>
        /// Body previews are used only while this equals the current race's prefab name.
        /// </summary>
        private string _previewBodyRace;
        private int _previewBodyMale;
        private int _previewBodyFemale;
        private Player _player;
        private VisEquipment _vis;
        /// <summary>
        /// When nonzero, this overrides every other race source in GetActiveRaceHash.
        /// </summary>
        private int _characterCreatorPreviewRaceHash;
        private int _characterCreatorPreviewBodyModelIndex = -999;
        /// <summary>
        /// A nested Refresh returns at once while this is set; it is reset in finally, so an
        /// exception cannot leave it stuck.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// After an attach that produced no visuals, the same race and model are retried at most
        /// once per second.
        /// </summary>
        private float _nextFailedAttachRetry;
        private float _nextRaceStateCheck;
        private readonly List<GameObject> _currentVisuals = new List<GameObject>();

        /// <summary>
        /// Midgar and Humans use the base body: AttachRaceVisual attaches nothing for them, and
        /// HasValidVisuals counts them as valid.
        /// </summary>
        private static readonly int MidgarRaceHash =
            StringExtensionMethods.GetStableHashCode(MidgarPrefab);

        private static readonly int HumansRaceHash =
            StringExtensionMethods.GetStableHashCode("LNE_Humans");

        private static readonly int OrcovilRaceHash =
            StringExtensionMethods.GetStableHashCode(OrcovilPrefab);

        /// <summary>
        /// ZDO keys are looked up by the stable hash of their names.
        /// </summary>
        private static readonly int ZdoRacePrefabHash =
            StringExtensionMethods.GetStableHashCode("LNE_CurrentRacePrefab");

        private static readonly int ZdoRaceHash =
            StringExtensionMethods.GetStableHashCode("LNE_CurrentRaceHash");

        /// <summary>
        /// The normalized value is only stored; it shows the next time ApplyTrollAppearance runs,
        /// from Update or RefreshAppearance.
        /// </summary>
        internal void SetTaurenPreview(int accessories) => _previewTaurenAccessories = LNE_TaurenAppearance.Normalize(accessories);

        /// <summary>
        /// Each value is normalized per sex (false for male, true for female) and then applied at
        /// once.
        /// </summary>
        internal void SetTrollPreviewVariant(int variant, int accessories = 0, int femaleVariant = 0, int paint = 0, int femaleAccessories = 0, int femalePaint = 0)
        {
            _previewTrollVariant = LNE_TrollAppearance.Normalize(variant, false);
            _previewTrollFemaleVariant = LNE_TrollAppearance.Normalize(femaleVariant, true);
            _previewTrollAccessories = LNE_TrollAccessories.Normalize(accessories);
            _previewTrollPaint = LNE_TrollPaint.Normalize(paint, false);
            _previewTrollFemaleAccessories = LNE_TrollAccessories.Normalize(femaleAccessories);
            _previewTrollFemalePaint = LNE_TrollPaint.Normalize(femalePaint, true);
            ApplyTrollAppearance();
        }

        /// <summary>
        /// Stored raw without normalizing; ApplyBodyAppearance and CommitCharacterCreatorRace use
        /// it only when the race matches.
        /// </summary>
        internal void SetBodyPreview(string race, int male, int female)
        {
            _previewBodyRace = race;
            _previewBodyMale = male;
            _previewBodyFemale = female;
        }

        /// <summary>
        /// The race id is the name of the item prefab for the current race hash. For races other
        /// than Midgar and Humans, the body's texture selection is reset first. The function then
        /// stops for races that LNE_RaceBodyAppearance does not support.
        /// </summary>
        private void ApplyBodyAppearance()
        {
            GameObject raceItem = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(_currentRaceHash) : null;
            string raceId = raceItem != null ? raceItem.name : null;
            SkinnedMeshRenderer bodyModel = _vis != null ? _vis.m_bodyModel : null;
            bool originalHumanBody = raceId == MidgarPrefab || raceId == "LNE_Humans";
            if (!originalHumanBody && bodyModel != null) bodyModel.GetComponent<LNE_RaceBodyTextureState>()?.SetSelection(null, 0, false, 0, 0, null, 0, 0, 0, 0, false);
            if (!LNE_RaceBodyAppearance.Supports(raceId)) return;
            int modelIndex = _vis != null ? _vis.GetModelIndex() : -1;
            // Only model index 1 counts as female; 0, or -1 with no VisEquipment, is treated as
            // male.
            bool female = modelIndex == 1;
            // Any player other than the local one, including null, uses the preview for its sex
            // when the preview race matches; otherwise the stored variant is read and published.
            int variant = _player != Player.m_localPlayer && _previewBodyRace == raceId ? (female ? _previewBodyFemale : _previewBodyMale) : LNE_RaceBodyAppearance.ReadAndPublish(_player, raceId, female);
            // The base body model gets the variant only for Midgar and Humans, while attached race
            // visuals always get it.
            if (originalHumanBody && bodyModel != null) LNE_RaceBodyAppearance.Apply(bodyModel.gameObject, raceId, modelIndex, variant);
            foreach (GameObject visual in _currentVisuals) LNE_RaceBodyAppearance.Apply(visual, raceId, modelIndex, variant);
        }

        internal void RefreshAppearance() => ApplyTrollAppearance();

        /// <summary>
        /// Body appearance is applied first, then Tauren accessories for model 0 only, then Troll
        /// data, which returns early for every other race.
        /// </summary>
        private void ApplyTrollAppearance()
        {
            ApplyBodyAppearance();
            if (_currentRaceHash == "LNE_Tauren".GetStableHashCode() && _vis != null && _vis.GetModelIndex() == 0)
            {
                // Tauren uses the preview only for a non-local player with a preview set;
                // otherwise the stored value is read and published.
                int taurenAccessories = _player != Player.m_localPlayer && _previewTaurenAccessories != null ? _previewTaurenAccessories.Value : LNE_TaurenAppearance.ReadAndPublish(_player);
                foreach (GameObject visual in _currentVisuals) LNE_TaurenAppearance.Apply(visual, taurenAccessories, 0);
            }

            if (_currentRaceHash != "LNE_Troll".GetStableHashCode()) return;
            bool female = _vis != null && _vis.GetModelIndex() == 1;
            // The nested conditional reads as local ? stored : (female ? femalePreview ?? stored :
            // malePreview ?? stored). The local player always uses stored values, while others
            // prefer the preview for their sex.
            int variant = _player != null && ReferenceEquals(_player, Player.m_localPlayer) ? LNE_TrollAppearance.ReadAndPublish(_player, female) : female ? _previewTrollFemaleVariant ?? LNE_TrollAppearance.ReadAndPublish(_player, true) : _previewTrollVariant ?? LNE_TrollAppearance.ReadAndPublish(_player, false);
            int accessories = _player != null && ReferenceEquals(_player, Player.m_localPlayer) ? LNE_TrollAccessories.ReadAndPublish(_player, female) : female ? _previewTrollFemaleAccessories ?? LNE_TrollAccessories.ReadAndPublish(_player, true) : _previewTrollAccessories ?? LNE_TrollAccessories.ReadAndPublish(_player, false);
            foreach (GameObject visual in _currentVisuals)
            {
                LNE_TrollAccessories.Apply(visual, accessories, _vis != null ? _vis.GetModelIndex() : -1);
                // Paint is resolved again for each visual, using the same local, preview or stored
                // rule as the variant.
                LNE_TrollAppearance.Apply(visual, variant, _vis != null ? _vis.GetModelIndex() : -1, _player != null && ReferenceEquals(_player, Player.m_localPlayer) ? LNE_TrollPaint.ReadAndPublish(_player, female) : female ? _previewTrollFemalePaint ?? LNE_TrollPaint.ReadAndPublish(_player, true) : _previewTrollPaint ?? LNE_TrollPaint.ReadAndPublish(_player, false));
            }
        }

        private void Awake()
        {
            EnsureRefs();
        }

        private void Update()
        {
            // Throttles both appearance reapplication and the race check to once every 0.1
            // seconds.
            if (Time.time < _nextRaceStateCheck) return;
            _nextRaceStateCheck = Time.time + 0.1f;
            ApplyTrollAppearance();
            int activeRaceHash = GetActiveRaceHash();

            if (activeRaceHash != _currentRaceHash)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Needs the player and a VisEquipment with a body model. It skips dead or destroying
        /// players, so their visuals stay as they are.
        /// </summary>
        public void Refresh()
        {
            if (_refreshing)
            {
                return;
            }

            _refreshing = true;

            try
            {
                EnsureRefs();

                if (_player != null && IsPlayerDeadOrDestroying(_player))
                {
                    return;
                }

                if (_vis == null || _vis.m_bodyModel == null)
                {
                    return;
                }

                int activeRaceHash = GetActiveRaceHash();
                int activeModelIndex = _vis.GetModelIndex();
                bool hasValidVisuals = HasValidVisuals();

                // No race now, none attached, same model and no visuals: there is nothing to
                // change.
                if (activeRaceHash == 0 &&
                    _currentRaceHash == 0 &&
                    _lastModelIndex == activeModelIndex &&
                    !hasValidVisuals)
                {
                    return;
                }

                // Same race and model with live visuals already attached: there is nothing to
                // change.
                if (activeRaceHash != 0 &&
                    _currentRaceHash == activeRaceHash &&
                    _lastModelIndex == activeModelIndex &&
                    hasValidVisuals)
                {
                    return;
                }

                // Same race and model but the last attach failed: wait for the one-second retry
                // time.
                if (activeRaceHash != 0 &&
                    _currentRaceHash == activeRaceHash &&
                    _lastModelIndex == activeModelIndex &&
                    !hasValidVisuals &&
                    Time.time < _nextFailedAttachRetry)
                {
                    return;
                }

                // Race and model are recorded before attaching, so a failed attach is remembered
                // and throttled by the retry branch above.
                ClearCurrentVisuals();

                _currentRaceHash = activeRaceHash;
                _lastModelIndex = activeModelIndex;

                // With no race, old visuals are removed and only body hiding is refreshed.
                if (activeRaceHash == 0)
                {
                    if (_player != null)
                    {
                        LNE_RaceBodyHiding.Refresh(_player);
                    }

                    return;
                }

                AttachRaceVisual(activeRaceHash);
                ApplyTrollAppearance();

                // Midgar and Humans count as valid with no objects, so they never start the retry
                // delay.
                if (!HasValidVisuals())
                {
                    _nextFailedAttachRetry = Time.time + 1f;
                }

                if (_player != null)
                {
                    LNE_RaceBodyHiding.Refresh(_player);

                    if (activeRaceHash == OrcovilRaceHash)
                    {
                        LNE_OrcovilFelEnergySystem.NotifyVisualRebuilt(_player);
                    }
                }
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Before a new character is created there is no persistent ZDO owner yet. The
        /// character creator owns this temporary race preview until the player
        /// actually confirms and enters the world.
        /// </summary>
        public bool SetCharacterCreatorPreviewRace(string prefabName)
        {
            // A null or blank name gives 0, which clears the preview so GetActiveRaceHash falls
            // back to the player.
            int previewHash = string.IsNullOrWhiteSpace(prefabName) ? 0 : prefabName.GetStableHashCode();
            EnsureRefs();
            // Without a VisEquipment this is -999, equal to the field's start value, so only a
            // race change triggers a refresh in that case.
            int previewModelIndex = _vis != null ? _vis.GetModelIndex() : -999;
            bool raceChanged = _characterCreatorPreviewRaceHash != previewHash;
            bool modelChanged = _characterCreatorPreviewBodyModelIndex != previewModelIndex;
            _characterCreatorPreviewRaceHash = previewHash;
            // The main-menu vis model can be populated after the creator race callback.
            // When either the hash or model changes, reapply this temporary preview.
            if (raceChanged || modelChanged)
            {
                LNE_RaceBodyHiding.SetTemporaryPreviewRace(_vis, _characterCreatorPreviewRaceHash);
                _characterCreatorPreviewBodyModelIndex = previewModelIndex;
            }
            if (raceChanged || modelChanged) Refresh();
            // Evolution stage is Orc-specific.
            if (previewHash == OrcovilRaceHash)
            {
                LNE_OrcovilFelEnergySystem.ApplyCreatorEvolutionVisualStage(_player);
            }
            // True when the preview was cleared, or when visuals exist or the race is Midgar or
            // Humans.
            return _characterCreatorPreviewRaceHash == 0 || HasValidVisuals();
        }

        public bool CommitCharacterCreatorRace(string prefabName)
        {
            EnsureRefs();
            // Returns false without a player or name and writes nothing.
            if (_player == null || string.IsNullOrWhiteSpace(prefabName)) return false;
            if (_player.m_customData == null) _player.m_customData = new Dictionary<string, string>();
            if (prefabName == "LNE_Troll")
            {
                // Unset Troll previews are saved as 0, while an unset Tauren preview keeps the
                // value already stored.
                LNE_TrollAppearance.Save(_player, _previewTrollVariant ?? 0, false);
                LNE_TrollAppearance.Save(_player, _previewTrollFemaleVariant ?? 0, true);
                LNE_TrollAccessories.Save(_player, _previewTrollAccessories ?? 0, false);
                LNE_TrollPaint.Save(_player, _previewTrollPaint ?? 0, false);
                LNE_TrollAccessories.Save(_player, _previewTrollFemaleAccessories ?? 0, true);
                LNE_TrollPaint.Save(_player, _previewTrollFemalePaint ?? 0, true);
            }
            if (prefabName == "LNE_Tauren") LNE_TaurenAppearance.Save(_player, _previewTaurenAccessories ?? LNE_TaurenAppearance.Stored(_player));
            // Body variants are saved only when the body preview was made for this same race.
            if (_previewBodyRace == prefabName)
            {
                LNE_RaceBodyAppearance.Save(_player, prefabName, false, _previewBodyMale);
                LNE_RaceBodyAppearance.Save(_player, prefabName, true, _previewBodyFemale);
            }
            LNE_CreatorLineages.RememberCreation(_player, prefabName);
            int raceHash = prefabName.GetStableHashCode();
            // LNE_CurrentRaceHash and LNE_CurrentRacePrefab are what GetRaceHashFromPlayer reads
            // as its custom-data fallback.
            _player.m_customData["LNE_LOCKED_RACE_PREFAB"] = prefabName;
            _player.m_customData["LNE_LOCKED_RACE_VERSION"] = "1";
            _player.m_customData["LNE_CurrentRacePrefab"] = prefabName;
            _player.m_customData["LNE_CurrentRaceHash"] = raceHash.ToString();
            return true;
        }

        private void AttachRaceVisual(int raceHash)
        {
            if (ObjectDB.instance == null ||
                _vis == null ||
                raceHash == 0)
            {
                return;
            }

            if (raceHash == MidgarRaceHash || raceHash == HumansRaceHash)
            {
                return;
            }

            GameObject raceItem = ObjectDB.instance.GetItemPrefab(raceHash);

            if (raceItem == null)
            {
                return;
            }

            // Custom races borrow their parent's model when that model prefab exists.
            string activeRaceId = LNE_CreatorLineages.ModelSource(raceItem.name);
            // The parent's hash is used only when ModelSource names a different prefab that exists
            // in ObjectDB; otherwise the race's own hash is used.
            int modelHash = activeRaceId != raceItem.name &&
                            ObjectDB.instance.GetItemPrefab(activeRaceId) != null
                ? activeRaceId.GetStableHashCode()
                : raceHash;
            // Falling back to the own model also resets the id, so bone positions use this race.
            // For example, a missing parent prefab gives raceHash and the item name.
            if (modelHash == raceHash) activeRaceId = raceItem.name;

            List<GameObject> visuals = _vis.AttachArmor(modelHash, -1, 0);

            if (visuals == null || visuals.Count == 0)
            {
                return;
            }


            foreach (GameObject obj in visuals)
            {
                if (obj == null)
                {
                    continue;
                }

                // This prefix is how ClearCurrentVisuals finds leftovers that are no longer
                // tracked in _currentVisuals.
                obj.name = "LNE_RaceVisual_" + raceItem.name;

                _currentVisuals.Add(obj);
                RebindSkinnedMeshes(obj);
                // Bone positions are attached only when the appearance source of the model race is
                // in LNE_RaceBonePositions.Races.
                if (LNE_RaceBonePositions.Races.Contains(LNE_CreatorLineages.AppearanceSource(activeRaceId))) LNE_RaceBonePositions.AttachTo(obj, _vis.m_bodyModel, activeRaceId);
            }
        }

        /// <summary>
        /// Points every skinned renderer under root, inactive ones included, at the body model's
        /// root bone and bone array so it deforms with the player skeleton. This works only if the
        /// mesh was skinned against the same bone order. It also forces rendering on and enables
        /// offscreen updates, so the bounds follow the animated bones.
        /// </summary>
        private void RebindSkinnedMeshes(GameObject root)
        {
            if (root == null || _vis == null || _vis.m_bodyModel == null)
            {
                return;
            }

            SkinnedMeshRenderer[] renderers =
                root.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                renderer.rootBone = _vis.m_bodyModel.rootBone;
                renderer.bones = _vis.m_bodyModel.bones;
                renderer.updateWhenOffscreen = true;
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
            }
        }

        private bool HasValidVisuals()
        {
            // Iterates backwards so RemoveAt does not skip entries; destroyed Unity objects
            // compare equal to null and are pruned here.
            for (int i = _currentVisuals.Count - 1; i >= 0; i--)
            {
                if (_currentVisuals[i] == null)
                {
                    _currentVisuals.RemoveAt(i);
                }
            }

            return _currentVisuals.Count > 0 ||
                   _currentRaceHash == MidgarRaceHash ||
                   _currentRaceHash == HumansRaceHash;
        }

        /// <summary>
        /// Destroys the tracked visuals, then any object under the body model's parent, including
        /// inactive ones, whose name starts with LNE_RaceVisual_. This catches copies that are no
        /// longer in the list.
        /// </summary>
        private void ClearCurrentVisuals()
        {
            foreach (GameObject obj in _currentVisuals)
            {
                if (obj != null)
                {
                    Destroy(obj);
                }
            }

            _currentVisuals.Clear();

            if (_vis != null &&
                _vis.m_bodyModel != null &&
                _vis.m_bodyModel.transform.parent != null)
            {
                Transform parent = _vis.m_bodyModel.transform.parent;
                List<GameObject> staleVisuals = new List<GameObject>();

                foreach (Transform child in parent.GetComponentsInChildren<Transform>(true))
                {
                    if (child == null)
                    {
                        continue;
                    }

                    if (child.name.StartsWith("LNE_RaceVisual_"))
                    {
                        staleVisuals.Add(child.gameObject);
                    }
                }

                foreach (GameObject staleVisual in staleVisuals)
                {
                    if (staleVisual != null)
                    {
                        Destroy(staleVisual);
                    }
                }
            }
        }

        private int GetActiveRaceHash()
        {
            EnsureRefs();

            // Order of sources: creator preview, then the player if one exists (its answer is
            // final even when 0), then preview-only lookups.
            if (_characterCreatorPreviewRaceHash != 0)
            {
                return _characterCreatorPreviewRaceHash;
            }

            if (_player != null)
            {
                int playerHash = GetRaceHashFromPlayer(_player);

                return playerHash;
            }

            // The local player's race and the item hashes shown are consulted only for a
            // VisEquipment with no Player, Character or ZNetView above it.
            if (IsLikelyPreviewVisEquipment())
            {
                int localHash = GetRaceHashFromPlayer(Player.m_localPlayer);

                if (localHash != 0)
                {
                    return localHash;
                }

                int visHash = GetRaceHashFromVisEquipment();

                if (visHash != 0)
                {
                    return visHash;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns 0 for null, dead or destroying players; otherwise the first source that yields a
        /// value wins.
        /// </summary>
        private static int GetRaceHashFromPlayer(Player player)
        {
            if (player == null)
            {
                return 0;
            }

            if (IsPlayerDeadOrDestroying(player))
            {
                return 0;
            }

            // Priority 1: the race stored in the ZDO wins over every other source.
            if (player.m_nview != null)
            {
                var currentView = player.m_nview;
                if (currentView != null && currentView.IsValid())
                {
                    var zdo = currentView.GetZDO();
                    if (zdo != null)
                    {
                        // The sentinel tells a missing key apart from a stored value. A stored
                        // blank prefab returns 0, meaning no race, and stops every later lookup.
                        string zdoPrefab = zdo.GetString(ZdoRacePrefabHash, "__LNE_RACE_KEY_MISSING__");
                        if (!string.Equals(zdoPrefab, "__LNE_RACE_KEY_MISSING__", StringComparison.Ordinal)) return string.IsNullOrWhiteSpace(zdoPrefab) ? 0 : zdoPrefab.GetStableHashCode();

                        // int.MinValue marks a missing int key; any other stored value, 0
                        // included, is returned as is.
                        int zdoHash = zdo.GetInt(ZdoRaceHash, int.MinValue);
                        if (zdoHash != int.MinValue) return zdoHash;
                    }
                }
            }

            // Priority 2: the racial equipment component.
            if (player.TryGetComponent(out LNE_RacialEquipment equipment) &&
                equipment.CurrentRaceItem != null &&
                equipment.CurrentRaceItem.m_dropPrefab != null)
            {
                return equipment.CurrentRaceItem.m_dropPrefab.name.GetStableHashCode();
            }

            // Priority 3: m_customData fallback with the
            // LNE_CurrentRaceHash / LNE_CurrentRacePrefab strings.
            if (player.m_customData != null)
            {
                // A missing, unparsable or zero hash falls through to the prefab-name key.
                if (player.m_customData.TryGetValue("LNE_CurrentRaceHash", out string raceHashString) &&
                    int.TryParse(raceHashString, out int raceHash) &&
                    raceHash != 0)
                {
                    return raceHash;
                }

                if (player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string prefabName) &&
                    !string.IsNullOrWhiteSpace(prefabName))
                {
                    return prefabName.GetStableHashCode();
                }
            }

            // Priority 4: equipped racial item scan. Returns only if the
            // racial is currently equipped.
            Inventory inventory = player.GetInventory();

            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null || item.m_dropPrefab == null)
                    {
                        continue;
                    }

                    if (!LNE_RacialItems.IsRacial(item))
                    {
                        continue;
                    }

                    // Either the item's own equipped flag or the player's check counts as
                    // equipped; the first such racial item in inventory order wins.
                    if (item.m_equipped || player.IsItemEquiped(item))
                    {
                        return item.m_dropPrefab.name.GetStableHashCode();
                    }
                }
            }

            return 0;
        }

        private int GetRaceHashFromVisEquipment()
        {
            if (_vis == null)
            {
                return 0;
            }

            // Slots are checked in this fixed order, and the first nonzero racial hash is
            // returned.
            int[] possibleHashes =
            {
                _vis.m_currentUtilityItemHash,

                _vis.m_currentChestItemHash,
                _vis.m_currentLegItemHash,
                _vis.m_currentHelmetItemHash,
                _vis.m_currentShoulderItemHash,

                _vis.m_currentRightItemHash,
                _vis.m_currentLeftItemHash,

                _vis.m_currentRightBackItemHash,
                _vis.m_currentLeftBackItemHash
            };

            foreach (int hash in possibleHashes)
            {
                if (hash == 0)
                {
                    continue;
                }

                if (IsRacialHash(hash))
                {
                    return hash;
                }
            }

            return 0;
        }

        /// <summary>
        /// Compares against the stable hash of each non-blank racial prefab name, computed again on
        /// every call.
        /// </summary>
        private static bool IsRacialHash(int hash)
        {
            foreach (string prefab in LNE_RacialItems.RacialPrefabs)
            {
                if (string.IsNullOrWhiteSpace(prefab))
                {
                    continue;
                }

                if (prefab.GetStableHashCode() == hash)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when no Player, Character or ZNetView exists on the VisEquipment or above it,
        /// as on a menu or creator preview model.
        /// </summary>
        private bool IsLikelyPreviewVisEquipment()
        {
            if (_vis == null)
            {
                return false;
            }

            if (_vis.GetComponentInParent<Player>() != null)
            {
                return false;
            }

            if (_vis.GetComponentInParent<Character>() != null)
            {
                return false;
            }

            if (_vis.GetComponentInParent<ZNetView>() != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each reference is resolved only while null, first on this object and then on its
        /// parents; a destroyed reference compares equal to null and is looked up again.
        /// </summary>
        private void EnsureRefs()
        {
            if (_player == null)
            {
                _player = GetComponent<Player>();

                if (_player == null)
                {
                    _player = GetComponentInParent<Player>();
                }
            }

            if (_vis == null)
            {
                _vis = GetComponent<VisEquipment>();

                if (_vis == null)
                {
                    _vis = GetComponentInParent<VisEquipment>();
                }
            }
        }

        /// <summary>
        /// True when there is no VisEquipment, or when its owning player is dead or its network
        /// view is no longer valid.
        /// </summary>
        internal static bool ShouldSkipVisualRefresh(VisEquipment vis)
        {
            if (vis == null)
            {
                return true;
            }

            Player player = vis.GetComponentInParent<Player>();

            return player != null && IsPlayerDeadOrDestroying(player);
        }

        /// <summary>
        /// Null gives false. A player counts as dead or destroying when IsDead is true, or when its
        /// network view exists but is no longer valid.
        /// </summary>
        internal static bool IsPlayerDeadOrDestroying(Player player)
        {
            if (player == null)
            {
                return false;
            }

            if (player.IsDead())
            {
                return true;
            }

            var nview = player.m_nview;
            return nview != null && !nview.IsValid();
        }
    }
}
