/*
 * Adds passive perks for players of the goblin-style races: coin rewards for kills, extra coins
 * when opening treasure chests, a one-try pickpocket on living creatures, and a radar that points
 * to nearby valuables. Harmony patches supply the events. Character.Damage records the last goblin
 * hitter and OnDeath turns that into a raider reward. InventoryGui.Show triggers the chest bonus,
 * while Player.Interact and GetHoverText drive pickpocketing. A pickpocket request goes by RPC to
 * the creature's owner, which decides the outcome and sends a result RPC back to the thief's
 * owner, where the loot is granted. A per-player MonoBehaviour registers those result RPCs,
 * publishes the local player's tier and sneak values to their ZDO for remote owners, scans for
 * treasure and draws the HUD, while static token caches are rebuilt from config only when the raw
 * setting changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ObleTo.Systems;

namespace ObleTo
{
    [HarmonyPatch]
    internal static class LNE_GoblinFortunePassive
    {
        /// <summary>
        /// Selects only which top-left message GrantCoins shows; coins are added or dropped the
        /// same way for every reason.
        /// </summary>
        private enum CoinAwardReason
        {
            Raider = 0,
            NimbleFingers = 1,
            Pickpocket = 2
        }

        /// <summary>
        /// Sent as an int through the result RPC and cast back on the receiving side, so the
        /// numeric values must match on both ends; any value HandlePickpocketResult does not list
        /// falls into its generic "cannot pickpocket" message.
        /// </summary>
        private enum PickpocketResult
        {
            Failed = 0,
            Success = 1,
            AlreadyAttempted = 2,
            InvalidTarget = 3,
            Alerted = 4
        }

        /// <summary>
        /// Parallel to VentureBossKeys by index: GetGoblinBossTier walks BossSuffixes from index 1
        /// and reads VentureBossKeys at the same index. The empty entry at index 0 is never used,
        /// and the second array must be at least as long as this one.
        /// </summary>
        private static readonly string[] BossSuffixes = { "", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "DeepNorth" };
        private static readonly string[] VentureBossKeys =
        {
            "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader",
            "defeated_frozenking_p3"
        };
        /// <summary>
        /// ZDO key that marks a creature as already pickpocketed, so the single-attempt flag lives
        /// on the networked object rather than in one client's memory.
        /// </summary>
        private static readonly int PickpocketAttemptedHash = StringExtensionMethods.GetStableHashCode("LNE_GoblinPickpocketAttempted");
        private const string GoblinRacePrefab = "LNE_Goblin";
        private const string AwardCoinsRpc = "LNE_Goblin_AwardCoins";
        private const string PickpocketRequestRpc = "LNE_Goblin_PickpocketRequest";
        private const string PickpocketResultRpc = "LNE_Goblin_PickpocketResult";
        private const string PickpocketIconFileName = "LNE_GoblinPickpocketIcon.png";
        private const string GoldCompassIconFileName = "LNE_GoblinGoldCompassIcon.png";
        private const string QuickHandsClaimsKey = "LNE_GoblinQuickHandsClaims";
        /// <summary>
        /// Size of the reusable physics buffer; a scan that overlaps more colliders than this only
        /// evaluates the first 160 returned.
        /// </summary>
        private const int NearbyColliderCapacity = 160;

        /// <summary>
        /// Reused by every treasure scan so no array is allocated per scan; TryFindNearestTreasure
        /// reads only the first count entries that OverlapSphereNonAlloc filled.
        /// </summary>
        private static readonly Collider[] NearbyColliders = new Collider[NearbyColliderCapacity];
        /// <summary>
        /// Holds instance IDs already considered in the current scan, so an item or chest with
        /// several colliders is measured once; cleared at the start of each scan.
        /// </summary>
        private static readonly HashSet<int> ScanSeenObjects = new HashSet<int>();
        /// <summary>
        /// Damaged creature mapped to its latest goblin attacker and hit time. The Damage prefix
        /// writes it, TryAwardRaiderCoins consumes the entry on death, and PruneExpiredKillCredits
        /// drops old or destroyed entries.
        /// </summary>
        private static readonly Dictionary<Character, KillCredit> LastGoblinHits = new Dictionary<Character, KillCredit>();
        private static readonly HashSet<string> ValuableTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> TreasureContainerTokens = new List<string>();
        private static readonly List<string> PickpocketExcludedCreatureTokens = new List<string>();
        /// <summary>
        /// Fallback record of pickpocketed creatures, keyed by Unity instance ID, used only when a
        /// creature has no valid ZDO; it lasts only as long as this process.
        /// </summary>
        private static readonly HashSet<int> LocalPickpocketAttempts = new HashSet<int>();
        /// <summary>
        /// The raw config strings last parsed; each refresh helper compares the current setting to
        /// these and rebuilds its token collection only when the text differs.
        /// </summary>
        private static string _cachedValuableConfig = "";
        private static string _cachedContainerConfig = "";
        private static string _cachedPickpocketExcludedConfig = "";
        /// <summary>
        /// ZDO keys on the player object where the owning client publishes its boss tier and sneak
        /// factor, so a creature owner on another machine can compute that thief's chances.
        /// </summary>
        private static readonly int PickpocketTierHash = StringExtensionMethods.GetStableHashCode("LNE_GoblinPickpocketTier");
        private static readonly int PickpocketSneakHash = StringExtensionMethods.GetStableHashCode("LNE_GoblinPickpocketSneak");
        /// <summary>
        /// Makes the buffer-saturation debug message log once per session instead of on every full
        /// scan.
        /// </summary>
        private static bool _reportedSaturatedScan;
        /// <summary>
        /// Game time (Time.time) before which PruneExpiredKillCredits returns at once, limiting the
        /// sweep to one pass per minute.
        /// </summary>
        private static float _nextKillCreditCleanupTime;

        private sealed class KillCredit
        {
            internal Player Attacker;
            internal float Time;
        }

        /// <summary>
        /// Sweeps LastGoblinHits at most every 60 seconds, keeping entries for max(60, twice the
        /// credit window) so nothing still inside the award window is removed. With the default
        /// 15-second window, retention is 60 s; with a 90-second window it is 180 s. The credit
        /// window is clamped to 1..120 here just as in TryAwardRaiderCoins.
        /// </summary>
        private static void PruneExpiredKillCredits()
        {
            if (Time.time < _nextKillCreditCleanupTime) return;
            _nextKillCreditCleanupTime = Time.time + 60f;

            if (LastGoblinHits.Count == 0) return;
            float killCreditSeconds = Mathf.Clamp(LNE_RaceServerConfig.GoblinRaiderKillCreditSeconds?.Value ?? 15f, 1f, 120f);
            float minimumRetention = Mathf.Max(60f, killCreditSeconds * 2f);
            float oldestRetainedTime = Time.time - minimumRetention;
            List<Character> expired = null;
            foreach (KeyValuePair<Character, KillCredit> pair in LastGoblinHits)
            {
                // pair.Key != null uses Unity's overloaded equality, so creatures whose objects
                // were destroyed without dying through OnDeath are also collected for removal,
                // along with null credits.
                if (pair.Key != null && pair.Value != null && pair.Value.Time >= oldestRetainedTime) continue;
                if (expired == null) expired = new List<Character>();
                expired.Add(pair.Key);
            }

            // Keys are gathered first and removed afterwards because removing from a Dictionary
            // while enumerating it throws.
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++)
                LastGoblinHits.Remove(expired[i]);
        }

        /// <summary>
        /// Runs on the creature's owner via the request RPC, or locally when the creature has no
        /// valid network view. Checks run in this order: feature enabled and authority, thief
        /// exists and is a goblin, target eligible, range, not already attempted, not alerted. The
        /// attempt is marked only after all of them pass, so rejected requests do not use up the
        /// creature's chance.
        /// </summary>
        private static void HandlePickpocketRequest(Character target, long playerId)
        {
            bool enabled = LNE_RaceServerConfig.GoblinPickpocketEnabled?.Value ?? true;
            if (!enabled || target == null || !IsAuthoritative(target)) return;

            Player thief = null;
            // A lookup that throws is treated the same as an unknown player; with no thief,
            // SendPickpocketResult returns without sending anything.
            try { thief = Player.GetPlayer(playerId); }
            catch { }
            if (thief == null || !IsGoblin(thief) || !LooksLikePickpocketTarget(target))
            {
                SendPickpocketResult(thief, PickpocketResult.InvalidTarget);
                return;
            }

            float range = Mathf.Clamp(LNE_RaceServerConfig.GoblinPickpocketRange?.Value ?? 2.5f, 1f, 6f);
            // Allows 0.75 beyond the configured range, more than the 0.5 margin TryBeginPickpocket
            // checks, so a request that passed on the thief's client still passes here after small
            // movement in transit.
            if (Vector3.Distance(thief.transform.position, target.transform.position) > range + 0.75f)
            {
                SendPickpocketResult(thief, PickpocketResult.InvalidTarget);
                return;
            }

            if (HasPickpocketAttempt(target))
            {
                SendPickpocketResult(thief, PickpocketResult.AlreadyAttempted);
                return;
            }

            bool requireUnalerted = LNE_RaceServerConfig.GoblinPickpocketRequireUnalerted?.Value ?? true;
            if (requireUnalerted && IsAlerted(target))
            {
                SendPickpocketResult(thief, PickpocketResult.Alerted);
                return;
            }

            // Any attempt, even a failed one, uses up the creature's single pickpocket chance.
            MarkPickpocketAttempt(target);
            float chance = GetGoblinPickpocketChance(thief);
            // Succeeds only when the roll is below the chance, so a chance of 0 never succeeds;
            // with chance 0.47, rolls of 0.47 and above fail. A failure alerts the creature at the
            // thief and reports Failed.
            if (UnityEngine.Random.value >= chance)
            {
                AlertPickpocketVictim(target, thief);
                SendPickpocketResult(thief, PickpocketResult.Failed);
                LNE_Logger.Debug($"[LNE Goblin] Pickpocket failed against {PrefabName(target.gameObject)} | chance={chance:0.###}.");
                return;
            }

            string prefab;
            int amount;
            // With no stealable drop, the thief still gets coins from the fallback range, which
            // defaults to 1..3 through RollInclusive.
            if (!TrySelectStolenLoot(target, out prefab, out amount))
            {
                prefab = "Coins";
                amount = RollInclusive(
                    LNE_RaceServerConfig.GoblinPickpocketFallbackCoinMin?.Value ?? 1,
                    LNE_RaceServerConfig.GoblinPickpocketFallbackCoinMax?.Value ?? 3);
            }

            // Amount is forced to at least 1, so a fallback range configured as 0..0 still
            // delivers one coin.
            SendPickpocketResult(thief, PickpocketResult.Success, prefab, Mathf.Max(1, amount));
            LNE_Logger.Debug($"[LNE Goblin] Pickpocket succeeded against {PrefabName(target.gameObject)}: {amount}x {prefab} | chance={chance:0.###}.");
        }

        /// <summary>
        /// Sends the result to the thief's owning client through its network view. The result is
        /// handled directly only when that view is missing or invalid and the thief is the local
        /// player. Send errors are logged and otherwise ignored.
        /// </summary>
        private static void SendPickpocketResult(Player thief, PickpocketResult result, string prefab = "", int amount = 0)
        {
            if (thief == null) return;
            try
            {
                // Targets the thief's owner, so the result is handled only on the client that
                // controls that player and owns its inventory.
                if (thief.m_nview != null && thief.m_nview.IsValid())
                    thief.m_nview.InvokeRPC(thief.GetOwner(), PickpocketResultRpc, (int)result, prefab ?? "", amount);
                else if (thief == Player.m_localPlayer)
                    HandlePickpocketResult(thief, result, prefab, amount);
            }
            catch (Exception ex)
            {
                LNE_Logger.Debug("[LNE Goblin] Pickpocket result delivery failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only on the local player's own client. A Success grants coins or an item and raises
        /// Sneak by 0.30 only if the grant worked, while Failed raises Sneak by 0.10 alongside the
        /// caught message. The other results only show a message.
        /// </summary>
        private static void HandlePickpocketResult(Player player, PickpocketResult result, string prefab, int amount)
        {
            if (player == null || player != Player.m_localPlayer) return;

            switch (result)
            {
                case PickpocketResult.Success:
                    // A stolen "Coins" prefab goes through GrantCoins with the Pickpocket reason
                    // so it shows the coin wording; any other prefab is looked up and granted as
                    // an item.
                    bool stolen = string.Equals(PrefabName(prefab), "Coins", StringComparison.OrdinalIgnoreCase)
                        ? GrantCoins(player, Mathf.Max(1, amount), CoinAwardReason.Pickpocket)
                        : GrantStolenItem(player, prefab, Mathf.Max(1, amount));
                    if (stolen)
                    {
                        try { player.RaiseSkill(Skills.SkillType.Sneak, 0.30f); } catch { }
                    }
                    break;
                case PickpocketResult.Failed:
                    player.Message(MessageHud.MessageType.Center, IsSpanish()
                        ? "¡Te descubrieron! La criatura se vuelve hostil."
                        : LNE_Localization.English("You were caught! The creature turns hostile."));
                    try { player.RaiseSkill(Skills.SkillType.Sneak, 0.10f); } catch { }
                    break;
                case PickpocketResult.AlreadyAttempted:
                    player.Message(MessageHud.MessageType.Center, IsSpanish()
                        ? "Ya intentaron robarle a esta criatura."
                        : LNE_Localization.English("Someone already tried to pickpocket this creature."));
                    break;
                case PickpocketResult.Alerted:
                    player.Message(MessageHud.MessageType.Center, IsSpanish()
                        ? "La criatura ya está alerta."
                        : LNE_Localization.English("The creature is already alert."));
                    break;
                default:
                    player.Message(MessageHud.MessageType.Center, IsSpanish()
                        ? "No puedes robarle a este objetivo."
                        : LNE_Localization.English("You cannot pickpocket this target."));
                    break;
            }
        }

        /// <summary>
        /// Picks one drop at random, weighted by its drop chance, among entries that pass
        /// IsSafeStolenItem; each weight is at least 0.01. Example: A at 1.0, B at 0.5 and a trophy
        /// (skipped) give a total of 1.5. A roll of 1.2 becomes 0.2 after A and -0.3 after B, so B
        /// is chosen. Returns false when nothing qualifies, letting the caller fall back to coins.
        /// </summary>
        private static bool TrySelectStolenLoot(Character target, out string prefab, out int amount)
        {
            prefab = "";
            amount = 0;

            CharacterDrop dropTable = target != null ? target.GetComponent<CharacterDrop>() : null;
            if (dropTable?.m_drops == null || dropTable.m_drops.Count == 0) return false;

            var safeDrops = new List<CharacterDrop.Drop>();
            float totalChance = 0f;
            for (int i = 0; i < dropTable.m_drops.Count; i++)
            {
                CharacterDrop.Drop drop = dropTable.m_drops[i];
                if (drop == null || drop.m_prefab == null || !IsSafeStolenItem(drop.m_prefab))
                    continue;

                float chance = Mathf.Max(0.01f, drop.m_chance);
                safeDrops.Add(drop);
                totalChance += chance;
            }

            if (safeDrops.Count == 0 || totalChance <= 0f) return false;

            float roll = UnityEngine.Random.Range(0f, totalChance);
            // Starts from the last safe drop so a float remainder left slightly above zero after
            // the loop still selects something.
            CharacterDrop.Drop selected = safeDrops[safeDrops.Count - 1];
            for (int i = 0; i < safeDrops.Count; i++)
            {
                CharacterDrop.Drop drop = safeDrops[i];
                roll -= Mathf.Max(0.01f, drop.m_chance);
                if (roll <= 0f)
                {
                    selected = drop;
                    break;
                }
            }

            int minimum = Mathf.Max(1, selected.m_amountMin);
            int maximum = Mathf.Max(minimum, selected.m_amountMax);
            // Level scaling multiplies both bounds before rolling: min 1 and max 2 at level 3
            // become 3..6, and the steal cap is applied afterwards.
            if (selected.m_levelMultiplier && target != null)
            {
                int level = Mathf.Max(1, target.GetLevel());
                minimum *= level;
                maximum *= level;
            }

            // The cap is applied after the roll, so with the default of 1 a single item is taken
            // whatever the drop table allows; the setting is clamped to 1..100.
            int stealCap = Mathf.Clamp(
                LNE_RaceServerConfig.GoblinPickpocketMaximumItemAmount?.Value ?? 1, 1, 100);
            prefab = PrefabName(selected.m_prefab);
            amount = Mathf.Min(RollInclusive(minimum, maximum), stealCap);
            return !string.IsNullOrWhiteSpace(prefab) && amount > 0;
        }

        /// <summary>
        /// Only prefabs with an ItemDrop and shared item data qualify; quest items and trophies are
        /// rejected, and the switch lets through only the listed stackable types, so weapons,
        /// armour, tools and every other type return false.
        /// </summary>
        private static bool IsSafeStolenItem(GameObject prefab)
        {
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = itemDrop?.m_itemData?.m_shared;
            if (shared == null || shared.m_questItem || shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                return false;

            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Misc:
                case ItemDrop.ItemData.ItemType.Fish:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resolves the prefab by name from ObjectDB first and ZNetScene second, then tries the
        /// inventory. If adding fails it drops the stack in front of the player instead, and shows
        /// the stolen message only after one of the two succeeds.
        /// </summary>
        private static bool GrantStolenItem(Player player, string prefabName, int amount)
        {
            if (player == null || string.IsNullOrWhiteSpace(prefabName) || amount <= 0) return false;

            GameObject itemPrefab = null;
            try
            {
                itemPrefab = ObjectDB.instance?.GetItemPrefab(PrefabName(prefabName));
                if (itemPrefab == null) itemPrefab = ZNetScene.instance?.GetPrefab(PrefabName(prefabName));
            }
            catch { }

            ItemDrop itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            Inventory inventory = player.GetInventory();
            if (itemPrefab == null || itemDrop == null || inventory == null) return false;

            bool added = false;
            try { added = inventory.AddItem(itemPrefab, amount); }
            catch { }

            if (!added)
            {
                try
                {
                    ItemDrop.ItemData itemData = itemDrop.m_itemData.Clone();
                    itemData.m_dropPrefab = itemPrefab;
                    itemData.m_stack = amount;
                    // The dropped stack spawns one unit ahead of and one unit above the player's
                    // position.
                    ItemDrop.DropItem(itemData, amount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                    added = true;
                }
                catch { }
            }

            if (!added) return false;

            // Uses the item's shared name (often a localization key) and localizes it when a
            // Localization instance exists, falling back to the prefab name when there is no
            // shared name.
            string displayName = itemDrop.m_itemData?.m_shared?.m_name ?? PrefabName(itemPrefab);
            try { displayName = Localization.instance?.Localize(displayName) ?? displayName; }
            catch { }
            player.Message(MessageHud.MessageType.TopLeft, IsSpanish()
                ? $"Manos rápidas: robaste {amount}x {displayName}"
                : LNE_Localization.Format($"Quick Hands: stole {amount}x {displayName}"), 0, null);
            return true;
        }

        /// <summary>
        /// Alerts the creature's AI and, when it is a MonsterAI, points it at the thief; any
        /// exception is swallowed so a failed pickpocket still returns its result.
        /// </summary>
        private static void AlertPickpocketVictim(Character target, Player thief)
        {
            try
            {
                BaseAI ai = target?.GetBaseAI();
                ai?.Alert();
                if (ai is MonsterAI monsterAi && thief != null) monsterAi.SetTarget(thief);
            }
            catch { }
        }

        /// <summary>
        /// A valid target is a living non-player that is not a boss, not tamed, not in the Players
        /// faction, has a non-empty drop table and no excluded token in its normalized prefab name.
        /// If the boss, tame or faction checks throw, that alone does not reject the target. Tokens
        /// match as substrings, so "TrainingDummy(Clone)" normalizes to "trainingdummy" and matches
        /// the default token.
        /// </summary>
        private static bool LooksLikePickpocketTarget(Character target)
        {
            if (target == null || target is Player || target.IsDead()) return false;

            try
            {
                if (target.IsBoss() || target.IsTamed() || target.GetFaction() == Character.Faction.Players)
                    return false;
            }
            catch { }

            CharacterDrop dropTable = target.GetComponent<CharacterDrop>();
            if (dropTable?.m_drops == null || dropTable.m_drops.Count == 0) return false;

            RefreshPickpocketExcludedTokens();
            string prefab = NormalizeToken(PrefabName(target.gameObject));
            for (int i = 0; i < PickpocketExcludedCreatureTokens.Count; i++)
            {
                if (prefab.Contains(PickpocketExcludedCreatureTokens[i])) return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the exclusion list only when the raw setting changes, using the built-in
        /// default list when the config entry is missing. An empty configured value equals the
        /// initial cached "" and leaves the list empty, which is also what parsing it would give.
        /// </summary>
        private static void RefreshPickpocketExcludedTokens()
        {
            string raw = LNE_RaceServerConfig.GoblinPickpocketExcludedCreatureTokens?.Value
                ?? "TrainingDummy, TestDummy, TargetDummy, Haldor, Hildir, BogWitch";
            if (string.Equals(raw, _cachedPickpocketExcludedConfig, StringComparison.Ordinal)) return;
            _cachedPickpocketExcludedConfig = raw;
            PickpocketExcludedCreatureTokens.Clear();
            AddNormalizedTokens(raw, null, PickpocketExcludedCreatureTokens);
        }

        /// <summary>
        /// Reads the ZDO flag when the creature has a valid ZDO and otherwise checks the local
        /// instance-ID set; when a ZDO exists, the local set is not consulted.
        /// </summary>
        private static bool HasPickpocketAttempt(Character target)
        {
            if (target == null) return false;
            try
            {
                if (target.m_nview != null && target.m_nview.IsValid())
                {
                    ZDO zdo = target.m_nview.GetZDO();
                    if (zdo != null) return zdo.GetBool(PickpocketAttemptedHash, false);
                }
            }
            catch { }
            return LocalPickpocketAttempts.Contains(target.GetInstanceID());
        }

        /// <summary>
        /// Mirrors HasPickpocketAttempt: writes the flag to the ZDO when possible and records the
        /// instance ID locally only when no ZDO is reachable, so reads and writes use the same
        /// store.
        /// </summary>
        private static void MarkPickpocketAttempt(Character target)
        {
            if (target == null) return;
            try
            {
                if (target.m_nview != null && target.m_nview.IsValid())
                {
                    ZDO zdo = target.m_nview.GetZDO();
                    if (zdo != null)
                    {
                        zdo.Set(PickpocketAttemptedHash, true);
                        return;
                    }
                }
            }
            catch { }
            LocalPickpocketAttempts.Add(target.GetInstanceID());
        }

        /// <summary>
        /// Returns false when the creature has no AI or the query throws, so such targets are never
        /// treated as alerted.
        /// </summary>
        private static bool IsAlerted(Character target)
        {
            try { return target?.GetBaseAI()?.IsAlerted() == true; }
            catch { return false; }
        }

        /// <summary>
        /// Called after every character death. The credit entry is removed before any check, so
        /// each death consumes its credit at most once even when no coins are given. A reward then
        /// needs the feature on, a goblin attacker, authority over the corpse, an eligible victim,
        /// a hit within the window, a successful chance roll and a positive amount.
        /// </summary>
        private static void TryAwardRaiderCoins(Character dead)
        {
            if (dead == null) return;
            if (!LastGoblinHits.TryGetValue(dead, out KillCredit credit)) return;
            LastGoblinHits.Remove(dead);

            bool enabled = LNE_RaceServerConfig.GoblinRaiderEnabled?.Value ?? true;
            if (!enabled || credit?.Attacker == null || !IsGoblin(credit.Attacker) || !IsAuthoritative(dead)
                || !IsEligibleRaiderVictim(dead))
                return;

            float killCreditSeconds = Mathf.Clamp(LNE_RaceServerConfig.GoblinRaiderKillCreditSeconds?.Value ?? 15f, 1f, 120f);
            // The window is counted from the latest goblin hit in Time.time: with 15 seconds, a
            // hit at 100 and a death at 114 pass this check, while a death at 116 does not.
            if (Time.time - credit.Time > killCreditSeconds) return;

            // GetPickpocketTier reads a remote attacker's tier from the value their client
            // published to their ZDO, and computes it directly when the attacker is the local
            // player.
            float chance = GetGoblinRaiderCoinChanceForTier(GetPickpocketTier(credit.Attacker));
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;

            int amount = RollRaiderCoinAmount(dead);
            if (amount <= 0) return;

            SendCoinAward(credit.Attacker, amount);
            LNE_Logger.Debug($"[LNE Goblin] Raider awarded {amount} Coins for {PrefabName(dead.gameObject)}.");
        }

        /// <summary>
        /// Excludes players, bosses and tamed creatures, plus prefab names containing the three
        /// built-in dummy tokens; this list is fixed and separate from the configurable pickpocket
        /// exclusions.
        /// </summary>
        private static bool IsEligibleRaiderVictim(Character character)
        {
            if (character == null || character is Player) return false;
            try { if (character.IsBoss() || character.IsTamed()) return false; }
            catch { }

            string prefab = NormalizeToken(PrefabName(character.gameObject));
            return !prefab.Contains("trainingdummy") && !prefab.Contains("testdummy") && !prefab.Contains("targetdummy");
        }

        /// <summary>
        /// Chooses one of three coin ranges. Any starred creature (level above 1) or one with max
        /// health at or above the elite threshold uses the elite range. A creature with max health
        /// above zero and at or below the small threshold uses the small range, and every other
        /// creature the normal range. With defaults, a level-1 creature with 30 health rolls 1..3,
        /// one with 200 health rolls 2..6, and a level-2 creature with 30 health rolls 5..12. If
        /// GetMaxHealth throws, health stays 0 and the normal range applies.
        /// </summary>
        private static int RollRaiderCoinAmount(Character character)
        {
            float maxHealth = 0f;
            int level = 1;
            try { maxHealth = character.GetMaxHealth(); } catch { }
            try { level = character.GetLevel(); } catch { }

            float smallHealth = Mathf.Max(1f, LNE_RaceServerConfig.GoblinRaiderSmallMaxHealth?.Value ?? 40f);
            // The elite threshold is raised to at least the small one, so the configured bands
            // cannot cross.
            float eliteHealth = Mathf.Max(smallHealth, LNE_RaceServerConfig.GoblinRaiderEliteMinHealth?.Value ?? 500f);

            if (level > 1 || maxHealth >= eliteHealth)
            {
                return RollInclusive(
                    LNE_RaceServerConfig.GoblinRaiderEliteCoinMin?.Value ?? 5,
                    LNE_RaceServerConfig.GoblinRaiderEliteCoinMax?.Value ?? 12);
            }

            if (maxHealth > 0f && maxHealth <= smallHealth)
            {
                return RollInclusive(
                    LNE_RaceServerConfig.GoblinRaiderSmallCoinMin?.Value ?? 1,
                    LNE_RaceServerConfig.GoblinRaiderSmallCoinMax?.Value ?? 3);
            }

            return RollInclusive(
                LNE_RaceServerConfig.GoblinRaiderNormalCoinMin?.Value ?? 2,
                LNE_RaceServerConfig.GoblinRaiderNormalCoinMax?.Value ?? 6);
        }

        /// <summary>
        /// Clamps the minimum to zero or more and the maximum to at least the minimum, then adds 1
        /// because Unity's integer Random.Range excludes its upper bound. Example: (1, 3) yields 1,
        /// 2 or 3, and (5, 2) becomes (5, 5) and returns 5.
        /// </summary>
        private static int RollInclusive(int configuredMinimum, int configuredMaximum)
        {
            int minimum = Mathf.Max(0, configuredMinimum);
            int maximum = Mathf.Max(minimum, configuredMaximum);
            return maximum <= minimum ? minimum : UnityEngine.Random.Range(minimum, maximum + 1);
        }

        /// <summary>
        /// Grants at once when the killer is the local player; otherwise it invokes the award RPC
        /// on the killer's network view, whose handler in GoblinFortuneController grants only on
        /// that player's own client and only while they are still a goblin.
        /// </summary>
        private static void SendCoinAward(Player attacker, int amount)
        {
            if (attacker == null || amount <= 0) return;
            try
            {
                if (attacker == Player.m_localPlayer)
                {
                    GrantCoins(attacker, amount, CoinAwardReason.Raider);
                    return;
                }

                if (attacker.m_nview != null && attacker.m_nview.IsValid())
                    attacker.m_nview.InvokeRPC(AwardCoinsRpc, amount);
            }
            catch (Exception ex)
            {
                LNE_Logger.Debug("[LNE Goblin] Failed to send Raider reward: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after a container's inventory window opens. It sums the coins inside a treasure
        /// container and gives the local goblin a bonus of stack × rate, at most once per container
        /// per player. Example: 37 coins × 0.12 = 4.44 gives 4 coins, plus a fifth with a 44%
        /// chance, then the configured maximum (default 20) applies.
        /// </summary>
        private static void TryAwardQuickHands(Container container)
        {
            bool enabled = LNE_RaceServerConfig.GoblinQuickHandsEnabled?.Value ?? true;
            if (!enabled || container == null) return;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !IsGoblin(player) || !IsTreasureContainer(container))
                return;

            Inventory inventory = null;
            try { inventory = container.GetInventory(); }
            catch { }
            if (inventory == null) return;

            int coinStack = 0;
            try
            {
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (IsCoin(item)) coinStack += Mathf.Max(0, item.m_stack);
                }
            }
            catch { return; }

            if (coinStack <= 0) return;

            string claimToken = BuildContainerClaimToken(container);
            if (string.IsNullOrWhiteSpace(claimToken) || HasQuickHandsClaim(player, claimToken)) return;

            // Record the claim before rolling so a revisited container
            // does not grant the bonus again.
            StoreQuickHandsClaim(player, claimToken);

            float bonus = GetGoblinNimbleFingersBonus(player);
            float rawBonus = coinStack * bonus;
            int bonusAmount = Mathf.FloorToInt(rawBonus);
            float fractionalBonus = rawBonus - bonusAmount;
            if (fractionalBonus > 0f && UnityEngine.Random.value < fractionalBonus)
                bonusAmount++;

            int maximumBonus = Mathf.Max(0, LNE_RaceServerConfig.GoblinQuickHandsMaximumBonus?.Value ?? 20);
            // A configured maximum of 0 or less turns the cap off rather than blocking the bonus.
            if (maximumBonus > 0) bonusAmount = Mathf.Min(bonusAmount, maximumBonus);
            if (bonusAmount <= 0) return;

            GrantCoins(player, bonusAmount, CoinAwardReason.NimbleFingers);
            LNE_Logger.Debug($"[LNE Goblin] Nimble Fingers awarded {bonusAmount} Coins from a stack of {coinStack}.");
        }

        /// <summary>
        /// Resolves the Coins prefab from ObjectDB or ZNetScene and adds the amount to the
        /// inventory, dropping the stack in front of the player when adding fails. It returns true
        /// only when the coins were placed one way or the other, and callers rely on that to decide
        /// skill gains.
        /// </summary>
        private static bool GrantCoins(Player player, int amount, CoinAwardReason reason)
        {
            if (player == null || amount <= 0) return false;

            GameObject coinsPrefab = null;
            try
            {
                coinsPrefab = ObjectDB.instance?.GetItemPrefab("Coins");
                if (coinsPrefab == null) coinsPrefab = ZNetScene.instance?.GetPrefab("Coins");
            }
            catch { }

            ItemDrop coinItem = coinsPrefab != null ? coinsPrefab.GetComponent<ItemDrop>() : null;
            Inventory playerInventory = player.GetInventory();
            if (coinsPrefab == null || coinItem == null || playerInventory == null)
            {
                LNE_Logger.Debug("[LNE Goblin] Coins prefab or player inventory was unavailable.");
                return false;
            }

            bool awarded = false;
            try { awarded = playerInventory.AddItem(coinsPrefab, amount); }
            catch { }

            // Preserve the currency when the player's inventory is full by
            // dropping it at their feet instead of marking an undelivered reward.
            if (!awarded)
            {
                try
                {
                    ItemDrop.ItemData itemData = coinItem.m_itemData.Clone();
                    itemData.m_dropPrefab = coinsPrefab;
                    itemData.m_stack = amount;
                    ItemDrop.DropItem(
                        itemData,
                        amount,
                        player.transform.position + player.transform.forward + Vector3.up,
                        Quaternion.identity);
                    awarded = true;
                }
                catch { }
            }

            if (!awarded) return false;

            // Each reason has its own text; the raider text uses "Fuling" instead of "Goblin" when
            // IsGoblin with onlyFuling confirms that race.
            string base64PassiveMessage;
            if (reason == CoinAwardReason.NimbleFingers)
            {
                base64PassiveMessage = IsSpanish()
                    ? $"Dedos ágiles: +{amount} monedas"
                    : LNE_Localization.Format($"Nimble Fingers: +{amount} Coins");
            }
            else if (reason == CoinAwardReason.Pickpocket)
            {
                base64PassiveMessage = IsSpanish()
                    ? $"Manos rápidas: robaste {amount} monedas"
                    : LNE_Localization.Format($"Quick Hands: stole {amount} Coins");
            }
            else
            {
                // Passing true limits the race match to the Fuling race prefab, so the other
                // fortune races get the Goblin wording.
                bool fuling = IsGoblin(player, true);
                base64PassiveMessage = IsSpanish()
                    ? $"Saqueador {(fuling ? "Fuling" : "Goblin")}: +{amount} monedas"
                    : (fuling
                        ? LNE_Localization.Format($"Fuling Raider: +{amount} Coins")
                        : LNE_Localization.Format($"Goblin Raider: +{amount} Coins"));
            }
            player.Message(MessageHud.MessageType.TopLeft, base64PassiveMessage, 0, null);
            return true;
        }

        /// <summary>
        /// Overlaps a sphere of the configured radius (clamped 1..100, default 25) on all layers,
        /// including triggers. It skips the player's own colliders and keeps the nearest valuable
        /// item or treasure container. A valuable ItemDrop in a collider's parents is preferred
        /// over a Container for that collider, and distances are compared squared, which keeps the
        /// same ordering without a square root.
        /// </summary>
        private static bool TryFindNearestTreasure(Player player, out Transform nearest, out int nearestId)
        {
            nearest = null;
            nearestId = 0;
            if (player == null) return false;

            RefreshDetectionTokens();
            float radius = Mathf.Clamp(LNE_RaceServerConfig.GoblinGoldScanRadius?.Value ?? 25f, 1f, 100f);
            int count;
            try
            {
                count = Physics.OverlapSphereNonAlloc(
                    player.transform.position,
                    radius,
                    NearbyColliders,
                    ~0,
                    QueryTriggerInteraction.Collide);
            }
            catch { return false; }

            // A full buffer means some colliders may have been missed; the scan still evaluates
            // what it got, and the message is logged only once.
            if (count >= NearbyColliderCapacity && !_reportedSaturatedScan)
            {
                _reportedSaturatedScan = true;
                LNE_Logger.Debug("[LNE Goblin] Gold Instinct collider buffer reached capacity; nearest available candidates are still evaluated.");
            }

            ScanSeenObjects.Clear();
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider collider = NearbyColliders[i];
                if (collider == null || collider.transform.IsChildOf(player.transform)) continue;

                Transform candidate = null;
                int candidateId = 0;
                ItemDrop item = collider.GetComponentInParent<ItemDrop>();
                if (item != null && IsValuableItem(item.m_itemData, item.gameObject))
                {
                    candidate = item.transform;
                    candidateId = item.gameObject.GetInstanceID();
                }
                else
                {
                    Container container = collider.GetComponentInParent<Container>();
                    if (container != null && IsTreasureContainer(container))
                    {
                        candidate = container.transform;
                        candidateId = container.gameObject.GetInstanceID();
                    }
                }

                // ScanSeenObjects.Add returns false for an ID already measured this scan, so
                // multi-collider objects are skipped after their first collider.
                if (candidate == null || candidateId == 0 || !ScanSeenObjects.Add(candidateId)) continue;
                float distance = (candidate.position - player.transform.position).sqrMagnitude;
                if (distance >= nearestDistance) continue;

                nearestDistance = distance;
                nearest = candidate;
                nearestId = candidateId;
            }
            return nearest != null;
        }

        /// <summary>
        /// Valuable prefab tokens go into a set for exact matches and container tokens into a list
        /// for substring matches; each is rebuilt only when its raw setting differs from the cached
        /// text.
        /// </summary>
        private static void RefreshDetectionTokens()
        {
            string valuables = LNE_RaceServerConfig.GoblinValuablePrefabs?.Value ?? "Coins, Ruby, Amber, AmberPearl, SilverNecklace";
            if (!string.Equals(valuables, _cachedValuableConfig, StringComparison.Ordinal))
            {
                _cachedValuableConfig = valuables;
                ValuableTokens.Clear();
                AddNormalizedTokens(valuables, ValuableTokens, null);
            }

            string containers = LNE_RaceServerConfig.GoblinTreasureContainerTokens?.Value ?? "TreasureChest";
            if (!string.Equals(containers, _cachedContainerConfig, StringComparison.Ordinal))
            {
                _cachedContainerConfig = containers;
                TreasureContainerTokens.Clear();
                AddNormalizedTokens(containers, null, TreasureContainerTokens);
            }
        }

        /// <summary>
        /// Splits on commas, semicolons and line breaks, normalizes each part and skips blanks. It
        /// adds to whichever collection is non-null, and duplicates are kept out of the list by a
        /// Contains check. Example: "Coins; Amber_Pearl" yields "coins" and "amberpearl".
        /// </summary>
        private static void AddNormalizedTokens(string raw, HashSet<string> set, List<string> list)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            string[] parts = raw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string token = NormalizeToken(parts[i]);
                if (string.IsNullOrWhiteSpace(token)) continue;
                set?.Add(token);
                if (list != null && !list.Contains(token)) list.Add(token);
            }
        }

        /// <summary>
        /// Matches either the prefab name (from m_dropPrefab, or the world object when that is
        /// null) or the normalized shared name, so a "$item_coins" name key also matches the
        /// "coins" token.
        /// </summary>
        private static bool IsValuableItem(ItemDrop.ItemData item, GameObject fallbackObject)
        {
            if (item == null) return false;
            string prefab = item.m_dropPrefab != null ? PrefabName(item.m_dropPrefab) : PrefabName(fallbackObject);
            string token = NormalizeToken(prefab);
            string localized = NormalizeToken(item.m_shared?.m_name ?? "");
            return ValuableTokens.Contains(token) || ValuableTokens.Contains(localized);
        }

        /// <summary>
        /// Counts a stack as coins when its drop prefab normalizes to "coins" or its shared name
        /// normalizes to "coins" or "coin"; an item with no drop prefab can still match by name.
        /// </summary>
        private static bool IsCoin(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            string prefab = item.m_dropPrefab != null ? PrefabName(item.m_dropPrefab) : "";
            return string.Equals(NormalizeToken(prefab), "coins", StringComparison.OrdinalIgnoreCase)
                || string.Equals(NormalizeToken(item.m_shared?.m_name ?? ""), "coins", StringComparison.OrdinalIgnoreCase)
                || string.Equals(NormalizeToken(item.m_shared?.m_name ?? ""), "coin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches when any container token appears inside the normalized prefab name or container
        /// name: the default token "treasurechest" matches "TreasureChest_meadows(Clone)", which
        /// normalizes to "treasurechestmeadows".
        /// </summary>
        private static bool IsTreasureContainer(Container container)
        {
            if (container == null) return false;
            RefreshDetectionTokens();
            string prefab = NormalizeToken(PrefabName(container.gameObject));
            string name = NormalizeToken(container.m_name ?? "");
            for (int i = 0; i < TreasureContainerTokens.Count; i++)
            {
                string token = TreasureContainerTokens[i];
                if (prefab.Contains(token) || name.Contains(token)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds an eight-digit hex stable hash of the prefab name and the container's ZDO uid, so
        /// the same chest yields the same token across sessions. Without a ZDO it hashes the
        /// position rounded to tenths of a unit, so a chest at x = 12.34 contributes 123.
        /// </summary>
        private static string BuildContainerClaimToken(Container container)
        {
            if (container == null) return "";

            string source;
            try
            {
                ZDO zdo = container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO() : null;
                if (zdo != null)
                {
                    source = $"{PrefabName(container.gameObject)}:{zdo.m_uid.UserID}:{zdo.m_uid.ID}";
                    return StringExtensionMethods.GetStableHashCode(source).ToString("X8");
                }
            }
            catch { }

            Vector3 p = container.transform.position;
            source = $"{PrefabName(container.gameObject)}:{Mathf.RoundToInt(p.x * 10f)}:{Mathf.RoundToInt(p.y * 10f)}:{Mathf.RoundToInt(p.z * 10f)}";
            return StringExtensionMethods.GetStableHashCode(source).ToString("X8");
        }

        /// <summary>
        /// Claims are stored in the player's custom data as one string shaped like "|A|B|".
        /// Searching with bars on both sides keeps one token from matching inside another.
        /// </summary>
        private static bool HasQuickHandsClaim(Player player, string token)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(token)) return false;
            if (!player.m_customData.TryGetValue(QuickHandsClaimsKey, out string claims) || string.IsNullOrWhiteSpace(claims))
                return false;
            return claims.IndexOf("|" + token + "|", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Appends the token to the claim string, creating "|" when it is empty and adding a
        /// separator if the stored value lacks a trailing bar; the string grows by one entry per
        /// claimed container.
        /// </summary>
        private static void StoreQuickHandsClaim(Player player, string token)
        {
            if (player == null || string.IsNullOrWhiteSpace(token)) return;
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            player.m_customData.TryGetValue(QuickHandsClaimsKey, out string claims);
            if (string.IsNullOrWhiteSpace(claims)) claims = "|";
            if (!claims.EndsWith("|", StringComparison.Ordinal)) claims += "|";
            player.m_customData[QuickHandsClaimsKey] = claims + token + "|";
        }

        // Combines the player's defeated bosses into a reward tier.
        internal static int GetGoblinBossTier(Player player)
        {
            // Sets the mask bit for each tier whose progress flag or key is present and hands the
            // mask to LNE_RaceProgression.TierFromMask; a null player gives 0.
            if (player == null) return 0;
            int mask = 0;
            for (int tier = 1; tier < BossSuffixes.Length; tier++)
            {
                // Tier 1 checks "LNE_Goblin_Eikthyr", tier 2 "LNE_Goblin_Elder", and so on through
                // the suffix array.
                string flag = "LNE_Goblin_" + BossSuffixes[tier];
                // Either the race's own progress flag or the matching VV key counts.
                if (HasGoblinProgressFlag(player, flag) || HasGoblinVentureKey(player, VentureBossKeys[tier]))
                {
                    mask |= LNE_RaceProgression.MaskBit(tier);
                }
            }
            return LNE_RaceProgression.TierFromMask(mask);
        }

        /// <summary>
        /// The Sneak skill factor clamped to 0..1, or 0 for a null player or when the lookup
        /// throws.
        /// </summary>
        private static float LocalSneakFactor(Player player)
        {
            try { return player != null ? Mathf.Clamp01(player.GetSkillFactor(Skills.SkillType.Sneak)) : 0f; }
            catch { return 0f; }
        }

        /// <summary>
        /// Only the owning client of the local player writes here. Each value is written only when
        /// it differs from what the ZDO holds (floats compared with Mathf.Approximately), so an
        /// unchanged tier or sneak factor does not rewrite the ZDO.
        /// </summary>
        private static void PublishPickpocketProgress(Player player)
        {
            if (player != Player.m_localPlayer || player == null || player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
            ZDO zdo = player.m_nview.GetZDO();
            if (zdo == null) return;

            int tier = GetGoblinBossTier(player);
            float sneak = LocalSneakFactor(player);
            if (zdo.GetInt(PickpocketTierHash, -1) != tier) zdo.Set(PickpocketTierHash, tier);
            if (!Mathf.Approximately(zdo.GetFloat(PickpocketSneakHash, -1f), sneak)) zdo.Set(PickpocketSneakHash, sneak);
        }

        /// <summary>
        /// For a remote player it trusts the tier published to their ZDO, clamped to 0..8 and
        /// defaulting to 0 if never published; for the local player it computes the tier from
        /// custom data.
        /// </summary>
        private static int GetPickpocketTier(Player player)
        {
            if (player != null && player != Player.m_localPlayer && player.m_nview != null && player.m_nview.IsValid())
                return Mathf.Clamp(player.m_nview.GetZDO().GetInt(PickpocketTierHash, 0), 0, 8);
            return GetGoblinBossTier(player);
        }

        /// <summary>
        /// Chance = tier base + sneak × sneak bonus, clamped to 0..1, where sneak comes from the
        /// remote player's published value when the thief is not local. Example: base 0.35 and
        /// sneak 0.5 with the default 0.25 bonus give 0.475.
        /// </summary>
        internal static float GetGoblinPickpocketChance(Player player)
        {
            float sneak = LocalSneakFactor(player);
            if (player != null && player != Player.m_localPlayer && player.m_nview != null && player.m_nview.IsValid())
                sneak = Mathf.Clamp01(player.m_nview.GetZDO().GetFloat(PickpocketSneakHash, 0f));

            return Mathf.Clamp01(GetGoblinPickpocketBaseChance(player) +
                                 sneak * Mathf.Clamp01(LNE_RaceServerConfig.GoblinPickpocketSneakBonus?.Value ?? 0.25f));
        }

        internal static float GetGoblinPickpocketBaseChance(Player player)
        {
            return GetGoblinPickpocketBaseChanceForTier(GetPickpocketTier(player));
        }

        /// <summary>
        /// Returns min(base + RewardTier(tier) × perBoss, max(base, maximum)); the cap never drops
        /// below the base, so a low maximum cannot cut the base chance. With defaults and a
        /// RewardTier of 3, 0.35 + 0.12 = 0.47, under the 0.63 cap.
        /// </summary>
        internal static float GetGoblinPickpocketBaseChanceForTier(int tier)
        {
            float baseChance = Mathf.Clamp01(LNE_RaceServerConfig.GoblinPickpocketBaseChance?.Value ?? 0.35f);
            float perBoss = Mathf.Clamp(LNE_RaceServerConfig.GoblinPickpocketBaseChancePerBoss?.Value ?? 0.04f, 0f, 0.05f);
            float maximum = Mathf.Clamp(LNE_RaceServerConfig.GoblinPickpocketMaximumBaseChance?.Value ?? 0.63f, 0f, 1f);
            return Mathf.Min(baseChance + LNE_DeepNorthProgress.RewardTier(tier) * perBoss, Mathf.Max(baseChance, maximum));
        }

        internal static float GetGoblinNimbleFingersBonus(Player player)
        {
            return GetGoblinNimbleFingersBonusForTier(GetGoblinBossTier(player));
        }

        /// <summary>
        /// Same shape as the pickpocket formula, giving the coin fraction Quick Hands adds per
        /// coin: with defaults and a RewardTier of 5, 0.12 + 0.05 = 0.17, under the 0.19 cap.
        /// </summary>
        internal static float GetGoblinNimbleFingersBonusForTier(int tier)
        {
            float baseBonus = Mathf.Clamp(LNE_RaceServerConfig.GoblinQuickHandsCoinBonus?.Value ?? 0.12f, 0f, 2f);
            float perBoss = Mathf.Clamp(LNE_RaceServerConfig.GoblinQuickHandsCoinBonusPerBoss?.Value ?? 0.01f, 0f, 0.1f);
            float maximum = Mathf.Clamp(LNE_RaceServerConfig.GoblinQuickHandsMaximumCoinBonus?.Value ?? 0.19f, 0f, 2f);
            return Mathf.Min(baseBonus + LNE_DeepNorthProgress.RewardTier(tier) * perBoss, Mathf.Max(baseBonus, maximum));
        }

        internal static float GetGoblinRaiderCoinChance(Player player)
        {
            return GetGoblinRaiderCoinChanceForTier(GetGoblinBossTier(player));
        }

        /// <summary>
        /// Same shape again for the raider coin chance: with defaults and a RewardTier of 7, 0.12 +
        /// 0.035 = 0.155, which equals the default cap.
        /// </summary>
        internal static float GetGoblinRaiderCoinChanceForTier(int tier)
        {
            float baseChance = Mathf.Clamp01(LNE_RaceServerConfig.GoblinRaiderCoinChance?.Value ?? 0.12f);
            float perBoss = Mathf.Clamp(LNE_RaceServerConfig.GoblinRaiderCoinChancePerBoss?.Value ?? 0.005f, 0f, 0.05f);
            float maximum = Mathf.Clamp(LNE_RaceServerConfig.GoblinRaiderMaximumCoinChance?.Value ?? 0.155f, 0f, 1f);
            return Mathf.Min(baseChance + LNE_DeepNorthProgress.RewardTier(tier) * perBoss, Mathf.Max(baseChance, maximum));
        }

        /// <summary>
        /// Any non-blank value other than "0" or a case-insensitive "false" counts as set.
        /// </summary>
        private static bool HasGoblinProgressFlag(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            if (!player.m_customData.TryGetValue(key, out string value)) return false;
            return !string.IsNullOrWhiteSpace(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The deep-north key is answered by LNE_DeepNorthProgress.HasPrivateCredit; every other
        /// key is looked up in the comma-separated "VV_PrivateKeys" entry, trimmed and compared
        /// case-insensitively.
        /// </summary>
        private static bool HasGoblinVentureKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string raw) || string.IsNullOrWhiteSpace(raw)) return false;
            foreach (string entry in raw.Split(','))
                if (string.Equals(entry?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Three race prefab names count as fortune races, compared without case and without a
        /// "(Clone)" suffix.
        /// </summary>
        internal static bool IsFortuneRace(string prefab) => SameUnityName(prefab, GoblinRacePrefab) || SameUnityName(prefab, "LNE_FulingRace") || SameUnityName(prefab, "LNE_GoblinHumanoid");

        /// <summary>
        /// Checks three sources in turn: the race prefab in custom data, the equipped race item,
        /// then the race prefab string on the player's ZDO. The first match returns true, and
        /// onlyFuling narrows every check to the Fuling race. Each check is wrapped separately, so
        /// one that throws falls through to the next.
        /// </summary>
        internal static bool IsGoblin(Player player, bool onlyFuling = false)
        {
            if (player == null) return false;

            try
            {
                if (player.m_customData != null &&
                    player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string raceId) &&
                    IsFortuneRace(raceId) && (!onlyFuling || SameUnityName(raceId, "LNE_FulingRace"))) return true;
            }
            catch { }

            try
            {
                LNE_RacialEquipment equipment = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData raceItem = equipment != null ? equipment.CurrentRaceItem : null;
                if (raceItem?.m_dropPrefab != null && IsFortuneRace(raceItem.m_dropPrefab.name) && (!onlyFuling || SameUnityName(raceItem.m_dropPrefab.name, "LNE_FulingRace"))) return true;
            }
            catch { }

            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    string prefab = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (IsFortuneRace(prefab) && (!onlyFuling || SameUnityName(prefab, "LNE_FulingRace"))) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True when the caller may decide for this character: it has no network view, the view is
        /// invalid, or this client owns it; an exception also counts as authority.
        /// </summary>
        private static bool IsAuthoritative(Character character)
        {
            try { return character == null || character.m_nview == null || !character.m_nview.IsValid() || character.m_nview.IsOwner(); }
            catch { return true; }
        }

        private static bool SameUnityName(string value, string expected)
        {
            return string.Equals(PrefabName(value), PrefabName(expected), StringComparison.OrdinalIgnoreCase);
        }

        private static string PrefabName(UnityEngine.Object value)
        {
            return value == null ? "" : PrefabName(value.name);
        }

        /// <summary>
        /// Trims and removes a trailing "(Clone)", so " Chest(Clone) " becomes "Chest"; null or
        /// blank input gives "".
        /// </summary>
        private static string PrefabName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string trimmed = value.Trim();
            if (trimmed.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(0, trimmed.Length - "(Clone)".Length).Trim();
            return trimmed;
        }

        /// <summary>
        /// Lowercases, strips a leading "$item_" (six characters) and removes spaces, underscores
        /// and hyphens: "$item_Silver_Necklace" becomes "silvernecklace".
        /// </summary>
        private static string NormalizeToken(string value)
        {
            string token = PrefabName(value).ToLowerInvariant();
            if (token.StartsWith("$item_", StringComparison.Ordinal)) token = token.Substring(6);
            return token.Replace(" ", "").Replace("_", "").Replace("-", "");
        }

        /// <summary>
        /// Treats any selected language whose name contains "span", in any case, as Spanish; a
        /// missing Localization instance or an exception means English.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                string language = Localization.instance?.GetSelectedLanguage() ?? "";
                return language.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Attached to every Player, but only the instance on the local player acts in Update or
        /// begins pickpockets. It owns the result RPC handlers, the treasure tracking state and the
        /// two HUD widgets.
        /// </summary>
        private sealed class GoblinFortuneController : MonoBehaviour
        {
            private Player _player;
            private float _nextScanTime;
            private float _nextIndicatorTime;
            /// <summary>
            /// Measured in Time.time, while the scan, indicator and race-check times use
            /// Time.unscaledTime; each must be compared against its own clock.
            /// </summary>
            private float _nextPickpocketTime;
            private float _nextRaceCheckTime;
            /// <summary>
            /// Instance ID of the treasure found by the last scan, 0 when none; a change of ID is
            /// what triggers the "glint of gold" message.
            /// </summary>
            private int _lastTreasureId;
            private bool _rpcRegistered;
            private bool _awardCoinsRpcRegistered;
            private bool _pickpocketResultRpcRegistered;
            private bool _cachedGoblinRace;
            private Transform _trackedTreasure;
            private GameObject _pickpocketHudRoot;
            private Image _pickpocketHudIcon;
            private Image _pickpocketCooldownOverlay;
            private Text _pickpocketTimerText;
            private GameObject _goldRadarRoot;
            private Image _goldRadarIcon;
            private RectTransform _goldRadarMarker;
            private Text _goldRadarDistanceText;
            /// <summary>
            /// int.MinValue cannot equal a real value, so the first HUD update always writes the
            /// timer and distance text.
            /// </summary>
            private int _lastHudTimerValue = int.MinValue;
            private int _lastRadarDistance = int.MinValue;

            /// <summary>
            /// Called from the Player.Awake postfix; the network view may not be valid yet, so
            /// Update retries RPC registration until both handlers are in.
            /// </summary>
            internal void Initialize(Player player)
            {
                _player = player;
                TryRegisterRpc();
            }

            private void Awake()
            {
                _player = GetComponent<Player>();
            }

            /// <summary>
            /// Every half second of unscaled time it re-checks the race and, for goblins, publishes
            /// tier and sneak. For non-goblins or the dead it clears tracking and hides the HUD.
            /// Otherwise the HUD updates every frame, and a treasure scan runs on the configured
            /// interval (clamped 0.5..10 s).
            /// </summary>
            private void Update()
            {
                if (_player == null || _player != Player.m_localPlayer) return;
                if (!_rpcRegistered) TryRegisterRpc();
                if (Time.unscaledTime >= _nextRaceCheckTime)
                {
                    _nextRaceCheckTime = Time.unscaledTime + 0.5f;
                    _cachedGoblinRace = IsGoblin(_player);
                    if (_cachedGoblinRace) PublishPickpocketProgress(_player);
                }
                if (!_cachedGoblinRace || _player.IsDead())
                {
                    _trackedTreasure = null;
                    _lastTreasureId = 0;
                    HideHud();
                    return;
                }
                UpdateHud();
                if (Time.unscaledTime < _nextScanTime) return;

                float configuredInterval = LNE_RaceServerConfig.GoblinGoldScanInterval?.Value ?? 2f;
                float interval = Mathf.Clamp(configuredInterval, 0.5f, 10f);
                _nextScanTime = Time.unscaledTime + interval;

                bool enabled = LNE_RaceServerConfig.GoblinGoldInstinctEnabled?.Value ?? true;
                if (!enabled || !_cachedGoblinRace) { _trackedTreasure = null; _lastTreasureId = 0; return; }

                Transform treasure;
                int id;
                if (!TryFindNearestTreasure(_player, out treasure, out id))
                {
                    _trackedTreasure = null;
                    _lastTreasureId = 0;
                    return;
                }

                // Losing all treasure resets the ID to 0, so finding the same chest again later
                // counts as new and can show the message once the cooldown has passed.
                bool newTreasure = id != _lastTreasureId;
                _lastTreasureId = id;
                _trackedTreasure = treasure;

                if (!newTreasure || Time.unscaledTime < _nextIndicatorTime) return;

                float notificationCooldown = Mathf.Clamp(LNE_RaceServerConfig.GoblinGoldMessageCooldown?.Value ?? 8f, 1f, 60f);
                _nextIndicatorTime = Time.unscaledTime + notificationCooldown;
                _player.Message(
                    MessageHud.MessageType.Center,
                    IsSpanish() ? "Percibes el brillo del oro..." : LNE_Localization.English("You sense the glint of gold..."),
                    0,
                    null);
            }

            private void OnDestroy()
            {
                DestroyHud();
            }

            /// <summary>
            /// Each handler has its own flag, so one that registered is not registered again when
            /// the other failed; _rpcRegistered becomes true only once both succeed, which stops
            /// the retries from Update.
            /// </summary>
            private void TryRegisterRpc()
            {
                if (_rpcRegistered || _player == null || _player.m_nview == null || !_player.m_nview.IsValid()) return;
                if (!_awardCoinsRpcRegistered)
                {
                    try
                    {
                        _player.m_nview.Register<int>(AwardCoinsRpc, (long sender, int amount) =>
                        {
                            if (_player == Player.m_localPlayer && IsGoblin(_player))
                                GrantCoins(_player, amount, CoinAwardReason.Raider);
                        });
                        _awardCoinsRpcRegistered = true;
                    }
                    catch (Exception ex) { LNE_Logger.Debug("[LNE Goblin] Coin RPC registration deferred: " + ex.Message); }
                }
                if (!_pickpocketResultRpcRegistered)
                {
                    try
                    {
                        _player.m_nview.Register<int, string, int>(
                            PickpocketResultRpc,
                            (long sender, int result, string prefab, int amount) =>
                            {
                                if (_player == Player.m_localPlayer && IsGoblin(_player))
                                    HandlePickpocketResult(_player, (PickpocketResult)result, prefab, amount);
                            });
                        _pickpocketResultRpcRegistered = true;
                    }
                    catch (Exception ex) { LNE_Logger.Debug("[LNE Goblin] Pickpocket result RPC registration deferred: " + ex.Message); }
                }
                _rpcRegistered = _awardCoinsRpcRegistered && _pickpocketResultRpcRegistered;
            }

            /// <summary>
            /// Returns false to let the normal interaction run when pickpocketing does not apply
            /// (not crouching, not a goblin, invalid target). It returns true whenever the press is
            /// taken as a pickpocket, including while on cooldown, out of range, alerted or when
            /// sending fails. The cooldown starts before the request is sent, and tier and sneak
            /// are published first so the creature owner reads current values.
            /// </summary>
            internal bool TryBeginPickpocket(Character target)
            {
                if (_player == null || _player != Player.m_localPlayer || target == null
                    || !(LNE_RaceServerConfig.GoblinPickpocketEnabled?.Value ?? true)
                    || !IsGoblin(_player) || !_player.IsCrouching()
                    || !LooksLikePickpocketTarget(target))
                    return false;

                // During the cooldown the press is swallowed silently rather than passed to the
                // creature's own interaction.
                if (Time.time < _nextPickpocketTime) return true;

                float range = Mathf.Clamp(LNE_RaceServerConfig.GoblinPickpocketRange?.Value ?? 2.5f, 1f, 6f);
                if (Vector3.Distance(_player.transform.position, target.transform.position) > range + 0.5f)
                {
                    _player.Message(MessageHud.MessageType.Center, IsSpanish()
                        ? "Estás demasiado lejos para robar."
                        : LNE_Localization.English("You are too far away to steal."));
                    return true;
                }

                bool requireUnalerted = LNE_RaceServerConfig.GoblinPickpocketRequireUnalerted?.Value ?? true;
                if (requireUnalerted && IsAlerted(target))
                {
                    _player.Message(MessageHud.MessageType.Center, IsSpanish()
                        ? "La criatura ya está alerta."
                        : LNE_Localization.English("The creature is already alert."));
                    return true;
                }

                float cooldown = Mathf.Clamp(LNE_RaceServerConfig.GoblinPickpocketCooldown?.Value ?? 2f, 0f, 30f);
                _nextPickpocketTime = Time.time + cooldown;
                PublishPickpocketProgress(_player);

                try
                {
                    // Sends the player ID to the creature's owner, where the registered handler
                    // runs HandlePickpocketRequest; a creature with no valid view is handled on
                    // this client.
                    if (target.m_nview != null && target.m_nview.IsValid())
                        target.m_nview.InvokeRPC(target.GetOwner(), PickpocketRequestRpc, _player.GetPlayerID());
                    else
                        HandlePickpocketRequest(target, _player.GetPlayerID());
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE Goblin] Pickpocket request failed: " + ex.Message);
                    _player.Message(MessageHud.MessageType.Center, IsSpanish()
                        ? "No pudiste alcanzar sus bolsillos."
                        : LNE_Localization.English("You could not reach its pockets."));
                }
                return true;
            }

            private void UpdateHud()
            {
                EnsureHud();
                UpdatePickpocketHud();
                UpdateGoldRadarHud();
            }

            /// <summary>
            /// Builds the widgets lazily under Hud.instance; until that exists nothing is created
            /// and the update methods return early.
            /// </summary>
            private void EnsureHud()
            {
                if (Hud.instance == null) return;
                Transform hudContainer = Hud.instance.transform;
                EnsurePickpocketHud(hudContainer);
                EnsureGoldRadarHud(hudContainer);
            }

            /// <summary>
            /// Creates a hidden 52×52 widget anchored bottom-left at (135, 88). From back to front
            /// it holds the icon, a radial cooldown overlay, the countdown text and an "E" badge in
            /// the lower-right corner covering about 43% of the width and 38% of the height.
            /// </summary>
            private void EnsurePickpocketHud(Transform parent)
            {
                if (_pickpocketHudRoot != null) return;

                _pickpocketHudRoot = new GameObject("LNE_GoblinQuickHandsHUD");
                _pickpocketHudRoot.transform.SetParent(parent, false);
                RectTransform root = _pickpocketHudRoot.AddComponent<RectTransform>();
                root.anchorMin = Vector2.zero;
                root.anchorMax = Vector2.zero;
                root.pivot = Vector2.zero;
                root.sizeDelta = new Vector2(52f, 52f);
                root.anchoredPosition = new Vector2(135f, 88f);

                GameObject iconObject = CreateStretchedHudObject(_pickpocketHudRoot.transform, "Icon");
                _pickpocketHudIcon = iconObject.AddComponent<Image>();
                _pickpocketHudIcon.raycastTarget = false;
                _pickpocketHudIcon.preserveAspect = true;
                _pickpocketHudIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(PickpocketIconFileName);
                // Without the embedded sprite the image shows as a translucent green square, so
                // the widget stays visible.
                _pickpocketHudIcon.color = _pickpocketHudIcon.sprite != null ? Color.white : new Color(0.36f, 0.65f, 0.2f, 0.72f);

                GameObject overlay = CreateStretchedHudObject(_pickpocketHudRoot.transform, "CooldownOverlay");
                _pickpocketCooldownOverlay = overlay.AddComponent<Image>();
                _pickpocketCooldownOverlay.raycastTarget = false;
                _pickpocketCooldownOverlay.color = new Color(0f, 0f, 0f, 0.72f);
                // A radial fill from the top that empties counterclockwise; UpdatePickpocketHud
                // sets fillAmount to the fraction of cooldown remaining.
                _pickpocketCooldownOverlay.type = Image.Type.Filled;
                _pickpocketCooldownOverlay.fillMethod = Image.FillMethod.Radial360;
                _pickpocketCooldownOverlay.fillOrigin = (int)Image.Origin360.Top;
                _pickpocketCooldownOverlay.fillClockwise = false;
                _pickpocketCooldownOverlay.fillAmount = 0f;

                GameObject timerObject = CreateStretchedHudObject(_pickpocketHudRoot.transform, "CooldownText");
                _pickpocketTimerText = timerObject.AddComponent<Text>();
                ConfigureHudText(_pickpocketTimerText, 20, TextAnchor.MiddleCenter, Color.white);

                GameObject keyBackground = new GameObject("KeyBadge");
                keyBackground.transform.SetParent(_pickpocketHudRoot.transform, false);
                RectTransform keyRect = keyBackground.AddComponent<RectTransform>();
                keyRect.anchorMin = new Vector2(0.57f, 0f);
                keyRect.anchorMax = new Vector2(1f, 0.38f);
                keyRect.offsetMin = Vector2.zero;
                keyRect.offsetMax = Vector2.zero;
                Image keyImage = keyBackground.AddComponent<Image>();
                keyImage.raycastTarget = false;
                keyImage.color = new Color(0f, 0f, 0f, 0.62f);

                GameObject keyTextObject = CreateStretchedHudObject(keyBackground.transform, "Key");
                Text keyText = keyTextObject.AddComponent<Text>();
                ConfigureHudText(keyText, 13, TextAnchor.MiddleCenter, new Color(1f, 0.82f, 0.30f, 0.92f));
                keyText.text = "E";

                _pickpocketHudRoot.SetActive(false);
            }

            /// <summary>
            /// Creates a hidden 68×68 compass centred at the top of the screen, 105 pixels down. It
            /// holds the compass image, an 8-pixel square turned 45° as a direction marker, and a
            /// distance label stretched just below the widget.
            /// </summary>
            private void EnsureGoldRadarHud(Transform parent)
            {
                if (_goldRadarRoot != null) return;

                _goldRadarRoot = new GameObject("LNE_GoblinGoldRadarHUD");
                _goldRadarRoot.transform.SetParent(parent, false);
                RectTransform root = _goldRadarRoot.AddComponent<RectTransform>();
                root.anchorMin = new Vector2(0.5f, 1f);
                root.anchorMax = new Vector2(0.5f, 1f);
                root.pivot = new Vector2(0.5f, 1f);
                root.sizeDelta = new Vector2(68f, 68f);
                root.anchoredPosition = new Vector2(0f, -105f);

                GameObject iconObject = CreateStretchedHudObject(_goldRadarRoot.transform, "Compass");
                _goldRadarIcon = iconObject.AddComponent<Image>();
                _goldRadarIcon.raycastTarget = false;
                _goldRadarIcon.preserveAspect = true;
                _goldRadarIcon.sprite = LNE_EmbeddedIconLoader.LoadSprite(GoldCompassIconFileName);
                _goldRadarIcon.color = _goldRadarIcon.sprite != null ? Color.white : new Color(0.92f, 0.66f, 0.18f, 0.78f);

                GameObject markerObject = new GameObject("DirectionMarker");
                markerObject.transform.SetParent(_goldRadarRoot.transform, false);
                _goldRadarMarker = markerObject.AddComponent<RectTransform>();
                _goldRadarMarker.anchorMin = new Vector2(0.5f, 0.5f);
                _goldRadarMarker.anchorMax = new Vector2(0.5f, 0.5f);
                _goldRadarMarker.pivot = new Vector2(0.5f, 0.5f);
                _goldRadarMarker.sizeDelta = new Vector2(8f, 8f);
                _goldRadarMarker.localRotation = Quaternion.Euler(0f, 0f, 45f);
                Image marker = markerObject.AddComponent<Image>();
                marker.raycastTarget = false;
                marker.color = new Color(1f, 0.72f, 0.16f, 0.96f);
                Outline markerOutline = markerObject.AddComponent<Outline>();
                markerOutline.effectColor = new Color(0.12f, 0.06f, 0f, 0.92f);
                markerOutline.effectDistance = new Vector2(1f, -1f);

                GameObject distanceObject = new GameObject("Distance");
                distanceObject.transform.SetParent(_goldRadarRoot.transform, false);
                RectTransform distanceRect = distanceObject.AddComponent<RectTransform>();
                distanceRect.anchorMin = new Vector2(-0.15f, -0.36f);
                distanceRect.anchorMax = new Vector2(1.15f, 0.02f);
                distanceRect.offsetMin = Vector2.zero;
                distanceRect.offsetMax = Vector2.zero;
                _goldRadarDistanceText = distanceObject.AddComponent<Text>();
                ConfigureHudText(_goldRadarDistanceText, 13, TextAnchor.MiddleCenter, new Color(1f, 0.78f, 0.28f, 0.96f));

                _goldRadarRoot.SetActive(false);
            }

            /// <summary>
            /// Shown while the player is a goblin and pickpocketing is enabled. Example: with a
            /// 2-second cooldown and 1.3 seconds left the overlay is 0.65 full and the text reads
            /// "2". A cooldown of 0.01 or less shows no overlay, and the text is rewritten only
            /// when the whole-second value changes.
            /// </summary>
            private void UpdatePickpocketHud()
            {
                if (_pickpocketHudRoot == null) return;
                bool visible = _cachedGoblinRace && (LNE_RaceServerConfig.GoblinPickpocketEnabled?.Value ?? true);
                if (_pickpocketHudRoot.activeSelf != visible) _pickpocketHudRoot.SetActive(visible);
                if (!visible) return;

                float cooldownDuration = Mathf.Clamp(LNE_RaceServerConfig.GoblinPickpocketCooldown?.Value ?? 2f, 0f, 30f);
                float remaining = Mathf.Max(0f, _nextPickpocketTime - Time.time);
                _pickpocketCooldownOverlay.fillAmount = cooldownDuration > 0.01f ? Mathf.Clamp01(remaining / cooldownDuration) : 0f;
                int remainingSeconds = remaining > 0.01f ? Mathf.CeilToInt(remaining) : 0;
                if (remainingSeconds != _lastHudTimerValue)
                {
                    _lastHudTimerValue = remainingSeconds;
                    _pickpocketTimerText.text = remainingSeconds > 0 ? remainingSeconds.ToString() : string.Empty;
                }
                if (_pickpocketHudIcon != null)
                {
                    _pickpocketHudIcon.color = remaining > 0.01f ? new Color(0.62f, 0.62f, 0.62f, 0.82f) : Color.white;
                }
            }

            /// <summary>
            /// Shown only while a tracked treasure exists; the Unity null check also hides it once
            /// that object is destroyed. The flattened offset is turned into the player's local
            /// space, so x is right and z is forward, and the marker sits 23 pixels from the centre
            /// in that direction; a chest straight ahead puts it at (0, 23). The marker pulses
            /// between 0.9 and 1.1 scale and the icon alpha between 0.84 and 0.96.
            /// </summary>
            private void UpdateGoldRadarHud()
            {
                if (_goldRadarRoot == null) return;
                bool active = _cachedGoblinRace
                    && (LNE_RaceServerConfig.GoblinGoldInstinctEnabled?.Value ?? true)
                    && _trackedTreasure != null;
                if (_goldRadarRoot.activeSelf != active) _goldRadarRoot.SetActive(active);
                if (!active) return;

                Vector3 relativePosition = _trackedTreasure.position - _player.transform.position;
                relativePosition.y = 0f;
                float distance = relativePosition.magnitude;

                if (relativePosition.sqrMagnitude > 0.001f)
                {
                    Vector3 direction = _player.transform.InverseTransformDirection(relativePosition.normalized);
                    Vector2 radarDirection = new Vector2(direction.x, direction.z);
                    if (radarDirection.sqrMagnitude > 0.001f)
                        _goldRadarMarker.anchoredPosition = radarDirection.normalized * 23f;
                }

                float pulse = 1f + Mathf.Sin(Time.unscaledTime * 5f) * 0.10f;
                _goldRadarMarker.localScale = new Vector3(pulse, pulse, 1f);
                if (_goldRadarIcon != null)
                {
                    float alpha = 0.90f + Mathf.Sin(Time.unscaledTime * 3.5f) * 0.06f;
                    _goldRadarIcon.color = new Color(1f, 1f, 1f, alpha);
                }

                // Distance is horizontal only and rounded to whole metres, and the label is
                // rewritten only when that number changes.
                int roundedDistance = Mathf.Max(0, Mathf.RoundToInt(distance));
                if (roundedDistance != _lastRadarDistance)
                {
                    _lastRadarDistance = roundedDistance;
                    _goldRadarDistanceText.text = roundedDistance + " m";
                }
            }

            /// <summary>
            /// Creates a child whose RectTransform fills its parent exactly, used for layers that
            /// share the widget's bounds.
            /// </summary>
            private static GameObject CreateStretchedHudObject(Transform parent, string name)
            {
                GameObject result = new GameObject(name);
                result.transform.SetParent(parent, false);
                RectTransform rect = result.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                return result;
            }

            /// <summary>
            /// Every HUD label uses Unity's built-in Arial, bold, ignores raycasts and gets a
            /// one-pixel dark outline for contrast.
            /// </summary>
            private static void ConfigureHudText(Text text, int fontSize, TextAnchor alignment, Color color)
            {
                text.raycastTarget = false;
                text.alignment = alignment;
                text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                text.fontSize = fontSize;
                text.fontStyle = FontStyle.Bold;
                text.color = color;
                text.text = string.Empty;
                Outline outline = text.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.82f);
                outline.effectDistance = new Vector2(1f, -1f);
            }

            /// <summary>
            /// Only deactivates the widgets, keeping them for reuse the next time the player
            /// qualifies.
            /// </summary>
            private void HideHud()
            {
                if (_pickpocketHudRoot != null && _pickpocketHudRoot.activeSelf) _pickpocketHudRoot.SetActive(false);
                if (_goldRadarRoot != null && _goldRadarRoot.activeSelf) _goldRadarRoot.SetActive(false);
            }

            /// <summary>
            /// Destroys both widgets and resets the cached values, so widgets built later start
            /// from the first-write sentinels again.
            /// </summary>
            private void DestroyHud()
            {
                if (_pickpocketHudRoot != null) UnityEngine.Object.Destroy(_pickpocketHudRoot);
                if (_goldRadarRoot != null) UnityEngine.Object.Destroy(_goldRadarRoot);
                _pickpocketHudRoot = null;
                _pickpocketHudIcon = null;
                _pickpocketCooldownOverlay = null;
                _pickpocketTimerText = null;
                _goldRadarRoot = null;
                _goldRadarIcon = null;
                _goldRadarMarker = null;
                _goldRadarDistanceText = null;
                _lastHudTimerValue = int.MinValue;
                _lastRadarDistance = int.MinValue;
            }
        }

        /// <summary>
        /// Gives every Player, local or remote, one controller; an existing controller is reused,
        /// and Initialize rebinds it to this player.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                GoblinFortuneController controller = __instance.GetComponent<GoblinFortuneController>();
                if (controller == null) controller = __instance.gameObject.AddComponent<GoblinFortuneController>();
                controller.Initialize(__instance);
            }
        }

        /// <summary>
        /// Registers the pickpocket request handler at creature Awake. Only creatures that pass
        /// LooksLikePickpocketTarget at that moment and have a valid network view get it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class CharacterAwakePickpocketRpcPatch
        {
            private static void Postfix(Character __instance)
            {
                if (__instance == null || __instance is Player || !LooksLikePickpocketTarget(__instance)
                    || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                try
                {
                    __instance.m_nview.Register<long>(PickpocketRequestRpc,
                        (long sender, long playerId) => HandlePickpocketRequest(__instance, playerId));
                }
                catch (Exception ex) { LNE_Logger.Debug("[LNE Goblin] Creature pickpocket RPC registration failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Intercepts the local player's plain interaction, meaning both bool arguments are false.
        /// Returning false from a Harmony prefix skips Player.Interact, which happens when
        /// TryBeginPickpocket consumes the press. The Character is taken from the object's parents
        /// first, then from the object itself.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Interact", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        private static class PlayerInteractPickpocketPatch
        {
            private static bool Prefix(Player __instance, GameObject __0, bool __1, bool __2)
            {
                if (__instance == null || __instance != Player.m_localPlayer || __0 == null || __1 || __2) return true;
                Character target = __0.GetComponentInParent<Character>();
                if (target == null) target = __0.GetComponent<Character>();
                if (target == null) return true;

                GoblinFortuneController controller = __instance.GetComponent<GoblinFortuneController>();
                return controller == null || !controller.TryBeginPickpocket(target);
            }
        }

        /// <summary>
        /// Appends an "[E] Pickpocket" prompt only for a crouching goblin within range plus 0.5 of
        /// an eligible creature that has not been tried yet. Alerted creatures still show the
        /// prompt, and TryBeginPickpocket reports them when pressed.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static class CharacterHoverPickpocketPatch
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                Player player = Player.m_localPlayer;
                bool enabled = LNE_RaceServerConfig.GoblinPickpocketEnabled?.Value ?? true;
                if (player == null || __instance == null || !enabled
                    || !IsGoblin(player) || !player.IsCrouching()
                    || !LooksLikePickpocketTarget(__instance))
                    return;

                float range = Mathf.Clamp(LNE_RaceServerConfig.GoblinPickpocketRange?.Value ?? 2.5f, 1f, 6f);
                if (Vector3.Distance(player.transform.position, __instance.transform.position) > range + 0.5f) return;
                if (HasPickpocketAttempt(__instance)) return;

                string action = IsSpanish() ? "Robar" : LNE_Localization.English("Pickpocket");
                __result += $"\n[<color=yellow><b>E</b></color>] {action}";
            }
        }

        /// <summary>
        /// Runs last among prefixes and only on the creature's authoritative client, pruning stale
        /// credits first. A goblin's hit records or refreshes credit, a hit from any other player
        /// clears it, and damage with no player attacker leaves it unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class CharacterDamagePatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || __instance is Player) return;
                if (!IsAuthoritative(__instance)) return;
                PruneExpiredKillCredits();
                Player attacker = null;
                try { attacker = hit.GetAttacker() as Player; }
                catch { }

                if (attacker == null) return;

                if (!IsGoblin(attacker))
                {
                    // A hit from another player clears any pending goblin kill credit.
                    LastGoblinHits.Remove(__instance);
                }
                else
                {
                    // Overwrites any earlier entry, so the latest goblin hitter takes the credit
                    // and the window restarts from this hit.
                    LastGoblinHits[__instance] = new KillCredit { Attacker = attacker, Time = Time.time };
                }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CharacterDeathPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                // Runs after every character death; TryAwardRaiderCoins returns at once unless a
                // goblin hit was recorded for this creature.
                TryAwardRaiderCoins(__instance);
            }
        }

        /// <summary>
        /// Hooks the inventory window opening on a container; the first argument is that container,
        /// which TryAwardQuickHands checks for coins.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) })]
        private static class InventoryGuiShowPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Container __0)
            {
                TryAwardQuickHands(__0);
            }
        }
    }
}
