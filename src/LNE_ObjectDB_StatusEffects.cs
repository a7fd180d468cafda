/*
 * Keeps the mod's status effects present in every ObjectDB. Harmony postfixes on Awake and
 * CopyOtherDB both call RegisterCustomEffects. That method creates three plain SE_Stats effects on
 * first use, reapplies the config-driven values, and registers each race effect field; fields that
 * are still null are ignored. Register matches entries by the stable hash of the object name,
 * keeps or replaces the first match in place, and deletes any later matches. Repeated runs
 * therefore leave one entry per name. The four counters are threaded by ref through every Register
 * call and logged once at the end.
 */
using HarmonyLib;
using UnityEngine;

namespace ObleTo
{
    /// <summary>
    /// As a postfix this runs after the original Awake, so registration works on the list as Awake
    /// left it.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwakePatch
    {
        // Re-register the new race status effects every time the real ObjectDB awakens.
        private static void Postfix(ObjectDB __instance)
        {
            EffectRegister.RegisterCustomEffects(__instance);
        }
    }

    /// <summary>
    /// Registration repeats after a copy. Register's replace-by-name logic keeps the repeat from
    /// creating duplicates.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyOtherDBPatch
    {
        // Also repair ObjectDBs copied from another database.
        private static void Postfix(ObjectDB __instance)
        {
            EffectRegister.RegisterCustomEffects(__instance);
        }
    }

    internal static class EffectRegister
    {
        /// <summary>
        /// These race fields are assigned outside this class; until then they are null, and
        /// Register returns early for them without counting.
        /// </summary>
        public static ObleToSE_Stats eternalRaceEffect;
        public static ObleToSE_Stats taurenRaceEffect;
        public static ObleToSE_Stats minotaurRaceEffect;
        public static ObleToSE_Stats humanRaceEffect;
        public static ObleToSE_Stats orcovilRaceEffect;
        public static ObleToSE_Stats highElfRaceEffect;
        public static ObleToSE_Stats greenOrcRaceEffect;
        public static ObleToSE_Stats greenOrcVariantRaceEffect;
        public static ObleToSE_Stats blackOrcRaceEffect;
        public static ObleToSE_Stats trollRaceEffect;
        public static ObleToSE_Stats dwarfRaceEffect;
        public static ObleToSE_Stats undeadRaceEffect;
        public static ObleToSE_Stats draugrRaceEffect;
        public static ObleToSE_Stats darkForestElfRaceEffect;
        public static ObleToSE_Stats drowRaceEffect;
        public static ObleToSE_Stats tieflingRaceEffect;
        public static ObleToSE_Stats draeneiRaceEffect;
        public static ObleToSE_Stats goblinRaceEffect;
        public static ObleToSE_Stats fulingRaceEffect;
        public static ObleToSE_Stats goblinHumanoidRaceEffect;
        public static ObleToSE_Stats myrmidonRaceEffect;
        public static ObleToSE_Stats nagaRaceEffect;
        public static ObleToSE_Stats muspelheimRaceEffect;
        public static ObleToSE_Stats niflbornRaceEffect;
        public static ObleToSE_Stats jotunRaceEffect;
        public static ObleToSE_Stats krigenRaceEffect;
        public static ObleToSE_Stats naturalTrollRaceEffect;
        public static ObleToSE_Stats werewolfRaceEffect;
        public static ObleToSE_Stats werewolfFormEffect;
        public static ObleToSE_Stats ulfbjornRaceEffect;
        public static ObleToSE_Stats ulfbjornBearFormEffect;
        public static ObleToSE_Stats ulfbjornUlvFormEffect;
        public static ObleToSE_Stats dvergrRaceEffect;
        /// <summary>
        /// Created on the first registration and reused afterwards, so every ObjectDB receives the
        /// same instance.
        /// </summary>
        public static SE_Stats pathfinderSpeedBuff;
        public static SE_Stats blightedDebuff;
        public static SE_Stats myrmidonWetBuff;

