/*
 * Builds and maintains the racial ability pages in the local player's known-texts compendium. Two
 * Harmony postfixes drive it: one on Player.Update, throttled to one run per RefreshInterval, and
 * one on Player.OnSpawned. Both call RefreshKnownRacePages, which migrates two renamed labels,
 * works out the active race prefab, and asks RefreshPage to rebuild each race's page. Every
 * Build*Text method reads tunables through the reflection-based Cfg* helpers or from that race's
 * own system, formats them in Spanish or English with the Rich* colour helpers, and passes the
 * body to StyleLegacyPage for the shared frame. A page is created only for the active race, but
 * any stored page is kept current even after a race change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using ObleTo.Systems;

namespace ObleTo
{
    /// <summary>
    /// The bare attribute marks the class for Harmony; the actual patch targets are declared by the
    /// nested patch classes at the end of the class.
    /// </summary>
    [HarmonyPatch]
    internal static class LNE_RaceCompendiumSystem
    {
        internal const string Version = "3.3-LEGACY-THEMED-GUIDES";

        /// <summary>
        /// Seconds of game time between two refreshes from the Update postfix. OnSpawned and a
        /// change of player instance bypass it by zeroing _nextRefreshTime.
        /// </summary>
        private const float RefreshInterval = 1.25f;
        /// <summary>
        /// Time.time at or after which the Update postfix may refresh again. A value of 0 forces a
        /// refresh on the next frame, which both patches use to skip the wait.
        /// </summary>
        private static float _nextRefreshTime;
        /// <summary>
        /// Local player seen at the last refresh, compared by reference. A new Player instance, as
        /// after a respawn or reload, resets the throttle so its pages rebuild at once.
        /// </summary>
        private static Player _lastPlayer;
        /// <summary>
        /// Cached type of LNE_RaceServerConfig found by reflection. When it is null every Cfg*
        /// helper returns its fallback, so pages still render with default numbers.
        /// </summary>
        private static Type _serverConfigType;
        /// <summary>
        /// Set before the first lookup attempt, so type resolution runs at most once per session
        /// even when it fails.
        /// </summary>
        private static bool _serverConfigTypeResolved;

        /// <summary>
        /// Persistent-flag suffixes indexed by boss tier. Index 0 is an empty placeholder because
        /// GetBossTier loops from 1 to 8, building keys such as LNE_Human_Eikthyr. The order must
        /// stay aligned with VentureBossKeys, since both arrays are read with the same index.
        /// </summary>
        private static readonly string[] BossSuffixes = new[]
        {
            "", "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "DeepNorth"
        };

        /// <summary>
        /// Keys searched for in the VV_PrivateKeys list, one per tier at the same index as
        /// BossSuffixes. The last key is not searched in that list; HasVenturePrivateKey sends it
        /// to LNE_DeepNorthProgress instead.
        /// </summary>
        private static readonly string[] VentureBossKeys = new[]
        {
            "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3"
        };

        /// <summary>
        /// Spanish display names for tiers 0 to 8, where 0 is the starting state. BossName clamps
        /// the tier before indexing, so the array must keep nine entries.
        /// </summary>
        private static readonly string[] BossNamesSpanish = new[]
        {
            "Inicio", "Eikthyr", "El Anciano", "Masa Ósea", "Moder", "Yagluth", "La Reina", "Fader", "Deep North"
        };

        /// <summary>
        /// English counterparts, passed through LNE_Localization.English when shown. They must keep
        /// the same order and length as the Spanish array.
        /// </summary>
        private static readonly string[] BossNamesEnglish = new[]
        {
            "Start", "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader", "Deep North"
        };

        /// <summary>
        /// Hex colours placed in Unity rich-text colour tags by the Rich* helpers. Changing one
        /// recolours that kind of element (title, section, value, positive, warning, key or muted)
        /// on every page built here.
        /// </summary>
        private const string ColorTitle = "#E89A2F";
        private const string ColorSection = "#D9A441";
        private const string ColorValue = "#F2A23A";
        private const string ColorPositive = "#8FCF72";
        private const string ColorWarning = "#E27955";
        private const string ColorKey = "#FFD166";
        private const string ColorMuted = "#C8B79A";

        /// <summary>
        /// Each label is both the key in Player.m_knownTexts and the page title given to
        /// StyleLegacyPage. Renaming one leaves the stored page under the old key, and for an
        /// active race RefreshPage would add a second page under the new key.
        /// </summary>
        private const string HumanLabel = "Adaptabilidad Humana / Human Adaptability";
        private const string HighElfLabel = "Maestría Arcana / Arcane Mastery";
        private const string DwarfLabel = "Maestría Enana / Dwarven Mastery";
        private const string DvergrLabel = "Ingenio Dvergr / Dvergr Ingenuity";
        private const string GoblinLabel = "Fortuna Goblin / Goblin Fortune";
        private const string FulingLabel = "Fortuna Fuling / Fuling Fortune";
        private const string TaurenLabel = "Pisotón Tauren / Tauren Stomp";
        private const string JotunLabel = "Peñasco Primordial / Primordial Boulder";
        private const string MuspelheimLabel = "Fuego Viviente / Living Fire";
        private const string NiflbornLabel = "Núcleo de Niflheim / Niflheim Core";
        private const string OrcovilLabel = "Corrupción Vil / Fel Corruption";
        private const string OrcFuryLabel = "Furia de Guerra Orca / Orc War Fury";
        private const string DrowLabel = "Maestro de Venenos / Master of Poisons";
        private const string UlfbjornLabel = "Espíritus Gemelos / Twin Spirits";
        private const string WerewolfLabel = "Maldición Lunar / Lunar Curse";
        private const string EternalLabel = "Dominio Eterno / Eternal Mastery";

        /// <summary>
        /// Entry point for both patches, and internal so other systems can force an immediate
        /// rebuild. The order of steps matters: labels are migrated before any RefreshPage call,
        /// and the language is read once so every page rebuilt in one pass uses the same language.
        /// </summary>
        internal static void RefreshKnownRacePages(Player player)
        {
            if (player == null) return;
            // The renames run first so that the later RefreshPage calls for Light blessing and
            // Lunar Grace find the migrated entry and update it in place. Run afterwards, they
            // would leave a freshly added page beside the old one.
            RenameKnownPage(player, "Bendición del Naaru / Naaru blessing", "Bendición de la Luz / Light blessing");
            RenameKnownPage(player, "Gracia de Elune / Grace of Elune", "Gracia lunar / Lunar Grace");

            // Empty when no source names a race. IsRace then returns false for every call, so only
            // pages already stored get refreshed and none are added.
            string activeRace = GetActiveRacePrefab(player);
            bool spanish = IsSpanish();

            // Each builder is wrapped in a lambda so its text is built only when RefreshPage
            // decides the page is needed. This skips the reflection config reads and system calls
            // for races that have no page. Several races accept more than one prefab name; Human
            // also matches the Midgar prefabs.
            RefreshPage(player, HumanLabel, IsRace(activeRace, "LNE_HUMAN", "LNE_Human", "LNE_MIDGAR", "LNE_Midgar"), () => BuildHumanText(player, spanish));
            RefreshPage(player, HighElfLabel, IsRace(activeRace, "LNE_potionelf", "LNE_HighElf"), () => BuildHighElfText(player, spanish));
            // The Troll, Tiefling, Draenei, Myrmidon and dark forest elf pages are written
            // entirely by their own systems' Guide methods, not by a builder in this class.
            RefreshPage(player, "Cacería ancestral / Ancestral hunt", IsRace(activeRace, "LNE_Troll"), () => ObleTo.Systems.LNE_TrollTribalSystem.Guide(player));
            RefreshPage(player, "Legado infernal / Infernal legacy", IsRace(activeRace, "LNE_Tiefling"), () => LNE_TieflingInfernalSystem.Guide(player));
            RefreshPage(player, "Bendición de la Luz / Light blessing", IsRace(activeRace, "LNE_Draenei"), () => LNE_DraeneiNaaruSystem.Guide(player));
            RefreshPage(player, "Viscosidad abisal / Abyssal viscosity", IsRace(activeRace, "LNE_Mirmidon", "LNE_Naga"), () => LNE_MyrmidonViscositySystem.Guide(player));
            RefreshPage(player, "Gracia lunar / Lunar Grace", IsRace(activeRace, "LNE_potionelfodelbosqueoscuro", "LNE_NightElf"), () => LNE_DarkForestElfSystem.Guide(player));
            RefreshPage(player, DwarfLabel, IsRace(activeRace, "LNE_Enano"), () => BuildDwarfText(player, spanish));
            RefreshPage(player, DvergrLabel, IsRace(activeRace, "LNE_Dvergr"), () => BuildDvergrText(player, spanish));
            RefreshPage(player, GoblinLabel, IsRace(activeRace, "LNE_Goblin", "LNE_GoblinHumanoid"), () => BuildGoblinText(player, spanish));
            RefreshPage(player, FulingLabel, IsRace(activeRace, "LNE_FulingRace"), () => BuildFulingText(player, spanish));
            RefreshPage(player, TaurenLabel, IsRace(activeRace, "LNE_Tauren", "LNE_Minotaur"), () => BuildTaurenText(player, spanish));
            // Jotun uses its system's own race test instead of IsRace, so the list of accepted
            // prefabs lives in LNE_JotunBoulderSystem.
            RefreshPage(player, JotunLabel, LNE_JotunBoulderSystem.IsJotunAbilityRace(activeRace), () => BuildJotunText(player, spanish));
            RefreshPage(player, MuspelheimLabel, IsRace(activeRace, "LNE_Muspelheim"), () => BuildMuspelheimText(player, spanish));
            RefreshPage(player, NiflbornLabel, IsRace(activeRace, "LNE_Niflborn"), () => BuildNiflbornText(player, spanish));
            RefreshPage(player, OrcovilLabel, IsRace(activeRace, "LNE_Orcovil"), () => BuildOrcovilText(player, spanish));
            // Three orc prefabs share one Orc War Fury page and one label.
            RefreshPage(player, OrcFuryLabel, IsRace(activeRace, "LNE_Orcoverde", "LNE_Orctraditional", "LNE_OrcoUrukai"), () => BuildOrcFuryText(player, spanish));
            RefreshPage(player, DrowLabel, IsRace(activeRace, "LNE_potionelfdark", "LNE_Drow"), () => BuildDrowText(player, spanish));
            RefreshPage(player, UlfbjornLabel, IsRace(activeRace, "LNE_Ulfbjorn"), () => BuildUlfbjornText(player, spanish));
            RefreshPage(player, WerewolfLabel, IsRace(activeRace, "LNE_Werewolf"), () => BuildWerewolfText(player, spanish));
            RefreshPage(player, EternalLabel, IsRace(activeRace, "LNE_Eternal"), () => BuildEternalText(player, spanish));
            // The undead page is not built here. Its system refreshes its own entry, and it is
            // called when the race is active or when its page already exists, the same rule
            // RefreshPage applies to the other races.
            bool undeadActive = IsRace(activeRace, "LNE_Nomuerto");
            bool corpsePage = HasKnownText(player, "Carne Corrupta / Corrupted Flesh");
            if (undeadActive || corpsePage)
            {
                LNE_UndeadCorpseFeastSystem.RefreshCompendiumEntry(player);
            }
        }

        /// <summary>
        /// Moves a stored page to a new label. If the new label already holds text, that text is
        /// kept and the old entry is only removed; with both labels present, the old page simply
        /// disappears. Nothing changes when the old label is absent.
        /// </summary>
        private static void RenameKnownPage(Player player, string previous, string current)
        {
            // Equal labels are rejected because the Remove below would otherwise delete the only
            // copy of the page.
            if (player?.m_knownTexts == null || previous == current) return;
            if (!player.m_knownTexts.TryGetValue(previous, out string oldText)) return;
            if (!player.m_knownTexts.ContainsKey(current)) player.m_knownTexts[current] = oldText;
            player.m_knownTexts.Remove(previous);
        }

        /// <summary>
        /// Rebuilds one page. A page that is already known is rewritten for any race, so its
        /// numbers stay current after a race switch, but a missing page is added only for the
        /// active race. A blank label, a null builder or blank builder output leaves the compendium
        /// untouched.
        /// </summary>
        private static void RefreshPage(Player player, string label, bool activeRace, Func<string> builder)
        {
            if (player == null || string.IsNullOrWhiteSpace(label) || builder == null) return;
            bool alreadyKnown = HasKnownText(player, label);
            // The race is neither active nor already stored, so the builder is never invoked.
            if (!activeRace && !alreadyKnown) return;

            string text;
            // A builder that throws is logged at debug level with the label and exception message,
            // and any existing page stays as it was.
            try { text = builder(); }
            catch (Exception exception)
            {
                LNE_Logger.Debug("[LNE Compendium] No se pudo construir '" + label + "': " + exception.Message);
                return;
            }
            // Blank output never overwrites an existing page and never creates a new one.
            if (string.IsNullOrWhiteSpace(text)) return;

            try
            {
                // The ordinal comparison avoids rewriting the dictionary when the text has not
                // changed, which matters because this path can run every 1.25 seconds.
                if (player.m_knownTexts != null && player.m_knownTexts.TryGetValue(label, out string current))
                {
                    if (!string.Equals(current, text, StringComparison.Ordinal))
                    {
                        player.m_knownTexts[label] = text;
                    }
                    return;
                }

                // AddKnownText is used only for pages that do not exist yet; existing pages are
                // edited directly through m_knownTexts.
                if (activeRace)
                {
                    player.AddKnownText(label, text);
                }
            }
            catch
            {
                // Una actualización visual no debe dañar al círculo racial.
            }
        }

        /// <summary>
        /// Mastery comes from persistent flags or VV_PrivateKeys through GetBossTier. The skill
        /// experience bonus is 5% plus 5% per reward tier; if RewardTier returned 3, the page would
        /// show 5 + 15 = +20%.
        /// </summary>
        private static string BuildHumanText(Player player, bool spanish)
        {
            int tier = GetBossTier(player, "Human");
            float bonus = 5f + LNE_DeepNorthProgress.RewardTier(tier) * 5f;
            StringBuilder text = new StringBuilder(1024);

            // The Spanish branch uses literal text, while the English branch runs each fragment
            // through LNE_Localization.English. Both branches end with the progression header that
            // the loop below fills.
            if (spanish)
            {
                text.AppendLine(RichTitle("ADAPTABILIDAD HUMANA"));
                text.AppendLine();
                text.AppendLine("Los Humanos aprenden con rapidez de cada desafío superado. Esta pasiva aumenta la experiencia obtenida en todas las habilidades.");
                text.AppendLine();
                text.AppendLine(RichSection("PROGRESO ACTUAL"));
                text.AppendLine("• Dominio: " + RichValue(tier.ToString() + " / 8") + ".");
                text.AppendLine("• Experiencia de habilidades: " + RichPositive("+" + bonus.ToString() + "%") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("PROGRESIÓN"));
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("HUMAN ADAPTABILITY")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Humans learn quickly from every challenge overcome. ")
                    + LNE_Localization.English("This passive increases experience gained for all skills."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT PROGRESS")));
                text.AppendLine(LNE_Localization.English("• Mastery: ") + RichValue(tier.ToString() + " / 8") + ".");
                text.AppendLine(LNE_Localization.English("• Skill experience: ") + RichPositive("+" + bonus.ToString() + "%") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("PROGRESSION")));
            }
            // Lists all nine tiers with the same formula as the current bonus, so the row for the
            // player's tier matches the value in the progress section. Skipping the line break
            // after tier 8 keeps a trailing newline out of the text passed to StyleLegacyPage.
            for (int index = 0; index <= 8; index++)
            {
                float value = 5f + LNE_DeepNorthProgress.RewardTier(index) * 5f;
                text.Append("• ").Append(BossName(index, spanish)).Append(" — ").Append(RichPositive("+" + value.ToString() + "%"));
                if (index < 8) text.AppendLine();
            }

            return StyleLegacyPage(HumanLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Every number on this page comes from LNE_HighElfArcaneMasterySystem; this method only
        /// formats them. The tier is clamped to 0–8 before it selects the charge multiplier and the
        /// overload time.
        /// </summary>
        private static string BuildHighElfText(Player player, bool spanish)
        {
            int tier = Mathf.Clamp(LNE_HighElfArcaneMasterySystem.GetBossTier(player), 0, 8);
            // The stats value carries keys, costs, cooldowns, radii, target counts and fractions.
            // Fraction fields are printed through Percent, so 0.25 appears as 25%.
            var stats = LNE_HighElfArcaneMasterySystem.GetCompendiumStats(player);
            float maximumEitr = LNE_HighElfArcaneMasterySystem.GetArcaneReserveForCompendium(player);
            float currentEitr = LNE_HighElfArcaneMasterySystem.GetArcaneCurrentForCompendium(player);
            float projectileDamage = LNE_HighElfArcaneMasterySystem.GetProjectileDamageForCompendium(player);
            float maximumChargeDamage = LNE_HighElfArcaneMasterySystem.GetChargeMaxDamageMultiplierForCompendium(tier);
            float overloadTime = LNE_HighElfArcaneMasterySystem.GetChargeOverloadTimeForCompendium(tier);

            StringBuilder text = new StringBuilder(3200);
            text.AppendLine(RichTitle(Localize("MAESTRÍA ARCANA", "ARCANE MASTERY", spanish)));
            text.AppendLine();
            text.AppendLine(Localize(
                "Los Altos Elfos concentran Eitr en sus cristales para atacar y proteger. Magia elemental mejora el daño del proyectil; el progreso personal fortalece la reserva y las técnicas.",
                "High Elves focus Eitr through their crystals to attack and protect. Elemental Magic improves projectile damage; personal progression strengthens the reserve and techniques.",
                spanish));
            text.AppendLine();

            text.AppendLine(RichSection(Localize("RESERVA ARCANA", "ARCANE RESERVE", spanish)));
            // R prints up to two decimals in invariant culture, so a reserve of 37.5 shows as 37.5
            // and 40 shows as 40.
            text.AppendLine("• " + Localize("Eitr actual / reserva racial: ", "Current Eitr / racial reserve: ", spanish) + RichValue(R(currentEitr) + " / " + R(maximumEitr)) + ".");
            text.AppendLine(Localize(
                "• Los costes mostrados incluyen la eficiencia racial del nivel actual. Otros modificadores de Eitr del personaje pueden alterar el gasto final.",
                "• Displayed costs include racial efficiency at the current level. Other character Eitr modifiers can change the final expense.",
                spanish));
            text.AppendLine();
            text.AppendLine(RichSection(Localize("PROYECTIL ARCANO", "ARCANE PROJECTILE", spanish)));
            text.AppendLine("• " + RichKey(stats.ProjectileKey) + " — " + RichValue(R(projectileDamage)) + Localize(" de rayo.", " lightning damage.", spanish));
            text.AppendLine("• " + Localize("Coste / recarga: ", "Cost / cooldown: ", spanish) + RichValue(R(stats.ProjectileCost) + " Eitr") + " / " + RichValue(R(stats.ProjectileCooldown) + " s") + ".");
            text.AppendLine("• " + Localize("Radio de explosión / objetivos atravesados: ", "Blast radius / pierced targets: ", spanish) + RichValue(R(stats.ProjectileRadius) + " m") + " / " + RichValue(stats.ProjectileTargets) + ".");
            text.AppendLine();
            text.AppendLine(RichSection(Localize("CARGA Y SOBRECARGA", "CHARGE AND OVERLOAD", spanish)));
            text.AppendLine("• " + Localize("Mantén ", "Hold ", spanish) + RichKey(stats.ProjectileKey) + " " + RichValue(R(stats.FullChargeTime) + " s")
                + Localize(" para alcanzar ", " to reach ", spanish) + RichPositive("x" + R(maximumChargeDamage)) + Localize(" de daño; coste total a carga completa: ", " damage; total full-charge cost: ", spanish)
                + RichValue(R(stats.FullChargeCost) + " Eitr") + ".");
            text.AppendLine(Localize(
                "• Si no puedes pagar todo el coste adicional, el disparo sale con la carga que puedas sostener.",
                "• If you cannot pay the full extra cost, the shot uses the charge you can afford.",
                spanish));
            text.AppendLine("• " + Localize("Límite antes de sobrecargar: ", "Time before overload: ", spanish) + RichWarning(R(overloadTime) + " s") + ". "
                + Localize("Recibes ", "You take ", spanish) + RichWarning(Percent(stats.OverloadSelfFraction) + "%") + Localize(" de tu vida máxima como daño.", " of your maximum health as damage.", spanish));
            text.AppendLine("• " + Localize("Jugadores aliados a menos de ", "Allied players within ", spanish) + RichValue(R(stats.OverloadRadius) + " m")
                + Localize(" reciben hasta ", " take up to ", spanish) + RichWarning(Percent(stats.OverloadAllyFraction) + "%") + Localize(" de su vida máxima, reducido por distancia, incluso sin PvP. Las barreras pueden absorberlo.", " of their maximum health, reduced by distance, even without PvP. Barriers can absorb it.", spanish));
            text.AppendLine();

            text.AppendLine(RichSection(Localize("BARRERA ARCANA", "ARCANE BARRIER", spanish)));
            // Unlock compares the current tier with the required tier, but the requirement is
            // printed one-based out of nine. A BarrierTier of 3 appears as 4 / 9 and reads as
            // enabled from tier 3 onward.
            text.AppendLine("• " + RichKey(stats.BarrierKey) + " — " + EnabledText(tier >= stats.BarrierTier, spanish) + "; "
                + Localize("nivel requerido: ", "required level: ", spanish) + RichValue((stats.BarrierTier + 1) + " / 9") + ".");
            text.AppendLine("• " + Localize("Coste / recarga: ", "Cost / cooldown: ", spanish) + RichValue(R(stats.BarrierCost) + " Eitr") + " / " + RichValue(R(stats.BarrierCooldown) + " s") + ".");
            text.AppendLine("• " + Localize("Resistencia propia / duración: ", "Own durability / duration: ", spanish) + RichPositive(R(stats.BarrierDurability)) + " / " + RichValue(R(stats.BarrierDuration) + " s") + ".");
            text.AppendLine(Localize(
                "• Absorbe daño hasta agotar su resistencia; recibir golpes no consume Eitr adicional.",
                "• Absorbs damage until durability runs out; taking hits does not spend additional Eitr.",
                spanish));
            text.AppendLine();

            text.AppendLine(RichSection(Localize("PROTECCIÓN COMPARTIDA", "SHARED PROTECTION", spanish)));
            // The shared barrier requirement uses the same one-based display and the same tier
            // comparison as the personal barrier.
            text.AppendLine("• " + EnabledText(tier >= stats.SharedBarrierTier, spanish) + "; "
                + Localize("nivel requerido: ", "required level: ", spanish) + RichValue((stats.SharedBarrierTier + 1) + " / 9") + "; "
                + Localize("radio: ", "radius: ", spanish) + RichValue(R(stats.ShareRadius) + " m") + ".");
            text.AppendLine(Localize(
                "• Protege a miembros confirmados de tu party o guild, incluso con PvP encendido. También protege a otros jugadores si ambos tienen PvP apagado.",
                "• Protects confirmed party or guild members, even with PvP enabled. Also protects other players when both have PvP disabled.",
                spanish));
            text.AppendLine(Localize(
                "• Estar en otra party o guild no impide recibir protección si ambos tienen PvP apagado. Un desconocido con PvP activo no recibe la barrera.",
                "• Being in another party or guild does not prevent protection when both have PvP disabled. A stranger with PvP enabled receives no barrier.",
                spanish));
            // The ally durability multiplier is a fraction shown as a percentage of whatever
            // durability the receiving player would get.
            text.AppendLine("• " + Localize("La versión aliada usa ", "The ally version uses ", spanish) + RichValue(Percent(stats.AllyDurabilityMultiplier) + "%")
                + Localize(" de la resistencia correspondiente al receptor.", " of the durability corresponding to the recipient.", spanish));
            text.AppendLine();

            text.AppendLine(RichSection(Localize("QUIEBRE ARCANO", "ARCANE BREAKDOWN", spanish)));
            // The breakdown multiplier is printed as a factor, for example x1.5, rather than as a
            // percentage.
            text.AppendLine(Localize("• Al agotar la reserva quedas vulnerable durante ", "• Depleting the reserve leaves you vulnerable for ", spanish)
                + RichWarning(R(stats.BreakdownDuration) + " s") + "; " + Localize("daño recibido: ", "incoming damage: ", spanish)
                + RichWarning("x" + R(stats.BreakdownDamageMultiplier)) + ".");

            return StyleLegacyPage(HighElfLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Mixes configured values with per-player values from LNE_DwarfRacialPassive. The frame
        /// tier is the count of distinct personal bosses rather than GetBossTier.
        /// </summary>
        private static string BuildDwarfText(Player player, bool spanish)
        {
            // Config reads fall back to the given defaults when LNE_RaceServerConfig or the member
            // is unavailable. Chances are clamped to 0–1, so Percent never prints more than 100%.
            bool miningEnabled = CfgBool("DwarfMiningPassiveEnabled", true);
            float miningMultiplier = Mathf.Max(0f, CfgFloat("DwarfMiningDamageMultiplier", 1.15f));
            float extraOre = Mathf.Clamp01(CfgFloat("DwarfExtraOreChance", 0.05f));
            int oreMinimum = Mathf.Max(0, CfgInt("DwarfExtraOreMin", 1));
            // The maximum is raised to the minimum when it is configured lower; with a minimum of
            // 4 and a maximum of 2 the page shows 4–4.
            int oreMaximum = Mathf.Max(oreMinimum, CfgInt("DwarfExtraOreMax", 3));
            float masterStroke = Mathf.Clamp01(CfgFloat("DwarfMasterStrokeChance", 0.005f));

            bool forgeEnabled = CfgBool("DwarfForgePassiveEnabled", true);
            float wellForgedChance = Mathf.Clamp01(CfgFloat("DwarfWellForgedChance", 0.10f));
            float exceptionalChance = Mathf.Clamp01(CfgFloat("DwarfExceptionalChance", 0.05f));
            float masterworkChance = Mathf.Clamp01(CfgFloat("DwarfMasterworkChance", 0.01f));

            // The mining multiplier, extra ore chance and masterwork chance printed below are the
            // ones LNE_DwarfRacialPassive reports for this player, so they include boss progress.
            miningMultiplier = LNE_DwarfRacialPassive.GetMiningDamageMultiplier(player);
            extraOre = LNE_DwarfRacialPassive.GetExtraOreChance(player);
            masterworkChance = LNE_DwarfRacialPassive.GetMasterworkChance(player);
            // The copper and silver radar unlocks depend on personal Eikthyr and Bonemass credit
            // as reported by LNE_DwarfRacialPassive, not on the GetBossTier flags.
            bool copperUnlocked = LNE_DwarfRacialPassive.HasPersonalBoss(player, "Eikthyr");
            bool silverUnlocked = LNE_DwarfRacialPassive.HasPersonalBoss(player, "Bonemass");

            // PercentInt keeps each bonus at 0 or above, and each maximum is lifted to its
            // minimum, so no range reads backwards.
            int wellStatMin = PercentInt("DwarfWellForgedStatMin", 2);
            int wellStatMax = Mathf.Max(wellStatMin, PercentInt("DwarfWellForgedStatMax", 4));
            int wellDurabilityMin = PercentInt("DwarfWellForgedDurabilityMin", 3);
            int wellDurabilityMax = Mathf.Max(wellDurabilityMin, PercentInt("DwarfWellForgedDurabilityMax", 7));
            int exceptionalStatMin = PercentInt("DwarfExceptionalStatMin", 4);
            int exceptionalStatMax = Mathf.Max(exceptionalStatMin, PercentInt("DwarfExceptionalStatMax", 8));
            int exceptionalDurabilityMin = PercentInt("DwarfExceptionalDurabilityMin", 7);
            int exceptionalDurabilityMax = Mathf.Max(exceptionalDurabilityMin, PercentInt("DwarfExceptionalDurabilityMax", 13));
            int masterworkStatMin = PercentInt("DwarfMasterworkStatMin", 8);
            int masterworkStatMax = Mathf.Max(masterworkStatMin, PercentInt("DwarfMasterworkStatMax", 12));
            int masterworkDurabilityMin = PercentInt("DwarfMasterworkDurabilityMin", 12);
            int masterworkDurabilityMax = Mathf.Max(masterworkDurabilityMin, PercentInt("DwarfMasterworkDurabilityMax", 18));

            StringBuilder text = new StringBuilder(1400);
            if (spanish)
            {
                text.AppendLine(RichTitle("MAESTRÍA ENANA"));
                // The progress line prints the distinct boss count out of 8 and reads it from
                // LNE_DwarfRacialPassive again, the same source later given to the frame.
                text.AppendLine("Nivel de progreso: " + LNE_DwarfRacialPassive.GetPersonalBossCount(player) + "/8. Cada jefe distinto mejora minería y probabilidad de Obra Maestra.");
                text.AppendLine();
                text.AppendLine(RichSection("MINERÍA"));
                text.AppendLine("• Estado: " + EnabledText(miningEnabled, true) + ".");
                text.AppendLine("• Daño a objetivos minables: " + RichPositive("x" + miningMultiplier.ToString("0.##")) + ".");
                text.AppendLine("• Mineral adicional: " + RichPositive(Percent(extraOre) + "%") + " de probabilidad, " + RichValue(oreMinimum + "–" + oreMaximum) + " unidades.");
                // Master Stroke uses two decimals because its default of 0.005 would round to 0 as
                // a whole percentage; with two decimals it shows as 0.5%.
                text.AppendLine("• Golpe Maestro: " + RichPositive(Percent(masterStroke, 2) + "%") + " de probabilidad.");
                text.AppendLine();
                text.AppendLine(RichSection("SENTIDO DE LA PIEDRA"));
                // The 35 m stone sense radius is fixed text here, not read from config.
                text.AppendLine("• Radio de percepción: " + RichValue("35 m") + ".");
                text.AppendLine("• Yacimientos de cobre: " + (copperUnlocked ? RichPositive("DESBLOQUEADOS") : RichWarning("BLOQUEADOS")) + " — se desbloquean tras derrotar a Eikthyr.");
                text.AppendLine("• Vetas de plata: " + (silverUnlocked ? RichPositive("DESBLOQUEADAS") : RichWarning("BLOQUEADAS")) + " — se desbloquean tras derrotar a Masa Ósea.");
                text.AppendLine("• El radar señala únicamente el yacimiento natural desbloqueado más cercano.");
                text.AppendLine();
                text.AppendLine(RichSection("FORJA ENANA"));
                text.AppendLine("• Estado: " + EnabledText(forgeEnabled, true) + ".");
                // Forging chances are printed as whole percentages with the stat and durability
                // ranges read from config, so the default Well Forged line reads 10% with stats
                // +2–4% and durability +3–7%.
                text.AppendLine("• Bien Forjada: " + Percent(wellForgedChance) + "% — estadísticas +" + wellStatMin + "–" + wellStatMax + "% / durabilidad +" + wellDurabilityMin + "–" + wellDurabilityMax + "%.");
                text.AppendLine("• Excepcional: " + Percent(exceptionalChance) + "% — estadísticas +" + exceptionalStatMin + "–" + exceptionalStatMax + "% / durabilidad +" + exceptionalDurabilityMin + "–" + exceptionalDurabilityMax + "%.");
                text.AppendLine("• Obra Maestra: " + Percent(masterworkChance) + "% — estadísticas +" + masterworkStatMin + "–" + masterworkStatMax + "% / durabilidad +" + masterworkDurabilityMin + "–" + masterworkDurabilityMax + "%.");
                text.AppendLine("• Una Obra Maestra puede recibir un nombre y descripción propios mediante el sistema enano.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("DWARVEN MASTERY")));
                text.AppendLine(LNE_Localization.English("Progression level: ") + LNE_DwarfRacialPassive.GetPersonalBossCount(player) + "/8. "
                    + LNE_Localization.English("Each distinct boss improves mining and Masterwork chance."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("MINING")));
                text.AppendLine("• Status: " + EnabledText(miningEnabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Damage to mineable targets: ") + RichPositive("x" + miningMultiplier.ToString("0.##")) + ".");
                text.AppendLine(LNE_Localization.English("• Extra ore: ") + RichPositive(Percent(extraOre) + "%") + LNE_Localization.English(" chance, ") + RichValue(oreMinimum + "–" + oreMaximum) + LNE_Localization.English(" units."));
                text.AppendLine(LNE_Localization.English("• Master Stroke: ") + RichPositive(Percent(masterStroke, 2) + "%") + LNE_Localization.English(" chance."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("STONE SENSE")));
                text.AppendLine(LNE_Localization.English("• Detection radius: ") + RichValue("35 m") + ".");
                text.AppendLine(LNE_Localization.English("• Copper deposits: ") + (copperUnlocked ? RichPositive(LNE_Localization.English("UNLOCKED")) : RichWarning(LNE_Localization.English("LOCKED")))
                    + LNE_Localization.English(" — unlocked after defeating Eikthyr."));
                text.AppendLine(LNE_Localization.English("• Silver veins: ") + (silverUnlocked ? RichPositive(LNE_Localization.English("UNLOCKED")) : RichWarning(LNE_Localization.English("LOCKED")))
                    + LNE_Localization.English(" — unlocked after defeating Bonemass."));
                text.AppendLine(LNE_Localization.English("• The radar points only toward the nearest unlocked natural deposit."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("DWARVEN FORGING")));
                text.AppendLine("• Status: " + EnabledText(forgeEnabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Well Forged: ") + Percent(wellForgedChance) + LNE_Localization.English("% — stats +") + wellStatMin + "–" + wellStatMax + LNE_Localization.English("% / durability +") + wellDurabilityMin + "–" + wellDurabilityMax + "%.");
                text.AppendLine(LNE_Localization.English("• Exceptional: ") + Percent(exceptionalChance) + LNE_Localization.English("% — stats +") + exceptionalStatMin + "–" + exceptionalStatMax + LNE_Localization.English("% / durability +") + exceptionalDurabilityMin + "–" + exceptionalDurabilityMax + "%.");
                text.AppendLine(LNE_Localization.English("• Masterwork: ") + Percent(masterworkChance) + LNE_Localization.English("% — stats +") + masterworkStatMin + "–" + masterworkStatMax + LNE_Localization.English("% / durability +") + masterworkDurabilityMin + "–" + masterworkDurabilityMax + "%.");
                text.AppendLine(LNE_Localization.English("• A Masterwork can receive its own name and description through the Dwarf system."));
            }
            // Passes the distinct personal boss count as the tier for the frame, matching the
            // progress line at the top of the page.
            return StyleLegacyPage(DwarfLabel, text.ToString(), LNE_DwarfRacialPassive.GetPersonalBossCount(player), spanish);
        }

        /// <summary>
        /// Dvergr discounts and bonuses come entirely from config, and the rank comes from
        /// GetBossTier with the Dvergr prefix.
        /// </summary>
        private static string BuildDvergrText(Player player, bool spanish)
        {
            bool craftingEnabled = CfgBool("DvergrArcaneCraftingEnabled", true);
            // Every discount is capped at 95%. The maximum is clamped to at least the starting
            // discount, so the interpolation below never moves downward.
            float magicalDiscount = Mathf.Clamp(CfgFloat("DvergrMagicalMaterialDiscount", 0.20f), 0f, 0.95f);
            bool refinementEnabled = CfgBool("DvergrRefinementEnabled", true);
            float refinedChance = Mathf.Clamp01(CfgFloat("DvergrRefinedEitrBonusChance", 0.10f));
            int refinedAmount = Mathf.Max(0, CfgInt("DvergrRefinedEitrBonusAmount", 1));
            bool tradeEnabled = CfgBool("DvergrTradeNetworkEnabled", true);
            float initialDiscount = Mathf.Clamp(CfgFloat("DvergrTradeBaseDiscount", 0.10f), 0f, 0.95f);
            float maximumDiscount = Mathf.Clamp(CfgFloat("DvergrTradeMaximumDiscount", 0.40f), initialDiscount, 0.95f);
            int tier = GetBossTier(player, "Dvergr");
            // When the trade network is disabled the current discount shows 0%, while the
            // configured start and maximum are still listed.
            float currentDiscount = tradeEnabled ? GetDvergrDiscountForTier(tier, initialDiscount, maximumDiscount) : 0f;

            StringBuilder text = new StringBuilder(1200);
            if (spanish)
            {
                text.AppendLine(RichTitle("INGENIO DVERGR"));
                text.AppendLine();
                text.AppendLine(RichSection("ARTESANÍA ARCANA"));
                text.AppendLine("• Estado: " + EnabledText(craftingEnabled, true) + ".");
                text.AppendLine("• Reducción de materiales mágicos al fabricar/mejorar: " + RichPositive(Percent(magicalDiscount) + "%") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("REFINAMIENTO"));
                text.AppendLine("• Estado: " + EnabledText(refinementEnabled, true) + ".");
                // The refined Eitr line combines a chance printed as a percentage with a flat
                // amount, for example 10% for +1 with the defaults.
                text.AppendLine("• Eitr refinado adicional: " + Percent(refinedChance) + "% de probabilidad de +" + refinedAmount + ".");
                text.AppendLine();
                text.AppendLine(RichSection("RED COMERCIAL"));
                text.AppendLine("• Estado: " + EnabledText(tradeEnabled, true) + ".");
                text.AppendLine("• Rango actual: " + tier + " / 8.");
                text.AppendLine("• Descuento actual con Haldor: " + RichPositive(Percent(currentDiscount) + "%") + ".");
                text.AppendLine("• Descuento configurado: " + Percent(initialDiscount) + "% inicial → " + Percent(maximumDiscount) + "% máximo.");
                text.AppendLine("• Cada Renegado derrotado mejora el rango y desbloquea recursos adicionales de comercio.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("DVERGR INGENUITY")));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("ARCANE CRAFTSMANSHIP")));
                text.AppendLine("• Status: " + EnabledText(craftingEnabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Magical material reduction while crafting/upgrading: ") + RichPositive(Percent(magicalDiscount) + "%") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("REFINEMENT")));
                text.AppendLine("• Status: " + EnabledText(refinementEnabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Extra Refined Eitr: ") + Percent(refinedChance) + LNE_Localization.English("% chance for +") + refinedAmount + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("TRADE NETWORK")));
                text.AppendLine("• Status: " + EnabledText(tradeEnabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Current rank: ") + tier + " / 8.");
                text.AppendLine(LNE_Localization.English("• Current Haldor discount: ") + RichPositive(Percent(currentDiscount) + "%") + ".");
                text.AppendLine(LNE_Localization.English("• Configured discount: ") + Percent(initialDiscount) + LNE_Localization.English("% starting → ") + Percent(maximumDiscount) + LNE_Localization.English("% maximum."));
                text.AppendLine(LNE_Localization.English("• Each defeated Forsaken improves the rank and unlocks additional trade resources."));
            }
            return StyleLegacyPage(DvergrLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Goblin and Fuling share one builder. The flag only swaps race names and the label; every
        /// number comes from LNE_GoblinFortunePassive.
        /// </summary>
        private static string BuildGoblinText(Player player, bool spanish) => BuildFortuneText(player, spanish, false);
        private static string BuildFulingText(Player player, bool spanish) => BuildFortuneText(player, spanish, true);

        /// <summary>
        /// Prints the player's current chances, then one row per tier from the ForTier getters, so
        /// the current state can be compared with every stage of progression.
        /// </summary>
        private static string BuildFortuneText(Player player, bool spanish, bool fuling)
        {
            // Both races read the goblin boss tier, clamped to 0–8 before it names a boss and
            // frames the page.
            int tier = Mathf.Clamp(LNE_GoblinFortunePassive.GetGoblinBossTier(player), 0, 8);
            bool goldSenseEnabled = CfgBool("GoblinGoldInstinctEnabled", true);
            bool raiderEnabled = CfgBool("GoblinRaiderEnabled", true);
            bool nimbleFingersEnabled = CfgBool("GoblinQuickHandsEnabled", true);
            bool pickpocketEnabled = CfgBool("GoblinPickpocketEnabled", true);
            float pickpocketBase = LNE_GoblinFortunePassive.GetGoblinPickpocketBaseChance(player);
            float sneakSkill = 0f;
            try
            {
                sneakSkill = Mathf.Clamp01(player != null ? player.GetSkillFactor(Skills.SkillType.Sneak) : 0f);
            }
            catch
            {
                // El cálculo final ya conserva un valor seguro aunque falle la lectura del Sneak.
            }
            float sneakBonus = Mathf.Max(0f, CfgFloat("GoblinPickpocketSneakBonus", 0.25f));
            // The current pickpocket chance is taken from the passive for this player, and the
            // page labels it as including Sneak; the base chance above is printed next to it.
            float pickpocketCurrent = LNE_GoblinFortunePassive.GetGoblinPickpocketChance(player);
            float nimbleBonus = LNE_GoblinFortunePassive.GetGoblinNimbleFingersBonus(player);
            float raiderChance = LNE_GoblinFortunePassive.GetGoblinRaiderCoinChance(player);
            // Negative caps are clamped to 0, and a cap of 0 prints as no per-chest limit. Both
            // language variants are prepared here and the branch picks one.
            int nimbleCap = Mathf.Max(0, CfgInt("GoblinQuickHandsMaximumBonus", 20));
            string capText = nimbleCap > 0 ? "con límite de " + RichValue(nimbleCap) : "sin límite por cofre";
            string capEnglish = nimbleCap > 0 ? "capped at " + RichValue(nimbleCap) : "with no per-chest cap";

            StringBuilder text = new StringBuilder(2200);
            if (spanish)
            {
                text.AppendLine(RichTitle(fuling ? "FORTUNA FULING" : "FORTUNA GOBLIN"));
                text.AppendLine();
                text.AppendLine((fuling ? "Los Fulings convierten la astucia, el sigilo y la suerte en una ventaja cada vez mayor. " : "Los Goblins convierten la astucia, el sigilo y la suerte en una ventaja cada vez mayor. ")
                    + "Cada jefe derrotado personalmente mejora sus oportunidades sin aumentar las recompensas de los jefes.");
                text.AppendLine();
                text.AppendLine(RichSection("PROGRESO ACTUAL"));
                // BossName names the last tier reached, so tier 2 shows El Anciano and tier 0
                // shows Inicio.
                text.AppendLine("• Dominio: " + RichValue(tier + " / 8") + " — " + RichValue(BossName(tier, true)) + ".");
                text.AppendLine("• Instinto del Oro: " + EnabledText(goldSenseEnabled, true) + ".");
                text.AppendLine("• Manos Rápidas: " + EnabledText(pickpocketEnabled, true) + "; base " + RichPositive(Percent(pickpocketBase) + "%")
                    + ", actual con Sigilo " + RichPositive(Percent(pickpocketCurrent) + "%") + ".");
                text.AppendLine("• Dedos Ágiles: " + EnabledText(nimbleFingersEnabled, true) + "; " + RichPositive("+" + Percent(nimbleBonus) + "%") + " de monedas por cofre, " + capText + ".");
                text.AppendLine((fuling ? "• Saqueador Fuling: " : "• Saqueador Goblin: ") + EnabledText(raiderEnabled, true)
                    + "; " + RichPositive(Percent(raiderChance) + "%") + " de probabilidad contra criaturas válidas.");
                text.AppendLine();
                text.AppendLine(RichSection("DONES"));
                text.AppendLine("• Instinto del Oro — detecta cofres y objetos valiosos cercanos.");
                text.AppendLine("• Manos Rápidas — permite intentar robar a criaturas desprevenidas mientras estás agachado.");
                text.AppendLine("• Dedos Ágiles — añade monedas una sola vez por cofre con monedas.");
                text.AppendLine((fuling ? "• Saqueador Fuling" : "• Saqueador Goblin") + " — puede conceder monedas extra al derrotar criaturas; los jefes y criaturas domesticadas no cuentan.");
                text.AppendLine();
                text.AppendLine(RichSection("PROGRESIÓN"));
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English(fuling ? "FULING FORTUNE" : "GOBLIN FORTUNE")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English(fuling ? "Fulings turn cunning, stealth, and luck into an advantage that grows over time. " : "Goblins turn cunning, stealth, and luck into an advantage that grows over time. ")
                    + LNE_Localization.English("Each personally defeated boss improves their opportunities without increasing boss rewards."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT PROGRESS")));
                text.AppendLine(LNE_Localization.English("• Mastery: ") + RichValue(tier + " / 8") + " — " + RichValue(BossName(tier, false)) + ".");
                text.AppendLine(LNE_Localization.English("• Gold Instinct: ") + EnabledText(goldSenseEnabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Quick Hands: ") + EnabledText(pickpocketEnabled, false) + LNE_Localization.English("; base ") + RichPositive(Percent(pickpocketBase) + "%")
                    + LNE_Localization.English(", current with Sneak ") + RichPositive(Percent(pickpocketCurrent) + "%") + ".");
                text.AppendLine(LNE_Localization.English("• Nimble Fingers: ") + EnabledText(nimbleFingersEnabled, false) + "; " + RichPositive("+" + Percent(nimbleBonus) + "%")
                    + LNE_Localization.English(" Coins per chest, ") + capEnglish + ".");
                text.AppendLine(LNE_Localization.English(fuling ? "• Fuling Raider: " : "• Goblin Raider: ") + EnabledText(raiderEnabled, false)
                    + "; " + RichPositive(Percent(raiderChance) + "%") + LNE_Localization.English(" chance against eligible creatures."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("GIFTS")));
                text.AppendLine(LNE_Localization.English("• Gold Instinct — senses nearby treasure chests and valuable items."));
                text.AppendLine(LNE_Localization.English("• Quick Hands — attempts to pickpocket unaware creatures while crouching."));
                text.AppendLine(LNE_Localization.English("• Nimble Fingers — adds Coins once per treasure chest containing Coins."));
                text.AppendLine(LNE_Localization.English(fuling ? "• Fuling Raider — may grant extra Coins from eligible kills; bosses and tamed creatures are excluded." : "• Goblin Raider — may grant extra Coins from eligible kills; bosses and tamed creatures are excluded."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("PROGRESSION")));
            }

            // Row labels are picked once, outside the loop, in the active language.
            string quickHandsName = spanish ? "Manos Rápidas" : LNE_Localization.English("Quick Hands");
            string nimbleName = spanish ? "Dedos Ágiles" : LNE_Localization.English("Nimble Fingers");
            // Nine progression rows, tiers 0 to 8, each listing that tier's pickpocket chance,
            // nimble bonus and raider chance. The last row gets no line break, as in the human
            // page.
            for (int index = 0; index <= 8; index++)
            {
                float pickpocketTier = LNE_GoblinFortunePassive.GetGoblinPickpocketBaseChanceForTier(index);
                float nimbleTier = LNE_GoblinFortunePassive.GetGoblinNimbleFingersBonusForTier(index);
                float raiderTier = LNE_GoblinFortunePassive.GetGoblinRaiderCoinChanceForTier(index);
                text.Append("• ").Append(BossName(index, spanish)).Append(" — ")
                    .Append(quickHandsName).Append(" ").Append(RichPositive(Percent(pickpocketTier) + "%")).Append("; ")
                    .Append(nimbleName).Append(" ").Append(RichPositive("+" + Percent(nimbleTier) + "%")).Append("; Raider ")
                    .Append(RichPositive(Percent(raiderTier) + "%"));
                if (index < 8) text.AppendLine();
            }

            return StyleLegacyPage(fuling ? FulingLabel : GoblinLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Stamina cost and stun values are looked up per tier from LNE_RaceServerConfig arrays
        /// with built-in fallbacks. Damage, PvP caps and boss immunity come from
        /// LNE_TaurenStompAbilitySystem.
        /// </summary>
        private static string BuildTaurenText(Player player, bool spanish)
        {
            int tier = LNE_TaurenStompAbilitySystem.GetTaurenBossTier(player);
            float damage = LNE_TaurenStompAbilitySystem.GetStompDamage(player);
            // Fallback tables with one entry per tier from 0 to 8, used wherever the matching
            // LNE_RaceServerConfig entry is null.
            var defaultCosts = new[] { 50f, 47.5f, 45f, 42.5f, 40f, 37.5f, 35f, 31.5f, 30f };
            var defaultChances = new[] { 0.10f, 0.14f, 0.18f, 0.225f, 0.27f, 0.315f, 0.36f, 0.423f, 0.45f };
            var defaultDurations = new[] { 1.25f, 1.40f, 1.55f, 1.70f, 1.85f, 2.00f, 2.15f, 2.395f, 2.50f };
            float[] costs = new float[defaultCosts.Length];
            float[] chances = new float[defaultChances.Length];
            float[] durations = new float[defaultDurations.Length];
            // Each of the three config arrays must have at least nine entries. A shorter array
            // throws here, and RefreshPage then logs the error and keeps the old page.
            for (int index = 0; index < defaultCosts.Length; index++)
            {
                // ?.Value ?? fallback takes the configured value per tier and uses the table when
                // an entry is missing; tier 3 would then cost 42.5 stamina.
                costs[index] = LNE_RaceServerConfig.TaurenStompStaminaCostByTier[index]?.Value ?? defaultCosts[index];
                chances[index] = LNE_RaceServerConfig.TaurenStunChanceByTier[index]?.Value ?? defaultChances[index];
                durations[index] = LNE_RaceServerConfig.TaurenStunDurationByTier[index]?.Value ?? defaultDurations[index];
            }
            // The tier is clamped after the tables are filled and before it indexes them, so an
            // out-of-range tier from the system still reads a valid entry.
            tier = Mathf.Clamp(tier, 0, 8);
            bool enabled = CfgBool("TaurenStompEnabled", true);
            bool stunEnabled = CfgBool("TaurenStunEnabled", true);
            bool stunsPlayers = CfgBool("TaurenStunAffectsPlayers", true);
            string key = CfgShortcut("TaurenStompKey", "V");
            // Minimums keep the displayed cooldown and radius above zero and the knockback at zero
            // or more.
            float cooldown = Mathf.Max(0.1f, CfgFloat("TaurenStompCooldown", 30f));
            float radius = Mathf.Max(0.1f, CfgFloat("TaurenStompRadius", 5f));
            float knockback = Mathf.Max(0f, CfgFloat("TaurenStompKnockback", 80f));
            float playerMultiplier = LNE_TaurenStompAbilitySystem.GetStompPlayerDamageMultiplier();
            float pvpStunCap = LNE_TaurenStompAbilitySystem.GetPvpStunChanceCap();
            float pvpDurationCap = LNE_TaurenStompAbilitySystem.GetPvpStunDurationCap();
            bool bossesStunnable = LNE_TaurenStompAbilitySystem.GetStunAffectsBosses();

            StringBuilder text = new StringBuilder(1250);
            if (spanish)
            {
                text.AppendLine(RichTitle("PISOTÓN TAUREN"));
                text.AppendLine();
                text.AppendLine("Golpea el suelo con fuerza, dañando, empujando y pudiendo aturdir a los enemigos cercanos.");
                text.AppendLine();
                text.AppendLine(RichSection("CONFIGURACIÓN ACTUAL"));
                text.AppendLine("• Estado: " + EnabledText(enabled, true) + ".");
                text.AppendLine("• Tecla: " + RichKey(key) + ".");
                text.AppendLine("• Recarga: " + RichValue(cooldown.ToString("0.#") + " s") + ".");
                text.AppendLine("• Radio: " + RichValue(radius.ToString("0.#") + " m") + ".");
                text.AppendLine("• Retroceso: " + knockback.ToString("0.#") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("DOMINIO ACTUAL"));
                text.AppendLine("• Rango: " + RichValue(tier + " / 8") + ".");
                // The stamina cost is printed without decimals, while stun chance goes through
                // Percent and stun duration keeps up to two decimals.
                text.AppendLine("• Coste de estamina: " + RichValue(costs[tier].ToString("0")) + ".");
                text.AppendLine("• Daño del pisotón: " + RichValue(damage.ToString("0.#") + " contundente") + " (crece con cada jefe y con la habilidad Mazas).");
                text.AppendLine("• Aturdimiento: " + EnabledText(stunEnabled, true) + " — " + Percent(chances[tier]) + "% / " + durations[tier].ToString("0.##") + " s.");
                // The boss line appears only when bosses cannot be stunned.
                if (!bossesStunnable) text.AppendLine("• Los jefes no pueden ser aturdidos.");
                // The player stun clause switches on TaurenStunAffectsPlayers; when it is on, the
                // PvP chance and duration caps from the ability system are printed.
                text.AppendLine("• PvP: daño " + RichValue("x" + playerMultiplier.ToString("0.##")) + "; "
                    + (stunsPlayers ? "aturde jugadores con PvP activo hasta " + Percent(pvpStunCap) + "% / " + pvpDurationCap.ToString("0.##") + " s." : "no aturde jugadores."));
                text.AppendLine();
                text.AppendLine("Cada jefe derrotado sube tu nivel de progreso: más daño, menos estamina y un aturdimiento más probable y largo.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("TAUREN STOMP")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Smash the ground, damaging, pushing, and potentially stunning nearby enemies."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT CONFIGURATION")));
                text.AppendLine("• Status: " + EnabledText(enabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Key: ") + RichKey(key) + ".");
                text.AppendLine(LNE_Localization.English("• Cooldown: ") + RichValue(cooldown.ToString("0.#") + " s") + ".");
                text.AppendLine("• Radius: " + RichValue(radius.ToString("0.#") + " m") + ".");
                text.AppendLine(LNE_Localization.English("• Knockback: ") + knockback.ToString("0.#") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT MASTERY")));
                text.AppendLine(LNE_Localization.English("• Rank: ") + RichValue(tier + " / 8") + ".");
                text.AppendLine(LNE_Localization.English("• Stamina cost: ") + RichValue(costs[tier].ToString("0")) + ".");
                text.AppendLine(LNE_Localization.English("• Stomp damage: ") + RichValue(damage.ToString("0.#") + LNE_Localization.English(" blunt")) + LNE_Localization.English(" (grows with each boss and the Clubs skill)."));
                text.AppendLine(LNE_Localization.English("• Stun: ") + EnabledText(stunEnabled, false) + " — " + Percent(chances[tier]) + "% / " + durations[tier].ToString("0.##") + " s.");
                if (!bossesStunnable) text.AppendLine(LNE_Localization.English("• Bosses cannot be stunned."));
                text.AppendLine(LNE_Localization.English("• PvP: damage ") + RichValue("x" + playerMultiplier.ToString("0.##")) + "; "
                    + (stunsPlayers ? LNE_Localization.English("stuns PvP-enabled players up to ") + Percent(pvpStunCap) + "% / " + pvpDurationCap.ToString("0.##") + " s." : LNE_Localization.English("does not stun players.")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Each defeated boss raises your progression level: more damage, less stamina, and a likelier, longer stun."));
            }

            return StyleLegacyPage(TaurenLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Throw stats come from LNE_JotunBoulderSystem.BuildThrowStats. Only the enabled flag, the
        /// key and the structure damage are read from config here.
        /// </summary>
        private static string BuildJotunText(Player player, bool spanish)
        {
            LNE_JotunBoulderSystem.ThrowStats stats = LNE_JotunBoulderSystem.BuildThrowStats(player);
            int tier = Mathf.Clamp(stats.Tier, 0, 8);
            bool enabled = CfgBool("JotunBoulderEnabled", true);
            string key = CfgShortcut("JotunBoulderKey", "V");
            int stoneCost = stats.StoneCost;
            float staminaCost = stats.StaminaCost;
            float cooldown = stats.Cooldown;
            float direct = stats.DirectDamage;
            float area = stats.AreaDamage;
            float radius = stats.ImpactRadius;
            // Structure damage steps at two thresholds: tier 8 uses the Fader value (default 150),
            // tiers 4 to 7 use the Moder value (default 90), and anything lower uses the base
            // value (default 60).
            float structureDamage = tier >= 8
                ? CfgFloat("JotunBoulderFaderStructureDamage", 150f)
                : tier >= 4
                    ? CfgFloat("JotunBoulderModerStructureDamage", 90f)
                    : CfgFloat("JotunBoulderBaseStructureDamage", 60f);

            StringBuilder text = new StringBuilder(1500);
            if (spanish)
            {
                // At tier 8 the title switches from boulder to monolith, while the page label
                // stays JotunLabel so the stored page is reused.
                text.AppendLine(RichTitle(tier >= 8 ? "MONOLITO JOTUN" : "PEÑASCO PRIMORDIAL"));
                text.AppendLine();
                text.AppendLine("Levanta piedra del suelo y conviértela en un proyectil brutal. El dominio crece con cada Renegado derrotado.");
                text.AppendLine();
                text.AppendLine(RichSection("CONFIGURACIÓN ACTUAL"));
                text.AppendLine("• Estado: " + EnabledText(enabled, true) + ".");
                text.AppendLine("• Tecla: " + RichKey(key) + ".");
                text.AppendLine("• Coste: " + RichValue(stoneCost + " piedra") + " y " + RichValue(staminaCost.ToString("0.#") + " estamina") + ".");
                // A negative cooldown is printed as 0; structure damage gets the same floor
                // further down.
                text.AppendLine("• Recarga: " + RichValue(Mathf.Max(0f, cooldown).ToString("0.#") + " s") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("DOMINIO ACTUAL"));
                text.AppendLine("• Rango: " + RichValue(tier + " / 8") + ".");
                text.AppendLine("• Daño directo / de área: " + RichValue(direct.ToString("0.#")) + " / " + RichValue(area.ToString("0.#")) + ".");
                text.AppendLine("• Radio de impacto: " + RichValue(radius.ToString("0.##") + " m") + ".");
                text.AppendLine("• Daño directo a estructuras: " + RichValue(Mathf.Max(0f, structureDamage).ToString("0.#")) + ".");
                text.AppendLine();
                text.AppendLine("Eikthyr acelera el lanzamiento; El Anciano amplía el impacto; Masa Ósea mejora el control; Moder fortalece el peñasco; Yagluth aumenta el daño; La Reina reduce la estamina; Fader potencia el peñasco; el coste vigente de piedra y estamina se muestra arriba; Deep North desata el monolito.");
            }
            else
            {
                text.AppendLine(RichTitle(tier >= 8 ? LNE_Localization.English("JOTUN MONOLITH") : LNE_Localization.English("PRIMORDIAL BOULDER")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Raise stone from the ground and turn it into a brutal projectile. Its mastery grows with every defeated Forsaken."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT CONFIGURATION")));
                text.AppendLine("• Status: " + EnabledText(enabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Key: ") + RichKey(key) + ".");
                text.AppendLine(LNE_Localization.English("• Cost: ") + RichValue(stoneCost + LNE_Localization.English(" Stone")) + LNE_Localization.English(" and ") + RichValue(staminaCost.ToString("0.#") + LNE_Localization.English(" stamina")) + ".");
                text.AppendLine(LNE_Localization.English("• Cooldown: ") + RichValue(Mathf.Max(0f, cooldown).ToString("0.#") + " s") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT MASTERY")));
                text.AppendLine(LNE_Localization.English("• Rank: ") + RichValue(tier + " / 8") + ".");
                text.AppendLine(LNE_Localization.English("• Direct / area damage: ") + RichValue(direct.ToString("0.#")) + " / " + RichValue(area.ToString("0.#")) + ".");
                text.AppendLine(LNE_Localization.English("• Impact radius: ") + RichValue(radius.ToString("0.##") + " m") + ".");
                text.AppendLine(LNE_Localization.English("• Direct structure damage: ") + RichValue(Mathf.Max(0f, structureDamage).ToString("0.#")) + ".");
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Eikthyr speeds the launch; The Elder expands the impact; Bonemass improves control; Moder strengthens the boulder; Yagluth increases damage; The Queen reduces stamina; Fader empowers the boulder; current Stone and stamina costs are shown above; Deep North unleashes the monolith."));
            }

            return StyleLegacyPage(JotunLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Mixes config-driven scaling with values from LNE_MuspelheimLivingFireSystem. The tier is
        /// clamped to 0–8 before it feeds RewardTier and the Between blends.
        /// </summary>
        private static string BuildMuspelheimText(Player player, bool spanish)
        {
            int tier = Mathf.Clamp(LNE_MuspelheimLivingFireSystem.GetBossTier(player), 0, 8);
            bool enabled = CfgBool("MuspelheimLivingFireEnabled", true);
            bool coalEnabled = CfgBool("MuspelheimCoalBuffEnabled", true);
            bool sparkEnabled = CfgBool("MuspelheimVitalSparkEnabled", true);
            bool furnaceEnabled = CfgBool("MuspelheimLivingFurnaceEnabled", true);
            string immolationKey = CfgShortcut("MuspelheimAutoImmolationKey", "V");
            string coalKey = CfgShortcut("MuspelheimConsumeCoalKey", "H");
            // Cooldown shrinks by a per-boss amount times the reward tier and stops at 0. With the
            // defaults and a reward tier of 4: 60 − 4 × 2.15 = 51.4 s.
            float cooldown = Mathf.Max(0f, CfgFloat("MuspelheimAutoImmolationCooldownBase", 60f) - LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat("MuspelheimAutoImmolationCooldownReductionPerBoss", 2.15f));
            float fireDamage = LNE_MuspelheimLivingFireSystem.GetImmolationFireDamage(player, tier);
            float blunt = LNE_MuspelheimLivingFireSystem.GetImmolationBluntDamage(player, tier);
            // Radius grows per reward tier with a floor of 0.5 m. A reward tier of 7 gives 4 + 7 ×
            // 0.2857 ≈ 6 m.
            float radius = Mathf.Max(0.5f, CfgFloat("MuspelheimAutoImmolationRadiusBase", 4f) + LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat("MuspelheimAutoImmolationRadiusPerBoss", 0.2857f));
            // The self-cost fraction is computed by the fire system for the tier and printed as a
            // rounded whole percentage of maximum health.
            float costFraction = LNE_MuspelheimLivingFireSystem.GetSelfCostFractionForTier(tier);
            int stacks = LNE_MuspelheimLivingFireSystem.GetCoalStacksForCompendium(player);
            int maximumStacks = Mathf.Max(1, CfgInt("MuspelheimCoalMaxStacks", 5));
            // faderBlend is Between over tiers 6 to 8, and Mathf.Lerp clamps it to 0–1. With the
            // defaults the coal bonus therefore moves from 3% to 4% per stack.
            float faderBlend = LNE_DeepNorthProgress.Between(tier, 6, 8);
            float coalBonus = Mathf.Lerp(CfgFloat("MuspelheimCoalFireBonusPerStack", 0.03f), CfgFloat("MuspelheimCoalFaderFireBonusPerStack", 0.04f), faderBlend);
            // Furnace bonus by tier: from 5 upward it blends the Yagluth 20% toward the Fader 25%,
            // tiers 2 to 4 use the Elder 15%, and lower tiers use the base 10%.
            float furnaceBonus = tier >= 5
                ? Mathf.Lerp(CfgFloat("MuspelheimLivingFurnaceYagluthBonus", 0.20f), CfgFloat("MuspelheimLivingFurnaceFaderBonus", 0.25f), faderBlend)
                : tier >= 2 ? CfgFloat("MuspelheimLivingFurnaceElderBonus", 0.15f) : CfgFloat("MuspelheimLivingFurnaceBaseBonus", 0.10f);

            StringBuilder text = new StringBuilder(1900);
            if (spanish)
            {
                text.AppendLine(RichTitle("FUEGO VIVIENTE"));
                text.AppendLine();
                text.AppendLine("La llama de Muspelheim consume cuerpo, carbón y voluntad. Su dominio crece con cada Renegado derrotado personalmente.");
                text.AppendLine();
                text.AppendLine(RichSection("CONFIGURACIÓN ACTUAL"));
                text.AppendLine("• Sistema: " + EnabledText(enabled, true) + ".");
                text.AppendLine("• Autoimolación: " + RichKey(immolationKey) + " — " + RichValue(cooldown.ToString("0.#") + " s") + " de recarga.");
                text.AppendLine("• Coste vital: " + RichWarning(Mathf.RoundToInt(costFraction * 100f).ToString() + "% de vida máxima") + ". Nunca es letal.");
                text.AppendLine("• Daño de fuego / contundente: " + RichValue(fireDamage.ToString("0.#")) + " / " + RichValue(blunt.ToString("0.#")) + ".");
                text.AppendLine("• Radio: " + RichValue(radius.ToString("0.##") + " m") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("COMBUSTIÓN INTERNA"));
                text.AppendLine("• Estado: " + EnabledText(coalEnabled, true) + " — tecla " + RichKey(coalKey) + ".");
                text.AppendLine("• Carbón acumulado: " + RichValue(stacks + " / " + maximumStacks) + ".");
                text.AppendLine("• Bonificación por carga: " + RichPositive(Percent(coalBonus)) + " al daño de fuego.");
                text.AppendLine();
                text.AppendLine(RichSection("PASIVAS"));
                // Vital Spark shows as enabled only when its config is on and at least tier 1 has
                // been reached.
                text.AppendLine("• Chispa Vital (Shift + E): " + EnabledText(sparkEnabled && tier >= 1, true) + "; alimenta fuegos y hornos usando vida.");
                text.AppendLine("• Horno Viviente: " + EnabledText(furnaceEnabled, true) + "; producción cercana " + RichPositive("+" + Percent(furnaceBonus)) + ".");
                text.AppendLine();
                text.AppendLine("Rango actual: " + RichValue(tier + " / 8") + ". Deep North elimina por completo el coste vital de Autoimolación.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("LIVING FIRE")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Muspelheim's flame consumes body, coal and will. Its mastery grows with every personally defeated Forsaken."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT CONFIGURATION")));
                text.AppendLine("• System: " + EnabledText(enabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Auto-Immolation: ") + RichKey(immolationKey) + " — " + RichValue(cooldown.ToString("0.#") + " s") + LNE_Localization.English(" cooldown."));
                text.AppendLine(LNE_Localization.English("• Life cost: ") + RichWarning(Mathf.RoundToInt(costFraction * 100f).ToString() + LNE_Localization.English("% maximum health")) + LNE_Localization.English(". It is never lethal."));
                text.AppendLine(LNE_Localization.English("• Fire / blunt damage: ") + RichValue(fireDamage.ToString("0.#")) + " / " + RichValue(blunt.ToString("0.#")) + ".");
                text.AppendLine("• Radius: " + RichValue(radius.ToString("0.##") + " m") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("INTERNAL COMBUSTION")));
                text.AppendLine("• Status: " + EnabledText(coalEnabled, false) + LNE_Localization.English(" — key ") + RichKey(coalKey) + ".");
                text.AppendLine(LNE_Localization.English("• Coal stacks: ") + RichValue(stacks + " / " + maximumStacks) + ".");
                text.AppendLine(LNE_Localization.English("• Bonus per stack: ") + RichPositive(Percent(coalBonus)) + LNE_Localization.English(" fire damage."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("PASSIVES")));
                text.AppendLine(LNE_Localization.English("• Vital Spark (Shift + E): ") + EnabledText(sparkEnabled && tier >= 1, false) + LNE_Localization.English("; fuels fires and furnaces with health."));
                text.AppendLine(LNE_Localization.English("• Living Furnace: ") + EnabledText(furnaceEnabled, false) + LNE_Localization.English("; nearby production ") + RichPositive("+" + Percent(furnaceBonus)) + ".");
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Current rank: ") + RichValue(tier + " / 8") + LNE_Localization.English(". Deep North completely removes Auto-Immolation's life cost."));
            }

            return StyleLegacyPage(MuspelheimLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Frost, shield reduction, breath cost, thaw, breath damage and range come from
        /// LNE_NiflbornPermafrostSystem. Heart and shield numbers are computed here from config and
        /// the reward tier.
        /// </summary>
        private static string BuildNiflbornText(Player player, bool spanish)
        {
            int tier = Mathf.Clamp(LNE_NiflbornPermafrostSystem.GetBossTierForCompendium(player), 0, 8);
            bool enabled = CfgBool("NiflbornPermafrostEnabled", true);
            string heartKey = CfgShortcut("NiflbornHeartKey", "V");
            string breathKey = CfgShortcut("NiflbornBreathKey", "H");
            // Frost and the heart cost are clamped to the 0–100 scale the page prints them on.
            float frost = Mathf.Clamp(LNE_NiflbornPermafrostSystem.GetFrostForCompendium(player), 0f, 100f);
            float heartCost = Mathf.Clamp(CfgFloat("NiflbornHeartCost", 50f), 0f, 100f);
            float heartCooldown = Mathf.Max(0f, CfgFloat("NiflbornHeartCooldown", 16f));
            float heartDamage = LNE_NiflbornPermafrostSystem.GetHeartDamage(player, tier);
            float heartRadius = Mathf.Max(0.5f, CfgFloat("NiflbornHeartRadius", 4f));
            // Shield duration adds a per-boss amount for each reward tier and stays between 0.1
            // and 600 s, and shield health has a floor of 1. With the defaults and a reward tier
            // of 2: 60 + 30 = 90 s and 120 + 80 = 200.
            float shieldDuration = Mathf.Clamp(CfgFloat("NiflbornShieldDuration", 60f) + LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat("NiflbornShieldDurationPerBoss", 15f), 0.1f, 600f);
            float shieldHealth = Mathf.Max(1f, CfgFloat("NiflbornShieldBaseHealth", 120f) + LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat("NiflbornShieldHealthPerBoss", 40f));
            float reduction = LNE_NiflbornPermafrostSystem.GetShieldDamageReduction(player);
            float breathCost = LNE_NiflbornPermafrostSystem.GetBreathCostPerSecond(player);
            float thaw = LNE_NiflbornPermafrostSystem.GetThawDuration(tier);
            float breathDamage = LNE_NiflbornPermafrostSystem.GetBreathDamagePerPulse(player, tier);
            // The breath pulse interval has a floor of 0.05 s.
            float pulseInterval = Mathf.Max(0.05f, CfgFloat("NiflbornBreathPulseInterval", 0.35f));
            float breathRange = LNE_NiflbornPermafrostSystem.GetBreathRange();

            StringBuilder text = new StringBuilder(1900);
            if (spanish)
            {
                text.AppendLine(RichTitle("NÚCLEO DE NIFLHEIM"));
                text.AppendLine();
                text.AppendLine("La noche y el daño de escarcha alimentan un núcleo glacial. Su poder forma una armadura de cristales y alimenta el Aliento del Invierno.");
                text.AppendLine();
                text.AppendLine(RichSection("ESTADO ACTUAL"));
                text.AppendLine("• Sistema: " + EnabledText(enabled, true) + ".");
                text.AppendLine("• Escarcha: " + RichValue(frost.ToString("0.#") + " / 100") + ".");
                text.AppendLine("• Rango: " + RichValue(tier + " / 8") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("CORAZÓN DE NIFLHEIM"));
                text.AppendLine("• Tecla / coste / recarga: " + RichKey(heartKey) + " / " + RichValue(heartCost.ToString("0.#")) + " / " + RichValue(heartCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine("• Daño / radio: " + RichValue(heartDamage.ToString("0.#")) + " de escarcha / " + RichValue(heartRadius.ToString("0.##") + " m") + ".");
                text.AppendLine("• Armadura de Hielo: absorbe completamente " + RichPositive(shieldHealth.ToString("0.#")) + " de daño durante " + RichValue(shieldDuration.ToString("0.#") + " s") + ". Su hielo reduce en " + RichPositive(Percent(reduction)) + " el desgaste de la reserva.");
                text.AppendLine();
                text.AppendLine(RichSection("ALIENTO DEL INVIERNO"));
                text.AppendLine("• Se desbloquea con El Anciano y se canaliza manteniendo " + RichKey(breathKey) + ".");
                text.AppendLine("• Coste: " + RichValue(breathCost.ToString("0.#") + " escarcha/s") + "; cada " + RichValue(pulseInterval.ToString("0.##") + " s") + " inflige " + RichValue(breathDamage.ToString("0.#")) + " de escarcha hasta " + RichValue(breathRange.ToString("0.##") + " m") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("DESHIELO Y PROGRESIÓN"));
                // The +15% damage taken during Thaw is fixed text; only the thaw duration comes
                // from the system.
                text.AppendLine("• Deshielo actual: " + RichWarning(thaw.ToString("0.#") + " s") + "; recibes " + RichWarning("+15% de daño") + " y no generas Escarcha.");
                text.AppendLine("Cada jefe prolonga y fortalece el escudo; Eikthyr acelera la generación nocturna; Masa Ósea mejora la eficiencia de su reserva; Moder potencia el daño; La Reina abarata el aliento; Fader y Deep North acortan el Deshielo.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("NIFLHEIM CORE")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Night and frost damage feed a glacial core. Its power forms crystal armor and fuels Breath of Winter."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT STATE")));
                text.AppendLine("• System: " + EnabledText(enabled, false) + ".");
                text.AppendLine("• Frost: " + RichValue(frost.ToString("0.#") + " / 100") + ".");
                text.AppendLine(LNE_Localization.English("• Rank: ") + RichValue(tier + " / 8") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("HEART OF NIFLHEIM")));
                text.AppendLine(LNE_Localization.English("• Key / cost / cooldown: ") + RichKey(heartKey) + " / " + RichValue(heartCost.ToString("0.#")) + " / " + RichValue(heartCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• Damage / radius: ") + RichValue(heartDamage.ToString("0.#")) + LNE_Localization.English(" frost / ") + RichValue(heartRadius.ToString("0.##") + " m") + ".");
                text.AppendLine(LNE_Localization.English("• Ice Armor: fully absorbs ") + RichPositive(shieldHealth.ToString("0.#")) + LNE_Localization.English(" damage for ") + RichValue(shieldDuration.ToString("0.#") + " s") + LNE_Localization.English(". Its ice reduces reserve drain by ") + RichPositive(Percent(reduction)) + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("BREATH OF WINTER")));
                text.AppendLine(LNE_Localization.English("• Unlocked by The Elder and channeled by holding ") + RichKey(breathKey) + ".");
                text.AppendLine(LNE_Localization.English("• Cost: ") + RichValue(breathCost.ToString("0.#") + LNE_Localization.English(" frost/s")) + LNE_Localization.English("; every ") + RichValue(pulseInterval.ToString("0.##") + " s") + LNE_Localization.English(" it deals ") + RichValue(breathDamage.ToString("0.#")) + LNE_Localization.English(" frost up to ") + RichValue(breathRange.ToString("0.##") + " m") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("THAW AND PROGRESSION")));
                text.AppendLine(LNE_Localization.English("• Current Thaw: ") + RichWarning(thaw.ToString("0.#") + " s") + LNE_Localization.English("; you take ") + RichWarning(LNE_Localization.English("+15% damage")) + LNE_Localization.English(" and cannot generate Frost."));
                text.AppendLine(LNE_Localization.English("Every boss extends and strengthens the shield; Eikthyr improves night generation; Bonemass improves reserve efficiency; Moder empowers damage; The Queen lowers breath cost; Fader and Deep North shorten Thaw."));
            }

            return StyleLegacyPage(NiflbornLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Reads the fel energy stored in custom data directly and derives heal and eruption
        /// numbers from config. Scaling uses the reward tier for the heal and a separate blend for
        /// the eruption.
        /// </summary>
        private static string BuildOrcovilText(Player player, bool spanish)
        {
            int tier = Mathf.Clamp(GetBossTier(player, "Orcovil"), 0, 8);
            // scalingTier goes from 0 to 5 as Between maps tiers 2 to 8, so the eruption only
            // starts scaling after the Elder. At full blend the defaults give 60 − 5 × 4 = 40 s
            // cooldown and 6.5 + 5 × 0.5 = 9 m range.
            float scalingTier = 5f * LNE_DeepNorthProgress.Between(tier, 2, 8);
            bool enabled = CfgBool("OrcovilFelEnabled", true);
            bool eruptionUnlocked = tier >= 2;
            string healKey = CfgShortcut("OrcovilFelHealKey", "V");
            string eruptionKey = CfgShortcut("OrcovilFelEruptionKey", "H");
            // Maximum energy never drops below 10, which also bounds the clamp applied to the
            // current value.
            float maximumEnergy = Mathf.Max(10f, CfgFloat("OrcovilFelMaximumEnergy", 100f));
            float currentEnergy = 0f;
            // The key is parsed with invariant culture. A missing key or unparsable text leaves 0,
            // and the value is then clamped to 0–maximum.
            if (player?.m_customData != null && player.m_customData.TryGetValue("LNE_Orcovil_FelEnergy", out string rawEnergy))
            {
                float.TryParse(rawEnergy, NumberStyles.Float, CultureInfo.InvariantCulture, out currentEnergy);
            }
            currentEnergy = Mathf.Clamp(currentEnergy, 0f, maximumEnergy);

            float absorbCost = Mathf.Max(0f, CfgFloat("OrcovilFelHealCost", 50f));
            // The heal fraction grows per reward tier and is clamped to 0–1. The heal cap and
            // absorb cooldown also scale with the reward tier, and the cooldown stops at 0.
            float healFraction = Mathf.Clamp01(CfgFloat("OrcovilFelHealMissingHealthBase", 0.20f)
                + LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat("OrcovilFelHealMissingHealthPerBoss", 0.02f));
            float healCap = Mathf.Max(0f, CfgFloat("OrcovilFelHealCapBase", 50f)
                + LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat("OrcovilFelHealCapPerBoss", 8.5f));
            float absorbCooldown = Mathf.Max(0f, CfgFloat("OrcovilFelHealCooldownBase", 35f)
                - LNE_DeepNorthProgress.RewardTier(tier) * CfgFloat("OrcovilFelHealCooldownReductionPerBoss", 1.4f));
            float eruptionCost = Mathf.Max(0f, CfgFloat("OrcovilFelEruptionCost", 100f));
            float eruptionCooldown = Mathf.Max(0f, CfgFloat("OrcovilFelEruptionCooldownBase", 60f)
                - scalingTier * CfgFloat("OrcovilFelEruptionCooldownReductionPerBoss", 4f));
            // Fire, spirit and burn damage come from LNE_OrcovilFelEnergySystem through out
            // parameters, so the page matches the system's own calculation.
            LNE_OrcovilFelEnergySystem.GetEruptionDamageForDisplay(
                player,
                out float fire,
                out float spirit,
                out float burn);
            float eruptionRange = Mathf.Max(0.5f, CfgFloat("OrcovilFelEruptionRangeBase", 6.50f)
                + scalingTier * CfgFloat("OrcovilFelEruptionRangePerBoss", 0.50f));
            float overloadBonus = Mathf.Max(0f, CfgFloat("OrcovilFelOverloadDamageBonus", 0.05f));
            // From tier 6 the Queen grace period replaces the base one; both have a floor of 0.
            float overloadGrace = Mathf.Max(
                0f,
                tier >= 6 ? CfgFloat("OrcovilFelOverloadQueenGrace", 20f) : CfgFloat("OrcovilFelOverloadGrace", 15f));
            float overloadDrain = Mathf.Max(0f, CfgFloat("OrcovilFelOverloadLifeDrain", 1f));
            // The life drain interval has a floor of 0.1 s.
            float overloadInterval = Mathf.Max(0.1f, CfgFloat("OrcovilFelOverloadLifeDrainInterval", 2f));

            StringBuilder text = new StringBuilder(1900);
            if (spanish)
            {
                text.AppendLine(RichTitle("CORRUPCIÓN VIL"));
                text.AppendLine();
                text.AppendLine("Las muertes y los efectos de robo de vida acumulan energía vil. Puede consumirla para sobrevivir o descargarla como una erupción incendiaria.");
                text.AppendLine();
                text.AppendLine(RichSection("CONFIGURACIÓN ACTUAL"));
                text.AppendLine("• Estado: " + EnabledText(enabled, true) + ".");
                text.AppendLine("• Energía: " + RichValue(currentEnergy.ToString("0.#") + " / " + maximumEnergy.ToString("0.#")) + ".");
                text.AppendLine("• Rango: " + RichValue(tier + " / 8") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("ABSORCIÓN DE CORRUPCIÓN"));
                text.AppendLine("• Tecla / coste: " + RichKey(healKey) + " / " + RichValue(absorbCost.ToString("0.#") + " energía") + ".");
                // The heal fraction is printed as a percentage with one decimal, next to the flat
                // cap it cannot exceed.
                text.AppendLine("• Cura: " + RichValue((healFraction * 100f).ToString("0.#") + "% de la vida faltante") + ", máximo " + RichValue(healCap.ToString("0.#")) + ".");
                text.AppendLine("• Recarga: " + RichValue(absorbCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("ERUPCIÓN VIL"));
                // The eruption shows as unlocked from tier 2, matching eruptionUnlocked.
                text.AppendLine("• Estado: " + (eruptionUnlocked ? RichPositive("desbloqueada") : RichWarning("se desbloquea con El Anciano")) + ".");
                text.AppendLine("• Tecla / coste / recarga: " + RichKey(eruptionKey) + " / " + RichValue(eruptionCost.ToString("0.#")) + " / " + RichValue(eruptionCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine("• Daño: " + RichValue(fire.ToString("0.#") + " fuego") + " + " + RichValue(spirit.ToString("0.#") + " espíritu") + " + " + RichValue(burn.ToString("0.#") + " quemadura") + ".");
                text.AppendLine("• Radio circular: " + RichValue(eruptionRange.ToString("0.##") + " m") + ". Afecta criaturas en 360° y jugadores con PvP mutuo.");
                text.AppendLine();
                text.AppendLine(RichSection("SOBRECARGA"));
                text.AppendLine("A energía máxima otorga " + RichPositive("+" + (overloadBonus * 100f).ToString("0.#") + "% de daño")
                    + ". Tras " + RichValue(overloadGrace.ToString("0.#") + " s") + " drena "
                    + RichWarning(overloadDrain.ToString("0.#") + " vida cada " + overloadInterval.ToString("0.#") + " s") + " y colapsa antes de matar al portador.");
                text.AppendLine();
                text.AppendLine("Cada Renegado derrotado fortalece la curación; desde El Anciano también aumenta el daño, la quemadura, el alcance y reduce la recarga de la erupción.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("FEL CORRUPTION")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Kills and life-steal effects accumulate fel energy. It can be consumed to survive or discharged as a burning eruption."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT CONFIGURATION")));
                text.AppendLine("• Status: " + EnabledText(enabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Energy: ") + RichValue(currentEnergy.ToString("0.#") + " / " + maximumEnergy.ToString("0.#")) + ".");
                text.AppendLine(LNE_Localization.English("• Rank: ") + RichValue(tier + " / 8") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CORRUPTION ABSORPTION")));
                text.AppendLine(LNE_Localization.English("• Key / cost: ") + RichKey(healKey) + " / " + RichValue(absorbCost.ToString("0.#") + LNE_Localization.English(" energy")) + ".");
                text.AppendLine(LNE_Localization.English("• Healing: ") + RichValue((healFraction * 100f).ToString("0.#") + LNE_Localization.English("% of missing health"))
                    + LNE_Localization.English(", capped at ") + RichValue(healCap.ToString("0.#")) + ".");
                text.AppendLine(LNE_Localization.English("• Cooldown: ") + RichValue(absorbCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("FEL ERUPTION")));
                text.AppendLine("• Status: " + (eruptionUnlocked ? RichPositive(LNE_Localization.English("unlocked")) : RichWarning(LNE_Localization.English("unlocks after The Elder"))) + ".");
                text.AppendLine(LNE_Localization.English("• Key / cost / cooldown: ") + RichKey(eruptionKey) + " / " + RichValue(eruptionCost.ToString("0.#")) + " / " + RichValue(eruptionCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• Damage: ") + RichValue(fire.ToString("0.#") + LNE_Localization.English(" fire")) + " + " + RichValue(spirit.ToString("0.#") + LNE_Localization.English(" spirit")) + " + " + RichValue(burn.ToString("0.#") + LNE_Localization.English(" burn")) + ".");
                text.AppendLine(LNE_Localization.English("• Circular radius: ") + RichValue(eruptionRange.ToString("0.##") + " m") + LNE_Localization.English(". Affects creatures in 360° and mutually PvP-enabled players."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("OVERLOAD")));
                text.AppendLine(LNE_Localization.English("At maximum energy it grants ") + RichPositive("+" + (overloadBonus * 100f).ToString("0.#") + LNE_Localization.English("% damage"))
                    + LNE_Localization.English(". After ") + RichValue(overloadGrace.ToString("0.#") + " s") + LNE_Localization.English(" it drains ")
                    + RichWarning(overloadDrain.ToString("0.#") + LNE_Localization.English(" health every ") + overloadInterval.ToString("0.#") + " s")
                    + LNE_Localization.English(" and collapses before killing its bearer."));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Every defeated Forsaken strengthens the heal; from The Elder onward it also increases eruption damage, burn and reach while reducing its cooldown."));
            }

            return StyleLegacyPage(OrcovilLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Fury and tier come from LNE_OrcFurySystem. The costs and damage tiers are config values
        /// adjusted by the Queen and Fader thresholds.
        /// </summary>
        private static string BuildOrcFuryText(Player player, bool spanish)
        {
            int tier = Mathf.Clamp(LNE_OrcFurySystem.GetBossTierForCompendium(player), 0, 8);
            float maximum = Mathf.Max(1f, CfgFloat("OrcFuryMaximum", 100f));
            // The maximum has a floor of 1, and current fury is clamped into 0–maximum.
            float current = Mathf.Clamp(LNE_OrcFurySystem.GetFuryForCompendium(player), 0f, maximum);
            float demolisherCost = Mathf.Max(0f, CfgFloat("OrcFuryDemolisherCost", 30f));
            // From tier 6 the Demolisher cost is multiplied by one minus the Queen reduction,
            // clamped to 0–1; with the defaults 30 × 0.8 = 24.
            if (tier >= 6) demolisherCost *= Mathf.Clamp01(1f - CfgFloat("OrcFuryQueenCostReduction", 0.20f));
            // The Ferocity cooldown for the tier comes from the fury system rather than config.
            float ferocityCooldown = LNE_OrcFurySystem.GetFerocityCooldownForTier(tier);
            string warKey = CfgShortcut("OrcFuryWarKey", "V");
            string demolisherKey = CfgShortcut("OrcFuryDemolisherKey", "H");
            float warMinimum = Mathf.Max(0f, CfgFloat("OrcFuryWarMinimumFury", 25f));
            float warBase = CfgFloat("OrcFuryWarDamageBase", 0.08f);
            float warFrenzy = CfgFloat("OrcFuryWarDamageFrenzy", 0.12f);
            float warMajor = CfgFloat("OrcFuryWarDamageMajor", 0.17f);
            // Only the WAAAGH rank blends, from 20% toward 22% as Between moves from tier 6 to 8.
            // The other three ranks are flat config values.
            float warWaagh = Mathf.Lerp(CfgFloat("OrcFuryWarDamageWaaagh", 0.20f), CfgFloat("OrcFuryWarDamageFader", 0.22f), LNE_DeepNorthProgress.Between(tier, 6, 8));

            StringBuilder text = new StringBuilder(1500);
            if (spanish)
            {
                text.AppendLine(RichTitle("FURIA DE GUERRA ORCA"));
                text.AppendLine();
                text.AppendLine("La furia crece al combatir, recibir golpes, bloquear y abatir enemigos. El mismo dominio pertenece a los linajes orcos; su nombre visual depende de la raza elegida, no su progreso.");
                text.AppendLine();
                text.AppendLine(RichSection("ESTADO ACTUAL"));
                text.AppendLine("• Furia: " + RichValue(current.ToString("0.#") + " / " + maximum.ToString("0.#")) + ".");
                text.AppendLine("• Rango personal: " + RichValue(tier + " / 8") + ".");
                text.AppendLine("• Generación: golpes melee " + RichPositive("+" + CfgFloat("OrcFuryPerMeleeHit", 4f).ToString("0.#")) + ", bloqueo " + RichPositive("+" + CfgFloat("OrcFuryPerBlock", 3f).ToString("0.#")) + ", parry " + RichPositive("+" + CfgFloat("OrcFuryPerParry", 7f).ToString("0.#")) + ".");
                text.AppendLine("• Tras Eikthyr: generación total x" + RichPositive(CfgFloat("OrcFuryEikthyrGenerationMultiplier", 1.2f).ToString("0.##")) + ".");
                text.AppendLine();
                text.AppendLine(RichSection("HABILIDADES"));
                text.AppendLine("• " + RichKey(warKey) + " — Furia de Guerra: requiere " + RichValue(warMinimum.ToString("0.#")) + "; consume toda la Furia y escala por cantidad acumulada.");
                text.AppendLine("• Daño físico por rango: " + RichPositive(Percent(warBase)) + " / " + RichPositive(Percent(warFrenzy))
                    + " / " + RichPositive(Percent(warMajor)) + "; WAAAGH " + RichPositive(Percent(warWaagh)) + ".");
                text.AppendLine("• " + RichKey(demolisherKey) + " — Golpe Demoledor: prepara el siguiente ataque físico, con daño, stagger y knockback aumentados.");
                text.AppendLine();
                text.AppendLine(RichSection("PASIVAS Y PROGRESIÓN"));
                text.AppendLine("• Golpe Demoledor: coste " + RichValue(demolisherCost.ToString("0.#") + " Furia") + ".");
                text.AppendLine("• Ferocidad Orca: sobrevive una vez a un golpe mortal; recarga " + RichValue(ferocityCooldown.ToString("0.#") + " s") + ".");
                // The Yagluth fatigue reduction is read from config inline and printed as a whole
                // percentage.
                text.AppendLine("• El Anciano mejora el stagger del Golpe Demoledor; Masa Ósea desbloquea la onda física; su radio y daño crecen por jefe hasta Deep North. Moder prolonga WAAAGH, Yagluth acorta el agotamiento " + Percent(CfgFloat("OrcFuryYagluthFatigueReduction", 0.35f)) + "% y La Reina abarata el Golpe Demoledor.");
                text.AppendLine();
                text.AppendLine("Tras gastar Furia, el Orco entra en Agotamiento: queda más lento y vulnerable durante unos segundos. No existe buff automático para aliados.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("ORC WAR FURY")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Fury grows through melee combat, incoming hits, blocks and kills. Green Orc, Traditional Orc and Uruk-hai share this mastery and progression; no variant page is created."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT STATE")));
                text.AppendLine(LNE_Localization.English("• Fury: ") + RichValue(current.ToString("0.#") + " / " + maximum.ToString("0.#")) + ".");
                text.AppendLine(LNE_Localization.English("• Personal rank: ") + RichValue(tier + " / 8") + ".");
                text.AppendLine(LNE_Localization.English("• After Eikthyr: total Fury generation x") + RichPositive(CfgFloat("OrcFuryEikthyrGenerationMultiplier", 1.2f).ToString("0.##")) + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("ABILITIES")));
                text.AppendLine("• " + RichKey(warKey) + LNE_Localization.English(" — War Fury: requires ") + RichValue(warMinimum.ToString("0.#")) + LNE_Localization.English("; consumes all Fury and scales with the stored amount."));
                text.AppendLine(LNE_Localization.English("• Physical damage by rank: ") + RichPositive(Percent(warBase)) + " / " + RichPositive(Percent(warFrenzy)) + " / " + RichPositive(Percent(warMajor)) + LNE_Localization.English("; WAAAGH ") + RichPositive(Percent(warWaagh)) + ".");
                text.AppendLine("• " + RichKey(demolisherKey) + LNE_Localization.English(" — Demolisher Strike: primes the next physical attack with increased damage, stagger and knockback."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("PASSIVES AND PROGRESSION")));
                text.AppendLine(LNE_Localization.English("• Demolisher Strike: costs ") + RichValue(demolisherCost.ToString("0.#") + LNE_Localization.English(" Fury")) + ".");
                text.AppendLine(LNE_Localization.English("• Orc Ferocity: survives one lethal hit; cooldown ") + RichValue(ferocityCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• Elder improves Demolisher stagger; Bonemass unlocks the physical wave; its radius and damage grow per boss up to Deep North. Moder extends WAAAGH, Yagluth shortens fatigue by ") + Percent(CfgFloat("OrcFuryYagluthFatigueReduction", 0.35f)) + LNE_Localization.English("% and The Queen lowers Demolisher cost."));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("After spending Fury, the Orc enters Fatigue: slower and more vulnerable for a few seconds. There is no automatic ally buff."));
            }

            return StyleLegacyPage(OrcFuryLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Poison damage for each toxin level comes from LNE_DrowPoisonSystem for this player. The
        /// tier decides which toxin is current and which sections unlock.
        /// </summary>
        private static string BuildDrowText(Player player, bool spanish)
        {
            int tier = GetDrowBossTier(player);
            bool enabled = CfgBool("DrowPoisonEnabled", true);
            string key = CfgShortcut("DrowPoisonKey", "V");
            float lifetime = Mathf.Max(1f, CfgFloat("DrowCoatingLifetime", 45f));
            float cooldown = LNE_DrowPoisonSystem.GetCoatingCooldown(tier);
            // Indexes 0 to 3 request the weak, standard, concentrated and matriarch toxin damage,
            // scaled for this player.
            float weakDamage = LNE_DrowPoisonSystem.GetScaledPoisonDamageForDisplay(player, 0);
            float drowDamage = LNE_DrowPoisonSystem.GetScaledPoisonDamageForDisplay(player, 1);
            float concentratedDamage = LNE_DrowPoisonSystem.GetScaledPoisonDamageForDisplay(player, 2);
            float matriarchDamage = LNE_DrowPoisonSystem.GetScaledPoisonDamageForDisplay(player, 3);
            // Best unlocked toxin by tier: 8 gives Matriarch, 3 to 7 Concentrated, 2 standard
            // Drow, 0 and 1 Weak. The name chosen below follows the same thresholds.
            float baseDamage = tier >= 8 ? matriarchDamage : tier >= 3 ? concentratedDamage : tier >= 2 ? drowDamage : weakDamage;
            string currentName = tier >= 8
                ? (spanish ? "Veneno de la Matriarca" : LNE_Localization.English("Matriarch's Poison"))
                : tier >= 3
                    ? (spanish ? "Veneno Drow Concentrado" : LNE_Localization.English("Concentrated Drow Poison"))
                    : tier >= 2
                        ? (spanish ? "Veneno Drow" : LNE_Localization.English("Drow Poison"))
                        : (spanish ? "Veneno Drow Débil" : LNE_Localization.English("Weak Drow Poison"));
            // The knife bonus blends from 20% toward 25% between tiers 6 and 8.
            float knifeBonus = Mathf.Lerp(
                CfgFloat("DrowKnifePoisonBonus", 0.20f),
                CfgFloat("DrowFaderKnifePoisonBonus", 0.25f),
                LNE_DeepNorthProgress.Between(tier, 6, 8));
            // Worked example: a base of 20 with a 20% knife bonus gives 24, and a 20% precise
            // bonus on top gives 28.8.
            float knifeDamage = baseDamage * (1f + knifeBonus);
            float preservationChance = Mathf.Clamp01(CfgFloat("DrowVialPreservationChance", 0.20f));
            float preciseBonus = Mathf.Max(0f, CfgFloat("DrowPrecisePoisonBonus", 0.20f));
            float precisePenetration = Mathf.Clamp01(CfgFloat("DrowPreciseArmorPenetration", 0.20f));
            float faderPenetration = Mathf.Clamp01(CfgFloat("DrowFaderArmorPenetration", 0.25f));
            float faderKnifePenetration = Mathf.Clamp01(CfgFloat("DrowFaderKnifeArmorPenetration", 0.30f));
            float preciseDamage = knifeDamage * (1f + preciseBonus);
            // Unlock gates for the progression list: bows at tier 4, dose preservation at 5,
            // Precise Strike at 6 and the master stage at 8.
            bool bowsUnlocked = tier >= 4;
            bool vialUnlocked = tier >= 5;
            bool preciseUnlocked = tier >= 6;
            bool masterUnlocked = tier >= 8;

            StringBuilder text = new StringBuilder(2100);
            if (spanish)
            {
                text.AppendLine(RichTitle("MAESTRO DE VENENOS"));
                text.AppendLine();
                text.AppendLine("Los Drow preparan toxinas para impregnar un arma concreta. La dosis se conserva en esa arma y se libera únicamente en el siguiente golpe válido contra un enemigo.");
                text.AppendLine();
                text.AppendLine(RichSection("CONFIGURACIÓN ACTUAL"));
                text.AppendLine("• Estado: " + EnabledText(enabled, true) + ".");
                text.AppendLine("• Tecla para impregnar: " + RichKey(key) + ".");
                text.AppendLine("• Duración del recubrimiento: " + RichValue(lifetime.ToString("0.#") + " s") + ".");
                text.AppendLine("• Recarga actual: " + RichValue(cooldown.ToString("0.#") + " s") + ".");
                text.AppendLine("• Rango de dominio: " + RichValue(tier + " / 8") + " — " + RichValue(BossName(tier, true)) + ".");
                text.AppendLine();
                text.AppendLine(RichSection("VENENO ACTUAL"));
                text.AppendLine("• Mejor toxina desbloqueada: " + RichPositive(currentName) + ".");
                text.AppendLine("• Daño Poison base: " + RichValue(baseDamage.ToString("0.#")) + ".");
                text.AppendLine("• Con cuchillo: " + RichPositive("+" + Percent(knifeBonus) + "%") + " → " + RichValue(knifeDamage.ToString("0.#") + " Poison") + ".");
                // Precise Strike lines appear only from tier 6, and the knife penetration figure
                // is added only from tier 7.
                if (preciseUnlocked)
                {
                    text.AppendLine("• Golpe Preciso desde sigilo: " + RichPositive("+" + Percent(preciseBonus) + "% Poison") + ".");
                    text.AppendLine("• Penetración de armadura: " + RichValue(Percent(Mathf.Lerp(precisePenetration, faderPenetration, LNE_DeepNorthProgress.Between(tier, 6, 8))) + "%")
                        + (tier >= 7 ? " / " + RichValue(Percent(Mathf.Lerp(precisePenetration, faderKnifePenetration, LNE_DeepNorthProgress.Between(tier, 6, 8))) + "% con cuchillo") : "") + ".");
                    text.AppendLine("• Cuchillo + Golpe Preciso: " + RichValue(preciseDamage.ToString("0.#") + " Poison") + ".");
                }
                text.AppendLine();
                text.AppendLine(RichSection("REGLAS DEL RECUBRIMIENTO"));
                text.AppendLine("• " + RichKey(key) + " consume una dosis y prepara únicamente el arma equipada.");
                text.AppendLine("• Solo puede mantenerse " + RichValue("una") + " arma impregnada a la vez.");
                text.AppendLine("• Fallar, golpear el aire, estructuras o aliados no consume la dosis preparada.");
                text.AppendLine("• El veneno mantiene el tipo de daño " + RichValue("Poison") + " de Valheim: resistencias e inmunidades siguen funcionando.");
                text.AppendLine();
                text.AppendLine(RichSection("RECETAS"));
                // Recipe unlock labels use the same tier thresholds as the toxin selection, and
                // each line prints that toxin's scaled damage.
                text.AppendLine("• Débil — " + RichPositive("disponible desde el inicio") + ": Workbench Nv.1, 2 Neck Tail + 1 Dandelion — " + RichValue(weakDamage.ToString("0.#") + " Poison") + ".");
                text.AppendLine("• Drow — " + (tier >= 2 ? RichPositive("desbloqueado") : RichWarning("El Anciano")) + ": Caldero Nv.2, 1 Neck Tail + 1 Ooze — " + RichValue(drowDamage.ToString("0.#") + " Poison") + ".");
                text.AppendLine("• Concentrado — " + (tier >= 3 ? RichPositive("desbloqueado") : RichWarning("Masa Ósea")) + ": Caldero Nv.3, 2 Ooze + 1 Guck — " + RichValue(concentratedDamage.ToString("0.#") + " Poison") + ".");
                text.AppendLine("• Matriarca — " + (masterUnlocked ? RichPositive("desbloqueado") : RichWarning("Deep North")) + ": Caldero Nv.5, 1 Bilebag + 2 Guck + 2 Ooze — " + RichValue(matriarchDamage.ToString("0.#") + " Poison") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("PROGRESIÓN"));
                text.AppendLine("• Inicio — veneno débil, armas melee y " + RichValue(CfgFloat("DrowBaseCooldown", 15f).ToString("0.#") + " s") + " de recarga.");
                text.AppendLine("• Eikthyr — recarga mejora a " + RichPositive(CfgFloat("DrowImprovedCooldown", 13f).ToString("0.#") + " s") + ".");
                text.AppendLine("• El Anciano — desbloquea " + RichPositive("Veneno Drow") + ".");
                text.AppendLine("• Masa Ósea — desbloquea " + RichPositive("Veneno Drow Concentrado") + ".");
                text.AppendLine("• Moder — " + (bowsUnlocked ? RichPositive("arcos desbloqueados") : RichWarning("permite impregnar arcos")) + ".");
                text.AppendLine("• Yagluth — " + (vialUnlocked ? RichPositive(Percent(preservationChance) + "% de conservar la dosis") : RichWarning("desbloquea conservación de dosis")) + ".");
                text.AppendLine("• La Reina — " + (preciseUnlocked ? RichPositive("Golpe Preciso desbloqueado") : RichWarning("desbloquea Golpe Preciso"))
                    + ": sigilo, +" + Percent(preciseBonus) + "% Poison y " + Percent(precisePenetration) + "% de penetración.");
                text.AppendLine("• Fader — mejora intermedia del veneno de cuchillo y la penetración de Golpe Preciso.");
                text.AppendLine("• Deep North — " + (masterUnlocked ? RichPositive("Maestro de Venenos") : RichWarning("Maestro de Venenos"))
                    + ": Veneno de la Matriarca, " + CfgFloat("DrowMasterCooldown", 10f).ToString("0.#")
                    + " s de recarga, +" + Percent(CfgFloat("DrowFaderKnifePoisonBonus", 0.25f)) + "% Poison con cuchillo y hasta " + Percent(faderKnifePenetration) + "% de penetración.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("MASTER OF POISONS")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Drow prepare toxins to coat one specific weapon. ")
                    + LNE_Localization.English("The dose remains on that weapon and is released only by the next valid hit against an enemy."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT CONFIGURATION")));
                text.AppendLine("• Status: " + EnabledText(enabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Coat key: ") + RichKey(key) + ".");
                text.AppendLine(LNE_Localization.English("• Coating duration: ") + RichValue(lifetime.ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• Current cooldown: ") + RichValue(cooldown.ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• Mastery rank: ") + RichValue(tier + " / 8") + " — " + RichValue(BossName(tier, false)) + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT POISON")));
                text.AppendLine(LNE_Localization.English("• Strongest unlocked toxin: ") + RichPositive(currentName) + ".");
                text.AppendLine(LNE_Localization.English("• Base Poison damage: ") + RichValue(baseDamage.ToString("0.#")) + ".");
                text.AppendLine(LNE_Localization.English("• With a knife: ") + RichPositive("+" + Percent(knifeBonus) + "%")
                    + " → " + RichValue(knifeDamage.ToString("0.#") + LNE_Localization.English(" Poison")) + ".");
                if (preciseUnlocked)
                {
                    text.AppendLine(LNE_Localization.English("• Precise Strike from stealth: ") + RichPositive("+" + Percent(preciseBonus) + LNE_Localization.English("% Poison")) + ".");
                    text.AppendLine(LNE_Localization.English("• Armor penetration: ") + RichValue(Percent(Mathf.Lerp(precisePenetration, faderPenetration, LNE_DeepNorthProgress.Between(tier, 6, 8))) + "%")
                        + (tier >= 7 ? " / " + RichValue(Percent(Mathf.Lerp(precisePenetration, faderKnifePenetration, LNE_DeepNorthProgress.Between(tier, 6, 8))) + LNE_Localization.English("% with a knife")) : "") + ".");
                    text.AppendLine(LNE_Localization.English("• Knife + Precise Strike: ") + RichValue(preciseDamage.ToString("0.#") + LNE_Localization.English(" Poison")) + ".");
                }
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("COATING RULES")));
                text.AppendLine("• " + RichKey(key) + LNE_Localization.English(" consumes one dose and prepares only the equipped weapon."));
                text.AppendLine(LNE_Localization.English("• Only ") + RichValue(LNE_Localization.English("one")) + LNE_Localization.English(" poisoned weapon can be maintained at a time."));
                text.AppendLine(LNE_Localization.English("• Missing, hitting air, structures or allies does not consume the prepared dose."));
                text.AppendLine(LNE_Localization.English("• The toxin remains real Valheim ") + RichValue(LNE_Localization.English("Poison")) + LNE_Localization.English(" damage: resistances and immunities still apply."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("RECIPES")));
                text.AppendLine(LNE_Localization.English("• Weak — ") + RichPositive(LNE_Localization.English("available from the start")) + LNE_Localization.English(": Workbench Lv.1, 2 Neck Tail + 1 Dandelion — ") + RichValue(weakDamage.ToString("0.#") + LNE_Localization.English(" Poison")) + ".");
                text.AppendLine("• Drow — " + (tier >= 2 ? RichPositive(LNE_Localization.English("unlocked")) : RichWarning(LNE_Localization.English("The Elder"))) + LNE_Localization.English(": Cauldron Lv.2, 1 Neck Tail + 1 Ooze — ") + RichValue(drowDamage.ToString("0.#") + LNE_Localization.English(" Poison")) + ".");
                text.AppendLine(LNE_Localization.English("• Concentrated — ") + (tier >= 3 ? RichPositive(LNE_Localization.English("unlocked")) : RichWarning(LNE_Localization.English("Bonemass"))) + LNE_Localization.English(": Cauldron Lv.3, 2 Ooze + 1 Guck — ") + RichValue(concentratedDamage.ToString("0.#") + LNE_Localization.English(" Poison")) + ".");
                text.AppendLine(LNE_Localization.English("• Matriarch — ") + (masterUnlocked ? RichPositive(LNE_Localization.English("unlocked")) : RichWarning("Deep North")) + LNE_Localization.English(": Cauldron Lv.5, 1 Bilebag + 2 Guck + 2 Ooze — ") + RichValue(matriarchDamage.ToString("0.#") + LNE_Localization.English(" Poison")) + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("PROGRESSION")));
                text.AppendLine(LNE_Localization.English("• Start — Weak Drow Poison, melee weapons and ") + RichValue(CfgFloat("DrowBaseCooldown", 15f).ToString("0.#") + " s")
                    + LNE_Localization.English(" cooldown."));
                text.AppendLine(LNE_Localization.English("• Eikthyr — cooldown improves to ") + RichPositive(CfgFloat("DrowImprovedCooldown", 13f).ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• The Elder — unlocks ") + RichPositive(LNE_Localization.English("Drow Poison")) + ".");
                text.AppendLine(LNE_Localization.English("• Bonemass — unlocks ") + RichPositive(LNE_Localization.English("Concentrated Drow Poison")) + ".");
                text.AppendLine("• Moder — " + (bowsUnlocked ? RichPositive(LNE_Localization.English("bows unlocked")) : RichWarning(LNE_Localization.English("allows bow coating"))) + ".");
                text.AppendLine("• Yagluth — " + (vialUnlocked ? RichPositive(Percent(preservationChance) + LNE_Localization.English("% chance to preserve the dose"))
                    : RichWarning(LNE_Localization.English("unlocks dose preservation"))) + ".");
                text.AppendLine(LNE_Localization.English("• The Queen — ") + (preciseUnlocked ? RichPositive(LNE_Localization.English("Precise Strike unlocked")) : RichWarning(LNE_Localization.English("unlocks Precise Strike")))
                    + LNE_Localization.English(": stealth, +") + Percent(preciseBonus) + LNE_Localization.English("% Poison and ") + Percent(precisePenetration) + LNE_Localization.English("% penetration."));
                text.AppendLine("• Fader — intermediate knife poison and Precise Strike armor penetration bonuses.");
                text.AppendLine("• Deep North — " + (masterUnlocked ? RichPositive(LNE_Localization.English("Master of Poisons")) : RichWarning(LNE_Localization.English("Master of Poisons")))
                    + LNE_Localization.English(": Matriarch's Poison, ") + CfgFloat("DrowMasterCooldown", 10f).ToString("0.#") + LNE_Localization.English(" s cooldown, +")
                    + Percent(CfgFloat("DrowFaderKnifePoisonBonus", 0.25f)) + LNE_Localization.English("% knife Poison and up to ") + Percent(faderKnifePenetration) + LNE_Localization.English("% penetration."));
            }
            try
            {
                // Shadowstep se integra al final de la misma hoja Drow, sin
                // crear otra página del compendio.
                text.Append(LNE_DrowShadowstep.CompendiumText(player, tier, spanish));
            }
            catch
            {
                // El veneno permanece visible aunque Shadowstep aún esté Oculto.
            }

            return StyleLegacyPage(DrowLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// A null player maps to tier 0 before LNE_DrowPoisonSystem is called.
        /// </summary>
        private static int GetDrowBossTier(Player player)
        {
            if (player == null) return 0;
            return LNE_DrowPoisonSystem.GetBossTier(player);
        }

        /// <summary>
        /// Form durations scale with the reward tier up to tier 7, and tier 8 makes the forms
        /// permanent. Attack stamina costs are read straight from config.
        /// </summary>
        private static string BuildUlfbjornText(Player player, bool spanish)
        {
            int tier = GetBossTier(player, "Ulfbjorn");
            bool enabled = CfgBool("UlfbjornFormsEnabled", true);
            string bearKey = CfgShortcut("UlfbjornBearKey", "V");
            string ulvKey = CfgShortcut("UlfbjornUlvKey", "H");
            // Form duration has a floor of 5 s, and the cooldown a floor of 0.
            float duration = Mathf.Max(5f, CfgFloat("UlfbjornFormDuration", 120f));
            float cooldown = Mathf.Max(0f, CfgFloat("UlfbjornFormCooldown", 0f));
            // At tier 8 the forms are permanent, so the duration line is replaced by the permanent
            // text.
            bool permanent = tier >= 8;
            // The tier is capped at 7 before RewardTier, and each reward tier adds 60 s. With a
            // reward tier of 3, 120 + 180 = 300 s, which FormatDuration prints as 5 min.
            float formDuration = duration + LNE_DeepNorthProgress.RewardTier(Mathf.Clamp(tier, 0, 7)) * 60f;
            float bjornAttack = Mathf.Max(0f, CfgFloat("UlfbjornBearAttackStamina", 18f));
            float bjornHeavy = Mathf.Max(0f, CfgFloat("UlfbjornBearHeavyAttackStamina", 28f));
            float ulvAttack = Mathf.Max(0f, CfgFloat("UlfbjornUlvAttackStamina", 12f));
            float ulvHeavy = Mathf.Max(0f, CfgFloat("UlfbjornUlvHeavyAttackStamina", 20f));
            float ulvLeap = Mathf.Max(0f, CfgFloat("UlfbjornUlvLeapAttackStamina", 26f));

            StringBuilder text = new StringBuilder(1300);
            if (spanish)
            {
                text.AppendLine(RichTitle("ESPÍRITUS GEMELOS"));
                text.AppendLine();
                text.AppendLine("El Ulfbjorn puede despertar dos formas exclusivas: Bjorn, resistente y pesado, o Ulv, veloz y agresivo.");
                text.AppendLine();
                text.AppendLine(RichSection("CONFIGURACIÓN ACTUAL"));
                text.AppendLine("• Formas: " + EnabledText(enabled, true) + ".");
                text.AppendLine("• Bjorn: " + RichKey(bearKey) + " | Ulv: " + RichKey(ulvKey) + ".");
                text.AppendLine("• Recarga al volver a forma mortal: " + RichValue(cooldown.ToString("0.#") + " s") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("DOMINIO ACTUAL"));
                text.AppendLine("• Rango: " + RichValue(tier + " / 8") + ".");
                text.AppendLine(permanent
                    ? "• Duración: " + RichPositive("permanente tras Deep North") + "."
                    : "• Duración de cada forma: " + RichValue(FormatDuration(formDuration, true)) + ".");
                text.AppendLine();
                text.AppendLine(RichSection("BJORN"));
                text.AppendLine("• Clic izquierdo: ataque principal (" + bjornAttack.ToString("0.#") + " estamina).");
                text.AppendLine("• Clic derecho: ataque pesado (" + bjornHeavy.ToString("0.#") + " estamina).");
                text.AppendLine();
                text.AppendLine(RichSection("ULV"));
                text.AppendLine("• Clic izquierdo: ataque principal (" + ulvAttack.ToString("0.#") + " estamina).");
                text.AppendLine("• Clic derecho: tercer ataque (" + ulvLeap.ToString("0.#") + " estamina).");
                text.AppendLine("• Clic central: ataque pesado (" + ulvHeavy.ToString("0.#") + " estamina).");
                text.AppendLine();
                text.AppendLine("Cada Renegado derrotado añade 52,5 s a ambas formas; Deep North elimina el límite de duración.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("TWIN SPIRITS")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("The Ulfbjorn can awaken two exclusive forms: Bjorn, resilient and heavy, or Ulv, fast and aggressive."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT CONFIGURATION")));
                text.AppendLine(LNE_Localization.English("• Forms: ") + EnabledText(enabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Bjorn: ") + RichKey(bearKey) + " | Ulv: " + RichKey(ulvKey) + ".");
                text.AppendLine(LNE_Localization.English("• Cooldown after returning to mortal form: ") + RichValue(cooldown.ToString("0.#") + " s") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT MASTERY")));
                text.AppendLine(LNE_Localization.English("• Rank: ") + RichValue(tier + " / 8") + ".");
                text.AppendLine(permanent
                    ? LNE_Localization.English("• Duration: ") + RichPositive(LNE_Localization.English("permanent after Deep North")) + "."
                    : LNE_Localization.English("• Duration of each form: ") + RichValue(FormatDuration(formDuration, false)) + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("BJORN")));
                text.AppendLine(LNE_Localization.English("• Left click: primary attack (") + bjornAttack.ToString("0.#") + LNE_Localization.English(" stamina)."));
                text.AppendLine(LNE_Localization.English("• Right click: heavy attack (") + bjornHeavy.ToString("0.#") + LNE_Localization.English(" stamina)."));
                text.AppendLine();
                text.AppendLine(RichSection("ULV"));
                text.AppendLine(LNE_Localization.English("• Left click: primary attack (") + ulvAttack.ToString("0.#") + LNE_Localization.English(" stamina)."));
                text.AppendLine(LNE_Localization.English("• Right click: third attack (") + ulvLeap.ToString("0.#") + LNE_Localization.English(" stamina)."));
                text.AppendLine(LNE_Localization.English("• Middle click: heavy attack (") + ulvHeavy.ToString("0.#") + LNE_Localization.English(" stamina)."));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Each defeated Forsaken adds 52.5 s to both forms; Deep North removes the duration limit."));
            }

            return StyleLegacyPage(UlfbjornLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Duration and cooldown are printed through FormatDuration. The lunar, blood scent and raw
        /// meat values come straight from config with floors or clamps.
        /// </summary>
        private static string BuildWerewolfText(Player player, bool spanish)
        {
            int tier = GetBossTier(player, "Werewolf");
            string key = CfgShortcut("WerewolfTransformKey", "V");
            float transformationDuration = Mathf.Max(5f, CfgFloat("WerewolfTransformDuration", 60f));
            // Each reward tier adds 60 s, as for Ulfbjorn, but with no tier cap or permanence.
            // FormatDuration turns the default 180 s cooldown into 3 min.
            float currentDuration = transformationDuration + LNE_DeepNorthProgress.RewardTier(tier) * 60f;
            float transformCooldown = Mathf.Max(0f, CfgFloat("WerewolfTransformCooldown", 180f));
            bool lunar = CfgBool("WerewolfMoonCurseEnabled", true);
            bool lunarEquipment = CfgBool("WerewolfMoonRestrictEquipment", true);
            float lunarMelee = Mathf.Max(0f, CfgFloat("WerewolfMoonMeleeDamageMultiplier", 1.10f));
            float lunarUnarmed = Mathf.Max(0f, CfgFloat("WerewolfMoonUnarmedDamageMultiplier", 1.75f));
            float lunarStamina = Mathf.Max(0f, CfgFloat("WerewolfMoonAttackStaminaMultiplier", 0.85f));
            bool bloodScent = CfgBool("WerewolfBloodScentEnabled", true);
            // The threshold is a 0–1 fraction printed through Percent, so 0.30 reads as 30%.
            float bloodThreshold = Mathf.Clamp01(CfgFloat("WerewolfBloodScentHealthThreshold", 0.30f));
            float bloodRadius = Mathf.Max(0f, CfgFloat("WerewolfBloodScentRadius", 100f));
            bool rawMeat = CfgBool("WerewolfRawMeatFeastEnabled", true);
            // The raw meat heal and stamina have no floor, unlike the regeneration multiplier and
            // duration below.
            float rawHeal = CfgFloat("WerewolfRawMeatHeal", 10f);
            float rawStamina = CfgFloat("WerewolfRawMeatStamina", 15f);
            float rawRegenerationMultiplier = Mathf.Max(0f, CfgFloat("WerewolfRawMeatRegenMultiplier", 1.20f));
            float rawDuration = Mathf.Max(0f, CfgFloat("WerewolfRawMeatFeastDuration", 45f));
            float biteCooldown = Mathf.Max(0f, CfgFloat("WerewolfMoonBiteCooldown", 1.50f));
            float biteStamina = Mathf.Max(0f, CfgFloat("WerewolfMoonBiteStaminaCost", 14f));

            StringBuilder text = new StringBuilder(1700);
            if (spanish)
            {
                text.AppendLine(RichTitle("MALDICIÓN LUNAR"));
                text.AppendLine();
                text.AppendLine("El Licántropo puede despertar voluntariamente a la bestia y, bajo condiciones lunares, la noche puede imponer la transformación.");
                text.AppendLine();
                text.AppendLine(RichSection("TRANSFORMACIÓN VOLUNTARIA"));
                text.AppendLine("• Tecla: " + RichKey(key) + ".");
                text.AppendLine("• Duración actual: " + RichValue(FormatDuration(currentDuration, true)) + ".");
                text.AppendLine("• Recarga: " + RichValue(FormatDuration(transformCooldown, true)) + ".");
                text.AppendLine("• Dominio por Renegados: " + tier + " / 8 (+52,5 s por jefe).");
                text.AppendLine();
                text.AppendLine(RichSection("INFLUENCIA DE LA LUNA"));
                text.AppendLine("• Maldición automática: " + EnabledText(lunar, true) + ".");
                text.AppendLine("• Se activa de noche cuando el clima no representa lluvia/tormenta/nieve activa.");
                text.AppendLine("• Daño físico cuerpo a cuerpo: x" + lunarMelee.ToString("0.##") + ".");
                text.AppendLine("• Daño sin armas: " + RichPositive("x" + lunarUnarmed.ToString("0.##")) + ".");
                text.AppendLine("• Coste de estamina de ataques lunares: x" + lunarStamina.ToString("0.##") + ".");
                text.AppendLine("• Restricción de equipo durante la forma lunar: " + EnabledText(lunarEquipment, true) + ".");
                text.AppendLine();
                text.AppendLine(RichSection("COMBATE LUNAR"));
                text.AppendLine("• Clic izquierdo: garras.");
                text.AppendLine("• Clic derecho: mordida (" + biteStamina.ToString("0.#") + " estamina / " + biteCooldown.ToString("0.#") + " s de recarga).");
                text.AppendLine("• Clic central: aullido.");
                text.AppendLine();
                text.AppendLine(RichSection("OLFATO DE SANGRE"));
                text.AppendLine("• Estado: " + EnabledText(bloodScent, true) + ".");
                text.AppendLine("• Detecta presas bajo " + RichValue(Percent(bloodThreshold) + "%") + " de vida dentro de " + RichValue(bloodRadius.ToString("0.#") + " m") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("CARNE CRUDA"));
                text.AppendLine("• Festín feral: " + EnabledText(rawMeat, true) + ".");
                text.AppendLine("• Curación +" + rawHeal.ToString("0.#") + " / estamina +" + rawStamina.ToString("0.#") + " / regeneración x" + rawRegenerationMultiplier.ToString("0.##") + " durante " + rawDuration.ToString("0.#") + " s.");
                text.AppendLine("• La carne cruda lunar hereda los valores nutricionales de su equivalente cocinado.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("LUNAR CURSE")));
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("The Werewolf can voluntarily awaken the beast, while lunar conditions can force the transformation at night."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("VOLUNTARY TRANSFORMATION")));
                text.AppendLine(LNE_Localization.English("• Key: ") + RichKey(key) + ".");
                text.AppendLine(LNE_Localization.English("• Current duration: ") + RichValue(FormatDuration(currentDuration, false)) + ".");
                text.AppendLine(LNE_Localization.English("• Cooldown: ") + RichValue(FormatDuration(transformCooldown, false)) + ".");
                text.AppendLine(LNE_Localization.English("• Forsaken mastery: ") + tier + LNE_Localization.English(" / 8 (+52.5 s per boss)."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("MOON INFLUENCE")));
                text.AppendLine(LNE_Localization.English("• Forced lunar curse: ") + EnabledText(lunar, false) + ".");
                text.AppendLine(LNE_Localization.English("• Activates at night while the current weather is not active rain/storm/snow."));
                text.AppendLine(LNE_Localization.English("• Physical melee damage: x") + lunarMelee.ToString("0.##") + ".");
                text.AppendLine(LNE_Localization.English("• Unarmed damage: ") + RichPositive("x" + lunarUnarmed.ToString("0.##")) + ".");
                text.AppendLine(LNE_Localization.English("• Lunar attack stamina cost: x") + lunarStamina.ToString("0.##") + ".");
                text.AppendLine(LNE_Localization.English("• Equipment restriction during lunar form: ") + EnabledText(lunarEquipment, false) + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("LUNAR COMBAT")));
                text.AppendLine(LNE_Localization.English("• Left click: claws."));
                text.AppendLine(LNE_Localization.English("• Right click: bite (") + biteStamina.ToString("0.#") + LNE_Localization.English(" stamina / ") + biteCooldown.ToString("0.#") + LNE_Localization.English(" s cooldown)."));
                text.AppendLine(LNE_Localization.English("• Middle click: howl."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("BLOOD SCENT")));
                text.AppendLine("• Status: " + EnabledText(bloodScent, false) + ".");
                text.AppendLine(LNE_Localization.English("• Detects prey below ") + RichValue(Percent(bloodThreshold) + "%") + LNE_Localization.English(" health within ") + RichValue(bloodRadius.ToString("0.#") + " m") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("RAW MEAT")));
                text.AppendLine(LNE_Localization.English("• Feral feast: ") + EnabledText(rawMeat, false) + ".");
                text.AppendLine(LNE_Localization.English("• Heal +") + rawHeal.ToString("0.#") + LNE_Localization.English(" / stamina +") + rawStamina.ToString("0.#") + LNE_Localization.English(" / regeneration x") + rawRegenerationMultiplier.ToString("0.##") + LNE_Localization.English(" for ") + rawDuration.ToString("0.#") + " s.");
                text.AppendLine(LNE_Localization.English("• Lunar raw meat inherits the nutritional values of its cooked counterpart."));
            }

            return StyleLegacyPage(WerewolfLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Duration, cooldown and permanence for the ethereal form come from
        /// LNE_EternalEtherealSystem. The immortality cooldown is computed here from config.
        /// </summary>
        private static string BuildEternalText(Player player, bool spanish)
        {
            int tier = LNE_EternalEtherealSystem.GetBossTier(player);
            bool enabled = CfgBool("EternalEtherealEnabled", true);
            string key = CfgShortcut("EternalEtherealKey", "H");
            // When the system reports a permanent unlock for the tier, the duration line is
            // replaced by the permanent text.
            bool unlocked = LNE_EternalEtherealSystem.IsPermanentUnlocked(tier);
            float etherealDuration = LNE_EternalEtherealSystem.GetDuration(player, tier);
            float etherealCooldown = LNE_EternalEtherealSystem.GetCooldown(player, tier);
            bool passThrough = CfgBool("EternalEtherealPassThroughEnabled", true);
            // Attacking in ethereal form defaults to off when the config member cannot be read.
            bool attack = CfgBool("EternalEtherealAllowAttacks", false);
            bool immortal = CfgBool("EternalImmortalityEnabled", true);
            string immortalKey = CfgShortcut("EternalImmortalityKey", "V");
            float immortalityDuration = Mathf.Max(0.25f, CfgFloat("EternalImmortalityDuration", 5f));
            float baseImmortalityCooldown = CfgFloat("EternalImmortalityCooldown", 300f);
            float reduction = CfgFloat("EternalImmortalityCooldownReductionPerBoss", 15f);
            float minimum = CfgFloat("EternalImmortalityMinimumCooldown", 195f);
            // The cooldown drops per reward tier but never below the minimum. With the defaults a
            // reward tier of 4 gives 300 − 60 = 240 s, and a reward tier of 8 would give 180,
            // which is raised to 195.
            float immortalityCooldown = Mathf.Max(minimum, baseImmortalityCooldown - LNE_DeepNorthProgress.RewardTier(tier) * reduction);

            StringBuilder text = new StringBuilder(1350);
            if (spanish)
            {
                text.AppendLine(RichTitle("DOMINIO ETERNO"));
                text.AppendLine();
                text.AppendLine(RichSection("PROGRESO ACTUAL"));
                text.AppendLine("• Dominio: " + RichValue(tier + " / 8") + ".");
                text.AppendLine();
                text.AppendLine(RichSection("FORMA ETÉREA"));
                text.AppendLine("• Estado: " + EnabledText(enabled, true) + ".");
                text.AppendLine("• Tecla: " + RichKey(key) + ".");
                text.AppendLine(unlocked
                    ? "• Duración: " + RichPositive("permanente tras completar el dominio") + "."
                    : "• Duración: " + RichValue(etherealDuration.ToString("0.#") + " s") + ".");
                text.AppendLine("• Recarga: " + RichValue(etherealCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine("• Atravesar obstáculos: " + EnabledText(passThrough, true) + ".");
                text.AppendLine("• Atacar durante Forma Etérea: " + EnabledText(attack, true) + ".");
                text.AppendLine("• Mientras está activa bloquea el daño recibido y limpia efectos de daño periódico.");
                text.AppendLine();
                text.AppendLine(RichSection("VOLUNTAD ETERNA"));
                text.AppendLine("• Estado: " + EnabledText(immortal, true) + ".");
                text.AppendLine("• Tecla: " + RichKey(immortalKey) + ".");
                text.AppendLine("• Inmortalidad: " + RichPositive(immortalityDuration.ToString("0.#") + " s") + ".");
                text.AppendLine("• Recarga actual: " + RichValue(immortalityCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine();
                text.AppendLine("Cada Renegado aumenta la duración etérea y reduce las recargas configuradas.");
            }
            else
            {
                text.AppendLine(RichTitle(LNE_Localization.English("ETERNAL MASTERY")));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("CURRENT PROGRESS")));
                text.AppendLine(LNE_Localization.English("• Mastery: ") + RichValue(tier + " / 8") + ".");
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("ETHEREAL FORM")));
                text.AppendLine("• Status: " + EnabledText(enabled, false) + ".");
                text.AppendLine(LNE_Localization.English("• Key: ") + RichKey(key) + ".");
                text.AppendLine(unlocked
                    ? LNE_Localization.English("• Duration: ") + RichPositive(LNE_Localization.English("permanent after completing mastery")) + "."
                    : LNE_Localization.English("• Duration: ") + RichValue(etherealDuration.ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• Cooldown: ") + RichValue(etherealCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• Pass through obstacles: ") + EnabledText(passThrough, false) + ".");
                text.AppendLine(LNE_Localization.English("• Attack while Ethereal: ") + EnabledText(attack, false) + ".");
                text.AppendLine(LNE_Localization.English("• While active it blocks incoming damage and clears damage-over-time effects."));
                text.AppendLine();
                text.AppendLine(RichSection(LNE_Localization.English("ETERNAL WILL")));
                text.AppendLine("• Status: " + EnabledText(immortal, false) + ".");
                text.AppendLine(LNE_Localization.English("• Key: ") + RichKey(immortalKey) + ".");
                text.AppendLine(LNE_Localization.English("• Immortality: ") + RichPositive(immortalityDuration.ToString("0.#") + " s") + ".");
                text.AppendLine(LNE_Localization.English("• Current cooldown: ") + RichValue(immortalityCooldown.ToString("0.#") + " s") + ".");
                text.AppendLine();
                text.AppendLine(LNE_Localization.English("Each defeated Forsaken increases Ethereal duration and reduces the configured cooldowns."));
            }

            return StyleLegacyPage(EternalLabel, text.ToString(), tier, spanish);
        }

        /// <summary>
        /// Reads a static field or property of LNE_RaceServerConfig by name and unwraps it. If the
        /// member holds an object with a Value property, as config entries do, that Value is
        /// returned; otherwise the object itself is. Any failure returns null, which makes the Cfg*
        /// callers use their fallback.
        /// </summary>
        private static object GetConfigValue(string memberName)
        {
            if (string.IsNullOrWhiteSpace(memberName)) return null;
            Type type = ResolveServerConfigType();
            if (type == null) return null;

            // Lookups are cached by exact name, including misses stored as null, so each name is
            // reflected at most once per session.
            if (!ConfigMemberCache.TryGetValue(memberName, out MemberInfo memberInfo))
            {
                // Fields are tried before properties, so a field wins when both exist with the
                // same name.
                memberInfo = AccessTools.Field(type, memberName) as MemberInfo
                    ?? AccessTools.Property(type, memberName) as MemberInfo;
                ConfigMemberCache[memberName] = memberInfo;
            }
            if (memberInfo == null) return null;

            object container;
            try
            {
                // Only static members work: GetValue(null) on an instance member throws and ends
                // in the catch below.
                if (memberInfo is FieldInfo field) container = field.GetValue(null);
                else if (memberInfo is PropertyInfo property) container = property.GetValue(null, null);
                else return null;
            }
            catch
            {
                return null;
            }
            if (container == null) return null;

            try
            {
                // Non-public Value properties are accepted too; a container without one is
                // returned as is.
                PropertyInfo valueProperty = container.GetType().GetProperty("Value",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return valueProperty != null ? valueProperty.GetValue(container, null) : container;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds LNE_RaceServerConfig once per session, first in the plugin assembly and then
        /// across loaded assemblies.
        /// </summary>
        private static Type ResolveServerConfigType()
        {
            if (_serverConfigTypeResolved) return _serverConfigType;
            // The type is marked resolved before the lookup, so a failed lookup is cached as null
            // and never retried.
            _serverConfigTypeResolved = true;

            try
            {
                // Looks in the assembly that defines ObleToPlugin, with throwOnError false so a
                // miss returns null.
                _serverConfigType = typeof(ObleToPlugin)
                    .Assembly
                    .GetType("ObleTo.LNE_RaceServerConfig", false);
            }
            catch
            {
                _serverConfigType = null;
            }

            if (_serverConfigType == null)
            {
                // Falls back to Harmony's search by full type name.
                _serverConfigType = AccessTools.TypeByName("ObleTo.LNE_RaceServerConfig");
            }

            return _serverConfigType;
        }

        /// <summary>
        /// Accepts a real bool, or any value whose text parses as a boolean, such as True. Other
        /// values, including numbers like 1, return the fallback.
        /// </summary>
        private static bool CfgBool(string name, bool fallback)
        {
            object value = GetConfigValue(name);
            if (value is bool typed) return typed;
            if (value != null && bool.TryParse(value.ToString(), out bool parsed)) return parsed;
            return fallback;
        }

        /// <summary>
        /// Convert.ToSingle handles numeric types and invariant strings such as 1.5. If conversion
        /// throws, the text is parsed once more with invariant culture before falling back.
        /// </summary>
        private static float CfgFloat(string name, float fallback)
        {
            object value = GetConfigValue(name);
            if (value == null) return fallback;
            try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); }
            catch
            {
                string text = value.ToString();
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                {
                    return parsed;
                }
                return fallback;
            }
        }

        /// <summary>
        /// Convert.ToInt32 rounds floating values to the nearest integer, halves to even, so 2.5
        /// becomes 2 and 3.6 becomes 4. If conversion throws, an invariant integer parse is tried;
        /// text such as 3.6 fails both and uses the fallback.
        /// </summary>
        private static int CfgInt(string name, int fallback)
        {
            object value = GetConfigValue(name);
            if (value == null) return fallback;
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback; }
        }

        /// <summary>
        /// Returns the config value's ToString text, which pages print as the key label. Null or
        /// blank text uses the fallback letter.
        /// </summary>
        private static string CfgShortcut(string name, string fallback)
        {
            object value = GetConfigValue(name);
            if (value == null) return fallback;
            string text = value.ToString();
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }

        /// <summary>
        /// Builds a bit mask of defeated bosses 1 to 8, where either of two sources counts for each
        /// boss, and lets LNE_RaceProgression turn the mask into a tier. For racePrefix Human and
        /// index 1 it checks LNE_Human_Eikthyr in custom data and defeated_eikthyr in
        /// VV_PrivateKeys.
        /// </summary>
        private static int GetBossTier(Player player, string racePrefix)
        {
            if (player == null || string.IsNullOrWhiteSpace(racePrefix)) return 0;
            int mask = 0;
            // Starts at 1 because index 0 of both key arrays is the empty starting entry.
            for (int index = 1; index <= 8; index++)
            {
                string persistentKey = "LNE_" + racePrefix + "_" + BossSuffixes[index];
                bool persistent = HasPersistentFlag(player, persistentKey);
                bool venture = HasVenturePrivateKey(player, VentureBossKeys[index]);
                if (persistent || venture) mask |= LNE_RaceProgression.MaskBit(index);
            }
            return LNE_RaceProgression.TierFromMask(mask);
        }

        /// <summary>
        /// A key that is present and non-blank counts as defeated unless its value is 0 or false in
        /// any case: 1 or yes counts, False does not.
        /// </summary>
        private static bool HasPersistentFlag(Player player, string key)
        {
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            if (!player.m_customData.TryGetValue(key, out string value)) return false;
            return !string.IsNullOrWhiteSpace(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches the comma-separated VV_PrivateKeys entry of custom data, trimming each item and
        /// ignoring case, so " defeated_gdking" matches defeated_gdking. The last boss key is
        /// answered by LNE_DeepNorthProgress before any custom data is read.
        /// </summary>
        private static bool HasVenturePrivateKey(Player player, string key)
        {
            if (key == "defeated_frozenking_p3") return LNE_DeepNorthProgress.HasPrivateCredit(player);
            if (player?.m_customData == null || string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                if (!player.m_customData.TryGetValue("VV_PrivateKeys", out string rawKeys) || string.IsNullOrWhiteSpace(rawKeys))
                    return false;
                foreach (string candidate in rawKeys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.Equals(candidate?.Trim(), key, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
                // Juego Venture ausente o datos incompatibles: respaldo persistente únicamente.
            }
            return false;
        }

        /// <summary>
        /// Calls ZoneSystem.GetGlobalKey(string) by reflection. A missing ZoneSystem instance, a
        /// missing overload, an exception, or any result other than a true bool all return false.
        /// </summary>
        private static bool HasWorldGlobalKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || ZoneSystem.instance == null) return false;
            try
            {
                MethodInfo method = AccessTools.Method(typeof(ZoneSystem), "GetGlobalKey", new Type[] { typeof(string) });
                if (method == null) return false;
                object result = method.Invoke(ZoneSystem.instance, new object[] { key });
                return result is bool enabled && enabled;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries sources in order and returns the first one found: the current prefab in custom
        /// data, then the locked prefab, then the drop prefab of the racial equipment component's
        /// current item, then the race string in the player's ZDO. Each stage has its own try, so
        /// an exception moves on to the next. Results pass through CleanUnityName, and an empty
        /// string means no race.
        /// </summary>
        private static string GetActiveRacePrefab(Player player)
        {
            if (player == null) return "";
            try
            {
                if (player.m_customData != null)
                {
                    if (player.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string active) && !string.IsNullOrWhiteSpace(active))
                    {
                        return CleanUnityName(active);
                    }
                    if (player.m_customData.TryGetValue("LNE_LOCKED_RACE_PREFAB", out string locked) && !string.IsNullOrWhiteSpace(locked))
                    {
                        return CleanUnityName(locked);
                    }
                }
            }
            catch
            {
                // Continuar con las fuentes fiables declaradas abajo.
            }

            // Runtime attribution de LNE_RacialEquipment: campo del componente
            // y nombre del prefab del ítem racial actual.
            try
            {
                // The equipment component supplies its current race item, and the item's drop
                // prefab name identifies the race.
                var equipment = player.GetComponent<LNE_RacialEquipment>();
                var item = equipment != null ? equipment.CurrentRaceItem : null;
                if (item?.m_dropPrefab != null) return CleanUnityName(item.m_dropPrefab.name);
            }
            catch
            {
                // Sin equipo de raza activo este helper queda opcional.
            }

            // ZDO racial como fallback final y estable del mismo sistema runtime.
            try
            {
                // When the network view is valid this returns the ZDO string even if it is empty,
                // which ends the search.
                if (player.m_nview != null && player.m_nview.IsValid())
                {
                    var zdo = player.m_nview.GetZDO();
                    string value = zdo?.GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") ?? "";
                    return CleanUnityName(value);
                }
            }
            catch
            {
                // El ZDO puede no estar disponible durante snapshots tempranos.
            }
            return "";
        }

        /// <summary>
        /// Both sides are cleaned and compared ignoring case, so lne_troll(Clone) matches
        /// LNE_Troll. A blank active race never matches.
        /// </summary>
        private static bool IsRace(string activeRace, params string[] candidates)
        {
            if (string.IsNullOrWhiteSpace(activeRace) || candidates == null) return false;
            string clean = CleanUnityName(activeRace);
            foreach (string candidate in candidates)
            {
                if (string.Equals(clean, CleanUnityName(candidate), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Trims the value and strips one trailing (Clone) suffix, seven characters long, as Unity
        /// appends to instantiated objects: Dwarf(Clone) becomes Dwarf. Null or blank input becomes
        /// empty.
        /// </summary>
        private static string CleanUnityName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string clean = value.Trim();
            if (clean.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring(0, clean.Length - 7).Trim();
            }
            return clean;
        }

        /// <summary>
        /// An exact key lookup using the dictionary's own comparer, with no cleaning or case
        /// folding, unlike IsRace.
        /// </summary>
        private static bool HasKnownText(Player player, string label)
        {
            if (player?.m_knownTexts == null || string.IsNullOrWhiteSpace(label)) return false;
            return player.m_knownTexts.ContainsKey(label);
        }

        /// <summary>
        /// Titles and sections wrap text in bold colour tags. The value helpers below accept any
        /// object and print null as empty.
        /// </summary>
        private static string RichTitle(string value)
        {
            return "<color=" + ColorTitle + "><b>" + value + "</b></color>";
        }

        private static string RichSection(string value)
        {
            return "<color=" + ColorSection + "><b>" + value + "</b></color>";
        }

        private static string RichValue(object value)
        {
            return "<color=" + ColorValue + "><b>" + (value != null ? value.ToString() : "") + "</b></color>";
        }

        private static string RichPositive(object value)
        {
            return "<color=" + ColorPositive + "><b>" + (value != null ? value.ToString() : "") + "</b></color>";
        }

        private static string RichWarning(object value)
        {
            return "<color=" + ColorWarning + "><b>" + (value != null ? value.ToString() : "") + "</b></color>";
        }

        private static string RichKey(object value)
        {
            return "<color=" + ColorKey + "><b>" + (value != null ? value.ToString() : "") + "</b></color>";
        }

        /// <summary>
        /// Unlike the other helpers, this one adds no bold tag.
        /// </summary>
        private static string RichMuted(object value)
        {
            return "<color=" + ColorMuted + ">" + (value != null ? value.ToString() : "") + "</color>";
        }

        /// <summary>
        /// Out-of-range tiers are clamped, so -1 shows the starting name and 9 shows Deep North.
        /// </summary>
        private static string BossName(int tier, bool spanish)
        {
            tier = Mathf.Clamp(tier, 0, 8);
            return spanish ? BossNamesSpanish[tier] : LNE_Localization.English(BossNamesEnglish[tier]);
        }

        /// <summary>
        /// Reads a whole-number percentage from config and prints negatives as 0.
        /// </summary>
        private static int PercentInt(string configName, int fallback)
        {
            return Mathf.Max(0, CfgInt(configName, fallback));
        }

        /// <summary>
        /// Chooses a progression note from LNE_RaceProgression.Mode, then passes label, body, tier,
        /// language and note to LNE_CompendiumStyle.Apply for the final frame. The default branch
        /// covers the distinct-boss mode and any mode not listed. It is internal so other race
        /// systems can frame their pages the same way.
        /// </summary>
        internal static string StyleLegacyPage(string label, string text, int tier, bool spanish)
        {
            string progression;
            switch (LNE_RaceProgression.Mode)
            {
                case LNE_BossProgressMode.InOrder:
                    progression = spanish
                        ? "Avanzas al derrotar personalmente a los jefes en orden, empezando por Eikthyr."
                        : "Advance by personally defeating bosses in order, starting with Eikthyr.";
                    break;
                case LNE_BossProgressMode.HighestBoss:
                    progression = spanish
                        ? "Tu rango lo determina el jefe de mayor nivel que hayas derrotado personalmente."
                        : "Your rank is set by the highest-level boss you have personally defeated.";
                    break;
                default:
                    progression = spanish
                        ? "Cada jefe distinto derrotado personalmente aporta un nivel, sin importar el orden. Repetir el mismo jefe no suma niveles."
                        : "Each different boss personally defeated grants one level, regardless of order. Repeating a boss grants no extra levels.";
                    break;
            }

            return LNE_CompendiumStyle.Apply(label, text, tier, spanish, progression);
        }

        /// <summary>
        /// Multiplies a 0–1 fraction by 100 and formats it in invariant culture, where decimals
        /// adds optional digits: Percent(0.1f) is 10 and Percent(0.005f, 2) is 0.5.
        /// </summary>
        private static string Percent(float value, int decimals = 0)
        {
            float percent = value * 100f;
            string format = decimals <= 0 ? "0" : "0." + new string('#', decimals);
            return percent.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Enabled uses the positive colour and disabled the warning colour, in the chosen
        /// language.
        /// </summary>
        private static string EnabledText(bool enabled, bool spanish)
        {
            string text = spanish
                ? (enabled ? "activado" : "desactivado")
                : (enabled ? LNE_Localization.English("enabled") : LNE_Localization.English("disabled"));
            return enabled ? RichPositive(text) : RichWarning(text);
        }

        /// <summary>
        /// Negative input prints as 0 s. Under a minute it keeps one decimal; otherwise it rounds
        /// to whole seconds and splits into minutes and seconds, so 90 gives 1 min 30 s and 120
        /// gives 2 min.
        /// </summary>
        private static string FormatDuration(float seconds, bool spanish)
        {
            seconds = Mathf.Max(0f, seconds);
            if (seconds < 60f)
            {
                return seconds.ToString("0.#") + (spanish ? " s" : " s");
            }
            int total = Mathf.RoundToInt(seconds);
            int minutes = total / 60;
            int remaining = total % 60;
            if (remaining <= 0)
            {
                return minutes + (spanish ? " min" : LNE_Localization.English(" min"));
            }
            return minutes + (spanish ? " min " : LNE_Localization.English(" min ")) + remaining + " s";
        }

        /// <summary>
        /// Interpolates between the base and maximum discounts with Between over tiers 0 to 8, and
        /// Mathf.Lerp clamps the fraction. With 10% and 40% and a fraction of 0.5, the result is
        /// 25%.
        /// </summary>
        private static float GetDvergrDiscountForTier(int tier, float baseDiscount, float maximumDiscount)
        {
            float amount = LNE_DeepNorthProgress.Between(tier, 0, 8);
            return Mathf.Lerp(baseDiscount, maximumDiscount, amount);
        }

        /// <summary>
        /// Any selected language whose name contains span, ignoring case, counts as Spanish. A
        /// missing Localization instance or any exception means English.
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
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used only by GetConfigValue and keyed ordinally. A null entry records a member that does
        /// not exist.
        /// </summary>
        private static readonly Dictionary<string, MemberInfo> ConfigMemberCache =
            new Dictionary<string, MemberInfo>(StringComparer.Ordinal);

        /// <summary>
        /// English text is routed through LNE_Localization.English, while Spanish is used exactly
        /// as written.
        /// </summary>
        private static string Localize(string spanish, string english, bool isSpanish)
        {
            return isSpanish ? spanish : LNE_Localization.English(english);
        }

        /// <summary>
        /// Up to two decimals in invariant culture, so 2.5 prints as 2.5 and 3 as 3. It is internal
        /// for use by other race systems.
        /// </summary>
        internal static string R(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs after every Player.Update; Priority.Last orders it after other postfixes on that
        /// method.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_RaceCompendiumPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                // Only the local, living player's pages are refreshed; remote players and frames
                // while dead are skipped.
                if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead()) return;

                // A Player instance different from last time resets the throttle, so the new
                // instance refreshes on this frame.
                if (__instance != _lastPlayer)
                {
                    _lastPlayer = __instance;
                    _nextRefreshTime = 0f;
                }
                // The throttle allows at most one refresh per RefreshInterval of game time.
                if (Time.time < _nextRefreshTime) return;
                _nextRefreshTime = Time.time + RefreshInterval;
                RefreshKnownRacePages(__instance);
            }
        }

        /// <summary>
        /// Refreshes once as soon as the local player spawns, without waiting for the Update
        /// throttle.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_RaceCompendiumPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                _lastPlayer = __instance;
                // Zeroing the timer also makes the next Update postfix refresh again, after which
                // the 1.25 s cadence starts.
                _nextRefreshTime = 0f;
                RefreshKnownRacePages(__instance);
            }
        }
    }
}
