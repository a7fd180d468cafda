/*
 * Builds one stats status effect per race from server balance settings and stores each in a
 * matching EffectRegister field. Each creator makes a fresh ObleToSE_Stats with localization
 * tokens and an embedded icon, then copies a settings block onto it through ApplyConfig. Some
 * creators add a duration or fixed damage modifiers afterwards. Several races read the same block,
 * yet each gets its own object. Values are read once at creation, so a later settings change
 * reaches an effect only when it is rebuilt.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    internal static class LNE_RaceBalancePresets
    {
        /// <summary>
        /// Makes 32 creator calls; CreateGreenOrc registers two effects, so 33 fields are filled.
        /// Calling this again builds new objects and overwrites every one of those fields.
        /// </summary>
        public static void CreateAllEffects()
        {
            CreateHuman();
            CreateDwarf();
            CreateTauren();
            CreateMinotaur();
            CreateTiefling();
            CreateDraenei();

            CreateGoblin();
            CreateGoblinHumanoid();
            CreateFuling();

            CreateWerewolf();
            CreateWerewolfForm();
            CreateUlfbjorn();
            CreateUlfbjornBearForm();
            CreateUlfbjornUlvForm();
            CreateDvergr();
            CreateDraugr();
            CreateOrcovil();
            CreateGreenOrc();
            CreateBlackOrc();
            CreateTroll();
            CreateUndead();
            CreateEternal();
            CreateAbyssalMyrmidon();
            CreateNaga();

            CreateMuspelheim();
            CreateNiflborn();
            CreateJotun();
            CreateKrigen();
            CreateNaturalTroll();

            CreateHighElf();
            CreateDarkForestElf();
            CreateDrow();
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private static ObleToSE_Stats NewRaceEffect(
            string internalName,
            string localizationKey,
            string iconFile)
        {
            // CreateInstance makes an in-memory asset that belongs to no scene and no ObjectDB
            // entry.
            ObleToSE_Stats se = ScriptableObject.CreateInstance<ObleToSE_Stats>();

            // The object name is what name-based checks compare against, for example SE_RaceUndead
            // in the undead passive.
            se.name = internalName;
            // For the key "human" this gives "$se_race_human_name" and "$se_race_human_tooltip".
            se.m_name = "$se_race_" + localizationKey + "_name";
            se.m_tooltip = "$se_race_" + localizationKey + "_tooltip";
            se.m_icon = LNE_EmbeddedIconLoader.LoadSprite(iconFile);
            // Every effect starts with its own empty modifier list, so later additions and forced
            // entries begin from a known state.
            se.m_mods = new List<HitData.DamageModPair>();

            return se;
        }

        private static void CreateWerewolf()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceWerewolf",
                "werewolf",
                "WerewolfIcon.png"
            );

            // The race effect gets no time to live; only the form effect below is timed.
            ApplyConfig(se, LNE_RaceServerConfig.Werewolf);
            EffectRegister.werewolfRaceEffect = se;
        }

        private static void CreateWerewolfForm()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_WerewolfForm",
                "werewolf_form",
                "WerewolfFormIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.WerewolfForm);
            // Falls back to 60 seconds when the werewolf duration setting is not bound.
            se.m_ttl = LNE_RaceServerConfig.WerewolfTransformDuration != null
                ? LNE_RaceServerConfig.WerewolfTransformDuration.Value
                : 60f;

            EffectRegister.werewolfFormEffect = se;
        }

        private static void CreateUlfbjorn()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceUlfbjorn",
                "ulfbjorn",
                "UlfbjornIcon.png"
            );

            // Like the werewolf race effect, the base Ulfbjorn effect has no time to live, unlike
            // the two form effects created next.
            ApplyConfig(se, LNE_RaceServerConfig.Ulfbjorn);

            // Cada forma de Ulfbjorn tiene su propio SE para evitar estados mezclados.
            EffectRegister.ulfbjornRaceEffect = se;
        }

        private static void CreateUlfbjornBearForm()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_UlfbjornBearForm",
                "ulfbjorn_bear_form",
                "UlfbjornBearFormIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.UlfbjornBearForm);
            // Both Ulfbjorn forms read UlfbjornFormDuration, defaulting to 120 seconds, so one
            // setting times bear and ulv form alike.
            se.m_ttl = LNE_RaceServerConfig.UlfbjornFormDuration != null
                ? LNE_RaceServerConfig.UlfbjornFormDuration.Value
                : 120f;

            EffectRegister.ulfbjornBearFormEffect = se;
        }

        private static void CreateUlfbjornUlvForm()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_UlfbjornUlvForm",
                "ulfbjorn_ulv_form",
                "UlfbjornUlvFormIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.UlfbjornUlvForm);
            se.m_ttl = LNE_RaceServerConfig.UlfbjornFormDuration != null
                ? LNE_RaceServerConfig.UlfbjornFormDuration.Value
                : 120f;

            EffectRegister.ulfbjornUlvFormEffect = se;
        }

        private static void CreateDvergr()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceDvergr",
                "dvergr",
                "DvergrIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Dvergr);
            EffectRegister.dvergrRaceEffect = se;
        }

        private static void CreateDraugr()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceDraugr",
                "draugr",
                "DraugrIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Draugr);
            EffectRegister.draugrRaceEffect = se;
        }

        /// <summary>
        /// Copies one settings block onto an effect. The fields below are assigned, not added to,
        /// so a second call would replace the first call's values. Anything meant to override the
        /// settings, such as a forced damage modifier, must run after this.
        /// </summary>
        private static void ApplyConfig(
            ObleToSE_Stats se,
            LNE_RaceBalanceConfig cfg)
        {
            // When either argument is null the effect keeps the starting values of its type, apart
            // from what NewRaceEffect already set.
            if (se == null || cfg == null)
                return;

            // ------------------------------------------------------------------
            // Suelo base.
            // Nuestro Config guarda SOLO el delta extra sobre la base.
            // ------------------------------------------------------------------

            SetBaseBonuses(
                se,
                healthBonus: cfg.HealthBonus.Value,
                staminaBonus: cfg.StaminaBonus.Value,
                eitrBonus: cfg.EitrBonus.Value,
                armorBonus: cfg.ArmorBonus.Value
            );

            // ------------------------------------------------------------------
            // Carga / velocidad / recuperación.
            // Estos campos sí aceptan valores directos del Config.
            // ------------------------------------------------------------------

            se.m_addMaxCarryWeight = cfg.CarryWeightBonus.Value;
            se.m_speedModifier = cfg.MovementSpeedModifier.Value;
            se.m_noiseModifier = cfg.NoiseModifier.Value;

            se.m_healthRegenMultiplier = cfg.HealthRegenMultiplier.Value;
            se.m_staminaRegenMultiplier = cfg.StaminaRegenMultiplier.Value;
            se.m_eitrRegenMultiplier = cfg.EitrRegenMultiplier.Value;

            se.m_runStaminaDrainModifier = cfg.RunStaminaDrainModifier.Value;
            se.meleeStaminaCostModifier = cfg.MeleeStaminaCostModifier.Value;
            se.eitrCostModifier = cfg.EitrCostModifier.Value;

            // The eight listed damage types are set one by one. Any entry of bonusDamageModifiers
            // not named here keeps its starting value.
            se.bonusDamageModifiers.m_fire = cfg.FireDamageModifier.Value;
            se.bonusDamageModifiers.m_frost = cfg.FrostDamageModifier.Value;
            se.bonusDamageModifiers.m_lightning = cfg.LightningDamageModifier.Value;
            se.bonusDamageModifiers.m_poison = cfg.PoisonDamageModifier.Value;
            se.bonusDamageModifiers.m_spirit = cfg.SpiritDamageModifier.Value;
            se.bonusDamageModifiers.m_blunt = cfg.BluntDamageModifier.Value;
            se.bonusDamageModifiers.m_slash = cfg.SlashDamageModifier.Value;
            se.bonusDamageModifiers.m_pierce = cfg.PierceDamageModifier.Value;

            // ------------------------------------------------------------------
            // Combate.
            // ------------------------------------------------------------------

            se.allDamageModifier = cfg.AllDamageModifier.Value;
            se.critChance = cfg.CritChance.Value;
            se.critDamage = cfg.CritDamage.Value;
            se.attackSpeedModifier = cfg.AttackSpeedModifier.Value;
            se.staggerDamageModifier = cfg.StaggerDamageModifier.Value;

            // ------------------------------------------------------------------
            // Defensa.
            // ------------------------------------------------------------------

            se.lifeStealChancePercent = cfg.LifeStealChance.Value;
            se.lifeStealPercentOfDamage = cfg.LifeStealPercent.Value;

            // ------------------------------------------------------------------
            // Stealth / sigilo.
            // ------------------------------------------------------------------

            se.backstabBonusModifier = cfg.BackstabBonusModifier.Value;
            se.armorPenetrationModifier = cfg.ArmorPenetrationModifier.Value;

            // ------------------------------------------------------------------
            // Undead.
            // ------------------------------------------------------------------

            se.damageVsUndeadModifier = cfg.DamageVsUndeadModifier.Value;
            // The damage-modifier text and, just below, the skills text are handed to their
            // parsers. Both run after every numeric field is already in place.
            LNE_RaceDamageModParser.ApplyDamageMods(se, cfg.DamageMods.Value);
            // ------------------------------------------------------------------
            // Skills raciales editables desde Config.
            // ------------------------------------------------------------------

            LNE_RaceSkillParser.ApplySkills(se, cfg.Skills.Value);
        }

        /// <summary>
        /// Replaces rather than stacks. Every pair of the given type is removed before one new pair
        /// is added, so two calls for Fire leave a single Fire entry holding the later modifier. A
        /// null list is recreated first.
        /// </summary>
        private static void ForceDamageMod(
            ObleToSE_Stats se,
            HitData.DamageType type,
            HitData.DamageModifier modifier)
        {
            if (se == null) return;
            if (se.m_mods == null) se.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>();

            se.m_mods.RemoveAll(pair => pair.m_type == type);
            se.m_mods.Add(new HitData.DamageModPair
            {
                m_type = type,
                m_modifier = modifier
            });
        }

        /// <summary>
        /// Health and stamina bonuses become an absolute extra on top of a fixed base. Eitr and
        /// armor pass straight through.
        /// </summary>
        private static void SetBaseBonuses(
            ObleToSE_Stats se,
            float healthBonus,
            float staminaBonus,
            float eitrBonus,
            float armorBonus)
        {
            const float BaseHealth = 25f;
            const float BaseStamina = 50f;

            // Example: a health bonus of 10 stores 35 (25 + 10), and a bonus of -5 stores 20. A
            // bonus of exactly 0 stores 0, so the base of 25 only applies to races with a non-zero
            // bonus.
            if (healthBonus == 0f)
                se.baseHealthExtra = 0f;
            else
                se.baseHealthExtra = BaseHealth + healthBonus;

            // Same rule with a base of 50: a stamina bonus of 20 stores 70, and 0 stores 0.
            if (staminaBonus == 0f)
                se.baseStaminaExtra = 0f;
            else
                se.baseStaminaExtra = BaseStamina + staminaBonus;

            // No base here, so an eitr bonus of 15 is stored as 15 and 0 stays 0.
            se.baseEitrExtra = eitrBonus;
            se.baseArmorExtra = armorBonus;
        }

        // ------------------------------------------------------------------
        // Razas
        // ------------------------------------------------------------------

        private static void CreateHuman()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceHuman",
                "human",
                "HumanIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Human);
            EffectRegister.humanRaceEffect = se;
        }

        private static void CreateDwarf()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceDwarf",
                "dwarf",
                "DwarfIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Dwarf);
            EffectRegister.dwarfRaceEffect = se;
        }

        private static void CreateTauren()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceTauren",
                "tauren",
                "TaurenIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Tauren);
            EffectRegister.taurenRaceEffect = se;
        }

        private static void CreateEternal()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceEternal",
                "eternal",
                "EternalIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Eternal);

            EffectRegister.eternalRaceEffect = se;
        }

        private static void CreateTiefling()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceTiefling",
                "tiefling",
                "TieflingIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Tiefling);
            EffectRegister.tieflingRaceEffect = se;
        }

        private static void CreateDraenei()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceDraenei",
                "draenei",
                "DraeneiIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Draenei);
            EffectRegister.draeneiRaceEffect = se;
        }

        private static void CreateGoblin()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceGoblin",
                "goblin",
                "GoblinIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Goblin);

            EffectRegister.goblinRaceEffect = se;
        }

        private static void CreateFuling()
        {
            // Fuling usa la misma ficha que Goblin.
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceFuling",
                "fuling",
                "FulingIcon.png"
            );

            // Because of this, any change to the Goblin settings reaches Goblin, Fuling and
            // GoblinHumanoid together.
            ApplyConfig(se, LNE_RaceServerConfig.Goblin);
            EffectRegister.fulingRaceEffect = se;
        }

        private static void CreateOrcovil()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceOrcovil",
                "orcovil",
                "OrcovilIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Orcovil);
            EffectRegister.orcovilRaceEffect = se;
        }

        private static void CreateGreenOrc()
        {
            // Dos SEs con icono propio; ambos usan la ficha de GreenOrc.
            ObleToSE_Stats seLNE = NewRaceEffect(
                "SE_RaceGreenOrc",
                "greenorc",
                "GreenOrcIcon.png"
            );
            // Both orc effects read the GreenOrc settings but are separate objects with their own
            // icon and localization key.
            ApplyConfig(seLNE, LNE_RaceServerConfig.GreenOrc);

            ObleToSE_Stats seVariant = NewRaceEffect(
                "SE_RaceTraditionalOrc",
                "greenorcvariant",
                "TraditionalOrcIcon.png"
            );
            ApplyConfig(seVariant, LNE_RaceServerConfig.GreenOrc);

            // Registration waits until both effects are fully configured.
            EffectRegister.greenOrcRaceEffect = seLNE;
            EffectRegister.greenOrcVariantRaceEffect = seVariant;
        }

        private static void CreateBlackOrc()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceBlackOrc",
                "blackorc",
                "BlackOrcIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.BlackOrc);
            EffectRegister.blackOrcRaceEffect = se;
        }

        private static void CreateTroll()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceTroll",
                "troll",
                "TrollIcon.png"
            );

            // The settings-driven troll. The natural troll further down shares only its icon file,
            // not these settings.
            ApplyConfig(se, LNE_RaceServerConfig.Troll);
            EffectRegister.trollRaceEffect = se;
        }

        private static void CreateUndead()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceUndead",
                "undead",
                "UndeadIcon.png"
            );

            // This object is the one the undead passive compares against by reference, with its
            // name SE_RaceUndead as the fallback.
            ApplyConfig(se, LNE_RaceServerConfig.Undead);
            EffectRegister.undeadRaceEffect = se;
        }

        private static void CreateAbyssalMyrmidon()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceAbyssalMyrmidon",
                "myrmidon",
                "MyrmidonIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Myrmidon);
            EffectRegister.myrmidonRaceEffect = se;
        }

        private static void CreateNaga()
        {
            // Naga reuses the Myrmidon icon file as well as the Myrmidon settings.
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceNaga",
                "naga",
                "MyrmidonIcon.png"
            );

            // Nagas comparten ficha con Myrmidon.
            ApplyConfig(se, LNE_RaceServerConfig.Myrmidon);
            EffectRegister.nagaRaceEffect = se;
        }

        private static void CreateGoblinHumanoid()
        {
            // Crea SE_RaceGoblinHumanoid. Reutiliza la ficha de Goblin.
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceGoblinHumanoid",
                "goblinhumanoid",
                "GoblinIcon.png"
            );

            // Loads the Goblin icon file too, so this effect looks like the Goblin one.
            ApplyConfig(se, LNE_RaceServerConfig.Goblin);
            EffectRegister.goblinHumanoidRaceEffect = se;
        }

        private static void CreateMinotaur()
        {
            // Minotaur loads the Tauren icon as well as using the Tauren settings.
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceMinotaur",
                "minotaur",
                "TaurenIcon.png"
            );

            // Minotauro comparte la ficha de Tauren.
            ApplyConfig(se, LNE_RaceServerConfig.Tauren);
            EffectRegister.minotaurRaceEffect = se;
        }

        private static void CreateMuspelheim()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceMuspelheim",
                "muspelheim",
                "MuspelheimIcon.png"
            );

            // ApplyConfig must come first. The two ForceDamageMod calls after it drop any Fire or
            // Frost pair already in the list and add their own, so these two types end up fixed.
            ApplyConfig(se, LNE_RaceServerConfig.Muspelheim);

            // Identidad fija: inmune al fuego, muy débil al frío.
            ForceDamageMod(se, HitData.DamageType.Fire, HitData.DamageModifier.Immune);
            ForceDamageMod(se, HitData.DamageType.Frost, HitData.DamageModifier.VeryWeak);

            EffectRegister.muspelheimRaceEffect = se;
        }

        private static void CreateNiflborn()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceNiflborn",
                "niflborn",
                "NiflbornIcon.png"
            );

            // Same ordering as Muspelheim, with the two damage types swapped.
            ApplyConfig(se, LNE_RaceServerConfig.Niflborn);

            // Identidad fija: inmune al frío, muy débil al fuego.
            ForceDamageMod(se, HitData.DamageType.Frost, HitData.DamageModifier.Immune);
            ForceDamageMod(se, HitData.DamageType.Fire, HitData.DamageModifier.VeryWeak);

            EffectRegister.niflbornRaceEffect = se;
        }

        private static void CreateJotun()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceJotun",
                "jotun",
                "JotunIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Jotun);
            // These settings also feed Krigen below.
            EffectRegister.jotunRaceEffect = se;
        }

        private static void CreateKrigen()
        {
            // No icon file is given, so the icon is whatever LoadSprite returns for null.
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceKrigen",
                "krigen",
                null
            );

            // Krigen comparte la ficha de Jotun.
            ApplyConfig(se, LNE_RaceServerConfig.Jotun);
            EffectRegister.krigenRaceEffect = se;
        }

        private static void CreateNaturalTroll()
        {
            // Reutiliza el icono de Troll.
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceNaturalTroll",
                "naturaltroll",
                "TrollIcon.png"
            );

            // Natural Troll skips ApplyConfig entirely. Only the speed modifier is set, from its
            // own setting or -0.08 when unbound. Every other stat, base bonus and damage modifier
            // stays at the type's defaults, with an empty m_mods list.
            se.m_speedModifier = LNE_RaceServerConfig.NaturalTrollMovementSpeedModifier != null
                ? LNE_RaceServerConfig.NaturalTrollMovementSpeedModifier.Value
                : -0.08f;

            EffectRegister.naturalTrollRaceEffect = se;
        }

        private static void CreateHighElf()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceHighElf",
                "highelf",
                "ElfIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.HighElf);
            EffectRegister.highElfRaceEffect = se;
        }

        private static void CreateDarkForestElf()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceDarkForestElf",
                "darkforestelf",
                "DarkForestElfIcon.png"
            );

            // Each elf race reads its own settings block, unlike the shared-block races above.
            ApplyConfig(se, LNE_RaceServerConfig.DarkForestElf);
            EffectRegister.darkForestElfRaceEffect = se;
        }

        private static void CreateDrow()
        {
            ObleToSE_Stats se = NewRaceEffect(
                "SE_RaceDrow",
                "drow",
                "DrowIcon.png"
            );

            ApplyConfig(se, LNE_RaceServerConfig.Drow);
            EffectRegister.drowRaceEffect = se;
        }
    }
}
