/*
 * Gives the Dvergr race three passives through Harmony patches that share a few static tables and
 * one ZDO key. For crafting, a prefix and finalizer pair on InventoryGui's recipe methods opens a
 * per-thread scope, and only inside that scope does the Piece.Requirement.GetAmount postfix shrink
 * the amounts of magical resources. For refinement, adding ore or fuel to an Eitr-producing
 * smelter stamps the user's player ID on the smelter's ZDO, and Smelter.Spawn later reads that ID
 * to roll a bonus onto the output stack. For trade, boss deaths near a living local Dvergr write
 * progress flags into customData; those flags, or another mod's private keys, yield a trade tier
 * and a discount that two postfixes apply to Haldor's goods, either the base Trader list or a
 * TraderOverhaul UI list found by reflection. Every feature first checks a server config toggle
 * and IsDvergr.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using ObleTo.Systems;
using UnityEngine;

namespace ObleTo
{
    /// <summary>
    /// Dvergr racial progression and trade network.
    ///
    /// The early-game Dvergr benefits are native and do not depend on external
    /// inventory mods:
    /// - Patch specific crafting-requirement calls; magical costs use their
    ///   final amount directly and keep normal-resource stack behavior.
    /// - Track Eitr refinement without cloning external smelter internals.
    /// - Persist boss progress locally and also accept the private keys of
    ///   another progression mod.
    /// - Wrap whatever Haldor trade list is active at runtime; never hard-code
    ///   another mod's trade item indexes.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_DvergrRacialPassive
    {
        internal const string Version = "2-SAFE-OPTIONAL-INTEGRATIONS";

        /// <summary>
        /// Compared through SameUnityName, so case and a trailing (Clone) are ignored.
        /// </summary>
        private const string DvergrRacePrefab = "LNE_Dvergr";
        private const string RefineryPlayerIdZdoKey = "LNE_DvergrRefinerPlayerId";
        /// <summary>
        /// Hashed once so that the OnAddOre/OnAddFuel postfix that writes the refiner ID and the
        /// Spawn prefix that reads it use the same ZDO slot.
        /// </summary>
        private static readonly int RefineryPlayerIdZdoHash = RefineryPlayerIdZdoKey.GetStableHashCode();
        /// <summary>
        /// Nesting depth of patched InventoryGui calls made for a Dvergr local player. ThreadStatic
        /// gives each thread its own count, and the GetAmount postfix applies its discount only
        /// while the count is above zero.
        /// </summary>
        [ThreadStatic] private static int _dvergrCraftRequirementScope;

        /// <summary>
        /// Eight boss milestones, tiers 1 to 8. Each entry holds the customData key written on a
        /// kill, the key looked for in the VV_PrivateKeys list, English and Spanish names, and
        /// every prefab name that counts as that boss. FindBossProgress returns the first entry
        /// whose prefab list matches.
        /// </summary>
        private static readonly LNE_DvergrRacialPassive.BossProgressDef[] BossProgress =
        {
            new LNE_DvergrRacialPassive.BossProgressDef(1, "LNE_Dvergr_Eikthyr", "defeated_eikthyr", "Eikthyr", "Eikthyr", "Eikthyr"),
            new LNE_DvergrRacialPassive.BossProgressDef(2, "LNE_Dvergr_Elder", "defeated_gdking", "The Elder", "El Anciano", "gd_king", "TheElder"),
            new LNE_DvergrRacialPassive.BossProgressDef(3, "LNE_Dvergr_Bonemass", "defeated_bonemass", "Bonemass", "Masa Ósea", "Bonemass"),
            new LNE_DvergrRacialPassive.BossProgressDef(4, "LNE_Dvergr_Moder", "defeated_dragon", "Moder", "Moder", "Dragon", "Moder"),
            new LNE_DvergrRacialPassive.BossProgressDef(5, "LNE_Dvergr_Yagluth", "defeated_goblinking", "Yagluth", "Yagluth", "GoblinKing", "Yagluth"),
            new LNE_DvergrRacialPassive.BossProgressDef(6, "LNE_Dvergr_Queen", "defeated_queen", "The Queen", "La Reina", "SeekerQueen", "Queen"),
            new LNE_DvergrRacialPassive.BossProgressDef(7, "LNE_Dvergr_Fader", "defeated_fader", "Fader", "Fader", "Fader"),
            new LNE_DvergrRacialPassive.BossProgressDef(8, "LNE_Dvergr_DeepNorth", "defeated_frozenking_p3", "Deep North", "Deep North", "FrozenKing_p3")
        };

        /// <summary>
        /// Extra Haldor goods, each given as prefab, stack, base price and required trade tier. An
        /// entry is offered only once GetDvergrTradeTier reaches RequiredTier and the list does not
        /// already hold that prefab. Its Price goes through ApplyDiscount, so BlackCore at 600 with
        /// a 0.25 discount sells for 450.
        /// </summary>
        private static readonly LNE_DvergrRacialPassive.DvergrStockEntry[] DvergrStock =
        {
            new LNE_DvergrRacialPassive.DvergrStockEntry("Wood", 50, 30, 1),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Stone", 50, 30, 1),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Flint", 20, 30, 1),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Resin", 20, 40, 1),
            new LNE_DvergrRacialPassive.DvergrStockEntry("DeerHide", 10, 60, 1),
            new LNE_DvergrRacialPassive.DvergrStockEntry("LeatherScraps", 10, 50, 1),
            new LNE_DvergrRacialPassive.DvergrStockEntry("CopperOre", 10, 100, 2),
            new LNE_DvergrRacialPassive.DvergrStockEntry("TinOre", 10, 90, 2),
            new LNE_DvergrRacialPassive.DvergrStockEntry("RoundLog", 20, 80, 2),
            new LNE_DvergrRacialPassive.DvergrStockEntry("FineWood", 20, 100, 2),
            new LNE_DvergrRacialPassive.DvergrStockEntry("SurtlingCore", 5, 150, 2),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Thistle", 10, 80, 2),
            new LNE_DvergrRacialPassive.DvergrStockEntry("GreydwarfEye", 20, 70, 2),
            new LNE_DvergrRacialPassive.DvergrStockEntry("ScrapIron", 10, 180, 3),
            new LNE_DvergrRacialPassive.DvergrStockEntry("ElderBark", 20, 120, 3),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Guck", 10, 150, 3),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Bloodbag", 10, 100, 3),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Entrails", 10, 90, 3),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Chain", 5, 180, 3),
            new LNE_DvergrRacialPassive.DvergrStockEntry("SilverOre", 10, 240, 4),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Obsidian", 20, 120, 4),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Crystal", 10, 180, 4),
            new LNE_DvergrRacialPassive.DvergrStockEntry("FreezeGland", 5, 140, 4),
            new LNE_DvergrRacialPassive.DvergrStockEntry("WolfPelt", 10, 160, 4),
            new LNE_DvergrRacialPassive.DvergrStockEntry("WolfFang", 10, 140, 4),
            new LNE_DvergrRacialPassive.DvergrStockEntry("BlackMetalScrap", 10, 280, 5),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Tar", 10, 180, 5),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Needle", 20, 150, 5),
            new LNE_DvergrRacialPassive.DvergrStockEntry("LoxPelt", 10, 220, 5),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Flax", 20, 150, 5),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Barley", 20, 150, 5),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Cloudberry", 20, 100, 5),
            new LNE_DvergrRacialPassive.DvergrStockEntry("YggdrasilWood", 20, 220, 6),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Sap", 10, 250, 6),
            new LNE_DvergrRacialPassive.DvergrStockEntry("BlackMarble", 20, 200, 6),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Carapace", 10, 300, 6),
            new LNE_DvergrRacialPassive.DvergrStockEntry("BlackCore", 1, 600, 6),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Eitr", 5, 450, 6),
            new LNE_DvergrRacialPassive.DvergrStockEntry("RoyalJelly", 10, 220, 6),
            new LNE_DvergrRacialPassive.DvergrStockEntry("FlametalNew", 5, 700, 7),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Grausten", 20, 250, 7),
            new LNE_DvergrRacialPassive.DvergrStockEntry("CharredBone", 10, 240, 7),
            new LNE_DvergrRacialPassive.DvergrStockEntry("ProustitePowder", 10, 350, 7),
            new LNE_DvergrRacialPassive.DvergrStockEntry("MorgenSinew", 5, 500, 7),
            new LNE_DvergrRacialPassive.DvergrStockEntry("CelestialFeather", 10, 380, 7),
            new LNE_DvergrRacialPassive.DvergrStockEntry("AskHide", 10, 320, 7),
            new LNE_DvergrRacialPassive.DvergrStockEntry("Blackwood", 20, 260, 7)
        };

        /// <summary>
        /// Exact prefab names that IsMagicalResource checks first. The comparer ignores case, so
        /// "eitr" also matches.
        /// </summary>
        private static readonly HashSet<string> MagicalResourcePrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Eitr", "Sap", "Softtissue", "BlackCore", "YggdrasilWood",
            "RoyalJelly", "GemstoneBlue", "GemstoneGreen", "GemstoneRed", "ProustitePowder"
        };

        /// <summary>
        /// Each config accessor here falls back to its default when the config entry is null.
        /// </summary>
        private static bool ArcaneCraftingEnabled =>
            LNE_RaceServerConfig.DvergrArcaneCraftingEnabled?.Value ?? true;

        /// <summary>
        /// Kept within 0 to 0.95, so a magical cost is never multiplied by zero or by a negative
        /// factor. The default is 0.20.
        /// </summary>
        private static float MagicalMaterialDiscount =>
            Mathf.Clamp(LNE_RaceServerConfig.DvergrMagicalMaterialDiscount?.Value ?? 0.20f, 0f, 0.95f);

        private static bool RefinementEnabled =>
            LNE_RaceServerConfig.DvergrRefinementEnabled?.Value ?? true;

        /// <summary>
        /// Clamped to 0..1. The Spawn prefix grants the bonus when Random.value falls below this
        /// chance, so the default 0.10 works as a one-in-ten roll.
        /// </summary>
        private static float RefinedEitrBonusChance =>
            Mathf.Clamp01(LNE_RaceServerConfig.DvergrRefinedEitrBonusChance?.Value ?? 0.10f);

        /// <summary>
        /// Negative config values become 0, which makes the Spawn prefix return before rolling.
        /// </summary>
        private static int RefinedEitrBonusAmount =>
            Mathf.Max(0, LNE_RaceServerConfig.DvergrRefinedEitrBonusAmount?.Value ?? 1);

        private static bool TradeNetworkEnabled =>
            LNE_RaceServerConfig.DvergrTradeNetworkEnabled?.Value ?? true;

        /// <summary>
        /// Negative values become 0, and then only a kill at distance zero can be credited.
        /// </summary>
        private static float BossCreditRange =>
            Mathf.Max(0f, LNE_RaceServerConfig.DvergrBossCreditRange?.Value ?? 100f);

        /// <summary>
        /// Checks three sources in order and returns true at the first one that names the Dvergr
        /// race: the LNE_CurrentRacePrefab customData entry, the drop prefab of the item that
        /// LNE_RacialEquipment reports as the current race, and the race string on the player's
        /// ZDO. Each check sits in its own try, so a failure in one falls through to the next. A
        /// null player or no match gives false.
        /// </summary>
        internal static bool IsDvergr(Player player)
        {
            if (player == null) return false;

            try
            {
                if (player.m_customData != null
                    && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string racePrefab)
                    && SameUnityName(racePrefab, DvergrRacePrefab))
                    return true;
            }
            catch { }

            try
            {
                LNE_RacialEquipment equipment = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData raceItem = equipment != null ? equipment.CurrentRaceItem : null;
                if (raceItem?.m_dropPrefab != null && SameUnityName(raceItem.m_dropPrefab.name, DvergrRacePrefab))
                    return true;
            }
            catch { }

            try
            {
                // The ZDO can only be read through a valid network view; an invalid view skips
                // this source.
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    string raceHash = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (SameUnityName(raceHash, DvergrRacePrefab))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Blank input on either side gives false. Example: " LNE_Dvergr(Clone) " trims to
        /// "LNE_Dvergr", which matches "lne_dvergr" because the comparison ignores case.
        /// </summary>
        private static bool SameUnityName(string value, string expected)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected)) return false;
            string cleaned = value.Trim();
            if (cleaned.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned.Substring(0, cleaned.Length - "(Clone)".Length).Trim();
            return string.Equals(cleaned, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the object's name without a trailing (Clone), or an empty string for a null
        /// object. Unlike SameUnityName, it trims whitespace only when the suffix was removed.
        /// </summary>
        private static string PrefabName(UnityEngine.Object obj)
        {
            if (obj == null) return "";
            string name = obj.name ?? "";
            if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - "(Clone)".Length).Trim();
            return name;
        }

        /// <summary>
        /// One immutable row of DvergrStock.
        /// </summary>
        private sealed class DvergrStockEntry
        {
            internal readonly string Prefab;
            internal readonly int Stack;
            internal readonly int Price;
            internal readonly int RequiredTier;

            internal DvergrStockEntry(string prefab, int stack, int price, int requiredTier)
            {
                Prefab = prefab;
                Stack = stack;
                Price = price;
                RequiredTier = requiredTier;
            }
        }

        /// <summary>
        /// One row of BossProgress. A null prefab list becomes an empty array, so FindBossProgress
        /// can iterate it without a null check.
        /// </summary>
        private sealed class BossProgressDef
        {
            internal readonly int Tier;
            internal readonly string LneKey;
            internal readonly string VentureKey;
            internal readonly string[] BossPrefabs;
            internal readonly string NameEnglish;
            internal readonly string NameSpanish;

            internal BossProgressDef(int tier, string lneKey, string ventureKey, string nameEnglish, string nameSpanish, params string[] bossPrefabs)
            {
                Tier = tier;
                LneKey = lneKey;
                VentureKey = ventureKey;
                NameEnglish = nameEnglish;
                NameSpanish = nameSpanish;
                BossPrefabs = bossPrefabs ?? Array.Empty<string>();
            }
        }

        /// <summary>
        /// Opens the Dvergr crafting scope around InventoryGui.UpdateRecipe and DoCrafting. This
        /// way the GetAmount postfix changes only the requirement amounts those methods ask for,
        /// and GetAmount calls made anywhere else are left alone.
        /// </summary>
        [HarmonyPatch]
        private static class DvergrInventoryGuiRequirementScopePatch
        {
            /// <summary>
            /// Matching by name patches every declared overload that carries either name.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(InventoryGui))
                    .Where(m => m.Name == "UpdateRecipe" || m.Name == "DoCrafting");
            }

            /// <summary>
            /// __state records whether this call raised the counter, so the Finalizer lowers it
            /// only for calls that opened the scope. This keeps nested calls and non-Dvergr calls
            /// balanced.
            /// </summary>
            private static void Prefix(out bool __state)
            {
                __state = false;
                Player local = Player.m_localPlayer;
                if (!ArcaneCraftingEnabled || local == null || !IsDvergr(local)) return;
                _dvergrCraftRequirementScope++;
                __state = true;
            }

            /// <summary>
            /// Harmony runs a finalizer even when the original method throws, so the counter can't
            /// stay raised after an exception. Returning __exception passes the exception on
            /// unchanged, and the &gt; 0 check keeps the count from going negative.
            /// </summary>
            private static Exception Finalizer(bool __state, Exception __exception)
            {
                if (__state && _dvergrCraftRequirementScope > 0)
                    _dvergrCraftRequirementScope--;
                return __exception;
            }
        }

        /// <summary>
        /// Targets the GetAmount(int) overload.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount), new Type[] { typeof(int) })]
        private static class DvergrMagicalRequirementAmountPatch
        {
            // Runs last, so it sees the amount left by other postfixes. With the default 0.20: 10
            // becomes ceil(8.0) = 8, 3 becomes ceil(2.4) = 3, and 1 stays 1. Amounts of zero or
            // less, and resources that aren't magical, pass through untouched.
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Piece.Requirement __instance, ref int __result)
            {
                if (_dvergrCraftRequirementScope <= 0 || __instance == null || __result <= 0) return;
                ItemDrop resource = __instance.m_resItem;
                if (resource == null || !IsMagicalResource(resource)) return;

                int discounted = Mathf.CeilToInt(__result * (1f - MagicalMaterialDiscount));
                __result = Mathf.Max(1, discounted);
            }
        }

        /// <summary>
        /// A resource counts as magical if its prefab name is in MagicalResourcePrefabs, or
        /// otherwise if its lower-cased shared m_name contains one of the listed substrings. Any
        /// exception counts as not magical.
        /// </summary>
        private static bool IsMagicalResource(ItemDrop resource)
        {
            if (resource == null) return false;

            try
            {
                string itemPrefab = PrefabName(resource.gameObject);
                if (MagicalResourcePrefabs.Contains(itemPrefab)) return true;

                string name = resource.m_itemData?.m_shared?.m_name ?? "";
                string lower = name.ToLowerInvariant();
                return lower.Contains("eitr")
                    || lower.Contains("black core")
                    || lower.Contains("soft tissue")
                    || lower.Contains("sap")
                    || lower.Contains("gemstone");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Remembers who last fed an Eitr refinery. After OnAddOre or OnAddFuel, the acting
        /// player's ID is written to the smelter ZDO as text, or 0 when that player isn't Dvergr,
        /// so a non-Dvergr user clears an earlier Dvergr claim.
        /// </summary>
        [HarmonyPatch]
        private static class DvergrRefineryUserPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                // Matched by name, so every declared overload of the two methods is patched.
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Smelter)))
                {
                    if (method.Name == nameof(Smelter.OnAddOre) || method.Name == nameof(Smelter.OnAddFuel))
                        yield return method;
                }
            }

            /// <summary>
            /// __args is the original call's argument array. The first Humanoid in it is taken as
            /// the user, and a user who isn't a Player leaves the stored ID unchanged.
            /// </summary>
            private static void Postfix(Smelter __instance, object[] __args)
            {
                if (!RefinementEnabled || __instance == null || !IsEitrRefinery(__instance) || __args == null)
                    return;

                Humanoid humanoid = __args.OfType<Humanoid>().FirstOrDefault();
                Player primaryPlayer = humanoid as Player;
                if (primaryPlayer == null) return;

                try
                {
                    if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                    ZDO zdo = __instance.m_nview.GetZDO();
                    if (zdo == null) return;
                    long playerId = IsDvergr(primaryPlayer) ? primaryPlayer.GetPlayerID() : 0L;
                    zdo.Set(RefineryPlayerIdZdoHash, playerId.ToString());
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds the refinement bonus to the output stack before Spawn creates the items. All of
        /// these must hold: refinement is on, the bonus is positive, the stack is positive, the
        /// smelter is an Eitr refinery, the conversion for this ore produces Eitr, and the stored
        /// refiner ID is nonzero.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
        private static class DvergrRefinedEitrSpawnPatch
        {
            /// <summary>
            /// Runs last among the prefixes, so it adjusts whatever stack the earlier prefixes
            /// left.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Smelter __instance, string ore, ref int stack)
            {
                if (!RefinementEnabled || RefinedEitrBonusAmount <= 0 || __instance == null || stack <= 0)
                    return;
                if (!IsEitrRefinery(__instance)) return;

                try
                {
                    Smelter.ItemConversion conversion = __instance.GetItemConversion(ore);
                    if (conversion == null || conversion.m_to == null) return;
                    string outputPrefab = PrefabName(conversion.m_to.gameObject);
                    if (!string.Equals(outputPrefab, "Eitr", StringComparison.OrdinalIgnoreCase)) return;

                    if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                    ZDO zdo = __instance.m_nview.GetZDO();
                    if (zdo == null) return;
                    string idText = zdo.GetString(RefineryPlayerIdZdoHash, "");
                    // An empty, unparsable or 0 ID means the last user wasn't Dvergr, so no bonus
                    // is rolled.
                    if (!long.TryParse(idText, out long ownerId) || ownerId == 0L) return;

                    // Random bonus added to the smelter's own output stack.
                    if (UnityEngine.Random.value >= RefinedEitrBonusChance) return;
                    // Example: a bonus of 1 on a stack of 1 makes Spawn produce 2.
                    stack += RefinedEitrBonusAmount;

                    // The message appears only on the client whose local player is the stored
                    // owner and is still Dvergr. The stack bonus itself does not depend on this
                    // check.
                    Player local = Player.m_localPlayer;
                    if (local != null && local.GetPlayerID() == ownerId && IsDvergr(local))
                    {
                        local.Message(MessageHud.MessageType.TopLeft,
                            IsSpanish() ? $"Refinamiento Dvergr: +{RefinedEitrBonusAmount} Eitr refinado"
                                        : LNE_Localization.Format($"Dvergr Refinement: +{RefinedEitrBonusAmount} Refined Eitr"));
                    }
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE Dvergr] Refinement bonus skipped: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// True if the prefab name contains both "eitr" and "refin", or if any conversion outputs
        /// the Eitr prefab. Null smelters and errors give false.
        /// </summary>
        private static bool IsEitrRefinery(Smelter smelter)
        {
            if (smelter == null) return false;

            try
            {
                string prefab = PrefabName(smelter.gameObject).ToLowerInvariant();
                if (prefab.Contains("eitr") && prefab.Contains("refin")) return true;

                if (smelter.m_conversion != null)
                {
                    foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                    {
                        if (conversion?.m_to == null) continue;
                        string outputPrefab = PrefabName(conversion.m_to.gameObject);
                        if (string.Equals(outputPrefab, "Eitr", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Runs on every Character death. Credit goes only to the local player, who must be alive,
        /// Dvergr, within BossCreditRange of the dead character and not yet holding that boss's
        /// LneKey. The key is then written as "1".
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class DvergrBossProgressPatch
        {
            /// <summary>
            /// Runs last among the postfixes of OnDeath.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance)
            {
                if (!TradeNetworkEnabled || __instance == null) return;
                Player local = Player.m_localPlayer;
                if (local == null || !IsDvergr(local) || local.IsDead()) return;

                BossProgressDef progress = FindBossProgress(__instance);
                if (progress == null) return;

                // Only players near the boss are credited.
                float distance = Vector3.Distance(local.transform.position, __instance.transform.position);
                if (distance > BossCreditRange) return;
                // A boss already credited gets no rewrite and no repeated message.
                if (HasLneProgress(local, progress.LneKey)) return;

                // Local-player customData is persisted with the character.
                if (local.m_customData == null)
                    local.m_customData = new Dictionary<string, string>();
                local.m_customData[progress.LneKey] = "1";

                // Computed after the key is written, so the message shows the discount that
                // includes the new rank. For example, a discount of 0.25 is shown as 25.
                int discountPercent = Mathf.RoundToInt(GetDvergrDiscount(local) * 100f);
                local.Message(MessageHud.MessageType.Center,
                    IsSpanish() ? $"Rango comercial Dvergr {progress.Tier} desbloqueado - Descuento Haldor: {discountPercent}%"
                                : LNE_Localization.Format($"Dvergr Trade Rank {progress.Tier} unlocked - Haldor discount: {discountPercent}%"));
            }
        }

        /// <summary>
        /// Uses Utils.GetPrefabName and falls back to PrefabName if that throws. It then returns
        /// the first BossProgress entry that lists the name, ignoring case, or null if none does.
        /// </summary>
        private static BossProgressDef FindBossProgress(Character character)
        {
            string prefab;
            try { prefab = Utils.GetPrefabName(character.gameObject); }
            catch { prefab = PrefabName(character.gameObject); }

            foreach (BossProgressDef def in BossProgress)
            {
                if (def.BossPrefabs.Any(x => string.Equals(x, prefab, StringComparison.OrdinalIgnoreCase)))
                    return def;
            }
            return null;
        }

        /// <summary>
        /// Sets the LNE_RaceProgression.MaskBit bit for every boss tier that HasProgress accepts,
        /// then lets LNE_RaceProgression.TierFromMask turn the mask into the trade tier. Returns 0
        /// when the trade network is off or the player isn't Dvergr.
        /// </summary>
        internal static int GetDvergrTradeTier(Player player)
        {
            if (!TradeNetworkEnabled || player == null || !IsDvergr(player)) return 0;

            int mask = 0;
            foreach (BossProgressDef def in BossProgress)
            {
                if (HasProgress(player, def))
                    mask |= LNE_RaceProgression.MaskBit(def.Tier);
            }

            return LNE_RaceProgression.TierFromMask(mask);
        }

        /// <summary>
        /// Interpolates from the base config discount to the maximum config discount, using
        /// LNE_DeepNorthProgress.Between(tier, 0, 8) as the factor. Mathf.Lerp clamps that factor
        /// to 0..1. Example with the defaults 0.10 and 0.40 and a factor of 0.5: 0.25.
        /// </summary>
        internal static float GetDvergrDiscount(Player player)
        {
            if (!TradeNetworkEnabled || player == null || !IsDvergr(player)) return 0f;

            int tier = GetDvergrTradeTier(player);
            float progress = LNE_DeepNorthProgress.Between(tier, 0, 8);
            float baseDiscount = Mathf.Clamp(LNE_RaceServerConfig.DvergrTradeBaseDiscount?.Value ?? 0.10f, 0f, 0.95f);
            // The maximum is clamped to at least the base, so Lerp never runs from a higher base
            // down to a lower maximum.
            float maxDiscount = Mathf.Clamp(LNE_RaceServerConfig.DvergrTradeMaximumDiscount?.Value ?? 0.40f, baseDiscount, 0.95f);
            return Mathf.Lerp(baseDiscount, maxDiscount, progress);
        }

        /// <summary>
        /// Either source counts, so progress recorded only under the VentureKey still raises the
        /// tier.
        /// </summary>
        private static bool HasProgress(Player player, BossProgressDef def)
        {
            return HasLneProgress(player, def.LneKey) || HasVenturePrivateKey(player, def.VentureKey);
        }

        /// <summary>
        /// A missing, blank, "0" or "false" value (in any case) counts as not unlocked. Any other
        /// value, such as "1", counts as unlocked.
        /// </summary>
        private static bool HasLneProgress(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            return player.m_customData.TryGetValue(key, out string value)
                && !string.IsNullOrWhiteSpace(value)
                && value != "0"
                && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for the key in the comma-separated VV_PrivateKeys customData value, trimming each
        /// entry and ignoring case. For example, "defeated_eikthyr, defeated_gdking" contains
        /// defeated_gdking. A missing or blank list gives false.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            // Deep North progress comes from the per-player private credit,
            // since the persisted key may be removed on death.
            if (key == "defeated_frozenking_p3")
                return LNE_DeepNorthProgress.HasPrivateCredit(player);

            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string privateKeys)
                    || string.IsNullOrWhiteSpace(privateKeys)) return false;
                foreach (string entry in privateKeys.Split(','))
                {
                    if (string.Equals(entry?.Trim(), key, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Scans every loaded assembly and returns the first type with that full name, or null; an
        /// assembly that throws is skipped. This lets the TraderOverhaul patch find its target
        /// without a compile-time reference.
        /// </summary>
        private static Type FindLoadedTypeSilent(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return null;
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly == null) continue;
                    try
                    {
                        Type type = assembly.GetType(fullName, false, false);
                        if (type != null) return type;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses an exact, case-insensitive match on the prefab name. If Utils.GetPrefabName throws,
        /// a looser substring test on the object name is used instead.
        /// </summary>
        private static bool IsHaldor(Trader trader)
        {
            if (trader == null) return false;
            try
            {
                string prefab = Utils.GetPrefabName(trader.gameObject);
                return string.Equals(prefab, "Haldor", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                string name = PrefabName(trader.gameObject);
                return name.IndexOf("Haldor", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Copies each field into a new TradeItem, so the discounted price is set on the copy and
        /// the items in the incoming list keep their own prices. Null strings become empty and a
        /// null effect list becomes a new one.
        /// </summary>
        private static Trader.TradeItem CloneTradeItem(Trader.TradeItem original)
        {
            return new Trader.TradeItem
            {
                m_prefab = original.m_prefab,
                m_stack = original.m_stack,
                m_price = original.m_price,
                m_requiredGlobalKey = original.m_requiredGlobalKey ?? "",
                m_levelUpEffect = original.m_levelUpEffect,
                m_buyPlayerEffects = original.m_buyPlayerEffects ?? new EffectList(),
                m_icon = original.m_icon,
                m_name = original.m_name ?? "",
                m_tooltip = original.m_tooltip ?? "",
                m_buyKey = original.m_buyKey ?? "",
                m_incrementKey = original.m_incrementKey ?? "",
                m_incrementAmount = original.m_incrementAmount
            };
        }

        /// <summary>
        /// Turns a stock entry into a TradeItem that needs no global key. Returns null when
        /// ObjectDB isn't ready or the prefab has no ItemDrop, and the caller then skips that
        /// entry.
        /// </summary>
        private static Trader.TradeItem BuildVanillaTradeItem(DvergrStockEntry entry, float discount)
        {
            if (entry == null || ObjectDB.instance == null) return null;
            GameObject itemGo = ObjectDB.instance.GetItemPrefab(entry.Prefab);
            ItemDrop drop = itemGo != null ? itemGo.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;

            return new Trader.TradeItem
            {
                m_prefab = drop,
                m_stack = Mathf.Max(1, entry.Stack),
                m_price = ApplyDiscount(entry.Price, discount),
                m_requiredGlobalKey = "",
                m_buyPlayerEffects = new EffectList(),
                m_name = "",
                m_tooltip = "",
                m_buyKey = "",
                m_incrementKey = "",
                m_incrementAmount = 1
            };
        }

        /// <summary>
        /// The price is at least 1 both before and after discounting, and it rounds up. Example:
        /// 150 at 0.25 gives ceil(112.5) = 113, and a base of 0 gives 1 at any discount.
        /// </summary>
        private static int ApplyDiscount(int basePrice, float discount)
        {
            float multiplier = 1f - Mathf.Clamp01(discount);
            return Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(1, basePrice) * multiplier));
        }

        /// <summary>
        /// True when the selected language name contains "span" in any case. A missing Localization
        /// instance or an error gives false.
        /// </summary>
        private static bool IsSpanish()
        {
            try
            {
                if (Localization.instance == null) return false;
                string language = Localization.instance.GetSelectedLanguage();
                return !string.IsNullOrWhiteSpace(language)
                    && language.IndexOf("span", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the localized text, or the input unchanged if Localization is missing or throws;
        /// null becomes an empty string.
        /// </summary>
        private static string LocalizeSafe(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value ?? "";
            try { return Localization.instance != null ? Localization.instance.Localize(value) : value; }
            catch { return value; }
        }

        /// <summary>
        /// For a local Dvergr at Haldor, replaces the returned list with a discounted copy of it,
        /// plus any DvergrStock goods that the player's tier unlocks.
        /// </summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        private static class DvergrVanillaHaldorPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
            {
                Player local = Player.m_localPlayer;
                if (!TradeNetworkEnabled || __instance == null || local == null || !IsDvergr(local) || !IsHaldor(__instance))
                    return;

                try
                {
                    int tier = GetDvergrTradeTier(local);
                    float discount = GetDvergrDiscount(local);
                    List<Trader.TradeItem> items = new List<Trader.TradeItem>();
                    // Prefab names already offered, used so Dvergr goods never duplicate the
                    // trader's stock or each other.
                    HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // First preserve every active trader's own stock, including
                    // custom Haldor additions from other mods. Only its price
                    // is affected.
                    if (__result != null)
                    {
                        foreach (Trader.TradeItem original in __result)
                        {
                            // Items without a prefab are not carried into the new list.
                            if (original?.m_prefab == null) continue;
                            Trader.TradeItem discounted = CloneTradeItem(original);
                            discounted.m_price = ApplyDiscount(original.m_price, discount);
                            items.Add(discounted);
                            string originalPrefab = PrefabName(original.m_prefab.gameObject);
                            if (!string.IsNullOrWhiteSpace(originalPrefab)) existing.Add(originalPrefab);
                        }
                    }

                    // Added after the trader's own items, in DvergrStock order.
                    foreach (DvergrStockEntry entry in DvergrStock)
                    {
                        if (entry.RequiredTier > tier || existing.Contains(entry.Prefab))
                            continue;

                        Trader.TradeItem trade = BuildVanillaTradeItem(entry, discount);
                        if (trade == null) continue;
                        items.Add(trade);
                        existing.Add(entry.Prefab);
                    }

                    // Assigned only after the whole list is built, so an exception leaves the
                    // original result in place.
                    __result = items;
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE Dvergr] Vanilla Haldor integration skipped: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Optional patch on TraderOverhaul.TraderUI.BuildBuyEntries, reached only through
        /// reflection. Unlike the base Trader patch, it edits the UI's _allBuyEntries list in
        /// place: existing prices are discounted and new BuyEntry objects are appended.
        /// </summary>
        [HarmonyPatch]
        private static class DvergrTraderOverhaulPatch
        {
            private static MethodBase _targetMethod;

            /// <summary>
            /// Returning false makes Harmony skip this patch class, which happens when the type
            /// isn't loaded or has no parameterless BuildBuyEntries. The method it finds is kept
            /// for TargetMethod.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare()
            {
                Type traderUiType = FindLoadedTypeSilent("TraderOverhaul.TraderUI");
                if (traderUiType == null)
                {
                    _targetMethod = null;
                    return false;
                }

                try
                {
                    _targetMethod = traderUiType.GetMethod(
                        "BuildBuyEntries",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        Type.EmptyTypes,
                        null);
                }
                catch { _targetMethod = null; }
                return _targetMethod != null;
            }

            [HarmonyTargetMethod]
            private static MethodBase TargetMethod() => _targetMethod;

            /// <summary>
            /// Exits unless the UI's _currentTraderKind reads "Haldor". Missing BuyEntry fields are
            /// tolerated through null-conditional calls, so those values are simply not set.
            /// Because changes are made in place, an exception partway through keeps the edits
            /// already done.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(object __instance)
            {
                Player local = Player.m_localPlayer;
                if (!TradeNetworkEnabled || __instance == null || local == null || !IsDvergr(local)) return;

                try
                {
                    Type type = __instance.GetType();
                    FieldInfo kindField = AccessTools.Field(type, "_currentTraderKind");
                    object kindValue = kindField?.GetValue(__instance);
                    if (kindValue == null || !string.Equals(kindValue.ToString(), "Haldor", StringComparison.OrdinalIgnoreCase))
                        return;

                    FieldInfo entriesField = AccessTools.Field(type, "_allBuyEntries");
                    IList entries = entriesField?.GetValue(__instance) as IList;
                    if (entries == null) return;

                    int tier = GetDvergrTradeTier(local);
                    float discount = GetDvergrDiscount(local);
                    HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // BuyEntry must be a non-public nested type; without it, nothing is changed.
                    Type entryType = type.GetNestedType("BuyEntry", BindingFlags.NonPublic);
                    if (entryType == null) return;

                    FieldInfo prefabField = AccessTools.Field(entryType, "PrefabName");
                    FieldInfo priceField = AccessTools.Field(entryType, "Price");
                    FieldInfo stackField = AccessTools.Field(entryType, "Stack");
                    FieldInfo nameField = AccessTools.Field(entryType, "Name");
                    FieldInfo descriptionField = AccessTools.Field(entryType, "Description");
                    FieldInfo categoryField = AccessTools.Field(entryType, "Category");
                    FieldInfo iconField = AccessTools.Field(entryType, "Icon");
                    FieldInfo rarityField = AccessTools.Field(entryType, "Rarity");

                    // First preserve all ordinary Haldor stock from other
                    // mods and simply discount its price.
                    foreach (object entry in entries)
                    {
                        if (entry == null) continue;
                        string prefab = prefabField?.GetValue(entry) as string ?? "";
                        if (!string.IsNullOrWhiteSpace(prefab)) existing.Add(prefab);
                        if (priceField != null)
                        {
                            // Convert.ToInt32 accepts whatever numeric type the Price field holds.
                            int price = Convert.ToInt32(priceField.GetValue(entry));
                            priceField.SetValue(entry, LNE_DvergrRacialPassive.ApplyDiscount(price, discount));
                        }
                    }

                    // Add the progression-gated Dvergr goods.
                    foreach (DvergrStockEntry dvergrEntry in DvergrStock)
                    {
                        if (dvergrEntry.RequiredTier > tier || existing.Contains(dvergrEntry.Prefab))
                            continue;

                        GameObject itemGo = ObjectDB.instance?.GetItemPrefab(dvergrEntry.Prefab);
                        ItemDrop drop = itemGo != null ? itemGo.GetComponent<ItemDrop>() : null;
                        if (drop == null) continue;

                        // The true argument allows a non-public constructor.
                        object entry = Activator.CreateInstance(entryType, true);
                        if (entry == null) continue;
                        prefabField?.SetValue(entry, dvergrEntry.Prefab);
                        priceField?.SetValue(entry, LNE_DvergrRacialPassive.ApplyDiscount(dvergrEntry.Price, discount));
                        stackField?.SetValue(entry, Mathf.Max(1, dvergrEntry.Stack));
                        nameField?.SetValue(entry, LNE_DvergrRacialPassive.LocalizeSafe(drop.m_itemData?.m_shared?.m_name ?? dvergrEntry.Prefab));
                        descriptionField?.SetValue(entry, LNE_DvergrRacialPassive.LocalizeSafe(drop.m_itemData?.m_shared?.m_description ?? ""));
                        // Added goods are always filed under Materials, with an empty rarity.
                        categoryField?.SetValue(entry, "Materials");
                        rarityField?.SetValue(entry, "");
                        try { iconField?.SetValue(entry, drop.m_itemData.GetIcon()); }
                        catch { /* Icons can be unavailable before first UI build. */ }

                        entries.Add(entry);
                        existing.Add(dvergrEntry.Prefab);
                    }
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE Dvergr] TraderOverhaul integration skipped: " + ex.Message);
                }
            }
        }
    }
}
