using UnityEngine;

namespace ObleTo
{
    // Builds and applies the game's own absorb-shield status (SE_Shield) for the High Elf
    // barriers, so the game's damage path spends it.
    internal static class LNE_NativeShieldStatusFactory
    {
        /// <summary>
        /// Creates the status in the ObjectDB, or updates the one already there under that name.
        /// </summary>
        internal static SE_Shield Register(ObjectDB db, string name, string nameToken, string tooltipToken, string iconFileName, float duration, float absorbDamage)
        {
            if (db == null || db.m_StatusEffects == null) return null;
            int hash = name.GetStableHashCode();
            SE_Shield shield = db.m_StatusEffects.Find(se => se != null && se.NameHash() == hash) as SE_Shield;
            if (shield == null)
            {
                shield = ScriptableObject.CreateInstance<SE_Shield>();
                shield.name = name;
                db.m_StatusEffects.Add(shield);
            }
            shield.m_name = nameToken;
            shield.m_tooltip = tooltipToken;
            shield.m_icon = LNE_EmbeddedIconLoader.LoadSprite(iconFileName);
            shield.m_ttl = duration;
            shield.m_absorbDamage = absorbDamage;
            return shield;
        }

        /// <summary>
        /// Adds the registered status with this duration and absorb amount. Null when the status
        /// is not registered or could not be added.
        /// </summary>
        internal static SE_Shield AddToPlayer(Player player, int nameHash, float duration, float absorbDamage)
        {
            SEMan seman = player != null ? player.GetSEMan() : null;
            if (seman == null) return null;
            if (!(seman.AddStatusEffect(nameHash, true, 0, 0f, 0) is SE_Shield shield)) return null;
            shield.m_ttl = duration;
            shield.m_time = 0f;
            shield.m_absorbDamage = absorbDamage;
            shield.m_totalAbsorbDamage = absorbDamage;
            shield.m_damage = 0f;
            return shield;
        }

        internal static SE_Shield FindOnPlayer(Player player, int nameHash)
        {
            SEMan seman = player != null ? player.GetSEMan() : null;
            return seman != null ? seman.GetStatusEffect(nameHash) as SE_Shield : null;
        }

        internal static void RemoveFromPlayer(Player player, int nameHash)
        {
            SEMan seman = player != null ? player.GetSEMan() : null;
            if (seman != null && seman.HaveStatusEffect(nameHash)) seman.RemoveStatusEffect(nameHash, true);
        }
    }
}
