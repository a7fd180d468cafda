/*
 * Makes hostile monsters near a casting Orc chase that Orc for a few seconds. Cast scans every AI
 * instance and picks living, untamed enemies within a tier-scaled radius. It applies the taunt
 * directly when this peer owns the monster, or sends an RPC so the owner applies it. Apply records
 * each taunt in the shared Taunts dictionary, keyed by monster. The UpdateTarget postfix then
 * re-forces the target on every update until the taunt expires or its conditions break.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObleTo;

/// <summary>
/// Casting the Orc's war cry makes nearby enemies target the Orc for a few
/// seconds. The radius and the duration grow with the spell's tier.
/// </summary>
[HarmonyPatch]
internal static class LNE_OrcWarcryTaunt
{
    private const string Rpc = "LNE_OrcWarcryTaunt";
    // Duration multiplier per tier (1 to 4).
    private static readonly float[] LevelScale = { 1f, 1.25f, 1.5f, 2f };
    /// <summary>
    /// Holds only taunts applied on this peer, meaning monsters it owned when Apply ran. Entries
    /// are dropped in KeepTarget or in Apply's pruning pass.
    /// </summary>
    private static readonly Dictionary<MonsterAI, Taunt> Taunts = new();

    private struct Taunt
    {
        internal Character Orc;
        internal float Until;
    }

    internal static void Cast(Player orc, int tier)
    {
        // A missing config entry counts as enabled.
        if (orc == null || orc.IsDead() || !(LNE_RaceServerConfig.OrcWarcryTauntEnabled?.Value ?? true))
            return;

        // Worked example with default config at tier 3: radius is 10 + 2*2 = 14, and holdTime is 4
        // * 1.5 = 6 seconds. With the default boss scale of 0.5, a boss is held for 3 seconds.
        tier = Mathf.Clamp(tier, 1, 4);
        float radius = Mathf.Max(1f,
            LNE_RaceServerConfig.OrcWarcryTauntRadius?.Value ?? 10f) + 2f * (tier - 1);
        float holdTime = Mathf.Max(0f,
            LNE_RaceServerConfig.OrcWarcryTauntSeconds?.Value ?? 4f) * LevelScale[tier - 1];
        float bossScale = Mathf.Clamp01(
            LNE_RaceServerConfig.OrcWarcryTauntBossMultiplier?.Value ?? 0.5f);
        if (holdTime <= 0f)
            return;

        ZDOID orcId = orc.GetZDOID();
        Vector3 origin = orc.transform.position;
        int affected = 0;
        foreach (BaseAI ai in BaseAI.GetAllInstances())
        {
            if (ai is not MonsterAI monster || monster == null || monster.m_character == null || monster.m_nview == null ||
                !monster.m_nview.IsValid())
                continue;
            Character mob = monster.m_character;
            if (mob.IsDead() || mob.IsTamed() || !BaseAI.IsEnemy(mob, orc))
                continue;
            if (Vector3.Distance(mob.transform.position, origin) > radius)
                continue;

            // Bosses are held for a shorter time than ordinary monsters.
            float mobHold = mob.IsBoss() ? holdTime * bossScale : holdTime;
            // Skips near-zero holds, for example a boss when the boss multiplier is configured as
            // 0.
            if (mobHold <= 0.05f)
                continue;
            // Taunt state lives with the monster's network owner. A non-owner forwards the orc's
            // ZDOID and the hold time through the RPC that RegisterRpc sets up.
            if (monster.m_nview.IsOwner())
                Apply(monster, orc, mobHold);
            else
                monster.m_nview.InvokeRPC(Rpc, orcId, mobHold);
            // The marker is spawned on the caster's peer for every affected mob, whoever owns the
            // mob.
            Mark(mob, mobHold);
            affected++;
        }

        if (affected > 0)
            orc.Message(MessageHud.MessageType.TopLeft,
                LNE_Localization.Select(
                    "¡Desafío! " + affected + (affected == 1 ? " enemigo va por ti" : " enemigos van por ti"),
                    "Challenge! " + affected + (affected == 1 ? " enemy is coming for you" : " enemies are coming for you")));
    }

    private static void Apply(MonsterAI ai, Character orc, float seconds)
    {
        if (ai == null || orc == null || orc.IsDead()) return;
        // Prunes only once more than 24 entries exist. An entry is stale when its key or orc was
        // destroyed or its time has passed. Stale keys are collected first because removing from a
        // Dictionary while enumerating it throws.
        if (Taunts.Count > 24)
        {
            var stale = new List<MonsterAI>();
            foreach (var entry in Taunts)
                if (entry.Key == null || entry.Value.Orc == null || Time.time > entry.Value.Until) stale.Add(entry.Key);
            foreach (MonsterAI entry in stale)
                Taunts.Remove(entry);
        }
        // Overwrites any earlier taunt on this monster, so the latest caster wins. Seconds are
        // capped at 30.
        Taunts[ai] = new Taunt { Orc = orc, Until = Time.time + Mathf.Clamp(seconds, 0f, 30f) };
        Force(ai, orc);
        ai.SetAlerted(true);
    }

    /// <summary>
    /// Points the AI at the orc, clears any static target, and marks the orc as just sensed at its
    /// current position.
    /// </summary>
    private static void Force(MonsterAI ai, Character orc)
    {
        ai.m_targetCreature = orc;
        ai.m_targetStatic = null;
        ai.m_lastKnownTargetPos = orc.transform.position;
        ai.m_beenAtLastPos = false;
        ai.m_timeSinceSensedTargetCreature = 0f;
    }

    private static void Mark(Character mob, float seconds)
    {
        // Exceptions are swallowed so that a visual failure cannot abort the Cast loop.
        try
        {
            var geometry = new GameObject("LNE_OrcTauntMark");
            geometry.transform.position = mob.GetTopPoint() + Vector3.up * 0.35f;
            var anchor = geometry.AddComponent<LNE_VfxFollow>();
            anchor.Target = mob.transform;
            anchor.Offset = geometry.transform.position - mob.transform.position;
            var core = LNE_GlyphVfx.NewGlow(geometry.transform, 0.45f);
            LNE_GlyphVfx.Pulse(core, LNE_GlyphVfx.WarRed, 1.3f, 0f, 4f, 0.3f, -1f);
            var halo = LNE_GlyphVfx.NewGlow(geometry.transform, 0.2f);
            LNE_GlyphVfx.Pulse(halo, new Color(1.0f, 0.7f, 0.45f), 1.1f, 0f, 4f, 0.2f, -1f);
            // The marker is released after the taunt's duration.
            LNE_GlyphVfx.ReleaseAfter(geometry, seconds, 0.4f);
        }
        catch { }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.Awake))]
    [HarmonyPostfix]
    private static void RegisterRpc(MonsterAI __instance)
    {
        try
        {
            // Only monsters whose view has a ZDO get the handler.
            if (__instance == null || __instance.m_nview == null || __instance.m_nview.GetZDO() == null) return;
            MonsterAI ai = __instance;
            // The handler captures this monster and ignores the sender.
            __instance.m_nview.Register<ZDOID, float>(Rpc,
                (_, orcId, seconds) => OnRpc(ai, orcId, seconds));
        }
        catch { }
    }

    private static void OnRpc(MonsterAI ai, ZDOID orcId, float seconds)
    {
        // Only the owner applies the taunt. FindInstance yields nothing if the orc is not loaded
        // on this peer, and then the RPC does nothing.
        if (ai == null || ai.m_nview == null || !ai.m_nview.IsOwner() || ZNetScene.instance == null) return;
        GameObject go = ZNetScene.instance.FindInstance(orcId);
        Character orc = go != null ? go.GetComponent<Character>() : null;
        if (orc != null) Apply(ai, orc, seconds);
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    [HarmonyPostfix]
    private static void KeepTarget(MonsterAI __instance, ref bool canHearTarget)
    {
        // The count check gives a cheap exit for the common case of no active taunts.
        if (Taunts.Count == 0 || __instance == null || !Taunts.TryGetValue(__instance, out var taunt)) return;
        // Ends the taunt when it expires, when either side is dead or gone, or when the pair are
        // more than 45 units apart.
        if (Time.time > taunt.Until || taunt.Orc == null || taunt.Orc.IsDead() ||
            __instance.m_character == null || __instance.m_character.IsDead() ||
            Vector3.Distance(taunt.Orc.transform.position, __instance.transform.position) > 45f)
        {
            Taunts.Remove(__instance);
            return;
        }
        Force(__instance, taunt.Orc);
        // Overrides the out result of UpdateTarget for the taunted monster.
        canHearTarget = true;
    }
}
