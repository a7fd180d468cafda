/*
 * Gives each player a uniform scale chosen from their racial item and keeps it in step across
 * peers through the player's ZDO. On the local player, postfixes run on equipping or unequipping a
 * racial item, on spawning, and on a dwarf's model change. Each computes the scale, writes it
 * under the ZDO key and applies it at once. Every player, local or remote, reads that key from a
 * Player.Update postfix at most once every 0.2 seconds and applies it; that step also sets
 * collision size and rebuilds equipment visuals when the scale differs. On death or destroy, the
 * local player's scale and collision are set back to their defaults, and the per-player sync timer
 * is dropped.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo.Systems
{
    /// <summary>
    /// Sistema centralizado de escala por raza: enanos, élficas, orcos y demás razas.
    ///
    ///   - OWNER: Postfix en EquipItem/UnequipItem/OnSpawned/SetModel calcula la escala
    ///     y la escribe en su propio ZDO (ZdoScaleHash).
    ///   - TODOS los peers: un Postfix en Player.Update lee el ZDO cada
    ///     ScaleSyncInterval segundos y aplica la escala.
    ///
    ///   zdo.Set(ZdoScaleHash, scale);   // escritura del owner → auto-sync
    ///   zdo.GetFloat(ZdoScaleHash, 1f)  // lectura en cualquier cliente
    /// </summary>
    public static class ObleToHandler
    {
        // ── Constantes de raza ──
        private const string DwarfRacePrefab    = "LNE_Enano";
        /// <summary>
        /// Race names are compared only after the LNE_CreatorLineages mapping in
        /// ComputeScaleFromRaceName; several races share one scale constant or reuse another
        /// race's.
        /// </summary>
        private const string OrcVilPrefab       = "LNE_Orcovil";
        private const string OrcVerdePrefab     = "LNE_Orcoverde";
        private const string OrcVerdeV2Prefab   = "LNE_Orctraditional";
        private const string OrcUrukaiPrefab    = "LNE_OrcoUrukai";
        private const string MuspelheimPrefab   = "LNE_Muspelheim";
        private const string JotunPrefab        = "LNE_Jotun";
        private const string NiflbornPrefab     = "LNE_Niflborn";
        private const string HighElf1       = "LNE_potionelf";
        private const string TallElf1       = "LNE_potionelfodelbosqueoscuro";
        private const string TallElf5       = "LNE_potionelfdark";
        private const string DraeneiPrefab = "LNE_Draenei";
        private const string TieflingPrefab = "LNE_Tiefling";
        private const string MirmidonPrefab = "LNE_Mirmidon";
        private const string TrollPrefab = "LNE_Troll";
        private const string NoMuertoPrefab = "LNE_Nomuerto";
        private const string GoblinPrefab   = "LNE_Goblin";
        private const string TaurenPrefab       = "LNE_Tauren";
        private const string NagaPrefab         = "LNE_Naga";
        private const string GoblinHumanoidPrefab = "LNE_GoblinHumanoid";
        private const string MinotauroPrefab    = "LNE_Minotaur";
        private const string DraugPrefab    = "LNE_Draugr";
        private const string DvergrPrefab   = "LNE_Dvergr";
        private const string UlfbjornPrefab = "LNE_Ulfbjorn";

        /// <summary>
        /// Uniform factors applied to all three axes; DwarfScale and GoblinScale equal
        /// DefaultScale, so those races stay at normal size.
        /// </summary>
        private const float DefaultScale       = 1.00f;
        private const float DwarfScale         = 1.00f;
        private const float DwarfFemaleScale   = 0.80f;
        private const float HighElfScale       = 1.02f;
        private const float TallElfScale       = 1.04f;
        private const float OrcScale           = 1.07f;
        private const float OrcVerdeScale      = 1.03f;
        private const float DraeneiScale       = 1.07f;
        private const float TieflingScale      = 1.07f;
        private const float MirmidonScale      = 1.07f;
        private const float TrollScale         = 1.09f;
        private const float NoMuertoScale      = 1.01f;
        private const float TaurenScale        = 1.30f;
        private const float GoblinScale        = 1.00f;
        private const float GoblinHumanoidScale = 0.75f;
        private const float MuspelheimScale    = 1.37f;
        private const float JotunScale         = 1.50f;
        private const float KrigenScale        = 1.44f;
        private const float NiflbornScale      = 1.37f;
        private const float DraugScale         = 1.02f;
        private const float DvergrScale        = 0.80f;
        /// <summary>
        /// Seconds between ZDO reads for each player in the Update postfix.
        /// </summary>
        private const float ScaleSyncInterval  = 0.2f;

        // ── ZDO scale key ──
        private static readonly int ZdoScaleHash = "LNE_RaceScaleAbs".GetStableHashCode();

        // ── ZDO race prefab key ──
        private static readonly int ZdoCurrentRaceHash = "LNE_CurrentRacePrefab".GetStableHashCode();
        /// <summary>
        /// Next allowed ZDO read time per player, keyed by the Player object; the OnDestroy prefix
        /// removes entries so destroyed players do not stay in the map.
        /// </summary>
        private static readonly Dictionary<Player, float> NextScaleSyncTimes = new Dictionary<Player, float>();

        // ═══════════════════════════════════
        // Equipment tracking
        // ═══════════════════════════════════

        /// <summary>
        /// Recalculates scale from current equipment and writes it to the ZDO.
        /// Called when the race mask changes on this player.
        /// </summary>
        public static void RecalculateAndWriteScaleExternal(Player player)
        {
            // Same owner-only rules as RecalculateAndWriteScale: it does nothing for a remote
            // player.
            RecalculateAndWriteScale(player);
        }

        /// <summary>
        /// Returns the stable race scale for a racial prefab or lineage name.
        /// Other systems must use this API instead of repeating per-race constants.
        /// </summary>
        public static float GetScaleForRacePrefab(string raceName)
        {
            // Uses the male branch, so "LNE_Enano" gives 1.00 here rather than the female 0.80.
            return ComputeScaleFromRaceName(raceName);
        }

        private static void RecalculateAndWriteScale(Player player)
        {
            // Only the local player with a valid network view writes; other peers learn the value
            // from the ZDO in the Update postfix.
            if (player == null) return;
            if (player.m_nview == null || !player.m_nview.IsValid()) return;
            if (Player.m_localPlayer != player) return;

            float scale = ComputeScaleFromPlayer(player);
            ZDO zdo = player.m_nview.GetZDO();
            if (zdo == null) return;

            // The scale is applied right after the write, so the owner does not wait for its own
            // next periodic read.
            zdo.Set(ZdoScaleHash, scale);
            ApplyScale(player, scale);
        }

        /// <summary>
        /// Reads the scale from the ZDO and applies it to the player.
        /// Used by the Player.Update patch on ALL peers.
        /// </summary>
        private static void ApplyScaleFromZdo(Player player)
        {
            if (player == null) return;
            if (player.m_nview == null || !player.m_nview.IsValid()) return;

            ZDO zdo = player.m_nview.GetZDO();
            if (zdo == null) return;

            // A ZDO without the key gives 1, so players never scaled by this system stay at normal
            // size.
            float scale = zdo.GetFloat(ZdoScaleHash, 1f);
            ApplyScale(player, scale);
        }

        private static void ApplyScale(Player player, float scale)
        {
            Vector3 scaleVec = new Vector3(scale, scale, scale);

            // Keep the collision size aligned with the visual scale.
            LNE_RaceCollisionSize.Apply(player, scale);

            // Collision was applied above even for an unchanged scale; returning here keeps the
            // 0.2-second sync from rebuilding equipment visuals every time.
            if (player.transform.localScale == scaleVec) return;

            // With a valid view the scale goes through ZNetView.SetLocalScale; otherwise the
            // transform is set directly.
            if (player.m_nview != null && player.m_nview.IsValid())
                player.m_nview.SetLocalScale(scaleVec);
            else
                player.transform.localScale = scaleVec;

            ForceEquipmentVisualRefresh(player);
        }

        private static void ForceEquipmentVisualRefresh(Player player)
        {
            if (player == null || player.m_visEquipment == null) return;

            // Reset the visible item hashes so VisEquipment rebuilds every
            // visible item over the new scale.
            VisEquipment visEquipment = player.m_visEquipment;
            visEquipment.m_currentUtilityItemHash = 0;
            visEquipment.m_currentChestItemHash = 0;
            visEquipment.m_currentLegItemHash = 0;
            visEquipment.m_currentHelmetItemHash = 0;
            visEquipment.m_currentShoulderItemHash = 0;
            visEquipment.m_currentRightItemHash = 0;
            visEquipment.m_currentLeftItemHash = 0;
            visEquipment.m_currentRightBackItemHash = 0;
            visEquipment.m_currentLeftBackItemHash = 0;
            visEquipment.m_currentHairItemHash = -1;
            visEquipment.m_currentBeardItemHash = -1;
            visEquipment.UpdateVisuals();

            if (player.TryGetComponent(out LNE_RaceVisualController visualController))
                visualController.Refresh();
        }

        private static void ResetTemporaryScaleForRespawn(Player player, string reason)
        {
            if (player == null) return;
            if (player != Player.m_localPlayer) return;
            // Collision is restored even when the scale is already 1, and only for the local
            // player.
            LNE_RaceCollisionSize.Restore(player);
            if (player.transform.localScale == Vector3.one) return;

            LNE_Logger.Debug("[LNE RaceScale DIAG] Reset temporary player scale for respawn | reason=" + reason + " | oldScale=" + player.transform.localScale.ToString("F2"));
            // The transform is set directly, not through the network view, so the ZDO scale value
            // is left as it is.
            player.transform.localScale = Vector3.one;
        }

        private static float ComputeScaleFromPlayer(Player player)
        {
            if (player == null) return DefaultScale;

            // Primary path: live component state.
            if (player.TryGetComponent(out LNE_RacialEquipment racialEquipment))
            {
                // Every path passes IsFemaleModel, so a female dwarf gets 0.80 whichever source
                // names the race.
                ItemDrop.ItemData raceItem = racialEquipment.CurrentRaceItem;
                if (raceItem != null && raceItem.m_dropPrefab != null)
                    return ComputeScaleFromRaceName(raceItem.m_dropPrefab.name, IsFemaleModel(player));
            }

            // Fallback: race prefab stored in the ZDO.
            if (player.m_nview != null && player.m_nview.IsValid())
            {
                ZDO zdo = player.m_nview.GetZDO();
                if (zdo != null)
                {
                    string racePrefab = zdo.GetString(ZdoCurrentRaceHash, "");
                    if (!string.IsNullOrWhiteSpace(racePrefab))
                        return ComputeScaleFromRaceName(racePrefab, IsFemaleModel(player));
                }
            }

            // Last resort: equipped racial item in the inventory.
            return ComputeScaleFromInventory(player);
        }

        /// <summary>
        /// The first equipped racial item in inventory order decides; with none, the scale is 1.00.
        /// </summary>
        private static float ComputeScaleFromInventory(Player player)
        {
            Inventory inv = player.GetInventory();
            if (inv == null) return DefaultScale;
            foreach (var item in inv.GetAllItems())
            {
                if (item == null) continue;
                if (!item.m_equipped) continue;
                if (item.m_dropPrefab == null) continue;
                if (!LNE_RacialItems.IsRacial(item)) continue;
                return ComputeScaleFromRaceName(item.m_dropPrefab.name, IsFemaleModel(player));
            }
            return DefaultScale;
        }

        private static bool IsFemaleModel(Player player)
        {
            var ve = player != null ? player.m_visEquipment : null;
            // Model index 1 counts as female; a VisEquipment without a network view counts as
            // male.
            return ve != null && ve.m_nview != null && ve.GetModelIndex() == 1;
        }

        private static bool IsDwarfRace(Player player)
        {
            if (player == null || !player.TryGetComponent(out LNE_RacialEquipment racialEquipment)) return false;
            // Uses the same name mapping as ComputeScaleFromRaceName, but checks only the live
            // racial item, with no ZDO or inventory fallback.
            string prefabName = racialEquipment.CurrentRaceItem?.m_dropPrefab != null ? racialEquipment.CurrentRaceItem.m_dropPrefab.name : null;
            if (string.IsNullOrEmpty(prefabName)) return false;
            prefabName = LNE_CreatorLineages.AppearanceSource(prefabName);
            if (LNE_CreatorLineages.SizeSources.TryGetValue(prefabName, out string sizeSource)) prefabName = sizeSource;
            return prefabName == DwarfRacePrefab;
        }

        private static float ComputeScaleFromRaceName(string race, bool female = false)
        {
            if (string.IsNullOrWhiteSpace(race)) return DefaultScale;
            // The name is first mapped through AppearanceSource and then replaced by its
            // SizeSources entry when one exists, so a lineage takes the size of the name it maps
            // to.
            race = LNE_CreatorLineages.AppearanceSource(race);
            if (LNE_CreatorLineages.SizeSources.TryGetValue(race, out string sizeSource)) race = sizeSource;

            // Order matters because exact names are tested before group checks. "LNE_Orcoverde"
            // returns 1.03 at the earlier check even though IsOrcRace also lists it, while
            // "LNE_Orctraditional" reaches IsOrcRace and gets 1.07.
            if (race == DwarfRacePrefab) return female ? DwarfFemaleScale : DwarfScale;
            if (race == JotunPrefab) return JotunScale;
            if (race == "LNE_Krigen") return KrigenScale;
            if (race == MuspelheimPrefab) return MuspelheimScale;
            if (race == NiflbornPrefab) return NiflbornScale;
            if (race == TrollPrefab) return TrollScale;
            if (race == OrcVerdePrefab) return OrcVerdeScale;
            if (IsOrcRace(race)) return OrcScale;
            if (race == DraeneiPrefab) return DraeneiScale;
            if (race == TieflingPrefab) return TieflingScale;
            // Naga shares Mirmidon's 1.07.
            if (race == MirmidonPrefab || race == NagaPrefab) return MirmidonScale;
            if (IsTallElfRace(race)) return TallElfScale;
            if (IsHighElfRace(race)) return HighElfScale;
            if (race == NoMuertoPrefab) return NoMuertoScale;
            if (race == GoblinHumanoidPrefab) return GoblinHumanoidScale;
            if (race == GoblinPrefab || race == "LNE_FulingRace") return GoblinScale;
            if (race == TaurenPrefab || race == MinotauroPrefab) return TaurenScale;
            if (race == DraugPrefab) return DraugScale;
            // LNE_Ulfbjorn reuses DraeneiScale, 1.07.
            if (race == UlfbjornPrefab) return DraeneiScale;
            if (race == DvergrPrefab) return DvergrScale;
            // Any unmatched name, including an empty one, gives 1.00.
            return DefaultScale;
        }

        private static bool IsOrcRace(string race)
        {
            return race == OrcVilPrefab || race == OrcVerdeV2Prefab || race == OrcVerdePrefab || race == OrcUrukaiPrefab;
        }

        private static bool IsGiantRace(string race)
        {
            return race == MuspelheimPrefab || race == JotunPrefab || race == NiflbornPrefab;
        }

        private static bool IsHighElfRace(string race)
        {
            return race == HighElf1;
        }

        private static bool IsTallElfRace(string race)
        {
            return race == TallElf1 || race == TallElf5;
        }

        // ═══════════════════════════════════
        // Patches
        // ═══════════════════════════════════

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class EquipPatch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Only racial items on a Player trigger a recalculation; RecalculateAndWriteScale
                // then ignores anyone but the local player.
                if (!(__instance is Player player)) return;
                if (item == null) return;
                if (!LNE_RacialItems.IsRacial(item)) return;
                ObleToHandler.RecalculateAndWriteScale(player);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class UnequipPatch
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!(__instance is Player player)) return;
                if (item == null) return;
                // After unequipping, the fallbacks in ComputeScaleFromPlayer decide, down to 1.00
                // when no race source is left.
                if (!LNE_RacialItems.IsRacial(item)) return;
                ObleToHandler.RecalculateAndWriteScale(player);
            }
        }

        // ── OWNER directo al spawnar ──
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerOnSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                // Only the local player computes on spawn; remote players get their scale from the
                // ZDO.
                if (__instance != Player.m_localPlayer) return;
                ObleToHandler.RecalculateAndWriteScale(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CharacterOnDeathScaleCleanupPatch
        {
            private static void Prefix(Character __instance)
            {
                // Runs before OnDeath; a non-player character becomes null here and is ignored.
                // The local player goes back to scale 1 and default collision, and
                // PlayerUpdatePatch skips dead players, so the ZDO value is not reapplied while
                // dead.
                ObleToHandler.ResetTemporaryScaleForRespawn(__instance as Player, "Character.OnDeath");
            }
        }

        // ── Cleanup: limpiar el temporizador de sync al destruir el Player ──
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerOnDestroyScaleCleanupPatch
        {
            private static void Prefix(Player __instance)
            {
                // Drops the sync timer so the map does not keep destroyed players, then resets the
                // local player's scale.
                if (__instance != null) NextScaleSyncTimes.Remove(__instance);
                ObleToHandler.ResetTemporaryScaleForRespawn(__instance, "Player.OnDestroy");
            }
        }

        // ── Todos los peers: aplicar periódicamente la escala leída del ZDO ──
        [HarmonyPatch(typeof(Player), "Update")]
        private static class PlayerUpdatePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                // Dead players are skipped so the reset from the death prefix holds.
                if (__instance.IsDead()) return;

                float now = Time.time;
                // A player without an entry syncs at once, and afterwards at most once per
                // ScaleSyncInterval; for example, a read at 10.0 s blocks further reads until 10.2
                // s.
                if (NextScaleSyncTimes.TryGetValue(__instance, out float nextSync) && now < nextSync) return;

                NextScaleSyncTimes[__instance] = now + ScaleSyncInterval;
                ObleToHandler.ApplyScaleFromZdo(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class LNE_PlayerScaleSupport
        {
            /// <summary>
            /// The Player prefab is found among ZNetScene's named prefabs by the stable hash of its
            /// name.
            /// </summary>
            private static readonly int PlayerHash = "Player".GetStableHashCode();

            /// <summary>
            /// Priority.Last runs this postfix after the other Awake postfixes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ZNetScene __instance)
            {
                if (__instance == null) return;
                if (__instance.m_namedPrefabs.TryGetValue(PlayerHash, out GameObject playerPrefab))
                {
                    ZNetView playerView = playerPrefab.GetComponent<ZNetView>();
                    if (playerView != null)
                    {
                        // Enables ZNetView's initial-scale sync on the Player prefab, so every
                        // instance spawned from it has the flag set.
                        playerView.m_syncInitialScale = true;
                    }
                }
            }
        }

        // ── El owner puede cambiar de modelo (sexo), lo que altera la escala del enano. ──
        [HarmonyPatch(typeof(VisEquipment), "SetModel")]
        private static class SetModelScalePatch
        {
            private static void Postfix(VisEquipment __instance)
            {
                Player local = Player.m_localPlayer;
                // Only the local player's own VisEquipment counts, and not while loading; only
                // dwarves recalculate here, since theirs is the scale that depends on the model
                // index.
                if (local == null || local.m_visEquipment != __instance || local.m_isLoading) return;
                if (!IsDwarfRace(local)) return;
                // Exceptions are logged as warnings and not rethrown into SetModel.
                try { ObleToHandler.RecalculateAndWriteScale(local); }
                catch (System.Exception ex) { UnityEngine.Debug.LogWarning($"[LNE RaceScale] SetModel: {ex.Message}"); }
            }
        }
    }
}
