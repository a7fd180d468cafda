/*
 * Registers the mod's configuration entries and keeps each returned entry in a static field of
 * LNE_RaceServerConfig, where other code reads it. Init does all the work in one ordered pass. It
 * clears the prefab toggle map, then binds general options and the server-wide race toggles. It
 * hands race ability settings to per-race Bind helpers and to the Init methods of other config
 * classes, then binds Tauren tier tables, Eternal, Werewolf, Ulfbjorn and Myrmidon settings, and
 * finally each race's stat block through BindRace. Old keys go to RetireSyncedConfig next to the
 * entries that replace them.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ObleTo
{
    internal static partial class LNE_RaceServerConfig
    {
        /// <summary>
        /// Must run before any code reads the static entries it assigns, because every field set
        /// here is filled only by this call. The final SyncedConfig argument is false for the
        /// settings described as client-side and for Enable Debug Logs, and true for every other
        /// SyncedConfig call in this method.
        /// </summary>
        public static void Init(ObleToPlugin plugin)
        {
            // Emptying the map before the BindRaceEnabled calls below means a repeated Init starts
            // from no entries rather than adding to those of an earlier call.
            RaceEnabledByPrefab.Clear();

            // Camera settings are read on the client, so this and the next option pass false as
            // the last argument. Hide Body Near Camera only has an effect, by its description,
            // while this option is on.
            AdaptiveRaceCamera = plugin.SyncedConfig<bool>(
                "1 - General",
                "Adaptive Race Camera",
                true,
                "Lower the camera smoothly under low ceilings for large races. Exterior camera height and the actual aiming origin are preserved. Client-side setting.",
                false);

            HideBodyNearCamera = plugin.SyncedConfig<bool>(
                "1 - General",
                "Hide Body Near Camera",
                true,
                "With Adaptive Race Camera enabled, hide the local body and equipment only while rendering a camera too close to a large character. Other players still see the character. Client-side setting.",
                false);

            // Off by default, so the permanent race icon stays visible unless a player opts out;
            // the description limits hiding to that one icon.
            HideRacialStatusIcon = plugin.SyncedConfig<bool>(
                "1 - General",
                "Hide Racial Status Icon",
                false,
                "Hide the permanent race icon (for example Jotun) from the status-effect HUD. Racial bonuses remain active; temporary effects, transformation timers and cooldowns remain visible. Client-side setting.",
                false);

            // Passes false like the client-side settings above, even though its description does
            // not call it client-side.
            EnableDebugLogs = plugin.SyncedConfig<bool>(
                "1 - General",
                "Enable Debug Logs",
                false,
                "If true, ObleTo writes verbose debug messages to the log. Warnings remain visible even when this is false.",
                false);

            // The one entry in the availability section that is not a per-race toggle; it decides
            // whether the race toggles below also bind admins using race commands.
            AdminCanForceDisabledRaces = plugin.SyncedConfig<bool>(
                "0 - Server Race Availability",
                "Admin Commands Can Force Disabled Races",
                false,
                "If true, admins using race commands can force disabled races. If false, disabled races are blocked for everyone.",
                true);

            // The Bind helpers in this class and the Init methods of the other config classes each
            // register their own race's section with the same plugin. They run before the race
            // toggles and before the Tauren and Eternal blocks further down.
            BindRaceProgressionConfig(plugin);
            BindDwarfPassiveConfig(plugin);
            BindDvergrPassiveConfig(plugin);
            BindGoblinFortuneConfig(plugin);
            BindDrowPoisonConfig(plugin);
            BindJotunBoulderConfig(plugin);
            BindMuspelheimLivingFireConfig(plugin);
            BindNiflbornPermafrostConfig(plugin);
            // From here the calls switch between LNE_ config classes' own Init methods and this
            // class's Bind helpers; each receives the same plugin, so all entries end up in one
            // configuration.
            LNE_HighElfArcaneConfig.Init(plugin);
            LNE_TieflingInfernalConfig.Init(plugin);
            LNE_DraeneiNaaruConfig.Init(plugin);
            LNE_MyrmidonViscosityConfig.Init(plugin);
            LNE_DarkForestElfConfig.Init(plugin);
            LNE_DrowShadowConfig.Init(plugin);
            // Two of these config classes are reached through the ObleTo.Systems namespace rather
            // than directly from ObleTo.
            ObleTo.Systems.LNE_NagaDiveConfig.Init(plugin);
            BindOrcovilFelConfig(plugin);
            BindOrcFuryConfig(plugin);
            ObleTo.Systems.LNE_TrollTribalConfig.Init(plugin);
            BindWerewolfMoonConfig(plugin);
            BindUndeadCorpseFeastConfig(plugin);
            // Each call pairs one config key with an array of prefab names, so a single toggle
            // stands for every name in the array. Human lists both an upper-case and a mixed-case
            // spelling.
            BindRaceEnabled(plugin, "Enable Human", true, new[] { "LNE_HUMAN", "LNE_Human" });
            // Midgar's array holds three casings of the same prefab name, so one setting covers
            // whichever spelling a prefab actually uses.
            BindRaceEnabled(plugin, "Enable Midgar", true, new[] { "LNE_MIDGAR", "LNE_Midgar", "LNE_midgar" });
            BindRaceEnabled(plugin, "Enable Dwarf", true, new[] { "LNE_Enano" });
            BindRaceEnabled(plugin, "Enable Tauren", true, new[] { "LNE_Tauren" });
            BindRaceEnabled(plugin, "Enable Minotaur", true, new[] { "LNE_Minotaur" });
            BindRaceEnabled(plugin, "Enable Tiefling", true, new[] { "LNE_Tiefling" });
            BindRaceEnabled(plugin, "Enable Draenei", true, new[] { "LNE_Draenei" });
            BindRaceEnabled(plugin, "Enable Goblin", true, new[] { "LNE_Goblin" });
            BindRaceEnabled(plugin, "Enable Humanoid Goblin", true, new[] { "LNE_GoblinHumanoid" });
            BindRaceEnabled(plugin, "Enable Fuling", true, new[] { "LNE_FulingRace" });
            BindRaceEnabled(plugin, "Enable Natural Troll", true, new[] { "LNE_TrollRace" });
            BindRaceEnabled(plugin, "Enable Elven", true, new[] { "LNE_ELvenrace" });
            BindRaceEnabled(plugin, "Enable Krigen", true, new[] { "LNE_Krigen" });
            BindRaceEnabled(plugin, "Enable Draugr", true, new[] { "LNE_Draugr" });
            BindRaceEnabled(plugin, "Enable Ulfbjorn", true, new[] { "LNE_Ulfbjorn" });
            BindRaceEnabled(plugin, "Enable Dvergr", true, new[] { "LNE_Dvergr" });
            BindRaceEnabled(plugin, "Enable Vile Orc", true, new[] { "LNE_Orcovil" });
            BindRaceEnabled(plugin, "Enable Green Orc", true, new[] { "LNE_Orcoverde" });
            BindRaceEnabled(plugin, "Enable Green Orc traditional", true, new[] { "LNE_Orctraditional" });
            BindRaceEnabled(plugin, "Enable Black Orc", true, new[] { "LNE_OrcoUrukai" });
            BindRaceEnabled(plugin, "Enable Troll", true, new[] { "LNE_Troll" });
            BindRaceEnabled(plugin, "Enable Undead", true, new[] { "LNE_Nomuerto" });
            BindRaceEnabled(plugin, "Enable Eternal", true, new[] { "LNE_Eternal" });
            // The six Creator toggles default to false, unlike the playable races above them, so
            // these prefabs stay disabled until a server turns them on.
            BindRaceEnabled(plugin, "Enable Dverger Creator", false, new[] { "LNE_DvergrEspecial" });
            BindRaceEnabled(plugin, "Enable Humans Creator", false, new[] { "LNE_Humans" });
            BindRaceEnabled(plugin, "Enable Fuling Creator", false, new[] { "LNE_Fuling" });
            BindRaceEnabled(plugin, "Enable Elves Creator", false, new[] { "LNE_Elves" });
            BindRaceEnabled(plugin, "Enable Natural Troll Creator", false, new[] { "LNE_Naturaltroll" });
            BindRaceEnabled(plugin, "Enable Krigen Creator", false, new[] { "LNE_Krigenrace" });

            // Eternal Admin defaults to true even though it sits after the Creator entries, which
            // default to false.
            BindRaceEnabled(plugin, "Enable Eternal Admin", true, new[] { "LNE_EternalAdmin" });
            BindRaceEnabled(plugin, "Enable Werewolf", true, new[] { "LNE_Werewolf" });
            BindRaceEnabled(plugin, "Enable Abyssal Myrmidon", true, new[] { "LNE_Mirmidon" });
            BindRaceEnabled(plugin, "Enable Naga", true, new[] { "LNE_Naga" });
            BindRaceEnabled(plugin, "Enable Muspelheim", true, new[] { "LNE_Muspelheim" });
            BindRaceEnabled(plugin, "Enable Niflborn", true, new[] { "LNE_Niflborn" });
            BindRaceEnabled(plugin, "Enable Jotun", true, new[] { "LNE_Jotun" });
            BindRaceEnabled(plugin, "Enable Draconian", true, new[] { "LNE_Draconian" });
            // The three elf toggles each cover two prefab names; disabling one turns off both the
            // potion prefab name and the race prefab name in its array.
            BindRaceEnabled(plugin, "Enable High Elf", true, new[] { "LNE_potionelf", "LNE_HighElf" });
            BindRaceEnabled(plugin, "Enable Dark Forest Elf", true, new[] { "LNE_potionelfodelbosqueoscuro", "LNE_NightElf" });
            BindRaceEnabled(plugin, "Enable Drow", true, new[] { "LNE_potionelfdark", "LNE_Drow" });
            // Nightfeeder is the only toggle in this last group that defaults to false.
            BindRaceEnabled(plugin, "Enable Nightfeeder", false, new[] { "LNE_nightfeeder" });

            // The nine tier names produce the per-tier key prefixes. Index t is shared with the
            // four default arrays below and with the four ByTier target arrays, so all of them
            // need at least nine slots. A shorter array would throw an index error partway through
            // Init.
            string[] taurenStompTierNames = { "0 No Boss", "1 Eikthyr", "2 Elder", "3 Bonemass", "4 Moder", "5 Yagluth", "6 Queen", "7 Fader Intermediate", "8 Deep North" };
            // Defaults rise from tier 0 to tier 8 for damage, stun chance and stun duration, and
            // fall for stamina cost. At tier 3 (Bonemass) the defaults are 67.5 damage, 42.5
            // stamina, a 0.225 stun chance and a 1.7 s stun.
            float[] defaultTaurenStompDamage = { 25f, 37.5f, 52.5f, 67.5f, 85f, 105f, 127.5f, 152f, 162.5f };
            float[] defaultTaurenStompStaminaCost = { 50f, 47.5f, 45f, 42.5f, 40f, 37.5f, 35f, 31.5f, 30f };
            float[] defaultTaurenStunChance = { 0.10f, 0.14f, 0.18f, 0.225f, 0.27f, 0.315f, 0.36f, 0.423f, 0.45f };
            float[] defaultTaurenStunDuration = { 1.25f, 1.4f, 1.55f, 1.7f, 1.85f, 2.0f, 2.15f, 2.395f, 2.5f };
            // Each pass binds four entries under one section. For t = 3 the keys become
            // "Progression 3 Bonemass - Damage", "- Stamina Cost", "- Stun Chance" and "- Stun
            // Duration".
            for (int t = 0; t < taurenStompTierNames.Length; t++)
            {
                string taurenSection = "Race Special - Tauren Stomp";
                // The tier name goes straight into the key, so renaming a tier label moves its
                // four entries to new keys and leaves any values stored under the old label
                // behind.
                string taurenPrefix = "Progression " + taurenStompTierNames[t] + " - ";
                // The tier's old "Damage Multiplier" key is passed to RetireSyncedConfig before
                // the absolute "Damage" entry is bound in its place.
                plugin.RetireSyncedConfig(taurenSection, taurenPrefix + "Damage Multiplier");
                // Damage is accepted from 0 to 2000 per tier. Its description says the Clubs skill
                // bonus is added on top, so the stored value is the base before skill.
                TaurenStompDamageByTier[t] = plugin.SyncedConfig<float>(taurenSection, taurenPrefix + "Damage", defaultTaurenStompDamage[t], new ConfigDescription("Blunt damage of the stomp at this personal boss stage. The Clubs skill adds up to the shared Ability Skill Bonus on top (Race Progression).", new AcceptableValueRange<float>(0f, 2000f)), true);
                TaurenStompStaminaCostByTier[t] = plugin.SyncedConfig<float>(taurenSection, taurenPrefix + "Stamina Cost", defaultTaurenStompStaminaCost[t], new ConfigDescription("Absolute stamina cost at this personal boss stage.", new AcceptableValueRange<float>(0f, 200f)), true);
                // Chance is a fraction from 0 to 1. The tier 8 default of 0.45 is above the 0.20
                // PvP Stun Chance Cap bound below; by that entry's description, player targets get
                // at most the cap.
                TaurenStunChanceByTier[t] = plugin.SyncedConfig<float>(taurenSection, taurenPrefix + "Stun Chance", defaultTaurenStunChance[t], new ConfigDescription("Stun chance per target at this personal boss stage. 0.10 = 10%. Against players it never exceeds the 'Stun - PvP Stun Chance Cap' setting.", new AcceptableValueRange<float>(0f, 1f)), true);
                // Duration is in seconds from 0 to 10. Tiers 1 to 8 default above the 1.25 s PvP
                // Stun Duration Cap, and that cap limits what players receive.
                TaurenStunDurationByTier[t] = plugin.SyncedConfig<float>(taurenSection, taurenPrefix + "Stun Duration", defaultTaurenStunDuration[t], new ConfigDescription("Stun duration in seconds at this personal boss stage. Against players it never exceeds the 'Stun - PvP Stun Duration Cap' setting.", new AcceptableValueRange<float>(0f, 10f)), true);
            }

            // The non-tier Tauren settings follow the loop. The stomp key defaults to V, the same
            // default as Eternal Will, Werewolf transform and Bjorn form further down.
            TaurenStompEnabled = plugin.SyncedConfig<bool>("Race Special - Tauren Stomp", "Enable Tauren Stomp", true, "If true, Tauren players can use their special stomp ability.", true);
            TaurenStompKey = plugin.SyncedConfig<KeyboardShortcut>("Race Special - Tauren Stomp", "Stomp Key", new KeyboardShortcut(KeyCode.V), "Key used for the Tauren stomp ability. Client-side setting.", false);
            // Flat keys replaced by the per-tier entries in the loop are passed to
            // RetireSyncedConfig here: level-0 damage, the single stamina cost, and the single
            // stun chance and duration.
            plugin.RetireSyncedConfig("Race Special - Tauren Stomp", "Stomp Damage At Level 0");
            // Scales stomp damage only against players. 0.5 halves the per-tier damage in PvP and
            // 0 removes it, within the 0 to 5 range.
            TaurenStompPlayerDamageMultiplier = plugin.SyncedConfig<float>("Race Special - Tauren Stomp", "Stomp Damage Vs Players Multiplier", 1f, new ConfigDescription("Multiplier for stomp damage against players (PvP only). 1 = same damage as against creatures, 0.5 = half.", new AcceptableValueRange<float>(0f, 5f)), true);
            // The range starts at 1 second, so a cooldown of zero falls outside the allowed
            // values.
            TaurenStompCooldown = plugin.SyncedConfig<float>("Race Special - Tauren Stomp", "Stomp Cooldown", 30f, new ConfigDescription("Cooldown of the Tauren stomp in seconds.", new AcceptableValueRange<float>(1f, 120f)), true);
            plugin.RetireSyncedConfig("Race Special - Tauren Stomp", "Stomp Stamina Cost");
            // The old single stun values lived in the "Tauren Stun" section; their per-tier
            // replacements are in the "Tauren Stomp" section.
            plugin.RetireSyncedConfig("Race Special - Tauren Stun", "Stun Chance");
            plugin.RetireSyncedConfig("Race Special - Tauren Stun", "Stun Duration");
            // Sets the seconds between the stomp animation and the hit. Together with Stomp
            // Animation Speed below, it decides how the visual lines up with the impact.
            TaurenStompHitDelay = plugin.SyncedConfig<float>("Race Special - Tauren Stomp", "Stomp Hit Delay", 0.85f, new ConfigDescription("Delay between the stomp animation and the impact.", new AcceptableValueRange<float>(0f, 3f)), true);
            TaurenStompRadius = plugin.SyncedConfig<float>("Race Special - Tauren Stomp", "Stomp Radius", 5f, new ConfigDescription("Radius of the Tauren stomp area damage.", new AcceptableValueRange<float>(1f, 15f)), true);
            TaurenStompKnockback = plugin.SyncedConfig<float>("Race Special - Tauren Stomp", "Stomp Knockback", 80f, new ConfigDescription("Knockback force of the Tauren stomp.", new AcceptableValueRange<float>(0f, 300f)), true);
            TaurenStompStaggerMultiplier = plugin.SyncedConfig<float>("Race Special - Tauren Stomp", "Stomp Stagger Multiplier", 1.5f, new ConfigDescription("Stagger multiplier applied by the Tauren stomp.", new AcceptableValueRange<float>(0f, 10f)), true);
            TaurenStompAnimationSpeed = plugin.SyncedConfig<float>("Race Special - Tauren Stomp", "Stomp Animation Speed", 0.75f, new ConfigDescription("Animation speed multiplier for the Tauren stomp.", new AcceptableValueRange<float>(0.25f, 3f)), true);
            // The stun entries can switch stun off as a whole, or only for players or bosses. With
            // bosses excluded, they still take stomp damage.
            TaurenStunEnabled = plugin.SyncedConfig<bool>("Race Special - Tauren Stun", "Enable Stun", true, "If true, the Tauren stomp has a chance to stun affected targets.", true);
            // The description requires PvP on both players before the stun can reach one of them,
            // in addition to this setting being true.
            TaurenStunAffectsPlayers = plugin.SyncedConfig<bool>("Race Special - Tauren Stun", "Stun Affects Players", true, "If true, the Tauren stun can affect players only when PvP is enabled for both players. Uses the mod's temporary stun path instead of a vanilla StatusEffect.", true);
            TaurenStunAffectsBosses = plugin.SyncedConfig<bool>("Race Special - Tauren Stun", "Stun Affects Bosses", true, "If false, bosses still take stomp damage but are never stunned.", true);
            // These two caps apply whatever the tier. With defaults, a tier 0 stomp (0.10, 1.25 s)
            // is within both caps, while tier 8 (0.45, 2.5 s) is cut to 0.20 and 1.25 s against
            // players.
            TaurenPvpStunChanceCap = plugin.SyncedConfig<float>("Race Special - Tauren Stun", "PvP Stun Chance Cap", 0.20f, new ConfigDescription("Highest stun chance against players, whatever the progression level. 0.20 = 20%.", new AcceptableValueRange<float>(0f, 1f)), true);
            TaurenPvpStunDurationCap = plugin.SyncedConfig<float>("Race Special - Tauren Stun", "PvP Stun Duration Cap", 1.25f, new ConfigDescription("Longest stun against players in seconds, whatever the progression level.", new AcceptableValueRange<float>(0f, 10f)), true);
            // Eternal Will uses its own section. Its key (V by default) is a client-side entry,
            // while duration, cooldown and the progression values are server-side.
            EternalImmortalityEnabled = plugin.SyncedConfig<bool>(
                "Race Passive - Eternal Immortality",
                "Enable Eternal Immortality",
                true,
                "Enables Eternal Will: a short emergency window of complete damage immunity activated with its configured key.",
                true);

            EternalImmortalityKey = plugin.SyncedConfig<KeyboardShortcut>(
                "Race Passive - Eternal Immortality",
                "Immortality Key",
                new KeyboardShortcut(KeyCode.V),
                "Key used to activate Eternal Will. Client-side setting.",
                false);

            // Immunity lasts 0.25 to 60 seconds; the 3 s default is shorter than every cooldown
            // allowed below.
            EternalImmortalityDuration = plugin.SyncedConfig<float>(
                "Race Passive - Eternal Immortality",
                "Immortality Duration",
                3f,
                new ConfigDescription("Duration in seconds of Eternal Will's damage immunity.", new AcceptableValueRange<float>(0.25f, 60f)),
                true);

            // Base cooldown before the per-boss reduction. Its 10 to 600 range sets the highest
            // value the reduction starts from.
            EternalImmortalityCooldown = plugin.SyncedConfig<float>(
                "Race Passive - Eternal Immortality",
                "Immortality Cooldown",
                240f,
                new ConfigDescription("Base cooldown in seconds after Eternal Will is activated. Personal boss progression reduces it.", new AcceptableValueRange<float>(10f, 600f)),
                true);

            // By the description's rule, the default 5 gives 4.375 per milestone and 35 over all
            // eight. 240 − 35 = 205, the same as the Minimum Cooldown default, so with defaults
            // the floor is reached exactly at the last milestone.
            EternalImmortalityCooldownReductionPerBoss = plugin.SyncedConfig<float>("Race Passive - Eternal Immortality", "Cooldown Reduction Per Defeated Boss", 5f, new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 60f)), true);

            // Floor for the reduced cooldown. If it is set above the base cooldown, the two
            // entries disagree about which value wins.
            EternalImmortalityMinimumCooldown = plugin.SyncedConfig<float>("Race Passive - Eternal Immortality", "Minimum Cooldown", 205f, new ConfigDescription("Lowest cooldown Eternal Will can reach through boss progression.", new AcceptableValueRange<float>(0f, 600f)), true);

            // Ethereal Form has its own section, key (H by default) and cooldown, separate from
            // Eternal Will above.
            EternalEtherealEnabled = plugin.SyncedConfig<bool>("Race Special - Eternal Ethereal Form", "Enable Ethereal Form", true, "Enables the Ghost transformation, its spectral passage and its independent cooldown.", true);
            EternalEtherealKey = plugin.SyncedConfig<KeyboardShortcut>("Race Special - Eternal Ethereal Form", "Ethereal Form Key", new KeyboardShortcut(KeyCode.H), "Key used to enter or leave Ethereal Form. Client-side setting.", false);
            // Base duration in seconds for progression levels below 8. Level 8 uses the Deep North
            // Duration entry instead.
            EternalEtherealBaseDuration = plugin.SyncedConfig<float>("Race Special - Eternal Ethereal Form", "Base Duration", 5f, new ConfigDescription("Base Ethereal Form duration before personal boss progression is added.", new AcceptableValueRange<float>(1f, 600f)), true);
            EternalEtherealBaseCooldown = plugin.SyncedConfig<float>("Race Special - Eternal Ethereal Form", "Base Cooldown", 300f, new ConfigDescription("Base Ethereal Form cooldown before personal boss progression is applied.", new AcceptableValueRange<float>(0f, 1200f)), true);
            // Under the 7/8 rule, the default 1 s gives 0.875 s per milestone, 7 s over seven
            // milestones. A level 7 Eternal therefore gets 5 + 7 = 12 s before level 8 switches to
            // Deep North Duration.
            EternalEtherealDurationPerBoss = plugin.SyncedConfig<float>("Race Special - Eternal Ethereal Form", "Duration Per Defeated Boss", 1f, new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 30f)), true);
            // The default 15 gives 13.125 per milestone and 105 over eight. 300 − 105 = 195,
            // matching the Minimum Cooldown default below.
            EternalEtherealCooldownReductionPerBoss = plugin.SyncedConfig<float>("Race Special - Eternal Ethereal Form", "Cooldown Reduction Per Defeated Boss", 15f, new ConfigDescription("Legacy increment: seven increments are spread evenly over eight personal boss milestones (7/8 of this value per milestone).", new AcceptableValueRange<float>(0f, 60f)), true);
            // Its range stops at 300, the Base Cooldown default, even though Base Cooldown itself
            // may go up to 1200.
            EternalEtherealMinimumCooldown = plugin.SyncedConfig<float>("Race Special - Eternal Ethereal Form", "Minimum Cooldown", 195f, new ConfigDescription("Lowest cooldown Ethereal Form can reach through boss progression.", new AcceptableValueRange<float>(0f, 300f)), true);
            // The old "Permanent After All Main Bosses" key is passed to RetireSyncedConfig before
            // the option that takes its place is bound under a new name.
            plugin.RetireSyncedConfig("Race Special - Eternal Ethereal Form", "Permanent After All Main Bosses");
            // Defaults to false; by its description, turning it on lets a level 8 Eternal stay
            // ethereal until the key is pressed again.
            EternalEtherealPermanentAfterAllBosses = plugin.SyncedConfig<bool>(
                "Race Special - Eternal Ethereal Form",
                "Unlimited Form After Deep North",
                false,
                "Legacy option. If enabled, an Eternal at progression level 8 can stay ethereal until the key is pressed again. Off by default because unlimited flight through walls with full immunity breaks every biome.",
                true);
            // At level 8, this value and the Deep North cooldown below stand in for the base plus
            // per-boss values.
            EternalEtherealDeepNorthDuration = plugin.SyncedConfig<float>(
                "Race Special - Eternal Ethereal Form",
                "Deep North Duration",
                30f,
                new ConfigDescription("Duration in seconds once the Eternal reaches progression level 8 (Deep North mastery). Earlier levels use Base Duration + Duration Per Defeated Boss.", new AcceptableValueRange<float>(1f, 600f)),
                true);
            EternalEtherealDeepNorthCooldown = plugin.SyncedConfig<float>(
                "Race Special - Eternal Ethereal Form",
                "Deep North Cooldown",
                150f,
                new ConfigDescription("Cooldown in seconds after the form ends once the Eternal reaches progression level 8.", new AcceptableValueRange<float>(0f, 1200f)),
                true);
            plugin.RetireSyncedConfig("Race Special - Eternal Ethereal Form", "Metal Anchors The Soul");
            // A boss death counts toward Ethereal progression only for players within this many
            // metres, from 10 to 300.
            EternalEtherealBossCreditRange = plugin.SyncedConfig<float>("Race Special - Eternal Ethereal Form", "Boss Credit Range", 100f, new ConfigDescription("Maximum distance in metres from a dying boss to receive personal Ethereal Form progression.", new AcceptableValueRange<float>(10f, 300f)), true);
            EternalEtherealPassThroughEnabled = plugin.SyncedConfig<bool>("Race Special - Eternal Ethereal Form", "Enable Spectral Passage", true, "Allows the local Eternal player to pass through terrain and structures only while Ethereal Form is active.", true);
            // Off by default, so the form's immunity and wall passage come with no attacking while
            // it lasts.
            EternalEtherealAllowAttacks = plugin.SyncedConfig<bool>("Race Special - Eternal Ethereal Form", "Allow Attacks While Ethereal", false, "If false, attacks are blocked during Ethereal Form so invulnerability and wall passage cannot be abused offensively.", true);
            EternalEtherealVisualScale = plugin.SyncedConfig<float>("Race Special - Eternal Ethereal Form", "Ghost Visual Scale", 1f, new ConfigDescription("Scale multiplier for the Ghost transformation visual.", new AcceptableValueRange<float>(0.25f, 3f)), true);
            EternalEtherealVisualYOffset = plugin.SyncedConfig<float>("Race Special - Eternal Ethereal Form", "Ghost Visual Y Offset", 0f, new ConfigDescription("Vertical offset in metres for the Ghost transformation visual.", new AcceptableValueRange<float>(-3f, 3f)), true);
            // The first Werewolf entries sit in the "Werewolf Transform" and "Werewolf Claw"
            // sections. Its key, duration and cooldown are bound later under "Race Special -
            // Werewolf", after the werewolf stat blocks.
            WerewolfTransformRevealDelay = plugin.SyncedConfig<float>("Race Special - Werewolf Transform", "Transform Reveal Delay", 0.65f, new ConfigDescription("Delay before the werewolf visual appears after pressing the transform key.", new AcceptableValueRange<float>(0f, 3f)), true);
            WerewolfClawAnimationSpeed = plugin.SyncedConfig<float>("Race Special - Werewolf Claw", "Claw Animation Speed", 1.35f, new ConfigDescription("Animation speed multiplier for the werewolf claw attack.", new AcceptableValueRange<float>(0.5f, 3f)), true);
            // Added to the vanilla attack cost, not used in its place. With the 6 default, a
            // primary unarmed attack in werewolf form costs the vanilla amount plus 6.
            WerewolfPrimaryClawExtraStaminaCost = plugin.SyncedConfig<float>("Race Special - Werewolf Claw", "Primary Claw Extra Stamina Cost", 6f, new ConfigDescription("Additional stamina spent when werewolf form turns a primary unarmed attack into a claw visual. This is added on top of the vanilla attack cost.", new AcceptableValueRange<float>(0f, 40f)), true);

            // Spirit damage to players has an on/off switch and a separate multiplier. The
            // descriptions keep the original Spirit damage for its visual effect in both cases.
            EnableSpiritDamageToPlayers = plugin.SyncedConfig<bool>(
                "2 - Combat Balance",
                "Enable Spirit Damage To Players",
                true,
                "If true, Spirit damage will also affect players while preserving the original Spirit damage visual effect.",
                true);

            // 1 keeps full Spirit damage to players, 0.5 halves it and 1.5 raises it by half,
            // within 0 to 3.
            SpiritDamageToPlayerMultiplier = plugin.SyncedConfig<float>(
                "2 - Combat Balance",
                "Spirit Damage To Player Multiplier",
                1f,
                new ConfigDescription("Multiplier for Spirit damage against players. 1 = 100%, 0.5 = 50%, 1.5 = 150%. The original Spirit damage remains for visual effects.", new AcceptableValueRange<float>(0f, 3f)),
                true);

            // The Myrmidon settings are bound here in the combat section, apart from the Myrmidon
            // stat block further down.
            MyrmidonNoSwimStamina = plugin.SyncedConfig<bool>("2 - Combat Balance", "Abyssal Myrmidon No Swim Stamina Cost", true, "If true, Abyssal Myrmidons do not spend stamina while swimming.", true);
            // The modifier is a fraction of movement speed: 0.04 is +4%. The range also allows a
            // small penalty down to −0.1.
            MyrmidonWetBuffSpeed = plugin.SyncedConfig<float>("2 - Combat Balance", "Abyssal Myrmidon Wet Speed Modifier", 0.04f, new ConfigDescription("Movement speed modifier while Abyssal Myrmidons are wet or swimming. 0.04 = +4%.", new AcceptableValueRange<float>(-0.1f, 0.2f)), true);
            MyrmidonWetDamageBonus = plugin.SyncedConfig<float>("2 - Combat Balance", "Abyssal Myrmidon Wet Damage Modifier", 0.05f, new ConfigDescription("Damage modifier while Abyssal Myrmidons are wet or swimming. 0.05 = +5%.", new AcceptableValueRange<float>(0f, 0.25f)), true);
            MyrmidonWetBuffDuration = plugin.SyncedConfig<float>("2 - Combat Balance", "Abyssal Myrmidon Wet Buff Duration", 3f, new ConfigDescription("Duration in seconds of the temporary wet/swim buff. Recommended: 2 to 5.", new AcceptableValueRange<float>(1f, 15f)), true);
            // A multiplier rather than a modifier: 1.75 makes swimming 75% faster, and the range
            // of 1 to 2.5 never slows it.
            MyrmidonSwimSpeedMultiplier = plugin.SyncedConfig<float>("2 - Combat Balance", "Abyssal Myrmidon Swim Speed Multiplier", 1.75f, new ConfigDescription("Swimming speed multiplier for Abyssal Myrmidons. 1.75 = 75% faster.", new AcceptableValueRange<float>(1f, 2.5f)), true);

            // Every race stat block passes its floats in the same positional order, so a value
            // must keep its slot across all races. The two trailing strings hold comma-separated
            // "Name:Value" pairs, damage modifiers first, then skill bonuses.
            Human = BindRace(plugin, "Race - Human", 5f, 5f, 0f, 0f, 35f, 0f, 0f, 1f, 1.02f, 1f, -0.03f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Poison:Weak", "Swords:2, Clubs:2, Axes:2, Spears:2, Blocking:2, Bows:2, Crossbows:2, Cooking:3, Farming:3, Crafting:3, Ride:2");
            // The check that follows strips spaces from the stored damage string and compares it,
            // ignoring case, with the older Dwarf value. Only that exact older value is rewritten;
            // any other edited value stays, and a null value makes the comparison false.
            Dwarf = BindRace(plugin, "Race - Dwarf", 8f, -5f, 0f, 2f, 50f, -0.03f, 0.15f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Blunt:Resistant, Frost:Resistant, Poison:Weak", "Pickaxes:7, Crafting:7, Blocking:5, Clubs:4");
            // Dwarf keeps old config files but receives the new Frost cold resistance.
            if (string.Equals(Dwarf.DamageMods.Value?.Replace(" ", ""), "Blunt:Resistant,Frost:Weak", StringComparison.OrdinalIgnoreCase)) Dwarf.DamageMods.Value = "Blunt:Resistant, Frost:Resistant, Poison:Weak";
            // Tauren is the first stat block with non-zero floats past the early slots; each
            // race's non-zero slots differ, which is why the order must stay aligned.
            Tauren = BindRace(plugin, "Race - Tauren", 15f, 0f, 0f, 2f, 75f, -0.08f, 0.3f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.04f, 0.04f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Blunt:Resistant, Slash:Resistant, Fire:Weak, Frost:Weak", "Axes:6, Farming:6, Blocking:4");
            Tiefling = BindRace(plugin, "Race - Tiefling", 0f, 0f, 12f, 0f, 40f, 0f, 0f, 1f, 1f, 1f, 0f, 0f, -0.05f, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Fire:Resistant, Frost:Weak, Spirit:Weak", "BloodMagic:6, ElementalMagic:4, Sneak:4");
            Draenei = BindRace(plugin, "Race - Draenei", 5f, 0f, 15f, 1f, 45f, 0f, 0f, 1f, 1f, 1.05f, 0f, 0f, -0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Spirit:Resistant, Poison:Weak", "ElementalMagic:6, BloodMagic:4, Swords:4, Blocking:4");
            Goblin = BindRace(plugin, "Race - Goblin", -5f, 10f, 0f, 0f, 25f, 0.02f, -0.2f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.04f, 0.2f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Pierce:Weak", "Sneak:8, Knives:8, Crossbows:5, Fishing:5, Jump:5");
            Orcovil = BindRace(plugin, "Race - Vile Orc", 0f, 0f, 18f, 0f, 40f, -0.04f, 0f, 1f, 1f, 1.08f, 0f, 0f, -0.08f, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.15f, 4f, 0f, 0f, 0f, "Fire:Resistant, Blunt:Weak", "BloodMagic:10, ElementalMagic:4");
            GreenOrc = BindRace(plugin, "Race - Green Orc", 10f, 8f, 0f, 1f, 50f, 0f, 0f, 1f, 1f, 1f, 0f, -0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Blunt:Resistant, Pierce:Weak", "Axes:7, WoodCutting:5, Ride:3");
            BlackOrc = BindRace(plugin, "Race - Black Orc", 12f, 0f, 0f, 2f, 60f, -0.04f, 0.2f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.03f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Blunt:Resistant, Slash:Resistant, Spirit:Weak", "Blocking:8, Clubs:6, Axes:6");
            Troll = BindRace(plugin, "Race - Troll", 8f, 10f, 0f, 0f, 45f, -0.04f, -0.05f, 1.06f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.04f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Poison:Resistant, Fire:Weak", "Spears:8, Bows:8, Knives:5, Sneak:5, Cooking:5, Jump:6");
            // Undead and Draugr both set the last float slot, which is zero for every race bound
            // before them.
            Undead = BindRace(plugin, "Race - Undead", 5f, -5f, 10f, 1f, 40f, 0f, 0f, 0.9f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.05f, "Poison:Resistant, Fire:Weak, Spirit:Weak", "BloodMagic:6, Sneak:4, Blocking:4");
            Draugr = BindRace(plugin, "Race - Draugr", 12f, -8f, 5f, 3f, 45f, -0.04f, 0.15f, 0.85f, 0.95f, 1f, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.03f, 0.03f, 0f, 0f, 0f, 0f, 0f, 0.05f, 0f, 0f, 0f, 0f, 0.08f, "Poison:Resistant, Fire:Weak, Spirit:Weak", "Axes:5, Blocking:7, BloodMagic:4");
            Eternal = BindRace(plugin, "Race - Eternal", 6f, 0f, 5f, 2f, 40f, -0.02f, 0.1f, 0.95f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.03f, 0.03f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Poison:Resistant, Pierce:Resistant, Blunt:Weak, Spirit:Weak", "Blocking:7, Swords:6, Spears:4");
            Werewolf = BindRace(plugin, "Race - Werewolf", 5f, 5f, 0f, 0f, 40f, 0.03f, 0.1f, 1f, 1.03f, 1f, -0.03f, -0.03f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.03f, 0.03f, 0f, 0.02f, 0.15f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Spirit:Weak, Frost:Resistant", "Fists:6, Knives:5, Sneak:4, Jump:4");
            // Werewolf form has its own stat block, separate from the Werewolf race, under a "Race
            // Form -" section. Its fifth float is 0 where the race block above has 40.
            WerewolfForm = BindRace(plugin, "Race Form - Werewolf", 10f, 15f, 0f, 0f, 0f, 0.1f, 0.35f, 1.08f, 1.08f, 1f, -0.08f, -0.1f, 0f, 0f, 0f, 0f, 0f, 0f, 0.05f, 0.06f, 0.04f, 0.05f, 0.04f, 0.25f, 0f, 0.05f, 0f, 0f, 0.05f, 0f, 0f, "Spirit:Weak, Fire:Weak, Frost:Resistant", "Fists:10, Knives:6, Jump:8, Sneak:4");
            // These three Werewolf settings use a different section from the reveal delay and claw
            // entries bound earlier.
            WerewolfTransformKey = plugin.SyncedConfig<KeyboardShortcut>("Race Special - Werewolf", "Transform Key", new KeyboardShortcut(KeyCode.V), "Key used to transform into werewolf form. Client-side setting.", false);
            // Form lasts 5 to 300 seconds and cooldown 10 to 900. With defaults, 60 s of form is
            // followed by a 180 s cooldown.
            WerewolfTransformDuration = plugin.SyncedConfig<float>("Race Special - Werewolf", "Transform Duration", 60f, new ConfigDescription("Duration of werewolf form in seconds.", new AcceptableValueRange<float>(5f, 300f)), true);
            WerewolfTransformCooldown = plugin.SyncedConfig<float>("Race Special - Werewolf", "Transform Cooldown", 180f, new ConfigDescription("Cooldown of werewolf transformation in seconds.", new AcceptableValueRange<float>(10f, 900f)), true);
            Ulfbjorn = BindRace(plugin, "Race - Ulfbjorn", 8f, 8f, 0f, 1f, 45f, 0.02f, 0.05f, 1.03f, 1.03f, 1f, -0.03f, -0.03f, 0f, 0f, 0f, 0f, 0f, 0f, 0.02f, 0.02f, 0f, 0f, 0.02f, 0.15f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Frost:Resistant, Fire:Weak", "Fists:5, Axes:4, Run:4, Jump:3");
            Dvergr = BindRace(plugin, "Race - Dvergr", 8f, -4f, 10f, 2f, 60f, -0.03f, 0.1f, 1f, 1f, 1.05f, 0.03f, 0f, -0.05f, 0f, 0f, 0f, 0f, 0f, 0.03f, 0f, 0f, 0f, 0f, 0f, 0f, 0.03f, 0f, 0f, 0f, 0f, 0f, "Blunt:Resistant, Frost:Resistant, Lightning:Weak", "Pickaxes:8, Crossbows:6, ElementalMagic:5, Crafting:8");
            // Bjorn and Ulv are separate "Race Form -" stat blocks; like the Werewolf form, their
            // own sections hold their values, apart from the base Ulfbjorn race.
            UlfbjornBearForm = BindRace(plugin, "Race Form - Ulfbjorn Bear", 25f, -5f, 0f, 10f, 60f, -0.08f, 0.45f, 1.08f, 0.9f, 1f, 0.15f, -0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0.12f, 0.08f, 0f, 0f, 0f, 0f, -0.05f, 0.15f, 0f, 0f, 0f, 0f, 0f, "Blunt:Resistant, Slash:Resistant, Fire:Weak", "Fists:12, Blocking:8");
            UlfbjornUlvForm = BindRace(plugin, "Race Form - Ulfbjorn Ulv", 5f, 25f, 0f, 2f, 0f, 0.14f, -0.1f, 1.03f, 1.15f, 1f, -0.18f, -0.12f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.1f, 0.05f, 0f, 0.05f, 0.2f, 0.1f, 0.05f, 0f, 0f, 0.08f, 0f, 0f, "Frost:Resistant, Fire:Weak, Spirit:Weak", "Fists:10, Run:12, Jump:10, Sneak:6");
            // Bjorn defaults to V and Ulv to H, so the two forms have different default keys on
            // the same race.
            UlfbjornFormsEnabled = plugin.SyncedConfig<bool>("Race Special - Ulfbjorn Forms", "Enable Transformations", true, "Enables the exclusive Bjorn and Ulv transformations for the Ulfbjorn race.", true);
            UlfbjornBearKey = plugin.SyncedConfig<KeyboardShortcut>("Race Special - Ulfbjorn Forms", "Bjorn Transform Key", new KeyboardShortcut(KeyCode.V), "Key used to enter or leave Bjorn form. Client-side setting.", false);
            UlfbjornUlvKey = plugin.SyncedConfig<KeyboardShortcut>("Race Special - Ulfbjorn Forms", "Ulv Transform Key", new KeyboardShortcut(KeyCode.H), "Key used to enter or leave Ulv form. Client-side setting.", false);
            UlfbjornFormDuration = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Forms", "Form Duration", 120f, new ConfigDescription("Duration of either animal form in seconds.", new AcceptableValueRange<float>(5f, 900f)), true);
            // Zero is the default and the bottom of the range; by the description, it allows a new
            // transformation as soon as the player is back in mortal form.
            UlfbjornFormCooldown = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Forms", "Form Cooldown", 0f, new ConfigDescription("Cooldown after returning to mortal form. Zero allows an immediate new transformation.", new AcceptableValueRange<float>(0f, 900f)), true);
            // This is a lower bound: by its description, the reveal still waits for the full
            // guardian-power animation, even when this value is shorter.
            UlfbjornTransformRevealDelay = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Forms", "Transformation Reveal Delay", 0.65f, new ConfigDescription("Minimum delay before revealing Bjorn or Ulv. The complete guardian-power animation is always respected.", new AcceptableValueRange<float>(0f, 3f)), true);
            UlfbjornBearVisualScale = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Forms", "Bjorn Visual Scale", 1f, new ConfigDescription("Visual scale of the Bjorn model.", new AcceptableValueRange<float>(0.25f, 3f)), true);
            UlfbjornBearVisualYOffset = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Forms", "Bjorn Visual Y Offset", 0f, new ConfigDescription("Vertical offset of the Bjorn model.", new AcceptableValueRange<float>(-3f, 3f)), true);
            UlfbjornUlvVisualScale = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Forms", "Ulv Visual Scale", 1f, new ConfigDescription("Visual scale of the Ulv model.", new AcceptableValueRange<float>(0.25f, 3f)), true);
            UlfbjornUlvVisualYOffset = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Forms", "Ulv Visual Y Offset", 0f, new ConfigDescription("Vertical offset of the Ulv model.", new AcceptableValueRange<float>(-3f, 3f)), true);

            // This entry is still bound with a range, but its description says Bjorn damage now
            // comes only from the equipped melee weapon or unarmed damage, and this value is
            // ignored. Bjorn Heavy Damage and the three Ulv damage entries below carry the same
            // description.
            UlfbjornBearAttackDamage = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Bjorn Primary Damage", 45f, new ConfigDescription("Legacy compatibility value; Bjorn now uses only the equipped melee weapon or unarmed damage, so this value is ignored.", new AcceptableValueRange<float>(1f, 300f)), true);
            UlfbjornBearHeavyAttackDamage = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Bjorn Heavy Damage", 70f, new ConfigDescription("Legacy compatibility value; Bjorn now uses only the equipped melee weapon or unarmed damage, so this value is ignored.", new AcceptableValueRange<float>(1f, 500f)), true);
            // Radius, push force and stamina entries still carry effect, unlike the damage entries
            // beside them.
            UlfbjornBearAttackRadius = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Bjorn Attack Radius", 2.2f, new ConfigDescription("Radius of Bjorn melee attacks.", new AcceptableValueRange<float>(0.5f, 6f)), true);
            UlfbjornBearPushForce = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Bjorn Push Force", 75f, new ConfigDescription("Knockback force of Bjorn attacks.", new AcceptableValueRange<float>(0f, 300f)), true);
            UlfbjornBearAttackStamina = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Bjorn Primary Stamina", 18f, new ConfigDescription("Stamina cost of the Bjorn primary attack.", new AcceptableValueRange<float>(0f, 100f)), true);
            UlfbjornBearHeavyAttackStamina = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Bjorn Heavy Stamina", 28f, new ConfigDescription("Stamina cost of the Bjorn secondary attack.", new AcceptableValueRange<float>(0f, 150f)), true);
            UlfbjornUlvAttackDamage = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Ulv Primary Damage", 34f, new ConfigDescription("Legacy compatibility value; Ulv now uses only the equipped melee weapon or unarmed damage, so this value is ignored.", new AcceptableValueRange<float>(1f, 300f)), true);
            UlfbjornUlvHeavyAttackDamage = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Ulv Heavy Damage", 52f, new ConfigDescription("Legacy compatibility value; Ulv now uses only the equipped melee weapon or unarmed damage, so this value is ignored.", new AcceptableValueRange<float>(1f, 400f)), true);
            // The config key says "Slash" while the field name says Leap; the stamina entry for
            // the same attack follows the same pairing.
            UlfbjornUlvLeapAttackDamage = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Ulv Slash Damage", 62f, new ConfigDescription("Legacy compatibility value; Ulv now uses only the equipped melee weapon or unarmed damage, so this value is ignored.", new AcceptableValueRange<float>(1f, 500f)), true);
            UlfbjornUlvAttackRadius = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Ulv Attack Radius", 1.65f, new ConfigDescription("Radius of Ulv melee attacks.", new AcceptableValueRange<float>(0.5f, 5f)), true);
            UlfbjornUlvPushForce = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Ulv Push Force", 38f, new ConfigDescription("Knockback force of Ulv attacks.", new AcceptableValueRange<float>(0f, 250f)), true);
            UlfbjornUlvAttackStamina = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Ulv Primary Stamina", 12f, new ConfigDescription("Stamina cost of the Ulv primary bite.", new AcceptableValueRange<float>(0f, 100f)), true);
            UlfbjornUlvHeavyAttackStamina = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Ulv Heavy Stamina", 20f, new ConfigDescription("Stamina cost of the Ulv secondary bite.", new AcceptableValueRange<float>(0f, 120f)), true);
            // The middle-button slash has the highest Ulv stamina default, 26, above the primary
            // 12 and secondary 20.
            UlfbjornUlvLeapAttackStamina = plugin.SyncedConfig<float>("Race Special - Ulfbjorn Combat", "Ulv Slash Stamina", 26f, new ConfigDescription("Stamina cost of the Ulv middle-button slash.", new AcceptableValueRange<float>(0f, 150f)), true);
            // Myrmidon's stat block is separate from the swim and wet settings bound earlier in "2
            // - Combat Balance".
            Myrmidon = BindRace(plugin, "Race - Abyssal Myrmidon", 8f, 8f, 5f, 1f, 50f, 0f, 0f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.04f, 0.04f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Frost:Resistant, Poison:Resistant, Lightning:Weak", "Spears:7, Polearms:7, Swim:10, Fishing:6");
            // Muspelheim and Niflborn mirror each other: one is immune to Fire and very weak to
            // Frost, the other the reverse.
            Muspelheim = BindRace(plugin, "Race - Muspelheim", 12f, 0f, 8f, 1f, 60f, -0.09f, 0f, 1f, 1f, 1f, 0f, 0f, 0f, 0.08f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Fire:Immune, Frost:VeryWeak", "Axes:6, Clubs:6, ElementalMagic:4");
            Niflborn = BindRace(plugin, "Race - Niflborn", 10f, 5f, 8f, 2f, 60f, -0.08f, 0f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0.08f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Frost:Immune, Fire:VeryWeak", "Pickaxes:6, Blocking:5, ElementalMagic:4");
            // Natural Troll has no BindRace block, only this single movement speed entry. −0.08
            // makes it 8% slower, and by the description it applies when the world loads.
            NaturalTrollMovementSpeedModifier = plugin.SyncedConfig<float>("Race - Natural Troll", "Movement Speed Modifier", -0.08f, new ConfigDescription("Only stat of the Natural Troll (creator lineage, Jotun size): movement speed. -0.08 = 8% slower, so it feels heavy. Applied when the world loads.", new AcceptableValueRange<float>(-0.25f, 0.25f)), true);
            // Jotun has the largest fifth and seventh float defaults (80 and 0.4) among the
            // playable race blocks, short of the Bjorn form's 0.45 in the seventh slot.
            Jotun = BindRace(plugin, "Race - Jotun", 18f, -8f, 0f, 3f, 80f, -0.12f, 0.4f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.03f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Blunt:Resistant, Slash:Resistant, Lightning:Weak, Spirit:Weak", "Clubs:8, Pickaxes:8");
            HighElf = BindRace(plugin, "Race - High Elf", -5f, 0f, 18f, 0f, 40f, 0.03f, 0f, 1f, 1f, 1.08f, 0f, 0f, -0.1f, 0.05f, 0.05f, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Blunt:Weak, Slash:Weak", "ElementalMagic:10, Swords:4, Bows:4, Dodge:4");
            DarkForestElf = BindRace(plugin, "Race - Dark Forest Elf", -5f, 10f, 0f, 0f, 35f, 0.04f, -0.2f, 1f, 1f, 1f, -0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "Blunt:Weak", "Bows:8, Sneak:7, Dodge:6, WoodCutting:4");
            // Drow is the last block Init binds, so the Drow entry and the other races' entries
            // above all exist once Init returns.
            Drow = BindRace(plugin, "Race - Drow", -5f, 8f, 8f, 0f, 35f, 0.04f, -0.25f, 1f, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0.04f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.08f, 0.04f, 0f, "Poison:Resistant, Spirit:Weak", "Sneak:10, Knives:8, BloodMagic:6, Bows:4");
        }
    }
}
