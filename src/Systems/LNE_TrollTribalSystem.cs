/*
 * Implements the troll race's tribal abilities by combining boss-progress queries with Harmony
 * patches on the game's player, damage and status-effect code. Boss credit is read from the
 * player's custom data, and the defeated bosses then set prey capacity, mark duration, passive
 * healing and regeneration. A qualifying bow, spear or axe hit from the local troll is scaled by a
 * per-player controller before it is applied. After the target's owner applies the hit and health
 * actually drops, the hit is confirmed directly or sent by RPC to the attacker's owner. Guide
 * renders the same formulas as localized rich text, so the panel matches the gameplay values.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ObleTo.Systems;

[HarmonyPatch]
internal static class LNE_TrollTribalSystem
{
    /// <summary>
    /// Name of the RPC sent to the attacker's owning peer with the damaged target's ZDO id when the
    /// attacker is not the local player.
    /// </summary>
    internal const string ReceiptRpc = "LNE_TrollTribalHit_v1";
    /// <summary>
    /// Order is load-bearing: index i pairs with PrivateKeys[i], with the names and rewards in
    /// Guide, and with mask bit i + 1 in BossCount.
    /// </summary>
    internal static readonly string[] Bosses = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "DeepNorth" };
    /// <summary>
    /// Parallel to Bosses by index; entries are matched trimmed and case-insensitively against the
    /// comma-separated VV_PrivateKeys value.
    /// </summary>
    private static readonly string[] PrivateKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3" };

    internal static bool HasBoss(Player p, string boss)
    {
        if (p?.m_customData == null) return false;
        // DeepNorth never reads custom data; its credit comes only from the Deep North progress
        // store under the "Troll" key.
        if (boss == "DeepNorth") return LNE_DeepNorthProgress.HasCredit(p, "Troll");
        int i = Array.IndexOf(Bosses, boss);
        if (i < 0) return false;
        // The personal key "LNE_Troll_<boss>" grants credit when it is non-blank and is neither
        // "0" nor "false" in any case, so "1" or "yes" both count.
        if (p.m_customData.TryGetValue("LNE_Troll_" + boss, out string personal) && !string.IsNullOrWhiteSpace(personal) && personal != "0" && !personal.Equals("false", StringComparison.OrdinalIgnoreCase)) return true;
        // Fallback to the shared private-key list, e.g. "defeated_gdking, defeated_bonemass"
        // credits Elder and Bonemass; an unknown boss name already returned false above.
        return p.m_customData.TryGetValue("VV_PrivateKeys", out string keys) && keys.Split(',').Any(k => k.Trim().Equals(PrivateKeys[i], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Passive heal is the base value plus the per-boss amount times the numerical tier derived
    /// from the boss count.
    /// </summary>
    internal static float PassiveHealing(Player p) => LNE_TrollTribalConfig.PassiveHeal.Value + (LNE_TrollTribalConfig.PassiveHealPerBoss.Value * LNE_DeepNorthProgress.NumericalTier(BossCount(p)));

    internal static int BossCount(Player p)
    {
        int mask = 0;
        // Each credited boss sets its own bit, so the result depends on which bosses are done and
        // not only on how many; the tier conversion is delegated to TierFromMask.
        for (int i = 0; i < Bosses.Length; i++) if (HasBoss(p, Bosses[i])) mask |= LNE_RaceProgression.MaskBit(i + 1);
        return LNE_RaceProgression.TierFromMask(mask);
    }

    /// <summary>
    /// Prey slots range from 1 to 4: one base slot plus one each for Elder, Moder and Queen, e.g.
    /// Elder and Queen give 3.
    /// </summary>
    internal static int Capacity(Player p) => 1 + (HasBoss(p, "Elder") ? 1 : 0) + (HasBoss(p, "Moder") ? 1 : 0) + (HasBoss(p, "Queen") ? 1 : 0);

    /// <summary>
    /// Bonemass and Yagluth add 2 s each, and DeepNorth adds 2 s in place of Fader's 1 s; with base
    /// 10, Bonemass and Fader give 10 + 2 × (1 + 0 + 0.5) = 13 s.
    /// </summary>
    internal static float PreySeconds(Player p) => LNE_TrollTribalConfig.MarkDuration.Value +
        (2f * ((HasBoss(p, "Bonemass") ? 1 : 0) + (HasBoss(p, "Yagluth") ? 1 : 0) + (HasBoss(p, "DeepNorth") ? 1f : HasBoss(p, "Fader") ? .5f : 0f)));

    internal static bool IsTroll(Player p)
    {
        // A missing Enabled setting counts as enabled.
        if (p == null || !(LNE_TrollTribalConfig.Enabled?.Value ?? true)) return false;
        // Sources are tried in order (equipped race item, then custom data, then the ZDO string),
        // and the first one present decides even if a later one disagrees.
        LNE_RacialEquipment equipment = p.GetComponent<LNE_RacialEquipment>();
        if (equipment?.CurrentRaceItem?.m_dropPrefab != null) return equipment.CurrentRaceItem.m_dropPrefab.name == "LNE_Troll";
        if (p.m_customData != null && p.m_customData.TryGetValue("LNE_CurrentRacePrefab", out string race)) return race == "LNE_Troll";
        return p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetString(LNE_RacialEquipment.ZdoRacePrefabHash, "") == "LNE_Troll";
    }

    internal static bool IsTribalWeapon(Skills.SkillType skill) => skill is Skills.SkillType.Bows or Skills.SkillType.Spears or Skills.SkillType.Axes;

    /// <summary>
    /// Only the local player gets a controller back; remote players return null, so the damage,
    /// regeneration and stamina patches act only on the player's own client.
    /// </summary>
    internal static LNE_TrollTribalController Local(Player p) => p != null && p == Player.m_localPlayer && IsTroll(p) ? p.GetComponent<LNE_TrollTribalController>() : null;

    /// <summary>
    /// Requires a hostile, living, untamed non-player target and a direct hit (radius 0) of player
    /// or undefined type from a tribal skill with positive physical damage; area and other hit
    /// types never qualify.
    /// </summary>
    internal static bool Qualifies(Character target, Player attacker, HitData hit) =>
        target != null && attacker != null && target is not Player && !target.IsTamed() && !target.IsDead() && BaseAI.IsEnemy(target, attacker) &&
        hit != null && hit.m_radius <= 0f && (hit.m_hitType == HitData.HitType.PlayerHit || hit.m_hitType == HitData.HitType.Undefined) &&
        IsTribalWeapon(hit.m_skill) && hit.m_damage.m_pierce + hit.m_damage.m_blunt + hit.m_damage.m_slash > 0f;

    [HarmonyPatch(typeof(Player), "Awake")]
    private static class Setup
    {
        /// <summary>
        /// Every player, remote ones included, gets the controller once; Local decides whether it
        /// is used.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<LNE_TrollTribalController>() == null) __instance.gameObject.AddComponent<LNE_TrollTribalController>();
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class Outgoing
    {
        /// <summary>
        /// Runs on the attacker's client before the hit is applied; BeforeHit returns a bonus
        /// fraction, e.g. 0.3 makes the multiplier 1.3.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            Player attacker = hit?.GetAttacker() as Player;
            LNE_TrollTribalController c = LNE_TrollTribalSystem.Local(attacker);
            if (c == null || !LNE_TrollTribalSystem.Qualifies(__instance, attacker, hit)) return;
            float multiplier = 1f + c.BeforeHit(__instance);
            // Only blunt, slash and pierce are scaled; elemental and other damage types keep their
            // values.
            hit.m_damage.m_blunt *= multiplier;
            hit.m_damage.m_slash *= multiplier;
            hit.m_damage.m_pierce *= multiplier;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class ConfirmDamage
    {
        /// <summary>
        /// Health before the hit is stored so the postfix can tell whether the hit really removed
        /// health.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out float __state) => __state = __instance.GetHealth();

        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            // Only the target's owner continues, and only if health went down, so a hit that
            // removes no health is never confirmed.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() || __instance.GetHealth() >= __state) return;
            // Any fire damage to the local player pauses racial healing, whoever the attacker is,
            // and this runs before the attacker checks below.
            if (__instance == Player.m_localPlayer && hit != null && hit.m_damage.m_fire > 0f) LNE_TrollTribalSystem.Local(Player.m_localPlayer)?.SuppressRegeneration();
            Player attacker = hit?.GetAttacker() as Player;
            // Same criteria as Qualifies, except that IsDead is not checked here, so a killing
            // blow is still confirmed.
            if (attacker == null || __instance is Player || __instance.IsTamed() || !BaseAI.IsEnemy(__instance, attacker) ||
                hit.m_radius > 0f || hit.m_hitType is not (HitData.HitType.PlayerHit or HitData.HitType.Undefined) || !LNE_TrollTribalSystem.IsTribalWeapon(hit.m_skill) ||
                hit.m_damage.m_pierce + hit.m_damage.m_blunt + hit.m_damage.m_slash <= 0f) return;
            // When the local player is the attacker, the hit is confirmed in place; otherwise the
            // target's ZDO id is sent to the peer that owns the attacker's ZDO.
            if (attacker == Player.m_localPlayer) LNE_TrollTribalSystem.Local(attacker)?.Confirm(__instance.m_nview.GetZDO().m_uid, 0L, true);
            else if (attacker.m_nview != null && attacker.m_nview.IsValid()) attacker.m_nview.InvokeRPC(attacker.m_nview.GetZDO().GetOwner(), ReceiptRpc, __instance.m_nview.GetZDO().m_uid);
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    private static class Regeneration
    {
        private static void Postfix(SEMan __instance, ref float __0)
        {
            Player p = __instance.m_character as Player;
            LNE_TrollTribalController c = LNE_TrollTribalSystem.Local(p);
            if (c == null) return;
            // A zero or negative race multiplier skips the patch, which also avoids dividing by
            // zero below.
            float baseline = LNE_RaceServerConfig.Troll.HealthRegenMultiplier.Value;
            if (baseline <= 0f) return;
            float target = c.RegenSuppressed ? 1f : baseline + (LNE_TrollTribalConfig.RegenPerBoss.Value * LNE_DeepNorthProgress.RewardTier(LNE_TrollTribalSystem.BossCount(p)));
            // Multiplying by target / baseline rescales the regen as if the baseline were swapped
            // for target, e.g. baseline 1.5, RegenPerBoss 0.1 and reward tier 3 give 1.8 / 1.5 =
            // 1.2; while suppressed the target is 1, which cancels the racial factor.
            __0 *= target / baseline;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage")]
    private static class AttackStamina
    {
        private static void Postfix(SEMan __instance, ref float __1)
        {
            // Applies only while frenzy is active, e.g. a StaminaReduction of 0.25 leaves 75 % of
            // the attack stamina cost.
            if (LNE_TrollTribalSystem.Local(__instance.m_character as Player)?.Active ?? false) __1 *= 1f - LNE_TrollTribalConfig.StaminaReduction.Value;
        }
    }

    internal static string Guide(Player p)
    {
        // Output is rich text, with color and bold tags added by the helpers at the end of the
        // class.
        StringBuilder b = new StringBuilder(2600);
        int count = BossCount(p);
        b.AppendLine("<b>" + Rich(T("CACERÍA ANCESTRAL", "ANCESTRAL HUNT"), "#E89A2F") + "</b>");
        b.AppendLine(T("Jefes personales", "Personal bosses") + ": " + Value(count + " / " + Bosses.Length));
        b.AppendLine(T("Cada jefe distinto cuenta una sola vez. Se comparte el crédito con los jugadores vivos a 100 m o menos que tengan este linaje activo; no basta con que el mundo haya derrotado al jefe.",
            "Each unique boss counts once. Credit is shared with living players within 100 m who have this lineage active; world boss defeats alone do not count."));
        b.AppendLine();
        b.AppendLine(Section(T("REGENERACIÓN ANCESTRAL", "ANCESTRAL REGENERATION")));
        b.AppendLine("• " + T("Curación pasiva sin comida", "Passive healing without food") + ": " + Positive(PassiveHealing(p).ToString("0.##") + " HP") + " / " + Value("5 s"));
        b.AppendLine("• " + T("Curación adicional por jefe", "Extra healing per boss") + ": " + Value(LNE_TrollTribalConfig.PassiveHealPerBoss.Value.ToString("0.###") + " HP / 5 s"));
        // Shown as (baseline − 1 + RegenPerBoss × reward tier) × 100, e.g. 1.5, 0.1 and tier 3
        // show +80%.
        b.AppendLine("• " + T("Bonus a la regeneración de comida", "Food regeneration bonus") + ": " +
            Positive("+" + (((LNE_RaceServerConfig.Troll.HealthRegenMultiplier.Value - 1f) + (LNE_TrollTribalConfig.RegenPerBoss.Value * LNE_DeepNorthProgress.RewardTier(count))) * 100f).ToString("0.#") + "%"));
        b.AppendLine("• " + Rich(T("El fuego suspende la curación racial", "Fire suppresses racial healing"), "#E27955") + ": " + Value(LNE_TrollTribalConfig.FirePause.Value.ToString("0.#") + " s") + ". " +
            T("También se suspende mientras sigas ardiendo. La regeneración normal de comida se conserva.", "It is also suppressed while you are burning. Normal food regeneration is preserved."));
        LNE_TrollTribalController c = Local(p);
        // The status line can show suppression only for the local troll, because for anyone else
        // the controller is null.
        b.AppendLine("• " + T("Estado", "Status") + ": " + (c != null && c.RegenSuppressed ? Rich(T("Suspendida por fuego", "Suppressed by fire"), "#E27955") : Positive(T("Disponible al perder vida", "Available when injured"))));
        b.AppendLine();
        b.AppendLine(Section(T("CAZADOR TRIBAL", "TRIBAL HUNTER")));
        b.AppendLine("• " + T("Presas simultáneas", "Simultaneous prey") + ": " + Value(Capacity(p) + " / 4") + " | " + T("Duración de marca", "Mark duration") + ": " + Value(PreySeconds(p).ToString("0.#") + " s"));
        b.AppendLine("• " + T("El primer impacto directo de arco, lanza o hacha marca. Los siguientes aumentan solo el daño físico contra esa presa, hasta cuatro cargas.",
            "The first direct bow, spear or axe hit marks. Subsequent hits increase only physical damage against that prey, up to four stacks."));
        // The maximum is four stacks, so 400 × DamagePerStack, e.g. 0.05 shows +5% per stack and
        // +20% at most.
        b.AppendLine("• " + T("Por carga", "Per stack") + ": " + Positive("+" + (LNE_TrollTribalConfig.DamagePerStack.Value * 100f).ToString("0.#") + "%") + " | " +
            T("Máximo", "Maximum") + ": " + Positive("+" + (LNE_TrollTribalConfig.DamagePerStack.Value * 400f).ToString("0.#") + "%"));
        b.AppendLine("• " + T("Cada presa tiene sus propias cargas. Los impactos renuevan la marca; morir o caducar libera el espacio. Con los espacios llenos no se reemplaza ninguna presa.",
            "Each prey has its own stacks. Hits refresh its mark; death or expiry frees the slot. Full slots never replace existing prey."));
        b.AppendLine();
        b.AppendLine(Section(T("FRENESÍ", "FRENZY")) + " " + Rich("[" + LNE_TrollTribalConfig.Key.Value + "]", "#FFD166"));
        b.AppendLine("• " + T("Carga por impacto confirmado", "Charge per confirmed hit") + ": " + Value(LNE_TrollTribalConfig.Gain.Value.ToString("0.#")) +
            " / 100. " + T("Solo arcos, lanzas y hachas (también arrojadas) contra criaturas hostiles; no jugadores, domesticados, daño de área ni daño periódico.",
            "Only bows, spears and axes (thrown ones too) against hostile creatures; no players, tamed creatures, area damage or damage over time."));
        b.AppendLine("• " + T("Velocidad de ataque", "Attack speed") + ": " + Positive("+" + (LNE_TrollTribalConfig.Speed.Value * 100f).ToString("0.#") + "%") + " | " +
            T("Coste de aguante al atacar", "Attack stamina cost") + ": " + Positive("-" + (LNE_TrollTribalConfig.StaminaReduction.Value * 100f).ToString("0.#") + "%"));
        // Frenzy duration uses the same formula shape as passive healing: base plus the per-boss
        // amount times the numerical tier.
        b.AppendLine("• " + T("Duración", "Duration") + ": " + Value((LNE_TrollTribalConfig.Duration.Value + (LNE_TrollTribalConfig.DurationPerBoss.Value * LNE_DeepNorthProgress.NumericalTier(count))).ToString("0.#") + " s") + " | " +
            T("Recarga al terminar", "Cooldown after ending") + ": " + Value(LNE_TrollTribalConfig.Cooldown.Value.ToString("0.#") + " s"));
        b.AppendLine("• " + T("Consume 100 puntos y no genera carga mientras está activo. Tras 8 s sin impactos válidos pierde carga por segundo:",
            "Consumes 100 points and cannot gain charge while active. After 8 s without valid hits, charge lost per second:") + " " + Value(LNE_TrollTribalConfig.Decay.Value.ToString("0.#")));
        b.AppendLine("• " + T("La muerte o el cambio de raza elimina las presas y la carga.", "Death or changing race clears prey and charge."));
        // The throwing-axe section appears only when that feature is enabled; a missing setting
        // counts as enabled.
        if (LNE_TrollAxeThrowConfig.Enabled?.Value ?? true)
        {
            b.AppendLine();
            b.AppendLine(Section(T("HACHA ARROJADIZA", "THROWING AXE")) + " " + Rich("[" + T("Ataque secundario", "Secondary attack") + "]", "#FFD166"));
            b.AppendLine("• " + T("Con una sola hacha de una mano, el ataque secundario (rueda del ratón) la lanza girando y vuelve sola a tu mano. Con un hacha en cada mano, o hachas dobles, conservas el ataque normal.",
                "With a single one-handed axe, the secondary attack (middle mouse) throws it spinning and it flies back to your hand. With an axe in each hand, or dual axes, you keep the normal attack."));
            b.AppendLine("• " + T("Daño del arma", "Weapon damage") + ": " + Value("x" + LNE_TrollAxeThrowConfig.DamageMultiplier.Value.ToString("0.##")) + " | " +
                T("A la vuelta", "On the way back") + ": " + Value("x" + LNE_TrollAxeThrowConfig.ReturnMultiplier.Value.ToString("0.##")));
            b.AppendLine("• " + T("Alcance", "Range") + ": " + Value(LNE_TrollAxeThrowConfig.Range.Value.ToString("0.#") + " m") + " | " +
                T("Aguante", "Stamina") + ": " + Value(LNE_TrollAxeThrowConfig.Stamina.Value.ToString("0.#")));
            b.AppendLine("• " + T("A la ida se detiene en el primer enemigo o al chocar; a la vuelta golpea a los que encuentre. Mientras vuela no puedes atacar con esa hacha. Cuenta para el frenesí y la cacería.",
                "On the way out it stops at the first enemy or when it hits a surface; on the way back it hits whoever it meets. You cannot attack with that axe while it flies. It counts for frenzy and the hunt."));
        }
        b.AppendLine();
        b.AppendLine(Section(T("PROGRESIÓN PERSONAL", "PERSONAL PROGRESSION")));
        b.AppendLine(T("Todos los jefes mejoran la curación y añaden duración al frenesí:", "Every boss improves healing and adds frenzy duration:") + " " + Value("+" + LNE_TrollTribalConfig.DurationPerBoss.Value.ToString("0.#") + " s"));
        // Display names follow the order of Bosses and are localized only where the two languages
        // differ.
        string[] names = { "Eikthyr", T("El Sabio", "The Elder"), T("Tuétano", "Bonemass"), "Moder", "Yagluth", T("La Reina", "The Queen"), "Fader", "Deep North" };
        for (int i = 0; i < Bosses.Length; i++)
        {
            bool done = HasBoss(p, Bosses[i]);
            // Indices 1, 3 and 5 (Elder, Moder, Queen) match the slots added in Capacity; 2 and 4
            // (Bonemass, Yagluth) and 6 and 7 (Fader, DeepNorth) match PreySeconds; Eikthyr at
            // index 0 falls through to the generic line.
            string reward = i == 1 || i == 3 || i == 5 ? T("+1 espacio de presa", "+1 prey slot") :
                i == 2 || i == 4 ? T("+2 s de duración de marca", "+2 s mark duration") :
                i == 6 ? T("+1 s de duración de marca", "+1 s mark duration") :
                i == 7 ? T("Mejora final de marca: +2 s en total, sustituye el +1 s de Fader", "Final mark upgrade: +2 s total, replaces Fader's +1 s") :
                T("Mejora de curación y frenesí", "Healing and frenzy improvement");
            b.AppendLine("• " + Rich(names[i] + " — " + T(done ? "Completado" : "Pendiente", done ? "Completed" : "Pending"), done ? "#8FCF72" : "#C8B79A") + ": " + reward);
        }
        return b.ToString();
    }

    /// <summary>
    /// Each user-facing string is given in Spanish and English, and LNE_Localization picks one of
    /// the pair.
    /// </summary>
    private static string T(string es, string en) => LNE_Localization.Select(es, en);
    private static string Rich(string value, string color) => "<color=" + color + ">" + value + "</color>";
    private static string Value(string value) => Rich(value, "#F2A23A");
    private static string Positive(string value) => Rich(value, "#8FCF72");
    private static string Section(string value) => "<b>" + Rich(value, "#D9A441") + "</b>";
}
