// Stand-ins for small game types: PlayerProfile (saved player stats), PlayerCustomizaton (barber screen), Fish, Floating (liquid level), LiquidType, IDestructible; plain stand-ins, not the real things.
using System.Collections.Generic;
using UnityEngine;

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    }

    public PlayerStats[] m_playerStats = new PlayerStats[0];
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool s_barberGuiVisible;

    public static bool IsBarberGuiVisible()
    {
        return s_barberGuiVisible;
    }
}

public enum LiquidType
{
    Water,
    Tar,
    None = 100
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Floating : MonoBehaviour
{
    public static float s_waterLevel = 30f;

    // The stand-in world has one flat sea level (s_waterLevel, set by the world start); other liquids are absent.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        return type == LiquidType.Water ? s_waterLevel : -10000f;
    }
}

public class Fish : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;

    public virtual void OnEnable()
    {
        Instances.Add(this);
    }

    public virtual void OnDisable()
    {
        Instances.Remove(this);
    }

    public bool Pickup(Humanoid character)
    {
        if (character == null || m_pickupItem == null)
        {
            return false;
        }
        if (!character.GetInventory().AddItem(m_pickupItem, m_pickupItemStackSize))
        {
            return false;
        }
        Object.Destroy(gameObject);
        return true;
    }
}