        public static void RegisterCustomEffects(ObjectDB db)
        {
            // With no database or no list there is nothing to update, so it returns without
            // logging.
            if (db == null || db.m_StatusEffects == null) return;

            int added = 0;
            int replaced = 0;
            int skipped = 0;
            int duplicatesRemoved = 0;

            // Created only once. On later calls Register finds this same reference already in the
            // list and counts it as skipped rather than replaced.
            if (pathfinderSpeedBuff == null)
            {
                pathfinderSpeedBuff = ScriptableObject.CreateInstance<SE_Stats>();
                pathfinderSpeedBuff.name = "SE_PathfinderSpeed";
                pathfinderSpeedBuff.m_name = "$lne_pathfinder_speed_name";
                pathfinderSpeedBuff.m_speedModifier = 0.08f;
                // Gives a +0.08 speed modifier lasting 15 seconds.
                pathfinderSpeedBuff.m_ttl = 15f;
            }
            Register(pathfinderSpeedBuff, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);

            if (blightedDebuff == null)
            {
                blightedDebuff = ScriptableObject.CreateInstance<SE_Stats>();
                blightedDebuff.name = "SE_Blighted";
                blightedDebuff.m_name = "$lne_blighted_name";
                blightedDebuff.m_ttl = 5f;
            }
            Register(blightedDebuff, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);

            // Myrmidon wet buff: duration and speed come from the server config.
            if (myrmidonWetBuff == null)
            {
                myrmidonWetBuff = ScriptableObject.CreateInstance<SE_Stats>();
                myrmidonWetBuff.name = "SE_MyrmidonWetBuff";
                myrmidonWetBuff.m_name = "$se_myrmidon_wetbuff_name";
                myrmidonWetBuff.m_tooltip = "$se_myrmidon_wetbuff_tooltip";
            }
            // Unlike the other two buffs, these values are rewritten on every call so the shared
            // instance follows the current config. They fall back to 3 seconds and +0.04 when the
            // config entries are not bound.
            myrmidonWetBuff.m_ttl = LNE_RaceServerConfig.MyrmidonWetBuffDuration != null ? LNE_RaceServerConfig.MyrmidonWetBuffDuration.Value : 3f;
            myrmidonWetBuff.m_speedModifier = LNE_RaceServerConfig.MyrmidonWetBuffSpeed != null ? LNE_RaceServerConfig.MyrmidonWetBuffSpeed.Value : 0.04f;
            Register(eternalRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(myrmidonWetBuff, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(humanRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(dwarfRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(taurenRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(minotaurRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            // The tauren stun effect uses its own registration and does not update these counters;
            // the static flag can switch it off entirely.
            if (!ObleTo.Systems.LNE_TaurenStunStatusEffect.HardDisabledForRespawnTest)
            {
                ObleTo.Systems.LNE_TaurenStunStatusEffect.Register(db);
            }
            Register(tieflingRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(draeneiRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(goblinRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(fulingRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(goblinHumanoidRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(orcovilRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(greenOrcRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(greenOrcVariantRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(blackOrcRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(trollRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(undeadRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(draugrRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(myrmidonRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(nagaRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(muspelheimRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(niflbornRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(jotunRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(krigenRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            // The null check is needed here because the speed modifier is written before Register
            // runs.
            if (naturalTrollRaceEffect != null)
            {
                // Reapplied from config on each call; the fallback of -0.08 slows movement.
                naturalTrollRaceEffect.m_speedModifier = LNE_RaceServerConfig.NaturalTrollMovementSpeedModifier != null ? LNE_RaceServerConfig.NaturalTrollMovementSpeedModifier.Value : -0.08f;
                Register(naturalTrollRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            }
            Register(werewolfRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(werewolfFormEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(ulfbjornRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(ulfbjornBearFormEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(ulfbjornUlvFormEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(dvergrRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(highElfRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(darkForestElfRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            Register(drowRaceEffect, ref db, ref added, ref replaced, ref skipped, ref duplicatesRemoved);
            // The total is the list length after all additions, replacements and removals.
            LNE_Logger.Debug("[LNE ObjectDB] StatusEffects sync | added=" + added +
                      " replaced=" + replaced +
                      " skipped=" + skipped +
                      " duplicatesRemoved=" + duplicatesRemoved +
                      " total=" + db.m_StatusEffects.Count);
        }

        /// <summary>
        /// Two different names with equal stable hashes would be treated as the same entry, and one
        /// would replace the other.
        /// </summary>
        private static void Register(StatusEffect efecto,
            ref ObjectDB db,
            ref int added,
            ref int replaced,
            ref int skipped,
            ref int duplicatesRemoved)
        {
            // A null or unnamed effect cannot be matched by name, so it is dropped without
            // touching any counter.
            if (efecto == null || string.IsNullOrEmpty(efecto.name)) return;

            int stableHash = efecto.name.GetStableHashCode();
            int firstDuplicateIndex = -1;

            // If the database already contains the same StatusEffect by name,
            // replace that entry instead of adding a second one.
            for (int i = 0; i < db.m_StatusEffects.Count; i++)
            {
                StatusEffect candidate = db.m_StatusEffects[i];
                // Null or unnamed entries already in the list are left in place and never count as
                // matches.
                if (candidate == null || string.IsNullOrEmpty(candidate.name))
                {
                    continue;
                }

                if (candidate.name.GetStableHashCode() == stableHash)
                {
                    if (firstDuplicateIndex < 0)
                    {
                        firstDuplicateIndex = i;
                    }
                }
            }

            if (firstDuplicateIndex < 0)
            {
                // No entry with this name exists, so the effect is appended at the end.
                db.m_StatusEffects.Add(efecto);
                added++;
            }
            else
            {
                // The same instance at that slot counts as skipped. A different object with the
                // same name, for example from a copied database, is swapped out and keeps its
                // position.
                if (ReferenceEquals(db.m_StatusEffects[firstDuplicateIndex], efecto))
                {
                    skipped++;
                }
                else
                {
                    db.m_StatusEffects[firstDuplicateIndex] = efecto;
                    replaced++;
                }

                // Walks backwards so RemoveAt does not shift entries still to be visited. For
                // example, with matches at 2, 5 and 9, index 2 is kept, then 9 and 5 are removed,
                // adding 2 to duplicatesRemoved.
                for (int i = db.m_StatusEffects.Count - 1; i > firstDuplicateIndex; i--)
                {
                    StatusEffect candidate = db.m_StatusEffects[i];
                    if (candidate == null || string.IsNullOrEmpty(candidate.name))
                    {
                        continue;
                    }

                    if (candidate.name.GetStableHashCode() == stableHash)
                    {
                        db.m_StatusEffects.RemoveAt(i);
                        duplicatesRemoved++;
                    }
                }
            }
        }
    }
}
