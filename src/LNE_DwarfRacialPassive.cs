/*
 * Adds a dwarf racial passive through Harmony patches in three areas: pickaxe hits on mining
 * targets, the crafting and upgrading of gear, and how forged gear is shown. A prefix on the
 * mining Damage methods scales pickaxe damage and rolls a master stroke. It also publishes a
 * thread-static MiningContext that the drop-table and damage-text patches read until a finalizer
 * clears it. A postfix then hands a cloned hit to a coroutine that strikes every area of the
 * target over several frames. Crafting snapshots the inventory before DoCrafting, then grades new
 * gear or carries the marks through an upgrade. Forge marks live as LNE_Dwarf-prefixed custom-data
 * entries that the stat, tooltip, hover and recipe-list patches read back.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using ObleTo.Systems;

namespace ObleTo
{
    /// <summary>
    /// Enano pasivo: busca retornar valor al minero, escasear mediante forja y exaltar la excelencia.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_DwarfRacialPassive
    {
        /// <summary>
        /// Compared against race prefab names after a trailing (Clone) suffix is stripped,
        /// case-insensitively; see SameUnityName.
        /// </summary>
        internal const string DwarfRacePrefab = "LNE_Enano";
        /// <summary>
        /// Parallel to BossPrivateKeys. The token at each index pairs with the private key at the
        /// same index, so both arrays must keep the same order and length. The token's position
        /// plus one also picks the bit that GetPersonalBossCount sets.
        /// </summary>
        private static readonly string[] BossTokens = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "DeepNorth" };
        /// <summary>
        /// Matched case-insensitively against the trimmed entries of the comma-separated
        /// VV_PrivateKeys value in the player's custom data.
        /// </summary>
        private static readonly string[] BossPrivateKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3" };
        /// <summary>
        /// Added to the base masterwork chance and indexed directly by GetPersonalBossCount, so
        /// that count must stay within 0..8. Each step adds 0.00375, reaching 0.03 at index 8.
        /// </summary>
        private static readonly float[] MasterworkBossBonus = { 0f, .00375f, .0075f, .01125f, .015f, .01875f, .0225f, .02625f, .03f };

        /// <summary>
        /// Pickaxe damage written into every synthetic master-stroke hit. It replaces whatever
        /// pickaxe damage the real hit carried.
        /// </summary>
        internal const float MasterStrokePickaxeDamage = 1000000f;
        /// <summary>
        /// Number of area hits sent before ShatterMiningAreasDeferred yields a frame. For example,
        /// twelve areas are spread over six frames.
        /// </summary>
        internal const int MasterStrokeHitsPerFrame = 2;
        /// <summary>
        /// Seconds of real time after which a master-stroke coroutine sends no further hits. The
        /// clock starts in the frame after scheduling.
        /// </summary>
        internal const float MasterStrokeSafetyTimeout = 30f;

        /// <summary>
        /// Custom-data keys written on forged items. All of them share the LNE_Dwarf prefix, which
        /// Capture, RestoreDwarfDataExact and CopyDwarfDataToDictionary rely on to select exactly
        /// this passive's entries.
        /// </summary>
        internal const string ForgeQualityKey = "LNE_DwarfForgeQuality";
        internal const string ForgeVersionKey = "LNE_DwarfForgeVersion";
        internal const string ForgeCrafterKey = "LNE_DwarfForgeCrafter";
        internal const string ForgeStatPercentKey = "LNE_DwarfForgeStatPercent";
        internal const string ForgeDurabilityPercentKey = "LNE_DwarfForgeDurabilityPercent";
        internal const string ForgeIdKey = "LNE_DwarfForgeId";
        internal const string MasterworkNamedKey = "LNE_DwarfMasterworkNamed";
        internal const string CustomNameKey = "LNE_DwarfCustomName";
        internal const string CustomDescriptionKey = "LNE_DwarfCustomDescription";
        /// <summary>
        /// Stamped into ForgeVersionKey by RollForgeQuality and by every Capture snapshot.
        /// </summary>
        internal const string ForgeVersion = "31-SAFE-DEFERRED-MASTERSTROKE";

        /// <summary>
        /// Set by the mining prefix for one Damage call and cleared by its finalizer. The ore and
        /// damage-text patches read it to know they run inside a dwarven hit. ThreadStatic gives
        /// each thread its own value.
        /// </summary>
        [ThreadStatic] private static MiningContext _activeMiningContext;
        /// <summary>
        /// Above zero while a synthetic master-stroke hit is being delivered. The mining prefix
        /// then does nothing, so synthetic hits get no multiplier and cannot roll another master
        /// stroke.
        /// </summary>
        [ThreadStatic] private static int _masterStrokeDepth;
        /// <summary>
        /// Raised around synthetic hits so that DwarfExtraOrePatch adds no bonus ore to their
        /// drops.
        /// </summary>
        [ThreadStatic] private static bool _suppressDwarfExtraOre;
        /// <summary>
        /// Raised around synthetic hits so that DwarfMiningDamageTextPatch skips their damage
        /// numbers entirely.
        /// </summary>
        [ThreadStatic] private static bool _suppressMasterStrokeDamageText;
        /// <summary>
        /// Reentrancy counters, one for GetDamage and one per float stat getter. Only the outermost
        /// call (depth 1) adds the forge bonus, so a getter that calls itself or a sibling overload
        /// does not stack the percentage twice.
        /// </summary>
        [ThreadStatic] private static int _damageDepth;
        [ThreadStatic] private static int _armorDepth;
        [ThreadStatic] private static int _blockDepth;
        [ThreadStatic] private static int _deflectionDepth;
        [ThreadStatic] private static int _durabilityDepth;

        /// <summary>
        /// The item last tooltipped or named from the local inventory, together with the unscaled
        /// time of that event. LastTooltipItem treats it as stale after two seconds.
        /// </summary>
        private static ItemDrop.ItemData _lastTooltipInventoryItem;
        private static float _lastTooltipInventoryItemTime;

        /// <summary>
        /// Instance ids of targets with a master-stroke coroutine in flight. A second master stroke
        /// on the same target is refused until the running coroutine removes the id in its finally
        /// block. This set is shared across threads, unlike the thread-static mining state.
        /// </summary>
        private static readonly HashSet<int> _masterStrokeRunningTargets = new HashSet<int>();
        /// <summary>
        /// Object.MemberwiseClone is protected, so it is fetched by reflection to make shallow
        /// copies of HitData in CloneHitDataSafe.
        /// </summary>
        private static readonly MethodInfo _memberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The coloured title last written to the upgrade panel's recipe name.
        /// InventoryGuiUpgradeTitlePatch uses it to tell whether the label is still its own before
        /// restoring the plain name.
        /// </summary>
        private static string _lastUpgradePanelDisplayName = "";
        /// <summary>
        /// Config multiplier plus one hundredth per reward tier of the personal boss count, floored
        /// at zero. With the 1.15 fallback and a reward tier of 3, the result is 1.18.
        /// </summary>
        internal static float GetMiningDamageMultiplier(Player player) => Mathf.Max(0f,(LNE_RaceServerConfig.DwarfMiningDamageMultiplier?.Value ?? 1.15f)+.01f*LNE_DeepNorthProgress.RewardTier(GetPersonalBossCount(player)));
        /// <summary>
        /// Config chance plus 0.03 spread over seven reward tiers, clamped to 0..1. With the 0.05
        /// fallback, tier 7 gives 0.08 and tier 0 stays at 0.05.
        /// </summary>
        internal static float GetExtraOreChance(Player player) => Mathf.Clamp01((LNE_RaceServerConfig.DwarfExtraOreChance?.Value ?? .05f)+.03f*LNE_DeepNorthProgress.RewardTier(GetPersonalBossCount(player))/7f);
        private static int ExtraOreMin => Mathf.Max(0,LNE_RaceServerConfig.DwarfExtraOreMin?.Value ?? 1);
        /// <summary>
        /// Max is raised to at least Min, so a pair configured as min 4 and max 2 always yields 4
        /// ore. DwarfExtraOrePatch adds one to the upper bound because Random.Range on ints
        /// excludes it.
        /// </summary>
        private static int ExtraOreMax => Mathf.Max(ExtraOreMin,LNE_RaceServerConfig.DwarfExtraOreMax?.Value ?? 3);
        private static bool MiningPassiveEnabled => LNE_RaceServerConfig.DwarfMiningPassiveEnabled?.Value ?? true;
        /// <summary>
        /// Chance per qualifying hit, clamped to 0..1. The 0.005 fallback is one hit in two
        /// hundred.
        /// </summary>
        private static float MasterStrokeChance => Mathf.Clamp01(LNE_RaceServerConfig.DwarfMasterStrokeChance?.Value ?? .005f);
        private static bool ForgePassiveEnabled => LNE_RaceServerConfig.DwarfForgePassiveEnabled?.Value ?? true;
        private static float WellForgedChance => Mathf.Clamp01(LNE_RaceServerConfig.DwarfWellForgedChance?.Value ?? .10f);
        private static float ExceptionalChance => Mathf.Clamp01(LNE_RaceServerConfig.DwarfExceptionalChance?.Value ?? .05f);
        /// <summary>
        /// Returns whether the dwarf has credit for one boss token. DeepNorth is delegated to
        /// LNE_DeepNorthProgress. Other tokens first check an LNE_Dwarf_&lt;token&gt; entry, where
        /// any non-blank value other than 0 or false counts. Failing that, the code searches
        /// VV_PrivateKeys for the private key at the token's index. Unknown tokens and players
        /// without custom data return false.
        /// </summary>
        internal static bool HasPersonalBoss(Player player,string boss){if(player?.m_customData==null)return false;if(boss=="DeepNorth")return LNE_DeepNorthProgress.HasCredit(player,"Dwarf");int i=Array.IndexOf(BossTokens,boss);if(i<0)return false;if(player.m_customData.TryGetValue("LNE_Dwarf_"+boss,out string v)&&!string.IsNullOrWhiteSpace(v)&&v!="0"&&!v.Equals("false",StringComparison.OrdinalIgnoreCase))return true;return player.m_customData.TryGetValue("VV_PrivateKeys",out string k)&&!string.IsNullOrWhiteSpace(k)&&k.Split(',').Any(x=>string.Equals(x.Trim(),BossPrivateKeys[i],StringComparison.OrdinalIgnoreCase));}
        /// <summary>
        /// Builds a bit mask with bit i+1 set for each credited boss at index i, and lets
        /// LNE_RaceProgression turn the mask into a tier. The result indexes MasterworkBossBonus
        /// and feeds the reward-tier helpers.
        /// </summary>
        internal static int GetPersonalBossCount(Player player){int m=0;for(int i=0;i<BossTokens.Length;i++)if(HasPersonalBoss(player,BossTokens[i]))m|=LNE_RaceProgression.MaskBit(i+1);return LNE_RaceProgression.TierFromMask(m);}
        /// <summary>
        /// Base masterwork chance plus the boss bonus, clamped to 0..1. With the 0.01 fallback and
        /// a count of 4, the chance is 0.01 + 0.015 = 0.025.
        /// </summary>
        internal static float GetMasterworkChance(Player player)=>Mathf.Clamp01((LNE_RaceServerConfig.DwarfMasterworkChance?.Value ?? .01f)+MasterworkBossBonus[GetPersonalBossCount(player)]);
        /// <summary>
        /// Percent ranges for each forge grade, all floored at zero by ConfigPercent. Each Max
        /// getter is raised to its Min when configured lower, so RollForgeQuality never passes an
        /// inverted range to Random.Range.
        /// </summary>
        private static int WellForgedStatMin => ConfigPercent(LNE_RaceServerConfig.DwarfWellForgedStatMin,2);
        private static int WellForgedStatMax => Mathf.Max(WellForgedStatMin,ConfigPercent(LNE_RaceServerConfig.DwarfWellForgedStatMax,4));
        private static int WellForgedDurMin => ConfigPercent(LNE_RaceServerConfig.DwarfWellForgedDurabilityMin,3);
        private static int WellForgedDurMax => Mathf.Max(WellForgedDurMin,ConfigPercent(LNE_RaceServerConfig.DwarfWellForgedDurabilityMax,7));
        private static int ExceptionalStatMin => ConfigPercent(LNE_RaceServerConfig.DwarfExceptionalStatMin,4);
        private static int ExceptionalStatMax => Mathf.Max(ExceptionalStatMin,ConfigPercent(LNE_RaceServerConfig.DwarfExceptionalStatMax,8));
        private static int ExceptionalDurMin => ConfigPercent(LNE_RaceServerConfig.DwarfExceptionalDurabilityMin,7);
        private static int ExceptionalDurMax => Mathf.Max(ExceptionalDurMin,ConfigPercent(LNE_RaceServerConfig.DwarfExceptionalDurabilityMax,13));
        private static int MasterworkStatMin => ConfigPercent(LNE_RaceServerConfig.DwarfMasterworkStatMin,8);
        private static int MasterworkStatMax => Mathf.Max(MasterworkStatMin,ConfigPercent(LNE_RaceServerConfig.DwarfMasterworkStatMax,12));
        private static int MasterworkDurMin => ConfigPercent(LNE_RaceServerConfig.DwarfMasterworkDurabilityMin,12);
        private static int MasterworkDurMax => Mathf.Max(MasterworkDurMin,ConfigPercent(LNE_RaceServerConfig.DwarfMasterworkDurabilityMax,18));
        private static int ConfigPercent(ConfigEntry<int> entry,int fallback)
        {
            // Negative configured percentages become zero, and an absent entry uses the fallback.
            return Mathf.Max(0,entry?.Value ?? fallback);
        }

        /// <summary>
        /// Checks three sources in order and returns true on the first match. They are the cached
        /// race prefab in the player's custom data, the race item held by LNE_RacialEquipment, and
        /// the race prefab string in the networked object data. Each check has its own try, so an
        /// exception in one falls through to the next. A null player or no match returns false.
        /// </summary>
        internal static bool IsDwarf(Player player)
        {
            if (player == null)
                return false;

            try
            {
                if (player.m_customData != null
                    && player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string fastRacePrefab)
                    && SameUnityName(fastRacePrefab, DwarfRacePrefab))
                    return true;
            }
            catch { }

            try
            {
                LNE_RacialEquipment equipmentState = player.GetComponent<LNE_RacialEquipment>();
                ItemDrop.ItemData equipped = equipmentState != null ? equipmentState.CurrentRaceItem : null;
                if (equipped?.m_dropPrefab != null && SameUnityName(equipped.m_dropPrefab.name, DwarfRacePrefab))
                    return true;
            }
            catch { }

            // Last fallback: the race prefab synchronized through the player's ZDO.
            try
            {
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    ZDO zdo = player.m_nview.GetZDO();
                    string racePrefab = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    if (SameUnityName(racePrefab, DwarfRacePrefab))
                        return true;
                }
            }
            catch { }

            return false;
        }

        private static bool SameUnityName(string value, string expected)
        {
            // Blank input never matches. Only value is cleaned, so expected must already be a
            // clean name.
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected))
                return false;

            string clean = CleanName(value);
            return string.Equals(clean, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string CleanName(string value)
        {
            // Trims and removes one trailing (Clone) suffix, the marker Unity appends to
            // instantiated objects. Example: "LNE_Enano(Clone) " becomes "LNE_Enano".
            if (string.IsNullOrWhiteSpace(value))
                return "";

            string result = value.Trim();
            if (result.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                result = result.Substring(0, result.Length - "(Clone)".Length).Trim();
            return result;
        }

        // ------------------------------------------------------------------
        // Direct mining hooks. One context per valid dwarven hit keeps the
        // master stroke roll and the bonus ore in the same gameplay event.
        // ------------------------------------------------------------------

        private sealed class MiningContext
        {
            /// <summary>
            /// The hitting dwarf. Used for reward-tier lookups, for local-only messages and as the
            /// coroutine host.
            /// </summary>
            internal Player Player;
            internal Component Target;
            /// <summary>
            /// Set when the roll succeeds and the clone exists, and cleared again if scheduling
            /// fails. While true, DwarfExtraOrePatch adds no ore for this hit.
            /// </summary>
            internal bool MasterStroke;
            /// <summary>
            /// Set only after the coroutine has started. From then on the damage-text patch hides
            /// numbers for this context.
            /// </summary>
            internal bool MasterStrokeExecuted;
            /// <summary>
            /// Clone taken in the prefix after the damage multiplier was applied. The coroutine
            /// clones it again for each synthetic hit.
            /// </summary>
            internal HitData MasterStrokeHit;
        }

        private sealed class MiningAreaTarget
        {
            /// <summary>
            /// The area index returned by the target's GetAreaIndex, the collider it came from, and
            /// the point to aim at. The point is the collider's bounds centre, or the original hit
            /// point when the bounds cannot be read.
            /// </summary>
            internal int Index;
            internal Collider Collider;
            internal Vector3 Point;
        }

        /// <summary>
        /// Returns the first HitData among a patched method's arguments, or null. This lets every
        /// Damage overload be handled whatever its parameter order.
        /// </summary>
        private static HitData FindHitData(object[] args)
        {
            if (args == null)
                return null;
            foreach (object arg in args)
            {
                HitData hit = arg as HitData;
                if (hit != null)
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// Compares the hit's tool tier with the target's m_minToolTier, read by reflection. A
        /// target without that member, or any failure reading or converting it, counts as enough
        /// tier. The passive is withheld only when the tier is known to be too low.
        /// </summary>
        private static bool HasEnoughToolTier(Component target, HitData hit)
        {
            if (target == null || hit == null)
                return false;
            try
            {
                object rawTier = GetMiningMemberValue(target, "m_minToolTier");
                if (rawTier == null)
                    return true;
                int minToolTier = Convert.ToInt32(rawTier);
                return hit.m_toolTier >= minToolTier;
            }
            catch { return true; }
        }

        /// <summary>
        /// Shallow copy through MemberwiseClone. Returns null instead of throwing when cloning
        /// fails, and every caller treats null as a reason to stop.
        /// </summary>
        private static HitData CloneHitDataSafe(HitData source)
        {
            if (source == null || _memberwiseCloneMethod == null)
                return null;
            try
            {
                return _memberwiseCloneMethod.Invoke(source, null) as HitData;
            }
            catch { return null; }
        }

        /// <summary>
        /// Registers the target id first, so a target already being shattered is refused. Then it
        /// starts the coroutine on the hitting player. Every failure after the id was added removes
        /// it again; otherwise the target would stay blocked for later master strokes.
        /// </summary>
        private static bool TryScheduleMasterStroke(MiningContext context)
        {
            if (context == null || context.Target == null || context.MasterStrokeHit == null)
                return false;

            int targetId;
            try { targetId = context.Target.GetInstanceID(); }
            catch { return false; }

            if (!_masterStrokeRunningTargets.Add(targetId))
                return false;

            // Player is a MonoBehaviour, so it can host the coroutine.
            MonoBehaviour runner = context.Player;
            if (runner == null)
            {
                _masterStrokeRunningTargets.Remove(targetId);
                return false;
            }

            try
            {
                runner.StartCoroutine(ExecuteMasterStrokeDeferred(context.Target, context.MasterStrokeHit, targetId));
                return true;
            }
            catch (Exception ex)
            {
                _masterStrokeRunningTargets.Remove(targetId);
                LNE_Logger.Debug("[LNE Dwarf] No se pudo iniciar Golpe Maestro: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Waits one frame so the original Damage call and its patches have finished. It then
        /// dispatches by the target's runtime type name: MineRock5 and MineRock are shattered area
        /// by area, and Destructible types take one synthetic Damage call. Any other type is left
        /// alone. The outer finally releases the target id on every exit path of the iterator.
        /// </summary>
        private static IEnumerator ExecuteMasterStrokeDeferred(Component target, HitData hit, int targetId)
        {
            yield return null;
            // The timeout clock starts after the one-frame wait.
            float startTime = Time.realtimeSinceStartup;
            try
            {
                if (target == null || hit == null)
                    yield break;

                string typeName = target.GetType().Name ?? "";
                if (string.Equals(typeName, "MineRock5", StringComparison.OrdinalIgnoreCase))
                {
                    yield return ShatterMiningAreasDeferred(target, hit, "RPC_Damage", true, startTime);
                    yield break;
                }
                if (string.Equals(typeName, "MineRock", StringComparison.OrdinalIgnoreCase))
                {
                    yield return ShatterMiningAreasDeferred(target, hit, "Hit", false, startTime);
                    yield break;
                }
                if (typeName.IndexOf("Destructible", StringComparison.OrdinalIgnoreCase) < 0)
                    yield break;
                // Lets the Destructible path honour the same timeout as the area path.
                if (Time.realtimeSinceStartup - startTime > MasterStrokeSafetyTimeout)
                    yield break;

                MethodInfo damage = AccessTools.Method(target.GetType(), "Damage", new Type[] { typeof(HitData) });
                if (damage == null || target == null)
                    yield break;
                HitData synthetic = CloneHitDataSafe(hit);
                if (synthetic == null)
                    yield break;
                synthetic.m_damage.m_pickaxe = MasterStrokePickaxeDamage;

                // Depth and suppression flags bracket the synthetic call so that the mining
                // prefix, the ore patch and the damage-text patch ignore it. Previous flag values
                // are restored rather than cleared, so an enclosing suppression stays in force.
                _masterStrokeDepth++;
                bool previousSuppressOre = _suppressDwarfExtraOre;
                bool previousSuppressText = _suppressMasterStrokeDamageText;
                _suppressDwarfExtraOre = true;
                _suppressMasterStrokeDamageText = true;
                try
                {
                    damage.Invoke(target, new object[] { synthetic });
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE Dwarf] Golpe Maestro Destructible omitido: " + (ex.InnerException?.Message ?? ex.Message));
                }
                finally
                {
                    _suppressMasterStrokeDamageText = previousSuppressText;
                    _suppressDwarfExtraOre = previousSuppressOre;
                    _masterStrokeDepth--;
                }
            }
            finally
            {
                _masterStrokeRunningTargets.Remove(targetId);
            }
        }

        /// <summary>
        /// Collects one entry per distinct area index, then sends a cloned hit to each area through
        /// the target's network view. Before every area it checks the timeout, that the target
        /// still exists and that its network view is valid, because earlier hits can remove the
        /// rock. Any failed check ends the coroutine.
        /// </summary>
        private static IEnumerator ShatterMiningAreasDeferred(Component target, HitData sourceHit, string rpcName, bool setupColliders, float startTime)
        {
            if (target == null || sourceHit == null)
                yield break;

            Type type = target.GetType();
            // Requested only for MineRock5. Its SetupColliders is invoked first, and a failure or
            // absent method is ignored.
            if (setupColliders)
            {
                try
                {
                    MethodInfo setup = AccessTools.Method(type, "SetupColliders", Type.EmptyTypes);
                    setup?.Invoke(target, null);
                }
                catch { }
            }

            MethodInfo getAreaIndex = AccessTools.Method(type, "GetAreaIndex", new Type[] { typeof(Collider) });
            // Without GetAreaIndex no area index can be resolved, so nothing is hit.
            if (getAreaIndex == null)
                yield break;

            List<Collider> colliders = GetMiningAreaColliders(target);
            if (colliders.Count == 0)
                yield break;

            List<MiningAreaTarget> areas = new List<MiningAreaTarget>();
            HashSet<int> seen = new HashSet<int>();
            foreach (Collider collider in colliders)
            {
                if (collider == null)
                    continue;

                int areaIndex;
                try
                {
                    object rawIndex = getAreaIndex.Invoke(target, new object[] { collider });
                    areaIndex = rawIndex != null ? Convert.ToInt32(rawIndex) : -1;
                }
                catch { continue; }

                // A negative index means the collider maps to no area. The seen set drops
                // colliders that map to an area already collected, so each area is hit once.
                if (areaIndex < 0 || !seen.Add(areaIndex))
                    continue;

                Vector3 point = sourceHit.m_point;
                try { point = collider.bounds.center; }
                catch { }
                areas.Add(new MiningAreaTarget { Index = areaIndex, Collider = collider, Point = point });
            }
            if (areas.Count == 0)
                yield break;

            int processedThisFrame = 0;
            foreach (MiningAreaTarget area in areas)
            {
                if (Time.realtimeSinceStartup - startTime > MasterStrokeSafetyTimeout)
                {
                    LNE_Logger.Debug("[LNE Dwarf] Golpe Maestro detenido por safety timeout.");
                    yield break;
                }
                if (target == null)
                    yield break;
                ZNetView nview = GetMiningZNetView(target);
                if (nview == null || !nview.IsValid())
                    yield break;
                HitData hit = CloneHitDataSafe(sourceHit);
                if (hit == null)
                    yield break;

                // Each area gets its own clone aimed at its own collider and point, so no HitData
                // instance is reused from one area to the next.
                hit.m_hitCollider = area.Collider;
                hit.m_point = area.Point;
                hit.m_damage.m_pickaxe = MasterStrokePickaxeDamage;

                _masterStrokeDepth++;
                bool previousSuppressOre = _suppressDwarfExtraOre;
                bool previousSuppressText = _suppressMasterStrokeDamageText;
                _suppressDwarfExtraOre = true;
                _suppressMasterStrokeDamageText = true;
                try
                {
                    // The area index goes with the hit as the second argument of the named RPC.
                    nview.InvokeRPC(rpcName, hit, area.Index);
                }
                catch (Exception ex)
                {
                    LNE_Logger.Debug("[LNE Dwarf] Golpe Maestro omitio area " + area.Index + ": " + (ex.InnerException?.Message ?? ex.Message));
                }
                finally
                {
                    _suppressMasterStrokeDamageText = previousSuppressText;
                    _suppressDwarfExtraOre = previousSuppressOre;
                    _masterStrokeDepth--;
                }

                // Yields after every MasterStrokeHitsPerFrame hits to spread the work over frames.
                // With twelve areas and two hits per frame, the last hit goes out five frames
                // after the first.
                processedThisFrame++;
                if (processedThisFrame >= MasterStrokeHitsPerFrame)
                {
                    processedThisFrame = 0;
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Reads m_hitAreas by reflection and accepts either colliders or entries that expose an
        /// m_collider member. If that yields nothing, it falls back to every collider under the
        /// target, inactive ones included.
        /// </summary>
        private static List<Collider> GetMiningAreaColliders(Component target)
        {
            List<Collider> result = new List<Collider>();
            if (target == null)
                return result;

            IEnumerable hitAreas = GetMiningMemberValue(target, "m_hitAreas") as IEnumerable;
            if (hitAreas != null)
            {
                foreach (object area in hitAreas)
                {
                    if (area == null)
                        continue;
                    if (area is Collider direct)
                    {
                        result.Add(direct);
                        continue;
                    }
                    if (GetMiningMemberValue(area, "m_collider") is Collider nested)
                        result.Add(nested);
                }
            }

            if (result.Count == 0)
            {
                try { result.AddRange(target.GetComponentsInChildren<Collider>(true).Where(c => c != null)); }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Looks up an instance field first, then a readable property, through AccessTools so
        /// non-public members are found too. Returns null when neither exists or reading fails.
        /// </summary>
        private static object GetMiningMemberValue(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrEmpty(memberName))
                return null;

            Type type = instance.GetType();
            try
            {
                FieldInfo field = AccessTools.Field(type, memberName);
                if (field != null)
                    return field.GetValue(instance);
            }
            catch { }
            try
            {
                PropertyInfo property = AccessTools.Property(type, memberName);
                if (property != null && property.CanRead)
                    return property.GetValue(instance, null);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Prefers the target's own m_nview member and falls back to a ZNetView component on the
        /// same object.
        /// </summary>
        private static ZNetView GetMiningZNetView(Component target)
        {
            if (target == null)
                return null;
            try
            {
                if (GetMiningMemberValue(target, "m_nview") is ZNetView nview)
                    return nview;
            }
            catch { }
            try { return target.GetComponent<ZNetView>(); }
            catch { return null; }
        }

        [HarmonyPatch]
        private static class DwarfMiningDamagePatch
        {
            /// <summary>
            /// Collects every Damage method declared on MineRock5, MineRock and Destructible that
            /// takes a HitData parameter. Types not found at runtime are skipped, and the HashSet
            /// keeps each method only once.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                HashSet<MethodBase> targets = new HashSet<MethodBase>();
                string[] typeNames = { "MineRock5", "MineRock", "Destructible" };
                foreach (string typeName in typeNames)
                {
                    Type type = AccessTools.TypeByName(typeName);
                    if (type == null)
                        continue;

                    foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                    {
                        if (!string.Equals(method.Name, "Damage", StringComparison.Ordinal))
                            continue;

                        if (method.GetParameters().Any(p => p.ParameterType == typeof(HitData)))
                            targets.Add(method);
                    }
                }
                return targets;
            }

            /// <summary>
            /// Acts only for the outermost real hit: the passive must be on, no other mining
            /// context may be active, and no synthetic hit may be running. It then requires a
            /// pickaxe-skill hit by a dwarf on a valid mining target, with positive pickaxe damage
            /// and enough tool tier. The original always runs; the prefix only scales damage and
            /// publishes the context.
            /// </summary>
            static bool Prefix(object __instance, object[] __args, out MiningContext __state)
            {
                __state = null;
                if (!MiningPassiveEnabled || _activeMiningContext != null || _masterStrokeDepth > 0)
                    return true;

                HitData hit = FindHitData(__args);
                if (hit == null || hit.m_skill != Skills.SkillType.Pickaxes)
                    return true;

                Player player = null;
                try { player = hit.GetAttacker() as Player; }
                catch { }
                if (!IsDwarf(player))
                    return true;

                Component target = __instance as Component;
                if (!IsValidMiningTarget(target))
                    return true;

                if (hit.m_damage.m_pickaxe <= 0f)
                    return true;
                if (!HasEnoughToolTier(target, hit))
                    return true;

                // A miss cannot receive damage or an extra ore roll.
                hit.m_damage.m_pickaxe *= GetMiningDamageMultiplier(player);

                // Rolled once per qualifying hit, after the multiplier. A failed clone cancels the
                // roll.
                bool rolledMasterStroke = UnityEngine.Random.value < MasterStrokeChance;
                // Clone while the damaging hit is still pristine. Never retain this
                // mutable HitData instance after the real damage call returns.
                HitData masterStrokeHit = rolledMasterStroke ? CloneHitDataSafe(hit) : null;
                if (rolledMasterStroke && masterStrokeHit == null)
                    rolledMasterStroke = false;
                __state = new MiningContext { Player = player, Target = target, MasterStroke = rolledMasterStroke, MasterStrokeHit = masterStrokeHit };
                // Published so that drop lists and damage texts produced during this Damage call
                // can recognise a dwarven hit.
                _activeMiningContext = __state;
                return true;
            }

            /// <summary>
            /// Runs after the real hit. When scheduling succeeds, it marks the context executed and
            /// shows the centre-screen message to the local dwarf. When scheduling fails, it clears
            /// MasterStroke on the context.
            /// </summary>
            static void Postfix(MiningContext __state)
            {
                if (__state?.MasterStroke != true || __state.MasterStrokeHit == null)
                    return;

                // Schedule a bounded coroutine on the attacking player after the real hit
                // finishes, so every synthetic hit runs outside the original patched call.
                if (TryScheduleMasterStroke(__state))
                {
                    __state.MasterStrokeExecuted = true;
                    ShowMasterStrokeFeedback(__state.Player);
                    LNE_Logger.Debug("[LNE Dwarf] GOLPE MAESTRO programado sobre " + (__state.Target != null ? __state.Target.gameObject.name : "<null>"));
                }
                else
                {
                    __state.MasterStroke = false;
                }
            }

            /// <summary>
            /// Harmony runs finalizers even when the original throws, so the thread-static context
            /// is always cleared. ReferenceEquals leaves any other context in place. The exception
            /// is returned unchanged, so it still propagates.
            /// </summary>
            static Exception Finalizer(Exception __exception, MiningContext __state)
            {
                if (__state != null && ReferenceEquals(_activeMiningContext, __state))
                    _activeMiningContext = null;
                return __exception;
            }
        }

        [HarmonyPatch]
        private static class DwarfMiningDamageTextPatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Targets every ShowText overload declared on DamageText.
                return AccessTools.GetDeclaredMethods(typeof(DamageText))
                    .Where(m => string.Equals(m.Name, "ShowText", StringComparison.Ordinal));
            }

            /// <summary>
            /// Returning false skips the original, so no number appears. Numbers are dropped for
            /// synthetic hits, and for a local dwarven context whose master stroke is scheduled or
            /// being delivered. Hits by other players, or outside any mining context, pass
            /// untouched.
            /// </summary>
            static bool Prefix(object[] __args)
            {
                if (_suppressMasterStrokeDamageText)
                    return false;

                MiningContext context = _activeMiningContext;
                if (context == null || context.Player == null || context.Player != Player.m_localPlayer || __args == null)
                    return true;
                if (context.MasterStrokeExecuted || (_masterStrokeDepth > 0 && context.MasterStroke))
                    return false;

                // Empty misses still show a number, so require positive damage
                // before softening that invocation's enum tag.
                bool hasPositiveDamage = __args.Any(a =>
                    (a is float f && f > .001f) ||
                    (a is double d && d > .001));
                if (!hasPositiveDamage)
                    return true;

                // Keep the damage number visible. Only the first enum tag is set to Weak.
                for (int i = 0; i < __args.Length; i++)
                {
                    object arg = __args[i];
                    if (arg == null || !arg.GetType().IsEnum)
                        continue;

                    string[] names = Enum.GetNames(arg.GetType());
                    string weak = names.FirstOrDefault(n => n.Equals("Weak", StringComparison.OrdinalIgnoreCase));
                    if (string.IsNullOrEmpty(weak))
                        continue;

                    // Writing into __args changes the argument the original receives. The break
                    // stops after the first enum that parsed.
                    try { __args[i] = Enum.Parse(arg.GetType(), weak); }
                    catch { continue; }
                    break;
                }

                return true;
            }
        }

        [HarmonyPatch]
        private static class DwarfExtraOrePatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Patches the GetDropList overloads that return a list of prefabs, so bonus ore is
                // added to the list the caller receives.
                return AccessTools.GetDeclaredMethods(typeof(DropTable))
                    .Where(m => m.Name == "GetDropList" && m.ReturnType == typeof(List<GameObject>));
            }

            /// <summary>
            /// Acts only inside a dwarven mining context, and never for synthetic hits or for a hit
            /// that rolled a master stroke. It picks one ore prefab from the existing drops at
            /// random and appends ExtraOreMin to ExtraOreMax copies of it. Example with the
            /// fallbacks: copper ore is in the list, the 0.05 roll passes and Random.Range(1, 4)
            /// returns 2, so two more copper entries are added.
            /// </summary>
            static void Postfix(ref List<GameObject> __result)
            {
                MiningContext context = _activeMiningContext;
                if (context == null || __result == null || __result.Count == 0)
                    return;
                if (_suppressDwarfExtraOre || context.MasterStrokeExecuted || context.MasterStroke)
                    return;

                // A drop list without any ore prefab never receives bonus ore.
                List<GameObject> ores = __result.Where(IsOrePrefab).ToList();
                if (ores.Count == 0 || UnityEngine.Random.value >= GetExtraOreChance(context.Player))
                    return;

                GameObject ore = ores[UnityEngine.Random.Range(0, ores.Count)];
                int amount = UnityEngine.Random.Range(ExtraOreMin, ExtraOreMax + 1);
                for (int i = 0; i < amount; i++)
                    __result.Add(ore);

                string oreName = GetOreDisplayName(ore);
                ShowLocalMiningMessage(context.Player, "<color=#FFB84A><b>[ " + T("Hallazgo Enano", LNE_Localization.English("Dwarven Find")) + ": +" + amount + " " + oreName + " ]</b></color>", MessageHud.MessageType.TopLeft);
                LNE_Logger.Debug("[LNE Dwarf] Hallazgo mineral: +" + amount + " " + ore.name);
            }
        }

        private static void ShowMasterStrokeFeedback(Player player)
        {
            ShowLocalMiningMessage(player, "<color=#FFB84A><b>[ " + T("GOLPE MAESTRO",LNE_Localization.English("MASTER STROKE")) + " ]</b></color>", MessageHud.MessageType.Center);
        }

        /// <summary>
        /// Messages appear only for the local player. The ✦ glyph is replaced by an asterisk.
        /// Player.Message is tried first, and if it throws, the message goes to MessageHud
        /// directly.
        /// </summary>
        private static void ShowLocalMiningMessage(Player player, string message, MessageHud.MessageType type)
        {
            if (player == null || player != Player.m_localPlayer || string.IsNullOrWhiteSpace(message))
                return;

            message = message.Replace("✦", "*");
            try { player.Message(type, message); return; }
            catch { }

            try { MessageHud.instance?.ShowMessage(type,message,0,null,false,true); }
            catch { }
        }

        /// <summary>
        /// Prefers the localized item name from the prefab's ItemDrop and falls back to the cleaned
        /// prefab name. A null prefab yields the localized word for ore.
        /// </summary>
        private static string GetOreDisplayName(GameObject prefab)
        {
            if (prefab == null)
                return T("mineral",LNE_Localization.English("ore"));
            try
            {
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                string sharedName = itemDrop?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrWhiteSpace(sharedName))
                {
                    string localized = LocalizeSafe(sharedName);
                    if (!string.IsNullOrWhiteSpace(localized))
                        return localized;
                }
            }
            catch { }
            return CleanName(prefab.name);
        }

        /// <summary>
        /// Any component whose type name contains MineRock qualifies. Other targets, such as
        /// Destructible ones, qualify only when their object name contains one of the listed words,
        /// compared as lowercase substrings.
        /// </summary>
        private static bool IsValidMiningTarget(Component target)
        {
            if (target == null)
                return false;
            string typeName = target.GetType().Name ?? "";
            if (typeName.IndexOf("MineRock", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            string name = (target.gameObject != null ? target.gameObject.name : target.name) ?? "";
            string lower = name.ToLowerInvariant();
            return lower.Contains("copper") || lower.Contains("tin") || lower.Contains("silver") || lower.Contains("mudpile") || lower.Contains("iron") || lower.Contains("scrap") || lower.Contains("flametal") || lower.Contains("meteorite") || lower.Contains("obsidian") || lower.Contains("beskar") || lower.Contains("oro") || lower.Contains("chatarra") || lower.Contains("ore") || lower.Contains("mineral");
        }

        /// <summary>
        /// Checks the cleaned prefab name for ore-related substrings first, then the item's shared
        /// name token. In the token, plain ore counts only as " ore" or as a $item_ore prefix.
        /// </summary>
        private static bool IsOrePrefab(GameObject prefab)
        {
            if (prefab == null)
                return false;
            string name = CleanName(prefab.name).ToLowerInvariant();
            if (name.Contains("copper") || name.Contains("tin") || name.Contains("iron") || name.Contains("silver") || name.Contains("blackmetal") || name.Contains("flametal") || name.Contains("obsidian") || name.Contains("beskar") || name.Contains("oro") || name.Contains("chatarra") || name.Contains("ore") || name.Contains("scrap"))
                return true;
            try
            {
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                string sharedName = (drop?.m_itemData?.m_shared?.m_name ?? "").ToLowerInvariant();
                return sharedName.Contains("copper") || sharedName.Contains("tin") || sharedName.Contains("iron") || sharedName.Contains("silver") || sharedName.Contains("blackmetal") || sharedName.Contains("flametal") || sharedName.Contains("obsidian") || sharedName.Contains("beskar") || sharedName.Contains("oro") || sharedName.Contains("chatarra") || sharedName.Contains(" ore") || sharedName.StartsWith("$item_ore", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // Dwarven forging: Normal / Bien Forjada / Excepcional / Obra Maestra.
        // ------------------------------------------------------------------

        internal enum DwarfForgeQuality
        {
            /// <summary>
            /// Stored in custom data as its integer value. GetForgeQuality reads anything outside
            /// 0..3 as Normal.
            /// </summary>
            Normal = 0,
            WellForged = 1,
            Exceptional = 2,
            Masterwork = 3
        }

        private sealed class ForgeSnapshot
        {
            /// <summary>
            /// Taken before DoCrafting runs: the item reference, its identity (prefab, shared name,
            /// quality, variant), its forge id, and a copy of every LNE_Dwarf entry to write back
            /// after the upgrade.
            /// </summary>
            internal ItemDrop.ItemData Item;
            internal GameObject DropPrefab;
            internal string SharedName;
            internal int Quality;
            internal int Variant;
            internal string ForgeId;
            internal Dictionary<string, string> DwarfData;
        }

        private sealed class CraftSnapshot
        {
            /// <summary>
            /// The crafter, the inventory contents before DoCrafting, and whether the craft
            /// upgrades a marked item. It also records whether the crafter is a dwarf with the
            /// forge passive on, and holds the snapshot of the upgraded item.
            /// </summary>
            internal Player Player;
            internal HashSet<ItemDrop.ItemData> ExistingItems;
            internal bool WasUpgrade;
            internal bool IsDwarfCrafter;
            internal ForgeSnapshot UpgradeSource;
        }

        /// <summary>
        /// Reads the GUI's m_craftUpgradeItem. The reference is used as it is when it sits in the
        /// local inventory. Otherwise it is resolved by forge id, and only a single match is
        /// accepted.
        /// </summary>
        private static ItemDrop.ItemData TryGetUpgradeItemForCrafting(InventoryGui gui)
        {
            if (gui == null)
                return null;

            try
            {
                System.Reflection.FieldInfo field = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
                ItemDrop.ItemData item = field?.GetValue(gui) as ItemDrop.ItemData;
                if (item == null)
                    return null;

                if (IsInLocalInventory(item))
                    return item;

                // The captured object may be a stale copy that still carries Dwarf custom
                // data. Re-resolve only by its immutable local ForgeId; if that id is absent
                // or not unique, return null instead of selecting an arbitrary equal item.
                string forgeId = GetForgeId(item);
                if (!string.IsNullOrWhiteSpace(forgeId) && Player.m_localPlayer != null)
                {
                    List<ItemDrop.ItemData> matches = Player.m_localPlayer.GetInventory().GetAllItems()
                        .Where(x => x != null && string.Equals(GetForgeId(x), forgeId, StringComparison.Ordinal))
                        .ToList();
                    if (matches.Count == 1)
                        return matches[0];
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Selection recorded by CaptureExactUpgradeSelectionPatch: the item, its forge id for
        /// re-resolving it when the reference has left the inventory, and the capture time.
        /// </summary>
        private static ItemDrop.ItemData _exactUpgradeSelectionItem;
        private static string _exactUpgradeSelectionForgeId = "";
        private static float _exactUpgradeSelectionTime;

        [HarmonyPatch(typeof(InventoryGui), "SetupUpgradeItem")]
        private static class CaptureExactUpgradeSelectionPatch
        {
            /// <summary>
            /// Last priority runs this after other SetupUpgradeItem postfixes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(InventoryGui __instance,ItemDrop.ItemData item)
            {
                if (__instance == null)
                    return;
                SetExactUpgradeSelection(item);
            }
        }

        private static void SetExactUpgradeSelection(ItemDrop.ItemData item)
        {
            _exactUpgradeSelectionItem = item;
            _exactUpgradeSelectionForgeId = GetForgeId(item);
            _exactUpgradeSelectionTime = Time.unscaledTime;
        }

        private static void ClearExactUpgradeSelection()
        {
            _exactUpgradeSelectionItem = null;
            _exactUpgradeSelectionForgeId = "";
            _exactUpgradeSelectionTime = 0f;
        }

        /// <summary>
        /// Returns the captured item while it is still in the local inventory. Otherwise it looks
        /// the item up by forge id and, on a unique match, caches the new reference so later
        /// lookups take the fast path.
        /// </summary>
        private static ItemDrop.ItemData TryGetCapturedUpgradeSelection()
        {
            ItemDrop.ItemData item = _exactUpgradeSelectionItem;
            if (item == null)
                return null;
            if (IsInLocalInventory(item))
                return item;
            if (!string.IsNullOrWhiteSpace(_exactUpgradeSelectionForgeId) && Player.m_localPlayer != null)
            {
                try
                {
                    List<ItemDrop.ItemData> matches = Player.m_localPlayer.GetInventory().GetAllItems()
                        .Where(x => x != null && string.Equals(GetForgeId(x), _exactUpgradeSelectionForgeId, StringComparison.Ordinal))
                        .ToList();
                    if (matches.Count == 1)
                    {
                        _exactUpgradeSelectionItem = matches[0];
                        return matches[0];
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns null when neither source yields an inventory item, so the preview injection is
        /// skipped instead of guessing.
        /// </summary>
        private static ItemDrop.ItemData TryGetUpgradeItemForPreview(InventoryGui gui)
        {
            if (gui == null)
                return null;
            try
            {
                // Prefer the captured upgrade selection, then the exact item of the
                // selected recipe when it is in the local inventory.
                ItemDrop.ItemData item = TryGetCapturedUpgradeSelection();
                if (item != null)
                    return item;

                ItemDrop.ItemData selected = TryGetSelectedRecipeItem(gui);
                if (selected != null && IsInLocalInventory(selected))
                    return selected;
            }
            catch (Exception ex) { LNE_Logger.Debug("[LNE Dwarf] Upgrade preview exact selection: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Finds the ItemData of the selected recipe entry by reflection. It tries a property named
        /// ItemData, then a field of that name, then any ItemData-typed field whose name contains
        /// item. Returns null with no selection or no match.
        /// </summary>
        private static ItemDrop.ItemData TryGetSelectedRecipeItem(InventoryGui gui)
        {
            if (gui == null)
                return null;

            try
            {
                System.Reflection.FieldInfo selectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
                object selected = selectedField?.GetValue(gui);
                if (selected == null)
                    return null;

                // The selected recipe entry exposes its ItemData as a property or a field.
                Type selectedType = selected.GetType();

                System.Reflection.PropertyInfo property = selectedType.GetProperty("ItemData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property != null && typeof(ItemDrop.ItemData).IsAssignableFrom(property.PropertyType))
                {
                    ItemDrop.ItemData item = property.GetValue(selected, null) as ItemDrop.ItemData;
                    if (item != null)
                        return item;
                }

                System.Reflection.FieldInfo field = selectedType.GetField("ItemData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null && typeof(ItemDrop.ItemData).IsAssignableFrom(field.FieldType))
                {
                    ItemDrop.ItemData item = field.GetValue(selected) as ItemDrop.ItemData;
                    if (item != null)
                        return item;
                }

                foreach (System.Reflection.FieldInfo itemField in selectedType.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (!typeof(ItemDrop.ItemData).IsAssignableFrom(itemField.FieldType))
                        continue;
                    if (itemField.Name.IndexOf("ItemData", StringComparison.OrdinalIgnoreCase) < 0 &&
                        itemField.Name.IndexOf("item", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    ItemDrop.ItemData item = itemField.GetValue(selected) as ItemDrop.ItemData;
                    if (item != null)
                        return item;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns an empty string, never null, for items without a forge id, so callers can
        /// compare with string.Equals directly.
        /// </summary>
        internal static string GetForgeId(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null && item.m_customData.TryGetValue(ForgeIdKey, out string id) && !string.IsNullOrWhiteSpace(id))
                return id;
            return "";
        }

        /// <summary>Assigns a stable id before an upgrade.</summary>
        private static string EnsureForgeId(ItemDrop.ItemData item)
        {
            // An existing id is kept. Only an item without one gets a new GUID in N format (32 hex
            // digits, no dashes), written straight into its custom data.
            if (item == null)
                return "";
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
            string id = GetForgeId(item);
            if (!string.IsNullOrWhiteSpace(id))
                return id;
            id = Guid.NewGuid().ToString("N");
            item.m_customData[ForgeIdKey] = id;
            return id;
        }

        /// <summary>
        /// Writes a forge id onto the source item if it has none, so the upgraded item can be found
        /// again by that id. The snapshot copies only LNE_Dwarf entries and then overwrites the id
        /// and version entries with current values.
        /// </summary>
        private static ForgeSnapshot Capture(ItemDrop.ItemData item)
        {
            if (item == null)
                return null;
            string id = EnsureForgeId(item);
            var snapshot = new ForgeSnapshot
            {
                Item = item,
                DropPrefab = item.m_dropPrefab,
                SharedName = item.m_shared?.m_name ?? "",
                Quality = item.m_quality,
                Variant = item.m_variant,
                ForgeId = id,
                DwarfData = new Dictionary<string, string>()
            };
            if (item.m_customData != null)
            {
                foreach (var pair in item.m_customData)
                    if (pair.Key != null && pair.Key.StartsWith("LNE_Dwarf", StringComparison.Ordinal))
                        snapshot.DwarfData[pair.Key] = pair.Value;
            }
            snapshot.DwarfData[ForgeIdKey] = id;
            snapshot.DwarfData[ForgeVersionKey] = ForgeVersion;
            return snapshot;
        }

        /// <summary>
        /// Identifies the item DoCrafting upgraded, which must have a quality at least one above
        /// the snapshot. It tries the same object still in the inventory, then a single item with
        /// the same forge id, then a single item absent before the craft with the same variant and
        /// identity. Ambiguity or no match returns null, so nothing gets tagged.
        /// </summary>
        private static ItemDrop.ItemData FindExactUpgradedItem(Inventory inv, ForgeSnapshot source, HashSet<ItemDrop.ItemData> before)
        {
            if (inv == null || source == null)
                return null;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            int expectedQuality = source.Quality + 1;
            if (source.Item != null && all.Contains(source.Item) && source.Item.m_quality >= expectedQuality)
                return source.Item;

            if (!string.IsNullOrWhiteSpace(source.ForgeId))
            {
                var byForgeId = all.Where(x => x != null && x.m_quality >= expectedQuality && string.Equals(GetForgeId(x), source.ForgeId, StringComparison.Ordinal)).ToList();
                if (byForgeId.Count == 1)
                    return byForgeId[0];
                if (byForgeId.Count > 1)
                    LNE_Logger.Debug("[LNE Dwarf] ForgeId duplicado durante upgrade: " + source.ForgeId + " | candidatos=" + byForgeId.Count + ". Se evita seleccionar una pieza arbitraria.");
            }

            // Equal-looking items do not all carry a ForgeId. If several equal copies
            // exist, choosing one by enumeration order could mark the wrong item, so
            // only a unique new candidate is accepted.
            List<ItemDrop.ItemData> candidates = all.Where(x => x != null && (before == null || !before.Contains(x))
                && x.m_quality >= expectedQuality && x.m_variant == source.Variant && SameIdentity(x, source)).ToList();
            if (candidates.Count == 1)
                return candidates[0];
            if (candidates.Count > 1)
                LNE_Logger.Debug("[LNE Dwarf] Upgrade ambiguo: aparecieron " + candidates.Count + " candidatos nuevos para ForgeId=" + source.ForgeId + ". Se cancela la copia para no contaminar otra pieza.");
            return null;
        }

        /// <summary>
        /// Matches the same prefab object, or prefab names that are equal once (Clone) is stripped.
        /// Otherwise it falls back to equal shared names, where an empty source name never matches.
        /// </summary>
        private static bool SameIdentity(ItemDrop.ItemData item, ForgeSnapshot source)
        {
            if (item == null || source == null)
                return false;
            // Compare drop prefabs first, then the shared name.
            if (source.DropPrefab != null && item.m_dropPrefab != null)
            {
                if (ReferenceEquals(source.DropPrefab, item.m_dropPrefab))
                    return true;
                if (string.Equals(CleanName(source.DropPrefab.name), CleanName(item.m_dropPrefab.name), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            string shared = item.m_shared?.m_name ?? "";
            return !string.IsNullOrEmpty(source.SharedName) && shared == source.SharedName;
        }

        /// <summary>
        /// Removes every LNE_Dwarf entry from the upgraded item before writing the snapshot, so
        /// stale marks cannot mix with restored ones. Entries with other prefixes are left
        /// untouched.
        /// </summary>
        private static void RestoreDwarfDataExact(ItemDrop.ItemData item, ForgeSnapshot source)
        {
            if (item == null || source?.DwarfData == null)
                return;
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
            var keys = item.m_customData.Keys.Where(k => k != null && k.StartsWith("LNE_Dwarf", StringComparison.Ordinal)).ToList();
            foreach (string key in keys)
                item.m_customData.Remove(key);
            foreach (var pair in source.DwarfData)
                item.m_customData[pair.Key] = pair.Value;
            if (!string.IsNullOrWhiteSpace(source.ForgeId))
                item.m_customData[ForgeIdKey] = source.ForgeId;
        }

        /// <summary>
        /// Compares the item type by its enum name. Armour pieces, shields, one- and two-handed
        /// weapons and bows qualify; anything else qualifies only if its skill is Pickaxes.
        /// </summary>
        private static bool IsForgeEligible(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
                return false;
            var type = item.m_shared.m_itemType.ToString();
            if (type == "Helmet" || type == "Chest" || type == "Legs" || type == "Shoulder" || type == "Shield")
                return true;
            if (type == "OneHandedWeapon" || type == "Bow" || type == "TwoHandedWeapon" || type == "TwoHandedWeaponLeft")
                return true;
            try { return item.m_shared.m_skillType == Skills.SkillType.Pickaxes; }
            catch { return false; }
        }

        /// <summary>
        /// An item counts as forged as soon as it carries the quality key, even when its grade is
        /// Normal. This keeps Normal results from being rolled again after later crafts.
        /// </summary>
        private static bool HasForgeMark(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.ContainsKey(ForgeQualityKey);
        }

        /// <summary>
        /// A single uniform roll against cumulative thresholds picks the grade. With the fallbacks
        /// and no bosses (masterwork 0.01, exceptional 0.05, well forged 0.10), a roll below 0.01
        /// is Masterwork, below 0.06 Exceptional and below 0.16 Well Forged; anything else is
        /// Normal. Percentages come from the grade's inclusive range, hence the +1 passed to
        /// Random.Range.
        /// </summary>
        private static void RollForgeQuality(ItemDrop.ItemData item, Player crafter)
        {
            if (item == null)
                return;

            float roll = UnityEngine.Random.value;
            float masterworkChance = GetMasterworkChance(crafter);
            DwarfForgeQuality quality;
            int statPercent = 0;
            int durabilityPercent = 0;

            if (roll < masterworkChance)
            {
                quality = DwarfForgeQuality.Masterwork;
                statPercent = UnityEngine.Random.Range(MasterworkStatMin, MasterworkStatMax + 1);
                durabilityPercent = UnityEngine.Random.Range(MasterworkDurMin, MasterworkDurMax + 1);
            }
            else if (roll < masterworkChance + ExceptionalChance)
            {
                quality = DwarfForgeQuality.Exceptional;
                statPercent = UnityEngine.Random.Range(ExceptionalStatMin, ExceptionalStatMax + 1);
                durabilityPercent = UnityEngine.Random.Range(ExceptionalDurMin, ExceptionalDurMax + 1);
            }
            else if (roll < masterworkChance + ExceptionalChance + WellForgedChance)
            {
                quality = DwarfForgeQuality.WellForged;
                statPercent = UnityEngine.Random.Range(WellForgedStatMin, WellForgedStatMax + 1);
                durabilityPercent = UnityEngine.Random.Range(WellForgedDurMin, WellForgedDurMax + 1);
            }
            else
            {
                quality = DwarfForgeQuality.Normal;
            }

            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
            // Every roll issues a fresh forge id, replacing any earlier one on the item.
            item.m_customData[ForgeIdKey] = Guid.NewGuid().ToString("N");
            item.m_customData[ForgeQualityKey] = ((int)quality).ToString();
            item.m_customData[ForgeVersionKey] = ForgeVersion;
            item.m_customData[ForgeStatPercentKey] = statPercent.ToString();
            item.m_customData[ForgeDurabilityPercentKey] = durabilityPercent.ToString();

            try
            {
                // A failing GetPlayerName stores an empty crafter, which the tooltip then leaves
                // out.
                item.m_customData[ForgeCrafterKey] = crafter != null ? crafter.GetPlayerName() : "";
            }
            catch
            {
                item.m_customData[ForgeCrafterKey] = "";
            }

            // The mark is applied after the item already exists. Recompute the current
            // durability so the crafted piece really receives the extra durability.
            RepairToMax(item);
            // Only masterworks are announced, after their durability has been topped up.
            if (quality == DwarfForgeQuality.Masterwork)
                LNE_DwarfMasterworkAnnouncements.AnnounceForged(item,crafter);

            if (quality != DwarfForgeQuality.Normal)
            {
                LNE_Logger.Debug("[LNE Dwarf] " + QualityName(quality) + " | Stats +" + statPercent + "% | Durabilidad +" + durabilityPercent + "%");
            }
        }

        internal static DwarfForgeQuality GetForgeQuality(ItemDrop.ItemData item)
        {
            // Absent, unparseable or out-of-range values all read as Normal.
            if (item?.m_customData == null ||
                !item.m_customData.TryGetValue(ForgeQualityKey, out string raw) ||
                !int.TryParse(raw, out int parsed) ||
                parsed < 0 || parsed > 3)
                return DwarfForgeQuality.Normal;
            return (DwarfForgeQuality)parsed;
        }

        internal static int GetStatPercent(ItemDrop.ItemData item)
        {
            // The stored percent wins, floored at zero. Without a readable entry, the midpoint of
            // the grade's fallback range applies: 3, 6 or 10.
            if (item?.m_customData != null && item.m_customData.TryGetValue(ForgeStatPercentKey, out string raw) && int.TryParse(raw, out int value))
                return Mathf.Max(0, value);
            switch (GetForgeQuality(item))
            {
                case DwarfForgeQuality.WellForged: return 3;
                case DwarfForgeQuality.Exceptional: return 6;
                case DwarfForgeQuality.Masterwork: return 10;
                default: return 0;
            }
        }

        internal static int GetDurabilityPercent(ItemDrop.ItemData item)
        {
            // Same rule as GetStatPercent, with the durability midpoints 5, 10 and 15.
            if (item?.m_customData != null && item.m_customData.TryGetValue(ForgeDurabilityPercentKey, out string raw) && int.TryParse(raw, out int value))
                return Mathf.Max(0, value);
            switch (GetForgeQuality(item))
            {
                case DwarfForgeQuality.WellForged: return 5;
                case DwarfForgeQuality.Exceptional: return 10;
                case DwarfForgeQuality.Masterwork: return 15;
                default: return 0;
            }
        }

        private static string QualityName(DwarfForgeQuality quality)
        {
            switch (quality)
            {
                case DwarfForgeQuality.WellForged: return T("Bien Forjada", LNE_Localization.English("Well Forged"));
                case DwarfForgeQuality.Exceptional: return T("Excepcional", LNE_Localization.English("Exceptional"));
                case DwarfForgeQuality.Masterwork: return T("Obra Maestra", LNE_Localization.English("Masterwork"));
                default: return T("Normal", "Normal");
            }
        }

        private static string QualityColor(DwarfForgeQuality quality)
        {
            // Colour tags for names and tooltip headers. Normal maps to white, but
            // TryGetColoredForgeDisplayName never colours Normal items.
            switch (quality)
            {
                case DwarfForgeQuality.WellForged: return "#9ED36A";
                case DwarfForgeQuality.Exceptional: return "#69B7FF";
                case DwarfForgeQuality.Masterwork: return "#FFB84A";
                default: return "#FFFFFF";
            }
        }

        /// <summary>
        /// Fails for Normal or ungraded items. A named masterwork shows its custom name; otherwise
        /// the localized shared name is used, wrapped in the grade's colour tag. Example: an
        /// Exceptional item named Bronze axe becomes &lt;color=#69B7FF&gt;Bronze axe&lt;/color&gt;.
        /// </summary>
        private static bool TryGetColoredForgeDisplayName(ItemDrop.ItemData item,out string plainName,out string coloredName)
        {
            plainName="";
            coloredName="";
            DwarfForgeQuality q=GetForgeQuality(item);
            if (item?.m_shared==null || q==DwarfForgeQuality.Normal)
                return false;

            if (q==DwarfForgeQuality.Masterwork && IsMasterworkNamed(item))
                plainName=GetCustomName(item);
            if (string.IsNullOrWhiteSpace(plainName))
                plainName=LocalizeSafe(item.m_shared.m_name ?? "");

            if (string.IsNullOrWhiteSpace(plainName))
                return false;

            coloredName="<color="+QualityColor(q)+">"+plainName+"</color>";
            return true;
        }

        // ------------------------------------------------------------------
        // Stat helpers. Calculations read the persistent item marks directly.
        // ------------------------------------------------------------------

        private static int RequestedQuality(ItemDrop.ItemData item, object[] args)
        {
            // Defaults to the item's own quality, at least 1, and lets the first positive int
            // argument override it. A getter asked about another quality level therefore gets the
            // bonus for that level. Example: an item at quality 2 queried with 4 yields 4.
            int result = item != null ? Mathf.Max(1, item.m_quality) : 1;
            if (args != null)
            {
                foreach (object arg in args)
                {
                    // The first positive integer argument is the requested quality.
                    if (arg is int requested && requested >= 1)
                    {
                        result = requested;
                        break;
                    }
                }
            }
            return result;
        }

        private static ItemDrop.ItemData BaseItem(ItemDrop.ItemData item)
        {
            // Uses the ItemData of the item's drop prefab, which carries the template values.
            // Falls back to the item itself when the prefab has no usable ItemDrop.
            try
            {
                if (item?.m_dropPrefab != null)
                {
                    ItemDrop drop = item.m_dropPrefab.GetComponent<ItemDrop>();
                    if (drop?.m_itemData?.m_shared != null)
                        return drop.m_itemData;
                }
            }
            catch { }
            return item;
        }

        private static HitData.DamageTypes BaseDamage(ItemDrop.ItemData item, int quality)
        {
            // Template damage plus the per-level damage for each level above 1. Example: slash 50
            // with 6 per level at quality 3 gives 50 + 6 × 2 = 62.
            ItemDrop.ItemData baseItem = BaseItem(item);
            if (baseItem?.m_shared == null)
                return new HitData.DamageTypes();

            HitData.DamageTypes result = baseItem.m_shared.m_damages;
            int extraLevels = Mathf.Max(0, quality - 1);
            if (extraLevels > 0)
                AddDamage(ref result, baseItem.m_shared.m_damagesPerLevel, extraLevels);
            return result;
        }

        private static void AddDamage(ref HitData.DamageTypes target, HitData.DamageTypes source, float multiplier)
        {
            // Each damage type of source is scaled by multiplier and added. DwarfDamagePatch
            // passes the percent as a fraction, so 8 % becomes 0.08.
            target.m_damage += source.m_damage * multiplier;
            target.m_blunt += source.m_blunt * multiplier;
            target.m_slash += source.m_slash * multiplier;
            target.m_pierce += source.m_pierce * multiplier;
            target.m_chop += source.m_chop * multiplier;
            target.m_pickaxe += source.m_pickaxe * multiplier;
            target.m_fire += source.m_fire * multiplier;
            target.m_frost += source.m_frost * multiplier;
            target.m_lightning += source.m_lightning * multiplier;
            target.m_poison += source.m_poison * multiplier;
            target.m_spirit += source.m_spirit * multiplier;
        }

        private static int IncDepth(string name)
        {
            // Maps a getter name to its own counter and returns the new depth. Unknown names
            // report 1 without touching any counter, and DecDepth likewise ignores them.
            switch (name)
            {
                case "GetArmor": return ++_armorDepth;
                case "GetBlockPower": return ++_blockDepth;
                case "GetDeflectionForce": return ++_deflectionDepth;
                case "GetMaxDurability": return ++_durabilityDepth;
                default: return 1;
            }
        }

        private static void DecDepth(string name)
        {
            switch (name)
            {
                // Floored at zero so that an unmatched decrement cannot push a counter negative
                // and block the bonus on later outermost calls.
                case "GetArmor": _armorDepth = Mathf.Max(0, _armorDepth - 1); break;
                case "GetBlockPower": _blockDepth = Mathf.Max(0, _blockDepth - 1); break;
                case "GetDeflectionForce": _deflectionDepth = Mathf.Max(0, _deflectionDepth - 1); break;
                case "GetMaxDurability": _durabilityDepth = Mathf.Max(0, _durabilityDepth - 1); break;
            }
        }

        private static void RepairToMax(ItemDrop.ItemData item)
        {
            // Sets current durability to whatever GetMaxDurability reports. That call passes
            // through DwarfFloatStatsPatch, so the result includes the forge durability bonus.
            // Items reporting zero or less are left alone.
            if (item == null)
                return;
            try
            {
                float max = item.GetMaxDurability();
                if (max > 0f)
                    item.m_durability = max;
            }
            catch { }
        }

        internal static bool IsMasterworkNamed(ItemDrop.ItemData item)
        {
            // Only the exact value 1 counts as named.
            return item?.m_customData != null && item.m_customData.TryGetValue(MasterworkNamedKey,out string value) && value == "1";
        }

        internal static string GetCustomName(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null && item.m_customData.TryGetValue(CustomNameKey,out string value))
                return value ?? "";
            return "";
        }

        internal static string GetCustomDescription(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null && item.m_customData.TryGetValue(CustomDescriptionKey,out string value))
                return value ?? "";
            return "";
        }

        private static string GetCrafter(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null && item.m_customData.TryGetValue(ForgeCrafterKey,out string value))
                return value ?? "";
            return "";
        }

        internal static bool CanNameMasterwork(ItemDrop.ItemData item,Player player)
        {
            // Naming is allowed only for a dwarf who holds an unnamed masterwork in their own
            // inventory. Any exception while checking denies it.
            if (item==null || player==null || !IsDwarf(player) || GetForgeQuality(item)!=DwarfForgeQuality.Masterwork || IsMasterworkNamed(item))
                return false;
            try
            {
                Inventory inventory=player.GetInventory();
                return inventory!=null && inventory.GetAllItems().Contains(item);
            }
            catch
            {
                return false;
            }
        }

        internal static bool SaveMasterworkName(ItemDrop.ItemData item,Player player,string name,string description,out string error)
        {
            error="";
            // Rechecks eligibility, so the one-time rule holds even if the dialog was opened
            // earlier. The named flag written below makes every later CanNameMasterwork call fail.
            if (!CanNameMasterwork(item,player))
            {
                error=T("Esta Obra Maestra ya no puede bautizarse.",LNE_Localization.English("This Masterwork can no longer be named."));
                return false;
            }

            // Names are cut to 40 characters on one line. Descriptions are cut to 180 characters
            // and at most four lines.
            string cleanName=Sanitize(name,40,false);
            string cleanDescription=Sanitize(description,180,true);
            if (string.IsNullOrWhiteSpace(cleanName))
            {
                error=T("Debes escribir un nombre.",LNE_Localization.English("You must enter a name."));
                return false;
            }

            if (item.m_customData==null)
                item.m_customData=new Dictionary<string,string>();
            item.m_customData[CustomNameKey]=cleanName;
            item.m_customData[CustomDescriptionKey]=cleanDescription;
            item.m_customData[MasterworkNamedKey]="1";
            LNE_Logger.Debug("[LNE Dwarf] Obra Maestra bautizada | ForgeId=" + GetForgeId(item) + " | Nombre=\"" + cleanName + "\" | Descripcion=\"" + cleanDescription.Replace("\n", " ").Replace("\r", " ") + "\"");
            // Recorded as the latest tooltip item, then an inventory change is signalled and the
            // naming announced.
            _lastTooltipInventoryItem=item;
            _lastTooltipInventoryItemTime=Time.unscaledTime;
            try{player.GetInventory()?.Changed(false,false);}catch{}
            LNE_DwarfMasterworkAnnouncements.AnnounceNamed(item,player);
            return true;
        }

        internal static string Sanitize(string value,int max,bool multiline)
        {
            // Trims, strips anything shaped like a tag and then any stray angle brackets, which
            // keeps rich-text markup out of names. Single-line text turns line breaks into spaces
            // and collapses repeated spaces; multiline text normalises line endings and keeps the
            // first four lines. Length is cut last and the result trimmed again. Example: "
            // <b>Storm</b>  Hammer " becomes "Storm Hammer".
            string text=(value??"").Trim();
            text=Regex.Replace(text,"<[^>]*>","").Replace("<","").Replace(">","");
            if(!multiline)
            {
                text=text.Replace("\r"," ").Replace("\n"," ");
                while(text.Contains("  "))text=text.Replace("  "," ");
            }
            else
            {
                text=text.Replace("\r\n","\n").Replace("\r","\n");
                string[] lines=text.Split('\n');
                if(lines.Length>4)text=string.Join("\n",lines.Take(4).ToArray());
            }
            if(text.Length>max)text=text.Substring(0,max);
            return text.Trim();
        }

        private static string LocalizeSafe(string value)
        {
            // Returns the input unchanged when it is blank, when no localization instance exists
            // or when localizing throws. A null input becomes an empty string.
            if (string.IsNullOrWhiteSpace(value))
                return value ?? "";

            try
            {
                return Localization.instance != null ? Localization.instance.Localize(value) : value;
            }
            catch
            {
                return value;
            }
        }

        internal static string T(string spanish,string english)
        {
            return LNE_Localization.Select(spanish,english);
        }

        /// <summary>
        /// Accepts the English or Spanish spelling of the language name, plus es codes with an _ or
        /// - region suffix.
        /// </summary>
        private static bool IsSpanishLanguage()
        {
            try
            {
                if (Localization.instance == null)
                    return false;

                string lang = Localization.instance.GetSelectedLanguage();
                if (string.IsNullOrWhiteSpace(lang))
                    return false;

                lang = lang.Trim().ToLowerInvariant();
                return lang.Contains("spanish") || lang.Contains("español") || lang.Contains("espanol") || lang == "es" || lang.StartsWith("es_", StringComparison.Ordinal) || lang.StartsWith("es-", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Detects a forge section already present in either language, so AppendTooltip does not
        /// add a second one when more than one tooltip postfix runs on the same text.
        /// </summary>
        private static bool ContainsDwarfForgeSection(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            return text.IndexOf("Forja Enana:", StringComparison.Ordinal) >= 0 ||
                   text.IndexOf("Dwarven Forge:", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Returns the first ItemData among a patched method's arguments, or null.
        /// </summary>
        private static ItemDrop.ItemData FindItem(object[] args)
        {
            if (args == null)
                return null;
            foreach (object arg in args)
            {
                ItemDrop.ItemData item = arg as ItemDrop.ItemData;
                if (item != null)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Same rule as SameIdentity, but it compares two live items and uses an ordinal
        /// shared-name comparison that rejects blank names.
        /// </summary>
        private static bool SameItemPrefab(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a == null || b == null)
                return false;
            if (a.m_dropPrefab != null && b.m_dropPrefab != null)
            {
                if (ReferenceEquals(a.m_dropPrefab, b.m_dropPrefab))
                    return true;
                if (string.Equals(CleanName(a.m_dropPrefab.name), CleanName(b.m_dropPrefab.name), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            string sharedA = a.m_shared?.m_name ?? "";
            string sharedB = b.m_shared?.m_name ?? "";
            return !string.IsNullOrWhiteSpace(sharedA) && string.Equals(sharedA, sharedB, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies, overwriting where needed, only LNE_Dwarf entries into destination. Other keys
        /// already in destination remain.
        /// </summary>
        private static void CopyDwarfDataToDictionary(ItemDrop.ItemData source, Dictionary<string, string> destination)
        {
            if (source?.m_customData == null || destination == null)
                return;
            foreach (var pair in source.m_customData)
            {
                if (pair.Key != null && pair.Key.StartsWith("LNE_Dwarf", StringComparison.Ordinal))
                {
                    destination[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Hovering an item from the local inventory records it as the last tooltip item. A named
        /// masterwork gets its body rewritten before the section is built. The section holds the
        /// localized grade, the stat and durability percentages and the crafter. It adds the naming
        /// hint only for an unnamed masterwork the local player can name.
        /// </summary>
        private static void AppendTooltip(ItemDrop.ItemData item, ref string text)
        {
            if (item == null || !HasForgeMark(item))
                return;

            bool inLocalInventory = IsInLocalInventory(item);
            if (inLocalInventory)
            {
                _lastTooltipInventoryItem = item;
                _lastTooltipInventoryItemTime = Time.unscaledTime;
            }

            if (IsMasterworkNamed(item))
            {
                ApplyCustomDisplayToTooltipBody(item,ref text);
            }

            DwarfForgeQuality q = GetForgeQuality(item);
            if (q == DwarfForgeQuality.Normal)
                return;

            if (ContainsDwarfForgeSection(text))
                return;

            string title = T("Forja Enana", LNE_Localization.English("Dwarven Forge"));
            string stats = T("Estadísticas", LNE_Localization.English("Stats"));
            string dur = T("Durabilidad", LNE_Localization.English("Durability"));
            string crafted = T("Forjado por", LNE_Localization.English("Forged by"));

            string section =
                "\n<color=" + QualityColor(q) + "><b>" + title + ": " + QualityName(q) + "</b></color>" +
                "\n<color=#BDBDBD>" + stats + ": +" + GetStatPercent(item) + "% | " +
                dur + ": +" + GetDurabilityPercent(item) + "%</color>";

            string crafter = GetCrafter(item);
            if (!string.IsNullOrWhiteSpace(crafter))
                section += "\n<color=#808080>" + crafted + ": " + crafter + "</color>";
            if(q==DwarfForgeQuality.Masterwork && !IsMasterworkNamed(item) && CanNameMasterwork(item,Player.m_localPlayer))
                section+="\n<color=#FFD98A><b>"+T("[T] Bautizar Obra Maestra",LNE_Localization.English("[T] Name Masterwork"))+"</b></color>\n<color=#8A8A8A>"+T("Solo un Enano · solo una vez.",LNE_Localization.English("Dwarf only · can only be named once."))+"</color>";
            text += section;
        }

        private static void ApplyCustomDisplayToTooltipBody(ItemDrop.ItemData item,ref string text)
        {
            // Replaces the description before the name. When the name token is a prefix of the
            // description token, replacing the name first would turn the description token into
            // customName_description. The extra replacement catches text where that has already
            // happened.
            if (item==null || string.IsNullOrEmpty(text) || item.m_shared==null)
                return;
            string customName=GetCustomName(item);
            string customDescription=GetCustomDescription(item);
            string sharedName=item.m_shared.m_name ?? "";
            string sharedDesc=item.m_shared.m_description ?? "";
            string localizedName=LocalizeSafe(sharedName);
            string localizedDesc=LocalizeSafe(sharedDesc);

            // The tooltip can show either the raw token or the localized text.
            // Replace both variants only inside the body.
            if (!string.IsNullOrWhiteSpace(customDescription))
            {
                text=ReplaceVisualToken(text,sharedDesc,customDescription);
                text=ReplaceVisualToken(text,localizedDesc,customDescription);
                if (!string.IsNullOrWhiteSpace(customName))
                {
                    text=ReplaceVisualToken(text,customName+"_description",customDescription);
                }
            }
            if (!string.IsNullOrWhiteSpace(customName))
            {
                text=ReplaceVisualToken(text,sharedName,customName);
                text=ReplaceVisualToken(text,localizedName,customName);
            }
        }

        private static string ReplaceVisualToken(string text,string token,string replacement)
        {
            // Skips blank tokens, since string.Replace throws on an empty search string, and also
            // skips no-op replacements. Matching is case-sensitive.
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(replacement) || string.Equals(token,replacement,StringComparison.Ordinal))
                return text;
            return text.Replace(token,replacement);
        }

        private static List<GameObject> GetAvailableRecipeInterfaceElements(InventoryGui gui)
        {
            // Reads InventoryGui.m_availableRecipes by reflection and collects each entry's row
            // GameObject. Any failure returns what was gathered so far.
            List<GameObject> result = new List<GameObject>();
            if (gui == null)
                return result;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
                object raw = field?.GetValue(gui);
                System.Collections.IEnumerable pairs = raw as System.Collections.IEnumerable;
                if (pairs == null)
                    return result;
                foreach (object pair in pairs)
                {
                    GameObject element = TryGetRecipePairInterfaceElement(pair);
                    if (element != null)
                        result.Add(element);
                }
            }
            catch { }
            return result;
        }

        private static GameObject TryGetRecipePairInterfaceElement(object pair)
        {
            // Looks for InterfaceElement and then Element, first as properties and then as fields,
            // accepting either a GameObject or a Component.
            if (pair == null)
                return null;
            try
            {
                Type type = pair.GetType();
                PropertyInfo property = type.GetProperty("InterfaceElement", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property != null)
                {
                    object value = property.GetValue(pair, null);
                    GameObject go = ToGameObject(value);
                    if (go != null)
                        return go;
                }
                property = type.GetProperty("Element", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property != null)
                {
                    object value = property.GetValue(pair, null);
                    GameObject go = ToGameObject(value);
                    if (go != null)
                        return go;
                }
                foreach (string fieldName in new[] { "InterfaceElement", "Element" })
                {
                    FieldInfo field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (field == null)
                        continue;
                    GameObject go = ToGameObject(field.GetValue(pair));
                    if (go != null)
                        return go;
                }
            }
            catch { }
            return null;
        }

        private static GameObject ToGameObject(object value)
        {
            GameObject go = value as GameObject;
            if (go != null)
                return go;
            Component component = value as Component;
            if (component != null)
                return component.gameObject;
            return null;
        }

        private static bool RecipeRowContainsExactText(GameObject row, string expected)
        {
            // True when any component under the row, inactive ones included, exposes a text value
            // equal to expected, compared ordinally.
            if (row == null || string.IsNullOrWhiteSpace(expected))
                return false;
            try
            {
                Component[] components = row.GetComponentsInChildren<Component>(true);
                foreach (Component component in components)
                {
                    if (component == null)
                        continue;
                    string value = TryReadTextProperty(component);
                    if (string.Equals(value, expected, StringComparison.Ordinal))
                        return true;
                }
            }
            catch { }
            return false;
        }

        private static void SetExactRecipeRowName(GameObject row, string vanillaName, string displayName)
        {
            // Rewrites only the first text component whose value equals the vanilla name exactly,
            // leaving cost and other labels alone.
            if (row == null || string.IsNullOrWhiteSpace(vanillaName) || string.IsNullOrWhiteSpace(displayName))
                return;
            try
            {
                Component[] components = row.GetComponentsInChildren<Component>(true);
                foreach (Component component in components)
                {
                    if (component == null)
                        continue;
                    string value = TryReadTextProperty(component);
                    if (!string.Equals(value, vanillaName, StringComparison.Ordinal))
                        continue;
                    if (TryWriteTextProperty(component, displayName))
                        return;
                }
            }
            catch { }
        }

        private static string TryReadTextProperty(object textObject)
        {
            // Reads a public string property or field named text by reflection, so any UI text
            // component works without a compile-time reference. Returns an empty string otherwise.
            if (textObject == null)
                return "";
            try
            {
                PropertyInfo property = textObject.GetType().GetProperty("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (property != null && property.CanRead && property.PropertyType == typeof(string))
                    return property.GetValue(textObject, null) as string ?? "";
                FieldInfo field = textObject.GetType().GetField("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (field != null && field.FieldType == typeof(string))
                    return field.GetValue(textObject) as string ?? "";
            }
            catch { }
            return "";
        }

        private static bool TryWriteTextProperty(object textObject, string value)
        {
            // Writes through a public string property named text, or failing that a field of that
            // name. Returns whether a write happened.
            if (textObject == null || value == null)
                return false;
            try
            {
                PropertyInfo property = textObject.GetType().GetProperty("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (property != null && property.CanWrite && property.PropertyType == typeof(string))
                {
                    property.SetValue(textObject, value, null);
                    return true;
                }
                FieldInfo field = textObject.GetType().GetField("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (field != null && field.FieldType == typeof(string))
                {
                    field.SetValue(textObject, value);
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static ItemDrop.ItemData TryGetExactUpgradeTitleItem(InventoryGui gui)
        {
            if (gui == null)
                return null;
            // Same rule as the preview panel: prefer the captured selection, then the
            // exact item of the selected recipe.
            ItemDrop.ItemData item = TryGetCapturedUpgradeSelection();
            if (item != null)
                return item;

            ItemDrop.ItemData selected = TryGetSelectedRecipeItem(gui);
            if (selected != null && IsInLocalInventory(selected))
                return selected;
            return null;
        }

        private static ItemDrop.ItemData TryGetCurrentUpgradeFieldItem(InventoryGui gui)
        {
            // Returns the raw m_craftUpgradeItem without checking the inventory. It is only used
            // to recover a plain name when restoring the title.
            if (gui == null)
                return null;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
                object result = field?.GetValue(gui);
                return result as ItemDrop.ItemData;
            }
            catch { return null; }
        }

        private static void TrySetInventoryGuiTextField(InventoryGui gui, string fieldName, string value)
        {
            // Sets the text of the InventoryGui text component held in fieldName, trying the
            // property first and then the field. Does nothing if any step fails.
            if (gui == null || string.IsNullOrWhiteSpace(fieldName) || value == null)
                return;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(InventoryGui), fieldName);
                object textObject = field?.GetValue(gui);
                if (textObject == null)
                    return;
                PropertyInfo property = textObject.GetType().GetProperty("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (property != null && property.CanWrite && property.PropertyType == typeof(string))
                {
                    property.SetValue(textObject, value, null);
                    return;
                }
                FieldInfo textField = textObject.GetType().GetField("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (textField != null && textField.FieldType == typeof(string))
                    textField.SetValue(textObject, value);
            }
            catch { }
        }

        private static string TryGetInventoryGuiTextField(InventoryGui gui, string fieldName)
        {
            // Reads the same text component as TrySetInventoryGuiTextField and returns an empty
            // string on any failure.
            if (gui == null || string.IsNullOrWhiteSpace(fieldName))
                return "";
            try
            {
                FieldInfo field = AccessTools.Field(typeof(InventoryGui), fieldName);
                object textObject = field?.GetValue(gui);
                if (textObject == null)
                    return "";
                PropertyInfo property = textObject.GetType().GetProperty("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (property != null && property.CanRead && property.PropertyType == typeof(string))
                    return property.GetValue(textObject, null) as string ?? "";
                FieldInfo textField = textObject.GetType().GetField("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (textField != null && textField.FieldType == typeof(string))
                    return textField.GetValue(textObject) as string ?? "";
            }
            catch { }
            return "";
        }

        private sealed class UpgradeRecipeRowState
        {
            /// <summary>
            /// Captured in the prefix: the item the row is for, and the instance ids of rows
            /// already present. The postfix uses them to tell which row this call added.
            /// </summary>
            public ItemDrop.ItemData Item;
            public HashSet<int> ExistingElementIds;
        }

        [HarmonyPatch]
        private static class InventoryGuiExactUpgradeRecipeRowNamePatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(InventoryGui))
                    .Where(m => m.Name == "AddRecipeToList" && m.GetParameters().Any(p => typeof(ItemDrop.ItemData).IsAssignableFrom(p.ParameterType)));
            }

            static bool Prepare()
            {
                // Disables the patch when no AddRecipeToList overload with an ItemData parameter
                // exists, instead of failing at patch time.
                return AccessTools.GetDeclaredMethods(typeof(InventoryGui))
                    .Any(m => m.Name == "AddRecipeToList" && m.GetParameters().Any(p => typeof(ItemDrop.ItemData).IsAssignableFrom(p.ParameterType)));
            }

            static void Prefix(InventoryGui __instance, object[] __args, out UpgradeRecipeRowState __state)
            {
                __state = null;
                // Acts only on the upgrade tab, and a failing InCraftTab check skips the patch.
                // Stores the row's item and the ids of the rows that existed before the call.
                if (__instance == null || __args == null)
                    return;
                try
                {
                    if (__instance.InCraftTab())
                        return;
                }
                catch { return; }
                ItemDrop.ItemData item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
                if (item == null)
                    return;
                __state = new UpgradeRecipeRowState
                {
                    Item = item,
                    ExistingElementIds = new HashSet<int>(GetAvailableRecipeInterfaceElements(__instance)
                        .Where(x => x != null)
                        .Select(x => x.GetInstanceID()))
                };
            }

            // Rename only the row this call added. The recipe, cost and result
            // remain unchanged.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(InventoryGui __instance, UpgradeRecipeRowState __state)
            {
                // Chooses the new row: the only new one, or, among several new rows, the only one
                // containing the vanilla name. Any other case renames nothing.
                if (__instance == null || __state?.Item == null)
                    return;
                try
                {
                    if (__instance.InCraftTab())
                        return;
                }
                catch { return; }
                ItemDrop.ItemData item = __state.Item;
                if (!TryGetColoredForgeDisplayName(item,out string plainName,out string coloredName))
                    return;
                string vanillaName = LocalizeSafe(item.m_shared?.m_name ?? "");
                if (string.IsNullOrWhiteSpace(vanillaName))
                    return;

                List<GameObject> candidates = GetAvailableRecipeInterfaceElements(__instance)
                    .Where(x => x != null && (__state.ExistingElementIds == null || !__state.ExistingElementIds.Contains(x.GetInstanceID())))
                    .Distinct()
                    .ToList();
                GameObject row = null;
                if (candidates.Count == 1)
                    row = candidates[0];
                else if (candidates.Count > 1)
                {
                    List<GameObject> exactNameMatches = candidates.Where(x => RecipeRowContainsExactText(x, vanillaName)).ToList();
                    if (exactNameMatches.Count == 1)
                        row = exactNameMatches[0];
                }
                if (row == null)
                    return;

                SetExactRecipeRowName(row, vanillaName, coloredName);
            }
        }

        [HarmonyPatch]
        private static class InventoryGuiUpgradeTitlePatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                return AccessTools.GetDeclaredMethods(typeof(InventoryGui))
                    .Where(m => m.Name == "UpdateRecipe");
            }

            static bool Prepare()
            {
                // Disables the patch when InventoryGui declares no UpdateRecipe.
                return AccessTools.GetDeclaredMethods(typeof(InventoryGui)).Any(m => m.Name == "UpdateRecipe");
            }

            // Deliberately last: other renderers may replace or clear the same
            // recipe-name field.
            [HarmonyPriority(Priority.Last)]
            static void Postfix(InventoryGui __instance)
            {
                if (__instance == null)
                    return;
                bool inCraftTab;
                // If the tab cannot be read, the panel is treated as the craft tab, which clears
                // the stored title and selection instead of recolouring.
                try { inCraftTab = __instance.InCraftTab(); }
                catch { inCraftTab = true; }
                if (inCraftTab)
                {
                    _lastUpgradePanelDisplayName = "";
                    ClearExactUpgradeSelection();
                    return;
                }

                // Recolours the recipe name when the exactly selected item has a non-Normal grade.
                // Otherwise it restores the vanilla name once and then forgets the stored title.
                ItemDrop.ItemData item = TryGetExactUpgradeTitleItem(__instance);
                if (TryGetColoredForgeDisplayName(item,out string plainName,out string coloredName))
                {
                    TrySetInventoryGuiTextField(__instance, "m_recipeName", coloredName);
                    _lastUpgradePanelDisplayName = coloredName;
                }
                else if (!string.IsNullOrWhiteSpace(_lastUpgradePanelDisplayName))
                {
                    // Restore the vanilla label only if our colored label was still present.
                    string current = TryGetInventoryGuiTextField(__instance, "m_recipeName");
                    if (string.Equals(current, _lastUpgradePanelDisplayName, StringComparison.Ordinal))
                    {
                        ItemDrop.ItemData original = item ?? TryGetCurrentUpgradeFieldItem(__instance) ?? TryGetSelectedRecipeItem(__instance);
                        string vanillaName = LocalizeSafe(original?.m_shared?.m_name ?? "");
                        if (!string.IsNullOrWhiteSpace(vanillaName))
                            TrySetInventoryGuiTextField(__instance, "m_recipeName", vanillaName);
                    }
                    _lastUpgradePanelDisplayName = "";
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui),"Awake")]
        private static class RenameControllerBootstrap
        {
            static void Postfix(InventoryGui __instance)
            {
                // The component check stops a second receiver from being added to the same
                // InventoryGui.
                if(__instance!=null && __instance.GetComponent<LNE_DwarfMasterworkTextReceiver>()==null)
                {
                    __instance.gameObject.AddComponent<LNE_DwarfMasterworkTextReceiver>();
                }
            }
        }

        // ------------------------------------------------------------------
        // Dwarven upgrade preservation through InventoryGui.DoCrafting.
        // ------------------------------------------------------------------

        [HarmonyPatch]
        private static class DwarfCraftingPatch
        {
            static MethodBase TargetMethod()
            {
                // Takes the first DoCrafting declared on InventoryGui, and Prepare disables the
                // patch when there is none.
                return AccessTools.GetDeclaredMethods(typeof(InventoryGui))
                    .FirstOrDefault(m => m.Name == "DoCrafting");
            }

            static bool Prepare()
            {
                return TargetMethod() != null;
            }

            static void Prefix(InventoryGui __instance, out CraftSnapshot __state)
            {
                // Builds a snapshot only for a dwarf crafter with the forge passive on, or for an
                // upgrade of a marked item. The inventory is copied into a HashSet before the
                // craft so the postfix can find items that appeared. The upgrade item receives its
                // forge id before Capture, so the snapshot carries it.
                __state = null;
                Player player = Player.m_localPlayer;
                if (player == null)
                    return;

                Inventory inv = player.GetInventory();
                if (inv == null)
                    return;

                List<ItemDrop.ItemData> before = inv.GetAllItems();
                ItemDrop.ItemData upgradeItem = TryGetUpgradeItemForCrafting(__instance);
                bool isDwarf = ForgePassiveEnabled && IsDwarf(player);

                // Upgrading an unmarked item never creates a Dwarf snapshot.
                if (upgradeItem != null && !HasForgeMark(upgradeItem))
                    return;

                bool isDwarfUpgrade = upgradeItem != null && HasForgeMark(upgradeItem);
                if (!isDwarf && !isDwarfUpgrade)
                    return;

                if (isDwarfUpgrade)
                    EnsureForgeId(upgradeItem);

                __state = new CraftSnapshot
                {
                    Player = player,
                    ExistingItems = new HashSet<ItemDrop.ItemData>(before),
                    WasUpgrade = isDwarfUpgrade,
                    IsDwarfCrafter = isDwarf,
                    UpgradeSource = isDwarfUpgrade ? Capture(upgradeItem) : null
                };
            }

            static void Postfix(CraftSnapshot __state)
            {
                // An upgrade takes one path: locate the upgraded item exactly, restore its dwarf
                // data, then return, so an upgrade never rolls a new grade. Otherwise, if the
                // crafter is still a dwarf, every new, unmarked, eligible item gets a roll.
                if (__state?.Player == null || __state.ExistingItems == null)
                    return;

                Inventory inv = __state.Player.GetInventory();
                if (inv == null)
                    return;

                if (__state.WasUpgrade)
                {
                    if (__state.UpgradeSource != null)
                    {
                        ItemDrop.ItemData upgraded = FindExactUpgradedItem(inv, __state.UpgradeSource, __state.ExistingItems);
                        if (upgraded != null)
                        {
                            RestoreDwarfDataExact(upgraded, __state.UpgradeSource);
                            // Repair only after identity is established.
                            RepairToMax(upgraded);
                            // Signals an inventory change once the data has been rewritten.
                            try { inv.Changed(false, false); } catch { }
                            LNE_Logger.Debug("[LNE Dwarf] Upgrade exacto conservado | ForgeId=" + __state.UpgradeSource.ForgeId +
                                " | " + QualityName(GetForgeQuality(upgraded)) +
                                " | Stats +" + GetStatPercent(upgraded) + "% | Durabilidad +" + GetDurabilityPercent(upgraded) + "% | Q" + upgraded.m_quality);
                        }
                        else
                        {
                            // Never guess. A wrong identity would re-tag a random equal piece.
                            LNE_Logger.Debug("[LNE Dwarf] No se pudo identificar de forma segura el resultado del upgrade | ForgeId=" +
                                __state.UpgradeSource.ForgeId + ". No se copiaron datos a otra pieza para evitar contaminación entre objetos iguales.");
                        }
                    }
                    return;
                }

                if (!__state.IsDwarfCrafter || !IsDwarf(__state.Player))
                    return;

                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null || __state.ExistingItems.Contains(item) || HasForgeMark(item))
                        continue;
                    if (!IsForgeEligible(item))
                        continue;
                    RollForgeQuality(item, __state.Player);
                }
            }
        }

        // ------------------------------------------------------------------
        // Final renderer integration. These postfixes add perception/stats only;
        // none of them writes, removes or changes Valheim upgrade mechanics.
        // ------------------------------------------------------------------

        [HarmonyPatch]
        private static class DwarfDamagePatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Every instance GetDamage overload that returns DamageTypes.
                return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                    .Where(m => m.Name == "GetDamage" && m.ReturnType == typeof(HitData.DamageTypes) && !m.IsStatic);
            }

            static void Prefix(out bool __state)
            {
                // Increments on every call. The postfix decrements in a finally block, so the
                // counter also drops when the bonus code returns early or throws.
                _damageDepth++;
                __state = _damageDepth == 1;
            }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(ItemDrop.ItemData __instance, object[] __args, bool __state, ref HitData.DamageTypes __result)
            {
                try
                {
                    // Adds the percent of the template damage at the requested quality on top of
                    // the result as it stands. Example: template slash 62 at quality 3 with 8 %
                    // adds 4.96 slash.
                    if (!__state || __instance == null || !HasForgeMark(__instance))
                        return;
                    int percent = GetStatPercent(__instance);
                    if (percent <= 0)
                        return;
                    HitData.DamageTypes bonus = BaseDamage(__instance, RequestedQuality(__instance, __args));
                    AddDamage(ref __result, bonus, percent / 100f);
                }
                finally
                {
                    _damageDepth = Mathf.Max(0, _damageDepth - 1);
                }
            }
        }

        [HarmonyPatch]
        private static class DwarfFloatStatsPatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Yields each instance float getter among the four names. IncDepth and DecDepth
                // keep a separate counter for each name.
                string[] names = { "GetArmor", "GetBlockPower", "GetDeflectionForce", "GetMaxDurability" };
                foreach (string name in names)
                {
                    foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
                    {
                        if (method.Name == name && method.ReturnType == typeof(float) && !method.IsStatic)
                            yield return method;
                    }
                }
            }

            static void Prefix(MethodBase __originalMethod, out bool __state)
            {
                // State is true only for the outermost call of this getter name on the current
                // thread.
                __state = IncDepth(__originalMethod?.Name ?? "") == 1;
            }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(MethodBase __originalMethod, ItemDrop.ItemData __instance, object[] __args, bool __state, ref float __result)
            {
                string name = __originalMethod?.Name ?? "";
                try
                {
                    if (!__state || __instance == null || !HasForgeMark(__instance))
                        return;
                    ItemDrop.ItemData baseItem = BaseItem(__instance);
                    if (baseItem?.m_shared == null)
                        return;
                    // The bonus base is the template value plus per-level growth for the requested
                    // quality, so the bonus does not depend on what the result already holds.
                    // Example: armour 20 with 2 per level at quality 3 and 5 % gives a base of 24
                    // and adds 1.2. Durability uses the durability percent instead of the stat
                    // percent.
                    int extraLevels = Mathf.Max(0, RequestedQuality(__instance, __args) - 1);
                    int percent;
                    float baseValue;
                    switch (name)
                    {
                        case "GetArmor":
                            percent = GetStatPercent(__instance);
                            baseValue = baseItem.m_shared.m_armor + baseItem.m_shared.m_armorPerLevel * extraLevels;
                            break;
                        case "GetBlockPower":
                            percent = GetStatPercent(__instance);
                            baseValue = baseItem.m_shared.m_blockPower + baseItem.m_shared.m_blockPowerPerLevel * extraLevels;
                            break;
                        case "GetDeflectionForce":
                            percent = GetStatPercent(__instance);
                            baseValue = baseItem.m_shared.m_deflectionForce + baseItem.m_shared.m_deflectionForcePerLevel * extraLevels;
                            break;
                        case "GetMaxDurability":
                            percent = GetDurabilityPercent(__instance);
                            baseValue = baseItem.m_shared.m_maxDurability + baseItem.m_shared.m_durabilityPerLevel * extraLevels;
                            break;
                        default:
                            return;
                    }
                    if (percent > 0 && baseValue > 0f)
                        __result += baseValue * (percent / 100f);
                }
                finally
                {
                    DecDepth(name);
                }
            }
        }

        [HarmonyPatch]
        private static class TooltipInstancePatch
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                // Postfixes every instance GetTooltip that returns a string, so forged items get
                // the forge section appended.
                return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                    .Where(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string) && !m.IsStatic);
            }

            static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                AppendTooltip(__instance, ref __result);
            }
        }

        // Valheim/vanilla crafting preview can render the selected upgrade target
        // through the same ItemData tooltip path but pass the target item itself.
        // Do not inject forge data into every gray recipe: only add it when that
        // item buffer is a real upgrade item for the exact same prefab.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class TooltipCraftingPreviewPatch
        {
            private sealed class TooltipPreviewState
            {
                /// <summary>
                /// The item whose custom data was swapped, and the dictionary to put back.
                /// </summary>
                public ItemDrop.ItemData PreviewItem;
                public Dictionary<string, string> OriginalCustomData;
                public bool Injected;
            }

            static void Prefix(ItemDrop.ItemData item, bool crafting, out TooltipPreviewState __state)
            {
                __state = null;
                // Handles a crafting preview of an unmarked item whose prefab matches a marked
                // upgrade item. The preview item's custom data is replaced with a copy carrying
                // the upgrade item's LNE_Dwarf entries, so AppendTooltip shows the forge section.
                // The original dictionary is kept for restoring.
                if (!crafting || item == null || HasForgeMark(item))
                    return;

                InventoryGui gui = InventoryGui.instance;
                if (gui == null || !InventoryGui.IsVisible())
                    return;

                ItemDrop.ItemData upgradeItem = TryGetUpgradeItemForPreview(gui);
                if (upgradeItem == null || !HasForgeMark(upgradeItem))
                    return;
                if (!SameItemPrefab(item, upgradeItem))
                    return;

                Dictionary<string, string> copy = item.m_customData != null
                    ? new Dictionary<string, string>(item.m_customData)
                    : new Dictionary<string, string>();
                CopyDwarfDataToDictionary(upgradeItem, copy);
                __state = new TooltipPreviewState { PreviewItem = item, OriginalCustomData = item.m_customData, Injected = true };
                // The swap installs a new dictionary, so neither the upgrade item nor the preview
                // item's original data is written to.
                item.m_customData = copy;
            }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                AppendTooltip(item, ref __result);
            }

            static Exception Finalizer(Exception __exception, TooltipPreviewState __state)
            {
                // Finalizers run after the postfix and even on exceptions. The injected data is
                // therefore visible to AppendTooltip, yet never stays on the preview item.
                if (__state != null && __state.Injected && __state.PreviewItem != null)
                {
                    __state.PreviewItem.m_customData = __state.OriginalCustomData;
                }
                return __exception;
            }
        }

        // ------------------------------------------------------------------
        // World-drop hover: show the colored forge name for items on the ground.
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(ItemDrop), "GetHoverName")]
        private static class DwarfWorldDropHoverNamePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ItemDrop __instance, ref string __result)
            {
                // Replaces the ground hover name with the coloured forge name and skips the
                // original. Unforged and Normal items fall through to the original.
                ItemDrop.ItemData item = __instance?.m_itemData;
                string coloredName, plainName;
                if (!TryGetColoredForgeDisplayName(item,out plainName,out coloredName))
                    return true;
                __result = coloredName;
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
        private static class DwarfWorldDropHoverTextPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ItemDrop __instance, ref string __result)
            {
                // Builds the hover text for forged ground items: the coloured name, then [quality]
                // above 1 or xN for stacks, then the localized pickup hint. Items without a
                // coloured name use the original.
                ItemDrop.ItemData item = __instance?.m_itemData;
                string coloredName, plainName;
                if (!TryGetColoredForgeDisplayName(item,out plainName,out coloredName))
                    return true;

                string text = coloredName;
                if (item.m_quality > 1)
                    text += "[" + item.m_quality + "]";
                else if (item.m_stack > 1)
                    text += " x" + item.m_stack;

                try
                {
                    __result = Localization.instance != null
                        ? Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup")
                        : text;
                }
                catch
                {
                    __result = text;
                }
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Inventory hover UITooltip: replace the visible title with the colored
        // forge name while keeping GetTooltip's body.
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(UITooltip) })]
        private static class InventoryGridDwarfForgeTooltipPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
            {
                // Records the hovered local item for LastTooltipItem. For forged items it sets the
                // title to the coloured name and the body to the item's own tooltip text. If
                // building the body throws, only the topic is replaced.
                if (item == null || tooltip == null)
                    return;

                if (IsInLocalInventory(item))
                {
                    _lastTooltipInventoryItem = item;
                    _lastTooltipInventoryItemTime = Time.unscaledTime;
                }

                if (!TryGetColoredForgeDisplayName(item,out string plainName,out string coloredName))
                    return;

                string body;
                try
                {
                    body = item.GetTooltip(-1);
                }
                catch
                {
                    tooltip.m_topic = coloredName;
                    return;
                }

                tooltip.Set(coloredName, body ?? "", null, default(Vector2));
            }
        }

        internal static ItemDrop.ItemData LastTooltipItem
        {
            get
            {
                // Returns the item last tooltipped or named from the local inventory. It returns
                // null once more than two seconds of unscaled time have passed, or once the item
                // has left the inventory.
                if (_lastTooltipInventoryItem == null)
                    return null;
                if (Time.unscaledTime - _lastTooltipInventoryItemTime > 2f)
                    return null;
                return IsInLocalInventory(_lastTooltipInventoryItem) ? _lastTooltipInventoryItem : null;
            }
        }

        internal static void ClearLastTooltipItem()
        {
            _lastTooltipInventoryItem = null;
            _lastTooltipInventoryItemTime = 0f;
        }

        private static bool IsInLocalInventory(ItemDrop.ItemData item)
        {
            // Tests by reference for membership in the local player's inventory. Returns false
            // without a local player or on any exception.
            if (item == null || Player.m_localPlayer == null)
                return false;
            try
            {
                Inventory inv = Player.m_localPlayer.GetInventory();
                return inv != null && inv.GetAllItems().Contains(item);
            }
            catch { return false; }
        }
    }
}
