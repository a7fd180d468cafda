/*
 * Runs the werewolf's moon curse through Harmony patches on player update, equipping, damage,
 * stamina use, death, beds and eating, plus static state kept for the local player. Each local
 * Player.Update decides once per second whether the full moon should force the form or end it. It
 * also drives bite and leap input and the blood-scent trail every frame while the revealed beast
 * is out. The damage patch records which Werewolf last hit each creature, so the death patch can
 * award extra hide, and it reshapes the forced form's melee damage. The equip, bed and eat patches
 * refuse gear, sleep and cooked food while the curse or the full moon holds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    // The werewolf's moon curse: on the full moon the night forces the beast out and holds it
    // until morning; the forced beast fights harder with claws, spends less stamina, sheds its
    // gear and feeds on raw meat. Also how long a voluntary transformation lasts.
    [HarmonyPatch]
    internal static class LNE_WerewolfMoonCurseSystem
    {
        /// <summary>
        /// Object name given to the single cached feast status effect built by FeastEffect.
        /// </summary>
        private const string FeastEffectName = "SE_LNE_WerewolfFeralFeast";

        /// <summary>Raw meat and the cooked dish whose food values it inherits.</summary>
        private static readonly Dictionary<string, string> RawMeats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["RawMeat"] = "CookedMeat",
            ["DeerMeat"] = "CookedDeerMeat",
            ["NeckTail"] = "NeckTailGrilled",
            ["WolfMeat"] = "CookedWolfMeat",
            ["LoxMeat"] = "CookedLoxMeat",
            ["SerpentMeat"] = "SerpentMeatCooked",
            ["BugMeat"] = "CookedBugMeat",
            ["HareMeat"] = "CookedHareMeat",
            ["ChickenMeat"] = "CookedChickenMeat",
            ["AsksvinMeat"] = "CookedAsksvinMeat",
            ["VoltureMeat"] = "CookedVoltureMeat",
            ["BoneMawSerpentMeat"] = "CookedBoneMawSerpentMeat"
        };

        /// <summary>
        /// Hash of the race status effect that IsWerewolf looks for on the player's SEMan.
        /// </summary>
        private static readonly int WerewolfRaceHash = "SE_RaceWerewolf".GetStableHashCode();
        /// <summary>
        /// Last player carrying the Werewolf race effect to damage each non-player creature; the
        /// death patch reads and removes each entry.
        /// </summary>
        private static readonly Dictionary<Character, Player> LastWerewolfHit = new Dictionary<Character, Player>();
        /// <summary>
        /// Cooldown deadlines in Time.time for bite and leap, kept per player.
        /// </summary>
        private static readonly Dictionary<Player, float> NextBite = new Dictionary<Player, float>();
        private static readonly Dictionary<Player, float> NextLeap = new Dictionary<Player, float>();
        /// <summary>
        /// Next Time.time at which the Update patch runs its once-per-second curse check.
        /// </summary>
        private static float _nextCurseCheck;
        private static float _nextScentScan;
        /// <summary>
        /// Line object for the blood trail, created lazily, then reused and toggled rather than
        /// destroyed.
        /// </summary>
        private static GameObject _scentTrail;
        private static Character _scentPrey;
        /// <summary>
        /// True only while Strike is inside target.Damage, so that the claw conversion in the
        /// Damage patch leaves the strike's own split untouched.
        /// </summary>
        private static bool _specialHit;
        /// <summary>
        /// Set once the settings-change handler is attached, so HookVisualScale subscribes only a
        /// single time.
        /// </summary>
        private static bool _scaleHooked;
        private static SE_Stats _feastEffect;

        /// <summary>
        /// The configured duration plus 60 s per reward tier of the Werewolf's own boss
        /// progression (the rule the lineage guide shows: 52.5 s per boss).
        /// </summary>
        internal static float GetVoluntaryTransformDuration(Player player, float configured)
        {
            // A null player counts as tier 0. For example, with 120 s configured and a RewardTier
            // result of 2, the duration is 120 + 2 × 60 = 240 s; the 1 s floor only matters when
            // the configured value is very low or negative.
            int tier = player != null ? ObleTo.Systems.LNE_BossProgressionCreditSystem.RaceBossTier(player, "Werewolf") : 0;
            return Mathf.Max(1f, configured + LNE_DeepNorthProgress.RewardTier(tier) * 60f);
        }

        internal static bool IsCurseActive(Player player) => LNE_WerewolfTransformSystem.IsMoonForced(player);

        /// <summary>
        /// The night belongs to the day on which it began, so the whole night is one full moon for
        /// every player. With a cycle of 1 the curse falls on every night without rain or snow.
        /// </summary>
        internal static bool IsFullMoonNight()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || !EnvMan.IsNight()) return false;
            // A missing setting falls back to 7 nights, and any value below 1 is raised to 1.
            int cycle = Mathf.Max(1, LNE_RaceServerConfig.WerewolfMoonCycleNights != null ? LNE_RaceServerConfig.WerewolfMoonCycleNights.Value : 7);
            if (cycle == 1) return !EnvMan.IsWet() && !IsSnowing(env);
            // After midnight the day fraction is below 0.5, so those hours belong to the previous
            // day's night. With a cycle of 7, the evening of day 14 and the early morning of day
            // 15 both give night 14, and 14 % 7 is 0, so both count as full moon.
            int night = env.GetDayFraction() >= 0.5f ? env.GetCurrentDay() : env.GetCurrentDay() - 1;
            return night % cycle == 0;
        }

        private static bool IsSnowing(EnvMan env)
        {
            // Any environment whose name contains "snow", in any case, counts as snowing; a
            // missing environment or name does not.
            string name = env.GetCurrentEnvironment()?.m_name;
            return !string.IsNullOrEmpty(name) && name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsWerewolf(Player player) => player?.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(WerewolfRaceHash);

        /// <summary>The forced beast once it has been revealed (not while the change still plays).</summary>
        private static bool IsRevealedBeast(Player player) =>
            IsCurseActive(player) && player.m_nview != null && player.m_nview.IsValid() && player.m_nview.GetZDO().GetBool("LNE_IsWerewolf", false);

        /// <summary>
        /// A missing entry counts as enabled, so these features are on before the server config
        /// exists.
        /// </summary>
        private static bool Enabled(BepInEx.Configuration.ConfigEntry<bool> entry) => entry == null || entry.Value;

        /// <summary>
        /// Returns the fallback when the entry is missing; each call site passes its own default.
        /// </summary>
        private static float Value(BepInEx.Configuration.ConfigEntry<float> entry, float fallback) => entry != null ? entry.Value : fallback;

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_MoonCursePatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's copy runs this; the copies of other players are skipped.
                if (__instance == null || __instance != Player.m_localPlayer) return;
                // Combat input and the scent trail run every frame, before the one-second throttle
                // below can return early.
                bool beast = !__instance.IsDead() && IsRevealedBeast(__instance);
                if (beast) HandleMoonCombat(__instance);
                UpdateBloodScent(__instance, beast);
                if (__instance.IsDead() || Time.time < _nextCurseCheck) return;
                // Throttles everything after this point to once per second of game time.
                _nextCurseCheck = Time.time + 1f;
                HookVisualScale();
                // The curse needs the feature enabled, the Werewolf race effect and a full-moon
                // night; losing any one of them ends a forced form that is already running.
                bool fullMoon = Enabled(LNE_RaceServerConfig.WerewolfMoonCurseEnabled) && IsWerewolf(__instance) && IsFullMoonNight();
                bool forced = IsCurseActive(__instance);
                if (fullMoon && !forced)
                {
                    LNE_WerewolfTransformSystem.ActivateMoonForced(__instance);
                    // Rechecked after activation, so the message appears only if the forced state
                    // actually took hold.
                    if (IsCurseActive(__instance))
                        __instance.Message(MessageHud.MessageType.Center, LNE_EternalEtherealSystem.IsSpanish()
                            ? "La luna llena despierta a la bestia."
                            : LNE_Localization.English("The full moon awakens the beast."));
                }
                else if (!fullMoon && forced)
                {
                    LNE_WerewolfTransformSystem.EndMoonForced(__instance);
                }
                // Stripping repeats at every one-second check while the curse holds, so gear worn
                // when the form starts is removed.
                if (IsCurseActive(__instance) && Enabled(LNE_RaceServerConfig.WerewolfMoonRestrictEquipment)) StripEquipment(__instance);
            }
        }

        /// <summary>A new Moon Beast Visual Scale reaches a beast already out.</summary>
        private static void HookVisualScale()
        {
            // Subscribes only once, and only after the setting exists; until then each check tries
            // again.
            if (_scaleHooked || LNE_RaceServerConfig.WerewolfMoonBeastVisualScale == null) return;
            _scaleHooked = true;
            // The handler reads Player.m_localPlayer at the moment the setting changes, not the
            // player that was passed when the hook was made.
            LNE_RaceServerConfig.WerewolfMoonBeastVisualScale.SettingChanged += (sender, args) => LNE_WerewolfTransformSystem.RefreshMoonForcedVisualScale(Player.m_localPlayer);
        }

        private static bool IsRestricted(ItemDrop.ItemData item)
        {
            // Items without shared data are never restricted.
            if (item?.m_shared == null) return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Torch:
                // Weapons, shields, torches and the four armour slots are restricted; every other
                // item type stays usable.
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return true;
                default:
                    return false;
            }
        }

        private static void StripEquipment(Player player)
        {
            // Checks both hands and the four armour slots; an empty slot fails IsRestricted and is
            // skipped.
            foreach (ItemDrop.ItemData item in new[] { player.m_rightItem, player.m_leftItem, player.m_chestItem, player.m_legItem, player.m_helmetItem, player.m_shoulderItem })
            {
                if (IsRestricted(item)) player.UnequipItem(item, true);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Humanoid_EquipItem_MoonCursePatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // For non-players, unrestricted items, no active curse, or the restriction turned
                // off, the original EquipItem runs.
                if (!(__instance is Player player) || !IsRestricted(item) || !IsCurseActive(player) || !Enabled(LNE_RaceServerConfig.WerewolfMoonRestrictEquipment)) return true;
                if (player == Player.m_localPlayer)
                    player.Message(MessageHud.MessageType.Center, LNE_EternalEtherealSystem.IsSpanish()
                        ? "La bestia lunar no puede usar armas ni armadura."
                        : LNE_Localization.English("The lunar beast cannot use weapons or armor."));
                // Returning false skips EquipItem and reports the equip as failed to the caller.
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// The forced beast's melee hits: plain claws (Unarmed) take the unarmed multiplier and
        /// turn all their physical damage into Slash; other melee takes the melee multiplier.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Character_Damage_MoonCursePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || !(hit.GetAttacker() is Player attacker)) return;
                // Any Werewolf's hit on a creature is recorded, whether or not the form is forced,
                // and player targets are never recorded. Once the table holds more than 256
                // entries, keys whose creatures Unity has destroyed compare equal to null and are
                // removed; a copy of the keys is iterated because the dictionary changes during
                // the loop.
                if (__instance != null && !(__instance is Player) && IsWerewolf(attacker))
                {
                    // Creatures that vanished without dying are dropped from time to time.
                    if (LastWerewolfHit.Count > 256)
                        foreach (Character gone in new List<Character>(LastWerewolfHit.Keys)) if (gone == null) LastWerewolfHit.Remove(gone);
                    LastWerewolfHit[__instance] = attacker;
                }
                // Ranged hits, the bite and leap strikes from this class, and attackers without
                // the forced form all keep their damage unchanged.
                if (hit.m_ranged || _specialHit || !IsCurseActive(attacker)) return;
                // Example: a claw hit of 10 blunt and 5 slash totals 15 physical damage, which
                // becomes 15 × 1.75 = 26.25 slash with the fallback multiplier, and no blunt or
                // pierce.
                if (hit.m_skill == Skills.SkillType.Unarmed)
                {
                    float physical = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                    hit.m_damage.m_blunt = 0f;
                    hit.m_damage.m_pierce = 0f;
                    hit.m_damage.m_slash = physical * Mathf.Max(0f, Value(LNE_RaceServerConfig.WerewolfMoonUnarmedDamageMultiplier, 1.75f));
                    return;
                }
                // Armed melee scales each physical damage type by the same factor; elemental
                // damage is left alone on both paths.
                float melee = Mathf.Max(0f, Value(LNE_RaceServerConfig.WerewolfMoonMeleeDamageMultiplier, 1.10f));
                hit.m_damage.m_blunt *= melee;
                hit.m_damage.m_slash *= melee;
                hit.m_damage.m_pierce *= melee;
            }
        }

        [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage")]
        private static class SEMan_AttackStamina_MoonCursePatch
        {
            /// <summary>
            /// ___m_character is the SEMan's owner field, injected by Harmony. Only positive
            /// stamina costs of a cursed player are scaled; for example, 20 × 0.85 = 17.
            /// </summary>
            private static void Postfix(Character ___m_character, ref float staminaUse)
            {
                if (___m_character is Player player && staminaUse > 0f && IsCurseActive(player))
                    staminaUse *= Mathf.Max(0f, Value(LNE_RaceServerConfig.WerewolfMoonAttackStaminaMultiplier, 0.85f));
            }
        }

        // ---------------------------------------------------------------- moon combat

        /// <summary>
        /// Right click bites the nearest prey in front, middle click leaps forward and strikes
        /// what is ahead. Both start from the beast's Unarmed damage and have their own stamina
        /// cost and cooldown.
        /// </summary>
        private static void HandleMoonCombat(Player player)
        {
            // Mouse clicks are ignored while chat, the console, a menu or the inventory is open or
            // focused.
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()) return;
            // Button 1 is the right mouse button and button 2 the middle one; the bite wins if
            // both are pressed in the same frame.
            if (Input.GetMouseButtonDown(1))
                MoonStrike(player, NextBite, LNE_RaceServerConfig.WerewolfMoonBiteCooldown, 0.8f, LNE_RaceServerConfig.WerewolfMoonBiteStaminaCost, 16f, false);
            else if (Input.GetMouseButtonDown(2))
                MoonStrike(player, NextLeap, LNE_RaceServerConfig.WerewolfMoonLeapCooldown, 1.6f, LNE_RaceServerConfig.WerewolfMoonLeapStaminaCost, 28f, true);
        }

        private static void MoonStrike(Player player, Dictionary<Player, float> cooldowns, BepInEx.Configuration.ConfigEntry<float> cooldown, float cooldownFallback,
            BepInEx.Configuration.ConfigEntry<float> staminaCost, float staminaFallback, bool leap)
        {
            // A player missing from the table has no cooldown yet.
            if (cooldowns.TryGetValue(player, out float ready) && Time.time < ready) return;
            float cost = Mathf.Max(0f, Value(staminaCost, staminaFallback));
            // Stamina is checked before anything is spent; a failed check flashes the stamina bar
            // and leaves the cooldown untouched.
            if (!player.HaveStamina(cost))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return;
            }
            player.UseStamina(cost);
            // The cooldown starts on use, whether or not a target is found, with a floor of 0.1 s.
            cooldowns[player] = Time.time + Mathf.Max(0.1f, Value(cooldown, cooldownFallback));

            ItemDrop.ItemData unarmed = player.m_unarmedWeapon != null ? player.m_unarmedWeapon.m_itemData : null;
            // Base damage is the unarmed weapon's damage at quality 1; without an unarmed weapon
            // every type is zero, so the strike deals no physical damage.
            HitData.DamageTypes baseDamage = unarmed != null ? unarmed.GetDamage(1, 0f) : default(HitData.DamageTypes);
            float physical = baseDamage.m_blunt + baseDamage.m_slash + baseDamage.m_pierce;
            Vector3 forward = player.transform.forward;
            float reach = 2.5f;
            if (leap)
            {
                // The leap carries the beast forward and strikes what it lands among.
                if (player.m_body != null) player.m_body.velocity = forward * 10f + Vector3.up * 4f;
                // Targets are gathered from the player's position at the moment of the click, with
                // the leap's reach of 4 m against the bite's 2.5 m.
                reach = 4f;
            }
            // Example: 20 physical unarmed damage gives a bite of 20 × 1.20 = 24 and a leap of 20
            // × 1.45 = 29, using the fallbacks.
            float damage = physical * Mathf.Max(0f, leap ? Value(LNE_RaceServerConfig.WerewolfMoonLeapDamageMultiplier, 1.45f) : Value(LNE_RaceServerConfig.WerewolfMoonBiteDamageMultiplier, 1.20f));
            // The share is the blunt part of a leap or the pierce part of a bite; Strike turns the
            // remainder into slash.
            float share = Mathf.Clamp01(leap ? Value(LNE_RaceServerConfig.WerewolfMoonLeapBluntShare, 0.35f) : Value(LNE_RaceServerConfig.WerewolfMoonBitePierceShare, 0.45f));

            Vector3 origin = player.transform.position;
            Character best = null;
            float bestDistance = float.MaxValue;
            // A snapshot of the character list is iterated because the leap damages targets inside
            // the loop.
            foreach (Character target in Character.GetAllCharacters().ToArray())
            {
                if (target == null || target == player || target.IsDead()) continue;
                Vector3 offset = target.transform.position - origin;
                offset.y = 0f;
                float distance = offset.magnitude;
                // Distance is measured flat. Targets beyond reach, or outside the forward cone (a
                // dot product below 0.3, about 73° either side), are skipped; a target almost on
                // top of the player skips the cone test.
                if (distance > reach || (distance > 0.01f && Vector3.Dot(offset / distance, forward) < 0.3f)) continue;
                Player targetPlayer = target as Player;
                // Players count as targets only when both sides have PvP on; other characters must
                // be enemies of the player according to BaseAI.IsEnemy.
                if (targetPlayer != null ? !player.IsPVPEnabled() || !targetPlayer.IsPVPEnabled() : !BaseAI.IsEnemy(player, target)) continue;
                // A bite keeps only the nearest valid target, while a leap strikes each valid
                // target in turn.
                if (!leap)
                {
                    if (distance < bestDistance) { best = target; bestDistance = distance; }
                    continue;
                }
                Strike(player, target, damage, share, true);
            }
            // best stays null on a leap, so this only fires for a bite.
            if (best != null) Strike(player, best, damage, share, false);
        }

        private static void Strike(Player player, Character target, float damage, float share, bool leap)
        {
            HitData hit = new HitData();
            // Example with 24 damage and a share of 0.45: a bite deals 10.8 pierce and 13.2 slash.
            if (leap) hit.m_damage.m_blunt = damage * share; else hit.m_damage.m_pierce = damage * share;
            hit.m_damage.m_slash = damage * (1f - share);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - player.transform.position).normalized;
            hit.m_skill = Skills.SkillType.Unarmed;
            hit.SetAttacker(player);
            // The split is the strike's own: the claw conversion leaves it alone.
            _specialHit = true;
            // The finally block clears the flag even if Damage throws, so later claw hits are
            // still converted.
            try { target.Damage(hit); }
            finally { _specialHit = false; }
        }

        // ---------------------------------------------------------------- Blood Scent

        /// <summary>
        /// While the lunar beast is out, a local blood trail leads from it to the nearest wounded
        /// prey in range; with nothing to track the trail is hidden.
        /// </summary>
        private static void UpdateBloodScent(Player player, bool beast)
        {
            // The trail needs the revealed beast and the setting enabled; otherwise the prey is
            // forgotten and the trail is hidden.
            bool on = beast && Enabled(LNE_RaceServerConfig.WerewolfBloodScentEnabled);
            if (!on)
            {
                _scentPrey = null;
                if (_scentTrail != null) _scentTrail.SetActive(false);
                return;
            }
            if (Time.time >= _nextScentScan)
            {
                // Prey is chosen again only once per scan interval (0.75 s by fallback, never less
                // than 0.2 s); between scans the trail keeps following the same creature.
                _nextScentScan = Time.time + Mathf.Max(0.2f, Value(LNE_RaceServerConfig.WerewolfBloodScentScanInterval, 0.75f));
                _scentPrey = FindWoundedPrey(player);
            }
            // If the prey dies between scans, the trail is hidden at once.
            if (_scentPrey == null || _scentPrey.IsDead())
            {
                _scentPrey = null;
                if (_scentTrail != null) _scentTrail.SetActive(false);
                return;
            }
            if (_scentTrail == null)
            {
                // Created the first time it is needed and then kept; afterwards only its active
                // state and endpoints change.
                _scentTrail = new GameObject("LNE_WerewolfBloodScent");
                LineRenderer line = _scentTrail.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.startColor = new Color(0.6f, 0f, 0f, 0.8f);
                // Alpha fades from 0.8 at the player's end to 0 at the prey's end.
                line.endColor = new Color(0.6f, 0f, 0f, 0f);
            }
            _scentTrail.SetActive(true);
            LineRenderer trail = _scentTrail.GetComponent<LineRenderer>();
            // Both ends sit 0.2 m above the positions of the player and the prey, and they are
            // updated every frame.
            trail.SetPosition(0, player.transform.position + Vector3.up * 0.2f);
            trail.SetPosition(1, _scentPrey.transform.position + Vector3.up * 0.2f);
        }

        private static Character FindWoundedPrey(Player player)
        {
            float radius = Value(LNE_RaceServerConfig.WerewolfBloodScentRadius, 100f);
            float threshold = Value(LNE_RaceServerConfig.WerewolfBloodScentHealthThreshold, 0.30f);
            bool meatOnly = Enabled(LNE_RaceServerConfig.WerewolfBloodScentMeatTargetsOnly);
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (Character character in Character.GetAllCharacters())
            {
                // Players, dead characters and characters with no maximum health are never prey.
                if (character == null || character is Player || character.IsDead() || character.GetMaxHealth() <= 0f) continue;
                // Example: with the 0.30 threshold, a creature at 25 of 100 health (0.25)
                // qualifies, while one at 40 of 100 does not.
                if (character.GetHealth() / character.GetMaxHealth() > threshold) continue;
                float distance = Vector3.Distance(player.transform.position, character.transform.position);
                // Creatures no nearer than the current best are skipped before the meat check, so
                // drop tables are read only for closer candidates.
                if (distance > radius || distance >= bestDistance) continue;
                if (meatOnly && !DropsMeat(character)) continue;
                best = character;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// A creature counts as meat prey when the name of any of its drop prefabs is a RawMeats
        /// key, compared without regard to case.
        /// </summary>
        private static bool DropsMeat(Character character)
        {
            CharacterDrop drops = character.GetComponent<CharacterDrop>();
            if (drops == null || drops.m_drops == null) return false;
            foreach (CharacterDrop.Drop drop in drops.m_drops)
            {
                if (drop?.m_prefab != null && RawMeats.ContainsKey(Utils.GetPrefabName(drop.m_prefab))) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- Predator

        /// <summary>
        /// A creature the local Werewolf killed may drop one more stack of the hide or pelt its
        /// drop table holds.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_PredatorPatch
        {
            private static void Postfix(Character __instance)
            {
                // Only creatures last hit by a Werewolf are in the table, and the entry is removed
                // on death whichever player it names.
                if (__instance == null || !LastWerewolfHit.TryGetValue(__instance, out Player killer)) return;
                LastWerewolfHit.Remove(__instance);
                if (killer == null || killer != Player.m_localPlayer || !Enabled(LNE_RaceServerConfig.WerewolfPredatorEnabled)) return;
                // Example: at the 0.15 fallback, the bonus happens when the random value is at
                // most 0.15, which is about 15% of recorded kills.
                if (UnityEngine.Random.value > Mathf.Clamp01(Value(LNE_RaceServerConfig.WerewolfPredatorExtraHideChance, 0.15f))) return;
                GameObject hide = FindHide(__instance);
                ItemDrop itemDrop = hide != null ? hide.GetComponent<ItemDrop>() : null;
                if (itemDrop == null) return;
                // min is at least 1 and max is at least min. Random.Range on integers excludes its
                // upper bound, hence max + 1, so min 1 and max 3 drop 1 to 3.
                int min = Mathf.Max(1, LNE_RaceServerConfig.WerewolfPredatorExtraHideMin != null ? LNE_RaceServerConfig.WerewolfPredatorExtraHideMin.Value : 1);
                int max = Mathf.Max(min, LNE_RaceServerConfig.WerewolfPredatorExtraHideMax != null ? LNE_RaceServerConfig.WerewolfPredatorExtraHideMax.Value : 1);
                // The cloned data gets the hide prefab as its drop prefab, so the spawned stack is
                // made from that prefab.
                ItemDrop.ItemData item = itemDrop.m_itemData.Clone();
                item.m_dropPrefab = hide;
                ItemDrop.DropItem(item, UnityEngine.Random.Range(min, max + 1), __instance.transform.position + Vector3.up * 0.75f, Quaternion.identity);
            }
        }

        /// <summary>
        /// Returns the first drop prefab whose name contains "Hide", "Pelt" or "LeatherScraps" in
        /// any case, or null if none does.
        /// </summary>
        private static GameObject FindHide(Character character)
        {
            CharacterDrop drops = character.GetComponent<CharacterDrop>();
            if (drops == null || drops.m_drops == null) return null;
            foreach (CharacterDrop.Drop drop in drops.m_drops)
            {
                string name = drop?.m_prefab != null ? Utils.GetPrefabName(drop.m_prefab) : "";
                if (name.IndexOf("Hide", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Pelt", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("LeatherScraps", StringComparison.OrdinalIgnoreCase) >= 0)
                    return drop.m_prefab;
            }
            return null;
        }

        // ---------------------------------------------------------------- Full moon and beds

        [HarmonyPatch(typeof(Bed), "Interact")]
        private static class Bed_Interact_MoonCursePatch
        {
            private static bool Prefix(Humanoid human, ref bool __result)
            {
                // Sleep is refused only for a Werewolf on a full-moon night with both the curse
                // and the no-sleep setting enabled; everyone else reaches the original Interact.
                if (!(human is Player player) || !IsWerewolf(player) || !Enabled(LNE_RaceServerConfig.WerewolfFullMoonNoSleep)
                    || !Enabled(LNE_RaceServerConfig.WerewolfMoonCurseEnabled) || !IsFullMoonNight()) return true;
                player.Message(MessageHud.MessageType.Center, LNE_EternalEtherealSystem.IsSpanish()
                    ? "La luna llena no te deja dormir."
                    : LNE_Localization.English("The full moon will not let you sleep."));
                // Skipping Interact with a false result leaves the bed unused.
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// During the forced form raw meat is eaten as a feral feast and other food is refused.
        /// </summary>
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static class Player_ConsumeItem_MoonCursePatch
        {
            private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
            {
                // Outside the forced form, or with the feast turned off, eating goes through the
                // original method unchanged.
                if (__instance == null || item?.m_shared == null || !IsCurseActive(__instance) || !Enabled(LNE_RaceServerConfig.WerewolfRawMeatFeastEnabled)) return true;
                string prefab = item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "";
                if (RawMeats.TryGetValue(prefab, out string cooked))
                {
                    // A null inventory falls back to the player's own, and the feast's result
                    // replaces the original call entirely.
                    __result = Feast(__instance, inventory ?? __instance.GetInventory(), item, cooked);
                    return false;
                }
                // Any other item with a food or stamina value is refused; items with neither still
                // take the original path.
                if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f)
                {
                    __instance.Message(MessageHud.MessageType.Center, LNE_EternalEtherealSystem.IsSpanish()
                        ? "La bestia rechaza la comida cocinada. Solo quiere carne cruda."
                        : LNE_Localization.English("The beast refuses cooked food. It only wants raw meat."));
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        private static bool Feast(Player player, Inventory inventory, ItemDrop.ItemData raw, string cooked)
        {
            // An item that is not in the inventory fails the feast before anything changes.
            if (inventory == null || !inventory.ContainsItem(raw)) return false;
            // The raw cut feeds like its cooked dish when the game has one.
            GameObject dish = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(cooked) : null;
            ItemDrop.ItemData food = dish != null ? dish.GetComponent<ItemDrop>()?.m_itemData : null;
            // If the cooked dish exists and EatFood returns false, nothing is removed or granted.
            // If no dish is found, the raw meat is still eaten, only without food values.
            if (food != null && !player.EatFood(food)) return false;
            inventory.RemoveOneItem(raw);
            // Heal, stamina and the feast effect come on top of the dish's food values; negative
            // settings count as zero.
            player.Heal(Mathf.Max(0f, Value(LNE_RaceServerConfig.WerewolfRawMeatHeal, 10f)), true);
            player.AddStamina(Mathf.Max(0f, Value(LNE_RaceServerConfig.WerewolfRawMeatStamina, 15f)));
            player.GetSEMan().AddStatusEffect(FeastEffect(), true);
            return true;
        }

        private static SE_Stats FeastEffect()
        {
            // One SE_Stats instance is created and reused for every feast, and its display name
            // stays in the language that was active when it was created.
            if (_feastEffect == null)
            {
                _feastEffect = ScriptableObject.CreateInstance<SE_Stats>();
                _feastEffect.name = FeastEffectName;
                _feastEffect.m_name = LNE_EternalEtherealSystem.IsSpanish() ? "Festín feral" : LNE_Localization.English("Feral Feast");
            }
            // Duration and regen are read from config on every call, so changes apply to the next
            // feast; the duration is never below 1 s.
            _feastEffect.m_ttl = Mathf.Max(1f, Value(LNE_RaceServerConfig.WerewolfRawMeatFeastDuration, 45f));
            _feastEffect.m_healthRegenMultiplier = Mathf.Max(0f, Value(LNE_RaceServerConfig.WerewolfRawMeatRegenMultiplier, 1.20f));
            return _feastEffect;
        }
    }
}
